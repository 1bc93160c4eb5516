/*
 * Starts the editor's plugin system. Initialise hooks logging, error reporting, preferences,
 * license feature flags and bundle event forwarding into the core plugin library. LoadPlugins then
 * picks a startup mode from a marker file and applies pending install and delete operations saved
 * on disk. It scans install and user folders for .gmplugin metadata, resolves JSON plugin lists to
 * known bundles, orders them by dependency and loads them. Initialise has to run first, or bundles
 * loaded at startup raise no OnBundleLoaded. A failed stage writes a safer mode to the marker file
 * for the next launch, so repeated failures step down from the saved list to the shipped list to
 * the minimum set.
 */
using CorePlugins.ErrorHandling;
using CorePlugins.Loading.PluginLoaders;
using LanguagePluginLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins.Loading;
using SystemAndResourceEditorPluginLoader;
using SolbeTec.Resources;
using SolbeTec.GUI;
using System.IO;
using CorePlugins;
using System.Text.Json;
using Log = SolbeTec.Core.Utils.Log;

namespace SolbeTec.Plugins
{
    public static class PluginManager
    {
        #region WeakEvents

        /// <summary>
        /// Signature of the notification raised once at the end of a successful LoadPlugins.
        /// </summary>
        public delegate void BundlesLoadedDelegate();

        /// <summary>
        /// Raised only by LoadPlugins after BundlesLoadedAtStartup has been set, and only on a path
        /// that returns true; a failed startup never raises it.
        /// </summary>
        public static WeakEventStruct<BundlesLoadedDelegate>
            OnBundlesLoadedForFirstTime = new WeakEventStruct<BundlesLoadedDelegate>();
        #endregion

        /// <summary>
        /// Format strings that take a single argument in their {0} placeholder.
        /// </summary>
        public static class Macros
        {
            public const string BundlePath = "GmBundlePath_{0}";
            public const string PluginPath = "GmPluginPath_{0}";
        }

        private const string StartupLoaders          = "./StartupLoaders.gmplugin";
        private const string MinimumStartupLoaders   = "./MinimumStartupLoaders.gmplugin";
        private const string StartupPlugin           = "./Startup.gmplugin";
        private const string MinimumStartupPlugin    = "./MinimumStartup.gmplugin";

        /// <summary>
        /// Combined with the Plugins folder under ${system_directory} in Initialise, the legacy
        /// conversion and DetermineStartupLoadType, which deletes this file whenever a safe-mode
        /// marker is found.
        /// </summary>
        private const string UserPluginFileName      = "user_plugins.json";

        // this allows us to deferr plugin installs till we are not using any of the files
        // so we can overwrite them.
        private static Dictionary<string, PluginDeferredOp> DeferredPluginOps;

        /// <summary>
        /// One pending folder operation, stored as JSON in plugin_ops.json; the parameterless
        /// constructor and public setters let System.Text.Json rebuild it on load. PackageDir is
        /// null for deletes and is then left out of the file.
        /// </summary>
        private class PluginDeferredOp
        {
            public string Operation { get; set; }
            public string PluginDir { get; set; }
            public string PackageDir { get; set; }

            public PluginDeferredOp() { }
            public PluginDeferredOp(string _operation, string _pluginDir, string _packageDir)
            {
                Operation = _operation;
                PluginDir = _pluginDir;
                PackageDir = _packageDir;
            }
        }

        /// <summary>
        /// Values stored in Operation; an op read back with any other string is skipped by
        /// DoDeferredPluginInstallation but still removed along with the file.
        /// </summary>
        private const string PLUGINOP_INSTALL = "INSTALL";
        private const string PLUGINOP_DELETE = "DELETE";
        #region Core Access
        /// <summary>
        /// Every bundle the core knows from scanned metadata, loaded or not; LoadBundleListFromFile
        /// matches list entries only against this, so metadata must be scanned before any list is
        /// resolved.
        /// </summary>
        public static IReadOnlyList<CorePlugins.GMPluginBundle> Bundles => CorePlugins.CorePlugins.AllPluginBundles;

        /// <summary>
        /// Re-evaluated on each access, so unlike BundlesLoadedAtStartup it reflects bundles loaded
        /// or unloaded after startup.
        /// </summary>
        public static IEnumerable<CorePlugins.GMPluginBundle> LoadedBundles => Bundles
            .Where(bundle => bundle.IsLoaded);
        public static IEnumerable<CorePlugins.GMPlugin> LoadedPlugins => LoadedBundles
            .SelectMany(bundle => bundle.Plugins);

