/*
 * Presents the profiler output as an expandable tree grid, with a start/stop button, an averages
 * toggle, and filter and view combo boxes. DebuggerManager events drive the view: toggles set the
 * button state, and stats updates store m_stats and redraw. Rebuilt node lists replace the grid's
 * rows, and connection changes grey out the button when not connected. The column getters read
 * m_stats and m_showAverages at draw time, so changing either only needs a grid rebuild. User
 * actions go back through DebuggerManager properties and the toggle event.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Networking;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.DataGrid;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.CorePlugins.ErrorParsing;

namespace SolbeTec.Plugins.CorePlugins.Debugger.Gadgets
{
	class Debugger_ProfileView : GUIBase, IGadget, IDebugView
	{
		#region Gadgets

		Button m_startstop;
		CheckBox m_average;
		DataGrid m_datagrid;
		ComboBox m_filter;
		ComboBox m_view;

		#endregion

		/// <summary>
		/// Latest totals from the manager. This is null before the first update and after Reset,
		/// and then the columns show raw values and Step shows 0.
		/// </summary>
		ProfileStats m_stats;
		/// <summary>
		/// When true, the call and time columns divide by the frame count to give per-frame values.
		/// </summary>
		bool m_showAverages = true;

		/// <summary>
		/// The columns are created once and configured in SetupDataGrid; their getters are closures
		/// over this instance's fields.
		/// </summary>
		readonly DataGridColumn m_nameCol = new("Debugger_DataGrid_Name");
		readonly DataGridColumn m_callCol = new("Debugger_DataGrid_CallCount");
		readonly DataGridColumn m_timeCol = new("Debugger_DataGrid_Time");
		readonly DataGridColumn m_stepCol = new("Debugger_DataGrid_Step");

		#region Construction

		public Debugger_ProfileView()
		{
			DebuggerManager.OnToggleProfiling += ProfilingToggled;
			DebuggerManager.OnProfilingDataRebuilt += DataRebuilt;
			DebuggerManager.OnProfilingDataUpdated += DataUpdated;
			DebuggerManager.OnProfilingFilterChanged += FilterOrViewChanged;
			DebuggerManager.OnConnectionChanged += ConnectionChanged;

			OnLayoutCreated += Callback_LayoutCreated;
			AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_ProfileView")), null);

			LayoutCreated();
		}

		#endregion

		public void Reset()
		{
			// Disconnecting first unpresses and deactivates the start/stop button; then the stats
			// and rows are cleared.
			ConnectionChanged(eConnectionState.Disconnected);

			DataUpdated(null);
			DataRebuilt(null);
			ProfilingToggled(false);
		}

		private void ConnectionChanged(eConnectionState _connection)
		{
			if (m_startstop != null)
			{
				// Any state other than Connected shows profiling as stopped and deactivates the
				// button.
				if (_connection != eConnectionState.Connected)
					ProfilingToggled(false);
				m_startstop.Deactivated = _connection != eConnectionState.Connected;
			}
		}

		#region Callbacks

		void Callback_LayoutCreated()
		{
			m_startstop = FindGadget<Button>("btn_startstop");
			if (m_startstop != null)
			{
				// While the button is pressed, hovering swaps its label to Stop to show what a
				// click does, and leaving restores Running.
				m_startstop.OnEnter += (_, _, _) => { if (m_startstop.Pressed) m_startstop.LocalisedLabel = "Debugger_Profiler_Stop"; };
				m_startstop.OnLeave += (_, _, _) => { if (m_startstop.Pressed) m_startstop.LocalisedLabel = "Debugger_Profiler_Running"; };
				// Pressed after a click requests a start and unpressed requests a stop; both go
				// out through the manager's toggle event.
				m_startstop.OnButtonClick += () => { if (m_startstop.Pressed) Start(); else Stop(); };
			}
			else
			{
				YYDebug.MissingLayout(nameof(Debugger_ProfileView), nameof(Callback_LayoutCreated));
			}

			m_datagrid = FindGadget<DataGrid>("data_grid");
			if (m_datagrid != null)
			{
				SetupDataGrid(m_datagrid);
			}
			else
			{
				YYDebug.MissingLayout(nameof(Debugger_ProfileView), nameof(Callback_LayoutCreated));
			}

			m_average = FindGadget<CheckBox>("checkbox_average");
			if (m_average != null)
			{
				m_average.Checked = m_showAverages;
				m_average.OnUpdated += ShowAverages;
			}
			else
			{
				YYDebug.MissingLayout(nameof(Debugger_ProfileView), nameof(Callback_LayoutCreated));
			}

			m_filter = FindGadget<ComboBox>("combo_filter");
			if (m_filter != null)
			{
				// Help keys prefix each enum name in the same order as the names, e.g. RunVM
				// becomes "Help_eProfileFilterType_RunVM".
				var names = Enum.GetNames(typeof(eProfileFilterType));
				var helpNames = new string[names.Length];

				for (int i = 0; i < helpNames.Length; i++)
					helpNames[i] = "Help_eProfileFilterType_" + names[i];

				m_filter.AddEnumListWithHelp(typeof(eProfileFilterType), helpNames);

				// Selects by casting the enum to int, so list positions must match the enum's
				// values.
				m_filter.SelectionListBox.SelectListItem((int)DebuggerManager.ProfilingFilter);
				m_filter.OnSelectionChange += UserChangeFilter;
			}
			else
			{
				YYDebug.MissingLayout(nameof(Debugger_ProfileView), nameof(Callback_LayoutCreated));
			}

			m_view = FindGadget<ComboBox>("combo_view");
			if (m_view != null)
			{
				var names = Enum.GetNames(typeof(eProfileViewType));
				var helpNames = new string[names.Length];

				for (int i = 0; i < helpNames.Length; i++)
					helpNames[i] = "Help_eProfileViewType_" + names[i];

				m_view.AddEnumListWithHelp(typeof(eProfileViewType), helpNames);

				m_view.SelectionListBox.SelectListItem((int)DebuggerManager.ProfilingView);
				m_view.OnSelectionChange += UserChangeView;
			}
			else
			{
				YYDebug.MissingLayout(nameof(Debugger_ProfileView), nameof(Callback_LayoutCreated));
			}

			// If profiling is already running, the current stats and tree are pulled in now; stats
			// come first so the rebuild can use them.
			if (DebuggerManager.IsProfiling)
			{
				ProfilingToggled(true);
				DataUpdated(DebuggerManager.GetProfileStats());
				DataRebuilt(DebuggerManager.GetProfileData());
			}

			// Applied last, so a disconnected state overrides the pressed button set above.
			ConnectionChanged(DebuggerManager.Connection);
		}

		#endregion

		void SetupDataGrid(DataGrid _grid)
		{
			m_nameCol.SortOrder = eSortOrder.Ascending;
			m_callCol.SortOrder = eSortOrder.Ascending;
			m_timeCol.SortOrder = eSortOrder.Ascending;
			m_stepCol.SortOrder = eSortOrder.Ascending;

			// Names starting with "gml_" go through CommonErrorParsing to get a resource name; the
			// runner text is appended in brackets when it is non-empty.
			m_nameCol.AspectGetter = (_rowObject) =>
			{
				var name = ((ProfileNode)_rowObject).Name;
				if (name.StartsWith("gml_"))
				{
					string runner, objname;
					string resName = CommonErrorParsing.GetResourceInfoFromRunnerName(name, out runner, out objname);
					return $"{resName}{(string.IsNullOrEmpty(runner) ? "" : $" ({runner})")}";
				}

				return name;
			};

			m_callCol.AspectGetter = (_rowObject) =>
			{
				var node = (ProfileNode)_rowObject;
				// Averages divide by frames, e.g. 300 calls over 60 frames shows 5. Missing stats
				// or a zero frame count fall back to the raw total.
				if (m_showAverages && m_stats != null && m_stats.FrameCount != 0)
					return node.CallCount / (float)m_stats.FrameCount;

				return node.CallCount;
			};

			m_timeCol.AspectGetter = (_rowObject) =>
			{
				var node = (ProfileNode)_rowObject;
				if (m_showAverages && m_stats != null && m_stats.FrameCount != 0)
					return node.TimeMilliseconds / (float)m_stats.FrameCount;

				return node.TimeMilliseconds;
			};

			// Percentage of total time: with the RunVM filter and a non-zero step total it divides
			// by the step total, otherwise by a non-zero frame total. It is 0 when there are no
			// stats.
			m_stepCol.AspectGetter = (_rowObject) =>
			{
				var node = (ProfileNode)_rowObject;

				if (m_stats != null)
				{
					// dual-run vm? do -that- instead!
					if (DebuggerManager.ProfilingFilter == eProfileFilterType.RunVM && m_stats.StepTimeTotal != 0)
						return node.TimeMilliseconds / m_stats.StepTimeTotal * 100;
					if (m_stats.FrameTimeTotal != 0)
						return node.TimeMilliseconds / m_stats.FrameTimeTotal * 100;
				}
				return 0f;
			};

			// Formats a boxed float with the column's format string; a null value shows as "NaN".
			Func<string, object, string> _formatString2 = (_format, _value) => { return _value == null ? "NaN" : ((float)_value).ToString(_format); };

			// With averages on, call and time values show at most three decimals, trailing zeros
			// dropped; with averages off, no format is set.
			m_timeCol.AspectToStringFormat = m_showAverages ? "0.###" : null;
			m_callCol.AspectToStringFormat = m_showAverages ? "0.###" : null;
			m_stepCol.AspectToStringFormat = "0.###";

			m_timeCol.AspectToStringConverter = _formatString2;
			m_callCol.AspectToStringConverter = _formatString2;
			m_stepCol.AspectToStringConverter = _formatString2;

			// Tree shape comes from each ProfileNode; a row is expandable only when children is
			// non-null and non-empty.
			_grid.ChildrenGetter = (_rowObject) => ((ProfileNode)_rowObject).children;
			_grid.KeyNameGetter = (_rowObject) => ((ProfileNode)_rowObject).KeyName;
			_grid.CanExpandGetter = (_rowObject) =>
			{
				var node = (ProfileNode)_rowObject;
				return node.children is { Count: > 0 };
			};

			_grid.OnCellDoubleClick += (_args) =>
			{
				// Only double-clicks in the name column act: they toggle expansion and, when the
				// node has a script location, open that source.
				if (_args.ColumnIndex == 0)
				{
					// single toggle expand
					_grid.ToggleExpandRow(_args.RowIndex);

					// jump to
					if (_args.RowObject is ProfileNode node)
					{
						var loc = node.GetScriptLocation();
						if (loc != null)
							DebuggerManager.ViewSource(loc, true);
					}
				}
			};

			_grid.SetColumns(new List<DataGridColumn> { m_nameCol, m_callCol, m_timeCol, m_stepCol });
		}

		#region Filter & View

		void UserChangeFilter(GUIBase _selection)
		{
			// The list index is cast straight to the filter enum, so the combo order must match
			// the enum values.
			DebuggerManager.ProfilingFilter = (eProfileFilterType)m_filter.SelectionListBox.GetListItemIndex(_selection);

			// we should clear the data, but retain index expansion such that we see the filtered data in exactly the right nodes
			if (m_datagrid != null)
				DataRebuilt(DebuggerManager.GetProfileData());
		}

		void UserChangeView(GUIBase _selection)
		{
			// The view type is only stored on the manager; no rebuild happens here.
			DebuggerManager.ProfilingView = (eProfileViewType)m_view.SelectionListBox.GetListItemIndex(_selection);
		}

		void ShowAverages(bool _on)
		{
			// The getters read this flag, so after the formats change, a rebuild redraws every row
			// in the new mode.
			m_showAverages = _on;

			m_timeCol.AspectToStringFormat = _on ? "0.###" : null;
			m_callCol.AspectToStringFormat = m_showAverages ? "0.###" : null;

			if (m_datagrid != null)
				m_datagrid.Rebuild(true);
		}

		#endregion

		void Start()
		{
			// Raises the manager's toggle event through Throw with true; ProfilingToggled is also
			// subscribed, so the button label updates along the same path.
			if (DebuggerManager.OnToggleProfiling != null) DebuggerManager.OnToggleProfiling.Throw(new object[] { true });
		}

		void Stop()
		{
			if (DebuggerManager.OnToggleProfiling != null) DebuggerManager.OnToggleProfiling.Throw(new object[] { false });
		}

		#region Debugger Callbacks

		void FilterOrViewChanged(eProfileFilterType _filter, eProfileViewType _view)
		{
			// we've been forced to change filter (likely by a reconnection)
			m_filter.SelectionListBox.SelectListItem((int)_filter);
			m_view.SelectionListBox.SelectListItem((int)_view);
		}

		void ProfilingToggled(bool _enabled)
		{
			// Calls arriving while no button was found are ignored.
			if (m_startstop == null)
				return;

			m_startstop.Pressed = _enabled;
			m_startstop.LocalisedLabel = _enabled ? "Debugger_Profiler_Running" : "Debugger_Profiler_Start";
		}

		void DataUpdated(ProfileStats _stats)
		{
			// Stats may be null; the getters then fall back to raw totals.
			m_stats = _stats;

			if (m_datagrid != null)
				m_datagrid.Rebuild(true);
		}

		void DataRebuilt(List<ProfileNode> _nodes)
		{
			// Replaces the tree's roots with the manager's latest node list.
			m_datagrid.RootObjects = _nodes;
		}

		#endregion

		#region Destruction

		public override void Destroy()
		{
			// Each handler added in the constructor is removed so the manager no longer calls into
			// this view.
			DebuggerManager.OnToggleProfiling -= ProfilingToggled;
			DebuggerManager.OnProfilingDataRebuilt -= DataRebuilt;
			DebuggerManager.OnProfilingDataUpdated -= DataUpdated;
			DebuggerManager.OnProfilingFilterChanged -= FilterOrViewChanged;
			DebuggerManager.OnConnectionChanged -= ConnectionChanged;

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
