/*
 * Shows license-restriction dialogs while keeping one open dialog per kind of error. A static
 * field per feature, or a dictionary entry per resource type, holds the open dialog. A repeat
 * request focuses that dialog instead of opening another, except the invalid-project error, which
 * simply shows nothing more. Each dialog's OnDestroyed handler clears its slot, so the next
 * request after closing opens a fresh dialog.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.Resources;

using SolbeTec.Core.Utils;

namespace SolbeTec.User
{
	internal static class LicenseErrors
	{
		/// <summary>
		/// Non-null only while the invalid-project dialog is open; its OnDestroyed handler resets
		/// it to null.
		/// </summary>
		private static ConfirmDialog projectInvalidDialog = null;
		private static MessageDialog spineDialog = null;
		private static MessageDialog swfDialog = null;
		private static MessageDialog importDialog = null;
		private static MessageDialog marketplaceDialog = null;
		/// <summary>
		/// One open resource-limit dialog per resource type; entries are added when a dialog is
		/// shown and removed when it is destroyed.
		/// </summary>
		private static Dictionary<eResource, ConfirmDialog> resourceLimitDialogs = new Dictionary<eResource, ConfirmDialog>();

		/// <summary>
		/// Unlike the other methods, a call while the dialog is already open neither focuses it nor
		/// shows anything; details is the only entry in the argument array passed with the message
		/// key.
		/// </summary>
		internal static void ShowProjectInvalidError(string details)
		{
			if (LicenseErrors.projectInvalidDialog == null)
			{
				LicenseErrors.projectInvalidDialog = ConfirmDialog.ShowDialog("ErrorDialog", null, "FreeVersion_ProjectInvalid", "Dialog_Error", null, true, -1, new string[]
				{
						details
				}, false);
				LicenseErrors.projectInvalidDialog.OnDestroyed += delegate (GUIBase gui)
				{
					// Detaches the handler before clearing the field, so the destroyed dialog
					// keeps no link back to this class.
					LicenseErrors.projectInvalidDialog.OnDestroyed.RemoveThis();
					LicenseErrors.projectInvalidDialog = null;
				};
			}
		}

		/// <summary>
		/// Does nothing when no project is loaded; a second call for the same resource finds the
		/// open dialog in the dictionary and only focuses it.
		/// </summary>
		internal static void ShowResourceLimitError(eResource resource)
		{
			if (ResourceManager.IsProjectLoaded())
			{
				ConfirmDialog dialog;
				if (LicenseErrors.resourceLimitDialogs.TryGetValue(resource, out dialog))
				{
					IDE.WindowManager.SetFocus(dialog, true);
					return;
				}
				// Turns the resource into its model name, then into a localised folder-name key,
				// then into display text, which is the single argument shown in the warning.
				string localisedFolderNameFromModelName = Language.GetString(ResourceHelper.GetLocalisedFolderNameFromModelName(ResourceHelper.GetModelName(resource)));
				dialog = ConfirmDialog.ShowDialog("MessageDialog", null, "FreeVersion_ResourceLimitReached", "Dialog_Warning", null, true, -1, new string[]
				{
						localisedFolderNameFromModelName
				}, false);
				// The handler removes the entry by the captured resource key, so the dictionary
				// only ever holds dialogs that are still alive.
				LicenseErrors.resourceLimitDialogs.Add(resource, dialog);
				dialog.OnDestroyed += delegate (GUIBase gui)
				{
					gui.OnDestroyed.RemoveThis();
					LicenseErrors.resourceLimitDialogs.Remove(resource);
				};
			}
		}

		internal static void ShowSpineNotSupportedError()
		{
			if (LicenseErrors.spineDialog == null)
			{
				LicenseErrors.spineDialog = MessageDialog.ShowWarning("Dialog_Warning", "FreeVersion_SpineNotSupported", null, true, null, -1);
				// ShowWarning can return null; the field then stays null, and the next call tries
				// to show the warning again.
				if (LicenseErrors.spineDialog != null)
				{
					LicenseErrors.spineDialog.OnDestroyed += delegate (GUIBase gui)
					{
						LicenseErrors.spineDialog = null;
					};
					return;
				}
			}
			else
			{
				IDE.WindowManager.SetFocus(LicenseErrors.spineDialog, true);
			}
		}

		internal static void ShowSWFNotSupportedError()
		{
			if (LicenseErrors.swfDialog == null)
			{
				LicenseErrors.swfDialog = MessageDialog.ShowWarning("Dialog_Warning", "FreeVersion_SWFNotSupported", null, true, null, -1);
				if (LicenseErrors.swfDialog != null)
				{
					LicenseErrors.swfDialog.OnDestroyed += delegate (GUIBase gui)
					{
						LicenseErrors.swfDialog = null;
					};
					return;
				}
			}
			else
			{
				IDE.WindowManager.SetFocus(LicenseErrors.swfDialog, true);
			}
		}

		internal static void ShowImportNotSupportedError()
		{
			if (LicenseErrors.importDialog == null)
			{
				LicenseErrors.importDialog = MessageDialog.ShowWarning("Dialog_Warning", "FreeVersion_ImportNotSupported", null, true, null, -1);
				if (LicenseErrors.importDialog != null)
				{
					LicenseErrors.importDialog.OnDestroyed += delegate (GUIBase gui)
					{
						LicenseErrors.importDialog = null;
					};
					return;
				}
			}
			else
			{
				IDE.WindowManager.SetFocus(LicenseErrors.importDialog, true);
			}
		}

		internal static void ShowMarketplaceNotSupportedError()
		{
			if (LicenseErrors.marketplaceDialog == null)
			{
				LicenseErrors.marketplaceDialog = MessageDialog.ShowWarning("Dialog_Warning", "FreeVersion_MarketplaceNotSupported", null, true, null, -1);
				if (LicenseErrors.marketplaceDialog != null)
				{
					LicenseErrors.marketplaceDialog.OnDestroyed += delegate (GUIBase gui)
					{
						LicenseErrors.marketplaceDialog = null;
					};
					return;
				}
			}
			else
			{
				IDE.WindowManager.SetFocus(LicenseErrors.marketplaceDialog, true);
			}
		}
	}
}
