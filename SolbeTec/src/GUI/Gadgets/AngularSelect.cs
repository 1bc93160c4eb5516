/*
 * Lets the user pick up to two angles, each with a magnitude, by dragging dots around the centre
 * of an image, and reports the bound value as a string through OnValueChanged according to
 * BindingTarget. Assigning Direction or Direction2 in code rotates the matching dot around the
 * centre, unless the assignment comes from the dot's own handler (m_updateddot). Dragging a dot
 * clamps it into a ring between CenterRadius and half the width minus ClampMargin, and its move
 * and update events write direction and magnitude back. While the compound setters (Vector,
 * Vector2, DirectionRange) assign their parts, m_dontthrow silences the per-part notifications, so
 * only the combined value is reported. When bound to DirectionRange, a filled arc between the two
 * directions is drawn after the image renders.
 */
using System;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI;
using SolbeTec.Core;
using System.Xml;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using System.Globalization;

namespace SolbeTec.GUI.Gadgets;

public class AngularSelect : GUIBase, IGadget, IInputGadget
{
    private float m_magnitude = 0;

    private float m_direction = 0;

    private float m_magnitude2 = 0;

    private float m_direction2 = 0;

    /// <summary>
    /// True while a dot's handler writes its own angle back, so the Direction setters don't rotate
    /// a dot that already sits at that angle.
    /// </summary>
    private bool m_updateddot;

    /// <summary>
    /// Raised by the compound setters so that ThrowChange stays silent while they assign each
    /// component.
    /// </summary>
    private bool m_dontthrow;

    private Image m_image = new Image();

    private AngularDot m_dot1 = new AngularDot();

    private AngularDot m_dot2 = new AngularDot();

    /// <summary>
    /// An index of zero or less gives the first dot; any other index gives the second.
    /// </summary>
    internal AngularDot GetDot(int ix)
    {
        if (ix <= 0)
        {
            return m_dot1;
        }
        return m_dot2;
    }

    /// <summary>
    /// Covers only the first dot; reading it also counts the dot's own Disabled state, not just the
    /// request.
    /// </summary>
    public bool DotDisabled
    {
        get
        {
            return (m_dot1.RequestDisabled || m_dot1.Disabled);
        }
        set
        {
            m_dot1.RequestDisabled = value;
        }
    }

    /// <summary>
    /// True between the first dot's Grab and Release.
    /// </summary>
    public bool DotGrabbed => m_dot1.m_drag;

    [CSS("binding_target", "the target property of the data-binding", eCSSMode.Style)]
    public eBindingTarget BindingTarget { get; set; }

