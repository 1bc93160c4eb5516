/*
 * Holds the PS5 device entries that the editor edits, keyed by display name, with each value
 * holding that device's settings dictionary. UserDevices lists the keys. The only default device
 * and the initial selection are both "Default". Save hands back the live dictionary and Load
 * adopts the one passed in, so after either call the caller and this manager share one object.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Progress;

using SolbeTec.User;
using SolbeTec.Plugins;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    internal class PS5DeviceManager : IPlatformDeviceManager
    {

        /// <summary>
        /// Values are typed as object; the editor uses only those that are Dictionary&lt;string,
        /// object&gt;.
        /// </summary>
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

        public string DefaultSelectedDevice
        {
            get { return "Default"; }
        }

        private string mSelectedDevice = "Default";
        public string SelectedDevice
        {
            get { return mSelectedDevice; }
            set
            {
                mSelectedDevice = value;
            }
        }

        public string BuildSelectedDeviceName 
        { 
            get
            {
                return this.SelectedDevice;
            }
        }

        public List<string> DefaultDevices
        {
            get
            {
                return new List<string>
                {
                    DefaultSelectedDevice
                };
            }
        }

        public List<string> UserDevices
        {
            get
            {
                return UserDeviceSettings.Keys.ToList();

            }
        }

        public void DevicesChanged()
        {

        }

        public void EditDevices()
        {
            // Device editing is delegated to a named IDE command rather than a direct window call.
            Command.execute("ps5_device_editor");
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
