/*
 * Launches the PS5 share-file editor on the project's shareparam.json when the tools button is
 * pressed. RunTool first makes sure the project-local config file exists, copying it in from a
 * fallback source if needed. It then resolves the editor under the configured PS5 tools directory
 * and runs it asynchronously. The project watcher ignores the options resource from before the
 * copy until the editor exits or is reported missing.
 */
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
	[SettingsGadget(ePrefType.ps5_share_param)]
	public class ShareParamGadgetPS5 : PS5ToolsButton
	{
		/// <summary>
		/// Shared by every instance of this gadget, so only one editor process runs at a time;
		/// RunTool does nothing while it is still running.
		/// </summary>
		private static CmdProcess ms_shareParamProcess;

		public override void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
		{
			base.Initialise(_pref, _optionsResourceID);
			StyleName = "settings_share_param_button";
		}

		protected override void RunTool()
		{
			if (ms_shareParamProcess == null || !ms_shareParamProcess.isRunning)
			{
				GMOptionsBase gMOptionsBase = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions().Find((GMOptionsBase x) => x.GetType() == typeof(GMPS5Options));
				// Without a licensed PS5 options resource the button does nothing.
				if (gMOptionsBase == null)
				{
					return;
				}
				GMProject project = gMOptionsBase.project;
				project?.Watcher?.IgnoreResource(gMOptionsBase);
				ms_shareParamProcess = null;
				GMPS5Options gMPS5Options = gMOptionsBase as GMPS5Options;
				string assetPath = RalvoVel.Combine(new string[]
				{
					"sce_sys",
					"shareparam.json"
				});
				string configFilePath = gMPS5Options.GetConfigFilePath(assetPath);
				// The project copy is seeded only when missing. Sources are tried in order: the
				// path in option_ps5_shareparam if set and present, then
				// ${options_dir}/ps5/sce_sys/shareparam.json, then the ${base_options_dir}
				// equivalent, which is used without an existence check.
				if (!FileIO.CheckFileExists(configFilePath))
				{
					string text = gMPS5Options.option_ps5_shareparam;
					if (string.IsNullOrEmpty(text) || !FileIO.CheckFileExists(text))
					{
						text = RalvoVel.Combine(new string[]
						{
							"${options_dir}",
							"ps5",
							assetPath
						});
						if (!FileIO.CheckFileExists(text))
						{
							text = RalvoVel.Combine(new string[]
							{
								"${base_options_dir}",
								"ps5",
								assetPath
							});
						}
					}
					// Waits for the copy to finish so the editor is never started on a file that
					// is not there yet.
					FileSystem.CopyFile(text, configFilePath, null, null).wait();
					gMPS5Options.option_ps5_shareparam = configFilePath;
				}
				string path = RalvoVel.Combine(new string[]
				{
					"Tools",
					"Publishing Tools",
					"bin",
					"Share_File_Editor.exe"
				});
				string setting = PreferencesManager.GetSetting<string>("machine.Platform Settings.PS5.tools_dir");
				string full_path = RalvoVel.Combine(new string[]
				{
					setting,
					path
				});
				FileSystem.FileExists(full_path, delegate (object _result, object _data)
				{
					if ((FileError)_result == FileError.FileNotFound)
					{
						ShowToolsErrorDialog("Options_PS5ToolsSetupShareParamMessage", full_path);
						project?.Watcher?.UnignoreResource(gMOptionsBase);
					}
					else
					{
						// The config path is wrapped in quotes so a path containing spaces reaches
						// the editor as a single argument.
						SolbeTec.Core.Utils.CmdProcess cmdProcess = (ms_shareParamProcess = new SolbeTec.Core.Utils.CmdProcess(full_path, "\"" + configFilePath + "\""));
						// Watching resumes only once the editor exits, so the options resource
						// stays ignored for the whole editing session.
						cmdProcess.OnCompletion += delegate
						{
							project?.Watcher?.UnignoreResource(gMOptionsBase);
						};
						ms_shareParamProcess.RunAsync();
					}
				}, null);
			}
		}
	}
}
