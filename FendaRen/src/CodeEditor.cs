using System;
using System.Collections.Generic;
using FendaRen.CodeFolding;
using FendaRen.Commands;
using FendaRen.Config;
using FendaRen.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace FendaRen
{
    /// <summary>
    /// The code editor: the open documents and their views, the view commands go to, and the
    /// shared configuration, clipboard, code completion and context menus. The host (the editor
    /// client) supplies key mapping, measuring and the system clipboard.
    /// </summary>
    public class CodeEditor
    {
        public delegate void DocumentAddedEvent(Document _doc);
        public delegate void BreakpointsUpdatedEvent(Document _doc, List<LineId> _lines);
        public delegate void ContextMenuRequestEvent(DocumentView _view, int _displayX, int _line, ContextMenuData _menu);

        public static EditorConfig Config { get; } = new EditorConfig();

        // the field the linter's intellisense reaches by name to hand in its provider
        private static readonly CodeCompletionManager m_codeCompletion = new CodeCompletionManager();
        public static CodeCompletionManager CodeCompletion => m_codeCompletion;

        public static ContextMenuManager ContextMenu { get; } = new ContextMenuManager();

        private static Clipboard ms_clipboard;

        public WeakEventStruct<DocumentAddedEvent> OnDocumentAdded = new WeakEventStruct<DocumentAddedEvent>();
        public WeakEventStruct<BreakpointsUpdatedEvent> OnBreakpointsUpdated = new WeakEventStruct<BreakpointsUpdatedEvent>();
        public WeakEventStruct<ContextMenuRequestEvent> OnRequestContextMenu = new WeakEventStruct<ContextMenuRequestEvent>();

        private readonly IEditorClient m_client;
        private readonly List<Document> m_documents = new List<Document>();
        private readonly CommandExecutor m_executor;
        private readonly InputManager m_inputManager;

        /// <summary>The view that commands and input go to.</summary>
        public DocumentView ActiveView { get; set; }

        /// <summary>Typing replaces the character after the cursor instead of inserting.</summary>
        public bool OverwriteMode { get; private set; }

        public IReadOnlyList<Document> Documents => m_documents;

        public CodeEditor(IEditorClient _client)
        {
            m_client = _client;
            m_executor = new CommandExecutor(this);
            m_inputManager = new InputManager(_client);
            ms_clipboard = new Clipboard(_client);
        }

        public static Clipboard GetClipboard()
        {
            return ms_clipboard ??= new Clipboard(null);
        }

        /// <summary>The document open on a file, given by its path or its path with macros (${project_dir}); null if none.</summary>
        public Document GetDocument(string _fileName)
        {
            if (_fileName == null)
            {
                return null;
            }
            string expanded = MacroExpansion.Expand(_fileName);
            return m_documents.Find(_d => _d.SourceFile == _fileName || _d.SourceFile == expanded);
        }

        /// <summary>The document open on a resource (or sub-resource); null if none.</summary>
        public Document GetDocument(ResourceBase _resource)
        {
            return _resource == null ? null : m_documents.Find(_d => _d.LookupId == _resource);
        }

        public Document AddDocument(string _fileName, ResourceBase _resource, ResourceBase _subresource, string _contents, IDocumentSettings _settings, CodeDefinition _codeDef = null)
        {
            Document doc = new Document(_fileName, _contents, m_client, this, _settings, _codeDef)
            {
                Resource = _resource,
                Subresource = _subresource
            };
            m_documents.Add(doc);
            if (OnDocumentAdded.HasListeners)
            {
                OnDocumentAdded.Throw(doc);
            }
            return doc;
        }

        /// <summary>Opens a view on a document; the first view of the editor becomes the active one.</summary>
        public DocumentView AddDocumentView(Document _doc, IDocumentViewer _viewer, bool _allowCodeFolding = true)
        {
            DocumentView view = new DocumentView(_doc, _viewer, _allowCodeFolding);
            ActiveView ??= view;
            return view;
        }

        /// <summary>A document with no file (a text box's), named uniquely (its parse results are mapped by name), and its one view.</summary>
        public DocumentView CreateDocumentAndView(string _text, IDocumentSettings _settings, IDocumentViewer _viewer)
        {
            Document doc = AddDocument("document_" + Guid.NewGuid().ToString("N"), null, null, _text, _settings);
            return AddDocumentView(doc, _viewer, false);
        }

        /// <summary>Closes a view; a document left with no view is closed as well.</summary>
        public void RemoveDocumentView(DocumentView _view)
        {
            if (_view == null)
            {
                return;
            }
            Document doc = _view.GetDocument();
            if (ActiveView == _view)
            {
                ActiveView = null;
            }
            _view.Destroy();
            if (doc != null && doc.UnregisterViewer(_view))
            {
                if (doc.OnDocumentClosed.HasListeners)
                {
                    doc.OnDocumentClosed.Throw(doc);
                }
                m_documents.Remove(doc);
                doc.Destroy();
            }
        }

        public void ClearDocuments()
        {
            foreach (Document doc in m_documents)
            {
                doc.Destroy();
            }
            m_documents.Clear();
            ActiveView = null;
        }

        public void UpdateDocumentSettings(Document _doc, IDocumentSettings _settings)
        {
            _doc.Settings = _settings;
            _doc.Invalidate();
        }

        /// <summary>Follows a file that was renamed; its new contents replace the text when given.</summary>
        public void UpdateDocumentPath(string _oldFileName, string _newFileName, string _contents)
        {
            Document doc = GetDocument(_oldFileName);
            if (doc == null)
            {
                return;
            }
            doc.SourceFile = _newFileName;
            StoredRegionState.DocumentRenamed(_oldFileName, _newFileName);
            if (_contents != null && _contents != doc.GetText())
            {
                doc.SetText(_contents);
            }
        }

        public void RenameDocument(string _oldFileName, string _newFileName)
        {
            Document doc = GetDocument(_oldFileName);
            if (doc != null)
            {
                doc.SourceFile = _newFileName;
            }
            StoredRegionState.DocumentRenamed(_oldFileName, _newFileName);
        }

        internal bool DoCommand(Command _cmd)
        {
            return m_executor.Execute(_cmd);
        }

        /// <summary>Runs the frame's key and mouse input on the active view.</summary>
        public void ProcessInput(InputState _input)
        {
            m_inputManager.HandleInput(_input, this);
        }

        public void PerformUndo()
        {
            DoCommand(new Command(eCommand.Undo, null));
        }

        public void PerformRedo()
        {
            DoCommand(new Command(eCommand.Redo, null));
        }

        public void ToggleOverwriteMode()
        {
            OverwriteMode = !OverwriteMode;
        }

        public void DismissCodeCompletion()
        {
            CodeCompletion.Dismiss(true);
        }

        public void SelectCodeCompletion(int _index, bool _apply)
        {
            CodeCompletion.Select(_index, _apply);
        }

        public ContextMenuData GetContextMenu(DocumentView _view, bool _readOnly = false)
        {
            return ContextMenu.BuildViewMenu(_view, _readOnly || (_view != null && _view.ReadOnly));
        }

        /// <summary>Runs the command of a context menu entry on the active view.</summary>
        public void SelectContextMenuItem(ContextMenuItem _item)
        {
            if (_item != null && _item.Command != eCommand.Invalid && !_item.Disabled)
            {
                DoCommand(new Command(_item.Command, _item.Args));
            }
        }

        public void PreferencesChanged()
        {
            foreach (Document doc in m_documents)
            {
                doc.PreferencesChanged();
            }
        }

        /// <summary>The code definition has parsed a file: the document on it recolours.</summary>
        public void OnDocumentParsed(string _fileName)
        {
            GetDocument(_fileName)?.OnDocumentParsed();
        }

        /// <summary>References were rebuilt: every document takes its fold regions again.</summary>
        public void OnCodeReferencesBuilt()
        {
            foreach (Document doc in m_documents)
            {
                doc.OnDocumentParsed(true);
            }
        }

        public RegionStateList GetStoredRegionStates()
        {
            return StoredRegionState.GetState();
        }

        public void LoadStoredRegionStates(RegionStateList _states)
        {
            StoredRegionState.LoadState(_states);
        }
    }
}
