/*
 * Presents a particle track model to the editor as a controller, forwarding every property and
 * keyframe call to the GMParticleTrack_Model in m_pObject. Both settable properties skip the write
 * while the model is locked, and the model adds its own locked and deleted check. The keyframe
 * overrides return whatever the model returns, so on this track canvas items and dope sheet keys
 * come back null and only GuidParticleSystemKeyframe is accepted.
 */
using System;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVCFormat {

 /// <summary>
 /// Registered with Inspectable as "GMParticleTrack" at order 7949; its two properties follow at
 /// 7978 and 7988.
 /// </summary>
 [Inspectable("GMParticleTrack", order=7949)]
public class GMParticleTrack_Controller : GMResourceTrack_Controller
{
	//=========================================================================
	//	Properties
	//=========================================================================
	#region properties
	
	GMParticleTrack_Model	objectModel								{ get { return m_pObject as GMParticleTrack_Model; } }
	
	/// <summary>
	/// objectModel uses an as cast, so an m_pObject of another type makes each forwarding member
	/// throw on null.
	/// </summary>
	internal override Type	ModelType							{ get { return typeof(GMParticleTrack_Model); } }
	/// <summary>
	/// Null when the model's view is not a GMParticleTrack_View.
	/// </summary>
	public new GMParticleTrack_View view							{ get { return m_pObject.view as GMParticleTrack_View; } }
	
	public Type parentType				{ get { return typeof(GMResourceTrack_Controller); } }
	/// <summary>
	/// parent is this object itself seen as its base class; parentType reports that base.
	/// </summary>
	public GMResourceTrack_Controller parent				{ get { return this; } }
	
	//=========================================================================
	
	[Inspectable("hasCanvasElement", tooltipkey="Inspector_Tooltip_hasCanvasElement", order=7978)] public bool hasCanvasElement						{ get { return objectModel.hasCanvasElement; } set { if(!objectModel.locked) { objectModel.hasCanvasElement = value; } } }
	/// <summary>
	/// The setter passes the whole store to the model unless it is locked, so a caller holding the
	/// old store keeps a reference to it.
	/// </summary>
	[Inspectable("keyframes", tooltipkey="Inspector_Tooltip_keyframes", order=7988)]
	public KeyframeStore<GuidKeyframe> keyframes						{ get { return objectModel.keyframes; } set { if(!objectModel.locked) { objectModel.keyframes = value; } } }
	#endregion // properties
	
	//=========================================================================
	//	Construction / Destruction.
	//=========================================================================	
	//	Constructor.
	public GMParticleTrack_Controller(GMParticleTrack_Model _model) :base(_model)
	{
		
	}
	
	/// <summary>
	/// Hides the base Clone; gives null if the base clone is not a GMParticleTrack_Controller.
	/// </summary>
	public new GMParticleTrack_Controller Clone()								{ return (base.Clone() as GMParticleTrack_Controller); }
	
	//=========================================================================
	public override bool supportsKeyframe(Type _keyframeType)
	{
		// The model accepts only the exact type GuidParticleSystemKeyframe.
		return objectModel.supportsKeyframe(_keyframeType);
	}
	
	//=========================================================================
	public override IKeyframeStore getKeyframeStore()
	{
		return objectModel.getKeyframeStore();
	}
	
	//=========================================================================
	public override IKeyframeStore createEmptyKeyframeStore()
	{
		return objectModel.createEmptyKeyframeStore();
	}
	
	//=========================================================================
	public override void setKeyframeStore(IKeyframeStore _store)
	{
		// The model casts with as, so a store of any type other than KeyframeStore<GuidKeyframe>
		// arrives there as null.
		objectModel.setKeyframeStore(_store);
	}
    
	//=========================================================================
	public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
	{
		// The model returns null here, so no canvas item is made for particle keyframes.
		return objectModel.getCanvasItem(canvas, keyframe);
	}
	
	//=========================================================================
	public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
	{
		// Likewise null from the model: no dope sheet key is built.
		return objectModel.getDopeSheetKey(dopesheet, keyframe);
	}
	
} // class GMParticleTrack

} // namespace SolbeTec.MVCFormat
