/*
 * Reads and writes a boolean keyframe value through the checkbox_value checkbox of one channel tab
 * in the BaseValueDialog flow, together with the tab's channel number.
 */
using SolbeTec.Core;
using SolbeTec.DnD.Arguments;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Dialogs;
using SolbeTec.GUI.Gadgets.Tree;
using SolbeTec.GUI.Gadgets.Table;
using SolbeTec.GUI.Events;
using SolbeTec.GUI.Input;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class BoolValueDialog : BaseValueDialog
    {
        /// <summary>
        /// The channel comes from textbox_channel truncated to int, or 0 if that box is missing.
        /// The keyframe takes the checkbox's current state.
        /// </summary>
        protected override IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel)
        {
            // Get Channel
            NumericTextBox textboxChannel = _gadget.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                _channel = (int)textboxChannel.Value;
            }
            else
            {
                _channel = 0;
            }
            CheckBox check = _gadget.FindGadget<CheckBox>("checkbox_value");
            return new BoolKeyframe(check.Checked);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // Set channel
            NumericTextBox       textboxChannel = _parent.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                // Shows the channel the tab was built for.
                textboxChannel.Value = _channel;
            }

            CheckBox             checkBox       = _parent.FindGadget<CheckBox>("checkbox_value");
            // Without stored data, the checkbox keeps the layout's initial state. With data of
            // another keyframe type, the cast throws, and CreateChannelGadget logs it and drops
            // the tab.
            if (_data != null)
            {
                BoolKeyframe dataValue = (BoolKeyframe)_data;
                checkBox.Checked = dataValue.Value;
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }
        protected override void OnClosedAfterCancel()
        {
        }

        public BoolValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
