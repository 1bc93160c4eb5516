using System.Collections.Generic;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.MiscPlugins
{
    //helper delegates for create settings.
    //pref = full path of the setting based on strings of:
    //AppName.DeviceName.GlobalType.NameOfSetting
    //value = whatever the value of the setting will be
    public delegate void SaveSettingValue(string _pref, object _value);
    /// <summary>
    /// Returns the settings found under the given path, each paired with its name.
    /// </summary>
    public delegate List<KeyValuePair<string, Preference>> GetSettingsList(string _path);

    /// <summary>
    /// Whether a bug report is public or private.
    /// </summary>
    enum eBugReportVis
    {
        Public,
        Private
    }
}
