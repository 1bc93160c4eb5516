/*
 * Offers the asset browser's custom colour palette in two forms: a scrolling strip built into a
 * menu by MenuColourPicker, and a popup window from ShowPickerWindow. Both put a black cell first
 * and then the palette colours, the strip in most-recently-used order and the window in palette
 * order. Left-click applies a colour to the tree's selected node, and right-click opens a
 * ColourDialog to edit that palette entry. m_recentColours holds palette indices, most recent
 * first, kept in order by AddRecentColour. The popup, its edit dialog and a focus check that runs
 * after each input pass are tied together: losing focus closes the popup, and closing the popup
 * closes any open dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.AssetBrowser.Gadgets
{
    public class ABColourPicker
    {
        /// <summary>
        /// The recent order starts as plain palette order, sized to the palette at construction.
        /// </summary>
        public ABColourPicker( AssetBrowserModule _assetBrowser )
        {
            m_assetBrowser = _assetBrowser;
            SetPaletteSize( _assetBrowser.CustomColours.Count );

            HighlightFrame = new GUIStyle();
            HighlightFrame.StyleName = "colour_palette_highlight";
        }

        public void SetPaletteSize( int _count )
        {
            // Resets the recent order to 0..count-1 and discards earlier reordering. With a count
            // of 0, the menu strip shows only the black cell.
            m_recentColours = new List<int>( _count );
            for ( int ii = 0; ii < _count; ++ii )
            {
                m_recentColours.Add( ii );
            }
        }

        private void AddRecentColour( int _index )
        {
            // Moves a palette index to the front and shifts the rest back, so [0,1,2,3] with index
            // 2 becomes [2,0,1,3]. An index outside the list's range, or not in it, leaves the
            // order unchanged.
            if ( _index >= 0 && _index < m_recentColours.Count )
            {
                if ( m_recentColours.Remove( _index ) )
                {
                    m_recentColours.Insert( 0, _index );
                }
            }
        }

        public GUIBase MenuColourPicker(FastAssetTree _parentTree, Action<Colour> _selectDelegate)
        {
            m_parentTree = _parentTree;

            GUIBase baseMenu = WindowInterface.CreateLayout("MenuColourPicker")[0] as GUIBase;
            Image leftArrow = baseMenu.FindGadget<Image>("left_arrow", true);
            Image rightArrow = baseMenu.FindGadget<Image>("right_arrow", true);
            GUIBase leftCell = baseMenu.FindGadget<GUIBase>("left_cell", true);
            GUIBase rightCell = baseMenu.FindGadget<GUIBase>("right_cell", true);
            ScrollPanel scrollPanel = baseMenu.FindGadget<ScrollPanel>("scroll_panel", true);
            StackPanel colourStack = baseMenu.FindGadget<StackPanel>("colour_stack", true);

            {
                IList<Colour> colours = m_assetBrowser.CustomColours;
                // Runs one more time than there are recent entries. Pass 0 makes the black cell,
                // and pass n shows palette entry m_recentColours[n-1]. Clamping keeps that index
                // inside the current palette if the palette has fewer colours than the recent
                // list.
                for (int ii = 0; ii <= m_recentColours.Count; ++ii)
                {
                    // Declared inside the loop so each cell's handler captures its own index. -1
                    // marks the black cell, which gets no tooltip and cannot be edited.
                    int colourIndex = -1;
                    Colour colour;
                    if (ii == 0)
                    {
                        colour = Colour.NOALPHA_Black;
                    }
                    else
                    {
                        colourIndex = MathHelper.Clamp(m_recentColours[ii - 1], 0, colours.Count - 1);
                        colour = colours[colourIndex];
                    }

                    ColourPaletteCell cell = new ColourPaletteCell(colour, "colourPaletteCell");
                    cell.StyleName = "ab_colour_cell";
                    if (colourIndex >= 0)
                    {
                        cell.ToolTipLocalisationCaption = "AssetBrowser_ColourCellTT";
                    }

                    colourStack.AddChildGadget(cell);

                    // right-clicking will edit the colour
                    cell.OnMouseDown.DoEveryTime((_mx, _my, _buttons) =>
                    {
                        // Right-click opens the editor beside the asset browser window and applies
                        // the cell's colour at once. A right-click on the black cell does nothing.
                        if ((_buttons & eMouseButtons.Right) != 0)
                        {
                            if (colourIndex >= 0)
                            {
                                EditColour(cell, colourIndex).PositionBeside(m_assetBrowser.Window, false);

                                _parentTree.SetSelectedNodeColour(cell.Colour);
                            }
                        }
                        else
                        {
                            // Left-click applies the colour, reports it to the caller and promotes
                            // the palette entry. The strip already on screen keeps its order; the
                            // new order appears the next time the menu is built.
                            _parentTree.SetSelectedNodeColour(cell.Colour);
                            _selectDelegate?.Invoke(cell.Colour);

                            if (colourIndex >= 0)
                            {
                                AddRecentColour(colourIndex);
                            }
                        }
                    });
                }
            }

            AttachArrowEvents( leftCell, leftArrow, -1, scrollPanel );
            AttachArrowEvents( rightCell, rightArrow, 1, scrollPanel );

            return baseMenu;
        }

        private void AttachArrowEvents( GUIBase cell, GUIBase arrow, int _scrollDir, ScrollPanel scrollPanel )
        {
            // The arrow ignores the mouse, so pointer events over it reach the cell, which does
            // the scrolling.
            cell.HandleMouseEvents = true;
            arrow.HandleMouseEvents = false;
            cell.OnMouseOver.DoEveryTime( ( _mx, _my, _buttons ) =>
            {
                arrow.ContentColour.alpha = 255;
                float scrollValue = scrollPanel.HorizontalScrollValue;
                float clipWidth = scrollPanel.RelativeClipRect.w;
                float maxScroll = scrollPanel.TotalScrollAreaRect.w - clipWidth;
                float deltaTime = (float)IDE.DeltaTime.TotalSeconds;

                // Scrolling is scaled by frame time, so the speed is ms_scrollSpeed units per
                // second. With 0.016 s and direction -1, the offset falls by 3.2 and is then
                // clamped between 0 and the content width minus the visible width.
                float newScroll = scrollValue + deltaTime * ms_scrollSpeed * _scrollDir;
                newScroll = MathHelper.Clamp(newScroll, 0.0f, maxScroll);

                scrollPanel.Scroll(eGUIDirection.Horizontal, newScroll);
            });
            cell.OnLeave.DoEveryTime( ( _mx, _my, _buttons ) =>
            {
                // Leaving the cell dims the arrow back to alpha 128.
                arrow.ContentColour.alpha = 128;
            });
        }

        public Window ShowPickerWindow( point _position, FastAssetTree _parentTree )
        {
            m_parentTree = _parentTree;

            List< IGadget > gadgets   = WindowInterface.CreateLayout( "ABColourPickerWindow" );
            Window          win         = gadgets[ 0 ] as Window;
            win.StyleName = "ab_drop_shadow";

            StackPanel cellStack = win.FindGadget<StackPanel>( "cell_stack", true );

            // Copies the palette and puts black at index 0, so the cell at cellIndex maps to
            // palette entry cellIndex - 1.
            List<Colour> colours = new List<Colour>(m_assetBrowser.CustomColours);
            colours.Insert( 0, Colour.NOALPHA_Black );
            for ( int ii = 0; ii < colours.Count; ++ii )
            {
                // Copies the loop counter because a for loop's variable is shared by all
                // iterations; otherwise every handler would see the final value.
                int cellIndex = ii;

                ColourPaletteCell cell = new ColourPaletteCell(colours[ii], "colourPaletteCell");
                cell.StyleName = "ab_colour_cell";
                if ( cellIndex != 0 )
                {

                    cell.ToolTipLocalisationCaption = "AssetBrowser_ColourCellTT";
                }

                cell.OnMouseDown.DoEveryTime( ( _mx, _my, _buttons ) =>
                {
                    if ((_buttons & eMouseButtons.Right) != 0)
                    {
                        if ( cellIndex != 0 )
                        {
                            EditColour(cell, cellIndex - 1);
                        }
                    }
                    else
                    {
                        // Left-click promotes the palette entry, applies the colour to the
                        // selected node and closes the popup.
                        if ( cellIndex != 0 )
                        {
                            AddRecentColour( cellIndex - 1 );
                        }

                        _parentTree.SetSelectedNodeColour(cell.Colour);
                        win.Destroy();
                    }
                });

                cellStack.AddChildGadget(cell);
            }

            m_window = win;

            // The window is placed now and again once after its first layout update, because
            // PositionWindow reads the window's measured size.
            m_window.OnPostLayoutUpdate.DoOnce( ( _updated, _contentArea, _clipArea ) =>
            {
                PositionWindow( _position );
            });

            PositionWindow( _position );

            WindowInterface.AddWindow( m_window );
            WindowInterface.SetFocus( m_window, true, false );

            // After each input pass, ProcessFocus closes the popup once focus leaves both the
            // popup and its edit dialog. This registration is removed when the popup is destroyed.
            m_registration_ProcessFocus = WindowManager.OnPostInput.DoEveryTime( ProcessFocus );

            m_window.OnDestroyed.DoEveryTime( ( _g ) =>
            {
                // Only the popup's own destruction clears m_window and takes the edit dialog down
                // with it. The focus handler is removed in either case.
                if ( _g == m_window )
                {
                    m_window = null;

                    if ( m_colourDialog is not null )
                    {
                        m_colourDialog.Destroy();
                    }
                }

                m_registration_ProcessFocus?.Remove();
            });

            return win;
        }

        private void PositionWindow( point _position )
        {
            // Tries to put the window's bottom-right corner at _position. On any axis where that
            // edge would be at 0 or less, the window starts at _position instead. For example,
            // position (100, 50) with a 300x200 window gives left -200 and top -150, so they fall
            // back to 100 and 50.
            float left = _position.x - m_window.Width.ToPixels( m_window );
            float top = _position.y - m_window.Height.ToPixels( m_window );

            if (left <= 0)
            {
                left = _position.x;
            }
            if (top <= 0)
            {
                top = _position.y;
            }

            m_window.Left = GUIMeasurement.NativePixels(left);
            m_window.Top = GUIMeasurement.NativePixels(top);
        }

        private void ProcessFocus()
        {
            if ( m_window == null)
            {
                return;
            }

            GUIBase activeWindow = WindowInterface.ActiveWindow;
            // Closes the popup when no window is active, or when the active window is neither the
            // popup nor its edit dialog.
            if (activeWindow == null || (activeWindow != m_window && activeWindow != m_colourDialog ) )
            {
                m_window.Destroy();
            }
        }

        private ColourPaletteCell HighlightCell
        {
            get
            {
                return m_highlightCell;
            }
            set
            {
                // Removes the frame from the previous cell and puts HighlightFrame on the new one,
                // asking both to redraw. Setting null only removes the highlight.
                if ( m_highlightCell != null )
                {
                    m_highlightCell.Highlight = null;
                    m_highlightCell.RequireRender = true;
                }
                m_highlightCell = value;
                if ( m_highlightCell != null )
                {
                    m_highlightCell.Highlight = HighlightFrame;
                    m_highlightCell.RequireRender = true;
                }
            }
        }

        private ColourDialog EditColour(ColourPaletteCell _cell, int _index)
        {
            // Only one edit dialog exists at a time: any open dialog is closed before a new one
            // replaces it.
            if ( m_colourDialog != null )
            {
                m_colourDialog.Close();
            }

            m_colourDialog = new ColourDialog(null, _cell.Colour, _cell);
            HighlightCell = _cell;
            // Changes made in the dialog are previewed live on the cell and on the selected tree
            // node.
            m_colourDialog.OnColourChanged.DoEveryTime(colour =>
            {
                UpdateColour(_cell, colour);
            });
            m_colourDialog.Result.DoEveryTime((_result, _col, _initialColour) =>
            {
                // OK stores the chosen colour, and Cancel stores the colour the dialog opened
                // with, undoing any live preview. Both go through SelectColour, so either one also
                // promotes the entry and closes the popup. Other results do nothing.
                switch (_result)
                {
                    case ColourDialog.DialogResult.OK:
                        SelectColour(_cell, _col, _index);
                        break;
                    case ColourDialog.DialogResult.Cancel:
                        SelectColour(_cell, _initialColour, _index);
                        break;
                }
            });
            m_colourDialog.OnDestroyed.DoEveryTime(_g =>
            {
                // The check stops the destruction of a dialog that has since been replaced from
                // clearing the new one. Focus then returns to the popup if it is still open.
                if ( _g == m_colourDialog )
                {
                    m_colourDialog = null;
                }

                if ( m_window != null )
                {
                    WindowInterface.SetFocus( m_window, true, false );
                }
            });

            // This placement applies only when the dialog is opened from the popup; the menu strip
            // places its dialog with PositionBeside.
            if ( m_window != null)
            {
                float dialogHeight = m_colourDialog.Height.ToPixels(m_colourDialog);
                float dialogWidth = m_colourDialog.Width.ToPixels(m_colourDialog);
                rect windowRect = m_window.AbsoluteContentRect;
                // The dialog sits 2 pixels left of the popup, with its top a quarter of its height
                // above the popup's top and kept on screen. If that left edge would be negative,
                // the dialog goes 2 pixels right of the popup, capped to stay inside the screen
                // width. For example, popup left 100 and dialog width 250 give -152, so the right
                // side is used.
                float top = MathHelper.Clamp( windowRect.top - dialogHeight * 0.25f, 0, IDE.WindowManager.Height - dialogHeight - 2);
                float left = windowRect.left - dialogWidth - 2;
                if (left < 0)
                {
                    left = Math.Min(windowRect.right + 2, IDE.WindowManager.Width - dialogWidth - 2);
                }
                m_colourDialog.Left = GUIMeasurement.NativePixels(left);
                m_colourDialog.Top = GUIMeasurement.NativePixels(top);
            }

            return m_colourDialog;
        }

        private Colour UpdateColour( ColourPaletteCell cell, Colour colour)
        {
            Colour newColour = new Colour(colour);
            // Raises alpha to at least 32 on a copy, so a fully transparent pick becomes alpha 32.
            // The cell and the selected tree node both get this colour.
            newColour.alpha = Math.Max(newColour.alpha, 32);
            cell.Colour = newColour;
            m_parentTree.SetSelectedNodeColour( newColour );
            return newColour;
        }

        private void SelectColour(ColourPaletteCell cell, Colour colour, int colourIndex )
        {
            Colour newColour = UpdateColour( cell, colour );

            IList<Colour> colours = m_assetBrowser.CustomColours;
            // The palette is written only for an index inside it, and that entry is then promoted.
            // The popup is closed if it is open.
            if (colourIndex >= 0 && colourIndex < colours.Count)
            {
                colours[colourIndex] = newColour;
                AddRecentColour(colourIndex);
            }
            m_window?.Destroy();
        }

        private AssetBrowserModule      m_assetBrowser;
        private Window                  m_window;
        private List<int>               m_recentColours;
        private ColourDialog            m_colourDialog;

        private GUIStyle                HighlightFrame;
        private FastAssetTree           m_parentTree;
        /// <summary>
        /// Scroll speed, in scroll units per second, while the pointer is over an arrow cell.
        /// </summary>
        private static float            ms_scrollSpeed = 200.0f;
        private ColourPaletteCell       m_highlightCell;
        /// <summary>
        /// Lets the focus handler be removed when the popup is destroyed.
        /// </summary>
        private SystemWeakEventRegistration<PostInputEvent> m_registration_ProcessFocus = null;

        private IWindowInterface WindowInterface
        {
            get
            {
                return m_assetBrowser.Ide.WindowManager;
            }
        }
    }
}
