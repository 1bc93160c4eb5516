using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// This represents a warning that occurred while loading an assembly file. This may be caused by a number of errors.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class BadAssemblyError : AssemblyLoadError
    {
        /// <summary>
        /// Each subclass overrides the code and message, so a subclass reports its own entry, not
        /// this one.
        /// </summary>
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(BadAssemblyError));
        public override string ErrorMessage => "PluginWarning_BadAssemblyError";
        public override string[] ErrorArgs => new string[] { Metadata.Name};
        /// <summary>
        /// Parameterless for deserialisation; Metadata stays null until set, and ErrorArgs needs
        /// it.
        /// </summary>
        public BadAssemblyError() { /* Exists for deserialisation */ }
        public BadAssemblyError(GMPluginAssembly metaData) => Metadata = metaData;
    }
    /// <summary>
    /// This represents a warning that occurred while loading an assembly file where the file is a bad PE file format.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class BadPortableExecutableFormatError : BadAssemblyError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(BadPortableExecutableFormatError));
        public override string ErrorMessage => "PluginWarning_BadPortableExecutableFormatError";
        public override string[] ErrorArgs => new string[] { Metadata.Name };
        public BadPortableExecutableFormatError() { /* Exists for deserialisation */ }
        /// <summary>
        /// Setting Metadata again after the base constructor is redundant but harmless.
        /// </summary>
        public BadPortableExecutableFormatError(GMPluginAssembly metaData): base(metaData) => Metadata = metaData;
    }
    /// <summary>
    /// This represents a warning that occurred while loading an assembly file where the file has a bad CLR header.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class BadCLRHeaderFormatError : BadAssemblyError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(BadCLRHeaderFormatError));
        public override string ErrorMessage => "PluginWarning_BadCLRHeaderFormatError";
        public override string[] ErrorArgs => new string[] { Metadata.Name };
        public BadCLRHeaderFormatError() { /* Exists for deserialisation */ }
        /// <summary>
        /// Only the assembly name is passed as an argument; the path is not.
        /// </summary>
        public BadCLRHeaderFormatError(GMPluginAssembly metaData) : base(metaData) => Metadata = metaData;
    }
}
