/*
 * Supplies the project tool's candidate locations to the ToolLocator base: a bundled relative
 * path, the tool path of an installed package looked up through a plugin command, and a user
 * override preference.
 */
using System.Runtime.InteropServices;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Packages;
using SolbeTec.Plugins;

namespace SolbeTec.Resources;

public class ProjectToolLocator : ToolLocator
{
	public override string BundledPath => "./ProjectTool/" + ToolName;

	/// <summary>
	/// Null when the command result is not a string.
	/// </summary>
	public override string? PackagePath => Command.execute("get_package_toolpath", PackageName) as string;

	public override string? OverridePath => PreferencesManager.Get<string>(ProjectToolPrefs.LocationOverrideName);

	public override string ToolName => "ProjectTool" + Extension;

	public static string PackageName
	{
		get
		{
			// The package name follows the runtime identifier, e.g. "win-x64" gives
			// "@gm-tools/project-tool-win-x64".
			string rid = RuntimeInformation.RuntimeIdentifier;
			return "@gm-tools/project-tool-" + rid;
		}
	}
}
