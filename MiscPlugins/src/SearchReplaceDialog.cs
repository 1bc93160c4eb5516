/*
 * Drives the project-wide find-and-replace window. It builds the window from a named layout, wires
 * its buttons, combo boxes and check boxes, and turns clicks into SearchReplace.Search or
 * ReplaceAll calls whose result batches come back through callbacks into m_SearchList, a list of
 * lists. Find next, find previous and replace selected walk that structure with the cursor pair
 * m_CurrentFile and m_CurrentIndex. OpenSearchResult moves the editor to the result under the
 * cursor, can replace it, and reports the flattened result position through the
 * select_search_result command. Most fields are static, so the window, results and cursor are
 * shared by every instance, and the static SetSearchResult can move the cursor from outside.
 * Initialise must run first and chooses between restoring a saved layout, running one search
 * without the window, and opening or refocusing the window, while OnDestroyed removes the
 * subscriptions, shortcuts and module activation that these set up.
 */
using Core.CoreOS.Input;
using CorePlugins.Attributes;
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using FendaRen;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Search and Replace", "Allows you to search and replace throughout the project")]
    public class SearchReplaceDialog : IProvideIDE, IDisposable, IShortcutContext
    {
        //-------------------------------------------------------
        public ModulePackage Package
        {
            get
            {
                // Null until Initialise has run past its project-loading check, because that is
                // the only place m_ide is assigned.
                return m_ide;
            }
        }

        /// <summary>
        /// Dispose and the finalizer share one guarded overload, and that overload only flips the
        /// disposed flag. Event unsubscription and shortcut removal are done in OnDestroyed when
        /// the window goes away, not here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is skipped, so Dispose(false) runs at most
            // once through the finalizer and only when Dispose was never called.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        /// <summary>
        /// Runs only when Dispose was not called, and takes the same guarded path with disposing
        /// set to false.
        /// </summary>
        ~SearchReplaceDialog()
        {
            Dispose(false);
        }

        //-------------------------------------------------------
        public void Initialise(ModulePackage _ide)
        {
            // While the project is still loading the method returns before m_ide is stored, so no
            // window is created, no shortcuts are registered and the module stays active until a
            // later call.
            if (!IDE.IsProjectLoadingComplete)
            {
                return;
            }

            m_ide = _ide;

            // Get any text that is selected to prefill the search box
            string text = "";
            // Walks from the focused gadget up through its parents and takes the selection of the
            // nearest text editor panel or plain text box. A text editor panel with no
            // DocumentView stops the walk with empty text instead of continuing to an outer text
            // box.
            if (m_ide.WindowManager != null)
            {
                GUIBase g = m_ide.WindowManager.ActiveGadget;
                while (g != null)
                {
                    TextEditorPanel tep = g as TextEditorPanel;
                    if (tep != null)
                    {
                        if (tep.DocumentView == null)
                        {
                            break;
                        }
                        text = tep.DocumentView.GetSelectedText();
                        break;
                    }

                    TextBox tb = g as TextBox;
                    if (tb != null)
                    {
                        text = tb.GetSelectedText();
                        break;
                    }

                    g = g.parent;
                }
            }

            // Figure out whether this is an initial open or a reload of a layout
            if (m_ide.Params != null && m_ide.Params.Length > 0)
            {
                // The type of the first parameter selects the mode. An XmlNode means a saved
                // layout is being restored, and a string means a one-off search with no window.
                // Any other non-empty parameter array does neither, and only the prefill step
                // below can still apply.
                if (m_ide.Params[0] is XmlNode)
                {
                    // Open from reload project
                    LoadProjectLayout(m_ide.Params[0] as XmlNode);
                }
                else if (m_ide.Params[0] is string)
                {
                    // Open and perform search
                    SearchOnceOnly();
                }
            }
            else
            {
                // m_Window is static, so a window opened by an earlier instance counts here. In
                // that case this instance only brings the existing window forward and then
                // deactivates itself.
                if (m_Window == null)
                {
                    // New user open
                    CreateWindow();

                    // Shortcuts are registered only on the path that builds a new window, and
                    // OnDestroyed unregisters them from m_shortcuts.
                    m_shortcuts = AddShortcuts();
                }
                else
                {
                    // Reopening
                    if (m_ide.WindowManager != null)
                    {
                        m_ide.WindowManager.PanToGadget(m_Window);
                    }

                    if (m_SearchTextbox != null)
                    {
                        // Focusing and then selecting all of the old term lets typing overwrite it
                        // straight away.
                        m_ide.WindowManager.SetFocus(m_SearchTextbox);
                        m_SearchTextbox.SelectAll();
                    }

                    // Deactivate this action
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                }
            }
            // The prefill runs after every branch, so it reaches a newly created window and a
            // reopened one alike. When no window exists, as in the one-off search path, the
            // selected text is dropped.
            if (!string.IsNullOrEmpty(text))
            {
                // Prefill search box
                if (m_Window != null && m_SearchTextbox != null)
                {
                    // Only the first line of a multi-line selection is used. For example, a
                    // selection of "foo\nbar" becomes "foo".
                    m_SearchTextbox.Text = text.Split('\n')[0];
                    m_SearchTextbox.SelectAll();
                }
            }
        }

	    /// <summary>
	    /// Handler for SearchReplace.OnSearchHistoryUpdated. The flag picks which combo box to
	    /// rebuild: true means the replace history and false means the search history. Calls that
	    /// arrive after the window is destroyed are ignored.
	    /// </summary>
	    private void OnSearchHistoryUpdated(bool _bReplaceHistory)
	    {
	        if (m_Window != null && !m_Window.Destroyed)
	        {
	            if (_bReplaceHistory)
	            {
	                if (m_ReplaceCombobox != null)
	                {
	                    PopulateSearchHistory(m_ReplaceCombobox, SearchReplace.GetReplaceHistoryItems());
	                }
	            }
	            else
	            {
	                if (m_SearchCombobox != null)
	                {
	                    PopulateSearchHistory(m_SearchCombobox, SearchReplace.GetSearchHistoryItems());
	                }
	            }
	        }
	    }
	
	    /// <summary>
	    /// Rebuilds the drop-down from scratch. It removes every item and then adds one Label per
	    /// string in the order given, so repeated strings in the list appear as repeated items.
	    /// </summary>
	    private void PopulateSearchHistory(ComboBox cb, List<string> _items)
	    {
	        if (cb != null)
	        {
	            // Remove any old items
	            cb.RemoveAllItems();
	        
	            // Create new items
	            foreach(string s in _items)
	            {
	                Label label = new Label(s);
	                cb.AddItem(label);
	            }
	        }
	    }

	    //-------------------------------------------------------
	    private void SearchOnceOnly()
        {
            // Parameters are positional: [0] is the search term, [1] case-sensitive, [2] whole
            // word, [3] ignore comments and [4] a completion Action. A missing or wrongly typed
            // entry falls back to false or null. For example, {"foo", true} searches
            // case-sensitively for "foo" with the other options off.
            var cmd = m_ide.Params[0] as string;
            if (cmd != null)
            {
                bool caseSensitive = m_ide.Params.Length > 1 && m_ide.Params[1] is bool sense ? sense : false;
                bool wholeWord = m_ide.Params.Length > 2 && m_ide.Params[2] is bool whole ? whole : false;
                bool ignoreComments = m_ide.Params.Length > 3 && m_ide.Params[3] is bool comments ? comments : false;
                Action callback = m_ide.Params.Length > 4 && m_ide.Params[4] is Action action ? action : null;
                // This category set is fixed and does not depend on the filter drop-down or
                // m_SearchCategories. It also leaves out SEQUENCE and CONSTANTS_AND_MACROS, which
                // interactive searches include.
                var categories = SearchReplace.Category.SCRIPT
                    | SearchReplace.Category.OBJECT
                    | SearchReplace.Category.SHADER
                    | SearchReplace.Category.TIMELINE
                    | SearchReplace.Category.ROOM
                    | SearchReplace.Category.NOTES;
                // The caller's callback runs before the module deactivates itself, so the callback
                // still runs while this instance is active.
                Action onComplete = () =>
                {
                    if (callback != null)
                    {
                        callback();
                    }
                    // Close this dialog once the search is done
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                };

                string searchTerm = cmd;
                // The output panel is opened and cleared before the search starts, so these hits
                // do not mix with output from an earlier run.
                Command.execute("open_search_output_panel");
                StudioConsole.Clear(eOutputStream.SearchResults);

                var searchParams = new SearchReplace.SearchParams(
                    searchTerm, 
                    caseSensitive, 
                    wholeWord, 
                    ignoreComments);
                
                // No per-batch result handler is passed, so these hits are neither stored in
                // m_SearchList nor written by OnSearchResultHit. m_Command and OnSearchCompleted
                // are not involved either; only the completion lambda runs.
                SearchReplace.Search(categories, searchParams, null,
                    (List<string> _modifiedFiles) =>
                    {
                        onComplete();
                    }
                );
            }        
        }

        //-------------------------------------------------------
        private void CreateWindow()
        {
            // Guarded by the static m_Window, so once a window exists, repeated calls, including
            // the one in LoadProjectLayout, build nothing new.
            if (m_Window == null)
            {
                // Only the first gadget of the "SearchReplace" layout is used. If it is not a
                // Window, m_Window stays null and none of the wiring below runs.
                List<IGadget> layout = m_ide.WindowManager.CreateLayout("SearchReplace");

                // Extract the first window from the layout
                if (layout != null)
                {
                    m_Window = layout[0] as Window;
                }

                // Install the loaded gadgets
                if (m_Window != null)
                {
                    // The window is handed to the window manager before its gadgets are looked up
                    // and hooked.
                    m_ide.WindowManager.AddWindow(m_Window, false);

                    // hook up all the buttons we use
                    m_findAllButton = m_Window.FindGadget<Button>("FindAllButton");
                    if (m_findAllButton != null)
                    {
                        // Each button is looked up by gadget name and gets a handler that is kept
                        // for every click. A button missing from the layout is left null.
                        m_findAllButton.OnButtonClick.DoEveryTime(OnFindAll);
                    }

                    m_findNextButton = m_Window.FindGadget<Button>("FindNextButton");
                    if (m_findNextButton != null)
                    {
                        m_findNextButton.OnButtonClick.DoEveryTime(OnFindNext);
                    }

                    m_findPreviousButton = m_Window.FindGadget<Button>("FindPreviousButton");
                    if (m_findPreviousButton != null)
                    {
                        m_findPreviousButton.OnButtonClick.DoEveryTime(OnFindPrevious);
                    }

                    m_replaceAllButton = m_Window.FindGadget<Button>("ReplaceAllButton");
                    if (m_replaceAllButton != null)
                    {
                        m_replaceAllButton.OnButtonClick.DoEveryTime(OnReplaceAll);
                    }

                    m_replaceSelectedButton = m_Window.FindGadget<Button>("ReplaceSelectedButton");
                    if (m_replaceSelectedButton != null)
                    {
                        m_replaceSelectedButton.OnButtonClick.DoEveryTime(OnReplaceSelected);
                    }

                    m_stopSearchButton = m_Window.FindGadget<Button>("StopSearchButton");
                    if (m_stopSearchButton != null)
                    {
                        m_stopSearchButton.OnButtonClick.DoEveryTime(OnStopSearch);
                    }

                    m_SearchCombobox = m_Window.FindGadget<ComboBox>("SearchTextbox");
                    // The editable part of each combo box is its DisplayGadget text box. The rest
                    // of the class reads the search and replacement terms from these two text
                    // boxes, not from the combo boxes.
                    m_SearchTextbox = m_SearchCombobox.DisplayGadget as TextBox;
                    m_SearchTextbox.OverrideFlowIndex = 1;
                    m_SearchTextbox.EscapeClearText = true;
                
                    m_ReplaceCombobox = m_Window.FindGadget<ComboBox>("ReplaceTextbox");
                    m_ReplaceTextbox = m_ReplaceCombobox.DisplayGadget as TextBox;
                    m_ReplaceTextbox.OverrideFlowIndex = 2;
                    m_ReplaceTextbox.EscapeClearText = true;

                    // Fills both drop-downs now and keeps them current through the history event.
                    // The subscription is removed again in OnDestroyed.
                    PopulateSearchHistory(m_SearchCombobox, SearchReplace.GetSearchHistoryItems());
                    PopulateSearchHistory(m_ReplaceCombobox, SearchReplace.GetReplaceHistoryItems());
                    SearchReplace.OnSearchHistoryUpdated.DoEveryTime(OnSearchHistoryUpdated);

                    // These three check boxes are read for every search and are compared against
                    // the values last captured by ResetSearchList in CheckSearchTermChange.
                    m_CaseSensitive = m_Window.FindGadget<CheckBox>("CaseSensitiveCheck");
                    m_WholeWord = m_Window.FindGadget<CheckBox>("WholeWordCheck");
                    m_IgnoreComments = m_Window.FindGadget<CheckBox>("IgnoreCommentsCheck");

                    // Set focus on the next frame as there is a one frame delay in the checkbox before m_SearchTextbox.Text has been filled by the c# code, and setting the focus will cause text to entered into the textbox.
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        // DoOnce means this focus call runs once, on the first post-layout pass,
                        // and is then dropped.
                        m_ide.WindowManager.SetFocus(m_SearchTextbox);
                    });

                    // If we start typing (not a shortcut/hotkey but alphanumeric character), remove the last search string, so that
                    // we don't trigger the 'Close search and Replace' hotkey and close the panel.
                    m_SearchTextbox.OnKeyUp.DoEveryTime((Key _key, global::Core.CoreOS.Input.Scancode _scanCode) =>
                    {
                        // Clearing the stored term makes the next CheckSearchTermChange see a
                        // difference from the text box and reset the result list. So any key
                        // release in the search box makes the next find start a fresh search.
                        m_LastSearchString = "";
                    });
                
                    // OnDestroyed clears the static window reference and undoes the event
                    // subscriptions and shortcuts set up here.
                    m_Window.OnDestroyed.DoEveryTime(OnDestroyed);

                    // Register the window for saving and restoring
                    UserPrefs.ProjectLayout.RegisterForSave(m_Window, this, SaveProjectLayout, "open_search_replace");

                    // Replaces the static initial value with all eight categories. Seven of them
                    // correspond to filter check boxes that start checked, and
                    // CONSTANTS_AND_MACROS has no check box, so it stays set whatever the filters
                    // do.
                    m_SearchCategories = CalculateSearchCategories();

                    // If we had a previous position the dialog was in, we want to move it back to that position.
                    if (m_lastPosition != null)
                    {
                        // m_lastPosition is static and survives the window being destroyed, so a
                        // recreated window reopens at the pixel position it had when it was last
                        // closed.
                        m_Window.Left = new GUIAlignmentInput(m_lastPosition.x, eGUIAlignmentMode.Pixel, false);
                        m_Window.Top = new GUIAlignmentInput(m_lastPosition.y, eGUIAlignmentMode.Pixel, false);
                    }

                    // Remember the last position the dialog was in so we can
                    // re-create it in the same position next time.
                    m_Window.OnCloseBegin.DoEveryTime(() =>
                    {
                        // The position is captured when closing begins, while m_Window still holds
                        // the window.
                        m_lastPosition = new point(m_Window.Left.value, m_Window.Top.value);
                    });

                    // Sets button enablement for whatever search state already exists, then
                    // follows every later state change. This subscription is removed in
                    // OnDestroyed.
                    UpdateUIState();
                    SearchReplace.OnSearchStateChanged.DoEveryTime(OnSearchStateChanged);

                    // Runs last because the filter handlers call ApplyFilter, which edits
                    // m_SearchCategories, and that value was only just initialised above.
                    AddFilterOptions();
                }
            }
        }

        /// <summary>
        /// Binds only the "Cancel" hotkey, to Shortcut_Escape. CreateShortcut returns null when the
        /// hotkey is not found, and those nulls are removed, so the array can be empty but never
        /// holds nulls.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            List<Shortcut> shortcuts = new List<Shortcut>();

            Hotkey hotkey = KeyboardShortcutManager.GetHotkeyByName("Cancel");
            shortcuts.Add(CreateShortcut(hotkey, Shortcut_Escape, "Cancel"));

            shortcuts.RemoveAll((Shortcut shortcut) => shortcut == null);
            return shortcuts.ToArray();
        }

        /// <summary>
        /// Each shortcut is unregistered in turn. A failure is logged as critical and the loop
        /// carries on with the rest, and a null array means nothing was registered.
        /// </summary>
        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
                return;

            foreach (Shortcut shortcut in shortcuts)
            {
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                {
                    Log.WriteLine(eLog.Critical, "Error removing shortcut from SearchReplaceDialog");
                }
            }
        }

        /// <summary>
        /// Closes the window with the Cancel reason. The Destroyed check keeps a late key press
        /// from reaching a window that has already been torn down.
        /// </summary>
        [PluginFunction("searchreplace_escape", "", "escape close", "command")]
        public void Shortcut_Escape()
        {
            if (m_Window != null && !m_Window.Destroyed)
            {
                m_Window.Close(eWindowCloseReason.Cancel);
            }
        }

        /// <summary>
        /// Sets or clears one category bit in the static m_SearchCategories and leaves the other
        /// bits alone. For example, SCRIPT|OBJECT with OBJECT cleared gives SCRIPT, and setting
        /// OBJECT again restores SCRIPT|OBJECT. Setting a bit that is already set changes nothing.
        /// </summary>
        private void ApplyFilter(SearchReplace.Category _filter, bool _set)
        {
            var currentFilters = m_SearchCategories;
            if (_set)
            {
                currentFilters |= _filter;
            }
            else
            {
                currentFilters &= ~_filter;
            }
            m_SearchCategories = currentFilters;
        }
        
        
        /// <summary>
        /// Fills the flag-mode drop-down with seven check boxes: scripts, objects, sequences,
        /// rooms, notes, timelines and shaders. Each one toggles one category through ApplyFilter.
        /// The filters affect only interactive searches, because SearchOnceOnly uses its own fixed
        /// set.
        /// </summary>
        private void AddFilterOptions()
        {
            // Add flag mode combox box with options for filtering search results
            ComboBox filterSelect = m_Window.FindGadget<ComboBox>("combo_filters");
            filterSelect.IsFlagMode = true;

            // Scripts filter
            {
                CheckBox newFilter = new CheckBox();
                newFilter.LocalisedLabel = "SearchReplace_FilterScripts";
                // The box is checked before its OnUpdated handler is attached, so this starting
                // state does not call ApplyFilter. It matches CalculateSearchCategories, which
                // already includes the flag.
                newFilter.SetChecked(true);
                newFilter.OnUpdated.DoEveryTime((_value) =>
                {
                    ApplyFilter(SearchReplace.Category.SCRIPT, _value);
                });
                filterSelect.AddItem(newFilter);
            }

            // Objects filter
            {
                CheckBox newFilter = new CheckBox();
                newFilter.LocalisedLabel = "SearchReplace_FilterObjects";
                newFilter.SetChecked(true);
                newFilter.OnUpdated.DoEveryTime(_value =>
                {
                    ApplyFilter(SearchReplace.Category.OBJECT, _value);
                });
                filterSelect.AddItem(newFilter);
            }
        
            // Sequences filter
            {
                CheckBox newFilter = new CheckBox();
                newFilter.LocalisedLabel = "SearchReplace_FilterSequences";
                newFilter.SetChecked(true);
                newFilter.OnUpdated.DoEveryTime(_value =>
                {
                    ApplyFilter(SearchReplace.Category.SEQUENCE, _value);
                });
                filterSelect.AddItem(newFilter);
            }
        
            // Rooms filter
            {
                CheckBox newFilter = new CheckBox();
                newFilter.LocalisedLabel = "SearchReplace_FilterRooms";
                newFilter.SetChecked(true);
                newFilter.OnUpdated.DoEveryTime(_value =>
                {
                    ApplyFilter(SearchReplace.Category.ROOM, _value);
                });
                filterSelect.AddItem(newFilter);
            }
        
            // Notes filter
            {
                CheckBox newFilter = new CheckBox();
                newFilter.LocalisedLabel = "SearchReplace_FilterNotes";
                newFilter.SetChecked(true);
                newFilter.OnUpdated.DoEveryTime(_value =>
                {
                    ApplyFilter(SearchReplace.Category.NOTES, _value);
                });
                filterSelect.AddItem(newFilter);
            }

            // Timelines filter
            {
                CheckBox newFilter = new CheckBox();
                newFilter.LocalisedLabel = "SearchReplace_FilterTimelines";
                newFilter.SetChecked(true);
                newFilter.OnUpdated.DoEveryTime(_value =>
                {
                    ApplyFilter(SearchReplace.Category.TIMELINE, _value);
                });
                filterSelect.AddItem(newFilter);
            }

            // Shaders filter
            {
                CheckBox newFilter = new CheckBox();
                newFilter.LocalisedLabel = "SearchReplace_FilterShaders";
                newFilter.SetChecked(true);
                newFilter.OnUpdated.DoEveryTime(_value =>
                {
                    ApplyFilter(SearchReplace.Category.SHADER, _value);
                });
                filterSelect.AddItem(newFilter);
            }
        }

        /// <summary>
        /// Any change in search state goes straight to UpdateUIState, and the state argument is not
        /// used.
        /// </summary>
        private void OnSearchStateChanged(SearchReplace.eSearchState _state)
        {
            UpdateUIState();
        }
        /// <summary>
        /// The five action buttons are usable only when the state is Idle, and the stop button only
        /// while it is Searching. In any other state all six buttons are deactivated.
        /// </summary>
        private void UpdateUIState()
        {
            if (m_Window == null || m_Window.Destroyed)
                return;

            bool idle = SearchReplace.SearchState == SearchReplace.eSearchState.Idle;
            bool running = SearchReplace.SearchState == SearchReplace.eSearchState.Searching;

            m_findNextButton.Deactivated = (!idle);
            m_findAllButton.Deactivated = (!idle);
            m_findPreviousButton.Deactivated = (!idle);
            m_replaceAllButton.Deactivated = (!idle);
            m_replaceSelectedButton.Deactivated = (!idle);

            m_stopSearchButton.Deactivated = (!running);
        }
        /// <summary>
        /// Asks SearchReplace to stop. The buttons are re-enabled through OnSearchStateChanged, not
        /// here.
        /// </summary>
        private void OnStopSearch()
        {
            SearchReplace.StopSearch();
        }

        //-------------------------------------------------------
        private void OnDestroyed(GUIBase _gadget)
        {
            // Clearing the static window reference makes the next Initialise build a fresh window.
            // Clearing the static replace-selected button makes CheckReadOnlyResult skip its work.
            // The result list and cursor are left as they are.
            m_Window = null;
            m_replaceSelectedButton = null;
            m_requests.Clear();
            // Removes the editor highlight left by the last opened result.
            SearchReplace.ClearSearchHighlight();
            // Removes both SearchReplace subscriptions made in CreateWindow. Otherwise the
            // handlers would keep running for a window that no longer exists.
            SearchReplace.OnSearchHistoryUpdated.Remove(OnSearchHistoryUpdated);
            SearchReplace.OnSearchStateChanged.Remove(OnSearchStateChanged);

            // Deactivate this module
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);

            // Unregisters the shortcuts made in Initialise, and the field is nulled so a second
            // destroy has nothing to remove.
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;
        }

        /// <summary>
        /// Opens and clears the search output panel, then writes a start line. A null replacement
        /// selects the search message, and any other value selects the replace-all message. If the
        /// localised format string fails to format, the FormatException is swallowed and an empty
        /// string is written instead.
        /// </summary>
        private void OpenSearchOutput(string _searchTerm, string _replacement = null)
        {
            Command.execute("open_search_output_panel");
            StudioConsole.Clear(eOutputStream.SearchResults);
            string search = string.Empty;
            try
            {
                if (_replacement == null)
                {
                    search = string.Format(Language.GetString("SearchReplace_SearchStart"), _searchTerm);
                }
                else
                {
                    search = string.Format(Language.GetString("SearchReplace_ReplaceAllStart"), _searchTerm, _replacement);
                }
            }
            catch (FormatException) { }

            StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), search);
        }

        /// <summary>
        /// With no stored results, a click starts a new streaming search. With stored results, it
        /// moves the cursor forward one result, crosses into the next file when needed, and offers
        /// to wrap around at the end.
        /// </summary>
        private void OnFindNext()
        {
            // A changed term or option resets m_SearchList to empty here, which turns this click
            // into a fresh search.
            CheckSearchTermChange();

            if (m_SearchList.Count == 0)
            {
                // While SearchReplace is not ready the click does nothing, and the result list
                // stays empty.
                if (!SearchReplace.Ready())
                {
                    return;
                }
                m_Command = CurrentCommand.SEARCH;
                m_SearchList.Clear();
                OpenSearchOutput(m_LastSearchString);
                SearchReplace.AddSearchHistoryItem(m_LastSearchString);
                var searchParams = new SearchReplace.SearchParams(
                    m_LastSearchString,
                    m_CaseSensitive.Checked,
                    m_WholeWord.Checked,
                    m_IgnoreComments.Checked);
                // Empty batches are skipped, so this path never stores an empty inner list. Each
                // stored batch is also written to the output panel.
                SearchReplace.Search(m_SearchCategories, 
                    searchParams,
                    (List<SearchReplace.Result> _results) =>
                    {
                        if (_results.Count == 0)
                        {
                            return;
                        }
                        OnSearchResultHit(_results);
                        m_SearchList.Add(_results);
                        if (!m_HasOpened)
                        {
                            m_HasOpened = true;

                            // Only the first non-empty batch opens a result. After a reset the
                            // cursor is at file 0, index -1, and OpenSearchResult turns that into
                            // index 0.
                            OpenSearchResult(false);
                        }
                    },
                    OnSearchCompleted);

                // Returns at once, because results arrive through the callback and later clicks
                // take the navigation branch below.
                return;
            }

            else
            {
                if (m_CurrentFile < 0)
                {
                    return;
                }

                // A file cursor past the end can follow a replace that removed the last file's
                // list, and in that case the end-of-results prompt is offered.
                if (m_CurrentFile >= m_SearchList.Count)
                {
                    LoopResults(true);
                    return;
                }

                // Moves within the current file when possible. Otherwise it moves to the next file
                // with index -1 and calls itself, which then steps to index 0. For example, with
                // file sizes [3,2], file 0 index 2 becomes file 1 index 0, and file 1 index 1
                // reaches the end and calls LoopResults(true).
                if (m_CurrentIndex < (m_SearchList[m_CurrentFile].Count - 1))
                {
                    ++m_CurrentIndex;
                }
                else
                {
                    ++m_CurrentFile;

                    if (m_CurrentFile == m_SearchList.Count)
                    {
                        LoopResults(true);
                        return;
                    }
                    m_CurrentIndex = -1;

                    // The recursive call also skips any empty inner list. With index -1 and a
                    // count of 0, the check -1 < -1 fails, so the cursor advances again to the
                    // next file.
                    OnFindNext();

                    return;
                }
            }

            // Reached only after the index was advanced within the same file.
            OpenSearchResult(false);
        }

        //-------------------------------------------------------
        private void OnFindPrevious()
        {
            // Mirrors OnFindNext. The first click runs a streaming search, and later clicks move
            // the cursor backwards, offering to wrap at the start.
            CheckSearchTermChange();

            if (m_SearchList.Count == 0)
            {
                if (!SearchReplace.Ready())
                {
                    return;
                }
                m_Command = CurrentCommand.SEARCH;
                m_SearchList.Clear();
                OpenSearchOutput(m_LastSearchString);
                SearchReplace.AddSearchHistoryItem(m_LastSearchString);
                var searchParams = new SearchReplace.SearchParams(
                    m_LastSearchString,
                    m_CaseSensitive.Checked,
                    m_WholeWord.Checked,
                    m_IgnoreComments.Checked);
                SearchReplace.Search(m_SearchCategories,
                    searchParams,
                    (List<SearchReplace.Result> _results) =>
                    {
                        if (_results.Count == 0)
                        {
                            return;
                        }
                        OnSearchResultHit(_results);
                        m_SearchList.Add(_results);
                        if (!m_HasOpened)
                        {
                            m_HasOpened = true;

                            OpenSearchResult(false);
                        }
                    },
                    OnSearchCompleted);

                return;
            }

            else
            {
                // A file cursor below zero means the cursor is already before the first result, so
                // the wrap prompt is offered.
                if (m_CurrentFile < 0)
                {
                    LoopResults(false);
                    return;
                }

                // Steps back within the file, or moves to the last result of the previous file.
                // For example, with sizes [3,2], file 1 index 0 becomes file 0 index 2, and file 0
                // index 0 drops to file -1 and calls LoopResults(false).
                if (0 < m_CurrentIndex)
                {
                    --m_CurrentIndex;
                }

                else
                {
                    --m_CurrentFile;

                    if (m_CurrentFile < 0)
                    {
                        LoopResults(false);
                        return;
                    }
                    m_CurrentIndex = m_SearchList[m_CurrentFile].Count - 1;
                }

                // If the previous file's list is empty, the index is -1 and nothing is opened. The
                // next click then keeps stepping back.
                if (0 <= m_CurrentIndex)
                {
                    OpenSearchResult(false);
                }
            }
        }

        /// <summary>
        /// Decides whether the result is already selected in an editor, which OnReplaceSelected
        /// needs before it will replace. For a DnD result, any selection in its own view counts.
        /// For script text, one open view must have its selection starting at the result's line and
        /// character.
        /// </summary>
        private bool IsSearchResultHighlighted(SearchReplace.Result currResult)
        {
            if (currResult != null)
            {
                if (currResult.isDnd)
                {
                    DocumentView dv = currResult.DocView as DocumentView;
                    if (dv != null && dv.HasSelection())
                    {
                        return true;
                    }

                }
                else
                {
                    var views = TextEditor.TextEditorManager.GetDocumentViews(currResult.script);
                    if (views == null)
                    {
                        return false;
                    }
                    foreach (DocumentView dv in views)
                    {
                        if (IsSearchResultHighlighted(currResult, dv))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the selection start is compared with the result's line and character. The selection
        /// length and text are not checked, and a missing view or result gives false.
        /// </summary>
        public static bool IsSearchResultHighlighted(SearchReplace.Result _result, DocumentView _docView)
        {
            if (_docView == null || _result == null)
            {
                return false;
            }
            if (_docView.GetSelectionStart(out int ln, out int ch) &&
                _result.lineNum == ln &&
                _result.charNum == ch)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A click does one of three things. With no stored results it starts a search that opens
        /// the first hit. If the current result is not yet selected it opens and selects it. Only
        /// when it is already selected does the click replace it and move on, so replacing a new
        /// result takes two clicks.
        /// </summary>
        private void OnReplaceSelected()
        {
            CheckSearchTermChange();

            // Both histories are updated on every click, before the readiness and result checks.
            SearchReplace.AddSearchHistoryItem(m_LastSearchString);
            SearchReplace.AddReplaceHistoryItem(m_ReplaceTextbox.Text);
            if (m_SearchList.Count == 0)
            {
                if (!SearchReplace.Ready())
                {
                    return;
                }
                m_SearchList.Clear();

                m_Command = CurrentCommand.SEARCH;

                OpenSearchOutput(m_LastSearchString);

                // Reset here so the first batch of this search opens a result, even if an earlier
                // search already set the flag.
                m_HasOpened = false;
                var searchParams = new SearchReplace.SearchParams(
                    m_LastSearchString,
                    m_CaseSensitive.Checked,
                    m_WholeWord.Checked,
                    m_IgnoreComments.Checked);
                SearchReplace.Search(m_SearchCategories,
                    searchParams,
                    (List<SearchReplace.Result> _results) =>
                    {
                        if (_results.Count == 0)
                        {
                            return;
                        }
                        m_SearchList.Add(_results);
                        if (!m_HasOpened)
                        {
                            m_HasOpened = true;

                            OpenSearchResult(false);
                        }

                        OnSearchResultHit(_results);
                    },
                    OnSearchCompleted);
                // Leaves the cursor on index 0, so GetCurrentSearchResult on the next click reads
                // the first result of the current file.
                m_CurrentIndex = 0;

                return;
            }
            // Uses the same index-clamped lookup as CheckReadOnlyResult, so a cursor of -1 reads
            // index 0.
            SearchReplace.Result sr = GetCurrentSearchResult();
            // Replace is skipped when the current result is read-only or missing (position out
            // of range).
            if (sr == null || sr.isReadOnly)
            {
                // have to silently fail if it happens to be dnd
                return;
            }

            // Opening the result moves the editor there and selects the match. The replace itself
            // waits for the next click, when the highlight check passes.
            if (!IsSearchResultHighlighted(sr))
            {
                OpenSearchResult(false);
                return;
            }

            // OnSearchCompleted treats REPLACE by returning to IDLE with no output, and the search
            // that OnFindNext may start below sets SEARCH again.
            m_Command = CurrentCommand.REPLACE;

            // OpenSearchResult(true) removes the replaced result and steps the index back one, and
            // OnFindNext then steps forward onto the result that slid into its place. For example,
            // in [a,b,c] with the cursor on b (1), b is replaced and removed, the list becomes
            // [a,c] at index 0, and Find Next opens c at index 1.
            bool firstIndex = (m_CurrentIndex == 0);
            

            OpenSearchResult(true);

            if (firstIndex)
            {
                // Forcing -1 makes Find Next land on index 0 of the current file. This also covers
                // the case where no editor was writable and nothing was removed.
                m_CurrentIndex = -1;
            }

            OnFindNext();

            // This reads as !(0 < Count). When the last result has been replaced and removed, the
            // OnFindNext above found an empty list and started a fresh search, and the warning
            // appears if nothing has been stored by this point.
            if (0 < m_SearchList.Count() == false)
            {
                MessageDialog.ShowWarning("SearchReplace_Title", "SearchReplace_NoResults", null);
            }
        }

        //-------------------------------------------------------
        private void OnReplaceAll()
        {
            // Shows a modal Yes/No confirmation, and the local confirmResult function does the
            // work when the user answers. A confirmation still open from an earlier click is
            // closed first.
            if (!SearchReplace.Ready())
            {
                return;
            }

            if (m_ReplaceAllConfirmDialog != null)
            {
                m_ReplaceAllConfirmDialog.Close();
            }

            m_ReplaceAllConfirmDialog = ConfirmDialog.ShowDialog(
                "YesNoDialog", confirmResult,
                "SearchReplace_ReplaceAllQuery", "Dialog_Confirm",
            bModal: true);

            // if there are any security restricted dnd results, there will be problems collecting and writing
            // so warn the user
            if (m_ReplaceAllConfirmDialog != null)
            {
                // Scans the results stored by the previous search, not the coming replace, and
                // switches the prompt text if any of them is read-only.
                bool foundReadOnly = false;
                foreach (var groups in m_SearchList)
                {
                    bool anyReadOnly = groups.Any(_result => _result.isReadOnly);
                    if (anyReadOnly)
                    {
                        foundReadOnly = true;
                        break;
                    }
                }
                if (foundReadOnly)
                {
                    m_ReplaceAllConfirmDialog.MessageLabel.LocalisationCaption = "SearchReplace_ReplaceAllQuery_ReadOnlyResults";
                }
            }

            // On Yes with a non-empty term, it resets the list, which also snapshots the term and
            // options, and runs ReplaceAll with the text boxes' current values. Hits go only to
            // the output panel, so m_SearchList stays empty afterwards.
            void confirmResult(ConfirmDialog.eResult _dialogResult)
            {
                if (_dialogResult == ConfirmDialog.eResult.Yes)
                {
                    if (string.IsNullOrEmpty(m_SearchTextbox.Text))
                    {
                        return;
                    }

                    ResetSearchList();

                    m_Command = CurrentCommand.REPLACE_ALL;

                    OpenSearchOutput(m_SearchTextbox.Text, m_ReplaceTextbox.Text);

                    SearchReplace.AddSearchHistoryItem(m_SearchTextbox.Text);
                    SearchReplace.AddReplaceHistoryItem(m_ReplaceTextbox.Text);
                    
                    var searchParams = new SearchReplace.SearchParams(
                        m_SearchTextbox.Text,
                        m_CaseSensitive.Checked,
                        m_WholeWord.Checked,
                        m_IgnoreComments.Checked,
                        m_ReplaceTextbox.Text);
                    SearchReplace.ReplaceAll(m_SearchCategories, 
                        searchParams,
                        (List<SearchReplace.Result> _results) =>
                        {
                            OnSearchResultHit(_results);
                        },
                        OnSearchCompleted);
                }

                // Cleared on every answer, so the next Replace All does not try to close a dialog
                // that has already gone.
                m_ReplaceAllConfirmDialog = null;
            };
        }

        /// <summary>
        /// Turns a flat result number into the cursor pair by subtracting file sizes until the
        /// remainder goes negative. For example, with sizes [3,2], index 4 gives 4-3=1, then
        /// 1-2=-1, so the cursor becomes file 1, index 2+(-1)=1. An index at or beyond the total
        /// leaves m_CurrentFile equal to the count and m_CurrentIndex unchanged.
        /// </summary>
        public static void SetSearchResult(int _index)
        {
            if (_index == 0)
            {
                m_CurrentIndex = 0;
                m_CurrentFile = 0;
                CheckReadOnlyResult();
                return;
            }

            m_CurrentFile = 0;
            while (m_CurrentFile < m_SearchList.Count)
            {
                _index -= m_SearchList[m_CurrentFile].Count;

                if (_index < 0)
                {
                    m_CurrentIndex = m_SearchList[m_CurrentFile].Count + _index;
                    break;
                }

                ++m_CurrentFile;
            }

            CheckReadOnlyResult();
        }

        /// <summary>
        /// A cursor of -1, meaning before the first result, is read as index 0. Any file or index
        /// out of range gives null rather than throwing.
        /// </summary>
        private static SearchReplace.Result GetCurrentSearchResult()
        {
            int i = Math.Max(m_CurrentIndex, 0);
            if (m_SearchList != null && m_CurrentFile < m_SearchList.Count && m_SearchList[m_CurrentFile] != null && i < m_SearchList[m_CurrentFile].Count)
            {
                return m_SearchList[m_CurrentFile][i];
            }
            return null;
        }

        /// <summary>
        /// Moves every editor showing the current result to its position, and when _replace is set,
        /// replaces the match in the first writable editor. It then removes that result from
        /// m_SearchList and shifts later matches on the same line. It finishes by publishing the
        /// flat cursor position to the output panel.
        /// </summary>
        public static void OpenSearchResult(bool _replace)
        {
            // Turns the before-first marker into the first result, so the cursor is at index 0
            // when a result opens.
            if (-1 == m_CurrentIndex)
            {
                m_CurrentIndex = 0;
            }

            if (m_SearchList != null && m_CurrentFile < m_SearchList.Count && m_SearchList[m_CurrentFile] != null && m_CurrentIndex < m_SearchList[m_CurrentFile].Count)
            {
                SearchReplace.Open(m_SearchList[m_CurrentFile][m_CurrentIndex]);
                SearchReplace.Result replaceResults = m_SearchList[m_CurrentFile][m_CurrentIndex];

                IEnumerable<DocumentView> views = null;
                // A DnD result has exactly one view, its own DocView, while a script may be open
                // in any number of editors.
                if (replaceResults.isDnd)
                {
                    // there is only 1 possible editor for a dnd
                    views = new List<DocumentView>() { replaceResults.DocView as DocumentView };
                }
                else
                {
                    // there could be any number of editors for this script
                    views = TextEditor.TextEditorManager.GetDocumentViews(replaceResults.script);
                }
                
                if (views != null)
                {
                    // only replace in 1 editor
                    bool replaced = false;
                    foreach (var editor in views)
                    {
                        // Views without a document are skipped for both navigation and replacing.
                        if (editor?.GetDocument() == null)
                        {
                            continue;
                        }
                        editor.GotoPositionInEditor(replaceResults.matched, replaceResults.lineNum, replaceResults.charNum);
                        // replaced ensures the text is changed once, even when several editors
                        // show the same script.
                        if (_replace && !replaced && !editor.ReadOnly)
                        {
                            // Try setting text
                            replaced = true;
                            StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), replaceResults);
                            editor.ReplaceSearchString(m_ReplaceTextbox.Text, true);

                            FendaRen.Document doc = editor.GetDocument();
                            doc.OnDocumentChanged.Throw(editor);
                            
                            List<SearchReplace.Replace> replaceDelta = new List<SearchReplace.Replace>();
                            foreach (SearchReplace.Result result in m_SearchList[m_CurrentFile])
                            {
                                SearchReplace.Replace search = new SearchReplace.Replace();
                                search.from = result;
                                // The delta pairs each result in the file with its new state. The
                                // replaced result maps to null, and every other result maps to
                                // itself after the position and context updates below.
                                search.to = result == replaceResults ? null : result;

                                if (result.lineNum == replaceResults.lineNum)
                                {
                                    // For DnD results, only those in the same DnD block and
                                    // argument as the replaced one share its text, so only those
                                    // are adjusted.
                                    if (!result.isDnd || (result.DnDHash == replaceResults.DnDHash && result.DnDArgIndex == replaceResults.DnDArgIndex))
                                    {
                                        if (result.charNum > replaceResults.charNum)
                                        {
                                            // Later matches on the same line move by the length
                                            // difference. For example, replacing "foo" (3
                                            // characters) with "ba" (2) at character 4 moves a
                                            // match at character 12 to 11.
                                            result.charNum += (m_ReplaceTextbox.Text.Length - result.matched.Length);
                                        }
                                        // Refresh the result's context from the changed line.
                                        result.context = SearchReplace.GetSensibleContext(doc.GetTextForLine(result.lineNum), ref result.charNum, result.matched.Length);
                                    }
                                }

                                replaceDelta.Add(search);
                            }
                            // The replaced result is removed. If that empties the file's list, the
                            // file entry is removed too, so the current file index then points at
                            // what was the next file.
                            m_SearchList[m_CurrentFile].RemoveAt(m_CurrentIndex);

                            if (m_SearchList[m_CurrentFile].Count == 0)
                            {
                                m_SearchList.RemoveAt(m_CurrentFile);
                            }

                            // Stepping back one lets the next Find Next land on the result that
                            // followed the replaced one. At index 0 this gives -1.
                            m_CurrentIndex--;

                            StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), replaceDelta);
                        }
                    }
                }
                
            }

            // Flat position: the sizes of all earlier files plus the index in this one. For
            // example, with sizes [3,2], file 1 index 1 gives 3+1=4, which is the inverse of
            // SetSearchResult.
            int index = 0;
            for (int i = m_CurrentFile - 1; -1 < i; --i)
            {
                index += m_SearchList[i].Count;
            }

            index += m_CurrentIndex;

            Command.execute("select_search_result", index);

            CheckReadOnlyResult();
        }

        /// <summary>
        /// Called at either end of the results, and shows a non-modal prompt asking whether to
        /// wrap. Yes continues from the other end, and No leaves the cursor on the last result
        /// (forward) or the first (backward).
        /// </summary>
        private void LoopResults(bool _isNext)
        {
            ConfirmDialog.ConfirmDialogResult onEndOfResults = (ConfirmDialog.eResult _result) =>
            {
                if (_result == ConfirmDialog.eResult.Yes)
                {
                    if (_isNext)
                    {
                        // Index -1 lets OnFindNext step onto index 0 of the first file.
                        m_CurrentFile = 0;
                        m_CurrentIndex = -1;

                        OnFindNext();
                    }
                    else
                    {
                        m_CurrentFile = m_SearchList.Count - 1;
                        // Index equal to the count lets OnFindPrevious step back onto the last
                        // result of the last file.
                        m_CurrentIndex = m_SearchList[m_CurrentFile].Count;

                        OnFindPrevious();
                    }
                    return;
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

                    return;
                }
            };

            // Only one end-of-results prompt is kept, and an older one is closed before a new one
            // opens.
            if (m_EndOfResultsDialog != null)
            {
                m_EndOfResultsDialog.Close();
            }

            // With no results there is nothing to wrap to, so no prompt is shown.
            if (0 < m_SearchList.Count)
            {
                m_EndOfResultsDialog = ConfirmDialog.ShowDialog("YesNoDialog", onEndOfResults, "SearchReplace_EndOfResults", "SearchReplace_Title", bModal: false);
                if (m_EndOfResultsDialog != null)
                {
                    m_ide.WindowManager.AddWindow(m_EndOfResultsDialog, false);
                    m_ide.WindowManager.SetFocus(m_EndOfResultsDialog);
                }
                m_EndOfResultsDialog.OnCloseBegin.DoEveryTime(() =>
                {
                    // Clears the static reference when the prompt closes, so the next LoopResults
                    // does not close it again.
                    m_EndOfResultsDialog = null;
                });
            }
        }

        /// <summary>
        /// Always resets and runs a fresh full search, writing every batch to the output panel
        /// without opening any result. Unlike Find Next, batches are stored even when empty.
        /// </summary>
        private void OnFindAll()
        {
            if (!SearchReplace.Ready())
            {
                return;
            }

            ResetSearchList();

            m_Command = CurrentCommand.SEARCH;

            OpenSearchOutput(m_LastSearchString);

            SearchReplace.AddSearchHistoryItem(m_LastSearchString);
            var searchParams = new SearchReplace.SearchParams(
                m_LastSearchString,
                m_CaseSensitive.Checked,
                m_WholeWord.Checked,
                m_IgnoreComments.Checked);
            SearchReplace.Search(m_SearchCategories,
                searchParams,
                (List<SearchReplace.Result> _results) =>
                {
                    m_SearchList.Add(_results);
                    OnSearchResultHit(_results);
                },
                OnSearchCompleted);
        }

        /// <summary>
        /// Compares the search text and the three option check boxes with the values captured by
        /// the last ResetSearchList, and resets on any difference. The filter categories are not
        /// part of this comparison.
        /// </summary>
        private void CheckSearchTermChange()
        {
            if (m_SearchTextbox != null)
            {
                if(m_SearchTextbox.Text != m_LastSearchString
                    || m_lastCaseSensitive != m_CaseSensitive.Checked
                    || m_lastWholeWord != m_WholeWord.Checked
                    || m_lastIgnoreComments != m_IgnoreComments.Checked)
                {
                    ResetSearchList();
                }
            }
        }

        /// <summary>
        /// Static so that OpenSearchResult and SetSearchResult can call it. It disables
        /// replace-selected and shows an explanatory tooltip when the current result is read-only,
        /// and clears the tooltip otherwise.
        /// </summary>
        private static void CheckReadOnlyResult()
        {
            if (m_replaceSelectedButton != null)
            {
                var item = GetCurrentSearchResult();
                bool isReadOnly = item != null && item.isReadOnly;
                m_replaceSelectedButton.Deactivated = isReadOnly;
                m_replaceSelectedButton.ToolTipLocalisationCaption = (isReadOnly ? "SearchReplaceTT_NoDndReplace" : null);
            }
        }

        /// <summary>
        /// Puts the cursor before the first result and captures the term and options that
        /// CheckSearchTermChange compares against. It clears m_HasOpened so the next search opens
        /// its first hit, and empties each inner list before the outer one.
        /// </summary>
        private void ResetSearchList()
        {
            m_CurrentIndex = -1;
            m_CurrentFile = 0;
            m_LastSearchString = m_SearchTextbox.Text;
            m_lastWholeWord = m_WholeWord.Checked;
            m_lastCaseSensitive = m_CaseSensitive.Checked;
            m_lastIgnoreComments = m_IgnoreComments.Checked;
            m_HasOpened = false;

            for (int i = 0; i < m_SearchList.Count; i++)
            {
                m_SearchList[i].Clear();
            }

            m_SearchList.Clear();
        }

        /// <summary>
        /// All eight categories, including CONSTANTS_AND_MACROS, which no filter check box can turn
        /// off.
        /// </summary>
        private SearchReplace.Category CalculateSearchCategories()
        {
            var calculatedCategories = 
                  SearchReplace.Category.SCRIPT 
                | SearchReplace.Category.CONSTANTS_AND_MACROS
                | SearchReplace.Category.ROOM
                | SearchReplace.Category.OBJECT
                | SearchReplace.Category.SHADER
                | SearchReplace.Category.TIMELINE
                | SearchReplace.Category.NOTES
                | SearchReplace.Category.SEQUENCE;
            return calculatedCategories;
        }

        //-------------------------------------------------------


        public static void OnSearchResultHit(List<SearchReplace.Result> _results)
        {
            // Hands the whole batch to the search output stream. It is public and static, so code
            // outside this class can write hits the same way.
            StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), _results);
        }

        //-------------------------------------------------------
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            // There have been no advanced checkboxes in the the SearchReplaceDialog, so nothing to save here.
            if (m_Window != null)
            {
                // Only the window's layout is saved, under "SearchReplace". With no window open,
                // nothing is written.
                WindowInfo info = new WindowInfo(m_Window, "SearchReplace");
                info.SaveLayout(_xmlDoc, _layoutNode);
            }
        }

        //-------------------------------------------------------
        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            // Create the window before loading the layout so it can restore the status of any advanced checkboxes.
            CreateWindow();

            // Reads the saved geometry into WindowInfo and applies it to the window, then restores
            // any docking.
            WindowInfo info = new WindowInfo(m_Window, "SearchReplace");
            info.LoadLayout(_xmlNode);

            m_Window.Left = info.left;
            m_Window.Top = info.top;
            m_Window.Width = info.width;
            m_Window.Height = info.height;

            m_ide.RestoreDockState(m_Window);
        }

        //-------------------------------------------------------
        [PluginFunction("close_search_replace", "close_project_layout", "Close search and replace", "function")]
        public void close_search_replace()
        {
            // Acts only when a window exists. It closes the window with the Cancel reason and
            // deactivates this module instance.
            if (m_Window != null)
            {
                m_Window.Close(eWindowCloseReason.Cancel);

                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
        }

        private void TriggerCodePublisher(List<string> _modifiedFiles)
        {
            // After Replace All, asks the code publisher to reparse the files that were changed.
            CodePublisher.ReparseAll(_modifiedFiles);
        }

        /// <summary>
        /// Completion handler shared by every search started from the window. Searches and Replace
        /// All write the completion message, Replace All also reparses the changed files, and a
        /// single replace only returns to IDLE. With IDLE nothing happens.
        /// </summary>
        public void OnSearchCompleted(List<string> _modifiedFiles)
        {
            switch (m_Command)
            {
                case CurrentCommand.SEARCH:
                    StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), "SearchReplace_Complete");
                    m_Command = CurrentCommand.IDLE;
                    break;
                case CurrentCommand.REPLACE_ALL:
                    TriggerCodePublisher(_modifiedFiles);
                    StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), "SearchReplace_Complete");
                    m_Command = CurrentCommand.IDLE;
                    break;
                case CurrentCommand.REPLACE:
                    m_Command = CurrentCommand.IDLE;
                    break;
                default:
                    break;
            }
        }
        
        //------------------------------------------------------- private vars
        private static Window m_Window = null;

        /// <summary>
        /// Set in Initialise and used for window management, parameters and dock restore. It stays
        /// null if the project was still loading.
        /// </summary>
        private ModulePackage m_ide;
        /// <summary>
        /// The open Replace All confirmation, kept so a repeat click can close it. It is cleared
        /// once the user answers.
        /// </summary>
        private static ConfirmDialog m_ReplaceAllConfirmDialog;

        private static ConfirmDialog m_EndOfResultsDialog = null;

        /// <summary>
        /// True once a result has been opened for the current search, so later batches do not move
        /// the editor.
        /// </summary>
        private static bool m_HasOpened = false;

        private static ComboBox m_SearchCombobox;
        private static ComboBox m_ReplaceCombobox;

        private static TextBox m_SearchTextbox;
        private static TextBox m_ReplaceTextbox;

        private static CheckBox m_CaseSensitive;
        private static CheckBox m_WholeWord;
        private static CheckBox m_IgnoreComments;
        /// <summary>
        /// The term of the current result list. ResetSearchList sets it and key presses in the
        /// search box clear it.
        /// </summary>
        private static string m_LastSearchString;
        private static point m_lastPosition = null; // Remember the last position the dialog was in so we can re-create it in the same place

        /// <summary>
        /// Unlike m_LastSearchString, these option snapshots are per instance.
        /// </summary>
        private bool m_lastWholeWord = false;
        private bool m_lastCaseSensitive = false;
        private bool m_lastIgnoreComments = false;

        /// <summary>
        /// This starting value is replaced by CalculateSearchCategories when the window is built.
        /// </summary>
        private static SearchReplace.Category m_SearchCategories = SearchReplace.Category.CONSTANTS_AND_MACROS;

        private static CurrentCommand m_Command = CurrentCommand.IDLE;

        /// <summary>
        /// Static because the static CheckReadOnlyResult updates it. OnDestroyed nulls it, while
        /// the other buttons stay per instance.
        /// </summary>
        private static Button m_replaceSelectedButton;
        private Button m_findNextButton;
        private Button m_findAllButton;
        private Button m_findPreviousButton;
        private Button m_replaceAllButton;
        private Button m_stopSearchButton;

        /// <summary>
        /// Cleared in OnDestroyed.
        /// </summary>
        private static List<IFileRequest> m_requests = new List<IFileRequest>();
        /// <summary>
        /// Cursor into m_SearchList: m_CurrentFile picks the inner list and m_CurrentIndex the
        /// result within it. -1 means just before the first result of that list.
        /// </summary>
        private static int m_CurrentFile = 0;
        private static int m_CurrentIndex = -1;

        /// <summary>
        /// One inner list per result batch delivered by SearchReplace, in arrival order. Replaces
        /// remove entries, and emptied inner lists are removed as well.
        /// </summary>
        private static List<List<SearchReplace.Result>> m_SearchList = new List<List<SearchReplace.Result>>();
        private bool disposed = false;

        private Shortcut[] m_shortcuts;

        /// <summary>
        /// Registers one hotkey with this object as its context. A missing hotkey or action is
        /// logged as critical and gives null instead of a shortcut.
        /// </summary>
        Shortcut CreateShortcut(Hotkey hotkey, Action action, string hotkeyName)
        {
            if (hotkey == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(SearchReplaceDialog)} - Hotkey not found");
                return null;
            }

            if (action == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(SearchReplaceDialog)} - Action is required");
                return null;
            }

            var shortcut = new ModuleShortcut(hotkey, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        /// <summary>
        /// Set before each operation and read by OnSearchCompleted to decide what to do when the
        /// operation finishes.
        /// </summary>
        private enum CurrentCommand
        {
            SEARCH,
            REPLACE,
            REPLACE_ALL,
            IDLE
        };
    }
}
