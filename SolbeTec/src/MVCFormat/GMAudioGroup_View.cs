using System;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
/// <summary>
/// Read-only access layer for an audio group model; the exposed fields come from the base group
/// view.
/// </summary>
public class GMAudioGroup_View : GMBaseGroup_View
{
    #region MVC Format data members

	private GMAudioGroup_Model		objectModel				{ get { return m_pObject as GMAudioGroup_Model; } }
    #endregion

	internal override Type	ModelType						//!	The model type this view uses
	{
		get { return typeof(GMAudioGroup_Model); }
	}


    #region MVC Format Functions


    #region Properties

    public	Type				parentType						//! The type of this view's parent
    {
        get { return typeof(GMBaseGroup_View); }
    }
    public	GMBaseGroup_View						parent							//! The parent of this view
    {
        get { return this; }
    }
    #endregion


    #region Constructors

    /// <summary>
    /// Takes the model it wraps; views are normally created through the model's view property.
    /// </summary>
    public	GMAudioGroup_View(GMAudioGroup_Model _model)
        :base(_model)
    {
    }
    
    #endregion
	/// <summary>
	/// Typed wrapper over the base clone; null if the base returns another type.
	/// </summary>
	public new GMAudioGroup_View		Clone()					//! create a deep clone of a view
	{
		return base.Clone() as GMAudioGroup_View;
	}


    #endregion


}

}
