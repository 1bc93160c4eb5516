/*
 * Per-channel tab logic for true/false keyframes. SetupValueDialog shows the channel number and,
 * for existing data, ticks the checkbox to match. GetValueDialogResult turns the tab back into a
 * BoolKeyframe when BaseValueDialog's OK handler runs.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class BoolValueDialog : BaseValueDialog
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
            // The checkbox is read as it stands, so a new tab whose box was never touched yields
            // the layout's default state.
            CheckBox checkboxValue = _gadget.FindGadget<CheckBox>("checkbox_value");
            return new BoolKeyframe(checkboxValue.Checked);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            NumericTextBox textboxChannel = _parent.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                textboxChannel.Value = _channel;
            }
            CheckBox checkboxValue = _parent.FindGadget<CheckBox>("checkbox_value");
            // Null data leaves the checkbox at its layout default; non-null data must be a
            // BoolKeyframe or the cast throws.
            if (_data != null)
            {
                BoolKeyframe kf = (BoolKeyframe)_data;
                checkboxValue.Checked = kf.Value;
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public BoolValueDialog(string layoutname) : base(layoutname)
        {
        }
    }
}
