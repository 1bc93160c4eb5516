using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Graphics.Text;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.Text;
using SolbeTec.Graphics;

namespace SolbeTec.TextEditor2;

/// <summary>
/// Tracks one line or box selection between two anchors and keeps its spans in step. Spans are only
/// rebuilt in Refresh, and only when something has marked the selection dirty.
/// </summary>
public sealed class Selection
{
	public Selection(TextEditorPanel panel)
	{
		this.panel = panel ?? throw new ArgumentNullException(nameof(panel));
		SelectionSpans = [];
		
		// When the document changes, check the validity of the selection
		panel.Document.OnDocumentChanged.DoEveryTime(Selection_OnDocumentChanged);
	}

	/// <summary>
	/// Returns the selection in document space (including children)
	/// </summary>
	public SelectionArea GetSelectionArea()
	{
		// AnchorEnd can sit before AnchorStart when the drag went backwards, so the pair is
		// swapped to keep Start first in document order.
		return IsInverted() ?
			new SelectionArea(AnchorEnd, AnchorStart) :
			new SelectionArea(AnchorStart, AnchorEnd);
	}

	/// <summary>
	/// Returns true if the current selection is in box mode
	/// </summary>
	public bool IsColumnSelect() => Active && Type == eCursorMode.Box;

	/// <summary>
	/// Returns true if the current selection is considered "valid", which is true if there are selection spans, and if there is at least 1 line
	/// with a length greater than 0
	/// </summary>
	public bool IsValid()
	{
		if (!Active || SelectionSpans.Count <= 0)
		{
			return false;
		}

		// Two spans on different lines count as valid even when both are zero length. That is a
		// line break selected from the end of one line to the start of the next.
		if (SelectionSpans.Count == 2)
		{
			var s0 = SelectionSpans[0];
			var s1 = SelectionSpans[1];
			if (s0.Line != s1.Line) return true;
		}

		// A single-line selection whose spans all have zero length is treated as no selection.
		return SelectionSpans.Any(x => x.Length > 0);
	}

	/// <summary>
	/// Starts a selection
	/// </summary>
	public void Begin(eCursorMode _type)
	{
		if (_type == eCursorMode.None)
		{
			Cancel();
			return;
		}

		// A running selection keeps its original anchor; this call never restarts it.
		if (Active)
			return;

		Begin(panel.Cursor.AsPositionSnapshot(), _type);
	}

	/// <summary>
	/// Updates the current selection, and maybe updates the mode
	/// </summary>
	public void Update(eCursorMode _type)
	{
		if (_type == eCursorMode.None || !Active)
		{
			return;
		}

		// Switching from line to box mode keeps the old AnchorStart but clears the spans and takes
		// box geometry. Going from box back to line does not change the mode.
		if (_type == eCursorMode.Box && Type == eCursorMode.Line)
		{
			// If we start selecting in box mode then begin a new selection, copying the old one's
			// anchor start. The new anchor end will be updated immediately after this
			Begin(AnchorStart, eCursorMode.Box);
		}

		Update(panel.Cursor);
	}

	/// <summary>
	/// Begins a new selection at the given position and mode
	/// </summary>
	private void Begin(CursorPosition cursorPosition, eCursorMode _type)
	{
		AnchorStart = cursorPosition;
		AnchorEnd = cursorPosition;
		Type = _type;
		// Spans are cleared and isDirty is left alone, so the spans stay empty until the next
		// Update moves AnchorEnd.
		SelectionSpans.Clear();
		Active = true;
	}
	
	/// <summary>
	/// Updates the current selection by setting the anchor end to the given cursor position
	/// </summary>
	public void Update(Cursor cursor)
	{
		// The selection is only marked dirty when the cursor has really moved, so Refresh does not
		// raise OnSelectionChanged for no reason.
		if (cursor.Column != AnchorEnd.Column || cursor.Line != AnchorEnd.Line)
		{
			AnchorEnd = cursor.AsPositionSnapshot();
			isDirty = true;
		}
	}

