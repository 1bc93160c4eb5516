/*
 * Base type that each plugin kind's loader derives from; SupportedPluginType selects which plugins
 * it handles.
 */
namespace CorePlugins.Loading.PluginLoaders;

public abstract class PluginLoader
{
    internal abstract bool LoadPlugin(GMPlugin plugin);

    internal abstract void UnloadPlugin(GMPlugin plugin);
    
    internal abstract bool IsPluginDataValid(GMPlugin plugin, System.Text.Json.JsonElement? pluginData);
    
    internal ePluginType SupportedPluginType { get; init; }
}
