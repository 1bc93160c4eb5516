/*
 * Holds the Nintendo Switch build options, mixing plain values and file-path options that go
 * through GMOptionsBase helpers. GetAllFilePaths lists the options file, plus the splash image and
 * the nmeta project file when they exist, and then appends the files named inside that nmeta.
 * GetNMetaSaveFiles finds those by loading the nmeta as XML and reading its icon languages and
 * optional file-path entries. The modification and deletion hooks react only to the hosted file.
 * PostDeserialise forces the nmeta option back to its fixed location after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.IO;
using System.Text;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMSwitchOptions : GMOptionsBase
	{
		/// <summary>
		/// The nmeta location uses forward slashes and ${options_dir}, and PostDeserialise resets
		/// it to exactly this string, so any other value does not survive loading.
		/// </summary>
		private string m_option_switch_project_nmeta = "${options_dir}/switch/application.nmeta";
		[DataMember]
		public string option_switch_project_nmeta
		{
			get
			{
				return GetConfigOptionPath(m_option_switch_project_nmeta, nameof(option_switch_project_nmeta));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_switch_project_nmeta, nameof(option_switch_project_nmeta));
			}
		}

		private bool m_option_switch_enable_nex_libraries = false;
		[DataMember]
		public bool option_switch_enable_nex_libraries
		{
			get
			{				
				return GetConfigValue<bool>(m_option_switch_enable_nex_libraries, nameof(option_switch_enable_nex_libraries));
			}
			set
			{
				SetConfigValueAndThrowChange<bool>(value, ref m_option_switch_enable_nex_libraries, false, _configPropertyName: nameof(option_switch_enable_nex_libraries));
			}
		}

		/// <summary>
		/// This property and the one below use the short form of the helpers, with no property name
		/// and no false argument, so they rely on whatever defaults the base helpers declare for
		/// those parameters.
		/// </summary>
		bool m_option_switch_enable_npln_libraries = false;
		[DataMember]
		public bool option_switch_enable_npln_libraries { get { return GetConfigValue(m_option_switch_enable_npln_libraries); } set { SetConfigValueAndThrowChange(value, ref m_option_switch_enable_npln_libraries); } }

		int m_option_switch_gfx_mem_mb = 256;
		[DataMember]
		public int option_switch_gfx_mem_mb { get { return GetConfigValue(m_option_switch_gfx_mem_mb); } set { SetConfigValueAndThrowChange(value, ref m_option_switch_gfx_mem_mb); } }

		private bool m_option_switch_interpolate_pixels = true;
		[DataMember]
		public bool option_switch_interpolate_pixels
		{
			get
			{
				return GetConfigValue<bool>(m_option_switch_interpolate_pixels, nameof(option_switch_interpolate_pixels));
			}
			set
			{
				SetConfigValueAndThrowChange<bool>(value, ref m_option_switch_interpolate_pixels, false, _configPropertyName: nameof(option_switch_interpolate_pixels));
			}
		}

		/// <summary>
		/// There is no initializer, so a new object starts with scale 0.
		/// </summary>
		private int m_option_switch_scale;
		[DataMember]
		public int option_switch_scale
		{
			get
			{
				return GetConfigValue<int>(m_option_switch_scale, nameof(option_switch_scale));
			}
			set
			{
				SetConfigValueAndThrowChange<int>(value, ref m_option_switch_scale, false, _configPropertyName: nameof(option_switch_scale));
			}
		}

		private string m_option_switch_texture_page = "2048x2048";
		[DataMember]
		public string option_switch_texture_page
		{
			get
			{
				return GetConfigValue<string>(m_option_switch_texture_page, nameof(option_switch_texture_page));
			}
			set
			{
				SetConfigValueAndThrowChange<string>(value, ref m_option_switch_texture_page, false, _configPropertyName: nameof(option_switch_texture_page));
			}
		}

		private bool m_option_switch_check_nsp_publish_errors = true;
		[DataMember]
		public bool option_switch_check_nsp_publish_errors
		{
			get
			{
				return GetConfigValue<bool>(m_option_switch_check_nsp_publish_errors, nameof(option_switch_check_nsp_publish_errors));
			}
			set
			{
				SetConfigValueAndThrowChange<bool>(value, ref m_option_switch_check_nsp_publish_errors, false, _configPropertyName: nameof(option_switch_check_nsp_publish_errors));
			}
		}

		private bool m_option_switch_enable_fileaccess_checking = true;
		[DataMember]
		public bool option_switch_enable_fileaccess_checking
		{
			get
			{
				return GetConfigValue<bool>(m_option_switch_enable_fileaccess_checking, nameof(option_switch_enable_fileaccess_checking));
			}
			set
			{
				SetConfigValueAndThrowChange<bool>(value, ref m_option_switch_enable_fileaccess_checking, false, _configPropertyName: nameof(option_switch_enable_fileaccess_checking));
			}
		}

		/// <summary>
		/// The splash default sits under ${base_options_dir}, and GetAllFilePaths rewrites that to
		/// ${options_dir} before checking existence; option_switch_use_splash below is a separate
		/// flag that this class never reads.
		/// </summary>
		private string m_option_switch_splash_screen = "${base_options_dir}\\switch\\splash.png";
		[DataMember]
		public string option_switch_splash_screen
		{
			get
			{
				return GetConfigOptionPath(m_option_switch_splash_screen, nameof(option_switch_splash_screen));
			}
			set
			{
				SetConfigOptionPath(value, ref m_option_switch_splash_screen, nameof(option_switch_splash_screen));
			}
		}

		private bool m_option_switch_use_splash = false;
		[DataMember]
		public bool option_switch_use_splash
		{
			get
			{
				return GetConfigValue<bool>(m_option_switch_use_splash, nameof(option_switch_use_splash));
			}
			set
			{
				SetConfigValueAndThrowChange<bool>(value, ref m_option_switch_use_splash, false, _configPropertyName: nameof(option_switch_use_splash));
			}
		}

		private bool m_option_switch_allow_debug_output = false;
		[DataMember]
		public bool option_switch_allow_debug_output
		{
			get
			{
				return GetConfigValue<bool>(m_option_switch_allow_debug_output, nameof(option_switch_allow_debug_output));
			}
			set
			{
				SetConfigValueAndThrowChange<bool>(value, ref m_option_switch_allow_debug_output, false, _configPropertyName: nameof(option_switch_allow_debug_output));
			}
		}

		/// <summary>
		/// The options file always comes first. The splash and nmeta files are added as
		/// GetDirectory() plus their file name, and only when the rewritten option path exists.
		/// With the defaults, those entries are splash.png and application.nmeta inside that
		/// directory.
		/// </summary>
		public override List<string> GetAllFilePaths()
		{
			var _viewPathList = new List<string> { path };
			// Add Splash and NMeta to main build
			if (FileIO.CheckFileExists(option_switch_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
            {
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), FileIO.GetFileName(option_switch_splash_screen) });
				_viewPathList.Add(linkedPath);
            }

			if (FileIO.CheckFileExists(option_switch_project_nmeta.Replace("${base_options_dir}", "${options_dir}")))
			{
				var linkedPath = FileIO.PathCombine(new string[] { GetDirectory(), FileIO.GetFileName(option_switch_project_nmeta) });
				_viewPathList.Add(linkedPath);
			}

			// Add individual language icons and other files listed in the nmeta.
			_viewPathList.AddRange(GetNMetaSaveFiles());

			// Entries from GetNMetaSaveFiles are appended without their own existence check. The
			// final order is the options file, the splash, the nmeta, then the icons and the
			// optional files.
			return _viewPathList;
		}

		/// <summary>
		/// This function reads the save data files from a project file (nmeta)
		/// </summary>
		/// <returns></returns>
		public List<string> GetNMetaSaveFiles(string _nmetaPath = null)
        {
			// Returns paths derived from an nmeta XML file. It gives one path for each Icon entry,
			// then one each for the legal, HTML document, accessible-URL and description-filter
			// entries that are present and non-empty.
			var results = new List<string>();

			// A null, empty or whitespace argument falls back to the file name from the option,
			// placed in GetDirectory(); with the default option that is application.nmeta in that
			// directory.
			if (string.IsNullOrWhiteSpace(_nmetaPath))
				_nmetaPath = FileIO.PathCombine(new string[] { GetDirectory(), FileIO.GetFileName(option_switch_project_nmeta) });

			// A missing nmeta file gives an empty list rather than an exception.
			if (!FileIO.CheckFileExists(_nmetaPath))
            {
				return results;
            }

			// Drop the DOCTYPE/DTD declaration lines
			StringBuilder _contents = new StringBuilder();
			foreach (string line in File.ReadAllLines(_nmetaPath))
			{
				// A line is dropped only when it contains both DOCTYPE and DTD. Kept lines are
				// appended with no separator, so the XML is parsed as one joined string.
				if (!line.Contains("DOCTYPE") || !line.Contains("DTD"))
				{
					_contents.Append(line);
				}
			}

			string _pure_xml_string = _contents.ToString();

			
			// Now parse the XML
			XmlReaderSettings _xmlReaderSettings = new XmlReaderSettings();
			_xmlReaderSettings.IgnoreComments = true;
			// Comments are skipped and any remaining DTD is ignored rather than processed; setting
			// XmlResolver to null below means loading resolves no external resources.
			_xmlReaderSettings.DtdProcessing = DtdProcessing.Ignore;
			using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(_pure_xml_string)))
			using (XmlReader _reader = XmlReader.Create(memoryStream, _xmlReaderSettings))
			{
				XmlDocument _document = new XmlDocument();
				_document.XmlResolver = null;
				_document.Load(_reader);

				// Every returned path is rooted at GetDirectory(), whatever directories the nmeta
				// entries name.
				var _root = FileIO.PathCombine(new string[] { GetDirectory() });

				string _legalPath = string.Empty;
				string _htmlDocPath = string.Empty;
				string _urlPath = string.Empty;
				string _descriptionFilterPath = string.Empty;

				// Grab some optional entries
				XmlNode _legalNode = _document.SelectSingleNode("/NintendoSdkMeta/Application/LegalInformationFilePath");
				if (_legalNode != null)
				{
					_legalPath = _legalNode.InnerText;
				}

				XmlNode _htmlDocNode = _document.SelectSingleNode("/NintendoSdkMeta/Application/HtmlDocumentPath");
				if (_htmlDocNode != null)
				{
					_htmlDocPath = _htmlDocNode.InnerText;
				}

				XmlNode _urlNode = _document.SelectSingleNode("/NintendoSdkMeta/Application/AccessibleUrlsFilePath");
				if (_urlNode != null)
				{
					_urlPath = _urlNode.InnerText;
				}

				XmlNode _descFilterNode = _document.SelectSingleNode("/NintendoSdkMeta/Application/FilterDescriptionFilePath");
				if (_descFilterNode != null)
				{
					_descriptionFilterPath = _descFilterNode.InnerText;
				}

				// Get ALL Icon* entries
				XmlNodeList _iconNodes = _document.SelectNodes("/NintendoSdkMeta/Application/Icon");
				// Each Icon entry contributes a .bmp file in the root directory, named from its
				// Language text alone. For example, Language AmericanEnglish gives
				// AmericanEnglish.bmp.
				foreach (XmlNode _iconNode in _iconNodes)
				{
					XmlNode _iconPathNode = _iconNode.SelectSingleNode("IconPath");
					XmlNode _langNode = _iconNode.SelectSingleNode("Language");

					string _iconPath = _iconPathNode.InnerText;
					string _lang = _langNode.InnerText;

					var _lang_icon = _lang + ".bmp";
					var _icon_full_path = FileIO.PathCombine(new string[] { _root, _lang_icon });

					results.Add(_icon_full_path);
				}

				// Check if results are not empty and then parse them
				if (!string.IsNullOrEmpty(_legalPath))
				{
					// Only the file name of the entry is kept, so legal/info.zip becomes info.zip
					// directly under the root; the three checks below work the same way.
					string relPath = FileIO.GetFileName(_legalPath);
					string fullPath = FileIO.PathCombine(new string[] { _root, relPath });
					results.Add(fullPath);
				}

				if (!string.IsNullOrEmpty(_htmlDocPath))
				{
					string relPath = FileIO.GetFileName(_htmlDocPath);
					string fullPath = FileIO.PathCombine(new string[] { _root, relPath });
					results.Add(fullPath);
				}

				if (!string.IsNullOrEmpty(_urlPath))
				{
					string relPath = FileIO.GetFileName(_urlPath);
					string fullPath = FileIO.PathCombine(new string[] { _root, relPath });
					results.Add(fullPath);
				}

				if (!string.IsNullOrEmpty(_descriptionFilterPath))
				{
					string relPath = FileIO.GetFileName(_descriptionFilterPath);
					string fullPath = FileIO.PathCombine(new string[] { _root, relPath });
					results.Add(fullPath);
				}
			}

			return results;
        }

		protected override bool isInterestedInModifications()
		{
			// Returns true only when the hosted file path is among the modified files, compared
			// ordinally and ignoring case; the deletion hook below runs the same test.
			return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
		}

		protected override bool isInterestedInDeletions()
		{
			return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
		}

		public override void PostDeserialise(GMProject _project)
		{
			// Any loaded nmeta path other than the fixed default is overwritten and the options
			// are marked dirty, before the base class does its own post-load work.
			if ("${options_dir}/switch/application.nmeta" != m_option_switch_project_nmeta)
			{
				m_option_switch_project_nmeta = "${options_dir}/switch/application.nmeta";
				SetDirty();
			}

			base.PostDeserialise(_project);
		}

		/// <summary>
		/// Only the display name is set here; all defaults come from the field initializers.
		/// </summary>
		public GMSwitchOptions()
		{
			mName = "Switch";
		}
	}
}
