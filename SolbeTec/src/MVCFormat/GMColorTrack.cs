/*
 * Defines a Guid-valued keyframe track as a model, controller and view, together with the
 * controller and view for the colour track model. The Guid model owns a KeyframeStore of
 * GuidKeyframe entries and creates its controller and view lazily. It answers value queries by
 * returning the Guid held by the keyframe found for a time. Its controller and view forward those
 * calls to the wrapped model. The colour controller and view forward in the same way to
 * GMColorTrack_Model, and they add interpolateKeys and getValueWithoutBaseValue. The views expose
 * keyframes read-only, while the controllers allow writes that the model still gates on its lock
 * and deleted flags.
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

	#region GMGuidTrack_Model
	/// <summary>
	/// The model is serialized through the [DataMember] keyframes property, and GuidKeyframe is the
	/// only keyframe type it accepts.
	/// </summary>
	[DataContract]
	public class GMGuidTrack_Model : GMParameterTrack_Model
	{
	#region static_members
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
	#endregion

	#region member_variables
		/// <summary>
		/// This is the backing field behind keyframes. Normal writes pass through SetConfigProperty
		/// via the property, but OverwriteWithModel assigns it directly.
		/// </summary>
		private KeyframeStore<GuidKeyframe> m_keyframes;

	#endregion

	#region constructors
		public GMGuidTrack_Model() : base()
		{
			m_modelName = "GMGuidTrack";
			m_mvcversion = LatestMVCVersion;
			displayName = "Track_Resource";
			// The store is assigned through the setter, so construction raises a keyframes change
			// like any other edit.
			keyframes = new KeyframeStore<GuidKeyframe>();
		}

		public GMGuidTrack_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMGuidTrack";
			m_mvcversion = LatestMVCVersion;
			displayName = "Track_Resource";
			keyframes = new KeyframeStore<GuidKeyframe>();
		}

		public GMGuidTrack_Model(Guid _id, ModelManager _pModelManager, GMGuidTrack_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			// Only the model name is set here; the store and version come from the base clone
			// constructor.
			m_modelName = "GMGuidTrack";
		}
	#endregion

	#region base_setters_and_getters
		override public void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// The base part is copied before the keyframes. Keyframes are copied only from another
			// GMGuidTrack_Model whose store is a different object, so a source that already shares
			// this store is left alone.
			base.Copy(_copyModel, _sendEvents);
			GMGuidTrack_Model src = _copyModel as GMGuidTrack_Model;
			if (src != null)
			{
				if (m_keyframes != src.m_keyframes)
				{
					// A separate store is built from the source. The setter already notifies on an
					// unlocked, undeleted model, so _sendEvents adds a second keyframes
					// notification.
					keyframes = new KeyframeStore<GuidKeyframe>(src.m_keyframes);
				if (_sendEvents)
				{		Throw_OnChange("keyframes");
				}
				}
			}
			// This is called after every Copy, whatever the source type, and it receives the store
			// this track now holds.
			GMTracks.PostCloneBaseTrack(this, getKeyframeStore());
		}

		override internal void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMGuidTrack_Model src = _copyModel as GMGuidTrack_Model;
			if (src != null)
			{	if (m_keyframes != src.m_keyframes)
				{
					// This takes over the source's store object directly and skips the lock and
					// deleted checks and the events. The change is reported only by adding it to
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
		public GMGuidTrack_Controller controller
		{
			get
			{
			// The controller and view are built on first read and reused afterwards. The as-cast
			// returns null if CreateAccess produced another type.
			if (m_controller == null)
			{
				CreateController();
			}
				return m_controller as GMGuidTrack_Controller;
			}
		}

		public GMGuidTrack_View view
		{
			get
			{
			if (m_view == null)
			{
				CreateView();
			}
				return m_view as GMGuidTrack_View;
			}
		}

		public Type parentType	{ get { return typeof(GMParameterTrack_Model); } }
		/// <summary>
		/// Returns this instance typed as the base parameter-track model.
		/// </summary>
		public GMParameterTrack_Model parent { get { return this; } }

		[DataMember]
		public KeyframeStore<GuidKeyframe> keyframes
		{
			get { return (KeyframeStore<GuidKeyframe>)GetConfigProperty("keyframes", m_keyframes); }
			// An assignment is ignored when the model is locked or deleted. Otherwise
			// SetConfigProperty stores it and a keyframes change is raised.
			set { if ((m_locked == false) && (m_deleted == false)) { this.SetConfigProperty("keyframes", value, ref m_keyframes);
			Throw_OnChange("keyframes"); } }
		}

		#endregion
		#region MVC_collection_functions
		override protected void CreateController() { m_controller = CreateAccess(typeof(GMGuidTrack_Controller)); }
		override protected void CreateView()		  { m_view		= CreateAccess(typeof(GMGuidTrack_View)); }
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
		/// Create a clone of this GMGuidTrack_Model.
		/// </summary>
		/// <returns>The cloned object.</returns>
		public new GMGuidTrack_Model Clone()
		{
			return (GMGuidTrack_Model)base.Clone();
		}

		#region IKeyframableTrack

		public override bool supportsKeyframe(Type _keyframeType)
		{
			// Only exactly GuidKeyframe is accepted, so subclasses and other keyframe types return
			// false.
			return _keyframeType == (typeof(GuidKeyframe));
		}

		public override IKeyframeStore getKeyframeStore()
		{
			return keyframes;
		}

		public override IKeyframeStore createEmptyKeyframeStore()
		{
			return new KeyframeStore<GuidKeyframe>();
		}

		public override void setKeyframeStore(IKeyframeStore _store)
		{
			// The cast throws InvalidCastException for a store of another keyframe type. Because
			// the setter is used, the call is ignored on a locked or deleted model.
			keyframes = ((KeyframeStore<GuidKeyframe>)_store);
		}

		public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
		{
			// No dope-sheet key is built for this track, so callers always receive null.
			return null;
		}

		public override object getValue(int _channel, float _key, float _length, object _default)
		{
			// Returns _default when getThisOrPreviousKeyframe finds nothing for _key or when the
			// found keyframe has no _channel. Otherwise the channel value is cast to GuidKeyframe
			// and its Guid is returned boxed as object.
			IKeyframe key = getThisOrPreviousKeyframe(_key);
			if (key == null)
			{
				return _default;
			}

			if (!key.HasChannel(_channel))
			{
				return _default;
			}

			return ((GuidKeyframe)key.GetValue(_channel)).Guid;
		}
		#endregion  IKeyframableTrack
	}
	#endregion

	#region GMGuidTrack_Controller
	[Inspectable("GMGuidTrack", null, 4033, IsLocalised = false)]
	public class GMGuidTrack_Controller : GMParameterTrack_Controller
	{
		/// <summary>
		/// This is null unless the wrapped object is a GMGuidTrack_Model, and each forwarding
		/// member below relies on it being non-null.
		/// </summary>
		private GMGuidTrack_Model objectModel { get { return m_pObject as GMGuidTrack_Model; } }
		override internal Type ModelType { get { return typeof(GMGuidTrack_Model); } }

		override public List<ControllerBase> AllSubMVCControllers()
		{
			return base.AllSubMVCControllers();
		}
		public GMGuidTrack_View view { get { return m_pObject.view as GMGuidTrack_View; } }

		public Type parentType	{ get { return typeof(GMParameterTrack_Controller); } }
		public GMParameterTrack_Controller parent { get { return this; } }

		#region Public_Methods

		public GMGuidTrack_Controller(GMGuidTrack_Model _model) : base (_model)
		{

		}

		/// <summary>
		/// Create a clone of this GMGuidTrack_Controller.
		/// </summary>
		/// <returns>The cloned object.</returns>
		public new GMGuidTrack_Controller Clone()
		{
			return (GMGuidTrack_Controller)base.Clone();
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
		[Inspectable("keyframes", "Inspector_Tooltip_keyframes", 4062, IsLocalised = false)]
		public KeyframeStore<GuidKeyframe> keyframes
		{
			get { return objectModel.keyframes; }
			// The controller checks the lock first, and the model setter repeats that check and
			// also rejects deleted models.
			set { if ( !objectModel.locked ) { objectModel.keyframes = value; } }
		}
		#endregion
		#endregion
	}
	#endregion

	#region GMGuidTrack_View
	public class GMGuidTrack_View : GMParameterTrack_View
	{
		/// <summary>
		/// The view reads the model through this cast, so its getValue and keyframes require a
		/// GMGuidTrack_Model.
		/// </summary>
		private GMGuidTrack_Model objectModel { get { return m_pObject as GMGuidTrack_Model; } }
		override internal Type ModelType { get { return typeof(GMGuidTrack_Model); } }
		override public List<ViewBase> AllSubMVCViews()
		{
			return base.AllSubMVCViews();
		}

		public Type parentType	{ get { return typeof(GMParameterTrack_View); } }
		public GMParameterTrack_View parent { get { return this; } }

		#region Public_Methods

		public GMGuidTrack_View(GMGuidTrack_Model _model) : base (_model)
		{

		}

		/// <summary>
		/// Create a clone of this GMGuidTrack_View.
		/// </summary>
		/// <returns>The cloned object.</returns>
		public new GMGuidTrack_View Clone()
		{
			return (GMGuidTrack_View)base.Clone();
		}

		public override object getValue(int _channel, float _key, float _length, object _default)
		{
			return objectModel.getValue(_channel, _key, _length, _default);
		}

		#endregion Public_Functions
		#region Public_Properties

		/// <summary>
		/// The view exposes the model's store but has no setter, so replacing the store has to go
		/// through the controller or the model.
		/// </summary>
		public KeyframeStore<GuidKeyframe> keyframes
		{
			get { return objectModel.keyframes; }
		}
		#endregion
	}
	#endregion

	#region GMColorTrack_Controller
	[Inspectable("GMColorTrack", null, 4441, IsLocalised = false)]
	public class GMColorTrack_Controller : GMParameterTrack_Controller
	{
		/// <summary>
		/// This wraps a GMColorTrack_Model, and every forwarding member below depends on this cast
		/// succeeding.
		/// </summary>
		private GMColorTrack_Model objectModel { get { return m_pObject as GMColorTrack_Model; } }
		override internal Type ModelType { get { return typeof(GMColorTrack_Model); } }

		override public List<ControllerBase> AllSubMVCControllers()
		{
			return base.AllSubMVCControllers();
		}
		public GMColorTrack_View view { get { return m_pObject.view as GMColorTrack_View; } }

		public Type parentType	{ get { return typeof(GMParameterTrack_Controller); } }
		public GMParameterTrack_Controller parent { get { return this; } }

		#region Public_Methods

		public GMColorTrack_Controller(GMColorTrack_Model _model) : base (_model)
		{

		}

		/// <summary>
		/// Create a clone of this GMColorTrack_Controller.
		/// </summary>
		/// <returns>The cloned object.</returns>
		public new GMColorTrack_Controller Clone()
		{
			return (GMColorTrack_Controller)base.Clone();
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

		/// <summary>
		/// Colour interpolation is delegated to the model, with _onlyIfEnabled passed through
		/// unchanged.
		/// </summary>
		public Colour interpolateKeys(int _channel, float _key, float _length, Colour _default, bool _onlyIfEnabled)
		{
			return objectModel.interpolateKeys(_channel, _key, _length, _default, _onlyIfEnabled);
		}

		public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
		{
			return objectModel.getDopeSheetKey(dopesheet, keyframe);
		}

		public override object getValue(int _channel, float _key, float _length, object _default)
		{
			return objectModel.getValue(_channel, _key, _length, _default);
		}

		/// <summary>
		/// This forwards to the model's getValueWithoutBaseValue with the same arguments, and the
		/// view below forwards it in the same way.
		/// </summary>
		public override object getValueWithoutBaseValue(int _channel, float _key, float _length, object _default)
		{
			return objectModel.getValueWithoutBaseValue(_channel, _key, _length, _default);
		}

		#endregion Public_Functions

		#region Public_Properties
		#region Action_Controller_Properties
		#endregion
		#region All_Others_ControllerOnly_Public_Properties
		[Inspectable("keyframes", "Inspector_Tooltip_keyframes", 4470, IsLocalised = false)]
		public KeyframeStore<ColorKeyframe> keyframes
		{
			get { return objectModel.keyframes; }
			// The controller gates on locked, and the model setter gates again on locked and
			// deleted.
			set { if ( !objectModel.locked ) { objectModel.keyframes = value; } }
		}
		#endregion
		#endregion
	}
	#endregion

	#region GMColorTrack_View
	public class GMColorTrack_View : GMParameterTrack_View
	{
		private GMColorTrack_Model objectModel { get { return m_pObject as GMColorTrack_Model; } }
		override internal Type ModelType { get { return typeof(GMColorTrack_Model); } }
		override public List<ViewBase> AllSubMVCViews()
		{
			return base.AllSubMVCViews();
		}

		public Type parentType	{ get { return typeof(GMParameterTrack_View); } }
		public GMParameterTrack_View parent { get { return this; } }

		#region Public_Methods

		public GMColorTrack_View(GMColorTrack_Model _model) : base (_model)
		{

		}

		/// <summary>
		/// Create a clone of this GMColorTrack_View.
		/// </summary>
		/// <returns>The cloned object.</returns>
		public new GMColorTrack_View Clone()
		{
			return (GMColorTrack_View)base.Clone();
		}

		public override object getValue(int _channel, float _key, float _length, object _default)
		{
			return objectModel.getValue(_channel, _key, _length, _default);
		}

		public override object getValueWithoutBaseValue(int _channel, float _key, float _length, object _default)
		{
			return objectModel.getValueWithoutBaseValue(_channel, _key, _length, _default);
		}

		#endregion Public_Functions
		#region Public_Properties

		/// <summary>
		/// The colour store is exposed read-only from the view, and any writes go through the
		/// controller or the model.
		/// </summary>
		public KeyframeStore<ColorKeyframe> keyframes
		{
			get { return objectModel.keyframes; }
		}
		#endregion
	}
	#endregion
}
