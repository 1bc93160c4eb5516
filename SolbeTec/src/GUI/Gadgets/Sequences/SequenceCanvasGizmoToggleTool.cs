/*
 * Builds the gizmo toggle popup: for each registered gizmo it creates a small layout, labels its
 * checkbox with the gizmo's name and icon, and adds the checkbox to the popup. Ticking a checkbox
 * stores that gizmo's enabled state in SequenceExtensionManager and requests a redraw, and the
 * manager's toggle event updates the checkbox in return, so both stay in step. Checkboxes start
 * inactive while gizmos are turned off for the canvas, and ticking one turns them back on.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Layout;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class SequenceCanvasGizmoToggleTool : ToolWidget.ToolWidget.IToolSettings
{
    private SequenceCanvas m_owner;
    public string LayoutName => "SequenceEditor_GizmoToolToggle";

    private const string GizmoLayoutName = "SequenceEditor_GizmoToggle";

    public SequenceCanvasGizmoToggleTool(SequenceCanvas owner)
    {
        m_owner = owner;
    }

    public void Setup(GUIBase _gadget, ToolWidget.ToolWidget.SettingsPopup _parent)
    {
        GUIBase gizmoLayout = _gadget;
        if (gizmoLayout == null)
        {
            YYDebug.MissingLayout(LayoutName, "Setup");
            return;
        }
        IEnumerable<SequenceCanvasGizmo> gizmos = SequenceExtensionManager.GetGizmos();
        foreach (SequenceCanvasGizmo gizmo in gizmos)
        {
            var test = LayoutManager.CreateLayout(GizmoLayoutName);
            // A missing layout, or one with more than one root, stops the loop, so later gizmos
            // get no toggle.
            if (test == null || test.Count != 1)
            {
                YYDebug.MissingLayout(GizmoLayoutName, "Setup");
                return;
                
            }
            
            GUIBase layout = (GUIBase)test[0];
            CheckBox toggle = layout.FindGadget<CheckBox>("toggle");
            toggle.LocalisedLabel = gizmo.LocalisedName;
            layout.FindGadget<Image>("icon", true).ImagePath = gizmo.Icon;
            bool ignore = false;
            SequenceCanvasGizmo gizmo2 = gizmo;
            toggle.Inactive = !m_owner.GizmosEnabled;
            toggle.Checked = SequenceExtensionManager.IsGizmoEnabled(gizmo2.Key);
            toggle.OnUpdated.DoEveryTime(delegate(bool _value)
            {
                // The guard is raised while the event handler below sets Checked, so that change
                // is not written back to the manager as a new user action.
                if (!ignore)
                {
                    // When gizmos are off for the canvas, this switches them on, presses the
                    // toolbar button and reactivates every checkbox in the popup; an untick is
                    // turned into a tick, so this gizmo ends enabled.
                    if (!m_owner.GizmosEnabled)
                    {
                        m_owner.GizmosEnabled = true;
                        m_owner.ToggleGizmosButton.Pressed = true;
                        List<GUIBase> objectGadgets = new List<GUIBase>();
                        _gadget.FindGadgets(typeof(CheckBox), objectGadgets, true, false, true);
                        foreach (GUIBase gadget in objectGadgets)
                        {
                            if (gadget is CheckBox checkToggle)
                            {
                                checkToggle.Inactive = false;
                            }
                        }
                        if (!_value)
                        {
                            _value = true;
                            toggle.SetChecked(true);
                        }
                    }
                    SequenceExtensionManager.SetGizmoEnabled(gizmo2.Key, _value);
                    m_owner.RequireRender = true;
                }
            });
            SequenceGizmoToggled toggled = delegate(int _key, bool _value)
            {
                // Reacts only to its own gizmo and only when the state really differs, which
                // avoids needless redraws.
                if (_key == gizmo2.Key && _value != toggle.Checked)
                {
                    ignore = true;
                    toggle.Checked = _value;
                    m_owner.RequireRender = true;
                    ignore = false;
                }
            };
            SequenceExtensionManager.OnSequenceGizmoToggled.DoEveryTime(toggled);
            // Unsubscribing on destruction stops the manager from calling into a checkbox that no
            // longer exists.
            toggle.OnDestroyed.DoEveryTime(delegate
            {
                SequenceExtensionManager.OnSequenceGizmoToggled.Remove(toggled);
            });
            gizmoLayout.AddChildGadget(toggle);
        }
    }
}
