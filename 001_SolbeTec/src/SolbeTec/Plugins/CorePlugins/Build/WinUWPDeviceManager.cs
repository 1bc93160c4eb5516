/*
 * Holds the user's "windowsuap" devices as a dictionary keyed by display name, which the device
 * editor fills and reads. Save hands out the same dictionary instance that Load stored, without
 * copying. The selected device starts as "Default", and the platform lists no default devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.User;
using SolbeTec.GUI;

using SolbeTec.Core.Attributes;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    class WinUWPDeviceManager : IPlatformDeviceManager
    {
        private string mSelectedDevice = "Default";

        /// <summary>
        /// Each value is expected to be a string-to-object dictionary of device fields. The editor
        /// skips any other value.
        /// </summary>
        internal Dictionary<String, Object> UserDeviceSettings = new Dictionary<String, Object>();

        public String DefaultSelectedDevice
        {
            get { return "Default"; }
        }

        public String SelectedDevice
        {
            get { return mSelectedDevice; }
            set { mSelectedDevice = value; }
        }

        public String BuildSelectedDeviceName
        {
            get { return SelectedDevice; }
        }

        public List<String> DefaultDevices
        {
            get { return new List<String>(); }
        }

        public List<String> UserDevices
        {
            // Returns a fresh list of the dictionary's keys, so changing the list does not change
            // the settings. A null passed to Load would make this throw.
            get { return UserDeviceSettings.Keys.ToList<String>(); }
        }

        public void DevicesChanged()
        {
        }

        public void EditDevices()
        {
            // Opens the editor by running the command registered under this name.
            Command.execute("winphone8_device_editor");
        }

        public Dictionary<String, Object> Save()
        {
            return UserDeviceSettings;
        }

        public void Load(Dictionary<String, Object> _data)
        {
            // Stores the caller's dictionary itself, so later edits through the editor change the
            // caller's object too.
            UserDeviceSettings = _data;
        }
    }
}
