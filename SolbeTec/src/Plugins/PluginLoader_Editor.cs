/*
 * Loads, validates and unloads editor-type plugins. Validation reads the plugin's "Editable" JSON
 * entries, each giving a resource type with a minimum and maximum version, and rejects the data if
 * any entry is malformed. Loading brings in each required assembly through a static cache and
 * creates an instance of every IPlugin type it finds. It keeps the single instance whose Name
 * matches the requesting plugin, checks that instance's feature flag, initialises it, and
 * registers its resource editor and commands. Unloading reverses this: it removes the commands and
 * cache entries, clears references to the plugin's assemblies and editor, and then unloads the
 * plugin's load context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.LoadingErrors;
using static SolbeTec.Plugins.PluginWarningHandler.PluginWarningHandler;

namespace SolbeTec.Plugins;

class PluginLoader_Editor : PluginLoader
{
    public PluginLoader_Editor()
    {
        PluginType = ePluginType.Editor;
    }

    /// <summary>
    /// Any exception thrown while parsing, such as a dynamic binder failure on unexpected data, is
    /// reported as invalid, so callers only ever get true or false.
    /// </summary>
    internal override bool IsPluginDataValid(GMPlugin plugin, dynamic pluginData)
    {
        try
        {
            if (!ParsePluginData(pluginData))
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    internal override bool LoadPlugin(GMPlugin plugin)
    {
        // An empty RequiredAssemblies list throws instead of returning false, so a plugin must
        // declare at least one assembly.
        if (!plugin.RequiredAssemblies.Any())
        {
            throw new ArgumentException($"{nameof(GMPlugin)} {plugin} {nameof(GMPlugin.RequiredAssemblies)} cannot be empty.");
        }

        var foundPlugins = new List<IPlugin>();
        foreach (var required in plugin.RequiredAssemblies)
        {
            if (LoadPluginAssembly(required, out List<IPlugin> plugins, out Assembly assembly))
            {
                foundPlugins.AddRange(plugins);
            }
            else
            {
                // One failed assembly fails the whole plugin: its load context is unloaded and any
                // instances gathered from earlier assemblies are discarded.
                plugin.AssemblyLoadContext.Unload();
                return false;
            }
        }

        // Find the original plugin that requested this load
        foundPlugins = foundPlugins.Where(p => p.Name == plugin.Name).ToList();
        // Exactly one match is required. For example, if two required assemblies each define an
        // IPlugin with this plugin's name, the count is 2, a FoundPluginError is recorded and
        // loading fails.
        if (foundPlugins.Count() != 1)
        {
            AddWarning(new FoundPluginError(plugin, foundPlugins));
            YYDebug.Assert(false, $"A plugin has {foundPlugins.Count()} {nameof(IPlugin)} attribute(s) with a matching name");
            return false;
        }

        IPlugin loaded = foundPlugins.FirstOrDefault();

        var featureFlag = loaded.FeatureFlag;
        // The flag is stored on the plugin before it is checked, so a plugin rejected by its flag
        // still records it. A null or empty flag never blocks loading.
        plugin.FeatureFlag = featureFlag;
        if (!string.IsNullOrEmpty(featureFlag) && !IDE.IsFeatureEnabled(featureFlag))
        {
            return false;
        }


        // The commands returned here are both attached to the resource editor and added globally.
        // UnloadPlugin later removes them through the editor's Commands.
        loaded.Initialise(out var commands);

        ResourceEditorManager.RegisterResourceEditor(plugin, loaded, commands);

        PluginLoading.AddCommands(commands);

        return true;
    }

    /// <summary>
    /// Static, so it is shared by every loader instance. Entries are removed only in UnloadPlugin.
    /// </summary>
    private static Dictionary<GMPluginAssembly, Assembly> assemblyCache = new();

    private static bool LoadPluginAssembly(GMPluginAssembly pluginAssembly, out List<IPlugin> foundPlugins, out Assembly assembly)
    {
        assembly = null;

        bool newAssembly = true;

        foundPlugins = new();

        // A cache hit reuses the assembly, but new plugin instances are still created on every
        // call.
        if (assemblyCache.TryGetValue(pluginAssembly, out Assembly cachedAssembly))
        {
            newAssembly = false;
            assembly = cachedAssembly;
        }
        else
        {
            assembly = PluginLoading.LoadAssembly(pluginAssembly, pluginAssembly.Path);
            if (assembly == null)
            {
                return false;
            }
            assemblyCache.Add(pluginAssembly, assembly);
        }

        List<string> pluginTypes = PluginLoading.EnumerateTypes<IPlugin>(assembly);
        // An assembly with no IPlugin types counts as a failure, even when it came from the cache.
        if (pluginTypes.Count == 0)
        {
            Log.WriteLine(eLog.Default, "Found 0 plugins in assembly " + assembly.FullName);
            AddWarning(new NoIPluginFoundError(pluginAssembly));
            return false;
        }

        foreach (string pluginClass in pluginTypes)
        {
            IPlugin pluginInstance = (IPlugin)Activator.CreateInstance(assembly.GetType(pluginClass));
            foundPlugins.Add(pluginInstance);
        }

        // Module initialisation and gadget registration run only on the first load of an assembly,
        // so a reload from the cache does not register them twice.
        if (newAssembly)
        {
            PluginLoading.InitaliseModules(assembly);
            LayoutManager.RegisterGadgets(assembly);
        }

        // Stored on the plugin assembly so that UnloadPlugin can clear it.
        pluginAssembly.Assembly = assembly;

        return true;
    }

    internal override void UnloadPlugin(GMPlugin plugin)
    {
        // This assumes LoadPlugin registered an editor for this plugin; the result is dereferenced
        // without a null check.
        ResourceEditor resourceEditor = ResourceEditorManager.ResourceEditors.Where(re => re.Plugin == plugin).FirstOrDefault();

        PluginLoading.RemoveCommands(resourceEditor.Commands);

        foreach (GMPluginAssembly pluginAssembly in plugin.RequiredAssemblies)
        {
            assemblyCache.Remove(pluginAssembly);
        }

        // Manual unload so we have control over when we nullify JSON data that the IDE needs to compare against
        AssemblyLoadContext loadContext = plugin.AssemblyLoadContext;
        plugin.AssemblyLoadContext = null;

        plugin.RequiredAssemblies.ForEach((a) => { a.Assembly = null; });
        resourceEditor.PluginInterface = null;
        resourceEditor.Commands = null;

        // The assembly, interface and command references are cleared before Unload because a
        // collectible load context can only be reclaimed once nothing references its types.
        GC.Collect();

        loadContext.Unload();

        AppDomain.CurrentDomain.GetAssemblies();
    }

    /// <summary>
    /// Expects pluginData["Editable"] to be a collection of objects, each holding ResourceType,
    /// MinVersion and MaxVersion.
    /// </summary>
    private bool ParsePluginData(dynamic pluginData)
    {
        try
        {
            ResourceEditorData data = new();

            string? dataString = pluginData.ToString();

            dynamic? editableData = pluginData["Editable"];

            foreach (var r in editableData)
            {
                // 3 objects - Resource type, min version and max version
                var v = (Newtonsoft.Json.Linq.JToken)r;
                // Count on a JSON object counts its properties, so an entry with a fourth key is
                // rejected even if all three required keys are present.
                if (v.Count() != 3)
                {
                    return false;
                }

                // Indexing a missing key returns null, which marks the data invalid.
                Newtonsoft.Json.Linq.JToken? resourceType = v["ResourceType"];
                if (resourceType == null)
                {
                    return false;
                }

                var resourceTypeString = resourceType.Value<string>();

                Newtonsoft.Json.Linq.JToken? minVer = v["MinVersion"];
                if (minVer == null)
                {
                    return false;
                }

                var minVerString = minVer.Value<string>();

                Newtonsoft.Json.Linq.JToken? maxVer = v["MaxVersion"];
                if (maxVer == null)
                {
                    return false;
                }

                var maxVerString = maxVer.Value<string>();

                ResourceEditorData.Editable editable =
                new ResourceEditorData.Editable()
                {
                    ResourceType = resourceTypeString,
                    MinVersion = minVerString,
                    MaxVersion = maxVerString
                };

                data.editable.Add(editable);
            }
        }
        catch (Exception)
        {
            return false;
        }

        // All JSON loaded and validated
        return true;
    }

    /// <summary>
    /// Each Editable entry holds a resource type and its version range as strings, which default to
    /// empty.
    /// </summary>
    internal class ResourceEditorData
    {
        internal class Editable
        {
            internal string ResourceType { get; init; } = "";
            internal string MinVersion { get; init; } = "";
            internal string MaxVersion { get; init; } = "";
        }

        internal List<Editable> editable = new();
    }
}
