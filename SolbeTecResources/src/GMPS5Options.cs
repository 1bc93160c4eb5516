/*
 * Holds the PlayStation 5 build options as serialisable settings on top of GMOptionsBase. Each
 * option pairs a private field holding its default with a [DataMember] property whose getter and
 * setter go through the base class. Plain values use GetConfigValue and
 * SetConfigValueAndThrowChange, and file-path options use GetConfigOptionPath and
 * SetConfigOptionPath. GetAllFilePaths reads several of these options back to list the options
 * file plus any extra files found for it under sce_sys. The constructor sets the platform's
 * display name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMPS5Options : GMOptionsBase
	{
		private string m_option_ps5_passcode = "PASSCODE_PLACEHOLDER";
		[DataMember]
		public string option_ps5_passcode
		{
			get
			{
				// The getter passes the backing field and the property name to GetConfigValue and
				// returns what that yields, rather than reading m_option_ps5_passcode directly;
				// every plain-value option below repeats this pattern.
				return GetConfigValue< string >(m_option_ps5_passcode, nameof(option_ps5_passcode));
			}
			set
			{
				// The setter hands the base class the new value, a ref to the backing field, false
				// and the property name; every plain-value setter in the class uses this same
				// argument shape, so a new option should copy it.
				SetConfigValueAndThrowChange<string>(value, ref m_option_ps5_passcode, false, _configPropertyName: nameof(option_ps5_passcode));
			}
		}

		private string m_option_ps5_sharedbinarysubconfigs = "";
		[DataMember]
		public string option_ps5_sharedbinarysubconfigs
		{
			get
			{
				return GetConfigValue<string>(m_option_ps5_sharedbinarysubconfigs, nameof(option_ps5_sharedbinarysubconfigs));
			}
			set
			{
				SetConfigValueAndThrowChange<string>(value, ref m_option_ps5_sharedbinarysubconfigs, false, _configPropertyName: nameof(option_ps5_sharedbinarysubconfigs));
			}
		}

		private string m_option_ps5_paramsfo = "";
		[DataMember]
		public string option_ps5_paramsfo
		{
			get
			{
				// File-path options go through GetConfigOptionPath and SetConfigOptionPath instead
				// of the plain-value helpers; this one starts as an empty string.
				return GetConfigOptionPath(m_option_ps5_paramsfo, nameof(option_ps5_paramsfo));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_paramsfo, nameof(option_ps5_paramsfo));
			}
		}

		private string m_option_ps5_nptitledat = "";
		[DataMember]
		public string option_ps5_nptitledat
		{
			get
			{
				return GetConfigOptionPath(m_option_ps5_nptitledat, nameof(option_ps5_nptitledat));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_nptitledat, nameof(option_ps5_nptitledat));
			}
		}

		private string m_option_ps5_trophyedit = "";
		[DataMember]
		public string option_ps5_trophyedit
		{
			get
			{				
				return GetConfigOptionPath(m_option_ps5_trophyedit, nameof(option_ps5_trophyedit));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_trophyedit, nameof(option_ps5_trophyedit));
			}
		}

		/// <summary>
		/// The image defaults are written under the ${base_options_dir} macro with backslash
		/// separators; GetAllFilePaths swaps this macro for ${options_dir} before it checks whether
		/// the file exists.
		/// </summary>
		private string m_option_ps5_splash_screen = "${base_options_dir}\\ps5\\sce_sys\\pic1.png";
		[DataMember]
		public string option_ps5_splash_screen
		{
			get
			{
				  return GetConfigOptionPath(m_option_ps5_splash_screen, nameof(option_ps5_splash_screen));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_splash_screen, nameof(option_ps5_splash_screen));
			}
		}

		private string m_option_ps5_foreground_screen = "${base_options_dir}\\ps5\\sce_sys\\pic2.png";
		[DataMember]
		public string option_ps5_foreground_screen
		{
			get
			{
				return GetConfigOptionPath(m_option_ps5_foreground_screen, nameof(option_ps5_foreground_screen));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_foreground_screen, nameof(option_ps5_foreground_screen));
			}
		}

		private string m_option_ps5_save_data_icon = "${base_options_dir}\\ps5\\sce_sys\\save_data.png";
		[DataMember]
		public string option_ps5_save_data_icon
		{
			get
			{
				return GetConfigOptionPath(m_option_ps5_save_data_icon, nameof(option_ps5_save_data_icon));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_save_data_icon, nameof(option_ps5_save_data_icon));
			}
		}

		private string m_option_ps5_trophy_screen = "${base_options_dir}\\ps5\\sce_sys\\pic0.png";
		[DataMember]
		public string option_ps5_trophy_screen
		{
			get
			{
				return GetConfigOptionPath(m_option_ps5_trophy_screen, nameof(option_ps5_trophy_screen));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_trophy_screen, nameof(option_ps5_trophy_screen));
			}
		}

		private bool m_option_ps5_interpolate_pixels = true;
		[DataMember]
		public bool option_ps5_interpolate_pixels
		{
			get
			{
				return GetConfigValue<bool>(m_option_ps5_interpolate_pixels, nameof(option_ps5_interpolate_pixels));
			}
			set
			{
				SetConfigValueAndThrowChange<bool>(value, ref m_option_ps5_interpolate_pixels, false, _configPropertyName: nameof(option_ps5_interpolate_pixels));
			}
		}

		private bool m_option_ps5_display_cursor = false;
		[DataMember]
		public bool option_ps5_display_cursor
		{
			get
			{
				return GetConfigValue<bool>(m_option_ps5_display_cursor, nameof(option_ps5_display_cursor));
			}
			set
			{
				SetConfigValueAndThrowChange<bool>(value, ref m_option_ps5_display_cursor, false, _configPropertyName: nameof(option_ps5_display_cursor));
			}
		}

        /// <summary>
        /// There is no initializer, so a newly constructed object starts with scale 0.
        /// </summary>
        private int m_option_ps5_scale;
        [DataMember]
        public int option_ps5_scale
		{
			get
			{
				return GetConfigValue<int>(m_option_ps5_scale, nameof(option_ps5_scale));
			}
			set
			{
				SetConfigValueAndThrowChange<int>(value, ref m_option_ps5_scale, false, _configPropertyName: nameof(option_ps5_scale));
			}
		}

		private string m_option_ps5_texture_page = "2048x2048";
		[DataMember]
		public string option_ps5_texture_page
		{
			get
			{
				return GetConfigValue<string>(m_option_ps5_texture_page, nameof(option_ps5_texture_page));
			}
			set
			{
				SetConfigValueAndThrowChange<string>(value, ref m_option_ps5_texture_page, false, _configPropertyName: nameof(option_ps5_texture_page));
			}
		}

		/// <summary>
		/// Both maximum display dimensions start at -1 rather than 0, and this class only stores
		/// and returns that integer.
		/// </summary>
		private int m_option_ps5_max_display_width = -1;
		[DataMember]
		public int option_ps5_max_display_width
		{
			get
			{
				return GetConfigValue<int>(m_option_ps5_max_display_width, nameof(option_ps5_max_display_width));
			}
			set
			{
				SetConfigValueAndThrowChange<int>(value, ref m_option_ps5_max_display_width, false, _configPropertyName: nameof(option_ps5_max_display_width));
			}
		}

		private int m_option_ps5_max_display_height = -1;
		[DataMember]
		public int option_ps5_max_display_height
		{
			get
			{
				return GetConfigValue<int>(m_option_ps5_max_display_height, nameof(option_ps5_max_display_height));
			}
			set
			{
				SetConfigValueAndThrowChange<int>(value, ref m_option_ps5_max_display_height, false, _configPropertyName: nameof(option_ps5_max_display_height));
			}
		}

		private string m_option_ps5_icon = "${base_options_dir}\\ps5\\sce_sys\\icon0.png";
		[DataMember]
		public string option_ps5_icon
		{
			get
			{
				return GetConfigOptionPath(m_option_ps5_icon, nameof(option_ps5_icon));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_icon, nameof(option_ps5_icon));
			}
		}

		private string m_option_ps5_shareparam = "";
		[DataMember]
		public string option_ps5_shareparam
		{
			get
			{
				return GetConfigOptionPath(m_option_ps5_shareparam, nameof(option_ps5_shareparam));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_shareparam, nameof(option_ps5_shareparam));
			}
		}

		private string m_option_ps5_pronunciation = "";
		[DataMember]
		public string option_ps5_pronunciation
		{
			get
			{
				return GetConfigOptionPath(m_option_ps5_pronunciation, nameof(option_ps5_pronunciation));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_pronunciation, nameof(option_ps5_pronunciation));
			}
		}

		private string m_option_ps5_shareoverlay_image = "${base_options_dir}\\ps5\\sce_sys\\shareoverlayimage.png";
		[DataMember]
		public string option_ps5_shareoverlay_image
		{
			get
			{
				return GetConfigOptionPath(m_option_ps5_shareoverlay_image, nameof(option_ps5_shareoverlay_image));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_ps5_shareoverlay_image, nameof(option_ps5_shareoverlay_image));
			}
		}

		/// <summary>
		/// The three *_file options hold file locations under ${options_dir} and use the
		/// plain-value helpers rather than the path helpers; GetAllFilePaths takes their file names
		/// to build linked paths under sce_sys.
		/// </summary>
		private string m_option_ps5_nptitledat_file = "${options_dir}\\ps5\\sce_sys\\nptitle.dat";
		[DataMember]
		public string option_ps5_nptitledat_file
		{
			get
			{
				return GetConfigValue(m_option_ps5_nptitledat_file, nameof(option_ps5_nptitledat_file));
			}
			set
			{
				SetConfigValueAndThrowChange(value, ref m_option_ps5_nptitledat_file, false, _configPropertyName: nameof(option_ps5_nptitledat_file));
			}
		}

		private string m_option_ps5_paramsfo_file = "${options_dir}\\ps5\\sce_sys\\param.sfo";
		[DataMember]
		public string option_ps5_paramsfo_file
		{
			get
			{
				return GetConfigValue(m_option_ps5_paramsfo_file, nameof(option_ps5_paramsfo_file));
			}
			set
			{
				SetConfigValueAndThrowChange(value, ref m_option_ps5_paramsfo_file, false, _configPropertyName: nameof(option_ps5_paramsfo_file));
			}
		}

		private string m_option_ps5_trophy00trp_file = "${options_dir}\\ps5\\sce_sys\\trophy\\trophy00.trp";
		[DataMember]
		public string option_ps5_trophy00trp_file
		{
			get
			{
				return GetConfigValue(m_option_ps5_trophy00trp_file, nameof(option_ps5_trophy00trp_file));
			}
			set
			{
				SetConfigValueAndThrowChange(value, ref m_option_ps5_trophy00trp_file, false, _configPropertyName: nameof(option_ps5_trophy00trp_file));
			}
		}

		/// <summary>
		/// Builds the list of files tied to these options. The options file always comes first.
		/// Then, for each of eight file options whose file exists, it adds a path with the same
		/// file name under this object's directory. Files that are missing are skipped silently, so
		/// the list holds from one to nine entries.
		/// </summary>
		public override List<string> GetAllFilePaths()
		{
			var _viewPathList = new List<string> { path };

			// The existence check uses the option value with ${base_options_dir} rewritten to
			// ${options_dir}; the trophy default already uses ${options_dir}, so it is checked
			// unchanged. The added path does not reuse this string and keeps only its file name.
			if (FileIO.CheckFileExists(option_ps5_trophy00trp_file.Replace("${base_options_dir}", "${options_dir}")))
			{
				// The trophy file is the only one placed one level deeper. trophy00.trp maps to
				// GetDirectory() combined with sce_sys, trophy and trophy00.trp, while every other
				// file lands directly in sce_sys.
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), "sce_sys", "trophy", FileIO.GetFileName(option_ps5_trophy00trp_file) });
				_viewPathList.Add(linkedPath);
			}

			if (FileIO.CheckFileExists(option_ps5_paramsfo_file.Replace("${base_options_dir}", "${options_dir}")))
			{
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps5_paramsfo_file) });
				_viewPathList.Add(linkedPath);
			}

			if (FileIO.CheckFileExists(option_ps5_nptitledat_file.Replace("${base_options_dir}", "${options_dir}")))
			{
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps5_nptitledat_file) });
				_viewPathList.Add(linkedPath);
			}

			if (FileIO.CheckFileExists(option_ps5_shareoverlay_image.Replace("${base_options_dir}", "${options_dir}")))
			{
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps5_shareoverlay_image) });
				_viewPathList.Add(linkedPath);
			}

			// With the default icon option, ${base_options_dir}\\ps5\\sce_sys\\icon0.png is
			// checked as ${options_dir}\\ps5\\sce_sys\\icon0.png. If that file is present,
			// GetDirectory() combined with sce_sys and icon0.png is added.
			if (FileIO.CheckFileExists(option_ps5_icon.Replace("${base_options_dir}", "${options_dir}")))
			{
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps5_icon) });
				_viewPathList.Add(linkedPath);
			}

			if (FileIO.CheckFileExists(option_ps5_trophy_screen.Replace("${base_options_dir}", "${options_dir}")))
			{
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps5_trophy_screen) });
				_viewPathList.Add(linkedPath);
			}

			if (FileIO.CheckFileExists(option_ps5_save_data_icon.Replace("${base_options_dir}", "${options_dir}")))
			{
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps5_save_data_icon) });
				_viewPathList.Add(linkedPath);
			}

			if (FileIO.CheckFileExists(option_ps5_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
			{
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), "sce_sys", FileIO.GetFileName(option_ps5_splash_screen) });
				_viewPathList.Add(linkedPath);
			}

			// Entries keep the order of the checks above, after the options file.
			return _viewPathList;
		}

		/// <summary>
		/// Only the display name is set here; all option defaults come from the field initializers.
		/// </summary>
		public GMPS5Options()
		{
			mName = "PlayStation 5";
		}
	}
}
