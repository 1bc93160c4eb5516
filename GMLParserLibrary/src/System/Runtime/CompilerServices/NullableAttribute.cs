/*
 * Declares an internal attribute that stores nullability flags as a byte array, allowed once per
 * target and not inherited.
 */
namespace System.Runtime.CompilerServices;

using System;


[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property
    | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter
    | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]

internal sealed class NullableAttribute : Attribute
{
    public readonly byte[] NullableFlags;

    /// <summary>
    /// The single byte becomes a one-element array, while the array overload keeps the caller's
    /// array reference.
    /// </summary>
    public NullableAttribute(byte flags)
    {
        NullableFlags = new byte[] { flags };
    }

    public NullableAttribute(byte[] flags)
    {
        NullableFlags = flags;
    }
}
