/*
 * Holds the data of a particle track: a canvas flag and a store of GuidKeyframe entries,
 * serialized by DataContract. Edits go through property setters that ignore writes while the model
 * is locked or deleted and raise Throw_OnChange after each write. Copy duplicates another track's
 * data and raises events, while OverwriteWithModel takes it over silently and records the changes
 * in a list. The controller and view are created lazily on first access. Several lifecycle and
 * config overrides only call the base, and this track adds no sub-models of its own.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat {
/// <summary>
/// Only members marked DataMember are serialized, so the two backing fields travel under the
/// property names "hasCanvasElement" and "keyframes".
/// </summary>
[DataContract]
public class GMParticleTrack_Model : GMResourceTrack_Model
{
	/// <summary>
	/// Parses "1.0" on each access; the two non-clone constructors stamp it into m_mvcversion.
	/// </summary>
	internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

	/// <summary>
	/// Backing fields behind the public properties. Copy and OverwriteWithModel read and write them
	/// directly, bypassing the setters.
	/// </summary>
	bool									m_hasCanvasElement;
	KeyframeStore<GuidKeyframe>				m_keyframes;
	
	/// <summary>
	/// Lazy creation: the first read calls CreateController or CreateView, and later reads return
	/// the cached object. The result is null if what was created is not of the typed class.
	/// </summary>
	public new GMParticleTrack_Controller controller					{ get { if(m_controller == null) { CreateController(); } return m_controller as GMParticleTrack_Controller; } }
	public new GMParticleTrack_View view								{ get { if(m_view == null) { CreateView(); } return m_view as GMParticleTrack_View; } }
        
	public Type parentType				{ get { return typeof(GMResourceTrack_Model); } }
	/// <summary>
	/// parent is this model typed as its base; parentType names that base.
	/// </summary>
	public GMResourceTrack_Model parent				{ get { return this as GMResourceTrack_Model; } }
	
	//=========================================================================
	[DataMember(Name="hasCanvasElement")]	public override bool hasCanvasElement						{ get { return true; } set { if(!m_locked && !m_deleted && !ComparePropertyValue(value, hasCanvasElement)) { SetConfigProperty<bool>("hasCanvasElement", value, ref m_hasCanvasElement); Throw_OnChange("hasCanvasElement"); } } }
	/// <summary>
	/// The getter goes through GetConfigProperty under the key "keyframes" with m_keyframes passed
	/// along, then casts with as. The setter does nothing while the model is locked or deleted;
	/// otherwise it stores the value through SetConfigProperty and raises a change.
	/// </summary>
	[DataMember(Name="keyframes")]  public KeyframeStore<GuidKeyframe> keyframes						{ get { return GetConfigProperty("keyframes", m_keyframes) as KeyframeStore<GuidKeyframe>; } set { if(!m_locked && !m_deleted) { SetConfigProperty<KeyframeStore<GuidKeyframe>>("keyframes", value, ref m_keyframes); Throw_OnChange("keyframes"); } } }
	
	
	//=========================================================================
	public GMParticleTrack_Model()
	{
		m_modelName = "GMParticleTrack";
		m_mvcversion = LatestMVCVersion;
		
		// The store is assigned through the property, so it passes the locked and deleted check
		// and raises a "keyframes" change.
		keyframes = new KeyframeStore<GuidKeyframe>();
	}
	
	//=========================================================================
	public GMParticleTrack_Model(Guid _id, ModelManager _pModelManager) : base (_id, _pModelManager)
	{
		m_modelName = "GMParticleTrack";
		m_mvcversion = LatestMVCVersion;
		
		keyframes = new KeyframeStore<GuidKeyframe>();
	}
	
	//=========================================================================
	public GMParticleTrack_Model(Guid _id, ModelManager _pModelManager, GMParticleTrack_Model _cloneModel) : base (_id, _pModelManager, _cloneModel)
	{
		// Sets only the name; version and keyframes are left to the base constructor that receives
		// the clone source.
		m_modelName = "GMParticleTrack";
	}
	
	//=========================================================================
	public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
	{
		// The base data is copied first, then this track's fields.
		base.Copy(_copyModel, _sendEvents);
		
		GMParticleTrack_Model pCopyModel = _copyModel as GMParticleTrack_Model;
		if(pCopyModel != null)
		{
			// Copied only when the value differs, so unchanged fields raise no event. The event is
			// sent only when _sendEvents is true.
			if(m_hasCanvasElement != pCopyModel.m_hasCanvasElement) { m_hasCanvasElement = pCopyModel.m_hasCanvasElement; if(_sendEvents) { Throw_OnChange("hasCanvasElement"); } }
			// A new KeyframeStore is built from the source's store, so the two models do not share
			// one store. It is assigned through the setter, so nothing changes while this model is
			// locked or deleted.
			if(m_keyframes != pCopyModel.m_keyframes) { keyframes = new KeyframeStore<GuidKeyframe>(pCopyModel.m_keyframes); if(_sendEvents) { Throw_OnChange("keyframes"); } } 
		}
		
		// Runs even when the source is not a particle track, and it receives the store already in
		// place after the copy.
		GMTracks.PostCloneBaseTrack((GMResourceTrack_Model)this, getKeyframeStore());
	}
	
	//=========================================================================
	internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
	{
		// Unlike Copy, this writes the fields directly, so no lock check applies and no events
		// fire. Each changed property is added to _changeList instead.
		base.OverwriteWithModel(_copyModel, _changeList);
		
		GMParticleTrack_Model pCopyModel = _copyModel as GMParticleTrack_Model;
		if(pCopyModel != null)
		{
			if(m_hasCanvasElement != pCopyModel.m_hasCanvasElement) { m_hasCanvasElement = pCopyModel.m_hasCanvasElement; _changeList.Add(new ModelPropertyChange(this, "hasCanvasElement")); }
			// Takes the source's store object itself, not a copy, so both models then hold the
			// same store.
			if(m_keyframes != pCopyModel.m_keyframes) { m_keyframes = pCopyModel.m_keyframes; _changeList.Add(new ModelPropertyChange(this, "keyframes")); } 
		}
	}
	
	//=========================================================================
	public override List<ModelBase> AllSubMVCModels()
	{
		// Returns the base list unchanged, since this track owns no sub-models.
		List<ModelBase> pAllSubMVCModels = base.AllSubMVCModels();
		
		return pAllSubMVCModels;
	}
	
	//=========================================================================
	protected override void CreateController()
	{
		// Called from the lazy controller and view getters; the type passed decides which access
		// class CreateAccess builds.
		m_controller = CreateAccess(typeof(GMParticleTrack_Controller));
	}
	
	//=========================================================================
	protected override void CreateView()
	{
		m_view = CreateAccess(typeof(GMParticleTrack_View));
	}
	
	//=========================================================================
	internal override void DeleteMVCObjectReferences()
	{
		// This and the four overrides below only call the base, since the track keeps no extra
		// references or collections to handle.
		base.DeleteMVCObjectReferences();
	}
	
	//=========================================================================
	internal override void DestroyMVCObjectReferences()
	{
		base.DestroyMVCObjectReferences();
	}
	
	//=========================================================================
	internal override void DisposeMVCObjectReferences()
	{
		base.DisposeMVCObjectReferences();
	}
	
	//=========================================================================
	internal override void PushConfig_Collections(string _configName)
	{
		base.PushConfig_Collections(_configName);
	}
	
	//=========================================================================
	internal override void PopConfig_Collections()
	{
		base.PopConfig_Collections();
	}
	
	//=========================================================================
	protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
	{
	}
	
	//=========================================================================
	protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
	{
	}
	
	//=========================================================================
	public new GMParticleTrack_Model Clone()
	{
		return base.Clone() as GMParticleTrack_Model;
	}
	
	//=========================================================================
	public override bool supportsKeyframe(Type _keyframeType)
	{
		// Uses == on Type, so only that exact type passes; derived keyframe types return false.
		return (_keyframeType == typeof(GuidParticleSystemKeyframe));
	}
	
	//=========================================================================
	public override IKeyframeStore getKeyframeStore()
	{
		// Returns the store through the property getter, so the GetConfigProperty path applies.
		return keyframes;
	}
	
	//=========================================================================
	public override IKeyframeStore createEmptyKeyframeStore()
	{
		// Returns a fresh store that is not attached to this model until passed to
		// setKeyframeStore.
		return new KeyframeStore<GuidKeyframe>();
	}
	
	//=========================================================================
	public override void setKeyframeStore(IKeyframeStore _store)
	{
		// A store of any other type is cast to null, and that null is then passed to the setter.
		keyframes = _store as KeyframeStore<GuidKeyframe>;
	}
	
		//=========================================================================
	public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
	{
        // This track yields no canvas item, and the method below yields no dope sheet key, for any
        // keyframe.
        return null;
	}
	
	//=========================================================================
	public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
	{
        return null;
	}
	
} // class GMParticleTrack

} // namespace SolbeTec.MVCFormat
