/*
 * Handles mouse-driven editing on the canvas: scaling, frame resizing, bounding-box scaling,
 * rotating and moving selected items, plus hover highlighting, rectangle selection, hit testing
 * and undo bracketing. Each transform method first sets up a helper from the grid settings. On the
 * first call of a drag, it builds m_interactionItems from the selection, keeping only items that
 * allow that transform, and calls BeginInteraction. On later calls, UpdateInteraction runs a
 * per-item callback that writes item.Deltas, raises dirty flags and makes the method return true.
 * BeginUndoableMouseInteraction opens an undo action held in m_currentUndo, and
 * EndUndoableMouseInteraction closes or cancels it. Hit testing ranks items by how close the
 * cursor is to each item's centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas
        : CanvasArea
        , ICanvasElement
        , ISmartGuideClient
    {
        #region Methods

        /// <summary>
        /// On the first call of a drag, it captures the selected items that allow scaling, the
        /// start point and the tightest selected size. It freezes the gizmo when the mouse action
        /// includes ViewportGizmo, stores the gizmo's local transform and starts the scale helper.
        /// Later calls only pass the cursor on to the helper.
        /// </summary>
        private bool ScaleItems(float _childX, float _childY, eMouseButtons _buttons, eTransformGizmoAxis _axes, TransformGizmo2D _gizmo)
        {
            // Grid snapping needs the grid to be both set to snap and displayed, so hiding the
            // grid turns snapping off even when SnapToGrid is set.
            m_scaleHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
            m_scaleHelper.GridSnapX = GridSettings.XSpacing;
            m_scaleHelper.GridSnapY = GridSettings.YSpacing;

            bool dirty = false;


            // m_startedScaling is set below and is not cleared in this method, so later calls take
            // the update branch until other code resets it.
            if (!m_startedScaling)
            {
                m_interactionItems = SelectionToInteractionItems(GetSelected().Where(s => s.AllowScale).ToList());
                m_scaleStart = new point(_childX, _childY);

                float unused1;
                float unused2;
                m_scaleSize = GetSelectedTightestSize(out unused1, out unused2);

                if (m_scaleMagnitude == null)
                    m_scaleMagnitude = new point();

                m_scaleMagnitude.x = Math.Max(unused1 * 0.25f, (float)(m_scaleSize.x * Math.Pow(0.9900990128517151D, m_scaleSize.x)));
                m_scaleMagnitude.y = Math.Max(unused2 * 0.25f, (float)(m_scaleSize.y * Math.Pow(0.9900990128517151D, m_scaleSize.y)));

                m_startedScaling = true;

                if (_gizmo != null)
                {
                    _gizmo.Frozen = (m_mouseAction & eUserInteraction.ViewportGizmo) != 0;
                    _gizmo.CurrentSpace = GetTransformGizmoViewportSpace();
                }
                m_localTransform = GetGizmoLocalTransform();

                m_scaleHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null,
                    () =>
                    {
                    }
                );
            }
            else
            {
                m_scaleHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null,
                    (_item, _scaleXDiff, _scaleYDiff, _scaleWDiff, _scaleHDiff, _angle, _resizeFlags) =>
                    {
                    }
                );
            }
            return dirty;
        }

        /// <summary>
        /// Only the first selected item is used, and only if it is a CanvasFrameItem. Otherwise the
        /// helper is not started, the method returns false, and the next call checks again.
        /// </summary>
        private bool ResizeFrame(float _childX, float _childY, eMouseButtons _buttons)
        {
            bool dirty = false;
            if (!m_frameResizeHelper.Started)
            {
                var frame = GetSelected().FirstOrDefault() as CanvasFrameItem;
                if (frame != null)
                {
                    // The frame helper takes its ResizeFlags from the scale helper, so whatever
                    // the scale helper holds at this moment decides how the frame is resized.
                    m_frameResizeHelper.ResizeFlags = m_scaleHelper.ResizeFlags;
                    m_interactionItems = new List<MouseInteractionItem>() { new CanvasMouseInteractionItem(frame) };
                    m_frameResizeHelper.BeginInteraction
                    (
                        _childX, _childY, _buttons, m_interactionItems, null,
                        () =>
                        {
                            // The undo action opens inside the begin callback, so it starts when
                            // the helper invokes that callback, not when BeginInteraction is
                            // called.
                            BeginUndoableMouseInteraction("Resize Frame", m_interactionItems);
                        }
                    );
                }
            }
            else
            {
                m_frameResizeHelper.UpdateInteraction
                (
                    _childX, _childY, _buttons, m_interactionItems, null,
                    (_item, _xdiff, _ydiff, _frameWDelta, _frameHDelta, _angle, _resizeFlags) =>
                    {
                        CanvasMouseInteractionItem item = (CanvasMouseInteractionItem)_item;
                        CanvasFrameItem frame = item.Item as CanvasFrameItem;
                        // Axes that don't allow translation get a zero offset, so the frame can
                        // still change size without moving on that axis.
                        float xdiff = _xdiff;
                        float ydiff = _ydiff;
                        if (!item.Item.AllowTranslateX)
                            xdiff = 0;
                        if (!item.Item.AllowTranslateY)
                            ydiff = 0;
                        // Unlike the other transforms, frame and position deltas add up with +=,
                        // so each value from the helper acts as a per-update step: two updates
                        // with a width delta of 5 give DeltaFrameW 10. DirtyFrame is overwritten
                        // rather than OR'd, so it reflects only the latest update.
                        frame.DirtyFrame = _frameWDelta != 0 || _frameHDelta != 0;
                        frame.DeltaFrameW += _frameWDelta;
                        frame.DeltaFrameH += _frameHDelta;
                        item.Item.Deltas.XFromScale += xdiff;
                        item.Item.Deltas.YFromScale += ydiff;
                        // DirtyPosition is OR'd, so once set it stays set until other code clears
                        // it. Previous is refreshed only when something changed, so the next
                        // comparison is made against the last change that was applied.
                        item.Item.DirtyPosition |= item.Previous.XFromScale != item.Item.Deltas.XFromScale || item.Previous.YFromScale != item.Item.Deltas.YFromScale;
                        if (item.Item.DirtyPosition || frame.DirtyFrame)
                        {
                            dirty = true;
                            item.Previous = item.Item.Deltas;
                        }
                    }
                );
            }
            return dirty;
        }

        /// <summary>
        /// Scales the selection through its bounding box. Undo opens in the begin callback, and
        /// each update rebuilds the deltas from the state at the start of the drag.
        /// </summary>
        private bool ScaleItemsByBoundingBox(float _childX, float _childY, eMouseButtons _buttons)
        {
            m_scaleHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
            m_scaleHelper.GridSnapX = GridSettings.XSpacing;
            m_scaleHelper.GridSnapY = GridSettings.YSpacing;

            bool dirty = false;


            // Smart guides are used only when grid snapping is off, exactly one item is selected
            // and guides are enabled. The one-item rule is what makes the [0] index below valid.
            // Alignments are recomputed on every call, so they follow the item's current bounds.
            m_scaleHelper.SmartGuide = m_scaleHelper.SnapToGrid || GetSelected().Count() != 1 || !SmartGuidesEnabled ? null : m_smartGuide;
            if (m_scaleHelper.SmartGuide != null)
            {
                var boundsRect = GetSelected()[0].SelfGlobalBounds;
                m_scaleHelper.SelectionBounds = boundsRect;
                m_smartGuide.CalculateAlignments(boundsRect);
            }

            if (!m_scaleHelper.Started)
            {
                m_interactionItems = SelectionToInteractionItems(
                    GetSelected().Where(
                        s => s.AllowScale
                        ).ToList());

                if (m_scaleHelper.SmartGuide != null)
                {
                    // The list of bounds to align against is gathered once, at the start of the
                    // drag. Its first argument is the opposite of whether the Transform gizmo is
                    // enabled.
                    var transformAlignable = IsGizmoEnabled(eBuiltinCanvasGizmo.Transform);
                    m_smartGuide.AABoundsList = GetAlignableItemBounds(!transformAlignable, true);
                }

                m_scaleHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null,
                    () =>
                    {
                        BeginUndoableMouseInteraction("Scale Bbox", m_interactionItems);
                    }
                );
            }
            else
            {
                m_scaleHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, (_item, _x, _y, _scalex, _scaley, _angle, _resizeFlags) =>
                {
                    CanvasMouseInteractionItem item = (CanvasMouseInteractionItem)_item;
                    // Values here are absolute from the start of the drag, not added up. For
                    // example, with OriginalScaleX and Original.ScaleX both 1 and _scalex 1.5,
                    // ScaleX becomes 1.5. A second update that reports 1.5 again gives the same
                    // value and raises no new dirty flag.
                    float scaleXDiff = _scalex - item.OriginalScaleX;
                    float scaleYDiff = _scaley - item.OriginalScaleY;
                    float xDiff = _x - item.X;
                    float yDiff = _y - item.Y;


                    // A locked axis has its change zeroed, so the item returns to its original
                    // value on that axis rather than keeping the previous update's value.
                    if (!item.Item.AllowScaleX)
                        scaleXDiff = 0;
                    if (!item.Item.AllowScaleY)
                        scaleYDiff = 0;
                    if (!item.Item.AllowTranslateX)
                        xDiff = 0;
                    if (!item.Item.AllowTranslateY)
                        yDiff = 0;

                    item.Item.Deltas.ScaleX = item.Original.ScaleX + scaleXDiff;
                    item.Item.Deltas.ScaleY = item.Original.ScaleY + scaleYDiff;
                    item.Item.Deltas.XFromScale = item.Original.XFromScale + xDiff;
                    item.Item.Deltas.YFromScale = item.Original.YFromScale + yDiff;

                    // The flags are OR'd, so they stay raised for the whole drag once any change
                    // happens. Previous only tracks the last applied state, to decide whether this
                    // update counts as dirty.
                    item.Item.DirtyScale |= item.Previous.ScaleX != item.Item.Deltas.ScaleX || item.Previous.ScaleY != item.Item.Deltas.ScaleY;
                    item.Item.DirtyPosition |= item.Previous.XFromScale != item.Item.Deltas.XFromScale || item.Previous.YFromScale != item.Item.Deltas.YFromScale;

                    if (item.Item.DirtyScale || item.Item.DirtyPosition)
                    {
                        dirty = true;
                        item.Previous = item.Item.Deltas;
                    }
                });
            }
            return dirty;
        }


        /// <summary>
        /// Rotates the selected items that allow rotation. Both the undo action and the gizmo
        /// freeze happen in the begin callback, so they take effect when the helper starts the
        /// interaction.
        /// </summary>
        private bool RotateItems(float _childX, float _childY, eMouseButtons _buttons, TransformGizmo2D _gizmo)
        {
            bool dirty = false;
            m_rotateHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
            m_rotateHelper.GridSnapX = GridSettings.XSpacing;
            m_rotateHelper.GridSnapY = GridSettings.YSpacing;

            if (!m_rotateHelper.Started)
            {

                m_interactionItems = SelectionToInteractionItems(GetSelected().Where(s => s.AllowRotate).ToList());

                m_rotateHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null, () =>
                {
                    BeginUndoableMouseInteraction("Rotate", m_interactionItems);

                    if (_gizmo != null)
                    {
                        _gizmo.Frozen = (m_mouseAction & eUserInteraction.ViewportGizmo) != 0;
                    }
                });
            }
            else
            {
                m_rotateHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, (_item, _x, _y, _scalex, _scaley, _angle, _resizeFlags) =>
                {
                    var item = (CanvasMouseInteractionItem)_item;
                    // RotationDirectionFix scales the angle per item; a value of -1 turns an angle
                    // of 30 into -30.
                    _angle *= item.Item.RotationDirectionFix;
                    // Rotation moves item positions only when more than one item is selected and
                    // the multi-select origin is in Average mode. A null Selections counts as
                    // zero, so a single item or any other mode changes only Rotation.
                    if ((Selections?.Count ?? 0) > 1 && OriginSelectGizmo.CurrentOriginMode == MultiSelectOriginGizmo.eOriginMode.Average)
                    {
                        float xDiff = _x - item.X;
                        float yDiff = _y - item.Y;

                        if (!item.Item.AllowTranslateX)
                            xDiff = 0;
                        if (!item.Item.AllowTranslateY)
                            yDiff = 0;

                        item.Item.Deltas.XFromRotation = item.Original.XFromRotation + xDiff;
                        item.Item.Deltas.YFromRotation = item.Original.YFromRotation + yDiff;


                        item.Item.DirtyPosition |= item.Item.Deltas.XFromRotation != item.Previous.XFromRotation || item.Item.Deltas.YFromRotation != item.Previous.YFromRotation;
                    }
                    if (item.Item.AllowRotate)
                    {
                        // The angle is the total since the drag began, added to the original
                        // rotation: original 10 and _angle 30 give 40, whatever earlier updates
                        // reported.
                        item.Item.Deltas.Rotation = item.Original.Rotation + _angle;
                        item.Item.DirtyRotation |= item.Previous.Rotation != item.Item.Deltas.Rotation;
                    }
                    if (item.Item.DirtyPosition || item.Item.DirtyRotation)
                    {
                        dirty = true;
                        item.Previous = item.Item.Deltas;
                    }
                });
            }
            return dirty;
        }


        /// <summary>
        /// Moves the selected items that allow translation. It writes the offset into the
        /// XFromScale and YFromScale deltas and tells each item through OnTranslated.
        /// </summary>
        private bool MoveOriginItems(float _childX, float _childY, eMouseButtons _buttons, eTransformGizmoAxis _axes, TransformGizmo2D _gizmo)
        {
            m_translationHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
            m_translationHelper.GridSnapX = GridSettings.XSpacing;
            m_translationHelper.GridSnapY = GridSettings.YSpacing;


            bool dirty = false;


            // Set up smart guiding.
            m_translationHelper.SmartGuide = m_translationHelper.SnapToGrid || !GetSelected().Any() || !SmartGuidesEnabled ? null : m_smartGuide;
            // Unlike bounding-box scaling, guides here need only one or more selected items, and
            // alignments use the combined bounds of the whole selection.
            if (m_translationHelper.SmartGuide != null)
            {
                // Get the selected item or items' combined bounds to calculate alignments
                var boundsRect = GetSelectedBounds();
                m_translationHelper.SelectionBounds = boundsRect;
                m_smartGuide.CalculateAlignments(boundsRect);
            }


            if (!m_translationHelper.Started)
            {

                m_interactionItems = SelectionToInteractionItems(GetSelected().Where(s => s.AllowTranslate).ToList());

                if (m_translationHelper.SmartGuide != null)
                {
                    var transformAlignable = IsGizmoEnabled(eBuiltinCanvasGizmo.Transform);
                    m_smartGuide.AABoundsList = GetAlignableItemBounds(!transformAlignable, true);
                }

                m_translationHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null, () =>
                {
                    BeginUndoableMouseInteraction("Move", m_interactionItems);
                }
                );
            }
            else
            {
                m_translationHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, (_item, _x, _y, _scalex, _scaley, _angle, _resizeFlags) =>
                {
                    var item = (CanvasMouseInteractionItem)_item;
                    float xDiff = _x - item.X;
                    float yDiff = _y - item.Y;

                    if (!item.Item.AllowTranslateX)
                        xDiff = 0;
                    if (!item.Item.AllowTranslateY)
                        yDiff = 0;

                    // tx and ty work out to the offset since the drag began, not the step since
                    // the last update. With item.X 100 and _x 130, OnTranslated gets 30 on every
                    // update while the cursor stays there.
                    item.Item.Deltas.XFromScale = item.Original.XFromScale + xDiff;
                    item.Item.Deltas.YFromScale = item.Original.YFromScale + yDiff;

                    var tx = item.Item.Deltas.XFromScale - item.Original.XFromScale;
                    var ty = item.Item.Deltas.YFromScale - item.Original.YFromScale;

                    item.Item.OnTranslated(tx, ty);

                    item.Item.DirtyPosition |= item.Previous.XFromScale != item.Item.Deltas.XFromScale || item.Previous.YFromScale != item.Item.Deltas.YFromScale;

                    if (item.Item.DirtyPosition)
                    {
                        dirty = true;
                        item.Previous = item.Item.Deltas;
                    }
                });
            }
            return dirty;
        }

        /// <summary>
        /// Refreshes hover state by clearing the old highlights, highlighting the given items,
        /// choosing the one closest to the cursor, and updating the overlap window and gizmo when
        /// needed.
        /// </summary>
        private void HighlightItemsUnderCursor(ICollection<CanvasItem> _items, float _childx, float _childy)
        {
            // clean up old highlights
            if (m_highlightedItems != null)
                foreach (CanvasItem item in m_highlightedItems)
                    item.IsHighlighted = false;
            // The previous item under the cursor is kept so a change of hovered item can be
            // detected below.
            var oldItemUnderCursor = m_itemUnderCursor;

            // highlight the objects under the cursor
            m_highlightedItems = _items == null ? null : new List<CanvasItem>(_items);
            // _items is copied first, because a list like the one from GetItemsUnderCursor is
            // reused and cleared on its next call. A null or empty list leaves no item under the
            // cursor.
            if (m_highlightedItems != null && m_highlightedItems.Count > 0)
            {
                // The callback runs on every item in the list, so all of them are highlighted, not
                // only the one chosen.
                m_itemUnderCursor = SelectItemUnderCursor(_childx, _childy, m_highlightedItems, (CanvasItem _item) => _item.IsHighlighted = true);
            }
            else
            {
                m_itemUnderCursor = null;
            }

            // The overlap window is also refreshed when one is open but nothing is under the
            // cursor, so it can update after the cursor leaves all items.
            if (m_itemUnderCursor != null || m_currentItemOverlapWindow != null)
                UpdateOverlapItemWindowState();

            // The gizmo follows the hovered item only when that item changed to a non-null one and
            // no selected item is both visible and active.
            if (m_itemUnderCursor != null && m_itemUnderCursor != oldItemUnderCursor
                && (GetSelected() == null || !GetSelected().Any(_i => _i.Visible && !_i.Deactivated)))
            {
                UpdateViewportGizmo();
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// The stored rectangle is normalized so left &lt;= right and top &lt;= bottom in any drag
        /// direction. For example, start (50,80) and cursor (10,100) give left 10, right 50, top
        /// 80, bottom 100. The overlap test uses _area.
        /// </summary>
        private void SelectByRectangle(rect _area, float childX, float childY)
        {
            m_selectrect.left = Math.Min(m_selectRectStart.x, childX);
            m_selectrect.right = Math.Max(m_selectRectStart.x, childX);
            m_selectrect.top = Math.Min(m_selectRectStart.y, childY);
            m_selectrect.bottom = Math.Max(m_selectRectStart.y, childY);

            TraverseItems((c) =>
            {
                if (c.Deactivated)
                    return false;

                // The backdrop image is never picked up by rectangle selection.
                if (c == canvasBackdropImage)
                {
                    return false;
                }

                // Items selected by this drag go into TempSelections, and only those are
                // deselected when they leave the area. Items that were selected before the drag
                // stay selected.
                if (!c.IsSelected && c.RectOverlapsThis(_area))
                {
                    CloseToolbox();
                    SelectItem(c, true);
                    TempSelections.Add(c);
                }
                else if (c.IsSelected && TempSelections.Contains(c) && !c.RectOverlapsThis(_area))
                {
                    DeselectItem(c, true);
                    TempSelections.Remove(c);
                }
                return false;
            }, null, false);
            // Asks for a redraw so the changed selection and rectangle are shown.
            RequireRenderEditor = true;
        }


        private void BeginUndoableMouseInteraction(String _desc, IEnumerable<MouseInteractionItem> _items)
        {
            // Only CanvasMouseInteractionItem entries are recorded. m_currentUndo holds the action
            // until EndUndoableMouseInteraction closes it.
            m_currentUndo = new MouseUndoAction(this, _items.OfType<CanvasMouseInteractionItem>().ToList());
            UndoManager.StartUndoableAction(_desc, m_currentUndo);
            StartUserInput();
        }

        private void EndUndoableMouseInteraction(bool _autorecordChanges)
        {
            // Because of this early return, a second call does nothing and does not raise
            // OnApplyAutoRecord.
            if (m_currentUndo == null)
                return;

            // With _autorecordChanges the undo action is cancelled rather than ended. In both
            // branches m_currentUndo is cleared and OnApplyAutoRecord is raised.
            if (_autorecordChanges)
            {
                UndoManager.CancelUndoableAction(m_currentUndo.id);
                m_currentUndo = null;
            }
            else
            {
                UndoManager.EndUndoableAction(m_currentUndo.id);
                m_currentUndo = null;
            }

            OnApplyAutoRecord.Throw();
        }


        /// <summary>
        /// Rebuilds all items in the canvas
        /// </summary>
        private void RebuildAllItemsInCanvas()
        {
            // Passing true includes nested items, the same argument GetItemsUnderCursor passes as
            // _nestedItems.
            TraverseItems((item) => { item.RebuildMatrices(true); return false; },
                (item) => { item.UpdateBoundsBasedOnChildren(); item.UserUpdated(); return false; }, true
                );
        }


        #endregion


        /// <summary>
        /// Checks only top-level, active items. The callback returns true at the first hit, and the
        /// captured found flag carries the result out.
        /// </summary>
        public bool AnyItemUnderCursor(float _childX, float _childY)
        {
            bool found = false;
            TraverseItems((CanvasItem _item) =>
            {
                if (_item.Deactivated)
                    return false;

                if (_item.PointWithinThis(_childX, _childY))
                {
                    found = true;
                    return true;
                }

                return false;
            }, null, false);
            return found;
        }

        private static CanvasItem SelectItemUnderCursor(float _childx, float _childy, IEnumerable<CanvasItem> _items, CanvasItemCallback _foreach = null)
        {
            // select the topmost item at the cursor

            point mouse = new point(_childx, _childy);
            // The item with the lowest priority wins, which is the nearest centre. If A's squared
            // distance is 25 and B's is 9, B wins. On a tie, the item with the smaller or equal
            // surface wins, so a later item beats an earlier one of the same size. An empty input
            // returns null. If no item contains the cursor, all share int.MaxValue and the
            // smallest-surface item is still returned.
            int minpriority = int.MaxValue;
            int minsurfaceArea = int.MaxValue;
            CanvasItem bestItem = null;
            foreach (CanvasItem item in _items)
            {
                if (_foreach != null)
                    _foreach(item);

                int thispriority = GetInputPriority(mouse, item);
                if (thispriority < minpriority)
                {
                    minpriority = thispriority;
                    // The surface is truncated to int before it is compared.
                    minsurfaceArea = (int)item.GlobalBounds.surface;
                    bestItem = item;
                }
                else if (thispriority == minpriority)
                {
                    int thisSurface = (int)item.GlobalBounds.surface;
                    if (thisSurface <= minsurfaceArea)
                    {
                        minsurfaceArea = thisSurface;
                        bestItem = item;
                    }
                }
            }

            return bestItem;
        }

        /// <summary>
        /// Returns one shared list that is cleared at the start of every call, so callers must copy
        /// it to keep its contents. Deactivated items are left out.
        /// </summary>
        private IList<CanvasItem> GetItemsUnderCursor(float _childX, float _childY, bool _nestedItems)
        {
            if (m_itemsUnderCursorList == null)
            {
                m_itemsUnderCursorList = new List<CanvasItem>(8);
            }
            else
            {
                m_itemsUnderCursorList.Clear();
            }
            TraverseItems((CanvasItem _item) =>
            {
                if (_item.Deactivated)
                    return false;

                if (_item.PointWithinThis(_childX, _childY))
                {
                    m_itemsUnderCursorList.Add(_item);
                }
                return false;
            }, null, _nestedItems);
            return m_itemsUnderCursorList;
        }

        /// <summary>
        /// Items with a bounding-box trait use their oriented box's area; others use GlobalBounds.
        /// A cursor outside the box gives int.MaxValue. Otherwise the result is the truncated
        /// squared distance to the box centre: centre (10,10) and mouse (13,14) give 9 + 16 = 25.
        /// </summary>
        private static int GetInputPriority(point _mouse, ICanvasElement _item)
        {
            rect bbox;
            var oobj = _item as STraitBoundingBox;
            if (oobj != null)
            {
                bbox = oobj.OrientedBoundingBox.Area();
            }
            else
            {
                bbox = _item.GlobalBounds;
            }

            if (!bbox.Contains(_mouse))
            {
                return int.MaxValue;
            }

            var bb = bbox.Centre().DistanceSquared(_mouse);
            return (int)bb;
        }
    }
}
