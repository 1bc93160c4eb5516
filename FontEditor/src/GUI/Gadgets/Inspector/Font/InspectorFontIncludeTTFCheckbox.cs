/*
 * Drives one font's include-TTF flag from a checkbox and shows the included file's path in a
 * separate label. The label is refreshed when targets change, when the value is read from the
 * property and when it is written back. Ticking the box while the flag is off asks the font's
 * adapter to browse for a file, and the box is cleared again if that yields null.
 */
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector.Font
{
    public class InspectorFontIncludeTTFCheckbox : InspectorCheckbox
    {
        public InspectorFontIncludeTTFCheckbox()
            : base()
        {
            m_ttfLabel = new Label();
            m_ttfLabel.StyleName = "font_ttfpath_label";
            m_ttfLabel.Left = GUIMeasurement.DpiPixels(24);

            // Each time a non-null parent is set, the label is added to that parent rather than to
            // the checkbox.
            OnSetParent.DoEveryTime(_newParent =>
            {
                if (_newParent != null)
                {
                    _newParent.AddChildGadget(m_ttfLabel);
                }
            });

            // Font is null unless exactly one GMFont is targeted, so with several targets ticking
            // does nothing here.
            OnUpdated.DoEveryTime(_checked =>
            {
                if (Font == null)
                {
                    return;
                }

                // If the CheckBox is being checked, and the include-ttf is NOT set
                if (_checked && !Font.includeTTF)
                {
                    Font.adapter<GMFontAdapter>().BrowseIncludeTTF(_result =>
                    {
                        if (_result == null)
                        {
                            Checked  = false;
                        }
                    });
                }
            });
        }

        public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            base.SetInspectableTargets(_objects, _recurse);
            SetIncludedFontLabel();

            Deactivated = false;
        }

        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            base.CoalesceInspectables(_objects, _recurse);

            // Merged selections have no single font, so the control is switched off;
            // SetInspectableTargets turns it back on.
            Deactivated = true;
        }

        protected override void SetFromInspectableProperty(object _value)
        {
            base.SetFromInspectableProperty(_value);

            SetIncludedFontLabel();
        }

        protected override object ApplyToBoundInspectable(object _newvalue = null)
        {
            object resValue = base.ApplyToBoundInspectable(_newvalue);

            SetIncludedFontLabel();
            return resValue;
        }

        private void SetIncludedFontLabel()
        {
            if (Font != null && Font.includeTTF)
            {
                m_ttfLabel.RequestDisabled = false;
                m_ttfLabel.Caption = RalvoVel.PrettyPrintLongPath(MacroExpansion.Expand(Font.TTFName), 3);
            }
            else
            {
                // The caption keeps its old text; only the disabled state changes.
                m_ttfLabel.RequestDisabled = true;
            }
        }

        private GMFont Font
        {
            get
            {
                GMFont font = null;

                // A null target list gives null == 1, which is false, so the result stays null.
                if (InspectableInvocationTargets?.Count == 1)
                {
                    font = InspectableInvocationTargets.First() as GMFont;
                }

                return font;
            }
        }

        private readonly Label m_ttfLabel;
    }
}
