/*
 * Shows the debugger's global variables in a data grid and refreshes it whenever the debugger
 * manager reports new globals. The constructor subscribes to those updates and builds the layout.
 * Once the "data_grid" gadget is found, the grid is set up with a variable context menu and the
 * global context, then loaded with the manager's current globals. Reset hands the grid null, and
 * Destroy unsubscribes from updates.
 */
using System.Collections.Generic;
using System.Xml;
using SolbeTec.GMDebug;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;

using SolbeTec.Plugins.CorePlugins.Debugger;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
	using Debugger = SolbeTec.GMDebug.Debugger;

	class Debugger_GlobalsView : GUIBase, IGadget, IDebugView
	{
		private DataGrid m_dataGrid;
		private ViewTypeMenu m_viewTypeMenu;
		/// <summary>
		/// A variable context of the Global type, handed to the grid setup in
		/// Callback_LayoutCreated.
		/// </summary>
		private Debugger.VarContext m_context = new Debugger.VarContext(Debugger.VarContext.eType.Global);

		public Debugger_GlobalsView()
		{
			DebuggerManager.OnGlobalsUpdated.DoEveryTime(GlobalsUpdated);
			OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

			AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_GlobalsView")), null);
			LayoutCreated();
		}

		public void Reset()
		{
			GlobalsUpdated(null);
		}

		private void Callback_LayoutCreated()
		{
			m_dataGrid = FindGadget<DataGrid>("data_grid");
			if (m_dataGrid == null)
			{
				YYDebug.MissingLayout("Debugger_GlobalsView", "Callback_LayoutCreated");
				return;
			}

			m_viewTypeMenu = new VariableContextMenu(this);

			// The grid is set up with the menu and context before the first data is assigned just
			// below.
			Utils.DataGridHelper.SetupVarModelGrid(m_dataGrid, m_viewTypeMenu, m_context);

			GlobalsUpdated(DebuggerManager.GetGlobals());
		}

		private void GlobalsUpdated(List<Debugger.VarModel> _vars)
		{
			// Replaces the grid's entire root list on each update; Reset passes null here.
			m_dataGrid.RootObjects = _vars;
		}

		public override void Destroy()
		{
			// Unsubscribes so the manager stops calling into this view once it is destroyed.
			DebuggerManager.OnGlobalsUpdated.Remove(GlobalsUpdated);

			base.Destroy();
		}

		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad<Debugger_GlobalsView>(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout<Debugger_GlobalsView>(this, _node, _instance);
		}

		public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			return LayoutManager.BasicSave((GUIBase)this, _parentNode, _parentDocument);
		}
	}
}
