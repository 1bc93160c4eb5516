/*
 * Runs the IDE side of a build: it checks the loaded project and the chosen target platform,
 * builds an environment dictionary for the build, writes it to a build file and starts the tool at
 * ${igor_path} as a tracked child process. The BuildActive setter is the centre of this. Under a
 * lock it compares the old and new build states. Entering a build takes a snapshot of the expanded
 * macros and picks a fresh random output suffix; leaving one removes drive mappings, drops the
 * snapshot and fires the completion commands. Some platform checks set RequiresSubst, which
 * CreateDefaultEnvironment reads, so those checks must run first. Other helpers write macros and
 * target-device options as JSON, detect devices through the same tool, and refresh platform
 * preference visibility after a licence change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Xml;
using Core.CoreOS.FileAPI;	//  for FileOpErrorCallback
using SolbeTec;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.Utils;
using SolbeTec.Plugins;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.User;
using SolbeTec.Runtime;

using SolbeTec.Plugins.MiscPlugins.ErrorParsing;
using Core.CoreOS;
using Core.CoreOS.System;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    // Common
    internal static class Common
    {
		#region State

		/// <summary>
		/// The only Android configuration warning on screen; while it is set, later Android
		/// problems go to the console but open no second dialog. Its OnDestroyed handler clears it.
		/// </summary>
		public static MessageDialog AndroidMessage;
		/// <summary>
		/// The single open legal-information prompt from CheckSwitchPlatformSettings; it is set to
		/// null again when the dialog is destroyed, so only one such prompt exists at a time.
		/// </summary>
		public static ConfirmDialog SwitchConfirm;

		#region Build Tracking

		/// <summary>
		/// Used only as the monitor object for the lock statement in the BuildActive setter, so
		/// that concurrent setters cannot interleave their state transitions.
		/// </summary>
		private static System.Threading.Mutex mBuildMutex = new System.Threading.Mutex();	//  synchronizing build updates

		// used by non-ios builds
		internal static bool RequiresSubst = false;

		// the build we are doing, right now
		private static eBuildType mBuildActive = eBuildType.Nothing;
        /// <summary>
        /// The reads are not locked. Writes go through UpdateBuildStatus first, so that it can
        /// compare the outgoing value with the incoming one.
        /// </summary>
        internal static eBuildType BuildActive
        {
			get
			{
				return mBuildActive;
			}
			set
			{
				lock (mBuildMutex)
				{
					// Must run before the assignment: UpdateBuildStatus decides between start and
					// finish work by reading mBuildActive, which still holds the previous state
					// here.
					UpdateBuildStatus(value);
					mBuildActive = value;
				}
			}
		}

		/// <summary>
		/// Chooses the side effects of a state change from the pair (old, new). If the old state is
		/// idle (Nothing or PrePackage) and the new one is a real build, the build is started. If
		/// the old state is idle and the new one is idle or a stop, nothing starts. If the old
		/// state was anything else, the build is finished, whatever the new value is. A Stopping
		/// value also terminates the process.
		/// </summary>
		private static void UpdateBuildStatus(eBuildType value)
		{
			if (mBuildActive == eBuildType.Nothing || mBuildActive == eBuildType.PrePackage)
			{
				// These values do not start a build from idle. For example, a Nothing→ForceStop
				// change, made by the completion handler after a failed exit, triggers none of the
				// start or finish work.
				if (value == eBuildType.Nothing || value == eBuildType.Stopping || value == eBuildType.PrePackage || value == eBuildType.ForceStop)
				{
					// With a remote stop action present, the macros are captured even when
					// stopping from idle, presumably so that a stop routine can expand them.
					// Otherwise Macros stays null.
					if (value == eBuildType.Stopping && StopProgram.StopRemoteAction != null)
					{
						AssignMacros();
					}
				}
				else
				{
					if (value == eBuildType.Package)
					{
						PackageProgram.SendBuildEvent();
					}
					if (value == eBuildType.Run)
					{
						LogRunAnalytic();
					}
					// The macro snapshot taken here is what TempDirectory, RuntimeLocation,
					// DestFolder and MapPath read for the rest of the build. The drive mappings
					// later rewrite entries in this same dictionary.
					AssignMacros();
					// A new suffix for each build start keeps DestFolder unique per run. It is
					// formatted as hex, so 255 becomes "FF".
					DestRandom = mDestRandom.Next();
					Command.execute("build_started", value);
				}
			}
			else
			{
				// Leaving any non-idle state undoes the work of build start in reverse: the subst
				// drives are removed first, then the macro snapshot is dropped, so later path
				// lookups fall back to a fresh expansion.
				UnmapLongPaths();
				CleanMacros();
				Command.execute("build_finished");
				Command.execute("build_completed");
			}

			// Runs after either branch above. A stop always kills a live process and clears
			// BuildProcess, which in turn calls IDE.EndBuildProcess through the BuildProcess
			// setter.
			if (eBuildType.Stopping == value)
			{
				if (BuildProcess != null)
				{
					if (!BuildProcess.HasExited)
					{
						BuildProcess.Terminate();
					}
					BuildProcess = null;
				}
			}
		}

		private static CmdProcess mBuildProcess = null;
		/// <summary>
		/// The setter keeps IDE.BeginBuildProcess and IDE.EndBuildProcess paired. Replacing a
		/// non-null process ends the old one before the new one begins, and assigning null only
		/// ends it.
		/// </summary>
		internal static CmdProcess BuildProcess
		{
			get
			{
				return mBuildProcess;
			}
			set
			{
				if (mBuildProcess != null)
				{
					IDE.EndBuildProcess();
				}
				mBuildProcess = value;
				if (mBuildProcess != null)
				{
					IDE.BeginBuildProcess();
				}
			}
		}

		internal static bool IsDebug { get; set; }
		/// <summary>
		/// Strips the ${ and } wrapper to get the bare macro name, for example
		/// "asset_compiler_cache_directory". These names are the keys of the Macros dictionary that
		/// MapPath rewrites.
		/// </summary>
		static string AssetCompilerMacroKey { get { return "${asset_compiler_cache_directory}".Replace("${", "").Replace("}", ""); } }
		static string TempDirectoryMacroKey { get { return "${temp_directory}".Replace("${", "").Replace("}", ""); } }
		static string RuntimeLocationMacroKey { get { return "${runtimeLocation}".Replace("${", "").Replace("}", ""); } }
		/// <summary>
		/// Each read performs a fresh macro expansion, so these properties reflect the current
		/// project rather than the build-start snapshot.
		/// </summary>
		internal static string ProjectFullFilename { get { return MacroExpansion.Expand("${project_full_filename}"); } }
		internal static string ProjectName { get { return MacroExpansion.Expand("${project_name}"); } }

		/// <summary>
		/// Shared generator for DestRandom. DestRandom itself stays 0 until the first build start
		/// assigns it.
		/// </summary>
		private static Random mDestRandom = new Random();
		internal static int DestRandom = 0;

		/// <summary>
		/// Builds a per-run output folder under the temp directory. The temp directory comes from
		/// the snapshot when there is one, so it is the subst drive after mapping. Example: project
		/// "My Game", DestRandom 255 and runtime "VM" give the leaf "My_Game_FF_VM", combined with
		/// the temp directory and then expanded.
		/// </summary>
		internal static string DestFolder(string runtime)
		{
			// use unmapped temp directory static reference here? not a lot going on here, so I don't think it's worth the complexity
			string temp_directory = "${temp_directory}";
			if (Macros != null)
			{
				string macroed_temp_directory = string.Empty;
				// TryGetValue resets the out value on a miss, so temp_directory is only replaced
				// when the key is actually present.
				if (Macros.TryGetValue(TempDirectoryMacroKey, out macroed_temp_directory))
				{
					temp_directory = macroed_temp_directory;
				}
			}
			return MacroExpansion.Expand(RalvoVel.Combine(temp_directory, ProjectName.Replace(" ", "_") + "_" + DestRandom.ToString("X") + "_" + runtime));
		}

		/// <summary>
		/// Prefers the snapshot value, which MapPath may have replaced with a drive root such as
		/// "Z:/". Outside a build it expands the macro directly.
		/// </summary>
		internal static string TempDirectory
		{
			get
			{
				if (Macros != null)
				{
					string mappedTempDirectory = string.Empty;
					if (Macros.TryGetValue(TempDirectoryMacroKey, out mappedTempDirectory))
					{
						return mappedTempDirectory;
					}
				}
				return MacroExpansion.Expand("${temp_directory}");
			}
		}

		/// <summary>
		/// Always the real expanded path, ignoring any subst mapping. It is passed to the build as
		/// tempFolderUnmapped next to the possibly mapped tempFolder.
		/// </summary>
		internal static string TempDirectoryUnmapped
		{
			get
			{
				return MacroExpansion.Expand("${temp_directory}");
			}
		}

		/// <summary>
		/// Same lookup order as TempDirectory: first the mapped snapshot value, then a live
		/// expansion.
		/// </summary>
		internal static string RuntimeLocation
		{
			get
			{
				if (Macros != null)
				{
					string mappedRuntimeLocation = string.Empty;
					if(Macros.TryGetValue(RuntimeLocationMacroKey, out mappedRuntimeLocation))
					{
						return mappedRuntimeLocation;
					}
				}
				return MacroExpansion.Expand("${runtimeLocation}");
			}
		}

		/// <summary>
		/// These paths all sit inside the project's folder in the asset compiler cache, where
		/// WriteMacros, WriteTargetOptions and the build tool expect to find them.
		/// </summary>
		internal static string CurrentMacrosPath { get { return RalvoVel.Combine(AssetCompileCache, "macros.json"); } }

		internal static string OptionsIniPath(string runtime) { return RalvoVel.Combine(DestFolder(runtime), "options.ini"); }
		internal static string PreferencesPath { get { return RalvoVel.Combine(AssetCompileCache, "preferences.json"); } }
		internal static string TargetOptions { get { return MacroExpansion.Expand(RalvoVel.Combine(AssetCompileCache, "targetoptions.json")); } }

		internal static string AssetCompileCache { get { return MacroExpansion.Expand(RalvoVel.Combine("${asset_compiler_cache_directory}", "${project_cache_directory_name}")); } }
        internal static string UserDirectory { get { return MacroExpansion.Expand("${user_directory}"); } }
		/// <summary>
		/// Expands ${temp_directory} live, never from the snapshot, so the build file is never
		/// written to a subst drive.
		/// </summary>
		internal static string BuildFilename { get { return MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", "build.bff")); } }
		/// <summary>
		/// Yields the string "True" or "False" from the preference, with false as the default.
		/// </summary>
		internal static string Verbose { get { return PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowVerboseCommands", false).ToString(); } }

		#endregion

		#endregion

		#region APIs

		#region Analytics

		/// <summary>
		/// Reports a run or debug launch. The "Test" pseudo-platform is replaced by the real
		/// platform under test before anything is logged. Debug runs send an extra event with
		/// platform, runtime, device and project name.
		/// </summary>
		private static void LogRunAnalytic()
		{
			string platform = TargetManager.Platform;
			if (TargetManager.Platform == "Test")
				platform = TargetManager.TestPlatform_Actual;

			bool debug = IsDebug;
			IDE.LogRunAnalytic(platform, TargetManager.Runtime, debug);

			if (debug)
			{
				string[] tParams = new string[]
				{
					"platform", platform,
					"runtime", TargetManager.Runtime,
					"device", TargetManager.Device,
					"projectName", MacroExpansion.Expand("${project_name}")
				};
				IDE.Analytics_Send("Debug", tParams);
			}

			// Profile analytics
			if (debug)
				IDE.Analytics.ProfileUnion("Module Debug", $"[ \"{ platform}\" ]");
			else
				IDE.Analytics.ProfileUnion("Module Run", $"[ \"{platform}\" ]");
		}
        #endregion

		/// <summary>
		/// Takes a full copy of the current macro expansions. This is the dictionary that the
		/// mapping code and path properties read and write during a build.
		/// </summary>
		private static void AssignMacros()
		{
			Macros = MacroExpansion.GetMacros();
		}

		private static void CleanMacros()
		{
			Macros = null;
		}

		// Long path mitigation: paths are mapped to a free drive letter with subst, and the mappings are removed when the build finishes.
		private static char GetFreeDriveLetter()
		{
			// Searches from Z down to B and returns the first letter with no drive whose name
			// starts with "X:\". It returns '\0' if every letter is taken or enumerating drives
			// throws.
			try
			{
				char driveLetter = 'Z'; // We're looking for free drive letters, lets start at Z. Usage from macOS or Linux not supported
				DriveInfo[] allDrives = DriveInfo.GetDrives();
				do
				{
					// Compares by name prefix, so a drive reported as "Y:\" marks Y as taken.
					if (allDrives.FirstOrDefault(d => d.Name.StartsWith(driveLetter + ":\\")) == null)
					{
						return driveLetter;
					}
					driveLetter--;
				}
				while (driveLetter != 'A');
			}
			catch { }
			return '\0';
		}

		/// <summary>
		/// Maps the snapshot path stored under _macroName to a free drive letter with subst. On
		/// success the snapshot entry becomes, for example, "Z:/". Requires Macros to be assigned
		/// and to contain the key, and MappedPaths to be non-null; a missing key makes the indexer
		/// throw.
		/// </summary>
		private static char MapPath(string _macroName)
		{
			string retVal = string.Empty;
			char driveLetter = GetFreeDriveLetter();
			if (driveLetter != '\0')
			{
				string cmd = string.Format("/c subst {0}: \"{1}\"", driveLetter, Macros[_macroName]);
				// Runs cmd synchronously and compares its result with 0. Any non-negative result
				// counts as success.
				int result = (new CmdProcess("cmd", cmd, eOutputStream.Output, true)
					.Run(true, null, 0)).CompareTo(0);
				if (result >= 0)
				{
					// From here on the path properties see the drive root instead of the long
					// path. The entry is also recorded so that UnmapLongPaths can remove it at
					// build end.
					retVal = driveLetter + ":/";
					Macros[_macroName] = retVal;
					MappedPaths.Add(retVal);
					return driveLetter;
				}
			}
			return '\0';
		}

		/// <summary>
		/// Only the first character of the stored root, the drive letter, is used. "Z:/" becomes
		/// "subst Z: /d".
		/// </summary>
		private static void UnmapPath(string _mappedPath)
		{
			string cmd = string.Format("/c subst {0}: /d", _mappedPath[0]);
			new CmdProcess("cmd", cmd, eOutputStream.Output, true)
				.Run(true, null, 0);
		}

		/// <summary>
		/// Called when a build finishes. Null MappedPaths means no mapping was set up, and
		/// resetting to null afterwards makes a second call do nothing.
		/// </summary>
		private static void UnmapLongPaths()
		{
			if (MappedPaths != null)
			{
				foreach (var mp in MappedPaths)
				{
					UnmapPath(mp);
				}
				MappedPaths = null;
			}
		}

		/// <summary>
		/// The build-time macro snapshot. It is null outside a build unless WriteMacros or the
		/// stopping path assigned it.
		/// </summary>
		private static Dictionary<string, string> Macros = null;
		/// <summary>
		/// Drive roots created by MapPath. It is only allocated when RequiresSubst is set, so it
		/// stays null for builds without subst.
		/// </summary>
		private static List<string> MappedPaths = null;

		/// <summary>
		/// Builds the key/value set that WriteToBuildFile serializes for the build tool. Mapping
		/// must come before filling the dictionary: tempFolder, runtimeLocation and outputFolder
		/// read the snapshot and so pick up the drive roots, while tempFolderUnmapped keeps the
		/// real path. Dictionary.Add throws on a duplicate key, so each key appears once.
		/// </summary>
		internal static Dictionary<string, string> CreateDefaultEnvironment(string runtime)
		{
			// It's pre-expanded because it's a fixed cost required for all build sub-targets and saves a few ms.
			Environment.SetEnvironmentVariable("GMAssetLogLoc", AssetCompileCache);

			// This is not a great mechanism, but is based on the existing approach...
			Uri currentAssembly = new Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase);

			string platform = TargetManager.Platform;
			if (TargetManager.Platform == "Test")
				platform = TargetManager.TestPlatform_Actual;

			GMProject project = ProjectInfo.Current;
			// The parent configurations are reversed before joining. A list [a, b] is written as
			// "b,a".
			List<string> parents_list = project.GetConfigParents(project.config);
			parents_list.Reverse();
			string configParents = string.Join(",", parents_list);

			// RequiresSubst is left over from the last platform check that set it. Each of the
			// three macros is mapped independently, and one that finds no free letter keeps its
			// long path.
			if (RequiresSubst)
			{
				MappedPaths = new List<string>();
				MapPath(AssetCompilerMacroKey);
				MapPath(TempDirectoryMacroKey);
				MapPath(RuntimeLocationMacroKey);
			}

			Dictionary<string, string> env = new Dictionary<string, string>();
			env.Add("targetFile", "");
			env.Add("assetCompiler", "");
			env.Add("debug", "False");
			env.Add("rerun", "False");
			env.Add("compile_output_file_name", "");
			env.Add("useShaders", "True");
			env.Add("steamOptions", ToLiteral(MacroExpansion.Expand(Preferences.SteamOptionsPath)));
			env.Add("config", ToLiteral(ProjectInfo.Current.config));
			env.Add("configParents", ToLiteral(configParents));
			// DestFolder reads DestRandom, so this path only matches the one used elsewhere in the
			// same build if it is called after the build start has picked the suffix.
			env.Add("outputFolder", ToLiteral(DestFolder(runtime)));
			env.Add("projectName", ToLiteral(ProjectName));
			env.Add("macros", ToLiteral(CurrentMacrosPath));
			env.Add("projectDir", ToLiteral(MacroExpansion.Expand("${project_dir}")));
			env.Add("preferences", ToLiteral(MacroExpansion.Expand(PreferencesPath)));
			// This is the only path entry not passed through ToLiteral; since ToLiteral returns
			// its input unchanged, the result is the same either way.
			env.Add("projectPath", MacroExpansion.Expand("${project_full_filename}"));
			env.Add("tempFolder", ToLiteral(TempDirectory));
			env.Add("tempFolderUnmapped", ToLiteral(TempDirectoryUnmapped));
			env.Add("userDir", ToLiteral(UserDirectory));
			env.Add("runtimeLocation", ToLiteral(RuntimeLocation));
			env.Add("targetOptions", ToLiteral(TargetOptions));
			// The index uses the resolved platform, so "Test" resolves to the actual test
			// platform's mask.
			env.Add("targetMask", Targets.TargetMask[platform].ToString());
			// The entry assembly's CodeBase is a URI. LocalPath turns it into a file path, and
			// FileInfo normalises it to a full path.
			env.Add("applicationPath", ToLiteral(new FileInfo(currentAssembly.LocalPath).FullName));

			return env;
		}

		/// <summary>
		/// Writes the environment as JSON to BuildFilename and then starts the tool with it. Each
		/// step runs in the callback of the one before: create folder, write file, verify, launch.
		/// A failure at any step logs a critical line and stops with no process started. _env is
		/// modified here, gaining the port entries.
		/// </summary>
		internal static void WriteToBuildFile(Dictionary<string, string> _env, string _command, CmdProcess.OnCmdCompletion _onComplete, bool resetBuildState = true)
		{
			// The indexer is used rather than Add, so these keys overwrite any value a caller
			// already put in.
			_env["helpPort"] = PreferencesManager.GetSetting<int>("machine.General Settings.Help.WebServerPort").ToString();
			_env["debuggerPort"] = PreferencesManager.GetSetting<int>("machine.General Settings.Debugging.DebuggerPort").ToString();

			string output = SolbeTec.Core.Utils.FileAPI.JsonHelper.SerializeObject(_env, true, true);
			FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(BuildFilename), delegate (object _create_result, object _create_userData) {
				FileSystem.WriteText(BuildFilename, output, delegate (object _result, object _userData) {
					bool commandShowLog = PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);
					int maxParallelJobs = PreferencesManager.Get<int>("machine.General Settings.Compiling.MaxParallelJobs", false);

					// Internal developers skip the signature check. Everyone else gets no build at
					// all if the tool fails verification, and BuildActive is left as it was.
					if (!IDE.CurrentUser.InternalDeveloper && !WinTrust.VerifySecurity(MacroExpansion.Expand("${igor_path}"), "Sample Studio Inc"))
					{
						Log.WriteLine(eLog.Critical, "Corrupt or damaged GameMaker build tools.");
						return;	
					}

					// Run igor build
					string igorArgs = string.Format("-j={2} {3} -options=\"{0}\" {1} -- " + _command, BuildFilename, commandShowLog ? "-v" : "-q", maxParallelJobs, AssetCompilerOption());

					// The MQTT connect option is prepended only when the feature is enabled and at
					// least one device has RunFlag set.
					if (IDE.IsFeatureEnabled("mqtt") && IDE.MqttDevices.Count > 0)
					{
						StringBuilder devices = new StringBuilder();
						int deviceCount = 0;

						foreach (var device in IDE.MqttDevices)
						{
							if (device.RunFlag)
							{
								if (deviceCount > 0)
									devices.Append(";");

								deviceCount++;
								devices.Append(device.ID);
							}
						}

						if (deviceCount > 0)
						{
							igorArgs = $"-mqtt={IDE.MqttConnectString} {igorArgs}";
						}
					}

					// Assigning BuildProcess calls IDE.BeginBuildProcess, and the handler below
					// assigns null again when the process completes.
					BuildProcess = new CmdProcess(MacroExpansion.Expand("${igor_path}"), 
						igorArgs, eOutputStream.Output | eOutputStream.Output, commandShowLog);
					// This handler is registered before the caller's _onComplete. It adjusts the
					// build state on exit: a non-zero exit while already idle, or exit code -1
					// while stopping, counts as a forced stop. A forced stop suppresses the normal
					// reset to Nothing.
					BuildProcess.OnCompletion.DoEveryTime((_exitcode) =>
					{
						if ((_exitcode != 0 && BuildActive == eBuildType.Nothing) ||
							(_exitcode == -1 && BuildActive == eBuildType.Stopping))
						{
							// The captured flag is changed for good. Because the handler runs on
							// every completion, later completions of this same process also skip
							// the reset.
							resetBuildState = false;
							BuildActive = eBuildType.ForceStop;
						}

						if (resetBuildState)
							BuildActive = eBuildType.Nothing;

						BuildProcess = null;
					});
					BuildProcess.OnCompletion.DoEveryTime(_onComplete);
					BuildProcess.RunAsync(true);
				}, delegate (FileError _result, string _message, object _userData) {
					Log.WriteLine(eLog.Critical, string.Format("Failed to write \"{0}\"", BuildFilename));
					Log.WriteLine(eLog.Critical, _message);
				}, eFileMode.Create);
			}, delegate (FileError _result, string _message, object _userData) {
				Log.WriteLine(eLog.Critical, string.Format("Failed to create folder for \"{0}\"", BuildFilename));
				Log.WriteLine(eLog.Critical, _message);
			});
		}

		/// <summary>
		/// Returns "-ac=/cins" when case-insensitive mode is on, otherwise "". The value fills the
		/// {3} slot of the tool's arguments.
		/// </summary>
		static string AssetCompilerOption()
        {
			//If we are in case-insensitive mode, we run the asset-compiler with the /cins arguments.
			//The /cins argument instructs the AssetCompiler to raise an error message and fail the build should it encounter resource names which have different letter cases.
			if (PreferencesManager.Get<bool>("machine.General Settings.CaseInsensitiveMode", false))
				return "-ac=/cins";

			return "";
        }

		/// <summary>
		/// A second build path that runs the _env["yypc"] executable with a long argument list
		/// instead of writing a build file. Every key read below must be present in _env, or the
		/// indexer throws inside the folder-creation callback. Output goes to a Build folder beside
		/// the project file.
		/// </summary>
		internal static void WriteToCronusBuildFile(Dictionary<string, string> _env, bool _debugToolchain, string _command, CmdProcess.OnCmdCompletion _onComplete, bool resetBuildState = true)
		{
			string cronusToolchainDir = RalvoVel.GetFullPath(Preferences.cronus_platform_preferences.cronus_toolchain_path);
			// The toolchain directory gains a Debug or Release subfolder and then bin. Debug is
			// chosen by _debugToolchain, not by the game's debug flag.
			string cronusToolchainBinDir = RalvoVel.Combine(cronusToolchainDir, _debugToolchain ? "Debug" : "Release", "bin");
			string outputDir = RalvoVel.Combine(RalvoVel.GetDirectoryName(MacroExpansion.Expand("${project_full_filename}")), "Build");
			string templatePath = RalvoVel.Combine(cronusToolchainBinDir, "cmake-project-template");

			FileSystem.CreateDirectory(outputDir, delegate (object _create_result, object _create_userData)
			{
				bool commandShowLog = PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);
				// The game's debug flag is stored in the dictionary as the string "True". Any
				// other value counts as a release run and selects build-run mode and the Release
				// script build type.
				bool asDebug = _env["debug"] == "True";

				string yypc_args = string.Format("\"{0}\" -o \"{1}\" -t \"{2}\" -toolchain=\"{3}\" {4} -build-type={5} -mode={6} -script-build-type={7} -target-triple={8} -cmake-path=\"{9}\" -generator=\"{10}\" -generator-path=\"{11}\" -clang-path=\"{12}\" -asset-compiler=\"{13}\" -asset-compiler-args=\"{14}\" -cache-dir=\"{15}\" {16} {17}",
					MacroExpansion.Expand("${project_full_filename}"),
					outputDir,
					templatePath,
					cronusToolchainDir, commandShowLog ? "-v" : "",
					_debugToolchain ? "Debug" : "Release", asDebug ? "build-debug" : "build-run", asDebug ? "Debug" : "Release",
					_env["target-triple"], _env["cmake"], _env["generator"], _env["generator-path"], _env["clang"], _env["asset-compiler"], _env["asset-compiler-args"], _env["cache-dir"], _env["args"], _env["gmc-args"]);

				BuildProcess = new CmdProcess(_env["yypc"], yypc_args, eOutputStream.Output | eOutputStream.Output, commandShowLog);
				// Unlike WriteToBuildFile, the exit code is ignored here. The state is reset
				// whenever resetBuildState is true and no forced stop is signalled.
				BuildProcess.OnCompletion.DoEveryTime(delegate (int _exitcode)
				{
					if (resetBuildState)
						BuildActive = eBuildType.Nothing;

					BuildProcess = null;
				});
				BuildProcess.OnCompletion.DoEveryTime(_onComplete);
				BuildProcess.RunAsync(true);
			}, delegate (FileError _result, string _message, object _userData)
			{
				Log.WriteLine(eLog.Critical, string.Format("Failed to create folder for \"{0}\"", BuildFilename));
				Log.WriteLine(eLog.Critical, _message);
			});
		}

		/// <summary>
		/// Returns its input unchanged. The environment values that pass through it are therefore
		/// stored exactly as expanded.
		/// </summary>
		internal static string ToLiteral(string input)
		{
			return input;
		}
		internal static GMMainOptions GetMainOptions()
		{
			return ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions();
		}
		/// <summary>
		/// Called with T = GMOptionsBase, it maps the current platform ("Test" resolved to the
		/// platform under test) to a concrete options type and calls itself with that type. Called
		/// with a concrete type, it returns the licensed options object whose runtime type equals T
		/// exactly. Subclasses do not match.
		/// </summary>
		internal static T GetPlatformOptions<T>() where T : GMOptionsBase
		{
			if(typeof(T) == typeof(GMOptionsBase))
			{
				string targetPlatform = TargetManager.Platform.ToLower();
				if ("Test".ToLower() == targetPlatform)
				{
					targetPlatform = TargetManager.TestPlatform_Actual.ToLower();
				}

				// Each branch returns the recursive result directly. A missing licence is logged
				// once by the inner call, and the outer call just passes back null.
				if ("android" == targetPlatform)
				{
					return GetPlatformOptions<GMAndroidOptions>() as T;
				}
				else if ("html5" == targetPlatform)
				{
					return GetPlatformOptions<GMHtml5Options>() as T;
				}
				else if ("ios" == targetPlatform)
				{
					return GetPlatformOptions<GMiOSOptions>() as T;
				}
				else if ("linux" == targetPlatform)
				{
					return GetPlatformOptions<GMLinuxOptions>() as T;
				}
				else if ("mac" == targetPlatform)
				{
					return GetPlatformOptions<GMMacOptions>() as T;
				}
				else if ("ps4" == targetPlatform)
				{
					return GetPlatformOptions<GMPS4Options>() as T;
				}
				else if ("ps5" == targetPlatform)
				{
					return GetPlatformOptions<GMPS5Options>() as T;
				}
				else if ("tvos" == targetPlatform)
				{
					return GetPlatformOptions<GMtvOSOptions>() as T;
				}
				else if ("windows" == targetPlatform)
				{
					return GetPlatformOptions<GMWindowsOptions>() as T;
				}
				else if ("xboxseriesxs" == targetPlatform)
				{
					return GetPlatformOptions<GMXboxSeriesXSOptions>() as T;
				}
				else if ("switch" == targetPlatform)
				{
					return GetPlatformOptions<GMSwitchOptions>() as T;
				}
				else if ("wasm" == targetPlatform)
				{
					return GetPlatformOptions<GMWasmOptions>() as T;
				}
				else if ("tormevia" == targetPlatform)
				{
					return GetPlatformOptions<GMTormeViaOptions>() as T;
				}
			}
			else
			{
				var options = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();
				foreach(var o in options)
				{
					if(o.GetType() == typeof(T))
					{
						return o as T;
					}
				}
			}

			// Reached for an unknown platform name or when no licensed options object has the
			// requested type. Callers receive null and must handle it.
			Log.WriteLine(eLog.Critical, "Failed to build for {0}. The licence does not have the module enabled.", TargetManager.Platform);
			ShowWarningDialog("Dialog_Error", "LicensedModulesError");
			return null;
		}

		private static MessageDialog ms_warningDialog = null;
		/// <summary>
		/// Waits until after the next layout pass, replaces any open warning with the new one, and
		/// keeps one warning dialog at a time in ms_warningDialog.
		/// </summary>
		private static void ShowWarningDialog(string _title, string _message, string[] _locArgs = null)
		{
			WindowManager.OnPostLayout.DoOnce(delegate
			{
				if (ms_warningDialog != null && !ms_warningDialog.Destroyed)
				{
					ms_warningDialog.Close();
				}
				ms_warningDialog = MessageDialog.ShowWarning(_title, _message, _locArgs);
				if (ms_warningDialog != null)
				{
					ms_warningDialog.OnDestroyed.DoEveryTime(delegate(GUIBase _g)
					{
						// The identity check matters. When a newer dialog has replaced this one,
						// closing the old one must not null out the reference to the newer dialog.
						if (_g == ms_warningDialog)
						{
							ms_warningDialog = null;
						}
					});
				}
			});
		}

		/// <summary>
		/// Runs the checks common to all platforms in order and stops at the first failure, after
		/// printing to the console and showing a warning. The temp folder is only deleted and
		/// recreated once every check has passed.
		/// </summary>
		internal static bool CheckProject()
		{
			if (ProjectInfo.Current == null)
			{
				StudioConsole.WriteLine("Project Error : No project is loaded.");
				ShowWarningDialog("Project_Error", "Project_Error_No_Project_Loaded");
				return false;
			}

			{
				// Requires at least one room anywhere in the project; the second argument to
				// GetResources is true here, as in every other resource query in this class.
				IEnumerable<ResourceBase> rooms = ProjectInfo.Current.GetResources(ContainerSorting.OfType<GMRoom>, true);
				if (!rooms.Any())
				{
					StudioConsole.WriteLine("Project Error : No rooms found - you need at least one room to run.");
					ShowWarningDialog("Project_Error", "Project_Error_No_Rooms");
					return false;
				}
			}

			IEnumerable<ResourceBase> shaders = ProjectInfo.Current.GetResources(ContainerSorting.OfType<GMShader>, true);
			List<string> invalidShaders = new List<string>();
			// Every shader with type None is reported on the console, not just the first. The
			// warning then lists all their names, separated by newlines.
			foreach (ResourceBase shader in shaders)
			{
				if ((shader as GMShader).type == eShaderType.None)
				{
					StudioConsole.WriteLine("Project Error : The shader '" + shader.name + "' has an invalid type.");
					invalidShaders.Add(shader.name);
				}
			}
			if (invalidShaders.Count() > 0)
			{
				ShowWarningDialog("Project_Error", "Project_Error_Invalid_Shaders", new[] { string.Join('\n', invalidShaders) });
				return false;
			}

			//  validate extension
			IEnumerable<ResourceBase> extensions = ProjectInfo.Current.GetResources(ContainerSorting.OfType<GMExtension>, true);
			// When this loop starts, the shader list is empty, because any invalid shader has
			// already returned false. The same list now collects the names of flagged extension
			// functions.
			foreach (var extension in extensions)
			{
				GMExtension ext = extension as GMExtension;
				foreach (var file in ext.files)
				{
					foreach (var func in file.functions)
					{
						// Functions of kind 0 are skipped outright, and so is every function in a
						// file that has proxy files.
						if (func.kind == 0)
						{
							continue;
						}
						if (file.ProxyFiles.Count > 0 && func.kind != 0)
						{
							continue;
						}

						var args = func.args;
						// Only functions with more than four arguments are checked, and all their
						// arguments must equal the first. Example: [1,1,1,1,2] is flagged, while
						// [2,2,2,2,2] and any list of four or fewer pass.
						if (4 < args.Count)
						{	//  GM IDE can only pass up to 4 (FLOAT or STRING)
							var _arg0 = args[0];
							for (var i = 1; i < args.Count; ++i)
							{
								if (args[i] != _arg0)
								{
									var errorMessage = String.Format("Error : Extension Function Invalid : Extension \"{0}\" has File \"{1}\" with Function \"{2}\" having more than 4 arguments which are not all the same type. This will cause a runtime error if called.", extension.name, file.filename, func.name);
									StudioConsole.WriteLine(eOutputStream.Output, errorMessage);
									invalidShaders.Add(func.name);
									// Stops at the first mismatch, so each function is added at
									// most once.
									break;
								}
							}
						}
					}
    			}
    		}

			if (invalidShaders.Count() > 0)
			{
				ShowWarningDialog("Extension_Error", "ExtensionFunction_4DiffArgs", new[] { string.Join('\n', invalidShaders) });
				return false;
			}

			// check runtime version
			if (RuntimeEntry.Active == null || RuntimeEntry.Active.Version < IDE.MinimumRuntimeVersion)
			{
				// Fails both when no runtime is active and when the active runtime's version is
				// below IDE.MinimumRuntimeVersion.
				ShowWarningDialog("Runtime_Error", "RuntimeTooOld");
                return false;
			}

			// Remove temp directory if switch set
			if (PreferencesManager.GetSetting<bool>("machine.General Settings.Paths.IDE.AutoDeleteTempFolderOnBuild"))
			{
				// Runs only after all checks pass, so a failed check leaves the temp folder as it
				// was.
				UserPrefs.GeneralSettings.DeleteTempDirectories();
				UserPrefs.GeneralSettings.CreateTempDirectory();
			}

			return true;
		}
        
		/// <summary>
		/// Sends the build to the matching platform check. TargetManager.Platform is lowercased,
		/// but _override is used as given, so an override must already be lowercase to match.
		/// "Test" becomes the real platform under test. Any other name returns false.
		/// </summary>
		internal static bool CheckPlatformSettings(string runtime, bool package, string _override = "")
		{
			string targetPlatform = TargetManager.Platform.ToLower();
			if (!string.IsNullOrEmpty(_override))
				targetPlatform = _override;

			if ("Test".ToLower() == targetPlatform)
			{
				targetPlatform = TargetManager.TestPlatform_Actual.ToLower();
			}

			if ("android" == targetPlatform)
			{
				return CheckAndroidPlatformSettings();
			}
			else if ("html5" == targetPlatform)
			{
				return CheckHTML5PlatformSettings();
			}
			else if ("ios" == targetPlatform)
			{
				return CheckiOSPlatformSettings();
			}
			else if ("linux" == targetPlatform)
			{
				return CheckLinuxPlatformSettings();
			}
			else if ("mac" == targetPlatform)
			{
				return CheckMacPlatformSettings();
			}
			else if ("ps4" == targetPlatform)
			{
				return CheckPS4PlatformSettings(runtime);
			}
			else if ("ps5" == targetPlatform)
			{
				return CheckPS5PlatformSettings(runtime);
			}
			else if ("wasm" == targetPlatform)
			{
				return CheckWASMPlatformSettings(runtime);
			}
			else if ("tormevia" == targetPlatform)
			{
				return CheckTormeViaPlatformSettings(runtime);
			}
			else if ("tvos" == targetPlatform)
			{
				return CheckTVOSPlatformSettings();
			}
			else if ("windows" == targetPlatform)
			{
				return CheckWindowsPlatformSettings(runtime, package);
			}
			else if ("xboxseriesxs" == targetPlatform)
			{
				return CheckXboxSeriesXSPlatformSettings(runtime);
			}
			else if ("switch" == targetPlatform)
			{
				return CheckSwitchPlatformSettings(runtime, package);
			}
			return false;
		}

		/// <summary>
		/// Blocks a run only when main options exist, the Spine licence is not accepted, and the
		/// project has at least one Spine sprite. In that case it opens compile errors and shows
		/// the licence dialog, which runs _runCommand with _params again after acceptance. Every
		/// other case, including missing main options, returns true.
		/// </summary>
		internal static bool CheckSpineLicence(string _runCommand, object[] _params)
		{
			GMMainOptions mainOptions = Common.GetMainOptions();
			if (mainOptions != null)
				if (mainOptions.option_spine_licence == false)
					if (ProjectInfo.Current.GetResources(ContainerSorting.OfType<GMSprite>, true).Any(_spr => (_spr as GMSprite).type == eGMSpriteType.Spine))
					{
						Command.execute("show_compile_errors");

						string message = Language.GetString("Spine_NeedLicenceAcceptance");
						StudioConsole.WriteLine(eOutputStream.Output, "Error : {0}", message);

						SpineLicenceGadget.ShowSpineLicenseDialog(() => { Command.execute(_runCommand, _params); });

						return false;
					}

			return true;
		}

		/// <summary>
		/// Writes the macro dictionary as JSON to macros.json in the asset compile cache. If no
		/// snapshot exists it creates one, and that snapshot then stays assigned until the next
		/// build finish clears it.
		/// </summary>
		internal static void WriteMacros()
		{
			if (Macros == null)
				AssignMacros();

			string output = SolbeTec.Core.Utils.FileAPI.JsonHelper.SerializeObject(Macros, true, true);

			FileIO.CreateFolder(RalvoVel.GetDirectoryName(CurrentMacrosPath));
			File.WriteAllLines(CurrentMacrosPath, new string[] { output });
		}

		/// <summary>
		/// Writes the chosen device's saved settings, plus the runtime, to targetoptions.json. The
		/// device is the entry named TargetManager.Device. Failing that, it is the first entry,
		/// except for "HTML5" and "switch", which then get an empty object.
		/// </summary>
		public static void WriteTargetOptions(string runtime, string _override = "")
		{
			string targetPlatform = TargetManager.Platform;
			if (!string.IsNullOrEmpty(_override))
				targetPlatform = _override;

			// Unlike CheckPlatformSettings, these comparisons are case-sensitive: "Test", "HTML5"
			// and "switch" must match exactly.
			if ("Test" == targetPlatform)
			{
				targetPlatform = TargetManager.TestPlatform_Actual;
			}

			var data = DeviceManager.GetPlatformDeviceManager(targetPlatform).Save();
			var device = new Dictionary<string, object>();

			if (data.ContainsKey(TargetManager.Device))
				device = data[TargetManager.Device] as Dictionary<string, object>;
			else if (data.Count > 0 && targetPlatform != "HTML5" && targetPlatform != "switch")
				device = data.First().Value as Dictionary<string, object>;  // in cases where there's no device for some reason use the first because it's probably right.

			// Sets or overwrites the runtime key. If the fallback object was used, the JSON holds
			// only this key.
			device["runtime"] = runtime;

			string jsonSettings = SolbeTec.Core.Utils.FileAPI.JsonHelper.SerializeObject(device, true, true);

			FileIO.CreateFolder(RalvoVel.GetDirectoryName(TargetOptions));
			File.WriteAllLines(TargetOptions, new string[] { jsonSettings });
		}

        /// <summary>
        /// For each font, the existence check is waited on synchronously. A texture file that is
        /// missing or unreadable, meaning any status other than OK, marks the font for bitmap
        /// regeneration.
        /// </summary>
        public static void EnsureFontsGenerated()
        {
            foreach (var font in ProjectInfo.Current.GetResources(ContainerSorting.OfType<GMFont>, true))
                FileSystem.FileExists(font.adapter<GMFontAdapter>().GetFontTexturePath(), delegate(object _status, object _userdata)
                {
                    // if the file doesn't exists then we should regen
                    if ((FileError)_status != FileError.OK)
                        (font as GMFont).regenerateBitmap = true;
                }).wait();
        }

		/// <summary>
		/// Initialises every platform's preferences before the first visibility update, because
		/// UpdatePreferences walks the machine.Platform Settings entries those calls register. The
		/// update is repeated on every licence change.
		/// </summary>
		public static void PluginInitialised()
		{
			Preferences.InitAndroidPreferences();
			Preferences.InitHTML5Preferences();
			Preferences.InitiOSPreferences();
			Preferences.InitLinuxPreferences();
			Preferences.InitMacPreferences();
			Preferences.InitPS4Preferences();
			Preferences.InitPS5Preferences();
			Preferences.InittvOSPreferences();
			Preferences.InitWindowsPreferences();
			Preferences.InitXboxSeriesXSPreferences();
			Preferences.InitWASMPreferences();
			Preferences.InitSwitchPreferences();
			Preferences.InitTormeViaPreferences();
			Preferences.InitCronusPreferences();
			Preferences.InitMiscPreferences();
			Preferences.InitSteamPreferences();
			UpdatePreferences();
			IDE.OnLicenseChanged.DoEveryTime(PrefsChanged);
		}

		private static void PrefsChanged()
		{
			UpdatePreferences();
		}

		/// <summary>
		/// Sets each platform preference group's visibility from the licence, between UpdateBegin
		/// and UpdateEnd. A key such as "machine.Platform Settings.Windows.sdk_dir" splits on "."
		/// into a name at index 2, "Windows". Keys with fewer than three parts are skipped.
		/// </summary>
		private static void UpdatePreferences()
		{
			PreferencesManager.UpdateBegin();

			var patterns = PreferencesManager.Find("machine.Platform Settings.*", PrefSearchOptions.classes);
			foreach (var prefPair in patterns)
			{
				var subKeys = prefPair.Key.Split(".");
				if (subKeys.Length >= 3)
				{
					var platformPrefName = subKeys[2];
					var prefs = prefPair.Value.Attributes;
					// Visibility is only written where the group already has a visibility
					// attribute, but every matched key is marked as changed either way.
					if(prefs?.Visibile != null)
						prefPair.Value.Attributes.Visibile = CheckUserCanUsePlatform(platformPrefName);
					PreferencesManager.m_ChangedList.Add(prefPair.Key);
				}
			}
			
			PreferencesManager.UpdateEnd();
		}

		/// <summary>
		/// Converts the current platform "name" (Which in 99% of cases is the name of the module as well as the platform).
		/// </summary>
		/// <param name="_platform">The platform to convert the name of</param>
		/// <returns>The module name for the specified platform</returns>
		private static string ConvertPlatformNameToModuleName(string _platform)
		{
			// The switch tests the original string, not the lowercased copy. "macOS" becomes "Mac"
			// and "Xbox Series XS" becomes "xboxseriesxs"; any other name is simply lowercased, so
			// "Windows" becomes "windows".
			var platform = _platform.ToLower();

			switch (_platform)
			{
				case "macOS":
					platform = "Mac";
					break;
				case "Xbox Series XS":
					platform = "xboxseriesxs";
					break;

			}

			return platform;
		}

		/// <summary>
		/// Checks if the user has permission to use the specified platform
		/// </summary>
		/// <param name="_platform">The platform to check if the user has the required modules</param>
		/// <returns>True if the user has the required licenses, otherwise false</returns>
		private static bool CheckUserCanUsePlatform(string _platform)
		{
			// Tries three steps in order: the name as given, then the converted module name, then,
			// for windows, linux and macos only, whether the IDE is itself running on that OS.
			bool canUse = TargetManager.UserAllowedPlatforms.Contains(_platform);
			if (!canUse)
			{
				var platform = ConvertPlatformNameToModuleName(_platform);
				canUse = TargetManager.UserAllowedPlatforms.Contains(platform);
				if (!canUse)
				{
					switch (platform)
					{
						case "windows":
							canUse = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
							break;
						case "linux":
							canUse = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
							break;
						case "macos":
							canUse = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);
							break;
					}
				}
			}

			return canUse;
		}

		/// <summary>
		/// Checks the host name and user name, then runs a command synchronously and counts the
		/// connection as working only if its captured output contains "hello world". When _args is
		/// not supplied, _pass must be non-null, since it is escaped with Replace.
		/// </summary>
		public static bool TestConnection(string _host, string _user, string _pass, string _command = null, string _args = null)
        {
			if (!ValidateHostName(_host))
			{
				StudioConsole.Write(eOutputStream.Output, "Connection misconfigured - hostname is not valid" + Environment.NewLine);
				return false;
			}
			if (string.IsNullOrWhiteSpace(_user))
			{
				StudioConsole.Write(eOutputStream.Output, "Connection misconfigured - username is empty" + Environment.NewLine);
				return false;
			}
			if (_command == null) _command = MacroExpansion.Expand("${igor_path}");
			// Each double quote in the password and user name becomes a backslash followed by the
			// quote, so a quote cannot end the quoted argument early. The host needs no escaping
			// because ValidateHostName only allows letters, digits, dots and hyphens.
			if (_args == null) _args = string.Format("-password=\"{0}\" -username=\"{1}\" -hostname=\"{2}\" -- Test Test", _pass.Replace("\"", @"\""" ), _user.Replace("\"", @"\"""), _host);
			StringBuilder cmdOutput = new StringBuilder();
			bool success = false;
			(new CmdProcess(_command, _args, eOutputStream.Output, true, null, cmdOutput))
				.Run(true, null, 0);
			if (cmdOutput.ToString().Contains("hello world"))
			{
				StudioConsole.Write(eOutputStream.Output, "Connection successful!" + Environment.NewLine);
				success = true;
			}
			if(!success)
				StudioConsole.Write(eOutputStream.Output, "Connection to host " + _host + " failed!" + Environment.NewLine);
			return success;
		}

		private static bool ValidateHostName(string _text)
		{
			if (string.IsNullOrWhiteSpace(_text)) return false;	//  there is a problem with empty host names elsewhere
			var checkChars = _text;
			foreach(var ch in checkChars)
			{
				if (!s_validHostChars.Contains(ch))
				{
					return false;
				}
			}
			return true;
		}

		static string s_validHostChars = @"abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.-";
		
		/// <summary>
		/// Copies _source to _user@_host:_dest with the pscp binary under runtimeLocation, in batch
		/// and quiet mode, and waits for it to finish. The exit code is not checked. Only the
		/// password has its double quotes escaped.
		/// </summary>
		public static void SendFileToDevice(string _host, string _user, string _pass, string _working, string _source, string _dest)
        {
			bool commandShowLog = PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);

			(new CmdProcess(MacroExpansion.Expand(RalvoVel.Combine("${runtimeLocation}", "bin", "putty", "pscp")), "-batch -q -pw \"" + _pass?.Replace("\"", "\\\"") + "\" \"" + _source + "\" \"" + _user + "@" + _host + ":" + _dest + "\"", eOutputStream.Output, commandShowLog))
				.Run(true, null, 0);
        }
		#region Android
		/// <summary>
		/// Android devices are saved in two groups, "User" and "Auto". A missing group is treated
		/// as empty, and an unknown device gives an object holding only the runtime.
		/// </summary>
		public static void WriteAndroidTargetOptions(string runtime)
		{
			var data = DeviceManager.GetPlatformDeviceManager("android").Save();
			var userDevices = data.ContainsKey("User") ? data["User"] as Dictionary<string, object> : new Dictionary<string, object>();
			var autoDevices = data.ContainsKey("Auto") ? data["Auto"] as Dictionary<string, object> : new Dictionary<string, object>();

			// a user defined device wins over an auto detected one
			var device = userDevices.ContainsKey(TargetManager.Device) ? userDevices[TargetManager.Device] as Dictionary<string, object> : null;
			if (device == null)
				device = autoDevices.ContainsKey(TargetManager.Device) ? autoDevices[TargetManager.Device] as Dictionary<string, object> : new Dictionary<string, object>();

			device["runtime"] = runtime;
			string jsonSettings = SolbeTec.Core.Utils.FileAPI.JsonHelper.SerializeObject(device, true, true);

			FileIO.CreateFolder(RalvoVel.GetDirectoryName(TargetOptions));
			File.WriteAllLines(TargetOptions, new string[] { jsonSettings });
		}

		/// <summary>
		/// Splits on "." and checks each segment for an exact, case-sensitive match against the
		/// word list. "com.new.app" is rejected because of "new", while "com.New.app" passes.
		/// </summary>
		public static bool HasReservedKeyword(string _string)
		{
			string[] reservedKeywords = new string[]
			{
				"abstract", "assert", "boolean", "break", "byte", "case", "catch", "char", "class", "const",
				"continue", "default", "do", "double", "else", "enum", "extends", "final", "finally", "float",
				"for", "goto", "if", "implements", "import", "instanceof", "int", "interface", "long", "native",
				"new", "package", "private", "protected", "public", "return", "short", "static", "strictfp", "super",
				"switch", "synchronized", "this", "throw", "throws", "transient", "try", "void", "volatile", "while",
				"false", "null", "true"
			};

			bool hasKeyword = false;
			foreach (string part in _string.Split('.'))
			{
				hasKeyword |= reservedKeywords.Contains(part);
			}
			return hasKeyword;
		}

		/// <summary>
		/// True for a leading or trailing dot, or a leading digit. An empty string would throw in
		/// char.IsNumber, but CheckAndroidPlatformSettings rejects empty parts first with the
		/// ^[a-zA-Z] regex, and || stops evaluating there.
		/// </summary>
		public static bool StartsOrEndsWithBadCharacters(string _string)
		{
			return _string.StartsWith(".") || _string.EndsWith(".") || char.IsNumber(_string, 0);
		}

		/// <summary>
		/// Runs the Android checks in a fixed order and stops at the first failure. Each failure
		/// writes a console line, opens the matching preference or editor, and shows one warning
		/// dialog. The order is: SDK, NDK (YYC only), JDK, keystore, at least one architecture,
		/// package name parts, the four SDK fields, then the included-file and texture-group
		/// locations.
		/// </summary>
		public static bool CheckAndroidPlatformSettings()
		{
			AndroidPreferences androidPrefs = Preferences.android_preferences;

			// Shows a dialog only when none is open already, so several failed builds in a row do
			// not stack warnings.
			void ShowAndroidMessage(string _message)
			{
				if (AndroidMessage == null)
				{
					AndroidMessage = MessageDialog.ShowWarning("Configuration_Problem", _message, null);
					AndroidMessage.OnDestroyed.DoEveryTime(delegate (GUIBase _g)
					{
						AndroidMessage = null;
					});
				}
			}

			void ReportAndroidProblem(string _message, string _link)
			{
				string error = Language.GetString("Configuration_Problem") + " : " + Language.GetString(_message);
				// The console line puts _link in front of a colon and the localised error text.
				StudioConsole.WriteLine(eOutputStream.Output, "{0}:" + error, _link);
			}

			// The SDK path counts as valid only if it has a platform-tools subfolder. The NDK
			// needs a build subfolder, while the JDK path only has to exist.
			if (string.IsNullOrWhiteSpace(androidPrefs.sdk_location) ||
				FileSystem.DirectoryExists(RalvoVel.Combine(androidPrefs.sdk_location, "platform-tools"), null, null).wait() != FileError.OK)
			{
				ReportAndroidProblem("Build_AndroidSDK_NotFound", "open_prefs_tree,machine.Platform Settings.Android.Paths.sdk_location");
				Command.execute("open_prefs_tree", "machine.Platform Settings.Android.Paths.sdk_location");
				ShowAndroidMessage("Build_AndroidSDK_NotFound");
				return false;
			}

			if (TargetManager.Runtime == "YYC")
			{
				if (string.IsNullOrWhiteSpace(androidPrefs.ndk_location) ||
					FileSystem.DirectoryExists(RalvoVel.Combine(androidPrefs.ndk_location, "build"), null, null).wait() != FileError.OK)
				{
					ReportAndroidProblem("Build_AndroidNDK_NotFound", "open_prefs_tree,machine.Platform Settings.Android.Paths.ndk_location");
					Command.execute("open_prefs_tree", "machine.Platform Settings.Android.Paths.ndk_location");
					ShowAndroidMessage("Build_AndroidNDK_NotFound");
					return false;
				}
			}

			if (string.IsNullOrWhiteSpace(androidPrefs.jdk_location) ||
				FileSystem.DirectoryExists(androidPrefs.jdk_location, null, null).wait() != FileError.OK)
			{
				ReportAndroidProblem("Build_AndroidJDK_NotFound", "open_prefs_tree,machine.Platform Settings.Android.Paths.jdk_location");
				Command.execute("open_prefs_tree", "machine.Platform Settings.Android.Paths.jdk_location");
				ShowAndroidMessage("Build_AndroidJDK_NotFound");
				return false;
			}

			if (string.IsNullOrWhiteSpace(androidPrefs.keystore.filename) ||
				FileSystem.FileExists(androidPrefs.keystore.filename, null, null).wait() != FileError.OK)
			{
				ReportAndroidProblem("Build_Android_NoKeystore", "open_prefs_tree,machine.Platform Settings.Android.Keystore");
				Command.execute("open_prefs_tree", "machine.Platform Settings.Android.Keystore");
				ShowAndroidMessage("Build_Android_NoKeystore");
				return false;
			}

			GMAndroidOptions androidOptions = GetPlatformOptions<GMAndroidOptions>();
			if (!androidOptions.option_android_arch_armv7 && !androidOptions.option_android_arch_x86_64 && !androidOptions.option_android_arch_arm64)
			{
				ReportAndroidProblem("Build_Android_NoArchs", "open_options_editor,Android,,,game.Android.General.Build Settings.Architecture");
				Command.execute("open_options_editor", new List<ResourceBase> { androidOptions }, null, null, "game.Android.General.Build Settings.Architecture");
				ShowAndroidMessage("Build_Android_NoArchs");
				return false;
			}

			// Each of domain, company and product must start with an ASCII letter, contain no
			// reserved segment, and neither start nor end with a dot.
			if (!Regex.IsMatch(androidOptions.option_android_package_domain, "^[a-zA-Z]") ||
				!Regex.IsMatch(androidOptions.option_android_package_company, "^[a-zA-Z]") ||
				!Regex.IsMatch(androidOptions.option_android_package_product, "^[a-zA-Z]") ||
				HasReservedKeyword(androidOptions.option_android_package_domain) ||
				HasReservedKeyword(androidOptions.option_android_package_company) ||
				HasReservedKeyword(androidOptions.option_android_package_product) ||
				StartsOrEndsWithBadCharacters(androidOptions.option_android_package_domain) ||
				StartsOrEndsWithBadCharacters(androidOptions.option_android_package_company) ||
				StartsOrEndsWithBadCharacters(androidOptions.option_android_package_product))
			{
				ReportAndroidProblem("android_package_name_invalid", "open_options_editor,Android,,,game.Android.General.Product Information");
				Command.execute("open_options_editor", new List<ResourceBase> { androidOptions }, null, null, "game.Android.General.Product Information");
				ShowAndroidMessage("android_package_name_invalid");
				return false;
			}

			if (string.IsNullOrWhiteSpace(androidOptions.option_android_support_lib) ||
				string.IsNullOrWhiteSpace(androidOptions.option_android_compile_sdk) ||
				string.IsNullOrWhiteSpace(androidOptions.option_android_minimum_sdk) ||
				string.IsNullOrWhiteSpace(androidOptions.option_android_target_sdk))
			{
				ReportAndroidProblem("android_build_settings_invalid", "open_options_editor,Android,,,game.Android.General.Build Settings");
				Command.execute("open_options_editor", new List<ResourceBase> { androidOptions }, null, null, "game.Android.General.Build Settings");
				ShowAndroidMessage("android_build_settings_invalid");
				return false;
			}

			// included files must not live in the root of the android assets folder
			if (ProjectInfo.Current.IncludedFiles.Find(res => FileIO.ResourceReferencePath(res.filePath).StartsWith("datafiles/assets/") || "datafiles/assets" == FileIO.ResourceReferencePath(res.filePath)) != null)
			{
				// Reached when any included file's reference path is exactly datafiles/assets or
				// starts with datafiles/assets/. A path such as datafiles/assetsx/a.txt does not
				// match.
				Command.execute("open_included_files_editor");
				ShowAndroidMessage("android_build_includedfiles_has_assets_root");
				return false;
			}

			// neither must dynamic texture groups
			if (ProjectInfo.Current.TextureGroups.Find(res => FileIO.ResourceReferencePath(res.directory).StartsWith("assets/") || "assets" == FileIO.ResourceReferencePath(res.directory)) != null)
			{
				// Same rule for texture group directories: exactly assets, or anything starting
				// with assets/.
				Command.execute("manage_texture_groups");
				ShowAndroidMessage("android_build_dynamic_texturegroup_has_assets_root");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Waits for the listing of &lt;sdk&gt;/platforms and returns the largest number after the
		/// hyphen in each entry. "android-33" gives 33, while "android-33-ext4" (three parts) and
		/// "android-S" are ignored. A missing folder or no match gives 0.
		/// </summary>
		public static int GetAndroidSDKLatestVersion(string pathToSdk)
		{
			int largestVersion = 0;
			FileSystem.GetDirectoryEntries(Path.Combine(pathToSdk, "platforms"), SearchOption.TopDirectoryOnly, delegate (object _result, object _userData)
			{
				foreach (string entry in (string[])_result)
				{
					string[] parts = entry.Split('-');
					int version;
					if (parts.Length == 2 && int.TryParse(parts[1], out version) && version > largestVersion)
					{
						largestVersion = version;
					}
				}
			}, delegate (FileError _result, string _message, object _userData) { }).wait();
			return largestVersion;
		}

		/// <summary>
		/// Reads &lt;sdk&gt;/&lt;_tools&gt;/source.properties and returns the text after the first
		/// "Pkg.Revision=" line, trimmed at the end. "Pkg.Revision=26.1.1" gives "26.1.1". A
		/// missing file or key leaves "0.0.0". A blank path falls back to the SDK location
		/// preference.
		/// </summary>
		public static string GetAndroidSDKToolsVersion(string _pathToSDK = "", string _tools = "tools")
		{
			string versionString = "0.0.0";
			if (string.IsNullOrWhiteSpace(_pathToSDK))
				_pathToSDK = Preferences.android_preferences.sdk_location;

			FileSystem.ReadText(RalvoVel.Combine(_pathToSDK, _tools, "source.properties"), delegate (object _result, object _userData)
			{
				string text = _result as string;
				if (text != null)
				{
					using (StringReader reader = new StringReader(text))
					{
						const string revisionKey = "Pkg.Revision=";
						string line;
						while ((line = reader.ReadLine()) != null)
						{
							if (line.StartsWith(revisionKey))
							{
								versionString = line.Substring(revisionKey.Length).TrimEnd();
								// Only leaves the read callback; the value already assigned is
								// what the method returns after the wait.
								return;
							}
						}
					}
				}
			}, delegate (FileError _result, string _message, object _userData) { }).wait();
			return versionString;
		}

		public static bool CheckHTML5PlatformSettings()
		{
			return true;
		}
		#endregion Android

		#region iOS
		/// <summary>
		/// Copies the selected device's settings, so the saved data is not changed, and merges in
		/// the details of the host Mac that the device names. The copy is written with the runtime
		/// to targetoptions.json. device.Add throws if a merged key other than displayname already
		/// exists on the device.
		/// </summary>
		public static void WriteiOSTargetOptions(string runtime)
		{
			var data = DeviceManager.GetPlatformDeviceManager("ios").Save();
			var device = data.ContainsKey(TargetManager.Device) ? new Dictionary<string, object>(data[TargetManager.Device] as Dictionary<string, object>) : new Dictionary<string, object>();

            if (device.ContainsKey("hostmac"))
            {
                var platformMac = DeviceManager.GetPlatformDeviceManager("Mac");
                var macDetails = (platformMac as MacDeviceManager).GetMacDetails(device["hostmac"] as string);

                // If the Mac is not in the list of Mac details it may be because we are running on Mac (No detection of self)
                if (macDetails == null && global::Core.CoreOS.System.Platform.OSType == eOSType.MacOS)
                {
                    // With no details found and the IDE on macOS, an empty set is merged.
                    // Otherwise a null result is replaced by an empty dictionary in the loop
                    // header, so missing details never throw.
                    macDetails = new Dictionary<string, object>();
                }

                foreach (var kv in macDetails ?? new Dictionary<string, object>())
                {
                    if (kv.Key == "displayname")
                        continue;

                    device.Add(kv.Key, kv.Value);
                }
            }

			device["runtime"] = runtime;
			string jsonSettings = SolbeTec.Core.Utils.FileAPI.JsonHelper.SerializeObject(device, true, true);

			FileIO.CreateFolder(RalvoVel.GetDirectoryName(TargetOptions));
			File.WriteAllLines(TargetOptions, new string[] { jsonSettings });
		}

		/// <summary>
		/// Same detection as devices, but with a single type prefix, the DetectSimulators command,
		/// and the "simulators" key for both the JSON file and its list.
		/// </summary>
		public static List<Dictionary<string, object>> DetectSimulators(string _hostmac, string _type, string _targetDeviceType = "ios")
        {
            var types = new List<string>();
			types.Add(_type);
			return DetectDevices(_hostmac, types, "DetectSimulators", "simulators", _targetDeviceType);
		}

		private enum DetectParseMode
		{
			PARSE_SUPPORTED_DEVICES,
			PARSE_SUPPORTED_RUNTIME,
			PARSE_AVAILABLE_DEVICES,
			PARSE_UNKNOWN
		}

		/// <summary>
		/// Runs the tool synchronously for _hostmac, which writes a JSON file named after key into
		/// the temp directory. It then reads back the list under that key. A non-zero exit,
		/// unreadable JSON or a missing key gives an empty list. Entries flagged as unpaired are
		/// reported separately rather than returned.
		/// </summary>
		public static List<Dictionary<string, object>> DetectDevices(string _hostmac, List<string> _types, string command="DetectDevices", string key="devices", string _targetDeviceType = "ios")
        {
			var devices = new List<Dictionary<string, object>>();

			var configure = MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", key + ".json"));
			CmdProcess process = new CmdProcess(MacroExpansion.Expand("${igor_path}"), $"-of=\"{configure}\" -d=\"{_hostmac}\" -uf=\"{MacroExpansion.Expand("${user_directory}")}\" -rp=\"{MacroExpansion.Expand("${runtimeLocation}")}\" -- {_targetDeviceType} {command}", eOutputStream.Output | eOutputStream.Output, true);
			
			if(process.Run(true, null, 0) != 0)
			{
				return devices;
			}

			// Read the configuration file
			Dictionary<string, object> json_devices = null;
			FileSystem.ReadJSON(configure, delegate (object a, object b)
			{
				if (a is Dictionary<string, object>)
				{
					json_devices = (a as Dictionary<string, object>);
				}
			}, delegate (FileError _result, string _message, object _userData) { }).wait();

			if (json_devices == null)
			{
				return devices;
			}

			if (!json_devices.ContainsKey(key))
			{
				return devices;
			}

			List<string> deviceNames = new List<string>();
			List<string> ghostDeviceNames = new List<string>();

			foreach (var device_obj in json_devices[key] as System.Collections.ArrayList)
			{
				var dev = device_obj as Dictionary<string, object>;
				// Each entry must have a productType string. A missing key throws here.
				string deviceType = dev["productType"] as string;

				// iOS Ghost Detection
				if (deviceType.StartsWith(@"!AMDeviceIsPaired"))
				{
					// ios
					string deviceCode = (string)dev["device"];
					// Each unpaired device code is collected once, however many entries report it.
					if (!ghostDeviceNames.Contains(deviceCode))
						ghostDeviceNames.Add(deviceCode);
				}

				// Normal Detection
				else
				{
					foreach (var _type in _types)
					{
						// Only the first type prefix that matches is used, thanks to the break
						// below, so an entry is never added twice.
						if (deviceType.StartsWith(_type))
						{
							// Display names get the host appended and are numbered from 2 when
							// repeated. Two "Phone" entries on host "m1" become "Phone [m1]" and
							// "Phone [m1 (2)]".
							string name = dev["displayname"]?.ToString() + " [" + _hostmac + "]";
							int countV = 2;
							while (deviceNames.Contains(name))
							{
								name = dev["displayname"]?.ToString() + " [" + _hostmac + " (" + countV++ + ")]";
							}

							deviceNames.Add(name);
							dev["displayname"] = name;
							// The host is stored on each device entry. WriteiOSTargetOptions and
							// WritetvOSTargetOptions later use this hostmac to merge in the Mac's
							// details.
							dev["hostmac"] = _hostmac;
							devices.Add(dev);
							break;
						}
					}
				}
			}

			if (ghostDeviceNames.Count > 0)
			{
				ShowUnpairedDevicesDialog(ghostDeviceNames);
			}

			return devices;
		}

		private static void ShowUnpairedDevicesDialog(List<string> _devices)
		{
			// Deferred to the next process tick so the dialog is built on the window loop. If the
			// dialog cannot be created, each device is reported on the console instead.
			WindowManager.OnProcess.DoOnce(delegate (TimeSpan dt)
			{
				ConfirmDialog dlg = ConfirmDialog.ShowDialog("UnpairedDevicesDetected");

				if (dlg == null)
				{
					foreach (string dev in _devices)
					{
						StudioConsole.WriteLine(string.Format(Language.GetString("Error_AppleDeviceNotPaired"), dev));
					}
				}
				else
				{
					dlg.StyleName = "unpaireddevices_dialog";
					var list_box = dlg.FindGadget<ListBox>("unpaired_devices");
					// The list is cleared before filling, so it shows exactly the devices passed
					// in.
					list_box.RemoveAllListItems(false);

					foreach (string dev in _devices)
					{
						Label l = new Label(dev);
						list_box.AddListItem(l);
					}

					dlg.SetLocalisedText("Dialog_Warning", "Error_AppleDevicesNotPaired");
					dlg.SetLocalisationArguments(MacroExpansion.Expand("${project_dir}"));
					dlg.Button_Yes.LocalisedLabel = "Button_OK";
				}
			});
		}

		public static void LaunchSimulator(string _device_name, string _deviceTypeName = "ios")
		{
			// Runs on a background task so the UI is not blocked while the tool runs. The call
			// returns at once, and the result is not observed.
			var thread = new System.Threading.Tasks.Task(()=> {
				(new CmdProcess(MacroExpansion.Expand("${igor_path}"), $"-d=\"{_device_name}\" -uf=\"{MacroExpansion.Expand("${user_directory}")}\" -rp=\"{MacroExpansion.Expand("${runtimeLocation}")}\" -- {_deviceTypeName} LaunchSimulator", eOutputStream.Output | eOutputStream.Output, true))
					.Run(true, null, 0);
			});
			thread.Start();
        }

        /// <summary>
        /// Needs at least one saved iOS device and a non-empty remote install path. Each failure
        /// writes a console line and returns false without a dialog.
        /// </summary>
        public static bool CheckiOSPlatformSettings()
		{
			var devices = DeviceManager.GetPlatformDeviceManager("ios").Save();
			if (devices.Count == 0)
			{
				StudioConsole.WriteLine(eOutputStream.Output, CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_iOSDevice");
				return false;
			}
			if (string.IsNullOrEmpty(Preferences.ios_preferences.remote_install_path))
			{
				StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.iOS.remote_install_path" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_iOSInstallPath", "open_prefs_tree");
				return false;
			}
			return true;
		}
		#endregion iOS

		#region Linux
		public static bool CheckLinuxPlatformSettings()
		{
			var devices = DeviceManager.GetPlatformDeviceManager("Linux").Save();

			// Devices are only required when the IDE is not itself running on Linux.
			if (global::Core.CoreOS.System.Platform.OSType != eOSType.Linux && devices.Count == 0)
			{
				
				StudioConsole.WriteLine(Language.GetString("ConfigurationProblem_LinuxDevice"));
				return false;
			}
			
			GMMainOptions mainOptions = GetMainOptions();
			GMLinuxOptions linuxOptions = GetPlatformOptions<GMLinuxOptions>();

			// An empty icon path counts as a missing icon. The icon must load and be in PNG
			// format.
			TelvoTia icon = string.IsNullOrEmpty(linuxOptions.option_linux_icon) ? null : TelvoTia.FromFilename(linuxOptions.option_linux_icon);
			if (icon == null || icon.Format != ImageFormat.PNG)
			{
				StudioConsole.WriteLine(eOutputStream.Output, "open_options_editor,Linux,,,game.Linux.Images.game_icon" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_LinuxIcon");
				return false;
			}
			return true;
		}
		#endregion Linux

		#region Mac
		public static bool CheckMacPlatformSettings()
		{
			var devices = DeviceManager.GetPlatformDeviceManager("Mac").Save();
			
			// A remote Mac is only required when the IDE is not running on macOS. The app id and
			// output directory must both be non-empty.
			if(devices.Count == 0 && global::Core.CoreOS.System.Platform.OSType != eOSType.MacOS)
			{
				string message = CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_MacDevice";
				StudioConsole.WriteLine(eOutputStream.Output, message);
				return false;
			}

			GMMacOptions macOptions = GetPlatformOptions<GMMacOptions>();
			if (string.IsNullOrEmpty(macOptions.option_mac_app_id))
			{
				string message = "open_options_editor,macOS,,,game.macOS.General.Product Information.app_id" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_MacID";
				StudioConsole.WriteLine(eOutputStream.Output, message);
				return false;
			}
			if (string.IsNullOrEmpty(macOptions.option_mac_output_dir))
			{
				string message = "open_options_editor,macOS,,,game.macOS.General.Product Information.app_output" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_MacAppOutput";
				StudioConsole.WriteLine(eOutputStream.Output, message);
				return false;
			}
			return true;
		}
		#endregion Mac
		
		#region TormeVia
		/// <summary>
		/// Never fails. It expands macros in the two game names and writes the results back into
		/// the options object, so the build sees expanded names.
		/// </summary>
		public static bool CheckTormeViaPlatformSettings(string runtime)
		{
			GMTormeViaOptions tormeViaOptions = GetPlatformOptions<GMTormeViaOptions>();
			
			string processedGameName = MacroExpansion.Expand(tormeViaOptions.option_tormevia_game_name);
			tormeViaOptions.option_tormevia_game_name = processedGameName;
			
			string processedModGameName = MacroExpansion.Expand(tormeViaOptions.option_tormevia_mod_game_name);
			tormeViaOptions.option_tormevia_mod_game_name = processedModGameName;

			return true;
		}
		#endregion TormeVia

		#region PS4
		public static bool CheckPS4PlatformSettings(string runtime)
		{
			// Checks that the SDK folder and two of its subfolders exist and that host_tools/bin
			// holds the expected executable. Any one missing gives the same SDK error.
			if (!Directory.Exists(Preferences.ps4_preferences.sdk_dir) ||
				!Directory.Exists(Path.Combine(Preferences.ps4_preferences.sdk_dir, "target", "sce_module")) ||
				!Directory.Exists(Path.Combine(Preferences.ps4_preferences.sdk_dir, "host_tools", "bin")) ||
				!File.Exists(RalvoVel.Combine(Preferences.ps4_preferences.sdk_dir, "host_tools", "bin" ,"orbis-bin.exe")))
			{
				StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.PS4.sdk_dir" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_PS4SDK", "open_prefs_tree");
				return false;
			}

			if (!Directory.Exists(Preferences.ps4_preferences.tools_dir) ||
				!Directory.Exists(Path.Combine(Preferences.ps4_preferences.tools_dir, "Tools", "Target Manager Server", "bin")) ||
				!File.Exists(RalvoVel.Combine(Preferences.ps4_preferences.tools_dir, "Tools", "Target Manager Server", "bin", "orbis-ctrl.exe"))) 
			{
				StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.PS4.tools_dir" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_PS4Tools", "open_prefs_tree");
				return false;
			}
			// Only the YYC runtime needs a toolchain path, which must exist and end in ".bat".
			if (runtime == "YYC")
			{
				if (!File.Exists(Preferences.ps4_preferences.visual_studio_path) ||
					!Preferences.ps4_preferences.visual_studio_path.EndsWith(".bat"))
				{
					StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.PS4.visual_studio_path" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_PS4VSPath", "open_prefs_tree");
					return false;
				}
			}
			// Set only when every check passes. Only this check and those for PS5, Switch and Xbox
			// Series XS assign RequiresSubst, and CreateDefaultEnvironment reads it later to
			// decide on drive mappings.
			RequiresSubst = Preferences.ps4_preferences.use_subst;
			return true;
		}
		#endregion ps4

		#region ps5
		public static bool CheckPS5PlatformSettings(string runtime)
		{
			// Same layout as the PS4 check, without the executable test on the SDK side or the
			// tools side.
			if (!Directory.Exists(Preferences.ps5_preferences.sdk_dir) ||
				!Directory.Exists(Path.Combine(Preferences.ps5_preferences.sdk_dir, "target", "sce_module")) ||
				!Directory.Exists(Path.Combine(Preferences.ps5_preferences.sdk_dir, "host_tools", "bin")))
			{
				StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.PS5.sdk_dir" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_PS5SDK", "open_prefs_tree");
				return false;
			}

			if (!Directory.Exists(Preferences.ps5_preferences.tools_dir) ||
				!Directory.Exists(Path.Combine(Preferences.ps5_preferences.tools_dir, "Tools", "Target Manager Server", "bin")))
			{
				StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.PS5.tools_dir" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_PS5Tools", "open_prefs_tree");
				return false;
			}

			if (runtime == "YYC")
			{
				if (!File.Exists(Preferences.ps5_preferences.visual_studio_path) ||
					!Preferences.ps5_preferences.visual_studio_path.EndsWith(".bat"))
				{
					StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.PS5.visual_studio_path" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_PS5VSPath", "open_prefs_tree");
					return false;
				}
			}
			RequiresSubst = Preferences.ps5_preferences.use_subst;
			return true;
		}
		#endregion ps5

		#region Switch
		/// <summary>
		/// Revises the nmeta files first, then checks the SDK, the project nmeta file, the
		/// legal-information entry (when packaging with that check enabled) and, when NEX libraries
		/// are on, a sibling SDK folder. A missing legal file only opens a prompt and does not fail
		/// the check.
		/// </summary>
		public static bool CheckSwitchPlatformSettings(string _runtime, bool _package)
		{
			GMSwitchOptions switchOptions = GetPlatformOptions<GMSwitchOptions>();
			switchOptions.adapter<GMSwitchOptionsAdapter>().ReviseNMetaFiles();

			if (!Directory.Exists(Preferences.switch_preferences.sdk_dir) ||
				!Directory.Exists(Path.Combine(Preferences.switch_preferences.sdk_dir, "TargetTools")) ||
				!Directory.Exists(Path.Combine(Preferences.switch_preferences.sdk_dir, "Compilers", "NX")) ||
				!File.Exists(RalvoVel.Combine(Preferences.switch_preferences.sdk_dir, "Compilers", "NX", "bin", "nx-clang.exe")))
			{
				string error = Language.GetString("Configuration_Problem") + " : " + Language.GetString("Build_Switch_NoSDK");
				StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.Switch.sdk_dir:" + error, "open_prefs_tree");
				Command.execute("open_prefs_tree", "machine.Platform Settings.Switch.sdk_dir");
				return false;
			}

			string nMetaPath = MacroExpansion.Expand(switchOptions.option_switch_project_nmeta);
			if (!File.Exists(nMetaPath))
			{
				string error = Language.GetString("Configuration_Problem") + " : " + Language.GetString("Build_Switch_NoNMeta");
				StudioConsole.WriteLine(eOutputStream.Output, "{0}:" + error, "open_options_editor,Switch,,,game.Switch.General.nmeta");
				Command.execute("open_options_editor", new List<ResourceBase> { switchOptions }, null, null, "game.Switch.General.nmeta");
				return false;
			}

			if(_package && switchOptions.option_switch_check_nsp_publish_errors)
			{
				// Setting XmlResolver to null stops the document load from resolving external
				// resources.
				XmlDocument xmlDoc = new XmlDocument() { XmlResolver = null };
				xmlDoc.Load(nMetaPath);
				XmlNode xmlNode = xmlDoc.SelectSingleNode("/NintendoSdkMeta/Application/LegalInformationFilePath");

				bool validLegalInfomationFile = true;
				if (xmlNode == null)
				{
					validLegalInfomationFile = false;
				}
				else
				{
					// Files are relative to project.
					string legalPath = xmlNode.InnerText;
					// Accepts the path as written or relative to the nmeta file's own folder.
					// "legal.zip" beside the nmeta file passes.
					if (!File.Exists(legalPath) && !File.Exists(Path.Combine(Path.GetDirectoryName(nMetaPath), legalPath)))
					{
						validLegalInfomationFile = false;
					}
				}

				if (!validLegalInfomationFile)
				{
					// Only one prompt at a time. The build still goes on to the following checks,
					// whatever the answer.
					if (SwitchConfirm == null)
					{
						SwitchConfirm = ConfirmDialog.ShowDialog(
							"YesNoDialog",
							(r) =>
							{ 
								if (r == ConfirmDialog.eResult.Yes) 
								{ 
									IDE.OpenBrowser("https://slim.mng.nintendo.net/slim/home", true); 
								}
							},
							"Build_Switch_NoNMetaSlim_Message", "Configuration_Problem");

						if (SwitchConfirm != null)
						{
							SwitchConfirm.OnDestroyed.DoEveryTime((_) =>
							{
								SwitchConfirm = null;
							});
						}
					}
				}
			}
			
			// NEX libraries need a folder named like the SDK folder with "-NEX" appended: "C:/SDK"
			// requires "C:/SDK-NEX".
			if((switchOptions.option_switch_enable_nex_libraries) && !Directory.Exists(Preferences.switch_preferences.sdk_dir + "-NEX"))
			{
				string error = Language.GetString("Configuration_Problem") + " : " + Language.GetString("Build_Switch_NoNEXSDK");
				StudioConsole.WriteLine(eOutputStream.Output, "{" + "}:" + error);
				return false;
			}
			
			RequiresSubst = Preferences.switch_preferences.use_subst;
			return true;
		}
		#endregion Switch

		#region tvOS
		/// <summary>
		/// Same merge as WriteiOSTargetOptions, applied to the saved tvOS device: a copy of the
		/// device with its host Mac's details (except displayname) plus the runtime.
		/// </summary>
		public static void WritetvOSTargetOptions(string runtime)
		{
			var data = DeviceManager.GetPlatformDeviceManager("tvos").Save();
			var device = data.ContainsKey(TargetManager.Device) ? new Dictionary<string, object>(data[TargetManager.Device] as Dictionary<string, object>) : new Dictionary<string, object>();

			if (device.ContainsKey("hostmac"))
			{
				var platformMac = DeviceManager.GetPlatformDeviceManager("Mac");
				var macDetails = (platformMac as MacDeviceManager).GetMacDetails(device["hostmac"] as string);

				// If the Mac is not in the list of Mac details it may be because we are running on Mac (No detection of self)
				if (macDetails == null && global::Core.CoreOS.System.Platform.OSType == eOSType.MacOS)
				{
					macDetails = new Dictionary<string, object>();
				}

				foreach (var kv in macDetails ?? new Dictionary<string, object>())
				{
					if (kv.Key == "displayname")
						continue;

					device.Add(kv.Key, kv.Value);
				}
			}

			device["runtime"] = runtime;
			string jsonSettings = SolbeTec.Core.Utils.FileAPI.JsonHelper.SerializeObject(device, true, true);

			FileIO.CreateFolder(RalvoVel.GetDirectoryName(TargetOptions));
			File.WriteAllLines(TargetOptions, new string[] { jsonSettings });
		}

		/// <summary>
		/// Needs at least one saved tvOS device and a non-empty remote install path. The path error
		/// message gets "open_prefs_tree" as its {0} argument.
		/// </summary>
		public static bool CheckTVOSPlatformSettings()
		{
			var devices = DeviceManager.GetPlatformDeviceManager("tvos").Save();
			if (devices.Count == 0)
			{
				string message = CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_tvOSDevice";
				StudioConsole.WriteLine(eOutputStream.Output, message);
				return false;
			}
			if (string.IsNullOrEmpty(Preferences.tvos_preferences.remote_install_path))
			{
				string message = "{0},machine.Platform Settings.tvOS.remote_install_path" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_tvOSPath";
				StudioConsole.WriteLine(eOutputStream.Output, message, "open_prefs_tree");
				return false;
			}
			return true;
		}
		#endregion tvOS

		#region WASM
		/// <summary>
		/// Has no requirements and always passes.
		/// </summary>
		public static bool CheckWASMPlatformSettings(string runtime)
		{
			return true;
		}
		#endregion WASM

		#region Windows
		/// <summary>
		/// Returns false with no message if there is no project or either options object is
		/// missing. Display name, executable name and an ICO icon are only required when packaging,
		/// and a .bat toolchain path only for YYC.
		/// </summary>
		public static bool CheckWindowsPlatformSettings(string _runtime, bool _package)
		{
			if(ProjectInfo.Current == null)
				return false;

			GMMainOptions mainOptions = ProjectInfo.Current.GetOptions<GMMainOptions>();
			GMWindowsOptions windowsOptions = ProjectInfo.Current.GetOptions<GMWindowsOptions>();

			if(null == mainOptions || null == windowsOptions)
				return false;

			GMWindowsOptions winOptions = windowsOptions;
			if (_package && string.IsNullOrWhiteSpace(winOptions.option_windows_display_name))
			{
				StudioConsole.WriteLine(eOutputStream.Output, "open_options_editor,Main,,,game.Main Options.General.app_id" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_WindowsPackageName");
				return false;
			}
			if (_package && string.IsNullOrWhiteSpace(winOptions.option_windows_executable_name))
			{
				StudioConsole.WriteLine(eOutputStream.Output, "open_options_editor,Main,,,game.Main Options.General.app_id" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_WindowsExeName");
				return false;
			}
			if (_package){
				TelvoTia icon = string.IsNullOrEmpty(winOptions.option_windows_icon) ? null : TelvoTia.FromFilename(winOptions.option_windows_icon);
				if (icon == null || ImageFormat.ICO != icon.Format)
				{
					StudioConsole.WriteLine(eOutputStream.Output, "open_options_editor,Windows,,,game.Windows.Images.game_icon" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_WindowsIcon");
					return false;
				}
			}
			if ("YYC" == _runtime)
			{
				if (!File.Exists(Preferences.windows_preferences.visual_studio_path) ||
					!Preferences.windows_preferences.visual_studio_path.EndsWith(".bat"))
				{
					StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.Windows.visual_studio_path" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_WindowsVSPath", "open_prefs_tree");
					return false;
				}
			}

			return true;
		}
		#endregion Windows

		#region Xbox Series XS
		/// <summary>
		/// Checks for the tools binary, then for the SDK's grdk.ini file and its edition, then the
		/// YYC toolchain path. Only a fully passing check updates RequiresSubst.
		/// </summary>
		public static bool CheckXboxSeriesXSPlatformSettings(string runtime)
		{
			if (!Directory.Exists(Preferences.xboxseriesxs_preferences.tools_dir) ||
				!File.Exists(RalvoVel.Combine(Preferences.xboxseriesxs_preferences.tools_dir, "bin", "xbconnect.exe")))
			{
				StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.Xbox Series XS.tools_dir" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_XboxSeriesXSTools", "open_prefs_tree");
				return false;
			}

			if (!Directory.Exists(Preferences.xboxseriesxs_preferences.sdk_dir) ||
				!File.Exists(RalvoVel.Combine(Preferences.xboxseriesxs_preferences.sdk_dir, "GRDK", "grdk.ini")))
			{
				StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.Xbox Series XS.sdk_dir" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_XboxSeriesXSSDK", "open_prefs_tree");
				return false;
			}

			// Both conditions were already required above, so this block always runs when reached.
			// The ini read is waited on synchronously.
			if (Directory.Exists(Preferences.xboxseriesxs_preferences.sdk_dir) &&
				File.Exists(RalvoVel.Combine(Preferences.xboxseriesxs_preferences.sdk_dir, "GRDK", "grdk.ini")))
			{
				bool isCorrectVersion = true;
				FileSystem.ReadText(RalvoVel.Combine(Preferences.xboxseriesxs_preferences.sdk_dir, "GRDK", "grdk.ini"), (_res, _ud) =>
				{
						// Lines are split on either the platform newline or "\n", and empty lines
						// are dropped.
						foreach (var line in _res.ToString().Split(new string[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries))
						{
							var splitLine = line.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
							// The key is compared case-insensitively and the value exactly.
							// "_XBLD_EDITION=value" is accepted only if value equals the supported
							// constant. A line with more than one "=" part is ignored.
							if (2 == splitLine.Length && ("_xbld_edition".ToLower() == splitLine[0].ToLower()))
							{
								isCorrectVersion = (splitLine[1] == XboxSeriesXSPreferences.SUPPORTED_XBOXSERIESXS_VERSION);
								return;
							}
						}
						// Reached only when no edition line was found, which counts as an
						// unsupported version.
						isCorrectVersion = false;
				}).wait();
				if (!isCorrectVersion)
				{
					StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.Xbox Series XS.sdk_dir" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_XboxSeriesXSSDKVersion;" + XboxSeriesXSPreferences.SUPPORTED_XBOXSERIESXS_VERSION, "open_prefs_tree");
					return false;
				}
			}

			if (runtime == "YYC")
			{
				if (!File.Exists(Preferences.xboxseriesxs_preferences.visual_studio_path) ||
					!Preferences.xboxseriesxs_preferences.visual_studio_path.EndsWith(".bat"))
				{
					StudioConsole.WriteLine(eOutputStream.Output, "{0},machine.Platform Settings.Xbox Series XS.visual_studio_path" + CompileErrorsModule.ConfigurationProblem + "$ConfigurationProblem_XboxSeriesXSVSPath", "open_prefs_tree");
					return false;
				}
			}
			RequiresSubst = Preferences.xboxseriesxs_preferences.use_subst;
			return true;
		}
		#endregion Xbox Series XS
		#endregion APIs
	}
}
