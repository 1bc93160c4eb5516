/*
 * Shows the debugger's local variables in a data grid, refreshed whenever DebuggerManager raises
 * its locals-updated event. The constructor subscribes and loads the named layout. The layout
 * callback finds the grid, sets it up for variable models in a locals context and loads the
 * current locals. Destroy removes the subscription before base teardown.
 */
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.CorePlugins.Debugger.Utils;

namespace SolbeTec.Plugins.CorePlugins.Debugger.Gadgets
{
	class Debugger_LocalsView : GUIBase, IGadget, IDebugView
	{
		#region Gadgets

		DataGrid m_dataGrid;
		ViewTypeMenu m_viewTypeMenu;

		#endregion

		/// <summary>
		/// Marks the variables as locals; the context goes to the grid setup together with the
		/// context menu.
		/// </summary>
		VarContext m_context = new(VarContext.eType.Locals);

		#region Construction

		public Debugger_LocalsView()
		{
			DebuggerManager.OnLocalsUpdated += LocalsUpdated;

			OnLayoutCreated += Callback_LayoutCreated;
			AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_LocalsView")), null);

			// The handler is attached before the layout is added, so it can find "data_grid" once
			// the gadgets exist.
			LayoutCreated();
		}

		#endregion

		public void Reset()
		{
			// Null is pushed straight into the grid to clear it, without querying the manager.
			LocalsUpdated(null);
		}

		#region Callbacks

		void Callback_LayoutCreated()
		{
			m_dataGrid = FindGadget<DataGrid>("data_grid");
			if (m_dataGrid == null)
			{
				YYDebug.MissingLayout(nameof(Debugger_LocalsView), nameof(Callback_LayoutCreated));
			}
			else
			{
				m_viewTypeMenu = new VariableContextMenu(this);
				DataGridHelper.SetupVarModelGrid(m_dataGrid, m_viewTypeMenu, m_context);
				LocalsUpdated(DebuggerManager.GetLocals());
			}
		}

		#endregion

		#region Debugger Callbacks

		/// <summary>
		/// Swaps in the new locals list as the grid's roots, replacing any earlier rows.
		/// </summary>
		void LocalsUpdated(List<VarModel> _vars)
		{
			m_dataGrid.RootObjects = _vars;
		}

		#endregion

		#region Destruction

		public override void Destroy()
		{
			DebuggerManager.OnLocalsUpdated -= LocalsUpdated;

			// Ensure we call base at the END of the function - it clears the gadget list
			base.Destroy();
		}

		#endregion

		#region Save/Load

		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout(this, _node, _instance);
		}

		public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
		}

		#endregion
	}
}
