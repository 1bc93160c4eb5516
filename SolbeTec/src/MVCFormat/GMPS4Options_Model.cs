/*
 * Holds one set of option values as a serializable model: each public property reads through
 * GetConfigProperty and writes through SetConfigProperty, using its own name string and backing
 * field. A setter does nothing while the model is locked or deleted, or when the new value matches
 * the current one; otherwise it stores the value and raises Throw_OnChange with the same name.
 * Copy and OverwriteWithModel move every backing field from another instance of this type. Copy
 * optionally raises change events, while OverwriteWithModel records each change in a
 * caller-supplied list. The controller and view are created lazily on first access, and the
 * remaining MVC overrides only defer to the base class.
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
	/// Data of a GMPS4Options: the values its controller (GMPS4Options_Controller) edits and its view
	/// (GMPS4Options_View) shows.
	/// </summary>
	[DataContract]
	public class GMPS4Options_Model : GMOptionsBase_Model
	{
		/// <summary>
		/// Parsed anew on every read. Because it is declared with new, it hides the base class
		/// member only when accessed through this type, so code that goes through the base type
		/// sees the base value instead. The first two constructors stamp this value into
		/// m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Backing fields hold the raw values. Each property passes its field to GetConfigProperty
		/// and SetConfigProperty, and Copy and OverwriteWithModel read and write the fields
		/// directly. This field has no initializer, so it starts at its type's default.
		/// </summary>
		private BuildVersion m_option_ps4_version;
		/// <summary>
		/// String fields start as "" when a constructor runs, so a fresh model has no null strings.
		/// DataContractSerializer builds objects without running constructors or field
		/// initializers, so a deserialized instance only has the values its setters were given.
		/// </summary>
		private string m_option_ps4_package_id = "";
		private string m_option_ps4_passcode = "";
		private string m_option_ps4_nptitleid = "";
		private string m_option_ps4_nptitlesecret = "";
		private string m_option_ps4_paramsfo = "";
		private string m_option_ps4_nptitledat = "";
		private string m_option_ps4_trophyedit = "";
		private string m_option_ps4_shareparam = "";
		private string m_option_ps4_pronunciation = "";
		private string m_option_ps4_splash_screen = "";
		private string m_option_ps4_save_data_icon = "";
		private string m_option_ps4_trophy_screen = "";
		/// <summary>
		/// Bool and int fields start at false and 0. Their getters unbox the result of
		/// GetConfigProperty with a direct cast, which succeeds only if the returned object is
		/// exactly a boxed bool or int.
		/// </summary>
		private bool m_option_ps4_interpolate_pixels;
		private bool m_option_ps4_display_cursor;
		private int m_option_ps4_scale;
		private string m_option_ps4_texture_page = "";
		private int m_option_ps4_max_display_width;
		private int m_option_ps4_max_display_height;
		private string m_option_ps4_icon = "";
		private string m_option_ps4_shareoverlay_image = "";
		private string m_option_ps4_nptitledat_file = "";
		private string m_option_ps4_paramsfo_file = "";
		private string m_option_ps4_trophy00trp_file = "";
		private string m_option_ps4_shareparam_file = "";
		private string m_option_ps4_pronunciation_file = "";
		private string m_option_ps4_pronunciation_sig = "";
		private int m_option_ps4_onion;
		private int m_option_ps4_garlic;
		private int m_option_ps4_neo_onion;
		private int m_option_ps4_neo_garlic;

		/// <summary>
		/// Built on the first read through CreateController and cached in m_controller, so later
		/// reads return the same object. The as cast yields null instead of throwing if the stored
		/// controller is not a GMPS4Options_Controller.
		/// </summary>
		public new GMPS4Options_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMPS4Options_Controller; } }
		/// <summary>
		/// Lazily created and cached in m_view, in the same way as controller. The result is null
		/// if m_view holds some other view type.
		/// </summary>
		public new GMPS4Options_View view { get { if (m_view == null) { CreateView(); } return m_view as GMPS4Options_View; } }

		/// <summary>
		/// Reports the base options model type as the parent type. Because the member is declared
		/// with new, this value is seen only through references of this class.
		/// </summary>
		public new Type parentType { get { return typeof(GMOptionsBase_Model); } }
		/// <summary>
		/// Returns this same instance typed as the base model, not a separate parent object, so
		/// edits made through parent change this model.
		/// </summary>
		public new GMOptionsBase_Model parent { get { return this; } }

		#region Construction
		/// <summary>
		/// Parameterless constructor. Besides serving direct callers, it sets the model name and
		/// marks the instance with the latest MVC version.
		/// </summary>
		public GMPS4Options_Model() : base()
		{
			m_modelName = "GMPS4Options";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Creates a model registered under the given id and ModelManager. It then sets the same
		/// name and version as the parameterless constructor.
		/// </summary>
		public GMPS4Options_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMPS4Options";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Cloning constructor: the base constructor receives _cloneModel, and this body only sets
		/// the model name, leaving m_mvcversion unassigned here.
		/// </summary>
		public GMPS4Options_Model(Guid _id, ModelManager _pModelManager, GMPS4Options_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMPS4Options";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// DataMember makes the serializer go through this property, so saving records what the
		/// getter returns and loading goes through the setter. The setter's lock and delete checks
		/// apply during loading too.
		/// </summary>
		[DataMember]
		public BuildVersion option_ps4_version
		{
			// The property name string passed here must match the one used in the setter, in Copy
			// and in OverwriteWithModel. Renaming the property without changing all four strings
			// would split its config lookup from its change events.
			get { return (BuildVersion)GetConfigProperty("option_ps4_version", m_option_ps4_version); }
			// The comparison uses the getter's result, not the raw field, so a value equal to what
			// GetConfigProperty currently returns is ignored. A locked or deleted model silently
			// drops the write; no exception is raised. Throw_OnChange fires only after
			// SetConfigProperty has stored the value.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_version)) { SetConfigProperty("option_ps4_version", value, ref m_option_ps4_version); Throw_OnChange("option_ps4_version"); } }
		}

		[DataMember]
		public string option_ps4_package_id
		{
			get { return (string)GetConfigProperty("option_ps4_package_id", m_option_ps4_package_id); }
			// If value is already equal to the current value, nothing is stored and no event
			// fires. For example, setting "ABC" twice raises Throw_OnChange once.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_package_id)) { SetConfigProperty("option_ps4_package_id", value, ref m_option_ps4_package_id); Throw_OnChange("option_ps4_package_id"); } }
		}

		[DataMember]
		public string option_ps4_passcode
		{
			get { return (string)GetConfigProperty("option_ps4_passcode", m_option_ps4_passcode); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_passcode)) { SetConfigProperty("option_ps4_passcode", value, ref m_option_ps4_passcode); Throw_OnChange("option_ps4_passcode"); } }
		}

		[DataMember]
		public string option_ps4_nptitleid
		{
			get { return (string)GetConfigProperty("option_ps4_nptitleid", m_option_ps4_nptitleid); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_nptitleid)) { SetConfigProperty("option_ps4_nptitleid", value, ref m_option_ps4_nptitleid); Throw_OnChange("option_ps4_nptitleid"); } }
		}

		[DataMember]
		public string option_ps4_nptitlesecret
		{
			get { return (string)GetConfigProperty("option_ps4_nptitlesecret", m_option_ps4_nptitlesecret); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_nptitlesecret)) { SetConfigProperty("option_ps4_nptitlesecret", value, ref m_option_ps4_nptitlesecret); Throw_OnChange("option_ps4_nptitlesecret"); } }
		}

		[DataMember]
		public string option_ps4_paramsfo
		{
			get { return (string)GetConfigProperty("option_ps4_paramsfo", m_option_ps4_paramsfo); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_paramsfo)) { SetConfigProperty("option_ps4_paramsfo", value, ref m_option_ps4_paramsfo); Throw_OnChange("option_ps4_paramsfo"); } }
		}

		[DataMember]
		public string option_ps4_nptitledat
		{
			get { return (string)GetConfigProperty("option_ps4_nptitledat", m_option_ps4_nptitledat); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_nptitledat)) { SetConfigProperty("option_ps4_nptitledat", value, ref m_option_ps4_nptitledat); Throw_OnChange("option_ps4_nptitledat"); } }
		}

		[DataMember]
		public string option_ps4_trophyedit
		{
			get { return (string)GetConfigProperty("option_ps4_trophyedit", m_option_ps4_trophyedit); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_trophyedit)) { SetConfigProperty("option_ps4_trophyedit", value, ref m_option_ps4_trophyedit); Throw_OnChange("option_ps4_trophyedit"); } }
		}

		[DataMember]
		public string option_ps4_shareparam
		{
			get { return (string)GetConfigProperty("option_ps4_shareparam", m_option_ps4_shareparam); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_shareparam)) { SetConfigProperty("option_ps4_shareparam", value, ref m_option_ps4_shareparam); Throw_OnChange("option_ps4_shareparam"); } }
		}

		[DataMember]
		public string option_ps4_pronunciation
		{
			get { return (string)GetConfigProperty("option_ps4_pronunciation", m_option_ps4_pronunciation); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_pronunciation)) { SetConfigProperty("option_ps4_pronunciation", value, ref m_option_ps4_pronunciation); Throw_OnChange("option_ps4_pronunciation"); } }
		}

		[DataMember]
		public string option_ps4_splash_screen
		{
			get { return (string)GetConfigProperty("option_ps4_splash_screen", m_option_ps4_splash_screen); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_splash_screen)) { SetConfigProperty("option_ps4_splash_screen", value, ref m_option_ps4_splash_screen); Throw_OnChange("option_ps4_splash_screen"); } }
		}

		[DataMember]
		public string option_ps4_save_data_icon
		{
			get { return (string)GetConfigProperty("option_ps4_save_data_icon", m_option_ps4_save_data_icon); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_save_data_icon)) { SetConfigProperty("option_ps4_save_data_icon", value, ref m_option_ps4_save_data_icon); Throw_OnChange("option_ps4_save_data_icon"); } }
		}

		[DataMember]
		public string option_ps4_trophy_screen
		{
			get { return (string)GetConfigProperty("option_ps4_trophy_screen", m_option_ps4_trophy_screen); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_trophy_screen)) { SetConfigProperty("option_ps4_trophy_screen", value, ref m_option_ps4_trophy_screen); Throw_OnChange("option_ps4_trophy_screen"); } }
		}

		[DataMember]
		public bool option_ps4_interpolate_pixels
		{
			// The getter result is cast with (bool), so GetConfigProperty must return a boxed bool
			// for this key; any other boxed type throws InvalidCastException when unboxed.
			get { return (bool)GetConfigProperty("option_ps4_interpolate_pixels", m_option_ps4_interpolate_pixels); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_interpolate_pixels)) { SetConfigProperty("option_ps4_interpolate_pixels", value, ref m_option_ps4_interpolate_pixels); Throw_OnChange("option_ps4_interpolate_pixels"); } }
		}

		[DataMember]
		public bool option_ps4_display_cursor
		{
			get { return (bool)GetConfigProperty("option_ps4_display_cursor", m_option_ps4_display_cursor); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_display_cursor)) { SetConfigProperty("option_ps4_display_cursor", value, ref m_option_ps4_display_cursor); Throw_OnChange("option_ps4_display_cursor"); } }
		}

		[DataMember]
		public int option_ps4_scale
		{
			get { return (int)GetConfigProperty("option_ps4_scale", m_option_ps4_scale); }
			// Worked case: with option_ps4_scale reading 1 on an unlocked model, assigning 2 makes
			// ComparePropertyValue see 2 versus 1. SetConfigProperty then stores 2 and
			// Throw_OnChange("option_ps4_scale") fires. Assigning 2 again finds them equal and
			// does nothing.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_scale)) { SetConfigProperty("option_ps4_scale", value, ref m_option_ps4_scale); Throw_OnChange("option_ps4_scale"); } }
		}

		[DataMember]
		public string option_ps4_texture_page
		{
			get { return (string)GetConfigProperty("option_ps4_texture_page", m_option_ps4_texture_page); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_texture_page)) { SetConfigProperty("option_ps4_texture_page", value, ref m_option_ps4_texture_page); Throw_OnChange("option_ps4_texture_page"); } }
		}

		[DataMember]
		public int option_ps4_max_display_width
		{
			get { return (int)GetConfigProperty("option_ps4_max_display_width", m_option_ps4_max_display_width); }
			// Width and height are independent ints with no range check here. Any int, including 0
			// or a negative number, passes the setter unchanged.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_max_display_width)) { SetConfigProperty("option_ps4_max_display_width", value, ref m_option_ps4_max_display_width); Throw_OnChange("option_ps4_max_display_width"); } }
		}

		[DataMember]
		public int option_ps4_max_display_height
		{
			get { return (int)GetConfigProperty("option_ps4_max_display_height", m_option_ps4_max_display_height); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_max_display_height)) { SetConfigProperty("option_ps4_max_display_height", value, ref m_option_ps4_max_display_height); Throw_OnChange("option_ps4_max_display_height"); } }
		}

		[DataMember]
		public string option_ps4_icon
		{
			get { return (string)GetConfigProperty("option_ps4_icon", m_option_ps4_icon); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_icon)) { SetConfigProperty("option_ps4_icon", value, ref m_option_ps4_icon); Throw_OnChange("option_ps4_icon"); } }
		}

		[DataMember]
		public string option_ps4_shareoverlay_image
		{
			get { return (string)GetConfigProperty("option_ps4_shareoverlay_image", m_option_ps4_shareoverlay_image); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_shareoverlay_image)) { SetConfigProperty("option_ps4_shareoverlay_image", value, ref m_option_ps4_shareoverlay_image); Throw_OnChange("option_ps4_shareoverlay_image"); } }
		}

		[DataMember]
		public string option_ps4_nptitledat_file
		{
			get { return (string)GetConfigProperty("option_ps4_nptitledat_file", m_option_ps4_nptitledat_file); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_nptitledat_file)) { SetConfigProperty("option_ps4_nptitledat_file", value, ref m_option_ps4_nptitledat_file); Throw_OnChange("option_ps4_nptitledat_file"); } }
		}

		[DataMember]
		public string option_ps4_paramsfo_file
		{
			get { return (string)GetConfigProperty("option_ps4_paramsfo_file", m_option_ps4_paramsfo_file); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_paramsfo_file)) { SetConfigProperty("option_ps4_paramsfo_file", value, ref m_option_ps4_paramsfo_file); Throw_OnChange("option_ps4_paramsfo_file"); } }
		}

		[DataMember]
		public string option_ps4_trophy00trp_file
		{
			get { return (string)GetConfigProperty("option_ps4_trophy00trp_file", m_option_ps4_trophy00trp_file); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_trophy00trp_file)) { SetConfigProperty("option_ps4_trophy00trp_file", value, ref m_option_ps4_trophy00trp_file); Throw_OnChange("option_ps4_trophy00trp_file"); } }
		}

		[DataMember]
		public string option_ps4_shareparam_file
		{
			get { return (string)GetConfigProperty("option_ps4_shareparam_file", m_option_ps4_shareparam_file); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_shareparam_file)) { SetConfigProperty("option_ps4_shareparam_file", value, ref m_option_ps4_shareparam_file); Throw_OnChange("option_ps4_shareparam_file"); } }
		}

		[DataMember]
		public string option_ps4_pronunciation_file
		{
			get { return (string)GetConfigProperty("option_ps4_pronunciation_file", m_option_ps4_pronunciation_file); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_pronunciation_file)) { SetConfigProperty("option_ps4_pronunciation_file", value, ref m_option_ps4_pronunciation_file); Throw_OnChange("option_ps4_pronunciation_file"); } }
		}

		[DataMember]
		public string option_ps4_pronunciation_sig
		{
			get { return (string)GetConfigProperty("option_ps4_pronunciation_sig", m_option_ps4_pronunciation_sig); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_pronunciation_sig)) { SetConfigProperty("option_ps4_pronunciation_sig", value, ref m_option_ps4_pronunciation_sig); Throw_OnChange("option_ps4_pronunciation_sig"); } }
		}

		[DataMember]
		public int option_ps4_onion
		{
			get { return (int)GetConfigProperty("option_ps4_onion", m_option_ps4_onion); }
			// Like the other int options, this one is stored and compared as a plain int, with no
			// bounds applied in this class.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_onion)) { SetConfigProperty("option_ps4_onion", value, ref m_option_ps4_onion); Throw_OnChange("option_ps4_onion"); } }
		}

		[DataMember]
		public int option_ps4_garlic
		{
			get { return (int)GetConfigProperty("option_ps4_garlic", m_option_ps4_garlic); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_garlic)) { SetConfigProperty("option_ps4_garlic", value, ref m_option_ps4_garlic); Throw_OnChange("option_ps4_garlic"); } }
		}

		[DataMember]
		public int option_ps4_neo_onion
		{
			get { return (int)GetConfigProperty("option_ps4_neo_onion", m_option_ps4_neo_onion); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_neo_onion)) { SetConfigProperty("option_ps4_neo_onion", value, ref m_option_ps4_neo_onion); Throw_OnChange("option_ps4_neo_onion"); } }
		}

		[DataMember]
		public int option_ps4_neo_garlic
		{
			get { return (int)GetConfigProperty("option_ps4_neo_garlic", m_option_ps4_neo_garlic); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ps4_neo_garlic)) { SetConfigProperty("option_ps4_neo_garlic", value, ref m_option_ps4_neo_garlic); Throw_OnChange("option_ps4_neo_garlic"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Copies the base-class state first and then this class's fields. If _copyModel is null or
		/// of another type, the as cast yields null and only the base part is copied. Assignments
		/// go straight to the backing fields, so the lock and delete checks and SetConfigProperty
		/// in the setters are bypassed.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Runs first so the base part of the model is updated before the fields of this type
			// are compared and assigned.
			base.Copy(_copyModel, _sendEvents);
			GMPS4Options_Model copyModel = _copyModel as GMPS4Options_Model;
			if (copyModel != null)
			{
				// Each line assigns and notifies only when the value differs. For example, with
				// option_ps4_scale at 1 here and 2 in copyModel, and _sendEvents false, the field
				// becomes 2 silently. With equal values the line does nothing, whatever
				// _sendEvents is.
				if (!ComparePropertyValue(m_option_ps4_version, copyModel.m_option_ps4_version)) { m_option_ps4_version = copyModel.m_option_ps4_version; if (_sendEvents) { Throw_OnChange("option_ps4_version"); } }
				if (!ComparePropertyValue(m_option_ps4_package_id, copyModel.m_option_ps4_package_id)) { m_option_ps4_package_id = copyModel.m_option_ps4_package_id; if (_sendEvents) { Throw_OnChange("option_ps4_package_id"); } }
				if (!ComparePropertyValue(m_option_ps4_passcode, copyModel.m_option_ps4_passcode)) { m_option_ps4_passcode = copyModel.m_option_ps4_passcode; if (_sendEvents) { Throw_OnChange("option_ps4_passcode"); } }
				if (!ComparePropertyValue(m_option_ps4_nptitleid, copyModel.m_option_ps4_nptitleid)) { m_option_ps4_nptitleid = copyModel.m_option_ps4_nptitleid; if (_sendEvents) { Throw_OnChange("option_ps4_nptitleid"); } }
				if (!ComparePropertyValue(m_option_ps4_nptitlesecret, copyModel.m_option_ps4_nptitlesecret)) { m_option_ps4_nptitlesecret = copyModel.m_option_ps4_nptitlesecret; if (_sendEvents) { Throw_OnChange("option_ps4_nptitlesecret"); } }
				if (!ComparePropertyValue(m_option_ps4_paramsfo, copyModel.m_option_ps4_paramsfo)) { m_option_ps4_paramsfo = copyModel.m_option_ps4_paramsfo; if (_sendEvents) { Throw_OnChange("option_ps4_paramsfo"); } }
				if (!ComparePropertyValue(m_option_ps4_nptitledat, copyModel.m_option_ps4_nptitledat)) { m_option_ps4_nptitledat = copyModel.m_option_ps4_nptitledat; if (_sendEvents) { Throw_OnChange("option_ps4_nptitledat"); } }
				if (!ComparePropertyValue(m_option_ps4_trophyedit, copyModel.m_option_ps4_trophyedit)) { m_option_ps4_trophyedit = copyModel.m_option_ps4_trophyedit; if (_sendEvents) { Throw_OnChange("option_ps4_trophyedit"); } }
				if (!ComparePropertyValue(m_option_ps4_shareparam, copyModel.m_option_ps4_shareparam)) { m_option_ps4_shareparam = copyModel.m_option_ps4_shareparam; if (_sendEvents) { Throw_OnChange("option_ps4_shareparam"); } }
				if (!ComparePropertyValue(m_option_ps4_pronunciation, copyModel.m_option_ps4_pronunciation)) { m_option_ps4_pronunciation = copyModel.m_option_ps4_pronunciation; if (_sendEvents) { Throw_OnChange("option_ps4_pronunciation"); } }
				if (!ComparePropertyValue(m_option_ps4_splash_screen, copyModel.m_option_ps4_splash_screen)) { m_option_ps4_splash_screen = copyModel.m_option_ps4_splash_screen; if (_sendEvents) { Throw_OnChange("option_ps4_splash_screen"); } }
				if (!ComparePropertyValue(m_option_ps4_save_data_icon, copyModel.m_option_ps4_save_data_icon)) { m_option_ps4_save_data_icon = copyModel.m_option_ps4_save_data_icon; if (_sendEvents) { Throw_OnChange("option_ps4_save_data_icon"); } }
				if (!ComparePropertyValue(m_option_ps4_trophy_screen, copyModel.m_option_ps4_trophy_screen)) { m_option_ps4_trophy_screen = copyModel.m_option_ps4_trophy_screen; if (_sendEvents) { Throw_OnChange("option_ps4_trophy_screen"); } }
				if (!ComparePropertyValue(m_option_ps4_interpolate_pixels, copyModel.m_option_ps4_interpolate_pixels)) { m_option_ps4_interpolate_pixels = copyModel.m_option_ps4_interpolate_pixels; if (_sendEvents) { Throw_OnChange("option_ps4_interpolate_pixels"); } }
				if (!ComparePropertyValue(m_option_ps4_display_cursor, copyModel.m_option_ps4_display_cursor)) { m_option_ps4_display_cursor = copyModel.m_option_ps4_display_cursor; if (_sendEvents) { Throw_OnChange("option_ps4_display_cursor"); } }
				if (!ComparePropertyValue(m_option_ps4_scale, copyModel.m_option_ps4_scale)) { m_option_ps4_scale = copyModel.m_option_ps4_scale; if (_sendEvents) { Throw_OnChange("option_ps4_scale"); } }
				if (!ComparePropertyValue(m_option_ps4_texture_page, copyModel.m_option_ps4_texture_page)) { m_option_ps4_texture_page = copyModel.m_option_ps4_texture_page; if (_sendEvents) { Throw_OnChange("option_ps4_texture_page"); } }
				if (!ComparePropertyValue(m_option_ps4_max_display_width, copyModel.m_option_ps4_max_display_width)) { m_option_ps4_max_display_width = copyModel.m_option_ps4_max_display_width; if (_sendEvents) { Throw_OnChange("option_ps4_max_display_width"); } }
				if (!ComparePropertyValue(m_option_ps4_max_display_height, copyModel.m_option_ps4_max_display_height)) { m_option_ps4_max_display_height = copyModel.m_option_ps4_max_display_height; if (_sendEvents) { Throw_OnChange("option_ps4_max_display_height"); } }
				if (!ComparePropertyValue(m_option_ps4_icon, copyModel.m_option_ps4_icon)) { m_option_ps4_icon = copyModel.m_option_ps4_icon; if (_sendEvents) { Throw_OnChange("option_ps4_icon"); } }
				if (!ComparePropertyValue(m_option_ps4_shareoverlay_image, copyModel.m_option_ps4_shareoverlay_image)) { m_option_ps4_shareoverlay_image = copyModel.m_option_ps4_shareoverlay_image; if (_sendEvents) { Throw_OnChange("option_ps4_shareoverlay_image"); } }
				if (!ComparePropertyValue(m_option_ps4_nptitledat_file, copyModel.m_option_ps4_nptitledat_file)) { m_option_ps4_nptitledat_file = copyModel.m_option_ps4_nptitledat_file; if (_sendEvents) { Throw_OnChange("option_ps4_nptitledat_file"); } }
				if (!ComparePropertyValue(m_option_ps4_paramsfo_file, copyModel.m_option_ps4_paramsfo_file)) { m_option_ps4_paramsfo_file = copyModel.m_option_ps4_paramsfo_file; if (_sendEvents) { Throw_OnChange("option_ps4_paramsfo_file"); } }
				if (!ComparePropertyValue(m_option_ps4_trophy00trp_file, copyModel.m_option_ps4_trophy00trp_file)) { m_option_ps4_trophy00trp_file = copyModel.m_option_ps4_trophy00trp_file; if (_sendEvents) { Throw_OnChange("option_ps4_trophy00trp_file"); } }
				if (!ComparePropertyValue(m_option_ps4_shareparam_file, copyModel.m_option_ps4_shareparam_file)) { m_option_ps4_shareparam_file = copyModel.m_option_ps4_shareparam_file; if (_sendEvents) { Throw_OnChange("option_ps4_shareparam_file"); } }
				if (!ComparePropertyValue(m_option_ps4_pronunciation_file, copyModel.m_option_ps4_pronunciation_file)) { m_option_ps4_pronunciation_file = copyModel.m_option_ps4_pronunciation_file; if (_sendEvents) { Throw_OnChange("option_ps4_pronunciation_file"); } }
				if (!ComparePropertyValue(m_option_ps4_pronunciation_sig, copyModel.m_option_ps4_pronunciation_sig)) { m_option_ps4_pronunciation_sig = copyModel.m_option_ps4_pronunciation_sig; if (_sendEvents) { Throw_OnChange("option_ps4_pronunciation_sig"); } }
				if (!ComparePropertyValue(m_option_ps4_onion, copyModel.m_option_ps4_onion)) { m_option_ps4_onion = copyModel.m_option_ps4_onion; if (_sendEvents) { Throw_OnChange("option_ps4_onion"); } }
				if (!ComparePropertyValue(m_option_ps4_garlic, copyModel.m_option_ps4_garlic)) { m_option_ps4_garlic = copyModel.m_option_ps4_garlic; if (_sendEvents) { Throw_OnChange("option_ps4_garlic"); } }
				if (!ComparePropertyValue(m_option_ps4_neo_onion, copyModel.m_option_ps4_neo_onion)) { m_option_ps4_neo_onion = copyModel.m_option_ps4_neo_onion; if (_sendEvents) { Throw_OnChange("option_ps4_neo_onion"); } }
				// Every backing field declared above needs its own line here and in
				// OverwriteWithModel. A field added without one is left untouched by copies.
				if (!ComparePropertyValue(m_option_ps4_neo_garlic, copyModel.m_option_ps4_neo_garlic)) { m_option_ps4_neo_garlic = copyModel.m_option_ps4_neo_garlic; if (_sendEvents) { Throw_OnChange("option_ps4_neo_garlic"); } }
			}
		}

		/// <summary>
		/// Same field-by-field transfer as Copy, but it never raises Throw_OnChange. Each differing
		/// field is added to _changeList as a ModelPropertyChange for this model under its property
		/// name. _changeList must be non-null whenever a field differs, or Add throws.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			// The base call runs first, so any base-level entries enter _changeList before this
			// type's entries.
			base.OverwriteWithModel(_copyModel, _changeList);
			GMPS4Options_Model copyModel = _copyModel as GMPS4Options_Model;
			if (copyModel != null)
			{
				// The entry is added only after the field has been assigned, so a reader of the
				// list sees the new value when it processes the change. Equal values add nothing,
				// so copying an identical model leaves the list unchanged.
				if (!ComparePropertyValue(m_option_ps4_version, copyModel.m_option_ps4_version)) { m_option_ps4_version = copyModel.m_option_ps4_version; _changeList.Add(new ModelPropertyChange(this, "option_ps4_version")); }
				if (!ComparePropertyValue(m_option_ps4_package_id, copyModel.m_option_ps4_package_id)) { m_option_ps4_package_id = copyModel.m_option_ps4_package_id; _changeList.Add(new ModelPropertyChange(this, "option_ps4_package_id")); }
				if (!ComparePropertyValue(m_option_ps4_passcode, copyModel.m_option_ps4_passcode)) { m_option_ps4_passcode = copyModel.m_option_ps4_passcode; _changeList.Add(new ModelPropertyChange(this, "option_ps4_passcode")); }
				if (!ComparePropertyValue(m_option_ps4_nptitleid, copyModel.m_option_ps4_nptitleid)) { m_option_ps4_nptitleid = copyModel.m_option_ps4_nptitleid; _changeList.Add(new ModelPropertyChange(this, "option_ps4_nptitleid")); }
				if (!ComparePropertyValue(m_option_ps4_nptitlesecret, copyModel.m_option_ps4_nptitlesecret)) { m_option_ps4_nptitlesecret = copyModel.m_option_ps4_nptitlesecret; _changeList.Add(new ModelPropertyChange(this, "option_ps4_nptitlesecret")); }
				if (!ComparePropertyValue(m_option_ps4_paramsfo, copyModel.m_option_ps4_paramsfo)) { m_option_ps4_paramsfo = copyModel.m_option_ps4_paramsfo; _changeList.Add(new ModelPropertyChange(this, "option_ps4_paramsfo")); }
				if (!ComparePropertyValue(m_option_ps4_nptitledat, copyModel.m_option_ps4_nptitledat)) { m_option_ps4_nptitledat = copyModel.m_option_ps4_nptitledat; _changeList.Add(new ModelPropertyChange(this, "option_ps4_nptitledat")); }
				if (!ComparePropertyValue(m_option_ps4_trophyedit, copyModel.m_option_ps4_trophyedit)) { m_option_ps4_trophyedit = copyModel.m_option_ps4_trophyedit; _changeList.Add(new ModelPropertyChange(this, "option_ps4_trophyedit")); }
				if (!ComparePropertyValue(m_option_ps4_shareparam, copyModel.m_option_ps4_shareparam)) { m_option_ps4_shareparam = copyModel.m_option_ps4_shareparam; _changeList.Add(new ModelPropertyChange(this, "option_ps4_shareparam")); }
				if (!ComparePropertyValue(m_option_ps4_pronunciation, copyModel.m_option_ps4_pronunciation)) { m_option_ps4_pronunciation = copyModel.m_option_ps4_pronunciation; _changeList.Add(new ModelPropertyChange(this, "option_ps4_pronunciation")); }
				if (!ComparePropertyValue(m_option_ps4_splash_screen, copyModel.m_option_ps4_splash_screen)) { m_option_ps4_splash_screen = copyModel.m_option_ps4_splash_screen; _changeList.Add(new ModelPropertyChange(this, "option_ps4_splash_screen")); }
				if (!ComparePropertyValue(m_option_ps4_save_data_icon, copyModel.m_option_ps4_save_data_icon)) { m_option_ps4_save_data_icon = copyModel.m_option_ps4_save_data_icon; _changeList.Add(new ModelPropertyChange(this, "option_ps4_save_data_icon")); }
				if (!ComparePropertyValue(m_option_ps4_trophy_screen, copyModel.m_option_ps4_trophy_screen)) { m_option_ps4_trophy_screen = copyModel.m_option_ps4_trophy_screen; _changeList.Add(new ModelPropertyChange(this, "option_ps4_trophy_screen")); }
				if (!ComparePropertyValue(m_option_ps4_interpolate_pixels, copyModel.m_option_ps4_interpolate_pixels)) { m_option_ps4_interpolate_pixels = copyModel.m_option_ps4_interpolate_pixels; _changeList.Add(new ModelPropertyChange(this, "option_ps4_interpolate_pixels")); }
				if (!ComparePropertyValue(m_option_ps4_display_cursor, copyModel.m_option_ps4_display_cursor)) { m_option_ps4_display_cursor = copyModel.m_option_ps4_display_cursor; _changeList.Add(new ModelPropertyChange(this, "option_ps4_display_cursor")); }
				if (!ComparePropertyValue(m_option_ps4_scale, copyModel.m_option_ps4_scale)) { m_option_ps4_scale = copyModel.m_option_ps4_scale; _changeList.Add(new ModelPropertyChange(this, "option_ps4_scale")); }
				if (!ComparePropertyValue(m_option_ps4_texture_page, copyModel.m_option_ps4_texture_page)) { m_option_ps4_texture_page = copyModel.m_option_ps4_texture_page; _changeList.Add(new ModelPropertyChange(this, "option_ps4_texture_page")); }
				if (!ComparePropertyValue(m_option_ps4_max_display_width, copyModel.m_option_ps4_max_display_width)) { m_option_ps4_max_display_width = copyModel.m_option_ps4_max_display_width; _changeList.Add(new ModelPropertyChange(this, "option_ps4_max_display_width")); }
				if (!ComparePropertyValue(m_option_ps4_max_display_height, copyModel.m_option_ps4_max_display_height)) { m_option_ps4_max_display_height = copyModel.m_option_ps4_max_display_height; _changeList.Add(new ModelPropertyChange(this, "option_ps4_max_display_height")); }
				if (!ComparePropertyValue(m_option_ps4_icon, copyModel.m_option_ps4_icon)) { m_option_ps4_icon = copyModel.m_option_ps4_icon; _changeList.Add(new ModelPropertyChange(this, "option_ps4_icon")); }
				if (!ComparePropertyValue(m_option_ps4_shareoverlay_image, copyModel.m_option_ps4_shareoverlay_image)) { m_option_ps4_shareoverlay_image = copyModel.m_option_ps4_shareoverlay_image; _changeList.Add(new ModelPropertyChange(this, "option_ps4_shareoverlay_image")); }
				if (!ComparePropertyValue(m_option_ps4_nptitledat_file, copyModel.m_option_ps4_nptitledat_file)) { m_option_ps4_nptitledat_file = copyModel.m_option_ps4_nptitledat_file; _changeList.Add(new ModelPropertyChange(this, "option_ps4_nptitledat_file")); }
				if (!ComparePropertyValue(m_option_ps4_paramsfo_file, copyModel.m_option_ps4_paramsfo_file)) { m_option_ps4_paramsfo_file = copyModel.m_option_ps4_paramsfo_file; _changeList.Add(new ModelPropertyChange(this, "option_ps4_paramsfo_file")); }
				if (!ComparePropertyValue(m_option_ps4_trophy00trp_file, copyModel.m_option_ps4_trophy00trp_file)) { m_option_ps4_trophy00trp_file = copyModel.m_option_ps4_trophy00trp_file; _changeList.Add(new ModelPropertyChange(this, "option_ps4_trophy00trp_file")); }
				if (!ComparePropertyValue(m_option_ps4_shareparam_file, copyModel.m_option_ps4_shareparam_file)) { m_option_ps4_shareparam_file = copyModel.m_option_ps4_shareparam_file; _changeList.Add(new ModelPropertyChange(this, "option_ps4_shareparam_file")); }
				if (!ComparePropertyValue(m_option_ps4_pronunciation_file, copyModel.m_option_ps4_pronunciation_file)) { m_option_ps4_pronunciation_file = copyModel.m_option_ps4_pronunciation_file; _changeList.Add(new ModelPropertyChange(this, "option_ps4_pronunciation_file")); }
				if (!ComparePropertyValue(m_option_ps4_pronunciation_sig, copyModel.m_option_ps4_pronunciation_sig)) { m_option_ps4_pronunciation_sig = copyModel.m_option_ps4_pronunciation_sig; _changeList.Add(new ModelPropertyChange(this, "option_ps4_pronunciation_sig")); }
				if (!ComparePropertyValue(m_option_ps4_onion, copyModel.m_option_ps4_onion)) { m_option_ps4_onion = copyModel.m_option_ps4_onion; _changeList.Add(new ModelPropertyChange(this, "option_ps4_onion")); }
				if (!ComparePropertyValue(m_option_ps4_garlic, copyModel.m_option_ps4_garlic)) { m_option_ps4_garlic = copyModel.m_option_ps4_garlic; _changeList.Add(new ModelPropertyChange(this, "option_ps4_garlic")); }
				if (!ComparePropertyValue(m_option_ps4_neo_onion, copyModel.m_option_ps4_neo_onion)) { m_option_ps4_neo_onion = copyModel.m_option_ps4_neo_onion; _changeList.Add(new ModelPropertyChange(this, "option_ps4_neo_onion")); }
				if (!ComparePropertyValue(m_option_ps4_neo_garlic, copyModel.m_option_ps4_neo_garlic)) { m_option_ps4_neo_garlic = copyModel.m_option_ps4_neo_garlic; _changeList.Add(new ModelPropertyChange(this, "option_ps4_neo_garlic")); }
			}
		}

		/// <summary>
		/// This model owns no child models, so it returns the base list exactly as it came back.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		/// <summary>
		/// Called from the controller getter when m_controller is null; CreateAccess is given the
		/// concrete controller type to create.
		/// </summary>
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMPS4Options_Controller)); }

		/// <summary>
		/// Counterpart of CreateController for the view, triggered by the first read of view.
		/// </summary>
		protected override void CreateView() { m_view = CreateAccess(typeof(GMPS4Options_View)); }

		/// <summary>
		/// Only forwards to the base class because this type holds no references to child MVC
		/// objects. The Destroy and Dispose overrides below do the same.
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
		/// Passes _configName to the base class only, since this model has no collections of its
		/// own to push. PopConfig_Collections likewise only defers to the base.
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
		/// Empty: this model has no child models to which a per-config call would be passed on.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		/// <summary>
		/// Adds nothing to _configDeltas, because there are no child models whose deltas would be
		/// gathered.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Hides the base Clone with one typed to this class. The direct cast throws
		/// InvalidCastException if base.Clone returns an object of another type.
		/// </summary>
		public new GMPS4Options_Model Clone() { return (GMPS4Options_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
