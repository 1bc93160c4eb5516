/*
 * Puts a sprite frames track model in front of the editor as a controller. It forwards its four
 * settable properties, its keyframe store and frame lookups to the GMSpriteFramesTrack_Model in
 * m_pObject. Every setter skips the write while that model is locked, so edits during a lock are
 * lost silently. All keyframe overrides pass the model's result through unchanged, so what this
 * track supports and draws is decided in the model alone.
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
 /// Registered with Inspectable as "GMSpriteFramesTrack" at order 7493, and its properties run from
 /// 7522 to 7562 in steps of 10.
 /// </summary>
 [Inspectable("GMSpriteFramesTrack", order=7493)]
public class GMSpriteFramesTrack_Controller : GMResourceTrack_Controller
{
	//=========================================================================
	//	Properties
	//=========================================================================
	#region properties
	
	GMSpriteFramesTrack_Model	objectModel								{ get { return m_pObject as GMSpriteFramesTrack_Model; } }
	
	/// <summary>
	/// objectModel casts m_pObject with as, so an object of another type makes every forwarding
	/// member throw on null.
	/// </summary>
	internal override Type	ModelType							{ get { return typeof(GMSpriteFramesTrack_Model); } }
	/// <summary>
	/// Null when the model's view is not a GMSpriteFramesTrack_View.
	/// </summary>
	public new GMSpriteFramesTrack_View view							{ get { return m_pObject.view as GMSpriteFramesTrack_View; } }
	
	public Type parentType				{ get { return typeof(GMResourceTrack_Controller); } }
	/// <summary>
	/// parent is this object itself typed as its base; parentType names that base.
	/// </summary>
	public GMResourceTrack_Controller parent				{ get { return this; } }
	
	//=========================================================================
	
	[Inspectable("hasCanvasElement", tooltipkey="Inspector_Tooltip_hasCanvasElement", order=7522)] public bool hasCanvasElement						{ get { return objectModel.hasCanvasElement; } set { if(!objectModel.locked) { objectModel.hasCanvasElement = value; } } }
	/// <summary>
	/// Like hasCanvasElement above, these flags and the sprite Guid are held only in the model.
	/// Reading them here always reflects the model's current value.
	/// </summary>
	[Inspectable("allowChildren", tooltipkey="Inspector_Tooltip_allowChildren", order=7532)] public bool allowChildren						{ get { return objectModel.allowChildren; } set { if(!objectModel.locked) { objectModel.allowChildren = value; } } }
	[Inspectable("allowParameters", tooltipkey="Inspector_Tooltip_allowParameters", order=7542)] public bool allowParameters						{ get { return objectModel.allowParameters; } set { if(!objectModel.locked) { objectModel.allowParameters = value; } } }
	[Inspectable("spriteId", tooltipkey="Inspector_Tooltip_spriteId", order=7552)] public Guid spriteId						{ get { return objectModel.spriteId; } set { if(!objectModel.locked) { objectModel.spriteId = value; } } }
	/// <summary>
	/// Replaces the model's whole store unless the model is locked; individual frames are not
	/// edited through this property.
	/// </summary>
	[Inspectable("keyframes", tooltipkey="Inspector_Tooltip_keyframes", order=7562)]
	public KeyframeStore<SpriteFrameKeyframe> keyframes						{ get { return objectModel.keyframes; } set { if(!objectModel.locked) { objectModel.keyframes = value; } } }
	
	#endregion // properties
	
	//=========================================================================
	//	Construction / Destruction.
	//=========================================================================	
	//	Constructor.
	public GMSpriteFramesTrack_Controller(GMSpriteFramesTrack_Model _model) :base(_model)
	{
		
	}
	
	/// <summary>
	/// Hides the base Clone; gives null if the base clone is not a GMSpriteFramesTrack_Controller.
	/// </summary>
	public new GMSpriteFramesTrack_Controller Clone()								{ return (base.Clone() as GMSpriteFramesTrack_Controller); }
	
	//=========================================================================
	public override bool supportsKeyframe(Type _keyframeType)
	{
		// Which keyframe types are accepted is decided entirely by the model.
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
		// The model receives the store unchanged; any type check or conversion happens there.
		objectModel.setKeyframeStore(_store);
	}
	
	//=========================================================================
	public Keyframe<SpriteFrameKeyframe> findFrameById(Guid _id)
	{
		// The only lookup not inherited from the base. It passes the Guid through, and whatever
		// the model returns, including any not-found result, comes back unchanged.
		return objectModel.findFrameById(_id);
	}
	
	//=========================================================================
	public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
	{
		// Canvas items and dope sheet keys come from the model as well, so this controller adds no
		// drawing logic.
		return objectModel.getCanvasItem(canvas, keyframe);
	}
	
	//=========================================================================
	public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
	{
		return objectModel.getDopeSheetKey(dopesheet, keyframe);
	}
	
} // class GMSpriteFramesTrack

} // namespace SolbeTec.MVCFormat
