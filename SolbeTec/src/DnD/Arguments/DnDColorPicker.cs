using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core.Logging;
using SolbeTec.DnD.Constraints;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using Attribute = System.Xml.Linq.XAttribute;
using SolbeTec.Inspector;

namespace SolbeTec.DnD.Arguments;

/// <summary>
/// Input gadget for picking colors
/// </summary>
public sealed class DnDColorPicker : DnDGadget<string>, IInspectorSearchable, IInspectorInputGadget
{
    // when true, the textbox char has been changed already and doesn't need updating
    private bool m_ignoreTextBox = false;

    // reference to the main colour picker
    private readonly ColourSelectButton m_colorPicker;

    // reference to the expression textboc that can set the colour too
    private readonly TextBox m_expression;
    private readonly Colour m_errorColour = Colour.Red;
    private readonly Colour m_defaultColour = Colour.White;

    private readonly GMLParserConstraint m_parserConstraint = new GMLParserConstraint();

    /// <summary>
    /// Constructor
    /// </summary>
    public DnDColorPicker()
    {
        // $FFFFFFFF is the same as c_white
        DefaultValue = "$FFFFFFFF";
        InputValue = "$FFFFFFFF";
        // Load copies this flag to the picker, so a change made after Load does not reach the
        // dialog until the next Load.
        AllowAlphaChannel = true;

        // The layout has to be applied before the FindGadget calls, because both gadgets come from
        // it.
        ApplyLayout(@"DnD_ColorPicker");

        m_colorPicker = FindGadget<ColourSelectButton>("picker", true);
        m_expression  = FindGadget<TextBox>("expr", true);

        if (m_colorPicker != null)
        {
            m_colorPicker.SpawnDialogInParent = false;
            // The picker reports colours with a '#' prefix, but the stored value always uses '$'.
            m_colorPicker.OnValueChanged.DoEveryTime(delegate(string _color)
            {
                if (InputValue == null || InputValue.ToString() != _color.ToString()) {
                    InputValue = _color.Replace("#", "$");
                }
            });
        }

        if (m_expression != null)
        {
            // listen for text changes
            m_expression.OnTextChanged.DoEveryTime(
                delegate(string _value)
                {
                    // only update the input value if it is not from the text box, since it
                    // is already synchronized
                    if (!m_ignoreTextBox)
                    {
                        // change a leading # to $
                        string val = m_expression.Text;
                        // Only the first '#' is swapped, and only when it is the first non-blank
                        // character, so " #FF0000FF" becomes " $FF0000FF" and any later '#' is
                        // kept.
                        if (val.TrimStart().StartsWith("#"))
                        {
                            int loc = val.IndexOf("#", System.StringComparison.Ordinal);
                            if (loc > -1)
                            {
                                val = val.Remove(loc, 1);
                                val = val.Insert(loc, "$");
                            }
                        }
                        // Typed text goes through InputValue so the parser constraint can accept
                        // or decline it.
                        InputValue = val;
                    }
                }
            );
            // code completion
            m_expression.OnFocus.DoEveryTime(
                delegate(bool _focus)
                {
                    m_expression.EnableCodeCompletion(_focus, "gml");
                }
            );
        }

        // Every value is checked by this constraint, and RequireVariable, RequireConstant and
        // AcceptEmpty only forward to it.
        InputConstraints.Add(m_parserConstraint);

        OnInputValueChanged.DoEveryTime(InputValueChanged);
        OnInputValueDeclined.DoEveryTime(InputValueDeclined);
        OnInputValueAccepted.DoEveryTime(InputValueAccepted);

        // The first child is the root of the applied layout.
        AcceptSize(ChildGadgets[0]);
    }

    protected override void DeactivatedChanged(bool _deactivated)
    {
        if (m_colorPicker != null)
        {
            m_colorPicker.Deactivated = _deactivated;
        }
        if (m_expression != null)
        {
            m_expression.Deactivated = _deactivated;
        }
    }

    private void InputValueAccepted(string _acceptedvalue)
    {
        if (m_expression == null)
        {
            return;
        }

        // In the Differing state the inspector's own colouring is left in place.
        if (CurrentState != eInspectorCoalesceState.Differing)
        {
            m_expression.ContentColour = m_defaultColour;
        }
    }

