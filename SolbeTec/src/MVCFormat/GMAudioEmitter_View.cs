using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
/// <summary>
/// Read-only access layer for an audio emitter model.
/// </summary>
public class GMAudioEmitter_View : GMResource_View
{
    #region MVC Format data members

	private GMAudioEmitter_Model		objectModel				{ get { return m_pObject as GMAudioEmitter_Model; } }
    #endregion

	internal override Type	ModelType						//!	The model type this view uses
	{
		get { return typeof(GMAudioEmitter_Model); }
	}


    #region MVC Format Functions


    #region Properties

    public	Type				parentType						//! The type of this view's parent
    {
        get { return typeof(GMResource_View); }
    }
    public	GMResource_View						parent							//! The parent of this view
    {
        get { return this; }
    }
    public	List<GMSound_View>						sounds									//! List of sounds used by this asset.  A map can only play sounds from this list of sounds.
    {
		get
		{
			// Null when the model has no list; otherwise a fresh list of views with null sounds
			// left out.
			if (objectModel.sounds == null) return null;
			List<GMSound_View> viewList = new List<GMSound_View>();
			foreach (GMSound_Model smodel in objectModel.sounds) { if (smodel != null) viewList.Add(smodel.view); }
			return viewList;
		}
    }		

    #endregion


    #region Constructors

    public	GMAudioEmitter_View(GMAudioEmitter_Model _model)
        :base(_model)
    {
    }
    
    #endregion
	public new GMAudioEmitter_View		Clone()					//! create a deep clone of a view
	{
		return base.Clone() as GMAudioEmitter_View;
	}


    #endregion


}

}
