using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;


namespace SolbeTec.GUI.Gadgets.Inspector.Room
{
  /// <summary>
  /// Lists the settings of the selected effect on a single effect layer. The list is rebuilt
  /// whenever the effect type or property set changes.
  /// </summary>
  public class InspectorLayerEffectProps : StackPanel, IInspectorRootGadget, IInspectorSearchable
  {
    /// <summary>
    /// The layer resource we're watching.
    /// </summary>
    private IEffectLayer m_layerRes;
    /// <summary>
    /// A utility object to create the windows.
    /// </summary>
    private IWindowInterface m_wm;
    /// <summary>
    /// To prevent updating this panel multiple times in one frame.
    /// </summary>
    private bool m_bNeedsUpdate = false;


    //.. Accessor(s) ...........................................................

    /// <summary>
    /// The layer resource we're watching.
    /// </summary>
    private IEffectLayer LayerRes
    {
      get { return m_layerRes; }
      set
      {
        // Re-assigning the same layer is skipped so the change listener is not added twice.
        if (value == m_layerRes) return;

        // The old layer's listener is removed first, so only the current layer can start a
        // rebuild.
        if (m_layerRes != null)
          m_layerRes.StopWatchingForChange(OnLayerChanged);

        m_layerRes = value;

        if(m_layerRes != null)
          m_layerRes.StartWatchingForChange(OnLayerChanged);
      }
    } // LayerRes


    //.. Event Callback(s) .....................................................

    /// <summary>
    /// Posts an update to the end of the frame.
    /// </summary>
    private void PostUpdatePropsGadgets()
    {
      // Already got one...
      if (m_bNeedsUpdate) return;
      // The flag is set before the callback is queued, so further changes in the same frame do not
      // queue a second rebuild.
      m_bNeedsUpdate = true;

      // Add it.
      WindowManager.OnPostInput.DoOnce(
        () =>
        {
          // The flag is cleared before the rebuild, so a change made during the rebuild can queue
          // another one.
          m_bNeedsUpdate = false;
          PopulatePropsGadgets();
        });
    }


    /// <summary>
    /// Listener to layer effect data changes.
    /// </summary>
    /// <param name="_sender"></param>
    /// <param name="_property"></param>
    private void OnLayerChanged(object _sender, string _property)
    {
      // On the layer?
      if (_sender is IEffectLayer)
      {
        // Only the type or the whole property set changes which gadgets exist. Other layer
        // properties need no rebuild.
        if (_property == "effectType" || _property == "properties")
          PostUpdatePropsGadgets();
      }

      // On a property?
      if (_sender is GMEffectProp && _property == "value")
      {
        GMEffectProp prop = _sender as GMEffectProp;
        // A single value change updates the matching input in place and is not rebuilt, which
        // keeps the gadget and its focus. Returning false stops the search at the first gadget
        // tagged with that property.
        TraverseGadgets(_g =>
        {
          if (_g.Tag == prop)
          {
            var inputGadget = _g as IInputGadget;
            inputGadget?.ValueFromString(prop.value);
            return false;
          }

          return true;
        }, includeSelf: true);
      }
    } // OnLayerChanged


    //.. Inspectable Compliance ................................................

    /// <summary>
    /// Constructor.
    /// </summary>
    public InspectorLayerEffectProps()
    {
    }


    /// <summary>
    /// Unwire stuff.
    /// </summary>
    public override void Destroy()
    {
      // The listener is removed before the base teardown, so the layer no longer calls back into a
      // destroyed panel.
      LayerRes = null;

      base.Destroy();
    }

    /// <summary>
    /// Set up the inspectable resource.
    /// </summary>
    /// <param name="_inspectable"></param>
    /// <param name="_recurse"></param>
    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
    {
      base.BindInspectable(_inspectable, _recurse);
      IProvideIDE module = FindOwnerModule();
      // A new window interface is made on every bind, for the owner module found at that moment.
      m_wm = new WindowInterface(IDE.WindowManager, module);

      SetLayerTarget();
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
        // Never enabled when feature disabled.
        if (!RoomEffectsManager.FeatureEnabled)
          value = true;

        // Child panels are updated only on a real change. Each labelled panel handles its own
        // children, so the walk does not go below it.
        if (value != m_deactivated)
        {
          m_deactivated = value;

          TraverseGadgets(
            _g =>
            {
              LabeledInspectorPanel panel = _g as LabeledInspectorPanel;
              if (panel != null)
              {
                panel.SetDeactivated(value, true);
                return false;
              }

              return true;
            }, includeSelf: true);
        }
      }
    }

    /// <summary>
    /// Sets the current object targets for the inspectable.  This causes the
    /// inspectable to refresh from the resource.
    /// </summary>
    /// <param name="_objects"></param>
    /// <param name="_recurse"></param>
    public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
    {
      base.SetInspectableTargets(_objects, _recurse);
      SetLayerTarget();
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
      SetLayerTarget();
    }


    private void SetLayerTarget()
    {
      // Effect settings are shown only for exactly one target. With several or none the layer is
      // cleared and the panel is emptied.
      if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
        LayerRes = InspectableInvocationTargets[0] as IEffectLayer;
      else
        LayerRes = null;

      // The rebuild runs at once and not at end of frame, so the contents match the new targets
      // straight away.
      PopulatePropsGadgets();
    }
    

