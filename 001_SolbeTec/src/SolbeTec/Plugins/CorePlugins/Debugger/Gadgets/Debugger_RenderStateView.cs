/*
 * Lists the debugger's render states as name/value rows in a data grid. Each update from
 * DebuggerManager is converted into DataNode rows that hold a name and display value, and these
 * replace the grid's contents; null clears them. The constructor subscribes and loads the named
 * layout. The layout callback sets up the grid for DataNode rows and shows the current states.
 * Destroy removes the subscription before base teardown.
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
using SolbeTec.Plugins.CorePlugins.Debugger.Utils;

namespace SolbeTec.Plugins.CorePlugins.Debugger.Gadgets
{
	class Debugger_RenderStateView : GUIBase, IGadget, IDebugView
	{
		#region Gadgets

		DataGrid m_dataGrid;

		#endregion

		#region Construction

		public Debugger_RenderStateView()
		{
			DebuggerManager.OnRenderStateUpdated += RenderStateUpdated;

			OnLayoutCreated += Callback_LayoutCreated;
			AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_RenderStateView")), null);

			LayoutCreated();
		}

		#endregion

		public void Reset()
		{
			RenderStateUpdated(null);
		}

		#region Callbacks

		void Callback_LayoutCreated()
		{
			m_dataGrid = FindGadget<DataGrid>("data_grid");
			if (m_dataGrid == null)
			{
				YYDebug.MissingLayout(nameof(Debugger_RenderStateView), nameof(Callback_LayoutCreated));
			}
			else
			{
				// The grid is set up for DataNode rows, which is why updates are converted instead
				// of being handed over as they are.
				DataGridHelper.SetupDataNodeGrid(m_dataGrid);
				RenderStateUpdated(DebuggerManager.GetRenderStates());
			}
		}

		#endregion

		void RenderStateUpdated(List<RenderStateModel> _renderStates)
		{
			// Updates that arrive when the layout gave no grid are dropped.
			if (m_dataGrid == null)
			{
				return;
			}

			if (_renderStates == null)
			{
				m_dataGrid.RootObjects = null;
			}
			else
			{
				// Each model is copied into a new DataNode, so the grid holds rows built at this
				// update.
				var renderStateDataModel = _renderStates.Select(_vm => new DataNode(_vm.Name, _vm.DisplayValue)).ToList();
				m_dataGrid.RootObjects = renderStateDataModel;
			}
		}

		#region Destruction

		public override void Destroy()
		{
			DebuggerManager.OnRenderStateUpdated -= RenderStateUpdated;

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
