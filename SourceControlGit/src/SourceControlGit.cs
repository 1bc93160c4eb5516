/*
 * Builds and maintains the Git menu and exposes, as statics, the state of a single
 * SourceControlGitManager tied to the current project. Initialise creates that manager, loads
 * preferences, subscribes it and this class to IDE events, and registers it and a factory with
 * SourceControl before building the menu. Menu clicks save the project first, then run a
 * SourceControlAction, a command or a background task. Dialog requests from any thread are stored
 * in static fields under m_errorLock and shown later by Tick. Menu changes are deferred to the
 * post-layout pass: ResetMenu rebuilds and re-registers the menu, while SetMenuState only toggles
 * existing entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using global::CorePlugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Core;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.SourceControlGit.Preferences;

namespace SolbeTec.Plugins.SourceControlGit
{
	[global::CorePlugins.Attributes.Module("GIT Source Control", "Handles all GIT source control actions")]
	public class SourceControlGit : IProvideIDE, IDisposable, IShortcutContext
	{
		// Exposed statically, so that the GIT clone can use these, and to enable the GIT commit to know about the project which triggered it
		static private SourceControlGitManager sourceControlForActiveProject = null;
		/// <summary>
		/// These static accessors read straight through to the manager created in Initialise, so
		/// they are only usable after Initialise has run.
		/// </summary>
		internal static string RelativeProjectPath { get { return sourceControlForActiveProject._relativeProjectPath; } }
		internal static string RepoPath { get { return sourceControlForActiveProject._repoPath; } }

		// This is exposed so that the preferences plugin can alter the Git location directly
		public static SourceControlGitPreferences Preferences { get; private set; } = new SourceControlGitPreferences();

		public struct FileStatus
		{
			public string Status { get; private set; }
			public string Filename { get; private set; }

			/// <summary>
			/// Splits on tabs and keeps the first and last pieces. For example "M\tdocs/a.txt"
			/// gives Status "M" and Filename "docs/a.txt"; with three fields the middle one is
			/// dropped, and with no tab both properties hold the whole string.
			/// </summary>
			public FileStatus(string gitString)
			{
				string[] splits = gitString.Split('\t');
				Status = splits.First();
				Filename = splits.Last();
			}
		}

		public class Conflict
		{
			public string Filename { get; private set; }
			public string Sha { get; private set; }
			public string Ancestor { get; private set; }
			public string Ours { get; private set; }
			public string Theirs { get; private set; }
			public Conflict(string filename, string sha, string ancestor, string ours, string theirs)
			{
				Filename = filename;
				Sha = sha;
				Ancestor = ancestor;
				Ours = ours;
				Theirs = theirs;
			}
		}

		public class Commit
		{
			public string Sha { get; private set; }
			public string Author { get; private set; }
			public string Date { get; private set; }
			public string Message { get; private set; }
			/// <summary>
			/// Null gives an empty string and messages under 15 characters come back unchanged,
			/// even if they contain a newline. Longer ones are cut at the first newline, or at 15
			/// characters when there is none, then "..." is appended and the result trimmed.
			/// Example: "Fix crash\nMore detail" (21 characters) gives "Fix crash...".
			/// </summary>
			public string ShortMessage { get { 
					if (Message == null)
					{
						return string.Empty;
					}

					if (Message.Length < 15)
					{
						return Message;
					}

					var newlineIndex = Message.IndexOf('\n');
					if (newlineIndex > -1) 
					{
						return (Message.Substring(0, newlineIndex) + "...").Trim();
					}

					return (Message.Substring(0, 15) + "...").Trim();
				} 
			}
			public IEnumerable<FileStatus> FilesChanged { get; private set; }
			public Commit(string sha, string author, string date, string message, IEnumerable<FileStatus> filesChanged)
			{
				Sha = sha;
				Author = author;
				Date = date;
				Message = message;
				// A null list is replaced by an empty one, so FilesChanged is never null.
				FilesChanged = (filesChanged != null) ? filesChanged : new List<FileStatus>();
			}
		}

		public ModulePackage Package
		{
			get
			{
				return m_ide;
			}
		}

		public static IEnumerable<string> ModifiedFiles { get { return sourceControlForActiveProject._modifiedFiles; } }
		public static IEnumerable<string> AddedFiles { get { return sourceControlForActiveProject._addedFiles; } }
		public static IEnumerable<string> DeletedFiles { get { return sourceControlForActiveProject._deletedFiles; } }
		public static IEnumerable<string> DirtyFiles { get { return sourceControlForActiveProject._dirtyFiles; } }
		public static IEnumerable<string> StagedFiles { get { return sourceControlForActiveProject._stagedFiles; } }
		public static IEnumerable<Conflict> ConflictedFiles { get { return sourceControlForActiveProject._conflictedFiles; } }
		public static IEnumerable<Commit> Commits { get { return sourceControlForActiveProject._commits; } }
		public static bool ForceCommitState { get { return sourceControlForActiveProject.forceCommitState; } }

		internal static void WriteToConsole(string _message)
		{
			// Deferred to the next post-layout pass, so it can be called from background work.
			WindowManager.OnPostLayout.DoOnce(() => StudioConsole.WriteLine(eOutputStream.Output, _message));
		}

		public static void ShowNoGitProject(ModulePackage _ide)
		{
			// Only records the pending dialog; Tick shows it on the next IDE tick.
			lock (m_errorLock)
			{
				m_errorTitle = "SourceControlGit_NoRepoTitle";
				m_errorMessage = "SourceControlGit_NoRepoMessage";
				m_errorWarning = true;
			}
		}

		public static void ShowNoAuthentication()
		{
			lock(m_errorLock)
			{
				m_errorTitle = "SourceControlGit_NeedIdentity";
				m_errorMessage = "SourceControlGit_NeedCredentials";
				m_errorWarning = true;
			}
		}

		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;
			// The manager resolves its project lazily through this delegate, so it follows
			// whichever project is current.
			sourceControlForActiveProject = new SourceControlGitManager(
				delegate ()
				{
					return ProjectManager.Current;
				}
			);

			Preferences = PreferencesManager.Get<SourceControlGitPreferences>();

			// Reloads preferences and refreshes the menu whenever any changed preference key
			// contains the Git section name.
			PreferencesManager.OnChange.DoEveryTime((List<string> _changes) => 
			{
				if (_changes.Any(_pref => _pref.Contains("Source Control (Git)")))
				{
					Preferences = PreferencesManager.Get<SourceControlGitPreferences>();
					MenuStateUpdate();
				}
			});

			IDE.OnProjectClosed.DoEveryTime(sourceControlForActiveProject.OnProjectClosed);
			sourceControlForActiveProject.OnRequestedMenuStateUpdate.DoEveryTime(MenuStateUpdate);
			sourceControlForActiveProject.OnRequestedResetMenu.DoEveryTime(ResetMenu);
			IDE.OnLicenseChanged.DoEveryTime(sourceControlForActiveProject.ListenToMainOptions);
			IDE.OnProjectSaved.DoEveryTime(OnProjectSaved);

			// Must come after the manager exists and its events are wired, and before ResetMenu,
			// which reads the manager's state.
			SourceControl.InitialiseSourceControlPlugin(
				(ISourceControl) sourceControlForActiveProject, sourceControlFactoryMethod
			);
			ResetMenu();
			
		}

		private void OnProjectSaved(bool _success, Exception _serialiseException)
		{
			// A full status refresh after each successful save keeps the dirty and staged lists,
			// and so the commit entry, up to date.
			if (_success && sourceControlForActiveProject.ActiveForProject)
			{
				sourceControlForActiveProject.status(SourceControl.STATUS_ALL);
			}
		}

		ISourceControl sourceControlFactoryMethod()
		{
			// Managers made by this factory get a delegate returning null, so unlike the
			// active-project manager they are not bound to ProjectManager.Current.
			return new SourceControlGitManager(
				delegate()
				{
					return null;
				}
			);
		}

		[PluginFunction("menu_save_project_as", "", "about to save someplace else, which likely doesn't have a repository, so unlink now")]
		public void SaveProjectAsBegin()
		{
		}
		[PluginFunction("save_project_as_cancelled", "", "save project as cancelled, but still need to relink")]
		public void SaveProjectAsCancelled()
		{
		}

		[PluginFunction("save_project_as_complete", "", "be notified when a project is saved to a new location so we can relink ourselves")]
		public void SaveProjectAsComplete()
		{
			RelinkProjectAfterSaveAs();
        }
        private void RelinkProjectAfterSaveAs()
        {
            MenuStateUpdate();
        }

        [PluginFunction("source_control_git_project_load_start", "load_project_begin", "Trigger Git check on loading project")]
		public void OnProjectLoadBegin()
		{
			// Each of these hooks registers the load with the manager and then queues a menu
			// refresh.
			sourceControlForActiveProject.AddToProjectLoaded();
			MenuStateUpdate();

		}

		[PluginFunction("source_control_git_project_import_start", "import_project_begin", "Trigger Git check on importing project")]
		public void OnProjectImportStart()
		{
			sourceControlForActiveProject.AddToProjectLoaded();
			MenuStateUpdate();
		}

		[PluginFunction("source_control_git_project_new", "new_project", "Trigger Git check on new project")]
		public void OnProjectNew()
		{
			sourceControlForActiveProject.AddToProjectLoaded();
			MenuStateUpdate();
		}

        [PluginFunction("SourceControlGitTick", "ide_tick", "Source Control frame tick")]
		public void Tick()
		{
			lock (m_errorLock)
			{
				// A non-empty title marks a pending dialog. Success takes precedence over warning;
				// otherwise a plain MessageDialog is built and added to the window manager by
				// hand.
				if (string.Empty != m_errorTitle)
				{
					if (m_errorSuccess)
					{
						m_error = MessageDialog.ShowSuccess(m_errorTitle, m_errorMessage, m_errorMessageOptions);
					}
					else if (m_errorWarning)
					{
						m_error = MessageDialog.ShowWarning(m_errorTitle, m_errorMessage, m_errorMessageOptions);
					}
					else
					{
						m_error = new MessageDialog("MessageDialog", m_errorTitle, m_errorMessage, m_errorMessageOptions);
						m_ide.WindowManager.AddWindow(m_error);
					}

					if (m_error != null)
					{
						// Close listeners are only handed over when some exist, leaving the
						// dialog's own OnCloseComplete untouched otherwise.
						if (m_OnErrorCloseComplete.HasListeners)
						{
							m_error.OnCloseComplete = m_OnErrorCloseComplete;
						}
						m_ide.WindowManager.SetFocus(m_error);
						m_error = null;
					}

					// All pending fields are cleared so each queued message is shown exactly once.
					m_errorSuccess = false;
					m_errorWarning = false;
					m_errorTitle = string.Empty;
					m_errorMessage = string.Empty;
					m_errorMessageOptions = null;
				}

				if (m_retryRevertRevision)
				{
					// The flag is cleared before the confirm dialog opens so that later ticks do
					// not open it again. Yes reruns the revert synchronously with the stored
					// revision and paths; No queues an error that a later tick shows.
					m_retryRevertRevision = false;
					ConfirmDialog.ShowDialog(
						"YesNoDialog",
						delegate (ConfirmDialog.eResult _res)
						{
							if (_res == ConfirmDialog.eResult.Yes)
							{
								SourceControlAction action = new SourceControlAction("Git: Revert Revision");
								action.RevertRevision(m_retryRevisionString, m_retryRevisionPaths);
								action.End(false);
							}
							else
							{
								m_errorWarning = true;
								m_errorTitle = "SourceControlGit_Error";
								m_errorMessage = "SourceControlGit_ProjectBreakRetry";
							}
						}, "SourceControlGit_FileLock", "SourceControlGit_Error"
					);
				}

				if (m_retryRevertFiles)
				{
					// Same retry flow as above, but reverting only the stored paths.
					m_retryRevertFiles = false;
					ConfirmDialog.ShowDialog(
						"YesNoDialog",
						delegate (ConfirmDialog.eResult _res)
						{
							if (_res == ConfirmDialog.eResult.Yes)
							{
								SourceControlAction action = new SourceControlAction("Git: Revert Files");
								action.RevertPaths(m_retryRevisionPaths);
								action.End(false);
							}
							else
							{
								m_errorWarning = true;
								m_errorTitle = "SourceControlGit_Error";
								m_errorMessage = "SourceControlGit_ProjectBreakRetry";
							}
						}, "SourceControlGit_FileLock", "SourceControlGit_Error"
					);
				}
			}

		}

		[PluginFunction("update_source_control_menu", "update_scm", "update the source control menu state")]
		public void ResetMenu()
		{
			// An empty m_menuId means no menu has been registered yet, so there is nothing to
			// remove.
			if (string.Empty != m_menuId) 
			{
				m_ide.WindowManager.RemoveStaticMenu(m_menuId);
			}
			// Assumes the layout's first gadget is the MenuBar and its first stacked gadget the
			// entry that gets registered. Each rebuild yields fresh entries, so callbacks are
			// attached anew rather than stacking on old ones.
			MenuBar menuBar = m_ide.WindowManager.CreateLayout("SourceControlGitMenu")[0] as MenuBar;
			MenuBarEntry menu = menuBar.StackedGadgets[0] as MenuBarEntry;
			CreateMenuEntries(menuBar);
			AttachCallbacks();
			SetMenuState();

			m_menuId = menu.MenuBarEntryID;
			m_ide.WindowManager.RegisterStaticMenu(menu);
		}

		#region attach callbacks to menu items

		private void AttachCallbacks()
		{
			AttachCallback(m_create, Menu_CreateRepository_OnClick);
			AttachCallback(m_clone, Menu_CloneRepository_OnClick);
			AttachCallback(m_push, Menu_Push_OnClick);
			AttachCallback(m_pull, Menu_Pull_OnClick);
			AttachCallback(m_commit, Menu_Commit_OnClick);
			AttachCallback(m_history, Menu_History_OnClick);
			AttachCallback(m_conflicts, Menu_Conflicts_OnClick);
		}

		protected void AttachCallback(MenuEntry entry, ButtonClick _callback)
		{
			// Entries missing from the layout are null and simply skipped.
			if (entry != null)
			{
				entry.OnButtonClick.DoEveryTime(_callback);
			}
		}
		#endregion

		#region set presence of menu items
		private void SetMenuState()
		{
			// Create is offered only once loading is complete, the project is active, and its
			// folder is not yet a repository; push, pull and history need the opposite. Clone
			// depends solely on Git being available and uses Deactivated, so it ignores
			// ActiveForProject.
			bool readyForGit = IDE.IsProjectLoadingComplete && !sourceControlForActiveProject.IsProjectFolderGitRepository && sourceControlForActiveProject.ActiveForProject;
			bool clonable = Preferences.IsGitAvailable;
			bool repoMenu = IDE.IsProjectLoadingComplete && sourceControlForActiveProject.IsProjectFolderGitRepository && sourceControlForActiveProject.ActiveForProject;
			// The null-conditional comparison is false when the list is null. Example: a
			// repository with 3 dirty files enables commit; with none, commit is enabled only if
			// ForceCommitState is set.
			bool commitable = ((DirtyFiles?.Count() > 0) || ForceCommitState);
			bool hasConflicts = ((ConflictedFiles?.Count() > 0));

			SetState(m_create, readyForGit);
			m_clone.Deactivated = !clonable;
			SetState(m_push, repoMenu);
			SetState(m_pull, repoMenu);
			SetState(m_commit, repoMenu && commitable);
			SetState(m_history, repoMenu);
			SetState(m_conflicts, repoMenu && hasConflicts);

            // Trigger the pending modification checks once there are no conflicts left
            if (!hasConflicts)
            {
                ProjectManager.CheckForPendingModifications();
            }

			m_ide.WindowManager.ThrowMenuUpdated(m_ide.WindowManager.GetDesktopDetails());
		}

		private void SetState(MenuEntry entry, bool activated)
		{
			if (entry != null)
			{
				// An inactive manager forces every entry off whatever the requested state.
				if (sourceControlForActiveProject.ActiveForProject)
				{
					entry.Active = activated;
				}
				else
				{
					entry.Active = false;
				}
			}
		}
		#endregion

		#region initialise menu items

		private void CreateMenuEntries(MenuBar menuBar)
		{
			// With no menu bar the previously fetched entries are kept.
			if (menuBar == null)
			{
				return;
			}
			m_create = menuBar.RetrieveMenuEntry("menu_create");
			m_clone = menuBar.RetrieveMenuEntry("menu_clone");
			m_push = menuBar.RetrieveMenuEntry("menu_push");
			m_pull = menuBar.RetrieveMenuEntry("menu_pull");
			m_commit = menuBar.RetrieveMenuEntry("menu_commit");
			m_history = menuBar.RetrieveMenuEntry("menu_history");
			m_conflicts = menuBar.RetrieveMenuEntry("menu_conflicts");
		}

		#endregion

		#region menu item function callbacks

		private void Menu_CreateRepository_OnClick()
		{
			// Need to save the current project before we create the repository, so we can do this happily
			IDE.SaveProjectIncremental(delegate(bool _success, Exception _serialiseException)
			{
				// If we couldn't save successfully, don't even attempt to create the repository, leave the same menu option available for them to retry when they fix the issue
				if (!_success)
				{
					return;
				}

				// Resave was successful - let's create our repository
				SourceControlAction action = new SourceControlAction("Git:CreateRepository");
				// The project_dir macro is expanded and made platform-safe so the repository is
				// rooted at the project folder.
				action.CreateRepository(FileSystem.PlatformSafePath(MacroExpansion.Expand("${project_dir}")));
				action.End();

				// Status yields information on dirty and synced files
				action = new SourceControlAction("Git:Status");
				action.Status(SourceControl.STATUS_ALL);
				action.End();

				// Run the SourceControlGitStatus plugin command directly
				Command.execute("source_control_git_status");
			});
		}

		private void Menu_CloneRepository_OnClick()
		{
			Command.execute("source_control_clone");
		}

		private void Menu_Push_OnClick()
		{
			// Save the project then push
			IDE.SaveProjectIncremental(delegate(bool _success, Exception _serialiseException)
			{
				// If we couldn't save successfully, don't even attempt to push, leave the same menu option available for them to retry when they fix the issue
				if (!_success)
				{
					return;
				}

				// Now we're done - do our push
				Task pushTask = new Task(delegate()
				{
					ProjectInfo.Current.Watcher.ClearAllIgnoredResources();
					sourceControlForActiveProject.push();
				});
				pushTask.Start();

			});
		}

		private void Menu_Pull_OnClick()
		{
			IDE.SaveProjectIncremental(delegate(bool _success, Exception _serialiseException)
			{
				// If we couldn't save successfully, don't even attempt to pull, leave the same menu option available for them to retry when they fix the issue
				if (!_success)
				{
					return;
				}

				// Now we're done - do our pull
				Task pullTask = new Task(delegate()
				{
					ProjectInfo.Current.Watcher.ClearAllIgnoredResources();
					sourceControlForActiveProject.pull();
					// Status is refreshed after the pull so dirty and conflict lists reflect what
					// was pulled.
					sourceControlForActiveProject.status(SourceControl.STATUS_ALL);
				});
				pullTask.Start();

			});
		}

		private void Menu_Commit_OnClick()
		{
			// Save then commit
			IDE.SaveProjectIncremental(delegate(bool _success, Exception _serialiseException)
			{
				// If we couldn't save successfully, don't even attempt to commit, leave the same menu option available for them to retry when they fix the issue
				if (!_success)
				{
					return;
				}
				Command.execute("source_control_commit");
			});
		}

		private void Menu_History_OnClick()
		{
			// An inactive project queues the no-repository warning instead of opening the log.
			if (!sourceControlForActiveProject.ActiveForProject)
			{
				ShowNoGitProject(m_ide);
				return;
			}

			SourceControlAction action = new SourceControlAction("SourceControlAction:History_OnClick");
			action.ShowLog("");
			action.End();
		}

		private void Menu_Conflicts_OnClick()
		{
			if (!sourceControlForActiveProject.ActiveForProject)
			{
				ShowNoGitProject(m_ide);
				return;
			}
			Command.execute("source_control_conflicts");
		}

		#endregion

		public void MenuStateUpdate()
        {
			// Runs after layout. If the entries were never fetched (m_create is null) the whole
			// menu is rebuilt instead of just toggled.
			WindowManager.OnPostLayout.DoOnce(
				delegate
				{
					if (m_create != null)
					{
						SetMenuState();
					}
					else
					{
						ResetMenu();
					}
				}
			);
		}

		private string m_menuId = string.Empty;

		#region set up whether shortcuts are valid when interacting with the IDE Windows
		public void Dispose()
		{
			// Force removal of our event from IDE, just in case we're destroyed out of order from the IDE
			IDE.OnProjectClosed.Remove(sourceControlForActiveProject.OnProjectClosed);
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool disposed = false;

		/// <summary>
		/// Managed cleanup runs only on explicit Dispose: it stops watching option_sci_usesci on
		/// the current project's main options, if any. The disposed flag makes repeat calls no-ops.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					GMMainOptions mainOptions = ProjectManager.Current?.GetOptions<GMMainOptions>();
					if (mainOptions != null)
					{
						mainOptions.StopWatchingForChange(sourceControlForActiveProject.IsSCIEnabled, "option_sci_usesci");
					}
				}
				disposed = true;
			}
		}

		~SourceControlGit()
		{
			// The finalizer path skips managed cleanup, because other objects may already be gone.
			Dispose(false);
		}
        #endregion

        #region Variables
		/// <summary>
		/// Static so the static dialog helpers and Tick share one IDE package.
		/// </summary>
		private static ModulePackage m_ide;
		private MenuEntry m_create;
		private MenuEntry m_clone;
		private MenuEntry m_push;
		private MenuEntry m_pull;
		private MenuEntry m_commit;
		private MenuEntry m_history;
		private MenuEntry m_conflicts;
		/// <summary>
		/// The m_error* and m_retry* statics are shared between the static request methods and
		/// Tick, and are read and written under this lock.
		/// </summary>
		private static object m_errorLock = new object();
		private static MessageDialog m_error = null;
		private static string m_errorTitle = string.Empty;
		private static string m_errorMessage = string.Empty;
		private static string[] m_errorMessageOptions = null;
		private static bool m_errorWarning = false;
		private static bool m_errorSuccess = false;
		/// <summary>
		/// Handed to each shown dialog only when it has listeners.
		/// </summary>
		private static WeakEventStruct<Window.OnCloseDelegate> m_OnErrorCloseComplete = new WeakEventStruct<Window.OnCloseDelegate>();
		private static bool m_retryRevertRevision = false;
		private static bool m_retryRevertFiles = false;
		private static string m_retryRevisionString = string.Empty;
		private static List<string> m_retryRevisionPaths = null;
        #endregion
    }
}
