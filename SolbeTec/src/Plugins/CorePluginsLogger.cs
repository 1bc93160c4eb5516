/*
 * Adapts the plugin logging interface onto the core Log by translating each plugin log level
 * through a static lookup table, then forwarding the text and format arguments unchanged.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using PluginLogLevel = CorePlugins.ILog.eLog;
using CoreLogLevel = SolbeTec.Core.Utils.eLog;

namespace SolbeTec.Plugins;

public class CorePluginsLogger : CorePlugins.ILog
{
    /// <summary>
    /// Info and Warning both map to Default, so core logging cannot tell them apart.
    /// </summary>
    private static Dictionary<PluginLogLevel, CoreLogLevel> logLevelLookup = new Dictionary<PluginLogLevel, CoreLogLevel>
    {
        { PluginLogLevel.None, CoreLogLevel.nologging },
        { PluginLogLevel.Debug, CoreLogLevel.HighFreq },
        { PluginLogLevel.Info, CoreLogLevel.Default },
        { PluginLogLevel.Warning, CoreLogLevel.Default },
        { PluginLogLevel.Error, CoreLogLevel.Critical },
        { PluginLogLevel.Verbose, CoreLogLevel.Verbose },
    };

    public void Write(PluginLogLevel level, string text, params object[] list)
    {
        // A level missing from the table is logged as Critical rather than dropped.
        if (!logLevelLookup.TryGetValue(level, out CoreLogLevel loglevel))
            loglevel = CoreLogLevel.Critical;

        Log.Write(loglevel, text, list);
    }

    public void WriteLine(PluginLogLevel level, string text, params object[] list)
    {
        if (!logLevelLookup.TryGetValue(level, out CoreLogLevel loglevel))
            loglevel = CoreLogLevel.Critical;

        Log.WriteLine(loglevel, text, list);
    }
}
