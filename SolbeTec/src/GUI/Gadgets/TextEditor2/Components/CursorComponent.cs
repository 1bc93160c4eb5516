/*
 * Drives the panel's caret and selection. It turns key presses, mouse clicks, drags and double or
 * triple clicks into Cursor and Selection changes, draws the carets and selection highlights, and
 * scrolls the panel to follow the caret. The keyboard and mouse handlers go through the
 * MoveCursor* helpers and SetCursorPosition, which wrap each move in Selection.Begin and
 * Selection.Update. Cursor_OnCursorMoved is subscribed in the constructor and removed in Destroy;
 * it restarts the blink phase, scrolls the view and expands folded regions around the target line.
 * Mouse down, move and up share state: the click counter, the drag flags, the SelectionTransformer
 * and the out-of-bounds tick handler.
 */
using TextUtil = FendaRen.Text.TextUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.TextEditor2;
using static SolbeTec.TextEditor2.Folding;
using SolbeTec.TextEditor2.Text;
using SolbeTec.Timers;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

/// <summary>
/// Component with Priority -99 that owns caret blinking, caret and selection rendering, and
/// keyboard and mouse navigation for a single TextEditorPanel.
/// </summary>
public sealed class CursorComponent : TextEditorComponent
{
	/// <summary>
	/// Callback that may rewrite a target line and column in place before SetCursorPosition applies
	/// them. SelectWord and SelectLine use it to snap drag positions to word or line boundaries.
	/// </summary>
	public delegate void SelectionTransformerDelegate(ref int line, ref int column);

	private const float BlinkTime = 500f;

	/// <summary>
	/// Looked up lazily on the first cursor move. Its Height is subtracted when scrolling upward so
	/// the sticky header does not cover the caret line.
	/// </summary>
	private StickyHeaderComponent stickyHeaderComponent;

	/// <summary>
	/// Blink timer. It is built with a 500 ms value and a callback that toggles cursorTimer, is
	/// started in the constructor and is stopped in Destroy.
	/// </summary>
	private readonly DranoTor timer;

	/// <summary>
	/// Set when a single left click lands inside an existing selection and drag-and-drop is
	/// allowed. While set, mouse moves only reposition the caret as a drop marker, and OnMouseUp
	/// performs the move.
	/// </summary>
	private bool isDraggingSelection;

	/// <summary>
	/// Captured at mouse down from the box modifier. Later drag steps pass it to SetCursorPosition
	/// as extendBox.
	/// </summary>
	private bool isBoxSelecting;

	/// <summary>
	/// True from a left mouse down until mouse up, or until a move event reports the left button
	/// released. Drag selection only proceeds while this is true.
	/// </summary>
	private bool isLeftClickHeld;

	/// <summary>
	/// Screen position of the last left click. IsPositionValidMultipleClick compares the next click
	/// against it to decide whether the click counts as a double or triple click.
	/// </summary>
	private int multipleLeftClickMouseX;

	private int multipleLeftClickMouseY;

	/// <summary>
	/// Time of the previous left click, starting at DateTime.MinValue so the first click never
	/// counts as a repeat.
	/// </summary>
	private DateTime prevClickUtcTs;

	/// <summary>
	/// Cycles 0, 1, 2 for single, double and triple clicks, then wraps back to 0 on a fourth fast
	/// click.
	/// </summary>
	private int clickCount;

	/// <summary>
	/// Last mouse position seen by OnMouseMove, used to ignore move events that did not change the
	/// integer position.
	/// </summary>
	private int prevMouseX;

	private int prevMouseY;

	/// <summary>
	/// Visibility used on the previous blink step, so a re-render is requested only when visibility
	/// actually changes.
	/// </summary>
	private bool wasDrawingCursor;

	/// <summary>
	/// Blink phase. Values below 500 show the caret. The callback alternates it between 0 and 500,
	/// and while the application is in the background it pins it at 1000, which keeps the caret
	/// hidden.
	/// </summary>
	private float cursorTimer;

	/// <summary>
	/// Non-null while the out-of-bounds auto-scroll handler is registered; holds the time of the
	/// last step it applied.
	/// </summary>
	private DateTime? selectionTickTs;

	public override int Priority => -99;

	public SelectionTransformerDelegate SelectionTransformer { get; set; }

	public CursorComponent(TextEditorPanel panel)
		: base(panel)
	{
		// The handler is removed again in Destroy, so every constructed component must be
		// destroyed to stop receiving cursor moves.
		Panel.Cursor.OnCursorMoved.DoEveryTime(Cursor_OnCursorMoved);
		prevClickUtcTs = DateTime.MinValue;
		clickCount = 0;
		timer = new DranoTor(true, 500f, delegate
		{
			// Each tick adds 500 and wraps at 1000, so from 0 the sequence is 500, 0, 500 and so
			// on. In the background the value is forced to 1000, which is never below 500.
			cursorTimer = (DesktopManager.IsApplicationBackground() ? 1000f : ((cursorTimer + 500f) % 1000f));
			bool drawCursor = Panel.Focused && cursorTimer < 500f;
			if (drawCursor != wasDrawingCursor)
			{
				Panel.RequireRender = true;
			}
			wasDrawingCursor = drawCursor;
		});
		timer.Start();
	}

	/// <summary>
	/// Undoes the constructor: it unsubscribes the cursor-moved handler and stops the blink timer.
	/// </summary>
	public override void Destroy()
	{
		Panel.Cursor.OnCursorMoved.Remove(Cursor_OnCursorMoved);
		timer.Stop();
	}

	public override void Render(TimeSpan deltaTime, rect contentArea, VirtualPage page)
	{
		float x = contentArea.x;
		float y = contentArea.y;
		// Draws selections first and carets on top, all relative to the content area origin.
		var theme = TextEditorPanel.Theme;
		Colour colour = theme.TmTheme.Selection;
		// When the panel lacks focus or the application is in the background, the selection alpha
		// is scaled to 75% on a new Colour built from the theme value, not on the theme's own
		// object.
		if (!Panel.Focused || DesktopManager.IsApplicationBackground())
		{
			colour = new Colour(colour);
			colour.alphaf *= 0.75f;
		}
		RenderSelections(x, y, Selection, colour, page);
		// Same visibility test as the blink callback. The main caret and every child caret of a
		// multi-cursor are drawn together, so they blink in step.
		if (Panel.Focused && cursorTimer < 500f)
		{
			DrawCursor(Cursor.Line, Cursor.Column, page, contentArea, theme.TmTheme.Caret);
			int i = 0;
			for (int count = Cursor.Children.Count; i < count; i++)
			{
				var myCursor = Cursor.Children[i];
				DrawCursor(myCursor.Line, myCursor.Column, page, contentArea, theme.TmTheme.Caret);
			}
		}
	}

