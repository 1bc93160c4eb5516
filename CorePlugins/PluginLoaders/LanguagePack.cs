using CorePlugins;
using CorePlugins.PluginManagerInterfaces;

namespace LanguagePluginLoader
{
    /// <summary>
    /// The language files one language plugin brings, as handed to the IDE when it loads.
    /// </summary>
    public class LanguagePack
    {
        public GMPlugin Plugin { get; }
        public List<string> Filepaths { get; }

        internal LanguagePack(GMPlugin plugin, List<string> filepaths)
        {
            Plugin = plugin;
            Filepaths = filepaths;
        }
    }

    /// <summary>
    /// The manager the language loader reports to while the host has set none: it keeps one pack per
    /// loaded plugin and passes loads and unloads on to the loader's events, so the same pack object
    /// comes back on unload.
    /// </summary>
    internal class LanguagePackEvents : ILanguagePluginManager
    {
        private readonly Action<LanguagePack> m_onLoaded;
        private readonly Action<LanguagePack> m_onUnloaded;
        private readonly Dictionary<GMPlugin, LanguagePack> m_packs = new Dictionary<GMPlugin, LanguagePack>();

        internal LanguagePackEvents(Action<LanguagePack> onLoaded, Action<LanguagePack> onUnloaded)
        {
            m_onLoaded = onLoaded;
            m_onUnloaded = onUnloaded;
        }

        public void LoadLanguagePack(GMPlugin plugin, List<string> filepaths)
        {
            var pack = new LanguagePack(plugin, filepaths);
            m_packs[plugin] = pack;
            m_onLoaded(pack);
        }

        public void UnloadLanguagePack(GMPlugin plugin)
        {
            if (m_packs.Remove(plugin, out LanguagePack pack))
                m_onUnloaded(pack);
        }
    }
}
