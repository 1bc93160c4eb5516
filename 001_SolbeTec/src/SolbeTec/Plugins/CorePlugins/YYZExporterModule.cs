/*
 * Exports the open project as a .yyz archive, either to a path the user picks or as a template
 * into the template projects folder. Initialise chooses the path: the template flow runs
 * ExportTemplate, which may first ask the user to fill in template info, then SelectTemplateName;
 * otherwise a save dialog leads straight to ExportYYZ. ExportYYZ saves a copy of the project into
 * a new random temp folder while source control and the file watcher are held off. CompressYYZ
 * reacts to that save, points the project back at its original path, and DoCompression zips the
 * temp folder on a background task. UI updates from that task are queued as one-shot WindowManager
 * handlers, and Deactivate ends with the module being unloaded.
 */
using System;
using Core.CoreOS.FileAPI;
using System.Threading.Tasks;

using Core.Storage;
using SolbeTec.FileAPI;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Tools;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Core.Utils.SourceControl;

namespace SolbeTec.Plugins.CorePlugins {
	[ModuleName("YYZ Exporter", "Does all YYZ exporting")]
	internal class YYZExporterModule : IModule, IDisposable {
		public string m_exportPath = "";
		public string m_tempPath = "";
		/// <summary>
		/// Project file path before the temp save; CompressYYZ points the project back at it and
		/// restores its name.
		/// </summary>
		private string m_originalProjectPath = null;
		/// <summary>
		/// Only changes the export_type reported in the analytics event.
		/// </summary>
		bool	m_bTemplateExport = false;
		/// <summary>
		/// Set once ExportYYZ starts, so that destroying the template dialog during an export does
		/// not unload the module.
		/// </summary>
		bool	m_bExporting = false;


		/// <summary>
		/// Static, so these dialogs are shared by every instance; OnDestroyed handlers set them
		/// back to null.
		/// </summary>
		private static GUI.Gadgets.ConfirmDialog	m_templateDialog = null;
		private static GUI.Gadgets.ConfirmDialog	m_warningDialog = null;

		private ModulePackage ide = null;
		public ModulePackage Package { get { return ide; } }
		public void Initialise(ModulePackage _ide) {
			// With no project loaded there is nothing to export, so the module unloads at once.
			if (ProjectManager.Current == null) {
				Deactivate();
				return;
			}

			ide = _ide;

			// A first parameter equal to the string "template" selects the template flow instead
			// of the plain save dialog.
			if (_ide.Params != null && _ide.Params.Length > 0 && _ide.Params[0] is string && (string)_ide.Params[0] == "template") {
				ExportTemplate();
				return;
			}

			ISaveFileDialog saveFileDialog = FileSystem.SaveFileDialog();
			saveFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Export", ["YYZ"]), "*.yyz"));
			saveFileDialog.FileName = MacroExpansion.Expand("${project_name}");

			// The first callback receives the chosen path; the cancel callback unloads the module.
			saveFileDialog.ShowDialog((_a, _b) => {
				string path = (string)_a;
				ExportYYZ(path);
			}, (_a, _c, _b) => {
				Log.WriteLine(eLog.Developer, "YYZ Export: No project selected");
				Deactivate();
			});
		}

		/// <summary>
		/// Records whether the watcher was on, so Deactivate re-enables it only in that case.
		/// </summary>
		private bool			m_bResumeWatcher = false;
		private void			ExportYYZ(string _exportPath) {
			m_bExporting = true;
			m_exportPath = _exportPath;

			//Create a temp folder and export the project there.
			Random random = new Random();
			m_tempPath = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", random.Next().ToString())));
			// Draws random folder names until one is reported as DirectoryNotFound; any other
			// result, errors included, counts as taken and another number is tried.
			while (FileSystem.DirectoryExists(m_tempPath).wait() != eFileOpResult.DirectoryNotFound) {
				m_tempPath = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", random.Next().ToString())));
			}

			FileSystem.CreateDirectory(m_tempPath).wait();
			// The temp project file is named after the export file, so exporting to "out/Game.yyz"
			// saves "<temp>/Game.yyp".
			string tempProjectPath = RalvoVel.Combine(m_tempPath, RalvoVel.GetFileNameWithoutExtension(m_exportPath) + ".yyp");


			//Now we need to save the project to the temp path.
			m_originalProjectPath = ProjectInfo.GetProjectPath(ProjectInfo.Current);
			Log.WriteLine(eLog.Developer, "YYZ Export: Saving temporarily to: " + tempProjectPath);

			// Holds off source control and the watcher while the temp copy is written; CompressYYZ
			// or OnCompressEnd undoes the pause.
			SourceControl.Pause();
			ProjectInfo.Exporting = true;
			m_bResumeWatcher = ProjectInfo.Current.Watcher.Enabled;
			if (m_bResumeWatcher) {
				ProjectInfo.Current.Watcher.Enabled = false;
			}
			// After the incremental save, CompressYYZ is subscribed before save_project runs, so
			// it receives the saved event for the temp copy.
			IDE.SaveProjectIncremental((_success) => {
				IDE.OnProjectSaved += CompressYYZ;
				Command.execute("save_project", tempProjectPath, m_originalProjectPath, false);
			});
		}



