/*
 * Errors for an assembly that could not be found. The base type reads its code, 1000, from the
 * shared lookup table. The referenced-assembly variant returns the fixed code 1010 and also
 * records the referenced AssemblyName involved.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
using System.Reflection;

namespace SolbeTec.Plugins.LoadingErrors;

internal class AssemblyNotFoundError : AssemblyLoadError
{
    public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(AssemblyNotFoundError));

    public AssemblyNotFoundError(GMPluginAssembly metaData)
    {
        MetaData = metaData;
    }
}

internal class ReferencedAssemblyNotFoundError : AssemblyNotFoundError
{
    public override uint ErrorCode => 1010;
    public AssemblyName ReferencedAssembly { get; init; }

    public ReferencedAssemblyNotFoundError(GMPluginAssembly metaData, AssemblyName referencedAssembly) : base(metaData)
    {
        MetaData = metaData;
        ReferencedAssembly = referencedAssembly;
    }
}
