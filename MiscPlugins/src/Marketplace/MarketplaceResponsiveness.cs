/*
 * Collapses and restores grid columns tagged with the layout ID names "responsive_1" to
 * "responsive_4" for the marketplace asset list and overview. Each Do overload finds the tagged
 * cells, calls ApplyResponsiveness for each one with whether its flag is set in the passed mask,
 * and then marks the grid layout dirty. Switching a cell on saves a clone of its column layout and
 * replaces it with a zero-percentage layout; switching it off restores the saved clone and forgets
 * it. Saved layouts are kept per column index inside this object, so the same instance must handle
 * both the on and off calls for a grid.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using System;
using System.Collections.Generic;

namespace SolbeTec.Plugins.MiscPlugins.Marketplace
{
    class MarketplaceResponsiveness
    {
        /// <summary>
        /// None takes its own bit (1), so Cell1 is 2, Cell2 is 4, and so on; a mask of None sets no
        /// cell flag.
        /// </summary>
        [Flags]
        internal enum eListResp
        {
            None = 1 << 0,
            Cell1 = 1 << 1,
            Cell2 = 1 << 2,
            Cell3 = 1 << 3,
            Cell4 = 1 << 4,
        }

        [Flags]
        internal enum eOverviewResp
        {
            None = 1 << 0,
            Cell1 = 1 << 1,
        }

        internal enum eArea
        {
            AssetList = 0,
            Overview,
        }

        private readonly eArea m_area;
        /// <summary>
        /// Key is the column index; the value is the saved original layout, or null while that
        /// column is not collapsed.
        /// </summary>
        private IDictionary<int,GridLayout> m_responsiveness = new Dictionary<int, GridLayout>();

        public MarketplaceResponsiveness(eArea _area)
        {
            m_area = _area;
        }

        /// <summary>
        /// The overview only handles "responsive_1"; the first cell with that name is used and the
        /// search stops there.
        /// </summary>
        public void Do(Grid _grid, eOverviewResp _areas)
        {
            int gridIndex = -1;
            for (int i = 0; i < _grid.GridCells.Count; ++i)
            {
                GUIBase child = _grid.GridCells[i];
                if (child.LayoutID != null)
                {
                    // we use the layoutid.name as a card/page marker for styling
                    if (child.LayoutID.Name == "responsive_1")
                    {
                        gridIndex = i;
                        break;
                    }
                }
            }

            //this is a whole page switch [card view], not handling responsive column resizing
            if (gridIndex == -1)
            {
                //we dont have a card for this case, early out
                return;
            }

            ApplyResponsiveness(_grid, gridIndex,
                    (_areas & eOverviewResp.Cell1) == eOverviewResp.Cell1);

            _grid.DirtyLayout();
        }

        public void Do(Grid _grid, eListResp _areas)
        {
            // For the list, the last cell carrying each name wins, because the loop does not stop
            // at a match.
            int gridIndex_1 = -1, gridIndex_2 = -1, gridIndex_3 = -1, gridIndex_4 = -1;
            for (int i = 0; i < _grid.GridCells.Count; ++i)
            {
                GUIBase child = _grid.GridCells[i];
                if (child.LayoutID != null)
                {
                    // we use the layoutid.name as a card/page marker for styling
                    if (child.LayoutID.Name == "responsive_1")
                    {
                        gridIndex_1 = i;
                    }
                    else if (child.LayoutID.Name == "responsive_2")
                    {
                        gridIndex_2 = i;
                    }
                    else if (child.LayoutID.Name == "responsive_3")
                    {
                        gridIndex_3 = i;
                    }
                    else if (child.LayoutID.Name == "responsive_4")
                    {
                        gridIndex_4 = i;
                    }
                }
            }

            //this is a whole page switch [card view], not handling responsive column resizing

            if (gridIndex_4 != -1)
            {
                ApplyResponsiveness(_grid, gridIndex_4,
                        (_areas & eListResp.Cell4) == eListResp.Cell4);
            }

            if (gridIndex_1 != -1)
            {
                ApplyResponsiveness(_grid, gridIndex_1,
                        (_areas & eListResp.Cell1) == eListResp.Cell1);
            }

            if (gridIndex_2 != -1)
            {
                ApplyResponsiveness(_grid, gridIndex_2,
                        (_areas & eListResp.Cell2) == eListResp.Cell2);
            }

            if (gridIndex_3 != -1)
            {
                ApplyResponsiveness(_grid, gridIndex_3,
                        (_areas & eListResp.Cell3) == eListResp.Cell3);
            }

            _grid.DirtyLayout();
        }

        /// <summary>
        /// Repeated "on" calls keep the first saved layout, because a layout is only cloned when
        /// none is stored. Two "on" calls on cell 2 followed by one "off" therefore restore the
        /// original width. An "off" with nothing saved leaves the column unchanged.
        /// </summary>
        public void ApplyResponsiveness(Grid _grid, int _cell, bool _on)
        {
            if (!m_responsiveness.ContainsKey(_cell))
            {
                m_responsiveness[_cell] = null;
            }
            
            if (_on)
            {
                if (m_responsiveness[_cell] == null)
                {
                    m_responsiveness[_cell] = _grid.GridColumnLayout[_cell].Clone();
                }

                _grid.GridColumnLayout[_cell] = new GridLayout(0, eGridLayoutMode.Percentage);
            }
            else
            {
                if (m_responsiveness[_cell] != null)
                {
                    _grid.GridColumnLayout[_cell] = m_responsiveness[_cell].Clone();
                    m_responsiveness[_cell] = null;
                }
            }
        }
    }
}
