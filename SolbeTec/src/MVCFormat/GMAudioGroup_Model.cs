/*
 * Audio group model with no collections of its own. Most of its overrides just pass through to the
 * group base class, and the config and sub-delta hooks do nothing. Its one extra behaviour is
 * registering itself with ResourceManager. This happens when it is built by the parameterless or
 * id constructors, which also give it a default group name, and again on Finalise.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
[DataContract]
public class GMAudioGroup_Model : GMBaseGroup_Model
{

	internal static MVCVersion	LatestMVCVersion		//! The most recent MVC version of this model
	{
		get { return MVCVersion.Parse("1.0"); }
	}

    #region MVC Format Functions


    #region Properties

    public	GMAudioGroup_Controller	controller						//!	The controller for this model
    {
        get
        {
			// The controller and the view are each built once, on first request, and then cached.
			if (m_controller == null)
			{
				CreateController();
			}
			return m_controller as GMAudioGroup_Controller;
		}
    }
    public	GMAudioGroup_View	view							//!	The view for this model
    {
        get
        {
			if (m_view == null)
			{
				CreateView();
			}
			return m_view as GMAudioGroup_View;
  		}
    }
    public	Type				parentType						//! The type of this model's parent
    {
        get { return typeof(GMBaseGroup_Model); }
    }
    public	GMBaseGroup_Model						parent							//! The parent of this model
    {
        get { return this; }
    }
    #endregion


    #region Constructors

    public	GMAudioGroup_Model()
	{
		m_modelName = "GMAudioGroup";
		m_mvcversion = GMAudioGroup_Model.LatestMVCVersion;
		// New groups start with this name. The clone constructor below neither sets the name nor
		// calls AudioGroupAdd.
		groupName = "audiogroup_default";
		ResourceManager.AudioGroupAdd(this);
	}

	public	GMAudioGroup_Model(Guid _id, ModelManager _pModelManager)
		: base(_id, _pModelManager)
	{
		m_modelName = "GMAudioGroup";
		m_mvcversion = GMAudioGroup_Model.LatestMVCVersion;
		groupName = "audiogroup_default";
		ResourceManager.AudioGroupAdd(this);
	}

	public	GMAudioGroup_Model(Guid _id, ModelManager _pModelManager, GMAudioGroup_Model _cloneModel)
		: base(_id, _pModelManager, _cloneModel)
	{
		m_modelName = "GMAudioGroup";
	}
    
    #endregion


	public override void	Copy(ModelBase _copyModel, bool _sendEvents = true)					//!	Copy another model of the same class into this one
	{
		// There are no fields beyond the base class, so copying is left entirely to it.
		base.Copy(_copyModel, _sendEvents);
	}

    
    #region MVC Format helper functions

	internal override void	OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)			//!	Copy another model of the same class into this one
	{
		base.OverwriteWithModel(_copyModel, _changeList);
	}

	#region MVC collection accessors

	public override List<ModelBase>	AllSubMVCModels()
	{
		List<ModelBase>	modelList = base.AllSubMVCModels();


		// Returns only the base class's list, as this model holds no sub-models.
		return modelList;
	}

	#endregion

    protected override void	CreateController()
    {
        m_controller = CreateAccess(typeof(GMAudioGroup_Controller));
    }
    protected override void	CreateView()
    {
        m_view = CreateAccess(typeof(GMAudioGroup_View));
    }

	internal override void	DeleteMVCObjectReferences()
	{

		base.DeleteMVCObjectReferences();
	}
	internal override void	DestroyMVCObjectReferences()
	{
		base.DestroyMVCObjectReferences();
	}

	internal override void	DisposeMVCObjectReferences()
	{
		base.DisposeMVCObjectReferences();
	}
	#region Serialisation and Cloning

	#region MVC format data and config deltas

	internal override void				PushConfig_Collections(string _configName)
	{
		base.PushConfig_Collections(_configName);
	}

	internal override void				PopConfig_Collections()
	{
		base.PopConfig_Collections();
	}

	/// <summary>
	/// Empty and does not call the base, since there are no child models to invoke the method on.
	/// </summary>
	protected override void				MVCConfigsFunction(MethodBase _method, params object[] _params)
	{
	}

	#endregion

	#region MVC Format sub resource configs

	/// <summary>
	/// Likewise empty: there are no child deltas to absorb.
	/// </summary>
	protected override void				AddSubMVCDeltas(Dictionary<string, Dictionary<Guid,ConfigDelta>> _configDeltas)
	{
	}

	#endregion

	#region MVC Methods

	public override void		Finalise()
	{
		// Adds the group to ResourceManager again before the base finalise, so a group that did
		// not pass through the registering constructors is added here too.
		ResourceManager.AudioGroupAdd(this);

		base.Finalise();
	}
	#endregion

	#endregion

    #endregion
    #endregion
	public	new GMAudioGroup_Model		Clone()					//!	Clone this object model without events
	{
		// Null if the base clone is not an audio group model.
		return base.Clone() as GMAudioGroup_Model;
	}


}

}
