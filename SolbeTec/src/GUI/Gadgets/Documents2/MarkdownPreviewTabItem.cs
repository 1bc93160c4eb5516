/*
 * Shows a live rendered preview of a resource's Markdown text in a tab. The constructor fetches
 * the resource's document from the shared code editor and copies its full text into a
 * MarkdownPanel. That panel sits inside the tab's vertically scrolling panel. The constructor then
 * subscribes to the document's change event. Each change re-reads the whole text and assigns it
 * again, so the preview tracks the editor's current content.
 */
using System;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.TextEditor;
using FendaRen;
using static FendaRen.Document;
namespace SolbeTec.GUI.Gadgets.Documents2
{
    /// <summary>
    /// A tab which displays Markdown rendered HTML
    /// </summary>
    public class MarkdownPreviewTabItem : TabItem
    {
        private readonly MarkdownPanel markdownPanel;
        private readonly Document document;

        /// <summary>
        /// Resource this tab instance wraps
        /// </summary>
        public ResourceBase AssociatedResource { get; }

        /// <summary>
        /// Default constructor which takes a resource instance as the only parameter, all other parameters are forwarded to base class
        /// </summary>
        public MarkdownPreviewTabItem(ResourceBase associatedResource)
        {
            // A null resource is rejected before any document lookup or gadget creation happens.
            AssociatedResource = associatedResource ?? throw new ArgumentNullException("associatedResource");

            markdownPanel = new MarkdownPanel();
            document = TextEditorManager.TheCodeEditor.GetDocument(associatedResource);
            markdownPanel.MarkdownContent = document.GetText();

            ((ScrollPanel)TabPanel).ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.AdjustToScrollBars;
            TabPanel.AddChildGadget(markdownPanel);
            markdownPanel.MarginLeft = new GUIAlignmentInput(8.0f, eGUIAlignmentMode.Pixel, true);
            markdownPanel.MarginTop = new GUIAlignmentInput(8.0f, eGUIAlignmentMode.Pixel, true);
            markdownPanel.MarginRight = new GUIAlignmentInput(8.0f, eGUIAlignmentMode.Pixel, true);
            markdownPanel.MarginBottom = new GUIAlignmentInput(8.0f, eGUIAlignmentMode.Pixel, true);
            // Position is set equal to the margins, so the panel starts 8 pixels in from the
            // top-left corner.
            markdownPanel.Left = markdownPanel.MarginLeft;
            markdownPanel.Top = markdownPanel.MarginTop;
            Label = "Markdown Preview";
            
            document.OnDocumentChanged.DoEveryTime(MarkdownPreviewTabItem_DocumentChanged);
        }

        /// <summary>
        /// The view argument is ignored; every change replaces the preview with the whole document
        /// text rather than applying only the edit.
        /// </summary>
        private void MarkdownPreviewTabItem_DocumentChanged(DocumentView view)
        {
            markdownPanel.MarkdownContent = document.GetText();
        }
    }
}
