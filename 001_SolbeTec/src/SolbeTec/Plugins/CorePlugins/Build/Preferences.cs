/*
 * Keeps one cached preferences object per build target, read from PreferencesManager and kept
 * current as settings change. Each Init method runs its body only when its gate passes, which is
 * mostly the user's allowed platform list. Inside the gate it usually registers a device manager,
 * registers the preference types, loads the cache, and subscribes an OnChange handler that reloads
 * the cache when a changed key falls under that platform's settings prefix. Until its Init has
 * run, a cache holds a default-constructed instance, or null for Steam and Misc. Each Write method
 * serializes its cache to JSON and writes it as one line after creating the target folder. Cronus
 * can also launch an external package manager process, and HTML5 checks and applies a runner path.
 */
using Core.CoreOS;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using static SolbeTec.AssetCompiler.Common;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.IDE;
using SolbeTec.Resources;
using SolbeTec.User;
using static SolbeTec.Core.Utils.StreamUtils;

namespace SolbeTec.Plugins.CorePlugins.Build
{
	internal static class Preferences
	{
		////////////////////////////////
		// 
		// Android

		internal static AndroidPreferences android_preferences = new AndroidPreferences();

		/// <summary>
		/// Path of the Android JDK in use, empty at start; it is not loaded at init and changes
		/// only through the jdk_location handler below or the yy_android_currentjdk command,
		/// whichever ran last.
		/// </summary>
		internal static string android_jdk = "";

		public static void InitAndroidPreferences()
		{
			// Only get and listen if this machine will be able do builds for android
			if (TargetManager.UserAllowedPlatforms.Contains("android"))
			{
				DeviceManager.RegisterDeviceManager("android", new AndroidDeviceManager());

				PreferencesManager.Register(typeof(AndroidProguardOptionsProxy));
				PreferencesManager.Register(typeof(AndroidPreferences));
				// Replaces the default instance from the field initialiser with the values
				// currently stored in preferences.
				android_preferences = PreferencesManager.Get<AndroidPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					// Any key under the Android prefix reloads the whole object, so a batch with
					// several Android keys causes a single reload.
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.Android.")))
					{
						android_preferences = PreferencesManager.Get<AndroidPreferences>();
					}

					// This test comes after the reload above, so jdk_location is read from the
					// refreshed object; the suffix test matches any key ending in jdk_location,
					// not only Android's.
					if (_settings.Any(_s => _s.EndsWith("jdk_location")))
					{
						android_jdk = android_preferences.jdk_location;
					}
				};
			}

			// This command is useful for undeploy due to undeploy being able to happen before the apply
			Plugins.Command.add((string _path) =>
			{
				// Stores the argument as given, overwriting any value taken from preferences. The
				// command is registered even when Android is not an allowed platform.
				android_jdk = _path;
			}, "yy_android_currentjdk", "android_currentjdk", "Set Android JDK before apply is set", "function");
		}

