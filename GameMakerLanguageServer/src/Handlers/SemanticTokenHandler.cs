/*
 * Declares a record for one semantic token (its line, column, length, optional type and modifiers)
 * and two static holders that add a "constant" token type and a "global" token modifier to the
 * ones the protocol library already defines.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

using GameMakerLanguageServer.Services;

using MediatR;

using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;

using DalroMex.Feather;

namespace GameMakerLanguageServer.Handlers;

// extend semantics

internal sealed record TokenInfo(int Line, int Column, int Length, SemanticTokenType? Type, SemanticTokenModifier[] Modifiers);

/// <summary>
/// Each custom type is built once in a static property initializer, so every read returns the same
/// instance.
/// </summary>
internal static class GmlSemanticTokenType
{
    public static SemanticTokenType Constant { get; } = new SemanticTokenType("constant");
}

/// <summary>
/// The custom modifier is kept apart from the types so it can go in a token's Modifiers array.
/// </summary>
internal static class GmlSemanticTokenModifier
{
    public static SemanticTokenModifier Global { get; } = new SemanticTokenModifier("global");
}
