using CorePlugins.Attributes;
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// This represents a warning where the plugin assembly for a plugin file was found, but no plugin definition was found within it.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class NoIPluginFoundError : AssemblyLoadError
    {
        /// <summary>
        /// Unlisted types map to code 0.
        /// </summary>
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(NoIPluginFoundError));
        public override string ErrorMessage => "PluginWarning_NoIPluginFoundError";
        public override string[] ErrorArgs => new string[] { Metadata.Name };
        /// <summary>
        /// Reported at Assembly level, so it is always an error that stops the load.
        /// </summary>
        public NoIPluginFoundError(GMPluginAssembly metaData) => Metadata = metaData;
    }
}
