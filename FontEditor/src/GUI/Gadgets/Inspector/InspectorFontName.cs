/*
 * Lists every installed font family in a combo box. When the targeted GMFont names a family that
 * is not installed, that name is added at the top in an error style. The full list is rebuilt only
 * on a fresh binding; retargeting and coalescing just replace the missing-font entry before
 * handing off to the base class.
 */
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class InspectorFontName : ComboBox
    {
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // Rebinding the same inspectable returns early, so the list is not rebuilt.
            if (BoundInspectable == _inspectable)
            {   // Already bound so no need to rebuild
                return;
            }

            if (!AllowInspectableBinding)
            {
                return;
            }

            UpdateFontList();

            UpdateMissingFont(_inspectable.InvocationTarget);

            base.BindInspectable(_inspectable, _recurse);
        }

        public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            // Only the first target is checked for a missing font.
            UpdateMissingFont(_objects.FirstOrDefault());

            base.SetInspectableTargets(_objects, _recurse);
        }

        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            // When several objects are merged, passing null removes any missing-font entry and
            // adds none.
            UpdateMissingFont(null);

            base.CoalesceInspectables(_objects, _recurse);
        }

        private void UpdateFontList()
        {
            SelectionListBox.RemoveAllListItems(true);

            // Add a label for each available Font
            int i = 0;
            foreach (string label in FontManager.GetFontFamilyNames())
            {
                AddFontListItem(label, i++);
            }
        }

        private void UpdateMissingFont(object _target)
        {
            GMFont gmfont = _target as GMFont;
            bool fontIsMissing = gmfont != null && !FontManager.IsFontAvailable(gmfont.fontName);

            // Remove Label warning of missing Font
            if (m_missingFontLabel != null)
            {
                // At most one missing-font entry exists at a time: the earlier one is removed and
                // destroyed before a new one may be added.
                SelectionListBox.RemoveListItem(m_missingFontLabel);
                m_missingFontLabel.Destroy();
                m_missingFontLabel = null;
            }

            if (fontIsMissing)
            {
                // For example, with Arial and Courier listed and a fontName of Foo that is not
                // available, Foo is inserted at index 0, ahead of Arial.
                Label fallbackFontLabel = AddFontListItem(gmfont.fontName, 0);

                // Display red to indicate attribute issue
                fallbackFontLabel.StyleName = "label_glypherror";
                m_missingFontLabel = fallbackFontLabel;    // Store for later removal
            }
        }

        private Label AddFontListItem(string _fontName, int _index = -1)
        {
            Label fontLabel = new(_fontName)
            {
                VAlignment = eFontAlign.Middle,
                Tag = _fontName
            };

            SelectionListBox.AddListItem(fontLabel, _index);
            return fontLabel;
        }

        private Label m_missingFontLabel;
    }
}
