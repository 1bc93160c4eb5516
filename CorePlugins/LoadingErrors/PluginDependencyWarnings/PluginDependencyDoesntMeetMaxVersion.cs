/*
 * Dependency error with code 2305 in the lookup table. Its arguments are the candidate plugin's
 * name and version, then the dependency's name and its maximum version. IsError is true, so it
 * makes the container report errors.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors.PluginDependencyWarnings
{
    public class PluginDependencyDoesntMeetMaxVersion : PluginDependencyDoesntMeetRequirementsError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(PluginDependencyDoesntMeetMaxVersion));
        public override string ErrorMessage => "PluginWarning_PluginDependencyDoesntMeetMaxVersion";
        public override string[] ErrorArgs => new[]{
                    PotentialDependency.Name,
                    PotentialDependency.Version.Value,
                    PluginDependency.Name,
                    PluginDependency.MaxVersion.Value
            };

        public override bool IsError => true;
    }
}
