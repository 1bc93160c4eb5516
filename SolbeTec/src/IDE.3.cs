#define RELEASE
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Linq;
using Core.CoreOS;
using Geom;
using GMOpenFiles;
using GMSM2;
using GMSProxy;
using Steamworks;
using Graphics.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Analytics;
using SolbeTec.Core.Utils.Logging;
using SolbeTec.Core.Utils.SimpleFileScannerLibrary;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.ExceptionExtensions;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.Core.Utils.SettingsSystem;
using SolbeTec.Audio;
using SolbeTec.Compiler;
using SolbeTec.GoTo;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Cursors;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.SplineEd;
using SolbeTec.GUI.Gadgets.WorkspaceChain;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Themes;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Messaging;
using SolbeTec.Networking;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.Runtime.FeedServices;
using SolbeTec.Runtime.Images;
using SolbeTec.Runtime.Profiles;
using SolbeTec.Runtime.Properties;
using SolbeTec.Splash;
using SolbeTec.Timers;
using SolbeTec.TextEditor;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User;
using SolbeTec.User.DeviceEditor;
using SolbeTec.User.Menus;
using SolbeTec.User.Notifications;
using SolbeTec.User.Packaging;
using SolbeTec.User.Survey;
using SolbeTec.User.Steam;
using SolbeTec.UserControls;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.User.TormeViaEnvironments;
using SolbeTec.Resources.ProjectTool;
using SolbeTec.User.PlatformVersion;
using SolbeTec.Properties;
using System.Reflection.Metadata.Ecma335;
using FendaRen.Config;
using GMSCLibrary.Log;
using SolbeTec.Core.Utils.Connect.Redirect;
using SolbeTec.Resources.Services;
using Core.CoreOS.Library;
using Core.CoreOS.Library.Text;
using Core.CoreOS.System;
using Core.CoreOS.Utils;
using Graphics;
using HotkeyPluginLoader;
using MasterDesktop;
using SolbeTec.Dialogs.YouTube;
using SolbeTec.FileAPI;
using SolbeTec.GUI.WindowDocking;
using SolbeTec.Inspector;
using SolbeTec.Localisation;
using SolbeTec.Networking.NetworkDevices;
using SolbeTec.Networking.Android;
using SolbeTec.Networking.Android.Settings;
using SolbeTec.Resources.EQL;
using SolbeTec.Resources.ProjectTool.Generators.BuildSettings;
using SolbeTec.Resources.YYPSerialiser.Versioning;

