/*
 * Read-only view of a particle track model, exposing its canvas flag and keyframe store by reading
 * the GMParticleTrack_Model cast from m_pObject. It has no setters, so changes go through the
 * controller or the model.
 */
using System;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat {


public class GMParticleTrack_View : GMResourceTrack_View
{
	//=========================================================================
	//	Properties
	//=========================================================================
	#region properties
	
	GMParticleTrack_Model	objectModel								{ get { return m_pObject as GMParticleTrack_Model; } }
	
	/// <summary>
	/// The objectModel cast gives null for any other model type, so both properties would then
	/// throw.
	/// </summary>
	internal override Type	ModelType							{ get { return typeof(GMParticleTrack_Model); } }
        
	public Type parentType				{ get { return typeof(GMResourceTrack_View); } }
	public GMResourceTrack_View parent				{ get { return this; } }
	
	//=========================================================================
	
	public bool hasCanvasElement									{ get { return objectModel.hasCanvasElement; } }
	/// <summary>
	/// Returns the model's live store, so changes made through the controller show up here.
	/// </summary>
	public KeyframeStore<GuidKeyframe> keyframes									{ get { return objectModel.keyframes; } }
	#endregion // properties
	
	//=========================================================================
	//	Construction / Destruction.
	//=========================================================================	
	//	Constructor.
	public GMParticleTrack_View(GMParticleTrack_Model _model) : base (_model)
	{
		
	}
	
	/// <summary>
	/// Hides the base Clone; gives null if the base clone is not a GMParticleTrack_View.
	/// </summary>
	public new GMParticleTrack_View Clone()									{ return (base.Clone() as GMParticleTrack_View); }
	
}

} // namespace SolbeTec.MVCFormat
