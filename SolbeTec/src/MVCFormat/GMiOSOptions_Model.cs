/*
 * Holds the iOS-specific option values of a GMOptionsBase_Model as thirty-seven serialisable
 * properties, each backed by a private field. Reads go through the inherited GetConfigProperty and
 * writes through SetConfigProperty. A setter does nothing while the model is locked or deleted, or
 * when the new value equals the current one. Otherwise it raises a change notification named after
 * the property. Copy and OverwriteWithModel take field values from another model of the same type
 * one field at a time, and raise events or record ModelPropertyChange entries only for the fields
 * that differ. The model has no child models, so its sub-model hooks either defer to the base or
 * do nothing.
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
	/// Data of a GMiOSOptions: the values its controller (GMiOSOptions_Controller) edits and its view
	/// (GMiOSOptions_View) shows.
	/// </summary>
	[DataContract]
	public class GMiOSOptions_Model : GMOptionsBase_Model
	{
		/// <summary>
		/// Parsed from "1.0" on every read. The `new` modifier hides the base static, so only code
		/// that names this type sees this value. The first two constructors store it in
		/// m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// The string fields start as empty strings, so a new model's string getters pass
		/// GetConfigProperty an empty string rather than null.
		/// </summary>
		private string m_option_ios_display_name = "";
		private string m_option_ios_bundle_name = "";
		/// <summary>
		/// Has no initializer, so it holds the default BuildVersion value until a setter, Copy or
		/// OverwriteWithModel assigns it. The same holds for the Colour, int and bool fields below.
		/// </summary>
		private BuildVersion m_option_ios_version;
		private string m_option_ios_output_dir = "";
		private string m_option_ios_team_id = "";
		private bool m_option_ios_orientation_portrait;
		private bool m_option_ios_orientation_portrait_flipped;
		private bool m_option_ios_orientation_landscape;
		private bool m_option_ios_orientation_landscape_flipped;
		/// <summary>
		/// A plain int. This class applies no range check, so any int a caller assigns is stored.
		/// </summary>
		private int m_option_ios_devices;
		private bool m_option_ios_defer_home_indicator;
		private string m_option_ios_icon_iphone_app_120 = "";
		private string m_option_ios_icon_iphone_app_180 = "";
		private string m_option_ios_icon_ipad_app_76 = "";
		private string m_option_ios_icon_ipad_app_152 = "";
		private string m_option_ios_icon_ipad_pro_app_167 = "";
		private string m_option_ios_icon_iphone_notification_40 = "";
		private string m_option_ios_icon_iphone_notification_60 = "";
		private string m_option_ios_icon_ipad_notification_20 = "";
		private string m_option_ios_icon_ipad_notification_40 = "";
		private string m_option_ios_icon_iphone_spotlight_80 = "";
		private string m_option_ios_icon_iphone_spotlight_120 = "";
		private string m_option_ios_icon_ipad_spotlight_40 = "";
		private string m_option_ios_icon_ipad_spotlight_80 = "";
		private string m_option_ios_icon_iphone_settings_58 = "";
		private string m_option_ios_icon_iphone_settings_87 = "";
		private string m_option_ios_icon_ipad_settings_29 = "";
		private string m_option_ios_icon_ipad_settings_58 = "";
		private string m_option_ios_icon_itunes_artwork_1024 = "";
		/// <summary>
		/// Like m_option_ios_version, this field has no initializer. Equality for it is whatever
		/// ComparePropertyValue decides for Colour.
		/// </summary>
		private Colour m_option_ios_splashscreen_background_colour;
		private string m_option_ios_launchscreen_image = "";
		private string m_option_ios_launchscreen_image_landscape = "";
		/// <summary>
		/// Like m_option_ios_devices and m_option_ios_scale, an unchecked int whose meaning is left
		/// to the code that reads it.
		/// </summary>
		private int m_option_ios_launchscreen_fill;
		private bool m_option_ios_interpolate_pixels;
		private bool m_option_ios_half_ipad1_textures;
		private int m_option_ios_scale;
		private string m_option_ios_texture_page = "";

		/// <summary>
		/// Created on first access. The `as` cast returns null if CreateController stored an object
		/// that is not a GMiOSOptions_Controller.
		/// </summary>
		public new GMiOSOptions_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMiOSOptions_Controller; } }
		public new GMiOSOptions_View view { get { if (m_view == null) { CreateView(); } return m_view as GMiOSOptions_View; } }

		/// <summary>
		/// parentType reports the base options type, while parent returns this same object, typed
		/// as the base.
		/// </summary>
		public new Type parentType { get { return typeof(GMOptionsBase_Model); } }
		public new GMOptionsBase_Model parent { get { return this; } }

		#region Construction
		public GMiOSOptions_Model() : base()
		{
			// Sets the name and version only. Every option field keeps its initializer or default
			// value.
			m_modelName = "GMiOSOptions";
			m_mvcversion = LatestMVCVersion;
		}

		public GMiOSOptions_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMiOSOptions";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Sets only the model name and leaves m_mvcversion as the base constructor leaves it.
		/// </summary>
		public GMiOSOptions_Model(Guid _id, ModelManager _pModelManager, GMiOSOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMiOSOptions";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// Every property below follows this pattern. The getter passes its name and backing field
		/// to GetConfigProperty and casts the returned object back to the property type.
		/// [DataMember] marks it for serialisation under its own name.
		/// </summary>
		[DataMember]
		public string option_ios_display_name
		{
			get { return (string)GetConfigProperty("option_ios_display_name", m_option_ios_display_name); }
			// The steps run in a fixed order. First the lock and delete flags are checked, then
			// the new value is compared with the getter's result (not the raw field), then
			// SetConfigProperty writes through the field reference, and only then is the change
			// raised. A value equal to what the getter returns is dropped even if the field itself
			// differs.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_display_name)) { SetConfigProperty("option_ios_display_name", value, ref m_option_ios_display_name); Throw_OnChange("option_ios_display_name"); } }
		}

		/// <summary>
		/// The literal "option_ios_bundle_name" also appears in Copy and OverwriteWithModel.
		/// Renaming the property means changing every occurrence, or the notifications and config
		/// lookups will use a name nothing else knows.
		/// </summary>
		[DataMember]
		public string option_ios_bundle_name
		{
			get { return (string)GetConfigProperty("option_ios_bundle_name", m_option_ios_bundle_name); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_bundle_name)) { SetConfigProperty("option_ios_bundle_name", value, ref m_option_ios_bundle_name); Throw_OnChange("option_ios_bundle_name"); } }
		}

		/// <summary>
		/// The cast requires GetConfigProperty to return a BuildVersion for this name.
		/// </summary>
		[DataMember]
		public BuildVersion option_ios_version
		{
			get { return (BuildVersion)GetConfigProperty("option_ios_version", m_option_ios_version); }
			// ComparePropertyValue decides equality here. If it treats two distinct BuildVersion
			// objects with the same contents as equal, assigning such a copy raises no change.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_version)) { SetConfigProperty("option_ios_version", value, ref m_option_ios_version); Throw_OnChange("option_ios_version"); } }
		}

		/// <summary>
		/// The string is stored exactly as given. This class does no trimming or path checking.
		/// </summary>
		[DataMember]
		public string option_ios_output_dir
		{
			get { return (string)GetConfigProperty("option_ios_output_dir", m_option_ios_output_dir); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_output_dir)) { SetConfigProperty("option_ios_output_dir", value, ref m_option_ios_output_dir); Throw_OnChange("option_ios_output_dir"); } }
		}

		/// <summary>
		/// Stored verbatim, with no format check in this class.
		/// </summary>
		[DataMember]
		public string option_ios_team_id
		{
			get { return (string)GetConfigProperty("option_ios_team_id", m_option_ios_team_id); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_team_id)) { SetConfigProperty("option_ios_team_id", value, ref m_option_ios_team_id); Throw_OnChange("option_ios_team_id"); } }
		}

		/// <summary>
		/// The (bool) unboxing cast requires GetConfigProperty to return a boxed bool. A null or a
		/// boxed value of another type would throw.
		/// </summary>
		[DataMember]
		public bool option_ios_orientation_portrait
		{
			get { return (bool)GetConfigProperty("option_ios_orientation_portrait", m_option_ios_orientation_portrait); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_orientation_portrait)) { SetConfigProperty("option_ios_orientation_portrait", value, ref m_option_ios_orientation_portrait); Throw_OnChange("option_ios_orientation_portrait"); } }
		}

		/// <summary>
		/// The four orientation flags are independent. This class does not enforce any combination,
		/// so all four may be false or all true.
		/// </summary>
		[DataMember]
		public bool option_ios_orientation_portrait_flipped
		{
			get { return (bool)GetConfigProperty("option_ios_orientation_portrait_flipped", m_option_ios_orientation_portrait_flipped); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_orientation_portrait_flipped)) { SetConfigProperty("option_ios_orientation_portrait_flipped", value, ref m_option_ios_orientation_portrait_flipped); Throw_OnChange("option_ios_orientation_portrait_flipped"); } }
		}

		/// <summary>
		/// Setting this flag has no effect on the other orientation flags. Each flag raises its own
		/// change name.
		/// </summary>
		[DataMember]
		public bool option_ios_orientation_landscape
		{
			get { return (bool)GetConfigProperty("option_ios_orientation_landscape", m_option_ios_orientation_landscape); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_orientation_landscape)) { SetConfigProperty("option_ios_orientation_landscape", value, ref m_option_ios_orientation_landscape); Throw_OnChange("option_ios_orientation_landscape"); } }
		}

		[DataMember]
		public bool option_ios_orientation_landscape_flipped
		{
			get { return (bool)GetConfigProperty("option_ios_orientation_landscape_flipped", m_option_ios_orientation_landscape_flipped); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_orientation_landscape_flipped)) { SetConfigProperty("option_ios_orientation_landscape_flipped", value, ref m_option_ios_orientation_landscape_flipped); Throw_OnChange("option_ios_orientation_landscape_flipped"); } }
		}

		/// <summary>
		/// Like the bool properties, the (int) unboxing cast requires a boxed int from
		/// GetConfigProperty.
		/// </summary>
		[DataMember]
		public int option_ios_devices
		{
			get { return (int)GetConfigProperty("option_ios_devices", m_option_ios_devices); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_devices)) { SetConfigProperty("option_ios_devices", value, ref m_option_ios_devices); Throw_OnChange("option_ios_devices"); } }
		}

		/// <summary>
		/// An ordinary bool option. It is locked, compared and notified like every other option.
		/// </summary>
		[DataMember]
		public bool option_ios_defer_home_indicator
		{
			get { return (bool)GetConfigProperty("option_ios_defer_home_indicator", m_option_ios_defer_home_indicator); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_defer_home_indicator)) { SetConfigProperty("option_ios_defer_home_indicator", value, ref m_option_ios_defer_home_indicator); Throw_OnChange("option_ios_defer_home_indicator"); } }
		}

		/// <summary>
		/// The icon properties that follow each hold one string and do not check its content. Each
		/// one has its own field and change name, so setting one icon never notifies for another.
		/// </summary>
		[DataMember]
		public string option_ios_icon_iphone_app_120
		{
			get { return (string)GetConfigProperty("option_ios_icon_iphone_app_120", m_option_ios_icon_iphone_app_120); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_iphone_app_120)) { SetConfigProperty("option_ios_icon_iphone_app_120", value, ref m_option_ios_icon_iphone_app_120); Throw_OnChange("option_ios_icon_iphone_app_120"); } }
		}

		/// <summary>
		/// Repeating an assignment changes nothing the second time. For example, setting "a" twice
		/// in a row raises one change, because the second call finds the getter already returning
		/// "a".
		/// </summary>
		[DataMember]
		public string option_ios_icon_iphone_app_180
		{
			get { return (string)GetConfigProperty("option_ios_icon_iphone_app_180", m_option_ios_icon_iphone_app_180); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_iphone_app_180)) { SetConfigProperty("option_ios_icon_iphone_app_180", value, ref m_option_ios_icon_iphone_app_180); Throw_OnChange("option_ios_icon_iphone_app_180"); } }
		}

		/// <summary>
		/// While the model is locked, the short-circuit `&amp;&amp;` skips ComparePropertyValue and
		/// the getter entirely.
		/// </summary>
		[DataMember]
		public string option_ios_icon_ipad_app_76
		{
			get { return (string)GetConfigProperty("option_ios_icon_ipad_app_76", m_option_ios_icon_ipad_app_76); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_ipad_app_76)) { SetConfigProperty("option_ios_icon_ipad_app_76", value, ref m_option_ios_icon_ipad_app_76); Throw_OnChange("option_ios_icon_ipad_app_76"); } }
		}

		/// <summary>
		/// Each set reads the property through its own getter first, so GetConfigProperty runs once
		/// more per assignment than the write alone needs.
		/// </summary>
		[DataMember]
		public string option_ios_icon_ipad_app_152
		{
			get { return (string)GetConfigProperty("option_ios_icon_ipad_app_152", m_option_ios_icon_ipad_app_152); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_ipad_app_152)) { SetConfigProperty("option_ios_icon_ipad_app_152", value, ref m_option_ios_icon_ipad_app_152); Throw_OnChange("option_ios_icon_ipad_app_152"); } }
		}

		/// <summary>
		/// SetConfigProperty takes the backing field by reference, so whether the field or only the
		/// config layer receives the value is decided there, not here.
		/// </summary>
		[DataMember]
		public string option_ios_icon_ipad_pro_app_167
		{
			get { return (string)GetConfigProperty("option_ios_icon_ipad_pro_app_167", m_option_ios_icon_ipad_pro_app_167); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_ipad_pro_app_167)) { SetConfigProperty("option_ios_icon_ipad_pro_app_167", value, ref m_option_ios_icon_ipad_pro_app_167); Throw_OnChange("option_ios_icon_ipad_pro_app_167"); } }
		}

		[DataMember]
		public string option_ios_icon_iphone_notification_40
		{
			get { return (string)GetConfigProperty("option_ios_icon_iphone_notification_40", m_option_ios_icon_iphone_notification_40); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_iphone_notification_40)) { SetConfigProperty("option_ios_icon_iphone_notification_40", value, ref m_option_ios_icon_iphone_notification_40); Throw_OnChange("option_ios_icon_iphone_notification_40"); } }
		}

		/// <summary>
		/// Copy and OverwriteWithModel write this field directly. They bypass the setter's lock and
		/// delete checks and the SetConfigProperty call.
		/// </summary>
		[DataMember]
		public string option_ios_icon_iphone_notification_60
		{
			get { return (string)GetConfigProperty("option_ios_icon_iphone_notification_60", m_option_ios_icon_iphone_notification_60); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_iphone_notification_60)) { SetConfigProperty("option_ios_icon_iphone_notification_60", value, ref m_option_ios_icon_iphone_notification_60); Throw_OnChange("option_ios_icon_iphone_notification_60"); } }
		}

		[DataMember]
		public string option_ios_icon_ipad_notification_20
		{
			get { return (string)GetConfigProperty("option_ios_icon_ipad_notification_20", m_option_ios_icon_ipad_notification_20); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_ipad_notification_20)) { SetConfigProperty("option_ios_icon_ipad_notification_20", value, ref m_option_ios_icon_ipad_notification_20); Throw_OnChange("option_ios_icon_ipad_notification_20"); } }
		}

		/// <summary>
		/// A fresh model returns the empty-string initializer through GetConfigProperty until a
		/// value is set.
		/// </summary>
		[DataMember]
		public string option_ios_icon_ipad_notification_40
		{
			get { return (string)GetConfigProperty("option_ios_icon_ipad_notification_40", m_option_ios_icon_ipad_notification_40); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_ipad_notification_40)) { SetConfigProperty("option_ios_icon_ipad_notification_40", value, ref m_option_ios_icon_ipad_notification_40); Throw_OnChange("option_ios_icon_ipad_notification_40"); } }
		}

		[DataMember]
		public string option_ios_icon_iphone_spotlight_80
		{
			get { return (string)GetConfigProperty("option_ios_icon_iphone_spotlight_80", m_option_ios_icon_iphone_spotlight_80); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_iphone_spotlight_80)) { SetConfigProperty("option_ios_icon_iphone_spotlight_80", value, ref m_option_ios_icon_iphone_spotlight_80); Throw_OnChange("option_ios_icon_iphone_spotlight_80"); } }
		}

		/// <summary>
		/// As for every icon option, the stored string is returned through the (string) cast. A
		/// null from GetConfigProperty passes through as null.
		/// </summary>
		[DataMember]
		public string option_ios_icon_iphone_spotlight_120
		{
			get { return (string)GetConfigProperty("option_ios_icon_iphone_spotlight_120", m_option_ios_icon_iphone_spotlight_120); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_iphone_spotlight_120)) { SetConfigProperty("option_ios_icon_iphone_spotlight_120", value, ref m_option_ios_icon_iphone_spotlight_120); Throw_OnChange("option_ios_icon_iphone_spotlight_120"); } }
		}

		[DataMember]
		public string option_ios_icon_ipad_spotlight_40
		{
			get { return (string)GetConfigProperty("option_ios_icon_ipad_spotlight_40", m_option_ios_icon_ipad_spotlight_40); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_ipad_spotlight_40)) { SetConfigProperty("option_ios_icon_ipad_spotlight_40", value, ref m_option_ios_icon_ipad_spotlight_40); Throw_OnChange("option_ios_icon_ipad_spotlight_40"); } }
		}

		[DataMember]
		public string option_ios_icon_ipad_spotlight_80
		{
			get { return (string)GetConfigProperty("option_ios_icon_ipad_spotlight_80", m_option_ios_icon_ipad_spotlight_80); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_ipad_spotlight_80)) { SetConfigProperty("option_ios_icon_ipad_spotlight_80", value, ref m_option_ios_icon_ipad_spotlight_80); Throw_OnChange("option_ios_icon_ipad_spotlight_80"); } }
		}

		/// <summary>
		/// This property is independent of the one named with 58 under the other device group. They
		/// have separate fields and separate change names.
		/// </summary>
		[DataMember]
		public string option_ios_icon_iphone_settings_58
		{
			get { return (string)GetConfigProperty("option_ios_icon_iphone_settings_58", m_option_ios_icon_iphone_settings_58); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_iphone_settings_58)) { SetConfigProperty("option_ios_icon_iphone_settings_58", value, ref m_option_ios_icon_iphone_settings_58); Throw_OnChange("option_ios_icon_iphone_settings_58"); } }
		}

		[DataMember]
		public string option_ios_icon_iphone_settings_87
		{
			get { return (string)GetConfigProperty("option_ios_icon_iphone_settings_87", m_option_ios_icon_iphone_settings_87); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_iphone_settings_87)) { SetConfigProperty("option_ios_icon_iphone_settings_87", value, ref m_option_ios_icon_iphone_settings_87); Throw_OnChange("option_ios_icon_iphone_settings_87"); } }
		}

		[DataMember]
		public string option_ios_icon_ipad_settings_29
		{
			get { return (string)GetConfigProperty("option_ios_icon_ipad_settings_29", m_option_ios_icon_ipad_settings_29); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_ipad_settings_29)) { SetConfigProperty("option_ios_icon_ipad_settings_29", value, ref m_option_ios_icon_ipad_settings_29); Throw_OnChange("option_ios_icon_ipad_settings_29"); } }
		}

		[DataMember]
		public string option_ios_icon_ipad_settings_58
		{
			get { return (string)GetConfigProperty("option_ios_icon_ipad_settings_58", m_option_ios_icon_ipad_settings_58); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_ipad_settings_58)) { SetConfigProperty("option_ios_icon_ipad_settings_58", value, ref m_option_ios_icon_ipad_settings_58); Throw_OnChange("option_ios_icon_ipad_settings_58"); } }
		}

		/// <summary>
		/// The last icon property. Copy and OverwriteWithModel handle it in the same position in
		/// their field sequence.
		/// </summary>
		[DataMember]
		public string option_ios_icon_itunes_artwork_1024
		{
			get { return (string)GetConfigProperty("option_ios_icon_itunes_artwork_1024", m_option_ios_icon_itunes_artwork_1024); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_icon_itunes_artwork_1024)) { SetConfigProperty("option_ios_icon_itunes_artwork_1024", value, ref m_option_ios_icon_itunes_artwork_1024); Throw_OnChange("option_ios_icon_itunes_artwork_1024"); } }
		}

		/// <summary>
		/// The (Colour) cast requires GetConfigProperty to return a Colour for this name. Equality
		/// in the setter is left to ComparePropertyValue.
		/// </summary>
		[DataMember]
		public Colour option_ios_splashscreen_background_colour
		{
			get { return (Colour)GetConfigProperty("option_ios_splashscreen_background_colour", m_option_ios_splashscreen_background_colour); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_splashscreen_background_colour)) { SetConfigProperty("option_ios_splashscreen_background_colour", value, ref m_option_ios_splashscreen_background_colour); Throw_OnChange("option_ios_splashscreen_background_colour"); } }
		}

		/// <summary>
		/// The portrait and landscape launch images are stored separately. Setting one leaves the
		/// other unchanged.
		/// </summary>
		[DataMember]
		public string option_ios_launchscreen_image
		{
			get { return (string)GetConfigProperty("option_ios_launchscreen_image", m_option_ios_launchscreen_image); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_launchscreen_image)) { SetConfigProperty("option_ios_launchscreen_image", value, ref m_option_ios_launchscreen_image); Throw_OnChange("option_ios_launchscreen_image"); } }
		}

		[DataMember]
		public string option_ios_launchscreen_image_landscape
		{
			get { return (string)GetConfigProperty("option_ios_launchscreen_image_landscape", m_option_ios_launchscreen_image_landscape); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_launchscreen_image_landscape)) { SetConfigProperty("option_ios_launchscreen_image_landscape", value, ref m_option_ios_launchscreen_image_landscape); Throw_OnChange("option_ios_launchscreen_image_landscape"); } }
		}

		/// <summary>
		/// An unchecked int, like the devices and scale options.
		/// </summary>
		[DataMember]
		public int option_ios_launchscreen_fill
		{
			get { return (int)GetConfigProperty("option_ios_launchscreen_fill", m_option_ios_launchscreen_fill); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_launchscreen_fill)) { SetConfigProperty("option_ios_launchscreen_fill", value, ref m_option_ios_launchscreen_fill); Throw_OnChange("option_ios_launchscreen_fill"); } }
		}

		/// <summary>
		/// A bool. The setter raises "option_ios_interpolate_pixels" only when the value actually
		/// changes.
		/// </summary>
		[DataMember]
		public bool option_ios_interpolate_pixels
		{
			get { return (bool)GetConfigProperty("option_ios_interpolate_pixels", m_option_ios_interpolate_pixels); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_interpolate_pixels)) { SetConfigProperty("option_ios_interpolate_pixels", value, ref m_option_ios_interpolate_pixels); Throw_OnChange("option_ios_interpolate_pixels"); } }
		}

		/// <summary>
		/// The (bool) unboxing cast has the same requirement as the other bool getters.
		/// </summary>
		[DataMember]
		public bool option_ios_half_ipad1_textures
		{
			get { return (bool)GetConfigProperty("option_ios_half_ipad1_textures", m_option_ios_half_ipad1_textures); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_half_ipad1_textures)) { SetConfigProperty("option_ios_half_ipad1_textures", value, ref m_option_ios_half_ipad1_textures); Throw_OnChange("option_ios_half_ipad1_textures"); } }
		}

		/// <summary>
		/// Any int is accepted. There is no clamping or validation here.
		/// </summary>
		[DataMember]
		public int option_ios_scale
		{
			get { return (int)GetConfigProperty("option_ios_scale", m_option_ios_scale); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_scale)) { SetConfigProperty("option_ios_scale", value, ref m_option_ios_scale); Throw_OnChange("option_ios_scale"); } }
		}

		/// <summary>
		/// The last option. It is a string that defaults to empty and is handled like the icon and
		/// name strings.
		/// </summary>
		[DataMember]
		public string option_ios_texture_page
		{
			get { return (string)GetConfigProperty("option_ios_texture_page", m_option_ios_texture_page); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_ios_texture_page)) { SetConfigProperty("option_ios_texture_page", value, ref m_option_ios_texture_page); Throw_OnChange("option_ios_texture_page"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// The base part is copied first. If _copyModel is not a GMiOSOptions_Model, the `as` cast
		/// returns null and only the base part is copied.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMiOSOptions_Model copyModel = _copyModel as GMiOSOptions_Model;
			if (copyModel != null)
			{
				// Each line compares the raw fields of both models. A field is assigned only if it
				// differs, and the value is assigned as-is without cloning. A notification is
				// raised only when the field changed and _sendEvents is set.
				if (!ComparePropertyValue(m_option_ios_display_name, copyModel.m_option_ios_display_name)) { m_option_ios_display_name = copyModel.m_option_ios_display_name; if (_sendEvents) { Throw_OnChange("option_ios_display_name"); } }
				if (!ComparePropertyValue(m_option_ios_bundle_name, copyModel.m_option_ios_bundle_name)) { m_option_ios_bundle_name = copyModel.m_option_ios_bundle_name; if (_sendEvents) { Throw_OnChange("option_ios_bundle_name"); } }
				if (!ComparePropertyValue(m_option_ios_version, copyModel.m_option_ios_version)) { m_option_ios_version = copyModel.m_option_ios_version; if (_sendEvents) { Throw_OnChange("option_ios_version"); } }
				if (!ComparePropertyValue(m_option_ios_output_dir, copyModel.m_option_ios_output_dir)) { m_option_ios_output_dir = copyModel.m_option_ios_output_dir; if (_sendEvents) { Throw_OnChange("option_ios_output_dir"); } }
				if (!ComparePropertyValue(m_option_ios_team_id, copyModel.m_option_ios_team_id)) { m_option_ios_team_id = copyModel.m_option_ios_team_id; if (_sendEvents) { Throw_OnChange("option_ios_team_id"); } }
				// For example, if only the portrait flag differs, this is the single line that
				// assigns and raises an event, and every other line leaves its field alone.
				if (!ComparePropertyValue(m_option_ios_orientation_portrait, copyModel.m_option_ios_orientation_portrait)) { m_option_ios_orientation_portrait = copyModel.m_option_ios_orientation_portrait; if (_sendEvents) { Throw_OnChange("option_ios_orientation_portrait"); } }
				if (!ComparePropertyValue(m_option_ios_orientation_portrait_flipped, copyModel.m_option_ios_orientation_portrait_flipped)) { m_option_ios_orientation_portrait_flipped = copyModel.m_option_ios_orientation_portrait_flipped; if (_sendEvents) { Throw_OnChange("option_ios_orientation_portrait_flipped"); } }
				if (!ComparePropertyValue(m_option_ios_orientation_landscape, copyModel.m_option_ios_orientation_landscape)) { m_option_ios_orientation_landscape = copyModel.m_option_ios_orientation_landscape; if (_sendEvents) { Throw_OnChange("option_ios_orientation_landscape"); } }
				if (!ComparePropertyValue(m_option_ios_orientation_landscape_flipped, copyModel.m_option_ios_orientation_landscape_flipped)) { m_option_ios_orientation_landscape_flipped = copyModel.m_option_ios_orientation_landscape_flipped; if (_sendEvents) { Throw_OnChange("option_ios_orientation_landscape_flipped"); } }
				// The int is compared and copied like the other fields. No range is checked on the
				// way in.
				if (!ComparePropertyValue(m_option_ios_devices, copyModel.m_option_ios_devices)) { m_option_ios_devices = copyModel.m_option_ios_devices; if (_sendEvents) { Throw_OnChange("option_ios_devices"); } }
				if (!ComparePropertyValue(m_option_ios_defer_home_indicator, copyModel.m_option_ios_defer_home_indicator)) { m_option_ios_defer_home_indicator = copyModel.m_option_ios_defer_home_indicator; if (_sendEvents) { Throw_OnChange("option_ios_defer_home_indicator"); } }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_app_120, copyModel.m_option_ios_icon_iphone_app_120)) { m_option_ios_icon_iphone_app_120 = copyModel.m_option_ios_icon_iphone_app_120; if (_sendEvents) { Throw_OnChange("option_ios_icon_iphone_app_120"); } }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_app_180, copyModel.m_option_ios_icon_iphone_app_180)) { m_option_ios_icon_iphone_app_180 = copyModel.m_option_ios_icon_iphone_app_180; if (_sendEvents) { Throw_OnChange("option_ios_icon_iphone_app_180"); } }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_app_76, copyModel.m_option_ios_icon_ipad_app_76)) { m_option_ios_icon_ipad_app_76 = copyModel.m_option_ios_icon_ipad_app_76; if (_sendEvents) { Throw_OnChange("option_ios_icon_ipad_app_76"); } }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_app_152, copyModel.m_option_ios_icon_ipad_app_152)) { m_option_ios_icon_ipad_app_152 = copyModel.m_option_ios_icon_ipad_app_152; if (_sendEvents) { Throw_OnChange("option_ios_icon_ipad_app_152"); } }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_pro_app_167, copyModel.m_option_ios_icon_ipad_pro_app_167)) { m_option_ios_icon_ipad_pro_app_167 = copyModel.m_option_ios_icon_ipad_pro_app_167; if (_sendEvents) { Throw_OnChange("option_ios_icon_ipad_pro_app_167"); } }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_notification_40, copyModel.m_option_ios_icon_iphone_notification_40)) { m_option_ios_icon_iphone_notification_40 = copyModel.m_option_ios_icon_iphone_notification_40; if (_sendEvents) { Throw_OnChange("option_ios_icon_iphone_notification_40"); } }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_notification_60, copyModel.m_option_ios_icon_iphone_notification_60)) { m_option_ios_icon_iphone_notification_60 = copyModel.m_option_ios_icon_iphone_notification_60; if (_sendEvents) { Throw_OnChange("option_ios_icon_iphone_notification_60"); } }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_notification_20, copyModel.m_option_ios_icon_ipad_notification_20)) { m_option_ios_icon_ipad_notification_20 = copyModel.m_option_ios_icon_ipad_notification_20; if (_sendEvents) { Throw_OnChange("option_ios_icon_ipad_notification_20"); } }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_notification_40, copyModel.m_option_ios_icon_ipad_notification_40)) { m_option_ios_icon_ipad_notification_40 = copyModel.m_option_ios_icon_ipad_notification_40; if (_sendEvents) { Throw_OnChange("option_ios_icon_ipad_notification_40"); } }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_spotlight_80, copyModel.m_option_ios_icon_iphone_spotlight_80)) { m_option_ios_icon_iphone_spotlight_80 = copyModel.m_option_ios_icon_iphone_spotlight_80; if (_sendEvents) { Throw_OnChange("option_ios_icon_iphone_spotlight_80"); } }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_spotlight_120, copyModel.m_option_ios_icon_iphone_spotlight_120)) { m_option_ios_icon_iphone_spotlight_120 = copyModel.m_option_ios_icon_iphone_spotlight_120; if (_sendEvents) { Throw_OnChange("option_ios_icon_iphone_spotlight_120"); } }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_spotlight_40, copyModel.m_option_ios_icon_ipad_spotlight_40)) { m_option_ios_icon_ipad_spotlight_40 = copyModel.m_option_ios_icon_ipad_spotlight_40; if (_sendEvents) { Throw_OnChange("option_ios_icon_ipad_spotlight_40"); } }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_spotlight_80, copyModel.m_option_ios_icon_ipad_spotlight_80)) { m_option_ios_icon_ipad_spotlight_80 = copyModel.m_option_ios_icon_ipad_spotlight_80; if (_sendEvents) { Throw_OnChange("option_ios_icon_ipad_spotlight_80"); } }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_settings_58, copyModel.m_option_ios_icon_iphone_settings_58)) { m_option_ios_icon_iphone_settings_58 = copyModel.m_option_ios_icon_iphone_settings_58; if (_sendEvents) { Throw_OnChange("option_ios_icon_iphone_settings_58"); } }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_settings_87, copyModel.m_option_ios_icon_iphone_settings_87)) { m_option_ios_icon_iphone_settings_87 = copyModel.m_option_ios_icon_iphone_settings_87; if (_sendEvents) { Throw_OnChange("option_ios_icon_iphone_settings_87"); } }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_settings_29, copyModel.m_option_ios_icon_ipad_settings_29)) { m_option_ios_icon_ipad_settings_29 = copyModel.m_option_ios_icon_ipad_settings_29; if (_sendEvents) { Throw_OnChange("option_ios_icon_ipad_settings_29"); } }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_settings_58, copyModel.m_option_ios_icon_ipad_settings_58)) { m_option_ios_icon_ipad_settings_58 = copyModel.m_option_ios_icon_ipad_settings_58; if (_sendEvents) { Throw_OnChange("option_ios_icon_ipad_settings_58"); } }
				if (!ComparePropertyValue(m_option_ios_icon_itunes_artwork_1024, copyModel.m_option_ios_icon_itunes_artwork_1024)) { m_option_ios_icon_itunes_artwork_1024 = copyModel.m_option_ios_icon_itunes_artwork_1024; if (_sendEvents) { Throw_OnChange("option_ios_icon_itunes_artwork_1024"); } }
				// The Colour is copied by direct assignment, like the other fields. If
				// ComparePropertyValue reports the two colours equal, the field is left as it was.
				if (!ComparePropertyValue(m_option_ios_splashscreen_background_colour, copyModel.m_option_ios_splashscreen_background_colour)) { m_option_ios_splashscreen_background_colour = copyModel.m_option_ios_splashscreen_background_colour; if (_sendEvents) { Throw_OnChange("option_ios_splashscreen_background_colour"); } }
				if (!ComparePropertyValue(m_option_ios_launchscreen_image, copyModel.m_option_ios_launchscreen_image)) { m_option_ios_launchscreen_image = copyModel.m_option_ios_launchscreen_image; if (_sendEvents) { Throw_OnChange("option_ios_launchscreen_image"); } }
				if (!ComparePropertyValue(m_option_ios_launchscreen_image_landscape, copyModel.m_option_ios_launchscreen_image_landscape)) { m_option_ios_launchscreen_image_landscape = copyModel.m_option_ios_launchscreen_image_landscape; if (_sendEvents) { Throw_OnChange("option_ios_launchscreen_image_landscape"); } }
				if (!ComparePropertyValue(m_option_ios_launchscreen_fill, copyModel.m_option_ios_launchscreen_fill)) { m_option_ios_launchscreen_fill = copyModel.m_option_ios_launchscreen_fill; if (_sendEvents) { Throw_OnChange("option_ios_launchscreen_fill"); } }
				if (!ComparePropertyValue(m_option_ios_interpolate_pixels, copyModel.m_option_ios_interpolate_pixels)) { m_option_ios_interpolate_pixels = copyModel.m_option_ios_interpolate_pixels; if (_sendEvents) { Throw_OnChange("option_ios_interpolate_pixels"); } }
				if (!ComparePropertyValue(m_option_ios_half_ipad1_textures, copyModel.m_option_ios_half_ipad1_textures)) { m_option_ios_half_ipad1_textures = copyModel.m_option_ios_half_ipad1_textures; if (_sendEvents) { Throw_OnChange("option_ios_half_ipad1_textures"); } }
				if (!ComparePropertyValue(m_option_ios_scale, copyModel.m_option_ios_scale)) { m_option_ios_scale = copyModel.m_option_ios_scale; if (_sendEvents) { Throw_OnChange("option_ios_scale"); } }
				// The last field. The order of the lines matches the order of the properties,
				// which sets the order of the events.
				if (!ComparePropertyValue(m_option_ios_texture_page, copyModel.m_option_ios_texture_page)) { m_option_ios_texture_page = copyModel.m_option_ios_texture_page; if (_sendEvents) { Throw_OnChange("option_ios_texture_page"); } }
			}
		}

		/// <summary>
		/// Differences are recorded in _changeList instead of raising events. The caller receives
		/// one entry for each changed property, after any entries the base added.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMiOSOptions_Model copyModel = _copyModel as GMiOSOptions_Model;
			if (copyModel != null)
			{
				// The pattern matches Copy: compare the raw fields, assign on difference, and
				// append a ModelPropertyChange named after the property. Fields that are equal add
				// nothing.
				if (!ComparePropertyValue(m_option_ios_display_name, copyModel.m_option_ios_display_name)) { m_option_ios_display_name = copyModel.m_option_ios_display_name; _changeList.Add(new ModelPropertyChange(this, "option_ios_display_name")); }
				if (!ComparePropertyValue(m_option_ios_bundle_name, copyModel.m_option_ios_bundle_name)) { m_option_ios_bundle_name = copyModel.m_option_ios_bundle_name; _changeList.Add(new ModelPropertyChange(this, "option_ios_bundle_name")); }
				if (!ComparePropertyValue(m_option_ios_version, copyModel.m_option_ios_version)) { m_option_ios_version = copyModel.m_option_ios_version; _changeList.Add(new ModelPropertyChange(this, "option_ios_version")); }
				if (!ComparePropertyValue(m_option_ios_output_dir, copyModel.m_option_ios_output_dir)) { m_option_ios_output_dir = copyModel.m_option_ios_output_dir; _changeList.Add(new ModelPropertyChange(this, "option_ios_output_dir")); }
				if (!ComparePropertyValue(m_option_ios_team_id, copyModel.m_option_ios_team_id)) { m_option_ios_team_id = copyModel.m_option_ios_team_id; _changeList.Add(new ModelPropertyChange(this, "option_ios_team_id")); }
				if (!ComparePropertyValue(m_option_ios_orientation_portrait, copyModel.m_option_ios_orientation_portrait)) { m_option_ios_orientation_portrait = copyModel.m_option_ios_orientation_portrait; _changeList.Add(new ModelPropertyChange(this, "option_ios_orientation_portrait")); }
				if (!ComparePropertyValue(m_option_ios_orientation_portrait_flipped, copyModel.m_option_ios_orientation_portrait_flipped)) { m_option_ios_orientation_portrait_flipped = copyModel.m_option_ios_orientation_portrait_flipped; _changeList.Add(new ModelPropertyChange(this, "option_ios_orientation_portrait_flipped")); }
				if (!ComparePropertyValue(m_option_ios_orientation_landscape, copyModel.m_option_ios_orientation_landscape)) { m_option_ios_orientation_landscape = copyModel.m_option_ios_orientation_landscape; _changeList.Add(new ModelPropertyChange(this, "option_ios_orientation_landscape")); }
				if (!ComparePropertyValue(m_option_ios_orientation_landscape_flipped, copyModel.m_option_ios_orientation_landscape_flipped)) { m_option_ios_orientation_landscape_flipped = copyModel.m_option_ios_orientation_landscape_flipped; _changeList.Add(new ModelPropertyChange(this, "option_ios_orientation_landscape_flipped")); }
				// For example, if the source differs only in devices and scale, exactly two
				// entries are appended for this model, in field order.
				if (!ComparePropertyValue(m_option_ios_devices, copyModel.m_option_ios_devices)) { m_option_ios_devices = copyModel.m_option_ios_devices; _changeList.Add(new ModelPropertyChange(this, "option_ios_devices")); }
				if (!ComparePropertyValue(m_option_ios_defer_home_indicator, copyModel.m_option_ios_defer_home_indicator)) { m_option_ios_defer_home_indicator = copyModel.m_option_ios_defer_home_indicator; _changeList.Add(new ModelPropertyChange(this, "option_ios_defer_home_indicator")); }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_app_120, copyModel.m_option_ios_icon_iphone_app_120)) { m_option_ios_icon_iphone_app_120 = copyModel.m_option_ios_icon_iphone_app_120; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_iphone_app_120")); }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_app_180, copyModel.m_option_ios_icon_iphone_app_180)) { m_option_ios_icon_iphone_app_180 = copyModel.m_option_ios_icon_iphone_app_180; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_iphone_app_180")); }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_app_76, copyModel.m_option_ios_icon_ipad_app_76)) { m_option_ios_icon_ipad_app_76 = copyModel.m_option_ios_icon_ipad_app_76; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_ipad_app_76")); }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_app_152, copyModel.m_option_ios_icon_ipad_app_152)) { m_option_ios_icon_ipad_app_152 = copyModel.m_option_ios_icon_ipad_app_152; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_ipad_app_152")); }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_pro_app_167, copyModel.m_option_ios_icon_ipad_pro_app_167)) { m_option_ios_icon_ipad_pro_app_167 = copyModel.m_option_ios_icon_ipad_pro_app_167; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_ipad_pro_app_167")); }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_notification_40, copyModel.m_option_ios_icon_iphone_notification_40)) { m_option_ios_icon_iphone_notification_40 = copyModel.m_option_ios_icon_iphone_notification_40; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_iphone_notification_40")); }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_notification_60, copyModel.m_option_ios_icon_iphone_notification_60)) { m_option_ios_icon_iphone_notification_60 = copyModel.m_option_ios_icon_iphone_notification_60; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_iphone_notification_60")); }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_notification_20, copyModel.m_option_ios_icon_ipad_notification_20)) { m_option_ios_icon_ipad_notification_20 = copyModel.m_option_ios_icon_ipad_notification_20; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_ipad_notification_20")); }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_notification_40, copyModel.m_option_ios_icon_ipad_notification_40)) { m_option_ios_icon_ipad_notification_40 = copyModel.m_option_ios_icon_ipad_notification_40; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_ipad_notification_40")); }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_spotlight_80, copyModel.m_option_ios_icon_iphone_spotlight_80)) { m_option_ios_icon_iphone_spotlight_80 = copyModel.m_option_ios_icon_iphone_spotlight_80; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_iphone_spotlight_80")); }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_spotlight_120, copyModel.m_option_ios_icon_iphone_spotlight_120)) { m_option_ios_icon_iphone_spotlight_120 = copyModel.m_option_ios_icon_iphone_spotlight_120; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_iphone_spotlight_120")); }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_spotlight_40, copyModel.m_option_ios_icon_ipad_spotlight_40)) { m_option_ios_icon_ipad_spotlight_40 = copyModel.m_option_ios_icon_ipad_spotlight_40; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_ipad_spotlight_40")); }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_spotlight_80, copyModel.m_option_ios_icon_ipad_spotlight_80)) { m_option_ios_icon_ipad_spotlight_80 = copyModel.m_option_ios_icon_ipad_spotlight_80; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_ipad_spotlight_80")); }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_settings_58, copyModel.m_option_ios_icon_iphone_settings_58)) { m_option_ios_icon_iphone_settings_58 = copyModel.m_option_ios_icon_iphone_settings_58; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_iphone_settings_58")); }
				if (!ComparePropertyValue(m_option_ios_icon_iphone_settings_87, copyModel.m_option_ios_icon_iphone_settings_87)) { m_option_ios_icon_iphone_settings_87 = copyModel.m_option_ios_icon_iphone_settings_87; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_iphone_settings_87")); }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_settings_29, copyModel.m_option_ios_icon_ipad_settings_29)) { m_option_ios_icon_ipad_settings_29 = copyModel.m_option_ios_icon_ipad_settings_29; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_ipad_settings_29")); }
				if (!ComparePropertyValue(m_option_ios_icon_ipad_settings_58, copyModel.m_option_ios_icon_ipad_settings_58)) { m_option_ios_icon_ipad_settings_58 = copyModel.m_option_ios_icon_ipad_settings_58; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_ipad_settings_58")); }
				if (!ComparePropertyValue(m_option_ios_icon_itunes_artwork_1024, copyModel.m_option_ios_icon_itunes_artwork_1024)) { m_option_ios_icon_itunes_artwork_1024 = copyModel.m_option_ios_icon_itunes_artwork_1024; _changeList.Add(new ModelPropertyChange(this, "option_ios_icon_itunes_artwork_1024")); }
				// The Colour is assigned directly. Its change entry is added only when
				// ComparePropertyValue reports a difference.
				if (!ComparePropertyValue(m_option_ios_splashscreen_background_colour, copyModel.m_option_ios_splashscreen_background_colour)) { m_option_ios_splashscreen_background_colour = copyModel.m_option_ios_splashscreen_background_colour; _changeList.Add(new ModelPropertyChange(this, "option_ios_splashscreen_background_colour")); }
				if (!ComparePropertyValue(m_option_ios_launchscreen_image, copyModel.m_option_ios_launchscreen_image)) { m_option_ios_launchscreen_image = copyModel.m_option_ios_launchscreen_image; _changeList.Add(new ModelPropertyChange(this, "option_ios_launchscreen_image")); }
				if (!ComparePropertyValue(m_option_ios_launchscreen_image_landscape, copyModel.m_option_ios_launchscreen_image_landscape)) { m_option_ios_launchscreen_image_landscape = copyModel.m_option_ios_launchscreen_image_landscape; _changeList.Add(new ModelPropertyChange(this, "option_ios_launchscreen_image_landscape")); }
				if (!ComparePropertyValue(m_option_ios_launchscreen_fill, copyModel.m_option_ios_launchscreen_fill)) { m_option_ios_launchscreen_fill = copyModel.m_option_ios_launchscreen_fill; _changeList.Add(new ModelPropertyChange(this, "option_ios_launchscreen_fill")); }
				if (!ComparePropertyValue(m_option_ios_interpolate_pixels, copyModel.m_option_ios_interpolate_pixels)) { m_option_ios_interpolate_pixels = copyModel.m_option_ios_interpolate_pixels; _changeList.Add(new ModelPropertyChange(this, "option_ios_interpolate_pixels")); }
				if (!ComparePropertyValue(m_option_ios_half_ipad1_textures, copyModel.m_option_ios_half_ipad1_textures)) { m_option_ios_half_ipad1_textures = copyModel.m_option_ios_half_ipad1_textures; _changeList.Add(new ModelPropertyChange(this, "option_ios_half_ipad1_textures")); }
				if (!ComparePropertyValue(m_option_ios_scale, copyModel.m_option_ios_scale)) { m_option_ios_scale = copyModel.m_option_ios_scale; _changeList.Add(new ModelPropertyChange(this, "option_ios_scale")); }
				// The last field. _changeList is assumed non-null here, since Add is called on it
				// without a check.
				if (!ComparePropertyValue(m_option_ios_texture_page, copyModel.m_option_ios_texture_page)) { m_option_ios_texture_page = copyModel.m_option_ios_texture_page; _changeList.Add(new ModelPropertyChange(this, "option_ios_texture_page")); }
			}
		}

		/// <summary>
		/// This model has no child models, so it returns the base list unchanged.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMiOSOptions_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMiOSOptions_View)); }

		/// <summary>
		/// With no child list to process first, Delete, Destroy, Dispose and the config push and
		/// pop only forward to the base.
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

		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Empty, and it does not call the base, so a reflective call made through this hook does
		/// nothing for this type.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		/// <summary>
		/// Empty as well. No deltas are added, and the base version is not called.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Casts the base clone to this type. The cast throws if base.Clone returns a different
		/// type.
		/// </summary>
		public new GMiOSOptions_Model Clone() { return (GMiOSOptions_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
