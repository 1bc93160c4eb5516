/*
 * Opens the project's PS4 trophy file in the external trophy tool when the settings button runs.
 * RunTool finds the licensed PS4 options and makes sure trophy00.trp exists in the options' config
 * folder by copying it from a fallback source if needed. It then checks for the tool under the
 * configured tools directory and runs it asynchronously on that file. A static process field stops
 * a second launch while one is still running. The project watcher ignores the options resource
 * from before the copy until the tool finishes or is found missing.
 */
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using CoreFileAPI = Core.CoreOS.FileAPI;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.ps4_trophy_edit)]
    public class TrophyGadget : PS4ToolsButton
    {
        /// <summary>
        /// Static, so every instance shares it and one tool process runs at a time across all
        /// trophy buttons.
        /// </summary>
        static CmdProcess ms_trophyProcess = null;

        #region Public Methods

        public override void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            base.Initialise(_pref, _optionsResourceID);

            StyleName = "settings_trophy_button";
        }

        #endregion

        #region Protected Methods

        protected override void RunTool()
        {
            if (ms_trophyProcess == null || !ms_trophyProcess.isRunning)
            {
                List<GMOptionsBase> optionsList = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();

                // Uses the first licensed options object whose exact type is GMPS4Options; with
                // none, RunTool returns without launching anything.
                GMOptionsBase optionsId = optionsList.Find(x => {return x.GetType() == typeof(GMPS4Options);});
                if (optionsId == null)
                {
                    return;
                }

                GMProject? project = optionsId.project;
                project?.Watcher?.IgnoreResource(optionsId);

                ms_trophyProcess = null;
                GMPS4Options ps4_options = optionsId as GMPS4Options;
                string options_trophy_file = ps4_options.GetConfigFilePath(RalvoVel.Combine("sce_sys", "trophy", "trophy00.trp"));

                // Sources are tried in order: option_ps4_trophyedit if set and present, then
                // ${options_dir}/ps4/sce_sys/trophy, then ${base_options_dir}/ps4/sce_sys/trophy,
                // and the last is used without its own existence check.
                if (!FileIO.CheckFileExists(options_trophy_file))
                {
                    string? source_trophy_file = ps4_options.option_ps4_trophyedit;
                    if (string.IsNullOrEmpty(source_trophy_file) || !FileIO.CheckFileExists(source_trophy_file))
                    {
                        source_trophy_file = RalvoVel.Combine("${options_dir}", "ps4", RalvoVel.Combine("sce_sys", "trophy", "trophy00.trp"));
                        if (!FileIO.CheckFileExists(source_trophy_file))
                        {
                            source_trophy_file = RalvoVel.Combine("${base_options_dir}", "ps4", RalvoVel.Combine("sce_sys", "trophy", "trophy00.trp"));
                        }
                    }
                    // The copy is waited on before continuing, and the option is then pointed at
                    // the copied file.
                    FileAPI.FileSystem.CopyFile(source_trophy_file, options_trophy_file).wait();
                    ps4_options.option_ps4_trophyedit = options_trophy_file;
                }

                string outputTrophyTool = RalvoVel.Combine("Tools", "Publishing Tools", "bin", "orbis-pub-trp.exe");
                string toolsDir = PreferencesManager.GetSetting<string>("machine.Platform Settings.PS4.tools_dir");
                string fullPath = RalvoVel.Combine(toolsDir, outputTrophyTool);


                // The existence check reports through a callback. Only FileNotFound shows the
                // setup error and stops the resource ignore; any other result goes on to launch.
                FileAPI.FileSystem.FileExists(fullPath, (_result, _data) =>
                {
                    if ((CoreFileAPI.FileError)_result == CoreFileAPI.FileError.FileNotFound)
                    {
                        ShowToolsErrorDialog("Options_PS4ToolsSetupTrophyMessage", fullPath);
                        project?.Watcher?.UnignoreResource(optionsId);
                        return;
                    }
                    // The trophy path is wrapped in quotes so a path with spaces reaches the tool
                    // as one argument.
                    ms_trophyProcess = new CmdProcess(fullPath, $"\"{options_trophy_file}\"");
                    ms_trophyProcess.OnCompletion.DoEveryTime(_ => {
                        project?.Watcher?.UnignoreResource(optionsId);
                    });
                    ms_trophyProcess.RunAsync(true);

                });

            }
        }

        #endregion

    }
}
