/*
 * Shows the debugger's local variables in a data grid and keeps it current. The constructor
 * subscribes to locals updates, loads the named layout and then reports layout creation.
 * Callback_LayoutCreated finds the grid, sets it up for variable rows with a local-typed context
 * and fills it from DebuggerManager.GetLocals(). Later updates replace the root rows, Reset clears
 * them, and Destroy unsubscribes.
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

internal class Debugger_LocalsView : GUIBase, IGadget, IDebugView
{
    private DataGrid m_dataGrid;
    private ViewTypeMenu m_viewTypeMenu;
    /// <summary>
    /// Local-typed context passed to the grid setup so rows are handled as locals.
    /// </summary>
    private VarContext m_context = new VarContext(VarContext.eType.Local);

    public Debugger_LocalsView()
    {
        DebuggerManager.OnLocalsUpdated.DoEveryTime(LocalsUpdated);
        // Hooked up before the layout is added and LayoutCreated is called, so the grid is found
        // during construction.
        OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

        AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_LocalsView")), null);

        LayoutCreated();
    }

    public void Reset()
    {
        // Null empties the grid.
        LocalsUpdated(null);
    }

    private void Callback_LayoutCreated()
    {
        m_dataGrid = FindGadget<DataGrid>("data_grid");
        if (m_dataGrid == null)
        {
            YYDebug.MissingLayout("Debugger_LocalsView", nameof(Callback_LayoutCreated));
            return;
        }

        m_viewTypeMenu = new VariableContextMenu(this);
        DataGridHelper.SetupVarModelGrid(m_dataGrid, m_viewTypeMenu, m_context);
        // Seeds the grid immediately instead of waiting for the next locals event.
        LocalsUpdated(DebuggerManager.GetLocals());
    }

    private void LocalsUpdated(List<VarModel> _vars)
    {
        m_dataGrid.RootObjects = _vars;
    }

    public override void Destroy()
    {
        // Stops the manager calling into this view once it is destroyed.
        DebuggerManager.OnLocalsUpdated.Remove(LocalsUpdated);
        base.Destroy();
    }

    public void Load(XmlElement _node)
    {
        LayoutManager.BasicLoad<Debugger_LocalsView>(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
    {
        LayoutManager.BasicAddLayout<Debugger_LocalsView>(this, _node, _instance);
    }

    public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
    {
        return LayoutManager.BasicSave((GUIBase)this, _parentNode, _parentDocument);
    }
}
