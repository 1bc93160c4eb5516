/*
 * Gives the editor's inspector a read and write surface over a single room layer model. The model
 * sits in m_pObject and is reached through objectModel. Each public property reads straight from
 * the model. Each setter writes back only when the model is not locked, and some setters must also
 * pass Validation.Validate first. Sub-layer lists are turned into controllers when read and back
 * into models when written, using the ModelManager lookup by id. The remaining methods pass
 * straight through to the model.
 */
namespace SolbeTec.MVCFormat
{
    using System;
    using System.Collections.Generic;
    using SolbeTec.MVC;
    #pragma warning disable 108, 114
    using SolbeTec.Resources;
    using SolbeTec.Inspector;
    #pragma warning restore 108, 114
    
    /// <summary>
    /// Inspector-facing controller for a layer model. When objectModel.locked is true, every setter
    /// in this class returns without changing anything or raising an error, so callers cannot tell
    /// from the setter itself whether the write happened.
    /// </summary>
    [InspectableAttribute("GMRLayer", null, 1269, IsLocalised = false)]
    public class GMRLayer_Controller : ControllerBase
    {
        /// <summary>
        /// Casts the shared m_pObject to the layer model with as. If the object is of another type
        /// this yields null, so the failure shows up only when a property dereferences it.
        /// </summary>
        private GMRLayer_Model objectModel 
        {
            get
            {
                return this.m_pObject as GMRLayer_Model;
            }
        }
        
        /// <summary>
        /// Reports the model type this controller is built to wrap.
        /// </summary>
        internal override Type ModelType
        {
            get
            {
                return typeof(GMRLayer_Model);
            }
        }
        
        /// <summary>
        /// Comes from the model's view reference, so this controller and its GMRLayer_View read the
        /// same model instance.
        /// </summary>
        public GMRLayer_View view 
        {
            get
            {
                return this.m_pObject.view as GMRLayer_View;
            }
        }
        
        /// <summary>
        /// A constant type that does not depend on the model.
        /// </summary>
        public System.Type parentType
        {
            get
            {
                return typeof(ControllerBase);
            }
        }
        
        /// <summary>
        /// Returns this same instance, not an enclosing object.
        /// </summary>
        public ControllerBase parent
        {
            get
            {
                return this;
            }
        }
        
            /// <summary>
            /// A plain guarded property: the setter checks only the lock, with no validation step.
            /// </summary>
            [SolbeTec.Inspector.InspectableAttribute("suppressLayerEvents", "Inspector_Tooltip_suppressLayerEvents", 1298, IsLocalised = false)]
            public bool suppressLayerEvents
            {
                get
                {
                    return objectModel.suppressLayerEvents;
                }
                set
                {
                    if(!objectModel.locked)
                    {
                        objectModel.suppressLayerEvents = value;
                    }
                }
            }
        
            [SolbeTec.Inspector.InspectableAttribute("frozen", "Inspector_Tooltip_frozen", 1308, IsLocalised = false)]
            public bool frozen
            {
                get
                {
                    return objectModel.frozen;
                }
                set
                {
                    if(!objectModel.locked)
                    {
                        objectModel.frozen = value;
                    }
                }
            }
        
            [SolbeTec.Inspector.InspectableAttribute("hierarchyFrozen", "Inspector_Tooltip_hierarchyFrozen", 1318, IsLocalised = false)]
            public bool hierarchyFrozen
            {
                get
                {
                    return objectModel.hierarchyFrozen;
                }
                set
                {
                    if(!objectModel.locked)
                    {
                        objectModel.hierarchyFrozen = value;
                    }
                }
            }
        
            [SolbeTec.Inspector.InspectableAttribute("visible", "Inspector_Tooltip_visible", 1328, IsLocalised = false)]
            public bool visible
            {
                get
                {
                    return objectModel.visible;
                }
                set
                {
                    if(!objectModel.locked)
                    {
                        objectModel.visible = value;
                    }
                }
            }
        
            [SolbeTec.Inspector.InspectableAttribute("inheritVisibility", "Inspector_Tooltip_inheritVisibility", 1338, IsLocalised = false)]
            public bool inheritVisibility
            {
                get
                {
                    return objectModel.inheritVisibility;
                }
                set
                {
                    if(!objectModel.locked)
                    {
                        objectModel.inheritVisibility = value;
                    }
                }
            }
        
