/*
 * Desaturates an image by blending each pixel toward its luminance by an adjustable fraction. The
 * settings panel's slider stores that fraction in m_fIntensity and asks the editor to refresh, and
 * ApplyEffect copies the source and then runs DesaturateOp over it through the selection mask.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Effects
{
    class GreyscaleEffect : BaseEffect
    {
        public override string EffectName => "ImageEditor_Greyscale"; 

        float m_fIntensity = 0f;

        public override GUIBase CreateSettingsPanel()
        {
            GUIBase baseRes = base.CreateSettingsPanel();

            GUIBase greyscaleSettingsRes = (m_package.WindowManager.CreateLayout("GreyscaleEffectSettings"))[0] as GUIBase;
            Slider intensitySlider = greyscaleSettingsRes.FindGadget<Slider>("intensity_slider");

            m_clientPanel.AddChildGadget(greyscaleSettingsRes);

            intensitySlider.OnSliderChangeComplete.DoEveryTime(IntensityChanged);

            // Starts at full desaturation until the slider reports a value.
            m_fIntensity = 1f;

            return baseRes;
        }

        /// <summary>
        /// Blends linearly from the original colour (intensity 0) to grey (intensity 1), keeping
        /// alpha; e.g. (200,100,0) at 0.5 has Lum 118.5, so r = 100 + 59.25, truncated to 159.
        /// </summary>
        Bitmap32.SPixel DesaturateOp(Bitmap32.SPixel pixel)
        {
            // Luminance-based desaturation (as opposed to average op)
            float Lum = pixel.r * 0.299f + pixel.g * 0.587f + pixel.b * 0.114f;
            float rIntensity = 1f - m_fIntensity;
            float amount = m_fIntensity;
            float r = (pixel.r) * rIntensity + Lum*amount;
            float g = (pixel.g) * rIntensity + Lum*amount;
            float b = (pixel.b) * rIntensity + Lum*amount;

            return new Bitmap32.SPixel((byte)r, (byte)g, (byte)b, pixel.a);
        }

        void IntensityChanged(float _newValue)
        {
            float previous = m_fIntensity;
            // Slider values are divided by 100, so 50 gives 0.5.
            m_fIntensity = _newValue / 100f;

            if (m_fIntensity != previous)
            {
                m_editor.EffectUpdated();
            }
        }

        public override void ApplyEffect(Bitmap32 _srcImage, Bitmap32 _targetImage, Bitmap8 _selectionMask)
        {
            // Copying first leaves any pixels the op skips with their source values.
            _targetImage.CopyFrom(_srcImage);
            _targetImage.ApplyPixelOp(_selectionMask, DesaturateOp);
        }
    }
}
