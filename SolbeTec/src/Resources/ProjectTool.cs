/*
 * Runs an external project tool as a child process: the caller's arguments, plus quoted paths for
 * a resource-types JSON file, the prefabs folder and a temp conversion root, are written to a
 * temporary script file, and the tool is started with SCRIPT PATH pointing at it. The main Run
 * overload reports (startedOk, exit code, stdout lines), either after a blocking run or from the
 * process's completion event. The bool overload, Convert and the serialiser entry points all go
 * through it. Initialize wires the override-path preference to load and change events. The path
 * set by EnsureResourceTypesListFileCreated is appended to every run's arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Immutable;
using System.Diagnostics;
using Newtonsoft.Json;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources.YYPSerialiser.Versioning;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources.YYPSerialiser.Versioning;

namespace SolbeTec.Resources;

public static class ProjectTool
{
	/// <summary>
	/// Shared locator that Run asks for the executable path on every call.
	/// </summary>
	public static ProjectToolLocator Locator = new ProjectToolLocator();
	
	public static void Initialize()
	{
		PreferencesManager.Register(typeof(ProjectToolPrefs));
		PreferencesManager.OnLoaded.DoOnce(ProjectToolPrefs.UpdateProjectToolPath);
		// Fires on any preference change; OnPreferencesUpdated filters for the override key.
		PreferencesManager.OnChange.DoEveryTime(ProjectToolPrefs.OnPreferencesUpdated);
	}
	
	/// <summary>
	/// Null until EnsureResourceTypesListFileCreated writes the temp file; cleared again by
	/// EnsureResourceTypesListFileDeleted.
	/// </summary>
	private static string? m_resourceTypesFilePath = null;
	
	/// <summary>
	/// Generates the resource types file to be used in project tool process arguments
	/// </summary>
	public static void EnsureResourceTypesListFileCreated()
	{
		// Creates the file only once, and again only after a delete has reset the path.
		if (m_resourceTypesFilePath == null)
		{
			m_resourceTypesFilePath = Path.GetTempFileName();
			byte[] data = ResourceBase.ResourceVersionsAsJsonFileImage();
			FileIO.WriteDataFile(m_resourceTypesFilePath, data);
		}
	}
	
	public static void EnsureResourceTypesListFileDeleted()
	{
		// The stored path is cleared only when the file is still on disk.
		if (m_resourceTypesFilePath != null && FileIO.CheckFileExists(m_resourceTypesFilePath))
		{
			FileIO.DeleteFile(m_resourceTypesFilePath);
			m_resourceTypesFilePath = null;
		}
	}

	/// <summary>
	/// Holds the open upgrade dialog, so repeated failures bring that dialog to the front instead
	/// of opening another one; OnDestroyed resets it to null.
	/// </summary>
	public static ConfirmDialog? ActiveUpgradePTDialog = null;
	public static void OfferProjectToolUpgrade()
	{
		WindowManager.DoNowIfOnMainThreadOrDefer(() =>
		{
			if (ActiveUpgradePTDialog != null)
			{
				IDE.WindowManager.BringWindowToFront(ActiveUpgradePTDialog);
				return;
			}
	
			ActiveUpgradePTDialog = ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult _onConfirm) =>
			{
				if (_onConfirm == ConfirmDialog.eResult.Yes)
				{
					Plugins.Command.execute("open_package_manager", "GM Tools");
				}
			}, "ProjectTool_Upgrade_Message", "ProjectTool_Upgrade_Title");
	
			ActiveUpgradePTDialog.OnDestroyed.DoOnce((_) => { ActiveUpgradePTDialog = null; });
		});
	}

	/// <summary>
	/// Maps the detailed result to success or failure. Exit -2 (package still installing) fails
	/// without an upgrade offer. Any other nonzero code also offers an upgrade and logs, e.g. 1 or
	/// -1 (tool not found).
	/// </summary>
	public static void Run(string _args, Action<bool> _onCompletion, bool _forceOutput = false)
	{
		Run(_args, (startedOk, exitcode, _) =>
		{
			if (exitcode != 0 && exitcode != -2)
			{
				OfferProjectToolUpgrade();
				Log.WriteLine(eLog.Critical, "ProjectTool Failed: {0}", _args);
			}
			_onCompletion(exitcode == 0);
		}, _forceOutput);
	}

	/// <summary>
	/// With _isSync the process runs blocking and _onCompletion is called before this method
	/// returns. Otherwise the completion event reports the result later.
	/// </summary>
	public static void Run(string _args, Action<bool, int, ImmutableArray<string>> _onCompletion, bool _forceOutput=false, bool _isSync=false)
	{
		if (IDE.AvailablePackageChecker.PackageIsInstalling(ProjectToolLocator.PackageName, Semver.SemVersionRange.All))
		{
			MessageDialog.ShowWarning("ProjectTool_Installing_Title", "ProjectTool_Installing");
			// -2 and startedOk=false mark that no process was started because the package is
			// installing.
			_onCompletion(false, -2, ImmutableArray<string>.Empty);
			return;
		}

		var projectTool = Locator.FindTool();
		if (string.IsNullOrEmpty(projectTool))
		{
			MessageDialog.ShowWarning("ProjectTool_Missing_Title", "ProjectTool_Missing");
			Log.WriteLine(eLog.Critical, "Project tool not found.");
			// -1 marks a missing tool; the bool overload treats it as a failure needing an
			// upgrade.
			_onCompletion(false, -1, ImmutableArray<string>.Empty);
			return;
		}

		// The full argument string goes into this temp file; every path below deletes it,
		// including completion, the sync path and exceptions.
		var projectToolScript = Path.GetTempFileName();

		CmdProcess prog;
		try
		{
			// Legacy format conversions run with the QUIET prefix and never open the output popup.
			var convertingLegacyFormat = _args.StartsWith("FILE CHANGEVERSION ");
			var prefabsFolder = ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath;
			var convRoot = FileIO.PathCombine(MacroExpansion.Expand("${temp_directory}"), "ProjectTool");
			_args += " RESOURCETYPESPATH=\"" + m_resourceTypesFilePath + "\"";
			_args += " PREFABSFOLDER=\"" + prefabsFolder + "\"";
			_args += " CONVROOT=\"" + convRoot + "\"";
			Trace.WriteLine("EXEC PROJECT TOOL: " + _args);
			// Output is shown if the preference is on or the caller forces it.
			var outputProjectTool = (PreferencesManager.GetSetting<bool>(ProjectToolPrefs.ProjectToolOutputPref) || _forceOutput);
			if (convertingLegacyFormat)
			{
				outputProjectTool = false;
			} 
			if (outputProjectTool)
			{
				WindowManager.OnPostLayout.DoOnce(() => Plugins.Command.execute("popup_project_tool_output"));
			}
			File.WriteAllText(projectToolScript, _args);
			var script = (convertingLegacyFormat ? "QUIET " : "");

			// Only on macOS does the child process get the COMPlus_ZapDisable=1 environment
			// variable.
			if (global::Core.CoreOS.System.Platform.OSType != OSType.MacOS)
			{
				prog = new CmdProcess("", "", eOutputStream.None, true);
			}
			else
			{
				var environmentVariables = new Dictionary<string, string>()
				{
					{
						"COMPlus_ZapDisable",
						"1"
					}
				};
				prog = new CmdProcess("", "", eOutputStream.None, true, environmentVariables);
			}
			prog.OutputStream = outputProjectTool ? eOutputStream.Output : eOutputStream.None;
			prog.Process = projectTool;

			// E.g. a legacy conversion gives: QUIET SCRIPT PATH="<temp file>"; other runs have no
			// prefix.
			prog.Args = script + "SCRIPT PATH=\"" + projectToolScript + "\"";
			prog.StdoutLines = new List<string>();
			// Cleanup and the callback for the asynchronous path: completes the progress bar,
			// deletes the script and passes the captured stdout.
			prog.OnCompletion.DoOnce((int _exitCode) =>
			{
				WindowManager.OnPostLayout.DoOnce(() => IDE.WindowManager.CompleteProgressBar("ProjectTool", false));
				File.Delete(projectToolScript);
				_onCompletion?.Invoke(true, _exitCode, prog.StdoutLines.ToImmutableArray());
			});
			WindowManager.OnPostLayout.DoOnce(() => IDE.WindowManager.UpdateProgressBar("ProjectTool", 0.5f, true));
		}
		catch (Exception)
		{
			// The script is removed before rethrowing, so a failed setup leaves no temp file.
			File.Delete(projectToolScript);
			throw;
		}

		if (_isSync)
		{
			// Blocking run; the exit code and stdout are read straight from prog afterwards.
			prog.Run(true, null);
			WindowManager.OnPostLayout.DoOnce(() => IDE.WindowManager.CompleteProgressBar("ProjectTool", false));
			File.Delete(projectToolScript);
			_onCompletion?.Invoke(true, prog.ExitCode, prog.StdoutLines.ToImmutableArray());
			return;
		}
		
		prog.RunAsync(true, null);
	}

	public static void Convert(string projectYYP, string destinationPath, Action<bool> callBack)
	{
		Convert(projectYYP, destinationPath, false, callBack);
	}

	public static void Convert(string projectYYP, string destinationPath ,bool needsForced , Action<bool> callBack)
	{
		// E.g. needsForced=false with an empty destination gives "PROJECT SAVE SOURCE=\"x.yyp\"  "
		// with blank trailing slots.
		var needsForcedArg = needsForced ? "FORCEVERS0=TRUE" : "";
		var destinationArg = string.IsNullOrEmpty(destinationPath) ? "" : "DESTINATION=\"" + destinationPath + "\"";

		Run($"PROJECT SAVE SOURCE=\"{projectYYP}\" {destinationArg} {needsForcedArg}", callBack);
	}
	
	public class ProjectToolExecutor : ProjectToolAccessManager.IProjectTool
	{
		/// <summary>
		/// Static, so FileChangeVersion calls from every executor instance run one at a time.
		/// </summary>
		private static object sm_ProjectToolLock = new object();
		public ValueTuple<bool, int, ImmutableArray<string>> FileChangeVersion(string source, string destination, bool attachDebug)
		{
			lock (sm_ProjectToolLock)
				return SerialiserRunProjectTool($"FILE CHANGEVERSION SOURCE=\"{source}\" DESTINATION=\"{destination}\"");
		}
	}
	
	/// <summary>
	/// Uses the synchronous path, so the lambda has filled the locals before Run returns. If the
	/// callback is never called, the result is (false, 0, empty).
	/// </summary>
	public static ValueTuple<bool, int, ImmutableArray<string>> SerialiserRunProjectTool(string projectToolArgs)
	{
		var returnStartedOk = false;
		var returnExitCode = 0;
		var returnStdout = ImmutableArray<string>.Empty;
		Run(projectToolArgs, (_ok, _exit, _out) => {returnStartedOk = _ok; returnExitCode = _exit; returnStdout = _out;}, false, true);
		return (returnStartedOk, returnExitCode, returnStdout);
	}
	
}