            [SolbeTec.Inspector.InspectableAttribute("hierarchyVisible", "Inspector_Tooltip_hierarchyVisible", 1348, IsLocalised = false)]
            public bool hierarchyVisible
            {
                get
                {
                    return objectModel.hierarchyVisible;
                }
                set
                {
                    if(!objectModel.locked)
                    {
                        objectModel.hierarchyVisible = value;
                    }
                }
            }
        
            /// <summary>
            /// The setter needs two things to pass: the model must be unlocked, and
            /// Validation.Validate must accept the value. Validate receives the reflected
            /// PropertyInfo, which carries the frozen-layer check attribute above it, along with
            /// the wrapped model object. If either check fails, the old depth stays.
            /// </summary>
            [SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
            [SolbeTec.Inspector.InspectableAttribute("depth", "Inspector_Tooltip_depth", 1359, IsLocalised = false)]
            public int depth
            {
                get
                {
                    return objectModel.depth;
                }
                set
                {
                    if (!objectModel.locked && Validation.Validate<int>(value, this.GetType().GetProperty("depth"), m_pObject, true))
                    {
                        objectModel.depth = value;
                    }
                }
            }
        
            [SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
            [SolbeTec.Inspector.InspectableAttribute("userdefined_depth", "Inspector_Tooltip_userdefined_depth", 1370, IsLocalised = false)]
            public bool userdefined_depth
            {
                get
                {
                    return objectModel.userdefined_depth;
                }
                set
                {
                    if (!objectModel.locked && Validation.Validate<bool>(value, this.GetType().GetProperty("userdefined_depth"), m_pObject, true))
                    {
                        objectModel.userdefined_depth = value;
                    }
                }
            }
        
            [SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
            [SolbeTec.Inspector.InspectableAttribute("inheritLayerDepth", "Inspector_Tooltip_inheritLayerDepth", 1381, IsLocalised = false)]
            public bool inheritLayerDepth
            {
                get
                {
                    return objectModel.inheritLayerDepth;
                }
                set
                {
                    if (!objectModel.locked && Validation.Validate<bool>(value, this.GetType().GetProperty("inheritLayerDepth"), m_pObject, true))
                    {
                        objectModel.inheritLayerDepth = value;
                    }
                }
            }
        
            /// <summary>
            /// The setter has no Validation call and no frozen-layer attribute, so only the lock
            /// can block a change of parent. The stored value is a view, not a controller.
            /// </summary>
            [SolbeTec.Inspector.InspectableAttribute("parentLayer", "Inspector_Tooltip_parentLayer", 1391, IsLocalised = false)]
            public GMRLayer_View parentLayer
            {
                set
                {
                    if (!objectModel.locked)
                    {
                        objectModel.parentLayer = value;
                    }
                }
                get
                {
                    return objectModel.parentLayer;
                }
            }
        
            [SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
            [SolbeTec.Inspector.InspectableAttribute("inheritLayerSettings", "Inspector_Tooltip_inheritLayerSettings", 1402, IsLocalised = false)]
            public bool inheritLayerSettings
            {
                get
                {
                    return objectModel.inheritLayerSettings;
                }
                set
                {
                    if (!objectModel.locked && Validation.Validate<bool>(value, this.GetType().GetProperty("inheritLayerSettings"), m_pObject, true))
                    {
                        objectModel.inheritLayerSettings = value;
                    }
                }
            }
        
            /// <summary>
            /// grid_x and grid_y are written unvalidated whenever the model is unlocked, so any int
            /// is accepted, including zero or negative values.
            /// </summary>
            [SolbeTec.Inspector.InspectableAttribute("grid_x", "Inspector_Tooltip_grid_x", 1412, IsLocalised = false)]
            public int grid_x
            {
                get
                {
                    return objectModel.grid_x;
                }
                set
                {
                    if(!objectModel.locked)
                    {
                        objectModel.grid_x = value;
                    }
                }
            }
        
            [SolbeTec.Inspector.InspectableAttribute("grid_y", "Inspector_Tooltip_grid_y", 1422, IsLocalised = false)]
            public int grid_y
            {
                get
                {
                    return objectModel.grid_y;
                }
                set
                {
                    if(!objectModel.locked)
                    {
                        objectModel.grid_y = value;
                    }
                }
            }

            /// <summary>
            /// Validation sees both the frozen-layer check and the unique-layer-name attribute
            /// through the reflected property. A name is stored only if the model is unlocked and
            /// Validate returns true for this value.
            /// </summary>
            [SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
            [SolbeTec.MVC.LocalisedUniqueLayerName(LocaliseErrorMessage="Validate_UniqueLayerName")]
            [SolbeTec.Inspector.InspectableAttribute("name", "Inspector_Tooltip_name", 1434, IsLocalised = false)]
            public string name
            {
                get
                {
                    return objectModel.name;
                }
                set
                {
                    if (!objectModel.locked && Validation.Validate<string>(value, this.GetType().GetProperty("name"), m_pObject, true))
                    {
                        objectModel.name = value;
                    }
                }
            }

            [SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
            [SolbeTec.Inspector.InspectableAttribute("layers", "Inspector_Tooltip_layers", 1445, IsLocalised = false)]
            public List<GMRLayer_Controller> layers
            {
                // Builds a new list on every read, so adding to or removing from the returned list
                // has no effect on the model. To change sub-layers, assign a list to the setter.
                get
                {
                    // A null model list is reported as null, not as an empty list, so callers must
                    // handle both.
                    if (objectModel.layers == null) return null;
                    List<GMRLayer_Controller> result = new List<GMRLayer_Controller>();
                    foreach(GMRLayer_Model pObj in objectModel.layers)
                    {
                        // Null model entries are dropped. A model list of [A, null, B] reads back
                        // as two controllers.
                        if(pObj != null)
                        {
                            result.Add(pObj.controller);
                        }
                    }
                    return result;
                }
                // Writes a whole replacement list. It takes effect only after the lock check and
                // Validation of the controller list both pass.
                set
                {
                    if (!objectModel.locked && Validation.Validate<List<GMRLayer_Controller>>(value, this.GetType().GetProperty("layers"), m_pObject, true))
                    {
                        // Assigning null clears the model's list to null rather than to an empty
                        // list.
                        if (value == null)
                        {
                            objectModel.layers = null;
                        }
                        else {List<GMRLayer_Model> result = new List<GMRLayer_Model>();
                        // Each controller is turned back into its model by looking up its id in
                        // the ModelManager. Whatever FindObject returns is added as is, and order
                        // is kept, so the model list lines up one-for-one with value.
                        foreach(GMRLayer_Controller pObj in value)
                        {
                            result.Add(m_pObject.ModelManager.FindObject<GMRLayer_Model>(pObj.id));
                        }
                        objectModel.layers = result;
                        }
                    }
                }
            }
        
            [SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
            [SolbeTec.Inspector.InspectableAttribute("inheritSubLayers", "Inspector_Tooltip_inheritSubLayers", 1456, IsLocalised = false)]
            public bool inheritSubLayers
            {
                get
                {
                    return objectModel.inheritSubLayers;
                }
                set
                {
                    if (!objectModel.locked && Validation.Validate<bool>(value, this.GetType().GetProperty("inheritSubLayers"), m_pObject, true))
                    {
                        objectModel.inheritSubLayers = value;
                    }
                }
            }
        
    
        /// <summary>
        /// Hands the model to ControllerBase, which holds it as m_pObject for every accessor here.
        /// </summary>
        public GMRLayer_Controller(GMRLayer_Model _model) : base(_model)
        {
        }
        
        /// <summary>
        /// Hides the base Clone with a typed version. The as cast returns null if the base clone is
        /// not a GMRLayer_Controller.
        /// </summary>
        public new GMRLayer_Controller Clone()
        {
            return base.Clone() as GMRLayer_Controller;
        }
        
        /// <summary>
        /// Passes a sub-layer change notice straight to the model and does nothing else here.
        /// </summary>
        public void LayersChanged()
        {
            objectModel.LayersChanged();
        }
        
        /// <summary>
        /// The model decides which layer owns this one and returns it already as a controller.
        /// </summary>
        public GMRLayer_Controller OwnerLayer()
        {
            return objectModel.OwnerLayer();
        }
        
        /// <summary>
        /// The list is built by the model, and this controller adds no filtering.
        /// </summary>
        public System.Collections.Generic.List<GMRLayer_Controller> GetChildLayers()
        {
            return objectModel.GetChildLayers();
        }
    }
}
