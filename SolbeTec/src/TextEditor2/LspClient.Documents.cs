/*
 * Sends requests whose answers become the editor's own types, and writes workspace edits into open
 * documents. Code actions go out and come back as DocumentCodeAction objects. They can be
 * completed through codeAction/resolve, and their edits are then written into the matching open
 * document's lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Serialization;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using SolbeTec.Core.Utils;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2
{
	// The requests that hand back the editor's own document types.
	public sealed partial class LspClient
	{
		public async Task<IEnumerable<DocumentCodeAction>> AsyncRequestCodeActions(string path, int startLine, int endLine, CancellationToken cancel)
		{
			// The range runs from column 0 of startLine to column 0 of endLine, and no diagnostics
			// are sent as context.
			var actions = await Request<CommandOrCodeActionContainer>("textDocument/codeAction", new CodeActionParams
			{
				TextDocument = Document(path),
				Range = new OmniSharp.Extensions.LanguageServer.Protocol.Models.Range(startLine, 0, endLine, 0),
				Context = new CodeActionContext { Diagnostics = new Container<Diagnostic>() },
			}, cancel).ConfigureAwait(false);
			DocumentUri uri = DocumentUri.FromFileSystemPath(path);
			// A null answer from the server gives null rather than an empty list, and actions that
			// FromCodeAction turns into null are dropped.
			return actions?.Select(x => DocumentCodeAction.FromCodeAction(x, this, uri)).Where(x => x != null).ToList();
		}

		/// <summary>
		/// Fills in the edit and command of a code action the server sent without them.
		/// </summary>
		public async Task ResolveCodeAction(DocumentCodeAction action, CancellationToken cancel)
		{
			// Skips the round trip when there is nothing to resolve, when the action already has
			// its edit, or when the server did not declare resolve support; a null reply keeps the
			// original action.
			if (action.CodeAction == null || action.CodeAction.Edit != null || Capabilities?.CodeActionProvider?.Value?.ResolveProvider != true)
				return;
			CodeAction resolved = await Request<CodeAction>("codeAction/resolve", action.CodeAction, cancel).ConfigureAwait(false);
			if (resolved != null)
				action.CodeAction = resolved;
		}

		/// <summary>
		/// Applies each document's edits to the open document showing it, last edit first so the
		/// earlier ranges stay valid.
		/// </summary>
		public void ApplyWorkspaceEdit(WorkspaceEdit edit)
		{
			if (edit?.Changes == null)
				return;
			foreach (var change in edit.Changes)
			{
				// Paths are compared ignoring case. Edits for files that are not open are skipped,
				// and only Changes is read.
				Document document = DocumentManager.GetOpenDocuments().FirstOrDefault(d => string.Equals(d.SourceFile, change.Key.GetFileSystemPath(), StringComparison.OrdinalIgnoreCase));
				if (document == null)
					continue;
				// For example, edits starting at 3:10 and 3:2 are applied 3:10 first, so the 3:2
				// range is untouched when its turn comes. Each edit deletes its range, then
				// inserts the new text at its start.
				foreach (TextEdit textEdit in change.Value.OrderByDescending(e => e.Range.Start.Line).ThenByDescending(e => e.Range.Start.Character))
				{
					document.Lines.Delete(textEdit.Range.Start.Line, textEdit.Range.Start.Character, textEdit.Range.End.Line, textEdit.Range.End.Character);
					document.Lines.Insert2(textEdit.Range.Start.Line, textEdit.Range.Start.Character, textEdit.NewText);
				}
			}
		}
	}
}
