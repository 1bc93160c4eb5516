/*
 * Shows the debugger's watches in a data grid and lets the user rename or clear them. The
 * constructor subscribes to OnWatchesUpdated and builds the layout. Callback_LayoutCreated then
 * finds the grid, applies the shared var-model setup with a watch context menu, adds rename and
 * Delete handling, and loads the current watches. Every edit goes through
 * DebuggerManager.SetWatch, after which the full list is re-read with GetWatches. Destroy removes
 * the manager subscription.
 */
using System.Collections.Generic;
using System.Xml;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.MiscPlugins.Debugger.Utils;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
    /// <summary>
    /// Editable list of watches; names can be renamed and Delete clears a watch.
    /// </summary>
    internal class Debugger_WatchView : GUIBase, IGadget, IDebugView
    {
        #region Members
        private DataGrid m_dataGrid;
        /// <summary>
        /// Watch-typed context passed to the shared grid setup; each view creates its own.
        /// </summary>
        private VarContext m_context = new VarContext(VarContext.eType.Watch);
        private WatchContextMenu m_watchContextMenu;
        #endregion

        #region Constructor

        public Debugger_WatchView()
        {
            // Removed again in Destroy; keep the two in step or a destroyed view keeps receiving
            // updates.
            DebuggerManager.OnWatchesUpdated.DoEveryTime(WatchesUpdated);

            // Hooked before AddLayout and the manual LayoutCreated call so the callback runs for
            // this layout.
            OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);
            LayoutID layoutID = LayoutManager.RetrieveLayoutID("Debugger_WatchView");
            AddLayout(LayoutManager.RetrieveLayout(layoutID), null);
            // Raised by hand here rather than relying on AddLayout to do it.
            LayoutCreated();
        }
        #endregion

        #region IDebugController_WatchView members
        /// <summary>
        /// Null empties the grid.
        /// </summary>
        public void Reset()
        {
            WatchesUpdated(null);
        }
        #endregion

        #region Layout System Callbacks

        private void Callback_LayoutCreated()
        {
            m_dataGrid = FindGadget<DataGrid>("data_grid");
            // Without the grid, SetupDataGrid and WatchesUpdated would hit a null grid, so stop
            // here.
            if (m_dataGrid == null)
            {
                YYDebug.MissingLayout("Debugger_WatchView", "Callback_LayoutCreated");
                return;
            }

            m_watchContextMenu = new WatchContextMenu(this);

            // The shared setup runs first because SetupDataGrid then reads columns 0 and 1 from
            // the grid.
            DataGridHelper.SetupVarModelGrid(m_dataGrid, m_watchContextMenu, m_context);
            SetupDataGrid();

            // Fills the grid with the current watches instead of waiting for the next update
            // event.
            WatchesUpdated(DebuggerManager.GetWatches());
        }

        private void WatchesUpdated(List<WatchEntry> _vars)
        {
            // Replaces the grid's whole row set with the given list rather than merging into it.
            m_dataGrid.RootObjects = _vars;
        }

        private void SetupDataGrid()
        {
            DataGridColumn nameColumn = m_dataGrid.GetColumn(0);
            DataGridColumn valueColumn = m_dataGrid.GetColumn(1);

            // Sorting is turned off on both columns so rows keep the order GetWatches returns.
            nameColumn.SortOrder = eSortOrder.None;
            valueColumn.SortOrder = eSortOrder.None;

            // Editing the name column replaces the watch expression, then reloads the whole list.
            nameColumn.AspectPutter = (_rowObject, _newValue) =>
            {
                // A value that is not a string becomes null here, the same value the Delete path
                // passes to clear a watch.
                string strValue = _newValue as string;
                WatchEntry watch = _rowObject as WatchEntry;
                if (watch != null)
                {
                    DebuggerManager.SetWatch(watch, strValue);
                    m_dataGrid.RootObjects = DebuggerManager.GetWatches();
                }
            };

            m_dataGrid.OnCellKeyPressed.DoEveryTime((_rowObject, _key) =>
            {
                // Only Delete is handled; any other key returns false and is left for other
                // handlers.
                if (_key == Key.Delete)
                {
                    WatchEntry watch = _rowObject as WatchEntry;
                    if (watch != null)
                    {
                        // Clear the watch entry
                        if (watch.IsEmptyWatch == false)
                        {
                            DebuggerManager.SetWatch(watch, null);
                            m_dataGrid.RootObjects = DebuggerManager.GetWatches();
                            // True marks the key as handled.
                            return true;
                        }
                    }
                }

                return false;
            });
        }
        #endregion

        #region Destroy
        public override void Destroy()
        {
            // Matches the constructor's subscription; without it the manager's event would keep
            // calling into this view.
            DebuggerManager.OnWatchesUpdated.Remove(WatchesUpdated);
            base.Destroy();
        }
        #endregion

        #region Saving and Loading
        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<Debugger_WatchView>(this, _node);
        }
        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<Debugger_WatchView>(this, _node, _instance);
        }
        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
        #endregion
    }
}
