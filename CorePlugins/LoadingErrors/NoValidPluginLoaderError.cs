/*
 * Plugin-level error whose code is 2400 in the lookup table and whose message takes the plugin
 * metadata's name as its only argument.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    public class NoValidPluginLoaderError : PluginLoadError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(NoValidPluginLoaderError));
        public override string ErrorMessage => "PluginWarning_NoValidPluginLoaderError";
        public override string[] ErrorArgs => new[] { Metadata.Name };
    }
}
