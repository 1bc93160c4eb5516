/*
 * Lists the debugger's render states as name/value pairs in a data grid. The constructor
 * subscribes to render-state updates, loads the named layout and reports layout creation.
 * Callback_LayoutCreated then sets the grid up for plain DataNode rows and fills it from
 * DebuggerManager.GetRenderStates(). Each update turns every RenderStateModel into a flat DataNode
 * of its Name and DisplayValue. Reset clears the rows, and Destroy unsubscribes from the manager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.MiscPlugins.Debugger.Utils;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets;

internal class Debugger_RenderStateView : GUIBase, IGadget, IDebugView
{
    private DataGrid m_dataGrid;

    public Debugger_RenderStateView()
    {
        DebuggerManager.OnRenderStateUpdated.DoEveryTime(RenderStateUpdated);
        // Registered before the layout is added and LayoutCreated is called, so the grid is found
        // during construction.
        OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

        AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_RenderStateView")), null);

        LayoutCreated();
    }

    public void Reset()
    {
        RenderStateUpdated(null);
    }

    private void Callback_LayoutCreated()
    {
        m_dataGrid = FindGadget<DataGrid>("data_grid");
        if (m_dataGrid == null)
        {
            YYDebug.MissingLayout("Debugger_RenderStateView", nameof(Callback_LayoutCreated));
            return;
        }

        DataGridHelper.SetupDataNodeGrid(m_dataGrid);
        RenderStateUpdated(DebuggerManager.GetRenderStates());
    }

    private void RenderStateUpdated(List<RenderStateModel> _renderStates)
    {
        // Updates that arrive while no grid has been found are ignored.
        if (m_dataGrid == null)
        {
            return;
        }

        // Null clears the grid instead of building an empty list.
        if (_renderStates == null)
        {
            m_dataGrid.RootObjects = null;
            return;
        }

        // A new list is built on every update, so the rows are replaced as a whole, not patched.
        m_dataGrid.RootObjects = _renderStates.Select((RenderStateModel _vm) => new DataNode(_vm.Name, _vm.DisplayValue)).ToList();
    }

    public override void Destroy()
    {
        // Stops the manager calling into this view after it is destroyed.
        DebuggerManager.OnRenderStateUpdated.Remove(RenderStateUpdated);
        base.Destroy();
    }

    public void Load(XmlElement _node)
    {
        LayoutManager.BasicLoad<Debugger_RenderStateView>(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
    {
        LayoutManager.BasicAddLayout<Debugger_RenderStateView>(this, _node, _instance);
    }

    public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
    {
        return LayoutManager.BasicSave((GUIBase)this, _parentNode, _parentDocument);
    }
}
