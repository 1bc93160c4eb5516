/*
 * Bundle error whose code is 3000 in the lookup table and whose message takes the inherited
 * Metadata's Name as its only argument.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    public class NoMatchingBundleForUpdateError : BundleLoadError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(NoMatchingBundleForUpdateError));
        public override string ErrorMessage => "PluginWarning_NoMatchingBundleForUpdateError";
        public override string[] ErrorArgs => new[] { Metadata.Name };
    }
}
