/*
 * Supplies the per-channel tab logic for audio effect keyframes to BaseValueDialog. Only the
 * channel number is read back from the tab, and the keyframe it returns carries no values taken
 * from the tab.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class AudioEffectValueDialog : BaseValueDialog
    {

        /// <summary>
        /// A missing textbox_channel gadget maps the tab to channel 0.
        /// </summary>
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
            return new AudioEffectKeyframe() { };
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public AudioEffectValueDialog(string layoutname) : base(layoutname)
        {
        }
    }
}
