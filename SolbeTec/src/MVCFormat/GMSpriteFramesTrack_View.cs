/*
 * Read-only view of a sprite frames track model. It exposes the canvas flag, the two allow flags,
 * the sprite Guid and the keyframe store, each read on demand from the GMSpriteFramesTrack_Model
 * cast from m_pObject. Nothing is cached, so the values follow the model's current state, and
 * there are no setters.
 */
using System;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat {


public class GMSpriteFramesTrack_View : GMResourceTrack_View
{
	//=========================================================================
	//	Properties
	//=========================================================================
	#region properties
	
	GMSpriteFramesTrack_Model	objectModel								{ get { return m_pObject as GMSpriteFramesTrack_Model; } }
	
	/// <summary>
	/// The objectModel cast gives null for any other model type, so every property below would then
	/// throw.
	/// </summary>
	internal override Type	ModelType							{ get { return typeof(GMSpriteFramesTrack_Model); } }
        
	public Type parentType				{ get { return typeof(GMResourceTrack_View); } }
	public GMResourceTrack_View parent				{ get { return this; } }
	
	//=========================================================================
	
	public bool hasCanvasElement									{ get { return objectModel.hasCanvasElement; } }
	public bool allowChildren									{ get { return objectModel.allowChildren; } }
	public bool allowParameters									{ get { return objectModel.allowParameters; } }
	/// <summary>
	/// Returns the model's Guid as it stands; the view does not resolve it to anything.
	/// </summary>
	public Guid spriteId									{ get { return objectModel.spriteId; } }
	public KeyframeStore<SpriteFrameKeyframe> keyframes									{ get { return objectModel.keyframes; } }
	#endregion // properties
	
	//=========================================================================
	//	Construction / Destruction.
	//=========================================================================	
	//	Constructor.
	public GMSpriteFramesTrack_View(GMSpriteFramesTrack_Model _model) : base (_model)
	{
		
	}
	
	/// <summary>
	/// Hides the base Clone; gives null if the base clone is not a GMSpriteFramesTrack_View.
	/// </summary>
	public new GMSpriteFramesTrack_View Clone()									{ return (base.Clone() as GMSpriteFramesTrack_View); }
	
}

} // namespace SolbeTec.MVCFormat
