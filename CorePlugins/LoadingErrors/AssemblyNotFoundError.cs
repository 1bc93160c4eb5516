using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// This represents a warning that a plugin assembly was defined by a plugin in its plugin data, but the assembly file was not found.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class AssemblyNotFoundError : AssemblyLoadError
    {
        /// <summary>
        /// A type missing from the lookup gives code 0 through GetValueOrDefault.
        /// </summary>
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(AssemblyNotFoundError));
        public override string ErrorMessage => "PluginWarning_AssemblyNotFoundError";
        /// <summary>
        /// Arguments are ordered name then path and are filled into the localised message.
        /// </summary>
        public override string[] ErrorArgs => new string[] { Metadata.Name, Metadata.Path };
        /// <summary>
        /// Leaves Metadata null, so ErrorArgs throws until Metadata is set.
        /// </summary>
        public AssemblyNotFoundError() { /* Exists for deserialisation */ }
        public AssemblyNotFoundError(GMPluginAssembly metaData) => Metadata = metaData;
    }

    /// <summary>
    /// This represents a warning where the assembly file was found, but a referenced assembly within that file was not.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class ReferencedAssemblyNotFoundError : AssemblyNotFoundError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(ReferencedAssemblyNotFoundError));
        public override string ErrorMessage => "PluginWarning_ReferencedAssemblyNotFoundError";
        public override string[] ErrorArgs => new string[] { Metadata.Name, ReferencedAssembly.Name };
        public System.Reflection.AssemblyName ReferencedAssembly { get; set; }
        
        public ReferencedAssemblyNotFoundError() { /* Exists for deserialisation */ }
        public ReferencedAssemblyNotFoundError(GMPluginAssembly metaData, System.Reflection.AssemblyName referencedAssembly): base(metaData)
        {
            // Repeats what base(metaData) already sets.
            Metadata = metaData;
            ReferencedAssembly = referencedAssembly;
        }
    }
}
