using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.Rule.Compiler;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;
using SolbeTec.Plugins.MiscPlugins.Feather.Utility;

namespace GameMakerLanguageServer.Handlers
{
    public sealed class WorkspaceSymbolsHandler : WorkspaceSymbolsHandlerBase
    {
        /// <summary>
        /// Shared empty result, returned by most no-match paths so clients get an empty list rather
        /// than null.
        /// </summary>
        private static readonly Container<WorkspaceSymbol> EmptySymbols = new Container<WorkspaceSymbol>();

        private readonly GMProjectService gmProjectService;
        private readonly FeatherService feather;
        private readonly ILanguageServerConfiguration config;
        private readonly ILanguageServerFacade facade;

        public WorkspaceSymbolsHandler(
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

        public override async Task<Container<WorkspaceSymbol>?> Handle(
            WorkspaceSymbolParams request,
            CancellationToken cancellationToken
        )
        {
            // Awaiting first ensures feather.Project is read only after initialisation has
            // finished; the token lets a cancelled request stop waiting.
            await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);
            if (feather.Project == null)
            {
                return EmptySymbols;
            }

            if (string.IsNullOrWhiteSpace(request.Query))
            {
                return EmptySymbols;
            }

            if (request.Query.StartsWith("file://"))
            {
                var split = request.Query.Split('@');
                if (split.Length != 2)
                {
                    return EmptySymbols;
                }

                var uri = split[0];
                var cursorPos = split[1].Split(':');
                int cursorLine = int.Parse(cursorPos[0]);
                int cursorColumn = int.Parse(cursorPos[1]);

                return ResolveFromLocationQuery(uri, cursorLine, cursorColumn);
            }

            return ResolveFromStringQuery(request.Query);
        }

        /// <summary>
        /// Maps the URI to a project resource and resolves the variable at the cursor, returning
        /// every reference to it as a Variable symbol; returns null, not the empty container, when
        /// the resource has no Feather context.
        /// </summary>
        private Container<WorkspaceSymbol>? ResolveFromLocationQuery(string docUri, int cursorLine, int cursorColumn)
        {
            var docResource = gmProjectService.ResolveResourceViaUri(docUri);
            if (docResource == null)
            {
                return EmptySymbols;
            }

            ResourceContext? resourceContext = FeatherRuntime.Project?.Contexts[docResource];
            if (resourceContext == null)
            {
                return null;
            }

            ResourceContext? blockContext = null, callerBlockContext = null;
            // path is the expression text at the cursor, which ResolveVariableFromPath turns into
            // a variable below.
            resourceContext.GetExpressionAtPosition(cursorLine, cursorColumn, out string path, out char op, out int opOffset);
            // Narrows resourceContext to the innermost context at the cursor and fills the block
            // and caller-block contexts by ref; this must run before the lookup below, which reads
            // all three.
            ContextUtility.ResolveContextAtPosition(resourceContext, cursorLine, cursorColumn, ref resourceContext, ref blockContext, ref callerBlockContext);
            var (objectVariable, baseVariable, forEilUse) = ContextUtility.ResolveVariableFromPath(path, resourceContext, blockContext, callerBlockContext, false);
            if (objectVariable == null)
            {
                return EmptySymbols;
            }

            // Reference positions are used as they come, without the minus-one shift the
            // ToSymbolInformation overloads apply; the URI prefers the open document's path and
            // falls back to the resource path.
            return Container.From(
                FindAllReferences.SearchForVariable(objectVariable).Select(x => new WorkspaceSymbol()
                {
                    Name = x.Value, Kind = SymbolKind.Variable, Location = new Location()
                    {
                        Uri = gmProjectService.GetDocument(x.Resource)?.Path ?? x.Resource.path,
                        Range = new Range()
                        {
                            Start = new Position(x.Line, x.Column), End = new Position(x.Line, x.Column + x.Value?.Length ?? 0)
                        }
                    }
                })
            );
        }

