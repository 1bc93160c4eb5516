/*
 * Packages the open project for the platform selected in TargetManager. Initialise rejects the
 * request if a package build is already active or a run is still going, and also if the project,
 * licence or packaging permission checks fail. It then sets Common.BuildActive to PrePackage and
 * calls the platform's Package method with a PackagingFunction lambda that sets BuildActive to
 * Package and forwards to the matching Do...PackageBuild. Each Package method saves the project,
 * asks for an output path, and invokes the lambda with ProcessComplete as the completion callback.
 * The Do methods write macros, options and preferences, fill an environment dictionary and pass it
 * to Common.WriteToBuildFile. The TormeVia path opens an upload window, authorises, syncs
 * settings, compiles to a temporary zip, checks its size and uploads.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Core.CoreOS.FileAPI;
using Core.CoreOS.System;

using CorePlugins.Attributes;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

using SolbeTec.FileAPI;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;

using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.User.TormeViaEnvironments;
using SolbeTec.Utils;
using SolbeTec.Plugins.Build;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
	/// <summary>
	/// IDE module that packages the current project for the selected target platform. Initialise
	/// checks the project and licences, sets BuildActive to PrePackage, and hands off to the
	/// platform's Package method. The TormeVia path also signs in, syncs settings, compiles, checks
	/// the size and uploads.
	/// </summary>
	[global::CorePlugins.Attributes.Module("Package Program", "Builds a package of the current project")]
	internal class PackageProgram : IProvideIDE, IDisposable, KeyboardShortcuts.IShortcutContext, IOperaPackageProgram, IOperaAuthorizedModule
	{
		/// <summary>
		/// Static, so it outlives each module instance: the HTML5 folder picker starts here and
		/// stores the folder the user last chose.
		/// </summary>
		static string mLastDirectory = "";
		string m_outputFilename;

		/// <summary>
		/// Gadgets of the TormeVia upload window, found by name in DoPackage. TextBox is set to
		/// null as soon as that window starts closing, which turns Output into a no-op from then
		/// on.
		/// </summary>
		Button ButtonLogin;
		Button ButtonView;
		MultiLineTextBox TextBox;
		ProgressBar m_progressBar;
		string m_runtime;
		/// <summary>
		/// The login or reauthorise task started from DoPackage; the window-close handler cancels
		/// CancelToken only while this task has not completed.
		/// </summary>
		Task<bool> CurrentTask;
		/// <summary>
		/// Holds every line written by Output since DoPackage, so the text box is always replaced
		/// with the full log rather than appended to.
		/// </summary>
		StringBuilder m_outputText;

		private OperaAuthorization m_operaAuthorization;

		/// <summary>
		/// Decides after compilation whether the produced zip may be uploaded;
		/// DoGameCompileAndUpload skips the upload when it says no.
		/// </summary>
		GameSizeAnalyzer sizeAnalyzer;
		/// <summary>
		/// Shared across instances and used only to give each temporary TormeVia zip a random
		/// numeric suffix.
		/// </summary>
		static Random m_random = new Random();
		/// <summary>
		/// Set by OnSynchronizationFailed from the mediators' failure events, reset just before
		/// each sync starts, and read once the sync loop has finished.
		/// </summary>
		private bool synchronizationFailed;
		private bool synchronizationCancelled;

		/// <summary>
		/// The game or mod mediator used by the most recent upload, kept so the window-close
		/// handler can tell it the upload was cancelled.
		/// </summary>
		private TormeViaSettingsMediator m_GXSettingsMediator;

		/// <summary>
		/// The choice passed to DoPackage; GamePackage and ModPackage are derived from it, and it
		/// selects the version option, the extra build flags and the upload type.
		/// </summary>
		private Preferences.TormeViaPackageChoice m_packageType;

		/// <summary>
		/// Output path of the current package. The Do methods store it and ProcessComplete browses
		/// to it on success and then clears it; iOS and tvOS do not set it.
		/// </summary>
		private string m_buildPath;
		/// <summary>
		/// Chosen in Initialise before any platform path starts, and used by ProcessComplete to
		/// show the finished package.
		/// </summary>
		private IBrowseFileStrategy m_browseFileStrategy;

		/// <summary>
		/// Registers OnSynchronizationFailed with both the game and the mod mediator, so a failure
		/// from either one sets the flags that DoGameCompileAndUpload reads after its sync loop.
		/// </summary>
		public PackageProgram()
		{
			// The error handler is given this module and Language.GetString, so authorisation
			// messages are localised through the same lookup as the rest of the module.
			m_operaAuthorization = new OperaAuthorization(this, new SolbeTec.Plugins.Build.ErrorMessageHandler(this, Language.GetString));
			sizeAnalyzer = new GameSizeAnalyzer(this);
			
			TormeViaSettingsMediator.Game.SynchronizationFailed.DoEveryTime(OnSynchronizationFailed);
			TormeViaSettingsMediator.Mod.SynchronizationFailed.DoEveryTime(OnSynchronizationFailed);
		}
		
		/// <summary>
		/// Android build step, run through the PackagingFunction after the save dialog; it writes
		/// macros, preferences and target options before building the environment that the build
		/// file receives.
		/// </summary>
		private void DoAndroidPackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			Common.WriteMacros();
			Preferences.WriteAndroidPreferences();

			Common.WriteAndroidTargetOptions(runtime);

			string targettypes = "/m=android " + Targets.TargetMask[TargetManager.Platform];

			GMAndroidOptions options = Common.GetPlatformOptions< GMAndroidOptions >();

			if ( options == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}
	
			// Starts from the runtime's default environment and then overrides or adds the
			// package-specific keys.
			Dictionary<string, string> env = Common.CreateDefaultEnvironment( runtime );
			env["targetFile"] = Common.ToLiteral( path );
			env["verbose"] = Common.Verbose;
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			// "TRUE" when the project holds at least one shader resource, otherwise "FALSE".
			env["useShaders"] = ProjectInfo.Current.GetResources(ContainerSorting.OfType<GMShader>, true).Any() ? "TRUE" : "FALSE";
			// Becomes "True" only when the module was opened with exactly one parameter and that
			// parameter is the string "PackageAndLaunch"; any other parameters give "False".
			env["package_launch"] = (Package.Params.Length == 1 && Package.Params[0] is string && Package.Params[0].ToString() == "PackageAndLaunch").ToString();
			// Recorded so ProcessComplete can browse to the package once the build exits with code
			// 0.
			m_buildPath = path;
			Common.WriteToBuildFile( env, "Android Package", _complete, true );
		}
		
		/// <summary>
		/// Saves the project, then offers an APK or App Bundle filter with the project name plus
		/// ".apk" as default. Whichever path the user picks is passed on with build type "Package".
		/// </summary>
		internal void PackageAndroid( string runtime, PackagingFunction _pf )
		{
			// SaveProjectIncremental reports through its callback, so every later step runs inside
			// it and only after the save result is known.
			IDE.SaveProjectIncremental(( bool _success ) => 
			{ 
				// If save cancelled, silently abort
				if ( !_success )
				{
					// Resetting BuildActive matters because Initialise refuses to start while it
					// is PrePackage or Package.
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
					return;
				}

				ISaveFileDialog dialog = FileSystem.SaveFileDialog();

				dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", new object[] { "Android APK" }), "*.apk"));
				dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", new object[] { "Android App Bundle" }), "*.aab"));
				dialog.FileName = Common.ProjectName + ".apk";
				dialog.MessageString = Language.GetString( "FileFilter_AndroidCreateExeMessage" );

				dialog.ShowDialog((_a, _b) =>
				{
					string filename_apk = (string)_a;
					// ProcessComplete is handed over as the completion callback, so it runs when
					// the build process exits.
					_pf(runtime, "Package", filename_apk, ProcessComplete);

				}, (_a, _c, _b) =>
				{
					// Dialog cancellation leaves PrePackage behind unless BuildActive is reset
					// here.
					Log.WriteLine(eLog.Developer, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				});
				});
		}
		
		/// <summary>
		/// Saves the project, then either uses the stored HTML5 packaging choice or, when that
		/// choice is Show, asks the user for one through a dialog.
		/// </summary>
		internal void PackageHTML5(string runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental((bool _success) => 
			{ 
				// If save cancelled, silently abort
				if ( !_success )
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
					return;
				}

				Preferences.HTML5PackageChoice packaging_choice = Preferences.html5_preferences.default_packaging_choice;

				if ( packaging_choice == Preferences.HTML5PackageChoice.HTML5Package_Show )
				{
					// Yes maps to loose files in a folder, No to a zip, and any other result
					// cancels and deactivates the module. The last argument names the preference
					// the dialog uses.
					ConfirmDialog.ShowDialog("HTML5PackageType", (ConfirmDialog.eResult result) =>
					{
						switch( result )
						{
							case ConfirmDialog.eResult.Yes:
								SavePackage(runtime, Preferences.HTML5PackageChoice.HTML5Package_LooseFiles, _pf);
								break;
							case ConfirmDialog.eResult.No:
								SavePackage(runtime, Preferences.HTML5PackageChoice.HTML5Package_Zip, _pf);
								break;
							default:
								Common.BuildActive = eBuildType.Nothing;
								PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
								break;
						}
					}, null, null, "machine.Platform Settings.HTML5.choice");
				}
				else
				{
					SavePackage(runtime, packaging_choice, _pf);
				}
			});
		}

		/// <summary>
		/// HTML5 build step. Unlike most of the Do methods, it returns early when the platform
		/// options are missing, before writing anything.
		/// </summary>
		private void DoHTML5PackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			GMHtml5Options options = Common.GetPlatformOptions< GMHtml5Options >();

			if ( options == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
				return;
			}
	
			Common.WriteMacros();
			Common.WriteTargetOptions(runtime, "");
			
			Dictionary<string, string> env = Common.CreateDefaultEnvironment( runtime );
			env["targetFile"] = Common.ToLiteral( path );
			// build_type is "zip" or "folder" as chosen in SavePackage, and it is passed straight
			// through as targetType.
			env["targetType"] = build_type;
			env["verbose"] = Common.Verbose;
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			m_buildPath = path;
			Common.WriteToBuildFile( env, "HTML5 Package", _complete, true );
		}

		/// <summary>
		/// Zip packaging asks for a file path, while every other choice asks for a single folder.
		/// Both then call the PackagingFunction with that path.
		/// </summary>
		private void SavePackage(string runtime, Preferences.HTML5PackageChoice _type, PackagingFunction _pf)
		{
			string filename = "";

			if (_type == Preferences.HTML5PackageChoice.HTML5Package_Zip)
			{
				ISaveFileDialog dialog = FileSystem.SaveFileDialog();
				dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_HTMLArchive"), "*.zip"));
				dialog.FileName = Common.ProjectName + ".zip";

				dialog.ShowDialog((_a, _b) =>
				{
					filename = (string)_a;
					_pf(runtime, "zip", filename, ProcessComplete);

				}, (_a, _c, _b) =>
				{
					Log.WriteLine(eLog.Developer, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				});
			}
			else
			{
				IOpenFileDialog dialog = FileSystem.OpenFileDialog();
				dialog.SelectFolder = true;
				dialog.InitialDirectory = mLastDirectory;
				dialog.MultiSelect = false;

				dialog.ShowDialog((_a, _b) =>
				{
					// Only a result with exactly one folder counts; a null, empty or multi-item
					// result is treated as a cancel.
					List<string> files = _a as List<string>;
					if (files != null && files.Count == 1)
					{
						filename = files[0];
						_pf(runtime, "folder", filename, ProcessComplete);
						// The folder is remembered only after the build has been started, so a
						// cancelled pick never changes the next dialog's starting folder.
						mLastDirectory = filename;
					}
					else
					{
						Log.WriteLine(eLog.Developer, "Packaging cancelled");
						Common.BuildActive = eBuildType.Nothing;
					}

				}, (_a, _b, _c) =>
				{
					Log.WriteLine(eLog.Developer, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				});
			}
		}

		/// <summary>
		/// iOS build step, with no output file: the environment names the build device selected in
		/// the "ios" device manager.
		/// </summary>
		public void DoIOSPackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			if ( Common.GetPlatformOptions<GMiOSOptions>() == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
				return;
			}
	
			Common.WriteMacros();
			Common.WriteiOSTargetOptions(runtime);
			Preferences.WriteiOSPreferences();

			Dictionary<string, string> env = Common.CreateDefaultEnvironment(runtime);
			env["verbose"] = Common.Verbose;
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			env["targetDevice"] = Common.ToLiteral( DeviceManager.GetPlatformDeviceManager("ios").BuildSelectedDeviceName );
			// Both keys get the same currently selected device name.
			env["lastTargetDevice"] = Common.ToLiteral(DeviceManager.GetPlatformDeviceManager("ios").BuildSelectedDeviceName);

			Common.WriteToBuildFile(env, "iOS Package", _complete, true);
		}

		/// <summary>
		/// Saves and starts the build right away with "no_path", since no file dialog is shown on
		/// this path and m_buildPath stays empty.
		/// </summary>
		internal void PackageIOS(string runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental((bool _success) =>
			{
				// If save cancelled, silently abort
				if (!_success)
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
					return;
				}

				_pf(runtime, "Package", "no_path", ProcessComplete);

			});
		}
		
		/// <summary>
		/// Linux build step. compile_output_file_name ends in ".zip" here, where most platforms use
		/// ".win".
		/// </summary>
		internal void DoLinuxPackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			if ( Common.GetPlatformOptions<GMLinuxOptions >() == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}
	
			Common.WriteMacros();
			Common.WriteTargetOptions(runtime, "");
			Preferences.WriteSteamPreferences();
			Preferences.WriteLinuxPreferences();
	
			Dictionary<string, string> env = Common.CreateDefaultEnvironment( runtime );
			env["verbose"] = Common.Verbose;
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".zip" ) );
			env["targetFile"] = Common.ToLiteral( path );
			env["package_launch"] = (Package.Params.Length == 1 && Package.Params[0] is string && Package.Params[0].ToString() == "PackageAndLaunch").ToString();
			m_buildPath = path;
			Common.WriteToBuildFile( env, "Linux Package", _complete, true );
		}
		
		/// <summary>
		/// Offers AppImage or zip, defaulting to the project name plus ".AppImage"; either choice
		/// is sent as build type "Package".
		/// </summary>
		internal void PackageLinux( string runtime, PackagingFunction _pf )
		{
			IDE.SaveProjectIncremental((bool _success) =>
			{ 
				// If save cancelled, silently abort
				if ( !_success )
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
					return;
				}

				const string packageType = ".AppImage";
				
				ISaveFileDialog dialog = FileSystem.SaveFileDialog();

				dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_AppImage"), "*" + packageType));
				dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_CompressedApp"), "*.zip"));
				dialog.FileName = Common.ProjectName + packageType;

				dialog.ShowDialog((_a, _b) =>
				{
					string filename = (string)_a;
					_pf( runtime, "Package", filename, ProcessComplete); 

				}, (_a, _c, _b) =>
				{
					Log.WriteLine(eLog.Developer, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				});
				});
		}
		
		/// <summary>
		/// Mac build step. The build title includes build_type, e.g. "PackageDMG" gives "Mac
		/// PackageDMG".
		/// </summary>
		internal void DoMacPackageBuild( string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			if ( Common.GetPlatformOptions<GMMacOptions>() == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
				return;
			}
	
			Common.WriteMacros();
			Common.WriteTargetOptions(runtime, "");
			Preferences.WriteMacPreferences();
			Preferences.WriteSteamPreferences();
			
			Dictionary<string, string> env = Common.CreateDefaultEnvironment( runtime );
			env["verbose"] = Common.Verbose;
			env["targetFile"] = Common.ToLiteral( path );
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			env["package_launch"] = (Package.Params.Length == 1 && Package.Params[0] is string && Package.Params[0].ToString() == "PackageAndLaunch").ToString();
			m_buildPath = path;
			Common.WriteToBuildFile( env, string.Format("Mac {0}", build_type), _complete, true);
		}

		/// <summary>
		/// Saves the project, then picks DMG or zip from the App Store option, the stored
		/// preference, or a dialog, in that order of precedence.
		/// </summary>
		internal void PackageMac(string runtime, PackagingFunction pf)
		{
			IDE.SaveProjectIncremental(( bool _success ) =>
				{
					// If save cancelled, silently abort
					if ( !_success )
					{
						Common.BuildActive = eBuildType.Nothing;
						PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
						return;
					}

					// Read after the save so the latest option values are used.
					GMMacOptions options = Common.GetPlatformOptions<GMMacOptions>();

					if (options.option_mac_build_app_store)
					{
						//There's no need to ask or show a choice - there's only a macOS app package choice for App Store
						SavePackage(runtime, pf, Preferences.MacPackageChoice.MacPackage_Zip);
						return;
					}

					// Used only when the App Store option is off.
					Preferences.MacPackageChoice packaging_choice = Preferences.mac_preferences.default_packaging_choice;

					if ( packaging_choice == Preferences.MacPackageChoice.MacPackage_Show)
					{
						// Yes means DMG and No means zip; any other result cancels and deactivates
						// the module.
						ConfirmDialog.ShowDialog("MacPackageType", (ConfirmDialog.eResult result) =>
						{
							switch (result)
							{
								case ConfirmDialog.eResult.Yes:
									SavePackage(runtime, pf, Preferences.MacPackageChoice.MacPackage_Dmg);
									break;
								case ConfirmDialog.eResult.No:
									SavePackage(runtime, pf, Preferences.MacPackageChoice.MacPackage_Zip);
									break;
								default:
									Common.BuildActive = eBuildType.Nothing;
									PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
									break;
							}
						}, null, null, "machine.Platform Settings.macOS.choice");
					}
					else
					{
						SavePackage(runtime, pf, packaging_choice);
					}
					
				});
			}
		
			/// <summary>
			/// Maps the Mac choice to its dialog settings. Any other value, such as Show, falls
			/// through the switch and nothing is opened.
			/// </summary>
			private void SavePackage(string runtime, PackagingFunction pf, Preferences.MacPackageChoice packagingChoice)
			{
				switch (packagingChoice)
				{
					case Preferences.MacPackageChoice.MacPackage_Dmg:
						SavePackageDmg(runtime, pf);
						break;
					case Preferences.MacPackageChoice.MacPackage_Zip:
						SavePackageZip(runtime, pf);
						break;
				}
			}

		/// <summary>
		/// DMG settings: default name ProjectName.dmg, filter "*.dmg", build type "PackageDMG".
		/// </summary>
		private void SavePackageDmg(string runtime, PackagingFunction pf)
		{
			const string dotDmg = ".dmg";
			const string packageDmg = "*" + dotDmg;
			const string fileFilters_MacDmgApp = "FileFilters_MacDmgApp";
			const string packageTypeDmg = "PackageDMG";

			PackageMac(runtime, pf, packageTypeDmg, dotDmg, packageDmg, fileFilters_MacDmgApp);
		}
		/// <summary>
		/// Zip settings: the default name is ProjectName.zip, but the filter is "*.app.zip" and the
		/// build type is "PackageZip".
		/// </summary>
		private void SavePackageZip(string runtime, PackagingFunction pf)
		{
			const string dotZip = ".zip";
			const string packageApp = "*.app" + dotZip;
			const string fileFilters_MacCompressedApp = "FileFilters_MacCompressedApp";
			const string packageTypeZip = "PackageZip";

			PackageMac(runtime, pf, packageTypeZip, dotZip, packageApp, fileFilters_MacCompressedApp);
		}

		/// <summary>
		/// Shared Mac save dialog: one localised filter, a default name from the project name plus
		/// extension, and packageType passed through as the build type.
		/// </summary>
		private void PackageMac(string runtime, PackagingFunction pf, string packageType, string fileNameExtension, string filterExtension, string localisationId)
		{
			ISaveFileDialog dialog = FileSystem.SaveFileDialog();

			dialog.Filters.Add(new Tuple<string, string>(Language.GetString(localisationId), filterExtension));
			dialog.FileName = Common.ProjectName + fileNameExtension;

			dialog.ShowDialog((result, userData) =>
				{
					pf(runtime, packageType, (string)result, ProcessComplete);

				}, (result, message, userData) =>
				{
					Log.WriteLine(eLog.Developer, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				});
		}

			/// <summary>
			/// Platform build step called once a path is known: runtime, build type such as
			/// "Package" or "PackageZip", output path, and the callback to run when the build
			/// process exits.
			/// </summary>
			public delegate void PackagingFunction(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion on_complete);

		public Window Window
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Created fresh in each DoPackage. It is cancelled by the window-close handler and polled
		/// by the sync and compile wait loops in DoGameCompileAndUpload.
		/// </summary>
		public CancellationTokenSource CancelToken
		{
			get;
			private set;
		}
		/// <summary>
		/// The View button opens this in the browser only when it is non-empty.
		/// </summary>
		public string EditUrl { get; set; } = string.Empty;

		/// <summary>
		/// Localises the format, appends it with a newline to m_outputText, writes it to the
		/// console, then schedules one text-box refresh and log write on the next
		/// WindowManager.OnProcess.
		/// </summary>
		public void Output(string _format, params object[] _parameters)
		{
			if (TextBox != null)
			{
				string localisedFormat = Language.GetLocalisedFormat(_format);
				m_outputText.AppendFormat(localisedFormat, _parameters);
				m_outputText.AppendLine();

				// With no parameters the localised text goes to the console as is instead of
				// through string.Format.
				StudioConsole.WriteLine(_parameters.Length == 0 ? localisedFormat : string.Format(localisedFormat, _parameters));

				// The refresh copies the whole buffer, so several Output calls before one process
				// tick all show up together.
				WindowManager.OnProcess.DoOnce((TimeSpan _delta) =>
				{
					TextBox.Text = m_outputText.ToString();

					Log.WriteLine(eLog.Developer, localisedFormat, _parameters);
				});
			}
		}

		/// <summary>
		/// TormeVia entry. It saves the project, settles the package choice from the stored
		/// preference and the allowed kinds, and then asks the user or goes straight to DoPackage.
		/// </summary>
		internal void PackageTormeVia(string _runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental( _result =>
			{
				if( _result == false )
				{
					return;
				}

				Preferences.TormeViaPackageChoice packaging_choice = Preferences.tormevia_preferences.default_packaging_choice;

				// Wallpaper and gamestrip packages are offered only on Windows and only when their
				// feature flags are on.
				bool allowWallpaper = global::Core.CoreOS.System.Platform.OSType == eOSType.Windows && IDE.IsFeatureEnabled("gx_mod_wallpaper");
				bool allowGamestrip = global::Core.CoreOS.System.Platform.OSType == eOSType.Windows && IDE.IsFeatureEnabled("gx_mod_gamestrip");

				// A stored choice for a kind that is no longer allowed is reset to Show, both for
				// this run and in the saved preference.
				if ( ( packaging_choice == Preferences.TormeViaPackageChoice.TormeViaPackage_Gamestrip && !allowGamestrip )
				   || ( packaging_choice == Preferences.TormeViaPackageChoice.TormeViaPackage_Wallpaper &&!allowWallpaper ) )
				{
					packaging_choice = Preferences.TormeViaPackageChoice.TormeViaPackage_Show;
					PreferencesManager.Set<Preferences.TormeViaPackageChoice>("machine.Platform Settings.tormevia.default_packaging_choice", Preferences.TormeViaPackageChoice.TormeViaPackage_Show);
				}

				// With neither mod kind allowed, only a game package remains, so the dialog is
				// skipped even when the preference says Show.
				if (!allowWallpaper && !allowGamestrip)
				{
					packaging_choice = Preferences.TormeViaPackageChoice.TormeViaPackage_Game;
				}

				if ( packaging_choice == Preferences.TormeViaPackageChoice.TormeViaPackage_Show )
				{

					ConfirmDialog.ConfirmDialogResult resultCallback = delegate ( ConfirmDialog.eResult _result )
					{
						// The dialog result is cast straight to the package choice. This depends
						// on the eResult values matching the TormeViaPackageChoice values, and any
						// other result cancels packaging.
						Preferences.TormeViaPackageChoice packaging_choice = (Preferences.TormeViaPackageChoice)_result;
						if (packaging_choice == Preferences.TormeViaPackageChoice.TormeViaPackage_Game ||
							packaging_choice == Preferences.TormeViaPackageChoice.TormeViaPackage_Wallpaper ||
						    packaging_choice == Preferences.TormeViaPackageChoice.TormeViaPackage_Gamestrip)
						{
							// Only the three package kinds continue; anything else, including a
							// closed dialog, resets BuildActive and deactivates the module.
							DoPackage(_runtime, packaging_choice, _pf);
						}
						else
						{
							Common.BuildActive = eBuildType.Nothing;
							PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
						}
					};

					// The dialog stores the user's pick under the same default_packaging_choice
					// preference read above.
					var confirmDialog = ConfirmDialog.ShowDialog("TormeViaPackageType", resultCallback, null, null, "machine.Platform Settings.tormevia.default_packaging_choice");

					if ( confirmDialog != null )
					{
						// The No button stands for wallpaper and User1 for gamestrip. Each is
						// destroyed when its kind is not allowed, and the dialog then uses the
						// smaller style.
						Button noButton = confirmDialog.Button_No;
						Button gamestripButton = confirmDialog.Button_User1;

						if (!allowGamestrip || !allowWallpaper)
						{
							if (!allowGamestrip && gamestripButton != null)
								gamestripButton.Destroy();
							if (!allowWallpaper && noButton != null)
								noButton.Destroy();
							confirmDialog.StyleName = "confirm_dialog";
						}
						else
						{
							confirmDialog.StyleName = "confirm_dialog_large";
						}
					}
				}
				else
				{
					DoPackage(_runtime, packaging_choice, _pf);
				}
			});
		}
		
		/// <summary>
		/// True only for a game package; ModPackage is its exact inverse, so wallpaper and
		/// gamestrip both count as mod packages.
		/// </summary>
		private bool GamePackage => m_packageType == Preferences.TormeViaPackageChoice.TormeViaPackage_Game;

		private bool ModPackage => !GamePackage;

		private IRequestHandlerStrategy requestHandler = new ProjectGuidTakenRequestHandler();
		
		/// <summary>
		/// Opens the TormeVia upload window and wires its buttons. If an access token is already
		/// present, it starts reauthorise-compile-upload at once; otherwise it waits for a Login
		/// click.
		/// </summary>
		private void DoPackage(string _runtime, Preferences.TormeViaPackageChoice _packageType, PackagingFunction _pf)
		{
			// Stored first because GamePackage, read just below for the View label, depends on it.
			m_packageType = _packageType;
			// Runs before loggedIn is computed, so tokens taken from the IDE user count as already
			// logged in.
			OperaAuthorization.TryTakeTokensFromIDECurrentUser();

			// A new buffer per upload window keeps text from an earlier upload out of this one.
			m_outputText = new StringBuilder();

			var layout = Package.WindowManager.CreateLayout("TormeViaPackageUpload");
			Window = layout[0] as Window;
			ButtonLogin = Window.FindGadget<Button>("login_button");
			ButtonView = Window.FindGadget<Button>("view_on_web_button");
			if (ButtonView != null)
			{
				ButtonView.LocalisedLabel = GamePackage ? "tormevia_view_on_web" : "tormevia_view_on_web_mod";
			}

			TextBox = Window.FindGadget<MultiLineTextBox>("output");

			m_progressBar = Window.FindGadget<ProgressBar>("progress_bar");
			// TextBox is dereferenced without a null check, so the layout must contain a gadget
			// named "output".
			TextBox.ReadOnly = true;
			
			m_operaAuthorization.GetNonce();

			m_runtime = _runtime;
	
			// A fresh token per window, so an earlier cancellation does not stop this upload.
			CancelToken = new CancellationTokenSource();
	
			// On close, TextBox is nulled so later Output calls do nothing, and a running task is
			// cancelled with the mediator told. BuildActive is reset only from PrePackage; once
			// compilation has set Package, DoGameCompileAndUploadWithStateReset resets it when it
			// returns.
			Window.OnCloseBegin.DoEveryTime(delegate ()
				{
					TextBox = null;

					if ( CurrentTask != null )
					{
						if ( !CurrentTask.IsCompleted )
						{
							CancelToken.Cancel();
							m_GXSettingsMediator?.UploadCancelled();
						}
					}
					
					if ( eBuildType.PrePackage == Common.BuildActive )
						Common.BuildActive = eBuildType.Nothing;
				});
			
			ButtonLogin.OnButtonClick.DoEveryTime(delegate ()
			{
				// Disabled at once so repeated clicks do not start several token requests.
				ButtonLogin.RequestDisabled = true;
		
				Output("tormevia_out_start_login");
			
				CurrentTask = OAUTH2_GetToken_ASync();
			});
		
			ButtonView.OnButtonClick.DoEveryTime(delegate ()
			{
				if ( !string.IsNullOrEmpty( EditUrl ) )
					IDE.OpenTormeViaBrowser( EditUrl );
			});

			bool loggedIn = !string.IsNullOrEmpty(OperaAuthorization.OAUTH2_access_token);

			// View stays disabled until an upload succeeds, when DoGameCompileAndUpload re-enables
			// it.
			ButtonView.RequestDisabled = true;
			// Login is disabled when a token already exists, because the upload starts
			// automatically in that case.
			ButtonLogin.RequestDisabled = loggedIn;

			if (loggedIn)
			{
				CurrentTask = OAUTH2_Reauthorise_CompileAndUpload();
			}

			Package.WindowManager.AddWindow(Window, false);
			Package.WindowManager.SetFocus(Window, true);

			// With the "custom_env" feature on, the environment chosen at start-up is reported in
			// the output.
			if (IDE.IsFeatureEnabled("custom_env"))
			{
				Output("opera_env_current_env", TormeViaEnvironmentsManager.EnvironmentOnStart);
			}
		}

		/// <summary>
		/// Blocking upload body: settings sync, then the project ID check (games only), then
		/// compile, size check, upload and temp-file cleanup. It waits for compile work it queues
		/// on WindowManager.OnPreProcess, so that work must run while this method loops. It returns
		/// true only when the upload succeeds.
		/// </summary>
		private bool DoGameCompileAndUpload()
		{
			bool success = false;
	
			// Without an access token, or once cancelled, nothing runs and the result is false.
			if ( !string.IsNullOrEmpty( OperaAuthorization.OAUTH2_access_token ) && !CancelToken.IsCancellationRequested && !CancelToken.IsCancellationRequested )
			{
				var TormeViaOptions = Common.GetPlatformOptions<GMTormeViaOptions>();

				var adapter = TormeViaOptions.adapter<GMTormeViaOptionsAdapter>();
				TormeViaSettingsMediator tormeViaSettingsMediator;
				// Game and mod packages use separate mediators seeded from separate option sets in
				// the adapter.
				if (GamePackage)
				{
					tormeViaSettingsMediator = TormeViaSettingsMediator.Game;
					tormeViaSettingsMediator.SetInitialState(adapter.GameOptions);
				}
				else
				{
					tormeViaSettingsMediator = TormeViaSettingsMediator.Mod;
					tormeViaSettingsMediator.SetInitialState(adapter.ModOptions);
				}
				m_GXSettingsMediator = tormeViaSettingsMediator;

				Output("tormevia_synchronized");
				// Cleared before the sync so a failure from an earlier run is not counted;
				// OnSynchronizationFailed may set them again during the sync.
				synchronizationFailed = synchronizationCancelled = false;
				tormeViaSettingsMediator.SynchronizeWithGxc(true);

				// Polls about once per millisecond until the mediator reports the sync is off,
				// returning false as soon as cancellation is requested.
				while (tormeViaSettingsMediator.SettingsSyncIsOn)
				{
					Thread.Sleep(1);

					if (CancelToken.IsCancellationRequested)
					{
						return false;
					}
				}

				// A cancelled sync closes the window quietly on the next post-input event, while
				// any other failure only writes a message; both end the upload.
				if (synchronizationFailed)
				{
					if (synchronizationCancelled)
					{
						WindowManager.OnPostInput.DoOnce(delegate()
						{
							Window?.Close(eWindowCloseReason.Cancel);
						});
					}
					else
					{
						Output("tormevia_out_sync_failed");
					}

					return false;
				}
				// Game packages alone must pass the unique project ID check, and a failure closes
				// the window.
				if (GamePackage && !m_GXSettingsMediator.ValidateUniqueProjectIdAndWait())
				{
					WindowManager.OnPostInput.DoOnce(delegate()
					{
						Window?.Close(eWindowCloseReason.Cancel);
					});
					return false;
				}
				
				Output("tormevia_out_compiling");

				// Signalled by the compile completion callback once the size check is done,
				// letting the wait loop below go on.
				WaitHandle handle = new AutoResetEvent(false);

				// The random suffix makes a unique temporary name, e.g. "MyGame-184467.zip" in the
				// runtime's destination folder, so one run's zip is not mixed up with another's.
				var filename = RalvoVel.Combine( Common.DestFolder( m_runtime ), $"{Common.ProjectName}-{m_random.Next()}.zip" );

				// Stays false unless the compiled file exists and the analyzer allows it, so a
				// failed compile or a cancel before completion ends the method with false.
				bool sizeIsCorrect = false;

				Log.WriteLine(eLog.Developer, "Adding Compilation to Main Thread");

					// Compile setup runs as one OnPreProcess callback, so BuildActive becomes
					// Package and the option files are written from that callback instead of from
					// this waiting method.
					SolbeTec.GUI.WindowManager.OnPreProcess.DoOnce((TimeSpan _delta) =>
				{
						Log.WriteLine(eLog.Developer, "Starting Compilation to Main Thread");

					Log.WriteLine(eLog.Developer, "Compilation: Setting BuildActive");

					Common.BuildActive = eBuildType.Package;

						Log.WriteLine(eLog.Developer, "Compilation: WriteMacros");

					Common.WriteMacros();

						Log.WriteLine(eLog.Developer, "Compilation: WriteTormeViaPreferences");

					Preferences.WriteTormeViaPreferences();

						Log.WriteLine(eLog.Developer, "Compilation: WriteTargetOptions");

					Common.WriteTargetOptions( m_runtime, "" );

						Log.WriteLine(eLog.Developer, "Compilation: WriteSteamPreferences");

					Preferences.WriteSteamPreferences();

					Dictionary<string, string> env = Common.CreateDefaultEnvironment( m_runtime );
					env["verbose"] = Common.Verbose;
					env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( m_runtime ), Common.ProjectName + ".win" ) );
					env["targetFile"] = Common.ToLiteral( filename );
					// Game and mod packages each take the next version from their own option.
					env["tormevia_package_version"] = GamePackage ? TormeViaOptions.option_tormevia_next_version : TormeViaOptions.option_tormevia_mod_next_version;
					if (!GamePackage)
					{
						// Only mod packages, meaning wallpaper or gamestrip, get these two extra
						// flags.
						env["IsLiveWallpaper"] = "True";
						env["OutputAllShaders"] = "True";
					}
					Log.WriteLine(eLog.Developer, "Compilation: WriteToBuildFile");

					// The handler is async and signals the handle only after the size check has
					// been awaited, so the wait loop never reads sizeIsCorrect before it is set.
					Common.WriteToBuildFile( env, "TormeVia Package", async _exitcode =>
					{
						SendExitCodeToConsole(_exitcode);
						OutputCompilationResult(_exitcode);
						Log.WriteLine(eLog.Developer, "Compilation: finished - {0}", _exitcode);

						// Don't attempt to upload an empty or tiny file
						if (FileIO.CheckFileExists(filename))
						{
							sizeIsCorrect = await sizeAnalyzer.UploadingIsAllowedFor(filename, GamePackage); 
						}

						((AutoResetEvent)handle).Set();
					}, false );
				});
			
				Log.WriteLine(eLog.Developer, "Starting Wait for compilation loop");

				// Wakes every 500 ms or when signalled, and leaves on the signal or on
				// cancellation.
				while( !handle.WaitOne( 500 ) )
				{ 
					Thread.Sleep(1);
					
					if (CancelToken.IsCancellationRequested)
					{
						break;
					}
				}

				Log.WriteLine(eLog.Developer, "Finished Wait for compilation loop");

				if ( sizeIsCorrect == false)
				{
					return false;
				}

				if ( !CancelToken.IsCancellationRequested )
				{
					// The upload server URL comes from expanding the "${gxc_server}" macro.
					success = GXC_UploadGame(MacroExpansion.Expand("${gxc_server}"), filename, m_packageType ); 
												
					if ( success )
					{
						// Re-enabled through a post-input callback, since the View button is a
						// window gadget.
						WindowManager.OnPostInput.DoOnce(delegate()
						{
							ButtonView.RequestDisabled = false;
						});
					}
				}

				// The temporary zip is deleted whether or not the upload worked.
				if ( FileIO.CheckFileExists( filename ) )
				{
					FileIO.DeleteFile( filename );
				}
			}


			return success;
		}

		/// <summary>
		/// Handler for both mediators. The flag pair is read only after the sync loop, and it tells
		/// a user cancel apart from a real failure.
		/// </summary>
		private void OnSynchronizationFailed(bool _cancelled)
		{
			synchronizationFailed = true;
			synchronizationCancelled = _cancelled;
		}

		/// <summary>
		/// Only a non-zero exit code writes a message; success is reported by
		/// SendExitCodeToConsole.
		/// </summary>
		private void OutputCompilationResult(int _exitcode)
		{
			if (_exitcode != 0)
			{
				Output("tormevia_out_compilationbeforeupload_failed");
			}
		}
		
		/// <summary>
		/// Login path: the authorisation object gets a token and then runs the upload with state
		/// reset.
		/// </summary>
		private async Task<bool> OAUTH2_GetToken_ASync()
		{
			return await m_operaAuthorization.OAUTH2_GetToken_ASync_Act(DoGameCompileAndUploadWithStateReset);
		}
		
		/// <summary>
		/// Already-logged-in path: the same upload runs after reauthorisation.
		/// </summary>
		private async Task<bool> OAUTH2_Reauthorise_CompileAndUpload()
		{
			return await m_operaAuthorization.OAUTH2_Reauthorise_Act(DoGameCompileAndUploadWithStateReset);
		}

		/// <summary>
		/// BuildActive is reset once the upload returns, whatever its result, because the compile
		/// step set it to Package.
		/// </summary>
		private bool DoGameCompileAndUploadWithStateReset()
		{
			var result = DoGameCompileAndUpload();
			Common.BuildActive = eBuildType.Nothing;
			return result;
		}

		private bool GXC_UploadGame( string serverURL, string filename, Preferences.TormeViaPackageChoice _packageType )
		{
			UploadGameStrategy UploadGameStrategy = new UploadGameStrategy(serverURL, filename, this);
			return UploadGame(UploadGameStrategy, _packageType);
		}

		/// <summary>
		/// Tries an upload with stream content that drives the progress bar. If that fails and the
		/// stream reading status is not Ok, it retries once with byte-array content; any other
		/// failure returns false without a retry.
		/// </summary>
		private bool UploadGame(IUploadGameStrategy uploadGameStrategy, Preferences.TormeViaPackageChoice _packageType)
		{
			var streamUploadFactory = new ProgressableStreamContentFactory(m_progressBar);
			var	bytesUploadFactory = new ByteArrayContentFactory();
				
			uploadGameStrategy.ContentFactory = streamUploadFactory;
					
			bool success = uploadGameStrategy.Upload(_packageType);

			if (success)
			{
				return true;
			}
							
			if (uploadGameStrategy.ContentStreamReadingStatus != ContentStreamReadingStatus.Ok)
			{
				IndicateFallbackUploadingStart();

				uploadGameStrategy.ContentFactory = bytesUploadFactory;
				
				bool fallbackResult = uploadGameStrategy.Upload(_packageType);

				IndicateFallbackUploadingEnd();

				return fallbackResult;
			}

			return success;
		}

		private void IndicateFallbackUploadingStart()
		{
			// The window bar is reset to zero for the retry, and the IDE-wide bar named
			// "FallbackUploading" is started after the next layout.
			m_progressBar.ProgressValue = 0;
			Output("Failed to upload. Trying again...");

			IDE.WindowManager.ScheduleSingleCallOnPostLayout(delegate
			{
				IDE.WindowManager.UpdateProgressBar( "FallbackUploading", 0, false, new string[] { "" });
			});
		}

		private void IndicateFallbackUploadingEnd()
		{
			// Fills the window bar and completes the IDE-wide "FallbackUploading" bar, whether or
			// not the retry succeeded.
			m_progressBar.ProgressValue = 1;
			IDE.WindowManager.ScheduleSingleCallOnPostLayout(delegate
			{
				IDE.WindowManager.CompleteProgressBar( "FallbackUploading" );
			});
		}

		/// <summary>
		/// Called when the process given to Utils.CmdProcess completes.
		/// </summary>
		/// <remarks>Public for testing.</remarks>
		/// <param name="_exitcode">The exit code of the process from the 0 'combined' variation</param>
		public void ProcessComplete(int _exitcode)
		{
			// Browses to the package only on exit code 0 with a recorded path, so iOS and tvOS,
			// which pass "no_path" and never set it, skip browsing.
			if (_exitcode == 0 && !string.IsNullOrEmpty(m_buildPath))
			{
				m_browseFileStrategy.Browse(m_buildPath);	
			}
			// The path is cleared, the module deactivated and BuildActive reset on every exit
			// code, so a failed build also frees the next packaging request.
			m_buildPath = "";
			PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);

			Common.BuildActive = eBuildType.Nothing;
			SendExitCodeToConsole(_exitcode);
		}

		/// <summary>
		/// Public for testing.
		/// </summary>
		public const string PACKAGE_FAILED = "FAILED: Package Program Complete";
		public const string PACKAGE_FAILED_MORE_INFO = "For the details of why this build failed, please review the whole log above and also see your Compile Errors window.";
		public const string PACKAGE_COMPLETE = "SUCCESS: Package Program Complete";
		/// <summary>
		/// Exit code 0 writes the success line; any other code writes the failure line and the
		/// pointer to the full log, all to every output stream.
		/// </summary>
		private static void SendExitCodeToConsole(int _exitcode)
		{
			if (_exitcode == 0)
			{
				StudioConsole.WriteLine(eOutputStream.all, PACKAGE_COMPLETE);	
			}
			else
			{
				StudioConsole.WriteLine(eOutputStream.all, PACKAGE_FAILED);
				StudioConsole.WriteLine(eOutputStream.all, PACKAGE_FAILED_MORE_INFO);
			}
		}

		// This function adds an object to a punch-in entries list.
		public static void AddObjectToEntries( List< string > _entries, string _key, object _object )
		{
			// Exactly one branch runs: an ArrayList is expanded, a string-keyed dictionary is
			// flattened, and anything else is added as a key and its ToString.
			ArrayList list_object = _object as ArrayList;
			Dictionary< string, object > dict_object = _object as Dictionary< string, object >;

			// If the object is a list, then add it recursively.
			if ( list_object != null )
			{
				// Add the count to the entries.
				_entries.Add( string.Format( "{0}.Count", _key ) );
				// Entries go in key/value pairs, so the list count is written as its own pair
				// before the items.
				_entries.Add( list_object.Count.ToString() );

				int i = 0;
				foreach( object value in list_object )
				{
					// Item keys get the index appended, e.g. key "tags" with ["a","b"] gives
					// "tags.Count","2","tags.0","a","tags.1","b".
					AddObjectToEntries( _entries, string.Format( "{0}.{1}", _key, i ), value );
					i++;
				}
			}

			// If the object is a dictionary, then add it recursively.
			else if ( dict_object != null )
				AddDictionaryToEntries( _entries, dict_object, _key );

			// Otherwise, add the key/value string.
			else
			{
				_entries.Add( _key );
				// Any other value is written with its ToString.
				_entries.Add( _object.ToString() );
			}
		}

		// This function adds a dictionary to a punch-in entries list.
		public static void AddDictionaryToEntries( List< string > _entries, Dictionary< string, object > _json, string _keyPrefix = "" )
		{
			// Flattens into alternating key/value strings; nested keys are joined with dots, so
			// prefix "opts" and key "size" give "opts.size".
			foreach( KeyValuePair< string, object > keyValuePair in _json )
			{
				// Don't include these fields.
				switch ( keyValuePair.Key )
				{
					// These four keys are left out at every nesting level, since nested
					// dictionaries come back through here.
					case "id":
					case "modelName":
					case "mvc":
					case "name":
						continue;
				}

				// Determine the key name.
				string key = string.IsNullOrEmpty( _keyPrefix ) ? keyValuePair.Key : string.Format( "{0}.{1}", _keyPrefix, keyValuePair.Key );

				// Add the object to the entries.
				if ( keyValuePair.Value != null )
					AddObjectToEntries( _entries, key, keyValuePair.Value );
			}
		}

		// This function punches out an event when a build is created.
		public static void SendBuildEvent()
		{
			// Prepare the list of statistics.
			List< string > statistics = new List<string>();

			// Add the platform.
			string platform = TargetManager.Platform;
			// On "Test" the real platform from TestPlatform_Actual is reported and used to look up
			// device settings below.
			if ( platform == "Test" )
				platform = TargetManager.TestPlatform_Actual;
			statistics.Add( "platform" );
			statistics.Add( platform );

			// Add the runtime.
			statistics.Add( "runtime" );
			statistics.Add( TargetManager.Runtime );

			// Add the device.
			statistics.Add( "device" );
			statistics.Add( TargetManager.Device );

			// The language and culture entries come from the installed UI culture, and the country
			// entry from the current region.
			System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.InstalledUICulture;
			// Add the language.
			statistics.Add( "language" );
			statistics.Add( cultureInfo.TwoLetterISOLanguageName );

			// Add the project name.
			statistics.Add( "projectName" );
			statistics.Add( MacroExpansion.Expand( "${project_name}" ) );

			// Add the region.
			System.Globalization.RegionInfo regionInfo = System.Globalization.RegionInfo.CurrentRegion;
			statistics.Add( "country" );
			statistics.Add( regionInfo.TwoLetterISORegionName );

			statistics.Add("culture");
			statistics.Add(cultureInfo.ToString());

			// Add the options.
			string optionsJsonString = Newtonsoft.Json.JsonConvert.SerializeObject( Common.GetMainOptions() );
			Dictionary< string, object > optionsDict = Core.Utils.FileAPI.JsonHelper.DeserializeObject( optionsJsonString );
			AddDictionaryToEntries( statistics, optionsDict );

			// Add the platform settings.
			Dictionary< string, object > platformSettingsDict = DeviceManager.GetPlatformDeviceManager( platform ).Save();
			Dictionary< string, object > platformDict = new Dictionary<string, object>();
			// Settings for the current device are preferred; otherwise the first device entry is
			// used, except on HTML5, which then contributes nothing.
			if ( platformSettingsDict.ContainsKey( TargetManager.Device ) )
				platformDict = platformSettingsDict[ TargetManager.Device ] as Dictionary< string, object >;
			else if ( platformSettingsDict.Count > 0 && platform != "HTML5" )
				platformDict = platformSettingsDict.First().Value as Dictionary< string, object >;

			AddDictionaryToEntries( statistics, platformDict );

			// TormeVia builds add both the game name and the mod game name from the platform
			// options.
			if (platform == "tormevia")
			{
				GMTormeViaOptions options = Common.GetPlatformOptions<GMTormeViaOptions>();

				const string gameName = "gameName";
				const string modName = "modName";

				statistics.Add(gameName);
				statistics.Add(options.option_tormevia_game_name);

				statistics.Add(modName);
				statistics.Add(options.option_tormevia_mod_game_name);
			}
			
			// Punch out an event.
			IDE.Analytics_Send("create_executable", statistics.ToArray());
			// Adds the platform to the "Module Create" profile property as a one-item JSON array
			// string.
			IDE.Analytics.ProfileUnion("Module Create", string.Format("[ \"{0}\" ]", platform));
		}

		public ModulePackage Package
		{
			get;
			private set;
		}

		/// <summary>
		/// Module entry point. Its checks run in order, and the first that fails stops the request.
		/// If all pass, it sets PrePackage and dispatches to the selected platform.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			// An active PrePackage or Package means another packaging request is in progress, so
			// this one deactivates at once.
			if ( eBuildType.PrePackage == Common.BuildActive || eBuildType.Package == Common.BuildActive )
			{
				PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
				return;
			}

			Package = _ide;
	
			// Any other active build, such as Run, either gets stopped automatically when the
			// preference says so and packaging continues, or stops this request.
			if ( Common.BuildActive != eBuildType.Nothing )
			{
				if (PreferencesManager.Get("cloud.General Settings.Compiling.AutoStopBeforePackage", false))
				{
					Command.execute("stop_program");
				}
				else
				{
					if (eBuildType.Run == Common.BuildActive)
					{
						// Only a Run build gets the dialog; StopBeforeBuild stops the program and
						// calls Initialise again when the user confirms.
						ConfirmDialog.ShowDialog("OKCancelDialog", result =>
						{
							StopBeforeBuild(result, _ide);
						}, "Error_CannotPackage_Message", "Dialog_Confirm", "cloud.General Settings.Compiling.AutoStopBeforePackage", true, -1, null, false, typeof(bool));
					}

					// Allow the build to execute once a run has been stopped, otherwise return
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
					return;
				}
			}
	
			if ( ProjectInfo.Current == null )
			{
				StudioConsole.WriteLine(eOutputStream.Output, "FAILED : Package Program Complete");
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				return;
			}

			if ( !Common.CheckProject() )
			{
				StudioConsole.WriteLine(eOutputStream.Output, "FAILED : Package Program Complete");
				return;
			}

			string runtime = TargetManager.Runtime;

			// User should be warned if they try to build without a licence
			if ( !Common.CheckSpineLicence( "try_package_program", _ide.Params ) || !Common.CheckPlatformSettings( runtime, true ) )
			{
				StudioConsole.WriteLine(eOutputStream.Output, "FAILED : Package Program Complete");
				return;
			}

			// The active gadget is saved and restored around the output panel commands, so focus
			// stays where the user left it.
			GUIBase save_focus = Package.WindowManager.ActiveGadget;

			Command.execute( "open_output_panel" );
	
			if ( PreferencesManager.Get("cloud.General Settings.Compiling.ClearBeforeCompile", false)  )
			{
				Command.execute( "clear_output_panel" );
			}

			Package.WindowManager.SetFocus( save_focus, true );

			m_buildPath = "";

			// Need to generate fonts for parsing
			Common.EnsureFontsGenerated();

			// ps5 and xboxseriesxs are checked under the identifiers "jasper" and "milo" rather
			// than their platform names.
			bool can_create_package = IDE.CurrentUser.CanCreatePackage( TargetManager.Platform );

			if ( TargetManager.Platform == "ps5" )
				can_create_package = IDE.CurrentUser.CanCreatePackage( "jasper" );

			if ( TargetManager.Platform == "xboxseriesxs" )
				can_create_package = IDE.CurrentUser.CanCreatePackage( "milo" );

			if ( !can_create_package )
			{
				// Without permission, an error dialog is shown and its result callback resets
				// BuildActive.
				ConfirmDialog.ShowDialog("ErrorDialog", result =>
				{
					Common.BuildActive = eBuildType.Nothing;
				}, "build_no_packaging_on_platform", "build_no_packaging_on_platform_title");
				return;
			}
			m_browseFileStrategy = BrowseStrategySelector.GetStrategy();

			// PrePackage is set before dispatch; each platform lambda moves it to Package only
			// once a path has been chosen and the build is about to run.
			Common.BuildActive = eBuildType.PrePackage;
	
			if ( TargetManager.Platform == "Windows" )
			{
				// Every branch follows the same pattern: the Package method gathers the path, and
				// the lambda marks the build active and runs the Do method.
				PackageWindows( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
					
					DoWindowsPackageBuild( _a, _b, _c, _d );
				});
			}
			else if ( TargetManager.Platform == "HTML5" )
			{
				PackageHTML5( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoHTML5PackageBuild( _a, _b, _c, _d );
				});
			}
			else if ( TargetManager.Platform == "Mac" )
			{
				PackageMac( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoMacPackageBuild( _a, _b, _c, _d );
				});
			}
			else if ( TargetManager.Platform == "ios" )
			{
				PackageIOS( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoIOSPackageBuild( _a, _b, _c, _d );
				});
			}
			else if ( TargetManager.Platform == "tvos" )
			{
				PackageTVOS( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoTVOSPackageBuild( _a, _b, _c, _d );
				});
			}
			else if ( TargetManager.Platform == "android" )
			{
				PackageAndroid( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoAndroidPackageBuild( _a, _b, _c, _d );
				});
			}
			else if (TargetManager.Platform == "Linux")
			{
				PackageLinux(runtime, (string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoLinuxPackageBuild(_a, _b, _c, _d);
				});
			}
			else if ( TargetManager.Platform == "ps4" )
			{
				PackagePS4( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoPS4PackageBuild( _a, _b, _c, _d );
				});
			}
			else if ( TargetManager.Platform == "ps5" )
			{
				PackagePS5( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoPS5PackageBuild( _a, _b, _c, _d );
				});
			}
			else if ( TargetManager.Platform == "xboxseriesxs" )
			{
				PackageXboxSeriesXS(runtime, (string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoXboxSeriesXSPackageBuild(_a, _b, _c, _d);
				});
			}
			else if ( TargetManager.Platform == "switch" )
			{
				PackageSwitch( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
					DoSwitchPackageBuild( _a, _b, _c, _d );
				});
			}
			else if ( TargetManager.Platform == "wasm" )
			{
				PackageWASM( runtime, ( string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d ) =>
				{
					Common.BuildActive = eBuildType.Package;
				});
			}
			else if (TargetManager.Platform == "tormevia")
			{
				PackageTormeVia(runtime, (string _a, string _b, string _c, CmdProcess.OnCmdCompletion _d) =>
				{
					Common.BuildActive = eBuildType.Package;
				});
			}

			else
			{
				// An unrecognised platform shows the same "no packaging" error as a missing
				// permission.
				ConfirmDialog.ShowDialog("ErrorDialog", result =>
				{
					Common.BuildActive = eBuildType.Nothing;
				}, "build_no_packaging_on_platform", "build_no_packaging_on_platform_title");
			}
		}

		/// <summary>
		/// Only Yes continues. Initialise runs again from the start after the stop command, so
		/// every check is repeated.
		/// </summary>
		private void StopBeforeBuild(ConfirmDialog.eResult result, ModulePackage _ide)
		{
			if (result == ConfirmDialog.eResult.Yes)
			{
				Command.execute("stop_program");
				Initialise(_ide);
			}
		}

		/// <summary>
		/// Standard dispose pattern; disposing only records the disposed flag, and the finaliser is
		/// suppressed.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		 protected virtual void Dispose(bool disposing)
		 {
			if (!disposed)
			{
				disposed = true;
			}
		 }

		/// <summary>
		/// Calls Dispose(false), which does nothing beyond setting the flag.
		/// </summary>
		~PackageProgram()
		{
			Dispose(false);
		}
		
		bool disposed;

		/// <summary>
		/// Only a successful save goes on to the package dialog.
		/// </summary>
		internal void PackagePS4( string runtime, PackagingFunction _pf )
		{
			IDE.SaveProjectIncremental((bool _result) =>
			{ 
				if ( _result == true )
					SavePS4Package( runtime, _pf );
			});
		
		}

		/// <summary>
		/// PS4 build step: macros, PS4 preferences, target options and shared preferences are
		/// written before the environment is built.
		/// </summary>
		private void DoPS4PackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			if ( Common.GetPlatformOptions<GMPS4Options>() == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}
	
			Common.WriteMacros();
			Preferences.WritePS4Preferences();
			Common.WriteTargetOptions(runtime, "");
			Preferences.WriteSteamPreferences();
			
			Dictionary<string, string> env = Common.CreateDefaultEnvironment( runtime );
			env["verbose"] = Common.Verbose;
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			env["targetFile"] = Common.ToLiteral( path );
			env["package_launch"] = (Package.Params.Length == 1 && Package.Params[0] is string && Package.Params[0].ToString() == "PackageAndLaunch").ToString();
			m_buildPath = path;
			Common.WriteToBuildFile( env, "PS4 Package", _complete, true );
		}
		
		/// <summary>
		/// A single ".pkg" filter, with the project name plus ".pkg" as the default name.
		/// </summary>
		private void SavePS4Package(string runtime, PackagingFunction _pf)
		{
			const string dotPkg = ".pkg";
	
			ISaveFileDialog dialog = FileSystem.SaveFileDialog();
	
			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Package", new object[] { "PlayStation 4" }), "*.pkg"));
			dialog.FileName = Common.ProjectName + dotPkg;

			dialog.ShowDialog((_a, _b) =>
				{
				string filename = (string)_a;
				_pf( runtime, "Package", filename, ProcessComplete );

			}, (_a, _c, _b) =>
			{
				Log.WriteLine(eLog.Developer, "Packaging cancelled");
				Common.BuildActive = eBuildType.Nothing;
			});
		}

		/// <summary>
		/// Only a successful save goes on to the package dialog.
		/// </summary>
		internal void PackagePS5(string runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental((bool _result) =>
			{ 
				if ( _result == true )
					SavePS5Package( runtime, _pf );
			});
		
		}
		
		/// <summary>
		/// PS5 build step; it matches the PS4 one except for the preference writer and the build
		/// title.
		/// </summary>
		private void DoPS5PackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			if ( Common.GetPlatformOptions<GMPS5Options>() == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}
	
			Common.WriteMacros();
			Preferences.WritePS5Preferences();
			Common.WriteTargetOptions(runtime, "");
			Preferences.WriteSteamPreferences();
			
			Dictionary<string, string> env = Common.CreateDefaultEnvironment( runtime );
			env["verbose"] = Common.Verbose;
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			env["targetFile"] = Common.ToLiteral( path );
			env["package_launch"] = (Package.Params.Length == 1 && Package.Params[0] is string && Package.Params[0].ToString() == "PackageAndLaunch").ToString();
			m_buildPath = path;
			Common.WriteToBuildFile( env, "PS5 Package", _complete, true );
		}
		
		/// <summary>
		/// Offers development and submission packages in two formats each, defaulting to
		/// ".dev-pkg". Build type is always "Package", so the chosen extension alone tells them
		/// apart downstream.
		/// </summary>
		private void SavePS5Package(string runtime, PackagingFunction _pf)
		{
			const string dotDevPkg = ".dev-pkg";
	
			ISaveFileDialog dialog = FileSystem.SaveFileDialog();

			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_DevelopmentPackage", new object[] { "PlayStation 5" }), "*.dev-pkg"));
			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_DevelopmentPackage", new object[] { "PlayStation 5" }), "*.dev-ciso"));
			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_SubmissionPackage", new object[] { "PlayStation 5" }), "*.pkg"));
			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_SubmissionPackage", new object[] { "PlayStation 5" }), "*.ciso"));
			dialog.FileName = Common.ProjectName + dotDevPkg;

			dialog.ShowDialog((_a, _b) =>
				{
				string filename = (string)_a;
				_pf( runtime, "Package", filename, ProcessComplete );

			}, (_a, _c, _b) =>
			{
				Log.WriteLine(eLog.Developer, "Packaging cancelled");
				Common.BuildActive = eBuildType.Nothing;
			});
		}
		
		/// <summary>
		/// Only a successful save goes on to the ".nsp" dialog.
		/// </summary>
		internal void PackageSwitch( string runtime, PackagingFunction _pf )
		{
			IDE.SaveProjectIncremental((bool _result) =>
			{ 
				if ( _result == true )
				SaveSwitchPackage( runtime, _pf );
			});
		
		}

		/// <summary>
		/// Switch build step; the path becomes targetFile and is recorded for browsing.
		/// </summary>
		private void DoSwitchPackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			GMSwitchOptions options = Common.GetPlatformOptions<GMSwitchOptions>();

			if ( options == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}
	
			Common.WriteMacros();
			Preferences.WriteSwitchPreferences();
			Common.WriteTargetOptions(runtime, "");
 
			Dictionary<string, string> env = Common.CreateDefaultEnvironment( runtime );
			env["verbose"] = Common.Verbose;
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			env["targetFile"] = Common.ToLiteral( path );
			env["package_launch"] = (Package.Params.Length == 1 && Package.Params[0] is string && Package.Params[0].ToString() == "PackageAndLaunch").ToString();
			m_buildPath = path;

			Common.WriteToBuildFile( env, "Switch Package", _complete, true );
		}
		
		private void SaveSwitchPackage(string runtime, PackagingFunction _pf)
		{
			const string dotNsp = ".nsp";
	
			ISaveFileDialog dialog = FileSystem.SaveFileDialog();

			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Package", new object[] { "Switch" }), "*.nsp"));
			dialog.FileName = Common.ProjectName + dotNsp;

			dialog.ShowDialog((_a, _b) =>
				{
				string filename = (string)_a;
				_pf( runtime, "Package", filename, ProcessComplete );

			}, (_a, _c, _b) =>
			{
				Log.WriteLine(eLog.Developer, "Packaging cancelled");
				Common.BuildActive = eBuildType.Nothing;
			});
		}
		
		/// <summary>
		/// tvOS build step; as with iOS, there is no target file, and the devices come from the
		/// "tvos" device manager.
		/// </summary>
		public void DoTVOSPackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			if ( Common.GetPlatformOptions<GMtvOSOptions>() == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
				return;
			}
	
			Common.WriteMacros();
			Common.WritetvOSTargetOptions( runtime );
			Preferences.WritetvOSPreferences();

			Dictionary<string, string> env = Common.CreateDefaultEnvironment(runtime);
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			env["targetDevice"] = Common.ToLiteral( DeviceManager.GetPlatformDeviceManager("tvos").BuildSelectedDeviceName );
			env["lastTargetDevice"] = Common.ToLiteral(DeviceManager.GetPlatformDeviceManager("tvos").BuildSelectedDeviceName);

			Common.WriteToBuildFile(env, "tvos Package", _complete, true);
		}

		/// <summary>
		/// Saves and starts the build right away with "no_path", so m_buildPath stays empty and
		/// ProcessComplete does not browse.
		/// </summary>
		internal void PackageTVOS(string runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental((bool _success) =>
			{
				// If save cancelled, silently abort
				if (!_success)
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
					return;
				}

				_pf( runtime, "Package", "no_path", ProcessComplete );

			});
		}
	
		internal void PackageWASM( string _runtime, PackagingFunction _pf )
		{
			IDE.SaveProjectIncremental((bool _result) =>
			{ 
			});
		
		}

		/// <summary>
		/// Saves the project, then uses the stored Windows choice or asks: Yes means installer and
		/// No means zip, while any other result cancels.
		/// </summary>
		internal void PackageWindows( string runtime, PackagingFunction _pf )
		{
			IDE.SaveProjectIncremental(( bool _success ) => 
			{ 
				// If save cancelled, silently abort
				if ( !_success )
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
					return;
				}

				GMWindowsOptions options = Common.GetPlatformOptions<GMWindowsOptions>();

				Preferences.WindowsPackageChoice packaging_choice = Preferences.windows_preferences.default_packaging_choice;

				if ( packaging_choice == Preferences.WindowsPackageChoice.WindowsPackage_Show )
				{
					ConfirmDialog.ShowDialog("WindowsPackageType", (ConfirmDialog.eResult result) =>
					{
						switch( result )
						{
							case ConfirmDialog.eResult.Yes:
								SavePackage( runtime, Preferences.WindowsPackageChoice.WindowsPackage_Nsis, _pf );
								break;
							case ConfirmDialog.eResult.No:
								SavePackage( runtime, Preferences.WindowsPackageChoice.WindowsPackage_Zip, _pf );
								break;
							default:
								Common.BuildActive = eBuildType.Nothing;
								PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
								break;
						}

					}, null, null, "machine.Platform Settings.Windows.choice");
				}
				else
				{
					SavePackage( runtime, packaging_choice, _pf );
				}


				});
		}

		/// <summary>
		/// Windows build step. The "Cronus" runtime writes a response file and its own toolchain
		/// environment, while every other runtime uses the standard default environment.
		/// </summary>
		private void DoWindowsPackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion on_complete)
		{
			if ( Common.GetPlatformOptions<GMWindowsOptions>() == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}
	
			Common.WriteMacros();

			Common.WriteTargetOptions(runtime, "");

			Preferences.WriteWindowsPreferences();
			Preferences.WriteSteamPreferences();

			if (runtime == "Cronus")
			{
				// Debug selects the Debug tool folder and a "d" suffix, e.g.
				// ...\Debug\bin\yypcd.exe instead of ...\Release\bin\yypc.exe.
				bool debug = Preferences.cronus_platform_preferences.cronus_compiler_buildtype == "Debug";

				string paths_root		= RalvoVel.GetFullPath(Preferences.cronus_platform_preferences.cronus_toolchain_path);

				// Compiler Paths
				// ==========
					// Building executables
					string cronus_bin       = RalvoVel.Combine( paths_root, (debug ? "Debug" : "Release"), "bin"                          );
				// ==========

				// Tool Paths
				// ==========
					string cronus_3rd_party	= RalvoVel.Combine( paths_root, "third_party" );

					string yypc				= RalvoVel.Combine( cronus_bin  , "yypc" + (debug ? "d" : "") +".exe"  );
					// The build cache sits under the user's Documents folder.
					string cache_dir		= RalvoVel.Combine( Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GameMaker", "Cache" );
					string default_cmake    = RalvoVel.Combine( cronus_3rd_party, "cmake"  , "3.27.7"  , "x86_64", "bin", "cmake.exe"    );
					string default_generator= "Ninja";
					string default_ninja    = RalvoVel.Combine( cronus_3rd_party, "ninja"  , "1.11.1"  , "Release", "x86_64", "bin", "ninja.exe" );
					string default_assetc   = RalvoVel.Combine( cronus_bin      , "AssetCompiler.exe" );
					string default_clang    = RalvoVel.Combine( cronus_3rd_party, "clang"  , "17.0.3"  , "x86_64", "bin", "clang-cl.exe" );
				// ==========

				// Compiler Arguments
				// ==========
					string vs_root			= RalvoVel.Combine( cronus_3rd_party, "visualstudio-sysroot", "17.7.4", "x86_64" );
					string win_kit		    = RalvoVel.Combine( vs_root, "sdk", "lib", "um", "x64");
					string ucrt_kit		    = RalvoVel.Combine( vs_root, "sdk", "lib", "ucrt", "x64");
					string crt_lib		    = RalvoVel.Combine( vs_root, "crt", "lib", "x64");
				// ==========

				// Final Values    
				// ==========
					bool using_custom_gen = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_generator);

					// Each toolchain path preference overrides the bundled default only when it is
					// non-empty.
					string cronus_cmake_path     = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_cmake_path     ) ? Preferences.cronus_platform_preferences.cronus_cmake_path      : default_cmake;
					string cronus_generator      = using_custom_gen        ? Preferences.cronus_platform_preferences.cronus_generator          : default_generator;
					string cronus_generator_path = ! string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_generator_path) ? Preferences.cronus_platform_preferences.cronus_generator_path : (using_custom_gen ? "" : default_ninja);
					string cronus_clang_path     = ! string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_clang_path    ) ? Preferences.cronus_platform_preferences.cronus_clang_path     : default_clang;
					string cronus_asset_compiler = ! string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_asset_compiler_path) ? Preferences.cronus_platform_preferences.cronus_asset_compiler_path : default_assetc;
					string cronus_assetc_args    = "--nowad --headless --noloop";

					// Each optional SDK path becomes a quoted switch, or null when it is unset.
					string cronus_winsysroot  = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_winsysroot_path   ) ? "/winsysroot \""   + Preferences.cronus_platform_preferences.cronus_winsysroot_path    + "\"" : null;
					string cronus_winsdk      = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_winsdk_path       ) ? "/winsdkdir \""     + Preferences.cronus_platform_preferences.cronus_winsdk_path        + "\"" : null;
					string cronus_vctools     = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_vctools_path      ) ? "/vctoolsdir \""    + Preferences.cronus_platform_preferences.cronus_vctools_path       + "\"" : null;
				
					// Non-blank switches are joined with ';' and wrapped once, e.g.
					// --Xclang="/winsysroot "C:\sdk";/vctoolsdir "C:\vc"", or dropped entirely
					// when none are set.
					string cronus_xclang_officialvs_args = string.Join(";", new[] {cronus_winsysroot, cronus_winsdk, cronus_vctools}.Where(s => !string.IsNullOrWhiteSpace(s)));
					string cronus_xclang_args = !string.IsNullOrEmpty(cronus_xclang_officialvs_args) ? "--Xclang=\""+ cronus_xclang_officialvs_args + "\"" : "";	
					string cronus_clang_path_arg = ! string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_clang_path) ? "--clang-path=\"" + Preferences.cronus_platform_preferences.cronus_clang_path + "\"" : "--clang-path=\"" + default_clang + "\"";	
					string cronus_natvis_arg = "--natvis=\"" + RalvoVel.Combine(cronus_bin, "gmc.natvis") + "\"" ;
					string cronus_verbose    = Preferences.cronus_platform_preferences.cronus_compiler_verbose      ? "-vv"           : null;
					
					// Library search paths always point at the bundled sysroot's SDK, UCRT and CRT
					// folders.
					string cronus_lib_paths  = $"--lib-paths=\"{win_kit}\";\"{ucrt_kit}\";\"{crt_lib}\"";

					// Non-blank arguments go one per line into a response file, so optional ones,
					// such as -vv when verbose is off, simply disappear.
					string gmc_args = string.Join("\n", new[] {cronus_xclang_args, cronus_clang_path_arg, cronus_natvis_arg, cronus_verbose, cronus_lib_paths}.Where(s => !string.IsNullOrWhiteSpace(s)));

					// The response file is written into the user directory and then passed as
					// @path through the gmc-args key.
					string gmc_args_folder = RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "gmc.rsp");
					FileIO.WriteTextFile(gmc_args_folder, gmc_args);
				// ==========

				Dictionary<string, string> env = new Dictionary<string, string>();

				env["verbose"] = Common.Verbose;

				env["target-triple"] = "x86_64-pc-windows-msvc";
				// The package path goes into the command-line arguments rather than a targetFile
				// key.
				env["args"]          = "-mode=\"build-package\" -pkg=" + Common.ToLiteral( path );

				env["yypc"]       = yypc;
				env["cmake"]      = cronus_cmake_path;
				env["generator"]  = cronus_generator;
				env["generator-path"]  = cronus_generator_path;
				env["clang"]  = cronus_clang_path;
				env["asset-compiler"] = cronus_asset_compiler;
				env["asset-compiler-args"] = cronus_assetc_args;
				env["cache-dir"]  = cache_dir;
				env["gmc-args"]	  = $"--gmc-args=\"@{gmc_args_folder}\"";
				
				m_buildPath       = path;
				Common.WriteToCronusBuildFile( env, debug, "Windows Run Cronus", on_complete, true );
			}
			else
			{
				Dictionary<string, string> env = Common.CreateDefaultEnvironment(runtime);
				env["verbose"] = Common.Verbose;
				env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
				env["targetFile"] = Common.ToLiteral( path );
				env["package_launch"] = (Package.Params.Length == 1 && Package.Params[0] is string && Package.Params[0].ToString() == "PackageAndLaunch").ToString();
				m_buildPath = path;
				// The title includes the build type, e.g. "Windows PackageZip".
				Common.WriteToBuildFile( env, "Windows " + build_type, on_complete, true );
			}
		}

		/// <summary>
		/// Zip is the default; an installer choice switches the extension to ".exe" and the filter
		/// title. The chosen type maps to "PackageNsis" or "PackageZip" as the build type.
		/// </summary>
		private void SavePackage(string runtime, Preferences.WindowsPackageChoice _type, PackagingFunction _pf)
		{
			string dotExe = ".zip";
			string title = Language.GetString("FileFilters_CompressedApp");

			if ( _type == Preferences.WindowsPackageChoice.WindowsPackage_Nsis )
			{
				dotExe = ".exe";
				title = Language.GetString("FileFilters_Installer", new object[] { "Windows NSIS" });
			}

			ISaveFileDialog dialog = FileSystem.SaveFileDialog();

			dialog.Filters.Add(new Tuple<string, string>(title, "*" + dotExe));
			dialog.FileName = Common.ProjectName + dotExe;

			dialog.ShowDialog((_a, _b) =>
				{
				switch (_type)
				{
					case Preferences.WindowsPackageChoice.WindowsPackage_Nsis:
						_pf ( runtime, "PackageNsis", _a as string, ProcessComplete );
						break;
					case Preferences.WindowsPackageChoice.WindowsPackage_Zip:
						_pf ( runtime, "PackageZip", _a as string, ProcessComplete );
						break;
				}

			}, (_a, _c, _b) =>
			{
				Log.WriteLine(eLog.Developer, "Packaging cancelled");
				Common.BuildActive = eBuildType.Nothing;
			});
		}

		/// <summary>
		/// Xbox build step. package_launch comes from m_deployDevPackage, set when packaging
		/// started, rather than from reading Package.Params here.
		/// </summary>
		internal void DoXboxSeriesXSPackageBuild(string runtime, string build_type, string path, CmdProcess.OnCmdCompletion _complete)
		{
			if ( Common.GetPlatformOptions<GMXboxSeriesXSOptions >() == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}
	
			Dictionary<string, string> env = Common.CreateDefaultEnvironment(runtime);

			Common.WriteMacros();
			Preferences.WriteXboxSeriesXSPreferences();
			Common.WriteTargetOptions( runtime, "" );
		
			env["verbose"] = Common.Verbose;
			env["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			env["targetFile"] = Common.ToLiteral( path );
			env["package_launch"] = m_deployDevPackage.ToString();
			m_buildPath = path;
			Common.WriteToBuildFile( env, "XboxSeriesXS " + build_type, _complete, true );
		}

		internal void PackageXboxSeriesXS(string runtime, PackagingFunction _pf)
		{
			// Read before the save so the dialog callback and the build step agree on whether this
			// is package-and-launch.
			m_deployDevPackage = Package.Params.Length == 1 && Package.Params[0] is string && Package.Params[0].ToString() == "PackageAndLaunch";

			IDE.SaveProjectIncremental((bool _success) =>
			{
				// If save cancelled, silently abort
				if (!_success)
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
					return;
				}

				SaveXboxSeriesXSPackage(runtime, _pf);
			});
		}

		/// <summary>
		/// Extensions are stored without the dot and matched below against Path.GetExtension, which
		/// includes it.
		/// </summary>
		private const string XBONE_DEV_PKG_EXTENSION = "xboxone-dev-pkg";
		private const string XS_DEV_PKG_EXTENSION = "xboxseriesxs-dev-pkg";
		private const string XBONE_SUBMISSION_PKG_EXTENSION = "xboxone-pkg";
		private const string XS_SUBMISSION_PKG_EXTENSION = "xboxseriesxs-pkg";

		private const string BUILD_TYPE_XBONE_DEV_PKG = "PackageDevXboxOne";
		private const string BUILD_TYPE_XS_DEV_PKG = "PackageDevXboxSeriesXS";
		private const string BUILD_TYPE_XBONE_SUBMISSION_PKG = "PackageSubmissionXboxOne";
		private const string BUILD_TYPE_XS_SUBMISSION_PKG = "PackageSubmissionXboxSeriesXS";

		private bool m_deployDevPackage;

		private void SaveXboxSeriesXSPackage(string runtime, PackagingFunction _pf)
		{
			ISaveFileDialog dialog = FileSystem.SaveFileDialog();

			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_XboxOneDevPackage"), "*.xboxone-dev-pkg"));
			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_XboxSeriesDevPackage"), "*.xboxseriesxs-dev-pkg"));
			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_XboxOneSubmissionPackage"), "*.xboxone-pkg"));
			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_XboxSeriesSubmissionPackage"), "*.xboxseriesxs-pkg"));

			// The default name has no extension, so the selected filter decides the package type.
			dialog.FileName = Common.ProjectName;
			dialog.ShowDialog((_a, _b) =>
				{
				string filename = (string)_a;
				string extension = Path.GetExtension(filename);
				string buildType = null;
				// Each extension maps to one build type, e.g. ".xboxseriesxs-dev-pkg" gives
				// PackageDevXboxSeriesXS. The match is exact and case-sensitive.
				switch (extension)
				{
					case ("." + XBONE_DEV_PKG_EXTENSION):
						buildType = BUILD_TYPE_XBONE_DEV_PKG;
						break;
					case ("." + XS_DEV_PKG_EXTENSION):
						buildType = BUILD_TYPE_XS_DEV_PKG;
						break;
					case ("." + XBONE_SUBMISSION_PKG_EXTENSION):
						buildType = BUILD_TYPE_XBONE_SUBMISSION_PKG;
						break;
					case ("." + XS_SUBMISSION_PKG_EXTENSION):
						buildType = BUILD_TYPE_XS_SUBMISSION_PKG;
						break;
				}

				// A package-and-launch request refuses submission packages, shows a warning and
				// resets BuildActive without building.
				if (m_deployDevPackage)
				{
					bool isSubmissionPackage = buildType == BUILD_TYPE_XBONE_SUBMISSION_PKG || buildType == BUILD_TYPE_XS_SUBMISSION_PKG;
					if (isSubmissionPackage)
					{
						MessageDialog.ShowWarning("XboxDeploySubmissionPackageError_Title", "XboxDeploySubmissionPackageError_Message");
						Common.BuildActive = eBuildType.Nothing;
						return;
					}
				}
				
				_pf(runtime, buildType, filename, ProcessComplete);
			}, (_a, _c, _b) =>
			{
				Log.WriteLine(eLog.Developer, "Packaging cancelled");
				Common.BuildActive = eBuildType.Nothing;
			});
		}
	}
}
