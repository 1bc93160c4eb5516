/*
 * Tracks a text editor panel's primary caret plus secondary child carets, moving them by absolute
 * position or by line and column deltas and raising OnCursorMoved when a move or edit changes a
 * position. Set clamps to the document unless in box mode; Move passes each caret to MovePosition,
 * which wraps at line ends, skips folded regions, keeps a remembered visual column for vertical
 * moves, and in multi-document mode hands the caret to the neighbouring editor in the window.
 * ApplyEdit runs an edit at every caret and shifts the other carets that lie after it. A static
 * history shared by all cursors and cleared when a project closes holds resource-and-position
 * snapshots for back and forward navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.Text;

namespace SolbeTec.TextEditor2
{
	public sealed class Cursor
	{
		/// <summary>
		/// One navigation history entry: the resource that was open and a copy of the primary caret
		/// position at that time.
		/// </summary>
		private sealed record HistoricPosition(
			SolbeTec.Resources.ResourceBase Resource,
			CursorPosition Cursor);

		public int Line { get => cursorPosition.Line; private set => cursorPosition.Line = value; }
		public int Column { get => cursorPosition.Column; private set => cursorPosition.Column = value; }
		public int Character => cursorPosition.Character;
		public IReadOnlyList<CursorPosition> Children => children;
		/// <summary>
		/// The primary caret; Line and Column read and write straight through it.
		/// </summary>
		private readonly CursorPosition cursorPosition;
		/// <summary>
		/// Secondary carets; AddChild refuses positions equal to the primary caret or to an
		/// existing child.
		/// </summary>
		private readonly List<CursorPosition> children;
		/// <summary>
		/// Remembered visual x coordinate so vertical moves return to the same visual column after
		/// passing shorter lines; -1 until the first Set or horizontal move.
		/// </summary>
		private float targetVisualColumn;
		private readonly TextEditorPanel panel;
		public WeakEventStruct<CursorMovedCallback> OnCursorMoved = new();

		private Selection Selection => panel.Selection;
		private Document Document => panel.Document;

		/// <summary>
		/// Shared by every Cursor instance; HistoryIndex counts entries up to and including the
		/// current one, so History[HistoryIndex - 1] is the current entry.
		/// </summary>
		private static readonly List<HistoricPosition> History = [];
		private static int HistoryIndex = 0;

		public Cursor(TextEditorPanel panel)
		{
			this.panel = panel ?? throw new ArgumentNullException(nameof(panel));
			cursorPosition = new(0, 0, Document.Lines);
			children = new();
			targetVisualColumn = -1;

			Document.OnDocumentChanged.DoEveryTime(Cursor_OnDocumentChanged);
		}

		static Cursor()
		{
			History.Clear();
			HistoryIndex = 0;
			IDE.OnProjectClosed.DoEveryTime(() =>
			{
				History.Clear();
				HistoryIndex = 0;
			});
		}

		/// <summary>
		/// A line or column of -1 keeps the current value. Outside box mode the position is
		/// clamped, e.g. column 99 on a line of length 10 becomes 10, and all children are dropped;
		/// box mode allows positions past the text and keeps the children.
		/// </summary>
		public void Set(int line, int column, eCursorMode cursorMode = eCursorMode.Line)
		{
			int prevLine = Line, prevColumn = Column;

			if (line == -1) line = Line;
			if (column == -1) column = Column;

			if (cursorMode != eCursorMode.Box)
			{
				line = Math.Clamp(line, 0, Document.Lines.Count - 1);
				column = Math.Clamp(column, 0, Document.Lines[line].Length);
			}

			Line = line;
			Column = column;


			// Refreshing the remembered visual column here makes the next vertical move start from
			// the newly set column.
			panel.LineColumnToXy(line, column, out targetVisualColumn, out float _);

			if (cursorMode != eCursorMode.Box)
			{
				children.Clear();
			}

			if (prevLine != Line || prevColumn != Column)
			{
				OnCursorMoved.Throw(panel, new CursorMovedArgs(Line, Column, eCursorMoveType.Default));
			}
		}

		/// <summary>
		/// Returns null instead of adding when the position is already taken, so callers must
		/// handle a null result.
		/// </summary>
		public CursorPosition AddChild(int line, int column)
		{
			if ((line == Line && column == Column) ||
				children.Any(x => x.Line == line && x.Column == column))
			{
				return null;
			}

			CursorPosition newPosition = new(line, column, Document.Lines);
			children.Add(newPosition);

			return newPosition;
		}

		public void RemoveChild(CursorPosition position)
		{
			children.Remove(position);
		}

		/// <summary>
		/// Rebuilds the children as one caret per line from startLine toward endLine, leaving
		/// endLine itself to the primary caret. The column on endLine is turned into a visual x,
		/// and each line converts that x back using its own second coordinate from LineColumnToXy.
		/// When startLine equals endLine no children are added.
		/// </summary>
		public void ExtendBox(int startLine, int endLine, int column)
		{
			ClearChildren();

			panel.LineColumnToXy(endLine, column, out float targetVirtualColumn, out _);

			if (startLine < endLine)
			{
				for (int line = startLine;line < endLine;line++)
				{
					panel.LineColumnToXy(line, 0, out _, out float virtualEndOfLine);
					panel.XyToLineColumn(targetVirtualColumn, virtualEndOfLine, out _, out int boxColumn);
					AddChild(line, boxColumn);
				}
			}
			else
			{
				for (int line = startLine;line > endLine;line--)
				{
					panel.LineColumnToXy(line, 0, out _, out float virtualEndOfLine);
					panel.XyToLineColumn(targetVirtualColumn, virtualEndOfLine, out _, out int boxColumn);
					AddChild(line, boxColumn);
				}
			}
		}

		public void ClearChildren()
		{
			children.Clear();
		}

		/// <summary>
		/// In box mode only the primary caret moves by the deltas; the children are then rebuilt as
		/// a box from the first child's line, or, if there is no child yet, a first child is placed
		/// at the line the caret left, at its new column.
		/// </summary>
		public void Move(int lineDelta, int columnDelta, eCursorMode cursorMode = eCursorMode.Line, eCursorMoveType moveType = eCursorMoveType.Default)
		{
			int prevLine = Line, _ = Column;

			MovePosition(cursorPosition, lineDelta, columnDelta, moveType);

			if (cursorMode != eCursorMode.Box)
			{
				foreach (CursorPosition position in children)
				{
					MovePosition(position, lineDelta, columnDelta, moveType);
				}
			}
			else
			{
				if (Children.Count > 0)
				{
					CursorPosition initial = Children[0];
					ExtendBox(initial.Line, Line, Column);
				}
				else
				{
					AddChild(prevLine, Column);
				}
			}
		}

		private void MovePosition(CursorPosition pos, int lineDelta, int columnDelta, eCursorMoveType moveType)
		{
			int prevLine = pos.Line, prevColumn = pos.Column;

			if (columnDelta != 0)
			{
				var line = Document.Lines[pos.Line];
				int cols = line.Visual.Columns;
				// The normalised column can fall below zero or past the line's visual column
				// count; both cases wrap to a neighbouring line below.
				pos.Column = line.Visual.GetNormalizedColumn(prevColumn, columnDelta);
				if (pos.Column < 0)
				{
					// At column 0 of the first line, or during column selection, the caret stays
					// at 0; otherwise it goes to the end of the previous line by forcing a line
					// move of -1.
					if (pos.Line == 0 || Selection.IsColumnSelect())
					{
						pos.Column = 0;
					}
					else
					{
						pos.Column = Document.Lines[pos.Line - 1].Visual.Columns;
						lineDelta = -1;
					}
				}
				else if (pos.Column > cols && !Selection.IsColumnSelect())
				{
					// Past the end of the last line the caret stops at the end; on other lines it
					// wraps to column 0 of the next line by forcing a line move of +1.
					if (pos.Line >= (Document.Lines.Count - 1))
					{
						pos.Column = cols;
					}
					else
					{
						pos.Column = 0;
						lineDelta = 1;
					}
				}

				panel.LineColumnToXy(pos.Line, pos.Column, out targetVisualColumn, out var _);
			}

			if (lineDelta != 0)
			{
				// Any movement up or down from any cursor position with no other modifier
				// will move between documents when "MultiDocumentMode" is enabled.
				int windowIndex = panel.Window.Editors.IndexOf(panel);
				// With MaintainViewOffset, crossing is allowed only toward an editor that exists
				// in that direction; other move types allow both directions.
				bool allowUp, allowDown;
				if (TextEditorPanel.Options.MultiDocumentMode)
				{
					if (moveType == eCursorMoveType.MaintainViewOffset)
					{
						allowUp = windowIndex > 0;
						allowDown = windowIndex < (panel.Window.Editors.Count - 1);
					}
					else
					{
						allowUp = allowDown = true;
					}
				}
				else
				{
					allowUp = allowDown = false;
				}

				// Skips folded regions, then clamps. If the result is still the current line, the
				// caret is at a document edge, and only that case counts as crossing to another
				// editor.
				int nextLine = Document.Folding.NearestLineOutsideRegion(pos.Line, lineDelta);
				nextLine = Math.Clamp(nextLine, 0, Document.Lines.Count - 1);

				bool crossingDown = allowDown && nextLine == pos.Line && lineDelta > 0;
				bool crossingUp = allowUp && nextLine == pos.Line && lineDelta < 0;

				if (columnDelta == 0)
				{
					// The primary caret uses the remembered visual column; a child uses the visual
					// column of its own current position.
					float visualColumn = targetVisualColumn;
					if (!ReferenceEquals(pos, cursorPosition))
						panel.LineColumnToXy(pos.Line, pos.Column, out visualColumn, out _);
					panel.LineColumnToXy(nextLine, 0, out _, out float virtualEndOfLine);
					panel.XyToLineColumn(visualColumn, virtualEndOfLine, out _, out int column);
					pos.Line = nextLine;

					if (Selection.IsColumnSelect())
					{
						pos.Column = column;
					}
					else
					{
						int lineLength = Document.Lines[pos.Line].Length;
						// Crossing down puts the caret at the end of the line; otherwise a column
						// past the line end is clamped, e.g. column 12 on a line of length 8 gives
						// 8.
						pos.Column = (crossingDown || column > lineLength) ? lineLength : column;
					}
				}
				else
				{
					pos.Line = nextLine;
				}

				if (crossingUp)
				{
					// Places the other editor's caret on its last line at the same visual column,
					// copies the remembered column so further vertical moves keep it, focuses that
					// editor and raises its own moved event.
					var prev = windowIndex == -1 ? null : panel.Window.Editors[MathHelper.Wrap(windowIndex - 1, 0, panel.Window.Editors.Count)];
					if (prev is not null && panel != prev)
					{
						if (prev is TextEditorPanel prevEditor)
						{
							int lastLine = prevEditor.Document.Lines.Count - 1;
							prevEditor.LineColumnToXy(lastLine, 0, out _, out float virtualEndOfLine);
							prevEditor.XyToLineColumn(targetVisualColumn, virtualEndOfLine, out _, out int column);
							prevEditor.Cursor.Set(lastLine, column, eCursorMode.Line);
							prevEditor.Cursor.targetVisualColumn = targetVisualColumn;
							IDE.WindowManager.SetFocus(prev, true);
							if (prevEditor != panel)
							{
								prevEditor.Cursor.OnCursorMoved.Throw(prevEditor, new CursorMovedArgs(lastLine, column, moveType));
							}
						}
					}
				}
				else if (crossingDown)
				{
					// Mirror of the upward case: the next editor's caret goes to its first line at
					// the same visual column.
					var next = windowIndex == -1 ? null : panel.Window.Editors[MathHelper.Wrap(windowIndex + 1, 0, panel.Window.Editors.Count)];
					if (next is not null && panel != next)
					{
						if (next is TextEditorPanel nextEditor)
						{
							int firstLine = 0;
							nextEditor.LineColumnToXy(firstLine, 0, out _, out float virtualEndOfLine);
							nextEditor.XyToLineColumn(targetVisualColumn, virtualEndOfLine, out _, out int column);
							nextEditor.Cursor.Set(firstLine, column, eCursorMode.Line);
							nextEditor.Cursor.targetVisualColumn = targetVisualColumn;
							IDE.WindowManager.SetFocus(next, true);
							if (nextEditor != panel)
							{
								nextEditor.Cursor.OnCursorMoved.Throw(nextEditor, new CursorMovedArgs(firstLine, column, moveType));
							}
						}
					}
				}
			}

			// Raised with the caller's move type so listeners can decide how to scroll.
			if (prevLine != pos.Line || prevColumn != pos.Column)
			{
				OnCursorMoved.Throw(panel, new CursorMovedArgs(pos.Line, pos.Column, moveType));
			}
		}

		/// <summary>
		/// Writes at HistoryIndex, appending a slot when the index is at the end, then advances the
		/// index past the new entry.
		/// </summary>
		public void PushHistory()
		{
			HistoricPosition prev = new(Document.Link.Resource, AsPositionSnapshot());
			if (HistoryIndex >= History.Count)
				History.Add(null);
			History[HistoryIndex++] = prev;
		}

		/// <summary>
		/// Needs at least two entries behind the index. Example: with 3 entries and index 3, the
		/// index becomes 2 and History[1] is opened; if the resource has no text editor panel the
		/// method returns without moving any caret.
		/// </summary>
		public void MoveToPreviousHistory()
		{
			if (History.Count <= 1 || HistoryIndex <= 1) return;

			--HistoryIndex;
			HistoricPosition target = History[HistoryIndex - 1];

			var workspace = DocumentWorkspaceManager.OpenExistingOrNew(target.Resource);
			if (workspace != null)
			{
				var editor = workspace.GetPanelForAsset<TextEditorPanel>(target.Resource);
				if (editor == null)
					return;

				editor.Cursor.Set(
					target.Cursor.Line,
					target.Cursor.Column,
					eCursorMode.Line);
			}
		}

		/// <summary>
		/// Example: with 3 entries and index 2, the index becomes 3 and History[2] is opened;
		/// nothing happens once the index reaches the count.
		/// </summary>
		public void MoveToNextHistory()
		{
			if (HistoryIndex >= History.Count) return;

			++HistoryIndex;
			HistoricPosition target = History[HistoryIndex - 1];

			var workspace = DocumentWorkspaceManager.OpenExistingOrNew(target.Resource);
			if (workspace != null)
			{
				var editor = workspace.GetPanelForAsset<TextEditorPanel>(target.Resource);
				if (editor == null)
					return;

				editor.Cursor.Set(
					target.Cursor.Line,
					target.Cursor.Column,
					eCursorMode.Line);
			}
		}

		/// <summary>
		/// A record copy, so later moves of the primary caret do not change the returned snapshot.
		/// </summary>
		public CursorPosition AsPositionSnapshot()
		{
			return cursorPosition with { };
		}

		/// <summary>
		/// Undo restores the start position and pre-edit children, redo the end position and
		/// post-edit children. Set comes first because outside box mode it clears children; they
		/// are then re-added through AddChild, which drops duplicates.
		/// </summary>
		public void Restore(TextEditInfo editInfo, bool bUndo)
		{
			if (editInfo is null)
			{
				throw new ArgumentNullException(nameof(editInfo));
			}

			if (bUndo)
			{
				Set(editInfo.CursorStart.Line, editInfo.CursorStart.Column, editInfo.CursorMode);
				ClearChildren();
				foreach (var position in editInfo.PreCursorChildren)
				{
					AddChild(position.Line, position.Column);
				}
			}
			else
			{
				Set(editInfo.CursorEnd.Line, editInfo.CursorEnd.Column, editInfo.PostOpCursorMode);
				ClearChildren();
				foreach (var position in editInfo.PostCursorChildren)
				{
					AddChild(position.Line, position.Column);
				}
			}
		}

		/// <summary>
		/// Raises the moved event without changing the position, letting listeners scroll to the
		/// caret.
		/// </summary>
		public void ScrollToCursor(eCursorMoveType moveType = eCursorMoveType.CentreInView)
		{
			OnCursorMoved.Throw(panel, new CursorMovedArgs(Line, Column, moveType));
		}

		/// <summary>
		/// Subscribed in the constructor for every document change; the body does nothing.
		/// </summary>
		private void Cursor_OnDocumentChanged(Document doc, int startline, int startcolumn, int endline, int endcolumn, string text)
		{
		}

		/// <summary>
		/// Does nothing on a read-only document. The operation runs at the primary caret, the
		/// remembered visual column is refreshed, then it runs at each child in list order.
		/// </summary>
		public void ApplyEdit(Action<CursorPosition> operation)
		{
			if (operation is null)
			{
				throw new ArgumentNullException(nameof(operation));
			}

			if (Document.Lines.ReadOnly) return;

			DoOperation(cursorPosition);
			panel.LineColumnToXy(cursorPosition.Line, cursorPosition.Column, out targetVisualColumn, out _);
			for (int i = 0;i < Children.Count;i++)
			{
				DoOperation(Children[i]);
			}

			void DoOperation(CursorPosition position)
			{
				int prevLine = position.Line, prevColumn = position.Column;
				operation(position);

				if (prevLine != position.Line || prevColumn != position.Column)
				{
					OnCursorMoved.Throw(panel, new CursorMovedArgs(position.Line, position.Column, eCursorMoveType.Default));
					// The moved caret's line and column change, used to shift the other children
					// that lie after its old position.
					int dlinePos = position.Line - prevLine;
					int dcolPos = position.Column - prevColumn;
					for (int i = 0;i < Children.Count;i++)
					{
						var child = Children[i];

						bool childMoved;
						// After an edit, carets later on the same line shift by the column and line
						// change, and carets on later lines shift by the line change. Example: inserting 3
						// characters at column 5 moves a child at column 9 on that line to 12.
						if (ReferenceEquals(child, position))
						{
							childMoved = false;
						}
						else if (child.Line == prevLine && child.Column > prevColumn)
						{
							child.Line += dlinePos;
							child.Column += dcolPos;
							childMoved = true;
						}
						else if (dlinePos != 0 && child.Line > prevLine)
						{
							child.Line += dlinePos;
							childMoved = true;
						}
						else
						{
							childMoved = false;
						}

						if (childMoved)
						{
							OnCursorMoved.Throw(panel, new CursorMovedArgs(child.Line, child.Column, eCursorMoveType.Default));
						}
					}
				}
			}
		}
	}
}