        /// <summary>
        /// Builds candidates from the global context, then keeps only those whose name starts with
        /// the text after the first dot of the query.
        /// </summary>
        private Container<WorkspaceSymbol>? ResolveFromStringQuery(string query)
        {
            var list = new System.Collections.Generic.List<WorkspaceSymbol>();

            var context = FeatherRuntime.Project!.Global;
            // The third tuple element is deconstructed as baseVariable here; when no object
            // variable is found and that flag is false, global symbols are listed instead.
            var (objectVariable, _, baseVariable) = ContextUtility.ResolveVariableFromPath(query, context, context, null, true);
            if (objectVariable != null)
            {
                // The variable's type context holds the member metadata; the null-forgiving
                // operator assumes an object variable always has one.
                var resCon = objectVariable.Type.Context!;
                list.AddRange(
                    resCon.Meta.InstanceVariables.Values
                        .Where(IsVariableDisplayed)
                        .Select(x => ToSymbolInformation(x, SymbolKind.Field))
                        .Where(x => x != null)!
                );

                // Static variables are added only when the variable's type is Function.
                if (objectVariable.Type.Type == eGmlType.Function || objectVariable.Type.Type == eGmlType.Function)
                {
                    list.AddRange(
                        resCon.Meta.StaticVariables.Values
                            .Where(IsVariableDisplayed)
                            .Select(x => ToSymbolInformation(x, SymbolKind.Field))
                            .Where(x => x != null)!
                    );
                }

            }
            else if (!baseVariable)
            {
                // No object variable was resolved, so global locals, scripts, enums and macros are
                // offered.
                list.AddRange(
                    context.Meta.LocalVariables.Values
                        .Where(IsVariableDisplayed)
                        .Select(x => ToSymbolInformation(x, SymbolKind.Variable))
                        .Where(x => x != null)!
                );

                // Keeps only named, documented-as-visible script functions whose parent is not
                // itself a script, so functions nested inside another script are left out.
                list.AddRange(
                    FeatherRuntime.Project!.Contexts.Where(x => x.Type == ContextType.Script && !x.Meta.Documentation.Ignore && !x.Meta.IsAnonymous && !x.Meta.IsConstructor &&
                                                                (x.ParentContext?.Type != ContextType.Script))
                                   .Select(x => ToSymbolInformation(x, SymbolKind.Function))
                                   .Where(x => x != null)!
                );

                list.AddRange(
                    FeatherRuntime.Project!.Enums.Values
                        .Select(x => ToSymbolInformation(x, SymbolKind.Enum))
                        .Where(x => x != null)!
                );

                list.AddRange(
                    FeatherRuntime.Project!.Macros.Values
                        .Select(x => ToSymbolInformation(x, SymbolKind.Constant))
                        .Where(x => x != null)!
                );
            }

            // For "player.he" the dot is at 6, index becomes 7 and the candidate is "he"; with no
            // dot the whole query is the prefix. The StartsWith match is case-sensitive.
            int index = query.IndexOf('.');
            if (index < 0)
            {
                index = 0;
            }
            else
            {
                index += 1;
            }

            string candidate = query.Substring(index, query.Length - index);
            return Container.From(list.Where(x => x.Name.StartsWith(candidate)));
        }

