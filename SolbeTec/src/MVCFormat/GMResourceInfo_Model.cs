/*
 * Holds the record describing one project resource: its path relative to the project file, a type
 * hint, the configurations it was created for and two config-delta lists. It also holds an
 * optional child model in m_resource, which is not a data member. Setters ignore writes while the
 * model is locked or deleted; otherwise they mark it Dirty and raise a change event named after
 * the property. Registration, finalising, config forwarding and deletion are passed on to
 * m_resource. After deserialization, OnDeserialize and FixDeprecatedValues bring defaults and
 * older data into the current shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMResourceInfo_Model : ModelBase
	{
		/// <summary>
		/// Owned child model. Delete, destroy, dispose, registration and finalising are forwarded
		/// to it, and AllSubMVCModels lists it along with its descendants. It has no DataMember
		/// attribute.
		/// </summary>
		private ModelBase	m_resource;
		private	 string	m_resourcePath	  = "";
		private	 string	m_resourceType	  = "";
		/// <summary>
		/// New models start with the single configuration "default"; OnDeserialize restores the
		/// same list when deserialization leaves it null.
		/// </summary>
		private	 List<string>	m_resourceCreationConfigs	  = new List<string>() { "default" } ;
		private	 List<string>	m_configDeltas	  = new List<string>();
		private	 List<string>	m_configDeltaFiles	  = new List<string>();

		/// <summary>
		/// Parsed on every read; the first two constructors stamp it on new models.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
			
		
		/// <summary>
		/// Created on first access and cached in m_controller; view works the same way through
		/// m_view.
		/// </summary>
		public GMResourceInfo_Controller			controller	{ get { if (m_controller == null) { CreateController(); } return m_controller as GMResourceInfo_Controller; } }
		public GMResourceInfo_View					view		{ get { if (m_view == null)       { CreateView(); } return m_view as GMResourceInfo_View; } }
		
		
		public Type						parentType		{ get { return typeof(ModelBase); } }
			
		public ModelBase				parent			{ get { return this; } }
		/// <summary>
		/// An equal value per ComparePropertyValue, or a locked or deleted model, leaves the field
		/// as it is and raises no event.
		/// </summary>
		public	ModelBase		resource	{ get { return m_resource; } set { if ( !m_locked && !m_deleted && !ComparePropertyValue(value, resource) ) { m_resource = value; Dirty = true; Throw_OnChange("resource"); } } }

		
		[DataMember]
        public	string		resourcePath// The relative path from it's project file
													  {
															get
															{
																return m_resourcePath; 
															}
															set 
															{ 
																if (!m_locked && !m_deleted && !ComparePropertyValue(value, resourcePath) && !m_locked && !m_deleted && !ComparePropertyValue(value, resourcePath))
                                                                {
																	// Backslashes become the platform separator:
																	// "sprites\\spr_a" stays as is on Windows and
																	// becomes "sprites/spr_a" where the separator is
																	// '/'. The value must not be null, since Replace is
																	// called on it.
																	m_resourcePath = value.Replace('\\', Path.DirectorySeparatorChar);
																	Dirty = true;
                                                                    Throw_OnChange("resourcePath");
                                                                }
															} 
													  }
		[DataMember]
        public	string		resourceType// A hint to what type of resource this is
													  {
															get
															{
																return m_resourceType; 
															}
															set 
															{ 
																if (!m_locked && !m_deleted && !ComparePropertyValue(value, resourceType))
                                                                {
                                                                    // Stored verbatim, unlike resourcePath.
                                                                    m_resourceType = value; Dirty = true;
                                                                    Throw_OnChange("resourceType");
                                                                }
															} 
													  }
		[DataMember]
        public	List<string>		resourceCreationConfigs
													  {
															get
															{
																return m_resourceCreationConfigs; 
															}
															set 
															{ 
																// The list setters skip ComparePropertyValue, so
																// assigning any list, even the current one, marks
																// Dirty and raises the event. Changing the returned
																// list in place does neither.
																if ( !m_locked && !m_deleted )
                                                                {
                                                                    m_resourceCreationConfigs = value; Dirty = true;
                                                                    Throw_OnChange("resourceCreationConfigs");
                                                                }
															} 
													  }
		[DataMember]
		public	List<string>		configDeltas
													  {
															get
															{
																return m_configDeltas; 
															}
															set 
															{ 
																if ( !m_locked && !m_deleted )
                                                                {
                                                                    m_configDeltas = value; Dirty = true;
                                                                    Throw_OnChange("configDeltas");
                                                                }
															} 
													  }
		[DataMember]
        public	List<string>		configDeltaFiles// The real file paths of all the configs we should be applying here.
													  {
															get
															{
																return m_configDeltaFiles; 
															}
															set 
															{ 
																if ( !m_locked && !m_deleted )
                                                                {
                                                                    m_configDeltaFiles = value; Dirty = true;
                                                                    Throw_OnChange("configDeltaFiles");
                                                                }
															} 
													  }
		public GMResourceInfo_Model() : base()
		{
			m_modelName = "GMResourceInfo";
			
			m_mvcversion = LatestMVCVersion;
		}
		public GMResourceInfo_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMResourceInfo";
			
			m_mvcversion = LatestMVCVersion;
		}
			
		public GMResourceInfo_Model(Guid _id, ModelManager _pModelManager, GMResourceInfo_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMResourceInfo";
		}

		/// <summary>
		/// The strings change and notify only when they differ. Each list is replaced by a fresh
		/// copy, or by null if the source holds null, and notifies whenever _sendEvents is true.
		/// m_resource is not touched.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			
			GMResourceInfo_Model copyModel = _copyModel as GMResourceInfo_Model;
			
			if (copyModel != null)
			{
				if (m_resourcePath != copyModel.m_resourcePath) { m_resourcePath = copyModel.m_resourcePath; if (_sendEvents) { Throw_OnChange("resourcePath"); } }
				if (m_resourceType != copyModel.m_resourceType) { m_resourceType = copyModel.m_resourceType; if (_sendEvents) { Throw_OnChange("resourceType"); } }
				m_resourceCreationConfigs = (copyModel.m_resourceCreationConfigs != null ? new List<string>(copyModel.m_resourceCreationConfigs) : null); if (_sendEvents) { Throw_OnChange("resourceCreationConfigs"); }
				m_configDeltas = (copyModel.m_configDeltas != null ? new List<string>(copyModel.m_configDeltas) : null); if (_sendEvents) { Throw_OnChange("configDeltas"); }
				m_configDeltaFiles = (copyModel.m_configDeltaFiles != null ? new List<string>(copyModel.m_configDeltaFiles) : null); if (_sendEvents) { Throw_OnChange("configDeltaFiles"); }
			}
		}
		/// <summary>
		/// Works like Copy but records a ModelPropertyChange instead of raising an event; every
		/// call adds the three list entries even when the lists already match.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			
			GMResourceInfo_Model copyModel = _copyModel as GMResourceInfo_Model;
			
			if (copyModel != null)
			{
				if (m_resourcePath != copyModel.m_resourcePath) { m_resourcePath = copyModel.m_resourcePath; _changeList.Add(new ModelPropertyChange(this, "resourcePath")); }
				if (m_resourceType != copyModel.m_resourceType) { m_resourceType = copyModel.m_resourceType; _changeList.Add(new ModelPropertyChange(this, "resourceType")); }
				m_resourceCreationConfigs = (copyModel.m_resourceCreationConfigs != null ? new List<string>(copyModel.m_resourceCreationConfigs) : null); _changeList.Add(new ModelPropertyChange(this, "resourceCreationConfigs"));
				m_configDeltas = (copyModel.m_configDeltas != null ? new List<string>(copyModel.m_configDeltas) : null); _changeList.Add(new ModelPropertyChange(this, "configDeltas"));
				m_configDeltaFiles = (copyModel.m_configDeltaFiles != null ? new List<string>(copyModel.m_configDeltaFiles) : null); _changeList.Add(new ModelPropertyChange(this, "configDeltaFiles"));
			}
		}
		
		/// <summary>
		/// Appends the child, then the child's own descendants, after the base list; with no child
		/// the base list is returned as built.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			
			if (m_resource != null)
			{
				submodels.Add(m_resource);
				submodels.AddRange(m_resource.AllSubMVCModels());
			}
			return submodels;
		}
		
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMResourceInfo_Controller));
		}
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMResourceInfo_View));
		}
			

		/// <summary>
		/// Passes deletion on to the child; with no child nothing happens.
		/// </summary>
		internal override void	DeleteMVCObjectReferences()
		{
			if ( m_resource != null )
			{
				m_resource.Delete();
			}
		}
		internal override void	DestroyMVCObjectReferences()
		{
			if ( m_resource != null )
			{
				m_resource.Destroy();
			}
		}
		internal override void	DisposeMVCObjectReferences()
		{
			if ( m_resource != null )
			{
				m_resource.Dispose();
			}
		}
        		
		/// <summary>
		/// Restores the three lists from the named config's stored delta before the base push runs;
		/// a config with no stored delta leaves them unchanged.
		/// </summary>
		internal override void	PushConfig_Collections(string _configName)
		{
			ConfigDelta configDelta;
			if (ConfigDeltas.TryGetValue(_configName, out configDelta))
			{
				 configDelta.RestoreListChanges(resourceCreationConfigs, "resourceCreationConfigs");
				 configDelta.RestoreListChanges(configDeltas, "configDeltas");
				 configDelta.RestoreListChanges(configDeltaFiles, "configDeltaFiles");
			}
			
			base.PushConfig_Collections(_configName);
		}
		
		internal override void	PopConfig_Collections()
		{
			// With no pushed config there is nothing to record, and the base pop is skipped as
			// well.
			if (ConfigStack.Count == 0)
             {
                return;
             }
             
			// The top delta is popped only to reach it. It records the current list contents and
			// is pushed back, so the base pop still finds it on top.
			ConfigDelta pop = ConfigStack.Pop();
			
			 pop.EnumerateListChanges(resourceCreationConfigs, "resourceCreationConfigs");
			 pop.EnumerateListChanges(configDeltas, "configDeltas");
			 pop.EnumerateListChanges(configDeltaFiles, "configDeltaFiles");
	         
			ConfigStack.Push(pop);
			
			base.PopConfig_Collections();
		}
		
		
		/// <summary>
		/// Invokes the given config method on the child by reflection with the same arguments; with
		/// no child nothing runs. Exceptions thrown by the method arrive wrapped in
		/// TargetInvocationException.
		/// </summary>
		protected override void	MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		
			if ( resource != null )
			{
				_method.Invoke(resource, _params );
			}
		}

		protected override void	AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		
			if ( resource != null )
			{
				// The child merges its own deltas into the shared dictionary passed down from the
				// caller.
				resource.AbsorbConfigDeltas( _configDeltas );
			}
		}
		protected override bool CheckSubMVCDirty()
		{
			// The result comes only from the base check; the child's dirty state is not consulted
			// here.
			bool	childDirty = false; 
			
			
			return childDirty || base.CheckSubMVCDirty();
		}
		protected override void SetSubMVCDirty(bool _dirty)
		{
		
			base.SetSubMVCDirty(_dirty);
		}
        public override void RegisterSubMVCModels()
        {
            if ( m_resource != null )
            {
                // The child is registered before its own children and before the base registration
                // runs.
                ModelManager.RegisterObject(m_resource); 
				m_resource.RegisterSubMVCModels();
			}
            
			
			base.RegisterSubMVCModels();
        }
		
        internal override void ReregisterSubMVCModels()
        {
            if ( m_resource != null )
            {
                ModelManager.ReregisterObject(m_resource); 
				m_resource.ReregisterSubMVCModels();
			}
            
			
			base.ReregisterSubMVCModels();
        }
		
		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if ( resource != null )
			{
				// Clears the named config's delta on the child first, then on this model through
				// the base.
				resource.ClearConfigDelta(_config);
			}
			
			
			base.ClearSubMVCConfigDeltas(_config);
		}
			
		public override void Finalise()
		{
			if ( m_resource != null )
			{
				// The child is finalised before this model.
				m_resource.Finalise();
			}
			
			
			base.Finalise();
		}

		
		public override void FixDeprecatedValues()
		{
			// Data written with the older single-string resourceCreationConfig field is read
			// through OriginalFormat and turned into a one-item list, so a saved "default" becomes
			// ["default"]. This goes through the setter, so a locked or deleted model keeps its
			// list.
			if (HasExtensionData("resourceCreationConfig"))
            {
				OriginalFormat extended = ParseExtensionData(typeof(OriginalFormat), GetType()) as OriginalFormat;
				resourceCreationConfigs = new List<string>() { extended.resourceCreationConfig };
            }
			
			base.FixDeprecatedValues();
		}
		
		public new GMResourceInfo_Model Clone()
		{
			return (GMResourceInfo_Model)base.Clone();
		}


		public override bool OnDeserialize()
        {
			// DataContractSerializer does not run field initializers, so a member absent from the
			// data leaves its field null. Each null list gets the same default as a new model,
			// through setters that do nothing on a locked or deleted model.
			if (resourceCreationConfigs == null)
            {
                resourceCreationConfigs = new List<string>() { "default" };
            }
			
			if (configDeltas == null)
            {
                configDeltas = new List<string>();
            }

			if (configDeltaFiles == null)
            {
                configDeltaFiles = new List<string>();
            }
			
			// A blank name, whitespace included, falls back to the type's model name.
			if (string.IsNullOrWhiteSpace(modelName))
             {
                modelName = "GMResourceInfo";
             }
			 
			return base.OnDeserialize();
        }
		
        /// <summary>
        /// Shape of the older data, used only by FixDeprecatedValues to read the single
        /// resourceCreationConfig value.
        /// </summary>
        [DataContract]
        internal class OriginalFormat
        {
            [DataMember]
            internal string resourceCreationConfig { get; set; }
        }
	}
}