	/// <summary>
	/// Recalculates the current selection spans
	/// </summary>
	public void Refresh()
	{
		// isDirty is cleared before the event is raised, so a handler that calls Refresh again
		// returns at once.
		if (!isDirty) return;

		isDirty = false;
		CalculateSpans();
		OnSelectionChanged.Throw();
	}

	/// <summary>
	/// Returns true if the AnchorEnd is before the AnchorStart
	/// </summary>
	private bool IsInverted() => AnchorEnd.Line < AnchorStart.Line || (AnchorEnd.Line == AnchorStart.Line && AnchorEnd.Column < AnchorStart.Column);

	/// <summary>
	/// Sets a linewise selection on the given line, clamping within that line's length
	/// </summary>
	public void Set(int line, int startColumn, int endColumn)
	{
		if (line < 0 || line >= panel.Document.Lines.Count)
			return;
		
		var len = panel.Document.Lines[line].Length;
		// The start is held to at most len - 1 so at least one column can follow it. For len 5, a
		// start of 9 becomes 4.
		startColumn = Math.Clamp(startColumn, 0, Math.Max(0, len - 1));
		endColumn = Math.Clamp(endColumn, 0, len);
		
		// Empty or reversed ranges, including any range on an empty line, are ignored rather than
		// cancelling the current selection.
		if (endColumn <= startColumn)
			return;
		
		Set(line, startColumn, line, endColumn);
	}

	/// <summary>
	/// Sets the selection to a set line with the given columns
	/// </summary>
	public void Set(int startLine, int startColumn, int endLine, int endColumn)
	{
		Set(
			new CursorPosition(startLine, startColumn, panel.Document.Lines),
			new CursorPosition(endLine, endColumn, panel.Document.Lines),
			eCursorMode.Line);
	}

	/// <summary>
	/// Clears any existing selection and starts a new selection at the given cursor positions and mode
	/// </summary>
	public void Set(CursorPosition _p0, CursorPosition _p1, eCursorMode _type = eCursorMode.Line)
	{
		// Equal positions would make an empty selection, so the selection is cancelled instead.
		if (_p0 == _p1)
		{
			Cancel();
			return;
		}

		AnchorStart = _p0;
		AnchorEnd = _p1;
		Type = _type;
		Active = true;
		isDirty = true;
		Refresh();
	}

	/// <summary>
	/// Cancels any existing selection
	/// </summary>
	public void Cancel()
	{
		if (Active)
		{
			// The selection is only marked dirty if it was active, so cancelling an inactive
			// selection does not raise OnSelectionChanged.
			isDirty = true;
		}

		Active = false;
		SelectionSpans.Clear();
		Refresh();
	}

	/// <summary>
	/// Returns the number of lines covered by the selection.
	/// If nothing is selected, will return 0.
	/// </summary>
	public int GetLineCount()
	{
		GetLineRange(out _, out var lines);
		return lines;
	}

	public void GetLineRange(out int _lineFrom, out int _lineCount)
	{
		_lineFrom = _lineCount = 0;
		if (SelectionSpans.Count > 0)
		{
			_lineFrom = SelectionSpans[0].Line; // First Line
			_lineCount = 1;

			if (SelectionSpans.Count > 1) // If more than one, then it is also multiline
			{
				var last = SelectionSpans[^1].Line;
				// Spans are in line order, so the count runs from the first line to the last.
				// Spans on lines 3 and 7 give 5, even though a line-mode selection stores only two
				// spans.
				_lineCount = (last - _lineFrom) + 1;
			}
		}
	}

