/*
 * Keeps a shared registry of plugin loaders and picks, for each plugin, the most recently
 * registered loader that supports its plugin type.
 */
using CorePlugins.Loading.PluginLoaders;

namespace CorePlugins.Loading;

public static class PluginLoaderManager
{
    public static List<PluginLoader> PluginLoaders { get; private set; } = new();
    
    internal static void RegisterPluginLoader(PluginLoader pluginLoader) => PluginLoaders.Add(pluginLoader);

    internal static PluginLoader? RetrievePluginLoader(GMPlugin plugin)
    {
        List<PluginLoader> matchingLoaders = PluginLoaders.Where(p => p.SupportedPluginType == plugin.PluginType).ToList();
        
        // Sorting by registration order and then reversing puts later loaders first, so if A then
        // B both match, B is returned.
        matchingLoaders.Sort((a, b) => PluginLoaders.IndexOf(a).CompareTo(PluginLoaders.IndexOf(b)));
        matchingLoaders.Reverse();

        foreach (PluginLoader loader in matchingLoaders)
        {
            return loader;
        }
        
        // Reached only when no registered loader supports the plugin's type.
        return null;
    }
}
