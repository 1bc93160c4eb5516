using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Converts between RGB colours and HSV; hue in degrees, and, for RgbToHsv, saturation and
    /// value in percent (0 to 100) as the colour sliders keep them.
    /// </summary>
    public static class ColourHelper
    {
        //---------------------------------------------------------------------------
        /// <summary>
        /// S and V are on a 0 to 1 scale. Any hue, including a negative one, is folded into [0,
        /// 360) first.
        /// </summary>
        public static Colour HsvToRgb(float h, float S, float V, float A = 1f)
        {
            h %= 360f;
            if (h < 0)
                h += 360f;
            S = Math.Clamp(S, 0f, 1f);
            V = Math.Clamp(V, 0f, 1f);

            float c = V * S;
            float hf = h / 60f;
            float x = c * (1f - Math.Abs(hf % 2f - 1f));
            float r = 0f, g = 0f, b = 0f;
            switch ((int)hf)
            {
                case 0: r = c; g = x; break;
                case 1: r = x; g = c; break;
                case 2: g = c; b = x; break;
                case 3: g = x; b = c; break;
                case 4: r = x; b = c; break;
                default: r = c; b = x; break;
            }
            float m = V - c;
            return new Colour(r + m, g + m, b + m, A);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// R, G and B are on a 0 to 1 scale; the result has hue in degrees and saturation and
        /// value in percent.
        /// </summary>
        public static HSV RgbToHsv(float r, float g, float b)
        {
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            float delta = max - min;

            float hue = 0f;
            if (delta > 0f)
            {
                if (max == r)
                    hue = 60f * (((g - b) / delta) % 6f);
                else if (max == g)
                    hue = 60f * ((b - r) / delta + 2f);
                else
                    hue = 60f * ((r - g) / delta + 4f);
            }
            if (hue < 0f)
                hue += 360f;

            float sat = max > 0f ? delta / max : 0f;
            return new HSV(hue, sat * 100f, max * 100f);
        }
    }
}
