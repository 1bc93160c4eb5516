/*
 * Keeps a style combo box in step with one GMFont, listing the styles installed for its family
 * with the font's current style selected. The Font setter moves a fontName change watch from the
 * old font to the new one, so a family change rebuilds the list. Binding, retargeting and
 * coalescing also reset the target and rebuild. Destroy clears Font, which drops the watch.
 */
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector.Font
{
    class InspectorFontStyle : ComboBox
    {
        protected virtual void SetTarget()
        {
            // Only a single target gets a font; zero or several targets leave Font null, which
            // deactivates the control.
            if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
            {
                Font = InspectableInvocationTargets[0] as GMFont;
            }
            else
            {
                Font = null;
            }
        }

        private void OnChanged_fontName(object _sender, string _property)
        {
            UpdateFontStyles();
        }

        public override void Destroy()
        {
            Font = null;

            base.Destroy();
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            base.BindInspectable(_inspectable, _recurse);

            SetTarget();
            UpdateFontStyles();
        }

        public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            base.SetInspectableTargets(_objects, _recurse);

            SetTarget();
            UpdateFontStyles();
        }

        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            base.CoalesceInspectables(_objects, _recurse);

            SetTarget();
            UpdateFontStyles();
        }

        protected void UpdateFontStyles()
        {
            if (Font == null)
            {
                Deactivated = true;
                return;
            }

            Deactivated = false;

            string fontname = Font.fontName;
            // ToList reads the style names once, so the empty check and the loop below see the
            // same set.
            IEnumerable<string> styles = FontManager.GetFontStyles(fontname).ToList();

            // Remove old style strings
            SelectionListBox.RemoveAllListItems(false);

            // If no styles such font is not installed
            if (styles?.Any() == false)
            {
                // An installed family with no styles leaves the list empty; only a missing family
                // gets the stored style name as a placeholder entry.
                if (!FontManager.IsFontAvailable(fontname))
                {
                    Label fallbackStyleLabel = new(Font.styleName);
                    SelectionListBox.AddListItem(fallbackStyleLabel, 0);

                    // Display the fallback label as the current font style
                    m_ignoreInspectableChanged = true;
                    // The flag is raised only around this call and cleared straight after, so it
                    // covers just the selection made by this refresh.
                    SelectionListBox.SelectListItem(0);
                    m_ignoreInspectableChanged = false;
                }
            }
            else
            {
                // Starting at -1 with a pre-increment gives the first style index 0. With styles
                // Regular, Bold and Italic and a styleName of Bold, index 1 is selected; if
                // nothing matches, nothing is selected.
                int i = -1;

                // Add a label for each available style
                foreach (string style in styles)
                {
                    ++i;
                    SelectionListBox.AddListItem(new Label() { Caption = style });
                    if (style == Font.styleName)
                    {
                        m_ignoreInspectableChanged = true;
                        SelectionListBox.SelectListItem(i);
                        m_ignoreInspectableChanged = false;
                    }
                }
            }
        }

        protected GMFont Font
        {
            get
            {
                return m_font;
            }

            set
            {
                // Unsubscribing before the swap stops the old font from triggering rebuilds of
                // this control.
                if (m_font != null)
                {
                    m_font.StopWatchingForChange(OnChanged_fontName, "fontName");
                }

                m_font = value;

                if (m_font != null)
                {
                    m_font.StartWatchingForChange(OnChanged_fontName, "fontName");
                }
            }
        }

        private GMFont m_font;
    }
}
