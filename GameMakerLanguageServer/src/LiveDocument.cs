/*
 * Exposes an open document buffer as a document handler. Reads return the buffer's current text
 * and path on every call with no caching, while writes are ignored and only logged as a warning.
 */
using System;
using Microsoft.Extensions.Logging;
using DalroMex.Feather;
using SolbeTec.Resources;

namespace GameMakerLanguageServer
{
	/// <summary>
	/// Simple wrapper class that contains information about the file contents.
	/// </summary>
	class LiveDocument : DocumentHandler
	{
		private DocumentBuffer Buffer;

		public LiveDocument(ResourceBase resource, DocumentBuffer buffer) : base(resource)
		{
			Buffer = buffer;
		}

		public override string GetContents() { return Buffer.GetContent(); }

		public override string Path => Buffer.Path;
		public override void SetContents(string value) { DebugLsp.WriteLine(LogLevel.Warning, $"Ignored LiveDocument.SetContents"); }
	}
}
