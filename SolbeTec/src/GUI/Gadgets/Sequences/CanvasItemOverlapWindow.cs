/*
 * Shows a column of buttons, one per canvas item, each drawing that item's thumbnail, and reports
 * the clicked item through a callback before closing itself. Initialise builds the grid from a
 * named layout and must succeed before SetItems runs, because SetItems reads the grid it stores.
 * SetItems reuses, adds or removes rows so that row count matches the item count, then sizes the
 * window to the grid.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.GUI.Styles;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class CanvasItemOverlapWindow : CanvasWindow
    {
        /// <summary>
        /// Set only when the layout loads; every row holds one button whose Tag is the item it
        /// shows.
        /// </summary>
        Grid m_grid;
        IWindowInterface m_interface;
        /// <summary>
        /// Called with the clicked button's Tag, so a reused button reports whichever item it
        /// currently holds.
        /// </summary>
        CanvasItemCallback m_onselected;

        [CSS("row_layout", "row layout size", eCSSMode.Style)]
        public GridLayout RowLayout { get; set; }

        public IList<CanvasItem> CurrentItems { get; private set; }

        public CanvasItemOverlapWindow()
        {
            StyleName = "canvas_window_overlap";
        }

        public void Initialise(IWindowInterface _interface, IList<CanvasItem> _items, CanvasItemCallback _onSelected)
        {
            m_interface = _interface;
            m_onselected = _onSelected;

            var layout = _interface.CreateLayout("CanvasWindow_ItemOverlap");
            if (layout == null || layout.Count != 1 || !(layout[0] is Grid))
            {
                YYDebug.MissingLayout("CanvasWindow_ItemOverlap", nameof(Initialise));
                return;
            }

            _interface.SetOwner(this);

            m_grid = (Grid)layout[0];

            while (m_grid.NumRows > 0)
            {
                m_grid.RemoveRow(0);
            }

            AddChildGadget(m_grid);
            SetItems(_items);
        }

        /// <summary>
        /// Draws the CanvasItem stored in the sender's Tag, inset by the sender's ImagePadding read
        /// as left, top, right, bottom; a Tag that is not a CanvasItem draws nothing.
        /// </summary>
        public static void RenderItemOnButton(GUIBase _sender, TimeSpan _deltatime, rect _contentarea)
        {
            CanvasItem item = _sender.Tag as CanvasItem;
            if (item == null)
                return;

            GUIMeasurement[] padding = (_sender as Button)?.ImagePadding ?? (_sender as Image)?.ImagePadding;

            float left = _contentarea.left;
            float top = _contentarea.top;
            float right = _contentarea.right;
            float bottom = _contentarea.bottom;

            // Padding applies only with exactly four entries, and a null entry counts as zero.
            // Example: area (0, 0, 100, 50) with padding 4 on each side gives (4, 4, 96, 46).
            if (padding != null && padding.Length == 4)
            {
                left += padding[0]?.value ?? 0.0f;
                top += padding[1]?.value ?? 0.0f;
                right -= padding[2]?.value ?? 0.0f;
                bottom -= padding[3]?.value ?? 0.0f;
            }

            item.RenderThumbnail(_deltatime, new rect(left, top, right, bottom));
        }

        /// <summary>
        /// Existing rows are reused first, rows are then appended for extra items, and surplus rows
        /// are trimmed. Example: 3 rows and 5 items updates 3 buttons and adds 2; 5 rows and 2
        /// items removes the last 3.
        /// </summary>
        public void SetItems(IList<CanvasItem> _items)
        {
            int i = 0;
            while (i < _items.Count && i < m_grid.NumRows)
            {
                Button button = (Button)m_grid[0, i].ChildGadgets[0];

                // Only a changed item resets the tooltip and forces a redraw.
                if (button.Tag != _items[i])
                {
                    button.ToolTipLocalisationArguments = new string[] { _items[i].Track?.name ?? Language.GetString("SequenceCanvas_UnnamedTrack") };
                    button.Tag = _items[i];
                    button.RequireRender = true;
                }

                i++;
            }

            while (i < _items.Count)
            {
                m_grid.InsertRow(m_grid.NumRows, RowLayout);

                Button btn = new Button();
                btn.StyleName = "canvas_overlap_button_up";
                btn.ToolTipLocalisationCaption = "SequenceCanvas_Toolbox_SelectThisItem";
                btn.ToolTipLocalisationArguments = new string[] { _items[i].Track?.name ?? Language.GetString("SequenceCanvas_UnnamedTrack") };
                btn.Tag = _items[i];

                btn.OnClientRender.DoEveryTime((_deltatime, _contentarea) =>
                {
                    RenderItemOnButton(btn, _deltatime, _contentarea);
                });

                // Reads Tag at click time, not the captured item, so later SetItems calls that
                // retag this button are honoured.
                btn.OnButtonClick.DoEveryTime(() =>
                {
                    m_onselected((CanvasItem)btn.Tag);

                    if (!Destroyed && !Closing)
                        Close(eWindowCloseReason.Cancel);
                });

                m_grid.AddChildGadget(btn, m_grid.NumRows - 1, 0, 1, 1);

                ++i;
            }

            while (m_grid.NumRows > i)
            {
                m_grid.RemoveRow(m_grid.NumRows - 1);
            }
            // Lays out the grid right away so its measured size is current for the pixel width and
            // height below.
            EarlyUpdateChildGadget(m_grid, false, true);

            Height = new GUIAlignmentInput(m_grid.RelativeContentRect.h, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(m_grid.RelativeContentRect.w, eGUIAlignmentMode.Pixel);

            CurrentItems = _items;
        }
    }
}
