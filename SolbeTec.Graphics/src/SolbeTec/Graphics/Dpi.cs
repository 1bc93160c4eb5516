/*
 * Wraps an integer DPI value and converts lengths between 96-dpi units and device pixels. Equality
 * and hashing use only that integer.
 */
using System.Diagnostics.CodeAnalysis;
using Core.CoreOS.System;

namespace SolbeTec.Graphics;

[System.Diagnostics.DebuggerDisplay("{DebugBrowserSummary,nq}")]
public struct Dpi
{
    public static readonly Dpi Zero = new(0);
    public readonly       int  dpi;

    public Dpi(int dpi)
    {
        this.dpi = dpi;
    }

    public static readonly Dpi UnitScale = new(96);

    /// <summary>
    /// For example, 144 dpi gives a factor of 1.5, so ToPixels(10) returns 15.
    /// </summary>
    public float ToPixelsFactor => dpi / (float)UnitScale.dpi;
    public float ToPixels(float dpiPx)
    {
        return dpiPx * ToPixelsFactor;
    }

    /// <summary>
    /// This is the inverse factor: 144 dpi gives 0.666…, so 15 pixels map back to 10. With Zero,
    /// the float division yields infinity.
    /// </summary>
    public float ToDpiPxFactor => UnitScale.dpi / (float)dpi;
    public float ToDpiPixels(float px)
    {
        return px * ToDpiPxFactor;
    }

    /// <summary>
    /// int.Parse throws on text that is not an integer.
    /// </summary>
    public static Dpi Parse(string s) => new Dpi(int.Parse(s));

    public static bool operator == (Dpi left, Dpi right) => left.dpi == right.dpi;
    public static bool operator != (Dpi left, Dpi right) => left.dpi != right.dpi;

    public override int GetHashCode() => dpi;

    public override bool Equals([NotNullWhen(true)] object? obj) => obj is Dpi dpi && this.dpi == dpi.dpi;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public string DebugBrowserSummary => $"{dpi}dpi";
}