		void SelectTemplateName() {
			ISaveFileDialog saveFileDialog = FileSystem.SaveFileDialog();

			String filterName = Language.GetString("FileFilters_TemplateExport");
			String templateDirectory = MacroExpansion.Expand("${my_template_projects_directory}");

			saveFileDialog.Filters.Add(new Tuple<string, string>(filterName, "*.yyz"));
			saveFileDialog.FileName = MacroExpansion.Expand("${project_name}");
			saveFileDialog.InitialDirectory = templateDirectory;

			m_warningDialog?.Destroy();



			saveFileDialog.ShowDialog((_a, _b) => {
				string exportPath = (string)_a;

				// The archive goes into a subfolder named after the chosen file: choosing
				// "Templates/MyGame.yyz" gives "Templates/MyGame/MyGame.yyz".
				string name = RalvoVel.GetFileNameWithoutExtension(exportPath);
				string projRootDir = RalvoVel.GetDirectoryName(exportPath);

				//Used to make it easier to manage the project files
				string projDir = RalvoVel.Combine(projRootDir, name);

				//Lets re use exportPath as it's already defined up here for use later on;
				exportPath = RalvoVel.Combine(projDir, name + ".yyz");


				// Creates the subfolder and stops with a warning if it is still missing, then
				// writes the template info, starts the export and closes both dialogs.
				var exportTemplate = () => {

					FileIO.CreateFolder(projDir);
					if (!FileIO.CheckFolderExists(projDir)) {
						MessageDialog.ShowWarning("Error_CreateNewProjectTitle", "Error_CreateNewProjectMessage");
						return;
					}


					SolbeTec.TemplateProjects.WriteTemplateInfo(projDir, name);
					ExportYYZ(exportPath);

					m_templateDialog?.Close();

					m_warningDialog?.Destroy();
				};

				//Check if the file already exists,
				if (FileIO.CheckFileExists(exportPath)) {
					// An existing archive needs confirmation; only a Yes result runs the export.
					ConfirmDialog warningDialog = ConfirmDialog.ShowDialog("OKCancelDialog",
							(_result => {
								if (_result == ConfirmDialog.eResult.Yes) {
									exportTemplate();
								}
							}),
							"TemplateExport_OverwriteMsg",
							"TemplateExport_Overwrite_Title",
							null,
							true,
							-1,
							[name]);
					// The dialog is tracked only when one was shown; its OnDestroyed handler
					// clears the static field.
					if (warningDialog != null) {
						warningDialog.Button_Yes.LocalisedLabel = "TemplateExport_Overwrite";
						m_warningDialog = warningDialog;
						m_warningDialog.OnDestroyed += (_g) => { m_warningDialog = null; };
					}
				}
				else {
					exportTemplate();
				}
			}, (_a, _c, _b) => {
				// Cancelled
			});
		}


		private void ExportTemplate() {

			m_bTemplateExport = true;
			if (m_templateDialog != null) {
				m_templateDialog.Destroy();
				m_templateDialog = null;
			}

			m_warningDialog?.Destroy();

			//Check if the currently loaded project is from a default template, or a project that already has details set. If it's a null string or the icon is the defalt base ico/image, then force the user to set it.
			bool bSure = false;
			GMMainOptions opts = ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions();
			if (opts != null) {
				String icon = opts.option_template_icon;
				String image = opts.option_template_image;

				// Prompts when the description is empty or when the icon or image is missing or
				// still starts with the default ${base_options_dir}.
				if (string.IsNullOrEmpty(opts.option_template_description) || icon == null || icon.StartsWith("${base_options_dir}") || image == null || image.StartsWith("${base_options_dir}")) {
					bSure = true;
				}
			}
			if (bSure) {
				//prompt the user with a dialog informing them that the options?
				ConfirmDialog confirm = ConfirmDialog.ShowDialog("YesNoBigButtonDialog", (_res => {
					switch (_res) {
						case ConfirmDialog.eResult.Yes:
							this.SelectTemplateName();
							break;
						case ConfirmDialog.eResult.No:
							// No opens the options editor at the template image setting instead of
							// exporting.
							Command.execute("open_options_editor", null, null, null, "game.Main Options.TemplateInfo.template_image");
							break;
					}
				}), "Template_Export_Message", "Template_Export_Title");
				if (confirm != null) {
					confirm.Button_Yes.LocalisedLabel = "Template_Export";
					confirm.Button_No.LocalisedLabel = "Template_Export_EditInfo";

					// The dialog stays open until exportTemplate closes it or it is destroyed.
					confirm.KeepOpen = true;
					m_templateDialog = confirm;
					// If the dialog goes away while no export is running, the module unloads.
					m_templateDialog.OnDestroyed += (_g) => {
						m_templateDialog = null;
						if (!m_bExporting) {
							Deactivate();
						}
					};
				}
			} else {
				SelectTemplateName();
			}
		}

