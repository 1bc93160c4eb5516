/*
 * Serializable attribute holding a module's plain name and description. The typed Clone builds a
 * new instance from the two strings, and the ICloneable version forwards to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace SolbeTec.Plugins.Attributes;

[Serializable]
public class ModuleName : Attribute, ICloneable
{
    public string plainname;
    public string description;

    public ModuleName(string _plainname, string _description)
    {
        plainname = _plainname;
        description = _description;
    }

    public ModuleName Clone()
    {
        return new ModuleName(plainname, description);
    }

    object ICloneable.Clone()
    {
        return Clone();
    }
}
