using CorePlugins.LoadingErrors.PluginDependencyWarnings;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CorePlugins.PluginChoiceHandler
{
    public interface IPluginChoiceHandler
    {
		/// <summary>
		/// Awaits player choice on the plugin bundle to use when multiple bundles with the same name exist
		/// </summary>
		/// <param name="bundles"></param>
		/// <returns>The selected bundle</returns>
		public Task<GMPluginBundle> SelectChoiceFromBundlesWithSameName(List<GMPluginBundle> bundles);


		/// <summary>
		/// The result tells whether to go on with the update despite the listed warnings.
		/// </summary>
		public Task<bool> ConfirmPluginUpdateWarning(PluginDependencyWarningContainer warningContainer);
    }
}