    private void InputValueDeclined(string _declinedvalue)
    {
        // A decline raised while this gadget is writing the text box itself is ignored, so it does
        // not re-enter.
        if (m_ignoreTextBox)
        {
            return;
        }

        if (CurrentState != eInspectorCoalesceState.Differing)
        {
            m_expression.ContentColour = m_errorColour;
        }

        // The declined text is written back with the flag set, so OnTextChanged does not resubmit
        // it as a new value.
        m_ignoreTextBox = true;
        m_expression.Text = _declinedvalue;
        m_ignoreTextBox = false;
    }

    private void InputValueChanged(string _oldvalue, string _newvalue)
    {
        // The flag stays set for the whole method, because updating the picker and the text raises
        // change events that would feed back into InputValue.
        m_ignoreTextBox = true;

        // turn hex values and known colour names into #-prefixed hex
        string target;
        // The prefix test runs before Trim, so " $FF0000FF" misses this branch and is looked up as
        // a name instead.
        if (_newvalue.StartsWith("$") || _newvalue.StartsWith("#"))
        {
            // For example "$FF0000FF" becomes "#FF0000FF".
            target = _newvalue.Trim().Replace("$", "#");
        }
        else
        {
            // Names are matched case-sensitively, and an expression or unknown name leaves target
            // null.
            m_GMLColors.TryGetValue(_newvalue, out target);
        }

        if(target == null) {
            // A value that is not a colour clears the picker.
            m_colorPicker.ValueFromString("#00000000"); // clear
        }

        // Without alpha, a non-zero colour is forced to alpha 255.
        else if (AllowAlphaChannel == false) {
            Colour selected = new Colour(target);
            // a fully clear colour is kept as it is
            if (selected.Value != 0) {
                m_colorPicker.SelectedColour = new Colour(selected.red, selected.green, selected.blue, 255);
            }
            else {
                m_colorPicker.ValueFromString(target);
            }
        }
        else {
            m_colorPicker.ValueFromString(target);
        }

        // The text box shows the value as entered, with '$' rather than '#'.
        m_expression.Text = _newvalue;

        m_ignoreTextBox = false;
    }

    /// <summary>
    /// Whether the colour selection dialog allows changing the alpha channel.
    /// </summary>
    [CSS("allow_alpha_channel", "Whether the color dialog allows changing the alpha channel.", eCSSMode.Style)]
    public bool AllowAlphaChannel { get; set; }

    /// <summary>
    /// Whether the constraint only permits variables.
    /// </summary>
    [SolbeTec.GUI.Styles.CSS("require_var", "Whether this input must be a variable.", SolbeTec.GUI.Styles.eCSSMode.Style)]
    public bool RequireVariable {
        get { return m_parserConstraint.RequireVariable; }
        set { m_parserConstraint.RequireVariable = value; }
    }

    /// <summary>
    /// Whether the constraint accepts no input value.
    /// </summary>
    [SolbeTec.GUI.Styles.CSS("accept_empty", "Whether this input accepts no input.", SolbeTec.GUI.Styles.eCSSMode.Style)]
    public bool AcceptEmpty {
        get { return m_parserConstraint.AcceptEmpty; }
        set { m_parserConstraint.AcceptEmpty = value; }
    }

    /// <summary>
    /// Whether the constraint only permits constant values.
    /// </summary>
    [SolbeTec.GUI.Styles.CSS("require_const", "Whether this input must be a constant.", SolbeTec.GUI.Styles.eCSSMode.Style)]
    public bool RequireConstant {
        get { return m_parserConstraint.RequireConstant; }
        set { m_parserConstraint.RequireConstant = value; }
    }

    public IEnumerable<InspectorSearchElement> SearchElements
        => new InspectorSearchElement[] {
            new InspectorSearchElement(m_expression, m_expression.Text),
        };

    public override List<PropertyInfo> GetEditableProperties()
    {
        List<PropertyInfo> ret = base.GetEditableProperties();
        // These names must match the property names exactly, because GetProperty returns null
        // otherwise.
        ret.Add(this.GetType().GetProperty("AllowAlphaChannel"));
        ret.Add(this.GetType().GetProperty("RequireConstant"));
        ret.Add(this.GetType().GetProperty("RequireVariable"));
        ret.Add(this.GetType().GetProperty("AcceptEmpty"));
        return ret;
    }