namespace SolbeTec
{
    public static partial class IDE
    {
        static bool Initialise(string[] _args, ipoint startMousePos)
        {
            WindowManager = new WindowManager();

            ProjectToolAccessManager.Init(new ProjectToolExecutor());
            InitImageRefManager();

            global::Core.CoreOS.Library.UserIdleTimeActionManager.Init(() => Desktop.InputIdleTimeMilliseconds);
            WeakReferenceUpdateManager.Init();

            InitCachedTextureManager();

            SolbeTec.Core.Utils.WeakDelegateExceptionHandler.InitialiseHandler(OnWeakDelegateException);

#if !GM_UNIT_TESTS
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
#endif
            Runtimes = new List<RuntimeEntry>();
            DesktopRemovals = new List<int>();

            DefaultMacros.RegisterDefaultMacros();

            //Loads default_macros.json file in the IDE bin directory and registers additional macros defined in that file. These macros will overwrite macros stored in the configuration.json file
            LoadDefaultSystemSettings("defaults/default_macros.json", false); 

            //Loads default_macros.json file in the user data files directory and registers additional macros defined in that file. These macros will overwrite macros in the default_macros.json file stored in the IDE bin directory
            LoadDefaultSystemSettings(MacroExpansion.Expand("${system_directory}/default_macros.json"), false);

            string configFile = GetConfigFileNameForRegion(Environment.GetEnvironmentVariable("YYREGION"));

            //Load configuration file, which contains follow parameters e.g ${ version }, ${ license_email }, ${ license }
            if (!LoadDefaultSystemSettings(configFile, true))
            {
                Log.WriteLine(eLog.Critical, "Critical Error: Configuration file not found {0}", configFile);
                Environment.Exit(0);
            }
            
            SetDefaultFontsAndStyleFromMacros();
            IsNewBeta = IDE.eBuildType.Beta == GetIDEBuildType();
            IsLTS = IDE.eBuildType.LTS == GetIDEBuildType();

            //Initialize FileIOStrategies
            FileIOStrategiesManager.Initialize();

            InitialiseMessageIO();
            DoValidateFolderCheckOnMacAndUnix(_args);

            HTTPImageCacheManager.Init(() => MacroExpansion.Expand("${ide_cache_directory}/HTTPImageCache"));
            LoadUserSkinSettings(MacroExpansion.Expand("${system_directory}/skin.json"));
            LoadBetaChannelSettings(MacroExpansion.Expand("${system_directory}/betachannel.json"));

            TryCreateDefaultDirectoriesFromMacros();
            Log.Initialise("ui");
            Log.WriteLine(eLog.Critical, "Skin: " + MacroExpansion.Expand("${current_skin}"));
            Log.WriteLine(eLog.Critical, GetEntryAssemblyNameForLog());
            Log.WriteLine(eLog.Developer, "Initialise()");
            LogCommandLineArgs(_args);
            Log.WriteLine(eLog.Developer, GetProcessIdLogMessage());

            //Create a delegate for FNA log events, so that logging goes to our own log file rather than sending through the Mono log file (which no-one else logs to)
            SystemPlatform.SetLoggingFunctions(
                (string _msg) => { Log.WriteLine(eLog.Developer, "FNA-Info: " + _msg); },
                (string _msg) => { Log.WriteLine(eLog.Developer, "FNA-Warn: " + _msg); },
                (string _msg) => { Log.WriteLine(eLog.Critical, "FNA-Error: " + _msg); });

            SolbeTec.User.Steam.SteamInterface.Initialise();
            if (SolbeTec.User.Steam.SteamInterface.IsInitialised)
            {
                SolbeTec.User.Steam.SteamInterface.GetUserSteamID();
            }

            System.Net.WebRequest.DefaultWebProxy = new NetworkProxy();
            HttpUtil.InitNetworkInterface();

            // Initialise process manager
            CmdProcess.Initialise();

            // Initialise memory manager early - loads custom memory sizes for graph scaling
            Memory.Initialise();

            // Create the filesystem after directories check and the path extension settings.
            CreateFileSystem();

            TextHelper.LoadBidirectionalData("UnicodeData.txt", "BidiBrackets.txt", "BidiMirroring.txt");

            ProjectTool.EnsureResourceTypesListFileCreated();

            //Initialize language system. Must be done before UserManager
            Core.Utils.Language.Initialise();

            ms_StartArgs = _args;
            _args = ProcessCommandLineOptions(_args);

            UserManager = new UserAccountManager();

            Analytics = new Analytics(
                "YOUR_ANALYTICS_ID",
                UserManager.GetUserId(),
                UserManager.GetStoredValue("anonID", "")
            );

            StartedAt = CurrentDay = DateTime.UtcNow;

            SurveyManager = new SurveyManager();

            RunLog = new RunLogger();

            ProxyLogin.Refresh();

            Scene.Initialise();

            Log.WriteLine(eLog.Developer, "Initialise(0.0)");

            if (!PluginManager.Initialise())
            {
                Log.WriteLine(eLog.Critical, "Failed initializing PluginManager");
                return false;
            }

            AnimationManager.Initialise();

            KeyboardManager.Initialise();

            KeyboardShortcutManager.Initialize();

            DnD.DnDManager.Initialise();
            InspectorManager.Initialise();
            SourceControl.Initialise();
            GUIStyle.Initialise();

            DockManager.Initialise();
            GoToManager.Initialise();

            DeviceEditor.Initialise();
            ConnectionServices.Initialise();

            // Initialise Networking in system plugins
            OptionalComponents.Initialise();
            DnsResolver.Initialize();

            CompilerManager.Initialise();

            SecurityChecks.VerifyDLLs();

            NotificationManager.Initialise();
            RenewalNotifications.Initialise();
            ProjectFileWatcher.Initialise(new LostFilesHandler());

            UserManager.WindowManager = WindowManager;
            WindowManager.Initialise();

            SolbeTec.Resources.GMProject.LicenseModules = new LicenseModulesProvider();

            Log.WriteLine(eLog.Developer, "Initialise(0.1)");

            PreferencesManager.Initialise("${system_directory}");
            PreferencesManager.Register(typeof(GeneralSettings));
            PreferencesManager.Register(typeof(CodeEditorSettings));
            PreferencesManager.Register(typeof(DialogCodeEditorPrefs));
            PreferencesManager.Register(typeof(ThemeEditorSettings));
            PreferencesManager.Register(typeof(WorkspaceGlobalSettings));
            PreferencesManager.Register(typeof(ResourceSettings));
            PreferencesManager.Register(typeof(CertificatePreferences));
            PreferencesManager.Register(typeof(GMLPreferences));
            PreferencesManager.Register(typeof(AnimationPreferences));
            PreferencesManager.Register(typeof(SplineEditorPreferences));
            PreferencesManager.Register(typeof(InspectorPreferences));
            TormeViaEnvironmentsManager.Initialize();

            CodeDefinition.featureEnabledCheckStrategy = IsFeatureEnabled;
            ProjectManager.Initialise();
            TagsManager.Initialise();
            GoToManager.InitialisePreferences();

            Log.WriteLine(eLog.Developer, "Initialise(0.2)");

            DesktopPreferences.InitialisePreferences();
            PreferencesManager.OnChange.DoEveryTime(IDE_PreferencesChanged);
            PreferencesManager.OnLoaded.DoEveryTime(IDE_PreferencesLoaded);

            Log.WriteLine(eLog.Developer, "Initialise(1)");

            RuntimeFeedManager.Initialise();

            Log.WriteLine(eLog.Developer, "Initialise(2)");

            LoadCursors();

            ValidateOsSpecificFontFolders();
            HbFontManager.Initialize();
            HbFontManager.SetDefaultFont(DefaultFont);
            OnDefaultFontChanged.DoEveryTime(HbFontManager.SetDefaultFont);

            GeneralFontIcons.Init();

            Log.WriteLine(eLog.Developer, "Initialise(3)");

            InitialiseProjectLayout();

            UndoManager.Initialise();

            Command.add(new CommandCall_NoReturn(UserUpdateSystemFonts), "update_system_fonts", "", "Update system fonts");

            ParseDPIOverride();

            Log.WriteLine(eLog.Developer, "Initialise(4)");

            WindowManager.AddDesktopOnMonitorGivenByScreenPosition(startMousePos, StartPageWindowTitle, false, WindowManager.DesktopPlacementMode.Maximise, out int desktopID, out _);
            
            CheckForDPIOverride();
            MissingRuntimeModuleLoader.Initialize();
            ShaderManager.Initialise();
            MasterDesktopID = desktopID;

            WindowManager.SelectDesktop(desktopID);

            AddMenuBlockingOverlay(desktopID);
            
            Core.Utils.Language.OnLanguageUpdated.DoEveryTime(MasterDesktopLanguageOnChange);

            Log.WriteLine(eLog.Developer, "Initialise(6)");

            global::Graphics.WacomTabletManager.Initialise(WindowManager.GetDesktop(desktopID));

            Log.WriteLine(eLog.Developer, "Initialise(7)");

            TextureHelper.Initialise();

            Log.WriteLine(eLog.Developer, "Initialise(7.1)");


            Log.WriteLine(eLog.Developer, "Initialise(8)");

            States.Force();

            Log.WriteLine(eLog.Developer, "Initialise(9)");

            Font = FontManager.GetFont(DefaultFont, DefaultFontSize, DefaultFontStyle, DefaultFontStyleAA, DefaultFontStyleName);

            Log.WriteLine(eLog.Developer, "Initialise(10)");

            SplashScreen.Create(WindowManager, GetLaunchProjectFromArgs(_args));

            Log.WriteLine(eLog.Developer, "Initialise(11)");

            InitDebugPreferences();

            InitialiseCommands();

            Log.WriteLine(eLog.Developer, "Initialise(11.5)");

			AddVerifySystemFontChangedAfterLoadCommand();

            // Clear the frameTimer.

            frameTimer.Restart();

            DeltaTime = new TimeSpan(33);

            Log.WriteLine(eLog.Developer, "Initialise(12)");

            RunTimers = new RunTimer();

            ScriptLangSelect = new ScriptLangSelectDialog();

            AddDebugMenuCommand();

            OnInitialised.Throw();

            AddBlockShutdownCommand();
            AddScanForResourcesCommand();
            AddProcessCrashDumpsCommand();

            SystemPlatform.OnQuit += () =>
                {
                    Command.execute("request_exit_ide", m_isRestarting);
                };
            SystemPlatform.OnEmergencyRestart += EmergencyRestart;

            HandleFontVirus();
            AddCheckProjectFolderIsSyncFolderCommand();
            OnProjectLoaded.DoEveryTime(WarnUserIfProjectIsOnSyncFolder);

            AddCheckIdeUpdateCommand();
            
            return true;
        }

