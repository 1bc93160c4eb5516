/*
 * Button gadget that passes a user-chosen file through the Xbox xcetool to produce a configured
 * destination file in the options config directory, then reports that destination as the setting's
 * value. Initialise reads the relative destination path from the preference parameters and, when
 * at least three parameters are given, a localised filter label and a filter pattern. On Windows a
 * click opens a file dialog. If the chosen file differs from the destination and the tool exists
 * under the machine Xbox tools directory, the tool runs asynchronously while the project watcher
 * ignores the options resource. Static fields hold the single running process and the single open
 * error dialog for all instances.
 */
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.xbox_service_config)]
    public class XBoxServiceConfigButton : Button, ISettingsGadget
    {
        private GMOptionsBase m_optionsID;

        // ---------------- ISettingsGadget interface -------------------------

        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }

        public virtual void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            m_optionsID = _optionsResourceID;

            // From Button Class
            Button button = this;
            button.OnButtonClick.DoEveryTime(XBoxServiceConfig_Process);
            button.StyleName = "settings_xbox_service_config_button";
            button.LocalisedLabel = _pref.Attributes.localised_description;
            UpdateValue(_pref);

            // The cast requires the parameters to be an object array. For example,
            // {"sce/config.xml", "FileFilters_X", "*.xml"} gives the path, the label key and the
            // pattern; with exactly two parameters only the path is taken.
            int params_count = ((object[])_pref.Attributes.parameters).Length;
            if (params_count > 0)
            {
                // A non-string parameter becomes null through the "as" cast.
                m_relativeFilePath = ((object[])_pref.Attributes.parameters)[0] as string;
            }
            if (params_count > 2)
            {
                m_fileFilter_Localisation = ((object[])_pref.Attributes.parameters)[1] as string;
                m_fileFilter = ((object[])_pref.Attributes.parameters)[2] as string;
            }

            OnDestroyed.DoOnce((_g) =>
            {
            });
        }

        /// <summary>
        /// These defaults apply when the parameters don't provide values: an empty path, a "*"
        /// pattern, and no label, which means no filter is added.
        /// </summary>
        private string m_relativeFilePath = "";
        private string m_fileFilter = "*";
        private string m_fileFilter_Localisation = "";

        /// <summary>
        /// Shared by all instances; it is cleared when the dialog is destroyed or when
        /// CloseMessageDialog closes it.
        /// </summary>
        private static MessageDialog ms_messageDialog;
        /// <summary>
        /// Static, so a click on any instance is ignored while a tool run from any instance is
        /// still going.
        /// </summary>
        private static CmdProcess ms_xceProcess;

        private void XBoxServiceConfig_Process()
        {
            if (ms_xceProcess == null || !ms_xceProcess.isRunning)
            {
                ms_xceProcess = null;
                // Any error dialog left over from an earlier attempt is closed before a new
                // attempt starts.
                CloseMessageDialog();

                if (Platform.OSType != Platform.Windows)
                {
                    // On any OS other than Windows the user gets a warning that names the expanded
                    // project directory, and no file dialog opens.
                    ShowMacErrorDialog();
                    return;
                }
                
                IOpenFileDialog dialog = FileSystem.OpenFileDialog();
                if (!string.IsNullOrEmpty(m_fileFilter_Localisation))
                {
                    dialog.Filters.Add(new System.Tuple<string, string>(Language.GetString(m_fileFilter_Localisation), m_fileFilter));
                }
                // Without an options resource, the relative path is used as the destination as it
                // stands.
                string destination = m_relativeFilePath;
                if (m_optionsID != null)
                {
                    GMOptionsBase optionsId = m_optionsID;
                    destination = optionsId.GetConfigFilePath(m_relativeFilePath);
                }
                // The expanded path is used for the comparison and the tool argument, while the
                // dialog's initial directory is taken from the unexpanded path.
                string full_destination = MacroExpansion.Expand(destination);
                dialog.InitialDirectory = RalvoVel.GetDirectoryName(destination);

                // Show open file dialog
                dialog.ShowDialog((a, b) =>
                {
                    string source = (string)a;

                    // The comparison ignores case; choosing the destination itself does nothing.
                    if (source.ToLower() != full_destination.ToLower())
                    {
                        var toolPath = RalvoVel.Combine("bin", "xcetool.exe");
                        var xbToolPath = PreferencesManager.GetSetting<string>("machine.Platform Settings.Xbox Series XS.tools_dir");
                        // The tool is bin/xcetool.exe under the machine-level Xbox Series XS
                        // tools_dir preference.
                        var full_path = RalvoVel.Combine(xbToolPath, toolPath);

                        // Check for existence of XCE Tool
                        FileSystem.FileExists(full_path, (_result, _data) =>
                        {
                            // Only FileNotFound shows the setup dialog; any other result launches
                            // the tool.
                            if ((FileError)_result == FileError.FileNotFound)
                            {
                                ShowToolsErrorDialog("Options_XBoxToolsSetupServiceConfigMessage", full_path);
                            }
                            else 
                            {
                                GMProject project = m_optionsID?.project;

                                project?.Watcher?.IgnoreResource(m_optionsID);
                                // The arguments are built as "source" -etx "destination", each
                                // path quoted so that spaces survive.
                                ms_xceProcess = new CmdProcess(full_path, "\"" + source + "\" -etx \"" + full_destination + "\"", eOutputStream.None, false, null, null);
                                ms_xceProcess.OnCompletion.DoEveryTime((int _exitCode) =>
                                {
                                    project?.Watcher?.UnignoreResource(m_optionsID);
                                });

                                ms_xceProcess.RunAsync(true);

                                // The stored value is the unexpanded destination, and listeners
                                // are told right after the tool starts, not when it finishes.
                                m_value = destination;
                                if (OnValueChanged.HasListeners)
                                {
                                    OnValueChanged.Throw(m_value);
                                }
                            }
                        });
                    }
                },
                (a, _msg, b) =>
                {
                    Log.WriteLine(eLog.Developer, "No file selected");
                });
            }
        }

        /// <summary>
        /// Returns the value from the last UpdateValue call or the last launch, whichever came
        /// later.
        /// </summary>
        public object GetSettings() { return m_value; }

        private string m_value = "";

        public void UpdateValue(Preference _pref)
        {
            // A non-string preference value yields null.
            m_value = _pref.value as string;
        }

        protected void ShowMacErrorDialog()
        {
            string[] _params = { MacroExpansion.Expand("${project_dir}") };
            ms_messageDialog = MessageDialog.ShowWarning("Dialog_Error", "Error_XBoxTools", _params);
            // The destroy handler clears the static reference once this dialog goes away.
            ms_messageDialog.OnDestroyed.DoEveryTime(OnErrorDialogDestroyed);
        }

        protected void ShowToolsErrorDialog(string _errorMessage, string fullPath)
        {
            string[] _message_parameters = { fullPath };
            // The OK button is relabelled, and clicking it opens the preferences tree at the Xbox
            // tools_dir setting.
            ms_messageDialog = MessageDialog.ShowLayout("MessageDialogBigButton", "Options_XBoxToolsSetupError", _errorMessage, _message_parameters);
            ms_messageDialog.OnDestroyed.DoEveryTime(OnErrorDialogDestroyed);
            ms_messageDialog.Button_OK.LocalisedLabel = "Options_XBoxToolsPreference";
            ms_messageDialog.Button_OK.OnButtonClick.DoEveryTime(() =>
            {
                // Command to open the file / project preferences
                Command.execute("open_prefs_tree", "machine.Platform Settings.Xbox Series XS.tools_dir");
            });
        }

        private void OnErrorDialogDestroyed(GUIBase _g)
        {
            // Only the current dialog clears the reference; destroying an older dialog leaves a
            // newer one tracked.
            if (_g == ms_messageDialog)
            {
                ms_messageDialog = null;
            }
        }

        private void CloseMessageDialog()
        {
            if (ms_messageDialog != null)
            {
                // The handler is detached first, so closing here does not also run through
                // OnErrorDialogDestroyed.
                ms_messageDialog.OnDestroyed.Remove(OnErrorDialogDestroyed);
                ms_messageDialog.Close(eWindowCloseReason.Cancel);
                ms_messageDialog = null;
            }
        }
    }
}
