using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.CanvasGizmos;
using SolbeTec.IDE;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Menus;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
public partial class SequenceCanvas
{
	// The bounds of each item that we could potentially align to.
	// Used egspecially by the smart guide (ruler).
	// Optionally include bbox of current selection, or any selected item.
	// Also optionally include canvas bounds.
	public List<rect> GetAlignableItemBounds(bool _bExcludeSelection = true, bool _bIncludeCanvas = true)
	{
		if (Sequence == null || m_allItemsInCanvas == null)
		{
			return null;
		}

		IEnumerable<CanvasItem> allCanvasItems = m_allItemsInCanvas;
		if (_bExcludeSelection)
		{
			// Deactivated items are dropped only together with the selection. With
			// _bExcludeSelection false, every item, deactivated ones included, is returned.
			allCanvasItems = allCanvasItems.Where(_item => !_item.Deactivated && !Selections.Contains(_item));
		}

		List<rect> boundingBoxes = allCanvasItems.Select(_item => _item.SelfGlobalBounds).ToList();
		if (_bIncludeCanvas)
		{
			float width = Sequence.backdropWidth;
			float height = Sequence.backdropHeight;
			// The canvas rect is centred on the origin. For a 1920x1080 backdrop it runs from
			// (-960,-540) to (960,540).
			rect canvasBounds = new rect(-width * 0.5f, -height * 0.5f, width, height);
			boundingBoxes.Add(canvasBounds);
		}

		return boundingBoxes;
	}

	// SMART GUIDE
	public bool AllowSmartGuideInput()
	{
		if (m_displayedMouseAction == eUserInteraction.None ||
			m_displayedMouseAction == eUserInteraction.Select ||
			m_displayedMouseAction == eUserInteraction.Translate)
		{
			return true;
		}

		return false;
	}

	public void GetGridSnapParams(out float _xsnap, out float _ysnap)
	{
		// Zero spacing means no grid snapping while the grid is hidden.
		_xsnap = _ysnap = 0.0f;
		if (GridSettings != null && GridSettings.DisplayGrid)
		{
			_xsnap = GridSettings.XSpacing;
			_ysnap = GridSettings.YSpacing;
		}
	}

	public eUserInteraction DisplayedMouseAction
	{
		get
		{
			return m_displayedMouseAction;
		}
	}

	public eUserInteraction MouseAction => m_mouseAction;

	private OriginSelectButton SelectedButtons { get; set; }

	public bool IsCloneTranslation => m_isCloneTranslation;

	public bool CancelAction()
	{
		if (m_currentUndo != null)
		{
			// Put the items back to their recorded pre-drag state before dropping the record, so
			// nothing from the cancelled drag is left in undo history.
			m_currentUndo.RestoreState(eRestoreType.Undo); // revert the changes to the item
			UndoManager.CancelUndoableAction(m_currentUndo.id);
			m_currentUndo = null;
		}

		// Reset the origin back to its value at the beginning of the move
		if (m_mouseAction == eUserInteraction.MoveSequenceOrigin)
		{
			m_grab = null;
			ReleaseOrigin(0, 0);
		}

		if (m_mouseAction == eUserInteraction.Plugin)
		{
			CancelPlugins();
		}

		ActiveToolbox?.StopDragging(true);

		// A drag is in progress, so finish it the same way as a mouse up, using the last known
		// mouse positions (0 when none were stored).
		if (m_selectRectStart != null)
		{
			EndUserInput(m_mousePoint?.x ?? 0, m_mousePoint?.y ?? 0, m_mousePointChildSpace?.x ?? 0, m_mousePointChildSpace?.y ?? 0, WindowManager.MouseButtons);
			return true;
		}

		return false;
	}

	public void RefreshCursor()
	{
		ChangeCursor(m_mouseAction);
	}

	private void Canvas_MouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
	{
		m_mouseOver = true;
	}

	private void Canvas_MouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
	{
		m_mouseOver = false;
		ChangeCursor(eUserInteraction.None);
		HighlightItemsUnderCursor(null, 0, 0);
	}

