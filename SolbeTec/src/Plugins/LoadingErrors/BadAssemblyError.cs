/*
 * Errors for an assembly that failed to load. The base takes code 1100 from the shared lookup. Its
 * two subclasses override that with fixed codes: 1110 for a bad portable executable format and
 * 1120 for a bad CLR header. The lookup holds only the base type.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

internal class BadAssemblyError : AssemblyLoadError
{
    public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(BadAssemblyError));
    
    public BadAssemblyError(GMPluginAssembly metaData)
    {
        MetaData = metaData;
    }
}

internal class BadPortableExecutableFormatError : BadAssemblyError
{
    public override uint ErrorCode => 1110;
    public BadPortableExecutableFormatError(GMPluginAssembly metaData) : base(metaData)
    {
        MetaData = metaData;
    }
}

internal class BadCLRHeaderFormatError : BadAssemblyError
{
    public override uint ErrorCode => 1120;

    public BadCLRHeaderFormatError(GMPluginAssembly metaData) : base(metaData)
    {
        MetaData = metaData;
    }
}
