/*
 * Holds the Git plugin's preferences: the git executable, the merge and diff tool settings, and
 * two flags for adding .gitignore and .gitattributes defaults to new or imported projects. The
 * constructor fills defaults that depend on the current OS, and every setter goes through
 * SetProperty to raise PropertyChanged. IsGitAvailable reads the current OS and GitExecutablePath
 * to report whether git can be used, and it checks for the file only on Windows.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using OSSystem = Core.CoreOS.System;

namespace SolbeTec.Plugins.SourceControlGit.Preferences;

public class SourceControlGitPreferences : INotifyPropertyChanged
{
    /// <summary>
    /// Prefix shared by every preference key below, so PluginGitMergeToolPath becomes
    /// "machine.Plugins.Source Control (Git).Merge".
    /// </summary>
    const string PluginRoot = "machine.Plugins.Source Control (Git)";

    public const string PluginGitExecutablePath = $"{PluginRoot}.GitExecutablePath";
    public const string PluginGitMergeToolPath = $"{PluginRoot}.Merge";
    public const string PluginGitDiffToolPath = $"{PluginRoot}.Diff";

    public const string PluginGitAddDefaultsNew = $"{PluginRoot}.AddGitDefaultsNew";
    public const string PluginGitAddDefaultsImported = $"{PluginRoot}.AddGitDefaultsImported";

    const string PluginGitExecutablePathDescription = "The path to the git executable";
    const string PluginGitMergeToolPathDescription = "The path to the git merge tool";
    const string PluginGitDiffToolPathDescription = "The path to the git diff tool";
    const string PluginGitAddDefaultsNewDescription = "Option to automatically add .git defaults (.gitignore, .gitattributes) to new projects";
    const string PluginGitAddDefaultsImportedDescription = "Option to automatically add .git defaults (.gitignore, .gitattributes) to imported project";

    const string PluginGitExecutablePathLocalisation = "SourceControl_GitExecutablePath";
    const string PluginGitMergeToolPathLocalisation = "SourceControl_GitMergeToolPath";
    const string PluginGitDiffToolPathLocalisation = "SourceControl_GitDiffToolPath";
    const string PluginGitAddDefaultsNewLocalisation = "SourceControl_GitAddDefaultsNew";
    const string PluginGitAddDefaultsImportedLocalisation = "SourceControl_GitAddDefaultsImported";

    public event PropertyChangedEventHandler? PropertyChanged;

    private string _gitExecutablePath;

    [Prefs(PluginGitExecutablePath, 0, PluginGitExecutablePathDescription, PluginGitExecutablePathLocalisation, ePrefType.text_filename)]
    public string GitExecutablePath
    {
        get
        {
            return _gitExecutablePath;
        }
        set
        {
            SetProperty(ref _gitExecutablePath, value);
        }
    }

    /// <summary>
    /// Each tool setting is a nested object with its own Path and Options and its own
    /// PropertyChanged event; replacing the whole object raises this class's event, but editing its
    /// fields does not.
    /// </summary>
    private GitPathOptionsSetting _mergeToolPathOptionsSetting;

    [Prefs(PluginGitMergeToolPath, 50, PluginGitMergeToolPathDescription, PluginGitMergeToolPathLocalisation, ePrefType.text_filename, new object[] { "MergeTool" })]
    public GitPathOptionsSetting MergeToolPathOptionsSetting
    {
        get
        {
            return _mergeToolPathOptionsSetting;
        }
        set
        {
            SetProperty(ref _mergeToolPathOptionsSetting, value);
        }
    }

    private GitPathOptionsSetting _diffToolPathOptionsSetting;

    [Prefs(PluginGitDiffToolPath, 60, PluginGitDiffToolPathDescription, PluginGitDiffToolPathLocalisation, ePrefType.text_filename, new object[] { "DiffTool" })]
    public GitPathOptionsSetting DiffToolPathOptionsSetting
    {
        get
        {
            return _diffToolPathOptionsSetting;
        }
        set
        {
            SetProperty(ref _diffToolPathOptionsSetting, value);
        }
    }

    private bool _addDefaultGitFilesNew;

    [Prefs(PluginGitAddDefaultsNew, 70, PluginGitAddDefaultsNewDescription, PluginGitAddDefaultsNewLocalisation, ePrefType.boolean)]
    public bool AddDefaultGitFilesNew
    {
        get
        {
            return _addDefaultGitFilesNew;
        }
        set
        {
            SetProperty(ref _addDefaultGitFilesNew, value);
        }
    }

    private bool _addDefaultGitFilesImported;

    [Prefs(PluginGitAddDefaultsImported, 80, PluginGitAddDefaultsImportedDescription, PluginGitAddDefaultsImportedLocalisation, ePrefType.boolean)]
    public bool AddDefaultGitFilesImported
    {
        get
        {
            return _addDefaultGitFilesImported;
        }
        set
        {
            SetProperty(ref _addDefaultGitFilesImported, value);
        }
    }

    /// <summary>
    /// On Windows this needs a non-empty path that names an existing file; on macOS and Linux the
    /// stored value is a command rather than a file path, so no check is made and true is returned;
    /// any other OS reports false.
    /// </summary>
    public bool IsGitAvailable
    {
        get
        {
            var platformType = OSSystem.Platform.OSType;
            switch (platformType)
            {
                case OSSystem.OSType.Windows:
                    // SetGitExecutablePath leaves the path empty when git.exe is not at the
                    // standard install location, so this returns false until the user sets a path.
                    if (string.IsNullOrEmpty(GitExecutablePath))
                    {
                        return false;
                    }

                    return FileIO.CheckFileExists(GitExecutablePath);

                case OSSystem.OSType.MacOS:
                case OSSystem.OSType.Linux:
                    return true;

                default:
                    return false;
            }
        }
    }

    public SourceControlGitPreferences()
    {
        // Runs first inside the constructor, before anyone can subscribe, so the PropertyChanged
        // events raised by these initial assignments reach no listeners.
        SetGitExecutablePath();

        // Both tool settings start as new objects with empty Path and Options.
        MergeToolPathOptionsSetting = new();
        DiffToolPathOptionsSetting = new();

        AddDefaultGitFilesNew = true;
        AddDefaultGitFilesImported = true;
    }

    /// <summary>
    /// Picks a default by OS: macOS gets "xcrun git" and Linux gets "git", both commands. Windows
    /// and every other OS fall to the default branch, which uses the standard Windows install path
    /// only if that file exists and otherwise leaves the path empty.
    /// </summary>
    private void SetGitExecutablePath()
    {
        var gitPath = string.Empty;
        var platformType = OSSystem.Platform.OSType;
        switch (platformType)
        {
            case OSSystem.OSType.MacOS:
                gitPath = "xcrun git";
                break;

            case OSSystem.OSType.Linux:
                gitPath = "git";
                break;

            default:
                gitPath = @"C:\Program Files\Git\cmd\git.exe";
                if (!File.Exists(gitPath))
                {
                    gitPath = string.Empty;
                }

                break;
        }

        GitExecutablePath = gitPath;
    }

    /// <summary>
    /// Works the same way as the one in GitPathOptionsSetting, assigning and then always notifying;
    /// propertyName is supplied automatically, so GitExecutablePath's setter reports
    /// "GitExecutablePath".
    /// </summary>
    private void SetProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = "")
    {
        property = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
