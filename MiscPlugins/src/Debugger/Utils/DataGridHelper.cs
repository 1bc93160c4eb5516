/*
 * Configures debugger data grids in two ways. The first shows live variable models: column 0 holds
 * the name and column 1 the value. Value display, child lists and expandability all go through the
 * per-variable view type held by a ViewTypeMenu. Edits and right-click menus first write the row's
 * chain of parent variables into the caller's shared VarContext, and then call the DebuggerManager
 * to edit values or add, delete and clear watches. The second way shows a plain DataNode tree with
 * the same two columns and no editing or menu handlers.
 */
using System.Collections;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI.Gadgets.DataGrid;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Utils
{
    static class DataGridHelper
    {
        public static void SetupVarModelGrid(DataGrid _datagrid, ViewTypeMenu _viewTypeMenu, VarContext _context)
        {
            DataGridColumn nameColumn = new DataGridColumn("Debugger_DataGrid_Name");
            DataGridColumn valueColumn = new DataGridColumn("Debugger_DataGrid_Value");
            nameColumn.SortOrder = eSortOrder.Ascending;
            valueColumn.SortOrder = eSortOrder.Ascending;

            nameColumn.AspectGetter = (_rowObject) => ((VarModel)_rowObject).DisplayName;

            // The value text depends on the view type chosen for this row, so switching the view
            // type changes what this column shows after a refresh.
            valueColumn.AspectGetter = (_rowObject) => 
            {
                VarModel model = (VarModel)_rowObject;
                VarModel.eViewType viewType = _viewTypeMenu.GetViewType(model);
                return model.DisplayValue(viewType);
            };
            // For string variables this returns true and sets the out name to the variable's
            // display name; every other kind returns false.
            valueColumn.TextViewGetter = (object _rowObject, ref string _name) => 
            {
                VarModel model = (VarModel)_rowObject;
                if (model.VarType == eVariableKind.String)
                {
                    _name = model.DisplayName;
                    return true;
                }

                return false;
            };

            // Column indexes follow the SetColumns order at the end of this method, so 0 is the
            // name column and 1 is the value column.
            _datagrid.OnCellEditStarting.DoEveryTime((_args) =>
            {
                VarModel model = (VarModel)_args.RowObject;
                if (_args.ColumnIndex == 1)
                {
                    if (!model.IsEditable())
                    {
                        _args.Cancel = true;
                        return;
                    }
                }
                else if (_args.ColumnIndex == 0)
                {
                    // Only watch entries can have their name edited, because that name is the
                    // watch expression.
                    if (!(model is WatchEntry))
                        _args.Cancel = true;
                }
            });

            valueColumn.AspectPutter = (_rowObject, _newValue) =>
            {
                VarModel model = (VarModel)_rowObject;
                string input = _newValue as string;

                // The parent chain has to be in the context before EditValue runs, because the
                // context is shared and still holds the row that was last acted on.
                SetContext(_datagrid, model, _viewTypeMenu, _context);
                // After a successful edit the stored view type is dropped, so the row shows as
                // real again.
                if (DebuggerManager.EditValue(model, input, _context))
                    _viewTypeMenu.ResetViewType(model);
            };

            // The children depend on the view type. For example, the same numeric variable may
            // expand differently when viewed as a list than when viewed as a map.
            _datagrid.ChildrenGetter = (_rowObject) =>
            {
                VarModel model = (VarModel)_rowObject;
                VarModel.eViewType viewType = _viewTypeMenu.GetViewType(model);
                return model.GetChildren(viewType);
            };

            _datagrid.KeyNameGetter = (_rowObject) => ((VarModel)_rowObject).FullName;
            _datagrid.CanExpandGetter = (_rowObject) => 
            {
                VarModel model = (VarModel)_rowObject;
                VarModel.eViewType viewType = _viewTypeMenu.GetViewType(model);
                return model.HasChildren(viewType);
            };

            _datagrid.OnCellClick.DoEveryTime((_args) =>
            {
                if (_args.MouseButtons.HasFlag(eMouseButtons.Left))
                {
                    WatchEntry watch = _args.RowObject as WatchEntry;
                    // Left-clicking the name cell of the empty watch row opens an editor at once
                    // so a new expression can be typed.
                    if (watch != null && watch.IsEmptyWatch && _args.ColumnIndex == 0)
                    {
                        _datagrid.EditCell(_args.ColumnIndex, _args.RowIndex, true);
                    }
                }
                else if (_args.MouseButtons.HasFlag(eMouseButtons.Right))
                {
                    VarModel model = (VarModel)_args.RowObject;
                    WatchEntry watch = model as WatchEntry;
                    // The empty watch placeholder has no value to act on, so it gets no menu.
                    if (watch != null && watch.IsEmptyWatch)
                        return;

                    SetContext(_datagrid, model, _viewTypeMenu, _context);

                    // Add Watch is offered only for watchable rows that are not already watches
                    // and that pass DebuggerManager.AddWatch called with false. The watch itself
                    // is added by the AddWatch helper below, which passes true.
                    bool bCanAddWatch = !(model is WatchEntry) && model.IsWatchable() && DebuggerManager.AddWatch(model, _context, false);
                    _viewTypeMenu.ShowMenu(model, bCanAddWatch, (_result) =>
                    {
                        if (_result == "view_type")
                        {
                            // Refreshing the row re-runs the value, children and expand getters
                            // with the newly chosen view type.
                            _datagrid.RefreshObject(model);
                        }
                        else if (_result == "delete_watch")
                        {
                            // Deleting sets the watch to null and then reloads the root rows from
                            // the debugger's watch list, so this grid is assumed to show the
                            // watches.
                            if (watch != null)
                            {
                                DebuggerManager.SetWatch(watch, null);
                                _datagrid.RootObjects = DebuggerManager.GetWatches();
                            }
                        }
                        else if (_result == "clear_watches")
                        {
                            if (watch != null)
                            {
                                DebuggerManager.ClearWatches();
                                _datagrid.RootObjects = DebuggerManager.GetWatches();
                            }
                        }
                        else if (_result == "add_watch")
                        {
                            AddWatch(_datagrid, model, _viewTypeMenu, _context);
                        }
                    });
                }
            });

            // The columns are applied only after all the getters and handlers above are set.
            _datagrid.SetColumns(new List<DataGridColumn>() { nameColumn, valueColumn });
        }

        /// <summary>
        /// Builds the parent chain from the grid's parent rows, skipping any that are not VarModels
        /// and recording each one's current view type. The chain replaces the context's
        /// ParentObjects in place, so each call overwrites the last.
        /// </summary>
        static void SetContext(DataGrid _datagrid, VarModel _varModel, ViewTypeMenu _viewTypeMenu, VarContext _context)
        {
            IList parents = _datagrid.GetParents(_varModel);
            List<VarContext.ParentInfo> parentInfo = new List<VarContext.ParentInfo>();
            foreach (object parent in parents)
            {
                VarModel parentModel = parent as VarModel;
                if (parentModel != null)
                    parentInfo.Add(new VarContext.ParentInfo(parentModel, _viewTypeMenu.GetViewType(parentModel)));
            }

            _context.ParentObjects = parentInfo;
        }

        /// <summary>
        /// Only when the watch is actually added are listeners told. Watch lists get the fresh list
        /// first, and OnViewWatches is raised after it; each event fires only if it has listeners.
        /// </summary>
        static void AddWatch(DataGrid _datagrid, VarModel _varModel, ViewTypeMenu _viewTypeMenu, VarContext _context)
        {
            SetContext(_datagrid, _varModel, _viewTypeMenu, _context);
            if (DebuggerManager.AddWatch(_varModel, _context, true))
            {
                if (DebuggerManager.OnWatchesUpdated.HasListeners)
                    DebuggerManager.OnWatchesUpdated.Throw(DebuggerManager.GetWatches());

                if (DebuggerManager.OnViewWatches.HasListeners)
                    DebuggerManager.OnViewWatches.Throw();
            }
        }

        /// <summary>
        /// This grid is display only: no edit, click or putter handlers are installed.
        /// </summary>
        public static void SetupDataNodeGrid(DataGrid _datagrid)
        {
            DataGridColumn nameColumn = new DataGridColumn("Debugger_DataGrid_Name");
            DataGridColumn valueColumn = new DataGridColumn("Debugger_DataGrid_Value");
            nameColumn.SortOrder = eSortOrder.Ascending;
            valueColumn.SortOrder = eSortOrder.Ascending;

            nameColumn.AspectGetter = (_rowObject) => ((DataNode)_rowObject).Name;
            valueColumn.AspectGetter = (_rowObject) => ((DataNode)_rowObject).Value;

            _datagrid.ChildrenGetter = (_rowObject) => ((DataNode)_rowObject).Children;
            _datagrid.KeyNameGetter = (_rowObject) => ((DataNode)_rowObject).Name;
            // A node can be expanded only when its Children list is not null and has at least one
            // entry.
            _datagrid.CanExpandGetter = (_rowObject) => 
            {
                DataNode node = (DataNode)_rowObject;
                return node.Children != null && node.Children.Count > 0;
            };

            _datagrid.SetColumns(new List<DataGridColumn>() { nameColumn, valueColumn });
        }
    }
}
