using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;

namespace SolbeTec.Plugins
{
    // Base object for all PluginLoader objects to derive from.
    // This is an abstract class which all PluginLoaders MUST derive from.
    internal abstract class PluginLoader
    {
        /// <summary>
        /// Returns false if the plugin could not be loaded.
        /// </summary>
        internal abstract bool LoadPlugin(GMPlugin plugin);
        internal abstract void UnloadPlugin(GMPlugin plugin);
        internal abstract bool IsPluginDataValid(GMPlugin plugin, object pluginData);
        internal ePluginType PluginType { get; init; }
    }

    internal static class PluginLoaderManager
    {
        /// <summary>
        /// Shared static list that is not synchronized; registration should finish before any
        /// lookups happen.
        /// </summary>
        private static List<PluginLoader> m_pluginLoaderTypes = new List<PluginLoader>();

        internal static void RegisterPluginLoader(PluginLoader pluginLoader)
        {
            m_pluginLoaderTypes.Add(pluginLoader);
        }

        internal static PluginLoader CreatePluginLoader(GMPlugin gmPlugin)
        {
            // Picks a loader registered for this plugin's type, the last one registered (sorted by
            // registration order, then reversed), or null if none matches.
            var pluginLoaders = m_pluginLoaderTypes.Where(plugin => plugin.PluginType == gmPlugin.PluginType).ToList();
            pluginLoaders.Sort((a, b) => m_pluginLoaderTypes.IndexOf(a).CompareTo(m_pluginLoaderTypes.IndexOf(b)));
            pluginLoaders.Reverse();

            foreach (var pluginLoader in pluginLoaders)
	        {
                return pluginLoader;
            }

            return null;
        }
    }
}
