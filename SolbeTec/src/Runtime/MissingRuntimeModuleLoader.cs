/*
 * Makes sure the selected target's runtime module is both licensed and installed, and otherwise
 * prompts the user and falls back to another target. Initialize must run first, because it
 * subscribes to target changes and to a user-manager event and builds the fallback list that
 * ResetTargetManager walks. After a target change, CheckModuleForTargetPlatform either accepts the
 * target, shows the sign-in or licence prompt, or offers to install the module. Installing blocks
 * input while it awaits the active runtime's Install, and a successful install may be added to the
 * saved module selection. Failed or declined paths end in ResetTargetManager.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.User;
using SolbeTec.Core;
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;

namespace SolbeTec.Runtime
{
    public static class MissingRuntimeModuleLoader
    {
        private static readonly MissingModuleLoaderUi ui = new MissingModuleLoaderUi();

        /// <summary>
        /// Recomputed from TargetManager on every read, so it follows any SetTarget call.
        /// </summary>
        public static string SelectedModule => GetModuleName(TargetManager.Platform, TargetManager.Runtime);

        public static void Initialize()
        {
            // The check is skipped when there is no user or no licence; the null-conditional
            // covers a null user.
            TargetManager.OnTargetChanged.DoEveryTime(() =>
            {
                if (IDE.UserManager.A()?.License != null)
                    CheckModuleForTargetPlatform();
            });

            // Tried in order until one returns true: the same platform and device with VM, then
            // with YYC, and then the default target.
            resetTargetStrategies = new List<Func<bool>>
            {
                () => TrySetAnotherRuntime("VM"),
                () => TrySetAnotherRuntime("YYC"),
                SetDefaultTarget,
                () => TrySetTarget(TargetManager.TestPlatform_Actual, "VM", ""),
                () => TrySetTarget(TargetManager.TestPlatform_Actual, "YYC", "")
            };

            // When this event fires while a user exists but is logged out and a platform is set,
            // the target falls back.
            IDE.UserManager.bnd.DoEveryTime(() =>
            {
                if (IDE.UserManager.A() != null && IDE.UserManager.A().IsLoggedIn == false && TargetManager.Platform != null)
                    ResetTargetManager();
            });
        }

        public static bool CheckModuleForTargetPlatform()
        {
            // The "test" module is exempt from the licence check, and both prompt paths return
            // false.
            if (IsAllowedByLicence(SelectedModule) == false && SelectedModule != "test")
            {
                if (IDE.UserManager.A().IsLoggedIn == false)
                {
                    // The target is reset before the sign-in prompt opens, and it is reset again
                    // if the user declines.
                    ResetTargetManager();
                    Action signInAction = () => { IDE.UserManager.F(false); };
                    ui.ShowSignInMessage(signInAction, ResetTargetManager);
                }
                else
                {
                    Action subscribeAction = () => IDE.OpenBrowser("https://dashboard.example/account/dashboard", true);
                    ui.ShowNoLicenceMessage(subscribeAction, ResetTargetManager);
                }

                return false;
            }

            if (RuntimeEntry.IsModuleInstalledForActiveRuntime(SelectedModule))
                return true;

            // A licensed module that is not installed triggers an install offer; false is returned
            // because any install happens later.
            Log.WriteLine(eLog.Default, "validate failed for {0} it is in _runtime not in json", SelectedModule);
            InstallNecessaryModule();

            return false;
        }
        private static void InstallNecessaryModule()
        {
            ui.ShowConfirmModuleInstallDialogue(InstallModule, ResetTargetManager);
        }
        /// <summary>
        /// async void, so the caller continues at the first await while input stays blocked until
        /// Install completes.
        /// </summary>
        private static async void InstallModule()
        {
            ui.OnInstallationStarted();

            var runtime = RuntimeEntry.Active;

            IDE.BlockInput();

            var installStatus = await runtime.Install(runtime.InstallFolder, new List<string> { SelectedModule }, overwrite: true, purge: false);

            IDE.UnblockInput();

            if (installStatus == RuntimeEntry.RuntimeInstallStatus.Success)
            {
                ui.OnInstalled();
                AddToSavedSelection(SelectedModule);
            }
            else
            {
                ui.OnInstallationFailed();
                ResetTargetManager();
            }
        }
        /// <summary>
        /// Allowed only when a licence exists and the collection returned by K() contains the exact
        /// module name.
        /// </summary>
        private static bool IsAllowedByLicence(string module) { return IDE.UserManager.A().License != null && IDE.UserManager.A().License.K().Contains(module); }

        private static IEnumerable<Func<bool>> resetTargetStrategies;
        private static void ResetTargetManager()
        {
            foreach (var strategy in resetTargetStrategies)
            {
                if (strategy()) return;
            }
        }
        private static bool TrySetAnotherRuntime(string newRuntime) { return TrySetTarget(TargetManager.Platform, newRuntime, TargetManager.Device); }
        private static bool SetDefaultTarget() { TargetManager.SetTarget(null, "", ""); return true; }
        /// <summary>
        /// Switches the target only when the resulting module is licensed and installed; otherwise
        /// the target is left untouched and false lets the next strategy run.
        /// </summary>
        private static bool TrySetTarget(string platform, string runtime, string device)
        {
            if (CanBeInstalled(GetModuleName(platform, runtime)))
            {
                TargetManager.SetTarget(platform, runtime, device);
                return true;
            }

            return false;
        }
        private static bool CanBeInstalled(string moduleName) { return IsAllowedByLicence(moduleName) && RuntimeEntry.IsModuleInstalledForActiveRuntime(moduleName); }

        /// <summary>
        /// For example, "Windows" with runtime "YYC" on a platform that needs a separate YYC module
        /// gives "windowsYYC", with a lowercase platform and an uppercase suffix; otherwise the
        /// result is just "windows".
        /// </summary>
        private static string GetModuleName(string platform, string targetRuntime)
        {
            platform = platform.ToLower();

            if (ModuleNameContainsYYC(platform, targetRuntime))
                platform += "YYC";

            return platform;
        }

        public static bool ModuleNameContainsYYC(string platformLowercase, string targetRuntime)
        {
            return (RuntimeEntry.Active.RequiresSeparateYYCModuleFor(platformLowercase) && (targetRuntime == "YYC"));
        }

        private static void AddToSavedSelection(string module)
        {
            // The saved selection is updated only when the Remember Modules preference is OK; the
            // module is merged into the stored string and the preferences are saved.
            if (PreferencesManager.Get<ConfirmDialog.eStandardAcceptancePreference>("machine.Runtime Feeds.Remember Modules", false) == ConfirmDialog.eStandardAcceptancePreference.OK)
            {
                string oldSelection = PreferencesManager.Get<string>("machine.Runtime Feeds.Saved Modules Selection", false);
                string newSelection = ModulesSelectionConverter.Add(oldSelection, module);
                PreferencesManager.Set<string>("machine.Runtime Feeds.Saved Modules Selection", newSelection);
                PreferencesManager.Save(true);
            }
        }
    }
}
