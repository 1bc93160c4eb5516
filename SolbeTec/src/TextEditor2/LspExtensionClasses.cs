using System.Text.Json.Serialization;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace SolbeTec.TextEditor2;

/// <summary>
/// LSP specifier for a semantic token type indicating that something is a constant.
/// </summary>
internal static class GmlSemanticTokenType
{
    /// <summary>
    /// These strings must match the names the language server lists in its semantic token legend.
    /// </summary>
    public static SemanticTokenType Constant { get; } = new("constant");
}

/// <summary>
/// LSP specifier for semantic tokens indicating cch modifiers: global, and unset.
/// </summary>
internal static class GmlSemanticTokenModifier
{
    public static SemanticTokenModifier Global { get; } = new("global");

    public static SemanticTokenModifier Unset { get; } = new("unset");
}
