/*
 * Holds the editable data for one file inside an extension: its file name and original name,
 * init/final entries, kind, uncompress flag, the functions, constants and proxy files it contains,
 * a copy-to-targets value and an ordering of child ids. Scalar properties go through the base
 * class's config-aware get/set helpers, so a value may differ per pushed config, and each setter
 * raises a change event. Lifecycle overrides (copy, overwrite, register, dirty checks, config
 * push/pop, finalise, delete/destroy/dispose) walk the three child lists in the same order:
 * functions, constants, proxy files. Renaming the file also moves the file on disk and saves the
 * owning extension resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.MVCFormat
{
  /// <summary>
  /// Data contract model; only members marked DataMember are serialized, so extensionId is not
  /// written with this model.
  /// </summary>
  [DataContract]
  public class GMExtensionFile_Model : ModelBase
  {
    /// <summary>
    /// Version stamped onto new instances by the two non-cloning constructors.
    /// </summary>
    internal static MVCVersion LatestMVCVersion
    {
      get
      {
        return MVCVersion.Parse("1.0");
      }
    }

    #region getters/setters
    /// <summary>
    /// Created lazily on first access through CreateController, which builds it via CreateAccess.
    /// </summary>
    public GMExtensionFile_Controller controller
    {
      get
      {
        if (m_controller == null) CreateController();
        return m_controller as GMExtensionFile_Controller;
      }
    }

    /// <summary>
    /// Created lazily through CreateView on first access, in the same way as the controller.
    /// </summary>
    public GMExtensionFile_View view
    {
      get
      {
        if (m_view == null) CreateView();
        return m_view as GMExtensionFile_View;
      }
    }

    /// <summary>
    /// Always reports ModelBase as the parent type, whatever model actually owns this one.
    /// </summary>
    public Type parentType { get { return (typeof(ModelBase)); } }

    /// <summary>
    /// Returns this instance itself, not an owning extension model.
    /// </summary>
    public ModelBase parent { get { return this; } }


    [DataMember()]
    public string filename
    {
      get { return (string)GetConfigProperty("filename", m_filename); }
      // Order matters here: the file on disk is moved first, then the stored name changes and the
      // event fires, and only then is the owning extension saved so it records the new name.
      set
      {
        // Locked or deleted models silently ignore writes; the same guard opens every setter in
        // this class.
        if (m_locked || m_deleted) return;
        // Writing the value the property already has does nothing, so no disk move, event or save
        // happens.
        if (ComparePropertyValue(value, filename)) return;

        GMExtension_Model extensionModel = null;
        // The disk move only runs when this file already has a name and belongs to an extension; a
        // model with an empty extension id just updates its stored name.
        if (filename != null && extensionId != Guid.Empty)
        {
          // we need to rename the placeholder file that we saved on disc when we created this
          SourceControlAction action = new SourceControlAction("Rename placeholder file", null);
          // Old and new paths are both built under the same extension folder, so a rename never
          // moves the file to a different folder.
          string extensionPath = ResourceManager.GetExtensionPath(extensionId, null, false);
          string oldPath = RalvoVel.Combine(extensionPath, filename);
          string newPath = RalvoVel.Combine(extensionPath, value);
          action.MoveFile(oldPath, newPath);
          action.End();
        }

        // Stores through the config system, so under a pushed config the new name may be recorded
        // for that config and not for the base value.
        this.SetConfigProperty(nameof(filename), value, ref m_filename);
        Throw_OnChange(nameof(filename));

        // don't save the extension until after the base file has changed its `m_filename`,
        // otherwise the extension save action won't know it has a different filename
        // we need to save the extension, so that it can save the changed filename into its .extension.gmx file
        extensionModel = ResourceManager.RetrieveResource(extensionId) as GMExtension_Model;
        if (extensionModel != null)
        {
          IDE.SaveSelectedResources(new List<GMResource_Controller>() { extensionModel.controller }, null);
        }
      }
    }
    /// <summary>
    /// Backing value used as the fallback when no config-specific value exists.
    /// </summary>
    string m_filename = "";

    [DataMember()]
    public string origname
    {
      get { return (string)GetConfigProperty("origname", m_origname); }
      set
      {
        if (m_locked || m_deleted) return;
        if (ComparePropertyValue(value, origname)) return;

        this.SetConfigProperty(nameof(origname), value, ref m_origname);
        Throw_OnChange(nameof(origname));
      }
    }
    string m_origname = "";

    /// <summary>
    /// Stored as plain text; this model does not check or resolve it.
    /// </summary>
    [DataMember()]
    public string init
    {
      get { return (string)GetConfigProperty("init", m_init); }
      set
      {
        if (m_locked || m_deleted) return;
        if (ComparePropertyValue(value, init)) return;

        this.SetConfigProperty(nameof(init), value, ref m_init);
        Throw_OnChange(nameof(init));
      }
    }
    string m_init = "";

    [DataMember()]
    public string final
    {
      get { return (string)GetConfigProperty("final", m_final); }
      set
      {
        if (m_locked || m_deleted) return;
        if (ComparePropertyValue(value, final)) return;

        this.SetConfigProperty(nameof(final), value, ref m_final);
        Throw_OnChange(nameof(final));
      }
    }
    string m_final = "";

    /// <summary>
    /// Held as an int; this model gives no meaning to particular values.
    /// </summary>
    [DataMember()]
    public int kind
    {
      get { return (int)GetConfigProperty("kind", m_kind); }
      set
      {
        if (m_locked || m_deleted) return;
        if (ComparePropertyValue(value, kind)) return;

        this.SetConfigProperty(nameof(kind), value, ref m_kind);
        Throw_OnChange(nameof(kind));
      }
    }
    int m_kind;

    [DataMember()]
    public bool uncompress
    {
      get { return (bool)GetConfigProperty("uncompress", m_uncompress); }
      set
      {
        if (m_locked || m_deleted) return;
        if (ComparePropertyValue(value, uncompress)) return;

        this.SetConfigProperty(nameof(uncompress), value, ref m_uncompress);
        Throw_OnChange(nameof(uncompress));
      }
    }
    bool m_uncompress = false;

    /// <summary>
    /// Unlike the scalar setters, the list setters skip the equality check, so assigning the same
    /// list again still raises a change event.
    /// </summary>
    [DataMember()]
    public List<GMExtensionFunction_Model> functions
    {
      get { return (List<GMExtensionFunction_Model>)GetConfigProperty("functions", m_functions); }
      set
      {
        if (m_locked || m_deleted) return;

        this.SetConfigProperty(nameof(functions), value, ref m_functions);
        Throw_OnChange(nameof(functions));
      }
    }
    /// <summary>
    /// Child models owned by this file; they are registered, finalised, dirty-checked and deleted
    /// along with it.
    /// </summary>
    List<GMExtensionFunction_Model> m_functions = new List<GMExtensionFunction_Model>();

    [DataMember()]
    public List<GMExtensionConstant_Model> constants
    {
      get { return (List<GMExtensionConstant_Model>)GetConfigProperty("constants", m_constants); }
      set
      {
        if (m_locked || m_deleted) return;

        this.SetConfigProperty(nameof(constants), value, ref m_constants);
        Throw_OnChange(nameof(constants));
      }
    }
    List<GMExtensionConstant_Model> m_constants = new List<GMExtensionConstant_Model>();

    [DataMember()]
    public List<GMProxyFile_Model> ProxyFiles
    {
      get { return (List<GMProxyFile_Model>)GetConfigProperty("ProxyFiles", m_ProxyFiles); }
      set
      {
        if (m_locked || m_deleted) return;

        this.SetConfigProperty(nameof(ProxyFiles), value, ref m_ProxyFiles);
        Throw_OnChange(nameof(ProxyFiles));
      }
    }
    List<GMProxyFile_Model> m_ProxyFiles = new List<GMProxyFile_Model>();

    /// <summary>
    /// Defaults to -1. Legacy per-config values are moved into this property by
    /// FixDeprecatedValues.
    /// </summary>
    [DataMember()]
    [Configurable("copyToTargets")]
    public long copyToTargets
    {
      get { return (long)GetConfigProperty("copyToTargets", m_copyToTargets); }
      set
      {
        if (m_locked || m_deleted) return;
        if (ComparePropertyValue(value, copyToTargets)) return;

        this.SetConfigProperty(nameof(copyToTargets), value, ref m_copyToTargets);
        Throw_OnChange(nameof(copyToTargets));
      }
    }
    long m_copyToTargets = -1;

    /// <summary>
    /// Holds child ids rather than child models; when it is null, Finalise rebuilds it from the
    /// functions and constants.
    /// </summary>
    [DataMember()]
    public List<Guid> order
    {
      get { return (List<Guid>)GetConfigProperty("order", m_order); }
      set
      {
        if (m_locked || m_deleted) return;

        this.SetConfigProperty(nameof(order), value, ref m_order);
        Throw_OnChange(nameof(order));
      }
    }
    List<Guid> m_order = new List<Guid>();

    /// <summary>
    /// Not routed through the config system: the id is stored directly, so it is the same under
    /// every config. It also sets Dirty explicitly, because there is no config setter to do so.
    /// </summary>
    public Guid extensionId
    {
      get { return m_extensionId; }
      set
      {
        if (m_locked || m_deleted) return;
        if (ComparePropertyValue(value, extensionId)) return;

        m_extensionId = value;

        Dirty = true;
        Throw_OnChange(nameof(extensionId));
      }
    }
    Guid m_extensionId = Guid.Empty;
    #endregion

    /// <summary>
    /// Parameterless form used when the model is created without an id or manager, for example by a
    /// serializer.
    /// </summary>
    public GMExtensionFile_Model()
      : base()
    {
      m_modelName = "GMExtensionFile";
      m_mvcversion = LatestMVCVersion;
    }

    public GMExtensionFile_Model(Guid _id, ModelManager _pModelManager)
      : base(_id, _pModelManager)
    {
      m_modelName = "GMExtensionFile";
      m_mvcversion = LatestMVCVersion;
    }

    /// <summary>
    /// Cloning constructor; it hands the source model to the base and assigns only the model name
    /// here.
    /// </summary>
    public GMExtensionFile_Model(Guid _id, ModelManager _pModelManager, GMExtensionFile_Model _cloneModel)
      : base(_id, _pModelManager, _cloneModel)
    {
      m_modelName = "GMExtensionFile";
    }

    /// <summary>
    /// Scalar fields change and raise an event only when they differ from the source. The three
    /// child lists are always replaced and always raise an event, even when their contents match.
    /// </summary>
    public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
    {
      base.Copy(_copyModel, _sendEvents);

      GMExtensionFile_Model copyModel = _copyModel as GMExtensionFile_Model;
      if (copyModel != null)
      {
        // Compares the backing fields directly, so any values stored per config are not part of
        // this check.
        if (m_filename != copyModel.m_filename)
        {
          m_filename = copyModel.m_filename;
          if (_sendEvents) Throw_OnChange(nameof(filename));
        }
  
        if (m_origname != copyModel.m_origname)
        {
          m_origname = copyModel.m_origname;
          if (_sendEvents) Throw_OnChange(nameof(origname));
        }
  
        if (m_init != copyModel.m_init)
        {
          m_init = copyModel.m_init;
          if (_sendEvents) Throw_OnChange(nameof(init));
        }
  
        if (m_final != copyModel.m_final)
        {
          m_final = copyModel.m_final;
          if (_sendEvents) Throw_OnChange(nameof(final));
        }
  
        if (m_kind != copyModel.m_kind)
        {
          m_kind = copyModel.m_kind;
          if (_sendEvents) Throw_OnChange(nameof(kind));
        }
  
        if (m_uncompress != copyModel.m_uncompress)
        {
          m_uncompress = copyModel.m_uncompress;
          if (_sendEvents) Throw_OnChange(nameof(uncompress));
        }
  
        // The list is copied first and then each element is replaced with its own Clone, so this
        // model owns separate child models and later edits to the source's children do not reach
        // it. A null source list stays null.
        m_functions = (copyModel.m_functions != null) ? new List<GMExtensionFunction_Model>(copyModel.m_functions) : null;
        if (m_functions != null)
        {
          List<GMExtensionFunction_Model> copiedList = new List<GMExtensionFunction_Model>(m_functions);
          // The loop bound comes from a snapshot of the list, but it has the same count as
          // m_functions at this point.
          for (int i = 0; i < copiedList.Count; i++)
            m_functions[i] = m_functions[i].Clone();
        }
        if (_sendEvents) Throw_OnChange(nameof(functions));
  
        m_constants = (copyModel.m_constants != null) ? new List<GMExtensionConstant_Model>(copyModel.m_constants) : null;
        if (m_constants != null)
        {
          List<GMExtensionConstant_Model> copiedList = new List<GMExtensionConstant_Model>(m_constants);
          for (int i = 0; i < copiedList.Count; i++)
            m_constants[i] = m_constants[i].Clone();
        }
        if (_sendEvents) Throw_OnChange(nameof(constants));
  
        m_ProxyFiles = (copyModel.m_ProxyFiles != null) ? new List<GMProxyFile_Model>(copyModel.m_ProxyFiles) : null;
        if (m_ProxyFiles != null)
        {
          List<GMProxyFile_Model> copiedList = new List<GMProxyFile_Model>(m_ProxyFiles);
          for (int i = 0; i < copiedList.Count; i++)
            m_ProxyFiles[i] = m_ProxyFiles[i].Clone();
        }
        if (_sendEvents) Throw_OnChange(nameof(ProxyFiles));
  
        if (m_copyToTargets != copyModel.m_copyToTargets)
        {
          m_copyToTargets = copyModel.m_copyToTargets;
          if (_sendEvents) Throw_OnChange(nameof(copyToTargets));
        }
  
        // Guids are value types, so copying the list is enough to make it independent of the
        // source.
        m_order = (copyModel.m_order != null) ? new List<Guid>(copyModel.m_order) : null;
        if (_sendEvents) Throw_OnChange(nameof(order));
      }
    }

    /// <summary>
    /// Merges the source into this model and records each change in _changeList instead of raising
    /// events. Scalars are recorded only when they differ; the lists and order are always recorded.
    /// </summary>
    internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
    {
      base.OverwriteWithModel(_copyModel, _changeList);

      GMExtensionFile_Model copyModel = _copyModel as GMExtensionFile_Model;
      if (copyModel != null)
      {
        if (m_filename != copyModel.m_filename)
        {
          m_filename = copyModel.m_filename;
          _changeList.Add(new ModelPropertyChange(this, nameof(filename)));
        }

        if (m_origname != copyModel.m_origname)
        {
          m_origname = copyModel.m_origname;
          _changeList.Add(new ModelPropertyChange(this, nameof(origname)));
        }

        if (m_init != copyModel.m_init)
        {
          m_init = copyModel.m_init;
          _changeList.Add(new ModelPropertyChange(this, nameof(init)));
        }

        if (m_final != copyModel.m_final)
        {
          m_final = copyModel.m_final;
          _changeList.Add(new ModelPropertyChange(this, nameof(final)));
        }

        if (m_kind != copyModel.m_kind)
        {
          m_kind = copyModel.m_kind;
          _changeList.Add(new ModelPropertyChange(this, nameof(kind)));
        }

        if (m_uncompress != copyModel.m_uncompress)
        {
          m_uncompress = copyModel.m_uncompress;
          _changeList.Add(new ModelPropertyChange(this, nameof(uncompress)));
        }

        // Child lists are merged by id. For example, with current [A, B] and incoming [B', C], B
        // is kept and overwritten in place with B', C is taken from the source as it is (not
        // cloned), and A is dropped, giving [B, C] in the incoming order.
        if (copyModel.m_functions == null) m_functions = null;
        else
        {
          List<GMExtensionFunction_Model> newList = new List<GMExtensionFunction_Model>(copyModel.m_functions.Count);
          foreach (GMExtensionFunction_Model newModel in copyModel.m_functions)
          {
            // Keeping the existing instance, rather than swapping in the incoming one, preserves
            // references that other code already holds to this child.
            GMExtensionFunction_Model existing = m_functions.Find(delegate (GMExtensionFunction_Model _model)
            {
            return _model.id == newModel.id;
            });
            if (existing != null)
            {
              // The nested overwrite appends the child's own property changes to the same list, so
              // the caller gets one flat record for the whole tree.
              existing.OverwriteWithModel(newModel, _changeList);
              newList.Add(existing);
            }
            else newList.Add(newModel);
          }
          m_functions = newList;
        }
        _changeList.Add(new ModelPropertyChange(this, nameof(functions)));

        if (copyModel.m_constants == null) m_constants = null;
        else
        {
          List<GMExtensionConstant_Model> newList = new List<GMExtensionConstant_Model>(copyModel.m_constants.Count);
          foreach (GMExtensionConstant_Model newModel in copyModel.m_constants)
          {
            GMExtensionConstant_Model existing = m_constants.Find(delegate (GMExtensionConstant_Model _model)
            {
            return _model.id == newModel.id;
            });
            if (existing != null)
            {
              existing.OverwriteWithModel(newModel, _changeList);
              newList.Add(existing);
            }
            else newList.Add(newModel);
          }
          m_constants = newList;
        }
        _changeList.Add(new ModelPropertyChange(this, nameof(constants)));

        if (copyModel.m_ProxyFiles == null) m_ProxyFiles = null;
        else
        {
          List<GMProxyFile_Model> newList = new List<GMProxyFile_Model>(copyModel.m_ProxyFiles.Count);
          foreach (GMProxyFile_Model newModel in copyModel.m_ProxyFiles)
          {
            GMProxyFile_Model existing = m_ProxyFiles.Find(delegate (GMProxyFile_Model _model)
            {
            return _model.id == newModel.id;
            });
            if (existing != null)
            {
              existing.OverwriteWithModel(newModel, _changeList);
              newList.Add(existing);
            }
            else newList.Add(newModel);
          }
          m_ProxyFiles = newList;
        }
        _changeList.Add(new ModelPropertyChange(this, nameof(ProxyFiles)));

        if (m_copyToTargets != copyModel.m_copyToTargets)
        {
          m_copyToTargets = copyModel.m_copyToTargets;
          _changeList.Add(new ModelPropertyChange(this, nameof(copyToTargets)));
        }

        // The order list is replaced outright, not merged.
        m_order = (copyModel.m_order != null) ? new List<Guid>(copyModel.m_order) : null;
        _changeList.Add(new ModelPropertyChange(this, nameof(order)));
      }
    }

    /// <summary>
    /// Returns the base list followed by every non-null child. Each child comes directly before its
    /// own sub-models, so the result is a depth-first walk: functions, then constants, then proxy
    /// files. The order list is not included because it holds only ids.
    /// </summary>
    public override List<ModelBase> AllSubMVCModels()
    {
      List<ModelBase> _models = base.AllSubMVCModels();

      if (m_functions != null)
      {
        foreach (GMExtensionFunction_Model _model in m_functions)
        {
          if (_model == null) continue;
          _models.Add(_model);
          _models.AddRange(_model.AllSubMVCModels());
        }
      }
      if (m_constants != null)
      {
        foreach (GMExtensionConstant_Model _model in m_constants)
        {
          if (_model == null) continue;
          _models.Add(_model);
          _models.AddRange(_model.AllSubMVCModels());
        }
      }
      if (m_ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in m_ProxyFiles)
        {
          if (_model == null) continue;
          _models.Add(_model);
          _models.AddRange(_model.AllSubMVCModels());
        }
      }
      return (_models);
    }

    /// <summary>
    /// Called from the controller getter the first time it finds no controller.
    /// </summary>
    protected override void CreateController()
    {
      m_controller = CreateAccess(typeof(GMExtensionFile_Controller));
    }

    protected override void CreateView()
    {
      m_view = CreateAccess(typeof(GMExtensionFile_View));
    }

    /// <summary>
    /// Calls Delete on each child while walking the live lists, unlike the destroy and dispose
    /// passes below, which work on a copy.
    /// </summary>
    internal override void DeleteMVCObjectReferences()
    {
      if (m_functions != null)
      {
        foreach (GMExtensionFunction_Model _model in m_functions)
        {
          if (_model != null) _model.Delete();
        }
      }
      if (m_constants != null)
      {
        foreach (GMExtensionConstant_Model _model in m_constants)
        {
          if (_model != null) _model.Delete();
        }
      }
      if (m_ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in m_ProxyFiles)
        {
          if (_model != null) _model.Delete();
        }
      }
    }

    internal override void DestroyMVCObjectReferences()
    {
      if (m_functions != null)
      {
        // Iterates a snapshot, because changing a List during foreach throws. This way a child
        // that removes itself from m_functions while being destroyed does not break the loop.
        List<GMExtensionFunction_Model> copiedList = new List<GMExtensionFunction_Model>(m_functions);
        foreach (GMExtensionFunction_Model _model in copiedList)
        {
          if (_model != null) _model.Destroy();
        }
      }
      if (m_constants != null)
      {
        List<GMExtensionConstant_Model> copiedList = new List<GMExtensionConstant_Model>(m_constants);
        foreach (GMExtensionConstant_Model _model in copiedList)
        {
          if (_model != null) _model.Destroy();
        }
      }
      if (m_ProxyFiles != null)
      {
        List<GMProxyFile_Model> copiedList = new List<GMProxyFile_Model>(m_ProxyFiles);
        foreach (GMProxyFile_Model _model in copiedList)
        {
          if (_model != null) _model.Destroy();
        }
      }
    }

    /// <summary>
    /// Uses the same snapshot pattern as destruction, so children can leave the lists while being
    /// disposed.
    /// </summary>
    internal override void DisposeMVCObjectReferences()
    {
      if (m_functions != null)
      {
        List<GMExtensionFunction_Model> copiedList = new List<GMExtensionFunction_Model>(m_functions);
        foreach (GMExtensionFunction_Model _model in copiedList)
        {
          if (_model != null) _model.Dispose();
        }
      }
      if (m_constants != null)
      {
        List<GMExtensionConstant_Model> copiedList = new List<GMExtensionConstant_Model>(m_constants);
        foreach (GMExtensionConstant_Model _model in copiedList)
        {
          if (_model != null) _model.Dispose();
        }
      }
      if (m_ProxyFiles != null)
      {
        List<GMProxyFile_Model> copiedList = new List<GMProxyFile_Model>(m_ProxyFiles);
        foreach (GMProxyFile_Model _model in copiedList)
        {
          if (_model != null) _model.Dispose();
        }
      }
    }

    /// <summary>
    /// Reports which of the three child lists have changes recorded for the named config. Each list
    /// is read through its config-aware getter.
    /// </summary>
    protected override List<string> CollectionsWithDeltaChanges(string _configName)
    {
      List<string> collectionList = new List<string>();
      if (ListHasDeltaChanges(functions, _configName)) collectionList.Add(nameof(functions));
      if (ListHasDeltaChanges(constants, _configName)) collectionList.Add(nameof(constants));
      if (ListHasDeltaChanges(ProxyFiles, _configName)) collectionList.Add(nameof(ProxyFiles));
      return (collectionList);
    }

    /// <summary>
    /// When a delta exists for the config, it restores that config's versions of the four lists
    /// before the base class finishes the push. With no delta, only the base push runs.
    /// </summary>
    internal override void PushConfig_Collections(string _configName)
    {
      ConfigDelta _configDelta;
      if (ConfigDeltas.TryGetValue(_configName, out _configDelta))
      {
        _configDelta.RestoreListChanges(functions, nameof(functions));
        _configDelta.RestoreListChanges(constants, nameof(constants));
        _configDelta.RestoreListChanges(ProxyFiles, nameof(ProxyFiles));
        _configDelta.RestoreListChanges(order, nameof(order));
      }
      base.PushConfig_Collections(_configName);
    }

    /// <summary>
    /// Returns early with an empty stack. Otherwise it takes the top delta, records the current
    /// list contents into it, and pushes it back, so the delta is still on top when the base class
    /// performs the actual pop.
    /// </summary>
    internal override void PopConfig_Collections()
    {
      if (ConfigStack.Count == 0) return;
      ConfigDelta _configDelta = ConfigStack.Pop();
      _configDelta.EnumerateListChanges(functions, nameof(functions));
      _configDelta.EnumerateListChanges(constants, nameof(constants));
      _configDelta.EnumerateListChanges(ProxyFiles, nameof(ProxyFiles));
      _configDelta.EnumerateListChanges(order, nameof(order));
      ConfigStack.Push(_configDelta);
      base.PopConfig_Collections();
    }

    /// <summary>
    /// Runs the given method by reflection on every non-null child in the three lists, passing the
    /// same arguments to each. Children are read through the config-aware getters, so the lists
    /// seen are those of the active config.
    /// </summary>
    protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
    {
      if (functions != null)
      {
        foreach (GMExtensionFunction_Model _model in functions)
        {
          if (_model != null) _method.Invoke(_model, _params);
        }
      }
      if (constants != null)
      {
        foreach (GMExtensionConstant_Model _model in constants)
        {
          if (_model != null) _method.Invoke(_model, _params);
        }
      }
      if (ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in ProxyFiles)
        {
          if (_model != null) _method.Invoke(_model, _params);
        }
      }
    }

    /// <summary>
    /// Each child adds its own deltas into the shared dictionary, which is keyed by config name and
    /// then by model id.
    /// </summary>
    protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
    {
      if (functions != null)
      {
        foreach (GMExtensionFunction_Model _model in functions)
        {
          if (_model != null) _model.AbsorbConfigDeltas(_configDeltas);
        }
      }
      if (constants != null)
      {
        foreach (GMExtensionConstant_Model _model in constants)
        {
          if (_model != null) _model.AbsorbConfigDeltas(_configDeltas);
        }
      }
      if (ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in ProxyFiles)
        {
          if (_model != null) _model.AbsorbConfigDeltas(_configDeltas);
        }
      }
    }

    /// <summary>
    /// Stops at the first dirty child and returns true. The base check runs only when no child in
    /// any of the three lists is dirty.
    /// </summary>
    protected override bool CheckSubMVCDirty()
    {
      if (m_functions != null)
      {
        foreach (GMExtensionFunction_Model _model in m_functions)
        {
          if (_model == null) continue;
          if (_model.CheckDirty()) return true;
        }
      }
      if (m_constants != null)
      {
        foreach (GMExtensionConstant_Model _model in m_constants)
        {
          if (_model == null) continue;
          if (_model.CheckDirty()) return true;
        }
      }
      if (m_ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in m_ProxyFiles)
        {
          if (_model == null) continue;
          if (_model.CheckDirty()) return true;
        }
      }
      return base.CheckSubMVCDirty();
    }

    /// <summary>
    /// Applies the same dirty state to every child, passing true as the second argument, before the
    /// base class handles its own part.
    /// </summary>
    protected override void SetSubMVCDirty(bool _dirty)
    {
      if (m_functions != null)
      {
        foreach (GMExtensionFunction_Model _model in m_functions)
        {
          if (_model != null) _model.SetDirty(_dirty, true);
        }
      }
      if (m_constants != null)
      {
        foreach (GMExtensionConstant_Model _model in m_constants)
        {
          if (_model != null) _model.SetDirty(_dirty, true);
        }
      }
      if (m_ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in m_ProxyFiles)
        {
          if (_model != null) _model.SetDirty(_dirty, true);
        }
      }
      base.SetSubMVCDirty(_dirty);
    }

    /// <summary>
    /// Registers each child with the manager and then lets it register its own sub-models, so the
    /// whole tree below this file is registered before the base call.
    /// </summary>
    public override void RegisterSubMVCModels()
    {
      if (m_functions != null)
      {
        foreach (GMExtensionFunction_Model _model in m_functions)
        {
          if (_model != null)
          {
            ModelManager.RegisterObject(_model);
            _model.RegisterSubMVCModels();
          }
        }
      }
      if (m_constants != null)
      {
        foreach (GMExtensionConstant_Model _model in m_constants)
        {
          if (_model != null)
          {
            ModelManager.RegisterObject(_model);
            _model.RegisterSubMVCModels();
          }
        }
      }
      if (m_ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in m_ProxyFiles)
        {
          if (_model != null)
          {
            ModelManager.RegisterObject(_model);
            _model.RegisterSubMVCModels();
          }
        }
      }
      base.RegisterSubMVCModels();
    }

    /// <summary>
    /// Same depth-first walk as registration, but using ReregisterObject.
    /// </summary>
    internal override void ReregisterSubMVCModels()
    {
      if (m_functions != null)
      {
        foreach (GMExtensionFunction_Model _model in m_functions)
        {
          if (_model != null)
          {
            ModelManager.ReregisterObject(_model);
            _model.ReregisterSubMVCModels();
          }
        }
      }
      if (m_constants != null)
      {
        foreach (GMExtensionConstant_Model _model in m_constants)
        {
          if (_model != null)
          {
            ModelManager.ReregisterObject(_model);
            _model.ReregisterSubMVCModels();
          }
        }
      }
      if (m_ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in m_ProxyFiles)
        {
          if (_model != null)
          {
            ModelManager.ReregisterObject(_model);
            _model.ReregisterSubMVCModels();
          }
        }
      }
      base.ReregisterSubMVCModels();
    }

    /// <summary>
    /// Clears the named config's delta on every child, then on this model through the base call.
    /// </summary>
    protected override void ClearSubMVCConfigDeltas(string _config)
    {
      if (functions != null)
      {
        foreach (GMExtensionFunction_Model _model in functions)
        {
          if (_model != null) _model.ClearConfigDelta(_config);
        }
      }
      if (constants != null)
      {
        foreach (GMExtensionConstant_Model _model in constants)
        {
          if (_model != null) _model.ClearConfigDelta(_config);
        }
      }
      if (ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in ProxyFiles)
        {
          if (_model != null) _model.ClearConfigDelta(_config);
        }
      }
      base.ClearSubMVCConfigDeltas(_config);
    }

    /// <summary>
    /// Rebuilds the order only when it is null; an empty list is left as it is. The rebuilt order
    /// lists functions first, then constants. For example, functions [f1, f2] and constants [c1]
    /// give [f1, f2, c1]. Proxy files are never part of the order.
    /// </summary>
    public override void Finalise()
    {
      if (m_order == null)
      {
        // collate a complete `order` property from our functions and constants
        m_order = new List<Guid>();
        foreach (var pFunction in functions)
        {
          m_order.Add(pFunction.id);
        }
        foreach (var pConstant in constants)
        {
          m_order.Add(pConstant.id);
        }
      }
      // Children are finalised before the base class finalises this model.
      if (m_functions != null)
      {
        foreach (GMExtensionFunction_Model _model in m_functions)
        {
          if (_model != null) _model.Finalise();
        }
      }
      if (m_constants != null)
      {
        foreach (GMExtensionConstant_Model _model in m_constants)
        {
          if (_model != null) _model.Finalise();
        }
      }
      if (m_ProxyFiles != null)
      {
        foreach (GMProxyFile_Model _model in m_ProxyFiles)
        {
          if (_model != null) _model.Finalise();
        }
      }
      base.Finalise();
    }

    /// <summary>
    /// Moves legacy ConfigOptions data into copyToTargets. A key equal to "default" in any letter
    /// case sets the base value; every other key is treated as a config name and set inside a
    /// push/pop of that config. For example, {"Default": 5, "X": 3} gives a base value of 5 and a
    /// value of 3 under config X.
    /// </summary>
    public override void FixDeprecatedValues()
    {
      if (HasExtensionData("ConfigOptions"))
      {
        OriginalFormat format = ParseExtensionData(typeof(OriginalFormat), GetType()) as OriginalFormat;
        foreach (var pConfigOption in format.ConfigOptions)
        {
          if (pConfigOption.Key.Equals("default", StringComparison.OrdinalIgnoreCase))
          {
            copyToTargets = pConfigOption.Value;
          }
          else
          {
            // The push must come before the assignment so the setter stores a per-config value,
            // and the pop must follow so later writes go back to the base value.
            PushConfig(pConfigOption.Key);
            copyToTargets = pConfigOption.Value;
            PopConfig();
          }
        }
      }
      base.FixDeprecatedValues();
    }

    /// <summary>
    /// Hides the base Clone so callers get this model's type without casting; the copying itself is
    /// done by the base.
    /// </summary>
    public new GMExtensionFile_Model Clone()
    {
      return (GMExtensionFile_Model)base.Clone();
    }

    #region Original memberwise serializable class
    /// <summary>
    /// Shape of the legacy serialized data, used only to parse the ConfigOptions extension data in
    /// FixDeprecatedValues.
    /// </summary>
    [DataContract]
    internal class OriginalFormat
    {
      [DataMember()] internal Dictionary<string, long> ConfigOptions { get; set; }
      [DataMember()] internal long maskTarget { get; set; }
    }
    #endregion
  }
}
