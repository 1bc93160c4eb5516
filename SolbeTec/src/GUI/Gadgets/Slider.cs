/*
 * Maps a float value to a thumb position and back. Mouse-down and mouse-move turn an x position
 * into a track fraction and then a value. The SliderValue setter clamps and snaps that value,
 * places the thumb and throws the change events, and layout updates re-place the thumb when the
 * width changes. Thumb.Pressed is the shared drag state: mouse-down sets it, mouse-move reads it,
 * and mouse-up clears it and ends the change. Both text methods use the invariant culture, so what
 * ValueToString writes, ValueFromString reads back.
 */
using System;
using System.Globalization;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A value between MinValue and MaxValue picked by dragging a thumb along a bar (or clicking
    /// the bar, which moves by ClickIncrement). OnSliderValueChanged is thrown while it moves,
    /// OnSliderChangeComplete when the mouse is let go. As an input gadget it shows and writes
    /// back the property its bind_property names.
    /// </summary>
    public class Slider : GUIBase, IGadget, IInputGadget
    //---------------------------------------------------------------------------
    {
        public WeakEventStruct<SliderChangedCallback> OnSliderValueChanged = new WeakEventStruct<SliderChangedCallback>();
        public WeakEventStruct<SliderChangedCallback> OnSliderChangeComplete = new WeakEventStruct<SliderChangedCallback>();
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// The event is a struct, so it is handed out by reference; registering on a copy would
        /// leave the stored field without the handler.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }
        public bool IsLengthyInputOperation { get { return false; } }
        public bool BlockShiftShortcuts { get { return false; } }

        private float m_value;

        public GUIBase Bar { get; private set; }
        public SliderThumb Thumb { get; private set; }

        /// <summary>The slider's thumb, pressed while the mouse drags it.</summary>
        public sealed class SliderThumb : GUIBase
        {
            internal SliderThumb() : base("slider_thumb") { }

            public bool Pressed { get; internal set; }
        }
        public NumericTextBox InternalTextBox { get; private set; }
        public float MinValue { get; set; } = 0.0f;
        [Styles.CSS("max_value", "value at the right end of the bar", Styles.eCSSMode.Layout)]
        public float MaxValue { get; set; } = 100.0f;
        public float MinDragIncrement { get; set; }
        public float ClickIncrement { get; set; }
        public float FlowIncrement { get; set; } = 1.0f;
        public int SliderFloatPrecision { get; set; } = 2;
        public eSliderFlags SliderFlags { get; set; }

        [Styles.CSS("thumb_size", "width of the thumb", Styles.eCSSMode.Layout)]
        public float ThumbSize { get; set; } = 10.0f;

        //---------------------------------------------------------------------------
        public Slider()
            : base("slider")
        {
            HandleMouseEvents = true;
            Bar = new GUIBase("slider_bar");
            Bar.HandleMouseEvents = false;
            Bar.Left = GUIMeasurement.ZeroNativePixels;
            Bar.Right = GUIMeasurement.ZeroNativePixels;
            Bar.Top = GUIMeasurement.ZeroNativePixels;
            Bar.Bottom = GUIMeasurement.ZeroNativePixels;
            AddGadget(Bar);
            Thumb = new SliderThumb();
            Thumb.HandleMouseEvents = false;
            Thumb.Top = GUIMeasurement.ZeroNativePixels;
            Thumb.Bottom = GUIMeasurement.ZeroNativePixels;
            Thumb.Width = GUIMeasurement.DpiPixels(ThumbSize);
            AddGadget(Thumb);

            OnMouseDown.DoEveryTime(Slider_MouseDown);
            OnMouseMove.DoEveryTime((_x, _y, _b) =>
            {
                // Only a drag that began with a press on this slider moves it, and only while the
                // left button is still down.
                if (Thumb.Pressed && _b.HasFlag(eMouseButtons.Left))
                    SetFromPosition(_x - RelativeContentRect.x);
            });
            OnMouseUp.DoEveryTime((_x, _y, _b) =>
            {
                // A mouse-up with no drag in progress, such as after a click-step, throws nothing;
                // click-steps throw their completion in Slider_MouseDown.
                if (!Thumb.Pressed)
                    return;
                Thumb.Pressed = false;
                OnSliderChangeComplete.Throw(m_value);
            });
            // The track length depends on the laid-out width, so the thumb is re-placed after
            // every layout pass even when the value is unchanged.
            OnLayoutUpdate.DoEveryTime((_u, _c, _cl) => PlaceThumb());
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The value, kept between MinValue and MaxValue and on MinDragIncrement steps.
        /// </summary>
        public float SliderValue
        {
            get { return m_value; }
            set
            {
                // Clamping between the smaller and larger bound keeps Math.Clamp from throwing
                // when MinValue is above MaxValue.
                float v = Math.Clamp(value, Math.Min(MinValue, MaxValue), Math.Max(MinValue, MaxValue));
                if (MinDragIncrement > 0)
                    v = MinValue + (float)Math.Round((v - MinValue) / MinDragIncrement) * MinDragIncrement;
                // A move that snaps to the current value throws no events.
                if (v == m_value)
                    return;
                m_value = v;
                PlaceThumb();
                OnSliderValueChanged.Throw(v);
                OnValueChanged.Throw(ValueToString());
            }
        }

        //---------------------------------------------------------------------------
        // (the thumb's set width: the thumb is laid out after the slider, which places it)
        private float Track => Math.Max(0, RelativeContentRect.w - Thumb.Width.ToPixels(this));

        /// <summary>
        /// Where a value sits along the track, 0 at MinValue to 1 at MaxValue.
        /// </summary>
        protected virtual float ValueToFraction(float _value)
        {
            float range = MaxValue - MinValue;
            // A zero-width range gives 0 instead of dividing by zero.
            return range == 0 ? 0 : (_value - MinValue) / range;
        }

        /// <summary>
        /// The value at a place along the track, the inverse of ValueToFraction.
        /// </summary>
        protected virtual float FractionToValue(float _t)
        {
            // SetFromPosition uses this and PlaceThumb uses ValueToFraction, so an override of one
            // needs the matching inverse in the other for the thumb to land where it was dragged.
            return MinValue + _t * (MaxValue - MinValue);
        }

        protected void PlaceThumb()
        {
            float t = ValueToFraction(m_value);
            // With a content width of 110 and a thumb 10 wide the track is 100; a value of 50 in
            // the range 0 to 100 gives t 0.5 and a left edge at 50, floored to whole pixels.
            var left = GUIMeasurement.NativePixels((float)Math.Floor(t * Track));
            if (Thumb.Left != left)
                Thumb.Left = left;
        }

        //---------------------------------------------------------------------------
        private void SetFromPosition(float _x)
        {
            float track = Track;
            // Before layout, or when the thumb fills the slider, there is no track to map onto and
            // the position is ignored.
            if (track <= 0)
                return;
            // Half the thumb width is taken off so the thumb's centre follows the mouse: x 55, a
            // thumb 10 wide and a track of 100 give (55 - 5) / 100 = 0.5. Positions past either
            // end clamp to 0 or 1.
            float t = Math.Clamp((_x - Thumb.RelativeContentRect.w * 0.5f) / track, 0, 1);
            SliderValue = FractionToValue(t);
        }

        //---------------------------------------------------------------------------
        private void Slider_MouseDown(float _mx, float _my, eMouseButtons _buttons)
        {
            if (!_buttons.HasFlag(eMouseButtons.Left) || Deactivated)
                return;
            // the mouse comes in the parent's space, as RelativeContentRect
            _mx -= RelativeContentRect.x;
            var thumb = Thumb.RelativeContentRect;
            // With a ClickIncrement set, a press beside the thumb steps once towards the press and
            // finishes at once without starting a drag; with none, any press jumps the thumb to
            // the mouse and starts dragging.
            if (ClickIncrement > 0 && (_mx < thumb.x || _mx > thumb.right))
            {
                // The step goes through SliderValue, so it is still clamped and snapped: at 95 of
                // 100, a step of 10 gives 100.
                SliderValue += _mx < thumb.x ? -ClickIncrement : ClickIncrement;
                OnSliderChangeComplete.Throw(m_value);
                return;
            }
            Thumb.Pressed = true;
            SetFromPosition(_mx);
        }

        //---------------------------------------------------------------------------
        public string ValueToString()
        {
            // Rounds for display only: 33.3333 with precision 2 gives "33.33", while m_value keeps
            // its full value.
            return Math.Round(m_value, SliderFloatPrecision).ToString(CultureInfo.InvariantCulture);
        }

        public void ValueFromString(string _value)
        {
            // Text that does not parse as an invariant-culture float leaves the value as it was.
            if (float.TryParse(_value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                SliderValue = v;
        }

        #region IGadget
        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion
    }
}
