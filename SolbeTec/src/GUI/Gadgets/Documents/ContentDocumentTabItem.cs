using SolbeTec.Resources;
using SolbeTec.Plugins;
using System.Linq;

namespace SolbeTec.GUI.Gadgets.Documents
{
    public class ContentDocumentTabItem : DocumentTabItem
    {
        private bool m_addToTabPanel;

        public ContentDocumentTabItem(string _document, ResourceBase _resource, ResourceBase _subResource, eContentType _contentType, bool _readOnly)
        : base(_resource, _subResource)
        {
            ContentType = _contentType;
            // Moves focus into the content each time the tab gains focus.
            OnFocus.DoEveryTime(TabPanel_OnFocus);
            SetDocument(_document, _readOnly);
        }

        private void SetDocument(string _document, bool _readOnly, bool _bToolTip = true)
        {
            Document = DocumentRef.Create(_document, AssociatedResource, SubResource);
            Document.ContentType = ContentType;
            Document.IsReadOnly = _readOnly;

            // While the drag-and-drop editor starts, the flag routes any gadget it adds into the
            // tab panel rather than into the tab item; the flag is cleared straight after.
            if (ContentType == eContentType.DragAndDrop)
            {
                m_addToTabPanel = true;
                Command.execute("start_dnd_editor", this, Document, AssociatedResource, SubResource);
                m_addToTabPanel = false;
            }
            // Only a type not already set is inferred from the extension; other extensions leave
            // it unspecified.
            if (DocumentType == eDocumentType.None)
            {
                if ((DocumentType == eDocumentType.None))
                {
                    if (_document.EndsWith(".vsh", System.StringComparison.OrdinalIgnoreCase))
                        DocumentType = eDocumentType.VertexShader;
                    else if (_document.EndsWith(".fsh", System.StringComparison.OrdinalIgnoreCase))
                        DocumentType = eDocumentType.FragmentShader;
                }
            }

            AssociateWithResource(this, AssociatedResource);

            // set up the tooltip
            m_bHasTooltip = _bToolTip;
            // A label set by the caller is kept; otherwise the tab is named from the document
            // path.
            if (string.IsNullOrEmpty(Label)) // It might be already set by the caller 
                SetTabLabel(_document);
            SetToolTip(_document);
        }

        private void TabPanel_OnFocus(bool _focus)
        {
            // Losing focus needs no work.
            if (!_focus) return;

            // set focus on the first child within the content, which will forwards down in the stack
            var child = TabPanel.ChildGadgets.FirstOrDefault();
            child?.FocusChange(true);
        }

        public override void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            // Outside the editor start-up window, gadgets go to the tab item itself.
            if (!m_addToTabPanel)
            {
                // Editor is an item tab and not a document tab, can add to Content
                base.AddChildGadget(_gadget, _index);
                return;
            }
            // DocumentTabItems require no content
            // Content is just a plain stackpanel with no scroller around it
            // You can place pretty much anything in the content, it's a panel without a specific size.
            // Other neat things to add is the "ContainerLayout"

            if (TabPanel == null) return;
            TabPanel.AddChildGadget(_gadget, _index);
        }

        public override bool RemoveGadget(GUIBase _gadget)
        {
            if (!m_addToTabPanel)
                return base.RemoveGadget(_gadget);
            // Removal follows the same routing as adding; with no tab panel it reports failure.
            return (TabPanel != null) && TabPanel.RemoveGadget(_gadget);
        }
    }
}
