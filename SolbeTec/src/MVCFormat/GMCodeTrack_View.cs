/*
 * Read-only view over a code track model. It reads the model by casting m_pObject and exposes the
 * keyframe store with no setter, so edits must go through the controller or the model.
 */
using System;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat {


public class GMCodeTrack_View : GMResourceTrack_View
{
	//=========================================================================
	//	Properties
	//=========================================================================
	#region properties
	
	GMCodeTrack_Model	objectModel								{ get { return m_pObject as GMCodeTrack_Model; } }
	
	/// <summary>
	/// The objectModel cast gives null for any object other than the type named here, and keyframes
	/// would then throw when it dereferences it.
	/// </summary>
	internal override Type	ModelType							{ get { return typeof(GMCodeTrack_Model); } }
        
	public Type parentType				{ get { return typeof(GMResourceTrack_View); } }
	public GMResourceTrack_View parent				{ get { return this; } }
	
	//=========================================================================
	
	public KeyframeStore<CodeKeyframe> keyframes									{ get { return objectModel.keyframes; } }
	#endregion // properties
	
	//=========================================================================
	//	Construction / Destruction.
	//=========================================================================	
	//	Constructor.
	public GMCodeTrack_View(GMCodeTrack_Model _model) : base (_model)
	{
		
	}
	
	/// <summary>
	/// Hides the base Clone; gives null when the base clone is not a GMCodeTrack_View.
	/// </summary>
	public new GMCodeTrack_View Clone()									{ return (base.Clone() as GMCodeTrack_View); }
	
}

} // namespace SolbeTec.MVCFormat