        /// <summary>
        /// Bundles that were loaded at startup.
        /// </summary>
        public static IReadOnlyList<CorePlugins.GMPluginBundle> BundlesLoadedAtStartup { get; private set; }
        #endregion

        /// <summary>
        /// The type of start-up load that we are doing.
        /// </summary>
        public static eStartupLoad StartupLoadMode { get; private set; }

        /// <summary>
        /// Created empty by Initialise and null until Initialise has run.
        /// </summary>
        public static SolbeTec.Plugins.Loading.PluginLoadCollection UserLoadCollection { get; private set; }

        /// <summary>
        /// Full path to user plugins json
        /// </summary>
        public static string UserPluginFilePath { get; private set; }

        // Preferences
        internal static PluginPreferences Preferences { get; private set; }

        /// <summary>
        /// Default loads the saved plugin list when one exists, Startup ignores it and loads only
        /// the shipped ./plugins.json, and MinimumStartup loads the minimal loader and plugin sets.
        /// WriteStartupLoadType stores these names as text and DetermineStartupLoadType parses them
        /// back, so renaming a member changes what an existing marker file means.
        /// </summary>
        public enum eStartupLoad
        {
            Default = 0,
            Startup,
            MinimumStartup,
        }
        /// <summary>
        /// Always returns true; an exception from any step propagates to the caller instead of
        /// producing false.
        /// </summary>
        internal static bool Initialise()
        {
            Command.Initialise();

            CorePlugins.Log.LogImplementation = new CorePluginsLogger();

            // Enables error reporting.
            CorePlugins.CorePlugins.ErrorQueue.WriteErrorsToLog = true;

            InitializePreferences();

            CorePlugins.CorePlugins.IsMasterBuild = false;

            // Forwards core bundle events to this class's weak events. Each call to Initialise
            // adds another pair of lambdas, so calling it twice would raise every forwarded event
            // twice.
            CorePlugins.CorePlugins.OnBundleLoaded += (_bundle) =>
            {
                OnBundleLoaded.Throw(_bundle);
            };

            CorePlugins.CorePlugins.OnBundleUnloaded += (_bundle) =>
            {
                OnBundleUnloaded.Throw(_bundle);
            };

            // Runs before UserPluginFilePath is assigned, which is why the conversion builds the
            // same path itself.
            HandleUserPluginFileConversion();
            UserPluginFilePath = Path.Combine(Path.Combine(MacroExpansion.Expand("${system_directory}"), "Plugins"), UserPluginFileName);

            UserLoadCollection = new SolbeTec.Plugins.Loading.PluginLoadCollection();

            // UpdateFeatureFlags is registered to run each time the license changes, not once.
            IDE.OnLicenseChanged.DoEveryTime(UpdateFeatureFlags);

            return true;
        }

        /// <summary>
        /// Builds the flag set from the comma-separated ${feature_flags_enable} macro plus the keys
        /// of the license's flags-and-configs map. The HashSet drops duplicates: a macro of "a, b"
        /// and a license key "b" give {a, b}.
        /// </summary>
        private static void UpdateFeatureFlags()
        {
            var featureFlags = new HashSet<string>();

            var license = IDE.UserManager.License;
            // Each piece is trimmed before it is added, so "a, b" yields "b" rather than " b" and
            // matches the same flag from the license.
            Array.ForEach(MacroExpansion.Expand("${feature_flags_enable}").Split(','), ff => { ff = ff.Trim(); featureFlags.Add(ff); });
            Array.ForEach(license.GetFeatureFlagsAndConfigs().Keys.ToArray(), i => { featureFlags.Add(i); });

            // Config keys and the internal-developer state travel separately from the merged flag
            // list.
            CorePlugins.CorePlugins.UpdateFeatureFlags(featureFlags.ToList(), license.GetConfigs().Keys.ToList(), IDE.CurrentUser.InternalDeveloper);
        }
        

