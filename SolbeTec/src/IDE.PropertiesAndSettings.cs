/*
 * Holds the IDE's startup entry point and much of its shared static state: feature gates,
 * analytics routing, the developer-only menu, debug-server switches, the DPI safety net, and
 * loading of default and skin settings. Execute sets up region and culture, then runs Initialise,
 * Run and Destroy in that order, and turns any escaping exception into a log entry, a fatal
 * warning and a stack dump. Most settings end up in MacroExpansion. The debug-server toggles, the
 * signed defaults files and the skin file each add macros that later ${name} expansions read.
 * PreferencesManager is the other shared store: the developer menu writes tool paths into it, and
 * a change listener re-applies debug-server macros whenever those preferences change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Core.CoreOS.FileAPI;
using Core.CoreOS.System;
using SharpFont;
using MQTTnet;
using MQTTnet.Exceptions;
using MQTTnet.Protocol;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Semver;
using Steamworks;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Timers;
using SolbeTec.User;
using SolbeTec.User.Steam;
using SolbeTec.User.Survey;
using SolbeTec.Utils;
using QRCoder;

using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Runtime;
using Core.CoreOS.System;

#pragma warning disable 0168

namespace SolbeTec
{
    /// <summary>
    /// Central management class for the IDE. Interacts with CoreOS and Plugins within the running process.
    ///
    /// @ingroup IDE
    /// </summary>
    public static partial class IDE
    {
        private const string WINDOW_NAME_SEPARATOR = " - ";

        private static SolbeTec.GUI.Gadgets.ConfirmDialog m_systemFontChangeDialog;

        private static string[] ms_StartArgs;

        /// <summary>
        /// Desktop that RemoveDebugMenu and InitDebugMenu look up to find the chrome and master
        /// menu bar that carry the developer menu.
        /// </summary>
        public static int MasterDesktopID = 2;

        

        public static string OSVersionNumber;

        /// <summary>
        /// IsMainThread compares against this. Until it is assigned, its default of 0 matches no
        /// managed thread id, so IsMainThread is false on every thread.
        /// </summary>
        private static int MainThreadId;

        public static ScriptLangSelectDialog ScriptLangSelect { get; private set; }

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == MainThreadId;

        public static bool ForceLogoutOnExit { get; set; }

        /// <summary>
        /// Null until assigned. PushCursor and RemoveCursor call through it without a check, while
        /// InputBlocked guards against null and reports false.
        /// </summary>
        public static SolbeTec.GUI.WindowManager WindowManager { get; private set; } = null;
        public static SolbeTec.Packages.IAvailablePackageChecker AvailablePackageChecker { get; set; } = new SolbeTec.Packages.StubAvailablePackageChecker();

        public static RunTimer RunTimers { get; private set; }

        /// <summary>
        /// Returns the id that WindowManager hands out for the pushed cursor; pass that same id to
        /// RemoveCursor to undo the push.
        /// </summary>
        public static int PushCursor(string cursor)
        {
            return WindowManager.PushCursor(cursor);
        }

        public static void RemoveCursor(int cursor)
        {
            WindowManager.RemoveCursor(cursor);
        }

        private static List<int> DesktopRemovals = new List<int>();

        /// <summary>
        /// Runs userAction at most once, after the next completed layout restore, unless the
        /// project closes first. Both lambdas capture the same userAction variable. The restore
        /// handler swaps it out for null with Interlocked.Exchange, so only one caller can ever get
        /// a non-null action. The close handler nulls it, so a restore that finishes after the
        /// project closed finds nothing to run.
        /// </summary>
        public static void OnCompleteLayoutRestoreDo(Action userAction)
        {
            OnCompleteLayoutRestore.DoOnce(
                () => {
                    var ua = Interlocked.Exchange(ref userAction, null);
                    ua?.Invoke();
                });
            OnProjectClosed.DoOnce(() => {
                Volatile.Write(ref userAction, null);
            });
        }

        public static bool DLLCheckFailed { get; set; } = false;

        public static TimeSpan DeltaTime { get; private set; }

        /// <summary>
        /// WindowManager keeps InputBlocked as a counter, so any positive count means input is
        /// blocked.
        /// </summary>
        public static bool InputBlocked => WindowManager != null ? (WindowManager.InputBlocked > 0) : (false);

        public static FontTTF Font { get; private set; }

        public static string ms_SetStartUpLanguage { get; private set; }

        public static bool Exiting { get; private set; }
     



        private static Exception FatalErrorException = null;

        /// <summary>Whether or not running in debugger mode.</summary>
        public static bool Debugging
        {
            get
            {
                return m_debugging;
            }
            // Each assignment of true, even when debugging is already on, stamps a new
            // DebugSessionStarted. The change event fires on every assignment, including false to
            // false, but only when someone listens.
            set
            {
                m_debugging = value;
                if (value)
                {
                    DebugSessionStarted = DateTime.Now;
                }
                if (OnDebuggingChanged.HasListeners)
                    OnDebuggingChanged.Throw();
            }
        }

        private static bool m_debugging = false;

        public static Analytics Analytics = new Analytics();
        public static DateTime StartedAt;
        public static DateTime CurrentDay;
        public static IMqttClient MqttClient = null;

        /// <summary>
        /// Execute fills this with the three-letter ISO region code of the machine's current
        /// region, for example "GBR".
        /// </summary>
        public static string RegionEnv;

        /// <summary>
        /// Supplies the user and licence used to route run analytics and to decide whether the
        /// developer menu appears.
        /// </summary>
        internal static A.UserAccountManager UserManager = new A.UserAccountManager();
        internal static SurveyManager SurveyManager = new SurveyManager();
        internal static RunLogger RunLog = new RunLogger();

        /// <summary>
        /// Created lazily by the CurrentUser getter.
        /// </summary>
        private static User.CurrentUser m_currentUser;

        /// <summary>
        /// 2048 MB, that is 2 GiB.
        /// </summary>
        private const long kMinRuntimeDriveSpaceMB = 2048L;

        public static DateTime DebugSessionStarted { get; private set; }

        public static IBookmarkManager BookmarkManager { get; internal set; }



        public static IIconCache IconCache { get; internal set; }

        public static bool Restarted => m_didRestart;

        public static bool IsCodeEditor2Enabled { get; private set; } = false;

        public static bool ProjectClosing { get; private set; } = false;
        public static bool DiscardChanges { get; private set; } = false;

        public static bool FoundOldiOSIcons { get; set; } = false;

        /// <summary>
        /// Always null, so callers get no default import folder from here.
        /// </summary>
        public static string DefaultFileImportPath
        {
            get
            {
                return null;
            }
        }

        public static bool SteamInitialised => SteamInterface.IsInitialised;

        public static string DefaultFont
        {
            get
            {
                return m_defaultFont;
            }
            // A value equal to the current font, or one FontManager rejects, is ignored silently.
            // OnDefaultFontChanged therefore fires only when an accepted, different font name is
            // stored.
            set
            {
                if (m_defaultFont == value)
                    return;
                if (!FontManager.ValidateFontByName(value))
                    return;
                m_defaultFont = value;
                OnDefaultFontChanged.Throw(value);
            }
        }

        /// <summary>
        /// Read from the entry assembly's version on each access, not cached.
        /// </summary>
        public static Version IDEVersion { get { return Assembly.GetEntryAssembly().GetName().Version; } }
        /// <summary>Runtimes at or below this version are hidden unless installed, and refused for builds.</summary>
        public static Version MinimumRuntimeVersion { get; set; } = new Version(0, 0);
        public static bool IsBeta { get; internal set; }
        public static bool IsNewBeta { get; internal set; }
        public static bool IsLTS { get; internal set; }

        public enum eBuildType {
            Unknown,
            Dev,
            LTS,
            Beta,
            Prod
        }
        /// <summary>
        /// Classifies the build by testing fixed strings in order. An exact match of the version
        /// text with the literal gives Dev, then suffix tests on a fixed name are tried, and Prod
        /// is the fallback when none match.
        /// </summary>
        public static eBuildType GetIDEBuildType() {
            if (IDEVersion.ToString() == "99.99.99.99" || ("GameMakerStudio2".EndsWith("-Dev"))) {
                return eBuildType.Dev;
            } else if ("GameMakerStudio2".EndsWith("-LTS")) {
                return eBuildType.LTS;
            } else if ("GameMakerStudio2".EndsWith("-Beta")) {
                return eBuildType.Beta;
            } else {
                return eBuildType.Prod;
            }
        }

        public static bool IsDevSkinReload { get; set; } = false;
        public static bool IsOptedIntoBeta { get; private set; } = false;

        public static List<RuntimeEntry> Runtimes { get; private set; }

        /// <summary>
        /// Internal developers always pass. Everyone else needs the "cronus" flag, which counts as
        /// off when unknown. Each read goes through CurrentUser, which verifies the user every
        /// time.
        /// </summary>
        public static bool GMRT_FeatureAllowed {
            get {
                return IDE.CurrentUser.InternalDeveloper || IDE.IsFeatureEnabled("cronus", false);
            }
        }

        /// <summary>
        /// Unlike the other gates, two flags can open this one: "package-manager" or "cronus".
        /// </summary>
        public static bool PackageManager_FeatureAllowed {
            get { 
                return IDE.CurrentUser.InternalDeveloper || IDE.IsFeatureEnabled("package-manager", false) || IDE.IsFeatureEnabled("cronus", false);
            }
        }

        public static bool Reddit_FeatureAllowed {
            get {
                return IDE.CurrentUser.InternalDeveloper || IDE.IsFeatureEnabled("reddit", false);
            }
        }

        public static bool AlternativeScriptLanguage_FeatureAllowed {
            get {
                return IDE.CurrentUser.InternalDeveloper || IDE.IsFeatureEnabled("alternative-script-language", false);
            }
        }

        /// <summary>
        /// No internal-developer bypass here; only the feature flag decides.
        /// </summary>
        public static bool IsWorkspaceAreaTilingEnabled { get => IsFeatureEnabled("workspace-area-tiling", false); }

        public const string ProjectOpenedAnalytic = "open_project";
        public const string ProjectImportedAnalytic = "import_project";

        
        public static double BatteryFPS
        {
            get { return m_BatteryFPS; }
            private set { m_BatteryFPS = value; }
        }
        public static double NotActiveFPS
        {
            get { return m_NotActiveFPS; }
            private set { m_NotActiveFPS = value; }
        }

        public static User.CurrentUser CurrentUser
        {
            // Creates the user object on first access and calls Verify on every access, so each
            // read of CurrentUser re-runs verification.
            get
            {
                if (m_currentUser == null)
                {
                    m_currentUser = new User.CurrentUser();
                }
                m_currentUser.Verify();
                return m_currentUser;
            }
        }

        public static bool ProjectWasConverted { get; private set; }

        /// <summary>
        /// Contains no await, so the refresh runs synchronously on the caller's thread and the
        /// result comes back in an already-completed task.
        /// </summary>
        public static async Task<int> RefreshSSOAccessToken()
        {
            return UserManager.RefreshAccessToken();
        }

        /// <summary>
        /// The run is always written to RunLog, including the runtime name and debug flag. The
        /// remote event is sent through exactly one channel: Analytics_Send when the user's licence
        /// uses analytics, otherwise MQTT. A missing user or licence makes useAnalytics null,
        /// GetValueOrDefault turns that into false, and MQTT is used. The platform is lowercased,
        /// so "Windows" is sent as "windows".
        /// </summary>
        public static void LogRunAnalytic(string _platform, string _runtime, bool _bDebug)
        {
            RunLog.LogRun(_platform, _runtime, _bDebug);
            bool? useAnalytics = UserManager.GetUser()?.License?.UsesAnalytics();
            if (useAnalytics.GetValueOrDefault())
            {
                Analytics_Send("Run", new string[] { "platform", _platform.ToLower() });
                return;
            }
            MqttSend("Run", new string[] { "platform", _platform.ToLower() });
        }

        /// <summary>
        /// Only records that help was opened in the run log; method and context are not passed on.
        /// </summary>
        public static void SendHelpAnalytic(string _method, string _context)
        {
            RunLog.LogManualHelpOpened();
        }

        public static void LogEditorUsageAnalytic(string _param, bool _isEditor)
        {
            RunLog.LogEditorUsage(_param, _isEditor);
        }

        public static void LogUsageCountAnalytic(string _param)
        {
            RunLog.LogUsage(_param);
        }

        internal static void ProcessStartupLoading()
        {
        }

        /// <summary>
        /// Installs the local file system with a threaded queue that allows one active file task,
        /// so queued file operations run one at a time. This must happen before FileSystem calls
        /// such as FileExists in the developer menu.
        /// </summary>
        internal static void CreateFileSystem()
        {
            FileSystem.Initialise(new FileSystem_Local_NonAsync(new SolbeTec.Core.Utils.FileAPI.ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI()));
        }
        /// <summary>
        /// Prefixes the runner source root for paths that are dependent on IDE runtime or release deployment modes.
        /// </summary>
        /// <param name="settingPath">Absolute path setting that require prefixing.</param>
        /// <returns>Complete absolute path.</returns>
        private static string PrefixSourceRoot(string settingPath)
        {
            // Just making sure we don't put a "/" in the middle of our absolute paths
            return FileSystem.PlatformSafePath(RalvoVel.Combine(PreferencesManager.Get<string>("machine.General Settings.Paths.Debug.RunnerSourceRoot", false), settingPath));
        }

        /// <summary>
        /// Prefixes the runner tools source root for paths that are dependent on IDE runtime or release deployment modes.
        /// </summary>
        /// <param name="settingPath">Absolute path setting that require prefixing.</param>
        /// <returns>Complete absolute path.</returns>
        private static string PrefixSourceRootTools(string settingPath)
        {
            // Just making sure we don't put a "/" in the middle of our absolute paths
            return FileSystem.PlatformSafePath(RalvoVel.Combine(PreferencesManager.Get<string>("machine.General Settings.Paths.Debug.RunnerSourceRootTools", false), settingPath));
        }

        /// <summary>
        /// Macros are expanded only to check that the file exists. The unexpanded text is what gets
        /// stored, so a value such as "${igor_path}" stays symbolic in preferences and is resolved
        /// again each time it is used.
        /// </summary>
        private static void DeveloperRuntimeMenu_TrySetFullPath(string settingCategory, string pathForPreferences)
        {
            string pathForValidation = MacroExpansion.Expand(pathForPreferences);
            FileSystem.FileExists(
                    pathForValidation,
                    (result, _) => {
                        // Only an OK result stores the preference and restarts the IDE to apply
                        // it. A missing file is just logged, and a failed check raises an error
                        // notification instead.
                        if (result is FileError error && error == FileError.OK) {
                            PreferencesManager.Set(settingCategory, pathForPreferences);
                            IDE.Debugging_RestartIDE();
                        } else {
                            SolbeTec.Core.Utils.Log.WriteLine(eLog.Developer, "Developer Override File does not exist at: " + pathForValidation, pathForPreferences);
                        }
                    },
                    (fileErrorCode, _, _) => { NotifyError("Developer Overrides Failed due to error: " + fileErrorCode); }
                );
        }

        /// <summary>
        /// The [Active] marker needs an exact ordinal string match between the stored setting and
        /// fullPath. A stored path that differs only in slashes or letter case shows no entry as
        /// active.
        /// </summary>
        private static void DeveloperRuntimeMenu_AddEntry(ContextMenu targetMenu, string menuLabel, string settingCategory, string fullPath, string currentSetting)
        {
            string stringToShow = currentSetting == fullPath ? menuLabel + " [Active]" : menuLabel; 
            targetMenu.AddEntry(
                stringToShow,
                () => {
                    DeveloperRuntimeMenu_TrySetFullPath(settingCategory, fullPath);
                });
        }

        /// <summary>
        /// Decrements Menu_LastIndex only when an entry was really removed, so it stays in step
        /// with the increment InitDebugMenu makes when it adds the menu.
        /// </summary>
        private static void RemoveDebugMenu()
        {
            SolbeTec.GUI.DesktopDetails dd = SolbeTec.IDE.WindowManager.GetDesktopDetails(IDE.MasterDesktopID);
            if (dd.HasChrome())
            {
                SolbeTec.GUI.Gadgets.MenuBar menubar = dd.MasterMenuBar;
                bool removed = menubar.RemoveBarEntry("debug_id_menu_id");
                if (removed)
                {
                    // remove from the end of the list.
                    dd.Chrome.Menu_LastIndex--;
                }
            }
        }

        /// <summary>
        /// Starts by removing any existing developer menu, so calling this again, for example after
        /// the user changes, does not duplicate it. The menu is then added only for users whose
        /// licence includes "debug.internal" and only when the master desktop has chrome.
        /// </summary>
        public static void InitDebugMenu()
        {
            RemoveDebugMenu();

            User.User user = IDE.UserManager.GetUser();
            if (user != null && user.License.HasAnyLicense("debug.internal"))
            {
                SolbeTec.GUI.DesktopDetails dd = SolbeTec.IDE.WindowManager.GetDesktopDetails(IDE.MasterDesktopID);
                if (dd.HasChrome())
                {
                    SolbeTec.GUI.DesktopChrome Chrome = dd.Chrome;
                    SolbeTec.GUI.Gadgets.MenuBar menubar = Chrome.MasterMenuBar;

                    GUI.Gadgets.MenuBarEntry bookmarkMenu = menubar.FindGadget("debug_id_menu_id", true) as SolbeTec.GUI.Gadgets.MenuBarEntry;
                    // After RemoveDebugMenu this lookup normally finds nothing. The guard still
                    // stops a second menu with the same layout id from being added.
                    if (!(bookmarkMenu is SolbeTec.GUI.Gadgets.MenuBarEntry))
                    {
                        GUI.Gadgets.MenuBarEntry menu = new SolbeTec.GUI.Gadgets.MenuBarEntry();
                        menu.LocalisedLabel = "Developer_Menu_Title";
                        menu.LayoutID = new SolbeTec.GUI.Layout.LayoutID("debug_id_menu_id");
                        // The menu body is built by this delegate rather than up front, so values
                        // such as the current tool paths are read when the delegate runs, not when
                        // the bar entry is created.
                        menu.LazyMenu = () => {
                            SolbeTec.GUI.Gadgets.ContextMenu bookmarks = new SolbeTec.GUI.Gadgets.ContextMenu();

                            bookmarks.AddEntry("Show Debug panel",
                                () => { Plugins.Command.execute("open_debug_info"); });
                            bookmarks.AddEntry("Show Keyboard/Mouse State",
                                () => { Plugins.Command.execute("developer_show_keyboard_state"); } );
                            bookmarks.AddEntry("Reload Images",
                                () => { ImageManager.ReloadAll(); });
                            bookmarks.AddEntry("Check Localised Strings", () => { SolbeTec.GUI.Layout.LayoutManager.CheckLocalisedStrings(); });
                            bookmarks.AddEntry("Plugin Menu",
                                "", "Manage Plugins",
                                () => { Plugins.Command.execute("manage_plugins"); });

                            
                            bookmarks.AddSeparator();

                            bookmarks.AddEntry("Debugger : Attach to Process", () => { Command.execute("debugger_attach_to_program"); });
                            bookmarks.AddSeparator();
                            
                            bookmarks.AddEntry("Undo History",
                                () => { Plugins.Command.execute("open_undo_history"); });

                            bookmarks.AddSeparator();

                            bookmarks.AddSeparator();
                            // For each tool (asset compiler, x64 runner, ARM64 runner, Igor) the
                            // submenu offers three entries for one preference key: a debug build
                            // and a release build under the source root, and a macro that points
                            // back to the runtime-supplied path.
                            bookmarks.AddLazySubMenuEntry("Runtime Paths",
                                () => {
                                    ContextMenu runtimePathOverrides = new ContextMenu();

                                    // A missing setting becomes "" so it matches none of the
                                    // entries, and none is marked active.
                                    string currentCompilerPathSetting = PreferencesManager.GetSetting<string>("machine.General Settings.Paths.Debug.PathToAssetCompiler") ?? "";
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Debug Asset Compiler",
                                        "machine.General Settings.Paths.Debug.PathToAssetCompiler",
                                        IDE.PrefixSourceRootTools("Runner\\GMAssetCompiler\\GMAssetCompiler\\bin\\Debug\\net8.0\\GMAssetCompiler.dll"),
                                        currentCompilerPathSetting);
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides, 
                                        "Use Release Asset Compiler",
                                        "machine.General Settings.Paths.Debug.PathToAssetCompiler",
                                        IDE.PrefixSourceRootTools("Runner\\GMAssetCompiler\\GMAssetCompiler\\bin\\Release\\net8.0\\GMAssetCompiler.dll"),
                                        currentCompilerPathSetting);
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Runtime Asset Compiler",
                                        "machine.General Settings.Paths.Debug.PathToAssetCompiler",
                                        "${asset_compiler_path}",
                                        currentCompilerPathSetting);
                                    
                                    runtimePathOverrides.AddSeparator();

                                    string currentX64RunnerPath = PreferencesManager.GetSetting<string>("machine.General Settings.Paths.DebugRunner.PathToX64Runner") ?? "";
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Debug x64 Runner",
                                        "machine.General Settings.Paths.DebugRunner.PathToX64Runner",
                                        IDE.PrefixSourceRoot("VC_Runner\\x64\\Debug-Zeus\\Runner.exe"),
                                        currentX64RunnerPath);
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Release x64 Runner",
                                        "machine.General Settings.Paths.DebugRunner.PathToX64Runner",
                                        IDE.PrefixSourceRoot("VC_Runner\\x64\\Release-Zeus\\Runner.exe"),
                                        currentX64RunnerPath);
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Runtime x64 Runner",
                                        "machine.General Settings.Paths.DebugRunner.PathToX64Runner",
                                        "${x64_runner_path}",
                                        currentX64RunnerPath);
                                    
                                    runtimePathOverrides.AddSeparator();
                                    
                                    string currentARM64RunnerPath = PreferencesManager.GetSetting<string>("machine.General Settings.Paths.DebugRunner.PathToARM64Runner") ?? "";
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Debug ARM64 Runner",
                                        "machine.General Settings.Paths.DebugRunner.PathToARM64Runner",
                                        IDE.PrefixSourceRoot("VC_Runner\\arm64ec\\Debug-Zeus\\Runner.exe"),
                                        currentARM64RunnerPath);
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Release ARM64 Runner",
                                        "machine.General Settings.Paths.DebugRunner.PathToARM64Runner",
                                        IDE.PrefixSourceRoot("VC_Runner\\arm64ec\\Release-Zeus\\Runner.exe"),
                                        currentARM64RunnerPath);
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Runtime ARM64 Runner",
                                        "machine.General Settings.Paths.DebugRunner.PathToARM64Runner",
                                        "${arm64_runner_path}",
                                        currentARM64RunnerPath);
                                    
                                    runtimePathOverrides.AddSeparator();

                                    string currentIgorPath = PreferencesManager.GetSetting<string>("machine.General Settings.Paths.Debug.PathToIgor") ?? "";
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Debug Igor",
                                        "machine.General Settings.Paths.Debug.PathToIgor",
                                        IDE.PrefixSourceRootTools("Zeus\\Igor\\bin\\Debug\\net8.0\\Igor.exe"),
                                        currentIgorPath);
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Release Igor",
                                        "machine.General Settings.Paths.Debug.PathToIgor",
                                        IDE.PrefixSourceRootTools("Zeus\\Igor\\bin\\Release\\net8.0\\Igor.exe"),
                                        currentIgorPath);
                                    DeveloperRuntimeMenu_AddEntry(
                                        runtimePathOverrides,
                                        "Use Runtime Igor",
                                        "machine.General Settings.Paths.Debug.PathToIgor",
                                        "${igor_path}",
                                        currentIgorPath);
                                    
                                    return runtimePathOverrides;
                                });


                            // Misc stuff
                            bookmarks.AddSeparator();
                            ContextMenu debugTools = bookmarks.AddSubMenu("Debug Tools");
                            debugTools.AddEntry("Font Viewer", () => { Plugins.Command.execute("yy_debug_font_viewer"); });

                            return bookmarks;
                        };

                        // The increment pairs with the decrement in RemoveDebugMenu, so the
                        // chrome's last menu index stays consistent across remove and add cycles.
                        menubar.AddEntry(menu);
                        Chrome.Menu_LastIndex++;

                        // Listeners are told about the changed menu bar only after the entry is in
                        // place.
                        if (GUI.WindowManager.OnMenuUpdated.HasListeners)
                            GUI.WindowManager.OnMenuUpdated.Throw(IDE.WindowManager, menubar);
                    }
                }
            }
        }

        /// <summary>
        /// Adjusts the expanded asset compiler path by OS type. Type 0 swaps ".dll" for ".exe",
        /// types 1 and 2 drop ".dll", and any other type keeps the path unchanged. Replace works on
        /// every occurrence, so ".dll" inside a folder name is rewritten too. For example,
        /// "tools/GMAssetCompiler.dll" becomes "tools/GMAssetCompiler.exe" for type 0 and
        /// "tools/GMAssetCompiler" for types 1 and 2.
        /// </summary>
        public static string GetAssetCompilerEXEPath()
        {
            string assetCompilerPath = MacroExpansion.Expand("${asset_compiler_path}");
            int osType = (int)global::Core.CoreOS.System.Platform.OSType;
            if (osType == 0)
            {
                assetCompilerPath = assetCompilerPath.Replace(".dll", ".exe");
            }
            else if (osType == 1 || osType == 2)
            {
                assetCompilerPath = assetCompilerPath.Replace(".dll", "");
            }
            return assetCompilerPath;
        }

        /// <summary>
        /// Returns false only when Initialise fails. After a normal run, and after any caught
        /// exception, it returns true. Destroy is skipped when Run throws, because the catch takes
        /// over.
        /// </summary>
        public static bool Execute(string[] _args, ipoint startMousePos)
        {
            try
            {
                RegionEnv = RegionInfo.CurrentRegion.ThreeLetterISORegionName;
                // The user's real culture is recorded before the defaults switch to invariant, so
                // it is captured and not lost.
                CurrentUser.SetCulture(System.Globalization.CultureInfo.CurrentCulture);

                // From here on, threads without an explicitly set culture format and parse with
                // the invariant culture, so numbers and dates come out the same on every machine.
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

                DLLCheckFailed = false;
                {
                    if (!IDE.Initialise(_args, startMousePos))
                        return false;

                    IDE.Run();
                    IDE.Destroy();
                }
            }
            catch (System.Exception e)
            {
                // Logging is wrapped in its own try so that a failure while printing the exception
                // cannot stop the fatal warning or the stack dump that follow.
                try
                {
                    Log.WriteLine(eLog.Developer, "--------------------------------------------------------------------------------");
                    Log.WriteLine(eLog.Developer, "IDE Exception: {0}", e.ToString());
                }
                catch (System.Exception innerException)
                {
                    Log.WriteLine(eLog.Developer, "Exception thrown printing exception: {0}", innerException.ToString());
                }

                // MQTT communication, configuration and protocol failures do not get the
                // fatal-error warning, but they still fall through to the stack dump below.
                if (e is MqttCommunicationTimedOutException
                    || e is MqttCommunicationException
                    || e is MqttConfigurationException
                    || e is MqttProtocolViolationException
                    || e is MqttClientNotConnectedException)
                {
                }
                else
                {
                    Log.WriteLine(eLog.Developer, "--------------------------------------------------------------------------------");
                    IDE.FatalErrorWarning(null, null, e, false);
                }

                // A stack dump file is written for every caught exception, whichever branch ran
                // above.
                CrashReporter.WriteStackDumpFile(e);
            }

            return true;
        }

        public static void BootstrapSDL2() {
            SystemPlatform.InitialiseSDL2();
        }

        public static void Bootstrap() {
            SystemPlatform.Initialise();
        }

        /// <summary>
        /// First applies the current value of every debug-server toggle, then adds the default
        /// marketplace macro and runs SetT99Stuff. It also subscribes to preference changes:
        /// changed keys found in DebugServerPrefs get their macros re-applied, and SetT99Stuff runs
        /// again after each batch of changes.
        /// </summary>
        private static void InitDebugPreferences()
        {
            foreach (var toggle in PreferencesManager.Find("machine.General Settings.Debug.Server.*", PrefSearchOptions.individual))
            {
                SetDebugPreferences(toggle.Key, Convert.ToBoolean(toggle.Value.value));
            }
            MacroExpansion.Add("defaultMarketplaceAPIURI", "https://api.vendor.example");
            //update t99 stuff
            SetT99Stuff();
            PreferencesManager.OnChange.DoEveryTime(
                (_list) => {
                    foreach (string s in _list) {
                        if (DebugServerPrefs.ContainsKey(s)) {
                            bool _value = PreferencesManager.Get<bool>(s, false);
                            SetDebugPreferences(s, _value);
                        }
                    }
                    SetT99Stuff();
                }
                );
        }

        /// <summary>
        /// Accepts either the short or the full key. For example, "foo" is looked up as
        /// "machine.General Settings.Debug.Server.foo". A missing setting reads as false.
        /// </summary>
        public static bool IsDebugSetting(string _setting) 
        {
            if (!_setting.StartsWith("machine.General Settings.Debug.Server."))
            {
                _setting = "machine.General Settings.Debug.Server." + _setting;
            }
            return PreferencesManager.Get<bool>(_setting, false);
        }

        /// <summary>
        /// Each DebugServerPrefs entry holds the macro name at index 0, then the off and on values.
        /// When Steam is initialised, the offset of 2 selects the Steam pair instead. For example,
        /// with Steam up and the switch on, entry[4] is used, and with Steam down and the switch
        /// off, entry[1]. Unknown setting names are ignored. The switch must be a boxed bool, or
        /// the cast throws.
        /// </summary>
        private static void SetDebugPreferences(string _settingname, object _switch)
        {
            List<string> entry;

            if (DebugServerPrefs.TryGetValue(_settingname, out entry))
            {
                int offset = SteamInitialised ? 2 : 0;
                string urlpref = (bool)_switch ? entry[offset + 2] : entry[offset + 1];
                MacroExpansion.Add(entry[0], urlpref);
            }
        }


        /// <summary>
        /// Set by CheckForDPIOverride as the largest DPI at which the minimum window size still
        /// fits on the primary display.
        /// </summary>
        public static int MaxSuggestedDPI { get; private set; }
        /// <summary>
        /// Detects if the primary monitor resolution causes the necessity to use a DPI lower than 100% to view things
        /// </summary>
        private static void CheckForDPIOverride()
        {
            Log.WriteLine(eLog.Developer, "Check (1)");
            try
            {
                // A zero width or height means the resolution could not be read. In that case
                // MaxSuggestedDPI is left untouched rather than computed as zero.
                float resX = DesktopManager.CurrentDisplayWidth;
                float resY = DesktopManager.CurrentDisplayHeight;
                if (resX == 0f || resY == 0f)
                {
                    SolbeTec.Core.Utils.Log.WriteLine(eLog.Developer, "Failed to get primary display resolution, skipping DPI safety net");
                    return;
                }

                float leftovers = 0.18f; //exclude space needed (taskbar, user window edges, usual app decorations etc).
                // Keeps 82% of each screen axis and divides it by the minimum window size plus 8,
                // which gives a scale ratio. For instance, a 1920-wide display with a 1000 minimum
                // width gives 1574.4 / 1008, about 1.56.
                float xDpi = (resX * (1f - leftovers)) / (minWindowSizeX + 8);
                float yDpi = (resY * (1f - leftovers)) / (minWindowSizeY + 8);

                // The smaller of the two ratios is applied to the native DPI and truncated.
                // Continuing the example, with a native 96 DPI and height as the larger ratio, the
                // result is (int)(1.56 * 96) = 149.
                MaxSuggestedDPI = (int)(Math.Min(xDpi, yDpi) * DesktopManager.Current.NativeDpiX); //Use for both to keep sizing uniform.
            } catch { 
                SolbeTec.Core.Utils.Log.WriteLine(eLog.Developer, "DPI processing error");
                SolbeTec.Core.Utils.YYDebug.BreakDebugger();
            }
        }

        /// <summary>
        /// Does nothing when no override file exists. Otherwise it disables the override, saves the
        /// file and asks for an IDE restart, because the DPI change only applies after a restart.
        /// </summary>
        private static void ResetDPIToDefault()
        {
            string path = SolbeTec.GUI.Gadgets.Settings.DPIOverrideFile.StandardPath;
            if (File.Exists(path))
            {
                DPIOverrideFile file = DPIOverrideFile.LoadFrom(path);
                file.enabled = false;
                file.Save(path);
                Command.execute("request_restart_ide", "dpi_setting_change", null, null);
            }
        }

        #region SystemSettingsSigning
        
        /// <summary>
        /// Macros only the signed configuration may set: an unsigned defaults file cannot change
        /// the licence, account, feature-flag or server settings.
        /// </summary>
        private static readonly string[] ms_disallowedOverrides =
        {
            "version", "license", "license_email", "licenses_path", "feature_flags_enable",
            "YYLoginURL", "YYLogoutURL", "YYLicenseURL", "YYRegisterURL", "YYProductsURL", "YYTwoStepURL", "YYTokenRefreshURL",
            "YYInternetAvailabilitySites", "accountsURI", "marketplaceURI", "marketplaceAPIURI", "gm_io_api", "gxc_server", "gxc_scopes",
            "oauth_redirect_url", "oauth_opera_server", "updateURI", "runtimeURI", "releaseNotesURI", "runtimeReleaseNotesURI",
        };

        /// <summary>
        /// Hex-encoded text. HexStringToByteArray followed by UTF-8 decoding turns it into the PEM
        /// text that PemReader reads as the verification key.
        /// </summary>
        private const string m_publicKey = "2d2d2d2d2d424547494e205055424c4943204b45592d2d2d2d2d0d0a4d494942496a414e42676b71686b6947397730424151454641414f43415138414d49494243674b4341514541763161573931386c5663326169666c63534f656a0d0a423652504a304a394e6e6f4961664a5a795a50576e772f782b5a46353558524231574a526e464b3049656b2b7171757244756678305659656c6b335850574a5a0d0a647841732b683635687143566e52664c3662454a2f757839564c6f633848702f696d4939626c595357635a503966555536744f554750317631397730395330420d0a2b7a6b44634349796739794b78636c7459647468794738493134776f68506a642f4a62576678336959375378784741432b44454b2f773635343079466a7438530d0a6843325045372f41783461726f3352474b4552465264572b36706e592b637750696849704730725155504c6e4d617547354f5473554e4145684f4461454a634e0d0a314347615273384d695957753459374f554561706a4e33362b66494655485665665075684b36736c514a755472484a76544772635958766d50454d44634972500d0a48774944415141420d0a2d2d2d2d2d454e44205055424c4943204b45592d2d2d2d2d0d0a";

        /// <summary>
        /// Converts each pair of hex digits into one byte, so "ff10" becomes {255, 16}. An
        /// odd-length input makes the final Substring run past the end and throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static byte[] HexStringToByteArray(string hex)
        {
            int numChars = hex.Length;
            byte[] bytes = new byte[numChars / 2];

            for (int i = 0; i < numChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }
        
        /// <summary>
        /// Checks a signature against the built-in key. Invalid base64 in _signature throws
        /// FormatException here, because nothing catches it on this path.
        /// </summary>
        public static bool ValidateSignedValues(string values, string _signature)
        {
            return ValidateSignedValues(values, _signature, m_publicKey);
        }

        /// <summary>
        /// The signed text is made of the dictionary's values only, in enumeration order, with no
        /// keys or separators. For example, values 1 and "abc" give "1abc". Non-string values are
        /// appended through their ToString, and null values add nothing. The signer must have built
        /// its text in the same order.
        /// </summary>
        private static bool ValidateSignedDictionary(Dictionary<string, object> _dict, string _signature, string _publicKey)
        {
            StringBuilder dictvalues = new StringBuilder();
            foreach (var pair in _dict)
            {
                dictvalues.Append(pair.Value);
            }
            return ValidateSignedValues(dictvalues.ToString(), _signature, _publicKey);
        }

        /// <summary>
        /// The values are first hashed to a 32-byte SHA-256 digest as UTF-8. That digest, not the
        /// raw text, is what the SHA256withRSA signer checks, and the signer hashes it again
        /// internally.
        /// </summary>
        private static bool ValidateSignedValues(string values, string _signature, string _publicKey)
        {
            byte[] valueBytes = Encoding.UTF8.GetBytes(values);
            byte[] data = System.Security.Cryptography.SHA256.Create().ComputeHash(valueBytes);
            byte[] sig = Convert.FromBase64String(_signature);

            byte[] someKey = HexStringToByteArray(_publicKey);
            string test = Encoding.UTF8.GetString(someKey);
            AsymmetricKeyParameter key = null;
            using (TextReader keyreader = new StringReader(test))
            {
                // The PEM must hold a public key; any other object type fails the cast and throws.
                key = (AsymmetricKeyParameter)new PemReader(keyreader).ReadObject();
            }
            ISigner sig1 = SignerUtilities.GetSigner("SHA256withRSA");
            sig1.Init(false, key); //Initialise mode 'false' - read-only with public key
            sig1.BlockUpdate(data, 0, data.Length); //write the hashed data to the signer: *THIS MEANS THE SIGNED VALUE BEING CHECKED IS NOT THE DATA BUT IT'S HASH
            return sig1.VerifySignature(sig);

        }
        #endregion
        /// <summary>
        /// With _fMustBeSigned false, the disallowed keys are stripped before anything else. The
        /// signature result is then computed but ignored, and the remaining keys become macros.
        /// With _fMustBeSigned true, nothing is stripped, and a missing or mismatching Signature
        /// rejects the whole file before any macro is added. A missing file or any exception, such
        /// as bad JSON or bad base64, returns false.
        /// </summary>
        private static bool LoadDefaultSystemSettings(string _file, bool _fMustBeSigned = false)
        {
            bool wasLoaded = false;
            try
            {
                if (!File.Exists(_file))
                    return wasLoaded;
                Dictionary<string, object> settings = JsonHelper.DeserializeObject(File.ReadAllText(_file)); // Vanilla JSON
                if (!_fMustBeSigned)
                {
                    foreach (var key in ms_disallowedOverrides)
                    {
                        if (settings.ContainsKey(key))
                        {
                            settings.Remove(key);
                        }
                    }
                }
                bool valid = false;
                if (settings.ContainsKey("Signature"))
                {
                    string sig = settings["Signature"].ToString();
                    // The Signature key is removed before verification, so it is neither part of
                    // the signed text nor added as a macro.
                    settings.Remove("Signature");
                    valid = ValidateSignedDictionary(settings, sig, m_publicKey);
                }
                if (_fMustBeSigned && !valid)
                {
                    return wasLoaded;
                }

                foreach (KeyValuePair<string, object> pair in settings)
                {
                    // The "as string" conversion passes null for any value that is not a string,
                    // so such macros are added with no text.
                    MacroExpansion.Add(pair.Key, pair.Value as string);
                }
                wasLoaded = true;
            }
            catch
            {
                // Don't care
                //JsonCs parsing error could cause exceptions
            }
            return wasLoaded;
        }
        /// <summary>
        /// Run this after the defaults files are loaded, because it reads their macros. The font
        /// goes through the DefaultFont setter, so an invalid name is ignored. The size applies
        /// only when it parses as an integer. The style name is assigned whatever the expansion
        /// returns.
        /// </summary>
        public static void SetDefaultFontsAndStyleFromMacros()
        {
            DefaultFont = MacroExpansion.Expand("${default_font}");
            if (Int32.TryParse(MacroExpansion.Expand("${default_font_size}"), out int fontSize))
            {
                DefaultFontSize = fontSize;
            }
            DefaultFontStyleName = MacroExpansion.Expand("${default_style}");
        }
        /// <summary>
        /// Only the "skin" key is used. current_skin is set only when the macro-expanded value
        /// names an existing directory, and the stored value stays unexpanded. Parse errors and
        /// other exceptions leave the current skin unchanged.
        /// </summary>
        private static void LoadUserSkinSettings(string _file)
        {
            try
            {
                if (!File.Exists(_file))
                    return;
                var json = JsonHelper.DeserializeObject(File.ReadAllText(_file));

                foreach (KeyValuePair<string, object> pair in json)
                {
                    if (pair.Key == "skin" && Directory.Exists(MacroExpansion.Expand(pair.Value as string)))
                    {
                        MacroExpansion.Add("current_skin", pair.Value as string);
                    }
                }

            }
            catch
            {
                // Don't care
                //JsonCs parsing error could cause exceptions
            }
        }
    }
}
