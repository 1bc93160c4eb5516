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
/// Inspector-facing access layer for an audio emitter model.
/// </summary>
[Inspectable("GMAudioEmitter", null, 430, IsLocalised=false)]
public class GMAudioEmitter_Controller : GMResource_Controller
{
    #region MVC Format data members

	private GMAudioEmitter_Model	objectModel				{ get { return m_pObject as GMAudioEmitter_Model; } }
    #endregion

	internal override Type	ModelType						//!	The model type this controller uses
	{
		get { return typeof(GMAudioEmitter_Model); }
	}


    #region MVC Format functions


    #region Properties

    public	GMAudioEmitter_View			view							//!	The view for this controller's model
    {
        get { return m_pObject.view as GMAudioEmitter_View; }
    }

    public	Type				parentType						//! The type of this controller's parent
    {
        get { return typeof(GMResource_Controller); }
    }
    public	GMResource_Controller						parent							//! The parent of this controller
    {
        get { return this; }
    }

    /// <summary>
    /// Exposes the sounds as controllers; null sound entries are skipped on read.
    /// </summary>
    [Inspectable("sounds", "Inspector_Tooltip_sounds", 459, IsLocalised=false)]
    public	List<GMSound_Controller>					sounds									//! List of sounds used by this asset.  A map can only play sounds from this list of sounds.
    {
		get
		{
			if (objectModel.sounds == null) return null;
			// A new list is built on every read, so adding to it does not change the model.
			List<GMSound_Controller> controllerList = new List<GMSound_Controller>();
			foreach (GMSound_Model smodel in objectModel.sounds) { if (smodel != null) controllerList.Add(smodel.controller); }
			return controllerList;
		}
		set
		{
			// Only the lock is checked here; the model setter additionally ignores writes to a
			// deleted model.
			if (!objectModel.locked)
			{
				if (value == null) { objectModel.sounds = null; }
				else
				{
					List<GMSound_Model> modelList = new List<GMSound_Model>();
					// Each controller is mapped back to the model registered under its id; an id
					// unknown to the manager adds whatever FindObject returns for it.
					foreach (GMSound_Controller scontroller in value) { modelList.Add(m_pObject.ModelManager.FindObject<GMSound_Model>(scontroller.id)); }
					objectModel.sounds = modelList;
				}
			}
		}
    }		

    #endregion


    #region Constructors

    public	GMAudioEmitter_Controller(GMAudioEmitter_Model _model)
        :base(_model)
    {
    }
    
    #endregion


    #region MVC format helper functions

	public new GMAudioEmitter_Controller	Clone()					//!	Clone this object, model and views but with no events
	{
		return base.Clone() as GMAudioEmitter_Controller;
	}
	#endregion

    #endregion


}

}
