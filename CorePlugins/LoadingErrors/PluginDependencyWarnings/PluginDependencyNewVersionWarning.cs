/*
 * Non-error dependency notice with code 5100. Its arguments are the dependency's name followed by
 * the candidate plugin's name, so it never makes ContainsErrors true.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors.PluginDependencyWarnings
{
    public class PluginDependencyNewVersionWarning : PluginDependencyWarning
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(PluginDependencyNewVersionWarning));
        public override string ErrorMessage => "PluginWarning_PluginDependencyNewVersionWarning";
        public override string[] ErrorArgs => new[] { PluginDependency.Name, PotentialDependency.Name };
        public override bool IsError => false;
    }
}
