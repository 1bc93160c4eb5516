/*
 * Wraps one parsed plugin entry (GMPluginJSON) from a bundle. The constructor copies its name,
 * description, version and data, then builds a GMPluginAssembly for each required-assembly entry
 * and a GMPluginDependency for each dependency entry, in list order. The raw JSON is kept
 * privately so PluginType can map its type string on every read. IsFeatureEnabled asks
 * IDE.IsFeatureEnabled only when a FeatureFlag has been set.
 */
using CorePlugins.VersionSupport;
using System.Collections.Generic;
using System.Runtime.Loader;

namespace SolbeTec.Plugins;

public class GMPlugin
{
    private GMPluginJSON JSON { get; init; }

    public string Name { get; init; }
    public string LocalisedName { get; init; }

    public string Description { get; init; }
    internal GMPluginVersion Version { get; init; }
    public object PluginData { get; init; }

    public List<GMPluginAssembly> RequiredAssemblies { get; init; }
    public List<GMPluginDependency> Dependencies { get; init; }

    public GMPluginBundle ParentBundle { get; set; }

    public ePluginType PluginType
    {
        get
        {
            // Matching ignores case: "Resource Editor" lowers to "resource editor" and gives
            // Editor, while any other string, including empty, gives Unknown.
            return JSON.type.ToLowerInvariant() switch
            {
                "resource editor" => ePluginType.Editor,
                "system" => ePluginType.System,
                "language" => ePluginType.Language,
                _ => ePluginType.Unknown
            };
        }
    }

    public AssemblyLoadContext AssemblyLoadContext { get; set; } = null;

    public string FeatureFlag { get; set; }

    public bool IsFeatureEnabled
    {
        get
        {
            // A null or empty flag means the plugin isn't gated, so it counts as enabled.
            if (string.IsNullOrEmpty(FeatureFlag))
            {
                return true;
            }
            return IDE.IsFeatureEnabled(FeatureFlag);
        }
    }

    public GMPlugin(GMPluginBundle parentBundle, GMPluginJSON json)
    {
        JSON = json;
        Name = JSON.plugin_name;
        LocalisedName = JSON.localised_name;
        Description = JSON.description;
        Version = new GMPluginVersion(json.plugin_version);
        PluginData = JSON.plugin_data;
        ParentBundle = parentBundle;
        RequiredAssemblies = new List<GMPluginAssembly>();
        foreach (var assembly in JSON.required_assemblies)
        {
            // Each assembly entry receives this plugin as its parent; the fields above are already
            // set by then.
            RequiredAssemblies.Add(new GMPluginAssembly(this, assembly));
        }
        Dependencies = new List<GMPluginDependency>();
        foreach (var dependency in JSON.dependencies)
        {
            // The dependency's Plugin is not set here and stays null until something assigns it
            // through its public setter.
            Dependencies.Add(new GMPluginDependency(dependency));
        }
    }
}
