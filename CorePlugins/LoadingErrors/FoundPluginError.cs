using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// Warning created when the number of IPlugins found with the same name as the one representing it in the bundle file is not exactly one.
    /// Similar to <see cref="NoIPluginFoundError"/> this is a bad assembly as a plugin needs to be a single module code.
    /// </summary>
    public class FoundPluginError : PluginLoadError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(FoundPluginError));
        public override string ErrorMessage => "PluginWarning_FoundPluginError";
        /// <summary>
        /// The count comes first, so the message can read "found 2 plugins named X"; zero is
        /// possible too.
        /// </summary>
        public override string[] ErrorArgs => new string[] { FoundPlugins.Count.ToString(), Metadata.Name };
        /// <summary>
        /// Holds the list passed in, which later changes to the caller's list would show.
        /// </summary>
        private List<IPlugin> FoundPlugins;
        /// <summary>
        /// Metadata is a GMPlugin here, set on the PluginLoadError base.
        /// </summary>
        public FoundPluginError(GMPlugin metaData, List<IPlugin> foundPlugins) : base()
        {
            Metadata= metaData;
            FoundPlugins = foundPlugins;
        }
    }
}
