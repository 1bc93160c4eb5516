/*
 * Works like DefaultPlatformDeviceManager but exposes the single device "Local"; DeviceManager
 * creates it for the platform named by TargetManager.TestPlatform_Actual, including requests for
 * "test". Nothing is saved or loaded, and writes to SelectedDevice are ignored.
 */
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.User
{
    class LocalPlatformDeviceManager : IPlatformDeviceManager
    {
        public void DevicesChanged() { }
        public void EditDevices() { }

        public Dictionary<string, object> Save() { return null; }
        public void Load(Dictionary<string, object> _data) { }

        public string DefaultSelectedDevice { get { return "Local"; } }

        public string SelectedDevice
        {
            get
            {
                return "Local";
            }

            set {}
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
            get { return new List<string>() { "Local" }; }
        }

        /// <summary>
        /// A null user device list makes FocusOnSelectedDevice return before it scrolls.
        /// </summary>
        public List<string> UserDevices { get { return null; } }
    }
}
