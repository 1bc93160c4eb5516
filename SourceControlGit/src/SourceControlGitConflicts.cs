/*
 * Shows a window listing the files that SourceControlGit reports as conflicted, and lets the user
 * resolve each one with their version, our version, or an external merge tool. Tick builds the
 * window lazily on its first call, wires the context-menu entries and buttons to the click
 * handlers, and then requests a fill. StatusUpdate only raises a flag; Tick consumes it by
 * rebuilding every row after the next layout pass. The window, table and menu are static, so every
 * instance shares them. A merge writes the three conflict versions beside the file, runs the
 * configured tool, and after the user confirms issues merge, status, finalise and status actions
 * in that order.
 */
using System;
using global::CorePlugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor;

namespace SolbeTec.Plugins.SourceControlGit
{
    [global::CorePlugins.Attributes.Module("GIT Conflicts", "Handle conflicts with a GIT repository")]
    public class SourceControlGitConflicts : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Set by Initialise and dereferenced by Tick when it creates the window, so Initialise
        /// must run before the first Tick.
        /// </summary>
        ModulePackage m_ide = null;
        /// <summary>
        /// Static, so all instances share one window; it is reset to null when the window is
        /// destroyed, which makes the next Tick build it again.
        /// </summary>
        static Window m_window;
        static TableListBox m_conflicts;
        static ContextMenu m_menu;
        /// <summary>
        /// Raised by StatusUpdate and cleared by Tick; unlike the table it is per instance.
        /// </summary>
        private bool m_needupdate;

        public ModulePackage Package
        {
            get { return m_ide; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool disposed = false;
        /// <summary>
        /// Only records that disposal happened; no resources are released here, whether called from
        /// Dispose or from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~SourceControlGitConflicts()
        {
            Dispose(false);
        }

        #region IProvideIDE implementation

        /// <summary>
        /// Initialisation of the package
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            // If the shared window already exists, this new instance deactivates itself so that
            // only one instance drives the window.
            if (m_window != null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(SourceControlGitConflicts), this);
            }
        }

        [PluginFunction("source_control_conflict_status", "source_control_status_complete", "Get Full Git Status Updates", "command")]
        public void StatusUpdate()
        {
            // Does nothing until Tick has created the table; Tick calls this method itself right
            // after creating it.
            if (m_conflicts != null)
            {
                // The same lock is taken in ClearConflicts around row removal.
                lock (m_conflicts)
                {
                    m_needupdate = true;
                }
            }
        }

