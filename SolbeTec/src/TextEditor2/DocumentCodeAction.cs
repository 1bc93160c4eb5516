/*
 * Wraps a language-server code action with the one position the editor shows it at, and applies it
 * on demand. FromCodeAction takes that position from the first text edit for the document's URI,
 * else from the first attached diagnostic, else drops the action. The LSP action is kept in
 * CodeAction so that Apply can resolve it, apply its edit, then run its command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using CodeAction = OmniSharp.Extensions.LanguageServer.Protocol.Models.CodeAction;

namespace SolbeTec.TextEditor2;

/// <summary>
/// A texteditor-specific code action representation
/// </summary>
public sealed class DocumentCodeAction
{
    private readonly LspClient client;
    /// <summary>
    /// Makes Apply a no-op after the first complete run on this instance.
    /// </summary>
    private bool hasApplied = false;

    public required string Title { get; init; }
    public required string? Kind { get; init; }
    public required bool IsPreferred { get; init; }
    public required int Line { get; init; }
    public required int CharacterStart { get; init; }
    public required int CharacterEnd { get; init; }

    public required string Group { get; init; }

    internal CodeAction? CodeAction { get; set; }

    internal Command? Command => CodeAction?.Command;
    internal WorkspaceEdit? Edit => CodeAction?.Edit;

    /// <summary>
    /// Private, so instances are only built through FromCodeAction.
    /// </summary>
    private DocumentCodeAction(LspClient client) => this.client = client ?? throw new ArgumentNullException(nameof(client));



    public async Task Apply()
    {
        if (hasApplied)
        {
            return;
        }

        // Resolution runs first, and Edit and Command are read through CodeAction only afterwards.
        await client.ResolveCodeAction(this, CancellationToken.None);

        client.ApplyWorkspaceEdit(Edit);

        // Executing Command is needed,
        // at the very least for the `textDocument/codeAction` protocol handler
        await client.ExecuteCommand(Command);

        // Set only after both steps finish, so if either throws, a later call runs them again.
        hasApplied = true;
    }

    internal static DocumentCodeAction? FromCodeAction(CommandOrCodeAction x, LspClient client, DocumentUri remoteUri)
    {
        CodeAction? action = x?.CodeAction;

        if (action == null)
        {
            return null;
        }

        int line;
        int startChar;
        int endChar;

        // Try to gather information from the code-edit
        // Some language servers fail to provide it, in which case the code assist
        // is ignored.
        if (action.Edit?.Changes?.TryGetValue(remoteUri, out IEnumerable<TextEdit> edits) == true)
        {
            if (edits.FirstOrDefault() is TextEdit edit)
            {
                line = edit.Range.Start.Line;
                startChar = edit.Range.Start.Character;
                // Only the start line is kept, so for a multi-line range, CharacterEnd comes from
                // the end line.
                endChar = edit.Range.End.Character;
                goto canUseAction;
            }
        }

        // Try to gather it from diagnostics instead...
        if (action.Diagnostics?.FirstOrDefault() is Diagnostic dia)
        {
            line = dia.Range.Start.Line;
            startChar = dia.Range.Start.Character;
            endChar = dia.Range.End.Character;
        }
        // If we really have nothing, ignore the code action
        else
        {
            return null;
        }

    // The edit path jumps here, skipping the diagnostic fallback.
    canUseAction:;
        // Reads the "Group" key of the action's Data. When it is missing, "10_Default" is used.
        string? group = action.Data?["Group"]?.Value<string>();

        DocumentCodeAction output = new(client)
        {
            Title = action.Title,
            IsPreferred = action.IsPreferred,
            Kind = action.Kind,
            Line = line,
            CharacterStart = startChar,
            CharacterEnd = endChar,
            Group = group ?? "10_Default",
        };

        output.CodeAction = action;

        return output;
    }
}
