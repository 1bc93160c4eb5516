/*
 * Shows the prompts, dialogs and console messages for a runtime module that is missing or
 * unusable: the sign-in and licence prompts, the install confirmation, and the notices when an
 * install starts, succeeds or fails. Each method only presents UI and passes the user's choice
 * back through the callbacks the caller supplies, so every decision about targets stays with the
 * caller. The displayed module name is the localised platform, with " YYC" added when the platform
 * needs its own YYC module and the runtime is YYC.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.User;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Runtime
{
    sealed class MissingModuleLoaderUi
    {
        // The user doesn't have the right license.
        public void ShowNoLicenceMessage(Action onYes, Action onResult)
        {
            // onYes runs only for OK, while onResult runs after every result, OK included, so the
            // caller always gets a follow-up step; the string array fills the message placeholders
            // with the localised platform and the runtime.
            ConfirmDialog.ShowDialog("SubscribeDialog",
                          (result) =>
                          {
                              if (result == ConfirmDialog.eResult.OK)
                                  onYes();

                              if (result == ConfirmDialog.eResult.UserResult1)
                                  IDE.UserManager.u();

                              onResult();
                          },
                          "runtime_no_licence_for_module", "runtime_no_licence_for_module_title",
                          null, true, -1,
                          new string[] { TargetManager.LocalisedPlatform, TargetManager.Runtime });
        }

        // The user is not signed in.
        public void ShowSignInMessage(Action onYes, Action onNo)
        {
            ConfirmDialog sign_in_dialog = ConfirmDialog.ShowDialog("SignInDialog",
                          (result) =>
                          {
                              // Any result other than OK counts as a refusal and calls onNo.
                              if (result == ConfirmDialog.eResult.OK)
                                  onYes();
                              else
                                  onNo();
                          },
                          "runtime_sign_in", "runtime_sign_in_title",
                          null, true, -1, null);

            // The dialog can come back null, and then the sign-in message and legacy link are left
            // as they are.
            if (sign_in_dialog != null)
            {
                sign_in_dialog.MessageLabel2.LocalisationCaption = "UserLogin_MessageSSO";

                LinkLabel legacy_sign_in_label = sign_in_dialog.FindGadget<LinkLabel>("legacy_sign_in_label");
                // The legacy link does not close the dialog itself; it clicks the dialog's Cancel
                // button, so the dialog's own result callback above decides between onYes and
                // onNo.
                Action legacy_sign_in_callback = new Action(() => {
                    IDE.UserManager.F(true);
                    sign_in_dialog.Button_Cancel.ClickButton();
                });
                if(legacy_sign_in_label != null)
                    legacy_sign_in_label.OnClick = legacy_sign_in_callback;

                Grid legacy_section_grid = sign_in_dialog.FindGadget<Grid>("legacy_grid");
                legacy_section_grid.RequestDisabled = IDE.UserManager.b();
            }
        }

        public void OnInstallationStarted()
        {
            StudioConsole.WriteLine(eOutputStream.Output, Language.GetString("runtime_module_installation_started", DisplayedModuleName()));
        }

        public void OnInstalled()
        {
            StudioConsole.WriteLine(eOutputStream.Output, Language.GetString("runtime_module_installed_successfully", DisplayedModuleName()));
            // The installed event is raised after the success message is written, so its listeners
            // see the target as installed.
            TargetManager.OnTargetInstalled.Throw();
        }

        public void OnInstallationFailed()
        {
            // The name is captured now, so the deferred warning still shows the module that failed
            // even if the target changes before post-layout runs.
            string selectedModule = DisplayedModuleName();
            StudioConsole.WriteLine(eOutputStream.Output, Language.GetString("runtime_could_not_install_module", selectedModule));

            // Show the error message after everything else, because otherwise it might get closed automatically for some reason.
            WindowManager.OnPostLayout.DoOnce(() =>
                MessageDialog.ShowWarning("Dialog_Error",
                                                "runtime_could_not_install_module",
                                                new string[] { selectedModule }));
        }

        public void ShowConfirmModuleInstallDialogue(Action onYes, Action onNo)
        {
            ConfirmDialog.ShowDialog("YesNoDialog",
                          (result) =>
                          {
                              // Both OK and Yes count as acceptance.
                              if (result is ConfirmDialog.eResult.OK or ConfirmDialog.eResult.Yes)
                                  onYes();
                              else
                                  onNo();
                          },
                          "runtime_install_module_dialogue",
                          null, null, true, -1,
                          new string[] { DisplayedModuleName() });
        }

        /// <summary>
        /// For example, with localised platform "Windows", runtime "YYC" and a platform that needs
        /// a separate YYC module, the result is "Windows YYC"; with runtime "VM" it stays
        /// "Windows".
        /// </summary>
        private string DisplayedModuleName()
        {
            string displayedModuleName = TargetManager.LocalisedPlatform;
            if (MissingRuntimeModuleLoader.ModuleNameContainsYYC(TargetManager.Platform.ToLower(), TargetManager.Runtime))
                displayedModuleName += " YYC";
            return displayedModuleName;
        }
    }
}
