using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core.Logging;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using Attribute = System.Xml.Linq.XAttribute;

namespace SolbeTec.DnD.Arguments;

/// <summary>
/// Input gadget for precise arguments using keywords.
/// </summary>
public sealed class DnDDirectionalInput : DnDGadget<eDnDDirectionalInput>
{
    /// <summary>
    /// Whether this gadget allows multiple directions to be selected
    /// </summary>
    [CSS("multi_select", "whether this gadget allows multiple directions to be selected", eCSSMode.Style)]
    public bool Multiselect { get; set; }

    /// <summary>
    /// Only arrows found in the layout get an entry, so a missing arrow has no key.
    /// </summary>
    private readonly Dictionary<eDnDDirectionalInput, ToggleButton> m_buttons = new Dictionary<eDnDDirectionalInput, ToggleButton>();

    /// <summary>
    /// Constructor
    /// </summary>
    public DnDDirectionalInput()
    {
        // The arrow buttons are searched recursively under the first root of the layout.
        GUIBase toplev = ApplyLayout("DnD_DirectionalInput")[0] as GUIBase;

        ToggleButton buttonUpLeft      = toplev.FindGadget<ToggleButton>("arrow_upleft", true);
        ToggleButton buttonUp          = toplev.FindGadget<ToggleButton>("arrow_up", true);
        ToggleButton buttonUpRight     = toplev.FindGadget<ToggleButton>("arrow_upright", true);
        ToggleButton buttonLeft        = toplev.FindGadget<ToggleButton>("arrow_left", true);
        ToggleButton buttonRight       = toplev.FindGadget<ToggleButton>("arrow_right",true);
        ToggleButton buttonDownLeft    = toplev.FindGadget<ToggleButton>("arrow_downleft", true);
        ToggleButton buttonDown        = toplev.FindGadget<ToggleButton>("arrow_down", true);
        ToggleButton buttonDownRight   = toplev.FindGadget<ToggleButton>("arrow_downright", true);

        // Assign default values
        if (buttonUpLeft != null)
        {
            m_buttons[eDnDDirectionalInput.UpLeft] = buttonUpLeft;
        }
        if (buttonUp != null)
        {
            m_buttons[eDnDDirectionalInput.Up] = buttonUp;
        }
        if (buttonUpRight != null)
        {
            m_buttons[eDnDDirectionalInput.UpRight] = buttonUpRight;
        }
        if (buttonLeft != null)
        {
            m_buttons[eDnDDirectionalInput.Left] = buttonLeft;
        }
        if (buttonRight != null)
        {
            m_buttons[eDnDDirectionalInput.Right] = buttonRight;
        }
        if (buttonDownLeft != null)
        {
            m_buttons[eDnDDirectionalInput.DownLeft] = buttonDownLeft;
        }
        if (buttonDown != null)
        {
            m_buttons[eDnDDirectionalInput.Down] = buttonDown;
        }
        if (buttonDownRight != null)
        {
            m_buttons[eDnDDirectionalInput.DownRight] = buttonDownRight;
        }

        OnInputValueChanged.DoEveryTime(InputValueChanged);

        // Set events
        foreach (KeyValuePair<eDnDDirectionalInput, ToggleButton> btnPair in m_buttons)
        {
            // Each click delegate captures its own direction.
            KeyValuePair<eDnDDirectionalInput, ToggleButton> pair = btnPair;
            pair.Value.OnButtonClick.DoEveryTime(delegate
            {
                // Clicking a set direction clears only its bit, so Up|Left with Up clicked becomes
                // Left. Single-select replaces the whole value, and multi-select adds the bit.
                if (InputValue.HasFlag(pair.Key))
                {
                    InputValue &= ~pair.Key;
                }
                else
                if (!Multiselect)
                {
                    InputValue = pair.Key;
                }
                else
                {
                    InputValue |= pair.Key;
                }
            });
        }

        AcceptSize(toplev);
    }

    protected override void DeactivatedChanged(bool _deactivated)
    {
        foreach (KeyValuePair<eDnDDirectionalInput, ToggleButton> button in m_buttons)
        {
            button.Value.Deactivated = _deactivated;
        }
    }

    private void InputValueChanged(eDnDDirectionalInput _oldvalue, eDnDDirectionalInput _newvalue)
    {
        // Lookups match a single direction exactly, so a value combining several flags finds no
        // button.
        if (Multiselect == false && m_buttons.TryGetValue(_oldvalue, out ToggleButton oldButton) == true) {
            if (oldButton != null) {
                oldButton.Pressed = false;
            }
        }
        if (m_buttons.TryGetValue(_newvalue, out ToggleButton newButton) == true) {
            if (newButton != null) {
                newButton.Pressed = true;
            }
        }
    }

    /// <summary>
    /// Returns the internal name of this gadget.
    /// </summary>
    public override string Name
        => @"DnD_DirectionalInput";

