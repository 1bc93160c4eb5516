/*
 * Serves a resource's text by asking the resource manager on first read and reusing that string
 * afterwards. Writes are not applied and only logged as a warning.
 */
using System.Text;
using GameMakerLanguageServer;
using Microsoft.Extensions.Logging;
using DalroMex.Feather;
using SolbeTec.Resources;

namespace GameMakerLanguageServer
{
	class BackgroundDocument : DocumentHandler
	{
		/// <summary>
		/// Simple wrapper class that contains information about the file contents.
		/// </summary>
		private ResourceManager Cache;
		private string? Content;

		public BackgroundDocument(ResourceBase resource, ResourceManager cache) : base(resource)
		{
			Cache = cache;
		}

		static readonly StringBuilder sbScriptPath = new(128);
		public override string GetContents() 
		{
			// Content stays null until the first read, so the manager is asked again only while it
			// keeps returning null.
			if (Content is not null)
				return Content;
			
			Content = Cache.GetContent(Resource);
			return Content;
		}
		public override void SetContents(string value) { DebugLsp.WriteLine(LogLevel.Warning, $"Ignored BackgroundDocument.SetContents"); }
	}
}
