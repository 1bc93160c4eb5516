/*
 * Contract for loading a plugin's language files and unloading them by plugin.
 */
using System.Collections.Generic;

namespace CorePlugins.PluginManagerInterfaces
{
    public interface ILanguagePluginManager
    {
        void LoadLanguagePack(GMPlugin plugin, List<string> filepaths);
        void UnloadLanguagePack(GMPlugin plugin);
    }
}
