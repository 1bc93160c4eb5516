/*
 * Puts a code track model in front of the editor as a controller. Every property and keyframe
 * operation is forwarded to the GMCodeTrack_Model held in m_pObject, so the model owns all data
 * and behaviour and this class adds only access rules. Writes to keyframes are dropped without
 * error while the model reports locked. The view is not stored here; it is fetched through the
 * model's own view property.
 */
using System;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;
using SolbeTec.MVCFormat;
using SolbeTec.GUI.Gadgets.Sequences;
namespace SolbeTec.MVCFormat {

 /// <summary>
 /// The Inspectable attribute registers the class as "GMCodeTrack" with order 7020, and the
 /// keyframes property sits just after it at 7049.
 /// </summary>
 [Inspectable("GMCodeTrack", order=7020)]
public class GMCodeTrack_Controller : GMResourceTrack_Controller
{
	//=========================================================================
	//	Properties
	//=========================================================================
	#region properties
	
	GMCodeTrack_Model	objectModel								{ get { return m_pObject as GMCodeTrack_Model; } }
	
	/// <summary>
	/// objectModel casts m_pObject with as. If it held any type other than the one ModelType names,
	/// the cast would give null and every forwarding member below would throw a
	/// NullReferenceException.
	/// </summary>
	internal override Type	ModelType							{ get { return typeof(GMCodeTrack_Model); } }
	/// <summary>
	/// Hides the base view with the typed one. It is null when the model's view is not a
	/// GMCodeTrack_View.
	/// </summary>
	public new GMCodeTrack_View view							{ get { return m_pObject.view as GMCodeTrack_View; } }
	
	public Type parentType				{ get { return typeof(GMResourceTrack_Controller); } }
	/// <summary>
	/// parent is this same object typed as its base, so base members can be reached without a cast;
	/// parentType names that base.
	/// </summary>
	public GMResourceTrack_Controller parent				{ get { return this; } }
	
	//=========================================================================
	
	[Inspectable("keyframes", tooltipkey="Inspector_Tooltip_keyframes", order=7049)]
	public KeyframeStore<CodeKeyframe> keyframes						{ get { return objectModel.keyframes; } set { if(!objectModel.locked) { objectModel.keyframes = value; } } }
	
	#endregion // properties
	
	//=========================================================================
	//	Construction / Destruction.
	//=========================================================================	
	//	Constructor.
	public GMCodeTrack_Controller(GMCodeTrack_Model _model) :base(_model)
	{
		
	}
	
	/// <summary>
	/// Hides the base Clone; the result is null if base.Clone yields anything other than a
	/// GMCodeTrack_Controller.
	/// </summary>
	public new GMCodeTrack_Controller Clone()								{ return (base.Clone() as GMCodeTrack_Controller); }
	
	//=========================================================================
	public override bool supportsKeyframe(Type _keyframeType)
	{
		// This and the five overrides after it hold no logic of their own: each answer or store
		// change comes from the model.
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
		objectModel.setKeyframeStore(_store);
	}
	
	//=========================================================================
	public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
	{
		return objectModel.getCanvasItem(canvas, keyframe);
	}
	
	//=========================================================================
	public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
	{
		return objectModel.getDopeSheetKey(dopesheet, keyframe);
	}
	
} // class GMCodeTrack

} // namespace SolbeTec.MVCFormat
