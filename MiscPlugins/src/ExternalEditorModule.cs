/*
 * Opens the sprite or sound passed in the module parameters in an external program chosen from
 * machine preferences, then deactivates the module. For sprites, the sprite type picks both the
 * preference key and the associated file. Spine sprites first go through SetupSpineProject and an
 * awaited export run before the editor starts, with progress shown through OnPostLayout callbacks.
 * Without a usable editor, bitmaps and sounds fall back to the shell's associated application,
 * while other sprite types show a warning and open the preferences. Launch failures show an error
 * dialog whose closing deactivates the module.
 */
using System;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;

namespace SolbeTec.Plugins.MiscPlugins
{
	[global::CorePlugins.Attributes.Module("External editor controller", "Handles spawning of external editors for sprites and sounds")]
	class ExternalEditorModule : IProvideIDE, IShortcutContext, IDisposable
	{
		#region Members

		private bool disposed = false;

		#endregion

		public ModulePackage Package { get; private set; }

		public void Initialise(ModulePackage _ide)
		{
			Package = _ide;

			// Stays true unless a launch failure is caught, in which case ShowError's close
			// handler does the deactivation instead.
			var deactivate = true;

			if (_ide.Params != null)
			{
				// Only element 0 of Params is inspected, and it is tested both as a GMSprite and
				// as a GMSound below.
				var spr = ((object[])_ide.Params)[0] as GMSprite;
				if (spr != null)
				{
					string editor = null;
					if (spr.type == eGMSpriteType.SWF)
						editor = PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.SWF_Editor");
					else if (spr.type == eGMSpriteType.Spine)
						editor = PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Spine_Editor");
					else if (spr.type == eGMSpriteType.Bitmap)
						editor = PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Bitmap_Editor");

					// SWF maps to the SWF file, Spine to its JSON, and any other type to the PNG;
					// only the first frame's first associated path is used, after macro expansion.
					var filetype = spr.type == eGMSpriteType.SWF ? eSpriteAssociatedFile.SWF : spr.type == eGMSpriteType.Spine ? eSpriteAssociatedFile.Json : eSpriteAssociatedFile.Png;
					string spritefile = MacroExpansion.Expand(spr.frames[0].adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(filetype)[0]);

					if (!string.IsNullOrEmpty(editor) && File.Exists(editor))
					{
						var spineArgs = "";
						if (spr.type == eGMSpriteType.Spine)
						{
							// A trial build of Spine gets a warning and the method returns here,
							// so nothing is launched and the deactivation at the end is not
							// reached.
							if (Path.GetFileName(editor).Contains("SpineTrial"))
							{
								ShowSpineTrialWarning();

								return;
							}
							else
							{
								ShowSpineImportWarning();

								// spritefile is passed by ref, so afterwards it names the .spine
								// project in the temp directory rather than the JSON file.
								spineArgs = SetupSpineProject(ref spritefile);
							}
						}
						else if (spr.type == eGMSpriteType.Bitmap)
						{
							ShowBitmapWarning();
						}

						_ = Task.Run(async () =>
						{
							// Only used for Spine projects
							CmdProcess cmd = null;

							// The path is quoted so a path containing spaces stays one argument.
							CmdProcess editorProc = new(editor, "\"" + spritefile + "\"", eOutputStream.None, true);

							if (spr.type == eGMSpriteType.Spine)
							{
								cmd = new(editor, spineArgs, eOutputStream.None, true);
								cmd.OnCompletion.DoOnce((_exitCode) =>
								{
									WindowManager.OnPostLayout.DoOnce(() =>
									{
										IDE.WindowManager.CompleteProgressBar("ExternalEditor");
									});
								});
								WindowManager.OnPostLayout.DoOnce(() =>
								{
									IDE.WindowManager.UpdateProgressBar("ExternalEditor", 0.5f);
								});
							}

							try
							{
								if (spr.type == eGMSpriteType.Spine)
								{
									// The export run is awaited so the editor only opens the
									// project once it exists; the editor process itself is not
									// awaited.
									await cmd.RunAsync(false, RalvoVel.GetDirectoryName(editor));
								}
								_ = editorProc.RunAsync(false, RalvoVel.GetDirectoryName(editor));
							}
							catch (Exception e)
							{
								deactivate = false;
								ShowError(editor);
								YYDebug.PrintException("Failed to run external editor " + editor, e);
								WindowManager.OnPostLayout.DoOnce(() =>
								{
									IDE.WindowManager.CompleteProgressBar("ExternalEditor");
								});
							}
						});
					}
					else
					{
						// With no editor set or the editor file missing, bitmaps still open via
						// the OS file association, while SWF and Spine sprites only get a warning.
						if (spr.type == eGMSpriteType.Bitmap)
						{
							OpenInAssociatedApplication(spritefile);
						}
						else
						{
							ShowNoEditorWarning(spr.type.ToString());
						}
					}
				}

				var snd = ((object[])_ide.Params)[0] as GMSound;
				if (snd != null)
				{
					string editor = null;
					editor = PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Sound_Editor");

					string sndpath = MacroExpansion.Expand(snd.adapter<GMSoundAdapter>().GetSoundPath());
					// If the sound file is missing, nothing is shown and the module is deactivated
					// straight away.
					if (FileIO.CheckFileExists(sndpath))
					{
						if (!string.IsNullOrEmpty(editor) && File.Exists(editor))
						{
							CmdProcess editorProc = new CmdProcess(editor, "\"" + sndpath + "\"", eOutputStream.None, true);
							try
							{
								editorProc.RunAsync(false, RalvoVel.GetDirectoryName(editor));
							}
							catch (Exception e)
							{
								deactivate = false;
								ShowError(editor);
								YYDebug.PrintException("Failed to run external editor " + editor, e);
							}
						}
						else
						{
							OpenInAssociatedApplication(sndpath);
						}
					}
				}
			}

			//the editor has been opened so the time has come to close this thing off
			if (deactivate)
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
		}

