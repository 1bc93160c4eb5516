/*
 * Base resource model holding only a name, which is read through GetConfigProperty and stored
 * through SetConfigProperty before a change event is raised. It holds no child models, so the
 * lifecycle and config overrides either defer to the base class or do nothing. The user-code
 * methods supply the destination directory and the reported name used by GMResource_Controller and
 * GMResource_View. PatchProperty applies imported texture group numbers after load.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMResource_Model : ModelBase
	{
		/// <summary>
		/// Applies what the GMX importer read once the project has loaded. "textureGroups" (the
		/// texture group numbers read, the first for the default configuration) sets textureGroupId
		/// to the texture group at that place in the main options.
		/// </summary>
		public void PatchProperty(string _property, params object[] _args)
		{
			// Returns without change for any other property name, no arguments, a first argument
			// that is not a List<int>, or an empty list.
			if (_property != "textureGroups" || _args.Length == 0 || !(_args[0] is List<int> groups) || groups.Count == 0)
				return;
			var mainOptions = ResourceManager.RetrieveResourceListByType<GMMainOptions_Controller>();
			// Only the first main options resource found is read; with none, or with no graphics
			// options or texture groups, texGroups stays null and nothing is set.
			var texGroups = mainOptions.Count > 0 ? (ResourceManager.RetrieveResource(mainOptions[0].id) as GMMainOptions_Model)?.graphics_options?.textureGroups : null;
			// The index must lie in range and point at a non-null entry: for groups [2] and three
			// texture groups, textureGroupId gets the third group's id, while groups [3] changes
			// nothing. The property is found by reflection on the runtime type because this class
			// declares none; where it is absent, ?. skips the call.
			if (texGroups != null && groups[0] >= 0 && groups[0] < texGroups.Count && texGroups[groups[0]] != null)
				GetType().GetProperty("textureGroupId")?.SetValue(this, texGroups[groups[0]].id);
		}

		/// <summary>
		/// Stored name, handed to GetConfigProperty and updated by reference through
		/// SetConfigProperty. Copy and OverwriteWithModel compare and copy this field directly, not
		/// the config-resolved value.
		/// </summary>
		private	 string	m_name			  = "";

		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
			
		
		public GMResource_Controller			controller	{ get { if (m_controller == null) { CreateController(); } return m_controller as GMResource_Controller; } }
		public GMResource_View					view		{ get { if (m_view == null)       { CreateView(); } return m_view as GMResource_View; } }
		
		
		public Type						parentType		{ get { return typeof(ModelBase); } }
			
		public ModelBase				parent			{ get { return this; } }

		
		[DataMember]
		public	virtual string		name
													  {
															get
															{
																return (string)GetConfigProperty("name", m_name); 
															}
															set 
															{ 
																// Compares against the getter's config-resolved
																// value, so setting the name already shown for the
																// current config does nothing.
																if (!m_locked && !m_deleted && !ComparePropertyValue(value, name))
                                                                {
                                                                    this.SetConfigProperty<string>("name", value, ref m_name);
                                                                    Throw_OnChange("name");
                                                                }
															} 
													  }
		public GMResource_Model() : base()
		{
			m_modelName = "GMResource";
			
			m_mvcversion = LatestMVCVersion;
		}
		public GMResource_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMResource";
			
			m_mvcversion = LatestMVCVersion;
		}
			
		public GMResource_Model(Guid _id, ModelManager _pModelManager, GMResource_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMResource";
		}

		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			
			GMResource_Model copyModel = _copyModel as GMResource_Model;
			
			if (copyModel != null)
			{
				if (m_name != copyModel.m_name) { m_name = copyModel.m_name; if (_sendEvents) { Throw_OnChange("name"); } }
			}
		}
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			
			GMResource_Model copyModel = _copyModel as GMResource_Model;
			
			if (copyModel != null)
			{
				if (m_name != copyModel.m_name) { m_name = copyModel.m_name; _changeList.Add(new ModelPropertyChange(this, "name")); }
			}
		}
		
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			
			
			return submodels;
		}
		
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMResource_Controller));
		}
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMResource_View));
		}
			

		/// <summary>
		/// No child models are held, so delete, destroy and dispose have nothing to pass on.
		/// </summary>
		internal override void	DeleteMVCObjectReferences()
		{
		
			 
		}
		internal override void	DestroyMVCObjectReferences()
		{
		
			 
		}
		internal override void	DisposeMVCObjectReferences()
		{
		
			 
		}
        		
		internal override void	PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
			
			 
		}
		
		internal override void	PopConfig_Collections()
		{
			
			 
			base.PopConfig_Collections();
		}
		
		
		/// <summary>
		/// Nothing to forward to: this model has no child models on which to invoke config methods.
		/// </summary>
		protected override void	MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		
			 
		}

		protected override void	AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		
			 
		}

		public new GMResource_Model Clone()
		{
			return (GMResource_Model)base.Clone();
		}


		# region User Code
		public string resourceDirectory()
		{
			// ResourceManager works out the directory from this model.
			return ResourceManager.GetDestDirectory( this );
		}

		public virtual string resourceName()
		{
			// Virtual so subclasses can report a different name; the controller and view both call
			// through here.
			return name;
		}
		# endregion
	}
}
