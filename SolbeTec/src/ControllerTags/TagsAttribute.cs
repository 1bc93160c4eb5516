using System;

namespace ControllerTags
{
    [AttributeUsage( AttributeTargets.Method )]
    internal sealed class TagsAttribute : Attribute
    {
        //A tag token which defines the function type
        internal string m_nameToken;

        internal TagsAttribute(string _nameToken) { m_nameToken = _nameToken; }
    }
}