    public override string Name
    {
        get { return "DnD_ColorPicker"; }
    }

    public override string Organization
    {
        get { return "EvdaRen Games"; }
    }

    public override string LocalisedGadgetName
    {
        get { return "GMLVisual_Gadget_ColorPicker"; }
    }

    // produces the code "Snippet".
    public override string GetCodeString()
    {
        // The code is the stored value unchanged, so hex colours keep their '$' prefix.
        return InputValue;
    }

    /// <summary>
    /// Loads this gadget's code.
    /// </summary>
    /// <param name="_codeString">Code string.</param>
    public override void LoadFromCodeString(string _codeString)
    {
        // Every '#' is replaced here, not only a leading one.
        InputValue = _codeString.Replace("#", "$");
    }

    /// <summary>
    /// Saves any needed code to recontruct the arguments of this action.
    /// </summary>
    /// <returns>Returns an empty string unless there is more information needed to be stored.</returns>
    public override string SaveSupplementaryInfo()
    {
        //nothing to supplement
        return null;
    }

    /// <summary>
    /// Load any required supplementary information.
    /// </summary>
    /// <param name="_info">Supplementary information.</param>
    public override void LoadSupplementaryInfo(string _info)
    {
        //nothing to load
    }

    public override void Load(System.Xml.XmlElement _node)
    {
        base.Load(_node);
        // The current value is reset to the default after base.Load.
        InputValue = DefaultValue;
        m_colorPicker.AllowAlphaChannel = AllowAlphaChannel;
    }

    public override System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document)
    {
        System.Xml.XmlElement newNode = base.Save(_parentNode, _document);

        // The attribute names match the CSS names on the properties.
        newNode.SetAttribute("allow_alpha_channel", AllowAlphaChannel.ToString());
        newNode.SetAttribute("default_value", DefaultValue);
        newNode.SetAttribute("require_var", RequireVariable.ToString());
        newNode.SetAttribute("require_const", RequireConstant.ToString());
        newNode.SetAttribute("accept_empty", AcceptEmpty.ToString());

        return newNode;
    }

    // set inspector state
    public void ChangeInspectorState(eInspectorCoalesceState _state)
    {
        // The state is stored before the children change, so the accept and decline handlers see
        // the new state.
        CurrentState = _state;
        RequireRender = true;
        m_colorPicker.ChangeInspectorState(_state);
        m_expression.ChangeInspectorState(_state);
    }

    /// <summary>
    /// Informs the <see cref="ActionFrame"/> that this argument is currently
    /// performing a lengthy input operation.
    /// </summary>
    public override bool IsLengthyInputOperation
    {
        get { return false; }
    }

    /// <summary>
    /// Whether what code uses to catch value change with hook
    /// </summary>
    public bool HookOnValueChanged
    {
        get { return true; }
    }

    /// <summary>
    /// Current inspector coalesce state
    /// </summary>
    public eInspectorCoalesceState CurrentState { get; set; }
    public override FendaRen.DocumentView GetDocumentView()
    {
        // This is null when the layout has no "expr" text box.
        return m_expression?.m_docView;
    }

    // hex colours
    private static IDictionary<string, string> m_GMLColors = new Dictionary<string, string>
    {
        {"c_aqua", "#FFFFFF00"},
        {"c_black", "#FF000000"},
        {"c_blue", "#FFFF0000"},
        {"c_dkgray", "#FF808080"},
        {"c_fuchsia", "#FFFF00FF"},
        {"c_gray", "#FF808080"},
        {"c_green", "#FF008000"},
        {"c_lime", "#FF00FF00"},
        {"c_ltgray", "#FFC0C0C0"},
        {"c_maroon", "#FF000080"},
        {"c_navy", "#FF800000"},
        {"c_olive", "#FF008080"},
        {"c_orange", "#FF40A0FF"},
        {"c_purple", "#FF800080"},
        {"c_red", "#FF0000FF"},
        {"c_silver", "#FFC0C0C0"},
        {"c_teal", "#FF808000"},
        {"c_white", "#FFFFFFFF"},
        {"c_yellow", "#FF00FFFF"}
    };
}
