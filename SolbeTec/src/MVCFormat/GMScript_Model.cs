/*
 * Holds a script resource's two boolean flags, stores them through the base class's
 * config-property calls, and builds its controller and view on first use. The setters refuse
 * writes while the model is locked or deleted, and they raise a change event only when the value
 * differs. Copy and OverwriteWithModel instead assign the backing field directly, then either
 * raise an event or record the change in a list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Core;

namespace SolbeTec.MVCFormat
{
    #region Model

    [DataContract]
    public class GMScript_Model : GMResource_Model
    {
        /// <summary>
        /// Parsed anew on every read, and the new-model constructors store it in m_mvcversion.
        /// </summary>
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

        #region Construction
        public GMScript_Model() : base()
        {
            m_modelName = "GMScript";
            m_mvcversion = LatestMVCVersion;
            // The default comes from the current project's setting, so a new script in a DnD
            // project starts with IsDnD true.
            IsDnD = ResourceManager.ProjectController.IsDnDProject;
        }

        public GMScript_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
            m_modelName = "GMScript";
            m_mvcversion = LatestMVCVersion;
            IsDnD = ResourceManager.ProjectController.IsDnDProject;
        }

        /// <summary>
        /// Sets only the model name, leaving the version and the flag values to the base
        /// constructor that receives _cloneModel.
        /// </summary>
        public GMScript_Model(Guid _id, ModelManager _pModelManager, GMScript_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMScript";
        }
        #endregion Construction

        #region Properties

        /// <summary>
        /// Created lazily through CreateController on first access and reused after that.
        /// </summary>
        public GMScript_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMScript_Controller; } }
        public GMScript_View view { get { if (m_view == null) { CreateView(); } return m_view as GMScript_View; } }

        public Type parentType { get { return typeof(GMResource_Model); } }
        public GMResource_Model parent { get { return this; } }

        bool m_IsCompatibility = false;
        [DataMember]
        public bool IsCompatibility
        {
            get { return (bool)GetConfigProperty("IsCompatibility", m_IsCompatibility); }
            // Example: setting true when the value is already true fails the comparison check, so
            // SetConfigProperty and the change event are both skipped.
            set { if(m_locked == false && m_deleted == false) { if(!ComparePropertyValue(value, IsCompatibility)) { SetConfigProperty("IsCompatibility", value, ref m_IsCompatibility); Throw_OnChange("IsCompatibility"); } } }
        }

        bool m_IsDnD = false;
        [DataMember]
        public bool IsDnD
        {
            get { return (bool)GetConfigProperty("IsDnD", m_IsDnD); }
            set { if(m_locked == false && m_deleted == false) { if(!ComparePropertyValue(value, IsDnD)) { SetConfigProperty("IsDnD", value, ref m_IsDnD); Throw_OnChange("IsDnD"); } } }
        }

        #endregion Properties

        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

			GMScript_Model copyModel = _copyModel as GMScript_Model;
			if (copyModel != null)
			{
                // Assigns the backing field directly, so the lock and deleted state do not block
                // the copy. The event fires only when the value actually changed and _sendEvents
                // is true, and a model of another type gets just the base-class copy.
                if (m_IsDnD != copyModel.m_IsDnD) { m_IsDnD = copyModel.m_IsDnD; if (_sendEvents) { Throw_OnChange("IsDnD"); } }
            }
        }

        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

			GMScript_Model copyModel = _copyModel as GMScript_Model;
			if (copyModel != null)
			{
                // Uses the same comparison as Copy, but appends the change to _changeList instead
                // of raising an event.
                if (m_IsDnD != copyModel.m_IsDnD) { m_IsDnD = copyModel.m_IsDnD; _changeList.Add(new ModelPropertyChange(this, "IsDnD")); }
            }
        }

        #region MVC Functions
        public override List<ModelBase> AllSubMVCModels()
		{
			return base.AllSubMVCModels();
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMScript_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMScript_View)); }

		internal override void DeleteMVCObjectReferences() { base.DeleteMVCObjectReferences(); }

		internal override void DestroyMVCObjectReferences() { base.DestroyMVCObjectReferences(); }

        internal override void DisposeMVCObjectReferences() { base.DisposeMVCObjectReferences(); }

		internal override void PushConfig_Collections(string _configName) { base.PushConfig_Collections(_configName); }

		internal override void PopConfig_Collections() { base.PopConfig_Collections(); }

		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params) { }

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas) { }

        public new GMScript_Model Clone() { return (GMScript_Model)base.Clone(); }

        #endregion MVC Functions
    }

    #endregion Model
}