    /// <summary>
    /// Which organization distributed this gadget.
    /// </summary>
    public override string Organization
        => "EvdaRen Games";

    /// <summary>
    /// Localisation key for this gadget's name.
    /// </summary>
    public override string LocalisedGadgetName
        => "GMLVisual_Gadget_DirectionalInput";

    // Converts the directions to ','-separated list.
    public override string GetCodeString()
    {
        string result = string.Empty;
        // The output order follows the enum's declared order, not the order of the clicks.
        var values = Enum.GetValues(typeof(eDnDDirectionalInput));
        foreach (eDnDDirectionalInput value in values) {
            // HasFlag with zero is always true, so None is skipped by the cast test.
            if ((short)value != 0 && InputValue.HasFlag(value)) {
                if (string.IsNullOrEmpty(result) == false) {
                    result += ",";
                }
                switch (value) {
                    case eDnDDirectionalInput.None:      result += "-1";     break;
                    // The angles are in degrees, with 0 pointing right and 90 pointing up.
                    case eDnDDirectionalInput.UpLeft:    result += "135";    break;
                    case eDnDDirectionalInput.Up:        result += "90";     break;
                    case eDnDDirectionalInput.UpRight:   result += "45";     break;
                    case eDnDDirectionalInput.Left:      result += "180";    break;
                    case eDnDDirectionalInput.Right:     result += "0";      break;
                    case eDnDDirectionalInput.DownLeft:  result += "225";    break;
                    case eDnDDirectionalInput.Down:      result += "270";    break;
                    case eDnDDirectionalInput.DownRight: result += "315";    break;
                }
            }
        }
        if (string.IsNullOrEmpty(result) == false) {
            return result;
        }
        // default
        return "-1";
    }

    /// <summary>
    /// Set values based on each value from the csv
    /// </summary>
    /// <param name="_codeString">Code string.</param>
    public override void LoadFromCodeString(string _codeString)
    {
        // A null or empty string restores the default.
        if (string.IsNullOrEmpty(_codeString)) {
            InputValue = DefaultValue;
            return;
        }
        // For example "90,180" gives Up|Left. Text that fails to parse or an unlisted angle adds
        // no bit. short.TryParse accepts surrounding blanks, so "90, 180" also works.
        string[] degrees = _codeString.Split(',');
        InputValue = eDnDDirectionalInput.None;
        foreach (var degree in degrees) {
            short value;
            if (short.TryParse(degree, out value) == true) {
                eDnDDirectionalInput dir = eDnDDirectionalInput.None;
                switch (value) {
                    case -1: dir = eDnDDirectionalInput.None; break;

                    case 90: dir = eDnDDirectionalInput.Up; break;
                    case 0: dir = eDnDDirectionalInput.Right; break;
                    case 180: dir = eDnDDirectionalInput.Left; break;
                    case 270: dir = eDnDDirectionalInput.Down; break;

                    case 45: dir = eDnDDirectionalInput.UpRight; break;
                    case 135: dir = eDnDDirectionalInput.UpLeft; break;
                    case 225: dir = eDnDDirectionalInput.DownLeft; break;
                    case 315: dir = eDnDDirectionalInput.DownRight; break;
                }
                // do not reset the input value at every loop otherwise you can only do 1 direction or 'none'
                InputValue |= dir;

                // update buttons
                if (m_buttons.TryGetValue(dir, out ToggleButton relBut) == true) {
                    // Buttons are pressed here, and buttons that were already pressed are not
                    // released.
                    relBut.Pressed = true;
                }
            }
        }
        // If only "-1" or unknown entries were given, the default is used.
        if (InputValue == 0) {
            InputValue = DefaultValue;
        }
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

    public override List<PropertyInfo> GetEditableProperties()
    {
        List<PropertyInfo> ret = base.GetEditableProperties();
        ret.Add(this.GetType().GetProperty("Multiselect"));
        return ret;
    }

    /// <summary>
    /// Called when the XmlElement is finished with and the control data
    /// should be loaded from the supplied XmlElement.
    /// </summary>
    /// <param name="_node">XmlElement to load from.</param>
    public override void Load(System.Xml.XmlElement _node)
    {
        base.Load(_node);
        // only take the stored default value if it parses
        eDnDDirectionalInput output = DefaultValue;
        // On failure Enum.TryParse overwrites output with zero, so DefaultValue is assigned only
        // on success.
        if (_node.HasAttribute("default_value") && Enum.TryParse<eDnDDirectionalInput>(_node.GetAttribute("default_value"), out output))
        {
            DefaultValue = output;
        }
        InputValue = DefaultValue;
    }

    public override System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document)
    {
        System.Xml.XmlElement newNode = base.Save(_parentNode, _document);

        // The value is written with the enum's ToString, which is the form Load reads back with
        // Enum.TryParse.
        newNode.SetAttribute("default_value", DefaultValue.ToString());
        newNode.SetAttribute("multi_select", Multiselect.ToString());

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
