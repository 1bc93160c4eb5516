/*
 * Holds the Windows platform's user devices as a dictionary keyed by display name, where each
 * value is the row dictionary written by the device editor. Default is the only built-in device
 * and the initial selection. Save returns the live dictionary and Load swaps in the one it is
 * given. EditDevices runs the windows_device_editor command.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using SolbeTec.Services;
using SolbeTec.GUI.Options;
using SolbeTec.Core.Utils;
using SolbeTec.User;
using SolbeTec.Plugins;
using System.Linq;
using System.Net.NetworkInformation;

namespace SolbeTec.Plugins.CorePlugins.Build
{
	class WindowsDeviceManager : IPlatformDeviceManager
    {
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

        private string mSelectedDevice = "Default";

        public string DefaultSelectedDevice { get { return "Default"; } }

        public string SelectedDevice { get { return mSelectedDevice; } set { mSelectedDevice = value; } }

        public string BuildSelectedDeviceName { get { return SelectedDevice; } }

        public List<string> DefaultDevices => new List<string>() { "Default" };

        /// <summary>
        /// Builds a new list of the dictionary's keys on each access, so the names follow the
        /// dictionary's order.
        /// </summary>
        public List<string> UserDevices => this.UserDeviceSettings.Keys.ToList();

        public void DevicesChanged()
        { }

        public void EditDevices()
        {
            Command.execute("windows_device_editor", new object[] { });
        }

        public Dictionary<string, object> Save()
        {
            return UserDeviceSettings;
        }

        public void Load(Dictionary<string, object> _data)
        {
            UserDeviceSettings = _data;
        }

    }
}
