/*
 * Provides a search-and-replace bar for text editor panels. It attaches a layout-built grid to the
 * focused panel, wires the grid's boxes, toggles and buttons, and runs find next, find previous,
 * replace next and replace all against the panel's DocumentView. Matches come from
 * SearchReplace.FindOccurrences and are cached in a line-keyed sorted list. The cache is rebuilt
 * only after CheckSearchTermChange, a document edit or an option change clears it. A static map
 * holds one bar per panel, and opening again on such a panel reuses that bar and deactivates the
 * new instance. The first open bar registers the global F3, Shift+F3 and Ctrl+Shift+R commands,
 * and closing the last one removes them.
 */
using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using SolbeTec.Core.OS;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Utils;

using FendaRen;

using WindowManager = SolbeTec.GUI.WindowManager;

namespace SolbeTec.Plugins.CorePlugins
{
	/// <summary>
	/// Allow the user to search and replace of the opened file
	/// </summary>
	[ModuleName("Search and Replace in Script", "Allows you to search and replace within the curren script")]
	public class SearchInScript : IModule
	{
		private ModulePackage m_ide = null;
		public ModulePackage Package
		{
			get { return m_ide; }
		}
		private Grid m_window = null;
		private ComboBox m_searchCombobox = null;
		private ComboBox m_replaceCombobox = null;
		private TextBox m_searchTextbox = null;
		private TextBox m_replaceTextbox = null;
		private ToggleButton m_caseSensitive = null;
		private ToggleButton m_wholeWord = null;
		private CheckBox m_selectionOnly = null;
		private bool m_isCaseSensitive = false;
		private bool m_isWholeWord = false;
		private bool m_ignoreCommentsChecked = false;

		/// <summary>
		/// Cached matches keyed by line number, each list holding that line's matches. SortedList
		/// keeps keys ascending, so index 0 is the first matched line and the last index is the
		/// last matched line. An empty cache means the next search rebuilds it. Its reference is
		/// also stored in the search box Tag so that a reused bar can clear it.
		/// </summary>
		private SortedList<int, List<SearchReplace.Occurrence>> m_occurrences = new SortedList<int, List<SearchReplace.Occurrence>>();
		/// <summary>
		/// Shared by all instances, with one bar per text editor panel. Its count decides when the
		/// global key commands are added and removed.
		/// </summary>
		private static Dictionary<TextEditorPanel, Grid> OpenSearchInScripts = new Dictionary<TextEditorPanel, Grid>();
		private static KeyboardMapping Key_OnFindNextMapping = null;
		private static KeyboardMapping Key_OnFindPrevMapping = null;
		private static KeyboardMapping Key_OnCloseMapping = null;
		private static KeyboardMapping Key_OnReplaceNextMapping = null;

		private DocumentView m_docView = null;

		/// <summary>
		/// The terms the cache was built for. Setting the search term to empty forces
		/// CheckSearchTermChange to clear and rebuild the cache on the next search, unless the box
		/// is also empty.
		/// </summary>
		private string m_lastSearchString = "";
		private string m_lastReplaceString = "";

		/// <summary>
		/// Column (x) and line (y) where an incremental search started. It is kept while results
		/// are being selected and dropped when the user moves the cursor.
		/// </summary>
		private ipoint m_searchStartPos = null;
		/// <summary>
		/// Set just before a result is selected, so the cursor move that the selection causes does
		/// not drop the start position.
		/// </summary>
		private bool m_bKeepSearchPos = false;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool disposed = false;
		/// <summary>
		/// Only records that disposal happened; nothing is released here.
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
		/// Builds or reuses the bar. When CreateWindow leaves m_window null (no editor panel found,
		/// no layout, or the panel already has a bar), this instance deactivates itself at once and
		/// subscribes to nothing.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;
			CreateWindow();
			if (m_window == null)
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				return;
			}
			

			// A count of one after CreateWindow means this is the first open bar, so the global
			// commands are registered once.
			if (1 == OpenSearchInScripts.Count)
			{
				AddKeyBindings();
			}

