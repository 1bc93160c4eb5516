/*
 * Produces a sequence of colours with fixed saturation and value whose hues are spread apart. Each
 * call adds a constant step to the hue and wraps it into 0 to 360 degrees. The starting hue is
 * random and can be reseeded through Reset.
 */
using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets
{
    public struct HSV
    {
        public float hue, saturation, value;

        public HSV(float h, float s, float v)
        {
            hue = h;
            saturation = s;
            value = v;
        }
    }

    public class HSVColourRandomizer
    {
        /// <summary>
        /// For example, a hue of 300 becomes 522.49225, which wraps to 162.49225. Consecutive
        /// colours therefore land far apart on the colour wheel.
        /// </summary>
        private const float sGoldenRatioConjugate = 222.49225f; // * 360f

        private Random m_colourRandomizer;

        private float m_baseSaturation;
        private float m_baseValue;

        private float m_currentHue;

        public HSVColourRandomizer(float _baseSaturation = 1.0f, float _baseValue = 1.0f, int _seed = -1)
        {
            m_baseSaturation = _baseSaturation;
            m_baseValue = _baseValue;

            // A seed of -1 gives an unseeded Random. Any other seed makes the starting hues
            // repeatable.
            m_colourRandomizer = (_seed == -1) ? new Random() : new Random(_seed);

            Reset();
        }

        public Colour NextColour()
        {
            m_currentHue += sGoldenRatioConjugate;
            m_currentHue %= 360.0f;

            return ColourHelper.HsvToRgb(m_currentHue, m_baseSaturation, m_baseValue);
        }

        public void Reset()
        {
            // This picks a new random starting hue in the range [0, 360). The hue step itself
            // stays the same.
            m_currentHue = (float)(m_colourRandomizer.NextDouble()) * 360f;
        }
    }
}
