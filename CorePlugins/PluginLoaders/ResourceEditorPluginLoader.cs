using System;
using System.Collections.Generic;
using System.Linq;
using CorePlugins;
using CorePlugins.Loading.PluginLoaders;
using CorePlugins.PluginManagerInterfaces;

namespace SystemAndResourceEditorPluginLoader
{
    /// <summary>
    /// A basic helper class for loading and unloading Resource Editor Plugins.
    /// </summary>
    public class ResourceEditorPluginLoader : PluginLoader
    {
        /// <summary>
        /// Returns true for every plugin when RequireAllowedPlugins is off; pluginData is not read
        /// here, so any payload passes.
        /// </summary>
        internal override bool IsPluginDataValid(GMPlugin plugin, System.Text.Json.JsonElement? pluginData)
        {
            // If and only if required, check that we're allowed to load this plugin.
            if (CorePlugins.CorePlugins.RequireAllowedPlugins && !CorePlugins.CorePlugins.AllowedPlugins.Contains(plugin.Name))
            {
                // The rejection is only logged at Developer level; no warning is added for
                // display, so the user sees no reason.
                Log.WriteLine(ILog.eLog.Developer, $"Plugin load failure - {plugin.Name} is not in list of allowed plugins");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A reference to the Resource Editor Plugin manager, so that new Resource Editors can be registered & loaded.
        /// </summary>
        internal static global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager? ResourceEditorPluginManager { get; set; } = null;
        /// <summary>
        /// This loader only handles Editor plugins; the base class presumably routes by
        /// SupportedPluginType.
        /// </summary>
        public event Action<IResourceEditorPluginManager.ResourceEditor> OnResourceEditorLoaded;
        public event Action<IResourceEditorPluginManager.ResourceEditor> OnResourceEditorUnloaded;

        internal ResourceEditorPluginLoader()
        {
            SupportedPluginType = ePluginType.Editor;
            ResourceEditorPluginManager ??= new ResourceEditorEvents(e => OnResourceEditorLoaded?.Invoke(e), e => OnResourceEditorUnloaded?.Invoke(e));
        }
        /// <summary>
        /// Loads every required assembly into a fresh collectible context, expects exactly one
        /// IPlugin named like the plugin, and registers it as a Resource Editor. Returns false on
        /// assembly failure or a wrong match count.
        /// </summary>
        internal override bool LoadPlugin(GMPlugin plugin)
        {
            // A plugin with no assemblies cannot supply an IPlugin, so this is treated as a caller
            // error rather than a load failure.
            if (!plugin.RequiredAssemblies.Any())
            {
                throw new ArgumentException($"{nameof(GMPlugin)} {plugin.Name} {nameof(plugin.RequiredAssemblies)} cannot be empty.", nameof(plugin));
            }

            // Created collectible (second argument true) so UnloadPlugin can unload it later; the
            // name is only a label for diagnostics.
            plugin.AssemblyLoadContext = new System.Runtime.Loader.AssemblyLoadContext(plugin.Name, true);
            List<GMPluginAssembly> loaded = new List<GMPluginAssembly>();
            List<IPlugin> iPimplementations = new List<IPlugin>();
            List<global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommandContainer> moduleContainers = new List<global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommandContainer>();
            foreach (GMPluginAssembly pluginDependency in plugin.RequiredAssemblies)
            {
                if (LoadPluginAssembly(pluginDependency, out List<IPlugin> foundIPlugins, out List<global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommandContainer> foundModuleContainer))
                {
                    // Represents every single IPlugin which implements plugin.
                    // Really there should only be 1, so we should give a warning if its something else.
                    // This could be a sign of a plugin that is badly implemented.
                    iPimplementations.AddRange(foundIPlugins);
                    moduleContainers.AddRange(foundModuleContainer);
                    // Collects the assemblies that loaded so far; it is not read afterwards.
                    loaded.Add(pluginDependency);
                }
                else
                {
                    // Something went wrong when loading an assembly.
                    // Abort Plugin Load operation and unload the assemblies we loaded to complete the step.
                    plugin.AssemblyLoadContext.Unload();
                    // Any single assembly failure aborts the whole plugin; later assemblies in the
                    // list are not attempted.
                    return false;
                }
            }

            // Filter the list of found IPlugins to only include those which match the name of our actual plugin being loaded.
            iPimplementations = iPimplementations.Where(p => p.Name == plugin.Name).ToList();

            // Error case when we don't find exactly 1 matching IPlugin class.
            if (iPimplementations.Count() != 1)
            {
                // Zero or several matches both land here, for example two assemblies each exposing
                // an IPlugin with this name gives a count of 2. The context is left loaded on this
                // path.
                PluginWarningHandler.AddWarning(new CorePlugins.LoadingErrors.FoundPluginError(plugin, iPimplementations));
                return false;
            }

            var pluginInterface = iPimplementations.FirstOrDefault();
            // Should not be possible
            if (pluginInterface == null)
            {
                return false;
            }

            // Initialise runs only after the single match is confirmed, so a rejected plugin never
            // has its code initialised.
            pluginInterface.Initialise(out List<CorePlugins.Attributes.PluginFunction> pluginFunctions);
            List<global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommand> pluginCommands = new List<global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommand>();
            pluginFunctions.ForEach(f => pluginCommands.Add(new global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommand
            {
                Function = f
            }));

            // Add to plugin manager
            if (ResourceEditorPluginManager == null)
            {
                // Checked after Initialise, so a missing manager throws only once the plugin has
                // already run its setup.
                throw new Exception("ResourceEditorPluginManager is null");
            }
            var rePlugin = new global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.ResourceEditor(plugin, pluginInterface, pluginCommands, moduleContainers);
            ResourceEditorPluginManager.RegisterResourceEditor(rePlugin);
            return true;
        }
        /// <summary>
        /// Static and shared by all instances of this loader, keyed by GMPluginAssembly; a cached
        /// entry outlives the plugin until UnloadPlugin removes it.
        /// </summary>
        private static Dictionary<GMPluginAssembly, PluginAssemblyCacheEntry> AssemblyCache { get; } = new Dictionary<GMPluginAssembly, PluginAssemblyCacheEntry>();


        private class PluginAssemblyCacheEntry
        {
            internal GMPluginAssembly PluginAssembly { get; set; }
            internal System.Reflection.Assembly? Assembly { get; set; }
            internal List<IPlugin> FoundPlugins { get; set; }
            internal List<global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommandContainer> FoundModuleContainers { get; set; }
        }

        private static bool LoadPluginAssembly(GMPluginAssembly pluginAssembly, out List<IPlugin> foundPlugins,
        out List<global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommandContainer> foundModuleContainers)
        {
            foundPlugins = new List<IPlugin>();
            foundModuleContainers = new List<global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommandContainer>();
            foundModuleContainers = new List<global::CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager.PluginCommandContainer>();

            // Only load the assembly once (to improve load times on multiple plugins referencing the same assembly)
            if (AssemblyCache.TryGetValue(pluginAssembly, out PluginAssemblyCacheEntry assemblyCachedData))
            {
                // A cache hit returns the same list instances stored in the entry, so callers that
                // modify them change the cached data too.
                foundPlugins = assemblyCachedData.FoundPlugins;
                foundModuleContainers = assemblyCachedData.FoundModuleContainers;
                pluginAssembly.Assembly = assemblyCachedData.Assembly;
                return true;
            }
            // On a cache miss the assembly is loaded again; the result is cached only when
            // non-null, so a failed load is retried next time.
            var assembly = IPluginAssemblyLoading.LoadAssembly(pluginAssembly, pluginAssembly.Path);
            if (assembly == null)
            {
                return false;
            }

            pluginAssembly.Assembly = assembly;

            foundPlugins = IPluginAssemblyLoading.FindIPluginsInAssembly(assembly);
            foundModuleContainers = IPluginAssemblyLoading.FindIModuleContainersInAssembly(assembly);
            // Add throws if the key is already present; this is reached only after TryGetValue
            // missed.
            AssemblyCache.Add(pluginAssembly, new PluginAssemblyCacheEntry
            {
                Assembly = assembly,
                FoundPlugins = foundPlugins,
                FoundModuleContainers = foundModuleContainers,
                PluginAssembly = pluginAssembly
            });
            return true;
        }
        /// <summary>
        /// Unregisters the plugin's Resource Editor from the manager and clears the cache entries of its assemblies.
        /// <br></br>
        /// Afterwards, releases the references to the plugin's assemblies and unloads its assembly load context.
        /// </summary>
        /// <param name="plugin">The plugin being unloaded.</param>
        internal override void UnloadPlugin(GMPlugin plugin)
        {
            // Remove all instances of this plugin's Resource Editor(s) from the manager.
            if (ResourceEditorPluginManager == null)
            {
                throw new Exception("ResourceEditorPluginManager is null");
            }
            // Takes only the first editor whose Plugin matches; any further matches stay
            // registered.
            var pluginResourceEditor = ResourceEditorPluginManager.ResourceEditors.Where(re => re.Plugin == plugin).FirstOrDefault();
            ResourceEditorPluginManager.UnregisterResourceEditor(pluginResourceEditor);

            foreach (GMPluginAssembly pluginAssembly in plugin.RequiredAssemblies)
            {
                // Removing the entries forces a reload to read the assemblies afresh instead of
                // reusing types from the context being unloaded.
                AssemblyCache.Remove(pluginAssembly); // Clear any cache entry we have relating to this (so that it doesn't get stored for a new reload);
            }

            System.Runtime.Loader.AssemblyLoadContext? assemblyLoadContext = plugin.AssemblyLoadContext;
            // Fields are cleared before Unload so nothing held by the plugin or editor keeps the
            // old assemblies reachable.
            plugin.AssemblyLoadContext = null;
            plugin.RequiredAssemblies.ForEach(a => a.Assembly = null);
            pluginResourceEditor.PluginInterface = null;
            pluginResourceEditor.PluginCommandContainers = null;

            GC.Collect();
            // Unload only starts the unload; the context is collected once no references to it
            // remain.
            assemblyLoadContext.Unload(); // This should ensure that items in the respective assemblies are unloaded.

            System.AppDomain.CurrentDomain.GetAssemblies();
        }
    }
}
