using global::Core.CoreOS;
using global::Core.CoreOS.FileAPI;
using global::Core.CoreOS.Notifications;
using global::Core.CoreOS.System;
using global::Core.CoreOS.Time;
using global::Core.CoreOS.UI;
using global::Core.UI.Utils;
using global::Core.Utils;
using global::GMS.Core.Utils.Resources;
using GuiPluginLoader;
using MQTTnet;
using MQTTnet.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using SDL2;
using Semver;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using UtilsTerms = global::Core.Utils.UtilsTerms;
using SolbeTec.Core.Interfaces;
using SolbeTec.Core.Network;
using SolbeTec.Core.Template.API;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Debugger;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Editors;
using SolbeTec.GUI.Editors.TextCompletion;
using SolbeTec.GUI.Editors.Trie;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Utils;
using SolbeTec.Plugins;
using SolbeTec.Project;
using SolbeTec.Runtime;
using SolbeTec.Timers;
using SolbeTec.Updatebar_stuff;
using SolbeTec.User;
using SolbeTec.User.Marketplace;
using SolbeTec.User.Steam;
using SolbeTec.User.Survey;
using SolbeTec.Utils;
using YYBase.Core.Interfaces;
using GC = global::Core.UI.GC;
using MenuBarEntry = SolbeTec.GUI.Gadgets.MenuBarEntry;
using StatusPanel = SolbeTec.GUI.Gadgets.StatusPanel;
using YYWindow = SolbeTec.GUI.Window;
using RegionInfo = System.Globalization.RegionInfo;
using HttpApiExceptionInfo = global::GMS.Core.Services.HttpApiExceptionInfo;
using HttpApiProblemState = global::GMS.Core.Services.HttpApiProblemState;



namespace SolbeTec
{
	public static partial class IDE 
	{
		private const string WINDOW_NAME_SEPARATOR = " - ";
		
		public static int MasterDesktopID;
		public static string OSVersionNumber = "";
		private static ConfirmDialog m_systemFontChangeDialog;
		
		private static string[] ms_StartArgs;
		private static int MainThreadId;
		
		
		
		
		private static List<int> DesktopRemovals;
		private static Exception FatalErrorException;
		private static string m_emergencyRestartError;
		
		public static Analytics Analytics = null;
		public static DateTime StartedAt = DateTime.Now;
		public static DateTime CurrentDay = DateTime.Now;

		public static IMqttClient MqttClient;
		
		public static string RegionEnv = "UNK";
		private const string m_publicKey = "2d2d2d2d2d424547494e205055424c4943204b45592d2d2d2d2d0d0a4d494942496a414e42676b71686b6947397730424151454641414f43415138414d49494243674b4341514541763161573931386c5663326169666c63534f656a0d0a423652504a304a394e6e6f4961664a5a795a50576e772f782b5a46353558524231574a526e464b3049656b2b7171757244756678305659656c6b335850574a5a0d0a647841732b683635687143566e52664c3662454a2f757839564c6f633848702f696d4939626c595357635a503966555536744f554750317631397730395330420d0a2b7a6b44634349796739794b78636c7459647468794738493134776f68506a642f4a62576678336959375378784741432b44454b2f773635343079466a7438530d0a6843325045372f41783461726f3352474b4552465264572b36706e592b637750696849704730725155504c6e4d617547354f5473554e4145684f4461454a634e0d0a314347615273384d695957753459374f554561706a4e33362b66494655485665665075684b36736c514a755472484a76544772635958766d50454d44634972500d0a48774944415141420d0a2d2d2d2d2d454e44205055424c4943204b45592d2d2d2d2d0d0a";
		/// <summary>
		/// 2 * 1024 = 2048 MB.
		/// </summary>
		private const long kMinRuntimeDriveSpaceMB = 2 * 1024;

		public const string ProjectOpenedAnalytic = "open_project";
		public const string ProjectImportedAnalytic = "import_project";

		internal static UserManager UserManager;
		internal static SurveyManager SurveyManager = null;
		internal static RunLogger RunLog = null;

		private static CurrentUser m_currentUser;

		/// <summary>
		/// Gets the delta time using FrameTime.
		/// </summary>
		/// <value>The delta time.</value>
		public static TimeSpan DeltaTime
		{
			get; private set;
		}

		/// <summary>
		/// Gets the font used by the IDE.
		/// </summary>
		/// <value>The font.</value>
		public static FontTTF Font
		{
			get; private set;
		}

		/// <summary>
		/// Gets the runtimes.
		/// </summary>
		/// <value>The runtimes.</value>
		public static List<RuntimeEntry> Runtimes
		{
			get; private set;
		}

		/// <summary>
		/// Gets the manager used for adding and removing bookmarks from lines of code, and accessing a mapping of
		/// all resources to their associated bookmarks.
		/// </summary>
		/// <value>The bookmark manager.</value>
		public static IBookmarkManager BookmarkManager
		{
			get; internal set;
		}

