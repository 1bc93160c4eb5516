/*
 * Edits a text keyframe. SetupValueDialog copies the keyframe's string and channel into named
 * gadgets, and GetValueDialogResult reads the multi-line box and channel box back into a
 * StringKeyframe. The dialog keeps no state, so both close hooks are empty.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Sequences.Resources;


namespace SolbeTec.Sequences.Extensions
{
    public sealed class StringValueDialog : BaseValueDialog
    {
        protected override IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel)
        {
            // channel
            NumericTextBox channelTextbox = _gadget.FindGadget<NumericTextBox>("textbox_channel", true);
            // The channel box is optional; without it the channel is 0.
            if (channelTextbox != null)
            {
                _channel = ((int)channelTextbox.Value);
            }
            else
            {
                _channel = 0;
            }
            
            // string input
            MultiLineTextBox multiLineArea = _gadget.FindGadget<MultiLineTextBox>("textbox_value", true);
            // The box's text is used as it stands, so an empty box gives a keyframe with empty
            // text instead of no keyframe.
            return new StringKeyframe(multiLineArea.Text);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // setup channel
            NumericTextBox channelTextbox = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channelTextbox != null)
            {
                channelTextbox.Value = _channel;
            }
            
            // setup string
            MultiLineTextBox multiLineArea = _parent.FindGadget<MultiLineTextBox>("textbox_value", true);
            // A keyframe passed in must be a StringKeyframe, or the cast throws; with no keyframe,
            // the box keeps whatever text the layout gives it.
            if (_data != null)
            {
                StringKeyframe keyframeData = (StringKeyframe)_data;
                multiLineArea.Text = keyframeData.String;
            }
        }

        protected override void OnClosedAfterAccept()
        {
            // nothing            
        }

        protected override void OnClosedAfterCancel()
        {
            // nothing
        }
        
        public StringValueDialog(string layoutname)
            : base(layoutname)
        {
        }               
    }
}