	private void Canvas_LeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
	{
		// If our plugin has custom input, let it handle it and swallow the event
		if (PluginDoubleClick())
		{
			return;
		}

		if (ReadOnly || IsSequencePlaying)
		{
			return;
		}

		// if the item under the mouse is not selected, select it now.
		CanvasItem item = m_itemUnderCursor;
		if (item == null)
		{
			float childx, childy;
			Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out childx, out childy);

			IList<CanvasItem> itemsUnderCursor = GetItemsUnderCursor(childx, childy);
			item = SelectItemUnderCursor(childx, childy, itemsUnderCursor);
		}

		if (item != null)
		{
			item.OnDoubleClick();
		}
	}

	public void Canvas_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
	{
		if (IsSequencePlaying)
		{
			return;
		}

		// Don't process input if we should let the smart guide handle it forst
		if (m_smartGuide != null && m_smartGuide.BlockInput(_mousex, _mousey))
		{
			return;
		}
		
		CloseOverlapItemWindow();

		// convert the mouse coordinates to be relative to the canvas' child-space rect
		Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);

		if ((_buttons & eMouseButtons.BTN_ALL_BUTTONS) != 0 && PanArea.ShouldListenToMouseEvents(_buttons))
		{
			// either our tool pane was clicked, or no tool is open and the canvas is active.
			if ( IsPanAreaActive() || (SolbeTec.IDE.WindowManager.ActiveGadget ?? SolbeTec.IDE.WindowManager.ActiveWindow) == null)
			{
				// Cache whether the keyboard keys were down when the action began
				// as tying to retrieve it in the Update and End Input methods relies on focus
				// which the window may have lost depending on the drag distance
				bool isMultipleSelectKeyPressed = Hotkey.IsPressed("Select Multiple");
				bool isRangeSelectKeyPressed = Hotkey.IsPressed("Select Range");
			
				m_selectRectStart = new point(_mousex, _mousey);
				m_mouseAction = CalculateMouseAction(_mousex, _mousey, _buttons);

				// Set a default rect for the move action
				m_selectrect = new rect(0.0f, 0.0f, 0.0f, 0.0f);
					
				// starting selection. Flag all selected items for deletion
				TempSelections = new List<CanvasItem>(16);
				
				if (m_mouseAction == eUserInteraction.Plugin && MouseDownPlugins(_mousex, _mousey, _buttons))
				{
					m_mouseAction = eUserInteraction.Plugin;
					PluginBeginInteraction();
				}
				else
				{
					if (!isMultipleSelectKeyPressed && m_mouseAction == eUserInteraction.Select)
					{
						// A plain click starts a new selection. With the multi-select key held,
						// the existing selection is kept and extended.
						ClearSelectedItems(false);
					}

					// Guard against selecting the image, then clicking 'Select Multiple' and selecting another item.
					if (m_itemUnderCursor != canvasBackdropImage && Selections.Contains(canvasBackdropImage))
					{
						ClearSelectedItems(false);
					}

					// The backdrop image is never mixed with other selected items, so this click
					// is dropped entirely and the later cursor, render and pinch-to-zoom updates
					// are skipped.
					if (isMultipleSelectKeyPressed && m_itemUnderCursor == canvasBackdropImage && Selections.Count > 0)
					{
						// Ignore click actions that would result in selecting the backdrop and one or more selected items.
						return;
					}

					if (m_mouseAction == eUserInteraction.MoveSequenceOrigin)
					{
						if (!isMultipleSelectKeyPressed)
						{
							ClearSelectedItems(true);
						}

						if (GrabOrigin(_mousex, _mousey, _buttons))
						{
							AllowPinchToZoom = false;
							// Returning here also skips the RequireRenderEditor and pinch-to-zoom
							// handling below, so pinch-to-zoom is turned off before the return.
							return; // mouse action processed, do nothing else
						}
					}

					if (m_mouseAction == eUserInteraction.Select ||
						(((isMultipleSelectKeyPressed || isRangeSelectKeyPressed) && m_mouseAction.HasFlag(eUserInteraction.Translate))))
					{
						if (m_itemUnderCursor != null)
						{
							SelectItemWithKeyboardShortcuts(m_itemUnderCursor);
							
							// A click on a selectable item becomes a move, but only when every
							// selected item allows translation. Range-select keeps the action as
							// Select, even when a Translate action was computed.
							if (m_mouseAction == eUserInteraction.Select &&
							    !isRangeSelectKeyPressed &&
							    AllowedInteractions.HasFlag(eUserInteraction.Translate) &&
							    GetSelected().All(s => s.AllowTranslate))
							{
								m_mouseAction = eUserInteraction.Translate;
							}
							else if ((m_mouseAction.HasFlag(eUserInteraction.Translate)) && isRangeSelectKeyPressed)
							{
								m_mouseAction = eUserInteraction.Select;
							}
						}

						if (SelectionsWithoutDestroyed.Count == 0)
						{
							CloseToolbox();
						}
					}
				}
				
				RequireRenderEditor = true;

				if (m_mouseAction != eUserInteraction.Select)
				{
					HighlightItemsUnderCursor(null, 0, 0);
				}

				// True only when the action has no bits outside All. Pinch-to-zoom then stays off
				// for the drag and is turned back on at mouse up.
				if ((m_mouseAction & eUserInteraction.All) == m_mouseAction)
				{
					AllowPinchToZoom = false;
				}
			}
		}
	}

	private void PluginBeginInteraction()
	{
		bool snapping = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
		if (SmartGuidesEnabled && !snapping)
		{
			m_smartGuide.AABoundsList = GetAlignableItemBounds(false);
		}
	}

	private void PluginUpdateInteraction(ref float childx, ref float childy, ref float dx, ref float dy)
	{
		point selectedPoint = m_mousePlugin?.SelectedPosition;
		if (selectedPoint == null)
		{
			return;
		}
		
		point snapPoint = null;
		
		// Overrides smart guide
		if (GridSettings.SnapToGrid && GridSettings.DisplayGrid)
		{
			point testPoint = new point(childx, childy);
			snapPoint = m_smartGuide.CalculateGridSnapping(testPoint, selectedPoint);
		}
		else if (SmartGuidesEnabled)
		{
			point testPoint = new point(childx, childy);
			snapPoint = m_smartGuide.CalculatePointSnapping(testPoint, selectedPoint);
			
			// Draw the guides
			rect guidePoint = new rect(snapPoint.x, snapPoint.y, 0, 0);
			m_smartGuide.CalculateAlignments(guidePoint, null);
		}

		if (snapPoint != null)
		{
			childx = snapPoint.x;
			childy = snapPoint.y;
			// The deltas are rebuilt from the snapped point and the plugin's selected position, so
			// plugins move by the snapped offset and not the raw mouse movement.
			dx = childx - selectedPoint.x;
			dy = childy - selectedPoint.y;
		}
	}
	
	private void Canvas_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
	{
		if (!m_mouseOver && m_selectRectStart == null)
		{
			return;
		}

		if (IsSequencePlaying)
		{
			if (m_cursorID != -1)
			{
				ChangeCursor(eUserInteraction.None);
			}

			return;
		}
		
		float childx, childy;
		Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out childx, out childy);

		OnModuleMouseMove?.Invoke(childx, childy);
		
		// Deltas are measured from the last processed position. Unchanged positions return early
		// so repeated events do nothing, and the stored point is only updated when it moved.
		float dx = childx - (m_mousePointChildSpace?.x ?? 0);
		float dy = childy - (m_mousePointChildSpace?.y ?? 0);
		if (dx == 0 && dy == 0)
		{
			return;
		}

		m_mousePoint = new point(_mousex, _mousey);
		m_mousePointChildSpace = new point(childx, childy);

		// If the mouse is now dragging an outsized ruler, don't do anything else
		if (m_smartGuide != null && m_smartGuide.IsDraggingRuler)
		{
			return;
		}
		
		if (m_mouseAction == eUserInteraction.Plugin)
		{
			PluginUpdateInteraction(ref childx, ref childy, ref dx, ref dy);
			MouseMovePlugins(childx, childy, dx, dy);
			ChangeCursor(m_mouseAction);
			return;
		}

		if (IsDebugMode && Selections != null && Selections.Any())
		{
			RequireRenderEditor = true;
		}

		m_displayedMouseAction = m_mouseAction;

		if (m_selectRectStart != null && (_buttons & eMouseButtons.Left) != 0)
		{
			if (m_mouseAction == eUserInteraction.Select &&
				Hotkey.IsPressed("Select Range") &&
				PanArea.ShouldListenToMouseEvents(_buttons) &&
				IsPanAreaActive())
			{
				SelectByRectangle(m_selectrect, childx, childy);
				return;
			}
			else
			{
				ChangeCursor(m_mouseAction);
				ExecuteMouseAction(childx, childy, _buttons);

				UpdateViewportGizmo();
			}
		}
		else
		{
			UpdateCursorState(_mousex, _mousey, childx, childy, _buttons);

			if (IsShowingViewportGizmo())
			{
				foreach (TransformGizmo2D gizmo in TransformGizmoList)
				{
					eTransformGizmoAxis newAxis = gizmo.GetMouseOverAxes(GetTransformGizmoViewportSpace(), childx, childy, m_layout.ClipScale, DPIPixelToScreenConversion);

					int prevAxisState = m_gizmoToAxes.ContainsKey(gizmo) ? (int)m_gizmoToAxes[gizmo] : (int)eTransformGizmoAxis.None;
					m_gizmoToAxes[gizmo] = newAxis;

					if (prevAxisState != (int)newAxis)
					{
						RequireRenderEditor = true;
					}
				}
			}
		}

		// Highlight the items under the cursor ONLY if we're showing the pointer cursor (indicating 'Select' action), and no buttons are down
		if ( ((_buttons & eMouseButtons.BTN_ALL_BUTTONS) == 0))
		{
			UpdateHighlightedItems(childx, childy, _buttons);
		}
	}

	private void Canvas_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
	{
		// convert the mouse coordinates to be relative to the canvas' child-space rect
		float childx, childy;
		Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out childx, out childy);

		if (m_mouseAction == eUserInteraction.MoveSequenceOrigin)
		{
			ReleaseOrigin(childx, childy);
		}

		EndUserInput(_mousex, _mousey, childx, childy, _buttons);
		
		// Runs after EndUserInput has reset the action and helpers, so the undo record closes once
		// the interaction is finished.
		EndUndoableMouseInteraction(AutoRecord);

		// The context menu opens when the right button is not among the released buttons reported
		// here.
		if (!ReadOnly && (_buttons & eMouseButtons.Right) == 0 && (SysFlags & eSequenceEditorSysMenuFlags.ContextMenu) != 0)
		{
			// Mouse up with the right button is reserved for the context menu
			ShowContextMenu(childx, childy);
		}

		m_selectedArea = GetSelectedBounds();
		
		UpdateViewportGizmo();

		AllowPinchToZoom = true;
	}

	private void ApplyCanvasItemDeltasToPath(bool _resetDeltas)
	{
		List<CanvasItem> selected = GetSelected().ToList();

		// The record is run once for each selected item, and every run changes every selected
		// item. With three items selected, each item's deltas are applied three times.
		foreach (CanvasItem item in selected)
		{
			OnBeforeModifySequence.Throw();

			DoUndoableRecord
			(
				true,
				delegate
				{
					foreach (CanvasItem point in selected)
					{
						point.ApplyDeltasToPath();
					}
				}
			);

			OnAfterModifySequence.Throw();
		}
	}

	public void MoveSelectedItems(float _xDelta, float _yDelta)
	{
		List<CanvasItem> selected = GetSelected().ToList();

		// As above, each pass moves all selected items. With two items selected and a delta of 5,
		// every item moves 10.
		foreach (CanvasItem item in selected)
		{
			OnBeforeModifySequence.Throw();

			DoUndoableRecord
			(
				true,
				delegate
				{
					foreach (CanvasItem point in selected)
					{
						point.MoveItem(_xDelta, _yDelta);
					}
				}
			);

			OnAfterModifySequence.Throw();
		}
	}

	private bool CheckIsPickWhipTarget(PickWhipContext _context, float _mousex, float _mousey)
	{
		// convert the mouse coordinates to be relative to the canvas' child-space rect
		Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);

		foreach (CanvasItem item in GetItemsUnderCursor(_mousex, _mousey, true))
		{
			if (item.IsPickwhipTarget(_context))
			{
				return true;
			}
		}

		return false;
	}

	private void PickWhipDroppedTarget(PickWhipContext _context, float _mousex, float _mousey)
	{
		// convert the mouse coordinates to be relative to the canvas' child-space rect
		Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);

		foreach (CanvasItem item in GetItemsUnderCursor(_mousex, _mousey, true))
		{
			if (item.IsPickwhipTarget(_context))
			{
				item.PickWhipDropped(_context);
				return;
			}
		}
	}

	private void SelectItemWithKeyboardShortcuts(CanvasItem _item)
	{
		bool isMultipleSelectKeyPressed = Hotkey.IsPressed("Select Multiple");
		bool isRangeSelectKeyPressed = Hotkey.IsPressed("Select Range");

		// Toggle selection state if one particular key is pressed.
		if (isMultipleSelectKeyPressed && !isRangeSelectKeyPressed && _item.IsSelected)
		{
			DeselectItem(_item);
			return;
		}

		if (!isMultipleSelectKeyPressed)
		{
			ClearSelectedItems(false);
		}

		if (!_item.IsSelected)
		{
			SelectItem(_item);
		}
	}

	private void UpdateCursorState(float _mousex, float _mousey, float _childx, float _childy, eMouseButtons _buttons)
	{
		// Update the cursor to indicate the mouse action. Interactive items on the overlay can adjust the cursor independently.
		m_displayedMouseAction = RelativeClipRect.Contains(_mousex, _mousey) && PanArea.ShouldListenToMouseEvents(eMouseButtons.Left) ? CalculateMouseAction(_childx, _childy, _buttons) : eUserInteraction.Select;

		// Bypass update of cursor if we allow the smart guide to update!
		if (m_smartGuide != null && m_smartGuide.BlockInput(_mousex, _mousey))
		{
			m_displayedMouseAction = eUserInteraction.Select;
		}

		ChangeCursor(m_displayedMouseAction);
	}

	private void UpdateHighlightedItems(float _childx, float _childy, eMouseButtons _buttons)
	{
		if (m_displayedMouseAction == eUserInteraction.Select && ((_buttons & eMouseButtons.BTN_ALL_BUTTONS) == 0))
		{
			IList<CanvasItem> items = GetItemsUnderCursor(_childx, _childy);
			HighlightItemsUnderCursor(items, _childx, _childy);
		}
		else
		{
			HighlightItemsUnderCursor(null, _childx, _childy);
		}
	}

	private void StartUserInput()
	{
		// Read once at drag start. Pressing or releasing the hotkey mid-drag does not turn clone
		// mode on or off.
		if (m_mouseAction == eUserInteraction.Translate && Hotkey.IsPressed(CloneTranslationHotkey))
		{
			m_isCloneTranslation = true;
		}

		// Snapshot the pre-drag matrix and scale of every selected item and its descendants, so a
		// ghost of the start state can be drawn while dragging. The traverse callback returns
		// false on every item so the whole subtree is visited.
		if (SequenceExtensionManager.IsGizmoEnabled(eBuiltinCanvasGizmo.Move) || m_isCloneTranslation)
		{
			foreach (CanvasItem item in GetSelected())
			{
				item.GhostedMatrix = item.LocalMatrix;

				item.GhostScale = new point(item.FinalScaleX, item.FinalScaleY);
				item.TraverseItems(delegate(CanvasItem childItem)
				{
					childItem.GhostedMatrix = childItem.LocalMatrix;
					childItem.GhostScale = new point(childItem.FinalScaleX, childItem.FinalScaleY);

					return false;
				}, traverseChildren: true);
			}
		}
	}
	
	private void EndUserInput(float _mousex, float _mousey, float _childx, float _childy, eMouseButtons _buttons)
	{
		// True while a drag rectangle exists, so the final frame redraws without the selection
		// rectangle.
		RequireRenderEditor = m_selectrect != null;
		
		// Perhaps one or more of the plugins handled the input
		if (m_mouseAction == eUserInteraction.Plugin)
		{
			MouseUpPlugins(_childx, _childy);
		}

		// We're interacting with the origin gizmo, so apply the selected object state.
		if (m_mouseAction == eUserInteraction.OriginSelectGizmo)
		{
			OriginSelectGizmo.SelectMode(SelectedButtons);
		}

		m_selectRectStart = null;
		m_selectrect   = null;

		TempSelections = null;

		m_startedScaling = false;

		m_translationHelper.EndInteraction();
		m_scaleHelper.EndInteraction();
		m_rotateHelper.EndInteraction();
		m_frameResizeHelper.EndInteraction();

		m_mouseAction = eUserInteraction.Select;

		// This must mirror the condition in StartUserInput, so ghost data set at drag start is
		// always cleared at drag end.
		if (SequenceExtensionManager.IsGizmoEnabled(eBuiltinCanvasGizmo.Move) || m_isCloneTranslation)
		{
			foreach (CanvasItem item in GetSelected())
			{
				item.GhostedMatrix = null;
				item.GhostScale = null;
				item.TraverseItems(delegate(CanvasItem childItem)
				{
					childItem.GhostedMatrix = null;
					childItem.GhostScale = null;
					
					return false;
				}, traverseChildren: true);
			}
		}

		if (TransformGizmoList != null)
		{
			foreach (TransformGizmo2D gizmo in TransformGizmoList)
			{
				if (gizmo?.Frozen == true)
				{
					gizmo.Frozen = false;
					UpdateViewportGizmo();
				}
			}
		}

		// Clone-on-drag duplicates each selected track after the drag ends. The copy goes in at
		// the original's current index, so it sits before the moved original in the parent track
		// or sequence. A track with neither a parent track nor a sequence parent is not cloned.
		if (m_isCloneTranslation)
		{
			foreach (CanvasItem item in GetSelected())
			{
				if (item.Track != null)
				{
					GMBaseTrack duplicate = item.Track.adapter<GMTrackAdapter>().duplicate();
					duplicate.name = item.Track.name;
					duplicate.PostDeserialise(ProjectManager.Current);

					if (item.Track.parentTrack != null)
					{
						GMTrackAdapter parentTrack = item.Track.parentTrack.adapter<GMTrackAdapter>();
						parentTrack.insertTrack(duplicate, parentTrack.indexOf(item.Track));		
					}
					else if (item.Track.parent is GMSequence resourceParent)
					{
						GMSequenceAdapter sequence = resourceParent.adapter<GMSequenceAdapter>();
						sequence.insertTrack(duplicate, sequence.indexOf(item.Track));
					}
				}
			}

			// Cleared only after the ghost cleanup above has run, because that cleanup is gated on
			// this flag.
			m_isCloneTranslation = false;
		}

		UpdateCursorState(_mousex, _mousey, _childx, _childy, _buttons);
		UpdateHighlightedItems(_childx, _childy, _buttons);
	}

	private void ExecuteMouseAction(float _childX, float _childY, eMouseButtons _buttons)
	{
		bool changeMade = false;

		eTransformGizmoAxis gizmoAxes = eTransformGizmoAxis.None;
		TransformGizmo2D selectedGizmo = null;
		// Takes the first gizmo that has a hovered axis. Dictionary order decides which one wins
		// when several are hovered.
		foreach (KeyValuePair<TransformGizmo2D, eTransformGizmoAxis> mouseAndAxes in m_gizmoToAxes)
		{
			if (mouseAndAxes.Value != eTransformGizmoAxis.None)
			{
				selectedGizmo = mouseAndAxes.Key;
				gizmoAxes = mouseAndAxes.Value;
				break;
			}
		}

		// If translation was initiated via a hotkey, no gizmo axis is hovered. Use all.
		if (gizmoAxes == eTransformGizmoAxis.None)
		{
			gizmoAxes = eTransformGizmoAxis.All;
		}


		// Modifier-key bits are removed so that, for example, Translate with a modifier still
		// reaches the Translate case.
		switch (m_mouseAction & ~eUserInteraction.ModifierKeys)
		{
			case eUserInteraction.MoveSequenceOrigin:
				MoveOrigin(_childX, _childY);
				break;

			case eUserInteraction.Translate:
				changeMade |= TranslateItems(_childX, _childY, _buttons, gizmoAxes, selectedGizmo);
				break;

			case eUserInteraction.Scale:
				changeMade |= ScaleItems(_childX, _childY, _buttons, gizmoAxes, selectedGizmo);
				break;

			case eUserInteraction.ScaleByBbox:
				changeMade |= ScaleItemsByBoundingBox(_childX, _childY, _buttons);
				break;

			case eUserInteraction.ResizeFrame:
				changeMade |= ResizeFrame(_childX, _childY, _buttons);
				break;

			case eUserInteraction.Rotate:
				changeMade |= RotateItems(_childX, _childY, _buttons, selectedGizmo);
				break;

			case eUserInteraction.MoveItemOrigin:
				changeMade |= MoveOriginItems(_childX, _childY, _buttons, gizmoAxes, selectedGizmo);
				break;
		}

		if (changeMade)
		{
			// Assumes an undo record is open whenever a change is reported.
			m_currentUndo.Changes = true;
			RebuildAllItemsInCanvas();
		}
	}

	private bool CheckForExternalAnimCurve(IList<MouseInteractionItem> _items)
	{
		if (_items != null && _items.Any())
		{
			// Only the first interaction item's Parameter sub-track is inspected. Any other item's
			// curve gets no warning.
			GMBaseTrack track = _items.First() is CanvasMouseInteractionItem canvasItem ? canvasItem.Item?.Track?.tracks?.FirstOrDefault(_track => _track.builtinName == eBuiltinTrack.Parameter) : null;
			GMParameterTrack paramTrack = track as GMParameterTrack;
			if (paramTrack != null)
			{
				GMAnimCurve curve = paramTrack.adapter<GMParameterTrackAdapter>().getAnimCurve();

				// An embedded curve belongs to this track alone, so editing it cannot affect other
				// sequences and needs no warning.
				if (curve != null && !curve.IsEmbedded) // Don't have to worry about embedded curves
				{
					bool? dontwarnagain = OnShowSharedAnimCurveWarning.Throw(curve, paramTrack) as bool?;

					// Returns true only when the warning handler returns exactly true. A null,
					// false or non-bool result lets the translation go ahead.
					if (dontwarnagain != null && dontwarnagain == true)
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	private bool TranslateItems(float _childX, float _childY, eMouseButtons _buttons, eTransformGizmoAxis _axes, TransformGizmo2D _gizmo)
	{
		bool changeMade = false;

		m_translationHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
		m_translationHelper.GridSnapX = GridSettings.XSpacing;
		m_translationHelper.GridSnapY = GridSettings.YSpacing;

		m_translationHelper.SmartGuide = (!m_translationHelper.SnapToGrid
			&& m_smartGuide != null && GetSelected().Any() && SmartGuidesEnabled)
				? m_smartGuide
				: null;

		if (m_translationHelper.SmartGuide != null)
		{
			// Set the selection bounds for the translation helper
			rect bounds = GetSelectedBounds();
			m_translationHelper.SelectionBounds = bounds;
			m_translationHelper.SelectionOrigin = GetSelectedOrigin();

			// Set the current selection bounds to calculate alignment with other items
			m_smartGuide.CalculateAlignments(bounds, m_translationHelper.SelectionOrigin);
		}

		if (!m_translationHelper.Started)
		{
			// gen a list of the selected qualifier items
			m_interactionItems = SelectionToInteractionItems(GetSelected().Where(_item => _item.AllowTranslate).ToList());

			// EG: Feb 11 2022 Moved in front of BeginInteraction as it may start an undoable record
			if (CheckForExternalAnimCurve(m_interactionItems))
			{
				m_mouseAction = eUserInteraction.None;
				return changeMade;
			}
			
			if (m_translationHelper.SmartGuide != null)
			{
				// Refresh the bounding boxes of all items in the canvas
				bool isTransformed = IsGizmoEnabled(eBuiltinCanvasGizmo.Move);
				// While the Move gizmo is on, the selection is included, so items can snap to
				// their own starting positions.
				m_smartGuide.AABoundsList = GetAlignableItemBounds(!isTransformed);
			}

			MouseInteractionDoneCallback translationDone = delegate(IList<MouseInteractionItem> items, bool _dirty)
			{
				if (_dirty)
				{
					// We were using Shift to toggle smart guides during an item translation?
					if (SmartGuidesEnabled)
					{
						// Clear the smart guide display only and allow alignment once again.
						m_smartGuide?.CalculateAlignments(null);
					}
				}
			};
			
			m_translationHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null, translationDone);
		}
		else
		{
			MouseInteractionUpdatedCallback callback = delegate (IList<MouseInteractionItem> items, float _childX, float _childY, eMouseButtons _buttons, bool _dirty)
			{
				eUserInteraction modifierKeys = m_mouseAction & eUserInteraction.ModifierKeys;
				eUserInteraction actionKeys = m_mouseAction & ~eUserInteraction.ModifierKeys;

				if (m_currentUndo != null)
				{
					m_currentUndo.Changes = true;
				}
				
				float cumulativeTranslationX = 0.0f;
				float cumulativeTranslationY = 0.0f;
				
				// Update each item
				foreach (MouseInteractionItem baseItem in items)
				{
					if (!(baseItem is CanvasMouseInteractionItem item))
					{
						continue;
					}
					
					if (_dirty)
					{
						if ((_buttons & eMouseButtons.Left) != 0)
						{
							// Without the Move gizmo and outside clone mode, items move directly
							// with axis constraints. Otherwise the previous matrix is kept as the
							// ghost and the item moves freely. Scale always takes the first path.
							if ((!SequenceExtensionManager.IsGizmoEnabled(eBuiltinCanvasGizmo.Move) && !m_isCloneTranslation) || actionKeys == eUserInteraction.Scale)
							{
								// With no gizmo, the delta is reset to zero, so the item does not
								// move by the mouse delta.
								item.MouseDelta = _gizmo != null ? _gizmo.GetAdjustedEditValue(item.MouseDelta, item.InitPosition, 0, _axes) : new point(0, 0);
								item.MoveItem((int)actionKeys, _axes, _gizmo);
							}
							else
							{
								item.GhostedMatrix = item.LocalMatrix;
								item.MouseDelta = _gizmo != null ? _gizmo.GetAdjustedEditValue(item.MouseDelta, item.InitPosition, 0, _axes) : new point(0, 0);
								item.MoveItem((int)actionKeys);
							}
							
							// Keep track of the most recent "addition" to each item to update the ghosted anim curve
							cumulativeTranslationX = item.MouseDelta.x;
							cumulativeTranslationY = item.MouseDelta.y;
						}
						else if ((_buttons & eMouseButtons.Right) != 0)
						{
							item.MoveItem((int)eUserInteraction.Translate | (int)modifierKeys);
						}
					}
				}
				
				// If we're showing the gizmo, update the ghosted anim curve
				if (IsGizmoEnabled(eBuiltinCanvasGizmo.Move) && (actionKeys == eUserInteraction.Translate))
				{
					foreach (CanvasItem item in GetSelected())
					{
						item.AddGhostedAnimation(cumulativeTranslationX, cumulativeTranslationY);
					}
				}

				changeMade |= _dirty;


			};

			m_translationHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, callback);
		}

		return changeMade;
	}
}
}
