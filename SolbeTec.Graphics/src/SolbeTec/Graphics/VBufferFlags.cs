/*
 * Bit flags for vertex-buffer state, combinable with bitwise OR.
 */
using System;

namespace SolbeTec.Graphics
{
    [Flags]
    public enum VBufferFlags
    {
        None = 0,

        Locked  = 1 << 0,
        Dynamic = 1 << 1,
        Been_Locked = 1 << 2,
    }
}
