/*
 * Combo box listing the style names FontManager reports for the inspected font's fontName. On
 * bind, set and coalesce, SetTarget picks the font, or null for zero or several targets.
 * UpdateFontStyles then rebuilds the list and selects the font's current styleName. The Font
 * setter moves a fontName change watcher onto the new font, so renaming the font rebuilds the
 * styles. Destroy clears the font so the watcher is removed.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector.Font;

internal class InspectorFontStyle : ComboBox
{
    private GMFont m_font = null;
    protected GMFont Font
    {
        get
        {
            return m_font;
        }
        set
        {
            // Stops watching the old font before replacing it, so a font no longer inspected
            // doesn't keep triggering rebuilds.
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

    protected virtual void SetTarget()
    {
        // Several targets leave Font null, which deactivates the box.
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

    public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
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

        string fontName = Font.fontName;

        // ToList evaluates the styles once for both Any and the loop.
        IEnumerable<string> styles = FontManager.GetFontStyles(fontName).ToList();

        SelectionListBox.RemoveAllListItems(false);

        if (styles.Any())
        {
            int index = -1;

            foreach (string _style in styles)
            {
                // Starting at -1 makes the first style index 0, so the third style gets index 2.
                index++; // start index at zero below
                SelectionListBox.AddListItem(new Label { Caption = _style }, -1);
                if (_style == Font.styleName)
                {
                    // m_ignoreInspectableChanged is true only for the duration of this selection
                    // call.
                    m_ignoreInspectableChanged = true;
                    SelectionListBox.SelectListItem(index, true);
                    m_ignoreInspectableChanged = false;
                }
            }
        }
        else if (FontManager.IsFontAvailable(fontName) == false)
        {            
            SelectionListBox.AddListItem(new Label(Font.styleName), 0);
            m_ignoreInspectableChanged = true;
            SelectionListBox.SelectListItem(0, true);
            m_ignoreInspectableChanged = false;
        }
    }
}
