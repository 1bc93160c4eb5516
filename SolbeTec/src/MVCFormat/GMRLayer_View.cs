/*
 * Gives a read-only picture of the same layer model the controller edits, for code that should
 * observe but not change a layer. Every property is a getter that reads the model behind
 * m_pObject. Sub-layers are turned into views, skipping null entries. There are no setters, lock
 * checks or validation here, so any change has to go through the GMRLayer_Controller linked to the
 * same model.
 */
namespace SolbeTec.MVCFormat
{
    using System;
    using System.Collections.Generic;
    using SolbeTec.MVC;
    #pragma warning disable 108, 114
    using SolbeTec.Resources;
    #pragma warning restore 108, 114
    
    /// <summary>
    /// Read-only counterpart of GMRLayer_Controller. Its property names match the controller's, and
    /// it omits all setters and inspector attributes.
    /// </summary>
    public class GMRLayer_View : SolbeTec.MVC.ViewBase
    {
        /// <summary>
        /// As in the controller, the as cast yields null if m_pObject holds a different model type.
        /// </summary>
        private GMRLayer_Model objectModel 
        {
            get
            {
                return this.m_pObject as GMRLayer_Model;
            }
        }
        
        /// <summary>
        /// Reports the model type this view is built to wrap.
        /// </summary>
        internal override Type ModelType
        {
            get
            {
                return typeof(GMRLayer_Model);
            }
        }
        

        public System.Type parentType
        {
            get
            {
                return typeof(ViewBase);
            }
        }
        
        /// <summary>
        /// Returns this same instance, matching the controller's self-referencing parent.
        /// </summary>
        public ViewBase parent
        {
            get
            {
                return this;
            }
        }
        
                /// <summary>
                /// These getters read the model on every call and cache nothing, so they always
                /// show the latest values written through the controller.
                /// </summary>
                public bool suppressLayerEvents
                {
        
                    get
                    {
                        return objectModel.suppressLayerEvents;
                    }
        
                }
        
            
        
                public bool frozen
                {
        
                    get
                    {
                        return objectModel.frozen;
                    }
        
                }
        
            
        
                public bool hierarchyFrozen
                {
        
                    get
                    {
                        return objectModel.hierarchyFrozen;
                    }
        
                }
        
            
        
                public bool visible
                {
        
                    get
                    {
                        return objectModel.visible;
                    }
        
                }
        
            
        
                public bool inheritVisibility
                {
        
                    get
                    {
                        return objectModel.inheritVisibility;
                    }
        
                }
        
            
        
                public bool hierarchyVisible
                {
        
                    get
                    {
                        return objectModel.hierarchyVisible;
                    }
        
                }
        
            
        
                public int depth
                {
        
                    get
                    {
                        return objectModel.depth;
                    }
        
                }
        
            
        
                public bool userdefined_depth
                {
        
                    get
                    {
                        return objectModel.userdefined_depth;
                    }
        
                }
        
            
        
                public bool inheritLayerDepth
                {
        
                    get
                    {
                        return objectModel.inheritLayerDepth;
                    }
        
                }
        
            
        
                /// <summary>
                /// The model already stores its parent as a view, so no conversion is needed.
                /// </summary>
                public GMRLayer_View parentLayer
                {
        
                    get
                    {
                        return objectModel.parentLayer;
                    }
        
                }
        
            
        
                public bool inheritLayerSettings
                {
        
                    get
                    {
                        return objectModel.inheritLayerSettings;
                    }
        
                }
        
            
        
                public int grid_x
                {
        
                    get
                    {
                        return objectModel.grid_x;
                    }
        
                }
        
            
        
                public int grid_y
                {
        
                    get
                    {
                        return objectModel.grid_y;
                    }
        
                }
        
            
        
                public string name
                {
        
                    get
                    {
                        return objectModel.name;
                    }
        
                }
        
            /// <summary>
            /// A new list on each read: a null model list gives null, null entries are skipped, and
            /// each remaining model is shown through its view.
            /// </summary>
            public List<GMRLayer_View> layers
                {
                    get
                    {
                        if (objectModel.layers == null) return null;
                        List<GMRLayer_View> result = new List<GMRLayer_View>();
                        foreach(GMRLayer_Model pObj in objectModel.layers)
                        {
                            if(pObj != null)
                            {
                                result.Add(pObj.view);
                            }
                        }
                        return result;
                    }
        
                }
        
            
        
                public bool inheritSubLayers
                {
        
                    get
                    {
                        return objectModel.inheritSubLayers;
                    }
        
                }
        
    

        /// <summary>
        /// Hands the model to ViewBase, which stores it as m_pObject.
        /// </summary>
        public GMRLayer_View(GMRLayer_Model _model) : base(_model)
        {
        }
        
        /// <summary>
        /// The typed Clone hides the base method. The result is null if the base clone is not a
        /// GMRLayer_View.
        /// </summary>
        public new GMRLayer_View Clone()
        {
            return base.Clone() as GMRLayer_View;
        }
        
            /// <summary>
            /// Unlike layers, this passes on the model's list of controllers, not views, so a
            /// caller holding only the view can reach objects that can write.
            /// </summary>
            public System.Collections.Generic.List<GMRLayer_Controller> GetChildLayers()
            {
                return objectModel.GetChildLayers();
            }
        
    }
}
