/*
 * Holds one theme rule: a scope with its parent scopes and index, plus the font style and colours
 * to apply. The record declares its own printing, equality, hashing and copy members, and equality
 * and hashing cover every field. ParentScopes is compared through the list's own Equals, which for
 * a list type that does not override it means the same list instance.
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
public sealed record ThemeRule
{
    /// <summary>
    /// Not necessary for TextMate
    /// </summary>
    public string Name
    {
        get => this.name;
        set => this.name = value;
    }
    string name;

    public string Scope
    {
        get => this.scope;
        set => this.scope = value;
    }
    string scope;

    /// <summary>
    /// Init-only, so it is set only at creation or in a with expression; copies share the same
    /// list.
    /// </summary>
    public IReadOnlyList<string> ParentScopes
    {
        get => this.parentScopes;
        init => this.parentScopes = value;
    }
    readonly IReadOnlyList<string> parentScopes;

    public int Index
    {
        get => this.index;
        init => this.index = value;
    }
    readonly int index;

    /// <summary>
    /// FontStyle and both colours have public setters and feed GetHashCode, so changing them on a
    /// rule held in a hashed set or as a dictionary key leaves it under a stale hash.
    /// </summary>
    public FontStyle FontStyle
    {
        get => this.fontStyle;
        set => this.fontStyle = value;
    }
    FontStyle fontStyle;

    public Colour Foreground
    {
        get => this.foreground;
        set => this.foreground = value;
    }
    Colour foreground;

    public Colour Background
    {
        get => this.background;
        set => this.background = value;
    }
    Colour background;

    #region Artificial Record Methods
    /// <summary>
    /// Equality and hashing include this type, so only ThemeRule instances can compare equal; the
    /// class is sealed, so the value never varies.
    /// </summary>
    Type EqualityContract => typeof(ThemeRule);

    #region Equals and GetHashCode support

    /// <inheritdoc cref="System.Object.ToString"/>
    public override string ToString()
    {
        // Produces text like ThemeRule { Name = a, Scope = b, ..., Background = c }, with null
        // members printed as nothing.
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("ThemeRule");
        stringBuilder.Append(" { ");
        if (this.PrintMembers(stringBuilder))
            stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted instead of
        // overflowing if a member's ToString recurses deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Name = ");
        builder.Append((object)this.Name);
        builder.Append(", Scope = ");
        builder.Append((object)this.Scope);
        builder.Append(", ParentScopes = ");
        // The list is appended as an object, so the text is whatever that list's ToString returns
        // rather than its elements.
        builder.Append((object)this.ParentScopes);
        builder.Append(", Index = ");
        builder.Append(this.Index.ToString());
        builder.Append(", FontStyle = ");
        builder.Append(this.FontStyle.ToString());
        builder.Append(", Foreground = ");
        builder.Append((object)this.Foreground);
        builder.Append(", Background = ");
        builder.Append((object)this.Background);

        // Always true, so ToString always adds a space before the closing brace.
        return true;
    }

    /// <inheritdoc cref="System.Object.GetHashCode"/>
    public override int GetHashCode()
    {
        // Starts from the EqualityContract hash and folds in each field in declaration order by
        // multiplying the running value by a fixed constant and adding the next field's hash; null
        // references hash as 0 under the default comparer.
        return (((((((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract)) * -1521134295 +
                   EqualityComparer<string>.Default.GetHashCode(this.name)) * -1521134295 +
                  EqualityComparer<string>.Default.GetHashCode(this.scope)) * -1521134295 +
                 EqualityComparer<IReadOnlyList<string>>.Default.GetHashCode(this.parentScopes)) * -1521134295 +
                EqualityComparer<int>.Default.GetHashCode(this.index)) * -1521134295 +
               EqualityComparer<FontStyle>.Default.GetHashCode(this.fontStyle)) * -1521134295 +
              EqualityComparer<Colour>.Default.GetHashCode(this.foreground)) * -1521134295 +
             EqualityComparer<Colour>.Default.GetHashCode(this.background);
    }

    /// <inheritdoc cref="System.IEquatable{T}.Equals(T)"/>
    public bool Equals(ThemeRule other)
    {
        // The same reference is equal at once; otherwise the other rule must be non-null with the
        // same contract, and every field must match under its default comparer, in the same order
        // as the hash.
        return (object)this == other || ((other != null) && (this.EqualityContract == other.EqualityContract) &&
                                         EqualityComparer<string>.Default.Equals(this.name, other.name) &&
                                         EqualityComparer<string>.Default.Equals(this.scope, other.scope) &&
                                         EqualityComparer<IReadOnlyList<string>>.Default.Equals(this.parentScopes, other.parentScopes) &&
                                         EqualityComparer<int>.Default.Equals(this.index, other.index) &&
                                         EqualityComparer<FontStyle>.Default.Equals(this.fontStyle, other.fontStyle) &&
                                         EqualityComparer<Colour>.Default.Equals(this.foreground, other.foreground) &&
                                         EqualityComparer<Colour>.Default.Equals(this.background, other.background));
    }

    /// <summary>
    /// Backs with expressions by copying each field, so the clone shares the original's
    /// ParentScopes list.
    /// </summary>
    private ThemeRule(ThemeRule original)
    {
        this.name = original.name;
        this.scope = original.scope;
        this.parentScopes = original.parentScopes;
        this.index = original.index;
        this.fontStyle = original.fontStyle;
        this.foreground = original.foreground;
        this.background = original.background;
    }
    #endregion
    #endregion
}
