/*
 * Edits a particle-system keyframe. SetupValueDialog writes the channel and the keyframe's asset
 * into named gadgets. GetValueDialogResult reads those gadgets back into an
 * AssetParticleSystemKeyframe together with the channel it returns through the out parameter. The
 * two methods share no fields and meet only through the gadget names "textbox_channel" and
 * "resource_input", so those names must agree with the layout. Closing the dialog, whether
 * accepted or cancelled, needs no cleanup.
 */
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Sequences.Resources;


namespace SolbeTec.Sequences.Extensions
{
    public sealed class ParticleSystemValueDialog : BaseValueDialog
    {
        protected override IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel)
        {
            // channel
            NumericTextBox channelTextbox = _gadget.FindGadget<NumericTextBox>("textbox_channel", true);
            // The channel box is optional; when the layout lacks it, the channel is 0.
            if (channelTextbox != null)
            {
                _channel = ((int)channelTextbox.Value);
            }
            else
            {
                _channel = 0;
            }
            
            // particle system asset keyframe
            DnDResourceSelection resourcePicker = _gadget.FindGadget<DnDResourceSelection>("resource_input", true);
            // Nothing picked still produces a keyframe, constructed with null, so the caller
            // always receives an object from this method.
            if (resourcePicker.SelectedResource != null)
            {
                return new AssetParticleSystemKeyframe()
                {
                    Id = resourcePicker.SelectedResource
                };
            }
            else
            {
                return new AssetParticleSystemKeyframe(null);
            }
        }

        /// <summary>
        /// Restores the channel and the existing keyframe's asset in a picker offering only
        /// particle systems.
        /// </summary>
        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // setup channel
            NumericTextBox channelTextbox = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channelTextbox != null)
            {
                channelTextbox.Value = _channel;
            }

            // particle system asset keyframe
            DnDResourceSelection resourcePicker = _parent.FindGadget<DnDResourceSelection>("resource_input", true);
            // The picker's type is set first, then the existing value is restored into it.
            resourcePicker.ResourceType = typeof(GMParticleSystem);
            // Any keyframe passed in must be an AssetKeyframe, or the cast throws; a null keyframe
            // leaves the picker empty.
            if (_data != null)
            {
                resourcePicker.SelectedResource = ((AssetKeyframe)_data).Id;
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
        
        public ParticleSystemValueDialog(string layoutname)
            : base(layoutname)
        {
        }               
    }
}
