/*
 * Keeps the Linux build settings as an options model: display and description text, a version,
 * contact strings, splash and icon references, window and display flags, a scale and a texture
 * page. Every property reads through GetConfigProperty. It writes only when the model is neither
 * locked nor deleted and the value differs, storing through SetConfigProperty and then firing
 * Throw_OnChange. Copy and OverwriteWithModel run the base options transfer first, then move the
 * raw fields across and report each difference as an event or as a change-list entry. The
 * controller and view are built on first use, and the remaining lifecycle overrides only forward
 * to the base class.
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
	/// Data of a GMLinuxOptions: the values its controller (GMLinuxOptions_Controller) edits and its view
	/// (GMLinuxOptions_View) shows.
	/// </summary>
	[DataContract]
	public class GMLinuxOptions_Model : GMOptionsBase_Model
	{
		/// <summary>
		/// new hides the base class's LatestMVCVersion; it is parsed from text on every read and
		/// stamped by the two constructors that make a fresh model.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Strings start empty and flags false, so a new options model has every switch off and a
		/// scale of 0 until values are set or copied in.
		/// </summary>
		private string m_option_linux_display_name = "";
		/// <summary>
		/// Has no initializer, so it holds default(BuildVersion) until a value is set or copied in.
		/// </summary>
		private BuildVersion m_option_linux_version;
		private string m_option_linux_maintainer_email = "";
		private string m_option_linux_homepage = "";
		private string m_option_linux_short_desc = "";
		private string m_option_linux_long_desc = "";
		private string m_option_linux_splash_screen = "";
		private bool m_option_linux_display_splash;
		private string m_option_linux_icon = "";
		private bool m_option_linux_start_fullscreen;
		private bool m_option_linux_allow_fullscreen;
		private bool m_option_linux_interpolate_pixels;
		private bool m_option_linux_display_cursor;
		private bool m_option_linux_sync;
		private bool m_option_linux_resize_window;
		private int m_option_linux_scale;
		private string m_option_linux_texture_page = "";
		private bool m_option_linux_enable_steam;
		private bool m_option_linux_disable_sandbox;

		/// <summary>
		/// Created by CreateController on first read and cached in m_controller; the as cast yields
		/// null if the cached object is another type.
		/// </summary>
		public new GMLinuxOptions_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMLinuxOptions_Controller; } }
		public new GMLinuxOptions_View view { get { if (m_view == null) { CreateView(); } return m_view as GMLinuxOptions_View; } }

		public new Type parentType { get { return typeof(GMOptionsBase_Model); } }
		/// <summary>
		/// parent returns this same object typed as the options base, and parentType names that
		/// base.
		/// </summary>
		public new GMOptionsBase_Model parent { get { return this; } }

		#region Construction
		public GMLinuxOptions_Model() : base()
		{
			m_modelName = "GMLinuxOptions";
			m_mvcversion = LatestMVCVersion;
		}

		public GMLinuxOptions_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMLinuxOptions";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The clone constructor sets only the model name and leaves m_mvcversion as the base
		/// constructor set it.
		/// </summary>
		public GMLinuxOptions_Model(Guid _id, ModelManager _pModelManager, GMLinuxOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMLinuxOptions";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public string option_linux_display_name
		{
			// Reads through GetConfigProperty with the key and the backing field, not the field
			// alone; Copy and OverwriteWithModel compare the raw fields instead.
			get { return (string)GetConfigProperty("option_linux_display_name", m_option_linux_display_name); }
			// Every setter here follows one order: lock and deleted checks, then equality against
			// the getter's current value, then SetConfigProperty storing by ref, and the change
			// event last. Setting the same name twice raises one event.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_display_name)) { SetConfigProperty("option_linux_display_name", value, ref m_option_linux_display_name); Throw_OnChange("option_linux_display_name"); } }
		}

		[DataMember]
		public BuildVersion option_linux_version
		{
			// The getter's cast needs the stored object to be a BuildVersion. Whether two versions
			// count as equal, here and in Copy, is decided by ComparePropertyValue.
			get { return (BuildVersion)GetConfigProperty("option_linux_version", m_option_linux_version); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_version)) { SetConfigProperty("option_linux_version", value, ref m_option_linux_version); Throw_OnChange("option_linux_version"); } }
		}

		[DataMember]
		public string option_linux_maintainer_email
		{
			get { return (string)GetConfigProperty("option_linux_maintainer_email", m_option_linux_maintainer_email); }
			// The address is stored exactly as passed; the model makes no format check, only the
			// lock, deleted and equality checks.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_maintainer_email)) { SetConfigProperty("option_linux_maintainer_email", value, ref m_option_linux_maintainer_email); Throw_OnChange("option_linux_maintainer_email"); } }
		}

		[DataMember]
		public string option_linux_homepage
		{
			get { return (string)GetConfigProperty("option_linux_homepage", m_option_linux_homepage); }
			// The homepage string gets the same treatment: no validation beyond those three
			// checks.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_homepage)) { SetConfigProperty("option_linux_homepage", value, ref m_option_linux_homepage); Throw_OnChange("option_linux_homepage"); } }
		}

		[DataMember]
		public string option_linux_short_desc
		{
			get { return (string)GetConfigProperty("option_linux_short_desc", m_option_linux_short_desc); }
			// The short and long descriptions are separate strings, and this model sets no length
			// limit on either.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_short_desc)) { SetConfigProperty("option_linux_short_desc", value, ref m_option_linux_short_desc); Throw_OnChange("option_linux_short_desc"); } }
		}

		[DataMember]
		public string option_linux_long_desc
		{
			get { return (string)GetConfigProperty("option_linux_long_desc", m_option_linux_long_desc); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_long_desc)) { SetConfigProperty("option_linux_long_desc", value, ref m_option_linux_long_desc); Throw_OnChange("option_linux_long_desc"); } }
		}

		[DataMember]
		public string option_linux_splash_screen
		{
			get { return (string)GetConfigProperty("option_linux_splash_screen", m_option_linux_splash_screen); }
			// splash_screen holds a string and display_splash a separate flag; neither setter
			// touches the other's field, so a splash string can be kept while display is off.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_splash_screen)) { SetConfigProperty("option_linux_splash_screen", value, ref m_option_linux_splash_screen); Throw_OnChange("option_linux_splash_screen"); } }
		}

		[DataMember]
		public bool option_linux_display_splash
		{
			get { return (bool)GetConfigProperty("option_linux_display_splash", m_option_linux_display_splash); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_display_splash)) { SetConfigProperty("option_linux_display_splash", value, ref m_option_linux_display_splash); Throw_OnChange("option_linux_display_splash"); } }
		}

		[DataMember]
		public string option_linux_icon
		{
			get { return (string)GetConfigProperty("option_linux_icon", m_option_linux_icon); }
			// The icon is kept as a plain string, and the model does not check it against
			// anything.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_icon)) { SetConfigProperty("option_linux_icon", value, ref m_option_linux_icon); Throw_OnChange("option_linux_icon"); } }
		}

		[DataMember]
		public bool option_linux_start_fullscreen
		{
			get { return (bool)GetConfigProperty("option_linux_start_fullscreen", m_option_linux_start_fullscreen); }
			// No rule here ties start_fullscreen to allow_fullscreen: any of the four combinations
			// is stored, each with its own change event.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_start_fullscreen)) { SetConfigProperty("option_linux_start_fullscreen", value, ref m_option_linux_start_fullscreen); Throw_OnChange("option_linux_start_fullscreen"); } }
		}

		[DataMember]
		public bool option_linux_allow_fullscreen
		{
			get { return (bool)GetConfigProperty("option_linux_allow_fullscreen", m_option_linux_allow_fullscreen); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_allow_fullscreen)) { SetConfigProperty("option_linux_allow_fullscreen", value, ref m_option_linux_allow_fullscreen); Throw_OnChange("option_linux_allow_fullscreen"); } }
		}

		[DataMember]
		public bool option_linux_interpolate_pixels
		{
			get { return (bool)GetConfigProperty("option_linux_interpolate_pixels", m_option_linux_interpolate_pixels); }
			// Like every flag here it defaults to false and raises an event only when its value
			// actually flips.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_interpolate_pixels)) { SetConfigProperty("option_linux_interpolate_pixels", value, ref m_option_linux_interpolate_pixels); Throw_OnChange("option_linux_interpolate_pixels"); } }
		}

		[DataMember]
		public bool option_linux_display_cursor
		{
			get { return (bool)GetConfigProperty("option_linux_display_cursor", m_option_linux_display_cursor); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_display_cursor)) { SetConfigProperty("option_linux_display_cursor", value, ref m_option_linux_display_cursor); Throw_OnChange("option_linux_display_cursor"); } }
		}

		[DataMember]
		public bool option_linux_sync
		{
			get { return (bool)GetConfigProperty("option_linux_sync", m_option_linux_sync); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_sync)) { SetConfigProperty("option_linux_sync", value, ref m_option_linux_sync); Throw_OnChange("option_linux_sync"); } }
		}

		[DataMember]
		public bool option_linux_resize_window
		{
			get { return (bool)GetConfigProperty("option_linux_resize_window", m_option_linux_resize_window); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_resize_window)) { SetConfigProperty("option_linux_resize_window", value, ref m_option_linux_resize_window); Throw_OnChange("option_linux_resize_window"); } }
		}

		[DataMember]
		public int option_linux_scale
		{
			// The cast needs a boxed int.
			get { return (int)GetConfigProperty("option_linux_scale", m_option_linux_scale); }
			// Any int is accepted, including zero and negatives; the setter only skips an
			// unchanged value.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_scale)) { SetConfigProperty("option_linux_scale", value, ref m_option_linux_scale); Throw_OnChange("option_linux_scale"); } }
		}

		[DataMember]
		public string option_linux_texture_page
		{
			get { return (string)GetConfigProperty("option_linux_texture_page", m_option_linux_texture_page); }
			// The texture page is stored as a plain string with no lookup or check in this model.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_texture_page)) { SetConfigProperty("option_linux_texture_page", value, ref m_option_linux_texture_page); Throw_OnChange("option_linux_texture_page"); } }
		}

		[DataMember]
		public bool option_linux_enable_steam
		{
			get { return (bool)GetConfigProperty("option_linux_enable_steam", m_option_linux_enable_steam); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_enable_steam)) { SetConfigProperty("option_linux_enable_steam", value, ref m_option_linux_enable_steam); Throw_OnChange("option_linux_enable_steam"); } }
		}

		[DataMember]
		public bool option_linux_disable_sandbox
		{
			get { return (bool)GetConfigProperty("option_linux_disable_sandbox", m_option_linux_disable_sandbox); }
			// Set through the same checks as the other flags; a deleted model keeps its last
			// value.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_linux_disable_sandbox)) { SetConfigProperty("option_linux_disable_sandbox", value, ref m_option_linux_disable_sandbox); Throw_OnChange("option_linux_disable_sandbox"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base options fields are copied first; if _copyModel is not a GMLinuxOptions_Model
			// the cast gives null and only those base fields change.
			base.Copy(_copyModel, _sendEvents);
			GMLinuxOptions_Model copyModel = _copyModel as GMLinuxOptions_Model;
			if (copyModel != null)
			{
				// Each field is compared and assigned directly, so these assignments do not check
				// m_locked or m_deleted as the setters do. An event fires only for a differing
				// field when _sendEvents is true: copying scale 2 onto scale 1, with all else
				// equal, fires only option_linux_scale.
				if (!ComparePropertyValue(m_option_linux_display_name, copyModel.m_option_linux_display_name)) { m_option_linux_display_name = copyModel.m_option_linux_display_name; if (_sendEvents) { Throw_OnChange("option_linux_display_name"); } }
				if (!ComparePropertyValue(m_option_linux_version, copyModel.m_option_linux_version)) { m_option_linux_version = copyModel.m_option_linux_version; if (_sendEvents) { Throw_OnChange("option_linux_version"); } }
				if (!ComparePropertyValue(m_option_linux_maintainer_email, copyModel.m_option_linux_maintainer_email)) { m_option_linux_maintainer_email = copyModel.m_option_linux_maintainer_email; if (_sendEvents) { Throw_OnChange("option_linux_maintainer_email"); } }
				if (!ComparePropertyValue(m_option_linux_homepage, copyModel.m_option_linux_homepage)) { m_option_linux_homepage = copyModel.m_option_linux_homepage; if (_sendEvents) { Throw_OnChange("option_linux_homepage"); } }
				if (!ComparePropertyValue(m_option_linux_short_desc, copyModel.m_option_linux_short_desc)) { m_option_linux_short_desc = copyModel.m_option_linux_short_desc; if (_sendEvents) { Throw_OnChange("option_linux_short_desc"); } }
				if (!ComparePropertyValue(m_option_linux_long_desc, copyModel.m_option_linux_long_desc)) { m_option_linux_long_desc = copyModel.m_option_linux_long_desc; if (_sendEvents) { Throw_OnChange("option_linux_long_desc"); } }
				if (!ComparePropertyValue(m_option_linux_splash_screen, copyModel.m_option_linux_splash_screen)) { m_option_linux_splash_screen = copyModel.m_option_linux_splash_screen; if (_sendEvents) { Throw_OnChange("option_linux_splash_screen"); } }
				if (!ComparePropertyValue(m_option_linux_display_splash, copyModel.m_option_linux_display_splash)) { m_option_linux_display_splash = copyModel.m_option_linux_display_splash; if (_sendEvents) { Throw_OnChange("option_linux_display_splash"); } }
				if (!ComparePropertyValue(m_option_linux_icon, copyModel.m_option_linux_icon)) { m_option_linux_icon = copyModel.m_option_linux_icon; if (_sendEvents) { Throw_OnChange("option_linux_icon"); } }
				if (!ComparePropertyValue(m_option_linux_start_fullscreen, copyModel.m_option_linux_start_fullscreen)) { m_option_linux_start_fullscreen = copyModel.m_option_linux_start_fullscreen; if (_sendEvents) { Throw_OnChange("option_linux_start_fullscreen"); } }
				if (!ComparePropertyValue(m_option_linux_allow_fullscreen, copyModel.m_option_linux_allow_fullscreen)) { m_option_linux_allow_fullscreen = copyModel.m_option_linux_allow_fullscreen; if (_sendEvents) { Throw_OnChange("option_linux_allow_fullscreen"); } }
				if (!ComparePropertyValue(m_option_linux_interpolate_pixels, copyModel.m_option_linux_interpolate_pixels)) { m_option_linux_interpolate_pixels = copyModel.m_option_linux_interpolate_pixels; if (_sendEvents) { Throw_OnChange("option_linux_interpolate_pixels"); } }
				if (!ComparePropertyValue(m_option_linux_display_cursor, copyModel.m_option_linux_display_cursor)) { m_option_linux_display_cursor = copyModel.m_option_linux_display_cursor; if (_sendEvents) { Throw_OnChange("option_linux_display_cursor"); } }
				if (!ComparePropertyValue(m_option_linux_sync, copyModel.m_option_linux_sync)) { m_option_linux_sync = copyModel.m_option_linux_sync; if (_sendEvents) { Throw_OnChange("option_linux_sync"); } }
				if (!ComparePropertyValue(m_option_linux_resize_window, copyModel.m_option_linux_resize_window)) { m_option_linux_resize_window = copyModel.m_option_linux_resize_window; if (_sendEvents) { Throw_OnChange("option_linux_resize_window"); } }
				if (!ComparePropertyValue(m_option_linux_scale, copyModel.m_option_linux_scale)) { m_option_linux_scale = copyModel.m_option_linux_scale; if (_sendEvents) { Throw_OnChange("option_linux_scale"); } }
				if (!ComparePropertyValue(m_option_linux_texture_page, copyModel.m_option_linux_texture_page)) { m_option_linux_texture_page = copyModel.m_option_linux_texture_page; if (_sendEvents) { Throw_OnChange("option_linux_texture_page"); } }
				if (!ComparePropertyValue(m_option_linux_enable_steam, copyModel.m_option_linux_enable_steam)) { m_option_linux_enable_steam = copyModel.m_option_linux_enable_steam; if (_sendEvents) { Throw_OnChange("option_linux_enable_steam"); } }
				if (!ComparePropertyValue(m_option_linux_disable_sandbox, copyModel.m_option_linux_disable_sandbox)) { m_option_linux_disable_sandbox = copyModel.m_option_linux_disable_sandbox; if (_sendEvents) { Throw_OnChange("option_linux_disable_sandbox"); } }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			// Base options fields are transferred before the Linux fields, so base entries come
			// first in _changeList.
			base.OverwriteWithModel(_copyModel, _changeList);
			GMLinuxOptions_Model copyModel = _copyModel as GMLinuxOptions_Model;
			if (copyModel != null)
			{
				// Each difference is assigned and recorded as a ModelPropertyChange naming this
				// model and the property, in field order, instead of fired. If only the display
				// name and scale differ, the list gains two entries, display name first;
				// _changeList must be non-null whenever anything differs.
				if (!ComparePropertyValue(m_option_linux_display_name, copyModel.m_option_linux_display_name)) { m_option_linux_display_name = copyModel.m_option_linux_display_name; _changeList.Add(new ModelPropertyChange(this, "option_linux_display_name")); }
				if (!ComparePropertyValue(m_option_linux_version, copyModel.m_option_linux_version)) { m_option_linux_version = copyModel.m_option_linux_version; _changeList.Add(new ModelPropertyChange(this, "option_linux_version")); }
				if (!ComparePropertyValue(m_option_linux_maintainer_email, copyModel.m_option_linux_maintainer_email)) { m_option_linux_maintainer_email = copyModel.m_option_linux_maintainer_email; _changeList.Add(new ModelPropertyChange(this, "option_linux_maintainer_email")); }
				if (!ComparePropertyValue(m_option_linux_homepage, copyModel.m_option_linux_homepage)) { m_option_linux_homepage = copyModel.m_option_linux_homepage; _changeList.Add(new ModelPropertyChange(this, "option_linux_homepage")); }
				if (!ComparePropertyValue(m_option_linux_short_desc, copyModel.m_option_linux_short_desc)) { m_option_linux_short_desc = copyModel.m_option_linux_short_desc; _changeList.Add(new ModelPropertyChange(this, "option_linux_short_desc")); }
				if (!ComparePropertyValue(m_option_linux_long_desc, copyModel.m_option_linux_long_desc)) { m_option_linux_long_desc = copyModel.m_option_linux_long_desc; _changeList.Add(new ModelPropertyChange(this, "option_linux_long_desc")); }
				if (!ComparePropertyValue(m_option_linux_splash_screen, copyModel.m_option_linux_splash_screen)) { m_option_linux_splash_screen = copyModel.m_option_linux_splash_screen; _changeList.Add(new ModelPropertyChange(this, "option_linux_splash_screen")); }
				if (!ComparePropertyValue(m_option_linux_display_splash, copyModel.m_option_linux_display_splash)) { m_option_linux_display_splash = copyModel.m_option_linux_display_splash; _changeList.Add(new ModelPropertyChange(this, "option_linux_display_splash")); }
				if (!ComparePropertyValue(m_option_linux_icon, copyModel.m_option_linux_icon)) { m_option_linux_icon = copyModel.m_option_linux_icon; _changeList.Add(new ModelPropertyChange(this, "option_linux_icon")); }
				if (!ComparePropertyValue(m_option_linux_start_fullscreen, copyModel.m_option_linux_start_fullscreen)) { m_option_linux_start_fullscreen = copyModel.m_option_linux_start_fullscreen; _changeList.Add(new ModelPropertyChange(this, "option_linux_start_fullscreen")); }
				if (!ComparePropertyValue(m_option_linux_allow_fullscreen, copyModel.m_option_linux_allow_fullscreen)) { m_option_linux_allow_fullscreen = copyModel.m_option_linux_allow_fullscreen; _changeList.Add(new ModelPropertyChange(this, "option_linux_allow_fullscreen")); }
				if (!ComparePropertyValue(m_option_linux_interpolate_pixels, copyModel.m_option_linux_interpolate_pixels)) { m_option_linux_interpolate_pixels = copyModel.m_option_linux_interpolate_pixels; _changeList.Add(new ModelPropertyChange(this, "option_linux_interpolate_pixels")); }
				if (!ComparePropertyValue(m_option_linux_display_cursor, copyModel.m_option_linux_display_cursor)) { m_option_linux_display_cursor = copyModel.m_option_linux_display_cursor; _changeList.Add(new ModelPropertyChange(this, "option_linux_display_cursor")); }
				if (!ComparePropertyValue(m_option_linux_sync, copyModel.m_option_linux_sync)) { m_option_linux_sync = copyModel.m_option_linux_sync; _changeList.Add(new ModelPropertyChange(this, "option_linux_sync")); }
				if (!ComparePropertyValue(m_option_linux_resize_window, copyModel.m_option_linux_resize_window)) { m_option_linux_resize_window = copyModel.m_option_linux_resize_window; _changeList.Add(new ModelPropertyChange(this, "option_linux_resize_window")); }
				if (!ComparePropertyValue(m_option_linux_scale, copyModel.m_option_linux_scale)) { m_option_linux_scale = copyModel.m_option_linux_scale; _changeList.Add(new ModelPropertyChange(this, "option_linux_scale")); }
				if (!ComparePropertyValue(m_option_linux_texture_page, copyModel.m_option_linux_texture_page)) { m_option_linux_texture_page = copyModel.m_option_linux_texture_page; _changeList.Add(new ModelPropertyChange(this, "option_linux_texture_page")); }
				if (!ComparePropertyValue(m_option_linux_enable_steam, copyModel.m_option_linux_enable_steam)) { m_option_linux_enable_steam = copyModel.m_option_linux_enable_steam; _changeList.Add(new ModelPropertyChange(this, "option_linux_enable_steam")); }
				if (!ComparePropertyValue(m_option_linux_disable_sandbox, copyModel.m_option_linux_disable_sandbox)) { m_option_linux_disable_sandbox = copyModel.m_option_linux_disable_sandbox; _changeList.Add(new ModelPropertyChange(this, "option_linux_disable_sandbox")); }
			}
		}

		/// <summary>
		/// Returns the base list unchanged, because every field here is a plain value and none is a
		/// sub-model.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		/// <summary>
		/// The results of CreateAccess are cached by the controller and view properties, which call
		/// these only while their field is null.
		/// </summary>
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMLinuxOptions_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMLinuxOptions_View)); }

		/// <summary>
		/// The delete, destroy and dispose overrides call only the base class and add no work of
		/// their own.
		/// </summary>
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

		/// <summary>
		/// Config pushes and pops forward to the base class unchanged, since this class declares no
		/// collection fields.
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
		/// The body is empty and does not call the base implementation, so nothing runs here for
		/// this model.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		/// <summary>
		/// Also empty: no sub-model deltas are added to _configDeltas.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Hides the base Clone to return the concrete type; the cast throws InvalidCastException
		/// if base.Clone returns another type.
		/// </summary>
		public new GMLinuxOptions_Model Clone() { return (GMLinuxOptions_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
