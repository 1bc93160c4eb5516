/*
 * Draws a colour slider whose bar shows a gradient for one channel of the current HSV colour.
 * UpdateHSV stores the colour and rebuilds the bar texture right away. The bar's render handler
 * rebuilds it again whenever no texture exists or the bar's size has changed since the last build.
 * The channel name picks which gradient is built, and every gradient goes through FillGradient,
 * which replaces the single SliderTexture that Destroy finally releases.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A slider whose bar shows the range of one channel of a colour (hue, saturation, value,
    /// red, green, blue or alpha) around the colour last given to UpdateHSV. The bar picture is
    /// rebuilt into SliderTexture whenever the colour or the bar's size changes.
    /// </summary>
    public class ColourSlider : Slider
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// Hue is in degrees, while saturation and value are in percent (0 to 100), so each
        /// gradient divides them by 100 before calling HsvToRgb.
        /// </summary>
        protected HSV mHSV;
        protected TextureRef SliderTexture;
        /// <summary>
        /// These hold the bar size when the texture was last built, so Bar_RenderEvent can spot a
        /// resize.
        /// </summary>
        private float m_textureW, m_textureH;

        /// <summary>
        /// Which channel the bar shows: "hue", "saturation", "value", "red", "green", "blue" or
        /// "alpha".
        /// </summary>
        [CSS("channel", "Colour channel the bar shows", eCSSMode.Style)]
        public string Channel { get; set; } = "hue";

        /// <summary>
        /// This picks whether FillGradient runs the gradient along the bar's height or its width.
        /// </summary>
        public eGUIDirection SliderDirection { get; set; } = eGUIDirection.Horizontal;

        public string Slider_StyleName { get => StyleName; set => StyleName = value; }
        public string SliderBar_StyleName { get => Bar.StyleName; set => Bar.StyleName = value; }
        public string Thumb_StyleName { get => Thumb.StyleName; set => Thumb.StyleName = value; }

        //---------------------------------------------------------------------------
        public ColourSlider()
        {
            // Before any UpdateHSV, full saturation and value make the hue bar show fully bright
            // colours.
            mHSV = new HSV(0f, 100f, 100f);
            Bar.OnRender.DoEveryTime(Bar_RenderEvent);
        }

        //---------------------------------------------------------------------------
        public virtual void UpdateHSV(HSV _hsv)
        {
            mHSV = _hsv;
            // If the bar has no size yet, nothing is built here, and the first render after layout
            // builds the texture instead.
            CreateSliderTexture();
        }

        //---------------------------------------------------------------------------
        protected void CreateSliderTexture()
        {
            rect bar = Bar.RelativeContentRect;
            // A bar under one pixel in either direction is skipped, and the stored size stays
            // unchanged.
            if (bar.w < 1 || bar.h < 1)
                return;
            m_textureW = bar.w;
            m_textureH = bar.h;
            // An unknown channel name falls through to the hue gradient.
            switch (Channel)
            {
                case "saturation": CreateSatSlider(); break;
                case "value": CreateValSlider(); break;
                case "red": CreateColourGradientSlider(Colour.Red); break;
                case "green": CreateColourGradientSlider(Colour.Green); break;
                case "blue": CreateColourGradientSlider(Colour.Blue); break;
                case "alpha": CreateAlphaSlider(); break;
                default: CreateHueSlider(); break;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Fills a bar picture, the colour of each step along the slider given by _colourAt (0 to
        /// 1 along the bar).
        /// </summary>
        private void FillGradient(Func<float, Colour> _colourAt)
        {
            // The size is floored and kept at least 1 so the pixel array is never empty; for
            // example, a width of 120.6 gives 120.
            int w = Math.Max(1, (int)Math.Floor(Bar.RelativeContentRect.w));
            int h = Math.Max(1, (int)Math.Floor(Bar.RelativeContentRect.h));
            bool vertical = SliderDirection == eGUIDirection.Vertical;
            int steps = vertical ? h : w;
            uint[] pixels = new uint[w * h];
            for (int i = 0; i < steps; i++)
            {
                // The position runs from 0 to 1 inclusive, so 5 steps give 0, 0.25, 0.5, 0.75 and
                // 1; a single step gives 0.
                uint pixel = _colourAt(steps > 1 ? i / (float)(steps - 1) : 0f).Value;
                // The pixels are stored row by row: in vertical mode step i fills row i, and
                // otherwise it fills column i across every row.
                for (int j = 0; j < (vertical ? w : h); j++)
                    pixels[vertical ? i * w + j : j * w + i] = pixel;
            }
            // The old texture is released before it is replaced, so rebuilding does not keep the
            // previous one.
            SliderTexture?.Dispose();
            SliderTexture = TextureManager.Create(new ImageRef(w, h, pixels, false));
        }

        protected virtual void CreateHueSlider()
            => FillGradient(_t => ColourHelper.HsvToRgb(_t * 360f, mHSV.saturation / 100f, mHSV.value / 100f));

        protected virtual void CreateSatSlider()
            => FillGradient(_t => ColourHelper.HsvToRgb(mHSV.hue, _t, mHSV.value / 100f));

        protected virtual void CreateValSlider()
            => FillGradient(_t => ColourHelper.HsvToRgb(mHSV.hue, mHSV.saturation / 100f, _t));

        protected virtual void CreateAlphaSlider()
            => FillGradient(_t => ColourHelper.HsvToRgb(mHSV.hue, mHSV.saturation / 100f, mHSV.value / 100f, _t));

        //---------------------------------------------------------------------------
        /// <summary>
        /// _colour is Colour.Red, Colour.Green or Colour.Blue: the channel that runs from 0 to full
        /// while the other two keep the current colour's values.
        /// </summary>
        protected virtual void CreateColourGradientSlider(Colour _colour)
        {
            Colour current = ColourHelper.HsvToRgb(mHSV.hue, mHSV.saturation / 100f, mHSV.value / 100f);
            // Only the channel that matches _colour follows _t; the other two keep the current
            // colour's values.
            FillGradient(_t => new Colour(
                _colour == Colour.Red ? _t : current.redf,
                _colour == Colour.Green ? _t : current.greenf,
                _colour == Colour.Blue ? _t : current.bluef));
        }

        //---------------------------------------------------------------------------
        private void Bar_RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            // The bar is rebuilt when the texture is missing or the bar's size differs from its
            // size at the last build.
            if (SliderTexture == null || m_textureW != Bar.RelativeContentRect.w || m_textureH != Bar.RelativeContentRect.h)
                CreateSliderTexture();
            // The texture can still be null here if the bar has no size.
            if (SliderTexture != null)
                Scene.DrawTexturedQuadRegion(SliderTexture, _contentArea, new rect(0, 0, SliderTexture.width, SliderTexture.height));
        }

        //---------------------------------------------------------------------------
        public override void Destroy()
        {
            SliderTexture?.Dispose();
            // Clearing the field keeps a later FillGradient from disposing the same texture a
            // second time.
            SliderTexture = null;
            base.Destroy();
        }
    }
}
