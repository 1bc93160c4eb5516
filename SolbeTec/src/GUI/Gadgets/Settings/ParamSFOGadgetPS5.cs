/*
 * Launches the external param editor on the project's param.json, as a PS5ToolsButton. RunTool
 * skips the launch while an earlier one is still running. Otherwise it finds the licensed
 * GMPS5Options and makes the watcher ignore that resource. When no param.json is at the options'
 * config path, it copies one there and records it in option_ps5_paramsfo. It then looks for
 * ProsperoParamEditor.exe under the machine PS5 tools_dir setting. If the tool is absent it shows
 * an error dialog; otherwise it runs the tool on the file, and the resource is unignored in both
 * branches.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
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
    [SettingsGadget(ePrefType.ps5_param_json)]
    public class ParamSFOGadgetPS5 : PS5ToolsButton
    {
        /// <summary>
        /// Static and shared by every instance; a process that is still running blocks another
        /// launch.
        /// </summary>
        static CmdProcess? ms_paramSFOProcess;

        public override void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            base.Initialise(_pref, _optionsResourceID);
            StyleName = "settings_param_json_button";
        }

        protected override void RunTool()
        {
            if (ms_paramSFOProcess == null || !ms_paramSFOProcess.isRunning)
            {
                List<GMOptionsBase> options = ProjectInfo.Current!.adapter<GMProjectAdapter>().GetLicensedOptions();
                // This is an exact type match only; with no licensed GMPS5Options the method
                // returns before touching the watcher.
                var optionsId = options.Find(x => x.GetType() == typeof(GMPS5Options));
                if (optionsId == null)
                {
                    return;
                }
                var project = optionsId.project!;
                /// Prevent export -> project becoming dirty
                project?.Watcher?.IgnoreResource(optionsId);

                ms_paramSFOProcess = null;
                var ps5Options = optionsId as GMPS5Options;

                string options_param_file = ps5Options!.GetConfigFilePath(RalvoVel.Combine("sce_sys", "param.json"));
                if (!FileIO.CheckFileExists(options_param_file))
                {

                    string param_file = ps5Options.option_ps5_paramsfo;
                    // When option_ps5_paramsfo is empty or missing, the source falls back to the
                    // "${options_dir}" default and then to the "${base_options_dir}" default, the
                    // last without an existence check.
                    if (string.IsNullOrEmpty(param_file) || !FileIO.CheckFileExists(param_file))
                    {
                        /// copy the default project one 
                        param_file = RalvoVel.Combine("${options_dir}", "ps5", "sce_sys", "param.json");
                        if (!FileIO.CheckFileExists(param_file))
                        {
                            param_file = RalvoVel.Combine("${base_options_dir}", "ps5", "sce_sys", "param.json");
                        }
                    }
                    // The copy is waited on so the option is recorded only after it finishes.
                    FileSystem.CopyFile(param_file, options_param_file, null, null).wait();
                    ps5Options.option_ps5_paramsfo = options_param_file;
                }

                var path = RalvoVel.Combine("Tools", "Param Editor", "bin", "ProsperoParamEditor.exe");
                var tools_dir = PreferencesManager.GetSetting<string>("machine.Platform Settings.PS5.tools_dir");
                var full_path = RalvoVel.Combine(tools_dir!, path);

                FileSystem.FileExists(full_path, (_result, _data)=>
                {
                    // Only FileNotFound blocks the launch; any other result runs the tool.
                    if ((FileError)(_result!) == FileError.FileNotFound)
                    {
                        ShowToolsErrorDialog("Options_PS5ToolsSetupParamSFOMessage", full_path);
                        project?.Watcher?.UnignoreResource(optionsId);
                    }
                    else
                    {
                        // The path is passed after /file in quotes, as /file "<config path>", so
                        // spaces stay within one argument.
                        ms_paramSFOProcess = new CmdProcess(full_path, $"/file \"{options_param_file}\"", eOutputStream.None, false);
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
