/*
 * Keeps a width and height bound to two numeric text boxes, a keep-aspect check box, a units combo
 * and an optional pixel-size label found in a GUI gadget tree. Text typed in either box is parsed
 * in the selected units, pixels or percent of the original size, converted to pixels, and clamped
 * to the range from 1 to the maximum texture size. When keep-aspect is on, the other dimension is
 * derived from the stored ratio, both boxes are rewritten from the pixel values, and OnSizeUpdated
 * is raised. The units and keep-aspect choices are stored in a caller-supplied Options object, so
 * they outlive this instance.
 */
using System;
using System.Globalization;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.ImageEditor.Utilities
{
    internal class CanvasSizeSettings
    {
        public delegate void SizeUpdateArgs();

        private readonly Options m_options;
        private readonly NumericTextBox m_widthTextbox;
        private readonly NumericTextBox m_heightTextbox;
        private readonly CheckBox m_aspectCheck;
        private readonly Label m_pixelSizeLabel;
        private int m_width;
        private int m_height;
        private readonly int m_origWidth;
        private readonly int m_origHeight;
        private float m_aspect;
        /// <summary>
        /// Reads and writes the shared Options object rather than a field here, so a units change
        /// is seen by anything else holding the same Options.
        /// </summary>
        private eImageSizeUnits SizeUnits { get { return m_options.SizeUnits; } set { m_options.SizeUnits = value; } }

        /// <summary>
        /// Every assignment is clamped; for example 0 becomes 1, and a value above the maximum
        /// texture size becomes that maximum.
        /// </summary>
        public int Width
        {
            get { return m_width; }
            set { m_width = MathHelper.Clamp(value, 1, TextureHelper.GetTextureMaxSize()); }
        }
        public int Height
        {
            get { return m_height; }
            set { m_height = MathHelper.Clamp(value, 1, TextureHelper.GetTextureMaxSize()); }
        }

        public WeakEventStruct<SizeUpdateArgs> OnSizeUpdated = new WeakEventStruct<SizeUpdateArgs>();

        public CanvasSizeSettings(GUIBase g, int _width, int _height, Options _options)
        {
            // The original size is kept as the 100 percent reference for percent units and for the
            // initial aspect ratio.
            Width = m_origWidth = _width;
            Height = m_origHeight = _height;
            m_options = _options;
            m_widthTextbox = g.FindGadget<NumericTextBox>("width_textbox", true);
            m_widthTextbox.InputType = eNumericInputType.Integer;
            m_heightTextbox = g.FindGadget<NumericTextBox>("height_textbox", true);
            m_heightTextbox.InputType = eNumericInputType.Integer;
            m_aspectCheck = g.FindGadget<CheckBox>("keep_aspect_check", true);
            m_pixelSizeLabel = g.FindGadget<Label>("pixel_size_label", true);

            ComboBox unitsCombo = g.FindGadget<ComboBox>("units_combo", true);
            // The boxes are filled with pixel values before the handlers are attached;
            // UpdateSizeText at the end rewrites them in the selected units.
            m_widthTextbox.ValueFromString(Width.ToString());
            m_heightTextbox.ValueFromString(Height.ToString());

            m_widthTextbox.OnUpdate.DoEveryTime(WidthTextUpdated);
            m_heightTextbox.OnUpdate.DoEveryTime(HeightTextUpdated);

            unitsCombo.SelectionListBox.AddEnumList(typeof(eImageSizeUnits));
            unitsCombo.SelectionListBox.SelectListItem((int)SizeUnits);
            unitsCombo.SelectionListBox.OnValueChanged.DoEveryTime(UnitsComboSelectionChange);

            // Ratio of the original size, for example 200 by 100 gives 2.0.
            m_aspect = m_origWidth / (float)m_origHeight;
            m_aspectCheck.Checked = m_options.KeepAspect;
            m_aspectCheck.OnUpdated.DoEveryTime(AspectCheckUpdated);

            UpdateSizeText();
        }

        private void UnitsComboSelectionChange(string _strVal)
        {
            eImageSizeUnits newSizeUnits = (eImageSizeUnits)Enum.Parse(typeof(eImageSizeUnits), _strVal);
            if (newSizeUnits != SizeUnits)
            {
                SizeUnits = newSizeUnits;
                UpdateSizeText();
            }
        }

        private void AspectCheckUpdated(bool _checked)
        {
            if(_checked)
            {
                // Turning keep-aspect on captures the current shape, so later edits preserve it
                // rather than the original ratio.
                m_aspect = Width / (float)Height;
            }
            m_options.KeepAspect = _checked;
        }

        private void WidthTextUpdated()
        {
            float textValue = 0.0f;
            // Parsing with the invariant culture matches the F2 invariant formatting in
            // UpdateSizeText; text that does not parse leaves the size unchanged.
            if(float.TryParse(m_widthTextbox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out textValue))
            {
                // Adding 0.5 before truncating rounds to the nearest pixel; in percent units with
                // an original width of 200, typing 150 gives (int)(300 + 0.5) = 300.
                if (SizeUnits == eImageSizeUnits.Pixel)
                    Width = (int)(textValue + 0.5f);
                else
                    Width = (int)(m_origWidth * textValue / 100.0f + 0.5f);
                
                if (Width < 1) Width = 1;
                SizeUpdated(true);
            }
        }

        private void HeightTextUpdated()
        {
            float textValue = 0.0f;
            if (float.TryParse(m_heightTextbox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out textValue))
            {
                if (SizeUnits == eImageSizeUnits.Pixel)
                    Height = (int)(textValue + 0.5f);
                else
                    Height = (int)(m_origHeight * textValue / 100.0f + 0.5f);
                
                if (Height < 1) Height = 1;
                SizeUpdated(false);
            }
        }

        /// <summary>
        /// Derives the other dimension from m_aspect; with aspect 2.0 and a new width of 300, the
        /// height becomes (int)(150 + 0.5) = 150.
        /// </summary>
        private void SizeUpdated(bool _bWidthUpdated)
        {
            int maxSize = TextureHelper.GetTextureMaxSize();
            if (m_aspectCheck.Checked)
            {
                if (_bWidthUpdated)
                {
                    int newHeight = (int)(Width / m_aspect + 0.5f);
                    // If the derived dimension would exceed the texture limit, it is capped and
                    // the edited dimension is recomputed from the cap; with a limit of 4096 and
                    // aspect 0.5, a width of 3000 gives a height of 4096 and then a width of 2048.
                    if (newHeight > maxSize)
                    {
                        newHeight = maxSize;
                        Width = (int)(newHeight * m_aspect + 0.5f);
                    }
                    Height = newHeight;
                }
                else
                {
                    int newWidth = (int)(Height * m_aspect + 0.5f);
                    if (newWidth > maxSize)
                    {
                        newWidth = maxSize;
                        Height = (int)(newWidth / m_aspect + 0.5f);
                    }
                    Width = newWidth;
                }
            }
            // Both boxes are rewritten, so the edited box shows the rounded and clamped value and
            // the other box shows the derived one.
            UpdateSizeText();
            if (OnSizeUpdated.HasListeners) OnSizeUpdated.Throw();
        }

        private void UpdateSizeText()
        {
            if (SizeUnits == eImageSizeUnits.Pixel)
            {
                m_heightTextbox.Text = Height.ToString();
                m_widthTextbox.Text = Width.ToString();
            }
            else
            {
                // Percentages are relative to the original size, for example a width of 300
                // against an original of 200 shows 150.00.
                float widthPercent = (Width*100.0f) / (float)m_origWidth;
                float heightPercent = (Height*100.0f) / (float)m_origHeight;
                m_heightTextbox.Text = heightPercent.ToString("F2", CultureInfo.InvariantCulture);
                m_widthTextbox.Text = widthPercent.ToString("F2", CultureInfo.InvariantCulture);
            }

            if (m_pixelSizeLabel != null)
            {
                // The label receives the pixel width and height as localisation arguments whatever
                // units the boxes use.
                m_pixelSizeLabel.LocalisationArguments = new string[ ] {Width.ToString(), Height.ToString()};
            }
        }

        /// <summary>
        /// Caller-owned settings shared with this class; KeepAspect starts true and SizeUnits
        /// starts at the enum's default value.
        /// </summary>
        public class Options
        {
            public eImageSizeUnits SizeUnits;
            public bool KeepAspect = true;
        }
    }
}
