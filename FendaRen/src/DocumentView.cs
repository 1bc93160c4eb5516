/*
 * Keeps one viewer's cursor, selection, ghost selection, fold state and render data over a shared
 * Document, and turns editor commands into edits on the document's text buffer. Cursor commands
 * follow one pattern: BeginSelection, move the cursor, then UpdateSelection; callers then run
 * PostOpUpdate or RaiseEvents, which compare the cursor with the snapshot taken by StoreCursorPos
 * and notify listeners. Each edit is wrapped in BeginEdit/EndEdit, which record the cursor and
 * selection before and after in a TextEditInfo so that undo and redo can put them back through
 * RestoreCursorSelection. Multi-cursor column edits reuse the per-line *Op methods through
 * Selection.ApplyMultiEditOperation. The fold state maps text lines to visible lines, and the
 * document's change event keeps the cursor and selection inside the text after changes raised by
 * anything other than this view.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using SolbeTec.Core.Utils;
using Core.CoreOS.Graphics;
using FendaRen.Text;
using FendaRen.Config;
using static FendaRen.Config.CodeSnippets;

namespace FendaRen;

public class DocumentView
{
	internal FendaRen.CodeFolding.FoldState FoldState => m_foldState;

	/// <summary>
	/// Copied into every TextEditInfo by BeginEdit; DeleteSelection compares it with LineBreak, and
	/// RestoreMultiEditSelection compares the recorded value with DeleteFwd.
	/// </summary>
	public Commands.eCommand CurrentCommand { get; set; }

	public Selection CurrentSelection => m_selection;

	/// <summary>
	/// Null until SetGhostSelection(true) copies the live selection, and null again after
	/// SetGhostSelection(false).
	/// </summary>
	internal Selection GhostSelection => m_ghostSelection;

	public CursorPos CursorPos => m_cursorPos;

	public int ViewId { get; private set; }

	public IDocumentViewer Viewer
	{
		get
		{
			return m_viewer;
		}
		set
		{
			m_viewer = value;
		}
	}

	public IWrappedTextView WrapViewer { get; set; }

	/// <summary>
	/// False when the view is marked ReadOnly or has no document, for example after Destroy has
	/// detached it.
	/// </summary>
	public bool Editable
	{
		get
		{
			if (ReadOnly)
			{
				return false;
			}

			if (m_Document == null)
			{
				return false;
			}

			return true;
		}
	}

	/// <summary>
	/// When set, DoCut and DoCopy do nothing, so the text cannot reach the clipboard through this
	/// view.
	/// </summary>
	public bool Secret { get; set; }

	public char ObsuredChar { get; set; }

	/// <summary>
	/// These three properties forward to the document; the getters give false and the setters do
	/// nothing once the view has no document.
	/// </summary>
	public bool AllowSyntaxCheck
	{
		get
		{
			if (m_Document != null)
			{
				return m_Document.AllowSyntaxCheck;
			}

			return false;
		}
	}

	public bool DisableSyntaxError
	{
		get
		{
			if (m_Document != null)
			{
				return m_Document.DisableSyntaxError;
			}

			return false;
		}
		set
		{
			if (m_Document != null)
			{
				m_Document.DisableSyntaxError = value;
			}
		}
	}

	public bool RecolourOnParse
	{
		get
		{
			if (m_Document != null)
			{
				return m_Document.RecolourOnParse;
			}

			return false;
		}
		set
		{
			if (m_Document != null)
			{
				m_Document.RecolourOnParse = value;
			}
		}
	}

	/// <summary>
	/// -1 means no debug line; RemoveDebugLine puts it back to -1.
	/// </summary>
	public int DebugLine { get; set; } = -1;

	/// <summary>
	/// Both the constructor flag and the document's own setting must allow folding; a null document
	/// makes the nullable result false through GetValueOrDefault.
	/// </summary>
	public bool AllowCodeFolding
	{
		get
		{
			if (!m_bAllowCodeFolding)
			{
				return false;
			}

			bool? allowCodeFolding = m_Document?.AllowCodeFolding;
			return allowCodeFolding.GetValueOrDefault();
		}
	}

	/// <summary>
	/// The language definition is looked up by a file name ending in the given extension, then the
	/// whole document is recoloured; the document must be attached because it is dereferenced
	/// directly.
	/// </summary>
	public void SetCodeLanguage(string _extension)
	{
		m_Document.CodeDef = CodeEditor.Config.GetCodeLanguageDef("blah." + _extension);
		m_Document.ColourCodeAll();
	}

	/// <summary>
	/// Listeners are told only when Cancel reports true, so cancelling an empty selection raises no
	/// events.
	/// </summary>
	public void CancelSelection()
	{
		if (m_selection.Cancel())
		{
			RaiseEvents();
		}
	}

	/// <summary>
	/// Null-safe: a missing selection, a null span list or an empty span list all count as no
	/// selection.
	/// </summary>
	public bool HasSelection()
	{
		return m_selection?.SelectionSpans?.Any() == true;
	}

	/// <summary>
	/// Both visible-line bounds are written by GetRenderData and stay -1 until the first render.
	/// </summary>
	private int m_firstVisibleLineIndex = -1;

	private int m_lastVisibleLineIndex = -1;
	/// <summary>
	/// Listener lists for cursor moves, scroll requests, selection changes and fold changes;
	/// Destroy clears all four.
	/// </summary>
	public WeakEventStruct<CursorMovedCallback> OnCursorMoved = new WeakEventStruct<CursorMovedCallback>();
	public WeakEventStruct<ScrollDocCallback> OnScroll = new WeakEventStruct<ScrollDocCallback>();
	public WeakEventStruct<SelectionChangedCallback> OnSelectionChanged = new WeakEventStruct<SelectionChangedCallback>();
	public WeakEventStruct<Action> OnFoldStateChanged = new WeakEventStruct<Action>();
	private bool m_bAllowCodeFolding = true;

	/// <summary>
	/// The cursor, last-cursor snapshot and selection are created before SetDocument because its
	/// first DocumentChangedEvent call reads them. Stored fold state is applied only when both this
	/// view and the document allow folding and the document's fold data is ready.
	/// </summary>
	public DocumentView(Document _sourceDoc, IDocumentViewer _viewer, bool _allowCodeFolding = true)
	{
		m_RenderData = new RenderData();
		m_cursorPos = new CursorPos();
		m_lastCursorPos = new CursorPos();
		m_selection = new Selection(this);
		// Each view takes the next value of a static counter, so ids start at 0 and rise with
		// every view created.
		ViewId = ms_viewIndex++;
		SetDocument(_sourceDoc);
		_sourceDoc.RegisterViewer(this);
		m_foldState = new CodeFolding.FoldState(this);
		m_viewer = _viewer;
		m_bAllowCodeFolding = _allowCodeFolding;
		if (_allowCodeFolding && _sourceDoc.AllowCodeFolding && _sourceDoc.FoldData.Ready)
		{
			ApplyStoredFoldState();
		}
	}

	/// <summary>
	/// After this the view has no document: Editable and AllowCodeFolding report false, and members
	/// that dereference m_Document directly must not be called.
	/// </summary>
	public void Destroy()
	{
		m_Document.OnDocumentChanged.Remove(DocumentChangedEvent);
		m_Document = null;
		OnCursorMoved.ClearListeners();
		OnSelectionChanged.ClearListeners();
		OnFoldStateChanged.ClearListeners();
		OnScroll.ClearListeners();
	}

	public Document GetDocument()
	{
		return m_Document;
	}

	/// <summary>
	/// Looks up saved region states by the document's source file and hands them to the fold state;
	/// it does nothing when no state or region list was stored.
	/// </summary>
	internal void ApplyStoredFoldState()
	{
		YYDebug.Assert(m_Document.AllowCodeFolding);

		CodeFolding.DocumentRegionStates storedState = CodeFolding.StoredRegionState.GetFoldState(m_Document.SourceFile);
		if (storedState != null && storedState.Regions != null)
		{
			m_foldState.ApplyStoredState(storedState.Regions);
		}
	}

	/// <summary>
	/// Builds render data from _startLine, then records the range of visible lines it covers: the
	/// start converted to a visible index, and the line reached by advancing count - 1 lines
	/// through the fold state.
	/// </summary>
	public RenderData GetRenderData(int _startLine, int _lineCount)
	{
		m_RenderData.Build(this, _startLine, _lineCount);
		m_firstVisibleLineIndex = GetVisibleLineIndex(_startLine);
		m_lastVisibleLineIndex = m_foldState.AdvanceCursorLine(m_firstVisibleLineIndex, _lineCount - 1);
		return m_RenderData;
	}

	/// <summary>Render data for every visible line, from the first.</summary>
	public RenderData GetRenderData() => GetRenderData(0, GetVisibleLineCount());

	/// <summary>
	/// Unlike GetRenderData, this advances by the full count, so last lies one step further than
	/// the range GetRenderData records for the same arguments.
	/// </summary>
	public void ResolveVisibleLineRange(int top, int count, out int first, out int last)
	{
		first = GetVisibleLineIndex(top);
		last = m_foldState.AdvanceCursorLine(first, count);
	}

	/// <summary>
	/// Text lines minus lines hidden by collapsed regions; a 100-line document with one collapsed
	/// region hiding 8 lines gives 92.
	/// </summary>
	public int GetVisibleLineCount()
	{
		int hiddenLines = m_foldState.GetHiddenLineCount();
		return m_Document.GetLineCount() - hiddenLines;
	}

	public ITextStyleConfig GetStyleData()
	{
		return GetDocument().Settings.StyleConfig;
	}

	/// <summary>
	/// With no fold state every text line is visible, so the index is returned unchanged.
	/// </summary>
	public int GetVisibleLineIndex(int _textLine)
	{
		if (m_foldState == null)
		{
			return _textLine;
		}
		return m_foldState.TextLineToVisibleLine(_textLine);
	}

	public int VisibleLineToTextLine(int _visibleLine)
	{
		return m_foldState.VisibleLineToTextLine(_visibleLine);
	}

	public bool IsLineCollapsed(int _lineNum)
	{
		return m_foldState.IsCollapsedAtLine(_lineNum);
	}

	/// <summary>
	/// The x coordinate is turned into a character position on that line before testing, so clicks
	/// past the end of the text map to whatever column DisplayXToCharPos gives.
	/// </summary>
	public bool PositionInSelection(float _cursorX, int _docLine)
	{
		if (!m_selection.IsValid())
		{
			return false;
		}
		int charPos = m_Document.DisplayXToCharPos((int)_cursorX, _docLine);
		return CursorPosInSelection(charPos, _docLine);
	}

	public bool GetSelectionStart(out int _line, out int _char)
	{
		if (m_selection == null || !m_selection.Active)
		{
			_line = -1;
			_char = -1;
			return false;
		}
		
		_line = Math.Min(m_selection.AnchorStart.Line, m_selection.AnchorEnd.Line);
		if (m_selection.AnchorStart.Line == m_selection.AnchorEnd.Line)
		{
			_char = Math.Min(m_selection.AnchorStart.Column, m_selection.AnchorEnd.Column);
		}
		else if (_line == m_selection.AnchorStart.Line)
		{
			_char = m_selection.AnchorStart.Column;
		}
		else
		{
			_char = m_selection.AnchorEnd.Column;
		}
		
		return true;
	}

	/// <summary>
	/// Mirror of GetSelectionStart: the later line and its own anchor's column, or the larger
	/// column when both anchors share a line.
	/// </summary>
	public bool GetSelectionEnd(out int _line, out int _char)
	{
		if (m_selection == null || !m_selection.Active)
		{
			_line = -1;
			_char = -1;
			return false;
		}
		
		_line = Math.Max(m_selection.AnchorStart.Line, m_selection.AnchorEnd.Line);
		if (m_selection.AnchorStart.Line == m_selection.AnchorEnd.Line)
		{
			_char = Math.Max(m_selection.AnchorStart.Column, m_selection.AnchorEnd.Column);
		}
		else if (_line == m_selection.AnchorStart.Line)
		{
			_char = m_selection.AnchorStart.Column;
		}
		else
		{
			_char = m_selection.AnchorEnd.Column;
		}
		
		return true;
	}

	/// <summary>
	/// Same ordering as GetSelectionStart, but only a missing ghost selection is rejected (its
	/// Active flag is not checked) and the failure values are 0,0, not -1.
	/// </summary>
	public bool GetGhostSelectionStart(out int _line, out int _char)
	{
		if (m_ghostSelection == null)
		{
			_line = 0;
			_char = 0;
			return false;
		}
		
		_line = Math.Min(m_ghostSelection.AnchorStart.Line, m_ghostSelection.AnchorEnd.Line);
		if (m_ghostSelection.AnchorStart.Line == m_ghostSelection.AnchorEnd.Line)
		{
			_char = Math.Min(m_ghostSelection.AnchorStart.Column, m_ghostSelection.AnchorEnd.Column);
		}
		else if (_line == m_ghostSelection.AnchorStart.Line)
		{
			_char = m_ghostSelection.AnchorStart.Column;
		}
		else
		{
			_char = m_ghostSelection.AnchorEnd.Column;
		}
		
		return true;
	}

	/// <summary>
	/// Later end of the ghost selection, with the same rules as GetGhostSelectionStart.
	/// </summary>
	public bool GetGhostSelectionEnd(out int _line, out int _char)
	{
		if (m_ghostSelection == null)
		{
			_line = 0;
			_char = 0;
			return false;
		}
		
		_line = Math.Max(m_ghostSelection.AnchorStart.Line, m_ghostSelection.AnchorEnd.Line);
		if (m_ghostSelection.AnchorStart.Line == m_ghostSelection.AnchorEnd.Line)
		{
			_char = Math.Max(m_ghostSelection.AnchorStart.Column, m_ghostSelection.AnchorEnd.Column);
		}
		else if (_line == m_ghostSelection.AnchorStart.Line)
		{
			_char = m_ghostSelection.AnchorStart.Column;
		}
		else
		{
			_char = m_ghostSelection.AnchorEnd.Column;
		}
		
		return true;
	}

	public int DisplayXToCharPos(int _displayX, int _line)
	{
		return m_Document.DisplayXToCharPos(_displayX, _line);
	}

	/// <summary>
	/// Compares with the last text line, not the last visible one, so a cursor on the start line of
	/// a collapsed final region does not count as at the end.
	/// </summary>
	public bool CursorAtEnd()
	{
		int lastLine = m_Document.GetLineCount() - 1;
		int lastLineLength = m_Document.GetLineLength(lastLine, false);
		return m_cursorPos.Line == lastLine && m_cursorPos.Column == lastLineLength;
	}

	/// <summary>
	/// Uses the last visible line, so when a collapsed region closes the document the cursor lands
	/// on that region's start line. The old position is stored first so RaiseEvents sees the move.
	/// </summary>
	public void SetCursorToEnd()
	{
		StoreCursorPos();
		m_cursorPos.Line = GetLastVisibleLine();
		m_cursorPos.Column = m_Document.GetLineLength(m_cursorPos.Line, false);
		m_cursorPos.SetDisplayX(this);
		RaiseEvents();
	}

	/// <summary>
	/// The cursor goes to the end of the match first. SetCursorToPosition already raises the cursor
	/// event, and storing the position afterwards means the later PostOpUpdate sees no further
	/// cursor change and only reports the new selection.
	/// </summary>
	public void SelectSearchResult(int lineNumber, int column, int length)
	{
		SetCursorToPosition(column + length, lineNumber);
		StoreCursorPos();
		SelectChars(lineNumber, column, column + length);
		PostOpUpdate(true);
	}

	public void Invalidate()
	{
		m_Document.Invalidate();
	}

	public void SetCursorToPosition(int _charPos, int _line)
	{
		if (m_Document != null)
		{
			_line = MathHelper.Clamp(_line, 0, m_Document.GetLineCount() - 1);
			int lineLength = m_Document.GetLineLength(_line, false);
			_charPos = MathHelper.Clamp(_charPos, 0, lineLength);
			m_lastCursorPos.Line = -1;
			m_cursorPos.Line = _line;
			m_cursorPos.Column = _charPos;
			m_cursorPos.SetDisplayX(this);
			m_cursorMoveType = CursorMovedArgs.eMoveType.ViewTop;
			m_foldState.UnfoldContainingRegions(_line);
			RaiseEvents();
		}
	}

	public void RemoveDebugLine()
	{
		DebugLine = -1;
	}

	#region INTERNAL_OPERATIONS
	/// <summary>
	/// Moves the change subscription from the old document to the new one, then runs the handler
	/// once with a null sender so the cursor and selection are clamped to the new text.
	/// </summary>
	internal void SetDocument(Document _document)
	{
		if (m_Document != null)
		{
			m_Document.OnDocumentChanged.Remove(DocumentChangedEvent);
		}
		m_Document = _document;
		m_Document.OnDocumentChanged.DoEveryTime(DocumentChangedEvent);
		DocumentChangedEvent(null);
	}

	/// <summary>
	/// The snapshot RaiseEvents compares against; callers store it before moving the cursor, or a
	/// move goes unreported.
	/// </summary>
	internal void StoreCursorPos()
	{
		m_lastCursorPos.Assign(m_cursorPos);
	}

	/// <summary>
	/// The cursor event fires only when line or column differs from the snapshot. The move type is
	/// reset to Default afterwards, so a special type set by a command applies to one notification
	/// only.
	/// </summary>
	internal void RaiseEvents()
	{
		if (m_cursorPos.Line != m_lastCursorPos.Line ||
			m_cursorPos.Column != m_lastCursorPos.Column)
		{
			OnCursorMoved.Throw(this, new CursorMovedArgs(m_cursorPos.Line, m_cursorPos.Column, m_cursorPos.DisplayX, m_cursorMoveType));
		}
		
		m_cursorMoveType = CursorMovedArgs.eMoveType.Default;
		
		// The Updated flag is cleared before listeners run, so a listener that updates the
		// selection again sets it afresh for the next call.
		if (m_selection.Updated)
		{
			m_selection.Updated = false;
			OnSelectionChanged.Throw(this);
		}
	}

	/// <summary>
	/// Should be run whenever the cursor is changed.
	/// </summary>
	internal void PostOpUpdate(bool _raiseEvents = true)
	{
		// A stored display X of -1 means no column is remembered yet; taking the current one lets
		// SetCursorLine keep later vertical moves at the same screen column.
		m_cursorPos.SetDisplayX(this);
		if (m_cursorPos.StoredDisplayX == -1)
		{
			m_cursorPos.StoredDisplayX = m_cursorPos.DisplayX;
		}
		m_selection.Refresh();
		if (_raiseEvents)
		{
			RaiseEvents();
		}
	}

	/// <summary>
	/// This happens whenever the doc is changed.
	/// This includes whenever lines are added or removed, or document code colouring completes.
	///  
	/// View also receives its own event after every edit op.
	/// </summary>
	private void DocumentChangedEvent(DocumentView _view)
	{
		if (this != _view)
		{
			if (m_cursorPos.Line >= m_Document.GetLineCount())
			{
				m_cursorPos.Line = Math.Max(m_Document.GetLineCount() - 1, 0);
				m_cursorPos.Column = m_Document.GetLineLength(m_cursorPos.Line, false);
			}

			m_cursorPos.SetDisplayX(this);
			
			// A selection that ends past the last line, or past the end of the last line, is
			// cancelled rather than trimmed.
			if (m_selection.IsValid())
			{
				SelectionArea area = m_selection.GetSelectionArea();
				int lineCount = m_Document.GetLineCount();
				if (area.End.Line > lineCount - 1 || (area.End.Line == lineCount - 1 && area.End.Column > GetLineLength(lineCount - 1)))
				{
					m_selection.Cancel();
				}
			}
		}
	}

	/// <summary>
	/// Reads the current snapshot without a range check, unlike GetLine.
	/// </summary>
	private int GetLineLength(int _line)
	{
		ITextSnapshotLine asciiLine = m_Document.TextBuffer.CurrentSnapshot.GetLine(_line);
		return asciiLine.Length;
	}

	/// <summary>
	/// A read-only line makes InsertTextOp, DeleteBackOp and InsertTabOp return the column
	/// unchanged without editing.
	/// </summary>
	private bool IsReadOnlyLine(int _line)
	{
		ITextSnapshotLine asciiLine = m_Document.TextBuffer.CurrentSnapshot.GetLine(_line);
		return asciiLine.ReadOnly;
	}

	/// <summary>
	/// Gives null for lines outside the snapshot; callers that call GetText on the result directly
	/// depend on the cursor line being in range.
	/// </summary>
	private ITextSnapshotLine GetLine(int _line)
	{
		ITextSnapshot snapshot = m_Document.TextBuffer.CurrentSnapshot;
		if (_line >= 0 && _line < snapshot.LineCount)
		{
			return snapshot.GetLine(_line);
		}
		return null;
	}

	internal bool CursorPosInSelection(int _charPos, int _line)
	{
		return m_selection.CursorPosInSelection(_charPos, _line);
	}

	/// <summary>
	/// A type of None cancels any selection. Otherwise a selection is started at the cursor only if
	/// none is active, so repeated shift-moves extend one selection from its first anchor. Column
	/// selection falls back to Line when the document's options forbid it.
	/// </summary>
	internal void BeginSelection(eSelectionType _type)
	{
		if (_type != eSelectionType.None)
		{
			if (!m_selection.Active)
			{
				if (_type == eSelectionType.Column && !m_Document.Options.AllowColumnSelection)
				{
					_type = eSelectionType.Line;
				}
				m_selection.Begin(m_cursorPos, _type);
			}
		}
		else
		{
			m_selection.Cancel();
		}
	}

	/// <summary>
	/// A Line selection becomes a Column selection, restarted from the same anchor, when column
	/// mode is requested and allowed; the selection is then extended to the cursor.
	/// </summary>
	internal void UpdateSelection(eSelectionType _type)
	{
		if (_type != eSelectionType.None && m_selection.Active)
		{
			if (_type == eSelectionType.Column && m_selection.Type == eSelectionType.Line && m_Document.Options.AllowColumnSelection)
			{
				m_selection.Begin(m_selection.AnchorStart, eSelectionType.Column);
			}
			m_selection.Update(m_cursorPos);
		}
	}

	/// <summary>
	/// A wrap viewer moves the cursor by visual rows itself. Otherwise the fold state gives the
	/// target line so that hidden lines are skipped. With the column kept, SetCursorLine rebuilds
	/// it from the stored display X; otherwise the caller must set the column.
	/// </summary>
	private void AdvanceCursorLine(int _lineDelta, bool _bMaintainColumnPosition = false)
	{
		if (WrapViewer != null)
		{
			WrapViewer.AdvanceCursorLine(m_cursorPos, _lineDelta, _bMaintainColumnPosition);
			return;
		}
		int visibleLine = m_foldState.AdvanceCursorLine(m_cursorPos.Line, _lineDelta);
		if (_bMaintainColumnPosition)
		{
			SetCursorLine(visibleLine);
		}
		else
		{
			m_cursorPos.Line = visibleLine;
		}
	}

	/// <summary>
	/// Sets cursor to new line.
	/// Cursor column will be kept at same display position if possible
	/// </summary>
	/// <param name="_newLine"></param>
	private void SetCursorLine(int _newLine)
	{
		// The column comes from StoredDisplayX, which is left unchanged. If it converts to column
		// 30 on a 12-char line the cursor stops at 12, unless column selection allows virtual
		// space, and moving on to a longer line brings it back to 30.
		m_cursorPos.Line = _newLine;

		int newCharPos = m_Document.DisplayXToCharPos(m_cursorPos.StoredDisplayX, m_cursorPos.Line);
		if (m_selection.IsColumnSelect())
		{
			m_cursorPos.Column = newCharPos;
			return;
		}

		int lineLength = GetLineLength(m_cursorPos.Line);
		if (newCharPos > lineLength)
		{
			m_cursorPos.Column = lineLength;
		}
		else
		{
			m_cursorPos.Column = newCharPos;
		}
	}

	/// <summary>
	/// In virtual space past the end of the line, column selection steps one column left while
	/// normal mode snaps to the line end. Inside text the column moves to
	/// TextUtil.GetPreviousTextElement's result. At column 0 it wraps to the end of the previous
	/// line, but not during column selection.
	/// </summary>
	internal void MoveCursorLeft(eSelectionType _selectionType)
	{
		BeginSelection(_selectionType);
		if (m_cursorPos.Column > 0)
		{
			string asciiLine = m_Document.GetTextForLine(m_cursorPos.Line);
			if (m_cursorPos.Column > asciiLine.Length)
			{
				if (m_selection.IsColumnSelect())
				{
					m_cursorPos.SetColumn(m_cursorPos.Column - 1);
				}
				else
				{
					m_cursorPos.SetColumn(asciiLine.Length);
				}
			}
			else
			{
				int prevCp = TextUtil.GetPreviousTextElement(asciiLine, m_cursorPos.Column);
				m_cursorPos.SetColumn(prevCp);
			}
		}
		else if (m_cursorPos.Line > 0)
		{
			if (!m_selection.IsColumnSelect())
			{
				AdvanceCursorLine(-1);
				m_cursorPos.SetColumn(GetLineLength(m_cursorPos.Line));
			}
		}
		UpdateSelection(_selectionType);
	}

	/// <summary>
	/// Inside text it advances by the whole element StringInfo.GetNextTextElement returns, so an
	/// emoji stored as a surrogate pair moves the column by 2. At the line end, column selection
	/// steps into virtual space; otherwise it wraps to column 0 of the next line, except on the
	/// last line.
	/// </summary>
	internal void MoveCursorRight(eSelectionType _selectionType)
	{
		BeginSelection(_selectionType);
		string asciiLine = m_Document.GetTextForLine(m_cursorPos.Line);
		int lineLength = asciiLine.Length;

		if (m_cursorPos.Column < lineLength)
		{
			string thisCodepoint = StringInfo.GetNextTextElement(asciiLine, m_cursorPos.Column);
			m_cursorPos.SetColumn(m_cursorPos.Column + thisCodepoint.Length);
		}
		else
		{
			if (m_selection.IsColumnSelect())
			{
				m_cursorPos.SetColumn(m_cursorPos.Column + 1);
			}
			else
			{
				int lineCount = GetDocument().TextBuffer.CurrentSnapshot.LineCount;
				if (m_cursorPos.Line < lineCount - 1)
				{
					AdvanceCursorLine(1);
					m_cursorPos.SetColumn(0);
				}
			}
		}
		UpdateSelection(_selectionType);
	}

	/// <summary>
	/// With a wrap viewer Home goes to the start of the visual row holding the cursor, or column 0
	/// if no row is found. Otherwise it toggles: on "    foo" with the cursor at 7 it goes to 4,
	/// and pressing it again at 4 goes to 0.
	/// </summary>
	internal void Home(eSelectionType _selectionType)
	{
		BeginSelection(_selectionType);
		int newCursorPos = 0;

		if (WrapViewer != null)
		{
			RenderData.TextLine vLine = WrapViewer.GetVisualLineAtCursorPos(m_cursorPos);
			if (vLine != null)
			{
				newCursorPos = vLine.CharStart;
			}
		}
		else
		{
			newCursorPos = TextUtil.FirstNonWhiteSpaceIndex(GetLine(m_cursorPos.Line).GetText());
			if (m_cursorPos.Column == newCursorPos)
			{
				newCursorPos = 0;
			}
		}
		m_cursorPos.SetColumn(newCursorPos);
		UpdateSelection(_selectionType);
	}

	/// <summary>
	/// The text line's length, or with a wrap viewer the end of the visual row, in which case the
	/// move is flagged as LineEnd for the cursor-moved listeners.
	/// </summary>
	internal void End(eSelectionType _selectionType)
	{
		BeginSelection(_selectionType);
		int newCursorPos = GetLine(m_cursorPos.Line).Length;

		if (WrapViewer != null)
		{
			RenderData.TextLine vLine = WrapViewer.GetVisualLineAtCursorPos(m_cursorPos);
			if (vLine != null)
			{
				newCursorPos = vLine.CharEnd;
				m_cursorMoveType = CursorMovedArgs.eMoveType.LineEnd;
			}
		}
		m_cursorPos.SetColumn(newCursorPos);

		UpdateSelection(_selectionType);
	}

	internal void MoveCursorUp(eSelectionType _selectionType, CursorMovedArgs.eMoveType _cursorMoveType = CursorMovedArgs.eMoveType.Default)
	{
		if (m_cursorPos.Line > 0 || (WrapViewer != null))
		{
			BeginSelection(_selectionType);
			AdvanceCursorLine(-1, true);
			UpdateSelection(_selectionType);
			m_cursorMoveType = _cursorMoveType;
		}
	}

	/// <summary>
	/// Mirror of MoveCursorUp: blocked on the last line unless a wrap viewer is present.
	/// </summary>
	internal void MoveCursorDown(eSelectionType _selectionType,
		CursorMovedArgs.eMoveType _cursorMoveType = CursorMovedArgs.eMoveType.Default)
	{
		int lineCount = GetDocument().TextBuffer.CurrentSnapshot.LineCount;
		if (m_cursorPos.Line < lineCount - 1 || (WrapViewer != null))
		{
			BeginSelection(_selectionType);
			AdvanceCursorLine(1, true);
			UpdateSelection(_selectionType);
			m_cursorMoveType = _cursorMoveType;
		}
	}

	internal void MoveCursorLineEnd(eSelectionType _selectionType)
	{
		BeginSelection(_selectionType);
		int lineLength = GetLineLength(m_cursorPos.Line);
		m_cursorPos.SetColumn(lineLength);
		UpdateSelection(_selectionType);
	}

	internal void MoveCursorLineStart(eSelectionType _selectionType)
	{
		BeginSelection(_selectionType);
		m_cursorPos.SetColumn(0);
		UpdateSelection(_selectionType);
	}

	/// <summary>
	/// The column is set to 0 before BeginSelection so a new selection anchors at the line start;
	/// if a selection was already active it is simply extended to the line end.
	/// </summary>
	internal void SelectLine()
	{
		m_cursorPos.SetColumn(0);
		BeginSelection(eSelectionType.Line);
		int lineLength = GetLineLength(m_cursorPos.Line);
		m_cursorPos.SetColumn(lineLength);
		UpdateSelection(eSelectionType.Line);
	}

	/// <summary>
	/// Selects from (0,0) to the end of the last visible line and moves the cursor there without
	/// raising events. The guard only matters when the document reports no lines.
	/// </summary>
	internal void _SelectAll()
	{
		int lastLine = GetLastVisibleLine();
		if (lastLine >= 0)
		{
			int lastLineLength = GetLineLength(lastLine);
			m_selection.Set(new TextPos(0, 0), new TextPos(lastLine, lastLineLength), eSelectionType.Line);
			m_cursorPos.Line = lastLine;
			m_cursorPos.SetColumn(lastLineLength);
		}
	}

	/// <summary>
	/// Page size is the viewer's count of visible lines, or 10 when no viewer is set.
	/// </summary>
	private int GetPageLineCount()
	{
		if (m_viewer != null)
		{
			return m_viewer.GetVisibleLineCount();
		}
		return 10;
	}

	/// <summary>
	/// Only forwards the direction to the scroll listeners; the cursor is not moved.
	/// </summary>
	internal void Scroll(float _direction)
	{
		if (OnScroll.HasListeners)
		{
			OnScroll.Throw(_direction);
		}
	}

	/// <summary>
	/// Moves a page up while keeping the screen column, flagged MaintainViewOffset so listeners can
	/// keep the cursor at the same place in the view.
	/// </summary>
	internal void MoveCursorPageUp(eSelectionType _selType)
	{
		BeginSelection(_selType);
		AdvanceCursorLine(-GetPageLineCount(), true);
		UpdateSelection(_selType);
		m_cursorMoveType = CursorMovedArgs.eMoveType.MaintainViewOffset;
	}

	internal void MoveCursorPageDown(eSelectionType _selType)
	{
		BeginSelection(_selType);
		AdvanceCursorLine(GetPageLineCount(), true);
		UpdateSelection(_selType);
		m_cursorMoveType = CursorMovedArgs.eMoveType.MaintainViewOffset;
	}

	internal void MoveCursorDocStart(eSelectionType _selType)
	{
		BeginSelection(_selType);
		m_cursorPos.Line = 0;
		m_cursorPos.SetColumn(0);
		UpdateSelection(_selType);
	}

	/// <summary>
	/// Uses the last visible line so the cursor never lands inside a collapsed final region.
	/// </summary>
	internal void MoveCursorDocEnd(eSelectionType _selType)
	{
		int lastVisibleLine = GetLastVisibleLine();
		if (lastVisibleLine >= 0)
		{
			BeginSelection(_selType);
			m_cursorPos.Line = lastVisibleLine;
			int lineLength = m_Document.GetLineLength(lastVisibleLine, false);
			m_cursorPos.SetColumn(lineLength);
			UpdateSelection(_selType);
		}
	}

	/// <summary>
	/// Word moves stay on the current line; TextUtil's token index decides the stop point.
	/// </summary>
	internal void MoveWordRight(eSelectionType _selectionType)
	{
		BeginSelection(_selectionType);
		int nextTokenIndex = TextUtil.NextTokenIndex(GetLine(m_cursorPos.Line).GetText(), m_cursorPos.Column);
		m_cursorPos.SetColumn(nextTokenIndex);
		UpdateSelection(_selectionType);
	}

	internal void MoveWordLeft(eSelectionType _selectionType)
	{
		BeginSelection(_selectionType);
		int prevTokenIndex = TextUtil.PreviousTokenIndex(GetLine(m_cursorPos.Line).GetText(), m_cursorPos.Column);
		m_cursorPos.SetColumn(prevTokenIndex);
		UpdateSelection(_selectionType);
	}

	/// <summary>
	/// With a selection only the selection is removed. At column 0 below the first line the line is
	/// first joined to the previous one through DeleteBack; the code then goes on in the same call
	/// to delete back to the previous token from the joined position.
	/// </summary>
	internal void DeleteWordStart()
	{
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid())
		{
			DeleteSelection(false);
		}
		else
		{
			if (m_cursorPos.Column == 0 && m_cursorPos.Line > 0)
			{
				DeleteBack();
				PostOpUpdate();
			}
			int prevTokenIndex = TextUtil.PreviousTokenIndex(GetLine(m_cursorPos.Line).GetText(), m_cursorPos.Column);
			int charCount = m_cursorPos.Column - prevTokenIndex;
			if (charCount > 0)
			{
				m_Document.Delete(m_cursorPos.Line, prevTokenIndex, charCount);
				m_cursorPos.SetColumn(prevTokenIndex);
			}
		}
		EndEdit(editInfo);
	}

	/// <summary>
	/// Deletes from the cursor up to the next token on the same line; the cursor does not move and
	/// no line join happens.
	/// </summary>
	internal void DeleteWordEnd()
	{
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid())
		{
			DeleteSelection(false);
		}
		else
		{
			int charCount = TextUtil.NextTokenIndex(GetLine(m_cursorPos.Line).GetText(), m_cursorPos.Column) - m_cursorPos.Column;
			if (charCount > 0)
			{
				m_Document.Delete(m_cursorPos.Line, m_cursorPos.Column, charCount);
			}
		}
		EndEdit(editInfo);
	}

	/// <summary>
	/// Removes everything left of the cursor; SetCursorToPosition then puts the cursor at column 0
	/// and raises events.
	/// </summary>
	internal void DeleteLineBeforeCursor()
	{
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid())
		{
			DeleteSelection(false);
		}
		else
		{
			string lineText = GetLine(m_cursorPos.Line).GetText();
			int charCount = m_cursorPos.Column;
			if (charCount > 0)
			{
				m_Document.Delete(m_cursorPos.Line, 0, charCount);
				SetCursorToPosition(0, m_cursorPos.Line);
			}
		}
		EndEdit(editInfo);
	}

	/// <summary>
	/// Removes from the cursor to the line end; nothing happens when the cursor is at or past the
	/// end.
	/// </summary>
	internal void DeleteLineAfterCursor()
	{
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid())
		{
			DeleteSelection(false);
		}
		else
		{
			string lineText = GetLine(m_cursorPos.Line).GetText();
			int charCount = m_cursorPos.Column;
			int lineLength = lineText.Length;
			if (charCount < lineLength)
			{
				m_Document.Delete(m_cursorPos.Line, charCount, lineLength - charCount);
			}
		}
		EndEdit(editInfo);
	}

	/// <summary>
	/// Three paths: a selection within one line is copied straight after itself, a multi-line
	/// selection is copied as whole lines below its last line, and with no selection the cursor
	/// line is copied below itself.
	/// </summary>
	internal void Duplicate()
	{
		TextEditInfo editInfo = BeginEdit(false);
		List<string> curData = null;
		int lastLineDup;
		if (m_selection.IsValid())
		{
			SelectionArea selArea = m_selection.GetSelectionArea();
			curData = m_selection.GetSelectionText();
			lastLineDup = selArea.End.Line;
			// For column selections only the last row's text is kept, so the single-line path
			// duplicates that row's slice.
			if (m_selection.Type == eSelectionType.MultiEditColumn ||
				m_selection.Type == eSelectionType.Column)
			{
				curData = new List<string> { curData[curData.Count - 1] };
			}
			// Selecting "abc" at (4,2)-(4,5) inserts "abc" at (4,5); the cursor goes to (4,8) and
			// the selection covers the copy, (4,5)-(4,8).
			if (curData.Count == 1)
			{
				m_Document.TextBuffer.Insert(selArea.End, curData[0]);
				m_Document.ColourCodeLines(selArea.End.Line, 1);
				SetCursorToPosition(selArea.End.Column + curData[0].Length, selArea.End.Line);
				m_selection.Set(selArea.End, m_cursorPos.GetPos(),
					m_selection.Type == eSelectionType.Column ? eSelectionType.Column : eSelectionType.Line);
				EndEdit(editInfo);
				return;
			}
			if (curData.Count > 1)
			{
				// The first entry is replaced by the whole first line so the inserted block starts
				// with a complete line even when the selection began mid-line.
				curData[0] = m_Document.GetTextForLine(selArea.Start.Line);
			}
		}
		else
		{
			lastLineDup = m_cursorPos.Line;
		}
		if (curData == null)
		{
			curData = new List<string> { m_Document.GetTextForLine(m_cursorPos.Line) };
		}
		if (curData.Count > 0)
		{
			m_Document.TextBuffer.InsertLines(lastLineDup + 1, curData);
			m_Document.ColourCodeLines(lastLineDup + 1, curData.Count);
			// The cursor goes to the end of the last inserted line, lastLineDup + count.
			SetCursorToPosition(curData[curData.Count - 1].Length, lastLineDup + curData.Count);
		}
		if (m_selection.IsValid())
		{
			SelectionArea selArea = m_selection.GetSelectionArea();
			if (curData.Count > 1)
			{
				selArea.End = new TextPos(selArea.End.Line + 1, 0);
			}
			m_selection.Set(selArea.End, m_cursorPos.GetPos(),
				m_selection.Type == eSelectionType.Column ? eSelectionType.Column : eSelectionType.Line);
		}
		EndEdit(editInfo);
	}

	/// <summary>
	/// Backspace for one line, used directly and per line in multi-cursor edits; returns the new
	/// column. Past the line end nothing is deleted: a single edit jumps back to the previous tab
	/// stop, or to the line end once that stop is inside the text, while a multi-edit steps one
	/// column.
	/// </summary>
	private int DeleteBackOp(int _line, int _column, string _text, bool _bMultiEdit)
	{
		if (IsReadOnlyLine(_line))
		{
			return _column;
		}

		int charCount = 1;
		int newCursorPos = _column;
		if (_column > 0)
		{
			int lineLength = GetLineLength(_line);
			if (_column > lineLength)
			{
				if (!_bMultiEdit)
				{
					int displayX = m_Document.CharPosToDisplayX(_column, _line);
					int prevTabStop = m_Document.GetPreviousTabStop(_line, displayX);
					int displayWidth = m_Document.GetDisplayWidth(_line);
					int newCharPos =
						(prevTabStop > displayWidth) ? m_Document.DisplayXToCharPos(prevTabStop, _line) : m_Document.GetLineLength(_line, false);
					newCursorPos = newCharPos;
				}
				else
				{
					newCursorPos = _column - 1;
				}
			}
			else
			{
				int charPos = _column - 1;
				// One char is removed, or two when the char before the cursor is a surrogate: on
				// "a😀" with the cursor at 3, index 2 is a surrogate, so 2 chars go and the cursor
				// lands at 1. The charPos > 0 test means column 1 always removes one char.
				if (charPos > 0 && CharUnicodeInfo.GetUnicodeCategory(m_Document.GetTextForLine(_line)[charPos]) == UnicodeCategory.Surrogate)
				{
					charCount++;
				}
				m_Document.Delete(_line, _column - charCount, charCount);
				newCursorPos = _column - charCount;
			}
		}
		else if (_line > 0 && !_bMultiEdit)
		{
			// Joining with the previous line moves the shared cursor up and unfolds any region
			// there first; the cursor then sits at the previous line's old length, where the
			// joined text begins.
			m_cursorPos.Line--;
			m_foldState.UnfoldRegionAtLine(m_cursorPos.Line);
			int newLineLength = GetLineLength(m_cursorPos.Line);
			m_Document.DeleteLineBreak(m_cursorPos.Line);
			newCursorPos = newLineLength;
		}
		return newCursorPos;
	}

	/// <summary>
	/// A valid selection is deleted in one step; if DeleteSelection reports false, the normal
	/// backspace runs instead.
	/// </summary>
	internal void DeleteBack()
	{
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid() && DeleteSelection(false))
		{
			EndEdit(editInfo);
			return;
		}

		int newColumn;
		if (m_selection.IsMultiColumnEdit())
		{
			newColumn = m_selection.ApplyMultiEditOperation(DeleteBackOp, null);
		}
		else
		{
			newColumn = DeleteBackOp(m_cursorPos.Line, m_cursorPos.Column, null, false);
		}
		m_cursorPos.SetColumn(newColumn);
		EndEdit(editInfo);
	}

	/// <summary>
	/// Inside text it removes the whole next text element, so a surrogate pair goes at once. At or
	/// past the end of a line that is not the last, a single edit joins the next line; multi-edits
	/// never join lines.
	/// </summary>
	private int DeleteForwardOp(int _line, int _column, string _text, bool _bMultiEdit)
	{
		int charCount = 1;
		int lineLength = GetLineLength(_line);
		int newColumn = _column;
		if (_column < lineLength)
		{
			charCount = StringInfo.GetNextTextElement(m_Document.GetTextForLine(_line), _column).Length;
			m_Document.Delete(_line, _column, charCount);
		}
		else if (_line < m_Document.GetLineCount() - 1 && !_bMultiEdit)
		{
			int origLineLength = GetLineLength(_line);
			// In virtual space the line is first padded with whitespace up to the cursor's display
			// X, so the joined text starts where the cursor appeared and the column becomes the
			// padded length.
			if (_column - origLineLength > 0)
			{
				int displayX = m_Document.CharPosToDisplayX(_column, _line);
				m_Document.WhitespacePadLine(_line, displayX);
				newColumn = GetLineLength(_line);
			}
			m_foldState.UnfoldRegionAtLine(_line);
			m_Document.DeleteLineBreak(_line);
		}
		return newColumn;
	}

	internal void DeleteForward()
	{
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid() && DeleteSelection(false))
		{
			EndEdit(editInfo);
			return;
		}

		int newColumn;
		if (m_selection.IsMultiColumnEdit())
		{
			newColumn = m_selection.ApplyMultiEditOperation(DeleteForwardOp, null);
		}
		else
		{
			newColumn = DeleteForwardOp(m_cursorPos.Line, m_cursorPos.Column, null, false);
		}
		m_cursorPos.SetColumn(newColumn);
		EndEdit(editInfo);
	}

	/// <summary>
	/// Records the before-state undo restores: selection type and anchor, cursor start and the
	/// command running; the appendable flag is passed to the buffer along with the info.
	/// </summary>
	public TextEditInfo BeginEdit(bool _bAppendable)
	{
		TextEditInfo editInfo = new TextEditInfo();
		editInfo.Appendable = _bAppendable;
		if (m_selection.IsValid())
		{
			editInfo.SelectionType = m_selection.Type;
			editInfo.SelectionAnchor = new TextPos(m_selection.AnchorStart.Line, m_selection.AnchorStart.Column);
		}
		else
		{
			editInfo.SelectionType = eSelectionType.None;
		}
		editInfo.CursorStart = new TextPos(m_cursorPos.Line, m_cursorPos.Column);
		editInfo.CommandType = CurrentCommand;
		m_Document.TextBuffer.BeginEdit(editInfo);
		return editInfo;
	}

	/// <summary>
	/// Fills in the after-state redo restores: the cursor end and the selection type left by the
	/// operation.
	/// </summary>
	public void EndEdit(TextEditInfo _editInfo)
	{
		_editInfo.CursorEnd = m_cursorPos.GetPos();
		if (m_selection.IsValid())
		{
			_editInfo.PostOpSelectionType = m_selection.Type;
		}
		else
		{
			_editInfo.PostOpSelectionType = eSelectionType.None;
		}
	}

	/// <summary>
	/// Inserts text at one line and column and returns the column after the inserted text. Past the
	/// line end the line is first padded with whitespace to the cursor's display X, so inserting
	/// "x" at column 5 of "ab" pads first and returns the padded length plus 1. In overwrite mode
	/// the element under the cursor is deleted before inserting.
	/// </summary>
	private int InsertTextOp(int _line, int _column, string _text, bool _bMultiColumnEdit)
	{
		if (IsReadOnlyLine(_line))
		{
			return _column;
		}

		int newCursorPos = _column;
		int origLineLength = GetLineLength(_line);
		if (newCursorPos > origLineLength)
		{
			//	pad out line to the cursor position
			int displayX = m_Document.CharPosToDisplayX(_column, _line);
			m_Document.WhitespacePadLine(_line, displayX);
			newCursorPos = GetLineLength(_line);
		}
		else if (m_Document.OverwriteMode && newCursorPos < origLineLength)
		{
			//	overwrite first character at this position
			string thisCodepoint = StringInfo.GetNextTextElement(m_Document.GetTextForLine(_line), _column);
			m_Document.Delete(_line, newCursorPos, thisCodepoint.Length);
		}
		m_Document.Insert(_line, newCursorPos, _text);
		return newCursorPos + _text.Length;
	}

	/// <summary>
	/// IME composition state: imeBlockInput is true while composition text sits in the document,
	/// prevImeText is that text and prevImeStart the column where it starts.
	/// </summary>
	private bool imeBlockInput = false;
	private string prevImeText;
	private int prevImeStart = 0;

	/// <summary>
	/// While a composition is in progress and the candidate window is still open, ordinary text is
	/// dropped; once the window has closed the composition state is reset and the text goes in
	/// normally. Edits are appendable except in column selection.
	/// </summary>
	internal void InsertText(string _text)
	{
		if (imeBlockInput)
		{
			if (Windowing.IsIMECandidateWindowOpen())
			{
				return;
			}
			else
			{
				imeBlockInput = false;
				prevImeText = "";
			}
		}
		TextEditInfo editInfo = BeginEdit(!m_selection.IsColumnSelect());
		if (m_selection.IsValid())
		{
			DeleteSelection(false);
		}
		int origColumn = m_cursorPos.Column;

		int newColumn = 0;
		if (m_selection.IsMultiColumnEdit())
		{
			newColumn = m_selection.ApplyMultiEditOperation(InsertTextOp, _text);
		}
		else
		{
			newColumn = InsertTextOp(m_cursorPos.Line, m_cursorPos.Column, _text, false);
		}
		m_cursorPos.SetColumn(newColumn);
		EndEdit(editInfo);

		if (m_Document.Options.BraceIndent && _text == "}" && m_cursorPos.Line > 0 && !m_selection.IsMultiColumnEdit())
		{
			ApplyClosingBraceIndent(origColumn);
		}
	}

	/// <summary>
	/// Each composition update replaces the previous one in the document; a call with empty text
	/// and zero start and length clears it. The buffer is paused for the whole update and resumed
	/// in the finally block even if an edit throws.
	/// </summary>
	internal void InsertImeText(string text, int start, int length)
	{
		void LocalSetCursorPosition(int line, int column)
		{
			// Changed lines are recoloured before the display X is computed so the cursor's screen
			// position reflects the text just inserted.
			m_Document.RecolourChangedLines();
			StoreCursorPos();
			m_cursorPos.Line = line;
			m_cursorPos.Column = column;
			m_cursorPos.SetDisplayX(this);
			RaiseEvents();
		}

		bool clearOp = text == "" && start == 0 && length == 0;
		// A clear request with no composition in progress has nothing to remove.
		if (clearOp && !imeBlockInput)
		{
			return;
		}

		m_Document.TextBuffer.SetPaused(true);
		TextEditInfo editInfo = BeginEdit(!m_selection.IsColumnSelect());
		try
		{
			if (m_selection.IsValid())
			{
				DeleteSelection(false);
			}


			if (clearOp)
			{ // Empty string so delete previous last input from IME
				m_Document.Delete(m_cursorPos.Line, prevImeStart, prevImeText.Length);
				LocalSetCursorPosition(m_cursorPos.Line, prevImeStart);
				imeBlockInput = false;
				prevImeText = "";
			}
			else
			{
				// The first update of a composition places the candidate window at the cursor,
				// offset by the viewer's clip rectangle and sized by the line height, and
				// remembers the start column; later updates first delete the previous composition
				// at that column.
				if (!imeBlockInput)
				{
					// we are starting a new ime input operation
					// set the candidate window position
					m_Document.RecolourChangedLines();
					m_cursorPos.SetDisplayX(this);
					rect viewRect = this.Viewer.AbsoluteClipRect;
					int x, y;
					this.Viewer.CursorPosToClipPos(m_cursorPos.DisplayX, m_cursorPos.Line, out x, out y);
					Windowing.SetIMECandidateWindowPosition((int)(x + viewRect.x), (int)(y + viewRect.y), (int)this.GetDocument().Settings.StyleConfig.LineHeight);

					prevImeStart = m_cursorPos.Column;
				}
				else
				{
					m_Document.Delete(m_cursorPos.Line, prevImeStart, prevImeText.Length);
				}

				// insert the new text
				if (text.Length > 0)
				{
					m_Document.Insert(m_cursorPos.Line, prevImeStart, text);
				}
				// Composing "ni" at column 4 and then updating to "你" deletes 2 chars at 4,
				// inserts 1, and leaves the cursor at 5.
				LocalSetCursorPosition(m_cursorPos.Line, prevImeStart + text.Length);
				prevImeText = text;
				imeBlockInput = true;
			}
		}
		finally
		{
			EndEdit(editInfo);
			m_Document.TextBuffer.SetPaused(false);
		}
	}

	/// <summary>
	/// Runs only when the typed brace is the line's first non-blank character, which holds when the
	/// indent width equals the insert column. The line is then re-indented to match the line of the
	/// matching opening brace, and the cursor goes just after the brace. This opens its own edit,
	/// separate from the typing edit.
	/// </summary>
	private void ApplyClosingBraceIndent(int insertPos)
	{
		int indentCount = TextUtil.FirstNonWhiteSpaceIndex(m_Document.GetTextForLine(m_cursorPos.Line));
		if (indentCount == insertPos)
		{
			// This is only true if we are the first character on the row
			LineData prevUserData = GetLine(m_cursorPos.Line - 1).UserData as LineData;

			// we need to ignore the checks on the line we've just put our brace
			if (prevUserData != null && prevUserData.endColour != eColourType.GlobalComment
				&& prevUserData.endColour != eColourType.DoubleQuotedString
				&& prevUserData.endColour != eColourType.SingleQuotedString) // if the prev line is within a comment or a string then we've got no business applying indent
			{
				int openingBrace = FindOpeningBrace(this.CursorPos.Line - 1);
				if (openingBrace != -1)
				{
					int baseIndentCount = TextUtil.FirstNonWhiteSpaceIndex(m_Document.GetTextForLine(openingBrace));
					int baseIndentDisp = m_Document.CharPosToDisplayX(baseIndentCount, openingBrace);

					TextEditInfo editInfo = BeginEdit(false);
					if (indentCount > 0)
					{
						m_Document.Delete(m_cursorPos.Line, 0, indentCount);
					}
					int newPos = m_Document.WhitespaceIndentLine(m_cursorPos.Line, baseIndentDisp);
					m_cursorPos.SetColumn(newPos + 1);
					EndEdit(editInfo);
				}
			}
		}
	}

	/// <summary>
	/// Walks back from _startLine counting only characters inside spans coloured as braces, so
	/// braces in strings or comments are ignored; lines without colour data are skipped. The count
	/// starts at 1 for the brace just typed. Above "{", "  {", "  }", the count goes 2, 1, 0 and
	/// the "{" line is returned; -1 means no match was found.
	/// </summary>
	private int FindOpeningBrace(int _startLine)
	{

		int line = _startLine;
		int numClosingBracket = 1;
		for (; line >= 0; line--)
		{
			ITextSnapshotLine textLine = GetLine(line);
			LineData lineData = textLine.UserData as LineData;
			if (lineData != null && lineData.colourSpans != null)
			{
				ColourSpan[] spans = lineData.colourSpans;
				for (int i = spans.Length - 1; i >= 0; i--)
				{
					ColourSpan span = spans[i];
					if (span.type == eColourType.Braces)
					{
						string text = textLine.GetText();
						for (int c = span.span.End - 1; c >= span.span.Start; c--)
						{
							char chr = text[c];
							if (chr == '}')
							{
								numClosingBracket++;
							}
							else if (chr == '{')
							{
								numClosingBracket--;
								if (numClosingBracket <= 0)
								{
									return line;
								}
							}
						}
					}
				}
			}
		}

		return -1;
	}

	/// <summary>
	/// True when the last brace span starting before the cursor ends with "{": after "if (x) {" it
	/// is true, while after "{ }" the last brace is "}" and it is false.
	/// </summary>
	private bool DoBraceIndent(CursorPos cpos)
	{
		ITextSnapshotLine textLine = GetLine(cpos.Line);
		LineData lineData = textLine.UserData as LineData;
		if (lineData != null && lineData.colourSpans != null)
		{
			ColourSpan[] spans = lineData.colourSpans;
			for (int i = spans.Length - 1; i >= 0; i--)
			{
				ColourSpan span = spans[i];
				if (span.type == eColourType.Braces && span.span.Start < cpos.Column)
				{
					// we've found the last brace ({ or }) that appeared before our cursor
					return textLine.GetText().Substring(span.span.Start, span.span.Length).EndsWith("{");
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Does nothing once a positive MaxLineCount has been reached. The indent is taken from the
	/// original line: the cursor's own display X when it sits inside the leading whitespace,
	/// otherwise the first non-blank character's display X.
	/// </summary>
	internal void InsertLineBreak()
	{
		int maxLines = m_Document.Options.MaxLineCount;
		if (maxLines > 0 && m_Document.GetLineCount() >= maxLines)
		{
			return;
		}
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid())
		{
			DeleteSelection(false);
			m_Document.RecolourChangedLines();
		}
		int newIndent = 0;
		int newLinePos = 0;

		string origLineData = GetLine(m_cursorPos.Line).GetText();

		bool bBraceIndent = m_Document.Options.BraceIndent && DoBraceIndent(m_cursorPos);
		int origPos = m_cursorPos.Column;
		if (m_Document.Options.AutoIndent || bBraceIndent)
		{
			// find non-whitespace character..
			int nonWhitespace = TextUtil.FirstNonWhiteSpaceIndex(origLineData);
			if (m_cursorPos.Column < nonWhitespace && m_cursorPos.Column > 0)
			{
				newIndent = m_Document.CharPosToDisplayX(m_cursorPos.Column, m_cursorPos.Line);
			}
			else
			{
				newIndent = m_Document.CharPosToDisplayX(nonWhitespace, m_cursorPos.Line);
			}
		}

		// At or past the line end an empty line is inserted, after the end of a collapsed region
		// when the cursor line starts one so the new line is not hidden; otherwise the line is
		// split and the cursor moves down.
		if (m_cursorPos.Column >= origLineData.Length)
		{
			int insertLine = 0;
			CodeFolding.FoldRegion region = (m_foldState != null) ? m_foldState.GetFoldedRegionAtLine(m_cursorPos.Line) : null;
			if (region != null)
			{
				// user wants to insert a line at the end of a folded region
				// therefore insert a line after the region end line
				insertLine = region.EndLine + 1;
			}
			else
			{
				insertLine = m_cursorPos.Line + 1;
			}

			m_Document.TextBuffer.InsertLines(insertLine, new string[] { string.Empty });

			m_cursorPos.Line = insertLine;
		}
		else
		{
			// Only a mid-line split unfolds the region; splitting at column 0 just pushes the line
			// down.
			if (m_cursorPos.Column > 0)
			{
				m_foldState.UnfoldRegionAtLine(m_cursorPos.Line);
			}
			m_Document.TextBuffer.SplitLine(m_cursorPos.Line, m_cursorPos.Column);

			m_cursorPos.Line++;
		}

		m_cursorPos.SetColumn(0);

		if (m_Document.Options.AutoIndent || bBraceIndent)
		{
			string lineStr = GetLine(m_cursorPos.Line).GetText();
			int nonWhitespace = TextUtil.FirstNonWhiteSpaceIndex(lineStr);

			// Brace indent adds one tab width on top of the inherited indent, so Enter after "{"
			// indents one level deeper.
			if (bBraceIndent)
			{
				newIndent += m_Document.Client.GetTabWidth(m_Document);
			}

			if (nonWhitespace > 0 || newIndent > 0)
			{
				if (lineStr.Length > nonWhitespace) // if we just inserted a brace, post operation check may not run so we will recolour and start a new edit
				{
					m_Document.RecolourChangedLines();

					if (m_Document.CharPosToDisplayX(nonWhitespace, m_cursorPos.Line) != newIndent)
					{
						// Closing and reopening the edit gives the re-indent its own TextEditInfo,
						// started after the recolour.
						EndEdit(editInfo);
						editInfo = BeginEdit(false);
					}
				}
				
				// The new line's own leading whitespace is replaced by the computed indent; when
				// the original column was 0 the cursor stays at column 0 in front of the indent.
				if (nonWhitespace > 0)
				{
					m_Document.Delete(m_cursorPos.Line, 0, nonWhitespace);
				}
				newLinePos = m_Document.WhitespaceIndentLine(m_cursorPos.Line, newIndent);
				if (origPos != 0)
				{
					m_cursorPos.SetColumn(newLinePos);
				}
			}
		}

		EndEdit(editInfo);
	}

	/// <summary>
	/// Inserts whitespace up to the next tab stop at one line and column and returns the new
	/// column. With KeepTabs, spaces just before the cursor are trimmed and replaced by whitespace
	/// from the document running from their start to the tab stop; past the line end the whitespace
	/// starts at the trimmed line end.
	/// </summary>
	internal int InsertTabOp(int _line, int _column, string _text, bool _bMultiColumnEdit)
	{
		if (IsReadOnlyLine(_line))
		{
			return _column;
		}

		int newCursorPos = 0;
		if (m_Document.Options.KeepTabs)
		{
			//	insert a tab char
			int displayX = m_Document.CharPosToDisplayX(_column, _line);
			int tabStop = m_Document.GetNextTabStop(_line, displayX);
			int origLineLength = GetLineLength(_line);
			int trimSpacesCount = m_Document.TrimSpacesCount(_line, _column);
			int whiteSpaceStartDispX, whiteSpaceStartCharPos;
			if (_column >= origLineLength)
			{
				whiteSpaceStartCharPos = origLineLength - trimSpacesCount;
				whiteSpaceStartDispX = m_Document.CharPosToDisplayX(whiteSpaceStartCharPos, _line);
			}
			else
			{
				whiteSpaceStartDispX = displayX;
				whiteSpaceStartCharPos = _column - trimSpacesCount;
				if (trimSpacesCount > 0)
				{
					whiteSpaceStartDispX = m_Document.CharPosToDisplayX(whiteSpaceStartCharPos, _line);
				}
			}
			if (trimSpacesCount > 0)
			{
				m_Document.Delete(_line, whiteSpaceStartCharPos, trimSpacesCount);
			}
			string newSpace = m_Document.MakeWhitespace(whiteSpaceStartDispX, tabStop);
			m_Document.Insert(_line, whiteSpaceStartCharPos, newSpace);
			newCursorPos = whiteSpaceStartCharPos + newSpace.Length;
		}
		else
		{
			// Space mode counts text elements since the last tab character before the cursor and
			// pads to the next multiple of the tab size. With size 4 on "abcde" and the cursor at
			// 5: 4 - 5 % 4 = 3 spaces, cursor 8. An exact multiple gets a full 4 spaces.
			string line = m_Document.GetTextForLine(_line);
			int lineLength = line.Length;
			int startPos = 0;
			int endPos = _column - 1;
			if (endPos >= line.Length)
			{
				endPos = line.Length - 1;
			}
			for (int i = endPos; i >= 0; i--)
			{
				if (line[i] == '\t')
				{
					startPos = i + 1;
					break;
				}
			}
			int insertPos = Math.Min(_column, lineLength);
			StringInfo s = new StringInfo(line.Substring(startPos, insertPos - startPos));
			int numChars = s.LengthInTextElements;
			int tabWidth = m_Document.Options.TabSize;
			int numSpaces;
			// Past the line end the gap is counted as columns and then filled too: "ab" with
			// column 5 gives numChars 5, 3 spaces for the stop plus 3 for the gap, 6 inserted at
			// 2, cursor 8.
			if (_column > lineLength)
			{
				numChars += _column - lineLength;
				numSpaces = tabWidth - numChars % tabWidth;
				numSpaces += _column - lineLength;
			}
			else
			{
				numSpaces = tabWidth - numChars % tabWidth;
			}
			string newSpace = new string(' ', numSpaces);
			m_Document.Insert(_line, insertPos, newSpace);
			newCursorPos = insertPos + numSpaces;
		}
		return newCursorPos;
	}

	/// <summary>
	/// A non-column selection within one line is replaced by the tab; a multi-line or column
	/// selection is indented instead, per cursor in multi-edit mode or as whole lines through
	/// TabIndentSelection.
	/// </summary>
	internal void InsertTab()
	{
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid())
		{
			m_selection.GetLineRange(out int firstLine, out int numLines);

			if (!m_selection.IsColumnSelect() && numLines <= 1)
			{
				DeleteSelection(false);
				if (m_Document.Options.KeepTabs)
				{
					m_Document.RecolourChangedLines();
					m_cursorPos.SetDisplayX(this);
				}
			}
			else
			{
				if (m_selection.IsMultiColumnEdit())
				{
					int newColumn = m_selection.ApplyMultiEditOperation(InsertTabOp, null);
					m_cursorPos.SetColumn(newColumn);
				}
				else
				{
					m_selection.TabIndentSelection();
					m_cursorPos.SetColumn(m_selection.AnchorEnd.Column);
				}
				EndEdit(editInfo);
				return;
			}
		}

		int newCursorPos = InsertTabOp(m_cursorPos.Line, m_cursorPos.Column, null, false);
		m_cursorPos.SetColumn(newCursorPos);

		EndEdit(editInfo);
	}

	/// <summary>
	/// With a selection it indents the selected lines. Without one the tab goes in at column 0 and
	/// the cursor moves right by the column returned, which for an insert at 0 is the width of the
	/// inserted whitespace.
	/// </summary>
	internal void TabOut()
	{
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid())
		{
			m_selection.TabIndentSelection();
			m_cursorPos.SetColumn(m_selection.AnchorEnd.Column);
		}
		else
		{
			int colDelta = InsertTabOp(m_cursorPos.Line, 0, null, false);
			m_cursorPos.SetColumn(m_cursorPos.Column + colDelta);
		}
		EndEdit(editInfo);
	}

	/// <summary>
	/// The cursor moves left by the count DeTabSelection or DeTabAtPosition returns.
	/// </summary>
	internal void DeTab()
	{
		TextEditInfo editInfo = BeginEdit(false);
		if (m_selection.IsValid())
		{
			int lineDelta = m_selection.DeTabSelection();
			m_cursorPos.SetColumn(m_cursorPos.Column - lineDelta);
		}
		else
		{
			int lineDelta = m_Document.DeTabAtPosition(m_cursorPos.Line, m_cursorPos.Column);
			m_cursorPos.SetColumn(m_cursorPos.Column - lineDelta);
		}
		EndEdit(editInfo);
	}

	/// <summary>
	/// When the last line closes a collapsed region only the region's start line is visible, so
	/// that start line is returned.
	/// </summary>
	private int GetLastVisibleLine()
	{
		int lastVisibleLine = m_Document.GetLineCount() - 1;
		if (m_foldState != null)
		{
			var foldedRegion = m_foldState.GetFoldedRegionEndAtLine(lastVisibleLine);
			if (foldedRegion != null)
			{
				lastVisibleLine = foldedRegion.StartLine;
			}
		}
		return lastVisibleLine;
	}

	/// <summary>
	/// A style of None cancels any selection. The line is clamped to the last visible line and,
	/// outside column selection, the column to the line length. Extending starts a selection only
	/// when the position really changes, then extends with the given type or the existing one.
	/// </summary>
	internal void SetCursorPos(int _line, int _charPos, Commands.eSelectionStyle _selStyle, eSelectionType _selType)
	{
		if (_selStyle == Commands.eSelectionStyle.None && m_selection.Active)
		{
			m_selection.Cancel();
		}

		_line = MathHelper.Clamp(_line, 0, GetLastVisibleLine());
		ITextSnapshotLine newLine = GetLine(_line);
		if (newLine != null)
		{
			string lineText = newLine.GetText();
			if (!m_selection.IsColumnSelect() && _selType != eSelectionType.Column)
			{
				if (_charPos > lineText.Length)
				{
					_charPos = lineText.Length;
				}
			}
			if (_selStyle == Commands.eSelectionStyle.ExtendCurrentSelection && !m_selection.Active)
			{
				if (m_cursorPos.Line != _line || m_cursorPos.Column != _charPos)
				{
					BeginSelection(_selType);
				}
			}
			
			m_cursorPos.Line = _line;
			m_cursorPos.SetColumn(_charPos);

			if (_selStyle == Commands.eSelectionStyle.ExtendCurrentSelection)
			{
				eSelectionType updateType = _selType != eSelectionType.None ? _selType : m_selection.Type;
				UpdateSelection(updateType);
			}
		}
	}

	/// <summary>
	/// The start is clamped to [0, length-1] and the end to [0, length]; the guard after them keeps
	/// the start non-negative on an empty line. A range of 8..15 on a 10-char line becomes 8..10,
	/// and nothing is selected unless end &gt; start.
	/// </summary>
	private void SelectChars(int _line, int _start, int _end)
	{
		if (_line < m_Document.GetLineCount())
		{
			int lineLength = m_Document.GetLineLength(_line, false);
			_start = TextUtil.Clamp(_start, 0, lineLength - 1);
			_end = TextUtil.Clamp(_end, 0, lineLength);
			if (0 > _start)
			{
				_start = 0;
			}
			if (_end > _start)
			{
				m_selection.Set(new TextPos(_line, _start), new TextPos(_line, _end), eSelectionType.Line);
			}
		}
	}
	#endregion

	#region PUBLIC_METHODS
	/// <summary>
	/// A negative line is ignored and a negative column becomes 0; with search text the match of
	/// that length is selected, otherwise the cursor is just placed.
	/// </summary>
	public void GotoPositionInEditor(string searchText, int line, int charNum)
	{
		if (line >= 0)
		{
			if (charNum < 0)
			{
				charNum = 0;
			}

			if (!string.IsNullOrEmpty(searchText))
			{
				SelectSearchResult(line, charNum, searchText.Length);
			}
			else
			{
				SetCursorToPosition(charNum, line);
			}
		}
	}

	/// <summary>
	/// Works on the active selection as a single-line range, taking the length from the two anchor
	/// columns. After replacing, the new text is selected, the document is marked modified and the
	/// change event is raised with this view as sender, so this view's own handler skips it.
	/// </summary>
	public void ReplaceSearchString(string toReplace, bool _beginEdit)
	{
		if (m_selection.Active)
		{
			TextEditInfo editInfo = _beginEdit ? BeginEdit(false) : null;
			m_Document.Delete(m_selection.AnchorStart.Line, m_selection.AnchorStart.Column,
				m_selection.AnchorEnd.Column - m_selection.AnchorStart.Column);
			m_Document.Insert(m_selection.AnchorStart.Line, m_selection.AnchorStart.Column, toReplace);
			if (editInfo != null)
			{
				EndEdit(editInfo);
			}
			m_Document.RecolourChangedLines();
			m_cursorPos.SetDisplayX(this);
			SelectSearchResult(m_selection.AnchorStart.Line, m_selection.AnchorStart.Column, toReplace.Length);
			m_Document.Modified = true;
			if (m_Document.OnDocumentChanged.HasListeners)
			{
				m_Document.OnDocumentChanged.Throw(this);
			}
			m_Document.CodeDef.Tick(true);
		}
	}

	/// <summary>
	/// Selects the token under the cursor. If the token's start displays left of its end, the end
	/// is extended by one so the end character is included; otherwise the start moves to the
	/// character one display column past it. The cursor goes to the end, and no events are raised.
	/// </summary>
	public void SelectAtCursorPos()
	{
		int line = m_cursorPos.Line;
		string text = m_Document.GetTextForLine(line);
		int charStart = 0;
		int charEnd = 0;
		if (TextUtil.GetTokenAtPosition(text, m_cursorPos.Column, ref charStart, ref charEnd) != null)
		{
			if (m_Document.CharPosToDisplayX(charStart, line, true) < m_Document.CharPosToDisplayX(charEnd, line, true))
			{
				charEnd++;
			}
			else
			{
				charStart = m_Document.DisplayXToCharPos(m_Document.CharPosToDisplayX(charStart, line, false) + 1, line);
			}
			m_selection.Set(new TextPos(line, charStart), new TextPos(line, charEnd), eSelectionType.Line);
			m_cursorPos.SetColumn(charEnd);
		}
	}

	public void SetSelection(int startLine, int startColumn, int endLine, int endColumn, eSelectionType _type)
	{
		m_selection.Set(new TextPos(startLine, startColumn), new TextPos(endLine, endColumn), _type);
	}

	/// <summary>
	/// Only moves an existing ghost selection; without one taken by SetGhostSelection(true) this
	/// does nothing.
	/// </summary>
	public void SetGhostSelection(int startLine, int startColumn, int endLine, int endColumn, eSelectionType _type)
	{
		if (m_ghostSelection != null)
		{
			m_ghostSelection.Set(new TextPos(startLine, startColumn), new TextPos(endLine, endColumn), _type);
			m_ghostSelection.Refresh();
		}
	}

	/// <summary>
	/// An invalid selection object is replaced by a new one before selecting. Nothing is selected
	/// when the document's end is (0,0), as in an empty document; otherwise SetCursorToEnd moves
	/// the cursor and raises events.
	/// </summary>
	public void SelectAll()
	{
		if (!m_selection.IsValid())
		{
			m_selection = new Selection(this);
		}

		if (m_Document == null)
		{
			Log.WriteLine(eLog.Developer, "Cannot Select All on null document");
			return;
		}

		TextPos start = new TextPos(0, 0);
		TextPos end = new TextPos(m_Document.GetLineCount() - 1, GetLineLength(m_Document.GetLineCount() - 1));
		if (!end.Equals(start))
		{
			m_selection.Set(start, end, eSelectionType.Line);
			m_selection.Refresh();
			SetCursorToEnd();
		}
	}

	public string GetWordAtCursor(out string _context)
	{
		int startPos;
		return GetWordAtPosition(m_cursorPos.Line, m_cursorPos.Column, out _context, out startPos, false);
	}

	/// <summary>
	/// Returns the word at the position and, when a '.' precedes it, the expression before the dot
	/// as context. Empty string inside comments or strings when asked to ignore them and on empty
	/// lines; null with empty context when no word is found.
	/// </summary>
	public string GetWordAtPosition(int _line, int _charPos, out string _context, out int _startPos, bool _bIgnoreCommentString)
	{
		_context = string.Empty;
		_startPos = 0;

		if (_bIgnoreCommentString && m_Document.CodeDef.DocumentIsInsideCommentOrString(m_Document, _line,
			_charPos))
		{
			return string.Empty;
		}

		string lineText = m_Document.GetTextForLine(_line);
		if (string.IsNullOrEmpty(lineText))
		{
			return string.Empty;
		}

		int startPos = 0;
		int endPos = 0;
		string word = TextUtil.GetWordAtPosition(lineText, _charPos, false, ref startPos, ref endPos);
		if (word == null)
		{
			_context = string.Empty;
			return null;
		}
		_startPos = startPos;
		int idx = _startPos;
		// The scan walks left from two chars before the word over letters, digits, '_', '.', and
		// bracketed groups, accepting any char between ']' and its '[' or ')' and its '('. For "x
		// = obj.name" it stops at the space, so the context is "obj.", dot included.
		if (startPos > 0 && lineText[startPos - 1] == '.')
		{
			char prevChar = '\0';
			endPos = idx;
			idx -= 2;
			while (idx > 0)
			{
				if (!char.IsLetterOrDigit(lineText[idx]) && lineText[idx] != '_' && lineText[idx] != '.' && lineText[idx] != ']' && lineText[idx] != ')' && prevChar == '\0')
				{
					break;
				}
				if (prevChar != '\0')
				{
					if (prevChar == lineText[idx])
					{
						prevChar = '\0';
					}
				}
				else
				{
					switch (lineText[idx])
					{
						case ']':
							prevChar = '[';
							break;
						case ')':
							prevChar = '(';
							break;
					}
				}
				idx--;
			}
			if (idx != 0)
			{
				idx++;
			}
			_context = lineText.Substring(idx, endPos - idx).Trim();
		}
		return word;
	}

	public eSymbolType IsBuiltinSymbol(string _word, string _context)
	{
		return m_Document.CodeDef.GetSymbolType(_word, _context, m_Document);
	}

	public object GetResourceForSymbol(eSymbolType _type, string _word, string _context, out string _script, out int _line, out int _column)
	{
		return m_Document.CodeDef.GetResourceForSymbol(_type, _word, _context, out _script, out _line, out _column);
	}

	/// <summary>
	/// Gets the text for the current selection 
	/// </summary>
	/// <returns></returns>
	public string GetSelectedText()
	{
		// Joins the selected lines with "\n"; an inactive selection or no text gives an empty
		// string.
		if (!m_selection.Active)
		{
			return "";
		}

		List<string> sel = m_selection.GetSelectionText();
		if (sel == null || sel.Count == 0)
		{
			return "";
		}

		string text = "";
		for (int i = 0; i < sel.Count - 1; i++)
		{
			text += (sel[i] + "\n");
		}
		text += sel.Last();
		return text;
	}

	/// <summary>
	/// Take copy of currently selected text, or clear the ghost selection.
	/// </summary>
	/// <param name="_bSet"></param>
	public void SetGhostSelection(bool _bSet)
	{
		// The copy is reset to its own anchors as a Line selection whatever type the live
		// selection had.
		if (_bSet && m_selection.IsValid())
		{
			m_ghostSelection = new Selection(m_selection);
			m_ghostSelection.Set(m_selection.AnchorStart.GetPos(), m_selection.AnchorEnd.GetPos(), eSelectionType.Line);
			m_ghostSelection.Refresh();
		}
		else
		{
			m_ghostSelection = null;
		}
	}

	/// <summary>
	/// Get the text for the ghosted text taken from the current selection from GhostSelection(),
	/// otherwise returns an empty string.
	/// </summary>
	/// <returns></returns>
	public string GetGhostedText()
	{
		// Joined with "\n" like GetSelectedText; a missing or inactive ghost selection gives an
		// empty string.
		if (m_ghostSelection == null)
		{
			return "";
		}

		if (!m_ghostSelection.Active)
		{
			return "";
		}

		List<string> sel = m_ghostSelection.GetSelectionText();
		if (sel == null || sel.Count == 0)
		{
			return "";
		}

		string text = "";
		for (int i = 0; i < sel.Count - 1; i++)
		{
			text += (sel[i] + "\n");
		}
		text += sel.Last();
		return text;
	}

	/// <summary>
	/// The fold wrappers below all do nothing when folding is not allowed.
	/// </summary>
	public void FoldAllRegions()
	{
		if (!AllowCodeFolding)
		{
			return;
		}
		m_foldState.FoldAll();
	}

	public void UnfoldAllRegions()
	{
		if (!AllowCodeFolding)
		{
			return;
		}
		m_foldState.UnfoldAll();
	}

	public void ToggleFold(int _regionId)
	{
		if (!AllowCodeFolding)
		{
			return;
		}
		m_foldState.ToggleFold(_regionId);
	}
	#endregion

	#region COMMANDS
	internal void ExpandCollapseRegion()
	{
		if (!AllowCodeFolding)
		{
			return;
		}
		m_foldState.ToggleFoldAtLine(m_cursorPos.Line);
	}

	/// <summary>
	/// Moves the cursor to the next or previous region's start line, keeping the remembered screen
	/// column; the selection is untouched and no events are raised here.
	/// </summary>
	internal void NextPreviousRegion(bool _bNext)
	{
		if (!AllowCodeFolding)
		{
			return;
		}

		if (m_foldState != null)
		{
			CodeFolding.FoldRegion region = null;
			if (_bNext)
			{
				region = m_foldState.GetNextRegion(m_cursorPos.Line);
			}
			else
			{
				region = m_foldState.GetPreviousRegion(m_cursorPos.Line);
			}
			if (region != null)
			{
				SetCursorLine(region.StartLine);
			}
		}
	}

	#region CUT & PASTE
	/// <summary>
	/// Returns whether the selection removed anything, and only then moves the cursor to the
	/// position it reports. Appending is disabled while the LineBreak command runs; _bCopy is true
	/// only from DoCut.
	/// </summary>
	private bool DeleteSelection(bool _bCopy)
	{
		bool bAppendInsert = CurrentCommand != Commands.eCommand.LineBreak;
		TextPos newCursorPos = default(TextPos);
		bool result = m_selection.Delete(_bCopy, bAppendInsert, ref newCursorPos);
		if (result)
		{
			m_cursorPos.Line = newCursorPos.Line;
			m_cursorPos.SetColumn(newCursorPos.Column);
		}
		return result;
	}

	/// <summary>
	/// With no selection the whole cursor line is copied and removed; a single-line document keeps
	/// its line and just empties it.
	/// </summary>
	internal void DoCut()
	{
		Log.WriteLine(eLog.Developer, "DocumentView.DoCut");
		if (!Secret)
		{
			TextEditInfo editInfo = BeginEdit(false);
			if (m_selection.IsValid())
			{
				DeleteSelection(true);
			}
			else
			{
				ITextSnapshotLine line = GetLine(m_cursorPos.Line);
				string lineText = line.GetText();
				CodeEditor.GetClipboard().CopyLine(lineText);

				if (m_Document.GetLineCount() == 1)
				{
					m_Document.Delete(0, 0, lineText.Length);
					m_cursorPos.Column = 0;
				}
				else
				{
					int linesToDelete = 1;
					FoldInfo foldInfo = line.FoldInfo;
					// A line that starts a collapsed region takes the hidden lines with it, region
					// LineCount + 1 in all, so nothing is left hidden without its header.
					if (foldInfo != null &&
						foldInfo.RegionStart &&
						m_foldState.IsCollapsed(foldInfo.Id))
					{
						CodeFolding.FoldRegion r = m_Document.FoldData.GetRegion(foldInfo.Id);
						if (r != null)
						{
							linesToDelete = r.LineCount + 1;
						}
					}

					m_Document.TextBuffer.DeleteLines(m_cursorPos.Line, linesToDelete);

					// The cursor is clamped to the new last line, with its column rebuilt from the
					// stored display X.
					SetCursorLine(Math.Min(m_cursorPos.Line, m_Document.GetLineCount() - 1));
					if (m_foldState != null)
					{
						m_foldState.UpdateCursor();
					}
				}
			}
			EndEdit(editInfo);
		}
	}

	internal void DoCopy()
	{
		Log.WriteLine(eLog.Developer, "DocumentView.DoCopy");
		if (!Secret)
		{
			if (m_selection.IsValid())
			{
				m_selection.CopyToClipboard();
			}
			else
			{
				string lineText = GetLine(m_cursorPos.Line).GetText();
				// With no selection a line is copied only if it has non-blank text, so copying on
				// an empty line keeps the clipboard as it was.
				if (lineText.ContainsNonWhiteSpace())
				{
					CodeEditor.GetClipboard().CopyLine(lineText);
				}
			}
		}
	}

	internal TextPos DoPaste()
	{
		int indentPosition = 0;
		return DoPaste(null, false, ref indentPosition);
	}
	
	/// <summary>
	/// Returns where the paste began: the cursor before pasting, or after the selection was
	/// deleted; snippet selection relies on this. Any exception is logged and swallowed, and the
	/// start position is still returned.
	/// </summary>
	private TextPos DoPaste(Clipboard.ClipBuffer _clipBuffer, bool _bIndent, ref int _indentPosition)
	{
		Log.WriteLine(eLog.Developer, "DocumentView.DoPaste");
		TextPos putPos = m_cursorPos.GetPos();
		try
		{
			Clipboard.ClipBuffer clipBuffer = _clipBuffer ?? CodeEditor.GetClipboard().GetClipBuffer();

			// If the document has a text validator, the whole paste is refused when the
			// clipboard's first line fails it.
			if (m_Document.TextValidator != null && clipBuffer.TextLines.Count > 0 && !m_Document.TextValidator(clipBuffer.TextLines[0]))
			{
				return putPos;
			}

			// Column paste indents later lines to match the first; it is used for column
			// clipboards and for snippets, which pass _bIndent. Block paste, one clip line per
			// document line, is chosen only for a column clipboard when a selection exists or the
			// cursor line has non-blank text.
			bool bColumnPaste = clipBuffer.ColumnSelection || _bIndent;
			bool bLinePasteOver = true;
			if (clipBuffer.ColumnSelection)
			{
				if (m_selection.IsValid())
				{
					bLinePasteOver = false;
				}
				else if (GetLine(m_cursorPos.Line).GetText().ContainsNonWhiteSpace())
				{
					bLinePasteOver = false;
				}
			}

			TextEditInfo editInfo = BeginEdit(false);

			if (m_selection.IsValid())
			{
				DeleteSelection(false);

				// In multi-cursor mode a single clipboard line is pasted at every cursor; more
				// lines end the multi-cursor and paste once at its start position.
				if (m_selection.IsMultiColumnEdit())
				{
					if (clipBuffer.TextLines.Count == 1)
					{
						// just paste the one line over all selected lines.
						int newColumn = m_selection.ApplyMultiEditOperation(InsertTextOp, clipBuffer.TextLines[0]);
						m_cursorPos.SetColumn(newColumn);
						EndEdit(editInfo);
						return putPos;
					}

					//	for now column pasting just finishes the multi-cursor and just does a block paste at the cursor
					TextPos startPos = m_selection.GetStartPosition();
					m_selection.Cancel();
					m_cursorPos.Line = startPos.Line;
					m_cursorPos.SetColumn(startPos.Column);
				}

				m_Document.RecolourChangedLines();
				m_cursorPos.SetDisplayX(this);
			}

			putPos = m_cursorPos.GetPos();
			List<string> pasteList = clipBuffer.TextLines;
			int maxLines = m_Document.Options.MaxLineCount;
			// Line paste can take maxLines + 1 - count lines because its first line merges into an
			// existing one: with max 100 and 98 lines only 3 of 5 lines are pasted, adding 2
			// lines. Block paste is limited by lines below the cursor.
			if (maxLines > 0)
			{
				int maxPasteLines;
				if (bLinePasteOver)
				{
					maxPasteLines = maxLines + 1 - m_Document.GetLineCount();
				}
				else
				{
					maxPasteLines = maxLines - m_cursorPos.Line;
				}
				if (maxPasteLines < clipBuffer.TextLines.Count)
				{
					pasteList = clipBuffer.TextLines.GetRange(0, maxPasteLines);
				}
			}

			if (pasteList.Count > 0)
			{
				if (bLinePasteOver)
				{
					//	line paste over
					string pasteLine = pasteList[0];
					int newCursorPos = 0;

					m_foldState.UnfoldRegionAtLine(m_cursorPos.Line);

					int displayX = m_cursorPos.DisplayX;
					// With a wrap viewer the first line goes in at the cursor's character
					// position; otherwise it goes in at the cursor's display X, and the returned
					// column becomes the cursor column.
					if (WrapViewer != null)
					{
						m_Document.Insert(m_cursorPos.Line, m_cursorPos.Column, pasteLine);
						newCursorPos = m_cursorPos.Column + pasteLine.Length;
					}
					else
					{
						int displayWidth;
						newCursorPos = m_Document.InsertTextAtDisplayX(m_cursorPos.Line, displayX, pasteLine, out displayWidth);
					}
					// "foo|bar" pasted with A, B, C: "fooA" is split after the A, "C" is put
					// before "bar", and B is inserted between, giving "fooA", "B", "Cbar" with the
					// cursor two lines down at column 1.
					if (pasteList.Count > 1)
					{
						string origLineData = GetLine(m_cursorPos.Line).GetText();
						bool bBraceIndent = m_Document.Options.BraceIndent && DoBraceIndent(m_cursorPos);

						if (m_Document.Options.AutoIndent || bBraceIndent)
						{
							// Only run a recolour if prev line wasn't previously coloured (and therefore wont get recoloured in following OnEdit)
							m_Document.RecolourChangedLines();

							// find non-whitespace character..
							int nonWhitespace = TextUtil.FirstNonWhiteSpaceIndex(origLineData);
							if (m_cursorPos.Column < nonWhitespace && m_cursorPos.Column > 0)
							{
								displayX = m_Document.CharPosToDisplayX(m_cursorPos.Column, m_cursorPos.Line);
							}
							else
							{
								displayX = m_Document.CharPosToDisplayX(nonWhitespace, m_cursorPos.Line);
							}
						}

						int newLinePos = m_cursorPos.Column + pasteLine.Length;
						m_Document.TextBuffer.SplitLine(m_cursorPos.Line, newLinePos);

						string lineEnd = pasteList[pasteList.Count - 1];

						// The pad is whitespace up to the first line's indent, or the cursor's
						// display X without auto indent; it is put before the middle and last
						// lines, and its length is handed back for snippet selection.
						if (bColumnPaste)
						{
							//	column pasting pads each line so it starts at the same indent position of the first line
							string pad = m_Document.MakeWhitespace(0, displayX);
							lineEnd = pad + lineEnd;
							_indentPosition = pad.Length;
							m_Document.Insert(m_cursorPos.Line + 1, 0, lineEnd);
							newCursorPos = GetLineLength(m_cursorPos.Line + 1);
							List<string> paddedLines = new List<string>(pasteList.Count - 2);
							for (int i = 1; i < pasteList.Count - 1; i++)
							{
								paddedLines.Add(pad + pasteList[i]);
							}
							m_Document.TextBuffer.InsertLines(m_cursorPos.Line + 1, paddedLines);
						}
						else
						{
							m_Document.Insert(m_cursorPos.Line + 1, 0, lineEnd);
							newCursorPos = lineEnd.Length;
							if (pasteList.Count > 2)
							{
								m_Document.TextBuffer.InsertLines(m_cursorPos.Line + 1, pasteList.GetRange(1, pasteList.Count - 2));
							}
						}
					}
					m_cursorPos.Line = m_cursorPos.Line + pasteList.Count - 1;
					m_cursorPos.SetColumn(newCursorPos);
				}
				else
				{
					//	block paste over
					int curLine = m_cursorPos.Line;
					int curLineCount = m_Document.GetLineCount();
					int linesToAdd = (curLine + pasteList.Count) - curLineCount;
					if (linesToAdd > 0)
					{
						List<string> lines = new List<string>(Enumerable.Repeat(string.Empty, linesToAdd));
						m_Document.TextBuffer.InsertLines(curLineCount, lines);
						m_Document.RecolourChangedLines();
					}
					int origDispX = m_cursorPos.DisplayX;
					int newCursorPos = -1;
					int newDispX;
					foreach (string pasteLine in pasteList)
					{
						m_foldState.UnfoldRegionAtLine(curLine);
						m_Document.InsertTextAtDisplayX(curLine, origDispX, pasteLine, out newDispX);
						if (newCursorPos < 0)
						{
							newCursorPos = newDispX;
						}
						curLine++;
					}
					m_cursorPos.SetColumn(newCursorPos);
				}
			}
			EndEdit(editInfo);
		}
		catch (Exception e)
		{
			Log.WriteLine(eLog.Critical, "Error pasting: " + e.Message);
		}
		
		return putPos;
	}
	#endregion

	#region UNDO & REDO
	/// <summary>
	/// Undo and redo leave the cursor and selection alone when the buffer returns no group.
	/// </summary>
	internal void PerformUndo()
	{
		TextEditGroup editGroup = m_Document.TextBuffer.Undo();
		RestoreCursorSelection(editGroup, true);
	}

	internal void PerformRedo()
	{
		TextEditGroup editGroup = m_Document.TextBuffer.Redo();
		RestoreCursorSelection(editGroup, false);
	}

	/// <summary>
	/// Undo restores the cursor start and rebuilds the selection from the anchor to that point with
	/// its recorded type. Redo restores the cursor end but rebuilds only multi-cursor selections;
	/// another recorded post-op type leaves the current selection as it is. Either way, regions
	/// holding the cursor are unfolded; no events are raised here.
	/// </summary>
	private void RestoreCursorSelection(TextEditGroup _editGroup, bool _bUndo)
	{
		if (_editGroup != null)
		{
			TextEditInfo editInfo = _editGroup.EditInfo;
			eSelectionType restoreSelType = eSelectionType.None;
			if (_bUndo)
			{
				m_cursorPos.Line = editInfo.CursorStart.Line;
				m_cursorPos.SetColumn(editInfo.CursorStart.Column);
				m_foldState.UnfoldContainingRegions(m_cursorPos.Line);

				restoreSelType = editInfo.SelectionType;
				if (restoreSelType != eSelectionType.None)
				{
					if (restoreSelType == eSelectionType.MultiEditColumn)
					{
						RestoreMultiEditSelection(_editGroup, true);
					}
					else
					{
						m_selection.Set(editInfo.SelectionAnchor, editInfo.CursorStart, restoreSelType);
					}
				}
			}
			else
			{
				m_cursorPos.Line = editInfo.CursorEnd.Line;
				m_cursorPos.SetColumn(editInfo.CursorEnd.Column);
				m_foldState.UnfoldContainingRegions(m_cursorPos.Line);

				restoreSelType = editInfo.PostOpSelectionType;
				if (editInfo.PostOpSelectionType == eSelectionType.MultiEditColumn)
				{
					RestoreMultiEditSelection(_editGroup, false);
				}
			}
			if (restoreSelType == eSelectionType.None)
			{
				m_selection.Cancel();
			}
		}
	}

	/// <summary>
	/// Rebuilds one cursor column per line from the anchor line to the cursor-end line, ordered top
	/// to bottom. Each edit op supplies its start position on undo and its end position on redo,
	/// except that undoing a forward delete takes end positions.
	/// </summary>
	private void RestoreMultiEditSelection(TextEditGroup _editGroup, bool _bUndo)
	{
		TextEditInfo editInfo = _editGroup.EditInfo;
		TextEditOp[] editOps = _editGroup.EditOps;
		int startLine = editInfo.SelectionAnchor.Line;	//	first line of multi-cursor selection
		int endLine = editInfo.CursorEnd.Line; //	last line of multi-cursor selection
		if (endLine < startLine)
		{
			//	swap subject start/end lines so always start on first line of multi-cursor selection
			int temp = startLine;
			startLine = endLine;
			endLine = temp;
		}
		int[] newCursorPositions = new int[(endLine - startLine) + 1];
		for (int i = 0; i < newCursorPositions.Length; i++)
		{
			newCursorPositions[i] = -1;
		}
		bool bGetStart = _bUndo;
		if (editInfo.CommandType == Commands.eCommand.DeleteFwd && _bUndo)
		{
			bGetStart = !bGetStart;
		}
		foreach (TextEditOp editOp in editOps)
		{
			TextPos textPos = bGetStart ? editOp.GetStartPos() : editOp.GetEndPos();
			int relativeRow = textPos.Line - startLine;
			if (relativeRow >= 0 && relativeRow < newCursorPositions.Length)
			{
				newCursorPositions[relativeRow] = textPos.Column;
			}
		}

		//	if there are any lines in the multi-cursor that weren't involved in the actual user edit
		//	then the op couldn't record positions for those lines, so calculate those
		if (newCursorPositions.Any(_pos => _pos == -1))
		{
			m_Document.RecolourChangedLines();	//	make sure we're calculating cursor positions from an up-to-date snapshot
			TextPos referencePos = _bUndo ? editInfo.CursorStart : editInfo.CursorEnd;
			int dispPos = m_Document.CharPosToDisplayX(referencePos.Column, referencePos.Line);
			for (int i = 0; i < newCursorPositions.Length; i++)
			{
				if (newCursorPositions[i] == -1)
				{
					newCursorPositions[i] = DisplayXToCharPos(dispPos, startLine + i);
				}
			}
		}
		m_selection.SetMultiEditSelection(editInfo.SelectionAnchor, editInfo.CursorEnd, startLine, newCursorPositions);
	}
	#endregion

	#region COMMENTS
	/// <summary>
	/// Widens the selection to whole lines, keeping its type, and puts the cursor at the end of the
	/// last line.
	/// </summary>
	private void SetSelectionToFillLines(int _lineFrom, int _lineTo)
	{
		TextPos start = new TextPos(_lineFrom, 0);
		int lastLineLength = m_Document.GetLineLength(_lineTo, false);
		TextPos end = new TextPos(_lineTo, lastLineLength);
		m_selection.Set(start, end, m_selection.Type);
		m_cursorPos.Line = _lineTo;
		m_cursorPos.SetColumn(lastLineLength);
	}
	
	/// <summary>
	/// Comments the selected lines, or the cursor line, at the smallest tab-expanded indent among
	/// the non-blank lines, so markers line up. With lines indented 8 and 4 spaces both get the
	/// comment string at column 4: "    //    a" and "    //b". Blank lines are skipped, and when
	/// every line is blank nothing changes.
	/// </summary>
	internal void CommentSelection()
	{
		BeginEdit(false);
		int firstLine;
		int numLines;
		if (m_selection.IsValid())
		{
			m_selection.GetLineRange(out firstLine, out numLines);
		}
		else
		{
			firstLine = m_cursorPos.Line;
			numLines = 1;
		}
		int firstNonWs;
		int tabWidth = m_Document.Options.TabSize;
		int firstNonWsIndex = int.MaxValue;
		int line = firstLine;
		bool[] linesSelected = new bool[numLines];
		for (int i = 0; i < numLines; i++)
		{
			line = firstLine + i;
			int thisNonWs = TextUtil.FirstNonWhiteSpaceVirtualIndex(m_Document.GetTextForLine(line), tabWidth, out firstNonWs);
			if (thisNonWs != -1)
			{
				linesSelected[i] = true;
				if (thisNonWs < firstNonWsIndex)
				{
					//	comment in by the first non-whitespace character in the selection
					firstNonWsIndex = thisNonWs;
				}
			}
		}
		if (firstNonWsIndex != int.MaxValue)
		{
			string comment = m_Document.CodeDef.LineCommentString;
			for (int i = 0; i < numLines; i++)
			{
				if (linesSelected[i])
				{
					line = firstLine + i;
					int charIndex = TextUtil.VirtualWhiteSpaceToCharIndex(m_Document.GetTextForLine(line), firstNonWsIndex, tabWidth);
					m_Document.Insert(line, charIndex, comment);
				}
			}
			SetSelectionToFillLines(firstLine, line);
		}
	}

	/// <summary>
	/// Removes the comment string only where it is a line's first non-blank text; other lines stay
	/// as they are, and the selection is still widened to whole lines.
	/// </summary>
	internal void UncommentSelection()
	{
		BeginEdit(false);
		int firstLine;
		int numLines;
		if (m_selection.IsValid())
		{
			m_selection.GetLineRange(out firstLine, out numLines);
		}
		else
		{
			firstLine = m_cursorPos.Line;
			numLines = 1;
		}
		string comment = m_Document.CodeDef.LineCommentString;
		
		int line = firstLine;
		for (int i = 0; i < numLines; i++)
		{
			line = i + firstLine;
			int firstCharIndex = TextUtil.NonWhiteSpaceStartsWithString(m_Document.GetTextForLine(line), comment);
			if (firstCharIndex != -1)
			{
				m_Document.Delete(line, firstCharIndex, comment.Length);
			}
		}
		SetSelectionToFillLines(firstLine, line);
	}
	#endregion

	#region CODE_COMPLETION
	/// <summary>
	/// Completion is requested only when there is no valid selection.
	/// </summary>
	internal void ShowCodeCompletion()
	{
		if (!m_selection.IsValid())
		{
			CodeEditor.CodeCompletion.RequestCodeCompletion(this);
		}
	}

	internal void DoCancel()
	{
		if (m_selection.IsValid())
		{
			m_selection.Cancel();
		}
		CodeEditor.CodeCompletion.Dismiss();
	}
	#endregion

	#region SEARCH_AND_REPLACE
	/// <summary>
	/// Each '\b' in str is dropped from the inserted text but moves the final cursor back one. With
	/// startPos 4 and str "()\b", "()" goes in at 4 and the count is 1 + 1 - 1 = 1, so the cursor
	/// lands at 5, between the brackets. Works on the cursor line.
	/// </summary>
	internal void Replace(int startPos, int endPos, string str)
	{
		string textToInsert = str.Replace("\b", "");
		TextEditInfo editInfo = BeginEdit(false);
		if (endPos > startPos)
		{
			m_Document.Delete(m_cursorPos.Line, startPos, endPos - startPos);
		}
		m_Document.Insert(m_cursorPos.Line, startPos, textToInsert);
		int curPos = 0;
		foreach (char c in str)
		{
			if (c == '\b')
			{
				curPos--;
			}
			else
			{
				curPos++;
			}
		}
		m_cursorPos.SetColumn(startPos + curPos);
		EndEdit(editInfo);
	}
	#endregion

	#region CODE_SNIPPET
	internal void InsertCodeSnippet(Snippet snip)
	{
		// put the code snippet into a ClipBuffer
		Clipboard.ClipBuffer buffer = new Clipboard.ClipBuffer();
		buffer.ColumnSelection = false;
		buffer.TextLines = snip.Lines;

		// do the paste
		int firstLineIndent = 0;
		TextPos textPos = DoPaste(buffer, true, ref firstLineIndent);

		// apply selection inside the pasted text if the snippet requests it
		if (!string.IsNullOrEmpty(snip.SelectText))
		{
			int selectLine = textPos.Line + snip.SelectionSpan.Line;
			string curLine = m_Document.GetTextForLine(selectLine);
			int selectionStart = snip.SelectionSpan.Start;
			if (snip.SelectionSpan.Line > 0)
			{
				selectionStart += firstLineIndent;
			}
			else
			{
				selectionStart += textPos.Column;
			}
			SelectChars(selectLine, selectionStart, selectionStart + snip.SelectText.Length);
			this.CursorPos.Line = selectLine;
			this.CursorPos.SetColumn(selectionStart + snip.SelectText.Length);
		}
	}
	#endregion

	#endregion

	#region BACKGROUND_WORKERS
	/// <summary>
	/// Recolours one rendered line per call, cycling through the render data with a static index
	/// that every view shares. The previous line's end colour, template count and brace count seed
	/// the colouring so multi-line constructs carry over, and the cursor's display X is refreshed
	/// when its line is recoloured.
	/// </summary>
	internal void TickCodeColouring()
	{
		if (m_Document == null)
		{
			return;
		}

		if (m_RenderData == null || m_RenderData.TextLines == null)
		{
			return;
		}

		List<RenderData.TextLine> visibleLines = m_RenderData.TextLines;
		if (visibleLines.Count > 0)
		{
			// The shared index is reset when it runs past this view's line count, for example
			// after another view with more rendered lines advanced it.
			if (ms_viewLine >= visibleLines.Count)
			{
				ms_viewLine = 0;
			}
			int lineNum = visibleLines[ms_viewLine].LineNumber;

			eColourType endLineType = eColourType.None;
			int nTemplate = 0;
			int nBrace = 0;

			LineData prevLineData = m_Document.GetDataForLine(lineNum - 1);
			if (prevLineData != null)
			{
				endLineType = prevLineData.endColour;
				nTemplate = prevLineData.nTemplate;
				nBrace = prevLineData.countBrace;
			}

			// Note: GetLine should return a line that already exists...
			ITextSnapshotLine line = GetLine(lineNum);
			if (line != null)
			{
				m_Document.ColourCodeLine(line, endLineType, lineNum, ref nTemplate, ref nBrace);
				if (lineNum == m_cursorPos.Line)
				{
					m_cursorPos.SetDisplayX(this);
				}
			}
			ms_viewLine++;
		}
	}
	#endregion

	private Document m_Document;
	private RenderData m_RenderData;
	private CursorPos m_cursorPos;
	private CursorPos m_lastCursorPos;
	/// <summary>
	/// Move type reported with the next cursor event; RaiseEvents resets it to Default.
	/// </summary>
	private CursorMovedArgs.eMoveType m_cursorMoveType;
	private Selection m_selection;
	private Selection m_ghostSelection;
	private CodeFolding.FoldState m_foldState;
	private IDocumentViewer m_viewer;
	/// <summary>
	/// Next id handed out by the constructor, shared across all views.
	/// </summary>
	private static int ms_viewIndex;

	/// <summary>
	/// Public flag checked by Editable; the editing methods shown here do not test it themselves.
	/// </summary>
	public bool ReadOnly;
	/// <summary>
	/// Round-robin position used by TickCodeColouring, shared by all views.
	/// </summary>
	private static int ms_viewLine;
}
