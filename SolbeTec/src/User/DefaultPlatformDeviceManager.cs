/*
 * Serves platforms that have no dedicated device manager and exposes one fixed device named
 * "Default". It stores nothing: Save returns null, which DeviceManager.Save skips, Load ignores
 * its data and writes to SelectedDevice are discarded.
 */
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.User
{
    class DefaultPlatformDeviceManager : IPlatformDeviceManager
    {
        public void DevicesChanged() { }
        public void EditDevices() { }
        public Dictionary<string, object> Save() { return null; }
        public void Load(Dictionary<string, object> _data) { }
        public string DefaultSelectedDevice { get { return "Default"; } }

        public string SelectedDevice
        {
            get
            {
                return "Default";
            }

            set{}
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
            get { return new List<string>() { "Default" }; }
        }
        /// <summary>
        /// Null rather than empty; FocusOnSelectedDevice in DeviceEditor returns early on it.
        /// </summary>
        public List<string> UserDevices { get { return null; } }

    }
}
