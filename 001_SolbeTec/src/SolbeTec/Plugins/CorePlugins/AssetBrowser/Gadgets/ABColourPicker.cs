/*
 * Shows the asset browser's colour choices for tree nodes in two forms: a one-row strip of
 * recently used colours that can be scrolled, and a popup palette placed at the mouse position.
 * m_recentColours holds indexes into the browser's CustomColours in most-recent-first order.
 * Choosing from the popup moves that index to the front, and the strip is later built in that
 * order. Right-clicking a custom cell opens a ColourDialog that previews each change live on the
 * cell and on the tree's selected node. OK saves the new colour back into CustomColours, while
 * Cancel restores the first colour. The popup closes itself when focus goes to any window other
 * than the popup or its dialog, and closing it also closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Gadgets
{
    class ABColourPicker
    {
        /// <summary>
        /// Indexes into CustomColours, with the most recently chosen index first.
        /// </summary>
        List<int>           m_recentColours;
        AssetBrowserModule  m_assetBrowser;
        Window              m_window;
        ColourDialog        m_colourDialog;
        GUIStyle            HighlightFrame;
        /// <summary>
        /// Set by each entry point and later used by UpdateColour to recolour the tree's selected
        /// node.
        /// </summary>
        FastAssetTree       m_parentTree;
        ColourPaletteCell   m_highlightCell;

        // IWindowInterface is proxied by Asset Browser
        IWindowInterface    WindowInterface      { get { return m_assetBrowser.Ide.WindowManager; } }

        public ABColourPicker(AssetBrowserModule _assetBrowser)
        {
            m_assetBrowser = _assetBrowser;
            SetPaletteSize(_assetBrowser.CustomColours.Count);

            HighlightFrame = new SolbeTec.GUI.Styles.GUIStyle();
            HighlightFrame.StyleName = "colour_palette_highlight";
        }

        /// <summary>
        /// Resets the recency order to 0..count-1, discarding the previous order.
        /// </summary>
        public void SetPaletteSize(int _count)
        {
            m_recentColours = new List<int>(_count);
            for (int i = 0; i < _count; ++i)
                m_recentColours.Add(i);
        }

        /// <summary>
        /// Moves an index to the front of the list, and an index outside the list is ignored.
        /// </summary>
        void AddRecentColour(int _index)
        {
            if (_index >= 0 && _index < m_recentColours.Count)
            {
                if (m_recentColours.Remove(_index))
                {
                    m_recentColours.Insert(0, _index);
                }
            }
        }

        /// <summary>
        /// Scroll speed in scroll units per second while hovering an arrow cell.
        /// </summary>
        const float ms_scrollSpeed = 200.0f;

        // create a 1-row palette for fast picking of recently selected colours in the menu
        public GUIBase  MenuColourPicker(FastAssetTree _parentTree, Action<Colour> _selectDelegate)
        {
            m_parentTree = _parentTree;
            GUIBase window = WindowInterface.CreateLayout("MenuColourPicker")[0] as GUIBase;

            Image leftArrow = window.FindGadget<Image>("left_arrow", true);
            Image rightArrow = window.FindGadget<Image>("right_arrow", true);
            GUIBase leftCell = window.FindGadget<GUIBase>("left_cell", true);
            GUIBase rightCell = window.FindGadget<GUIBase>("right_cell", true);
            ScrollPanel scrollPanel = window.FindGadget<ScrollPanel>("scroll_panel", true);
            StackPanel colourStack = window.FindGadget<StackPanel>("colour_stack", true);

            IList<Colour> customColours = m_assetBrowser.CustomColours;

            // Builds one more cell than there are recent entries, because cell 0 is always black
            // and the recent colours follow it.
            for (int i = 0; i <= m_recentColours.Count; ++i)
            {
                Colour col;
                if (i == 0)
                    col = Colour.NOALPHA_Black;
                else
                {
                    // The index is clamped so that a recent index past the end of CustomColours
                    // shows the last colour.
                    int colIndex = MathHelper.Clamp(m_recentColours[i - 1], 0, customColours.Count - 1);
                    col = customColours[colIndex];
                }

                ColourPaletteCell cell = new ColourPaletteCell(col, "colourPaletteCell");
                cell.StyleName = "ab_colour_cell";

                colourStack.AddChildGadget(cell);

                // A click here applies the colour and calls the delegate, but it does not change
                // the recency order.
                cell.OnMouseDown += (float _mx, float _my, eMouseButtons _buttons) =>
                {
                    _parentTree.SetSelectedNodeColour(cell.Colour);
                    _selectDelegate?.Invoke(cell.Colour);
                };
            }

            AttachArrowEvents(leftCell, leftArrow, -1, scrollPanel);
            AttachArrowEvents(rightCell, rightArrow, 1, scrollPanel);

            return window;
        }

        /// <summary>
        /// The cell receives the mouse events instead of the arrow image, so the whole cell area
        /// scrolls the panel.
        /// </summary>
        void AttachArrowEvents(GUIBase cell, GUIBase arrow, int _scrollDir, ScrollPanel scrollPanel)
        {
            cell.HandleMouseEvents = true;
            arrow.HandleMouseEvents = false;

            cell.OnMouseOver += (float _mx, float _my, eMouseButtons _buttons) =>
            {
                arrow.ContentColour.alpha = 255;

                float scrollValue = scrollPanel.HorizontalScrollValue;
                float scrollWidth = scrollPanel.RelativeClipRect.w;
                float scrollMax = scrollPanel.TotalScrollAreaRect.w - scrollWidth;

                // The step is scaled by frame time: at 1/60 s and 200 units per second, one
                // mouse-over event moves the panel about 3.3 units in _scrollDir, kept between 0
                // and the content width minus the visible width.
                float debugSpeed = (float)IDE.DeltaTime.TotalSeconds;
                float newValue = scrollValue + debugSpeed * ms_scrollSpeed * _scrollDir;
                newValue = MathHelper.Clamp(newValue, 0.0f, scrollMax);

                scrollPanel.Scroll(eGUIDirection.HorizontalAxis, newValue);
            };
            // On leave the arrow drops back to half brightness, after being fully lit while
            // hovered.
            cell.OnLeave += (float _mx, float _my, eMouseButtons _buttons) => 
            {
                arrow.ContentColour.alpha = 128;
            };
        }

        // create a new colour picker window attached to the mouse
        public Window  ShowPickerWindow(point _position, FastAssetTree _parentTree)
        {
            m_parentTree = _parentTree;

            var layout = WindowInterface.CreateLayout("ABColourPickerWindow");
            Window win = layout[0] as Window;
            win.StyleName = "ab_drop_shadow";
            StackPanel cellStack = win.FindGadget<StackPanel>("cell_stack", true);

            List<Colour> allColours = new List<Colour>(m_assetBrowser.CustomColours);
            // make sure first is pure black
            allColours.Insert(0, Colour.NOALPHA_Black);

            // cellIndex is copied for each pass so that each click handler captures its own
            // position. Cell i shows custom colour i-1.
            for (int i = 0; i < allColours.Count; ++i)
            {
                int cellIndex = i;
                ColourPaletteCell cell = new ColourPaletteCell(allColours[i], "colourPaletteCell");
                cell.StyleName = "ab_colour_cell";
                if (cellIndex != 0)
                    cell.ToolTipLocalisationCaption = "AssetBrowser_ColourCellTT";

                cell.OnMouseDown += (float _mx, float _my, eMouseButtons _buttons) =>
                {
                    // A right-click edits the custom colour, and the fixed black cell cannot be
                    // edited. A left-click records the choice, applies it and closes the popup.
                    if ((_buttons & eMouseButtons.Right) != 0)
                    {
                        if (cellIndex != 0)
                            EditColour(cell, cellIndex-1);
                    }
                    else
                    {
                        if (cellIndex != 0)
                        {
                            AddRecentColour(cellIndex-1);
                        }
                        _parentTree.SetSelectedNodeColour(cell.Colour);
                        win.Destroy();
                    }
                };

                cellStack.AddChildGadget(cell);
            }

            m_window = win;
            win.WindowFlags |= eWindowFlags.DestroyOnFocusLost;

            // The handler runs once after the first layout pass, when the window's real size is
            // known, then removes itself and places the window again.
            m_window.OnPostLayoutUpdate += (bool _updated, rect _contentArea, rect _clipArea) =>
            {
                m_window.OnPostLayoutUpdate.RemoveThis();
                PositionWindow(_position);
            };

            PositionWindow(_position);

            WindowInterface.AddWindow(win);
            WindowInterface.SetFocus(win);
            // ProcessFocus runs after each input pass and is unhooked when the window is
            // destroyed.
            WindowManager.OnPostInput += ProcessFocus;

            m_window.OnDestroyed += (GUIBase _g) =>
            {
                // The reference is cleared only if the popup being destroyed is the current one,
                // and any colour dialog still open is closed with it.
                if (_g == m_window)
                {
                    m_window = null;
                    if (m_colourDialog != null)
                        m_colourDialog.Destroy();
                }
                WindowManager.OnPostInput -= ProcessFocus;
            };

            return win;
        }

        /// <summary>
        /// Places the window above and to the left of the point, and on each axis where that would
        /// reach 0 or below it starts at the point instead. For example, point (100, 50) with a
        /// 150×80 window gives (100, 50).
        /// </summary>
        void PositionWindow(point _position)
        {
            float x = _position.x - m_window.Width.value;
            float y = _position.y - m_window.Height.value;
            if (x <= 0)
                x = _position.x;
            if (y <= 0)
                y = _position.y;
            m_window.Left = new GUIAlignmentInput(x, eGUIAlignmentMode.Static, false);
            m_window.Top  = new GUIAlignmentInput(y, eGUIAlignmentMode.Static, false);
        }

        /// <summary>
        /// The popup stays open while either it or its colour dialog is the active window, and any
        /// other active window closes it.
        /// </summary>
        void ProcessFocus()
        {
            GUIBase w = WindowInterface.ActiveWindow;
            if (w != null && (w == m_window || w == m_colourDialog))
            { }
            else
            {
                m_window.Destroy();
            }
        }

        ColourPaletteCell HighlightCell
        {
            get {return m_highlightCell;}
            // The old cell loses its highlight frame and is redrawn before the new cell is marked,
            // so only one cell shows the frame at a time.
            set {   if (m_highlightCell != null)
                    {
                        m_highlightCell.Highlight = null;
                        m_highlightCell.RequireRender = true;
                    }
                    m_highlightCell = value;
                    if (m_highlightCell != null)
                    {
                        m_highlightCell.Highlight = HighlightFrame;
                        // Note: This look strange when called from the gadget grid param..
                        // It's value is changed in response to OnPreLayoutUpdate, but after
                        // PreLayout has been called for the cells. The only solution would
                        // be to set RequireUpdate on the container, rather than the cell
                        m_highlightCell.RequireRender = true;
                    }
                }
        }
        /// <summary>
        /// Opening a dialog first closes any dialog that is already open, so only one edit is
        /// active at a time.
        /// </summary>
        void EditColour(ColourPaletteCell _cell, int _index)
        {
            if (m_colourDialog != null)
                m_colourDialog.Close(eWindowCloseReason.Expired);

            // The dialog takes focus, so the popup must not close on focus loss while it is open.
            m_window.WindowFlags &= ~eWindowFlags.DestroyOnFocusLost;
            m_colourDialog = new ColourDialog(null, _cell.Colour, _cell);
                        
            HighlightCell = _cell;

            // Live changes are only a preview on the cell and the node. CustomColours changes only
            // in SelectColour.
            m_colourDialog.OnColourChanged += (Colour colour) =>
            {
                UpdateColour(_cell, colour);
            };

            // OK keeps the chosen colour and Cancel puts back the colour the dialog opened with.
            // Both store the result and close the popup.
            m_colourDialog.Result += (ColourDialog.DialogResult _result, Colour _col, Colour _initialColour) =>
            {
                switch (_result)
                {
                    case ColourDialog.DialogResult.OK:
                        SelectColour(_cell, _col, _index);
                        break;

                    case ColourDialog.DialogResult.Cancel:
                        SelectColour(_cell, _initialColour, _index);
                        break;
                }
            };

            // An older dialog that closes after a newer one was opened leaves the newer one in
            // place. Focus and close-on-focus-loss return to the popup only when no dialog
            // remains.
            m_colourDialog.OnDestroyed += (GUIBase _g) => {
                if (_g == m_colourDialog)
                    m_colourDialog = null;
                if (m_window != null && m_colourDialog == null)
                {
                    WindowInterface.SetFocus(m_window);
                    m_window.WindowFlags |= eWindowFlags.DestroyOnFocusLost;
                }
            };


            float dialogHeight = m_colourDialog.Height.value;
            float dialogWidth = m_colourDialog.Width.value;

            // position dialog just next to the window
            rect winRect = m_window.AbsoluteContentRect;
            // The dialog is raised by a quarter of its height from the popup's top, then clamped
            // so it stays on screen with a 2-unit margin.
            float y = MathHelper.Clamp(winRect.top - dialogHeight * 0.25f, 0, WindowManager.Height - dialogHeight - 2);
            // The dialog goes to the left of the popup. If that reaches past the screen edge, for
            // example with left 100 and width 300 giving -202, it goes 2 units to the popup's
            // right instead, limited by the screen width.
            float x = winRect.left - dialogWidth - 2;
            if (x < 0)
                x = Math.Min(winRect.right + 2, WindowManager.Width - dialogWidth - 2);
            m_colourDialog.Left = new GUIAlignmentInput(x, eGUIAlignmentMode.Static, false);
            m_colourDialog.Top  = new GUIAlignmentInput(y, eGUIAlignmentMode.Static, false);
        }

        /// <summary>
        /// Works on a copy with alpha raised to at least 48, so a colour with alpha 0 shows at 48,
        /// and applies it to both the cell and the selected node.
        /// </summary>
        Colour UpdateColour(ColourPaletteCell cell, Colour colour)
        {
            Colour col = new Colour(colour);
            col.alpha = Math.Max(col.alpha, 48);
            cell.Colour = col;
            m_parentTree.SetSelectedNodeColour(col);
            return col;
        }

        /// <summary>
        /// An index in range replaces that custom colour and moves it to the front of the recency
        /// order. The popup is closed in every case.
        /// </summary>
        void SelectColour(ColourPaletteCell cell, Colour colour, int colourIndex)
        {
            Colour col = UpdateColour(cell, colour);

            IList<Colour> colours = m_assetBrowser.CustomColours;
            if (colourIndex >= 0 && colourIndex < colours.Count)
            {
                colours[colourIndex] = col;
                AddRecentColour(colourIndex);
            }
            m_window.Destroy();
        }
    }
}
