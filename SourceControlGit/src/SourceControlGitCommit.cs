/*
 * Runs the Git commit window: a staged list and an unstaged list, each shown 100 entries per page,
 * with buttons to stage and unstage files, context-menu entries to revert or delete unstaged
 * files, and a commit button. Every action that changes the repository ends by calling StatusAll,
 * which starts a status action and then locks the buttons and empties both lists. StatusUpdate,
 * registered under the source_control_status_complete name, refills the static path and status
 * lists from SourceControlGit, schedules the buttons to be unlocked and the page labels refreshed,
 * and raises the two change flags. Tick later rebuilds only the visible rows, after the next
 * render of each list. All window state is static, so only one window can be open at a time.
 */
using global::CorePlugins.Attributes;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.SourceControlGit
{
    [global::CorePlugins.Attributes.Module("GIT Commit", "Commit changes to a GIT repository")]
    public class SourceControlGitCommit : IProvideIDE, System.IDisposable, IShortcutContext
    {
        /// <summary>
        /// Page size for both lists; paging handlers, page labels and row building all step by this
        /// many entries.
        /// </summary>
        private const int ITEM_COUNT = 100;
        /// <summary>
        /// Static, so every instance shares one window; Initialise uses a non-null value to refuse
        /// a second window.
        /// </summary>
        private static Window m_window = null;
        private static MultiLineTextBox m_message = null;
        private static TableListBox m_staged = null;
        private static TableListBox m_unstaged = null;
        private static ContextMenu m_unstaged_menu = null;
        /// <summary>
        /// Paths and status tags are kept as parallel lists: entry i of m_itemsToStageStatus is the
        /// tag shown in front of entry i of m_itemsToStage. The same pairing holds for the two
        /// unstage lists.
        /// </summary>
        private static List<string> m_itemsToStage = new List<string>();
        private static List<string> m_itemsToStageStatus = new List<string>();
        private static List<string> m_itemsToUnStage = new List<string>();
        private static List<string> m_itemsToUnStageStatus = new List<string>();
        private ModulePackage m_ide;
        private static Label m_stagedPageLabel;
        private static Label m_unstagedPageLabel;
        private static Button m_stagedLeft;
        private static Button m_stagedRight;
        private static Button m_unstagedLeft;
        private static Button m_unstagedRight;
        /// <summary>
        /// Zero-based index of the first entry on the current page, always a multiple of ITEM_COUNT
        /// because it only moves by whole pages from zero.
        /// </summary>
        private static int m_stagedStart = 0;
        private static int m_unstagedStart = 0;
        /// <summary>
        /// Set when a list's rows must be rebuilt; Tick clears each flag once it has scheduled the
        /// rebuild.
        /// </summary>
        private static bool m_stagedChanges = false;
        private static bool m_unstagedChanges = false;

        public ModulePackage Package
        {
            get
            {
                return m_ide;
            }
        }

        private bool disposed = default;
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records that disposal happened; no resources are released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~SourceControlGitCommit()
        {
            Dispose(false);
        }

        public void Initialise(ModulePackage _ide)
        {
            // A window already exists from an earlier instance, so this new instance deactivates
            // itself and leaves the open window untouched.
            if (null != m_window)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(SourceControlGitCommit), this);
                return;
            }
            m_ide = _ide;

            // Any change on disk triggers a fresh status; the handler is removed again in
            // OnCloseComplete.
            FileSystem.OnFilesChanged.DoEveryTime(OnFilesChanged);

            m_window = m_ide.WindowManager.CreateLayout("SourceControlGitCommit")[0] as Window;

            m_window.FindGadget<Button>("commit_commit").OnButtonClick.DoEveryTime(Ok_OnClick);
            m_window.FindGadget<Button>("commit_cancel").OnButtonClick.DoEveryTime(Cancel_OnClick);
            var butt_unstage_all = m_window.FindGadget<Button>("unstage_all");
            var butt_unstage_selected = m_window.FindGadget<Button>("unstage_selected");
            var butt_stage_all = m_window.FindGadget<Button>("stage_all");
            var butt_stage_selected = m_window.FindGadget<Button>("stage_selected");

            if (null != butt_unstage_all)
            {
                butt_unstage_all.OnButtonClick.DoEveryTime(OnUnstageAll);
            }
            if (null != butt_unstage_selected)
            {
                butt_unstage_selected.OnButtonClick.DoEveryTime(OnUnstageSelected);
            }
            if (null != butt_stage_all)
            {
                butt_stage_all.OnButtonClick.DoEveryTime(OnStageAll);
            }
            if (null != butt_stage_selected)
            {
                butt_stage_selected.OnButtonClick.DoEveryTime(OnStageSelected);
            }

            m_stagedPageLabel = m_window.FindGadget<Label>("staged_page");
            m_stagedLeft = m_window.FindGadget<Button>("staged_page_left");
            m_stagedRight = m_window.FindGadget<Button>("staged_page_right");

            m_unstagedPageLabel = m_window.FindGadget<Label>("unstaged_page");
            m_unstagedLeft = m_window.FindGadget<Button>("unstaged_page_left");
            m_unstagedRight = m_window.FindGadget<Button>("unstaged_page_right");

            if (null != m_stagedLeft)
            {
                m_stagedLeft.OnButtonClick.DoEveryTime(OnStagedPageLeft);
            }
            if (null != m_stagedRight)
            {
                m_stagedRight.OnButtonClick.DoEveryTime(OnStagedPageRight);
            }
            if (null != m_unstagedLeft)
            {
                m_unstagedLeft.OnButtonClick.DoEveryTime(OnUnstagedPageLeft);
            }
            if (null != m_unstagedRight)
            {
                m_unstagedRight.OnButtonClick.DoEveryTime(OnUnstagedPageRight);
            }

            m_staged = m_window.FindGadget<TableListBox>("staged_files");
            m_unstaged = m_window.FindGadget<TableListBox>("unstaged_files");
            m_message = m_window.FindGadget<MultiLineTextBox>("commit_message");
            // After conflicts are resolved, the message box starts with a default text, so the
            // empty-message confirmation in Ok_OnClick does not appear.
            m_message.Text = (SourceControlGit.ForceCommitState ? "Resolved conflicts." : string.Empty);

            if (null != m_staged)
            {
                m_staged.MultiSelect = true;
            }
            if (null != m_unstaged)
            {
                m_unstaged.MultiSelect = true;
            }

            m_ide.WindowManager.AddWindow(m_window, false, false);
            m_ide.WindowManager.SetFocus(m_window, true);

            // On close, the static window and list references are cleared so that a later
            // Initialise builds a new window and Tick and StatusUpdate stop touching the old
            // gadgets.
            m_window.OnCloseComplete.DoEveryTime(delegate
            {
                m_window = null;
                m_message = null;
                m_staged = null;
                m_unstaged = null;
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(SourceControlGitCommit), this);
                FileSystem.OnFilesChanged.Remove(OnFilesChanged);
            });

            // The context menu is attached to each unstaged row in Tick, so revert and delete act
            // on the unstaged selection.
            m_unstaged_menu = m_ide.WindowManager.CreateLayout("SourceControlGitCommit_Menu")[0] as ContextMenu;
            (m_unstaged_menu.RetrieveEntry("menu_revert", true) as Button).OnButtonClick.DoEveryTime(OnRevertClick);
            (m_unstaged_menu.RetrieveEntry("menu_delete", true) as Button).OnButtonClick.DoEveryTime(OnDeleteClick);
            (m_unstaged_menu.RetrieveEntry("menu_revert_all", true) as Button).OnButtonClick.DoEveryTime(OnRevertAllClick);

            // Fills both lists for the first time; the buttons stay locked until the status
            // results arrive in StatusUpdate.
            StatusAll();
        }

        private void OnFilesChanged(IReadOnlyList<string> _changed, IReadOnlyList<string> _deleted)
        {
            StatusAll();
        }

        private void OnStagedPageLeft()
        {
            if (0==m_stagedStart)
            {
                return;
            }
            // Steps back one page and clamps at zero: from 200 it goes to 100, and from 100 to 0.
            m_stagedStart = System.Math.Max(0, m_stagedStart - ITEM_COUNT);
            m_stagedChanges = true;
            UpdateStagedPage();
        }

        private void OnStagedPageRight()
        {
            // With 250 entries, pressing right from 0 gives end 100, so the start moves to 100 and
            // then to 200. From 200, end is min(250, 300) = 250, which is not below the count, so
            // the page stays.
            int end = System.Math.Min(m_itemsToStage.Count, m_stagedStart + ITEM_COUNT);
            if (end >= m_itemsToStage.Count)
            {
                return;
            }
            m_stagedStart = end;
            m_stagedChanges = true;
            UpdateStagedPage();
        }

        private void OnUnstagedPageLeft()
        {
            if (0 == m_unstagedStart)
            {
                return;
            }
            m_unstagedStart = System.Math.Max(0, m_unstagedStart - ITEM_COUNT);
            m_unstagedChanges = true;
            UpdateUnstagedPage();
        }

        private void OnUnstagedPageRight()
        {
            int end = System.Math.Min(m_itemsToUnStage.Count, m_unstagedStart + ITEM_COUNT);
            if (end >= m_itemsToUnStage.Count)
            {
                return;
            }
            m_unstagedStart = end;
            m_unstagedChanges = true;
            UpdateUnstagedPage();
        }

        private void UpdateStagedPage()
        {
            if (null==m_stagedPageLabel)
            {
                return;
            }
            if (null==m_window)
            {
                return;
            }
            // Builds a caption such as "200 - 250 / 250", which means the entries from index 200
            // up to, but not including, index 250 out of 250. LocalisationCaption is cleared first
            // so that the plain Caption is shown instead of the "Loading" key that LockAllButtons
            // set.
            int end = System.Math.Min(m_itemsToStage.Count, m_stagedStart + ITEM_COUNT);
            m_stagedPageLabel.LocalisationCaption = "";
            m_stagedPageLabel.Caption = m_stagedStart.ToString() + " - " + end.ToString() + " / " + m_itemsToStage.Count.ToString();

            // Left is disabled on the first page and right is disabled once the page reaches the
            // end of the list. Because this runs after UnlockAllButtons, these values replace its
            // blanket re-enable.
            if (0 == m_stagedStart)
            {
                m_stagedLeft.Deactivated = true;
            }
            else
            {
                m_stagedLeft.Deactivated = false;
            }

            if (end >= m_itemsToStage.Count)
            {
                m_stagedRight.Deactivated = true;
            }
            else
            {
                m_stagedRight.Deactivated = false;
            }
        }

        /// <summary>
        /// Same as UpdateStagedPage, but for the unstaged list and its own start index.
        /// </summary>
        private void UpdateUnstagedPage()
        {
            if (null == m_unstagedPageLabel)
            {
                return;
            }
            if (null == m_window)
            {
                return;
            }
            int end = System.Math.Min(m_itemsToUnStage.Count, m_unstagedStart + ITEM_COUNT);
            m_unstagedPageLabel.LocalisationCaption = "";
            m_unstagedPageLabel.Caption = m_unstagedStart.ToString() + " - " + end.ToString() + " / " + m_itemsToUnStage.Count.ToString();

            if (0 == m_unstagedStart)
            {
                m_unstagedLeft.Deactivated = true;
            }
            else
            {
                m_unstagedLeft.Deactivated = false;
            }

            if (end >= m_itemsToUnStage.Count)
            {
                m_unstagedRight.Deactivated = true;
            }
            else
            {
                m_unstagedRight.Deactivated = false;
            }
        }

        private void OnUnstageAll()
        {
            // Nothing is staged, so no action is started and the buttons stay usable.
            if (0 == m_itemsToStage.Count)
            {
                return;
            }

            LockAllButtons();

            var sourceControl = new SourceControlAction("SourceControlAction:UnStageSelected", null);
            // "*" asks for every path to be unstaged in one action instead of listing the files.
            sourceControl.RemoveFromRepository(new List<string>() { "*" });
            sourceControl.OnCompleted.DoEveryTime(delegate (string _res, object _uD)
            {
                StatusAll();
            });
            sourceControl.End();
        }

        private void OnUnstageSelected()
        {
            if (null == m_staged)
            {
                return;
            }

            List<string> files = new List<string>();
            foreach (var gadget in m_staged.GadgetSelections)
            {
                // Each selected row's Tag holds the path stored in Tick; backslashes are turned
                // into forward slashes before the path is handed to the action.
                files.Add((gadget.Tag as string).Replace("\\", "/"));
            }
            // With no selection the method returns before locking, so the window is not left in
            // the "Loading" state.
            if (0 == files.Count)
            {
                return;
            }

            LockAllButtons();

            var sourceControl = new SourceControlAction("SourceControlAction:UnStage", null);
            sourceControl.RemoveFromRepository(files);
            sourceControl.OnCompleted.DoEveryTime(delegate (string _res, object _uD)
            {
                StatusAll();
            });
            sourceControl.End();
        }

        private void OnStageAll()
        {
            // Returns early when there is nothing unstaged; otherwise "*" stages every path.
            if (0 == m_itemsToUnStage.Count)
            {
                return;
            }

            LockAllButtons();

            var sourceControl = new SourceControlAction("SourceControlAction:StageAll", null);
            sourceControl.AddToRepository(new List<string>() { "*" });
            sourceControl.OnCompleted.DoEveryTime(delegate (string _res, object _uD)
            {
                StatusAll();
            });
            sourceControl.End();
        }

        private void OnStageSelected()
        {
            if (null == m_unstaged)
            {
                return;
            }

            List<string> files = new List<string>();
            foreach (var gadget in m_unstaged.GadgetSelections)
            {
                // Reads the paths from the unstaged rows' Tags and normalises the separators to
                // forward slashes, as OnUnstageSelected does.
                files.Add((gadget.Tag as string).Replace("\\", "/"));
            }
            if (0 == files.Count)
            {
                return;
            }

            LockAllButtons();

            var sourceControl = new SourceControlAction("SourceControlAction:StageSelected", null);
            sourceControl.AddToRepository(files);
            sourceControl.OnCompleted.DoEveryTime(delegate (string _res, object _uD)
            {
                StatusAll();
            });
            sourceControl.End();
        }

        private void LockAllButtons()
        {
            // Every action button and paging button is disabled until StatusUpdate schedules
            // UnlockAllButtons, so no second action can start while a status is pending.
            DeactivateButton("stage_all", true);
            DeactivateButton("commit_commit", true);
            DeactivateButton("commit_cancel", true);
            DeactivateButton("unstage_all", true);
            DeactivateButton("stage_selected", true);
            DeactivateButton("staged_page_left", true);
            DeactivateButton("unstage_selected", true);
            DeactivateButton("staged_page_right", true);
            DeactivateButton("unstaged_page_left", true);
            DeactivateButton("unstaged_page_right", true);

            m_stagedPageLabel.LocalisationCaption = "Loading";
            m_unstagedPageLabel.LocalisationCaption = "Loading";

            if (null == m_unstaged || null == m_staged)
            {
                return;
            }
            // The rows are removed under a lock on the list gadget itself, while the path lists
            // are locked separately in StatusUpdate and Tick.
            lock (m_unstaged)
            {
                m_unstaged.RemoveAllListItems(false);
            }
            lock (m_staged)
            {
                m_staged.RemoveAllListItems(false);
            }
        }

        private void UnlockAllButtons()
        {
            // Commit is offered only when something is staged, or when
            // SourceControlGit.ForceCommitState is set so that a conflict resolution can be
            // committed.
            bool commit_available = (0 < m_itemsToStage.Count || SourceControlGit.ForceCommitState);

            DeactivateButton("stage_all", false);
            DeactivateButton("commit_commit", !commit_available);
            DeactivateButton("commit_cancel", false);
            DeactivateButton("unstage_all", false);
            DeactivateButton("stage_selected", false);
            // The paging buttons are all re-enabled here; UpdateStagedPage and UpdateUnstagedPage,
            // which run next in StatusUpdate's callback, disable the ones that cannot move.
            DeactivateButton("staged_page_left", false);
            DeactivateButton("unstage_selected", false);
            DeactivateButton("staged_page_right", false);
            DeactivateButton("unstaged_page_left", false);
            DeactivateButton("unstaged_page_right", false);
        }

        private void DeactivateButton(string buttonName, bool deactivate)
        {
            if (string.IsNullOrEmpty(buttonName))
            {
                return;
            }
            // Looks the button up by name on every call and does nothing if the window is already
            // closed or has no gadget with that name.
            var button = m_window?.FindGadget<Button>(buttonName);
            if (null == button)
            {
                return;
            }
            button.Deactivated = deactivate;
        }

        private void OnRevertClick()
        {
            if (null == m_unstaged)
            {
                return;
            }

            List<string> files = new List<string>();
            foreach (var selected in m_unstaged.GadgetSelections)
            {
                // The Tag paths are passed to RevertPaths as stored, without the separator change
                // used when staging.
                files.Add(selected.Tag as string);
            }

            var sourceControl = new SourceControlAction("SourceControlAction:OnRevertClick", null);
            sourceControl.RevertPaths(files);
            sourceControl.OnCompleted.DoEveryTime(delegate (string _res, object _uD)
            {
                StatusAll();
            });
            sourceControl.End();
        }

        private void OnDeleteClick()
        {
            if (null == m_unstaged)
            {
                return;
            }

            List<string>  checked_out = new List<string>();
            foreach (var selected in m_unstaged.GadgetSelections)
            {
                // Each relative path is turned into a full path under the expanded ${project_dir}
                // and made platform-safe before deletion.
                checked_out.Add(
                    FileSystem.PlatformSafePath(
                        MacroExpansion.Expand("${project_dir}/" + selected.Tag)
                    )
                );
            }

            SourceControlAction deleteFiles = new SourceControlAction("SourceControlAction:OnDeleteClick", null);
            foreach (var f in checked_out)
            {
                // Paths for which RalvoVel.GetExtension returns an empty string are deleted as
                // directories, and all others as files. Every deletion goes into the one action,
                // and its completion triggers a single status refresh.
                if ("" == RalvoVel.GetExtension(f))
                {
                    deleteFiles.DeleteDirectory(f);
                }
                else
                {
                    deleteFiles.DeleteFile(f);
                }
            }
            deleteFiles.OnCompleted.DoEveryTime(delegate (string _res, object _uD)
            {
                StatusAll();
            });
            deleteFiles.End();
        }

        private void OnRevertAllClick()
        {
            var sourceControl = new SourceControlAction("SourceControlAction:OnRevertAllClick", null);
            // Reverts every path with "*" and takes no selection, so it works even when nothing is
            // selected.
            sourceControl.RevertPaths(new List<string>() { "*" });
            sourceControl.OnCompleted.DoEveryTime(delegate (string _res, object _uD)
            {
                StatusAll();
            });
            sourceControl.End();
        }

        private void Ok_OnClick()
        {
            // Only an exactly empty message asks for confirmation, so a message made only of
            // spaces is committed without asking. The commit then happens only when the dialog
            // returns OK.
            if (string.Empty == m_message.Text)
            {
                ConfirmDialog.ShowDialog(
                    "YesNoDialog",
                    delegate (ConfirmDialog.eResult _res)
                    {
                        if (ConfirmDialog.eResult.OK == _res)
                        {
                            OnCommit();
                        }
                    },
                    "SourceControlGit_NoCommitMessage", "Dialog_Confirm"
                );
                return;
            }
            OnCommit();
        }

        private void OnCommit()
        {
            LockAllButtons();

            var action = new SourceControlAction("SourceControlAction:Commit_Ok", null);
            action.Commit(m_message.Text);
            // When the commit finishes, a fresh status is started and the window is closed. The
            // close handler then clears the static references, so StatusUpdate returns early if it
            // arrives afterwards.
            action.OnCompleted.DoEveryTime(delegate (string _res, object _uD)
            {
                StatusAll();
                m_window.Close(eWindowCloseReason.Cancel);
            });
            action.End();
        }

        private void Cancel_OnClick()
        {
            m_window.Close(eWindowCloseReason.Cancel);
        }

        public void StatusAll()
        {
            // Starts a status request for all files; the lists are refilled later in StatusUpdate
            // from SourceControlGit's collections, not here.
            var status = new SourceControlAction("SourceControlAction:Status", null);
            status.Status(SourceControl.STATUS_ALL);
            status.End();

            // Locking after the request disables the buttons, shows "Loading" on both page labels
            // and empties both lists until the results arrive.
            LockAllButtons();
        }

        /// <summary>
        ///     Parses the paths to be relative to the project directory only.
        /// </summary>
        private void AddFileToList(string _status, string _filepath, List<string> _fileList, List<string> _statusList)
        {
            // Is the file outside of the project directory?
            if (string.Empty != SourceControlGit.RelativeProjectPath)
            {
                // When a project subfolder is set, paths outside it are dropped. A null path is
                // not dropped, because null == false evaluates to false.
                if (_filepath?.StartsWith(SourceControlGit.RelativeProjectPath) == false)
                {
                    return; // Discard!
                }
            }
            // It is inside of the project directory, truncate back
            {
                // Strips the project prefix: with RelativeProjectPath "game/", the path
                // "game/src/a.cs" becomes "src/a.cs". With an empty prefix, nothing is removed.
                _filepath = _filepath?.Remove(0, SourceControlGit.RelativeProjectPath.Length);
            }

            // Add to list.
            _fileList.Add(_filepath);
            // Adding the path and its status one after the other keeps the two lists
            // index-aligned.
            _statusList.Add(_status);
        }

        [PluginFunction("source_control_commit_status_complete", "source_control_status_complete", "Get Full Git Status Updates", "command")]
        public void StatusUpdate()
        {
            // The window has been closed, so there are no lists to refill.
            if (null == m_unstaged || null == m_staged)
            {
                return;
            }

            // This lock on the path list is also taken by Tick's render callback, so rows are
            // never built from a half-cleared list.
            lock (m_itemsToStage)
            {
                m_itemsToStage.Clear();
                m_itemsToStageStatus.Clear();

                foreach (string staged in SourceControlGit.StagedFiles)
                {
                    // Staged entries carry no per-file state, so each one gets the same "[...]"
                    // tag.
                    AddFileToList("[...]", staged, m_itemsToStage, m_itemsToStageStatus);
                }
            }

            lock (m_itemsToUnStage)
            {
                m_itemsToUnStage.Clear();
                m_itemsToUnStageStatus.Clear();

                // Unstaged entries are grouped in a fixed order: modified, then added, then
                // deleted, then conflicted, each with its own tag.
                foreach (string modified in SourceControlGit.ModifiedFiles)
                {
                    AddFileToList("[M]", modified, m_itemsToUnStage, m_itemsToUnStageStatus);
                }
                foreach (string added in SourceControlGit.AddedFiles)
                {
                    AddFileToList("[+]", added, m_itemsToUnStage, m_itemsToUnStageStatus);
                }
                foreach (string deleted in SourceControlGit.DeletedFiles)
                {
                    AddFileToList("[-]", deleted, m_itemsToUnStage, m_itemsToUnStageStatus);
                }
                foreach (SourceControlGit.Conflict conflict in SourceControlGit.ConflictedFiles)
                {
                    AddFileToList("[C]", conflict.Filename, m_itemsToUnStage, m_itemsToUnStageStatus);
                }
            }

            // Clears the window's "status" label after the next layout pass; this is skipped if
            // the window has been closed by then.
            WindowManager.OnPostLayout.DoOnce(delegate
            {
                if (null == m_window)
                {
                    return;
                }
                
                var status = m_window.FindGadget<Label>("status");
                if (null!=status)
                {
                    status.LocalisationCaption = "";
                    status.Caption = "";
                }
            });

            // Runs after layout. The buttons are unlocked first and then the paging buttons and
            // labels are corrected for the new counts.
            WindowManager.OnPostLayout.DoOnce(delegate
            {
                UnlockAllButtons();
                UpdateStagedPage();
                UpdateUnstagedPage();
            });

            // Raising both flags makes the next Tick rebuild the visible rows of both lists.
            m_stagedChanges = true;
            m_unstagedChanges = true;
        }

        [PluginFunction("source_control_git_commit_tick", "ide_tick", "Tick the module", "command")]
        public void Tick()
        {
            // While the window is closing, no rows are built.
            if (null != m_window)
            {
                if (m_window.Closing)
                {
                    return;
                }
            }

            if (m_stagedChanges)
            {
                // A null staged list returns from Tick entirely, so the unstaged branch below is
                // also skipped on that tick.
                if (null == m_staged)
                {
                    return;
                }
                // The flag is cleared before the callback is scheduled, so each change leads to
                // exactly one rebuild.
                m_stagedChanges = false;
                // The rows are rebuilt after the list's next render, from the current start index
                // up to one page or the end of the list.
                m_staged.OnPostRender.DoOnce(delegate (System.TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea)
                {
                    lock (m_itemsToStage)
                    {
                        m_staged.RemoveAllListItems(false);

                        int end = System.Math.Min(m_itemsToStage.Count, m_stagedStart + ITEM_COUNT);
                        for (int i = m_stagedStart; i < end; ++i)
                        {
                            // Row text is the status tag followed by the path, for example "[M]
                            // src/a.cs".
                            Label label = new Label(m_itemsToStageStatus[i] + " " + m_itemsToStage[i]);
                            label.HandleMouseEvents = false;

                            GUIBase[] staged_row = new GUIBase[] {
                                label
                            };
                            // A single column that takes the whole row width.
                            GridLayout[] staged_grid = new GridLayout[] {
                                new GridLayout(100f, eGridLayoutMode.RemainderProportion)
                            };
                            var row = m_staged.AddRow(staged_row, staged_grid);
                            // The Tag stores the project-relative path; the selection handlers and
                            // the diff read it back from here.
                            row.Tag = m_itemsToStage[i];
                            // Double-clicking a row starts a diff of that row's path.
                            row.OnMouseLeftDoubleClick.DoEveryTime(delegate (float _x, float _y, eMouseButtons _buttons)
                            {
                                var diff = new SolbeTec.FileAPI.SourceControlAction("SourceControlGit:Diff", null);
                                diff.Diff(row.Tag as string);
                                diff.End();
                            });
                        }
                        m_staged.UpdateRowColouring();
                        m_staged.DirtyLayout();
                    }
                });
            }

            if (m_unstagedChanges)
            {
                if (null == m_unstaged)
                {
                    return;
                }
                m_unstagedChanges = false;
                m_unstaged.OnPostRender.DoOnce(delegate (System.TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea)
                {
                    lock (m_itemsToUnStage)
                    {
                        m_unstaged.RemoveAllListItems(false);

                        int end = System.Math.Min(m_itemsToUnStage.Count, m_unstagedStart + ITEM_COUNT);
                        for (int i = m_unstagedStart; i < end; ++i)
                        {
                            Label label = new Label(m_itemsToUnStageStatus[i] + " " + m_itemsToUnStage[i]);
                            label.HandleMouseEvents = false;

                            GUIBase[] unstaged_row = new GUIBase[] {
                                label
                            };
                            GridLayout[] unstaged_grid = new GridLayout[] {
                                new GridLayout(100f, eGridLayoutMode.RemainderProportion)
                            };
                            var row = m_unstaged.AddRow(unstaged_row, unstaged_grid);
                            // Only unstaged rows get the revert and delete context menu.
                            m_unstaged_menu.AttachToGadget(row, true);
                            row.Tag = m_itemsToUnStage[i];
                            row.OnMouseLeftDoubleClick.DoEveryTime(delegate (float _x, float _y, eMouseButtons _buttons)
                            {
                                var diff = new SolbeTec.FileAPI.SourceControlAction("SourceControlGit:Diff", null);
                                diff.Diff(row.Tag as string);
                                diff.End();
                            });
                        }
                        m_unstaged.UpdateRowColouring();
                        m_unstaged.DirtyLayout();
                    }
                });
            }
        }

        /// <summary>
        /// Closing the project closes an open commit window, and OnCloseComplete then performs the
        /// usual cleanup.
        /// </summary>
        [PluginFunction("close_sourcecontrolgit_commit", "close_project_layout", "Close Source Control (Git) Commit", "function")]
        public void OnProjectClose()
        {
            if (null != m_window)
            {
                m_window.Close(eWindowCloseReason.Cancel);
            }
        }
    }
}