		/// <summary>
		/// Gets or sets the icon cache used by all Icon instances in the IDE. This is important to allow for sizeable memory savings.
		/// </summary>
		/// <value>The icon cache.</value>
		public static Plugins.IIconCache IconCache
		{
			get; internal set;
		}

		/// <summary>
		/// Gets a value indicating whether the Code Editor 2.0 is enabled. This toggle is an internal feature for now.
		/// </summary>
		/// <value><c>true</c> if this Code Editor 2.0 is enabled; otherwise, <c>false</c>.</value>
		public static bool IsCodeEditor2Enabled
		{
			get; private set;
		}

		/// <summary>
		/// Internal developers always get these features, whatever the feature flags say.
		/// </summary>
		public static bool GMRT_FeatureAllowed { get => CurrentUser.InternalDeveloper || IsFeatureEnabled("cronus", false); }

		/// <summary>
		/// The "cronus" flag alone also enables the package manager.
		/// </summary>
		public static bool PackageManager_FeatureAllowed { get => CurrentUser.InternalDeveloper || IsFeatureEnabled("package-manager", false) || IsFeatureEnabled("cronus", false); }

		public static bool Reddit_FeatureAllowed { get => CurrentUser.InternalDeveloper || IsFeatureEnabled("reddit", false); }

		public static bool IsWorkspaceAreaTilingEnabled { get => IsFeatureEnabled("workspace-area-tiling", false); }

		/// <summary>
		/// Gets a value indicating whether this <see cref="SolbeTec.IDE"/> found small icons for iOS assets.
		/// This is a temporary measure used to inform users why notifications may appear in the UI.
		/// </summary>
		/// <value><c>true</c> if iOS icons are preventing the IDE from operating as expected; otherwise, <c>false</c>.</value>
		public static bool FoundOldiOSIcons
		{
			get; set;
		}

		/// <summary>
		/// Gets a value indicating whether or not this verison of the IDE is beta
		/// </summary>
		public static bool IsBeta { get; internal set; }
		public static bool IsNewBeta { get; internal set; }
		public static bool IsLTS { get; internal set; }

		public static bool IsDevSkinReload { get; set; }

		public static bool IsOptedIntoBeta { get; private set; }

		/// <summary>
		/// Gets the global RunTimer
		/// </summary>
		public static RunTimer RunTimers { get; private set; }

