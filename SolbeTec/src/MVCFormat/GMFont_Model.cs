/*
 * Declares the enumerations a font model uses for its interpreter, hinting, glyph operation flags
 * and anti-aliasing choices.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GMX;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
    public enum eFontInterpreter
    {
        TrueType40 = 0,
        TrueType35 = 1
    }

    public enum eFontHinting
    {
        Normal,
        Mono,
        Light
    }

    /// <summary>
    /// Bit flags; combine hinting options with bitwise OR.
    /// </summary>
    [Flags]
    public enum eGlyphOperations
    {
        Default = 0,
        DisableHinting = 1 << 0,
        /// <summary>
        /// Each flag holds its own bit, so combinations add up: DisableHinting with Warping gives 1
        /// | 8, which is 9.
        /// </summary>
        DisableAutoHinting = 1 << 1,
        PreferAutoHinting = 1 << 2,
        Warping = 1 << 3,
        NoScale = 1 << 4,
    }

    public enum eAntiAliasMode
    {
        Mono = 0,
        Normal = 1
    }
}
