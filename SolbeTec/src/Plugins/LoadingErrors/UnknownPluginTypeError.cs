/*
 * Plugin error, code 2100, for a plugin of unknown type. A null plugin throws
 * ArgumentNullException, so MetaData is always set.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
using System.IO;
using System.Linq;
namespace SolbeTec.Plugins.LoadingErrors;

internal class UnknownPluginTypeError : PluginLoadError
{
    public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(UnknownPluginTypeError));
    
    public UnknownPluginTypeError(GMPlugin plugin)
    {
        if (plugin == null)
        {
            throw new ArgumentNullException(nameof(plugin));
        }

        MetaData = plugin;
    }
}
