/*
 * Blurs an image with either a separable box blur or a separable Gaussian, horizontally,
 * vertically or both. The settings are read from the panel's gadgets each time ApplyEffect runs.
 * ApplyEffect premultiplies the source alpha, blurs into the target (or into a scratch bitmap when
 * a selection mask is given), un-premultiplies the result, and pastes it through the mask. When
 * both directions are chosen, each blur makes a horizontal pass into m_tempBitmap and then a
 * vertical pass from it into the destination. The box blur keeps a running integer sum per channel
 * in CPixel, so each pixel costs the same work whatever the radius. The Gaussian convolves every
 * pixel with a normalised 1D kernel.
 */
#region using

using System;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Utils.ColourSpaces;
using SolbeTec.Properties;

#endregion
      
namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Effects
{
    class BlurEffect : BaseEffect
    {
        /// <summary>
        /// Holds the result between the horizontal and vertical passes. It is reallocated at the
        /// target's size on every ApplyEffect.
        /// </summary>
        Bitmap32 m_tempBitmap;
        #region Private member variables

        RadioGroup m_blurDirGroup = null;
        Slider m_intensitySlider = null;
        ComboBox m_blurTypeCombo = null;

        /// <summary>
        /// Set in ApplyEffect and read by BoxBlur and GaussBlur. It is cast straight from the radio
        /// group's index, so the button order must follow these values.
        /// </summary>
        eBlurDirection m_blurDirection;
        
        static bool s_bFastGauss = false;
        /// <summary>
        /// Sets the Gaussian kernel radius as a multiple of sigma; see GaussianWeights1D.
        /// </summary>
        static float s_sigmaScale = 1.5f;

        enum eBlurDirection
        {
            Horizontal = 0,
            Vertical = 1,
            Both = 2,
        }

        enum eBlurType
        {
            Box = 0,
            Gaussian = 1,
        }
        #endregion

        #region Local Members

        public override string EffectName
        {
            get { return "ImageEditor_Blur"; }
        }

        /// <summary>
        /// Builds the shared settings window first so m_clientPanel exists, then loads
        /// BlurEffectSettings into it. The defaults are Gaussian and both directions. Slider
        /// changes trigger an update only when the drag completes. Returns the outer window, not
        /// the blur panel.
        /// </summary>
        public override GUIBase CreateSettingsPanel()
        {
            GUIBase baseEffectSettingsPanel = base.CreateSettingsPanel();
            GUIBase panel = (GUIBase) m_package.WindowManager.CreateLayout("BlurEffectSettings")[0];

            m_intensitySlider = panel.FindGadget<Slider>("intensity_slider", true);
            m_blurDirGroup = panel.FindGadget<RadioGroup>("blur_direction_group", true);
            m_blurTypeCombo = panel.FindGadget<ComboBox>("blur_type_combo", true);

            m_clientPanel.AddChildGadget(panel);

            // ApplyEffect casts the combo's selected index straight to eBlurType, so that cast
            // relies on the list following the enum's order.
            m_blurTypeCombo.SelectionListBox.AddEnumList(typeof(eBlurType));
            m_blurTypeCombo.SelectionListBox.SelectListItem((int)eBlurType.Gaussian, true);
            m_blurDirGroup.SelectedIndex = (int) eBlurDirection.Both;

            m_intensitySlider.OnSliderChangeComplete += (float _value) => m_editor.EffectUpdated();
            m_blurDirGroup.OnValueChanged += (string _value) => m_editor.EffectUpdated();
            m_blurTypeCombo.OnSelectionChange += (GUIBase _value) => m_editor.EffectUpdated();
            
            return baseEffectSettingsPanel;
        }

        public override void ApplyEffect(Bitmap32 _srcImage, Bitmap32 _targetImage, Bitmap8 _selectionMask)
        {
            // The slider value is truncated and floored at 1, so a zero setting still gives a
            // radius-1 box blur or a Gaussian sigma of 0.6.
            int intensity = Math.Max((int) m_intensitySlider.SliderValue, 1);
            m_blurDirection = (eBlurDirection) m_blurDirGroup.SelectedIndex;
            eBlurType blurType = (eBlurType)m_blurTypeCombo.GetSelectedItemIndex();
            // Blurring premultiplied colour keeps the RGB of fully transparent pixels from
            // bleeding into visible neighbours. workingImage is un-premultiplied once the blur is
            // done.
            Bitmap32 srcImageTemp = _srcImage.PremultiplyAlpha();
            

            m_tempBitmap = new Bitmap32(_targetImage.Width, _targetImage.Height);

            Bitmap32 workingImage = _targetImage;

            // With a selection, the blur goes to a scratch bitmap and only the masked pixels are
            // pasted back. Without one, the blur overwrites the whole target.
            if (_selectionMask != null)
            {
                workingImage = new Bitmap32(_targetImage.Width, _targetImage.Height);
            }

            switch (blurType)
            {
                case eBlurType.Box:
	                BoxBlur(srcImageTemp, workingImage, intensity);
	                break;
                case eBlurType.Gaussian:
                    GaussBlur(srcImageTemp, workingImage, intensity);
                    break;
            }

            workingImage.UnPremultiplyAlpha();

            if (_selectionMask != null)
            {
                _targetImage.PasteBitmap(new ipoint(), workingImage, _selectionMask);
            }
        }

        /// <summary>
        /// Clamps the radius to at least 1 and at most half the smaller side minus one. For
        /// example, a 9x20 image caps it at min(4, 9) = 4. This keeps w and h at least 2r+1, which
        /// the edge loops in boxBlurH and boxBlurV need.
        /// </summary>
        void BoxBlur (Bitmap32 _srcImage, Bitmap32 _targetImage, int _radius)
        {
            _radius = MathHelper.Clamp(_radius, 1, (Math.Min((_srcImage.Width - 1) / 2, (_srcImage.Height - 1) / 2)));
            
            switch (m_blurDirection)
            {
                case eBlurDirection.Both:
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

        /// <summary>
        /// Sigma grows linearly with intensity: intensity 4 gives 0.35 + 4 * 0.25 = 1.35. maxRadius
        /// caps the kernel at half the image width.
        /// </summary>
        void GaussBlur(Bitmap32 _srcImage, Bitmap32 _targetImage, int _intensity )
        {   
            float sigma = 0.35f + _intensity * 0.25f;
            
            if( !s_bFastGauss )
            {
                int maxRadius = _srcImage.Width / 2;
                float[] kernel = GaussianWeights1D(sigma, maxRadius);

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
            else
            {
                // Fast Approximation
                int[] boxes = boxesForGauss(sigma, 3);
                BoxBlur(_srcImage, _targetImage, (boxes[0] - 1) / 2);
                BoxBlur(_targetImage, _srcImage, (boxes[1] - 1) / 2);
                BoxBlur(_srcImage, _targetImage, (boxes[2] - 1) / 2);
            }
        }

        int[] boxesForGauss(float sigma, int n)  // standard deviation, number of boxes
        {
            int wIdeal = (int)Math.Floor(Math.Sqrt((12 * sigma * sigma / n) + 1));  // Ideal averaging filter width 
            if (wIdeal % 2 == 0) wIdeal--;
            int wl = wIdeal + 2;

            int m = (int)Math.Round((12 * sigma * sigma - n * wIdeal * wIdeal - 4 * n * wIdeal - 3 * n) / (-4 * wIdeal - 4));
            int[] sizes = new int[n];

            for (int i = 0; i < n; i++)
                sizes[i] = i < m ? wIdeal : wl;
            return sizes;
        }

        /// <summary>
        /// Samples the normal density at integer offsets from -radius to radius. The radius is
        /// ceil(sigma * 1.5), kept between 1 and _maxRadius, so sigma 1.35 gives ceil(2.025) = 3
        /// and seven weights. Dividing by the sum makes the weights add up to 1, so a flat area
        /// keeps its value even though the tails past the radius are cut off.
        /// </summary>
        float[] GaussianWeights1D(float _sigma, int _maxRadius) 
        {
            float sigma = _sigma;
            int radius = (int) Math.Max(Math.Ceiling(_sigma * s_sigmaScale), 1.0);
            radius = Math.Min(radius, _maxRadius);
           
            float[] kernel = new float[radius * 2 + 1];
            
            int index = 0;
            float totalWeight = 0.0f;

            for (int x = -radius; x <= radius; ++x) 
            {
                kernel[index] = (float) (Math.Exp(-(x * x) / (2 * sigma * sigma)) / Math.Sqrt(2 * Math.PI * sigma * sigma));
                totalWeight += kernel[index];
                index++;
            }

            float invTotalWeight = 1.0f / totalWeight;
            totalWeight = 0.0f;

            for (int i = 0; i < kernel.Length; ++i) 
            {
                kernel[i] = kernel[i] * invTotalWeight;
                totalWeight += kernel[i];
            }
            return kernel;
        }


        /// <summary>
        /// Vertical pass. oldPtr moves one column along row 0 for each output pixel and is reset at
        /// every row, so oldPtr + y2 * w addresses column xx of row y2. Sample rows above or below
        /// the image are clamped to the first or last row, which repeats the border pixel.
        /// </summary>
        unsafe void GaussBlurV(Bitmap32 _srcImage, Bitmap32 _destImage, float[] _kernel)
        {
            int w = (int)_srcImage.Width;
            int h = (int)_srcImage.Height;

            int kernelsOffset = (_kernel.Length - 1) / 2;
            int ksSize = _kernel.Length;
            
            fixed (uint* newData = _destImage.Data, oldData = _srcImage.Data)
            {
                Bitmap32.SPixel* newPtr = (Bitmap32.SPixel*)newData;
                for (int yy = 0; yy < h; yy++)
                {
                    Bitmap32.SPixel* oldPtr = (Bitmap32.SPixel*)oldData;
                    for (int xx = 0; xx < w; xx++)
                    {
                        float r = 0.0f;
                        float g = 0.0f;
                        float b = 0.0f;
                        float a = 0.0f;

                        for (int index = 0; index < ksSize; index++)
                        {
                            int y2 = MathHelper.Clamp(yy + index - kernelsOffset, 0, h -1);
                            float current =  _kernel[index];

                            Bitmap32.SPixel* index2 = oldPtr + (y2 * w);

                            r += (*index2).r * current;
                            g += (*index2).g * current;
                            b += (*index2).b * current;
                            a +=  (*index2).a * current;
                        }
                        (*newPtr).r = (byte)Math.Round(r);
                        (*newPtr).g = (byte)Math.Round(g);
                        (*newPtr).b = (byte)Math.Round(b);
                        (*newPtr).a = (byte)Math.Round(a);
                        newPtr++;
                        oldPtr++;
                    }
                }
            }
        }

        /// <summary>
        /// Horizontal pass. oldPtr points at the start of the current source row and moves forward
        /// one whole row after each row, while newPtr writes output pixels in order. Sample columns
        /// outside the image are clamped to the first or last column.
        /// </summary>
        unsafe void GaussBlurH(Bitmap32 _srcImage, Bitmap32 _destImage, float[] _kernel)
        {
            int w = (int)_srcImage.Width;
            int h = (int)_srcImage.Height;

            int kernelsOffset = (_kernel.Length - 1) / 2;
            int ksSize = _kernel.Length;

            fixed (uint* newData = _destImage.Data, oldData = _srcImage.Data)
            {
                Bitmap32.SPixel* oldPtr = (Bitmap32.SPixel*)oldData;
                Bitmap32.SPixel* newPtr = (Bitmap32.SPixel*)newData;
                for (int yy = 0; yy < h; yy++)
                {
                    for (int xx = 0; xx < w; xx++)
                    {
                        float r = 0.0f;
                        float g = 0.0f;
                        float b = 0.0f;
                        float a = 0.0f;

                        for (int index = 0; index < ksSize; index++)
                        {
                            int x2 =  MathHelper.Clamp(xx + index - kernelsOffset, 0, w - 1);
                            float current = _kernel[index];

                            Bitmap32.SPixel* index2 = oldPtr + x2;
                            r += (*index2).r * current;
                            g += (*index2).g * current;
                            b += (*index2).b * current;
                            a += (*index2).a * current;
                        }
                        (*newPtr).r = (byte)Math.Round(r);
                        (*newPtr).g = (byte)Math.Round(g);
                        (*newPtr).b = (byte)Math.Round(b);
                        (*newPtr).a = (byte)Math.Round(a);
                        newPtr++;
                    }
                    oldPtr += w;  
                }
            }
        }

        /// <summary>
        /// Sliding-window mean over 2r+1 pixels per row, with the edges extended by repeating the
        /// first and last pixel. The sum starts as fv counted r+1 times plus pixels 0 to r-1. Each
        /// output adds the pixel entering on the right and removes the one leaving on the left. For
        /// example, with r=1 the sum starts at 3*p0; output 0 adds p1 and removes p0 to give
        /// p0+p0+p1, and output 1 gives p0+p1+p2.
        /// </summary>
        unsafe void boxBlurH(Bitmap32 _srcImage, Bitmap32 _destImage, int r)
        {
            int w = _srcImage.Width;
            int h = _srcImage.Height;
            float iarr = (float)1 / (r + r + 1);

            fixed (uint* newData = _destImage.Data, oldData = _srcImage.Data)
            {
                 Bitmap32.SPixel* oldPtr = (Bitmap32.SPixel*)oldData;
                 Bitmap32.SPixel* newPtr = (Bitmap32.SPixel*)newData;
                 for (int y = 0; y < h; y++)
                 {
                    int ti = y * w;
                    int li = ti;
                    int ri = ti + r;
                    Bitmap32.SPixel fv = oldPtr[ti];
                    Bitmap32.SPixel lv = oldPtr[ti + w - 1];
                    CPixel val = new CPixel(fv, r + 1);
                    for (int j = 0; j < r; j++)
                    {
                        val.Add(oldPtr[ti + j]);
                    }
                     
                    // Left edge: the value leaving the window is still the repeated first pixel
                    // fv.
                    for (int j = 0; j <= r; j++)
                    {
                        val.Add(oldPtr[ri++]);
                        val.Sub(fv);
			            newPtr[ti++] = val.Round(iarr);
                    } 
                    // Interior: both ends of the window lie inside the row, and li starts at the
                    // row's first pixel.
                    for (int j = r + 1; j < w - r; j++)
                    { 
                        val.Add(oldPtr[ri++]);
                        val.Sub(oldPtr[li++]);
			            newPtr[ti++] = val.Round(iarr);
                    }
                    // Right edge: the value entering the window is the repeated last pixel lv.
                    for (int j = w - r; j < w; j++)
                    { 
                        val.Add(lv);
                        val.Sub(oldPtr[li++]);
				       newPtr[ti++] = val.Round(iarr);
                    } 
                }
            }
        }

        /// <summary>
        /// Keeps per-channel running sums as integers, so repeated Add and Sub calls are exact and
        /// do not drift. Scaling by 1/(2r+1) happens only in Round, when a pixel is written.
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
                byte rb = (byte)Math.Round(r * _scale);
                byte gb = (byte)Math.Round(g * _scale);
                byte bb = (byte)Math.Round(b * _scale);
                byte ab = (byte)Math.Round(a * _scale);
                return new Bitmap32.SPixel(rb, gb, bb, ab);
			
			
			}
        
        }

        /// <summary>
        /// Uses the same sliding window as boxBlurH, run down each column. Indices step by w
        /// instead of 1: ti and li start at the column's top pixel, and ri starts r rows down. It
        /// needs h &gt;= 2r+1, which BoxBlur ensures.
        /// </summary>
        unsafe void boxBlurV(Bitmap32 _srcImage, Bitmap32 _destImage, int r)
        {
            int w = _srcImage.Width;
            int h = _srcImage.Height;
            float iarr = (float)1 / (r + r + 1);
            
            fixed (uint* newData = _destImage.Data, oldData = _srcImage.Data)
            {
                Bitmap32.SPixel* oldPtr = (Bitmap32.SPixel*)oldData;
                Bitmap32.SPixel* newPtr = (Bitmap32.SPixel*)newData;
                for (int x = 0; x < w; x++)
                {
                    int ti = x;
                    int li = ti;
                    int ri = ti + r * w;

                    Bitmap32.SPixel fv = oldPtr[ti];
                    Bitmap32.SPixel lv = oldPtr[ti + w * (h - 1)];

                    CPixel val = new CPixel(fv, r + 1);
                    for (int j = 0; j < r; j++)
                    {
                        val.Add(oldPtr[ti + j * w]);
                    }
                    for (int j = 0; j <= r; j++)
                    {
                        val.Add(oldPtr[ri]);
                        ri += w;
                        val.Sub( fv);
                        newPtr[ti] = val.Round(iarr);
                        ti += w;
                    }
                    for (int j = r + 1; j < h - r; j++)
                    {
                        val.Add(oldPtr[ri]);
                        ri += w;
                        val.Sub( oldPtr[li]);
                        li += w;
                        newPtr[ti] = val.Round(iarr);
                        ti += w;
                    }
                    for (int j = h - r; j < h; j++)
                    {
                        val.Add(lv);
                        val.Sub(oldPtr[li]);
                        li += w;
                        newPtr[ti] = val.Round(iarr);
                        ti += w;
                    }
                }
            }
        }

        #endregion //Local Members
    }
}
