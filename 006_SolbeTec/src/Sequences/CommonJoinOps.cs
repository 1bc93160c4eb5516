/*
 * Add and multiply operations for floats and colours, marked for inlining, for use where two
 * channel values are combined.
 */
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences
{
	public static class CommonJoinOps
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float FloatAdd(float a, float b)
		{
			return a + b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float FloatMultiply(float a, float b)
		{
			return a * b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Colour ColorAdd(Colour a, Colour b)
		{
			return a + b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Colour ColorMultiply(Colour a, Colour b)
		{
			return a * b;
		}
	}
}
