/*
 * Defines two persisted model types, an argument holding a kind and a string value and an action
 * holding a dozen scalar settings plus a list of argument models, each paired with an
 * inspector-facing controller and a read-only view. Each property read goes through
 * GetConfigProperty with its backing field as the fallback, and each scalar write goes through
 * SetConfigProperty and then Throw_OnChange, skipped when the model is locked, deleted or given an
 * equal value. The action model forwards copying, deletion, destruction, disposal, registration,
 * dirty tracking, config deltas and finalisation to each non-null argument in its list, so those
 * children follow their parent through every lifecycle step. Controllers and views are built
 * lazily the first time the model's controller or view property is read.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Core;
using SolbeTec;

namespace SolbeTec.MVCFormat
{
    [DataContract]
    public class GMArgument_Model : ModelBase
    {
        /// <summary>
        /// Version stamped into new models by the parameterless and id-based constructors; the
        /// cloning constructor does not assign m_mvcversion.
        /// </summary>
        internal static new MVCVersion LatestMVCVersion
        {
                                    get
            {
                return MVCVersion.Parse("1.0");
            }
        }

        /// <summary>
        /// Built on first access through CreateController and cached in m_controller; the cast
        /// assumes CreateAccess produced a GMArgument_Controller.
        /// </summary>
        public GMArgument_Controller controller
        {
                        get
            {
                if (m_controller == null)
                    CreateController();
                return (GMArgument_Controller)m_controller;
            }
        }
        public GMArgument_View view
        {
                        get
            {
                if (m_view == null)
                    CreateView();
                return (GMArgument_View)m_view;
            }
        }

        public System.Type parentType { get { return typeof(MVC.ModelBase); } }
        public MVC.ModelBase parent { get { return this; } }

        // Attributes

        eArgTypes m_kind = eArgTypes.ARG_CONSTANT;

        [DataMember]
        public eArgTypes kind
        {
            // Looks the value up by the name "kind" with m_kind as the fallback, so this string
            // must match the name used in SetConfigProperty and in the change events raised by
            // Copy and OverwriteWithModel.
            get { return (eArgTypes)GetConfigProperty("kind", m_kind); }
            set
            {
                // The comparison is against this.kind, the resolved config value, not m_kind, so
                // writing the value already in effect raises no change event; locked or deleted
                // models ignore the write silently.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.kind))
                {
                    // The backing field is passed by ref so SetConfigProperty can write m_kind
                    // itself.
                    SetConfigProperty("kind", value, ref m_kind);
                    Throw_OnChange("kind");
                }
            }
        }

        /// <summary>
        /// Defaults to an empty string rather than null, so a new argument reads back "" until a
        /// value is set.
        /// </summary>
        string m_value = "";

        [DataMember]
        public string value
        {
            get { return (string)GetConfigProperty("value", m_value); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.value))
                {
                    SetConfigProperty("value", value, ref m_value);
                    Throw_OnChange("value");
                }
            }
        }

        // Functions

        public GMArgument_Model() : base()
        {
            // New models get the latest version, while the cloning constructor below sets only the
            // model name.
            m_modelName = "GMArgument";
            m_mvcversion = LatestMVCVersion;
        }

        public GMArgument_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
            m_modelName = "GMArgument";
            m_mvcversion = LatestMVCVersion;
        }

        public GMArgument_Model(Guid _id, ModelManager _pModelManager, GMArgument_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMArgument";
        }
        
        /// <summary>
        /// Copies the base part first, then the raw backing fields rather than config-resolved
        /// values, raising a change event for a field only when it differed and _sendEvents is
        /// true; if _copyModel is not a GMArgument_Model only the base part is copied.
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

            var copyModel = _copyModel as GMArgument_Model;
            if (copyModel != null)
            {
                if (m_kind != copyModel.m_kind)
                {
                    m_kind = copyModel.m_kind;
                    if (_sendEvents)
                    {
                        Throw_OnChange("kind");
                    }
                }

                if (m_value != copyModel.m_value)
                {
                    m_value = copyModel.m_value;
                    if (_sendEvents)
                    {
                        Throw_OnChange("value");
                    }
                }
            }
        }

        /// <summary>
        /// Same field-by-field transfer as Copy, but each differing field is appended to
        /// _changeList instead of raising an event, so notification is left to whoever processes
        /// the list.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            var copyModel = _copyModel as GMArgument_Model;
            if (copyModel != null)
            {
                if (m_kind != copyModel.m_kind)
                {
                    m_kind = copyModel.m_kind;
                    _changeList.Add(new ModelPropertyChange(this, "kind"));
                }

                if (m_value != copyModel.m_value)
                {
                    m_value = copyModel.m_value;
                    _changeList.Add(new ModelPropertyChange(this, "value"));
                }
            }
        }

        /// <summary>
        /// An argument owns no sub-models, so only the base set is returned.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            return base.AllSubMVCModels();
        }

        /// <summary>
        /// The created object is stored in m_controller or m_view and cast by the typed controller
        /// and view properties above.
        /// </summary>
        protected override void CreateController() { m_controller = CreateAccess(typeof(GMArgument_Controller)); }
        protected override void CreateView() { m_view = CreateAccess(typeof(GMArgument_View)); }

        /// <summary>
        /// An argument holds no child models, so there are no references to delete, destroy or
        /// dispose in these three overrides.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
        }

        internal override void DestroyMVCObjectReferences()
        {
        }

        internal override void DisposeMVCObjectReferences()
        {
        }

        /// <summary>
        /// No collections of its own, so pushing and popping configs defer entirely to the base.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

        /// <summary>
        /// With no child models there is nothing to invoke the reflected method on or to gather
        /// deltas from.
        /// </summary>
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
        }

        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }
		
		/// <summary>
		/// Hides the base Clone only to return the typed model; the cast assumes base.Clone
		/// produces a GMArgument_Model.
		/// </summary>
		public new GMArgument_Model Clone()
        {
            return (GMArgument_Model)base.Clone();
        }
    }

    /// <summary>
    /// Exposes the argument's properties to the inspector; writes check the model's lock here and
    /// again in the model setter, which also rejects deleted models and unchanged values.
    /// </summary>
    [Inspectable("GMArgument", 276, IsLocalised = false)]
    public class GMArgument_Controller : ControllerBase
    {
        /// <summary>
        /// m_pObject is cast on every access, so a model of another type throws
        /// InvalidCastException here.
        /// </summary>
        private GMArgument_Model objectModel { get { return (GMArgument_Model)m_pObject; } }

        internal override Type ModelType { get { return typeof(GMArgument_Model); } }

        new public GMArgument_View view
        {
            // Goes through the model's view property, which creates the view on first use.
            get { return (GMArgument_View)m_pObject.view; }
        }

        public Type parentType { get { return typeof(MVC.ControllerBase); } }
        public MVC.ControllerBase parent { get { return this; } }

        // Attributes

        [Inspectable("kind", "Inspector_Tooltip_kind", 305, IsLocalised = false)]
        public eArgTypes kind
        {
            get { return objectModel.kind; } 
            set
            {
                // A locked model leaves the write unapplied with no error or event.
                if (!objectModel.locked)
                    objectModel.kind = value;
            }
        }

        [Inspectable("value", "Inspector_Tooltip_value", 315, IsLocalised = false)]
        public string value
        {
            get { return objectModel.value; } 
            set
            {
                if (!objectModel.locked)
                    objectModel.value = value;
            }
        }

        // Functions

        public GMArgument_Controller(GMArgument_Model _model) : base(_model)
        {
        }
		
		public new GMArgument_Controller Clone()
        {
            return (GMArgument_Controller)base.Clone();
        }
    }

    /// <summary>
    /// Read-only mirror of the argument model: it has only getters, so nothing written through a
    /// view can change the model.
    /// </summary>
    public class GMArgument_View : ViewBase
    {
        private GMArgument_Model objectModel { get { return (GMArgument_Model)m_pObject; } }

        internal override Type ModelType { get { return typeof(GMArgument_Model); } }

        // Attributes

        public eArgTypes kind
        {
            get { return objectModel.kind; } 
        }

        public string value
        {
            get { return objectModel.value; } 
        }

        // Functions

        public System.Type parentType { get { return typeof(ViewBase); } }
        public ViewBase parent { get { return this; } }

        public GMArgument_View(GMArgument_Model _model) : base(_model)
        {
        }
		
		public new GMArgument_View Clone()
        {
            return (GMArgument_View)base.Clone();
        }
    }

    /// <summary>
    /// Persisted action model whose scalar properties follow the same config-lookup, lock and
    /// change-event pattern as GMArgument_Model, plus a list of child argument models it manages
    /// through every lifecycle step.
    /// </summary>
    [DataContract]
    public class GMAction_Model : ModelBase
    {
        internal static new MVCVersion LatestMVCVersion
        {
                                    get
            {
                return MVCVersion.Parse("1.0");
            }
        }

        public GMAction_Controller controller
        {
                        get
            {
                if (m_controller == null)
                    CreateController();
                return (GMAction_Controller)m_controller;
            }
        }
        public GMAction_View view
        {
                        get
            {
                if (m_view == null)
                    CreateView();
                return (GMAction_View)m_view;
            }
        }

        public System.Type parentType { get { return typeof(MVC.ModelBase); } }
        public MVC.ModelBase parent { get { return this; } }

        // Attributes

        int m_libId = 0;

        [DataMember]
        public int libId
        {
            get { return (int)GetConfigProperty("libId", m_libId); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.libId))
                {
                    SetConfigProperty("libId", value, ref m_libId);
                    Throw_OnChange("libId");
                }
            }
        }

        int m_actionId = 0;

        [DataMember]
        public int actionId
        {
            get { return (int)GetConfigProperty("actionId", m_actionId); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.actionId))
                {
                    SetConfigProperty("actionId", value, ref m_actionId);
                    Throw_OnChange("actionId");
                }
            }
        }

        /// <summary>
        /// Defaults to the eAction value whose numeric value is zero.
        /// </summary>
        eAction m_kind = 0;

        [DataMember]
        public eAction kind
        {
            get { return (eAction)GetConfigProperty("kind", m_kind); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.kind))
                {
                    SetConfigProperty("kind", value, ref m_kind);
                    Throw_OnChange("kind");
                }
            }
        }

        bool m_userelative = false;

        [DataMember]
        public bool userelative
        {
            get { return (bool)GetConfigProperty("userelative", m_userelative); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.userelative))
                {
                    SetConfigProperty("userelative", value, ref m_userelative);
                    Throw_OnChange("userelative");
                }
            }
        }

        bool m_isquestion = false;

        [DataMember]
        public bool isquestion
        {
            get { return (bool)GetConfigProperty("isquestion", m_isquestion); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.isquestion))
                {
                    SetConfigProperty("isquestion", value, ref m_isquestion);
                    Throw_OnChange("isquestion");
                }
            }
        }

        bool m_useapplyto = false;

        [DataMember]
        public bool useapplyto
        {
            get { return (bool)GetConfigProperty("useapplyto", m_useapplyto); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.useapplyto))
                {
                    SetConfigProperty("useapplyto", value, ref m_useapplyto);
                    Throw_OnChange("useapplyto");
                }
            }
        }

        eExecuteTypes m_exetype = eExecuteTypes.EXE_FUNCTION;

        [DataMember]
        public eExecuteTypes exetype
        {
            get { return (eExecuteTypes)GetConfigProperty("exetype", m_exetype); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.exetype))
                {
                    SetConfigProperty("exetype", value, ref m_exetype);
                    Throw_OnChange("exetype");
                }
            }
        }

        string m_functionname = "";

        [DataMember]
        public string functionname
        {
            get { return (string)GetConfigProperty("functionname", m_functionname); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.functionname))
                {
                    SetConfigProperty("functionname", value, ref m_functionname);
                    Throw_OnChange("functionname");
                }
            }
        }

        string m_whoName = "";

        [DataMember]
        public string whoName
        {
            get { return (string)GetConfigProperty("whoName", m_whoName); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.whoName))
                {
                    SetConfigProperty("whoName", value, ref m_whoName);
                    Throw_OnChange("whoName");
                }
            }
        }

        /// <summary>
        /// Defaults to -1 rather than 0, unlike the other integer fields.
        /// </summary>
        int m_who = -1;

        [DataMember]
        public int who
        {
            get { return (int)GetConfigProperty("who", m_who); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.who))
                {
                    SetConfigProperty("who", value, ref m_who);
                    Throw_OnChange("who");
                }
            }
        }

        bool m_relative = false;

        [DataMember]
        public bool relative
        {
            get { return (bool)GetConfigProperty("relative", m_relative); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.relative))
                {
                    SetConfigProperty("relative", value, ref m_relative);
                    Throw_OnChange("relative");
                }
            }
        }

        bool m_isnot = false;

        [DataMember]
        public bool isnot
        {
            get { return (bool)GetConfigProperty("isnot", m_isnot); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.isnot))
                {
                    SetConfigProperty("isnot", value, ref m_isnot);
                    Throw_OnChange("isnot");
                }
            }
        }

        /// <summary>
        /// Null by default; every method that walks the list checks for null first and skips null
        /// entries, so both a null list and null elements are tolerated.
        /// </summary>
        List<GMArgument_Model> m_arguments = null;

        [DataMember]
        public List<GMArgument_Model> arguments
        {
            get { return (List<GMArgument_Model>)GetConfigProperty("arguments", m_arguments); }
            // Unlike the scalar setters there is no equality check, so assigning the same list
            // again still raises an "arguments" change event.
            set
            {
                if (!m_locked && !m_deleted)
                {
                    SetConfigProperty("arguments", value, ref m_arguments);
                    Throw_OnChange("arguments");
                }
            }
        }

        // Functions

        public GMAction_Model() : base()
        {
            m_modelName = "GMAction";
            m_mvcversion = LatestMVCVersion;
        }

        public GMAction_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
            m_modelName = "GMAction";
            m_mvcversion = LatestMVCVersion;
        }

        public GMAction_Model(Guid _id, ModelManager _pModelManager, GMAction_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMAction";
        }
        
        /// <summary>
        /// Scalars are copied as in GMArgument_Model.Copy; the argument list is then handled
        /// separately below.
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

            var copyModel = _copyModel as GMAction_Model;
            if (copyModel != null)
            {
                if (m_libId != copyModel.m_libId)
                {
                    m_libId = copyModel.m_libId;
                    if (_sendEvents)
                    {
                        Throw_OnChange("libId");
                    }
                }

                if (m_actionId != copyModel.m_actionId)
                {
                    m_actionId = copyModel.m_actionId;
                    if (_sendEvents)
                    {
                        Throw_OnChange("actionId");
                    }
                }

                if (m_kind != copyModel.m_kind)
                {
                    m_kind = copyModel.m_kind;
                    if (_sendEvents)
                    {
                        Throw_OnChange("kind");
                    }
                }

                if (m_userelative != copyModel.m_userelative)
                {
                    m_userelative = copyModel.m_userelative;
                    if (_sendEvents)
                    {
                        Throw_OnChange("userelative");
                    }
                }

                if (m_isquestion != copyModel.m_isquestion)
                {
                    m_isquestion = copyModel.m_isquestion;
                    if (_sendEvents)
                    {
                        Throw_OnChange("isquestion");
                    }
                }

                if (m_useapplyto != copyModel.m_useapplyto)
                {
                    m_useapplyto = copyModel.m_useapplyto;
                    if (_sendEvents)
                    {
                        Throw_OnChange("useapplyto");
                    }
                }

                if (m_exetype != copyModel.m_exetype)
                {
                    m_exetype = copyModel.m_exetype;
                    if (_sendEvents)
                    {
                        Throw_OnChange("exetype");
                    }
                }

                if (m_functionname != copyModel.m_functionname)
                {
                    m_functionname = copyModel.m_functionname;
                    if (_sendEvents)
                    {
                        Throw_OnChange("functionname");
                    }
                }

                if (m_whoName != copyModel.m_whoName)
                {
                    m_whoName = copyModel.m_whoName;
                    if (_sendEvents)
                    {
                        Throw_OnChange("whoName");
                    }
                }

                if (m_who != copyModel.m_who)
                {
                    m_who = copyModel.m_who;
                    if (_sendEvents)
                    {
                        Throw_OnChange("who");
                    }
                }

                if (m_relative != copyModel.m_relative)
                {
                    m_relative = copyModel.m_relative;
                    if (_sendEvents)
                    {
                        Throw_OnChange("relative");
                    }
                }

                if (m_isnot != copyModel.m_isnot)
                {
                    m_isnot = copyModel.m_isnot;
                    if (_sendEvents)
                    {
                        Throw_OnChange("isnot");
                    }
                }

                // The list is copied and each element replaced by its Clone, so this model ends up
                // with its own argument instances rather than sharing the source's; a null source
                // list leaves this list null.
                m_arguments = copyModel.m_arguments != null ? new List<GMArgument_Model>(copyModel.m_arguments) : null;
                if (m_arguments != null)
                {
                    var arguments = new List<GMArgument_Model>(m_arguments);
                    for (int i = 0; i < arguments.Count; i++)
                        m_arguments[i] = (GMArgument_Model)m_arguments[i].Clone();

                }
                // The "arguments" event is raised whenever _sendEvents is true, even if the two
                // lists held equal arguments.
                if (_sendEvents)
                {
                    Throw_OnChange("arguments");
                }
            }
        }

        /// <summary>
        /// Scalars are overwritten as in Copy, while the argument list is merged by id so existing
        /// child instances keep their identity.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            var copyModel = _copyModel as GMAction_Model;
            if (copyModel != null)
            {
                if (m_libId != copyModel.m_libId)
                {
                    m_libId = copyModel.m_libId;
                    _changeList.Add(new ModelPropertyChange(this, "libId"));
                }

                if (m_actionId != copyModel.m_actionId)
                {
                    m_actionId = copyModel.m_actionId;
                    _changeList.Add(new ModelPropertyChange(this, "actionId"));
                }

                if (m_kind != copyModel.m_kind)
                {
                    m_kind = copyModel.m_kind;
                    _changeList.Add(new ModelPropertyChange(this, "kind"));
                }

                if (m_userelative != copyModel.m_userelative)
                {
                    m_userelative = copyModel.m_userelative;
                    _changeList.Add(new ModelPropertyChange(this, "userelative"));
                }

                if (m_isquestion != copyModel.m_isquestion)
                {
                    m_isquestion = copyModel.m_isquestion;
                    _changeList.Add(new ModelPropertyChange(this, "isquestion"));
                }

                if (m_useapplyto != copyModel.m_useapplyto)
                {
                    m_useapplyto = copyModel.m_useapplyto;
                    _changeList.Add(new ModelPropertyChange(this, "useapplyto"));
                }

                if (m_exetype != copyModel.m_exetype)
                {
                    m_exetype = copyModel.m_exetype;
                    _changeList.Add(new ModelPropertyChange(this, "exetype"));
                }

                if (m_functionname != copyModel.m_functionname)
                {
                    m_functionname = copyModel.m_functionname;
                    _changeList.Add(new ModelPropertyChange(this, "functionname"));
                }

                if (m_whoName != copyModel.m_whoName)
                {
                    m_whoName = copyModel.m_whoName;
                    _changeList.Add(new ModelPropertyChange(this, "whoName"));
                }

                if (m_who != copyModel.m_who)
                {
                    m_who = copyModel.m_who;
                    _changeList.Add(new ModelPropertyChange(this, "who"));
                }

                if (m_relative != copyModel.m_relative)
                {
                    m_relative = copyModel.m_relative;
                    _changeList.Add(new ModelPropertyChange(this, "relative"));
                }

                if (m_isnot != copyModel.m_isnot)
                {
                    m_isnot = copyModel.m_isnot;
                    _changeList.Add(new ModelPropertyChange(this, "isnot"));
                }

                // A null source list simply clears the list here, and the dropped children are not
                // deleted or destroyed.
                if (copyModel.m_arguments == null)
                    m_arguments = null;
                else
                {
                    // Builds the result in source order: an existing argument with the same id is
                    // updated in place, with its changes added to the same _changeList, and kept,
                    // while an unmatched source argument is adopted as that very instance without
                    // cloning. Example: current [A(id1), B(id2)], source [A'(id1), C(id3)] gives
                    // [A updated from A', C], and B is dropped without Delete.
                    var newList = new List<GMArgument_Model>(copyModel.m_arguments.Count);
                    foreach (GMArgument_Model newModel in copyModel.m_arguments)
                    {
                        // The null-conditional means that when the current list is null, every
                        // source argument is adopted as new.
                        var found = m_arguments?.Find(_model => 
                        {
                            return _model.id == newModel.id;
                        });
                        if(found != null)
                        {
                            found.OverwriteWithModel(newModel, _changeList);
                            newList.Add(found);
                        }
                        else
                        {
                            newList.Add(newModel);
                        }
                    }
                    m_arguments = newList;
                }
				// Recorded unconditionally, even when the merge changed nothing.
				_changeList.Add(new ModelPropertyChange(this, "arguments"));
            }
        }

        /// <summary>
        /// Flattens depth first: each non-null argument is added, followed by its own sub-models,
        /// after whatever the base returned.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            var models = base.AllSubMVCModels();
            if (m_arguments != null)
            {
                foreach (GMArgument_Model child in m_arguments)
                {
                    if (child != null)
                    {
                        models.Add(child);
                        models.AddRange(child.AllSubMVCModels());
                    }
                }
            }
            return models;
        }

        protected override void CreateController() { m_controller = CreateAccess(typeof(GMAction_Controller)); }
        protected override void CreateView() { m_view = CreateAccess(typeof(GMAction_View)); }

        /// <summary>
        /// Iterates the live list directly, unlike Destroy and Dispose below, which iterate a copy.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
            if (m_arguments != null)
            {
                foreach (GMArgument_Model child in m_arguments)
                {
                    if (child != null)
                    {
                        child.Delete();
                    }
                }
            }
        }

        internal override void DestroyMVCObjectReferences()
        {
            if (m_arguments != null)
            {
                // Iterating a copy keeps the foreach valid if a child's Destroy removes it from
                // m_arguments; enumerating the live list would then throw
                // InvalidOperationException.
                List<GMArgument_Model> arguments = new List<GMArgument_Model>(m_arguments);
                foreach (GMArgument_Model child in arguments)
                {
                    if (child != null)
                    {
                        child.Destroy();
                    }
                }
            }
        }

        internal override void DisposeMVCObjectReferences()
        {
            if (m_arguments != null)
            {
                // Copied for the same reason as in DestroyMVCObjectReferences, in case Dispose
                // alters m_arguments.
                List<GMArgument_Model> arguments = new List<GMArgument_Model>(m_arguments);
                foreach (GMArgument_Model child in arguments)
                {
                    if (child != null)
                    {
                        child.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// "arguments" is the only collection in this model, so the result is either empty or that
        /// one name.
        /// </summary>
        protected override List<string> CollectionsWithDeltaChanges(string _configName)
        {
            var listWithDeltaChanges = new List<string>();
            if (ListHasDeltaChanges(arguments, _configName))
                listWithDeltaChanges.Add("arguments");
            return listWithDeltaChanges;
        }

        /// <summary>
        /// Restores the list's recorded changes for this config before the base push runs; with no
        /// delta stored for the name, only the base push happens.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {
            ConfigDelta delta;
            if (ConfigDeltas.TryGetValue(_configName, out delta))
            {
                delta.RestoreListChanges(arguments, "arguments");
            }

            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            // With an empty stack the method returns early and the base pop is skipped as well.
            if (ConfigStack.Count == 0)
                return;

            // Pop and Push together read the top delta without removing it, so the stack is
            // unchanged when the base pop runs.
            var delta = ConfigStack.Pop();

            delta.EnumerateListChanges(arguments, "arguments");

            ConfigStack.Push(delta);


            base.PopConfig_Collections();
        }

        /// <summary>
        /// Applies the reflected method to each non-null child with the same parameters. This
        /// method and the two delta methods below iterate the config-resolved arguments property,
        /// while the others iterate the m_arguments field.
        /// </summary>
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
            if (arguments != null)
            {
                foreach (GMArgument_Model child in arguments)
                {
                    if (child != null)
                    {
                        _method.Invoke(child, _params);
                    }
                }
            }
        }

        /// <summary>
        /// Each child adds its own deltas into the shared dictionary passed down from the parent.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
            if (arguments != null)
            {
                foreach (GMArgument_Model child in arguments)
                {
                    if (child != null)
                    {
                        child.AbsorbConfigDeltas(_configDeltas);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at the first dirty child, so the base check runs only when no argument is
        /// dirty.
        /// </summary>
        protected override bool CheckSubMVCDirty()
        {
            if (m_arguments != null)
            {
                foreach (GMArgument_Model child in m_arguments)
                {
                    if (child != null && child.CheckDirty())
                        return true;
                }
            }
            return base.CheckSubMVCDirty();
        }

        /// <summary>
        /// Children are marked before the base runs, each with the same _dirty value.
        /// </summary>
        protected override void SetSubMVCDirty(bool _dirty)
        {
            if (m_arguments != null)
            {
                foreach (GMArgument_Model child in m_arguments)
                {
                    if (child != null)
                        child.SetDirty(_dirty, true);
                }
            }
            base.SetSubMVCDirty(_dirty);
        }


        /// <summary>
        /// Each child is registered with the ModelManager before its own sub-models, and the base
        /// registers last.
        /// </summary>
        public override void RegisterSubMVCModels()
        {
            if (m_arguments != null)
            {
                foreach (GMArgument_Model child in m_arguments)
                {
                    if (child != null)
                    {
                        ModelManager.RegisterObject(child);
                        child.RegisterSubMVCModels();
                    }
                }
            }
            base.RegisterSubMVCModels();
        }

        /// <summary>
        /// Same order as RegisterSubMVCModels, but through ReregisterObject.
        /// </summary>
        internal override void ReregisterSubMVCModels()
        {
            if (m_arguments != null)
            {
                foreach (GMArgument_Model child in m_arguments)
                {
                    if (child != null)
                    {
                        ModelManager.ReregisterObject(child);
                        child.ReregisterSubMVCModels();
                    }
                }
            }
            base.ReregisterSubMVCModels();
        }

        /// <summary>
        /// Clears each child's delta for the named config before the base clears its own.
        /// </summary>
        protected override void ClearSubMVCConfigDeltas(string _config)
        {
            if (arguments != null)
            {
                foreach (GMArgument_Model child in arguments)
                {
                    if (child != null)
                    {
                        child.ClearConfigDelta(_config);
                    }
                }
            }
            base.ClearSubMVCConfigDeltas(_config);
        }

        /// <summary>
        /// Children are finalised before the parent's base Finalise.
        /// </summary>
        public override void Finalise()
        {
            if (m_arguments != null)
            {
                foreach (GMArgument_Model child in m_arguments)
                {
                    if (child != null)
                    {
                        child.Finalise();
                    }
                }
            }
            base.Finalise();
        }
		
		/// <summary>
		/// Typed wrapper over base.Clone; the cast assumes the clone is a GMAction_Model.
		/// </summary>
		public new GMAction_Model Clone()
        {
            return (GMAction_Model)base.Clone();
        }
    }

}
