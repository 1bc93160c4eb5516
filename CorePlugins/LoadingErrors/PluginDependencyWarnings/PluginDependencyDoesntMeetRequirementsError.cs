/*
 * Version-requirement dependency errors share an abstract base whose protected constructor limits
 * creation to derived classes. The minimum-version case has code 2300, counts as an error, and
 * orders its arguments as candidate name, candidate version, dependency name, then minimum
 * version.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors.PluginDependencyWarnings
{
    public abstract class PluginDependencyDoesntMeetRequirementsError : PluginDependencyWarning
    {
        protected PluginDependencyDoesntMeetRequirementsError() { }
    }


    public class PluginDependencyDoesntMeetMinVersion : PluginDependencyDoesntMeetRequirementsError
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(PluginDependencyDoesntMeetMinVersion));
        public override string ErrorMessage => "PluginWarning_PluginDependencyDoesntMeetMinVersion";
        public override string[] ErrorArgs => new[]{
                    PotentialDependency.Name,
                    PotentialDependency.Version.Value,
                    PluginDependency.Name,
                    PluginDependency.MinVersion.Value
            };

        public override bool IsError => true;
    }
}
