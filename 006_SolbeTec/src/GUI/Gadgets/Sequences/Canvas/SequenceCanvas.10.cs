/*
 * Part of the sequence canvas: enums for vector sprite render modes, editor button flags and
 * nine-slice rendering, a mouse-move delegate, and two drag interactions that scale items or move
 * their origin. Each interaction registers its items, hands them to SpawnMouseInteraction and
 * supplies an update delegate that runs per item during the drag. The delegate writes results into
 * the item's Deltas and sets dirty flags when values differ from the item's Previous snapshot.
 * When the current gizmo is a TransformGizmo2D, its axis lock constrains the deltas through
 * m_localTransform. Without one, scaling uses snapping and the resize handle flags instead.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.Utils;

using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;

using Font = SolbeTec.Core.Utils.Font;
using eAlignment = SolbeTec.Core.Utils.Font.eAlignment;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        #region Nested Types

        /// <summary>
        /// Count follows the real modes, so its value equals the number of modes, 3.
        /// </summary>
        public enum eVectorSpriteRenderMode
        {
            Solid,
            Wireframe,
            SolidAndWireframe,
            Count
        }
        #endregion

        #region Delegates
        /// <summary>
        /// Called when the canvas detects a mouse move
        /// </summary>
        public delegate void OnMouseMoveEvent(float canvasSpaceX, float canvasSpaceY);
        #endregion

        #region Nested Types
        /// <summary>
        /// Flags for states of the interface editors
        /// </summary>
        [Flags]
        public enum eEditorFlags : uint
        {
            None = 0,
            GizmosButton = 1 << 0, 
            TransformGizmosButton = 1 << 1, 
            TextToolButton = 1 << 2, 
            CanvasBackdropButton = 1 << 3, 
            /// <summary>
            /// Sets every bit of the uint, so it covers all four button flags and any higher bits.
            /// </summary>
            All = 0xFFFFFFFF,
        }
        #endregion

        #region Grid

        public enum eNineSliceRenderMode
        {
            /// <summary>Force OFF</summary>
            Disabled,

            /// <summary>The sprite will decide whether it will be nine-sliced or not</summary>
            UseSpriteSetting,

            /// <summary>Always render 9-slice, used in the sequence graph canvas to render sprites in the palette or sprites in the type browser</summary>
            Always,
        }
        #endregion

        #region Interaction Methods

        #region Scaling

        /// <summary>Consider using SpawnTransformInteraction with a parameter eUserInteraction.Scale instead, so that you can forego writing an update function</summary>
        public virtual void SpawnUndoableScaling(eResizeFlags _scaleFlags, eMouseButtons _buttons)
        {
            // gizmo is null when m_gizmo is not a TransformGizmo2D. axes then defaults to Both.
            TransformGizmo2D gizmo = m_gizmo as TransformGizmo2D;
            eTransformGizmoAxis axes = gizmo?.CurrentAxes.DisplayToLockAxes() ?? eTransformGizmoAxis.Both;
            bool dirty = false;
            
            SpawnMouseInteraction(ItemsToCanvasMouseItems(RegisterScalingObjects()),
                delegate(SolbeTec.Utils.MouseInteractionItem _item, float _x, float _y,
                    float _scalex, float _scaley, float _angle, eResizeFlags _resizeFlags) {
                    // Turns the mouse position into a scale delta: the distance from m_scaleStart
                    // divided by m_scaleMagnitude on each axis. For example, x 150 with start 100
                    // and magnitude 50 gives childX 1.0.
                    float childX = (_x - m_scaleStart.x) / m_scaleMagnitude.x;
                    float childY = (_y - m_scaleStart.y) / m_scaleMagnitude.y;

                    // The undo step is opened on the first update that finds m_currentUndo unset,
                    // and that step is reused for the rest of the drag.
                    if(m_currentUndo == null) {
                        BeginUndoableMouseInteraction("Scale", m_interactionItems);
                    }

                    gizmo?.TransformPointByAxisLock(m_localTransform, axes, ref childX, ref childY);

                    // Without a gizmo, the resize handle decides the result: the delta is snapped,
                    // the axis the handle does not move is zeroed, and the delta is negated for
                    // Left or Top handles. That way, dragging those edges toward smaller
                    // coordinates grows the scale.
                    if(gizmo == null) {
                        m_scaleHelper.CalculateSnapPosition(ref childX, ref childY);

                        bool xAxis = false;
                        bool yAxis = false;
                        if((_resizeFlags & eResizeFlags.Left) != 0 || (_resizeFlags & eResizeFlags.Right) != 0) {
                            xAxis = true;
                        }
                        if((_resizeFlags & eResizeFlags.Top) != 0 || (_resizeFlags & eResizeFlags.Bottom) != 0) {
                            yAxis = true;
                        }

                        // A corner handle sets both axes. A Top or Bottom handle alone sets only
                        // yAxis, so childX becomes 0.
                        if(!xAxis) {
                            childX = 0.0f;
                        }
                        if(!yAxis) {
                            childY = 0.0f;
                        }
                        
                        if((_resizeFlags & eResizeFlags.Left) != 0) {
                            childX *= -1.0f;
                        }
                        if((_resizeFlags & eResizeFlags.Top) != 0) {
                            childY *= -1.0f;
                        }
                    }

                    // A right-button drag keeps proportions. The larger delta drives, and the
                    // other is set from the m_scaleSize aspect ratio times the signs of the
                    // current scales. For example, size 200x100 with childX 0.4 gives childY 0.2
                    // when both scales are positive. A zero size component makes the ratio 1.
                    if((_buttons & eMouseButtons.Right) != 0) {
                        if(System.Math.Abs(childX) > System.Math.Abs(childY)) {
                            childY = (m_scaleSize.x == 0.0f ? 1.0f : m_scaleSize.y / m_scaleSize.x) * childX * System.Math.Sign(m_localTransform.ScaleX) * System.Math.Sign(m_localTransform.ScaleY);
                        }
                        else {
                            childX = (m_scaleSize.y == 0.0f ? 1.0f : m_scaleSize.x / m_scaleSize.y) * childY * System.Math.Sign(m_localTransform.ScaleY) * System.Math.Sign(m_localTransform.ScaleX);
                        }
                    }

                    // Deltas are set to Original plus the delta measured from the drag start, not
                    // accumulated, so repeated updates in one drag do not compound.
                    foreach(CanvasMouseInteractionItem miitem in m_interactionItems) {
                        miitem.Item.Deltas.ScaleX = miitem.Original.ScaleX + childX;
                        miitem.Item.Deltas.ScaleY = miitem.Original.ScaleY + childY;

                        // DirtyScale is OR-ed, so once set it stays set for the item here.
                        // Previous is refreshed only when a change is seen, so later comparisons
                        // are against the last applied value.
                        miitem.Item.DirtyScale |= miitem.Previous.ScaleX != miitem.Item.Deltas.ScaleX || miitem.Previous.ScaleY != miitem.Item.Deltas.ScaleY;
                        if(miitem.Item.DirtyScale) {
                            dirty = true;
                            miitem.Previous = miitem.Item.Deltas;
                        }
                    }
                }
            );
        }
        #endregion

        #region Moving

        public virtual void SpawnUndoableMoveOrigin(eUserInteraction _flags, eMouseButtons _mbutton)
        {
            TransformGizmo2D gizmo = m_gizmo as TransformGizmo2D;
            eTransformGizmoAxis axes = gizmo?.CurrentAxes.DisplayToLockAxes() ?? eTransformGizmoAxis.Both;
            bool dirty = false;
            
            SpawnMouseInteraction(ItemsToCanvasMouseItems(RegisterPotentialOriginMoveObjects()),
                delegate() {
                    // Runs at drag start. It opens the undo step, freezes the gizmo when the
                    // current mouse action includes ViewportGizmo, and captures the local
                    // transform that the axis lock uses in each update.
                    BeginUndoableMouseInteraction("Move Origin", m_interactionItems);

                    if(gizmo != null) {
                        gizmo.Frozen = (m_mouseAction & eUserInteraction.ViewportGizmo) != eUserInteraction.None;
                        gizmo.CurrentSpace = GetTransformGizmoViewportSpace();
                    }

                    m_localTransform = GetGizmoLocalTransform();
                },
                delegate(SolbeTec.Utils.MouseInteractionItem _item, float _xdiff, float _ydiff,
                    float _scalex, float _scaley, float _angle, eResizeFlags _resizeFlags) {
                    // Unlike scaling, the differences here are added to Deltas with +=, so each
                    // update adds to the earlier ones.
                    CanvasMouseInteractionItem miitem = (CanvasMouseInteractionItem)_item;

                    // Per-item translate permissions zero the blocked component before the axis
                    // lock is applied.
                    if(!miitem.Item.AllowTranslateX) {
                        _xdiff = 0.0f;
                    }
                    if(!miitem.Item.AllowTranslateY) {
                        _ydiff = 0.0f;
                    }

                    gizmo?.TransformPointByAxisLock(m_localTransform, axes, ref _xdiff, ref _ydiff);
                    
                    // Add the delta to the origin
                    Vector4 v = new Vector4(_xdiff, _ydiff, 0.0f, 1.0f);
                    // The same delta is applied twice: once mapped into the item's own space to
                    // move its origin, and once into the parent's space to move its distance from
                    // the origin.
                    CanvasItem item = CanvasItem.GetParentItem(miitem.Item);
                    // The inverse of ClientToChildMatrix maps client-space differences into the
                    // item's space.
                    Matrix4 mat = miitem.Item.ClientToChildMatrix.Inverted();

                    // Extract the translation portion from the item's transform, as we're only dealing with deltas at this point.
                    v = mat.ClearTranslation() * v;
                    miitem.Item.Deltas.OriginX += v.X;
                    miitem.Item.Deltas.OriginY += v.Y;

                    miitem.Item.DirtyOrigin |= miitem.Item.Deltas.OriginX != miitem.Previous.OriginX || miitem.Item.Deltas.OriginY != miitem.Previous.OriginY;

                    // v is reset to the raw delta. With no parent item, it is applied unconverted.
                    v.X = _xdiff;
                    v.Y = _ydiff;
                    if(item != null) {
                        mat = item.ClientToChildMatrix.Inverted();
                        v = mat.ClearTranslation() * v;
                    }

                    // Apply the delta to the distance from the origin
                    miitem.Item.Deltas.XFromOrigin += v.X;
                    miitem.Item.Deltas.YFromOrigin += v.Y;

                    miitem.Item.DirtyPosition |= miitem.Item.Deltas.XFromOrigin != miitem.Previous.XFromOrigin || miitem.Item.Deltas.YFromOrigin != miitem.Previous.YFromOrigin;

                    // Both flags are OR-ed, so once either is set, Previous is refreshed on every
                    // later update.
                    if(miitem.Item.DirtyOrigin || miitem.Item.DirtyPosition) {
                        dirty = true;
                        miitem.Previous = miitem.Item.Deltas;
                    }
                }
            );
        }
        #endregion
        #endregion
    }
}
