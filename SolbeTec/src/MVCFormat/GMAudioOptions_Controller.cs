/*
 * Shows the audio options model's list of audio group models to the inspector as a list of group
 * controllers. Controller lists written back are mapped to model lists by id.
 */
using System;
using System.Collections.Generic;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
[Inspectable("GMAudioOptions", null, 428, IsLocalised=false)]
public class GMAudioOptions_Controller : GMOptionsBase_Controller
{
    #region MVC Format data members

	/// <summary>
	/// Casts the shared model reference; the result is null if that reference is not an audio
	/// options model.
	/// </summary>
	private GMAudioOptions_Model	objectModel				{ get { return m_pObject as GMAudioOptions_Model; } }
    #endregion

	internal override Type	ModelType						//!	The model type this controller uses
	{
		get { return typeof(GMAudioOptions_Model); }
	}


    #region MVC Format functions


    #region Properties

    public	GMAudioOptions_View			view							//!	The view for this controller's model
    {
        get { return m_pObject.view as GMAudioOptions_View; }
    }

    public	Type				parentType						//! The type of this controller's parent
    {
        get { return typeof(GMOptionsBase_Controller); }
    }
    public	GMOptionsBase_Controller						parent							//! The parent of this controller
    {
        get { return this; }
    }

    [Inspectable("audioGroups", "Inspector_Tooltip_audioGroups", 457, IsLocalised=false)]
    public	List<GMAudioGroup_Controller>					audioGroups									//! Collection of audio groups that this project uses
    {
		// A new list is built on every read, so adding to or removing from the returned list does
		// not change the model. Null groups are left out, and a null model list gives null.
		get
		{
			if (objectModel.audioGroups == null) return null;
			List<GMAudioGroup_Controller> controllerList = new List<GMAudioGroup_Controller>();
			foreach (GMAudioGroup_Model gmodel in objectModel.audioGroups) { if (gmodel != null) controllerList.Add(gmodel.controller); }
			return controllerList;
		}
		set
		{
			// Writes are ignored while the model is locked; the model's own setter also checks the
			// locked and deleted state.
			if (!objectModel.locked)
			{
				if (value == null) { objectModel.audioGroups = null; }
				else
				{
					List<GMAudioGroup_Model> modelList = new List<GMAudioGroup_Model>();
					// Each controller is resolved back to its model through the ModelManager,
					// using the controller's id.
					foreach (GMAudioGroup_Controller gcontroller in value) { modelList.Add(m_pObject.ModelManager.FindObject<GMAudioGroup_Model>(gcontroller.id)); }
					objectModel.audioGroups = modelList;
				}
			}
		}
    }		

    #endregion


    #region Constructors

    public	GMAudioOptions_Controller(GMAudioOptions_Model _model)
        :base(_model)
    {
    }
    
    #endregion


    #region MVC format helper functions

	public new GMAudioOptions_Controller	Clone()					//!	Clone this object, model and views but with no events
	{
		return base.Clone() as GMAudioOptions_Controller;
	}
	#endregion

    #endregion


}

}
