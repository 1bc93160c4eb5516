/*
 * Default options model that owns one options sub-model for each build target, plus main and
 * analytics entries. It forwards every MVC lifecycle step to each non-null child in one fixed
 * field order: copy, overwrite, sub-model listing, delete/destroy/dispose, config deltas, dirty
 * tracking, registration and finalise. Most of these run the children before the base call.
 * CreateDefaultOptions fills in missing children through the ModelManager. Adding a target means
 * adding a field, a property and one line in every forwarding method, with the same property-name
 * string throughout.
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
	/// Data of a GMDefaultOptions: the values its controller (GMDefaultOptions_Controller) edits and its view
	/// (GMDefaultOptions_View) shows.
	/// </summary>
	[DataContract]
	public class GMDefaultOptions_Model : GMOptionsBase_Model
	{
		/// <summary>
		/// Hides the base version with new; only the two non-clone constructors copy it into
		/// m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Each child field may be null until CreateDefaultOptions, a setter or Copy fills it,
		/// which is why every forwarding method tests for null before touching it.
		/// </summary>
		private GMAmazonFireOptions_Model m_amazonfire;
		private GMAnalyticsOptions_Model m_analytics;
		private GMAndroidOptions_Model m_android;
		private GMHtml5Options_Model m_html5;
		private GMiOSOptions_Model m_ios;
		private GMLinuxOptions_Model m_linux;
		private GMMacOptions_Model m_mac;
		private GMMainOptions_Model m_main;
		private GMPS3Options_Model m_ps3;
		private GMPS4Options_Model m_ps4;
		private GMPSVitaOptions_Model m_psvita;
		private GMtvOSOptions_Model m_tvos;
		private GMWindowsOptions_Model m_windows;
		private GMXboxSeriesXSOptions_Model m_xboxseriesxs;
		private GMWasmOptions_Model m_wasm;

		/// <summary>
		/// Built on first read via CreateController; the as cast gives null instead of throwing if
		/// m_controller is of another type.
		/// </summary>
		public new GMDefaultOptions_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMDefaultOptions_Controller; } }
		public new GMDefaultOptions_View view { get { if (m_view == null) { CreateView(); } return m_view as GMDefaultOptions_View; } }

		public new Type parentType { get { return typeof(GMOptionsBase_Model); } }
		/// <summary>
		/// Returns this object typed as the base model, not a separate parent instance.
		/// </summary>
		public new GMOptionsBase_Model parent { get { return this; } }

		#region Construction
		public GMDefaultOptions_Model() : base()
		{
			m_modelName = "GMDefaultOptions";
			m_mvcversion = LatestMVCVersion;
		}

		public GMDefaultOptions_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMDefaultOptions";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Unlike the other constructors, this one does not set m_mvcversion, so the value is
		/// whatever the base clone constructor leaves.
		/// </summary>
		public GMDefaultOptions_Model(Guid _id, ModelManager _pModelManager, GMDefaultOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMDefaultOptions";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// All fifteen properties follow this pattern: the getter hands its name and backing field
		/// to GetConfigProperty, and the setter is ignored when the model is locked or deleted or
		/// when ComparePropertyValue finds the value equal to the current one. The name string also
		/// serves as the event name, so it must match the one used in Copy and OverwriteWithModel.
		/// </summary>
		[DataMember]
		public GMAmazonFireOptions_Model amazonfire
		{
			get { return (GMAmazonFireOptions_Model)GetConfigProperty("amazonfire", m_amazonfire); }
			// The equality test is made against the getter's result rather than m_amazonfire, so
			// what counts as unchanged is decided by GetConfigProperty's answer.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, amazonfire)) { SetConfigProperty("amazonfire", value, ref m_amazonfire); Throw_OnChange("amazonfire"); } }
		}

		[DataMember]
		public GMAnalyticsOptions_Model analytics
		{
			get { return (GMAnalyticsOptions_Model)GetConfigProperty("analytics", m_analytics); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, analytics)) { SetConfigProperty("analytics", value, ref m_analytics); Throw_OnChange("analytics"); } }
		}

		[DataMember]
		public GMAndroidOptions_Model android
		{
			get { return (GMAndroidOptions_Model)GetConfigProperty("android", m_android); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, android)) { SetConfigProperty("android", value, ref m_android); Throw_OnChange("android"); } }
		}

		[DataMember]
		public GMHtml5Options_Model html5
		{
			get { return (GMHtml5Options_Model)GetConfigProperty("html5", m_html5); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, html5)) { SetConfigProperty("html5", value, ref m_html5); Throw_OnChange("html5"); } }
		}

		[DataMember]
		public GMiOSOptions_Model ios
		{
			get { return (GMiOSOptions_Model)GetConfigProperty("ios", m_ios); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, ios)) { SetConfigProperty("ios", value, ref m_ios); Throw_OnChange("ios"); } }
		}

		[DataMember]
		public GMLinuxOptions_Model linux
		{
			get { return (GMLinuxOptions_Model)GetConfigProperty("linux", m_linux); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, linux)) { SetConfigProperty("linux", value, ref m_linux); Throw_OnChange("linux"); } }
		}

		[DataMember]
		public GMMacOptions_Model mac
		{
			get { return (GMMacOptions_Model)GetConfigProperty("mac", m_mac); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, mac)) { SetConfigProperty("mac", value, ref m_mac); Throw_OnChange("mac"); } }
		}

		/// <summary>
		/// Same shape as the other targets; main has no special handling anywhere in this class.
		/// </summary>
		[DataMember]
		public GMMainOptions_Model main
		{
			get { return (GMMainOptions_Model)GetConfigProperty("main", m_main); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, main)) { SetConfigProperty("main", value, ref m_main); Throw_OnChange("main"); } }
		}

		[DataMember]
		public GMPS3Options_Model ps3
		{
			get { return (GMPS3Options_Model)GetConfigProperty("ps3", m_ps3); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, ps3)) { SetConfigProperty("ps3", value, ref m_ps3); Throw_OnChange("ps3"); } }
		}

		[DataMember]
		public GMPS4Options_Model ps4
		{
			get { return (GMPS4Options_Model)GetConfigProperty("ps4", m_ps4); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, ps4)) { SetConfigProperty("ps4", value, ref m_ps4); Throw_OnChange("ps4"); } }
		}

		[DataMember]
		public GMPSVitaOptions_Model psvita
		{
			get { return (GMPSVitaOptions_Model)GetConfigProperty("psvita", m_psvita); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, psvita)) { SetConfigProperty("psvita", value, ref m_psvita); Throw_OnChange("psvita"); } }
		}

		[DataMember]
		public GMtvOSOptions_Model tvos
		{
			get { return (GMtvOSOptions_Model)GetConfigProperty("tvos", m_tvos); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tvos)) { SetConfigProperty("tvos", value, ref m_tvos); Throw_OnChange("tvos"); } }
		}

		[DataMember]
		public GMWindowsOptions_Model windows
		{
			get { return (GMWindowsOptions_Model)GetConfigProperty("windows", m_windows); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, windows)) { SetConfigProperty("windows", value, ref m_windows); Throw_OnChange("windows"); } }
		}

		[DataMember]
		public GMXboxSeriesXSOptions_Model xboxseriesxs
		{
			get { return (GMXboxSeriesXSOptions_Model)GetConfigProperty("xboxseriesxs", m_xboxseriesxs); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, xboxseriesxs)) { SetConfigProperty("xboxseriesxs", value, ref m_xboxseriesxs); Throw_OnChange("xboxseriesxs"); } }
		}

		[DataMember]
		public GMWasmOptions_Model wasm
		{
			get { return (GMWasmOptions_Model)GetConfigProperty("wasm", m_wasm); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, wasm)) { SetConfigProperty("wasm", value, ref m_wasm); Throw_OnChange("wasm"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Copy works field by field after the base copy; a field that does not pass the != test
		/// against the source is left untouched and raises no event.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMDefaultOptions_Model copyModel = _copyModel as GMDefaultOptions_Model;
			if (copyModel != null)
			{
				// Stores a clone of the source child rather than its reference, so the two models
				// then own separate child objects; a null source child gives null through ?., and
				// "amazonfire" is raised only if _sendEvents is true.
				if (m_amazonfire != copyModel.m_amazonfire) { m_amazonfire = (GMAmazonFireOptions_Model)copyModel.m_amazonfire?.Clone(); if (_sendEvents) { Throw_OnChange("amazonfire"); } }
				if (m_analytics != copyModel.m_analytics) { m_analytics = (GMAnalyticsOptions_Model)copyModel.m_analytics?.Clone(); if (_sendEvents) { Throw_OnChange("analytics"); } }
				if (m_android != copyModel.m_android) { m_android = (GMAndroidOptions_Model)copyModel.m_android?.Clone(); if (_sendEvents) { Throw_OnChange("android"); } }
				if (m_html5 != copyModel.m_html5) { m_html5 = (GMHtml5Options_Model)copyModel.m_html5?.Clone(); if (_sendEvents) { Throw_OnChange("html5"); } }
				if (m_ios != copyModel.m_ios) { m_ios = (GMiOSOptions_Model)copyModel.m_ios?.Clone(); if (_sendEvents) { Throw_OnChange("ios"); } }
				if (m_linux != copyModel.m_linux) { m_linux = (GMLinuxOptions_Model)copyModel.m_linux?.Clone(); if (_sendEvents) { Throw_OnChange("linux"); } }
				if (m_mac != copyModel.m_mac) { m_mac = (GMMacOptions_Model)copyModel.m_mac?.Clone(); if (_sendEvents) { Throw_OnChange("mac"); } }
				// Example: if the source's m_main is null and this model's is set, the != test
				// passes, m_main becomes null, and "main" is raised when events are on.
				if (m_main != copyModel.m_main) { m_main = (GMMainOptions_Model)copyModel.m_main?.Clone(); if (_sendEvents) { Throw_OnChange("main"); } }
				if (m_ps3 != copyModel.m_ps3) { m_ps3 = (GMPS3Options_Model)copyModel.m_ps3?.Clone(); if (_sendEvents) { Throw_OnChange("ps3"); } }
				if (m_ps4 != copyModel.m_ps4) { m_ps4 = (GMPS4Options_Model)copyModel.m_ps4?.Clone(); if (_sendEvents) { Throw_OnChange("ps4"); } }
				if (m_psvita != copyModel.m_psvita) { m_psvita = (GMPSVitaOptions_Model)copyModel.m_psvita?.Clone(); if (_sendEvents) { Throw_OnChange("psvita"); } }
				if (m_tvos != copyModel.m_tvos) { m_tvos = (GMtvOSOptions_Model)copyModel.m_tvos?.Clone(); if (_sendEvents) { Throw_OnChange("tvos"); } }
				if (m_windows != copyModel.m_windows) { m_windows = (GMWindowsOptions_Model)copyModel.m_windows?.Clone(); if (_sendEvents) { Throw_OnChange("windows"); } }
				if (m_xboxseriesxs != copyModel.m_xboxseriesxs) { m_xboxseriesxs = (GMXboxSeriesXSOptions_Model)copyModel.m_xboxseriesxs?.Clone(); if (_sendEvents) { Throw_OnChange("xboxseriesxs"); } }
				if (m_wasm != copyModel.m_wasm) { m_wasm = (GMWasmOptions_Model)copyModel.m_wasm?.Clone(); if (_sendEvents) { Throw_OnChange("wasm"); } }
			}
		}

		/// <summary>
		/// Overwrite differs from Copy in two ways: it uses ComparePropertyValue instead of !=, and
		/// it stores the source child's reference instead of a clone.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMDefaultOptions_Model copyModel = _copyModel as GMDefaultOptions_Model;
			if (copyModel != null)
			{
				// The field is written directly, so the setter's lock and deleted checks do not
				// apply, and the change is appended to _changeList instead of being raised as an
				// event.
				if (!ComparePropertyValue(m_amazonfire, copyModel.m_amazonfire)) { m_amazonfire = copyModel.m_amazonfire; _changeList.Add(new ModelPropertyChange(this, "amazonfire")); }
				if (!ComparePropertyValue(m_analytics, copyModel.m_analytics)) { m_analytics = copyModel.m_analytics; _changeList.Add(new ModelPropertyChange(this, "analytics")); }
				if (!ComparePropertyValue(m_android, copyModel.m_android)) { m_android = copyModel.m_android; _changeList.Add(new ModelPropertyChange(this, "android")); }
				if (!ComparePropertyValue(m_html5, copyModel.m_html5)) { m_html5 = copyModel.m_html5; _changeList.Add(new ModelPropertyChange(this, "html5")); }
				if (!ComparePropertyValue(m_ios, copyModel.m_ios)) { m_ios = copyModel.m_ios; _changeList.Add(new ModelPropertyChange(this, "ios")); }
				if (!ComparePropertyValue(m_linux, copyModel.m_linux)) { m_linux = copyModel.m_linux; _changeList.Add(new ModelPropertyChange(this, "linux")); }
				if (!ComparePropertyValue(m_mac, copyModel.m_mac)) { m_mac = copyModel.m_mac; _changeList.Add(new ModelPropertyChange(this, "mac")); }
				if (!ComparePropertyValue(m_main, copyModel.m_main)) { m_main = copyModel.m_main; _changeList.Add(new ModelPropertyChange(this, "main")); }
				if (!ComparePropertyValue(m_ps3, copyModel.m_ps3)) { m_ps3 = copyModel.m_ps3; _changeList.Add(new ModelPropertyChange(this, "ps3")); }
				if (!ComparePropertyValue(m_ps4, copyModel.m_ps4)) { m_ps4 = copyModel.m_ps4; _changeList.Add(new ModelPropertyChange(this, "ps4")); }
				if (!ComparePropertyValue(m_psvita, copyModel.m_psvita)) { m_psvita = copyModel.m_psvita; _changeList.Add(new ModelPropertyChange(this, "psvita")); }
				if (!ComparePropertyValue(m_tvos, copyModel.m_tvos)) { m_tvos = copyModel.m_tvos; _changeList.Add(new ModelPropertyChange(this, "tvos")); }
				if (!ComparePropertyValue(m_windows, copyModel.m_windows)) { m_windows = copyModel.m_windows; _changeList.Add(new ModelPropertyChange(this, "windows")); }
				if (!ComparePropertyValue(m_xboxseriesxs, copyModel.m_xboxseriesxs)) { m_xboxseriesxs = copyModel.m_xboxseriesxs; _changeList.Add(new ModelPropertyChange(this, "xboxseriesxs")); }
				if (!ComparePropertyValue(m_wasm, copyModel.m_wasm)) { m_wasm = copyModel.m_wasm; _changeList.Add(new ModelPropertyChange(this, "wasm")); }
			}
		}

		/// <summary>
		/// Builds a depth-first list: each non-null child comes directly before its own sub-models,
		/// after whatever the base supplied.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			// Order follows the field order; if only ios and main are set, the result is the base
			// items, ios, ios's sub-models, main, then main's sub-models.
			if (m_amazonfire != null) { submodels.Add(m_amazonfire); submodels.AddRange(m_amazonfire.AllSubMVCModels()); }
			if (m_analytics != null) { submodels.Add(m_analytics); submodels.AddRange(m_analytics.AllSubMVCModels()); }
			if (m_android != null) { submodels.Add(m_android); submodels.AddRange(m_android.AllSubMVCModels()); }
			if (m_html5 != null) { submodels.Add(m_html5); submodels.AddRange(m_html5.AllSubMVCModels()); }
			if (m_ios != null) { submodels.Add(m_ios); submodels.AddRange(m_ios.AllSubMVCModels()); }
			if (m_linux != null) { submodels.Add(m_linux); submodels.AddRange(m_linux.AllSubMVCModels()); }
			if (m_mac != null) { submodels.Add(m_mac); submodels.AddRange(m_mac.AllSubMVCModels()); }
			if (m_main != null) { submodels.Add(m_main); submodels.AddRange(m_main.AllSubMVCModels()); }
			if (m_ps3 != null) { submodels.Add(m_ps3); submodels.AddRange(m_ps3.AllSubMVCModels()); }
			if (m_ps4 != null) { submodels.Add(m_ps4); submodels.AddRange(m_ps4.AllSubMVCModels()); }
			if (m_psvita != null) { submodels.Add(m_psvita); submodels.AddRange(m_psvita.AllSubMVCModels()); }
			if (m_tvos != null) { submodels.Add(m_tvos); submodels.AddRange(m_tvos.AllSubMVCModels()); }
			if (m_windows != null) { submodels.Add(m_windows); submodels.AddRange(m_windows.AllSubMVCModels()); }
			if (m_xboxseriesxs != null) { submodels.Add(m_xboxseriesxs); submodels.AddRange(m_xboxseriesxs.AllSubMVCModels()); }
			if (m_wasm != null) { submodels.Add(m_wasm); submodels.AddRange(m_wasm.AllSubMVCModels()); }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMDefaultOptions_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMDefaultOptions_View)); }

		/// <summary>
		/// Deletes every child before calling the base, so the base step runs after all child
		/// deletions.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if (m_amazonfire != null) { m_amazonfire.Delete(); }
			if (m_analytics != null) { m_analytics.Delete(); }
			if (m_android != null) { m_android.Delete(); }
			if (m_html5 != null) { m_html5.Delete(); }
			if (m_ios != null) { m_ios.Delete(); }
			if (m_linux != null) { m_linux.Delete(); }
			if (m_mac != null) { m_mac.Delete(); }
			if (m_main != null) { m_main.Delete(); }
			if (m_ps3 != null) { m_ps3.Delete(); }
			if (m_ps4 != null) { m_ps4.Delete(); }
			if (m_psvita != null) { m_psvita.Delete(); }
			if (m_tvos != null) { m_tvos.Delete(); }
			if (m_windows != null) { m_windows.Delete(); }
			if (m_xboxseriesxs != null) { m_xboxseriesxs.Delete(); }
			if (m_wasm != null) { m_wasm.Delete(); }
			base.DeleteMVCObjectReferences();
		}

		/// <summary>
		/// Same order as deletion: children first, then the base.
		/// </summary>
		internal override void DestroyMVCObjectReferences()
		{
			if (m_amazonfire != null) { m_amazonfire.Destroy(); }
			if (m_analytics != null) { m_analytics.Destroy(); }
			if (m_android != null) { m_android.Destroy(); }
			if (m_html5 != null) { m_html5.Destroy(); }
			if (m_ios != null) { m_ios.Destroy(); }
			if (m_linux != null) { m_linux.Destroy(); }
			if (m_mac != null) { m_mac.Destroy(); }
			if (m_main != null) { m_main.Destroy(); }
			if (m_ps3 != null) { m_ps3.Destroy(); }
			if (m_ps4 != null) { m_ps4.Destroy(); }
			if (m_psvita != null) { m_psvita.Destroy(); }
			if (m_tvos != null) { m_tvos.Destroy(); }
			if (m_windows != null) { m_windows.Destroy(); }
			if (m_xboxseriesxs != null) { m_xboxseriesxs.Destroy(); }
			if (m_wasm != null) { m_wasm.Destroy(); }
			base.DestroyMVCObjectReferences();
		}

		/// <summary>
		/// Children are disposed before the base so that the base step comes last.
		/// </summary>
		internal override void DisposeMVCObjectReferences()
		{
			if (m_amazonfire != null) { m_amazonfire.Dispose(); }
			if (m_analytics != null) { m_analytics.Dispose(); }
			if (m_android != null) { m_android.Dispose(); }
			if (m_html5 != null) { m_html5.Dispose(); }
			if (m_ios != null) { m_ios.Dispose(); }
			if (m_linux != null) { m_linux.Dispose(); }
			if (m_mac != null) { m_mac.Dispose(); }
			if (m_main != null) { m_main.Dispose(); }
			if (m_ps3 != null) { m_ps3.Dispose(); }
			if (m_ps4 != null) { m_ps4.Dispose(); }
			if (m_psvita != null) { m_psvita.Dispose(); }
			if (m_tvos != null) { m_tvos.Dispose(); }
			if (m_windows != null) { m_windows.Dispose(); }
			if (m_xboxseriesxs != null) { m_xboxseriesxs.Dispose(); }
			if (m_wasm != null) { m_wasm.Dispose(); }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// Holds no collections of its own, so it only defers to the base.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Calls the same reflected method with the same argument array on every non-null child;
		/// _method must be callable on each child's type. An exception thrown inside a child
		/// reaches the caller wrapped by reflection and stops the remaining children from being
		/// called.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_amazonfire != null) { _method.Invoke(m_amazonfire, _params); }
			if (m_analytics != null) { _method.Invoke(m_analytics, _params); }
			if (m_android != null) { _method.Invoke(m_android, _params); }
			if (m_html5 != null) { _method.Invoke(m_html5, _params); }
			if (m_ios != null) { _method.Invoke(m_ios, _params); }
			if (m_linux != null) { _method.Invoke(m_linux, _params); }
			if (m_mac != null) { _method.Invoke(m_mac, _params); }
			if (m_main != null) { _method.Invoke(m_main, _params); }
			if (m_ps3 != null) { _method.Invoke(m_ps3, _params); }
			if (m_ps4 != null) { _method.Invoke(m_ps4, _params); }
			if (m_psvita != null) { _method.Invoke(m_psvita, _params); }
			if (m_tvos != null) { _method.Invoke(m_tvos, _params); }
			if (m_windows != null) { _method.Invoke(m_windows, _params); }
			if (m_xboxseriesxs != null) { _method.Invoke(m_xboxseriesxs, _params); }
			if (m_wasm != null) { _method.Invoke(m_wasm, _params); }
		}

		/// <summary>
		/// Each child adds its deltas into the one shared dictionary; unlike the methods around it,
		/// there is no base call here.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_amazonfire != null) { m_amazonfire.AbsorbConfigDeltas(_configDeltas); }
			if (m_analytics != null) { m_analytics.AbsorbConfigDeltas(_configDeltas); }
			if (m_android != null) { m_android.AbsorbConfigDeltas(_configDeltas); }
			if (m_html5 != null) { m_html5.AbsorbConfigDeltas(_configDeltas); }
			if (m_ios != null) { m_ios.AbsorbConfigDeltas(_configDeltas); }
			if (m_linux != null) { m_linux.AbsorbConfigDeltas(_configDeltas); }
			if (m_mac != null) { m_mac.AbsorbConfigDeltas(_configDeltas); }
			if (m_main != null) { m_main.AbsorbConfigDeltas(_configDeltas); }
			if (m_ps3 != null) { m_ps3.AbsorbConfigDeltas(_configDeltas); }
			if (m_ps4 != null) { m_ps4.AbsorbConfigDeltas(_configDeltas); }
			if (m_psvita != null) { m_psvita.AbsorbConfigDeltas(_configDeltas); }
			if (m_tvos != null) { m_tvos.AbsorbConfigDeltas(_configDeltas); }
			if (m_windows != null) { m_windows.AbsorbConfigDeltas(_configDeltas); }
			if (m_xboxseriesxs != null) { m_xboxseriesxs.AbsorbConfigDeltas(_configDeltas); }
			if (m_wasm != null) { m_wasm.AbsorbConfigDeltas(_configDeltas); }
		}

		/// <summary>
		/// Clears the named config's delta on each child, then lets the base do its own clearing.
		/// </summary>
		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_amazonfire != null) { m_amazonfire.ClearConfigDelta(_config); }
			if (m_analytics != null) { m_analytics.ClearConfigDelta(_config); }
			if (m_android != null) { m_android.ClearConfigDelta(_config); }
			if (m_html5 != null) { m_html5.ClearConfigDelta(_config); }
			if (m_ios != null) { m_ios.ClearConfigDelta(_config); }
			if (m_linux != null) { m_linux.ClearConfigDelta(_config); }
			if (m_mac != null) { m_mac.ClearConfigDelta(_config); }
			if (m_main != null) { m_main.ClearConfigDelta(_config); }
			if (m_ps3 != null) { m_ps3.ClearConfigDelta(_config); }
			if (m_ps4 != null) { m_ps4.ClearConfigDelta(_config); }
			if (m_psvita != null) { m_psvita.ClearConfigDelta(_config); }
			if (m_tvos != null) { m_tvos.ClearConfigDelta(_config); }
			if (m_windows != null) { m_windows.ClearConfigDelta(_config); }
			if (m_xboxseriesxs != null) { m_xboxseriesxs.ClearConfigDelta(_config); }
			if (m_wasm != null) { m_wasm.ClearConfigDelta(_config); }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Stops at the first dirty child and returns true; the base check runs only when no child
		/// is dirty.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			// Example: if android reports dirty, true is returned at once and ios through wasm,
			// along with the base, are not asked.
			if (m_amazonfire != null) { if (m_amazonfire.CheckDirty()) { return true; }; }
			if (m_analytics != null) { if (m_analytics.CheckDirty()) { return true; }; }
			if (m_android != null) { if (m_android.CheckDirty()) { return true; }; }
			if (m_html5 != null) { if (m_html5.CheckDirty()) { return true; }; }
			if (m_ios != null) { if (m_ios.CheckDirty()) { return true; }; }
			if (m_linux != null) { if (m_linux.CheckDirty()) { return true; }; }
			if (m_mac != null) { if (m_mac.CheckDirty()) { return true; }; }
			if (m_main != null) { if (m_main.CheckDirty()) { return true; }; }
			if (m_ps3 != null) { if (m_ps3.CheckDirty()) { return true; }; }
			if (m_ps4 != null) { if (m_ps4.CheckDirty()) { return true; }; }
			if (m_psvita != null) { if (m_psvita.CheckDirty()) { return true; }; }
			if (m_tvos != null) { if (m_tvos.CheckDirty()) { return true; }; }
			if (m_windows != null) { if (m_windows.CheckDirty()) { return true; }; }
			if (m_xboxseriesxs != null) { if (m_xboxseriesxs.CheckDirty()) { return true; }; }
			if (m_wasm != null) { if (m_wasm.CheckDirty()) { return true; }; }
			return base.CheckSubMVCDirty();
		}

		/// <summary>
		/// Pushes the same dirty value down to every child before the base applies it.
		/// </summary>
		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_amazonfire != null) { m_amazonfire.SetDirty(_dirty, true); }
			if (m_analytics != null) { m_analytics.SetDirty(_dirty, true); }
			if (m_android != null) { m_android.SetDirty(_dirty, true); }
			if (m_html5 != null) { m_html5.SetDirty(_dirty, true); }
			if (m_ios != null) { m_ios.SetDirty(_dirty, true); }
			if (m_linux != null) { m_linux.SetDirty(_dirty, true); }
			if (m_mac != null) { m_mac.SetDirty(_dirty, true); }
			if (m_main != null) { m_main.SetDirty(_dirty, true); }
			if (m_ps3 != null) { m_ps3.SetDirty(_dirty, true); }
			if (m_ps4 != null) { m_ps4.SetDirty(_dirty, true); }
			if (m_psvita != null) { m_psvita.SetDirty(_dirty, true); }
			if (m_tvos != null) { m_tvos.SetDirty(_dirty, true); }
			if (m_windows != null) { m_windows.SetDirty(_dirty, true); }
			if (m_xboxseriesxs != null) { m_xboxseriesxs.SetDirty(_dirty, true); }
			if (m_wasm != null) { m_wasm.SetDirty(_dirty, true); }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// With a null ModelManager the ?. skips registering the child itself, but the child's own
		/// RegisterSubMVCModels still runs.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			// Registers the child first, then lets it register its own sub-models, so parents are
			// registered before their descendants.
			if (m_amazonfire != null) { ModelManager?.RegisterObject(m_amazonfire); m_amazonfire.RegisterSubMVCModels(); }
			if (m_analytics != null) { ModelManager?.RegisterObject(m_analytics); m_analytics.RegisterSubMVCModels(); }
			if (m_android != null) { ModelManager?.RegisterObject(m_android); m_android.RegisterSubMVCModels(); }
			if (m_html5 != null) { ModelManager?.RegisterObject(m_html5); m_html5.RegisterSubMVCModels(); }
			if (m_ios != null) { ModelManager?.RegisterObject(m_ios); m_ios.RegisterSubMVCModels(); }
			if (m_linux != null) { ModelManager?.RegisterObject(m_linux); m_linux.RegisterSubMVCModels(); }
			if (m_mac != null) { ModelManager?.RegisterObject(m_mac); m_mac.RegisterSubMVCModels(); }
			if (m_main != null) { ModelManager?.RegisterObject(m_main); m_main.RegisterSubMVCModels(); }
			if (m_ps3 != null) { ModelManager?.RegisterObject(m_ps3); m_ps3.RegisterSubMVCModels(); }
			if (m_ps4 != null) { ModelManager?.RegisterObject(m_ps4); m_ps4.RegisterSubMVCModels(); }
			if (m_psvita != null) { ModelManager?.RegisterObject(m_psvita); m_psvita.RegisterSubMVCModels(); }
			if (m_tvos != null) { ModelManager?.RegisterObject(m_tvos); m_tvos.RegisterSubMVCModels(); }
			if (m_windows != null) { ModelManager?.RegisterObject(m_windows); m_windows.RegisterSubMVCModels(); }
			if (m_xboxseriesxs != null) { ModelManager?.RegisterObject(m_xboxseriesxs); m_xboxseriesxs.RegisterSubMVCModels(); }
			if (m_wasm != null) { ModelManager?.RegisterObject(m_wasm); m_wasm.RegisterSubMVCModels(); }
			base.RegisterSubMVCModels();
		}

		/// <summary>
		/// Same walk as RegisterSubMVCModels, using ReregisterObject instead.
		/// </summary>
		internal override void ReregisterSubMVCModels()
		{
			if (m_amazonfire != null) { ModelManager?.ReregisterObject(m_amazonfire); m_amazonfire.ReregisterSubMVCModels(); }
			if (m_analytics != null) { ModelManager?.ReregisterObject(m_analytics); m_analytics.ReregisterSubMVCModels(); }
			if (m_android != null) { ModelManager?.ReregisterObject(m_android); m_android.ReregisterSubMVCModels(); }
			if (m_html5 != null) { ModelManager?.ReregisterObject(m_html5); m_html5.ReregisterSubMVCModels(); }
			if (m_ios != null) { ModelManager?.ReregisterObject(m_ios); m_ios.ReregisterSubMVCModels(); }
			if (m_linux != null) { ModelManager?.ReregisterObject(m_linux); m_linux.ReregisterSubMVCModels(); }
			if (m_mac != null) { ModelManager?.ReregisterObject(m_mac); m_mac.ReregisterSubMVCModels(); }
			if (m_main != null) { ModelManager?.ReregisterObject(m_main); m_main.ReregisterSubMVCModels(); }
			if (m_ps3 != null) { ModelManager?.ReregisterObject(m_ps3); m_ps3.ReregisterSubMVCModels(); }
			if (m_ps4 != null) { ModelManager?.ReregisterObject(m_ps4); m_ps4.ReregisterSubMVCModels(); }
			if (m_psvita != null) { ModelManager?.ReregisterObject(m_psvita); m_psvita.ReregisterSubMVCModels(); }
			if (m_tvos != null) { ModelManager?.ReregisterObject(m_tvos); m_tvos.ReregisterSubMVCModels(); }
			if (m_windows != null) { ModelManager?.ReregisterObject(m_windows); m_windows.ReregisterSubMVCModels(); }
			if (m_xboxseriesxs != null) { ModelManager?.ReregisterObject(m_xboxseriesxs); m_xboxseriesxs.ReregisterSubMVCModels(); }
			if (m_wasm != null) { ModelManager?.ReregisterObject(m_wasm); m_wasm.ReregisterSubMVCModels(); }
			base.ReregisterSubMVCModels();
		}

		/// <summary>
		/// Finalises children before the base, in the same field order as every other forwarding
		/// method.
		/// </summary>
		public override void Finalise()
		{
			if (m_amazonfire != null) { m_amazonfire.Finalise(); }
			if (m_analytics != null) { m_analytics.Finalise(); }
			if (m_android != null) { m_android.Finalise(); }
			if (m_html5 != null) { m_html5.Finalise(); }
			if (m_ios != null) { m_ios.Finalise(); }
			if (m_linux != null) { m_linux.Finalise(); }
			if (m_mac != null) { m_mac.Finalise(); }
			if (m_main != null) { m_main.Finalise(); }
			if (m_ps3 != null) { m_ps3.Finalise(); }
			if (m_ps4 != null) { m_ps4.Finalise(); }
			if (m_psvita != null) { m_psvita.Finalise(); }
			if (m_tvos != null) { m_tvos.Finalise(); }
			if (m_windows != null) { m_windows.Finalise(); }
			if (m_xboxseriesxs != null) { m_xboxseriesxs.Finalise(); }
			if (m_wasm != null) { m_wasm.Finalise(); }
			base.Finalise();
		}

		/// <summary>
		/// Hides the base Clone with new and casts its result to this type.
		/// </summary>
		public new GMDefaultOptions_Model Clone() { return (GMDefaultOptions_Model)base.Clone(); }
		#endregion MVC Functions

		#region User Code
		/// <summary>
		/// Gives every target that has no options yet its default options, made through this
		/// model's manager.
		/// </summary>
		public void CreateDefaultOptions()
		{
			// Without a manager no child can be created, so the method returns and leaves every
			// field unchanged.
			if (ModelManager == null)
			{
				return;
			}
			// Tests and assigns through the property, so the config-aware getter decides what
			// counts as missing, the setter's lock and deleted checks apply, and each assignment
			// raises its change event. Children that already exist are kept.
			if (amazonfire == null) { amazonfire = ModelManager.CreateObject<GMAmazonFireOptions_Model>("GMAmazonFireOptions"); }
			if (analytics == null) { analytics = ModelManager.CreateObject<GMAnalyticsOptions_Model>("GMAnalyticsOptions"); }
			if (android == null) { android = ModelManager.CreateObject<GMAndroidOptions_Model>("GMAndroidOptions"); }
			if (html5 == null) { html5 = ModelManager.CreateObject<GMHtml5Options_Model>("GMHtml5Options"); }
			if (ios == null) { ios = ModelManager.CreateObject<GMiOSOptions_Model>("GMiOSOptions"); }
			if (linux == null) { linux = ModelManager.CreateObject<GMLinuxOptions_Model>("GMLinuxOptions"); }
			if (mac == null) { mac = ModelManager.CreateObject<GMMacOptions_Model>("GMMacOptions"); }
			if (main == null) { main = ModelManager.CreateObject<GMMainOptions_Model>("GMMainOptions"); }
			if (ps3 == null) { ps3 = ModelManager.CreateObject<GMPS3Options_Model>("GMPS3Options"); }
			if (ps4 == null) { ps4 = ModelManager.CreateObject<GMPS4Options_Model>("GMPS4Options"); }
			if (psvita == null) { psvita = ModelManager.CreateObject<GMPSVitaOptions_Model>("GMPSVitaOptions"); }
			if (tvos == null) { tvos = ModelManager.CreateObject<GMtvOSOptions_Model>("GMtvOSOptions"); }
			if (windows == null) { windows = ModelManager.CreateObject<GMWindowsOptions_Model>("GMWindowsOptions"); }
			// The string passed to CreateObject names the model type to create and must correspond
			// to the generic type argument.
			if (xboxseriesxs == null) { xboxseriesxs = ModelManager.CreateObject<GMXboxSeriesXSOptions_Model>("GMXboxSeriesXSOptions"); }
			if (wasm == null) { wasm = ModelManager.CreateObject<GMWasmOptions_Model>("GMWasmOptions"); }
		}
		#endregion User Code
	}

	#endregion Model
}