		/// <summary>
		/// Serializes the Android cache, creates the folder of PreferencesPath, then writes the
		/// JSON as the only line of that file, replacing its contents.
		/// </summary>
		public static void WriteAndroidPreferences()
		{
			string json = JsonHelper.Serialize(android_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// Cronus
		// 

		internal static CronusPreferences cronus_preferences = new CronusPreferences();

		/// <summary>
		/// Cronus is enabled for internal developers even when the platform is not in the allowed
		/// list; no device manager is registered for it.
		/// </summary>
		public static void InitCronusPreferences()
		{
			if (CurrentUser.InternalDeveloper || TargetManager.UserAllowedPlatforms.Contains("cronus"))
			{
				PreferencesManager.Register(typeof(CronusPreferences));
				cronus_preferences = PreferencesManager.Get<CronusPreferences>();

				PreferencesManager.OnChange += (List<string> _changes) =>
				{
					// pkgUpdate becomes true only for an exact match on
					// machine.Cronus.updatePackages; once it is set, the remaining keys are not
					// compared. For example, the batch ["machine.Cronus.packageRemote",
					// "machine.Cronus.updatePackages"] sets it on the second key.
					bool pkgUpdate = false;

					foreach (string c in _changes)
					{
						if (!pkgUpdate)
						{
							pkgUpdate |= c == "machine.Cronus.updatePackages";
						}
					}

					// Both keys in that example start with machine.Cronus., so the cache is
					// reloaded before the package update reads it.
					if (_changes.Any(change => change.StartsWith("machine.Cronus.")))
					{
						cronus_preferences = PreferencesManager.Get<CronusPreferences>();
					}

					if (pkgUpdate)
					{
						// The update runs after cronus_preferences is re-read above, so the
						// arguments it builds include any Cronus settings changed in the same batch.
						UpdatePackages();
					}
				};

				PreferencesManager.OnLoaded += () =>
				{
				};
			}
		}

		/// <summary>
		/// Builds the package-specific options; InvokeGMPM puts the packages file, install folder
		/// and remote in front of them. With build type debug, triple t and empty packageArgs this
		/// gives "-s build_type=debug -o cronus-runtime-libs:target_triple=t " with a trailing
		/// space.
		/// </summary>
		private static void UpdatePackages()
		{
			InvokeGMPM($"-s build_type={cronus_preferences.packageOptionsBuildType} -o cronus-runtime-libs:target_triple={cronus_preferences.packagesOptionsTargetTriple} {cronus_preferences.packageArgs}");
		}

		/// <summary>
		/// The package manager process created by the latest InvokeGMPM call, reset to null by its
		/// completion handler once it exits.
		/// </summary>
		private static CmdProcess packageManagerProcess = null;

		/// <summary>
		/// Runs the executable found by expanding ${gmpm_path}, passing the packages file,
		/// -of=install folder and -r=remote followed by options. With async left at true it starts
		/// the process and returns; with false, Run is used instead.
		/// </summary>
		private static void InvokeGMPM(string options, bool async = true)
		{
			string gpmArgs = $"{cronus_preferences.packagesFile} -of={cronus_preferences.packagesInstallDir} -r={cronus_preferences.packageRemote} {options}";

			packageManagerProcess = new(MacroExpansion.Expand("${gmpm_path}"), gpmArgs, eOutputStream.Output, true); 

			// The handler is attached before the process starts, so it is in place even when Run
			// finishes within this call.
			packageManagerProcess.OnCompletion += exitcode =>
			{
				Log.WriteLine(eLog.Developer, "Packages Updated {0}", exitcode);
				packageManagerProcess = null;
			};
			if (async)
			{
				packageManagerProcess.RunAsync();
			}
			else
			{
				packageManagerProcess.Run();
			}
		}


		/// <summary>
		/// Serializes the Cronus cache and writes it as the single line of PreferencesPath,
		/// creating the folder first.
		/// </summary>
		public static void WriteCronusPreferences()
		{
			string json = JsonHelper.Serialize(cronus_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// HTML5
		// 

		public enum HTML5PackageChoice
		{
			HTML5Package_LooseFiles,
			HTML5Package_Zip,
			HTML5Package_Show
		}

		/// <summary>
		/// The debug and non-debug HTML5 settings are cached separately and reloaded by different
		/// key tests in the handler below.
		/// </summary>
		internal static HTML5DebugPreferences html5_debug_preferences = new HTML5DebugPreferences();
		internal static HTML5Preferences html5_preferences = new HTML5Preferences();


		public static void InitHTML5Preferences()
		{
			if (TargetManager.UserAllowedPlatforms.Contains("HTML5"))
			{
				DeviceManager.RegisterDeviceManager("HTML5", new HTML5DeviceManager());

				PreferencesManager.Register(typeof(HTML5DebugPreferences));
				html5_debug_preferences = PreferencesManager.Get<HTML5DebugPreferences>();

				PreferencesManager.Register(typeof(HTML5Preferences));
				html5_preferences = PreferencesManager.Get<HTML5Preferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					// The debug prefix also starts with "machine.Platform Settings.HTML5.", so
					// debug keys are excluded from the second test; each cache is re-read when
					// its own keys are in the batch.
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.HTML5.debug.")))
					{
						html5_debug_preferences = PreferencesManager.Get<HTML5DebugPreferences>();
					}
					{
						if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.HTML5.") && !_s.StartsWith("machine.Platform Settings.HTML5.debug.")))
						{
							html5_preferences = PreferencesManager.Get<HTML5Preferences>();
						}
					}

					// Exact-key test on the runner path; it runs after both caches are reloaded,
					// but UpdateHtml5RunnerPath reads the setting directly rather than from a
					// cache.
					if (_settings.Any(_s => _s == "machine.Platform Settings.HTML5.runner_path"))
					{
						UpdateHtml5RunnerPath();
					}
				};

				// Applies any stored runner path once at startup, without waiting for a change
				// event.
				UpdateHtml5RunnerPath();
			}
		}

		/// <summary>
		/// Trims the setting and returns quietly when it is empty, leaving the macro unchanged.
		/// Otherwise it expands macros and lowercases the result, then requires it to end in
		/// scripts.html5.zip or scripts. For example, ".../Scripts" passes but ".../scripts/" fails
		/// because of the trailing slash. On failure it warns with the unexpanded path and returns.
		/// On success the trimmed, unexpanded path keeps its original case when passed on.
		/// </summary>
		private static void UpdateHtml5RunnerPath()
		{
			string html5RunnerPath = PreferencesManager.GetSetting<string>("machine.Platform Settings.HTML5.runner_path");
			html5RunnerPath = html5RunnerPath.Trim();
			if (string.IsNullOrEmpty(html5RunnerPath))
			{
				return;
			}

			string expanded = MacroExpansion.Expand(html5RunnerPath).ToLower();
			if (!(expanded.EndsWith("scripts.html5.zip") || expanded.EndsWith("scripts")))
			{
				MessageDialog.ShowUnlocalisedWarning(
					"HTML5 Runner Path",
					"Path to HTML5 Runner is wrong:\n" + html5RunnerPath + "\nExpected scripts.html5.zip OR scripts folder");
				return;
			}

			DefaultMacros.UpdateHtml5RunnerPath(html5RunnerPath);
		}

		////////////////////////////////
		// 
		// iOS
		// 

		internal static iOSPreferences ios_preferences = new iOSPreferences();

		/// <summary>
		/// Same pattern as the other platforms: gated on "ios", with the reload keyed on the iOS
		/// prefix.
		/// </summary>
		public static void InitiOSPreferences()
        {
			if (TargetManager.UserAllowedPlatforms.Contains("ios"))
			{
				DeviceManager.RegisterDeviceManager("ios", new iOSDeviceManager());

				PreferencesManager.Register(typeof(iOSPreferences));
				ios_preferences = PreferencesManager.Get<iOSPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.iOS.")))
					{
						ios_preferences = PreferencesManager.Get<iOSPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// Serializes the iOS cache and writes it as the single line of PreferencesPath.
		/// </summary>
		public static void WriteiOSPreferences()
		{
			string json = JsonHelper.Serialize(ios_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// Linux
		// 

		internal static LinuxPreferences linux_preferences = new LinuxPreferences();

		/// <summary>
		/// Also enabled when the Test platform is allowed, so test setups get the Linux device
		/// manager and settings.
		/// </summary>
		public static void InitLinuxPreferences()
		{
			if (TargetManager.UserAllowedPlatforms.Contains("Linux") || TargetManager.UserAllowedPlatforms.Contains("Test"))
			{
				DeviceManager.RegisterDeviceManager("Linux", new LinuxDeviceManager());

				PreferencesManager.Register(typeof(LinuxPreferences));
				linux_preferences = PreferencesManager.Get<LinuxPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.Linux.")))
					{
						linux_preferences = PreferencesManager.Get<LinuxPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// When the cache is null an empty line is written instead of serialized JSON; the folder
		/// is still created.
		/// </summary>
		public static void WriteLinuxPreferences()
		{
			string json = string.Empty;
			if(linux_preferences != null)
			{
				json = JsonHelper.Serialize(linux_preferences);
			}

			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// Mac
		//

		public enum MacPackageChoice
		{
			MacPackage_Dmg,
			MacPackage_Zip,
			MacPackage_Show
		}

		internal static MacPreferences mac_preferences = new MacPreferences();

		public static void InitMacPreferences()
		{
			// Besides the allowed platforms Mac, ios and Test, a macOS host always passes this
			// gate. The reload below listens on the macOS prefix, not "Mac".
			if (TargetManager.UserAllowedPlatforms.Contains("Mac") || TargetManager.UserAllowedPlatforms.Contains("ios") || TargetManager.UserAllowedPlatforms.Contains("Test") || global::Core.CoreOS.System.Platform.OSType == OS.macOS)
			{
				DeviceManager.RegisterDeviceManager("Mac", new MacDeviceManager());

				PreferencesManager.Register(typeof(MacPreferences));
				mac_preferences = PreferencesManager.Get<MacPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.macOS.")))
					{
						mac_preferences = PreferencesManager.Get<MacPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// Serializes the Mac cache and writes it as the single line of PreferencesPath.
		/// </summary>
		public static void WriteMacPreferences()
		{
			string json = JsonHelper.Serialize(mac_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// TormeVia

		internal static TormeViaPreferences tormevia_preferences = new TormeViaPreferences();

		/// <summary>
		/// Gated on "tormevia", with the reload keyed on the lowercase tormevia prefix.
		/// </summary>
		public static void InitTormeViaPreferences()
		{
			if (TargetManager.UserAllowedPlatforms.Contains("tormevia"))
			{
				DeviceManager.RegisterDeviceManager("tormevia", new TormeViaDeviceManager());

				PreferencesManager.Register(typeof(TormeViaPreferences));
				tormevia_preferences = PreferencesManager.Get<TormeViaPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.tormevia.")))
					{
						tormevia_preferences = PreferencesManager.Get<TormeViaPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// Like the Linux writer, writes an empty line when the cache is null.
		/// </summary>
		public static void WriteTormeViaPreferences()
		{
			string json = string.Empty;
			if (tormevia_preferences != null)
			{
				json = JsonHelper.Serialize(tormevia_preferences);
			}

			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// Steam

		internal static string SteamOptionsPath { get => RalvoVel.Combine(AssetCompileCache, "steam_options.yy"); }

		/// <summary>
		/// Unlike most caches this starts null and stays null unless InitSteamPreferences passes
		/// its gate.
		/// </summary>
		internal static SteamPreferences steam_preferences;


		public static void InitSteamPreferences()
        {
			if (TargetManager.UserAllowedPlatforms.Contains("Windows") || TargetManager.UserAllowedPlatforms.Contains("Linux") || TargetManager.UserAllowedPlatforms.Contains("Mac") || TargetManager.UserAllowedPlatforms.Contains("Test"))
			{
				PreferencesManager.Register(typeof(SteamPreferences));
				steam_preferences = PreferencesManager.Get<SteamPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					// Only the exact steamsdk_path key triggers a reload, so a change to any other
					// Steam key leaves the cache as it was.
					if (_settings.Any(_s => _s.Equals("machine.Platform Settings.Steam.steamsdk_path")))
					{
						steam_preferences = PreferencesManager.Get<SteamPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// Writes to SteamOptionsPath under AssetCompileCache rather than to PreferencesPath,
		/// creating that folder first.
		/// </summary>
		public static void WriteSteamPreferences()
		{
			string json = JsonHelper.Serialize(steam_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(SteamOptionsPath));
			File.WriteAllLines(SteamOptionsPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// Miscellaneous

		internal static MiscPreferences misc_preferences;

		/// <summary>
		/// Not gated on any platform; the cache is loaded once here and is not reloaded by the
		/// handler below.
		/// </summary>
		public static void InitMiscPreferences()
        {
			PreferencesManager.Register(typeof(MiscPreferences));
			misc_preferences = PreferencesManager.Get<MiscPreferences>();

			PreferencesManager.OnChange += (List<string> _settings) =>
			{
                // A change to this game setting runs the platform_image_generator command once per
                // change batch.
                if (_settings.Any(_s => _s.Equals("game.Main Options.General.Generate Images")))
                {
					Plugins.Command.execute("platform_image_generator");
                }
			};
		}

        public static void WriteMiscPreferences()
        {

        }


		////////////////////////////////
		// 
		// PlayStation4

		internal static PS4Preferences ps4_preferences = new PS4Preferences();

		/// <summary>
		/// Gated on "ps4", with the reload keyed on the PS4 prefix.
		/// </summary>
		public static void InitPS4Preferences()
		{
			if (TargetManager.UserAllowedPlatforms.Contains("ps4"))
			{
				DeviceManager.RegisterDeviceManager("ps4", new PS4DeviceManager());

				PreferencesManager.Register(typeof(PS4Preferences));
				ps4_preferences = PreferencesManager.Get<PS4Preferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.PS4.")))
					{
						ps4_preferences = PreferencesManager.Get<PS4Preferences>();
					}
				};
			}
		}

		/// <summary>
		/// Serializes the PS4 cache and writes it as the single line of PreferencesPath.
		/// </summary>
		public static void WritePS4Preferences()
		{
			string json = JsonHelper.Serialize(ps4_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// PlayStation5

		internal static PS5Preferences ps5_preferences = new PS5Preferences();

		/// <summary>
		/// Gated on "ps5", with the reload keyed on the PS5 prefix.
		/// </summary>
		public static void InitPS5Preferences()
		{
			if (TargetManager.UserAllowedPlatforms.Contains("ps5"))
			{
				DeviceManager.RegisterDeviceManager("ps5", new PS5DeviceManager());

				PreferencesManager.Register(typeof(PS5Preferences));
				ps5_preferences = PreferencesManager.Get<PS5Preferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.PS5.")))
					{
						ps5_preferences = PreferencesManager.Get<PS5Preferences>();
					}
				};
			}
		}

		/// <summary>
		/// Serializes the PS5 cache and writes it as the single line of PreferencesPath.
		/// </summary>
		public static void WritePS5Preferences()
		{
			string json = JsonHelper.Serialize(ps5_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// Switch

		internal static SwitchPreferences switch_preferences = new SwitchPreferences();

		/// <summary>
		/// Gated on "switch", with the reload keyed on the Switch prefix.
		/// </summary>
		public static void InitSwitchPreferences()
		{
			if (TargetManager.UserAllowedPlatforms.Contains("switch"))
			{
				DeviceManager.RegisterDeviceManager("switch", new SwitchDeviceManager());

				PreferencesManager.Register(typeof(SwitchPreferences));
				switch_preferences = PreferencesManager.Get<SwitchPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.Switch.")))
					{
						switch_preferences = PreferencesManager.Get<SwitchPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// Serializes the Switch cache and writes it as the single line of PreferencesPath.
		/// </summary>
		public static void WriteSwitchPreferences()
		{
			string json = JsonHelper.Serialize(switch_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// tvOS
		// 

		internal static tvOSPreferences tvos_preferences = new tvOSPreferences();

		/// <summary>
		/// Gated on "tvos", with the reload keyed on the tvOS prefix.
		/// </summary>
		public static void InittvOSPreferences()
		{
			if (TargetManager.UserAllowedPlatforms.Contains("tvos"))
			{
				DeviceManager.RegisterDeviceManager("tvos", new tvOSDeviceManager());

				PreferencesManager.Register(typeof(tvOSPreferences));
				tvos_preferences = PreferencesManager.Get<tvOSPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.tvOS.")))
					{
						tvos_preferences = PreferencesManager.Get<tvOSPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// Serializes the tvOS cache and writes it as the single line of PreferencesPath.
		/// </summary>
		public static void WritetvOSPreferences()
		{
			string json = JsonHelper.Serialize(tvos_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// WASM

		internal static WASMPreferences wasm_preferences = new WASMPreferences();

		/// <summary>
		/// Gated on "wasm", with the reload keyed on the WASM prefix.
		/// </summary>
		public static void InitWASMPreferences()
		{
			if (TargetManager.UserAllowedPlatforms.Contains("wasm"))
			{
				DeviceManager.RegisterDeviceManager("wasm", new WASMDeviceManager());

				PreferencesManager.Register(typeof(WASMPreferences));
				wasm_preferences = PreferencesManager.Get<WASMPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.WASM.")))
					{
						wasm_preferences = PreferencesManager.Get<WASMPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// Serializes the WASM cache and writes it as the single line of PreferencesPath.
		/// </summary>
		public static void WriteWASMPreferences()
		{
			string json = JsonHelper.Serialize(wasm_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}

		////////////////////////////////
		// 
		// Windows
		// 

		public enum WindowsPackageChoice
		{
			WindowsPackage_Nsis,
			WindowsPackage_Zip,
			WindowsPackage_Show
		}

		internal static WindowsPreferences windows_preferences = new WindowsPreferences();

		public static void InitWindowsPreferences()
		{
			// Also enabled for the Test platform; NSISInstallScriptsProxy is registered alongside
			// WindowsPreferences, but only the latter is cached.
			if (TargetManager.UserAllowedPlatforms.Contains("Windows") || TargetManager.UserAllowedPlatforms.Contains("Test"))
			{
				DeviceManager.RegisterDeviceManager("Windows", new WindowsDeviceManager());

				PreferencesManager.Register(typeof(WindowsPreferences));
				PreferencesManager.Register(typeof(NSISInstallScriptsProxy));
				windows_preferences = PreferencesManager.Get<WindowsPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.Windows.")))
					{
						windows_preferences = PreferencesManager.Get<WindowsPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// Serializes the Windows cache and writes it as the single line of PreferencesPath.
		/// </summary>
		public static void WriteWindowsPreferences()
		{
			string json = JsonHelper.Serialize(windows_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}
		////////////////////////////////
		// 
		// XboxSeriesXS
		// 
		// 

		public enum XboxSeriesXSPackageChoice
		{
			XboxSeriesXSPackage_Dev,
			XboxSeriesXSPackage_Submission
		}

		internal static XboxSeriesXSPreferences xboxseriesxs_preferences = new XboxSeriesXSPreferences();

		public static void InitXboxSeriesXSPreferences()
		{
			if (TargetManager.UserAllowedPlatforms.Contains("xboxseriesxs"))
			{
				DeviceManager.RegisterDeviceManager("xboxseriesxs", new XboxSeriesXSDeviceManager());

				PreferencesManager.Register(typeof(XboxSeriesXSPreferences));
				xboxseriesxs_preferences = PreferencesManager.Get<XboxSeriesXSPreferences>();

				PreferencesManager.OnChange += (List<string> _settings) =>
				{
					// The prefix contains spaces, "Xbox Series XS.", unlike the lowercase platform
					// id "xboxseriesxs" used for the gate and device manager.
					if (_settings.Any(_s => _s.StartsWith("machine.Platform Settings.Xbox Series XS.")))
					{
						xboxseriesxs_preferences = PreferencesManager.Get<XboxSeriesXSPreferences>();
					}
				};
			}
		}

		/// <summary>
		/// Serializes the Xbox cache and writes it as the single line of PreferencesPath.
		/// </summary>
		public static void WriteXboxSeriesXSPreferences()
		{
			string json = JsonHelper.Serialize(xboxseriesxs_preferences);
			FileIO.CreateFolder(RalvoVel.GetDirectoryName(PreferencesPath));
			File.WriteAllLines(PreferencesPath, new string[] { json });
		}
	}
}
