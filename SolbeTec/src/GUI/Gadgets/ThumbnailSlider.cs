using System;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A size or zoom slider whose track middle is CentreValue: the left half runs from MinValue
    /// to CentreValue and the right half from CentreValue to MaxValue (so 100% sits in the
    /// middle of a 50..300% zoom). With Snap on, a value dragged within a twentieth of the track
    /// of CentreValue takes CentreValue.
    /// </summary>
    public class ThumbnailSlider : Slider
    //---------------------------------------------------------------------------
    {
        private float? m_centre;

        /// <summary>
        /// The value at the middle of the track; unset, the middle of MinValue..MaxValue.
        /// </summary>
        public float CentreValue
        {
            get => m_centre ?? (MinValue + MaxValue) * 0.5f;
            set { m_centre = value; PlaceThumb(); }
        }

        public bool Snap { get; set; }

        //---------------------------------------------------------------------------
        protected override float ValueToFraction(float _value)
        {
            float centre = Math.Clamp(CentreValue, MinValue, MaxValue);
            if (_value <= centre)
                return centre == MinValue ? 0.5f : 0.5f * (_value - MinValue) / (centre - MinValue);
            return MaxValue == centre ? 0.5f : 0.5f + 0.5f * (_value - centre) / (MaxValue - centre);
        }

        //---------------------------------------------------------------------------
        protected override float FractionToValue(float _t)
        {
            float centre = Math.Clamp(CentreValue, MinValue, MaxValue);
            if (Snap && Math.Abs(_t - 0.5f) < 0.05f)
                return centre;
            return _t <= 0.5f
                ? MinValue + (centre - MinValue) * (_t * 2f)
                : centre + (MaxValue - centre) * ((_t - 0.5f) * 2f);
        }
    }
}
