/*
 * Bundle warning with code 6000 and an empty argument array, so its message key takes no
 * arguments. DebugMessage is held beside the report and is not passed into ErrorArgs. The second
 * constructor sets the bundle metadata and an optional debug message.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    public class PluginReleaseEndpointMetadataWarning : BundleLoadWarning
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(PluginReleaseEndpointMetadataWarning));
        public override string ErrorMessage => "PluginWarning_PluginReleaseEndpointMetadataWarning";
        public override string[] ErrorArgs => new string[] { };

        public string DebugMessage { get; set; }

        public PluginReleaseEndpointMetadataWarning() {}

        public PluginReleaseEndpointMetadataWarning(GMPluginBundle metaData, string debugMessage = null)
        {
            Metadata = metaData;
            DebugMessage = debugMessage;
        }
    }
}
