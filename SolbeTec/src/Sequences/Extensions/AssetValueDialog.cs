/*
 * Builds and reads one channel tab of a keyframe value dialog for asset tracks through
 * BaseValueDialog's hooks. SetupValueDialog runs when the tab is created and writes the channel
 * number into it. GetValueDialogResult runs when OK is pressed and reads the channel back.
 */
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class AssetValueDialog : BaseValueDialog
    {

        /// <summary>
        /// The channel comes from the tab's textbox_channel gadget, and a layout without that box
        /// maps the tab to channel 0.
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
            DnDResourceSelection select = _gadget.FindGadget<DnDResourceSelection>("resource_input");
            return new AssetKeyframe(null);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // Writes the channel number into the tab so that GetValueDialogResult reads the same
            // channel back unless the user edits it.
            NumericTextBox textboxChannel = _parent.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                textboxChannel.Value = _channel;
            }
            DnDResourceSelection select = _parent.FindGadget<DnDResourceSelection>("resource_input");
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public AssetValueDialog(string layoutname) : base(layoutname)
        {
        }
    }
}
