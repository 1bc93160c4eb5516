/*
 * Shows a paged Git commit log in an IDE window, listing commits and, for the chosen commit, its
 * message and changed files. Tick builds the window lazily from named layouts, wires the paging
 * buttons and context menus, and starts StatusUpdate on a background task. StatusUpdate rebuilds
 * the shared commit lists and per-commit file tables under locks and raises the changed flags.
 * Later ticks see those flags and rebuild the visible rows inside one-shot post-render callbacks,
 * at most ITEM_COUNT rows per page. Clicking a row selects the commit and resets file paging,
 * while double clicks and menu entries send diff and revert actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using global::CorePlugins.Attributes;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using Window = SolbeTec.GUI.Gadgets.Window;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using Action = System.Action;

namespace SolbeTec.Plugins.SourceControlGit;

[global::CorePlugins.Attributes.Module("GIT Log", "Shows the GIT repository log")]
public class SourceControlGitLog : IProvideIDE, IDisposable, IShortcutContext
{
    /// <summary>
    /// Page size for both lists: each page shows at most this many rows, and the paging buttons
    /// move the start by this amount.
    /// </summary>
    private const int ITEM_COUNT = 100;

    private ModulePackage m_ide = null;

    /// <summary>
    /// Static, so one window is shared by every instance. Initialise deactivates a newly
    /// initialised instance while it is non-null, and the OnDestroyed handler sets it back to null
    /// so the next Tick builds a fresh window.
    /// </summary>
    static Window m_window = null;

    private MultiLineTextBox m_message = null;
    private TableListBox m_revisions = null;
    private TableListBox m_changelist = null;
    private ContextMenu m_revision_menu = null;
    private ContextMenu m_file_menu = null;
    private TitleBar m_messageTitle = null;
    private TitleBar m_filesTitle = null;

    /// <summary>
    /// Parallel to m_revisionHistorySha: index i holds the display text of the commit whose full
    /// sha is at index i. Both lists are cleared together in StatusUpdate and appended together in
    /// ProcessCommit.
    /// </summary>
    private List<string> m_revisionHistory = new List<string>();
    private List<string> m_revisionHistorySha = new List<string>();
    /// <summary>
    /// Keyed by full commit sha. Each pair holds the file name as key and the "[status] name"
    /// display text as value.
    /// </summary>
    private Dictionary<string, List<KeyValuePair<string, string>>> m_revisionFiles = new Dictionary<string, List<KeyValuePair<string, string>>>();
    private Dictionary<string, string> m_messages = new Dictionary<string, string>();
    /// <summary>
    /// Full sha of the selected commit, taken from a history row's Tag. It stays null until a row
    /// is clicked, and while it is null Tick skips the file pane and OnFilesPageRight does nothing.
    /// </summary>
    private string m_currentCommit = null;

    private int m_historyStart = 0;
    private int m_filesStart = 0;
    /// <summary>
    /// Dirty flags that Tick consumes to rebuild the history rows or the file rows on its next
    /// pass.
    /// </summary>
    private bool m_historyChanged = false;
    private bool m_filesChanged = false;
    private Label m_historyPageLabel = null;
    private Label m_filesPageLabel = null;
    private Button m_historyLeft = null;
    private Button m_historyRight = null;
    private Button m_filesLeft = null;
    private Button m_filesRight = null;

    private bool disposed = false;

    public ModulePackage Package { get { return m_ide; } }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Only records that disposal happened; no gadgets or handlers are released here.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            disposed = true;
        }
    }
    ~SourceControlGitLog()
    {
        Dispose(false);
    }

    /// <summary>
    /// Initialise
    /// </summary>
    /// <param name="_ide"></param>
    public void Initialise(ModulePackage _ide)
    {
        m_ide = _ide;
        // A window already exists for another instance, so this instance is deactivated at once
        // and only one log window exists.
        if (m_window != null)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(SourceControlGitLog), this);
        }
    }

    /// <summary>
    /// OnHistoryPageLeft
    /// </summary>
    private void OnHistoryPageLeft()
    {
        // reached the end?
        if (m_historyStart == 0)
        {
            return;
        }

        // do the decrement
        int newStart = Math.Max(0, m_historyStart - ITEM_COUNT);

        // store
        m_historyStart = newStart;
        // Makes the next Tick rebuild the history rows for the new page.
        m_historyChanged = true;

        // update the buttons correctly
        UpdateHistoryPage();
    }

    /// <summary>
    /// OnHistoryPageRight
    /// </summary>
    private void OnHistoryPageRight()
    {
        // do the increment
        int newStart = Math.Min(m_revisionHistory.Count, m_historyStart + ITEM_COUNT);

        // reached the end?
        if (newStart >= m_revisionHistory.Count)
        {
            return;
        }

        // store
        m_historyStart = newStart;
        m_historyChanged = true;

        // update the buttons correctly
        UpdateHistoryPage();
    }

    /// <summary>
    /// OnFilesPageLeft
    /// </summary>
    private void OnFilesPageLeft()
    {
        // reached the end?
        if (m_filesStart == 0)
        {
            return;
        }

        // do the decrement
        int newStart = Math.Max(0, m_filesStart - ITEM_COUNT);

        // store
        m_filesStart = newStart;
        m_filesChanged = true;

        // update the buttons correctly
        UpdateFilesPage();
    }

    /// <summary>
    /// OnFilesPageRight
    /// </summary>
    private void OnFilesPageRight()
    {
        // no commit selected?
        if (m_currentCommit == null)
        {
            return;
        }

        // grab count
        int count = m_revisionFiles[m_currentCommit].Count();

        // do the increment
        int newStart = Math.Min(count, m_filesStart + ITEM_COUNT);

        // reached the end?
        if (newStart >= count)
        {
            return;
        }

        // store
        m_filesStart = newStart;
        m_filesChanged = true;

        // update the buttons correctly
        UpdateFilesPage();
    }

    /// <summary>
    /// UpdateHistoryPage
    /// </summary>
    private void UpdateHistoryPage()
    {
        // ignore if no labell
        if (m_historyPageLabel == null)
        {
            return;
        }

        // update the label
        int end = Math.Min(m_revisionHistory.Count, m_historyStart + ITEM_COUNT);
        m_historyPageLabel.LocalisationCaption = "";
        m_historyPageLabel.Caption = m_historyStart.ToString() + " - " + end.ToString() + " / " + m_revisionHistory.Count.ToString();

        // update the button
        if (m_historyStart == 0)
        {
            m_historyLeft.Deactivated = true;
        }
        else
        {
            m_historyLeft.Deactivated = false;
        }

        // reached the end?
        if (end >= m_revisionHistory.Count)
        {
            m_historyRight.Deactivated = true;
        }
        else
        {
            m_historyRight.Deactivated = false;
        }
    }

    /// <summary>
    /// UpdateFilesPage
    /// </summary>
    private void UpdateFilesPage()
    {
        // ignore if no labell
        if (m_filesPageLabel == null)
        {
            return;
        }

        // grab count
        int count = m_revisionFiles[m_currentCommit].Count();

        // update the label
        int end = Math.Min(count, m_filesStart + ITEM_COUNT);
        m_filesPageLabel.LocalisationCaption = "";
        m_filesPageLabel.Caption = m_filesStart.ToString() + " - " + end.ToString() + " / " + count.ToString();

        // update the button
        if (m_filesStart == 0)
        {
            m_filesLeft.Deactivated = true;
        }
        else
        {
            m_filesLeft.Deactivated = false;
        }

        // reached the end?
        if (end >= count)
        {
            m_filesRight.Deactivated = true;
        }
        else
        {
            m_filesRight.Deactivated = false;
        }
    }

    /// <summary>
    /// Runs when the status-complete event fires and also on a background task from Tick. It takes
    /// the history lock and then the files lock, the same objects the post-render callbacks lock
    /// one at a time, so the row rebuild never sees half-filled lists.
    /// </summary>
    [PluginFunction("source_control_commit_status", "source_control_status_complete", "Get Full Git Status Updates")]
    public void StatusUpdate()
    {
        // guarantee
        if (m_revisionHistory == null || m_revisionFiles == null)
        {
            return;
        }

        // clear
        lock (m_revisionHistory)
        {
            m_revisionHistory.Clear();
            m_revisionHistorySha.Clear();
            lock (m_revisionFiles)
            {
                // get the commits
                var commits = SourceControlGit.Commits;

                // validate
                if (commits != null)
                {
                     // Pairs each commit with the one after it in the sequence, passing null for
                     // the last, and appends them in the order the sequence yields.
                     for (int i = 0; i < commits.Count(); i++)
                    {
                        // grab commit
                        var current = commits.ElementAt(i);

                        // grab previous
                        var previous = i < commits.Count() - 1 ? commits.ElementAt(i+1) : null;

                        // grab diff
                        ProcessCommit(current, previous);
                    }
                }
            }
        }

        // changed
        m_historyChanged = true;
        m_filesChanged = true;
    }

    /// <summary>
    /// Appends one history entry per call. Sha.Substring(0, 7) needs a sha of at least seven
    /// characters, and the message and file list for an existing sha are overwritten rather than
    /// duplicated.
    /// </summary>
    private void ProcessCommit(SourceControlGit.Commit commit, SourceControlGit.Commit previous)
    {
        // log
        var commitMessage = $"[{commit.Sha.Substring(0, 7)}] {commit.Date} | {commit.Author} - {commit.ShortMessage}";
        m_revisionHistory.Add(commitMessage);
        m_revisionHistorySha.Add(commit.Sha);

        // and store it
        m_messages[commit.Sha] = commit.Message;

        List<KeyValuePair<string, string>> changesAll = new List<KeyValuePair<string, string>>();

        // store files
        foreach (var file in commit.FilesChanged)
        {
            // The key keeps the bare file name for diff and revert, while the value adds the
            // change status for display.
            changesAll.Add(new KeyValuePair<string, string>(file.Filename,
                                                            "[" + file.Status + "] " + file.Filename));
        }

        // and store it
        m_revisionFiles[commit.Sha] = changesAll;
    }

    /// <summary>
    /// Reads the Tag of the first selected row, which is the full sha set when history rows are
    /// built, and restarts the file list at its first page.
    /// </summary>
    private void UpdateRevision(float _x, float _y, eMouseButtons _buttons)
    {
        // grab
        m_currentCommit = m_revisions.GadgetSelections[0].Tag as string;

        // update the files
        m_filesChanged = true;
        m_filesStart = 0;
        UpdateFilesPage();
    }

    /// <summary>
    /// Called on every IDE tick. It returns while the window is closing or destroyed, so the window
    /// is not rebuilt or updated during teardown.
    /// </summary>
    [PluginFunction("source_control_git_log_tick", "ide_tick", "Tick the module...")]
    public void Tick()
    {
        if (m_window != null)
        {
            // deactivated?
            if (m_window.Closing || m_window.Destroyed)
            {
                return;
            }
        }

        // create the form?
        if (m_window == null)
        {
            // create from file
            List<IGadget> layout = m_ide.WindowManager.CreateLayout("SourceControlGitLog");
            // The first gadget of the "SourceControlGitLog" layout is taken to be the window; the
            // gadgets below are looked up by name and may be null.
            m_window = layout[0] as Window;
            m_ide.WindowManager.AddWindow(m_window);
            m_ide.WindowManager.SetFocus(m_window, true);

            // grab gadgets
            m_message = m_window.FindGadget<MultiLineTextBox>("log_comment");
            m_changelist = m_window.FindGadget<TableListBox>("log_files");
            m_revisions = m_window.FindGadget<TableListBox>("log_history");
            m_historyPageLabel = m_window.FindGadget<Label>("history_label");
            m_historyLeft = m_window.FindGadget<Button>("history_left");
            m_historyRight = m_window.FindGadget<Button>("history_right");
            m_filesPageLabel = m_window.FindGadget<Label>("files_label");
            m_filesLeft = m_window.FindGadget<Button>("files_left");
            m_filesRight = m_window.FindGadget<Button>("files_right");
            m_messageTitle = m_window.FindGadget<TitleBar>("title_message");
            m_filesTitle = m_window.FindGadget<TitleBar>("title_files");

            // update
            if (m_filesTitle != null)
            {
                // Titles get an empty argument until a commit is chosen; the file-change block
                // later replaces it with the sha.
                m_filesTitle.LocalisationArguments = new string[] {""};
            }
            if (m_messageTitle != null)
            {
                m_messageTitle.LocalisationArguments = new string[] {""};
            }

            // connect buttons
            if (m_historyLeft != null)
            {
                // Buttons that are missing from the layout are skipped, so paging works only where
                // all the named gadgets exist.
                m_historyLeft.OnButtonClick.DoEveryTime(OnHistoryPageLeft);
            }
            if (m_historyRight != null)
            {
                m_historyRight.OnButtonClick.DoEveryTime(OnHistoryPageRight);
            }
            if (m_filesLeft != null)
            {
                m_filesLeft.OnButtonClick.DoEveryTime(OnFilesPageLeft);
            }
            if (m_filesRight != null)
            {
                m_filesRight.OnButtonClick.DoEveryTime(OnFilesPageRight);
            }

            // for when destroyed
            m_window.OnDestroyed.DoEveryTime(delegate (GUIBase _gadget)
            {
                 // deactivate the module
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(SourceControlGitLog), this);

                // kill it
                m_window = null;
            });

            // create from file
            layout = m_ide.WindowManager.CreateLayout("SourceControlGitLog_Revision_Menu");
            m_revision_menu = layout[0] as ContextMenu;
            ((Button)m_revision_menu.RetrieveEntry("menu_revert")).OnButtonClick.DoEveryTime(OnRevertRevisionClick);

            // create from file
            layout = m_ide.WindowManager.CreateLayout("SourceControlGitLog_File_Menu");
            m_file_menu = layout[0] as ContextMenu;
            ((Button)m_file_menu.RetrieveEntry("menu_revert")).OnButtonClick.DoEveryTime(OnRevertFileClick);

            // update commits
            Task.Run(delegate () { StatusUpdate(); });
        }

        // changed?
        if (m_historyChanged == true)
        {
            // validate
            if (m_revisions == null)
            {
                return;
            }

            // remove the flag
            m_historyChanged = false;

            // make sure it updates
            m_revisions.RequireRender = true;
            // The rebuild is deferred to a one-shot post-render callback and holds the history
            // lock, so StatusUpdate cannot clear the lists while rows are added.
            m_revisions.OnPostRender.DoOnce(delegate (TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea)
            {
                // locks
                lock (m_revisionHistory)
                {
                    // get rid of all
                    m_revisions.RemoveAllListItems(false);

                    // go through all revisions
                    int end = Math.Min(m_revisionHistory.Count, m_historyStart + ITEM_COUNT);
                    // Rows cover [m_historyStart, end); for example, a start of 100 with 150
                    // commits adds rows 100 to 149.
                    for (int i = m_historyStart; i < end; i++)
                    {
                        // add the row
                        var label = new Label(m_revisionHistory[i]);
                        label.HandleMouseEvents = false;
                        var row = m_revisions.AddRow(new GUIBase[] { label },
                                                     new GridLayout[] { new GridLayout(100f, eGridLayoutMode.RemainderProportion)});

                        // add this as a tag
                        row.Tag = m_revisionHistorySha[i];

                        // handle the revision
                        row.OnMouseDown.DoEveryTime(UpdateRevision);

                        // attach a menu to it
                        m_revision_menu.AttachToGadget(row);
                    }

                    // update the colouring
                    m_revisions.UpdateRowColouring();
                    m_revisions.DirtyLayout();

                    // update page number
                    UpdateHistoryPage();
                }
            });
        }

        // have a revision?
        if (m_currentCommit == null)
        {
            // The file and message panes are only refreshed once a commit has been selected.
            return;
        }
        if (m_message == null)
        {
            return;
        }

        if (m_filesChanged == true)
        {
            // remove the flag
            m_filesChanged = false;

            // update
            if (m_filesTitle != null)
            {
                // Both titles take the full sha of the selected commit as their localisation
                // argument.
                m_filesTitle.LocalisationArguments = new string[] {m_currentCommit};
            }
            if (m_messageTitle != null)
            {
                m_messageTitle.LocalisationArguments = new string[] {m_currentCommit};
            }

            // set the message
            m_message.OnPostRender.DoOnce(delegate (TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea)
            {
                // set message
                m_message.Text = m_messages[m_currentCommit];
                m_message.RequireRender = true;
            });

            // forces rerender
            m_changelist.RequireRender = true;
            m_changelist.OnPostRender.DoOnce(delegate (TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea)
            {
                // locks
                lock (m_revisionFiles)
                {
                    // get rid of all
                    m_changelist.RemoveAllListItems(false);

                    // grab
                    List<KeyValuePair<string, string>> changes;
                    // If no entry exists for the sha, the list is left empty, but the page label
                    // below is still updated.
                    if (m_revisionFiles.TryGetValue(m_currentCommit, out changes) == true)
                    {
                        // go through all files
                        int end = Math.Min(changes.Count, m_filesStart + ITEM_COUNT);
                        // Same windowing as the history list, over the selected commit's files
                        // starting at m_filesStart.
                        for (int i = m_filesStart; i < end; i++)
                        {
                            // grab file
                            var file = changes[i];

                            // add the row
                            var label = new Label(file.Value);
                            label.HandleMouseEvents = false;
                            var row = m_changelist.AddRow(new GUIBase[] { label },
                                                          new GridLayout[] { new GridLayout(100f, eGridLayoutMode.RemainderProportion)});

                            // add the tag
                            row.Tag = file.Key;

                            // allow them to diff the file
                            row.OnMouseLeftDoubleClick.DoEveryTime(delegate (float _x, float _y, eMouseButtons _buttons)
                            {
                                SourceControlAction diff = new SourceControlAction("SourceControlGit:Diff", null);
                                diff.Diff(file.Key, m_currentCommit);
                                diff.End();
                            });

                            // add to the row
                            m_file_menu.AttachToGadget(row);
                        }

                        // update the colouring
                        m_changelist.UpdateRowColouring();
                        m_changelist.DirtyLayout();
                    }

                    // update page number
                    UpdateFilesPage();
                }
            });
        }
    }

    /// <summary>
    /// Collects the file name Tags of every selected file row and reverts those files to the
    /// selected commit, then asks for a full status refresh.
    /// </summary>
    private void OnRevertFileClick()
    {
        // grab files selected
        List<string> files = new List<string>();
        foreach (var selection in m_changelist.GadgetSelections)
        {
            files.Add(selection.Tag as string);
        }

        // revert to this
        SourceControlAction action = new SourceControlAction("SourceControlAction:OnRevertFileClick", null);
        action.RevertRevision(m_currentCommit, files);
        action.Status(SourceControl.STATUS_ALL);
        action.End();
    }

    private void OnRevertRevisionClick()
    {
        // revert to this
        SourceControlAction action = new SourceControlAction("SourceControlAction:OnRevertRevisionClick", null);
        // Passes "*" as the file list so the whole selected revision is reverted rather than
        // chosen files.
        action.RevertRevision(m_currentCommit, new List<string>(new string[] { "*"}));
        action.Status(SourceControl.STATUS_ALL);
        action.End();
    }

    /// <summary>
    /// Runs when the project layout closes and closes the log window, if one is open, with the
    /// Cancel reason.
    /// </summary>
    [PluginFunction("close_sourcecontrolgit_log", "close_project_layout", "Close Source Control (Git) Log", "function")]
    public void OnProjectClose()
    {
        // close
        if (m_window != null)
        {
            m_window.Close(eWindowCloseReason.Cancel);
        }
    }
}