			SearchReplace.OnSearchHistoryUpdated += OnSearchHistoryUpdated;
		}

		/// <summary>
		/// Refreshes only the combo whose history changed, and ignores updates that arrive after
		/// the bar is destroyed.
		/// </summary>
		private void OnSearchHistoryUpdated(bool _bReplaceHistory)
		{
			if (m_window != null && !m_window.Destroyed)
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

		private void PopulateSearchHistory(ComboBox cb, List<string> _items)
		{
			if (cb != null)
			{
				// Cleared before refilling so the list mirrors the shared history instead of
				// accumulating it.
				cb.RemoveAllItems(false);
				foreach (string item in _items)
				{
					Label itemLabel = new Label(item);
					cb.AddItem(itemLabel);
				}
			}
		}

		/// <summary>
		/// Command names match the Function attributes on the Key_ methods below. The mappings are
		/// kept statically so that RemoveKeyBindings removes the same objects.
		/// </summary>
		private void AddKeyBindings()
		{
			Key_OnFindNextMapping = new KeyboardMapping("F3", "SearchInScript_FindNext");
			KeyboardShortcutManager.AddGlobalCommand("F3", "SearchInScript_FindNext", "", "");
			Key_OnFindPrevMapping = new KeyboardMapping("SHIFT+F3", "SearchInScript_FindPrevious");
			KeyboardShortcutManager.AddGlobalCommand("SHIFT+F3", "SearchInScript_FindPrevious", "", "");
			Key_OnReplaceNextMapping = new KeyboardMapping("CTRL+SHIFT+R", "SearchInScript_ReplaceNext");
			KeyboardShortcutManager.AddGlobalCommand("CTRL+SHIFT+R", "SearchInScript_ReplaceNext", "", "");
		}

		private void RemoveKeyBindings()
		{
			KeyboardManager.RemoveSystemKey(Key_OnFindNextMapping);
			KeyboardManager.RemoveSystemKey(Key_OnFindPrevMapping);
			KeyboardManager.RemoveSystemKey(Key_OnReplaceNextMapping);
		}

		/// <summary>
		/// Takes the panel from the focused gadget, or else from the active tab of the active
		/// DocumentWindow. It returns without a bar when neither gives a TextEditorPanel.
		/// </summary>
		private void CreateWindow()
		{
			TextEditorPanel textPanel = m_ide.WindowManager.ActiveGadget as TextEditorPanel;
			DocumentWindow win = null;
			if (textPanel == null)
			{
				win = m_ide.WindowManager.ActiveWindow as DocumentWindow;
				if (win != null)
				{
					TabControl tabControl = win.GetActiveTabControl();
					if (tabControl == null)
					{
						return;
					}

					TabItem activeTab = tabControl.ActiveTab;
					if (activeTab == null)
					{
						return;
					}
					
					textPanel = activeTab.TabPanel as TextEditorPanel;
				}				
			}
			if (textPanel == null)
			{
				return;
			}
			m_docView = textPanel.DocumentView;

			Grid existingWindow;
			// This panel already has a bar. The bar is updated from the selection and held keys,
			// then focused, and the method returns without setting m_window, which makes
			// Initialise deactivate this instance.
			if (OpenSearchInScripts.TryGetValue(textPanel, out existingWindow))
			{
				ComboBox combo = existingWindow.FindGadget<ComboBox>("search");
				TextBox searchTB = combo != null ? combo.DisplayGadget as TextBox : null;
                CheckBox selectionOnly = existingWindow.FindGadget<CheckBox>("selection_only");
				GUIBase focusGadget = searchTB;
				if (searchTB == null)
				{
					return;
				}

				// With F held, a one-line selection becomes the search term, and whitespace-only
				// text is ignored. A multi-line selection switches the bar to selection-only
				// search instead. Clearing the owning instance's cache through the Tag makes its
				// next search rebuild inside the new scope.
				if (KeyboardManager.IsKeyDown(Key.F))
                {
					string text = textPanel.DocumentView.GetSelectedText();
					string[] lines = text.Split(new string[] { "\n" }, StringSplitOptions.None);
					text = lines[0];
                    if (1 == lines.Length)
                    {
                        if (!String.IsNullOrWhiteSpace(text))
                        {
							searchTB.Text = text;
                        }

                        searchTB.SelectAll();
                    }
                    else if (1 < lines.Length)
                    {
						(searchTB.Tag as SortedList<int, List<SearchReplace.Occurrence>>).Clear();
                        if (selectionOnly != null)
                        {
							selectionOnly.Checked = true;
                        }
                        m_docView.SetGhostSelection(true);
                        searchTB.SelectAll();
                    }
				}
				// With H held, the replace row is opened unless the document is read-only, and
				// focus moves to the replace box.
				if (KeyboardManager.IsKeyDown(Key.H))
				{
					ToggleButton showReplace = existingWindow.FindGadget<ToggleButton>("toggle_replace");
					ComboBox replaceCombo = existingWindow.FindGadget<ComboBox>("replace");
					TextBox replaceTB = replaceCombo != null ? replaceCombo.DisplayGadget as TextBox : null;
					// Re-evaluated on every reuse so the replace toggle follows the document's
					// current read-only state.
					showReplace.Deactivated = m_docView.ReadOnly;
					if (!showReplace.Deactivated)
					{
						if (!showReplace.Pressed)
						{
							showReplace.ClickButton(false);
						}
						if (replaceTB != null)
						{
							focusGadget = replaceTB;
							replaceTB.SelectAll();
						}
						
					}
				}

				m_ide.WindowManager.PanToGadget(existingWindow);
				m_ide.WindowManager.SetFocus(focusGadget, true, false, false);

				return;
			}

			if (textPanel != null)
			{
				// The first gadget of the SearchInScript layout must be the bar's Grid. If it is
				// not, m_window stays null and the module deactivates.
				List<IGadget> gadList = m_ide.WindowManager.CreateLayout("SearchInScript");
                if (gadList != null)
				{
					m_window = gadList[0] as Grid;
				}
				if (m_window != null)
				{
					textPanel.AddChildGadget(m_window);
					m_window.OnDestroyed += OnDestroyed;
					CloseButton closeBtn = m_window.FindGadget<CloseButton>("close");
					Button nextBtn = m_window.FindGadget<Button>("next");
					Button prevBtn = m_window.FindGadget<Button>("prev");
					Button replaceBtn = m_window.FindGadget<Button>("replace_next");
					Button replaceAllBtn = m_window.FindGadget<Button>("replace_all");
					m_replaceCombobox = m_window.FindGadget<ComboBox>("replace");
					m_replaceTextbox = m_replaceCombobox.DisplayGadget as TextBox;
					PopulateSearchHistory(m_replaceCombobox, SearchReplace.GetReplaceHistoryItems());
					m_searchCombobox = m_window.FindGadget<ComboBox>("search");
					m_searchTextbox = m_searchCombobox.DisplayGadget as TextBox;
					PopulateSearchHistory(m_searchCombobox, SearchReplace.GetSearchHistoryItems());
					m_wholeWord = m_window.FindGadget<ToggleButton>("whole_word");
					m_caseSensitive = m_window.FindGadget<ToggleButton>("case_sensitive");
					m_selectionOnly = m_window.FindGadget<CheckBox>("selection_only");
					m_replaceTextbox.BlockEscapeCancel = true;
					m_searchTextbox.BlockEscapeCancel = true;
					m_searchTextbox.OverrideFlowIndex = 1;
					m_replaceTextbox.OverrideFlowIndex = 2;
					m_searchTextbox.AcceptsFlow = true;
									
					// Row 2 holds the replace controls. Its height is saved so the toggle can
					// restore it, then set to zero to hide the row until replace is turned on.
					float replaceCellHeight = m_window.GridRowLayout[2].value;
					m_replaceTextbox.RequestDisabled = true;
					replaceBtn.RequestDisabled = true;
					replaceAllBtn.RequestDisabled = true;
					m_window.GridRowLayout[2].value = 0;

					ToggleButton showReplace = m_window.FindGadget<ToggleButton>("toggle_replace");
					showReplace.Deactivated = m_docView.ReadOnly;
					// Shows or hides the replace row and enables or disables its controls. The
					// one-shot layout handler dirties the whole bar after the replace box has
					// re-laid out, so the grid picks up the new row height.
					showReplace.OnButtonStateChange +=
						delegate (bool _replace)
					{
						if (!_replace)
						{
							m_replaceTextbox.RequestDisabled = true;
							replaceBtn.RequestDisabled = true;
							replaceAllBtn.RequestDisabled = true;
							m_window.GridRowLayout[2].value = 0;
						}
						else
						{
							m_replaceTextbox.RequestDisabled = false;
							replaceBtn.RequestDisabled = false;
							replaceAllBtn.RequestDisabled = false;
							m_window.GridRowLayout[2].value = replaceCellHeight;
						}
						m_replaceTextbox.DirtyLayout();
                        m_replaceTextbox.OnLayoutUpdate +=
                            (_updated, _contentArea, _clipArea) =>
                            {
                                m_replaceTextbox.OnLayoutUpdate.RemoveThis();
                                m_window.DirtyLayout();
                            };
                    };
					if (!showReplace.Deactivated &&
						KeyboardManager.IsKeyDown(Key.H))
					{
						if (!showReplace.Pressed)
						{
							showReplace.ClickButton(false);
						}
						m_replaceTextbox.SelectAll();
					}
					
					string text = m_docView.GetSelectedText();
					string[] lines = text.Split(new string[] {"\n"}, StringSplitOptions.None);
					text = lines[0];
                    if (1 < lines.Length)
                    {
                        m_selectionOnly.Checked = true;
                        m_docView.SetGhostSelection(true);
						m_searchTextbox.Text = "";
                    }
                    else
                    {
                        if (!String.IsNullOrWhiteSpace(text))
                        {
							m_searchTextbox.Text = text;
                        }
						m_selectionOnly.Checked = false;
						m_docView.SetGhostSelection(false);
						HighlightWord(textPanel, m_searchTextbox.Text);
                    }

					// Typing highlights every match and runs an incremental find from the anchored
					// start. Resetting m_lastSearchString makes CheckSearchTermChange drop the old
					// cache.
					m_searchTextbox.OnTextChanged +=
						delegate (string _value)
					{
						HighlightWord(textPanel, _value);
						if (_value != m_lastSearchString)
						{
							m_lastSearchString = "";
							OnFindNext(true);
						}
					};

					// Enter finds next and Shift+Enter finds previous, after which the term is
					// added to the shared history. Losing focus also records the term.
					m_searchTextbox.OnKeyUp +=
						delegate (Key _key, uint _scanCode)
						{
							if (Key.Enter == _key || 
								(int)Key.KpEnter == (int)_key)
							{
								if (KeyboardManager.IsKeyDown(Key.LeftShift) ||
									KeyboardManager.IsKeyDown(Key.RightShift))
                                {
                                    OnFindPrevious();
                                }
                                else
                                {
                                    OnFindNext();
                                }
								SolbeTec.Utils.SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
							}
						};
					m_searchTextbox.OnFocus +=
						delegate (bool _focus)
						{							
							if (!_focus)
							{
								SolbeTec.Utils.SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
							}
						};
					m_replaceTextbox.OnKeyUp +=
						delegate (Key _key, uint _scanCode)
						{
							if (Key.Enter == _key ||
								(int)Key.KpEnter == (int)_key)
							{
								OnReplaceNext();
							}
						};
					// Clicking the buttons returns focus to the editor, leaving the selected
					// result ready for editing.
					nextBtn.OnButtonClick +=
						delegate ()
						{
							OnFindNext();
							m_ide.WindowManager.SetFocus(textPanel, true, false, false);
						};
					prevBtn.OnButtonClick +=
						delegate ()
						{
							OnFindPrevious();
							m_ide.WindowManager.SetFocus(textPanel, true, false, false);
						};
					replaceBtn.OnButtonClick += OnReplaceNext;
					replaceAllBtn.OnButtonClick += OnReplaceAll;
					closeBtn.OnButtonClick +=
						delegate ()
						{
							m_window.Destroy();
						};
					// A whole-word or case change invalidates the cache, refreshes the highlights
					// and finds again from the anchored position.
					m_wholeWord.OnButtonStateChange +=
						delegate (bool _state)
						{
							m_isWholeWord = _state;
							m_lastSearchString = "";
							HighlightWord(textPanel, m_searchTextbox.Text);
							OnFindNext(true);
						};
					m_caseSensitive.OnButtonStateChange +=
						delegate (bool _state)
						{
							m_isCaseSensitive = _state;
							m_lastSearchString = "";
							HighlightWord(textPanel, m_searchTextbox.Text);
							OnFindNext(true);
						};
					// Selection-only cannot stay on without a selection. Whatever state results is
					// mirrored in the ghost selection, and the cache is invalidated because the
					// searched text changes.
					m_selectionOnly.OnValueChanged +=
						delegate (string _value)
						{
							if (m_selectionOnly.Checked && 
								String.IsNullOrEmpty(m_docView.GetSelectedText()))
							{
								m_selectionOnly.Checked = false;
							}
							m_docView.SetGhostSelection(m_selectionOnly.Checked);
							m_lastSearchString = "";
						};

					// Lets a later instance that reuses this bar clear this instance's cache.
					m_searchTextbox.Tag = m_occurrences;
                    // Document edits invalidate the cache, and cursor moves manage the
                    // incremental-search anchor.
                    m_docView.GetDocument().OnDocumentChanged += OnDocumentChange;
					m_docView.OnCursorMoved += OnCursorMoved;
					// Focus is set after the next layout pass, once the new bar is laid out. The
					// handler removes itself so it runs only once.
					WindowManager.OnPostLayout +=
						delegate ()
						{
							WindowManager.OnPostLayout.RemoveThis();
							m_ide.WindowManager.SetFocus(m_searchTextbox, true, false, false);
						};
					m_searchTextbox.SelectAll();
					OpenSearchInScripts.Add(textPanel, m_window);
				}
			}
		}

		/// <summary>
		/// Walks up from the focused gadget. The first TextEditorPanel found must be the one
		/// hosting this bar, and reaching a Window first means focus is elsewhere. Focus inside the
		/// bar counts, because the bar is a child of its panel. This lets the globally bound
		/// commands act only for the panel in use.
		/// </summary>
		private bool IsActiveSearchWindow()
		{
			if (m_window == null)
			{
				return false;
			}

			GUIBase parent = m_window.parent;
			GUIBase active = m_ide.WindowManager.ActiveGadget;
			while (active != null)
            {
                if (active is TextEditorPanel)
                {
					return (active == parent);
                }
				else if (active is Window)
                {
					return false;
                }

				active = active.parent;
            }

			return false;
		}

		/// <summary>
		/// After finding, focus returns to the editor.
		/// </summary>
		[SolbeTec.Plugins.Attributes.Function("SearchInScript_FindNext", "", "Find Next in Search in Script", "command", null)]
		public void Key_FindNext()
        {
			if (IsActiveSearchWindow())
			{
				OnFindNext();
				m_ide.WindowManager.SetFocus(m_docView.Viewer as TextEditorPanel, true, false, false);
			}
		}

		[SolbeTec.Plugins.Attributes.Function("SearchInScript_FindPrevious", "", "Find Previous in Search in Script", "command", null)]
		public void Key_FindPrevious()
        {
			if (IsActiveSearchWindow())
			{
				OnFindPrevious();
				m_ide.WindowManager.SetFocus(m_docView.Viewer as TextEditorPanel, true, false, false);
			}
		}

		/// <summary>
		/// Registered under the text editor's escape command, so Escape closes the bar only when
		/// focus is in its panel.
		/// </summary>
		[SolbeTec.Plugins.Attributes.Function("TextEditorEscape", "SearchInScript_Close", "Close Search in Script", "command", null)]
		public void Key_Close()
		{
			if (IsActiveSearchWindow())
			{
				m_window.Destroy();
			}
		}

		[SolbeTec.Plugins.Attributes.Function("SearchInScript_ReplaceNext", "", "Replace Next in Search in Script", "command", null)]
		public void Key_ReplaceNext()
        {
			if (IsActiveSearchWindow())
			{
				OnReplaceNext();
			}
		}

		/// <summary>
		/// An edit can move or remove matches, so the next search rebuilds the cache.
		/// </summary>
		private void OnDocumentChange(DocumentView _doc)
        {
			m_lastSearchString = "";
        }

		/// <summary>
		/// Drops the incremental anchor on user cursor moves, but keeps it across the single move
		/// caused by selecting a result. The flag is then reset.
		/// </summary>
		private void OnCursorMoved(DocumentView _doc, CursorMovedArgs _args)
        {
			if (!m_bKeepSearchPos)
            {
				m_searchStartPos = null;
            }
			m_bKeepSearchPos = false;
        }

		/// <summary>
		/// The dictionary entry is removed while enumerating, which works only because the method
		/// returns straight after; continuing the loop would throw. Also clears highlights and the
		/// ghost selection and unsubscribes from the view.
		/// </summary>
		private void OnCloseWindow()
		{
			if (m_window != null)
			{
				foreach (KeyValuePair<TextEditorPanel, Grid> pair in OpenSearchInScripts)
				{
					if (pair.Value == m_window)
					{
						OpenSearchInScripts.Remove(pair.Key);
						HighlightWord(pair.Key, "");
						if (m_docView != null)
						{
							m_docView.SetGhostSelection(false);
							m_docView.OnCursorMoved -= OnCursorMoved;
							if (m_docView.GetDocument() != null)
							{
								m_docView.GetDocument().OnDocumentChanged -= OnDocumentChange;
							}
						}
						m_window = null;
						// Closing the last open bar removes the global shortcuts.
						if (0 == OpenSearchInScripts.Count)
                        {
							RemoveKeyBindings();
                        }
						return;
					}

				}
			}
		}

		/// <summary>
		/// An empty term is passed straight through to clear highlighting. Otherwise the term
		/// becomes a regex through GetRegexPattern, honouring the whole-word, case and
		/// selection-only settings.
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
			bool selectionOnly = m_selectionOnly.Checked;
			_panel.HighlightWord(pattern, options, selectionOnly);
		}

		/// <summary>
		/// Runs when the bar's grid is destroyed; the instance then stops listening to history
		/// updates and deactivates itself.
		/// </summary>
		private void OnDestroyed(GUIBase _gadget)
		{
			OnCloseWindow();
			m_window = null;
			SearchReplace.OnSearchHistoryUpdated -= OnSearchHistoryUpdated;
			PluginManager.DeactivateModule(this.GetType(), this);
		}

		/// <summary>
		/// Builds the cache on demand from the document text, or from the ghosted text when
		/// selection-only is on, offset by the ghost selection start. It then returns the next
		/// match from the given position, wrapping around. Returns null for an empty term, a
		/// missing document or no matches.
		/// </summary>
		private SolbeTec.Utils.SearchReplace.Occurrence FindNextOccurence(int _line, int _column)
		{
			CheckSearchTermChange();

			if (string.IsNullOrEmpty(m_searchTextbox.Text))
			{
				//no point searching for an empty string
				return null;
			}

			SolbeTec.Utils.SearchReplace.Occurrence ret = null;
			if (0 == m_occurrences.Count)
			{
				FendaRen.Document doc = m_docView.GetDocument();
				if (doc == null)
				{
					return null;
				}

				m_docView.CancelSelection();
				string text = m_selectionOnly.Checked ? m_docView.GetGhostedText() : doc.GetText();
				int startLine = 0;
				int startCol = 0;
				m_docView.GetGhostSelectionStart(out startLine, out startCol);

				List<SolbeTec.Utils.SearchReplace.Occurrence> l = SolbeTec.Utils.SearchReplace.FindOccurrences(text,
					m_searchTextbox.Text, m_isCaseSensitive, m_isWholeWord, m_ignoreCommentsChecked, startLine, startCol);
				// Groups matches by line while keeping their arrival order within each line.
				// GetNextLineOccurrences takes the first match at or after a column, so it needs
				// this order to be ascending.
				foreach (SolbeTec.Utils.SearchReplace.Occurrence oc in l)
				{
					if (!m_occurrences.ContainsKey(oc.lineNum))
					{
						m_occurrences[oc.lineNum] = new List<SolbeTec.Utils.SearchReplace.Occurrence>();
					}
					m_occurrences[oc.lineNum].Add(oc);
				}
			}
			if (0 < m_occurrences.Count)
			{
				ret = GetNextLineOccurrences(_line, _column);
			}
			return ret;
		}

		/// <summary>
		/// With _findCurrent, the search starts from the anchor rather than the cursor. So typing
		/// "fo" and then "foo" re-checks the match under the anchor instead of skipping past it.
		/// The first such call sets the anchor from the cursor.
		/// </summary>
		private void OnFindNext(bool _findCurrent = false)
		{
			int line = m_docView.CursorPos.Line;
			int col = m_docView.CursorPos.Column;

			if (_findCurrent)
            {
				if (m_searchStartPos == null)
                {
					m_searchStartPos = new ipoint(col, line);
                }
                else
                {
					col = m_searchStartPos.x;
					line = m_searchStartPos.y;
                }
            }

			SolbeTec.Utils.SearchReplace.Occurrence oc = FindNextOccurence(line, col);
			if (null != oc)
			{
				// Set before selecting, because selecting moves the cursor and OnCursorMoved would
				// otherwise clear the anchor.
				m_bKeepSearchPos = true;
				m_docView.SelectSearchResult(oc.lineNum, oc.charNum, oc.matched.Length);

				TextEditorPanel textPanel = m_docView.Viewer as TextEditorPanel;
				AdjustScrollPosition(textPanel);
			}
		}

		/// <summary>
		/// When the cursor's clip y is less than the bar's height, the result is treated as covered
		/// by the bar. The view scrolls up by that height, but not below zero; if the result is
		/// still covered and lies right of the bar's left margin, the view scrolls right past the
		/// margin plus 10. Example: bar height 40, cursor y 25 and scroll 100 give a scroll of 60.
		/// </summary>
		private void AdjustScrollPosition(TextEditorPanel textPanel)
        {
			if (textPanel != null)
			{
				int x, y;
				textPanel.CursorPosToClipPos(m_docView.CursorPos.DisplayX, m_docView.CursorPos.Line, out x, out y);
				if (m_window.AbsoluteClipRect.h > y)
				{
					float originalScroll = textPanel.VerticalScrollValue;
					textPanel.Scroll(eGUIDirection.Vertical,
						(float)Math.Max(0, textPanel.VerticalScrollValue - m_window.AbsoluteClipRect.h));
					float offsetAdjustment = originalScroll - textPanel.VerticalScrollValue;

					if ((y + offsetAdjustment) < m_window.AbsoluteClipRect.h &&
						m_window.MarginRenderRect.left < x)
					{
						textPanel.Scroll(eGUIDirection.Horizontal,
							(float)Math.Max(0, textPanel.HorizontalScrollValue + ((x - m_window.MarginRenderRect.left) + 10)));
					}
				}
			}
        }

		private SolbeTec.Utils.SearchReplace.Occurrence GetNextLineOccurrences(int _line, int _column)
		{
			SolbeTec.Utils.SearchReplace.Occurrence retVal = null;
			IList<int> keys = m_occurrences.Keys;
			int minLine = keys[0];
			int maxLine = keys[keys.Count - 1];

			//check for occurrences on the given line
			List<SolbeTec.Utils.SearchReplace.Occurrence> lineList;
			if (m_occurrences.TryGetValue(_line, out lineList))
			{
				retVal = lineList.FirstOrDefault((_oc) =>
					{ return _oc.charNum >= _column; });
			}

			if (retVal == null)
            {
				if (_line >= maxLine)
                {
					retVal = m_occurrences[minLine].First();
				}
				else
                {
					foreach (KeyValuePair<int, List<SolbeTec.Utils.SearchReplace.Occurrence>> occList in m_occurrences)
                    {				
						if (occList.Key > _line)
                        {
							retVal = occList.Value.First();
							break;
                        }
                    }
				}
            }

			return retVal;
		}

		/// <summary>
		/// The first press selects the next match from the selection start. A second press, with
		/// that match selected, replaces it and moves on, because replacement happens only when the
		/// match starts exactly at the selection start. Without a selection the start line is
		/// negative, so the press only selects.
		/// </summary>
		private void OnReplaceNext()
		{
			if (m_replaceTextbox.Disabled)
			{
				return;
			}

			if (m_docView.ReadOnly)
			{
				return;
			}

			int cursorSLine, cursorSCol;
			m_docView.GetSelectionStart(out cursorSLine, out cursorSCol);
            
			int line = (cursorSLine < 0) ? m_docView.CursorPos.Line : cursorSLine;
			int col = (cursorSLine < 0) ? m_docView.CursorPos.Column : cursorSCol;
            // FindNextOccurence also runs CheckSearchTermChange, which copies the replace box into
            // m_lastReplaceString before it is used below.
            SolbeTec.Utils.SearchReplace.Occurrence oc = FindNextOccurence(line, col);
			SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
			SearchReplace.AddReplaceHistoryItem(m_lastReplaceString);
            if (null != oc)
			{
				m_docView.SelectSearchResult(oc.lineNum, oc.charNum, oc.matched.Length);
                if (oc.lineNum == cursorSLine && oc.charNum == cursorSCol)
                { 
					m_docView.ReplaceSearchString(m_lastReplaceString, true);
					OnFindNext();
                }
			}
		}

        /// <summary>
        /// Replaces every match in the document or ghost selection within one BeginEdit/EndEdit
        /// pair. It uses a fresh FindOccurrences result rather than the cache, then clears the
        /// cache.
        /// </summary>
        private void OnReplaceAll()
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
				//no point searching for an empty string
				return;
			}

			FendaRen.Document doc = m_docView.GetDocument();
			if (doc == null)
			{
				return;
			}

			string text = m_selectionOnly.Checked ? m_docView.GetGhostedText() : doc.GetText();
			int startLine;
			int startCol;
			int endLine;
			int endCol;
			if (m_selectionOnly.Checked)
            {
				m_docView.GetGhostSelectionStart(out startLine, out startCol);
				m_docView.GetGhostSelectionEnd(out endLine, out endCol);
            }
            else
			{
				startLine = 0;
				startCol = 0;
				endLine = 0;
				endCol = 0;
            }
			SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
			SearchReplace.AddReplaceHistoryItem(m_lastReplaceString);
			List<SolbeTec.Utils.SearchReplace.Occurrence> l = SolbeTec.Utils.SearchReplace.FindOccurrences(
				text, m_searchTextbox.Text, m_isCaseSensitive, m_isWholeWord, m_ignoreCommentsChecked, startLine, startCol);
			if (0 < l.Count)
			{
                // Earlier replacements shift later columns on the same line, so a running per-line
                // offset is added. Example: replacing "ab" with "xyz" at columns 0 and 5 adds 1
                // after the first replacement, so the second match is selected at column 6.
                int prevLine = -1;
				int prevReplacementOffset = 0;
                FendaRen.Text.TextEditInfo editInfo = m_docView.BeginEdit(false);
				foreach (SolbeTec.Utils.SearchReplace.Occurrence oc in l)
                {
                    if (oc.lineNum != prevLine)
                    {
						prevReplacementOffset = 0;
                    }
					m_docView.SelectSearchResult(oc.lineNum, oc.charNum + prevReplacementOffset, oc.matched.Length);
					m_docView.ReplaceSearchString(m_lastReplaceString, false);
					prevLine = oc.lineNum;
					int lengthOffset = (m_lastReplaceString.Length - oc.matched.Length);

					prevReplacementOffset += lengthOffset;

                    // A match that ends on the selection's last line at or before its end column
                    // moves that end by the length change. This way the restored ghost selection
                    // still covers the edited text.
                    if (oc.lineNum == endLine && oc.charNum + oc.matched.Length <= endCol)
                    {
						endCol += lengthOffset;
					}
				}
				m_docView.EndEdit(editInfo);

				if (m_selectionOnly.Checked)
				{
					m_docView.SetGhostSelection(startLine, startCol, endLine, endCol, FendaRen.eSelectionType.SelectionType_Selected);
				}
			}
			m_occurrences.Clear();
		}

		/// <summary>
		/// Builds the cache the same way as FindNextOccurence and records the term in history. It
		/// then selects the nearest match before the cursor, wrapping to the end.
		/// </summary>
		private void OnFindPrevious(bool _replace = false)
		{
			CheckSearchTermChange();
			
			if (0 == m_occurrences.Count)
			{
				FendaRen.Document doc = m_docView.GetDocument();
				if (doc == null)
				{
					return;
				}
				
				string text = m_selectionOnly.Checked ? m_docView.GetGhostedText() : doc.GetText();
				int startLine = 0;
				int startCol = 0;
				m_docView.GetGhostSelectionStart(out startLine, out startCol);

				SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);

				List<SolbeTec.Utils.SearchReplace.Occurrence> l = SolbeTec.Utils.SearchReplace.FindOccurrences(text,
					m_searchTextbox.Text, m_isCaseSensitive, m_isWholeWord, m_ignoreCommentsChecked, startLine, startCol);
				foreach (SolbeTec.Utils.SearchReplace.Occurrence oc in l)
				{
					if (!m_occurrences.ContainsKey(oc.lineNum))
					{
						m_occurrences[oc.lineNum] = new List<SolbeTec.Utils.SearchReplace.Occurrence>();
					}
					m_occurrences[oc.lineNum].Add(oc);
				}
			}
			if (0 < m_occurrences.Count)
			{
				int line = m_docView.CursorPos.Line;
				int col = m_docView.CursorPos.Column;
				SolbeTec.Utils.SearchReplace.Occurrence oc = GetPrevLineOccurrences(line, col);
				m_docView.SelectSearchResult(oc.lineNum, oc.charNum, oc.matched.Length);
				if (_replace)
				{
					m_docView.ReplaceSearchString(m_lastReplaceString, true);
				}

				TextEditorPanel textPanel = m_docView.Viewer as TextEditorPanel;
				AdjustScrollPosition(textPanel);
			}
		}

		private SolbeTec.Utils.SearchReplace.Occurrence GetPrevLineOccurrences(int _line, int _column)
		{
			SolbeTec.Utils.SearchReplace.Occurrence retVal = null;

			if (m_occurrences.Keys[m_occurrences.Keys.Count - 1] < _line || m_occurrences.Keys[0] > _line)
            {
				_line = m_occurrences.Keys[m_occurrences.Keys.Count - 1];
            }
			//check for occurrences on the given line
			List<SolbeTec.Utils.SearchReplace.Occurrence> lineList;
			// For a line without matches, the index is the number of matched lines before it, so
			// index - 1 is the nearest earlier matched line; index 0 wraps to the last.
			int index = m_occurrences.ContainsKey(_line) ? m_occurrences.IndexOfKey(_line) : m_occurrences.Keys.Count(_k => _k < _line);
			int targetLine = m_occurrences.Keys[m_occurrences.Keys.Count - 1];
			if (0 < index)
			{
				targetLine = m_occurrences.Keys[index - 1];
			}
			if (!m_occurrences.TryGetValue(_line, out lineList))
            {
				retVal = GetPrevLineOccurrences(targetLine, m_docView.GetDocument().GetLineLength(targetLine, false) + 1);
			}

			if (retVal == null && lineList != null)
			{
				List<SolbeTec.Utils.SearchReplace.Occurrence> reverseLineList = new List<SolbeTec.Utils.SearchReplace.Occurrence>(lineList);
				reverseLineList.Reverse();
				foreach (SolbeTec.Utils.SearchReplace.Occurrence oc in reverseLineList)
				{
					// Accepts only a match ending strictly before the column. Example: with column
					// 10, a 3-character match at 6 ends at 9 and passes, since 6 < 7.
					if (oc.charNum < _column - oc.matched.Length)
					{
						retVal = oc;
						break;
					}
				}
				if (retVal == null)
				{
					retVal = GetPrevLineOccurrences(targetLine, m_docView.GetDocument().GetLineLength(targetLine, false) + 1);
				}
			}

			if (retVal == null)
			{
				retVal = GetPrevLineOccurrences(targetLine, m_docView.GetDocument().GetLineLength(targetLine, false) + 1);
			}

			return retVal;
		}

		/// <summary>
		/// Clears the cache when either term differs from the one it was built for. A replace
		/// change also blanks the remembered search term, so the search check below clears the
		/// cache and stores the term again.
		/// </summary>
		private void CheckSearchTermChange()
		{
			if (m_replaceTextbox != null && 
				m_replaceTextbox.Text != m_lastReplaceString)
			{
				m_occurrences.Clear();
				m_lastReplaceString = m_replaceTextbox.Text;
				m_lastSearchString = "";
			}
			if (m_searchTextbox != null &&
				m_searchTextbox.Text != m_lastSearchString)
			{
				m_occurrences.Clear();
				m_lastSearchString = m_searchTextbox.Text;
			}
		}
	}
}
