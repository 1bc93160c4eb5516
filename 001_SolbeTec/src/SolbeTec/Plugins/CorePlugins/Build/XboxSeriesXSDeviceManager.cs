/*
 * Holds the xboxseriesxs platform's user devices in a dictionary keyed by display name, which the
 * device editor reads to build its rows and rebuilds on close. Save hands back the live dictionary
 * and Load replaces it with the given one, so neither call copies it. One built-in device,
 * Default, is always listed and is selected at first.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    class XboxSeriesXSDeviceManager : SolbeTec.User.IPlatformDeviceManager
    {
        public string DefaultSelectedDevice { get { return DefaultDevices[0]; } }
        public string SelectedDevice { get { return mSelectedDevice; } set { mSelectedDevice = value; } }

        public string BuildSelectedDeviceName { get { return SelectedDevice; } }

        /// <summary>
        /// Builds a new single-item list on each call, so changing the returned list does not
        /// change the defaults.
        /// </summary>
        public List<string> DefaultDevices { get { return new List<string> { "Default" }; } }
        public List<string> UserDevices { get { return UserDeviceSettings.Keys.ToList(); } }

        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

        public XboxSeriesXSDeviceManager()
        {

        }
        public void DevicesChanged()
        {
        }

        public void EditDevices()
        {
            Command.execute("xboxseriesxs_device_editor");
        }

        private string mSelectedDevice = "Default";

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
