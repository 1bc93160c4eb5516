/*
 * Writes and reads the sidecar files for a project template: an image, an icon and an indented
 * JSON info file, each named from the template name in one directory. WriteTemplateInfo takes its
 * values from the open project's main options, copies the chosen image and icon beside the
 * template, then writes the description, script-type flags and template type as JSON.
 * GetTemplateInfo rebuilds the same three file names from a template file path and fills a
 * TemplateInfo from whatever is found. Missing or unreadable JSON leaves default values, and image
 * or icon paths come back null when their files don't exist.
 */
using System;
using System.Runtime.Serialization;
using Core.CoreOS.FileAPI;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec;

public static class TemplateProjects
{
	/// <summary>
	/// With DataContract in place, Newtonsoft serialises only members marked DataMember. ImagePath
	/// and IconPath are therefore never written to JSON; GetTemplateInfo sets them from files on
	/// disk.
	/// </summary>
	[DataContract]
	public class TemplateInfo
	{
		[DataMember]
		public string Description
		{
			get;
			set;
		}

		[DataMember]
		public eDefaultScriptType ProjectFlags
		{
			get;
			set;
		}

		[DataMember]
		public string TemplateType
		{
			get;
			set;
		}

		public string ImagePath
		{
			get;
			set;
		}

		public string IconPath
		{
			get;
			set;
		}

		// Returns whether the 'JSON.TemplateType' field should be serialized
		public bool ShouldSerialiseTemplateType()
		{
			return !string.IsNullOrEmpty(TemplateType);
		}
	}

	public static string DefaultIconPath => RalvoVel.Combine("${base_options_dir}", "main", "template_icon.png");

	public static string DefaultImagePath => RalvoVel.Combine("${base_options_dir}", "main", "template_image.png");

	public static void WriteTemplateInfo(string _destDir, string _templateName)
	{
		GMProject current = ProjectInfo.Current;
		// Nothing is written when no project is open.
		if (current == null)
		{
			return;
		}
		GMMainOptions mainOptions = current.adapter<GMProjectAdapter>().GetMainOptions();
		// Example: template name "Foo" gives Foo_image.png, Foo_icon.png and Foo_info.json in
		// _destDir, the names GetTemplateInfo looks for beside Foo's template file.
		string destFilePath = RalvoVel.Combine(_destDir, _templateName + "_image.png");
		CopyImageFile(mainOptions.option_template_image, destFilePath);
		destFilePath = RalvoVel.Combine(_destDir, _templateName + "_icon.png");
		CopyImageFile(mainOptions.option_template_icon, destFilePath);
		string filename = RalvoVel.Combine(_destDir, _templateName + "_info.json");
		TemplateInfo templateInfo = new TemplateInfo();
		templateInfo.Description = mainOptions.option_template_description;
		templateInfo.ProjectFlags = current.defaultScriptType;
		templateInfo.TemplateType = current.templateType;
		// Serialisation or write failures are logged as critical and swallowed, after the image
		// copies have already been requested.
		try
		{
			string value = JsonConvert.SerializeObject(templateInfo, Formatting.Indented);
			FileSystem.WriteText(filename, value, eFileMode.Create);
		}
		catch (Exception ex)
		{
			Log.WriteLine(eLog.Critical, "CopyTemplateInfo:Error writing info file: {0}", ex.Message);
		}
	}

	public static void GetTemplateInfo(string _yyzFilePath, Action<TemplateInfo> _result)
	{
		TemplateInfo templateInfo = new TemplateInfo();
		string directoryName = RalvoVel.GetDirectoryName(_yyzFilePath);
		string fileNameWithoutExtension = RalvoVel.GetFileNameWithoutExtension(_yyzFilePath);
		string imagePath = RalvoVel.Combine(directoryName, fileNameWithoutExtension + "_image.png");
		string iconPath = RalvoVel.Combine(directoryName, fileNameWithoutExtension + "_icon.png");
		string infoPath = RalvoVel.Combine(directoryName, fileNameWithoutExtension + "_info.json");
		string json = null;
		// The read is waited on so json is set before parsing. A read error leaves json null and
		// the empty error handler ignores it.
		FileSystem.ReadText(infoPath, (object _data, object _userData) =>
		{
			json = (string)_data;
		}, (FileError _result, string _message, object _userData) =>
        {
        }).wait();
		if (!string.IsNullOrEmpty(json))
		{
			try
			{
				// Values are copied onto the pre-built instance, so a parse failure still hands
				// back a default TemplateInfo instead of nothing.
				TemplateInfo loadedInfo = JsonConvert.DeserializeObject<TemplateInfo>(json);
				templateInfo.Description = loadedInfo.Description;
				templateInfo.ProjectFlags = loadedInfo.ProjectFlags;
				templateInfo.TemplateType = loadedInfo.TemplateType;
			}
			catch (Exception ex)
			{
				Log.WriteLine(eLog.Critical, "GetTemplateInfo:Error reading info file {0}: {1}", infoPath, ex.Message);
			}
		}

		// Only sidecar images that exist are reported; otherwise the caller gets null, not
		// DefaultImagePath or DefaultIconPath.
		if (!FileIO.CheckFileExists(imagePath))
		{
			imagePath = null;
		}

		if (!FileIO.CheckFileExists(iconPath))
		{
			iconPath = null;
		}

		templateInfo.ImagePath = imagePath;
		templateInfo.IconPath = iconPath;
		// The callback is invoked directly, before this method returns.
		_result(templateInfo);
	}

	private static void CopyImageFile(string imgFile, string destFilePath)
	{
		// Options that are empty or still point at the built-in ${base_options_dir} art are
		// skipped, so default template images are never copied. Any other path has its macros
		// expanded before the copy.
		if (!string.IsNullOrEmpty(imgFile) && !imgFile.StartsWith("${base_options_dir}"))
		{
			imgFile = MacroExpansion.Expand(imgFile);
			// A failed copy is only logged at default level and does not stop WriteTemplateInfo
			// from writing the info file.
			FileSystem.CopyFile(imgFile, destFilePath, null, _onerror: delegate(FileError _result, string _message, object _userData)
			{
				Log.WriteLine(eLog.Default, "Failed to copy template image from {0} to {1}: {2}", imgFile, destFilePath, _message);
			});
		}
	}
}
