/*
 * Per-channel tab logic for colour keyframes, pairing a colour button with the channel box.
 * BaseValueDialog calls SetupValueDialog when the tab is built and GetValueDialogResult when OK is
 * pressed.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class ColourValueDialog : BaseValueDialog
    {

        protected override IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel)
        {
            NumericTextBox textboxChannel = _gadget.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                _channel = (int)textboxChannel.Value;
            }
            else
            {
                _channel = 0;
            }
            // The keyframe is built from the button's raw colour value, the same form that
            // SetupValueDialog wraps in a new Colour when loading.
            ColourSelectButton colorValue = _gadget.FindGadget<ColourSelectButton>("color_value");
            return new ColourKeyframe(colorValue.SelectedColour.Value);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            NumericTextBox textboxChannel = _parent.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                textboxChannel.Value = _channel;
            }
            ColourSelectButton colorValue = _parent.FindGadget<ColourSelectButton>("color_value");
            // Existing data must be a ColourKeyframe, while null data keeps the button's layout
            // colour.
            if (_data != null)
            {
                ColourKeyframe kf = (ColourKeyframe)_data;
                colorValue.SelectedColour = new Colour(kf.Colour);
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public ColourValueDialog(string layoutname) : base(layoutname)
        {
        }
    }
}
