/*
 * Drives the IDE's lifetime, from registering commands and project-layout hooks, through the main
 * frame loop, to teardown, restart and handing off to an installer. Shutdown only sets the Exiting
 * flag and restart state. Run polls that flag each frame, then logs out if needed, closes the
 * project and may spawn a new IDE. Destroy then frees subsystems and on native Windows kills child
 * processes, skipping any updater that TriggerUpdater started and recorded in m_processesToIgnore.
 * UpdateIDEOnExit must run before teardown so TriggerUpdater sees m_isUpdating and
 * m_updateFilename. ShowFreeDriveSpaceWarning and TryPackageProgramImpl gate actions behind a
 * dialog when disk space or sign-in is lacking.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

using Core.CoreOS.Graphics;
using Core.CoreOS.Library;
using Core.CoreOS.System;

using Graphics;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GoTo;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.TextEditor;
using SolbeTec.Timers;
using SolbeTec.User;
using SolbeTec.User.Steam;
using SolbeTec.Utils;

namespace SolbeTec
{
    public static partial class IDE
    {
        /// <summary>
        /// Hooks project-layout persistence: on save, the root project node gets the active config
        /// and target info; on load, target info is read back.
        /// </summary>
        private static void InitialiseProjectLayout()
        {
            UserPrefs.ProjectLayout.Initialise(WindowManager);
            // Runs on every save, so the ActiveConfig attribute reflects whichever config is
            // current at that moment.
            UserPrefs.ProjectLayout.OnProjectNodeSave.DoEveryTime(delegate (XmlElement _rootNode) {
                string activeConfig = ProjectInfo.Current?.config;
                // A null ProjectInfo.Current or an empty config leaves the attribute unwritten
                // rather than writing an empty value.
                if (!String.IsNullOrEmpty(activeConfig))
                {
                    _rootNode.SetAttribute("ActiveConfig", activeConfig);
                }
            });

            UserPrefs.ProjectLayout.OnProjectNodeSave.DoEveryTime(TargetManager.TargetManager_SaveTargetInfo);
            UserPrefs.ProjectLayout.OnProjectNodeLoad.DoEveryTime(TargetManager.TargetManager_LoadTargetInfo);
        }

        /// <summary>
        /// Runs the package_program command with the given arguments only when the current user is
        /// logged in; otherwise it shows a sign-in prompt instead.
        /// </summary>
        private static void TryPackageProgramImpl(params object[] _args)
        {
            if (!UserManager.GetCurrentUser().IsLoggedIn)
            {
                // Answering Yes opens the standard login (ShowLogin(false)); any other result just
                // dismisses the prompt.
                ConfirmDialog sign_in_dialog = ConfirmDialog.ShowDialog("SignInDialog", (r) =>
                {
                    if (r == ConfirmDialog.eResult.Yes)
                    {
                        UserManager.ShowLogin(false);
                    }
                }, "runtime_sign_in", "runtime_sign_in_title", _setDisableOverlay: true);
                
                // ShowDialog may return null, in which case no extra wiring is done and nothing
                // else happens.
                if (sign_in_dialog != null)
                {
                    sign_in_dialog.MessageLabel2.LocalisationCaption = "UserLogin_MessageSSO";
                    LinkLabel legacy_sign_in_link = sign_in_dialog.FindGadget<LinkLabel>("legacy_sign_in_label");
                    // The legacy route opens the login with the legacy flag set and closes this
                    // prompt, so the two dialogs are not left stacked.
                    Action legacy_sign_int_action = () => 
                    {
                        // Try legacy sign in
                        UserManager.ShowLogin(true);
                        sign_in_dialog.Close();
                    };
                    // The link is looked up by name in the dialog layout, so a layout without it
                    // simply gets no legacy click handler.
                    if(legacy_sign_in_link != null)
                    {
                        legacy_sign_in_link.OnClick = legacy_sign_int_action;
                    }

                    // Enable/Disable legacy link
                    Grid legacy_grid = sign_in_dialog.FindGadget<Grid>("legacy_grid");
                    // Disabling the grid greys out the whole legacy sign-in area when UserManager
                    // reports legacy login as off.
                    legacy_grid.RequestDisabled = UserManager.IsLegacyLoginDisabled();
                }
            }
            else
            {
                // The original params array is forwarded untouched, so package_program receives
                // exactly what try_package_program was given.
                Command.execute("package_program", _args);
            }
        }

        /// <summary>
        /// Registers named IDE commands, and defers global keyboard shortcuts until plugin bundles
        /// have loaded for the first time.
        /// </summary>
        private static void InitialiseCommands()
        {
            Command.add(new MenuCommand(IDE.Shutdown), "exit_ide", "", "exit the ide");

            Command.add(new MenuCommand(() => { OpenBrowser(MacroExpansion.Expand("${marketplaceURI}"), true); }), "open_marketplace", "", "Open marketplace");

            Command.add(new MenuCommand(() => { UserManager.LogoutUser(CurrentUser); }), "user_logout", "", "Logout the current user");

            Command.add(new MenuCommand(() => { UserManager.ShowLogin(false); }), "user_login", "", "Login user");

            Command.add(new MenuCommand(() => { UserManager.UpdateLicense(); }), "user_update_license", "", "Update the license for the current user");

            Command.add(new MenuCommand(() => { IDE.OpenTormeViaBrowser("http://gx.games"); }), "user_gxgames", "", "Open GX.Games");

            Command.add(new MenuCommand(() => { IDE.OpenTormeViaBrowser("https://auth.opera.com/"); }), "user_operaaccount", "", "Open Opera Account");

            Command.add(new MenuCommand(() => { UserManager.CheckForUpdates(false); }), "check_for_updates", "", "Check for IDE Updates");

            // The menu entry doesn't save by itself; it re-dispatches to save_project_incremental
            // so menu and shortcut share one code path.
            Command.add(new MenuCommand(() => { Command.execute("save_project_incremental"); }), "menu_save_project_incremental", "", "save modified files via the menu");

            Command.add(ToggleWorkspaceDockExpansion, "toggle_dock_expansion", _documentation: "expand/collapse all docks in active workspace");
            Command.add(ExpandWorkspaceDock, "force_dock_expansion", _documentation: "expand all docks in active workspace");

            Command.add(CloseCurrentTab, "close_tab", _documentation: "close current tab control or bubble up to the workspace");

            // Begin passes false and end passes true to SetMonitoredDirectoryActive for the
            // project directory, so changes made during an included-file operation are not picked
            // up by the monitor until it ends.
            Action mountModsDirDelegate = () => FileSystem.SetMonitoredDirectoryActive("${project_dir}", false);
            Action unmountModsDirDelegate = () => FileSystem.SetMonitoredDirectoryActive("${project_dir}", true);

            Command.add(mountModsDirDelegate, "included_file_op_begin", "", "included file operation starting");
            Command.add(unmountModsDirDelegate, "included_file_op_end", "", "included file operation starting");

            // The cast to TryPackageProgramDelegate selects the overload that accepts the params
            // argument list, so callers' arguments reach TryPackageProgramImpl.
            Command.add((TryPackageProgramDelegate)TryPackageProgramImpl, "try_package_program", "", "package program if user is online");

            // DoOnce means a later reload of bundles does not register these shortcuts a second
            // time.
            PluginManager.OnBundlesLoadedForFirstTime.DoOnce(() =>
            {
                // shortcuts that need PluginManager are initialised in this callback
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Quit", Shutdown));
                // Save, Save As and Export go through named commands rather than direct calls, so
                // whatever handler is registered under that name runs.
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Save", () => Command.execute("save_project_incremental")));
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Save As", () => Command.execute("save_project_as")));
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Export Project", () => Command.execute("export_project")));
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Expand Collapse Docks", ToggleWorkspaceDockExpansion));
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Force Dock Expansion", ExpandWorkspaceDock));
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Close Tab", CloseCurrentTab));
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Previous Tab", ActivatePreviousTab));
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Next Tab", ActivateNextTab));

                // setup global shortcuts for the containers/gadgets
                WorkspaceArea.InitialiseGlobalKeyBindings();
                // Container and gadget classes add their own global bindings after the IDE-level
                // ones above.
                WorkspaceChain.InitialiseGlobalKeyBindings();
                TabControl.InitialiseGlobalKeyBindings();
            });
        }

        /// <summary>
        /// Returns the warning window if one was shown, or null if it was not, in which case
        /// _onProceed has already run before returning. When the window is shown, _onProceed runs
        /// only from its OK button.
        /// </summary>
        public static Window ShowFreeDriveSpaceWarning(string _downloadPath, string _runtimeVersion, bool _bShowCancel, Action _onProceed)
        {
            Window driveSpaceDialog = null;
            // The download path may contain macros, so it is expanded first and the root from
            // RalvoVel.GetPathRoot is what DriveInfo is built from.
            string driveWithExpansionMacro = RalvoVel.GetPathRoot(MacroExpansion.Expand(_downloadPath));
            try
            {
                DriveInfo driveInfo = new DriveInfo(driveWithExpansionMacro);
                // Integer division converts bytes to whole megabytes; e.g. 5,368,709,120 bytes
                // gives 5120 MB.
                long freeSpace = (driveInfo.AvailableFreeSpace / (1024 * 1024));
                // Megabytes are shown as gigabytes with up to two decimals: 5120 MB gives "5",
                // 1536 MB gives "1.5".
                string formattedFreeSpace = string.Format("{0:0.##}", (double)(freeSpace / 1024d));
                Log.WriteLine(eLog.Developer, "Drive {0} has {1} GB free", driveInfo.Name, formattedFreeSpace);
                // The warning only appears on Windows, below kMinRuntimeDriveSpaceMB, and when the
                // drive reports a non-zero total size; every other case falls through to proceed
                // at once.
                if (Platform.OSType == OSType.Windows &&
                    freeSpace < kMinRuntimeDriveSpaceMB && driveInfo.TotalSize != 0)
                {
                    string driveName = (string)driveInfo.Name;
                    // A name longer than one character is wrapped in single quotes for the
                    // message; a shorter or null name becomes empty so the message shows no drive
                    // name.
                    if (driveName != null && driveName.Length > 1)
                    {
                        driveName = String.Format("'{0}'", driveName);
                    }
                    else
                    {
                        driveName = String.Empty;
                    }
                    string[] arguments = new string[2] { driveName, formattedFreeSpace };
                    // Create the dialog with the argument
                    List<IGadget> dialogs = LayoutManager.CreateLayout("UserLogin_DriveSpaceDialog");
                    // The first gadget created from the layout is taken to be the dialog window.
                    driveSpaceDialog = (Window)dialogs[0];
                    Label messageLabel = driveSpaceDialog.FindGadget<Label>("message");
                    Button okButton = driveSpaceDialog.FindGadget<Button>("ok_button");
                    Button cancelButton = driveSpaceDialog.FindGadget<Button>("cancel_button");

                    driveSpaceDialog.WindowTitleBar.LocalisationArguments = new[] { _runtimeVersion };
                    messageLabel.LocalisationArguments = arguments;
                    // With cancel allowed, the window gains a close button and Cancel closes it
                    // without running _onProceed; without it, Cancel is disabled and OK is
                    // relabelled to continue, so proceeding is the only way out.
                    if (_bShowCancel)
                    {
                        driveSpaceDialog.WindowFlags |= eWindowFlags.CloseButton;
                        cancelButton.OnButtonClick.DoEveryTime(() =>
                        {
                            driveSpaceDialog.Close(eWindowCloseReason.Cancel);
                        });
                    }
                    else
                    {
                        cancelButton.RequestDisabled = true;
                        okButton.LocalisedLabel = "UserLogin_Continue";
                    }

                    // OK closes the window first and then calls _onProceed, so the continuation
                    // runs with the dialog already gone.
                    okButton.OnButtonClick.DoEveryTime(() =>
                    {
                        driveSpaceDialog.Close(eWindowCloseReason.Cancel);
                        _onProceed();
                    });

                    // Adding then focusing puts the dialog in front of the user straight away.
                    WindowManager.AddWindow(driveSpaceDialog);
                    WindowManager.SetFocus(driveSpaceDialog);
                }
            }
            catch (Exception e)
            {
                // Any failure reading drive information is logged and treated as "no warning", so
                // the caller still proceeds below.
                Log.WriteLine(eLog.Developer, "Exception checking free drive space for path:'{0}' :{1}", _downloadPath, e.Message);
            }

            // Covers every path that showed no dialog (enough space, non-Windows, zero-size drive
            // or an exception), so the caller's continuation is never lost.
            if (driveSpaceDialog == null)
            {
                _onProceed();
            }

            return driveSpaceDialog;
        }

        #region Desktop Callbacks

        /// <summary>
        /// Only internal developers see a fatal-error warning for these exceptions; for other users
        /// the exception is ignored here.
        /// </summary>
        private static void OnWeakDelegateException(Exception _e)
        {
            if(CurrentUser.InternalDeveloper)
                IDE.FatalErrorWarning("IDE.OnWeakDelegateException - " + _e.Message, _e.StackTrace, _e, true);
        }

        /// <summary>
        /// Both dock helpers act on the desktop that WindowManager reports as current.
        /// </summary>
        private static void ToggleWorkspaceDockExpansion()
        {
            GUI.WindowManager.ToggleDockExpansion(WindowManager.GetDesktopDetails(GUI.WindowManager.CurrentDesktopID));
        }
        private static void ExpandWorkspaceDock()
        {
            GUI.WindowManager.ForceDockExpansion(WindowManager.GetDesktopDetails(GUI.WindowManager.CurrentDesktopID));
        }

        /// <summary>
        /// The close-tab shortcut does nothing unless the cloud preference enabling it is set; the
        /// second key is passed so the window manager can check whether non-empty workspace tabs
        /// close without confirmation.
        /// </summary>
        private static void CloseCurrentTab()
        {
            if(PreferencesManager.Get("cloud.General Settings.EnableCloseTabShortcutKey", false))
                WindowManager.CloseCurrentTab("cloud.General Settings.Confirm Dialogs.autoclosenonemptyworkspacetabs");
        }
        
        private static void ActivatePreviousTab()
        {
            WindowManager.ActivatePreviousTab();
        }

        private static void ActivateNextTab()
        {
            WindowManager.ActivateNextTab();
        }



        #endregion

        #region Core IDE

        /// <summary>
        /// Sets the project file-name macros and then renames the desktops from the expanded
        /// project_name macro.
        /// </summary>
        internal static void SetProjectFile(string _projectFilePath)
        {
            DefaultMacros.SetProjectFileNameMacros(_projectFilePath);

            // Despite the variable name, this holds the project name from the freshly set macros,
            // which is why the macros must be set first.
            string username = MacroExpansion.Expand("${project_name}");

            // While a project is queued for conversion, desktop titles are left unchanged.
            if (!string.IsNullOrWhiteSpace(ProjectToBeConverted))
            {
                //do nothing if we're loading a project to be converted
            }
            else
            {
                Desktop desktop = DesktopManager.Get(DesktopManager.PrimaryDesktop);
                if (desktop != null)
                {
                    string title = desktop.Title;
                    // Keeps everything from the last separator onward, so the old name is dropped
                    // and the suffix is kept; e.g. "Old<sep>tail" becomes "<sep>tail" and then
                    // "Name<sep>tail" once the new name is prepended.
                    title = title.Substring(title.LastIndexOf(WINDOW_NAME_SEPARATOR, StringComparison.InvariantCulture));

                    desktop.Title = string.Format("{1}{0}", title, username);

                    // Every other desktop's title is replaced by just the project name, without
                    // the suffix.
                    foreach (int deskId in WindowManager.Desktops)
                    {
                        Desktop drk = DesktopManager.Get(deskId);
                        if (drk != null && drk != desktop)
                        {
                            drk.Title = username;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Requests exit rather than performing it: Run's loop sees Exiting and winds down; restart
        /// and start-arguments state set here are read by Run after the loop.
        /// </summary>
        public static void Shutdown(bool _restart = false, bool _keepStartArgs = false, bool _sendAnalytic = false)
        {
            Exiting = true;
            if (_restart)
                m_isRestarting = true;

            // Unless told to keep them, the start arguments are reset to a single empty string, so
            // a restart launches without the original command line.
            if (!_keepStartArgs)
                ms_StartArgs = new string[1] { "" };

            if (_sendAnalytic)
            {
                // Session time is floored to whole minutes; e.g. 90.7 minutes is reported as 90.
                int runTimeInMinutes = (int)Math.Floor(RunTimers.SessionTime().TotalMinutes);

                // Parameters are flat name/value pairs in order:
                // "duration","90","restart","false", then any run counts and the package-file
                // entry.
                List<string> analyticParams = new List<string>();
                analyticParams.Add("duration");
                analyticParams.Add(runTimeInMinutes.ToString());
                analyticParams.Add("restart");
                analyticParams.Add(_restart ? "true" : "false");

                if (RunLog != null)
                    analyticParams.AddRange(RunLog.GetRunCounts());

                string gmpmPackageJson = PreferencesManager.Get<string>("machine.GMPM.packagesFile", false);
                if (!string.IsNullOrEmpty(gmpmPackageJson))
                {
                    analyticParams.Add("gmpm package json");
                    analyticParams.Add(gmpmPackageJson);
                }

                string[] paramsList = analyticParams.ToArray();

                Analytics_Send("end_session", paramsList);
            }
        }

        /// <summary>
        /// Tears down the IDE after Run returns: closes remaining desktops, clears caches and frees
        /// subsystems in sequence, then kills child processes.
        /// </summary>
        private static void Destroy()
        {
            foreach (int deskId in WindowManager.Desktops)
            {
                Desktop desktop = WindowManager.GetDesktop(deskId);

                // Each desktop is selected before it is closed so the close acts on it; desktops
                // already exiting are skipped.
                if (desktop != null && !desktop.IsExiting)
                {
                    WindowManager.SelectDesktop(deskId);
                    WindowManager.CloseDesktop(deskId);
                }
            }

            UserPrefs.GeneralSettings.DeleteTempDirectories(false);
            UserPrefs.GeneralSettings.DeleteAssetCacheDirectories(false);
            UserPrefs.GeneralSettings.DeleteIDECacheDirectory(false);
            yyWebServer.Dispose();
            UnblockShutdown();
            // The updater is launched before child processes are killed, and records its own
            // process id so the kill pass below leaves it running.
            TriggerUpdater();
            ProjectTool.EnsureResourceTypesListFileDeleted();
            SteamInterface.Shutdown();

            DnDManager.Free();

            RuntimeFeedManager.SaveFeedData();
            RunTimers.Shutdown();
            RunLog.Shutdown();
            SourceControl.Quit();
            WacomTabletManager.Free();

            InspectorManager.Free();
            Scene.Destroy();
            GoToManager.Free();
            TextEditorManager.Quit();
            PluginManager.Quit();
            FileSystem.Quit();
            Memory.Quit();

            WindowManager.Quit(false);
            SystemPlatform.Shutdown();

            try
            {
                // Child processes are only hunted on native Windows, since the lookup uses WMI;
                // under WINE CheckIfRunningOnWINE returns non-null and this is skipped.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // close all other runtimes started by this IDE
                    if (Platform.CheckIfRunningOnWINE() == null) // null means running natively
                    {
                        KillAllProcessesSpawnedBy((uint)Process.GetCurrentProcess().Id);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here is printed but does not stop shutdown, as this is the last step.
                YYDebug.PrintException("Shutdown", e);
            }
        }

        /// <summary>
        /// Launches the installer recorded by UpdateIDEOnExit, on Windows or macOS only; nothing
        /// happens unless m_isUpdating is set.
        /// </summary>
        private static void TriggerUpdater()
        {
            if (m_isUpdating)
            {
                switch (Platform.OSType)
                {
                case OSType.Windows:
                    try
                    {
                        string installDir = MacroExpansion.Expand("${program_dir_name}");
                        string installerFilename = m_updateFilename;
                        // The launcher path is the entry assembly's location with an .exe
                        // extension, passed to the updater along with the install directory.
                        string launcherExeFile = RalvoVel.ChangeExtension(Assembly.GetEntryAssembly().Location, ".exe");

                        string updaterSourceFile = new Packages.WindowsUpdaterLocator().FindTool();
                        if (!string.IsNullOrEmpty(updaterSourceFile))
                        {
                            string updaterFile = RalvoVel.Combine(MacroExpansion.Expand("${runtimeBaseLocation}"), RalvoVel.GetFileName(updaterSourceFile));
                            // File.Copy without overwrite fails if the target exists, so any
                            // previous copy is deleted first.
                            if (File.Exists(updaterFile))
                            {
                                File.Delete(updaterFile);
                            }
                            File.Copy(updaterSourceFile, updaterFile);


                            // bool.ToString gives "True" or "False", which becomes the last
                            // argument on the updater's command line.
                            string args = m_isRestarting.ToString();
                            // The installer and launcher paths are quoted so spaces survive, while
                            // the install directory is passed unquoted.
                            string cmdline = installDir + " \"" + installerFilename + "\" \"" + launcherExeFile + "\" " + args;

                            Log.WriteLine(eLog.Developer, "Running Updater :- {0} {1}", updaterFile, cmdline);
                            // ShellExecute with the runAs verb asks Windows to run the updater
                            // elevated.
                            Process updaterProc = Process.Start(new ProcessStartInfo(updaterFile, cmdline) { UseShellExecute = true, Verb = "runAs" });

                            if (updaterProc != null)
                            {
                                // The list is reset to just the updater's id so
                                // KillAllProcessesSpawnedBy skips it during Destroy.
                                m_processesToIgnore.Clear();
                                m_processesToIgnore.Add(updaterProc.Id);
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
                case OSType.MacOS:
                    try
                    {
                        // The Mac update script will be run with admin privileges, so it can't know what environment
                        // the GM IDE is run in. Just set up script to set the right relevant vars for it
                        string updateVarsFile = RalvoVel.Combine(RalvoVel.GetDirectoryName(m_updateFilename), "gm_install_vars.sh");
                        // The script runs elevated without the IDE's environment, so the update
                        // and restart flags are written to a vars file next to the installer for
                        // it to source.
                        StringBuilder updateVarsContent = new StringBuilder();
                        updateVarsContent.AppendLine("export GM_UPDATE=1");
                        updateVarsContent.AppendFormat("export GM_RESTART={0}", m_isRestarting ? "1" : "0");
                        updateVarsContent.AppendLine();
                        File.WriteAllText(updateVarsFile, updateVarsContent.ToString());

                        ProcessStartInfo updater = new ProcessStartInfo();
                        updater.FileName = "/usr/bin/osascript";
                        updater.ArgumentList.Add("-e");
                        // The package path is escaped for the nested shell and AppleScript quoting
                        // before being put into the do shell script string.
                        updater.ArgumentList.Add("do shell script \"installer -pkg " + EscapeOSAScriptFilename(m_updateFilename) + " -target /Applications\" with prompt \"GameMaker\" with administrator privileges");
                        Log.WriteLine(eLog.Developer, "Running Updater :- {0} {1}", updater.ArgumentList[0], updater.ArgumentList[1]);
                        // The same flags are also set on the osascript process environment, in
                        // addition to the vars file.
                        updater.EnvironmentVariables["GM_UPDATE"] = "1";
                        updater.EnvironmentVariables["GM_RESTART"] = m_isRestarting ? "1" : "0";
                        Process.Start(updater);
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(eLog.Critical, "an exception occurred while attempting to launch the updater\n{0}", e);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Intercepts closing of the primary desktop while a project is open and routes it through
        /// request_exit_ide, so unsaved-change handling can run; other desktops, or no project,
        /// close normally.
        /// </summary>
        private static void OnDesktopClosing(object sender, CancelEventArgs e)
        {
            if (sender != DesktopManager.Get(DesktopManager.PrimaryDesktop))
                return;

            if (ProjectManager.Current == null)
                return;

            // Cancelled before the input check, so while input is blocked the close is swallowed
            // and nothing else happens.
            e.Cancel = true;

            if (WindowManager.InputBlocked > 0)
                return;

            ((Desktop)sender).BringToFront();

            // The restart flag is passed along so the exit request keeps restart intent.
            Command.execute("request_exit_ide", m_isRestarting);
        }

        /// <summary>
        /// Brings the desktop holding the gadget to front, restoring it first if minimised; -1 from
        /// FindContainingDesktop means no desktop holds it and nothing is done.
        /// </summary>
        public static void BringDesktopToFrontForGadget(GUIBase _guiGadget)
        {
            int containingDesktop = WindowManager.FindContainingDesktop(_guiGadget);
            if (containingDesktop > -1)
            {
                Desktop desktop = DesktopManager.Get(containingDesktop);
                if (desktop != null && desktop.WindowState == global::Core.CoreOS.Graphics.WindowState.Minimised)
                {
                    desktop.WindowState = global::Core.CoreOS.Graphics.WindowState.Restored;
                }

                DesktopManager.BringToFront(containingDesktop);
            }
        }

        /// <summary>
        /// Main frame loop. Each pass handles input and platform events, updates and dispatches per
        /// desktop, lays out, animates, ticks timers, decides on exit, removes closed desktops and
        /// draws. After the loop it handles logout, closes the project and may respawn the IDE.
        /// </summary>
        private static void Run()
        {
            foreach (int deskId in WindowManager.Desktops)
            {
                // Only desktops present when Run starts get the closing handler.
                WindowManager.GetDesktop(deskId).Closing.DoEveryTime(OnDesktopClosing);
            }

            DesktopRemovals.Clear();

            bool bWasDirty = false;

            while (!Exiting)
            {
                WindowManager.Tick();
                WindowManager.TickMouse();

                SystemPlatform.Update();

                WindowManager.TickKeyboard();
                
                WaitForTick();
                
                // Checked after waiting for the tick so a desktop closing or a Shutdown during
                // input handling stops the frame before any update work.
                if (WindowManager.Desktops.Count <= 0 || Exiting)
                    break;

                // The icon-cache listener is attached the first frame IconCache exists, then the
                // flag is cleared so it is only added once.
                if (sm_needToSetIconCacheUpdateListener)
                {
                    if (IconCache != null)
                    {
                        sm_needToSetIconCacheUpdateListener = false;
                        IconCache.AddListener(OnIconCacheUpdatedImageFile);
                    }
                }

                CachedTextureManager.TickTheCachedTextureManager();

                Tick();

                WindowManager.PreProcess(DeltaTime);

                // A missing project counts as clean.
                bool bIsProjectDirty = ProjectManager.Current?.isDirty ?? false;

                // Titles are only touched on frames where dirtiness changed since the last update.
                bool sendDirtynessToDesktop = (bIsProjectDirty != bWasDirty);

                // Iterates a copy, so event dispatch that adds or removes desktops doesn't disturb
                // the loop.
                foreach (int deskId in WindowManager.Desktops.ToArray())
                {
                    Desktop desktop = WindowManager.GetDesktop(deskId);

                    if (desktop == null || desktop.IsExiting)
                        continue;

                    desktop.DoUpdate();


                    // Each desktop is selected before its events are dispatched, so dispatch
                    // applies to that desktop.
                    WindowManager.SelectDesktop(deskId);
                    WindowManager.DispatchEvents();

                    if (sendDirtynessToDesktop)
                    {
                        // Update the title bar with the changes
                        if (desktop.Title.EndsWith("*", StringComparison.InvariantCulture))
                        {
                            desktop.Title = desktop.Title.Remove(desktop.Title.LastIndexOf("*", StringComparison.InvariantCulture));
                        }

                        if (bIsProjectDirty)
                        {
                            desktop.Title = desktop.Title + "*";
                        }

                        bWasDirty = bIsProjectDirty;
                    }
                }

                WindowManager.PostInput();

                // Layout runs per desktop after all input is handled, and is skipped once exit has
                // begun.
                foreach (int deskId in WindowManager.Desktops)
                {
                    Desktop desktop = WindowManager.GetDesktop(deskId);

                    if (desktop == null || desktop.IsExiting)
                        continue;

                    if (!Exiting)
                    {
                        WindowManager.SelectDesktop(deskId);
                        WindowManager.UpdateLayout();
                    }
                }

                WindowManager.PostLayout();

                AnimationManager.Tick();

                // Desktops already exiting, or all desktops once the IDE is exiting, are queued
                // for removal.
                foreach (int deskId in WindowManager.Desktops)
                {
                    Desktop desktop = WindowManager.GetDesktop(deskId);

                    if (desktop == null || desktop.IsExiting || Exiting)
                        DesktopRemovals.Add(deskId);
                }

                TimerManager.Tick(DeltaTime);
                WindowManager.Process(DeltaTime);

                Command.execute("ide_tick");

                // The IDE exits when every desktop is being removed, or when the primary desktop
                // is among them.
                if (DesktopRemovals.Count == WindowManager.Desktops.Count)
                {
                    // all desktops exiting
                    Exiting = true;
                }
                else
                {
                    // check whether the main desktop is exiting
                    foreach (int deskId in DesktopRemovals)
                    {
                        if (DesktopManager.PrimaryDesktop == deskId)
                        {
                            // main desktop exiting - IDE exits
                            Exiting = true;
                        }
                    }
                }

                // Removal and drawing only happen while the IDE is still running; on exit the
                // queued desktops are left for Destroy.
                if (!Exiting)
                {
                    foreach (int desktop in DesktopRemovals)
                    {
                        WindowManager.RemoveDesktop(desktop);
                    }
                    DesktopRemovals.Clear();

                    {
                        bool bNoSecondaryDesktopsWithMouseHover = true;

                        DesktopManager.ValidateBackBuffer(false);

                        // Desktops are drawn in depth order and minimised ones are skipped.
                        foreach (int deskId in DesktopManager.DesktopDepthOrder)
                        {
                            if (WindowManager.GetDesktop(deskId).WindowState != global::Core.CoreOS.Graphics.WindowState.Minimised)
                            {
                                if (DisplayDesktop(deskId))
                                    bNoSecondaryDesktopsWithMouseHover = false;
                            }
                        }

                        // Make sure the vertex manager flushes its buffers if required
                        if (!bNoSecondaryDesktopsWithMouseHover)
                        {
                            // Vertex buffers are only flushed when DisplayDesktop returned true
                            // for at least one desktop.
                            VertexManager.Tick();
                        }
                    }
                }

                // A fatal error flagged elsewhere is raised here via the fatal_error command,
                // once, then the flag is cleared.
                if (RaiseFatalError)
                {
                    Command.execute("fatal_error", FatalErrorException);
                    RaiseFatalError = false;
                }

                GPUBaseTexture.ReleaseGarbageHandles();

                UserIdleTimeActionManager.Tick();

                LayoutManager.Tick();
            }

            // Logout happens if the machine preference or ForceLogoutOnExit is set, only when not
            // restarting and no more than one IDE instance is running.
            bool logout = PreferencesManager.Get("machine.General Settings.LogoutOnExit", false);
            try
            {
                // Don't logout if there are running IDE instances
                int pcount = ProcessHelper.GetIDEInstanceCount();

                Log.WriteLine(eLog.Developer, "IDE Exiting: bLogout={0}:ForceLogoutOnExit={1}:m_isRestarting={2}:pcount={3}:m_isUpdating={4}",
                    logout, ForceLogoutOnExit, m_isRestarting, pcount, m_isUpdating);

                logout |= ForceLogoutOnExit;

                // asked to log out and not restarting
                // and no other projects open
                if (logout && m_isRestarting == false && pcount <= 1)
                {
                    UserManager.Logout(true);
                }
            }
            catch (Exception)
            {
                // If the instance count can't be read, the state is logged with the count as
                // unknown and no logout is attempted.
                Log.WriteLine(eLog.Developer, "IDE Exiting: bLogout={0}:ForceLogoutOnExit={1}:m_isRestarting={2}:pcount=unknown:m_isUpdating={3}",
                         logout, ForceLogoutOnExit, m_isRestarting, m_isUpdating);
            }

            if(DLLCheckFailed)
            {
                Log.WriteLine(eLog.Critical, "Fatal Error: Program is corrupt, please reinstall");
            }

            DoCloseProject(false);

            // A plain restart respawns the IDE; when an update is pending the installer handles
            // restart instead.
            if (m_isRestarting && !m_isUpdating)
            {
                // "-restart" is appended only if absent, so repeated restarts don't stack it.
                if (ms_StartArgs.FirstOrDefault(_arg => _arg == "-restart") == null)
                    ms_StartArgs = ms_StartArgs.Concat(new [] { "-restart" }).ToArray();

                if ((m_emergencyRestartError != null))
                    Log.WriteLine(eLog.Developer, "*Emergency Restart*: " + m_emergencyRestartError);

                SpawnNewIDE(ms_StartArgs);
            }

            Command.execute("stop_program");
        }
        #endregion

        /// <summary>
        /// Kills every descendant of the given process, depth first: each child's own children are
        /// killed before the child itself, while the parent id still links them.
        /// </summary>
        private static void KillAllProcessesSpawnedBy(uint parentProcessId)
        {
            Log.WriteLine(eLog.Critical, "Finding processes spawned by process with Id [" + parentProcessId.ToString() + "]");

            // find processes spawned by parent
            ManagementObjectCollection processCollection = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ParentProcessId=" + parentProcessId.ToString()).Get();

            // An empty result means no children, which ends the recursion.
            if (processCollection.Count > 0)
            {
                Log.WriteLine(eLog.Critical, "Killing [" + processCollection.Count.ToString() + "] processes spawned by process with Id [" + parentProcessId.ToString() + "]");

                foreach (ManagementBaseObject childProcessObj in processCollection)
                {
                    uint processId = (uint)childProcessObj["ProcessId"];

                    bool bShouldIgnore = m_processesToIgnore.Contains((int)processId);

                    // if identified process is not current process then recurse
                    if (!bShouldIgnore && (int)processId != Process.GetCurrentProcess().Id)
                    {
                        // recurse on the found process
                        KillAllProcessesSpawnedBy(processId);

                        try
                        {
                            // get the child process with id we found
                            Process childProcess = Process.GetProcessById((int)processId);

                            // kill it
                            Log.WriteLine(eLog.Critical, "Killing child process [" + childProcess.ProcessName + "] with Id [" + processId.ToString() + "]");
                            childProcess.Kill();
                        }
                        catch (Exception ex)
                        {
                            // An already exited process is logged as not running; any other
                            // failure is logged in full. Either way the loop continues with the
                            // next child.
                            if (ex.Message.Contains("is not running"))
                            {
                                Log.WriteLine(eLog.Critical, $"Process [{processId}] is not running and can't be killed");
                            }
                            else
                            {
                                Log.WriteLine(eLog.Critical, $"Error killing child process: {ex}");
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Only with the update-process feature enabled; the pending-update flag follows whether
        /// the installer file exists, and the filename is kept only when it does.
        /// </summary>
        public static void UpdateIDEOnExit(string _installerFilename)
        {
            if (IsFeatureEnabled("update-process"))
            {
                m_isUpdating = File.Exists(_installerFilename);
                if (m_isUpdating)
                    m_updateFilename = _installerFilename;
            }
        }

        /// <summary>
        /// Escapes a path for the shell command inside the AppleScript string: letters, digits and
        /// / . _ - pass through; each other character gets two backslashes in front, and a quote or
        /// backslash gets one more of its own. E.g. "My Game.pkg" becomes My\\ Game.pkg (two
        /// backslashes before the space).
        /// </summary>
        static string EscapeOSAScriptFilename(string _filename)
        {
            // We'll double escape each character the shell treats specially. We don't need to double escape
            // each character because the ProcessStartInfo will do a first escape.
            // Anyway double escape whole string breaks both bash and osascript.
            // http://ss64.com/osx/syntax-quoting.html
            StringBuilder b = new StringBuilder();
            foreach (char c in _filename)
            {
                if (!char.IsLetterOrDigit(c) && c != '/' && c != '.' && c != '_' && c != '-')
                {
                    b.Append("\\\\");
                    b.Append((c == '"' || c == '\\') ? "\\" + c : c.ToString());
                }
                else
                {
                    b.Append(c);
                }
            }
            return b.ToString();
        }
    }
}
