/*
 * Pairwise add and multiply for floats and colours, each marked for aggressive inlining because
 * each one is a single expression.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences
{
    //Form of operators that can be used across all tracks types as they are common operations
    public static class CommonJoinOps
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static float FloatAdd(float a, float b)
        {
            return a + b;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static float FloatMultiply(float a, float b)
        {
            return a * b;
        }

        /// <summary>
        /// The colour results depend on Colour's own + and * operators, so any clamping or overflow
        /// behaviour is defined by Colour, not here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static Colour ColorAdd(Colour a, Colour b)
        {
            return a + b;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static Colour ColorMultiply(Colour a, Colour b)
        {
            return a * b;
        }
    }
}
