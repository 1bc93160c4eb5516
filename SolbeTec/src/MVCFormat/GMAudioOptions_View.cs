using System;
using System.Collections.Generic;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
/// <summary>
/// Read-only access layer for the project audio settings.
/// </summary>
public class GMAudioOptions_View : GMOptionsBase_View
{
    #region MVC Format data members

	private GMAudioOptions_Model		objectModel				{ get { return m_pObject as GMAudioOptions_Model; } }
    #endregion

	internal override Type	ModelType						//!	The model type this view uses
	{
		get { return typeof(GMAudioOptions_Model); }
	}


    #region MVC Format Functions


    #region Properties

    public	Type				parentType						//! The type of this view's parent
    {
        get { return typeof(GMOptionsBase_View); }
    }
    public	GMOptionsBase_View						parent							//! The parent of this view
    {
        get { return this; }
    }
    public	List<GMAudioGroup_View>						audioGroups									//! Collection of audio groups that this project uses
    {
		get
		{
			// Null when the model has no list; otherwise a fresh list of views with null groups
			// left out.
			if (objectModel.audioGroups == null) return null;
			List<GMAudioGroup_View> viewList = new List<GMAudioGroup_View>();
			foreach (GMAudioGroup_Model gmodel in objectModel.audioGroups) { if (gmodel != null) viewList.Add(gmodel.view); }
			return viewList;
		}
    }		

    #endregion


    #region Constructors

    public	GMAudioOptions_View(GMAudioOptions_Model _model)
        :base(_model)
    {
    }
    
    #endregion
	public new GMAudioOptions_View		Clone()					//! create a deep clone of a view
	{
		return base.Clone() as GMAudioOptions_View;
	}


    #endregion


}

}
