/*
 * Holds the data of a notes resource: a single name, stored through the config property helpers
 * and serialized as a data contract member. Changes through the setter raise a change event. Copy
 * and OverwriteWithModel instead assign the backing field directly and report the change by event
 * or by change list. Controller and view objects are created on first access. With no sub-models
 * of its own, the reference, config and delta hooks only defer to the base class or do nothing.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using System.Runtime.Serialization;

using SolbeTec.MVC;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;


namespace SolbeTec.MVCFormat
{
    [DataContract]
    public class GMNotes_Model : GMResource_Model
    {
        /// <summary>
        /// Parses a new version object on every access; the parameterless and id-based constructors
        /// stamp new models with it.
        /// </summary>
        internal static MVCVersion LatestMVCVersion                  { get { return MVCVersion.Parse("1.0"); } }

        /// <summary>
        /// Created on first access through CreateController and reused afterwards; the view below
        /// follows the same pattern with CreateView.
        /// </summary>
        public new GMNotes_Controller controller     { get { if (m_controller == null) CreateController(); return m_controller as GMNotes_Controller; } }
        public new GMNotes_View view                 { get { if (m_view == null) CreateView(); return m_view as GMNotes_View; } }

        #region Model Properties
        public System.Type parentType { get { return typeof(GMResource_Model); } }
        public GMResource_Model parent { get { return this; } }


        string m_name = "";
        [DataMember]
        public override string name
        {
            // The value comes from GetConfigProperty, which receives the key and m_name. Copy and
            // OverwriteWithModel compare m_name directly rather than this getter.
            get { return (string)GetConfigProperty("name", m_name); }
            set
            {
                // Does nothing on a locked or deleted model, or when the new value equals the
                // current name, so assigning the same name raises no change event.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, name))
                {
                    SetConfigProperty<string>("name", value, ref m_name);
                    // Raised after the value is stored, so handlers that read name see the new
                    // value.
                    Throw_OnChange("name");
                }
            }
        }

        #endregion

        public GMNotes_Model()
        {
            m_modelName = "GMNotes";
            m_mvcversion = LatestMVCVersion;
        }
                
        public GMNotes_Model(System.Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
            m_modelName = "GMNotes";
            m_mvcversion = LatestMVCVersion;
        }

        public GMNotes_Model(System.Guid _id,  ModelManager _pModelManager, GMNotes_Model _cloneModel) :
			base(_id, _pModelManager, _cloneModel) 
        {
            m_modelName = "GMNotes";
        }

        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

            // A model of another type gets only the base part copied, because the as-cast gives
            // null.
            GMNotes_Model copy = _copyModel as GMNotes_Model;
            if(copy != null)
            {
                // Compares and copies the raw field, bypassing the lock, deleted and config
                // handling of the name setter. The event fires only if the field actually changed
                // and _sendEvents is true.
                if (m_name != copy.m_name)
                {
                    m_name = copy.m_name;
                    if (_sendEvents) Throw_OnChange("name");
                }
            }
        }

        internal override void OverwriteWithModel(ModelBase _copyModel, System.Collections.Generic.List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMNotes_Model copy = _copyModel as GMNotes_Model;
            if(copy != null)
            {
                // Uses the same field comparison as Copy, but appends the change to _changeList
                // instead of raising an event.
                if (m_name != copy.m_name)
                {
                    m_name = copy.m_name;
                    _changeList.Add(new ModelPropertyChange(this, "name"));
                }
            }
        }

        public override List<ModelBase> AllSubMVCModels()
        {
            return base.AllSubMVCModels();
        }

        #region Access Object Creation
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMNotes_Controller));
        }

        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMNotes_View));
        }
        #endregion

        #region Object References
        internal override void DeleteMVCObjectReferences()
        {
            base.DeleteMVCObjectReferences();
        }

        internal override void DestroyMVCObjectReferences()
        {
            base.DestroyMVCObjectReferences();
        }

        internal override void DisposeMVCObjectReferences()
        {
            base.DisposeMVCObjectReferences();

        }
        #endregion

        #region Configs
        internal override void PushConfig_Collections(string _configName)
        {
           base.PushConfig_Collections(_configName);
        }


        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();

        }

        /// <summary>
        /// AllSubMVCModels adds no models of its own, so there is nothing here to forward config
        /// calls to.
        /// </summary>
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
        }
        #endregion

        #region Config Deltas
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, ConfigDelta>> _configDeltas)
        {
        }
        #endregion

        new public GMNotes_Model Clone()
        {
            return base.Clone() as GMNotes_Model;
        }
    }

}
