/*
 * Holds five texture group settings in backing fields, and reads and writes them through
 * GetConfigProperty and SetConfigProperty keyed by property name. A setter does nothing while the
 * model is locked or deleted, or when the new value equals the current one. Otherwise it stores
 * the value and raises a change event named after the property. Copy and OverwriteWithModel bring
 * the same fields over from another model of this type once the base class has copied its own: the
 * first raises events, and the second records each change in a list. The controller and view are
 * built on first access.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region Model

	/// <summary>
	/// Data of a GMTextureGroup: the values its controller (GMTextureGroup_Controller) edits and its view
	/// (GMTextureGroup_View) shows.
	/// </summary>
	[DataContract]
	public class GMTextureGroup_Model : GMBaseGroup_Model
	{
		/// <summary>
		/// Parses "1.0" afresh on every read; the two non-clone constructors stamp this value into
		/// m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private bool m_scaled;
		private bool m_autocrop;
		private int m_border;
		private Guid m_groupParent;
		private int m_mipsToGenerate;

		/// <summary>
		/// Built lazily: the first read calls CreateController, which makes a
		/// GMTextureGroup_Controller through CreateAccess, and later reads reuse m_controller.
		/// </summary>
		public new GMTextureGroup_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMTextureGroup_Controller; } }
		public new GMTextureGroup_View view { get { if (m_view == null) { CreateView(); } return m_view as GMTextureGroup_View; } }

		public new Type parentType { get { return typeof(GMBaseGroup_Model); } }
		public new GMBaseGroup_Model parent { get { return this; } }

		#region Construction
		public GMTextureGroup_Model() : base()
		{
			// Assigned after the base constructor has run, so it replaces any name the base class
			// set.
			m_modelName = "GMTextureGroup";
			m_mvcversion = LatestMVCVersion;
		}

		public GMTextureGroup_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMTextureGroup";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Does not set m_mvcversion, so a clone keeps whatever value the base constructor leaves.
		/// </summary>
		public GMTextureGroup_Model(Guid _id, ModelManager _pModelManager, GMTextureGroup_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMTextureGroup";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public bool scaled
		{
			// The cast unboxes the object returned and throws InvalidCastException if the stored
			// value is not a bool.
			get { return (bool)GetConfigProperty("scaled", m_scaled); }
			// The locked and deleted checks come before the comparison, which reads the current
			// value through the getter. For example, if scaled is already true, setting true calls
			// neither SetConfigProperty nor Throw_OnChange. Setting false stores the new value and
			// then raises "scaled".
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, scaled)) { SetConfigProperty("scaled", value, ref m_scaled); Throw_OnChange("scaled"); } }
		}

		[DataMember]
		public bool autocrop
		{
			get { return (bool)GetConfigProperty("autocrop", m_autocrop); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, autocrop)) { SetConfigProperty("autocrop", value, ref m_autocrop); Throw_OnChange("autocrop"); } }
		}

		[DataMember]
		public int border
		{
			get { return (int)GetConfigProperty("border", m_border); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, border)) { SetConfigProperty("border", value, ref m_border); Throw_OnChange("border"); } }
		}

		[DataMember]
		public Guid groupParent
		{
			get { return (Guid)GetConfigProperty("groupParent", m_groupParent); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, groupParent)) { SetConfigProperty("groupParent", value, ref m_groupParent); Throw_OnChange("groupParent"); } }
		}

		[DataMember]
		public int mipsToGenerate
		{
			get { return (int)GetConfigProperty("mipsToGenerate", m_mipsToGenerate); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, mipsToGenerate)) { SetConfigProperty("mipsToGenerate", value, ref m_mipsToGenerate); Throw_OnChange("mipsToGenerate"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Runs base.Copy first and then assigns the fields directly, skipping the setters, so the
		/// locked, deleted and config handling does not apply here. A change event is raised only
		/// for fields that differed, and only when _sendEvents is true. If the source is of another
		/// type, these fields stay as they are.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMTextureGroup_Model copyModel = _copyModel as GMTextureGroup_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_scaled, copyModel.m_scaled)) { m_scaled = copyModel.m_scaled; if (_sendEvents) { Throw_OnChange("scaled"); } }
				if (!ComparePropertyValue(m_autocrop, copyModel.m_autocrop)) { m_autocrop = copyModel.m_autocrop; if (_sendEvents) { Throw_OnChange("autocrop"); } }
				if (!ComparePropertyValue(m_border, copyModel.m_border)) { m_border = copyModel.m_border; if (_sendEvents) { Throw_OnChange("border"); } }
				if (!ComparePropertyValue(m_groupParent, copyModel.m_groupParent)) { m_groupParent = copyModel.m_groupParent; if (_sendEvents) { Throw_OnChange("groupParent"); } }
				if (!ComparePropertyValue(m_mipsToGenerate, copyModel.m_mipsToGenerate)) { m_mipsToGenerate = copyModel.m_mipsToGenerate; if (_sendEvents) { Throw_OnChange("mipsToGenerate"); } }
			}
		}

		/// <summary>
		/// Performs the same direct field transfer as Copy, but instead of raising events it
		/// appends one ModelPropertyChange per differing field to _changeList, after the entries
		/// the base class added. The list must not be null when the source is of this type.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMTextureGroup_Model copyModel = _copyModel as GMTextureGroup_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_scaled, copyModel.m_scaled)) { m_scaled = copyModel.m_scaled; _changeList.Add(new ModelPropertyChange(this, "scaled")); }
				if (!ComparePropertyValue(m_autocrop, copyModel.m_autocrop)) { m_autocrop = copyModel.m_autocrop; _changeList.Add(new ModelPropertyChange(this, "autocrop")); }
				if (!ComparePropertyValue(m_border, copyModel.m_border)) { m_border = copyModel.m_border; _changeList.Add(new ModelPropertyChange(this, "border")); }
				if (!ComparePropertyValue(m_groupParent, copyModel.m_groupParent)) { m_groupParent = copyModel.m_groupParent; _changeList.Add(new ModelPropertyChange(this, "groupParent")); }
				if (!ComparePropertyValue(m_mipsToGenerate, copyModel.m_mipsToGenerate)) { m_mipsToGenerate = copyModel.m_mipsToGenerate; _changeList.Add(new ModelPropertyChange(this, "mipsToGenerate")); }
			}
		}

		/// <summary>
		/// Adds nothing to the base list, because this model owns no sub-models of its own.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMTextureGroup_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMTextureGroup_View)); }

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

		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Left empty, together with AddSubMVCDeltas, so this model contributes no per-config work
		/// or deltas of its own.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// The typed cast returns null if base.Clone returns null, and throws if it returns another
		/// type.
		/// </summary>
		public new GMTextureGroup_Model Clone() { return (GMTextureGroup_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
