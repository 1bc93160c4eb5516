/*
 * Holds one glyph's seven integer values as a serialisable model and keeps writes, copies and
 * overwrites in step with change tracking. Reads go through GetConfigProperty with the backing
 * field as its second argument. Writes must pass the locked, deleted and unchanged-value checks
 * before SetConfigProperty stores the value and Throw_OnChange announces the property name. Copy
 * and OverwriteWithModel instead assign the backing fields directly from another glyph: Copy fires
 * events, and OverwriteWithModel lists the changes. Controller and view wrappers are created on
 * first access and cached.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// DataMember sits on the public properties, so DataContract serialisation goes through the
    /// getters and setters rather than the private fields.
    /// </summary>
    [DataContract]
    public class GMGlyph_Model : ModelBase
    {
        /// <summary>
        /// Backing fields for the properties below; GetConfigProperty receives each as its second
        /// argument, and Copy and OverwriteWithModel read and write them directly.
        /// </summary>
        private int m_x;
        private int m_y;
        private int m_w;
        private int m_h;
        private int m_character;
        private int m_shift;
        private int m_offset;

        #region MVC Config
        /// <summary>
        /// Stamped into m_mvcversion by the two constructors that do not clone.
        /// </summary>
        internal static MVCVersion LatestMVCVersion => MVCVersion.Parse("1.0");
        /// <summary>
        /// Creates the controller on first use and returns the cached one afterwards; the as-cast
        /// yields null if CreateController stored some other type, and the view property works the
        /// same way.
        /// </summary>
        public GMGlyph_Controller controller { get { if (m_controller == null) CreateController(); return m_controller as GMGlyph_Controller; } }
        public GMGlyph_View view { get { if (m_view == null) CreateView(); return m_view as GMGlyph_View; } }
        public System.Type parentType { get { return typeof(ModelBase); } }
        public new ModelBase parent => this;

        #region Accessibles
        [DataMember]
        public int x
        {
            get { return (int)GetConfigProperty("x", m_x); }
            set
            {
                // The write goes through only on a live, unlocked model and only when value
                // differs from what the getter reports. Example: x at 4 set to 4 does nothing,
                // while x set to 5 stores 5 and raises "x".
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.x)))
                {
                    SetConfigProperty("x", value, ref m_x);
                    // Throw_OnChange runs after SetConfigProperty, so listeners that read x see
                    // the new value.
                    Throw_OnChange("x");
                }
            }
        }

        [DataMember]
        public int y
        {
            get { return (int)GetConfigProperty("y", m_y); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.y)))
                {
                    SetConfigProperty("y", value, ref m_y);
                    Throw_OnChange("y");
                }
            }
        }

        [DataMember]
        public int w
        {
            get { return (int)GetConfigProperty("w", m_w); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.w)))
                {
                    SetConfigProperty("w", value, ref m_w);
                    Throw_OnChange("w");
                }
            }
        }

        [DataMember]
        public int h
        {
            get { return (int)GetConfigProperty("h", m_h); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.h)))
                {
                    SetConfigProperty("h", value, ref m_h);
                    Throw_OnChange("h");
                }
            }
        }

        [DataMember]
        public int character
        {
            get { return (int)GetConfigProperty("character", m_character); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.character)))
                {
                    SetConfigProperty("character", value, ref m_character);
                    Throw_OnChange("character");
                }
            }
        }

        [DataMember]
        public int shift
        {
            get { return (int)GetConfigProperty("shift", m_shift); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.shift)))
                {
                    SetConfigProperty("shift", value, ref m_shift);
                    Throw_OnChange("shift");
                }
            }
        }

        [DataMember]
        public int offset
        {
            get { return (int)GetConfigProperty("offset", m_offset); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.offset)))
                {
                    SetConfigProperty("offset", value, ref m_offset);
                    Throw_OnChange("offset");
                }
            }
        }
        #endregion
        #endregion

        #region Dependency List
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves the id and ModelManager to the base defaults, and only names the model and stamps
        /// the current version.
        /// </summary>
        public GMGlyph_Model()
        {
            m_modelName = "GMGlyph";
            m_mvcversion = LatestMVCVersion;
        }

        public GMGlyph_Model(System.Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
            m_modelName = "GMGlyph";
            m_mvcversion = LatestMVCVersion;
        }

        #endregion

        #region Clone/Dispose/Copy
        /// <summary>
        /// Builds a copy under a new id through the base constructor; only the model name is set
        /// here.
        /// </summary>
        public GMGlyph_Model(System.Guid _id, ModelManager _pModelManager, GMGlyph_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMGlyph";
        }

        /// <summary>
        /// Copies the seven fields after the base copy and bypasses the property setters with their
        /// lock, deleted and config checks. Each field that differs is assigned, and its OnChange
        /// fires only when _sendEvents is true. Example: copying x 3, y 7 onto x 3, y 2 changes
        /// only y and raises only "y".
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            //Cast to the object type
            base.Copy(_copyModel, _sendEvents);
            GMGlyph_Model copyModel = _copyModel as GMGlyph_Model;
            // A source of another model type leaves every glyph field untouched after the base
            // copy.
            if (copyModel != null)
            {
                if (m_x != copyModel.m_x)
                {
                    m_x = copyModel.m_x;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("x");
                    }
                }
                if (m_y != copyModel.m_y)
                {
                    m_y = copyModel.m_y;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("y");
                    }
                }
                if (m_w != copyModel.m_w)
                {
                    m_w = copyModel.m_w;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("w");
                    }
                }
                if (m_h != copyModel.m_h)
                {
                    m_h = copyModel.m_h;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("h");
                    }
                }
                if (m_character != copyModel.m_character)
                {
                    m_character = copyModel.m_character;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("character");
                    }
                }
                if (m_shift != copyModel.m_shift)
                {
                    m_shift = copyModel.m_shift;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("shift");
                    }
                }
                if (m_offset != copyModel.m_offset)
                {
                    m_offset = copyModel.m_offset;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("offset");
                    }
                }
            }
        }

        /// <summary>
        /// Transfers the fields one by one as Copy does, but instead of raising events it appends
        /// one ModelPropertyChange per differing field to _changeList. Identical models add
        /// nothing, and a null _changeList throws once any field differs.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            //Cast to the object type
            base.OverwriteWithModel(_copyModel, _changeList);
            GMGlyph_Model copyModel = _copyModel as GMGlyph_Model;
            if (copyModel != null)
            {
                if (m_x != copyModel.m_x)
                {
                    m_x = copyModel.m_x;
                    _changeList.Add(new ModelPropertyChange(this, "x"));
                }
                if (m_y != copyModel.m_y)
                {
                    m_y = copyModel.m_y;
                    _changeList.Add(new ModelPropertyChange(this, "y"));
                }
                if (m_w != copyModel.m_w)
                {
                    m_w = copyModel.m_w;
                    _changeList.Add(new ModelPropertyChange(this, "w"));
                }
                if (m_h != copyModel.m_h)
                {
                    m_h = copyModel.m_h;
                    _changeList.Add(new ModelPropertyChange(this, "h"));
                }
                if (m_character != copyModel.m_character)
                {
                    m_character = copyModel.m_character;
                    _changeList.Add(new ModelPropertyChange(this, "character"));
                }
                if (m_shift != copyModel.m_shift)
                {
                    m_shift = copyModel.m_shift;
                    _changeList.Add(new ModelPropertyChange(this, "shift"));
                }
                if (m_offset != copyModel.m_offset)
                {
                    m_offset = copyModel.m_offset;
                    _changeList.Add(new ModelPropertyChange(this, "offset"));
                }
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if the base Clone returns another type.
        /// </summary>
        public new GMGlyph_Model Clone()
        {
            return (GMGlyph_Model)base.Clone();
        }
        #endregion

        #region MVC - Generated by 'Build/GenerateMVCGetAllSubMVCModels'
        /// <inheritdoc />
        public override List<ModelBase> AllSubMVCModels()
        {
            // A glyph owns no sub-models, so only the base list is returned.
            return base.AllSubMVCModels();
        }
        #endregion

        #region MVC - From ModelBase
        /// <summary>
        /// Passes the controller type to CreateAccess; the controller property caches the result in
        /// m_controller.
        /// </summary>
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMGlyph_Controller));
        }

        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMGlyph_View));
        }

        /// <summary>
        /// A glyph holds only ints and no references to other models, so there is nothing to
        /// delete, destroy or dispose in these overrides.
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
        /// Only the base collection handling applies, since a glyph has no collection properties of
        /// its own.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {
            //Do the base class functionality first
            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

        /// <summary>
        /// With no nested models, there are no config calls or sub-model deltas to add.
        /// </summary>
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
        }

        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, SolbeTec.MVC.ConfigDelta>> _configDeltas)
        {
        }
        #endregion //MVC
    }
}
