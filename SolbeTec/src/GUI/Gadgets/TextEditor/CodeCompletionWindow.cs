/*
 * Shows a popup list of code completion entries next to a text editor gadget. It places the list
 * just below the completion line, and moves it above the line or left of it when it would run off
 * the screen. The host calls SetDocumentView first and then calls UpdateCodeCompletion repeatedly
 * with render data. That call does one of three things: applies a click recorded by
 * CodeCompletionSelected, creates or moves the window and syncs its rows, or tears the window down
 * once completions disappear. Rows are Grid layouts reused in place and parked in a static pool
 * shared by every instance. RenderEntries draws each row's type colour blocks and highlight when
 * the list renders.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using FendaRen;
using ePrimType = SolbeTec.Graphics.ePrimType;
using PrimitiveBuilder = SolbeTec.Graphics.PrimitiveBuilder<SolbeTec.Graphics.VertexFormatXYC>;

namespace SolbeTec.GUI.Gadgets.TextEditor
{
    public class CodeCompletionWindow
    {
        //texeditor_codecomplete_style
        [CSS("window_style", "code completion window stylename", eCSSMode.Style)]
        public string WindowStyle { get; set; } = "code_completion_window";

        /// <summary>
        /// Converted to pixels against the list box in RenderEntries; it is the width of the
        /// full-alpha type colour strip at the left edge of each row.
        /// </summary>
        [CSS("type_bar_thickness", "width of entry type line", eCSSMode.Style)]
        public GUIMeasurement BarThickness { get; set; }
        /// <summary>
        /// Alpha of the type colour block that spans from the first grid cell to the second on rows
        /// that are not selected; the default of 0 hides it.
        /// </summary>
        [CSS("type_block_alpha", "alpha for type colour bar", eCSSMode.Style)]
        public float BlockAlpha { get; set; } = 0f;
        /// <summary>
        /// Alpha of the same block on the row matching the completion data's SelectedIndex.
        /// </summary>
        [CSS("type_highlight_alpha", "alpha for highlighted type colour bar", eCSSMode.Style)]
        public float HighlightAlpha { get; set; }
        /// <summary>
        /// Alpha applied to the type colour when it becomes the content colour of a row's second
        /// grid cell, on creation and on refresh.
        /// </summary>
        [CSS("type_background_alpha", "alpha for type background colour", eCSSMode.Style)]
        public float BackgroundAlpha { get; set; }
        /// <summary>
        /// Content colour of the name cell (third grid cell) on rows that are neither selected nor
        /// hovered; those rows switch to opaque black instead.
        /// </summary>
        [CSS("cell_colour", "name cell background colour", eCSSMode.Style)]
        public Colour CellColour { get; set; }
        
        /// <summary>
        /// Layout created for each row; a pooled row whose layout ID name differs from this value
        /// is dropped and a fresh layout is built.
        /// </summary>
        [CSS("item_layout", "layout name for code completion entry", eCSSMode.Style)]
        public string ItemLayout
        {
            get => m_itemLayout;
            set => m_itemLayout = value;
        }

        /// <summary>
        /// When true, AdjustAutoHeight sizes the window from the row count, and the first layout
        /// pass keeps the window's own size instead of fitting it to the list content.
        /// </summary>
        [CSS("auto_height", "completion window auto height adjust", eCSSMode.Style)]
        public bool AutoHeight { get; set; }

#region State

        /// <summary>
        /// True only while the window exists and is not disabled.
        /// </summary>
        public bool Active => m_codecompletewindow != null && !m_codecompletewindow.RequestDisabled;

#endregion
#region Member Variables

        private const int MAX_ITEM_POOL_COUNT = 1024;
        private readonly GUIBase m_owner;
        /// <summary>
        /// Index clicked by the user, or -1 when nothing is pending; UpdateCodeCompletion consumes
        /// it and resets it.
        /// </summary>
        private int m_codeCompleteSelection = -1;
        private DocumentView m_docView;
        private Window m_codecompletewindow;
        private readonly ListBox m_codecomplete = new ListBox();
        /// <summary>
        /// Screen position used on the last placement; a change in the computed left/top triggers
        /// repositioning.
        /// </summary>
        private point m_codeCompleteWindowPos;
        private string m_itemLayout = "CodeCompleteEntry";
        private ITextStyleConfig m_styleConfig;
        private CodeCompData m_codeCompletionData;

        private const int kMaxRowCount = 16;
        private const float kEntryRowHeight = 19f;
        private const float kWindowMargin = 4f;
        /// <summary>
        /// Row count seen by the last AdjustAutoHeight; reset to -1 when the window is destroyed so
        /// the next window gets resized.
        /// </summary>
        private int m_entryCount = -1;
        /// <summary>
        /// Static, so rows removed by any instance can be reused by any other; growth stops at
        /// MAX_ITEM_POOL_COUNT.
        /// </summary>
        private static readonly IList<Grid> m_itemPool = new List<Grid>(MAX_ITEM_POOL_COUNT);

        #endregion


        /// <summary>
        /// The list box is built once and starts disabled; the window around it is only created
        /// when completions first arrive. The selection and render handlers stay registered for the
        /// object's lifetime.
        /// </summary>
        public CodeCompletionWindow(GUIBase _owner)
        {
            m_owner = _owner;
            StyleManager.Set(this, "texteditor_codecomplete_style");
            m_codecomplete.StyleName = "text_editor_codecomplete";
            m_codecomplete.RequestDisabled = true;
            m_codecomplete.OnGadgetSelected.DoEveryTime(CodeCompletionSelected);
            m_codecomplete.OnRender.DoEveryTime(RenderEntries);
        }

        public bool IsMouseOver()
        {
            if (m_codecompletewindow is null)
            {
                return false;
            }
            return IDE.WindowManager.MouseIsOverGadget(m_codecompletewindow, IDE.WindowManager.MouseX, IDE.WindowManager.MouseY);
        }

        public void SetDocumentView(DocumentView _docView, ITextStyleConfig _style)
        {
            m_docView = _docView;
            m_styleConfig = _style;
        }

        /// <summary>
        /// Either commits a pending click and returns, or shows and updates the popup, or hides it.
        /// The arguments describe the editor's line height, horizontal offset, scroll position and
        /// visible line range, and are used to map the completion position to screen pixels.
        /// </summary>
        public void UpdateCodeCompletion(RenderData _renderData, float _lineheight, float _xoffset, rect _scrollOffset, int _topLine, int _visibleLineCount)
        {
            // A click recorded since the last call takes priority: the completion is applied,
            // focus goes back to the editor, and nothing else happens on this call.
            if (m_docView is not null && m_codeCompleteSelection >= 0)
            {
                TextEditorManager.SelectCodeCompletion(m_docView, m_codeCompleteSelection, true);
                IDE.WindowManager.SetActiveGadget(m_owner, false, false, false);
                m_codeCompleteSelection = -1;
                return;
            }

            // The popup is shown only with a document, an enabled editor, completion items present
            // and no snippet menu open; otherwise the else branch hides it.
            if (m_docView is not null && !m_owner.RequestDisabled && _renderData is not null && _renderData.CodeCompletions is not null && _renderData.CodeCompletions.Items is not null && !TextEditorManager.IsSnippetMenuOpen())
            {
                rect clip = m_owner.Layout.AbsoluteClipRect;
                int lineIndex = m_docView.GetVisibleLineIndex(_renderData.CodeCompletions.Position.Line);
                var fontHeight = _lineheight;
                // Converts the completion position to screen pixels. The top edge is one line
                // below the completion's visible line: with lineIndex 3, line height 20, scale 1
                // and no scroll, top is clip.y + 80.
                var left = clip.x + m_owner.Layout.AbsoluteScale * (_renderData.CodeCompletions.Position.DisplayX + _xoffset - _scrollOffset.x);
                var top = clip.y + m_owner.Layout.AbsoluteScale * (lineIndex+1) * fontHeight - _scrollOffset.y * m_owner.Layout.AbsoluteScale;

                // First call with completions: builds the window with a scroll panel holding the
                // list box and registers it with the window manager.
                if (m_codecompletewindow == null)
                {
                    m_codecomplete.RequestDisabled = false;
                    m_codecompletewindow = new Window();
                    m_codecompletewindow.StyleName = WindowStyle;
                    m_codecompletewindow.Owner = m_owner;
                    m_codecompletewindow.FocusParent = m_owner;
                    ScrollPanel scrollFrame = new ScrollPanel();
                    scrollFrame.StyleName = "text_editor_codecomplete_frame";
                    m_codecompletewindow.AddChildGadget(scrollFrame, true);

                    scrollFrame.AddChildGadget(m_codecomplete, -1);

                    // Runs once, on the list's first layout pass, when the content size is known.
                    // The window chrome (margin size minus content size) is added to the content
                    // size.
                    m_codecomplete.OnLayoutUpdate.DoOnce((_updated, _content, _clip) =>
                    {
                        rect winInner = m_codecompletewindow.Layout.GetRelativeAreaRect((int)eGUIArea.Content);
                        rect winBase = m_codecompletewindow.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);

                        float w = AutoHeight ? winBase.w :
                            _content.w + (winBase.w - winInner.w);
                        float h = AutoHeight ? winBase.h :
                            _content.h + (winBase.h - winInner.h);

                        // If the window would pass the right screen edge, its right edge is
                        // aligned to it instead: screen width 1920, w 300, left 1800 gives wx
                        // 1620.
                        float wx = IDE.WindowManager.Width < w + left ? IDE.WindowManager.Width - w : left;
                        float wy = IDE.WindowManager.Height < h + top ? top - fontHeight * m_owner.Layout.AbsoluteScale - h : top;

                        m_codecompletewindow.Left = GUIMeasurement.NativePixels(wx);
                        m_codecompletewindow.Top = GUIMeasurement.NativePixels(wy);

                        m_codecompletewindow.Width = GUIMeasurement.NativePixels(w);
                        m_codecompletewindow.Height = GUIMeasurement.NativePixels(h);

                        // Shifts the already computed layout areas by the offset from the old
                        // position, then resizes them by the size change, so the new geometry
                        // applies without a full relayout.
                        m_codecompletewindow.Layout.AdjustAreaPositions(wx - winBase.left, wy-winBase.top);
                        m_codecompletewindow.Layout.AdjustAreaDimensions(m_codecompletewindow.DPIPixelToScreenConversion,
                            w - winBase.w, h - winBase.h, true);

                        m_codeCompleteWindowPos = new point(wx, wy);
                    });
                    IDE.WindowManager.AddWindow(m_codecompletewindow, false, true, IDE.WindowManager.FindContainingDesktop(m_owner));
                }
                else if (top != m_codeCompleteWindowPos.y || left != m_codeCompleteWindowPos.x)
                {
                    // The line has moved, for example after scrolling or typing. Placement repeats
                    // the same flip logic, using the list box's current content size.
                    m_codeCompleteWindowPos = new point(left, top);

                    float width = m_codecomplete.AbsoluteContentRect.w;
                    float height = m_codecomplete.AbsoluteContentRect.h;
                    float x = IDE.WindowManager.Width < width + left ? IDE.WindowManager.Width - width : left;

                    m_codecompletewindow.Left = new GUIMeasurement(x, eGUIMeasurementMode.Pixel);
                    if (IDE.WindowManager.Height < height + top)
                    {
                        float y = top - fontHeight * m_owner.Layout.AbsoluteScale - height;
                        m_codecompletewindow.Top = new GUIMeasurement(y, eGUIMeasurementMode.Pixel);
                        // When flipped above the line, the window resizes from its top so its
                        // bottom stays against the line; AdjustAutoHeight checks ResizeTop to move
                        // Top when the height changes.
                        m_codecompletewindow.WindowFlags = (m_codecompletewindow.WindowFlags & ~eWindowFlags.ResizeBottom) | eWindowFlags.ResizeTop;
                    }
                    else
                    {
                        m_codecompletewindow.Top = new GUIMeasurement(top, eGUIMeasurementMode.Pixel);
                        m_codecompletewindow.WindowFlags = (m_codecompletewindow.WindowFlags & ~eWindowFlags.ResizeTop) | eWindowFlags.ResizeBottom;
                    }
                }

                // Always update the completions when requested
                UpdateCodeCompletionEntries(_renderData);
                // Runs after the entries are synced so ItemCount reflects the new data.
                AdjustAutoHeight();

                // Mirrors the editor's selected index into the list. The selection handler is
                // detached meanwhile; otherwise this programmatic selection would be recorded as a
                // click and committed on the next call.
                if (!m_codecomplete.GadgetSelections.Contains(m_codecomplete.GetListItem(_renderData.CodeCompletions.SelectedIndex)))
                {
                    m_codecomplete.OnGadgetSelected.Remove(CodeCompletionSelected);
                    m_codecomplete.SelectListItem(_renderData.CodeCompletions.SelectedIndex, true);
                    m_codecomplete.OnGadgetSelected.DoEveryTime(CodeCompletionSelected);
                }
                 
                GUIBase activeGadget = IDE.WindowManager.ActiveGadget;
                Window activeWindow = IDE.WindowManager.ActiveWindow as Window;
                // Dismisses when focus is on neither the editor, the popup, nor a gadget inside
                // it, or when the completion line is scrolled out of the visible range.
                if ((activeGadget != m_owner && activeGadget != m_codecompletewindow && (activeGadget == null || activeGadget.GetParentWindow() != m_codecompletewindow) && activeWindow != m_codecompletewindow)
                    || lineIndex < _topLine || lineIndex > _topLine + _visibleLineCount)
                {
                    TextEditorManager.TheCodeEditor.DismissCodeCompletion();
                }
            }
            else if (!m_codecomplete.RequestDisabled)
            {
                // Hiding runs only once per showing, because RequestDisabled is set here and
                // checked by the else-if.
                m_codecomplete.RequestDisabled = true;
                m_codecomplete.GadgetSelections.Clear();
                if (m_codecompletewindow is not null)
                {
                    // The list box is detached before the window is destroyed so the same list box
                    // can be added to a new scroll panel when the window is rebuilt.
                    m_codecomplete.parent.RemoveGadget(m_codecomplete);
                    m_codecompletewindow.Destroy();
                    m_codecompletewindow = null;
                    m_entryCount = -1;
                }
            }
        }

        /// <summary>
        /// Render handler of the list box: for every row inside the scrolled view it draws a
        /// translucent type block, an opaque type bar, and a highlight behind the name when the row
        /// is selected or hovered.
        /// </summary>
        void RenderEntries(TimeSpan _deltatime, rect _contentArea)
        {
            if (m_codeCompletionData is null || m_codeCompletionData.Items is null)
            {
                return;
            }

            if (m_codecomplete is null)
            {
                return;
            }

            if (m_codecomplete.Items is null)
            {
                return;
            }

            IList<CodeCompItem> completeItems = m_codeCompletionData.Items;
            var viewItems = m_codecomplete.Items;

            if (completeItems is not null)
            {
                var prim = new PrimitiveBuilder(ePrimType.TriList, kMaxRowCount * completeItems.Count, "CodeCompleteEntries");
                float barThickness = BarThickness.ToPixels(m_codecomplete);

                // Walks only the rows that exist in both the data and the list, so a list that
                // lags behind the data is not overrun.
                for (int i = 0; i < completeItems.Count && i < viewItems.Count; ++i)
                {
                    CodeCompItem item = completeItems[i];
                    GUIBase root = viewItems[i];
                    Grid grid = root as Grid;
                    // The type block spans from the start of cell 0 to the start of cell 1; the
                    // highlight starts at cell 1.
                    rect ccontent = grid.GridCells[0].RelativeContentRect;
                    rect nxcontent = grid.GridCells[1].RelativeContentRect;
                    rect renderRect = root.RenderRect;

                    // Skips rows wholly above or wholly below the scrolled visible area.
                    if (renderRect.y + renderRect.h < m_codecomplete.VerticalScrollValue)
                    {
                        continue;
                    }

                    if (renderRect.y > m_codecomplete.VerticalScrollValue + _contentArea.h)
                    {
                        continue;
                    }

                    // Row coordinates are relative to the list content, so the content origin is
                    // added and the scroll offsets are subtracted.
                    float px = _contentArea.x + renderRect.x - m_codecomplete.HorizontalScrollValue;
                    float py = _contentArea.y + renderRect.y - m_codecomplete.VerticalScrollValue;

                    FendaRen.Config.eColourType colourType = FendaRen.Config.SymbolTypeExtensions.GetColourType(item.Type);
                    Colour colour = new Colour(m_styleConfig.GetColour(colourType));
                    bool highlighted = i == m_codeCompletionData.SelectedIndex;

                    colour.alphaf = highlighted ? HighlightAlpha : BlockAlpha;
                    Graphics.Scene.DrawQuad(px, py,
                        nxcontent.x - ccontent.x, ccontent.h, colour, prim);
                    float barTw = barThickness;

                    // The bar reuses the same type colour at full opacity.
                    colour.alphaf = 1f;
                    Graphics.Scene.DrawQuad(px,
                        py,
                        barTw, ccontent.h, colour, prim);

                    GUIBase nameCell = grid.GridCells[2];

                    // Hover takes precedence over selection when choosing the highlight colour;
                    // the highlight runs from cell 1 to the list's clip width.
                    if (highlighted || m_codecomplete.MouseOverGadget == root)
                    {
                        px += nxcontent.x;
                        Colour bgcolour = m_codecomplete.MouseOverGadget == root ? m_codecomplete.MouseOverColour : m_codecomplete.HighlightColour;
                        Graphics.Scene.DrawQuad(px, py, m_codecomplete.RelativeClipRect.w - px,
                            ccontent.h, bgcolour, prim);
                        nameCell.ContentColour = Colour.NOALPHA_Black;
                    }
                    else
                    {
                        nameCell.ContentColour = CellColour;
                    }
                }

                // Submits all quads collected for this render.
                prim.End(true);
            }
        }

        /// <summary>
        /// Resource entries show the localised singular name from the asset data; all other entries
        /// show their raw type name.
        /// </summary>
        private string LocalisedTypeName(CodeCompItem _item)
        {
            if (_item.Type == FendaRen.Config.eSymbolType.eResource)
            {
                return Language.GetString(IDEAssetData.GetData(_item.TypeName)?.singularName);
            }
            return _item.TypeName;
        }
        /// <summary>
        /// Walks list rows and data items together. Existing rows are refilled in place, rows are
        /// added when the data is longer, and surplus rows are removed into the pool. Example: 5
        /// rows and 3 items refill rows 0 to 2 and then remove the remaining two.
        /// </summary>
        public void UpdateCodeCompletionEntries(RenderData m_renderData)
        {
            m_codeCompletionData = m_renderData.CodeCompletions;

            int maxSize = m_renderData.CodeCompletions.Items.Count;
            // At most 1000 items are shown, however many the data holds.
            maxSize = Math.Min(maxSize, 1000);

            int index = 0;
            Grid uiitem = m_codecomplete.GetListItem(0) as Grid;

            // Continues while either list rows or data items remain, so both growing and shrinking
            // are handled in one pass.
            while (uiitem != null || index < maxSize)
            {
                var item = index < maxSize ? m_renderData.CodeCompletions.Items[index] : null;
                bool createItem = uiitem == null && item != null;
                
                if (createItem)
                {
                    // Takes the oldest pooled row; a null row or one built from another layout is
                    // replaced by a fresh layout.
                    if (m_itemPool.Count > 0)
                    {
                        uiitem = m_itemPool[0];
                        m_itemPool.RemoveAt(0);
                        if (uiitem == null || uiitem.LayoutID?.Name != ItemLayout)
                        {
                            uiitem = LayoutManager.CreateLayout(ItemLayout)[0] as Grid;
                        }
                    } else
                    {
                        uiitem = LayoutManager.CreateLayout(ItemLayout)[0] as Grid;
                    }

                    Label typeLabel = uiitem.FindGadget<Label>("type_label", true);
                    Label nameLabel = uiitem.FindGadget<Label>("name_label", true);

                    if (typeLabel is not null)
                    {
                        typeLabel.Caption = LocalisedTypeName(item);
                    }

                    // The name cell shows the symbol name followed by its argument text.
                    nameLabel.Caption = item.Name + item.Args;

                    FendaRen.Config.eColourType colourType = FendaRen.Config.SymbolTypeExtensions.GetColourType(item.Type);
                    Colour typeTextCol = m_styleConfig.GetColour(colourType);
                    if (typeLabel is not null)
                    {
                        typeLabel.ContentColour = typeTextCol;
                    }
                    Colour col = new Colour(typeTextCol);
                    col.alphaf = BackgroundAlpha;
                    uiitem.GridCells[1].ContentColour = col;
                    uiitem.GridCells[2].ContentColour = CellColour;

                    // Inserted at the current index so row order follows item order.
                    m_codecomplete.AddListItem(uiitem, index);
                }
                else if(item != null)
                {
                    // Reused rows locate their labels by type inside cells [1,0] and [2,0], not by
                    // gadget name.
                    List<GUIBase> lbls = new List<GUIBase>();
                    uiitem[1, 0].FindGadgets(typeof(Label), lbls, false, false, true);
                    Label typeLabel = lbls.Count > 0 ? lbls[0] as Label : null;
                    lbls.Clear();
                    uiitem[2, 0].FindGadgets(typeof(Label), lbls, false, false, true);
                    Label nameLabel = lbls.Count > 0 ? lbls[0] as Label : null;
                    if (typeLabel is not null)
                    {
                        typeLabel.Caption = LocalisedTypeName(item);

                        FendaRen.Config.eColourType colourType = FendaRen.Config.SymbolTypeExtensions.GetColourType(item.Type);
                        Colour typeTextCol = m_styleConfig.GetColour(colourType);
                        typeLabel.ContentColour = typeTextCol;
                        Colour col = new Colour(typeTextCol);
                        col.alphaf = BackgroundAlpha;
                        uiitem[1, 0].ContentColour = col;
                    }
                    if (nameLabel is not null)
                    {
                        nameLabel.Caption = item.Name + item.Args;
                    }
                }
                else
                {
                    // Surplus row: kept for reuse only while the pool is below its cap.
                    if (uiitem != null && m_itemPool.Count < MAX_ITEM_POOL_COUNT)
                    {
                        m_itemPool.Add(uiitem);
                    }

                    m_codecomplete.RemoveListItem(index, false);
                    // Removing shifts the next row into this slot, so the index steps back and the
                    // ++index below reads the same slot again.
                    index--;
                }

                uiitem = m_codecomplete.GetListItem(++index) as Grid;
            }
        }
        /// <summary>
        /// Sizes the window to fit 1 to 16 rows, recomputing only when the row count changed. With
        /// 1.5 screen pixels per pixel the row height is (int)28.5 = 28, so 5 rows give 5*28+4 =
        /// 144 and 30 rows clamp to 16*28+4 = 452. The result is then limited by the window's
        /// MaxHeight and MinHeight when they are set.
        /// </summary>
        private void AdjustAutoHeight()
        {
            if (!AutoHeight || m_entryCount == m_codecomplete.ItemCount)
            {
                return;
            }
            m_entryCount = m_codecomplete.ItemCount;

            float ppp = m_codecomplete.DPIPixelToScreenConversion;
            int rowcount = MathHelper.Clamp(m_codecomplete.ItemCount, 1, kMaxRowCount);
            int rowheight = (int)(kEntryRowHeight * ppp);
            float newHeight = rowcount * rowheight + kWindowMargin;
            if (m_codecompletewindow.MaxHeight != null)
            {
                newHeight = Math.Min(newHeight, m_codecompletewindow.MaxHeight.ToPixels(m_codecomplete));
            }
            if (m_codecompletewindow.MinHeight != null)
            {
                newHeight = Math.Max(newHeight, m_codecompletewindow.MinHeight.ToPixels(m_codecomplete));
            }
            var curHeight = m_codecompletewindow.Height.ToPixels(m_codecomplete);
            if (curHeight != newHeight)
            {
                m_codecompletewindow.Height = new GUIMeasurement(newHeight, eGUIMeasurementMode.Pixel);
                // A window flipped above the line grows upward: Top moves by the old height minus
                // the new, so going from 144 to 452 moves it up 308 pixels and keeps its bottom
                // edge in place.
                if (m_codecompletewindow.WindowFlags.HasFlag(eWindowFlags.ResizeTop))
                {
                    var newTop = m_codecompletewindow.Top.ToPixels(m_codecomplete)+curHeight - newHeight;
                    m_codecompletewindow.Top = new GUIMeasurement(newTop, eGUIMeasurementMode.Pixel);
                }
            }
        }

        /// <summary>
        /// Records the clicked index only; the next UpdateCodeCompletion applies it to the
        /// document.
        /// </summary>
        public void CodeCompletionSelected(GUIBase _gadget, int _index)
        {
            m_codeCompleteSelection = _index;
        }

        /// <summary>
        /// Destroys the window only; the list box, the entry count and the pool are left as they
        /// are.
        /// </summary>
        public void Destroy()
        {
            if (m_codecompletewindow is not null)
            {
                m_codecompletewindow.Destroy();
                m_codecompletewindow = null;
            }
        }
    }
}
