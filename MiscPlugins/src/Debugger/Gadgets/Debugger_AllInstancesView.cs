/*
 * Shows every instance the debugger reports as an expandable name/value grid. The constructor
 * subscribes to the debugger's all-instances updates and then builds the view's layout. Once the
 * layout exists, the "data_grid" gadget is found and given the variable columns and a variable
 * context menu, and it is filled with the instance list the debugger currently holds. Later
 * updates replace the grid's root rows, Reset empties it, and Destroy drops the subscription.
 * Load, AddLayout and Save hand the view to the LayoutManager's basic helpers.
 */
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.MiscPlugins.Debugger.Utils;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
    class Debugger_AllInstancesView : GUIBase, IGadget, IDebugView
    {
        DataGrid m_dataGrid = null;
        ViewTypeMenu m_viewTypeMenu = null;
        /// <summary>
        /// The context has the AllInstances kind and is handed to the grid helper, which overwrites
        /// its parent chain before each edit or watch action from this grid.
        /// </summary>
        VarContext m_context = new VarContext(VarContext.eType.AllInstances);

        public Debugger_AllInstancesView()
        {
            // Every later instance-list update from the debugger replaces the grid rows; Destroy
            // removes this handler.
            SolbeTec.GMDebug.DebuggerManager.OnAllInstancesUpdated.DoEveryTime(AllInstancesUpdated);

            // The handler is registered before the layout is added and created, so it is already
            // in place when the grid gadget is looked up.
            OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_AllInstancesView")), null);
            LayoutCreated();
        }

        public void Reset()
        {
            // Passing null as the root list empties the grid.
            AllInstancesUpdated(null);
        }

        void Callback_LayoutCreated()
        {
            m_dataGrid = FindGadget<DataGrid>("data_grid");

            if (m_dataGrid == null)
            {
                YYDebug.MissingLayout("Debugger_AllInstancesView");
                return;
            }

            m_viewTypeMenu = new VariableContextMenu(this);

            DataGridHelper.SetupVarModelGrid(m_dataGrid, m_viewTypeMenu, m_context);

            // Fills the grid straight away from the debugger's current list rather than waiting
            // for the next update.
            AllInstancesUpdated(SolbeTec.GMDebug.DebuggerManager.GetAllInstances());
        }

        void AllInstancesUpdated(List<VarModel> _vars)
        {
            m_dataGrid.RootObjects = _vars;
        }

        public override void Destroy()
        {
            SolbeTec.GMDebug.DebuggerManager.OnAllInstancesUpdated.Remove(AllInstancesUpdated);
            base.Destroy();
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<Debugger_AllInstancesView>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<Debugger_AllInstancesView>(this, _node, _instance);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
    }
}
