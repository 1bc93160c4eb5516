/*
 * Holds the Linux platform's user-defined devices as a dictionary keyed by display name, where
 * each value is the settings dictionary written by the editor. Load and Save pass that dictionary
 * itself in and out, so the editor's changes through UserDeviceSettings are what gets persisted.
 * The built-in "Default" device and default selection exist only when the running OS is Linux.
 */
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS;
using SolbeTec.User;
using SolbeTec.Plugins;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    class LinuxDeviceManager : IPlatformDeviceManager
    {
        private string mSelectedDevice;

        #region Properties

        /// <summary>
        /// Returns "Default" on a Linux host and the empty string on any other.
        /// </summary>
        public string DefaultSelectedDevice
        {         
            get
            {
                if (global::Core.CoreOS.System.Platform.OSType == eOSType.Linux)
                {
                    return "Default";
                }
                return "";
            }
        }

        public string SelectedDevice
        {
            get
            {
                return mSelectedDevice;
            }
            set
            {
                mSelectedDevice = value;
            }
        }

        /// <summary>
        /// The build target is simply the selected device name.
        /// </summary>
        public string BuildSelectedDeviceName
        {
            get
            {
                return SelectedDevice;
            }
        }

        /// <summary>
        /// Builds a new list on each call, so callers may change it without affecting the manager.
        /// </summary>
        public List<string> DefaultDevices
        {
            get
            {
                if (global::Core.CoreOS.System.Platform.OSType == eOSType.Linux)
                {
                    return new List<string>() { "Default" };
                }
                return new List<string>();
            }
        }

        public List<string> UserDevices
        {
            get
            {
                // Returns a copy of the keys, so later changes to UserDeviceSettings are not
                // reflected in a list already returned.
                return UserDeviceSettings.Keys.ToList();
            }
        }
        /// <summary>
        /// Internal and replaceable: Load swaps it for the caller's dictionary, and the editor both
        /// changes it and restores it from a copy.
        /// </summary>
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

        #endregion

        #region Constructor
        public LinuxDeviceManager()
        {
            // Starts on the same value as DefaultSelectedDevice, so it is empty on non-Linux hosts
            // until something sets it.
            mSelectedDevice = DefaultSelectedDevice;
        }
        #endregion

        #region IPlatformDeviceManager

        public void DevicesChanged()
        {
        }

        public void EditDevices()
        {
            // open the editor for devices in gameoptions
            Command.execute("linux_device_editor");
        }


        public Dictionary<string, object> Save()
        {
            return UserDeviceSettings;
        }

        public void Load(Dictionary<string, object> _data)
        {
            UserDeviceSettings = _data;
        }

        #endregion

    }
}
