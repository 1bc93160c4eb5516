/*
 * Shows a clone dialog, starts an asynchronous clone to the chosen folder, then asks for a .yyp
 * project inside the clone and reopens the IDE on it. The picked path is passed through the static
 * m_path: the file dialog callback writes it, and a Tick command registered on ide_tick reads it,
 * closes the current project, opens the new one and unregisters itself. The window reference is
 * static and cleared when the window is destroyed.
 */
using System;
using System.Collections.Generic;
using global::CorePlugins.Attributes;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.SourceControlGit
{
	[global::CorePlugins.Attributes.Module("GIT Clone", "Clones a GIT repository")]
	public class SourceControlGitClone : IProvideIDE, IDisposable, IShortcutContext
	{
		private ModulePackage m_ide;
		private static Window m_window;
		private FileInputGadget m_clonepath;
		private TextBox m_url;

		public ModulePackage Package
		{
			get
			{
				return m_ide;
			}
		}

		#region set up whether shortcuts are valid when interacting with the IDE Windows

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool disposed = false;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}

		~SourceControlGitClone()
		{
			Dispose(false);
		}
		#endregion

		private static string m_path = "";
		/// <summary>
		/// Zero means no tick command is registered; Tick resets it after use.
		/// </summary>
		private static long tick_id = 0L;

		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;

			m_window = m_ide.WindowManager.CreateLayout("SourceControlGitClone")[0] as Window;
			m_window.FindGadget<Button>("ok_button", true).OnButtonClick.DoEveryTime(Ok_OnClick);
			m_window.FindGadget<Button>("cancel_button", true).OnButtonClick.DoEveryTime(Cancel_OnClick);
			m_clonepath = m_window.FindGadget<FileInputGadget>("clone_path", true);
			m_clonepath.FolderOnly = true;
			m_clonepath.ShowNewFolder = true;
			m_url = m_window.FindGadget<TextBox>("url_text", true);

			m_window.OnDestroyed.DoEveryTime(delegate (GUIBase _window)
			{
				// Destroying the window also deactivates this module instance.
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(SourceControlGitClone), this);
				m_window = null;
			});

			m_ide.WindowManager.AddWindow(m_window);
			m_ide.WindowManager.SetFocus(m_window);

			// Registers the tick only once, even if the dialog is opened again before a project
			// has been picked.
			if (tick_id == 0)
			{
				tick_id = Command.add(new CommandCall_NoReturn(Tick), "ide_tick", "Tick the SourceControlGitClone interface",
					"Tick the SourceControlGitClone interface");
			}
		}

		private void Ok_OnClick()
		{
			string url = m_url.Text;
			string destination = m_clonepath.Text;

			// Kick off a command to do the clone
			SourceControlAction action = new SourceControlAction("Git:CloneRepository");
			action.CloneRepository(url, destination);

			// Open the newly cloned project at the end of the clone
			action.OnCompleted.DoEveryTime(delegate(string _description, object _userdata)
			{
				OpenClonedProject(destination);
			});

			// Perform an async action so that the dialog box can close
			action.End(true);

			m_window.Close(eWindowCloseReason.Confirm);
		}

        public static void OpenClonedProject(string _path)
		{
			WindowManager.OnPostLayout.DoOnce(
                delegate
                {
					// Single selection filtered to .yyp files, starting in the clone folder; with
					// MultiSelect off the result is cast straight to a string.
					var fileOpen = FileSystem.OpenFileDialog();
					fileOpen.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_YYP"), "*.yyp"));
					fileOpen.MultiSelect = false;
					fileOpen.InitialDirectory = _path;
					fileOpen.ShowDialog(
						delegate (object _result, object _userData)
						{
							lock (m_path)
							{
								m_path = (string)_result;
							}
						},
						delegate (global::Core.CoreOS.FileAPI.FileError res, String _message, object _userData)
						{
							Log.WriteLine(eLog.Default, "Git Clone: No project selected");
						}
					);
				}
			);
		}

		private void Cancel_OnClick()
		{
			m_window.Close(eWindowCloseReason.Confirm);
		}

		private void ChooseFolder_OnClick()
		{
			var fileOpen = FileSystem.OpenFileDialog();
			fileOpen.SelectFolder = true;
			fileOpen.InitialDirectory = FileSystem.PlatformSafePath(MacroExpansion.Expand("${my_projects_directory}"));
			fileOpen.ShowDialog(ChooseFolder_Success, ChooseFolder_Failed);
		}

		private void ChooseFolder_Success(object _result, object _userData)
		{
			// Folder selection returns a list, of which only the first entry is used.
			var results = _result as List<string>;
			m_clonepath.Text = results[0];
		}

		private void ChooseFolder_Failed(global::Core.CoreOS.FileAPI.FileError _result, string _message, object _userData)
		{
			StudioConsole.WriteLine(eOutputStream.Output, _message);
		}

		public static void Tick()
		{
			lock (m_path)
			{
				// The path is copied first so the close callback opens it even after m_path is
				// reset. The command is then removed and tick_id zeroed so the next Initialise
				// registers a new tick.
				if ("" != m_path)
				{
					string openMe = m_path;
					IDE.CloseProject(
						delegate
						{
							IDE.OpenProject(openMe);
						}, true
					);
					m_path = "";
					Command.remove(tick_id);
					tick_id = 0L;
				}
			}
		}

		[PluginFunction("close_sourcecontrolgit_clone", "close_project_layout", "Close Source Control (Git) Clone", "function")]
		public void OnProjectClose()
		{
			// Closing the project layout also closes any open clone dialog.
			if (m_window != null)
			{
				m_window.Close(eWindowCloseReason.Confirm);
			}
		}
	}
}
