/*
 * Exports the open project as a .yyz archive, either to a path the user picks or as a template
 * inside a folder named after the template. Initialise chooses the route: the "template" parameter
 * goes through ExportTemplate and SelectTemplateName, and otherwise a save dialog passes its path
 * to ExportYYZ. ExportYYZ pauses source control and the file watcher, then saves a copy of the
 * project into a new temp folder. When that save finishes, CompressYYZ restores the project path
 * and DoCompression zips the temp folder on a background task. Progress and completion are passed
 * back through WindowManager callbacks, and the finishing paths call Deactivate to restore state
 * and unload the module.
 */
using System;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.FileAPI;
using CorePlugins.Attributes;
using Core.CoreOS.FileAPI;

namespace SolbeTec.Plugins.MiscPlugins
{
	// Module responsible for exporting YYZ from IDE
	[global::CorePlugins.Attributes.Module("YYZ Exporter", "Does all YYZ exporting")]
	internal class YYZExporterModule : IProvideIDE, IDisposable, IShortcutContext
	{
		/// <summary>
		/// Target archive path; CompressYYZ treats an empty string as an invalid path and aborts.
		/// </summary>
		public string m_exportPath = "";
		/// <summary>
		/// Temp folder holding the saved project copy that DoCompression zips into m_exportPath.
		/// </summary>
		public string m_tempPath = "";

		/// <summary>
		/// Recorded by ExportYYZ before the temp save, so CompressYYZ can point the project back at
		/// it; it stays null if ExportYYZ never ran.
		/// </summary>
		private string m_originalProjectPath = null;

		/// <summary>
		/// Only read by SendProjectExportedAnalytic, to report "Template" instead of "YYZ".
		/// </summary>
		private bool m_bTemplateExport = false;

		/// <summary>
		/// Set by ExportYYZ and cleared by Deactivate; the template dialog's destroy handler reads
		/// it to decide whether to deactivate.
		/// </summary>
		private bool m_bExporting = false;

		/// <summary>
		/// Static, so it is shared by every instance; OnDestroyed handlers reset it to null.
		/// </summary>
		private static ConfirmDialog m_templateDialog = null;

		private static ConfirmDialog m_warningDialog = null;

		private ModulePackage ide;

		/// <summary>
		/// Remembers whether the watcher was on, so Deactivate re-enables it only in that case.
		/// </summary>
		private bool m_bResumeWatcher;

		//-------------------------------------------------------------------------
		public ModulePackage Package 
		{
			get { return ide; }
		}

		//-------------------------------------------------------------------------
		// Called immediately after instantiation to initialise module package
		public void Initialise(ModulePackage _ide)
		{
			// Deactivate runs here before ide is assigned.
			if (ProjectManager.Current == null) 
			{
				// No project to export so close module
				Deactivate();
				return;
			}

			ide = _ide;

			// Template mode starts only when the first parameter is exactly the string "template".
			if (null != _ide.Params && _ide.Params.Length > 0 && _ide.Params[0] is string && "template" == ((string)_ide.Params[0])) 
			{
				// Export the project as a template
				ExportTemplate();
				return;
			}

			ISaveFileDialog dialog = FileSystem.SaveFileDialog();
			dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Export", new object[] { "YYZ" }), "*.yyz"));
			dialog.FileName = MacroExpansion.Expand("${project_name}");

			// The first callback receives the chosen path in _a; the second runs when the dialog
			// is cancelled.
			dialog.ShowDialog((_a, _b) =>
			{
				string outputPath = (string)_a;
				ExportYYZ(outputPath);
			},
				(_a, _c, _b) =>
				{
					Log.WriteLine(eLog.Default, "YYZ Export: No project selected");
					
					Deactivate();
				});
		}

