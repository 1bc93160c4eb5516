/*
 * Reads and writes a colour keyframe value through the color_value colour button of one channel
 * tab in the BaseValueDialog flow, together with the tab's channel number.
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
    public sealed class ColourValueDialog : BaseValueDialog
    {
        /// <summary>
        /// The channel comes from textbox_channel truncated to int, or 0 if that box is missing.
        /// The keyframe is built from the button's selected colour value.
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
            ColourSelectButton colSel = _gadget.FindGadget<ColourSelectButton>("color_value");
            return new ColourKeyframe(colSel.SelectedColour.Value);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // Set channel
            NumericTextBox       textboxChannel = _parent.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                textboxChannel.Value = _channel;
            }

            ColourSelectButton   colSel = _parent.FindGadget<ColourSelectButton>("color_value");
            // Without stored data, the button keeps the layout's colour. Stored data is wrapped in
            // a new Colour before being shown, and data of another keyframe type makes the cast
            // throw, which CreateChannelGadget logs before dropping the tab.
            if (_data != null)
            {
                ColourKeyframe dataValue = (ColourKeyframe)_data;
                colSel.SelectedColour = new Colour(dataValue.Colour);
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }
        protected override void OnClosedAfterCancel()
        {
        }

        public ColourValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
