/*
 * A bindable pair of strings, a tool's path and its command-line options, each tagged with
 * preference metadata; both setters go through SetProperty, so listeners hear about every
 * assignment.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.SourceControlGit.Preferences;

public class GitPathOptionsSetting : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _path = string.Empty;

    [Prefs("ToolPath", "Path to Merge Tool", "sourcecontrolgit_mergetoolpath", ePrefType.text_filename)]
    public string Path
    {
        get
        {
            return _path;
        }
        set
        {
            SetProperty(ref _path, value);
        }
    }

    private string _options = string.Empty;

    [Prefs("ToolOptions", "Merge Tool Options", "sourcecontrolgit_mergetooloptions", ePrefType.text_string)]
    public string Options
    {
        get
        {
            return _options;
        }
        set
        {
            SetProperty(ref _options, value);
        }
    }

    /// <summary>
    /// Stores the value and raises PropertyChanged on every call, even when the value is unchanged;
    /// propertyName is filled in automatically with the calling property's name, e.g. "Path" or
    /// "Options".
    /// </summary>
    protected void SetProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = "")
    {
        property = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
