/*
 * Initialise starts the IDE in a fixed order. It builds the window manager and the async-load
 * managers, loads macros and a signed configuration file chosen by region, then sets up logging,
 * networking, the file system, language and command-line options. After that it runs a long chain
 * of subsystem initialisers, registers preferences, sets up fonts and the master desktop, then
 * shows the splash screen and registers commands. Many helpers add handlers to command hooks such
 * as "ide_loaded" and "splash_screen_begin", so their work runs later when those hooks fire, not
 * during Initialise. Messages from MessageIO and completed image loads are sent to WindowManager,
 * and dialogs are deferred to OnPostLayout. Initialise returns false only when PluginManager
 * fails, and a missing configuration ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Core.CoreOS.Library;
using Core.CoreOS.System;
using GMSProxy;
using HotkeyPluginLoader;
using Microsoft.IdentityModel.Tokens;
using Semver;
using SystemAndResourceEditorPluginLoader;
using SolbeTec.Compiler;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Cursors;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Themes;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser.Versioning;
using SolbeTec.Runtime;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.Timers;
using SolbeTec.User;
using SolbeTec.User.Notifications;
using SolbeTec.User.TormeViaEnvironments;
using SolbeTec.User.Packaging;
using SolbeTec.User.Steam;
using SolbeTec.User.Survey;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using HbFontManager = Graphics.Text.HbFontManager;
using WacomTabletManager = Graphics.WacomTabletManager;

namespace SolbeTec
{
	public static partial class IDE
	{
		#region Initialisation

		//-----------------------------------------------------------------

		static bool Initialise(string[] _args, ipoint startMousePos)
		{
			// Created first because the image-load completion callbacks installed just below
			// report to this WindowManager instance.
			WindowManager						= new WindowManager();

			ProjectToolAccessManager.Init(new ProjectTool.ProjectToolExecutor());

			InitImageRefManager();
			// The lambda is kept rather than evaluated, so each idle-time query reads the
			// desktop's current input idle time.
			UserIdleTimeActionManager			.Init(() => Desktop.InputIdleTimeMilliseconds);		// Must go after window initialisation
			WeakReferenceUpdateManager			.Init();
			InitCachedTextureManager();
			WeakDelegateExceptionHandler		.InitialiseHandler((WeakDelegateException)OnWeakDelegateException);

			// Whatever thread calls Initialise is recorded as the main thread.
			MainThreadId						= Thread.CurrentThread.ManagedThreadId;
			Runtimes							= new List<RuntimeEntry>();
			DesktopRemovals						= new List<int>();

			DefaultMacros						.RegisterDefaultMacros();

			LoadDefaultSystemSettings			("defaults/default_macros.json", false);
			// This path goes through MacroExpansion, so the default macros registered above must
			// exist before it is built.
			LoadDefaultSystemSettings			(MacroExpansion.Expand("${system_directory}/default_macros.json"), false);

			// GetEnvironmentVariable returns null when YYREGION is unset, and
			// GetConfigFileNameForRegion then uses RegionEnv instead.
			string configJsonForRegion = GetConfigFileNameForRegion(Environment.GetEnvironmentVariable("YYREGION"));
			// This is the only settings load that requires a signature; if it fails, the process
			// exits with code 0 before logging is initialised.
			if (!LoadDefaultSystemSettings		(configJsonForRegion, _fMustBeSigned: true))
			{
				// Unable to do it nicely, but this is virtually impossible to happen anyway
				Log.WriteLine(eLog.Critical, "Critical Error: Configuration file not found {0}", configJsonForRegion);
				Environment.Exit(0);
			}
			SetDefaultFontsAndStyleFromMacros();

			// IsNewBeta and IsLTS are each true only when the build type equals that one value, so
			// at most one of them is set.
			IsNewBeta = IDE.eBuildType.Beta == GetIDEBuildType();
			IsLTS = IDE.eBuildType.LTS == GetIDEBuildType();

			FileIOStrategiesManager.Initialize();
			InitialiseMessageIO();

			DoValidateFolderCheckOnMacAndUnix(_args);

			HTTPImageCacheManager.Init(() => MacroExpansion.Expand("${ide_cache_directory}/HTTPImageCache"));

			LoadUserSkinSettings					(MacroExpansion.Expand("${system_directory}/skin.json"));
			LoadBetaChannelSettings					(MacroExpansion.Expand("${system_directory}/betachannel.json"));
			TryCreateDefaultDirectoriesFromMacros	();

			Log.Initialise							("ui");
			Log.WriteLine							(eLog.Critical, "Skin: " + MacroExpansion.Expand("${current_skin}"));
			Log.WriteLine							(eLog.Critical, GetEntryAssemblyNameForLog());
			Log.WriteLine							(eLog.Default, "Initialise()");

			LogCommandLineArgs						(_args);
			Log.WriteLine							(eLog.HighFreq, GetProcessIdLogMessage());

			// FNA info and warnings go to the high-frequency log, and errors go to the critical
			// log.
			SystemPlatform.SetLoggingFunctions(
				msg => Log.WriteLine(eLog.HighFreq, "FNA-Info: " + msg),
				msg => Log.WriteLine(eLog.HighFreq, "FNA-Warn: " + msg),
				msg => Log.WriteLine(eLog.Critical, "FNA-Error: " + msg));

			SteamInterface.Initialise();
			// The user's Steam ID is requested only when the Steam interface initialised.
			if (SteamInterface.IsInitialised)
				SteamInterface.GetUserSteamID();

			// This sets the process-wide default proxy used by WebRequest-based calls made from
			// now on.
			WebRequest.DefaultWebProxy = new NetworkProxy();
			HttpUtil.InitNetworkInterface();

			CmdProcess		.Initialise();
			Memory			.Initialise();
			CreateFileSystem();

			// now load resources
			TextHelper.LoadBidirectionalData("UnicodeData.txt", "BidiBrackets.txt", "BidiMirroring.txt", null);

			// Generate *resourcetypes.list*
			ProjectTool.EnsureResourceTypesListFileCreated();
			Language.Initialise						();

			// The raw arguments are kept before ProcessCommandLineOptions returns the reduced set
			// that later steps, such as the splash screen, read.
			ms_StartArgs = _args;
			_args = ProcessCommandLineOptions(_args);

			UserManager         = new A.UserAccountManager();
			// Analytics reads the account id and the "anonID" config value from UserManager, so
			// UserManager must be created first.
			Analytics           = new Analytics("YOUR_ANALYTICS_APP_KEY", UserManager.GetAccountId(), UserManager.GetConfig("anonID"));
			// CurrentDay and StartedAt get the same UTC instant.
			CurrentDay          = StartedAt = DateTime.UtcNow;
			SurveyManager		= new SurveyManager();
			RunLog				= new SolbeTec.Utils.RunLogger();

			EarlyStartup.Run();
			Scene				.Initialise				();

			Log.WriteLine(eLog.HighFreq, "Initialise(0.0)");

			PreferencesManager.Initialise("${system_directory}");
			// This is the only failure that makes Initialise return false; the subsystems after it
			// are never initialised in that case.
			if (!PluginManager.Initialise())
			{
				Log.WriteLine(eLog.Critical, "Failed initializing PluginManager");
				return false;
			}

			AnimationManager.Initialise();
			KeyboardManager.Initialise();

			KeyboardShortcutManager.Initialize(); //needs to be after plugin initialization

			DnDManager.Initialise();
			InspectorManager.Initialise();
			SolbeTec.Core.Utils.SourceControl.SourceControl.Initialise();
			StyleManager.Initialise();
			GUIStyle.Initialise();
			DockManager.Initialise();
			SolbeTec.GoTo.GoToManager.Initialise();
			DeviceEditor.Initialise();
			SolbeTec.GMDebug.DebuggerManager.Initialise();

			ModuleStartup.Run();

			OptionalComponents.Initialise();
			DnsResolver.Initialize();
			CompilerManager.Initialise();
			SolbeTec.Packages.PackageManager.Initialise();
			SecurityChecks.VerifyDLLs();
			NotificationManager.Initialise();
			RenewalNotifications.Initialise();
			ProjectFileWatcher.Initialise(new LostFilesHandler());
		// The user manager's UI is assigned before WindowManager.Initialise runs.
		UserManager.UI = WindowManager;
			WindowManager.Initialise();
			GMProject.LicenseModules                = new LicenseModulesSource();
			Log.WriteLine(eLog.HighFreq, "Initialise(0.1)");

			// Preferences
			PreferencesManager.Register(typeof(SolbeTec.User.UserPrefs.GeneralSettings));
			// The settings types are registered after PreferencesManager.Initialise, which
			// received the unexpanded "${system_directory}" string.
			PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.CodeEditorSettings));
			PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.DialogCodeEditorPrefs));
			PreferencesManager.Register(typeof(SolbeTec.GUI.Themes.ThemeEditorSettings));
			PreferencesManager.Register(typeof(SolbeTec.GUI.Gadgets.WorkspaceChain.WorkspaceGlobalSettings));
			PreferencesManager.Register(typeof(SolbeTec.Resources.ResourceSettings));
			PreferencesManager.Register(typeof(SolbeTec.User.Packaging.CertificatePreferences));
			PreferencesManager.Register(typeof(SolbeTec.TextEditor.GMLPreferences));
			PreferencesManager.Register(typeof(SolbeTec.GUI.Animation.AnimationManager.AnimationPreferences));
			PreferencesManager.Register(typeof(SolbeTec.GUI.Gadgets.SplineEd.SplineEditorPreferences));
			PreferencesManager.Register(typeof(SolbeTec.Inspector.InspectorPreferences));
			TormeViaEnvironmentsManager.Initialize();
			// Feature checks in the code definitions are delegated to the IDE's IsFeatureEnabled.
			FendaRen.Config.CodeDefinition.featureEnabledCheckStrategy = IsFeatureEnabled;
			ProjectManager									.Initialise();
			ProjectTool										.Initialize();
			TagsManager										.Initialise();
			OSDragAndDrop									.Initialise();
			SolbeTec.GoTo.GoToManager.InitialisePreferences();
			// The code editor core behind every text box (its preferences are registered above)
			TextEditor.TextEditorManager.Initialise();
			StartAudio();
			Log.WriteLine(eLog.HighFreq, "Initialise(0.2)");

			DesktopPreferences.InitialisePreferences();
			PreferencesManager.OnChange.DoEveryTime(IDE_PreferencesChanged);	// Don't have to invoke now as it will always be changed at this point after loading
			// IDE_PreferencesLoaded runs on every preferences load, not only the first.
			PreferencesManager.OnLoaded.DoEveryTime(IDE_PreferencesLoaded);
			Log.WriteLine(eLog.HighFreq, "Initialise(1)");

			RuntimeFeedManager				.Initialise();

			Log.WriteLine(eLog.HighFreq, "Initialise(2)");

			// Load Cursors
			LoadCursors();

			// Font Manager
			ValidateOsSpecificFontFolders();

			HbFontManager.Initialize();
			// The default font is set once now, and the subscription below reapplies it on every
			// later change.
			HbFontManager.SetDefaultFont(DefaultFont);

			OnDefaultFontChanged            .DoEveryTime(HbFontManager.SetDefaultFont);

			GeneralFontIcons.Init();

			Log.WriteLine(eLog.HighFreq, "Initialise(3)");

			// Setup Desktops
			InitialiseProjectLayout			();
			UndoManager.Initialise			();

			// Registers a console command that runs UserUpdateSystemFonts.
			Command.add(UserUpdateSystemFonts, "update_system_fonts", "", "Update system fonts");

			//check if there is an override forced by one of the IDE arguments
			ParseDPIOverride();

			Log.WriteLine					(eLog.HighFreq, "Initialise(4)");

			// The start mouse position picks the monitor for the maximised start-page desktop, and
			// its id comes back in masterDtid.
			WindowManager.AddDesktopOnMonitorGivenByScreenPosition(startMousePos, StartPageWindowTitle, false, WindowManager.DesktopPlacementMode.Maximise,
				out int masterDtid, out DisplayInfoAndDPI displayInfo);

			//check if the display we are about to use has a specific DPI override
			CheckForDPIOverride();

			MissingRuntimeModuleLoader		.Initialize();

			ShaderManager					.Initialise();

			// MasterDesktopID is only assigned after the desktop exists and its shaders are
			// initialised.
			MasterDesktopID = masterDtid;

			WindowManager.SelectDesktop		(masterDtid);
			AddMenuBlockingOverlay          (masterDtid);

			Language.OnLanguageUpdated		.DoEveryTime( MasterDesktopLanguageOnChange );

			Log.WriteLine					(eLog.HighFreq, "Initialise(6)");

			// The tablet manager is bound to the master desktop.
			WacomTabletManager				.Initialise(WindowManager.GetDesktop(masterDtid));

			Log.WriteLine					(eLog.HighFreq, "Initialise(7)");

			TextureHelper					.Initialise();

			Log.WriteLine					(eLog.HighFreq, "Initialise(7.1)");

			Log.WriteLine					(eLog.HighFreq, "Initialise(8)");
			States						.Force();

			// load the default font
			Log.WriteLine					(eLog.HighFreq, "Initialise(9)");
			// The final true argument is passed with the default font name, size, style, antialias
			// mode and style name to FontManager.GetFont.
			Font = FontManager				.GetFont(DefaultFont, DefaultFontSize, DefaultFontStyle, DefaultFontStyleAA, DefaultFontStyleName, true);

			Log.WriteLine					(eLog.HighFreq, "Initialise(10)");
			// The splash screen gets the launch project from the processed arguments, not from the
			// raw ones kept in ms_StartArgs.
			SplashScreen					.Create(WindowManager, GetLaunchProjectFromArgs(_args));

			Log.WriteLine					(eLog.HighFreq, "Initialise(11)");
			InitDebugPreferences			();
			InitialiseCommands				();

			Log.WriteLine					(eLog.HighFreq, "Initialise(11.5)");

			AddVerifySystemFontChangedAfterLoadCommand();

			// Init frame timer
			frameTimer.Restart();
			// The single-argument TimeSpan constructor counts 100-nanosecond ticks, so this
			// starting DeltaTime is 33 ticks, which is 3.3 microseconds.
			DeltaTime = new TimeSpan(33);

			// Time
			Log.WriteLine					(eLog.HighFreq, "Initialise(12)");
			RunTimers						= new RunTimer();
			ScriptLangSelect				= new ScriptLangSelectDialog();

			AddDebugMenuCommand();

			// Raises OnInitialised for its subscribers; the commands below are registered after
			// this call.
			OnInitialised.Throw();

			AddBlockShutdownCommand();

			AddScanForResourcesCommand();

			AddProcessCrashDumpsCommand();

			// On a platform quit, the "request_exit_ide" command runs with m_isRestarting as read
			// at the moment of quitting.
			SystemPlatform.OnQuit += () => { Command.execute("request_exit_ide", m_isRestarting); };

			HandleFontVirus();

			AddCheckProjectFolderIsSyncFolderCommand();

			// The sync-folder check runs again on every project load.
			OnProjectLoaded.DoEveryTime(WarnUserIfProjectIsOnSyncFolder);
			
			AddCheckIdeUpdateCommand();

			return true;
		}

		/// <summary>
		/// Refreshes the cached texture for an updated icon-cache file unless that texture is
		/// pinned.
		/// </summary>
		private static void OnIconCacheUpdatedImageFile(string cacheImageFilePath){
			CachedTextureManager.RefreshIfNotPinned(cacheImageFilePath, true);
		}

		private static void InitImageRefManager(){
			// Each completed image path is wrapped in a completion object and given to
			// WindowManager.NoteAsyncLoadCompleted, not handled inside the loader's callback.
			ImageRefManager.Init(loadedFilePath => {
				WindowManager.NoteAsyncLoadCompleted(new ImageRefAsyncLoadCompletion(loadedFilePath));
			});
		}

		private static void InitCachedTextureManager(){
			CachedTextureManager.Init(loadedFilePath => {
				WindowManager.NoteAsyncLoadCompleted(new CachedTextureManagerAsyncLoadCompletion(loadedFilePath));
			});
		}

		/// <summary>
		/// Maps a region code to a config suffix. For example, "KAZ" gives "-ru" and so
		/// "defaults/configuration-ru.json", unless "${system_directory}/configuration-ru.json"
		/// exists, in which case that path wins. If both regionEnv and RegionEnv are null,
		/// TryGetValue throws ArgumentNullException.
		/// </summary>
		public static string GetConfigFileNameForRegion(string regionEnv){
			if(regionEnv == null)
				regionEnv = RegionEnv;

			Dictionary<string,string> regionToConfigFileMap = new Dictionary<string, string>
			{
				{ "ru",  "-ru" },
				{ "zh",  "-zh" },
				{ "RUS", "-ru" },
				{ "ARM", "-ru" },
				{ "AZE", "-ru" },
				{ "BLR", "-ru" },
				{ "KAZ", "-ru" },
				{ "KGZ", "-ru" },
				{ "MDA", "-ru" },
				{ "TJK", "-ru" },
				{ "UZB", "-ru" },
				{ "CHN", "-zh" }
			};

			string regionSpecificSuffix ="";
			// For an unmapped code such as "DEU", TryGetValue sets the suffix to null, which the
			// next check turns into an empty string, giving "configuration.json".
			regionToConfigFileMap.TryGetValue(regionEnv, out regionSpecificSuffix);

			if (string.IsNullOrEmpty(regionSpecificSuffix))
				regionSpecificSuffix = string.Empty;

			string baseName = string.Format("defaults/configuration{0}.json", regionSpecificSuffix);
			// The doubled braces keep a literal "${system_directory}" through string.Format, so
			// MacroExpansion can then expand it.
			string configJson = MacroExpansion.Expand(string.Format("${{system_directory}}/configuration{0}.json", regionSpecificSuffix));
			
			if(File.Exists(configJson))
				baseName = configJson;
			
			return baseName;
		}

		private static void InitialiseMessageIO()
		{
			// The defaults are installed first, and the handlers below then replace the warning,
			// error, info and IDE-message paths.
			MessageIO.SetDefaultMessageFunctions();

			MessageIO.onShowWarning = _message =>
			{
				// Each warning queues its own one-shot dialog, shown after the next layout pass;
				// errors and fatal errors work the same way with different titles.
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					MessageDialog.ShowUnlocalisedWarning("Warning", _message);
				});
			};

			MessageIO.onShowError = _message =>
			{
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					MessageDialog.ShowUnlocalisedWarning("Error", _message);
				});
			};

			MessageIO.onShowFatalError = _message =>
			{
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					MessageDialog.ShowUnlocalisedWarning("Fatal Error", _message);
				});
			};

			// Debug info goes to stdout and the high-frequency log, never to a dialog.
			MessageIO.onShowDebugInfo = (_message) =>
			{
				Console.WriteLine(_message);
				Log.WriteLine(eLog.HighFreq, _message);
			};

			MessageIO.onShowInfo = _message =>
			{
				SolbeTec.Core.Utils.StudioConsole.WriteLine(_message);
				Log.WriteLine(eLog.HighFreq, _message);
			};

			MessageIO.onShowIDEMessage = (_type, _title, _message, _messageArgs) =>
			{
				// The log line formats the localised message with the arguments, and console-type
				// messages go only to the studio console.
				Log.WriteLine(eLog.HighFreq, Language.GetString(_message), _messageArgs);
				if (_type == MessageIO.IDEMessageType.Console)
				{
					SolbeTec.Core.Utils.StudioConsole.WriteLine(Language.GetString(_message, _messageArgs));
				}
				else
				{
					// Every type other than Console opens the load-errors dialog after the next
					// layout, with the localised, formatted text in its "textbox" gadget.
					SolbeTec.GUI.WindowManager.OnPostLayout.DoOnce(() =>
					{
						ConfirmDialog cd = ConfirmDialog.ShowDialog("LoadErrorsDialog");
						cd.StyleName = "loadfailures_dialog";
						cd.SetLocalisedText("Dialog_Warning", _title);
						cd.FindGadget<MultiLineTextBox>("textbox").Text = Language.GetString(_message, _messageArgs);
					});
				}
			};
		}
		static void DoValidateFolderCheckOnMacAndUnix(string[] _args)
		{
			// The folder check is skipped only on Unix or macOS when a "--runtime" argument is
			// present; every other case runs it.
			if (!((Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX) && _args.Any(f => f == "--runtime")))
			{
				Log.WriteLine(eLog.Critical, "Doing Validate Folder check... {0} macOS={1}", string.Join(" ", _args), global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS);
				// A failed check is logged and raises FolderPermissionsWarning but does not stop
				// start-up; FolderPermissionsFatal is updated through ref.
				ms_FolderError = PermissionChecker.ValidateFolders(ref FolderPermissionsFatal, false);
				if (ms_FolderError != PermissionChecker.eFolderCheckError.NoError)
				{
					Log.WriteLine(eLog.Critical, "Critical Error: File/Folder check failed.");
					FolderPermissionsWarning = true;
				}
			}
		}

		static string GetProcessIdLogMessage()
		{
			var info = Process.GetCurrentProcess()?.Id;
			if (info != null)
				return $"ProcessId:{info}";
			return "Could not get GameMaker process ID from OS";
		}


		static string GetEntryAssemblyNameForLog()
		{
			return Assembly.GetEntryAssembly().GetName().FullName;
		}

		/// <summary>
		/// The current skin's cursor folder is added first, and the default skin's folder is added
		/// with the true flag only when it is a different folder.
		/// </summary>
		static void LoadCursors()
		{
			CursorManager.AddCursorFolder(CursorManager.CurrentSkinCursorDirectory, false);
			if (CursorManager.CurrentSkinCursorDirectory != CursorManager.DefaultSkinCursorDirectory)
				CursorManager.AddCursorFolder(CursorManager.DefaultSkinCursorDirectory, true);
		}

		/// <summary>
		/// The title is rebuilt on each read, so it follows the current language.
		/// </summary>
		static string StartPageWindowTitle => FormatWindowTitle(Language.GetString("StartPage_Title"));

		
		/// <summary>The sound device manager and the audio engine, its tick on "ide_tick" and its gain calls (SoundAsset).</summary>
		internal static void StartAudio()
		{
			SolbeTec.Sound.SoundDeviceManager.Initialise();
			global::Core.CoreOS.Audio.YYAL.YYAL.Init();
			// The audio engine's tick is hooked to "ide_tick", so it runs on each IDE tick.
			Command.add(global::Core.CoreOS.Audio.YYAL.YYAL.Tick, "yyal_tick", "ide_tick", "Audio engine tick");
			// the audio engine's gain of a sound or instance (SoundAsset)
			Command.add((Action<int, float, int>)global::Core.CoreOS.Audio.YYAL.YYAL.AudioSetGain, "yyal_set_gain", "yyal_audio_set_gain", "Set a sound's gain in the audio engine", "function");
			Command.add((Func<int, float>)global::Core.CoreOS.Audio.YYAL.YYAL.AudioGetGain, "yyal_get_gain", "yyal_audio_get_gain", "A sound's gain in the audio engine", "function");
		}

		private static void AddCheckIdeUpdateCommand()
		{
			// Passes true to the update check, which runs when "ide_loaded" fires.
			void checkIDEUpdate() { UserManager.NotifyUserIfIDEUpdateAvailable(true);}
			Command.add(checkIDEUpdate, "ide_loaded", "", "Show IDE update dialog if update is available");
		}

		private static void WarnUserIfProjectIsOnSyncFolder(ProjectLoadedMessage projectLoadedMessage)
		{
			List<string> syncFolders = ProjectPathHelper.GetSyncFolders();
			string projectFolder = ProjectManager.CurrentProjectDir;
			foreach (string folder in syncFolders)
			{
				// This is a substring match, so a project in "/home/u/Sync/Game" matches the sync
				// folder "/home/u/Sync"; each matching folder queues its own warning.
				if (projectFolder.Contains(folder))
				{
					// The project name is captured now, so the deferred dialog shows the project
					// that was loaded at this point.
					string projName = ProjectManager.Current.name;
					WindowManager.OnPostLayout.DoOnce(() =>
					{
						MessageDialog dialog = MessageDialog.ShowLayout("ProjectsSyncSaveDialog", "Dialog_Warning", "MyProjects_SyncFolderSaveWarning", new string[] { projName });
						if(dialog != null)
							dialog.StyleName = "myprojects_syncwarning_dialog";
					});
				}
			}
		}
		private static void AddCheckProjectFolderIsSyncFolderCommand()
		{
			void checkMyProjectsLocation()
			{
				List<string> syncFolders = ProjectPathHelper.GetSyncFolders();
				// Reads the machine-level MyProjects path each time "ide_loaded" fires.
				string myProjectsFolder = PreferencesManager.GetSetting<string>("machine.General Settings.Paths.IDE.MyProjectsFolder");
				foreach (string folder in syncFolders)
				{
					if (myProjectsFolder.Contains(folder))
					{
						WindowManager.OnPostLayout.DoOnce(() =>
						{
							// Choosing Yes opens the preferences tree at the MyProjects folder
							// setting; the last string names the confirm-dialog setting tied to
							// this warning.
							ConfirmDialog dialog = ConfirmDialog.ShowDialog("ProjectsSyncDialog", delegate(ConfirmDialog.eResult _result)
							{
								if (_result == ConfirmDialog.eResult.Yes)
								{
									Command.execute("open_prefs_tree", "machine.General Settings.Paths.IDE.MyProjectsFolder");
								}
							}, "MyProjects_SyncFolderWarning", "Dialog_Warning", "machine.General Settings.Confirm Dialogs.MyProjectsSyncWarning");
							if(dialog != null)
								dialog.StyleName = "myprojects_syncwarning_dialog";
						});
					}
				}
			}
			Command.add(checkMyProjectsLocation, "ide_loaded", "", "Check if MyProjects is in a sync folder (Google Drive, OneDrive, etc)");
		}

		private static void HandleFontVirus()
		{
			// The command is registered only if either font manager flagged a font at this point,
			// and its dialog ignores the user's answer.
			if (SolbeTec.Graphics.FontManager.VirusFontFound || HbFontManager.VirusFontFound)
			{
				Command.add(
				() =>
				{
					ConfirmDialog.ShowDialog("FontVirusErrorDialog", (_) => { }, "FontManager_VirusError", "FontManager_VirusErrorTitle", null, true, -1, null, true);
				}, "ide_loaded", "", "Throw Virus Font Error");
			}
		}

		private static void AddProcessCrashDumpsCommand()
		{
			Command.add(Utils.CrashReporter.OnIDELoaded, "ide_loaded", "", "Check for crash dumps to upload...");
		}

		private static void AddScanForResourcesCommand()
		{
			// The resource and adapter scan, and the prefab library setup, wait until "ide_loaded"
			// fires.
			void initialResourceScan()
			{
				ResourceInfo.FindAllResources();
				ResourceInfo.FindAllResourceAdapters();

				// Currently just for Prefab Library
				ProjectInfo.Init(MacroExpansion.Expand("${CommonApplicationData}/${program_dir_name}/Prefabs"));
				ProjectInfo.IsIDE = true;
			}
			Command.add(initialResourceScan, "ide_loaded", "", "scan for resources");
		}

		private static void AddBlockShutdownCommand()
		{
			void blockShutdown()
			{
				// Shutdown is blocked, with a localised reason, when the splash screen begins.
				BlockShutdown(Language.GetString("IDE_ShutdownBlocked"));
			}
			Command.add(blockShutdown, "splash_screen_begin", "", "block shutdown");
		}

		private static void AddDebugMenuCommand()
		{
			// Builds the debug menu on "ide_loaded" and builds it again on every license change.
			void DebugMenuItem()
			{
				InitDebugMenu();
				OnLicenseChanged.DoEveryTime(InitDebugMenu);
			}
			Command.add(DebugMenuItem, "ide_loaded", "", "Add debug menu");
		}
		#endregion
	}
}
