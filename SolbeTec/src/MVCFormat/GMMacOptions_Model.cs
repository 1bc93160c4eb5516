/*
 * Holds the macOS build options of a project model as 27 typed properties, each backed by a
 * private field and read and written through the base model's config-property helpers. A setter is
 * ignored while the model is locked or deleted, or when the new value equals the current one.
 * Otherwise it stores the value and then raises a change event named after the property. Copy and
 * OverwriteWithModel take every field from another model of the same type after the base class
 * handles its own part; Copy raises change events, while OverwriteWithModel records the changes in
 * a list the caller supplies. The controller and view are created lazily on first access, and the
 * other lifecycle overrides only forward to the base class.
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
	/// Data of a GMMacOptions: the values its controller (GMMacOptions_Controller) edits and its view
	/// (GMMacOptions_View) shows.
	/// </summary>
	[DataContract]
	public class GMMacOptions_Model : GMOptionsBase_Model
	{
		/// <summary>
		/// Hides the base class's static member of the same name, so code reaching it through
		/// GMMacOptions_Model gets this value and code using the base type gets the base one. The
		/// string is parsed again on every read, and the parameterless and Guid constructors store
		/// the result in m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// String backing fields start as empty strings rather than null, so a new model passes a
		/// non-null default into GetConfigProperty, and Copy compares and copies empty strings
		/// instead of nulls.
		/// </summary>
		private string m_option_mac_app_id = "";
		/// <summary>
		/// Has no initializer, so it starts at the default of BuildVersion rather than at an
		/// explicit value like the string fields.
		/// </summary>
		private BuildVersion m_option_mac_version;
		private string m_option_mac_output_dir = "";
		private string m_option_mac_team_id = "";
		private string m_option_mac_signing_identity = "";
		private string m_option_mac_copyright = "";
		private string m_option_mac_splash_png = "";
		private string m_option_mac_icon_png = "";
		/// <summary>
		/// Boolean fields start false and m_option_mac_scale starts at 0 until a setter, Copy or
		/// OverwriteWithModel writes them.
		/// </summary>
		private bool m_option_mac_menu_dock;
		private bool m_option_mac_display_cursor;
		private bool m_option_mac_start_fullscreen;
		private bool m_option_mac_allow_fullscreen;
		private bool m_option_mac_interpolate_pixels;
		private bool m_option_mac_vsync;
		private bool m_option_mac_resize_window;
		private bool m_option_mac_enable_retina;
		private int m_option_mac_scale;
		private string m_option_mac_texture_page = "";
		private bool m_option_mac_build_app_store;
		private bool m_option_mac_allow_incoming_network;
		private bool m_option_mac_allow_outgoing_network;
		private string m_option_mac_app_category = "";
		private bool m_option_mac_enable_steam;
		private bool m_option_mac_disable_sandbox;
		private bool m_option_mac_apple_sign_in;
		private string m_option_mac_min_version = "";
		private string m_option_mac_display_name = "";

		/// <summary>
		/// Creates the controller on first read through CreateController and caches it in
		/// m_controller, so later reads return the same object. The as-cast yields null rather than
		/// throwing if m_controller holds some other type. Because the property is declared new,
		/// code holding a GMOptionsBase_Model reference reaches the base member instead.
		/// </summary>
		public new GMMacOptions_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMMacOptions_Controller; } }
		/// <summary>
		/// Uses the same lazy pattern as controller, with CreateView and m_view: the first read
		/// creates the view and every later read returns the cached one.
		/// </summary>
		public new GMMacOptions_View view { get { if (m_view == null) { CreateView(); } return m_view as GMMacOptions_View; } }

		/// <summary>
		/// Reports the base options model type as the parent type, a fixed value that does not
		/// depend on the instance.
		/// </summary>
		public new Type parentType { get { return typeof(GMOptionsBase_Model); } }
		/// <summary>
		/// Returns the instance itself, typed as its base model rather than as a separate object,
		/// so parent and this are the same reference.
		/// </summary>
		public new GMOptionsBase_Model parent { get { return this; } }

		#region Construction
		/// <summary>
		/// Parameterless construction sets the model name and stores the current version taken from
		/// LatestMVCVersion.
		/// </summary>
		public GMMacOptions_Model() : base()
		{
			m_modelName = "GMMacOptions";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// After the base constructor has taken the id and ModelManager, sets the same name and
		/// version as the parameterless constructor.
		/// </summary>
		public GMMacOptions_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMMacOptions";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Builds this model from _cloneModel through the base constructor and then sets only the
		/// model name. This body assigns neither m_mvcversion nor any of the mac option fields, so
		/// those hold whatever the base constructor leaves in them.
		/// </summary>
		public GMMacOptions_Model(Guid _id, ModelManager _pModelManager, GMMacOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMMacOptions";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// The attribute sits on the property rather than the field, so a serializer honouring
		/// these attributes reads through the getter and writes through the setter, including the
		/// setter's lock, delete and equality checks.
		/// </summary>
		[DataMember]
		public string option_mac_app_id
		{
			// Passes the property name and the backing field to GetConfigProperty and casts what
			// comes back, so callers see whatever that helper returns for this name, with the
			// field given to it alongside. The cast throws if the helper returns an object that is
			// not a string.
			get { return (string)GetConfigProperty("option_mac_app_id", m_option_mac_app_id); }
			// Does nothing while m_locked or m_deleted is set, or when ComparePropertyValue finds
			// the new value equal to the current getter result; the comparison uses the getter,
			// not the field directly. Only when all three tests pass does SetConfigProperty
			// receive the name, the value and the field by reference. Throw_OnChange is raised
			// only after that store, so no event is sent for a skipped change. For example,
			// setting the same id twice raises the event once.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_app_id)) { SetConfigProperty("option_mac_app_id", value, ref m_option_mac_app_id); Throw_OnChange("option_mac_app_id"); } }
		}

		[DataMember]
		public BuildVersion option_mac_version
		{
			// The cast to BuildVersion means GetConfigProperty must return a BuildVersion for this
			// name; any other object type makes the cast throw an InvalidCastException.
			get { return (BuildVersion)GetConfigProperty("option_mac_version", m_option_mac_version); }
			// Uses the same order as the other setters (guard, then store, then notify), comparing
			// the new BuildVersion with the current getter result through ComparePropertyValue.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_version)) { SetConfigProperty("option_mac_version", value, ref m_option_mac_version); Throw_OnChange("option_mac_version"); } }
		}

		[DataMember]
		public string option_mac_output_dir
		{
			get { return (string)GetConfigProperty("option_mac_output_dir", m_option_mac_output_dir); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_output_dir)) { SetConfigProperty("option_mac_output_dir", value, ref m_option_mac_output_dir); Throw_OnChange("option_mac_output_dir"); } }
		}

		[DataMember]
		public string option_mac_team_id
		{
			get { return (string)GetConfigProperty("option_mac_team_id", m_option_mac_team_id); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_team_id)) { SetConfigProperty("option_mac_team_id", value, ref m_option_mac_team_id); Throw_OnChange("option_mac_team_id"); } }
		}

		[DataMember]
		public string option_mac_signing_identity
		{
			get { return (string)GetConfigProperty("option_mac_signing_identity", m_option_mac_signing_identity); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_signing_identity)) { SetConfigProperty("option_mac_signing_identity", value, ref m_option_mac_signing_identity); Throw_OnChange("option_mac_signing_identity"); } }
		}

		[DataMember]
		public string option_mac_copyright
		{
			get { return (string)GetConfigProperty("option_mac_copyright", m_option_mac_copyright); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_copyright)) { SetConfigProperty("option_mac_copyright", value, ref m_option_mac_copyright); Throw_OnChange("option_mac_copyright"); } }
		}

		[DataMember]
		public string option_mac_splash_png
		{
			get { return (string)GetConfigProperty("option_mac_splash_png", m_option_mac_splash_png); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_splash_png)) { SetConfigProperty("option_mac_splash_png", value, ref m_option_mac_splash_png); Throw_OnChange("option_mac_splash_png"); } }
		}

		[DataMember]
		public string option_mac_icon_png
		{
			get { return (string)GetConfigProperty("option_mac_icon_png", m_option_mac_icon_png); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_icon_png)) { SetConfigProperty("option_mac_icon_png", value, ref m_option_mac_icon_png); Throw_OnChange("option_mac_icon_png"); } }
		}

		[DataMember]
		public bool option_mac_menu_dock
		{
			// Casting the returned object to bool unboxes it, so a null or non-bool result from
			// GetConfigProperty throws here instead of reading as false.
			get { return (bool)GetConfigProperty("option_mac_menu_dock", m_option_mac_menu_dock); }
			// As with the string setters, setting a flag to its current value changes nothing and
			// raises no event; toggling it true and then false raises two events.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_menu_dock)) { SetConfigProperty("option_mac_menu_dock", value, ref m_option_mac_menu_dock); Throw_OnChange("option_mac_menu_dock"); } }
		}

		[DataMember]
		public bool option_mac_display_cursor
		{
			get { return (bool)GetConfigProperty("option_mac_display_cursor", m_option_mac_display_cursor); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_display_cursor)) { SetConfigProperty("option_mac_display_cursor", value, ref m_option_mac_display_cursor); Throw_OnChange("option_mac_display_cursor"); } }
		}

		[DataMember]
		public bool option_mac_start_fullscreen
		{
			get { return (bool)GetConfigProperty("option_mac_start_fullscreen", m_option_mac_start_fullscreen); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_start_fullscreen)) { SetConfigProperty("option_mac_start_fullscreen", value, ref m_option_mac_start_fullscreen); Throw_OnChange("option_mac_start_fullscreen"); } }
		}

		[DataMember]
		public bool option_mac_allow_fullscreen
		{
			get { return (bool)GetConfigProperty("option_mac_allow_fullscreen", m_option_mac_allow_fullscreen); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_allow_fullscreen)) { SetConfigProperty("option_mac_allow_fullscreen", value, ref m_option_mac_allow_fullscreen); Throw_OnChange("option_mac_allow_fullscreen"); } }
		}

		[DataMember]
		public bool option_mac_interpolate_pixels
		{
			get { return (bool)GetConfigProperty("option_mac_interpolate_pixels", m_option_mac_interpolate_pixels); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_interpolate_pixels)) { SetConfigProperty("option_mac_interpolate_pixels", value, ref m_option_mac_interpolate_pixels); Throw_OnChange("option_mac_interpolate_pixels"); } }
		}

		[DataMember]
		public bool option_mac_vsync
		{
			get { return (bool)GetConfigProperty("option_mac_vsync", m_option_mac_vsync); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_vsync)) { SetConfigProperty("option_mac_vsync", value, ref m_option_mac_vsync); Throw_OnChange("option_mac_vsync"); } }
		}

		[DataMember]
		public bool option_mac_resize_window
		{
			get { return (bool)GetConfigProperty("option_mac_resize_window", m_option_mac_resize_window); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_resize_window)) { SetConfigProperty("option_mac_resize_window", value, ref m_option_mac_resize_window); Throw_OnChange("option_mac_resize_window"); } }
		}

		[DataMember]
		public bool option_mac_enable_retina
		{
			get { return (bool)GetConfigProperty("option_mac_enable_retina", m_option_mac_enable_retina); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_enable_retina)) { SetConfigProperty("option_mac_enable_retina", value, ref m_option_mac_enable_retina); Throw_OnChange("option_mac_enable_retina"); } }
		}

		[DataMember]
		public int option_mac_scale
		{
			// Unboxes to int, so the helper must return a boxed int for this name; a boxed long or
			// any other numeric type throws instead of converting.
			get { return (int)GetConfigProperty("option_mac_scale", m_option_mac_scale); }
			// No range is enforced on the scale. Any int, including zero or a negative value,
			// reaches SetConfigProperty as long as it differs from the current value and the model
			// is neither locked nor deleted.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_scale)) { SetConfigProperty("option_mac_scale", value, ref m_option_mac_scale); Throw_OnChange("option_mac_scale"); } }
		}

		[DataMember]
		public string option_mac_texture_page
		{
			get { return (string)GetConfigProperty("option_mac_texture_page", m_option_mac_texture_page); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_texture_page)) { SetConfigProperty("option_mac_texture_page", value, ref m_option_mac_texture_page); Throw_OnChange("option_mac_texture_page"); } }
		}

		[DataMember]
		public bool option_mac_build_app_store
		{
			get { return (bool)GetConfigProperty("option_mac_build_app_store", m_option_mac_build_app_store); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_build_app_store)) { SetConfigProperty("option_mac_build_app_store", value, ref m_option_mac_build_app_store); Throw_OnChange("option_mac_build_app_store"); } }
		}

		[DataMember]
		public bool option_mac_allow_incoming_network
		{
			get { return (bool)GetConfigProperty("option_mac_allow_incoming_network", m_option_mac_allow_incoming_network); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_allow_incoming_network)) { SetConfigProperty("option_mac_allow_incoming_network", value, ref m_option_mac_allow_incoming_network); Throw_OnChange("option_mac_allow_incoming_network"); } }
		}

		[DataMember]
		public bool option_mac_allow_outgoing_network
		{
			get { return (bool)GetConfigProperty("option_mac_allow_outgoing_network", m_option_mac_allow_outgoing_network); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_allow_outgoing_network)) { SetConfigProperty("option_mac_allow_outgoing_network", value, ref m_option_mac_allow_outgoing_network); Throw_OnChange("option_mac_allow_outgoing_network"); } }
		}

		[DataMember]
		public string option_mac_app_category
		{
			get { return (string)GetConfigProperty("option_mac_app_category", m_option_mac_app_category); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_app_category)) { SetConfigProperty("option_mac_app_category", value, ref m_option_mac_app_category); Throw_OnChange("option_mac_app_category"); } }
		}

		[DataMember]
		public bool option_mac_enable_steam
		{
			get { return (bool)GetConfigProperty("option_mac_enable_steam", m_option_mac_enable_steam); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_enable_steam)) { SetConfigProperty("option_mac_enable_steam", value, ref m_option_mac_enable_steam); Throw_OnChange("option_mac_enable_steam"); } }
		}

		[DataMember]
		public bool option_mac_disable_sandbox
		{
			get { return (bool)GetConfigProperty("option_mac_disable_sandbox", m_option_mac_disable_sandbox); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_disable_sandbox)) { SetConfigProperty("option_mac_disable_sandbox", value, ref m_option_mac_disable_sandbox); Throw_OnChange("option_mac_disable_sandbox"); } }
		}

		[DataMember]
		public bool option_mac_apple_sign_in
		{
			get { return (bool)GetConfigProperty("option_mac_apple_sign_in", m_option_mac_apple_sign_in); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_apple_sign_in)) { SetConfigProperty("option_mac_apple_sign_in", value, ref m_option_mac_apple_sign_in); Throw_OnChange("option_mac_apple_sign_in"); } }
		}

		[DataMember]
		public string option_mac_min_version
		{
			get { return (string)GetConfigProperty("option_mac_min_version", m_option_mac_min_version); }
			// Stored as free text like the other string options; no format is checked, so any
			// string, including an empty one, is accepted when it differs from the current value.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_min_version)) { SetConfigProperty("option_mac_min_version", value, ref m_option_mac_min_version); Throw_OnChange("option_mac_min_version"); } }
		}

		[DataMember]
		public string option_mac_display_name
		{
			get { return (string)GetConfigProperty("option_mac_display_name", m_option_mac_display_name); }
			// This is the last of the 27 properties. A new option needs a field, a property with
			// this get and set pattern, and matching lines in Copy and OverwriteWithModel;
			// otherwise copies and overwrites leave it out.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_mac_display_name)) { SetConfigProperty("option_mac_display_name", value, ref m_option_mac_display_name); Throw_OnChange("option_mac_display_name"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Runs base.Copy first so inherited state is copied before this type's fields. It then
		/// copies the mac fields only when _copyModel is a GMMacOptions_Model; for any other model
		/// type the as-cast yields null and only the base part is copied.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMMacOptions_Model copyModel = _copyModel as GMMacOptions_Model;
			if (copyModel != null)
			{
				// Each line compares the raw backing fields, not the properties, so Copy bypasses
				// GetConfigProperty, SetConfigProperty and the lock and delete checks. A field is
				// written only if the values differ, and its event is raised only then and only
				// when _sendEvents is true. For example, copying a model whose app id matches this
				// one leaves the field alone and raises nothing.
				if (!ComparePropertyValue(m_option_mac_app_id, copyModel.m_option_mac_app_id)) { m_option_mac_app_id = copyModel.m_option_mac_app_id; if (_sendEvents) { Throw_OnChange("option_mac_app_id"); } }
				if (!ComparePropertyValue(m_option_mac_version, copyModel.m_option_mac_version)) { m_option_mac_version = copyModel.m_option_mac_version; if (_sendEvents) { Throw_OnChange("option_mac_version"); } }
				if (!ComparePropertyValue(m_option_mac_output_dir, copyModel.m_option_mac_output_dir)) { m_option_mac_output_dir = copyModel.m_option_mac_output_dir; if (_sendEvents) { Throw_OnChange("option_mac_output_dir"); } }
				if (!ComparePropertyValue(m_option_mac_team_id, copyModel.m_option_mac_team_id)) { m_option_mac_team_id = copyModel.m_option_mac_team_id; if (_sendEvents) { Throw_OnChange("option_mac_team_id"); } }
				if (!ComparePropertyValue(m_option_mac_signing_identity, copyModel.m_option_mac_signing_identity)) { m_option_mac_signing_identity = copyModel.m_option_mac_signing_identity; if (_sendEvents) { Throw_OnChange("option_mac_signing_identity"); } }
				if (!ComparePropertyValue(m_option_mac_copyright, copyModel.m_option_mac_copyright)) { m_option_mac_copyright = copyModel.m_option_mac_copyright; if (_sendEvents) { Throw_OnChange("option_mac_copyright"); } }
				if (!ComparePropertyValue(m_option_mac_splash_png, copyModel.m_option_mac_splash_png)) { m_option_mac_splash_png = copyModel.m_option_mac_splash_png; if (_sendEvents) { Throw_OnChange("option_mac_splash_png"); } }
				if (!ComparePropertyValue(m_option_mac_icon_png, copyModel.m_option_mac_icon_png)) { m_option_mac_icon_png = copyModel.m_option_mac_icon_png; if (_sendEvents) { Throw_OnChange("option_mac_icon_png"); } }
				if (!ComparePropertyValue(m_option_mac_menu_dock, copyModel.m_option_mac_menu_dock)) { m_option_mac_menu_dock = copyModel.m_option_mac_menu_dock; if (_sendEvents) { Throw_OnChange("option_mac_menu_dock"); } }
				if (!ComparePropertyValue(m_option_mac_display_cursor, copyModel.m_option_mac_display_cursor)) { m_option_mac_display_cursor = copyModel.m_option_mac_display_cursor; if (_sendEvents) { Throw_OnChange("option_mac_display_cursor"); } }
				if (!ComparePropertyValue(m_option_mac_start_fullscreen, copyModel.m_option_mac_start_fullscreen)) { m_option_mac_start_fullscreen = copyModel.m_option_mac_start_fullscreen; if (_sendEvents) { Throw_OnChange("option_mac_start_fullscreen"); } }
				if (!ComparePropertyValue(m_option_mac_allow_fullscreen, copyModel.m_option_mac_allow_fullscreen)) { m_option_mac_allow_fullscreen = copyModel.m_option_mac_allow_fullscreen; if (_sendEvents) { Throw_OnChange("option_mac_allow_fullscreen"); } }
				if (!ComparePropertyValue(m_option_mac_interpolate_pixels, copyModel.m_option_mac_interpolate_pixels)) { m_option_mac_interpolate_pixels = copyModel.m_option_mac_interpolate_pixels; if (_sendEvents) { Throw_OnChange("option_mac_interpolate_pixels"); } }
				if (!ComparePropertyValue(m_option_mac_vsync, copyModel.m_option_mac_vsync)) { m_option_mac_vsync = copyModel.m_option_mac_vsync; if (_sendEvents) { Throw_OnChange("option_mac_vsync"); } }
				if (!ComparePropertyValue(m_option_mac_resize_window, copyModel.m_option_mac_resize_window)) { m_option_mac_resize_window = copyModel.m_option_mac_resize_window; if (_sendEvents) { Throw_OnChange("option_mac_resize_window"); } }
				if (!ComparePropertyValue(m_option_mac_enable_retina, copyModel.m_option_mac_enable_retina)) { m_option_mac_enable_retina = copyModel.m_option_mac_enable_retina; if (_sendEvents) { Throw_OnChange("option_mac_enable_retina"); } }
				// Copies the scale by plain int assignment; when both models already hold the same
				// scale, no event is raised even with _sendEvents true.
				if (!ComparePropertyValue(m_option_mac_scale, copyModel.m_option_mac_scale)) { m_option_mac_scale = copyModel.m_option_mac_scale; if (_sendEvents) { Throw_OnChange("option_mac_scale"); } }
				if (!ComparePropertyValue(m_option_mac_texture_page, copyModel.m_option_mac_texture_page)) { m_option_mac_texture_page = copyModel.m_option_mac_texture_page; if (_sendEvents) { Throw_OnChange("option_mac_texture_page"); } }
				if (!ComparePropertyValue(m_option_mac_build_app_store, copyModel.m_option_mac_build_app_store)) { m_option_mac_build_app_store = copyModel.m_option_mac_build_app_store; if (_sendEvents) { Throw_OnChange("option_mac_build_app_store"); } }
				if (!ComparePropertyValue(m_option_mac_allow_incoming_network, copyModel.m_option_mac_allow_incoming_network)) { m_option_mac_allow_incoming_network = copyModel.m_option_mac_allow_incoming_network; if (_sendEvents) { Throw_OnChange("option_mac_allow_incoming_network"); } }
				if (!ComparePropertyValue(m_option_mac_allow_outgoing_network, copyModel.m_option_mac_allow_outgoing_network)) { m_option_mac_allow_outgoing_network = copyModel.m_option_mac_allow_outgoing_network; if (_sendEvents) { Throw_OnChange("option_mac_allow_outgoing_network"); } }
				if (!ComparePropertyValue(m_option_mac_app_category, copyModel.m_option_mac_app_category)) { m_option_mac_app_category = copyModel.m_option_mac_app_category; if (_sendEvents) { Throw_OnChange("option_mac_app_category"); } }
				if (!ComparePropertyValue(m_option_mac_enable_steam, copyModel.m_option_mac_enable_steam)) { m_option_mac_enable_steam = copyModel.m_option_mac_enable_steam; if (_sendEvents) { Throw_OnChange("option_mac_enable_steam"); } }
				if (!ComparePropertyValue(m_option_mac_disable_sandbox, copyModel.m_option_mac_disable_sandbox)) { m_option_mac_disable_sandbox = copyModel.m_option_mac_disable_sandbox; if (_sendEvents) { Throw_OnChange("option_mac_disable_sandbox"); } }
				if (!ComparePropertyValue(m_option_mac_apple_sign_in, copyModel.m_option_mac_apple_sign_in)) { m_option_mac_apple_sign_in = copyModel.m_option_mac_apple_sign_in; if (_sendEvents) { Throw_OnChange("option_mac_apple_sign_in"); } }
				if (!ComparePropertyValue(m_option_mac_min_version, copyModel.m_option_mac_min_version)) { m_option_mac_min_version = copyModel.m_option_mac_min_version; if (_sendEvents) { Throw_OnChange("option_mac_min_version"); } }
				// Events are raised one at a time in declaration order as each field is updated,
				// so a listener for an early property can see later fields still holding their old
				// values.
				if (!ComparePropertyValue(m_option_mac_display_name, copyModel.m_option_mac_display_name)) { m_option_mac_display_name = copyModel.m_option_mac_display_name; if (_sendEvents) { Throw_OnChange("option_mac_display_name"); } }
			}
		}

		/// <summary>
		/// Works like Copy, handling the base part first and then the mac fields only for a
		/// GMMacOptions_Model. Instead of raising events, it appends a ModelPropertyChange for each
		/// field that actually changed and leaves the caller to act on the list. _changeList must
		/// be non-null whenever any field differs, because Add is called on it directly.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMMacOptions_Model copyModel = _copyModel as GMMacOptions_Model;
			if (copyModel != null)
			{
				// Uses the same raw-field comparison as Copy, so the lock and delete flags are not
				// consulted. Unchanged fields add nothing; if the two models already agree, this
				// class adds no entries to the list.
				if (!ComparePropertyValue(m_option_mac_app_id, copyModel.m_option_mac_app_id)) { m_option_mac_app_id = copyModel.m_option_mac_app_id; _changeList.Add(new ModelPropertyChange(this, "option_mac_app_id")); }
				if (!ComparePropertyValue(m_option_mac_version, copyModel.m_option_mac_version)) { m_option_mac_version = copyModel.m_option_mac_version; _changeList.Add(new ModelPropertyChange(this, "option_mac_version")); }
				if (!ComparePropertyValue(m_option_mac_output_dir, copyModel.m_option_mac_output_dir)) { m_option_mac_output_dir = copyModel.m_option_mac_output_dir; _changeList.Add(new ModelPropertyChange(this, "option_mac_output_dir")); }
				if (!ComparePropertyValue(m_option_mac_team_id, copyModel.m_option_mac_team_id)) { m_option_mac_team_id = copyModel.m_option_mac_team_id; _changeList.Add(new ModelPropertyChange(this, "option_mac_team_id")); }
				if (!ComparePropertyValue(m_option_mac_signing_identity, copyModel.m_option_mac_signing_identity)) { m_option_mac_signing_identity = copyModel.m_option_mac_signing_identity; _changeList.Add(new ModelPropertyChange(this, "option_mac_signing_identity")); }
				if (!ComparePropertyValue(m_option_mac_copyright, copyModel.m_option_mac_copyright)) { m_option_mac_copyright = copyModel.m_option_mac_copyright; _changeList.Add(new ModelPropertyChange(this, "option_mac_copyright")); }
				if (!ComparePropertyValue(m_option_mac_splash_png, copyModel.m_option_mac_splash_png)) { m_option_mac_splash_png = copyModel.m_option_mac_splash_png; _changeList.Add(new ModelPropertyChange(this, "option_mac_splash_png")); }
				if (!ComparePropertyValue(m_option_mac_icon_png, copyModel.m_option_mac_icon_png)) { m_option_mac_icon_png = copyModel.m_option_mac_icon_png; _changeList.Add(new ModelPropertyChange(this, "option_mac_icon_png")); }
				if (!ComparePropertyValue(m_option_mac_menu_dock, copyModel.m_option_mac_menu_dock)) { m_option_mac_menu_dock = copyModel.m_option_mac_menu_dock; _changeList.Add(new ModelPropertyChange(this, "option_mac_menu_dock")); }
				if (!ComparePropertyValue(m_option_mac_display_cursor, copyModel.m_option_mac_display_cursor)) { m_option_mac_display_cursor = copyModel.m_option_mac_display_cursor; _changeList.Add(new ModelPropertyChange(this, "option_mac_display_cursor")); }
				if (!ComparePropertyValue(m_option_mac_start_fullscreen, copyModel.m_option_mac_start_fullscreen)) { m_option_mac_start_fullscreen = copyModel.m_option_mac_start_fullscreen; _changeList.Add(new ModelPropertyChange(this, "option_mac_start_fullscreen")); }
				if (!ComparePropertyValue(m_option_mac_allow_fullscreen, copyModel.m_option_mac_allow_fullscreen)) { m_option_mac_allow_fullscreen = copyModel.m_option_mac_allow_fullscreen; _changeList.Add(new ModelPropertyChange(this, "option_mac_allow_fullscreen")); }
				if (!ComparePropertyValue(m_option_mac_interpolate_pixels, copyModel.m_option_mac_interpolate_pixels)) { m_option_mac_interpolate_pixels = copyModel.m_option_mac_interpolate_pixels; _changeList.Add(new ModelPropertyChange(this, "option_mac_interpolate_pixels")); }
				if (!ComparePropertyValue(m_option_mac_vsync, copyModel.m_option_mac_vsync)) { m_option_mac_vsync = copyModel.m_option_mac_vsync; _changeList.Add(new ModelPropertyChange(this, "option_mac_vsync")); }
				if (!ComparePropertyValue(m_option_mac_resize_window, copyModel.m_option_mac_resize_window)) { m_option_mac_resize_window = copyModel.m_option_mac_resize_window; _changeList.Add(new ModelPropertyChange(this, "option_mac_resize_window")); }
				if (!ComparePropertyValue(m_option_mac_enable_retina, copyModel.m_option_mac_enable_retina)) { m_option_mac_enable_retina = copyModel.m_option_mac_enable_retina; _changeList.Add(new ModelPropertyChange(this, "option_mac_enable_retina")); }
				if (!ComparePropertyValue(m_option_mac_scale, copyModel.m_option_mac_scale)) { m_option_mac_scale = copyModel.m_option_mac_scale; _changeList.Add(new ModelPropertyChange(this, "option_mac_scale")); }
				if (!ComparePropertyValue(m_option_mac_texture_page, copyModel.m_option_mac_texture_page)) { m_option_mac_texture_page = copyModel.m_option_mac_texture_page; _changeList.Add(new ModelPropertyChange(this, "option_mac_texture_page")); }
				if (!ComparePropertyValue(m_option_mac_build_app_store, copyModel.m_option_mac_build_app_store)) { m_option_mac_build_app_store = copyModel.m_option_mac_build_app_store; _changeList.Add(new ModelPropertyChange(this, "option_mac_build_app_store")); }
				if (!ComparePropertyValue(m_option_mac_allow_incoming_network, copyModel.m_option_mac_allow_incoming_network)) { m_option_mac_allow_incoming_network = copyModel.m_option_mac_allow_incoming_network; _changeList.Add(new ModelPropertyChange(this, "option_mac_allow_incoming_network")); }
				if (!ComparePropertyValue(m_option_mac_allow_outgoing_network, copyModel.m_option_mac_allow_outgoing_network)) { m_option_mac_allow_outgoing_network = copyModel.m_option_mac_allow_outgoing_network; _changeList.Add(new ModelPropertyChange(this, "option_mac_allow_outgoing_network")); }
				if (!ComparePropertyValue(m_option_mac_app_category, copyModel.m_option_mac_app_category)) { m_option_mac_app_category = copyModel.m_option_mac_app_category; _changeList.Add(new ModelPropertyChange(this, "option_mac_app_category")); }
				if (!ComparePropertyValue(m_option_mac_enable_steam, copyModel.m_option_mac_enable_steam)) { m_option_mac_enable_steam = copyModel.m_option_mac_enable_steam; _changeList.Add(new ModelPropertyChange(this, "option_mac_enable_steam")); }
				if (!ComparePropertyValue(m_option_mac_disable_sandbox, copyModel.m_option_mac_disable_sandbox)) { m_option_mac_disable_sandbox = copyModel.m_option_mac_disable_sandbox; _changeList.Add(new ModelPropertyChange(this, "option_mac_disable_sandbox")); }
				if (!ComparePropertyValue(m_option_mac_apple_sign_in, copyModel.m_option_mac_apple_sign_in)) { m_option_mac_apple_sign_in = copyModel.m_option_mac_apple_sign_in; _changeList.Add(new ModelPropertyChange(this, "option_mac_apple_sign_in")); }
				if (!ComparePropertyValue(m_option_mac_min_version, copyModel.m_option_mac_min_version)) { m_option_mac_min_version = copyModel.m_option_mac_min_version; _changeList.Add(new ModelPropertyChange(this, "option_mac_min_version")); }
				// After the last field, the list holds at most one entry per mac option, in
				// declaration order, after any entries the base class added.
				if (!ComparePropertyValue(m_option_mac_display_name, copyModel.m_option_mac_display_name)) { m_option_mac_display_name = copyModel.m_option_mac_display_name; _changeList.Add(new ModelPropertyChange(this, "option_mac_display_name")); }
			}
		}

		/// <summary>
		/// Declares no sub-models of its own, so it returns the base list as is without adding
		/// anything.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		/// <summary>
		/// Called lazily by the controller property; CreateAccess receives the controller type and
		/// its result is stored in m_controller.
		/// </summary>
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMMacOptions_Controller)); }

		/// <summary>
		/// Called lazily by the view property; the result of CreateAccess for the view type is
		/// stored in m_view.
		/// </summary>
		protected override void CreateView() { m_view = CreateAccess(typeof(GMMacOptions_View)); }

		/// <summary>
		/// The three reference-cleanup overrides only forward to the base class, because no field
		/// declared here holds a sub-model, controller or view.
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
		/// Forwards to the base class and adds no handling of its own for _configName, since this
		/// model declares no collections.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		/// <summary>
		/// Mirrors PushConfig_Collections by forwarding to the base class and adding nothing.
		/// </summary>
		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		/// <summary>
		/// The body is empty and does not call the base class, so _method and _params have no
		/// effect at this level.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		/// <summary>
		/// Empty and without a base call, so this type adds no entries to _configDeltas.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Hides the base Clone so it can return the concrete type; the cast throws an
		/// InvalidCastException if base.Clone returns anything other than a GMMacOptions_Model.
		/// </summary>
		public new GMMacOptions_Model Clone() { return (GMMacOptions_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
