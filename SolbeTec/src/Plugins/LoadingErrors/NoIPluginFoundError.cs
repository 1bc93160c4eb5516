/*
 * Error tied to one plugin assembly, whose bundle level and IsError value come sealed from
 * AssemblyLoadError.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

internal class NoIPluginFoundError : AssemblyLoadError
{
    /// <summary>
    /// Resolves to 1200 through the lookup table.
    /// </summary>
    public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(NoIPluginFoundError));

    public NoIPluginFoundError(GMPluginAssembly metaData)
    {
        // There is no null check, so a null metaData is stored as given.
        MetaData = metaData;
    }
}