        /// <summary>
        /// Migrates legacy list files in the system Plugins folder. startup_plugins.json is deleted
        /// outright. user_plugins_beta.json is rewritten as user_plugins.json and then deleted; if
        /// user_plugins.json already exists, the legacy file is just deleted and the existing file
        /// is kept.
        /// </summary>
        private static void HandleUserPluginFileConversion()
        {
            // old and very old file names
            string pluginInstallDirectory = Path.Combine(MacroExpansion.Expand("${system_directory}"), "Plugins");
            string oldStartupPluginFile = Path.Combine(pluginInstallDirectory, "startup_plugins.json");
            string oldUserPluginFile = Path.Combine(pluginInstallDirectory, "user_plugins_beta.json");
            string currentUserPluginFile = Path.Combine(pluginInstallDirectory, UserPluginFileName);

            // Logs and swallows delete failures, so a locked legacy file never stops Initialise.
            void TryDeleteFile(string path)
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, $"Error deleting user plugin file {path} - " + e.Message);
                }
            }

            // very old one can just disappear
            if (Path.Exists(oldStartupPluginFile)) 
            {
                TryDeleteFile(oldStartupPluginFile);
            }

            if (Path.Exists(oldUserPluginFile))
            {
                //move up to new user plugin file
                if (Path.Exists(currentUserPluginFile))
                {
                    // no idea if this will ever happen
                    TryDeleteFile(oldUserPluginFile);
                    return;
                }

                // just rename it to the new name
                var plugins = PluginLoadCollection.LoadFromFile(oldUserPluginFile);
                // If the legacy list cannot be parsed, nothing is written, yet the legacy file is
                // still deleted below.
                plugins?.SaveToFile(currentUserPluginFile);
                
                TryDeleteFile(oldUserPluginFile);
            }




        }
        /// <summary>
        /// Preferences stays null until PreferencesManager reports it has loaded. After that it is
        /// fetched again whenever any changed setting name contains ".Plugin."; changes to other
        /// settings leave the held instance as it is.
        /// </summary>
        private static void InitializePreferences()
        {
            // Register plugin preferences
            PreferencesManager.OnLoaded.DoOnce(() =>
            {
                PreferencesManager.Register(typeof(PluginPreferences));

                Preferences = PreferencesManager.Get<PluginPreferences>();
            });

            // Handle plugin preferences
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) =>
            {
                if (_settings.Any(_s => _s.Contains(".Plugin.")))
                {
                    Preferences = PreferencesManager.Get<PluginPreferences>();
                }
            });
        }

        /// <summary>
        /// Order matters. Deferred ops run first so plugin folders are replaced before metadata is
        /// read from them. Install and user metadata are loaded before any list is resolved, since
        /// entries only match bundles already known. errorMessage carries a message key, not text,
        /// and can be non-empty even when this returns true.
        /// </summary>
        public static bool LoadPlugins(out string errorMessage)
        {
            errorMessage = string.Empty;
            eStartupLoad startupLoadType = DetermineStartupLoadType();
            // Stored before loading so the mode stays readable whether or not the load succeeds.
            StartupLoadMode = startupLoadType;

            DoDeferredPluginInstallation();

            LoadMetadataFromInstall();
            LoadMetadataFromUserDirectories();

            switch (startupLoadType)
            {
                case eStartupLoad.Default:
                case eStartupLoad.Startup:
                    if (!DoFullLoad(startupLoadType, out errorMessage))
                        return false;
                    break;

                case eStartupLoad.MinimumStartup:
                    if (!DoMinimumLoad())
                    {
                        errorMessage = "SplashScreen_PluginVerySafeLoadFailed";
                        return false;
                    }
                    break;

                // DetermineStartupLoadType only returns the three defined values, so this branch
                // only guards against a value outside them.
                default:
                    Log.WriteLine(eLog.Critical, "Unknown Startup load type. Aborting.");
                    return false;
            }

            // A snapshot taken once; later loads and unloads do not change it.
            BundlesLoadedAtStartup = CorePlugins.CorePlugins.AllPluginBundles.Where(bundle => bundle.IsLoaded).ToList();
            OnBundlesLoadedForFirstTime.Throw();
            return true;
        }

        #region GML-Specific Loading
        /// <summary>
        /// Loads the minimal loader bundles, then attaches loader callbacks and sets up GUI and
        /// hotkey handling, then loads the minimal plugin set. The callbacks go on before that
        /// second load so the editors, systems and languages it brings reach their registries. Ends
        /// by running the bug-report command. No marker is written on failure; LoadPlugins returns
        /// the very-safe-load key.
        /// </summary>
        private static bool DoMinimumLoad()
        {
            // A relative path, resolved against the process working directory like the other ./
            // lists.
            var bundles = LoadAndValidatePluginsFromFiles(new[] { "./minimum-loaders.json", });

            if (bundles == null)
            {
                Log.WriteLine(eLog.Critical, "Failed loading minimum loader set. Aborting.");
                return false;
            }

            if (!LoadBundles(bundles))
            {
                Log.WriteLine(eLog.Critical, "Failed loading minimum loaders. Aborting.");
                return false;
            }

            SetResourceEditorLoaderCallbacks();
            SetSystemLoaderCallbacks();
            SetLanguageLoaderCallbacks();

            GUIPluginHandler.TrySetup();
            HotkeyPluginHandler.TrySetup();

            // At this point in a minimum load we have a working editor
            // so we can now start to load the plugin info.
            var minimumSet = LoadAndValidatePluginsFromFiles(new[] { "./minimum-plugins.json", });

            if (minimumSet == null)
            {
                Log.WriteLine(eLog.Critical, "Failed loading minimum plugin set. Aborting.");
                return false;
            }

            if (!LoadBundles(minimumSet))
            {
                Log.WriteLine(eLog.Critical, "Failed loading minimum plugins. Aborting.");
                return false;
            }

            // Open a bug report
            Command.execute("open_yy_create_bug_report");


            return true;
        }

        /// <summary>
        /// The same loader steps as the first half of DoMinimumLoad, driven by
        /// ./plugin-loaders.json; every full load runs this before any plugin list.
        /// </summary>
        private static bool LoadFullLoaders()
        {
            var bundles = LoadAndValidatePluginsFromFiles(new[] { "./plugin-loaders.json", });

            if (bundles == null)
            {
                Log.WriteLine(eLog.Critical, "Failed loading loader set. Aborting.");
                return false;
            }

            if (!LoadBundles(bundles))
            {
                Log.WriteLine(eLog.Critical, "Failed loading loaders. Aborting.");
                return false;
            }

            SetResourceEditorLoaderCallbacks();
            SetSystemLoaderCallbacks();
            SetLanguageLoaderCallbacks();

            GUIPluginHandler.TrySetup();
            HotkeyPluginHandler.TrySetup();

            return true;
        }

        /// <summary>
        /// Loads just the shipped ./plugins.json list, with no saved list merged in.
        /// </summary>
        private static bool LoadOurPlugins()
        {
            var ourBundle = LoadAndValidatePluginsFromFiles(new[] { "./plugins.json" });
            if (ourBundle == null)
            {
                Log.WriteLine(eLog.Critical, "Failed loading our plugin set. Aborting.");
                return false;
            }

            if (!LoadBundles(ourBundle))
            {
                Log.WriteLine(eLog.Critical, "Failed loading our plugins. Aborting.");
                return false;
            }

            return true;
        }
        #endregion

        #region Temporary Plugin Random Handling
        /// <summary>
        /// Throws for MinimumStartup, which has its own path in DoMinimumLoad. After the loaders,
        /// Startup mode or a missing saved list under ${system_directory}/Plugins loads only the
        /// shipped list. Otherwise the saved list is merged with the shipped one and loaded.
        /// </summary>
        private static bool DoFullLoad(eStartupLoad loadType, out string errorMessage)
        {
            if (loadType == eStartupLoad.MinimumStartup)
                throw new ArgumentException();

            errorMessage = string.Empty;

            if (!LoadFullLoaders())
            {
                // A loader failure makes the next launch use MinimumStartup.
                WriteStartupLoadType(eStartupLoad.MinimumStartup);
                errorMessage = "SplashScreen_PluginSafeLoadFailed";
                return false;  
            }

            string pluginPath = Path.Join(SolbeTec.Core.Utils.MacroExpansion.Expand("${system_directory}"), "Plugins", "plugins.json");
            // Example: Default mode with no saved plugins.json takes this branch just as Startup
            // mode does.
            if (loadType == eStartupLoad.Startup || !File.Exists(pluginPath))
            {
                if (!LoadOurPlugins())
                {                    
                    WriteStartupLoadType(eStartupLoad.MinimumStartup);
                    errorMessage = "SplashScreen_PluginSafeLoadFailed";
                    return false;
                }

                return true;
            }

            // The saved list comes first, and a name already taken by an earlier list is not added
            // again. So an entry in both lists resolves through the saved list, while shipped
            // bundles absent from it are still added.
            var bundles = LoadAndValidatePluginsFromFiles(new[] { pluginPath, "./plugins.json" });

            // An unreadable or invalid list falls back to ./plugins.json and, when that loads,
            // still returns true. Callers must check errorMessage even when LoadPlugins succeeds.
            if (bundles == null)
            {
                errorMessage = "SplashScreen_PluginLoadFailedFallback";

                Log.WriteLine(eLog.Critical, "Failed loading user plugin set.");
                if (!LoadOurPlugins())
                {
                    WriteStartupLoadType(eStartupLoad.MinimumStartup);
                    errorMessage = "SplashScreen_PluginSafeLoadFailed";
                    return false;
                }
                return true;
            }
            else
            {
                // Bundles loaded before the failing one stay loaded. The Startup marker makes the
                // next launch ignore the saved list, and on reading the marker
                // DetermineStartupLoadType also deletes the saved plugins.json.
                if (!LoadBundles(bundles))
                {
                    errorMessage = "SplashScreen_PluginLoadFailedRestart";
                    WriteStartupLoadType(eStartupLoad.Startup);

                    Log.WriteLine(eLog.Critical, "Failed loading user plugins. Aborting.");
                    return false;
                }
            }

            return true;
        }
        #endregion

        #region Plugin Load Collection Loading
        /// <summary>
        /// Recomputed on each access from ${system_directory}.
        /// </summary>
        private static string DeferredPluginOpsFile { get => Path.Join(MacroExpansion.Expand("${system_directory}"), "Plugins", @"plugin_ops.json"); }

        /// <summary>
        /// Reads plugin_ops.json and applies each op. DELETE removes the plugin folder recursively.
        /// INSTALL deletes the plugin folder, recreates it empty, and passes the package and plugin
        /// folders to RalvoVel.CopyDirectory when the package folder exists. Each op has its own
        /// try, so a failure is logged and the rest still run. The dictionary and file are then
        /// cleared whatever the outcome, so a failed op is not tried again.
        /// </summary>
        private static void DoDeferredPluginInstallation()
        {
            LoadDeferredOps();

            if (DeferredPluginOps != null)
            {
                foreach (KeyValuePair<string, PluginDeferredOp> kvp in DeferredPluginOps)
                {
                    var op = kvp.Value.Operation;
                    try
                    { 
                        if (op == PLUGINOP_DELETE)
                        {
                            // dir to delete
                            Directory.Delete(kvp.Value.PluginDir, recursive: true);
                        }
                        else if (op == PLUGINOP_INSTALL)
                        {
                            string pluginFolder = kvp.Value.PluginDir;
                            string packageFolder = kvp.Value.PackageDir;

                            if (Directory.Exists(pluginFolder))
                            {
                                Directory.Delete(pluginFolder, true);
                            }

                            // create empty
                            Directory.CreateDirectory(pluginFolder);

                            // if we dont have a package folder we will just leave it empty to be created when a package is installed
                            if (Directory.Exists(packageFolder))
                            {
                                RalvoVel.CopyDirectory(packageFolder, pluginFolder, true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(eLog.Critical, $"FAILED DeferredPluginOp {op}:{kvp.Value.PluginDir} , {kvp.Value.PackageDir}\n" + e.ToString());
                    }
                }
                DeferredPluginOps = null;
                FileIO.DeleteFile(DeferredPluginOpsFile);
            }
        }

        /// <summary>
        /// Builds the lookup key from the scoped name by replacing each '/' with '-', so "a/b"
        /// looks up "a-b"; it only matches if an op was stored under that exact string. True only
        /// for a pending INSTALL, and false once DoDeferredPluginInstallation has cleared the
        /// dictionary.
        /// </summary>
        public static bool IsPluginInstallDeferred(string scopedName)
        {
            if (DeferredPluginOps == null)
            {
                return false;
            }
            var pluginFolder = scopedName.Replace("/", "-");

            if (DeferredPluginOps.TryGetValue(pluginFolder, out PluginDeferredOp op))
            {
                return op.Operation == PLUGINOP_INSTALL;
            }
            return false;
        }

        /// <summary>
        /// Stores the op under the key taken from the install folder and replaces any pending op
        /// for that key, so a delete overrides an earlier install and the reverse. The whole
        /// dictionary is rewritten to disk so the op survives until the next LoadPlugins.
        /// </summary>
        public static void MarkPluginForDeferredDelete(string pluginInstallFolder)
        {
            var pluginName = RalvoVel.GetFileName(pluginInstallFolder);
            var op = new PluginDeferredOp(PLUGINOP_DELETE, pluginInstallFolder, null);

            if (DeferredPluginOps == null)
            {
                DeferredPluginOps = new();
            }
            DeferredPluginOps[pluginName] = op;
            SaveDeferredOps();
        }
        /// <summary>
        /// The package folder may not exist yet; the op then leaves an empty plugin folder.
        /// </summary>
        public static void MarkPluginForDeferredInstall(string pluginInstallFolder, string packageInstallDirectory)
        {
            var pluginName = RalvoVel.GetFileName(pluginInstallFolder);
            var op = new PluginDeferredOp(PLUGINOP_INSTALL, pluginInstallFolder, packageInstallDirectory);

            if (DeferredPluginOps == null)
            {
                DeferredPluginOps = new();
            }
            DeferredPluginOps[pluginName] = op;
            SaveDeferredOps();
        }
        /// <summary>
        /// Writes indented JSON, drops null properties, and does nothing when no ops are pending.
        /// Errors are logged rather than thrown, so after a failed write the op lives only in
        /// memory for this session.
        /// </summary>
        private static void SaveDeferredOps()
        {
            if (DeferredPluginOps == null)
            {
                return;
            }

            try
            {
                string fileText = JsonSerializer.Serialize(DeferredPluginOps, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
                FileIO.WriteTextFile(DeferredPluginOpsFile, fileText);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, e.ToString());
            }
        }
        /// <summary>
        /// Resets to null first, so an empty or unreadable file, or any read or parse exception,
        /// leaves null, which DoDeferredPluginInstallation treats as nothing to do.
        /// </summary>
        private static void LoadDeferredOps()
        {
            DeferredPluginOps = null;

            try
            {
                var fileText = FileIO.ReadTextFile(DeferredPluginOpsFile);
                if (!string.IsNullOrEmpty(fileText))
                {
                    DeferredPluginOps = JsonSerializer.Deserialize<Dictionary<string, PluginDeferredOp>>(fileText);
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, e.ToString());
            }
        }

        /// <summary>
        /// Merges the lists in the order given and skips any bundle whose name an earlier list
        /// already supplied: [A,B] then [B,C] gives A,B,C. A list that fails to load is skipped.
        /// Returns null when nothing resolved at all or when the dependency graph is invalid; that
        /// error goes on the core error queue. On success, bundles come in dependency load order,
        /// not file order.
        /// </summary>
        private static IReadOnlyList<CorePlugins.GMPluginBundle> LoadAndValidatePluginsFromFiles(IReadOnlyList<string> files)
        {
            var allBundles = new List<CorePlugins.GMPluginBundle>();

            foreach (var plugin in files)
            {
                if (LoadBundleListFromFile(plugin) is IReadOnlyList<CorePlugins.GMPluginBundle> bundleList)
                {
                    allBundles.AddRange(bundleList.Where(_x => allBundles.FirstOrDefault(_y => _y.Name == _x.Name) is null));
                }
            }

            if (!allBundles.Any())
            {
                return null;
            }

            return PluginDependencyGraph.TryFromBundles(allBundles).Match(
                result => result.BundleLoadOrder,
                error =>
                {
                    Log.WriteLine(eLog.Critical, $"Error validating plugin files {files} - the dependency" +
                                                  $"graph is invalid");
                    CorePlugins.CorePlugins.ErrorQueue.Enqueue(error);
                    return null;
                }
            );
        }

        /// <summary>
        /// Resolves each entry to the first bundle in Bundles that MatchesBundle accepts. Unmatched
        /// entries are logged and skipped, so the result can be shorter than the list or empty.
        /// Null only when the file is missing or could not be parsed.
        /// </summary>
        private static IReadOnlyList<CorePlugins.GMPluginBundle> LoadBundleListFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Log.WriteLine(eLog.Critical, "Failed loading plugin list '" + path + "' - the path does not exist.");
                return null;
            }

            var collection = PluginLoadCollection.LoadFromFile(path);

            if (collection == null)
            {
                Log.WriteLine(eLog.Critical, "Failed loading plugin list '" + path + "' - the collection was null.");
                return null;
            }

            List<CorePlugins.GMPluginBundle> retval = new List<CorePlugins.GMPluginBundle>();
            foreach (PluginToLoad plugin in collection)
            {
                var bundle = Bundles.FirstOrDefault(b => plugin.MatchesBundle(b));
                if (bundle == null)
                {
                    Log.WriteLine(eLog.Critical, $"Failed loading plugin list '{path}' - no matching plugin" +
                                                  $" was found for entry '{plugin}'.");
                    continue;
                }

                retval.Add(bundle);
            }

            return retval;
        }

        /// <summary>
        /// Stops at the first failure and returns false, leaving earlier bundles loaded; the
        /// failure goes on the core error queue.
        /// </summary>
        private static bool LoadBundles(IReadOnlyList<CorePlugins.GMPluginBundle> bundles)
        {
            foreach (var bundle in bundles)
            {
                if (!CorePlugins.CorePlugins.LoadPluginBundle(bundle, false).Match(
                    none => true,
                    failure =>
                    {
                        CorePlugins.CorePlugins.ErrorQueue.Enqueue(failure);
                        return false;
                    }))
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
        #region Plugin Metadata Loading

        /// <summary>
        /// Registers each top-level .gmplugin file with its own call, so one file's metadata is
        /// passed apart from the others.
        /// </summary>
        private static void LoadMetadataFromDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(directory, "*.gmplugin", SearchOption.TopDirectoryOnly))
            {
                CorePlugins.CorePlugins.LoadPluginMetadata(new List<string> { file });
            }
        }

        /// <summary>
        /// Descends until it finds a folder holding .gmplugin files, then stops there. Example:
        /// Plugins/x/a.gmplugin is read, but Plugins/x/y/b.gmplugin is not, because x already holds
        /// a bundle file. The root folder's own files are never scanned; a missing root is skipped.
        /// </summary>
        private static void LoadMetadataFromSubdirectories(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            var subdirectories =
                Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly);

            foreach (var subdirectory in subdirectories)
            {
                var bundleFiles =
                    Directory.EnumerateFiles(subdirectory, "*.gmplugin", SearchOption.TopDirectoryOnly);

                if (bundleFiles.Any())
                {
                    LoadMetadataFromDirectory(subdirectory);
                }
                else
                {
                    LoadMetadataFromSubdirectories(subdirectory);
                }
            }
        }

        /// <summary>
        /// Scans the working directory's own .gmplugin files first. ./Plugins and then ./packages
        /// are walked only when ./Plugins exists.
        /// </summary>
        private static void LoadMetadataFromInstall()
        {
            LoadMetadataFromDirectory(".");

            if (!Directory.Exists("./Plugins"))
            {
                return;
            }

            LoadMetadataFromSubdirectories("./Plugins");
            LoadMetadataFromSubdirectories("./packages");
        }

        /// <summary>
        /// The system folder is scanned before the local one; either may be missing and is then
        /// skipped.
        /// </summary>
        private static void LoadMetadataFromUserDirectories()
        {
            var systemDirectory = Path.Combine(Core.Utils.MacroExpansion.Expand("${system_directory}"), "Plugins");
            var localDirectory = Path.Combine(Core.Utils.MacroExpansion.Expand("${local_directory}"), "Plugins");

            LoadMetadataFromSubdirectories(systemDirectory);
            LoadMetadataFromSubdirectories(localDirectory);
        }
        #endregion
        #region Loader Callbacks

        /// <summary>
        /// Takes the first registered loader of this type; when there is none, nothing is attached
        /// and no error is reported. Handlers are added with +=, so each call adds another pair;
        /// one startup runs either DoMinimumLoad or LoadFullLoaders, and each calls this once.
        /// </summary>
        private static void SetResourceEditorLoaderCallbacks()
        {
            var resourceLoader = CorePlugins.Loading.PluginLoaderManager.PluginLoaders.FirstOrDefault(loader => loader is SystemAndResourceEditorPluginLoader.ResourceEditorPluginLoader) as SystemAndResourceEditorPluginLoader.ResourceEditorPluginLoader;
            if (resourceLoader is not null)
            {
                resourceLoader.OnResourceEditorLoaded += ResourceEditorManager.RegisterResourceEditor;
                resourceLoader.OnResourceEditorUnloaded += ResourceEditorManager.UnregisterResourceEditor;
            }

        }

        /// <summary>
        /// System loads and unloads go to the same register and unregister methods as resource
        /// editors.
        /// </summary>
        private static void SetSystemLoaderCallbacks()
        {
            var systemLoader = CorePlugins.Loading.PluginLoaderManager.PluginLoaders.FirstOrDefault(loader => loader is SystemAndResourceEditorPluginLoader.SystemPluginLoader) as SystemAndResourceEditorPluginLoader.SystemPluginLoader;
            if (systemLoader is not null)
            {
                systemLoader.OnSystemLoaded += ResourceEditorManager.RegisterResourceEditor;
                systemLoader.OnSystemUnloaded += ResourceEditorManager.UnregisterResourceEditor;
            }
        }

        /// <summary>
        /// Ties language bundle loads and unloads to language pack handling, with the same
        /// first-match lookup as the other loaders.
        /// </summary>
        private static void SetLanguageLoaderCallbacks()
        {
            var loader = CorePlugins.Loading.PluginLoaderManager.PluginLoaders.FirstOrDefault(loader => loader is LanguagePluginLoader.LanguagePluginLoader) as LanguagePluginLoader.LanguagePluginLoader;
            if (loader is not null)
            {
                loader.OnLanguageLoaded += LanguagePluginManager.LoadLanguagePack;
                loader.OnLanguageUnloaded += LanguagePluginManager.UnloadLanguagePack;
            }
        }
        #endregion

        #region Startup Load Type
        /// <summary>
        /// The plugin_safe_mode marker is used once. It is read and deleted, and its presence also
        /// deletes user_plugins.json and the saved plugins.json, so a marker holding unknown text
        /// still resets both lists and leaves Default. The whole text is compared ignoring case, so
        /// "startup" matches but "Startup" with a trailing newline does not. Any exception is
        /// logged and the result stays Default, since the mode is set only after every file step.
        /// </summary>
        private static eStartupLoad DetermineStartupLoadType()
        {
            // Determine the type of Startup load that we're gonna do.
            eStartupLoad startupLoadType = eStartupLoad.Default;

            try
            {
                string pluginSafeModeFilePath = Path.Combine(SolbeTec.Core.Utils.MacroExpansion.Expand("${system_directory}"), "Plugins", "plugin_safe_mode");
                string userPluginsFilePath = Path.Combine(Core.Utils.MacroExpansion.Expand("${system_directory}"), "Plugins", UserPluginFileName);
                string ourPluginsFilePath = Path.Combine(Core.Utils.MacroExpansion.Expand("${system_directory}"), "Plugins", "plugins.json");

                if (Path.Exists(pluginSafeModeFilePath))
                {
                    string loadTypeString = File.ReadAllText(pluginSafeModeFilePath);

                    File.Delete(pluginSafeModeFilePath);

                    if (Path.Exists(userPluginsFilePath)) // delete the file so that if they really want to reset they can
                    {
                        File.Delete(userPluginsFilePath);
                    }

                    if (Path.Exists(ourPluginsFilePath)) // delete the file so that if they really want to reset they can
                    {
                        File.Delete(ourPluginsFilePath);
                    }

                    if (string.Equals(loadTypeString, "Startup", StringComparison.OrdinalIgnoreCase))
                        startupLoadType = eStartupLoad.Startup;
                    else if (string.Equals(loadTypeString, "MinimumStartup", StringComparison.OrdinalIgnoreCase))
                        startupLoadType = eStartupLoad.MinimumStartup;
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Error loading start up load type: " + e.Message);
            }

            return startupLoadType;
        }

        /// <summary>
        /// Writes the enum name that DetermineStartupLoadType reads on the next launch, creating
        /// the Plugins folder if needed and overwriting any earlier marker. A write error is only
        /// logged, and the next launch then runs as Default.
        /// </summary>
        private static void WriteStartupLoadType(eStartupLoad loadType)
        {
            try
            {
                var erroredFile = Path.Combine(Core.Utils.MacroExpansion.Expand("${system_directory}"), "Plugins", "plugin_safe_mode");
                if (!Directory.Exists(Path.GetDirectoryName(erroredFile)))
                    Directory.CreateDirectory(Path.GetDirectoryName(erroredFile));

                File.WriteAllText(erroredFile, loadType.ToString());
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Error writing to plugin safe mode file - " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Shuts down only the resource editor manager.
        /// </summary>
        public static void Quit()
        {
            ResourceEditorManager.Quit();
        }

        /// <summary>
        /// One instance created with the class and shared by the loader callbacks, DisablePlugin
        /// and Quit.
        /// </summary>
        public static ResourceEditorManager ResourceEditorManager { get; } = new ResourceEditorManager();


        #region WeakEvents
        public delegate void PluginBundleCallback(CorePlugins.GMPluginBundle _bundle);

        /// <summary>
        /// Raised through the forwarding lambdas that Initialise attaches to the core bundle
        /// events.
        /// </summary>
        public static WeakEventStruct<PluginBundleCallback> OnBundleLoaded =
            new WeakEventStruct<PluginBundleCallback>();
        
        public static WeakEventStruct<PluginBundleCallback> OnBundleUnloaded =
            new WeakEventStruct<PluginBundleCallback>();
        #endregion

        /// <summary>
        /// Passes both arguments straight to ResourceEditorManager.DisablePlugin.
        /// </summary>
        public static void DisablePlugin(string _typeName, bool _disable = true)
        {
            ResourceEditorManager.DisablePlugin(_typeName, _disable);
        }

        #region Plugin Command Flags

        /// <summary>
        /// Maps a flag key to one command; registering an existing key replaces its command.
        /// </summary>
        static Dictionary<string, string> ms_pluginCommandFlags = new Dictionary<string, string>();

        public static void RegisterPluginFlag(string _key, string _command)
        {
            ms_pluginCommandFlags[_key] = _command;
        }

        public static void UnregisterPluginFlag(string _key)
        {
            // Removing a key that is not present does nothing.
            ms_pluginCommandFlags.Remove(_key);
        }

        /// <summary>
        /// When the key is absent this returns false and _command is null.
        /// </summary>
        public static bool HasPluginFlag(string _key, out string _command)
        {
            return ms_pluginCommandFlags.TryGetValue(_key, out _command);
        }
        #endregion
    }
}
