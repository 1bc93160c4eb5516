/*
 * Keeps the project's list of audio group models and carries it through each framework lifecycle
 * step. Copying, merging by id, registration with the ModelManager, dirty tracking, config-delta
 * push and pop, deletion and finalisation each visit the non-null groups, usually before handing
 * on to the options base class. The audioGroups property reads and writes through the config layer
 * and raises a change event. The controller and view are built lazily. Finalise reaches each
 * group's own Finalise, which adds that group to ResourceManager.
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
public class GMAudioOptions_Model : GMOptionsBase_Model
{

    #region MVC Format data members
	/// <summary>
	/// May be null, and individual entries may be null as well; the loops below skip null entries.
	/// </summary>
	private List<GMAudioGroup_Model>	m_audioGroups = null;    // Special Type: MVCObject
    #endregion

	internal static MVCVersion	LatestMVCVersion		//! The most recent MVC version of this model
	{
		get { return MVCVersion.Parse("1.0"); }
	}

    #region MVC Format Functions


    #region Properties

    public	GMAudioOptions_Controller	controller						//!	The controller for this model
    {
        get
        {
			// Built on first access and reused afterwards; the view below works the same way.
			if (m_controller == null)
			{
				CreateController();
			}
			return m_controller as GMAudioOptions_Controller;
		}
    }
    public	GMAudioOptions_View	view							//!	The view for this model
    {
        get
        {
			if (m_view == null)
			{
				CreateView();
			}
			return m_view as GMAudioOptions_View;
  		}
    }
    public	Type				parentType						//! The type of this model's parent
    {
        get { return typeof(GMOptionsBase_Model); }
    }
    public	GMOptionsBase_Model						parent							//! The parent of this model
    {
        get { return this; }
    }
    [DataMember]
    public	List<GMAudioGroup_Model>						audioGroups									//! The collection of audio groups for this project
    {
		// Reads through GetConfigProperty, passing the property name and the backing field,
		// instead of returning m_audioGroups directly.
		get { return (List<GMAudioGroup_Model>)GetConfigProperty("audioGroups", m_audioGroups); }
		set
		{
			// A locked or deleted model ignores the assignment and sends no change event.
			if (!m_locked && !m_deleted)
			{
				SetConfigProperty<List<GMAudioGroup_Model>>("audioGroups", value, ref m_audioGroups);
				Throw_OnChange("audioGroups");
			}
		}
    }		

    #endregion


    #region Constructors

    public	GMAudioOptions_Model()
	{
		m_modelName = "GMAudioOptions";
		m_mvcversion = GMAudioOptions_Model.LatestMVCVersion;
	}

	public	GMAudioOptions_Model(Guid _id, ModelManager _pModelManager)
		: base(_id, _pModelManager)
	{
		m_modelName = "GMAudioOptions";
		m_mvcversion = GMAudioOptions_Model.LatestMVCVersion;
	}

	public	GMAudioOptions_Model(Guid _id, ModelManager _pModelManager, GMAudioOptions_Model _cloneModel)
		: base(_id, _pModelManager, _cloneModel)
	{
		// Only the model name is assigned here; m_mvcversion is not.
		m_modelName = "GMAudioOptions";
	}
    
    #endregion


	public override void	Copy(ModelBase _copyModel, bool _sendEvents = true)					//!	Copy another model of the same class into this one
	{
		base.Copy(_copyModel, _sendEvents);
		GMAudioOptions_Model	copyModel = _copyModel as GMAudioOptions_Model;
		// A source of another type stops after the base copy.
		if (copyModel == null) return;

		// Copies the list, then swaps every non-null entry for its clone, so the two options
		// models end up holding separate group objects. For example, a source of [G1, null, G2]
		// becomes [clone of G1, null, clone of G2].
		m_audioGroups = (copyModel.m_audioGroups != null) ? new List<GMAudioGroup_Model>(copyModel.m_audioGroups) : null;
		if (m_audioGroups != null)
		{
			List<GMAudioGroup_Model>	tempCloneList = new List<GMAudioGroup_Model>(m_audioGroups);
			for(int i = 0; i < tempCloneList.Count; ++i) if (m_audioGroups[i] != null) m_audioGroups[i] = m_audioGroups[i].Clone();
		}

		// Raised only when _sendEvents is true.
		if (_sendEvents) Throw_OnChange("audioGroups");
	}

    
    #region MVC Format helper functions

	internal override void	OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)			//!	Copy another model of the same class into this one
	{
		base.OverwriteWithModel(_copyModel, _changeList);
		GMAudioOptions_Model	copyModel = _copyModel as GMAudioOptions_Model;
		if (copyModel == null) return;

		if (copyModel.m_audioGroups == null)
		{
			m_audioGroups = null;
		}
		else
		{
			List<GMAudioGroup_Model> newlist = new List<GMAudioGroup_Model>(copyModel.m_audioGroups.Count);
			foreach (GMAudioGroup_Model newModel in copyModel.m_audioGroups)
			{
				// Looks for a group with the same id in the current list. A match is kept and
				// overwritten from the source, so its identity is preserved. The new list follows
				// the source's order and drops any group the source lacks.
				GMAudioGroup_Model model = (m_audioGroups != null) ? m_audioGroups.Find(delegate(GMAudioGroup_Model _model) { return _model.id == newModel.id; }) : null;
                if (model != null)
				{
					model.OverwriteWithModel(newModel, _changeList);
					newlist.Add(model);
				}
                else
                {
                    // Unmatched source groups are adopted as they are, not cloned.
                    newlist.Add(newModel);
                }
			}
			m_audioGroups = newlist;
		}
		// Added whether or not anything changed, including when the list became null.
		_changeList.Add(new ModelPropertyChange(this, "audioGroups"));
	}

	#region MVC collection accessors

	public override List<ModelBase>	AllSubMVCModels()
	{
		List<ModelBase>	modelList = base.AllSubMVCModels();

		if (m_audioGroups != null)
		{
			foreach (GMAudioGroup_Model gmodel in m_audioGroups)
			{
				if (gmodel != null)
				{
					modelList.Add((ModelBase)gmodel);
					// Each group is followed by its own nested models.
					modelList.AddRange(gmodel.AllSubMVCModels());
				}
			}
		}


		return modelList;
	}

	#endregion

    protected override void	CreateController()
    {
        m_controller = CreateAccess(typeof(GMAudioOptions_Controller));
    }
    protected override void	CreateView()
    {
        m_view = CreateAccess(typeof(GMAudioOptions_View));
    }

	internal override void	DeleteMVCObjectReferences()
	{

		// Deletes straight over m_audioGroups. The Destroy and Dispose loops below walk a copied
		// list, so the loop keeps going if those calls modify m_audioGroups.
		if (m_audioGroups != null)	foreach (GMAudioGroup_Model gi in m_audioGroups)	if (gi != null) gi.Delete();

		base.DeleteMVCObjectReferences();
	}
	internal override void	DestroyMVCObjectReferences()
	{
		if (m_audioGroups != null)	foreach (GMAudioGroup_Model gi in new List<GMAudioGroup_Model>(m_audioGroups))	if (gi != null) gi.Destroy();

		base.DestroyMVCObjectReferences();
	}

	internal override void	DisposeMVCObjectReferences()
	{
		if (m_audioGroups != null)	foreach (GMAudioGroup_Model gi in new List<GMAudioGroup_Model>(m_audioGroups))	if (gi != null) gi.Dispose();

		base.DisposeMVCObjectReferences();
	}
	#region Serialisation and Cloning

	#region MVC format data and config deltas

	protected override List<string>		CollectionsWithDeltaChanges(string _configName)
	{
		List<string>	collections = new List<string>();
		// Yields either an empty list or just "audioGroups".
		if (ListHasDeltaChanges<GMAudioGroup_Model>(audioGroups, _configName)) collections.Add("audioGroups");
		return collections;
	}

	internal override void				PushConfig_Collections(string _configName)
	{
		ConfigDelta	currentConfig;
		// Without a delta for this config nothing is restored, yet the base push still runs.
		if (ConfigDeltas.TryGetValue(_configName, out currentConfig))
		{
			currentConfig.RestoreListChanges<GMAudioGroup_Model>(audioGroups, "audioGroups");
		}
		base.PushConfig_Collections(_configName);
	}

	internal override void				PopConfig_Collections()
	{
		// With an empty stack the method returns at once and the base pop is skipped.
		if (ConfigStack.Count == 0) return;
		// The top delta is taken off only long enough to record list changes into it and is then
		// pushed back, so the stack depth is unchanged.
		ConfigDelta	currentConfig = ConfigStack.Pop();
		currentConfig.EnumerateListChanges<GMAudioGroup_Model>(audioGroups, "audioGroups");
		ConfigStack.Push(currentConfig);
		base.PopConfig_Collections();
	}

	protected override void				MVCConfigsFunction(MethodBase _method, params object[] _params)
	{
		if (audioGroups != null)
		{
			foreach (GMAudioGroup_Model gmodel in audioGroups)
			{
				// Calls the reflected method on each non-null group with the given arguments; no
				// base call follows.
				if (gmodel != null) _method.Invoke(gmodel, _params);
			}
		}
	}

	#endregion

	#region MVC Format sub resource configs

	protected override void				AddSubMVCDeltas(Dictionary<string, Dictionary<Guid,ConfigDelta>> _configDeltas)
	{
		if (audioGroups != null)
		{
			foreach (GMAudioGroup_Model gmodel in audioGroups)
			{
				// Each group adds its own deltas into the shared dictionary.
				if (gmodel != null) gmodel.AbsorbConfigDeltas(_configDeltas);
			}
		}
	}

	#endregion

	#region MVC Format sub resource cleanup

	protected override bool				CheckSubMVCDirty()
	{
		if (m_audioGroups != null)
		{
			foreach (GMAudioGroup_Model gmodel in m_audioGroups)
			{
				if (gmodel != null)
				{
					// Returns true at the first dirty group; the base check is reached only if no
					// group is dirty.
					if (gmodel.CheckDirty()) return true;
				}
			}
		}
		return base.CheckSubMVCDirty();
	}
	protected override void				SetSubMVCDirty(bool _dirty)
	{
		if (m_audioGroups != null)
		{
			foreach (GMAudioGroup_Model gmodel in m_audioGroups)
			{
				if (gmodel != null)
				{
					gmodel.SetDirty(_dirty, true);
				}
			}
		}
		base.SetSubMVCDirty(_dirty);
	}

	public override void				RegisterSubMVCModels()
	{
		if (m_audioGroups != null)
		{
			foreach (GMAudioGroup_Model gmodel in m_audioGroups)
			{
				if (gmodel != null)
				{
					// Registers each group with the manager before its own sub-models, and all
					// groups before the base class's sub-models.
					ModelManager.RegisterObject(gmodel);
					gmodel.RegisterSubMVCModels();
				}
			}
		}
		base.RegisterSubMVCModels();
	}
	internal override void				ReregisterSubMVCModels()
	{
		if (m_audioGroups != null)
		{
			foreach (GMAudioGroup_Model gmodel in m_audioGroups)
			{
				if (gmodel != null)
				{
					ModelManager.ReregisterObject(gmodel);
					gmodel.ReregisterSubMVCModels();
				}
			}
		}
		base.ReregisterSubMVCModels();
	}

	protected override void				ClearSubMVCConfigDeltas(string _config)
	{
		if (audioGroups != null)
		{
			foreach (GMAudioGroup_Model gmodel in audioGroups)
			{
				// Uses the audioGroups property rather than the field, like the other config-delta
				// walks.
				if (gmodel != null) gmodel.ClearConfigDelta(_config);
			}
		}
		base.ClearSubMVCConfigDeltas(_config);
	}

	#endregion

	#region MVC Methods

	public override void		Finalise()
	{
		if (m_audioGroups != null)
		{
			foreach (GMAudioGroup_Model gmodel in m_audioGroups)
			{
				// Group finalisation, which includes each group's ResourceManager add, happens
				// before the base finalise.
				if (gmodel != null) gmodel.Finalise();
			}
		}


		base.Finalise();
	}
	#endregion

	#endregion

    #endregion
    #endregion
	public	new GMAudioOptions_Model		Clone()					//!	Clone this object model without events
	{
		// Null if the base clone is not an audio options model.
		return base.Clone() as GMAudioOptions_Model;
	}


}

}
