/*
 * Answers code-action requests for GML documents by turning the quick fixes that the Feather
 * project holds for the requested document into LSP quick-fix actions. Each request first waits
 * for Feather to finish initializing. It then resolves the document URI to a project resource and
 * looks up that resource's context. A missing project, resource or context yields the shared empty
 * container. Every quick fix becomes an action that carries both a ResolveQuickFix command with
 * the fix's position and a workspace edit that clears the same span, while the resolve request
 * hands an action back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using Newtonsoft.Json.Linq;
using DalroMex.Feather;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace GameMakerLanguageServer.Handlers
{
    public sealed class CodeActionHandler : CodeActionHandlerBase
    {
        /// <summary>
        /// A single shared instance is returned for every early exit, so nothing is allocated when
        /// there is no action to offer.
        /// </summary>
        private static readonly CommandOrCodeActionContainer EmptyCodeActions = new CommandOrCodeActionContainer();

        private readonly GMProjectService gmProjectService;
        private readonly FeatherService feather;
        private readonly ILanguageServerConfiguration config;
        private readonly ILanguageServerFacade facade;

        public CodeActionHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
        {
            this.gmProjectService = gmProjectService;
            this.feather = feather;
            this.config = config;
            this.facade = facade;
        }

        public override async Task<CommandOrCodeActionContainer> Handle(CodeActionParams request, CancellationToken cancellationToken)
        {
            // Waits until Feather is ready or the token is cancelled, so the Project and context
            // checks below run against the initialized state.
            await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);

            if (feather.Project == null)
            {
                return EmptyCodeActions;
            }

            var resource = gmProjectService.ResolveResourceViaUri(request.TextDocument.Uri);
            if (resource == null)
            {
                return EmptyCodeActions;
            }

            var context = feather.Project.Contexts[resource];
            if (context == null)
            {
                return EmptyCodeActions;
            }

            // All quick fixes of the context are mapped, whatever range or diagnostics the request
            // names. The position stored in each fix, not the request, decides where its edit
            // lands.
            return CommandOrCodeActionContainer.From(context.QuickFixes.Select(x =>
            {
                // The command arguments are the document URI as a string, then the fix's line,
                // start column and end column, in that order, so the handler of ResolveQuickFix
                // must read them by position. Data carries the fix's Group alongside.
                CommandOrCodeAction codeActionAction = new CodeAction
                {
                    Title = x.Description,
                    Kind = CodeActionKind.QuickFix,
                    Command = new Command()
                    {
                        Name = "ResolveQuickFix",
                        Arguments = new JArray(new object[]
                        {
                            request.TextDocument.Uri.ToString(),
                            x.Line,
                            x.ColumnStart,
                            x.ColumnEnd,
                        })
                    },
                    Data = new JObject()
                    {
                        ["Group"] = x.Group
                    },
                    Edit = new WorkspaceEdit()
                    {
                        Changes = new Dictionary<DocumentUri, IEnumerable<TextEdit>>()
                        {
                            [request.TextDocument.Uri] = new TextEdit[]
                            {
                                new TextEdit()
                                {
                                    NewText = "",
                                    Range = new Range(x.Line, x.ColumnStart, x.Line, x.ColumnEnd),
                                },
                            },
                        },
                    },
                };

                return codeActionAction;
            }));
        }

        /// <summary>
        /// In the resolve step the action already carries its full edit and command from the first
        /// request, so it is returned as is.
        /// </summary>
        public override Task<CodeAction> Handle(CodeAction request, CancellationToken cancellationToken)
        {
            return Task.FromResult(request);
        }

        /// <summary>
        /// Registers for *.gml files only, advertises the quick-fix and refactor kinds, and sets
        /// ResolveProvider so clients may call the resolve handler above.
        /// </summary>
        protected override CodeActionRegistrationOptions CreateRegistrationOptions(CodeActionCapability capability, ClientCapabilities clientCapabilities)
        {
            return new CodeActionRegistrationOptions()
            {
                DocumentSelector = new TextDocumentSelector(
                    new TextDocumentFilter()
                    {
                        Pattern = "**/*.gml",
                    }
                ),
                ResolveProvider = true,
                CodeActionKinds = new Container<CodeActionKind>(
                    CodeActionKind.QuickFix,
                    CodeActionKind.Refactor
                ),
            };
        }
    }
}
