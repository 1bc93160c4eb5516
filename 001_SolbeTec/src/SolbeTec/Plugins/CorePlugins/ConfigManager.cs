/*
 * Drives the dialogs for adding, renaming, deleting and merging build configurations, and hands
 * each confirmed change to ConfigTree. Delete and absorb save the project once before the change
 * and again after it. At most one add window and one rename window per config name exist at a
 * time; a repeat request refocuses the open window. A new delete request instead replaces any
 * pending confirmation. Each tracking field is cleared when its window or dialog closes, and
 * Shutdown closes whatever is still open. Rejections from ConfigTree become localised error
 * windows through ShowErrorDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.CoreUtils;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Utils;
using SolbeTec.MVC;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Preferences;
using SolbeTec;

namespace SolbeTec.Plugins.CorePlugins
{
    internal class ConfigManager
    {
        /// <summary>
        /// Supplies the WindowManager used to build layouts, add windows and move focus.
        /// </summary>
        private ModulePackage m_ide;
        /// <summary>
        /// The single open add-config window, or null; reset by its OnCloseComplete handler so a
        /// later call can build a new one.
        /// </summary>
        private Window m_addNewConfigWindow;
        /// <summary>
        /// Open rename popups keyed by the config being renamed; each entry is removed by that
        /// window's OnPreviewClose handler.
        /// </summary>
        private Dictionary<string, Window> m_renameWindows;
        /// <summary>
        /// The pending delete confirmation, or null once it has been answered or replaced.
        /// </summary>
        private ConfirmDialog m_confirmDeleteDialog;

        #region Public

        internal ConfigManager(ModulePackage _ide)
        {
            m_ide = _ide;
            m_renameWindows = new Dictionary<string, Window>();
        }

        /// <summary>
        /// Closing a rename window fires its OnPreviewClose, which removes the entry from
        /// m_renameWindows, so the loop walks a ToList copy to avoid changing the dictionary while
        /// enumerating it. The CLEANUP reason means no pending rename is applied.
        /// </summary>
        internal void Shutdown()
        {
            // close the rename windows cleanly
            foreach (KeyValuePair<string, Window> pair in m_renameWindows.ToList())
            {
                if (pair.Value != null)
                    pair.Value.Close(eWindowCloseReason.CLEANUP);
            }
            if (m_confirmDeleteDialog != null)
                m_confirmDeleteDialog.Close();
            if (m_addNewConfigWindow != null)
                m_addNewConfigWindow.Close(eWindowCloseReason.CLEANUP);
        }

        /// <summary>
        /// Starts the process of removing a config
        /// </summary>
        /// <param name="_configName"></param>
        internal void LaunchDeleteConfirm(string _configName)
        {
            // can't delete the main config
            if (_configName.Equals("default"))
            {
                // The comparison is case-sensitive, so only the exact name "default" is refused
                // here; a null name throws at the Equals call.
                ShowErrorDialog("Configurations_DeleteError", _configName);
                return;
            }

            // Closes any earlier confirmation so that only one delete dialog is shown at a time.
            if (m_confirmDeleteDialog != null)
            {
                m_confirmDeleteDialog.Close();
                m_confirmDeleteDialog = null;
            }

            // check for dependants
            List<string> dependants = ConfigTree.GetDependantConfigs(_configName);

            ConfirmDialog deleteDialog = null;
            if (dependants.Count > 0)
            {
                // Joins the dependants for the message, e.g. ["release", "profile"] becomes
                // "release, profile", passed as the second localisation argument.
                string others = dependants[0];
                for (int i = 1; i < dependants.Count; i++)
                    others += ", " + dependants[i];

                // The lambda captures _configName so the shared result handler knows which config
                // the answer applies to.
                deleteDialog = ConfirmDialog.ShowDialog("YesNoDialog", res => OnDeleteConfirmDialogResult(res, _configName), "Configurations_Delete_OtherConfigs", "Dialog_Warning", null);

                // If ShowDialog returns null, no arguments are set and m_confirmDeleteDialog ends
                // up null.
                if (deleteDialog != null)
                    deleteDialog.MessageLabel.LocalisationArguments = new string[] { _configName, others };
            }
            else
            {
                deleteDialog = ConfirmDialog.ShowDialog("YesNoDialog", res => OnDeleteConfirmDialogResult(res, _configName), "Configurations_Delete", "Dialog_Warning", null);

                if (deleteDialog != null)
                    deleteDialog.MessageLabel.LocalisationArguments = new string[] { _configName };
            }

            // Kept so a later delete request or Shutdown can close it.
            m_confirmDeleteDialog = deleteDialog;
        }

        /// <summary>
        /// dialog result method for deletion confirmation
        /// </summary>
        /// <param name="_result"></param>
        /// <param name="_configName"></param>
        private void OnDeleteConfirmDialogResult(ConfirmDialog.eResult _result, string _configName)
        {
            switch (_result)
            {
                case ConfirmDialog.eResult.YES:
                    // The project is saved first, and the config is deleted only if that save
                    // reports success; a failed save leaves the tree unchanged.
                    SolbeTec.IDE.SaveProjectIncremental(_success =>
                        {
                            if (_success)
                            {
                                ConfigTree.DeleteConfig(_configName);
                                // The second save is deferred to the next pre-process tick by a
                                // handler that removes itself with RemoveThis, so it runs once,
                                // after the deletion.
                                WindowManager.OnPreProcess += (TimeSpan _dt) =>
                                    {
                                        WindowManager.OnPreProcess.RemoveThis();
                                        SolbeTec.IDE.SaveProjectIncremental();
                                    };
                            }
                        });
                    break;
                case ConfirmDialog.eResult.NO:
                case ConfirmDialog.eResult.CANCEL:
                default:
                    break;
            }

            // Cleared for every answer, even while the YES path's asynchronous save is still
            // running.
            m_confirmDeleteDialog = null;
        }

        /// <summary>
        /// when the dialog is initialised we just need to give it the parentConfig name.
        /// we attach it to the parent config to ensure that different branches behave appropriately
        /// </summary>
        /// <param name="_parentConfig"></param>
        /// <param name="_onsuccess"></param>
        internal void AddConfigDialog(string _parentConfig, Action<string> _onsuccess = null)
        {
            // A second request while the window is open only brings it to the front; _parentConfig
            // and _onsuccess from this call are ignored.
            if (m_addNewConfigWindow != null)
            {
                m_ide.WindowManager.SetFocus(m_addNewConfigWindow, true);
                return;
            }

            // create the layout and set up the callbacks to handle validating the config name
            List<IGadget> windows = m_ide.WindowManager.CreateLayout("AddNewConfig");
            // Takes the first gadget of the layout; if it is not a Window, the field stays null
            // and nothing is shown.
            m_addNewConfigWindow = windows[0] as Window;
            if (m_addNewConfigWindow != null)
            {
                m_ide.WindowManager.AddWindow(m_addNewConfigWindow);
                GUIBase TextEntry = m_addNewConfigWindow.FindGadget("config_entry");
                m_ide.WindowManager.SetFocus(TextEntry, true);

                m_addNewConfigWindow.OnCloseComplete += () =>
                {
                    m_addNewConfigWindow = null;
                };

                (m_addNewConfigWindow.FindGadget("parent_config") as Label).Caption = "'" + _parentConfig + "'";

                (m_addNewConfigWindow.FindGadget("ok") as Button).OnButtonClick += () =>
                {
                    // validate the entry in the text box
                    string newConfig = (m_addNewConfigWindow.FindGadget("config_entry") as TextBox).Text;
                    // AddConfig both validates the name and adds it to the tree, returning the
                    // outcome code switched on below.
                    eConfigTreeResult result = ConfigTree.AddConfig(newConfig, _parentConfig);

                    // Results not listed here, such as ERROR_NO_UPDATE, produce no message and no
                    // callback.
                    switch (result)
                    {
                        case eConfigTreeResult.ERROR_NAME_EMPTY:
                            ShowErrorDialog("Configurations_NameEmptyError");
                            break;
                        case eConfigTreeResult.ERROR_DUPLICATE_ENTRY:
                            ShowErrorDialog("Configurations_DuplicateEntryError");
                            break;
                        case eConfigTreeResult.ERROR_RESERVED_NAME:
                        case eConfigTreeResult.ERROR_INVALID_CHARS:
                            ShowErrorDialog("Configurations_InvalidNameError", newConfig);
                            break;
                        case eConfigTreeResult.ERROR_INVALID_LICENSE:
                            ShowErrorDialog("Configurations_InvalidLicenseError");
                            break;
                        case eConfigTreeResult.SUCCESS:
                            if (_onsuccess != null)
                                _onsuccess(newConfig);
                            break;
                    }
                    // The window closes after every click, whatever the result, so after an error
                    // the user has to open it again.
                    m_addNewConfigWindow.Close(eWindowCloseReason.USER);
                };
            }
        }

        /// <summary>
        /// rename a config from within the Config Overview
        /// </summary>
        /// <param name="_configLabel"></param>
        internal void RenameConfig(Label _configLabel)
        {
            // A null label is ignored.
            if (_configLabel != null)
            {
                string configName = _configLabel.Caption;
                // Puts the label into in-place edit mode, after which EditBox exposes the text box
                // being typed into.
                _configLabel.EditLabelInPlace(true);
                TextBox textEdit = _configLabel.EditBox as TextBox;
                if (textEdit != null)
                {
                    // The caption from before editing, restored whenever ConfigTree rejects the
                    // new name.
                    string oldLabel = _configLabel.Caption;

                    textEdit.OnInputComplete += _output =>
                        {
                            // Unchanged text never reaches ConfigTree.
                            if (_output != configName)
                            {
                                eConfigTreeResult result = ConfigTree.RenameConfig(configName, _output);
                                switch (result)
                                {
                                    case eConfigTreeResult.SUCCESS:
                                    // On these results the edited caption stays. Results not
                                    // listed here, such as ERROR_INVALID_LICENSE, also leave it,
                                    // with no message.
                                    case eConfigTreeResult.ERROR_NO_UPDATE:
                                        break;
                                    case eConfigTreeResult.ERROR_NAME_EMPTY:
                                        ShowErrorDialog("Configurations_NameEmptyError");
                                        _configLabel.Caption = oldLabel;
                                        break;
                                    case eConfigTreeResult.ERROR_DUPLICATE_ENTRY:
                                        ShowErrorDialog("Configurations_DuplicateEntryError");
                                        _configLabel.Caption = oldLabel;
                                        break;
                                    case eConfigTreeResult.ERROR_RESERVED_NAME:
                                    case eConfigTreeResult.ERROR_INVALID_CHARS:
                                        ShowErrorDialog("Configurations_InvalidNameError", _output);
                                        _configLabel.Caption = oldLabel;
                                        break;
                                }
                            }
                        };
                }
            }
        }

        /// <summary>
        /// opens up a popup in which we can specify the new config name.
        /// </summary>
        /// <param name="_configName"></param>
        internal void RenameConfigDialog(string _configName)
        {
            if (_configName.Equals("default"))
            {
                ShowErrorDialog("Configurations_RenameError", "default");
                return;
            }

            Window renameWindow;
            // Only one popup per config name is allowed; a repeat request refocuses the existing
            // one.
            if (m_renameWindows.TryGetValue(_configName, out renameWindow))
            {
                m_ide.WindowManager.SetFocus(renameWindow, true);
                return;
            }

            List<IGadget> windows = m_ide.WindowManager.CreateLayout("RenameConfig");
            renameWindow = windows[0] as Window;
            if (renameWindow != null)
            {
                m_ide.WindowManager.AddWindow(renameWindow);
                // Registered under the original name, which is also the key the close handler
                // removes.
                m_renameWindows.Add(_configName, renameWindow);

                TextBox newConfigName = (renameWindow.FindGadget("config_entry") as TextBox);
                newConfigName.Text = _configName;

                (renameWindow.FindGadget("ok_button") as Button).OnMouseDown += delegate(float mx, float my, Core.Utils.eMouseButtons b)
                {
                    renameWindow.Close(eWindowCloseReason.USER);
                };

                // Runs for every close reason and always removes the tracking entry. Only a USER
                // close applies the rename, and its result code is not checked, so an invalid name
                // shows no error here. Returning true lets the close go ahead.
                renameWindow.OnPreviewClose += delegate(eWindowCloseReason _reason)
                {
                    if (_reason == eWindowCloseReason.USER)
                    {
                        ConfigTree.RenameConfig(_configName, newConfigName.Text);
                    }
                    m_renameWindows.Remove(_configName);
                    return true;
                };
            }
        }

        /// <summary>
        /// absorb the parent config, merging our own config with the parent
        /// </summary>
        /// <param name="_configName"></param>
        internal void AbsorbParentConfig(string _configName)
        {
            // The stack has the given config on top and default at the bottom. For default →
            // release → release_fast it holds 3 entries, so release_fast is merged with release.
            Stack<string> configs = ConfigTree.GetConfigStack(_configName);
            // three configs the bottom is default which cannot be absorbed, the 2nd cannot absorb because default
            // is immovable
            if (configs.Count >= 3)
            {
                string ourConfig = configs.Pop();
                string parentConfig = configs.Pop();

                // Same save, change, save order as deletion, except that here the second save runs
                // straight away and only if the merge succeeded.
                SolbeTec.IDE.SaveProjectIncremental(_success =>
                {
                    if (_success)
                    {
                        eConfigTreeResult result = ConfigTree.MergeConfigs(ourConfig, parentConfig);
                        if (result == eConfigTreeResult.SUCCESS)
                        {
                            SolbeTec.IDE.SaveProjectIncremental();
                        }
                    }
                });
            }
        }

        #endregion

        /// <summary>
        /// Each call opens a new, untracked error window. _arguments fill the placeholders of the
        /// localised caption. If the layout's first gadget is not a Window, the FindGadget calls
        /// throw.
        /// </summary>
        private void ShowErrorDialog(string _localiseCaption, params string[] _arguments)
        {
            Window window = m_ide.WindowManager.CreateLayout("ConfigManager_ErrorBox")[0] as Window;
            Label container = window.FindGadget("message") as Label;
            Button closebutton = window.FindGadget("ok_button") as Button;

            if (container != null)
            {
                container.LocalisationCaption = _localiseCaption;
                container.LocalisationArguments = _arguments;
            }

            if (closebutton != null)
                closebutton.OnButtonClick += window.OnCloseButtonClick;

            m_ide.WindowManager.AddWindow(window);
        }
    }
}
