/*
 * Stores one kerning pair as three serialisable ints, first, second and amount, in the same way as
 * the glyph model. Reads go through GetConfigProperty with the field as its second argument, and
 * guarded writes raise OnChange. Copy transfers fields with optional events, while
 * OverwriteWithModel records the changes instead. Controller and view wrappers are made on first
 * access and cached.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    [DataContract]
    public class GMKerningPair_Model : ModelBase
    {
        /// <summary>
        /// Backing fields that Copy and OverwriteWithModel read and write directly, bypassing the
        /// property guards.
        /// </summary>
        private int m_first;
        private int m_second;
        private int m_amount;

        #region MVC Config
        internal static MVCVersion LatestMVCVersion => MVCVersion.Parse("1.0");
        /// <summary>
        /// Creates and caches the controller on first access; GMFont_Controller.kerningPairs
        /// reaches each pair through this property.
        /// </summary>
        public GMKerningPair_Controller controller { get { if (m_controller == null) CreateController(); return m_controller as GMKerningPair_Controller; } }
        public GMKerningPair_View view { get { if (m_view == null) CreateView(); return m_view as GMKerningPair_View; } }
        public System.Type parentType { get { return typeof(ModelBase); } }
        public new ModelBase parent => this;

        #region Accessibles
        [DataMember]
        public int first
        {
            get { return (int)GetConfigProperty("first", m_first); }
            set
            {
                // Skips the write on a locked or deleted model, or when value equals the current
                // first, so setting 0 over 0 raises no OnChange.
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.first)))
                {
                    SetConfigProperty("first", value, ref m_first);
                    Throw_OnChange("first");
                }
            }
        }

        [DataMember]
        public int second
        {
            get { return (int)GetConfigProperty("second", m_second); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.second)))
                {
                    SetConfigProperty("second", value, ref m_second);
                    Throw_OnChange("second");
                }
            }
        }

        [DataMember]
        public int amount
        {
            get { return (int)GetConfigProperty("amount", m_amount); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && !(ComparePropertyValue(value, this.amount)))
                {
                    SetConfigProperty("amount", value, ref m_amount);
                    Throw_OnChange("amount");
                }
            }
        }
        #endregion
        #endregion

        #region Dependency List
        #endregion

        #region Constructors
        /// <summary>
        /// Only names the model and stamps the current version; the id and manager come from the
        /// base defaults.
        /// </summary>
        public GMKerningPair_Model()
        {
            m_modelName = "GMKerningPair";
            m_mvcversion = LatestMVCVersion;
        }

        public GMKerningPair_Model(System.Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
            m_modelName = "GMKerningPair";
            m_mvcversion = LatestMVCVersion;
        }

        #endregion

        #region Clone/Dispose/Copy
        public GMKerningPair_Model(System.Guid _id, ModelManager _pModelManager, GMKerningPair_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMKerningPair";
        }

        /// <summary>
        /// Copies each differing field after the base copy. Example: copying amount -2 onto a pair
        /// with amount 0 and equal first and second raises only "amount" when _sendEvents is true,
        /// and nothing when it is false.
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            //Cast to the object type
            base.Copy(_copyModel, _sendEvents);
            GMKerningPair_Model copyModel = _copyModel as GMKerningPair_Model;
            // A source of another type copies nothing beyond what the base handled.
            if (copyModel != null)
            {
                if (m_first != copyModel.m_first)
                {
                    m_first = copyModel.m_first;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("first");
                    }
                }
                if (m_second != copyModel.m_second)
                {
                    m_second = copyModel.m_second;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("second");
                    }
                }
                if (m_amount != copyModel.m_amount)
                {
                    m_amount = copyModel.m_amount;
                    //fire off event
                    if (_sendEvents)
                    {
                        Throw_OnChange("amount");
                    }
                }
            }
        }

        /// <summary>
        /// Works like Copy but without raising events: each differing field adds one
        /// ModelPropertyChange to _changeList, so a pair that differs in all three fields adds
        /// three entries.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            //Cast to the object type
            base.OverwriteWithModel(_copyModel, _changeList);
            GMKerningPair_Model copyModel = _copyModel as GMKerningPair_Model;
            if (copyModel != null)
            {
                if (m_first != copyModel.m_first)
                {
                    m_first = copyModel.m_first;
                    _changeList.Add(new ModelPropertyChange(this, "first"));
                }
                if (m_second != copyModel.m_second)
                {
                    m_second = copyModel.m_second;
                    _changeList.Add(new ModelPropertyChange(this, "second"));
                }
                if (m_amount != copyModel.m_amount)
                {
                    m_amount = copyModel.m_amount;
                    _changeList.Add(new ModelPropertyChange(this, "amount"));
                }
            }
        }

        public new GMKerningPair_Model Clone()
        {
            return (GMKerningPair_Model)base.Clone();
        }
        #endregion

        #region MVC - Generated by 'Build/GenerateMVCGetAllSubMVCModels'
        /// <inheritdoc />
        public override List<ModelBase> AllSubMVCModels()
        {
            // A kerning pair owns no sub-models, so the base list is returned unchanged.
            return base.AllSubMVCModels();
        }
        #endregion

        #region MVC - From ModelBase
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMKerningPair_Controller));
        }

        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMKerningPair_View));
        }

        /// <summary>
        /// Nothing to release here, since the pair holds only ints.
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

        internal override void PushConfig_Collections(string _configName)
        {
            //Do the base class functionality first
            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
        }

        /// <summary>
        /// No nested models, so there are no sub-model deltas to add.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, SolbeTec.MVC.ConfigDelta>> _configDeltas)
        {
        }
        #endregion //MVC
    }
}
