/*
 * Edits a real-valued keyframe in one of three modes: a plain number, a link to an animation-curve
 * asset, or an embedded curve. Each mode is chosen by its own radio button and has its own panel.
 * SetupValueDialog wires the panels' styling and activation, restores the keyframe into the
 * matching mode, and makes sure a scratch curve is stashed for the dialog. GetValueDialogResult
 * then reads back whichever mode is selected. The stash is a dictionary keyed by dialog gadget,
 * shared by both methods and by OnClosedAfterCancel, which deletes any curves still in it. Setup
 * must run before a result is read, because the embedded branch reads the entry that setup
 * creates.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Gadgets.Sequences.AnimCurve;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences.Resources;


namespace SolbeTec.Sequences.Extensions
{
    public sealed class RealValueDialog : BaseValueDialog
    {        
        /// <summary>
        /// Holds scratch curves, keyed by the gadget passed to setup. It is null until the first
        /// setup and becomes null again after a cancel.
        /// </summary>
        private IDictionary<GUIBase, GMAnimCurve> m_valueDialogEmbedModels;

        public RealValueDialog(string layoutname)
            : base(layoutname)
        {
        }   
        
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
            
            // number input
            RadioButton radioNumber = _gadget.FindGadget<RadioButton>("radio_number", true);
            DnDExpressionInput numberInput = _gadget.FindGadget<DnDExpressionInput>("number_input", true);
            float number;
            // Modes are tried in this order: number, linked curve, embedded curve. A number counts
            // only if the expression text parses as a float. For example, "2.5" gives
            // RealKeyframe(2.5), while "x + 1" fails the parse and falls through to checks that
            // fail too, unless their own radio is selected.
            if (radioNumber.Selected && float.TryParse(numberInput.GetCodeString(), out number))
            {
                return new RealKeyframe(number);
            }

            // anim curve input
            RadioButton radioCurve = _gadget.FindGadget<RadioButton>("radio_animcurve", true);
            DnDResourceSelection animCurveInput = _gadget.FindGadget<DnDResourceSelection>("resource_input", true);
            // The linked curve needs a picked resource, and it is passed through an as-cast, so a
            // resource that is not a GMAnimCurve arrives as null.
            if (radioCurve.Selected && animCurveInput.SelectedResource != null)
            {
                return new RealKeyframe(animCurveInput.SelectedResource as GMAnimCurve, false, null);
            }
            
            // embedded curve
            RadioButton radioEmbed = _gadget.FindGadget<RadioButton>("radio_embed", true);
            // The embedded curve is removed from the stash once it is in the keyframe, so a later
            // OnClosedAfterCancel pass will not call Delete on it. The indexer requires _gadget to
            // be the same gadget setup stashed under.
            if (radioEmbed.Selected && m_valueDialogEmbedModels != null)
            {
                RealKeyframe result = new RealKeyframe(m_valueDialogEmbedModels[_gadget], true, null);
                m_valueDialogEmbedModels.Remove(_gadget);
                return result;
            }

            // Reached when no mode yields a value, for example when the number radio is selected
            // but its text does not parse.
            return null;
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // setup channel
            NumericTextBox channelTextbox = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channelTextbox != null)
            {
                channelTextbox.Value = _channel;
            }

            // radio buttons
            RadioButton radioNumber = _parent.FindGadget<RadioButton>("radio_number", true);
            RadioButton radioCurve = _parent.FindGadget<RadioButton>("radio_animcurve", true);
            RadioButton radioEmbed = _parent.FindGadget<RadioButton>("radio_embed", true);
            
            // panels
            ScrollPanel panelNumber = _parent.FindGadget<ScrollPanel>("panel_number_toggle", true);
            ScrollPanel panelCurve = _parent.FindGadget<ScrollPanel>("panel_animcurve_toggle", true);
            ScrollPanel panelEmbed = _parent.FindGadget<ScrollPanel>("panel_embed_toggle", true);
            
            // embed curve
            AnimCurveGadget curveGadget = new AnimCurveGadget();
            // The curve preview is excluded from the deactivation walk below, so it stays active
            // whichever mode is selected.
            _parent.FindGadget("panel_animcurve", true).AddChildGadget(curveGadget);

            // input events
            panelNumber.OnMouseDown.DoEveryTime((float a, float b, eMouseButtons c) => { radioNumber.Selected = true; });
            panelCurve.OnMouseDown.DoEveryTime((float a, float b, eMouseButtons c) => { radioCurve.Selected = true; });
            panelEmbed.OnMouseDown.DoEveryTime((float a, float b, eMouseButtons c) => { radioEmbed.Selected = true; });
            // Declared as null first so the lambda can call itself by name during the recursive
            // walk.
            Action<GUIBase, bool> deactivateChildren = null;
            deactivateChildren = new Action<GUIBase,bool>((GUIBase _p, bool _deactivate)=>
            {
                // Walks both ChildGadgets and Gadgets of each gadget and sets Deactivated on every
                // descendant except the curve gadget and everything beneath it; a destroyed gadget
                // ends that branch.
                if (_p.Destroyed) return;
                foreach (GUIBase child in _p.ChildGadgets)
                {
                    if (child != curveGadget)
                    {
                        child.Deactivated = _deactivate;
                        deactivateChildren(child, _deactivate);
                    }
                }
                foreach (GUIBase gadget in _p.Gadgets)
                {
                    if (gadget != curveGadget)
                    {
                        gadget.Deactivated = _deactivate;
                        deactivateChildren(gadget, _deactivate);
                    }
                }
            });
            
            // ignore events flag
            bool ignore = false;
            
            // input styling
            Action<byte> toggleRadioPanels = new Action<byte>((byte _select) =>
            {
                // If clearing another radio's Selected runs that radio's handler, this flag makes
                // the nested call return at once while the outer call finishes the styling.
                if (ignore)
                {
                    return;
                }
                
                ignore = true;
                // Each of the three blocks brightens and activates its panel when it matches the
                // selected index and darkens the panel otherwise. For example, _select 1 clears
                // the number and embed radios, gives those two panels the dark style and
                // deactivates their contents.
                if (_select == 0)
                {
                    panelNumber.StyleName = "bordered_scrollpanel";
                    radioCurve.Selected = false;
                    radioEmbed.Selected = false;
                    deactivateChildren(panelNumber, false);
                    deactivateChildren(panelCurve, true);
                    deactivateChildren(panelEmbed, true);
                }
                else
                {
                    panelNumber.StyleName = "bordered_scrollpanel_dark";                    
                }
                
                if (_select == 1)
                {
                    panelCurve.StyleName = "bordered_scrollpanel";
                    radioNumber.Selected = false;
                    radioEmbed.Selected = false;
                    deactivateChildren(panelCurve, false);
                    deactivateChildren(panelNumber, true);
                    deactivateChildren(panelEmbed, true);
                }
                else
                {
                    panelCurve.StyleName = "bordered_scrollpanel_dark";                    
                }
                
                if (_select == 2)
                {
                    panelEmbed.StyleName = "bordered_scrollpanel";
                    radioNumber.Selected = false;
                    radioCurve.Selected = false;
                    deactivateChildren(panelEmbed, false);
                    deactivateChildren(panelNumber, true);
                    deactivateChildren(panelCurve, true);
                }
                else
                {
                    panelEmbed.StyleName = "bordered_scrollpanel_dark";                    
                }
                ignore = false;
            });

            // anim curve select
            DnDResourceSelection animCurveSelect = _parent.FindGadget<DnDResourceSelection>("resource_input", true);
            // The accepted selection must be a GMAnimCurve or null, or the cast throws; it then
            // becomes the preview's curve.
            animCurveSelect.OnInputValueAccepted.DoEveryTime((string _val) =>
            {
                curveGadget.AnimCurve = (GMAnimCurve)(animCurveSelect.SelectedResource);
            });

            // radiobutton select                        
            radioNumber.OnSelected.DoEveryTime(() =>
            {
                // These handlers are attached before the value is restored, so selecting the
                // initial radio below can already style the panels.
                toggleRadioPanels(0);
            });
            radioCurve.OnSelected.DoEveryTime(() =>
            {
                toggleRadioPanels(1);
            });
            radioEmbed.OnSelected.DoEveryTime(() =>
            {
                toggleRadioPanels(2);
            });
            
            // value
            if (_data != null)
            {
                // The keyframe must be a RealKeyframe. A curve key without an embedded curve is
                // restored as a linked asset, a curve key with an AnimCurve otherwise counts as
                // embedded, and anything else is shown as its number.
                RealKeyframe keyframeData = (RealKeyframe)_data;

                // anim curve keyframe?
                if (keyframeData.IsCurveKey && keyframeData.EmbeddedAnimCurve == null)
                {
                    animCurveSelect.SelectedResource = keyframeData.AnimCurve;
                    radioCurve.Selected = true;
                }
                else if (keyframeData.IsCurveKey && keyframeData.AnimCurve != null)
                {
                    // embedded
                    if (m_valueDialogEmbedModels == null)
                    {
                        // Created here as well as at the end, because the embedded case writes
                        // into the stash before the general check runs.
                        m_valueDialogEmbedModels = new Dictionary<GUIBase, GMAnimCurve>();
                    }
                    
                    GMAnimCurve embedCurve = keyframeData.AnimCurve;
                    if (embedCurve != null)
                    {
                        // Stores the result of DuplicateSimple on the keyframe's curve under this
                        // dialog's gadget, rather than the keyframe's own curve object.
                        m_valueDialogEmbedModels[_parent] = (embedCurve.DuplicateSimple()) as GMAnimCurve;
                    }
                    
                    // select
                    radioEmbed.Selected = true;
                }
                else
                {
                    // keyframe
                    DnDExpressionInput numberInput = _parent.FindGadget<DnDExpressionInput>("number_input", true);
                    // The number goes back into the expression input as text through ToString.
                    numberInput.InputValue = keyframeData.RealValue.ToString();
                    radioNumber.Selected = true;
                }
            }
            else
            {
                // A new keyframe opens in number mode.
                radioNumber.Selected = true;
            }
            
            // init data?
            if (m_valueDialogEmbedModels == null)
            {
                // After setup, this dialog always has a stash entry, so the embedded branch of
                // GetValueDialogResult can find one.
                m_valueDialogEmbedModels = new Dictionary<GUIBase, GMAnimCurve>();
            }
            
            // stash model data
            if (!m_valueDialogEmbedModels.ContainsKey(_parent))
            {
                // An existing duplicate is kept; otherwise a fresh empty GMAnimCurve is stored.
                m_valueDialogEmbedModels[_parent] = new GMAnimCurve();
            }
        }

        protected override void OnClosedAfterAccept()
        {
            // nothing
        }

        protected override void OnClosedAfterCancel()
        {
            // delete temp model
            if (m_valueDialogEmbedModels == null)
            {
                // Nothing stashed means nothing to delete.
                return;
            }
            
            // delete
            foreach (KeyValuePair<GUIBase, GMAnimCurve> kvp in m_valueDialogEmbedModels)
            {
                // Every stashed curve is deleted, including entries for other gadgets set up on
                // this instance, and the stash is reset to null so the next setup builds a new
                // one.
                kvp.Value.Delete();
            }
            m_valueDialogEmbedModels = null;
        }
    }
}
