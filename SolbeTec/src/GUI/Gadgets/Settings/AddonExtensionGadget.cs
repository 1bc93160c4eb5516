/*
 * Shows one marketplace add-on as a settings row. It reads the add-on's icon, name, marketplace
 * id, web link and platform rules from the preference's attribute parameters, and keeps a
 * serialized string of installed extension ids and their function names as the setting value.
 * Import checks the user's licence modules, downloads the asset (buying it on a failed download)
 * and runs an import command while OnResourceAdded collects each extension added; OnImportComplete
 * then writes the string, notifies listeners and saves it. UpdateSetting parses that string back
 * into the two parallel lists, and VerifyExtension checks them against loaded resources to pick
 * the Installed or NotInstalled button state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.User;
using SolbeTec.User.Marketplace;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.addon_extension, null)]
    public class AddonExtensionGadget : ScrollPanel, ISettingsGadget
    {
        /// <summary>
        /// One list of function names per entry in mExtensionIds, matched by index, so both lists
        /// must be filled and cleared together.
        /// </summary>
        private List<List<string>> mFunctionsToCheck;
        private List<string> mExtensionIds;

        private string mIconPath;
        private string mAddonName;
        private string mMarketplaceId;
        private string mWeblink;
        private string mWeblinkCaption;
        /// <summary>
        /// Filled from the platform parameter: plain entries go here, entries prefixed with "!" go
        /// to mFailurePlatforms without the prefix.
        /// </summary>
        private List<String> mRequiredPlatforms = new List<String>();
        private List<String> mFailurePlatforms = new List<String>();
        private string mFailedPlatformMessage;

        private ProgressBar mProgressBar;
        private Button mImport;
        private Button mUpdate;
        private Button mTrash;
        private Label mStatus;
        private LinkLabel mLink;
        private ConfirmDialog mConfirmDialog;

        /// <summary>
        /// Command handle for the one-shot "import_complete" command, kept so OnImportComplete can
        /// remove it.
        /// </summary>
        private long mImportComplete;
        /// <summary>
        /// Serialized form "id;id;,name;name;#name;#": extension ids before the comma, then one
        /// '#'-terminated group of function names per extension.
        /// </summary>
        private string mSetting;
        private string mNamespace;
        /// <summary>
        /// Handle of the "addon_install" command, removed in Destroy.
        /// </summary>
        private long mInstallCommand;

        /// <summary>
        /// Returned by ref so subscribers change the stored struct rather than a copy; raised with
        /// "Installed" or "Uninstalled".
        /// </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged; public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

        public AddonExtensionGadget()
        {
        }

        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave; public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

        /// <summary>
        /// The options resource id is ignored; setup depends only on the preference.
        /// </summary>
        public void Initialise(Preference _pref, SolbeTec.Resources.GMOptionsBase _optionsResourceID) { Initialise(_pref); }

        public void Initialise(Preference _pref)
        {
            StyleName = "default_scrollpanel";
            Height = new GUIAlignmentInput(100, eGUIAlignmentMode.Pixel, true);
            Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage);
            ScrollPanelFlags = eScrollPanelFlags.ResizeWidth | eScrollPanelFlags.AdjustToScrollBars;

            string platforms = "";
            string failMessage = "";

            // With fewer than three parameters, every add-on field stays null and no platform
            // rules are set. Later parameters are optional, each read only when the array reaches
            // that length.
            if (((object[])_pref.Attributes.parameters).Length >= 3)
            {
                object[] objects = _pref.Attributes.parameters;
                mIconPath = objects[0] as string;
                mAddonName = objects[1] as string;
                mMarketplaceId = objects[2] as string;

                if (objects.Length >= 4)
                {
                    mWeblink = objects[3] as string;
                }

                if (objects.Length >= 5)
                {
                    mWeblinkCaption = objects[4] as string;
                }

                if (objects.Length >= 6)
                {
                    platforms = objects[5] as string;
                }

                if (objects.Length >= 7)
                {
                    failMessage = objects[6] as string;
                }
            }

            // Example: "windows,!mac" gives required [windows] and failure [mac]. Entries are not
            // trimmed, so a space after a comma stays part of the name.
            if (!string.IsNullOrWhiteSpace(platforms))
            {
                foreach (string platform in platforms.Split(','))
                {
                    if (!platform.StartsWith("!"))
                    {
                        mRequiredPlatforms.Add(platform);
                    }
                    else
                    {
                        mFailurePlatforms.Add(platform.Substring(1));
                    }
                }

                mFailedPlatformMessage = failMessage;
                // The fallback is a localisation key, used whenever platform rules exist but no
                // message was supplied.
                if (string.IsNullOrWhiteSpace(mFailedPlatformMessage))
                {
                    mFailedPlatformMessage = "Addon_DefaultFailedPlatformCheckMessage";
                }
            }

            // Registered to run on every layout creation, so gadget references and button handlers
            // are re-bound to whatever the new layout contains.
            OnLayoutCreated.DoEveryTime(ThisLayoutCreated);
            mSetting = _pref.value as string;
            // A non-string or missing preference value becomes empty, which UpdateSetting treats
            // as not installed.
            if (mSetting == null)
            {
                mSetting = string.Empty;
            }
            mNamespace = _pref.name;

            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("gameoptions_addon_gadget"));
            LayoutCreated();

            // The command is built from the delegate's method and target, so running
            // "addon_install" calls OnInstallCommand on this instance.
            Action<string> callback = OnInstallCommand;
            Function func = new Function("addon_install", "install_addon_extension", "install addon", "function", null);
            func.method = new MethodContainer(callback.Method);
            mInstallCommand = Command.add(func, callback.Target);
        }

        private void OnInstallCommand(String _packageId)
        {
            // Every add-on gadget receives the command, and only the one whose marketplace id
            // matches acts on it.
            if (_packageId == mMarketplaceId)
            {
                WindowManager.OnPostLayout += () =>
                {
                    // The handler removes itself, so it runs once after the next layout pass. It
                    // resets the row to its download state, then clicks Import as if the user had.
                    WindowManager.OnPostLayout.RemoveThis();
                    NotInstalled();
                    mImport.ClickButton();
                };
            }
        }

        private void ThisLayoutCreated()
        {
            // Each gadget is looked up by name in the layout and null-checked, so a layout without
            // one of them still loads.
            mProgressBar = FindGadget<ProgressBar>("progress_bar");
            if (mProgressBar != null)
            {
                mProgressBar.RequestDisabled = true;
            }

            mImport = FindGadget<Button>("button_import");
            mUpdate = FindGadget<Button>("button_update");
            mTrash = FindGadget<Button>("button_trashbin");
            mStatus = FindGadget<Label>("label_available");
            mLink = FindGadget<LinkLabel>("link_label");

            Image img = FindGadget<Image>("addon_image");
            if (img != null)
            {
                img.ImagePath = mIconPath;
            }

            Label label = FindGadget<Label>("label_name");
            if (label != null)
            {
                label.LocalisationCaption = mAddonName;
            }

            if (mUpdate != null)
            {
                mUpdate.RequestDisabled = true;
            }

            if (mImport != null)
            {
                mImport.OnButtonClick += OnImport;
            }

            if (mTrash != null)
            {
                mTrash.OnButtonClick += OnDelete;
            }

            if (mLink != null)
            {
                if (!string.IsNullOrEmpty(mWeblink))
                {
                    mLink.Url = mWeblink;
                }
                if (!string.IsNullOrEmpty(mWeblinkCaption))
                {
                    mLink.LocalisationCaption = mWeblinkCaption;
                }
                mLink.OpenInExternalBrowser = true;
            }
            
            // The lists are recreated before UpdateSetting refills them from mSetting, so results
            // from an earlier layout do not carry over.
            mFunctionsToCheck = new List<List<string>>();
            mExtensionIds = new List<string>();
            UpdateSetting();
            VerifyExtension();
        }

        public override void Destroy()
        {
            // Removes the command registered in Initialise so the destroyed gadget is no longer
            // called.
            Command.remove(mInstallCommand);
            base.Destroy();
        }

        public void OnDefaultPlatformCheckFailed()
        {
            WindowManager.OnPostLayout += () =>
            {
                WindowManager.OnPostLayout.RemoveThis();

                // Prevents stacking: a second failure while the dialog is open shows nothing, and
                // the field is cleared when the dialog is destroyed so a later failure can show it
                // again.
                if (mConfirmDialog == null)
                {
                    mConfirmDialog = ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult _res) =>
                    {
                        if (_res == ConfirmDialog.eResult.Yes)
                        {
                            // Answering Yes opens the user's account through a command.
                            Command.execute("user_myaccount");
                        }
                    }, mFailedPlatformMessage, "Addon_FailedPlatformCheckTitle");
                
                    mConfirmDialog.OnDestroyed += _ =>
                    {
                        mConfirmDialog = null;
                    };
                }
            };
        }

        private void OnImport()
        {
            List<String> userModules = IDE.UserManager.GetUser().License.Modules;

            // Any required platform among the user's modules passes, and any failure platform
            // among them forces a fail. Example: modules [windows, mac], required [windows] and
            // failure [mac] give false. With an empty required list the flag stays false, so the
            // import always goes to the failure dialog.
            bool targetPlatformsVaild = false;
            foreach (String platform in mRequiredPlatforms)
            {
                if (userModules.Contains(platform))
                {
                    targetPlatformsVaild = true;
                }
            }
            foreach (String platform in mFailurePlatforms)
            {
                if (userModules.Contains(platform))
                {
                    targetPlatformsVaild = false;
                }
            }

            if (!targetPlatformsVaild)
            {
                OnDefaultPlatformCheckFailed();
                return;
            }

            // Deactivated stops repeat clicks while the download runs; NotInstalled re-enables it.
            mImport.Deactivated = true;
            bool hasAttemptedToBuy = false;

            MarketplaceDownload.DownloadResult callback = (MarketplaceDownload.eResult _res, string _path) =>
            {
                if (_res == MarketplaceDownload.eResult.Failed)
                {
                    // Buying is tried once per OnImport call. A null result counts as a failure
                    // unless the error text says the asset is already owned; in every other case
                    // Import is clicked again, which starts a new OnImport with a fresh flag.
                    if (!hasAttemptedToBuy)
                    {
                        hasAttemptedToBuy = true;

                        MarketplacePurchase.PurchaseAsset(mMarketplaceId, (MarketplacePurchaseResponse _result, string _errorMsg) =>
                        {
                            if (_result == null && !_errorMsg.Contains("You already own this asset"))
                            {
                                MessageDialog.ShowWarning("addon_error", "addon_could_not_download");
                                NotInstalled();
                                return;
                            }

                            // Only reattempt download if the purchase was successfull
                            mImport.ClickButton();
                        });

                        return;
                    }

                    // Second failure on the same call: give up and restore the download state.
                    MessageDialog.ShowWarning("addon_error", "addon_not_found");
                    NotInstalled();
                    return;
                }

                string fileExt = RalvoVel.GetExtension(_path);

                // The subscription and the reset of both lists must come before the import command
                // runs, so every extension it adds is recorded from an empty start.
                // OnImportComplete unsubscribes.
                ResourceManager.OnAdd += OnResourceAdded;
                mExtensionIds.Clear();
                foreach (List<string> funcs in mFunctionsToCheck)
                {
                    funcs.Clear();
                }
                mFunctionsToCheck.Clear();
                mImportComplete = Command.add(new CommandCall_NoReturn(OnImportComplete), "import_complete", "Import Completed", "On Import Complete");

                // Compared case-insensitively: ".yymp" files go through the marketplace package
                // import, and any other file goes through the extension import.
                if (fileExt.Equals(".yymp", StringComparison.OrdinalIgnoreCase))
                {
                    Command.execute("import_marketplace_package", mMarketplaceId, _path, mMarketplaceId, true);
                }
                else
                {
                    Command.execute("import_gmez_extension", _path, true);
                }
            };

            bool started = MarketplaceDownload.DownloadAsset(mMarketplaceId, "", callback, (float _progress) =>
            {
                // Reported progress is floored at 0.05 so the bar stays visible; a report of 0.01
                // shows as 0.05.
                mProgressBar.ProgressValue = Math.Max(_progress, 0.05f);
            });

            // The bar is shown only when the download actually started.
            mProgressBar.RequestDisabled = !started;
            mProgressBar.ProgressValue = 0.05f; // Give it some initial progress so the bar can be seen
        }

        public object GetSettings()
        {
            return mSetting;
        }

        public void UpdateValue(Preference _pref)
        {
            // Both lists are cleared first because UpdateSetting appends to them rather than
            // replacing them.
            mSetting = _pref.value as string ?? string.Empty;
            mExtensionIds.Clear();
            mFunctionsToCheck.Clear();
            UpdateSetting();
            VerifyExtension();
        }

        private void VerifyExtension()
        {
            bool isInstalled = true;
            int i = 0;

            // Index i pairs each id with its function list. Ids must parse as Guids, or the Guid
            // constructor throws.
            foreach (string guid in mExtensionIds)
            {
                GMExtension_Model extModel = ResourceManager.RetrieveResource(new Guid(guid)) as GMExtension_Model;
                if (extModel != null)
                {
                    // Ids with no matching function list stop the loop and keep the result reached
                    // so far.
                    if (i < mFunctionsToCheck.Count)
                    {
                        foreach (string funcName in mFunctionsToCheck[i])
                        {
                            bool func = false;
                            foreach (GMExtensionFile_Model file in extModel.files)
                            {
                                foreach (GMExtensionFunction_Model func2 in file.functions)
                                {
                                    if (func2.name == funcName)
                                    {
                                        func = true;
                                        break;
                                    }
                                }
                                if (func)
                                {
                                    break;
                                }
                            }

                            if (!func)
                            {
                                MessageDialog.ShowWarning("addon_error", "addon_verify_failed");
                                isInstalled = false;
                                // This break leaves only the current extension's name loop; later
                                // extensions are still checked and may show further warnings.
                                break;
                            }
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // A missing or non-extension resource marks the add-on not installed, with no
                    // warning.
                    isInstalled = false;
                    break;
                }
                i++;
            }

            // Nothing recorded means not installed, even though the loop never ran.
            if (mExtensionIds.Count == 0)
            {
                isInstalled = false;
            }

            // The button state is applied once after the next layout pass; the handler removes
            // itself.
            WindowManager.OnPostLayout += () =>
            {
                WindowManager.OnPostLayout.RemoveThis();
                if (!isInstalled)
                {
                    NotInstalled();
                }
                else
                {
                    Installed();
                }
            };
        }

        /// <summary>
        /// Download state: Trash disabled, Import relabelled and clickable, status shows available,
        /// progress bar hidden.
        /// </summary>
        private void NotInstalled()
        {
            if (mTrash != null)
            {
                mTrash.RequestDisabled = true;
            }
            if (mImport != null)
            {
                mImport.LocalisedLabel = "Marketplace_MyLibrary_Download";
                mImport.ToolTipLocalisationCaption = "Marketplace_MyLibrary_Download";
                mImport.Deactivated = false;
            }
            if (mStatus != null)
            {
                mStatus.LocalisationCaption = "addon_available";
            }
            if (mProgressBar != null)
            {
                mProgressBar.RequestDisabled = true;
            }
        }

        /// <summary>
        /// Installed state: Import relabelled and deactivated, Trash enabled, progress bar hidden.
        /// </summary>
        private void Installed()
        {
            if (mImport != null)
            {
                mImport.LocalisedLabel = "Marketplace_MyLibrary_Installed";
                mImport.ToolTipLocalisationCaption = "Marketplace_MyLibrary_Installed";
                mImport.Deactivated = true;
            }
            if (mStatus != null)
            {
                mStatus.LocalisationCaption = "Marketplace_MyLibrary_Installed";
            }
            if (mTrash != null)
            {
                mTrash.RequestDisabled = false;
            }
            if (mProgressBar != null)
            {
                mProgressBar.RequestDisabled = true;
            }
        }

        /// <summary>
        /// Only extension controllers are recorded. The id and the full list of function names
        /// across all files are appended together, keeping the two lists index-aligned.
        /// </summary>
        private void OnResourceAdded(ControllerBase _controller)
        {
            GMExtension_Controller extCtrl = _controller as GMExtension_Controller;
            if (extCtrl != null)
            {
                mExtensionIds.Add(extCtrl.id.ToString());
                List<string> funcs = new List<string>();
                foreach (GMExtensionFile_Controller file in extCtrl.files)
                {
                    foreach (GMExtensionFunction_Controller fc in file.functions)
                    {
                        funcs.Add(fc.name);
                    }
                }

                mFunctionsToCheck.Add(funcs);
            }
        }

        /// <summary>
        /// Runs once per import: the command and the resource subscription are both removed.
        /// Example: ids G1 and G2 with functions [f1, f2] and [f3] produce "G1;G2;,f1;f2;#f3;#".
        /// </summary>
        private void OnImportComplete()
        {
            Command.remove(mImportComplete);
            ResourceManager.OnAdd -= OnResourceAdded;
            mSetting = "";
            foreach (string id in mExtensionIds)
            {
                mSetting += id + ";";
            }
            mSetting += ",";
            foreach (List<string> funcs in mFunctionsToCheck)
            {
                foreach (string funcName in funcs)
                {
                    mSetting += funcName + ";";
                }
                mSetting += "#";
            }
            OnValueChanged.Throw("Installed");
            // The UI update and save wait until after the next input pass; the handler removes
            // itself.
            WindowManager.OnPostInput += () =>
            {
                WindowManager.OnPostInput.RemoveThis();
                Installed();
                ApplySetting();
            };
        }

        private void OnDelete()
        {
            // Only ids that still resolve to extension resources are deleted; the others are
            // dropped when the lists are cleared.
            foreach (string guid in mExtensionIds)
            {
                GMExtension_Model extModel = ResourceManager.RetrieveResource(new Guid(guid)) as GMExtension_Model;
                if (extModel != null)
                {
                    ResourceManager.DeleteResource(extModel.id, true, true, false);
                }
            }
            mExtensionIds.Clear();
            foreach (List<string> funcs in mFunctionsToCheck)
            {
                funcs.Clear();
            }
            mFunctionsToCheck.Clear();
            // An empty setting parses as not installed on the next UpdateSetting.
            mSetting = "";
            OnValueChanged.Throw("Uninstalled");
            NotInstalled();
            ApplySetting();
        }

        private void ApplySetting()
        {
            // mNamespace is the preference name taken in Initialise, so the string is saved under
            // that preference.
            Command.execute("save_option_setting", mNamespace, mSetting);
        }

        private void UpdateSetting()
        {
            List<String[]> funcs = new List<string[]>();

            string[] extParse;
            // Needs exactly two non-empty parts. "" (after delete) and "," (an import that added
            // nothing) give zero parts, and "G1;," gives one part; each of these resets the row to
            // NotInstalled and leaves both lists empty.
            string[] setting = mSetting.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (setting.Length != 2)
            {
                NotInstalled();
                return;
            }

            extParse = setting[0].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty groups are removed, so "#" alone yields no function lists.
            string[] funcParse = setting[1].Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < funcParse.Length; i++)
            {
                funcs.Add(funcParse[i].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }

            foreach (string ext in extParse)
            {
                mExtensionIds.Add(ext);
            }

            foreach (string[] func in funcs)
            {
                mFunctionsToCheck.Add(func.ToList());
            }
        }
    }
}
