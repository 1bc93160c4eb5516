/*
 * Device manager: lists of default and user device names, a selected device with a default, and a
 * Save returning a string-keyed dictionary of the kind Load accepts.
 */
using System.Collections.Generic;

namespace SolbeTec.User
{
    public interface IPlatformDeviceManager
    {
        string DefaultSelectedDevice { get; }
        string SelectedDevice { get; set; }
        string BuildSelectedDeviceName { get; }

        List<string> DefaultDevices { get; }
        List<string> UserDevices { get; }

        void DevicesChanged();

        void EditDevices();

        Dictionary<string, object> Save();
        void Load(Dictionary<string, object> _data);
    }
}
