/*
 * Builds and reads one channel tab of the audio keyframe dialog, where the user chooses between a
 * sound panel and an emitter panel. SetupValueDialog wires both panels and radio buttons into one
 * exclusive choice: choosing one restyles the panels and deactivates the gadgets of the other. It
 * then preloads a stored sound. GetValueDialogResult later turns the tab into an AudioKeyframe
 * only when the sound choice is active and a resource is selected.
 */
using System;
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
    public sealed class AudioValueDialog : BaseValueDialog
    {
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

            // Returns null when the emitter radio is chosen or no sound is selected, and
            // BaseValueDialog stores that null as the channel's value.
            if (_gadget.FindGadget<RadioButton>("radio_sound").Selected)
            {
                DnDResourceSelection input = _gadget.FindGadget<DnDResourceSelection>("sound_input");
                if (input.SelectedResource != null)
                {
                    return new AudioKeyframe
                    {
                        Id = input.SelectedResource
                    };
                }
            }
            return null;
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // Set channel
            NumericTextBox       textboxChannel = _parent.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                textboxChannel.Value = _channel;
            }

            RadioButton          radioSound     = _parent.FindGadget<RadioButton>("radio_sound");
            RadioButton          radioEmitter   = _parent.FindGadget<RadioButton>("radio_emitter");
            ScrollPanel          panelSound     = _parent.FindGadget<ScrollPanel>("panel_sound_toggle");
            ScrollPanel          panelEmitter   = _parent.FindGadget<ScrollPanel>("panel_emitter_toggle");

            // Clicking anywhere on a panel selects its radio, which in turn runs toggleRadioPanels
            // through the OnSelected handlers below.
            panelSound.OnMouseDown.DoEveryTime((_x, _y, _button) => { radioSound.Selected = true; });
            panelEmitter.OnMouseDown.DoEveryTime((_x, _y, _button) => { radioEmitter.Selected = true; });

            // Declared as null first so the lambda can call itself. It walks both ChildGadgets and
            // Gadgets depth-first, setting Deactivated on every descendant, and it stops at any
            // destroyed gadget.
            Action<GUIBase, bool> deactivateChildren = null;
            deactivateChildren = (_p, _deactivate) => {
                if (_p.Destroyed)
                {
                    return;
                }

                foreach (GUIBase g in _p.ChildGadgets)
                {
                    g.Deactivated = _deactivate;
                    deactivateChildren(g, _deactivate);
                }

                foreach (GUIBase g in _p.Gadgets)
                {
                    g.Deactivated = _deactivate;
                    deactivateChildren(g, _deactivate);
                }
            };

            // Re-entry guard: toggleRadioPanels changes the other radio's selection. If that
            // change raises another selection event, the nested call returns at once instead of
            // restyling again.
            bool ignore = false;
            var toggleRadioPanels = (byte _select) => {
                if (ignore)
                {
                    return;
                }
                ignore = true;

                // For _select 0, the sound panel gets the bright style and live children, while
                // the else branch of the second test darkens the emitter panel and its gadgets are
                // deactivated. _select 1 mirrors this.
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
            
            radioSound.OnSelected.DoEveryTime(() => { toggleRadioPanels(0); });
            radioEmitter.OnSelected.DoEveryTime(() => { toggleRadioPanels(1); });

            if (_data != null)
            {
                // The cast throws if a different keyframe type is passed; CreateChannelGadget
                // catches that, logs it and drops the tab.
                AudioKeyframe data = (AudioKeyframe)_data;

                if (data.Id != null)
                {
                    DnDResourceSelection input = _parent.FindGadget<DnDResourceSelection>("sound_input");
                    input.SelectedResource = data.Id;
                    // Selecting the radio fires toggleRadioPanels(0), so the loaded sound panel is
                    // also the active one. Stored data with a null Id leaves both radios as the
                    // layout set them.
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

        public AudioValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
