/*
 * Drives the profiler panel: a start/stop button, an averages checkbox, filter and view combo
 * boxes, and a tree grid of ProfileNode rows with name, call count, time and step-percentage
 * columns. The constructor subscribes to five DebuggerManager events and builds the layout, and
 * Callback_LayoutCreated wires each gadget, logging any that are absent, then restores state from
 * the manager. Summary stats and the node tree arrive separately: new stats in m_stats only
 * trigger a rebuild so the column getters recompute, while a new node list replaces the rows. User
 * choices are written back to DebuggerManager, and Destroy removes the manager subscriptions.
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
using SolbeTec.Plugins.MiscPlugins.ErrorParsing;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets;

internal class Debugger_ProfileView : GUIBase, IGadget, IDebugView
{
    private Button m_startstop;

    private CheckBox m_average;

    private DataGrid m_datagrid;

    private ComboBox m_filter;

    private ComboBox m_view;

    /// <summary>
    /// Latest frame and time totals, read by the column getters for averages and percentages; null
    /// until stats arrive and again after Reset.
    /// </summary>
    private ProfileStats m_stats;

    /// <summary>
    /// Starts true, so the call and time columns open as per-frame averages.
    /// </summary>
    private bool m_showAverages = true;

    /// <summary>
    /// Column objects are created once and reused, so ShowAverages can change their formats after
    /// the grid is built.
    /// </summary>
    private readonly DataGridColumn m_nameCol = new DataGridColumn("Debugger_DataGrid_Name");

    private readonly DataGridColumn m_callCol = new DataGridColumn("Debugger_DataGrid_CallCount");

    private readonly DataGridColumn m_timeCol = new DataGridColumn("Debugger_DataGrid_Time");

    private readonly DataGridColumn m_stepCol = new DataGridColumn("Debugger_DataGrid_Step");

    public Debugger_ProfileView()
    {
        DebuggerManager.OnToggleProfiling.DoEveryTime(ProfilingToggled);
        DebuggerManager.OnProfilingDataRebuilt.DoEveryTime(DataRebuilt);
        DebuggerManager.OnProfilingDataUpdated.DoEveryTime(DataUpdated);
        DebuggerManager.OnProfilingFilterChanged.DoEveryTime(FilterOrViewChanged);
        DebuggerManager.OnConnectionChanged.DoEveryTime(ConnectionChanged);
        OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

        AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_ProfileView")), null);

        LayoutCreated();
    }

    public void Reset()
    {
        // Disconnected goes first so the button is reset and deactivated; the stats are then
        // dropped before the rows are cleared.
        ConnectionChanged(eConnectionState.Disconnected);
        DataUpdated(null);
        DataRebuilt(null);
        ProfilingToggled(false);
    }

    /// <summary>
    /// Losing the connection switches the button back to not-running; it can be pressed only while
    /// connected.
    /// </summary>
    private void ConnectionChanged(eConnectionState _connection)
    {
        if (m_startstop != null)
        {
            // Any state other than Connected shows profiling as stopped.
            if (_connection != eConnectionState.Connected)
            {
                ProfilingToggled(false);
            }
            m_startstop.Deactivated = _connection != eConnectionState.Connected;
        }
    }

    private void Callback_LayoutCreated()
    {
        m_startstop = FindGadget<Button>("btn_startstop");
        if (m_startstop != null)
        {
            // While profiling, hovering swaps the label to the stop prompt and leaving restores
            // the running label; an unpressed button keeps its label.
            m_startstop.OnEnter.DoEveryTime(delegate
            {
                if (m_startstop.Pressed)
                {
                    m_startstop.LocalisedLabel = "Debugger_Profiler_Stop";
                }
            });
            m_startstop.OnLeave.DoEveryTime(delegate
            {
                if (m_startstop.Pressed)
                {
                    m_startstop.LocalisedLabel = "Debugger_Profiler_Running";
                }
            });
            // Pressed is read at click time: true sends a start request, false a stop request.
            m_startstop.OnButtonClick.DoEveryTime(delegate
            {
                if (m_startstop.Pressed)
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            });
        }
        else
        {
            YYDebug.MissingLayout("Debugger_ProfileView", nameof(Callback_LayoutCreated));
        }

        m_datagrid = FindGadget<DataGrid>("data_grid");
        if (m_datagrid != null)
        {
            SetupDataGrid(m_datagrid);
        }
        else
        {
            YYDebug.MissingLayout("Debugger_ProfileView", nameof(Callback_LayoutCreated));
        }

        m_average = FindGadget<CheckBox>("checkbox_average");
        if (m_average != null)
        {
            m_average.Checked = m_showAverages;
            m_average.OnUpdated.DoEveryTime(ShowAverages);
        }
        else
        {
            YYDebug.MissingLayout("Debugger_ProfileView", nameof(Callback_LayoutCreated));
        }

        m_filter = FindGadget<ComboBox>("combo_filter");
        if (m_filter != null)
        {
            // Help keys are built from the enum names, e.g. a member eCombined gets
            // "Help_eProfileFilterType_eCombined"; UserChangeFilter casts the item index straight
            // back to the enum, so list order has to follow the enum values.
            string[] names = Enum.GetNames(typeof(eProfileFilterType));
            string[] filterHelpKeys = new string[names.Length];
            for (int i = 0; i < filterHelpKeys.Length; i++)
            {
                filterHelpKeys[i] = "Help_eProfileFilterType_" + names[i];
            }
            m_filter.AddEnumListWithHelp(typeof(eProfileFilterType), filterHelpKeys);
            // Preselects the manager's current filter by its integer value.
            m_filter.SelectionListBox.SelectListItem((int)DebuggerManager.ProfilingFilter);
            m_filter.OnSelectionChange.DoEveryTime(UserChangeFilter);
        }
        else
        {
            YYDebug.MissingLayout("Debugger_ProfileView", nameof(Callback_LayoutCreated));
        }

        m_view = FindGadget<ComboBox>("combo_view");
        if (m_view != null)
        {
            // Same scheme as the filter list, applied to the view enum and read back by
            // UserChangeView.
            string[] viewNames = Enum.GetNames(typeof(eProfileViewType));
            string[] viewHelpKeys = new string[viewNames.Length];
            for (int j = 0; j < viewHelpKeys.Length; j++)
            {
                viewHelpKeys[j] = "Help_eProfileViewType_" + viewNames[j];
            }
            m_view.AddEnumListWithHelp(typeof(eProfileViewType), viewHelpKeys);
            m_view.SelectionListBox.SelectListItem((int)DebuggerManager.ProfilingView);
            m_view.OnSelectionChange.DoEveryTime(UserChangeView);
        }
        else
        {
            YYDebug.MissingLayout("Debugger_ProfileView", nameof(Callback_LayoutCreated));
        }

        // If profiling was already running when this panel was built, the button, stats and tree
        // are restored from the manager.
        if (DebuggerManager.IsProfiling)
        {
            ProfilingToggled(_enabled: true);
            DataUpdated(DebuggerManager.GetProfileStats());
            DataRebuilt(DebuggerManager.GetProfileData());
        }
        // Runs last so that, when not connected, it overrides the running state just restored and
        // deactivates the button.
        ConnectionChanged(DebuggerManager.Connection);
    }

    private void SetupDataGrid(DataGrid _grid)
    {
        m_nameCol.SortOrder = eSortOrder.Ascending;
        m_callCol.SortOrder = eSortOrder.Ascending;
        m_timeCol.SortOrder = eSortOrder.Ascending;
        m_stepCol.SortOrder = eSortOrder.Ascending;
        // Names starting "gml_" are split by CommonErrorParsing into a resource name and type,
        // shown as "name (type)" or just the name when no type comes back; other names appear
        // unchanged.
        m_nameCol.AspectGetter = delegate (object _rowObject)
        {
            string name = ((ProfileNode)_rowObject).Name;
            if (!name.StartsWith("gml_"))
            {
                return (object)name;
            }

            string objectype;
            string objectname;
            string resourceInfoFromRunnerName = CommonErrorParsing.GetResourceInfoFromRunnerName(name, out objectype, out objectname);
            return string.Format(string.IsNullOrEmpty(objectype) ? 
                "{0}" :
                "{0} ({1})",
                resourceInfoFromRunnerName, objectype);
        };
        m_callCol.AspectGetter = delegate (object _rowObject)
        {
            ProfileNode profileNode = (ProfileNode)_rowObject;
            // Averages divide by FrameCount, e.g. 120 calls over 60 frames shows 2; with no stats
            // or zero frames the raw total is returned, which also avoids dividing by zero.
            if (m_showAverages && m_stats != null && m_stats.FrameCount != 0)
            {
                return profileNode.CallCount / (float)m_stats.FrameCount;
            }

            return profileNode.CallCount;
        };
        m_timeCol.AspectGetter = delegate (object _rowObject)
        {
            ProfileNode profileNode2 = (ProfileNode)_rowObject;
            if (m_showAverages && m_stats != null && m_stats.FrameCount != 0)
            {
                return profileNode2.TimeMilliseconds / (float)m_stats.FrameCount;
            }

            return profileNode2.TimeMilliseconds;
        };
        // Time as a percentage: under the eCombined filter against StepTimeTotal, otherwise, or
        // when StepTimeTotal is zero, against FrameTimeTotal; 0 when there are no stats or no
        // usable non-zero total.
        m_stepCol.AspectGetter = delegate (object _rowObject)
        {
            ProfileNode profileNode3 = (ProfileNode)_rowObject;
            if (m_stats != null)
            {
                if (DebuggerManager.ProfilingFilter == eProfileFilterType.eCombined && m_stats.StepTimeTotal != 0)
                {
                    return profileNode3.TimeMilliseconds / m_stats.StepTimeTotal * 100f;
                }

                if (m_stats.FrameTimeTotal != 0)
                {
                    return profileNode3.TimeMilliseconds / m_stats.FrameTimeTotal * 100f;
                }
            }
            return 0;
        };
        // Null values print "NaN"; others are converted to float and formatted, so "0.###" keeps
        // up to three decimals (1.23456 prints 1.235) and a null format gives the default float
        // text.
        Func<string, object, string> aspectToStringConverter = (string _format, object _value) => (_value == null) ? "NaN" : Convert.ToSingle(_value).ToString(_format);
        // Formats match m_showAverages at setup, and ShowAverages updates them later; the step
        // column is always a percentage and so always uses three decimals.
        m_timeCol.AspectToStringFormat = (m_showAverages ? "0.###" : null);
        m_callCol.AspectToStringFormat = (m_showAverages ? "0.###" : null);
        m_stepCol.AspectToStringFormat = "0.###";
        m_timeCol.AspectToStringConverter = aspectToStringConverter;
        m_callCol.AspectToStringConverter = aspectToStringConverter;
        m_stepCol.AspectToStringConverter = aspectToStringConverter;
        _grid.ChildrenGetter = delegate (object _rowObject)
        {
            ProfileNode profileNode4 = (ProfileNode)_rowObject;
            return profileNode4.children;
        };
        _grid.KeyNameGetter = delegate (object _rowObject)
        {
            ProfileNode profileNode5 = (ProfileNode)_rowObject;
            return profileNode5.KeyName;
        };
        // Only nodes with at least one child get an expander.
        _grid.CanExpandGetter = delegate (object _rowObject)
        {
            ProfileNode profileNode6 = (ProfileNode)_rowObject;
            return profileNode6.children != null && profileNode6.children.Count > 0;
        };
        // Double-clicking the name column, index 0 given the column order set below, toggles that
        // row and, when the node yields a script location, asks the manager to show its source.
        _grid.OnCellDoubleClick.DoEveryTime(delegate (CellClickEventArgs _args)
        {
            if (_args.ColumnIndex == 0)
            {
                _grid.ToggleExpandRow(_args.RowIndex);
                ProfileNode profileNode7 = _args.RowObject as ProfileNode;
                if (profileNode7 != null)
                {
                    ScriptLocation scriptLocation = profileNode7.GetScriptLocation();
                    if (scriptLocation != null)
                    {
                        DebuggerManager.ViewSource(scriptLocation);
                    }
                }
            }
        });
        _grid.SetColumns(new List<DataGridColumn> { m_nameCol, m_callCol, m_timeCol, m_stepCol });
    }

    private void UserChangeFilter(GUIBase _selection)
    {
        // The filter changes which nodes the manager reports, so the tree is fetched again at
        // once.
        DebuggerManager.ProfilingFilter = (eProfileFilterType)m_filter.SelectionListBox.GetListItemIndex(_selection);
        if (m_datagrid != null)
        {
            DataRebuilt(DebuggerManager.GetProfileData());
        }
    }

    private void UserChangeView(GUIBase _selection)
    {
        // Only the manager's setting changes here; the grid is left as it is.
        DebuggerManager.ProfilingView = (eProfileViewType)m_view.SelectionListBox.GetListItemIndex(_selection);
    }

    /// <summary>
    /// Rebuild makes the grid re-run the aspect getters, which read m_showAverages, and apply the
    /// new formats.
    /// </summary>
    private void ShowAverages(bool _on)
    {
        m_showAverages = _on;
        m_timeCol.AspectToStringFormat = (_on ? "0.###" : null);
        m_callCol.AspectToStringFormat = (m_showAverages ? "0.###" : null);
        if (m_datagrid != null)
        {
            m_datagrid.Rebuild();
        }
    }

    private void Start()
    {
        // This view is itself subscribed to OnToggleProfiling, so throwing the event also updates
        // the button through ProfilingToggled.
        if (DebuggerManager.OnToggleProfiling.HasListeners)
        {
            DebuggerManager.OnToggleProfiling.Throw(true);
        }
    }

    private void Stop()
    {
        if (DebuggerManager.OnToggleProfiling.HasListeners)
        {
            DebuggerManager.OnToggleProfiling.Throw(false);
        }
    }

    /// <summary>
    /// Keeps both combo boxes in line with filter or view changes made through the manager.
    /// </summary>
    private void FilterOrViewChanged(eProfileFilterType _filter, eProfileViewType _view)
    {
        m_filter.SelectionListBox.SelectListItem((int)_filter);
        m_view.SelectionListBox.SelectListItem((int)_view);
    }

    private void ProfilingToggled(bool _enabled)
    {
        // Without the button there is nothing to update.
        if (m_startstop == null)
        {
            return;
        }

        m_startstop.Pressed = _enabled;
        m_startstop.LocalisedLabel = (_enabled ? "Debugger_Profiler_Running" : "Debugger_Profiler_Start");
    }

    private void DataUpdated(ProfileStats _stats)
    {
        // Only the totals change, so a rebuild refreshes averages and percentages without
        // replacing rows.
        m_stats = _stats;
        if (m_datagrid != null)
        {
            m_datagrid.Rebuild();
        }
    }

    private void DataRebuilt(List<ProfileNode> _nodes)
    {
        // Replaces the tree; null leaves it empty.
        m_datagrid.RootObjects = _nodes;
    }

    public override void Destroy()
    {
        // Removes each of the five manager subscriptions made in the constructor.
        DebuggerManager.OnToggleProfiling.Remove(ProfilingToggled);
        DebuggerManager.OnProfilingDataRebuilt.Remove(DataRebuilt);
        DebuggerManager.OnProfilingDataUpdated.Remove(DataUpdated);
        DebuggerManager.OnProfilingFilterChanged.Remove(FilterOrViewChanged);
        DebuggerManager.OnConnectionChanged.Remove(ConnectionChanged);
        base.Destroy();
    }

    public void Load(XmlElement _node)
    {
        // Layout persistence is handed to LayoutManager's generic helpers.
        LayoutManager.BasicLoad<Debugger_ProfileView>(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
    {
        LayoutManager.BasicAddLayout<Debugger_ProfileView>(this, _node, _instance);
    }

    public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
    {
        return LayoutManager.BasicSave((GUIBase)this, _parentNode, _parentDocument);
    }
}
