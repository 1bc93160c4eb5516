/*
 * Edits a sequence keyframe. SetupValueDialog limits a resource picker to GMSequence assets and
 * restores the channel and the current sequence. GetValueDialogResult turns the picker and the
 * channel box back into an AssetSequenceKeyframe. The methods share no fields, only the gadget
 * names "textbox_channel" and "resource_input", so a layout that renames them breaks both.
 */
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Sequences.Resources;


namespace SolbeTec.Sequences.Extensions
{
    public sealed class SequenceValueDialog : BaseValueDialog
    {
        protected override IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel)
        {
            // channel
            NumericTextBox channelTextbox = _gadget.FindGadget<NumericTextBox>("textbox_channel", true);
            // The channel box is optional; a layout without it gives channel 0.
            if (channelTextbox != null)
            {
                _channel = ((int)channelTextbox.Value);
            }
            else
            {
                _channel = 0;
            }
            
            // sequence asset keyframe
            DnDResourceSelection resourcePicker = _gadget.FindGadget<DnDResourceSelection>("resource_input", true);
            // An empty picker still yields a keyframe, built with null, so both branches return a
            // new object.
            if (resourcePicker.SelectedResource != null)
            {
                return new AssetSequenceKeyframe()
                {
                    Id = resourcePicker.SelectedResource
                };
            }
            else
            {
                return new AssetSequenceKeyframe(null);
            }
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // setup channel
            NumericTextBox channelTextbox = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channelTextbox != null)
            {
                channelTextbox.Value = _channel;
            }

            // sequence picker
            DnDResourceSelection resourcePicker = _parent.FindGadget<DnDResourceSelection>("resource_input", true);
            // The picker's type is set before any value is restored into it.
            resourcePicker.ResourceType = typeof(GMSequence);

            // value
            if (_data != null)
            {
                // A keyframe passed in must be an AssetKeyframe, or the cast throws; a null
                // keyframe leaves the picker empty.
                AssetKeyframe assetData = (AssetKeyframe)_data;
                resourcePicker.SelectedResource = assetData.Id;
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
        
        public SequenceValueDialog(string layoutname)
            : base(layoutname)
        {
        }               
    }
}
