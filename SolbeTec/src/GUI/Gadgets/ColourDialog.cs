/*
 * Edits one colour through four sliders and a hex box, keeping an RGB colour and a separate HSV
 * copy in step. Slider moves rebuild the colour from HSV, while hex input and ChangeColour rebuild
 * HSV from the colour. Both paths end in ShowColour, which pushes the result to every gadget under
 * the m_updating guard so the gadgets' own change events don't loop back. The constructor loads
 * the layout before looking up gadgets, and any gadget missing from the layout is skipped. On
 * closing, a flag set only by the OK button picks OK or Cancel; the palette cell is then updated
 * and Result is thrown.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// The colour picking dialog, built from the "ColourDialog" layout: hue, saturation, value and
    /// alpha sliders, a hex text box and a preview of the colour. Every change throws
    /// OnColourChanged; closing throws Result with OK (by the accept button) or Cancel, the
    /// colour picked and the colour the dialog opened with. A palette cell given to it takes the
    /// picked colour on OK.
    /// </summary>
    public class ColourDialog : Window
    //---------------------------------------------------------------------------
    {
        public enum DialogResult
        {
            OK,
            Cancel,
        }

        public WeakEventStruct<ColourDialogResult> Result = new WeakEventStruct<ColourDialogResult>();
        public WeakEventStruct<ColourChanged> OnColourChanged = new WeakEventStruct<ColourChanged>();

        /// <summary>
        /// A copy of the opening colour, or white when none was given; it is passed unchanged to
        /// Result as the colour to go back to.
        /// </summary>
        private readonly Colour m_initialColour;
        private readonly ColourPaletteCell m_cell;
        private Colour m_colour;
        /// <summary>
        /// Kept apart from m_colour so slider moves keep the slider values rather than values
        /// recomputed from the RGB result.
        /// </summary>
        private HSV m_hsv;
        /// <summary>
        /// True while ShowColour writes to the gadgets, so the slider and hex handlers ignore the
        /// change events those writes raise.
        /// </summary>
        private bool m_updating;
        private bool m_accepted;
        private bool m_allowAlpha = true;

        private ColourSlider m_hue, m_saturation, m_value, m_alpha;
        private TextBox m_hex;
        private ColourSelected m_preview;

        public Colour Colour => new Colour(m_colour);

        /// <summary>
        /// Without the alpha channel the alpha slider is hidden and the colour stays opaque.
        /// </summary>
        public bool AllowAlphaChannel
        {
            get => m_allowAlpha;
            set
            {
                m_allowAlpha = value;
                if (m_alpha != null)
                    m_alpha.RequestDisabled = !value;
                // Turning alpha off goes through ChangeColour, so an opaque copy replaces the
                // colour and OnColourChanged can fire.
                if (!value && m_colour.alpha != 255)
                {
                    Colour c = new Colour(m_colour);
                    c.alpha = 255;
                    ChangeColour(c);
                }
            }
        }

        //---------------------------------------------------------------------------
        public ColourDialog(GUIBase _parent, Colour _colour, ColourPaletteCell _cell = null)
        {
            // A null _colour falls back to white; both stored colours are copies, so later edits
            // never touch the caller's object.
            m_initialColour = new Colour(_colour ?? Colour.White);
            m_colour = new Colour(m_initialColour);
            m_cell = _cell;

            AcceptButtonID = "ok_button";
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("ColourDialog"));
            // The layout must exist before the FindGadget calls below; otherwise every gadget
            // comes back null and is skipped.
            LayoutCreated();

            // Hue runs from 0 to 360 degrees; saturation, value and alpha run from 0 to 100
            // percent.
            m_hue = HookSlider("hue_slider", 360f);
            m_saturation = HookSlider("saturation_slider", 100f);
            m_value = HookSlider("value_slider", 100f);
            m_alpha = HookSlider("alpha_slider", 100f);
            m_preview = FindGadget<ColourSelected>("colour_preview", false);
            m_hex = FindGadget<TextBox>("hex_textbox", false);
            m_hex?.OnTextChanged.DoEveryTime(Hex_TextChanged);

            // The close reason is the same for both buttons; only m_accepted tells
            // ColourDialog_CloseBegin that OK was pressed.
            FindGadget<Button>("ok_button", false)?.OnButtonClick.DoEveryTime(() => { m_accepted = true; Close(eWindowCloseReason.Cancel); });
            FindGadget<Button>("cancel_button", false)?.OnButtonClick.DoEveryTime(() => Close(eWindowCloseReason.Cancel));
            OnCloseBegin.DoEveryTime(ColourDialog_CloseBegin);

            // Fills every gadget with the opening colour before the window is shown, without
            // throwing OnColourChanged.
            ShowColour(m_colour, true);

            if (_parent != null)
                _parent.AddWindow(this);
            else
                IDE.WindowManager.AddWindow(this, false, true, -1);
            IDE.WindowManager.SetFocus(this, true);
        }

        //---------------------------------------------------------------------------
        private ColourSlider HookSlider(string _id, float _max)
        {
            ColourSlider slider = FindGadget<ColourSlider>(_id, false);
            if (slider != null)
            {
                slider.MinValue = 0f;
                slider.MaxValue = _max;
                slider.OnSliderValueChanged.DoEveryTime(_v => Slider_ValueChanged());
            }
            return slider;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Makes _colour the dialog's colour, shows it in every part and throws OnColourChanged.
        /// </summary>
        public void ChangeColour(Colour _colour)
        {
            if (_colour == null)
                return;
            Colour c = new Colour(_colour);
            if (!m_allowAlpha)
                c.alpha = 255;
            // The event fires only when the colour differs from the current one and has listeners;
            // listeners get a copy.
            bool changed = c != m_colour;
            ShowColour(c, true);
            if (changed && OnColourChanged.HasListeners)
                OnColourChanged.Throw(new Colour(m_colour));
        }

        //---------------------------------------------------------------------------
        private void ShowColour(Colour _colour, bool _updateHSV)
        {
            m_colour = _colour;
            if (_updateHSV)
                m_hsv = ColourHelper.RgbToHsv(_colour.redf, _colour.greenf, _colour.bluef);

            m_updating = true;
            if (m_hue != null) m_hue.SliderValue = m_hsv.hue;
            if (m_saturation != null) m_saturation.SliderValue = m_hsv.saturation;
            if (m_value != null) m_value.SliderValue = m_hsv.value;
            if (m_alpha != null) m_alpha.SliderValue = _colour.alphaf * 100f;
            // The text is written only when it differs, and m_updating stops the write from
            // feeding back into Hex_TextChanged.
            if (m_hex != null && m_hex.Text != HexOf(_colour)) m_hex.Text = HexOf(_colour);
            m_updating = false;

            // Runs after m_updating is cleared and hands the full HSV to each slider alongside its
            // own value.
            m_hue?.UpdateHSV(m_hsv);
            m_saturation?.UpdateHSV(m_hsv);
            m_value?.UpdateHSV(m_hsv);
            m_alpha?.UpdateHSV(m_hsv);
            m_preview?.SetSelectedColour(_colour);
        }

        //---------------------------------------------------------------------------
        private static string HexOf(Colour _c)
            => _c.alpha == 255 ? $"#{_c.red:X2}{_c.green:X2}{_c.blue:X2}" : $"#{_c.alpha:X2}{_c.red:X2}{_c.green:X2}{_c.blue:X2}";

        //---------------------------------------------------------------------------
        private void Slider_ValueChanged()
        {
            if (m_updating)
                return;
            // A slider missing from the layout keeps its current HSV component.
            m_hsv = new HSV(m_hue?.SliderValue ?? m_hsv.hue, m_saturation?.SliderValue ?? m_hsv.saturation, m_value?.SliderValue ?? m_hsv.value);
            float alpha = m_alpha != null ? m_alpha.SliderValue / 100f : m_colour.alphaf;
            // Saturation and value are scaled from 0–100 to 0–1; with alpha off the colour is
            // forced opaque whatever the alpha slider shows.
            Colour c = ColourHelper.HsvToRgb(m_hsv.hue, m_hsv.saturation / 100f, m_hsv.value / 100f, m_allowAlpha ? alpha : 1f);
            bool changed = c != m_colour;
            // False keeps m_hsv as read from the sliders rather than recomputing it from the new
            // RGB colour.
            ShowColour(c, false);
            if (changed && OnColourChanged.HasListeners)
                OnColourChanged.Throw(new Colour(m_colour));
        }

        //---------------------------------------------------------------------------
        private void Hex_TextChanged(string _text)
        {
            // A missing leading "#" is added, so "FF0000" and "#FF0000" parse alike; text that
            // fails to parse is ignored.
            if (!m_updating && Colour.ValueFromString(_text.StartsWith("#") ? _text : "#" + _text, out uint value))
                ChangeColour(new Colour(value));
        }

        //---------------------------------------------------------------------------
        private void ColourDialog_CloseBegin()
        {
            // Any close other than through the OK button, including closing the window directly,
            // counts as Cancel.
            DialogResult result = m_accepted ? DialogResult.OK : DialogResult.Cancel;
            // The cell receives a copy, so later edits to the dialog don't change it.
            if (result == DialogResult.OK && m_cell != null)
                m_cell.Colour = new Colour(m_colour);
            if (Result.HasListeners)
                Result.Throw(result, new Colour(m_colour), new Colour(m_initialColour));
        }
    }
}
