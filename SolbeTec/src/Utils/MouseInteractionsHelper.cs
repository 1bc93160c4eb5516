using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using Core.CoreOS.Input;

namespace SolbeTec.Utils
{
    //
    // HANDLERS FOR INTERACTING WITH VISUAL OBJECTS OR GROUPS OF THEM
    // Typically this is used for dragging or resizing objects in the GUI but may be used for other intents
    //

    // Interactions now have properties for the mouse position, and the cascade of callbacks the interaction is "begin" and that cascade is now considered
    // a delegate, which has the benefit of being trackable in the debugger. It may have the fail of making the call stack a lot more convoluted lol.
    public abstract class MouseInteractionsHelper
    {
        // Properties
        public SolbeTec.GUI.Gadgets.eResizeFlags ResizeFlags { get { return m_resizeFlags; } set { m_resizeFlags = value; } }
        /// <summary>
        /// Both thicknesses default to 10 DPI-scaled pixels in the constructor.
        /// </summary>
        [CSS("resize_thickness", "The thickness of the resize selection area border", eCSSMode.Style)] public GUIMeasurement ResizeThickness { get; set; }
        [CSS("rotate_thickness", "The thickness of the rotate selection area border", eCSSMode.Style)] public GUIMeasurement RotateThickness { get; set; }
        [CSS("min_mouse_drag", "The minimum mouse movement required to trigger dragging the selected items", eCSSMode.Style)] public int MinMouseDrag { get; set; }
        public bool SnapToGrid { get; set; }
        public int GridSnapX { get; set; }
        public int GridSnapY { get; set; }
        public SmartGuideManager SmartGuide { get; set; }
        public rect SelectionBounds { get; set; }
        public point SelectionOrigin { get; set; } // Origin point ref'd to control for each tool state
        public bool Started { get; protected set; }

        // members
        protected SolbeTec.GUI.Gadgets.eResizeFlags m_resizeFlags = SolbeTec.GUI.Gadgets.eResizeFlags.None;

        // constructors
        protected MouseInteractionsHelper()
        {
            ResizeThickness = GUIMeasurement.DpiPixels(10);
            RotateThickness = GUIMeasurement.DpiPixels(10);
        }

        /// <summary>
        /// Any other value returns null.
        /// </summary>
        public static MouseInteractionsHelper Create(eMouseInteractionFactory _interaction)
        {
            switch (_interaction)
            {
                case eMouseInteractionFactory.Scaling: return new MouseInteractionsHelper_Resizing();
                case eMouseInteractionFactory.Translating: return new MouseInteractionsHelper_Translating();
                case eMouseInteractionFactory.Rotating: return new MouseInteractionsHelper_Rotation();
            }
            return null;
        }

