using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// This represents a warning that a plugin contained invalid plugin data.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class InvalidPluginDataError : PluginLoadError
    {
        /// <summary>
        /// Unlisted types map to code 0.
        /// </summary>
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(InvalidPluginDataError));
        public override string ErrorMessage => "PluginWarning_InvalidPluginDataError";
        public override string[] ErrorArgs => new string[] { Metadata.Name };
        /// <summary>
        /// Takes the GMPlugin, not an assembly, since the data belongs to the plugin.
        /// </summary>
        public InvalidPluginDataError(GMPlugin metaData) => Metadata = metaData;
    }
}
