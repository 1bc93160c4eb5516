/*
 * Holds the saved settings of a vector text object (a min/max box, a list of style child models,
 * wordwrap, leading, height and two alignments) and wraps them in a controller and a view. Each
 * model property reads through GetConfigProperty and writes through SetConfigProperty. A write is
 * skipped while the model is locked or deleted, and a successful write raises a change event under
 * the property's name. The styles list holds child models, and copying, overwriting, registration,
 * dirty tracking, config deltas and teardown all recurse into it. The controller adds inspectable
 * setters, and the view is read-only; both forward the scale-matrix calls to the model.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using Matrix3d = SolbeTec.Core.Utils.Matrix3d;
using Vector3d = SolbeTec.Core.Utils.Vector3d;

namespace SolbeTec.MVCFormat
{
    [DataContract()]
    public class GMVectorText_Model
     : ModelBase
    {
        #region --MVC Collection Properties--

        /// <summary>
        /// A new MVCVersion is parsed on every access. Only the two non-cloning constructors stamp
        /// it onto the model; the clone constructor leaves the version to the base.
        /// </summary>
        internal static MVCVersion LatestMVCVersion
        {
            get { return MVCVersion.Parse("1.0"); }
        }

        /// <summary>
        /// The controller is created lazily through CreateController on first access. The "as" cast
        /// yields null if m_controller holds some other controller type.
        /// </summary>
        public GMVectorText_Controller controller
        {
            get
            {
                if (m_controller == null) CreateController();
                return m_controller as GMVectorText_Controller;
            }
        }

        /// <summary>
        /// The view is created lazily through CreateView on first access, and the same "as" cast
        /// applies.
        /// </summary>
        public GMVectorText_View view
        {
            get
            {
                if (m_view == null) CreateView();
                return m_view as GMVectorText_View;
            }
        }

        /// <summary>
        /// parentType reports ModelBase, while parent returns this same instance rather than a
        /// separate object.
        /// </summary>
        public System.Type parentType
        {
            get { return typeof(ModelBase); }
        }

        public ModelBase parent
        {
            get { return this; }
        }

        #endregion

        #region --MVC Properties--

        /// <summary>
        /// The getter passes the property name and the backing field to GetConfigProperty. The
        /// setter first compares the new value with the current getter result, not with the raw
        /// field. A write happens only when the model is not locked, not deleted and the value
        /// differs. It then goes through SetConfigProperty and raises Throw_OnChange("minX"). The
        /// other scalar properties below follow this same pattern.
        /// </summary>
        [DataMember]
        public float minX
        {
            get { return (float)GetConfigProperty("minX", m_minX); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, minX))
                {
                    SetConfigProperty("minX", value, ref m_minX);
                    Throw_OnChange("minX");
                }
            }
        }
        /// <summary>
        /// The backing field that Copy and OverwriteWithModel compare and assign directly,
        /// bypassing the config lookup.
        /// </summary>
        private float m_minX;
        
        [DataMember]
        public float minY
        {
            get { return (float)GetConfigProperty("minY", m_minY); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, minY))
                {
                    SetConfigProperty("minY", value, ref m_minY);
                    Throw_OnChange("minY");
                }
            }
        }
        private float m_minY;
        
        [DataMember]
        public float maxX
        {
            get { return (float)GetConfigProperty("maxX", m_maxX); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, maxX))
                {
                    SetConfigProperty("maxX", value, ref m_maxX);
                    Throw_OnChange("maxX");
                }
            }
        }
        private float m_maxX;
        
        [DataMember]
        public float maxY
        {
            get { return (float)GetConfigProperty("maxY", m_maxY); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, maxY))
                {
                    SetConfigProperty("maxY", value, ref m_maxY);
                    Throw_OnChange("maxY");
                }
            }
        }
        private float m_maxY;
        
        /// <summary>
        /// Unlike the scalar properties, the setter has no ComparePropertyValue check. Assigning
        /// any list, even the current one, raises a "styles" change whenever the model is unlocked
        /// and not deleted. Editing the returned list in place does not go through this setter, so
        /// it raises no event.
        /// </summary>
        [DataMember]
        public List<GMVectorTextStyle_Model> styles
        {
            get { return (List<GMVectorTextStyle_Model>)GetConfigProperty("styles", m_styles); }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    SetConfigProperty("styles", value, ref m_styles);
                    Throw_OnChange("styles");
                }
                
            }
        }
        /// <summary>
        /// Holds child style models. Null entries are allowed: every loop in this class skips
        /// nulls.
        /// </summary>
        private List<GMVectorTextStyle_Model> m_styles;
        
        [DataMember]
        public bool wordwrap
        {
            get { return (bool)GetConfigProperty("wordwrap", m_wordwrap); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, wordwrap))
                {
                    SetConfigProperty("wordwrap", value, ref m_wordwrap);
                    Throw_OnChange("wordwrap");
                }
            }
        }
        private bool m_wordwrap;
        
        [DataMember]
        public float leading
        {
            get { return (float)GetConfigProperty("leading", m_leading); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, leading))
                {
                    SetConfigProperty("leading", value, ref m_leading);
                    Throw_OnChange("leading");
                }
            }
        }
        private float m_leading;
        
        [DataMember]
        public float height
        {
            get { return (float)GetConfigProperty("height", m_height); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, height))
                {
                    SetConfigProperty("height", value, ref m_height);
                    Throw_OnChange("height");
                }
            }
        }
        private float m_height;
        
        [DataMember]
        public eFontAlign halign
        {
            get { return (eFontAlign)GetConfigProperty("halign", m_halign); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, halign))
                {
                    SetConfigProperty("halign", value, ref m_halign);
                    Throw_OnChange("halign");
                }
            }
        }
        private eFontAlign m_halign;
        
        [DataMember]
        public eFontAlign valign
        {
            get { return (eFontAlign)GetConfigProperty("valign", m_valign); }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, valign))
                {
                    SetConfigProperty("valign", value, ref m_valign);
                    Throw_OnChange("valign");
                }
            }
        }
        private eFontAlign m_valign;
        

        #endregion

        #region --Constructor--

        /// <summary>
        /// Calls the parameterless base constructor, so no id or ModelManager is supplied here. It
        /// only sets the model name and stamps the latest version.
        /// </summary>
        public GMVectorText_Model()
        {
            m_modelName = "GMVectorText";

            // set latest mvc version for new objects
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Passes the id and manager to the base, then sets the model name and stamps the latest
        /// version.
        /// </summary>
        public GMVectorText_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            m_modelName = "GMVectorText";

            // set latest mvc version for new objects
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// The base constructor is given _cloneModel. The version is not overwritten here, so it
        /// stays whatever the base sets.
        /// </summary>
        public GMVectorText_Model(Guid _id, ModelManager _pModelManager, GMVectorText_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMVectorText";
        }

        #endregion   // constructor


        #region --Copying--

        /// <summary>
        /// Copies all data from one GMVectorText Model to another
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            // The base part is copied first. The code then compares each field of this class with
            // the source's raw field and assigns it only when they differ. A change event is
            // raised only for fields that actually changed, and only when _sendEvents is true. If
            // _copyModel is not a GMVectorText_Model, only the base copy happens.
            base.Copy(_copyModel, _sendEvents);

            GMVectorText_Model copyModel = _copyModel as GMVectorText_Model;
            if (copyModel != null)
            {
                
                if (m_minX != copyModel.m_minX)
                {
                    m_minX = copyModel.m_minX;
                    if (_sendEvents) Throw_OnChange("minX");
                }
                
                if (m_minY != copyModel.m_minY)
                {
                    m_minY = copyModel.m_minY;
                    if (_sendEvents) Throw_OnChange("minY");
                }
                
                if (m_maxX != copyModel.m_maxX)
                {
                    m_maxX = copyModel.m_maxX;
                    if (_sendEvents) Throw_OnChange("maxX");
                }
                
                if (m_maxY != copyModel.m_maxY)
                {
                    m_maxY = copyModel.m_maxY;
                    if (_sendEvents) Throw_OnChange("maxY");
                }
                
                // The source list is copied, and each non-null entry is replaced by its Clone(),
                // so this model gets its own style objects rather than sharing the source's. A
                // null source list gives a null list here, and null entries stay null. The copies
                // list only sets the loop bound, and writes go to m_styles by index.
                m_styles = (copyModel.m_styles != null) ? new List<GMVectorTextStyle_Model>(copyModel.m_styles) : null;
                if (m_styles != null)
                {
                    List<GMVectorTextStyle_Model> copies = new List<GMVectorTextStyle_Model>(m_styles);
                    for (int i = 0; i < copies.Count; ++i)
                    {
                        if (m_styles[i] != null) m_styles[i] = m_styles[i].Clone();
                    }
                }
                // This event is raised whenever _sendEvents is true, even if the styles did not
                // change, because no comparison is made for the list.
                if (_sendEvents) Throw_OnChange("styles");
                if (m_wordwrap != copyModel.m_wordwrap)
                {
                    m_wordwrap = copyModel.m_wordwrap;
                    if (_sendEvents) Throw_OnChange("wordwrap");
                }
                
                if (m_leading != copyModel.m_leading)
                {
                    m_leading = copyModel.m_leading;
                    if (_sendEvents) Throw_OnChange("leading");
                }
                
                if (m_height != copyModel.m_height)
                {
                    m_height = copyModel.m_height;
                    if (_sendEvents) Throw_OnChange("height");
                }
                
                if (m_halign != copyModel.m_halign)
                {
                    m_halign = copyModel.m_halign;
                    if (_sendEvents) Throw_OnChange("halign");
                }
                
                if (m_valign != copyModel.m_valign)
                {
                    m_valign = copyModel.m_valign;
                    if (_sendEvents) Throw_OnChange("valign");
                }
            }
        }

        /// <summary>
        /// This mirrors Copy, but raises no events. Each changed property is appended to
        /// _changeList as a ModelPropertyChange, and the caller decides when to announce the
        /// changes. The base overwrite runs first, so its entries come before this class's entries
        /// in the list.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMVectorText_Model copyModel = _copyModel as GMVectorText_Model;
            if (copyModel != null)
            {
                
                if (m_minX != copyModel.m_minX)
                {
                    m_minX = copyModel.m_minX;
                    _changeList.Add(new ModelPropertyChange(this, "minX"));
                }
                
                if (m_minY != copyModel.m_minY)
                {
                    m_minY = copyModel.m_minY;
                    _changeList.Add(new ModelPropertyChange(this, "minY"));
                }
                
                if (m_maxX != copyModel.m_maxX)
                {
                    m_maxX = copyModel.m_maxX;
                    _changeList.Add(new ModelPropertyChange(this, "maxX"));
                }
                
                if (m_maxY != copyModel.m_maxY)
                {
                    m_maxY = copyModel.m_maxY;
                    _changeList.Add(new ModelPropertyChange(this, "maxY"));
                }
                
                // Styles are merged by id instead of being replaced. For each source style, a
                // current style with the same id is overwritten in place, recursively and into the
                // same _changeList, and that instance is kept. If there is no match, the source
                // instance itself is adopted without cloning. Example: current [A1, B1] and source
                // [B2, C2], where B1 and B2 share an id, give [B1 (updated from B2), C2], and A1
                // drops out. The result follows the source's order.
                if (copyModel.m_styles == null) m_styles = null;
                else
                {
                    List<GMVectorTextStyle_Model> newList = new List<GMVectorTextStyle_Model>(copyModel.m_styles.Count);
                    foreach (GMVectorTextStyle_Model newModel in copyModel.m_styles)
                    {
                        GMVectorTextStyle_Model existingModel = (this.m_styles != null) ? this.m_styles.Find((_model) => { return (_model.id == newModel.id); }) : null;
                        if (existingModel != null)
                        {
                            existingModel.OverwriteWithModel(newModel, _changeList);
                            newList.Add(existingModel);
                        }
                        else
                        {
                            newList.Add(newModel);
                        }
                    }
                    m_styles = newList;
                }
                // "styles" is recorded unconditionally, whether or not any style changed.
                _changeList.Add(new ModelPropertyChange(this, "styles"));
                if (m_wordwrap != copyModel.m_wordwrap)
                {
                    m_wordwrap = copyModel.m_wordwrap;
                    _changeList.Add(new ModelPropertyChange(this, "wordwrap"));
                }
                
                if (m_leading != copyModel.m_leading)
                {
                    m_leading = copyModel.m_leading;
                    _changeList.Add(new ModelPropertyChange(this, "leading"));
                }
                
                if (m_height != copyModel.m_height)
                {
                    m_height = copyModel.m_height;
                    _changeList.Add(new ModelPropertyChange(this, "height"));
                }
                
                if (m_halign != copyModel.m_halign)
                {
                    m_halign = copyModel.m_halign;
                    _changeList.Add(new ModelPropertyChange(this, "halign"));
                }
                
                if (m_valign != copyModel.m_valign)
                {
                    m_valign = copyModel.m_valign;
                    _changeList.Add(new ModelPropertyChange(this, "valign"));
                }
            }
        }

        #endregion  // Copying

        #region --Sub-MVC Cleanup--


        /// <summary>
        /// Gets a list of all MVC models that are owned directly by this one
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            // Starts from the base's list and appends each non-null style followed by that style's
            // own sub-models. Deeper descendants are therefore included, each listed right after
            // its parent.
            List<ModelBase> result = base.AllSubMVCModels();
            
            if (m_styles != null)
            {
                foreach (GMVectorTextStyle_Model obj in m_styles)
                {
                    if (obj != null)
                    {
                        result.Add(obj);
                        result.AddRange(obj.AllSubMVCModels());
                    }
                }
            }

            return result;
        }
        

        /// <summary>
        /// CreateAccess builds the object of the given type for this model. The lazy controller and
        /// view getters above depend on these two overrides.
        /// </summary>
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMVectorText_Controller));
        }
        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMVectorText_View));
        }

        /// <summary>
        /// Deletes this model and all references owned by this model
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
            
            // Calls Delete on each non-null style, iterating m_styles directly.
            if (m_styles != null)
            {
                foreach (GMVectorTextStyle_Model obj in m_styles)
                {
                    if (obj != null) obj.Delete();
                }
            }
        }

        /// <summary>
        /// Destroys this model and all references owned by this model
        /// </summary>
        internal override void DestroyMVCObjectReferences()
        {
            
            if (m_styles != null)
            {
                // Iterates a snapshot copy, so a child's Destroy can remove entries from m_styles
                // without invalidating this loop's enumerator.
                List<GMVectorTextStyle_Model> list = new List<GMVectorTextStyle_Model>(m_styles);
                foreach (GMVectorTextStyle_Model obj in list)
                {
                    if (obj != null) obj.Destroy();
                }
            }
        }

        /// <summary>
        /// Disposes this and all models owned by this model
        /// </summary>
        internal override void DisposeMVCObjectReferences()
        {
            
            if (m_styles != null)
            {
                // Uses the same snapshot approach as Destroy, so a child's Dispose can alter
                // m_styles during the loop.
                List<GMVectorTextStyle_Model> list = new List<GMVectorTextStyle_Model>(m_styles);
                foreach (GMVectorTextStyle_Model obj in list)
                {
                    if (obj != null) obj.Dispose();
                }
            }
        }
        #endregion  // Sub-MVC Cleanup


        #region --Config Deltas--


        /// <summary>
        /// Returns the names of the collection properties that have delta changes for _configName.
        /// Here "styles" is the only candidate, and the list is empty when it has none.
        /// </summary>
        protected override List<string> CollectionsWithDeltaChanges(string _configName)
        {
            List<string> result = new List<string>();
            
            if (ListHasDeltaChanges(styles, _configName)) result.Add("styles");
            return result;
        }

        internal override void PushConfig_Collections(string _configName)
        {
            ConfigDelta deltas;
            // When no delta is stored for this config name, the style list is left untouched and
            // only the base push runs.
            if (ConfigDeltas.TryGetValue(_configName, out deltas))
            {
                
                deltas.RestoreListChanges(styles, "styles");
            }

            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            // Returning early on an empty stack keeps Pop from throwing.
            if (ConfigStack.Count == 0) return;

            // The top delta is popped, the current styles list changes are recorded into it, and
            // it is pushed back. The stack depth and the top object are unchanged when the base
            // pop runs next.
            ConfigDelta deltas = ConfigStack.Pop();

            
            deltas.EnumerateListChanges(styles, "styles");
            ConfigStack.Push(deltas);
            

            base.PopConfig_Collections();
        }

        /// <summary>
        /// Invokes the reflected method on every non-null style with the same parameters, so a
        /// config operation reaches the children. It reads the config-resolved styles property
        /// rather than m_styles, and it does not call the base.
        /// </summary>
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
        
            if (styles != null)
            {
                foreach (GMVectorTextStyle_Model item in styles)
                {
                    if (item != null) _method.Invoke(item, _params);
                }
            }
        }

        /// <summary>
        /// Each non-null style merges its deltas into the shared dictionary, keyed by config name
        /// and then by id. The base is not called.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
            if (styles != null)
            {
                foreach (GMVectorTextStyle_Model item in styles)
                {
                    if (item != null) item.AbsorbConfigDeltas(_configDeltas);
                }
            }
             
        }

        /// <summary>
        /// Returns true at the first dirty style without checking the rest. Only when no style is
        /// dirty is the base result used.
        /// </summary>
        protected override bool CheckSubMVCDirty()
        {
            
            if (m_styles != null)
            {
                foreach (GMVectorTextStyle_Model obj in m_styles)
                {
                    if (obj != null && obj.CheckDirty()) return true;
                }
            }
            
            return base.CheckSubMVCDirty();
        }
        /// <summary>
        /// Pushes the flag to every non-null style, passing true as the second argument, before the
        /// base applies it to its own sub-models.
        /// </summary>
        protected override void SetSubMVCDirty(bool _dirty)
        {
            
            if (m_styles != null)
            {
                foreach (GMVectorTextStyle_Model obj in m_styles)
                {
                    if (obj != null) obj.SetDirty(_dirty, true);
                }
            }
            
            base.SetSubMVCDirty(_dirty);
        }
        #endregion      //Config Deltas

       #region --MVC Registration--

        /// <summary>
        /// Each non-null style is registered with the ModelManager before its own children are
        /// registered, so parents register ahead of descendants. The base runs last.
        /// </summary>
        public override void RegisterSubMVCModels()
        {
            
            if (m_styles != null)
            {
                foreach (GMVectorTextStyle_Model obj in m_styles)
                {
                    if (obj != null)
                    {
                        ModelManager.RegisterObject(obj);
                        obj.RegisterSubMVCModels();
                    }
                }
            }            
            base.RegisterSubMVCModels();
        }

        /// <summary>
        /// Mirrors RegisterSubMVCModels, using ReregisterObject in the same parent-then-children
        /// order.
        /// </summary>
        internal override void ReregisterSubMVCModels()
        {
            
            if (m_styles != null)
            {
                foreach (GMVectorTextStyle_Model obj in m_styles)
                {
                    if (obj != null)
                    {
                        ModelManager.ReregisterObject(obj);
                        obj.ReregisterSubMVCModels();
                    }
                }
            }
            
            base.ReregisterSubMVCModels();
        }

        protected override void ClearSubMVCConfigDeltas(string _config)
        {
            
            // The foreach is the body of the if with no braces, so nothing iterates when styles is
            // null. This loop reads the config-resolved styles property.
            if (styles != null) foreach (GMVectorTextStyle_Model obj in styles)
            {
                if (obj != null) obj.ClearConfigDelta(_config);
            }
            
            base.ClearSubMVCConfigDeltas(_config);
        }
        /// <summary>
        /// Children are finalised before the base finalises this model.
        /// </summary>
        public override void Finalise()
        {
            if (m_styles != null)
            {
                foreach (GMVectorTextStyle_Model obj in m_styles)
                {
                    if (obj != null) obj.Finalise();
                }
            }
            
            base.Finalise();
        }

        #endregion  // MVC Registration

        #region --Methods--

        /// <summary>
        /// "new" hides the base Clone with a typed version. The cast yields null if the base clone
        /// is not a GMVectorText_Model.
        /// </summary>
        public new GMVectorText_Model Clone()
        {
            return base.Clone() as GMVectorText_Model;
        }

        /// <summary>
        /// GMVectorText specific method to calculate the matrix for transforming points
        /// Pass in the size of the 'texture'
        /// </summary>
        public Matrix3d GetScaleMatrix(float _w, float _h)
        {
            // Starts from the identity matrix and sets only the two diagonal scale entries, so no
            // offset is applied. The X factor is _w / (maxX - minX) and the Y factor is _h / (maxY
            // - minY). Example: minX=0, maxX=200, _w=512 gives 2.56; minY=-50, maxY=50, _h=256
            // gives 2.56. Equal min and max give float division by zero, which produces infinity
            // (or NaN when _w or _h is 0) rather than an exception.
            Matrix3d matrix = new Matrix3d(Matrix3d.Identity);
            matrix.Row0.X = 1f / (maxX - minX) * _w;
            matrix.Row1.Y = 1f / (maxY - minY) * _h;
            return matrix;
        }

        public Matrix3d GetUniformScaleMatrix(float _w, float _h)
        {
            // The X factor is computed as in GetScaleMatrix and then copied to Y. The result
            // depends only on the X range and _w; for example, width 200 mapped to _w=512 scales
            // both axes by 2.56.
            Matrix3d matrix = new Matrix3d(Matrix3d.Identity);
            matrix.Row0.X = 1f / (maxX - minX) * _w;
            matrix.Row1.Y = matrix.Row0.X;
            return matrix;
        }

        #endregion
    
    }

    
    /// <summary>
    /// This is the inspectable editing surface over GMVectorText_Model. Each setter checks the
    /// model's locked flag before forwarding, and the model's own setter checks again along with
    /// the deleted and unchanged-value conditions.
    /// </summary>
    [Inspectable("GMVectorText", null, 2856, IsLocalised = false)]
    public class GMVectorText_Controller
     : ControllerBase
    {
        /// <summary>
        /// Casts the base's object reference, so it is null if the wrapped object is some other
        /// model type.
        /// </summary>
        private GMVectorText_Model objectModel { get { return m_pObject as GMVectorText_Model; } }
        #region --MVC Collection Properties--

        internal override System.Type ModelType { get { return typeof(GMVectorText_Model); } }
        
        /// <summary>
        /// Returns the model's lazily created view, cast to GMVectorText_View.
        /// </summary>
        public GMVectorText_View view
        {
            get { return m_pObject.view as GMVectorText_View; }
        }

        public System.Type parentType
        {
            get { return typeof(ControllerBase); }
        }

        public ControllerBase parent
        {
            get { return this; }
        }

        #endregion

        #region --MVC Properties--

        /// <summary>
        /// A pass-through to the model. A write is dropped while the model is locked. The attribute
        /// supplies the inspector label and tooltip key, and the scalar properties below follow the
        /// same pattern.
        /// </summary>
        [Inspectable("minX", "Inspector_Tooltip_minX", 2885, IsLocalised = false)]
        public float minX
        {   
            get { return objectModel.minX; }
            set { if (!objectModel.locked) objectModel.minX = value; }
        }
        
        [Inspectable("minY", "Inspector_Tooltip_minY", 2895, IsLocalised = false)]
        public float minY
        {   
            get { return objectModel.minY; }
            set { if (!objectModel.locked) objectModel.minY = value; }
        }
        
        [Inspectable("maxX", "Inspector_Tooltip_maxX", 2905, IsLocalised = false)]
        public float maxX
        {   
            get { return objectModel.maxX; }
            set { if (!objectModel.locked) objectModel.maxX = value; }
        }
        
        [Inspectable("maxY", "Inspector_Tooltip_maxY", 2915, IsLocalised = false)]
        public float maxY
        {   
            get { return objectModel.maxY; }
            set { if (!objectModel.locked) objectModel.maxY = value; }
        }
        
        /// <summary>
        /// The getter builds a fresh list of each non-null style's controller on every call, so
        /// null entries are dropped and edits to the returned list do not reach the model. It
        /// returns null when the model's list is null.
        /// </summary>
        [Inspectable("styles", "Inspector_Tooltip_styles", 2925, IsLocalised = false)]
        public List<GMVectorTextStyle_Controller> styles
        {   
            get
            {
                if (objectModel.styles == null) return null;
                List<GMVectorTextStyle_Controller> list = new List<GMVectorTextStyle_Controller>();
                foreach (GMVectorTextStyle_Model obj in objectModel.styles)
                    if (obj != null) list.Add(obj.controller);
                return list;
            }
            set
            {
                // The setter maps each controller back to its model by looking up its id in the
                // ModelManager. It always assigns a new list, so the model raises a "styles"
                // change even when the contents are unchanged. A null value clears the list.
                if (!objectModel.locked)
                {
                   if (value == null) objectModel.styles = null;
                   else
                   {
                       List<GMVectorTextStyle_Model> list = new List<GMVectorTextStyle_Model>();
                       foreach (GMVectorTextStyle_Controller obj in value)
                           list.Add(m_pObject.ModelManager.FindObject<GMVectorTextStyle_Model>(obj.id));
                       objectModel.styles = list;
                   }
                }
            }
        }
        
        [Inspectable("wordwrap", "Inspector_Tooltip_wordwrap", 2935, IsLocalised = false)]
        public bool wordwrap
        {   
            get { return objectModel.wordwrap; }
            set { if (!objectModel.locked) objectModel.wordwrap = value; }
        }
        
        [Inspectable("leading", "Inspector_Tooltip_leading", 2945, IsLocalised = false)]
        public float leading
        {   
            get { return objectModel.leading; }
            set { if (!objectModel.locked) objectModel.leading = value; }
        }
        
        [Inspectable("height", "Inspector_Tooltip_height", 2955, IsLocalised = false)]
        public float height
        {   
            get { return objectModel.height; }
            set { if (!objectModel.locked) objectModel.height = value; }
        }
        
        [Inspectable("halign", "Inspector_Tooltip_halign", 2965, IsLocalised = false)]
        public eFontAlign halign
        {   
            get { return objectModel.halign; }
            set { if (!objectModel.locked) objectModel.halign = value; }
        }
        
        [Inspectable("valign", "Inspector_Tooltip_valign", 2975, IsLocalised = false)]
        public eFontAlign valign
        {   
            get { return objectModel.valign; }
            set { if (!objectModel.locked) objectModel.valign = value; }
        }
        
        #endregion

        #region --Constructor--

        /// <summary>
        /// Binds the controller to its model through the base constructor.
        /// </summary>
        public GMVectorText_Controller(GMVectorText_Model _model)
            : base(_model)
        {
        }

        #endregion

        #region --Methods--

        // Clone methods referring to this type should clone to GMVectorText_Controller for clarity
        public new GMVectorText_Controller Clone()
        {
            //No matter what this is cloned as, return as GMVectorText_Controller (to avoid confusion for callers)
            return base.Clone() as GMVectorText_Controller;
        }

        /// <summary>
        /// GMVectorText specific method to calculate the matrix for transforming points
        /// Pass in the size of the 'texture'
        /// </summary>
        public Matrix3d GetScaleMatrix(float _w, float _h)
        { 			
            // Forwards to the model, so the result and the division-by-zero behaviour are
            // identical.
            return objectModel.GetScaleMatrix(_w, _h);
        }


        public Matrix3d GetUniformScaleMatrix(float _w, float _h)
        { 	
            // Forwards to the model's width-based uniform scale.
            return objectModel.GetUniformScaleMatrix(_w, _h);
        }
        #endregion
    }


    /// <summary>
    /// This is a read-only surface over GMVectorText_Model. It exposes the same values as the
    /// controller's getters, but has no setters and maps styles to their views.
    /// </summary>
    public class GMVectorText_View
     : ViewBase
    {
        /// <summary>
        /// Casts the base's object reference, so it is null for any other model type.
        /// </summary>
        private GMVectorText_Model objectModel { get { return m_pObject as GMVectorText_Model; } }

        #region --MVC Collection Properties--

        internal override System.Type ModelType { get { return typeof(GMVectorText_Model); } }
        
        public System.Type parentType
        {
            get { return typeof(ViewBase); }
        }

        public ViewBase parent
        {
            get { return this; }
        }

        #endregion

        #region --MVC Properties--

        public float minX
        {   
            get { return objectModel.minX; }
        }
        
        public float minY
        {   
            get { return objectModel.minY; }
        }
        
        public float maxX
        {   
            get { return objectModel.maxX; }
        }
        
        public float maxY
        {   
            get { return objectModel.maxY; }
        }
        
        /// <summary>
        /// Builds a fresh list of each non-null style's view on every call, and returns null when
        /// the model's list is null.
        /// </summary>
        public List<GMVectorTextStyle_View> styles
        {   
            get
            {
                if (objectModel.styles == null) return null;
                List<GMVectorTextStyle_View> list = new List<GMVectorTextStyle_View>();
                foreach (GMVectorTextStyle_Model obj in objectModel.styles)
                    if (obj != null) list.Add(obj.view);
                return list;
            }
        }
        
        public bool wordwrap
        {   
            get { return objectModel.wordwrap; }
        }
        
        public float leading
        {   
            get { return objectModel.leading; }
        }
        
        public float height
        {   
            get { return objectModel.height; }
        }
        
        public eFontAlign halign
        {   
            get { return objectModel.halign; }
        }
        
        public eFontAlign valign
        {   
            get { return objectModel.valign; }
        }
        
        #endregion

        #region --Constructor--

        /// <summary>
        /// Binds the view to its model through the base constructor.
        /// </summary>
        public GMVectorText_View(GMVectorText_Model _model)
            : base(_model)
        {
            
        }

        #endregion

        #region --Methods--

        // Clone methods referring to this type should clone to GMVectorText_View for clarity
        public new GMVectorText_View Clone()
        {
            //No matter what this is cloned as, return as GMVectorText_View (to avoid confusion for callers)
            return base.Clone() as GMVectorText_View;
        }
       
        /// <summary>
        /// GMVectorText specific method to calculate the matrix for transforming points
        /// Pass in the size of the 'texture'
        /// </summary>
        public Matrix3d GetScaleMatrix(float _w, float _h)
        { 			
            // Forwards to the model's per-axis scale matrix.
            return objectModel.GetScaleMatrix(_w, _h);
        }


        public Matrix3d GetUniformScaleMatrix(float _w, float _h)
        { 	
            // Forwards to the model's uniform scale matrix, whose factor depends only on the X
            // range and _w.
            return objectModel.GetUniformScaleMatrix(_w, _h);
        }
        #endregion
    }
}
