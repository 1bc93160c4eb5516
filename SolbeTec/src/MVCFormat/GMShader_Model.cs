/*
 * Holds the persisted state of a shader resource, its shader language type, and creates the
 * matching controller and view on first request. Assigning type goes through the config property
 * helpers and raises a "type" change event. Copy and OverwriteWithModel instead take the backing
 * field straight from another model and report the change as an event or as a change-list entry.
 * FixDeprecatedValues upgrades the retired HLSL9 setting, and AddShaderTypeMenu builds the
 * check-box submenu that the controller and view forward to.
 */
using SolbeTec.Resources;
using SolbeTec.MVC;
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// ModelBase code for GMShader
    /// </summary>
    [DataContract]
    public class GMShader_Model : GMResource_Model {
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }


        /// <summary>
        /// The first read calls CreateController, which stores the result in m_controller, so later
        /// reads return that same instance.
        /// </summary>
        public new GMShader_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMShader_Controller; } }
        public new GMShader_View view { get { if (m_view == null) { CreateView(); } return m_view as GMShader_View; } }



        /// <summary>
        /// The type of the parent Model
        /// </summary>
        public Type parentType { get { return typeof(GMResource_Model); } }

        /// <summary>
        /// The reference to the parent Model
        /// </summary>
        public GMResource_Model parent { get { return this; } }

        [DataMember]
        public eShaderType type
        {
            // Reads through GetConfigProperty, passing the stored m_type along with the property
            // name.
            get { return (eShaderType)GetConfigProperty("type", (object)m_type); }
            // Does nothing when the model is locked or deleted, or when the value equals the
            // current one, so a no-op assignment raises no change event.
            set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, type)) { this.SetConfigProperty<eShaderType>("type", value, ref m_type); Throw_OnChange("type"); } }
        } eShaderType m_type = eShaderType.GLSLES;

        public GMShader_Model()
            : base()
        {
            m_modelName = "GMShader";
            m_mvcversion = LatestMVCVersion;
        }
        public GMShader_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            m_modelName = "GMShader";
            m_mvcversion = LatestMVCVersion;
        }

        public GMShader_Model(Guid _id, ModelManager _pModelManager, GMShader_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMShader";
        }

        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);
            GMShader_Model copyModel = _copyModel as GMShader_Model;
            if (copyModel != null)
            {
                // Assigns the backing field directly, bypassing the setter's lock and deleted
                // checks. It raises the change event only when the value differed and _sendEvents
                // is true.
                if (m_type != copyModel.m_type) { m_type = copyModel.m_type; if (_sendEvents) { Throw_OnChange("type"); } }
            }
        }

        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);
            GMShader_Model copyModel = _copyModel as GMShader_Model;
            if (copyModel != null)
            {
                // Uses the same comparison as Copy, but records the change in _changeList for the
                // caller instead of raising an event.
                if (m_type != copyModel.m_type) { m_type = copyModel.m_type; _changeList.Add(new ModelPropertyChange(this, "type")); }
            }
        }

        /// <inheritdoc/>
        public override List<ModelBase> AllSubMVCModels()
        {
            var subModels = base.AllSubMVCModels();
            return subModels;
        }

        protected override void CreateController()
        { m_controller = CreateAccess(typeof(GMShader_Controller)); }

        protected override void CreateView()
        { m_view = CreateAccess(typeof(GMShader_View)); }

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

        internal override void PushConfig_Collections(String _configName)
        {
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

        public override void FixDeprecatedValues() {
            // HLSL9 becomes HLSL11. The assignment goes through the guarded setter, so a locked or
            // deleted model keeps HLSL9.
            if (type == eShaderType.HLSL9) { type = eShaderType.HLSL11; }
            base.FixDeprecatedValues();
        }


        public new GMShader_Model Clone()
        {
            return (GMShader_Model)base.Clone();
        }

        public MenuEntry AddShaderTypeMenu(ContextMenu _menu, Action<eShaderType> _setCallback)
        {
            // The current type's name is compared with each entry's name to decide which box
            // starts checked.
            string type_str = type.ToString();
            var typeMenu = new ContextMenu();
            // Starts null and is assigned only after the loop. The lambdas capture the variable
            // itself, so clicks made after this method returns see _setCallback.
            Action<eShaderType> changedCallback = null;
            foreach (eShaderType val in Enum.GetValues(typeof(eShaderType))) {
                // None and HLSL9 are never offered, and PSSL appears only when the user's licence
                // passes the IsLicensedFor check.
                if ((val == eShaderType.None) || (val == eShaderType.HLSL9)) { continue; }
                if ((val == eShaderType.PSSL) && (!IDE.UserManager.Instance.License.IsLicensedFor("ps4"))) { continue; }
                string type_name = val.ToString();
                typeMenu.AddLocalisedCheckBoxEntry("ShaderType_" + type_name, (type_str == type_name), (bool _value) => {
                    // Only checking a box acts, not unchecking it. It assigns type through the
                    // guarded setter, then passes the chosen value to the callback even if the
                    // setter ignored it.
                    if (_value) { type = val; if (changedCallback != null) { changedCallback(val); } }
                });
            }

            changedCallback = _setCallback;
            return _menu.AddLocalisedSubMenuEntry("Shader_ChangeShaderType", typeMenu);
        }
    }
}
