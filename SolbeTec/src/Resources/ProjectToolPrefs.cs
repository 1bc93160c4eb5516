/*
 * Declares two machine-level preferences, the project tool override path and whether tool output
 * is shown. It also checks and applies the override path when preferences load or change.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Resources;

public class ProjectToolPrefs
{
	public const string Prefix = "machine.Plugins.ProjectToolPrefs.";

	public const string LocationOverrideName = Prefix + "Override";

	public const string ProjectToolOutputPref = Prefix + "ProjectToolOutput";


	[Prefs(LocationOverrideName, "Path to Project Tool", "ProjectTool_PathToProjectTool", ePrefType.text_filename)]
	public string Override { get; set; } = "";

	[Prefs(ProjectToolOutputPref, "Project Tool Output","ProjectToolOutputPref", ePrefType.boolean)]
	public bool ProjectToolOutput { get; set; } = true;
	
	/// <summary>
	/// Receives the keys that changed; only a change to the override key reapplies the path.
	/// </summary>
	internal static void OnPreferencesUpdated(IReadOnlyList<string> prefs)
	{
		foreach (string pref in prefs)
		{
			if (string.Equals(pref, LocationOverrideName))
			{
				UpdateProjectToolPath();
			}
		}
	}

	internal static void UpdateProjectToolPath()
	{
		string path = PreferencesManager.GetSetting<string>(LocationOverrideName);
		// An empty or whitespace-only override leaves the current tool path unchanged.
		path = path.Trim();
		if (string.IsNullOrEmpty(path))
		{
			return;
		}

		string expandedPath = MacroExpansion.Expand(path);
		// Case-insensitive suffix check after macro expansion: "C:/x/ProjectTool.EXE" passes,
		// while "C:/x/tool.exe" shows a warning and is not applied.
		if (!expandedPath.ToLower().EndsWith("projecttool.exe") && !expandedPath.ToLower().EndsWith("projecttool"))
		{
			MessageDialog.ShowUnlocalisedWarning("Project Tool Path", "Path to Project Tool is wrong:\n" + expandedPath + "\nExpected ProjectTool or ProjectTool.exe");
			return;
		}

		// Stores the unexpanded path, so its macros are kept.
		DefaultMacros.UpdateProjectToolPath(path);
	}
}
