/*
 * Edits a keyframe that refers to a GMParticleSystem resource, together with its channel.
 * SetupValueDialog fills the "textbox_channel" and "resource_input" gadgets from the channel and
 * the existing keyframe's Id. GetValueDialogResult reads the same gadgets back into an
 * AssetParticleSystemKeyframe and a channel number. Both methods must receive the same layout,
 * since each finds its gadgets by name. The channel box is optional, but the layout must include
 * the resource picker, because both methods use it without a null check.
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
    public sealed class ParticleSystemValueDialog : BaseValueDialog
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

            DnDResourceSelection resourceSel = _gadget.FindGadget<DnDResourceSelection>("resource_input", true);
            if (resourceSel.SelectedResource != null)
            {
                // Only the selected resource's Id is copied into the new keyframe.
                return new AssetParticleSystemKeyframe() { Id = resourceSel.SelectedResource };
            }
            // An empty selection still produces a keyframe, built with a null argument, so this
            // method does not return null.
            return new AssetParticleSystemKeyframe(null);
        }

        /// <summary>
        /// Restores the channel and the existing keyframe's asset in a picker offering only
        /// particle systems.
        /// </summary>
        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            NumericTextBox channel = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channel != null)
            {
                channel.Value = _channel;
            }

            DnDResourceSelection resourceSel = _parent.FindGadget<DnDResourceSelection>("resource_input", true);
            resourceSel.ResourceType = typeof(GMParticleSystem);
            if (_data != null)
            {
                // A keyframe that is not an AssetKeyframe makes this cast throw
                // InvalidCastException.
                resourceSel.SelectedResource = ((AssetKeyframe)_data).Id;
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public ParticleSystemValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
