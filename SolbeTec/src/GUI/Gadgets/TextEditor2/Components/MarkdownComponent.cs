using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
    /// <summary>
    /// Implements markdown preview
    /// </summary>
    public sealed class MarkdownComponent : TextEditorComponent
    {
        /// <inheritdoc />
        public override int Priority => 1000;

        /// <summary>
        /// Whether markdown panel was added by this component (if so, component owns removal of panel)
        /// </summary>
        private bool ownsMarkdownPanel;

        /// <summary>
        /// The scroll panel containing content to be rendered (used for testing presence of markdown preview)
        /// </summary>
        private ScrollPanel scrollPanel;

        /// <summary>
        /// Whether the current document is a markdown document
        /// </summary>
        private bool IsMarkdownDocument => Panel.Document.GrammarScope == "source.markdown";

        /// <summary>
        /// Creates a new widget
        /// </summary>
        public MarkdownComponent(TextEditorPanel panel)
            : base(panel)
        {
            // Open the preview once the panel has been added to the tree
            WindowManager.OnPreProcess.DoOnce(_ =>
            {
                // The preview opens automatically only when the workspace has exactly one window,
                // so a workspace that is already split is not rearranged.
                if (Panel.Window.Workspace.Windows.Count == 1)
                {
                    AttachMarkdownPreview();
                }
            });
        }

        /// <inheritdoc />
        public override void Destroy()
        {
            // Reset the layout to drop the markdown panel
            if (ownsMarkdownPanel)
            {
                // The layout is reset only if the preview this component added is still alive.
                // OnDestroyed clears the flag when the user closes it.
                Panel.Window.Workspace.ResetLayout();
            }
        }

        /// <inheritdoc />
        public override void OnBuildContextMenu(List<ContextMenuItem> entries)
        {
            // Only show for markdown documents
            if (!IsMarkdownDocument || Panel.Window.Workspace == null)
            {
                return;
            }

            // Markdown preview
            bool existing = Panel.Window.Workspace.FindGadget("MarkdownPreview", true) != null;
            if (existing)
            {
                entries.Add(new ContextMenuItem("TextEditor_CloseMarkdownPreview", CloseMarkdownPreview, null, null, false, -100));
            }
            else
            {
                entries.Add(new ContextMenuItem("TextEditor_OpenMarkdownPreview", AttachMarkdownPreview, null, null, false, -100));
            }

            // Need separator
            entries.Add(new ContextMenuItem(null, null, null, null, false, -99));
        }

        /// <summary>
        /// Closes the markdown preview scroll panel
        /// </summary>
        private void CloseMarkdownPreview()
        {
            var workspace = Panel.Window.Workspace;
            var preview = workspace.FindGadget("MarkdownPreview", true);
            if (preview != null)
            {
                workspace.RemovePanel(preview);
            }
        }

        /// <summary>
        /// Injects the markdown preview scroll panel into the window
        /// </summary>
        private void AttachMarkdownPreview()
        {
            if (!IsMarkdownDocument || Panel.Window.Workspace == null)
            {
                return;
            }

            // Already attached to tree
            if (scrollPanel != null && scrollPanel.parent != null)
            {
                return;
            }

            // Renderer already exists
            if (Panel.Window.Workspace.FindGadget("MarkdownPreview", true) != null)
            {
                return;
            }

            // Create markdown preview
            var markdownPreview = new MarkdownPanel
            {
                LayoutID = new LayoutID("MarkdownPreview"),
                Left = new GUIAlignmentInput(12, eGUIAlignmentMode.Pixel, true),
                Top = new GUIAlignmentInput(12, eGUIAlignmentMode.Pixel, true),
                Right = new GUIAlignmentInput(24, eGUIAlignmentMode.Pixel, true),
            };

            scrollPanel = new ScrollPanel
            {
                Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage),
                Height = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage),
                ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.HorizontalScroll,
                ContentColour = new Colour(34, 34, 34, 255),
            };
            scrollPanel.AddChildGadget(markdownPreview);

            // Update the renderer whenever the document changes, until the preview is destroyed
            var documentChangedRegistration = Document.OnDocumentChanged.DoEveryTime((_, _, _, _, _, _) =>
            {
                // The whole document is rendered again on every edit.
                markdownPreview.MarkdownContent = Document.Lines.ToString();
            });

            // Track destruction
            markdownPreview.OnDestroyed.DoEveryTime(_ =>
            {
                documentChangedRegistration.Remove();
                ownsMarkdownPanel = false;
            });

            markdownPreview.MarkdownContent = Document.Lines.ToString();
            Panel.Window.Workspace.AddPanel(scrollPanel, eGUIDirection.Vertical);

            ownsMarkdownPanel = true;
        }
    }
}
