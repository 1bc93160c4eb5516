/*
 * Plugin error whose code, 2000, comes from the lookup table. It carries the plugin's metadata and
 * keeps the list of plugin instances found in a private field.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
using System.IO;
using System.Linq;
namespace SolbeTec.Plugins.LoadingErrors;

internal class FoundPluginError : PluginLoadError
{
    private List<IPlugin> FoundPlugins;
    public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(FoundPluginError));

    public FoundPluginError(GMPlugin metaData, List<IPlugin> foundPlugins)
    {
        MetaData = metaData;
        FoundPlugins = foundPlugins;
    }
}