        public static void EmergencyRestart(string _reason)
        {
            if (Exiting)
            {
                return; //Prevent re-entrancy issues
            }

            m_emergencyRestartError = _reason ?? "<null>";
            
            Log.WriteLine(eLog.Developer, "*Triggering Emergency Restart*");

            //On restart, open this project if provided
            ms_StartArgs = new[]{ "" };

            bool isSaved = false;
            if (SolbeTec.Resources.ProjectInfo.UserProject != null)
            {
                Log.WriteLine(eLog.Developer, "Saving project...");
                ms_StartArgs = new[] { SolbeTec.Resources.ProjectInfo.UserProject.pathToYYP };
                ResourceBase.SaveParameters sp = new ResourceBase.SaveParameters(_res =>
                {
                    isSaved = true;
                },
                _progress =>
                {

                },
                (_res, _serialiseException) =>
                {
                    isSaved = true;
                }
                );
                SolbeTec.Resources.ProjectInfo.UserProject.SaveProject(sp);
                while (!isSaved)
                {
                    Thread.Sleep(1);
                }

                Log.WriteLine(eLog.Developer, "Project save completed");
            }

            SendFatalErrorAnalytic("Emergency Restart: " + _reason);
            CrashReporter.WriteEmergencyRestartFile(isSaved);

            Shutdown(true, true, true);
        }

