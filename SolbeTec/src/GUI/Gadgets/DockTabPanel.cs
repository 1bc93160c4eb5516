/*
 * Lays out docked items along one axis of a grid: columns when the parent dock is horizontal, rows
 * otherwise, with a splitter between cells. Cell sizes are stored as percentage layouts, and
 * docking, removing, collapsing and resizing all recompute those percentages from the cells'
 * current pixel sizes. A cell counts as collapsed when its size is at most the shared minimum cell
 * size plus one pixel. ProcessCellSize and AdjustCellSize form a two-pass helper: the first pins
 * collapsed cells and totals the expanded ones, and the second rescales the expanded cells to fill
 * what remains. The static minimum size is measured from a docked item's title bar, and collapse
 * icons are refreshed after every layout pass.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    public class DockTabPanel : Grid
    {
        /// <summary>
        /// Owning dock container. The orientation and dock type properties read through it, so it
        /// must be set before any layout or docking call.
        /// </summary>
        private DockContainer m_parentDock;
        /// <summary>
        /// Tab this panel belongs to. Its label may be replaced by the first docked gadget's title,
        /// and TabIndex is looked up in the parent dock using it.
        /// </summary>
        private TabItem m_tabItem;

        public DockContainer ParentDock
        {
            get { return m_parentDock; }
            internal set { m_parentDock = value; }
        }

        private eDockContainerType DockType { get { return m_parentDock.DockType; } }
        private eDockOrientation DockOrientation { get { return m_parentDock.DockOrientation; } }
        /// <summary>
        /// True selects columns and widths, false selects rows and heights, throughout the layout
        /// math below.
        /// </summary>
        private bool HorizontalDock { get { return (DockOrientation == eDockOrientation.Horizontal); } }

        /// <summary>
        /// Minimum, or collapsed, cell size in DPI pixels, shared by every panel. It stays zero
        /// until a docked item's title bar reports its height; multiply by
        /// DPIPixelToScreenConversion for screen pixels.
        /// </summary>
        internal static float MinCellSizeDpiPx { get; set; }

        //***********************************************************************
        public List<GUIBase> DockedGadgets
        {
            // A new list is built on every get, so methods that use it several times keep a local
            // copy.
            get
            {
                // Takes only the first child of each cell and skips empty cells and the splitters'
                // cells. Indexes into this list can therefore differ from GridCells indexes while an
                // emptied cell is still in the grid.
                List<GUIBase> ret = new List<GUIBase>();

                foreach (var cell in GridCells)
                {
                    if (cell.ChildGadgets.Count > 0 && !(cell.ChildGadgets[0] is GridSplitter))
                    {
                        ret.Add(cell.ChildGadgets[0]);
                    }
                }

                return ret;
            }
        }

        public TabItem TabItem { get { return m_tabItem; } }
        /// <summary>
        /// Position of this panel's tab, as reported by the parent dock.
        /// </summary>
        public int TabIndex { get { return ParentDock.TabIndex(m_tabItem); } }

        //***********************************************************************
        public DockTabPanel(DockContainer _parent, TabItem _tab)
        {
            // Both constructors go through Init so the style, the single full-size cell and the
            // post-layout callback are set up the same way.
            Init(_parent, _tab);
        }

        /// <summary>
        /// Passes an explicit size and a base style name; Init then overrides StyleName.
        /// </summary>
        public DockTabPanel(DockContainer _parent, TabItem _tab, int _width, int _height) : base(_width, _height, "grid_container")
        {
            Init(_parent, _tab);
        }

        private void Init(DockContainer _parent, TabItem _tab)
        {
            StyleName = "dock_grid_container";
            m_parentDock = _parent;
            m_tabItem = _tab;

            // Starts with one cell covering the whole panel in both directions; DockGadget inserts
            // further rows or columns next to it.
            GridColumnLayout[0] = new GridLayout(100, eGridLayoutMode.Percentage);
            GridRowLayout[0] = new GridLayout(100, eGridLayoutMode.Percentage);

            GridResizeMode = eGridResizeMode.ResizeLast;

            // Collapsed state depends on a cell's laid-out pixel height, which is only known after
            // layout, so the icons are re-evaluated after every pass.
            OnPostLayoutUpdate.DoEveryTime((_updated, _absContentRect, _absClipRect) =>
            {
                UpdateExpandCollapseIcons();
            });
        }

        #region DOCK CONTAINER

        /// <summary>
        /// Swaps the item's cell with the cell at the clamped target index, swapping both the
        /// layout entry and the cell gadget so each size travels with its content. Example: with 3
        /// cells, a target of 5 clamps to 2, and moving the item in cell 0 swaps cells 0 and 2
        /// while cell 1 stays put. An item not found, or one already at the target, leaves the grid
        /// unchanged.
        /// </summary>
        public void MoveDockItem(DockItem _dockItem, int _insertIndex)
        {
            int moveToIndex = MathHelper.Clamp(_insertIndex, 0, GridCells.Count - 1);

            GUIBase parentCell = _dockItem.parent;
            // Cells are matched by reference to the item's parent, since each DockItem sits as the
            // child of its cell.
            int sourceIndex = GridCells.FindIndex(x => x == parentCell);

            if (sourceIndex == -1 || sourceIndex == moveToIndex)
            {
                return;
            }

            var layoutArray = HorizontalDock ? GridColumnLayout : GridRowLayout;
            var sourceLayout = layoutArray[sourceIndex];
            layoutArray[sourceIndex] = layoutArray[moveToIndex];
            layoutArray[moveToIndex] = sourceLayout;

            GUIBase gad = GridCells[sourceIndex];
            GridCells[sourceIndex] = GridCells[moveToIndex];
            GridCells[moveToIndex] = gad;

            // Only marks the layout dirty; the swapped sizes take effect on the next layout pass.
            DirtyLayout();
        }

        /// <summary>
        /// Horizontal docks never collapse, so every item is forced expanded and its button is
        /// hidden. In vertical docks an item is collapsed when its cell height is within one pixel
        /// of the minimum. For example, with a 24 px minimum a 25 px cell is collapsed but a 26 px
        /// cell is not. The button shows only while more than one item is docked.
        /// </summary>
        private void UpdateExpandCollapseIcons()
        {
            float splitterSize = MinCellSizeDpiPx * DPIPixelToScreenConversion;
            List<GUIBase> items = DockedGadgets;

            foreach (GUIBase gad in items)
            {
                // Every gadget added through DockGadget is a DockItem or is wrapped in one.
                DockItem item = gad as DockItem;

                if (HorizontalDock)
                {
                    item.SetCollapsedState(false);
                    item.ShowCollapseButton(false);
                }
                else
                {
                    // The height is truncated to an int before the comparison.
                    bool collapsed = ((int)item.parent.AbsoluteContentRect.h <= splitterSize + 1);
                    item.SetCollapsedState(collapsed);
                    item.ShowCollapseButton((items.Count > 1));
                }
            }
        }

        /// <summary>
        /// In vertical docks, toggles an item between collapsed, where its cell is set to the
        /// minimum size, and expanded, where the cell grows back toward its saved
        /// ExpandSizePercent; space is taken from or given back to other cells. Sizes are read from
        /// the current pixel rects, so the layout must be up to date. New percentages go into
        /// GridRowLayout and apply on the next layout pass.
        /// </summary>
        internal void DockItemCollapseClick(DockItem _item)
        {
            if (HorizontalDock)
            {
                return;
            }
            // Marked dirty up front, so every return path below, including the single-item expand,
            // gets a relayout.
            DirtyLayout();

            float splitterSize = MinCellSizeDpiPx * DPIPixelToScreenConversion;
            int numItems = GridCells.Count;
            // Usable height: the panel height minus one splitter thickness for each gap between
            // cells. Example: a 400 px panel with 3 cells and 4 px splitters gives 392.
            float gridWidth = RelativeContentRect.h - Math.Max(0, numItems - 1) * SplitterThickness.ToPixels(this);
            // The item's own height picks the direction: at or below the minimum plus one pixel it
            // expands, otherwise it collapses.
            float itemWidth = _item.RelativeContentRect.h;
            GridLayout[] gridLayout = GridRowLayout;

            GUIBase parentCell = _item.parent;
            int itemIndex = GridCells.FindIndex(x => x == parentCell);

            // expand item
            if (itemWidth <= splitterSize + 1)
            {
                //we only have 1 item in the dock
                if (numItems == 1)
                {
                    // A lone item simply takes the full height; there are no neighbours to shrink.
                    gridLayout[itemIndex] = GridLayout.Percentage(100);
                    _item.SetCollapsedState(false);
                    return;
                }

                //adjust the other items
                float origItemSize = GridCells[itemIndex].RelativeContentRect.h;
                // Pixels the item must grow to reach its stored percentage, floored. Example: 40%
                // of 392 px is 156.8, so from a 24 px collapsed cell the growth is floor(132.8) =
                // 132.
                float toAdd = (float)Math.Floor(_item.ExpandSizePercent * gridWidth * 0.01f - origItemSize);
                float remainder = toAdd;
                // No neighbour is shrunk below twice the minimum size; cells already at or below
                // that give nothing.
                float reduceLimit = splitterSize * 2;

                // Takes space from the cells below first, nearest first, until the needed amount
                // is covered. Example: to find 132 px with a 24 px minimum, a 150 px cell below
                // can give up to 102, leaving 30 to take from the next cell.
                for (int i = itemIndex + 1; i < numItems && remainder > 0; i++)
                {
                    float itemSize = GridCells[i].RelativeContentRect.h;
                    float removeSize = MathHelper.Clamp(itemSize - reduceLimit, 0, remainder);
                    remainder -= removeSize;
                    gridLayout[i] = gridLayout[i].WithValue(Grid.CalculatePercentage(itemSize - removeSize, gridWidth));
                }

                if (remainder > 0) //if we didn't manage to make space by reducing the items below us, reduce the items above us
                {
                    for (int i = itemIndex - 1; i >= 0 && remainder > 0; i--)
                    {
                        float itemSize = GridCells[i].RelativeContentRect.h;
                        float removeSize = MathHelper.Clamp(itemSize - reduceLimit, 0, remainder);
                        remainder -= removeSize;
                        gridLayout[i] = gridLayout[i].WithValue(Grid.CalculatePercentage(itemSize - removeSize, gridWidth));
                    }
                }

                //increase the size of our item
                gridLayout[itemIndex] = gridLayout[itemIndex].WithValue(Grid.CalculatePercentage(origItemSize + toAdd - remainder, gridWidth));
                _item.SetCollapsedState(false);
            }
            //collapse item
            else
            {
                // A lone item is never collapsed, since no other cell could take its space.
                if (numItems <= 1)
                {
                    return;
                }

                float origSize = GridCells[itemIndex].RelativeContentRect.h;
                // Saved before being overwritten, so a later expand restores this percentage.
                float origGridLayout = gridLayout[itemIndex].value;

                float collapsedPresentationSize = Grid.CalculatePercentage(splitterSize, gridWidth);
                // Pixels freed by collapsing, which are handed to exactly one other cell.
                float sizeChange = origSize - splitterSize;
                gridLayout[itemIndex] = GridLayout.Percentage(collapsedPresentationSize);

                //adjust item below
                bool resized = false;
                // The freed space goes to the first expanded cell below. If there is none, it goes
                // to the nearest expanded cell above. If every other cell is collapsed, it goes to
                // the adjacent cell, above if one exists and otherwise below.
                for (int i = itemIndex + 1; i < numItems; i++)
                {
                    float itemSize = GridCells[i].RelativeContentRect.h;

                    if (itemSize > splitterSize + 1)
                    {
                        gridLayout[i] = gridLayout[i].WithValue(Grid.CalculatePercentage(itemSize + sizeChange, gridWidth));
                        resized = true;
                        break;
                    }
                }

                //adjust item above
                if (!resized)
                {
                    for (int i = itemIndex - 1; i >= 0; i--)
                    {
                        float itemSize = GridCells[i].RelativeContentRect.h;

                        if (itemSize > splitterSize + 1)
                        {
                            gridLayout[i] = gridLayout[i].WithValue(Grid.CalculatePercentage(itemSize + sizeChange, gridWidth));
                            resized = true;
                            break;
                        }
                    }
                }

                //resize first or last item
                if (!resized)
                {
                    if (itemIndex > 0)
                    {
                        gridLayout[itemIndex - 1] = gridLayout[itemIndex - 1].WithValue(Grid.CalculatePercentage(GridCells[itemIndex - 1].RelativeContentRect.h + sizeChange, gridWidth));
                    }
                    else
                    {
                        gridLayout[itemIndex + 1] = gridLayout[itemIndex + 1].WithValue(Grid.CalculatePercentage(GridCells[itemIndex + 1].RelativeContentRect.h + sizeChange, gridWidth));
                    }
                }

                // Remembered so the next expand click grows the item back to its pre-collapse
                // share.
                _item.ExpandSizePercent = origGridLayout;
                _item.SetCollapsedState(true);
            }
        }

        /// <summary>
        /// Inserts a gadget at _insertPos, where a negative value appends, and wraps any gadget
        /// that is not a DockItem in a new DockItem. Existing cells shrink to make room, then a new
        /// row or column and a splitter are added. The new cell gets an even share of the
        /// non-collapsed space, capped at the larger of the minimum cell size and the gadget's own
        /// extent. Returns the DockItem that now holds the gadget.
        /// </summary>
        public DockItem DockGadget(GUIBase _gadget, int _insertPos, bool _autoExpandFromHidden = true, bool _autoFocus = true)
        {
            rect r = _gadget.RelativeContentRect;
            // A gadget with no size yet is updated early so its measured width or height can cap
            // the initial cell size below.
            if (r.w <= 0 && r.h <= 0)
            {
                EarlyUpdateGadget(_gadget, true, true);
            }

            if (_insertPos < 0)
            {
                // Any position past the end has the same effect, because it is clamped to the cell
                // count further down.
                _insertPos = DockedGadgets.Count + 1;
            }

            //wrap in a new item
            DockItem dockItem = _gadget as DockItem;
            if (dockItem == null)
            {
                dockItem = new DockItem(this);
                dockItem.SetContent(_gadget);
                if (_autoFocus)
                {
                    IDE.WindowManager.SetFocus(dockItem, false);
                }

                // When the wrapped content's window is destroyed, the wrapper is destroyed too;
                // the Destroyed check prevents a second destroy.
                dockItem.SourceWindow.OnDestroyed.DoEveryTime((_destroy) => 
                { 
                    if (!dockItem.Destroyed)
                    {
                        dockItem.Destroy(); 
                    }
                });
            }

            //Calculate once
            if (MinCellSizeDpiPx == 0)
            {
                // The title bar height plus one is truncated to whole screen pixels, converted to
                // DPI pixels and becomes the shared minimum. Splitters already in this panel were
                // made before the value existed, so they are updated here. Until this callback
                // runs, the size math later in this same call sees a minimum of zero.
                dockItem.WindowTitleBar.OnLayoutUpdate.DoOnce((_updated, _contentArea, _clipArea) =>
                {
                    //this is a little hacky but this measurement isn't really accessable elsewhere because its derived
                    MinCellSizeDpiPx = (int)(_contentArea.h + 1) * ScreenToDPIPixelConversion;

                    foreach (var info in GridSplitters)
                    {
                        GridSplitter splitter = info.gadget as GridSplitter;
                        if (splitter != null)
                        {
                            splitter.MinSplitterSize = GUIMeasurement.DpiPixels(MinCellSizeDpiPx);
                        }
                    }
                });
            }

            int insertRow = 0;
            int insertCol = 0;

            // A new row or column is only needed when items are already docked; the first gadget
            // goes into the initial full-size cell at 0,0.
            if (DockedGadgets.Count != 0)
            {
                int numItems = GridCells.Count;
                // Clamps the insert position to the current cell count, so any larger value
                // appends.
                int insertIndex = Math.Min(numItems, _insertPos);
                float gridSize;
                GridLayout[] calcGrid = HorizontalDock ? GridColumnLayout : GridRowLayout;

                // Cap for the new cell: at least the minimum cell size, raised to the gadget's own
                // extent along the dock axis.
                float maxSplitterSize = MinCellSizeDpiPx * DPIPixelToScreenConversion;

                if (DockOrientation == eDockOrientation.Horizontal)
                {
                    maxSplitterSize = Math.Max(maxSplitterSize, _gadget.RelativeContentRect.w);
                    gridSize = RelativeContentRect.w;
                }
                else
                {
                    maxSplitterSize = Math.Max(maxSplitterSize, _gadget.RelativeContentRect.h);
                    gridSize = RelativeContentRect.h;
                }

                // Reserves one splitter thickness for each existing cell, which matches the number
                // of gaps once the new cell is added.
                gridSize -= (numItems * SplitterThickness.ToPixels(this));
                float minCellPercentSize = Grid.CalculatePercentage(MinCellSizeDpiPx * DPIPixelToScreenConversion, gridSize);

                float collapsedCells = 0.0f;
                float remainingSpaceTokb = 0.0f;
                int expandedCellCount = 0;

                // First pass: pins collapsed cells to the minimum percentage and totals the pixel
                // sizes of the expanded cells.
                for (int i = 0; i < numItems; ++i)
                {
                    calcGrid[i] = ProcessCellSize(GridCells[i], calcGrid[i], minCellPercentSize, ref collapsedCells, ref remainingSpaceTokb, ref expandedCellCount);
                }

                // An even share among the expanded cells plus the new one, then capped. Example:
                // 392 px usable, one 24 px collapsed cell and two expanded cells gives (392-24)/3
                // = 122.7; a 100 px tall gadget caps it at 100.
                float initialDockedGadgetSize = Math.Min((gridSize - collapsedCells) / (expandedCellCount + 1), maxSplitterSize);

                float remainder = gridSize - collapsedCells - initialDockedGadgetSize;
                // Factor that shrinks the expanded cells into the space left over. Continuing the
                // example: 392-24-100 leaves 268, and if the expanded cells total 368 px, the
                // scale is 0.728.
                float scale = (remainingSpaceTokb > 0 ? remainder / remainingSpaceTokb : 1.0f);

                for (int i = 0; i < numItems; ++i)
                {
                    // Second pass: scales the expanded cells, and the last of them absorbs the
                    // pixels lost to flooring.
                    calcGrid[i] = AdjustCellSize(GridCells[i], calcGrid[i], scale, gridSize, ref remainder, ref expandedCellCount);
                }

                float newGridLayoutSize = Grid.CalculatePercentage(initialDockedGadgetSize, gridSize);
                GridLayout gridLayout = new GridLayout(newGridLayoutSize, eGridLayoutMode.Percentage);

                // Stored so a later expand after a collapse restores this initial share.
                dockItem.ExpandSizePercent = newGridLayoutSize;

                //add the row and column
                if (DockOrientation == eDockOrientation.Horizontal)
                {
                    InsertColumn(insertIndex, gridLayout);
                    // The splitter's column index is clamped to at least 1.
                    var splitter = AddSplitter(eGUIDirection.Vertical, 0, Math.Max(insertIndex, 1), 1, 1);
                    splitter.SplitterFlags = eGridSplitterFlags.ResizeBoth;
                    splitter.MinSplitterSize = GUIMeasurement.DpiPixels(MinCellSizeDpiPx);
                    splitter.StyleName = "dock_item_splitter";
                    insertCol = insertIndex;
                }
                else
                {
                    InsertRow(insertIndex, gridLayout);
                    // The splitter's row index is clamped to at least 1.
                    var splitter = AddSplitter(eGUIDirection.Horizontal, Math.Max(insertIndex, 1), 0, 1, 1);
                    splitter.SplitterFlags = eGridSplitterFlags.ResizeBoth;
                    splitter.MinSplitterSize = GUIMeasurement.DpiPixels(MinCellSizeDpiPx);
                    splitter.StyleName = "dock_item_splitter";
                    insertRow = insertIndex;
                }
            }
            else
            {
                //the user hasn't renamed the tab title and its currently the default - apply this new content as the title
                if (m_tabItem.LocalisedLabel == "Dock_TabTitle" && dockItem.WindowTitleBar != null)
                {
                    if (!string.IsNullOrEmpty(dockItem.DockTitle))
                    {
                        m_tabItem.LocalisedLabel = dockItem.DockTitle;
                    }
                    else
                    {
                        m_tabItem.LocalisedLabel = dockItem.LocaliseTitle;
                        m_tabItem.LocalisationArguments = dockItem.WindowTitleBar.LocalisationArguments;
                    }
                }
            }

            // Sets all four entries of the item's Content measurements to zero native pixels.
            for (int i = 0; i < 4; i++)
            {
                dockItem.Content[i] = GUIMeasurement.NativePixels(0);
            }

            dockItem.WindowTitleBar.DragFlags = eDragFlags.eDrag_None; //prevent DockGridCells being dragged around inside a dock
            dockItem.WindowFlags |= eWindowFlags.DesktopTransferDisabled; //prevent DockGridCell being dragged out of dock
            AddChildGadget(dockItem, insertRow, insertCol, 1, 1);
            dockItem.Container = this; //after adding as child
            // The collapse button is offered only in vertical docks; the following icon refresh
            // hides it again while the item is alone.
            dockItem.ShowCollapseButton(!HorizontalDock);
            UpdateExpandCollapseIcons();
            DirtyLayout();

            return dockItem;
        }

        /// <summary>
        /// Detaches the item and removes its row or column. Returns the index of the removed cell,
        /// 0 when it was the only cell, or -1 if it could not be located or the grid has no cells.
        /// Before the row or column is removed, the remaining expanded cells are rescaled to fill
        /// the freed space.
        /// </summary>
        public int RemoveItem(DockItem _item)
        {
            int ret = -1;
            if (GridCells != null)
            {
                // Captured before detaching, because after RemoveFromParent the item no longer
                // appears in DockedGadgets.
                List<GUIBase> docked = DockedGadgets;
                _item.RemoveFromParent();

                // This count still includes the cell being emptied.
                int numGadgets = GridCells.Count;
                if (numGadgets > 1)
                {
                    if (!_item.Destroyed)
                    {
                        ret = docked.IndexOf(_item); //DON'T USE THIS ITEM AFTER THIS POINT!!
                    }
                    //if we're destroyed, we've been destroyed by an external source, and will have been removed from the docked gadgets before DockingItem is called
                    else
                    {
                        //find the empty gadget
                        for (int i = 0; i < GridCells.Count; ++i)
                        {
                            // An item removed elsewhere leaves an empty cell behind; the first
                            // empty cell is taken as its index.
                            if (GridCells[i].ChildGadgets.Count == 0)
                            {
                                ret = i;
                                break;
                            }
                        }
                    }

                    if (ret != -1)
                    {
                        // With exactly two cells no redistribution is computed here.
                        if (numGadgets > 2)
                        {
                            float gridSize = HorizontalDock ? RelativeContentRect.w : RelativeContentRect.h;
                            var gridLayout = HorizontalDock ? GridColumnLayout : GridRowLayout;
                            // Splitter space for the survivors, one fewer splitter than remaining
                            // cells. Example: 4 cells leave 3 survivors and 2 splitters.
                            gridSize -= Math.Max(numGadgets - 2, 0) * SplitterThickness.ToPixels(this); //remove space used by splitters
                            float minCellPercentSize = Grid.CalculatePercentage(MinCellSizeDpiPx * DPIPixelToScreenConversion, gridSize);

                            float collapsedCells = 0.0f;
                            float remainingSpaceTokb = 0.0f;
                            int expandedCellCount = 0;

                            //calculate space which will be used by single rows
                            for (int i = 0; i < numGadgets; ++i)
                            {
                                // The cell being removed is left out of both passes.
                                if (i != ret)
                                {
                                    gridLayout[i] = ProcessCellSize(GridCells[i], gridLayout[i], minCellPercentSize, ref collapsedCells, ref remainingSpaceTokb, ref expandedCellCount);
                                }
                            }

                            //distribute remaining space between remaining rows
                            float remainder = gridSize - collapsedCells;
                            // Unlike DockGadget, no space is reserved for a new cell, so the
                            // expanded survivors scale up to fill all non-collapsed space.
                            float scale = (remainingSpaceTokb > 0 ? remainder / remainingSpaceTokb : 1.0f);

                            for (int i = 0; i < numGadgets; ++i)
                            {
                                if (i != ret)
                                {
                                    gridLayout[i] = AdjustCellSize(GridCells[i], gridLayout[i], scale, gridSize, ref remainder, ref expandedCellCount);
                                }
                            }
                        }

                        if (!HorizontalDock)
                        {
                            RemoveRow(ret);
                        }
                        else
                        {
                            RemoveColumn(ret);
                        }

                        if (numGadgets == 1)
                        {
                            if (HorizontalDock)
                            {
                                GridColumnLayout[0] = new GridLayout(100, eGridLayoutMode.Percentage);
                            }
                            else
                            {
                                GridRowLayout[0] = new GridLayout(100, eGridLayoutMode.Percentage);
                            }
                        }

                        if (ret == 0) //we've removed the gadget at index 0, the splitter is in the same place
                        {
                            var splitter = FindSplitter(0, 0);
                            RemoveSplitter(splitter);
                        }

                        UpdateExpandCollapseIcons();
                    }
                }
                else //last item in dock
                {
                    // A lone cell is kept in the grid and index 0 is reported.
                    ret = 0;
                }

                // Marked dirty on every path with a grid, including the lone-item case.
                DirtyLayout();
            }

            return ret;
        }

        /// <summary>
        /// Returns the number of docked items whose midpoint along the dock axis lies before the
        /// mouse, which is the slot nearest the pointer. Example: vertical items with midpoints 50,
        /// 150 and 250 and a mouse y of 180 give 2. The midpoint sum is truncated to an int before
        /// halving.
        /// </summary>
        public int FindInsertIndex(int _mousex, int _mousey)
        {
            int insertIndex = 0;

            List<GUIBase> docked = DockedGadgets;
            for (int i = 0; i < docked.Count; ++i)
            {
                rect contentArea = docked[i].AbsoluteContentRect;

                if (HorizontalDock)
                {
                    int column = (int)(contentArea.left + contentArea.right) / 2;
                    if (_mousex > column)
                    {
                        insertIndex = i + 1;
                    }
                }
                else
                {
                    int row = (int)(contentArea.top + contentArea.bottom) / 2;
                    if (_mousey > row)
                    {
                        insertIndex = i + 1;
                    }
                }
            }

            return insertIndex;
        }

        /// <summary>
        /// Returns a strip ItemHighlightSize thick: along the leading edge of the item at
        /// insertIndex, along the trailing edge of the last item when insertIndex equals the count,
        /// and otherwise along the leading edge of the whole panel. _gadget receives the item the
        /// strip belongs to, or null in the last case, and _edge receives which side of it.
        /// </summary>
        public rect GetInsertHighlight(int insertIndex, out GUIBase _gadget, out eGUIEdge _edge)
        {
            List<GUIBase> docked = DockedGadgets;

            rect edgeRect = new rect();
            GUIBase dockGad = null;
            _edge = eGUIEdge.Top;

            float edgeSize = DockContainer.ItemHighlightSize;

            if (insertIndex < docked.Count)
            {
                dockGad = docked[insertIndex];
                var contentArea = dockGad.AbsoluteContentRect; //unused?
                // Uses the cell's rect, which is the item's parent, so the strip spans the whole
                // cell.
                var absDockContentArea = dockGad.parent.AbsoluteContentRect;

                if (DockOrientation == eDockOrientation.Horizontal)
                {
                    edgeRect = new rect(absDockContentArea.left, absDockContentArea.top, absDockContentArea.left + edgeSize, absDockContentArea.bottom, false);
                    _edge = eGUIEdge.Left;
                }
                else
                {
                    edgeRect = new rect(absDockContentArea.left, absDockContentArea.top, absDockContentArea.right, absDockContentArea.top + edgeSize, false);
                    _edge = eGUIEdge.Top;
                }
            }
            else if (insertIndex == docked.Count && docked.Count > 0)
            {
                dockGad = docked[insertIndex - 1];
                var contentArea = dockGad.AbsoluteContentRect; //unused?
                var absDockContentArea = dockGad.parent.AbsoluteContentRect;

                if (DockOrientation == eDockOrientation.Horizontal)
                {
                    edgeRect = new rect(absDockContentArea.right - edgeSize, absDockContentArea.top, absDockContentArea.right, absDockContentArea.bottom, false);
                    _edge = eGUIEdge.Right;
                }
                else
                {
                    edgeRect = new rect(absDockContentArea.left, absDockContentArea.bottom - edgeSize, absDockContentArea.right, absDockContentArea.bottom, false);
                    _edge = eGUIEdge.Bottom;
                }
            }
            //there are no docked items - just show the whole dock
            else
            {
                rect absDockContentArea = AbsoluteContentRect;

                if (DockOrientation == eDockOrientation.Horizontal)
                {
                    _edge = eGUIEdge.Left;
                    edgeRect = new rect(absDockContentArea.left, absDockContentArea.top, absDockContentArea.left + edgeSize, absDockContentArea.bottom, false);
                }
                else
                {
                    _edge = eGUIEdge.Top;
                    edgeRect = new rect(absDockContentArea.left, absDockContentArea.top, absDockContentArea.right, absDockContentArea.top + edgeSize, false);
                }
            }

            _gadget = dockGad;

            return edgeRect;
        }

        /// <summary>
        /// Keeps cell percentages consistent when the panel changes size along the dock axis. Cells
        /// that would fall below the minimum when shrinking, or that sit at it when growing, are
        /// pinned to the minimum percentage, and cells above the minimum are then scaled to offset
        /// the change. Nothing happens for non-positive sizes, an unchanged size or a single layout
        /// entry.
        /// </summary>
        public void HandleResize(rect _oldSizeRect, rect _newSizeRect)
        {
            GridLayout[] gridLayout;
            float oldSize;
            float newSize;

            if (HorizontalDock)
            {
                gridLayout = GridColumnLayout;
                oldSize = _oldSizeRect.w;
                newSize = _newSizeRect.w;
            }
            else
            {
                gridLayout = GridRowLayout;
                oldSize = _oldSizeRect.h;
                newSize = _newSizeRect.h;
            }

            if (newSize <= 0 || oldSize <= 0)
            {
                return;
            }

            if (newSize != oldSize && gridLayout.Length > 1)
            {
                float delta = newSize - oldSize;

                //redistribute
                int numItems = GridCells.Count;
                float presentationSize = HorizontalDock ? RelativeContentRect.w : RelativeContentRect.h;
                // The current size plus the delta, minus the splitters, gives the size the cells
                // will share after the resize.
                presentationSize += delta - (Math.Max(numItems - 1, 0) * SplitterThickness.ToPixels(this)); //total size minus splitters
                // Minimum cell size as a percentage of that size. Example: 24 px in 480 px gives
                // 5.
                float minCellPercentSize = MinCellSizeDpiPx * DPIPixelToScreenConversion * 100 / presentationSize;

                bool changed = false;

                float oldTotal = 0;
                float newTotal = 0;

                // When shrinking, any percentage below the minimum is raised to it so no cell ends
                // up smaller than a collapsed one.
                if (newSize < oldSize)
                {
                    for (int i = 0; i < gridLayout.Length; ++i)
                    {
                        GridLayout layout = gridLayout[i];

                        if (layout.value < minCellPercentSize)
                        {
                            oldTotal += layout.value;
                            newTotal += minCellPercentSize;
                            gridLayout[i] = layout.WithValue(minCellPercentSize);
                            changed = true;
                        }
                        else
                        {
                            oldTotal += layout.value;
                            newTotal += layout.value;
                        }
                    }
                }
                else if (newSize > oldSize)
                {
                    // When growing, collapsed cells are pinned to the new minimum percentage so
                    // they stay collapsed instead of growing in proportion.
                    for (int i = 0; i < numItems; ++i)
                    {
                        if ((HorizontalDock ? GridCells[i].RelativeContentRect.w : GridCells[i].RelativeContentRect.h) <= (MinCellSizeDpiPx * DPIPixelToScreenConversion) + 1)
                        {
                            oldTotal += gridLayout[i].value;
                            newTotal += minCellPercentSize;
                            gridLayout[i] = GridLayout.Percentage(minCellPercentSize);
                            changed = true;
                        }
                        else
                        {
                            oldTotal += gridLayout[i].value;
                            newTotal += gridLayout[i].value;
                        }
                    }
                }

                // Ratio of the old total to the new total; cells above the minimum are multiplied
                // by it to offset the percentage added to pinned cells. Example: totals of 100
                // before and 103 after give 0.971.
                float scale = oldTotal / newTotal;
                if (scale != 1)
                {
                    for (int i = 0; i < gridLayout.Length; ++i)
                    {
                        GridLayout layout = gridLayout[i];

                        if (layout.value > minCellPercentSize)
                        {
                            gridLayout[i] = layout.WithValue(layout.value * scale);
                            changed = true;
                        }
                    }
                }

                if (changed)
                {
                    DirtyLayout();
                }
            }
        }

        /// <summary>
        /// First redistribution pass. A cell at or below the minimum plus one pixel counts as
        /// collapsed: its layout is set to the collapsed percentage and the minimum pixel size is
        /// added to _collapsedCellSizes. Any other cell adds its pixel size to _expandedCellSizes
        /// and increments _expandedCellCount, and its layout is returned unchanged.
        /// </summary>
        private GridLayout ProcessCellSize(GUIBase _gridCell, GridLayout _layout, float _collapsedCellPercentSize, ref float _collapsedCellSizes, ref float _expandedCellSizes, ref int _expandedCellCount)
        {
            float cellSize = HorizontalDock ? _gridCell.RelativeContentRect.w : _gridCell.RelativeContentRect.h;
            float minCellSize = MinCellSizeDpiPx * DPIPixelToScreenConversion;

            if (cellSize <= minCellSize + 1)
            {
                _collapsedCellSizes += minCellSize;
                return _layout.WithValue(_collapsedCellPercentSize);
            }
            else
            {
                _expandedCellCount += 1;
                _expandedCellSizes += cellSize;
                return _layout;
            }
        }

        /// <summary>
        /// Second pass. Each expanded cell's pixel size is scaled and floored, subtracted from
        /// _remainder and converted to a percentage of _gridSize. The count carried over from the
        /// first pass runs down, so the last expanded cell also gets the pixels lost to flooring.
        /// Example: remainder 268, cells of 200 and 168 px at 0.728 give 145 and 122, and the
        /// leftover 1 px makes the second 123.
        /// </summary>
        private GridLayout AdjustCellSize(GUIBase _gridCell, GridLayout _layout, float _scale, float _gridSize, ref float _remainder, ref int _expandedCount)
        {
            //adjust the size of cells to account for collapsed item
            float cellSize = HorizontalDock ? _gridCell.RelativeContentRect.w : _gridCell.RelativeContentRect.h;

            // Uses the same collapsed test as ProcessCellSize, so the countdown matches the count
            // from the first pass.
            if (cellSize > (MinCellSizeDpiPx * DPIPixelToScreenConversion) + 1)
            {
                cellSize = (float)Math.Floor(cellSize * _scale);
                _remainder -= cellSize;

                _expandedCount -= 1;
                if (_expandedCount == 0 && _remainder > 0)
                {
                    cellSize += _remainder;
                }

                return _layout.WithValue(Grid.CalculatePercentage(cellSize, _gridSize));
            }

            return _layout;
        }

        /// <summary>
        /// Percentages are multiplied by 10 and truncated to ints, keeping one decimal place, so
        /// 33.37% is saved as 333. Returns null when there are no layout entries.
        /// </summary>
        internal int[] GetCellSizes()
        {
            GridLayout[] layout = HorizontalDock ? GridColumnLayout : GridRowLayout;

            if (layout.Length > 0)
            {
                int[] ret = new int[layout.Length];

                for (int i = 0; i < layout.Length; ++i)
                {
                    ret[i] = (int)(layout[i].value * 10);
                }

                return ret;
            }

            return null;
        }

        /// <summary>
        /// Inverse of GetCellSizes: 333 becomes 33.3%. Only the first entries, up to the shorter of
        /// the saved and current counts, are restored; extra cells keep their layout, and null
        /// saved sizes change nothing.
        /// </summary>
        internal void RestoreCellSizes(SolbeTec.User.UserPrefs.DockTabInfo _tabInfo)
        {
            if (_tabInfo.cell_sizes != null)
            {
                GridLayout[] layout = HorizontalDock ? GridColumnLayout : GridRowLayout;

                for (int i = 0; i < Math.Min(_tabInfo.cell_sizes.Length, layout.Length); ++i)
                {
                    layout[i] = GridLayout.Percentage(_tabInfo.cell_sizes[i] * 0.1f);
                }
            }
        }

        /// <summary>
        /// Expresses a cell's percentage relative to an even share, where 1.0 means exactly
        /// 100/count. Example: with 3 cells, one at 50% gives 50 × 0.03 = 1.5. An out-of-range
        /// index gives 0.
        /// </summary>
        internal float GetCellProportion(int _cell_index)
        {
            var grid = HorizontalDock ? GridColumnLayout : GridRowLayout;
            int count = grid.Length;

            if (count == 1 && _cell_index == 0)
            {
                return 1.0f;
            }

            if (_cell_index < 0 || _cell_index >= count)
            {
                return 0.0f;
            }

            return grid[_cell_index].value * (count / 100.0f);
        }

        /// <summary>
        /// Inverse of GetCellProportion for the listed cells: each gets its proportion times an
        /// even share. The unlisted cells are then rescaled together to fill what is left, keeping
        /// their relative sizes. Example: 4 cells at 25% with {0: 2.0} set cell 0 to 50% and scale
        /// the other three by 50/75, to 16.67% each.
        /// </summary>
        internal void SetCellProportions(Dictionary<int, float> _proportions)
        {
            var grid = HorizontalDock ? GridColumnLayout : GridRowLayout;
            int count = grid.Length;

            float freeSpace = 0.0f;
            float remainingPropSpace = 100.0f;
            List<int> freeSpaceCells = new List<int>();

            // Even share per cell, the percentage that a proportion of 1.0 maps to.
            float implicitProp = 100.0f / count;
            for (int i = 0; i < count; i++)
            {
                float proportion;
                if(_proportions.TryGetValue(i,out proportion))
                {
                    var valueProp = proportion * implicitProp;
                    grid[i] = grid[i].WithValue(valueProp);
                    remainingPropSpace -= valueProp;
                }
                else
                {
                    freeSpace += grid[i].value;
                    freeSpaceCells.Add(i);
                }
            }

            int freeCount = freeSpaceCells.Count;
            // This reduces to remainingPropSpace divided by freeSpace, the factor that makes the
            // unlisted cells sum to the space left.
            implicitProp = (freeCount / freeSpace) * (remainingPropSpace / freeCount);
            foreach(int i in freeSpaceCells)
            {
                grid[i] = grid[i].WithValue(grid[i].value * implicitProp);
            }
        }

        #endregion // DOCK CONTAINER

        #region DESTROY

        /// <summary>
        /// Destroys every docked item before the grid itself. DockedGadgets returns a new list, so
        /// items leaving the grid during the loop do not disturb it.
        /// </summary>
        public override void Destroy()
        {
            foreach (GUIBase dockItem in DockedGadgets)
            {
                dockItem.Destroy();
            }

            base.Destroy();
        }
        #endregion // DESTROY
    }
}
