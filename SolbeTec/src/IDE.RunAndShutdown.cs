/*
 * Registers the IDE's menu commands and shortcuts, runs the main frame loop, and tears everything
 * down at exit, with an optional relaunch or installer run. Run loops until Exiting is set. Each
 * pass handles input, waits in WaitForTick at a rate GetCurrentFPS picks from desktop visibility
 * and focus, then updates, lays out and draws the live desktops, queuing closed ones in
 * DesktopRemovals. Shutdown only sets flags (Exiting, m_isRestarting, ms_StartArgs) and may send
 * analytics; the end of Run acts on them. Destroy shuts down subsystems and calls TriggerUpdater,
 * which acts only if UpdateIDEOnExit recorded an installer. Processes recorded in
 * m_processesToIgnore are spared when Destroy kills child processes on Windows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using global::Core.CoreOS;
using global::Core.CoreOS.Graphics;
using global::Core.CoreOS.Library;
using global::Core.CoreOS.System;
using global::Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Runtime;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.User;
using SolbeTec.User.Steam;
using Platform = global::Core.CoreOS.System.Platform;

namespace SolbeTec
{
    public static partial class IDE
    {
        /// <summary>
        /// Registers named commands immediately, but the keyboard shortcuts are registered inside
        /// OnBundlesLoadedForFirstTime.DoOnce, so they run once, after plugin bundles first load,
        /// not during this call.
        /// </summary>
        private static void InitialiseCommands()
        {
            // "exit_ide" and the "Quit" shortcut both run ata, and this save command and the
            // "Save" shortcut both run atb, so menu and keyboard go through the same handlers.
            Command.add(new MenuCommand(ata), "exit_ide", "", "exit the ide", "function");
            // The marketplace macro is expanded inside the lambda, so its value is read each time
            // the command runs, not once at registration.
            Command.add(new MenuCommand(() => OpenBrowser(MacroExpansion.Expand("${marketplaceURI}"), true)), "open_marketplace", "", "Open marketplace", "function");
            Command.add(new MenuCommand(() => UserManager.Logout(CurrentUser)), "user_logout", "", "Logout the current user", "function");
            Command.add(new MenuCommand(() => UserManager.ChangeUser(false)), "user_login", "", "Login user", "function");
            Command.add(new MenuCommand(() => UserManager.UpdateLicense()), "user_update_license", "", "Update the license for the current user", "function");
            Command.add(new MenuCommand(() => OpenTormeViaBrowser("http://gx.games")), "user_gxgames", "", "Open GX.Games", "function");
            Command.add(new MenuCommand(() => OpenTormeViaBrowser("https://auth.opera.com/")), "user_operaaccount", "", "Open Opera Account", "function");
            Command.add(new MenuCommand(() => UserManager.CheckForIDEUpdates(false)), "check_for_updates", "", "Check for IDE Updates", "function");
            Command.add(new MenuCommand(atb), "menu_save_project_incremental", "", "save modified files via the menu", "function");

            // These three are registered as CommandCall_NoReturn rather than MenuCommand, and the
            // same methods are bound again to global shortcuts below.
            Command.add(new CommandCall_NoReturn(ToggleWorkspaceDockExpansion), "toggle_dock_expansion", "", "expand/collapse all docks in active workspace");
            Command.add(new CommandCall_NoReturn(ExpandWorkspaceDock), "force_dock_expansion", "", "expand all docks in active workspace");
            Command.add(new CommandCall_NoReturn(CloseCurrentTab), "close_tab", "", "close current tab control or bubble up to the workspace");

            // Included file operations need to disable/enable filewatcher refreshes
            var includedFileOpBeginDisableFileWatcherDelegate = new Action(() => FileAPI.FileSystem.SetMonitoredDirectoryActive("${project_dir}", false));
            // The begin and end commands must be run as a pair; monitoring of the project
            // directory stays off from "included_file_op_begin" until "included_file_op_end" turns
            // it back on.
            var includedFileOpEndDisableFileWatcherDelegate = new Action(() => FileAPI.FileSystem.SetMonitoredDirectoryActive("${project_dir}", true));
            Command.add(includedFileOpBeginDisableFileWatcherDelegate, "included_file_op_begin", "", "included file operation starting", "function");
            Command.add(includedFileOpEndDisableFileWatcherDelegate, "included_file_op_end", "", "included file operation starting", "function");

            Command.add(new TryPackageProgramDelegate(TryPackageProgramImpl), "try_package_program", "", "package program if user is online", "function");

            PluginManager.OnBundlesLoadedForFirstTime.DoOnce(() =>
            {
                KeyboardShortcuts.KeyboardShortcutManager.RegisterShortcut(new KeyboardShortcuts.GlobalShortcut("Quit", ata));
                KeyboardShortcuts.KeyboardShortcutManager.RegisterShortcut(new KeyboardShortcuts.GlobalShortcut("Save", atb));
                KeyboardShortcuts.KeyboardShortcutManager.RegisterShortcut(new KeyboardShortcuts.GlobalShortcut("Save As", atc));
                KeyboardShortcuts.KeyboardShortcutManager.RegisterShortcut(new KeyboardShortcuts.GlobalShortcut("Export Project", atd));
                KeyboardShortcuts.KeyboardShortcutManager.RegisterShortcut(new KeyboardShortcuts.GlobalShortcut("Expand Collapse Docks", ToggleWorkspaceDockExpansion));
                KeyboardShortcuts.KeyboardShortcutManager.RegisterShortcut(new KeyboardShortcuts.GlobalShortcut("Force Dock Expansion", ExpandWorkspaceDock));
                KeyboardShortcuts.KeyboardShortcutManager.RegisterShortcut(new KeyboardShortcuts.GlobalShortcut("Close Tab",CloseCurrentTab));

                // Workspace area, workspace chain and tab control add their own global key
                // bindings in the same one-time step, after the IDE-level shortcuts above.
                GUI.Gadgets.Containers.WorkspaceArea.InitialiseGlobalKeyBindings();
                GUI.Gadgets.WorkspaceChain.InitialiseGlobalKeyBindings();
                GUI.Gadgets.TabControl.InitialiseGlobalKeyBindings();
            });
        }

        /// <summary>
        /// Checks free space on the drive that holds the expanded download path. On Windows, below
        /// kMinRuntimeDriveSpaceMB, it shows a dialog and defers _onProceed until OK is clicked.
        /// Otherwise it calls _onProceed at once and returns null. A non-null return means the
        /// continuation is still pending on the dialog.
        /// </summary>
        public static Window ShowFreeDriveSpaceWarning(string _downloadPath, string _runtimeVersion, bool _bShowCancel, Action _onProceed)
        {
            Window window = null;

            // Macros in the download path are expanded before the root is taken, so the drive is
            // found from the real path rather than from the macro text.
            var strDriveRoot = RalvoVel.GetPathRoot(MacroExpansion.Expand(_downloadPath));
            try
            {
                var sdrive = new DriveInfo(strDriveRoot);
                // Integer division truncates to whole megabytes: 5,368,709,120 bytes gives 5120
                // MB, and 5120 / 1024.0 formats as "5" GB, while 1536 MB gives "1.5".
                var freeMB = sdrive.AvailableFreeSpace / (1024 * 1024);
                var freeGB = String.Format("{0:0.##}", (freeMB / 1024.0));
                Log.WriteLine(eLog.Developer, "Drive {0} has {1} GB free", sdrive.Name, freeGB);

                // The warning is only shown on Windows, and a drive reporting a total size of zero
                // skips it; in both cases window stays null and the continuation runs below.
                if (Platform.OSType == global::Core.CoreOS.System.OSType.Windows && freeMB < kMinRuntimeDriveSpaceMB && sdrive.TotalSize != 0)
                {
                    var driveName = sdrive.Name;
                    // A name longer than one character is wrapped in single quotes, e.g. "C:\"
                    // becomes "'C:\'"; anything else becomes empty, so the message gets a blank
                    // drive argument.
                    if (null != driveName && driveName.Length > 1)
                    {
                        driveName = string.Format("'{0}'", driveName);
                    }
                    else
                    {
                        driveName = String.Empty;
                    }
                    string[] localisedMessageParams = { driveName, freeGB };
                    // The dialog's window is the first gadget of the "UserLogin_DriveSpaceDialog"
                    // layout, and its message label and buttons are then found by name inside it.
                    var gadgets = LayoutManager.CreateLayout("UserLogin_DriveSpaceDialog");
                    window = gadgets[0] as Window;

                    Label lblMessage = (window as Window).FindGadget<Label>("message");
                    Button btnOK = (window as Window).FindGadget<Button>("ok_button");
                    Button btnCancel = (window as Window).FindGadget<Button>("cancel_button");

                    // The title is localised with the runtime version, and the message with the
                    // quoted drive name and the GB figure, in that order.
                    window.WindowTitleBar.LocalisationArguments = new[] { _runtimeVersion };
                    lblMessage.LocalisationArguments = localisedMessageParams;

                    // With cancel allowed, the close button is added and Cancel closes the window
                    // without calling _onProceed. Otherwise Cancel is disabled and OK is
                    // relabelled, so OK is the only way onward.
                    if (_bShowCancel)
                    {
                        window.WindowFlags |= eWindowFlags.CloseButton;
                        btnCancel.OnButtonClick.DoEveryTime(() => window.Close(eWindowCloseReason.Cancel));
                    }
                    else
                    {
                        btnCancel.RequestDisabled = true;
                        btnOK.LocalisedLabel = "UserLogin_Continue";
                    }

                    // OK closes the dialog first and then runs the continuation, so the window is
                    // gone before _onProceed does its work.
                    btnOK.OnButtonClick.DoEveryTime(() =>
                    {
                        window.Close(eWindowCloseReason.Cancel);
                        _onProceed();
                    });

                    WindowManager.AddWindow(window);
                    WindowManager.SetFocus(window);
                }
            }
            catch (Exception e)
            {
                // Any exception is only logged. Whether _onProceed then runs depends on whether
                // window had already been assigned before the throw.
                Log.WriteLine(eLog.Developer, "Exception checking free drive space for path:'{0}' :{1}", _downloadPath, e.Message);
            }
                
            // When no dialog was created, the continuation runs synchronously here, before the
            // method returns.
            if ( null == window )
			{
                _onProceed();
            }

            return window;
        }
        
        /// <summary>
        /// Only internal developer accounts get the fatal-error warning; for every other user the
        /// exception is dropped without any report.
        /// </summary>
        private static void OnWeakDelegateException(Exception _e)
        {
            if (CurrentUser.InternalDeveloper)
            {
                FatalErrorWarning("IDE.OnWeakDelegateException - " + _e.Message, _e.StackTrace, _e, true);
            }
        }

        /// <summary>
        /// Both dock handlers act on the desktop WindowManager currently has selected: this one
        /// toggles, ExpandWorkspaceDock only expands.
        /// </summary>
        private static void ToggleWorkspaceDockExpansion()
        {
            var desktop = WindowManager.GetDesktopDetails(WindowManager.CurrentDesktopID);
            WindowManager.ToggleDockExpansion(desktop);
        }

        private static void ExpandWorkspaceDock()
        {
            var desktop = WindowManager.GetDesktopDetails(WindowManager.CurrentDesktopID);
            WindowManager.ForceDockExpansion(desktop);
        }

        private static void CloseCurrentTab()
        {
            // The shortcut does nothing unless the user has enabled it; the preference defaults to
            // false.
            if (!PreferencesManager.Get<bool>("cloud.General Settings.EnableCloseTabShortcutKey", false))
            {
                return;
            }
            // The string passed is the preference key that governs confirmation for closing
            // non-empty workspace tabs; the returned value is discarded.
            _ = WindowManager.CloseCurrentTab("cloud.General Settings.Confirm Dialogs.autoclosenonemptyworkspacetabs");
        }

        #region Shutdown and Destroy

        /// <summary>
        /// Tears nothing down itself: setting Exiting makes Run's loop stop, and m_isRestarting and
        /// ms_StartArgs are read after the loop and by TriggerUpdater.
        /// </summary>
        public static void Shutdown(bool _restart = false, bool _keepStartArgs = false, bool _sendAnalytic = false)
        {
            Exiting = true;

            if (_restart)
            {
                // The restart flag is only ever set here, never cleared, so a later call with
                // _restart false keeps an earlier restart request.
                m_isRestarting = true;
            }

            if (!_keepStartArgs)
            {
                // Resetting to a single empty string means a restart relaunches with only
                // "-restart" added: {""} becomes {"", "-restart"}, joined as " -restart".
                ms_StartArgs = new string[] { "" };
            }

            if (_sendAnalytic)
            {
                // Session length is floored to whole minutes, so 59.9 minutes is reported as 59.
                var mins = (int)Math.Floor(RunTimers.SessionTime().TotalMinutes);

                // The analytic payload is a flat list of alternating key and value strings:
                // duration, restart, any run counts, then the optional package file path.
                var data = new List<string>();
                data.Add("duration");
                data.Add($"{mins}");
                data.Add("restart");
                data.Add(_restart ? "true" : "false");

                if (RunLog != null)
                {
                    data.AddRange(RunLog.GetRunCounts());
                }

                //now add some extra package manager session properties:
                string gmpmPackages_path = PreferencesManager.Get<string>("machine.GMPM.packagesFile");
                if (!string.IsNullOrEmpty(gmpmPackages_path))
                {
                    data.Add("gmpm package json");
                    data.Add(gmpmPackages_path);
                }

                string[] analytic_values = data.ToArray();
                Analytics_Send("end_session", analytic_values);
            }
        }

        /// <summary>
        /// Closes every desktop not already exiting, then removes temporary and cache directories
        /// and disposes the web server. After TriggerUpdater, it shuts down subsystems in a fixed
        /// order: the file system near the end, then memory, window manager and platform. On
        /// Windows it then kills any remaining child processes.
        /// </summary>
        private static void Destroy()
        {
            foreach (int id in WindowManager.Desktops)
            {
                if (WindowManager.GetDesktop(id) is Graphics.Desktop desktop)
                {
                    if (!desktop.IsExiting)
                    {
                        // The desktop is selected before it is closed so the close applies to that
                        // desktop's context.
                        WindowManager.SelectDesktop(id);
                        WindowManager.CloseDesktop(id);
                    }
                }
            }

            UserPrefs.GeneralSettings.DeleteTempDirectories(false);
            UserPrefs.GeneralSettings.DeleteAssetCacheDirectories(false);
            UserPrefs.GeneralSettings.DeleteIDECacheDirectory(false);
            Core.Utils.yyWebServer.Dispose();

            UnblockShutdown();

            // TriggerUpdater does nothing unless UpdateIDEOnExit recorded an existing installer;
            // it runs after the cache directories are deleted and before the subsystems below are
            // shut down.
            TriggerUpdater();

            ProjectTool.EnsureResourceTypesListFileDeleted();

            SteamInterface.Shutdown();
            global::Core.CoreOS.Audio.YYAL.YYAL.Quit();
            DnD.DnDManager.Free();
            RuntimeFeedManager.SaveFeedData();
            RunTimers.Shutdown();
            RunLog.Shutdown();

            Core.Utils.SourceControl.SourceControl.Quit();

            //Final mouse and graphics items need to be free'd at the end
            WacomTabletManager.Free();

            Inspector.InspectorManager.Free();
            Graphics.Scene.Destroy();
            GoTo.GoToManager.Free();

            TextEditor.TextEditorManager.Quit();
            PluginManager.Quit();

            //Shutdown the FileSystem at the last moment possible
            FileAPI.FileSystem.Quit();

            Memory.Quit();

            WindowManager.Quit(false);

            SystemPlatform.Shutdown();

            // Child-process cleanup runs only on Windows when CheckIfRunningOnWINE returns null,
            // since it relies on a WMI Win32_Process query.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && null == Platform.CheckIfRunningOnWINE())
            {
                KillAllProcessesSpawnedBy((uint)Process.GetCurrentProcess().Id);
            }
        }
        #endregion

        #region SaveAs New Project
        /// <summary>
        /// Sets the project file macros first, so ${project_name} reflects the new path. During a
        /// conversion (ProjectToBeConverted not blank) it returns before any desktop titles change.
        /// </summary>
        internal static void SetProjectFile(string _projectFilePath)
        {
            DefaultMacros.SetProjectFileNameMacros(_projectFilePath);

            string projectname = MacroExpansion.Expand("${project_name}");

            // ignore if this is generated and not a real save
            if (!string.IsNullOrWhiteSpace(ProjectToBeConverted))
            {
                return;
            }

            Desktop desktop = DesktopManager.Get(DesktopManager.PrimaryDesktop);
            if (desktop != null)
            {
                var desktopTitle = desktop.Title;
                // The primary desktop keeps its title from the last WINDOW_NAME_SEPARATOR onward
                // and gets the new project name in front. With a separator of " - ", "Old -
                // Suffix" would become "New - Suffix".
                desktopTitle = desktopTitle.Substring(desktopTitle.LastIndexOf(WINDOW_NAME_SEPARATOR, StringComparison.InvariantCulture));
                desktop.Title = string.Format("{1}{0}", desktopTitle, projectname);

                foreach ( var desktopId in WindowManager.Desktops)
                {
                    var viewPort = DesktopManager.Get(desktopId);
                    if (viewPort != null)
                    {
                        // Every other desktop's title is replaced by the bare project name.
                        if (viewPort != desktop)
                        {
                            viewPort.Title = projectname;
                        }
                    }
                }
            }
        }
        #endregion

        #region Updater
        /// <summary>
        /// Runs only when m_isUpdating is set. On Windows it copies the located updater into the
        /// runtime base location, replacing any earlier copy, and starts it elevated. On macOS it
        /// writes an environment script next to the installer and runs the package installer
        /// through osascript with an administrator prompt.
        /// </summary>
        private static void TriggerUpdater()
        {
            if (m_isUpdating)
            {
                switch (Platform.OSType)
                {
                    case global::Core.CoreOS.System.OSType.Windows:
                        {
                            try
                            {
                                //get var from the main ide
                                var currentInstallDir = MacroExpansion.Expand("${program_dir_name}");
                                var installerFilename = m_updateFilename;

                                //change this to the exe
                                var ideFilename = RalvoVel.ChangeExtension(Assembly.GetEntryAssembly().Location, ".exe");

                                //Copy the updater to the runtime folder
                                var updaterLocation = new Packages.WindowsUpdaterLocator().FindTool();

                                if (!string.IsNullOrEmpty(updaterLocation))
                                {
                                    string newUpdaterFilename = RalvoVel.Combine(MacroExpansion.Expand("${runtimeBaseLocation}"), RalvoVel.GetFileName(updaterLocation));
                                    if (File.Exists(newUpdaterFilename))
                                    {
                                        File.Delete(newUpdaterFilename);
                                    }
                                    // The updater is launched from this copy in the runtime base
                                    // location, not from the path the locator returned.
                                    System.IO.File.Copy(updaterLocation, newUpdaterFilename);

                                    string restarting = m_isRestarting.ToString();
                                    // Arguments are the install directory unquoted, the quoted
                                    // installer path, the quoted IDE executable and the restart
                                    // flag as bool.ToString, e.g. "True" or "False".
                                    string arguments = currentInstallDir + " \"" + installerFilename + "\" \"" + ideFilename + "\" " + restarting;
                                    Log.WriteLine(eLog.Developer, "Running Updater :- {0} {1}", newUpdaterFilename, arguments);

                                    // Verb "runAs" requests elevation, which only takes effect
                                    // with UseShellExecute set to true.
                                    Process p = Process.Start(new ProcessStartInfo(newUpdaterFilename, arguments) { UseShellExecute = true, Verb = "runAs" });
                                    if (p != null)
                                    {
                                        // Clearing first leaves the updater as the only id that
                                        // KillAllProcessesSpawnedBy will skip.
                                        m_processesToIgnore.Clear();
                                        m_processesToIgnore.Add(p.Id);
                                    }
                                }
                                else
                                {
                                    Log.WriteLine(eLog.Developer, "Cannot find Updater");
                                }
                            }
                            catch (Exception e)
                            {
                                Log.WriteLine(eLog.Critical, "an exception occurred while attempting to launch the updater\n{0}", e);
                            }
                            break;
                        }
                    case global::Core.CoreOS.System.OSType.MacOS:
                        {
                            try
                            {
                                // The script sits in the installer's directory and exports
                                // GM_UPDATE=1 and GM_RESTART as 1 or 0, matching m_isRestarting.
                                string gm_install_env = RalvoVel.Combine(RalvoVel.GetDirectoryName(m_updateFilename), "gm_install_vars.sh");
                                StringBuilder gm_install_env_content = new StringBuilder();
                                gm_install_env_content.AppendLine("export GM_UPDATE=1");
                                // AppendFormat adds no line break, hence the separate AppendLine
                                // that follows.
                                gm_install_env_content.AppendFormat("export GM_RESTART={0}", m_isRestarting ? "1" : "0");
                                gm_install_env_content.AppendLine();
                                File.WriteAllText(gm_install_env, gm_install_env_content.ToString());

                                var startInfo = new ProcessStartInfo();
                                startInfo.FileName = "/usr/bin/osascript";
                                startInfo.ArgumentList.Add("-e");
                                // The package path goes through EscapeOSAScriptFilename because it
                                // must survive both the shell command and the enclosing
                                // AppleScript string literal.
                                startInfo.ArgumentList.Add("do shell script \"installer -pkg " + EscapeOSAScriptFilename(m_updateFilename) + " -target /Applications\" with prompt \"GameMaker\" with administrator privileges");
                                Log.WriteLine(eLog.Developer, "Running Updater :- {0} {1}", startInfo.ArgumentList[0], startInfo.ArgumentList[1]);
                                // The same two variables are also set in the osascript process's
                                // own environment, in addition to the script file.
                                startInfo.EnvironmentVariables["GM_UPDATE"] = "1";
                                startInfo.EnvironmentVariables["GM_RESTART"] = m_isRestarting ? "1" : "0";
                                Process.Start(startInfo);
                            }
                            catch (Exception e)
                            {
                                Log.WriteLine(eLog.Critical, "an exception occurred while attempting to launch the updater\n{0}", e);
                            }
                            break;
                        }
                }
            }
        }
        #endregion

        #region Desktops
        /// <summary>
        /// Handles closing only for the primary desktop while a project is open; otherwise the
        /// close goes ahead. In that case the close is always cancelled, and the exit request goes
        /// through "request_exit_ide" unless input is blocked, in which case nothing more happens.
        /// </summary>
        private static void OnDesktopClosing(object sender, CancelEventArgs e)
        {
            if (sender != DesktopManager.Get(DesktopManager.PrimaryDesktop))
            {
                return;
            }
            if (ProjectManager.Current == null)
            {
                return;
            }
            e.Cancel = true;
            if (WindowManager.InputBlocked > 0)
            {
                return;
            }

            //Make sure the correct desktop is focused, so the exit dialog doesn't persist on other out of focus Desktops
            ((Desktop)sender)?.BringToFront();

            // The exit request carries m_isRestarting, so a restart set earlier by Shutdown is
            // passed on to the exit command.
            Command.execute("request_exit_ide", m_isRestarting);
        }

        /// <summary>
        /// A result of -1 means the gadget is in no desktop and nothing happens. Otherwise a
        /// minimised desktop is restored to normal before being brought to the front.
        /// </summary>
        public static void BringDesktopToFrontForGadget(GUIBase _guiGadget)
        {
            int desktopId = WindowManager.FindContainingDesktop(_guiGadget);
            if (desktopId > -1)
            {
                if (DesktopManager.Get(desktopId) is Graphics.Desktop desktop)
                {
                    if (desktop.WindowState == WindowState.Minimized)
                    {
                        desktop.WindowState = WindowState.Normal;
                    }
                }
                DesktopManager.BringToFront(desktopId);
            }
        }
        #endregion

        #region Run
        /// <summary>
        /// The Closing handler is attached only to desktops that exist when Run starts. Each pass
        /// of the loop waits for the frame, updates and dispatches events per desktop, lays out,
        /// animates, and queues closed desktops. It then decides whether to exit, draws, and
        /// releases GPU garbage.
        /// </summary>
        private static void Run()
        {
            foreach (int id in WindowManager.Desktops)
            {
                WindowManager.GetDesktop(id).Closing.DoEveryTime(OnDesktopClosing);
            }

            DesktopRemovals.Clear();
            bool dirty = false;
            while (!Exiting)
            {
                WindowManager.Tick();
                WindowManager.TickMouse();
                SystemPlatform.Update();
                WindowManager.TickKeyboard();

                // WaitForTick sleeps out the remainder of the frame and sets DeltaTime, and
                // Exiting may have been set during the input ticks above, so the exit test follows
                // the wait.
                WaitForTick();
                if (WindowManager.Desktops.Count <= 0 || Exiting)
                {
                    break;
                }

                //Set up a listener to the IconCache to listen for updated images
                if (sm_needToSetIconCacheUpdateListener && IconCache != null)
                {
                    sm_needToSetIconCacheUpdateListener = false;
                    IconCache.AddListener(OnIconCacheUpdatedImageFile);
                }

                //We need to manage cached CachedTexture's on the main UI thread only
                CachedTextureManager.TickTheCachedTextureManager();

                Tick();
                WindowManager.PreProcess(DeltaTime);

                // dirty holds the state last written into the titles. When the project's dirty
                // flag changes, each live desktop's trailing "*" is removed and re-added only if
                // dirty, so "Proj*" becomes "Proj" after a save.
                bool isDirty = ProjectManager.Current?.isDirty ?? false;
                bool titleDirtyFlagNeedUpdating = isDirty != dirty;

                // Iterates over a copy of the desktop ids, so desktops added or removed while
                // events are dispatched don't disturb this pass.
                foreach (int id in WindowManager.Desktops.ToArray())
                {
                    Desktop desktop = WindowManager.GetDesktop(id);
                    if (desktop != null && !desktop.IsExiting)
                    {
                        desktop.DoUpdate();
                        WindowManager.SelectDesktop(id);
                        WindowManager.DispatchEvents();
                        if (titleDirtyFlagNeedUpdating)
                        {
                            if (desktop.Title.EndsWith("*", StringComparison.InvariantCulture))
                            {
                                desktop.Title = desktop.Title.Remove(desktop.Title.LastIndexOf("*", StringComparison.InvariantCulture));
                            }
                            if (isDirty)
                            {
                                desktop.Title += "*";
                            }
                            dirty = isDirty;
                        }
                    }
                }

                WindowManager.PostInput();
                foreach (int id in WindowManager.Desktops)
                {
                    Desktop desktop = WindowManager.GetDesktop(id);
                    if (desktop != null && !desktop.IsExiting)
                    {
                        WindowManager.SelectDesktop(id);
                        WindowManager.UpdateLayout();
                    }
                }
                WindowManager.PostLayout();

                GUI.Animation.AnimationManager.Tick();

                // Null or exiting desktops are only queued here; they are removed further down,
                // outside any loop over WindowManager.Desktops.
                foreach (int id in WindowManager.Desktops)
                {
                    Desktop desktop = WindowManager.GetDesktop(id);
                    if (desktop == null || desktop.IsExiting)
                    {
                        DesktopRemovals.Add(id);
                    }
                }

                Timers.TimerManager.Tick(DeltaTime);

                WindowManager.Process(DeltaTime);

                Command.execute("ide_tick");

                // The loop ends when every desktop is queued or the primary desktop is among them.
                // With desktops {1, 2} and primary 1, queuing {2} removes desktop 2 and continues,
                // while queuing {1} exits.
                if (DesktopRemovals.Count == WindowManager.Desktops.Count)
                {
                    Exiting = true;
                }
                else
                {
                    foreach (int id in DesktopRemovals)
                    {
                        if (DesktopManager.PrimaryDesktop == id)
                        {
                            Exiting = true;
                        }
                    }
                }

                if (!Exiting)
                {
                    foreach (int id in DesktopRemovals)
                    {
                        WindowManager.RemoveDesktop(id);
                    }
                    DesktopRemovals.Clear();

                    // ok turns false when any desktop actually drew. Desktops are visited in depth
                    // order with minimised ones skipped, and VertexManager.Tick runs only after at
                    // least one frame was drawn.
                    bool ok = true;
                    DesktopManager.ValidateBackBuffer();
                    foreach (int id in DesktopManager.DesktopDepthOrder)
                    {
                        if (WindowManager.GetDesktop(id).WindowState != WindowState.Minimized)
                        {
                            if (DisplayDesktop(id))
                            {
                                ok = false;
                            }
                        }
                    }
                    if (!ok)
                    {
                        VertexManager.Tick();
                    }
                }

                // A fatal error flagged elsewhere is dispatched here on the loop thread, once, and
                // the flag is then cleared.
                if (RaiseFatalError)
                {
                    Command.execute("fatal_error", FatalErrorException);
                    RaiseFatalError = false;
                }

                GPUBaseTexture.ReleaseGarbageHandles();
                Shader.ReleaseGarbageHandles();

                UserIdleTimeActionManager.Tick();
                LayoutManager.Tick();
            }

            // Logout happens if the preference or ForceLogoutOnExit asks for it, but only when not
            // restarting and at most one IDE instance is running, so a remaining instance keeps
            // its session.
            bool bLogout = PreferencesManager.Get<bool>("machine.General Settings.LogoutOnExit", false);
            int pcount = ProcessHelper.GetIDEInstanceCount();
            Log.WriteLine(eLog.Developer, "IDE Exiting: bLogout={0}:ForceLogoutOnExit={1}:m_isRestarting={2}:pcount={3}:m_isUpdating={4}", bLogout, ForceLogoutOnExit, m_isRestarting, pcount, m_isUpdating);

            bLogout |= ForceLogoutOnExit;
            if (bLogout)
            {
                if (!m_isRestarting && pcount <= 1)
                {
                    UserManager.LogoutCurrentUser(true);
                }
            }

            if (DLLCheckFailed)
            {
                Log.WriteLine(eLog.Critical, "Fatal Error: Program is corrupt, please reinstall");
            }

            // The project is closed before any relaunch, so the new instance starts after this one
            // has released it.
            DoCloseProject(false);

            // A plain restart relaunches directly; when an update is pending, the updater is
            // launched with the restart flag instead. "-restart" is appended only if not already
            // present.
            if (m_isRestarting && !m_isUpdating)
            {
                if (ms_StartArgs.FirstOrDefault((x)=>x=="-restart")==null)
                {
                    ms_StartArgs = ms_StartArgs.Concat(new string[] { "-restart" }).ToArray();
                }
                SpawnNewIDE(ms_StartArgs);
            }

            Command.execute("stop_program");
        }
        #endregion

        #region Process management

        /// <summary>
        /// Uses a WMI query to find processes whose parent is the given id and kills them depth
        /// first, descendants before the process that spawned them. Ids in m_processesToIgnore and
        /// the current process are skipped, and since the recursion comes after those checks, their
        /// descendants are left running too.
        /// </summary>
        private static void KillAllProcessesSpawnedBy(uint parentProcessId)
        {
            Log.WriteLine(eLog.Default, "Finding processes spawned by process with Id [" + parentProcessId.ToString() + "]");

            ManagementObjectCollection processList = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ParentProcessId=" + parentProcessId.ToString()).Get();

            if (processList.Count > 0)
            {
                Log.WriteLine(eLog.Default, "Killing [" + processList.Count.ToString() + "] processes spawned by process with Id [" + parentProcessId.ToString() + "]");

                foreach (ManagementBaseObject processBase in processList)
                {
                    // PIDs are not signed, so read them as uint
                    uint childPid = (uint)processBase["ProcessId"];

                    if (m_processesToIgnore.Contains((int)childPid))
                    {
                        continue;
                    }

                    if (childPid == Process.GetCurrentProcess().Id)
                    {
                        continue;
                    }

                    // Recursively call this function to make sure we kill all the child processes
                    KillAllProcessesSpawnedBy(childPid);

                    try
                    {
                        Process proc = Process.GetProcessById((int)childPid);
                        Log.WriteLine(eLog.Default, "Killing child process [" + proc.ProcessName + "] with Id [" + childPid.ToString() + "]");
                        proc.Kill();
                    }
                    catch (Exception e)
                    {
                        // A kill can fail, e.g. when the child exited between the query and the
                        // kill. A message containing "is not running" gets a short log line, any
                        // other failure logs the whole exception, and the loop carries on with the
                        // next child.
                        if (e.Message.Contains("is not running"))
                        {
                            Log.WriteLine(eLog.Default, $"Process [{childPid}] is not running and can't be killed");
                        }
                        else
                        {
                            Log.WriteLine(eLog.Default, $"Error killing child process: {e}");
                        }
                    }
                }
            }
        }
        #endregion

        #region Update mechanics
        /// <summary>
        /// Only with the "update-process" feature enabled. m_isUpdating becomes whether the
        /// installer file exists, so a missing file cancels an earlier request, and
        /// m_updateFilename changes only when the file exists.
        /// </summary>
        public static void UpdateIDEOnExit(string _installerFilename)
        {
            if (IsFeatureEnabled("update-process", false))
            {
                m_isUpdating = File.Exists(_installerFilename);
                if (m_isUpdating)
                {
                    m_updateFilename = _installerFilename;
                }
            }
        }
        #endregion

        /// <summary>
        /// Two layers of quoting: first shell single quotes, with each embedded ' written as '\'',
        /// then a backslash before every \ and ". For example, a'b.pkg becomes 'a'\''b.pkg' and
        /// then 'a'\\''b.pkg'.
        /// </summary>
        private static string EscapeOSAScriptFilename(string _filename)
        {
            var sb = new StringBuilder();

            // Quote the filename for the shell, then escape backslashes and quotes
            // so the result survives inside the OSA script string literal.
            string shellQuoted = "'" + _filename.Replace("'", "'\\''") + "'";

            foreach(char ch in shellQuoted)
            {
                if (ch == '\\' || ch == '"')
                {
                    sb.Append('\\');
                }
                sb.Append(ch);
            }

            return sb.ToString();
        }

        public static void SpawnNewIDE(string[] startArgs = null)
        {
            // Arguments are joined with single spaces; a null array passes null on Windows and
            // Linux and leaves nothing after "--args " on macOS.
            string arg = startArgs == null ? null : string.Join(" ", startArgs);

            switch (Platform.OSType)
            {
                case global::Core.CoreOS.System.OSType.Windows:
                    {
                        //change this to the exe
                        var ideFilename = RalvoVel.ChangeExtension(Assembly.GetEntryAssembly().Location, ".exe");
                        var process = Process.Start(ideFilename, arg);
                        if (process != null)
                            m_processesToIgnore.Add(process.Id);
                        break;
                    }
                case global::Core.CoreOS.System.OSType.MacOS:
                    {
                        // The bundle path is cut from the executable path, e.g.
                        // "/Applications/Foo.app/Contents/MacOS/Foo" gives
                        // "/Applications/Foo.app".
                        var bundlePath = ExtractPathToBundle(GetPathToExecutable());
                        // open would not start a new instance if one is already running,
                        // so we force new instances using "-n -a" (https://ss64.com/osx/open.html)
                        Process.Start("open", "-n -a \"" + bundlePath + "\" --args " + arg);
                        break;
                    }
                case global::Core.CoreOS.System.OSType.Linux:
                    {
                        var pathToExecutable = GetPathToExecutable();
                        Process.Start(pathToExecutable, arg);
                        break;
                    }
            }
        }

        /// <summary>
        /// Removes ".dll" from the entry assembly path to get the native host beside it, e.g.
        /// "/opt/ide/Ide.dll" becomes "/opt/ide/Ide".
        /// </summary>
        public static string GetPathToExecutable()
        {
            //return .net executable path
            return Assembly.GetEntryAssembly().Location.Replace(".dll", ""); 
        }

        /// <summary>
        /// Cuts at the first ".app" and keeps the extension; a path without ".app" is returned
        /// unchanged.
        /// </summary>
        public static string ExtractPathToBundle(string pathToExecutable)
        {
            int sIndex = pathToExecutable.IndexOf(".app");
            if (sIndex < 0)
                return pathToExecutable;

            return pathToExecutable.Substring(0, sIndex + ".app".Length);
        }

        #region Tick
        /// <summary>
        /// Waits until the frame time for the current rate has passed since frameTimer was last
        /// restarted, then stores that elapsed time in DeltaTime. At 60 FPS the frame is 16.67 ms:
        /// after 10 ms it sleeps 6 ms (truncated from 6.67), then spins without sleeping through
        /// the last 0.67 ms. SleptCount, Slept and FPSLoopCount record what happened during the
        /// wait.
        /// </summary>
        private static void WaitForTick()
        {
            SleptCount = 0;
            Slept = false;
            FPSLoopCount = 0;

            double frameDurationMilliseconds = 1000.0 / GetCurrentFPS();

            while (WindowManager.Desktops.Count > 0 && !Exiting)
            {
                var elapsedMilliseconds = frameTimer.ElapsedMilliseconds;
                var timeRemainingUntilFrameDraw = frameDurationMilliseconds - elapsedMilliseconds;

                // When the frame is already late, the wait ends at once without sleeping.
                if (timeRemainingUntilFrameDraw < 0) break;

                // Sleeping happens only when more than 2 ms remain; closer to the deadline the
                // loop spins instead.
                if (timeRemainingUntilFrameDraw > 2)
                {
                    SleptCount++;
                    Slept = true;
                    Thread.Sleep((int)timeRemainingUntilFrameDraw);
                }

                FPSLoopCount++;
            }

            DeltaTime = frameTimer.Elapsed;
            frameTimer.Restart();
        }

        /// <summary>
        /// Chooses the frame rate: 6 when no live desktop is visible, NotActiveFPS when one is
        /// visible but none has focus, BatteryFPS when focused on battery power, otherwise FPS.
        /// While Exiting, no desktop is checked, so both flags stay true and the rate is 6.
        /// </summary>
        private static double GetCurrentFPS()
        {
            double fps = FPS;
            bool isHidden = true;
            bool isInactive = true;
            if (!Exiting)
            {
                foreach (int id in WindowManager.Desktops)
                {
                    Desktop desktop = WindowManager.GetDesktop(id);
                    if (!desktop.IsExiting)
                    {
                        if (desktop.WindowState != WindowState.Minimized) { isHidden = false; }
                        if (desktop.Focused) { isInactive = false; }
                    }
                }
            }
            if (isHidden)
            {
                fps = 6.0;
            }
            else
            {
                if (isInactive)
                {
                    fps = NotActiveFPS;
                }
                else
                {
                    if (Laptop.IsRunningOnBattery)
                    {
                        fps = BatteryFPS;
                    }
                }
            }

            // While hidden or inactive, the file watcher gets -1 instead of
            // ms_fileWatcherTickRate.
            FileAPI.FileSystem.SetFileWatcherTickRate( (isHidden||isInactive) ?  -1 : ms_fileWatcherTickRate);
            return fps;
        }

        /// <summary>
        /// Draws a desktop only if it exists, is not exiting, has a non-zero size, is not
        /// minimised, and either a frame is required or a resize was requested. Returns true only
        /// when a frame was actually drawn.
        /// </summary>
        internal static bool DisplayDesktop(int d)
        {
            bool drewAnyFrame = false;

            var desktop = WindowManager.GetDesktop(d);
            if (desktop != null &&
                !desktop.IsExiting &&
                desktop.Width > 0 &&
                desktop.Height > 0 &&
                desktop.WindowState != WindowState.Minimized)
            {
                WindowManager.SelectDesktop(d);
                if (WindowManager.RenderFrameRequired() || desktop.ResizeRequested)
                {
                    // Each desktop has its own GL context and window, which must be made current
                    // before any state is set or anything is drawn for it.
                    FNA3D.FNA3D.FNA3D_SetCurrentContext(desktop.WindowDetails.GLContext, desktop.WindowDetails.Window);

                    States.Force();
                    desktop.BeginFrame();
                        
                    WindowManager.Render(DeltaTime);

                    // Before the final flush, four render states are set to fixed values, so the
                    // buffered vertices are drawn with those settings rather than with whatever
                    // rendering left behind.
                    States.Set(eRenderState.ColourWriteEnable, 4);
                    States.Set(eRenderState.AlphaBlendWriteMask, 4);
                    States.Set(eRenderState.SrcColourBlend, 5);
                    States.Set(eRenderState.DestColourBlend, 5);
                    VertexManager.Flush();

                    desktop.EndFrame();

                    drewAnyFrame = true;
                }
            }
            return drewAnyFrame;
        }
        #endregion
    }
}
