/*
 * Launches the PS4 trophy publishing tool on the project's trophy file. RunTool does nothing if an
 * earlier run is still going or no licensed PS4 options exist. Otherwise it tells the project
 * watcher to ignore the options resource. If no trophy file exists yet in the options config
 * folder, it copies one from a fallback. It then checks asynchronously that the tool exists under
 * the PS4 tools directory. It either shows a setup error or starts the tool, and un-ignores the
 * resource on the error or when the process completes.
 */
using System.Collections.Generic;

using Core.CoreOS.FileAPI;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings;

[SettingsGadget(ePrefType.PS4Tools, null)]
public class TrophyGadget : PS4ToolsButton
{
    /// <summary>
    /// Static, so one running process is shared by every instance of this button.
    /// </summary>
    private static CmdProcess ms_trophyProcess;

    public override void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
    {
        base.Initialise(_pref, _optionsResourceID);

        StyleName = "settings_trophy_button";
    }

    protected override void RunTool()
    {
        if (ms_trophyProcess != null && ms_trophyProcess.isRunning)
            return;

        List<GMOptionsBase> index = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();
        GMOptionsBase options = index.Find(x => x.GetType() == typeof(GMPS4Options));
        if (options == null)
            return;

        GMProject project = options.project;

        // ignore options To stop refresh during copy
        project?.Watcher?.IgnoreResource(options);

        // Until the existence check calls back, this stays null, so the running guard above does
        // not hold.
        ms_trophyProcess = null;

        GMPS4Options ps4Options = options as GMPS4Options;
        string sce_trophyPath = RalvoVel.Combine("sce_sys", "trophy", "trophy00.trp");
        string options_trophy_file = ps4Options.GetConfigFilePath(sce_trophyPath);
        if (!FileIO.CheckFileExists(options_trophy_file))
        {
            // no trophy edit file so make one using fallback
            string fallbackFile = ps4Options.option_ps4_trophyedit;

            // The fallbacks are tried in order: the stored trophy edit path, then
            // ${options_dir}/ps4, then ${base_options_dir}/ps4. The last one is used without an
            // existence check.
            if (string.IsNullOrEmpty(fallbackFile) || !FileIO.CheckFileExists(fallbackFile))
            {
                fallbackFile = RalvoVel.Combine("${options_dir}", "ps4", sce_trophyPath);
                if (!FileIO.CheckFileExists(fallbackFile))
                {
                    fallbackFile = RalvoVel.Combine("${base_options_dir}", "ps4", sce_trophyPath);
                }
            }

            // The copy is waited on, so the file exists before the tool is launched on it.
            FileSystem.CopyFile(fallbackFile, options_trophy_file).wait();

            ps4Options.option_ps4_trophyedit = options_trophy_file;
        }

        string toolrel_path = RalvoVel.Combine("Tools", "Publishing Tools", "bin", "orbis-pub-trp.exe");
        string tools_dir = PreferencesManager.GetSetting<string>("machine.Platform Settings.PS4.tools_dir");
        string full_path = RalvoVel.Combine(tools_dir, toolrel_path);
        FileSystem.FileExists(full_path, (_result, _data) =>
        {
            // Only FileNotFound counts as a missing tool; any other result goes on to launch it.
            if (_result is FileError error && error == FileError.FileNotFound)
            {
                ShowToolsErrorDialog("Options_PS4ToolsSetupTrophyMessage", full_path);
                project?.Watcher?.UnignoreResource(options);
            }
            else
            {
                // The file path is quoted so paths with spaces reach the tool as one argument.
                ms_trophyProcess = new CmdProcess(full_path, "\"" + options_trophy_file + "\"");

                // The resource stays ignored for the whole run and is released when the process
                // completes.
                ms_trophyProcess.OnCompletion.DoEveryTime(_ =>
                {
                    project?.Watcher?.UnignoreResource(options);
                });
                ms_trophyProcess.RunAsync(true);
            }
        });
    }
}
