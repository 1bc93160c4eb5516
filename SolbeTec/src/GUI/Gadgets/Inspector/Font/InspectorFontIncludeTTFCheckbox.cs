/*
 * Checkbox for a font's include-TTF flag. Ticking it for a single font that has no TTF starts a
 * browse through the font's adapter, and the tick is undone if the browse returns null. A label
 * added to the checkbox's parent shows the included TTF path. The label is refreshed when targets
 * are set, when the value is read from the property and when it is applied. Coalescing several
 * targets deactivates the checkbox.
 */
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector.Font;

public class InspectorFontIncludeTTFCheckbox : InspectorCheckbox
{
    private Label m_ttfLabel;

    /// <summary>
    /// Null unless exactly one target, so with several targets both the browse and the path label
    /// are skipped.
    /// </summary>
    private GMFont Font => InspectableInvocationTargets?.Count == 1 ? InspectableInvocationTargets.First() as GMFont : null;

    public InspectorFontIncludeTTFCheckbox()
    {
        m_ttfLabel = new Label();
        m_ttfLabel.StyleName = "font_ttfpath_label";
        m_ttfLabel.Left = new GUIAlignmentInput(24, eGUIAlignmentMode.Pixel, true);
        // The label is added to each new non-null parent, as a sibling rather than a child of the
        // checkbox.
        OnSetParent.DoEveryTime(parent =>
        {
            if (parent != null)
            {
                parent.AddChildGadget(m_ttfLabel, -1);
            }
        });

        OnUpdated.DoEveryTime(_checked =>
        {
            if (Font is null)
            {
                return;
            }
            
            // Only a change to checked on a font without a TTF browses, and unchecking does
            // nothing here.
            if (_checked && !Font.includeTTF)
            {
                Font.adapter<GMFontAdapter>().BrowseIncludeTTF(_result =>
                {
                    if (_result == null)
                    {
                        // A null browse result reverts the tick.
                        Checked = false;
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

        Deactivated = true;
    }

    protected override void SetFromInspectableProperty(object _value)
    {
        base.SetFromInspectableProperty(_value);

        SetIncludedFontLabel();
    }

    protected override object ApplyToBoundInspectable(object _newvalue = null)
    {
        object _ret = base.ApplyToBoundInspectable(_newvalue);

        SetIncludedFontLabel();

        return _ret;
    }

    private void SetIncludedFontLabel()
    {
        if (Font is not null && Font.includeTTF)
        {
            m_ttfLabel.RequestDisabled = false;
            // The TTF name is macro-expanded before being shortened for display.
            m_ttfLabel.Caption = RalvoVel.PrettyPrintLongPath(MacroExpansion.Expand(Font.TTFName), 3);
        }
        else
        {
            // The label is disabled when there is no single font or when it has no TTF.
            m_ttfLabel.RequestDisabled = true;
        }
    }
}
