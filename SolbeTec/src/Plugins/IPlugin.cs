/*
 * Plugin categories, plus the plugin contract: initialisation returns the plugin's commands
 * through an out list, and Unload, a name and a feature flag complete it.
 */
using System.Collections.Generic;

namespace SolbeTec.Plugins
{
    //plugin type enum
    public enum ePluginType
    {
        Editor = 0,
        Resource,
        System,
        Language,
        Unknown,
    }

    //plugin interface
    public interface IPlugin
    {
        void Initialise(out List<SolbeTec.Plugins.Attributes.Function> pluginCommands);
        void Unload();
        string Name { get; }
        string FeatureFlag { get; }
    }
}
