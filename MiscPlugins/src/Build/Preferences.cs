/*
 * Keeps each build platform's preferences object in a static field and keeps it in step with
 * PreferencesManager. Most Init methods register a device manager and a preferences type, take the
 * current object from PreferencesManager.Get, then subscribe to OnChange and fetch it again
 * whenever a changed key starts with that platform's settings prefix. The Write methods serialize
 * the cached object to JSON and write it as one line to a file, creating the folder first. Cronus
 * setup waits until IDE.GMRT_FeatureAllowed is true, and the Cronus and HTML5 paths are checked on
 * change. Until the matching Init runs, each field holds a freshly constructed default object.
 */
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User;

using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    /// <summary>
    /// All state here is static, so every caller in the process shares one cached object per
    /// platform.
    /// </summary>
    static class Preferences
    {
        public enum HTML5PackageChoice
        {
            HTML5Package_LooseFiles,
            HTML5Package_Zip,
            HTML5Package_Show
        }
        
        public enum MacPackageChoice
        {
            MacPackage_Dmg,
            MacPackage_Zip,
            MacPackage_Show
        }

        /// <summary>
        /// The values are explicit and not in declaration order: Show is 2 and Gamestrip is 3, so a
        /// stored integer 3 maps to Gamestrip, not to Show.
        /// </summary>
        public enum TormeViaPackageChoice
        {
            TormeViaPackage_Game = 0,
            TormeViaPackage_Wallpaper = 1,
            TormeViaPackage_Gamestrip = 3,
            TormeViaPackage_Show = 2
        }

        public enum WindowsPackageChoice
        {
            WindowsPackage_Nsis,
            WindowsPackage_Zip,
            WindowsPackage_Show
        }
        
        public enum XboxSeriesXSPackageChoice
        {
            XboxSeriesXSPackage_Dev,
            XboxSeriesXSPackage_Submission
        }
        
        /// <summary>
        /// Starts as a constructed default so readers never see null before InitAndroidPreferences
        /// replaces it with the manager's copy.
        /// </summary>
        internal static AndroidPreferences android_preferences = new AndroidPreferences();
        /// <summary>
        /// InitAndroidPreferences does not copy jdk_location into this field. It stays empty until
        /// the command below runs or a change to a key ending in jdk_location arrives.
        /// </summary>
        internal static string android_jdk = "";
        public static void InitAndroidPreferences()
        {
            DeviceManager.RegisterDeviceManager("android", new AndroidDeviceManager());
            
            // The Proguard options proxy type is registered with the manager alongside
            // AndroidPreferences.
            PreferencesManager.Register(typeof(SolbeTec.GUI.Gadgets.Settings.AndroidProguardOptionsProxy));
            PreferencesManager.Register(typeof(AndroidPreferences));
            android_preferences = PreferencesManager.Get<AndroidPreferences>();
            // The handler runs on every change batch. Its two checks are independent, so a single
            // batch can trigger both.
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                // StartsWith is case-sensitive here, so only keys under exactly "machine.Platform
                // Settings.Android." trigger a fresh fetch of the object.
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.Android.")))
                {
                    android_preferences = PreferencesManager.Get<AndroidPreferences>();
                }
                // This runs after the fetch above, so if one batch contains both the Android
                // prefix and jdk_location, android_jdk takes the newly fetched value. The suffix
                // test matches any key ending in jdk_location, whatever its prefix.
                if (_settings.Any((_s) => _s.EndsWith("jdk_location")))
                {
                    android_jdk = android_preferences.jdk_location;
                }
            });
 
            // Registers a command that assigns the passed path straight to android_jdk without
            // touching android_preferences. A later jdk_location change replaces the value set
            // this way.
            Plugins.Command.add((System.Action<string>)((_path) => android_jdk = _path), "yy_android_currentjdk", "android_currentjdk", 
                                "Set Android JDK before apply is set", "function");
            
        }

        /// <summary>
        /// Serializes the cached Android object and writes it to Common.PreferencesPath.
        /// </summary>
        public static void WriteAndroidPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(android_preferences);
            
        
            // The directory of the target path is created before writing so that WriteAllLines
            // does not fail on a missing folder.
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            // WriteAllLines replaces any existing content with this single JSON line.
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        /// <summary>
        /// When the feature flag is already true, setup runs now. Otherwise it is attempted on
        /// every license change.
        /// </summary>
        public static void InitCronusPreferences()
        {
            // defer until license is available
            if (IDE.GMRT_FeatureAllowed) 
            {
                _InitCronusPreferences();
            } 
            else 
            {
                // This handler stays subscribed and fires on every later license change. The guard
                // in _InitCronusPreferences makes all calls after the first successful one do
                // nothing.
                IDE.OnLicenseChanged.DoEveryTime(() => {
                    _InitCronusPreferences();
                });
            }
        }

        /// <summary>
        /// Set only inside _InitCronusPreferences, once the feature is allowed. It is never reset,
        /// so Cronus registration happens at most once per process.
        /// </summary>
        static bool Cronus_PrefsInitialised = false;
        
        /// <summary>
        /// For example, if the flag is false at the first license change, nothing happens. If it is
        /// true at the second, registration runs and the flag is set. A third change returns at
        /// once.
        /// </summary>
        private static void _InitCronusPreferences()
        {
            // Prevent reentry
            if((!Cronus_PrefsInitialised) && IDE.GMRT_FeatureAllowed)
            {
                // The flag is set before registering so that any later call, including one from
                // the license handler, returns without registering the type or adding handlers a
                // second time.
                Cronus_PrefsInitialised = true;
                
                PreferencesManager.Register(typeof(CronusPlatformPreferences));
                cronus_platform_preferences = PreferencesManager.Get<CronusPlatformPreferences>();
                // Subscribed once, thanks to the guard. It refetches the Cronus object for any key
                // under "machine.Cronus." and then checks only the two path keys.
                PreferencesManager.OnChange.DoEveryTime((List<string> _changes) => {
                    if (_changes.Any((change) => (change.StartsWith("machine.Cronus."))))
                    {
                        cronus_platform_preferences = PreferencesManager.Get<CronusPlatformPreferences>();
                        // Each flag latches to true on its first exact match and later keys cannot
                        // clear it. For changes ["machine.Cronus.cronus_toolchain_path",
                        // "machine.Cronus.x"], checkCronusPath ends true and
                        // checkCronusAssetCompilerPath ends false.
                        bool checkCronusPath = false, checkCronusAssetCompilerPath = false;
                        foreach (string c in _changes) {
                            if (!checkCronusPath) {
                                checkCronusPath = (c == "machine.Cronus.cronus_toolchain_path");
                            }
                            if (!checkCronusAssetCompilerPath) {
                                checkCronusAssetCompilerPath = (c == "machine.Cronus.cronus_asset_compiler_path");
                            }
                        }
                        // Path checks run only for the keys that actually changed, so editing
                        // another Cronus setting raises no warning.
                        if (checkCronusPath)
                        {
                            UpdateCronusPath();
                        }
                        if (checkCronusAssetCompilerPath)
                        {
                            UpdateCronusAssetCompilerPath();
                        }
                    }
                });
                // Both paths are checked again each time preferences finish loading, whether or
                // not anything changed.
                PreferencesManager.OnLoaded.DoEveryTime(() => {
                    UpdateCronusPath();
                    UpdateCronusAssetCompilerPath();
                });
            }
        }

        internal static CronusPlatformPreferences cronus_platform_preferences = new CronusPlatformPreferences();
        /// <summary>
        /// Serializes the cached Cronus object to the same Common.PreferencesPath used by most
        /// other Write methods.
        /// </summary>
        public static void WriteCronusPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(cronus_platform_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }
        
        /// <summary>
        /// Only warns and stores nothing. The toolchain path is read again from the manager on each
        /// call rather than from cronus_platform_preferences.
        /// </summary>
        internal static void UpdateCronusPath()
        {
            // Trim makes a value made only of whitespace count as blank.
            string toolchainValue = PreferencesManager.GetSetting<string>("machine.Cronus.cronus_toolchain_path").Trim();
            if (string.IsNullOrEmpty(toolchainValue))
            {
                MessageDialog.ShowUnlocalisedWarning("GMRT", "Path to GMRT cannot be blank. It should point to the toolchain root");
            }
        }

        /// <summary>
        /// A blank value is accepted silently. A non-blank value is checked only on Windows, and
        /// the result is only a warning.
        /// </summary>
        internal static void UpdateCronusAssetCompilerPath()
        {
            string value = PreferencesManager.GetSetting<string>("machine.Cronus.cronus_asset_compiler_path");
            value = value.Trim();
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            else 
            {
                // On other operating systems a non-blank path is never checked.
                if (global::Core.CoreOS.System.Platform.OSType == eOSType.Windows) {
                    // Check the macro (if present)
                    string macroExpanded = MacroExpansion.Expand(value);
                    // The check runs on the expanded path, lowercased, so "C:\Tools\AC.EXE"
                    // passes. If expansion yields an empty string, no warning is shown. The
                    // message shows the unexpanded value the user typed.
                    if (!string.IsNullOrEmpty(macroExpanded) && !macroExpanded.ToLower().EndsWith(".exe")) {
                        MessageDialog.ShowUnlocalisedWarning("GMRT Asset Compiler", $"Path to the GMRT Asset Compiler is wrong:\n{value}\nExpected [.exe]");
                    }
                }
            }
        }

        internal static HTML5Preferences html5_preferences = new HTML5Preferences();
        /// <summary>
        /// Registers the HTML5 device manager and preferences, refreshes on HTML5-prefixed changes,
        /// and checks the runner path both on change and once at the end of init.
        /// </summary>
        public static void InitHTML5Preferences()
        {
            DeviceManager.RegisterDeviceManager("HTML5", new HTML5DeviceManager());
            
            PreferencesManager.Register(typeof(HTML5Preferences));
            html5_preferences = PreferencesManager.Get<HTML5Preferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.HTML5.")))
                {
                    html5_preferences = PreferencesManager.Get<HTML5Preferences>();
                }
                // Exact match, so only a change to runner_path itself triggers the check. A batch
                // with other HTML5 keys only refetches the object.
                if (_settings.Any((_s) => _s == "machine.Platform Settings.HTML5.runner_path"))
                {
                    UpdateHtml5RunnerPath();
                }
            });
            // Checks the stored runner path once at startup, so a bad saved value warns
            // immediately and a good one updates the macro.
            UpdateHtml5RunnerPath();
        }

        /// <summary>
        /// Blank input returns without warning and leaves the macro unchanged.
        /// </summary>
        private static void UpdateHtml5RunnerPath()
        {
            string html5RunnerPath = PreferencesManager.GetSetting<string>("machine.Platform Settings.HTML5.runner_path");
            html5RunnerPath = html5RunnerPath.Trim();
            if (string.IsNullOrEmpty(html5RunnerPath))
            {
                return;
            }
            else
            {
                // The lowercased expansion is used only for the suffix test. For example,
                // "${root}/Scripts.HTML5.zip" expands and lowercases to ".../scripts.html5.zip"
                // and passes.
                string path = MacroExpansion.Expand(html5RunnerPath).ToLower();
                // A path is accepted if it ends in either "scripts.html5.zip" or "scripts".
                // Anything else gets a warning that shows the unexpanded value.
                if (!path.EndsWith("scripts.html5.zip") && !path.EndsWith("scripts"))
                {
                    MessageDialog.ShowUnlocalisedWarning("HTML5 Runner Path", $"Path to HTML5 Runner is wrong:\n{html5RunnerPath}\nExpected scripts.html5.zip OR scripts folder");
                }
                else
                {
                    // The macro is updated with the expanded value (the default value is the macro
                    // itself), and only when the value is valid. An invalid path leaves the previous
                    // macro in place.
                    DefaultMacros.UpdateHtml5RunnerPath(MacroExpansion.Expand(html5RunnerPath));
                }
            }
        }
        
        internal static iOSPreferences ios_preferences = new iOSPreferences();
        /// <summary>
        /// Same pattern as the other platforms, under the prefix "machine.Platform Settings.iOS.".
        /// </summary>
        public static void InitiOSPreferences()
        {
            DeviceManager.RegisterDeviceManager("ios", new iOSDeviceManager());
            
            PreferencesManager.Register(typeof(iOSPreferences));
            ios_preferences = PreferencesManager.Get<iOSPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.iOS.")))
                {
                    ios_preferences = PreferencesManager.Get<iOSPreferences>();
                }
            });
        }

        /// <summary>
        /// Serializes the cached iOS object to Common.PreferencesPath.
        /// </summary>
        public static void WriteiOSPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(ios_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        internal static LinuxPreferences linux_preferences = new LinuxPreferences();
        /// <summary>
        /// Refreshes on keys under "machine.Platform Settings.Linux.".
        /// </summary>
        public static void InitLinuxPreferences()
        {
            DeviceManager.RegisterDeviceManager("Linux", new LinuxDeviceManager());
            
            PreferencesManager.Register(typeof(LinuxPreferences));
            linux_preferences = PreferencesManager.Get<LinuxPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.Linux.")))
                {
                    linux_preferences = PreferencesManager.Get<LinuxPreferences>();
                }
            });
        }

        /// <summary>
        /// Unlike most Write methods, this one guards against a null object.
        /// </summary>
        public static void WriteLinuxPreferences()
        {
            string value = string.Empty;
            // When linux_preferences is null, the file is still written, holding a single empty
            // line.
            if (linux_preferences != null)
            {
                value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(linux_preferences);
            }
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        internal static MacPreferences mac_preferences = new MacPreferences();
        /// <summary>
        /// The prefix checked here is "macOS", not "Mac", which is the device manager name.
        /// </summary>
        public static void InitMacPreferences()
        {
            DeviceManager.RegisterDeviceManager("Mac", new MacDeviceManager());
            
            PreferencesManager.Register(typeof(MacPreferences));
            mac_preferences = PreferencesManager.Get<MacPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.macOS.")))
                {
                    mac_preferences = PreferencesManager.Get<MacPreferences>();
                }
            });
        }

        public static void WriteMacPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(mac_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        internal static TormeViaPreferences tormevia_preferences = new TormeViaPreferences();
        /// <summary>
        /// The device name and key prefix are both lowercase "tormevia". The case-sensitive
        /// StartsWith will not match "TormeVia".
        /// </summary>
        public static void InitTormeViaPreferences()
        {
            DeviceManager.RegisterDeviceManager("tormevia", new TormeViaDeviceManager());
            
            PreferencesManager.Register(typeof(TormeViaPreferences));
            tormevia_preferences = PreferencesManager.Get<TormeViaPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.tormevia.")))
                {
                    tormevia_preferences = PreferencesManager.Get<TormeViaPreferences>();
                }
            });
        }

        /// <summary>
        /// As with Linux, a null object results in a single empty line being written.
        /// </summary>
        public static void WriteTormeViaPreferences()
        {
            string value = string.Empty;
            if (tormevia_preferences != null)
            {
                value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(tormevia_preferences);
            }
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        /// <summary>
        /// Recomputed on every access from Common.AssetCompileCache, so it follows any change to
        /// that cache location.
        /// </summary>
        internal static string SteamOptionsPath => RalvoVel.Combine(Common.AssetCompileCache, "steam_options.yy");
        internal static SteamPreferences steam_preferences = new SteamPreferences();
        /// <summary>
        /// No device manager is registered for Steam, only the preferences type.
        /// </summary>
        public static void InitSteamPreferences()
        {
            
            PreferencesManager.Register(typeof(SteamPreferences));
            steam_preferences = PreferencesManager.Get<SteamPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) =>
            {
                // Only an exact change to steamsdk_path refetches the object. Other Steam keys
                // leave the cached copy as it was.
                if (_settings.Any((_s) => _s.Equals("machine.Platform Settings.Steam.steamsdk_path")))
                {
                    steam_preferences = PreferencesManager.Get<SteamPreferences>();
                }
            });
        }

        /// <summary>
        /// Writes to steam_options.yy under the asset compile cache, not to Common.PreferencesPath.
        /// </summary>
        public static void WriteSteamPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(steam_preferences);

            FileIO.CreateFolder(RalvoVel.GetDirectoryName(SteamOptionsPath));
            System.IO.File.WriteAllLines(SteamOptionsPath, new string[] { value });
        }
        
        internal static MiscPreferences misc_preferences = new MiscPreferences();
        /// <summary>
        /// Registers MiscPreferences and reacts to one project-level key by running a command. It
        /// does not refetch misc_preferences on change.
        /// </summary>
        public static void InitMiscPreferences()
        {
            
            PreferencesManager.Register(typeof(MiscPreferences));
            misc_preferences = PreferencesManager.Get<MiscPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) =>
            {
                // The key lives under "game." rather than "machine.". Any change to it runs the
                // platform_image_generator command once per change batch.
                if (_settings.Any((_s) => _s.Equals("game.Main Options.General.Generate Images")))
                {
                    Command.execute("platform_image_generator");
                }
            });
        }

        public static void WriteMiscPreferences()
        {
        }

        internal static PS4Preferences ps4_preferences = new PS4Preferences();
        /// <summary>
        /// Refreshes on keys under "machine.Platform Settings.PS4.".
        /// </summary>
        public static void InitPS4Preferences()
        {
            DeviceManager.RegisterDeviceManager("ps4", new PS4DeviceManager());
            
            PreferencesManager.Register(typeof(PS4Preferences));
            ps4_preferences = PreferencesManager.Get<PS4Preferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.PS4.")))
                {
                    ps4_preferences = PreferencesManager.Get<PS4Preferences>();
                }
            });
        }

        public static void WritePS4Preferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(ps4_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        internal static PS5Preferences ps5_preferences = new PS5Preferences();
        /// <summary>
        /// Refreshes on keys under "machine.Platform Settings.PS5.".
        /// </summary>
        public static void InitPS5Preferences()
        {
            DeviceManager.RegisterDeviceManager("ps5", new PS5DeviceManager());
            
            PreferencesManager.Register(typeof(PS5Preferences));
            ps5_preferences = PreferencesManager.Get<PS5Preferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.PS5.")))
                {
                    ps5_preferences = PreferencesManager.Get<PS5Preferences>();
                }
            });
        }

        public static void WritePS5Preferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(ps5_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        internal static SwitchPreferences switch_preferences = new SwitchPreferences();
        /// <summary>
        /// Refreshes on keys under "machine.Platform Settings.Switch.".
        /// </summary>
        public static void InitSwitchPreferences()
        {
            DeviceManager.RegisterDeviceManager("switch", new SwitchDeviceManager());
            
            PreferencesManager.Register(typeof(SwitchPreferences));
            switch_preferences = PreferencesManager.Get<SwitchPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.Switch.")))
                {
                    switch_preferences = PreferencesManager.Get<SwitchPreferences>();
                }
            });
        }

        public static void WriteSwitchPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(switch_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        internal static tvOSPreferences tvos_preferences = new tvOSPreferences();
        /// <summary>
        /// Refreshes on keys under "machine.Platform Settings.tvOS.".
        /// </summary>
        public static void InittvOSPreferences()
        {
            DeviceManager.RegisterDeviceManager("tvos", new tvOSDeviceManager());
            
            PreferencesManager.Register(typeof(tvOSPreferences));
            tvos_preferences = PreferencesManager.Get<tvOSPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.tvOS.")))
                {
                    tvos_preferences = PreferencesManager.Get<tvOSPreferences>();
                }
            });
        }

        public static void WritetvOSPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(tvos_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        internal static WASMPreferences wasm_preferences = new WASMPreferences();
        /// <summary>
        /// Refreshes on keys under "machine.Platform Settings.WASM.".
        /// </summary>
        public static void InitWASMPreferences()
        {
            DeviceManager.RegisterDeviceManager("wasm", new WASMDeviceManager());
            
            PreferencesManager.Register(typeof(WASMPreferences));
            wasm_preferences = PreferencesManager.Get<WASMPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.WASM.")))
                {
                    wasm_preferences = PreferencesManager.Get<WASMPreferences>();
                }
            });
        }

        public static void WriteWASMPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(wasm_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        internal static WindowsPreferences windows_preferences = new WindowsPreferences();
        /// <summary>
        /// Also registers the NSIS install scripts proxy type, so both types are known to the
        /// manager before the Windows object is fetched.
        /// </summary>
        public static void InitWindowsPreferences()
        {
            DeviceManager.RegisterDeviceManager("Windows", new WindowsDeviceManager());
            
            PreferencesManager.Register(typeof(WindowsPreferences));
            PreferencesManager.Register(typeof(SolbeTec.GUI.Gadgets.Settings.NSISInstallScriptsProxy));
            windows_preferences = PreferencesManager.Get<WindowsPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.Windows.")))
                {
                    windows_preferences = PreferencesManager.Get<WindowsPreferences>();
                }
            });
        }

        public static void WriteWindowsPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(windows_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }

        internal static XboxSeriesXSPreferences xboxseriesxs_preferences = new XboxSeriesXSPreferences();
        /// <summary>
        /// The key prefix contains spaces, "Xbox Series XS.", while the device name is
        /// "xboxseriesxs".
        /// </summary>
        public static void InitXboxSeriesXSPreferences()
        {
            DeviceManager.RegisterDeviceManager("xboxseriesxs", new XboxSeriesXSDeviceManager());
            PreferencesManager.Register(typeof(XboxSeriesXSPreferences));
            xboxseriesxs_preferences = PreferencesManager.Get<XboxSeriesXSPreferences>();
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) => 
            {
                if (_settings.Any((_s) => _s.StartsWith("machine.Platform Settings.Xbox Series XS.")))
                {
                    xboxseriesxs_preferences = PreferencesManager.Get<XboxSeriesXSPreferences>();
                }
            });
        }

        /// <summary>
        /// Serializes the cached Xbox object and writes it as one line to Common.PreferencesPath.
        /// </summary>
        public static void WriteXboxSeriesXSPreferences()
        {
            string value = SolbeTec.Core.Utils.FileAPI.JsonHelper.Serialize(xboxseriesxs_preferences);
            
            FileIO.CreateFolder(RalvoVel.GetDirectoryName(Common.PreferencesPath));
            System.IO.File.WriteAllLines(Common.PreferencesPath, new string[] { value });
        }
    }
}