		/// <summary>
		/// Script Language Selection Dialog
		/// </summary>
		public static ScriptLangSelectDialog ScriptLangSelect { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this the executing thread is the main thread.
		/// </summary>
		/// <value><c>true</c> if this instance is main thread; otherwise, <c>false</c>.</value>
		public static bool IsMainThread
		{
			get
			{
				return (Thread.CurrentThread.ManagedThreadId == MainThreadId);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to perform a logout operation before exiting the IDE.
		/// </summary>
		/// <value><c>true</c> if force logout on exit is enabled; otherwise, <c>false</c>.</value>
		public static bool ForceLogoutOnExit { get; set; }

		/// <summary>
		/// Gets the manager through which all windows are managed.
		/// </summary>
		/// <value>The window manager.</value>
		public static WindowManager WindowManager { get; private set; }

		/// <summary>
		/// Pushes a cursor onto the stack of cursors.
		/// </summary>
		/// <param name="cursor">The name of the cursor.</param>
		/// <returns>The identifier of the cursor.</returns>
		public static int PushCursor(string cursor)
		{
			return WindowManager.PushCursor(cursor);
		}

		/// <summary>
		/// Removes a cursor from stack of cursors.
		/// </summary>
		/// <param name="cursor">The identifier of the cursor to remove.</param>
		public static void RemoveCursor(int cursor)
		{
			WindowManager.RemoveCursor(cursor);
		}

		#region ON COMPLETE LAYOUT RESTORE

		/// <summary>Runs <paramref name="userAction"/> once when the layout is complete or if the current project is closed before that happens.</summary>
		public static void OnCompleteLayoutRestoreDo(System.Action userAction)
		{
			OnCompleteLayoutRestore.DoOnce(() => {
				// Both handlers share the captured userAction variable. The exchange takes the
				// action and clears it in one step, so it runs at most once. Once OnProjectClosed
				// has cleared it, a later layout completion finds null and does nothing.
				Action captured = Interlocked.Exchange(ref userAction, null);
				if (captured != null)
				{
					captured();
				}
			});

			OnProjectClosed.DoOnce(() => {
				// Clearing the shared variable here stops an action queued for a closed project
				// from running when the next project's layout completes.
				Volatile.Write(ref userAction, null);
			});
		}

		#endregion

		/// <summary>
		/// Gets or sets a flag indicating whether or not the IDE should check DLL's
		/// </summary>
		public static bool DLLCheckFailed { get; set; }

		/// <summary>
		/// Returns true if the IDE's input is currently blocked.
		/// </summary>
		/// <value><c>true</c> if input blocked; otherwise, <c>false</c>.</value>
		public static bool InputBlocked
		{
			get
			{
				// Reports false before a WindowManager exists. Any positive block count means
				// input is blocked.
				return ((WindowManager != null) && (WindowManager.InputBlocked > 0));
			}
		}

		/// <summary>
		/// defines if the ide should be asking the user, or setting the initial language automatically based from app command.
		/// </summary>
		public static string ms_SetStartUpLanguage { get; private set; }

		/// <summary>
		/// Gets a value indicating whether the application is currently in the process of exiting.
		/// This is used to ensure that any updates will execute before shutdown - otherwise unsaved changes to close windows etc
		/// might be lost.
		/// </summary>
		/// <value><c>true</c> if this instance is exiting; otherwise, <c>false</c>.</value>
		public static bool Exiting { get; private set; }

		/// <summary>
		/// Gets or sets a value indicating whether this IDE is debugging.
		/// </summary>
		/// <value><c>true</c> if debugging; otherwise, <c>false</c>.</value>
		public static bool Debugging
		{
			get
			{
				return m_debugging;
			}
			set
			{
				m_debugging = value;
				// DebugSessionStarted is updated only when debugging turns on. Listeners are
				// notified on every set, even when the value has not changed.
				if (value)
				{
					DebugSessionStarted = DateTime.Now;
				}
				if (OnDebuggingChanged.HasListeners)
				{
					OnDebuggingChanged.Throw();
				}
			}
		}
		private static bool m_debugging = false;

		/// <summary>
		/// The date and time at which debugging last started (only valid when Debugging is true).
		/// </summary>
		public static DateTime DebugSessionStarted
		{
			get; private set;
		} = DateTime.Now;


		/// <summary>
		/// Gets a value indicating whether the current application execution is emergency restart.
		/// An emergency restart happens when the IDE crashes and the child process takes over for
		/// 10 seconds or so until the user has a chance to say "Yes, this was fatal".
		/// </summary>
		/// <value><c>true</c> if this instance is emergency restart; otherwise, <c>false</c>.</value>
		public static bool IsEmergencyRestart
		{
			get
			{
				// Both conditions are needed: the restart flag and a recorded error message.
				return (m_isRestarting && (m_emergencyRestartError != null));
			}
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="T:SolbeTec.IDE"/> has restarted.
		/// </summary>
		/// <value><c>true</c> if restarted; otherwise, <c>false</c>.</value>
		public static bool Restarted
		{
			get
			{
				return (m_didRestart);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this project is closing.
		/// </summary>
		/// <value><c>true</c> if project closing; otherwise, <c>false</c>.</value>
		public static bool ProjectClosing
		{
			get; private set;
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="SolbeTec.IDE"/> is discarding changes.
		/// </summary>
		/// <value><c>true</c> if discard changes; otherwise, <c>false</c>.</value>
		public static bool DiscardChanges
		{
			get; private set;
		}

		/// <summary>
		/// Gets the default path to use when importing files for a given editor.
		/// </summary>
		/// <value>The default file import path.</value>
		public static string DefaultFileImportPath { get { return null; } }
		
		public static bool SteamInitialised => SteamInterface.IsInitialised;

		#region DEFAULT FONTS SUPPLIED BY REASKIN

		public static string DefaultFont
		{
			get { return m_defaultFont; }
			set
			{
				// No change event is raised when the value is unchanged or the font is unknown to
				// FontManager.
				if (m_defaultFont == value)
				{
					return;
				}

				//make sure this font exists otherwise dont change it
				if (!FontManager.ValidateFontByName(value))
				{
					return;
				}

				m_defaultFont = value;

				OnDefaultFontChanged.Throw(value);
			}
		}

		#endregion
		   
		public static Version IDEVersion
		{
			get
			{
				return Assembly.GetEntryAssembly().GetName().Version;
			}
		}

		public static eBuildType GetIDEBuildType ()
		{
			if ( IDEVersion.ToString() == "99.99.99.99" || "GameMakerStudio2-Beta".EndsWith("-Dev") )
			{
				return eBuildType.Dev;
			}
			else if ( "GameMakerStudio2-Beta".EndsWith("-LTS2026") )
			{
				return eBuildType.LTS;
			}
			else if ( "GameMakerStudio2-Beta".EndsWith("-Beta") )
			{
				return eBuildType.Beta;
			}
			else
			{
				return eBuildType.Prod;
			}
		}

		#region RUNONCE SKINS FPS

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

		#endregion

		public static CurrentUser CurrentUser
		{
			get
			{
				// Created lazily, and Verify runs on every access, not just the first.
				if(m_currentUser == null)
					m_currentUser = new CurrentUser();

				m_currentUser.Verify();

				return m_currentUser;
			}
		}

		public static bool ProjectWasConverted { get; private set; }

		public static async Task<int> RefreshSSOAccessToken()
		{
			return await UserManager.RefreshSSOAccessToken();
		}

		public static void LogRunAnalytic(string _platform, string _runtime, bool _bDebug)
		{
			RunLog.LogRun(_platform, _runtime, _bDebug);

			// A missing user or license falls through to the MQTT path.
			if (UserManager.CurrentUser?.License?.UsesInternalAnalytics() ?? false)
				Analytics_Send("Run", "platform", _platform.ToLower());
			else
				MqttSend("Run", "platform", _platform.ToLower());
		}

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

		public static void BootstrapSDL2()
		{
			SystemPlatform.InitialiseSDL2();
		}

		public static void Bootstrap()
		{
			SystemPlatform.Initialise();
		}

		public static bool Execute(string[] _args, ipoint startMousePos)
		{
			try
			{
				// The user's culture is stored before thread defaults switch to invariant, so the
				// user's locale is kept for display. Threads that pick up the new defaults then
				// format numbers and dates the same way on every machine.
				RegionEnv = RegionInfo.CurrentRegion.ThreeLetterISORegionName;

				CurrentUser.SetCulture(CultureInfo.CurrentCulture);
				CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
				CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

				DLLCheckFailed = false;

				if (!Initialise(_args, startMousePos))
				{
					return false;
				}

				Run();

				Destroy();

			}
			catch (Exception _exception)
			{
				try
				{
					Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");
					Log.WriteLine(eLog.Critical, "IDE Exception: {0}", _exception.ToString());
				}
				catch (Exception _dumpException)
				{
					Log.WriteLine(eLog.Critical, "Exception thrown printing exception: {0}", _dumpException.ToString());
				}

				if (IsEmergencyRestart)
				{
					// "-restart" is appended only once, so repeated emergency restarts do not pile
					// up duplicate arguments.
					if (ms_StartArgs.FirstOrDefault(_arg => _arg == "-restart") == null)
						ms_StartArgs = ms_StartArgs.Concat(new[] { "-restart" }).ToArray();

					Log.WriteLine(eLog.Critical, "*Emergency Restart* : " + m_emergencyRestartError);
					SpawnNewIDE(ms_StartArgs);
				}
				else
				{
					// Known MQTT failures skip the fatal-error dialog, but a stack dump is still
					// written for them.
					var bIsKnownMqttException = _exception is MqttCommunicationTimedOutException || _exception is MqttCommunicationException || _exception is MqttConfigurationException || _exception is MqttProtocolViolationException || _exception is MqttClientNotConnectedException;

					if(!bIsKnownMqttException)
					{
						Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");
						FatalErrorWarning(null, null, _exception);
					}

					CrashReporter.WriteStackDumpFile(_exception);
				}
			}

			// The method returns false only when Initialise fails. An exception thrown from Run or
			// Destroy still returns true.
			return true;
		}

		internal static void ProcessStartupLoading()
		{
		}

		/// <summary>
		/// Creates the file system.
		/// </summary>
		internal static void CreateFileSystem()
		{
			// For the IDE, at the moment we actually do want a synchronous file access / IO system
			// in place. This allows things like project loading and switching very quick time, because
			// we don't spin off a thread or wait for other threads when accessing files etc.
			FileSystem.Initialise(new SolbeTec.FileAPI.FileSystem_Local_NonAsync(new ThreadedAsyncQueue(1), new NativeFileAPI()));
		}

		public static int MaxSuggestedDPI { get; private set; } = 0;

		private static string PrefixSourceRoot(string settingPath)
		{
			// The relative path is joined onto the RunnerSourceRoot preference.
			// PrefixSourceRootTools does the same with RunnerSourceRootTools.
			return SolbeTec.FileAPI.FileSystem.PlatformSafePath(RalvoVel.Combine(Preferences.PreferencesManager.Get<string>("machine.General Settings.Paths.Debug.RunnerSourceRoot"), settingPath));
		}

		private static string PrefixSourceRootTools(string settingPath)
		{
			return SolbeTec.FileAPI.FileSystem.PlatformSafePath(RalvoVel.Combine(Preferences.PreferencesManager.Get<string>("machine.General Settings.Paths.Debug.RunnerSourceRootTools"), settingPath));
		}
		
		private static void DeveloperRuntimeMenu_TrySetFullPath(string settingCategory, string pathForPreferences)
		{
			// Sometimes we use a preference for storing our path that factors in a prefixed macro
			// So we need to validate the expansion here and if we get a null string we can
			// stop this configuration change from happening because the result path would be null
			// We would get a lot of unhandled exceptions on file access otherwise which we don't
			// want to see.
			string pathForValidation = MacroExpansion.Expand(pathForPreferences);

			FileSystem.FileExists(pathForValidation,
				(path, bExists) =>
				{
					// either way we can try setting it, to get around an issue where the validator breaks on different configurations.
					{
						// The setting is saved only when the value differs. It is still set
						// whether or not the file exists, because bExists is not checked.
						bool bSaveSetting = (Preferences.PreferencesManager.GetSetting<string>(settingCategory) != pathForPreferences);

						Preferences.PreferencesManager.SetSetting(settingCategory, pathForPreferences, bSaveSetting);
					}
				},
				(path, error) =>
				{
					// On a lookup error, the failure is only logged and the preference is left
					// untouched.
					Log.WriteLine(eLog.Critical, "{0} : {1}", pathForValidation, error);
				});
		}

		/// <summary>
		/// For now add some straight hard coded runner overrides as a simple radio button option 
		/// so that I can overcome things like setting these paths for new users 
		/// without having to read a txt file instruction.
		/// </summary>
		private static void DeveloperRuntimeMenu_AddEntry(ContextMenu targetMenu, string menuLabel, string settingCategory, string fullPath, string currentSetting)
		{
			// An entry is marked active only on an exact string match. Macro entries such as
			// "${igor_path}" are compared unexpanded.
			string entryLabel = (currentSetting == fullPath) ? (menuLabel + " [Active]") : menuLabel;

			targetMenu.AddEntry(
				entryLabel,
				() =>
				{
					DeveloperRuntimeMenu_TrySetFullPath(settingCategory, fullPath);
				}
			);
		}

		/// <summary>
		/// Remove the debug menu from the debug desktop - mainly used if the user is logged out (does nothing if debug menu not present)
		/// </summary>
		private static void RemoveDebugMenu()
		{
			DesktopDetails desktopDetails = WindowManager.GetDesktopDetails(MasterDesktopID);

			if (desktopDetails.HasChrome())
			{
				MenuBar menuBar = desktopDetails.MasterMenuBar;

				// Keeps Menu_LastIndex in step with the increment made when the menu is added in
				// InitDebugMenu.
				if (menuBar.RemoveBarEntry("debug_id_menu_id"))
				{
					desktopDetails.Chrome.Menu_LastIndex--;
				}
			}
		}
		/// <summary>
		/// Initializes the debug menu.
		/// </summary>
		public static void InitDebugMenu()
		{
			// The menu is always removed first, so repeated calls never add it twice. A user
			// without "debug.internal" ends up with no developer menu.
			RemoveDebugMenu();

			User.User user = UserManager.CurrentUser;
			if (user != null && user.License.HasFeature("debug.internal"))
			{
				DesktopDetails desktopDetails = WindowManager.GetDesktopDetails(MasterDesktopID);

				// If we are in this state then this function is being called in debug configuration before we get past the splash screen so
				// we need to get out of here
				if (!desktopDetails.HasChrome())
					return;

				MenuBar menuBar = desktopDetails.Chrome.MasterMenuBar;

				//If the IDE is in a weird state then we can find the "debug menu" but it is invalid - so lets see
				// check for the registered menu!
				if (menuBar.FindGadget("debug_id_menu_id") is MenuBarEntry validMenu)
					return;

				MenuBarEntry debugMenu = new MenuBarEntry();

				debugMenu.LocalisedLabel = "Developer_Menu_Title";
				debugMenu.LayoutID = new LayoutID("debug_id_menu_id");

				debugMenu.LazyMenu = () =>
				{
					ContextMenu subMenu = new ContextMenu();

					subMenu.AddEntry("Show Debug panel", () => Command.execute("open_debug_info"));

					subMenu.AddEntry("Show Keyboard/Mouse State", () => Command.execute("developer_show_keyboard_state"));

					subMenu.AddEntry("Reload Images", () => ImageManager.ReloadAll());

					subMenu.AddEntry("Check Localised Strings", () => LayoutManager.CheckLocalisedStrings());

					subMenu.AddEntry("Plugin Menu", "", "Manage Plugins", () => Command.execute("manage_plugins"));

					subMenu.AddSeparator();

					subMenu.AddEntry("Debugger : Attach to Process", () => Command.execute("debugger_attach_to_program"));

					#region ASSET COMPILER OVERRIDE

					subMenu.AddSeparator();

					subMenu.AddEntry("Undo History", () => Command.execute("open_undo_history"));

					subMenu.AddSeparator();

					subMenu.AddSeparator();

					// This is a big mess so I have added this menu separately
					subMenu.AddLazySubMenuEntry("Runtime Paths", () =>
					{
						ContextMenu runtimeSubMenu = new ContextMenu();

						// This whole thing needs a rework by someone but the main problem is how we save
						// the differences between using the MacroExpansion etc and also using absolute paths
						// For the moment we just want to improve the basics for developers, so I have added 
						// a suite of quick context entries to allow us to easily switch between Debug, Release
						// and Default Asset Compiler.

						//  machine.General Settings.Paths.Debug.PathToAssetCompiler
						var currentAssetCompiler_DebugPath = Preferences.PreferencesManager.GetSetting<string>("machine.General Settings.Paths.Debug.PathToAssetCompiler") ?? "";
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Debug Asset Compiler", "machine.General Settings.Paths.Debug.PathToAssetCompiler", PrefixSourceRootTools(@"Runner\GMAssetCompiler\GMAssetCompiler\bin\Debug\net8.0\GMAssetCompiler.dll"), currentAssetCompiler_DebugPath);
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Release Asset Compiler", "machine.General Settings.Paths.Debug.PathToAssetCompiler", PrefixSourceRootTools(@"Runner\GMAssetCompiler\GMAssetCompiler\bin\Release\net8.0\GMAssetCompiler.dll"), currentAssetCompiler_DebugPath);
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Runtime Asset Compiler", "machine.General Settings.Paths.Debug.PathToAssetCompiler", "${asset_compiler_path}", currentAssetCompiler_DebugPath);

						runtimeSubMenu.AddSeparator();
					
						//  machine.General Settings.Paths.DebugRunner.PathToX64Runner
						var currentRunnerX64 = Preferences.PreferencesManager.GetSetting<string>("machine.General Settings.Paths.DebugRunner.PathToX64Runner") ?? "";
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Debug x64 Runner", "machine.General Settings.Paths.DebugRunner.PathToX64Runner", PrefixSourceRoot(@"VC_Runner\x64\Debug-Zeus\Runner.exe"), currentRunnerX64);
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Release x64 Runner", "machine.General Settings.Paths.DebugRunner.PathToX64Runner", PrefixSourceRoot(@"VC_Runner\x64\Release-Zeus\Runner.exe"), currentRunnerX64);
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Runtime x64 Runner", "machine.General Settings.Paths.DebugRunner.PathToX64Runner", "${x64_runner_path}", currentRunnerX64);

						runtimeSubMenu.AddSeparator();
					
						//  machine.General Settings.Paths.DebugRunner.PathToARM64Runner
						var currentRunnerARM64 = Preferences.PreferencesManager.GetSetting<string>("machine.General Settings.Paths.DebugRunner.PathToARM64Runner") ?? "";
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Debug ARM64 Runner", "machine.General Settings.Paths.DebugRunner.PathToARM64Runner", PrefixSourceRoot(@"VC_Runner\arm64ec\Debug-Zeus\Runner.exe"), currentRunnerARM64);
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Release ARM64 Runner", "machine.General Settings.Paths.DebugRunner.PathToARM64Runner", PrefixSourceRoot(@"VC_Runner\arm64ec\Release-Zeus\Runner.exe"), currentRunnerARM64);
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Runtime ARM64 Runner", "machine.General Settings.Paths.DebugRunner.PathToARM64Runner", "${arm64_runner_path}", currentRunnerARM64);

						runtimeSubMenu.AddSeparator();

						// This is more complicated due to the multiple folders and platforms
						// When reusing this code it needs to be amended to exactly match the paths
						// and copied to the root "tools" folder before our local "Igor.exe" can be used
						//  machine.General Settings.Paths.Debug.PathToIgor
						var currentIgor = Preferences.PreferencesManager.GetSetting<string>("machine.General Settings.Paths.Debug.PathToIgor") ?? "";
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Debug Igor", "machine.General Settings.Paths.Debug.PathToIgor", PrefixSourceRootTools(@"Zeus\Igor\bin\Debug\net8.0\Igor.exe"), currentIgor);
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Release Igor", "machine.General Settings.Paths.Debug.PathToIgor", PrefixSourceRootTools(@"Zeus\Igor\bin\Release\net8.0\Igor.exe"), currentIgor);
						DeveloperRuntimeMenu_AddEntry(runtimeSubMenu, "Use Runtime Igor", "machine.General Settings.Paths.Debug.PathToIgor", "${igor_path}", currentIgor);

						return runtimeSubMenu;
					});

					#endregion
					
					subMenu.AddSeparator();

					// Shows the debug tool submenu.
					ContextMenu debugToolSubMenu = subMenu.AddSubMenu("Debug Tools");

					debugToolSubMenu.AddEntry("Font Viewer", () => Command.execute("yy_debug_font_viewer"));

					return subMenu;
				};

				menuBar.AddEntry(debugMenu, -1);

				// Must match the decrement in RemoveDebugMenu, or the chrome's menu index drifts.
				desktopDetails.Chrome.Menu_LastIndex++;

				// Hook function to let plugins know that this menu is available for them to modify
				if (WindowManager.OnMenuUpdated.HasListeners)
					WindowManager.OnMenuUpdated.Throw(WindowManager, menuBar);
			}
		}

		public static string GetAssetCompilerEXEPath()
		{
			string assetCompilerPath = MacroExpansion.Expand("${asset_compiler_path}");

			// Windows swaps ".dll" for ".exe", and Mac and Linux drop the extension. Other OS
			// types get the path unchanged. Replace affects every ".dll" in the path, not just the
			// ending.
			switch (Platform.OSType)
			{
				case eOSType.Windows:
					assetCompilerPath = assetCompilerPath.Replace(".dll", ".exe");
					break;

				case eOSType.MacOS:
				case eOSType.Linux:
					assetCompilerPath = assetCompilerPath.Replace(".dll", "");
					break;
			}

			return assetCompilerPath;
		}

		private static void SetDebugPreferences(string _settingname, object _switch)
		{
			List<String> Setting;
			if (DebugServerPrefs.TryGetValue(_settingname, out Setting))
			{
				// DebugServerPrefs entries are laid out as [0] macro name, [1]/[2] off/on values
				// without Steam, and [3]/[4] off/on values with Steam. For example, with Steam
				// initialised and the switch on, Setting[4] is used. Entries therefore need five
				// elements when Steam is up.
				int index = SteamInitialised ? 2 : 0;
				// _switch must be a boxed bool, or this cast throws InvalidCastException.
				string DebugPath = ((bool)_switch) ? Setting[index + 2] : Setting[index + 1];
				MacroExpansion.Add(Setting[0], DebugPath);
			}
		}

		private static void InitDebugPreferences()
		{
			foreach (var State in Preferences.PreferencesManager.Find("machine.General Settings.Debug.Server.*", Preferences.PrefSearchOptions.TopLevel))
			{
				SetDebugPreferences(State.Key, Convert.ToBoolean(State.Value.value));
			}				
			MacroExpansion.Add("defaultMarketplaceAPIURI", "https://api.marketplace.example");
			UpdateMarketplaceAPI();

			// Re-applied on every preference change batch, but only for names found in
			// DebugServerPrefs. The marketplace API is re-evaluated on every batch.
			Preferences.PreferencesManager.OnChange.DoEveryTime((List<String> changes) =>
				{
					foreach (var _name in changes)
					{
						if (DebugServerPrefs.ContainsKey(_name))
						{
							bool Value = Preferences.PreferencesManager.Get<bool>(_name);
							SetDebugPreferences(_name, Value);
						}
					}
					UpdateMarketplaceAPI();
				}
			);
		}

		/// <summary>
		/// Returns the true value of a debug preference
		/// </summary>
		public static bool IsDebugSetting(string _setting)
		{
			// Accepts either a short or a full name. For example, "foo" becomes "machine.General
			// Settings.Debug.Server.foo".
			if (!_setting.StartsWith("machine.General Settings.Debug.Server."))
				_setting = "machine.General Settings.Debug.Server." + _setting;

			return Preferences.PreferencesManager.Get<bool>(_setting);
		}

		/// <summary>
		/// Resolves any overriding in the override file, or, as a safeguard, finds the 
		/// most suitable DPI value for the users screen
		/// </summary>
		private static void CheckForDPIOverride()
		{
			Log.WriteLine(eLog.Developer, "Check (1)");
			try
			{
				// We want to multiply the current DPI by the max mutliplier the screen can accept (i.e.
				// the maximum screen percentage / the standard assumed DPI). Because DPI values for some
				// displays may be different in different directions, we must calculate an X and Y multipler
				// to get the maximum from display avaliablity. Finally we take one or the other to ensure 
				// treatment of the screen is consistent.

				float resX = DesktopManager.CurrentDisplayWidth;
				float resY = DesktopManager.CurrentDisplayHeight;

				// If we couldn't get a valid resolution (e.g. X server not available, SDL2 worker process
				// not running, or no attached display), skip the safety net rather than suggesting
				// a DPI of zero.
				if (resX == 0 || resY == 0)
				{
					// Returning here leaves MaxSuggestedDPI at its previous value, which is 0
					// unless already set.
					Log.WriteLine(eLog.Default, "Failed to get primary display resolution, skipping DPI safety net");
					return;
				}

				// Worked example: a 1920x1080 screen gives 1920*0.82/748 = 2.105 and 1080*0.82/528
				// = 1.677.
				float suggestedDPIXMult = (resX * (0.82f)) / 748f;
				float suggestedDPIYMult = (resY * (0.82f)) / 528f;

				// Continuing the example, 1.677 * 96 native DPI = 161.0, and the int cast
				// truncates to 161. The smaller multiplier wins, so the suggested DPI fits both
				// axes.
				MaxSuggestedDPI = (int)(Math.Min(suggestedDPIXMult, suggestedDPIYMult) * DesktopManager.Current.NativeDpiX);
			}
			catch
			{
				Log.WriteLine(eLog.Developer, "DPI processing error");
				YYDebug.BreakDebugger();
			}
		}

		private static void ResetDPIToDefault()
		{
			string setting_location = DPIOverrideFile.StandardPath;
			// Nothing happens without an override file. If one exists, it is disabled rather than
			// deleted and a restart is requested.
			if (File.Exists(setting_location))
			{
				DPIOverrideFile settings = DPIOverrideFile.LoadFrom(setting_location);
				settings.enabled = false;
				settings.Save(setting_location);
				Command.execute("request_restart_ide", "dpi_setting_change", null, null);
			}
		}


		#region VALIDATE SIGNED JSON DICTIONARY

		private static byte[] HexStringToByteArray(string hex)
		{
			// Two hex characters make one byte. An odd length makes the last Substring call throw,
			// and a non-hex character throws FormatException.
			int note = hex.Length;
			byte[] comment = new byte[note / 2];
			for (int index = 0; index < note; index += 2)
				comment[index / 2] = Convert.ToByte(hex.Substring(index, 2), 16);
			return comment;
		} 

		public static bool ValidateSignedValues(string values, string _signature)
		{
			return ValidateSignedValues(values, _signature, m_publicKey);
		}

		private static bool ValidateSignedDictionary(Dictionary<string, object> _dict, string _signature, string _publicKey)
		{
			// Only the values are signed, not the keys. They are concatenated with no separators,
			// in the dictionary's enumeration order, so the signer must build the string the same
			// way.
			StringBuilder stringBuilder = new StringBuilder();
			foreach (KeyValuePair<string, object> kvp in _dict)
			{
				stringBuilder.Append(kvp.Value);
			}

			return ValidateSignedValues(stringBuilder.ToString(), _signature, _publicKey);
		}

		private static bool ValidateSignedValues(string values, string _signature, string _publicKey)
		{
			// The text is hashed here, and SHA256withRSA hashes again. The signature must
			// therefore have been made over the 32-byte SHA-256 digest of the UTF-8 text.
			var valueBytes = System.Text.Encoding.UTF8.GetBytes(values);
			var sha256 = SHA256.Create();
			byte[] hashedValues = sha256.ComputeHash(valueBytes);

			// A signature that is not valid Base64 throws FormatException. From
			// LoadDefaultSystemSettings this is caught and the file is treated as failed.
			byte[] signature = Convert.FromBase64String(_signature);
			byte[] publicKeyBytes = HexStringToByteArray(_publicKey);
			// m_publicKey holds hex-encoded text, which is decoded to UTF-8 and then read as PEM.
			string publicKey = Encoding.UTF8.GetString(publicKeyBytes);

			AsymmetricKeyParameter pubKey = null;
			using (TextReader textReader = new StringReader(publicKey))
			{
				pubKey = (AsymmetricKeyParameter)new PemReader(textReader).ReadObject();
			}

			ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
			signer.Init(false, pubKey);
			signer.BlockUpdate(hashedValues, 0, hashedValues.Length);

			return signer.VerifySignature(signature);
		}

		#endregion
		private static bool LoadDefaultSystemSettings(string _file, bool _fMustBeSigned = false)
		{
			bool success = false;
			try
			{
				if (!File.Exists(_file))
				{
					return success;
				}

				// read in the JSON
				var json = File.ReadAllText(_file);
				Dictionary<string, object> dict = JsonHelper.DeserializeObject(json);

				//Remove attempted macro overrides not contained within those we want to be able to override - This only applies to non branded versions, as GMSControlFolders will not allow branded over-rides to be placed
				if (_fMustBeSigned == false)
				{
					foreach (string setting in ms_disallowedOverrides)
					{
						if (dict.ContainsKey(setting))
						{
							dict.Remove(setting);
						}
					}
				}

				// check the signed
				bool bIsSigned = false;
				if (dict.ContainsKey("Signature"))
				{
					var signature = dict["Signature"].ToString();
					// The signature is removed before the values are concatenated, so it is never
					// part of the signed data.
					dict.Remove("Signature");
					bIsSigned = ValidateSignedDictionary(dict, signature, m_publicKey);
				}

				// When a signature is required, a missing or invalid one means no macros are
				// applied. When it is not required, unsigned files are still applied.
				if (_fMustBeSigned && bIsSigned == false)
				{
					return success;
				}

				// apply the settings to the macros
				foreach (KeyValuePair<string, object> kvp in dict)
				{
					// Values that are not strings are added as null.
					MacroExpansion.Add(kvp.Key, kvp.Value as string);
				}

				success = true;
			}
			catch
			{
			}

			return success;
		}

		/// <summary>
		/// Sets the default fonts and style from macros.
		/// </summary>
		public static void SetDefaultFontsAndStyleFromMacros()
		{
			// the fonts and styles
			DefaultFont = MacroExpansion.Expand("${default_font}");
			// The size is changed only when the macro parses as an integer. Otherwise the previous
			// size stays.
			if (Int32.TryParse(MacroExpansion.Expand("${default_font_size}"), out int _fontSize))
			{
				DefaultFontSize = _fontSize;
			}
			DefaultFontStyleName = MacroExpansion.Expand("${default_style}");
		}
		private static void LoadUserSkinSettings(string _file)
		{
			try
			{
				if (!File.Exists(_file))
				{
					return;
				}

				// read in the JSON
				var json = File.ReadAllText(_file);
				Dictionary<string, object> dict = JsonHelper.DeserializeObject(json);

				foreach (KeyValuePair<string, object> kvp in dict)
				{
					// The skin is accepted only if its macro-expanded path is an existing
					// directory. The unexpanded value is what gets stored.
					if (kvp.Key == "skin" && Directory.Exists(MacroExpansion.Expand(kvp.Value as string)))
					{
						MacroExpansion.Add("current_skin", kvp.Value as string);
					}
				}
			}
			catch
			{
			}
		}
	}
}
