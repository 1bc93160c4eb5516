/*
 * Turns mouse drags on the sequence canvas into transform edits of the selected canvas items:
 * move, scale, scale by bounding box, frame resize, rotate, pivot-origin moves and sequence-origin
 * moves. ExecuteMouseAction runs on each drag update and dispatches on m_mouseAction to one of the
 * per-mode methods. Each of these builds m_interactionItems and starts an undo step through its
 * helper's BeginInteraction on the first call, then writes item Deltas inside the helper's
 * UpdateInteraction callback on later calls. EndUserInput ends every helper, clears ghost
 * previews, unfreezes gizmos, commits clone-drag track copies and returns the mode to Select.
 * HighlightItemsUnderCursor maintains the hover highlight.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.KeyboardShortcuts;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        /// <summary>
        /// Closes whatever drag is in progress and returns the canvas to selection mode.
        /// Per-interaction state is reset here, so each new drag starts with helpers not Started
        /// and m_startedScaling false.
        /// </summary>
        private void EndUserInput(float _mousex, float _mousey, float _childx, float _childy, eMouseButtons _buttons)
        {
            // Read before m_selectrect is cleared below, so the editor re-renders only when a
            // selection rectangle was being drawn.
            RequireRenderEditor = m_selectrect != null;
            if (m_mouseAction == eUserInteraction.Plugin)
            {
                MouseUpPlugins(_childx, _childy);
            }
            if (m_mouseAction == eUserInteraction.OriginSelectGizmo)
            {
                OriginSelectGizmo.SelectMode(SelectedButtons);
            }
            m_selectRectStart = null;
            m_selectrect = null;
            TempSelections = null;
            m_startedScaling = false;
            m_translationHelper.EndInteraction();
            m_scaleHelper.EndInteraction();
            m_rotateHelper.EndInteraction();
            m_frameResizeHelper.EndInteraction();
            m_mouseAction = eUserInteraction.Select;
            // Ghost previews are only cleared when the axis gizmo is enabled or a clone drag is
            // active. The check must come before m_isCloneTranslation is reset further down.
            if (SequenceExtensionManager.IsGizmoEnabled((int)eBuiltinCanvasGizmo.AxisTransform) || m_isCloneTranslation)
            {
                foreach (CanvasItem item in GetSelected())
                {
                    item.GhostedMatrix = null;
                    item.GhostScale = null;
                    // Children of each selected item carry their own ghost state, so the whole
                    // subtree is cleared. The visitor returns false for every child.
                    item.TraverseItems(c =>
                    {
                        c.GhostedMatrix = null;
                        c.GhostScale = null;
                        return false;
                    });
                }
            }
            if (TransformGizmoList != null)
            {
                foreach (TransformGizmo2D transformGizmo in TransformGizmoList)
                {
                    // UpdateViewportGizmo runs once for each gizmo that was frozen during the
                    // drag, so the gizmo is redrawn after it is released.
                    if (transformGizmo?.Frozen == true)
                    {
                        transformGizmo.Frozen = false;
                        UpdateViewportGizmo();
                    }
                }
            }
            // A clone drag finishes by duplicating each selected item's track. Each copy keeps the
            // original name, is post-deserialised against the current project, and is inserted at
            // the index the original holds in its parent track or, for a top-level track, in its
            // sequence.
            if (m_isCloneTranslation)
            {
                foreach (CanvasItem item in GetSelected())
                {
                    GMBaseTrack newTrack = item.Track.adapter<GMTrackAdapter>().duplicate();
                    newTrack.name = item.Track.name;
                    newTrack.PostDeserialise(ProjectManager.Current);
                    if (item.Track.parentTrack != null)
                    {
                        GMTrackAdapter tracksAdapter = item.Track.parentTrack.adapter<GMTrackAdapter>();
                        tracksAdapter.insertTrack(newTrack, tracksAdapter.indexOf(item.Track));
                    }
                    else if (item.Track.parent is GMSequence)
                    {
                        GMSequenceAdapter seqAdapter = item.Track.parent.adapter<GMSequenceAdapter>();
                        seqAdapter.insertTrack(newTrack, seqAdapter.indexOf(item.Track));
                    }
                }
                m_isCloneTranslation = false;
            }
            // Cursor shape and hover highlights are refreshed from the release position, because
            // the mode is now Select.
            UpdateCursorState(_mousex, _mousey, _childx, _childy, _buttons);
            UpdateHighlightedItems(_childx, _childy, _buttons);
        }

        /// <summary>
        /// Applies one drag update for the current mode. The first gizmo in m_gizmoToAxes with a
        /// grabbed axis supplies the axis lock. If no axis is grabbed, gizmo stays null and all
        /// axes are free.
        /// </summary>
        private void ExecuteMouseAction(float _childX, float _childY, eMouseButtons _buttons)
        {
            bool dirty = false;
            eTransformGizmoAxis axes = eTransformGizmoAxis.None;
            TransformGizmo2D gizmo = null;
            foreach (KeyValuePair<TransformGizmo2D, eTransformGizmoAxis> kvp in m_gizmoToAxes)
            {
                if (kvp.Value != eTransformGizmoAxis.None)
                {
                    gizmo = kvp.Key;
                    axes = kvp.Value;
                    break;
                }
            }
            if (axes == eTransformGizmoAxis.None)
            {
                axes = eTransformGizmoAxis.AllAxes;
            }
            // The ViewportGizmo bit is masked out, so a drag started on the viewport gizmo and a
            // direct drag on the item reach the same case. The handlers themselves still read that
            // bit to decide whether to freeze the gizmo.
            switch (m_mouseAction & ~eUserInteraction.ViewportGizmo)
            {
                case eUserInteraction.MoveSequenceOrigin:
                    MoveOrigin(_childX, _childY);
                    // Moving the sequence origin returns here, skipping the undo flag and the item
                    // rebuild below.
                    return;
                case eUserInteraction.Translate:
                    dirty |= TranslateItems(_childX, _childY, _buttons, axes, gizmo);
                    break;
                case eUserInteraction.Scale:
                    dirty |= ScaleItems(_childX, _childY, _buttons, axes, gizmo);
                    break;
                case eUserInteraction.ScaleByBbox:
                    dirty |= ScaleItemsByBoundingBox(_childX, _childY, _buttons);
                    break;
                case eUserInteraction.ResizeFrame:
                    dirty |= ResizeFrame(_childX, _childY, _buttons);
                    break;
                case eUserInteraction.Rotate:
                    dirty |= RotateItems(_childX, _childY, _buttons, gizmo);
                    break;
                case eUserInteraction.MoveItemOrigin:
                    dirty |= MoveOriginItems(_childX, _childY, _buttons, axes, gizmo);
                    break;
            }
            // If any handler reports a change, the open undo step is marked as changed and every
            // canvas item is rebuilt from its new Deltas.
            if (dirty)
            {
                m_currentUndo.Changes = true;
                RebuildAllItemsInCanvas();
            }
        }

        /// <summary>
        /// Looks at the first interaction item only. If that item's track has a Position parameter
        /// track whose anim curve is not embedded (shared), the shared-curve warning is raised. The
        /// method returns true only when a handler answers with a bool true. No handler, a non-bool
        /// answer, or an empty or null list returns false.
        /// </summary>
        private bool CheckForExternalAnimCurve(IList<MouseInteractionItem> _items)
        {
            if (_items != null && _items.Any())
            {
                if (_items.First() is CanvasMouseInteractionItem canvasItem)
                {
                    GMParameterTrack paramTrack = canvasItem.Item?.Track?.tracks?.FirstOrDefault(_track => _track.builtinName == eBuiltinTrack.Position) as GMParameterTrack;
                    if (paramTrack != null)
                    {
                        GMAnimCurve animCurve = paramTrack.adapter<GMParameterTrackAdapter>().getAnimCurve();
                        if (animCurve != null && !animCurve.IsEmbedded)
                        {
                            if (OnShowSharedAnimCurveWarning.Throw(animCurve, paramTrack) is bool result)
                            {
                                return result;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Moves items by the mouse step. Settings are re-read on every update. Grid snapping needs
        /// both SnapToGrid and DisplayGrid. Smart guides are used only when grid snapping is off,
        /// something is selected and guides are enabled.
        /// </summary>
        private bool TranslateItems(float _childX, float _childY, eMouseButtons _buttons, eTransformGizmoAxis _axes, TransformGizmo2D _gizmo)
        {
            m_translationHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
            m_translationHelper.GridSnapX = GridSettings.XSpacing;
            m_translationHelper.GridSnapY = GridSettings.YSpacing;
            bool dirty = false;
            m_translationHelper.SmartGuide = !m_translationHelper.SnapToGrid && GetSelected().Any() && SmartGuidesEnabled ? m_smartGuide : null;
            // Alignments are recalculated on every update, because the selection bounds and origin
            // change as the items move.
            if (m_translationHelper.SmartGuide != null)
            {
                rect selectedBounds = GetSelectedBounds();
                m_translationHelper.SelectionBounds = selectedBounds;
                m_translationHelper.SelectionOrigin = GetSelectedOrigin();
                m_smartGuide.CalculateAlignments(selectedBounds, m_translationHelper.SelectionOrigin);
            }
            if (!m_translationHelper.Started)
            {
                // Only selected items that allow translation take part in the move.
                m_interactionItems = SelectionToInteractionItems(GetSelected().Where(s => s.AllowTranslate).ToList());
                // If the warning answers true, the mode becomes None and no interaction is begun,
                // so this drag does nothing more.
                if (CheckForExternalAnimCurve(m_interactionItems))
                {
                    m_mouseAction = eUserInteraction.None;
                    return dirty;
                }
                if (m_translationHelper.SmartGuide != null)
                {
                    // With the axis gizmo enabled, the selected items are left out of the
                    // alignment targets. Otherwise they are included.
                    bool ignoreSelected = IsGizmoEnabled(eBuiltinCanvasGizmo.AxisTransform);
                    m_smartGuide.AABoundsList = GetAlignableItemBounds(!ignoreSelected, true /*trackSmartGuideCoords*/);
                }
                // The callback opens the undo step, freezes every gizmo only for viewport-gizmo
                // drags, sets the gizmo space, and caches m_localTransform for the axis lock used
                // on later updates.
                m_translationHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null, () =>
                {
                    BeginUndoableMouseInteraction("Translate", m_interactionItems);
                    foreach (TransformGizmo2D transformGizmo in TransformGizmoList)
                    {
                        transformGizmo.Frozen = (m_mouseAction & eUserInteraction.ViewportGizmo) != 0;
                        transformGizmo.CurrentSpace = GetTransformGizmoViewportSpace();
                    }
                    m_localTransform = GetGizmoLocalTransform();
                });
            }
            else
            {
                // The callback receives a per-item screen step. The lambda captures dirty, so a
                // change to any item sets the value this method returns.
                m_translationHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, (_item, _xdiff, _ydiff, _scalex, _scaley, _angle, _resizeFlags) =>
                {
                    CanvasMouseInteractionItem item = (CanvasMouseInteractionItem)_item;
                    if (!item.Item.AllowTranslateX)
                    {
                        _xdiff = 0;
                    }
                    if (!item.Item.AllowTranslateY)
                    {
                        _ydiff = 0;
                    }
                    // Deltas holds the translation accumulated so far. The axis restriction works
                    // on this total, not on the single step.
                    Vector3 translation = new Vector3(item.Item.Deltas.X, item.Item.Deltas.Y, 0);
                    // With the hotkey held, the smaller axis is zeroed in both the total and the
                    // current step. Example: accumulated (12, 13) has length about 17.7, which
                    // exceeds 16; since |12| < |13|, X becomes 0 and the move snaps to vertical.
                    if (Hotkey.IsPressed(RestrictTranslationAxisHotkey) && translation.Length > 16f) // Useless to restrict axis when we're moving slowly
                    {
                        if (Math.Abs(item.Item.Deltas.X) >= Math.Abs(item.Item.Deltas.Y))
                        {
                            item.Item.Deltas.Y = 0;
                            _ydiff = 0;
                        }
                        else
                        {
                            item.Item.Deltas.X = 0;
                            _xdiff = 0;
                        }
                    }
                    // The gizmo axis lock is applied in gizmo space first. The step is then
                    // converted into the item's local space before it is added to its Deltas.
                    _gizmo?.TransformPointByAxisLock(m_localTransform, _axes, ref _xdiff, ref _ydiff);
                    item.Item.TransformGlobalToLocal(ref _xdiff, ref _ydiff);
                    item.Item.Deltas.X += _xdiff;
                    item.Item.Deltas.Y += _ydiff;
                    // Previous holds the Deltas from the last change. Because of |=, DirtyPosition
                    // stays set once raised; nothing here clears it.
                    item.Item.DirtyPosition |= item.Item.Deltas.X != item.Previous.X || item.Item.Deltas.Y != item.Previous.Y;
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
        /// Scales items from the mouse offset since the drag started. This mode tracks its own
        /// m_startedScaling flag instead of the helper's Started. EndUserInput resets that flag.
        /// </summary>
        private bool ScaleItems(float _childX, float _childY, eMouseButtons _buttons, eTransformGizmoAxis _axes, TransformGizmo2D _gizmo)
        {
            m_scaleHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
            m_scaleHelper.GridSnapX = GridSettings.XSpacing;
            m_scaleHelper.GridSnapY = GridSettings.YSpacing;
            bool dirty = false;
            if (!m_startedScaling)
            {
                m_interactionItems = SelectionToInteractionItems(GetSelected().Where(s => s.AllowScale).ToList());
                m_scaleStart = new point(_childX, _childY);
                // The tightest selection size and divisors fix the sensitivity for the whole drag.
                // The m_scaleMagnitude point is reused between drags.
                m_scaleSize = GetSelectedTightestSize(out float wDiv, out float hDiv);
                if (m_scaleMagnitude == null)
                {
                    m_scaleMagnitude = new point();
                }
                // Sensitivity per axis is the larger of a quarter of the divisor and the size
                // times the constant raised to the size. The mouse offset is divided by this value
                // to give the scale change.
                m_scaleMagnitude.x = Math.Max(wDiv * 0.25f, (float)(m_scaleSize.x * Math.Pow(0.99009901285171508789f, m_scaleSize.x)));
                m_scaleMagnitude.y = Math.Max(hDiv * 0.25f, (float)(m_scaleSize.y * Math.Pow(0.99009901285171508789f, m_scaleSize.y)));
                m_startedScaling = true;
                if (_gizmo != null)
                {
                    _gizmo.Frozen = (m_mouseAction & eUserInteraction.ViewportGizmo) != 0;
                    _gizmo.CurrentSpace = GetTransformGizmoViewportSpace();
                }
                m_localTransform = GetGizmoLocalTransform();
                // Here the undo step is opened in the helper's begin callback. The update path
                // below opens it again if m_currentUndo is still null.
                m_scaleHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null, () =>
                {
                    BeginUndoableMouseInteraction("Scale", m_interactionItems);
                });
            }
            else
            {
                m_scaleHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, (_item, _x, _y, _scalex, _scaley, _angle, _resizeFlags) =>
                {
                    float xdiff, ydiff;
                    // The offset is measured from m_scaleStart using the captured _childX/_childY,
                    // not the callback's _x/_y. The change is therefore absolute for the drag and
                    // is added to Original, never accumulated.
                    xdiff = (_childX - m_scaleStart.x) / m_scaleMagnitude.x;
                    ydiff = (_childY - m_scaleStart.y) / m_scaleMagnitude.y;
                    if (m_currentUndo == null) // Or else undo item will have deltas at max
                    {
                        BeginUndoableMouseInteraction("Scale", m_interactionItems);
                    }
                    _gizmo?.TransformPointByAxisLock(m_localTransform, _axes, ref xdiff, ref ydiff);
                    // Without a gizmo, the grabbed bounding-box handle decides the axes. A side
                    // handle zeroes the other axis. Left and Top negate the offset, so dragging a
                    // left handle 0.2 units left gives +0.2 (growth), not -0.2.
                    if (_gizmo == null)
                    {
                        m_scaleHelper.CalculateSnapPosition(ref xdiff, ref ydiff);
                        bool x = false, y = false;
                        if ((_resizeFlags & eResizeFlags.Left) != 0 || (_resizeFlags & eResizeFlags.Right) != 0)
                        {
                            x = true;
                        }
                        if ((_resizeFlags & eResizeFlags.Top) != 0 || (_resizeFlags & eResizeFlags.Bottom) != 0)
                        {
                            y = true;
                        }
                        if (!x)
                        {
                            xdiff = 0;
                        }
                        if (!y)
                        {
                            ydiff = 0;
                        }
                        if ((_resizeFlags & eResizeFlags.Left) != 0)
                        {
                            xdiff *= -1;
                        }
                        if ((_resizeFlags & eResizeFlags.Top) != 0)
                        {
                            ydiff *= -1;
                        }
                    }
                    // Shift keeps the aspect ratio of m_scaleSize by deriving the smaller offset
                    // from the larger one. Example: size 200x100, xdiff 0.5 and positive scale
                    // signs give ydiff = 100/200 × 0.5 = 0.25. A zero dimension uses a ratio of 1,
                    // which avoids a division by zero.
                    if ((_buttons & eMouseButtons.ShiftMod) != 0)
                    {
                        if (Math.Abs(xdiff) > Math.Abs(ydiff))
                        {
                            // The product of the local scale signs keeps both offsets in the same
                            // visual direction when one axis of the gizmo transform is mirrored.
                            ydiff = (m_scaleSize.x == 0 ? 1 : m_scaleSize.y / m_scaleSize.x) * xdiff * Math.Sign(m_localTransform.ScaleX) * Math.Sign(m_localTransform.ScaleY);
                        }
                        else
                        {
                            xdiff = (m_scaleSize.y == 0 ? 1 : m_scaleSize.x / m_scaleSize.y) * ydiff * Math.Sign(m_localTransform.ScaleY) * Math.Sign(m_localTransform.ScaleX);
                        }
                    }
                    // This loop writes the same offsets to every interaction item, not only the
                    // _item passed to the callback.
                    foreach (CanvasMouseInteractionItem item in m_interactionItems)
                    {
                        item.Item.Deltas.ScaleX = item.Original.ScaleX + xdiff;
                        item.Item.Deltas.ScaleY = item.Original.ScaleY + ydiff;
                        item.Item.DirtyScale |= item.Previous.ScaleX != item.Item.Deltas.ScaleX || item.Previous.ScaleY != item.Item.Deltas.ScaleY;
                        if (item.Item.DirtyScale)
                        {
                            dirty = true;
                            item.Previous = item.Item.Deltas;
                        }
                    }
                });
            }
            return dirty;
        }

        /// <summary>
        /// Resizes a frame item's frame. Only the first selected item is used, and only if it is a
        /// CanvasFrameItem. Otherwise nothing starts, Started stays false, and the next update
        /// tries again.
        /// </summary>
        private bool ResizeFrame(float _childX, float _childY, eMouseButtons _buttons)
        {
            bool dirty = false;
            if (!m_frameResizeHelper.Started)
            {
                CanvasFrameItem selectedItem = GetSelected().FirstOrDefault() as CanvasFrameItem;
                if (selectedItem != null)
                {
                    // The handle grabbed is taken from the scale helper's ResizeFlags, so the
                    // frame helper resizes from the same edge.
                    m_frameResizeHelper.ResizeFlags = m_scaleHelper.ResizeFlags;
                    m_interactionItems = new List<MouseInteractionItem> { new CanvasMouseInteractionItem(selectedItem) };
                    m_frameResizeHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null, () =>
                    {
                        BeginUndoableMouseInteraction("Resize Frame", m_interactionItems);
                    });
                }
            }
            else
            {
                m_frameResizeHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, (_item, _xdiff, _ydiff, _frameWDelta, _frameHDelta, _angle, _resizeFlags) =>
                {
                    CanvasMouseInteractionItem item = (CanvasMouseInteractionItem)_item;
                    CanvasFrameItem frameItem = item.Item as CanvasFrameItem;
                    float xdiff = _xdiff, ydiff = _ydiff;
                    if (!item.Item.AllowTranslateX)
                    {
                        xdiff = 0;
                    }
                    if (!item.Item.AllowTranslateY)
                    {
                        ydiff = 0;
                    }
                    // DirtyFrame is assigned, not OR-ed, so it reflects only this step. The frame
                    // width and height deltas accumulate.
                    frameItem.DirtyFrame = _frameWDelta != 0 || _frameHDelta != 0;
                    frameItem.DeltaFrameW += _frameWDelta;
                    frameItem.DeltaFrameH += _frameHDelta;
                    // Any position shift from resizing (for example, from a left or top edge) is
                    // added to the scale-driven position channel.
                    item.Item.Deltas.XFromScale += xdiff;
                    item.Item.Deltas.YFromScale += ydiff;
                    item.Item.DirtyPosition |= item.Previous.XFromScale != item.Item.Deltas.XFromScale || item.Previous.YFromScale != item.Item.Deltas.YFromScale;
                    if (item.Item.DirtyPosition || frameItem.DirtyFrame)
                    {
                        dirty = true;
                        item.Previous = item.Item.Deltas;
                    }
                });
            }
            return dirty;
        }

        /// <summary>
        /// Scales through the selection's bounding-box handles. The helper supplies the absolute
        /// scale and position for each item. Smart guides apply only when exactly one item is
        /// selected, using that item's own global bounds.
        /// </summary>
        private bool ScaleItemsByBoundingBox(float _childX, float _childY, eMouseButtons _buttons)
        {
            m_scaleHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
            m_scaleHelper.GridSnapX = GridSettings.XSpacing;
            m_scaleHelper.GridSnapY = GridSettings.YSpacing;
            bool dirty = false;
            m_scaleHelper.SmartGuide = !m_scaleHelper.SnapToGrid && GetSelected().Count() == 1 && SmartGuidesEnabled ? m_smartGuide : null;
            if (m_scaleHelper.SmartGuide != null)
            {
                rect selectedBounds = GetSelected()[0].SelfGlobalBounds;
                m_scaleHelper.SelectionBounds = selectedBounds;
                m_smartGuide.CalculateAlignments(selectedBounds);
            }
            if (!m_scaleHelper.Started)
            {
                m_interactionItems = SelectionToInteractionItems(GetSelected().Where(s => s.AllowScale).ToList());
                if (m_scaleHelper.SmartGuide != null)
                {
                    bool ignoreSelected = IsGizmoEnabled(eBuiltinCanvasGizmo.AxisTransform);
                    m_smartGuide.AABoundsList = GetAlignableItemBounds(!ignoreSelected, true);
                }
                m_scaleHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null, () =>
                {
                    BeginUndoableMouseInteraction("Scale Bbox", m_interactionItems);
                });
            }
            else
            {
                m_scaleHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, (_item, _x, _y, _scalex, _scaley, _angle, _resizeFlags) =>
                {
                    CanvasMouseInteractionItem item = (CanvasMouseInteractionItem)_item;
                    // Offsets are absolute from the drag start. Example: OriginalScaleX 2 and a
                    // reported _scalex of 2.5 give an offset of 0.5, which is added to
                    // Original.ScaleX. Repeated updates therefore never compound.
                    float xScaleOffset = _scalex - item.OriginalScaleX, yScaleOffset = _scaley - item.OriginalScaleY;
                    float xTransOffset = _x - item.X, yTransOffset = _y - item.Y;
                    // Each locked scale or translate axis has its offset zeroed, so that component
                    // stays at its original value.
                    if (!item.Item.AllowScaleX)
                    {
                        xScaleOffset = 0;
                    }
                    if (!item.Item.AllowScaleY)
                    {
                        yScaleOffset = 0;
                    }
                    if (!item.Item.AllowTranslateX)
                    {
                        xTransOffset = 0;
                    }
                    if (!item.Item.AllowTranslateY)
                    {
                        yTransOffset = 0;
                    }
                    item.Item.Deltas.ScaleX = item.Original.ScaleX + xScaleOffset;
                    item.Item.Deltas.ScaleY = item.Original.ScaleY + yScaleOffset;
                    item.Item.Deltas.XFromScale = item.Original.XFromScale + xTransOffset;
                    item.Item.Deltas.YFromScale = item.Original.YFromScale + yTransOffset;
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
        /// Rotates items around the pivot the helper uses. Grid settings are passed through, but no
        /// smart guides are set up for rotation.
        /// </summary>
        private bool RotateItems(float _childX, float _childY, eMouseButtons _buttons, TransformGizmo2D _gizmo)
        {
            m_rotateHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
            m_rotateHelper.GridSnapX = GridSettings.XSpacing;
            m_rotateHelper.GridSnapY = GridSettings.YSpacing;
            bool dirty = false;
            if (!m_rotateHelper.Started)
            {
                m_interactionItems = SelectionToInteractionItems(GetSelected().Where(s => s.AllowRotate).ToList());
                m_rotateHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null, () =>
                {
                    BeginUndoableMouseInteraction("Rotate", m_interactionItems);
                    if (_gizmo != null)
                    {
                        // The gizmo is frozen only for drags started on the viewport gizmo.
                        _gizmo.Frozen = (m_mouseAction & eUserInteraction.ViewportGizmo) != 0;
                    }
                });
            }
            else
            {
                m_rotateHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, (_item, _x, _y, _scalex, _scaley, _angle, _resizeFlags) =>
                {
                    CanvasMouseInteractionItem item = (CanvasMouseInteractionItem)_item;
                    // RotationDirectionFix is applied per item, so an item with this factor set
                    // turns by the scaled angle rather than the raw one.
                    _angle *= item.Item.RotationDirectionFix;
                    // With several items and the group-origin mode, each item also orbits the
                    // shared pivot. The helper's position for the item becomes an absolute offset
                    // in the rotation-driven position channel.
                    if (Selections?.Count > 1 && OriginSelectGizmo.CurrentOriginMode == MultiSelectOriginMode.GroupOrigin)
                    {
                        float xTransOffset = _x - item.X, yTransOffset = _y - item.Y;
                        if (!item.Item.AllowTranslateX)
                        {
                            xTransOffset = 0;
                        }
                        if (!item.Item.AllowTranslateY)
                        {
                            yTransOffset = 0;
                        }
                        item.Item.Deltas.XFromRotation = item.Original.XFromRotation + xTransOffset;
                        item.Item.Deltas.YFromRotation = item.Original.YFromRotation + yTransOffset;
                        item.Item.DirtyPosition |= item.Item.Deltas.XFromRotation != item.Previous.XFromRotation || item.Item.Deltas.YFromRotation != item.Previous.YFromRotation;
                    }
                    // Rotation is absolute from the drag start: Original.Rotation plus the angle
                    // reported for this update.
                    if (item.Item.AllowRotate)
                    {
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
        /// Moves items' pivot origins. It uses the same translation helper and smart-guide setup as
        /// TranslateItems, but alignments are calculated without the selection origin.
        /// </summary>
        private bool MoveOriginItems(float _childX, float _childY, eMouseButtons _buttons, eTransformGizmoAxis _axes, TransformGizmo2D _gizmo)
        {
            m_translationHelper.SnapToGrid = GridSettings.SnapToGrid && GridSettings.DisplayGrid;
            m_translationHelper.GridSnapX = GridSettings.XSpacing;
            m_translationHelper.GridSnapY = GridSettings.YSpacing;
            bool dirty = false;
            m_translationHelper.SmartGuide = !m_translationHelper.SnapToGrid && GetSelected().Any() && SmartGuidesEnabled ? m_smartGuide : null;
            if (m_translationHelper.SmartGuide != null)
            {
                rect selectedBounds = GetSelectedBounds();
                m_translationHelper.SelectionBounds = selectedBounds;
                m_smartGuide.CalculateAlignments(selectedBounds);
            }
            if (!m_translationHelper.Started)
            {
                m_interactionItems = SelectionToInteractionItems(GetSelected().Where(s => s.AllowTranslate).ToList());
                if (m_translationHelper.SmartGuide != null)
                {
                    bool ignoreSelected = IsGizmoEnabled(eBuiltinCanvasGizmo.AxisTransform);
                    m_smartGuide.AABoundsList = GetAlignableItemBounds(!ignoreSelected, true /*trackSmartGuideCoords*/);
                }
                m_translationHelper.BeginInteraction(_childX, _childY, _buttons, m_interactionItems, null, () =>
                {
                    BeginUndoableMouseInteraction("Move Origin", m_interactionItems);
                    if (_gizmo != null)
                    {
                        _gizmo.Frozen = (m_mouseAction & eUserInteraction.ViewportGizmo) != 0;
                        _gizmo.CurrentSpace = GetTransformGizmoViewportSpace();
                    }
                    m_localTransform = GetGizmoLocalTransform();
                });
            }
            else
            {
                m_translationHelper.UpdateInteraction(_childX, _childY, _buttons, m_interactionItems, null, (_item, _xdiff, _ydiff, _scalex, _scaley, _angle, _resizeFlags) =>
                {
                    CanvasMouseInteractionItem item = (CanvasMouseInteractionItem)_item;
                    if (!item.Item.AllowTranslateX)
                    {
                        _xdiff = 0;
                    }
                    if (!item.Item.AllowTranslateY)
                    {
                        _ydiff = 0;
                    }
                    // The axis-locked global step is then written to two channels, the item's
                    // origin in its own space and its position in its parent's space.
                    _gizmo?.TransformPointByAxisLock(m_localTransform, _axes, ref _xdiff, ref _ydiff);
                    Vector4 translations = new Vector4(_xdiff, _ydiff, 0, 1);
                    CanvasItem parent;
                    // First we must get origin coords in local space to apply a translation from origin to local (global coord not origin)...
                    Matrix4 matrix = item.Item.ClientToChildMatrix; // self so far
                    matrix = matrix.Inverted();
                    // The translation part is cleared, so only rotation and scale act on the step.
                    // This is required because the step is a direction, not a position.
                    translations = matrix.ClearTranslation() * translations;
                    item.Item.Deltas.OriginX += translations.X;
                    item.Item.Deltas.OriginY += translations.Y;
                    item.Item.DirtyOrigin |= item.Item.Deltas.OriginX != item.Previous.OriginX || item.Item.Deltas.OriginY != item.Previous.OriginY;
                    // ...then apply the translation in local space
                    translations.X = _xdiff;
                    translations.Y = _ydiff;
                    // An item with no parent item keeps the global step unchanged for its position
                    // offset.
                    parent = CanvasItem.GetParentItem(item.Item);
                    if (parent != null)
                    {
                        matrix = parent.ClientToChildMatrix; // view the parent's transform and invert it so we get points relative to the parent and can transform them
                        matrix = matrix.Inverted();
                        translations = matrix.ClearTranslation() * translations;
                    }
                    item.Item.Deltas.XFromOrigin += translations.X;
                    item.Item.Deltas.YFromOrigin += translations.Y;
                    item.Item.DirtyPosition |= item.Item.Deltas.XFromOrigin != item.Previous.XFromOrigin || item.Item.Deltas.YFromOrigin != item.Previous.YFromOrigin;
                    if (item.Item.DirtyOrigin || item.Item.DirtyPosition)
                    {
                        dirty = true;
                        item.Previous = item.Item.Deltas;
                    }
                });
            }
            return dirty;
        }
        #region Overlap Windows
        /// <summary>
        /// Moves the hover highlight to the item under the cursor among _items. The previous
        /// highlights are cleared first, so items no longer in the list do not stay highlighted.
        /// The list is copied, so later changes to _items do not affect m_highlightedItems. A null
        /// or empty list clears the item under the cursor.
        /// </summary>
        private void HighlightItemsUnderCursor(ICollection<CanvasItem> _items, float _childx, float _childy)
        {
            if (m_highlightedItems != null)
            {
                foreach (CanvasItem item in m_highlightedItems)
                {
                    item.IsHighlighted = false;
                }
            }
            CanvasItem prevItem = m_itemUnderCursor;
            m_highlightedItems = _items == null ? null : new List<CanvasItem>(_items);
            if (m_highlightedItems != null && m_highlightedItems.Count > 0)
            {
                // SelectItemUnderCursor picks the item from the highlighted list and sets
                // IsHighlighted through the callback.
                m_itemUnderCursor = SelectItemUnderCursor(_childx, _childy, m_highlightedItems, _item => _item.IsHighlighted = true);
            }
            else
            {
                m_itemUnderCursor = null;
            }
            // The overlap window also updates when nothing is under the cursor, provided a window
            // is open, so its state can follow the cursor leaving all items.
            if (m_itemUnderCursor != null || m_currentItemOverlapWindow != null)
            {
                UpdateOverlapItemWindowState();
            }
            if (m_itemUnderCursor != null && m_itemUnderCursor != prevItem) // Don't update gizmo while hovering over the same item, the UpdateCursorState callee might have already done that though
            {
                // The gizmo is only refreshed when there is no visible, active selection, so it
                // keeps showing the selection rather than the hovered item.
                if (GetSelected() == null || !GetSelected().Any(_i => _i.Visible && !_i.Deactivated))
                {
                    UpdateViewportGizmo();
                }
            }
        }
        #endregion
    }
}
