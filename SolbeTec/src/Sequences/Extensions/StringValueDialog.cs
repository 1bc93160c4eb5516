/*
 * Edits a string keyframe and its channel. SetupValueDialog puts the channel into
 * "textbox_channel" and an existing keyframe's text into the multi-line box "textbox_value".
 * GetValueDialogResult reads both gadgets back, returning a StringKeyframe and a channel number.
 */
using System;
using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class StringValueDialog : BaseValueDialog
    {
        protected override IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel)
        {
            NumericTextBox channel = _gadget.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channel != null)
            {
                _channel = (int)channel.Value;
            }
            else
            {
                // A layout without a channel box yields channel 0.
                _channel = 0;
            }

            MultiLineTextBox stringValue = _gadget.FindGadget<MultiLineTextBox>("textbox_value", true);
            // Every accept produces a keyframe, never null. An empty box gives a keyframe holding
            // the box's empty text.
            return new StringKeyframe(stringValue.Text);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            NumericTextBox channel = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channel != null)
            {
                channel.Value = _channel;
            }

            MultiLineTextBox stringValue = _parent.FindGadget<MultiLineTextBox>("textbox_value", true);
            // For a new keyframe the text box keeps whatever text the layout started with.
            if (_data != null)
            {
                // The dialog expects StringKeyframe data. Any other type makes this cast throw
                // InvalidCastException.
                StringKeyframe keyframe = (StringKeyframe)_data;
                stringValue.Text = keyframe.String;
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public StringValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
