/*
 * Holds the iOS export settings of a project as a serialisable options resource: app identity and
 * version, build flags, allowed orientations, icon and launch-screen image paths, and CocoaPods
 * file paths. Each public property reads its private field through a base-class getter and writes
 * it through a base-class setter, passing the field by ref, so the fields only hold defaults and
 * stored values. Upgrade brings data saved under an older version up to 1.3. GetAllFilePaths lists
 * the resource's own path plus a per-directory path for each image or Podfile option whose file
 * exists on disk.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Because the class has DataContract and each public property has DataMember, serialisers that
	/// honour these attributes write the properties, not the m_ fields. A new property without
	/// DataMember would be left out of saved data.
	/// </summary>
	[DataContract]
	public class GMiOSOptions : GMOptionsBase
	{
		#region Vars

		/// <summary>
		/// These initialisers are the values a new options object starts with. Code in this class
		/// should set the property, not the field, so that the base-class set helper runs.
		/// </summary>
		private string m_option_ios_display_name = "Created with GameMaker";
		private string m_option_ios_bundle_name = "com.company.game";
		private string m_option_ios_version = "1.0.0.0";
		private string m_option_ios_output_dir = "~/gamemakerstudio2";
		private string m_option_ios_team_id = "";
		private string m_option_ios_min_version = "10.0";
		/// <summary>
		/// The CocoaPods checkbox starts enabled for new projects.
		/// </summary>
		private bool m_option_ios_cocoapods_checkbox = true;

		/// <summary>
		/// All four orientation flags start true, so every orientation option begins enabled until
		/// the user clears some.
		/// </summary>
		private bool m_option_ios_orientation_portrait = true;
		private bool m_option_ios_orientation_portrait_flipped = true;
		private bool m_option_ios_orientation_landscape = true;
		private bool m_option_ios_orientation_landscape_flipped = true;
		/// <summary>
		/// Device selection is a plain int with a default of 2. No range check is made in this
		/// class, so the setter passes on whatever int it is given.
		/// </summary>
		private int m_option_ios_devices = 2;
		private bool m_option_ios_defer_home_indicator = false;

		/// <summary>
		/// Each icon default lives under ${base_options_dir}\ios\icons\&lt;group&gt;\, and the size
		/// in the field name matches the file name. GetAllFilePaths repeats the group folder (app,
		/// notification, spotlight, settings, itunes) by hand, so a new icon field needs its own
		/// entry there with the same folder.
		/// </summary>
		private string m_option_ios_icon_iphone_app_120 = @"${base_options_dir}\ios\icons\app\iphone_120.png";
		private string m_option_ios_icon_iphone_app_180 = @"${base_options_dir}\ios\icons\app\iphone_180.png";
		private string m_option_ios_icon_ipad_app_76 = @"${base_options_dir}\ios\icons\app\ipad_76.png";
		private string m_option_ios_icon_ipad_app_152 = @"${base_options_dir}\ios\icons\app\ipad_152.png";
		private string m_option_ios_icon_ipad_pro_app_167 = @"${base_options_dir}\ios\icons\app\ipad_pro_167.png";
		private string m_option_ios_icon_iphone_notification_40 = @"${base_options_dir}\ios\icons\notification\iphone_40.png";
		private string m_option_ios_icon_iphone_notification_60 = @"${base_options_dir}\ios\icons\notification\iphone_60.png";
		private string m_option_ios_icon_ipad_notification_20 = @"${base_options_dir}\ios\icons\notification\ipad_20.png";
		private string m_option_ios_icon_ipad_notification_40 = @"${base_options_dir}\ios\icons\notification\ipad_40.png";
		private string m_option_ios_icon_iphone_spotlight_80 = @"${base_options_dir}\ios\icons\spotlight\iphone_80.png";
		private string m_option_ios_icon_iphone_spotlight_120 = @"${base_options_dir}\ios\icons\spotlight\iphone_120.png";
		private string m_option_ios_icon_ipad_spotlight_40 = @"${base_options_dir}\ios\icons\spotlight\ipad_40.png";
		private string m_option_ios_icon_ipad_spotlight_80 = @"${base_options_dir}\ios\icons\spotlight\ipad_80.png";
		private string m_option_ios_icon_iphone_settings_58 = @"${base_options_dir}\ios\icons\settings\iphone_58.png";
		private string m_option_ios_icon_iphone_settings_87 = @"${base_options_dir}\ios\icons\settings\iphone_87.png";
		private string m_option_ios_icon_ipad_settings_29 = @"${base_options_dir}\ios\icons\settings\ipad_29.png";
		private string m_option_ios_icon_ipad_settings_58 = @"${base_options_dir}\ios\icons\settings\ipad_58.png";
		/// <summary>
		/// The 1024 artwork is the only entry in the itunes group folder.
		/// </summary>
		private string m_option_ios_icon_itunes_artwork_1024 = @"${base_options_dir}\ios\icons\itunes\itunes_1024.png";

		/// <summary>
		/// The splash background colour is kept packed in a single uint and goes through the same
		/// value helpers as the other scalar options.
		/// </summary>
		private uint m_option_ios_splashscreen_background_colour = 0x000000ff;
		/// <summary>
		/// Both launch images share the splash folder. GetAllFilePaths maps both to a "splash"
		/// subfolder, so renaming this folder in the defaults does not change where those copies
		/// are listed.
		/// </summary>
		private string m_option_ios_launchscreen_image = @"${base_options_dir}\ios\splash\launchscreen.png";
		private string m_option_ios_launchscreen_image_landscape = @"${base_options_dir}\ios\splash\launchscreen-landscape.png";
		/// <summary>
		/// Launch-screen fill and, below, scale are ints defaulting to 0. Neither is range-checked
		/// here.
		/// </summary>
		private int m_option_ios_launchscreen_fill = 0;
		private bool m_option_ios_interpolate_pixels = false;
		private bool m_option_ios_half_ipad1_textures = false;
		private int m_option_ios_scale = 0;

		/// <summary>
		/// The texture page size is stored as the text "2048x2048", not as two numbers, so width
		/// and height are not validated in this class.
		/// </summary>
		private string m_option_ios_texture_page = "2048x2048";

		/// <summary>
		/// The Podfile defaults use ${options_dir} rather than ${base_options_dir}. As a result,
		/// the base-dir replacement in GetAllFilePaths leaves them unchanged. The same literals are
		/// repeated in Upgrade, so a change here needs a matching change there.
		/// </summary>
		private string m_option_ios_podfile_path = @"${options_dir}\ios\Podfile";
		private string m_option_ios_podfile_lock_path = @"${options_dir}\ios\Podfile.lock";

		#endregion

		#region Properties

		/// <summary>
		/// Each scalar property uses the same pattern. The getter returns GetConfigValue of the
		/// field rather than the field itself. The setter hands the new value and a ref to the
		/// field to SetConfigValueAndThrowChange, which decides how the field is updated.
		/// </summary>
		[DataMember]
		public string option_ios_display_name
		{
			get { return GetConfigValue(m_option_ios_display_name); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_display_name); }
		}

		[DataMember]
		public string option_ios_bundle_name
		{
			get { return GetConfigValue(m_option_ios_bundle_name); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_bundle_name); }
		}

		[DataMember]
		public string option_ios_version
		{
			get { return GetConfigValue(m_option_ios_version); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_version); }
		}

		/// <summary>
		/// Declared next to its property and without an access modifier, which C# treats as
		/// private, the same as the fields in the Vars region.
		/// </summary>
		int m_option_ios_build_number = 0;
		/// <summary>
		/// The build number starts at 0 and follows the same get/set helper pattern as the
		/// properties above.
		/// </summary>
		[DataMember]
		public int option_ios_build_number { get { return GetConfigValue(m_option_ios_build_number); } set { SetConfigValueAndThrowChange(value, ref m_option_ios_build_number); } }

		/// <summary>
		/// The broadcast flag starts false and, like the build number, keeps its field beside the
		/// property.
		/// </summary>
		bool m_option_ios_enable_broadcast = false;
		[DataMember]
		public bool option_ios_enable_broadcast { get { return GetConfigValue(m_option_ios_enable_broadcast); } set { SetConfigValueAndThrowChange(value, ref m_option_ios_enable_broadcast); } }

		[DataMember]
		public string option_ios_output_dir
		{
			get { return GetConfigValue(m_option_ios_output_dir); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_output_dir); }
		}

		[DataMember]
		public string option_ios_team_id
		{
			get { return GetConfigValue(m_option_ios_team_id); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_team_id); }
		}

		[DataMember]
		public string option_ios_min_version
		{
			get { return GetConfigValue(m_option_ios_min_version); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_min_version); }
		}
		
		[DataMember]
		public bool option_ios_cocoapods_checkbox
		{
			get { return GetConfigValue(m_option_ios_cocoapods_checkbox); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_cocoapods_checkbox); }
		}

		/// <summary>
		/// Inspectable with a category key groups this property in the inspector. Only the
		/// orientation and icon properties carry the attribute; the other options are serialised
		/// but have no inspector category here.
		/// </summary>
		[DataMember][Inspectable(Category ="Inspector_Category_Orientation")]
		public bool option_ios_orientation_portrait
		{
			get { return GetConfigValue(m_option_ios_orientation_portrait); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_orientation_portrait); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Orientation")]
		public bool option_ios_orientation_portrait_flipped
		{
			get { return GetConfigValue(m_option_ios_orientation_portrait_flipped); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_orientation_portrait_flipped); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Orientation")]
		public bool option_ios_orientation_landscape
		{
			get { return GetConfigValue(m_option_ios_orientation_landscape); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_orientation_landscape); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Orientation")]
		public bool option_ios_orientation_landscape_flipped
		{
			get { return GetConfigValue(m_option_ios_orientation_landscape_flipped); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_orientation_landscape_flipped); }
		}

		[DataMember]
		public int option_ios_devices
		{
			get { return GetConfigValue(m_option_ios_devices); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_devices); }
		}

		[DataMember]
		public bool option_ios_defer_home_indicator
		{
			get { return GetConfigValue(m_option_ios_defer_home_indicator); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_defer_home_indicator); }
		}

		/// <summary>
		/// Icon properties use the path helpers GetConfigOptionPath and SetConfigOptionPath instead
		/// of the value helpers, so the getter's result may differ from the raw field.
		/// GetAllFilePaths works on the getter's result.
		/// </summary>
		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_iphone_app_120
		{
			get { return GetConfigOptionPath(m_option_ios_icon_iphone_app_120); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_iphone_app_120); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_iphone_app_180
		{
			get { return GetConfigOptionPath(m_option_ios_icon_iphone_app_180); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_iphone_app_180); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_ipad_app_76
		{
			get { return GetConfigOptionPath(m_option_ios_icon_ipad_app_76); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_ipad_app_76); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_ipad_app_152
		{
			get { return GetConfigOptionPath(m_option_ios_icon_ipad_app_152); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_ipad_app_152); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_ipad_pro_app_167
		{
			get { return GetConfigOptionPath(m_option_ios_icon_ipad_pro_app_167); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_ipad_pro_app_167); }
		}
		
		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_iphone_notification_40
		{
			get { return GetConfigOptionPath(m_option_ios_icon_iphone_notification_40); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_iphone_notification_40); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_iphone_notification_60
		{
			get { return GetConfigOptionPath(m_option_ios_icon_iphone_notification_60); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_iphone_notification_60); }
		}
		
		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_ipad_notification_20
		{
			get { return GetConfigOptionPath(m_option_ios_icon_ipad_notification_20); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_ipad_notification_20); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_ipad_notification_40
		{
			get { return GetConfigOptionPath(m_option_ios_icon_ipad_notification_40); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_ipad_notification_40); }
		}
		
		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_iphone_spotlight_80
		{
			get { return GetConfigOptionPath(m_option_ios_icon_iphone_spotlight_80); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_iphone_spotlight_80); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_iphone_spotlight_120
		{
			get { return GetConfigOptionPath(m_option_ios_icon_iphone_spotlight_120); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_iphone_spotlight_120); }
		}
		
		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_ipad_spotlight_40
		{
			get { return GetConfigOptionPath(m_option_ios_icon_ipad_spotlight_40); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_ipad_spotlight_40); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_ipad_spotlight_80
		{
			get { return GetConfigOptionPath(m_option_ios_icon_ipad_spotlight_80); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_ipad_spotlight_80); }
		}
		
		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_iphone_settings_58
		{
			get { return GetConfigOptionPath(m_option_ios_icon_iphone_settings_58); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_iphone_settings_58); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_iphone_settings_87
		{
			get { return GetConfigOptionPath(m_option_ios_icon_iphone_settings_87); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_iphone_settings_87); }
		}
		
		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_ipad_settings_29
		{
			get { return GetConfigOptionPath(m_option_ios_icon_ipad_settings_29); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_ipad_settings_29); }
		}

		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_ipad_settings_58
		{
			get { return GetConfigOptionPath(m_option_ios_icon_ipad_settings_58); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_ipad_settings_58); }
		}
		
		[DataMember][Inspectable(Category = "Inspector_Category_Icons")]
		public string option_ios_icon_itunes_artwork_1024
		{
			get { return GetConfigOptionPath(m_option_ios_icon_itunes_artwork_1024); }
			set { SetConfigOptionPath(value, ref m_option_ios_icon_itunes_artwork_1024); }
		}

		/// <summary>
		/// Although it is a colour, this option uses the value helpers, not the path helpers.
		/// </summary>
		[DataMember]
		public uint option_ios_splashscreen_background_colour
		{
			get { return GetConfigValue(m_option_ios_splashscreen_background_colour); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_splashscreen_background_colour); }
		}

		/// <summary>
		/// The launch images are file paths and use the path helpers, but unlike the icons they are
		/// not marked Inspectable.
		/// </summary>
		[DataMember]
		public string option_ios_launchscreen_image
		{
			get { return GetConfigOptionPath(m_option_ios_launchscreen_image); }
			set { SetConfigOptionPath(value, ref m_option_ios_launchscreen_image); }
		}
		
		[DataMember]
		public string option_ios_launchscreen_image_landscape
		{
			get { return GetConfigOptionPath(m_option_ios_launchscreen_image_landscape); }
			set { SetConfigOptionPath(value, ref m_option_ios_launchscreen_image_landscape); }
		}
		
		[DataMember]
		public int option_ios_launchscreen_fill
		{
			get { return GetConfigValue(m_option_ios_launchscreen_fill); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_launchscreen_fill); }
		}

		[DataMember]
		public bool option_ios_interpolate_pixels
		{
			get { return GetConfigValue(m_option_ios_interpolate_pixels); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_interpolate_pixels); }
		}

		[DataMember]
		public bool option_ios_half_ipad1_textures
		{
			get { return GetConfigValue(m_option_ios_half_ipad1_textures); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_half_ipad1_textures); }
		}

		[DataMember]
		public int option_ios_scale
		{
			get { return GetConfigValue(m_option_ios_scale); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_scale); }
		}

		[DataMember]
		public string option_ios_texture_page
		{
			get { return GetConfigValue(m_option_ios_texture_page); }
			set { SetConfigValueAndThrowChange(value, ref m_option_ios_texture_page); }
		}

		/// <summary>
		/// The Podfile and Podfile.lock paths also go through the path helpers, so GetAllFilePaths
		/// sees the getter's result.
		/// </summary>
		[DataMember]
		public string option_ios_podfile_path
		{
			get { return GetConfigOptionPath(m_option_ios_podfile_path); }
			set { SetConfigOptionPath(value, ref m_option_ios_podfile_path); }
		}

		[DataMember]
		public string option_ios_podfile_lock_path
		{
			get { return GetConfigOptionPath(m_option_ios_podfile_lock_path); }
			set { SetConfigOptionPath(value, ref m_option_ios_podfile_lock_path); }
		}
		
		#endregion

		/// <summary>
		/// The constructor sets the display name and the current serialise version 1.3. Upgrade
		/// stamps the same version, so both literals must move together when a new upgrade step is
		/// added.
		/// </summary>
		public GMiOSOptions()
		{
			mName = "iOS";
			version = new SerialiseVersion(1, 3);
		}

		/// <summary>
		/// Upgrade receives the saved text of an older object and returns JSON text. The Podfile
		/// defaults are applied through the properties of this instance. The returned text is the
		/// parsed input with only resourceVersion rewritten.
		/// </summary>
		public override string Upgrade(string _object)
		{
			// Parsing comes first, so malformed input makes JObject.Parse throw before any
			// property on this object is touched.
			JObject json = JObject.Parse(_object);

			// loadedVersion is compared against version strings. For example, data loaded at 1.0
			// passes both checks and gets both Podfile defaults, while data at 1.2 passes only the
			// second check.
			if (loadedVersion < "1.1")
			{
				// This assignment sets the property on this object; the parsed json is not changed
				// by it.
				option_ios_podfile_path = @"${options_dir}\ios\Podfile";
			}

			// The lock-file path was added at 1.3, so data saved at 1.1 or 1.2 still needs its
			// default.
			if (loadedVersion < "1.3")
			{
				option_ios_podfile_lock_path = @"${options_dir}\ios\Podfile.lock";
			}

			// The version is stamped after all steps so the object reads as current once upgraded.
			version = new SerialiseVersion(1, 3);
			// Only the resourceVersion key of the parsed json is replaced; every other key is kept
			// as it was read.
			json["resourceVersion"] = resourceVersion.ToString();
			// The result is re-serialised with the shared default settings, so its formatting
			// follows those settings rather than the input's.
			return JsonConvert.SerializeObject(json, JSONSerialiseInfo.DefaultSettings);
		}

		// Get a list of all file path options
		public override List<string> GetAllFilePaths()
		{
			// The list always starts with the resource's own path from the base class, so it is
			// never empty.
			var paths = new List<string>() { path };
			// Every check below follows one pattern. The option's value has ${base_options_dir}
			// swapped for ${options_dir}, and the file is looked for there. If it exists, a path
			// made of GetDirectory(), the subfolder and the file name alone is added. For example,
			// the default landscape image is checked as
			// ${options_dir}\ios\splash\launchscreen-landscape.png and listed as
			// <directory>\splash\launchscreen-landscape.png.
			if (FileIO.CheckFileExists(option_ios_launchscreen_image_landscape.Replace("${base_options_dir}", "${options_dir}"))) 
			{ paths.Add(FileIO.PathCombine(new[]{this.GetDirectory(), "splash", FileIO.GetFileName(option_ios_launchscreen_image_landscape)})); }
			// The portrait launch image follows the same rule and lands in the same splash
			// subfolder.
			if (FileIO.CheckFileExists(option_ios_launchscreen_image.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "splash", FileIO.GetFileName(option_ios_launchscreen_image) })); }

			// The icons are checked in the reverse of their field order, from itunes down to the
			// 120 iPhone app icon. The list order follows these statements, not the declarations.
			if (FileIO.CheckFileExists(option_ios_icon_itunes_artwork_1024.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "itunes", FileIO.GetFileName(option_ios_icon_itunes_artwork_1024) })); }
			// The settings icons map to the settings subfolder. Only the file name is kept, so any
			// folder in the option's value is dropped from the listed path.
			if (FileIO.CheckFileExists(option_ios_icon_ipad_settings_58.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "settings", FileIO.GetFileName(option_ios_icon_ipad_settings_58) })); }
			if (FileIO.CheckFileExists(option_ios_icon_ipad_settings_29.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "settings", FileIO.GetFileName(option_ios_icon_ipad_settings_29) })); }
			if (FileIO.CheckFileExists(option_ios_icon_iphone_settings_87.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "settings", FileIO.GetFileName(option_ios_icon_iphone_settings_87) })); }
			if (FileIO.CheckFileExists(option_ios_icon_iphone_settings_58.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "settings", FileIO.GetFileName(option_ios_icon_iphone_settings_58) })); }
			// The spotlight icons are listed under the spotlight subfolder whatever folder their
			// option value names.
			if (FileIO.CheckFileExists(option_ios_icon_ipad_spotlight_80.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "spotlight", FileIO.GetFileName(option_ios_icon_ipad_spotlight_80) })); }
			if (FileIO.CheckFileExists(option_ios_icon_ipad_spotlight_40.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "spotlight", FileIO.GetFileName(option_ios_icon_ipad_spotlight_40) })); }
			if (FileIO.CheckFileExists(option_ios_icon_iphone_spotlight_120.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "spotlight", FileIO.GetFileName(option_ios_icon_iphone_spotlight_120) })); }
			if (FileIO.CheckFileExists(option_ios_icon_iphone_spotlight_80.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "spotlight", FileIO.GetFileName(option_ios_icon_iphone_spotlight_80) })); }
			// The notification icons follow the same rule with the notification subfolder.
			if (FileIO.CheckFileExists(option_ios_icon_ipad_notification_40.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "notification", FileIO.GetFileName(option_ios_icon_ipad_notification_40) })); }
			if (FileIO.CheckFileExists(option_ios_icon_ipad_notification_20.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "notification", FileIO.GetFileName(option_ios_icon_ipad_notification_20) })); }
			if (FileIO.CheckFileExists(option_ios_icon_iphone_notification_60.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "notification", FileIO.GetFileName(option_ios_icon_iphone_notification_60) })); }
			if (FileIO.CheckFileExists(option_ios_icon_iphone_notification_40.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "notification", FileIO.GetFileName(option_ios_icon_iphone_notification_40) })); }
			// The app icons, including the iPad Pro one, go to the app subfolder.
			if (FileIO.CheckFileExists(option_ios_icon_ipad_pro_app_167.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "app", FileIO.GetFileName(option_ios_icon_ipad_pro_app_167) })); }
			if (FileIO.CheckFileExists(option_ios_icon_ipad_app_152.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "app", FileIO.GetFileName(option_ios_icon_ipad_app_152) })); }
			if (FileIO.CheckFileExists(option_ios_icon_ipad_app_76.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "app", FileIO.GetFileName(option_ios_icon_ipad_app_76) })); }
			if (FileIO.CheckFileExists(option_ios_icon_iphone_app_180.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "app", FileIO.GetFileName(option_ios_icon_iphone_app_180) })); }
			if (FileIO.CheckFileExists(option_ios_icon_iphone_app_120.Replace("${base_options_dir}", "${options_dir}"))) 
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), "icons", "app", FileIO.GetFileName(option_ios_icon_iphone_app_120) })); }

			// The Podfile is listed directly under GetDirectory() with no subfolder. Its default
			// already uses ${options_dir}, so the Replace call leaves it unchanged.
			if (FileIO.CheckFileExists(option_ios_podfile_path.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), FileIO.GetFileName(option_ios_podfile_path) })); }
			// The lock file is handled like the Podfile and sits beside it in the same directory.
			if (FileIO.CheckFileExists(option_ios_podfile_lock_path.Replace("${base_options_dir}", "${options_dir}")))
			{ paths.Add(FileIO.PathCombine(new[] { this.GetDirectory(), FileIO.GetFileName(option_ios_podfile_lock_path) })); }
			// No duplicate check is made, so two options whose files share a name and a subfolder
			// would add the same path twice.
			return paths;
		}
	}
}
