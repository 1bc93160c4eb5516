/*
 * Holds the editable settings of one room view (view and port rectangles, borders, speeds, a
 * followed object) as a model, with a controller that edits it and a view that only reads it.
 * While inherit is on, each setting reads through to the parent view. Writing any setting first
 * turns inherit off, and CopyParent then snapshots the parent's values into the local fields so
 * the other settings keep the same values. Event subscriptions to the parent view and to the
 * followed object forward their changes and drop the reference when they are deleted. A handler
 * added by LinkProperties keeps objView and objId pointing at the same object, and Finalise
 * rebuilds objView from the stored objId.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
  /// <summary>
  /// All GameMaker room views should derive from this class.
  /// Use CreateAccess() to create adaptors to your concrete MVC objects.
  /// </summary>
  [DataContract]
  public class GMRView_Model : ModelBase
  {
    /// <summary>
    /// Parsed again on every read; the two non-clone constructors store the result in m_mvcversion.
    /// </summary>
    internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

    // Global Properties
    private bool m_inherit = true;

    /// <summary>
    /// Resolved in the constructors from the owner room's id; that room's size gives the default
    /// view and port sizes.
    /// </summary>
    public GMRoom_Model m_ownerRoom = null;

    // Config Properties
    private GMRView_View m_parentView = null;
    /// <summary>
    /// Local backing values. Getters return them, through GetConfigProperty, only while not
    /// inheriting. CopyParent refreshes them from the parent, so they already hold the parent's
    /// values when inheriting stops.
    /// </summary>
    private bool m_visible = false;
    private int m_xview = 0;
    private int m_yview = 0;
    private int m_wview = 0;
    private int m_hview = 0;
    private int m_xport = 0;
    private int m_yport = 0;
    private int m_wport = 0;
    private int m_hport = 0;
    private int m_hborder = 32;
    private int m_vborder = 32;
    private int m_hspeed = -1;
    private int m_vspeed = -1;
    /// <summary>
    /// objView and objId are two forms of one reference. Only objId is a DataMember, and Finalise
    /// resolves objView from it.
    /// </summary>
    private GMObject_View m_objView = null;
    private Guid m_objId = Guid.Empty;

    ////////////////////////////////////////////////////////////////////////
    // Helpers
    ////////////////////////////////////////////////////////////////////////

    public GMRView_Controller controller { get { if (m_controller == null) CreateController(); return m_controller as GMRView_Controller; } }
    /// <summary>
    /// The controller and view facades are built on first access by CreateController and
    /// CreateView, then cached in the base fields.
    /// </summary>
    public GMRView_View view { get { if (m_view == null) CreateView(); return m_view as GMRView_View; } }

    public Type parentType { get { return typeof(ModelBase); } }
    /// <summary>
    /// Returns the object itself under its base type, not parentView.
    /// </summary>
    public ModelBase parent { get { return this; } }

    ////////////////////////////////////////////////////////////////////////
    // Properties
    ////////////////////////////////////////////////////////////////////////

    public GMRView_View parentView
    {
      get { return m_parentView; }
      set
      {
        // A locked or deleted model, or a value equal to the current parent, skips the whole
        // setter, including all events.
        if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentView))
        {
          // When the parent is being cleared while inheriting, its values are copied in while
          // parentView is still set. Inherit is then stored as false, so the view keeps showing
          // the same values instead of falling back to stale local ones.
          if (value == null && parentView != null)
          {
            if (inherit) CopyParent(true);
            inherit = false;
          }
          // Unsubscribes from the old parent before the switch, so its later changes or deletion
          // no longer reach this model.
          if (m_parentView != null)
          {
            m_parentView.OnChange -= parentViewChanged;
            m_parentView.OnDelete -= parentViewDeleted;
          }
          m_parentView = value;
          if (m_parentView != null)
          {
            m_parentView.OnChange += parentViewChanged;
            m_parentView.OnDelete += parentViewDeleted;
          }
          Dirty = true;
          Throw_OnChange("parentView");
          // With the new parent in place, a stored inherit of true pulls that parent's values into
          // the local fields. With a null parent, inherit reads false and nothing is copied.
          if (inherit) CopyParent(true);
        }
      }
    }

    /// <summary>
    /// Relays a parent change to this model's listeners. Example: the parent's xview changes, so an
    /// inheriting child raises "xview" and is marked dirty because its effective value moved. Every
    /// child raises "parentView.xview" whether inheriting or not.
    /// </summary>
    private void parentViewChanged(object _sender, string _property)
    {
      if (!m_deleted)
      {
        if (inherit) { Throw_OnChange(_property); Dirty = true; }
        Throw_OnChange("parentView." + _property);
      }
    }

    /// <summary>
    /// Goes through the parentView setter, so the parent's values are snapshotted, inherit is
    /// stored as false and both handlers are removed.
    /// </summary>
    private void parentViewDeleted(object _sender)
    {
      parentView = null;
    }

    [DataMember]
    public bool inherit
    {
      get
      {
        // Without a parent, inherit always reads false, whatever m_inherit holds (its default is
        // true).
        if (parentView == null) return false;
        return (bool)GetConfigProperty("inherit", m_inherit);
      }
      set
      {
        if (!m_locked && !m_deleted && !ComparePropertyValue(value, inherit))
        {
          // Both flags are taken from the current effective value before anything changes, because
          // the steps below change what inherit reads.
          bool turningOff = inherit && !value;
          bool turningOn = !inherit && value;
          if (turningOff)
          {
            // If an undo action is being recorded, undoing it later sets inherit back to true.
            UndoAction undoAction = UndoManager.CurrentAction;
            if (undoAction != null && undoAction.ActionState == eUndoActionState.Creating)
            {
              undoAction.OnUndoActionComplete += () => { inherit = true; };
            }
            // Runs while inherit still reads true, which CopyParent requires, so the parent's
            // current values become the local ones before inherit is stored as false.
            CopyParent(true);
          }
          this.SetConfigProperty<bool>("inherit", value, ref m_inherit);
          Throw_OnChange("inherit");
          if (turningOn)
          {
            // If an action is being recorded, its redo completion sets inherit to true again.
            UndoAction redoAction = UndoManager.CurrentAction;
            if (redoAction != null && redoAction.ActionState == eUndoActionState.Creating)
            {
              redoAction.OnRedoActionComplete += () => { inherit = true; };
            }
            // Runs after inherit is stored as true, so CopyParent's inherit check passes and the
            // local fields pick up the parent's values.
            CopyParent(true);
          }
        }
      }
    }

    [DataMember]
    public bool visible
    {
      // Every config getter has this shape. While inheriting, it returns the parent's effective
      // value, which may itself come from that parent's parent. Otherwise it returns the local
      // value.
      get { if (inherit && parentView != null) return parentView.visible; return (bool)GetConfigProperty("visible", m_visible); }
      // Every config setter has this shape. It compares against the effective value, so while
      // inheriting, writing the value the parent already has changes nothing and inheriting stays
      // on. A real change turns inherit off first.
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, visible)) { if (inherit) inherit = false; this.SetConfigProperty<bool>("visible", value, ref m_visible); Throw_OnChange("visible"); } }
    }

    [DataMember]
    public int xview
    {
      get { if (inherit && parentView != null) return parentView.xview; return (int)GetConfigProperty("xview", m_xview); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, xview)) { if (inherit) inherit = false; this.SetConfigProperty<int>("xview", value, ref m_xview); Throw_OnChange("xview"); } }
    }

    [DataMember]
    public int yview
    {
      get { if (inherit && parentView != null) return parentView.yview; return (int)GetConfigProperty("yview", m_yview); }
      // Example: the parent has xview 100 and yview 0, and the child inherits. Setting the child's
      // yview to 50 turns inherit off, CopyParent sets m_xview to 100, and then m_yview becomes
      // 50. Only yview now differs from the parent.
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, yview)) { if (inherit) inherit = false; this.SetConfigProperty<int>("yview", value, ref m_yview); Throw_OnChange("yview"); } }
    }

    [DataMember]
    public int wview
    {
      get { if (inherit && parentView != null) return parentView.wview; return (int)GetConfigProperty("wview", m_wview); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, wview)) { if (inherit) inherit = false; this.SetConfigProperty<int>("wview", value, ref m_wview); Throw_OnChange("wview"); } }
    }

    [DataMember]
    public int hview
    {
      get { if (inherit && parentView != null) return parentView.hview; return (int)GetConfigProperty("hview", m_hview); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hview)) { if (inherit) inherit = false; this.SetConfigProperty<int>("hview", value, ref m_hview); Throw_OnChange("hview"); } }
    }

    [DataMember]
    public int xport
    {
      get { if (inherit && parentView != null) return parentView.xport; return (int)GetConfigProperty("xport", m_xport); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, xport)) { if (inherit) inherit = false; this.SetConfigProperty<int>("xport", value, ref m_xport); Throw_OnChange("xport"); } }
    }

    [DataMember]
    public int yport
    {
      get { if (inherit && parentView != null) return parentView.yport; return (int)GetConfigProperty("yport", m_yport); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, yport)) { if (inherit) inherit = false; this.SetConfigProperty<int>("yport", value, ref m_yport); Throw_OnChange("yport"); } }
    }

    [DataMember]
    public int wport
    {
      get { if (inherit && parentView != null) return parentView.wport; return (int)GetConfigProperty("wport", m_wport); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, wport)) { if (inherit) inherit = false; this.SetConfigProperty<int>("wport", value, ref m_wport); Throw_OnChange("wport"); } }
    }

    [DataMember]
    public int hport
    {
      get { if (inherit && parentView != null) return parentView.hport; return (int)GetConfigProperty("hport", m_hport); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hport)) { if (inherit) inherit = false; this.SetConfigProperty<int>("hport", value, ref m_hport); Throw_OnChange("hport"); } }
    }

    [DataMember]
    public int hborder
    {
      // The horizontal and vertical borders both start at 32 in the fields above.
      get { if (inherit && parentView != null) return parentView.hborder; return (int)GetConfigProperty("hborder", m_hborder); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hborder)) { if (inherit) inherit = false; this.SetConfigProperty<int>("hborder", value, ref m_hborder); Throw_OnChange("hborder"); } }
    }

    [DataMember]
    public int vborder
    {
      get { if (inherit && parentView != null) return parentView.vborder; return (int)GetConfigProperty("vborder", m_vborder); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, vborder)) { if (inherit) inherit = false; this.SetConfigProperty<int>("vborder", value, ref m_vborder); Throw_OnChange("vborder"); } }
    }

    [DataMember]
    public int hspeed
    {
      get { if (inherit && parentView != null) return parentView.hspeed; return (int)GetConfigProperty("hspeed", m_hspeed); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hspeed)) { if (inherit) inherit = false; this.SetConfigProperty<int>("hspeed", value, ref m_hspeed); Throw_OnChange("hspeed"); } }
    }

    [DataMember]
    public int vspeed
    {
      get { if (inherit && parentView != null) return parentView.vspeed; return (int)GetConfigProperty("vspeed", m_vspeed); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, vspeed)) { if (inherit) inherit = false; this.SetConfigProperty<int>("vspeed", value, ref m_vspeed); Throw_OnChange("vspeed"); } }
    }

    public GMObject_View objView
    {
      // The stored reference is cast back from GetConfigProperty when not inheriting.
      get { if (inherit && parentView != null) return parentView.objView; return (GMObject_View)GetConfigProperty("objView", m_objView); }
      set
      {
        if (!m_locked && !m_deleted && !ComparePropertyValue(value, objView))
        {
          if (inherit) inherit = false;
          // The OnChange and OnDelete subscriptions move from the old object to the new one, so
          // only the current object's events reach this model.
          if (m_objView != null)
          {
            m_objView.OnChange -= objViewChanged;
            m_objView.OnDelete -= objViewDeleted;
          }
          m_objView = value;
          if (m_objView != null)
          {
            m_objView.OnChange += objViewChanged;
            m_objView.OnDelete += objViewDeleted;
          }
          Dirty = true;
          // When not inheriting, this event lets the LinkProperties handler update objId to match.
          Throw_OnChange("objView");
        }
      }
    }

    private void objViewChanged(object _sender, string _property)
    {
      // Object changes are only relayed as "objView.<property>". They don't mark this model dirty,
      // since the stored reference is unchanged.
      if (!m_deleted) Throw_OnChange("objView." + _property);
    }

    private void objViewDeleted(object _sender)
    {
      // A deleted object is cleared through the setter, which also clears objId through the link
      // made in LinkProperties. While inheriting, the parent's value is used instead.
      if (!inherit) objView = null;
    }

    [DataMember]
    public Guid objId
    {
      // The serialized form of the followed object. When not inheriting, setting it makes the
      // LinkProperties handler look up the matching objView.
      get { if (inherit && parentView != null) return parentView.objId; return (Guid)GetConfigProperty("objId", m_objId); }
      set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, objId)) { if (inherit) inherit = false; this.SetConfigProperty<Guid>("objId", value, ref m_objId); Throw_OnChange("objId"); } }
    }

    /// <summary>
    /// Constructs a new model for a GMRView object.
    /// Should only be used inside the MVC plumbing. Calling code should use the ModelManager to CreateObject().
    /// </summary>
    /// <param name="_ownerRoom">The room that owns this view.</param>
    public GMRView_Model(GMRoom_View _ownerRoom)
    {
      m_modelName = "GMRView";
      m_mvcversion = LatestMVCVersion;
      // The owner room is looked up in the global IDE model manager; the second constructor uses
      // ModelManager instead.
      m_ownerRoom = IDE.ms_ModelManager.FindObject<GMRoom_Model>(_ownerRoom.id);
      // These go through the property setters. In a chained assignment wport is set before wview,
      // and likewise hport before hview.
      wview = wport = m_ownerRoom.roomSettings.Width;
      hview = hport = m_ownerRoom.roomSettings.Height;
      // Called last, after the defaults are in place, to attach the objView/objId sync handler.
      LinkProperties();
    }
    /// <summary>
    /// Constructs a new model for a GMRView object.
    /// Should only be used inside the MVC plumbing. Calling code should use the ModelManager to CreateObject().
    /// </summary>
    /// <param name="_id">The formal identity of the new model.</param>
    /// <param name="_pModelManager">The model manager that owns this.</param>
    public GMRView_Model(Guid _id, ModelManager _pModelManager, GMRoom_View _ownerRoom)
      : base(_id, _pModelManager)
    {
      m_modelName = "GMRView";
      m_mvcversion = LatestMVCVersion;
      // A null owner room is allowed here and leaves m_ownerRoom null.
      m_ownerRoom = _ownerRoom != null ? ModelManager.FindObject<GMRoom_Model>(_ownerRoom.id) : null;
      // The size defaults to the owner room's size here as well. Without an owner room the default
      // sizes are kept.
      if (m_ownerRoom != null)
      {
        wview = wport = m_ownerRoom.roomSettings.Width;
        hview = hport = m_ownerRoom.roomSettings.Height;
      }
      LinkProperties();
    }
    /// <summary>
    /// Constructs a clone model for a GMRView object.
    /// Should only be used inside the MVC plumbing. Calling code should use the ModelManager to CloneObject().
    /// </summary>
    /// <param name="_id">The formal identity of the new model.</param>
    /// <param name="_pModelManager">The model manager that owns this.</param>
    /// <param name="_cloneModel">The model to clone from.</param>
    public GMRView_Model(Guid _id, ModelManager _pModelManager, GMRView_Model _cloneModel)
      : base(_id, _pModelManager, _cloneModel) 
    {
      m_modelName = "GMRView";
      // m_linked is per instance and starts false, so the clone attaches its own sync handler.
      LinkProperties();
    }

    /// <summary>
    /// Copy from the supplied model to "this".
    /// </summary>
    /// <param name="_copyModel">The source model to copy from.</param>
    /// <param name="_sendEvents">Should OnChange events be triggered for any properties that are copied. [default=true]</param>
    public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
    {
      // The base part is copied first. The fields below are then copied directly, bypassing the
      // setters, so there is no locked check, no switching of inherit and no change to Dirty.
      base.Copy(_copyModel, _sendEvents);

      // A source that isn't a GMRView_Model copies only the base part.
      GMRView_Model TT = _copyModel as GMRView_Model;
      if (TT != null)
      {
        // Each field raises its event only when it actually differs and _sendEvents is true.
        if (m_inherit != TT.m_inherit)
        {
          m_inherit = TT.m_inherit;
          if (_sendEvents) Throw_OnChange("inherit");
        }

        // Config Properties
        if (m_visible != TT.m_visible) { m_visible = TT.m_visible; if (_sendEvents) Throw_OnChange("visible"); }
        if (m_xview != TT.m_xview) { m_xview = TT.m_xview; if (_sendEvents) Throw_OnChange("xview"); }
        if (m_yview != TT.m_yview) { m_yview = TT.m_yview; if (_sendEvents) Throw_OnChange("yview"); }
        if (m_wview != TT.m_wview) { m_wview = TT.m_wview; if (_sendEvents) Throw_OnChange("wview"); }
        if (m_hview != TT.m_hview) { m_hview = TT.m_hview; if (_sendEvents) Throw_OnChange("hview"); }
        if (m_xport != TT.m_xport) { m_xport = TT.m_xport; if (_sendEvents) Throw_OnChange("xport"); }
        if (m_yport != TT.m_yport) { m_yport = TT.m_yport; if (_sendEvents) Throw_OnChange("yport"); }
        if (m_wport != TT.m_wport) { m_wport = TT.m_wport; if (_sendEvents) Throw_OnChange("wport"); }
        if (m_hport != TT.m_hport) { m_hport = TT.m_hport; if (_sendEvents) Throw_OnChange("hport"); }
        if (m_hborder != TT.m_hborder) { m_hborder = TT.m_hborder; if (_sendEvents) Throw_OnChange("hborder"); }
        if (m_vborder != TT.m_vborder) { m_vborder = TT.m_vborder; if (_sendEvents) Throw_OnChange("vborder"); }
        if (m_hspeed != TT.m_hspeed) { m_hspeed = TT.m_hspeed; if (_sendEvents) Throw_OnChange("hspeed"); }
        if (m_vspeed != TT.m_vspeed) { m_vspeed = TT.m_vspeed; if (_sendEvents) Throw_OnChange("vspeed"); }
        // objView is not copied here; only objId is.
        if (m_objId != TT.m_objId) { m_objId = TT.m_objId; if (_sendEvents) Throw_OnChange("objId"); }
      }
    }

    /// <summary>
    /// Snapshots the parent's effective values into the local fields, but only while a parent is
    /// set and inherit is on. The parentView and inherit setters call it at points where inherit
    /// still reads true.
    /// </summary>
    public override void CopyParent(bool _sendEvents = true)
    {
      base.CopyParent(_sendEvents);
      if (parentView != null && inherit)
      {
        // Config Properties
        if (m_visible != parentView.visible) { m_visible = parentView.visible; if (_sendEvents) Throw_OnChange("visible"); }
        if (m_xview != parentView.xview) { m_xview = parentView.xview; if (_sendEvents) Throw_OnChange("xview"); }
        if (m_yview != parentView.yview) { m_yview = parentView.yview; if (_sendEvents) Throw_OnChange("yview"); }
        if (m_wview != parentView.wview) { m_wview = parentView.wview; if (_sendEvents) Throw_OnChange("wview"); }
        if (m_hview != parentView.hview) { m_hview = parentView.hview; if (_sendEvents) Throw_OnChange("hview"); }
        if (m_xport != parentView.xport) { m_xport = parentView.xport; if (_sendEvents) Throw_OnChange("xport"); }
        if (m_yport != parentView.yport) { m_yport = parentView.yport; if (_sendEvents) Throw_OnChange("yport"); }
        if (m_wport != parentView.wport) { m_wport = parentView.wport; if (_sendEvents) Throw_OnChange("wport"); }
        if (m_hport != parentView.hport) { m_hport = parentView.hport; if (_sendEvents) Throw_OnChange("hport"); }
        if (m_hborder != parentView.hborder) { m_hborder = parentView.hborder; if (_sendEvents) Throw_OnChange("hborder"); }
        if (m_vborder != parentView.vborder) { m_vborder = parentView.vborder; if (_sendEvents) Throw_OnChange("vborder"); }
        if (m_hspeed != parentView.hspeed) { m_hspeed = parentView.hspeed; if (_sendEvents) Throw_OnChange("hspeed"); }
        if (m_vspeed != parentView.vspeed) { m_vspeed = parentView.vspeed; if (_sendEvents) Throw_OnChange("vspeed"); }
        // The object reference moves together with its event subscriptions, the same way the
        // objView setter does it.
        if (m_objView != parentView.objView)
        {
          if (m_objView != null) { m_objView.OnChange -= objViewChanged; m_objView.OnDelete -= objViewDeleted; }
          m_objView = parentView.objView;
          if (m_objView != null) { m_objView.OnChange += objViewChanged; m_objView.OnDelete += objViewDeleted; }
          if (_sendEvents) Throw_OnChange("objView");
        }
        if (m_objId != parentView.objId) { m_objId = parentView.objId; if (_sendEvents) Throw_OnChange("objId"); }
      }
    }

    /// <summary>
    /// Forcibly overwrite the content of this object with the supplied model, only.
    /// </summary>
    /// <param name="_copyModel">The source model to overwrite with.</param>
    /// <param name="_changeList">Receives an entry for each property that changed.</param>
    internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
    {
      // actual type should have been validated prior to this point
      base.OverwriteWithModel(_copyModel, _changeList);

      // Copies the same fields as Copy. Instead of raising events, it adds one entry per changed
      // property to _changeList, leaving notification to the caller.
      GMRView_Model TT = _copyModel as GMRView_Model;
      if (TT != null)
      {
        if (m_inherit != TT.m_inherit) { m_inherit = TT.m_inherit; _changeList.Add(new ModelPropertyChange(this, "inherit")); }

        // Config Properties
        if (m_visible != TT.m_visible) { m_visible = TT.m_visible; _changeList.Add(new ModelPropertyChange(this, "visible")); }
        if (m_xview != TT.m_xview) { m_xview = TT.m_xview; _changeList.Add(new ModelPropertyChange(this, "xview")); }
        if (m_yview != TT.m_yview) { m_yview = TT.m_yview; _changeList.Add(new ModelPropertyChange(this, "yview")); }
        if (m_wview != TT.m_wview) { m_wview = TT.m_wview; _changeList.Add(new ModelPropertyChange(this, "wview")); }
        if (m_hview != TT.m_hview) { m_hview = TT.m_hview; _changeList.Add(new ModelPropertyChange(this, "hview")); }
        if (m_xport != TT.m_xport) { m_xport = TT.m_xport; _changeList.Add(new ModelPropertyChange(this, "xport")); }
        if (m_yport != TT.m_yport) { m_yport = TT.m_yport; _changeList.Add(new ModelPropertyChange(this, "yport")); }
        if (m_wport != TT.m_wport) { m_wport = TT.m_wport; _changeList.Add(new ModelPropertyChange(this, "wport")); }
        if (m_hport != TT.m_hport) { m_hport = TT.m_hport; _changeList.Add(new ModelPropertyChange(this, "hport")); }
        if (m_hborder != TT.m_hborder) { m_hborder = TT.m_hborder; _changeList.Add(new ModelPropertyChange(this, "hborder")); }
        if (m_vborder != TT.m_vborder) { m_vborder = TT.m_vborder; _changeList.Add(new ModelPropertyChange(this, "vborder")); }
        if (m_hspeed != TT.m_hspeed) { m_hspeed = TT.m_hspeed; _changeList.Add(new ModelPropertyChange(this, "hspeed")); }
        if (m_vspeed != TT.m_vspeed) { m_vspeed = TT.m_vspeed; _changeList.Add(new ModelPropertyChange(this, "vspeed")); }
        if (m_objId != TT.m_objId) { m_objId = TT.m_objId; _changeList.Add(new ModelPropertyChange(this, "objId")); }
      }
    }

    /// <summary>
    /// Collates a list of all MVC objects used by this model and its children.
    /// (Eg. Use for managing local image lists.)
    /// </summary>
    /// <returns>List of ModelBase.</returns>
    public override List<ModelBase> AllSubMVCModels()
    {
      // Nothing is added to the base list; objView is not included.
      List<ModelBase> list = base.AllSubMVCModels();

      return list;
    }

    protected override void CreateController()
    {
      // The cast result is stored as the cached controller that the lazy controller property
      // returns.
      m_controller = CreateAccess(typeof(GMRView_Controller)) as GMRView_Controller;
    }
    protected override void CreateView()
    {
      m_view = CreateAccess(typeof(GMRView_View)) as GMRView_View;
    }

    internal override void DeleteMVCObjectReferences()
    {
    }

    internal override void DestroyMVCObjectReferences()
    {
    }

    internal override void DisposeMVCObjectReferences()
    {
    }

    internal override void PushConfig_Collections(string _configName)
    {
      // This model keeps no collections of its own, so config push and pop only delegate to the
      // base.
      base.PushConfig_Collections(_configName);
    }

    internal override void PopConfig_Collections()
    {
      base.PopConfig_Collections();
    }

    protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
    {
    }

    protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
    {
    }

    /// <summary>
    /// override ModelBase to implement Finalising
    /// </summary>
    public override void Finalise()
    {
      // Resolved through the objView setter, so that setter's locked, deleted and unchanged checks
      // apply, and its inherit handling too.
      objView = ResourceManager.RetrieveResourceView<GMObject_View>(m_objId);

      // Models that were loaded get their link handler here. The constructors that create new
      // models already add it, and LinkProperties adds it only once.
      if (!m_loaded) LinkProperties();
      base.Finalise();
    }

    /// <summary>
    /// Ensures the sync handler is added at most once per instance, however many constructors and
    /// Finalise calls reach LinkProperties.
    /// </summary>
    private bool m_linked;
    private void LinkProperties()
    {
      if (m_linked) return;
      m_linked = true;
      // Keeps objId and objView in step, but only when not inheriting. While inheriting, both come
      // from the parent. Each direction writes only on a real difference, so the chain of events
      // stops once the two agree.
      OnChange += delegate(object _sender, string _property)
      {
        if (!inherit)
        {
          if ("objId" == _property)
          {
            // try to convert id to objView
            GMObject_Model transModel = IDE.ms_ModelManager.FindObject<GMObject_Model>(objId);
            // An id with no matching model resolves to a null objView. If that changes objView,
            // the follow-up objView change then sets objId to Guid.Empty.
            GMObject_View objView_converted = transModel == null ? null : transModel.view;
            if (objView_converted != objView) { objView = objView_converted; }
          }
          else
            if ("objView" == _property)
            {
              // try to convert objView to id
              Guid objId_converted = objView == null ? Guid.Empty : objView.id;
              // A null objView maps to Guid.Empty.
              if (objId_converted != objId) { objId = objId_converted; }
            }
        }
      };
    }

    ////////////////////////////////////////////////////////////////////////
    // Common struct introductions
    ////////////////////////////////////////////////////////////////////////

    public GMRView_Model Clone()
    {
      // Narrows the base clone to this type.
      return (GMRView_Model)base.Clone();
    }
  }

  /// <summary>
  /// The inspector-facing editor. Its setters forward to the model only when the model is not
  /// locked, and the model setters then apply their own checks.
  /// </summary>
  [Inspector.Inspectable("GMRView", IsLocalised = false)]
  public class GMRView_Controller : ControllerBase
  {
    ////////////////////////////////////////////////////////////////////////
    // Helpers
    ////////////////////////////////////////////////////////////////////////

    private GMRView_Model objectModel { get { return m_pObject as GMRView_Model; } }
    internal override Type ModelType { get { return typeof(GMRView_Model); } }
    /// <summary>
    /// Goes through the model's lazily created view.
    /// </summary>
    public GMRView_View view { get { return m_pObject.view as GMRView_View; } }

    public Type parentType { get { return typeof(ControllerBase); } }
    public ControllerBase parent { get { return this; } }

    ////////////////////////////////////////////////////////////////////////
    // Properties
    ////////////////////////////////////////////////////////////////////////

    [Inspector.Inspectable("parentView", "Inspector_Tooltip_parentView", IsLocalised = false)]
    public GMRView_View parentView { get { return objectModel.parentView; } set { if (!objectModel.locked) objectModel.parentView = value; } }

    /// <summary>
    /// Writing true re-links the values to the parent and copies them in. Writing false keeps the
    /// parent's current values as local ones.
    /// </summary>
    [Inspector.Inspectable("inherit", "Inspector_Tooltip_inherit", IsLocalised = false)]
    public bool inherit { get { return objectModel.inherit; } set { if (!objectModel.locked) objectModel.inherit = value; } }

    [Inspector.Inspectable("visible", "Inspector_Tooltip_visible", IsLocalised = false)]
    public bool visible { get { return objectModel.visible; } set { if (!objectModel.locked) objectModel.visible = value; } }

    [Inspector.Inspectable("xview", "Inspector_Tooltip_xview", IsLocalised = false)]
    public int xview { get { return objectModel.xview; } set { if (!objectModel.locked) objectModel.xview = value; } }

    [Inspector.Inspectable("yview", "Inspector_Tooltip_yview", IsLocalised = false)]
    public int yview { get { return objectModel.yview; } set { if (!objectModel.locked) objectModel.yview = value; } }

    [Inspector.Inspectable("wview", "Inspector_Tooltip_wview", IsLocalised = false)]
    public int wview { get { return objectModel.wview; } set { if (!objectModel.locked) objectModel.wview = value; } }

    [Inspector.Inspectable("hview", "Inspector_Tooltip_hview", IsLocalised = false)]
    public int hview { get { return objectModel.hview; } set { if (!objectModel.locked) objectModel.hview = value; } }

    [Inspector.Inspectable("xport", "Inspector_Tooltip_xport", IsLocalised = false)]
    public int xport { get { return objectModel.xport; } set { if (!objectModel.locked) objectModel.xport = value; } }

    [Inspector.Inspectable("yport", "Inspector_Tooltip_yport", IsLocalised = false)]
    public int yport { get { return objectModel.yport; } set { if (!objectModel.locked) objectModel.yport = value; } }

    [Inspector.Inspectable("wport", "Inspector_Tooltip_wport", IsLocalised = false)]
    public int wport { get { return objectModel.wport; } set { if (!objectModel.locked) objectModel.wport = value; } }

    [Inspector.Inspectable("hport", "Inspector_Tooltip_hport", IsLocalised = false)]
    public int hport { get { return objectModel.hport; } set { if (!objectModel.locked) objectModel.hport = value; } }

    [Inspector.Inspectable("hborder", "Inspector_Tooltip_hborder", IsLocalised = false)]
    public int hborder { get { return objectModel.hborder; } set { if (!objectModel.locked) objectModel.hborder = value; } }

    [Inspector.Inspectable("vborder", "Inspector_Tooltip_vborder", IsLocalised = false)]
    public int vborder { get { return objectModel.vborder; } set { if (!objectModel.locked) objectModel.vborder = value; } }

    [Inspector.Inspectable("hspeed", "Inspector_Tooltip_hspeed", IsLocalised = false)]
    public int hspeed { get { return objectModel.hspeed; } set { if (!objectModel.locked) objectModel.hspeed = value; } }

    [Inspector.Inspectable("vspeed", "Inspector_Tooltip_vspeed", IsLocalised = false)]
    public int vspeed { get { return objectModel.vspeed; } set { if (!objectModel.locked) objectModel.vspeed = value; } }

    /// <summary>
    /// objView and objId both appear in the inspector. Editing either one updates the other through
    /// the model's sync handler, unless inheriting.
    /// </summary>
    [Inspector.Inspectable("objView", "Inspector_Tooltip_objView", IsLocalised = false)]
    public GMObject_View objView { get { return objectModel.objView; } set { if (!objectModel.locked) objectModel.objView = value; } }

    [Inspector.Inspectable("objId", "Inspector_Tooltip_objId", IsLocalised = false)]
    public Guid objId { get { return objectModel.objId; } set { if (!objectModel.locked) objectModel.objId = value; } }

    ////////////////////////////////////////////////////////////////////////
    // Constructors
    ////////////////////////////////////////////////////////////////////////

    public GMRView_Controller(GMRView_Model _model) : base(_model) { }

    /// <summary>
    /// Hides the base Clone with a typed version.
    /// </summary>
    public new GMRView_Controller Clone()
    {
      return (GMRView_Controller)base.Clone();
    }
  }

  /// <summary>
  /// All GameMaker room views should derive from this class.
  /// </summary>
  public class GMRView_View : ViewBase
  {
    /// <summary>
    /// A read-only facade: every member returns the model's effective value, including inherited
    /// values.
    /// </summary>
    private GMRView_Model objectModel { get { return m_pObject as GMRView_Model; } }
    internal override Type ModelType { get { return typeof(GMRView_Model); } }

    public Type parentType { get { return typeof(ViewBase); } }
    public ViewBase parent { get { return this; } }
    /// <summary>
    /// The parent is exposed as its view, the same form the model stores.
    /// </summary>
    public GMRView_View parentView { get { return objectModel.parentView; } }
    public bool inherit { get { return objectModel.inherit; } }
    public bool visible { get { return objectModel.visible; } }
    public int xview { get { return objectModel.xview; } }
    public int yview { get { return objectModel.yview; } }
    public int wview { get { return objectModel.wview; } }
    public int hview { get { return objectModel.hview; } }
    public int xport { get { return objectModel.xport; } }
    public int yport { get { return objectModel.yport; } }
    public int wport { get { return objectModel.wport; } }
    public int hport { get { return objectModel.hport; } }
    public int hborder { get { return objectModel.hborder; } }
    public int vborder { get { return objectModel.vborder; } }
    public int hspeed { get { return objectModel.hspeed; } }
    public int vspeed { get { return objectModel.vspeed; } }
    public GMObject_View objView { get { return objectModel.objView; } }
    public Guid objId { get { return objectModel.objId; } }

    /// <summary>
    /// Built by the model's CreateView through CreateAccess.
    /// </summary>
    public GMRView_View(GMRView_Model _model) : base(_model) { }

    /// <summary>
    /// Hides the base Clone with a typed version.
    /// </summary>
    public new GMRView_View Clone()
    {
      return (GMRView_View)base.Clone();
    }
  }
}
