/*
 * A dependency report links three parts: the dependent plugin, the dependency requirement it
 * states, and the candidate plugin checked against that requirement. The container collects these
 * reports. ContainsErrors is true when any entry's IsError is true, and false when the list is
 * empty.
 */
using CorePlugins.LoadingErrors.PluginUpgradeErrors;
using System.Collections.Generic;
using System.Linq;

namespace CorePlugins.LoadingErrors.PluginDependencyWarnings
{
    public abstract class PluginDependencyWarning : BaseLoadWarning
    {
        public override eWarningLevel WarningLevel => eWarningLevel.Plugin;

        public GMPlugin DependentPlugin { get; set; }

        public GMPluginDependency PluginDependency { get; set; }

        public GMPlugin PotentialDependency { get; set; }

    }

    public class PluginDependencyWarningContainer
    {
        public bool ContainsErrors => Warnings.Any(w => w.IsError);

        public List<PluginDependencyWarning> Warnings { get; } = new List<PluginDependencyWarning>();
    }
}
