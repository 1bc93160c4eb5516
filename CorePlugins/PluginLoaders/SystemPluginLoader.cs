using CorePlugins.Attributes;
using CorePlugins.PluginManagerInterfaces;
using static CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CorePlugins;
using CorePlugins.Loading.PluginLoaders;

namespace SystemAndResourceEditorPluginLoader
{
    /// <summary>
    /// A basic helper class for loading and unloading System Plugins.
    /// </summary>
    public class SystemPluginLoader : PluginLoader
    {
        /// <summary>
        /// This loader only handles System plugins, but still registers them through the Resource
        /// Editor manager.
        /// </summary>
        public event Action<ResourceEditor> OnSystemLoaded;
        public event Action<ResourceEditor> OnSystemUnloaded;

        internal SystemPluginLoader()
        {
            SupportedPluginType = ePluginType.System;
            ResourceEditorPluginManager ??= new ResourceEditorEvents(e => OnSystemLoaded?.Invoke(e), e => OnSystemUnloaded?.Invoke(e));
        }

        /// <summary>
        /// Same allow-list check as the editor loader; pluginData is not inspected.
        /// </summary>
        internal override bool IsPluginDataValid(GMPlugin plugin, JsonElement? pluginData)
        {
            // If and only if required, check that we're allowed to load this pluign.
            if (CorePlugins.CorePlugins.RequireAllowedPlugins && !CorePlugins.CorePlugins.AllowedPlugins.Contains(plugin.Name))
            {
                Log.WriteLine(ILog.eLog.Developer, $"Plugin load failure - {plugin.Name} is not in list of allowed plugins");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A reference to the Resource Editor Plugin manager, so that new Resource Editors can be registered & loaded.
        /// </summary>
        internal static IResourceEditorPluginManager? ResourceEditorPluginManager { get; set; } = null;

        /// <summary>
        /// Same flow as the Resource Editor loader: one collectible context per plugin, exactly one
        /// IPlugin matching the name, then registration as a Resource Editor.
        /// </summary>
        internal override bool LoadPlugin(GMPlugin plugin)
        {
            if (!plugin.RequiredAssemblies.Any())
            {
                // Unlike the editor loader, the message uses plugin itself rather than its Name
                // and gives no parameter name.
                throw new ArgumentException($"{nameof(GMPlugin)} {plugin} {nameof(plugin.RequiredAssemblies)} cannot be empty.");
            }

            plugin.AssemblyLoadContext = new System.Runtime.Loader.AssemblyLoadContext(plugin.Name, true);
            List<GMPluginAssembly> loaded = new List<GMPluginAssembly>();
            List<IPlugin> iPimplementations = new List<IPlugin>();
            List<PluginCommandContainer> moduleContainers = new List<PluginCommandContainer>();
            foreach (GMPluginAssembly pluginDependency in plugin.RequiredAssemblies)
            {
                if (LoadPluginAssembly(pluginDependency, out List<IPlugin> foundIPlugins, out List<PluginCommandContainer> foundModuleContainer))
                {
                    // Represents every single IPlugin which implements plugin.
                    // Really there should only be 1, so we should give a warning if its something else.
                    // This could be a sign of a plugin that is badly implemented.
                    iPimplementations.AddRange(foundIPlugins);
                    moduleContainers.AddRange(foundModuleContainer);
                    loaded.Add(pluginDependency);
                }
                else
                {
                    // Something went wrong when loading an assembly.
                    // Abort Plugin Load operation and unload the assemblies we loaded to complete the step.
                    plugin.AssemblyLoadContext.Unload();
                    return false;
                }
            }

            // Filter the list of found IPlugins to only include those which match the name of our actual plugin being loaded.
            iPimplementations = iPimplementations.Where(p => p.Name == plugin.Name).ToList();

            // Error case when we don't find exactly 1 matching IPlugin class.
            if (iPimplementations.Count() != 1)
            {
                // Zero or several name matches both report FoundPluginError; the context stays
                // loaded on this path.
                PluginWarningHandler.AddWarning(new global::CorePlugins.LoadingErrors.FoundPluginError(plugin, iPimplementations));
                return false;
            }

            var pluginInterface = iPimplementations.FirstOrDefault();
            // Should not be possible
            if (pluginInterface == null)
            {
                return false;
            }

            pluginInterface.Initialise(out List<PluginFunction> pluginFunctions);
            List<PluginCommand> pluginCommands = new List<PluginCommand>();
            pluginFunctions.ForEach(f => pluginCommands.Add(new PluginCommand
            {
                Function = f
            }));

            // Add to plugin manager
            if (ResourceEditorPluginManager == null)
            {
                throw new Exception("ResourceEditorPluginManager is null");
            }
            var rePlugin = new IResourceEditorPluginManager.ResourceEditor ( plugin, pluginInterface, pluginCommands, moduleContainers );
            ResourceEditorPluginManager.RegisterResourceEditor(rePlugin);
            return true;
        }
        /// <summary>
        /// Separate from the editor loader's cache, so an assembly used by both plugin types is
        /// loaded into each.
        /// </summary>
        private static Dictionary<GMPluginAssembly, PluginAssemblyCacheEntry> AssemblyCache { get; } = new Dictionary<GMPluginAssembly, PluginAssemblyCacheEntry>();
        
        private class PluginAssemblyCacheEntry
        {
            internal GMPluginAssembly PluginAssembly { get; set; }
            internal System.Reflection.Assembly? Assembly { get; set; }
            internal List<IPlugin> FoundPlugins { get; set; }
            internal List<PluginCommandContainer> FoundModuleContainers { get; set; }
        }

        private static bool LoadPluginAssembly(GMPluginAssembly pluginAssembly, out List<IPlugin> foundPlugins, out List<PluginCommandContainer> foundModuleContainers)
        {
            foundPlugins = new List<IPlugin>();
            foundModuleContainers = new List<PluginCommandContainer>();
            foundModuleContainers = new List<PluginCommandContainer>();
            // Only load the assembly once (to improve load times on multiple plugins referencing the same assembly)
            if (AssemblyCache.TryGetValue(pluginAssembly, out PluginAssemblyCacheEntry assemblyCachedData))
            {
                foundPlugins = assemblyCachedData.FoundPlugins;
                foundModuleContainers = assemblyCachedData.FoundModuleContainers;
                pluginAssembly.Assembly = assemblyCachedData.Assembly;
                return true;
            }
            // Null means the load failed; nothing is cached, so the next request tries again.
            var assembly = IPluginAssemblyLoading.LoadAssembly(pluginAssembly, pluginAssembly.Path);
            if (assembly == null)
            {
                return false;
            }

            pluginAssembly.Assembly = assembly;

            foundPlugins = IPluginAssemblyLoading.FindIPluginsInAssembly(assembly);
            foundModuleContainers = IPluginAssemblyLoading.FindIModuleContainersInAssembly(assembly);
            AssemblyCache.Add(pluginAssembly, new PluginAssemblyCacheEntry
            {
                Assembly = assembly,
                FoundPlugins = foundPlugins,
                PluginAssembly = pluginAssembly,
                FoundModuleContainers = foundModuleContainers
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
            // Only the first matching editor is unregistered and cleared.
            var pluginResourceEditor = ResourceEditorPluginManager.ResourceEditors.Where(re => re.Plugin == plugin).FirstOrDefault();
            ResourceEditorPluginManager.UnregisterResourceEditor(pluginResourceEditor);

            foreach (GMPluginAssembly pluginAssembly in plugin.RequiredAssemblies)
            {
                // Cleared so that reloading the plugin loads its assemblies again rather than
                // reusing ones from the unloaded context.
                AssemblyCache.Remove(pluginAssembly); // Clear any cache entry we have relating to this (so that it doesn't get stored for a new reload);
            }

            System.Runtime.Loader.AssemblyLoadContext? assemblyLoadContext = plugin.AssemblyLoadContext;
            plugin.AssemblyLoadContext = null;
            plugin.RequiredAssemblies.ForEach(a => a.Assembly = null);
            pluginResourceEditor.PluginInterface = null;
            pluginResourceEditor.PluginCommandContainers = null;

            GC.Collect();
            // Unload succeeds only once every reference into the context is gone, hence the
            // clearing above.
            assemblyLoadContext.Unload(); // This should ensure that items in the respective assemblies are unloaded.

            System.AppDomain.CurrentDomain.GetAssemblies();
        }

        /// <summary>
        /// This class defines the individual deserialized object for a singled Resource Editor "editable".
        /// Each Resource Editor has one or more editables, where each editable can be specified to accept a range of versions.
        /// </summary>
        internal class ResourceEditorData
        {
            /// <summary>
            /// ResourceType, MinVersion and MaxVersion default to empty strings, so a missing field
            /// deserialises as "" rather than null.
            /// </summary>
            internal class Editable
            {
                internal string ResourceType { get; init; } = "";
                internal string MinVersion { get; init; } = "";
                internal string MaxVersion { get; init; } = "";
            }
            internal List<Editable> editable = new();
        }
    }
}
