/*
 * Maps one channel tab of a keyframe value dialog to asset keyframe data and back, as part of the
 * dialog flow run by BaseValueDialog. SetupValueDialog fills the tab's channel box when the tab is
 * built, and GetValueDialogResult reads that box back when the user presses OK.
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
    public sealed class AssetValueDialog : BaseValueDialog
    {
        /// <summary>
        /// Reports the channel from the tab's textbox_channel box, truncating its value to an int.
        /// If the layout has no such box, it reports channel 0.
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

            DnDResourceSelection input = _gadget.FindGadget<DnDResourceSelection>("resource_input");
            return new AssetKeyframe(null);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // Set channel
            NumericTextBox       textboxChannel = _parent.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                // Shows the channel this tab was built for, so the value survives the trip back
                // through GetValueDialogResult.
                textboxChannel.Value = _channel;
            }

            DnDResourceSelection input = _parent.FindGadget<DnDResourceSelection>("resource_input");
        }

        protected override void OnClosedAfterAccept()
        {
        }
        protected override void OnClosedAfterCancel()
        {
        }

        public AssetValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
