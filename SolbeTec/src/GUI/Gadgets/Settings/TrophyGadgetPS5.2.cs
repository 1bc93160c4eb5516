/*
 * Launches the trophy publishing tool for PS5 options on the project's trophy file. RunTool does
 * nothing while a previous run is active or when no licensed PS5 options exist. Otherwise it makes
 * the project watcher ignore the options resource. It makes sure a trophy file exists in the
 * options config folder, copying a fallback if needed. It then checks asynchronously for the tool
 * under the PS5 tools directory. It either reports a setup error or starts the tool, releasing the
 * resource on the error or on completion.
 */
using System.Collections.Generic;

using Core.CoreOS.FileAPI;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings;

[SettingsGadget(ePrefType.PS5Tools, null)]
public class TrophyGadgetPS5 : PS5ToolsButton
{
    /// <summary>
    /// Static, so every instance of this button shares one running process.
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
        GMOptionsBase options = index.Find(x => x.GetType() == typeof(GMPS5Options));
        if (options == null)
            return;

        GMProject project = options.project;

        // ignore options To stop refresh during copy
        project?.Watcher?.IgnoreResource(options);

        // The field stays null until the existence check calls back, so the running guard above
        // does not block a second call in that window.
        ms_trophyProcess = null;

        GMPS5Options ps5Options = options as GMPS5Options;
        var sce_trophyPath = RalvoVel.Combine("sce_sys", "trophy", "trophy00.trp");
        string options_trophy_file = ps5Options.GetConfigFilePath(sce_trophyPath);
        if (!FileIO.CheckFileExists(options_trophy_file))
        {
            // no trophy edit file so make one using fallback
            var fallbackFile = ps5Options.option_ps5_trophyedit;

            // The fallbacks are tried in order: the stored PS5 trophy edit path, then
            // ${options_dir}/ps5, then ${base_options_dir}/ps5. The last one is taken without
            // checking that it exists.
            if (string.IsNullOrEmpty(fallbackFile) || !FileIO.CheckFileExists(fallbackFile))
            {
                fallbackFile = RalvoVel.Combine("${options_dir}", "ps5", sce_trophyPath);
                if (!FileIO.CheckFileExists(fallbackFile))
                {
                    fallbackFile = RalvoVel.Combine("${base_options_dir}", "ps5", sce_trophyPath);
                }
            }

            // The copy is waited on, so the tool never opens a file that is still being written.
            FileSystem.CopyFile(fallbackFile, options_trophy_file).wait();

            ps5Options.option_ps5_trophyedit = options_trophy_file;
        }

        // The relative executable path is the same one the PS4 button uses; only the tools
        // directory setting differs.
        string toolrel_path = RalvoVel.Combine("Tools", "Publishing Tools", "bin", "orbis-pub-trp.exe");
        string tools_dir = PreferencesManager.GetSetting<string>("machine.Platform Settings.PS5.tools_dir");
        string full_path = RalvoVel.Combine(tools_dir, toolrel_path);
        FileSystem.FileExists(full_path, (_result, _data) =>
        {
            // Only FileDoesNotExist is treated as missing; any other result launches the tool.
            if (_result is FileError error && error == FileError.FileDoesNotExist)
            {
                ShowToolsErrorDialog("Options_PS5ToolsSetupTrophyMessage", full_path);
                project?.Watcher?.UnignoreResource(options);
            }
            else
            {
                // The path is quoted so a path with spaces stays one argument.
                ms_trophyProcess = new CmdProcess(full_path, "\"" + options_trophy_file + "\"");

                // The resource stays ignored until the process completes.
                ms_trophyProcess.OnCompletion.DoEveryTime(_ =>
                {
                    project?.Watcher?.UnignoreResource(options);
                });
                ms_trophyProcess.RunAsync(true);
            }
        });
    }
}
