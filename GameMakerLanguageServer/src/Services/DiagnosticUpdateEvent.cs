/*
 * Pairs a document URI with the diagnostics list reported for it.
 */
using System;
using System.Collections.Generic;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace GameMakerLanguageServer.Services {
    public record struct DiagnosticUpdateEvent(Uri Uri, List<Diagnostic> Diagnostics);
}
