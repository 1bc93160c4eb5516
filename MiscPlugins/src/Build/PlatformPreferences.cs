/*
 * Declares the per-platform preference records and the device managers the build uses. Each
 * preference property carries a Prefs attribute giving its dotted key, display label and entry
 * type, and its initializer supplies the default. All device managers share one store, a
 * dictionary from device name to that device's settings. Save hands the dictionary out, and Load
 * replaces it wholesale, so UserDevices reflects whatever was set last. MacDeviceManager adds a
 * lookup for one Mac's settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.User;

// The platform preference and device types Preferences.cs creates and registers, written from
// their callers: each preference type holds the settings the build reads under its
// "machine.Platform Settings.<platform>." (or "machine.Cronus.") namespace, and each device
// manager keeps the user's devices for its platform as LinuxDeviceManager does.
namespace SolbeTec.Plugins.MiscPlugins.Build
{
    /// <summary>
    /// Path entries typed text_path with "selectFolder" pick a folder, while text_filename entries
    /// name a single file.
    /// </summary>
    [DataContract]
    internal class CronusPlatformPreferences
    {
        [DataMember, Prefs("machine.Cronus.cronus_toolchain_path", "GMRT Toolchain Path", null, ePrefType.text_path, "selectFolder")]
        public string cronus_toolchain_path { get; set; } = "";

        [DataMember, Prefs("machine.Cronus.cronus_asset_compiler_path", "GMRT Asset Compiler Path", null, ePrefType.text_filename)]
        public string cronus_asset_compiler_path { get; set; } = "";

        /// <summary>
        /// Unlike the path entries, this one starts non-empty: "Release" is used until the user
        /// sets something else.
        /// </summary>
        [DataMember, Prefs("machine.Cronus.cronus_compiler_buildtype", "GMRT Compiler Build Type", null, ePrefType.text_string)]
        public string cronus_compiler_buildtype { get; set; } = "Release";

        [DataMember, Prefs("machine.Cronus.cronus_compiler_verbose", "GMRT Compiler Verbose", null)]
        public bool cronus_compiler_verbose { get; set; }

        [DataMember, Prefs("machine.Cronus.cronus_generator", "GMRT Generator", null, ePrefType.text_string)]
        public string cronus_generator { get; set; } = "";

        [DataMember, Prefs("machine.Cronus.cronus_generator_path", "GMRT Generator Path", null, ePrefType.text_filename)]
        public string cronus_generator_path { get; set; } = "";

        [DataMember, Prefs("machine.Cronus.cronus_cmake_path", "GMRT CMake Path", null, ePrefType.text_filename)]
        public string cronus_cmake_path { get; set; } = "";

        [DataMember, Prefs("machine.Cronus.cronus_clang_path", "GMRT Clang Path", null, ePrefType.text_filename)]
        public string cronus_clang_path { get; set; } = "";

        [DataMember, Prefs("machine.Cronus.cronus_winsysroot_path", "GMRT Windows Sysroot Path", null, ePrefType.text_path, "selectFolder")]
        public string cronus_winsysroot_path { get; set; } = "";

        [DataMember, Prefs("machine.Cronus.cronus_winsdk_path", "GMRT Windows SDK Path", null, ePrefType.text_path, "selectFolder")]
        public string cronus_winsdk_path { get; set; } = "";

        [DataMember, Prefs("machine.Cronus.cronus_vctools_path", "GMRT VC Tools Path", null, ePrefType.text_path, "selectFolder")]
        public string cronus_vctools_path { get; set; } = "";
    }

    /// <summary>
    /// iOS and tvOS keep separate records with the same field, so each platform stores its own
    /// remote install path under its own key.
    /// </summary>
    [DataContract]
    internal class iOSPreferences
    {
        [DataMember, Prefs("machine.Platform Settings.iOS.remote_install_path", "Remote Install Path", null, ePrefType.text_string)]
        public string remote_install_path { get; set; } = "";
    }

    [DataContract]
    internal class tvOSPreferences
    {
        [DataMember, Prefs("machine.Platform Settings.tvOS.remote_install_path", "Remote Install Path", null, ePrefType.text_string)]
        public string remote_install_path { get; set; } = "";
    }

    [DataContract]
    internal class MacPreferences
    {
        [DataMember, Prefs("machine.Platform Settings.macOS.default_packaging_choice", "Default Packaging Choice", null, ePrefType.Enum)]
        public Preferences.MacPackageChoice default_packaging_choice { get; set; } = Preferences.MacPackageChoice.MacPackage_Show;
    }

    [DataContract]
    internal class TormeViaPreferences
    {
        [DataMember, Prefs("machine.Platform Settings.tormevia.sdk_dir", "SDK Directory", null, ePrefType.text_path, "selectFolder")]
        public string sdk_dir { get; set; } = "";

        [DataMember, Prefs("machine.Platform Settings.tormevia.default_packaging_choice", "Default Packaging Choice", null, ePrefType.Enum)]
        public Preferences.TormeViaPackageChoice default_packaging_choice { get; set; } = Preferences.TormeViaPackageChoice.TormeViaPackage_Show;
    }

    /// <summary>
    /// It has no members, so it adds no settings under any key.
    /// </summary>
    [DataContract]
    internal class WASMPreferences
    {
    }

    /// <summary>
    /// The user's devices of one platform, by display name; EditDevices runs the platform's
    /// device editor command.
    /// </summary>
    internal class UserDeviceManager : IPlatformDeviceManager
    {
        /// <summary>
        /// The command that EditDevices runs; each subclass below fixes it for its platform.
        /// </summary>
        private readonly string m_editorCommand;

        public UserDeviceManager(string _editorCommand)
        {
            m_editorCommand = _editorCommand;
            // The selection starts on DefaultSelectedDevice, an empty name, until a caller assigns
            // a device.
            SelectedDevice = DefaultSelectedDevice;
        }

        public string DefaultSelectedDevice => "";
        public string SelectedDevice { get; set; }
        /// <summary>
        /// The build receives the current selection as it is; there is no separate mapping.
        /// </summary>
        public string BuildSelectedDeviceName => SelectedDevice;
        public List<string> DefaultDevices => new List<string>();
        /// <summary>
        /// A new list is built from the keys on each read, so adding to the returned list does not
        /// add a device.
        /// </summary>
        public List<string> UserDevices => UserDeviceSettings.Keys.ToList();
        /// <summary>
        /// Maps each device name to its settings; values are typed object, and MacDeviceManager
        /// expects each one to be a string-keyed dictionary.
        /// </summary>
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

        public void DevicesChanged()
        {
        }

        public void EditDevices()
        {
            Command.execute(m_editorCommand);
        }

        public Dictionary<string, object> Save()
        {
            // Returns the live dictionary, not a copy, so a caller that changes it changes this
            // manager.
            return UserDeviceSettings;
        }

        public void Load(Dictionary<string, object> _data)
        {
            // Replaces the whole set rather than merging, and the passed dictionary becomes the
            // manager's own, so later changes by the caller show here too.
            UserDeviceSettings = _data;
        }
    }

    /// <summary>
    /// Each platform differs only in the editor command it passes; storage, selection and loading
    /// are inherited unchanged.
    /// </summary>
    internal class AndroidDeviceManager : UserDeviceManager { public AndroidDeviceManager() : base("android_device_editor") { } }
    internal class iOSDeviceManager : UserDeviceManager { public iOSDeviceManager() : base("ios_device_editor") { } }
    internal class tvOSDeviceManager : UserDeviceManager { public tvOSDeviceManager() : base("tvos_device_editor") { } }
    internal class TormeViaDeviceManager : UserDeviceManager { public TormeViaDeviceManager() : base("tormevia_device_editor") { } }
    internal class SwitchDeviceManager : UserDeviceManager { public SwitchDeviceManager() : base("switch_device_editor") { } }

    /// <summary>
    /// The Macs the iOS and tvOS builds reach through their "hostmac" entry.
    /// </summary>
    internal class MacDeviceManager : UserDeviceManager
    {
        public MacDeviceManager() : base("mac_device_editor") { }

        /// <summary>
        /// The settings of the Mac named _name, null when there is none.
        /// </summary>
        public Dictionary<string, object> GetMacDetails(string _name)
        {
            // _name is checked first because TryGetValue throws on a null key. The 'as' cast also
            // gives null when the stored value is not a Dictionary<string, object>, for example
            // when an entry was loaded as a plain string.
            return _name != null && UserDeviceSettings.TryGetValue(_name, out object details) ? details as Dictionary<string, object> : null;
        }
    }
}
