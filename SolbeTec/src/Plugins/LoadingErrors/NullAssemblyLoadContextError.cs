/*
 * Bundle-level error for one plugin assembly that differs from its sibling subtypes only in its
 * lookup key.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

internal class NullAssemblyLoadContextError : AssemblyLoadError
{
    /// <summary>
    /// Resolves to 1500 through the lookup table.
    /// </summary>
    public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(NullAssemblyLoadContextError));

    public NullAssemblyLoadContextError(GMPluginAssembly metaData)
    {
        // Only the assembly metadata is recorded; nothing else is captured.
        MetaData = metaData;
    }
}
