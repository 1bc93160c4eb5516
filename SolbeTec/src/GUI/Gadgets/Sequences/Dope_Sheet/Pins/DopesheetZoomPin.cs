/*
 * Provides a zoom pin for the dope sheet whose Key is a fraction of the pin's Length, kept within
 * Min and Max. Dragging changes Key by the pixel delta over Length and clamps it to the limits.
 * Property-change notifications for Key, Length, Min or Max recompute the pin's left pixel
 * position and ask the parent to update this gadget at once. Changing Min or Max clamps the
 * current Key again so it stays within the new limits.
 */
using System;
using System.ComponentModel;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
    public class DopesheetZoomPin : DopeSheetPin
    {
        private eZoomPinType m_pinType;
        public eZoomPinType PinType { get { return m_pinType; } private set { m_pinType = value; } }

        protected float m_limitMin;
        public float Min
        {
            get { return m_limitMin; }
            set
            {
                // Check it's different
                if (m_limitMin == value)
                    return;

                m_limitMin = value;

                // After a limit changes, the current key is pulled back inside the new limits
                // before the change is announced.
                Key = MathHelper.Clamp(Key, Min, Max);

                OnPropertyChanged(nameof(Min));
            }
        }

        protected float m_limitMax;
        public float Max
        {
            get { return m_limitMax; }
            set
            {
                // Check it's different
                if (m_limitMax == value)
                    return;

                m_limitMax = value;

                Key = MathHelper.Clamp(Key, Min, Max);

                OnPropertyChanged(nameof(Max));
            }
        }

        public DopesheetZoomPin(eZoomPinType _pinType)
        {
            // Both limits start at zero, so until Min and Max are set a drag keeps Key at zero.
            m_limitMin = 0;
            m_limitMax = 0;

            // Handlers are registered once here; the position update relies on PinPropertyChanged
            // receiving the pin's own property changes.
            OnUserEndDrag.DoEveryTime(PinEndDrag);
            PropertyChanged.DoEveryTime(PinPropertyChanged);

            OnRender.DoEveryTime(PinRender);
            PinType = _pinType;
        }

        void PinRender(TimeSpan _deltatime, rect _contentarea)
        {
            RenderContent(_deltatime, _contentarea);
        }

        void PinPropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            // Changes to any other property are ignored so that only key, length and limit changes
            // move the pin.
            if (_e.PropertyName != nameof(Key) && _e.PropertyName != nameof(Length) && _e.PropertyName != nameof(Min) && _e.PropertyName != nameof(Max))
                return;

            float pinlength = Length;
            // For example, Key 0.25 and Length 200 give pinPos 50.
            float pinPos = Key * pinlength;

            float o_x = 0;
            if (OffsetX != null)
            {
                // The offset is resolved against the content width and truncated to whole pixels.
                o_x = (int)GUILayout.CalculateValue(OffsetX, 0, RelativeContentRect.w, 1);
            }

            // With LeftAlign the pin's left edge sits at the offset plus pinPos. Otherwise the
            // content width is subtracted so the right edge sits there; for example, 50 - 16 = 34
            // for a width of 16.
            if (LeftAlign == true)
                this.Left = new GUIAlignmentInput(o_x + pinPos, eGUIAlignmentMode.Pixel);
            else
                this.Left = new GUIAlignmentInput(o_x + pinPos - RelativeContentRect.w, eGUIAlignmentMode.Pixel);

            this.RequireRender = true;

            // Updating the child through the parent applies the new Left right away instead of
            // waiting for a later layout pass.
            if (parent != null)
                parent.EarlyUpdateChildGadget(this, true);
        }

        void PinEndDrag()
        {
        }

        protected override void OnMouseDragged(float _prevX, float _newX)
        {
            float length = Length;

            // For example, a 20-pixel drag with Length 200 adds 0.1 to Key before it is clamped to
            // the limits.
            float newkey = Key + ((_newX - _prevX) / length);
            newkey = MathHelper.Clamp(newkey, m_limitMin, m_limitMax);

            Key = newkey;
        }
    }
}
