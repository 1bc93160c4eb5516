/*
 * Snapshots cursor and selection state around a buffer edit so it can be put back on undo or redo.
 * The constructor copies the state before the edit. End must be called after the edit to copy the
 * post-edit state, fetch the buffer's change info and raise its edit-complete event for that line
 * range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.TextEditor2.Text;

public sealed class TextEditInfo
{
	public TextEditInfo
	(
		TextBuffer buffer,
		bool appendable,
		Selection selection,
		Cursor cursor
	)
	{
		this.buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
		
		Appendable = appendable;
		
		this.selection = selection ?? throw new ArgumentNullException(nameof(selection));
		this.cursor = cursor ?? throw new ArgumentNullException(nameof(cursor));

		if (selection.IsValid())
		{
			CursorMode = selection.Type;
			// The with expression copies the position, so later moves of the live anchor leave
			// this snapshot unchanged.
			SelectionAnchor = selection.AnchorStart with { }; // Copy
		}
		else
		{
			// SelectionAnchor stays unset here; Selection.Restore checks for None and cancels
			// instead of reading it.
			CursorMode = eCursorMode.None;
		}

		CursorStart = cursor.AsPositionSnapshot();

		var children = new List<CursorPosition>(cursor.Children.Count);
		foreach (var child in cursor.Children)
		{
			children.Add(child with { }); // Copy
		}
		PreCursorChildren = children;
		PostCursorChildren = [];
	}

	public void End()
	{
		CursorEnd = cursor.AsPositionSnapshot();
		PostOpCursorMode = selection.IsValid() ? selection.Type : eCursorMode.None;

		var children = new List<CursorPosition>(cursor.Children.Count);
		foreach (var child in cursor.Children)
		{
			children.Add(child with { });
		}

		PostCursorChildren = children;

		// The event is raised only when the buffer returns change info.
		ChangeInfo = buffer.GetChangeInfo();
		if (ChangeInfo != null)
		{
			buffer.OnEditComplete.Throw(null, ChangeInfo.LineFrom, ChangeInfo.LineTo);
		}
	}

	public CursorPosition CursorStart { get; }

	/// <summary>
	/// Unset until End runs; Selection.Restore uses it as the selection start when redoing.
	/// </summary>
	public CursorPosition CursorEnd { get; set; }

	/// <summary>
	/// Selection.Restore pairs this with CursorStart on undo and with CursorEnd on redo.
	/// </summary>
	public CursorPosition SelectionAnchor { get; }

	public IReadOnlyList<CursorPosition> PreCursorChildren { get; }

	public IReadOnlyList<CursorPosition> PostCursorChildren { get; private set; }

	public TextChangeInfo? ChangeInfo { get; private set; }

	/// <summary>
	/// The cursor mode when this edit was created
	/// </summary>
	public eCursorMode CursorMode { get => (eCursorMode)cursorMode; set => cursorMode = (byte)value; }

	/// <summary>
	/// The cursor mode to restore after this edit is undone
	/// </summary>
	public eCursorMode PostOpCursorMode { get => (eCursorMode)postOpCursorMode; set => postOpCursorMode = (byte)value; }

	public bool Appendable { get => appendable != 0; set => appendable = (byte)(value ? 1 : 0); }

	/// <summary>
	/// Backing bytes for the two mode properties, cast to and from eCursorMode.
	/// </summary>
	private byte cursorMode;
	private byte postOpCursorMode;
	private byte appendable;
	
	private readonly Selection selection;
	private readonly Cursor cursor;
	private readonly TextBuffer buffer;
}
