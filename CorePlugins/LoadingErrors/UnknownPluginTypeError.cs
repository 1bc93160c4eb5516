/*
 * Plugin-level error with code 2100 whose only argument is the plugin's name. The constructor
 * rejects a null plugin with ArgumentNullException, because ErrorArgs dereferences Metadata.Name.
 */
using System;
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    public class UnknownPluginTypeError : PluginLoadError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(UnknownPluginTypeError));
        public override string ErrorMessage => "PluginWarning_UnknownPluginTypeError";
        public override string[] ErrorArgs => new[] { Metadata.Name };

        public UnknownPluginTypeError(GMPlugin plugin)
        {
            Metadata = plugin ?? throw new ArgumentNullException(nameof(plugin));
        }
    }
}
