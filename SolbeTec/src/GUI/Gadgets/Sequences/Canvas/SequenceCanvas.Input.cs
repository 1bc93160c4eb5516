using Quad = SolbeTec.Core.Utils.rect;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;
using System.Linq;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Resources;
using SolbeTec.KeyboardShortcuts;
using Vector = System.Numerics.Vector2;
using SolbeTec.GUI.Gadgets.Sequences.Plugins;
using System;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas
    {
        /// <summary>
        /// Grows or shrinks the live box selection. Items newly overlapping _area are selected and
        /// remembered in TempSelections, so that only those items, and not ones selected before the
        /// drag began, are deselected when the box stops covering them.
        /// </summary>
        private void SelectByRectangle(rect _area, float childX, float childY)
        {
            // Find the rect between the origin and the area
            m_selectrect.left   = Math.Min(m_selectRectStart.x, childX);
            // Min/max ordering keeps the rectangle's left at or below its right and its top at or
            // below its bottom, whichever way the box is dragged from m_selectRectStart.
            m_selectrect.right  = Math.Max(m_selectRectStart.x, childX);
            m_selectrect.top    = Math.Min(m_selectRectStart.y, childY);
            m_selectrect.bottom = Math.Max(m_selectRectStart.y, childY);

            // Perform selection ratios against _selectrect
            TraverseItems(c =>
            {
                if (c.Deactivated) return false;

                // The backdrop image is never box-selected, even when the box covers it.
                if (c == canvasBackdropImage)
                    return false;

                // Select items in rect and record that you are anticipating shift, so ambiguous items can be deselected as well.
                if (!c.IsSelected && c.RectOverlapsThis(_area)) {
                    CloseToolbox();
                    SelectItem(c, true);

                    TempSelections.Add(c);
                }
                // if rect is released and there are ambiguous items, deselect them.
                else if (c.IsSelected && TempSelections.Contains(c) && !c.RectOverlapsThis(_area)) {
                    DeselectItem(c, true);

                    // Removing the item here lets it be re-selected and tracked again if the box
                    // grows back over it in the same drag.
                    TempSelections.Remove(c);
                }
                
                return false;
            }, null, false);

            RequireRenderEditor = true;
        }

        /// <summary>
        /// Starts an undo action that records only the canvas items among _items. Other
        /// MouseInteractionItem kinds are dropped by OfType.
        /// </summary>
        private void BeginUndoableMouseInteraction(string _desc, IEnumerable<MouseInteractionItem> _items)
        {
            m_currentUndo = new MouseUndoAction(this, _items.OfType<CanvasMouseInteractionItem>().ToList());
            UndoManager.StartUndoableAction(_desc, m_currentUndo);
            StartUserInput();
        }

        /// <summary>
        /// When _autorecordChanges is true the pending undo action is cancelled rather than
        /// committed. In both branches m_currentUndo is cleared and OnApplyAutoRecord is raised.
        /// </summary>
        private void EndUndoableMouseInteraction(bool _autorecordChanges)
        {
            // Guards against ending twice, or ending without a matching
            // BeginUndoableMouseInteraction.
            if (m_currentUndo == null) return; // Nothing to do here.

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
        /// Rebuild the bounds and matrices of all canvas items in the tree, going from the top down.
        /// </summary>
        private void RebuildAllItemsInCanvas()
        {
            // Matrices are rebuilt on the way down so that each child sees its parent's new
            // matrix. Bounds are then updated on the way up, so a parent's bounds already include
            // its rebuilt children.
            TraverseItems(item =>
            {
                item.RebuildMatrices();
                return false;
            }, item =>
            {
                item.UpdateBoundsBasedOnChildren();
                item.UserUpdated();
                return false;
            });
        }

        /// <summary>
        /// Simple function that checks if any item can be selected at those coordinates
        /// </summary>
        public bool AnyItemUnderCursor(float _childX, float _childY)
        {
            bool found = false;
            TraverseItems(_item =>
            {
                if (_item.Deactivated) return false;
                // Returning true stops the traversal at the first hit.
                if (_item.PointWithinThis(_childX, _childY)) { found = true; return true; }
                return false;
            }, null, false);

            return found;
        }

        /// <summary>
        /// Choose which item should be selected from the given list of items. Returns null if none could be selected.
        /// </summary>
        private static CanvasItem SelectItemUnderCursor(float _childx, float _childy, IEnumerable<CanvasItem> _items, CanvasItemCallback _foreach = null)
        {
            // Picks the item whose bounds centre lies nearest the cursor. For example, centres at
            // squared distances 25 and 9 pick the 9 item. On equal distances the smaller or equal
            // surface wins, and later items win full ties.
            point mouse = new(_childx, _childy);

            int minpriority = int.MaxValue;
            int selectedsurface = int.MaxValue;
            CanvasItem selecteditem = null;

            foreach (var item in _items)
            {
                _foreach?.Invoke(item);

                // GetInputPriority returns int.MaxValue when the cursor is outside the item. Such
                // an item can never beat the starting minpriority, so no item is picked and the
                // method returns null.
                if (GetInputPriority(mouse, item) is var priority and < int.MaxValue) {
                    if (priority < minpriority) {
                        minpriority = priority;
                        selectedsurface = (int)item.GlobalBounds.surface;
                        selecteditem = item;
                    } else if (priority == minpriority) {
                        int surface = (int)item.GlobalBounds.surface;
                        if (surface <= selectedsurface) {
                            selectedsurface = surface;
                            selecteditem = item;
                        }
                    }
                }
            }

            return selecteditem;
        }

        
        /// <summary>
        /// Reuses one list between calls. The returned list is overwritten by the next call, so
        /// callers must not keep it.
        /// </summary>
        private IList<CanvasItem> GetItemsUnderCursor(float _childX, float _childY, bool _nestedItems = false)
        {
            if (m_itemsUnderCursorList == null) m_itemsUnderCursorList = new List<CanvasItem>(8);
            else                                m_itemsUnderCursorList.Clear();

            TraverseItems(_item =>
            {
                if (!_item.Deactivated && _item.PointWithinThis(_childX, _childY))
                    m_itemsUnderCursorList.Add(_item);
                return false;
            }, null, _nestedItems);

            return m_itemsUnderCursorList;
        }

        /// <summary>
        /// Lower means a stronger claim: the squared distance from the cursor to the bounds centre,
        /// truncated to int. int.MaxValue means the cursor is outside. Oriented items are measured
        /// by the area of their oriented box.
        /// </summary>
        private static int GetInputPriority(point _mouse, ICanvasElement _item)
        {
            rect rect;
            if(_item is STraitBoundingBox bba)
                rect = bba.OrientedBoundingBox.Area();
            else
                rect = _item.GlobalBounds;

            if (!rect.Contains(_mouse))
                return int.MaxValue;

            return (int)rect.Centre().DistanceSquared(_mouse);
        }

        /// <summary>
        /// Order sets precedence: sequence origin, then the transform gizmo, the multi-select
        /// origin gizmo, plugins, the multi-select hotkey, and only then the selection-frame hit
        /// zones. Every result is limited to AllowedInteractions.
        /// </summary>
        private eUserInteraction CalculateMouseAction(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // First, check if the cursor was over the sequence's origin.
            if (((AllowedInteractions & eUserInteraction.MoveSequenceOrigin) != 0)
                && IsMouseWithinOrigin(_mouseX, _mouseY) && Sequence?.lockOrigin != true)
                return eUserInteraction.MoveSequenceOrigin;
            
            // Check if the Transform Gizmo is handling input.
            IList<CanvasItem> selected = GetSelected();
            if (selected != null && selected.Count > 0 && IsShowingViewportGizmo()) {
                foreach (TransformGizmo2D gizmo in TransformGizmoList) {
                    // The first gizmo whose axis is under the cursor and whose mode is allowed
                    // wins. ViewportGizmo is OR'd in so ChangeCursor can choose the transform
                    // cursors.
                    if (TransformGizmo2D.IsAxisLock(gizmo.GetMouseOverAxes(GetTransformGizmoViewportSpace(), _mouseX, _mouseY, m_layout.ClipScale, GUILayout.DPIPixelToScreenConversion))) {
                        switch (gizmo.CurrentMode) {
                            case eTransformGizmo.Translate:
                                if ((AllowedInteractions & eUserInteraction.Translate) != 0) {
                                    return eUserInteraction.Translate | eUserInteraction.ViewportGizmo;
                                }
                                break;
                            case eTransformGizmo.Scale:
                                if ((AllowedInteractions & eUserInteraction.Scale) != 0) {
                                    return eUserInteraction.Scale | eUserInteraction.ViewportGizmo;
                                }
                                break;
                            case eTransformGizmo.Rotate:
                                if ((AllowedInteractions & eUserInteraction.Rotate) != 0) {
                                    return eUserInteraction.Rotate | eUserInteraction.ViewportGizmo;
                                }
                                break;
                            case eTransformGizmo.Origin:
                                if ((AllowedInteractions & eUserInteraction.MoveItemOrigin) != 0) {
                                    return eUserInteraction.MoveItemOrigin | eUserInteraction.ViewportGizmo;
                                }
                                break;
                        }
                    }
                }
            }

            // Check if the Multi Select Origin Gizmo is handling input
            if (selected != null && selected.Count > 1 && IsShowingMultiSelectOriginGizmo()) {
                // SelectedButtons is stored as a side effect even when no button is hit, which
                // resets it to None.
                SelectedButtons = OriginSelectGizmo.IsOverButton(_mouseX, _mouseY, m_layout.ClipScale);

                if (SelectedButtons != 0)
                    return eUserInteraction.OriginSelectGizmo;
            }

            if (((AllowedInteractions & eUserInteraction.Plugin) != 0)) {
                // Stored so ChangeCursor can read this plugin's cursor for the Plugin action.
                m_mouseOverPlugin = MouseOverPlugin(_mouseX, _mouseY);
                if (m_mouseOverPlugin != null) return eUserInteraction.Plugin;
            }

            if ((AllowedInteractions & eUserInteraction.Select) != 0) {
                // Allow the user to perform normal selection options if they want to.
                if (Hotkey.IsPressed("Select Multiple")) {
                    return eUserInteraction.Select;
                }
            }

            // If there are no items in the array, just return that the user should perform Select operations.
            if (selected == null || selected.Count == 0 || selected.Contains(canvasBackdropImage)) {
                // A selection that includes the backdrop never offers move, scale or rotate
                // handles.
                return eUserInteraction.Select & AllowedInteractions;
            }

            float margin = (BoundsMargin?.value ?? 0.0f);
            rect bounds = GetSelectedBounds(margin);
            // The zones nest: bounds, then a resize band of ResizeThickness, then a rotate band of
            // RotateThickness outside it. Thicknesses are divided by ClipScale so they keep the
            // same on-screen size at any zoom.
            rect outer = bounds.Extrude((ResizeThickness?.value ?? DEFAULT_RESIZE_ROTATE_THICKNESS) / m_layout.ClipScale);
            rect angle = outer.Extrude((RotateThickness?.value ?? DEFAULT_RESIZE_ROTATE_THICKNESS) / m_layout.ClipScale);

            // If the cursor wasn't over the canvas area, return with the default action.
            if (!angle.Contains(_mouseX, _mouseY)) {
                return eUserInteraction.Select & AllowedInteractions;
            }

            // Otherwise, if only 1 item is selected, return scaling over item outline or move inside and rotate outside.
            if (selected.Count == 1) {
                CanvasItem single = selected[0];
                STraitBoundingBox bba = single as STraitBoundingBox;
                if (bba != null) {
                    polygon area = bba.OrientedBoundingBox;

                    // For a single item, the inside of its oriented box takes precedence over the
                    // scale and rotate bands.
                    if (((AllowedInteractions & eUserInteraction.Translate) != 0) && area.Hits(_mouseX, _mouseY)) {
                        if (single.AllowTranslate) {
                            return eUserInteraction.Translate;
                        }

                        return eUserInteraction.Select & AllowedInteractions;
                    }

                    float extrudemargin = (ResizeThickness?.value ?? DEFAULT_RESIZE_ROTATE_THICKNESS) / m_layout.ClipScale;

                    margin += extrudemargin;
                    if (single.AllowScale) {
                        // A copy is extruded so the item's own oriented box is not changed.
                        area = bba.OrientedBoundingBox != null ? new polygon(bba.OrientedBoundingBox) : bba.GetPolygon(single.ClientToChildMatrix);
                        area.Extrude(margin, margin);
                        if (((AllowedInteractions & eUserInteraction.ScaleByBbox) != 0) && area.Hits(_mouseX, _mouseY)) {
                            // Right-dragging on the scale band gives a free scale instead of a
                            // bounding-box scale.
                            if ((_buttons & eMouseButtons.Right) != 0 && (AllowedInteractions & eUserInteraction.Scale) != 0) {
                                return eUserInteraction.Scale;
                            }

                            // Get scale cursor direction;
                            CanvasMouseInteractionItem cmii = new CanvasMouseInteractionItem(single);
                            // The helper's thickness must match the band just tested, so the
                            // cursor direction is worked out from the same geometry.
                            m_scaleHelper.ResizeThickness = m_scaleHelper.ResizeThickness.WithValue(extrudemargin);
                            m_scaleCursorDir = m_scaleHelper.CalculateScaleCursorDirection(cmii, _mouseX, _mouseY);

                            if (single is CanvasFrameItem cfi && cfi.ScaleResizesFrame) {
                                return eUserInteraction.ResizeFrame;
                            }

                            return eUserInteraction.ScaleByBbox;
                        }
                    }
                    if (single.AllowRotate) {
                        if ((single.ChildElements?.Count ?? 0) == 0) {
                            // Rotate adds its thickness on top of the resize margin. It is only
                            // offered for items without children.
                            margin += (RotateThickness?.value ?? DEFAULT_RESIZE_ROTATE_THICKNESS) / m_layout.ClipScale;
                            area = bba.OrientedBoundingBox != null ? new polygon(bba.OrientedBoundingBox) : bba.GetPolygon(single.ClientToChildMatrix);
                            area.Extrude(margin, margin);
                            if (((AllowedInteractions & eUserInteraction.Rotate) != 0) && area.Hits(_mouseX, _mouseY)) {
                                return eUserInteraction.Rotate;
                            }
                        }
                    }
                }


                // It's not as easy as just checking the cursor because the item might be deactivated due to collision boundary.
                if ((single.ChildElements?.Count ?? 0) == 0) {
                    // A single item with children falls through to the multi-selection bounds
                    // tests below.
                    return eUserInteraction.Select & AllowedInteractions; // If the item has children, they will be selected instead
                }

            }

            // Otherwise, we're selecting more than 1, so to disambiguate between move and rotate, we must check the bounds.
            if (((AllowedInteractions & eUserInteraction.Translate) != 0) && bounds.Contains(_mouseX, _mouseY))
            {
                if(selected.Any(s => s.AllowTranslate)) {
                    return eUserInteraction.Translate;
                }
            }

            if (((AllowedInteractions & eUserInteraction.Rotate) != 0) && angle.Contains(_mouseX, _mouseY))
            {
                if (selected.Any(s => s.AllowRotate)) {
                    return eUserInteraction.Rotate;
                }
            }

            // Currently there is no way to scale a selection of items through the grid, so if none match, return a generic selection action.
            return eUserInteraction.Select & AllowedInteractions;
        }

        /// <summary>
        /// Returns the size of the selection. For one oriented item this is its oriented edge
        /// lengths. The out values hold the largest axis-aligned bounding box width and height
        /// found in the selection. An empty selection gives zeros.
        /// </summary>
        private point GetSelectedTightestSize(out float sourceWidth, out float sourceHeight)
        {
            IList<CanvasItem> selections = GetSelected();
            sourceWidth = sourceHeight = 0.0f;

            if (selections.Count == 0) {
                return new point();
            }

            if (selections.Count == 1) {
                STraitBoundingBox bba = selections[0] as STraitBoundingBox;
                if (bba != null) {
                    float width = (float)bba.OrientedBoundingBox.vertices[0].Distance(bba.OrientedBoundingBox.vertices[1]);
                    float height = (float)bba.OrientedBoundingBox.vertices[1].Distance(bba.OrientedBoundingBox.vertices[2]);
                    // Use the non-orientated bounding box sizes. This is because features like ThrowTo work based on the component's bbox, not OrientedBbox, which are the same object so it confused the intent.
                    sourceWidth = bba.BoundingBoxWidth;
                    sourceHeight = bba.BoundingBoxHeight;
                    return new point(width, height);
                } else {
                    sourceWidth = selections[0].GlobalBounds.w;
                    sourceHeight = selections[0].GlobalBounds.h;
                    return selections[0].GlobalBounds.dimension;
                }
            }

            point p = GetSelectedBounds(0.0f).dimension;
            // Calculate the sourceWidth/ sourceHeight by finding the largest in the selection.
            bool iterated = false;
            foreach (var s in selections) {
                STraitBoundingBox bba = s as STraitBoundingBox;
                if (bba != null) {
                    // Use the non-orientated bounding box sizes. This is because features like ThrowTo work based on the component's bbox, not OrientedBbox, which are the same object so it confused the intent.
                    if (!iterated || bba.BoundingBoxWidth > sourceWidth) {
                        sourceWidth = bba.BoundingBoxWidth;
                    }

                    if (!iterated || bba.BoundingBoxHeight > sourceHeight) {
                        sourceHeight = bba.BoundingBoxHeight;
                    }
                    iterated = true;
                }
                else if (!iterated) {
                    if (s.GlobalBounds.w > sourceWidth) {
                        sourceWidth = s.GlobalBounds.w;
                    }
                    if (s.GlobalBounds.h > sourceHeight) {
                        sourceHeight = s.GlobalBounds.h;
                    }
                }
            }

            return p;
        }

        /// <summary>
        /// Returns null on an empty selection. Locked and hidden items are skipped. If all are
        /// skipped, the seed rectangle, with a float.MaxValue minimum and a float.MinValue maximum,
        /// is returned unchanged. The margin is given in screen units and divided by ClipScale.
        /// </summary>
        private rect GetSelectedBounds(float _margin = 0f)
        {
            if (GetSelected().Count == 0) return null;

            rect r = new rect(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, false);
            r = GetSelected().Where(i => !i.Locked && i.Visible).Select(c => c.GlobalBounds).Aggregate(r, rect.Union);

            _margin /= m_layout.ClipScale;
            return _margin != 0.0f ? r.Extrude(_margin) : r;
        }

        /// <summary>
        /// Returns the single selected item's origin in child space. It is null unless exactly one
        /// item is selected.
        /// </summary>
        private point GetSelectedOrigin()
        {
            var selected = GetSelected();
            if (selected.Count == 1)
            {
                float origin_x = selected[0].OriginX, origin_y = selected[0].OriginY;
                selected[0].TransformGlobalToChild(ref origin_x, ref origin_y);
                return new point(origin_x, origin_y);
            }

            return null;
        }

        //it "shouldn't" matter if this is in canvas coords or ui coords
        private void ChangeCursor(eUserInteraction _action)
        {
            if (WindowInterface == null) return;

            string cursor = "";

            // The ViewportGizmo flag is masked off so that combined values match the plain cases.
            switch (_action & (eUserInteraction)(~eUserInteraction.ViewportGizmo))
            {
                case eUserInteraction.Plugin:
                    cursor = m_mouseOverPlugin.CurrentCursor;
                    break;
                case eUserInteraction.MoveSequenceOrigin:
                case eUserInteraction.MoveItemOrigin:
                    cursor = MoveOriginCursor;
                    break;
                case eUserInteraction.Translate:
                    cursor = (_action & eUserInteraction.ViewportGizmo) != 0 ? TransformMoveCursor : MoveCursor;
                    break;
                case eUserInteraction.Rotate:
                    cursor = (_action & eUserInteraction.ViewportGizmo) != 0 ? TransformRotateCursor : RotateCursor;
                    break;
                case eUserInteraction.Scale:
                case eUserInteraction.ScaleByBbox:
                case eUserInteraction.ResizeFrame:
                    cursor = (_action & eUserInteraction.ViewportGizmo) != 0 ? TransformScaleCursor : RotatedScaleCursors[m_scaleCursorDir];
                    break;
            }

            // A cursor is only removed and re-added when its name changes, so hovering in the same
            // zone does not churn cursors.
            if (cursor != m_cursorName) {
                if (m_cursorID != -1) {
                    WindowInterface.RemoveCursor(m_cursorID);
                    m_cursorID = -1;
                    m_cursorName = null;
                }
            }

            if (m_cursorID == -1 && !string.IsNullOrEmpty(cursor)) {
                // Only replace the cursor if there was an interruption in the interaction
                m_cursorID = WindowInterface.AddCursor(cursor);
                m_cursorName = cursor;
            }
        }

        /// <summary>
        /// Drops any selected item whose track is a child of another selected item's track.
        /// Otherwise one transform would be applied twice, once through the parent and once
        /// directly.
        /// </summary>
        private static IList<MouseInteractionItem> SelectionToInteractionItems(IList<CanvasItem> _selection)
        {
            List<MouseInteractionItem> items = new();
            foreach (CanvasItem s in _selection) {
                // Check if there's a parent of this selected item already in the list
                bool skip = false;

                GMBaseTrack st = s.Track;
                // Also only add PChildTrack if there's no parent track in the list
                if (st?.adapter<GMTrackAdapter>().parentTrack != null) {
                    foreach (CanvasItem comp_item in _selection) {
                        if (comp_item != s && st.adapter<GMTrackAdapter>().isChildOf(comp_item.Track)) {
                            skip = true;
                            break;
                        }
                    }
                }

                if (skip == false) {
                    items.Add(new CanvasMouseInteractionItem(s));
                }
            }

            // Returns a new list that callers may change without affecting the internal one.
            return new List<MouseInteractionItem>(items);
        }
    }
}
