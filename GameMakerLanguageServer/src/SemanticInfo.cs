/*
 * Pairs an LSP semantic token type with its modifier array in a small value type used to classify
 * identifiers for highlighting. Equality and hashing combine the type with the array through the
 * default comparers. Modifiers are therefore compared by array reference, not by content, so two
 * infos holding distinct arrays with the same modifiers are unequal.
 */
using System;

using DalroMex.Feather.GML.Lexer;

using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace GameMakerLanguageServer;

internal struct SemanticInfo : IEquatable<SemanticInfo> {
    public SemanticInfo(SemanticTokenType Type, SemanticTokenModifier[] Modifiers) {
        this.Type = Type;
        this.Modifiers = Modifiers;
    }

    public SemanticTokenType Type { get; set; }
    public SemanticTokenModifier[] Modifiers { get; set; }

    public override string ToString() {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(nameof(SemanticInfo));
        stringBuilder.Append(" { ");
        // PrintMembers always returns true, so a space always separates the members from the
        // closing brace, giving text of the form SemanticInfo { Type = …, Modifiers = … }.
        if (PrintMembers(stringBuilder))
            stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder) {
        builder.Append("Type = ");
        builder.Append(Type.ToString());
        builder.Append(", Modifiers = ");
        builder.Append(Modifiers);
        return true;
    }

    public static bool operator !=(SemanticInfo left, SemanticInfo right) => !(left == right);

    public static bool operator ==(SemanticInfo left, SemanticInfo right) => left.Equals(right);


    /// <summary>
    /// Mixes the type's hash with the array's reference-based hash, which keeps it consistent with
    /// Equals below.
    /// </summary>
    public override int GetHashCode() => (System.Collections.Generic.EqualityComparer<SemanticTokenType>.Default.GetHashCode(Type) * -1521134295 + System.Collections.Generic.EqualityComparer<SemanticTokenModifier[]>.Default.GetHashCode(Modifiers));

    public override bool Equals(object obj) => obj is SemanticInfo && Equals((SemanticInfo)obj);

    public bool Equals(SemanticInfo other) => System.Collections.Generic.EqualityComparer<SemanticTokenType>.Default.Equals(Type, other.Type) && System.Collections.Generic.EqualityComparer<SemanticTokenModifier[]>.Default.Equals(Modifiers, other.Modifiers);

    public void Deconstruct(out SemanticTokenType Type, out SemanticTokenModifier[] Modifiers) {
        Type = this.Type;
        Modifiers = this.Modifiers;
    }
}
