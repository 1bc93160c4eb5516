using SolbeTec.Core.Logging;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.DnD.Arguments;

/// <summary>
/// Input gadget with a checkbox to determine whether the value is allowed to pass through
/// a room change
/// </summary>
public sealed class DnDIsTemp : DnDGadget<bool>
{
    /// <summary>
    /// Whether the object remains allocated through a room change
    /// </summary>
    public bool IsTemp {
        // This aliases InputValue, so setting it also updates the checkbox through
        // InputValueChanged.
        get => InputValue;
        set => InputValue = value;
    }

    // reference to the checkbox
    private readonly CheckBox m_checkBox;

    public DnDIsTemp()
    {
        m_checkBox = ApplyLayout("DnD_IsTemp")[0] as CheckBox;

        if (m_checkBox != null) {
            // The checkbox writes to InputValue here, and InputValueChanged writes back to the
            // checkbox.
            m_checkBox.OnUpdated.DoEveryTime(
                (_checked) => { InputValue = _checked; }
            );
            AcceptSize(m_checkBox);
        }
        OnInputValueChanged.DoEveryTime(InputValueChanged);
    }

    protected override void DeactivatedChanged(bool _deactivated)
    {
        if (m_checkBox != null) {
            m_checkBox.Deactivated = _deactivated;
        }
    }

    private void InputValueChanged(bool _oldvalue, bool _newvalue)
    {
        // The equality check ends the loop between the checkbox event and InputValueChanged.
        if (m_checkBox.Checked == _newvalue) {
            return;
        }
        m_checkBox.Checked = _newvalue;
    }

    /// <summary>
    /// Returns the internal name of this gadget.
    /// </summary>
    public override string Name
        => @"DnD_IsTemp";

    /// <summary>
    /// Which organization distributed this gadget.
    /// </summary>
    public override string Organization
        => "EvdaRen Games";

    /// <summary>
    /// Localisation key for this gadget's name.
    /// </summary>
    public override string LocalisedGadgetName
        => "GMLVisual_Gadget_IsTemp";

    // 1 is true and 0 is false.
    public override string GetCodeString()
    {
        if (InputValue == false) {
            return "0";
        }
        return "1";
    }

    // sets the checkbox true if the value is 1.
    public override void LoadFromCodeString(string _codeString)
    {
        // Only the exact string "1" is true, so "true", " 1", "2" and null all give false.
        InputValue = _codeString == "1";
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
    }

    public override System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document)
    {
        System.Xml.XmlElement newNode = base.Save(_parentNode, _document);

        // bool.ToString writes "True" or "False".
        newNode.SetAttribute("default_value", DefaultValue.ToString());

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
}