    [CSS("magnitude", "the magnitude of the direction vector", eCSSMode.Style)]
    public float Magnitude
    {
        get
        {
            return m_magnitude;
        }
        set
        {
            // Even an assignment of the current value places the dot once and re-enables it. The
            // dot's position is not changed by a magnitude.
            InitialiseDot(m_dot1);
            m_dot1.RequestDisabled = false;
            if (m_magnitude == value)
            {
                return;
            }
            m_magnitude = value;
            if (BindingTarget == eBindingTarget.Magnitude)
            {
                ThrowChange(value.ToString(CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// -1 means no override; any other value replaces the matching direction when RenderRange draws
    /// the arc.
    /// </summary>
    private float m_dir1override = -1f;

    private float m_dir2override = -1f;

    [CSS("direction", "the direction around 0;0 counter-clockwise", eCSSMode.Style)]
    public float Direction
    {
        get
        {
            return m_direction;
        }
        set
        {
            InitialiseDot(m_dot1);
            m_dot1.RequestDisabled = false;
			float _lastdir = m_direction;
            // The C# remainder keeps the sign, so 370 becomes 10 but -30 stays -30.
            m_direction = value % 360;;
			if (m_direction == _lastdir)
			{
				return;
			}
			if (!m_updateddot)
			{
				// Turns the dot by the difference, e.g. 350 to 10 gives -340, which lands on the
				// same spot as +20.
				m_dot1.Rotate(RelativeCenter(), m_direction - _lastdir);
			}
            if (BindingTarget == eBindingTarget.Direction)
            {
                ThrowChange(m_direction.ToString(CultureInfo.InvariantCulture));
            }
            else if (BindingTarget == eBindingTarget.DirectionRange)
            {
                // With a range binding, either direction reports the pair, e.g. "Direction" and
                // "Direction2" together.
                ThrowChange(DirectionRange.ToString());
            }
			RequireRender = true;
        }
    }

    [CSS("magnitude2", "the second magnitude of the direction vector", eCSSMode.Style)]
    public float Magnitude2
    {
        get
        {
            return m_magnitude2;
        }
        set
        {
            InitialiseDot(m_dot2);
            m_dot2.RequestDisabled = false;
            if (m_magnitude2 == value)
            {
                return;
            }
            m_magnitude2 = value;
            if (BindingTarget == eBindingTarget.Magnitude2)
            {
                ThrowChange(value.ToString(CultureInfo.InvariantCulture));
            }
        }
    }

    [CSS("direction2", "the second direction around 0;0 counter-clockwise", eCSSMode.Style)]
    public float Direction2
    {
        get
        {
            return m_direction2;
        }
        set
        {
            InitialiseDot(m_dot2);
            m_dot2.RequestDisabled = false;
			float _lastdir = m_direction2;
            m_direction2 = value % 360;
			if (m_direction2 == _lastdir)
			{
				return;
			}
			if (!m_updateddot)
			{
				m_dot2.Rotate(RelativeCenter(), m_direction2 - _lastdir);
			}
            if (BindingTarget == eBindingTarget.Direction2)
            {
                ThrowChange(m_direction2.ToString(CultureInfo.InvariantCulture));
            }
            else if (BindingTarget == eBindingTarget.DirectionRange)
            {
                ThrowChange(DirectionRange.ToString());
            }
			RequireRender = true;
        }
    }

    public point Vector
    {
        get
        {
            return new point(Direction, Magnitude);
        }
        set
        {
            m_dontthrow = true;
            // A null vector resets both parts to zero.
            Direction = value == null ? 0 : value.x;
            Magnitude = value == null ? 0 : value.y;
            // Must follow the two setters, because each of them re-enables the dot; a null vector
            // therefore leaves it disabled.
            m_dot1.RequestDisabled = value == null;
            m_dontthrow = false;
            if (BindingTarget == eBindingTarget.Vector)
            {
                ThrowChange(Vector.ToString());
            }
        }
    }

    public point Vector2
    {
        get
        {
            return new point(Direction2, Magnitude2);
        }
        set
        {
            m_dontthrow = true;
            Direction2 = value == null ? 0 : value.x;
            Magnitude2 = value == null ? 0 : value.y;
            m_dot2.RequestDisabled = value == null;
            m_dontthrow = false;
            if (BindingTarget == eBindingTarget.Vector2)
            {
                ThrowChange(Vector2.ToString());
            }
        }
    }

    /// <summary>
    /// x is the first direction and y the second; null resets both to zero. Both dots turn to
    /// match.
    /// </summary>
    public point DirectionRange
    {
        get
        {
            return new point(Direction, Direction2);
        }
        set
        {
            m_dontthrow = true;
			if (value != null)
			{
				Direction = value.x;
				Direction2 = value.y;
			}
			else
			{
				Direction = 0f;
				Direction2 = 0f;
			}
            m_dontthrow = false;
            if (BindingTarget == eBindingTarget.DirectionRange)
            {
                ThrowChange(DirectionRange.ToString());
            }
            RequireRender = true;
        }
    }

    [CSS("image_style", "the stylename of the image gadget", eCSSMode.Style)]
    public string ImageStyle
    {
        get
        {
            return m_image.StyleName;
        }
        set
        {
            m_image.StyleName = value;
        }
    }

    [CSS("dot_style", "the stylename of the dot gadget", eCSSMode.Style)]
    public string DotStyle
    {
        get
        {
            return m_dot1.StyleName;
        }
        set
        {
            // Both dots always share one style.
            m_dot1.StyleName = value;
            m_dot2.StyleName = value;
        }
    }

    [CSS("center_radius", "the radius of the center, if any", eCSSMode.Style)]
    public GUIMeasurement CenterRadius { get; set; }

    [CSS("clamp_margin", "the margin applied when clamping to edges", eCSSMode.Style)]
    public GUIMeasurement ClampMargin { get; set; }

    [CSS("range_color", "the color of the range highlight circle", eCSSMode.Style)]
    public Colour HighlightColor { get; set; }

    private bool MouseOver
    {
        get => m_bMouseOver;
        set
        {
            if (value != m_bMouseOver)
            {
                // The image style is swapped only when the hover state actually changes.
                m_image.StyleName = value ? "angular_select_image_hi" : "angular_select_image";
                m_bMouseOver = value;
            }
        }
    }

    private bool m_bMouseOver;

    public AngularSelect() : base("AngularSelect")
    {
        HighlightColor = (Colour)"#66000000";
        BindingTarget = eBindingTarget.Direction;
        ClampMargin = new GUIMeasurement(6, eGUIMeasurementMode.Pixel);
        CenterRadius = new GUIMeasurement(10, eGUIMeasurementMode.Pixel);
        StyleName = "disable_mouse_on_deactivate";
        StyleName = "angular_select";
        // The second dot stays disabled until Direction2, Magnitude2 or Vector2 is assigned.
        m_dot2.RequestDisabled = true;
        // The image ignores the mouse so that this gadget receives the events and forwards them to
        // the first dot.
        m_image.HandleMouseEvents = false;
        AddChildGadget(m_image);
        AddGadget(m_dot1);
        AddGadget(m_dot2);
        // The range arc is drawn after the image, so it covers it.
        m_image.OnPostRender.DoEveryTime(RenderRange);
        // Both dots are held in the same ring by ClampAngularDot.
        m_dot1.TestClamp = ClampAngularDot;
        // Both events go to the release handler, so direction and magnitude follow the dot while
        // it is dragged (OnMoved) as well as when it is dropped (OnUpdate).
        m_dot1.OnMoved.DoEveryTime(Dot1Released);
        m_dot1.OnUpdate.DoEveryTime(Dot1Released);
        m_dot2.TestClamp = ClampAngularDot;
        m_dot2.OnMoved.DoEveryTime(Dot2Released);
        m_dot2.OnUpdate.DoEveryTime(Dot2Released);
        OnEnter.DoEveryTime((float a, float b, eMouseButtons c) => { MouseOver = true; });
        OnLeave.DoEveryTime((float a, float b, eMouseButtons c) => { MouseOver = false; });
        OnMouseDown.DoEveryTime(MouseDownEvent);
        OnMouseUp.DoEveryTime(MouseUpEvent);
        OnMouseMove.DoEveryTime(MouseMoveEvent);
        OnMouseWheel.DoEveryTime(MouseWheelEvent);
    }

    private void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        // The hit test uses the window manager's integer pointer position, while Grab gets the
        // event's own coordinates.
        int _mx = WindowManager.MouseX;
        int _my = WindowManager.MouseY;
        if (WindowManager.MouseIsOverGadget(m_dot1, _mx, _my))
        {
            m_dot1.Grab(_mousex, _mousey, _buttons);
        }
    }

    private void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        if (m_dot1.m_drag)
        {
            m_dot1.Release(_mousex, _mousey, _buttons);
        }
    }

    private void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        if (m_dot1.m_drag)
        {
            m_dot1.Drag(_mousex, _mousey, _buttons);
        }
    }

    private bool MouseWheelEvent(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
    {
        // Outside the gadget the wheel is left unhandled.
        if (!MouseOver)
        {
            return false;
        }
        if (!DotGrabbed)
        {
            float _speed = 5f;
            // Five degrees per wheel unit, floored: a delta of 1 gives 5 and -0.5 gives
            // floor(-2.5) = -3.
            float _delta = (float)Math.Floor(_wheelDelta * _speed);
            // Adding 360 keeps the sum non-negative before the setter's remainder, e.g. a
            // direction of 2 with a delta of -5 gives 357 rather than -3.
            Direction = Direction + _delta + 360f;
        }
        // Reports the wheel as handled whenever the pointer is over the gadget, even when a
        // grabbed dot blocks the turn.
        return true;
    }

    /// <summary>
    /// Runs once per dot. With pixel sizes the dot's centre is put on the right edge at mid-height.
    /// UpdatePosition then pulls it into the ring. E.g. width 200, margin 6: centre x 200 is
    /// clamped to 194.
    /// </summary>
    private void InitialiseDot(AngularDot _dot)
    {
        if (_dot.m_initialised)
        {
            return;
        }
        if (Width != null && Width.mode == eGUIMeasurementMode.Pixel)
        {
            _dot.Left = new GUIMeasurement(Width.value - _dot.Width.value / 2f, eGUIMeasurementMode.Pixel);
        }
        if (Height != null && Height.mode == eGUIMeasurementMode.Pixel)
        {
            _dot.Top = new GUIMeasurement(Height.value / 2f - _dot.Height.value / 2f, eGUIMeasurementMode.Pixel);
        }
        // Passes false so no update event fires, and the release handlers don't run during setup.
        _dot.UpdatePosition(_dot.Left.value, _dot.Top.value, false);
        _dot.m_initialised = true;
    }

    private point RelativeCenter()
    {
        // Centre in the gadget's own pixel space; this needs Width and Height to be set.
        return new point(Width.value / 2f, Height.value / 2f);
    }

    private double MaxLength()
    {
        // The outer radius uses the width only, so the ring is circular even on a non-square
        // gadget.
        return Width.value / 2f - ClampMargin.value;
    }

    private double MinLength()
    {
        return CenterRadius.value;
    }
    
    private point ClampAngularDot(point p)
    {
        // The adjustment is negative inside the inner radius, which pushes the point outward, and
        // positive beyond the outer radius, which pulls it inward.
        double _length = p.Distance(RelativeCenter());
        float _adjust = 0;
        if (_length < MinLength())
        {
            _adjust = (float)(_length - MinLength());
        }
        else if (_length > MaxLength())
        {
            _adjust = (float)(_length - MaxLength());
        }
        if (_adjust != 0)
        {
            // The point is moved along the ray from the centre. y is added because Direction
            // counts counter-clockwise while screen y grows downward. E.g. centre (100,100), inner
            // radius 10, p = (104,100): length 4, adjust -6, angle 0, giving (110,100).
            double _dir = MathHelper.DegreesToRadians(RelativeCenter().Direction(p));
            float _dirx = (float)Math.Cos(_dir);
            float _diry = (float)Math.Sin(_dir);
            p = new point(p.x - _adjust * _dirx, p.y + _adjust * _diry);
        }
        return p;
    }

    private void Dot1Released(point p)
    {
        m_updateddot = true;
        // The direction is truncated to whole degrees.
        Direction = (int)RelativeCenter().Direction(p);
        // E.g. width 200 and margin 6 give a maximum of 94; with inner radius 10, a dot 57 from
        // the centre gives 94/47 = 2. On the inner ring the divisor is held at 1, giving 94.
        Magnitude = (float)(MaxLength() / Math.Max(1, RelativeCenter().Distance(p) - MinLength()));
        // The components already hold these values, so their setters return early and only a
        // Vector-bound notification results.
        Vector = new point(Direction, Magnitude);
        // The overrides are cleared here so the drawn arc falls back to the stored directions.
        m_dir1override = -1;
        m_updateddot = false;
    }

    private void Dot1Moved(point p)
    {
        m_dir1override = (int)RelativeCenter().Direction(p);
    }

    private void Dot2Released(point p)
    {
        m_updateddot = true;
        Direction2 = (int)RelativeCenter().Direction(p);
        Magnitude2 = (float)(MaxLength() / Math.Max(1, RelativeCenter().Distance(p) - MinLength()));
        Vector2 = new point(Direction2, Magnitude2);
        m_dir2override = -1;
        m_updateddot = false;
    }

    private void Dot2Moved(point p)
    {
        m_dir2override = (int)RelativeCenter().Direction(p);
    }

    private void RenderRange(TimeSpan _deltatime, rect _contentarea)
    {
        if (BindingTarget == eBindingTarget.DirectionRange && HighlightColor.alpha != 0)
        {
            // The arc runs from the second direction to the first, counter-clockwise.
            point _p = DirectionRange;
            if (m_dir1override != -1)
            {
                _p.x = m_dir1override;
            }
            if (m_dir2override != -1)
            {
                _p.y = m_dir2override;
            }
            // 360 minus the angle turns counter-clockwise degrees into screen radians with y
            // pointing down; the two ends are swapped as they are converted.
            float _angle1 = (float)MathHelper.DegreesToRadians(360 - _p.y);
            float _angle2 = (float)MathHelper.DegreesToRadians(360 - _p.x);
            _p.x = _angle1;
            _p.y = _angle2;
            float _clockwise = _p.y - _p.x;
            // Equal directions draw nothing.
            if (_clockwise == 0)
            {
                return;
            }
            point _center = _contentarea.Centre();
            float _radiusx = _contentarea.w / 2;
            float _radiusy = _contentarea.h / 2;
            // One vertex per degree of the arc the loop below sweeps (past 2π when the end is
            // below the start), plus the two centre vertices.
            PrimitiveBuilder<VertexFormatXYC> _builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriFan, (int)MathHelper.RadiansToDegrees(_clockwise > 0 ? _clockwise : Math.PI * 2 + _clockwise) + 2, "AngularSelect::RenderRange");
            _builder.AddXYC(
                _center.x,
                _center.y,
                HighlightColor
            );
            // A negative span means the end lies below the start. The loop then sweeps past 2π,
            // wraps, and only then stops at the end. E.g. Direction 90 and Direction2 0 give a
            // start of 2π and an end of 3π/2, so the loop covers 270 degrees.
            bool _done = _clockwise > 0;
            double _step = MathHelper.DegreesToRadians(1);
            double _angle = _p.x;
            while (!_done || _angle < _p.y)
            {
                _builder.AddXYC(
                    _center.x + (_radiusx * (float)Math.Cos(_angle)),
                    _center.y + (_radiusy * (float)Math.Sin(_angle)),
                    HighlightColor
                );
                _angle += _step;
                if (_clockwise < 0 && _angle > Math.PI * 2)
                {
                    _angle -= Math.PI * 2;
                    _done = true;
                }
            }
            _builder.AddXYC(
                _center.x,
                _center.y,
                HighlightColor
            );
            _builder.End(true);
            VertexManager.Flush();
        }
    }

    public void Load(XmlElement _node)
    {
        LayoutManager.BasicLoad(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
    {
        LayoutManager.BasicAddLayout(this, _node, _instance, true);
    }

    /// <summary>
    /// Writes the image style and binding target as attributes.
    /// </summary>
    public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
    {
        XmlElement _node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
        _node.SetAttribute("image_style", ImageStyle);
        _node.SetAttribute("binding_target", BindingTarget.ToString());
        // The image and both dots are excluded from the saved children, because the constructor
        // creates them.
        List<GUIBase> _exclusions = new List<GUIBase>();
        if (m_image != null)
        {
            _exclusions.Add(m_image);
        }
        if (m_dot1 != null)
        {
            _exclusions.Add(m_dot1);
        }
        if (m_dot2 != null)
        {
            _exclusions.Add(m_dot2);
        }
        LayoutManager.SaveContents(this, _node, _parentDocument, _exclusions);
        return _node;
    }

    #region Input handling

    /// <inheritdoc/>
    public bool IsLengthyInputOperation => (SysFlags & eSystemFlags.All_Buttons) != 0;

    /// <inheritdoc/>
    public bool BlockShiftShortcuts => false;

    /// <inheritdoc/>
    public string ValueToString()
    {
        // Each case gives the same text that ThrowChange reports for that target.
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
        }
        // Reached only for a BindingTarget outside the listed values.
        return $"[{Direction} {Magnitude}; {Direction2} {Magnitude2}]";
    }

    /// <inheritdoc/>
    public void ValueFromString(string _value)
    {
        // Each successful case returns. A parse exception is reported and then also reaches the
        // log line below, as does a target outside the switch.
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
        catch (Exception _exception)
        {
            YYDebug.PrintException("AngularSelect.ValueFromString failed", _exception);
        }
        Log.WriteLine(eLog.Default, "AngularSelect.ValueFromString failed; no binding target");
    }

    /// <summary>
    /// The returned ref points at this field, so subscribers change the stored struct rather than a
    /// copy.
    /// </summary>
    private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

    /// <inheritdoc/>
    public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

    private void ThrowChange(string _value)
    {
        // Silent while a compound setter is assigning its parts; otherwise the value is raised
        // only when there are listeners.
        if (m_dontthrow)
        {
            return;
        }
        if (OnValueChanged.HasListeners)
        {
            OnValueChanged.Throw(_value);
        }
    }

    #endregion

    /// <summary>
    /// Selects which value ValueToString, ValueFromString and ThrowChange use.
    /// </summary>
    public enum eBindingTarget
    {
        Direction,
        Magnitude,
        Direction2,
        Magnitude2,
        Vector,
        Vector2,
        DirectionRange
    }
}

#region Dot

/// <summary>
/// A draggable handle. It keeps its grab offset, passes every new position through TestClamp and
/// reports its centre point to the owner.
/// </summary>
internal class AngularDot : GUIBase
{
    /// <summary>
    /// Pointer position at Grab; null once released.
    /// </summary>
    private point m_grab;

    /// <summary>
    /// Offset from the pointer to the top-left corner, so the dot does not jump to the cursor when
    /// grabbed.
    /// </summary>
    private point m_delta;

    public delegate void AngularDotGrabEvent(bool grabbed);

    public delegate void AngularDotUpdate(point p);

    public bool m_drag { get; private set; }

    public AngularDotClamp TestClamp { get; set; }

    [CSS("image", "a single frame static image filepath", eCSSMode.Style)]
    public string ImagePath
    {
        get
        {
            // Once a texture is loaded, its file name is reported instead of the stored path.
            if (m_icon == null || m_icon.GetActualTexture() == null)
            {
                return m_imagepath;
            }
            return m_icon.GetActualTexture().ImageRef.filename;
        }
        set
        {
            if (value == m_imagepath)
            {
                return;
            }
            // Any previous texture is disposed before the new one is loaded; an empty path
            // disposes it and stores none.
            if (!String.IsNullOrEmpty(value))
            {
                if (m_icon != null)
                {
                    m_icon.Dispose();
                }
                m_icon = TextureManager.Load(GUIStyle.ResolveGUIPath(value));
            }
            else if (m_icon != null)
            {
                m_icon.Dispose();
                m_icon = null;
            }
            RequireRender = true;
            m_imagepath = value;
        }
    }

    private TextureRef m_icon;

    public WeakEventStruct<AngularDotUpdate> OnUpdate = new WeakEventStruct<AngularDotUpdate>();
    
    public WeakEventStruct<AngularDotUpdate> OnMoved = new WeakEventStruct<AngularDotUpdate>();

    public WeakEventStruct<AngularDotGrabEvent> OnGrabbed = new WeakEventStruct<AngularDotGrabEvent>();

    public bool m_initialised;

    private string m_imagepath;

    public AngularDot() : base()
    {
        // The owner gadget forwards the mouse input, so the dot does not take it directly.
        HandleMouseEvents = false;
        OnPostRender.DoEveryTime(RenderIcon);
    }

    public void Rotate(point origin, float rotation)
    {
        // E.g. origin (100,100) and centre (194,100) give (94,0); a turn of 90 gives (0,-94), i.e.
        // a centre of (100,6), which is counter-clockwise on screen. No clamp is applied and no
        // event is raised.
        point _curpos = new point((float)(Left.value + Width.value / 2f - origin.x), (float)(Top.value + Height.value / 2f - origin.y));
        double _rad = MathHelper.DegreesToRadians(rotation);
        double _cos = Math.Cos(_rad);
        double _sin = Math.Sin(_rad);
        _curpos = new point((float)(_curpos.x * _cos + _curpos.y * _sin), (float)(_curpos.y * _cos - _curpos.x * _sin));
        Left = new GUIMeasurement((float)(_curpos.x - (float)(Width.value / 2f) + origin.x), eGUIMeasurementMode.Pixel);
        Top = new GUIMeasurement((float)(_curpos.y - (float)(Height.value / 2f) + origin.y), eGUIMeasurementMode.Pixel);
    }

    public override void Set(string _style)
    {
        base.Set(_style);
        // A Left or Top from the style is read as a centre and shifted to the top-left corner,
        // e.g. left 50 with width 12 becomes 44. A missing value counts as 0.
        float _left = Left != null ? Left.value : 0;
        float _top = Top != null ? Top.value : 0;
        if (Width != null)
        {
            Left = new GUIMeasurement((float)(_left - Width.value / 2f), eGUIMeasurementMode.Pixel);
        }
        if (Height != null)
        {
            Top = new GUIMeasurement((float)(_top - Height.value / 2f), eGUIMeasurementMode.Pixel);
        }
    }

    internal void Grab(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        // Only the left button starts a drag.
        if ((_buttons & eMouseButtons.Left) == 0)
        {
            return;
        }
        m_grab = new point(_mousex, _mousey);
        m_drag = true;
        m_delta = new point(_mousex - Left.value, _mousey - Top.value);
        if (OnGrabbed.HasListeners)
        {
            OnGrabbed.Throw(true);
        }
    }

    internal void Drag(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        if (!m_drag)
        {
            return;
        }
        // Dragging raises only OnMoved; OnUpdate comes from Release.
        UpdatePosition(_mousex, _mousey, false);
        if (OnMoved.HasListeners)
        {
            OnMoved.Throw(new point(Left.value + Width.value / 2f, Top.value + Height.value / 2f));
        }
    }

    internal void Release(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        if (m_grab != null)
        {
            // A click without movement neither moves the dot nor raises OnUpdate.
            if (m_grab.x != _mousex || m_grab.y != _mousey)
            {
                UpdatePosition(_mousex, _mousey, true);
            }
        }
        m_grab = null;
        m_drag = false;
        if (OnGrabbed.HasListeners)
        {
            OnGrabbed.Throw(false);
        }
    }
    
    public void UpdatePosition(float _mousex, float _mousey, bool _event)
    {
        float _newleft = _mousex - (m_delta == null ? 0 : m_delta.x);
        float _newtop = _mousey - (m_delta == null ? 0 : m_delta.y);
        // Converts the corner to a centre so that the clamp works on centres, then converts back.
        point _p = new point((float)(_newleft + Width.value / 2), (float)(_newtop + Height.value / 2));
        if (TestClamp != null)
        {
            _p = TestClamp(_p);
        }
        Left = new GUIMeasurement((float)(_p.x - Width.value / 2), eGUIMeasurementMode.Pixel);
        Top = new GUIMeasurement((float)(_p.y - Height.value / 2), eGUIMeasurementMode.Pixel);
        if (_event && OnUpdate.HasListeners)
        {
            OnUpdate.Throw(new point(Left.value + Width.value / 2f, Top.value + Height.value / 2f));
        }
    }

    private void RenderIcon(TimeSpan _deltatime, rect _contentarea)
    {
        if (m_icon == null)
        {
            return;
        }
        // The whole texture is stretched over the content area.
        Scene.DrawTexturedQuadRegion(m_icon, _contentarea, new rect(0, 0, m_icon.width, m_icon.height), ContentColour);
    }

    public override void Destroy()
    {
        base.Destroy();
        // Listeners are cleared and the texture is disposed when the dot is destroyed.
        OnGrabbed.ClearListeners();
        OnUpdate.ClearListeners();
        OnMoved.ClearListeners();
        if (m_icon != null)
        {
            m_icon.Dispose();
        }
    }
}

#endregion
