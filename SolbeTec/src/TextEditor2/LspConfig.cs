/*
 * Holds the settings for launching and using one language server, all of them set once during
 * initialization, and ToString gives a one-line summary for logs or display.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace SolbeTec.TextEditor2
{
	public sealed class LspConfig
	{
		public string Name { get; init; }
		public Version Version { get; init; }
		public List<string> Scopes { get; init; }
		public LspConfigLaunchType Type { get; init; }
		public string Path { get; init; }
		public string[] Paths { get; init; }
		public string Args { get; init; }
		public bool WorkspaceRelativeUris { get; init; }
		public LogLevel LogLevel { get; init; }
		public string[] CopyToProjectRoot { get; init; }
		public string AssetsResourceTemplatesDir { get; init; }
		public string AssetsResourceTemplateFilename { get; init; }
		public string[] AssetsResourceTypeWhitelist { get; init; }

		/// <summary>
		/// Shows the version as 0.0.0 when it is unset and falls back to Path when Name is empty.
		/// Scopes must not be null, because string.Join throws on a null list.
		/// </summary>
		public override string ToString() {
			string version = Version != null ? Version.ToString() : "0.0.0";
			string name = !string.IsNullOrEmpty(Name) ? Name : Path;
			return $"LspConfig - \"{name}\" : v{version} - {Type} - \"{Path}\" \"{Args}\" ({string.Join(", ", Scopes)})";
		}
	}
}