        // methods
        public abstract void BeginInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionDoneCallback _done);
        public abstract void UpdateInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionUpdatedCallback _updated);
        public abstract void EndInteraction();

        /// <summary>
        /// The result is relative to the box centre and is not shifted back. E.g. rotation 90 maps
        /// (10,0) from the centre to (0,-10).
        /// </summary>
        public static void ConvertAxisAlignedPosToOBB(ref float _x, ref float _y, point _obbcentre, float _obbrotation)
        {
            float radians = MathHelper.DegreesToRadians(-_obbrotation);
            // rotate mouse axis-aligned to actual object OBB to check for AABB handles
            double rotcos = Math.Cos(radians);
            double rotsin = Math.Sin(radians);
            _x -= _obbcentre.x;
            _y -= _obbcentre.y;
            float xx = (float)(_x * rotcos - _y * rotsin);
            float yy = (float)(_x * rotsin + _y * rotcos);
            _x = xx;
            _y = yy;
        }

        /// <summary>
        /// The offset is added before snapping and the result is floored, so the output is always
        /// whole units.
        /// </summary>
        protected void ConvertLocalPosToGridSnapPos(ref float _posX, ref float _posY, float _offX = 0.0f, float _offY = 0.0f)
        {
            // convert to grid snapped integer coords
            _posX += _offX;
            _posY += _offY;
            CalculateSnapPosition(ref _posX, ref _posY);
            _posX = (float)Math.Floor(_posX);
            _posY = (float)Math.Floor(_posY);
        }

        /// <summary>
        /// Holding either Ctrl key bypasses snapping. An axis whose grid size is zero or negative
        /// is left unchanged.
        /// </summary>
        public void CalculateSnapPosition(ref float _posX, ref float _posY)
        {
            if (SnapToGrid && !KeyboardManager.IsKeyDown(Key.LeftControl) && !KeyboardManager.IsKeyDown(Key.RightControl))
            {
                if (GridSnapY > 0)
                {
                    // Positives move to the grid line below and negatives to the next line down.
                    // With grid 16: 20 gives 16, -20 gives -32, and 16 stays 16.
                    _posY += 0.0001f;   // stop TO BE always pushed away from snapping
                    float adj = _posY % GridSnapY;
                    // C# % keeps the dividend's sign, so adj is negative for negative positions;
                    // that is why this branch adds a whole grid step.
                    if (adj != 0)	// if not already on a grid point (because of the above small addition, think about it...)
                    {
                        // round towards nearest grid point
                        _posY -= _posY > 0 ? adj : GridSnapY + adj;
                    }
                    else
                    {
                        _posY -= 0.0001f;
                    }
                }
                if (GridSnapX > 0)
                {
                    _posX += 0.0001f;   // stop TO BE always pushed away from snapping
                    float adj = _posX % GridSnapX;
                    if (adj != 0)	// if not already on a grid point (because of the above small addition, think about it...)
                    {
                        // round towards nearest grid point
                        _posX -= _posX > 0 ? adj : GridSnapX + adj;
                    }
                    else
                    {
                        _posX -= 0.0001f;
                    }
                }
            }
        }

        /// <summary>
        /// Items with zero width or height are ignored. If nothing remains, a default rect is
        /// returned.
        /// </summary>
        public static rect GetSelectedLocalBounds(IList<MouseInteractionItem> _items)
        {//This helper is for drawing the visual representation of scaling and rotating selections, not for scaling and rotating them.
            // Slots are left, top, right, bottom in that order. They start inverted so the first
            // item replaces them.
            float[] f = new float[4] { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
            // top, left, bottom, right
            bool hasItems = false;
            foreach (MouseInteractionItem item in _items)
            {
                var rect = item.GetGlobalAxisAlignedBounds();
                if (rect.w > 0 && rect.h > 0)
                {
                    hasItems = true;
                    f[1] = Math.Min(rect.top, f[1]);
                    f[0] = Math.Min(rect.left, f[0]);
                    f[3] = Math.Max(rect.bottom, f[3]);
                    f[2] = Math.Max(rect.right, f[2]);
                }
            }
            if (!hasItems) { return new rect(); }
            return new rect(f[0], f[1], f[2], f[3], false);
        }

        // Calculate scale cursor direction
        public int CalculateScaleCursorDirection(rect bounds, float _rotation, float _mousex, float _mousey, out SolbeTec.GUI.Gadgets.eResizeFlags resizeFlags)
        {
            // 0 horizontal, 1 diagonal top-left/bottom-right, 2 vertical, 3 diagonal
            // top-right/bottom-left. Each step is 45 degrees.
            int direction = 0; //a.k.a. Horizontal
            resizeFlags = SolbeTec.GUI.Gadgets.eResizeFlags.None;
            if (bounds.w > 0 && bounds.h > 0)
            {
                // decide which direction we're scaling/resizing
                resizeFlags = MouseInteractionsHelper.CalculateMouseFlags(bounds, ResizeThickness.value, _mousex, _mousey);
                // Side effect: the flags are kept for translating updates, which pass
                // m_resizeFlags on.
                m_resizeFlags = resizeFlags;

                switch (resizeFlags)
                {
                    case SolbeTec.GUI.Gadgets.eResizeFlags.Left: //Horizontal cursor appears left
                    case SolbeTec.GUI.Gadgets.eResizeFlags.Right: //Horizontal cursor appears right
                        direction = 0;
                        break;
                    case eResizeFlags.Left | eResizeFlags.Top: //Diagonal cursor appears left-top
                    case eResizeFlags.Right | eResizeFlags.Bottom: //Diagonal cursor appears right-bottom
                        direction = 1;
                        break;
                    case SolbeTec.GUI.Gadgets.eResizeFlags.Top: //Vertical cursor appears top
                    case SolbeTec.GUI.Gadgets.eResizeFlags.Bottom: //Vertical cursor appears bottom
                        direction = 2;
                        break;
                    case SolbeTec.GUI.Gadgets.eResizeFlags.Right | eResizeFlags.Top: //Diagonal cursor appears right-top
                    case SolbeTec.GUI.Gadgets.eResizeFlags.Left | eResizeFlags.Bottom: //Diagonal cursor appears left-bottom
                        direction = 3;
                        break;
                    default:
                        break;
                }

                // E.g. a horizontal edge at 90 degrees gives 0 + 2 = 2, vertical.
                direction = ((direction + (int)Math.Round(_rotation / 45f)) % 4);
                // % can be negative here, e.g. -45 degrees on 0 gives -1; adding 4 gives 3.
                if (direction < 0) { direction += 4; }

            }
            return direction;
        }

        public int CalculateScaleCursorDirection(MouseInteractionItem _item, float _mousex, float _mousey)
        {
            //This looks hacky, but it does work correctly because of hijinx.
            // The new AABB center of a rotated obj is the same as the obj, because the mouse is predivided by the object's center above dipshit.
            // This is not true off the axis, because the mouse would have to be offset by its position on the OBB in the AABB, which is its center unified with the mouse position, I think.
            point obbSize = _item.GetLocalDimensions();
            float w = obbSize.x;
            float h = obbSize.y;
            // Bounds are centred on zero because the converted mouse position is relative to the
            // item centre.
            rect bounds = new rect(-w * 0.5f, -h * 0.5f, w, h, true);
            _item.ConvertAAPosToOBB(ref _mousex, ref _mousey, _item.GetLocalAxisAlignedCenter(), -_item.GetRotation());
            Vector4 forward = _item.GetGlobalMatrix().Row1;
            float obbRot = (float)MathHelper.RadiansToDegrees(Math.Atan2(forward.X, forward.Y));
            var result = 0;
            // Also overwrites m_resizeFlags through the overload; the out flags are discarded.
            result = CalculateScaleCursorDirection(bounds, -obbRot, _mousex, _mousey, out SolbeTec.GUI.Gadgets.eResizeFlags resizeFlags);
            return result;
        }

        /// <summary>
        /// Never returns None, even far outside the bounds; the nearest edge always wins.
        /// </summary>
        protected static eResizeFlags CalculateMouseFlags(rect _bounds, float _margin, float _mouseX, float _mouseY)
        {
            float dleft = Math.Abs(_bounds.left - _mouseX);
            float dright = Math.Abs(_bounds.right - _mouseX);
            float dtop = Math.Abs(_bounds.top - _mouseY);
            float dbottom = Math.Abs(_bounds.bottom - _mouseY);

            eResizeFlags xhorz = eResizeFlags.Left;
            eResizeFlags xvert = eResizeFlags.Top;
            float dx = dleft;
            float dy = dtop;
            float dt = _margin;
            if (dleft > dright)
            {
                xhorz = eResizeFlags.Right;
                dx = dright;
            }
            if (dtop > dbottom)
            {
                xvert = eResizeFlags.Bottom;
                dy = dbottom;
            }
            // A corner needs both the nearer horizontal edge and the nearer vertical edge within
            // the margin.
            if (dy < dt && dx < dt)
            {
                return xvert | xhorz;
            }
            // When the distances are equal, the horizontal edge is returned.
            if (dy < dx)
            {
                return xvert;
            }
            {
                return xhorz;
            }
        }
    }

    // HANDLER IMPLEMENTATIONS


    // mouse down:	x,y
    // mouse move:	x,y		-= mouse down
    // object:		x,y		+= mouse down


    public class MouseInteractionsHelper_Translating : MouseInteractionsHelper
    {
        // the mouse position of where the interaction was started (relative to the previous, only valid from game-space renders (currently only following function))
        private point m_mouseDownPos;

        // the internal local position index
        private point m_lastPos;

        // the start position of the object when the interaction was started
        private point m_startPos;


        public override void BeginInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionDoneCallback _done)
        {
            if (_items.Count == 0) { return; }
            // Later calls are ignored until EndInteraction clears this, so a repeated begin cannot
            // reset the start point. UpdateInteraction needs this set first.
            if (m_mouseDownPos == null)
            {
                _mousex = (float)Math.Floor(_mousex);
                _mousey = (float)Math.Floor(_mousey);

                m_mouseDownPos = new point(_mousex, _mousey);
                // Only the first item's position is the snapping reference.
                m_startPos = _items[0].GetPosition();
                m_lastPos = new point(m_startPos);
                Started = true;

                // first mouse interaction callback
                if (_updatemouse != null) { _updatemouse(null, ref _mousex, ref _mousey); }

                //NOTE: This callback has a history of being invoked redundantly.
                //The mouse down event was taking until the next poll (i.e.: frame) to fire its events,
                //which would end up being all downstream in the cascade for that frame... and thus getting double-processed go figure.
                //It should be better now
                if (_done != null) { _done(); }
            }
        }

        public override void UpdateInteraction(float _mousex, float _mousey, eMouseButtons _buttons, IList<MouseInteractionItem> _items, MouseInteractionCoordsCallback _updatemouse, MouseInteractionUpdatedCallback _updated)
        {
            if (_items.Count == 0) { return; }
            // Flooring here matches the floored mouse-down point, so deltas are whole units.
            _mousex = (float)Math.Floor(_mousex);
            _mousey = (float)Math.Floor(_mousey);

            if (_updatemouse != null) { _updatemouse(null, ref _mousex, ref _mousey); }

            // work out the position
            float ox = _mousex - m_mouseDownPos.x;
            float oy = _mousey - m_mouseDownPos.y;

            float tdx;
            float tdy;

            // snap to grid if required
            if (SnapToGrid && !KeyboardManager.IsKeyDown(Key.LeftControl) && !KeyboardManager.IsKeyDown(Key.RightControl))
            {
                // With no movement nothing snaps, so a click without a drag never jumps the item.
                if (ox != 0 || oy != 0)
                {
                    // A single item is pinned to the grid; with several, the offset is only
                    // rounded to grid steps so their relative spacing survives.
                    bool multiple = _items.Count > 1;
                    if (GridSnapX != 0)
                    {
                        float offsetx = 0;
                        if (!multiple)
                        {
                            // work out round offset so we're pinned to the grid
                            float adj = m_startPos.x % GridSnapX;
                            // Grid 16, start 20: adj 4 gives offset -4. A drag of 30 rounds
                            // (34/16) to 2, giving 32 - 4 = 28, so x lands on 48.
                            offsetx = (adj < GridSnapX * 0.5f) ? -adj : GridSnapX - adj;
                        }
                        // Math.Round rounds halves to the even value, so exactly half-step drags
                        // alternate direction.
                        ox = (float)Math.Round((ox - offsetx) / GridSnapX) * GridSnapX;
                        ox += offsetx;
                    }
                    if (GridSnapY != 0)
                    {
                        float offsety = 0;
                        if (!multiple)
                        {
                            float adj = m_startPos.y % GridSnapY;
                            offsety = (adj < GridSnapY * 0.5f) ? -adj : GridSnapY - adj;
                        }
                        oy = (float)Math.Round((oy - offsety) / GridSnapY) * GridSnapY;
                        oy += offsety;
                    }
                }
            }

            // work out a new position
            point newPos = new point(m_startPos.x + ox, m_startPos.y + oy);

            // work out difference from last position
            tdx = newPos.x - m_lastPos.x;
            // Items get the change since the last applied position, not since mouse down, so the
            // callback must accumulate deltas.
            tdy = newPos.y - m_lastPos.y;

            // CONSTRAIN THE DIRECTION VECTOR TO THE SELECTION GUIDES
            if (SmartGuide != null)
            {
                // The guides may alter the delta; what they return is what gets applied and
                // recorded.
                if (tdx != 0 || tdy != 0)
                {
                    SmartGuide.ProcessMoveInput(ref tdx, ref tdy, SelectionBounds, SelectionOrigin);
                }
            }

            // update all the objects
            if (tdx != 0 || tdy != 0)
            {
                foreach (MouseInteractionItem item in _items)
                {
                    _updated(item, tdx, tdy, 0, 0, 0, m_resizeFlags);
                }
                // Tracks the applied delta only when something moved, so later steps follow what
                // the items actually received.
                m_lastPos.x += tdx;
                m_lastPos.y += tdy;
            }
        }

        public override void EndInteraction()
        {
            // Clearing the mouse-down point lets the next BeginInteraction capture a new start.
            m_mouseDownPos = null;
            Started = false;
        }
    }
}
