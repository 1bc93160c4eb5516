/*
 * Dependency error with code 2310 in the lookup table. IsError is true, so a container holding it
 * reports ContainsErrors as true.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors.PluginDependencyWarnings
{
    public class PluginDependencyNotFoundError : PluginDependencyWarning
    {
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(PluginDependencyNotFoundError));
        public override bool IsError => true;
        public override string ErrorMessage => "PluginWarning_PluginDependencyNotFoundError";
        public override string[] ErrorArgs { get; }
    }
}
