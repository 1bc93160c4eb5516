/*
 * Runs the three custom workspace commands the server advertises: applying a stored quick fix,
 * inserting a JSDoc header for a function, and re-analysing the whole project. Handle answers the
 * request at once and runs the chosen command on a background task, reading its arguments by
 * position from the JSON argument array. Both editing commands resolve the document path to a
 * project resource and then to its Feather context, and return quietly when either lookup fails. A
 * command name that matches none of the three does nothing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using MediatR;
using Newtonsoft.Json.Linq;
using DalroMex.Feather;
using static DalroMex.Feather.FeatherRuntime;
using DalroMex.Feather.GUI.Gutter;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.Rule;
using DalroMex.Feather.Rule.Compiler;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;
using SolbeTec.Resources;

namespace GameMakerLanguageServer.Handlers;

public sealed class ExecuteCommandHandler : ExecuteCommandHandlerBase
{
    /// <summary>
    /// These names are matched in Handle and also listed in the registration options, so a new
    /// command has to be added in both places.
    /// </summary>
    public const string ResolveQuickFix = "ResolveQuickFix";
    public const string InsertJsDoc = "InsertJsDoc";
    public const string ReanalyzeProject = "ReanalyzeProject";
    private readonly GMProjectService gmProjectService;
    private readonly FeatherService feather;
    private readonly ILanguageServerConfiguration config;
    private readonly ILanguageServerFacade facade;

    public ExecuteCommandHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
    {
        this.gmProjectService = gmProjectService;
        this.feather = feather;
        this.config = config;
        this.facade = facade;
    }

    public override Task<Unit> Handle(ExecuteCommandParams request, CancellationToken cancellationToken)
    {
        // The work runs beside the request: a rewrite of the whole project reports its progress
        // to the client, which answers only once this request has been answered.
        _ = Task.Run(() => {
        switch (request.Command)
        {
            case ResolveQuickFix:
                // The arguments are, in order, the path, the line, the start column and the end
                // column. All three numbers must equal a stored quick fix exactly.
                DoResolveQuickFix(((JToken)request.Arguments).Value<string>(0), ((JToken)request.Arguments).Value<int>(1), ((JToken)request.Arguments).Value<int>(2), ((JToken)request.Arguments).Value<int>(3), cancellationToken);
                break;
            case InsertJsDoc:
                // The arguments are, in order, the path, a zero-based line and a column.
                DoInsertJsDoc(((JToken)request.Arguments).Value<string>(0), ((JToken)request.Arguments).Value<int>(1), ((JToken)request.Arguments).Value<int>(2), cancellationToken);
                break;
            case ReanalyzeProject:
                DoReanalyzeProject();
                break;
        }
        });
        return Unit.Task;
    }

    private void DoResolveQuickFix(string resourcePath, int line, int columnStart, int columnEnd, CancellationToken cancellationToken)
    {
        ResourceBase? resource = gmProjectService.ResolveResourceViaUri(resourcePath);
        if (resource == null)
        {
            return;
        }
        ResourceContext? ctx = feather.Project.Contexts[resource];
        if (ctx == null)
        {
            return;
        }

        // Only a fix whose line and column span equal the arguments is applied. If several match,
        // the first one in the list is used; if none match, nothing happens.
        QuickFixAction? option = ctx.QuickFixes.FirstOrDefault(x => x.Line == line && x.ColumnStart == columnStart && x.ColumnEnd == columnEnd);
        if (option == null)
        {
            return;
        }

        // The quick fix carries its own edit as a delegate, so applying it means invoking that
        // delegate.
        option.Action();
    }

    private void DoInsertJsDoc(string resourcePath, int line, int column, CancellationToken cancellationToken)
    {
        ResourceBase? resource = gmProjectService.ResolveResourceViaUri(resourcePath);
        if (resource == null)
        {
            return;
        }
        ResourceContext? ctx = feather.Project.Contexts[resource];
        if (ctx == null)
        {
            return;
        }

        foreach (ResourceContext fn in ctx.Meta.Functions)
        {
            if (fn.DeclarationToken != null && fn.DeclarationToken.Line == line + 1)
            {
                Rewriter.ApplyTo(ctx, new CreateJsDocHeaderVisitor.Rewriter(fn.DeclarationToken, fn, true), true, true);
                return;
            }
        }

        // If no top-level function is declared on that line, the scope at the cursor is searched
        // instead. For each of its functions, the root expression's token is preferred over the
        // declaration token, and only the first function that matches the line is rewritten.
        ResourceContext? goin = ctx.Meta.Intellisense.GetScopeAtCursorPos(line, column)?.Self;
        if (goin != null)
        {
            foreach (ResourceContext fn in goin.Meta.Functions)
            {
                Token? t = null;
                if (fn.RootExpression?.Token != null && fn.RootExpression.Token.Line == line + 1)
                {
                    t = fn.RootExpression.Token;
                }
                if (t == null && fn.DeclarationToken != null && fn.DeclarationToken.Line == line + 1)
                {
                    t = fn.DeclarationToken;
                }
                if (t != null)
                {
                    Rewriter.ApplyTo(goin, new CreateJsDocHeaderVisitor.Rewriter(t, fn, true), true, true);
                    break;
                }
            }
        }
    }

    private void DoReanalyzeProject()
    {
        // Like the other commands, this runs on the background task, so the request has already
        // been answered while the project is parsed again.
        feather.ParseProject(true);
    }

    protected override ExecuteCommandRegistrationOptions CreateRegistrationOptions(ExecuteCommandCapability capability, ClientCapabilities clientCapabilities)
    {
        return new()
        {
            Commands = new[]
            {
                ResolveQuickFix,
                InsertJsDoc,
                ReanalyzeProject
            }
        };
    }
}
