/*
 * Callback signatures for resources being added or removed and for changes to the configuration
 * tree. These include selecting, pushing, popping, renaming, reordering and reparenting
 * configurations. Also defines the result codes for configuration-tree operations.
 */
using System.Collections.Generic;
using SolbeTec.GUI;

namespace SolbeTec.MVC
{
    public delegate void NewResourceDelegate(ControllerBase _controller);
    public delegate void RemoveResourceDelegate(ControllerBase _controller);

    public delegate void ConfigSelectedCallback(string _configName, string _oldConfigName);
    internal delegate void ConfigAddedCallback(string _configName, string _parentConfigName);
    internal delegate void ConfigPoppedCallback(string _newConfigName);
    internal delegate void ConfigPushedCallback(string _newConfigName);
    internal delegate void ConfigRemovedCallback(string _configName);
    internal delegate void ConfigRenamedCallback(string _oldConfigName, string _newConfigName);
    internal delegate void ConfigReorderCallback(List<string> _configOrder);
    internal delegate void ConfigReparentedCallback(string _configName, string _newParentConfigName, string _oldParentConfigName);
    internal delegate void InheritedConfigPushedCallback();
    internal delegate void ConfigTreeCallback(string _configName);

    /// <summary>
    /// OK is zero and each failure reason has its own negative value, so any result below zero
    /// means failure.
    /// </summary>
    public enum eConfigTreeResult
    {
        OK = 0,
        InvalidOperation = -1,
        DuplicateEntry = -2,
        ConfigDoesNotExist = -3,
        ConfigIsEmpty = -4,
        ConfigNameReserved = -5,
        ConfigNameInvalid = -6,
        ConfigLicenseInvalid = -7
    }
}
