using FendaRen;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.TextEditor;

namespace SolbeTec.GUI.Gadgets.Documents
{
    using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;

    /// <summary>
    /// A document tab whose panel is a code editor (TextEditorPanel); its document view is the
    /// panel's.
    /// </summary>
    public class TextDocumentTabItem : DocumentTabItem
    {
        public TextDocumentTabItem(ResourceBase _resource, ResourceBase _subResource)
        : base(_resource, _subResource)
        {
        }

        /// <summary>
        /// A tab on the given document file (the document window's OpenDocumentTab).
        /// </summary>
        public TextDocumentTabItem(ResourceBase _resource, ResourceBase _subResource, string _document, bool _readOnly)
        : base(_resource, _subResource)
        {
            Document = DocumentRef.Create(_document, _resource, _subResource);
            Document.IsReadOnly = _readOnly;
            // a shader's two files are told apart by their extension, as a content tab tells them
            if (_resource is GMShader)
                DocumentType = _document.EndsWith(".vsh", System.StringComparison.OrdinalIgnoreCase) ? eDocumentType.VertexShader : eDocumentType.FragmentShader;
            SetTabLabel(_document);
        }

        /// <summary>
        /// The sub-resource (event, moment, ...) this tab edits, if any.
        /// </summary>
        public ResourceBase SubResourceId => SubResource;

        /// <summary>
        /// The editor panel's document view, or null while the tab holds no editor.
        /// </summary>
        public DocumentView GetDocument()
        {
            return (TabPanel as TextEditorPanel)?.DocumentView;
        }
    }

    /// <summary>
    /// Text tabs on a document that is not a resource's own file (an embedded script, a preview).
    /// </summary>
    public static class TextDocumentTabs
    {
        /// <summary>
        /// Opens _contents as the document _document in a new code editor tab of _tabs: read-only
        /// when asked, in the debugger's view when asked, brought to the front when asked.
        /// </summary>
        public static TextDocumentTabItem AddTextDocumentTab(this TabControl _tabs, string _document, string _contents, IDocumentSettings _settings, bool _readOnly, bool _debuggerView = false, bool _activate = true)
            => AddTextDocumentTab(_tabs, null, null, _document, _contents, _settings, _readOnly, _debuggerView, _activate);

        /// <summary>
        /// As above, for the file of _resource (or its part _subResource) read from disk.
        /// </summary>
        public static TextDocumentTabItem AddTextDocumentTab(this TabControl _tabs, SolbeTec.Resources.ResourceBase _resource, SolbeTec.Resources.ResourceBase _subResource, string _document, IDocumentSettings _settings, bool _readOnly)
            => AddTextDocumentTab(_tabs, _resource, _subResource, _document, ReadText(_document), _settings, _readOnly);

        /// <summary>
        /// A code editor panel on the file _document of _resource, its text read from disk (a
        /// note's content tab holds it while the second code editor is off); an edit marks
        /// _resource changed, as a text tab's panel marks its tab's resource, so the save writes it.
        /// </summary>
        public static TextEditorPanel TextEditorOn(SolbeTec.Resources.ResourceBase _resource, string _document)
        {
            var panel = TextEditorOn(_resource, null, _document, ReadText(_document), SolbeTec.TextEditor.TextEditorManager.DefaultEditorSettings, false);
            panel.GetDocument().OnDocumentModifiedStateChanged.DoEveryTime((_doc, _modified) => { if (_modified) _resource.Throw_Change("document"); });
            return panel;
        }

        /// <summary>A code editor panel, filling its parent, on _contents as the document _document of _resource (or its part _subResource).</summary>
        private static TextEditorPanel TextEditorOn(SolbeTec.Resources.ResourceBase _resource, SolbeTec.Resources.ResourceBase _subResource, string _document, string _contents, IDocumentSettings _settings, bool _readOnly)
        {
            var panel = new TextEditorPanel();
            panel.Left = GUIMeasurement.ZeroNativePixels;
            panel.Top = GUIMeasurement.ZeroNativePixels;
            panel.Right = GUIMeasurement.ZeroNativePixels;
            panel.Bottom = GUIMeasurement.ZeroNativePixels;
            panel.DocumentView = SolbeTec.TextEditor.TextEditorManager.RequestDocumentView(_document, _resource, _subResource, _contents, _settings, _readOnly);
            return panel;
        }

        private static string ReadText(string _document)
        {
            string text = null;
            SolbeTec.FileAPI.FileSystem.ReadText(_document, (_result, _progress) => { text = (string)_result; }, null).wait();
            return text ?? "";
        }

        /// <summary>
        /// As above, the tab standing for _resource (or its part _subResource).
        /// </summary>
        public static TextDocumentTabItem AddTextDocumentTab(this TabControl _tabs, SolbeTec.Resources.ResourceBase _resource, SolbeTec.Resources.ResourceBase _subResource, string _document, string _contents, IDocumentSettings _settings, bool _readOnly, bool _debuggerView = false, bool _activate = true)
        {
            var tab = new TextDocumentTabItem(_resource, _subResource, _document, _readOnly);
            var panel = TextEditorOn(_resource, _subResource, _document, _contents, _settings, _readOnly);
            panel.DebuggerView = _debuggerView;
            panel.AssociatedTab = tab;
            tab.TabPanel = panel;
            _tabs.AddTab(tab);
            if (_activate)
                _tabs.ActivateTab(tab);
            return tab;
        }
    }
}
