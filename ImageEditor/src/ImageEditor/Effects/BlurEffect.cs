using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Effects
{
    class BlurEffect : BaseEffect
    {
        enum eBlurType
        {
            Box,

            Gaussian,
        }

        enum eBlurDirection
        {
            Horizontal,
            Vertical,
            Both,
        }

        RadioGroup m_blurDirGroup;
        Slider m_intensitySlider;
        ComboBox m_blurTypeCombo;

        // For two-pass blur, we need an intermediate image.
        Bitmap32 m_tempBitmap = null;

        eBlurDirection m_blurDirection = eBlurDirection.Horizontal;


        // Set this to true to approximate the Gaussian blur with three box blur passes instead of a true kernel convolution.
        static bool s_bFastGauss = false;
        static float s_sigmaScale = 1.5f;

        public override string EffectName => "ImageEditor_Blur"; 

        public override GUIBase CreateSettingsPanel()
        {
            var baseRes = base.CreateSettingsPanel();

            var blurSettingsRes = m_package.WindowManager.CreateLayout("BlurEffectSettings");
            var container = blurSettingsRes[0] as GUIBase;

            m_intensitySlider = container.FindGadget<Slider>("intensity_slider");
            m_blurDirGroup = container.FindGadget<RadioGroup>("blur_direction_group");
            m_blurTypeCombo = container.FindGadget<ComboBox>("blur_type_combo");

            m_clientPanel.AddChildGadget(container);

            m_blurTypeCombo.SelectionListBox.AddEnumList(typeof(eBlurType));
            m_blurTypeCombo.SelectionListBox.SelectListItem((int)eBlurType.Gaussian);

            m_blurDirGroup.SelectedIndex = (int)eBlurDirection.Both;

            m_intensitySlider.OnSliderChangeComplete.DoEveryTime((float _value) => {
                m_editor.EffectUpdated();
            });
            m_blurDirGroup.OnValueChanged.DoEveryTime((string _value) => {
                m_editor.EffectUpdated();
            });
            m_blurTypeCombo.OnSelectionChange.DoEveryTime((GUIBase _value) => {
                m_editor.EffectUpdated();
            });

            return baseRes;
        }

        public override void ApplyEffect(Bitmap32 _srcImage, Bitmap32 _targetImage, Bitmap8 _selectionMask)
        {
            int nIntensity = Math.Max((int)m_intensitySlider.SliderValue, 1);

            m_blurDirection = (eBlurDirection)m_blurDirGroup.SelectedIndex;

            eBlurType type = (eBlurType)m_blurTypeCombo.GetSelectedItemIndex();

            // Algorithms will need premultiplied colors to calculate alpha along with colors correctly
            Bitmap32 srcPM = _srcImage.PremultiplyAlpha();

            // The "Both" passes write their first pass here, so it must match the target size. A
            // new buffer is allocated on every apply.
            m_tempBitmap = new Bitmap32(_targetImage.Width, _targetImage.Height);

            // If we have a selection, apply effect to a temp image and then paste through the selection mask.  This is useful because our algorithms operate on the whole image and have weird boundary conditions (samples outside the image boundaries are considered to be clamped _inside_ the normal bounds). You'll get unwanted pixels under the selection if you only apply the effect on the selected region.
            Bitmap32 target = _targetImage;
            if (_selectionMask != null)
            {
                // Blurs into a scratch image the same size as the target, then pastes through the
                // mask below. Without a mask the blur writes straight into _targetImage.
                target = new Bitmap32(_targetImage.Width, _targetImage.Height);
            }

            switch (type)
            {
                case eBlurType.Box:
                    BoxBlur(srcPM, target, nIntensity);
                    break;
                case eBlurType.Gaussian:
                    GaussBlur(srcPM, target, nIntensity);
                    break;
            }

            // Undoes the premultiply on whichever image received the blur. With a selection, this
            // is the scratch image before it is pasted.
            target.UnPremultiplyAlpha();

            // Copy over blurred result through the selection mask since we blurred an intermediate image first
            if (_selectionMask != null)
            {
                _targetImage.PasteBitmap(new ipoint(), target, _selectionMask, false);
            }
        }

        void BoxBlur(Bitmap32 _srcImage, Bitmap32 _targetImage, int _radius)
        {
            // Outside the image bounds, a stack blur will effectively clamp to the outer pixels,
            // like a pull effect where the outer pixels are stretched.
            // Consider a kernel sitting at the edge, when on pixel to the left - that pixel's left
            // neighbour would be clamped to the center pixel.
            // Because of this clamping, the filter wouldn't work correctly under these conditions:
            // (width/height - 1 - radius <= 0)
            // To handle this we do two things:
            // 1) clamp badly huge blur intensities to the maximum sane value as required by the kernel radius
            // 2) clamp the radius to the half width/height of the image to prevent further costly stretching
            _radius = MathHelper.Clamp(_radius, 1, Math.Min((_srcImage.Width - 1) / 2, (_srcImage.Height - 1) / 2));

            switch (m_blurDirection)
            {
                case eBlurDirection.Both:
                    // The colors are stored premultiplied, so the alpha channel is averaged along with the colors without any special handling.
                    boxBlurH(_srcImage, m_tempBitmap, _radius);
                    boxBlurV(m_tempBitmap, _targetImage, _radius);
                    break;
                case eBlurDirection.Horizontal:
                    boxBlurH(_srcImage, _targetImage, _radius);
                    break;
                case eBlurDirection.Vertical:
                    boxBlurV(_srcImage, _targetImage, _radius);
                    break;
            }
        }

        void GaussBlur(Bitmap32 _srcImage, Bitmap32 _targetImage, int _intensity)
        {
            // Intensity 1 gives sigma 0.6, and intensity 10 gives 2.85.
            float sigma = 0.35f + _intensity * 0.25f;

            if (s_bFastGauss)
            {
                // Three successive box blurs approximate a Gaussian blur
                var boxSizes = boxesForGauss(sigma, 3);
                // These passes ping-pong through _srcImage, so the premultiplied source copy is
                // overwritten. That copy must not be reused after this call.
                BoxBlur(_srcImage, _targetImage, (boxSizes[0] - 1) / 2);
                BoxBlur(_targetImage, _srcImage, (boxSizes[1] - 1) / 2);
                BoxBlur(_srcImage, _targetImage, (boxSizes[2] - 1) / 2);
                
                return;
            }

            // Use a relatively large radius that supports the intensity value well. At moderate intensities, some X% of the kernel will fall outside the image.
            int nRadius = _srcImage.Width / 2;

            float[] kernel = GaussianWeights1D(sigma, nRadius);

            switch (m_blurDirection)
            {
                case eBlurDirection.Both:
                    GaussBlurH(_srcImage, m_tempBitmap, kernel);
                    GaussBlurV(m_tempBitmap, _targetImage, kernel);

                    break;
                case eBlurDirection.Horizontal:
                    GaussBlurH(_srcImage, _targetImage, kernel);

                    break;
                case eBlurDirection.Vertical:
                    GaussBlurV(_srcImage, _targetImage, kernel);

                    break;
            }
        }

        int[] boxesForGauss(float sigma, int n)
        {
            // This is the widest odd box width so that n boxes together come close to the target
            // variance of 12*sigma^2/n each. For sigma 2.85 and n 3, sqrt(33.49) floors to 5.
            int wIdeal = (int) Math.Floor(Math.Sqrt((12 * sigma * sigma / n) + 1)); // std. ideal filter width
            if (wIdeal % 2 == 0)
                wIdeal--;
            int wUpper = wIdeal + 2;

            // mIdeal is how many boxes use wIdeal; the rest use wIdeal+2. This makes the summed
            // variance as close to sigma^2 as whole widths allow. For sigma 2.85 this gives
            // round(2.46) = 2, so the sizes are 5, 5, 7.
            int mIdeal = (int) Math.Round((12 * sigma * sigma - n * wIdeal * wIdeal - 4 * n * wIdeal - 3 * n) / (-4 * wIdeal - 4));
            int[] sizes = new int[n];
            for (int i = 0; i < n; i++)
                sizes[i] = i < mIdeal ? wIdeal : wUpper;
            return sizes;
        }

        float[] GaussianWeights1D(float _sigma, int _maxRadius)
        {
            // The discrete Gaussian kernel is separable, so it can be applied as individual X and Y passes over the image. As a result we only need to calculate this 1D kernel centered on 0 with samples on both sides.

            float sigma = _sigma;

            // This could go infinitely in theory, but we want some practical bound checking
            int r = (int)Math.Max(Math.Ceiling(_sigma * s_sigmaScale), 1);
            // When _maxRadius is 0 (an image 1 pixel wide), the kernel shrinks to a single weight
            // of 1.
            r = Math.Min(r, _maxRadius);

            float[] weights = new float[r * 2 + 1];

            int i = 0;
            float sum = 0;

            for (int x = -r; x <= r; x++)
            {
                // https://en.wikipedia.org/wiki/Gaussian_blur#Mathematics
                float right_term = (x * x) / (2 * sigma * sigma);
                // The 1/sqrt(2*pi*sigma^2) factor cancels out in the normalisation below. Only the
                // relative weights matter.
                weights[i] = (float)(Math.Exp(-right_term) / Math.Sqrt(2 * Math.PI * sigma * sigma));

                sum += weights[i]; // Store sum for normalization of the whole kernel to avoid brightening or darkening the image

                i++;
            }

            // The weights are rescaled so they sum to 1. Since the kernel is cut off at r, the raw
            // sum is below 1, and using it as is would darken the image.
            float normalizationFactor = 1f / sum;

            sum = 0;

            for (int z = 0; z < weights.Length; z++)
            {
                weights[z] *= normalizationFactor; // Correct kernel normalization
                sum += weights[z];
            }

            return weights;
        }

        unsafe void GaussBlurV(Bitmap32 _srcImage, Bitmap32 _destImage, float[] _kernel)
        {
            int nSrcW = _srcImage.Width;
            int nSrcH = _srcImage.Height;

            int nKernelRadius = (_kernel.Length - 1) / 2;
            int nKernelLength = _kernel.Length;

            // Vertical pass - sweeping the 1D Gaussian kernel from -r..r over the image in both directions is equivalent to a 2D Gaussian convolution.

            fixed (uint* pD = _destImage.Data, pS = _srcImage.Data)
            {
                Bitmap32.SPixel* pDP = (Bitmap32.SPixel*)pD;
                Bitmap32.SPixel* pSP = (Bitmap32.SPixel*)pS;

                for (int y = 0; y < nSrcH; y++)
                {
                    // This is a column cursor that advances one pixel per x. Because it never
                    // resets per row, it must be re-derived each y so that pSrcRow + yOff*nSrcW
                    // addresses column x.
                    Bitmap32.SPixel* pSrcRow = (Bitmap32.SPixel*)pSP;

                    for (int x = 0; x < nSrcW; x++)
                    {
                        float fr = 0;
                        float fg = 0;
                        float fb = 0;
                        float fa = 0;

                        for (int ky = 0; ky < nKernelLength; ky++)
                        {
                            // Rows outside the image are clamped to the first or last row, which
                            // stretches the edge pixels.
                            int yOff = MathHelper.Clamp(y + ky - nKernelRadius, 0, nSrcH - 1);

                            float kernelVal = _kernel[ky];

                            Bitmap32.SPixel* pSrc = pSrcRow + (yOff * nSrcW);
                            fr += pSrc->r * kernelVal;
                            fg += pSrc->g * kernelVal;
                            fb += pSrc->b * kernelVal;
                            fa += pSrc->a * kernelVal;
                        }

                        // The weights sum to 1 and every channel is at most 255, so the rounded
                        // sum stays within a byte.
                        pDP->r = (byte)(Math.Round(fr));
                        pDP->g = (byte)(Math.Round(fg));
                        pDP->b = (byte)(Math.Round(fb));
                        pDP->a = (byte)(Math.Round(fa));

                        pDP++;
                        pSrcRow++;
                    }
                }
            }
        }

        unsafe void GaussBlurH(Bitmap32 _srcImage, Bitmap32 _destImage, float[] _kernel)
        {
            int nW = _srcImage.Width;
            int nSrcH = _srcImage.Height;

            int nKernelRadius = (_kernel.Length - 1) / 2;
            int nKernelLength = _kernel.Length;

            fixed (uint* pD = _destImage.Data, pS = _srcImage.Data)
            {
                Bitmap32.SPixel* pSP = (Bitmap32.SPixel*)pS;
                Bitmap32.SPixel* pDP = (Bitmap32.SPixel*)pD;

                for (int y = 0; y < nSrcH; y++)
                {
                    for (int x = 0; x < nW; x++)
                    {
                        float fr = 0;
                        float fg = 0;
                        float fb = 0;
                        float fa = 0;

                        for (int kx = 0; kx < nKernelLength; kx++)
                        {
                            // The samples outside the left and right bounds are clamped and used for convolution.
                            int xOff = MathHelper.Clamp(x + kx - nKernelRadius, 0, nW - 1);

                            float kernelVal = _kernel[kx];

                            Bitmap32.SPixel* pSrc = pSP + xOff;

                            fr += pSrc->r * kernelVal;
                            fg += pSrc->g * kernelVal;
                            fb += pSrc->b * kernelVal;
                            fa += pSrc->a * kernelVal;
                        }

                        pDP->r = (byte)(Math.Round(fr));
                        pDP->g = (byte)(Math.Round(fg));
                        pDP->b = (byte)(Math.Round(fb));
                        pDP->a = (byte)(Math.Round(fa));

                        pDP++;
                    }

                    pSP += nW;
                }
            }
        }

        unsafe void boxBlurH(Bitmap32 _srcImage, Bitmap32 _destImage, int r)
        {
            int w = _srcImage.Width;
            int h = _srcImage.Height;

            // This is the reciprocal of the window size 2r+1. The running sum is multiplied by it
            // instead of divided per pixel.
            float iarr = 1f / (r + r + 1);
            
            fixed (uint* pD = _destImage.Data, pS = _srcImage.Data)
            {
                Bitmap32.SPixel* pSP = (Bitmap32.SPixel*)pS;
                Bitmap32.SPixel* pDP = (Bitmap32.SPixel*)pD;

                for (int i = 0; i < h; i++)
                {
                    int ti = i * w;
                    int li = ti;
                    // li is the sample that leaves the window and ri is the sample that enters it.
                    // The window stays centred on ti.
                    int ri = ti + r;
                    Bitmap32.SPixel fv = pSP[ti];
                    Bitmap32.SPixel lv = pSP[ti + w - 1];

                    // Prebuffer partitions outside the image
                    CPixel val = new CPixel(fv, r + 1);
                    for (int j = 0; j < r; j++)
                        val.Add(pSP[ti + j]);

                    // For the first r+1 outputs, the pixel leaving the window lies outside the
                    // image and is the clamped first pixel fv.
                    for (int j = 0; j <= r; j++)
                    {
                        val.Add(pSP[ri++]);
                        val.Sub(fv);
                        pDP[ti++] = val.Round(iarr);
                    }
                    // This only works while ri stays inside the row, which needs w-1-r >= r.
                    // BoxBlur's clamp to (w-1)/2 guarantees that.
                    for (int j = r + 1; j < w - r; j++)
                    {
                        val.Add(pSP[ri++]);
                        val.Sub(pSP[li++]);
                        pDP[ti++] = val.Round(iarr);
                    }
                    // For the last r outputs, the entering sample lies past the right edge and is
                    // the clamped last pixel lv.
                    for (int j = w - r; j < w; j++)
                    {
                        val.Add(lv);
                        val.Sub(pSP[li++]);
                        pDP[ti++] = val.Round(iarr);
                    }
                }
            }
        }

        unsafe void boxBlurV(Bitmap32 _srcImage, Bitmap32 _destImage, int r)
        {
            int w = _srcImage.Width;
            int h = _srcImage.Height;
            float iarr = 1f / (r + r + 1);

            fixed (uint* pD = _destImage.Data, pS = _srcImage.Data)
            {
                Bitmap32.SPixel* pSP = (Bitmap32.SPixel*)pS;
                Bitmap32.SPixel* pDP = (Bitmap32.SPixel*)pD;

                for (int i = 0; i < w; i++)
                {
                    int ti = i;
                    int li = ti;
                    // This is the vertical version of boxBlurH. Indices step by w, so li, ri and
                    // ti walk down column i.
                    int ri = ti + r * w;
                    Bitmap32.SPixel fv = pSP[ti];
                    Bitmap32.SPixel lv = pSP[ti + w * (h - 1)];

                    // Prebuffer partitions outside the image
                    CPixel val = new CPixel(fv, r + 1);
                    for (int j = 0; j < r; j++)
                        val.Add(pSP[ti + j * w]);

                    for (int j = 0; j <= r; j++)
                    {
                        val.Add(pSP[ri]);
                        val.Sub(fv);
                        pDP[ti] = val.Round(iarr);
                        ri += w;
                        ti += w;
                    }
                    for (int j = r + 1; j < h - r; j++)
                    {
                        val.Add(pSP[ri]);
                        val.Sub(pSP[li]);
                        pDP[ti] = val.Round(iarr);
                        li += w; ri += w; ti += w;
                    }
                    for (int j = h - r; j < h; j++)
                    {
                        val.Add(lv);
                        val.Sub(pSP[li]);
                        pDP[ti] = val.Round(iarr);
                        li += w; ti += w;
                    }
                }
            }
        }

        /// <summary>
        /// This is a running per-channel sum. It is held in ints so that adding and subtracting
        /// samples never wraps or loses precision.
        /// </summary>
        class CPixel
        {
            int r;
            int g;
            int b;
            int a;

            public CPixel()
            {

            }

            public void Clear()
            {
                r = g = b = a = 0;
            }

            /// <summary>
            /// This seeds the sum with _scale copies of one pixel, which stand for the clamped
            /// samples beyond the edge.
            /// </summary>
            public CPixel(Bitmap32.SPixel _val, int _scale)
            {
                r = _val.r * _scale;
                g = _val.g * _scale;
                b = _val.b * _scale;
                a = _val.a * _scale;
            }

            public void Add(Bitmap32.SPixel _val)
            {
                r += _val.r;
                g += _val.g;
                b += _val.b;
                a += _val.a;
            }

            public void Sub(Bitmap32.SPixel _val)
            {
                r -= _val.r;
                g -= _val.g;
                b -= _val.b;
                a -= _val.a;
            }

            public Bitmap32.SPixel Round(float _scale)
            {
                byte fr = (byte)(Math.Round(r * _scale));
                byte fg = (byte)(Math.Round(g * _scale));
                byte fb = (byte)(Math.Round(b * _scale));
                // The sum covers at most 2r+1 byte values, so scaling by 1/(2r+1) keeps each
                // channel within 0..255.
                byte fa = (byte)(Math.Round(a * _scale));

                return new Bitmap32.SPixel(fr, fg, fb, fa);
            }
        }
    }
}
