/*
 * Defines a text style model that holds a font Guid, a 32-bit bgra value and a list of child glyph
 * models, together with its controller and view. Scalar properties read through GetConfigProperty
 * and write through SetConfigProperty, then raise Throw_OnChange. Setters ignore writes while the
 * model is locked or deleted. Most overrides walk the glyph list, skipping null entries, and
 * forward copy, overwrite, registration, dirty flags, config deltas, delete, destroy, dispose and
 * finalise to each child. The controller and view convert the glyph models into their controllers
 * or views, and the controller setter maps controllers back to models by id through the
 * ModelManager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Runtime.Serialization;

using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    [DataContract]
    public class GMVectorTextStyle_Model : ModelBase
    {
		/// <summary>
		/// Parses "1.0" on every access; the id and default constructors store the result in
		/// m_mvcversion.
		/// </summary>
		internal static MVCVersion LatestMVCVersion {
			get { return MVCVersion.Parse("1.0"); }
		}
			
        // Properties
        private Guid	m_fontId	= new Guid();
        private UInt32	m_bgra;
        private List<GMVectorGlyph_Model> m_glyphs;
        
        // Interface Properties
        public new GMVectorTextStyle_Controller controller
        {
            // The controller is created lazily on first access, and the 'as' cast returns null if
            // CreateController stored a different type.
            get {
                if ( m_controller == null ) CreateController();
                return m_controller as GMVectorTextStyle_Controller;
            }
        }
        
        public new GMVectorTextStyle_View view
        {
            get {
                if ( m_view == null ) CreateView();
                return m_view as GMVectorTextStyle_View;
            }
        }
        public Type parentType
        {
            get { return typeof(ModelBase); }
        }
        public ModelBase parent
        {
            get { return this; }
        }
		
		[DataMember]
		public Guid fontId
        {
            // The backing field is passed as the second argument to GetConfigProperty and the
            // result is unboxed, so a non-Guid value would throw InvalidCastException.
            get { return (Guid)GetConfigProperty("fontId",m_fontId); }
            set
            {
                // The lock and deleted check runs before the comparison, so a blocked write never
                // reaches ComparePropertyValue.
                if (m_locked || m_deleted)
                    return ;

                // The new value is compared with the getter's result rather than the raw field, so
                // assigning the current value raises no change event.
                if(!ComparePropertyValue(value,fontId)) {
                    SetConfigProperty<Guid>("fontId",value,ref m_fontId);
                    Throw_OnChange("fontId");
                }
            }
        }
		
		[DataMember]
		public UInt32 bgra
        {
            get { return (UInt32)GetConfigProperty("bgra",m_bgra); }
            set
            {
                if (m_locked || m_deleted)
                    return ;

                if(!ComparePropertyValue(value,bgra)) {
                    SetConfigProperty<UInt32>("bgra",value,ref m_bgra);
                    Throw_OnChange("bgra");
                }
            }
        }
		
		[DataMember]
		public List<GMVectorGlyph_Model> glyphs
        {
            // Unlike fontId and bgra, the setter does no equality check, so every assignment,
            // including the same list, raises a "glyphs" change.
            get { return (List<GMVectorGlyph_Model>)GetConfigProperty("glyphs",m_glyphs); }
            set
            {
                if (m_locked || m_deleted)
                    return ;

				SetConfigProperty<List<GMVectorGlyph_Model>>("glyphs",value,ref m_glyphs);
				Throw_OnChange("glyphs");
            }
        }
        

		public GMVectorTextStyle_Model()
        {
            m_modelName = "GMVectorTextStyle";
            m_mvcversion = LatestMVCVersion;
        }

        public GMVectorTextStyle_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            // Initialise the name for this ModelType
            m_modelName = "GMVectorTextStyle";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// The clone constructor does not assign m_mvcversion, unlike the other two constructors.
        /// </summary>
        public GMVectorTextStyle_Model(Guid _id, ModelManager _pModelManager, GMVectorTextStyle_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            // Initialise the name for this ModelType
            m_modelName = "GMVectorTextStyle";
        }
        
        
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            // Base fields are copied first. If _copyModel is not a GMVectorTextStyle_Model, only
            // that base copy happens.
            base.Copy(_copyModel, _sendEvents);

            GMVectorTextStyle_Model pCopyModel = _copyModel as GMVectorTextStyle_Model;
            if (pCopyModel != null)
            {
                // Copy all creator properties
				if(m_fontId != pCopyModel.m_fontId) {
					m_fontId = pCopyModel.m_fontId;
				    if (_sendEvents) {
                		Throw_OnChange("fontId"); 
                	}
				}
				
				if(m_bgra != pCopyModel.m_bgra) {
					m_bgra = pCopyModel.m_bgra;
				    if (_sendEvents) {
                		Throw_OnChange("bgra"); 
                	}
				}
				
				// Each glyph is replaced by its own Clone, so this model never shares glyph
				// instances with the source, and null entries stay null. The "glyphs" event fires
				// whenever _sendEvents is true, even if nothing changed.
				m_glyphs = pCopyModel.m_glyphs != null ? new List<GMVectorGlyph_Model>(pCopyModel.m_glyphs) : null;
				        if (m_glyphs != null)
		        {
		            List<GMVectorGlyph_Model> listCopy = new List<GMVectorGlyph_Model>(m_glyphs);
		            for (Int32 i = 0; i < listCopy.Count; i++)
		            {
		                m_glyphs[i] = m_glyphs[i] != null ? m_glyphs[i].Clone() : null;
		            }
		        }
		        if (_sendEvents)
		        {
		            Throw_OnChange("glyphs"); 
		        }
				
            }
        }
        
        
        /// <summary>
        /// Differences are recorded in _changeList instead of raising events, and the fields are
        /// assigned directly, so the lock and deleted checks in the setters do not apply.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMVectorTextStyle_Model pCopyModel = _copyModel as GMVectorTextStyle_Model;
            if (pCopyModel != null)
            {
                // Overwrite all creator properties
                if (m_fontId != pCopyModel.m_fontId)
                {
                    m_fontId = pCopyModel.m_fontId;
                    _changeList.Add(new ModelPropertyChange(this, "fontId"));
                }
                if (m_bgra != pCopyModel.m_bgra)
                {
                    m_bgra = pCopyModel.m_bgra;
                    _changeList.Add(new ModelPropertyChange(this, "bgra"));
                }

                // A null source list clears this model's glyphs outright.
                if (pCopyModel.m_glyphs == null)
                {
                    m_glyphs = null;
                }
                else
                {
                    // reuse child models where possible (to maximise UI integrity)
                    var newList = new List<GMVectorGlyph_Model>(pCopyModel.m_glyphs.Count);
                    foreach (var newModel in pCopyModel.m_glyphs)
                    {
                        // Find a child model that already exists in the model with matching ID to the new child model from the new list of child model types
                        GMVectorGlyph_Model model = m_glyphs != null ? m_glyphs.Find(_model => _model.id == newModel.id) : null;

                        if (model != null)
                        {
							// Found a matching child model node, overwrite it's properties and moved it across (to maximise UI integrity)
							model.OverwriteWithModel(newModel, _changeList);
							newList.Add(model);
                        }
                        else
                        {
							// no matching instance of model found, so it's a newly created instance, so add it to the new list
                            newList.Add(newModel);
                        }
                    }
                    
                    m_glyphs = newList;
                }
                // Recorded unconditionally, even when the glyph list ends up identical.
                _changeList.Add(new ModelPropertyChange(this, "glyphs"));
                
            }
        }

        /// <summary>
        /// Flattens the subtree depth-first, adding each glyph immediately followed by its own
        /// descendants after the base list.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            var allModels = base.AllSubMVCModels();
            
			if (m_glyphs != null) {
				foreach (var model in m_glyphs)
                {
					if (model != null) {
						allModels.Add(model);
						allModels.AddRange(model.AllSubMVCModels());
	                }
				}	
			}
            
			return allModels;
        }
		
		
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMVectorTextStyle_Controller));
        }

        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMVectorTextStyle_View));
        }
		
        /// <summary>
        /// Walks m_glyphs directly, whereas destroy and dispose walk a copied list, so entries
        /// removed from m_glyphs during those two loops do not break enumeration.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
			if (m_glyphs != null) {
				foreach (var model in m_glyphs)
                {
					if (model != null) {
						model.Delete();
	                }
				}	
			}
        }

        internal override void DestroyMVCObjectReferences()
        {
			if (m_glyphs != null) {
				foreach (var model in new List<GMVectorGlyph_Model>(m_glyphs))
                {
					if (model != null) {
						model.Destroy();
	                }
				}	
			}
        }
        
        internal override void DisposeMVCObjectReferences()
        {
			if (m_glyphs != null) {
				foreach (var model in new List<GMVectorGlyph_Model>(m_glyphs))
                {
					if (model != null) {
						model.Dispose();
	                }
				}	
			}
        }

        /// <summary>
        /// Returns either an empty list or ["glyphs"], depending on whether ListHasDeltaChanges
        /// reports changes for that config name.
        /// </summary>
        protected override List<String> CollectionsWithDeltaChanges(String _configName)
        {
          	List<String> collectionsWithDeltaChanges = new List<String>();
          	if (ListHasDeltaChanges(glyphs, _configName))
            {
               collectionsWithDeltaChanges.Add("glyphs");
            }
            return collectionsWithDeltaChanges;
        }

        /// <summary>
        /// Glyph list changes for the named config are restored before the base push, and only when
        /// a delta for that config exists.
        /// </summary>
        internal override void PushConfig_Collections(String _configName)
        {
            ConfigDelta configDelta = null;
            if (ConfigDeltas.TryGetValue(_configName, out configDelta))
            {
                  configDelta.RestoreListChanges(glyphs, "glyphs");
            }
            base.PushConfig_Collections(_configName);
        }

        /// <summary>
        /// On an empty stack the method returns before the base call as well.
        /// </summary>
        internal override void PopConfig_Collections()
        {
            if (ConfigStack.Count == 0)
                return;
            // Pops and pushes back the same delta, in effect a peek, so the current list changes
            // are recorded into the top delta while the stack depth is unchanged.
            ConfigDelta configDelta = ConfigStack.Pop();
            configDelta.EnumerateListChanges(glyphs, "glyphs");
            ConfigStack.Push(configDelta);
            base.PopConfig_Collections();
        }
		
        /// <summary>
        /// Invokes the same reflected method, with the same parameters, on each non-null glyph.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
            if (glyphs != null) {
                foreach (var owner in glyphs)
                {
                    if (owner != null) _method.Invoke(owner, _params);
                }
            }
        }

        protected override void AddSubMVCDeltas(Dictionary<String, Dictionary<Guid, ConfigDelta>> _configDeltas) 
        {
            if (glyphs != null) {
                foreach (var owner in glyphs)
			    {
                    if (owner != null) owner.AbsorbConfigDeltas(_configDeltas);
			    }
            }
        }

        /// <summary>
        /// Stops at the first dirty glyph and returns true; base.CheckSubMVCDirty is consulted only
        /// when no glyph is dirty.
        /// </summary>
        protected override Boolean CheckSubMVCDirty()
        {
			if (m_glyphs != null) {
				foreach (var model in m_glyphs)
                {
					if (model != null && model.CheckDirty())
                        return true;
				}	
			}

            return base.CheckSubMVCDirty();
        }
        /// <summary>
        /// Passes true as the second argument to each glyph's SetDirty before the base call.
        /// </summary>
        protected override void SetSubMVCDirty(Boolean _dirty)
        {
			if (m_glyphs != null) {
				foreach (var model in m_glyphs)
                {
					if (model != null)
                        model.SetDirty(_dirty, true);
				}	
			}            

            base.SetSubMVCDirty(_dirty);
        }
		
        /// <summary>
        /// Each glyph is registered before its own children, and the base registration runs last.
        /// </summary>
        public override void RegisterSubMVCModels()
        {
			if (m_glyphs != null) {
				foreach (var model in m_glyphs)
                {
					if (model != null) {
	                    ModelManager.RegisterObject(model);
	                    model.RegisterSubMVCModels();
					}
				}	
			}
			
            base.RegisterSubMVCModels();
        }
        internal override void ReregisterSubMVCModels()
        {
			if (m_glyphs != null) {
				foreach (var model in m_glyphs)
                {
					if (model != null) {
	                    ModelManager.ReregisterObject(model);
	                    model.ReregisterSubMVCModels();
					}
				}	
			}
			
            base.ReregisterSubMVCModels();
        }
        /// <summary>
        /// Reads the glyphs property, the config-resolved list, rather than the m_glyphs field used
        /// by most other traversals.
        /// </summary>
        protected override void ClearSubMVCConfigDeltas(String _config)
        {
			if (glyphs != null) {
				foreach (var model in glyphs)
                {
					if (model != null) {
	                    model.ClearConfigDelta(_config);
					}
				}	
			}
            base.ClearSubMVCConfigDeltas(_config);
        }

        public override void Finalise()
        {
			if (m_glyphs != null) {
				foreach (var model in m_glyphs)
                {
					if (model != null) {
						model.Finalise();
					}
				}	
			}
			base.Finalise();
        }
		
		public new GMVectorTextStyle_Model Clone()
		{
			return (GMVectorTextStyle_Model) base.Clone();
		}
    }

    [Inspectable("GMVectorTextStyle", null, IsLocalised = false)]
    public class GMVectorTextStyle_Controller : ControllerBase
    {
        private GMVectorTextStyle_Model objectModel
        {
            get { return m_pObject as GMVectorTextStyle_Model; }
        }
        
        internal override Type ModelType
        {
            get { return typeof(GMVectorTextStyle_Model) ; }
        }
        
        public new GMVectorTextStyle_View view
        {
            get { return m_pObject.view as GMVectorTextStyle_View; }
        }

        public Type parentType
        {
            get { return typeof(ControllerBase); }
        }
        public ControllerBase parent
        {
            get { return this; }
        }
        
        [Inspectable("fontId", "Inspector_Tooltip_fontId", IsLocalised = false)]
        public System.Guid fontId
        {
            get { return objectModel.fontId; }
            set { if (!objectModel.locked) { objectModel.fontId = value; } }
        }
        
        [Inspectable("bgra", "Inspector_Tooltip_bgra", IsLocalised = false)]
		public UInt32 bgra
        {
            get { return objectModel.bgra; }
            set { if (!objectModel.locked) { objectModel.bgra = value; } }
        }
        
        /// <summary>
        /// The getter builds a new list on each call and skips null models, so indices can differ
        /// from the model's own list. The setter resolves each controller back to its model by id
        /// through the ModelManager and replaces the whole model list.
        /// </summary>
        [Inspectable("glyphs", "Inspector_Tooltip_glyphs", IsLocalised = false)]
        public List<GMVectorGlyph_Controller> glyphs
        {
            get { 
				if (objectModel.glyphs == null) {
					return null;
				}

				List<GMVectorGlyph_Controller> returnList = new List<GMVectorGlyph_Controller>();
				foreach (var model in objectModel.glyphs) {
					if (model != null) {
						returnList.Add(model.controller);
					}
				}

				return returnList;
			}
            set { 
				// Checks only locked; the model setter additionally ignores the write when the
				// model is deleted.
				if (!objectModel.locked) {
					if (value == null) {
						// Assigning null here clears the model's glyphs rather than leaving them
						// unchanged.
						objectModel.glyphs = null;
						return;
					}

					List<GMVectorGlyph_Model> newModelList = new List<GMVectorGlyph_Model>();
					foreach (GMVectorGlyph_Controller subMVC in value) {
						newModelList.Add(m_pObject.ModelManager.FindObject<GMVectorGlyph_Model>(subMVC.id));
					}

					objectModel.glyphs = newModelList;
				}
			}
        }
        
        public GMVectorTextStyle_Controller(GMVectorTextStyle_Model _model)
            : base(_model)
        {}

		public new GMVectorTextStyle_Controller Clone()
        {
            return (GMVectorTextStyle_Controller) base.Clone();
        }
	}

    public class GMVectorTextStyle_View : ViewBase
    {
        private GMVectorTextStyle_Model objectModel
        {
            get { return m_pObject as GMVectorTextStyle_Model; }
        }
        
        internal override Type ModelType
        {
            get { return typeof(GMVectorTextStyle_Model) ; }
        }
        

        public Type parentType
        {
            get { return typeof(ViewBase); }
        }
        public ViewBase parent
        {
            get { return this; }
        }
        
        public System.Guid fontId
        {
            get { return objectModel.fontId; }
        }
        
		public UInt32 bgra
        {
            get { return objectModel.bgra; }
        }
        
        /// <summary>
        /// Returns a new list of glyph views on each call, with null models left out; null is
        /// returned when the model has no list at all.
        /// </summary>
        public List<GMVectorGlyph_View> glyphs
        {
            get { 
				if (objectModel.glyphs == null) {
					return null;
				}
				
				List<GMVectorGlyph_View> returnList = new List<GMVectorGlyph_View>();
				foreach (var model in objectModel.glyphs) {
					if (model != null) {
						returnList.Add(model.view);
					}
				}
				
				return returnList;
			}
        }
        
        public GMVectorTextStyle_View(GMVectorTextStyle_Model _model)
            : base(_model)
        {}

		public new GMVectorTextStyle_View Clone()
        {
            return (GMVectorTextStyle_View) base.Clone();
        }
	}
}