        /// <summary>
        /// Returns null when the variable has no identifier, owner context or token, or when its
        /// resource has no document path; callers filter those nulls out.
        /// </summary>
        private WorkspaceSymbol? ToSymbolInformation(GmlVariable x, SymbolKind kind)
        {
            if (string.IsNullOrWhiteSpace(x.Identifier) || x.Context == null || x.Token == null)
            {
                return null;
            }

            var type = x.Type;
            // A function-typed variable bound to a function context is reported as Function
            // whatever kind the caller passed.
            if (type == eGmlType.Function && type.Context != null)
            {
                kind = SymbolKind.Function;
            }

            string? docPath = gmProjectService.GetDocumentPath(x.Token.Resource);
            if (docPath == null)
            {
                return null;
            }

            return new WorkspaceSymbol()
            {
                Name = x.Identifier,
                ContainerName = x.Context.Name,
                Tags = x.Context.Meta.Documentation.Deprecated ? new Container<SymbolTag>(SymbolTag.Deprecated) : null,
                Kind = kind,
                Location = new Location()
                {
                    Uri = docPath,
                    Range = new Range()
                    {
                        Start = (x.Token.Line - 1, x.Token.Column - 1),
                        End = (x.Token.Line - 1, x.Token.Column + (x.Token?.Value.Length ?? 0) - 1)
                    }
                }
            };
        }

        /// <summary>
        /// Used for script functions; ContainerName is the context's own name, and the path comes
        /// from the context's Container.
        /// </summary>
        private WorkspaceSymbol? ToSymbolInformation(ResourceContext x, SymbolKind kind)
        {
            if (string.IsNullOrWhiteSpace(x.Name) || x.DeclarationToken == null)
            {
                return null;
            }

            string? docPath = gmProjectService.GetDocumentPath(x.Container);
            if (docPath == null)
            {
                return null;
            }

            return new WorkspaceSymbol()
            {
                Name = x.Name,
                ContainerName = x.Name,
                Tags = x.Meta.Documentation.Deprecated ? new Container<SymbolTag>(SymbolTag.Deprecated) : null,
                Kind = kind,
                Location = new Location()
                {
                    Uri = docPath,
                    Range = new Range()
                    {
                        Start = (x.DeclarationToken.Line - 1, x.DeclarationToken.Column - 1),
                        End = (x.DeclarationToken.Line - 1, x.DeclarationToken.Column + (x.DeclarationToken?.Value.Length ?? 0) - 1)
                    }
                }
            };
        }

        /// <summary>
        /// Macros carry no container name or deprecation tag; the name and position come from the
        /// name token alone.
        /// </summary>
        private WorkspaceSymbol? ToSymbolInformation(GmlMacro x, SymbolKind kind)
        {
            if (x.NameToken == null || string.IsNullOrWhiteSpace(x.NameToken.Value))
            {
                return null;
            }

            string? docPath = gmProjectService.GetDocumentPath(x.NameToken.Resource);
            if (docPath == null)
            {
                return null;
            }

            return new WorkspaceSymbol()
            {
                Name = x.NameToken.Value,
                Kind = kind,
                Location = new Location()
                {
                    Uri = docPath,
                    Range = new Range()
                    {
                        Start = (x.NameToken.Line - 1, x.NameToken.Column - 1),
                        End = (x.NameToken.Line - 1, x.NameToken.Column + (x.NameToken?.Value.Length ?? 0) - 1)
                    }
                }
            };
        }

        /// <summary>
        /// Function-typed variables are hidden only when their function context is marked Ignore;
        /// other variables are hidden when their owner's documentation lists them in
        /// IgnoredVariables.
        /// </summary>
        private static bool IsVariableDisplayed(GmlVariable variable)
        {
            if (variable.Type.Type == eGmlType.Function)
            {
                return variable.Type.Context == null || !variable.Type.Context.Meta.Documentation.Ignore;
            }

            var ignoredNames = variable.Context.Meta.Documentation.IgnoredVariables;
            return ignoredNames == null || !ignoredNames.Contains(variable.Identifier);
        }

        /// <summary>
        /// Work-done progress is switched off, so clients get no progress reports for symbol
        /// searches.
        /// </summary>
        protected override WorkspaceSymbolRegistrationOptions CreateRegistrationOptions(WorkspaceSymbolCapability capability, ClientCapabilities clientCapabilities) =>
            new WorkspaceSymbolRegistrationOptions()
            {
                WorkDoneProgress = false
            };

    }
}
