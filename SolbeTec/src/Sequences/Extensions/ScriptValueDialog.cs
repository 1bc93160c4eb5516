/*
 * Edits a code keyframe that refers to a GMScript resource, together with its channel.
 * SetupValueDialog copies the channel and an existing keyframe's Id into the "textbox_channel" and
 * "resource_input" gadgets. GetValueDialogResult reads them back into a CodeKeyframe and a channel
 * number. The channel box is optional, but the resource picker is used without a check, so the
 * layout must contain it.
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
    public sealed class ScriptValueDialog : BaseValueDialog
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
                // No channel box in the layout means channel 0.
                _channel = 0;
            }

            DnDResourceSelection resourceSel = _gadget.FindGadget<DnDResourceSelection>("resource_input", true);
            if (resourceSel.SelectedResource != null)
            {
                return new CodeKeyframe() { Id = resourceSel.SelectedResource };
            }
            // With nothing selected, the dialog returns a CodeKeyframe from its parameterless
            // constructor, with no Id assigned, instead of null.
            return new CodeKeyframe();
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            NumericTextBox channel = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channel != null)
            {
                channel.Value = _channel;
            }

            DnDResourceSelection resourceSel = _parent.FindGadget<DnDResourceSelection>("resource_input", true);
            // Limits the picker to scripts, the only kind of Id this dialog writes into a
            // CodeKeyframe.
            resourceSel.ResourceType = typeof(GMScript);
            if (_data != null)
            {
                // Handing this dialog any other keyframe type makes the cast throw
                // InvalidCastException.
                CodeKeyframe keyframe = (CodeKeyframe)_data;
                resourceSel.SelectedResource = keyframe.Id;
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public ScriptValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
