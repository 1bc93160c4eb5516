/*
 * Provides a find-and-replace bar that docks inside the active script text editor panel.
 * Initialise finds the panel. If the panel has no bar yet, it builds one from the "SearchInScript"
 * layout and wires its gadgets. If the static OpenSearchInScripts map already holds a bar for it,
 * that bar is refocused and this instance deactivates. Matches come from
 * SearchReplace.FindOccurrences and are cached per line in m_occurrences, which
 * CheckSearchTermChange and document edits invalidate. Find next, find previous and replace walk
 * that cache with wrap-around, select the match and scroll it clear of the bar.
 */
using CorePlugins.Attributes;
using Core.CoreOS.Input;
using System.Collections.Generic;
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.TextEditor;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using FendaRen;
using FendaRen.Text;
using System.Text.RegularExpressions;
using System.Linq;
using SolbeTec.KeyboardShortcuts;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Search and Replace in Script", "Allows you to search and replace within the curren script")]
    public class SearchInScript: IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Package passed to Initialise; supplies the window manager used to create the layout,
        /// move focus and find the active panel.
        /// </summary>
        ModulePackage m_ide;
        /// <summary>
        /// The bar's root grid; null until CreateWindow builds one and again after the bar closes,
        /// which is what the history callback and IsActiveSearchWindow check.
        /// </summary>
        Grid m_window;
        /// <summary>
        /// Gadgets found by name in the layout; the text boxes are the display gadgets of the two
        /// combo boxes, whose drop-down lists hold search and replace history.
        /// </summary>
        ComboBox m_searchCombobox;
        ComboBox m_replaceCombobox;
        TextBox m_searchTextbox;
        TextBox m_replaceTextbox;
        ToggleButton m_caseSensitive;
        ToggleButton m_wholeWord;
        CheckBox m_selectionOnly;

        public ModulePackage Package { get { return m_ide; } }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool disposed = false;
        /// <summary>
        /// Only records that disposal happened; the bar's gadgets and handlers are released through
        /// OnDestroyed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~SearchInScript()
        {
            Dispose(false);
        }

        /// <summary>
        /// Must run before anything else, since it sets m_ide, which CreateWindow reads. When
        /// CreateWindow leaves m_window null, this instance deactivates at once and registers
        /// nothing. That happens when no text editor panel is active, or when the panel already had
        /// a bar that was refocused.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide			= _ide;
            CreateWindow();
            if (m_window == null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

            // Each bar registers its own shortcuts and removes them when it closes.
            if (m_shortcuts.Count == 0)
            {
                // Shortcuts are tied to this bar's grid and run the Key_ handlers, each of which
                // first checks IsActiveSearchWindow.
                AddKeyBindings(m_window);
            }

            // Stays subscribed for the life of the bar; OnDestroyed removes this handler.
            SearchReplace.OnSearchHistoryUpdated.DoEveryTime(OnSearchHistoryUpdated);
        }

        /// <summary>
        /// Refills one combo box's drop-down when the shared history changes: true means the
        /// replace history, false the search history. Ignored once the grid is null or destroyed.
        /// </summary>
        private void OnSearchHistoryUpdated(bool _bReplaceHistory)
        {
            if (m_window != null && m_window.Destroyed == false)
            {
                if (_bReplaceHistory)
                {
                    if (m_replaceCombobox != null)
                    {
                        PopulateSearchHistory(m_replaceCombobox, SearchReplace.GetReplaceHistoryItems());
                    }
                }
                else
                {
                    if (m_searchCombobox != null)
                    {
                        PopulateSearchHistory(m_searchCombobox, SearchReplace.GetSearchHistoryItems());
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch with one Label per history string, so order and
        /// duplicates come straight from the list passed in.
        /// </summary>
        private void PopulateSearchHistory(ComboBox cb, List<string> _items)
        {
            if (cb != null)
            {
                cb.RemoveAllItems();
                foreach (string item in _items)
                {
                    Label ll = new Label(item);
                    cb.AddItem(ll);
                }
            }
        }

        /// <summary>
        /// Match cache keyed by line number; SortedList keeps keys ascending so the next and
        /// previous walks can index the first and last lines and iterate in order. Empty means
        /// stale and makes the next find rebuild it. The search text box's Tag points at this same
        /// object, so a later Initialise on the same panel can clear it.
        /// </summary>
        SortedList<int, List<SearchReplace.Occurrence>>	    m_occurrences       = new SortedList<int, List<SearchReplace.Occurrence>>();
        /// <summary>
        /// Shortcuts this bar registered, kept so RemoveKeyBindings can unregister exactly these.
        /// </summary>
        List<KeyboardShortcuts.Shortcut>	                m_shortcuts         = new List<KeyboardShortcuts.Shortcut>();

        /// <summary>
        /// Shows or hides the replace row. Row 2 of the grid is that row: its height becomes the
        /// saved m_replaceCellHeight when on and 0 when off, and the replace box and both replace
        /// buttons are enabled to match. Does nothing on a read-only document or when any named
        /// gadget is missing.
        /// </summary>
        private void SetReplaceMode(bool replaceMode)
        {
            if (m_window == null)
            {
                return;
            }
            if (m_docView.ReadOnly)
            {
                return;
            }

            var replaceNext = m_window.FindGadget<Button>("replace_next");
            var replaceAll = m_window.FindGadget<Button>("replace_all");
            var toggleReplace = m_window.FindGadget<ToggleButton>("toggle_replace");
            if (replaceNext == null || replaceAll == null || toggleReplace == null)
            {
                return;
            }
            // Sets the toggle to match, since OnReplaceNext calls this directly as well as through
            // the toggle's handler.
            toggleReplace.Pressed = replaceMode;
            m_replaceTextbox.RequestDisabled = !replaceMode;
            replaceNext.RequestDisabled = !replaceMode;
            replaceAll.RequestDisabled = !replaceMode;
            m_window.GridRowLayout[2] = m_window.GridRowLayout[2].WithValue(replaceMode ? m_replaceCellHeight : 0.0f);
            // The replace box is marked for relayout now; the whole grid is marked only after the
            // box's next layout update has run.
            m_replaceTextbox.DirtyLayout();
            m_replaceTextbox.OnLayoutUpdate.DoOnce((_res, _clip, _margin) => m_window.DirtyLayout());
        }

        /// <summary>
        /// Looks each hotkey up by name and skips any that is not defined, leaving that action
        /// unbound. "Open Replace in Script" is bound to Key_ReplaceNext, so pressing it while the
        /// bar is active performs a replace step, or first opens the replace row.
        /// </summary>
        private void AddKeyBindings(GUIBase window)
        {
            void AddShortcut(KeyboardShortcuts.Hotkey hotkey, Action action)
            {
                // Each shortcut is a GadgetShortcut bound to the bar's grid; it is stored in
                // m_shortcuts and registered globally.
                GadgetShortcut s = new GadgetShortcut(hotkey.Name, action, window, null);
                m_shortcuts.Add(s);
                KeyboardShortcuts.KeyboardShortcutManager.RegisterShortcut(s);
            }

            var searchNext = KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Search Next");

            if (searchNext != null)
            {
                AddShortcut(searchNext, Key_FindNext);
            }

            var searchPrev = KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Search Previous");
            if (searchPrev != null)
            {
                AddShortcut(searchPrev, Key_FindPrevious);
            }

            var replaceHotkey = KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Open Replace in Script");
            if (replaceHotkey != null)
            {
                AddShortcut(replaceHotkey, Key_ReplaceNext);
            }

            var cancelHotkey = KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Cancel");
            if (cancelHotkey != null)
            {
                AddShortcut(cancelHotkey, Key_Close);
            }
        }

        /// <summary>
        /// Unregisters every shortcut in m_shortcuts.
        /// </summary>
        private void RemoveKeyBindings()
        {
            m_shortcuts.ForEach(shortcut => KeyboardShortcutManager.UnregisterShortcut(shortcut));
        }

        /// <summary>
        /// Height of the replace row as the layout defines it, captured before the row is
        /// collapsed; static, so every bar shares the value last read.
        /// </summary>
        static float m_replaceCellHeight = 0.0f;
        /// <summary>
        /// Takes the panel from the focused gadget, or from the active tab of the active document
        /// window, and stores its DocumentView. If the panel already has a bar, it reconfigures
        /// that bar for the pressed hotkey and returns with m_window still null. Otherwise it
        /// builds and wires a new bar and records it in OpenSearchInScripts.
        /// </summary>
        private void CreateWindow()
        {
            TextEditorPanel textPanel = null;

            textPanel = m_ide.WindowManager.ActiveGadget as TextEditorPanel;
            if (textPanel == null)
            {
                DocumentWindow docWindow = null;
                docWindow = m_ide.WindowManager.ActiveWindow as DocumentWindow;
                if (docWindow != null)
                {
                    TabControl tabs = docWindow.GetActiveTabControl();
                    if (tabs == null)
                    {
                        return;
                    }

                    TabItem t = tabs.ActiveTab;
                    if (t == null)
                    {
                        return;
                    }
                    textPanel = t.TabPanel as TextEditorPanel;
                }

            }
            if (textPanel == null)
            {
                return;
            }

            m_docView = textPanel.DocumentView;

            // One bar per panel: this path edits the existing grid through its named gadgets,
            // because the fields belong to the instance that built it.
            if (OpenSearchInScripts.TryGetValue(textPanel, out Grid grid))
            {
                ComboBox searchField = grid.FindGadget<ComboBox>("search");
                TextBox searchTextBox = searchField?.DisplayGadget as TextBox;
                var selectionOnly = grid.FindGadget<CheckBox>("selection_only");

                GUIBase focusOn = searchTextBox;
                
                if (searchTextBox == null)
                {
                    return;
                }

                // With "Open Search in Script" held, the selection seeds the search. Selecting
                // "count" on one line fills the box with "count". A selection spanning lines
                // splits into several pieces, so instead the owning bar's cache is cleared through
                // the Tag, and that bar switches to selection-only with the selection ghosted.
                if (KeyboardShortcutManager.IsHotkeyPressed(SearchInScriptHotkey))
                {
                    var text = textPanel.DocumentView.GetSelectedText();

                    var lines = text.Split(new string[] { "\n" }, StringSplitOptions.None);
                    text = lines[0];

                    if (1 == lines.Length)
                    {
                        // An empty or whitespace-only selection leaves the previous search text in
                        // place.
                        if (string.IsNullOrWhiteSpace(text) != true)
                        {
                            searchTextBox.Text = text;
                        }
                        searchTextBox.SelectAll(); 
                    }
                    else if (1 < lines.Length)
                    {
                        (searchTextBox.Tag as SortedList<int, List<SearchReplace.Occurrence>>).Clear();

                        if (selectionOnly != null)
                        {
                            selectionOnly.Checked = true;
                        }

                        m_docView.SetGhostSelection(true);
                        searchTextBox.SelectAll();
                    }
                }
                // With "Open Replace in Script" held, replace mode is turned on unless the
                // document is read-only, and focus goes to the replace box instead of the search
                // box.
                if (KeyboardShortcutManager.IsHotkeyPressed(ReplaceInScriptHotkey))
                {
                    var toggleReplace = grid.FindGadget<ToggleButton>("toggle_replace");
                    ComboBox replaceTextBox = grid.FindGadget<ComboBox>("replace");
                    TextBox replaceTextboxRaw = replaceTextBox?.DisplayGadget as TextBox;
                    toggleReplace.Deactivated = m_docView.ReadOnly;
                    if (toggleReplace.Deactivated == false)
                    {
                        if (toggleReplace.Pressed == false)
                        {
                            toggleReplace.ClickButton();
                        }
                        
                        if (replaceTextboxRaw != null)
                        {
                            focusOn = replaceTextboxRaw;
                            replaceTextboxRaw.SelectAll();
                        }
                    }
                }

                m_ide.WindowManager.SetFocus(focusOn);

                return;
            }
            else if (textPanel != null)
            {

                // We need to get the replace menu to be disabled, if the text window is read-only
                List<IGadget> gadgets = m_ide.WindowManager.CreateLayout("SearchInScript");
                if (gadgets != null)
                {
                    // Only the first created gadget is used, and only if it is a Grid; anything
                    // else leaves m_window null and the module deactivates.
                    m_window = gadgets[0] as Grid;
                }

                if (m_window != null)
                {
                    textPanel.AddChildGadget(m_window);
                    // Destroying the grid, by the close button or the Cancel shortcut, runs
                    // OnDestroyed, which tears the bar down.
                    m_window.OnDestroyed.DoEveryTime(OnDestroyed);

                    // Find all the relevant widgets and bind to the callbacks.
                    CloseButton cb = m_window.FindGadget<CloseButton>("close");
                    Button nextButton = m_window.FindGadget<Button>("next");
                    Button prevButton = m_window.FindGadget<Button>("prev");
                    Button replaceButton = m_window.FindGadget<Button>("replace_next");
                    Button replaceAllButton = m_window.FindGadget<Button>("replace_all");

                    m_replaceCombobox = m_window.FindGadget<ComboBox>("replace");
                    m_replaceTextbox = m_replaceCombobox.DisplayGadget as TextBox;

                    PopulateSearchHistory(m_replaceCombobox, SearchReplace.GetReplaceHistoryItems());

                    m_searchCombobox   = m_window.FindGadget<ComboBox>("search");
                    m_searchTextbox    = m_searchCombobox.DisplayGadget as TextBox;

                    PopulateSearchHistory(m_searchCombobox, SearchReplace.GetSearchHistoryItems());

                    m_wholeWord        = m_window.FindGadget<ToggleButton>("whole_word");
                    m_caseSensitive    = m_window.FindGadget<ToggleButton>("case_sensitive");
                    m_selectionOnly    = m_window.FindGadget<CheckBox>("selection_only");

                    m_replaceTextbox.BlockEscapeCancel = true;
                    m_searchTextbox.BlockEscapeCancel = true;

                    m_searchTextbox.OverrideFlowIndex = 1;
                    m_replaceTextbox.OverrideFlowIndex = 2;
                    m_searchTextbox.AcceptsFlow = true;

                    // The layout's own row height is saved before the row is collapsed, so
                    // SetReplaceMode can restore it; the bar starts with the replace row hidden
                    // and its controls disabled.
                    m_replaceCellHeight = m_window.GridRowLayout[2].value;
                    m_replaceTextbox.RequestDisabled = true;
                    replaceButton.RequestDisabled = true;
                    replaceAllButton.RequestDisabled = true;
                    m_window.GridRowLayout[2] = m_window.GridRowLayout[2].WithValue(0.0f);

                    ToggleButton toggleReplace = m_window.FindGadget<ToggleButton>("toggle_replace");
                    // A read-only document deactivates the toggle, so replace mode cannot be
                    // turned on.
                    toggleReplace.Deactivated = m_docView.ReadOnly;
                    toggleReplace.OnButtonStateChange.DoEveryTime((_state)=> SetReplaceMode(_state));
                    if (!toggleReplace.Deactivated &&
                        KeyboardShortcutManager.IsHotkeyPressed(ReplaceInScriptHotkey))
                    {
                        if (toggleReplace.Pressed == false)
                        {
                            toggleReplace.ClickButton();
                        }
                        m_replaceTextbox.SelectAll();
                    }

                    // need to figure out if we should search the whole window or selection only
                    string selectedText = m_docView.GetSelectedText();

                    // Splitting on newline separates single-line from multi-line selections. One
                    // piece seeds the search text. Two or more switch to selection-only with the
                    // selection ghosted and an empty search box.
                    var lines = selectedText.Split(new string[] { "\n" }, StringSplitOptions.None);
                    selectedText = lines[0];
                    if (1 < lines.Length)
                    {
                        m_selectionOnly.Checked = true;
                        m_docView.SetGhostSelection(true);
                        m_searchTextbox.Text = "";
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(selectedText) != true)
                        {
                            m_searchTextbox.Text = selectedText;
                        }
                        m_selectionOnly.Checked = false;
                        m_docView.SetGhostSelection(false);

                        // Only the single-line branch highlights immediately; later edits are
                        // handled by the text-changed handler below.
                        HighlightWord(textPanel, m_searchTextbox.Text);
                    }

                    // Each edit highlights every match. When the text differs from the last
                    // searched text, it searches again from the anchor kept in m_searchStartPos,
                    // so the selection follows the typed text in place.
                    m_searchTextbox.OnTextChanged.DoEveryTime((_value) => 
                    {
                        HighlightWord(textPanel, _value);

                        if (_value != m_lastSearchString)
                        {
                            // reset once, otherwise it tries to get the occurrences every step
                            m_lastSearchString = "";
                            OnFindNext(true);
                        }
                    });
                    // Enter searches forward and Shift+Enter backward; the text is added to
                    // history on each Enter and again when the box loses focus.
                    m_searchTextbox.OnKeyUp.DoEveryTime((_key, _scanCode) =>
                    {
                        if (Key.Enter == _key || Key.NumPadEnter == _key)
                        {
                            if (KeyboardManager.IsKeyDown(Key.LeftShift) || KeyboardManager.IsKeyDown(Key.RightShift))
                            {
                                OnFindPrevious();
                            }
                            else
                            {
                                OnFindNext();
                            }
                            SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
                        }
                    });
                    m_searchTextbox.OnFocus.DoEveryTime((_focus) => 
                    {
                        if (!_focus)
                        {
                            SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
                        }
                    });
                    // Enter in the replace box performs one replace step.
                    m_replaceTextbox.OnKeyUp.DoEveryTime((_key, _scanCode) =>
                    {
                        if (Key.Enter == _key || Key.NumPadEnter == _key)
                        {
                            OnReplaceNext();
                        }
                    });

                    // Button clicks hand focus back to the text panel after searching.
                    nextButton.OnButtonClick.DoEveryTime(() => 
                    {
                        OnFindNext();
                        m_ide.WindowManager.SetFocus(textPanel);
                    });
                    prevButton.OnButtonClick.DoEveryTime(() =>
                    {
                        OnFindPrevious();
                        m_ide.WindowManager.SetFocus(textPanel);
                    });

                    replaceButton.OnButtonClick.DoEveryTime(OnReplaceNext);
                    replaceAllButton.OnButtonClick.DoEveryTime(OnReplaceAll);

                    cb.OnButtonClick.DoEveryTime(() =>
                    {
                        m_window.Destroy();
                    });

                    // Toggling an option re-highlights with the new flag and clears
                    // m_lastSearchString, so the next CheckSearchTermChange drops the cache and
                    // rescans.
                    m_wholeWord.OnButtonStateChange.DoEveryTime((_state) =>
                    {
                        m_isWholeWord = _state;
                        m_lastSearchString = "";
                        HighlightWord(textPanel, m_searchTextbox.Text);
                        OnFindNext(true);
                    });
                    m_caseSensitive.OnButtonStateChange.DoEveryTime((_state) =>
                    {
                        m_isCaseSensitive = _state;
                        m_lastSearchString = "";
                        HighlightWord(textPanel, m_searchTextbox.Text);
                        OnFindNext(true);
                    });
                    // Selection-only cannot stay checked without a selection. The ghost selection
                    // follows the box, and the cache is invalidated because the searched text
                    // switches between the selection and the whole document.
                    m_selectionOnly.OnValueChanged.DoEveryTime((_value) =>
                    {
                        if (m_selectionOnly.Checked && string.IsNullOrEmpty(m_docView.GetSelectedText()))
                        {
                            m_selectionOnly.Checked = false;
                        }
                        m_docView.SetGhostSelection(m_selectionOnly.Checked);
                        m_lastSearchString = "";
                    });
                    // Exposes this bar's cache to later Initialise calls on the same panel, which
                    // clear it through the Tag.
                    m_searchTextbox.Tag = m_occurrences;

                    // Document edits and cursor moves drive cache invalidation and the search
                    // anchor; OnCloseWindow removes both handlers.
                    m_docView.GetDocument().OnDocumentChanged.DoEveryTime(OnDocumentChange);
                    m_docView.OnCursorMoved.DoEveryTime(OnCursorMoved);

                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        // We need to do this again since we need the text window to be re-laid out and now "ghosted" has been modified
                        m_ide.WindowManager.SetFocus(m_searchTextbox);
                    });
                    
                    // Select the whole text
                    m_searchTextbox.SelectAll();
                }

                if (m_window != null)
                {
                    // Registering the grid under its panel makes later opens on that panel reuse
                    // this bar.
                    OpenSearchInScripts.Add(textPanel, m_window);
                }
            }
        }

        /// <summary>
        /// True only when the focused gadget sits inside the panel hosting this bar. Walking up the
        /// parents, the first TextEditorPanel found decides; reaching a Window first means focus is
        /// elsewhere. The shortcut handlers need this because every open bar registers the same
        /// hotkeys.
        /// </summary>
        private bool IsActiveSearchWindow()
        {
            if (m_window == null)
            {
                return false;
            }
            GUIBase textWindow = m_window.parent;
            for (GUIBase p = m_ide.WindowManager.ActiveGadget; p != null; p = p.parent)
            {
                if (p is TextEditorPanel)
                {
                    return p == textWindow;
                }
                else if (p is SolbeTec.GUI.Gadgets.Window)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Each shortcut handler acts only for the bar whose panel has focus; the find actions then
        /// return focus to the text panel.
        /// </summary>
        [PluginFunction("SearchInScript_FindNext", "", "Find Next in Search in Script")]
        public void Key_FindNext()
        {
            if (IsActiveSearchWindow())
            {
                OnFindNext();
                m_ide.WindowManager.SetFocus(m_docView.Viewer as TextEditorPanel);
            }
        }
        [PluginFunction("SearchInScript_FindPrevious", "", "Find Previous in Search in Script")]
        public void Key_FindPrevious()
        {
            if (IsActiveSearchWindow())
            {
                OnFindPrevious();
                m_ide.WindowManager.SetFocus(m_docView.Viewer as TextEditorPanel);
            }
        }
        [PluginFunction("TextEditorEscape", "SearchInScript_Close", "Close Search in Script")]
        public void Key_Close()
        {
            if (IsActiveSearchWindow())
            {
                m_window.Destroy();
            }
        }
        [PluginFunction("SearchInScript_ReplaceNext", "", "Replace Next in Search in Script")]
        public void Key_ReplaceNext()
        {
            if (IsActiveSearchWindow())
            {
                OnReplaceNext();
            }
        }

        /// <summary>
        /// Any edit makes the cache stale; clearing m_lastSearchString makes the next
        /// CheckSearchTermChange empty m_occurrences whenever the search box is not empty.
        /// </summary>
        void OnDocumentChange(DocumentView _doc)
        {
            m_lastSearchString = "";
        }

        /// <summary>
        /// Set just before a found match is selected, so the cursor move that follows does not
        /// reset the search anchor; each cursor notification consumes it.
        /// </summary>
        bool m_bKeepSearchPos = false;

        /// <summary>
        /// A cursor move not caused by a search drops the anchor, so the next incremental search
        /// starts from the new cursor position.
        /// </summary>
        void OnCursorMoved(DocumentView _doc, CursorMovedArgs _args)
        {
            if (m_bKeepSearchPos == false)
            {
                m_searchStartPos = null;
            }
            m_bKeepSearchPos = false;
        }

        /// <summary>
        /// Finds this bar's entry by grid rather than by panel, then undoes what CreateWindow set
        /// up: the map entry, word highlight, ghost selection, document and cursor handlers, and
        /// shortcuts.
        /// </summary>
        void OnCloseWindow()
        {
            if (m_window != null)
            {
                // Changing the dictionary while iterating throws an exception, so return straight after removing
                foreach (KeyValuePair<TextEditorPanel, Grid> openSearchInScript in OpenSearchInScripts)
                {
                    if (openSearchInScript.Value == m_window)
                    {
                        OpenSearchInScripts.Remove(openSearchInScript.Key);
                        HighlightWord(openSearchInScript.Key, "");
                        if (m_docView != null)
                        {
                            m_docView.SetGhostSelection(false);
                            m_docView.OnCursorMoved.Remove(OnCursorMoved);
                            if (m_docView.GetDocument() != null)
                            {
                                m_docView.GetDocument().OnDocumentChanged.Remove(OnDocumentChange);
                            }
                        }
                        m_window = null;

                        // this bar is closing, so its keybinds go with it
                        if(m_shortcuts.Count > 0)
                        {
                            RemoveKeyBindings();
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Empty text clears the panel's highlight. Otherwise SearchReplace.GetRegexPattern turns
        /// the word into a pattern, honouring the whole-word flag. It is matched case-insensitively
        /// unless case sensitivity is on, and the selection-only state is passed as the ghosted
        /// flag.
        /// </summary>
        private void HighlightWord(TextEditorPanel _panel, string _word)
        {
            if (string.IsNullOrEmpty(_word))
            {
                _panel.HighlightWord(_word, RegexOptions.None, false);
                return;
            }
            RegexOptions options = m_isCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
            string pattern = SearchReplace.GetRegexPattern(_word, m_isWholeWord);
            var ghosted = m_selectionOnly.Checked;
            _panel.HighlightWord(pattern, options, ghosted);
        }

        /// <summary>
        /// Mirror the two toggle buttons; updated from their state-change handlers.
        /// </summary>
        bool m_isCaseSensitive = false;
        bool m_isWholeWord = false;
        /// <summary>
        /// Passed as the ignore-comments flag to every FindOccurrences call here.
        /// </summary>
        bool m_ignoreCommentsChecked = false;

        /// <summary>
        /// Shared by all instances: maps each panel to its open bar, which is how CreateWindow
        /// finds an existing bar and OnCloseWindow removes it.
        /// </summary>
        private static Dictionary<TextEditorPanel, Grid> OpenSearchInScripts = new Dictionary<TextEditorPanel, Grid>();
        /// <summary>
        /// Resolved once when the type is first used; CreateWindow checks whether these are held to
        /// decide how to seed a bar.
        /// </summary>
        private static Hotkey SearchInScriptHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Open Search in Script");
        private static Hotkey ReplaceInScriptHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Open Replace in Script");

        /// <summary>
        /// Runs when the grid is destroyed; after the cleanup it unsubscribes from history updates
        /// and deactivates this module instance.
        /// </summary>
        void OnDestroyed(GUIBase _gadget)
        {
            OnCloseWindow();
            m_window = null;
            SearchReplace.OnSearchHistoryUpdated.Remove(OnSearchHistoryUpdated);
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// View of the panel the bar belongs to; set in CreateWindow on both paths, even when this
        /// instance then deactivates.
        /// </summary>
        DocumentView m_docView;

        /// <summary>
        /// Returns the first cached match at or after the given position, wrapping to the start.
        /// Returns null when the search text is empty, the document is missing or nothing matches.
        /// Rebuilds the cache first when CheckSearchTermChange has emptied it.
        /// </summary>
        SearchReplace.Occurrence FindNextOccurence(int _line, int _column)
        {
            CheckSearchTermChange();

            if (string.IsNullOrEmpty(m_searchTextbox.Text))
            {
                return null;
            }

            // all the occurrences are cached so far, use them if possible
            SearchReplace.Occurrence result = null;

            if (m_occurrences.Count == 0)
            {
                Document document = m_docView.GetDocument();
                if (document == null)
                {
                    return null;
                }
                m_docView.CancelSelection();

                // use ghost selection if selected
                string text = m_selectionOnly.Checked ? m_docView.GetGhostedText() : document.GetText();

                int ghostSelectionBeginLine = 0;
                int ghostSelectionBeginColumn = 0;
                m_docView.GetGhostSelectionStart(out ghostSelectionBeginLine, out ghostSelectionBeginColumn);

                var newOccurrences = SearchReplace.FindOccurrences(text, m_searchTextbox.Text, 
                    m_isCaseSensitive, m_isWholeWord, m_ignoreCommentsChecked, ghostSelectionBeginLine, ghostSelectionBeginColumn);

                foreach (var item in newOccurrences)
                {
                    // Groups matches by line, keeping each line's matches in the order
                    // FindOccurrences returned them.
                    if (!m_occurrences.ContainsKey(item.lineNum))
                    {
                        m_occurrences[item.lineNum] = new List<SearchReplace.Occurrence>();
                    }

                    m_occurrences[item.lineNum].Add(item);
                }
            }

            if (m_occurrences.Count > 0)
            {
                result = GetNextLineOccurrences(_line, _column);
            }

            return result;
        }

        /// <summary>
        /// Anchor for incremental search as (column, line); null means none, so the next
        /// incremental search records the current cursor.
        /// </summary>
        ipoint m_searchStartPos = null;

        void OnFindNext(bool _findCurrent = false)
        {
            int line = m_docView.CursorPos.Line;
            int column = m_docView.CursorPos.Column;
            if (_findCurrent)
            {
                if (m_searchStartPos == null)
                {
                    m_searchStartPos = new ipoint(column, line);
                }
                else
                {
                    column = m_searchStartPos.x;
                    line = m_searchStartPos.y;
                }
            }


            var foundOccurrence = FindNextOccurence(line, column);

            if (foundOccurrence != null)
            {
                // If we have a found occurrence, then we don't want the cursor position to reset on loading 
                m_bKeepSearchPos = true;
                m_docView.SelectSearchResult(foundOccurrence.lineNum, foundOccurrence.charNum, foundOccurrence.matched.Length);
                TextEditorPanel textPanel = m_docView.Viewer as TextEditorPanel;
                AdjustScrollPosition(textPanel);
            }
        }

        /// <summary>
        /// Treats a cursor whose clip y is less than the bar's height as hidden behind it. With bar
        /// height 40, cursor y 25 and scroll 100, scroll goes to 60; scrolled is 40 and 65 is
        /// clear. From scroll 10 only 10 is gained and 35 is still covered. In that case, if the
        /// cursor is right of the bar's left edge, the view also scrolls right by that distance
        /// plus 10.
        /// </summary>
        private void AdjustScrollPosition(TextEditorPanel textPanel)
        {
            if (textPanel != null)
            {
                textPanel.CursorPosToClipPos(m_docView.CursorPos.DisplayX, m_docView.CursorPos.Line, out int cursorX, out int cursorY);

                if(m_window.AbsoluteClipRect.h > cursorY)
                {
                    float lastScroll = textPanel.VerticalScrollValue;
                    textPanel.Scroll(eGUIDirection.Vertical, (float)Math.Max(0.0, textPanel.VerticalScrollValue - m_window.AbsoluteClipRect.h));
                    float scrolled = lastScroll - textPanel.VerticalScrollValue;
                    if ((cursorY + scrolled) < m_window.AbsoluteClipRect.h && m_window.MarginRenderRect.left < cursorX)
                    {
                        textPanel.Scroll(eGUIDirection.Horizontal, (float)Math.Max(0.0, textPanel.HorizontalScrollValue + (cursorX - m_window.MarginRenderRect.left + 10)));
                    }
                }
            }
        }

        SearchReplace.Occurrence GetNextLineOccurrences(int _line, int _column)
        {
            SearchReplace.Occurrence result = null;
            var keys = m_occurrences.Keys;
            int firstLine = keys[0];
            int lastLine = keys[keys.Count - 1];

            if (m_occurrences.TryGetValue(_line, out var searchResults))
            {
                // first we need to find the first entry with column >= desired
                result = searchResults.FirstOrDefault(_oc => _oc.charNum >= _column);
            }

            // if we didn't find a match on this line, move on
            if (result == null)
            {
                if (_line >= lastLine)
                {
                    result = m_occurrences[firstLine].First();
                }
                else
                {
                    foreach (var lineWithOccurrences in m_occurrences)
                    {
                        if (lineWithOccurrences.Key > _line)
                        {
                            result = lineWithOccurrences.Value.First();
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the selection start, or the cursor when nothing is selected, as the origin. If the
        /// next match begins exactly there, the selection is that match, so it is replaced and the
        /// following match selected; otherwise the match is only selected. So the first press
        /// selects and the second replaces. While the replace row is disabled, the call only turns
        /// replace mode on.
        /// </summary>
        void OnReplaceNext()
        {
            if (m_replaceTextbox.Disabled)
            {
                SetReplaceMode(true);
                return;
            }
            if (m_docView.ReadOnly)
            {
                return;
            }

            int tSelectionEndLine;
            int tSelectionEndColumn;

            m_docView.GetSelectionStart(out tSelectionEndLine, out tSelectionEndColumn);

            // A negative selection line means nothing is selected.
            int searchFromLine = tSelectionEndLine < 0 ? m_docView.CursorPos.Line : tSelectionEndLine;
            int searchFromColumn = tSelectionEndLine < 0 ? m_docView.CursorPos.Column : tSelectionEndColumn;

            var found = FindNextOccurence(searchFromLine, searchFromColumn);
            SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
            // m_lastReplaceString holds the replace box text as captured by CheckSearchTermChange
            // during the find above.
            SearchReplace.AddReplaceHistoryItem(m_lastReplaceString);

            if (found != null)
            {
                m_docView.SelectSearchResult(found.lineNum, found.charNum, found.matched.Length);
                if (found.lineNum == tSelectionEndLine && found.charNum == tSelectionEndColumn)
                {
                    m_docView.ReplaceSearchString(m_lastReplaceString, true);
                    OnFindNext();
                }
            }
        }

        /// <summary>
        /// Rescans the document or ghosted selection directly instead of using the cache. Replaces
        /// every match inside one edit, then restores the ghost selection with its end adjusted for
        /// length changes. Unlike OnReplaceNext, does nothing while the replace row is disabled.
        /// </summary>
        void OnReplaceAll()
        {
            if (m_replaceTextbox.Disabled)
            {
                return;
            }
            if (m_docView.ReadOnly)
            {
                return;
            }
            CheckSearchTermChange();

            if (string.IsNullOrEmpty(m_searchTextbox.Text))
            {
                return;
            }

            Document document = m_docView.GetDocument();
            if (document == null)
            {
                return;
            }

            // use ghost selection if selected
            var text = m_selectionOnly.Checked ? m_docView.GetGhostedText() : document.GetText();

            int ghostSelectionBeginLine = 0;
            int ghostSelectionBeginColumn = 0;
            int ghostSelectionEndLine = 0;
            int ghostSelectionEndColumn = 0;
            if (m_selectionOnly.Checked)
            {
                m_docView.GetGhostSelectionStart(out ghostSelectionBeginLine, out ghostSelectionBeginColumn);
                m_docView.GetGhostSelectionEnd(out ghostSelectionEndLine, out ghostSelectionEndColumn);
            }

            SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
            SearchReplace.AddReplaceHistoryItem(m_lastReplaceString);

            var foundResults = SearchReplace.FindOccurrences(text, m_searchTextbox.Text, 
                m_isCaseSensitive, m_isWholeWord, m_ignoreCommentsChecked, ghostSelectionBeginLine, ghostSelectionBeginColumn);

            if (foundResults.Count > 0)
            {
                // offset accumulates length changes from earlier replacements on the same line, so
                // matches must arrive line by line in column order. Replacing "ab" with "xyz" at
                // columns 2 and 8: the first replace makes offset 1, so the second is selected at
                // column 9.
                int currentLine = -1;
                int offset = 0;
                TextEditInfo editInfo = m_docView.BeginEdit(false);
                foreach (var found in foundResults)
                {
                    if (found.lineNum != currentLine)
                    {
                        offset = 0;
                    }
                    m_docView.SelectSearchResult(found.lineNum, found.charNum + offset, found.matched.Length);
                    m_docView.ReplaceSearchString(m_lastReplaceString, false);
                    currentLine = found.lineNum;
                    int replaceDiff = m_lastReplaceString.Length - found.matched.Length;
                    offset += replaceDiff;
                    // A match ending at or before the ghost end column on the end line shifts that
                    // end by the same difference, keeping the restored selection around the edited
                    // text.
                    if (found.lineNum == ghostSelectionEndLine && found.charNum + found.matched.Length <= ghostSelectionEndColumn)
                    {
                        ghostSelectionEndColumn += replaceDiff;
                    }
                }
                m_docView.EndEdit(editInfo);

                if (m_selectionOnly.Checked)
                {
                    m_docView.SetGhostSelection(ghostSelectionBeginLine, ghostSelectionBeginColumn, ghostSelectionEndLine, ghostSelectionEndColumn, eSelectionType.None);
                }
            }

            // The edits leave the cache stale, so it is emptied for the next find.
            m_occurrences.Clear();
        }

        /// <summary>
        /// Like OnFindNext, but always starts from the cursor, with no anchor, and fills the cache
        /// the same way when empty. When _replace is true the selected previous match is also
        /// replaced.
        /// </summary>
        void OnFindPrevious(bool _replace = false)
        {
            CheckSearchTermChange();
            if (m_occurrences.Count == 0)
            {
                // scan for all the occurrences
                Document document = m_docView.GetDocument();
                if (document == null)
                {
                    return;
                }

                // use ghost selection if selected
                string text = m_selectionOnly.Checked ? m_docView.GetGhostedText() : document.GetText();

                int ghostSelectionBeginLine = 0;
                int ghostSelectionBeginColumn = 0;
                m_docView.GetGhostSelectionStart(out ghostSelectionBeginLine, out ghostSelectionBeginColumn);

                SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);

                foreach (var foundResults in SearchReplace.FindOccurrences(text, m_searchTextbox.Text,
                    m_isCaseSensitive, m_isWholeWord, m_ignoreCommentsChecked, ghostSelectionBeginLine, ghostSelectionBeginColumn))
                {
                    if (!m_occurrences.ContainsKey(foundResults.lineNum))
                    {
                        m_occurrences[foundResults.lineNum] = new List<SearchReplace.Occurrence>();
                    }

                    m_occurrences[foundResults.lineNum].Add(foundResults);
                }
            }

            if (m_occurrences.Count > 0)
            {
                // find previous from here
                int line = m_docView.CursorPos.Line;
                int column = m_docView.CursorPos.Column;
                var previous = GetPrevLineOccurrences(line, column);

                m_docView.SelectSearchResult(previous.lineNum, previous.charNum, previous.matched.Length);
                if (_replace)
                {
                    m_docView.ReplaceSearchString(m_lastReplaceString, true);
                }

                TextEditorPanel textPanel = m_docView.Viewer as TextEditorPanel;
                AdjustScrollPosition(textPanel);
            }
        }

        /// <summary>
        /// Recursive backward walk through the cache with wrap-around. A _line outside the cached
        /// range becomes the last cached line. On a cached line, matches are scanned from the right
        /// for one ending before _column. Otherwise it moves to prevLine with the column set past
        /// that line's end, so every match within it qualifies and the last is returned.
        /// </summary>
        SearchReplace.Occurrence GetPrevLineOccurrences(int _line, int _column)
        {
            SearchReplace.Occurrence prev = null;
            if (m_occurrences.Keys[m_occurrences.Keys.Count - 1] < _line || m_occurrences.Keys[0] > _line)
            {
                _line = m_occurrences.Keys[m_occurrences.Keys.Count - 1];
            }
            List<SearchReplace.Occurrence> linePos;

            // if we're already on the first occurrence, jump to the end
            int indexOf = m_occurrences.ContainsKey(_line) ? m_occurrences.IndexOfKey(_line) : m_occurrences.Keys.Count(_k => _k < _line);
            // indexOf is the line's position among the keys, or for an uncached line the count of
            // cached lines before it. With keys 3, 10, 20: _line 10 gives index 1 and prevLine 3;
            // _line 3 gives index 0, so prevLine wraps to 20.
            int prevLine = m_occurrences.Keys[m_occurrences.Keys.Count - 1];
            if (indexOf > 0)
            {
                prevLine = m_occurrences.Keys[indexOf - 1];
            }
            
            if (!m_occurrences.TryGetValue(_line, out linePos))
            {
                prev = GetPrevLineOccurrences(prevLine, m_docView.GetDocument().GetLineLength(prevLine) + 1);
            }

            // We need to determine if we're going to jump a number of characters in the current line
            if (prev == null && linePos != null)
            {
                // A match must end strictly before the column: one at column 4 of length 3 is
                // skipped from column 7 and taken from column 8.
                var newList = new List<SearchReplace.Occurrence>(linePos);
                newList.Reverse();
                foreach (var occurrence in newList)
                {
                    // It's possible to find the same word twice, so we need to move back if we're very close by
                    if (occurrence.charNum < (_column - occurrence.matched.Length))
                    {
                        prev = occurrence;
                        break;
                    }
                }

                if (prev == null)
                {
                    prev = GetPrevLineOccurrences(prevLine, m_docView.GetDocument().GetLineLength(prevLine) + 1);
                }
            }
            if (prev == null)
            {
                // We're at the beginning of the list, and the value we know/seek is the last element
                prev = GetPrevLineOccurrences(prevLine, m_docView.GetDocument().GetLineLength(prevLine) + 1);
            }

            return prev;
        }

        /// <summary>
        /// Texts the cache was last built for, compared with the boxes by CheckSearchTermChange;
        /// setting m_lastSearchString to "" forces a rescan on the next check whenever the search
        /// box is not empty.
        /// </summary>
        string m_lastSearchString;
        string m_lastReplaceString;
        /// <summary>
        /// Call before reading m_occurrences. A changed replace text clears the cache and resets
        /// m_lastSearchString, so the search check below also records the current search text. A
        /// changed search text clears the cache and records the new text.
        /// </summary>
        private void CheckSearchTermChange()
        {
            if (m_replaceTextbox != null && m_replaceTextbox.Text != m_lastReplaceString)
            {
                m_occurrences.Clear();
                m_lastReplaceString = m_replaceTextbox.Text;
                m_lastSearchString = "";
            }
            if (m_searchTextbox != null && m_searchTextbox.Text != m_lastSearchString)
            {
                m_occurrences.Clear();
                m_lastSearchString = m_searchTextbox.Text;
            }
        }
    }
}
