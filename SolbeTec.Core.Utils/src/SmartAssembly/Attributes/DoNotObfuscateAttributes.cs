using System;

namespace SmartAssembly.Attributes
{
    /// <summary>
    /// Marker attributes beside the others in Attributes.cs: they carry no data and only tell the
    /// build tools to leave a name or member alone.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class DoNotObfuscateAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class DoNotObfuscateTypeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class DoNotPruneAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class DoNotPruneTypeAttribute : Attribute
    {
    }
}
