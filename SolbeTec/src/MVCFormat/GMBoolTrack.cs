/*
 * Defines a boolean keyframe track as a model and controller pair. The model owns a KeyframeStore
 * of BoolKeyframe entries and answers keyframe queries itself, and the controller forwards each of
 * its keyframe calls and its keyframes property to the model it wraps. The model creates its
 * controller and view lazily, on the first read of the matching property. Edits that go through
 * the keyframes setter are subject to the model's lock and deleted checks. OverwriteWithModel
 * instead writes the field directly and reports the change in a list rather than raising an event.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;
using SolbeTec.GUI.Gadgets.Sequences;

namespace SolbeTec.MVCFormat
{
	#region ModelsSpecific
	#endregion
	#region ModelsSpecificCode
	#endregion

	#region GMBoolTrack_Model
	/// <summary>
	/// The model is serialized through the [DataMember] keyframes property. Only the clone
	/// constructor leaves the store and version to the base constructor.
	/// </summary>
	[DataContract]
	public class GMBoolTrack_Model : GMParameterTrack_Model
	{
	#region static_members
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
	#endregion

	#region member_variables
		/// <summary>
		/// This is the backing store for keyframes. The property reads it through GetConfigProperty
		/// and writes it through SetConfigProperty, but OverwriteWithModel assigns it directly.
		/// </summary>
		private KeyframeStore<BoolKeyframe> m_keyframes;

	#endregion

	#region constructors
		public GMBoolTrack_Model() : base()
		{
			m_modelName = "GMBoolTrack";
			m_mvcversion = LatestMVCVersion;
			displayName = "Track_Bool";
			// The store is assigned through the setter, so the lock and deleted checks and the
			// keyframes change event apply even during construction.
			keyframes = new KeyframeStore<BoolKeyframe>();
		}

		public GMBoolTrack_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMBoolTrack";
			m_mvcversion = LatestMVCVersion;
			displayName = "Track_Bool";
			keyframes = new KeyframeStore<BoolKeyframe>();
		}

		/// <summary>
		/// Only the model name is set here, so the store and version come from whatever the base
		/// clone constructor establishes.
		/// </summary>
		public GMBoolTrack_Model(Guid _id, ModelManager _pModelManager, GMBoolTrack_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMBoolTrack";
		}
	#endregion

	#region base_setters_and_getters
		override public void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base state is copied first. The keyframe step runs only when the source is also a
			// GMBoolTrack_Model and holds a different store reference.
			base.Copy(_copyModel, _sendEvents);
			GMBoolTrack_Model src = _copyModel as GMBoolTrack_Model;
			if (src != null)
			{
				if (m_keyframes != src.m_keyframes)
				{
					// A new store is built from the source's store instead of sharing it. The
					// setter already raises a keyframes change on an unlocked, undeleted model, so
					// with _sendEvents the event fires a second time.
					keyframes = new KeyframeStore<BoolKeyframe>(src.m_keyframes);
				if (_sendEvents)
				{		Throw_OnChange("keyframes");
				}
				}
			}
			// This runs for every source type, including when the cast above gave null, and acts
			// on whatever store this track holds afterwards.
			GMTracks.PostCloneBaseTrack(this, getKeyframeStore());
		}

		override internal void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMBoolTrack_Model src = _copyModel as GMBoolTrack_Model;
			if (src != null)
			{	if (m_keyframes != src.m_keyframes)
				{
					// This takes the source's store reference without calling the setter, so there
					// is no lock check and no event. The change reaches the caller only through
					// _changeList.
					m_keyframes = src.m_keyframes;
					_changeList.Add(new ModelPropertyChange(this, "keyframes"));
				}
			}
		}

		override public List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> subMVCModels = base.AllSubMVCModels();
			return subMVCModels;
		}
		#endregion MVC_functions

		#region Public_Properties
		public GMBoolTrack_Controller controller
		{
			get
			{
			// The controller is created on first access and then reused. The as-cast yields null
			// if CreateAccess produced another type.
			if (m_controller == null)
			{
				CreateController();
			}
				return m_controller as GMBoolTrack_Controller;
			}
		}

		public GMBoolTrack_View view
		{
			get
			{
			if (m_view == null)
			{
				CreateView();
			}
				return m_view as GMBoolTrack_View;
			}
		}

		public Type parentType	{ get { return typeof(GMParameterTrack_Model); } }
		/// <summary>
		/// Returns this instance typed as the base model, and parentType reports that same base
		/// type.
		/// </summary>
		public GMParameterTrack_Model parent { get { return this; } }

		[DataMember]
		public KeyframeStore<BoolKeyframe> keyframes
		{
			get { return (KeyframeStore<BoolKeyframe>)GetConfigProperty("keyframes", m_keyframes); }
			// Writes are silently dropped on a locked or deleted model. Otherwise the value goes
			// through SetConfigProperty and a keyframes change is raised.
			set { if ((m_locked == false) && (m_deleted == false)) { this.SetConfigProperty("keyframes", value, ref m_keyframes);
			Throw_OnChange("keyframes"); } }
		}

		#endregion
		#region MVC_collection_functions
		override protected void CreateController() { m_controller = CreateAccess(typeof(GMBoolTrack_Controller)); }
		override protected void CreateView()		  { m_view		= CreateAccess(typeof(GMBoolTrack_View)); }
		override internal void DeleteMVCObjectReferences()
		{	base.DeleteMVCObjectReferences();
		}
		override internal void DestroyMVCObjectReferences()
		{	base.DestroyMVCObjectReferences();
		}
		override internal void DisposeMVCObjectReferences()
		{	base.DisposeMVCObjectReferences();
		}

		override protected void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}
		override internal void PushConfig_Collections(string _configName)
		{	base.PushConfig_Collections(_configName);
		}
		override internal void PopConfig_Collections()
		{	base.PopConfig_Collections();
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		#endregion Private_Functions



		/// <summary>
		/// Create a clone of this GMBoolTrack_Model.
		/// </summary>
		/// <returns>The cloned object.</returns>
		public new GMBoolTrack_Model Clone()
		{
			return (GMBoolTrack_Model)base.Clone();
		}

		#region IKeyframableTrack

		public override bool supportsKeyframe(Type _keyframeType)
		{
			// The check uses exact type equality, so a type derived from BoolKeyframe returns
			// false.
			return _keyframeType == (typeof(BoolKeyframe));
		}

		public override IKeyframeStore getKeyframeStore()
		{
			return keyframes;
		}

		public override IKeyframeStore createEmptyKeyframeStore()
		{
			return new KeyframeStore<BoolKeyframe>();
		}

		public override void setKeyframeStore(IKeyframeStore _store)
		{
			// The explicit cast throws InvalidCastException for a store of another keyframe type.
			// The assignment uses the setter, so it is ignored on a locked or deleted model.
			keyframes = ((KeyframeStore<BoolKeyframe>)_store);
		}

		public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
		{
			return null;
		}

		public override object getValue(int _channel, float _key, float _length, object _default)
		{
			// Returns _default when no keyframe is found for _key or when the found keyframe lacks
			// _channel. For example, querying channel 2 on a keyframe without channel 2 gives
			// _default. Otherwise the channel value is cast to BoolKeyframe and its Value is
			// returned boxed.
			IKeyframe key = getThisOrPreviousKeyframe(_key);
			if (key == null)
			{
				return _default;
			}

			if (!key.HasChannel(_channel))
			{
				return _default;
			}

			return ((BoolKeyframe)key.GetValue(_channel)).Value;
		}
		#endregion  IKeyframableTrack
	}
	#endregion

	#region GMBoolTrack_Controller
	[Inspectable("GMBoolTrack", null, 4820, IsLocalised = false)]
	public class GMBoolTrack_Controller : GMParameterTrack_Controller
	{
		/// <summary>
		/// This is null when the wrapped object is not a GMBoolTrack_Model, and every forwarding
		/// member below requires it to be non-null.
		/// </summary>
		private GMBoolTrack_Model objectModel { get { return m_pObject as GMBoolTrack_Model; } }
		override internal Type ModelType { get { return typeof(GMBoolTrack_Model); } }

		override public List<ControllerBase> AllSubMVCControllers()
		{
			return base.AllSubMVCControllers();
		}
		public GMBoolTrack_View view { get { return m_pObject.view as GMBoolTrack_View; } }

		public Type parentType	{ get { return typeof(GMParameterTrack_Controller); } }
		public GMParameterTrack_Controller parent { get { return this; } }

		#region Public_Methods

		public GMBoolTrack_Controller(GMBoolTrack_Model _model) : base (_model)
		{

		}

		/// <summary>
		/// Create a clone of this GMBoolTrack_Controller.
		/// </summary>
		/// <returns>The cloned object.</returns>
		public new GMBoolTrack_Controller Clone()
		{
			return (GMBoolTrack_Controller)base.Clone();
		}

		public override bool supportsKeyframe(Type _keyframeType)
		{
			return objectModel.supportsKeyframe(_keyframeType);
		}

		public override IKeyframeStore getKeyframeStore()
		{
			return objectModel.getKeyframeStore();
		}

		public override IKeyframeStore createEmptyKeyframeStore()
		{
			return objectModel.createEmptyKeyframeStore();
		}

		public override void setKeyframeStore(IKeyframeStore _store)
		{
			objectModel.setKeyframeStore(_store);
		}

		public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
		{
			return objectModel.getDopeSheetKey(dopesheet, keyframe);
		}

		public override object getValue(int _channel, float _key, float _length, object _default)
		{
			return objectModel.getValue(_channel, _key, _length, _default);
		}

		#endregion Public_Functions

		#region Public_Properties
		#region Action_Controller_Properties
		#endregion
		#region All_Others_ControllerOnly_Public_Properties
		[Inspectable("keyframes", "Inspector_Tooltip_keyframes", 4849, IsLocalised = false)]
		public KeyframeStore<BoolKeyframe> keyframes
		{
			get { return objectModel.keyframes; }
			// The controller checks locked here, and the model setter checks locked and deleted
			// again, so a write lands only when all of these checks pass.
			set { if ( !objectModel.locked ) { objectModel.keyframes = value; } }
		}
		#endregion
		#endregion
	}
	#endregion
}