        private static void OnIconCacheUpdatedImageFile(string cacheImageFilePath)
        {
            CachedTextureManager.RefreshIfNotPinned(cacheImageFilePath, true);
        }

        private static void InitImageRefManager()
        {
            ImageRefManager.Init(loadedFilePath =>
            { //Loaded from background, update the file files to use the image
                WindowManager.NoteAsyncLoadCompleted(new ImageRefAsyncLoadCompletion(loadedFilePath));
            });
        }

        private static void InitCachedTextureManager()
        {
            CachedTextureManager.Init(loadedFilePath =>
            { //Loaded from background, update the file file so that it picks up the new data
                WindowManager.NoteAsyncLoadCompleted(new CachedTextureManagerAsyncLoadCompletion(loadedFilePath));
            },
            mainThreadAction => //Invoke actions to be done on main thread at the end of the frame
            {
                WindowManager.DoLaterOnMainThread(() => mainThreadAction());
            });
        }

        public static string GetConfigFileNameForRegion(string regionEnv = null)
        {
            if (regionEnv == null)
            {
                regionEnv = RegionEnv;
            }

            var regionToSuffixMap = new Dictionary<string, string>
            {
                { "ru", "-ru" },
                { "zh", "-zh" },
                { "RUS", "-ru" }, { "ARM", "-ru" }, { "AZE", "-ru" }, { "BLR", "-ru" }, { "KAZ", "-ru" }, { "KGZ", "-ru" }, { "MDA",     "-ru" }, { "TJK", "-ru" }, { "UZB", "-ru" },
                { "CHN", "-zh" },
            };

            var suffix = regionToSuffixMap.GetValueOrDefault(regionEnv);
            if (String.IsNullOrEmpty(suffix))
            {
                suffix = string.Empty;
            }

            var configFile = $"defaults/configuration{suffix}.json";

            // Check for the existence of a config in the AppData dir before defaulting to bin config
            // This allows for overriding of the internal config and selection of a locale specific config whilst the IDE is running
            var evaluatedLocaleSpecificPath = MacroExpansion.Expand($"${{system_directory}}/configuration{suffix}.json");

            if (File.Exists(evaluatedLocaleSpecificPath))
            {
                configFile = evaluatedLocaleSpecificPath;
            }

            return configFile;
        }



