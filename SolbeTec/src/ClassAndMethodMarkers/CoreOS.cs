/*
 * Declares three empty, sealed marker attributes in separate namespaces. They carry no data; the
 * first two may target classes, structs, constructors and methods, while the third may target only
 * classes and methods.
 */
using System;

namespace ClassAndMethodMarkers
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
    internal sealed class TypeMemberMarkerAttribute : Attribute
    {
    }
}

namespace ConstructorMarkers
{
    [AttributeUsage(
            AttributeTargets.Class |
            AttributeTargets.Struct |
            AttributeTargets.Constructor |
            AttributeTargets.Method
        )]
    internal sealed class ConstructorMarkerAttribute : Attribute
    {
    }
}

namespace TypeAndMethodMarkers
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    internal sealed class TypeMethodMarkerAttribute : Attribute
    {
    }
}
