/*
 * Holds the PS5 devices as a dictionary keyed by display name, where each value is the per-device
 * dictionary that PS5DeviceEditor writes (displayname, hostname, username, encrypted_password).
 * Save and Load hand that dictionary to and from the DeviceManager persistence, and EditDevices
 * opens the editor through a command.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Core;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    class PS5DeviceManager : IPlatformDeviceManager
    {
        /// <summary>
        /// Starts at "Default", which matches DefaultDevices; the setter accepts any string without
        /// checking either list.
        /// </summary>
        private string mSelectedDevice = "Default";

        /// <summary>
        /// Replaced wholesale by Load and rebuilt by the editor on close.
        /// </summary>
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

        /// <summary>
        ///  Display value of the default device
        /// </summary>
        public string DefaultSelectedDevice
        {
            get { return "Default"; }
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

        public string BuildSelectedDeviceName
        {
            get
            {
                return SelectedDevice;
            }
        }

        public List<string> DefaultDevices
        {
            get
            {
                // A new one-item list is returned on every call, so callers can change it without
                // affecting this object.
                return new List<string> { "Default"};            }
        }

        public List<string> UserDevices
        {
            // A snapshot of the keys at the time of the call; it does not follow later changes.
            get { return UserDeviceSettings.Keys.ToList<string>(); }
        }

        public void DevicesChanged() { }
        public void EditDevices()
        {
            SolbeTec.Plugins.Command.execute("ps5_device_editor");
        }
        public Dictionary<string, object> Save()
        {
            // Returns the live dictionary rather than a copy, so changes made by the caller show
            // up here.
            return (Dictionary<string, object>) UserDeviceSettings;
        }
        public void Load(Dictionary<string, object> _data)
        {
            // Keeps the caller's dictionary as the live settings; later edits on either side are
            // shared.
            UserDeviceSettings = (Dictionary<string, object>) _data;
        }
    }
}
