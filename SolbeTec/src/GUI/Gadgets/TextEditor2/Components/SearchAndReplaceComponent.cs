/*
 * Runs a find-and-replace popup over the text editor panels of one document window. CreateWindow
 * builds the popup from a layout, wires its controls and subscribes to the document, selection and
 * cursor events of each editor panel in the window. DiscoverOccurrences runs the search regex over
 * the panels in scope, stores the matches in occurrences and passes them to UpdateHighlighting.
 * Next, previous and replace read that list relative to the cursor of lastActivePanel, select a
 * match through SelectSearchResult and edit it through ReplaceSearchString. Commands that reach a
 * component without an open popup are forwarded to the sibling component that has one, and
 * CloseWindow removes the subscriptions and highlights. A ghost highlight keeps the selection-only
 * scope visible after selecting a match replaces the real selection, guarded by a one-shot
 * suppression flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.TextEditor2.Text;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

public sealed class SearchAndReplaceComponent : TextEditorComponent
{
	/// <summary>
	/// Root grid of the popup; null while closed, and its non-null state is what
	/// ForwardToActiveComponent and CloseWindow test to find the owning component.
	/// </summary>
	private Grid m_window;
	private Label lblRegexError;
	private ComboBox m_searchCombobox;
	private ComboBox m_replaceCombobox;
	private TextBox m_searchTextbox;
	private TextBox m_replaceTextbox;
	private ToggleButton m_caseSensitive;
	private ToggleButton m_wholeWord;
	private ToggleButton btnRegex;
	private CheckBox m_selectionOnly;
	/// <summary>
	/// Panel whose cursor is the starting point for navigation and replace; updated at the end of
	/// CreateWindow, on active panel changes and by SelectSearchResult.
	/// </summary>
	private TextEditorPanel lastActivePanel;
	
	/// <summary>
	/// Line and StartCharacter are character indexes into the line text, taken from Match.Index,
	/// not visual columns; they go through CharacterIndexToColumn before selecting or highlighting.
	/// </summary>
	private sealed record Occurrence(TextEditorPanel Panel, int Line, int StartCharacter, int Length);
	
	/// <summary>
	/// Ordered by panel in search order, then by line, then by match position within the line; null
	/// when the search text is empty or invalid and after replace all.
	/// </summary>
	private IReadOnlyList<Occurrence> occurrences;
	
	/// <summary>
	/// One highlight group per panel holding the current matches; discarded and rebuilt as a whole
	/// by UpdateHighlighting.
	/// </summary>
	private HighlightGroupGroup occurrenceHighlights;
	
	/// <summary>
	/// Highlight of the selection-only scope, captured from the real selection during discovery so
	/// the scope survives when selecting a match replaces that selection.
	/// </summary>
	private HighlightGroupGroup selectionGhostHighlights;
	
	/// <summary>
	/// Set just before this component moves the cursor or selection, so the next discard handler
	/// call returns without discarding; the handler clears it.
	/// </summary>
	private bool suppressSelectionGhostDiscardOneshot;

	/// <summary>
	/// DiscoverOccurrences returns at once while this is true; ReplaceSearchString sets it false.
	/// </summary>
	private bool suppressDiscovery;
	/// <summary>
	/// Each named shortcut maps to a search command and only fires while Panel has focus.
	/// </summary>
	private readonly KeyboardShortcuts.OrderedShortcutCollection shortcuts;
	
	/// <summary>
	/// True right after a next or previous move; ReplaceNextOccurrence passes it as findCurrent so
	/// the match just selected by a find is replaced instead of skipped.
	/// </summary>
	private bool wasJustFound;
	
	public override int Priority => 50;

	public GUIBase SearchWindow => m_window;
	
	/// <summary>
	/// Subscribes to global history updates so open popups refresh their drop-downs; Destroy
	/// removes the subscription.
	/// </summary>
	public SearchAndReplaceComponent(TextEditorPanel panel) : base(panel)
	{
		SolbeTec.Utils.SearchReplace.OnSearchHistoryUpdated.DoEveryTime(OnSearchHistoryUpdated);
		shortcuts = new KeyboardShortcuts.OrderedShortcutCollection(() => Panel.Focused, ("FindInEditor", () => CreateWindow(false)),
			("ReplaceInEditor", () => CreateWindow(true)), ("Cancel", CloseWindow),
			("Search Next", () => MoveToNextOccurrence(false)), ("Search Previous", () => MoveToPreviousOccurrence()),
			("ReplaceNextOccurence", () => ReplaceNextOccurrence()));
		this.lastActivePanel = Panel;
	}

	/// <summary>
	/// Closes the popup first, which removes the per-panel event handlers, then drops the global
	/// history subscription.
	/// </summary>
	public override void Destroy()
	{
		CloseWindow();
		SolbeTec.Utils.SearchReplace.OnSearchHistoryUpdated.Remove(OnSearchHistoryUpdated);
	}

	/// <summary>
	/// The key arguments are ignored; the shortcut collection checks the keys itself. The same
	/// handler is attached to the popup and the search text box, and it returns whether a shortcut
	/// ran.
	/// </summary>
	public override bool OnKeyDown(global::Core.CoreOS.Input.Key key, global::Core.CoreOS.Input.Scancode scanCode, global::Core.CoreOS.Input.KeyModifiers modifiers, bool repeat)
	{
		return shortcuts.TryExecute(out _);
	}

	public override void OnBuildEditMenu(List<ContextMenuItem> entries)
	{
		entries.Add(new ContextMenuItem("TextEditor_FindAndReplace", null, null, null, false, 1)
		{
			SubMenu = new List<ContextMenuItem>
			{
				new ContextMenuItem("TextEditor_FindInEditor", () => CreateWindow(false), "FindInEditor", null, false, int.MaxValue),
				new ContextMenuItem("TextEditor_ReplaceInEditor", () => CreateWindow(true), "ReplaceInEditor", null, false, int.MaxValue),
				new ContextMenuItem("TextEditor_FindInProject", () => Plugins.Command.execute("open_search_in_script_find"),
					"FindInProject", null, false, int.MaxValue)
			}
		});
	}

	/// <summary>
	/// Returns false when this component owns the open popup, so the caller does the work itself,
	/// and also when no component has one. Otherwise runs action on the first sibling panel's
	/// component with an open popup and returns true, and every caller then returns at once.
	/// </summary>
	private bool ForwardToActiveComponent(Action<SearchAndReplaceComponent> action)
	{
		if (action is null)
			throw new ArgumentNullException(nameof(action));
		if (this.SearchWindow is not null)
			return false;
		foreach (var other in Panel.Window.Editors.OfType<TextEditorPanel>())
		{
			var otherComponent = other.GetComponent<SearchAndReplaceComponent>();
			if (otherComponent?.SearchWindow is not null)
			{
				action(otherComponent);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Offsets of the scroll panel content from the window content, corrected for scroll bars,
	/// measured as pixels from the top and from the right, so the popup sits in the top-right
	/// corner of the scrollable area.
	/// </summary>
	private void GetTopRightCorner(out float top, out float right)
	{
		var innerScrollRect = Panel.Window.ScrollPanel.AbsoluteContentRect;
		var scrollRect = Panel.Window.AbsoluteContentRect;
		top = innerScrollRect.top - scrollRect.top + Panel.Window.ScrollPanel.ScrollBarTopAdjustment;
		right = scrollRect.right - innerScrollRect.right - Panel.Window.ScrollPanel.ScrollBarRightAdjustment;
	}
	
	/// <summary>
	/// Builds the popup only on the first call; every call then reseeds the search text from the
	/// selection or the word at the cursor and moves focus into the popup.
	/// </summary>
	private void CreateWindow(bool isReplace)
	{
		// If there is an active SearchAndReplace component, pass the command to it instead.
		if (ForwardToActiveComponent(x => x.CreateWindow(isReplace)))
			return;
		if (m_window == null)
		{
			List<IGadget> layout = LayoutManager.CreateLayout("TextEditor2_Search");
            
			// The layout's first gadget is cast to Grid as the popup root.
			m_window = (Grid)layout[0];
            
			Panel.Window.AddChildGadget(m_window);
            
			GetTopRightCorner(out var top, out var right);
			m_window.Top = new GUIAlignmentInput(top, eGUIAlignmentMode.Pixel);
			m_window.Right = new GUIAlignmentInput(right, eGUIAlignmentMode.Pixel);
            
			// Account for scroll bars.
			Panel.Window.ScrollPanel.OnAdjustedForScrollBars.DoEveryTime(ScrollPanel_OnAdjustedForScrollBars);

			var okButton = m_window.FindGadget<CloseButton>("close");
			var findNextButton = m_window.FindGadget<Button>("next");
			var findPrevButton = m_window.FindGadget<Button>("prev");
			var replaceNextButton = m_window.FindGadget<Button>("replace_next");
			var replaceAllButton = m_window.FindGadget<Button>("replace_all");

			// The error label stays hidden until a pattern fails to compile in GetSearchRegex.
			this.lblRegexError = m_window.FindGadget<Label>("lblRegexError");
			this.lblRegexError.RequestDisabled = true;

			this.m_replaceCombobox = m_window.FindGadget<ComboBox>("replace");
			this.m_replaceTextbox = this.m_replaceCombobox.DisplayGadget as TextBox;
			PopulateSearchHistory(this.m_replaceCombobox, SolbeTec.Utils.SearchReplace.GetReplaceHistoryItems());

			this.m_searchCombobox = m_window.FindGadget<ComboBox>("search");
			this.m_searchTextbox = this.m_searchCombobox.DisplayGadget as TextBox;
			PopulateSearchHistory(this.m_searchCombobox, SolbeTec.Utils.SearchReplace.GetSearchHistoryItems());
			
			m_wholeWord = m_window.FindGadget<ToggleButton>("whole_word");
			m_caseSensitive = m_window.FindGadget<ToggleButton>("case_sensitive");
			this.btnRegex = m_window.FindGadget<ToggleButton>("regex");
			m_selectionOnly = m_window.FindGadget<CheckBox>("selection_only");
			
			// Escape is handled by the OnKeyUp handlers below, which close the popup and return
			// focus to the editor.
			this.m_replaceTextbox.BlockEscapeCancel = true;
			this.m_searchTextbox.BlockEscapeCancel = true;
			// these are searchbox because pressing tab in the search is presumably to get to replace
			this.m_searchTextbox.OverrideFlowIndex = 1;
			this.m_replaceTextbox.OverrideFlowIndex = 2;
			this.m_searchTextbox.AcceptsFlow = true;
			// The replace row height is saved before row 2 is collapsed to 0, so the toggle
			// handler can restore it.
			var replaceCellHeight = m_window.GridRowLayout[2].value;
			// The popup starts in find-only mode: replace text box and buttons disabled and the
			// replace row hidden.
			this.m_replaceTextbox.RequestDisabled = true;
			replaceNextButton.RequestDisabled = replaceAllButton.RequestDisabled = true;
			m_window.GridRowLayout[2] = m_window.GridRowLayout[2].WithValue(0);
            
			ToggleButton toggleViewSearchButton = m_window.FindGadget<ToggleButton>("toggle_replace");
			// Read-only documents cannot switch the popup into replace mode.
			toggleViewSearchButton.Deactivated = this.Document.Lines.ReadOnly;
			m_window.OnKeyDown.DoEveryTime(OnKeyDown);
            
			toggleViewSearchButton.OnButtonStateChange.DoEveryTime(_replace =>
			{
				if (!_replace)
				{
					this.m_replaceTextbox.RequestDisabled = true;
					replaceNextButton.RequestDisabled = true;
					replaceAllButton.RequestDisabled = true;
					m_window.GridRowLayout[2] = m_window.GridRowLayout[2].WithValue(0);
				}
				else
				{
					this.m_replaceTextbox.RequestDisabled = false;
					replaceNextButton.RequestDisabled = false;
					replaceAllButton.RequestDisabled = false;
					m_window.GridRowLayout[2] = m_window.GridRowLayout[2].WithValue(replaceCellHeight);
				}
				// After the replace text box finishes its next layout pass the whole popup is
				// marked dirty, so the grid resizes to the new row height.
				this.m_replaceTextbox.DirtyLayout();
				this.m_replaceTextbox.OnLayoutUpdate.DoOnce((_, _, _) => { this.m_window.DirtyLayout(); });
			});
            
			// Each edit of the search text rescans and selects the match at or after the cursor,
			// with focusPanel false so typing focus stays in the search box.
			m_searchTextbox.OnTextChanged.DoEveryTime(_ =>
			{
				DiscoverOccurrences();
				MoveToNextOccurrence(true, false);
			});
            
			m_searchTextbox.OnKeyUp.DoEveryTime((_key, _)  =>
			{
				if (_key == global::Core.CoreOS.Input.Key.Escape)
				{
					this.CloseWindow();
					IDE.WindowManager.SetFocus(lastActivePanel);
					return;
				}
				switch (_key)
				{
					case global::Core.CoreOS.Input.Key.Enter:
					case global::Core.CoreOS.Input.Key.NumPadEnter:
						// Shift with Enter steps backwards, plain Enter forwards; the text is then
						// added to the search history and focus is held on the search box.
						if (KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.LeftShift) ||
						    KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.RightShift))
							MoveToPreviousOccurrence(false);
						else
							MoveToNextOccurrence(false, false);
						SolbeTec.Utils.SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
						IDE.WindowManager.SetFocus(m_searchTextbox);
						break;
				}
			});
			
            // Leaving the search box also records its text in the search history.
            m_searchTextbox.OnFocus.DoEveryTime(_focus =>
            {
                if (!_focus)
                    SolbeTec.Utils.SearchReplace.AddSearchHistoryItem(m_searchTextbox.Text);
            });
            
			m_searchTextbox.OnKeyDown.DoEveryTime(OnKeyDown);

			// Enter in the replace box performs a single replace-next.
			m_replaceTextbox.OnKeyUp.DoEveryTime((_key, _) =>
			{
				if (_key == global::Core.CoreOS.Input.Key.Escape)
				{
					this.CloseWindow();
					IDE.WindowManager.SetFocus(lastActivePanel);
					return;
				}
				switch (_key)
				{
					case global::Core.CoreOS.Input.Key.Enter:
					case global::Core.CoreOS.Input.Key.NumPadEnter:
						this.ReplaceNextOccurrence();
						break;
				}
			});

			// Button clicks pass findCurrent false, so a match sitting at the cursor is skipped
			// and the following one is selected.
			findNextButton.OnButtonClick.DoEveryTime(() => MoveToNextOccurrence(false));
			findPrevButton.OnButtonClick.DoEveryTime(() => MoveToPreviousOccurrence());
			
			replaceNextButton.OnButtonClick.DoEveryTime(ReplaceNextOccurrence);
			replaceAllButton.OnButtonClick.DoEveryTime(OnReplaceAll);

			okButton.OnButtonClick.DoEveryTime(CloseWindow);
			// Any option change can alter the match set, so discovery runs again.
			m_wholeWord.OnButtonStateChange.DoEveryTime(_ => DiscoverOccurrences());
			m_caseSensitive.OnButtonStateChange.DoEveryTime(_ => DiscoverOccurrences());
			btnRegex.OnButtonStateChange.DoEveryTime(_ => DiscoverOccurrences());
			m_selectionOnly.OnValueChanged.DoEveryTime(_ =>
			{
				// Selection is discarded when text box is focused.
				if (!m_selectionOnly.Checked && this.selectionGhostHighlights is not null)
					Selection_DiscardGhostSelection();
				DiscoverOccurrences();
			});
            
			// Tracks which panel becomes active so navigation starts from the right cursor.
			Panel.Window.Workspace.OnActivePanelChanged.DoEveryTime(DocumentWindow_OnActivePanelChanged);
			
			// Handlers go onto every editor panel that exists now; CloseWindow removes the same
			// handlers from the panels present at that time.
			foreach (var other in Panel.Window.Editors.OfType<TextEditorPanel>())
			{
				other.Document.OnDocumentChanged.DoEveryTime(Document_OnDocumentChange);
				other.Selection.OnSelectionChanged.DoEveryTime(Selection_DiscardGhostSelection);
				other.Cursor.OnCursorMoved.DoEveryTime(Cursor_DiscardGhostSelection);
			}
			
			if (!toggleViewSearchButton.Deactivated && isReplace)
			{
				if (!toggleViewSearchButton.Pressed) toggleViewSearchButton.ClickButton(false);
				this.m_replaceTextbox.SelectAll();
			}
		}
		
		// Runs on every call, including when the popup was already open, looking the gadgets up
		// again by name.
		var searchComboBox = m_window.FindGadget<ComboBox>("search");
		var searchBox = (TextBox)searchComboBox.DisplayGadget;
		var selectionOnly = m_window.FindGadget<CheckBox>("selection_only");
		var focus = searchBox;
		string str;
		// Seed text comes from the active selection, which also checks selection-only; otherwise
		// the word at the cursor; otherwise empty.
		if (Panel.Selection.Active)
		{
			str = Panel.Selection.GetSelectionText() ?? "";
			selectionOnly.Checked = true;
		}
		else if (Panel.Document.Lines.GetWordAtPosition(Cursor.Line, Cursor.Character, false, out str, out _, out _))
		{
			
		} // we don't need the other fields, we just want the word around the cursor position.
		else
		{
			str = string.Empty;
		}

		// Traced: "foo\r\n" becomes "foo" with selection-only kept; "a\nb" becomes "a", since only
		// text after a second newline empties it; "a\nb\n" becomes empty; text with no newline
		// turns selection-only off.
		var newLineIndex = str.IndexOf('\n');
		if (newLineIndex != -1)
		{
			// If there's only 1 trailing newline, we strip it and keep the selection only option on.
			// Otherwise, we get rid of all text.
			var secondNewLineIndex = str.IndexOf('\n', newLineIndex + 1);
			if (secondNewLineIndex != -1)
				str = "";
			else
				str = str.Substring(0, newLineIndex).TrimEnd('\r');
		}
		else
		{
			// Turn off selection only by default.
			selectionOnly.Checked = false;
		}

		searchBox.Text = str;
		searchBox.SelectAll();
		if (isReplace)
		{
			var toggleViewSearchButton = m_window.FindGadget<ToggleButton>("toggle_replace");
			var replaceBox = (TextBox)m_window.FindGadget<ComboBox>("replace").DisplayGadget;
			// Read-only state is checked again, since it can differ from when the popup was built.
			toggleViewSearchButton.Deactivated = Document.Lines.ReadOnly;
			
			if (!toggleViewSearchButton.Deactivated)
			{
				if (!toggleViewSearchButton.Pressed) toggleViewSearchButton.ClickButton(false);
				if (replaceBox is not null)
				{
					focus = replaceBox;
					replaceBox.SelectAll();
				}
			}
		}
		
		lastActivePanel = Panel;

		// Focus is set once on the next window manager pre-process pass instead of immediately.
		WindowManager.OnPreProcess.DoOnce(_ => IDE.WindowManager.SetFocus(focus));
	}

	private void CloseWindow()
	{
		if (m_window == null)
		{
			return;
		}

		if (ForwardToActiveComponent(x => x.CloseWindow()))
			return;
		
		// Unhooks everything CreateWindow hooked, then clears occurrence and ghost highlights on
		// each sibling component and on this one.
		Panel.Window.ScrollPanel.OnAdjustedForScrollBars.Remove(ScrollPanel_OnAdjustedForScrollBars);
		Panel.Window.Workspace.OnActivePanelChanged.Remove(DocumentWindow_OnActivePanelChanged);
		foreach (var other in Panel.Window.Editors.OfType<TextEditorPanel>())
		{
			other.Document.OnDocumentChanged.Remove(Document_OnDocumentChange);
			other.Selection.OnSelectionChanged.Remove(Selection_DiscardGhostSelection);
			other.Cursor.OnCursorMoved.Remove(Cursor_DiscardGhostSelection);
			var otherComponent = other.GetComponent<SearchAndReplaceComponent>();
			otherComponent.UpdateHighlighting(null);
			// The one-shot flag is reset so the following discard call really discards.
			otherComponent.suppressSelectionGhostDiscardOneshot = false;
			otherComponent.Selection_DiscardGhostSelection();
		}
		UpdateHighlighting(null);
		this.suppressSelectionGhostDiscardOneshot = false;
		Selection_DiscardGhostSelection();
		// Clearing m_window marks the popup closed for every other method.
		m_window.Destroy();
		m_window = null;
	}

    /// <summary>
    /// The flag selects which drop-down to refresh; calls are ignored when the popup is closed or
    /// its grid was already destroyed.
    /// </summary>
    private void OnSearchHistoryUpdated(bool _bReplaceHistory)
    {
        if (this.m_window != null && !this.m_window.Destroyed)
        {
            if (_bReplaceHistory)
            {
                PopulateSearchHistory(this.m_replaceCombobox, SolbeTec.Utils.SearchReplace.GetReplaceHistoryItems());
            }
            else
            {
                PopulateSearchHistory(this.m_searchCombobox, SolbeTec.Utils.SearchReplace.GetSearchHistoryItems());
            }
        }
    }

    /// <summary>
    /// Rebuilds the drop-down from scratch, one label per history entry in list order.
    /// </summary>
    private void PopulateSearchHistory(ComboBox cb, List<string> _items)
    {
        cb.RemoveAllItems(false);
        foreach (string item in _items)
        {
            Label label = new Label(item);
            cb.AddItem(label);
        }
    }

	private void ScrollPanel_OnAdjustedForScrollBars(float __left, float __top, float __right, float __bottom)
	{
		// We have to be very careful about ordering here: if we set m_window.Right without
		// updating m_window.Top first, then the window may go off-screen, which will cause
		// the scroll panel to adjust *again*, which will deadlock the LayoutCallback that
		// triggers this whole event.
		GetTopRightCorner(out float top, out float right);
		m_window.Top = new GUIAlignmentInput(top, eGUIAlignmentMode.Pixel);
		m_window.Right = new GUIAlignmentInput(right, eGUIAlignmentMode.Pixel);
	}

	/// <summary>
	/// Non-editor gadgets are ignored. In single-document mode the matches follow the newly active
	/// panel; multi-document mode already covers every panel.
	/// </summary>
	private void DocumentWindow_OnActivePanelChanged(GUIBase newFocus, GUIBase oldFocus)
	{
		if (newFocus is not TextEditorPanel panel)
			return;
		this.lastActivePanel = panel;
		
		if (!TextEditorPanel.Options.MultiDocumentMode)
			DiscoverOccurrences();
	}

	/// <summary>
	/// Any edit in any subscribed document triggers a full rescan of all panels in scope.
	/// </summary>
	private void Document_OnDocumentChange(SolbeTec.TextEditor2.Document doc, int startline, int startcolumn, int endline, int endcolumn, string text)
	{
		DiscoverOccurrences();
	}

	private void Selection_DiscardGhostSelection()
	{
		// We have to discard the ghost selection *before* the selection actually changes.
		// There is no way to move us before this event is emitted, so we have a flag that is
		// set just before we emit this event.
		if (suppressSelectionGhostDiscardOneshot)
		{
			suppressSelectionGhostDiscardOneshot = false;
			return;
		}
		
		selectionGhostHighlights?.Discard();
		selectionGhostHighlights = null;
	}

	private void Cursor_DiscardGhostSelection(TextEditorPanel _doc, SolbeTec.TextEditor2.CursorMovedArgs _args)
	{
		// Every cursor move clears wasJustFound, including the move made by SelectSearchResult,
		// which is why the move methods set it again afterwards.
		wasJustFound = false;
		if (suppressSelectionGhostDiscardOneshot)
		{
			suppressSelectionGhostDiscardOneshot = false;
			return;
		}
		
		var firstSelection = selectionGhostHighlights?.Spans.FirstOrDefault();
		
		if (firstSelection is not null && firstSelection.StartLine == _args.Line && firstSelection.StartColumn >= _args.Column &&
		    firstSelection.EndLine == _args.Line && firstSelection.EndColumn <= _args.Column &&
		    firstSelection.StartLine > _args.Line && firstSelection.EndLine < _args.Line)
		{
			selectionGhostHighlights?.Discard();
			selectionGhostHighlights = null;
		}
		
	}

	/// <summary>
	/// Rebuilds occurrences and their highlights from the current search settings; called on search
	/// text, option, document and active panel changes.
	/// </summary>
	private void DiscoverOccurrences()
	{
		if (suppressDiscovery)
			return;
		// A null regex means empty or invalid search text, which clears both the list and the
		// highlights.
		var regex = GetSearchRegex();
		if (regex == null)
		{
			occurrences = null;
			UpdateHighlighting(null);
		}
		else
		{
			var found = new List<Occurrence>();
			List<HighlightComponent.Group> toDiscardAtEndOfIteration = null;
			IReadOnlyList<TextEditorPanel> searchPanels;
			// Multi-document mode searches every editor panel; otherwise only the active one, and
			// when that isn't a text editor the method returns with the old occurrences and
			// highlights left in place.
			if (TextEditorPanel.Options.MultiDocumentMode)
				searchPanels = Panel.Window.Editors.OfType<TextEditorPanel>().ToList();
			else if (Panel.Window.ActivePanel is TextEditorPanel documentPanel)
				searchPanels = new[] { documentPanel };
			else
				return;

			foreach (var searchPanel in searchPanels)
			{
				var highlightComponent = searchPanel.GetComponent<HighlightComponent>();
				(int startLine, int startChar, int endLine, int endChar) selectionScope;
				// The ghost scope takes priority; its visual columns are converted to character
				// indexes using the lines of the panel being searched.
				if (selectionGhostHighlights is not null)
				{
					var span =
						selectionGhostHighlights.Spans.First(); // They're contiguous, so there will only be one.
					selectionScope = (span.StartLine,
						searchPanel.Document.Lines[span.StartLine].Visual.ColumnToCharacterIndex(span.StartColumn),
						span.EndLine,
						searchPanel.Document.Lines[span.EndLine].Visual.ColumnToCharacterIndex(span.EndColumn));
				}
				else if (m_selectionOnly.Checked && searchPanel.Selection.Active &&
				         highlightComponent is not null) // We'll discard the selection above later.
				{
					(toDiscardAtEndOfIteration ??= new List<HighlightComponent.Group>(4)).Add(
						highlightComponent.NewGroupFromSelection(searchPanel.Selection));
					
					var area = searchPanel.Selection.GetSelectionArea();
					selectionScope =
					(
						area.Start.Line,
						area.Start.Character,
						area.End.Line,
						area.End.Character
					);
				}
				else
				{
					// The whole-document scope uses int.MaxValue bounds; the line loop stops at
					// the line count instead.
					selectionScope = (0, 0, int.MaxValue, int.MaxValue);
				}
				var lines = searchPanel.Document.Lines;
				for (int i = selectionScope.startLine; i <= selectionScope.endLine && i < lines.Count; i++)
				{
					var line = lines[i];
					// Each line is matched on its own, so a match never spans a line break.
					var match = regex.Matches(line.Text);
					for (int j = 0; j < match.Count; j++)
					{
						Match m = match[j];
						if ((i != selectionScope.startLine || m.Index >= selectionScope.startChar) &&
						    (i != selectionScope.endLine || m.Index + m.Length <= selectionScope.endChar))
							found.Add(new Occurrence(searchPanel, i, m.Index, m.Length));
					}
				}
			}
			occurrences = found;
			if (toDiscardAtEndOfIteration is not null)
			{
				// The previous ghost is discarded before the new one is stored, so at most one
				// ghost highlight exists.
				selectionGhostHighlights?.Discard();
				selectionGhostHighlights = new HighlightGroupGroup(toDiscardAtEndOfIteration);
			}
			
			UpdateHighlighting(found);
		}
	}

	/// <summary>
	/// Discards the previous highlights first; null input only clears. Occurrences in panels
	/// without a HighlightComponent are skipped, and each other panel gets one "Occurrences" group.
	/// </summary>
	private void UpdateHighlighting(IReadOnlyList<Occurrence> spans)
	{
		occurrenceHighlights?.Discard();
		if (spans is null)
		{
			this.occurrenceHighlights = null;
			return;
		}

		var groups = new Dictionary<TextEditorPanel, HighlightComponent.Group>();
		foreach (var occurrence in spans)
		{
			var searchPanelHighlights = occurrence.Panel.GetComponent<HighlightComponent>();
			if (searchPanelHighlights is null)
				continue;
			if (!groups.TryGetValue(occurrence.Panel, out var group))
				groups.Add(occurrence.Panel, group = searchPanelHighlights.NewGroup("Occurrences"));
			var startColumn =
				occurrence.Panel.Document.Lines[occurrence.Line].Visual.CharacterIndexToColumn(occurrence
					.StartCharacter);
			group.Spans.Add(new HighlightComponent.SelectionSpan(occurrence.Line, startColumn,
				startColumn + occurrence.Length));
		}
		occurrenceHighlights = new HighlightGroupGroup(groups.Values.ToList());
	}

	/// <summary>
	/// Returns null for empty text or a pattern that fails to compile, updating the error label and
	/// text colour on the way.
	/// </summary>
	private Regex GetSearchRegex()
	{
		var search = m_searchTextbox.Text;
		if (string.IsNullOrEmpty(search))
		{
			m_searchTextbox.TextColour = Core.Utils.Colour.White;
			lblRegexError.RequestDisabled = true;
			return null;
		}

		// Case sensitivity is applied through RegexOptions, not the pattern.
		var searchOpts = m_caseSensitive.Pressed ? RegexOptions.None : RegexOptions.IgnoreCase;

		// In regex mode the typed text is the pattern; otherwise GetRegexPattern builds it from
		// the text and the whole-word option.
		var searchPattern = btnRegex.Pressed ? search : SolbeTec.Utils.SearchReplace.GetRegexPattern(search, m_wholeWord.Pressed);
		try
		{
			// Error display is reset before compiling, so a successful compile clears an earlier
			// error.
			m_searchTextbox.TextColour = Core.Utils.Colour.White;
			lblRegexError.RequestDisabled = true;
			return new Regex(searchPattern, searchOpts);
		}
		catch (Exception ex)
		{
			// The exception message becomes the label's localisation argument and the search text
			// turns red.
			lblRegexError.RequestDisabled = false;
			lblRegexError.LocalisationArguments = new[] { ex.Message };
			m_searchTextbox.TextColour = Core.Utils.Colour.Red;
		}
		return null;
	}

	/// <summary>
	/// Walks occurrences in stored order and returns the first match after the position, otherwise
	/// occurrences[0] to wrap around. A match on the cursor line qualifies when it starts after
	/// character, or with findCurrent when its start equals character or lies one character either
	/// side of character minus its length. Traced: matches at 2 and 9 on the cursor line, cursor at
	/// 5, findCurrent false, returns the one at 9.
	/// </summary>
	private Occurrence FindNextOccurrence(TextEditorPanel panel, int line, int character, bool findCurrent)
	{
		if (occurrences is null || occurrences.Count == 0)
			return null;
		bool wrapSearch = false;
		foreach (var occurrence in occurrences)
		{
			// Latched true at the first entry of panel, so an entry from another panel is returned
			// only after this panel's entries were passed, moving to the next panel in search
			// order.
			wrapSearch |= occurrence.Panel == panel;

			if (occurrence.Panel == panel && occurrence.Line == line)
			{
				if (findCurrent && 
				    (occurrence.StartCharacter == character 
				     || occurrence.StartCharacter == character - occurrence.Length -1 
				     || occurrence.StartCharacter == character - occurrence.Length + 1)
				    || (!findCurrent && occurrence.StartCharacter > character)
				   )
					return occurrence;
			}
			else if (occurrence.Panel == panel && occurrence.Line > line)
				return occurrence;
			else if (wrapSearch && occurrence.Panel != panel)
				return occurrence;
		}
		return occurrences[0];
	}

	/// <summary>
	/// Mirror of FindNextOccurrence walking backwards; on the cursor line a match must end strictly
	/// before character. Traced: cursor at 7, match at 2 of length 3 ends at 5 and is returned.
	/// Falls back to the last occurrence.
	/// </summary>
	private Occurrence FindPreviousOccurrence(TextEditorPanel panel, int line, int character)
	{
		if (occurrences is null || occurrences.Count == 0)
			return null;
		bool wrapSearch = false;
		for (int i = occurrences.Count - 1; i >= 0; i--)
		{
			var occurence = occurrences[i];
			wrapSearch |= occurence.Panel == panel;

			if (occurence.Panel == panel && occurence.Line == line)
			{
				if ((occurence.StartCharacter + occurence.Length) < character)
					return occurence;
			}
			else if (occurence.Panel == panel && occurence.Line < line)
				return occurence;
			else if (wrapSearch && occurence.Panel != panel)
				return occurence;
		}
		return occurrences[^1];
	}

	private void MoveToNextOccurrence(bool findCurrent, bool focusPanel = true)
	{
		if (ForwardToActiveComponent(x => x.MoveToNextOccurrence(findCurrent)))
			return;
		var line = lastActivePanel.Cursor.Line;
		var character = lastActivePanel.Cursor.Character;
		var o = FindNextOccurrence(lastActivePanel, line, character, findCurrent);
		if (o != null)
		{
			// Occurrences hold character indexes, while SelectSearchResult takes a visual column.
			var column = o.Panel.Document.Lines[o.Line].Visual.CharacterIndexToColumn(o.StartCharacter);
			SelectSearchResult(o.Panel, o.Line, column, o.Length);
			AdjustScrollPosition(o.Panel, o.Line);

			if (focusPanel)
			{
				IDE.WindowManager.SetFocus(o.Panel);
			}
		}

		// Set after the selection because SelectSearchResult moves the cursor, and the cursor
		// handler clears this flag.
		this.wasJustFound = true;
	}

	private void MoveToPreviousOccurrence(bool focusPanel = true)
	{
		if (ForwardToActiveComponent(x => x.MoveToPreviousOccurrence()))
			return;
		var line = lastActivePanel.Cursor.Line;
		var character = lastActivePanel.Cursor.Character;
		var o = FindPreviousOccurrence(lastActivePanel, line, character);

		if (o != null)
		{
			var column = o.Panel.Document.Lines[o.Line].Visual.CharacterIndexToColumn(o.StartCharacter);
			SelectSearchResult(o.Panel, o.Line, column, o.Length);
			AdjustScrollPosition(o.Panel, o.Line);
			
			if (focusPanel)
			{
				IDE.WindowManager.SetFocus(o.Panel);
			}
		}

		this.wasJustFound = true;
	}

	/// <summary>
	/// Scrolls panel so visibleLine sits near the middle of the view, clamped to the scrollable
	/// area.
	/// </summary>
	private void AdjustScrollPosition(TextEditorPanel panel, int visibleLine)
	{
		// Panel offset inside the scroll panel plus its current scroll value.
		float currentScrollHeight = panel.Layout.AbsoluteParentPosition.y 
		                            - panel.Window.ScrollPanel.Layout.AbsoluteParentPosition.y 
		                            + panel.VerticalScrollValue;
		
		int adjustment = Math.Min(visibleLine - panel.LinesPerPage / 2 + 1, visibleLine - 1);
		
		panel.VerticalScrollValue = Math.Clamp(currentScrollHeight + adjustment * panel.LineHeight,
			0f, panel.Window.ScrollPanel.TotalScrollAreaRect.h);
	}

	/// <summary>
	/// Replaces one match and leaves the replacement selected. After a find, wasJustFound makes the
	/// selected match itself the target; otherwise the match after the selection start or cursor is
	/// used.
	/// </summary>
	private void ReplaceNextOccurrence()
	{
		if (ForwardToActiveComponent(x => x.ReplaceNextOccurrence()))
			return;
		if (m_replaceTextbox.Disabled)
			return;

		// replace-find
		// eg, if you press enter for this method once, then press ctrl-f, you can
		// actually replace/find the next entry. It's hideous and unintuitive but it's what ive got
		var selection = lastActivePanel.Selection.GetSelectionArea();
		var selLine = selection.Start.Line;
		var selColumn = selection.Start.Character;
		// A negative start line means no selection, so the cursor position is used.
		var line = selLine < 0 ? lastActivePanel.Cursor.Line : selLine;
		var column = selLine < 0 ? lastActivePanel.Cursor.Character : selColumn;
		var o = FindNextOccurrence(lastActivePanel, line, column, this.wasJustFound);
		// Both texts are recorded in history even when no match is found.
		SolbeTec.Utils.SearchReplace.AddSearchHistoryItem(this.m_searchTextbox.Text);
		SolbeTec.Utils.SearchReplace.AddReplaceHistoryItem(this.m_replaceTextbox.Text);
		
		if (o != null)
		{
			var occurrenceColumn = o.Panel.Document.Lines[o.Line].Visual.CharacterIndexToColumn(o.StartCharacter);
			SelectSearchResult(o.Panel, o.Line, occurrenceColumn, o.Length);

			ReplaceSearchString(o.Panel, m_replaceTextbox.Text);
			// The replacement is selected again so the next call searches onward from it.
			SelectSearchResult(o.Panel, o.Line, occurrenceColumn, m_replaceTextbox.Text.Length);
		}
		
		this.wasJustFound = false;
	}

	/// <summary>
	/// Replaces every stored occurrence, panel by panel, then clears the list and highlights.
	/// </summary>
	private void OnReplaceAll()
	{
		if (m_replaceTextbox.Disabled)
			return;
		if (occurrences == null || occurrences.Count == 0)
		{
			occurrences = null;
			UpdateHighlighting(null);
			return;
		}
		SolbeTec.Utils.SearchReplace.AddSearchHistoryItem(this.m_searchTextbox.Text);
		SolbeTec.Utils.SearchReplace.AddReplaceHistoryItem(this.m_replaceTextbox.Text);
		
		foreach (var searchPanel in Panel.Window.Editors.OfType<TextEditorPanel>())
		{
			int startLine, startChar, endLine, endChar;
			// With selection-only, the selection bounds are saved so the selection can be set back
			// after the edits; otherwise the zero bounds are never used.
			if (m_selectionOnly.Checked)
			{
				var area = searchPanel.Selection.GetSelectionArea();
				startLine = area.Start.Line;
				startChar = area.Start.Character;
				endLine = area.End.Line;
				endChar = area.End.Character;
			}
			else
			{
				startLine = startChar = endLine = endChar = 0;
			}
			// offset is the running length change on the current line; it resets on a new line
			// because stored positions come from the unedited text.
			int lastLine = -1, offset = 0;
			
			// One edit transaction per panel, shared by every replace in it through
			// ReplaceSearchString.
			var editInfo = searchPanel.Document.Lines.BeginEdit(false, searchPanel.Selection, searchPanel.Cursor);
			// Edits made here can reassign occurrences through the document change handler; that
			// builds a new list, so the list being enumerated is not modified.
			foreach (var o in occurrences)
			{
				if (searchPanel != o.Panel)
					continue;
				
				if (o.Line != lastLine)
					offset = 0;
				// Traced on "aa aa" replacing "aa" with "bbb": the first match at 0 uses offset 0,
				// then offset becomes 1, so the second match at 3 is selected at 4.
				var column = o.Panel.Document.Lines[o.Line].Visual.CharacterIndexToColumn(o.StartCharacter + offset);
				SelectSearchResult(o.Panel, o.Line, column, o.Length);
				ReplaceSearchString(o.Panel, m_replaceTextbox.Text, editInfo);
				lastLine = o.Line;
				int lengthDifference = m_replaceTextbox.Text.Length - o.Length;
				offset += lengthDifference;
				// A replaced match lying on the selection's last line shifts the saved end by the
				// length change, so the restored selection still covers it.
				if (o.Line == endLine && o.StartCharacter + o.Length <= endChar)
					endChar += lengthDifference;
			}
			editInfo.End();
			
			if (m_selectionOnly.Checked)
			{
				// The flag keeps the ghost highlight from being discarded by the selection change
				// that follows.
				suppressSelectionGhostDiscardOneshot = true;
				searchPanel.Selection.Set(startLine, startChar, endLine, endChar);
			}
		}
		occurrences = null;
		UpdateHighlighting(null);
	}

	/// <summary>
	/// Puts the cursor at the end of the match and selects the match on one line, cancelling the
	/// old selection when the result is in a different panel.
	/// </summary>
	private void SelectSearchResult(TextEditorPanel panel, int lineNumber, int column, int length)
	{
		if (panel != lastActivePanel && lastActivePanel != null)
			lastActivePanel.Selection.Cancel();
		// fix guessing cursor for over-line draw
		suppressSelectionGhostDiscardOneshot = true;
		panel.Cursor.Set(lineNumber, column + length, SolbeTec.TextEditor2.eCursorMode.Line);

		suppressSelectionGhostDiscardOneshot = true;
		panel.Selection.Set(lineNumber, column, column + length);
		lastActivePanel = panel;
	}

	/// <summary>
	/// Replaces the selected text in panel with toReplace; does nothing without an active
	/// selection.
	/// </summary>
	private void ReplaceSearchString(TextEditorPanel panel, string toReplace, SolbeTec.TextEditor2.Text.TextEditInfo editInfo = null)
	{
		if (!panel.Selection.Active)
			return;
		
		// In regex mode the search regex is run over the selected text so group references expand,
		// for example search (\w+)=(\w+) with replacement $2=$1 turns "a=b" into "b=a". Any
		// exception leaves the replacement text as typed.
		if (btnRegex.Pressed)
		{
			// Search the replace string for any matches in the replace string. We need to match all
			// matched portions then, basically replacing:
			// \(([abc])*d\(apple|pear))
			// with
			// \\1cd\\2
			// just with a regex.
			var regex = GetSearchRegex();
			try
			{
				string selectionText = panel.Selection.GetSelectionText();
				toReplace = regex.Replace(selectionText, toReplace);
			}
			catch
			{
				
			}
		}

		bool justOne = false;
		// Without a shared edit transaction a private one is opened and closed here, so a single
		// replace forms one edit.
		if (editInfo is null)
		{
			editInfo = panel.Document.Lines.BeginEdit(false, panel.Selection, panel.Cursor);
			justOne = true;
		}
		// Only the anchor start line is edited: characters from AnchorStart.Character up to
		// AnchorEnd.Character are deleted and the replacement is inserted at the same place.
		var lineNumber = panel.Selection.AnchorStart.Line;
		var column = panel.Selection.AnchorStart.Character;
		var endCharacter = panel.Selection.AnchorEnd.Character;

		panel.Document.Lines.Delete(lineNumber, column, endCharacter - column);

		panel.Document.Lines.Insert(lineNumber, column, toReplace);
		
		if (justOne)
			editInfo.End();
		
		// The inserted text is selected through SelectSearchResult, which also moves
		// lastActivePanel to this panel.
		SelectSearchResult(panel, panel.Selection.AnchorStart.Line, panel.Selection.AnchorStart.Column,
			toReplace.Length);
		
		suppressDiscovery = false;
	}

	
	/// <summary>
	/// Bundles highlight groups from several panels so they can be discarded together; Spans
	/// flattens all groups in order.
	/// </summary>
	private sealed class HighlightGroupGroup
	{
		public IReadOnlyList<HighlightComponent.Group> Groups { get; }
		public IEnumerable<HighlightComponent.SelectionSpan> Spans => Groups.SelectMany(x => x.Spans);
		
		public HighlightGroupGroup(IReadOnlyList<HighlightComponent.Group> groups)
		{
			// A null list is rejected; an empty list is allowed and discards nothing.
			Groups = groups ?? throw new ArgumentNullException(nameof(groups));
		}

		public void Discard()
		{
			foreach (var group in Groups)
				group.Discard();
		}
	}
}
