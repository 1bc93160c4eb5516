using FendaRen;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.TextEditor;

namespace SolbeTec.GUI.Gadgets.Documents
{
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
}
