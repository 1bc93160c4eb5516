/*
 * Plugin entry contract: Initialise hands back its PluginFunction list through an out parameter,
 * with Unload, Name and FeatureFlag alongside.
 */
using CorePlugins.Attributes;
using System.Collections.Generic;

namespace CorePlugins
{
    public interface IPlugin
    {
        void Initialise(out List<PluginFunction> pluginCommands);
        void Unload();
        string Name { get; }
        string FeatureFlag { get; }
	}
}
