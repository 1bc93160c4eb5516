/*
 * Assembly-level load reports: AssemblyLoadWarning is the non-error base, and each concrete class
 * fills BaseLoadWarning with a message key in ErrorMessage, its arguments in ErrorArgs, and a code
 * looked up in PluginWarningErrorCodeLookup by the class's exact type. The lookup uses
 * GetValueOrDefault, so a type that is missing from the table reports 0. Every ErrorArgs getter
 * reads Metadata.Name, so Metadata must be set at initialisation.
 */
using System;
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// Non-error counterpart of AssemblyLoadError, also reported at the Assembly level.
    /// AssemblyNotSignedError derives from it, so an unsigned assembly is reported only as a
    /// warning.
    /// </summary>
    public abstract class AssemblyLoadWarning : BaseLoadWarning
    {
        public override eWarningLevel WarningLevel => eWarningLevel.Assembly;
        public override bool IsError => false;
        public GMPluginAssembly Metadata { get; init; }
    }

    //--------------------------------------------------

    public class AssemblyNotFoundError : AssemblyLoadError
    {
        /// <summary>
        /// For example, this reads 1000 from the table.
        /// </summary>
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(AssemblyNotFoundError));
        public string MissingLocation { get; set; }
        public override string ErrorMessage => "PluginWarning_AssemblyNotFoundError";
        /// <summary>
        /// Built on each read as the assembly name, then the missing location. MissingLocation is a
        /// plain settable property and may still be null.
        /// </summary>
        public override string[] ErrorArgs => new[] { Metadata.Name, MissingLocation };
    }

    public class ReferencedAssemblyNotFoundError : AssemblyLoadError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(ReferencedAssemblyNotFoundError));
        public string MissingAssembly { get; init; }
        public override string ErrorMessage => "PluginWarning_ReferencedAssemblyNotFoundError";
        public override string[] ErrorArgs => new[] { Metadata.Name, MissingAssembly };
    }

    //--------------------------------------------------

    public class BadAssemblyError : AssemblyLoadError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(BadAssemblyError));
        public override string ErrorMessage => "PluginWarning_BadAssemblyError";
        /// <summary>
        /// Derived format errors keep this argument order and override only the code and the
        /// message, so BadPortableExecutableFormatError reports 1110 with these same two arguments.
        /// </summary>
        public override string[] ErrorArgs => new[] { Metadata.Name, ErrorReason };
        public string ErrorReason { get; init; }
    }

    public class BadPortableExecutableFormatError : BadAssemblyError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(BadPortableExecutableFormatError));
        public override string ErrorMessage => "PluginWarning_BadPortableExecutableFormatError";
    }

    public class BadCLRHeaderFormatError : BadAssemblyError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(BadCLRHeaderFormatError));
        public override string ErrorMessage => "PluginWarning_BadCLRHeaderFormatError";
    }

    //--------------------------------------------------

    public class NoIPluginFoundError : AssemblyLoadError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(NoIPluginFoundError));
        public override string ErrorMessage => "PluginWarning_NoIPluginFoundError";
        public override string[] ErrorArgs => new[] { Metadata.Name };
    }

    //--------------------------------------------------
    public class AssemblyNotSignedError : AssemblyLoadWarning
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(AssemblyNotSignedError));
        public override string ErrorMessage => "PluginWarning_AssemblyNotSignedError";
        /// <summary>
        /// The runtime version is formatted as Major.Minor from Environment.Version and placed
        /// second and third, ahead of DotNetCoreComputerName. For example, Major 6 and Minor 0 give
        /// "6.0".
        /// </summary>
        public override string[] ErrorArgs => new string[] 
        { 
            Metadata.Name, 
            Environment.Version.Major.ToString() + "." + Environment.Version.Minor.ToString(),
            Environment.Version.Major.ToString() + "." + Environment.Version.Minor.ToString(),
            DotNetCoreComputerName,
        };
        public string DotNetCoreComputerName { get; init; }
    }
}
