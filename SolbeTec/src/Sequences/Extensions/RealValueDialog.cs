/*
 * Lets the user give a real-valued keyframe one of three forms: a typed number, a linked
 * animation-curve resource, or an embedded curve. SetupValueDialog wires three radio buttons to
 * three panels. Picking a radio, or clicking anywhere in its panel, restyles the panels and
 * deactivates the controls in the two panels not chosen. It then restores the form of any existing
 * keyframe. Embedded curves are kept in m_valueDialogEmbedModels, keyed by the dialog's root
 * gadget. SetupValueDialog makes sure an entry exists, GetValueDialogResult takes an entry out
 * when it returns an embedded keyframe, and OnClosedAfterCancel deletes every curve still held.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.AnimCurve;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class RealValueDialog : BaseValueDialog
    {
        /// <summary>
        /// Maps each dialog root gadget to its embedded-curve model. GetValueDialogResult looks the
        /// entry up with its _gadget, so it must receive the same root that SetupValueDialog got as
        /// _parent. The map is null until the first setup and is set back to null by a cancel.
        /// </summary>
        private IDictionary<GUIBase, GMAnimCurve> m_valueDialogEmbedModels = null;

        protected override IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel)
        {
            NumericTextBox channel = _gadget.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channel != null)
            {
                _channel = (int) channel.Value;
            }
            else
            {
                _channel = 0;
            }

            RadioButton radioNumber = _gadget.FindGadget<RadioButton>("radio_number", true);
            // The number is read with float.TryParse in the current culture, so "1.5" becomes
            // RealKeyframe(1.5f), while an expression such as "2*3" fails to parse and the method
            // moves on to the other radio checks.
            if (radioNumber.Selected)
            {
                DnDExpressionInput exprInput = _gadget.FindGadget<DnDExpressionInput>("number_input", true);
                float val;
                if (float.TryParse(exprInput.GetCodeString(), out val))
                {
                    return new RealKeyframe(val);
                }
            }

            RadioButton radioCurve = _gadget.FindGadget<RadioButton>("radio_animcurve", true);
            if (radioCurve.Selected)
            {
                DnDResourceSelection animCurveSel = _gadget.FindGadget<DnDResourceSelection>("resource_input", true);
                if (animCurveSel.SelectedResource != null)
                {
                    // The "as" cast turns a selected resource that is not a GMAnimCurve into a
                    // null curve.
                    return new RealKeyframe(animCurveSel.SelectedResource as GMAnimCurve);
                }
            }

            RadioButton radioEmbed = _gadget.FindGadget<RadioButton>("radio_embed", true);
            if (radioEmbed.Selected)
            {
                if (m_valueDialogEmbedModels != null)
                {
                    // The indexer throws KeyNotFoundException if setup never ran for this gadget.
                    // Removing the entry keeps OnClosedAfterCancel, which deletes every curve left
                    // in the map, from deleting the curve now held by the returned keyframe.
                    RealKeyframe keyframe = new RealKeyframe(m_valueDialogEmbedModels[_gadget], true);
                    m_valueDialogEmbedModels.Remove(_gadget);
                    return keyframe;
                }
            }
            // Reached when no radio is selected, or when the selected number text does not parse.
            return null;
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            NumericTextBox channel = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channel != null)
            {
                channel.Value = _channel;
            }

            RadioButton radioNumber = _parent.FindGadget<RadioButton>("radio_number", true);
            RadioButton radioCurve = _parent.FindGadget<RadioButton>("radio_animcurve", true);
            RadioButton radioEmbed = _parent.FindGadget<RadioButton>("radio_embed", true);
            ScrollPanel panelNumber = _parent.FindGadget<ScrollPanel>("panel_number_toggle", true);
            ScrollPanel panelCurve = _parent.FindGadget<ScrollPanel>("panel_animcurve_toggle", true);
            ScrollPanel panelEmbed = _parent.FindGadget<ScrollPanel>("panel_embed_toggle", true);
            // A preview of the linked curve, placed inside the linked-curve panel.
            // deactivateChildren never disables it.
            AnimCurveGadget curveGadget = new AnimCurveGadget();
            _parent.FindGadget("panel_animcurve", true).AddChildGadget(curveGadget);

            // A click anywhere in a panel selects that panel's radio, which leads into
            // toggleRadioPanels through the OnSelected handlers below.
            panelNumber.OnMouseDown.DoEveryTime((float _x, float _y, eMouseButtons _mouse) =>
            {
                radioNumber.Selected = true;
            });
            panelCurve.OnMouseDown.DoEveryTime((float _x, float _y, eMouseButtons _mouse) =>
            {
                radioCurve.Selected = true;
            });
            panelEmbed.OnMouseDown.DoEveryTime((float _x, float _y, eMouseButtons _mouse) =>
            {
                radioEmbed.Selected = true;
            });

            // The variable is declared first and assigned afterwards so the lambda can call
            // itself. It walks both the ChildGadgets and Gadgets collections, stops at destroyed
            // gadgets, and skips curveGadget along with everything beneath it.
            Action<GUIBase, bool> deactivateChildren = null;
            deactivateChildren = ((GUIBase _p, bool _deactivate) =>
            {
                if (_p.Destroyed)
                {
                    return;
                }
                foreach (GUIBase child in _p.ChildGadgets)
                {
                    if (child != curveGadget)
                    {
                        child.Deactivated = _deactivate;
                        deactivateChildren(child, _deactivate);
                    }
                }
                foreach (GUIBase child in _p.Gadgets)
                {
                    if (child != curveGadget)
                    {
                        child.Deactivated = _deactivate;
                        deactivateChildren(child, _deactivate);
                    }
                }
            });

            // A reentrancy guard. While a toggle is running, any nested call returns at once, so
            // clearing the other radios inside a toggle cannot start a second one.
            bool ignore = false;

            // 0 selects the number panel, 1 the linked-curve panel and 2 the embedded panel. For
            // example, with _select = 1 the curve panel gets "bordered_scrollpanel" and active
            // children, and the number and embedded panels get the dark style with their children
            // deactivated. A value outside 0..2 darkens all three panels and changes no
            // activation.
            Action<byte> toggleRadioPanels = new Action<byte>((byte _select) =>
            {
                if (ignore)
                {
                    return;
                }

                ignore = true;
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

            DnDResourceSelection animCurveSelect = _parent.FindGadget<DnDResourceSelection>("resource_input", true);
            // Updates the curve preview each time the user accepts a new selection in the resource
            // picker.
            animCurveSelect.OnInputValueAccepted.DoEveryTime((string _val) =>
            {
                curveGadget.AnimCurve = animCurveSelect.SelectedResource as GMAnimCurve;
            });

            // Each radio passes its own index to the toggle: number 0, linked curve 1, embedded
            // curve 2.
            radioNumber.OnSelected.DoEveryTime(() =>
            {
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

            if (_data != null)
            {
                RealKeyframe keyframe = (RealKeyframe)_data;
                // A linked curve lands here; an embedded one goes to the branch below.
                if (keyframe.IsCurveKey && keyframe.EmbeddedAnimCurve == null)
                {
                    animCurveSelect.SelectedResource = keyframe.AnimCurve;

                    radioCurve.Selected = true;
                }
                else if (keyframe.IsCurveKey && keyframe.AnimCurve != null)
                {
                    // The curve stored for this dialog is the result of curve.Duplicate(false),
                    // not the keyframe's own curve.
                    if (m_valueDialogEmbedModels == null)
                    {
                        m_valueDialogEmbedModels = new Dictionary<GUIBase, GMAnimCurve>();
                    }
                    GMAnimCurve curve = keyframe.AnimCurve;
                    if (curve != null)
                    {
                        m_valueDialogEmbedModels[_parent] = curve.Duplicate(false) as GMAnimCurve;
                    }

                    radioEmbed.Selected = true;
                }
                else
                {
                    // RealValue.ToString() and the float.TryParse in GetValueDialogResult both use
                    // the current culture, so a value like 0.5 shows as "0.5" and reads back as
                    // 0.5.
                    DnDExpressionInput exprInput = _parent.FindGadget<DnDExpressionInput>("number_input", true);
                    exprInput.InputValue = keyframe.RealValue.ToString();
                    radioNumber.Selected = true;
                }
            }
            else
            {
                // A brand-new keyframe starts on the number option.
                radioNumber.Selected = true;
            }

            // Makes sure this dialog always has an embedded model, using an empty GMAnimCurve when
            // the keyframe supplied none, so the embedded branch of GetValueDialogResult finds its
            // entry.
            if (m_valueDialogEmbedModels == null)
            {
                m_valueDialogEmbedModels = new Dictionary<GUIBase, GMAnimCurve>();
            }
            if (!m_valueDialogEmbedModels.ContainsKey(_parent))
            {
                m_valueDialogEmbedModels[_parent] = new GMAnimCurve();
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
            // Deletes every curve still held, from any dialog, including duplicates and empty
            // placeholders. It then drops the map, and the next SetupValueDialog creates a new
            // one.
            if (m_valueDialogEmbedModels != null)
            {
                foreach (KeyValuePair<GUIBase, GMAnimCurve> model in m_valueDialogEmbedModels)
                {
                    model.Value.Delete();
                }
                m_valueDialogEmbedModels = null;
            }
        }

        public RealValueDialog(string layoutname)
            : base(layoutname)
        {
        }
    }
}
