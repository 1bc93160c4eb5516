/*
 * Declares internal versions of the nullable-metadata attributes so that nullable annotations can
 * be attached in this assembly, with each constructor only storing the byte or bytes it is given.
 */
using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
	internal sealed partial class NullableAttribute : Attribute
	{
		public NullableAttribute(byte k)
		{
			// A single byte is wrapped in a one-element array, so NullableFlags has the same shape
			// whichever constructor ran.
			this.NullableFlags = new byte[] { k };
		}

		public NullableAttribute(byte[] k)
		{
			this.NullableFlags = k;
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
	internal sealed partial class NullableContextAttribute : Attribute
	{
		public NullableContextAttribute(byte k)
		{
			this.Flag = k;
		}
	}
}
