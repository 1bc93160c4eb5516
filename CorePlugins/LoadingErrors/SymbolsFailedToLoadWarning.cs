/*
 * Non-error warning at the Assembly level with code 4000. It keeps the assembly metadata, but its
 * only argument is the symbols file path. Both values are set through the constructor and are
 * init-only afterwards.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    public class SymbolsFailedToLoadWarning : BaseLoadWarning
    {
        public override eWarningLevel WarningLevel => eWarningLevel.Assembly;
        public override bool IsError => false;
        public GMPluginAssembly Metadata { get; init; }
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(SymbolsFailedToLoadWarning));
        public string SymbolsFilePath { get; init; }
        public override string ErrorMessage => "PluginWarning_SymbolsFailedToLoadWarning";
        public override string[] ErrorArgs => new[] { SymbolsFilePath };

		public SymbolsFailedToLoadWarning(GMPluginAssembly metaData, string symbolsFilePath) { 
            Metadata = metaData;
            SymbolsFilePath = symbolsFilePath;
        }
    }
}