		//-------------------------------------------------------------------------
		private void ExportYYZ(string _exportPath)
		{
			m_bExporting = true;

			m_exportPath = _exportPath;

			// Create temp folder
			Random random = new Random();
			// Keeps drawing random folder names under the temp directory until DirectoryExists
			// returns -3, the only result that ends the loop.
			m_tempPath = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", random.Next().ToString())));
			while ((int)FileSystem.DirectoryExists(m_tempPath).wait() != -3)
				m_tempPath = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", random.Next().ToString())));

			FileSystem.CreateDirectory(m_tempPath).wait();

			// The temp project file takes the export file's name, for example exporting to
			// Game.yyz saves <temp>\Game.yyp.
			string tempProjectPath = RalvoVel.Combine(m_tempPath, RalvoVel.GetFileNameWithoutExtension(this.m_exportPath) + ".yyp");
			m_originalProjectPath = ProjectInfo.Current.pathToYYP;
			Log.WriteLine(eLog.Default, "YYZ Export: Saving temporarily to: " + tempProjectPath);

			// Stays paused until CompressYYZ fails or OnCompressEnd runs.
			Core.Utils.SourceControl.SourceControl.Pause();

			// Disable file watcher while saving
			ProjectInfo.Exporting = true;
			m_bResumeWatcher = ProjectInfo.Current.Watcher.Enabled;
			if (m_bResumeWatcher)
				ProjectInfo.Current.Watcher.Enabled = false;

			// The handler is registered on OnProjectSaved before save_project is issued, so
			// CompressYYZ runs once, after the temp-path save reports its result.
			IDE.SaveProjectIncremental((bool _success) =>
			{
				IDE.OnProjectSaved.DoOnce((_success, _e) => CompressYYZ(_success));
				Command.execute("save_project", new object[] { tempProjectPath, m_originalProjectPath, false });
			});
		}

		//-------------------------------------------------------------------------
		void SelectTemplateName()
		{
			ISaveFileDialog dialog = FileSystem.SaveFileDialog();
			string templateFilterDesc = Language.GetString("FileFilters_TemplateExport");
			string templateFolder = MacroExpansion.Expand("${my_template_projects_directory}");
			dialog.Filters.Add(new Tuple<string, string>(templateFilterDesc, "*.yyz"));
			dialog.FileName = MacroExpansion.Expand("${project_name}");
			dialog.InitialDirectory = templateFolder;
			
			// Removes any overwrite prompt left from an earlier attempt.
			m_warningDialog?.Destroy();
			dialog.ShowDialog((_a, _b) =>
			{
				string exportYYZFilePath = (string)_a;
				string templateName = RalvoVel.GetFileNameWithoutExtension(exportYYZFilePath);
				string templateTopDir = RalvoVel.GetDirectoryName(exportYYZFilePath);
				// The template gets its own subfolder, for example choosing D:\T\Foo.yyz exports
				// to D:\T\Foo\Foo.yyz.
				string templateProjectDir = RalvoVel.Combine(templateTopDir, templateName);

				string exportPath = RalvoVel.Combine(templateProjectDir, templateName + ".yyz");

				Action exportTemplate = () =>
				{
					FileIO.CreateFolder(templateProjectDir);

					// The folder is checked after creation; if it is still missing, a warning is
					// shown and no export happens.
					if (FileIO.CheckFolderExists(templateProjectDir) == false)
					{
						MessageDialog.ShowWarning("Error_CreateNewProjectTitle", "Error_CreateNewProjectMessage");
						return;
					}

					TemplateProjects.WriteTemplateInfo(templateProjectDir, templateName);

					// Export starts before the dialogs close, so m_bExporting is already true when
					// the template dialog's destroy handler runs.
					ExportYYZ(exportPath);

					m_templateDialog?.Close();
					m_warningDialog?.Destroy();
				};

				// check file doesn't already exist
				if (FileIO.CheckFileExists(exportPath))
				{
					ConfirmDialog dlg = ConfirmDialog.ShowDialog(
						"OKCancelDialog",
						(_result) =>
						{
							if (_result == ConfirmDialog.eResult.OK)
							{
								exportTemplate();
							}
						},
						"TemplateExport_OverwriteMsg",
						"TemplateExport_Overwrite_Title",
						null,
						true,
						-1,
						new string[1] { templateName }
					);
					if (dlg != null)
					{
						dlg.Button_Yes.LocalisedLabel = "TemplateExport_Overwrite";
						m_warningDialog = dlg;
						// Clears the static field whenever this prompt is destroyed.
						m_warningDialog.OnDestroyed.DoEveryTime((GUIBase _g) => { m_warningDialog = null; });
					}

				}
				else
				{
					exportTemplate();
				}
			},
			(_a, _c, _b) => { });
		}

