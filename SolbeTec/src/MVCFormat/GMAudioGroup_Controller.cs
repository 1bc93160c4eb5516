using System;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
/// <summary>
/// Inspector-facing access layer for an audio group model; all editable fields come from the base
/// group controller.
/// </summary>
[Inspectable("GMAudioGroup", null, 199, IsLocalised=false)]
public class GMAudioGroup_Controller : GMBaseGroup_Controller
{
    #region MVC Format data members

	private GMAudioGroup_Model	objectModel				{ get { return m_pObject as GMAudioGroup_Model; } }
    #endregion

	internal override Type	ModelType						//!	The model type this controller uses
	{
		get { return typeof(GMAudioGroup_Model); }
	}


    #region MVC Format functions


    #region Properties

    public	GMAudioGroup_View			view							//!	The view for this controller's model
    {
        get { return m_pObject.view as GMAudioGroup_View; }
    }

    public	Type				parentType						//! The type of this controller's parent
    {
        get { return typeof(GMBaseGroup_Controller); }
    }
    public	GMBaseGroup_Controller						parent							//! The parent of this controller
    {
        get { return this; }
    }
    #endregion


    #region Constructors

    /// <summary>
    /// Takes the model it wraps; controllers are normally created through the model's controller
    /// property.
    /// </summary>
    public	GMAudioGroup_Controller(GMAudioGroup_Model _model)
        :base(_model)
    {
    }
    
    #endregion


    #region MVC format helper functions

	/// <summary>
	/// Typed wrapper over the base clone; null if the base returns another type.
	/// </summary>
	public new GMAudioGroup_Controller	Clone()					//!	Clone this object, model and views but with no events
	{
		return base.Clone() as GMAudioGroup_Controller;
	}
	#endregion

    #endregion


}

}