	private void CalculateSpans()
	{
		SelectionSpans.Clear();

		var doc = panel.Document;
		var lineFrom = AnchorStart.Line;
		var lineTo = AnchorEnd.Line;
		
		// Single line is the same between all modes
		if (lineFrom == lineTo)
		{
			int from, to;
			if (AnchorStart.Column < AnchorEnd.Column)
			{
				from = AnchorStart.Column;
				to = AnchorEnd.Column;
			}
			else
			{
				from = AnchorEnd.Column;
				to = AnchorStart.Column;
			}

			if (to - from > 0)
			{
				// Create a single span from this
				var span = new LineSpan(lineFrom, from, to - from);
				SelectionSpans.Add(span);
			}
		}
		else if (Type == eCursorMode.Line)
		{
			// Swap so anchorStart is always before anchorEnd
			CursorPosition anchorStart, anchorEnd;
			if (lineFrom < lineTo)
			{
				anchorStart = AnchorStart;
				anchorEnd = AnchorEnd;
			}
			else
			{
				anchorStart = AnchorEnd;
				anchorEnd = AnchorStart;
			}

			// Line mode stores only the first and last lines: the first runs from its column to
			// the end of the line, the last from column 0. Lines in between are implied, not
			// stored.
			var lineLen = doc.Lines[anchorStart.Line].Length;
			SelectionSpans.Add(new LineSpan(anchorStart.Line, anchorStart.Column, lineLen - anchorStart.Column));
			SelectionSpans.Add(new LineSpan(anchorEnd.Line, 0, anchorEnd.Column));
		}
		else if (Type == eCursorMode.Box)
		{
			int yOffsetMin, yOffsetMax;
			if (AnchorStart.Line < AnchorEnd.Line)
			{
				yOffsetMin = AnchorStart.Line;
				yOffsetMax = AnchorEnd.Line;
			}
			else
			{
				yOffsetMin = AnchorEnd.Line;
				yOffsetMax = AnchorStart.Line;
			}
			
			int xOffsetMin, xOffsetMax;
			// Box edges are measured in pixels and not columns, because the same column can sit at
			// different x positions on lines with ligatures or different glyph widths.
			var x0 = doc.Lines[AnchorStart.Line].Visual.GetXOffsetFromColumn(AnchorStart.Column);
			var x1 = doc.Lines[AnchorEnd.Line].Visual.GetXOffsetFromColumn(AnchorEnd.Column);
			if (x0 <= x1)
			{
				xOffsetMin = (int)x0;
				xOffsetMax = (int)x1;
			}
			else
			{
				xOffsetMin = (int)x1;
				xOffsetMax = (int)x0;
			}

			for (int y = yOffsetMin; y <= yOffsetMax;)
			{
				var visual = doc.Lines[y].Visual;
				var start = visual.GetColumnFromXOffset(xOffsetMin);
				var end = visual.GetColumnFromXOffset(xOffsetMax);
				
				LineSpan span;
				if (end >= start)
				{
					span = new LineSpan(y, start, end - start);
				}
				else
				{
					span = new LineSpan(y, end, start - end);
				}
				SelectionSpans.Add(span);

				// Stepping by NearestLineOutsideRegion skips lines hidden inside folded regions.
				// When it returns the same line there is no line below, and the loop ends.
				var next = panel.Folding.NearestLineOutsideRegion(y, 1);
				if (next == y)
				{
					break;
				}
				y = next;
			}
		}

		// If we have at least 1 span..
		if (SelectionSpans.Count > 0 && Type == eCursorMode.Line)
		{
			// If the last line of the selection is inside a folded region, we need to include all the visible region.
			// If the region is collapsed, it means zero columns will get deleted, resulting to unintuitive behaviour.
			// This extends the selection span so the entire region is visible by adding extra spans; this gives the
			// appreance of them being glued together, but the region should always be selected in its entireity to
			// avoid this
			var last = SelectionSpans[^1];
			Folding.Node? foldOfLast = panel.Folding.GetRegionAtLine(last.Line, false);
			if (foldOfLast is { IsCollapsed: true })
			{
				// The new end span covers the whole last line of the collapsed region, so the
				// whole region is deleted with the selection.
				var endLineLength = doc.Lines[foldOfLast.EndLine].Length;
				var newEndSpan = new LineSpan(foldOfLast.EndLine, 0, endLineLength);
				if (SelectionSpans.Count == 1)
				{
					// Add another span to enclose the collapsed region
					SelectionSpans.Add(newEndSpan);
				}
				else
				{
					// Otherwise we've got AT LEAST 2 lines, so replace the range
					SelectionSpans[^1] = newEndSpan;
				}
			}
		}
	}

