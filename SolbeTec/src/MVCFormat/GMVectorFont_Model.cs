/*
 * Stores the data of a vector font: lists of child glyph shape models and kerning models, int
 * tables mapping glyphs to characters and advances, and ascent, descent and leading metrics. Every
 * property reads through GetConfigProperty and writes through SetConfigProperty followed by a
 * change notification, and writes are dropped while the model is locked or deleted. The child
 * models in glyphs and kerning are owned by this font. Nearly every override walks both lists,
 * glyphs first and then kerning, skipping null entries, so that registration, dirty state, config
 * deltas, deletion, destruction, disposal and finalising reach every child. Copy deep-clones the
 * children, while OverwriteWithModel merges them by id and keeps existing instances. The
 * controller and view are created lazily on first access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using System.Runtime.Serialization;

namespace SolbeTec.MVCFormat {
    [DataContract]
    public class GMVectorFont_Model : GMResource_Model {
        /// <summary>
        /// Parses "1.0" on every access. The two non-clone constructors stamp this version on new
        /// models.
        /// </summary>
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
        /// <summary>
        /// The first access creates the controller through CreateController, and later accesses
        /// return the cached one.
        /// </summary>
        public GMVectorFont_Controller controller { get { if(m_controller == null) { CreateController(); } return (m_controller as GMVectorFont_Controller); } }
        public GMVectorFont_View view { get { if(m_view == null) { CreateView(); } return (m_view as GMVectorFont_View); } }
        /// <summary>
        /// These fields are handed to GetConfigProperty with the property name on every read, so
        /// what a property returns is decided there and not by the field alone.
        /// </summary>
        private List<GMShape_Model> m_glyphs;
        private List<GMVectorKerning_Model> m_kerning;
        private List<int> m_glyphToChar;
        private List<int> m_advance;
        private float m_ascent;
        private float m_descent;
        private float m_leading;
        public System.Type parentType { get { return typeof(GMResource_Model); } }
        public GMResource_Model parent { get { return this; } }
        [DataMember]
        public List<GMShape_Model> glyphs
        {
            get
            {
                // The result is cast back to the list type, so the value resolved for "glyphs"
                // must be a List<GMShape_Model> or null.
                return (List<GMShape_Model>)GetConfigProperty("glyphs", m_glyphs);
            }
            set
            {
                // List setters do no equality check, so any accepted assignment raises a "glyphs"
                // change even when the same contents are assigned again.
                if (!m_locked && !m_deleted)
                {
                    SetConfigProperty("glyphs", value, ref m_glyphs);
                    Throw_OnChange("glyphs");
                }
            }
        }
        [DataMember]
        public List<GMVectorKerning_Model> kerning
        {
            get
            {
                return (List<GMVectorKerning_Model>)GetConfigProperty("kerning", m_kerning);
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    SetConfigProperty("kerning", value, ref m_kerning);
                    Throw_OnChange("kerning");
                }
            }
        }
        [DataMember]
        public List<int> glyphToChar
        {
            get
            {
                return (List<int>)GetConfigProperty("glyphToChar", m_glyphToChar);
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    SetConfigProperty("glyphToChar", value, ref m_glyphToChar);
                    Throw_OnChange("glyphToChar");
                }
            }
        }
        [DataMember]
        public List<int> advance
        {
            get
            {
                return (List<int>)GetConfigProperty("advance", m_advance);
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    SetConfigProperty("advance", value, ref m_advance);
                    Throw_OnChange("advance");
                }
            }
        }
        [DataMember]
        public float ascent
        {
            get
            {
                return (float)GetConfigProperty("ascent", m_ascent);
            }
            set
            {
                // The new value is compared with the current value read through the property.
                // Setting ascent to the value it already has therefore stores nothing and raises
                // no event.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, ascent))
                {
                    SetConfigProperty("ascent", value, ref m_ascent);
                    Throw_OnChange("ascent");
                }
            }
        }
        [DataMember]
        public float descent
        {
            get
            {
                return (float)GetConfigProperty("descent", m_descent);
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, descent))
                {
                    SetConfigProperty("descent", value, ref m_descent);
                    Throw_OnChange("descent");
                }
            }
        }
        [DataMember]
        public float leading
        {
            get
            {
                return (float)GetConfigProperty("leading", m_leading);
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, leading))
                {
                    SetConfigProperty("leading", value, ref m_leading);
                    Throw_OnChange("leading");
                }
            }
        }
        public GMVectorFont_Model() : base()
        {
            // Every constructor sets the model name to the same "GMVectorFont" string.
            m_modelName = "GMVectorFont";
            m_mvcversion = LatestMVCVersion;
        }
        public GMVectorFont_Model(System.Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
            m_modelName = "GMVectorFont";
            m_mvcversion = LatestMVCVersion;
        }
        /// <summary>
        /// The cloning constructor sets only the name and does not assign m_mvcversion itself.
        /// </summary>
        public GMVectorFont_Model(System.Guid _id, ModelManager _pModelManager, GMVectorFont_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMVectorFont";
        }
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            // The base copy runs first. When _copyModel is not a GMVectorFont_Model, the cast
            // yields null and only the base state is copied.
            base.Copy(_copyModel, _sendEvents);
            GMVectorFont_Model copyModel = _copyModel as GMVectorFont_Model;
            if (copyModel != null)
            {
                // The source list is copied first, and then each slot is replaced with that
                // child's Clone, so this model owns separate child instances and the source
                // children are left untouched.
                m_glyphs = ((copyModel.m_glyphs != null) ? new List<GMShape_Model>(copyModel.m_glyphs) : null);
                if (m_glyphs != null)
                {
                    List<GMShape_Model> newList = new List<GMShape_Model>(m_glyphs);
                    for (int i = 0; i < newList.Count; i++)
                    {
                        m_glyphs[i] = m_glyphs[i].Clone();
                    }
                }
                // Collection events fire whenever _sendEvents is true, even if nothing changed,
                // while each float event fires only when its value differs.
                if (_sendEvents)
                {
                    Throw_OnChange("glyphs");
                }
                m_kerning = ((copyModel.m_kerning != null) ? new List<GMVectorKerning_Model>(copyModel.m_kerning) : null);
                if (m_kerning != null)
                {
                    List<GMVectorKerning_Model> newList2 = new List<GMVectorKerning_Model>(m_kerning);
                    for (int j = 0; j < newList2.Count; j++)
                    {
                        m_kerning[j] = m_kerning[j].Clone();
                    }
                }
                if (_sendEvents)
                {
                    Throw_OnChange("kerning");
                }
                m_glyphToChar = ((copyModel.m_glyphToChar != null) ? new List<int>(copyModel.m_glyphToChar) : null);
                if (_sendEvents)
                {
                    Throw_OnChange("glyphToChar");
                }
                m_advance = ((copyModel.m_advance != null) ? new List<int>(copyModel.m_advance) : null);
                if (_sendEvents)
                {
                    Throw_OnChange("advance");
                }
                // Compares with plain != on floats. For example, 12.0 over 12.0 changes nothing
                // and raises no "ascent" event, while 12.0 over 10.5 assigns and notifies.
                if (m_ascent != copyModel.m_ascent)
                {
                    m_ascent = copyModel.m_ascent;
                    if (_sendEvents)
                    {
                        Throw_OnChange("ascent");
                    }
                }
                if (m_descent != copyModel.m_descent)
                {
                    m_descent = copyModel.m_descent;
                    if (_sendEvents)
                    {
                        Throw_OnChange("descent");
                    }
                }
                if (m_leading != copyModel.m_leading)
                {
                    m_leading = copyModel.m_leading;
                    if (_sendEvents)
                    {
                        Throw_OnChange("leading");
                    }
                }
            }
        }
        /// <summary>
        /// Instead of raising events, this records every change it makes in _changeList. The
        /// collection entries are always recorded, and each float is recorded only when its value
        /// changed.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);
            GMVectorFont_Model copyModel = _copyModel as GMVectorFont_Model;
            if (copyModel != null)
            {
                if (copyModel.m_glyphs == null)
                {
                    m_glyphs = null;
                }
                else
                {
                    // The result follows the incoming order. Given current [A(id1), B(id2)] and
                    // incoming [B2(id2), C(id3)], B is overwritten in place with B2's data and
                    // kept, C is taken as-is, and A drops out, giving [B, C].
                    List<GMShape_Model> collectionObjects = new List<GMShape_Model>(copyModel.m_glyphs.Count);
                    foreach (GMShape_Model newModel in copyModel.m_glyphs)
                    {
                        GMShape_Model refMVCModel = m_glyphs.Find((GMShape_Model _model) => _model.id == newModel.id);
                        if (refMVCModel != null)
                        {
                            // A matched child is updated recursively and keeps its identity, so
                            // references other code holds to it stay valid; its own changes go
                            // into the same _changeList.
                            refMVCModel.OverwriteWithModel(newModel, _changeList);
                            collectionObjects.Add(refMVCModel);
                        }
                        else
                        {
                            // An unmatched incoming child is adopted as the same instance, not a
                            // clone, so it is then shared with copyModel.
                            collectionObjects.Add(newModel);
                        }
                    }
                    m_glyphs = collectionObjects;
                }
                _changeList.Add(new ModelPropertyChange(this, "glyphs"));
                if (copyModel.m_kerning == null)
                {
                    m_kerning = null;
                }
                else
                {
                    List<GMVectorKerning_Model> collectionObjects2 = new List<GMVectorKerning_Model>(copyModel.m_kerning.Count);
                    foreach (GMVectorKerning_Model newModel2 in copyModel.m_kerning)
                    {
                        GMVectorKerning_Model refMVCModel2 = m_kerning.Find((GMVectorKerning_Model _model) => _model.id == newModel2.id);
                        if (refMVCModel2 != null)
                        {
                            refMVCModel2.OverwriteWithModel(newModel2, _changeList);
                            collectionObjects2.Add(refMVCModel2);
                        }
                        else
                        {
                            collectionObjects2.Add(newModel2);
                        }
                    }
                    m_kerning = collectionObjects2;
                }
                _changeList.Add(new ModelPropertyChange(this, "kerning"));
                // The int tables have no ids to match on, so they are replaced wholesale with
                // copies.
                m_glyphToChar = ((copyModel.m_glyphToChar != null) ? new List<int>(copyModel.m_glyphToChar) : null);
                _changeList.Add(new ModelPropertyChange(this, "glyphToChar"));
                m_advance = ((copyModel.m_advance != null) ? new List<int>(copyModel.m_advance) : null);
                _changeList.Add(new ModelPropertyChange(this, "advance"));
                // Each metric is copied and recorded only when it differs, so unchanged metrics
                // add nothing to _changeList.
                if (m_ascent != copyModel.m_ascent)
                {
                    m_ascent = copyModel.m_ascent;
                    _changeList.Add(new ModelPropertyChange(this, "ascent"));
                }
                if (m_descent != copyModel.m_descent)
                {
                    m_descent = copyModel.m_descent;
                    _changeList.Add(new ModelPropertyChange(this, "descent"));
                }
                if (m_leading != copyModel.m_leading)
                {
                    m_leading = copyModel.m_leading;
                    _changeList.Add(new ModelPropertyChange(this, "leading"));
                }
            }
        }
        /// <summary>
        /// Appends to the base result in depth-first pre-order: each glyph and then all of its
        /// descendants, followed by the kerning entries in the same way.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            List<ModelBase> list = base.AllSubMVCModels();
            if (m_glyphs != null)
            {
                foreach (GMShape_Model glyph in m_glyphs)
                {
                    if (glyph != null)
                    {
                        list.Add(glyph);
                        list.AddRange(glyph.AllSubMVCModels());
                    }
                }
            }
            if (m_kerning != null)
            {
                foreach (GMVectorKerning_Model item in m_kerning)
                {
                    if (item != null)
                    {
                        list.Add(item);
                        list.AddRange(item.AllSubMVCModels());
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Both accessors are built by CreateAccess from the type given, and the controller and
        /// view getters above cache the result.
        /// </summary>
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMVectorFont_Controller));
        }
        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMVectorFont_View));
        }
        /// <summary>
        /// Deletes each child in place and then lets the base clear its own references.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
            if (m_glyphs != null)
            {
                foreach (GMShape_Model glyph in m_glyphs)
                {
                    if (glyph != null)
                    {
                        glyph.Delete();
                    }
                }
            }
            if (m_kerning != null)
            {
                foreach (GMVectorKerning_Model item in m_kerning)
                {
                    if (item != null)
                    {
                        item.Delete();
                    }
                }
            }
            base.DeleteMVCObjectReferences();
        }
        internal override void DestroyMVCObjectReferences()
        {
            if (m_glyphs != null)
            {
                // Iterates a snapshot copy, because a List throws if it is modified during
                // foreach, and Destroy may change m_glyphs.
                foreach (GMShape_Model item in new List<GMShape_Model>(m_glyphs))
                {
                    if (item != null)
                    {
                        item.Destroy();
                    }
                }
            }
            if (m_kerning != null)
            {
                foreach (GMVectorKerning_Model item2 in new List<GMVectorKerning_Model>(m_kerning))
                {
                    if (item2 != null)
                    {
                        item2.Destroy();
                    }
                }
            }
            base.DestroyMVCObjectReferences();
        }
        internal override void DisposeMVCObjectReferences()
        {
            if (m_glyphs != null)
            {
                // Disposal also walks snapshot copies of both lists, for the same reason as
                // destruction.
                foreach (GMShape_Model item in new List<GMShape_Model>(m_glyphs))
                {
                    if (item != null)
                    {
                        item.Dispose();
                    }
                }
            }
            if (m_kerning != null)
            {
                foreach (GMVectorKerning_Model item2 in new List<GMVectorKerning_Model>(m_kerning))
                {
                    if (item2 != null)
                    {
                        item2.Dispose();
                    }
                }
            }
            base.DisposeMVCObjectReferences();
        }
        /// <summary>
        /// Only the two model collections are checked for delta changes, read through their
        /// properties; glyphToChar and advance are never reported here.
        /// </summary>
        protected override List<string> CollectionsWithDeltaChanges(string _configName)
        {
            List<string> list = new List<string>();
            if (ListHasDeltaChanges(glyphs, _configName))
            {
                list.Add("glyphs");
            }
            if (ListHasDeltaChanges(kerning, _configName))
            {
                list.Add("kerning");
            }
            return list;
        }
        /// <summary>
        /// When a delta is stored for this config, its list changes are restored into all four
        /// lists. The base step runs in every case.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {
            if (ConfigDeltas.TryGetValue(_configName, out var value))
            {
                value.RestoreListChanges(glyphs, "glyphs");
                value.RestoreListChanges(kerning, "kerning");
                value.RestoreListChanges(glyphToChar, "glyphToChar");
                value.RestoreListChanges(advance, "advance");
            }
            base.PushConfig_Collections(_configName);
        }
        internal override void PopConfig_Collections()
        {
            // Popping the top delta and pushing it straight back lets the lists record their
            // changes into it while leaving the stack as it was. The base step runs only when the
            // stack is not empty.
            if (ConfigStack.Count != 0)
            {
                ConfigDelta item = ConfigStack.Pop();
                item.EnumerateListChanges(glyphs, "glyphs");
                item.EnumerateListChanges(kerning, "kerning");
                item.EnumerateListChanges(glyphToChar, "glyphToChar");
                item.EnumerateListChanges(advance, "advance");
                ConfigStack.Push(item);
                base.PopConfig_Collections();
            }
        }
        /// <summary>
        /// Calls the reflected method on each non-null child with the same arguments, reading the
        /// lists through their properties rather than the fields.
        /// </summary>
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
            if (glyphs != null)
            {
                foreach (GMShape_Model glyph in glyphs)
                {
                    if (glyph != null)
                    {
                        _method.Invoke(glyph, _params);
                    }
                }
            }
            if (kerning != null)
            {
                foreach (GMVectorKerning_Model item in kerning)
                {
                    if (item != null)
                    {
                        _method.Invoke(item, _params);
                    }
                }
            }
        }
        /// <summary>
        /// Each child adds its own deltas to the shared dictionary, which is keyed first by config
        /// name and then by Guid.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
            if (glyphs != null)
            {
                foreach (GMShape_Model glyph in glyphs)
                {
                    if (glyph != null)
                    {
                        glyph.AbsorbConfigDeltas(_configDeltas);
                    }
                }
            }
            if (kerning != null)
            {
                foreach (GMVectorKerning_Model item in kerning)
                {
                    if (item != null)
                    {
                        item.AbsorbConfigDeltas(_configDeltas);
                    }
                }
            }
        }
        /// <summary>
        /// Stops at the first dirty child and returns true. The base check runs only when no child
        /// is dirty.
        /// </summary>
        protected override bool CheckSubMVCDirty()
        {
            if (m_glyphs != null)
            {
                foreach (GMShape_Model glyph in m_glyphs)
                {
                    if (glyph != null && glyph.CheckDirty())
                    {
                        return true;
                    }
                }
            }
            if (m_kerning != null)
            {
                foreach (GMVectorKerning_Model item in m_kerning)
                {
                    if (item != null && item.CheckDirty())
                    {
                        return true;
                    }
                }
            }
            return base.CheckSubMVCDirty();
        }
        /// <summary>
        /// Pushes the same dirty flag to every child, passing true as the second argument, and the
        /// null-conditional call skips empty slots.
        /// </summary>
        protected override void SetSubMVCDirty(bool _dirty)
        {
            if (m_glyphs != null)
            {
                foreach (GMShape_Model glyph in m_glyphs)
                {
                    glyph?.SetDirty(_dirty, true);
                }
            }
            if (m_kerning != null)
            {
                foreach (GMVectorKerning_Model item in m_kerning)
                {
                    item?.SetDirty(_dirty, true);
                }
            }
            base.SetSubMVCDirty(_dirty);
        }
        /// <summary>
        /// Each child is registered with the ModelManager before its own sub-models, so a parent is
        /// always registered before its descendants.
        /// </summary>
        public override void RegisterSubMVCModels()
        {
            if (m_glyphs != null)
            {
                foreach (GMShape_Model glyph in m_glyphs)
                {
                    if (glyph != null)
                    {
                        ModelManager.RegisterObject(glyph);
                        glyph.RegisterSubMVCModels();
                    }
                }
            }
            if (m_kerning != null)
            {
                foreach (GMVectorKerning_Model item in m_kerning)
                {
                    if (item != null)
                    {
                        ModelManager.RegisterObject(item);
                        item.RegisterSubMVCModels();
                    }
                }
            }
            base.RegisterSubMVCModels();
        }
        /// <summary>
        /// Re-registration follows the same parent-before-descendants order as
        /// RegisterSubMVCModels.
        /// </summary>
        internal override void ReregisterSubMVCModels()
        {
            if (m_glyphs != null)
            {
                foreach (GMShape_Model glyph in m_glyphs)
                {
                    if (glyph != null)
                    {
                        ModelManager.ReregisterObject(glyph);
                        glyph.ReregisterSubMVCModels();
                    }
                }
            }
            if (m_kerning != null)
            {
                foreach (GMVectorKerning_Model item in m_kerning)
                {
                    if (item != null)
                    {
                        ModelManager.ReregisterObject(item);
                        item.ReregisterSubMVCModels();
                    }
                }
            }
            base.ReregisterSubMVCModels();
        }
        /// <summary>
        /// Clears the named config's delta on every child, reading the lists through their
        /// properties, and then on the base.
        /// </summary>
        protected override void ClearSubMVCConfigDeltas(string _config)
        {
            if (glyphs != null)
            {
                foreach (GMShape_Model glyph in glyphs)
                {
                    if (glyph != null)
                    {
                        glyph.ClearConfigDelta(_config);
                    }
                }
            }
            if (kerning != null)
            {
                foreach (GMVectorKerning_Model item in kerning)
                {
                    if (item != null)
                    {
                        item.ClearConfigDelta(_config);
                    }
                }
            }
            base.ClearSubMVCConfigDeltas(_config);
        }
        /// <summary>
        /// Children are finalised before the base finalises this model.
        /// </summary>
        public override void Finalise()
        {
            if (m_glyphs != null)
            {
                foreach (GMShape_Model glyph in m_glyphs)
                {
                    if (glyph != null)
                    {
                        glyph.Finalise();
                    }
                }
            }
            if (m_kerning != null)
            {
                foreach (GMVectorKerning_Model item in m_kerning)
                {
                    if (item != null)
                    {
                        item.Finalise();
                    }
                }
            }
            base.Finalise();
        }
        /// <summary>
        /// Hides the base Clone and only casts its result.
        /// </summary>
        public new GMVectorFont_Model Clone()
        {
            return (GMVectorFont_Model)base.Clone();
        }
    }
}
