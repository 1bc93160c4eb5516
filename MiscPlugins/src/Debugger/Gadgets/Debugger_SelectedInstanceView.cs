/*
 * Shows the variables of the debugger's selected instance in a data grid and names that instance
 * in the window title. The constructor subscribes to OnSelectedInstanceUpdated and loads the
 * layout. The layout callback finds the grid, sets it up with this view's VarContext and menu, and
 * fills it with the current selection. Each update replaces the grid's rows and passes the object
 * name and instance id as localisation arguments to the window and to a docked item's source
 * window.
 */
using System.Collections.Generic;
using System.Xml;

using SolbeTec.Core.Utils;

using SolbeTec.GMDebug.Debugger;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
    internal class Debugger_SelectedInstanceView : GUIBase, IGadget, IDebugView
    {
        private DataGrid m_dataGrid;
        private VarContext m_context = new VarContext(VarContext.eType.SelectedInstance);
        private ViewTypeMenu m_viewTypeMenu;


        public Debugger_SelectedInstanceView()
        {
            GMDebug.DebuggerManager.OnSelectedInstanceUpdated.DoEveryTime(SelectedInstanceUpdated);
            OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_SelectedInstanceView")), null);

            LayoutCreated();
        }

        public void Reset()
        {
            // Passing null as the variable list resets the grid and the title arguments.
            SelectedInstanceUpdated(null);
            if(m_dataGrid != null)
            {
                // Outside Windows the grid shows the disabled caption; on Windows the caption is
                // cleared.
                m_dataGrid.DisabledCaption = User.TargetManager.Platform != "Windows" ? "Debugger_OnlyAvailableWindows" : null;
            }
        }

        private void Callback_LayoutCreated()
        {
            m_dataGrid = FindGadget<DataGrid>("data_grid", true);
            if(m_dataGrid == null)
            {
                YYDebug.MissingLayout("Debugger_SelectedInstanceView", "Callback_LayoutCreated");
                return;
            }

            m_viewTypeMenu = new VariableContextMenu(this);
            Utils.DataGridHelper.SetupVarModelGrid(m_dataGrid, m_viewTypeMenu, m_context);
            SelectedInstanceUpdated(GMDebug.DebuggerManager.GetSelectedInstance());

            if(User.TargetManager.Platform != "Windows")
            {
                m_dataGrid.DisabledCaption = "Debugger_OnlyAvailableWindows";
            }
        } 

        public override void Destroy()
        {
            GMDebug.DebuggerManager.OnSelectedInstanceUpdated.Remove(SelectedInstanceUpdated);
            base.Destroy();
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<Debugger_SelectedInstanceView>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<Debugger_SelectedInstanceView>(this, _node, _instance, true);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }

        private void SelectedInstanceUpdated(List<VarModel> _vars, string _objectName = null, uint _instanceID = 0)
        {
            m_dataGrid.RootObjects = _vars;

            Window window = GetParentWindow();
            if(window != null)
            {
                // For example, object "obj_a" with id 5 gives ": obj_a (5)". No name gives one
                // empty argument, so the title has no suffix.
                string[] args = string.IsNullOrEmpty(_objectName) ? new string[] { string.Empty } : new[] { string.Format(": {0} ({1})", _objectName, _instanceID) };
                window.LocaliseArgs = args;

                // Update the source window too.
                DockItem item = window as DockItem;
                if((item != null) && (item.SourceWindow != null))
                {
                    item.SourceWindow.LocaliseArgs = args;
                }
            }
        }
    }
}
