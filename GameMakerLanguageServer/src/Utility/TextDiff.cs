/*
 * Builds a workspace edit that replaces a document's whole text with new content, rather than
 * computing a minimal diff.
 */
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace GameMakerLanguageServer.Utility {
    internal static class TextDiff {
        public static OmniSharp.Extensions.LanguageServer.Protocol.Models.WorkspaceEdit GenerateWorkspaceEdit(string path, string newContent, string oldContent) {
            return new OmniSharp.Extensions.LanguageServer.Protocol.Models.WorkspaceEdit() {
                DocumentChanges = new Container<WorkspaceEditDocumentChange>(new WorkspaceEditDocumentChange[] {
                    new TextDocumentEdit() {
                        TextDocument = new OptionalVersionedTextDocumentIdentifier() {
                            Uri = path
                        },
                        Edits = new TextEditContainer(new TextEdit() {
                            NewText = newContent,
                            Range = new Range(0, 0, int.MaxValue, int.MaxValue)
                        })
                    }
                })
            };
        }
    }
}
