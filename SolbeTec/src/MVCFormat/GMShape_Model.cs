/*
 * Holds a vector shape as a list of style groups, each with subshapes made of points, line
 * segments and triangle index lists, plus the shape's bounds and two processing flags. Property
 * writes pass lock and delete checks and then raise change notifications. The lifecycle, dirty,
 * registration and config-delta overrides forward to the non-null style groups before or after the
 * base class. Bake runs the processing steps in a fixed order: triangulate fills if needed, build
 * stroke geometry, drop dummy subshapes, join open subshapes end to start, triangulate again and
 * rebuild strokes. MergeSimilarSubShapes is a separate pass that concatenates the geometry of
 * neighbouring subshapes that share styles, and the view-matrix helpers map the accumulated bounds
 * onto a target rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Vector;
using SolbeTec.Sequences.Render;

namespace SolbeTec.MVCFormat
{
    using MVC;
    
    /// <summary>
    /// A shape has a list of style groups
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class GMShape_Model : ModelBase
    {
        #region Member Variables

        /// <summary>
        /// Bounds of all point and stroke-outline coordinates, grown by GenerateLinesPointsAndTris
        /// and read by the view-matrix helpers. They are never reset here, so they start from
        /// whatever was loaded or set, and a fresh model's zero defaults stay inside the bounds.
        /// </summary>
        float m_minX;
        float m_minY;
        float m_maxX;
        float m_maxY;
        /// <summary>
        /// Processing flags: triangulated lets Triangulate and Finalise skip work, and baked lets
        /// Bake return at once. Inside the operations they are written through their properties, so
        /// on a locked or deleted model those writes are ignored.
        /// </summary>
        bool m_triangulated;
        bool m_baked;

        /// <summary>
        /// Owned child models; the lifecycle, dirty, registration and config overrides below walk
        /// this list and skip null entries, while the geometry operations walk each group's
        /// subshapes.
        /// </summary>
        List<GMStyleGroup_Model> m_styleGroups;

        #endregion

        /// <summary>
        /// Parsed again on each access; the first two constructors stamp it onto new models, while
        /// the cloning constructor does not set m_mvcversion itself.
        /// </summary>
        internal static MVCVersion LatestMVCVersion
        {
            get
            {
                return MVCVersion.Parse("1.0");
            }
        }

        #region Properties

        /// <summary>
        /// Created on first access through CreateController; the as-cast yields null if the stored
        /// controller is not a GMShape_Controller.
        /// </summary>
        public GMShape_Controller controller
        {
            get
            {
                if (null == m_controller)
                {
                    CreateController();
                }
                
                return m_controller as GMShape_Controller;
            }
        }
        /// <summary>
        /// Created lazily through CreateView, with the same null result if the stored view is of
        /// another type.
        /// </summary>
        public GMShape_View view
        {
            get
            {
                if (null == m_view)
                {
                    CreateView();
                }
                
                return m_view as GMShape_View;
            }
        }

        /// <summary>
        /// Reports ModelBase as the parent type, while parent returns the shape itself.
        /// </summary>
        public Type parentType
        {
            get { return typeof(ModelBase); }
        }

        public ModelBase parent
        {
            get { return this; }
        }

        #region Model Properties

        /// <summary>
        /// Every scalar property follows this pattern. Reads go through GetConfigProperty with the
        /// backing field passed in. A write is ignored when the model is locked or deleted, or when
        /// ComparePropertyValue returns true for the new and current values; otherwise
        /// SetConfigProperty stores it and Throw_OnChange receives the property name. Copy and
        /// OverwriteWithModel bypass this and touch the fields directly.
        /// </summary>
        [System.Runtime.Serialization.DataMember] public float    minX
        {
            get
            {
                return (float)GetConfigProperty("minX", m_minX);
                
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, minX)) { SetConfigProperty("minX", value, ref m_minX); Throw_OnChange("minX"); }
            }
        }

        [System.Runtime.Serialization.DataMember] public float    minY
        {
            get
            {
                return (float)GetConfigProperty("minY", m_minY);
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, minY)) { SetConfigProperty("minY", value, ref m_minY); Throw_OnChange("minY"); }
            }
        }

        [System.Runtime.Serialization.DataMember] public float    maxX
        {
            get
            {
                return (float)GetConfigProperty("maxX", m_maxX);

            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, maxX)) { SetConfigProperty("maxX", value, ref m_maxX); Throw_OnChange("maxX"); }
            }
        }

        [System.Runtime.Serialization.DataMember] public float    maxY
        {
            get
            {
                return (float)GetConfigProperty("maxY", m_maxY);

            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, maxY)) { SetConfigProperty("maxY", value, ref m_maxY); Throw_OnChange("maxY"); }
            }
        }

        [System.Runtime.Serialization.DataMember] public bool    triangulated
        {
            get
            {
                return (bool)GetConfigProperty("triangulated", m_triangulated);
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, triangulated)) { SetConfigProperty("triangulated", value, ref m_triangulated); Throw_OnChange("triangulated"); }
            }
        }

        [System.Runtime.Serialization.DataMember] public bool    baked
        {
            get
            {
                return (bool)GetConfigProperty("baked", m_baked);
            }
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, baked)) { SetConfigProperty("baked", value, ref m_baked); Throw_OnChange("baked"); }
            }
        }

        /// <summary>
        /// Unlike the scalar setters there is no equality check, so assigning the same list
        /// instance, as the merge and cleanup operations do at their end, still calls
        /// SetConfigProperty and Throw_OnChange unless the model is locked or deleted.
        /// </summary>
        [System.Runtime.Serialization.DataMember] public List<GMStyleGroup_Model>    styleGroups
        {
            get
            {
                return (List<GMStyleGroup_Model>)GetConfigProperty("styleGroups", m_styleGroups);
            }
            set
            {
                if (!m_locked && !m_deleted)
                {
                    SetConfigProperty("styleGroups", value, ref m_styleGroups);
                    Throw_OnChange("styleGroups");
                }
            }
        }

        #endregion

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Sets only the model name and version; the id and manager are left to the base
        /// parameterless constructor.
        /// </summary>
        public GMShape_Model()
        {
            m_modelName = "GMShape";
            m_mvcversion = LatestMVCVersion;
        }

        public GMShape_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            m_modelName = "GMShape";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Passes the source model to the base constructor and sets only the model name here;
        /// m_mvcversion is whatever the base constructor leaves.
        /// </summary>
        public GMShape_Model(Guid _id, ModelManager _pModelManager, GMShape_Model _cloneModel) 
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMShape";
        }
        #endregion

        #region MVC overrides

        /// <summary>
        /// Copy the data members from one model to another
        /// </summary>
        /// <param name="_copyModel"></param>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            // copy the base class data first
            base.Copy(_copyModel, _sendEvents);

            // When the source is not a GMShape_Model only the base data is copied. Each scalar is
            // assigned and reported separately, so a change event fires only for fields that
            // actually differ.
            GMShape_Model copyModel = _copyModel as GMShape_Model;
            if (copyModel != null)
            {
                // for all basic data types - if changed - store the new value and notify the event handlers (does no send for destroy!)
                if (m_minX != copyModel.m_minX) { m_minX = copyModel.m_minX; if (_sendEvents) { Throw_OnChange("minX"); } }
                if (m_minY != copyModel.m_minY) { m_minY = copyModel.m_minY; if (_sendEvents) { Throw_OnChange("minY"); } }
                if (m_maxX != copyModel.m_maxX) { m_maxX = copyModel.m_maxX; if (_sendEvents) { Throw_OnChange("maxX"); } }
                if (m_maxY != copyModel.m_maxY) { m_maxY = copyModel.m_maxY; if (_sendEvents) { Throw_OnChange("maxY"); } }
                if (m_triangulated != copyModel.m_triangulated) { m_triangulated = copyModel.m_triangulated; if (_sendEvents) { Throw_OnChange("triangulated"); } }
                if (m_baked != copyModel.m_baked) { m_baked = copyModel.m_baked; if (_sendEvents) { Throw_OnChange("baked"); } }

                // now copy the lists
                m_styleGroups = (null == copyModel.m_styleGroups) ? null : new List<GMStyleGroup_Model>(copyModel.m_styleGroups);
                // The source list is copied into a new list and then each slot is replaced with
                // its own Clone() result, so adding to or removing from either shape's list does
                // not affect the other. tempList is only used for its Count.
                if (m_styleGroups != null)
                {
                    List<GMStyleGroup_Model> tempList = new List<GMStyleGroup_Model>(m_styleGroups);
                    for (int i = 0; i < tempList.Count; i++) m_styleGroups[i] = m_styleGroups[i].Clone();
                }
                // The styleGroups event is raised whenever events are on, even when the list
                // content did not change and also when the source list is null.
                if (_sendEvents) { Throw_OnChange("styleGroups"); }

            }
        }

        /// <summary>
        /// Copy the data members from one model to ours. Add anything that has changed to the provided list.
        /// </summary>
        /// <param name="_copyModel">Source model to copy</param>
        /// <param name="_changeList">Change list that we need to add the changes to</param>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            // copy the base class data first
            base.OverwriteWithModel(_copyModel, _changeList);

            // Like Copy, a source that is not a GMShape_Model leaves only the base data
            // overwritten; each changed scalar adds one ModelPropertyChange entry to the caller's
            // list.
            GMShape_Model copyModel = _copyModel as GMShape_Model;
            if (copyModel != null)
            {
                // for all basic data types - if changed - store the new value and add to our property change list
                if (m_minX != copyModel.m_minX) { m_minX = copyModel.m_minX; _changeList.Add(new ModelPropertyChange(this, "minX")); }
                if (m_minY != copyModel.m_minY) { m_minY = copyModel.m_minY; _changeList.Add(new ModelPropertyChange(this, "minY")); }
                if (m_maxX != copyModel.m_maxX) { m_maxX = copyModel.m_maxX; _changeList.Add(new ModelPropertyChange(this, "maxX")); }
                if (m_maxY != copyModel.m_maxY) { m_maxY = copyModel.m_maxY; _changeList.Add(new ModelPropertyChange(this, "maxY")); }
                if (m_triangulated != copyModel.m_triangulated) { m_triangulated = copyModel.m_triangulated; _changeList.Add(new ModelPropertyChange(this, "triangulated")); }
                if (m_baked != copyModel.m_baked) { m_baked = copyModel.m_baked; _changeList.Add(new ModelPropertyChange(this, "baked")); }

                // now copy the lists
                if (copyModel.m_styleGroups == null)
                {
                    m_styleGroups = null;
                }
                else
                {
                    // Style groups are matched by id so existing group objects survive the
                    // overwrite. The result follows the source order: a group found here is
                    // overwritten in place, recursively adding its own changes, and kept;
                    // otherwise the source instance is adopted. Groups missing from the source are
                    // dropped. For example, current [A id1, B id2] and source [B2 id2, C id3] give
                    // [B overwritten from B2, C].
                    List<GMStyleGroup_Model> newList = new List<GMStyleGroup_Model>(copyModel.m_styleGroups.Count);
                    foreach (GMStyleGroup_Model newModel in copyModel.m_styleGroups)
                    {
                        // The null-conditional lookup lets a shape with no current list adopt
                        // every source group. Find is a linear scan, so matching costs the source
                        // count times the current count.
                        GMStyleGroup_Model oldModel = m_styleGroups?.Find(_model => _model.id == newModel.id);
                        if (oldModel != null)
                        {
                            oldModel.OverwriteWithModel(newModel, _changeList);
                            newList.Add(oldModel);
                        }
                        else
                        {
                            // The source's own object is added, not a clone, so after this call
                            // both models hold the same instance.
                            newList.Add(newModel);
                        }
                    }
                    m_styleGroups = newList;
                }
                // A styleGroups entry is added on every call with a GMShape_Model source, whether
                // or not the list changed.
                _changeList.Add(new ModelPropertyChange(this, "styleGroups"));
            }
        }

        public override List<ModelBase> AllSubMVCModels()
        {
            // Builds a depth-first list: base results first, then each non-null group followed
            // immediately by all of its descendants.
            List<ModelBase> ret = base.AllSubMVCModels();
            if (m_styleGroups != null)
            {
                foreach (GMStyleGroup_Model subModel in m_styleGroups)
                {
                    if (subModel != null)
                    {
                        ret.Add(subModel);
                        ret.AddRange(subModel.AllSubMVCModels());
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Both factories hand a type to CreateAccess and store the result; the controller and view
        /// properties call them lazily.
        /// </summary>
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMShape_Controller));
        }

        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMShape_View));
        }

        internal override void DeleteMVCObjectReferences()
        {
            // go through our child lists and remove deleted references
            if (m_styleGroups != null)
            {
                // Deletion cascades to each non-null group; this pass walks the list itself, while
                // the destroy and dispose passes below walk snapshots.
                foreach (GMStyleGroup_Model subModel in m_styleGroups)
                {
                    if (subModel != null)
                    {
                        subModel.Delete();
                    }
                }
            }
        }

        internal override void DestroyMVCObjectReferences()
        {
            // go through our child lists and remove destroyed references
            // work on a separate list in case anything changes during these function calls!

            List<GMStyleGroup_Model> destroyList;
            if (m_styleGroups != null)
            {
                destroyList = new List<GMStyleGroup_Model>(m_styleGroups);
                foreach (GMStyleGroup_Model subModel in destroyList)
                {
                    if (subModel != null)
                    {
                        subModel.Destroy();
                    }
                }
            }
        }

        internal override void DisposeMVCObjectReferences()
        {
            // go through our child lists and remove disposable references

            // work on a separate list in case anything changes during these function calls!
            List<GMStyleGroup_Model> destroyList;
            if (m_styleGroups != null)
            {
                destroyList = new List<GMStyleGroup_Model>(m_styleGroups);
                foreach (GMStyleGroup_Model subModel in destroyList)
                {
                    if (subModel != null)
                    {
                        subModel.Dispose();
                    }
                }
            }
        }

        #region Config Stuff for Current Properties

        protected override List<string> CollectionsWithDeltaChanges(string _configName)
        {
            // Reports which list collections carry delta changes for the named config; styleGroups
            // is the only collection, so the result is empty or holds that single name. It reads
            // the property, not the field.
            List<string> deltaList = new List<string>();

            if (ListHasDeltaChanges(styleGroups, _configName)) { deltaList.Add("styleGroups"); }
            return deltaList;
        }

        internal override void PushConfig_Collections(string _configName)
        {
            ConfigDelta delta;
            // If no delta is stored under this config name the style group list is left alone and
            // only the base push runs.
            if (ConfigDeltas.TryGetValue(_configName, out delta))
            {
                delta.RestoreListChanges(styleGroups, "styleGroups");
            }
            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            // An empty config stack returns before the base pop, so base collections are not
            // processed either.
            if (ConfigStack.Count <= 0) return;
            // The pop and push pair reads the top delta without removing it: the list changes for
            // styleGroups are recorded into it and it goes back, leaving the stack depth as it
            // was.
            ConfigDelta popDelta = ConfigStack.Pop();
            popDelta.EnumerateListChanges(styleGroups, "styleGroups");
            ConfigStack.Push(popDelta);
            base.PopConfig_Collections();
        }

        #endregion


        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
            // Calls the given reflected method on every non-null style group with the same
            // argument array, so one config operation fans out to the children. It reads the
            // config-aware property rather than the field, as do AddSubMVCDeltas and
            // ClearSubMVCConfigDeltas.
            if (styleGroups != null)
            {
                foreach (GMStyleGroup_Model subModel in styleGroups)
                {
                    if (subModel != null) _method.Invoke(subModel, _params);
                }
            }
        }


        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
            if (styleGroups != null)
            {
                foreach (GMStyleGroup_Model subModel in styleGroups)
                {
                    // All groups write into the one dictionary passed in, keyed by a string and
                    // then by a Guid.
                    if (subModel != null) subModel.AbsorbConfigDeltas(_configDeltas);
                }
            }
        }


        /// <summary>
        /// Check if this or a subModel is dirty (reqiures saving)
        /// </summary>
        /// <returns>true if dirty</returns>
        protected override bool CheckSubMVCDirty()
        {
            if (m_styleGroups != null)
            {
                foreach (GMStyleGroup_Model subModel in m_styleGroups)
                {
                    // Returns at the first dirty group, so the base check runs only when no group
                    // is dirty.
                    if (subModel != null && subModel.CheckDirty()) return true;
                }
            }
            return base.CheckSubMVCDirty();
        }

        /// <summary>
        /// Mark the model and subModels as dirty or not
        /// </summary>
        /// <param name="_dirty">True if is dirty</param>
        protected override void SetSubMVCDirty(bool _dirty)
        {
            if (m_styleGroups != null)
            {
                foreach (GMStyleGroup_Model subModel in m_styleGroups)
                {
                    // Groups are updated before the base class, and null entries are skipped.
                    if (subModel != null) subModel.SetDirty(_dirty, true);
                }
            }
            base.SetSubMVCDirty(_dirty);
        }


        /// <summary>
        /// Register the subModels with the model manager
        /// </summary>
        public override void RegisterSubMVCModels()
        {
            if (m_styleGroups != null)
            {
                foreach (GMStyleGroup_Model subModel in m_styleGroups)
                {
                    if (subModel != null)
                    {
                        // Each group is registered with the manager before its own children, so
                        // parents come ahead of descendants, and the base registration runs last.
                        ModelManager.RegisterObject(subModel);
                        subModel.RegisterSubMVCModels();
                    }
                }
            }
            base.RegisterSubMVCModels();
        }

        /// <summary>
        /// Reregister the subModels with the model manager
        /// </summary>
        internal override void ReregisterSubMVCModels()
        {
            if (m_styleGroups != null)
            {
                foreach (GMStyleGroup_Model subModel in m_styleGroups)
                {
                    if (subModel != null)
                    {
                        // Same order as RegisterSubMVCModels, using ReregisterObject.
                        ModelManager.ReregisterObject(subModel);
                        subModel.ReregisterSubMVCModels();
                    }
                }
            }
            base.ReregisterSubMVCModels();
        }


        protected override void ClearSubMVCConfigDeltas(string _config)
        {
            // Clears the named config's delta on each non-null group before the base clears its
            // own.
            if (styleGroups != null)
            {
                foreach (var styleGroup in styleGroups)
                {
                    if (styleGroup != null) styleGroup.ClearConfigDelta(_config);
                }
            }
            base.ClearSubMVCConfigDeltas(_config);
        }

        #endregion

        #region Operations

        /// <summary>
        /// When loaded finalise the style groups and triangulate if needed
        /// </summary>
        public override void Finalise()
        {
            // Take	the	points and create the nice triangle	list
            if (m_styleGroups != null)
            {
                // Groups are finalised before triangulation, and base.Finalise runs last.
                foreach (GMStyleGroup_Model subModel in m_styleGroups)
                {
                    if (subModel != null) subModel.Finalise();
                }
            }

            // Triangulation runs only when the flag is unset, with a new triangulator from
            // TriangulatorFactory. Its result is ignored here, so a failed triangulation leaves
            // triangulated false and Finalise still completes.
            if (!triangulated)
            {
                Triangulate(TriangulatorFactory.Create());
            }
            
            base.Finalise();
        }

        public GMShape_Model Clone()
        {
            // Casts whatever base.Clone returns, so an object of another type would throw an
            // InvalidCastException here.
            return (GMShape_Model)base.Clone();
        }

        /// <summary>
        /// Merge similar subshapes
        /// </summary>
        public void MergeSimilarSubShapes()
        {
            // Concatenates the geometry of subshapes in the same group that share both fill
            // styles, so fewer subshapes remain. Points, linePoints and their index lists are
            // appended to the earlier subshape and the later one is removed. Unlike
            // MergeSubShapes, no point adjacency is required and the closed flag is not touched.
            List<GMStyleGroup_Model> styles = styleGroups;
            if (styles == null) return;
            for (int j=0; j<styles.Count; j++)
            {
                GMStyleGroup_Model group = styles[j];
                // The limit is on list entries, since tris.Count and lineTris.Count count indices;
                // a merge is refused if either combined count would exceed 32768.
                const int MAX_TRIS = 32768;
                List<GMSubShape_Model> shapes = group.shapes;
                if (shapes != null)
                {
                    bool modified = false;
                    // modified is true at the start of each pass and set false by any merge, so
                    // the loop repeats full passes until one pass merges nothing.
                    while (!modified)
                    {
                        modified = true;
                        for (int i = 0; i < shapes.Count; i++)
                        {
                            GMSubShape_Model shape = shapes[i];
                            if (shape.points != null)
                            {
                                // Subshapes with fewer than two points neither absorb others here
                                // nor, below, end the scan as candidates.
                                if (shape.points.Count < 2)
                                    continue;
                                for (int j2 = i + 1; j2 < shapes.Count; j2++)
                                {
                                    int orignumpoints;
                                    int orignumlinepoints;
                                    GMSubShape_Model other = shapes[j2];
                                    if (other.points != null)
                                    {
                                        if (other.points.Count < 2)
                                            continue;
                                        // The scan stops at the first later subshape with a
                                        // different lineStyle. A subshape with a line style (not
                                        // -1) may only merge its immediate neighbour; because j2
                                        // is decremented after a merge, it can chain through
                                        // consecutive neighbours. A lineless one may merge any
                                        // later lineless one up to that stop. For example, with
                                        // lineStyles [-1, -1, 3, -1] subshape 0 can merge subshape
                                        // 1 but stops at the lineStyle 3 one.
                                        if (other.lineStyle != shape.lineStyle || shape.lineStyle != -1 && j2 > i + 1)
                                            break;
                                        // Both fill styles must match and the combined triangle
                                        // and stroke-triangle index counts must stay within
                                        // MAX_TRIS. The compared subshapes must have non-null
                                        // tris, lineTris, lines and linePoints whenever points is
                                        // set.
                                        if (other.fillStyle1 == shape.fillStyle1 && other.fillStyle0 == shape.fillStyle0 && shape.tris.Count + other.tris.Count <= MAX_TRIS && shape.lineTris.Count + other.lineTris.Count <= MAX_TRIS)
                                        {                                        
                                        // Both counts are taken before anything is appended; they
                                        // are the offsets for other's point and line-point
                                        // indices.
                                        orignumpoints = shape.points.Count;
                                        orignumlinepoints = shape.linePoints.Count;
                                        List<ipoint> points = shape.points;
                                        List<ipoint> lines = shape.lines;
                                        List<int> tris = shape.tris;
                                        List<ipoint> lpoints = shape.linePoints;
                                        List<int> ltris = shape.lineTris;
                                        points.AddRange(other.points);
                                        for (int k = 0; k < other.lines.Count; k++)
                                        {
                                            ipoint l = other.lines[k];
                                            // Line pairs index into points. They are offset by
                                            // orignumpoints because other's points are appended
                                            // after all of shape's points. For example, with 5
                                            // existing points, other's segment (0,1) becomes
                                            // (5,6).
                                            l.x += orignumpoints;
                                            l.y += orignumpoints;
                                            lines.Add(l);
                                        }
                                        // Triangle indices are shifted by the full count because
                                        // other's points are appended after all of shape's points.
                                        // For example, with 5 points, other index 0 becomes 5.
                                        tris.AddRange(other.tris.Select(_i => _i + orignumpoints));
                                        lpoints.AddRange(other.linePoints);
                                        // Stroke triangle indices refer to linePoints, so they
                                        // shift by the original line-point count: with 8 line
                                        // points in shape, other's index 2 becomes 10.
                                        ltris.AddRange(other.lineTris.Select(_i => _i + orignumlinepoints));
                                        // The lists were modified in place; these assignments
                                        // store them back through the subshape properties.
                                        shape.points = points;
                                        shape.lines = lines;
                                        shape.tris = tris;
                                        shape.linePoints = lpoints;
                                        shape.lineTris = ltris;
                                        // Removing other and decrementing j2 makes the loop look
                                        // next at the subshape that slid into that slot.
                                        shapes.RemoveAt(j2--);
                                        modified = false;

                                        }

                                    }
                                }
                            }
                        }
                    }
                    // The group list is the same instance that was modified; assigning it back
                    // passes it through the setter.
                    group.shapes = shapes;
                }
            }
            // Because the styleGroups setter has no equality check, this raises a styleGroups
            // change even if nothing merged.
            styleGroups = styles;
        }


        public void MergeSubShapes()
        {
            // Joins open subshapes in a group into longer chains: an open subshape absorbs another
            // open one with the same fill styles whose first point equals its last point. Passes
            // repeat until none merges. A subshape becomes closed when its merged first and last
            // points coincide, which Triangulate requires before it fills a subshape.
            List<GMStyleGroup_Model> styles = styleGroups;
            if (styles == null) return;
            for (int j = 0; j < styles.Count; j++)
            {
                GMStyleGroup_Model group = styles[j];
                List<GMSubShape_Model> shapes = group.shapes;

                if (shapes != null)
                {
                    bool modified = false;
                    // xfirst is the index of the first open subshape found in the previous pass.
                    // Everything before it is closed and untouched, since merges only remove
                    // indices from xfirst on, so later passes and the candidate search both start
                    // there.
                    int xfirst = 0;
                    while (!modified)
                    {
                        modified = true;
                        bool setfirst = false;
                        for (int i = xfirst; i < shapes.Count; i++)
                        {
                            GMSubShape_Model sh = shapes[i];
                            // Closed subshapes are skipped; setfirst records only the first open
                            // one of this pass.
                            if (!sh.closed)
                            {
                                if (!setfirst)
                                {
                                    xfirst = i;
                                    setfirst = true;
                                }
                                if (sh.points != null && sh.points.Count >= 2)
                                {
                                    int jmatch = -1;
                                    int jmatchtype = -1;
                                    // Candidates must be open, have at least two points, share
                                    // both fill styles and start exactly where sh ends.
                                    for (int j2 = xfirst; j2 < shapes.Count; j2++)
                                    {
                                        if (i != j2)
                                        {
                                            GMSubShape_Model sh2 = shapes[j2];
                                            if (!sh2.closed && sh2.points != null && sh2.points.Count >= 2)
                                            {
                                                if (sh2.fillStyle1 == sh.fillStyle1 && sh2.fillStyle0 == sh.fillStyle0 && sh.points[sh.points.Count - 1].Equals(sh2.points[0]))
                                                {
                                                    int matchtype;
                                                    // A candidate with the same lineStyle ranks 1 and
                                                    // ends the search at once; a lineless candidate (-1)
                                                    // with a different style ranks 0; any other line
                                                    // style is rejected. Among rank 0 candidates the
                                                    // first found is kept. For example, if sh has
                                                    // lineStyle 2 and candidates at index 3 (style -1)
                                                    // and 5 (style 2) both fit, index 5 is chosen.
                                                    if (sh2.lineStyle == sh.lineStyle)
                                                        matchtype = 1;
                                                    else if (sh2.lineStyle != -1)
                                                        continue;
                                                    else
                                                        matchtype = 0;
                                                    if (matchtype > jmatchtype)
                                                    {
                                                        jmatchtype = matchtype;
                                                        jmatch = j2;
                                                        if (matchtype == 1)
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // sh keeps its own styles; sh2's points and offset segments
                                    // are appended, its tris, linePoints and lineTris are not
                                    // carried over, and sh2 is removed.
                                    if (jmatch != -1)
                                    {
                                        GMSubShape_Model sh2 = shapes[jmatch];
                                        int orignumpoints = sh.points.Count;
                                        List<ipoint> points = sh.points;
                                        // All of sh2's points are appended, so the shared joint
                                        // point appears twice in a row.
                                        points.AddRange(sh2.points);
                                        sh.points = points;
                                        List<ipoint> lines = sh.lines;
                                        for (int k = 0; k < sh2.lines.Count; k++)
                                        {
                                            ipoint l = sh2.lines[k];
                                            // Same offset rule as in MergeSimilarSubShapes. All of
                                            // sh2's points, including its first point that
                                            // duplicates sh's last point, are appended, so its
                                            // segments are shifted past all of sh's points.
                                            l.x += orignumpoints;
                                            l.y += orignumpoints;
                                            lines.Add(l);
                                        }
                                        sh.lines = lines;
                                        // When the removed index lies before i, sh moves down one
                                        // slot; decrementing i keeps the loop from skipping the
                                        // subshape after it.
                                        if (i > jmatch)
                                            i--;
                                        shapes.RemoveAt(jmatch);
                                        modified = false;
                                        // For example, A,B,C merged with C,D,A gives A,B,C,C,D,A,
                                        // whose first and last points are equal, so sh becomes
                                        // closed and the pass ends early; the next pass starts
                                        // over.
                                        sh.closed = sh.points[0].Equals(sh.points[sh.points.Count - 1]);
                                        if (sh.closed)
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    group.shapes = shapes;
                }
            }
            styleGroups = styles;
        }

        /// <summary>
        /// The Flash size tool places a couple of dummy shapes in our list which we need to remove (if there is anything in the list)
        /// </summary>
        public void RemoveDummies()
        {
            // Strips subshapes whose fill and line styles are all -1, and drops groups that have
            // no shape list or whose list this pass emptied.
            List<GMStyleGroup_Model> styles = styleGroups;
            if (styles == null) return;

            for (int j = 0; j < styles.Count; j++)
            {
                GMStyleGroup_Model group = styles[j];
                List<GMSubShape_Model> shapes = group.shapes;

                // A null shape list removes the group; j is decremented so the next group, now at
                // the same index, is not skipped. A group whose list is empty from the start is
                // kept, since only groups emptied here are removed.
                if (shapes == null)
                {
                    styles.Remove(group);
                    j--;
                    continue;
                }
                for (int i = 0; i < shapes.Count; i++)
                {
                    GMSubShape_Model sh = shapes[i];
                    // A dummy has no fill on either side and no line; decrementing i after removal
                    // revisits the slot.
                    if (sh.fillStyle0 == -1 && sh.fillStyle1 == -1 && sh.lineStyle == -1)
                    {
                        shapes.Remove(sh);
                        i--;
                        // When the last subshape goes, the group is removed and j is decremented;
                        // the inner loop then ends because the list is empty.
                        if (shapes.Count == 0)
                        {
                            styles.Remove(group);
                            j--;
                        }
                        group.shapes = shapes;
                    }
                }
            }
            styleGroups = styles;
        }

        /// <summary>
        /// Go through the GMSubShapes and create the line points and do triangle generation for the lines
        /// </summary>
        public void GenerateLinesPointsAndTris()
        {
            // Builds stroke geometry for every subshape with a line style and at least two points,
            // then grows the shape bounds. Consecutive points form segments; segments retraced in
            // the opposite direction are dropped, the remaining runs are chained end to start, and
            // each run is expanded into linePoints and lineTris by VectorHelper caps and joins.
            // lines is left as an empty list.
            List<GMStyleGroup_Model> styles = styleGroups;
            if (styles != null)
            {
                // iterate the shapes
                for (int j = 0; j < styles.Count; j++)
                {
                    GMStyleGroup_Model group = styles[j];
                    List<LineStyleData> lineStyles = group.lineStyles;
                    List<GMSubShape_Model> shapes = group.shapes;
                    if (shapes != null)
                    {
                        for (int i = 0; i < shapes.Count; i++)
                        {
                            GMSubShape_Model sh = shapes[i];
                            List<ipoint> hp = sh.points;
                            if (hp != null && hp.Count >= 2)
                            {
                                List<List<ipoint>> joinedOutlines = new List<List<ipoint>>();
                                List<ipoint> outline = new List<ipoint>();
                                // Lineless subshapes only get an empty lines list; their
                                // linePoints and lineTris keep earlier values and still count
                                // toward the bounds below.
                                if (sh.lineStyle == -1)
                                {
                                    sh.lines = outline;
                                }
                                else
                                {
                                    // lineStyle is an index into the group's lineStyles list.
                                    LineStyleData tls = lineStyles[sh.lineStyle];
                                    // Each segment (k-1, k) is kept unless another segment runs
                                    // the same two points in reverse; a dropped segment closes the
                                    // current run. For example, points A,B,C,B,D give segments AB,
                                    // BC, CB, BD; BC and CB cancel, leaving runs [(0,1)] and
                                    // [(3,4)].
                                    for (int k = 1; k < hp.Count; k++)
                                    {
                                        ipoint p = hp[k - 1];
                                        ipoint q = hp[k];
                                        bool joined = false;
                                        for (int l = 1; l < hp.Count; l++)
                                        {
                                            if (k != l)
                                            {
                                                ipoint r = hp[l - 1];
                                                ipoint s = hp[l];
                                                if (p.Equals(s) && q.Equals(r))
                                                {
                                                    joined = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (!joined)
                                        {
                                            outline.Add(new ipoint(k - 1, k));
                                        }
                                        else if (outline.Count > 0)
                                        {
                                            joinedOutlines.Add(outline);
                                            outline = new List<ipoint>();
                                        }
                                    }
                                    if (outline.Count > 0)
                                    {
                                        joinedOutlines.Add(outline);
                                    }
                                    bool joini;
                                    // Runs are joined until a pass changes nothing: an open run
                                    // absorbs other open runs that start at its end point. In the
                                    // example above, run [(0,1)] ends at B and [(3,4)] starts at
                                    // B, so they become one run [(0,1),(3,4)]. Segment pairs index
                                    // into hp and need not be consecutive.
                                    for (joini = false; !joini; )
                                    {
                                        joini = true;
                                        for (int j2 = 0; j2 < joinedOutlines.Count; j2++)
                                        {
                                            List<ipoint> jolfirst = joinedOutlines[j2];
                                            ipoint jolfirstp = hp[jolfirst[0].x];
                                            ipoint jollastp = hp[jolfirst[jolfirst.Count - 1].y];
                                            if (!jolfirstp.Equals(jollastp))
                                            {
                                                for (int k2 = 0; k2 < joinedOutlines.Count; k2++)
                                                {
                                                    if (k2 != j2)
                                                    {
                                                        List<ipoint> nxt = joinedOutlines[k2];
                                                        ipoint nxtfirst = hp[nxt[0].x];
                                                        ipoint nxtlast = hp[nxt[nxt.Count - 1].y];
                                                        // A run that closes on itself neither absorbs others
                                                        // nor is absorbed; when a run before j2 is removed,
                                                        // j2 is decremented so it still points at the
                                                        // growing run.
                                                        if (!nxtfirst.Equals(nxtlast) && jollastp.Equals(nxtfirst))
                                                        {
                                                            jolfirst.AddRange(nxt);
                                                            if (k2 < j2)
                                                                j2--;
                                                            joinedOutlines.RemoveAt(k2--);
                                                            joini = false;
                                                        }
                                                    }
                                                }

                                            }
                                        }
                                    }

                                    // lines is replaced with a new empty list here as well; the
                                    // runs exist only in joinedOutlines. linePoints and lineTris
                                    // are rebuilt from scratch below.
                                    outline = new List<ipoint>();
                                    sh.lines = outline;
                                    // Generate the new point list for the outline (just the outline!)
                                    sh.linePoints = new List<ipoint>();
                                    sh.lineTris = new List<int>();

                                    float miterLimit = 0.3f;  // Use a default miter ratio limit of 0.3 (30%)
                                    if (tls.MiterLimitFactor > 0)
                                    {
                                        miterLimit = (float)tls.MiterLimitFactor;
                                    }

                                    for (int j2 = 0; j2 < joinedOutlines.Count; j2++)
                                    {
                                        List<ipoint> jol = joinedOutlines[j2];
                                        List<ipoint> linePoints = new List<ipoint>();
                                        List<int> lineTriangles = new List<int>();

                                        // A run counts as closed when the point at its first
                                        // segment's start equals the point at its last segment's
                                        // end.
                                        ipoint jolfirst = hp[jol[0].x];
                                        ipoint jollast = hp[jol[jol.Count - 1].y];
                                        bool joined = jolfirst.Equals(jollast);

                                        // A closed run starts with a join from its last segment to
                                        // its first, an open run with a start cap on segment 0.
                                        // The width is cast to int, so a fractional width is
                                        // truncated.
                                        if (joined)
                                        {
                                            // closed shape
                                            VectorHelper.AddLineJoin(hp, jol, linePoints, lineTriangles, jol.Count - 1, 0, /*Start*/ true, false, (int)tls.width, miterLimit, tls.JoinStyle, 0f);
                                        }
                                        else
                                        {
                                            // open shape
                                            VectorHelper.AddLineCap(hp, jol, linePoints, lineTriangles, 0, /*Start*/ true, (int)tls.width, tls.EndCapStyle, 0f);
                                        }
                                        // One join is added between each pair of neighbouring
                                        // segments, so a run of n segments gets n-1 inner joins.
                                        for (int k2 = 1; k2 < jol.Count; k2++)
                                        {
                                            VectorHelper.AddLineJoin(hp, jol, linePoints, lineTriangles, k2 - 1, k2, /*Start*/ false, false, (int)tls.width, miterLimit, tls.JoinStyle, 0f);
                                        }
                                        // The run ends with the closing join back to segment 0 or
                                        // an end cap on its last segment, mirroring the start.
                                        if (joined)
                                        {
                                            VectorHelper.AddLineJoin(hp, jol, linePoints, lineTriangles, jol.Count - 1, 0, /*Start*/ false, true, (int)tls.width, miterLimit, tls.JoinStyle, 0f);
                                        }
                                        else
                                        {
                                            VectorHelper.AddLineCap(hp, jol, linePoints, lineTriangles, jol.Count - 1, /*Start*/ false, (int)tls.width, tls.EndCapStyle, 0f);
                                        }
                                        // Each run's triangle indices are local to its own
                                        // linePoints, so they are shifted by the points already
                                        // stored: if earlier runs left 10 line points, this run's
                                        // index 0 becomes 10.
                                        int pointBase = sh.linePoints.Count;
                                        sh.linePoints.AddRange(linePoints);
                                        sh.lineTris.AddRange(lineTriangles.Select(_i => _i + pointBase));
                                    }
                                }
                            }
                        }
                    }
                }
                // Calc the min and max coords for all points in all shapes in the model
                for (int j = 0; j < styles.Count; j++)
                {
                    // Bounds are extended over every subshape's linePoints and points in all
                    // groups, including lineless subshapes and ones with fewer than two points.
                    // The current bound values are the starting point, so the box only grows;
                    // writes go through the properties, so a locked or deleted model keeps its
                    // bounds.
                    List<GMSubShape_Model> shapes = styles[j].shapes;
                    if (shapes != null)
                    {
                        for (int i = 0; i < shapes.Count; i++)
                        {
                            foreach (List<ipoint> plist in new[] { shapes[i].linePoints, shapes[i].points })
                            if (plist != null)
                            {
                                for (int k = 0; k < plist.Count; k++)
                                {
                                    ipoint pos = plist[k];
                                    if (pos.x < minX) minX = pos.x;
                                    if (pos.x > maxX) maxX = pos.x;
                                    if (pos.y < minY) minY = pos.y;
                                    if (pos.y > maxY) maxY = pos.y;
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Get the non uniform view matrix for this shape using the bounds in the shape
        /// From the x and y +x +y length specified in the param
        /// </summary>
        /// <param name="_x">desired minx value</param>
        /// <param name="_y">desired miny value</param>
        /// <param name="_w">desired width</param>
        /// <param name="_h">desired height</param>
        public Matrix3d GetViewMatrix(float _x, float _y, float _w, float _h)
        {
            // Maps the bounds box onto the rectangle at (_x, _y) of size _w by _h, scaling each
            // axis separately: Row0.X and Row1.Y are scales, Row0.Z and Row1.Z offsets. For
            // example, minX 10, maxX 30, _x 0 and _w 100 give scale 5 and offset -50, so x 10 maps
            // to 0 and x 30 to 100. A zero-width or zero-height box gives an infinite scale.
            Matrix3d vmat = new Matrix3d(Matrix3d.Identity);
            vmat.Row0.X = (1.0f / (maxX - minX)) * _w;
            vmat.Row1.Y = (1.0f / (maxY - minY)) * _h;
            vmat.Row0.Z = _x + (-minX) * vmat.Row0.X;
            vmat.Row1.Z = _y + (-minY) * vmat.Row1.Y;
            return vmat;
        }

        /// <summary>
        /// Get the uniform view matrix for this shape using the bounds in the shape
        /// From the x and y +x +y length specified in the param
        /// </summary>
        /// <param name="_x">desired minx value</param>
        /// <param name="_y">desired miny value</param>
        /// <param name="_w">desired width</param>
        /// <param name="_h">desired height</param>
        public Matrix3d GetUniformViewMatrix(float _x, float _y, float _w, float _h)
        {
            // Uses the x scale for both axes so the aspect ratio is kept. For example, bounds 20
            // wide and 10 tall with _w 100 give scale 5 on both axes, so the shape fills 100 by 50
            // whatever _h is.
            Matrix3d vmat = new Matrix3d(Matrix3d.Identity);
            vmat.Row0.X = (1.0f / (maxX - minX)) * _w;
            vmat.Row1.Y = vmat.Row0.X;
            vmat.Row0.Z = _x + (-minX) * vmat.Row0.X;
            vmat.Row1.Z = _y + (-minY) * vmat.Row1.Y;
            return vmat;
        }

        /// <summary>
        /// Goes through all the loops and triangulates them to get a good list of triangles
        /// Works on the filled shapes.
        /// </summary>
        public bool Triangulate(ITriangulator _triangulator)
        {
            // Fills each closed subshape whose fillStyle1 is not -1 with triangle indices from the
            // given triangulator; fillStyle0 is not checked. Every such subshape is processed even
            // after a failure, and the overall result is stored in triangulated.
            bool ret = true;
            if (triangulated)
            {
                // Returns true without work once triangulated is set; Bake clears the flag to
                // force a rerun.
                return true;
            }

            List<GMStyleGroup_Model> styles = styleGroups;
            // No style groups returns false and leaves the flag unchanged.
            if (styles == null)
                return false;

            // for all style groups
            for (int j = 0; j < styles.Count; j++)
            {
                GMStyleGroup_Model group = styles[j];
                List<GMSubShape_Model> shapes = group.shapes;
                if (shapes != null)
                {
                    // for all shapes
                    for (int i = 0; i < shapes.Count; i++)
                    {
                        GMSubShape_Model sh = shapes[i];
                        // If this is a fill and contains points
                        if (sh.closed && sh.fillStyle1 != -1)
                        {
                           List<int> tris;
                            // A false result marks the whole call as failed, but the loop
                            // continues with the remaining subshapes.
                            if (_triangulator.Process(sh.points, true, out tris) == false)
                            {
                                ret = false;
                            }
                            // tris is stored whatever Process returned, including on failure.
                            sh.tris = tris;
                        }
                    }
                }
            }

            // Written through the property, so a locked or deleted model keeps its previous flag.
            triangulated = ret;
            return ret;
        }

        /// <summary>
        /// Runs the full sequence once and records the outcome in baked; later calls return true at
        /// once. Strokes are generated before dummies are removed and open subshapes merged, then
        /// the merged subshapes are triangulated and stroked again. MergeSimilarSubShapes is not
        /// part of this sequence.
        /// </summary>
        public bool Bake(ITriangulator _triangulator)
        {
            if (baked)
            {
                return true;
            }
            else
            {
                if (!triangulated)
                {
                    // The result of this first triangulation is ignored; only the second one
                    // decides the outcome.
                    Triangulate(_triangulator);
                }
                // This first stroke pass also grows the bounds over dummy subshapes, and nothing
                // later shrinks them.
                GenerateLinesPointsAndTris();
                RemoveDummies();
                // Merging can turn open chains into closed subshapes, which only now qualify for
                // filling.
                MergeSubShapes();
                // Clearing the flag makes the next Triangulate run again instead of returning
                // early. If the model is locked or deleted the write is ignored, so a flag that
                // was already set keeps the next call from retriangulating.
                triangulated = false;
                bool ret = Triangulate(_triangulator);
                // Strokes are rebuilt for the merged subshapes; their new linePoints and lineTris
                // replace the first pass's output.
                GenerateLinesPointsAndTris();
                // baked follows the second triangulation only, so a failure leaves it false and a
                // later Bake runs the whole sequence again.
                baked = ret;
                return ret;
            }
        }

        #endregion
    }
}
