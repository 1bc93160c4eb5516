/*
 * Holds an audio emitter's list of sound sub-models and carries that list through each lifecycle
 * step the framework runs: copying, merging, registration, dirty tracking, config deltas, deletion
 * and finalisation. These steps visit the non-null sounds alongside the base class step. The
 * sounds property reads and writes through the config-property layer and raises a change event.
 * The controller and view are created lazily. Copy gives this model its own clones of each sound,
 * whereas OverwriteWithModel reuses matching sound instances by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
[DataContract]
public class GMAudioEmitter_Model : GMResource_Model
{

    #region MVC Format data members
	/// <summary>
	/// Null means there is no list at all. Individual entries may also be null, and the walks below
	/// skip them.
	/// </summary>
	private List<GMSound_Model>	m_sounds = null;    // Special Type: MVCObject
    #endregion

	internal static MVCVersion	LatestMVCVersion		//! The most recent MVC version of this model
	{
		get { return MVCVersion.Parse("1.0"); }
	}

    #region MVC Format Functions


    #region Properties

    public	GMAudioEmitter_Controller	controller						//!	The controller for this model
    {
        get
        {
			// Created only on first access; later calls return the cached instance.
			if (m_controller == null)
			{
				CreateController();
			}
			return m_controller as GMAudioEmitter_Controller;
		}
    }
    public	GMAudioEmitter_View	view							//!	The view for this model
    {
        get
        {
			if (m_view == null)
			{
				CreateView();
			}
			return m_view as GMAudioEmitter_View;
  		}
    }
    public	Type				parentType						//! The type of this model's parent
    {
        get { return typeof(GMResource_Model); }
    }
    public	GMResource_Model						parent							//! The parent of this model
    {
        get { return this; }
    }
    [DataMember]
    public	List<GMSound_Model>						sounds									//! List of sounds used by this asset.  A map can only play sounds from this list of sounds.
    {
		// Reads through GetConfigProperty, passing the property name and m_sounds, rather than
		// returning the field directly.
		get { return (List<GMSound_Model>)GetConfigProperty("sounds", m_sounds); }
		set
		{
			// Writes to a locked or deleted model are dropped and raise no change event.
			if (!m_locked && !m_deleted)
			{
				SetConfigProperty<List<GMSound_Model>>("sounds", value, ref m_sounds);
				Throw_OnChange("sounds");
			}
		}
    }		

    #endregion


    #region Constructors

    public	GMAudioEmitter_Model()
	{
		m_modelName = "GMAudioEmitter";
		m_mvcversion = GMAudioEmitter_Model.LatestMVCVersion;
	}

	public	GMAudioEmitter_Model(Guid _id, ModelManager _pModelManager)
		: base(_id, _pModelManager)
	{
		m_modelName = "GMAudioEmitter";
		m_mvcversion = GMAudioEmitter_Model.LatestMVCVersion;
	}

	public	GMAudioEmitter_Model(Guid _id, ModelManager _pModelManager, GMAudioEmitter_Model _cloneModel)
		: base(_id, _pModelManager, _cloneModel)
	{
		// Unlike the other two constructors, this one does not assign m_mvcversion.
		m_modelName = "GMAudioEmitter";
	}
    
    #endregion


	public override void	Copy(ModelBase _copyModel, bool _sendEvents = true)					//!	Copy another model of the same class into this one
	{
		base.Copy(_copyModel, _sendEvents);
		GMAudioEmitter_Model	copyModel = _copyModel as GMAudioEmitter_Model;
		// When the source is not an emitter model, the method returns after the base copy and
		// leaves m_sounds untouched.
		if (copyModel == null) return;

		// The list is copied first, then each non-null entry is replaced with its clone, so this
		// model shares no sound objects with the source. Null entries stay null.
		m_sounds = (copyModel.m_sounds != null) ? new List<GMSound_Model>(copyModel.m_sounds) : null;
		if (m_sounds != null)
		{
			List<GMSound_Model>	tempCloneList = new List<GMSound_Model>(m_sounds);
			// Null entries are kept as they are, like the other loops that skip nulls.
			for(int i = 0; i < tempCloneList.Count; ++i) if (m_sounds[i] != null) m_sounds[i] = m_sounds[i].Clone();
		}

		// The change event fires only when _sendEvents is true; the list is replaced either way.
		if (_sendEvents) Throw_OnChange("sounds");
	}

    
    #region MVC Format helper functions

	internal override void	OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)			//!	Copy another model of the same class into this one
	{
		base.OverwriteWithModel(_copyModel, _changeList);
		GMAudioEmitter_Model	copyModel = _copyModel as GMAudioEmitter_Model;
		if (copyModel == null) return;

		if (copyModel.m_sounds == null)
		{
			m_sounds = null;
		}
		else
		{
			List<GMSound_Model> sounds = new List<GMSound_Model>(copyModel.m_sounds.Count);
			foreach (GMSound_Model newModel in copyModel.m_sounds)
			{
				// Matches by id against the current list, so an existing sound object survives the
				// merge and is updated in place. For example, current [A, B] and source [B2, C],
				// where B2 has B's id, give [B overwritten from B2, C], and A is dropped from the
				// list.
				GMSound_Model oldModel = (m_sounds != null) ? m_sounds.Find(delegate(GMSound_Model _model) { return _model.id == newModel.id; }) : null;
                if (oldModel != null)
				{
					oldModel.OverwriteWithModel(newModel, _changeList);
					sounds.Add(oldModel);
				}
                else
                {
                    // With no match, the source's own instance is taken into this list without
                    // cloning.
                    sounds.Add(newModel);
                }
			}
			m_sounds = sounds;
		}
		// Recorded even when the source list was null or nothing changed.
		_changeList.Add(new ModelPropertyChange(this, "sounds"));
	}

	#region MVC collection accessors

	public override List<ModelBase>	AllSubMVCModels()
	{
		List<ModelBase>	modelList = base.AllSubMVCModels();

		if (m_sounds != null)
		{
			foreach (GMSound_Model smodel in m_sounds)
			{
				if (smodel != null)
				{
					// Each sound is followed directly by its own nested models, so after the base
					// entries the result is depth-first.
					modelList.Add((ModelBase)smodel);
					modelList.AddRange(smodel.AllSubMVCModels());
				}
			}
		}


		return modelList;
	}

	#endregion

    protected override void	CreateController()
    {
        m_controller = CreateAccess(typeof(GMAudioEmitter_Controller));
    }
    protected override void	CreateView()
    {
        m_view = CreateAccess(typeof(GMAudioEmitter_View));
    }

	internal override void	DeleteMVCObjectReferences()
	{

		// Iterates m_sounds itself. The Destroy and Dispose walks below iterate a snapshot, so
		// changes to m_sounds during those calls cannot break the enumeration.
		if (m_sounds != null)	foreach (GMSound_Model ci in m_sounds)	if (ci != null) ci.Delete();

		base.DeleteMVCObjectReferences();
	}
	internal override void	DestroyMVCObjectReferences()
	{
		if (m_sounds != null)	foreach (GMSound_Model ci in new List<GMSound_Model>(m_sounds))	if (ci != null) ci.Destroy();

		base.DestroyMVCObjectReferences();
	}

	internal override void	DisposeMVCObjectReferences()
	{
		if (m_sounds != null)	foreach (GMSound_Model ci in new List<GMSound_Model>(m_sounds))	if (ci != null) ci.Dispose();

		base.DisposeMVCObjectReferences();
	}
	#region Serialisation and Cloning

	#region MVC format data and config deltas

	protected override List<string>		CollectionsWithDeltaChanges(string _configName)
	{
		List<string>	collections = new List<string>();
		// The result is either empty or just "sounds", which is added only when the list has
		// changes in the named config.
		if (ListHasDeltaChanges<GMSound_Model>(sounds, _configName)) collections.Add("sounds");
		return collections;
	}

	internal override void				PushConfig_Collections(string _configName)
	{
		ConfigDelta	currentConfig;
		// When no delta exists for the config, nothing is restored, but the base step still runs.
		if (ConfigDeltas.TryGetValue(_configName, out currentConfig))
		{
			currentConfig.RestoreListChanges<GMSound_Model>(sounds, "sounds");
		}
		base.PushConfig_Collections(_configName);
	}

	internal override void				PopConfig_Collections()
	{
		// An empty stack returns before the base step as well.
		if (ConfigStack.Count == 0) return;
		// Pops only to reach the top delta, records the list changes into it, then pushes it back,
		// so the stack depth is unchanged.
		ConfigDelta	currentConfig = ConfigStack.Pop();
		currentConfig.EnumerateListChanges<GMSound_Model>(sounds, "sounds");
		ConfigStack.Push(currentConfig);
		base.PopConfig_Collections();
	}

	protected override void				MVCConfigsFunction(MethodBase _method, params object[] _params)
	{
		if (sounds != null)
		{
			foreach (GMSound_Model smodel in sounds)
			{
				// Invokes the reflected method on each non-null sound with the same arguments; the
				// base is not called.
				if (smodel != null) _method.Invoke(smodel, _params);
			}
		}
	}

	#endregion

	#region MVC Format sub resource configs

	protected override void				AddSubMVCDeltas(Dictionary<string, Dictionary<Guid,ConfigDelta>> _configDeltas)
	{
		if (sounds != null)
		{
			foreach (GMSound_Model smodel in sounds)
			{
				if (smodel != null) smodel.AbsorbConfigDeltas(_configDeltas);
			}
		}
	}

	#endregion

	#region MVC Format sub resource cleanup

	protected override bool				CheckSubMVCDirty()
	{
		if (m_sounds != null)
		{
			foreach (GMSound_Model smodel in m_sounds)
			{
				if (smodel != null)
				{
					// Stops at the first dirty sound, so the base check runs only when no sound is
					// dirty.
					if (smodel.CheckDirty()) return true;
				}
			}
		}
		return base.CheckSubMVCDirty();
	}
	protected override void				SetSubMVCDirty(bool _dirty)
	{
		if (m_sounds != null)
		{
			foreach (GMSound_Model smodel in m_sounds)
			{
				if (smodel != null)
				{
					smodel.SetDirty(_dirty, true);
				}
			}
		}
		base.SetSubMVCDirty(_dirty);
	}

	public override void				RegisterSubMVCModels()
	{
		if (m_sounds != null)
		{
			foreach (GMSound_Model smodel in m_sounds)
			{
				if (smodel != null)
				{
					// Each sound is registered before its own sub-models, and all sounds are
					// registered before the base step.
					ModelManager.RegisterObject(smodel);
					smodel.RegisterSubMVCModels();
				}
			}
		}
		base.RegisterSubMVCModels();
	}
	internal override void				ReregisterSubMVCModels()
	{
		if (m_sounds != null)
		{
			foreach (GMSound_Model smodel in m_sounds)
			{
				if (smodel != null)
				{
					ModelManager.ReregisterObject(smodel);
					smodel.ReregisterSubMVCModels();
				}
			}
		}
		base.ReregisterSubMVCModels();
	}

	protected override void				ClearSubMVCConfigDeltas(string _config)
	{
		if (sounds != null)
		{
			foreach (GMSound_Model smodel in sounds)
			{
				// Goes through the sounds property, like the other config-delta walks, not through
				// m_sounds.
				if (smodel != null) smodel.ClearConfigDelta(_config);
			}
		}
		base.ClearSubMVCConfigDeltas(_config);
	}

	#endregion

	#region MVC Methods

	public override void		Finalise()
	{
		if (m_sounds != null)
		{
			foreach (GMSound_Model smodel in m_sounds)
			{
				if (smodel != null) smodel.Finalise();
			}
		}


		base.Finalise();
	}
	#endregion

	#endregion

    #endregion
    #endregion
	public	new GMAudioEmitter_Model		Clone()					//!	Clone this object model without events
	{
		// Yields null if the base clone is not an emitter model.
		return base.Clone() as GMAudioEmitter_Model;
	}


}

}
