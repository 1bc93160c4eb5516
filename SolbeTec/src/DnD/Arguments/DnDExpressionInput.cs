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
/// Input gadget for edit text expressions.
/// </summary>
public sealed class DnDExpressionInput : DnDGadget<string>, IInspectorSearchable, IInspectorInputGadget
{
    /// <summary>
    /// This is null when the layout's first root is not a TextBox.
    /// </summary>
    public readonly TextBox TextBox;

    // when true, the textbox char has been changed already and doesn't need updating
    private bool m_ignoreTextBox = false;
    private readonly Colour m_errorColour = Colour.Red;
    private readonly Colour m_defaultColour = Colour.White;

    private readonly GMLParserConstraint m_parserConstraint = new GMLParserConstraint();

    public DnDExpressionInput()
    {
        // The default is an empty string, so GetCodeString never returns null from it.
        DefaultValue = "";

        TextBox = ApplyLayout("DnD_TextInput")[0] as TextBox;

        if (TextBox != null)
        {
            TextBox.OnTextChanged.DoEveryTime(
                delegate(string _value)
                {
                    // only update the input value if it is not from the text box, since it
                    // is already synchronized.
                    if (!m_ignoreTextBox && InputValue != TextBox.Text)
                    {
                        InputValue = TextBox.Text;
                    }
                }
            );

            // The colour of the layout's text box replaces White, so accepting a value restores
            // the layout's colour.
            m_defaultColour = TextBox.ContentColour;

            AcceptSize(TextBox);

            TextBox.OnFocus.DoEveryTime(
                delegate(bool _focus)
                {
                    TextBox.EnableCodeCompletion(_focus, "gml");
                }
            );
        }

        // Every value is checked by this constraint, and the Require* and AcceptEmpty properties
        // forward to it.
        InputConstraints.Add(m_parserConstraint);

        OnInputValueChanged.DoEveryTime(InputValueChanged);
        OnInputValueDeclined.DoEveryTime(InputValueDeclined);
        OnInputValueAccepted.DoEveryTime(InputValueAccepted);
    }

    protected override void DeactivatedChanged(bool _deactivated)
    {
        if (TextBox != null)
        {
            TextBox.Deactivated = _deactivated;
        }
    }

    private void InputValueAccepted(string _acceptedvalue)
    {
        if (TextBox == null)
        {
            return;
        }

        if (CurrentState != eInspectorCoalesceState.Differing)
        {
            TextBox.ContentColour = m_defaultColour;
        }
    }

    private void InputValueDeclined(string _declinedvalue)
    {
        // A decline raised while this gadget is writing the text box itself is ignored.
        if (m_ignoreTextBox)
        {
            return;
        }

        if (CurrentState != eInspectorCoalesceState.Differing)
        {
            TextBox.ContentColour = m_errorColour;
        }

        // The declined text is written back with the flag set, so OnTextChanged does not resubmit
        // it.
        m_ignoreTextBox = true;
        TextBox.Text = _declinedvalue;
        m_ignoreTextBox = false;
    }

    private void InputValueChanged(string _oldvalue, string _newvalue)
    {
        // The text is written only when it differs. A null new value falls back to the old value,
        // then to an empty string.
        if (TextBox != null && TextBox.Text != _newvalue)
        {
            m_ignoreTextBox = true;
            TextBox.Text = _newvalue ?? _oldvalue ?? string.Empty;
            m_ignoreTextBox = false;
        }
    }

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

    /// <summary>
    /// Whether the constraint only permits object variables.
    /// </summary>
    [SolbeTec.GUI.Styles.CSS("require_var_name", "Whether this input must be a valid object variable name", SolbeTec.GUI.Styles.eCSSMode.Style)]
    public bool RequireObjVarName {
        get { return m_parserConstraint.RequireObjVarName; }
        set { m_parserConstraint.RequireObjVarName = value; }
    }

    /// <summary>
    /// Whether the constraint only accepts valid expressions involving object variables.
    /// </summary>
    [SolbeTec.GUI.Styles.CSS("require_var_value", "Whether this input must be a valid object variable expression value", SolbeTec.GUI.Styles.eCSSMode.Style)]
    public bool RequireObjVarValue {
        get { return m_parserConstraint.RequireObjVarValue; }
        set { m_parserConstraint.RequireObjVarValue = value; }
    }

    public IEnumerable<InspectorSearchElement> SearchElements
        => new InspectorSearchElement[] {
            new InspectorSearchElement(TextBox, TextBox.Text),
        };

    public override List<PropertyInfo> GetEditableProperties()
    {
        List<PropertyInfo> ret = base.GetEditableProperties();
        // These names must match the property names exactly, because GetProperty returns null
        // otherwise.
        ret.Add(this.GetType().GetProperty("RequireConstant"));
        ret.Add(this.GetType().GetProperty("RequireVariable"));
        ret.Add(this.GetType().GetProperty("AcceptEmpty"));
        return ret;
    }

    public override string Name
    {
        get { return "DnD_ExpressionInput"; }
    }

    public override string Organization
    {
        get { return "EvdaRen Games"; }
    }

    public override string LocalisedGadgetName
    {
        get { return "GMLVisual_Gadget_ExpressionInput"; }
    }

    // produces the code "Snippet".
    public override string GetCodeString()
    {
        // A null value produces the default, which is an empty string unless changed.
        return InputValue ?? DefaultValue;
    }

    /// <summary>
    /// Loads this gadget's code.
    /// </summary>
    /// <param name="_codeString">Code string.</param>
    public override void LoadFromCodeString(string _codeString)
    {
        // A null code string restores the default.
        InputValue = _codeString ?? DefaultValue;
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
        string val = DefaultValue;
        // The current value is reset to the default after base.Load.
        InputValue = val;
    }

    public override System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document)
    {
        System.Xml.XmlElement newNode = base.Save(_parentNode, _document);

        // The attribute names match the CSS names on the properties.
        newNode.SetAttribute("default_value", DefaultValue);
        newNode.SetAttribute("require_var", RequireVariable.ToString());
        newNode.SetAttribute("require_const", RequireConstant.ToString());
        newNode.SetAttribute("accept_empty", AcceptEmpty.ToString());

        return newNode;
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
    /// Current inspector state
    /// </summary>
    public eInspectorCoalesceState CurrentState { get; set; }

    // set inspector state
    public void ChangeInspectorState(eInspectorCoalesceState _state)
    {
        // The state is stored before the text box changes, so the colour handlers see the new
        // state.
        CurrentState = _state;
        RequireRender = true;
        TextBox.ChangeInspectorState(_state);
    }

    public override FendaRen.DocumentView GetDocumentView()
    {
        return TextBox.m_docView;
    }
}
