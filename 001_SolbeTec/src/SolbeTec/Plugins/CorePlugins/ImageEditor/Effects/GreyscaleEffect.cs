using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Windows;

using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Commands;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Effects
{
    class GreyscaleEffect : BaseEffect
    {

        public override string EffectName
        {
            get { return "ImageEditor_Greyscale"; }
        }

        float m_fIntensity;

        /// <summary>
        /// Create the GUI for the effect (this part will be displayed under the "Effects" toolbar button)
        /// </summary>
        /// <returns>GUI to be displayed in the effect GUI area</returns>
        public override GUI.GUIBase CreateSettingsPanel()
        {
            GUI.GUIBase basePanel = base.CreateSettingsPanel();

            GUIBase settingsPanel = (GUIBase) m_package.WindowManager.CreateLayout("GreyscaleEffectSettings")[0];
            Slider intensitySlider = settingsPanel.FindGadget<Slider>("intensity_slider");

            m_clientPanel.AddChildGadget(settingsPanel);

            // Hook up callbacks
            intensitySlider.OnSliderChangeComplete += IntensityChanged;

            // The effect starts at full strength until the slider reports its first value.
            m_fIntensity = 1.0f;


            return basePanel;
        }

        /// <summary>
        /// Callback for greyscale-ing a pixel
        /// </summary>
        /// <returns>Colour of the finished pixel</returns>
        Bitmap32.SPixel DesaturateOp(Bitmap32.SPixel pixel)
        {
            // Weighted sum of the channels, so green counts most and blue least. The weights add
            // to 1.0, so a grey of (200,200,200) stays at 200 and the result never goes above 255.
            float average = (pixel.r * 0.299f) + (pixel.g * 0.587f) + (pixel.b * 0.114f);

            float intensityInverse = 1.0f - m_fIntensity;
            float intensityFactor = m_fIntensity;

            // Lerp between origonal colour and average between RGB
            float r = pixel.r * intensityInverse + (average * intensityFactor);
            float g = pixel.g * intensityInverse + (average * intensityFactor);
            float b = pixel.b * intensityInverse + (average * intensityFactor);

            // The byte cast drops the fraction and does not round, so 149.9 becomes 149. Alpha is
            // carried over unchanged.
            return new Bitmap32.SPixel((byte)r, (byte)g, (byte)b, pixel.a);
        }

        /// <summary>
        /// Called when the intensity changes - if it has, we need to update it and tell the Editor that we changed
        /// </summary>
        void IntensityChanged(float _newValue)
        {
            float oldValue = m_fIntensity;

            // The slider value is divided by 100, so a slider range of 0 to 100 maps to an
            // intensity of 0 to 1.
            m_fIntensity = _newValue / 100.0f;

            // The editor is only told to update when the value actually changed.
            if (m_fIntensity != oldValue)
            {
                m_editor.EffectUpdated();
            }
        }

        public override void ApplyEffect(Bitmap32 _srcImage, Bitmap32 _targetImage, Bitmap8 _selectionMask)
        {
            // The whole source is copied first, so pixels outside the selection keep their
            // original values. Only the pixels inside the mask are then run through DesaturateOp.
            _targetImage.CopyFrom(_srcImage);
            _targetImage.ApplyPixelOp(_selectionMask, DesaturateOp);

        }
    }
}
