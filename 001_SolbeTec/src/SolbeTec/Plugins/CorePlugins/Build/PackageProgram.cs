/*
 * Packages the current project for the selected target platform. Initialise runs a chain of
 * guards: build state, project, licence, platform settings and user permission. It then sets
 * Common.BuildActive to PrePackage and passes the platform's Package* method a PackagingFunction
 * callback. That method saves the project, asks for the package type and destination through
 * dialogs, and invokes the callback, which switches BuildActive to Package and calls the matching
 * Do*PackageBuild. Each Do* method writes macros, target options and preferences, fills a build
 * environment and hands it to Common.WriteToBuildFile with ProcessComplete as the completion,
 * which opens the output, deactivates the module and resets BuildActive. The static analytics
 * helpers flatten option objects into an alternating key/value list for a "create_executable"
 * event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections;
using System.Threading;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.CmdProcess;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Dialogs;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.Build;
using SolbeTec.Resources;
using SolbeTec.User;
using System.Text;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using Newtonsoft.Json;

namespace SolbeTec.Plugins.CorePlugins.Build
{
	[ModuleName("Package Program", "Builds a package of the current project")]
	internal partial class PackageProgram : IModule, IDisposable, IOperaPackageProgram, IOperaAuthorizedModule
	{
		#region PackagingFunction
		/// <summary>
		/// Callback shape that Initialise hands to every Package* method: runtime is the target
		/// runtime, build_type is the variant chosen in the dialogs (for example "PackageNsis",
		/// "zip", "folder" or "PackageDevXboxOne"), path is the chosen destination, and on_complete
		/// receives the build's exit code.
		/// </summary>
		public delegate void PackagingFunction( string runtime, string build_type, string path, OnCmdCompletion on_complete );
		#endregion

		#region Constants
		/// <summary>
		/// Console lines written by SendExitCodeToConsole; a failure writes PACKAGE_FAILED followed
		/// by PACKAGE_FAILED_MORE_INFO, a success writes only PACKAGE_COMPLETE.
		/// </summary>
		public const string PACKAGE_FAILED = "FAILED: Package Program Complete";
		public const string PACKAGE_FAILED_MORE_INFO = "For the details of why this build failed, please review the whole log above and also see your Compile Errors window.";
		public const string PACKAGE_COMPLETE = "SUCCESS: Package Program Complete";
		#endregion

		#region Variables
		/// <summary>
		/// Window built from the "TormeViaPackageType" layout in PackageTormeVia; the other
		/// platforms never assign it.
		/// </summary>
		public Window Window { get; private set; }
		/// <summary>
		/// Created per TormeVia window; it is cancelled when that window closes while CurrentTask
		/// is still running, and the wait loops in DoGameCompileAndUpload poll it.
		/// </summary>
		public CancellationTokenSource CancelToken { get; private set; }
		private string m_outputFilename;
		private Button ButtonLogin;
		private Button ButtonView;
		/// <summary>
		/// Output box of the TormeVia window; set to null when the window starts closing, which
		/// turns later Output calls into no-ops.
		/// </summary>
		private MultiLineTextBox TextBox;
		/// <summary>
		/// Static, so the folder last chosen for an HTML5 loose-file package is reused as the
		/// initial directory across module instances; it is updated only after a single folder was
		/// picked.
		/// </summary>
		private static string mLastDirectory = "";
		private ProgressBar m_progressBar = null;
		private string m_runtime;
		/// <summary>
		/// Login or reauthorise task started from the TormeVia window; the close handler checks
		/// IsCompleted to decide whether to cancel.
		/// </summary>
		private Task<bool> CurrentTask = null;
		/// <summary>
		/// Shared static generator that supplies the random number in the temporary TormeVia zip
		/// name.
		/// </summary>
		private static Random m_random = new Random();
		/// <summary>
		/// Accumulates every Output line; the whole buffer is copied into TextBox on each update
		/// rather than appending to the box.
		/// </summary>
		private StringBuilder m_outputText;
		private OperaAuthorization m_operaAuthorization;
		private GameSizeAnalyzer sizeAnalyzer;
		/// <summary>
		/// Set by OnSynchronizationFailed through the mediator event subscribed in the constructor,
		/// and cleared just before each synchronization starts.
		/// </summary>
		private bool synchronizationFailed;
		/// <summary>
		/// Destination written by the Do*PackageBuild methods that take a file or folder;
		/// ProcessComplete reads it to open the result and then clears it.
		/// </summary>
		private string m_buildPath;
		/// <summary>
		/// Chosen in Initialise before any Package* method runs, so ProcessComplete always has a
		/// strategy when it browses to m_buildPath.
		/// </summary>
		private IBrowseFileStrategy m_browseFileStrategy;
		/// <summary>
		/// Set by RequestDeploymentFlag for development packages and read only by
		/// DoXboxSeriesXSPackageBuild as the "deploy_dev_package" value.
		/// </summary>
		private bool m_deployDevPackage;
		#endregion

		/// <summary>
		/// Formats a localised message into m_outputText and schedules the text box refresh and log
		/// write on the window manager's next OnProcess pass. Returns without recording anything
		/// when TextBox is null, that is before the TormeVia window exists or after it began
		/// closing.
		/// </summary>
		public void Output(string _format, params object[] _parameters)
		{
			if (TextBox != null)
			{
				string localisedFormat = Language.GetLocalisedFormat(_format);
				m_outputText.AppendFormat(localisedFormat, _parameters);
				m_outputText.AppendLine();

				// Each call adds one handler that removes itself after running once; since every
				// handler copies the full buffer, several queued calls all show the latest text.
				WindowManager.OnProcess += delegate (TimeSpan _delta)
				{
					WindowManager.OnProcess.RemoveThis();
					TextBox.Text = m_outputText.ToString();
					Log.WriteLine(eLog.Default, localisedFormat, _parameters);
				};
			}
		}

		#region Constructor
		/// <summary>
		/// The authorization helper reports errors through Language.GetString, and the size
		/// analyzer receives this instance. The SynchronizationFailed subscription is on the
		/// mediator's shared Instance, so it is made once per PackageProgram created.
		/// </summary>
		public PackageProgram()
		{
			m_operaAuthorization = new OperaAuthorization(this, new ErrorMessageHandler(this, Language.GetString));
			sizeAnalyzer = new GameSizeAnalyzer(this);
			TormeViaSettingsMediator.Instance.SynchronizationFailed += OnSynchronizationFailed;
		}
		#endregion

		#region ProcessComplete
		/// <summary>
		/// Completion for every build started through the Package* dialogs. With exit code 0 and a
		/// recorded path it opens the output, for example the chosen .apk; iOS and tvOS builds
		/// never set m_buildPath, so nothing is opened for them. The path is cleared and
		/// BuildActive reset whatever the result.
		/// </summary>
		public void ProcessComplete(int _exitcode)
		{
			if (0 == _exitcode && !String.IsNullOrEmpty( m_buildPath ) )
			{
				m_browseFileStrategy.Browse(m_buildPath);
			}

			m_buildPath = "";

			PluginManager.DeactivateModule(this.GetType(), this);
			Common.BuildActive = eBuildType.Nothing;

			SendExitCodeToConsole(_exitcode);
		}

		/// <summary>
		/// Exit code 0 prints the success line; any other value, negative codes included, prints
		/// both failure lines.
		/// </summary>
		private static void SendExitCodeToConsole(int _exitcode)
		{
			if (_exitcode == 0)
			{
				SolbeTec.Core.Utils.StudioConsole.WriteLine(eOutputStream.Output, PACKAGE_COMPLETE);
			}
			else
			{
				SolbeTec.Core.Utils.StudioConsole.WriteLine(eOutputStream.Output, PACKAGE_FAILED);
				SolbeTec.Core.Utils.StudioConsole.WriteLine(eOutputStream.Output, PACKAGE_FAILED_MORE_INFO);
			}
		}
		#endregion

		#region Analytics
		/// <summary>
		/// Flattens one value into alternating key and value strings. An ArrayList under key "a"
		/// holding 5 and "x" adds "a.Count", "2", "a.0", "5", "a.1", "x"; a Dictionary&lt;String,
		/// object&gt; recurses with the key as prefix. Only these two types are expanded; any other
		/// object, including other collection types, is written with ToString.
		/// </summary>
		public static void AddObjectToEntries(List<String> _entries, String _key, object _object)
		{
			ArrayList _arrayList = _object as ArrayList;
			Dictionary<String, object> _dictionary = _object as Dictionary<String, object>;

			if (null != _arrayList)
			{
				_entries.Add(String.Format("{0}.Count", _key));
				_entries.Add(_arrayList.Count.ToString());

				int _cur_index = 0;
				foreach (object _element in _arrayList)
				{
					string _new_key = String.Format("{0}.{1}", _key, _cur_index);
					AddObjectToEntries(_entries, _new_key, _element);
					++_cur_index;
				}
			}
			else if (null != _dictionary)
			{
				AddDictionaryToEntries(_entries, _dictionary, _key);
			}
			else
			{
				_entries.Add(_key);
				_entries.Add(_object.ToString());
			}
		}

		/// <summary>
		/// Walks a dictionary, skipping the keys "id", "modelName", "mvc" and "name" and any null
		/// value. Keys get the prefix joined with a dot, so prefix "opts" and key "x" give
		/// "opts.x"; an empty prefix leaves the key unchanged.
		/// </summary>
		public static void AddDictionaryToEntries(List<String> _entries, Dictionary<String, object> _json, String _keyPrefix = "")
		{
			foreach (KeyValuePair<String, object> _kvp in _json)
			{
				if ((_kvp.Key == "id") || (_kvp.Key == "modelName") || (_kvp.Key == "mvc") || (_kvp.Key == "name"))
				{
					continue;
				}

				String _key = String.IsNullOrEmpty(_keyPrefix) ? _kvp.Key : String.Format("{0}.{1}", _keyPrefix, _kvp.Key);
				object _value = _kvp.Value;

				if (null == _value)
				{
					continue;
				}

				AddObjectToEntries(_entries, _key, _value);
			}
		}

		/// <summary>
		/// Collects platform, runtime, device, locale, project name, main options and device
		/// options as key/value pairs and sends them as one analytics event, then adds the platform
		/// to the "Module Create" profile. The "Test" platform is reported as
		/// TargetManager.TestPlatform_Actual, and that replaced name is also used to pick the
		/// device manager.
		/// </summary>
		public static void SendBuildEvent()
		{
			List<String> _analyticsEntries = new List<string>();
			string platform = TargetManager.Platform;
			if ("Test" == platform)
			{
				platform = TargetManager.TestPlatform_Actual;
			}
			_analyticsEntries.Add("platform");
			_analyticsEntries.Add(platform);
			_analyticsEntries.Add("runtime");
			_analyticsEntries.Add(TargetManager.Runtime);
			_analyticsEntries.Add("device");
			_analyticsEntries.Add(TargetManager.Device);

			// Language and culture come from the installed UI culture, while the country comes
			// from RegionInfo.CurrentRegion, so the two can differ on the same machine.
			CultureInfo _ci = CultureInfo.InstalledUICulture;
			_analyticsEntries.Add("language");
			_analyticsEntries.Add(_ci.TwoLetterISOLanguageName);
			_analyticsEntries.Add("projectName");
			_analyticsEntries.Add(MacroExpansion.Expand("${project_name}"));

			RegionInfo _ri = RegionInfo.CurrentRegion;
			_analyticsEntries.Add("country");
			_analyticsEntries.Add(_ri.TwoLetterISORegionName);
			_analyticsEntries.Add("culture");
			_analyticsEntries.Add(_ci.ToString());

			// Serialising with Newtonsoft and deserialising through JsonHelper turns the options
			// object into a Dictionary<String, object> that AddDictionaryToEntries can walk.
			var _json = JsonHelper.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(Common.GetMainOptions()));
			AddDictionaryToEntries(_analyticsEntries, _json);

			// Chooses which section of the platform's saved device data to report: the section
			// keyed by the current device if present, otherwise the first section for non-HTML5
			// platforms with any data, otherwise the empty dictionary created here.
			var _platformJson = DeviceManager.GetPlatformDeviceManager(platform).Save();
			Dictionary<String, object> _deviceJson = new Dictionary<String, object>();
			if (_platformJson.ContainsKey(TargetManager.Device))
			{
				_deviceJson = _platformJson[TargetManager.Device] as Dictionary<String, object>;
			}
			else if ((_platformJson.Count > 0) && ("HTML5" != platform))	// html5 has no subsections, deviceJson = _platformJson so empty string is valid
			{
				// if we're not one of the existing leaf nodes, then we can't have a device-specific version, do the default

				var _kv = _platformJson.First();
				_deviceJson = _kv.Value as Dictionary<String, object>;
			}
			AddDictionaryToEntries(_analyticsEntries, _deviceJson);

			// opera provides events for analytics so collect the actual values the dashboard needs
			if (platform == "tormevia")
			{
				var gxcOptions = Common.GetPlatformOptions<GMTormeViaOptions>();
				_analyticsEntries.Add("gameName");
				_analyticsEntries.Add(gxcOptions.option_tormevia_game_name);
			}

			// send analytics event
			IDE.Analytics_Send("create_executable", _analyticsEntries.ToArray());

			// Builds the JSON array by concatenation, so platform "ios" gives the string [ "ios"
			// ].
			IDE.Analytics.ProfileUnion("Module Create", "[ \"" + platform + "\" ]");
		}
		#endregion

		#region Initialise
		/// <summary>
		/// Assigned in Initialise after the first guard passes; PackageTormeVia reads its
		/// WindowManager to create and show its window.
		/// </summary>
		public ModulePackage Package { get; private set; }

		/// <summary>
		/// Entry point when the module is activated. The guards run in a fixed order before any
		/// dialog appears, and BuildActive is only set to PrePackage after all of them pass, so a
		/// failed guard never leaves a packaging state behind.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			// 626248 - dont show "test xboxone on PC" during active builds
			if (eBuildType.PrePackage == Common.BuildActive || eBuildType.Package == Common.BuildActive)
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				return;
			}

			Package = _ide;

			// if currently building (either game or package)**, ask to kill it
			// ...with the  "auto_stop" preference forcing a kill even if its not an interactive environment, per 512731
			if (eBuildType.Nothing != Common.BuildActive)
			{
				if (SolbeTec.Core.Utils.Preferences.PreferencesManager.Get("cloud.General Settings.Compiling.AutoStopBeforePackage", false))
				{
					Command.execute("stop_program");
				}
				else
				{
					if (eBuildType.Run == Common.BuildActive)
					{
						ConfirmDialog.ShowDialog("OKCancelDialog", delegate (ConfirmDialog.eResult result) { StopBeforeBuild(result, _ide); }, "Error_CannotPackage_Message", "Dialog_Confirm", "cloud.General Settings.Compiling.AutoStopBeforePackage", true, -1, null, false, typeof(bool));
					}
					PluginManager.DeactivateModule(this.GetType(), this);
					return;
				}
			}

			// Without a loaded project there is nothing to package, so the failure line is printed
			// and the module deactivated.
			if (null == ProjectInfo.Current)
			{
				StudioConsole.WriteLine(eOutputStream.Output, "FAILED : Package Program Complete");
				PluginManager.DeactivateModule(this.GetType(), this);
				return;
			}

			// update and ensure the project
			if (!Common.CheckProject())
			{
				StudioConsole.WriteLine(eOutputStream.Output, "FAILED : Package Program Complete");
				return;
			}

			// The runtime is read once here and passed unchanged through the Package* and Do*
			// methods.
			string runtime = TargetManager.Runtime;
			if (!Common.CheckSpineLicence("package_program", _ide.Params) || !Common.CheckPlatformSettings(runtime, true))
			{
				StudioConsole.WriteLine(eOutputStream.Output, "FAILED : Package Program Complete");
				return;
			}

			// clear output
			GUIBase _window = _ide.WindowManager.ActiveGadget;
			Command.execute("open_output_panel");
			if (SolbeTec.Core.Utils.Preferences.PreferencesManager.Get("cloud.General Settings.Compiling.ClearBeforeCompile", false))
			{
				Command.execute("clear_output_panel");
			}
			_ide.WindowManager.SetFocus(_window);

            // Clears any path left by an earlier build before a new destination is chosen.
            m_buildPath = "";

			Common.EnsureFontsGenerated();

			// get platform for package check
			bool packaging_enabled = IDE.CurrentUser.CanCreatePackage(TargetManager.Platform);
			if (TargetManager.Platform == "ps5")
			{
				packaging_enabled = IDE.CurrentUser.CanCreatePackage("jasper");
			}
			if (TargetManager.Platform == "xboxseriesxs")
			{
				packaging_enabled = IDE.CurrentUser.CanCreatePackage("milo");
			}
			// A denied platform shows an error dialog; BuildActive is reset when it is dismissed,
			// and the platform handlers below are never reached.
			if (!packaging_enabled)
			{
				ConfirmDialog.ShowDialog
				(
					"ErrorDialog",
					delegate(ConfirmDialog.eResult _result)
					{
						Common.BuildActive = eBuildType.Nothing;
					},
					"build_no_packaging_on_platform",
					"build_no_packaging_on_platform_title"
				);
				return;
			}

            m_browseFileStrategy = BrowseStrategySelector.GetStrategy();

            // PrePackage covers the save and dialog phase; each callback below switches to Package
            // just before its Do* method runs, and Initialise refuses to start again in either
            // state.
            Common.BuildActive = eBuildType.PrePackage;

            // Dispatch compares exact, case-sensitive platform names, so "Windows" and "ios" must
            // match TargetManager.Platform as written.
            if ("Windows" == TargetManager.Platform)
            {
                PackageWindows(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoWindowsPackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("HTML5" == TargetManager.Platform)
            {
                PackageHTML5(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoHTML5PackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("Mac" == TargetManager.Platform)
            {
                PackageMac(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoMacPackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("ios" == TargetManager.Platform)
            {
                PackageIOS(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoIOSPackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("tvos" == TargetManager.Platform)
            {
                PackageTVOS(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoTVOSPackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("android" == TargetManager.Platform)
            {
                PackageAndroid(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoAndroidPackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("Linux" == TargetManager.Platform)
            {
                PackageLinux(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoLinuxPackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("ps4" == TargetManager.Platform)
            {
                PackagePS4(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoPS4PackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("ps5" == TargetManager.Platform)
            {
                PackagePS5(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoPS5PackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("xboxseriesxs" == TargetManager.Platform)
            {
                PackageXboxSeriesXS(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoXboxSeriesXSPackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("switch" == TargetManager.Platform)
            {
                PackageSwitch(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    DoSwitchPackageBuild(_a, _b, _c, _d);
                });
            }
            else if ("wasm" == TargetManager.Platform)
            {
                PackageWASM(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                    return;
                });
            }
            else if ("tormevia" == TargetManager.Platform)
            {
                // PackageTormeVia does not call this function. DoGameCompileAndUpload sets Package
                // itself while compiling.
                PackageTormeVia(runtime, delegate (string _a, string _b, string _c, OnCmdCompletion _d)
                {
                    Common.BuildActive = eBuildType.Package;
                });
            }
            else
            {
                ConfirmDialog.ShowDialog
                (
                    "ErrorDialog",
                    delegate (ConfirmDialog.eResult _result)
                    {
                        Common.BuildActive = eBuildType.Nothing;
                    },
                    "build_no_packaging_on_platform",
                    "build_no_packaging_on_platform_title"
                );
            }
        }

		/// <summary>
		/// On OK the running program is stopped and Initialise runs again from its first guard with
		/// the same package; any other result leaves the module already deactivated.
		/// </summary>
		private void StopBeforeBuild(ConfirmDialog.eResult result, ModulePackage _ide)
		{
			if (ConfirmDialog.eResult.OK == result)
			{
				Command.execute("stop_program");
				Initialise(_ide);
			}
		}
        #endregion

        #region IDisposable
        /// <summary>
        /// Standard dispose pattern; Dispose(bool) only records the disposed flag, and
        /// SuppressFinalize keeps the finalizer from running afterwards.
        /// </summary>
        public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if( !disposed )
			{
				// Mark as disposed. 
				disposed = true;
			} 
	   	}

		/// <summary>
		/// Runs only when Dispose was never called and, like Dispose, just sets the flag.
		/// </summary>
		~PackageProgram()
		{
			Dispose(false);
		}

		private bool disposed = false;
		#endregion

		#region Android
		/// <summary>
		/// Writes macros, Android preferences and target options in that order, then builds the
		/// environment. The intermediate compile output is always
		/// &lt;DestFolder&gt;/&lt;ProjectName&gt;.win, and useShaders is "TRUE" when the project
		/// contains at least one GMShader resource and "FALSE" otherwise.
		/// </summary>
		private void DoAndroidPackageBuild(string runtime, string build_type, string path, OnCmdCompletion _complete)
		{
			// update macros, write project
			Common.WriteMacros();

			// write the defines into the preferences amd make the preferences file the current preferences...
			Preferences.WriteAndroidPreferences();
			Common.WriteAndroidTargetOptions(runtime);

			var _options = Common.GetPlatformOptions<GMAndroidOptions>();
			if (null == _options)
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}

			var environment = Common.CreateDefaultEnvironment(runtime);

			// ToLiteral wraps the destination path before it goes into the build file environment,
			// as for every other path value here.
			environment["targetFile"] = Common.ToLiteral(path);
			environment["verbose"] = Common.Verbose;
			environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
			environment["useShaders"] = ProjectInfo.Current.GetResources(new ContainerSortDelegate(ContainerSorting.OfType<GMShader>), true).Any() ? "TRUE" : "FALSE";
			// Recording the path lets ProcessComplete open the APK or AAB after a successful
			// build.
			m_buildPath = path;
			Common.WriteToBuildFile(environment, "Android Package", _complete);
		}

		/// <summary>
		/// Saves the project first; a failed save resets BuildActive and deactivates the module.
		/// The save dialog offers APK and AAB filters with a default name ending in .apk, and
		/// whichever file is chosen is built with build_type "Package".
		/// </summary>
		internal void PackageAndroid(string runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental(delegate (bool _success)
			{
				if (!_success)
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.DeactivateModule(this.GetType(), this);
					return;
				}

				ISaveFileDialog sfd = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
				sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "Android APK"), "*.apk"));
				sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "Android App Bundle"), "*.aab"));
				sfd.FileName = Common.ProjectName + ".apk";
				sfd.MessageString = Language.GetString("FileFilter_AndroidCreateExeMessage");
				sfd.ShowDialog
				(
					delegate (object _a, object _b)
					{
						string path = _a as string;
						_pf(runtime, "Package", path, ProcessComplete);
					},
					delegate (FileError _a, string _c, Object _b)
					{
						// Closing the save dialog without a file ends packaging by returning
						// BuildActive to Nothing.
						Log.WriteLine(eLog.Default, "Packaging cancelled");
						Common.BuildActive = eBuildType.Nothing;
					}
				);
			});
		}
		#endregion

		#region HTML5
		/// <summary>
		/// After a successful save, the HTML5 packaging preference decides the format. When it is
		/// set to show a choice, OK means loose files, CANCEL means a zip, and any other result
		/// aborts and deactivates the module.
		/// </summary>
		internal void PackageHTML5(string runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental(delegate (bool _success)
			{
				if (!_success)
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.DeactivateModule(this.GetType(), this);
					return;
				}

				Preferences.HTML5PackageChoice _packagingChoice = Preferences.html5_preferences.default_packaging_choice;
				if (Preferences.HTML5PackageChoice.HTML5Package_Show == _packagingChoice)
				{
					ConfirmDialog.ShowDialog
						(
							"HTML5PackageType",
							delegate (ConfirmDialog.eResult _result)
							{
								switch (_result)
								{
									case ConfirmDialog.eResult.OK:
										SavePackage(runtime, Preferences.HTML5PackageChoice.HTML5Package_LooseFiles, _pf);
										break;
									case ConfirmDialog.eResult.CANCEL:
										SavePackage(runtime, Preferences.HTML5PackageChoice.HTML5Package_Zip, _pf);
										break;
									default:
										Common.BuildActive = eBuildType.Nothing;
										PluginManager.DeactivateModule(this.GetType(), this);
										break;
								}
							},
							null,
							null,
							"machine.Platform Settings.HTML5.choice"
						);
				}
				else
				{
					SavePackage(runtime, _packagingChoice, _pf);
				}
			});
		}

		/// <summary>
		/// targetType carries "zip" or "folder" from SavePackage, which is how the build
		/// distinguishes an archive from loose files written into a directory.
		/// </summary>
		private void DoHTML5PackageBuild(string runtime, string build_type, string path, OnCmdCompletion _complete)
		{
			if (null == Common.GetPlatformOptions<GMHtml5Options>())
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
				return;
			}

			// update macros, write project
			Common.WriteMacros();
			Common.WriteTargetOptions(runtime, "");

			var environment = Common.CreateDefaultEnvironment(runtime);

			environment["targetFile"] = Common.ToLiteral(path);
			environment["targetType"] = build_type;
			environment["verbose"] = Common.Verbose;
			environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
			m_buildPath = path;
			Common.WriteToBuildFile(environment, "HTML5 Package", _complete);
		}

		/// <summary>
		/// A zip choice asks for a .zip file; every other choice opens a folder picker instead. The
		/// folder path is accepted only when exactly one folder comes back; an empty or multiple
		/// selection is logged as cancelled and resets BuildActive.
		/// </summary>
		private void SavePackage(string runtime, Preferences.HTML5PackageChoice _type, PackagingFunction _pf)
		{
			string path = "";

			if (Preferences.HTML5PackageChoice.HTML5Package_Zip == _type)
			{
				ISaveFileDialog sfd = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
				sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_HTMLArchive"), "*.zip"));
				sfd.FileName = Common.ProjectName + ".zip";
				sfd.ShowDialog
				(
					delegate (object _a, object _b)
					{
						path = _a as string;
						_pf(runtime, "zip", path, ProcessComplete);
					},
					delegate (FileError _a, string _c, Object _b)
					{
						Log.WriteLine(eLog.Default, "Packaging cancelled");
						Common.BuildActive = eBuildType.Nothing;
					}
				);
				return;
			}

			IOpenFileDialog ofd = SolbeTec.FileAPI.FileSystem.OpenFileDialog();
			ofd.SelectFolder = true;
			ofd.InitialDirectory = mLastDirectory;
			ofd.MultiSelect = false;
			ofd.ShowDialog
			(
				delegate (object _a, object _b)
				{
					List<string> folders = _a as List<string>;
					if (null != folders && 1 == folders.Count)
					{
						path = folders[0];
						_pf(runtime, "folder", path, ProcessComplete);
						// Stored only after the build has been started, so a cancelled picker
						// keeps the previous directory.
						mLastDirectory = path;
						return;
					}
					Log.WriteLine(eLog.Default, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				},
				delegate (FileError _a, string _b, Object _c)
				{
					Log.WriteLine(eLog.Default, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				}
			);
		}
		#endregion

		#region iOS
		/// <summary>
		/// No targetFile is set and m_buildPath is never assigned, so ProcessComplete opens nothing
		/// for iOS. targetDevice and lastTargetDevice both receive the device selected in the "ios"
		/// device manager.
		/// </summary>
		public void DoIOSPackageBuild(string runtime, string build_type, string path, OnCmdCompletion _complete)
		{
			if (null == Common.GetPlatformOptions<GMiOSOptions>())
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
				return;
			}

			// update macros, write project
			Common.WriteMacros();

			// write the defines into the preferences amd make the preferences file the current preferences...
			Common.WriteiOSTargetOptions(runtime);

			Preferences.WriteiOSPreferences();

			var environment = Common.CreateDefaultEnvironment(runtime);

			environment["verbose"] = Common.Verbose;
			environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
			environment["targetDevice"] = Common.ToLiteral(DeviceManager.GetPlatformDeviceManager("ios").BuildSelectedDeviceName);
			environment["lastTargetDevice"] = Common.ToLiteral(DeviceManager.GetPlatformDeviceManager("ios").BuildSelectedDeviceName);
			Common.WriteToBuildFile(environment, "iOS Package", _complete);
		}

		/// <summary>
		/// No destination dialog is shown: after a successful save the build starts with the
		/// literal "no_path", which DoIOSPackageBuild does not read.
		/// </summary>
		internal void PackageIOS(string runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental(delegate (bool _success)
			{
				if (!_success)
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.DeactivateModule(this.GetType(), this);
					return;
				}
				_pf(runtime, "Package", "no_path", ProcessComplete);
			});
		}
		#endregion

		#region Linux
		/// <summary>
		/// Steam preferences are written before the Linux ones. Unlike the other platforms, the
		/// compile output name here ends in .zip instead of .win.
		/// </summary>
		internal void DoLinuxPackageBuild(string runtime, string build_type, string path, OnCmdCompletion _complete)
		{
			if (null == Common.GetPlatformOptions<GMLinuxOptions>())
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}

			// update macros, write project
			Common.WriteMacros();

			// write the defines into the preferences amd make the preferences file the current preferences...
			Common.WriteTargetOptions(runtime, "");

			// force the steam data creation, as the cpp only does it when this is referenced in a macro...
			Preferences.WriteSteamPreferences();
			Preferences.WriteLinuxPreferences();

			var environment = Common.CreateDefaultEnvironment(runtime);

			environment["verbose"] = Common.Verbose;
			environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".zip"));
			environment["targetFile"] = Common.ToLiteral(path);
			m_buildPath = path;
			Common.WriteToBuildFile(environment, "Linux Package", _complete);
		}

		/// <summary>
		/// The default name ends in .AppImage and a zip filter is also offered; both choices are
		/// built with build_type "Package", so the extension of the chosen path is the only
		/// difference passed on.
		/// </summary>
		internal void PackageLinux(string runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental(delegate (bool _success)
			{
				if (!_success)
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.DeactivateModule(this.GetType(), this);
					return;
				}

				string filter = ".AppImage";

				ISaveFileDialog sfd = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
				sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_AppImage"), "*.AppImage"));
				sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_CompressedApp"), "*.zip"));
				sfd.FileName = Common.ProjectName + filter;
				sfd.ShowDialog
				(
					delegate (object _a, object _b)
					{
						string path = _a as string;
						_pf(runtime, "Package", path, ProcessComplete);
					},
					delegate (FileError _a, string _c, Object _b)
					{
						Log.WriteLine(eLog.Default, "Packaging cancelled");
						Common.BuildActive = eBuildType.Nothing;
					}
				);
			});
		}
		#endregion

		#region Mac
		/// <summary>
		/// build_type comes from the Mac save step, giving task names "Mac PackageDMG" or "Mac
		/// PackageZip".
		/// </summary>
		internal void DoMacPackageBuild(string runtime, string build_type, string path, OnCmdCompletion _complete)
		{
			if (null == Common.GetPlatformOptions<GMMacOptions>())
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
				return;
			}

			// update macros, write project
			Common.WriteMacros();

			// write the defines into the preferences amd make the preferences file the current preferences...
			Common.WriteTargetOptions(runtime, "");
			Preferences.WriteMacPreferences();

			// force the steam data creation, as the cpp only does it when this is referenced in a macro...
			Preferences.WriteSteamPreferences();

			var environment = Common.CreateDefaultEnvironment(runtime);

			environment["verbose"] = Common.Verbose;
			environment["targetFile"] = Common.ToLiteral(path);
			environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
			m_buildPath = path;
			Common.WriteToBuildFile(environment, string.Format("Mac {0}", build_type), _complete);
		}

		/// <summary>
		/// When the App Store option is on, the zip format is used without consulting the
		/// preference or showing a dialog. Otherwise the preference decides, with the dialog
		/// mapping OK to DMG and CANCEL to zip.
		/// </summary>
		internal void PackageMac(string runtime, PackagingFunction pf)
		{
			IDE.SaveProjectIncremental(delegate (bool _success)
			{
				if (!_success)
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.DeactivateModule(this.GetType(), this);
					return;
				}

				if (Common.GetPlatformOptions<GMMacOptions>().option_mac_build_app_store)
				{
					SavePackage(runtime, pf, Preferences.MacPackageChoice.MacPackage_Zip);
					return;
				}

				Preferences.MacPackageChoice _packagingChoice = Preferences.mac_preferences.default_packaging_choice;
				if (Preferences.MacPackageChoice.MacPackage_Show == _packagingChoice)
				{
					ConfirmDialog.ShowDialog
						(
							"MacPackageType",
							delegate (ConfirmDialog.eResult result)
							{
								switch (result)
								{
									case ConfirmDialog.eResult.OK:
										SavePackage(runtime, pf, Preferences.MacPackageChoice.MacPackage_Dmg);
										break;
									case ConfirmDialog.eResult.CANCEL:
										SavePackage(runtime, pf, Preferences.MacPackageChoice.MacPackage_Zip);
										break;
									default:
										Common.BuildActive = eBuildType.Nothing;
										PluginManager.DeactivateModule(this.GetType(), this);
										break;
								}
							},
							null,
							null,
							"machine.Platform Settings.macOS.choice"
						);
				}
				else
				{
					SavePackage(runtime, pf, _packagingChoice);
				}
			});
		}

		/// <summary>
		/// Only the DMG and zip choices open a save dialog; any other value returns without further
		/// action.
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
		/// Produces a single "*.dmg" filter, a default name such as "Game.dmg" and build_type
		/// "PackageDMG".
		/// </summary>
		private void SavePackageDmg(string runtime, PackagingFunction pf)
		{
			string fileNameExtension = ".dmg";
			string filterExtension = "*.dmg";
			string localisationId = "FileFilters_MacDmgApp";
			string packageType = "PackageDMG";
			PackageMac(runtime, pf, packageType, fileNameExtension, filterExtension, localisationId);
		}

		/// <summary>
		/// The filter is "*.app.zip" while the default name uses only ".zip", so project "Game"
		/// proposes "Game.zip"; build_type is "PackageZip".
		/// </summary>
		private void SavePackageZip(string runtime, PackagingFunction pf)
		{
			string fileNameExtension = ".zip";
			string filterExtension = "*.app" + fileNameExtension;
			string localisationId = "FileFilters_MacCompressedApp";
			string packageType = "PackageZip";
			PackageMac(runtime, pf, packageType, fileNameExtension, filterExtension, localisationId);
		}

		/// <summary>
		/// Shared Mac save step: one filter labelled by the given localisation id, a default name
		/// of the project name plus extension, and the chosen path passed to the callback with
		/// packageType as build_type.
		/// </summary>
		private void PackageMac(string runtime, PackagingFunction pf, string packageType, string fileNameExtension, string filterExtension, string localisationId)
		{
			ISaveFileDialog sfd = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
			sfd.Filters.Add(new Tuple<string, string>(Language.GetString(localisationId), filterExtension));
			sfd.FileName = Common.ProjectName + fileNameExtension;
			sfd.ShowDialog
			(
				delegate (object result, object userData)
				{
					pf(runtime, packageType, result as string, ProcessComplete);
				},
				delegate (FileError result, string message, Object userData)
				{
					Log.WriteLine(eLog.Default, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				}
			);
		}
		#endregion

		#region PS4
		/// <summary>
		/// SavePS4Package is reached only when the incremental save reports success.
		/// </summary>
		internal void PackagePS4(string runtime, PackagingFunction _pf)
		{
			IDE.SaveProjectIncremental(delegate(bool _result)
			{
				if (_result)
				{
					SavePS4Package(runtime, _pf);
				}
			});
		}

		/// <summary>
		/// PS4 preferences are written before the target options, the reverse of the Windows and
		/// Mac order; Steam preferences follow.
		/// </summary>
		private void DoPS4PackageBuild(string runtime, string build_type, string path, OnCmdCompletion _complete)
		{
			if (null == Common.GetPlatformOptions<GMPS4Options>())
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}

			// update macros, write project
			Common.WriteMacros();

			// write the defines into the preferences amd make the preferences file the current preferences...
			Preferences.WritePS4Preferences();
			Common.WriteTargetOptions(runtime, "");

			// force the steam data creation, as the cpp only does it when this is referenced in a macro...
			Preferences.WriteSteamPreferences();

			var environment = Common.CreateDefaultEnvironment(runtime);

			environment["verbose"] = Common.Verbose;
			environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
			environment["targetFile"] = Common.ToLiteral(path);
			m_buildPath = path;
			Common.WriteToBuildFile(environment, "PS4 Package", _complete);
		}

		/// <summary>
		/// Offers only the .pkg filter with a default name such as "Game.pkg" and builds with
		/// build_type "Package".
		/// </summary>
		private void SavePS4Package(string runtime, PackagingFunction _pf)
		{
			string filter = ".pkg";

			ISaveFileDialog sfd = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
			sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Package", "PlayStation 4"), "*.pkg"));
			sfd.FileName = Common.ProjectName + filter;
			sfd.ShowDialog
			(
				delegate(object _a, object _b)
				{
					string path = _a as string;
					_pf(runtime, "Package", path, ProcessComplete);
				},
				delegate(FileError _a, string _c, Object _b)
				{
					Log.WriteLine(eLog.Default, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				}
			);
		}
        #endregion

        #region PS5
        /// <summary>
        /// SavePS5Package is reached only when the incremental save reports success.
        /// </summary>
        internal void PackagePS5(string runtime, PackagingFunction _pf)
        {
            IDE.SaveProjectIncremental(delegate (bool _result)
            {
                if (_result)
                {
                    SavePS5Package(runtime, _pf);
                }
            });
        }

        /// <summary>
        /// Same sequence as the PS4 build: platform preferences, target options, Steam preferences,
        /// then the environment with the chosen path as targetFile.
        /// </summary>
        private void DoPS5PackageBuild(string runtime, string build_type, string path, OnCmdCompletion _complete)
        {
            if (null == Common.GetPlatformOptions<GMPS5Options>())
            {
                PluginManager.DeactivateModule(this.GetType(), this);
                Common.BuildActive = eBuildType.Nothing;
            }

            // update macros, write project
            Common.WriteMacros();

            // write the defines into the preferences amd make the preferences file the current preferences...
            Preferences.WritePS5Preferences();
            Common.WriteTargetOptions(runtime, "");

            // force the steam data creation, as the cpp only does it when this is referenced in a macro...
            Preferences.WriteSteamPreferences();

            var environment = Common.CreateDefaultEnvironment(runtime);

            environment["verbose"] = Common.Verbose;
            environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
            environment["targetFile"] = Common.ToLiteral(path);
            m_buildPath = path;
            Common.WriteToBuildFile(environment, "PS5 Package", _complete);
        }

        /// <summary>
        /// Two filters share the "PlayStation 5" label, one for .pkg and one for .ciso; the default
        /// name ends in .pkg and both are built with build_type "Package".
        /// </summary>
        private void SavePS5Package(string runtime, PackagingFunction _pf)
        {
            string filter = ".pkg";

            ISaveFileDialog sfd = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
            sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Package", "PlayStation 5"), "*.pkg"));
            sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Package", "PlayStation 5"), "*.ciso"));
            sfd.FileName = Common.ProjectName + filter;
            sfd.ShowDialog
            (
                delegate (object _a, object _b)
                {
                    string path = _a as string;
                    _pf(runtime, "Package", path, ProcessComplete);
                },
                delegate (FileError _a, string _c, Object _b)
                {
                    Log.WriteLine(eLog.Default, "Packaging cancelled");
                    Common.BuildActive = eBuildType.Nothing;
                }
            );
        }
        #endregion

        #region Switch
        /// <summary>
        /// SaveSwitchPackage is reached only when the incremental save reports success.
        /// </summary>
        internal void PackageSwitch(string runtime, PackagingFunction _pf)
        {
            IDE.SaveProjectIncremental( delegate( bool _result )
            {
                if( _result )
                {
                    SaveSwitchPackage(runtime,_pf);
                }
            });
        }

		/// <summary>
		/// Switch preferences are written before the target options; unlike the PS4 and PS5 builds,
		/// no Steam preferences are written.
		/// </summary>
		private void DoSwitchPackageBuild( string runtime, string build_type, string path, OnCmdCompletion _complete )
		{
            var _options = Common.GetPlatformOptions<GMSwitchOptions>();
            if (null == _options)
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}

			// update macros, write project
			Common.WriteMacros();

			// write the defines into the preferences amd make the preferences file the current preferences...
			Preferences.WriteSwitchPreferences();
			Common.WriteTargetOptions(runtime, "");

            var environment = Common.CreateDefaultEnvironment(runtime);

            environment["verbose"] = Common.Verbose;
			environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
			environment["targetFile"] = Common.ToLiteral( path );
            m_buildPath = path;
            Common.WriteToBuildFile(environment, "Switch Package", _complete);
		}

		/// <summary>
		/// Offers only the .nsp filter with a default name such as "Game.nsp" and builds with
		/// build_type "Package".
		/// </summary>
		private void SaveSwitchPackage(string runtime, PackagingFunction _pf)
		{
            string filter = ".nsp";

            ISaveFileDialog sfd = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
            sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Package", "Switch"), "*.nsp"));
            sfd.FileName = Common.ProjectName + filter;
            sfd.ShowDialog
            (
                delegate (object _a, object _b)
                {
                    string path = _a as string;
                    _pf(runtime, "Package", path, ProcessComplete);
                },
                delegate (FileError _a, string _c, Object _b)
                {
                    Log.WriteLine(eLog.Default, "Packaging cancelled");
                    Common.BuildActive = eBuildType.Nothing;
                }
            );
        }
		#endregion

		#region TVOS
		/// <summary>
		/// Mirrors the iOS build but takes the device from the "tvos" device manager and sets no
		/// targetFile, so ProcessComplete opens nothing afterwards.
		/// </summary>
		public void DoTVOSPackageBuild( string runtime, string build_type, string path, OnCmdCompletion _complete )
		{
			if (null == Common.GetPlatformOptions<GMtvOSOptions>())
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
				return;
			}

			// update macros, write project
			Common.WriteMacros();

			// write the defines into the preferences amd make the preferences file the current preferences...
			Common.WritetvOSTargetOptions( runtime );

			Preferences.WritetvOSPreferences();

			var environment = Common.CreateDefaultEnvironment( runtime );

			environment["compile_output_file_name"] = Common.ToLiteral( RalvoVel.Combine( Common.DestFolder( runtime ), Common.ProjectName + ".win" ) );
			environment["targetDevice"] = Common.ToLiteral( DeviceManager.GetPlatformDeviceManager( "tvos" ).BuildSelectedDeviceName );
			environment["lastTargetDevice"] = Common.ToLiteral( DeviceManager.GetPlatformDeviceManager( "tvos" ).BuildSelectedDeviceName );
            Common.WriteToBuildFile(environment, "tvos Package", _complete);
		}

		/// <summary>
		/// Starts the build directly after a successful save with the literal "no_path" and
		/// build_type "Package", without any dialog.
		/// </summary>
		internal void PackageTVOS( string runtime, PackagingFunction _pf )
		{
            IDE.SaveProjectIncremental(delegate (bool _success)
            {
                if (!_success)
                {
                    Common.BuildActive = eBuildType.Nothing;
                    PluginManager.DeactivateModule(this.GetType(), this);
                    return;
                }
                _pf(runtime, "Package", "no_path", ProcessComplete);
            });
		}
		#endregion

		#region WASM
		internal void PackageWASM( string _runtime, PackagingFunction _pf )
		{
			IDE.SaveProjectIncremental( delegate( bool _result )
			{
			} );
		}
		#endregion

		#region Windows
		/// <summary>
		/// After a successful save, the Windows packaging preference decides the format; when it is
		/// set to show a choice, OK selects the NSIS installer, CANCEL a zip, and any other result
		/// aborts and deactivates the module.
		/// </summary>
		internal void PackageWindows(string runtime, PackagingFunction _pf)
		{
            IDE.SaveProjectIncremental(delegate (bool _success)
            {
                if (!_success)
                {
            	    Common.BuildActive = eBuildType.Nothing;
            	    PluginManager.DeactivateModule(this.GetType(), this);
            	    return;
                }

                var _options = Common.GetPlatformOptions<GMWindowsOptions>();

            	Preferences.WindowsPackageChoice _packagingChoice = Preferences.windows_preferences.default_packaging_choice;
            	if (Preferences.WindowsPackageChoice.WindowsPackage_Show == _packagingChoice)
            	{
            		ConfirmDialog.ShowDialog
            			(
            				"WindowsPackageType",
            				delegate (ConfirmDialog.eResult _result)
            				{
            					switch (_result)
            					{
            						case ConfirmDialog.eResult.OK:
            							SavePackage(runtime, Preferences.WindowsPackageChoice.WindowsPackage_Nsis, _pf);
            							break;
            						case ConfirmDialog.eResult.CANCEL:
            							SavePackage(runtime, Preferences.WindowsPackageChoice.WindowsPackage_Zip, _pf);
            							break;
            						default:
            							Common.BuildActive = eBuildType.Nothing;
            							PluginManager.DeactivateModule(this.GetType(), this);
            							break;
            					}
            				},
            				null,
            				null,
            				"machine.Platform Settings.Windows.choice"
            			);
            	}
            	else
            	{
            		SavePackage(runtime, _packagingChoice, _pf);
            	}
            });
		}

		/// <summary>
		/// build_type from SavePackage gives task names "Windows PackageNsis" or "Windows
		/// PackageZip".
		/// </summary>
		private void DoWindowsPackageBuild( string runtime, string build_type, string path, OnCmdCompletion on_complete )
		{
			if (null == Common.GetPlatformOptions<GMWindowsOptions>())
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}

			// update macros, write project
			Common.WriteMacros();

			// write the defines into the preferences amd make the preferences file the current preferences...
			Common.WriteTargetOptions(runtime, "");
			Preferences.WriteWindowsPreferences();

			// force the steam data creation, as the cpp only does it when this is referenced in a macro...
			Preferences.WriteSteamPreferences();

			var environment = Common.CreateDefaultEnvironment( runtime );

			environment["verbose"] = Common.Verbose;
			environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
			environment["targetFile"] = Common.ToLiteral( path );
            m_buildPath = path;
            Common.WriteToBuildFile(environment, string.Format("Windows {0}", build_type), on_complete);
		}

		/// <summary>
		/// Defaults to a zip with the compressed-app label; the NSIS choice switches to an .exe
		/// with the installer label. Project "Game" therefore proposes "Game.zip" or "Game.exe",
		/// built as "PackageZip" or "PackageNsis".
		/// </summary>
		private void SavePackage(string runtime, Preferences.WindowsPackageChoice _type, PackagingFunction _pf)
		{
			string extension = ".zip";
			string filter = Language.GetString("FileFilters_CompressedApp");
			if (Preferences.WindowsPackageChoice.WindowsPackage_Nsis == _type)
			{
				extension = ".exe";
				filter = Language.GetString("FileFilters_Installer", "Windows NSIS");
			}
			ISaveFileDialog sfd = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
			sfd.Filters.Add(new Tuple<string, string>(filter, "*" + extension));
			sfd.FileName = Common.ProjectName + extension;
			sfd.ShowDialog
			(
				delegate(object _a, object _b)
				{
					string path = _a as string;
					switch (_type)
					{
						case Preferences.WindowsPackageChoice.WindowsPackage_Nsis:
							_pf(runtime, "PackageNsis", path, ProcessComplete);
							break;
						case Preferences.WindowsPackageChoice.WindowsPackage_Zip:
							_pf(runtime, "PackageZip", path, ProcessComplete);
							break;
					}
				},
				delegate(FileError _a, string _c, Object _b)
				{
					Log.WriteLine(eLog.Default, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				}
			);
		}
		#endregion

		#region XboxSeriesXS
		/// <summary>
		/// The deploy flag is written with bool.ToString, so the build receives "True" or "False".
		/// The task name joins "XboxSeriesXS " with build_type, for example "XboxSeriesXS
		/// PackageDevXboxOne".
		/// </summary>
		internal void DoXboxSeriesXSPackageBuild(string runtime, string build_type, string path, OnCmdCompletion _complete)
		{
			if (null == Common.GetPlatformOptions<GMXboxSeriesXSOptions>())
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				Common.BuildActive = eBuildType.Nothing;
			}

			Common.WriteMacros();

			// write the defines into the preferences amd make the preferences file the current preferences...
			Preferences.WriteXboxSeriesXSPreferences();
			Common.WriteTargetOptions(runtime, "");

			var environment = Common.CreateDefaultEnvironment( runtime );

			environment["verbose"] = Common.Verbose;
			environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
			environment["targetFile"] = Common.ToLiteral( path );
			environment["deploy_dev_package"] = m_deployDevPackage.ToString();
			m_buildPath = path;
            Common.WriteToBuildFile(environment, "XboxSeriesXS " + build_type, _complete);
		}

		/// <summary>
		/// Always asks for the package kind, with no stored preference: OK selects a development
		/// package, CANCEL a submission package, and any other result resets BuildActive.
		/// </summary>
		internal void PackageXboxSeriesXS( string runtime, PackagingFunction _pf )
		{
			IDE.SaveProjectIncremental(delegate (bool _success)
			{
				if (!_success)
				{
					Common.BuildActive = eBuildType.Nothing;
					PluginManager.DeactivateModule(this.GetType(), this);
					return;
				}

				ConfirmDialog.ShowDialog(
					"XboxSeriesXSPackageType",
					delegate (ConfirmDialog.eResult _result)
					{
						switch (_result)
						{
							case ConfirmDialog.eResult.OK:
								ChooseXboxSeriesXSConsoleType(
									runtime,
									Preferences.XboxSeriesXSPackageChoice.XboxSeriesXSPackage_Dev,
									_pf);
								break;
							case ConfirmDialog.eResult.CANCEL:
								ChooseXboxSeriesXSConsoleType(
									runtime,
									Preferences.XboxSeriesXSPackageChoice.XboxSeriesXSPackage_Submission,
									_pf);
								break;
							default:
								ResetBuildState();
								break;
						}
					}
				);
			});
		}

		/// <summary>
		/// Second dialog choosing the console. The package kind gives the prefix and GetBuildType
		/// appends the console, so a development package with OK gives "PackageDevXboxOne" and a
		/// submission package with CANCEL gives "PackageSubmissionXboxSeriesXS". A null result
		/// means GetBuildType has already reset the build state.
		/// </summary>
		private void ChooseXboxSeriesXSConsoleType(string runtime, Preferences.XboxSeriesXSPackageChoice _type, PackagingFunction _pf)
		{
			ConfirmDialog.ShowDialog(
				"XboxSeriesXSConsoleType",
				delegate (ConfirmDialog.eResult _result)
				{
					var build_prefix = "";
					switch (_type)
					{
						case Preferences.XboxSeriesXSPackageChoice.XboxSeriesXSPackage_Dev:
							build_prefix = "PackageDev";
							break;
						case Preferences.XboxSeriesXSPackageChoice.XboxSeriesXSPackage_Submission:
							build_prefix = "PackageSubmission";
							break;
						default:
							build_prefix = "";
							break;
					}
					var build_type = GetBuildType(_result, build_prefix);
					if (null != build_type)
					{
						RequestDeploymentFlag(_type,
							delegate()
							{
								SaveXboxSeriesXSPackage(runtime, build_type, _pf);
							}
						);
					}
				}
			);
		}

		/// <summary>
		/// OK appends "XboxOne", CANCEL appends "XboxSeriesXS"; any other result resets BuildActive
		/// and returns null so the caller stops.
		/// </summary>
		private static string GetBuildType(ConfirmDialog.eResult _result, string build_prefix)
		{
			switch (_result)
			{
				case ConfirmDialog.eResult.OK:
					return build_prefix + "XboxOne";
				case ConfirmDialog.eResult.CANCEL:
					return build_prefix + "XboxSeriesXS";
				default:
					ResetBuildState();
					return null;
			}
		}

		/// <summary>
		/// The filter accepts "*.*" while the default name ends in ".xboxseriesxs-pkg", so any file
		/// name can be chosen; the build_type built by the console dialog is passed through
		/// unchanged.
		/// </summary>
		private void SaveXboxSeriesXSPackage(string runtime, string build_type, PackagingFunction _pf)
		{
			string filter = ".xboxseriesxs-pkg";

			ISaveFileDialog sfd = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
			sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Package", "XboxSeriesXS"), "*.*"));
			sfd.FileName = Common.ProjectName + filter;
			sfd.ShowDialog
			(
				delegate (object _a, object _b)
				{
					string _path = _a as string;
					_pf(runtime, build_type, _path, ProcessComplete);
				},
				delegate (FileError _a, string _c, Object _b)
				{
					Log.WriteLine(eLog.Default, "Packaging cancelled");
					Common.BuildActive = eBuildType.Nothing;
				}
			);
		}

		/// <summary>
		/// Submission packages skip the question and continue at once. For development packages
		/// CLOSE aborts, OK sets the deploy flag to true, and any other result sets it to false
		/// before continuing.
		/// </summary>
		private void RequestDeploymentFlag(Preferences.XboxSeriesXSPackageChoice packageChoice, Action onCompleted)
		{
			if (packageChoice == Preferences.XboxSeriesXSPackageChoice.XboxSeriesXSPackage_Submission)
			{
				onCompleted();
				return;
			}

			ConfirmDialog.ShowDialog(
				"YesNoCancelDialog",
				delegate (ConfirmDialog.eResult result)
				{
					if (ConfirmDialog.eResult.CLOSE == result)
					{
						ResetBuildState();
						return;
					}

					m_deployDevPackage = ConfirmDialog.eResult.OK == result;

					onCompleted();
				},
				"xbox_package_deploy",
				"Dialog_Confirm",
				"machine.Platform Settings.Xbox Series XS.deploy_development_package");
		}

		/// <summary>
		/// Only returns BuildActive to Nothing; the module itself stays active.
		/// </summary>
		private static void ResetBuildState()
		{
			Common.BuildActive = eBuildType.Nothing;
		}
		#endregion
	}
}