	public string? GetSelectionText()
	{
		if (!Active || SelectionSpans.Count <= 0)
		{
			return null;
		}

		var sb = new StringBuilder();
		
		var doc = panel.Document.Lines;
		
		if (Type == eCursorMode.Line)
		{
			var span = SelectionSpans[0];
			// SafeSubstring returns an empty string rather than throwing when a span now runs past
			// the line after an edit.
			string str = SafeSubstring(doc[span.Line].Text, span.Start, span.Length);
			sb.Append(str);
			if (SelectionSpans.Count > 1)
			{
				sb.AppendLine();
				var lastSpan = SelectionSpans[^1];
				// Lines between the first and last spans are copied whole, because line mode never
				// stores spans for them.
				for (int idx = span.Line + 1; idx < lastSpan.Line; idx++)
				{
					sb.AppendLine(doc[idx].Text);
				}
				
				str = SafeSubstring(doc[lastSpan.Line].Text, lastSpan.Start, lastSpan.Length);
				sb.Append(str);
			}
		}
		else if (Type == eCursorMode.Box)
		{
			for (int idx = 0; idx < SelectionSpans.Count; idx++)
			{
				var span = SelectionSpans[idx];
				var line = doc[span.Line].Text;
				// Box spans may reach past the end of a short line, so start and length are
				// clamped to the text. On a 3-character line a span at 5 gives an empty string.
				var start = Math.Min(span.Start, line.Length);
				var len = Math.Min(span.Length, line.Length - start);
				string str = line.Substring(start, len);
				sb.Append(str);
				
				if (idx < SelectionSpans.Count - 1)
				{
					sb.AppendLine();
				}
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Expects valid spans. Active is cleared first, but the spans stay in place and are still read
	/// below.
	/// </summary>
	internal bool Delete()
	{
		var buffer = panel.Document.Lines;
		
		Active = false;
		if (Type == eCursorMode.Line)
		{
			var s0 = SelectionSpans[0];
			buffer.Delete(s0.Line, s0.Start, s0.Length);
			if (SelectionSpans.Count > 1)
			{
				// Last
				var s01 = SelectionSpans[^1];
				// The last line is changed before the middle lines are deleted, so its line number
				// s01.Line is still correct when this runs.
				buffer.Delete(s01.Line, s01.Start, s01.Length);

				int numBetween = (s01.Line - s0.Line) + 1;
				if (numBetween > 2)
				{
					// lines in middle: [first + 1 .. last - 1]
					buffer.DeleteLines(s0.Line + 1, numBetween - 2);
				}

				// Joining must come after both partial deletes and the middle line removal, so
				// that s0.Line + 1 is then the remainder of the last line.
				buffer.JoinLines(s0.Line); // Must do last
			}

			panel.Cursor.Set(SelectionSpans[0].Line, SelectionSpans[0].Start, Type);
		}
		else
		{
			CursorPosition cursor = panel.Cursor.AsPositionSnapshot();
			
			// Child cursors are copied out first, because the list is cleared and rebuilt once the
			// columns have been moved.
			List<CursorPosition> children = panel.Cursor.Children.ToList();
			foreach (var span in SelectionSpans)
			{
				buffer.Delete(span.Line, span.Start, span.Length);

				// Find any child with this line, and update its column to the start of the span
				var child = children.FirstOrDefault(x => x.Line == span.Line);
				if (child != null)
				{
					child.Column = span.Start;
				}

				if (cursor.Line == span.Line)
				{
					cursor.Column = span.Start;
				}
			}

			// Move cursor only on the same line as the selection end (preserves column while typing)
			panel.Cursor.Set(cursor.Line, cursor.Column, Type);

			// Restore the cursors, and add back any others
			panel.Cursor.ClearChildren();
			foreach (var child in children)
			{
				panel.Cursor.AddChild(child.Line, child.Column);
			}
		}
		return true;
	}

	internal bool IsPositionInSelection(int charPos, int line)
	{
		if (!IsValid())
		{
			return false;
		}

		GetLineRange(out var lineFrom, out var lineCount);

		if (line >= lineFrom && line < (lineFrom + lineCount)) // Multiline
		{
			if (Type == eCursorMode.Line)
			{
				var first = SelectionSpans[0];
				var last = SelectionSpans[^1];
				
				if (line == first.Line)
				{
					// On the first line of a multi-line selection, everything from Start to the
					// end of the line is inside. A single-line span includes its End column.
					if (charPos >= first.Start && (SelectionSpans.Count > 1 || charPos <= first.End)) // End <=
						return true;
				}
				else if (line == last.Line)
				{
					if (charPos <= last.End)
						return true;
				}
				else
				{
					return true;
				}
			}
			else if(Type == eCursorMode.Box)
			{
				foreach (var span in SelectionSpans)
				{
					if (line == span.Line &&
					    charPos >= span.Start &&
					    charPos <= span.End)
					{
						return true;
					}
				}
			}
		}
		
		return false;
	}

	/// <summary>
	/// On undo the selection is rebuilt from the anchor to the cursor as it was before the edit. On
	/// redo it runs from the cursor after the edit back to the anchor, using the mode recorded
	/// after the edit.
	/// </summary>
	public void Restore(TextEditInfo editInfo, bool bUndo)
	{
		ArgumentNullException.ThrowIfNull(editInfo);

		if (editInfo.CursorMode == eCursorMode.None)
		{
			// There was no selection when the edit was made
			Cancel();
		}
		else
		{
			if (bUndo)
			{
				Set(editInfo.SelectionAnchor, editInfo.CursorStart, editInfo.CursorMode);
			}
			else
			{
				Set(editInfo.CursorEnd, editInfo.SelectionAnchor, editInfo.PostOpCursorMode);
			}
		}
	}

	public void SetLines(int _lineFrom, int _lineTo)
	{
		// Make a selection from the start of the current line down to the end of the given line
		CursorPosition start = new CursorPosition(_lineFrom, 0, panel.Document.Lines);
		
		var endOfLine = panel.Document.Lines[_lineTo].Length;
		CursorPosition end = new CursorPosition(_lineTo, endOfLine, panel.Document.Lines);
		
		// Always makes a line mode selection, whatever the current selection Type is.
		Set(start, end, eCursorMode.Line);
		
		panel.Cursor.Set(_lineTo, endOfLine, eCursorMode.Line);
	}

	/// <summary>
	/// When the document is changed, check if the selection is now past the end; if so, cancel the selection (i.e. if test deleted)
	/// </summary>
	private void Selection_OnDocumentChanged(Document doc, int startline, int startcolumn, int endline, int endcolumn, string text)
	{
		if (!IsValid())
		{
			return;
		}

		var area = GetSelectionArea();
		var lineCount = panel.Document.Lines.Count;
		
		// If the end line or column of the selection is past the end of the document now, then cancel the selection
		if (area.End.Line >= lineCount || (area.End.Line == lineCount - 1 && area.End.Column > panel.Document.Lines[lineCount - 1].Length))
		{
			Cancel();
		}
	}

	private static string SafeSubstring(string value, int offset, int length)
	{
		// A negative or empty result length falls through to an empty string rather than throwing.
		length = Math.Min(length, value.Length - offset);
		if (offset >= 0 && length > 0)
		{
			return value.Substring(offset, length);
		}

		return "";
	}


	/// <summary>
	/// The area of the current selection (i.e. start and end)
	/// </summary>
	public CursorPosition AnchorStart { get; private set; }

	/// <summary>
	/// The location where the cursor was when this selection was ended (either explicitly or by a new cursor position)
	/// </summary>
	public CursorPosition AnchorEnd { get; private set; }

	public bool Active { get; private set; }

	/// <summary>
	/// The cursor mode when the current selection was started
	/// </summary>
	public eCursorMode Type { get; private set; }

	public WeakEventStruct<Action> OnSelectionChanged = new WeakEventStruct<Action>();

	/// <summary>
	/// Rendering objects relative to the selection, which are usually start/end of
	/// line segments; 1st and last elements should be at the same index
	/// </summary>
	public List<LineSpan> SelectionSpans { get; }

	private bool isDirty = false;
	private readonly TextEditorPanel panel;
}

public class SelectionArea
{
	public CursorPosition Start;
	public CursorPosition End;

	public SelectionArea(CursorPosition _start, CursorPosition _end)
	{
		Start = _start;
		End = _end;
	}
}
