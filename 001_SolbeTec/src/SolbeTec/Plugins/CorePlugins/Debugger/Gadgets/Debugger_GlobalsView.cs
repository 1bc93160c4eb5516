/*
 * Shows global variables in a DataGrid. The constructor subscribes to
 * DebuggerManager.OnGlobalsUpdated and builds the layout. The layout callback finds "data_grid",
 * attaches a VariableContextMenu, configures the grid with a Globals VarContext, and then loads
 * DebuggerManager.GetGlobals(). Each update replaces the grid's root objects, and Destroy removes
 * the subscription.
 */
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.CorePlugins.Debugger.Utils;

namespace SolbeTec.Plugins.CorePlugins.Debugger.Gadgets
{
    internal class Debugger_GlobalsView : GUIBase, IGadget, IDebugView
    {
        public Debugger_GlobalsView()
        {
            DebuggerManager.OnGlobalsUpdated += GlobalsUpdated;

            OnLayoutCreated += Callback_LayoutCreated;
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID(nameof(Debugger_GlobalsView))));
            LayoutCreated();
        }

        public void Reset()
        {
            // Reset passes null, which becomes the grid's RootObjects.
            GlobalsUpdated(null);
        }

        private DataGrid m_dataGrid;
        /// <summary>
        /// Created with the object, so it already exists when the layout callback hands it to
        /// SetupVarModelGrid.
        /// </summary>
        private VarContext m_context = new VarContext(VarContext.eType.Globals);
        private ViewTypeMenu m_viewTypeMenu;

        #region LayoutCreated

        private void Callback_LayoutCreated()
        {
            m_dataGrid = FindGadget<DataGrid>("data_grid");
            if (m_dataGrid == null)
            {
                YYDebug.MissingLayout(GetType().Name, "Callback_LayoutCreated");
                return;
            }

            m_viewTypeMenu = new VariableContextMenu(this);

            DataGridHelper.SetupVarModelGrid(m_dataGrid, m_viewTypeMenu, m_context);

            GlobalsUpdated(DebuggerManager.GetGlobals());
        }

        #endregion

        private void GlobalsUpdated(List<VarModel> _vars)
        {
            // The whole list replaces the previous roots on each update, so there is no merging
            // with earlier values.
            m_dataGrid.RootObjects = _vars;
        }

        public override void Destroy()
        {
            // Unsubscribing stops the static event from keeping this view alive and calling
            // GlobalsUpdated after it is destroyed.
            DebuggerManager.OnGlobalsUpdated -= GlobalsUpdated;

            base.Destroy();
        }

        /// <summary>
        /// Layout persistence is delegated to LayoutManager's generic helpers, typed to this view.
        /// </summary>
        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<Debugger_GlobalsView>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance = null)
        {
            LayoutManager.BasicAddLayout<Debugger_GlobalsView>(this, _node, _instance);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
    }
}