		public void CompressYYZ(bool _saveProjectSuccess) {

			// Detaches this handler so it runs only for the temp save it was subscribed for.
			IDE.OnProjectSaved.RemoveThis();

			// The original path and name are restored whether or not the save succeeded.
			if (m_originalProjectPath != null) {
				ProjectInfo.ChangeProjectPath(ProjectInfo.Current, m_originalProjectPath);
				ProjectInfo.Current.name = RalvoVel.GetFileNameWithoutExtension(m_originalProjectPath);
			}

			if (_saveProjectSuccess) {
				if (m_exportPath == "") {
					MessageDialog.ShowWarning("yyzexport_message", "yyzexport_failed");
					StudioConsole.WriteLine("YYZExport - invalid file path");
					Deactivate();
					SourceControl.UnPause();
				}
				else {
					// Any existing archive is deleted so the zip is written from scratch.
					if (FileSystem.FileExists(m_exportPath).wait() != eFileOpResult.FileNotFound) {
						FileSystem.DeleteFile(m_exportPath).wait();
					}
					DoCompression();

					SendProjectExportedAnalytic();
				}
			}
			else {
				Deactivate();
				SourceControl.UnPause();
			}
		}

		private void SendProjectExportedAnalytic() {
			GMProject gmProject = ProjectInfo.Current;

			if (gmProject != null) {
				String projectName = MacroExpansion.Expand("${project_name}");
				String projectType = IDE.ProjectTypeName(gmProject.defaultScriptType);
				String exportType = m_bTemplateExport ? "Template" : "YYZ";

				string[] glob = ["project_type", projectType, "project_name", projectName, "export_type", exportType];
				IDE.Analytics_Send("export_project", glob);
			}
		}

		private void	DoCompression() {
			OnCompressBegin();

			// Zipping runs off the UI thread. A failure shows its warning through a one-shot
			// OnPostInput handler, and exceptions are only logged. OnCompressEnd runs after the
			// try block on every path.
			Task CompressTask = new Task(() => {
				try {
					Log.WriteLine(eLog.Developer, "YYZ Export: Compressing " + m_tempPath + " to " + m_exportPath);
					string error = "";
					if (!Core.Utils.ZipUtil.CompressDirectoryToZip(m_exportPath, m_tempPath, OnProgress, ref error)) {
						WindowManager.OnPostInput += () => {
							WindowManager.OnPostInput.RemoveThis();
							MessageDialog.ShowWarning("yyzexport_message", "yyzexport_failed");
							StudioConsole.WriteLine(error);
						};
					} else {						
						//Didnt want to put this into CompressDirectoryToZip but we'll at least display the exported yyz file in explorer once its been made
						FileSystem.OpenLocation(RalvoVel.GetDirectoryName(m_exportPath));
					}
				}
				catch (Exception ex) {
					Log.WriteLine(eLog.Developer, "YYZ Export: Compression failed " + ex.ToString());
				}
				OnCompressEnd();
			});
			CompressTask.Start();
		}

		public void OnCompressBegin() {
			IDE.BlockInput();
			ide.WindowManager.UpdateProgressBar("Archiving", 0.0f);
		}

		/// <summary>
		/// Called from the compression task; each progress value is queued as a one-shot
		/// pre-process handler so the progress bar is updated inside the window loop.
		/// </summary>
		public void OnProgress(float _progress) {
			WindowManager.OnPreProcess += (_dt) => {  //hack to use Just-in-time exectuion of UI methods...
				WindowManager.OnPreProcess.RemoveThis();
				ide.WindowManager.UpdateProgressBar("Archiving", _progress);
			};
		}

		public void OnCompressEnd() {
			// Resets the bar, unblocks input, unloads the module and resumes source control on the
			// window loop, after compression has finished or failed.
			WindowManager.OnPreProcess += (_dt) => {  //hack to use Just-in-time exectuion of UI methods...
				WindowManager.OnPreProcess.RemoveThis();
				ide.WindowManager.UpdateProgressBar("Archiving", -1.0f);
				IDE.UnblockInput();
				Deactivate();
				SourceControl.UnPause();
			};
		}

		/// <summary>
		/// Clears both export flags, re-enables the watcher if it was on, destroys any open dialogs
		/// and unloads the module. Source control is resumed by the callers, not here.
		/// </summary>
		private void Deactivate() {
			m_bExporting = false;
			ProjectInfo.Exporting = false;
			if (m_bResumeWatcher) {
				ProjectInfo.Current.Watcher.Enabled = true;
			}
			m_templateDialog?.Destroy();
			m_warningDialog?.Destroy();
			PluginManager.DeactivateModule(GetType(), this);
		}


		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		~YYZExporterModule() {
			this.Dispose(false);
		}

		private bool m_disposed;

		/// <summary>
		/// Only records that disposal happened; later calls return at once.
		/// </summary>
		private void Dispose(bool _alsoManaged) {
			if (m_disposed) {
				return;
			}

			m_disposed = true;
		}
	}
}