		/// <summary>
		/// Builds the export arguments and redirects the file to open. For
		/// "proj/spr_hero/spr_hero.json", name is "spr_hero", the project is
		/// "${temp}/spr_hero/spr_hero.spine", the atlas is "proj/spr_hero/spr_hero.atlas" and
		/// images go to "${temp}/spr_hero/Images". Image extraction is added only when the atlas
		/// exists and Images does not; project creation is added only when the .spine is missing.
		/// If both already exist, args is just "-v ".
		/// </summary>
		private string SetupSpineProject(ref string _spritefile)
		{
			// arguments to pass to the export tool
			string args = "-v ";

			string filepath = _spritefile;

			string folder = RalvoVel.GetDirectoryName(filepath);
			string name = RalvoVel.GetFileNameWithoutExtension(filepath);
			string temp_folder = MacroExpansion.Expand("${temp_directory}");

			// Create the project spine path
			string spineprojectpath = RalvoVel.Combine(temp_folder, name, name + ".spine");

			// Project asset Images folder and texture atlas
			string atlasfilepath = RalvoVel.Combine(folder, name + ".atlas");
			string assetsfolder = RalvoVel.Combine(temp_folder, name, "Images");

			// Only extract images etc on a new project
			if (File.Exists(atlasfilepath) && !Directory.Exists(assetsfolder))
			{
				// Add on an extra argument to the Spine project creation
				args += "-i \"" + folder + "\" -o \"" + assetsfolder + "\" -c \"" + atlasfilepath + "\"";
			}

			if (!File.Exists(spineprojectpath))
			{
				args += " -i \"" + filepath + "\" -o \"" + spineprojectpath + "\" " + "-r \"" + RalvoVel.GetFileName(folder) + "\"";
			}

			// Say where to open our external editor on
			_spritefile = spineprojectpath;

			return args;
		}

		private void ShowError(string path)
		{
			Window win = MessageDialog.ShowWarning(
				"Dialog_Error",
				"ExternalEditor_FailedToOpen",
				new string[] { path },
				true);
			// Closing the error dialog is what deactivates the module after a failed launch.
			win.OnCloseBegin.DoEveryTime(() => PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this));
		}

		private void ShowBitmapWarning()
		{
			MessageDialog.ShowWarning(
					"Dialog_Warning",
					"ExternalEditor_Bitmap_Warning",
					null,
					true,
					"machine.General Settings.Paths.External Editors.Bitmap_Editor_Warning");
		}

		private void ShowSpineImportWarning()
		{
			MessageDialog.ShowWarning(
					"Dialog_Warning",
					"ExternalEditor_SpineImport_Warning",
					null,
					true,
					"machine.General Settings.Paths.External Editors.Spine_Import_Warning");
		}

		private void ShowNoEditorWarning(string sprite_type)
		{
			MessageDialog.ShowWarning(
					"Dialog_Warning",
					"ExternalEditor_NoEditor_Warning",
					new string[] { sprite_type },
					true);

			// Opens the preferences tree at the External Editors node so a path can be set.
			Command.execute("open_prefs_tree", "machine.General Settings.Paths.External Editors");
		}

		private void ShowSpineTrialWarning()
		{
			MessageDialog.ShowWarning(
					"Dialog_Warning",
					"ExternalEditor_SpineTrial_Warning",
					null,
					true);
		}

		/// <summary>
		/// UseShellExecute lets the OS choose the program from the file type; on failure the
		/// exception is logged and the warning is deferred to the next post-layout pass.
		/// </summary>
		public static void OpenInAssociatedApplication(string _file)
		{
			var startInfo = new ProcessStartInfo(_file)
			{
				UseShellExecute = true
			};

			try
			{
				Process.Start(startInfo);
			}
			catch (Exception e)
			{
				YYDebug.PrintException("Failed to open associated application for file: " + _file, e);
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					MessageDialog.ShowWarning("Dialog_Error", "ExternalEditor_AssociatedAppError");
				});
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Only records the disposed flag; there is nothing to release.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}
		~ExternalEditorModule()
		{
			Dispose(false);
		}
	}
}
