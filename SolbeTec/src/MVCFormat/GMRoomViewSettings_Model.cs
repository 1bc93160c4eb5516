/*
 * Holds room view settings that can inherit from another model's view. While inheritViewSettings
 * is true and parentSettings is set, the getters of the three flags return the parent's values,
 * and the parent's change events are re-raised here. Any path that turns inheritance off first
 * runs CopyParent, so the own fields keep the parent's values. Copy and OverwriteWithModel write
 * the backing fields directly, bypassing the setters.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Inspector;

#pragma warning disable 162, 219, 414

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMRoomViewSettings_Model : ModelBase
	{
		private GMRoomViewSettings_View m_parentSettings;
		/// <summary>
		/// Clearing the link while inheriting runs CopyParent before the old parent is dropped, so
		/// the effective values survive. Example: with the parent's enableViews true and
		/// m_enableViews false, setting null copies true in, and enableViews still reads true.
		/// Handlers move from the old parent to the new one. Because m_inheritViewSettings starts
		/// true, giving a fresh model a parent copies that parent's values at once.
		/// </summary>
		public SolbeTec.MVCFormat.GMRoomViewSettings_View parentSettings { get { return m_parentSettings; } set { if (!m_locked && !m_deleted) { if (!ComparePropertyValue(value, parentSettings)) { if ((value == null) && (parentSettings != null)) { if (inheritViewSettings == true) { CopyParent(); } inheritViewSettings = false; } if (m_parentSettings != null) { m_parentSettings.OnChange -= parentSettingsChanged; m_parentSettings.OnDelete -= parentSettingsDeleted; } m_parentSettings = value; if (m_parentSettings != null) { m_parentSettings.OnChange += parentSettingsChanged; m_parentSettings.OnDelete += parentSettingsDeleted; } Dirty = true; Throw_OnChange("parentSettings"); if (inheritViewSettings == true) { CopyParent(); } } } } }

		/// <summary>
		/// Inherited getters return the parent's values, so a parent change is re-raised under the
		/// same name and marks this model dirty only while inheriting. The prefixed event fires
		/// either way, so a parent enableViews change yields both enableViews and
		/// parentSettings.enableViews.
		/// </summary>
		private void parentSettingsChanged(object _sender, string _property)
		{
			if (!m_deleted)
			{
				if (inheritViewSettings) { Throw_OnChange(_property); Dirty = true; }
				Throw_OnChange("parentSettings." + _property);
			}
		}

		/// <summary>
		/// Goes through the setter, so inherited values are copied in first. If this model is
		/// locked or deleted, the setter ignores the call and the link stays.
		/// </summary>
		private void parentSettingsDeleted(object _sender)
		{
			parentSettings = null;
		}

		/// <summary>
		/// Defaults to true, so a model that is given a parent inherits until told otherwise.
		/// </summary>
		private Boolean m_inheritViewSettings = true;
		/// <summary>
		/// Reads false with no parent, whatever is stored. Disabling runs CopyParent while the flag
		/// is still true, and enabling runs it after the flag is stored. While an undo action is
		/// being created, a handler is queued that sets the flag back to true. It runs when that
		/// action's undo completes for a disable, or when its redo completes for an enable.
		/// </summary>
		[DataMember]
		public Boolean inheritViewSettings { get { if (parentSettings == null) { return false; } return (Boolean)this.GetConfigProperty("inheritViewSettings", m_inheritViewSettings); } set { if (!m_locked && !m_deleted) { if (!ComparePropertyValue(value, inheritViewSettings)) { var _disable = (inheritViewSettings == true) && (value == false); var _enable = (inheritViewSettings == false) && (value == true); if (_disable) { var _undoAction = UndoManager.CurrentAction; if ((_undoAction != null) && (_undoAction.ActionState == eUndoActionState.Creating)) { _undoAction.OnUndoActionComplete += (() => { inheritViewSettings = true; }); } CopyParent(); } this.SetConfigProperty("inheritViewSettings", value, ref m_inheritViewSettings); Throw_OnChange("inheritViewSettings"); if (_enable) { var _undoAction = UndoManager.CurrentAction; if ((_undoAction != null) && (_undoAction.ActionState == eUndoActionState.Creating)) { _undoAction.OnRedoActionComplete += (() => { inheritViewSettings = true; }); } CopyParent(); } } } } }


		private Boolean m_enableViews = false;
		/// <summary>
		/// The comparison uses the effective value, so writing the value the parent already has
		/// leaves inheritance on. A different value ends inheritance first, which copies all three
		/// parent values in. Example: with the parent's clearDisplayBuffer false, setting
		/// enableViews true leaves clearDisplayBuffer false.
		/// </summary>
		[DataMember]
		public Boolean enableViews { get { if ((inheritViewSettings == true) && (parentSettings != null)) { return parentSettings.enableViews; } return (Boolean)this.GetConfigProperty("enableViews", m_enableViews); } set { if (!m_locked && !m_deleted) { if (!ComparePropertyValue(value, enableViews)) { if (inheritViewSettings == true) { inheritViewSettings = false; } this.SetConfigProperty("enableViews", value, ref m_enableViews); Throw_OnChange("enableViews"); } } } }

		private Boolean m_clearViewBackground = false;
		[DataMember]
		public Boolean clearViewBackground { get { if ((inheritViewSettings == true) && (parentSettings != null)) { return parentSettings.clearViewBackground; } return (Boolean)this.GetConfigProperty("clearViewBackground", m_clearViewBackground); } set { if (!m_locked && !m_deleted) { if (!ComparePropertyValue(value, clearViewBackground)) { if (inheritViewSettings == true) { inheritViewSettings = false; } this.SetConfigProperty("clearViewBackground", value, ref m_clearViewBackground); Throw_OnChange("clearViewBackground"); } } } }

		private Boolean m_clearDisplayBuffer = true;
		[DataMember]
		public Boolean clearDisplayBuffer { get { if ((inheritViewSettings == true) && (parentSettings != null)) { return parentSettings.clearDisplayBuffer; } return (Boolean)this.GetConfigProperty("clearDisplayBuffer", m_clearDisplayBuffer); } set { if (!m_locked && !m_deleted) { if (!ComparePropertyValue(value, clearDisplayBuffer)) { if (inheritViewSettings == true) { inheritViewSettings = false; } this.SetConfigProperty("clearDisplayBuffer", value, ref m_clearDisplayBuffer); Throw_OnChange("clearDisplayBuffer"); } } } }
		/// <summary>
		/// Stamped on new models by the two constructors that do not clone.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Created on first access through CreateAccess and cached in m_controller.
		/// </summary>
		public new GMRoomViewSettings_Controller controller { get { if (m_controller == null) CreateController(); return m_controller as GMRoomViewSettings_Controller; } }
		public new GMRoomViewSettings_View view { get { if (m_view == null) CreateView(); return m_view as GMRoomViewSettings_View; } }

		public Type parentType { get { return typeof(ModelBase); } }
		public ModelBase parent { get { return this as ModelBase; } }

		public GMRoomViewSettings_Model()
		{
			m_modelName = "GMRoomViewSettings";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRoomViewSettings_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMRoomViewSettings";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Copying from _cloneModel is left to the base constructor; only the model name is set
		/// here.
		/// </summary>
		public GMRoomViewSettings_Model(System.Guid _id, ModelManager _pModelManager, GMRoomViewSettings_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRoomViewSettings";
		}

		/// <summary>
		/// Writes the fields directly, skipping lock, undo and inheritance handling. It raises an
		/// event only for a field that differed, and only when _sendEvents is true. Null or another
		/// model type leaves these fields untouched.
		/// </summary>
		public override void Copy(ModelBase _copyModel, Boolean _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			var _model = _copyModel as GMRoomViewSettings_Model;
			if (_model != null)
			{
				if (m_inheritViewSettings != _model.m_inheritViewSettings) { m_inheritViewSettings = _model.m_inheritViewSettings; if (_sendEvents) { Throw_OnChange("inheritViewSettings"); } }
				if (m_enableViews != _model.m_enableViews) { m_enableViews = _model.m_enableViews; if (_sendEvents) { Throw_OnChange("enableViews"); } }
				if (m_clearViewBackground != _model.m_clearViewBackground) { m_clearViewBackground = _model.m_clearViewBackground; if (_sendEvents) { Throw_OnChange("clearViewBackground"); } }
				if (m_clearDisplayBuffer != _model.m_clearDisplayBuffer) { m_clearDisplayBuffer = _model.m_clearDisplayBuffer; if (_sendEvents) { Throw_OnChange("clearDisplayBuffer"); } }
			}
		}

		/// <summary>
		/// Reads through the parent's getters, so a parent that itself inherits passes on its own
		/// parent's values. Does nothing without a parent or while not inheriting.
		/// </summary>
		public override void CopyParent(Boolean _sendEvents = true)
		{
			base.CopyParent(_sendEvents);
			if ((parentSettings != null) && inheritViewSettings)
			{
				if (m_enableViews != parentSettings.enableViews) { m_enableViews = parentSettings.enableViews; if (_sendEvents) { Throw_OnChange("enableViews"); } }
				if (m_clearViewBackground != parentSettings.clearViewBackground) { m_clearViewBackground = parentSettings.clearViewBackground; if (_sendEvents) { Throw_OnChange("clearViewBackground"); } }
				if (m_clearDisplayBuffer != parentSettings.clearDisplayBuffer) { m_clearDisplayBuffer = parentSettings.clearDisplayBuffer; if (_sendEvents) { Throw_OnChange("clearDisplayBuffer"); } }
			}
		}

		/// <summary>
		/// Does the same field copy as Copy, but records each differing field in _changeList
		/// instead of raising an event.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			var _model = _copyModel as GMRoomViewSettings_Model;
			if (_model != null)
			{
				if (m_inheritViewSettings != _model.m_inheritViewSettings) { m_inheritViewSettings = _model.m_inheritViewSettings; _changeList.Add(new ModelPropertyChange(this, "inheritViewSettings")); }
				if (m_enableViews != _model.m_enableViews) { m_enableViews = _model.m_enableViews; _changeList.Add(new ModelPropertyChange(this, "enableViews")); }
				if (m_clearViewBackground != _model.m_clearViewBackground) { m_clearViewBackground = _model.m_clearViewBackground; _changeList.Add(new ModelPropertyChange(this, "clearViewBackground")); }
				if (m_clearDisplayBuffer != _model.m_clearDisplayBuffer) { m_clearDisplayBuffer = _model.m_clearDisplayBuffer; _changeList.Add(new ModelPropertyChange(this, "clearDisplayBuffer")); }
			}
		}

		/// <summary>
		/// Adds no sub-models to the base list.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			return base.AllSubMVCModels();
		}

		protected override void CreateController()
		{
			m_controller = (GMRoomViewSettings_Controller)CreateAccess(typeof(GMRoomViewSettings_Controller));
		}

		protected override void CreateView()
		{
			m_view = (GMRoomViewSettings_View)CreateAccess(typeof(GMRoomViewSettings_View));
		}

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
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string,Dictionary<Guid,ConfigDelta>> _configDeltas)
		{
		}

		public GMRoomViewSettings_Model Clone()
		{
			return (GMRoomViewSettings_Model)base.Clone();
		}
	}
}