		//-------------------------------------------------------------------------
		private void ExportTemplate()
		{
			m_bTemplateExport = true;

			// Close template confirmation window, if it is still open
			if (m_templateDialog != null) 
			{
				m_templateDialog.Destroy();
				m_templateDialog = null;
			}

			m_warningDialog?.Destroy();

			bool bNeedsEdit = false;
			GMMainOptions mainOptions = ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions();
			if (mainOptions != null)
			{
				string templateIcon = mainOptions.option_template_icon;
				string templateImage = mainOptions.option_template_image;
				// Info counts as incomplete when the description is empty, or when the icon or
				// image is null or still starts with ${base_options_dir}.
				if (String.IsNullOrEmpty(mainOptions.option_template_description) ||
					templateIcon == null || templateIcon.StartsWith("${base_options_dir}") ||
					templateImage == null || templateImage.StartsWith("${base_options_dir}"))
				{
					bNeedsEdit = true;
				}
			}

			// Complete template info skips the prompt and goes straight to choosing a name.
			if (bNeedsEdit == false)
			{
				SelectTemplateName();
			}
			else
			{
				ConfirmDialog dialog = ConfirmDialog.ShowDialog(
					"YesNoBigButtonDialog",
					(_res) =>
					{
						switch (_res)
						{
							case ConfirmDialog.eResult.Yes:
								SelectTemplateName();
								break;

							case ConfirmDialog.eResult.No:
								// No opens the options editor focused on the template image
								// setting.
								Command.execute("open_options_editor", null, null, null, "game.Main Options.TemplateInfo.template_image");
								break;
						}

					},

					"Template_Export_Message",
					"Template_Export_Title",
					null,
					true
				);

				if (dialog != null)
				{
					dialog.Button_Yes.LocalisedLabel = "Template_Export";
					dialog.Button_No.LocalisedLabel = "Template_Export_EditInfo";
					// KeepOpen stops buttons from closing the dialog, so the No button closes it
					// itself, once.
					dialog.KeepOpen = true;
					dialog.Button_No.OnButtonClick.DoOnce(() =>
					{
						dialog.Close();
					});

					m_templateDialog = dialog;
					m_templateDialog.OnDestroyed.DoEveryTime((GUIBase _g) => 
					{ 
						m_templateDialog = null;
						if (!m_bExporting)
						{
							// Template dialog can get destroyed when dialog windows (like a save dialog) cause a rebuild of resource editors. If we aren't also doing an export then we should deactivate.
							Deactivate();
						}
					});
				}

			}
		}

		//-------------------------------------------------------------------------
		public void CompressYYZ(bool _saveProjectSuccess)
		{
			// Restore project project path
			if (m_originalProjectPath != null)
			{
				// Runs whether or not the save succeeded, so the project never stays pointed at
				// the temp copy.
				ProjectInfo.AddProjectPath(ProjectInfo.Current, m_originalProjectPath);
				ProjectInfo.Current.name = RalvoVel.GetFileNameWithoutExtension(m_originalProjectPath);
			}

			if (_saveProjectSuccess)
			{
				if (m_exportPath == "")
				{
					MessageDialog.ShowWarning("yyzexport_message", "yyzexport_failed");
					StudioConsole.WriteLine("YYZExport - invalid file path");

					Core.Utils.SourceControl.SourceControl.UnPause();
					Deactivate();
					return;
				}

				// remove previous version of file if necessary
				if ((int)FileSystem.FileExists(m_exportPath).wait() != -1)
					FileSystem.DeleteFile(m_exportPath).wait(); // This needs to be a sync call or the subsequent compression will take place before the delete

				DoCompression();

				// DoCompression returns as soon as the task starts, so this analytic is sent
				// before archiving finishes.
				SendProjectExportedAnalytic();
			}
			else
			{
				// A failed save skips compression, and the module unpauses and shuts down.
				Core.Utils.SourceControl.SourceControl.UnPause();
				Deactivate();
			}
		}

