/*
 * Generic simulator target offering only "Device" and "Simulator"; the build name is the selected
 * key unchanged, null if none is set, and editing, saving and loading do nothing.
 */
using System.Collections.Generic;

namespace SolbeTec.User
{
	class SimulatorPlatformDeviceManager : IPlatformDeviceManager
	{
		public string DefaultSelectedDevice => "Device";
		public string SelectedDevice { get; set; }
		public string BuildSelectedDeviceName => SelectedDevice;
		public List<string> DefaultDevices => new List<string>() { "Device", "Simulator" };

		public List<string> UserDevices => null;

		public void DevicesChanged()
		{
		}

		public void EditDevices()
		{
		}

		public Dictionary<string, object> Save()
		{
			return null;
		}

		public void Load(Dictionary<string, object> _data)
		{
		}
	}
}
