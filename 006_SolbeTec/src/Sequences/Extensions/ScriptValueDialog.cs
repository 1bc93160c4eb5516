/*
 * Edits a script keyframe. SetupValueDialog limits a resource picker to GMScript and restores the
 * channel and the keyframe's script. GetValueDialogResult reads both back into a CodeKeyframe.
 * Neither method keeps state; they share only the gadget names "textbox_channel" and
 * "resource_input", which the layout must provide.
 */
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Sequences.Resources;


namespace SolbeTec.Sequences.Extensions
{
    public sealed class ScriptValueDialog : BaseValueDialog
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
            
            // script keyframe
            DnDResourceSelection resourcePicker = _gadget.FindGadget<DnDResourceSelection>("resource_input", true);
            // With no script picked, a CodeKeyframe is built with its parameterless constructor
            // and Id is left unset, unlike the null-argument constructors used by the asset
            // dialogs.
            if (resourcePicker.SelectedResource != null)
            {
                return new CodeKeyframe()
                {
                    Id = resourcePicker.SelectedResource
                };
            }
            else
            {
                return new CodeKeyframe();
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

            // script select
            DnDResourceSelection resourcePicker = _parent.FindGadget<DnDResourceSelection>("resource_input", true);
            // The picker is typed to scripts before the existing value is restored into it.
            resourcePicker.ResourceType = typeof(GMScript);
            
            // value
            if (_data != null)
            {
                // This cast requires a CodeKeyframe rather than an AssetKeyframe, so a keyframe of
                // any other type throws here.
                CodeKeyframe scriptData = (CodeKeyframe)_data;
                resourcePicker.SelectedResource = scriptData.Id;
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
        
        public ScriptValueDialog(string layoutname)
            : base(layoutname)
        {
        }               
    }
}
