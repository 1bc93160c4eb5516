/*
 * Holds the editable text of one linked resource: a TextBuffer filled from a DnD action's code or
 * from the resolved source file, a TextMate grammar chosen by file extension, and an optional
 * language-server client kept in step with the buffer. The constructor loads the text, sets the
 * grammar, and then subscribes to buffer, option, resource-name and language-progress events. Path
 * changes, renames and grammar swaps close the server copy under the old path before opening it
 * again.
 */
using DocumentLink = SolbeTec.Resources.DocumentLink;
using System.Linq;
using System.Threading;
using System;
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD.Arguments;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.Resources;
using SolbeTec.TextEditor2.Text;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2
{
    public sealed partial class Document
    {
        public delegate void DelDocumentInvalidated(int startLine, int endLine, int stage);

        /// <summary>
        /// Returned by ref so that subscribers work on the buffer's own event field; it fires for
        /// each text change and drives Document_OnChange.
        /// </summary>
        public ref WeakEventStruct<TextBuffer.DocumentChangedEvent> OnDocumentChanged => ref Lines.OnDocumentChange;
        public WeakEventStruct<DelDocumentInvalidated> OnDocumentInvalidated = new();
        public WeakEventStruct<Action> OnSymbolsInvalidated = new();

        public int ReferenceCount { get; set; }
        public DocumentLink Link { get; init; }
        public ResourceBase Resource => Link?.Resource;
        public string SourceFile { get; private set; }
        public TextBuffer Lines { get; }
        public Folding Folding { get; }
        public IReadOnlyList<DocumentCodeAction> CodeActions { get; private set; }
        public IReadOnlyList<SymbolInformationOrDocumentSymbol> Symbols
        {
            get => symbols;
            private set
            {
                // This is a reference comparison, so assigning the same list again, or null over
                // null, raises no OnSymbolsInvalidated.
                if (symbols == value)
                    return;
                symbols = value;
                OnSymbolsInvalidated.Throw();
            }
        }
        /// <summary>
        /// Folding ranges come only from the language server.
        /// </summary>
        public bool AllowCodeFolding => Client != null;
        internal LspClient Client { get; private set; }
        private TextMateGrammar Grammar { get; set; }
        public string GrammarScope => Grammar.ScopeName;

        /// <summary>
        /// Replaced on each edit-complete pass; the previous source is cancelled so that its
        /// outstanding server requests stop.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = null;
        /// <summary>
        /// Incremented by each edit-complete pass; a pass that later sees a different value has
        /// been superseded and returns.
        /// </summary>
        private int changeToken = 0;
        private IReadOnlyList<SymbolInformationOrDocumentSymbol> symbols = null;
        /// <summary>
        /// Line range still waiting for a finished highlighting pass; it is merged into the next
        /// pass's range and cleared once semantic tokens are handled.
        /// </summary>
        private int? pendingStartLine;
        private int? pendingEndLine;

        private Document(DocumentLink documentLink)
        {
            Link = documentLink ?? throw new ArgumentNullException(nameof(documentLink));
            SourceFile = LanguageManager.ResolveFullPathFromProjectRelativePath(documentLink.Path);
            Lines = new TextBuffer(this, TextEditorPanel.Options.UndoStackSize);
            Folding = new Folding(this);
            ReferenceCount = 1;

            // The text must be loaded before SetGrammar, which sends the buffer text to the server
            // and tokenizes every line.
            LoadFromDisk();
            SetGrammar(TextMateGrammarManager.GetAllViaFileExtension(SourceFile).FirstOrDefault(TextMateGrammarManager.Empty));

            // Renaming the resource changes its path, so the document is reopened on the server
            // under the new file name.
            Link.Resource.StartWatchingForChange(Resource_Name_OnChanged, nameof(ResourceBase.name));
            OnDocumentChanged.DoEveryTime(Document_OnChange);
            Lines.OnEditComplete.DoEveryTime(Document_OnEditComplete);
            TextEditorPanel.Options.OnChange.DoEveryTime(Options_OnChange);
            LanguageManager.OnWorkProgressComplete.DoEveryTime(Refresh);
        }

        /// <summary>
        /// A null link yields null rather than the constructor's ArgumentNullException.
        /// </summary>
        public static Document FromFile(DocumentLink documentLink)
        {
            if (documentLink == null)
                return null;

            return new Document(documentLink);
        }

        public void Destroy()
        {
            Client?.CloseDocument(SourceFile);
            Link.Resource.StopWatchingForChange(Resource_Name_OnChanged, nameof(ResourceBase.name));
            TextEditorPanel.Options.OnChange.Remove(Options_OnChange);
            LanguageManager.OnWorkProgressComplete.Remove(Refresh);

            OnDocumentChanged.ClearListeners();
        }

        public void RenameSourceFile(string newSourceFilepath, TextMateGrammar newGrammar)
        {
            // Captured first because the new server document is opened with this text after the
            // file moves below.
            string text = Lines.ToString();

            Client?.CloseDocument(SourceFile);

            // Paths are compared in full form and without regard to case, so a rename that only
            // changes letter case counts as the same file and moves nothing.
            bool sameFile = string.Equals(System.IO.Path.GetFullPath(newSourceFilepath), System.IO.Path.GetFullPath(SourceFile), StringComparison.OrdinalIgnoreCase);
            if (!sameFile && FileIO.CheckFileExists(newSourceFilepath))
                FileIO.DeleteFile(newSourceFilepath);

            // The old file is deleted only after a successful copy; SourceFile switches to the new
            // path either way.
            if (!sameFile && FileIO.CheckFileExists(SourceFile) && FileIO.CopyFile(SourceFile, newSourceFilepath))
                FileIO.DeleteFile(SourceFile);

            SourceFile = newSourceFilepath;

            Client = LanguageManager.GetLspClientForTmScope(newGrammar.ScopeName);
            Client?.OpenDocument(SourceFile, text, newGrammar.ScopeName);
            Grammar = newGrammar;
            Refresh();
        }

        public void LoadFromDisk()
        {
            string text = null;

            // A DnD action's code is held by the resource itself, not read from a file.
            if (Link.Resource is GMDnDAction action)
                text = action.Code;
            else
            {
                // Blocks until the read finishes; a read that yields no text loads as an empty
                // document.
                FileSystem.ReadText(SourceFile, (result, progress) => { text = (string)result; }, null).wait();
                if (text == null)
                    text = "";
            }

            // the text as on disk is the unmodified state
            Lines.SetText(text, true);
        }

        public void SetGrammar(TextMateGrammar grammar)
        {
            if (grammar == null)
                throw new ArgumentNullException(nameof(grammar));

            // The text is read before the old client closes the document, so the new client opens
            // it with the same content.
            string text = Lines.ToString();
            Client?.CloseDocument(SourceFile);
            Client = LanguageManager.GetLspClientForTmScope(grammar.ScopeName);
            Client?.OpenDocument(SourceFile, text, grammar.ScopeName);
            Grammar = grammar;

            // Re-run document tokenization & hints & symbols
            Document_OnChange(this, -1, -1, -1, -1, text);
            Document_OnEditComplete(this, 0, Lines.Count);
        }

        /// <summary>
        /// Performs the same full re-run as SetGrammar but keeps the client and grammar; it also
        /// runs on option changes and when the language manager reports finished work.
        /// </summary>
        public void Refresh()
        {
            Document_OnChange(this, -1, -1, -1, -1, Lines.ToString());
            Document_OnEditComplete(this, 0, Lines.Count);
        }

        private void Resource_Name_OnChanged(object sender, string property)
        {
            ReopenDocumentOnServer();
        }

        internal void ReopenDocumentOnServer()
        {
            Client?.CloseDocument(SourceFile);
            // The path is recomputed from the link, which can name a different file after a
            // resource rename.
            SourceFile = LanguageManager.ResolveFullPathFromProjectRelativePath(Link.Path);
            Client?.OpenDocument(SourceFile, Lines.ToString(), Grammar.ScopeName);
        }
    }
}
