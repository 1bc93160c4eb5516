/*
 * Attribute that names and describes a plugin module. It is serialisable, and Clone builds a new
 * Module with the same name and description, in both a typed and an ICloneable form.
 */
using System;

namespace CorePlugins.Attributes
{
    [Serializable]
    public class Module : Attribute, ICloneable
    {
        public string Name { get; init; }
        public string Description { get; init; }

        public Module(string _name, string _description)
        {
            Name = _name;
            Description = _description;
        }

        public Module Clone()
            => new Module(Name, Description);

        object ICloneable.Clone()
            => Clone();
    }
}
