using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec
{
	/// <summary>
	/// What the program-flow dialogs, the start screen and the project import and export call on
	/// the IDE: closing it, checking a project file before it is opened, handing an older project
	/// to conversion, and their analytics.
	/// </summary>
	public static partial class IDE
	{
		/// <summary>
		/// Ends the IDE after the exit questions have been answered; the main loop sees the flag
		/// and tears down. _sendAnalytic sends the session's end analytic.
		/// </summary>
		public static void Close(bool _sendAnalytic)
		{
			Shutdown(false, false, _sendAnalytic);
		}

		/// <summary>
		/// True when the project file can be opened for reading.
		/// </summary>
		public static bool CanAccessProject(string _projectPath)
		{
			try
			{
				using (File.OpenRead(_projectPath))
				{
					return true;
				}
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
		}

		/// <summary>
		/// A project in the current format names its type in a "%Name" member; an older one does
		/// not, and goes to conversion (as the resource import does).
		/// </summary>
		public static bool IsProjectInLatestFormat(string _projectPath)
		{
			JObject yyp = JObject.Parse(File.ReadAllText(_projectPath));
			return yyp.ContainsKey("%Name");
		}

		/// <summary>
		/// The same check for an extracted project file.
		/// </summary>
		public static bool CheckForNewProjectFormat(string _projectPath)
		{
			return IsProjectInLatestFormat(_projectPath);
		}

		/// <summary>
		/// Hands an older project to the "convert_project_format" command, which asks where the
		/// converted copy goes and has the project tool write it there.
		/// </summary>
		public static void ConvertProject(string _projectPath)
		{
			ProjectToBeConverted = _projectPath;
			Command.execute("convert_project_format");
		}

		/// <summary>
		/// The "save_project" command's end: the project's file macros and the window title follow the
		/// path it now has, then the project-saved listeners hear how it went.
		/// </summary>
		public static void SaveProjectComplete(bool _success)
		{
			SetProjectFile(ProjectInfo.GetProjectPath(ProjectInfo.Current));
			OnSaved(null, _success, null);
		}

		public static string ProjectTypeName(eDefaultScriptType _scriptType)
		{
			return _scriptType.ToString();
		}

		public static void SendProjectCreatedAnalytic(string _projectPath, eDefaultScriptType _scriptType, string _templateName, string _templateType, string _viewedTemplates)
		{
			Analytics_Send("create_project", "project_name", Path.GetFileNameWithoutExtension(_projectPath ?? ""), "project_type", ProjectTypeName(_scriptType),
				"template_name", _templateName ?? "", "template_type", _templateType, "viewed_templates", _viewedTemplates ?? "");
		}

		/// <summary>
		/// Sets the DPI of every desktop (a developer tool): the value becomes a percentage of the
		/// current display's own DPI.
		/// </summary>
		public static void OverrideDPI(int _dpiX, int _dpiY)
		{
			int native = DesktopManager.Current?.NativeDpiX ?? 0;
			if (native > 0)
			{
				WindowManager.LayoutAllDesktopsWithDpiOverrideChange(_dpiX * 100 / native);
			}
		}
	}
}
