using System.Collections.Generic;
using System.Linq;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core.Utils.Preferences;


namespace SolbeTec.GUI.Gadgets.Inspector.Room
{
  /// <summary>
  /// Effect type combo with "none" at the top, then the effects that suit the layer kind, sorted by
  /// caption.
  /// </summary>
  class InspectorLayerEffectType : ComboBox, IInspectorSearchable
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public InspectorLayerEffectType()
    {
      // Allow the inspectable to be bound directly.
      AllowInspectableBinding = true;
    }


    /// <summary>
    /// Populates the combo for the layer, then binds the inspectable.
    /// </summary>
    /// <param name="_inspectable"></param>
    /// <param name="_recurse"></param>
    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
    {
      IEffectLayer layer = _inspectable.InvocationTarget as IEffectLayer;
      // The combo is filled before the base bind, so the bound value can find a matching item.
      PopulateCombo(layer);

      base.BindInspectable(_inspectable, _recurse);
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
    }

    /// <summary>
    /// Sets the value of the ui input panel from the data in the value field, should
    /// be called when the inspectable says it has changed, typically as a
    /// response to undo/redo or loading new inspector.
    /// </summary>
    /// <param name="_data"></param>
    protected override void SetFromInspectableProperty(object _data)
    {
      string effectName = _data as string;
      if (string.IsNullOrEmpty(effectName))
        effectName = "none";

      base.SetFromInspectableProperty(effectName);
    }


    /// <summary>
    /// Applies the data from the ui input to the value for undo purposes.
    /// </summary>
    /// <param name="_newvalue"></param>
    /// <returns></returns>
    protected override object ApplyToBoundInspectable(object _newvalue = null)
    {
      IEffectLayer layer = null;
      // Effect properties are created only for a single target. With several targets only the base
      // apply runs.
      if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
      {
        layer = InspectableInvocationTargets[0] as IEffectLayer;
      }

      if (layer != null)
      {
        string newType = ValueToString();
        // The property set for the new type is created before the type value is applied.
        RoomEffectsManager.CreateEffectProperties(layer, newType);
      }

      return base.ApplyToBoundInspectable(_newvalue);
    }


    /// <summary>
    /// Populates the combo using the manager.
    /// </summary>
    /// <param name="_layer"></param>
    private void PopulateCombo(IEffectLayer _layer)
    {
      // Effect and UI-effect layers get PARTICLE effect definitions. All other layers get LAYER
      // ones.
      var effectDefs = RoomEffectsManager.GetFilterEffectDefs(_layer is GMREffectLayer || _layer is GMRUIEffectLayer ? RoomEffectsManager.eEffectLayerType.EffectLayer : RoomEffectsManager.eEffectLayerType.SingleLayer);

      // Always top is the NoneEffect.
      Label localisedNone = new Label();
      localisedNone.StyleName = "list_box_enum_label";
      localisedNone.LocalisationCaption = "RoomEffect_EffectNone";
      localisedNone.Tag = "none";
      AddItem(localisedNone);

      // Populate.
      List<Label> options = new List<Label>();
      foreach (var def in effectDefs)
      {
        // We can localise or we can just stick the raw name:
        Label label = new Label();
        label.StyleName = "list_box_enum_label";

        var localisedName = def.LocalisedEffectName;
        if (localisedName != null)
        {
          label.LocalisationCaption = localisedName;
        }
        else
        {
          label.Caption = def.displayname;
        }

        label.Tag = def.name;

        options.Add(label);
      }

      // Sorting uses Caption. For localised labels this depends on whether setting
      // LocalisationCaption fills Caption.
      foreach (var option in options.OrderBy((Label _label) => _label.Caption))
      {
        this.AddItem(option);
      }

      // If feature disabled.
      if (!RoomEffectsManager.FeatureEnabled)
        Deactivated = true;
    }


    /// <summary>
    /// Gets/sets the deactivated flag.  If changed, it'll also notify any inputs
    /// within..
    /// </summary>
    public override bool Deactivated
    {
      get { return base.Deactivated; }
      set
      {
        // A disabled feature always wins, whatever value is set.
        value |= !RoomEffectsManager.FeatureEnabled;

        base.Deactivated = value;
      }
    }


    #region IInspectorSearchable
    //.. IInspectorSearchable .............................................................


    /// <summary>
    /// Gets searchable elements for an inspector. When they are searched they
    /// should be a label, of the name of the property and a gadget, which
    /// is the input gadget on the right hand side it can be null, which
    /// removes it from the search.
    /// </summary>
    public IEnumerable<InspectorSearchElement> SearchElements
    {
      get
      {
        // We just search the effect name.
        Label selectedLabel = SelectionListBox.GadgetSelections.FirstOrDefault() as Label;
        if (selectedLabel != null)
        {
          return new InspectorSearchElement[]
          {
            new InspectorSearchElement(this, selectedLabel.Caption, null)
          };
        }

        return null;
      }
    }
    #endregion IInspectorSearchable
  } // class InspectorLayerEffectType
}
