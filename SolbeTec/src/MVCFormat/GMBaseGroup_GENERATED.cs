/*
 * Keeps a group's name and its target platforms as config-aware model state, and pairs that state
 * with a controller for edits and a read-only view. The model reads and writes both values through
 * GetConfigProperty/SetConfigProperty and raises a change notice after each real change. Writes
 * that would change nothing, or that hit a locked or deleted model, are ignored. The controller
 * validates groupName before passing it to the model, and the view only reads. Both are built
 * lazily the first time the model's controller or view property is read. Copy and
 * OverwriteWithModel copy the backing fields directly and differ only in how they report changes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Reflection;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    #region Model
    /// <summary>
    /// Model side of the group, with two configurable properties and no sub-models.
    /// </summary>
    [DataContract]
    public class GMBaseGroup_Model : ModelBase
    {
        #region YOYOGENERATE

        // * This version number is used to gate features in the model created via the MVCGenerator tool when it sees the models for a previous version.
        // * Behavior can then change based on what version of the model was deserialised.
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

        #region Properties

        [DataMember]
        public string groupName
        {
			get
			{
				// Reads through the config layer by name and passes the backing field along with
				// it; the cast assumes the result is a string or null.
				return (string)GetConfigProperty("groupName", m_groupName);
			}
			set
			{
				// Compares against the getter, so the check uses the config-resolved value; an
				// equal value causes no store and no event.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, groupName))
				{
					SetConfigProperty<string>("groupName", value, ref m_groupName);
					// Raised only after the store, so listeners that read groupName see the new
					// value.
					Throw_OnChange("groupName");
				}
			}
        }
        [DataMember]
        public eTargetPlatforms targets
        {
			get
			{
				// Same pattern as groupName; the cast unboxes the stored object back to the enum.
				return (eTargetPlatforms)GetConfigProperty("targets", m_targets);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, targets))
				{
					SetConfigProperty<eTargetPlatforms>("targets", value, ref m_targets);
					Throw_OnChange("targets");
				}
			}
        }

		/// <summary>
		/// Defaults for a newly built model; Copy and OverwriteWithModel compare these fields, not
		/// the config-resolved values.
		/// </summary>
		private string m_groupName = "Default";
        private eTargetPlatforms m_targets = eTargetPlatforms.All;

        #endregion

        #region Views/Controllers

        public GMBaseGroup_Controller controller
        {
			get
			{
				// Lazy creation: CreateController fills m_controller on first access, and later
				// reads reuse that instance.
				if (m_controller == null)
				{
					CreateController();
				}
				// The as-cast yields null if m_controller holds some other type.
				return m_controller as GMBaseGroup_Controller;
			}
        }
        public GMBaseGroup_View view
        {
			get
			{
				if (m_view == null)
				{
					CreateView();
				}
				return m_view as GMBaseGroup_View;
			}
        }

        #endregion

        #region Inheritance

        public System.Type parentType { get { return typeof(ModelBase); } }
        public ModelBase parent
        {
			get
			{
			// Returns the same instance; parentType only reports the base class.
			return this;
			}
        }

        #endregion

        #region Construction Destruction

        #region Constructors

        public GMBaseGroup_Model()
            : base()
        {
            m_modelName = "GMBaseGroup";
            // A model built in code always starts at the latest version; only deserialised models
            // can carry an older one.
            m_mvcversion = LatestMVCVersion;

        }

        public GMBaseGroup_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
            m_modelName = "GMBaseGroup";

            //Aways set current version when constructed by c#, only when deserialised do we care about loaded models being a previous version.
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Clone constructor; m_mvcversion is not assigned here.
        /// </summary>
        public GMBaseGroup_Model(Guid _id, ModelManager _pModelManager, GMBaseGroup_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMBaseGroup";

        }

        /// <summary>
        /// Runs the base copy first, then assigns the fields directly, bypassing the setters' lock,
        /// deleted and config handling. Events fire only for fields that differed and only when
        /// _sendEvents is true. For example, a source with the same name but other targets fires
        /// only "targets".
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

            // Null when the source is not a GMBaseGroup_Model, in which case only the base part is
            // copied.
            GMBaseGroup_Model copyModel = _copyModel as GMBaseGroup_Model;
            if (copyModel != null)
            {
				if (m_groupName != copyModel.m_groupName)
				{
					m_groupName = copyModel.m_groupName;
					if (_sendEvents)
					{
						Throw_OnChange("groupName");
					}
				}
				if (m_targets != copyModel.m_targets)
				{
					m_targets = copyModel.m_targets;
					if (_sendEvents)
					{
						Throw_OnChange("targets");
					}
				}
            }
        }
        /// <summary>
        /// Same field copy as Copy, but each real change is added to the caller's _changeList
        /// instead of raising an event. The list must be non-null whenever a field differs.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            GMBaseGroup_Model copyModel = _copyModel as GMBaseGroup_Model;
            if (copyModel != null)
            {
                if (m_groupName != copyModel.m_groupName)
				{
					m_groupName = copyModel.m_groupName;
					_changeList.Add(new ModelPropertyChange(this, "groupName"));
				}
				if (m_targets != copyModel.m_targets)
				{
					m_targets = copyModel.m_targets;
					_changeList.Add(new ModelPropertyChange(this, "targets"));
				}
            }
        }
        #endregion

        public override List<ModelBase> AllSubMVCModels()
        {

            // This model adds no sub-models, so the base list is returned unchanged.
            List<ModelBase> models = base.AllSubMVCModels();

            return models;
        }
        protected override void CreateController()
        {
            m_controller = CreateAccess(typeof(GMBaseGroup_Controller));
        }
        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMBaseGroup_View));
        }
        /// <summary>
        /// Nothing to clear, since the model holds no sub-object references.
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
        /// No collections of its own, so it only forwards the config name to the base.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {

            base.PushConfig_Collections(_configName);
        }
        internal override void PopConfig_Collections()
        {

            base.PopConfig_Collections();
        }

        #endregion

        #region MVC Config State

        /// <summary>
        /// No sub-MVC objects, so there is nothing to apply per config or to add as deltas.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {

        }
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
        }

        #endregion

        #region CLONING

        public GMBaseGroup_Model Clone()
        {
            // The cast throws InvalidCastException if base.Clone returns an object of another
            // type.
            return (GMBaseGroup_Model)base.Clone();
        }
        #endregion

        #region Config

        internal override bool SupportsConfigs()
        {
            return true;
        }
        /// <summary>
        /// Every property accepts per-config values, whatever its name.
        /// </summary>
        protected override bool IsPropConfigurable(string _name)
        {
            return true;
        }

        #endregion

        #endregion
    }

    #endregion

    [Inspectable("GMBaseGroup", null, 249, IsLocalised = false)]
    public class GMBaseGroup_Controller : ControllerBase
    {
        #region YOYOGENERATE

        #region Model
        /// <summary>
        /// Null if m_pObject is not a GMBaseGroup_Model; the accessors below would then throw a
        /// NullReferenceException.
        /// </summary>
        private GMBaseGroup_Model objectModel { get { return m_pObject as GMBaseGroup_Model; } }
        internal override Type ModelType { get { return typeof(GMBaseGroup_Model); } }

        #endregion

        #region View
        public GMBaseGroup_View view { get { return m_pObject.view as GMBaseGroup_View; } }


        #endregion

        #region Inheritance

        public System.Type parentType { get { return typeof(ControllerBase); } }
        public ControllerBase parent
        {
			get
			{
			return this;
			}
        }

        #endregion


        #region Properties

        #region groupName

        [LocalisedStringLength(1, 50, LocaliseErrorMessage = "Validate_NameLength")]
        [LocalisedValidGroupName(LocaliseErrorMessage = "Validate_NameLength")]
        [LocalisedUniqueResourceName(LocaliseErrorMessage = "Validate_UniqueName")]
        [Inspectable("groupName", "Inspector_Tooltip_groupName", 281, IsLocalised = false)]
        public string groupName
        {
            get
            {
                return objectModel.groupName;
            }
            set
            {
                // Because of &&, validation runs only when the model is unlocked. A value that
                // fails validation is dropped without an error here, and the model setter then
                // applies its own lock, deleted and equality checks.
                if (!objectModel.locked && Validation.Validate<string>(value, GetType().GetProperty("groupName"), m_pObject, true))
                {
                    objectModel.groupName = value;
                }
            }
        }

        #endregion

        #region targets

        [Inspectable("targets", "Inspector_Tooltip_targets", 291, IsLocalised = false)]
        public eTargetPlatforms targets
        {
            get
            {
                return objectModel.targets;
            }
            set
            {
                // Unlike groupName, targets is not validated; only the lock is checked.
                if (!objectModel.locked)
                {
               		 objectModel.targets = value;
                }
            }
        }

        #endregion

        #endregion

        #region Construction Destruction

        public GMBaseGroup_Controller(GMBaseGroup_Model _model) : base(_model)
        {
        }
        #endregion

        #region CLONING
        public GMBaseGroup_Controller Clone()
        {
            return (GMBaseGroup_Controller)base.Clone();
        }

        #endregion

        #region Config
        internal override bool SupportsConfigs()
        {
            // Delegates to the model, which returns true.
            return objectModel.SupportsConfigs();
        }
        #endregion

        #endregion
    }
    #region View
    public class GMBaseGroup_View : ViewBase
    {
        #region YOYOGENERATE

        #region Model
        private GMBaseGroup_Model objectModel { get { return m_pObject as GMBaseGroup_Model; } }
        internal override Type ModelType { get { return typeof(GMBaseGroup_Model); } }

        #endregion

        #region Inheritance

        public System.Type parentType { get { return typeof(ViewBase); } }
        public ViewBase parent
        {
			get
			{
			return this;
			}
        }

        #endregion


        /// <summary>
        /// Read-only mirrors of the model's config-resolved values.
        /// </summary>
        public string groupName { get { return objectModel.groupName; } }
        public eTargetPlatforms targets { get { return objectModel.targets; } }

        #region Construction Destruction

        public GMBaseGroup_View(GMBaseGroup_Model _model)
            : base(_model)
        {
        }

        public GMBaseGroup_View Clone()
        {
            return (GMBaseGroup_View)base.Clone();
        }

        internal override bool SupportsConfigs()
        {
            // Mirrors the controller by asking the model.
            return objectModel.SupportsConfigs();
        }
        #endregion

        #endregion


    }
    #endregion
}
