/*
 * A round picker that turns the positions of up to two draggable dots into angles and magnitudes
 * and publishes one chosen value through OnValueChanged. Setting Direction or Direction2 rotates
 * the matching dot about the centre. Dragging goes the other way: the dot's clamped centre is fed
 * back through Dot1Released or Dot2Released, which set the properties while m_updateddot stops
 * them rotating the dot again. BindingTarget picks which value is reported and parsed as text, and
 * composite setters use m_dontthrow so that only one change event fires per assignment. For a
 * direction range, the sector between the two directions is shaded over the background image.
 */
using Graphics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class AngularSelect : GUIBase, IGadget, IInputGadget
    {
        /// <summary>
        /// Chooses which value ValueToString, ValueFromString and ThrowChange deal in. Vector is
        /// (Direction, Magnitude), Vector2 is the same for the second dot, and DirectionRange is
        /// (Direction, Direction2).
        /// </summary>
        public enum eBindingTarget { Direction, Magnitude, Direction2, Magnitude2, Vector, Vector2, DirectionRange };

        private Image m_image = new Image();

        private AngularDot m_dot1 = new AngularDot();
        private AngularDot m_dot2 = new AngularDot();

        /// <summary>
        /// If >= 0, overrides m_direction when rendering
        /// </summary>
        private float m_dir1override = -1;
        /// <summary>
        /// Second-dot counterpart of the override above, applied to the range's y component; -1
        /// means no override.
        /// </summary>
        private float m_dir2override = -1;

        //magnitude of direction vector
        private float m_magnitude;

        //direction around 0;0 counter-clockwise
        private float m_direction;

        //As above, but associated with m_dot2
        private float m_magnitude2;
        private float m_direction2;

        /// <summary>
        /// True while a dot's drag result is being written back, so the direction setters do not
        /// rotate a dot that already sits at the new angle.
        /// </summary>
        private bool m_updateddot = false;

        /// <summary>
        /// Suppresses ThrowChange while a composite setter assigns its parts, so the composite
        /// raises one event of its own afterwards.
        /// </summary>
        private bool m_dontthrow = false;

        internal AngularDot GetDot(int ix)
        {
            // Zero or any negative index gives the first dot; anything else gives the second.
            return ix <= 0 ? m_dot1 : m_dot2;
        }

        public bool DotDisabled
        {
            // Reflects and controls only the first dot.
            get { return m_dot1.RequestDisabled || m_dot1.Disabled; }
            set { m_dot1.RequestDisabled = value; }
        }

        public bool DotGrabbed
        {
            // True only while the first dot is being dragged.
            get { return m_dot1.m_drag; }
        }

        [CSS("binding_target", "the target property of the data-binding", eCSSMode.Style)]
        public eBindingTarget BindingTarget { get; set; }

        [CSS("magnitude", "the magnitude of the direction vector", eCSSMode.Style)]
        public float Magnitude
        {
            get { return m_magnitude; }
            set
            {
                // Any assignment, even an unchanged one, places the dot on first use and enables
                // it. Changing the magnitude does not move the dot.
                InitialiseDot(m_dot1);
                m_dot1.RequestDisabled = false;
                if (m_magnitude == value)
                    return;
                m_magnitude = value;
                if (BindingTarget == eBindingTarget.Magnitude)
                    ThrowChange(value.ToString(CultureInfo.InvariantCulture));
            }
        }

        [CSS("direction", "the direction around 0;0 counter-clockwise", eCSSMode.Style)]
        public float Direction
        {
            get { return m_direction; }
            set
            {
                InitialiseDot(m_dot1);
                m_dot1.RequestDisabled = false;
                float olddir = m_direction;
                // The float remainder keeps the sign, so 370 becomes 10 but -30 stays -30. The dot
                // is turned by the difference from the old angle rather than placed absolutely:
                // going from 30 to 100 rotates it by 70.
                m_direction = value % 360;
                if (m_direction == olddir)
                    return;

                if (!m_updateddot)
                    m_dot1.Rotate(RelativeCenter(), m_direction - olddir);

                if (BindingTarget == eBindingTarget.Direction)
                    ThrowChange(m_direction.ToString(CultureInfo.InvariantCulture));
                else if (BindingTarget == eBindingTarget.DirectionRange)
                    ThrowChange(DirectionRange.ToString());

                RequireRender = true;
            }
        }

        [CSS("magnitude2", "the second magnitude of the direction vector", eCSSMode.Style)]
        public float Magnitude2
        {
            get { return m_magnitude2; }
            set
            {
                // Setting any second-dot value enables the second dot, which the constructor
                // starts disabled.
                InitialiseDot(m_dot2);
                m_dot2.RequestDisabled = false;
                if (m_magnitude2 == value)
                    return;
                m_magnitude2 = value;
                if (BindingTarget == eBindingTarget.Magnitude2)
                    ThrowChange(value.ToString(CultureInfo.InvariantCulture));
            }
        }

        [CSS("direction2", "the second direction around 0;0 counter-clockwise", eCSSMode.Style)]
        public float Direction2
        {
            get { return m_direction2; }
            set
            {
                InitialiseDot(m_dot2);
                m_dot2.RequestDisabled = false;
                float olddir = m_direction2;
                m_direction2 = value % 360;
                if (m_direction2 == olddir)
                    return;

                if (!m_updateddot)
                    m_dot2.Rotate(RelativeCenter(), m_direction2 - olddir);

                if (BindingTarget == eBindingTarget.Direction2)
                    ThrowChange(m_direction2.ToString(CultureInfo.InvariantCulture));
                else if (BindingTarget == eBindingTarget.DirectionRange)
                    ThrowChange(DirectionRange.ToString());

                RequireRender = true;
            }
        }

        public point Vector
        {
            // x carries the direction and y the magnitude.
            get { return new point(Direction, Magnitude); }
            set
            {
                m_dontthrow = true;
                Direction = (value == null ? 0 : value.x);
                Magnitude = (value == null ? 0 : value.y);
                // A null vector zeroes both parts and disables the dot. This comes after the
                // component setters because they re-enable it.
                m_dot1.RequestDisabled = (value == null);
                m_dontthrow = false;

                if (BindingTarget == eBindingTarget.Vector)
                    ThrowChange(Vector.ToString());
            }
        }

        public point Vector2
        {
            get { return new point(Direction2, Magnitude2); }
            set
            {
                m_dontthrow = true;
                Direction2 = (value == null ? 0 : value.x);
                Magnitude2 = (value == null ? 0 : value.y);
                m_dot2.RequestDisabled = (value == null);
                m_dontthrow = false;

                if (BindingTarget == eBindingTarget.Vector2)
                    ThrowChange(Vector2.ToString());
            }
        }

        public point DirectionRange
        {
            get { return new point(Direction, Direction2); }
            set
            {
                m_dontthrow = true;
                // Null resets both directions to zero but, unlike the vector setters, leaves both
                // dots enabled.
                if (value != null)
                {
                    Direction = value.x;
                    Direction2 = value.y;
                }
                else
                {
                    Direction = 0;
                    Direction2 = 0;
                }
                m_dontthrow = false;
                if (BindingTarget == eBindingTarget.DirectionRange)
                    ThrowChange(DirectionRange.ToString());
                RequireRender = true;
            }
        }

        [CSS("image_style", "the stylename of the image gadget", eCSSMode.Style)]
        public string ImageStyle
        {
            get { return m_image.StyleName; }
            set { m_image.StyleName = value; }
        }

        [CSS("dot_style", "the stylename of the dot gadget", eCSSMode.Style)]
        public string DotStyle
        {
            get { return m_dot1.StyleName; }
            set { m_dot1.StyleName = value; m_dot2.StyleName = value; }
        }



        [CSS("center_radius", "the radius of the center, if any", eCSSMode.Style)]
        public GUIAlignmentInput CenterRadius { get; set; }

        [CSS("clamp_margin", "the margin applied when clamping to edges", eCSSMode.Style)]
        public GUIAlignmentInput ClampMargin { get; set; }



        [CSS("range_color", "the color of the range highlight circle", eCSSMode.Style)]
        public Colour HighlightColor { get; set; }


        private bool m_bMouseOver = false;
        bool MouseOver
        {
            get { return m_bMouseOver; }
            set
            {
                if (value != m_bMouseOver)
                {
                    // Hovering swaps the background image's style name; the comparison avoids
                    // re-applying the same style.
                    m_image.StyleName = (value ? "angular_select_image_hi" : "angular_select_image");
                    m_bMouseOver = value;
                }
            }
        }

        public AngularSelect()
            : base("AngularSelect")
        {
            HighlightColor = (Colour)"#66000000";

            BindingTarget = eBindingTarget.Direction;

            // Pixel defaults: the dot's outer limit sits 6 px inside the half-width, and its inner
            // limit is 10 px from the centre.
            ClampMargin = new GUIAlignmentInput(6, eGUIAlignmentMode.Pixel, true);
            CenterRadius = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel, true);

            //Dont allow mouse interaction when disabled
            StyleName = "disable_mouse_on_deactivate";

            StyleName = "angular_select";

            // The second dot starts disabled and is enabled by the first assignment to any of its
            // values.
            m_dot2.RequestDisabled = true;

            m_image.HandleMouseEvents = false;

            AddChildGadget(m_image);

            AddGadget(m_dot1);
            AddGadget(m_dot2);

            // The range sector is drawn after the background image, so it shades over it.
            m_image.OnPostRender.DoEveryTime(RenderRange);
            m_dot1.TestClamp = ClampAngularDot;
            // Both drag movement and the final release feed the same handler, so the values follow
            // the dot continuously while it moves.
            m_dot1.OnMoved.DoEveryTime(Dot1Released);
            m_dot1.OnUpdate.DoEveryTime(Dot1Released);
            m_dot2.TestClamp = ClampAngularDot;
            m_dot2.OnMoved.DoEveryTime(Dot2Released);
            m_dot2.OnUpdate.DoEveryTime(Dot2Released);


            OnEnter.DoEveryTime((_mousex, _mousey, _buttons) => {
                MouseOver = true;
            });
            OnLeave.DoEveryTime((_mousex, _mousey, _buttons) => {
                MouseOver = false;
            });

            // Only the first dot is wired to the mouse; the second moves only through its
            // properties.
            OnMouseDown.DoEveryTime(MouseDownEvent);
            OnMouseUp.DoEveryTime(MouseUpEvent);
            OnMouseMove.DoEveryTime(MouseMoveEvent);
            OnMouseWheel.DoEveryTime(MouseWheelEvent);
        }



        void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            var x = WindowManager.MouseX;
            var y = WindowManager.MouseY;

            // The hit test uses the window manager's pointer position, while the grab receives the
            // event's own coordinates.
            if (WindowManager.MouseIsOverGadget(m_dot1, x, y))
            {
                m_dot1.Grab(_mousex, _mousey, _buttons);
            }
        }
        void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_dot1.m_drag)
            {
                m_dot1.Release(_mousex, _mousey, _buttons);
            }
        }
        void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_dot1.m_drag == true)
            {
                m_dot1.Drag(_mousex, _mousey, _buttons);
            }
        }
        bool MouseWheelEvent(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            if (!MouseOver)
                return false;

            if (DotGrabbed == false)
            {
                // Each wheel delta turns the direction by five degrees, rounded down: a delta of 1
                // adds 5 and -1 subtracts 5. Adding 360 keeps the sum positive before the setter's
                // remainder, so a direction of 2 with a delta of -1 gives 357.
                float change = 5;
                float wheelstep = 1;
                float wheelAmount = (float)Math.Floor(_wheelDelta * (change / wheelstep));
                Direction = (Direction + wheelAmount + 360);
            }

            // The wheel counts as handled whenever the pointer is over the control, even while a
            // drag blocks the turn.
            return true;
        }




        /// <summary>
        /// On a dot's first use, puts its centre at the right edge and vertical middle of the
        /// control (only when the sizes are in pixels). UpdatePosition then lets the clamp pull the
        /// dot inside the ring. With width 100 and margin 6, the centre starts 50 px from the
        /// middle and ends 44 px from it.
        /// </summary>
        private void InitialiseDot(AngularDot _dot)
        {
            if (_dot.m_initialised)
                return;

            if (Width != null && Width.mode == eGUIMeasurementMode.Pixel)
                _dot.Left = new GUIAlignmentInput(Width.value - (_dot.Width.value / 2), eGUIAlignmentMode.Pixel, false);
            if (Height != null && Height.mode == eGUIMeasurementMode.Pixel)
                _dot.Top = new GUIAlignmentInput((Height.value / 2) - (_dot.Height.value / 2), eGUIAlignmentMode.Pixel, false);

            _dot.UpdatePosition(_dot.Left.value, _dot.Top.value, false);

            _dot.m_initialised = true;
        }
        /// <summary>
        /// Centre in the control's own coordinates, which is the frame the dots' Left/Top use.
        /// </summary>
        private point RelativeCenter()
        {
            return new point(Width.value / 2, Height.value / 2);
        }

        /// <summary>
        /// Outer limit for a dot's centre: half the width less ClampMargin, so the ring is sized by
        /// width alone. A control 100 wide with margin 6 gives 44.
        /// </summary>
        private double MaxLength()
        {
            return Width.value / 2 - ClampMargin.value;
        }
        private double MinLength()
        {
            return CenterRadius.value;
        }

        /// <summary>
        /// Measures the proposed centre's distance from the control centre. Inside CenterRadius the
        /// imbalance is negative and pushes the point outward; beyond MaxLength it is positive and
        /// pulls the point inward; in both cases it moves by exactly the excess along the line
        /// through the centre. A point 50 px out with a limit of 44 moves 6 px back toward the
        /// centre.
        /// </summary>
        private point ClampAngularDot(point p)
        {
            var length = p.Distance(RelativeCenter());
            float imbalance = 0;
            if (length < MinLength())
            {
                imbalance = (float)(length - MinLength());
            }
            else if (length > MaxLength())
            {
                imbalance = (float)(length - MaxLength());
            }
            if (imbalance != 0)
            {
                // The x and y corrections take opposite signs because screen y grows downward
                // while the angle counts counter-clockwise.
                double angle = MathHelper.DegreesToRadians(RelativeCenter().Direction(p));
                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);

                //using - with cos so that rotation remains relative (cos of 0 = 1 for example)
                p = new point(p.x - (imbalance * cos), p.y + (imbalance * sin));
            }
            return p;
        }

        /// <summary>
        /// Turns a dot centre back into values. The angle is truncated to whole degrees, and the
        /// magnitude is MaxLength divided by the distance beyond CenterRadius, with a divisor of at
        /// least 1. With limits 10 and 44, a dot on the outer ring gives 44/34, about 1.29, and one
        /// at the inner edge gives 44, so the value grows toward the centre. Reassigning Vector
        /// then raises the event for a Vector binding.
        /// </summary>
        private void Dot1Released(point p)
        {
            m_updateddot = true;

            Direction = (int)RelativeCenter().Direction(p);
            Magnitude = (float)(MaxLength() / System.Math.Max(1, RelativeCenter().Distance(p) - MinLength()));
            Vector = new point(Direction, Magnitude);

            m_dir1override = -1;

            m_updateddot = false;
        }

        /// <summary>
        /// Same conversion as Dot1Released, applied to the second dot's values.
        /// </summary>
        private void Dot2Released(point p)
        {
            m_updateddot = true;

            Direction2 = (int)RelativeCenter().Direction(p);
            Magnitude2 = (float)(MaxLength() / System.Math.Max(1, RelativeCenter().Distance(p) - MinLength()));
            Vector2 = new point(Direction2, Magnitude2);

            m_dir2override = -1;

            m_updateddot = false;
        }

        /// <summary>
        /// Shades the sector between the two directions as a triangle fan on an ellipse that fills
        /// the content area.
        /// </summary>
        void RenderRange(TimeSpan _deltatime, rect _contentarea)
        {
            if (BindingTarget == eBindingTarget.DirectionRange && HighlightColor.alpha != 0)  // If there's a highlight colour to draw
            {
                point dir = DirectionRange;
                if (m_dir1override != -1)  // Apply the first override
                    dir.x = m_dir1override;
                if (m_dir2override != -1)  // Apply the second override
                    dir.y = m_dir2override;

                // Swap values for drawing the sector range
                {
                    // Each angle is mirrored (360 minus it) into the screen's y-down convention,
                    // and the two are swapped so the sweep runs from the second direction to the
                    // first. Directions 30 and 90 become a sweep from 270 to 330 degrees, which is
                    // the 60 degrees across the top right.
                    float newY = (float)MathHelper.DegreesToRadians(360 - dir.y);
                    float newX = (float)MathHelper.DegreesToRadians(360 - dir.x);
                    dir.x = newY;
                    dir.y = newX;
                }

                // A negative length means the sector wraps past 360. Directions 90 and 30 give 330
                // to 270, which is drawn the 300-degree way round.
                float length = dir.y - dir.x;
                if (length == 0)  // Range is zero, no circle to draw
                    return;

                // Take the centre, width and height from the content area
                point centre = _contentarea.Centre();
                // Separate half-width and half-height make the shape an ellipse when the area is
                // not square.
                float width = _contentarea.w / 2;
                float height = _contentarea.h / 2;


                var batch = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriFan, (int)MathHelper.RadiansToDegrees(length > 0 ? length : Math.PI * 2 + length) + 2, "AngularSelect::RenderRange"); // one vertex per degree swept, plus the two centre vertices
                batch.AddXYC(centre.x, centre.y, HighlightColor);

                bool forward = length > 0;

                double step = MathHelper.DegreesToRadians(1); // Take a sample every degree around the circle

                // A backward sweep keeps looping until the angle passes 360 and is reduced, after
                // which it stops at the end angle like a forward sweep.
                for (double i = dir.x; !forward || i < dir.y; )
                {
                    batch.AddXYC(
                        centre.x + width * (float)Math.Cos(i),
                        centre.y + height * (float)Math.Sin(i),
                        HighlightColor);
                    i += step;
                    if (length < 0 && i > MathHelper.DegreesToRadians(360)) // If going backwards, subtract 360 degrees and try again
                    {
                        i -= MathHelper.DegreesToRadians(360);
                        forward = true;
                    }
                }
                batch.AddXYC(centre.x, centre.y, HighlightColor);

                batch.End(true);
                VertexManager.Flush();
            }
        }
        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout(this, _node, _instance);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            // Writes the image style and binding target as attributes, then saves the image and
            // both dots as child content.
            XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            node.SetAttribute("image_style", ImageStyle);
            node.SetAttribute("binding_target", BindingTarget.ToString());

            var contents = new List<GUIBase>();
            if (m_image != null)
                contents.Add(m_image);

            if (m_dot1 != null)
                contents.Add(m_dot1);

            if (m_dot2 != null)
                contents.Add(m_dot2);

            LayoutManager.SaveContents(this, node, _parentDocument, contents);

            return node;
        }


        //------------------------
        #region Interface: IInputGadget

        public bool IsLengthyInputOperation
        {
            // The control counts as busy with a lengthy input while any mouse button flag is set.
            get { return (SysFlags & eSystemFlags.All_Buttons) != 0; }
        }

        public bool BlockShiftShortcuts
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Select whether to throw the magnitude or direction of the vector
        /// </summary>
        public string ValueToString()
        {
            switch (BindingTarget)
            {
                case eBindingTarget.Direction:
                    return Direction.ToString(CultureInfo.InvariantCulture);
                case eBindingTarget.Magnitude:
                    return Magnitude.ToString(CultureInfo.InvariantCulture);
                case eBindingTarget.Direction2:
                    return Direction2.ToString(CultureInfo.InvariantCulture);
                case eBindingTarget.Magnitude2:
                    return Magnitude2.ToString(CultureInfo.InvariantCulture);
                case eBindingTarget.Vector:
                    return Vector.ToString();
                case eBindingTarget.Vector2:
                    return Vector2.ToString();
                case eBindingTarget.DirectionRange:
                    return DirectionRange.ToString();
                // Reached only for a value outside the enum.
                default:
                    return string.Format("[{0} {1}; {2} {3}]", Direction, Magnitude, Direction2, Magnitude2);
            }
        }

        public void ValueFromString(string _value)
        {
            // Each successful case returns straight away. A parse failure is printed and then also
            // reaches the critical log line below, as does a target outside the listed cases.
            try
            {
                switch (BindingTarget)
                {
                    case eBindingTarget.Direction:
                        Direction = float.Parse(_value, CultureInfo.InvariantCulture);
                        return;
                    case eBindingTarget.Magnitude:
                        Magnitude = float.Parse(_value, CultureInfo.InvariantCulture);
                        return;
                    case eBindingTarget.Direction2:
                        Direction2 = float.Parse(_value, CultureInfo.InvariantCulture);
                        return;
                    case eBindingTarget.Magnitude2:
                        Magnitude2 = float.Parse(_value, CultureInfo.InvariantCulture);
                        return;
                    case eBindingTarget.Vector:
                        Vector = new point(_value);
                        return;
                    case eBindingTarget.Vector2:
                        Vector2 = new point(_value);
                        return;
                    case eBindingTarget.DirectionRange:
                        DirectionRange = new point(_value);
                        return;
                }
            }
            catch (Exception e)
            {
                YYDebug.PrintException("AngularSelect.ValueFromString failed", e);
            }
            Log.WriteLine(eLog.Critical, "AngularSelect.ValueFromString failed; no binding target");
        }
        WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// Returned by reference so that callers subscribing through the property act on the stored
        /// field itself.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }

        void ThrowChange(string _value)
        {
            if (m_dontthrow)
                return;
            if (OnValueChanged.HasListeners)
                OnValueChanged.Throw(_value);
        }
        #endregion

    }
}
