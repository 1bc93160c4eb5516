/*
 * Answers plugin-manager choices without asking anyone: from bundles sharing a name it picks the
 * highest Version, and it returns false for every update warning confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CorePlugins.PluginChoiceHandler
{
    internal class DefaultPluginChoiceHandler : IPluginChoiceHandler
    {
        public System.Threading.Tasks.Task<GMPluginBundle> SelectChoiceFromBundlesWithSameName(List<GMPluginBundle> bundles)
        {
            // On equal versions MaxBy keeps the first such bundle in the list.
            return System.Threading.Tasks.Task.FromResult(bundles.MaxBy((GMPluginBundle bundle) => bundle.Version));
        }

        public System.Threading.Tasks.Task<bool> ConfirmPluginUpdateWarning(global::CorePlugins.LoadingErrors.PluginDependencyWarnings.PluginDependencyWarningContainer warningContainer)
        {
            return System.Threading.Tasks.Task.FromResult(false);
        }
    }
}
