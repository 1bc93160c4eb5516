/*
 * Settings button that opens the project's PS5 trophy file in an external PS5 trophy tool. On
 * click it finds the licensed PS5 options and makes sure a trophy file exists in their config
 * directory, copying a default one if needed. It then checks that the tool exists under the
 * machine PS5 tools directory and runs it asynchronously. The project watcher ignores the options
 * resource from before the copy until the tool finishes, or until the missing-tool dialog is
 * shown. A static process reference stops a second launch while one is still running.
 */
using Core.CoreOS.FileAPI;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.ps5_trophy_edit)]
    public class TrophyGadgetPS5 : PS5ToolsButton
    {
        /// <summary>
        /// Static, so the running check covers every instance of this gadget, not just the one that
        /// was clicked.
        /// </summary>
        private static CmdProcess ms_trophyProcess;

        public override void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            base.Initialise(_pref, _optionsResourceID);
            StyleName = "settings_trophy_button";
        }

        protected override void RunTool()
        {
            // A launch happens only when no process has been started yet or the last one has
            // exited.
            if (ms_trophyProcess == null || !ms_trophyProcess.isRunning)
            {
                List<GMOptionsBase> options = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();
                // The match is on the exact type, so a subclass of GMPS5Options would not be
                // found.
                GMOptionsBase optionsId = options.Find(x => x.GetType() == typeof(GMPS5Options));

                if (optionsId == null)
                {
                    // Without licensed PS5 options the click does nothing, and no watcher ignore
                    // has been set yet.
                    return;
                }

                GMProject project = optionsId.project;
                // The matching UnignoreResource calls are in the missing-tool branch and in the
                // process completion handler below.
                project?.Watcher?.IgnoreResource(optionsId);
                ms_trophyProcess = null;
                GMPS5Options ps5Options = optionsId as GMPS5Options;

                // The expected trophy file is sce_sys/trophy/trophy00.trp inside the PS5 options
                // config directory.
                string options_trophy_file = ps5Options.GetConfigFilePath(RalvoVel.Combine("sce_sys", "trophy", "trophy00.trp"));
                if (!SolbeTec.Resources.FileIO.CheckFileExists(options_trophy_file))
                {

                    // Copy the default Trophy file from the options directory (or existing option)
                    string default_trophy_file_path = ps5Options.option_ps5_trophyedit;
                    // The default source is chosen in this order: the path already stored in
                    // option_ps5_trophyedit if it is set and exists, then ${options_dir}/ps5/...,
                    // then ${base_options_dir}/ps5/.... The last one is not checked for existence.
                    if ((!string.IsNullOrEmpty(default_trophy_file_path) && SolbeTec.Resources.FileIO.CheckFileExists(default_trophy_file_path)) == false)
                    {
                        default_trophy_file_path = RalvoVel.Combine("${options_dir}", "ps5", RalvoVel.Combine("sce_sys", "trophy", "trophy00.trp"));
                        if (!SolbeTec.Resources.FileIO.CheckFileExists(default_trophy_file_path))
                        {
                            default_trophy_file_path = RalvoVel.Combine("${base_options_dir}", "ps5", RalvoVel.Combine("sce_sys", "trophy", "trophy00.trp"));
                        }
                    }
                    // The copy is waited on before the option is pointed at the new file.
                    FileSystem.CopyFile(default_trophy_file_path, options_trophy_file).wait();

                    ps5Options.option_ps5_trophyedit = options_trophy_file;
                }

                string toolPath = RalvoVel.Combine("Tools", "Publishing Tools", "bin", "orbis-pub-trp.exe");
                string psToolPath = PreferencesManager.GetSetting<string>("machine.Platform Settings.PS5.tools_dir");
                // The tool path is Tools/Publishing Tools/bin/orbis-pub-trp.exe, placed under the
                // machine-level PS5 tools_dir preference.
                string full_path = RalvoVel.Combine(psToolPath, toolPath);
                FileSystem.FileExists(full_path, (_result, _data) =>
                {
                    // Only FileNotFound shows the setup dialog; any other result goes on to launch
                    // the tool.
                    if ((FileError) _result == FileError.FileNotFound)
                    {
                        ShowToolsErrorDialog("Options_PS5ToolsSetupTrophyMessage", full_path);
                        project?.Watcher?.UnignoreResource(optionsId);
                    }
                    else
                    {
                        // The trophy path is wrapped in quotes so that a path containing spaces
                        // reaches the tool as one argument.
                        ms_trophyProcess = new CmdProcess(full_path, "\"" + options_trophy_file + "\"", eOutputStream.None, false, null, null);
                        ms_trophyProcess.OnCompletion.DoEveryTime((int _) =>
                        {
                            project?.Watcher?.UnignoreResource(optionsId);
                        });
                        ms_trophyProcess.RunAsync(true);
                    }
                });
            }
        }
    }
}
