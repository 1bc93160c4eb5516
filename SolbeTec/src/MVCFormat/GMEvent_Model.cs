/*
 * Holds the editable fields of a GMEvent: a DnD flag, two integer codes and a collision object
 * view. Each property setter does nothing while the model is locked or deleted, or when the new
 * value equals the current one. Otherwise it stores the value through SetConfigProperty into its
 * backing field and then raises a change notification under the property's name. Copy and
 * OverwriteWithModel take the same four fields from another model after the base class has copied
 * its own part. Copy raises notifications, while OverwriteWithModel collects them into a list. The
 * controller and view objects are built lazily on first access.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region Model

	/// <summary>
	/// Data of a GMEvent: the values its controller (GMEvent_Controller) edits and its view
	/// (GMEvent_View) shows.
	/// </summary>
	[DataContract]
	public class GMEvent_Model : ModelBase
	{
		/// <summary>
		/// Parsed again on every read rather than cached. Only the first two constructors stamp
		/// this version into the model.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private Boolean m_IsDnD;
		private Int32 m_enumb;
		private Int32 m_eventtype;
		private GMObject_View m_collisionObjectView;

		/// <summary>
		/// Created on first read through CreateController, then cast with "as". The property
		/// returns null if the stored object is not a GMEvent_Controller; the view property works
		/// the same way.
		/// </summary>
		public new GMEvent_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMEvent_Controller; } }
		public new GMEvent_View view { get { if (m_view == null) { CreateView(); } return m_view as GMEvent_View; } }

		/// <summary>
		/// Always reports ModelBase as the parent type and the model itself as the parent.
		/// </summary>
		public Type parentType { get { return typeof(ModelBase); } }
		public ModelBase parent { get { return this; } }

		#region Construction
		public GMEvent_Model() : base()
		{
			m_modelName = "GMEvent";
			m_mvcversion = LatestMVCVersion;
		}

		public GMEvent_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMEvent";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Sets only the model name. Unlike the other two constructors, it does not assign
		/// m_mvcversion.
		/// </summary>
		public GMEvent_Model(Guid _id, ModelManager _pModelManager, GMEvent_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMEvent";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public Boolean IsDnD
		{
			get { return (Boolean)GetConfigProperty("IsDnD", m_IsDnD); }
			// The setter compares against the IsDnD getter, not the raw field. So the value seen
			// through GetConfigProperty decides whether anything is written or announced.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, IsDnD)) { SetConfigProperty("IsDnD", value, ref m_IsDnD); Throw_OnChange("IsDnD"); } }
		}

		[DataMember]
		public Int32 enumb
		{
			get { return (Int32)GetConfigProperty("enumb", m_enumb); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, enumb)) { SetConfigProperty("enumb", value, ref m_enumb); Throw_OnChange("enumb"); } }
		}

		[DataMember]
		public Int32 eventtype
		{
			get { return (Int32)GetConfigProperty("eventtype", m_eventtype); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, eventtype)) { SetConfigProperty("eventtype", value, ref m_eventtype); Throw_OnChange("eventtype"); } }
		}

		[DataMember]
		public GMObject_View collisionObjectView
		{
			get { return (GMObject_View)GetConfigProperty("collisionObjectView", m_collisionObjectView); }
			// ComparePropertyValue decides whether a view counts as equal. Assigning an equal view
			// therefore stores nothing and raises no change.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, collisionObjectView)) { SetConfigProperty("collisionObjectView", value, ref m_collisionObjectView); Throw_OnChange("collisionObjectView"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// The base copy runs first, and only that base part is copied if _copyModel is not a
		/// GMEvent_Model. Each field is written, and announced only if _sendEvents is true, when it
		/// differs from the source. Fields are assigned directly, so the setters' locked and
		/// deleted checks do not apply here.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMEvent_Model copyModel = _copyModel as GMEvent_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_IsDnD, copyModel.m_IsDnD)) { m_IsDnD = copyModel.m_IsDnD; if (_sendEvents) { Throw_OnChange("IsDnD"); } }
				if (!ComparePropertyValue(m_enumb, copyModel.m_enumb)) { m_enumb = copyModel.m_enumb; if (_sendEvents) { Throw_OnChange("enumb"); } }
				if (!ComparePropertyValue(m_eventtype, copyModel.m_eventtype)) { m_eventtype = copyModel.m_eventtype; if (_sendEvents) { Throw_OnChange("eventtype"); } }
				if (!ComparePropertyValue(m_collisionObjectView, copyModel.m_collisionObjectView)) { m_collisionObjectView = copyModel.m_collisionObjectView; if (_sendEvents) { Throw_OnChange("collisionObjectView"); } }
			}
		}

		/// <summary>
		/// Overwrites fields the same way as Copy, but raises no events. Instead it appends one
		/// ModelPropertyChange per changed field to _changeList.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMEvent_Model copyModel = _copyModel as GMEvent_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_IsDnD, copyModel.m_IsDnD)) { m_IsDnD = copyModel.m_IsDnD; _changeList.Add(new ModelPropertyChange(this, "IsDnD")); }
				if (!ComparePropertyValue(m_enumb, copyModel.m_enumb)) { m_enumb = copyModel.m_enumb; _changeList.Add(new ModelPropertyChange(this, "enumb")); }
				if (!ComparePropertyValue(m_eventtype, copyModel.m_eventtype)) { m_eventtype = copyModel.m_eventtype; _changeList.Add(new ModelPropertyChange(this, "eventtype")); }
				if (!ComparePropertyValue(m_collisionObjectView, copyModel.m_collisionObjectView)) { m_collisionObjectView = copyModel.m_collisionObjectView; _changeList.Add(new ModelPropertyChange(this, "collisionObjectView")); }
			}
		}

		/// <summary>
		/// Adds nothing of its own, so the result is the base list unchanged.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMEvent_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMEvent_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			base.DisposeMVCObjectReferences();
		}

		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Left empty, so config calls and deltas go no further than this model.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		public new GMEvent_Model Clone() { return (GMEvent_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