        static void InitialiseMessageIO()
        {
            MessageIO.SetDefaultMessageFunctions();

            MessageIO.onShowWarning = _message =>
            {
                WindowManager.OnPostLayout.DoOnce(() => MessageDialog.ShowUnlocalisedWarning("Warning", _message));
            };

            MessageIO.onShowError = _message =>
            {
                WindowManager.OnPostLayout.DoOnce(() => MessageDialog.ShowUnlocalisedWarning("Error", _message));
            };
            MessageIO.onShowFatalError = _message =>
            {
                WindowManager.OnPostLayout.DoOnce(() => MessageDialog.ShowUnlocalisedWarning("Fatal Error", _message));
            };

            MessageIO.onShowDebugInfo = _message =>
            {
                Console.WriteLine(_message);
                Log.WriteLine(eLog.Developer, _message);
            };

            MessageIO.onShowInfo = _message =>
            {
                StudioConsole.WriteLine(_message);
                Log.WriteLine(eLog.Developer, _message);
            };

            MessageIO.onShowIDEMessage = (_type, _title, _message, _messageArgs) =>
            {
                Log.WriteLine(eLog.Developer, Core.Utils.Language.GetString(_message), _messageArgs);
                if (_type == MessageIO.IDEMessageType.Console)
                {
                    StudioConsole.WriteLine(Core.Utils.Language.GetString(_message, _messageArgs));
                    return;
                }

                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    var dialog = ConfirmDialog.ShowDialog("LoadErrorsDialog", null, null, null, null, true);
                    dialog.StyleName = "loadfailures_dialog";

                    dialog.SetLocalisedText($"Dialog_Warning", _title);

                    var textbox = dialog.FindGadget<MultiLineTextBox>("textbox");
                    textbox.Text = Core.Utils.Language.GetString(_message, _messageArgs);
                });
            };
        }

        private static void DoValidateFolderCheckOnMacAndUnix(string[] _args)
        {
            PlatformID platform = Environment.OSVersion.Platform;
            if ((platform != PlatformID.Unix && platform != PlatformID.MacOSX) || !_args.Any(f=> f == "--runtime"))
            {
                Log.WriteLine(eLog.Critical, "Doing Validate Folder check... {0} macOS={1}", string.Join(" ", _args), Platform.OSType == OSTypes.Mac);
                ms_FolderError = PermissionChecker.ValidateFolders(ref FolderPermissionsFatal, false);
                if (ms_FolderError != PermissionChecker.eFolderCheckError.None)
                {
                    Log.WriteLine(eLog.Critical, "Critical Error: File/Folder check failed.");
                    FolderPermissionsWarning = true;
                }
            }
        }

        private static string GetProcessIdLogMessage()
        {
            int? processId = Process.GetCurrentProcess()?.Id;
            if(processId.HasValue)
            {
                return $"ProcessId:{processId.Value}";
            }
            return "Could not get GameMaker process ID from OS";
        }

        private static string GetEntryAssemblyNameForLog()
        {
            string entryAssemblyName = Assembly.GetEntryAssembly().GetName().FullName;
            return $"{entryAssemblyName}";
        }

        private static void LoadCursors()
        {
            CursorManager.AddCursorFolder(CursorManager.CurrentSkinCursorDirectory, false);

            if (CursorManager.CurrentSkinCursorDirectory != CursorManager.DefaultSkinCursorDirectory)
            {
                //Add default cursors to fill in any gaps in the currently selected skin's files but do not let them override the skin's cursor files
                CursorManager.AddCursorFolder(CursorManager.DefaultSkinCursorDirectory, true);
            }
        }

        private static string StartPageWindowTitle => FormatWindowTitle(Core.Utils.Language.GetString("StartPage_Title"));

        private static void AddCheckIdeUpdateCommand()
        {
            void checkIDEUpdate()
            {
                IDE.UserManager.CheckForIDEUpdate(true);
            }
            Command.add(new CommandCall_NoReturn(checkIDEUpdate), "ide_loaded", "", "Show IDE update dialog if update is available");
        }
        
        private static void WarnUserIfProjectIsOnSyncFolder(ProjectLoadedMessage projectLoadedMessage)
        {
            List<string> syncFolderList = ProjectPathHelper.GetSyncFolders();
            string projParentDir = SolbeTec.Resources.ProjectManager.CurrentProjectDir;
            foreach (var checkFolder in syncFolderList)
            {
                if (projParentDir.Contains(checkFolder))
                {
                    var projName = SolbeTec.Resources.ProjectManager.Current.name;
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        var dlg = MessageDialog.ShowLayout("ProjectsSyncSaveDialog", "Dialog_Warning",
                            "MyProjects_SyncFolderSaveWarning", new string[] { projName },
                            true);
                        if (dlg != null)
                        {
                            dlg.StyleName = "myprojects_syncwarning_dialog";
                        }
                    });
                }
            }
        }

        private static void AddCheckProjectFolderIsSyncFolderCommand()
        {
            void checkMyProjectsLocation()
            {
                List<string> syncFolderList = ProjectPathHelper.GetSyncFolders();
                string myProjectsPath = PreferencesManager.GetSetting<string>("machine.General Settings.Paths.IDE.MyProjectsFolder");
                foreach (var checkFolder in syncFolderList)
                {
                    if (myProjectsPath.Contains(checkFolder))
                    {
                        WindowManager.OnPostLayout.DoOnce(() =>
                        {
                            var dlg = ConfirmDialog.ShowDialog("ProjectsSyncDialog", _result =>
                                {
                                    if (_result == ConfirmDialog.eResult.Yes)
                                    {
                                        Command.execute("open_prefs_tree", "machine.General Settings.Paths.IDE.MyProjectsFolder");
                                    }
                                }, "MyProjects_SyncFolderWarning",
                                "Dialog_Warning", "machine.General Settings.Confirm Dialogs.MyProjectsSyncWarning", true);
                            if (dlg != null)
                            {
                                dlg.StyleName = "myprojects_syncwarning_dialog";
                            }
                        });
                    }
                }
            }

            Command.add(new CommandCall_NoReturn(checkMyProjectsLocation), "ide_loaded", "", 
                "Check if MyProjects is in a sync folder (Google Drive, OneDrive, etc)");
        }
    }
}
