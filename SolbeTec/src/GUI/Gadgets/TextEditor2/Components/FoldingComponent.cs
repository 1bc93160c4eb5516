/*
 * Draws and runs the code-folding column in a text editor panel's gutter, where each visible fold
 * region gets a plus or minus box and the document gets a bracket line with end ticks. OnMouseMove
 * hit-tests the pointer against region start lines and keeps the result in hoveredRegion. A click,
 * the shortcuts or the menu items then toggle regions, and RenderGutter and Render draw the hover
 * highlight. Hit-testing measures from the box x position that RenderGutter stores in left, so it
 * depends on a gutter render having run first. Any collapse change in the document's folding marks
 * the panel layout dirty.
 */
using Core.CoreOS.Input;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using static SolbeTec.TextEditor2.Folding;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
    public sealed class FoldingComponent : TextEditorComponent
    {
        private readonly OrderedShortcutCollection shortcuts;

        /// <summary>
        /// Both gutter sizes are multiplied by the DPI conversion, so they grow with display
        /// scaling.
        /// </summary>
        private static float FoldAreaMargin => 4.0f * GUILayout.DPIPixelToScreenConversion;
        private static float FoldAreaWidth => 11.0f * GUILayout.DPIPixelToScreenConversion; // 11px

        private readonly GUIStyle codeFoldPlus = new();
        private readonly GUIStyle codeFoldPlusOver = new();
        private readonly GUIStyle codeFoldMinus = new();
        private readonly GUIStyle codeFoldMinusOver = new();

        /// <summary>
        /// Region whose start line is under the pointer inside the fold column. It is set to null
        /// when the pointer leaves that column.
        /// </summary>
        private VirtualRegion hoveredRegion;
        /// <summary>
        /// Screen x of the fold boxes, written by RenderGutter and read by OnMouseMove; it stays 0
        /// until the gutter has rendered once.
        /// </summary>
        private float left;


        public override int Priority => 61;
        public override int GutterRail => 40;
        /// <summary>
        /// At a DPI conversion of 1.0 this is 11 + 4 = 15 pixels.
        /// </summary>
        public override float GutterWidth => FoldingComponent.FoldAreaWidth + FoldingComponent.FoldAreaMargin;


        public FoldingComponent(TextEditorPanel panel) : base(panel)
        {
            codeFoldPlus.StyleName = "text_editor_code_fold_plus";
            codeFoldPlusOver.StyleName = "text_editor_code_fold_plus_over";
            codeFoldMinus.StyleName = "text_editor_code_fold_minus";
            codeFoldMinusOver.StyleName = "text_editor_code_fold_minus_over";
            hoveredRegion = null;
            // Maps the three shortcut names to the same actions the menus use, and passes a check
            // of Panel.Focused as the first argument.
            shortcuts = new OrderedShortcutCollection(() => Panel.Focused,
                ("FoldAllRegions", FoldAllRegions),
                ("UnfoldAllRegions", UnfoldAllRegions),
                ("ToggleFold", ExpandCollapseRegion));
            // Relayouts on every collapse change, whatever caused it; Destroy must remove this
            // handler, since the document outlives the component.
            Document.Folding.OnRegionCollapsedChanged.DoEveryTime(Folding_OnRegionCollapsedChanged);
        }

        public override void Destroy()
        {
            Document.Folding.OnRegionCollapsedChanged.Remove(Folding_OnRegionCollapsedChanged);
            shortcuts.Dispose();
        }

        private void Folding_OnRegionCollapsedChanged(SolbeTec.TextEditor2.Folding.Node _node, bool _oldvalue, bool _newvalue)
        {
            Panel.DirtyLayout();
        }

        public override bool OnKeyDown(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat)
        {
            // Ignores the key arguments and reports whether the shortcut collection ran a command.
            return shortcuts.TryExecute(out _);
        }

        public override void OnMouseDown(float mousex, float mousey, eMouseButtons buttons)
        {
            // Toggling IsCollapsed raises OnRegionCollapsedChanged, which dirties the layout, so
            // no redraw call is needed here.
            if (buttons == eMouseButtons.Left && hoveredRegion != null)
            {
                hoveredRegion.Node.IsCollapsed = !hoveredRegion.Node.IsCollapsed;
            }
        }

        public override void OnMouseMove(float mousex, float mousey, eMouseButtons _buttons)
        {
            // When folding is off or there are no nodes, hoveredRegion keeps its previous value.
            if (!Document.AllowCodeFolding || !Folding.HasNodes) return;


            rect gutterRect = Panel.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
            rect relContentRect = Panel.RelativeContentRect;

            // Converts the pointer to gutter-local whole pixels by subtracting the gutter and
            // content origins and flooring.
            int x = (int)float.Floor(mousex - gutterRect.x - relContentRect.x);
            int y = (int)float.Floor(mousey - gutterRect.y - relContentRect.y);

            float rx = x - left;
            float ry = y;

            // The hit band is 2 pixels wider than the box; at conversion 1.0, rx from 0 up to
            // below 13 counts as inside.
            float gWidth = FoldingComponent.FoldAreaWidth + 2;

            if (rx < 0 || rx >= gWidth)
            {
                hoveredRegion = null;
                return;
            }

            VirtualRegion region = null;
            var regions = Document.Folding.GetVisibleRegions(Panel.TopVisibleLine, Panel.LinesPerPage);
            int line = (int)(ry / Panel.LineHeight);
            for (int i = 0; i < regions.Count; i++)
            {
                var r = regions[i];
                if (r.StartVirtLine == line && r.Node.Parent != null)
                {
                    region = r;
                    break;
                }
            }

            // Relayout only when the hovered region actually changes, not on every move.
            if (hoveredRegion != region)
            {
                Panel.DirtyLayout();
            }
            hoveredRegion = region;
        }

        public override void OnBuildContextMenu(System.Collections.Generic.List<ContextMenuItem> entries)
        {
            if (!Document.Folding.HasNodes) return;
            // The Regions parent entry carries no action; its submenu holds fold all, unfold all
            // and toggle.
            var regions = new ContextMenuItem("TextEditor_RegionsMenu", null, null, null, false);
            entries.Add(regions);
            var subMenu = new System.Collections.Generic.List<ContextMenuItem>(4);
            regions.SubMenu = subMenu;
            subMenu.Add(new ContextMenuItem("TextEditor_FoldAllRegions", FoldAllRegions, "FoldAllRegions", null, false));
            subMenu.Add(new ContextMenuItem("TextEditor_UnfoldAllRegions", UnfoldAllRegions, "UnfoldAllRegions", null, false));
            subMenu.Add(new ContextMenuItem("TextEditor_ToggleFold", ExpandCollapseRegion, "ToggleFold", null, false));


        }

        public override void OnBuildEditMenu(System.Collections.Generic.List<ContextMenuItem> entries)
        {
            // An entry with no label or action comes before the Regions menu. The document-level
            // items below are delegated to the window, covering the active panel or all panels.
            entries.Add(new ContextMenuItem(null, null, null, null, false, 300));

            entries.Add(new ContextMenuItem("TextEditor_RegionsMenu", null, null, null, false, 301)
            {
                SubMenu = new System.Collections.Generic.List<ContextMenuItem>()
                {
                    new ContextMenuItem("TextEditor_ToggleFold", ExpandCollapseRegion, "ToggleFold", null, false),
                    new ContextMenuItem("TextEditor_FoldAllRegions", FoldAllRegions, "FoldAllRegions", null, false),
                    new ContextMenuItem("TextEditor_UnfoldAllRegions", UnfoldAllRegions, "UnfoldAllRegions", null, false),
                    new ContextMenuItem(null, null, null, null, false),
                    new ContextMenuItem("TextEditor_FoldActiveDocument", () => {
                        Panel.Window.SetActivePanelCollapsedAs(true);
                    }, "FoldActiveDocument", null, false),
                    new ContextMenuItem("TextEditor_FoldAllDocuments", () => {
                        Panel.Window.SetAllPanelsCollapsedAs(true);
                    }, "FoldAllDocuments", null, false),
                    new ContextMenuItem("TextEditor_UnfoldAllDocuments", () => {
                        Panel.Window.SetAllPanelsCollapsedAs(false);
                    }, "UnfoldAllDocuments", null, false)
                }
            });
        }

        public override void RenderGutter(System.TimeSpan deltaTime, rect contentArea, VirtualPage page)
        {
            // The frame is drawn even when the method returns early below.
            RenderGutterFrame(contentArea);
            // In unified view rendering continues even with no fold nodes.
            if (!Panel.Window.IsUnifiedView && !Document.Folding.HasNodes) return;


            float foldAreaWidth = FoldingComponent.FoldAreaWidth;
            float foldAreaMargin = FoldingComponent.FoldAreaMargin;
            float foldHeight = codeFoldPlus.Height.value;

            float ytop = contentArea.y;
            float xleft = contentArea.x + (foldAreaMargin / 2);
            // Stored for OnMouseMove's hit test.
            left = xleft;
            // Box centre, floored: at conversion 1.0, xleft is x + 2 and xmid is x + 7.
            float xmid = xleft + float.Floor(foldAreaWidth / 2.0f);
            float lineWidth = float.Max(1.0f, float.Ceiling(1.0f * GUILayout.DPIPixelToScreenConversion));
            // Equals width minus floor(width/2), so 11 - 5 = 6. The end tick runs from the centre
            // line to the box's right edge.
            float lineMidX = xleft + foldAreaWidth - xmid;

            // Right end of the hover highlight, past the line-number gutter and the fold column.
            float gdivx = Panel.GutterWidth + foldAreaWidth + foldAreaMargin + TextEditorPanel.GutterSpacing;

            var regions = Document.Folding.GetVisibleRegions(Panel.TopVisibleLine, Panel.LinesPerPage);
            if (regions == null) return;
            // Capacities assume 6 vertices per box frame, and up to three quads per region plus
            // one closing tick.
            PrimitiveBuilder<VertexFormatXYCUV> frameBatch = new PrimitiveBuilder<VertexFormatXYCUV>(SolbeTec.Graphics.ePrimType.TriList, 6 * regions.Count, "FoldingComponent::Frame").SetTexture1(codeFoldMinus.FrameTexture);
            PrimitiveBuilder<VertexFormatXYC> qbuilder = new(SolbeTec.Graphics.ePrimType.TriList, 3 * 6 * regions.Count + 6, "FoldingComponent::Quads");

            float y;
            for (int ii = 0; ii < regions.Count; ii++)
            {
                VirtualRegion region = regions[ii];
                y = ytop + (region.StartVirtLine * Panel.LineHeight);

                bool over = hoveredRegion != null && hoveredRegion.Node == region.Node;
                if (over && !region.Node.IsCollapsed)
                {
                    // Count + 1 lines cover the start line and the region's following lines; Count
                    // 3 highlights 4 lines.
                    float height = (region.Count + 1) * Panel.LineHeight;
                    Scene.DrawQuad(xmid, y, gdivx - xmid + TextEditorPanel.ContentAreaMargin, height, TextEditorPanel.Theme.TmTheme.LineHighlight, qbuilder);
                }
                var colour = over ? TextEditorPanel.Theme.TmTheme.GutterDivider : TextEditorPanel.Theme.TmTheme.Background;

                // Centres the box vertically in the line; LineHeight 18 and foldHeight 11 give an
                // offset of 3.5, truncated with y by the int cast.
                int foldY = (int)(y + ((Panel.LineHeight - foldHeight) / 2.0f));

                GUIStyle style;
                if (region.Node.IsCollapsed)
                {
                    style = over ? codeFoldPlusOver : codeFoldPlus;
                }
                else
                {
                    style = over ? codeFoldMinusOver : codeFoldMinus;

                    // Only expanded (minus) boxes get a filled background; collapsed plus boxes
                    // draw just the frame.
                    Scene.DrawQuad(xleft, foldY, foldAreaWidth, foldHeight, colour, qbuilder);
                }

                style.Frame.RenderFrame(xleft, foldY, foldAreaWidth, foldHeight, Core.Utils.Colour.White, batch: frameBatch);

                // Tick at the bottom edge of the region's last visible line.
                y = ytop + (region.EndVirtLine * Panel.LineHeight);
                Scene.DrawQuad(xmid, y + Panel.LineHeight - lineWidth, lineMidX, lineWidth, TextEditorPanel.Theme.TmTheme.GutterDivider, qbuilder);
            }
            // Closing tick at the bottom of the document's last line, using the real line count.
            Scene.DrawQuad(xmid, ytop + (Document.Lines.Count * Panel.LineHeight) - lineWidth, lineMidX, lineWidth, TextEditorPanel.Theme.TmTheme.GutterDivider, qbuilder);

            // Ending both batches submits the quads and box frames gathered in the loop.
            qbuilder.End(true);
            frameBatch.End(true);
        }

        /// <summary>
        /// Paints the gutter background and the vertical centre line across the full content
        /// height. The background width is scaled by ZoomFactor, and the line position is not.
        /// </summary>
        public static void RenderGutterFrame(rect contentArea)
        {
            float foldAreaWidth = FoldingComponent.FoldAreaWidth;
            float foldAreaMargin = FoldingComponent.FoldAreaMargin;
            float xmid = contentArea.x + (foldAreaMargin / 2) + float.Floor(foldAreaWidth / 2.0f);
            float lineWidth = float.Max(1.0f, float.Ceiling(1.0f * GUILayout.DPIPixelToScreenConversion));
            float vOffset = ((foldAreaWidth / 2.0f) + foldAreaMargin + TextEditorPanel.GutterSpacing) * TextEditorPanel.ZoomFactor;
            float gdivx = vOffset + lineWidth;
            Scene.DrawQuad(xmid, contentArea.y, gdivx, contentArea.h, TextEditorPanel.Theme.TmTheme.Background);
            Scene.DrawQuad(xmid, contentArea.y, lineWidth, contentArea.h, TextEditorPanel.Theme.TmTheme.GutterDivider);
        }

        public override void Render(System.TimeSpan deltaTime, rect contentArea, VirtualPage page)
        {
            // Matches the gutter highlight, covering the region's lines across the whole text
            // area.
            if (hoveredRegion == null || hoveredRegion.Node.IsCollapsed) return;
            float top = contentArea.y + (hoveredRegion.StartVirtLine * Panel.LineHeight);
            float height = (hoveredRegion.Count + 1) * Panel.LineHeight;
            Scene.DrawQuad(contentArea.x, top, contentArea.w, height, TextEditorPanel.Theme.TmTheme.LineHighlight);
        }

        private void FoldAllRegions()
        {
            Document.Folding.CollapseAllTo(true);
        }

        private void UnfoldAllRegions()
        {
            Document.Folding.CollapseAllTo(false);
        }

        private void ExpandCollapseRegion()
        {
            // Toggles the region at the cursor line; the root node is skipped, as in mouse hover.
            var node = Document.Folding.GetRegionAtLine(Cursor.Line);
            if (node != null && node.Parent != null)
            {
                node.IsCollapsed = !node.IsCollapsed;
            }
        }

    }
}
