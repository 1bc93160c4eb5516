using System;

namespace ControllerAttributes
{
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class PropertyEventAttribute : Attribute
    {
        //Defines which property this attribute relates to
        internal string m_propName;

        internal PropertyEventAttribute( string _propName ) { m_propName = _propName; }
    }
}
