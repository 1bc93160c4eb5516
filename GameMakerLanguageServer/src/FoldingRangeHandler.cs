/*
 * Registers a folding-range handler for .gml files that answers every request with an empty
 * container, so the client gets no folding ranges from this server.
 */
using Microsoft.Extensions.Logging;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace GameMakerLanguageServer;

public class FoldingRangeHandler : FoldingRangeHandlerBase
{
	private FeatherService2 feather;
	private readonly DocumentSelector docSelector;

	public FoldingRangeHandler(ILogger<FoldingRangeHandler> logger, FeatherService2 feather)
	{
		this.feather = feather;
		// The glob matches .gml files by path, so untitled documents, which have no such path, are
		// not served.
		docSelector = new DocumentSelector(
			// Only dealing with local documents, not untitled ones
			new DocumentFilter()
			{
				Pattern = "**/*.gml",
			}
		);
	}

	public override async Task<Container<FoldingRange>> Handle(FoldingRangeRequestParam request,
		CancellationToken cancellationToken)
	{
		var uri = request.TextDocument.Uri.ToUri();
		return new Container<FoldingRange>();
	}

	/// <summary>
	/// Registration carries only the document selector, tying the handler to .gml files.
	/// </summary>
	protected override FoldingRangeRegistrationOptions CreateRegistrationOptions(FoldingRangeCapability capability,
		ClientCapabilities clientCapabilities) =>
		new()
		{
			DocumentSelector = docSelector,
		};
}
