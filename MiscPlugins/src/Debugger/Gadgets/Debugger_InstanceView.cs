/*
 * Shows the variables of the debugger's current self instance in a data grid and keeps that grid
 * in step with the debugger. The constructor subscribes to instance updates, loads the named
 * layout and then reports layout creation. Callback_LayoutCreated then finds the grid, sets it up
 * for variable rows with the instance context and fills it from DebuggerManager.GetSelfInstance().
 * Each later update replaces the grid's root rows, Reset clears them, and Destroy unsubscribes.
 */
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.MiscPlugins.Debugger.Utils;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets;

internal class Debugger_InstanceView : GUIBase, IGadget, IDebugView
{
    private DataGrid m_dataGrid;
    private ViewTypeMenu m_viewTypeMenu;
    /// <summary>
    /// Instance-typed context handed to the grid setup, so the rows are handled as instance
    /// variables.
    /// </summary>
    private VarContext m_context = new VarContext(VarContext.eType.Instance);

    public Debugger_InstanceView()
    {
        DebuggerManager.OnInstanceUpdated.DoEveryTime(InstanceUpdated);
        // Registered before AddLayout and LayoutCreated, so the grid lookup is in place when
        // creation is reported.
        OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

        AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_InstanceView")), null);

        LayoutCreated();
    }

    public void Reset()
    {
        // Passing null leaves the grid with no rows.
        InstanceUpdated(null);
    }

    private void Callback_LayoutCreated()
    {
        m_dataGrid = FindGadget<DataGrid>("data_grid");
        if (m_dataGrid == null)
        {
            YYDebug.MissingLayout("Debugger_InstanceView", nameof(Callback_LayoutCreated));
            return;
        }

        m_viewTypeMenu = new VariableContextMenu(this);
        DataGridHelper.SetupVarModelGrid(m_dataGrid, m_viewTypeMenu, m_context);
        InstanceUpdated(DebuggerManager.GetSelfInstance());
    }

    /// <summary>
    /// Swaps the whole row set; the grid does not merge old and new variables.
    /// </summary>
    private void InstanceUpdated(List<VarModel> _vars)
    {
        m_dataGrid.RootObjects = _vars;
    }

    public override void Destroy()
    {
        // The manager's event outlives this view, so the handler is removed to stop updates
        // reaching a destroyed grid.
        DebuggerManager.OnInstanceUpdated.Remove(InstanceUpdated);
        base.Destroy();
    }

    public void Load(XmlElement _node)
    {
        LayoutManager.BasicLoad<Debugger_InstanceView>(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
    {
        LayoutManager.BasicAddLayout<Debugger_InstanceView>(this, _node, _instance);
    }

    public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
    {
        return LayoutManager.BasicSave((GUIBase)this, _parentNode, _parentDocument);
    }
}
