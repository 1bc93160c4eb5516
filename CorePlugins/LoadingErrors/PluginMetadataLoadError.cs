/*
 * Errors at the Other level for a plugin's metadata file. The abstract base stores the file path
 * through its constructor and exposes it as the only ErrorArgs entry. The missing and invalid
 * variants differ only in their message keys and in their codes from the lookup table, 8001 and
 * 8002.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    public abstract class PluginMetadataLoadError : BaseLoadWarning
    {
        public override eWarningLevel WarningLevel => eWarningLevel.Other;
        public override bool IsError => true;
        /// <summary>
        /// Starts as an empty string, but the only constructor overwrites it with the given path,
        /// and the private setter keeps it fixed afterwards.
        /// </summary>
        public string File { get; private set; } = "";
        public override string[] ErrorArgs => new[] { File };

        public PluginMetadataLoadError(string file)
        {
            File = file;
        }
    }

    public class PluginMissingMetadataLoadError : PluginMetadataLoadError
    {
        public override string ErrorMessage => "PluginWarning_PluginMissingMetadataLoadError";
        /// <summary>
        /// Looked up by this exact type, so this gives 8001 rather than the base type's 8000.
        /// </summary>
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(
            typeof(PluginMissingMetadataLoadError));

        public PluginMissingMetadataLoadError(string file) : base(file) { }
    }

    public class PluginInvalidMetadataLoadError : PluginMetadataLoadError
    {
        public override string ErrorMessage => "PluginWarning_PluginInvalidMetadataLoadError";
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(
            typeof(PluginInvalidMetadataLoadError));

        public PluginInvalidMetadataLoadError(string file) : base(file) { }

    }
}
