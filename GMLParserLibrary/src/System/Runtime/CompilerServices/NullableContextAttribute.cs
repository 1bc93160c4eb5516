/*
 * Declares an internal attribute storing one nullability flag byte for classes, structs, methods,
 * interfaces and delegates, once per target and not inherited.
 */
namespace System.Runtime.CompilerServices;

using System;

[AttributeUsage(
    AttributeTargets.Class
    | AttributeTargets.Struct
    | AttributeTargets.Method
    | AttributeTargets.Interface
    | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]

internal sealed class NullableContextAttribute : Attribute
{
    public readonly byte Flag;

    public NullableContextAttribute(byte flag)
    {
        this.Flag = flag;
    }
}
