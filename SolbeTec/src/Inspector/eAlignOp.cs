using System;

namespace SolbeTec.Inspector
{
    /// <summary>
    /// Type of alignment on the axis
    /// </summary>
    public enum eAlignOp
    {
        /// <summary>
        /// Min is zero and so the default operation.
        /// </summary>
        Min = 0,
        Centre,
        Max,
        Distribute
    }
}
