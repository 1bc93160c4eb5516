/*
 * Button gadget that imports a PS4 pronunciation.xml and its matching .sig signature into the
 * project's PS4 options config directory. Clicking opens a file dialog filtered to
 * pronunciation.xml, starting in the macro-expanded ps4/sce_sys options folder. If the chosen file
 * is not already the destination, the import goes ahead only when a .sig file with the same base
 * name exists next to it. In that case the option is pointed at the destination and both files are
 * copied while the project watcher ignores the options resource. Cancelling the dialog only writes
 * a developer log line.
 */
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.ps4_voice_recognition)]
    public class VoiceRecognitionGadget : Button, ISettingsGadget
    {

        // ---------------- ISettingsGadget interface -------------------------

        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }

        private Preference m_pref;

        public virtual void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            // From Button Class
            Button button = this;
            // The click handler is added each time Initialise runs.
            button.OnButtonClick.DoEveryTime(VoiceRecognitionGadget_Import);
            m_pref = _pref;
            button.StyleName = "settings_voice_recognition_button";
        }

        private void VoiceRecognitionGadget_Import()
        {
            var options = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();
            // The match is on the exact type GMPS4Options among the licensed options.
            var optionsId = options.Find(x => x.GetType() == typeof(GMPS4Options));
            if (optionsId == null)
            {
                // Without licensed PS4 options the click does nothing.
                return;
            }
            var ps4Options = optionsId as GMPS4Options;

            var dialog = FileSystem.OpenFileDialog();
            dialog.Filters.Add(new System.Tuple<string, string>(Language.GetString("FileFilters_Pronunciation"), "pronunciation.xml"));
            dialog.InitialDirectory = MacroExpansion.Expand(RalvoVel.Combine("${options_dir}", "ps4", "sce_sys"));

            GMProject project = optionsId.project;
            // Show open file dialog
            dialog.ShowDialog((a, b) =>
            {
                string source = (string)a;
                // The destination is always sce_sys/pronunciation.xml under the PS4 options config
                // path, whatever the chosen file is called.
                string destination = ps4Options.GetConfigFilePath(RalvoVel.Combine("sce_sys", "pronunciation.xml"));

                // The comparison ignores case, so picking the destination file itself, even with
                // different letter case, does nothing.
                if (source.ToLower() != destination.ToLower())
                {
                    // check for the associated signature file
                    string signatureSource = source.Substring(0, source.Length - 3) + "sig";
                    string signatureDest = destination.Substring(0, destination.Length - 3) + "sig";
                    FileSystem.FileExists(signatureSource, (_result, _data) =>
                    {
                        // Any result other than OK is treated as a missing signature, and nothing
                        // is copied.
                        if ((FileError)_result != FileError.OK) // No .sig file, this isn't a valid pronunciation.xml
                        {
                            MessageDialog.ShowWarning("Dialog_Error", "Error_PS4PronunciationMissingSig");
                        }
                        else
                        {
                            // The option is set before the copies, and the watcher ignore is
                            // placed around both copy calls.
                            ps4Options.option_ps4_pronunciation = destination;
                            project?.Watcher?.IgnoreResource(optionsId);
                            FileSystem.CopyFile(source, destination);
                            FileSystem.CopyFile(signatureSource, signatureDest);
                            project?.Watcher?.UnignoreResource(optionsId);
                        }
                    });
                }
            },
            (a,_msg,b) =>
            {
                Log.WriteLine(eLog.Developer, "No pronunciation.xml file selected");
            });
        }  

        public object GetSettings() { return ""; }

        private void ApplySettings()
        {
        }

        public void UpdateValue(Preference _pref) { }
    }
}
