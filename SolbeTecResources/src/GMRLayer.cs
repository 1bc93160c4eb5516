using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Reflection;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    /// <summary>
    /// A room layer that can take its visibility, depth, grid, effect settings and sub-layers from
    /// the layer with the same name in the parent room. Setting an inheritable property locally
    /// either breaks that link or is overridden while the matching inherit flag is on.
    /// </summary>
    [DataContract]
    public class GMRLayer : ResourceBase, IResourceContainer, SolbeTec.GUI.IEffectLayer
    {
        private bool mVisible = true;
        private bool mInheritVisibility = true;
        private bool mInheritSubLayers = true;
        private int mGridX = 32;
        private int mGridY = 32;
        private int mDepth;
        private bool mUserdefinedDepth;
        private bool mInheritLayerDepth;
        private bool mInheritLayerSettings;
        private ResourceList<GMRLayer> mLayers = new ResourceList<GMRLayer>();
        private bool mHierarchyFrozen;
        private bool mEffectEnabled = true;
        private string mEffectType;
        private ResourceList<GMEffectProp> mProperties = new ResourceList<GMEffectProp>();
        private GMRLayer mInheritedLayer;
        private GMRoom mOwnerRoom;
        private bool m_updatingInheritedLayers;

        #region Properties

        [DataMember]
        [CanInherit()]
        public bool visible
        {
            // Note. If the parent layer is invisible then this layer is forced to be invisible.
            get
            {
                GMRLayer pLayer = parent as GMRLayer;
                if (false == pLayer?.visible)
                    return pLayer.visible;
                
                // Only reached when no parent layer is hidden, so a hidden parent always wins over
                // both the inherited value and the stored one.
                if (inheritVisibility && inheritedLayer != null)
                {
                    return inheritedLayer.visible;
                }                
                return GetValue(mVisible);
            }
            set
            {
                // Clearing the flag comes first so that the value written below is the one the
                // getter returns afterwards.
                if((State == ResourceState.Active) && (inheritedLayer != null) && inheritVisibility)
                {
                    //Attempting to change visibility off inherited layer results in it no longer being inherited
                    inheritVisibility = false;
                }

                // Under a hidden parent the stored value is left alone, although the inherit flag
                // above may already have been cleared.
                GMRLayer pLayer = parent as GMRLayer;
                if (pLayer?.visible == false)
                    return;

                // The order matters. When showing, this layer is stored as visible before its
                // children are set; otherwise each child's parent check would still see this layer
                // as hidden and return early. When hiding, this layer is stored last, after its
                // children.
                if (value)
                {
                    //if this layer is being made visible clear any flags other layers have set against it to make it invisible.
                    SetValueAndThrowChange<bool>( value, ref mVisible);

                }

                // If this layer is invisible, then all child layers must also be invisible.
                // If this layer is visible, then it doesn't mean that all visible sub-layers are visible. Setting the visibility of a child layer
                foreach( GMRLayer layer in layers) 
                {
                    // Children are sent the same value in both directions. Showing a parent
                    // therefore also shows every child, including any that were hidden on their
                    // own.
                    layer.visible = value;
                }

                // Do this after iterating over all child layer so let the change flag propagate.
                if (!value)
                    SetValueAndThrowChange<bool>( value, ref mVisible);

            }
        }

        [DataMember]
        [CanInherit()]
        [Inspectable( "Layer_Depth", Category = "Inspector_Category_Properties", CustomLayout = "Inspector_LayerDepth", AllowCoalesce = false, Order = 500 )]
        public int depth
        {
            get
            {
                if (inheritLayerDepth && inheritedLayer != null)
                {
                    return inheritedLayer.depth;
                }
                else
                {
                    return(GetValue(mDepth));
                }
            }
            set
            {
                SetValueAndThrowChange<int>( value, ref mDepth);
            }
        }

        [DataMember]
        [CanInherit()]
        public bool userdefinedDepth
        {
            get { return GetValue( mUserdefinedDepth ); }
            set { SetValueAndThrowChange<bool>( value, ref mUserdefinedDepth); }
        }

        [DataMember]
        public bool inheritLayerDepth
        {
            get { return GetValue( mInheritLayerDepth ); }
            set { SetValueAndThrowChange<bool>( value, ref mInheritLayerDepth); }
        }

        [DataMember]
        public bool inheritLayerSettings
        {
            get { return GetValue( mInheritLayerSettings ); }
            set 
            { 
                SetValueAndThrowChange<bool>( value, ref mInheritLayerSettings);
                UpdateInheritance();
            }
        }

        private GMRLayer parentLayer
        {
            get { return parent as GMRLayer;}
        }

        [DataMember]
        public bool inheritVisibility
        {
            get { return GetValue( mInheritVisibility ); }
            set 
            {
                SetValueAndThrowChange<bool>(value, ref mInheritVisibility);

                // Mark each layer tree as being in a changed state so change propagates up tree and marks each layer as dirty.
                // This needs to be done before layers update themselves.
                TraverseLayers((_layer) =>
                {
                    // Thrown as a change to "visible" rather than "inheritVisibility", because the
                    // value each layer reports may now come from a different source.
                    _layer.Throw_Change("visible", null, true);
                    return true;
                });
            }
        }


        /// <summary>
        /// Traverses each layer invoking a method against each so they mark themselves as dirty.
        /// Final call to layers thrown a change made updating all dirty layers.
        /// </summary>
        /// <param name="_func">Delegate that takes one parameter and returns a bool</param>
        /// <returns></returns>
        internal bool TraverseLayers(Func<GMRLayer, bool> _func)
        {
            // The walk is depth-first with the parent visited before its children. A false return
            // from the delegate stops the whole walk, including siblings and the levels above.
            if (!_func(this))
            {
                return false;
            }

            if (layers != null)
            {
                foreach (GMRLayer layer in layers)
                {
                    if (!layer.TraverseLayers(_func))
                    {
                        return false;
                    } 
                }
            }

            return true;
        }

        [DataMember]
        public bool inheritSubLayers
        {
            get { return GetValue( mInheritSubLayers ); }
            set 
            {
                // Sub-layers are only rebuilt when the flag really changes and no project is
                // loading. During a load the layer list read from disk is kept as it is.
                if (SetValueAndThrowChange<bool>( value, ref mInheritSubLayers) && ProjectInfo.Loading == null)
                    UpdateInheritedLayers( isInheritingSubLayers, true);
            }
        }

        public bool isInheritingSubLayers
        {
            get
            {
                // This needs an owner room. It is true only if the room inherits layers and this
                // layer and every parent layer up the chain have inheritSubLayers set.
                if (OwnerRoom.inheritLayers == false)
                    return false;
                if (inheritSubLayers == false)
                    return false;
                
                return (null == parentLayer) || parentLayer.isInheritingSubLayers;
            }
        }

        [DataMember]
        [CanInherit()]
        public int gridX
        {
            get
            {
                // While settings are inherited, the stored grid value is kept but hidden; it shows
                // again once the link is broken.
                if (inheritLayerSettings && inheritedLayer != null)
                {
                    return inheritedLayer.gridX;
                }
                return GetValue( mGridX );
            }
            set
            {
                // The link is broken before the new value is stored. With inheritance still on,
                // the getter would go on returning the inherited value and ignore the edit.
                if (inheritedLayer != null)
                    BreakInheritance();

                SetValueAndThrowChange<int>( value, ref mGridX);
            }
        }

        [DataMember]
        [CanInherit()]
        public int gridY
        {
            get
            {
                if (inheritLayerSettings && inheritedLayer != null)
                {
                    return inheritedLayer.gridY;
                }
                return GetValue( mGridY );
            }
            set
            {
                if (inheritedLayer != null)
                    BreakInheritance();

                SetValueAndThrowChange<int>( value, ref mGridY);
            }
        }

        [DataMember]
        public ResourceList<GMRLayer> layers
        {
            get { return GetValue( mLayers ); }
            set 
            {
                // Every list assigned here is re-parented, so each child's parent always points
                // back to the layer that holds it.
                mLayers = value;
                if (mLayers != null)
                {
                    foreach (GMRLayer layer in mLayers)
                    {
                        layer.parent = this;
                    }
                }
                Throw_Change("layers", null, true);

                //Added so can import rooms and have their layers be deleted before editing them 
                if( ResourceState.Active == State)
                {
                    // Once a user edit makes the sub-layers stop matching the inherited ones,
                    // sub-layer inheritance is turned off. This is not done while
                    // UpdateInheritedLayers rebuilds the list, because ShouldBreakLayerInheritance
                    // returns false during that rebuild.
                    if( inheritSubLayers && ShouldBreakLayerInheritance())
                        inheritSubLayers = false;
                }
            }
        }

        [DataMember]
        public bool hierarchyFrozen
        {
            get { return GetValue( mHierarchyFrozen ); }
            set
            {
                GMRLayer pLayer = parent as GMRLayer;
                // A child cannot be unfrozen while its parent layer is frozen. Freezing is always
                // allowed.
                if( !value && pLayer?.hierarchyFrozen == true )
                {
                    //If we are a child layer and our parent layer is frozen then we can't be unfrozen.
                    return;
                }

                // Items and children are only updated when the flag actually changes. This also
                // stops the recursion into children that already hold the same value.
                if(SetValueAndThrowChange<bool>(value, ref mHierarchyFrozen))
                {
                    if (ResourceState.Active == State)
                    {
                        //If we are active then actually make sure all contained instances are set to be frozen as well
                        List<ResourceBase> items = GetResources(new ContainerSortDelegate(ContainerSorting.None), false).Where(_id => _id is GMRItem).ToList<ResourceBase>();
                        foreach (GMRItem item in items)
                        {
                            item.frozen = value;
                        }

                        //Anf then update all the child layers as well.
                        // Note. This won't throw a change to the new child layers mark as being dirty.
                        foreach (GMRLayer layer in layers)
                        {
                            layer.hierarchyFrozen = value;
                        }
                    }
                }
            }
        }
        
        [DataMember]
        [CanInherit()]
        [Inspectable( "Inspector_Category_FiltersEffects", Category = "Inspector_Category_FiltersEffects", CustomLayout = "Inspector_LayerEffectsCategory", CreateCategory = true, AllowCoalesce = false, Order = 510 )]
        public bool effectEnabled
        {
            get
            {
                if (inheritLayerSettings && this.inheritedLayer != null)
                {
                    return this.inheritedLayer.effectEnabled;
                }
                return GetValue( mEffectEnabled);
            }
            set
            {
                if (this.inheritedLayer != null)
                    BreakInheritance();

                SetValueAndThrowChange<bool>( value, ref mEffectEnabled);
            }
        }

        [DataMember]
        [CanInherit()]
        [Inspectable( "RoomEffect_EffectType", Category = "Inspector_Category_FiltersEffects", CustomLayout = "Inspector_LayerEffectType", AllowCoalesce = false, Order = 520 )]
        public string effectType
        {
            get
            {
                if (inheritLayerSettings && this.inheritedLayer != null)
                {
                    return this.inheritedLayer.effectType;
                }
                return GetValue( mEffectType);
            }
            set
            {
                if (this.inheritedLayer != null)
                    BreakInheritance();

                SetValueAndThrowChange<string>( value, ref mEffectType);
            }
        }

        [DataMember]
        [Inspectable( Category = "Inspector_Category_FiltersEffects", CustomLayout = "Inspector_LayerEffectProps", AllowCoalesce = false, Order = 530 )]
        public ResourceList<GMEffectProp> properties
        {
            get { return GetValue( mProperties ); }
            // This always throws a change, even when the same list is assigned again.
            // CopyEffectProperties relies on that when it reassigns mProperties to itself.
            set { SetValueAndAlwaysThrowChange<ResourceList<GMEffectProp>>(value, ref mProperties); }
        }

        public GMRLayer inheritedLayer
        {
            get { return mInheritedLayer; }
            set 
            {
                // The change handler is unhooked from the old source before it is hooked to the
                // new one. That way a layer only reacts to one inherited layer, and assigning the
                // same layer again does not hook the handler twice.
                if (value != this.mInheritedLayer)
                {
                    if (mInheritedLayer != null)
                    {
                        mInheritedLayer.StopWatchingForChange(InheritedLayer_OnChanged);
                    }

                    this.mInheritedLayer = value;
                    Throw_Change("inheritedLayer", null, true);

                    if (mInheritedLayer != null)
                    {
                        mInheritedLayer.StartWatchingForChange(InheritedLayer_OnChanged);
                    }
                }
            }
        }

        public GMRoom OwnerRoom
        {
            get { return mOwnerRoom; }
            set
            {
                mOwnerRoom = value;
                Throw_Change("OwnerRoom", null, true);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// This re-resolves the inherited layer by name. A top-level layer matches a layer in the
        /// parent room. A sub-layer matches a child of its parent's inherited layer, and that later
        /// match overrides the earlier one. If neither finds a match, the current link is kept.
        /// </summary>
        public virtual void UpdateInheritance()
        {
            if (ResourceState.Active != State)
                return;

            if (OwnerRoom?.parentRoom != null)
            {
                GMRLayer newInherit = OwnerRoom.parentRoom.layers.Find(x => x.name == name);
                if (newInherit != null)
                    inheritedLayer = newInherit;
            }

            if (this.parent is GMRLayer)
            {
                GMRLayer parlay = (this.parent as GMRLayer).inheritedLayer;
                if (parlay != null)
                {
                    GMRLayer newInherit = parlay.layers.Find(x => x.name == name);
                    if (newInherit != null)
                        inheritedLayer = newInherit;
                }
            }

            // With false, InheritAll changes no flags at any level; it only walks the children.
            if (inheritLayerSettings)
                InheritAll(false);

            if (inheritedLayer != null && inheritLayerSettings)
            {
                CopyEffectProperties();
            }

            if (inheritSubLayers)
            {
                foreach (GMRLayer l in layers)
                {
                    //Don't propagate inheritance if on load as layer's content will get loaded separately. 
                    //If we try to arbitrarily inherit a layer before it gets loaded it could hide the backgrounds etc...
                    if( null == ProjectInfo.Loading)
                    {
                        // Setting the flag on a child runs that child's own UpdateInheritance
                        // through the property setter. During a load the child is updated directly
                        // instead, and it then returns early unless it is active.
                        l.inheritLayerSettings = inheritLayerSettings;
                    }
                    else
                    {
                        l.UpdateInheritance();
                    }
                }
            }
        }

        /// <summary>
        /// Without _break, this only turns off inheritLayerSettings. With _break, every inheritable
        /// property is first copied from the inherited layer, so the layer keeps what it showed
        /// before the link goes away.
        /// </summary>
        public virtual void BreakInheritance(bool _break = false)
        {
            if (ResourceState.Active != State)
                return;

            if (_break && inheritedLayer != null)
            {
                foreach (PropertyInfo info in this.GetType().GetProperties())
                {
                    // Values are read through the inherited layer's getters, so they may
                    // themselves be inherited values. Some setters break the link again while the
                    // copy is running, for example the grid and effect setters, and the visible
                    // setter clears inheritVisibility.
                    if (info.IsDefined(typeof(CanInheritAttribute)))
                        info.SetValue(this, info.GetValue(inheritedLayer));
                }
            }

            if (inheritLayerSettings == true)
            {
                inheritLayerSettings = false;
            }
        }

        public virtual void InheritAll(bool _fromNewRoom = true)
        {
            // We need to only change the properties of this layer, since the owned layers
            // handle their own properties
            if (_fromNewRoom == true)
            {
                inheritLayerSettings = true;
                inheritLayerDepth = true;
                inheritVisibility = true;
            }

            foreach (GMRLayer layer in layers)
            {
                layer.InheritAll(_fromNewRoom);
            }
        }

        // This is called on the inherited room
        internal virtual void RemoveInheritance()
        {
            // The inherited values are copied in before the link is cleared, because the copy
            // reads from inheritedLayer.
            BreakInheritance(true);
            inheritedLayer = null;

            foreach (GMRLayer layer in layers)
            {
                layer.RemoveInheritance();
            }
        }

        internal void UpdateInheritedLayers(bool _inherit, bool _inheritLayerSettings)
        {
            if( inheritedLayer == null)
                return;

            // This stays set during the rebuild. Assigning layers below then cannot turn off
            // inheritSubLayers just because the old and new lists differ for a moment.
            m_updatingInheritedLayers = true;

            ResourceList<GMRLayer> layers = new ResourceList<GMRLayer>();
            // Every current child starts out as an orphan. Children that match an inherited layer
            // by name are taken out of this list, and whatever is left is kept as a local-only
            // layer.
            ResourceList<GMRLayer> orphanedLayers = new ResourceList<GMRLayer>(this.layers.ToList());

            if (inheritSubLayers && _inherit )
            {
                ResourceList<GMRLayer> iLayers = new ResourceList<GMRLayer>(inheritedLayer.layers.ToList());

                foreach (GMRLayer iLayer in iLayers)
                {
                    // Pairing is by name, so two sub-layers with the same name in either room pair
                    // up with the first match only.
                    GMRLayer newLayer = orphanedLayers.Find(x => x.name == iLayer.name);
                    if (newLayer != null)
                    {
                        // The new layer already exists, so aren't any more changes needed to it.

                        newLayer.inheritedLayer = _inherit ? iLayer : null;
                        if( _inheritLayerSettings)
                            newLayer.inheritLayerSettings = _inherit;

                        orphanedLayers.Remove(newLayer);

                        newLayer.UpdateInheritedLayers(_inherit, _inheritLayerSettings);
                    }
                    else
                    {
                        // Create new one. But duplicate all children too.
                        newLayer = iLayer.Duplicate(true) as GMRLayer;
                        // The name is set to match so that later name lookups pair this copy with
                        // iLayer.
                        newLayer.name = iLayer.name;
                        newLayer.parent = this;
                        newLayer.inheritedLayer = iLayer;
                        newLayer.OwnerRoom = OwnerRoom;

                        newLayer.UpdateInheritedLayers(_inherit, _inheritLayerSettings);

                        // Don't go set inheritence up if we are loading (it means that parent room is inheriting layers), so we want a overlay
                        if (null == ProjectInfo.Loading)
                        {
                            // Outside a load, the new copy is post-deserialised so that its parent
                            // and owner links are set up for its whole subtree.
                            newLayer.PostDeserialise(project);
                            newLayer.inheritLayerSettings = _inherit;
                        }
                    }

                    layers.Add(newLayer);
                }
            }

            // Local-only layers end up at the front of the list, in their original order, ahead of
            // the inherited ones. For example, orphans [A, B] and inherited layers [X, Y] give [A,
            // B, X, Y]; walking backwards and inserting at 0 keeps A before B. When inheritance is
            // off, every existing child becomes an orphan and loses inheritLayerSettings.
            for (int i = orphanedLayers.Count - 1; i >= 0; --i)
            {
                GMRLayer layer = orphanedLayers[i];
                layer.inheritLayerSettings = false;
                layers.Insert(0, layer);
            }

            this.layers = layers;
            m_updatingInheritedLayers = false;
        }

        internal bool ShouldBreakLayerInheritance()
        {
            if (m_updatingInheritedLayers)
                return false;

            // The answer is false when there is no inherited layer, no owner room, or a rebuild is
            // in progress. Only then does the comparison of the two lists decide.
            ResourceList<GMRLayer> inheritLayers = inheritedLayer?.layers;
            if (inheritLayers == null)
                return false;
            if (OwnerRoom == null)
                return false;

            return GMRoom.InheritanceLayersDiffer(inheritLayers, layers);
        }

        private void InheritedLayer_OnChanged(object _sender, string _propertyName)
        {
            // If we are notified of a change by our inherited layer, then there's a couple of things,
            // we need to do...
            //
            // * Break inheritance if the propert thrown is due to the change of one of our self's
            //   layers, rooms that inherited this layer or from a name change.
            // * Update a given property if we are not breaking inheritance.

            if (this.inheritLayerSettings && this.inheritedLayer != null && this.inheritedLayer.IsActive)
            {
                // Only property changes on the inherited layer itself are handled here. Effect
                // property value changes come from the individual props and are matched to local
                // props by name below.
                if (_sender == this.inheritedLayer)
                {
                    GMRLayer layer = _sender as GMRLayer;
                    switch (_propertyName)
                    {
                        case "properties":
                            {
                                // When copying properties over, this should be the only action taken
                                // everything else will be done automagically
                                CopyEffectProperties();
                            }
                            break;
                        case "effectType":
                            {
                                Throw_Change(_propertyName, null, true);
                            }
                            break;
                        case "name":
                            {
                                // An empty name from the inherited layer is ignored, so this layer
                                // never loses its name.
                                if (!string.IsNullOrEmpty(layer.name))
                                {
                                    name = layer.name;
                                }
                            }
                            break;
                    }
                }
                else if (_sender is GMEffectProp && _propertyName == "value")
                {
                    GMEffectProp prop = _sender as GMEffectProp;
                    mProperties.Find(_prop => _prop.name == prop.name)?.CopyValue(prop);
                }
            }
        }

        private void CopyEffectProperties()
        {
            // Nothing is copied while the project is saving or when there is no project, so a save
            // writes the props that are already in place.
            if (this.project != null && !this.project.isSaving && this.inheritedLayer != null)
            {
                // Each prop is copied into a new GMEffectProp, so later edits to the local list do
                // not change the inherited layer's objects.
                IEnumerable<GMEffectProp> props = (this.inheritedLayer.properties).Select(_prop => new GMEffectProp(_prop));
                mProperties = new ResourceList<GMEffectProp>(props);
                foreach (GMEffectProp prop in properties)
                {
                    prop.Owner = mProperties;
                }

                mProperties.Owner = this;
                // The same list is assigned to itself on purpose: the setter always throws a
                // "properties" change.
                properties = mProperties;

                // Only update this property if it changes
                if (mEffectType != this.inheritedLayer.effectType)
                {
                    mEffectType = this.inheritedLayer.effectType;
                    Throw_Change("effectType", null, true);
                }
            }
        }

        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
            // Parent and owner room are set before each child's own PostDeserialise, so its
            // Finalise and any deeper children see the right room.
            foreach( GMRLayer layer in layers)
            {
                layer.parent = this;
                layer.OwnerRoom = OwnerRoom;
                layer.PostDeserialise(_project);
            }

            RemoveBadReferences();
            Finalise();
        }

        protected override void SetIChangeableOwners()
        {
            if (layers != null)
                layers.Owner = this;

            if (mProperties != null)
                mProperties.Owner = this;
        }

        public override void Finalise()
        {
            // A sub-layer takes the owner room from its parent layer, so every layer in the tree
            // points at the same room.
            if (this.parent is GMRoom)
            {
                OwnerRoom = (GMRoom)parent;
            }
            else if (this.parent is GMRLayer)
            {
                OwnerRoom = ((GMRLayer)parent).OwnerRoom;
            }

            base.Finalise();
        }

        public override void Restore()
        {
            // Children are restored first, then this layer. Delete below uses the same order.
            foreach (GMRLayer layer in layers)
            {
                layer.Restore();
            }

            base.Restore();
        }

        public override void Delete()
        {
            foreach (GMRLayer layer in layers)
            {
                layer.Delete();
            }

            base.Delete();
        }

        public override string GetPath(string _name = null)
        {
            // Layers have no path of their own, so this is always empty.
            return String.Empty;
        }
        
        #region IResourceContainer Implementation

        internal virtual void RemoveDeletedItem(GMRItem _item)
        {
            //stub to call down layer containment tree to find room to remove instance from when it is deleted.
            //Currently not implemented for layers.
        }

        public virtual bool ContainsChildren()
        {
            return false;
        }

        public virtual bool ContainsSubResources()
        {
            return true;
        }

        /// <summary>
        /// This method retrieves resources for this Layer.
        /// 
        /// It will get all sub layers and, if recursive, layers
        /// within each of those are returned.
        /// 
        /// Note that only Layers are stored in a Layer, other
        /// information is stored in the Room owner.
        /// </summary>
        /// <param name="_sort">Delegate that sorts the output returned.</param>
        /// <param name="_recursive">will traverse down all the trees under this layer for everything contained</param>
        /// <returns></returns>
        public virtual IEnumerable <ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            // The result is a depth-first list with each sub-layer placed before its own children.
            // Only layers are returned; instances and other items live on the owner room.
            List<ResourceBase> resList = new List<ResourceBase>();
            foreach (GMRLayer layer in layers)
            {
                resList.Add(layer);
                if (_recursive)
                {
                    resList.AddRange(layer.GetResources(_sort, _recursive));
                }
            }

            return _sort(resList);
        }

        public virtual bool AddResource(ResourceBase _res)
        {
            GMRLayer layer = _res as GMRLayer;
            if (layer != null)
            {
                // While a project is loading, the same layer may be added more than once. At other
                // times, a layer already in the list is rejected and false is returned.
                if( ProjectInfo.Loading != null || !layers.Contains(layer))
                {
                    layers.Add(layer);
                    return true;
                }
            }
            return false;
        }

        public virtual bool RemoveResource(ResourceBase _res)
        {
            GMRLayer layer = _res as GMRLayer;
            if (layer != null)
                return layers.Remove( layer );

            return false;
        }

        /// <summary>
        /// Method searches for the _resourceName in the current container.
        /// 
        /// DO NOT CHANGE IMPLEMENTATION OF GetResource FOR CONTAINERS!
        /// (This allows the GetResource to construct a true path for each resource it finds!)
        /// </summary>
        /// <param name="_resourceName"></param>
        /// <returns></returns>
        public virtual bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
             // This layer's own name is checked first. After that, each sub-layer is checked and
             // then searched depth-first before the next sibling, and the first match wins.
             // _resourcePath is only passed down.
             if (_resourceName == this.name)
            {
                _res = this;
                return true;
            }

            foreach (GMRLayer lay in layers)
            {
                if (_resourceName == lay.name)
                {
                    _res = lay;
                    return true;
                }

                if (_recursive && lay.GetResource(_resourceName, _resourcePath, _recursive, out _res))
                    return true;
            }

            _res = null;
            return false;
        }
        #endregion //IResourceContainer
        #endregion //Methods 
    }
}
