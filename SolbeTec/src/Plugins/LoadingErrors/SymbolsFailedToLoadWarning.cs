/*
 * Warning, code 4000, tied to an assembly's metadata and a symbols file path. Unlike the other
 * bundle-level classes, its level and IsError overrides are not sealed.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;
namespace SolbeTec.Plugins.LoadingErrors;

public class SymbolsFailedToLoadWarning : BaseLoadWarning
{
    public override eWarningLevel WarningLevel => eWarningLevel.BundleError;
    public override bool IsError => false;
    
    public GMPluginAssembly MetaData { get; init; }
    public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(SymbolsFailedToLoadWarning));
    public string SymbolsFilePath { get; init; }

    public SymbolsFailedToLoadWarning(GMPluginAssembly metaData, string symbolsFilePath)
    {
        MetaData = metaData;
        SymbolsFilePath = symbolsFilePath;
    }
}
