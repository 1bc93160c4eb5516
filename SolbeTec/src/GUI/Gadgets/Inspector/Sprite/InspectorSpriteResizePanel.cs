using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using System.Linq;
using SolbeTec.Inspector;
using eEditKind = SolbeTec.Inspector.InspectableEditKind;


namespace SolbeTec.GUI.Gadgets.Inspector.Sprite
{
  /// <summary>
  /// Panel with a resize button that works only for a single standard bitmap sprite whose edit kind
  /// is NONE.
  /// </summary>
  public class InspectorSpriteResizePanel : LabeledInspectorPanel
  {
    /// <summary>
    /// The resize button.
    /// </summary>
    private Button m_btnResize;
    /// <summary>
    /// The sprite we're watching.
    /// </summary>
    private GMSprite m_sprite;
    /// <summary>
    /// The container for inspector fields
    /// </summary>
    private StackPanel m_contentStack;


    //.. Accessor(s) ...............................................................

    /// <summary>
    /// The sprite resource we're watching.
    /// </summary>
    private GMSprite SpriteRes
    {
      get { return m_sprite; }
      set
      {
        // The button state is recomputed on every set, even for the same sprite, so a change of
        // type or edit kind is picked up when targets are set again.
        m_sprite = value;

        // Vector, SVG and Spine sprites, and sprites that already have an edit kind, leave the
        // button off.
        if (m_sprite != null && m_sprite.type == eGMSpriteType.Bitmap && m_sprite.GetInspectableEditKind() == eEditKind.FullEdit)
          m_btnResize.Deactivated = false;
        else
          m_btnResize.Deactivated = true;
      }
    }


    /// <summary>
    /// Constructor.
    /// </summary>
    public InspectorSpriteResizePanel()
    {
      m_btnResize = new Button();
      m_btnResize.StyleName = "ins_sprite_resize_btn";
      m_btnResize.OnButtonClick.DoEveryTime(SpriteResize);

      Grid grid = new Grid();
      grid.GridColumnLayout = new GridLayout[]
      {
        new GridLayout(1f, eGridLayoutMode.Auto),
        new GridLayout(1f, eGridLayoutMode.RemainderProportion),
      };
      grid.Height = GUIMeasurement.DpiPixels(24f);
      grid.AddChildGadget(m_btnResize, 0, 0, 1, 1);
      // The grid goes in column 1 of this labelled panel, beside the label column.
      AddChildGadget(grid, 0, 1, 1, 1);


      m_contentStack = new StackPanel();
      m_contentStack.StackOrder = eStackOrder.LeftToRight;
      // Field content is stacked left to right in column 1, after the button, which takes Auto
      // width in column 0.
      grid.AddChildGadget(m_contentStack, 0, 1, 1, 1);
    }


    /// <summary>
    /// Gets/sets the deactivated flag.  If changed, it'll also notify any inputs
    /// within..
    /// </summary>
    public override bool Deactivated
    {
      get
      {
        return base.Deactivated;
      }
      set
      {
        base.Deactivated = value;
        // The button follows the panel's flag, which overrides the sprite-based state until
        // SpriteRes is set again.
        m_btnResize.Deactivated = Deactivated;
      }
    }


    /// <summary>
    /// Adds a content area that contains the value field for an inspectable.
    /// </summary>
    /// <param name="_locFieldCaption"></param>
    /// <param name="_contentGadget"></param>
    /// <param name="_fieldStyle"></param>
    /// <param name="_fieldIconStyle"></param>
    /// <returns>The inspector field panel that wraps the content gadget.</returns>
    public override InspectorFieldPanel AddFieldContent(string _locFieldCaption, GUIBase _contentGadget, string _fieldStyle = null, string _fieldIconStyle = null)
    {
      InspectorFieldPanel newPanel = new InspectorFieldPanel("inspector_field_panel_stacked", null);
      newPanel.LocalisedFieldCaption = _locFieldCaption;
      // Stacked field captions are shown deactivated and unanchored on the right, so they sit as
      // short labels beside their inputs.
      newPanel.Label.Deactivated = true;
      newPanel.Label.Right = null;
      newPanel.Label.MarginRight = GUIMeasurement.DpiPixels(4);
      newPanel.AddChildGadget(_contentGadget, 0, 1, 1, 1);

      // The list is created on first use, so a panel with no fields never allocates one.
      if (m_fieldPanels == null)
        m_fieldPanels = new List<InspectorFieldPanel>(2);
      m_fieldPanels.Add(newPanel);

      m_contentStack.AddChildGadget(newPanel);

      return newPanel;
    }


    /// <summary>
    /// Binds a single inspectable, setting the inspector-specific fields to the
    /// appropriate inspector state based on multiple inspectables.
    /// </summary>
    /// <param name="_inspectable"></param>
    /// <param name="_recurse"></param>
    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
    {
      base.BindInspectable(_inspectable, _recurse);

      SpriteRes = _inspectable.InvocationTarget as GMSprite;
    }


    /// <summary>
    /// Coalesces multiple inspectables down into state information.  Individual
    /// inspectables must be able to cope with this being called on them even when
    /// they're not deactivated.
    /// </summary>
    /// <param name="_objects"></param>
    /// <param name="_recurse"></param>
    public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
    {
      base.CoalesceInspectables(_objects, _recurse);
      // When several objects are coalesced, resizing cannot apply, so the sprite is cleared and
      // the button is deactivated.
      SpriteRes = null;
    }


    /// <summary>
    /// Sets the current object targets for the inspectable.  This causes the
    /// inspectable to refresh from the resource.
    /// </summary>
    /// <param name="_objects"></param>
    /// <param name="_recurse"></param>
    public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
    {
      base.SetInspectableTargets(_objects, _recurse);
      // Only exactly one target enables resizing. Empty, null and multiple targets all give null.
      object obj = _objects != null && _objects.Count() == 1 ? _objects.First() : null;
      SpriteRes = obj as GMSprite;
    }



    //.. Button Callback(s) ...................................................

    private void SpriteResize()
    {
      // The edit kind is checked again at click time, because it may have changed since the button
      // was enabled.
      if (SpriteRes != null && SpriteRes.GetInspectableEditKind() == eEditKind.FullEdit)
      {
        ResourcesHelper.OpenResourceEditor(SpriteRes, null, "Resize");
      }
    }

  } // class InspectorSpriteResizePanel
}
