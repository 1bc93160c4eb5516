/*
 * Holds the WASM platform's user devices in a dictionary keyed by display name, beside one fixed
 * "Default" device. The editor fills UserDeviceSettings; Save returns that same dictionary
 * instance and Load replaces it with the one passed in, so the caller and this class share one
 * object. EditDevices opens the editor through the "wasm_device_editor" command.
 */
using System.Collections.Generic;
using SolbeTec.Plugins;
using SolbeTec.User;
using System.Linq;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    class WASMDeviceManager : IPlatformDeviceManager
    {
        /// <summary>
        /// Each value is a per-device Dictionary&lt;string, object&gt; as built by the editor.
        /// </summary>
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

        public string DefaultSelectedDevice { get { return "Default"; } }
        private string mSelectedDevice = "Default";

        public string SelectedDevice
        {
            get { return mSelectedDevice; }
            set { mSelectedDevice = value; }
        }

        public string BuildSelectedDeviceName
        {
            get { return SelectedDevice; }
        }

        public List<string> DefaultDevices
        {
            get { return new List<string>() { "Default" }; }
        }

        public List<string> UserDevices
        {
            // Returns a new list each call, so callers may change it without touching the stored
            // keys.
            get { return UserDeviceSettings.Keys.ToList(); }
        }

        public void DevicesChanged()
        {
        }

        public void EditDevices()
        {
            Command.execute("wasm_device_editor");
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
