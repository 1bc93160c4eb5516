/*
 * Launches the external orbis-pub-sfo.exe tool on the project's param.sfo, as a PS4ToolsButton.
 * RunTool does nothing while an earlier launch is still running. Otherwise it finds the licensed
 * GMPS4Options, stops the watcher from reacting to that resource, and makes sure a param.sfo copy
 * exists at the options' config path. It then checks for the tool under the machine tools_dir
 * setting. If the tool is missing it shows an error dialog; otherwise it starts the process, and
 * either way the resource is unignored afterwards.
 */
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.Resources;
using SolbeTec.Utils;

#nullable enable

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.ps4_param_sfo)]
    public class ParamSFOGadget : PS4ToolsButton
    {
        /// <summary>
        /// Static, so one process is shared by every instance of this gadget.
        /// </summary>
        static CmdProcess? ms_paramSFOProcess;

        public override void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            base.Initialise(_pref, _optionsResourceID);
            StyleName = "settings_param_sfo_button";
        }

        protected override void RunTool()
        {
            if (ms_paramSFOProcess == null || !ms_paramSFOProcess.isRunning)
            {
                /// Prevent export -> project becoming dirty
                List<GMOptionsBase> options = ProjectInfo.Current!.adapter<GMProjectAdapter>().GetLicensedOptions();
                var optionsId = options.Find(x => x.GetType() == typeof(GMPS4Options));
                // This returns before IgnoreResource is called, so there is nothing to undo.
                if (optionsId == null)
                {
                    return;
                }
                var project = optionsId.project!;
                project?.Watcher?.IgnoreResource(optionsId);

                ms_paramSFOProcess = null;
                var ps4Options = optionsId as GMPS4Options;

                string options_param_file = ps4Options!.GetConfigFilePath(RalvoVel.Combine("sce_sys", "param.sfo"));
                // An existing config copy is kept as it is; a new copy is made only when it is
                // absent.
                if (!FileIO.CheckFileExists(options_param_file))
                {
                    string param_file = ps4Options.option_ps4_paramsfo;
                    // The source falls back in order: option_ps4_paramsfo if it is set and
                    // present, then the "${options_dir}" default, then the "${base_options_dir}"
                    // default, which is used without an existence check.
                    if (string.IsNullOrEmpty(param_file) || !FileIO.CheckFileExists(param_file))
                    {
                        /// copy the default project one 
                        param_file = RalvoVel.Combine("${options_dir}", "ps4", "sce_sys", "param.sfo");
                        if (!FileIO.CheckFileExists(param_file))
                        {
                            param_file = RalvoVel.Combine("${base_options_dir}", "ps4", "sce_sys", "param.sfo");
                        }
                    }
                    FileSystem.CopyFile(param_file, options_param_file, null, null).wait();
                    ps4Options.option_ps4_paramsfo = options_param_file;
                }

                var path = RalvoVel.Combine("Tools", "Publishing Tools", "bin", "orbis-pub-sfo.exe");
                var tools_dir = PreferencesManager.GetSetting<string>("machine.Platform Settings.PS4.tools_dir");
                var full_path = RalvoVel.Combine(tools_dir!, path);

                // Only FileNotFound blocks the launch; any other result starts the tool.
                FileSystem.FileExists(full_path, (_result, _data)=>
                {
                    if ((FileError)(_result!) == FileError.FileNotFound)
                    {
                        ShowToolsErrorDialog("Options_PS4ToolsSetupParamSFOMessage", full_path);
                        // The resource is unignored here because no process will run to do it on
                        // completion.
                        project?.Watcher?.UnignoreResource(optionsId);
                    }
                    else
                    {
                        // The file path is wrapped in quotes so spaces in it stay within one
                        // argument.
                        ms_paramSFOProcess = new CmdProcess(full_path, $"\"{options_param_file}\"", eOutputStream.None, false);
                        ms_paramSFOProcess.OnCompletion.DoEveryTime((int _retCode) =>
                        {
                            /// Always unignore, even if the process could fail
                            project?.Watcher?.UnignoreResource(optionsId);
                        });
                        ms_paramSFOProcess.RunAsync(true);
                    }
                });
            }
        }
    }
}
