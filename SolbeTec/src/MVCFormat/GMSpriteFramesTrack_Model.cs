/*
 * Holds the data of a sprite-frames track: the id of the sprite it belongs to and its store of
 * keyframes. Both values are read and written through the base model's config-property calls. A
 * write is therefore ignored on a locked or deleted model, and an accepted write raises a change
 * named after the property. The controller and view are created on first access and then reused.
 * Copy and OverwriteWithModel bring both values over from another model of this type. Copy raises
 * events for them, and OverwriteWithModel adds entries to a change list instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{
	#region Model

	/// <summary>
	/// Data of a GMSpriteFramesTrack: the values its controller (GMSpriteFramesTrack_Controller) edits and its view
	/// (GMSpriteFramesTrack_View) shows.
	/// </summary>
	[DataContract]
	public partial class GMSpriteFramesTrack_Model : GMResourceTrack_Model
	{
		/// <summary>
		/// The plain and id constructors stamp this into m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private Guid m_spriteId;
		/// <summary>
		/// GMSprite_Model.SyncSequenceToFrames keeps this at one key per sprite frame, in frame
		/// order.
		/// </summary>
		private KeyframeStore<SpriteFrameKeyframe> m_keyframes;

		/// <summary>
		/// Made on first access by CreateController and kept in m_controller after that. The as
		/// cast gives null if the stored object is of another type.
		/// </summary>
		public new GMSpriteFramesTrack_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMSpriteFramesTrack_Controller; } }
		public new GMSpriteFramesTrack_View view { get { if (m_view == null) { CreateView(); } return m_view as GMSpriteFramesTrack_View; } }

		public new Type parentType { get { return typeof(GMResourceTrack_Model); } }
		public new GMResourceTrack_Model parent { get { return this; } }

		#region Construction
		public GMSpriteFramesTrack_Model() : base()
		{
			m_modelName = "GMSpriteFramesTrack";
			m_mvcversion = LatestMVCVersion;
		}

		public GMSpriteFramesTrack_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMSpriteFramesTrack";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Cloning constructor: the values come through the base call with _cloneModel, and only
		/// the model name is set here.
		/// </summary>
		public GMSpriteFramesTrack_Model(Guid _id, ModelManager _pModelManager, GMSpriteFramesTrack_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMSpriteFramesTrack";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public Guid spriteId
		{
			get { return (Guid)GetConfigProperty("spriteId", m_spriteId); }
			// Does nothing when the model is locked or deleted, or when the value equals the
			// current one. Otherwise it stores through SetConfigProperty and raises a "spriteId"
			// change.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, spriteId)) { SetConfigProperty("spriteId", value, ref m_spriteId); Throw_OnChange("spriteId"); } }
		}

		[DataMember]
		public KeyframeStore<SpriteFrameKeyframe> keyframes
		{
			get { return (KeyframeStore<SpriteFrameKeyframe>)GetConfigProperty("keyframes", m_keyframes); }
			// GMSprite_Model.SyncSequenceToFrames assigns a new or cloned store here rather than
			// editing the current one in place, so its edits pass through this setter.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, keyframes)) { SetConfigProperty("keyframes", value, ref m_keyframes); Throw_OnChange("keyframes"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMSpriteFramesTrack_Model copyModel = _copyModel as GMSpriteFramesTrack_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_spriteId, copyModel.m_spriteId)) { m_spriteId = copyModel.m_spriteId; if (_sendEvents) { Throw_OnChange("spriteId"); } }
				// Plain assignment of the store reference, so both models share one keyframe store
				// afterwards.
				if (!ComparePropertyValue(m_keyframes, copyModel.m_keyframes)) { m_keyframes = copyModel.m_keyframes; if (_sendEvents) { Throw_OnChange("keyframes"); } }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMSpriteFramesTrack_Model copyModel = _copyModel as GMSpriteFramesTrack_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_spriteId, copyModel.m_spriteId)) { m_spriteId = copyModel.m_spriteId; _changeList.Add(new ModelPropertyChange(this, "spriteId")); }
				// Changes are added to _changeList here rather than raised as events.
				if (!ComparePropertyValue(m_keyframes, copyModel.m_keyframes)) { m_keyframes = copyModel.m_keyframes; _changeList.Add(new ModelPropertyChange(this, "keyframes")); }
			}
		}

		/// <summary>
		/// The track adds no sub-models of its own, so the list is exactly what the base collects.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMSpriteFramesTrack_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMSpriteFramesTrack_View)); }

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
		/// Empty: the track has no sub-models to pass the reflected call on to.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Casts the base clone back to this type.
		/// </summary>
		public new GMSpriteFramesTrack_Model Clone() { return (GMSpriteFramesTrack_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
