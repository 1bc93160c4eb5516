/*
 * Holds a style entry: the depth it applies at, the parent scopes it needs, and a font style and
 * colours. The positional parameters seed backing fields through explicitly declared properties;
 * ParentScopes is init-only, while Depth, FontStyle and the colours change only through Overwrite.
 * Printing, equality, hashing, copying and deconstruction are written out here, and every field
 * takes part in equality and the hash.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using SolbeTec.Core.Utils;

namespace SolbeTec.TextEditor2.TextMate;

/// <summary>
/// A theme style
/// </summary>
public sealed record ThemeTrieElementRule(int Depth, IReadOnlyList<string> ParentScopes, FontStyle FontStyle, Colour Foreground, Colour Background)
{
    /// <summary>
    /// Redeclaring each positional property with its own backing field replaces the public init
    /// accessors the parameters would otherwise create, which keeps Depth and the styles privately
    /// set.
    /// </summary>
    public IReadOnlyList<string> ParentScopes
    {
        get => this.parentScopes;
        init => this.parentScopes = value;
    }

    readonly IReadOnlyList<string> parentScopes = ParentScopes;

    public int Depth
    {
        get => this.depth;
        private set => this.depth = value;
    }

    int depth = Depth;

    public FontStyle FontStyle
    {
        get => this.fontStyle;
        private set => this.fontStyle = value;
    }

    FontStyle fontStyle = FontStyle;

    public Colour Foreground
    {
        get => this.foreground;
        private set => this.foreground = value;
    }

    Colour foreground = Foreground;

    public Colour Background
    {
        get => this.background;
        private set => this.background = value;
    }

    Colour background = Background;

    /// <summary>
    /// Merges another style into this one: Depth takes the new value only when that is at least the
    /// current one, and the style and colours are replaced only when set (not Unset, not null). For
    /// example, with Depth 2 and a red foreground, Overwrite(1, Unset, null, blue) keeps Depth 2,
    /// the style and the red foreground, and sets the background to blue.
    /// </summary>
    public void Overwrite(int depth,
                          FontStyle fontStyle,
                          Colour foreground,
                          Colour background)
    {
        if (Depth <= depth)
            Depth = depth;
        if (fontStyle != FontStyle.Unset)
            FontStyle = fontStyle;
        // Overwrite changes fields that feed GetHashCode and Equals, so a rule must not be
        // overwritten while held as a hashed key.
        if (foreground != null)
            Foreground = foreground;
        if (background != null)
            Background = background;
    }

    #region Artificial Record Methods

    /// <inheritdoc cref="System.Object.ToString"/>
    public override string ToString()
    {
        // Prints ParentScopes before Depth, unlike the constructor and Deconstruct order.
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("ThemeTrieElementRule");
        stringBuilder.Append(" { ");
        if (this.PrintMembers(stringBuilder))
            stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException on a nearly full stack instead of overflowing
        // during nested printing.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("ParentScopes = ");
        builder.Append((object)this.ParentScopes);
        builder.Append(", Depth = ");
        builder.Append(this.Depth.ToString());
        builder.Append(", FontStyle = ");
        builder.Append(this.FontStyle.ToString());
        builder.Append(", Foreground = ");
        builder.Append((object)this.Foreground);
        builder.Append(", Background = ");
        builder.Append((object)this.Background);

        // Always true, so ToString puts a space before the closing brace.
        return true;
    }

    /// <inheritdoc cref="System.Object.GetHashCode"/>
    public override int GetHashCode()
    {
        // Seeds with the EqualityContract hash and folds in each field by multiplying by a fixed
        // constant and adding its default-comparer hash; ParentScopes hashes as the list object,
        // not its contents.
        return (((((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract)) * -1521134295 +
                  EqualityComparer<IReadOnlyList<string>>.Default.GetHashCode(this.parentScopes)) * -1521134295 +
                 EqualityComparer<int>.Default.GetHashCode(this.depth)) * -1521134295 +
                EqualityComparer<FontStyle>.Default.GetHashCode(this.fontStyle)) * -1521134295 +
               EqualityComparer<Colour>.Default.GetHashCode(this.foreground)) * -1521134295 +
              EqualityComparer<Colour>.Default.GetHashCode(this.background);
    }

    /// <inheritdoc cref="System.IEquatable{T}.Equals(T)"/>
    public bool Equals(ThemeTrieElementRule other)
    {
        // Needs the same contract and equal fields; ParentScopes matches through the list's own
        // Equals, so two separate lists with the same scopes differ unless that list type
        // overrides it.
        return (object)this == other || ((other != null) && (this.EqualityContract == other.EqualityContract) &&
                                         EqualityComparer<IReadOnlyList<string>>.Default.Equals(this.parentScopes, other.parentScopes) &&
                                         EqualityComparer<int>.Default.Equals(this.depth, other.depth) &&
                                         EqualityComparer<FontStyle>.Default.Equals(this.fontStyle, other.fontStyle) &&
                                         EqualityComparer<Colour>.Default.Equals(this.foreground, other.foreground) &&
                                         EqualityComparer<Colour>.Default.Equals(this.background, other.background));
    }

    /// <summary>
    /// Backs with expressions; the copy shares the same ParentScopes list instance as the original.
    /// </summary>
    private ThemeTrieElementRule(ThemeTrieElementRule original)
    {
        this.parentScopes = original.parentScopes;
        this.depth = original.depth;
        this.fontStyle = original.fontStyle;
        this.foreground = original.foreground;
        this.background = original.background;
    }

    /// <summary>
    /// Deconstruct the record
    /// </summary>
    public void Deconstruct(out int Depth,
                            out IReadOnlyList<string> ParentScopes,
                            out FontStyle FontStyle,
                            out Colour Foreground,
                            out Colour Background)
    {
        // Outputs in the primary constructor's order, so var (depth, scopes, style, fg, bg) = rule
        // lines up with the positional parameters.
        Depth = this.Depth;
        ParentScopes = this.ParentScopes;
        FontStyle = this.FontStyle;
        Foreground = this.Foreground;
        Background = this.Background;
    }
    #endregion
}
