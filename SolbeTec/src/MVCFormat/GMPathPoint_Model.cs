/*
 * Holds a path point's speed on top of the inherited point data and takes part in the framework's
 * data contract, copying and config machinery. Reads and writes of speed go through the config
 * property helpers with m_speed as the backing field, and a successful write raises a change
 * notification. Copy and OverwriteWithModel move the raw field from another path point; Copy
 * raises events and OverwriteWithModel records changes in a list. Its controller and view are
 * created on first access and reused after that. Most remaining overrides only call the base, and
 * two are left empty.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
    [DataContract]
    public class GMPathPoint_Model : GMPoint_Model
    {
        /// <summary>
        /// Backing field for speed. Copy and OverwriteWithModel compare and assign it directly,
        /// bypassing the config lookup used by the getter.
        /// </summary>
        private float m_speed;
        


        public GMPathPoint_Controller controller {
            get {
                // Created on first access and cached in m_controller; the as-cast yields null if
                // some other type was stored there.
                if (m_controller == null)
                    CreateController();
                return m_controller as GMPathPoint_Controller;
            }
        }
#region Controller Copies

        public GMPathPoint_View view {
            get {
                // The view is created lazily and cached in the same way as the controller.
                if (m_view == null)
                    CreateView();
                return m_view as GMPathPoint_View;
            }
        }
        public Type parentType { get { return typeof(GMPoint_Model); } }
        public GMPoint_Model parent { get { return this; } }

        /// <summary>
        /// Parses the version string on every read, so each access returns a newly parsed value.
        /// </summary>
        internal static MVCVersion LatestMVCVersion {get { return MVCVersion.Parse("1.0"); }}
        #region Property Accessors
        [DataMember]
        public float speed
        {
            // Calls GetConfigProperty with the property name and the stored field, then casts the
            // result to float.
            get { return (float)GetConfigProperty("speed", m_speed); }
            set {
                // Compares against the getter rather than m_speed, so equality is judged against
                // the value in effect. An equal value, a locked model or a deleted model ends the
                // call without raising an event.
                if (m_locked || m_deleted || ComparePropertyValue(value, speed)) {
                    return; }

                // Stores the value before notifying, so handlers of the change event read the new
                // speed.
                this.SetConfigProperty("speed", value, ref m_speed);
                Throw_OnChange("speed");
            }
        }
        #endregion
        public GMPathPoint_Model() {
            m_modelName = "GMPathPoint";
            // New models get the latest version; the cloning constructor below does not assign
            // m_mvcversion itself.
            m_mvcversion = LatestMVCVersion;
        }

        // Create object in the given modelManger.
        public GMPathPoint_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager) {
            m_modelName = "GMPathPoint";
            m_mvcversion = LatestMVCVersion;
        }
        // Clone from a given model, supply given id for our new model
        public GMPathPoint_Model(Guid _id, ModelManager _pModelManager, GMPathPoint_Model _cloneModel) : base(_id, _pModelManager, _cloneModel) {
            m_modelName = "GMPathPoint";
        }
        
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true) {
            // Base fields are copied first. If the source is not a path point, only the base
            // fields are copied.
            base.Copy(_copyModel, _sendEvents);
            GMPathPoint_Model copyModel = _copyModel as GMPathPoint_Model;
            if (copyModel == null)
            { return; }

            // Uses float inequality on the raw fields, so equal values raise no event while a NaN
            // speed always counts as changed.
            if (m_speed != copyModel.m_speed) {
                m_speed = copyModel.m_speed;
                if (_sendEvents) {
                    Throw_OnChange("speed");
                }
            }
        }

        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList) {
            base.OverwriteWithModel(_copyModel, _changeList);
            GMPathPoint_Model copyModel = _copyModel as GMPathPoint_Model;
            if (copyModel == null)
            { return; }

            if (m_speed != copyModel.m_speed)
            {
                m_speed = copyModel.m_speed;
                // Records the change in _changeList instead of raising an event, so notification
                // is left to whoever processes the list.
                _changeList.Add(new ModelPropertyChange(this, "speed"));
            }
        }

        public override List<ModelBase> AllSubMVCModels() {
            // Returns the base list unchanged, because a path point adds no sub-models of its own.
            List<ModelBase> subModels = base.AllSubMVCModels();
            return subModels;
        }

        protected override void CreateController() {
            // Builds the controller through CreateAccess with the concrete type, which the
            // controller property then casts back.
            m_controller = CreateAccess(typeof(GMPathPoint_Controller));
        }

        protected override void CreateView() {
            m_view = CreateAccess(typeof(GMPathPoint_View));
        }

        #region Delete/Destroy/Dispose Submodels and References
        // Delete When this this deleted
        internal override void DeleteMVCObjectReferences()
        {
            base.DeleteMVCObjectReferences();
        }
        // Destroy When this destroyed
        internal override void DestroyMVCObjectReferences()
        {
            base.DestroyMVCObjectReferences();
        }
        // Dipose When this disposed
        internal override void DisposeMVCObjectReferences()
        {
            base.DisposeMVCObjectReferences();
        }
        #endregion
        
        #region Config Functions
        #region Collection Maintenance
        internal override void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }
        #endregion
        

        /// <summary>
        /// Left empty without calling the base, so this type does no handling here.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
        }

        /// <summary>
        /// Also empty and does not call the base, so a path point adds no sub-model deltas.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }
        #endregion

        #region Cloning
        public new GMPathPoint_Model Clone()
        {
            // The cast throws InvalidCastException if base.Clone returns a different model type.
            return (GMPathPoint_Model)base.Clone();
        }
        #endregion


#endregion
    }
}
