/*
 * A settings button that copies a user-chosen file to a fixed location and stores that location as
 * the preference value. Clicking opens a file dialog. After a successful copy, the stored
 * destination path is raised through OnValueChanged, and GetSettings returns it.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using Core.CoreOS.FileAPI;

#nullable enable

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.text_file_copy)]
    public class FileCopyButton : Button, ISettingsGadget
    {
        #region Public Variables

        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get { return ref m_backing_OnForceSave; }
        }


        #endregion

        #region Private Variables

        private string m_relativeFilePath = "";
        private string m_fileFilter = "*";
        private string m_fileFilter_Localisation = "";

        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        private GMOptionsBase? m_optionsID;
        private string m_value = "";

        #endregion

        public FileCopyButton()
        {
        }

        public virtual void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            m_optionsID = _optionsResourceID;

            OnButtonClick.DoEveryTime(FileCopyButton_Import);

            StyleName = "settings_file_copy_button";

            LocalisedLabel = _pref.Attributes.localised_description;

            this.UpdateValue(_pref);

            var cParameters = _pref.Attributes.parameters.Length;
            // Parameter 0 is the destination path, resolved against the options resource when one
            // is given. Parameters 1 and 2, the filter's localisation key and pattern, are read
            // only when at least three are present.
            if (cParameters > 0)
            {
                m_relativeFilePath = _pref.Attributes.parameters[0] as string;
            }

            if (cParameters > 2)
            {
                m_fileFilter_Localisation = _pref.Attributes.parameters[1] as string;
                m_fileFilter = _pref.Attributes.parameters[2] as string;
            }

            OnDestroyed.DoOnce(_destroyed => { });
        }

        private void FileCopyButton_Import()
        {
            IOpenFileDialog fileDialog = FileAPI.FileSystem.OpenFileDialog();

            // A filter is added only when a localisation key was given; the pattern alone is not
            // used.
            if (!string.IsNullOrEmpty(m_fileFilter_Localisation))
            {
                fileDialog.Filters.Add(
                    new Tuple<string, string>(Language.GetString(m_fileFilter_Localisation), m_fileFilter));
            }

            string destination = m_relativeFilePath;
            if (m_optionsID != null)
            {
                destination = m_optionsID.GetConfigFilePath(m_relativeFilePath);
            }

            // The expanded path is the copy target, while the unexpanded destination is what gets
            // stored as the value.
            string full_destination = MacroExpansion.Expand(destination);

            fileDialog.InitialDirectory = RalvoVel.GetDirectoryName(destination);
            fileDialog.ShowDialog(delegate(object a, object b)
                {
                    string full_source = (string) a;
                    // Choosing the destination file itself, compared without regard to case,
                    // copies nothing and raises no change.
                    if (full_source.ToLower() != full_destination.ToLower())
                    {
                        GMProject? project = m_optionsID?.project;
                        // The project watcher ignores the options resource while the copy runs,
                        // and the wait below holds until the copy ends before it is unignored.
                        project?.Watcher?.IgnoreResource(m_optionsID);
                        FileAPI.FileSystem.CopyFile(full_source, full_destination,
                                delegate(object _result, object _data)
                                {
                                    // Only a successful copy updates the value and notifies
                                    // listeners; a failure just prints its message to the studio
                                    // console.
                                    m_value = destination;
                                    if (OnValueChanged.HasListeners)
                                    {
                                        OnValueChanged.Throw(m_value);
                                    }
                                },
                                delegate(FileError _result, string _message, object? _data)
                                {
                                    StudioConsole.WriteLine(_message);
                                })
                            .wait();
                        project?.Watcher?.UnignoreResource(m_optionsID);
                    }
                },
                delegate(FileError a, string b, object? c)
                {
                    Log.WriteLine(eLog.Developer, "No file selected");
                });
        }

        public object GetSettings()
        {
            return m_value;
        }

        public void UpdateValue(Preference _pref)
        {
            // A preference value that is not a string becomes null.
            m_value = _pref.value as string;
        }
    }
}
