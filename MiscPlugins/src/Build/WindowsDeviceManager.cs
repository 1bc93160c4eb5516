using System.IO;
using System.Collections.Generic;
using SolbeTec.Plugins;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    /// <summary>
    /// Holds the Windows devices keyed by display name. Each value is a dictionary with
    /// displayname, hostname, username and encrypted_password.
    /// </summary>
    class WindowsDeviceManager : IPlatformDeviceManager
    {
        /// <summary>
        /// The last found user settings
        /// </summary>
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

        /// <summary>
        /// What the device needs to be back to Default
        /// </summary>
        public string DefaultSelectedDevice
        {
            get { return "Default"; }
        }

        private string mSelectedDevice = "Default";
        public string SelectedDevice
        {
            get { return mSelectedDevice; }
            set { mSelectedDevice = value; }
        }

        /// <summary>
        /// Device it should be built on
        /// </summary>
        public string BuildSelectedDeviceName
        {
            get { return SelectedDevice; }
        }

        /// <summary>
        /// The default devices
        /// </summary>
        public List<string> DefaultDevices
        {
            // "Default" matches DefaultSelectedDevice and the initial SelectedDevice.
            get { return new List<string>() { "Default" }; }
        }

        /// <summary>
        /// The user devices
        /// </summary>
        public List<string> UserDevices
        {
            // A new list on each call, so changing it does not change the settings.
            get { return new List<string>(UserDeviceSettings.Keys); }
        }


        /// <summary>
        /// Called when the user devices have changed
        /// </summary>
        public void DevicesChanged()
        {
        }

        /// <summary>
        /// Opens the editor window
        /// </summary>
        public void EditDevices()
        {
            SolbeTec.Plugins.Command.execute("windows_device_editor");
        }

        /// <summary>
        /// Save the user settings to a dictionary
        /// </summary>
        /// <returns>The user settings</returns>
        public Dictionary<string, object> Save()
        {
            // Returns the live dictionary, not a copy, so later edits by the editor are visible to
            // the caller.
            return UserDeviceSettings;
        }

        /// <summary>
        /// Load up the settings from the dictionary container
        /// </summary>
        /// <param name="_data"></param>
        public void Load(Dictionary<string, object> _data)
        {
            // Keeps the caller's dictionary itself. The editor then reads and changes that same
            // object.
            UserDeviceSettings = _data;
        }
    } // Windows Device Manager
    
    /// <summary>
    /// Collects the user preferences for Xbox Series X|S
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal class XboxSeriesXSPreferences
    {
        /// <summary>
        /// The default SDK directory appends this to the GDK path, e.g. "C:/Program Files
        /// (x86)/Microsoft GDK/230602".
        /// </summary>
        public static string SUPPORTED_XBOXSERIESXS_VERSION = "230602";

        /// <summary>
        /// Constructor
        /// </summary>
        public XboxSeriesXSPreferences()
        {
            // Defaults for each preference below.
            use_subst = false;

            sdk_dir = "C:/Program Files (x86)/Microsoft GDK/" + SUPPORTED_XBOXSERIESXS_VERSION;

            tools_dir = "C:/Program Files (x86)/Microsoft GDK";

            use_debug_runner = false;
            // The macro is expanded here, so the default holds an absolute path rather than
            // "${runtimeLocation}".
            runner_path = SolbeTec.Core.Utils.MacroExpansion.Expand("${runtimeLocation}/XboxSeriesXS/GDKRunner.exe");
            // The default assumes Visual Studio 2019 Professional in its standard install folder.
            visual_studio_path = "C:/Program Files (x86)/Microsoft Visual Studio/2019/Professional/Common7/Tools/VsDevCmd.bat";
        }

        // Build
        // ==========================================================

        /// <summary>
        /// Whether to use subst for drive paths.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [Prefs("machine.Platform Settings.Xbox Series XS.use_subst", "Use subst for drive paths.", "usesubstfordrivepaths", ePrefType.boolean)]
        public bool use_subst { get; set; }

        /// <summary>
        /// where the Xbox Series X|S SDK is installed
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [Prefs("machine.Platform Settings.Xbox Series XS.sdk_dir", "GDK Directory", "Preferences_xboxseriesxs_dir", ePrefType.text_path, "selectFolder")]
        public string sdk_dir { get; set; }

        /// <summary>
        /// where the Xbox Series X|S SDK tools are installed
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [Prefs("machine.Platform Settings.Xbox Series XS.tools_dir", "GDK Tools Directory", "Preferences_xboxseriesxs_tools_dir", ePrefType.text_path, "selectFolder")]
        public string tools_dir { get; set; }

        /// <summary>
        /// Whether to use the debug runner.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [Prefs("machine.Platform Settings.Xbox Series XS.debug.use_debug_runner", "Use Debug Runner", null, ePrefType.boolean)]
        public bool use_debug_runner { get; set; }

        /// <summary>
        /// Path to the Xbox Series X|S debug runner executable.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [Prefs("machine.Platform Settings.Xbox Series XS.debug.runner_path", "Runner Path", null, ePrefType.text_filename)]
        public string runner_path { get; set; }

        /// <summary>
        /// Path to Visual Studio.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [Prefs("machine.Platform Settings.Xbox Series XS.visual_studio_path", "Visual Studio Path", "Preferences_xboxseriesxs_vs_path", ePrefType.text_filename, "VsDevCmd.bat", "VsDevCmd.bat")]
        public string visual_studio_path { get; set; }
    }

} // SolbeTec.Plugins.MiscPlugins.Build
