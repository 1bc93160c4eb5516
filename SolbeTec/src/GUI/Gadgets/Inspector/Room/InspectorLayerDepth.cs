using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Inspector;


namespace SolbeTec.GUI.Gadgets.Inspector.Room
{
  /// <summary>
  /// Room-layer depth field that is read-only for inherited depth, with an inherit button shown
  /// only when the layer has an inherited layer.
  /// </summary>
  public class InspectorLayerDepth : Grid
  {
    /// <summary>
    /// The layer we're watching.
    /// </summary>
    private GMRLayer m_layer;
    /// <summary>
    /// The cell the custom depth inherit button goes in.
    /// </summary>
    private GUIBase m_inheritCell;
    /// <summary>
    /// The depth textbox.
    /// </summary>
    private NumericTextBox m_depthTextbox;
    /// <summary>
    /// The button we attach to the numeric textbox to show the inherit UI.
    /// </summary>
    private RoomEditor_InheritButton m_inheritButton;


    /// <summary>
    /// Constructor.
    /// </summary>
    public InspectorLayerDepth()
    {
      OnLayoutCreated.DoOnce(ThisLayoutCreated);
    }


    /// <summary>
    /// Instance XML has now been loaded.
    /// </summary>
    private void ThisLayoutCreated()
    {
      m_inheritCell = FindGadget("inherit_cell");
      // This throws if the layout has no "depth_value" gadget, because every binding method uses
      // it without a check.
      m_depthTextbox = this.FindGadget<NumericTextBox>("depth_value");

      // The layer properties is never bound using binding expressions so we can
      // directly mark this.
      m_depthTextbox.AllowInspectableBinding = true;
    }


    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
    {
      // The textbox is bound before the layer is read, so it shows the value even when the target
      // is not a layer.
      m_depthTextbox.BindInspectable(_inspectable);

      GMRLayer layer = _inspectable.InvocationTarget as GMRLayer;
      m_layer = layer;
      if (layer != null)
      {
        BindModelObject(layer);

        // Inherited layer?  Override deactivated.
        m_depthTextbox.Deactivated = !layer.userdefinedDepth;
      }

      SetupInheritButton();
    }


    public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
    {
      m_depthTextbox.SetInspectableTargets(_objects, _recurse);

      // With several targets only the first one drives the layer state. A null sequence throws
      // here.
      GMRLayer layer = _objects.FirstOrDefault() as GMRLayer;
      m_layer = layer;
      if (layer != null)
      {
        BindModelObject(layer);

        // Inherited layer?  Override deactivated.
        m_depthTextbox.Deactivated = !layer.userdefinedDepth;
      }

      SetupInheritButton();
    }


    public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
    {
      // Only the reference is cleared; the inherit button stays until the next bind or set of
      // targets calls SetupInheritButton.
      m_layer = null;
    }


    /// <summary>
    /// Topological code to create or remove the group inherit button.
    /// </summary>
    private void SetupInheritButton()
    {
      // Do we need a group button?
      if (m_layer?.inheritedLayer != null)
      {
        // Create it if we don't have one.
        if (m_inheritButton == null)
        {
          // The button is created once and kept, so repeated binds only rebind it to the current
          // layer.
          m_inheritButton = new RoomEditor_InheritButton();
          m_inheritButton.StyleName = "ins_depthinherit_button";
          m_inheritCell.AddChildGadget(m_inheritButton);
        }

        m_inheritButton.BindModelObject(m_layer);
      }
      else
      {
        // Destroy it if we don't need it.
        m_inheritButton?.Destroy();
        // Nulling the field after Destroy lets a later layer with an inherited layer create a
        // fresh button.
        m_inheritButton = null;
      }
    }
  } // class InspectorLayerDepth
}
