/*
 * Builds and reads one channel tab of the audio keyframe value dialog, where two radio buttons
 * choose between a sound panel and an emitter panel. SetupValueDialog wires the radios and panels
 * so that choosing one restyles both panels and deactivates every gadget inside the unchosen one.
 * For a new tab or a keyframe with a sound it then preselects the sound option.
 * GetValueDialogResult, called by BaseValueDialog when OK is pressed, returns an AudioKeyframe
 * only when the sound option is chosen with a resource picked.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class AudioValueDialog : BaseValueDialog
    {

        /// <summary>
        /// Returns null when the emitter option is chosen or no sound is picked, and
        /// BaseValueDialog stores that null for the channel as it is.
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
            RadioButton radioSound = _gadget.FindGadget<RadioButton>("radio_sound", true);
            if (radioSound.Selected)
            {
                DnDResourceSelection select1 = _gadget.FindGadget<DnDResourceSelection>("sound_input");
                if (select1.SelectedResource != null)
                {
                    return new AudioKeyframe() { Id = select1.SelectedResource };
                }
            }
            return null;
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            NumericTextBox textboxChannel = _parent.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                textboxChannel.Value = _channel;
            }
            RadioButton radioSound = _parent.FindGadget<RadioButton>("radio_sound", true);
            RadioButton radioEmitter = _parent.FindGadget<RadioButton>("radio_emitter", true);
            ScrollPanel panelSound = _parent.FindGadget<ScrollPanel>("panel_sound_toggle", true);
            ScrollPanel panelEmitter = _parent.FindGadget<ScrollPanel>("panel_emitter_toggle", true);
            // Clicking anywhere on a panel selects its radio button, which in turn runs
            // toggleRadioPanels through the OnSelected handlers below.
            panelSound.OnMouseDown.DoEveryTime((float a, float b, eMouseButtons c) => { radioSound.Selected = true; });
            panelEmitter.OnMouseDown.DoEveryTime((float a, float b, eMouseButtons c) => { radioEmitter.Selected = true; });
            // Declared as null first so the lambda can call itself recursively. It walks both
            // ChildGadgets and Gadgets of each gadget and stops at destroyed ones.
            Action<GUIBase, bool> deactivateChildren = null;
            deactivateChildren = (GUIBase _p, bool _deactivate) =>
            {
                if (_p.Destroyed)
                {
                    return;
                }
                foreach (GUIBase child in _p.ChildGadgets)
                {
                    child.Deactivated = _deactivate;
                    deactivateChildren(child, _deactivate);
                }
                foreach (GUIBase child in _p.Gadgets)
                {
                    child.Deactivated = _deactivate;
                    deactivateChildren(child, _deactivate);
                }
            };
            // Reentrancy guard: toggleRadioPanels sets the other radio's Selected to false, and if
            // that change raised a selection event the handler would otherwise run again in the
            // middle of the switch.
            bool ignore = false;
            // A _select of 0 means sound and 1 means emitter. The chosen panel gets the bordered
            // style and active children, and the other gets the dark style and deactivated
            // children. Example: _select 1 darkens panelSound, clears radioSound and deactivates
            // everything under panelSound.
            Action<byte> toggleRadioPanels = (byte _select) =>
            {
                if (ignore)
                {
                    return;
                }
                ignore = true;
                if (_select == 0)
                {
                    panelSound.StyleName = "bordered_scrollpanel";
                    radioEmitter.Selected = false;
                    deactivateChildren(panelSound, false);
                    deactivateChildren(panelEmitter, true);
                }
                else
                {
                    panelSound.StyleName = "bordered_scrollpanel_dark";
                }
                if (_select == 1)
                {
                    panelEmitter.StyleName = "bordered_scrollpanel";
                    radioSound.Selected = false;
                    deactivateChildren(panelEmitter, false);
                    deactivateChildren(panelSound, true);
                }
                else
                {
                    panelEmitter.StyleName = "bordered_scrollpanel_dark";
                }
                ignore = false;
            };
            radioSound.OnSelected.DoEveryTime(() =>
            {
                toggleRadioPanels(0);
            });
            radioEmitter.OnSelected.DoEveryTime(() =>
            {
                toggleRadioPanels(1);
            });
            // Existing data must be an AudioKeyframe, since the cast throws otherwise. A keyframe
            // with a null Id selects neither radio here, while a new tab with null data starts on
            // the sound option.
            if (_data != null)
            {
                AudioKeyframe kf = (AudioKeyframe)_data;
                if (kf.Id != null)
                {
                    _parent.FindGadget<DnDResourceSelection>("sound_input").SelectedResource = kf.Id;
                    radioSound.Selected = true;
                }
            }
            else
            {
                radioSound.Selected = true;
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public AudioValueDialog(string layoutname) : base(layoutname)
        {
        }

    }
}
