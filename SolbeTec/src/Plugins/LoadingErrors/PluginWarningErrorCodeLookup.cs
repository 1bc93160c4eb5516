/*
 * Maps each load problem type to its numeric code. The ErrorCode properties read it with
 * GetValueOrDefault, so a type left out reports 0. Keys are exact types, so a subclass gets no
 * entry from its parent and must return its own code.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.Plugins.LoadingErrors;

internal static class PluginWarningErrorCodeLookup
{
    internal static Dictionary<Type, uint> ErrorCodeLookup = new Dictionary<Type, uint>
    {
        { typeof(AssemblyNotFoundError), 1000 },
        { typeof(BadAssemblyError), 1100 },
        { typeof(NoIPluginFoundError), 1200 },
        { typeof(AssemblyNotSignedError), 1400 },
        { typeof(NullAssemblyLoadContextError), 1500 },
        { typeof(FoundPluginError), 2000 },
        { typeof(UnknownPluginTypeError), 2100 },
        { typeof(SymbolsFailedToLoadWarning), 4000 },
        { typeof(LanguageFileNotFoundWarning), 5000 },
        { typeof(InvalidLanguageFileWarning), 5010 }
    };
}