		//-------------------------------------------------------------------------
		private void SendProjectExportedAnalytic()
		{
			GMProject currentProject = ProjectInfo.Current;
			if (currentProject != null)
			{
				string projectName = MacroExpansion.Expand("${project_name}");
				string projectType = IDE.ProjectTypeName(currentProject.defaultScriptType);
				string exportType = m_bTemplateExport ? "Template" : "YYZ";
				string[] analyticParams = new string[] { "project_type", projectType, "project_name", projectName, "export_type", exportType };

				IDE.Analytics_Send("export_project", analyticParams);
			}
		}

		//-------------------------------------------------------------------------
		void DoCompression()
		{
			// Runs on the calling thread, so input is blocked before the worker starts.
			OnCompressBegin();

			// Archiving is processor intensive so putting it on another thread
			Task t = new Task(() =>
			{
				try
				{
					Log.WriteLine(eLog.Default, "YYZ Export: Compressing " + this.m_tempPath + " to " + this.m_exportPath);
					string error = "";
					// OnProgress is called from the worker; a failure is reported on the next
					// OnPostInput pass rather than from this thread.
					if (ZipUtil.CompressDirectoryToZip(this.m_exportPath, this.m_tempPath, OnProgress, ref error) == false)
					{
						WindowManager.OnPostInput.DoOnce(
							() =>
							{
								MessageDialog.ShowWarning("yyzexport_message", "yyzexport_failed"); 
								StudioConsole.WriteLine(error);
							});
					}
					else
					{
                        // On success, the folder that contains the archive is opened.
                        FileSystem.OpenLocation(RalvoVel.GetDirectoryName(this.m_exportPath));
					}
				}
				catch (Exception ex)
				{
					// Exceptions are only logged, with no dialog; OnCompressEnd still runs after
					// both the success and the failure branches.
					Log.WriteLine(eLog.Default, "YYZ Export: Compression failed " + ex.ToString());
				}
				OnCompressEnd();
			});

			t.Start();
		}

		//-------------------------------------------------------------------------
		public void OnCompressBegin()
		{
			IDE.BlockInput();
			IDE.WindowManager.UpdateProgressBar("Archiving", 0, false, new string[] { });
		}

		//-------------------------------------------------------------------------
		public void OnProgress(float _progress)
		{
			// Called from the worker thread, so each update is queued for the next pre-process
			// pass.
			WindowManager.OnPreProcess.DoOnce((_dt) =>
			{
				IDE.WindowManager.UpdateProgressBar("Archiving", _progress, false, new string[] { });
			});
		}

		//-------------------------------------------------------------------------
		public void OnCompressEnd()
		{
			WindowManager.OnPreProcess.DoOnce((_dt) =>
			{
				// Sets the bar to -1, then completes it; input is unblocked and source control
				// unpaused in the same queued callback.
				IDE.WindowManager.UpdateProgressBar("Archiving", -1, false, new string[] { });
				IDE.WindowManager.CompleteProgressBar("Archiving");
				IDE.UnblockInput();

				Deactivate();

				Core.Utils.SourceControl.SourceControl.UnPause();
			});
		}

		//-------------------------------------------------------------------------
		private void Deactivate()
		{
			// Resets the shared export flag so the project no longer reports an export in
			// progress.
			m_bExporting = false;

			ProjectInfo.Exporting = false;
			if (m_bResumeWatcher)
				ProjectInfo.Current.Watcher.Enabled = true;

			m_templateDialog?.Destroy();
			m_warningDialog?.Destroy();

			// Hands the module back to the manager for unloading.
			PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
		}

		#region IDisposable
		private bool m_disposed = false;
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~YYZExporterModule()
		{
			Dispose(false);
		}

		private void Dispose(bool _alsoManaged)
		{
			// Dispose only sets the flag, so repeated calls return here without doing anything.
			if (m_disposed == true) return;
			m_disposed = true;
		}
		#endregion
	}
}
