/*
 * Handles rename requests for GML scripts by finding the variable under the cursor in the Feather
 * project and asking the Feather rewriter for a workspace edit that renames it. The request's URI
 * becomes a project resource, then that resource's context, then an expression path at the cursor,
 * and finally a resolved variable accessor. Any step that finds nothing returns an empty
 * WorkspaceEdit, so the client gets no changes instead of an error.
 */
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using DalroMex.Feather;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;

namespace GameMakerLanguageServer.Handlers;

public sealed class RenameHandler : RenameHandlerBase
{
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;
    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;

    public RenameHandler(GMProjectService gmProjectService, FeatherService feather,
        ILanguageServerConfiguration config, ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;
        this.config = config;
        this.facade = facade;
    }

    public override async Task<WorkspaceEdit> Handle(RenameParams request, CancellationToken cancellationToken)
    {
        // Only initialization is awaited here; if Feather still has no project afterwards, the
        // rename yields no edits.
        await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);
        if (feather.Project == null)
            return new();

        var resource = gmProjectService.ResolveResourceViaUri(request.TextDocument.Uri);
        if (resource == null)
            return new();

        ResourceContext? context = feather.Project.Contexts[resource];
        if (context == null)
            return new();

        var line = (int)request.Position.Line;
        var column = (int)request.Position.Character;

        // Only the expression path is kept; the char and int outputs are discarded.
        context.GetExpressionAtPosition(line, column, out var path, out char _, out int _);

        ResourceContext? innerContext = default;
        ResourceContext? outerContext = default;
        // The context is passed both by value and by ref, so it can be replaced by the context
        // that actually contains the position; inner and outer contexts start null and are filled
        // in by the call.
        SolbeTec.Plugins.MiscPlugins.Feather.Utility.ContextUtility.ResolveContextAtPosition(context, line, column, ref context, ref innerContext, ref outerContext);

        // Item1 of the returned tuple is the accessor of the resolved variable; it is null when
        // the path resolves to nothing renameable.
        var accessor = SolbeTec.Plugins.MiscPlugins.Feather.Utility.ContextUtility.ResolveVariableFromPath(
            path,
            context,
            innerContext,
            outerContext,
            false
        ).Item1;

        if (accessor != null)
        {
            // RenameIdentifierRewriter carries the accessor and the requested name, and the
            // rewriter turns it into edits across the project, which are cast to the protocol's
            // WorkspaceEdit.
            var result = (WorkspaceEdit)FeatherRuntime.Rewriter.GenerateWorkspaceEdit(new RenameIdentifierRewriter(accessor, request.NewName), true);
            return result;
        }

        return new();
    }

    protected override RenameRegistrationOptions CreateRegistrationOptions(RenameCapability capability, ClientCapabilities clientCapabilities)
    {
        return new()
        {
            DocumentSelector = new TextDocumentSelector(
                new TextDocumentFilter
                {
                    Pattern = "**/*.gml"
                }
            ),
            PrepareProvider = false,
            WorkDoneProgress = false,
        };
    }
}
