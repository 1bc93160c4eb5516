using System;

namespace SolbeTec.GUI.Styles
{
    /// <summary>
    /// StyleNameRecurse is a separate bit and is not implied by StyleName.
    /// </summary>
    [Flags]
    public enum eCSSFlags
    {
        None = 0x0,          // Immediate style changes, default (no need to specify)
        StyleName = 0x1,    // Search child types by name
        StyleNameRecurse = 0x2 // Search all child types by name recursively
    }
}
