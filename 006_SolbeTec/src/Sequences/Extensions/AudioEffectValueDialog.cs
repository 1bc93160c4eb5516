/*
 * Supplies the per-channel result for audio effect keyframes in the value dialog run by
 * BaseValueDialog. Each tab yields a fresh AudioEffectKeyframe together with the channel read from
 * that tab.
 */
using SolbeTec.Core;
using SolbeTec.DnD.Arguments;
using SolbeTec.Core.Utils;
using SolbeTec.Styling.Styles;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Dialogs;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Gadgets.Tree;
using SolbeTec.GUI.Gadgets.Table;
using SolbeTec.GUI.Events;
using SolbeTec.GUI.Input;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class AudioEffectValueDialog : BaseValueDialog
    {
        /// <summary>
        /// The channel comes from textbox_channel cast to int, so a value such as 2.7 becomes 2.
        /// Without that box, every tab reports channel 0.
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
            return new AudioEffectKeyframe();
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

        public AudioEffectValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
