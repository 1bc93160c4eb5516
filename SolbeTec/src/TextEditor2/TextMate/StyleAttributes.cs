using SolbeTec.Core.Utils;

namespace SolbeTec.TextEditor2.TextMate;

/// <summary>
/// A theme style
/// </summary>
public sealed class StyleAttributes
{
    /// <summary>
    /// The font style of a theme element rule.
    /// </summary>
    public FontStyle FontStyle { get; init; }

    /// <summary>
    /// Foreground colour for a token.
    /// </summary>
    public Colour Foreground { get; init; }

    /// <summary>
    /// Background colour for a token.
    /// </summary>
    public Colour Background { get; init; }
}
