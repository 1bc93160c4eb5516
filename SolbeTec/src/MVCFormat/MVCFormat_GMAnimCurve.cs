/*
 * Defines the animation-curve resource: a model holding a function type, a description and a list
 * of channel models, with each channel holding curve points. It also defines controller and view
 * wrappers for both the curve and its channels. Controllers pass edits to the model only when it
 * is not locked, and each list getter on a wrapper builds a fresh list of wrappers from the
 * model's list. The model hooks ChannelChanged onto the channels it holds, so a change inside a
 * channel is relayed as a "channels."-prefixed change and, unless m_dontThrowGlobalEvent is set,
 * as AnimCurveHelper.OnAnyAnimCurveChanged. Lifecycle, registration, dirty-state and config-delta
 * calls are passed down to each non-null channel, and computeChannel turns one channel's points
 * into a sampled Bezier or Catmull-Rom curve stretched over a key range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVCFormat
{
/// Begin MVC Format Section

#region Controller

[Inspectable("GMAnimCurveChannel", null, IsLocalised = false)]
public class GMAnimCurveChannel_Controller : ControllerBase
{ 
  #region Constructors
  // ========================================================================
  public GMAnimCurveChannel_Controller (GMAnimCurveChannel_Model _model) : base (_model)
  {    
  }
  #endregion
  #region Access
  // ========================================================================
  GMAnimCurveChannel_Model objectModel
  {
    // Casts the object held by the base class; every accessor below reads and writes the channel
    // model through this property.
    get {return m_pObject as GMAnimCurveChannel_Model;}
  } // objectModel
  // ========================================================================
  internal override System.Type ModelType
  {
    get {return typeof (GMAnimCurveChannel_Model);}
  } // ModelType
  // ========================================================================
  public GMAnimCurveChannel_View view
  {
    get
    {
      return m_pObject.view as GMAnimCurveChannel_View;
    }
  } // view
  // ========================================================================
  public System.Type parentType
  {
    get{return typeof (ControllerBase);}
  } // parentType
  /// <summary>
  /// Returns this same instance typed as the base controller, with parentType naming that base
  /// type, so callers can reach base members without a cast.
  /// </summary>
  public ControllerBase parent
  {
    get{return this;}
  } // parent
  [Inspectable("description", "Inspector_Tooltip_description", IsLocalised = false)]
  public string description 
  {
    get 
    { 
      return objectModel.description; 
    }
    set
    {
      // While the model is locked the assignment is dropped silently, with no error or event; the
      // other setters in this controller follow the same rule.
      if (!objectModel.locked) objectModel.description = value;
    }
  }// description
  [Inspectable("function", "Inspector_Tooltip_function", IsLocalised = false)]
  public eAnimCurveType function 
  {
    get 
    { 
      return objectModel.function; 
    }
    set
    {
      if (!objectModel.locked) objectModel.function = value;
    }
  }// function
  [Inspectable("iterations", "Inspector_Tooltip_iterations", IsLocalised = false)]
  public ushort iterations 
  {
    get 
    { 
      return objectModel.iterations; 
    }
    set
    {
      if (!objectModel.locked) objectModel.iterations = value;
    }
  }// iterations
  [Inspectable("points", "Inspector_Tooltip_points", IsLocalised = false)]
  public List <GMCurvePoint_Controller> points 
  {
    get 
    { 
      // A null model list comes back as null rather than empty, and null entries are skipped, so
      // the model list [p1, null, p2] yields two controllers.
      if (objectModel.points == null) return null;
      List <GMCurvePoint_Controller> returnValue = new List <GMCurvePoint_Controller>();
      foreach (GMCurvePoint_Model item in objectModel.points)
      {
        if (item != null) returnValue.Add(item.controller);
      }
      return returnValue;
    }
    set
    {
      // Writing a null list clears the model's points; otherwise the passed controllers are mapped
      // back to models and the whole list is replaced.
      if (!objectModel.locked) 
      {
        if (value == null) 
        {
          objectModel.points = null;
          return;
        }
        List <GMCurvePoint_Model> temp = new List <GMCurvePoint_Model>();
        foreach (GMCurvePoint_Controller item in value)
        {
          // Each controller is resolved back to its model by id through the ModelManager, so the
          // order of the passed list becomes the order of the model's points.
          temp.Add(m_pObject.ModelManager.FindObject <GMCurvePoint_Model>(item.id));
        }
        objectModel.points = temp;
      }
    }
  }// points
  #endregion
  #region Methods
  // ========================================================================
  public GMAnimCurveChannel_Controller Clone ()
  {
    return base.Clone () as GMAnimCurveChannel_Controller;
  } // Clone
  // ========================================================================
  public void setSingleValue(float _value)
  {
    // The channel model decides what points represent a single constant value; the controller only
    // forwards the call.
    objectModel.setSingleValue(_value);
  } // setSingleValue
  // ========================================================================
  public GMCurvePoint_Controller createPoint(float _x, float _value)
  {
    return objectModel.createPoint(_x, _value);
  } // createPoint
  #endregion
} // GMAnimCurveChannel_Controller
#endregion

#region View
/// <summary>
/// Read-only mirror of a channel model: each getter reads the model on every call, so values are
/// never cached in the view.
/// </summary>
public class GMAnimCurveChannel_View : ViewBase
{
  #region Constructors
  // ========================================================================
  public GMAnimCurveChannel_View(GMAnimCurveChannel_Model _model) : base (_model)
  {
    
  }
  #endregion
  #region Access
  // ========================================================================
  GMAnimCurveChannel_Model objectModel
  {
    get {return m_pObject as GMAnimCurveChannel_Model;}
  } // objectModel
  // ========================================================================
  internal override System.Type ModelType
  {
    get{return typeof (GMAnimCurveChannel_Model);}
  } // ModelType
  // ========================================================================
  public System.Type parentType
  {
    get{return typeof (ViewBase);}
  } // parentType
  public ViewBase parent
  {
    get{return this;}
  } // parent
  public string description 
  {
    get { return objectModel.description; }
  }
  public eAnimCurveType function 
  {
    get { return objectModel.function; }
  }
  public ushort iterations 
  {
    get { return objectModel.iterations; }
  }
  public List <GMCurvePoint_View> points 
  {
    get 
    { 
      // As in the controller, a null point list stays null and null entries are left out of the
      // returned views.
      if (objectModel.points == null) return null;
      List <GMCurvePoint_View> returnValue = new List <GMCurvePoint_View>();
      foreach (GMCurvePoint_Model item in objectModel.points)
      {
        if (item != null) returnValue.Add(item.view);
      }
      return returnValue;
    }
  }
  #endregion
  #region Methods
  // ========================================================================
  public GMAnimCurveChannel_View Clone()
  {
    return base.Clone() as GMAnimCurveChannel_View;
  } // Clone
  #endregion
} // GMAnimCurveChannel_View
#endregion

#region Model
/// <summary>
/// Serialisable curve model; function, description, channels and channelCount are data members,
/// read through GetConfigProperty, which is given the backing field, and written through
/// SetConfigProperty under the same property name.
/// </summary>
[ DataContract ]
public class GMAnimCurve_Model : GMResource_Model
{
  #region Constructors
  // ========================================================================
  public GMAnimCurve_Model() : base()
  {
    m_modelName = "GMAnimCurve";
    // New curves are stamped with the current MVC version, which is parsed from a fixed string by
    // LatestMVCVersion.
    m_mvcversion = LatestMVCVersion;
    // fixup single channel to the proper description and value
    m_dontThrowGlobalEvent = true;
    // The flag is raised around the default channel setup so that building the starting single
    // channel does not fire AnimCurveHelper.OnAnyAnimCurveChanged; the model's own change events
    // still fire.
    setSingleChannel(1.0f);
    m_dontThrowGlobalEvent = false;
  } // GMAnimCurve_Model
  // ========================================================================
  public GMAnimCurve_Model (System.Guid _id, ModelManager _pModelManager) : base (_id, _pModelManager)
  {
    m_modelName = "GMAnimCurve";
    m_mvcversion = LatestMVCVersion;
    // fixup single channel to the proper description and value
    m_dontThrowGlobalEvent = true;
    // Same default setup as the parameterless constructor: one channel holding the value 1.0,
    // built with the global event held back.
    setSingleChannel(1.0f);
    m_dontThrowGlobalEvent = false;
  }
  // ========================================================================
  public GMAnimCurve_Model (System.Guid _id, ModelManager _pModelManager, GMAnimCurve_Model _cloneModel) 
      : base (_id, _pModelManager, _cloneModel)
  {
    // The cloning constructor sets only the model name; it neither builds a default channel nor
    // sets m_mvcversion.
    m_modelName = "GMAnimCurve";
  } // GMAnimCurve_Model
//  ========================================================================
#endregion
  #region Access
  // ========================================================================
  internal static MVCVersion LatestMVCVersion
  {
    // A new MVCVersion is parsed on each read rather than being stored.
    get{return MVCVersion.Parse("1.0");}
  } // LatestMVCVersion
  // ========================================================================
  public GMAnimCurve_Controller controller
  {
    get
    {
      // The controller is created lazily on first access and kept in m_controller, so later reads
      // return the same instance.
      if (m_controller == null) CreateController();
      return m_controller as GMAnimCurve_Controller;
    }
  } // Controller
  // ========================================================================
  public GMAnimCurve_View view
  {
    get
    {
      // Lazily created and cached in m_view, like the controller above.
      if (m_view == null) CreateView();
      return m_view as GMAnimCurve_View;
    }
  } // view
  // ========================================================================
  public System.Type parentType
  {
    get{return typeof (GMResource_Model);}
  } // parentType
  public GMResource_Model parent
  {
    get{return this;}
  } // parent
  public bool dontThrowGlobalEvent 
  {
    // The internal checks elsewhere in this model read the field m_dontThrowGlobalEvent directly,
    // not this config-resolved getter.
    get { return (bool)GetConfigProperty("dontThrowGlobalEvent", m_dontThrowGlobalEvent); }
    set
    {
      // Nothing changes and no event is thrown when the model is locked or deleted, or when the
      // value equals the current one.
      if (m_locked || m_deleted || ComparePropertyValue(value, this.dontThrowGlobalEvent)) return;
      SetConfigProperty <bool> ("dontThrowGlobalEvent", value, ref m_dontThrowGlobalEvent);
      Throw_OnChange("dontThrowGlobalEvent");
    }
  }
  [ DataMember() ]
  public eAnimCurveType function 
  {
    get { return (eAnimCurveType)GetConfigProperty("function", m_function); }
    set
    {
      // The same guard as other setters: locked, deleted or unchanged values are ignored.
      if (m_locked || m_deleted || ComparePropertyValue(value, this.function)) return;
      SetConfigProperty <eAnimCurveType> ("function", value, ref m_function);
      // Make sure the children are updated with the parent function
      if (m_channels != null)
      {
        for (var i = 0; i < m_channels.Count; i++)
        {
          // Each channel is unhooked while its function is pushed down, so the children's own
          // change events are not relayed back as "channels.function" on top of this setter's
          // event; the handler is hooked again right after.
          m_channels[i].OnChange -= ChannelChanged;
          m_channels[i].function = value;
          m_channels[i].OnChange += ChannelChanged;
        }
      }
      Throw_OnChange("function");
      // The global event fires only after the local change event, and only when the flag field is
      // clear.
      if (!m_dontThrowGlobalEvent) AnimCurveHelper.OnAnyAnimCurveChanged?.Throw();
    }
  }
  [ DataMember() ]
  public string description 
  {
    get { return (string)GetConfigProperty("description", m_description); }
    set
    {
      if (m_locked || m_deleted || ComparePropertyValue(value, this.description)) return;
      SetConfigProperty <string> ("description", value, ref m_description);
      Throw_OnChange("description");
    }
  }
  [ DataMember() ]
  public List <GMAnimCurveChannel_Model> channels 
  {
    get { return (List <GMAnimCurveChannel_Model>)GetConfigProperty("channels", m_channels); }
    set
    {
      // Unlike the other setters there is no equality check, so assigning the current list again
      // still rewires the handlers and fires both events.
      if (m_locked || m_deleted) return;
      // Stop listening for update to existing channels before we internally change them
      if (m_channels != null)
      {
        // Old channels are unhooked first; otherwise a channel removed from the list would keep
        // relaying its changes into this curve.
        for (var i = 0; i < m_channels.Count; i++)
        {
          m_channels[i].OnChange -= ChannelChanged;
        }
      }
      SetConfigProperty<List <GMAnimCurveChannel_Model>>("channels", value, ref m_channels);
      // Make sure the children are updated with the parent function and onChange is wired up for existing channels
      if (m_channels != null)
      {
        for (var i = 0; i < m_channels.Count; i++)
        {
          // Each incoming channel takes the curve's current function, so a list built with other
          // functions is brought in line with this curve before ChannelChanged is hooked.
          m_channels[i].function = this.function;
          m_channels[i].OnChange += ChannelChanged;
        }
      }
      Throw_OnChange("channels");
      if (!m_dontThrowGlobalEvent) AnimCurveHelper.OnAnyAnimCurveChanged?.Throw();
    }
  }
  [ DataMember() ]
  public int channelCount 
  {
    // The getter is derived from the list: a null list gives 0, and three channels give 3.
    get { return this.channels?.Count ?? 0; }
    set
    {
      if (m_locked || m_deleted || ComparePropertyValue(value, this.channelCount)) return;
      SetConfigProperty <int> ("channelCount", value, ref m_channelCount);
      Throw_OnChange("channelCount");
    }
  }
  #endregion
  #region Methods
  // ========================================================================
  public override void Copy (ModelBase _copyModel, bool _sendEvents = true)
  {
    // Copies the source's fields straight into the backing fields, bypassing the guarded setters;
    // events are thrown only when _sendEvents is true.
    base.Copy(_copyModel, _sendEvents);
    GMAnimCurve_Model copyModel = _copyModel as GMAnimCurve_Model;
    if (null != copyModel)
    {
      // function and description raise a change only when they actually differ from the source.
      if (m_function != copyModel.m_function) 
      {
        m_function = copyModel.m_function;
        if (_sendEvents) Throw_OnChange("function");
      }
      if (m_description != copyModel.m_description) 
      {
        m_description = copyModel.m_description;
        if (_sendEvents) Throw_OnChange("description");
      }
      // The list is copied and each channel cloned, so the copy never shares channel models with
      // the source. The previous channels stop relaying and the cloned channels relay instead.
      if (m_channels != null)
      {
        for (var i = 0; i < m_channels.Count; i++)
        {
          // The current channels are unhooked before the list is replaced.
          m_channels[i].OnChange -= ChannelChanged;
        }
      }
      m_channels = (copyModel.m_channels != null) ? new List <GMAnimCurveChannel_Model>(copyModel.m_channels) : null;
      if (m_channels != null)
      {
        var localCopy = new List <GMAnimCurveChannel_Model>(m_channels);
        for (int i = 0; i < localCopy.Count; i++)
        {
          m_channels[i] = m_channels[i].Clone();
          m_channels[i].OnChange += ChannelChanged;
        }
      }
      // The "channels" event is sent whenever events are on, even when the copied channels match
      // the old ones.
      if (_sendEvents) Throw_OnChange("channels");
      // channelCount is copied from the source's backing field, not from its list size.
      if (m_channelCount != copyModel.m_channelCount) 
      {
        m_channelCount = copyModel.m_channelCount;
        if (_sendEvents) Throw_OnChange("channelCount");
      }
    }
  } // Copy
  // ========================================================================
  internal override void OverwriteWithModel (ModelBase _copyModel, List <ModelPropertyChange> _changeList) 
  {
    // Works like Copy, but instead of throwing events it records each change as a
    // ModelPropertyChange in _changeList.
    base.OverwriteWithModel(_copyModel, _changeList);
    GMAnimCurve_Model copyModel = _copyModel as GMAnimCurve_Model;
    if (null != copyModel) 
    {
      if (m_function != copyModel.m_function) 
      {
        m_function = copyModel.m_function;
        _changeList.Add(new ModelPropertyChange(this, "function"));
      }
      if (m_description != copyModel.m_description) 
      {
        m_description = copyModel.m_description;
        _changeList.Add(new ModelPropertyChange(this, "description"));
      }
      if (m_channels != null)
      {
        for (var i = 0; i < m_channels.Count; i++)
        {
          // Every current channel is unhooked here; only channels that end up in the rebuilt list
          // are hooked again below, so dropped channels stop relaying.
          m_channels[i].OnChange -= ChannelChanged;
        }
      }
      if (copyModel.m_channels == null)
      {
        m_channels = null;
      }
      else 
      {
        List <GMAnimCurveChannel_Model> newList = new List <GMAnimCurveChannel_Model>(copyModel.m_channels.Count);
        foreach (GMAnimCurveChannel_Model newModel in copyModel.m_channels)
        {
          // Channels are matched by id: a surviving channel is overwritten in place, keeping its
          // identity and handlers, while a channel not yet present is taken from the source model
          // as is. A null m_channels means every source channel is taken as is.
          GMAnimCurveChannel_Model oldModel = m_channels?.Find(_model => _model.id == newModel.id);
          if (oldModel != null) 
          {
            // The overwrite recurses into the matched channel, which appends its own property
            // changes to the same _changeList.
            oldModel.OverwriteWithModel(newModel, _changeList);
            newList.Add(oldModel);
          }
          else
          {
            newList.Add(newModel);
          }
        }
        m_channels = newList;
        for (var i = 0; i < m_channels.Count; i++)
        {
          m_channels[i].OnChange += ChannelChanged;
        }
      }
      // A "channels" entry is recorded on every call, whether or not any channel changed.
      _changeList.Add(new ModelPropertyChange(this, "channels"));
      if (m_channelCount != copyModel.m_channelCount) 
      {
        m_channelCount = copyModel.m_channelCount;
        _changeList.Add(new ModelPropertyChange(this, "channelCount"));
      }
    }
  } // OverwriteWithModel
  // ========================================================================
  public override List <ModelBase> AllSubMVCModels()
  {
    // Each non-null channel is added, followed by whatever its own AllSubMVCModels returns, so
    // sub-models appear right after the channel that owns them.
    List <ModelBase> returnVal = base.AllSubMVCModels();
    if (m_channels != null)
    {
      foreach (GMAnimCurveChannel_Model model in m_channels)
      {
        if (model != null)
        {
          returnVal.Add(model);
          returnVal.AddRange(model.AllSubMVCModels());
        }
      }
    }
    return returnVal;
  } // AllSubMVCModels
  // ========================================================================
  protected override void CreateController()
  {
    // The controller type is built through CreateAccess; the lazy getter above calls this method
    // only when m_controller is null.
    m_controller = CreateAccess(typeof (GMAnimCurve_Controller));
  } // CreateController
  // ========================================================================
  protected override void CreateView()
  {
    m_view = CreateAccess(typeof (GMAnimCurve_View));
  } // CreateView
  // ========================================================================
  internal override void DeleteMVCObjectReferences ()
  {
    // Channels are deleted before the base cleanup runs.
    if (m_channels != null)
    {
      foreach (GMAnimCurveChannel_Model subModel in m_channels)
      {
        if (subModel != null) subModel.Delete();
      }
    }
    base.DeleteMVCObjectReferences ();
  } // DeleteMVCObjectReferences
  // ========================================================================
  internal override void DestroyMVCObjectReferences ()
  {
    if (m_channels != null)
    {
      // A copy of the list is enumerated, so the loop does not fail if destroying a channel alters
      // m_channels during the foreach.
      foreach (GMAnimCurveChannel_Model subModel in new List <GMAnimCurveChannel_Model>(m_channels))
      {
        if (subModel != null) subModel.Destroy();
      }
    }
    base.DestroyMVCObjectReferences ();
  } // DestroyMVCObjectReferences
  // ========================================================================
  internal override void DisposeMVCObjectReferences ()
  {
    if (m_channels != null)
    {
      // Same snapshot pattern as DestroyMVCObjectReferences, here for Dispose.
      foreach (GMAnimCurveChannel_Model subModel in new List <GMAnimCurveChannel_Model>(m_channels))
      {
        if (subModel != null) subModel.Dispose();
      }
    }
    base.DisposeMVCObjectReferences ();
  } // DisposeMVCObjectReferences
  // ========================================================================
  protected override List <string> CollectionsWithDeltaChanges (string _configName)
  {
    List <string> returnVal = new List <string>();
    // Only the channels list is checked for delta changes under the given config name; an empty
    // result means no collection differs.
    if (ListHasDeltaChanges(channels, _configName)) returnVal.Add("channels");
    return returnVal;
  } // CollectionsWithDeltaChanges
  // ========================================================================
  internal override void PushConfig_Collections (string _configName)
  {
    ConfigDelta deltaChange;
    // Stored list changes are restored only when a delta exists for that config name; the base
    // push runs in either case.
    if (ConfigDeltas.TryGetValue(_configName, out deltaChange)) 
    {
      deltaChange.RestoreListChanges(channels, "channels");
    }
    base.PushConfig_Collections(_configName);
  } // PushConfig_Collections
  // ========================================================================
  internal override void PopConfig_Collections ()
  {
    // With an empty config stack nothing happens, and the base pop is not called either.
    if (ConfigStack.Count == 0) return;
    // The top delta is popped only to be read, then pushed back, so the stack is unchanged before
    // the base pop runs.
    ConfigDelta deltaChange = ConfigStack.Pop();
    deltaChange.EnumerateListChanges(channels, "channels");
    ConfigStack.Push(deltaChange);
    base.PopConfig_Collections();
  } // PopConfig_Collections
  // ========================================================================
  protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
  {
    if (channels != null) 
    {
      foreach(GMAnimCurveChannel_Model model in channels)
      {
        // The reflected method is invoked on each non-null channel with the same arguments; this
        // override makes no base call.
        if (model != null) _method.Invoke(model, _params);
      }
    }
  } // MVCConfigsFunction
  // ========================================================================
  protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
  {
    if (channels != null)
    {
      foreach (var model in channels)
      {
        // Each non-null channel merges its own config deltas into the shared dictionary; no base
        // call is made.
        model?.AbsorbConfigDeltas(_configDeltas);
      }
    }
  } // AddSubMVCDeltas
  // ========================================================================
  protected override bool CheckSubMVCDirty()
  {
    if (m_channels != null)
    {
      foreach (var model in m_channels)
      {
        // Returns true at the first dirty channel without checking the rest; the base check runs
        // only when no channel is dirty.
        if (model != null && model.CheckDirty()) return true;
      }
    }
    return base.CheckSubMVCDirty();
  } // CheckSubMVCDirty
  // ========================================================================
  protected override void SetSubMVCDirty(bool _dirty)
  {
    if (m_channels != null)
    {
      foreach (var model in m_channels)
      {
        // The same dirty flag is pushed to every non-null channel before the base handling.
        if (model != null) model.SetDirty(_dirty);
      }
    }
    base.SetSubMVCDirty(_dirty);
  } // SetSubMVCDirty
  // ========================================================================
  public override void RegisterSubMVCModels()
  {
    if (m_channels != null)
    {
      foreach (var model in m_channels)
      {
        if (model != null)
        {
          // Each channel is registered before its own sub-models, and all channels are registered
          // before the base registration runs.
          ModelManager.RegisterObject(model);
          model.RegisterSubMVCModels();
        }
      }
    }
    base.RegisterSubMVCModels();
  } // RegisterSubMVCModels
  // ========================================================================
  internal override void ReregisterSubMVCModels()
  {
    if (m_channels != null)
    {
      foreach (var model in m_channels)
      {
        if (model != null)
        {
          // Mirrors RegisterSubMVCModels, using ReregisterObject on each channel and its
          // sub-models.
          ModelManager.ReregisterObject(model);
          model.ReregisterSubMVCModels();
        }
      }
    }
    base.ReregisterSubMVCModels();
  } // ReregisterSubMVCModels
  // ========================================================================
  protected override void ClearSubMVCConfigDeltas(string _config)
  {
    if (channels != null) 
    {
      foreach(GMAnimCurveChannel_Model model in channels)
      {
        // The config delta is cleared on each channel first, then on this model through the base
        // call.
        if (model != null) model.ClearConfigDelta(_config);
      }
    }
    base.ClearSubMVCConfigDeltas(_config);
  } // ClearSubMVCConfigDeltas
  // ========================================================================
  public override void Finalise()
  {
    if (m_channels != null)
    {
      foreach (var model in m_channels)
      {
        // Channels are finalised before the curve itself.
        model?.Finalise();
      }
    }
    base.Finalise();
  } // Finalise
  // ========================================================================
  public GMAnimCurve_Model Clone()
  {
    return base.Clone() as GMAnimCurve_Model;
  } // Clone
  public void ChannelChanged(object sender, string property)
  {
    // Handler hooked onto every held channel: the global event is skipped while the flag field is
    // set, and the channel's property name is prefixed, so a channel change to "iterations" is
    // thrown as "channels.iterations".
    if (!m_dontThrowGlobalEvent) AnimCurveHelper.OnAnyAnimCurveChanged?.Throw();
    // Relay up changes
    Throw_OnChange("channels."+property);
  }
  // ========================================================================
  public List<point> computeChannel(int _channel, float _key, float _length)
  {
    // Indexes the backing list directly, so _channel counts from 0 in list order.
    var channels = this.m_channels;
    if (_channel < 0 || _channel >= channels.Count)
    {
      // An out-of-range index breaks into the debugger before the exception is thrown; with two
      // channels, _channel = 2 or -1 lands here.
      YYDebug.BreakDebugger(null, "computeChannel");
      throw new ArgumentOutOfRangeException ("computeChannel argument _channel is out of bounds");
    }
    GMAnimCurveChannel_Model channel = channels[_channel];

    var points = channel.points;
    // A channel without points yields a new empty list without touching m_curve.
    if (points == null || points.Count == 0) return new List<point> ();

    // One Curve is kept per model and cleared on later calls, so each computation rebuilds its
    // point set from scratch.
    if (this.m_curve == null) 
    {
        this.m_curve = new Curve();
        this.m_curve.ReuseComputeList = true;
    }
    else 
    {
        this.m_curve.Clear ();
    }
    foreach (GMCurvePoint_Model curvePoint in points)
    {
      // Point x is treated as a fraction of _length offset by _key; with _key 10 and _length 4,
      // points at x 0, 0.5 and 1 land at 10, 12 and 14, each keeping its value.
      this.m_curve.AddPoint (new point (_key + (curvePoint.x * _length), curvePoint.value));
    }
    switch (channel.function)
    {
      // Any function other than CentripetalCatmullRom, including values not listed here, falls
      // through to Bezier.
      default:
      case eAnimCurveType.BezierPoints:
        this.m_curve.Type = CurveType.Bezier;
        break;
      case eAnimCurveType.CentripetalCatmullRom:
        this.m_curve.Type = CurveType.CatmullRom;
        // The first control point is duplicated at the front and the point at index Count - 1 is
        // appended again, so three points become five control points.
        this.m_curve.ControlPoints.Insert (0, this.m_curve.ControlPoints [0]);
        this.m_curve.ControlPoints.Add (this.m_curve.ControlPoints [this.m_curve.Count - 1]);
        break;
    }
    
    // The channel's iterations value sets the sampling density, and the extrema are included in
    // the result.
    List <point> returnValue = m_curve.ComputePoints (channel.iterations, includeExtrema:true);

    return returnValue;
  } // computeChannel
  // ========================================================================
  public void setSingleChannel(float _value)
  {
    // The description is stored as a key string; each preset method sets its own key.
    this.description = "AnimCurveDesc_Single";
    
    // Channels are created through IDE.ModelManager, not through this model's ModelManager
    // property.
    GMAnimCurveChannel_Model chan1 = IDE.ModelManager.CreateObject <GMAnimCurveChannel_Model> ("GMAnimCurveChannel");
    chan1.setSingleValue(_value);
    chan1.function = this.function;
    
    // Assigning through the channels setter hooks ChannelChanged and applies the curve's function;
    // old channels are unhooked but not deleted here.
    this.channels = new List <GMAnimCurveChannel_Model> () 
    {
      chan1
    };
  } // setSingleChannel
  // ========================================================================
  public void setDualChannel(float _value1, float _value2)
  {
    // Same pattern as setSingleChannel with two channels, each holding one constant value in
    // argument order.
    this.description = "AnimCurveDesc_Dual";
    
    GMAnimCurveChannel_Model chan1 = IDE.ModelManager.CreateObject <GMAnimCurveChannel_Model> ("GMAnimCurveChannel");
    chan1.setSingleValue(_value1);
    chan1.function = this.function;

    GMAnimCurveChannel_Model chan2 = IDE.ModelManager.CreateObject <GMAnimCurveChannel_Model> ("GMAnimCurveChannel");
    chan2.setSingleValue(_value2);
    chan2.function = this.function;
    
    this.channels = new List <GMAnimCurveChannel_Model> () 
    {
      chan1,
      chan2
    };
  } // setDualChannel
  // ========================================================================
  public void setRGBAChannels(float _r, float _g, float _b, float _a)
  {
    // Builds four channels in R, G, B, A order, each given a description key and a constant value.
    this.description = "AnimCurveDesc_Color";
    
    GMAnimCurveChannel_Model chanR = IDE.ModelManager.CreateObject <GMAnimCurveChannel_Model> ("GMAnimCurveChannel");
    chanR.description = "AnimCurveChannelDesc_R";
    chanR.function = this.function;
    chanR.setSingleValue(_r);

    GMAnimCurveChannel_Model chanG = IDE.ModelManager.CreateObject <GMAnimCurveChannel_Model> ("GMAnimCurveChannel");
    chanG.description = "AnimCurveChannelDesc_G";
    chanG.function = this.function;
    chanG.setSingleValue(_g);

    GMAnimCurveChannel_Model chanB = IDE.ModelManager.CreateObject <GMAnimCurveChannel_Model> ("GMAnimCurveChannel");
    chanB.description = "AnimCurveChannelDesc_B";
    chanB.function = this.function;
    chanB.setSingleValue(_b);

    GMAnimCurveChannel_Model chanA = IDE.ModelManager.CreateObject <GMAnimCurveChannel_Model> ("GMAnimCurveChannel");
    chanA.description = "AnimCurveChannelDesc_A";
    // chanA is not given a function here, but the channels setter below assigns the curve's
    // function to all four channels anyway.
    chanA.setSingleValue(_a);
    
    this.channels = new List <GMAnimCurveChannel_Model> () 
    {
      chanR,
      chanG,
      chanB,
      chanA
    };
  } // setRGBAChannels
  #endregion
  #region Variables
  // ========================================================================
  Curve m_curve;
  // ========================================================================
  bool m_dontThrowGlobalEvent;
  // ========================================================================
  eAnimCurveType m_function;
  // ========================================================================
  string m_description = "AnimCurveDesc_Single";
  // ========================================================================
  List <GMAnimCurveChannel_Model> m_channels;
  // ========================================================================
  int m_channelCount;
  // ========================================================================
  #endregion
} // GMAnimCurve_Model
#endregion

#region Controller
/// <summary>
/// Editor-facing controller for the curve: setters pass values on only while the model is unlocked,
/// and the preset and compute methods forward to the model.
/// </summary>
[Inspectable("GMAnimCurve", null, IsLocalised = false)]
public class GMAnimCurve_Controller : GMResource_Controller
{
  #region Constructors
  // ========================================================================
  public GMAnimCurve_Controller (GMAnimCurve_Model _model) : base (_model)
  {
  }
  #endregion
  #region Access
  // ========================================================================
  GMAnimCurve_Model objectModel
  {
    get {return m_pObject as GMAnimCurve_Model;}
  } // objectModel
  // ========================================================================
  internal override System.Type ModelType
  {
    get {return typeof (GMAnimCurve_Model);}
  } // ModelType
  // ========================================================================
  public GMAnimCurve_View view
  {
    get
    {
      return m_pObject.view as GMAnimCurve_View;
    }
  } // view
  // ========================================================================
  public System.Type parentType
  {
    get{return typeof (GMResource_Controller);}
  } // parentType
  public GMResource_Controller parent
  {
    get{return this;}
  } // parent
  [Inspectable("dontThrowGlobalEvent", "Inspector_Tooltip_dontThrowGlobalEvent", IsLocalised = false)]
  public bool dontThrowGlobalEvent 
  {
    get 
    { 
      return objectModel.dontThrowGlobalEvent; 
    }
    set
    {
      // Forwards to the model setter, which in turn ignores deleted models and unchanged values.
      if (!objectModel.locked) objectModel.dontThrowGlobalEvent = value;
    }
  }// dontThrowGlobalEvent
  [Inspectable("function", "Inspector_Tooltip_function", IsLocalised = false)]
  public eAnimCurveType function 
  {
    get 
    { 
      return objectModel.function; 
    }
    set
    {
      if (!objectModel.locked) objectModel.function = value;
    }
  }// function
  [Inspectable("description", "Inspector_Tooltip_description", IsLocalised = false)]
  public string description 
  {
    get 
    { 
      return objectModel.description; 
    }
    set
    {
      if (!objectModel.locked) objectModel.description = value;
    }
  }// description
  [Inspectable("channels", "Inspector_Tooltip_channels", IsLocalised = false)]
  public List <GMAnimCurveChannel_Controller> channels 
  {
    get 
    { 
      // A null channel list stays null; null channels are skipped, so the result can be shorter
      // than the model list.
      if (objectModel.channels == null) return null;
      List <GMAnimCurveChannel_Controller> returnValue = new List <GMAnimCurveChannel_Controller>();
      foreach (GMAnimCurveChannel_Model item in objectModel.channels)
      {
        if (item != null) returnValue.Add(item.controller);
      }
      return returnValue;
    }
    set
    {
      if (!objectModel.locked) 
      {
        if (value == null) 
        {
          objectModel.channels = null;
          return;
        }
        List <GMAnimCurveChannel_Model> temp = new List <GMAnimCurveChannel_Model>();
        foreach (GMAnimCurveChannel_Controller item in value)
        {
          // Each controller is resolved back to its model by id, and the resulting list replaces
          // the model's list through its setter, which rewires handlers and pushes the curve's
          // function.
          temp.Add(m_pObject.ModelManager.FindObject <GMAnimCurveChannel_Model>(item.id));
        }
        objectModel.channels = temp;
      }
    }
  }// channels
  [Inspectable("channelCount", "Inspector_Tooltip_channelCount", IsLocalised = false)]
  public int channelCount 
  {
    // Read-only here; the value is derived from the model's channel list size.
    get 
    { 
      return objectModel.channelCount; 
    }
  }// channelCount
  #endregion
  #region Methods
  // ========================================================================
  public GMAnimCurve_Controller Clone ()
  {
    return base.Clone () as GMAnimCurve_Controller;
  } // Clone
  // ========================================================================
  public List<point> computeChannel(int _channel, float _key, float _length)
  {
    // The model does the range check and throws ArgumentOutOfRangeException for a bad index.
    return objectModel.computeChannel(_channel, _key, _length);
  } // computeChannel
  // ========================================================================
  public void setSingleChannel(float _value)
  {
    objectModel.setSingleChannel(_value);
  } // setSingleChannel
  // ========================================================================
  public void setDualChannel(float _value1, float _value2)
  {
    objectModel.setDualChannel(_value1, _value2);
  } // setDualChannel
  // ========================================================================
  public void setRGBAChannels(float _r, float _g, float _b, float _a)
  {
    objectModel.setRGBAChannels(_r, _g, _b, _a);
  } // setRGBAChannels
  #endregion
} // GMAnimCurve_Controller
#endregion

#region View
/// <summary>
/// View wrapper for the curve; besides read-only getters it also forwards computeChannel and the
/// preset setters, which do change the model.
/// </summary>
public class GMAnimCurve_View : GMResource_View
{
  #region Constructors
  // ========================================================================
  public GMAnimCurve_View(GMAnimCurve_Model _model) : base (_model)
  {
    
  }
  #endregion
  #region Access
  // ========================================================================
  GMAnimCurve_Model objectModel
  {
    get {return m_pObject as GMAnimCurve_Model;}
  } // objectModel
  // ========================================================================
  internal override System.Type ModelType
  {
    get{return typeof (GMAnimCurve_Model);}
  } // ModelType
  // ========================================================================
  public System.Type parentType
  {
    get{return typeof (GMResource_View);}
  } // parentType
  public GMResource_View parent
  {
    get{return this;}
  } // parent
  public bool dontThrowGlobalEvent 
  {
    get { return objectModel.dontThrowGlobalEvent; }
  }
  public eAnimCurveType function 
  {
    get { return objectModel.function; }
  }
  public string description 
  {
    get { return objectModel.description; }
  }
  public List <GMAnimCurveChannel_View> channels 
  {
    get 
    { 
      // A null channel list stays null; null channels are skipped when building the view list.
      if (objectModel.channels == null) return null;
      List <GMAnimCurveChannel_View> returnValue = new List <GMAnimCurveChannel_View>();
      foreach (GMAnimCurveChannel_Model item in objectModel.channels)
      {
        if (item != null) returnValue.Add(item.view);
      }
      return returnValue;
    }
  }
  public int channelCount 
  {
    get { return objectModel.channelCount; }
  }
  #endregion
  #region Methods
  // ========================================================================
  public GMAnimCurve_View Clone()
  {
    return base.Clone() as GMAnimCurve_View;
  } // Clone
  /// <summary>
  /// Forwards to the model's computeChannel unchanged, including its range check and its reuse of
  /// the model's Curve.
  /// </summary>
  public List<point> computeChannel(int _channel, float _key, float _length)
  {
    return objectModel.computeChannel(_channel, _key, _length);
  }
  // ========================================================================
  public void setSingleChannel(float _value)
  {
    // Forwards to the model, so calling this on a view replaces the curve's channels just as the
    // controller's version does.
    objectModel.setSingleChannel(_value);
  } // setSingleChannel
  // ========================================================================
  public void setDualChannel(float _value1, float _value2)
  {
    objectModel.setDualChannel(_value1, _value2);
  } // setDualChannel
  // ========================================================================
  public void setRGBAChannels(float _r, float _g, float _b, float _a)
  {
    objectModel.setRGBAChannels(_r, _g, _b, _a);
  } // setRGBAChannels
  #endregion
} // GMAnimCurve_View
#endregion

/// End MVC Format Section

} // SolbeTec.MVCFormat
