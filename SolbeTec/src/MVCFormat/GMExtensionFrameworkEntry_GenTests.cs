/*
 * Defines a serialisable model holding two settings, a framework name and a weak-reference flag,
 * plus the controller and view that wrap it. Reads go through GetConfigProperty with the backing
 * field. Writes are accepted only when the model is neither locked nor deleted and the value
 * differs; they are stored through SetConfigProperty and then announced with Throw_OnChange. Copy
 * and OverwriteWithModel move the raw fields from another model of the same type: Copy optionally
 * raises change events, while OverwriteWithModel appends ModelPropertyChange records instead. The
 * controller and view are created lazily on first access.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMExtensionFrameworkEntry_Model : ModelBase {
		/// <summary>
		/// Parsed anew on each access; the first two constructors stamp it into m_mvcversion, but
		/// the cloning constructor does not assign m_mvcversion itself.
		/// </summary>
		static internal MVCVersion LatestMVCVersion => MVCVersion.Parse("1.0");

		public					GMExtensionFrameworkEntry_Model () : base							() { m_modelName = "GMExtensionFrameworkEntry"; m_mvcversion = LatestMVCVersion; }
		public					GMExtensionFrameworkEntry_Model (Guid _id, ModelManager _pModelManager) : base	(_id, _pModelManager) {  m_modelName = "GMExtensionFrameworkEntry"; m_mvcversion = LatestMVCVersion; }
		public					GMExtensionFrameworkEntry_Model (Guid _id, ModelManager _pModelManager, GMExtensionFrameworkEntry_Model _cloneModel) : base (_id, _pModelManager, _cloneModel) { m_modelName = "GMExtensionFrameworkEntry";  }


		//MODEL CREATE/DELETE and OTHER MVC LINK
		public		GMExtensionFrameworkEntry_Controller controller
		{
			get
			{
				// The controller is created on first access by the CreateController override
				// below, and the same instance is reused afterwards.
				if (m_controller == null)
				{
					CreateController();
				}
				return m_controller as GMExtensionFrameworkEntry_Controller;
			}
		}
		public		GMExtensionFrameworkEntry_View view
		{
			get
			{
				if (m_view == null)
				{
					CreateView();
				}
				return m_view as GMExtensionFrameworkEntry_View;
			}
		}

		public		Type parentType { get { return typeof(ModelBase); } }
		public		ModelBase parent { get { return this; } }

		internal			override void PushConfig_Collections(string _configName)	{	base.PushConfig_Collections(_configName);	}
		internal			override void PopConfig_Collections()						{	base.PopConfig_Collections();				}


// PROPERTIES ---------------------------------------------------

//property value declaration
		private string m_frameworkName = "placeholder.framework";

//property declarations
		[DataMember]
		public string frameworkName
		{
			// Passes the property name and the backing field to GetConfigProperty and casts the
			// result back to string.
			get { return (string)GetConfigProperty("frameworkName", m_frameworkName); }
			set
			{
				// Writes to a locked or deleted model are ignored silently.
				if (!m_locked && !m_deleted)
				{
					// Compares against the getter's current value, so assigning an equal value
					// stores nothing and raises no change event.
					if (!ComparePropertyValue(value, frameworkName))
					{
						// The field goes by ref so SetConfigProperty can update it; Throw_OnChange
						// runs only after the store, so listeners see the new value.
						SetConfigProperty("frameworkName", value, ref m_frameworkName);
						Throw_OnChange("frameworkName");
					}
				}
			}
		}

		/// <summary>
		/// Same read and write pattern as frameworkName; its backing field m_weakReference is
		/// declared further down and starts out false.
		/// </summary>
		[DataMember]
		public bool weakReference
		{
			get { return (bool)GetConfigProperty("weakReference", m_weakReference); }
			set
			{
				if (!m_locked && !m_deleted)
				{
					if (!ComparePropertyValue(value, weakReference))
					{
						SetConfigProperty("weakReference", value, ref m_weakReference);
						Throw_OnChange("weakReference");
					}
				}
			}
		}

// COPY/OVERWITE FUNCTIONS ----------------------------------------------------

		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// The base state is copied first, then this type's two fields.
			base.Copy(_copyModel, _sendEvents);

			// If the source is another model type, only the base copy happens.
			GMExtensionFrameworkEntry_Model copyModel = _copyModel as GMExtensionFrameworkEntry_Model;
			if(copyModel!=null)
			{
				// Raw fields are compared here, not the config-resolved getters, and an event
				// fires only for a field that actually changed and only when _sendEvents is true.
				if (m_frameworkName != copyModel.m_frameworkName)
				{
					m_frameworkName = copyModel.m_frameworkName;
					if(_sendEvents) { Throw_OnChange("frameworkName"); }
				}
				if (m_weakReference != copyModel.m_weakReference)
				{
					m_weakReference = copyModel.m_weakReference;
					if(_sendEvents) { Throw_OnChange("weakReference"); }
				}
			} //if(copyModel!=null)
		}//Copy()

		internal override void OverwriteWithModel(ModelBase _copyModel, System.Collections.Generic.List<ModelPropertyChange> _changeList)
		{ 
			// Records changes instead of raising events: if only frameworkName differs, exactly
			// one ModelPropertyChange for "frameworkName" is appended to _changeList.
			base.OverwriteWithModel(_copyModel, _changeList);

			GMExtensionFrameworkEntry_Model copyModel = _copyModel as GMExtensionFrameworkEntry_Model;
			if(copyModel!=null)
			{
				if (m_frameworkName != copyModel.m_frameworkName)
				{
					m_frameworkName = copyModel.m_frameworkName;
					_changeList.Add(new ModelPropertyChange(this,"frameworkName"));
				}
				if (m_weakReference != copyModel.m_weakReference)
				{
					m_weakReference = copyModel.m_weakReference;
					_changeList.Add(new ModelPropertyChange(this,"weakReference"));
				}

			} //if(copyModel!=null)
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			// This model owns no sub-models, so the base list is returned unchanged.
			return base.AllSubMVCModels();
		}

		//ACCESSOR UTILITIES
		protected override void CreateController () { m_controller = CreateAccess(typeof(GMExtensionFrameworkEntry_Controller)); }
		/// <summary>
		/// Used by the lazy view getter above.
		/// </summary>
		protected override void CreateView () { 	m_view = CreateAccess(typeof(GMExtensionFrameworkEntry_View)); }

		/// <summary>
		/// With no sub-model references, the delete, destroy and dispose hooks have nothing to
		/// release.
		/// </summary>
		internal override void DeleteMVCObjectReferences() {}
		internal override void DestroyMVCObjectReferences() {
		}
		internal override void DisposeMVCObjectReferences() {
		}

//Model-Config functions ---------------------------------------------------------------
private bool m_weakReference;
		/// <summary>
		/// This model adds nothing for configuration method calls.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		/// <summary>
		/// With no sub-models, there are no sub-model deltas to add.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		} 
		/// <summary>
		/// Casts the base clone to this type; the result is null if the base returns some other
		/// type.
		/// </summary>
		public GMExtensionFrameworkEntry_Model Clone() { return base.Clone() as GMExtensionFrameworkEntry_Model; }
	} //public class GMExtensionFrameworkEntry_Model : ModelBase


	[SolbeTec.Inspector.Inspectable("GMExtensionFrameworkEntry", null, 3609, IsLocalised = false)]
	public class GMExtensionFrameworkEntry_Controller : ControllerBase
	{		
		/// <summary>
		/// Null if the wrapped object is not a GMExtensionFrameworkEntry_Model, which makes every
		/// accessor below throw.
		/// </summary>
		private GMExtensionFrameworkEntry_Model objectModel => m_pObject as GMExtensionFrameworkEntry_Model;
		internal override Type ModelType { get { return typeof(GMExtensionFrameworkEntry_Model); } }
		public GMExtensionFrameworkEntry_View view => m_pObject.view as GMExtensionFrameworkEntry_View;

		public Type parentType { get { return typeof (ControllerBase); } }
		public ControllerBase parent { get { return this; } }


		[SolbeTec.Inspector.Inspectable("frameworkName", "Inspector_Tooltip_frameworkName", 3638, IsLocalised = false)]
		public string frameworkName
		{
			get { return objectModel.frameworkName; }
			set
			{
				// The controller checks only locked; the model setter also rejects writes once
				// deleted and skips unchanged values.
				if (!objectModel.locked)
				{
					objectModel.frameworkName = value; 
				}
			}
		}

		[SolbeTec.Inspector.Inspectable("weakReference", "Inspector_Tooltip_weakReference", 3648, IsLocalised = false)]
		public bool weakReference
		{
			get { return objectModel.weakReference; }
			set
			{
				if (!objectModel.locked)
				{
					objectModel.weakReference = value; 
				}
			}
		}

		public			GMExtensionFrameworkEntry_Controller (GMExtensionFrameworkEntry_Model _model) : base		(_model) {}
		public new	GMExtensionFrameworkEntry_Controller Clone () { return base.Clone() as GMExtensionFrameworkEntry_Controller; }
	} //class GMExtensionFrameworkEntry_Controller: ControllerBase


	/// <summary>
	/// Read-only wrapper exposing the same two settings as the controller.
	/// </summary>
	public class GMExtensionFrameworkEntry_View : ViewBase
	{
		private GMExtensionFrameworkEntry_Model objectModel => m_pObject as GMExtensionFrameworkEntry_Model;
		internal override Type ModelType { get { return typeof(GMExtensionFrameworkEntry_Model); } }

		public Type parentType { get { return typeof (ViewBase); } }
		public ViewBase parent { get { return this; } }

		public string frameworkName { get { return objectModel.frameworkName; } }
		public bool weakReference { get { return objectModel.weakReference; } }
		/// <summary>
		/// The model is handed to ViewBase, which supplies the m_pObject that the accessors cast.
		/// </summary>
		public		GMExtensionFrameworkEntry_View (GMExtensionFrameworkEntry_Model _model) : base		(_model) {}
		public new	GMExtensionFrameworkEntry_View Clone () { return base.Clone() as GMExtensionFrameworkEntry_View; }
	} //class GMExtensionFrameworkEntry_View: ViewBase
} //namespace
