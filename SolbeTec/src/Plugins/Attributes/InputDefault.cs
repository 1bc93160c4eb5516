/*
 * Method attribute, repeatable, that declares a default key combination for a command. The combo
 * passes through KeyboardManager.OrderCombo when the attribute is built, and the input level
 * defaults to Window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.Attributes;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class InputDefault : Attribute
{
    public eInputLevel Level = eInputLevel.Window;
    public string InputCombo;
    public string Group;
    public string FeatureFlag;
    public bool IsUnlisted;

    public InputDefault(string _input_combo, string _group = "")
    {
        InputCombo = KeyboardManager.OrderCombo(_input_combo);
        Group = _group;
    }
}
