/*
 * Searches and replaces text across project assets through SearchReplaceUtil, with a dockable
 * window or, when a term is passed as a parameter, a single search with no window. Most state is
 * static, so every module instance shares one window and one result set. m_SearchList holds the
 * result batches delivered by the search callback, and the cursor pair m_CurrentFile and
 * m_CurrentIndex walks it for find next, find previous and replace selected. Those commands start
 * a search themselves when the list is empty. CheckSearchTermChange must run first so that a
 * changed term or option throws away stale results. OnSearchCompleted reads m_Command to decide
 * how each finished search or replace is wrapped up.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI;
using SolbeTec.TextEditor;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Core.Utils;
using Window = SolbeTec.GUI.Gadgets.Window;
using FendaRen;
using SearchResult = SolbeTec.Utils.SearchReplace.Result;
using SearchResults = System.Collections.Generic.List<SolbeTec.Utils.SearchReplace.Result>;
using SearchResultHit = SolbeTec.Utils.SearchReplace.SearchResultHit;
using SearchResultComplete = SolbeTec.Utils.SearchReplace.SearchResultComplete;
using SearchParams = SolbeTec.Utils.SearchReplace.SearchParams;
using SearchCategory = SolbeTec.Utils.SearchReplace.Category;
using SearchReplaceUtil = SolbeTec.Utils.SearchReplace;

namespace SolbeTec.Plugins.CorePlugins
{
    /// <summary>
    /// The window, text boxes, result list and cursor are static and shared by all instances, while
    /// m_ide, the option snapshots and the button references belong to the instance that built the
    /// window.
    /// </summary>
    [ModuleName("Search and Replace", "Allows you to search and replace throughout the project")]
    public class SearchReplaceDialog : IModule, IDisposable
    {
        private ModulePackage m_ide;
        /// <summary>
        /// Null whenever no window exists. OnDestroyed sets it back to null, which is what lets a
        /// later Initialise create a fresh window.
        /// </summary>
        static Window m_Window = null;
        /// <summary>
        /// Kept so a second Replace All press closes the pending confirmation before opening a new
        /// one. The dialog's own callback clears it on any answer.
        /// </summary>
        private static ConfirmDialog m_ReplaceAllConfirmDialog;
        /// <summary>
        /// Closed before a new wrap-around prompt is shown, and cleared when the dialog begins
        /// closing.
        /// </summary>
        private static ConfirmDialog m_EndOfResultsDialog = null;
        /// <summary>
        /// Each combo box holds the history list, and its DisplayGadget is the text box that every
        /// command reads.
        /// </summary>
        static ComboBox m_SearchCombobox;
        static ComboBox m_ReplaceCombobox;
        static TextBox m_SearchTextbox;
        static TextBox m_ReplaceTextbox;
        static CheckBox m_CaseSensitive;
        static CheckBox m_WholeWord;
        static CheckBox m_IgnoreComments;
        /// <summary>
        /// The term that built the current m_SearchList. It is blanked on every key release in the
        /// search box, so CheckSearchTermChange sees a mismatch and starts a new search.
        /// </summary>
        static string m_LastSearchString;
        /// <summary>
        /// Makes the search callbacks open only the first non-empty batch automatically.
        /// ResetSearchList and OnReplaceSelected reset it to false.
        /// </summary>
        static bool m_HasOpened = false;
        /// <summary>
        /// Bit flags for the asset kinds to search. This starts as SC_DND alone until CreateWindow
        /// calls CalculateSearchCategories, and the filter checkboxes then set or clear single
        /// bits.
        /// </summary>
        private static SearchCategory m_SearchCategories = SearchCategory.SC_DND;

        /// <summary>
        /// Records which operation started the running search, so OnSearchCompleted can finish it
        /// correctly.
        /// </summary>
        private static CurrentCommand m_Command = CurrentCommand.IDLE;

        static List<IFileRequest> m_requests = new List<IFileRequest>();

        /// <summary>
        /// SEARCH covers find next, previous and all. REPLACE is set by a replace-selected step and
        /// REPLACE_ALL by a confirmed Replace All.
        /// </summary>
        private enum CurrentCommand
        {
            SEARCH,
            REPLACE,
            REPLACE_ALL,
            IDLE
        }

        /// <summary>
        /// Snapshots of the option checkboxes taken in ResetSearchList, compared by
        /// CheckSearchTermChange.
        /// </summary>
        private bool m_lastWholeWord;
        private bool m_lastCaseSensitive;
        private bool m_lastIgnoreComments;

        /// <summary>
        /// Index of the current batch in m_SearchList. It can go to -1 or to Count while stepping,
        /// and LoopResults or the next command brings it back into range.
        /// </summary>
        private static int m_CurrentFile = 0;
        /// <summary>
        /// Index within the current batch. A value of -1 means before the first result:
        /// OpenSearchResult treats it as 0, and OnFindNext steps it to 0.
        /// </summary>
        private static int m_CurrentIndex = -1;
        /// <summary>
        /// One inner list per batch handed to a search callback. Find All stores empty batches too,
        /// while the other commands skip them.
        /// </summary>
        private static List<SearchResults> m_SearchList = new List<SearchResults>();
        /// <summary>
        /// Window position captured when the window starts closing, reapplied the next time
        /// CreateWindow runs in the same session.
        /// </summary>
        private static point m_lastPosition;

        private Button m_findNextButton;
        private Button m_findAllButton;
        private Button m_findPreviousButton;
        private Button m_replaceAllButton;
        private Button m_replaceSelectedButton;
        private Button m_stopSearchButton;

        public ModulePackage Package { get { return m_ide; } }

        #region " Dispose "
        /// <summary>
        /// The finalizer routes to Dispose(false), and Dispose() suppresses it after running
        /// Dispose(true).
        /// </summary>
        ~SearchReplaceDialog()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;

        /// <summary>
        /// This only sets the disposed flag, and calls after the first one do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Returns straight away, leaving m_ide unset, until project loading has finished. The
        /// first parameter chooses the mode: an XmlNode restores a saved layout, a string runs a
        /// one-off search, and no parameters opens or refocuses the window.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            if (!IDE.IsProjectLoadingComplete)
                return;

            m_ide = _ide;

            string seltxt = "";
            if (m_ide.WindowManager != null)
            {
                // Walks up the parent chain from the focused gadget and takes the selection from
                // the first text editor panel or text box found. It stops at an editor panel even
                // if that panel has no document view.
                GUIBase w = m_ide.WindowManager.ActiveGadget;
                while (w != null)
                {
                    TextEditorPanel sed = w as TextEditorPanel;
                    if (sed != null)
                    {
                        if (sed.DocumentView == null)
                            break;

                        seltxt = sed.DocumentView.GetSelectedText();
                        break;
                    }
                    else
                    {
                        TextBox txt = w as TextBox;
                        if (txt != null)
                        {
                            seltxt = txt.GetSelectedText();
                            break;
                        }
                    }
                    w = w.parent;
                }
            }

            // Parameters whose first entry is neither an XmlNode nor a string lead to no action in
            // this branch.
            if (_ide.Params != null && _ide.Params.Length > 0)
            {
                if (_ide.Params[0] is XmlNode)
                {
                    LoadProjectLayout(_ide.Params[0] as XmlNode);
                }
                else
                {
                    if (_ide.Params[0] is string)
                    {
                        SearchOnceOnly();
                    }
                }
            }
            else
            {
                // Only one window exists at a time. When it already exists it is brought into view
                // with its search text selected, and this newer instance deactivates itself.
                if (m_Window == null)
                {
                    CreateWindow();
                }
                else
                {
                    if (m_ide.WindowManager != null)
                    {
                        m_ide.WindowManager.PanToGadget(m_Window);
                    }

                    if (m_SearchTextbox != null)
                    {
                        m_ide.WindowManager.SetFocus(m_SearchTextbox, true);
                        m_SearchTextbox.SelectAll();
                    }

                    PluginManager.DeactivateModule(GetType(), this);
                }
            }

            // Runs in every mode, so an existing window receives the selection even after a
            // one-off search. For example, a selection of "foo\nbar" fills the box with "foo".
            if (!String.IsNullOrEmpty(seltxt) && m_Window != null && m_SearchTextbox != null)
            {
                // Copy in only the first line of the selection (no need for other lines)
                m_SearchTextbox.Text = seltxt.Split('\n')[0];
                m_SearchTextbox.SelectAll();
            }
        }

        /// <summary>
        /// Handler for SearchReplaceUtil's history event. The flag picks the replace box (true) or
        /// the search box (false), and the handler does nothing once the window is gone.
        /// </summary>
        private void OnSearchHistoryUpdated(bool _bReplaceHistory)
        {
            if (m_Window == null || m_Window.Destroyed)
                return;

            if (_bReplaceHistory)
            {
                if (m_ReplaceCombobox != null)
                    PopulateSearchHistory(m_ReplaceCombobox,SearchReplaceUtil.GetReplaceHistoryItems());
            } else {
                if (m_SearchCombobox != null)
                    PopulateSearchHistory(m_SearchCombobox, SearchReplaceUtil.GetSearchHistoryItems());
            }
        }

        /// <summary>
        /// Rebuilds the combo box from scratch with one Label per history entry, in the order
        /// given.
        /// </summary>
        private void PopulateSearchHistory(ComboBox cb, List<string> _items)
        {
            if (cb == null)
                return;

            cb.RemoveAllItems(false);
            foreach (string entry in _items)
            {
                Label l = new Label(entry);
                cb.AddItem(l);
            }
        }

        /// <summary>
        /// Parameter layout is [0] term, [1] case sensitive, [2] whole word, [3] ignore comments,
        /// [4] completion Action. Missing or wrongly typed entries fall back to false or null.
        /// Matches go only to the output panel because no hit callback is passed.
        /// </summary>
        private void SearchOnceOnly()
        {
            String searchText = m_ide.Params[0] as String;
            if (searchText != null)
            {
                bool caseSensitive = m_ide.Params.Length > 1 && m_ide.Params[1] is Boolean ? (Boolean)m_ide.Params[1] : false;
                bool wholeWord = m_ide.Params.Length > 2 && m_ide.Params[2] is Boolean ? (Boolean)m_ide.Params[2] : false;
                bool ignoreComments = m_ide.Params.Length > 3 && m_ide.Params[3] is Boolean ? (Boolean)m_ide.Params[3] : false;
                Action callback = (m_ide.Params.Length > 4 && m_ide.Params[4] is System.Action ? m_ide.Params[4] as System.Action : null);

                // A fixed category set that leaves out SC_DND and SC_SEQUENCES, regardless of the
                // window's filter checkboxes.
                SearchCategory category = SearchCategory.SC_SCRIPTS | SearchCategory.SC_OBJECTS | SearchCategory.SC_SHADERS | SearchCategory.SC_TIMELINES | SearchCategory.SC_ROOMS | SearchCategory.SC_NOTES;

                // Runs the caller's callback first and then deactivates the module, since a
                // one-off search keeps no window.
                Action onComplete = () =>
                {
                    // Callback action
                    if (callback != null)
                        callback();

                    PluginManager.DeactivateModule(GetType(), this);
                };

                // The results panel is opened and cleared before searching, so the output shows
                // only this run.
                Command.execute("open_search_output_panel");
                StudioConsole.Clear(eOutputStream.SearchResults);
                SearchParams p = new SearchParams(searchText, caseSensitive, wholeWord, ignoreComments);
                SearchReplaceUtil.Search(category, p, null, (List<String> _modifiedFiles) => { onComplete(); });
            }
        }

        /// <summary>
        /// Builds the window from the "SearchReplace" layout, taking its first gadget as the
        /// window. Button lookups are optional, but the two combo boxes are used without null
        /// checks, so the layout must contain them.
        /// </summary>
        private void CreateWindow()
        {
            if (m_Window == null)
            {
                List<IGadget> windows = m_ide.WindowManager.CreateLayout("SearchReplace");
                if (windows != null) m_Window = windows[0] as Window;

                if (m_Window != null)
                {
                    m_ide.WindowManager.AddWindow(m_Window);

                    m_findAllButton = m_Window.FindGadget<Button>("FindAllButton");
                    if (m_findAllButton != null)
                        m_findAllButton.OnButtonClick += OnFindAll;

                    m_findNextButton = m_Window.FindGadget<Button>("FindNextButton");
                    if (m_findNextButton != null)
                        m_findNextButton.OnButtonClick += OnFindNext;

                    m_findPreviousButton = m_Window.FindGadget<Button>("FindPreviousButton");
                    if (m_findPreviousButton != null)
                        m_findPreviousButton.OnButtonClick += OnFindPrevious;

                    m_replaceAllButton = m_Window.FindGadget<Button>("ReplaceAllButton");
                    if (m_replaceAllButton != null)
                        m_replaceAllButton.OnButtonClick += OnReplaceAll;

                    m_replaceSelectedButton = m_Window.FindGadget<Button>("ReplaceSelectedButton");
                    if (m_replaceSelectedButton != null)
                        m_replaceSelectedButton.OnButtonClick += OnReplaceSelected;

                    m_stopSearchButton = m_Window.FindGadget<Button>("StopSearchButton");
                    if (m_stopSearchButton != null)
                        m_stopSearchButton.OnButtonClick += OnStopSearch;

                    // The text of these two boxes is what every command reads, and escape clears
                    // it.
                    m_SearchCombobox = m_Window.FindGadget<ComboBox>("SearchTextbox");
                    m_SearchTextbox = m_SearchCombobox.DisplayGadget as TextBox;
                    m_SearchTextbox.OverrideFlowIndex = 1;
                    m_SearchTextbox.EscapeClearText = true;
                    m_ReplaceCombobox = m_Window.FindGadget<ComboBox>("ReplaceTextbox");
                    m_ReplaceTextbox = m_ReplaceCombobox.DisplayGadget as TextBox;
                    m_ReplaceTextbox.OverrideFlowIndex = 2;
                    m_ReplaceTextbox.EscapeClearText = true;
                    

                    PopulateSearchHistory(m_SearchCombobox, SearchReplaceUtil.GetSearchHistoryItems());
                    PopulateSearchHistory(m_ReplaceCombobox, SearchReplaceUtil.GetReplaceHistoryItems());

                    // Both SearchReplaceUtil subscriptions made here are removed in OnDestroyed.
                    SearchReplaceUtil.OnSearchHistoryUpdated += OnSearchHistoryUpdated;

                    m_CaseSensitive = m_Window.FindGadget<CheckBox>("CaseSensitiveCheck");
                    m_WholeWord = m_Window.FindGadget<CheckBox>("WholeWordCheck");
                    m_IgnoreComments = m_Window.FindGadget<CheckBox>("IgnoreCommentsCheck");
                    // Runs once after the next layout pass: it removes itself, then puts focus in
                    // the search box.
                    WindowManager.OnPostLayout += () =>
                    {
                        WindowManager.OnPostLayout.RemoveThis();
                        m_ide.WindowManager.SetFocus(m_SearchTextbox, true);
                    };

                    // An empty box still equals an empty m_LastSearchString, so releasing a key
                    // there does not force a reset.
                    m_SearchTextbox.OnKeyUp += (global::Core.CoreOS.Input.Key _key, uint _scanCode) =>
                    {
                        // Clear last search string - this will force a new search (so that new results are added to the weight-based search order)
                        m_LastSearchString = "";
                    };

                    // Clean up gadget on close
                    m_Window.OnDestroyed += OnDestroyed;

                    // Lets the project layout save call SaveProjectLayout for this window.
                    UserPrefs.ProjectLayout.RegisterForSave(m_Window, this, SaveProjectLayout, "open_search_replace");

                    // Calculate which categories are set for search
                    m_SearchCategories = CalculateSearchCategories();

                    // Only set after an earlier window has closed, so a first window keeps its
                    // layout position.
                    if (m_lastPosition != null)
                    {
                        m_Window.Left = new GUIAlignmentInput(m_lastPosition.x, eGUIAlignmentMode.Absolute, false);
                        m_Window.Top = new GUIAlignmentInput(m_lastPosition.y, eGUIAlignmentMode.Absolute, false);
                    }

                    // Stores the position as absolute coordinates, which the block above applies
                    // to the next window.
                    m_Window.OnCloseBegin += () =>
                    {
                        m_lastPosition = new point(m_Window.Left.value, m_Window.Top.value);
                    };

                    // Sets the buttons for the current search state before listening for changes,
                    // so a search already running shows correctly.
                    UpdateUIState();

                    SearchReplaceUtil.OnSearchStateChanged += OnSearchStateChanged;

                    AddFilterOptions();
                }
            }
        }

        #region Escape

        /// <summary>
        /// Forces the window closed. If no window is open, this does nothing.
        /// </summary>
        [Function("searchreplace_escape", "", "escape close", "command")]
        [InputDefault("Escape", "Cancel")]
        public void Shortcut_Escape()
        {
            if (m_Window != null && !m_Window.Destroyed)
            {
                m_Window.Close(eWindowCloseReason.CloseReason_PARENT_FORCE);
            }
        }

        #endregion

        /// <summary>
        /// For example, with SC_SCRIPTS|SC_OBJECTS, clearing SC_OBJECTS leaves SC_SCRIPTS, and
        /// setting it again restores both.
        /// </summary>
        private void ApplyFilter(SearchCategory _filter, bool _set)
        {
            if (_set)
            {
                m_SearchCategories |= _filter;
                return;
            }
            m_SearchCategories &= ~_filter;
        }

        /// <summary>
        /// Adds seven filter checkboxes, all checked, which matches the flags set by
        /// CalculateSearchCategories. No checkbox covers SC_DND, so that bit stays set.
        /// </summary>
        private void AddFilterOptions()
        {
            ComboBox filters = m_Window.FindGadget<ComboBox>("combo_filters");
            filters.IsFlagMode = true;

            CheckBox showScripts = new CheckBox();
            showScripts.LocalisedLabel = "SearchReplace_FilterScripts";
            showScripts.SetChecked(true);
            showScripts.OnUpdated += (bool _value) => { ApplyFilter(SearchCategory.SC_SCRIPTS, _value); };

            CheckBox showObjects = new CheckBox();
            showObjects.LocalisedLabel = "SearchReplace_FilterObjects";
            showObjects.SetChecked(true);
            showObjects.OnUpdated += (bool _value) => { ApplyFilter(SearchCategory.SC_OBJECTS, _value); };

            CheckBox showSequences = new CheckBox();
            showSequences.LocalisedLabel = "SearchReplace_FilterSequences";
            showSequences.SetChecked(true);
            showSequences.OnUpdated += (bool _value) => { ApplyFilter(SearchCategory.SC_SEQUENCES, _value); };

            CheckBox showRooms = new CheckBox();
            showRooms.LocalisedLabel = "SearchReplace_FilterRooms";
            showRooms.SetChecked(true);
            showRooms.OnUpdated += (bool _value) => { ApplyFilter(SearchCategory.SC_ROOMS, _value); };

            CheckBox showNotes = new CheckBox();
            showNotes.LocalisedLabel = "SearchReplace_FilterNotes";
            showNotes.SetChecked(true);
            showNotes.OnUpdated += (bool _value) => { ApplyFilter(SearchCategory.SC_NOTES, _value); };

            CheckBox showTimelines = new CheckBox();
            showTimelines.LocalisedLabel = "SearchReplace_FilterTimelines";
            showTimelines.SetChecked(true);
            showTimelines.OnUpdated += (bool _value) => { ApplyFilter(SearchCategory.SC_TIMELINES, _value); };

            CheckBox showShaders = new CheckBox();
            showShaders.LocalisedLabel = "SearchReplace_FilterShaders";
            showShaders.SetChecked(true);
            showShaders.OnUpdated += (bool _value) => { ApplyFilter(SearchCategory.SC_SHADERS, _value); };

            filters.AddItem(showScripts);
            filters.AddItem(showObjects);
            filters.AddItem(showSequences);
            filters.AddItem(showRooms);
            filters.AddItem(showNotes);
            filters.AddItem(showTimelines);
            filters.AddItem(showShaders);
        }

        void OnSearchStateChanged(SearchReplaceUtil.eSearchState _state)
        {
            UpdateUIState();
        }

        /// <summary>
        /// The five action buttons are enabled only while SearchReplaceUtil is idle, and Stop only
        /// while it is busy. Any other state disables all six. All six buttons must have been found
        /// in the layout.
        /// </summary>
        void UpdateUIState()
        {
            if (m_Window == null || m_Window.Destroyed)
                return;

            bool active = SearchReplaceUtil.SearchState == SearchReplaceUtil.eSearchState.SSTATE_IDLE;
            bool busy = SearchReplaceUtil.SearchState == SearchReplaceUtil.eSearchState.SSTATE_BUSY;

            m_findNextButton.Deactivated = !active;
            m_findAllButton.Deactivated = !active;
            m_findPreviousButton.Deactivated = !active;
            m_replaceAllButton.Deactivated = !active;
            m_replaceSelectedButton.Deactivated = !active;
            m_stopSearchButton.Deactivated = !busy;
        }

        void OnStopSearch()
        {
            SearchReplaceUtil.StopSearch();
        }

        /// <summary>
        /// Clears the shared window so the next Initialise builds a new one, and drops the event
        /// handlers. m_SearchList and the cursor are kept.
        /// </summary>
        void OnDestroyed(GUIBase _gadget)
        {
            m_Window = null;
            m_requests.Clear();
            SearchReplaceUtil.ClearSearchHighlight();
            SearchReplaceUtil.OnSearchHistoryUpdated -= OnSearchHistoryUpdated;
            SearchReplaceUtil.OnSearchStateChanged -= OnSearchStateChanged;
            PluginManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Opens and clears the results panel, then writes a header line. The replace form is used
        /// when a replacement is given. If the localised format string is malformed, an empty line
        /// is written instead.
        /// </summary>
        void OpenSearchOutput(string _searchTerm, string _replacement = null)
        {
            Command.execute("open_search_output_panel");
            StudioConsole.Clear(eOutputStream.SearchResults);
            string formattedSearch = string.Empty;
            try
            {
                if (_replacement == null)
                {
                    formattedSearch = string.Format(Language.GetString("SearchReplace_SearchStart"), _searchTerm);
                } else
                {
                    formattedSearch = string.Format(Language.GetString("SearchReplace_ReplaceAllStart"), _searchTerm, _replacement);
                }
            }
            catch (FormatException)
            { }
            StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), formattedSearch);
        }

        /// <summary>
        /// For example, with batches [a,b],[c] and the cursor on b (0,1): b is the last in its
        /// batch, so the file becomes 1, the index becomes -1, and the recursive call steps to
        /// (1,0) and opens c. The next press moves the file to 2, which equals Count, and asks
        /// about wrapping.
        /// </summary>
        void OnFindNext()
        {
            // Must come before the empty check: a changed term clears the list, so the search
            // branch below runs.
            CheckSearchTermChange();

            if (m_SearchList.Count == 0)
            {
                // Have to do a search request first
                if (!SearchReplaceUtil.Ready())
                    return;

                // Batches arrive through the first callback while the search runs. The first
                // non-empty batch is opened at once, and the cursor (0,-1) left by ResetSearchList
                // becomes (0,0).
                m_Command = CurrentCommand.SEARCH;

                m_SearchList.Clear();

                OpenSearchOutput(m_LastSearchString);

                SearchReplaceUtil.AddSearchHistoryItem(m_LastSearchString);
                SearchReplaceUtil.SearchParams p = new SearchReplaceUtil.SearchParams(m_LastSearchString, m_CaseSensitive.Checked, m_WholeWord.Checked, m_IgnoreComments.Checked);
                SearchReplaceUtil.Search(m_SearchCategories, p, (List<SearchResult> _results) => {
                    if (_results.Count == 0) return;
                    OnSearchResultHit(_results);
                    m_SearchList.Add(_results);
                    if (!m_HasOpened)
                    {
                        m_HasOpened = true;
                        OpenSearchResult(false);
                    }
                }, (List<string> _modifiedFiles) => { OnSearchCompleted(_modifiedFiles); });
                return;
            }

            // OnFindPrevious leaves the file index at -1 while its wrap prompt is waiting, so
            // stepping forward does nothing until the prompt is answered.
            if (m_CurrentFile < 0)
                return;

            if (m_CurrentFile >= m_SearchList.Count)
            {
                // Loop through results
                LoopResults(true);
                return;
            }

            if (m_CurrentIndex < m_SearchList[m_CurrentFile].Count - 1)
            {
                m_CurrentIndex++;
            }
            else
            {
                m_CurrentFile++;
                if (m_CurrentFile == m_SearchList.Count)
                {
                    // Loop through results
                    LoopResults(true);
                    return;
                }
                else
                {
                    // The recursive call moves to index 0 of the new batch. An empty batch fails
                    // the Count - 1 test as well, so it is skipped by a further step.
                    m_CurrentIndex = -1;
                    OnFindNext();
                    return;
                }
            }

            OpenSearchResult(false);
        }

        /// <summary>
        /// For example, with batches [a,b],[c] and the cursor on c (1,0): the file goes to 0 and
        /// the index to 1, so b opens. Stepping back from a sets the file to -1 and asks about
        /// wrapping.
        /// </summary>
        void OnFindPrevious()
        {
            CheckSearchTermChange();

            if (m_SearchList.Count == 0)
            {
                // Have to do a search request first
                if (!SearchReplaceUtil.Ready())
                    return;

                m_Command = CurrentCommand.SEARCH;
                m_SearchList.Clear();

                OpenSearchOutput(m_LastSearchString);

                SearchReplaceUtil.AddSearchHistoryItem(m_LastSearchString);
                SearchReplaceUtil.SearchParams p = new SearchReplaceUtil.SearchParams(m_LastSearchString, m_CaseSensitive.Checked, m_WholeWord.Checked, m_IgnoreComments.Checked);
                SearchReplaceUtil.Search(m_SearchCategories, p, (List<SearchResult> _results) => {
                    if (_results.Count == 0) return;
                    OnSearchResultHit(_results);
                    m_SearchList.Add(_results);
                    if (!m_HasOpened)
                    {
                        m_HasOpened = true;
                        OpenSearchResult(false);
                    }
                }, (List<string> _modifiedFiles) => { OnSearchCompleted(_modifiedFiles); });
                return;
            }

            // A file index of -1 means the start was passed before, so the user is asked whether
            // to wrap to the end.
            if (m_CurrentFile < 0)
            {
                // Loop through results
                LoopResults(false);
                return;
            }

            if (m_CurrentIndex > 0)
            {
                m_CurrentIndex--;
            }
            else
            {
                m_CurrentFile--;

                if (m_CurrentFile < 0)
                {
                    // Loop through results
                    LoopResults(false);
                    return;
                }

                // For an empty batch this gives -1, so nothing opens below, and the next press
                // steps back one more batch.
                m_CurrentIndex = m_SearchList[m_CurrentFile].Count - 1;
            }

            if (m_CurrentIndex > -1)
                OpenSearchResult(false);
        }

        /// <summary>
        /// A DnD result counts as highlighted when its own view has any selection. A script result
        /// counts when some open view of the script has its selection starting exactly at the
        /// match.
        /// </summary>
        bool IsCurrentSearchResultHighlighted()
        {
            SearchResult result = GetCurrentSearchResult();
            if (result != null)
            {
                if (result.isDnd)
                {
                    if (result.DocView != null && result.DocView.HasSelection())
                    {
                        return true;
                    }
                }
                else
                {
                    IReadOnlyList<DocumentView> views = TextEditorManager.GetDocumentViews(result.script);
                    if (views != null)
                    {
                        foreach (DocumentView view in views)
                        {
                            if (IsSearchResultHighlighted(result, view))
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the selection start is compared with the result's line and character. The selection
        /// end is not checked.
        /// </summary>
        public static bool IsSearchResultHighlighted(SearchResult _result, DocumentView _docView)
        {
            if (_docView == null || _result == null)
                return false;

            int lineNum, charNum;
            if (_docView.GetSelectionStart(out lineNum, out charNum))
            {
                if (_result.lineNum == lineNum && _result.charNum == charNum)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works in two steps: one press opens and selects a match, and a later press replaces it
        /// only if that match is still selected. Both terms go into history on every press.
        /// </summary>
        void OnReplaceSelected()
        {
            CheckSearchTermChange();
            SearchReplaceUtil.AddSearchHistoryItem(m_LastSearchString);
            SearchReplaceUtil.AddReplaceHistoryItem(m_ReplaceTextbox.Text);

            if (m_SearchList.Count == 0)
            {
                // Have to do a search request first
                if (!SearchReplaceUtil.Ready())
                    return;

                m_SearchList.Clear();

                m_Command = CurrentCommand.SEARCH;

                OpenSearchOutput(m_LastSearchString);

                // Reset here as well because an unchanged term skips ResetSearchList, and the flag
                // can still be true after earlier replacements emptied the list.
                m_HasOpened = false;
                SearchReplaceUtil.SearchParams p = new SearchReplaceUtil.SearchParams(m_LastSearchString, m_CaseSensitive.Checked, m_WholeWord.Checked, m_IgnoreComments.Checked);
                SearchReplaceUtil.Search(m_SearchCategories, p, (List<SearchResult> _results) => {
                    if (_results.Count == 0) return;
                    m_SearchList.Add(_results);
                    if (!m_HasOpened)
                    {
                        m_HasOpened = true;
                        OpenSearchResult(false);
                    }
                    OnSearchResultHit(_results);
                }, (List<string> _modifiedFiles) => { OnSearchCompleted(_modifiedFiles); });

                // If this is the first one in the list, we will skip it. Replace doesn't happen on find, only on 'replace selected'.
                m_CurrentIndex = 0;
                return;
            }

            // If the caret has moved off the current match, the match is selected again and
            // nothing is replaced.
            if (!IsCurrentSearchResultHighlighted())
            {
                OpenSearchResult(false);
                return;
            }

            m_Command = CurrentCommand.REPLACE;

            // For example, with [a,b,c] and b replaced at index 1, the list becomes [a,c] with
            // index 0, and OnFindNext steps to 1, which is c.
            bool startOfSearch = (m_CurrentIndex == 0);
            OpenSearchResult(true);
            if (startOfSearch)
            {
                // If this is the first one in the list, reset it so we don't skip it
                // (OnFindNext will increase this)
                m_CurrentIndex = -1;
            }
            OnFindNext();

            if (m_SearchList.Count <= 0)
            {
                MessageDialog.ShowWarning("SearchReplace_Title", "SearchReplace_NoResults");
            }
        }

        /// <summary>
        /// Readiness is checked before asking. On a yes, the text box contents are used directly,
        /// and an empty term cancels. Replacements are written to the output only and are not
        /// stored in m_SearchList.
        /// </summary>
        void OnReplaceAll()
        {
            if (!SearchReplaceUtil.Ready())
                return;

            if (m_ReplaceAllConfirmDialog != null)
                m_ReplaceAllConfirmDialog.Close();

            m_ReplaceAllConfirmDialog = ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult _dialogResult) => 
                                                            {
                                            if (_dialogResult == ConfirmDialog.eResult.Confirm_YES)
                                            {
                                                if (string.IsNullOrEmpty(m_SearchTextbox.Text))
                                                    return;

                                                ResetSearchList();
                                                m_Command = CurrentCommand.REPLACE_ALL;

                                                OpenSearchOutput(m_SearchTextbox.Text, m_ReplaceTextbox.Text);

                                                SearchReplaceUtil.AddSearchHistoryItem(m_SearchTextbox.Text);
                                                SearchReplaceUtil.AddReplaceHistoryItem(m_ReplaceTextbox.Text);
                                                SearchReplaceUtil.SearchParams p = new SearchReplaceUtil.SearchParams(m_SearchTextbox.Text, m_CaseSensitive.Checked, m_WholeWord.Checked, m_IgnoreComments.Checked, m_ReplaceTextbox.Text);
                                                SearchReplaceUtil.ReplaceAll(m_SearchCategories, p, (List<SearchResult> _results) => {
                                                    OnSearchResultHit(_results);
                                                }, (List<string> _modifiedFiles) => { OnSearchCompleted(_modifiedFiles);});
                                            }
                                            // Cleared on any answer, so the next Replace All does
                                            // not try to close a finished dialog.
                                            m_ReplaceAllConfirmDialog = null;
                                        }, "SearchReplace_ReplaceAllQuery", "Dialog_Confirm", null, true);
        }

        /// <summary>
        /// Maps a flat index over all results onto the batch and index. With batch sizes [2,3],
        /// index 3 gives 3-2=1 (not negative), then 1-3=-2, so the cursor becomes (1, 3-2) = (1,1).
        /// An index beyond the total leaves the file at Count and the index unchanged.
        /// </summary>
        public static void SetSearchResult(int _index)
        {
            if (_index == 0)
            {
                m_CurrentIndex = 0;
                m_CurrentFile = 0;
            }
            else
            {
                //Step through each entry in the FILES
                m_CurrentFile = 0;
                while (m_CurrentFile < m_SearchList.Count)
                {
                    _index -= m_SearchList[m_CurrentFile].Count;
                    if (_index < 0)
                    {
                        //We've hit the file, so set the current index to how far through the list we are
                        m_CurrentIndex = (m_SearchList[m_CurrentFile].Count) + _index;
                        break;
                    }
                    m_CurrentFile++;
                }
            }
        }

        /// <summary>
        /// Reads the current result without changing the cursor: -1 is treated as 0, and null comes
        /// back when the cursor is out of range.
        /// </summary>
        private static SearchResult GetCurrentSearchResult()
        {
            int index = Math.Max(m_CurrentIndex, 0);
            if (m_SearchList != null && m_CurrentFile < m_SearchList.Count)
            {
                if (m_SearchList[m_CurrentFile] != null && index < m_SearchList[m_CurrentFile].Count)
                {
                    return m_SearchList[m_CurrentFile][index];
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the current result and moves every open view of its script, or the DnD result's
        /// own view, to the match. When replacing, it also rewrites the match, shifts later matches
        /// on the same line, and removes the result from the list. In every case it finishes by
        /// sending the flat position to select_search_result.
        /// </summary>
        public static void OpenSearchResult(bool _replace)
        {
            if (-1 == m_CurrentIndex)
            {
                m_CurrentIndex = 0;
            }

            if (m_SearchList != null && m_CurrentFile < m_SearchList.Count)
            {
                if (m_SearchList[m_CurrentFile] != null && m_CurrentIndex < m_SearchList[m_CurrentFile].Count)
                {
                    SearchReplaceUtil.Open(m_SearchList[m_CurrentFile][m_CurrentIndex]);

                    // highlight on all documents
                    SearchReplaceUtil.Result res = m_SearchList[m_CurrentFile][m_CurrentIndex];

                    IEnumerable<DocumentView> views = null;

                    if (res.isDnd)
                    {
                        // DnD views get selected directly
                        views = new List<DocumentView>() { res.DocView };
                    }
                    else
                    {
                        views = TextEditorManager.GetDocumentViews(res.script);
                    }

                    if (views != null)
                    {
                        foreach (DocumentView view in views)
                        {
                            if (view != null && view.GetDocument() != null)
                            {
                                view.GotoPositionInEditor(res.matched, res.lineNum, res.charNum);

                                if (_replace)
                                {
                                    StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), res);
                                    view.ReplaceSearchString(m_ReplaceTextbox.Text, true);
                                    var doc = view.GetDocument();
                                    doc.OnDocumentChanged.Throw(view);

                                    List<SearchReplaceUtil.Replace> replaces = new List<SearchReplaceUtil.Replace>();

                                    // Shift all search results
                                    foreach (SearchResult result in m_SearchList[m_CurrentFile])
                                    {
                                        SearchReplaceUtil.Replace rep = new SearchReplaceUtil.Replace();
                                        rep.from = result;
                                        // The replaced result maps to null. Every other result
                                        // maps to itself, with the shifted position it has after
                                        // this loop.
                                        rep.to = result == res ? null : result;
                                        if (result.lineNum == res.lineNum)
                                        {
                                            // For DnD results, only matches in the same item and
                                            // argument share the edited text, so others with the
                                            // same line number are left as they are.
                                            if (!result.isDnd || (result.DnDHash == res.DnDHash && result.DnDArgIndex == res.DnDArgIndex))
                                            {
                                                if (result.charNum > res.charNum)
                                                {
                                                    result.charNum += (m_ReplaceTextbox.Text.Length - result.matched.Length);
                                                }

                                                result.context = SearchReplaceUtil.GetSensibleContext(doc.GetTextForLine(result.lineNum), ref result.charNum, result.matched.Length);
                                            }
                                        }

                                        replaces.Add(rep);
                                    }

                                    // Removing the result and stepping the index back one lets the
                                    // next OnFindNext land on the entry after it. If the batch
                                    // becomes empty, the batch is dropped and the next batch takes
                                    // its file index.
                                    m_SearchList[m_CurrentFile].RemoveAt(m_CurrentIndex);
                                    if (m_SearchList[m_CurrentFile].Count == 0)
                                    {
                                        m_SearchList.RemoveAt(m_CurrentFile);
                                    }

                                    m_CurrentIndex--;

                                    StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), replaces);
                                }
                            }
                        }
                    }
                }
            }
            // The inverse of SetSearchResult: the sizes of earlier batches plus the index within
            // the current one. With sizes [2,3] and cursor (1,1), this gives 2+1=3.
            int currentFile = 0;

            for (int i = m_CurrentFile - 1; i > -1; i--)
            {
                currentFile += m_SearchList[i].Count;
            }

            currentFile += m_CurrentIndex;
            Command.execute("select_search_result", currentFile);
        }

        /// <summary>
        /// Yes going forward moves to (0,-1) so OnFindNext opens the first result. Yes going back
        /// sets the index to one past the last batch's end so OnFindPrevious steps onto its last
        /// result. No clamps the cursor to the last result going forward or to the first going
        /// back.
        /// </summary>
        void LoopResults(bool _isNext)
        {
            ConfirmDialog.ConfirmDialogResult result = delegate (ConfirmDialog.eResult _result)
            {
                if (_result == ConfirmDialog.eResult.Confirm_YES)
                {
                    if (_isNext)
                    {
                        m_CurrentFile = 0;
                        m_CurrentIndex = -1;
                        OnFindNext();
                    }
                    else
                    {
                        m_CurrentFile = m_SearchList.Count - 1;
                        m_CurrentIndex = m_SearchList[m_CurrentFile].Count;
                        OnFindPrevious();
                    }

                }
                else
                {
                    if (_isNext)
                    {
                        m_CurrentFile = m_SearchList.Count - 1;
                        m_CurrentIndex = m_SearchList[m_CurrentFile].Count - 1;
                    }
                    else
                    {
                        m_CurrentIndex = 0;
                        m_CurrentFile = 0;
                    }
                }
            };

            // Only one wrap prompt is kept open, so repeated presses replace it.
            if (m_EndOfResultsDialog != null)
            {
                m_EndOfResultsDialog.Close();
            }

            // With no results there is nothing to wrap to, so no prompt is shown.
            if (0 < m_SearchList.Count)
            {
                m_EndOfResultsDialog = ConfirmDialog.ShowDialog("YesNoDialog", result, "SearchReplace_EndOfResults", "SearchReplace_Title", null, false);
                if (m_EndOfResultsDialog != null)
                {
                    m_ide.WindowManager.AddWindow(m_EndOfResultsDialog);
                    m_ide.WindowManager.SetFocus(m_EndOfResultsDialog, true);
                }

                // Clearing the reference on close stops the next prompt from closing a dialog that
                // is already gone.
                m_EndOfResultsDialog.OnCloseBegin += () =>
                {
                    m_EndOfResultsDialog = null;
                };
            }
        }

        /// <summary>
        /// Always starts a fresh search, even for an unchanged term. Every batch is stored, empty
        /// ones included, and nothing is opened automatically.
        /// </summary>
        void OnFindAll()
        {
            if (!SearchReplaceUtil.Ready())
                return;

            ResetSearchList();

            m_Command = CurrentCommand.SEARCH;

            OpenSearchOutput(m_LastSearchString);

            SearchReplaceUtil.AddSearchHistoryItem(m_LastSearchString);
            SearchReplaceUtil.SearchParams p = new SearchReplaceUtil.SearchParams(m_LastSearchString, m_CaseSensitive.Checked, m_WholeWord.Checked, m_IgnoreComments.Checked);
            SearchReplaceUtil.Search(m_SearchCategories, p, (List<SearchResult> _results) => {
                m_SearchList.Add(_results);
                OnSearchResultHit(_results);
            }, (List<string> _modifiedFiles) => { OnSearchCompleted(_modifiedFiles); });
        }

        /// <summary>
        /// Compares the search box and the three option checkboxes with the snapshot from the last
        /// reset. Any difference discards the current results.
        /// </summary>
        void CheckSearchTermChange()
        {
            if (m_SearchTextbox != null)
            {
                if (m_SearchTextbox.Text != m_LastSearchString ||
                    (m_lastCaseSensitive != m_CaseSensitive.Checked) ||
                    (m_lastWholeWord != m_WholeWord.Checked) ||
                    (m_lastIgnoreComments != m_IgnoreComments.Checked))
                {
                    ResetSearchList();
                }
            }
        }

        /// <summary>
        /// Takes a new snapshot of the term and options and moves the cursor to (0,-1). Each batch
        /// list is emptied itself, not just removed from the outer list.
        /// </summary>
        void ResetSearchList()
        {
            m_CurrentIndex = -1;
            m_CurrentFile = 0;
            m_LastSearchString = m_SearchTextbox.Text;
            m_lastWholeWord = m_WholeWord.Checked;
            m_lastCaseSensitive = m_CaseSensitive.Checked;
            m_lastIgnoreComments = m_IgnoreComments.Checked;
            m_HasOpened = false;
            for (int index = 0; index < m_SearchList.Count; index++)
            {
                m_SearchList[index].Clear();
            }
            m_SearchList.Clear();
        }

        /// <summary>
        /// Sets all eight category flags, including SC_DND, which the filter checkboxes can later
        /// clear apart from SC_DND.
        /// </summary>
        SearchCategory CalculateSearchCategories()
        {
            SearchCategory result = 0;
            result |= SearchCategory.SC_SCRIPTS;
            result |= SearchCategory.SC_OBJECTS;
            result |= SearchCategory.SC_ROOMS;
            result |= SearchCategory.SC_SEQUENCES;
            result |= SearchCategory.SC_SHADERS;
            result |= SearchCategory.SC_TIMELINES;
            result |= SearchCategory.SC_NOTES;
            result |= SearchCategory.SC_DND;

            return result;
        }

        public static void OnSearchResultHit(SearchResults _results)
        {
            StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), _results);
        }

        /// <summary>
        /// Called by the project layout save and writes nothing when no window is open.
        /// </summary>
        void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (m_Window != null)
            {
                UserPrefs.WindowInfo wInfo = new UserPrefs.WindowInfo(m_Window, "SearchReplace", false);
                wInfo.SaveLayout(_xmlDoc, _layoutNode);
            }
        }

        /// <summary>
        /// Builds the window if needed, then applies the saved position, size and dock state on top
        /// of it.
        /// </summary>
        void LoadProjectLayout(XmlNode _xmlNode)
        {
            CreateWindow();

            UserPrefs.WindowInfo wInfo = new UserPrefs.WindowInfo(m_Window, "SearchReplace", false);
            wInfo.LoadLayout(_xmlNode);

            m_Window.Left = (wInfo.left);
            m_Window.Top = (wInfo.top);
            m_Window.Width = (wInfo.width);
            m_Window.Height = (wInfo.height);

            m_ide.RestoreDockState(m_Window);
        }

        /// <summary>
        /// Does nothing if no window is open. Otherwise it forces the window closed and deactivates
        /// this instance.
        /// </summary>
        [Function("close_search_replace", "close_project_layout", "Close search and replace", "function")]
        public void close_search_replace()
        {
            if (m_Window != null)
            {
                m_Window.Close(eWindowCloseReason.CloseReason_PARENT_FORCE);
                PluginManager.DeactivateModule(GetType(), this);
            }
        }

        /// <summary>
        /// Passes only the files changed by Replace All on for reparsing.
        /// </summary>
        void TriggerCodePublisher(List<String> _modifiedFiles)
        {
            // Invoke Reparse All
            CodePublisher.ReparseAll(_modifiedFiles);
        }

        /// <summary>
        /// SEARCH and REPLACE_ALL write the completion message and return to IDLE, and REPLACE_ALL
        /// first reparses the modified files. REPLACE returns to IDLE silently, and IDLE does
        /// nothing.
        /// </summary>
        public void OnSearchCompleted(List<String> _modifiedFiles)
        {
            switch (m_Command)
            {
                case CurrentCommand.SEARCH:
                    {
                        StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), "SearchReplace_Complete");
                        m_Command = CurrentCommand.IDLE;
                    }
                    break;
                case CurrentCommand.REPLACE_ALL:
                    {
                        TriggerCodePublisher(_modifiedFiles);

                        StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), "SearchReplace_Complete");
                        m_Command = CurrentCommand.IDLE;
                    }
                    break;
                case CurrentCommand.REPLACE:
                    {
                        m_Command = CurrentCommand.IDLE;
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
