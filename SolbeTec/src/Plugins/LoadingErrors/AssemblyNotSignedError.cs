/*
 * Reports an unsigned plugin assembly as an error, which the AssemblyLoadError base fixes at
 * bundle level.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

internal class AssemblyNotSignedError : AssemblyLoadError
{
    /// <summary>
    /// Resolves to 1400 through the lookup table.
    /// </summary>
    public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(AssemblyNotSignedError));
    public AssemblyNotSignedError(GMPluginAssembly metaData)
    {
        // Init-only MetaData can still be assigned here, inside a constructor.
        MetaData = metaData;
    }
}
