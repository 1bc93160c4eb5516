/*
 * Exposes a resource's Switch options as preference-bound properties that pass straight through to
 * GMSwitchOptions, and adds ReviseNMetaFiles, which reworks the project's nmeta XML. That method
 * expands the stored nmeta path and loads the XML with comments and DOCTYPE/DTD lines left out.
 * For each icon, and for each of four optional file references, it copies the referenced file next
 * to the nmeta file and points the node at the local name. The XML is written back over the
 * original file only when at least one node changed.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	public class GMSwitchOptionsAdapter : GMOptionsAdapter
	{
		/// <summary>
		/// ReviseNMetaFiles passes this string through MacroExpansion.Expand before opening it, so
		/// it may hold macros rather than a literal path.
		/// </summary>
		[Inspectable("option_switch_project_nmeta", "Inspector_Tooltip_option_switch_project_nmeta",17,
			IsLocalised = false),
			Prefs("game.Switch.General.nmeta", Int32.MaxValue, "", "ggs_authoring",
				ePrefType.switch_authoring_editor)]
		public string option_switch_project_nmeta
		{
			get => (Resource as GMSwitchOptions)!.option_switch_project_nmeta;
			set => (Resource as GMSwitchOptions)!.option_switch_project_nmeta = value;
		}

		/// <summary>
		/// This and the NPLN entry are independent booleans under the same General.Requirements
		/// section of the preference path.
		/// </summary>
		[Inspectable("option_switch_enable_nex_libraries", "Inspector_Tooltip_option_switch_enable_nex_libraries",28,
			IsLocalised = false),
			Prefs("game.Switch.General.Requirements.requires_nex", Int32.MaxValue, "Enable NEX libraries", "ggs_requires_nex",
				ePrefType.boolean)]
		public bool option_switch_enable_nex_libraries
		{
			get => (Resource as GMSwitchOptions)!.option_switch_enable_nex_libraries;
			set => (Resource as GMSwitchOptions)!.option_switch_enable_nex_libraries = value;
		}

		[Inspectable("option_switch_enable_npln_libraries", "Inspector_Tooltip_option_switch_enable_npln_libraries",39,
			IsLocalised = false),
			Prefs("game.Switch.General.Requirements.requires_npln", Int32.MaxValue, "Enable NPLN libraries", "ggs_requires_npln",
				ePrefType.boolean)]
		public bool option_switch_enable_npln_libraries
		{
			get => (Resource as GMSwitchOptions)!.option_switch_enable_npln_libraries;
			set => (Resource as GMSwitchOptions)!.option_switch_enable_npln_libraries = value;
		}

		[Inspectable("option_switch_interpolate_pixels", "Inspector_Tooltip_option_switch_interpolate_pixels",50,
			IsLocalised = false), Prefs("game.Switch.Graphics.Options.interpolate_pixels", Int32.MaxValue,
				"Interpolate colours between pixels", "ggs_interpolate_pixels", ePrefType.boolean)]
		public bool option_switch_interpolate_pixels
		{
			get => (Resource as GMSwitchOptions)!.option_switch_interpolate_pixels;
			set => (Resource as GMSwitchOptions)!.option_switch_interpolate_pixels = value;
		}

		[Inspectable("option_switch_scale", "Inspector_Tooltip_option_switch_scale",61,
			IsLocalised = false), Prefs("game.Switch.Graphics.Options.scale", Int32.MaxValue,
				"Scaling", "ggs_scaling", ePrefType.Enum, "ggs_graphics_scale_keepaspectratio",
					"ggs_graphics_scale_fullscale")]
		public int option_switch_scale
		{
			get => (Resource as GMSwitchOptions)!.option_switch_scale;
			set => (Resource as GMSwitchOptions)!.option_switch_scale = value;
		}

		[Inspectable("option_switch_texture_page", "Inspector_Tooltip_option_switch_texture_page",72,
			IsLocalised = false), Prefs("game.Switch.Graphics.Options.texture_page",
				Int32.MaxValue, "Texture Page Size", "ggs_texturepage_size", ePrefType.texture_page_gadget,
					"switch", "256x256", "512x512", "1024x1024", "2048x2048", "4096x4096", "8192x8192",
					"16384x16384")]
		public string option_switch_texture_page
		{
			get => (Resource as GMSwitchOptions)!.option_switch_texture_page;
			set => (Resource as GMSwitchOptions)!.option_switch_texture_page = value;
		}

		/// <summary>
		/// The value is held as an int, while the two extra Prefs arguments, "32" and "4095", are
		/// given as strings.
		/// </summary>
		[Inspectable("option_switch_gfx_mem_mb", "Inspector_Tooltip_option_switch_gfx_mem_mb",81,
			IsLocalised = false), Prefs("game.Switch.Graphics.Options.gfx_mem_mb",
				Int32.MaxValue, "GFX Mem MB", "ggs_gfx_mem_mb", ePrefType.text_int, "32", "4095")]
		public int option_switch_gfx_mem_mb
		{
			get => (Resource as GMSwitchOptions)!.option_switch_gfx_mem_mb;
			set => (Resource as GMSwitchOptions)!.option_switch_gfx_mem_mb = value;
		}

		[Inspectable("option_switch_check_nsp_publish_errors", "Inspector_Tooltip_option_switch_check_nsp_publish_errors",92,
			IsLocalised = false), Prefs("game.Switch.Packaging.check_nsp_publish_errors",
				Int32.MaxValue, "Check for NSP Publishing Errors", "ggs_check_publishing_errors", ePrefType.boolean)]
		public bool option_switch_check_nsp_publish_errors
		{
			get => (Resource as GMSwitchOptions)!.option_switch_check_nsp_publish_errors;
			set => (Resource as GMSwitchOptions)!.option_switch_check_nsp_publish_errors = value;
		}

		[Inspectable("option_switch_enable_fileaccess_checking", "Inspector_Tooltip_option_switch_enable_fileaccess_checking",103,
			IsLocalised = false), Prefs("game.Switch.Packaging.enable_fileaccess_checking",
				Int32.MaxValue, "Enable File Access Checking", "ggs_enable_file_access_checking", ePrefType.boolean)]
		public bool option_switch_enable_fileaccess_checking
		{
			get => (Resource as GMSwitchOptions)!.option_switch_enable_fileaccess_checking;
			set => (Resource as GMSwitchOptions)!.option_switch_enable_fileaccess_checking = value;
		}

		/// <summary>
		/// This entry holds only the image path, with "splash.png" and -1 for both numeric
		/// arguments. Whether the splash is shown is a separate boolean preference,
		/// option_switch_use_splash, in the same Images section.
		/// </summary>
		[Inspectable("option_switch_splash_screen", "Inspector_Tooltip_option_switch_splash_screen",114,
			IsLocalised = false), Prefs("game.Switch.Images.splash_screen", Int32.MaxValue,
				"Splash Screen", "ggs_splash_screen", ePrefType.image_path, -1, -1, "splash.png")]
		public string option_switch_splash_screen
		{
			get => (Resource as GMSwitchOptions)!.option_switch_splash_screen;
			set => (Resource as GMSwitchOptions)!.option_switch_splash_screen = value;
		}

		[Inspectable("option_switch_use_splash", "Inspector_Tooltip_option_switch_use_splash",125,
			IsLocalised = false), Prefs("game.Switch.Images.display_splash", Int32.MaxValue,
				"Display Splash Screen", "ggs_use_splash_screen", ePrefType.boolean)]
		public bool option_switch_use_splash
		{
			get => (Resource as GMSwitchOptions)!.option_switch_use_splash;
			set => (Resource as GMSwitchOptions)!.option_switch_use_splash = value;
		}

		[Inspectable("option_switch_allow_debug_output", "Inspector_Tooltip_option_switch_allow_debug_output",136,
			IsLocalised = false), Prefs("game.Switch.Packaging.allow_debug_output", Int32.MaxValue,
				"Enable Debug Output in package", "ggs_enable_package_debug_output", ePrefType.boolean)]
		public bool option_switch_allow_debug_output
		{
			get => (Resource as GMSwitchOptions)!.option_switch_allow_debug_output;
			set => (Resource as GMSwitchOptions)!.option_switch_allow_debug_output = value;
		}

		/// <summary>
		/// Returns without doing anything when the expanded nmeta path does not exist. Otherwise it
		/// works in place on that file and blocks on each file operation through wait(), so every
		/// copy has finished before the XML is saved.
		/// </summary>
		public void ReviseNMetaFiles()
		{
			// This is a constant true, so each "updated |= changed" below just sets updated once
			// any node has been rewritten.
			const bool changed = true;
			var projMetafilename = MacroExpansion.Expand((Resource as GMSwitchOptions)!.option_switch_project_nmeta);
			
			if (FileSystem.FileExists(projMetafilename).wait() != FileError.OK) { return; }

			// Skip lines that declare a DOCTYPE together with a DTD before parsing the NMeta file:
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			foreach (string line in System.IO.File.ReadAllLines(projMetafilename))
			{
				// A line is dropped only when it contains both "DOCTYPE" and "DTD"; a line with
				// just one of them is kept. Lines are appended with no separator, so the parsed
				// text is the whole file joined into one line.
				if (!line.Contains("DOCTYPE") || !line.Contains("DTD"))
				{
					stringBuilder.Append(line);
				}
			}
			var fileContentStr = stringBuilder.ToString();
			// Comments are discarded while reading, so a saved file keeps neither the original
			// comments nor the dropped DOCTYPE lines.
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreComments = true;
			settings.DtdProcessing = DtdProcessing.Ignore;
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(fileContentStr)))
			{
				using (XmlReader reader = XmlReader.Create(stream, settings))
				{
					XmlDocument xDoc = new XmlDocument();
					xDoc.XmlResolver = null;		// Disables XXE processing
					xDoc.Load(reader);
					// nmetaDir is the base for every relative path read from the XML below, and
					// the destination folder for every copy.
					var nmetaDir = RalvoVel.GetDirectoryName(projMetafilename);

					// Each of the four elements is optional. A missing node leaves its string
					// empty and the later copy block is skipped, so the node variables are only
					// used when they are non-null.
					string legalInformationFile = String.Empty;
					string htmlDocumentFile = String.Empty;
					string accessibleURLsFile = String.Empty;
					string filterDescriptionFile = String.Empty;

					// Read in files:
					XmlNode lifNode = xDoc.SelectSingleNode("/NintendoSdkMeta/Application/LegalInformationFilePath");
					if (lifNode != null)
					{
						legalInformationFile = lifNode.InnerText;
					}
					XmlNode hdfNode = xDoc.SelectSingleNode("/NintendoSdkMeta/Application/HtmlDocumentPath");
					if (hdfNode != null)
					{
						htmlDocumentFile = hdfNode.InnerText;
					}
					XmlNode aurlfNode = xDoc.SelectSingleNode("/NintendoSdkMeta/Application/AccessibleUrlsFilePath");
					if (aurlfNode != null)
					{
						accessibleURLsFile = aurlfNode.InnerText;
					}
					XmlNode fdfNode = xDoc.SelectSingleNode("/NintendoSdkMeta/Application/FilterDescriptionFilePath");
					if (fdfNode != null)
					{
						filterDescriptionFile = fdfNode.InnerText;
					}

					// Copy icons across as needed:
					XmlNodeList iconNodes = xDoc.SelectNodes("/NintendoSdkMeta/Application/Icon");
					bool updated = false;
					// Each Icon element must have both IconPath and Language children.
					// SelectSingleNode returns null for a missing child, and reading InnerText
					// then throws.
					foreach (XmlNode iconNode in iconNodes)
					{
						XmlNode iconPathNode = iconNode.SelectSingleNode("IconPath");
						XmlNode languageNode = iconNode.SelectSingleNode("Language");
						var iconPath = iconPathNode.InnerText;
						var lang = languageNode.InnerText;
						// The target name is the Language text plus ".bmp", kept relative. For
						// example, Language "AmericanEnglish" gives "AmericanEnglish.bmp", and
						// iconFile is that name inside nmetaDir.
						var iconPathDir = RalvoVel.Combine(lang + ".bmp");
						var iconFile = RalvoVel.Combine(nmetaDir, iconPathDir);
						// When the listed icon does not exist relative to nmetaDir, icon.bmp from
						// the switch folder under ${base_options_dir} is copied in under the
						// language name and the node is pointed at it.
						if (FileSystem.FileExists(RalvoVel.Combine(nmetaDir, iconPath)).wait() != FileError.OK)
						{
							FileSystem.CopyFile(RalvoVel.Combine("${base_options_dir}", "switch", "icon.bmp"), MacroExpansion.Expand(iconFile)).wait();
							iconPathNode.InnerText = iconPathDir;
							updated |= changed;
						}
						else if (iconPathDir != iconPath)
						{
							// The listed icon exists but under another name, so it is copied to
							// the language name. For example, IconPath "art/us.bmp" with Language
							// "AmericanEnglish" copies nmetaDir/art/us.bmp to
							// nmetaDir/AmericanEnglish.bmp and sets IconPath to
							// "AmericanEnglish.bmp". An icon already named that way is left alone.
							FileSystem.CopyFile(RalvoVel.Combine(nmetaDir, iconPath), MacroExpansion.Expand(iconFile)).wait();
							iconPathNode.InnerText = iconPathDir;
							updated |= changed;
						}
					}
					// Only a path with a directory part is moved. For example, "legal/info.zip" is
					// copied from nmetaDir/legal/info.zip to nmetaDir/info.zip and the node
					// becomes "info.zip", while a bare "info.zip" stays as it is. The three blocks
					// below follow the same rule.
					if (!String.IsNullOrEmpty(legalInformationFile))
					{
						var fName = RalvoVel.GetFileName(legalInformationFile);
						var dest = RalvoVel.Combine(nmetaDir, fName);
						if ("" != RalvoVel.GetDirectoryName(legalInformationFile))
						{
							FileSystem.CopyFile(RalvoVel.Combine(nmetaDir, legalInformationFile), MacroExpansion.Expand(dest)).wait();
							lifNode.InnerText = fName;
							updated |= changed;
						}
					}
					if (!String.IsNullOrEmpty(htmlDocumentFile))
					{
						var fName = RalvoVel.GetFileName(htmlDocumentFile);
						var dest = RalvoVel.Combine(nmetaDir, fName);
						// The HTML document path is copied with CopyDirectory instead of CopyFile,
						// so it is treated as a folder.
						if ("" != RalvoVel.GetDirectoryName(htmlDocumentFile))
						{
							FileSystem.CopyDirectory(RalvoVel.Combine(nmetaDir, htmlDocumentFile), MacroExpansion.Expand(dest)).wait();
							hdfNode.InnerText = fName;
							updated |= changed;
						}
					}
					if (!String.IsNullOrEmpty(accessibleURLsFile))
					{
						var fName = RalvoVel.GetFileName(accessibleURLsFile);
						var dest = RalvoVel.Combine(nmetaDir, fName);
						if ("" != RalvoVel.GetDirectoryName(accessibleURLsFile))
						{
							FileSystem.CopyFile(RalvoVel.Combine(nmetaDir, accessibleURLsFile), MacroExpansion.Expand(dest)).wait();
							aurlfNode.InnerText = fName;
							updated |= changed;
						}
					}
					if (!String.IsNullOrEmpty(filterDescriptionFile))
					{
						var fName = RalvoVel.GetFileName(filterDescriptionFile);
						var dest = RalvoVel.Combine(nmetaDir, fName);
						if ("" != RalvoVel.GetDirectoryName(filterDescriptionFile))
						{
							FileSystem.CopyFile(RalvoVel.Combine(nmetaDir, filterDescriptionFile), MacroExpansion.Expand(dest)).wait();
							fdfNode.InnerText = fName;
							updated |= changed;
						}
					}
					// The save goes to the expanded nmeta path and overwrites the original file.
					// It is skipped when no node changed, so an untouched file keeps its comments
					// and DOCTYPE line.
					if(updated) {
						xDoc.Save(projMetafilename);
					}
				}
			}
		}

		/// <summary>
		/// Passes the resource to the base adapter unchecked. It must be a GMSwitchOptions for the
		/// properties and ReviseNMetaFiles to work.
		/// </summary>
		public GMSwitchOptionsAdapter(ResourceBase _res) : base(_res)
		{
		}
	}
}
