/*
 * Parses signed .gmplugin metadata into bundle, plugin, assembly and dependency objects, and
 * exposes static entry points that carry bundles through discovery, verification, loading,
 * updating and unloading. DiscoverPlugins finds the files in the registered directories, and
 * LoadPluginMetadata reads and signature-checks each one. VerifyPluginMetadata then passes each
 * plugin's data to the loader for its type and marks the bundle failed when any check rejects it.
 * Loading runs in a fixed order (queue, resolve, load), and each step refuses to start unless the
 * queue is in the state the previous step leaves. Registries, queues, flags and handlers are all
 * static and shared across the process.
 */
using CorePlugins.LoadingErrors;
using CorePlugins.PluginChoiceHandler;
using CorePlugins.Loading;
using CorePlugins.Loading.PluginLoaders;
using SystemAndResourceEditorPluginLoader;
using CorePlugins.PluginManagerInterfaces;
using CorePlugins.VersionSupport;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace CorePlugins
{
    /// <summary>
    /// Wraps one plugin entry of a bundle's metadata. Names, description and version are copied at
    /// construction, while the type string is read from the raw JSON on every access. Equality
    /// compares names, description, version, resolved type and parent bundle rather than
    /// references.
    /// </summary>
    public class GMPlugin : IEquatable<GMPlugin>
    {
        // Raw Data accessor
        private GMPluginJSON JSON { get; init; }

        // Identification & Name

        public string Name { get; init; }
        public string LocalisedName { get; init; }
        public string Description { get; init; }
        internal GMPluginVersion Version { get; init; }

        /// <summary>
        /// The <see cref="ePluginType"/> of this plugin.
        /// Determines which scriptable core will use this plugin.
        /// </summary>
        public ePluginType PluginType
        {
            get
            {
                // Matching is case-insensitive, so "System", "SYSTEM" and "system" all give
                // ePluginType.System. Any string not listed here, such as "library", gives
                // Unknown, which VerifyPluginMetadata rejects with an UnknownPluginTypeError.
                switch (JSON.type.ToLowerInvariant())
                {
                    case "resource editor":
                        return ePluginType.Editor;
                    case "system":
                        return ePluginType.System;
                    case "language":
                        return ePluginType.Language;
                    case "hotkey":
                        return ePluginType.Hotkey;
                    case "gui":
                        return ePluginType.Gui;
                    default:
                        return ePluginType.Unknown;
                }
            }
        }

        /// <summary>
        /// Kept as raw JSON, since only the loader picked for this plugin's type can interpret it,
        /// through IsPluginDataValid during verification.
        /// </summary>
        internal JsonElement PluginData { get; init; }

        /// <summary>
        /// The type as written in the metadata, e.g. "library" for plugins that only carry code.
        /// </summary>
        public string Type => JSON.type;

        // Assemblies
        public List<GMPluginAssembly> RequiredAssemblies { get; init; }

        // Dependencies
        internal List<GMPluginDependency> Dependencies { get; init; }

        public GMPluginBundle ParentBundle
        {
            get; internal set;
        }

        /// <summary>
        /// The constructor leaves this unset.
        /// </summary>
        internal AssemblyLoadContext AssemblyLoadContext
        {
            get;
            set;
        }

        internal GMPlugin(GMPluginBundle parentBundle, GMPluginJSON json)
        {
            JSON = json;

            // Identification & Name
            Name = JSON.plugin_name;
            LocalisedName = JSON.localised_name;
            Description = JSON.description;
            Version = new GMPluginVersion(json.plugin_version);

            PluginData = JSON.plugin_data;

            // ParentBundle must be assigned before the assembly loop below, because each
            // GMPluginAssembly constructor reads parentPlugin.ParentBundle.MetadataPath to locate
            // its file.
            ParentBundle = parentBundle;
            
            // Assemblies
            RequiredAssemblies = new List<GMPluginAssembly>();
            // Each assembly entry is wrapped with this plugin as its parent. An empty
            // required_assemblies array leaves the list empty rather than null.
            foreach (var assembly in JSON.required_assemblies)
            {
                RequiredAssemblies.Add(new GMPluginAssembly(this, assembly));
            }

            // Dependencies
            Dependencies = new List<GMPluginDependency>();
            // Dependencies keep only a name and version bounds here, and the Plugin link on each
            // stays null after construction.
            foreach (var dependency in JSON.dependencies)
            {
                Dependencies.Add(new GMPluginDependency(dependency));
            }
        }
        
        /// <summary>
        /// Returns true if given GMPlugin is the value of this GMPlugin.
        /// </summary>
        /// <param name="other">Target</param>
        /// <returns>true if both instances are the same</returns>
        public bool Equals(GMPlugin other)
        {
            // Compare reference
            if (other is null)
            {
                return false;
            }

            // Version is compared with the == operator of GMPluginVersion and ParentBundle with
            // its own Equals, so the result follows how those types define equality. PluginType is
            // recomputed from the JSON type string on both sides.
            return Name == other.Name && LocalisedName == other.LocalisedName && Description == other.Description && Version == other.Version && PluginType == other.PluginType && ParentBundle.Equals(other.ParentBundle);
        }

        /// <summary>
        /// Returns true if given object is the value of this GMPlugin.
        /// </summary>
        /// <param name="obj">Target</param>
        /// <returns>true if both instances are the same</returns>
        public override bool Equals(object? obj)
        {
            // Compare reference
            if (!(obj is GMPlugin other))
            {
                return false;
            }

            // Anything that is not a GMPlugin, null included, has already returned false, so only
            // typed comparisons reach the value check.
            return Equals(other);
        }

        /// <summary>
        /// Hashcode.
        /// </summary>
        public override int GetHashCode()
        {
            // Multiplies the hashes of the compared members except ParentBundle. Plugins that
            // differ only in their bundle therefore share a hash and are told apart by Equals.
            return Name.GetHashCode() * LocalisedName.GetHashCode() * Description.GetHashCode() * Version.GetHashCode() * PluginType.GetHashCode();
        }
    }
    
    /// <summary>
    /// Describes one named dependency with a minimum version and an optional maximum, both parsed
    /// from the metadata strings at construction.
    /// </summary>
    public class GMPluginDependency
    {
        // Identification
        public string Name { get; init; }

        // Lifetime
        public GMPluginVersion MinVersion { get; init; }
        public GMPluginVersion? MaxVersion { get; init; }

        // Plugin link
        public GMPlugin? Plugin { get; set; }

        // Raw Data accessor
        public GMPluginDependencyJSON JSON { get; init; }

        internal GMPluginDependency(GMPluginDependencyJSON json)
        {
            JSON = json;

            Name = json.dependency_name;
            MinVersion = new GMPluginVersion(json.min_version);
            // An empty or missing max_version gives a null MaxVersion. min_version gets no such
            // check and is always passed to GMPluginVersion.
            MaxVersion = (!string.IsNullOrEmpty(json.max_version)) ? new GMPluginVersion(json.max_version) : null;
        }
    }
    
    /// <summary>
    /// Describes one assembly a plugin needs: its name, version, checksum and a file path resolved
    /// against the folder of the bundle's metadata file. The Assembly property is not set by the
    /// constructor.
    /// </summary>
    public class GMPluginAssembly : IEquatable<GMPluginAssembly>
    {
        // Identification & Name
        public string Name { get; init; }

        // Local Path - Resource Editor
        public string Path { get; init; }

        public GMPlugin? ParentPlugin { get; set; }

        public Assembly? Assembly { get; set; }

        // Validation
        public string Checksum { get; init; }

        // Raw Data accessor
        private GMPluginAssemblyJSON JSON { get; init; }

        // Lifetime
        public GMPluginAssemblyVersion Version { get; init; }

        internal GMPluginAssembly(GMPlugin parentPlugin, GMPluginAssemblyJSON json)
        {
            JSON = json;

            // Identification & Name
            Name = JSON.assembly_name;
            Version = new GMPluginAssemblyVersion(json.version);

            // Local Path - Resource Editor
            string? parentDirectory = System.IO.Path.GetDirectoryName(parentPlugin.ParentBundle.MetadataPath);

            // When the metadata path has no directory part, for example a bare "foo.gmplugin",
            // construction stops here and Path, Checksum and ParentPlugin are left unassigned.
            if (string.IsNullOrEmpty(parentDirectory))
                return;

            // The JSON path is relative to the metadata file, so metadata in Plugins/Foo with path
            // bin/Foo.dll resolves to the bin/Foo.dll inside Plugins/Foo. Path.Combine returns an
            // absolute JSON path unchanged.
            Path = System.IO.Path.Combine(parentDirectory, JSON.path);

            // Validation
            Checksum = JSON.checksum;

            ParentPlugin = parentPlugin;
        }

        public override bool Equals(object? obj)
        {
            // A null argument or one that is not a GMPluginAssembly becomes null through the as
            // cast, and so compares unequal.
            return Equals(obj as GMPluginAssembly);
        }

        public bool Equals(GMPluginAssembly? other)
        {
            // Compare reference
            if (other is null)
            {
                return false;
            }

            // Compares name, version, resolved path, parent plugin and checksum.
            // ParentPlugin.Equals brings in the plugin's value equality, which in turn compares
            // parent bundles.
            return Name == other.Name && Version.Equals(other.Version) && Path == other.Path && ParentPlugin.Equals(other.ParentPlugin) && Checksum.Equals(other.Checksum);
        }

        public override int GetHashCode()
        {
            // Hashes only the name, the version value and the path, a subset of the members Equals
            // compares.
            return HashCode.Combine(Name, Version.Value, Path);
        }
    }

    /// <summary>
    /// Functional interface of the CorePlugins library.
    /// </summary>
    public static partial class CorePlugins
    {
        /// <summary>
        /// Write-only: the value is forwarded to the static
        /// ResourceEditorPluginLoader.ResourceEditorPluginManager, and nothing here reads it back.
        /// </summary>
        public static IResourceEditorPluginManager ResourceEditorPluginManager {
            set
            {
                ResourceEditorPluginLoader.ResourceEditorPluginManager = value;
            }
        }

        /// <summary>
        /// Also takes an IResourceEditorPluginManager, which goes to SystemPluginLoader's field of
        /// the same name.
        /// </summary>
        public static IResourceEditorPluginManager SystemPluginManager
        {
            set
            {
                SystemPluginLoader.ResourceEditorPluginManager = value;
            }
        }

        /// <summary>
        /// Forwarded to the static LanguagePluginManager on LanguagePluginLoader.
        /// </summary>
        public static ILanguagePluginManager LanguagePluginManager
        {
            set
            {
                LanguagePluginLoader.LanguagePluginLoader.LanguagePluginManager = value;
            }
        }

        /// <summary>
        /// Starts as a DefaultPluginChoiceHandler, so the property has a handler before any caller
        /// sets one.
        /// </summary>
        private static IPluginChoiceHandler m_pluginChoiceHandler = new DefaultPluginChoiceHandler();

        public static IPluginChoiceHandler PluginChoiceHandler {
            get
            {
                return m_pluginChoiceHandler;
            }
            set
            {
                // A null assignment is ignored and the current handler kept, so the getter never
                // returns null.
                if (value != null)
                    m_pluginChoiceHandler = value;
            }
        }

        /// <summary>
        /// A queue which stores all <see cref="PluginLoadQueueItem"/>s which are awaiting plugin resolving/loading.
        /// </summary>
        internal static PluginLoadQueue LoadQueue { get; } = new PluginLoadQueue();

        /// <summary>
        /// Flag for checking whether the <see cref="CorePlugins"/> library is in a <see cref="PluginLoadQueue.eState.Unresolved"/> state.
        /// </summary>
        public static bool HasLoadPluginsToResolve => LoadQueue.State == PluginLoadQueue.eState.Unresolved;

        /// <summary>
        /// Flag for checking whether the <see cref="CorePlugins"/> library is in a <see cref="PluginLoadQueue.eState.Resolved"/> state.
        /// </summary>
        public static bool HasPluginsToLoad => LoadQueue.State == PluginLoadQueue.eState.Resolved;

        /// <summary>
        /// A queue which stores <see cref="PluginUpdateQueueItem"/>s which are awaiting plugin resolving/update.
        /// </summary>
        internal static PluginUpdateQueue UpdateQueue { get; } = new PluginUpdateQueue();


        /// <summary>
        /// Flag for checking whether the <see cref="CorePlugins"/> library is in a <see cref="PluginUpdateQueue.eState.Unresolved"/> state.
        /// </summary>
        public static bool HasUpdatePluginsToResolve => UpdateQueue.State == PluginUpdateQueue.eState.Unresolved;

        /// <summary>
        /// Flag for checking whether the <see cref="CorePlugins"/> library is in a <see cref="PluginUpdateQueue.eState.Resolved"/> state.
        /// </summary>
        public static bool HasPluginsToUpdate => UpdateQueue.State == PluginUpdateQueue.eState.Resolved;

        public static bool IsMasterBuild { get; set; } = false;

        /// <summary>
        /// JsonSerializerOptions are used whenever JSON is serialized.
        /// JSON is currently serialized during the creation/update of .gmplugin metadata.
        /// </summary>
        public static JsonSerializerOptions DefaultSerialiserOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>
        /// Every bundle whose metadata parsed, passed the signature check and was constructed, in
        /// discovery order, including bundles that later failed verification or were never loaded.
        /// Nothing in this class removes entries.
        /// </summary>
        public static List<GMPluginBundle> AllPluginBundles { get; } = new List<GMPluginBundle>();
        /// <summary>
        /// Returned directly by ActivePluginBundles, so callers get the live list rather than a
        /// copy.
        /// </summary>
        private static List<GMPluginBundle> m_activePluginBundles = new List<GMPluginBundle>();

        /// <summary>
        /// Raw JSON of each bundle read by ReadPluginJSONFile, appended only after all its checks
        /// pass.
        /// </summary>
        private static List<GMPluginBundleJSON> GMPluginBundlesJSON { get; } = new List<GMPluginBundleJSON>();

        /// <summary>
        /// Directories scanned by DiscoverPlugins. AddDiscoveryDirectory only adds paths that exist
        /// at that moment and are not already listed.
        /// </summary>
        internal static List<string> DiscoveryDirectories { get; } = new List<string>();
        internal static bool RequireAllowedPlugins { get; set; } = true;
        /// <summary>
        /// Relative paths such as the default resolve against the process's current working
        /// directory.
        /// </summary>
        public static string PluginSystemDirectory { get; set; } = "./Plugins";

        /// <summary>
        /// Key and value are the same flag string; the dictionary serves key lookups in
        /// IsFeatureEnabled.
        /// </summary>
        private static Dictionary<string, string> m_featureFlagsEnable = new Dictionary<string, string>();
        private static Dictionary<string, string> m_featureFlagsDisable = new Dictionary<string, string>();
        private static bool m_isInternalDeveloper = false;

        internal delegate void FeatureFlagsUpdatedDelegate();
        /// <summary>
        /// Raised by UpdateFeatureFlags once both flag sets and the developer status have been
        /// replaced. The static constructor subscribes the handler that unloads bundles whose flag
        /// is no longer enabled.
        /// </summary>
        internal static event FeatureFlagsUpdatedDelegate? OnFeatureFlagsUpdated;

        /// <summary>
        /// Gets the current, read-only, feature flags that are enabled.
        /// Contains < Feature Flag, Feature Flag >
        /// </summary>
        public static ReadOnlyDictionary<string, string> FeatureFlagsEnable // key: Feature Flag, Value: Feature Flag
        {
            // ReadOnlyDictionary wraps the live dictionary without copying it, so a view taken
            // earlier reflects later UpdateFeatureFlags calls.
            get => new ReadOnlyDictionary<string, string>(m_featureFlagsEnable);
        }

        /// <summary>
        /// Gets the current, read-only, feature flags that are disabled.
        /// Contains < Feature Flag, Feature Flag >
        /// </summary>
        public static ReadOnlyDictionary<string, string> FeatureFlagsDisable // key: Feature Flag, Value: Feature Flag
        {
            get => new ReadOnlyDictionary<string, string>(m_featureFlagsDisable);
        }

        /// <summary>
        /// Gets the current active developer status.
        /// </summary>
        public static bool IsInternalDeveloper => m_isInternalDeveloper;

        public static List<GMPluginBundle> ActivePluginBundles => m_activePluginBundles;

        /// <summary>
        /// Except compares with GMPluginBundle equality and returns distinct items, so a bundle
        /// listed twice in AllPluginBundles appears once here.
        /// </summary>
        public static List<GMPluginBundle> InactivePluginBundles => AllPluginBundles.Except(m_activePluginBundles).ToList();

        public static List<GMPluginBundle> LatestReleaseBundles
        {
            get
            {
                List<GMPluginBundle> latestBundles = new List<GMPluginBundle>();
                
                // Groups bundles by name and keeps the highest Version in each group. With A 1.0,
                // B 1.0 and A 2.0 the result is A 2.0 then B 1.0, ordered by each name's first
                // appearance. Among equal versions the earlier bundle wins because
                // OrderByDescending is stable.
                AllPluginBundles.GroupBy(bundle => bundle.Name).ToList().ForEach(
                    group =>
                    {
                        latestBundles.Add(
                            group.OrderByDescending(
                                bundle => bundle.Version
                            ).First()
                        );
                    }
                );

                return latestBundles;
            }
        }

        /// <summary>
        /// Flattens bundles into their plugins and builds a new list on each access.
        /// </summary>
        public static List<GMPlugin> AllPlugins => AllPluginBundles.SelectMany(p => p.Plugins).ToList();

        public static List<GMPlugin> ActivePlugins => ActivePluginBundles.SelectMany(p => p.Plugins).ToList();

        public static List<GMPlugin> InactivePlugins => InactivePluginBundles.SelectMany(p => p.Plugins).ToList();

        /// <summary>
        /// Read by the feature flag handler to unload a bundle's dependents; nothing in this class
        /// assigns it.
        /// </summary>
        internal static PluginDependencyGraph PluginDependencyGraph { get; set; }

        /// <summary>
        /// Initialises all CorePlugins library static variables.
        /// </summary>
        static CorePlugins()
        {
            // Loaders are registered first because VerifyPluginMetadata needs PluginLoaderManager
            // to find a loader for every plugin it checks.
            RegisterPluginLoaders();
            // Starts empty rather than null, so the Any() check in VerifyPluginMetadata works
            // before a caller sets the list.
            AllowedPlugins = Array.Empty<string>();

            // Iterating a copy keeps the loop valid if unloading changes ActivePluginBundles. Only
            // bundles in the Loaded state whose flag is now disabled, or missing from the enable
            // set, are unloaded, together with their dependents. A bundle with an empty flag
            // always stays, because IsFeatureEnabled returns true for it.
            OnFeatureFlagsUpdated += () =>
            {
                // Loop through a copy of current active bundles
                foreach (var bundle in new List<GMPluginBundle>(ActivePluginBundles))
                {
                    // If bundle is loaded, and feature is no longer enabled, then we need to unload it
                    if (bundle.LoadState == GMPluginBundle.eLoadState.Loaded && !IsFeatureEnabled(bundle.FeatureFlag))
                    {
                        // Unload bundle, and all dependencies associated with it
                        PluginLoading.UnloadPluginBundleAndDependents(bundle, PluginDependencyGraph);
                    }
                }
            };
        }

        /// <summary>
        /// Runs the per-plugin checks over a list, so a bad plugin affects only its own bundle.
        /// Null entries are logged and skipped, and any failed check sets the whole parent bundle's
        /// LoadState to Failed. While AllowedPlugins is empty, its warning is logged once for every
        /// non-null plugin.
        /// </summary>
        public static void VerifyPluginMetadata(List<GMPlugin> pluginsToVerify)
        {
            foreach (var plugin in pluginsToVerify)
            {
                if (plugin == null)
                {
                    Log.WriteLine(ILog.eLog.PluginDev, $"Error verifying plugin metadata - null plugin");
                    continue;
                }

                if (!AllowedPlugins.Any())
                {
                    Log.WriteLine(ILog.eLog.PluginDev, $"Plugin Warning - AllowedPlugins has not been set.");
                }

                if (!VerifyPluginMetadata(plugin))
                {
                    plugin.ParentBundle.LoadState = GMPluginBundle.eLoadState.Failed;
                }
            }
        }

        ///
        /// These are actions which a library user <i>can</i> perform. Mainly used for helping discover available plugins, and
        /// for loading bundles into the dependability and loading queues.
        /// 
        public static string[] AllowedPlugins { get; set; }

        /// <summary>
        /// Add custom discovery directory for discovering plugin metadata to load.
        /// </summary>
        /// <param name="_path"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void AddDiscoveryDirectory(string _path)
        {
            // Null and empty paths throw, while a path that does not exist is only logged and
            // ignored.
            if (string.IsNullOrEmpty(_path))
                throw new ArgumentNullException(nameof(_path));

            // Ensure path exists
            if (!Directory.Exists(_path))
            {
                Log.WriteLine(ILog.eLog.PluginDev, "Error adding plugin discovery directory - directory does not exist");
                return;
            }

            // Duplicates are found by exact string match, so "./Plugins" and "Plugins" would both
            // be kept.
            if (!DiscoveryDirectories.Contains(_path))
                DiscoveryDirectories.Add(_path);
        }

        /// <summary>
        /// Remove a custom discovery directory if added. Cannot be used to remove base directory.
        /// </summary>
        /// <param name="_path">Directory to remove</param>
        /// <returns>true if directory removed</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static bool RemoveDiscoveryDirectory(string _path)
        {
            if (string.IsNullOrEmpty(_path))
                throw new ArgumentNullException(nameof(_path));

            // Returns false when the path was never added; comparison is by exact string.
            return DiscoveryDirectories.Remove(_path);
        }

        /// <summary>
        /// Discover .gmplugin metadata files in set plugin system directory and in any set discovery directories.
        /// </summary>
        /// <returns>List of .gmpluginfiles</returns>
        public static List<string> DiscoverPlugins()
        {
            List<string> gmpluginFiles = new List<string>();

            foreach (var directory in DiscoveryDirectories)
            {
                // A directory deleted from disk after it was added is skipped without a log entry.
                if (Directory.Exists(directory))
                {
                    try
                    {
                        // Searches subfolders too and turns backslashes into forward slashes, so a
                        // file reached through either separator style gives one string. An error
                        // in one directory loses that directory's results but is logged, and the
                        // remaining directories are still scanned.
                        gmpluginFiles.AddRange(
                            Directory
                                .GetFiles(directory, "*.gmplugin", SearchOption.AllDirectories).ToList()
                                .Select(path => path.Replace('\\', '/'))
                                .ToList()
                        );
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(ILog.eLog.PluginDev, $"Error discovering plugins - {e.Message}");
                    }
                }
            }

            // Distinct drops identical paths found twice, for example when a directory and one of
            // its subfolders are both registered.
            return gmpluginFiles.Distinct().ToList();
        }

        /// <summary>
        /// Load all <see cref="GMPluginBundle"/>s from the list given. Each element of the list should contain a path to a valid .gmplugin file.
        /// </summary>
        /// <param name="files">List of plugin metadata paths.</param>
        /// <returns>List of new loaded <see cref="GMPluginBundle"/>s</returns>
        public static List<GMPluginBundle> LoadPluginMetadata(List<string> files)
        {
            // Each file is handled on its own, so a bad file produces a warning and the rest still
            // load. A bundle joins AllPluginBundles only after reading and construction both
            // succeed.
            List<GMPluginBundle> loadedBundles = new List<GMPluginBundle>();
            foreach (var file in files)
            {
                try
                {
                    var bundle = new GMPluginBundle(ReadPluginJSONFile(file), file);
                    loadedBundles.Add(bundle);
                    AllPluginBundles.Add(bundle);
                }
                catch(ArgumentException)
                {
                    // ArgumentException, including its subclass ArgumentNullException, is reported
                    // as missing metadata. ReadPluginJSONFile throws it for an empty path or a
                    // file that does not exist.
                    PluginWarningHandler.AddWarning(new PluginMissingMetadataLoadError(file));
                }
                catch (Exception)
                {
                    // Every other failure, such as empty content, malformed JSON, no plugins or a
                    // failed signature, is reported as invalid metadata.
                    PluginWarningHandler.AddWarning(new PluginInvalidMetadataLoadError(file));
                }
            }
            return loadedBundles;
        }

        /// <summary>
        /// Discovers new plugins and loads their metadata into <see cref="CorePlugins"/>.
        /// </summary>
        public static void RefreshAvailablePlugins()
        {
            // Get paths for any bundles we've already discovered
            var knownBundlePaths = AllPluginBundles.Select(b => b.MetadataPath);
            // Discover all plugins, but take the new metadata bundle path away from the known bundle paths
            var bundlePaths = DiscoverPlugins().Except(knownBundlePaths).ToList();
            // Only newly discovered paths are parsed, matched by exact string against each known
            // bundle's MetadataPath, so a second call with no new files on disk does nothing.
            // Verification then runs on the new bundles' plugins only.
            if (bundlePaths.Any())
            {
                // Load all assemblies (but don't actual assemblies) into CorePlugins
                // VerifyPluginMetadata() does a load of analysis on the plugin, too
                VerifyPluginMetadata(LoadPluginMetadata(bundlePaths).SelectMany(b => b.Plugins).ToList());
            }
        }

        ///
        /// This is for adding plugins from a specified directory.
        /// 

        /// <summary>
        /// A notifying action/delegate that like to be ran whenever a plugin bundle has been successfully loaded.
        /// <br/><b>Parameters</b><br/><see cref="GMPluginBundle"/> bundle: The plugin bundle which has been loaded.
        /// </summary>
        public delegate void PluginBundleCallback(GMPluginBundle _bundle);

        /// <summary>
        /// Adds given <see cref="GMPluginBundle"/>s to be resolved/loaded into the current application.
        /// </summary>
        /// <param name="bundles">Bundles to resolve/load</param>
        public static void AddPluginBundlesToLoadQueue(List<GMPluginBundle> bundles)
        {
            try
            {
                // A queue that has already loaded is cleared, and one that resolved but has not
                // loaded is reset, before new items join. In any other state, items are appended
                // to those already queued.
                if (LoadQueue.State == PluginLoadQueue.eState.Loaded)
                    LoadQueue.Clear();
                else if (LoadQueue.State == PluginLoadQueue.eState.Resolved)
                    LoadQueue.Reset();

                foreach (var bundle in bundles)
                {
                    if (bundle == null)
                    {
                        Log.WriteLine(ILog.eLog.PluginDev, "Tried to add a null bundle to the load queue");
                        continue;
                    }

                    try
                    {
                        // A failure creating or adding one item is logged, and the loop moves on
                        // to the next bundle.
                        LoadQueue.Add(new PluginLoadQueueItem(bundle));
                    }
                    catch(Exception e)
                    {
                        Log.WriteLine(ILog.eLog.PluginDev, $"Failed adding bundles to load queue - {e.Message}");
                        continue;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed adding bundles to load queue - {e.Message}");
            }
        }

        /// <summary>
        /// A notifying action/delegate that likes to be ran whenever a PluginLoadQueue changes state.
        /// </summary>
        public delegate void PluginLoadQueueCallback();
        /// <summary>
        /// A notifying action/delegate that likes to be ran whenever a PluginLoadQueue fails resolving.
        /// </summary>
        public static event PluginLoadQueueCallback? OnFailedResolving
        {
            // Each accessor here and below forwards to the static event of the same name on
            // PluginLoadQueue, so CorePlugins keeps no handler list of its own and removing a
            // handler here removes it there.
            add
            {
                PluginLoadQueue.OnFailedResolving += value;
            }
            remove
            {
                PluginLoadQueue.OnFailedResolving -= value;
            }
        }
        /// <summary>
        /// A notifying action/delegate that likes to be ran whenever a PluginLoadQueue has succesfully resolved.
        /// </summary>
        public static event PluginLoadQueueCallback? OnResolved
        {
            add
            {
                PluginLoadQueue.OnResolved += value;
            }
            remove
            {
                PluginLoadQueue.OnResolved -= value;
            }
        }

        public static event PluginBundleCallback? OnBundleLoaded
        {
            add
            {
                PluginLoadQueue.OnBundleLoaded += value;
            }
            remove
            {
                PluginLoadQueue.OnBundleLoaded -= value;
            }
        }

        public static event PluginBundleCallback? OnBundleUnloaded
        {
            add
            {
                PluginLoadQueue.OnBundleUnloaded += value;
            }
            remove
            {
                PluginLoadQueue.OnBundleUnloaded -= value;
            }
        }

        /// <summary>
        /// A notifying action/delegate that likes to be ran whenever a PluginLoadQueue fails loads its bundles.
        /// </summary>
        public static event PluginLoadQueueCallback? OnFailedLoading
        {
            add
            {
                PluginLoadQueue.OnFailedLoading += value;
            }
            remove
            {
                PluginLoadQueue.OnFailedLoading -= value;
            }
        }

        /// <summary>
        /// A notifying action/delegate that likes to be ran whenever a PluginLoadQueue loads its bundles.
        /// </summary>
        public static event PluginLoadQueueCallback? OnLoaded
        {
            add
            {
                PluginLoadQueue.OnLoaded += value;
            }
            remove
            {
                PluginLoadQueue.OnLoaded -= value;
            }
        }

        /// <summary>
        /// Resolves the plugin bundles in the load queue.
        /// <br/><b>Return:</b> True if plugins were resolved successfully, false otherwise.
        /// </summary>
        public static async Task<bool> ResolvePluginBundlesToLoad()
        {
            // Resolution is only allowed from Unresolved, the state reached after bundles are
            // queued. Any other state returns false without touching the queue.
            if (LoadQueue.State != PluginLoadQueue.eState.Unresolved)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed resolving plugins - queue is not in an unresolved state");
                return false;
            }

            try {
                // Exceptions from the queue are logged and turned into false, so callers only need
                // to check the returned value.
                return await LoadQueue.Resolve();
            }
            catch(Exception e)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed resolving plugins - {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// After <see cref="ResolvePluginBundlesToLoad"/> has been called and the resolved bundles have been selected, the plugin system can be loaded.
        /// <br/><b>Return:</b> true if loaded without issue, false otherwise.
        /// </summary>
        public static bool LoadPluginBundles()
        {
            // Loading requires the Resolved state, so the order is AddPluginBundlesToLoadQueue,
            // then ResolvePluginBundlesToLoad, then this method.
            if (LoadQueue.State != PluginLoadQueue.eState.Resolved)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed loading plugins - queue is not in a resolved state");
                return false;
            }

            try
            {
                return LoadQueue.Load();
            }
            catch (Exception e)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed loading plugins - {e.Message}");
                return false;
            }
        }

        ///
        /// This is for updating a plugin in a specified directory.
        /// 

        /// A notifying action/delegate that likes to be ran whenever a PluginUpdateQueue changes state.
        public delegate void PluginUpdateQueueCallback();

        /// <summary>
        /// Adds given <see cref="GMPluginBundle"/> to be resolved/updated in the current application.<br/>
        /// You can use this function instead of adding multiple by calling this menthod multiple times.
        /// </summary>
        /// <param name="bundle">Bundle to update</param>
        public static void AddPluginBundleToUpdateQueue(GMPluginBundle bundle)
        {
            if (bundle == null)
            {
                Log.WriteLine(ILog.eLog.PluginDev, "Tried to add a null bundle to the update queue");
                return;
            }

            // Try find matching old bundle and ensure it is loaded within CorePlugins
            var oldBundle = ActivePluginBundles.FirstOrDefault(b => b.Name == bundle.Name);

            // An update needs an active bundle with the same Name, and the first match in
            // ActivePluginBundles is used. Without one, a NoMatchingBundleForUpdateError warning
            // is raised and nothing is queued.
            if (oldBundle == null)
            {
                PluginWarningHandler.AddWarning(new NoMatchingBundleForUpdateError { Metadata = bundle });
                return;
            }

            try
            {
                // Same state handling as the load queue: a loaded queue is cleared and a resolved
                // one reset before the pair of new and old bundle joins it.
                if (UpdateQueue.State == PluginUpdateQueue.eState.Loaded)
                    UpdateQueue.Clear();
                else if (UpdateQueue.State == PluginUpdateQueue.eState.Resolved)
                    UpdateQueue.Reset();

                UpdateQueue.Add(new PluginUpdateQueueItem(bundle, oldBundle));
            }
            catch (Exception e)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed adding plugin to update queue - {e.Message}");
            }
            
        }

        /// <summary>
        /// Resolves the plugin bundles in the update queue.
        /// <br/><b>Return:</b> True if plugins were resolved successfully, false otherwise.
        /// </summary>
        public static async Task<bool> ResolvePluginBundlesToUpdate()
        {
            // Like load resolution, this only runs from Unresolved and reports exceptions as
            // false.
            if (UpdateQueue.State != PluginUpdateQueue.eState.Unresolved)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed resolving plugins - update queue is not in an unresolved state");
                return false;
            }

            try
            {
                return await UpdateQueue.Resolve();
            }
            catch (Exception e)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed resolving plugins for update - {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// After <see cref="ResolvePluginBundlesToUpdate"/> has been called and the resolved bundles have been selected, the plugin system can be updated.
        /// </summary>
        public static void UpdatePluginBundles()
        {
            if (UpdateQueue.State != PluginUpdateQueue.eState.Resolved)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed updating plugins - queue is not in a resolved state");
            }

            try
            {
                // Exceptions from Update are logged rather than rethrown, so failures show only in
                // the log.
                UpdateQueue.Update();
            }
            catch (Exception e)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed updating bundles - {e.Message}");
            }
        }
        
        /// <summary>
        /// Performs necessary cleanup and unloads a <see cref="GMPluginBundle"/>.
        /// </summary>
        public static void UnloadPluginBundle(GMPluginBundle bundle)
        {
            try
            {
                // Errors from unloading are logged and swallowed, so the caller cannot tell
                // whether the bundle was unloaded.
                PluginLoading.UnloadPluginBundle(bundle);
            }
            catch (Exception e)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Failed unloading plugin - {e.Message}");
            }
        }

        /// <summary>
        /// Writes metadata to a target path as a .gmplugin.
        /// Writing metadata won't do anything as plugins are only refreshed on startup.
        /// </summary>
        public static void WritePluginMetaData(GMPluginBundle _bundle, string _path)
        {
            // Serialises the bundle's raw JSON object with DefaultSerialiserOptions, so the file
            // is indented and includes public fields.
            string json = JsonSerializer.Serialize(_bundle.JSON, DefaultSerialiserOptions);

            // Missing parent folders are created first. A bare file name has no directory part and
            // is written to the current working directory.
            string? directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Any existing file at the path is overwritten.
            File.WriteAllText(_path, json);
        }

        /// <summary>
        /// Returns whether or not the feature flag is enabled.
        /// </summary>
        /// <param name="featureFlag">The feature flag to check</param>
        /// <returns></returns>
        public static bool IsFeatureEnabled(string featureFlag)
        {
            // A null or empty flag means the bundle is not gated, so it counts as enabled.
            if (string.IsNullOrEmpty(featureFlag))
            {
                return true;
            }

            // Disable takes priority over enable: with "X" in both lists the result is false, and
            // a flag in neither list is also false.
            return FeatureFlagsEnable.ContainsKey(featureFlag) && !FeatureFlagsDisable.ContainsKey(featureFlag);
        }

        /// <summary>
        /// Updates the feature flags and developer status.
        /// </summary>
        /// <param name="enableFlags"></param>
        /// <param name="disableFlags"></param>
        /// <param name="isDeveloper"></param>
        public static void UpdateFeatureFlags(List<string> enableFlags, List<string> disableFlags, bool isDeveloper)
        {
            // Both sets are replaced, not merged, so flags left out of a later call are dropped.
            m_featureFlagsEnable.Clear();
            // Dictionary.Add throws ArgumentException on a repeated flag. A list holding the same
            // flag twice therefore stops part way, leaving the set partly filled and the event not
            // raised.
            enableFlags.ForEach(flag => m_featureFlagsEnable.Add(flag, flag));

            m_featureFlagsDisable.Clear();
            disableFlags.ForEach(flag => m_featureFlagsDisable.Add(flag, flag));

            m_isInternalDeveloper = isDeveloper;

            // Raising the event only after all state is updated lets the unload handler see the
            // new flags through IsFeatureEnabled.
            OnFeatureFlagsUpdated?.Invoke();
        }

        /// <summary>
        /// Registers the default plugin loaders.
        /// </summary>
        private static void RegisterPluginLoaders()
        {
            // Runs once, from the static constructor. PluginLoaderManager.RetrievePluginLoader
            // later chooses among these loaders for each plugin.
            PluginLoaderManager.RegisterPluginLoader(new ResourceEditorPluginLoader());
            PluginLoaderManager.RegisterPluginLoader(new SystemPluginLoader());
            PluginLoaderManager.RegisterPluginLoader(new LanguagePluginLoader.LanguagePluginLoader());
            PluginLoaderManager.RegisterPluginLoader(new HotkeyPluginLoader.HotkeyPluginLoader());
            PluginLoaderManager.RegisterPluginLoader(new LayoutPluginLoader.GuiPluginLoader());
        }

        /// <summary>
        /// Checks a known type, then an available loader, then the loader's own validation of
        /// PluginData. The first failure returns false and adds a warning, except when no loader
        /// was found.
        /// </summary>
        private static bool VerifyPluginMetadata(GMPlugin plugin)
        {
            if (plugin == null)
            {
                throw new ArgumentNullException(nameof(plugin));
            }

            if (plugin.PluginType == ePluginType.Unknown)
            {
                PluginWarningHandler.AddWarning(new UnknownPluginTypeError(plugin));
                return false;
            }

            PluginLoader? loader = PluginLoaderManager.RetrievePluginLoader(plugin);

            if (loader == null)
            {
                return false; // Unable to verify. Already logged.
            }

            // The loader receives both the plugin and its raw plugin_data, and a rejection is
            // recorded as an InvalidPluginDataError warning.
            if (!loader.IsPluginDataValid(plugin, plugin.PluginData))
            {
                PluginWarningHandler.AddWarning(new InvalidPluginDataError(plugin));
                return false;
            }

            return true;
        }

        ///
        /// These are private methods. They are used to load .gmplugin metadata from JSON at a target path.
        /// 

        #region Private Methods

        /// <summary>
        /// Reads a .gmplugin file and returns a new GMPluginBundleJSON instance.
        /// </summary>
        /// <param name="path"></param>
        private static GMPluginBundleJSON ReadPluginJSONFile(string path)
        {
            // Checks run in order and the first failure throws; the exception type decides which
            // warning LoadPluginMetadata records.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // Thrown as ArgumentException, so LoadPluginMetadata reports the file as missing
            // rather than invalid.
            if (!File.Exists(path))
                throw new ArgumentException("Given .gmplugin file doesn't exist.");

            string json = "";
            using (StreamReader stream = new StreamReader(path))
            {
                json = stream.ReadToEnd();
            }

            if (string.IsNullOrEmpty(json))
                throw new Exception($"JSON read from {path} was empty");

            // Uses the shared options, so property names match case-insensitively and public
            // fields are filled.
            GMPluginBundleJSON? bundle = JsonSerializer.Deserialize<GMPluginBundleJSON>(json, DefaultSerialiserOptions);

            if (bundle == null)
                throw new Exception($"JSON read from {path} was null");

            // A bundle without a name, or without plugins, is rejected before its signature is
            // checked.
            if (string.IsNullOrEmpty(bundle.name))
                throw new Exception($"JSON read from {path} was invalid");

            if (bundle.plugins.Count == 0)
                throw new Exception($"Bundle JSON from {path} contains no plugins");

            // The signature is checked against the raw text just read. The signature and verify
            // values from that same file serve as signature and public key. Only values take part,
            // so indentation and whitespace do not affect the result.
            if (!ValidatePluginMetadata(json, bundle.signature, bundle.verify))
                throw new Exception($"JSON read from {path} failed verification");
  
            // Only metadata that passed every check is kept in GMPluginBundlesJSON.
            GMPluginBundlesJSON.Add(bundle);

            return bundle;
        }

        /// <summary>
        /// Collects every scalar property value in document order, skipping string values of
        /// properties named signature or verify, and returns them without property names. For
        /// example, {"name":"A","version":2,"signature":"S"} gives ["A","2"].
        /// </summary>
        public static IEnumerable<string> GetAllValuesExceptForSignatures(string _json)
        {
            List<string> strings = new List<string>();

            // The JsonDocument is disposed once parsing ends; the collected strings are
            // independent copies and stay valid.
            using (JsonDocument doc = JsonDocument.Parse(_json))
            {
                ParseNodes(doc.RootElement, strings);
            }

            return strings;
        }

        /// <summary>
        /// Walks containers only: an object's properties go to ParseNode, and an array's items
        /// recurse back here. Scalars reached here, such as array items, add nothing, so [1,"a"]
        /// contributes no values.
        /// </summary>
        private static void ParseNodes(JsonElement _element, List<string> _list)
        {
            // Check the value
            switch (_element.ValueKind)
            {
                case JsonValueKind.Object:
                    // Recurse through the dict contents
                    foreach (JsonProperty property in _element.EnumerateObject())
                    {
                        ParseNode(property, _list);
                    }
                    break;
                case JsonValueKind.Array:
                    // Recurse through the array contents
                    foreach (JsonElement element in _element.EnumerateArray())
                    {
                        ParseNodes(element, _list);
                    }
                    break;
            }
        }

        /// <summary>
        /// Turns one property value into text: strings as their content, numbers as their raw JSON
        /// text, and true, false and null as those words. Nested objects and arrays recurse through
        /// ParseNodes.
        /// </summary>
        private static void ParseNode(JsonProperty _node, List<string> _list)
        {
            switch (_node.Value.ValueKind)
            {
                case JsonValueKind.String:
                    // The excluded names match case-sensitively and at any depth, and only when
                    // the value is a string. Empty or whitespace-only strings are skipped as well.
                    if ("signature" != _node.Name && "verify" != _node.Name)
                    {
                        string? inner = _node.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(inner))
                        {
                            _list.Add(inner);
                        }
                    }
                    break;
                case JsonValueKind.Number:
                    // ToString on a JSON number returns its original text, so 2.0 and 2 give
                    // different strings.
                    _list.Add(_node.Value.ToString());
                    break;
                case JsonValueKind.Object:
                    ParseNodes(_node.Value, _list);
                    break;
                case JsonValueKind.Array:
                    ParseNodes(_node.Value, _list);
                    break;
                case JsonValueKind.True:
                    _list.Add("true");
                    break;
                case JsonValueKind.False:
                    _list.Add("false");
                    break;
                case JsonValueKind.Null:
                    _list.Add("null");
                    break;
                case JsonValueKind.Undefined:
                    _list.Add("undefined");
                    break;
            };
        }

        /// <summary>
        /// Joins the collected values with no separator, so values "A" and "2" become "A2" before
        /// verification.
        /// </summary>
        private static bool ValidatePluginMetadata(string _json, string _signature, string _publicKey)
        {
            StringBuilder valuesString = new StringBuilder();
            foreach (string value in GetAllValuesExceptForSignatures(_json))
            {
                valuesString.Append(value);
            }

            return ValidateSignedValues(valuesString.ToString(), _signature, _publicKey);
        }

        /// <summary>
        /// Verifies an RSA signature over the UTF-8 bytes of the joined values. The data is hashed
        /// with SHA-256 here, and SHA256withRSA hashes its input again. The signature must
        /// therefore have been made over the SHA-256 digest of the values, not over the values
        /// themselves.
        /// </summary>
        private static bool ValidateSignedValues(string values, string _signature, string _publicKey)
        {
            var data = Encoding.UTF8.GetBytes(values);

            byte[] dataRaw;
            using (var sha = SHA256.Create())
            {
                dataRaw = sha.ComputeHash(data);
            }
            // Signature and key both arrive as Base64. Invalid Base64 throws FormatException,
            // which LoadPluginMetadata reports as invalid metadata.
            var signature = Convert.FromBase64String(_signature);

            // Import the public key for signature
            var key = (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(_publicKey));

            /// Get verifer of signature    
            var verifier = SignerUtilities.GetSigner("SHA256withRSA");

            /// Configure verifier and check signature
            verifier.Init(false, key);
            verifier.BlockUpdate(dataRaw, 0, dataRaw.Length);
            // A mismatched signature returns false rather than throwing.
            return verifier.VerifySignature(signature);
        }

        #endregion
    }
}
