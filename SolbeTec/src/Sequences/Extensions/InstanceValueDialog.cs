/*
 * Edits a keyframe that refers to a GMObject resource, together with the channel it sits on.
 * SetupValueDialog copies an existing keyframe's channel and Id into the layout's
 * "textbox_channel" and "resource_input" gadgets. GetValueDialogResult reads those same two
 * gadgets back into an AssetInstanceKeyframe and a channel number. The channel box may be missing
 * from the layout, but the resource picker is dereferenced without a check, so the layout must
 * provide it.
 */
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class InstanceValueDialog : BaseValueDialog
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
                // Without a channel box the result is placed on channel 0.
                _channel = 0;
            }

            DnDResourceSelection resourceSel = _gadget.FindGadget<DnDResourceSelection>("resource_input", true);
            if (resourceSel.SelectedResource != null)
            {
                return new AssetInstanceKeyframe() { Id = resourceSel.SelectedResource };
            }
            // With nothing picked the method still returns a keyframe, built with a null argument,
            // so callers get a keyframe rather than null from this dialog.
            return new AssetInstanceKeyframe(null);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            NumericTextBox channel = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channel != null)
            {
                channel.Value = _channel;
            }

            DnDResourceSelection resourceSel = _parent.FindGadget<DnDResourceSelection>("resource_input", true);
            // Limits the picker to GMObject resources, matching the kind of Id that
            // GetValueDialogResult stores.
            resourceSel.ResourceType = typeof(GMObject);
            if (_data != null)
            {
                // The cast throws InvalidCastException if the dialog is handed keyframe data that
                // is not an AssetKeyframe.
                AssetKeyframe keyframe = (AssetKeyframe)_data;
                resourceSel.SelectedResource = keyframe.Id;
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public InstanceValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
