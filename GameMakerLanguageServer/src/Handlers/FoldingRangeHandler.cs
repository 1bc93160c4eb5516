/*
 * Answers folding-range requests for .gml files by merging two sources of ranges. A line scan of
 * the buffered text finds region markers and multi-line comments. Then, when the resource's
 * context owns a script, FoldingRangeVisitor walks its syntax tree and appends syntax folds to the
 * same list. An uninitialized project, an unresolved URI or a missing document each yield the
 * shared empty container.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using DalroMex.Feather.GML.Parser.Visitors;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using SolbeTec.Resources;

namespace GameMakerLanguageServer.Handlers
{
    public sealed class FoldingRangeHandler : FoldingRangeHandlerBase
    {
        private readonly GMProjectService gmProjectService;
        private readonly FeatherService feather;
        private readonly ILanguageServerConfiguration config;
        private readonly ILanguageServerFacade facade;

        /// <summary>
        /// Shared empty result returned by every early exit in Handle, so those paths allocate
        /// nothing new.
        /// </summary>
        private static readonly Container<FoldingRange> EmptyRanges = new Container<FoldingRange>();

        public FoldingRangeHandler(
            GMProjectService gmProjectService,
            FeatherService feather,
            ILanguageServerConfiguration config,
            ILanguageServerFacade facade
        )
        {
            this.gmProjectService = gmProjectService;
            this.feather = feather;
            this.config = config;
            this.facade = facade;
        }

        #region Client Capabilities

        protected override FoldingRangeRegistrationOptions CreateRegistrationOptions(
            FoldingRangeCapability capability,
            ClientCapabilities clientCapabilities
        ) => new FoldingRangeRegistrationOptions
        {
            DocumentSelector = TextDocumentSelector.ForPattern("**/*.gml"),
        };

        #endregion

        public override async Task<Container<FoldingRange>?> Handle(FoldingRangeRequestParam request, CancellationToken cancellationToken)
        {
            // Project is read only after this wait completes.
            await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);
            if (feather.Project == null) return EmptyRanges;

            ResourceBase? resource = gmProjectService.ResolveResourceViaUri(request.TextDocument.Uri);
            if (resource == null) return EmptyRanges;

            DocumentBuffer? document = gmProjectService.GetDocument(resource);
            if (document == null) return EmptyRanges;

            // Text folds are collected first and the visitor appends after them, so text folds
            // precede syntax folds in the result.
            List<FoldingRange> ranges = CollectRanges(document.Content);

            var context = feather.Project.Contexts[resource];
            // Without a script-owning context, only the text folds are returned.
            if (context != null && context.OwnsScript)
            {
                var visitor = new FoldingRangeVisitor(ranges, context);
                context.Visit(visitor);
            }

            return Container.From(ranges);
        }

        private static List<FoldingRange> CollectRanges(string content)
        {
            var ranges = new List<FoldingRange>(4);
            var queue = new Stack<FoldingRange>();

            int start = 0;
            int stop = content.IndexOf('\n');
            int line = 0;
            while (true)
            {
                if (stop == -1)
                    stop = content.Length;
                // After the first line, start points at the preceding '\n', so each span begins
                // with that newline; the substring searches are unaffected.
                var span = content.AsSpan(start, stop - start);

                if (span.IndexOf("#region") != -1)
                {
                    queue.Push(new FoldingRange
                    {
                        StartLine = line,
                        Kind = FoldingRangeKind.Region,
                    });
                }
                else
                {
                    int multilineStart = span.IndexOf("/*");
                    if (multilineStart != -1 && span.IndexOf("*/") < multilineStart)
                    {
                        queue.Push(new FoldingRange
                        {
                            StartLine = line,
                            Kind = FoldingRangeKind.Comment,
                        });
                    }
                    else if (queue.Count > 0)
                    {
                        if (
                            span.IndexOf("#endregion") != -1 ||
                            (multilineStart == -1 && span.IndexOf("*/") != -1)
                        )
                        {
                            var range = queue.Pop();
                            // A range that would start and end on the same line is popped but not
                            // reported.
                            if (range.StartLine != line)
                            {
                                ranges.Add(range with { EndLine = line });
                            }
                        }
                    }
                }

                // Once no further newline exists, stop equals the content length and the loop ends
                // after this line. Empty content gives one empty span and stops.
                if (stop >= content.Length) break;

                start = stop;
                // Searching from start + 1 skips the newline at start itself, which would
                // otherwise be found again.
                stop = content.IndexOf('\n', start + 1);
                ++line;
            }

            return ranges;
        }
    }
}
