/*
 * Builds and runs a debugger workspace: one desktop tab with an embedded panel for the source
 * view, plus docked or floating windows for locals, watches, instances, call stack, graphics and
 * profiling views. On start-up it snapshots every desktop and its dock states. It then either
 * opens a default arrangement or rebuilds one from an XML layout in the user cache, which is
 * written again when the tab closes. CloseDebugger reapplies the snapshot and closes any desktop
 * added since. The module relays DebuggerManager events and registers continue, restart and step
 * hotkeys that fire DebuggerManager events only while a game is connected. m_activeViews holds at
 * most one open view per kind, and the static m_openDebugger lets only one instance own the tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CorePlugins.Attributes;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Networking;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.Plugins.MiscPlugins.Debugger
{
   /// <summary>
   /// Debugger module
   /// </summary>
   [global::CorePlugins.Attributes.Module("Debugger Module", "")]
   internal class DebuggerModule : IProvideIDE, IDisposable, IShortcutContext
   {
      /// <summary>
      /// Holds one entry per view kind that is currently open. The value is the view itself for
      /// embedded views (EmbedView) or its wrapper Window for docked and floating views
      /// (FloatingOrDockedView). Each entry is removed by an OnDestroyed handler, so destroying the
      /// GUI is how an entry leaves. Dictionary.Add throws on a duplicate key, so every path that
      /// may recreate a kind destroys the existing one first.
      /// </summary>
      private readonly IDictionary<eDebuggerView, GUIBase> m_activeViews = new Dictionary<eDebuggerView, GUIBase>();

      /// <summary>
      /// Maps each view kind to the GUI type created for it through Activator.CreateInstance, which
      /// needs a public parameterless constructor. A kind absent from this table makes EmbedView
      /// and FloatingOrDockedView break into the debugger and return null. OpenDefaultViews opens
      /// all 14 kinds listed here.
      /// </summary>
      private static IDictionary<eDebuggerView, Type> m_debuggerClasses = new Dictionary<eDebuggerView, Type>
      {
         { eDebuggerView.Source, typeof(Debugger_SourceView) },
         { eDebuggerView.Locals, typeof(Debugger_LocalsView) },
         { eDebuggerView.Watch, typeof(Debugger_WatchView) },
         { eDebuggerView.Globals, typeof(Debugger_GlobalsView) },
         { eDebuggerView.Instance, typeof(Debugger_InstanceView) },
         { eDebuggerView.AllInstances, typeof(Debugger_AllInstancesView) },
         { eDebuggerView.SelectedInstance, typeof(Debugger_SelectedInstanceView) },
         { eDebuggerView.ResourceView, typeof(Debugger_ResourceView) },
         { eDebuggerView.Callstack, typeof(Debugger_CallStackView) },
         { eDebuggerView.SurfacesAndTextures, typeof(Debugger_SurfacesView) },
         { eDebuggerView.Graph, typeof(Debugger_GraphView) },
         { eDebuggerView.Profiler, typeof(Debugger_ProfileView) },
         { eDebuggerView.Buffers, typeof(Debugger_BufferView) },
         { eDebuggerView.RenderState, typeof(Debugger_RenderStateView) }
      };

      /// <summary>
      /// Style applied to the wrapper Window of docked and floating views; embedded views get no
      /// style. Its keys have to match m_debuggerClasses, because FloatingOrDockedView gives up
      /// when either lookup fails.
      /// </summary>
      private static IDictionary<eDebuggerView, string> m_viewStylenames = new Dictionary<eDebuggerView, string>
      {
         { eDebuggerView.Source, "debugger_window_source_view" },
         { eDebuggerView.Locals, "debugger_window_locals_view" },
         { eDebuggerView.Watch, "debugger_window_watch_view" },
         { eDebuggerView.Globals, "debugger_window_globals_view" },
         { eDebuggerView.Instance, "debugger_window_instance_view" },
         { eDebuggerView.AllInstances, "debugger_window_all_instances_view" },
         { eDebuggerView.SelectedInstance, "debugger_window_selected_instance_view" },
         { eDebuggerView.ResourceView, "debugger_window_resource_view" },
         { eDebuggerView.Callstack, "debugger_window_callstack_view" },
         { eDebuggerView.SurfacesAndTextures, "debugger_window_surfaces_view" },
         { eDebuggerView.Graph, "debugger_window_graph_view" },
         { eDebuggerView.Profiler, "debugger_window_profile_view" },
         { eDebuggerView.Buffers, "debugger_window_buffers_view" },
         { eDebuggerView.RenderState, "debugger_window_renderstate_view" }
      };

      /// <summary>
      /// The currently open debugger tab
      /// </summary>
      private static TabItem m_openDebugger;

      /// <summary>
      /// Static and overwritten by each Initialise, so Package returns the package of the instance
      /// initialised most recently, including one that deactivated itself at once.
      /// </summary>
      internal static ModulePackage Ide;

      /// <summary>
      /// Tab created by OpenDebugger. In the saved-layout path it is assigned only inside the
      /// post-layout callback of LoadDebuggerLayout, not while Initialise is still running.
      /// </summary>
      private TabItem m_tab;

      /// <summary>
      /// The "main_panel" gadget inside the tab; EmbedView adds embedded views as its children.
      /// </summary>
      private GUIBase m_panel;

      /// <summary>
      /// True when the saved layout file existed at start-up; this chooses between default views
      /// and LoadDebuggerLayout. ResetWindowLayout recomputes it after deleting the file.
      /// </summary>
      private bool m_hasLayout = false;

      /// <summary>
      /// Last location passed through OnViewSource. ResetWindowLayout raises it again so a rebuilt
      /// source view can show it. RemoveDebugLine keeps the object but sets its Line to -1, and
      /// ResetDebugger drops it.
      /// </summary>
      private ScriptLocation m_sourceLocation;

      /// <summary>
      /// Snapshot taken by SaveDesktops before the debugger adds desktops or changes docks.
      /// RestoreDesktops reapplies it, and CloseMyDesktops closes any desktop whose id is not in
      /// it.
      /// </summary>
      private DesktopBackup[] m_desktopBackups;

      /// <summary>
      /// Guard so SaveDebuggerLayout writes only once per instance, even if OnTabClosing fires more
      /// than once.
      /// </summary>
      private bool m_bLayoutSaved = false;

      /// <summary>
      /// At most one code-error window is kept; a new error closes the previous window, and its
      /// OnDestroyed handler clears this field.
      /// </summary>
      private Window m_codeErrorWindow = null;

      /// <summary>
      /// Same one-at-a-time rule for the version-error warning dialog.
      /// </summary>
      private MessageDialog m_messageDialog = null;

      /// <summary>
      /// Shortcuts that were actually registered by AddShortcuts; CloseDebugger unregisters them
      /// and sets the field to null.
      /// </summary>
      private Shortcut[] m_shortcuts;

      /// <summary>
      /// Set by Dispose and checked by CloseDebugger and by both asynchronous callbacks in
      /// LoadDebuggerLayout, so a module disposed while a read is pending does not build UI.
      /// </summary>
      private bool disposed;

      /// <summary>
      /// Gets the module package.
      /// </summary>
      /// <value>
      /// The module package.
      /// </value>
      public ModulePackage Package { get { return Ide; } }

      /// <summary>
      /// Initialise the module
      /// </summary>
      /// <param name="_ide">module package</param>
      public void Initialise(ModulePackage _ide)
      {
         // Set before the early-return branch as well, so an instance that deactivates itself
         // still reports a package.
         Ide = _ide;

         // Only open debugger the first time
         if (!IDE.IsProjectLoadingComplete || m_openDebugger != null)
         {
            // Don't load on project open
            _ide.WindowManager.SetFocus(m_openDebugger);
            // Reached while the project is still loading or when another instance already owns the
            // debugger tab. That tab gets focus, and this instance deactivates without creating
            // views, handlers or shortcuts.
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(DebuggerModule), this);
            return;
         }

         // Check the file exists
         String _path = RalvoVel.Combine("${user_cache_directory}", "debug_layout.xml");
         // wait() blocks until the asynchronous existence check finishes; any result other than
         // FileError.OK counts as no layout.
         m_hasLayout = FileSystem.FileExists(_path).wait() == FileError.OK;

         // Re-arms the save guard so closing this new tab writes the layout again.
         m_bLayoutSaved = false;
      
         // Registers the menu bar whose entries call OpenOrFocus and ResetWindowLayout.
         AddGlobalMenuBar();

         // Has to run before OpenDebugger or LoadDebuggerLayout. The snapshot must describe
         // desktops and docks as they were before the debugger, because CloseMyDesktops tells the
         // debugger's own desktops apart by their ids being absent from it.
         SaveDesktops();
         if (!m_hasLayout)
         {
            // Without a saved layout the tab and its main_panel are built right away;
            // OpenDefaultViews relies on m_panel being set here.
            OpenDebugger(-1);
            OpenDefaultViews();
         }
         else
         {
            // Reads the file asynchronously, and its callback opens the tab only on a later
            // post-layout pass, so this call returns before m_tab is assigned.
            LoadDebuggerLayout();
         }

         // Paired with StopTracking in Dispose.
         Debugger_GraphView.BeginTracking();
      
         _ide.WindowManager.SetFocus(m_tab);

         // Sends the current realtime setting to listeners once at start, the same way
         // PrefsChanged does whenever the preference changes later; Throw is only called when
         // someone is listening.
         bool isRealtimeMode = PreferencesManager.Get<bool>("machine.General Settings.Debugging.RealtimeDebugging");
         if (DebuggerManager.OnToggleRealtimeUpdates.HasListeners)
            DebuggerManager.OnToggleRealtimeUpdates.Throw(isRealtimeMode);

         // Copies the preference once here; PrefsChanged keeps it in sync afterwards.
         DebuggerManager.USSpelling = PreferencesManager.Get<bool>("cloud.Languages.GML.ukusfunctions");

         // Every handler added here is removed in Dispose(true), but only when this instance still
         // owns m_openDebugger.
         PreferencesManager.OnChange.DoEveryTime(PrefsChanged);
         DebuggerManager.OnToggleRealtimeUpdates.DoEveryTime(RealtimeToggled);
         DebuggerManager.OnViewSource.DoEveryTime(ViewSource);
         DebuggerManager.OnContinue.DoEveryTime(RemoveDebugLine);
         DebuggerManager.OnConnectionChanged.DoEveryTime(ConnectionChanged);
         DebuggerManager.OnGameHitBreakpoint.DoEveryTime(BringToForeground);
         DebuggerManager.OnCodeError.DoEveryTime(OnCodeError);
         DebuggerManager.OnVersionError.DoEveryTime(OnVersionError);
         DebuggerManager.OnViewWatches.DoEveryTime(OnViewWatches);

         // Registered last; the array holds only the shortcuts whose hotkeys were found.
         m_shortcuts = AddShortcuts();
      }

      private void OnViewWatches()
      {
         // Focuses the watch view if one is open; otherwise it opens a new floating one.
         OpenOrFocus(eDebuggerView.Watch);
      }

      private void OnVersionError()
      {
         // Closes any earlier dialog first, so only the newest version warning stays on screen.
         if (m_messageDialog != null)
         {
            m_messageDialog.Close(eWindowCloseReason.Cancel);
         }
         m_messageDialog = MessageDialog.ShowWarning("Debugger_VersionError_Title", "Debugger_VersionError");
         if (m_messageDialog != null)
         {
            // The handler compares against the current field, so a late destroy of an older dialog
            // does not clear the reference to a newer one.
            m_messageDialog.OnDestroyed.DoEveryTime((GUIBase _g) =>
            {
               if (_g == m_messageDialog)
               {
                  m_messageDialog = null;
               }
            });
         }
      }

      private void OnCodeError(string _errorMsg)
      {
         // Written to the console first, so the message is kept even when the dialog layout cannot
         // be built.
         StudioConsole.WriteLine(_errorMsg);

         // The previous error window is closed and forgotten before a new one replaces it.
         if (m_codeErrorWindow != null)
         {
            m_codeErrorWindow.Close(eWindowCloseReason.Cancel);
            m_codeErrorWindow = null;
         }

         // The first gadget of the layout has to be a Window; otherwise only the console line is
         // produced.
         IList<IGadget> layout = Ide.WindowManager.CreateLayout("Debugger_CodeErrorDialog");
         if (layout != null && layout.Count > 0)
         {
            Window win = layout[0] as Window;
            if (win != null)
            {
               // Both lookups search recursively; the text box is a MultiLineTextBox used through
               // its TextBox base.
               TextBox error_message = win.FindGadget<MultiLineTextBox>("text_box", true);
               Button button_close = win.FindGadget<Button>("button_close", true);

               error_message.ReadOnly = true;
               error_message.Text = _errorMsg;

               button_close.OnButtonClick.DoEveryTime(delegate
               {
                  win.Close(eWindowCloseReason.Cancel);
               });

               // The window opens on whichever desktop holds the debugger tab, not necessarily the
               // active one.
               Ide.WindowManager.AddWindow(win, false, false, Ide.WindowManager.FindContainingDesktop(m_tab));
               Ide.WindowManager.SetFocus(win);

               m_codeErrorWindow = win;
               // Same pattern as the version dialog: the field is cleared only if it still refers
               // to this window.
               m_codeErrorWindow.OnDestroyed.DoEveryTime((GUIBase _g) =>
               {
                  if (_g == m_codeErrorWindow) m_codeErrorWindow = null;
               });
            }
         }
      }

      /// <summary>
      /// Static so other code can close the debugger without an instance. It does nothing when
      /// there is no tab, when the tab is destroyed, or when it is no longer in a tab control.
      /// Closing fires OnTabClosing (layout save) and OnDestroyed (stop program and session) from
      /// OpenDebugger.
      /// </summary>
      internal static void Close()
      {
         if (m_openDebugger == null || m_openDebugger.Destroyed || m_openDebugger.TabControlGadget == null) return;
         m_openDebugger.TabControlGadget.CloseTab(m_openDebugger);
      }

      private void BringToForeground()
      {
         // Called on OnGameHitBreakpoint, so the desktop holding the debugger comes to the front
         // when execution pauses.
         DesktopManager.BringToFront(Ide.WindowManager.FindContainingDesktop(m_tab));
      }

      [PluginFunction("__close_debugger", "close_debugger", "Close the debugger", "function")]
      public void CloseDebugger()
      {
         if (!disposed)
         {
            // The tab is closed before the views are destroyed; SaveDebuggerLayout, hooked to
            // OnTabClosing, reads m_activeViews, which shrinks as each view is destroyed.
            Close();

            if (m_activeViews != null && m_activeViews.Count > 0)
            {
               // ToList takes a snapshot because each Destroy fires an OnDestroyed handler that
               // removes the entry; enumerating the live dictionary would throw on modification.
               foreach (KeyValuePair<eDebuggerView, GUIBase> view in m_activeViews.ToList())
               {
                  if (!view.Value.Destroyed)
                  {
                     view.Value.Destroy();
                  }
               }
            }

            // Dock states and desktop info are reapplied first, then desktops added since start-up
            // are closed.
            RestoreDesktops();
            CloseMyDesktops();

            // Setting the field to null makes a second CloseDebugger skip unregistering, because
            // RemoveShortcuts returns on null.
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;

            PluginManager.ResourceEditorManager.DeactivateModule(typeof(DebuggerModule), this);
         }
      }

      [PluginFunction("__reset_debugger", "reset_debugger", "Reset the debugger", "function")]
      public void ResetDebugger()
      {
         // Activates the tab and forgets the source location, then calls Reset on every
         // IDebugView. The search covers the tab panel (embedded views) and each active view
         // (docked and floating windows that live outside the tab).
         m_tab.ActivateTab();
         m_sourceLocation = null;

         List<GUIBase> panels = new List<GUIBase>();
         m_tab.TabPanel.FindGadgets(typeof(IDebugView), panels, true, true, true);
         foreach (GUIBase childView in m_activeViews.Values)
         {
            childView.FindGadgets(typeof(IDebugView), panels, true, true, true);
         }

         foreach (GUIBase panel in panels)
         {
            // Panels are gathered by type, but the cast is still checked before use.
            IDebugView view = panel as IDebugView;
            if (view != null)
            {
               view.Reset();
            }
         }

         // Any open code-error window belongs to the old session and is closed.
         if (m_codeErrorWindow != null)
         {
            m_codeErrorWindow.Close(eWindowCloseReason.Cancel);
            m_codeErrorWindow = null;
         }
      }

      private void SaveDesktops()
      {
         // Records every desktop in depth order: its id, the state of its left, bottom and right
         // docks, and a DesktopInfo for its size and position.
         int create_count = DesktopManager.DesktopDepthOrder.Count;
         m_desktopBackups = new DesktopBackup[create_count];
         for (int i = 0; i < create_count; i++)
         {
            DesktopBackup backup = new DesktopBackup();
            backup.id = DesktopManager.DesktopDepthOrder[i];
            // A desktop without a dock of that kind stores the enum default, which RestoreDesktops
            // later treats like any state other than Collapsed or Hidden.
            backup.leftdock = Ide.WindowManager.GetDock(eDockContainerType.eLeft, backup.id, Guid.Empty)?.DockState ?? default;
            backup.bottomdock = Ide.WindowManager.GetDock(eDockContainerType.eBottom, backup.id, Guid.Empty)?.DockState ?? default;
            backup.rightdock = Ide.WindowManager.GetDock(eDockContainerType.eRight, backup.id, Guid.Empty)?.DockState ?? default;
            backup.info = new DesktopInfo(DesktopManager.Get(backup.id), backup.id, "Desktop");
            m_desktopBackups[i] = backup;
         }
      }

      /// <summary>
      /// Reapplies each snapshot entry. The desktop info is applied only if the desktop still
      /// exists, and desktops without a left dock are skipped. Each dock then goes back to its
      /// state: Collapsed becomes Collapse(true), Hidden becomes Hide(), and any other value
      /// becomes Expand(). A left dock being present is taken to mean that the bottom and right
      /// docks exist too.
      /// </summary>
      private void RestoreDesktops()
      {
         foreach (DesktopBackup backup in m_desktopBackups)
         {
            // Fetched before the Exists check but only used once the check passes.
            Desktop desktop = DesktopManager.Get(backup.id);
            if (DesktopManager.Exists(backup.id))
            {
               backup.info.ApplyDesktopInfo(desktop);
            }
            // a desktop without the window manager's docks (no chrome) has no dock states to restore
            if (Ide.WindowManager.GetDock(eDockContainerType.eLeft, backup.id, Guid.Empty) == null)
               continue;

            IDockContainer leftdock = Ide.WindowManager.GetDock(eDockContainerType.eLeft, backup.id, Guid.Empty);
            if (backup.leftdock == eDockState.Collapsed)
            {
               leftdock.Collapse(true);
            }
            else if (backup.leftdock == eDockState.Hidden)
            {
               leftdock.Hide();
            }
            else
            {
               leftdock.Expand();
            }
            IDockContainer bottomdock = Ide.WindowManager.GetDock(eDockContainerType.eBottom, backup.id, Guid.Empty);
            if (backup.bottomdock == eDockState.Collapsed)
            {
               bottomdock.Collapse(true);
            }
            else if (backup.bottomdock == eDockState.Hidden)
            {
               bottomdock.Hide();
            }
            else
            {
               bottomdock.Expand();
            }
            IDockContainer rightdock = Ide.WindowManager.GetDock(eDockContainerType.eRight, backup.id, Guid.Empty);
            if (backup.rightdock == eDockState.Collapsed)
            {
               rightdock.Collapse(true);
            }
            else if (backup.rightdock == eDockState.Hidden)
            {
               rightdock.Hide();
            }
            else
            {
               rightdock.Expand();
            }
         }
      }

      /// <summary>
      /// Closes every desktop that exists now but was not in the snapshot, for example ones
      /// LoadDebuggerLayout added. With snapshot ids [1, 2] and current ids [1, 2, 5], only 5 is
      /// closed. ToList materialises the difference first, because Close changes DesktopDepthOrder
      /// and a lazy Except over it would enumerate a list that is being modified.
      /// </summary>
      private void CloseMyDesktops()
      {
         if (m_desktopBackups == null)
         {
            return;
         }

         IEnumerable<int> result = DesktopManager.DesktopDepthOrder.Except(m_desktopBackups.Select(_d => _d.id)).ToList();
         foreach (int item in result)
         {
            DesktopManager.Close(item);
         }
      }

      /// <summary>
      /// Open the debugger
      /// </summary>
      /// <param name="_desktopId"></param>
      private void OpenDebugger(int _desktopId)
      {
         // The tab is excluded from general layout serialisation because this module saves its own
         // layout file, and its title cannot be edited.
         m_tab = Ide.WindowManager.OpenLocalisedDesktopTab("Debugger_TabTitle", false, _desktopId);
         m_tab.IgnoreLayoutSerialization = true;
         m_tab.AllowEditTitle = false;

         // From here on, Initialise in any other instance sees a debugger already open, and
         // Dispose compares against this value to decide ownership.
         m_openDebugger = m_tab;

         // When the "Debugger" layout is absent, the tab stays empty and none of the panel lookup
         // or close handlers below are attached.
         IList<IGadget> layout = Ide.WindowManager.CreateLayout("Debugger");
         if (layout == null)
         {
            YYDebug.MissingLayout("Debugger");
            return;
         }

         foreach (GUIBase i in layout)
         {
            m_tab.AddChildGadget(i, true);
         }

         // Embedded views are parented here by EmbedView.
         m_panel = m_tab.TabPanel.FindGadget("main_panel");
         // Saves the layout while the tab and its views still exist.
         m_tab.OnTabClosing.DoEveryTime(SaveDebuggerLayout);
         // When the tab is destroyed outside IDE shutdown, a running program is stopped first and
         // then the debug session ends; during shutdown both steps are skipped.
         m_tab.OnDestroyed.DoEveryTime((_) =>
         {
            if (!IDE.Exiting)
            {
               if (IDE.Debugging)
               {
                  Command.execute("stop_program", new object[] { });
               }

               DebuggerManager.StopSession(false);
            }
         });
      }

      /// <summary>
      /// Save the 'debugger' window layout for reuse
      /// </summary>
      private void SaveDebuggerLayout()
      {
         // Only the first call per instance writes; later calls return at once.
         if (m_bLayoutSaved)
         {
            return;
         }
         m_bLayoutSaved = true;

         // Save the window layout
         XmlDocument layout = new XmlDocument();
         // File shape: a root Debugger element with a TabId attribute. It holds one Desktop
         // element per desktop with LeftDock, BottomDock and RightDock attributes, then Embedded
         // and Floating elements each carrying a View attribute, with Floating also holding a
         // Window child. LoadDebuggerLayout reads back these exact names.
         XmlElement root_node = layout.CreateElement("Debugger");
         layout.AppendChild(root_node);
         // Stored as the id of the desktop that holds the debugger tab, written in decimal so the
         // loader can parse it back to an int.
         root_node.SetAttribute("TabId", Ide.WindowManager.FindContainingDesktop(m_tab).ToString());

         // Save each desktop
         foreach (int desktop_id in DesktopManager.DesktopDepthOrder)
         {
            // Every desktop in depth order is written, including ones the debugger did not create.
            DesktopInfo desktop_info = new DesktopInfo(DesktopManager.Get(desktop_id), desktop_id, "Desktop");
            XmlElement desktop_node = desktop_info.SaveLayout(layout, root_node);

            IDockContainer leftdock = Ide.WindowManager.GetDock(eDockContainerType.eLeft, desktop_id, Guid.Empty);
            IDockContainer bottomdock = Ide.WindowManager.GetDock(eDockContainerType.eBottom, desktop_id, Guid.Empty);
            IDockContainer rightdock = Ide.WindowManager.GetDock(eDockContainerType.eRight, desktop_id, Guid.Empty);
            // The active tab id of each side dock, so loading can reactivate the same tabs.
            desktop_node.SetAttribute("LeftDock", leftdock.GetActiveTabID());
            desktop_node.SetAttribute("BottomDock", bottomdock.GetActiveTabID());
            desktop_node.SetAttribute("RightDock", rightdock.GetActiveTabID());
         }

         // Save each window
         foreach (KeyValuePair<eDebuggerView, GUIBase> pair in m_activeViews)
         {
            eDebuggerView viewType = pair.Key;
            GUIBase view = pair.Value;
            // A view counts as floating or docked when it is a Window or has a parent window.
            // Otherwise it is written as Embedded, which is the case for views inside the tab's
            // main panel.
            Window win = view as Window;
            if (win == null)
            {
               win = view.GetParentWindow();
            }

            if (win == null)
            {
               XmlElement embedded = layout.CreateElement("Embedded");
               root_node.AppendChild(embedded);
               embedded.SetAttribute("View", viewType.ToString());
            }
            else
            {
               XmlElement floating = layout.CreateElement("Floating");
               root_node.AppendChild(floating);
               floating.SetAttribute("View", viewType.ToString());
               // WindowInfo captures bounds and docking details (dock type, desktop, tab, list
               // index, proportion) that LoadDebuggerLayout replays.
               WindowInfo win_info = new WindowInfo(win, "Window");
               win_info.SaveLayout(layout, floating);
            }
         }

         // Save it
         string path = RalvoVel.Combine("${user_cache_directory}", "debug_layout.xml");

         // Writing is asynchronous: the existence callback creates the folder when the check
         // returns anything other than OK, then writes the XML, blocking on each step inside the
         // callback.
         string folder = RalvoVel.GetDirectoryName(path);
         FileSystem.DirectoryExists(folder, (_result, _meh) =>
         {
            if ((FileError)_result != FileError.OK)
               FileSystem.CreateDirectory(folder).wait();
            FileSystem.WriteXML(path, layout, null, null).wait();
         });
      }

      /// <summary>
      /// Load the 'debugger' window layout if present
      /// </summary>
      private void LoadDebuggerLayout()
      {
         // Reads the file asynchronously. The callback first restores desktops, then defers the
         // rest to the next WindowManager post-layout event. In that pass it opens the tab,
         // recreates embedded views, docks or floats windows, sets cell proportions, reorders dock
         // tabs and reactivates the saved dock tabs, in that order.
         FileSystem.ReadXML(RalvoVel.Combine("${user_cache_directory}", "debug_layout.xml"), (_result, _data) =>
         {
            XmlDocument layout = _result as XmlDocument;
            // A read that does not yield an XmlDocument ends the callback without restoring
            // anything.
            if (layout == null)
            {
               return;
            }

            // The module may have been disposed while the file was being read.
            if (disposed)
            {
               return;
            }

            // Check it's the right file
            XmlNode root_node = layout.SelectSingleNode("Debugger");

            // A missing TabId attribute leaves -1. A present but unparsable value such as "abc"
            // gives 0, because int.TryParse writes 0 when it fails.
            XmlAttribute tab_id_attribute = root_node.Attributes["TabId"];
            int debuggerTab = -1;
            if (tab_id_attribute != null)
            {
               int.TryParse(tab_id_attribute.Value, out debuggerTab);
            }

            XmlNodeList desktops = root_node.SelectNodes("Desktop");
            if (desktops != null)
            {
               // Keyed by the saved desktop id; if two nodes share an id, the later one wins.
               IDictionary<int, DesktopInfo> restoredDesktops = new Dictionary<int, DesktopInfo>();
               foreach (XmlNode node in desktops)
               {
                  DesktopInfo info = new DesktopInfo("Desktop");
                  info.LoadLayout(node);
                  restoredDesktops[info.id] = info;
               }

               // Saved desktops that no longer exist are recreated at the saved size, clamped to
               // at least 1×1, and titled with the expanded project name. The boolean argument is
               // true for every desktop except the one that held the debugger tab. AddDesktop
               // returns the id actually used.
               IList<int> availableDesktops = new List<int>(DesktopManager.DesktopDepthOrder);
               foreach (KeyValuePair<int, DesktopInfo> item in restoredDesktops)
               {
                  DesktopInfo info = item.Value;
                  int id = info.id;
                  if (!availableDesktops.Contains(info.id))
                  {
                     id = Ide.WindowManager.AddDesktop(0, 0, Math.Max(1, (int)info.width), Math.Max(1, (int)info.height), MacroExpansion.Expand("${project_name}"), id != debuggerTab, WindowState.Normal);
                  }

                  // The lookup uses the id returned by AddDesktop. If saved ids are {1, 3}, only 1
                  // exists and the new desktop gets id 2, then "missing desktop 2" is logged and
                  // no saved info is applied to it. If it gets id 3, the info saved for 3 is
                  // applied.
                  if (!restoredDesktops.ContainsKey(id))
                  {
                     Log.WriteLine(eLog.Default, "Debugger missing desktop " + id);
                     continue;
                  }

                  info = restoredDesktops[id];
                  Desktop desktop = DesktopManager.Get(id);
                  info.ApplyDesktopInfo(desktop);
               }
            }

            // Runs once, on the next post-layout event; the disposed check is repeated because the
            // module may have been disposed in between.
            WindowManager.OnPostLayout.DoOnce(delegate
            {
               if (disposed)
               {
                  return;
               }

               // The saved TabId is kept for remapping. If that desktop does not exist now, the
               // tab opens on the first desktop in depth order. For example, TabId 4 with current
               // ids [1, 2] opens on 1, and the Desktop node saved with id 4 is later applied to
               // desktop 1.
               int desktop_base_index = debuggerTab;
               if (!DesktopManager.DesktopDepthOrder.Contains(debuggerTab))
               {
                  debuggerTab = DesktopManager.DesktopDepthOrder[0];
               }
               OpenDebugger(debuggerTab);

               XmlNodeList embedded = root_node.SelectNodes("Embedded");
               XmlNodeList floating = root_node.SelectNodes("Floating");
               // Each Embedded node with a View attribute that parses as a view kind replaces any
               // open view of that kind and is embedded without focus. Enum.TryParse is
               // case-sensitive here and also accepts numeric strings.
               if (embedded != null)
               {
                  foreach (XmlNode node in embedded)
                  {
                     XmlAttributeCollection attrs = node.Attributes;
                     if (attrs != null)
                     {
                        XmlAttribute typeAtr = attrs["View"];
                        eDebuggerView view;
                        if (typeAtr != null && !string.IsNullOrEmpty(typeAtr.Value) && Enum.TryParse(typeAtr.Value, out view))
                        {
                           GUIBase existing;
                           if (m_activeViews.TryGetValue(view, out existing))
                           {
                              existing.Destroy();
                           }

                           EmbedView(view, false);
                        }
                     }
                  }
               }

               if (floating != null)
               {
                  // Saved window info is collected per view kind first. A view kind listed twice
                  // among Floating nodes makes Add throw.
                  IDictionary<eDebuggerView, WindowInfo> restoredWindows = new Dictionary<eDebuggerView, WindowInfo>();
                  foreach (XmlNode node in floating)
                  {
                     XmlAttributeCollection attrs = node.Attributes;
                     if (attrs != null)
                     {
                        XmlAttribute typeAtr = attrs["View"];
                        eDebuggerView view;
                        if (typeAtr != null && !string.IsNullOrEmpty(typeAtr.Value) && Enum.TryParse(typeAtr.Value, out view))
                        {
                           GUIBase existing;
                           if (m_activeViews.TryGetValue(view, out existing))
                           {
                              existing.Destroy();
                           }

                           WindowInfo window = new WindowInfo("Window");
                           window.LoadLayout(node.SelectSingleNode("Window"));
                           restoredWindows.Add(view, window);
                        }
                     }
                  }

                  // Restore the proportions of the docks later. Because we're about to rebuild the dock
                  // completely from the specified file, we don't know how long a cell is supposed to be
                  // until we've done that, and also we won't know which docks these windows actually belong
                  // to until the rebuild is done.
                  IOrderedEnumerable<KeyValuePair<eDebuggerView, WindowInfo>> winsWithOrder = restoredWindows.OrderBy(_p => _p.Value.dock_list_index);
                  var proportions = new Dictionary<Window, float>();
                  var windowInformation = new Dictionary<Window, WindowInfo>();
                  foreach ( KeyValuePair<eDebuggerView, WindowInfo> pair in winsWithOrder )
                  {
                     eDebuggerView view = pair.Key;
                     WindowInfo winfo = pair.Value;
   
                     // Created with no dock and neither floated nor focused, so the window is only
                     // wrapped and registered; placement happens below using the saved bounds.
                     Window window = FloatingOrDockedView(view, null, -1, false, false);
                     window.Top = winfo.top;
                     window.Bottom = winfo.bottom;
                     window.Left = winfo.left;
                     window.Right = winfo.right;
                     window.Width = winfo.width;
                     window.Height = winfo.height;

                     if (winfo.dock_type != eDockContainerType.eNone)
                     {
                        // Docked windows get a layout update, then their dock is looked up by
                        // type, desktop and floating-dock id (Guid.Empty for the fixed side
                        // docks). A floating dock is created when it no longer exists and saved
                        // details are available.
                        window.UpdateLayout( false, false );
                        Guid guid = (winfo.floatingDockInfo != null) ? winfo.floatingDockInfo.id : Guid.Empty;
                        IDockContainer dock = Ide.WindowManager.GetDock(winfo.dock_type, winfo.desktop, guid);
                        if (dock == null && winfo.floatingDockInfo != null)
                        {
                           dock = Ide.WindowManager.CreateFloatingDock(winfo.floatingDockInfo, winfo.desktop);
                        }

                        if (dock != null)
                        {
                           // The dock tab is reused by id or recreated from the saved name and
                           // localisation data, and the window is inserted at its saved list
                           // index.
                           int index = dock.FindDockTab(winfo.dock_tab_id);
                           if (index == -1)
                           {
                              index = dock.CreateTab(winfo.dock_tab_name, winfo.dock_tab_localise_name, winfo.dock_tab_localise_args, winfo.dock_tab_id);
                           }
                           dock.DockGadget(window, index, true, winfo.dock_list_index, false);

                           // Only positive proportions are recorded; zero means none was saved,
                           // and the dock keeps its own sizing.
                           if (winfo.dock_proportion > 0.0f)
                           {
                              // Now we don't need to resize later when we know which dock this window went to
                              proportions.Add(window, winfo.dock_proportion);
                           }
                        }
                     }
                     else
                     {
                        // Windows without a dock type become free floating windows on their saved
                        // desktop.
                        Ide.WindowManager.AddWindow(window, false, false, winfo.desktop);
                     }

                     // Kept for the tab-order pass further down.
                     windowInformation[window] = winfo;
                  }

                  // Now loop through the windows we created and set correct proportions
                  var dockProportions = new List<ProportionInfo>();

                  // Some docks may have many docked windows spanning a cell, so loop
                  // the proportions we set from before with this grouping, then we
                  // can set them the least amount of times
                  foreach ( KeyValuePair<Window, float> pair in proportions )
                  {
                     int tab;
                     int index;
                     int dockArea;
                     IDockContainer dock = Ide.WindowManager.FindContainingDock(pair.Key, out tab, out index, out dockArea);
                     if ( dock != null )
                     {
                        // Groups by dock and tab. The first time a pair is seen, all current cell
                        // proportions of that tab are copied, and restored windows then overwrite
                        // their own cells. With current cells {0: 0.5, 1: 0.25, 2: 0.25} and a
                        // restored window at index 0 with 0.6, the tab is set to {0: 0.6, 1: 0.25,
                        // 2: 0.25} in a single call.
                        ProportionInfo info = dockProportions.Find( (ProportionInfo _x) => { return (_x.dock == dock && _x.Tab == tab); } );
                        if (info == null)
                        {
                           info = new ProportionInfo();
                           info.Tab = tab;
                           info.dock = dock;
                           info.Proportions = new Dictionary<int, float>();
                           for (int p = 0; p < dock.GetDockedCount(tab); p ++)
                           {
                              info.Proportions[p] = dock.GetCellProportion(tab, p);
                           }
                           dockProportions.Add(info);
                        }

                        info.Proportions[index] = pair.Value;
                     }
                  }

                  // Proportions are saved normalised. i.e. all proportions sum to 1.0
                  foreach (ProportionInfo info in dockProportions)
                  {
                     // One SetCellProportions call per dock tab, after every window has been
                     // docked.
                     info.dock.SetCellProportions(info.Tab, info.Proportions);
                  }

                  // Now that we're positioned correctly, make sure we're docked to the correct dock tab
                  foreach ( KeyValuePair<Window, WindowInfo> data in windowInformation )
                  {
                     if ( data.Value.dock_type != eDockContainerType.eNone )
                     {
                        Guid guid = (data.Value.floatingDockInfo != null) ? data.Value.floatingDockInfo.id : Guid.Empty;
                        // The dock is found again the same way as when the window was docked
                        // above.
                        IDockContainer dock = Ide.WindowManager.GetDock(data.Value.dock_type, data.Value.desktop, guid);
                        if ( dock != null )
                        {
                           int tab = dock.FindDockTab( data.Value.dock_tab_id );
                           if (tab != data.Value.dock_tab_index)
                           {
                              // If the order we dock here, is somehow different, make sure the tabs are in the correct order too.
                              // This is likely to happen if plugins are added that specify to dock to the same tab, yet in a
                              // position that goes inbetween two or more of the plugins we specify here!
                              dock.MoveTab(tab, data.Value.dock_tab_index);
                           }
                        }
                     }
                  }
               }

               // Desktop nodes are parsed again to reactivate each side dock's saved active tab.
               // This runs last so the tabs created while docking exist. The node saved for the
               // debugger's desktop is mapped onto the desktop actually used, and a tab id not
               // found (-1) leaves that dock's active tab unchanged.
               if (desktops != null)
               {
                  foreach (XmlNode node in desktops)
                  {
                     DesktopInfo info = new DesktopInfo("Desktop");
                     info.LoadLayout(node);
                     if (info.id == desktop_base_index)
                     {
                        info.id = debuggerTab;
                     }

                     IDockContainer leftdock = Ide.WindowManager.GetDock(eDockContainerType.eLeft, info.id, Guid.Empty);
                     IDockContainer bottomdock = Ide.WindowManager.GetDock(eDockContainerType.eBottom, info.id, Guid.Empty);
                     IDockContainer rightdock = Ide.WindowManager.GetDock(eDockContainerType.eRight, info.id, Guid.Empty);
                     XmlAttributeCollection attrs = node.Attributes;
                     if (attrs != null)
                     {
                        XmlAttribute dockAttr = attrs["LeftDock"];
                        if (dockAttr != null)
                        {
                           int tabIndex = leftdock.FindDockTab(dockAttr.Value);
                           if (tabIndex != -1)
                           {
                              leftdock.ActivateTab(tabIndex);
                           }
                        }

                        dockAttr = attrs["BottomDock"];
                        if (dockAttr != null)
                        {
                           int tabIndex = bottomdock.FindDockTab(dockAttr.Value);
                           if (tabIndex != -1)
                           {
                              bottomdock.ActivateTab(tabIndex);
                           }
                        }
                        
                        dockAttr = attrs["RightDock"];
                        if (dockAttr != null)
                        {
                           int tabIndex = rightdock.FindDockTab(dockAttr.Value);
                           if (tabIndex != -1)
                           {
                              rightdock.ActivateTab(tabIndex);
                           }
                        }
                     }
                  }
               }
            });
         }, null);
      }

      private void ConnectionChanged(eConnectionState _connection)
      {
         // Any state other than Connected clears the current line, because the game is no longer
         // paused at it.
         if (_connection != eConnectionState.Connected)
         {
            RemoveDebugLine();
         }
      }

      private void RemoveDebugLine()
      {
         if (m_sourceLocation != null)
         {
            // The script reference is kept and only the line is set to -1.
            m_sourceLocation.Line = -1;
         }
      }

      private void ViewSource(ScriptLocation _scriptLocation)
      {
         // Stored so ResetWindowLayout can raise it again after rebuilding the views.
         m_sourceLocation = _scriptLocation;
         m_tab.ActivateTab();
      }

      private void OpenDefaultViews()
      {
         // The source view goes into the tab's main panel; all other kinds are docked into named
         // dock tabs.
         EmbedView(eDebuggerView.Source);

         IDockContainer leftdock = Ide.WindowManager.GetDock(eDockContainerType.eLeft);
         IDockContainer bottomdock = Ide.WindowManager.GetDock(eDockContainerType.eBottom);
         IDockContainer rightdock = Ide.WindowManager.GetDock(eDockContainerType.eRight);

         // Each dock tab is looked up by id and created only if absent, so running this again, as
         // ResetWindowLayout does, does not add duplicate tabs.
         int vars_tab = bottomdock.FindDockTab("debugger_variables");
         if (vars_tab == -1)
         {
            vars_tab = bottomdock.CreateTab("Debugger_Dock_Variables", "debugger_variables");
         }

         int instances_tab = bottomdock.FindDockTab("debugger_instances");
         if (instances_tab == -1)
         {
            instances_tab = bottomdock.CreateTab("Debugger_Dock_Instance", "debugger_instances");
         }

         int misc_tab = bottomdock.FindDockTab("debugger_misc");
         if (misc_tab == -1)
         {
            misc_tab = bottomdock.CreateTab("Debugger_Dock_Misc", "debugger_misc");
         }

         int graphics_tab = bottomdock.FindDockTab("debugger_graphics");
         if (graphics_tab == -1)
         {
            graphics_tab = bottomdock.CreateTab("Debugger_Dock_Graphics", "debugger_graphics");
         }

         int debugger_tab = leftdock.FindDockTab("debugger_resources");
         if (debugger_tab == -1)
         {
            debugger_tab = leftdock.CreateTab("Debugger_Dock_Debugger", "debugger_resources");
         }

         // Each dock tab gets its group of views: variables, instances, the left resources tab,
         // graphics and misc.
         FloatingOrDockedView(eDebuggerView.Locals, bottomdock, vars_tab);
         FloatingOrDockedView(eDebuggerView.Globals, bottomdock, vars_tab);
         FloatingOrDockedView(eDebuggerView.Watch, bottomdock, vars_tab);

         FloatingOrDockedView(eDebuggerView.Instance, bottomdock, instances_tab);
         FloatingOrDockedView(eDebuggerView.AllInstances, bottomdock, instances_tab);
         FloatingOrDockedView(eDebuggerView.SelectedInstance, bottomdock, instances_tab);

         FloatingOrDockedView(eDebuggerView.Graph, leftdock, debugger_tab);
         FloatingOrDockedView(eDebuggerView.ResourceView, leftdock, debugger_tab);
         FloatingOrDockedView(eDebuggerView.Callstack, leftdock, debugger_tab);

         FloatingOrDockedView(eDebuggerView.RenderState, bottomdock, graphics_tab);
         FloatingOrDockedView(eDebuggerView.SurfacesAndTextures, bottomdock, graphics_tab);

         FloatingOrDockedView(eDebuggerView.Profiler, bottomdock, misc_tab);
         FloatingOrDockedView(eDebuggerView.Buffers, bottomdock, misc_tab);

         // Keys are cell indices within each tab, matching the number of views docked into it
         // above: three for variables, instances and the left tab, and two for misc and graphics.
         bottomdock.SetCellProportions(vars_tab, new Dictionary<int, float>{ { 0, 1.0f }, { 1, 1.0f }, { 2, 1.0f } });
         bottomdock.SetCellProportions(instances_tab, new Dictionary<int, float>{ { 0, 1.0f }, { 1, 1.0f }, { 2, 1.0f } });
         bottomdock.SetCellProportions(misc_tab, new Dictionary<int, float>{ { 0, 1.0f }, { 1, 1.0f } });
         bottomdock.SetCellProportions(graphics_tab, new Dictionary<int, float>{ { 0, 1.0f }, { 1, 1.0f } });
         leftdock.SetCellProportions(debugger_tab, new Dictionary<int, float>{ { 0, 0.5f }, { 1, 2.0f }, { 2, 0.5f } });

         // These two tabs are shown first in their docks.
         bottomdock.ActivateTab(vars_tab);
         leftdock.ActivateTab(debugger_tab);
      }

      private void AddGlobalMenuBar()
      {
         // The first gadget of the layout has to be a MenuBar; otherwise the problem is reported
         // and no menu is registered.
         IList<IGadget> layout = Ide.WindowManager.CreateLayout("Debugger_MenuBar");
         if (layout == null || layout.Count == 0)
         {
            YYDebug.MissingLayout("Debugger_MenuBar");
            return;
         }

         MenuBar menuBar = layout[0] as MenuBar;
         if (menuBar == null)
         {
            YYDebug.MissingLayout("Debugger_MenuBar");
            return;
         }

         // Registered before wiring entries. Each entry found by name opens or focuses its view,
         // and an entry the layout lacks is skipped without a message.
         Ide.WindowManager.RegisterMenuBar(menuBar);

         MenuEntry entry = menuBar.RetrieveMenuEntry("resource");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate 
            {
               OpenOrFocus(eDebuggerView.ResourceView);
            });
         }

         entry = menuBar.RetrieveMenuEntry("source");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate 
            {
               OpenOrFocus(eDebuggerView.Source);
            });
         }

         entry = menuBar.RetrieveMenuEntry("callstack");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate 
            {
               OpenOrFocus(eDebuggerView.Callstack);
            });
         }

         entry = menuBar.RetrieveMenuEntry("locals");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate 
            {
               OpenOrFocus(eDebuggerView.Locals);
            });
         }

         entry = menuBar.RetrieveMenuEntry("globals");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.Globals);
            });
         }

         entry = menuBar.RetrieveMenuEntry("instance");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.Instance);
            });
         }

         entry = menuBar.RetrieveMenuEntry("watch");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.Watch);
            });
         }

         entry = menuBar.RetrieveMenuEntry("allinstances");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.AllInstances);
            });
         }

         entry = menuBar.RetrieveMenuEntry("selectedinstance");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.SelectedInstance);
            });
         }

         entry = menuBar.RetrieveMenuEntry("surfaces");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.SurfacesAndTextures);
            });
         }

         entry = menuBar.RetrieveMenuEntry("renderstate");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.RenderState);
            });
         }

         entry = menuBar.RetrieveMenuEntry("buffers");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.Buffers);
            });
         }

         entry = menuBar.RetrieveMenuEntry("graph");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.Graph);
            });
         }

         entry = menuBar.RetrieveMenuEntry("profiler");
         if (entry != null)
         {
            entry.OnButtonClick.DoEveryTime(delegate
            {
               OpenOrFocus(eDebuggerView.Profiler);
            });
         }

         entry = menuBar.RetrieveMenuEntry("resetlayout");
         if (entry != null)
         {
            // "resetlayout" is the only entry that does not open a view.
            entry.OnButtonClick.DoEveryTime(ResetWindowLayout);
         }
      }

      private void ResetWindowLayout()
      {
         // Deletes the saved file (blocking), so the next start falls back to defaults unless the
         // layout is saved again on close. m_hasLayout is recomputed from the real file state.
         string path = RalvoVel.Combine("${user_cache_directory}", "debug_layout.xml");
         FileSystem.DeleteFile(path).wait();
         m_hasLayout = FileSystem.FileExists(path).wait() == FileError.OK;

         // Iterates a snapshot and looks each kind up again, because destroying one view can
         // remove entries through its OnDestroyed handler before the loop reaches them.
         foreach (KeyValuePair<eDebuggerView, GUIBase> pair in m_activeViews.ToList())
         {
            GUIBase window = null;
            if (m_activeViews.TryGetValue(pair.Key, out window))
            {
               window.Destroy();
            }
         }

         // Rebuilds the full default arrangement, then raises the last viewed source location
         // again so the new source view can show it.
         OpenDefaultViews();
         if (m_sourceLocation != null && DebuggerManager.OnViewSource.HasListeners)
         {
            DebuggerManager.OnViewSource.Throw(m_sourceLocation);
         }
      }

      private void OpenOrFocus(eDebuggerView _resourceView)
      {
         GUIBase view;
         // An open view of that kind only gets focus. Otherwise a new floating window is created,
         // so a view closed from a dock comes back floating rather than in its dock.
         if (m_activeViews.TryGetValue(_resourceView, out view))
         {
            Ide.WindowManager.SetFocus(view);
         }
         else
         {
            FloatingOrDockedView(_resourceView, null, -1, true, true);
         }
      }

      private GUIBase EmbedView(eDebuggerView _view, bool _focus = true)
      {
         Type type;
         // Unknown kinds break into the debugger and return null.
         if (!m_debuggerClasses.TryGetValue(_view, out type))
         {
            YYDebug.BreakDebugger();
            return null;
         }

         // The view is created and parented to the tab's main panel. Callers destroy any existing
         // view of the same kind first, since m_activeViews holds one per kind.
         GUIBase window = (GUIBase)Activator.CreateInstance(type);
         m_panel.AddChildGadget(window);

         if (_focus)
         {
            Ide.WindowManager.SetFocus(m_tab);
         }

         m_activeViews.Add(_view, window);
         // The handler removes the entry by kind, so destroying the view is enough to let that
         // kind be opened again.
         window.OnDestroyed.DoEveryTime((GUIBase g) =>
         {
            m_activeViews.Remove(_view);
         });
         return window;
      }

      private Window FloatingOrDockedView(eDebuggerView _view, IDockContainer _dock, int _tabIndex, bool _floating = false, bool _focus = true)
      {
         // The wrapper gets maximise, minimise and resize buttons and is owned by the window
         // manager.
         Window wrapper = new Window(eWindowFlags.MaximizeButton | eWindowFlags.MinimizeButton | eWindowFlags.ResizeButton);
         Ide.WindowManager.SetOwner(wrapper);

         Type type;
         // Both tables must know the kind; if either lookup fails the debugger breaks and null is
         // returned.
         if (!m_debuggerClasses.TryGetValue(_view, out type))
         {
            YYDebug.BreakDebugger();
            return null;
         }

         string stylename;
         if (!m_viewStylenames.TryGetValue(_view, out stylename))
         {
            YYDebug.BreakDebugger();
            return null;
         }
         wrapper.StyleName = stylename;

         GUIBase window = (GUIBase)Activator.CreateInstance(type);
         wrapper.AddChildGadget(window, true);

         // Floating adds the wrapper as a window and can focus it; otherwise it is docked into the
         // given tab at list index -1. With neither a floating flag nor a dock, the wrapper is
         // left unplaced for LoadDebuggerLayout to position.
         if (_floating)
         {
            Ide.WindowManager.AddWindow(wrapper, false, false);
            if (_focus)
            {
               Ide.WindowManager.SetFocus(wrapper);
            }
         }
         else if (_dock != null)
         {
            _dock.DockGadget(wrapper, _tabIndex, true, -1, _focus);
         }

         // The wrapper, not the inner view, is registered, which lets SaveDebuggerLayout treat it
         // as a window.
         m_activeViews.Add(_view, wrapper);
         wrapper.OnDestroyed.DoEveryTime((GUIBase g) =>
         {
            m_activeViews.Remove(_view);
         });
         return wrapper;
      }

      /// <summary>
      /// Preferences changed
      /// </summary>
      /// <param name="_changed"></param>
      private static void PrefsChanged(List<string> _changed)
      {
         // Static and driven only by the changed-key list. The realtime flag is sent to listeners
         // again only when its key is among the changes, and the spelling flag is refreshed only
         // when its key changed.
         if (_changed.Any(_c => _c == "machine.General Settings.Debugging.RealtimeDebugging"))
         {
            bool isRealtimeMode = PreferencesManager.Get<bool>("machine.General Settings.Debugging.RealtimeDebugging");
            if (DebuggerManager.OnToggleRealtimeUpdates.HasListeners)
               DebuggerManager.OnToggleRealtimeUpdates.Throw(isRealtimeMode);
         }

         if (_changed.Any(_c => _c == "cloud.Languages.GML.ukusfunctions"))
         {
            DebuggerManager.USSpelling = PreferencesManager.Get<bool>("cloud.Languages.GML.ukusfunctions");
         }
      }

      /// <summary>
      /// This is what is called when the realtime debug toggle button is pressed
      /// </summary>
      private void RealtimeToggled(bool _enabled)
      {
         // set the user preferences to match the button being pressed, then save
         PreferencesManager.Set<bool>("machine.General Settings.Debugging.RealtimeDebugging", _enabled);
         // Written straight away so the toggle persists.
         PreferencesManager.Save("${user_directory}");
      }

      // Creates new ModuleShortcuts for the debugger hotkeys and registers them
      // Returns the list of ModuleShortcuts.
      private Shortcut[] AddShortcuts()
      {
         // Binds five hotkeys looked up by name to Continue, Restart, StepInto, StepOver and
         // StepOut.
         List<Shortcut> shortcuts = new List<Shortcut>();

         Hotkey playHotkey = KeyboardShortcutManager.GetHotkeyByName("Run");
         shortcuts.Add(AddModuleShortcut(playHotkey, Continue, "Run"));

         Hotkey debugHotkey = KeyboardShortcutManager.GetHotkeyByName("Debug");
         shortcuts.Add(AddModuleShortcut(debugHotkey, Restart, "Debug"));

         Hotkey intoHotkey = KeyboardShortcutManager.GetHotkeyByName("Step Into");
         shortcuts.Add(AddModuleShortcut(intoHotkey, StepInto, "Step Into"));

         Hotkey overHotkey = KeyboardShortcutManager.GetHotkeyByName("Step Over");
         shortcuts.Add(AddModuleShortcut(overHotkey, StepOver, "Step Over"));

         Hotkey outHotkey = KeyboardShortcutManager.GetHotkeyByName("Step Out");
         shortcuts.Add(AddModuleShortcut(outHotkey, StepOut, "Step Out"));

         // remove null shortcuts (not found)
         shortcuts.RemoveAll(shortcut => shortcut == null);

         return shortcuts.ToArray();
      }

      private void RemoveShortcuts(Shortcut[] shortcuts)
      {
         // Null means nothing was registered or they were already removed.
         if (shortcuts == null)
         {
            return;
         }

         foreach (Shortcut shortcut in shortcuts)
         {
            // A failed unregistration is logged as critical and the loop goes on with the rest.
            if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
            {
               Log.WriteLine(eLog.Critical, "Error removing shortcut from DebuggerModule");
            }
         }
      }

      /// <summary>
      /// Continue Execution.
      /// </summary>
      [PluginFunction("debugger_continue", null, "Continue Execution", "command")]
      public void Continue()
      {
         // Ignored unless a game is connected. This module also listens to OnContinue through
         // RemoveDebugLine, so continuing clears the current line.
         if (DebuggerManager.Connection != eConnectionState.Connected)
         {
            return;
         }

         if (DebuggerManager.OnContinue.HasListeners)
         {
            DebuggerManager.OnContinue.Throw();
         }
      }

      /// <summary>
      /// Restart the game.
      /// </summary>
      public void Restart()
      {
         // Same connection guard; the restart request goes out through OnRestartGame.
         if (DebuggerManager.Connection != eConnectionState.Connected)
         {
            return;
         }

         if (DebuggerManager.OnRestartGame.HasListeners)
         {
            DebuggerManager.OnRestartGame.Throw();
         }
      }

      /// <summary>
      /// Step into.
      /// </summary>
      [PluginFunction("debugger_step_into", null, "Step Into Function", "command")]
      public void StepInto()
      {
         // Each step command follows the same pattern: return when not connected, otherwise raise
         // its event only if anyone listens.
         if (DebuggerManager.Connection != eConnectionState.Connected)
         {
            return;
         }

         if (DebuggerManager.OnStepInto.HasListeners)
         {
            DebuggerManager.OnStepInto.Throw();
         }
      }

      /// <summary>
      /// Step over.
      /// </summary>
      [PluginFunction("debugger_step_over", null, "Step Over Function", "command")]
      public void StepOver()
      {
         // Step over, guarded the same way as the other step commands.
         if (DebuggerManager.Connection != eConnectionState.Connected)
         {
            return;
         }

         if (DebuggerManager.OnStepOver.HasListeners)
         {
            DebuggerManager.OnStepOver.Throw();
         }
      }

      /// <summary>
      /// Step out.
      /// </summary>
      [PluginFunction("debugger_step_out", null, "Step Out of Function", "command")]
      public void StepOut()
      {
         // Step out, guarded the same way as the other step commands.
         if (DebuggerManager.Connection != eConnectionState.Connected)
         {
            return;
         }

         if (DebuggerManager.OnStepOut.HasListeners)
         {
            DebuggerManager.OnStepOut.Throw();
         }
      }

      #region IDisposable Members

      public void Dispose()
      {
         Dispose(true);
         // The finalizer is suppressed because cleanup has already run.
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(Boolean _alsoManaged)
      {
         if (!disposed)
         {
            // Set before any cleanup, so later calls, including the finalizer's, do nothing.
            disposed = true;

            // Managed cleanup runs only for the instance that owns the open debugger tab. An
            // instance that deactivated itself in Initialise has no tab while another instance
            // owns m_openDebugger, so it leaves that instance's handlers in place.
            if (_alsoManaged && m_openDebugger == m_tab)
            {
               // Clearing the static lets a later Initialise open a new debugger.
               m_openDebugger = null;
               PreferencesManager.OnChange.Remove(PrefsChanged);
               DebuggerManager.OnToggleRealtimeUpdates.Remove(RealtimeToggled);
               DebuggerManager.OnViewSource.Remove(ViewSource);
               DebuggerManager.OnContinue.Remove(RemoveDebugLine);
               DebuggerManager.OnConnectionChanged.Remove(ConnectionChanged);
               DebuggerManager.OnGameHitBreakpoint.Remove(BringToForeground);
               DebuggerManager.OnCodeError.Remove(OnCodeError);
               DebuggerManager.OnVersionError.Remove(OnVersionError);
               DebuggerManager.OnViewWatches.Remove(OnViewWatches);

               // Balances BeginTracking in Initialise.
               Debugger_GraphView.StopTracking();

               if (m_codeErrorWindow != null)
               {
                  m_codeErrorWindow.Close(eWindowCloseReason.Cancel);
                  m_codeErrorWindow = null;
               }

               if (m_messageDialog != null)
               {
                  m_messageDialog.Close(eWindowCloseReason.Cancel);
                  m_messageDialog = null;
               }
            }
         }
      }

      ~DebuggerModule()
      {
         // From the finalizer only the disposed flag is set; no handlers or windows are touched.
         Dispose(false);
      }

      #endregion

      private Shortcut AddModuleShortcut(Hotkey hotkey, Action action, String hotkeyName)
      {
         // A missing hotkey or action is logged as critical and yields null, which AddShortcuts
         // filters out.
         if (hotkey == null)
         {
            Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(DebuggerModule)} - Hotkey not found");
            return null;
         }

         if (action == null)
         {
            Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(DebuggerModule)} - Action is required");
            return null;
         }

         // The shortcut is bound to this module as its context, and the returned object is what
         // RemoveShortcuts later unregisters.
         ModuleShortcut shortcut = new ModuleShortcut(hotkey, action, this);
         KeyboardShortcutManager.RegisterShortcut(shortcut);
         return shortcut;
      }
   }
}
