/*
 * Pairs a document URI with the diagnostics reported for it.
 */
using System;
using System.Collections.Generic;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace GameMakerLanguageServer
{
	public record struct DiagnosticUpdateEvent(Uri Uri, List<Diagnostic> Diagnostics);
}
