/*
 * Resolves a set of plugin bundles that share a name by asking the user through a yes/no dialog.
 * The dialog answers through a callback, so each method sets flags in that callback and polls them
 * every 50 ms until it has run. With two bundles, Yes picks the first and No the last. With three
 * or more, only the highest-version bundle is offered, and No returns null.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CorePlugins;
using CorePlugins.LoadingErrors.PluginDependencyWarnings;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using PluginChoiceHandlerInterface = CorePlugins.PluginChoiceHandler.IPluginChoiceHandler;
using Log = SolbeTec.Core.Utils.Log;

namespace SolbeTec.Plugins
{
	public partial class PluginChoiceHandler : PluginChoiceHandlerInterface
	{

		#region Methods

		public async Task<CorePlugins.GMPluginBundle> SelectChoiceFromBundlesWithSameName(List<CorePlugins.GMPluginBundle> duplicateBundles)
		{
			if (duplicateBundles.Count == 0)
			{
				throw new ArgumentException("duplicateBundles cannot be empty", nameof(duplicateBundles));
			}

			// Every name is compared with the first bundle's name, so any mismatch rejects the
			// whole list.
			if (duplicateBundles.Any(plugin => plugin.Name != duplicateBundles.First().Name))
			{
				throw new ArgumentException("Provided duplicate plugins must share the same name", nameof(duplicateBundles));
			}

			// A single bundle is returned without showing a dialog.
			if (duplicateBundles.Count == 1)
			{
				Log.WriteLine(eLog.Default, "SelectChoiceFromDuplicates - Only one plugin provided in duplicateBundles");
				return duplicateBundles.First();
			}

			CorePlugins.GMPluginBundle selectedBundle;
			if (duplicateBundles.Count == 2)
			{
				selectedBundle = await SelectFromTwoDuplicateBundles(duplicateBundles.First(), duplicateBundles.Last());
			}
			else
			{
				selectedBundle = await SelectFromThreeOrGreaterDuplicateBundles(duplicateBundles);
			}

			return selectedBundle;
		}

		/// <summary>
		/// Asks the user (yes/no) whether to go on with an update that has dependency warnings.
		/// </summary>
		public async Task<bool> ConfirmPluginUpdateWarning(PluginDependencyWarningContainer warningContainer)
		{
			bool choiceMade = false;
			bool confirmed = false;
			// confirmed is set before choiceMade, so the loop below sees the final answer once it
			// exits.
			ConfirmDialog.ShowDialog("YesNoDialog", result => { confirmed = result == ConfirmDialog.eResult.Yes; choiceMade = true; });
			while (!choiceMade)
			{
				await Task.Delay(50);
			}
			return confirmed;
		}

		#endregion Methods

		#region Utility

		private async Task<CorePlugins.GMPluginBundle> SelectFromTwoDuplicateBundles(CorePlugins.GMPluginBundle bundle1, CorePlugins.GMPluginBundle bundle2)
		{
			return await PresentYesNoBundleChoiceToUser(bundle1, bundle2);
		}

		private async Task<CorePlugins.GMPluginBundle> SelectFromThreeOrGreaterDuplicateBundles(List<CorePlugins.GMPluginBundle> duplicatePlugins)
		{
			// MaxBy cannot return null here because the list holds at least three bundles; on
			// equal versions it keeps the first.
			CorePlugins.GMPluginBundle newestBundle = duplicatePlugins.MaxBy(bundle => bundle.Version)!;
			return await PresentYesNoBundleChoiceToUser(newestBundle);
		}

		private async Task<CorePlugins.GMPluginBundle> PresentYesNoBundleChoiceToUser(CorePlugins.GMPluginBundle pluginToChooseOnYes, CorePlugins.GMPluginBundle? pluginToChooseOnNo = null)
		{
			bool choiceMade = false;
			CorePlugins.GMPluginBundle? selectedBundle = null;

			ConfirmDialog.ShowDialog("YesNoDialog",
				result =>
				{
					// Any result other than Yes or No leaves selectedBundle null, as does No when
					// no second bundle was given; the caller then gets null despite the non-null
					// return type.
					switch (result)
					{
						case ConfirmDialog.eResult.Yes:
							selectedBundle = pluginToChooseOnYes;
							break;
						case ConfirmDialog.eResult.No:
							selectedBundle = pluginToChooseOnNo;
							break;
						default:
							selectedBundle = null;
							break;
					}

					choiceMade = true;
				}
			);

			// The method only completes after the dialog's callback has set choiceMade.
			while (!choiceMade)
			{
				await Task.Delay(50);
			}

			return selectedBundle!;
		}
		
#endregion Utility
	}
}