	/// <summary>
	/// Returns true when the key was handled and false so other handlers can take it. Named hotkeys
	/// are tested first, in order, so a bound shortcut wins over the raw arrow-key handling below.
	/// </summary>
	public override bool OnKeyDown(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat)
	{
		bool isMac = global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS;
		bool ctrlDown = (modifiers & (KeyModifiers.LeftControl | KeyModifiers.RightControl)) != 0;
		bool shiftDown = (modifiers & (KeyModifiers.LeftShift | KeyModifiers.RightShift)) != 0;
		bool altDown = (modifiers & (KeyModifiers.LeftAlt | KeyModifiers.RightAlt)) != 0;
		bool cmdDown = isMac && (modifiers & (KeyModifiers.LeftMeta | KeyModifiers.RightMeta)) != 0;
		// Maps modifiers to a selection mode. On macOS, Ctrl+Shift gives a box selection and Shift
		// alone a line selection; elsewhere Alt gives a box selection and Shift a line selection.
		// None means a plain move.
		eCursorMode cursorMode = eCursorMode.None;
		if (isMac)
		{
			if (ctrlDown && shiftDown)
			{
				cursorMode = eCursorMode.Box;
			}
			else if (shiftDown)
			{
				cursorMode = eCursorMode.Line;
			}
		}
		else if (altDown)
		{
			cursorMode = eCursorMode.Box;
		}
		else if (shiftDown)
		{
			cursorMode = eCursorMode.Line;
		}
		if (Hotkey.IsPressed("TextCursorDocStart"))
		{
			MoveCursorDocStart(cursorMode);
		}
		else if (Hotkey.IsPressed("TextCursorAllDocsStart"))
		{
			MoveCursorAllDocsStart(cursorMode);
		}
		else if (Hotkey.IsPressed("TextCursorHome"))
		{
			MoveCursorHome(cursorMode);
		}
		else if (Hotkey.IsPressed("TextCursorDocEnd"))
		{
			MoveCursorDocEnd(cursorMode);
		}
		else if (Hotkey.IsPressed("TextCursorAllDocsEnd"))
		{
			MoveCursorAllDocsEnd(cursorMode);
		}
		else if (Hotkey.IsPressed("TextCursorEnd"))
		{
			MoveCursorEnd(cursorMode);
		}
		else if (Hotkey.IsPressed("TextCursorPageUp"))
		{
			MoveCursorPageUp(cursorMode);
		}
		else if (Hotkey.IsPressed("TextCursorPageDown"))
		{
			MoveCursorPageDown(cursorMode);
		}
		else if (Hotkey.IsPressed("MoveToNextHistory"))
		{
			Cursor.MoveToNextHistory();
		}
		else if (Hotkey.IsPressed("MoveToPreviousHistory"))
		{
			Cursor.MoveToPreviousHistory();
		}
		else if (Hotkey.IsPressed("Select All"))
		{
			SelectAll();
		}
		else if (Hotkey.IsPressed("Cancel"))
		{
			// With no child carets and no active selection there is nothing to dismiss, so Escape
			// is left unhandled for other components.
			if (Cursor.Children.Count == 0 && !Selection.Active)
			{
				return false;
			}
			DismissMultiCursor();
			Selection.Cancel();
			Panel.DirtyLayout();
		}
		else if (key == Key.Left)
		{
			// Word jumps use Alt on macOS and Ctrl elsewhere. On macOS, Cmd+Left goes to line
			// start, and Alt+Ctrl places carets at every occurrence of the selection.
			bool moveByWord = (isMac ? altDown : ctrlDown);
			bool altCtrlDown = altDown && ctrlDown;
			if (isMac && cmdDown)
			{
				MoveCursorHome(cursorMode);
			}
			else if (altCtrlDown)
			{
				InsertMultiCursorAtSelection(insertToRight: false);
			}
			else if (moveByWord)
			{
				MoveCursorWordLeft(cursorMode);
			}
			else
			{
				MoveCursorLeft(cursorMode);
			}
		}
		else if (key == Key.Right)
		{
			bool moveByWord = (isMac ? altDown : ctrlDown);
			bool altCtrlDown = altDown && ctrlDown;
			if (isMac && cmdDown)
			{
				MoveCursorEnd(cursorMode);
			}
			else if (altCtrlDown)
			{
				InsertMultiCursorAtSelection(insertToRight: true);
			}
			else if (moveByWord)
			{
				MoveCursorWordRight(cursorMode);
			}
			else
			{
				MoveCursorRight(cursorMode);
			}
		}
		else if (key == Key.Up)
		{
			// Alt alone switches to the neighbouring document panel, and Alt with Ctrl (Cmd on
			// macOS) jumps between folding regions. Shift disables both, so Shift+Alt+Up falls
			// through to a box-selection move.
			bool switchPanel = (isMac ? (!shiftDown && !cmdDown && altDown) : (!shiftDown && !ctrlDown && altDown));
			bool jumpRegion = (isMac ? (!shiftDown && cmdDown && altDown) : (!shiftDown && ctrlDown && altDown));
			if (switchPanel)
			{
				MoveCursorToPanel(next: false);
			}
			else if (jumpRegion)
			{
				MoveCursorToRegion(next: false);
			}
			else
			{
				// Holding Ctrl keeps the caret's on-screen offset by scrolling the view together
				// with the move.
				MoveCursorUp(cursorMode, ctrlDown ? eCursorMoveType.MaintainViewOffset : eCursorMoveType.Default);
			}
		}
		else if (key == Key.Down)
		{
			bool switchPanel = (isMac ? (!shiftDown && !cmdDown && altDown) : (!shiftDown && !ctrlDown && altDown));
			bool jumpRegion = (isMac ? (!shiftDown && cmdDown && altDown) : (!shiftDown && ctrlDown && altDown));
			if (switchPanel)
			{
				MoveCursorToPanel(next: true);
			}
			else if (jumpRegion)
			{
				MoveCursorToRegion(next: true);
			}
			else
			{
				MoveCursorDown(cursorMode, ctrlDown ? eCursorMoveType.MaintainViewOffset : eCursorMoveType.Default);
			}
		}
		else
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Only button bits 1, 2 and 4 trigger handling. Clicks inside the gutter, left of GutterWidth
	/// plus the horizontal scroll, are ignored here.
	/// </summary>
	public override void OnMouseDown(float mousex, float mousey, eMouseButtons buttons)
	{
		if (((uint)buttons & 7u) == 0)
		{
			return;
		}
		if (mousex < Panel.HorizontalScrollValue + Panel.GutterWidth)
		{
			return;
		}
		// Modifier state arrives as extra bits in the button mask: 0x10 for Shift, which wins and
		// gives line mode, and 0x20 for box mode. Either bit makes the click extend the existing
		// selection.
		bool keyBox = ((uint)buttons & 0x20u) != 0;
		bool keyShift = ((uint)buttons & 0x10u) != 0;
		eCursorMode cursorMode = (keyShift ? eCursorMode.Line : (keyBox ? eCursorMode.Box : eCursorMode.None));
		bool leftButton = ((uint)buttons & 1u) != 0;
		bool rightButton = ((uint)buttons & 2u) != 0;
		bool extendSelection = ((uint)buttons & 0x30u) != 0;
		// Clamping Y to the document's pixel height makes a click below the last line resolve to
		// the last line. The column is left unclamped so positions past the line end survive.
		mousey = Math.Min(mousey, Panel.LineHeight * (float)Panel.Document.Lines.Count);
		Panel.XyToLineColumn(mousex, mousey, out var line, out var column, clampColumn: false);
		if (leftButton)
		{
			DateTime utcNow = DateTime.UtcNow;
			// A click counts as a repeat only when it comes within 250 ms of the previous one and
			// within the scaled 10-pixel tolerance; otherwise the count restarts at 0.
			if (prevClickUtcTs != DateTime.MinValue && (utcNow - prevClickUtcTs).TotalMilliseconds < 250 && IsPositionValidMultipleClick())
			{
				clickCount = (clickCount + 1) % 3;
			}
			else
			{
				clickCount = 0;
			}
			prevClickUtcTs = utcNow;
			multipleLeftClickMouseX = DesktopManager.MouseX;
			multipleLeftClickMouseY = DesktopManager.MouseY;
			isLeftClickHeld = true;
			// A plain single click inside the selection starts a drag-and-drop instead of moving
			// the caret. The move is resolved in OnMouseUp.
			if (TextEditorPanel.Options.AllowSelectionDragAndDrop && clickCount == 0 && !keyShift && Selection.IsPositionInSelection(column, line))
			{
				isDraggingSelection = true;
				return;
			}
			// A double click relies on the first click having already placed the caret, because
			// SelectWord reads Cursor.Line and Cursor.Character. The guard on Selection.IsValid
			// keeps a double click that lands on an existing selection from re-selecting.
			if (clickCount == 1 && !Selection.IsValid())
			{
				SelectWord();
				return;
			}
			// A triple click follows the double click's word selection, so a valid selection is
			// expected here before the whole line is selected.
			if (clickCount == 2 && Selection.IsValid())
			{
				SelectLine();
				return;
			}
		}
		// A right click inside the selection leaves the caret and selection untouched, so
		// context-menu actions still apply to the selected text.
		if (leftButton || (rightButton && !Selection.IsPositionInSelection(column, line)))
		{
			isBoxSelecting = cursorMode == eCursorMode.Box;
			SetCursorPosition(line, column, cursorMode, extendSelection);
		}
	}

	/// <summary>
	/// Ends any drag. It clears the word or line snapping transformer and stops the out-of-bounds
	/// auto-scroll, then completes a pending drag-and-drop move.
	/// </summary>
	public override void OnMouseUp(float mousex, float mousey, eMouseButtons buttons)
	{
		SelectionTransformer = null;
		isLeftClickHeld = false;
		WindowManager.OnPreProcess.Remove(Selection_OutOfBounds_OnTick);
		selectionTickTs = null;
		if (isDraggingSelection && Selection.IsValid())
		{
			mousey = Math.Min(mousey, Panel.LineHeight * (float)Panel.Document.Lines.Count);
			Panel.XyToLineColumn(mousex, mousey, out var line, out var column, clampColumn: true);
			// Dropping back inside the selection is treated as a click: the selection is dropped
			// and the caret placed at the release point.
			if (Selection.IsPositionInSelection(column, line))
			{
				Selection.Cancel();
				Cursor.Set(line, column);
			}
			else
			{
				string selectionText = Selection.GetSelectionText();
				SelectionArea selectionArea = Selection.GetSelectionArea();
				// The caret is moved to the selection end before BeginEdit is handed the cursor.
				// Both the insert and the delete happen between BeginEdit and End.
				Cursor.Set(selectionArea.End.Line, selectionArea.End.Column);
				SolbeTec.TextEditor2.Text.TextEditInfo textEditInfo = Document.Lines.BeginEdit(false, Selection, Cursor);
				// When the drop target lies before the selection, the selection is deleted first,
				// because inserting first would shift the selection's own position. When the
				// target lies below, the text is inserted first so that the target position is
				// still valid.
				if (line < selectionArea.Start.Line || (line == selectionArea.Start.Line && column < selectionArea.Start.Column))
				{
					Selection.Delete();
					Document.Lines.Insert2(line, column, selectionText);
				}
				else
				{
					Document.Lines.Insert2(line, column, selectionText);
					Selection.Delete();
				}
				textEditInfo.End();
				// The selection's line and column extents are used to reselect the moved text at
				// its new place. For example, dragging (5,2)-(5,8) to (2,4) gives movedColumns 6,
				// so the new selection is (2,4)-(2,10) with the caret at (2,10).
				int movedLines = selectionArea.End.Line - selectionArea.Start.Line;
				int movedColumns = selectionArea.End.Column - selectionArea.Start.Column;
				if (line < selectionArea.Start.Line || (line == selectionArea.Start.Line && column < selectionArea.Start.Column))
				{
					Selection.Set(line, column, line + movedLines, column + movedColumns);
					Cursor.Set(line + movedLines, column + movedColumns);
				}
				else
				{
					// For a drop after the original text, the new selection is anchored to the
					// drop position and ends at the original end column.
					Selection.Set(line - movedLines, column, line, selectionArea.End.Column);
					Cursor.Set(line, selectionArea.End.Column);
				}
			}
		}
		isDraggingSelection = false;
	}

	public override void OnMouseMove(float mousex, float mousey, eMouseButtons buttons)
	{
		int mouseX = (int)mousex;
		int mouseY = (int)mousey;
		bool leftButtonDown = ((uint)buttons & 1u) != 0;
		// The hold flag is cleared if a move reports the left button up, which covers a release
		// that happened without a mouse-up reaching this component.
		isLeftClickHeld &= leftButtonDown;
		if (isLeftClickHeld && isDraggingSelection)
		{
			Panel.XyToLineColumn(mousex, mousey, out var line, out var column, clampColumn: false);
			// During drag-and-drop the caret only follows the pointer as the drop position; the
			// selection is left unchanged.
			Cursor.Set(line, column);
		}
		else if (isLeftClickHeld && !selectionTickTs.HasValue && (mouseX != prevMouseX || mouseY != prevMouseY))
		{
			bool keyShift = ((uint)buttons & 0x10u) != 0;
			if (Panel.Window.AbsoluteClipRect.Contains(DesktopManager.MouseX, DesktopManager.MouseY))
			{
				Panel.XyToLineColumn(mousex, mousey, out var line, out var column, clampColumn: false);
				// Line mode is used with Shift, otherwise Box mode is passed, and extendBox comes
				// from the modifier state captured at mouse down.
				SetCursorPosition(line, column, keyShift ? eCursorMode.Line : eCursorMode.Box, extendSelection: true, isBoxSelecting);
			}
			else
			{
				// Once the pointer leaves the window's clip rect, selection extension moves to a
				// per-frame pre-process handler. This lets the view keep scrolling even when no
				// further move events arrive.
				WindowManager.OnPreProcess.DoEveryTime(Selection_OutOfBounds_OnTick);
				selectionTickTs = DateTime.UtcNow;
			}
		}
		prevMouseX = mouseX;
		prevMouseY = mouseY;
	}

	/// <summary>
	/// Auto-scroll step while a drag selection is outside the window. It unregisters itself when
	/// the left button is released or when the pointer comes back inside.
	/// </summary>
	private void Selection_OutOfBounds_OnTick(TimeSpan delta)
	{
		if (!selectionTickTs.HasValue || !DesktopManager.MouseButtons.HasFlag(eMouseButtons.Left))
		{
			WindowManager.OnPreProcess.Remove(Selection_OutOfBounds_OnTick);
			selectionTickTs = null;
			return;
		}
		bool keyShift = ((uint)DesktopManager.MouseButtons & 0x10u) != 0;
		rect absoluteClipRect = Panel.Window.AbsoluteClipRect;
		int mouseX = DesktopManager.MouseX;
		int mouseY = DesktopManager.MouseY;
		float distanceY = 0f;
		float distanceX = 0f;
		// Vertical distance takes priority. Horizontal distance is only used when the pointer is
		// level with the window, and it is signed (negative on the left).
		if (absoluteClipRect.bottom < (float)mouseY)
		{
			distanceY = (float)mouseY - absoluteClipRect.bottom;
		}
		else if (absoluteClipRect.top > (float)mouseY)
		{
			distanceY = absoluteClipRect.top - (float)mouseY;
		}
		else if (absoluteClipRect.left > (float)mouseX)
		{
			distanceX = (float)mouseX - absoluteClipRect.left;
		}
		else if (absoluteClipRect.right < (float)mouseX)
		{
			distanceX = (float)mouseX - absoluteClipRect.right;
		}
		else
		{
			// Pointer is back inside, so the handler stops. Both distances are still 0, so the
			// return below happens before selectionTickTs.Value would be read.
			WindowManager.OnPreProcess.Remove(Selection_OutOfBounds_OnTick);
			selectionTickTs = null;
		}
		float stepsOutside;
		if (distanceY != 0f)
		{
			stepsOutside = distanceY / Panel.LineHeight;
		}
		else
		{
			if (!(distanceX != 0f))
			{
				return;
			}
			stepsOutside = distanceX / TextEditorPanel.Theme.SpaceWidth;
		}
		// The further outside, the faster it steps. For example, 3 lines below gives 1000 - 600 =
		// 400 ms between steps, and 5 or more lines gives the 1 ms floor.
		float stepIntervalMs = Math.Max(1f, 1000f - stepsOutside * 200f);
		DateTime utcNow = DateTime.UtcNow;
		TimeSpan timeSpan = utcNow - selectionTickTs.Value;
		// Steps are timed from the previous step, or from when the handler was registered.
		// selectionTickTs is reset after each applied step.
		if (!(timeSpan.TotalMilliseconds < (double)stepIntervalMs))
		{
			// The mouse is read in screen coordinates and converted to panel-relative coordinates,
			// because no move event supplies local ones here.
			Panel.Layout.ConvertScreenPositionToRelative(DesktopManager.MouseX, DesktopManager.MouseY, out var absoluteChildX, out var absoluteChildY);
			Panel.XyToLineColumn(absoluteChildX, absoluteChildY, out var line, out var column);
			SetCursorPosition(line, column, keyShift ? eCursorMode.Line : eCursorMode.Box, extendSelection: true, isBoxSelecting);
			selectionTickTs = utcNow;
		}
	}

	/// <summary>
	/// Adds a Navigate submenu whose items call the same history, panel and region navigation used
	/// by the keyboard handler, plus go-to-line and go-to-type actions.
	/// </summary>
	public override void OnBuildEditMenu(List<ContextMenuItem> entries)
	{
		entries.Add(new ContextMenuItem("TextEditor_Navigate", null, null, null, disabled: false, 0)
		{
			SubMenu = new List<ContextMenuItem>
			{
				new ContextMenuItem("TextEditor_Navigate_Backward", Cursor.MoveToPreviousHistory, "MoveToPreviousHistory"),
				new ContextMenuItem("TextEditor_Navigate_Forward", Cursor.MoveToNextHistory, "MoveToNextHistory"),
				new ContextMenuItem(null, null),
				new ContextMenuItem("TextEditor_Navigate_GoToLine", delegate
				{
					Panel.GetComponent<GoToLineComponent>()?.ShowDialog();
				}, "GoToLine"),
				new ContextMenuItem("TextEditor_Navigate_GoToType", delegate
				{
					Command.execute("goto_type");
				}, "GoToType"),
				new ContextMenuItem(null, null),
				new ContextMenuItem("TextEditor_Navigate_NextDocument", delegate
				{
					MoveCursorToPanel(next: true);
				}, "NextDocument"),
				new ContextMenuItem("TextEditor_Navigate_PreviousDocument", delegate
				{
					MoveCursorToPanel(next: false);
				}, "PreviousDocument"),
				new ContextMenuItem("TextEditor_Navigate_NextRegion", delegate
				{
					MoveCursorToRegion(next: true);
				}, "NextRegion"),
				new ContextMenuItem("TextEditor_Navigate_PreviousRegion", delegate
				{
					MoveCursorToRegion(next: false);
				}, "PreviousRegion")
			}
		});
	}

	public override void OnBuildContextMenu(List<ContextMenuItem> entries)
	{
		entries.Add(new ContextMenuItem("TextEditor_SelectAll", SelectAll, "Select All", null, disabled: false, 104));
	}

	/// <summary>
	/// Keeps the caret visible after any move. It restarts the blink phase, scrolls vertically
	/// according to the move type, scrolls horizontally to the caret column, and expands folded
	/// regions around the target line.
	/// </summary>
	private void Cursor_OnCursorMoved(TextEditorPanel _doc, CursorMovedArgs args)
	{
		if (stickyHeaderComponent == null)
		{
			stickyHeaderComponent = Panel.GetComponent<StickyHeaderComponent>();
		}
		// Virtual lines count only visible, unfolded lines. If either the target or the current
		// caret line is outside the page around the target, both are resolved against a page
		// covering the whole document.
		VirtualPage virtualPage = Document.Folding.ResolveVirtualPage(args.Line, Panel.LinesPerPage);
		int targetVirtualLine = virtualPage.ToVirtualLine(args.Line);
		int cursorVirtualLine = virtualPage.ToVirtualLine(Cursor.Line);
		if (cursorVirtualLine == -1 || targetVirtualLine == -1)
		{
			VirtualPage wholeDocumentPage = Document.Folding.ResolveVirtualPage(0, Document.Lines.Count);
			targetVirtualLine = wholeDocumentPage.ToVirtualLine(args.Line);
			cursorVirtualLine = wholeDocumentPage.ToVirtualLine(Cursor.Line);
		}
		// Setting the phase to 500 means the elapse callback's +500 mod 1000 step lands on 0, so
		// the caret is shown immediately after the move. Reset then restarts the blink interval.
		cursorTimer = 500f;
		timer.OnElapse.Throw();
		timer.Reset();
		rect relativeClipRect = Panel.Window.ScrollPanel.RelativeClipRect;
		// A zero-height clip rect means the panel has no visible area yet, so both scroll
		// adjustments are skipped.
		bool clipHasHeight = relativeClipRect.h != 0f;
		if (clipHasHeight)
		{
			float scrollTarget;
			// Scroll offset at which this panel's top meets the top of the enclosing scroll panel.
			// The panel's own offset inside the scroll panel is included, so stacked editors
			// scroll correctly.
			float scrollBase = Panel.Layout.AbsoluteParentPosition.y - Panel.Window.ScrollPanel.Layout.AbsoluteParentPosition.y + Panel.VerticalScrollValue;
			if (args.CursorMoveType == eCursorMoveType.MaintainViewOffset)
			{
				// Moves the view by the same number of lines the caret moves, so the caret stays
				// at the same screen row.
				scrollTarget = scrollBase + (float)(targetVirtualLine - cursorVirtualLine) * Panel.LineHeight;
			}
			else if ((uint)(args.CursorMoveType - 2) <= 1u)
			{
				if (args.CursorMoveType == eCursorMoveType.CentreInView)
				{
					// Puts the target about half a page from the top. For example, target 100 with
					// 40 lines per page gives min(81, 99) = 81 as the first visible line.
					int firstVisibleLine = Math.Min(targetVirtualLine - Panel.LinesPerPage / 2 + 1, targetVirtualLine - 1);
					scrollTarget = scrollBase + (float)firstVisibleLine * Panel.LineHeight;
				}
				else
				{
					// Leaves two lines of context above the target, with the first line clamped at
					// 0.
					int firstVisibleLine = Math.Max(targetVirtualLine - 2, 0);
					scrollTarget = scrollBase + (float)firstVisibleLine * Panel.LineHeight;
				}
			}
			else
			{
				// Default case: scroll only as far as needed to bring the caret row fully on
				// screen, and leave the view alone if it is already visible.
				float caretTop = scrollBase + (float)targetVirtualLine * Panel.LineHeight - Panel.VerticalScrollValue;
				float spaceBelowCaret = Panel.VerticalPageSize - (caretTop + Panel.LineHeight);
				if (targetVirtualLine == 0)
				{
					// On the first line, the preceding pad lines plus one more line are also
					// pulled into view.
					caretTop -= Panel.LineHeight * (float)TextEditorPanel.Options.PrecedingPadLines + Panel.LineHeight;
				}
				if (caretTop < 0f)
				{
					scrollTarget = Panel.VerticalScrollValue + caretTop;
				}
				else if (spaceBelowCaret < 0f)
				{
					scrollTarget = Panel.VerticalScrollValue - spaceBelowCaret;
				}
				else
				{
					scrollTarget = Panel.VerticalScrollValue;
				}
			}
			// Upward scrolls go further by the sticky header's height, so the target line is not
			// hidden beneath the header.
			if (scrollTarget < Panel.VerticalScrollValue)
			{
				scrollTarget -= stickyHeaderComponent.Height;
			}
			Panel.VerticalScrollValue = Math.Clamp(scrollTarget, 0f, Panel.Window.ScrollPanel.MaxVScroll);
		}
		if (clipHasHeight)
		{
			// Horizontal scroll works in content coordinates after the gutter and margin. It
			// scrolls left to the caret, or right just far enough to show it.
			float contentLeft = Panel.GutterWidth + TextEditorPanel.ContentAreaMargin;
			Panel.LineColumnToXy(args.Line, args.Column, out var localX, out var _);
			localX = Math.Max(0f, localX - contentLeft);
			float viewWidth = relativeClipRect.w;
			viewWidth = Panel.Layout.ConvertRelativeValueToChildSpace(viewWidth);
			float targetValue;
			if (localX < Panel.HorizontalScrollValue)
			{
				targetValue = localX;
			}
			else if (localX >= Panel.HorizontalScrollValue + viewWidth - contentLeft)
			{
				targetValue = localX - viewWidth + contentLeft;
			}
			else
			{
				targetValue = Panel.HorizontalScrollValue;
			}
			// While the child layout is dirty, the clamp against MaxHScroll waits for two
			// post-layout passes, so it reads the extent after layout has run again.
			if (Panel.Window.ChildLayoutDirty)
			{
				WindowManager.OnPostLayout.DoOnce(delegate
				{
					WindowManager.OnPostLayout.DoOnce(delegate
					{
						Panel.HorizontalScrollValue = Math.Clamp(targetValue, 0f, Panel.Window.ScrollPanel.MaxHScroll);
					});
				});
			}
			else
			{
				Panel.HorizontalScrollValue = Math.Clamp(targetValue, 0f, Panel.Window.ScrollPanel.MaxHScroll);
			}
		}
		// Walks outward from the innermost region at the target line, expanding each one. It stops
		// at a region that starts on the target line, since that region's header line is already
		// visible.
		for (Node regionAtLine = Document.Folding.GetRegionAtLine(args.Line); regionAtLine != null && regionAtLine.StartLine != args.Line; regionAtLine = regionAtLine.Parent)
		{
			regionAtLine.IsCollapsed = false;
		}
	}

	/// <summary>
	/// Caret height is one line. In overwrite mode the caret is 12 DPI-scaled pixels wide instead
	/// of 1.
	/// </summary>
	private void DrawCursor(int line, int column, VirtualPage page, rect contentArea, Colour caretColor)
	{
		float y = page.ToVirtualLine(line) * Panel.LineHeight;
		float xOffsetFromColumn = Document.Lines[line].Visual.GetXOffsetFromColumn(column);
		Scene.DrawQuad(contentArea.x + xOffsetFromColumn, contentArea.y + y, (Panel.OverwriteMode ? 12 : 1) * GUILayout.DPIPixelToScreenConversion, Panel.LineHeight, caretColor);
	}

	/// <summary>
	/// Draws selection highlights for the current page. Lines with a virtual line of -1 are folded
	/// out and skipped. Four blend states are saved first and restored at the end, because they are
	/// changed only for these quads.
	/// </summary>
	private void RenderSelections(float x, float y, Selection sel, Colour _colour, VirtualPage page)
	{
		sel.Refresh();
		if (!sel.IsValid())
		{
			return;
		}
		StateManager current = States.GetCurrent();
		uint savedAlphaFunc = current.GetRenderState(eRenderState.AlphaFunc);
		uint savedDestColourBlend = current.GetRenderState(eRenderState.DestColourBlend);
		uint savedSrcColourBlend = current.GetRenderState(eRenderState.SrcColourBlend);
		uint savedDestAlphaBlend = current.GetRenderState(eRenderState.DestAlphaBlend);
		States.Set(eRenderState.AlphaFunc, 4u);
		States.Set(eRenderState.DestColourBlend, 3u);
		States.Set(eRenderState.SrcColourBlend, 4u);
		States.Set(eRenderState.DestAlphaBlend, 3u);
		TextBuffer lines = Document.Lines;
		SolbeTec.TextEditor2.Document document = Document;
		float spaceWidth = TextEditorPanel.Theme.SpaceWidth;
		// Box selections have one span per line. Each span is drawn on its own, and zero-width
		// spans are skipped.
		if (sel.Type == eCursorMode.Box)
		{
			int i = 0;
			for (int count = sel.SelectionSpans.Count; i < count; i++)
			{
				LineSpan lineSpan = sel.SelectionSpans[i];
				if (lineSpan.Start == lineSpan.End)
				{
					continue;
				}
				int virtualLine = page.ToVirtualLine(lineSpan.Line);
				if (virtualLine != -1)
				{
					float startX = Document.Lines[lineSpan.Line].Visual.GetXOffsetFromColumn(lineSpan.Start);
					float endX = Document.Lines[lineSpan.Line].Visual.GetXOffsetFromColumn(lineSpan.End);
					float width = endX - startX + 1f;
					Scene.DrawQuad(x + startX, y + (float)virtualLine * Panel.LineHeight, width, Panel.LineHeight, _colour);
				}
			}
		}
		else
		{
			// Stream selections are drawn from the first and last spans, with every line in
			// between fully highlighted. Every document line is visited so folded lines can be
			// skipped through the page mapping.
			LineSpan firstSpan = sel.SelectionSpans[0];
			LineSpan lastSpan = sel.SelectionSpans[sel.SelectionSpans.Count - 1];
			int lineIndex = 0;
			int lineCount = lines.Count;
			while (lineIndex < lineCount)
			{
				int virtualLine = page.ToVirtualLine(lineIndex);
				if (virtualLine != -1)
				{
					if (lineIndex == firstSpan.Line)
					{
						int startX = (int)Document.Lines[firstSpan.Line].Visual.GetXOffsetFromColumn(firstSpan.Start);
						int width = (int)Document.Lines[firstSpan.Line].Visual.GetXOffsetFromColumn(firstSpan.End) - startX;
						// When the selection continues past the first line, or is empty there, one
						// space width is added to show the selected line break.
						if (width == 0 || lastSpan.Line != firstSpan.Line)
						{
							width += (int)spaceWidth;
						}
						Scene.DrawQuad(x + (float)startX, y + (float)virtualLine * Panel.LineHeight, width + 1, Panel.LineHeight, _colour);
					}
					else if (lineIndex == lastSpan.Line)
					{
						// When the selection ends at or past the line's length, the highlight
						// starts at x 0. A span starting at column 0 uses its own start offset.
						int startX = ((lastSpan.End < document.Lines[lastSpan.Line].Length) ? ((int)Document.Lines[lastSpan.Line].Visual.GetXOffsetFromColumn(lastSpan.Start)) : 0);
						int endX = (int)Document.Lines[lastSpan.Line].Visual.GetXOffsetFromColumn(lastSpan.End);
						if (lastSpan.Start == 0 && startX > 0)
						{
							startX = (int)Document.Lines[lastSpan.Line].Visual.GetXOffsetFromColumn(lastSpan.Start);
						}
						int width = endX - startX;
						if (width != 0)
						{
							Scene.DrawQuad(x + (float)startX, y + (float)virtualLine * Panel.LineHeight, width + 1, Panel.LineHeight, _colour);
						}
					}
					else if (lineIndex > firstSpan.Line && lineIndex < lastSpan.Line)
					{
						// Middle lines are highlighted to their full text width plus one space for
						// the line break.
						int width = (int)Document.Lines[lineIndex].Visual.GetXOffsetFromColumn(document.Lines[lineIndex].Length) + (int)spaceWidth;
						Scene.DrawQuad(x, y + (float)virtualLine * Panel.LineHeight, width + 1, Panel.LineHeight, _colour);
					}
				}
				lineIndex++;
			}
		}
		States.Set(eRenderState.AlphaFunc, savedAlphaFunc);
		States.Set(eRenderState.DestAlphaBlend, savedDestAlphaBlend);
		States.Set(eRenderState.DestColourBlend, savedDestColourBlend);
		States.Set(eRenderState.SrcColourBlend, savedSrcColourBlend);
	}

	/// <summary>
	/// With a plain move over an active selection, the caret collapses to the selection start
	/// instead of stepping. Otherwise Begin records the anchor before the move and Update extends
	/// it after.
	/// </summary>
	private void MoveCursorLeft(eCursorMode cursorMode)
	{
		if (Selection.Active && cursorMode == eCursorMode.None)
		{
			SelectionArea selectionArea = Selection.GetSelectionArea();
			Cursor.Set(selectionArea.Start.Line, selectionArea.Start.Column);
			Selection.Cancel();
			return;
		}
		Selection.Begin(cursorMode);
		Cursor.Move(0, -1);
		Selection.Update(cursorMode);
	}

	private void MoveCursorRight(eCursorMode cursorMode)
	{
		if (Selection.Active && cursorMode == eCursorMode.None)
		{
			SelectionArea selectionArea = Selection.GetSelectionArea();
			Cursor.Set(selectionArea.End.Line, selectionArea.End.Column);
			Selection.Cancel();
			return;
		}
		Selection.Begin(cursorMode);
		Cursor.Move(0, 1);
		Selection.Update(cursorMode);
	}

	/// <summary>
	/// Up and down moves pass the mode and move type to Cursor.Move. The move type is read back in
	/// Cursor_OnCursorMoved to choose the scroll behaviour.
	/// </summary>
	private void MoveCursorUp(eCursorMode cursorMode, eCursorMoveType cursorMoveType)
	{
		Selection.Begin(cursorMode);
		Cursor.Move(-1, 0, cursorMode, cursorMoveType);
		Selection.Update(cursorMode);
	}

	private void MoveCursorDown(eCursorMode cursorMode, eCursorMoveType cursorMoveType)
	{
		Selection.Begin(cursorMode);
		Cursor.Move(1, 0, cursorMode, cursorMoveType);
		Selection.Update(cursorMode);
	}

	/// <summary>
	/// Smart Home toggles between the first non-whitespace character and column 0. For "    foo",
	/// the caret goes to 4, then to 0 on a second press.
	/// </summary>
	private void MoveCursorHome(eCursorMode _cursorMode)
	{
		Selection.Begin(_cursorMode);
		int homeColumn = TextUtil.FirstNonWhiteSpaceIndex(Document.Lines[Cursor.Line].Text);
		if (Cursor.Column == homeColumn)
		{
			homeColumn = 0;
		}
		Cursor.Set(Cursor.Line, homeColumn);
		Selection.Update(_cursorMode);
	}

	private void MoveCursorEnd(eCursorMode _cursorMode)
	{
		Selection.Begin(_cursorMode);
		// int.MaxValue as the column is used here and elsewhere to mean the far end of the line or
		// document.
		Cursor.Set(Cursor.Line, int.MaxValue);
		Selection.Update(_cursorMode);
	}

	/// <summary>
	/// Page Up can cross into another editor panel in the same window. The target pixel row is
	/// projected, and the panel containing it gets the focus and the caret.
	/// </summary>
	private void MoveCursorPageUp(eCursorMode _selType)
	{
		// With sticky headers enabled, this offset is negative (one line plus 4 scaled pixels).
		// The page jump is shortened by it, and the target row is shifted twice as far.
		float stickyHeaderOffset = (TextEditorPanel.Options.StickyHeaderForDocuments ? (0f - (Panel.LineHeight + 4f * GUILayout.DPIPixelToScreenConversion)) : 0f);
		TextEditorPanel textEditorPanel = Panel;
		int targetLine = textEditorPanel.Cursor.Line - textEditorPanel.LinesPerPage;
		float targetScroll = Panel.VerticalScrollValue - Panel.VerticalPageSize - stickyHeaderOffset;
		float absLineY = textEditorPanel.AbsoluteContentRect.y + (float)targetLine * textEditorPanel.LineHeight - stickyHeaderOffset * 2f;
		textEditorPanel = Panel.Window.Editors.OfType<TextEditorPanel>().FirstOrDefault((TextEditorPanel x) => x.AbsoluteContentRect.top <= absLineY && x.AbsoluteContentRect.bottom >= absLineY);
		if (textEditorPanel != null)
		{
			// First line visible in the target panel after the scroll. It is used to resolve the
			// projected row through the folding-aware virtual page into a physical line.
			int firstVisibleLine = Math.Max(0, (int)((Panel.Window.AbsoluteContentRect.y - textEditorPanel.AbsoluteContentRect.y - (Panel.VerticalScrollValue - targetScroll)) / textEditorPanel.LineHeight));
			float lineOffsetY = absLineY - textEditorPanel.AbsoluteContentRect.top;
			targetLine = Folding.ResolveVirtualPage(firstVisibleLine, textEditorPanel.LinesPerPage).ToPhysicalLine((int)(lineOffsetY / textEditorPanel.LineHeight));
			targetLine = Math.Clamp(targetLine, 0, Document.Lines.Count - 1);
			IDE.WindowManager.SetFocus(textEditorPanel, true);
			textEditorPanel.Selection.Begin(_selType);
			textEditorPanel.Cursor.Set(targetLine, 0);
			textEditorPanel.Selection.Update(_selType);
		}
		// The scroll is applied to this panel whether or not a target panel was found.
		Panel.VerticalScrollValue = Math.Clamp(targetScroll, 0f, Panel.Window.ScrollPanel.MaxVScroll);
	}

	private void MoveCursorPageDown(eCursorMode _selType)
	{
		float stickyHeaderOffset = (TextEditorPanel.Options.StickyHeaderForDocuments ? (0f - (Panel.LineHeight + 4f * GUILayout.DPIPixelToScreenConversion)) : 0f);
		TextEditorPanel textEditorPanel = Panel;
		int targetLine = textEditorPanel.Cursor.Line + textEditorPanel.LinesPerPage;
		float targetScroll = Panel.VerticalScrollValue + Panel.VerticalPageSize + stickyHeaderOffset;
		float absLineY = textEditorPanel.AbsoluteContentRect.y + (float)targetLine * textEditorPanel.LineHeight + stickyHeaderOffset;
		textEditorPanel = Panel.Window.Editors.OfType<TextEditorPanel>().FirstOrDefault((TextEditorPanel x) => x.AbsoluteContentRect.top <= absLineY && x.AbsoluteContentRect.bottom >= absLineY);
		if (textEditorPanel != null)
		{
			// Page Down resolves the target row directly with XyToLineColumn in the found panel,
			// which needs no virtual page of its own.
			textEditorPanel.XyToLineColumn(0f, absLineY - textEditorPanel.AbsoluteContentRect.top, out targetLine, out var _);
			IDE.WindowManager.SetFocus(textEditorPanel, true);
			textEditorPanel.Selection.Begin(_selType);
			textEditorPanel.Cursor.Set(targetLine, 0);
			textEditorPanel.Selection.Update(_selType);
		}
		Panel.VerticalScrollValue = Math.Clamp(targetScroll, 0f, Panel.Window.ScrollPanel.MaxVScroll);
	}

	private void MoveCursorDocStart(eCursorMode _selType)
	{
		Selection.Begin(_selType);
		Cursor.Set(0, 0);
		Selection.Update(_selType);
	}

	/// <summary>
	/// Focuses the first editor in the window and puts its caret at the start. The caret goes to
	/// the opposite end first, so the final Set is a real move even when the caret already sat at
	/// 0,0. The selection is not touched.
	/// </summary>
	private void MoveCursorAllDocsStart(eCursorMode _selType)
	{
		TextEditorPanel textEditorPanel = Panel.Window.Editors.OfType<TextEditorPanel>().FirstOrDefault();
		if (textEditorPanel != null)
		{
			IDE.WindowManager.SetFocus(textEditorPanel, true);
			textEditorPanel.Cursor.Set(int.MaxValue, int.MaxValue);
			textEditorPanel.Cursor.Set(0, 0);
		}
	}

	private void MoveCursorDocEnd(eCursorMode _selType)
	{
		Selection.Begin(_selType);
		Cursor.Set(int.MaxValue, int.MaxValue);
		Selection.Update(_selType);
	}

	/// <summary>
	/// Counterpart of MoveCursorAllDocsStart for the last editor in the window. The caret goes to
	/// 0,0 first and then to the end.
	/// </summary>
	private void MoveCursorAllDocsEnd(eCursorMode _selType)
	{
		TextEditorPanel textEditorPanel = Panel.Window.Editors.OfType<TextEditorPanel>().LastOrDefault();
		if (textEditorPanel != null)
		{
			IDE.WindowManager.SetFocus(textEditorPanel, true);
			textEditorPanel.Cursor.Set(0, 0);
			textEditorPanel.Cursor.Set(int.MaxValue, int.MaxValue);
		}
	}

	/// <summary>
	/// Returns at the document start. Otherwise it collapses a plain-move selection to its start,
	/// or steps back a token. At column 0 it first jumps to the end of the previous line.
	/// </summary>
	private void MoveCursorWordLeft(eCursorMode cursorMode)
	{
		if (Cursor.Line <= 0 && Cursor.Column <= 0)
		{
			return;
		}
		if (Selection.Active && cursorMode == eCursorMode.None)
		{
			SelectionArea selectionArea = Selection.GetSelectionArea();
			Cursor.Set(selectionArea.Start.Line, selectionArea.Start.Column);
			Selection.Cancel();
			return;
		}
		Selection.Begin(cursorMode);
		if (Cursor.Column <= 0)
		{
			Cursor.Set(Cursor.Line - 1, int.MaxValue);
		}
		TextBufferLine textBufferLine = Document.Lines[Cursor.Line];
		// Token search works on character indices, so the result is converted back to a visual
		// column before the caret is set.
		int tokenIndex = TextUtil.PreviousTokenIndex(textBufferLine.Text, Cursor.Character);
		int column = textBufferLine.Visual.CharacterIndexToColumn(tokenIndex);
		Cursor.Set(Cursor.Line, column);
		Selection.Update(cursorMode);
	}

	/// <summary>
	/// Mirror of MoveCursorWordLeft. It does nothing at the end of the last line and wraps to the
	/// start of the next line when at a line end.
	/// </summary>
	private void MoveCursorWordRight(eCursorMode cursorMode)
	{
		if (Cursor.Line == Document.Lines.Count - 1 && Cursor.Column >= Document.Lines[Cursor.Line].Visual.Columns)
		{
			return;
		}
		if (Selection.Active && cursorMode == eCursorMode.None)
		{
			SelectionArea selectionArea = Selection.GetSelectionArea();
			Cursor.Set(selectionArea.End.Line, selectionArea.End.Column);
			Selection.Cancel();
			return;
		}
		Selection.Begin(cursorMode);
		if (Cursor.Column >= Document.Lines[Cursor.Line].Visual.Columns)
		{
			Cursor.Set(Cursor.Line + 1, 0);
		}
		TextBufferLine textBufferLine = Document.Lines[Cursor.Line];
		int tokenIndex = TextUtil.NextTokenIndex(textBufferLine.Text, Cursor.Character);
		int column = textBufferLine.Visual.CharacterIndexToColumn(tokenIndex);
		Cursor.Set(Cursor.Line, column);
		Selection.Update(cursorMode);
	}

	/// <summary>
	/// Replaces the selection with a caret at every occurrence of its text in the document. With
	/// insertToRight each caret goes after the match, otherwise before it. For example, "ab" in
	/// "xabab" gives columns 3 and 5 with insertToRight, and 1 and 3 without.
	/// </summary>
	private void InsertMultiCursorAtSelection(bool insertToRight)
	{
		if (!Selection.IsValid())
		{
			return;
		}
		TextBuffer lines = Document.Lines;
		string selectionText = Selection.GetSelectionText();
		// Empty or whitespace-only selections are ignored, and the existing selection and carets
		// are left unchanged.
		if (string.IsNullOrWhiteSpace(selectionText))
		{
			return;
		}
		Selection.Cancel();
		Cursor.ClearChildren();
		bool placedMainCaret = false;
		for (int i = 0; i < lines.Count; i++)
		{
			// The first match becomes the main caret and every later match becomes a child caret.
			// The search resumes one character past each hit, so overlapping matches are found
			// too. Character indices are converted to visual columns.
			int matchIndex = lines[i].Text.IndexOf(selectionText, StringComparison.InvariantCulture);
			for (; matchIndex != -1; matchIndex = lines[i].Text.IndexOf(selectionText, matchIndex + 1, StringComparison.InvariantCulture))
			{
				int line = i;
				int column = lines[i].Visual.CharacterIndexToColumn(insertToRight ? (matchIndex + selectionText.Length) : matchIndex);
				if (!placedMainCaret)
				{
					Cursor.Set(line, column);
					placedMainCaret = true;
				}
				else
				{
					Cursor.AddChild(line, column);
				}
			}
		}
	}

	private void DismissMultiCursor()
	{
		Cursor.ClearChildren();
	}

	/// <summary>
	/// Focuses the next or previous editor in the window, wrapping into the list's range, and
	/// centres its caret. With one editor, the target is this panel and nothing happens.
	/// </summary>
	private void MoveCursorToPanel(bool next)
	{
		int panelIndex = Panel.Window.Editors.IndexOf(Panel);
		GUIBase targetEditor = ((panelIndex != -1) ? Panel.Window.Editors[Core.Utils.MathHelper.Wrap(panelIndex + ((!next) ? (-1) : 1), 0, Panel.Window.Editors.Count)] : null);
		if (targetEditor != null && Panel != targetEditor)
		{
			IDE.WindowManager.SetFocus(targetEditor, true);
			if (targetEditor is TextEditorPanel textEditor)
			{
				textEditor.Cursor.ScrollToCursor(eCursorMoveType.CentreInView);
			}
		}
	}

	/// <summary>
	/// Jumps to the start line of the next or previous folding region, keeping the current column.
	/// It does nothing when there is no such region.
	/// </summary>
	private void MoveCursorToRegion(bool next)
	{
		Node node = (next ? Folding.GetNextRegion(Cursor.Line) : Folding.GetPreviousRegion(Cursor.Line));
		if (node != null)
		{
			Cursor.Set(node.StartLine, Cursor.Column);
		}
	}

	/// <summary>
	/// Shared caret placement for mouse input. The SelectionTransformer runs before anything else,
	/// so the word or line snapping applies to every drag step.
	/// </summary>
	private void SetCursorPosition(int line, int column, eCursorMode cursorMode, bool extendSelection, bool extendBox = false)
	{
		if (!extendSelection && Selection.Active)
		{
			Selection.Cancel();
		}
		SelectionTransformer?.Invoke(ref line, ref column);
		int previousLine = Cursor.Line;
		int previousColumn = Cursor.Column;
		// A selection is started only when the position actually changes, so a shift click on the
		// caret's own spot creates no empty selection.
		if (extendSelection && !Selection.Active && (previousLine != line || previousColumn != column))
		{
			Selection.Begin(cursorMode);
		}
		Cursor.Set(line, column, cursorMode);
		// Box extension anchors on the first child caret. If there are no children yet, one is
		// added on the previous caret line at the new column, and later steps extend from it.
		if (extendBox)
		{
			if (Cursor.Children.Count > 0)
			{
				CursorPosition cursorPosition = Cursor.Children[0];
				Cursor.ExtendBox(cursorPosition.Line, line, column);
			}
			else
			{
				Cursor.AddChild(previousLine, column);
			}
		}
		if (extendSelection)
		{
			Selection.Update(cursorMode);
		}
	}

	/// <summary>
	/// Double-click handler. It selects the token under the caret and installs a
	/// SelectionTransformer so that dragging afterwards extends the selection in whole tokens.
	/// </summary>
	private void SelectWord()
	{
		int wordLine = Cursor.Line;
		TextBufferLine textBufferLine = Document.Lines[wordLine];
		int wordColumnStart = 0;
		int wordColumnEnd = 0;
		string token = TextUtil.GetTokenAtPosition(textBufferLine.Text, Cursor.Character, ref wordColumnStart, ref wordColumnEnd);
		wordColumnStart = textBufferLine.Visual.CharacterIndexToColumn(wordColumnStart);
		wordColumnEnd = textBufferLine.Visual.CharacterIndexToColumn(wordColumnEnd);
		if (token != null)
		{
			VisualLine visual = Document.Lines[wordLine].Visual;
			// When the token has positive width, the end column is advanced by one so the last
			// column is included. Otherwise the start is moved to the column just past the next
			// one's offset.
			if (visual.GetXOffsetFromColumn(wordColumnStart) < visual.GetXOffsetFromColumn(wordColumnEnd))
			{
				wordColumnEnd++;
			}
			else
			{
				wordColumnStart = Document.Lines[wordLine].Visual.GetColumnFromXOffset(Document.Lines[wordLine].Visual.GetXOffsetFromColumn(wordColumnStart + 1) + 1f);
			}
			Selection.Set(new CursorPosition(wordLine, wordColumnStart, Document.Lines), new CursorPosition(wordLine, wordColumnEnd, Document.Lines));
			// -1 is passed as the line, the same convention SelectLine uses.
			Cursor.Set(-1, wordColumnEnd);
		}
		// The transformer captures wordLine and the word's columns. It stays installed until
		// OnMouseUp clears it.
		Panel.GetComponent<CursorComponent>().SelectionTransformer = delegate(ref int _line, ref int _column)
		{
			int line = _line;
			TextBufferLine dragTextLine = Document.Lines[line];
			int columnStart = 0;
			int columnEnd = 0;
			string tokenAtPosition = TextUtil.GetTokenAtPosition(dragTextLine.Text, _column, ref columnStart, ref columnEnd);
			columnStart = dragTextLine.Visual.CharacterIndexToColumn(columnStart);
			columnEnd = dragTextLine.Visual.CharacterIndexToColumn(columnEnd);
			if (tokenAtPosition != null)
			{
				VisualLine dragVisual = dragTextLine.Visual;
				if (dragVisual.GetXOffsetFromColumn(columnStart) < dragVisual.GetXOffsetFromColumn(columnEnd))
				{
					columnEnd++;
				}
				else
				{
					columnStart = dragTextLine.Visual.GetColumnFromXOffset(dragTextLine.Visual.GetXOffsetFromColumn(columnStart + 1) + 1f);
				}
				// Snaps the drag column to the nearer edge of the token under the pointer. For
				// example, with the token at 20-26 and the pointer at 22, the midpoint is 23, so
				// the column snaps to 20.
				if (_column < columnStart + (columnEnd - columnStart) / 2)
				{
					_column = columnStart;
				}
				else
				{
					_column = columnEnd;
				}
				// Dragging before the original word reselects it reversed, end to start, and
				// dragging after it reselects it start to end. This way the double-clicked word
				// always stays inside the extended selection.
				if ((_line == wordLine && _column <= wordColumnStart) || _line < wordLine)
				{
					Selection.Set(new CursorPosition(wordLine, wordColumnEnd, Document.Lines), new CursorPosition(wordLine, wordColumnStart, Document.Lines));
				}
				else if ((_line == wordLine && _column >= wordColumnEnd) || _line > wordLine)
				{
					Selection.Set(new CursorPosition(wordLine, wordColumnStart, Document.Lines), new CursorPosition(wordLine, wordColumnEnd, Document.Lines));
				}
			}
		};
	}

	/// <summary>
	/// Triple-click handler. It selects the caret's whole line in line mode, from column 0 to the
	/// end, and installs a transformer for dragging.
	/// </summary>
	private void SelectLine()
	{
		Selection.Cancel();
		Cursor.Set(-1, 0);
		Selection.Begin(eCursorMode.Line);
		Cursor.Set(-1, int.MaxValue);
		Selection.Update(eCursorMode.Line);
		Panel.GetComponent<CursorComponent>().SelectionTransformer = delegate(ref int _line, ref int _column)
		{
			// Drags above the anchor line snap to column 0, and other drags snap to the line's
			// end, so only whole lines are added.
			if (Selection.IsValid())
			{
				if (_line < Selection.AnchorStart.Line)
				{
					_column = 0;
				}
				else
				{
					_column = Document.Lines[_line].Length;
				}
			}
		};
	}

	/// <summary>
	/// Selects from 0,0 to the end of the last line and puts the caret at the document end.
	/// </summary>
	private void SelectAll()
	{
		Selection.Set(new CursorPosition(0, 0, Document.Lines), new CursorPosition(Document.Lines.Count - 1, Document.Lines[Document.Lines.Count - 1].Length, Document.Lines));
		Cursor.Set(int.MaxValue, int.MaxValue);
	}

	/// <summary>
	/// The pixel tolerance scales with the display size relative to 1680x1080. For example, on a
	/// 3360-pixel-wide display a 5-pixel move counts as 10, which is still within the limit.
	/// </summary>
	private bool IsPositionValidMultipleClick()
	{
		int deltaX = DesktopManager.MouseX - multipleLeftClickMouseX;
		int deltaY = DesktopManager.MouseY - multipleLeftClickMouseY;
		float scaledDeltaX = (float)deltaX * DesktopManager.CurrentDisplayWidth / 1680f;
		float scaledDeltaY = (float)deltaY * DesktopManager.CurrentDisplayHeight / 1080f;
		return Math.Abs(scaledDeltaX) <= 10.0001f && Math.Abs(scaledDeltaY) <= 10.0001f;
	}
}