    /// <summary>
    /// Sets the value of the ui input panel from the data in the value field, should
    /// be called when the inspectable says it has changed, typically as a
    /// response to undo/redo or loading new inspector.
    /// </summary>
    /// <param name="_value"></param>
    protected override void SetFromInspectableProperty(object _value)
    {
      base.SetFromInspectableProperty(_value);
    }


    /// <summary>
    /// Applies the data from the ui input to the value for undo purposes.
    /// </summary>
    /// <returns></returns>
    protected override object ApplyToBoundInspectable(object _newvalue = null)
    {
      return base.ApplyToBoundInspectable(_newvalue);
    }


    /// <summary>
    /// Populate the inspector's contents with gadgets for the properties of the
    /// current effect.
    /// </summary>
    private void PopulatePropsGadgets()
    {
      // The new gadgets are created before the old children are destroyed. A null layer still
      // clears the panel.
      List<GUIBase> genGadgets = RoomEffectsManager.CreateLayerPropertyGadgets(LayerRes, m_wm);

      // Children are removed from the end and destroyed one at a time until none are left.
      while (ChildGadgets.Any())
      {
        var lastChild = ChildGadgets.Last();
        lastChild.RemoveFromParent();
        lastChild.Destroy();
      }
      DirtyLayout();

      // The description goes in before the generated gadgets, so it always sits at the top.
      AddDescriptiveText(LayerRes);

      if (genGadgets != null)
      {
        foreach (var gadget in genGadgets)
        {
          AddChildGadget(gadget);
        }
      }
    }


    /// <summary>
    /// Adds a description based on effect name.
    /// </summary>
    /// <param name="_layer"></param>
    private void AddDescriptiveText(IEffectLayer _layer)
    {
      // The description is added only for an enabled effect whose definition has a localised
      // description. Otherwise nothing is added.
      if (_layer != null && _layer.effectEnabled)
      {
        RoomEffectsManager.EffectDef effectDef = RoomEffectsManager.GetEffectDef(_layer.effectType);
        if (effectDef != null)
        {
          if (effectDef.LocalisedEffectDesc != null)
          {
            // Little category panel.
            ObjectInspectorPanel panel = new ObjectInspectorPanel();
            panel.SetLocalisedNameAndTooltip("RoomEffect_DescHeader", "");
            panel.MarginLeft = GUIMeasurement.Percentage(2f);
            panel.MarginRight = GUIMeasurement.Percentage(2f);

            // Actual desc.
            Label lblDesc = new Label();
            lblDesc.LocalisationCaption = effectDef.LocalisedEffectDesc;
            lblDesc.WordWrap = true;
            lblDesc.MarginTop = GUIMeasurement.Percentage(2.5f);
            lblDesc.MarginBottom = GUIMeasurement.Percentage(2.5f);
            panel.AddChildGadget(lblDesc);

            // Cap bottom.
            HorizontalSeparator hrBot = new HorizontalSeparator();
            panel.AddChildGadget(hrBot);

            AddChildGadget(panel);
          }
        } // effectDef != null
      } // _layer != null
    }


    #region IInspectorSearchable
    //.. IInspectorSearchable .............................................................


    /// <summary>
    /// Used to determine whether the inspector category is currently
    /// expanded or not. If it's not it cannot be searched.
    /// </summary>
    public bool IsExpanded { get; set; }


    /// <summary>
    /// Given a label, this will set the name and tooltip localisation names,
    /// or the regular caption if there is no string tag.
    /// </summary>
    /// <param name="_name"></param>
    /// <param name="_tooltip"></param>
    public void SetNameAndTooltip(string _name, string _tooltip)
    {
      // NOP
    }

    /// <summary>
    /// Given a label, this will set the name and tooltip localisation names
    /// and their arguments.
    /// </summary>
    /// <param name="_name"></param>
    /// <param name="_tooltip"></param>
    /// <param name="_args"></param>
    public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
    {
      // NOP
    }

    /// <summary>
    /// Is this gadget a name gadget, default is false, only a label
    /// based IInspectorNames can return true.
    /// 
    /// This should only return true in the case where the current string
    /// in the Name label matches that passed in.
    /// </summary>
    public bool IsNameGadget(GUIBase _gadget)
    {
      return false;
    }
    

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
        // Each stacked child can give a name entry and a value entry. Children with neither are
        // left out.
        var stackedGadgets = StackedGadgets;
        if (stackedGadgets.Any())
        {
          List<InspectorSearchElement> elements = new List<InspectorSearchElement>();
          foreach (var stackedGadget in stackedGadgets)
          {
            Label nameLabel = stackedGadget.FindGadget<Label>("name_label");
            GUIBase valueGadget = stackedGadget.FindGadget("value_gadget");

            IInputGadget inputGadget = valueGadget as IInputGadget;

            if (nameLabel != null)
            {
              elements.Add(new InspectorSearchElement(nameLabel, nameLabel.Caption, stackedGadget));
            }

            if (inputGadget != null)
            {
              elements.Add(
                new InspectorSearchElement(
                  valueGadget,
                  inputGadget.ValueToString(),
                  stackedGadget)
              );
            }
          }

          return elements;
        }

        // An empty panel returns null, not an empty sequence.
        return null;
      }
    }
    #endregion IInspectorSearchable
  } // class InspectorLayerEffectProps
}