        [PluginFunction("source_control_git_conflicts_tick", "ide_tick", "Tick the module...", "command")]
        public void Tick()
        {
            // While the window is closing, all work is skipped, including any pending update.
            if ((m_window != null) && m_window.Closing)
                return;

            if (m_window == null)
            {
                // CreateLayout returns an array, and only its first element is used, cast to
                // Window.
                m_window = m_ide.WindowManager.CreateLayout("SourceControlGitConflicts")[0] as Window;
                m_ide.WindowManager.AddWindow(m_window, false);
                m_ide.WindowManager.SetFocus(m_window, true, false);

                m_conflicts = m_window.FindGadget<TableListBox>("conflicts");

                // If the layout has no table, the window stays assigned, so later ticks skip this
                // setup and the handlers below are never wired.
                if (m_conflicts == null)
                {
                    return;
                }

                // Selecting a row enables the their/mine/merge buttons, and clearing the selection
                // disables them again.
                m_conflicts.OnGadgetSelected.DoEveryTime((_gadget, _index) => { ActiveMergeButtons(true); });
                m_conflicts.OnSelectionCleared.DoEveryTime(() => { ActiveMergeButtons(false); });

                // On destruction the module deactivates itself and nulls the static window, so a
                // later Tick creates a fresh one.
                m_window.OnDestroyed.DoEveryTime(_ => { PluginManager.ResourceEditorManager.DeactivateModule(typeof(SourceControlGitConflicts), this); m_window = null; });

                // One context menu is attached to every row. The menu entries and the window
                // buttons map to the same handlers, and any entry or button the layout lacks is
                // skipped.
                m_menu = m_ide.WindowManager.CreateLayout("SourceControlGitConflicts_Menu")[0] as ContextMenu;
                MenuEntry theirsmenu = m_menu.RetrieveEntry("menu_theirs");
                if (theirsmenu != null)
                    theirsmenu.OnButtonClick.DoEveryTime(OnTheirsClick);

                MenuEntry minemenu = m_menu.RetrieveEntry("menu_mine");
                if (minemenu != null)
                    minemenu.OnButtonClick.DoEveryTime(OnMineClick);

                MenuEntry mergemenu = m_menu.RetrieveEntry("menu_merge");
                if (mergemenu != null)
                    mergemenu.OnButtonClick.DoEveryTime(OnMergeClick);

                Button theirsbutton = m_window.FindGadget<Button>("theirs_button");
                if (theirsbutton != null)
                    theirsbutton.OnButtonClick.DoEveryTime(OnTheirsClick);

                Button minebutton = m_window.FindGadget<Button>("mine_button");
                if (minebutton != null)
                    minebutton.OnButtonClick.DoEveryTime(OnMineClick);

                Button mergebutton = m_window.FindGadget<Button>("merge_button");
                if (mergebutton != null)
                    mergebutton.OnButtonClick.DoEveryTime(OnMergeClick);

                Button mergetoolbutton = m_window.FindGadget<Button>("mergetool_button");
                if (mergetoolbutton != null)
                    mergetoolbutton.OnButtonClick.DoEveryTime(OnMergeToolClick);

                // Sets the flag, so the update block below runs in this same tick.
                StatusUpdate();
            }

            if (m_needupdate)
            {
                m_needupdate = false;

                // Deferred until after the next layout pass; the table is emptied and rebuilt from
                // scratch each time.
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    ClearConflicts();
                    if (m_conflicts == null)
                    {
                        return;
                    }

                    foreach (SourceControlGit.Conflict conflict in SourceControlGit.ConflictedFiles)
                    {
                        GUIBase[] cells = new GUIBase[] { new Label(conflict.Filename) };
                        GridLayout[] layout = new GridLayout[] { new GridLayout(100, eGridLayoutMode.RemainderProportion) };

                        TableRow row = m_conflicts.AddRow(cells, layout);
                        m_menu.AttachToGadget(row, true);
                        // The row keeps its Conflict in Tag; the handlers read it back from the
                        // first selected row.
                        row.Tag = conflict;
                    }

                    m_conflicts.UpdateRowColouring();
                    m_conflicts.DirtyLayout();
                });
            }
        }

        private void OnTheirsClick()
        {
            // Only the first selected row is acted on; any further selections are ignored.
            if (m_conflicts.GadgetSelections.Count == 0) return;

            SourceControlGit.Conflict conflict = m_conflicts.GadgetSelections[0].Tag as SourceControlGit.Conflict;
            SourceControlAction action = new SourceControlAction("Git:UseTheirs", null);
            action.UseTheirs(conflict.Filename);
            action.End(true);

            // The table stays empty until StatusUpdate next raises the flag and Tick rebuilds it.
            ClearConflicts();

            SourceControlAction status_action = new SourceControlAction("SourceControlAction:OnTheirsClick", null);
            status_action.Status(SourceControl.STATUS_ALL);
            status_action.End(true);
        }
        
        /// <summary>
        /// Mirrors OnTheirsClick, but resolves the file with our version instead.
        /// </summary>
        private void OnMineClick()
        {
            if (m_conflicts.GadgetSelections.Count == 0) return;

            SourceControlGit.Conflict conflict = m_conflicts.GadgetSelections[0].Tag as SourceControlGit.Conflict;
            SourceControlAction action = new SourceControlAction("Git:UseOurs", null);
            action.UseOurs(conflict.Filename);
            action.End(true);

            ClearConflicts();

            SourceControlAction status_action = new SourceControlAction("SourceControlAction:OnMineClick", null);
            status_action.Status(SourceControl.STATUS_ALL);
            status_action.End(true);
        }

        private void OnMergeClick()
        {
            if (m_conflicts.GadgetSelections.Count == 0) return;

            Process process = null;

            // With no tool configured, a warning is shown, and closing it opens the merge
            // preferences page.
            if (string.IsNullOrEmpty(SourceControlGit.Preferences.MergeToolPathOptionsSetting.Path))
            {
                Window window = (Window)MessageDialog.ShowWarning("sourcecontrolgit_externaltoolerror", "sourcecontrolgit_nomergetool", null);
                window.OnCloseComplete.DoEveryTime(() => { Command.execute("open_prefs_tree", "machine.Plugins.Source Control (Git).Merge"); });
                return;
            }

            SourceControlGit.Conflict conflict = m_conflicts.GadgetSelections[0].Tag as SourceControlGit.Conflict;
            // Starts true, so a missing tool file or a failed start both end in the same warning
            // as an unset path.
            bool use_fallback = true;
            if (FileSystem.FileExists(SourceControlGit.Preferences.MergeToolPathOptionsSetting.Path).wait() == global::Core.CoreOS.FileAPI.FileError.OK)
            {
                // The macros must exist before Options is expanded into Arguments below; SetFiles
                // writes the files those macros name.
                SetMacros(conflict);
                SetFiles(conflict);

                // Standard output is redirected so the task below can echo it to the console.
                ProcessStartInfo start_info = new ProcessStartInfo
                {
                    FileName = FileSystem.PlatformSafePath(SourceControlGit.Preferences.MergeToolPathOptionsSetting.Path),
                    Arguments = MacroExpansion.Expand(SourceControlGit.Preferences.MergeToolPathOptionsSetting.Options),
                    WorkingDirectory = FileSystem.PlatformSafePath(MacroExpansion.Expand(SourceControlGit.RepoPath)),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };

                process = new Process {
                    StartInfo = start_info
                };

                try
                {
                    process.Start();

                    // The task runs in the background and is not awaited. It reads one character
                    // at a time and ends a line at '\n' or NUL. For example, "ab\ncd" then end of
                    // stream prints "ab", then "cd", and stops when Read returns -1.
                    Task.Run(() =>
                    {
                        StringBuilder builder = new StringBuilder();
                        int c = process.StandardOutput.Read();
                        while (c != -1)
                        {
                            while (c != -1 && c != 0 && '\n' != c)
                            {
                                builder.Append((char)c);
                                c = process.StandardOutput.Read();
                            }

                            c = process.StandardOutput.Read();
                            StudioConsole.WriteLine(eOutputStream.Output, builder.ToString());
                            builder.Clear();
                        }
                    }).ConfigureAwait(false);

                    // The dialog opens as soon as the process starts, without waiting for it to
                    // exit. Only Yes performs the merge, clears the table, deletes the temporary
                    // files, and runs status, finalise merge, and status again in that order.
                    ConfirmDialog.ShowDialog("YesNoDialog", (result) =>
                        {
                            if (result == ConfirmDialog.eResult.Yes)
                            {
                                SourceControlAction action = new SourceControlAction("SourceControlAction:Merge", null);

                                action.Merge(conflict.Filename);
                                action.End(false);

                                ClearConflicts();
                                RemoveFiles(conflict);

                                SourceControlAction status_action = new SourceControlAction("SourceControlAction:OnMergeClick", null);
                                status_action.Status(SourceControl.STATUS_ALL);
                                status_action.End(false);

                                SourceControlAction finaliseaction = new SourceControlAction("SourceControlAction:FinaliseMerge", null);
                                finaliseaction.FinaliseMerge();
                                finaliseaction.End(false);

                                SourceControlAction status_action2 = new SourceControlAction("SourceControlAction:OnMergeClick", null);
                                status_action2.Status(SourceControl.STATUS_ALL);
                                status_action2.End(false);
                            }

                            // Runs for any answer; Close releases the Process component but does
                            // not end the tool.
                            if (process != null) process.Close();
                        }, "SCM_Successful_Merge", "Dialog_Confirm");
                        use_fallback = false;
                }
                catch (Exception e)
                {
                    YYDebug.PrintException("Error calling MergeTool", e);
                    use_fallback = true;
                }
            }

            if (use_fallback)
            {
                Window window = (Window)MessageDialog.ShowWarning("sourcecontrolgit_externaltoolerror", "sourcecontrolgit_nomergetool", null);
                window.OnCloseComplete.DoEveryTime(() => { Command.execute("open_prefs_tree", "machine.Plugins.Source Control (Git).Merge"); });
                return;
            }
        }

        /// <summary>
        /// Existing macros are removed before adding, so a repeated merge replaces them. For
        /// Filename "src/a.txt" this gives scm_mine "src/a.txt.ours", scm_theirs
        /// "src/a.txt.theirs", scm_base "src/a.txt.base" and scm_merged "src/a.txt".
        /// </summary>
        private void SetMacros(SourceControlGit.Conflict conflict)
        {
            if (MacroExpansion.IsDefined("scm_mine"))
                MacroExpansion.Remove("scm_mine");

            if (MacroExpansion.IsDefined("scm_theirs"))
                MacroExpansion.Remove("scm_theirs");

            if (MacroExpansion.IsDefined("scm_base"))
                MacroExpansion.Remove("scm_base");

            if (MacroExpansion.IsDefined("scm_merged"))
                MacroExpansion.Remove("scm_merged");

            MacroExpansion.Add("scm_mine", conflict.Filename + ".ours");
            MacroExpansion.Add("scm_theirs", conflict.Filename + ".theirs");
            MacroExpansion.Add("scm_base", conflict.Filename + ".base");
            MacroExpansion.Add("scm_merged", conflict.Filename ?? "");
        }

        private void SetFiles(SourceControlGit.Conflict conflict)
        {
            // The file names must match those in SetMacros and RemoveFiles, since the tool finds
            // these files through the macros.
            string path = FileSystem.PlatformSafePath(MacroExpansion.Expand(SourceControlGit.RepoPath));

            string base_path = RalvoVel.Combine(path, conflict.Filename + ".base");
            string ours_path = RalvoVel.Combine(path, conflict.Filename + ".ours");
            string theirs_path = RalvoVel.Combine(path, conflict.Filename + ".theirs");

            SaveFile(conflict.Ancestor, base_path);
            SaveFile(conflict.Ours, ours_path);
            SaveFile(conflict.Theirs, theirs_path);
        }

        /// <summary>
        /// Called only on the Yes path of the merge dialog; on any other answer the three files
        /// remain in the repository folder.
        /// </summary>
        private void RemoveFiles(SourceControlGit.Conflict conflict)
        {
            string path = FileSystem.PlatformSafePath(MacroExpansion.Expand(SourceControlGit.RepoPath));

            string base_path = RalvoVel.Combine(path, conflict.Filename + ".base");
            string ours_path = RalvoVel.Combine(path, conflict.Filename + ".ours");
            string theirs_path = RalvoVel.Combine(path, conflict.Filename + ".theirs");

            FileSystem.DeleteFile(base_path);
            FileSystem.DeleteFile(ours_path);
            FileSystem.DeleteFile(theirs_path);
        }

        private void SaveFile(string blob, string path)
        {
            // A null or empty version writes no file, so the matching macro can name a file that
            // does not exist.
            if (string.IsNullOrEmpty(blob))
            {
                return;
            }

            // Written synchronously; any document the text editor has open at that path is then
            // given the same text.
            FileSystem.WriteText(path, blob, eFileMode.Create).wait();

            FendaRen.Document document = TextEditorManager.FindDocument(path);
            if (document != null)
            {
                document.SetText(blob);
            }
        }

        private void OnMergeToolClick()
        {
            Command.execute("open_prefs_tree", "machine.Plugins.Source Control (Git).Merge");
        }

        /// <summary>
        /// Removes all rows under the table lock, then disables the their/mine/merge buttons
        /// because no selection remains.
        /// </summary>
        private void ClearConflicts()
        {
            lock (m_conflicts)
            {
                m_conflicts.RemoveAllListItems(false);
            }

            ActiveMergeButtons(false);
        }

        /// <summary>
        /// Each button is found by name on every call, and any that is missing is skipped; the
        /// merge-tool button is never toggled here.
        /// </summary>
        private void ActiveMergeButtons(bool _status)
        {
            Button theirs = m_window.FindGadget<Button>("theirs_button");
            if (theirs != null) { theirs.Deactivated = !_status; }

            Button mine = m_window.FindGadget<Button>("mine_button");
            if (mine != null) { mine.Deactivated = !_status; }

            Button merge = m_window.FindGadget<Button>("merge_button");
            if (merge != null) { merge.Deactivated = !_status; }
        }

        [PluginFunction("close_sourcecontrolgit_conflicts", "close_project_layout", "Close Source Control (Git) Conflicts", "function")]
        public void OnProjectClose()
        {
            // Closing with Cancel leads to the OnDestroyed handler, which deactivates the module
            // and nulls the window.
            if (m_window != null)
            {
                m_window.Close(eWindowCloseReason.Cancel);
            }
        }

        #endregion  // IProvideIDE implementation

    }

}
