using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// This represents a warning where the assembly for a plugin file was found, but was not signed.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class AssemblyNotSignedError : AssemblyLoadError
    {
        /// <summary>
        /// A type missing from the lookup gives code 0.
        /// </summary>
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(AssemblyNotSignedError));
        public override string ErrorMessage => "PluginWarning_AssemblyNotSignedError";
        public override string[] ErrorArgs => new string[] { Metadata.Name, Metadata.Path };
        /// <summary>
        /// There is no parameterless constructor, unlike its sibling errors.
        /// </summary>
        public AssemblyNotSignedError(GMPluginAssembly metaData) => Metadata = metaData;
    }
}
