using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.Attributes;

// This attribute is used to specify that a class definition can have a collection of input defaults that called the same way
// for every method. For example if you create class with a method 'DoThingOne()', one with 'DoThingTwo' and you give the class
// this attribute such as: [FrameBasedInputDefault("Ctrl+Z","DoThingOne()","Main Editor")] and 
// [FrameBasedInputDefault("Ctrl+Y","DoThingTwo()","Main Editor")] These will become the defaults for those methods. Use like
// you would use the standard InputDefault attribute, but on the class instead of on the method.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class FrameBasedInputDefault : Attribute
{
    public string InputCombo;
    public string CommandName;
    public string Module;
    public string Group;
    public bool IsUnlisted;

    /// <summary>
    /// The combo is normalized through OrderCombo, so key names given in any order map to the same
    /// stored string.
    /// </summary>
    public FrameBasedInputDefault(string _input_combo, string _command_name, string _module, string _group="")
    {
        InputCombo = KeyboardManager.OrderCombo(_input_combo);
        CommandName = _command_name;
        Module = _module;
        Group = _group;
    }
}
