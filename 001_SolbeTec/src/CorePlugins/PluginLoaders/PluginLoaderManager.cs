namespace CorePlugins.PluginLoaders;

internal static class PluginLoaderManager
{
    private static List<PluginLoader> PluginLoaders { get; set; } = new();
    
    internal static void RegisterPluginLoader(PluginLoader pluginLoader) => PluginLoaders.Add(pluginLoader);

    internal static PluginLoader? RetrievePluginLoader(GMPlugin plugin)
    {
        List<PluginLoader> matchingLoaders = PluginLoaders.Where(p => p.SupportedPluginType == plugin.PluginType).ToList();
        
        matchingLoaders.Sort();
        matchingLoaders.Reverse();

        foreach (PluginLoader loader in matchingLoaders)
        {
            return loader;
        }
        
        return null;
    }
}
