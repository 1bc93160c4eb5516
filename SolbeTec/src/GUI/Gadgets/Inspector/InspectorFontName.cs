/*
 * Combo box for picking a font family in the inspector. Its list holds every family name from the
 * FontManager, plus one extra entry at the top, styled as an error, when the inspected GMFont
 * names a font that is not available. BindInspectable rebuilds the whole list and then refreshes
 * that extra entry; SetInspectableTargets refreshes it from the first target; CoalesceInspectables
 * removes it. The extra entry is kept in m_missingFontLabel so it can be removed before a new one
 * is added.
 */
using System.Collections;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using System.Linq;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class InspectorFontName : ComboBox
    {
        /// <summary>
        /// Label for the unavailable font shown at index 0 of the list, or null when none is shown.
        /// </summary>
        private GUIBase m_missingFontLabel;

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            if (BoundInspectable == _inspectable)
                 return;

            if (!AllowInspectableBinding)
                 return;

            // We know we are binding to the inspector when this is called, so we can just cleanup our lists on init
            UpdateFontList();
            // Must come after UpdateFontList, so the missing entry is inserted at index 0 of the
            // new list and is not cleared by the rebuild.
            UpdateMissingFont(_inspectable.InvocationTarget);

            base.BindInspectable(_inspectable, _recurse);
        }

        public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            UpdateMissingFont(_objects.FirstOrDefault());
            base.SetInspectableTargets(_objects, _recurse);
        }

        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            // Several targets are merged here, so no single font can be checked; passing null only
            // removes any existing missing entry.
            UpdateMissingFont(null);
            base.CoalesceInspectables(_objects, _recurse);
        }
        
        private void UpdateFontList()
	    {
	        SelectionListBox.RemoveAllListItems(true);
	        
	        int i = 0;
            foreach (string fontName in FontManager.GetFontFamilyNames())
            {
                AddFontListItem(fontName, i++);
            }
	    }

        private void UpdateMissingFont(object _target)
        {
            GMFont font = _target as GMFont;
            // False for a null target or one that is not a GMFont, so such targets only clear the
            // old entry.
            bool missingFont = (font != null) && !FontManager.IsFontAvailable(font.fontName);
            
            if (m_missingFontLabel != null)
            {
                SelectionListBox.RemoveListItem(m_missingFontLabel);
                
                m_missingFontLabel.Destroy();
                m_missingFontLabel = null;
            }
            
            if (missingFont)
            {
                m_missingFontLabel = AddFontListItem(font.fontName, 0);
                m_missingFontLabel.StyleName = "label_glypherror";
            }
	    }

        private Label AddFontListItem(string _fontName, int _index=-1)
        {
            // Init and give tag first since yeah
            Label label = new Label(_fontName) {VAlignment = eFontAlign.Middle, Tag = _fontName};
            SelectionListBox.AddListItem(label, _index);
            return label;
        }
    }
}
