/*
 * Fills the gizmo toggle popup with one checkbox per registered gizmo, each created from its own
 * copy of a small layout and labelled with the gizmo's name and icon. Changing a checkbox enables
 * or disables that gizmo in SequenceExtensionManager and requests a redraw. A toggle event from
 * the manager pushes changes made elsewhere back into the matching checkbox. While gizmos are
 * switched off globally the checkboxes are inactive, and clicking one turns gizmos back on and
 * reactivates them all.
 */
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class SequenceCanvasGizmoToggleTool : ToolWidget.ToolWidget.IToolSettings
{
  private SequenceCanvas m_owner;
  private const string GizmoLayoutName = "SequenceEditor_GizmoToggle";

  public string LayoutName => "SequenceEditor_GizmoToolToggle";

  public SequenceCanvasGizmoToggleTool(SequenceCanvas owner) => this.m_owner = owner;

  public void Setup(GUIBase _gadget, ToolWidget.ToolWidget.SettingsPopup _parent)
  {
    GUIBase panel = _gadget;
    if (panel == null)
    {
      YYDebug.MissingLayout(this.LayoutName, nameof (Setup), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceCanvas\\SequenceCanvasGizmoToggleTool.cs", 29);
    }
    else
    {
      foreach (SequenceCanvasGizmo gizmo in SequenceExtensionManager.GetGizmos())
      {
        // A missing or malformed layout ends Setup at once, so any gizmo later in the list gets no
        // checkbox.
        IList<IGadget> gadgetList = LayoutManager.CreateLayout("SequenceEditor_GizmoToggle");
        if (gadgetList == null || gadgetList.Count != 1)
        {
          YYDebug.MissingLayout("SequenceEditor_GizmoToggle", nameof (Setup), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceCanvas\\SequenceCanvasGizmoToggleTool.cs", 39);
          return;
        }
        else
        {
          GUIBase gadget = (GUIBase) gadgetList[0];
          CheckBox checkbox = gadget.FindGadget<CheckBox>("toggle");
          checkbox.LocalisedLabel = gizmo.LocalisedName;
          gadget.FindGadget<Image>("icon").ImagePath = gizmo.Icon;
          bool ignore = false;
          // Each iteration's lambdas capture their own copy of the gizmo and their own ignore
          // flag.
          SequenceCanvasGizmo copy = gizmo;
          checkbox.Inactive = !this.m_owner.GizmosEnabled;
          checkbox.Checked = SequenceExtensionManager.IsGizmoEnabled(copy.Key);
          checkbox.OnUpdated.DoEveryTime((CheckBoxUpdatedCallback) (_value =>
          {
            // ignore is set while the manager's event updates the checkbox, so that update does
            // not echo back into SetGizmoEnabled.
            if (ignore)
              return;
            if (!this.m_owner.GizmosEnabled)
            {
              this.m_owner.GizmosEnabled = true;
              this.m_owner.ToggleGizmosButton.Pressed = true;
              List<GUIBase> _output = new List<GUIBase>();
              panel.FindGadgets(typeof (CheckBox), _output, true, false);
              foreach (GUIBase found in _output)
              {
                if (found is CheckBox otherCheckbox)
                  otherCheckbox.Inactive = false;
              }
              // Whatever state the click left the box in, the checkbox that switched gizmos back
              // on ends up checked and its gizmo enabled.
              if (!_value)
              {
                _value = true;
                checkbox.SetChecked(true);
              }
            }
            SequenceExtensionManager.SetGizmoEnabled(copy.Key, _value);
            this.m_owner.RequireRender = true;
          }));
          SequenceGizmoToggled toggled = (SequenceGizmoToggled) ((_key, _value) =>
          {
            // Events for other gizmos, and values the checkbox already shows, are ignored.
            if (_key != copy.Key || _value == checkbox.Checked)
              return;
            ignore = true;
            checkbox.Checked = _value;
            this.m_owner.RequireRender = true;
            ignore = false;
          });
          SequenceExtensionManager.OnSequenceGizmoToggled.DoEveryTime(toggled);
          // The manager subscription is removed when the checkbox is destroyed, so a rebuilt popup
          // does not leave old handlers attached.
          checkbox.OnDestroyed.DoEveryTime((DestroyedCallback) (_destroyed => SequenceExtensionManager.OnSequenceGizmoToggled.Remove(toggled)));
          panel.AddChildGadget((GUIBase) checkbox);
        }
      }
    }
  }
}
