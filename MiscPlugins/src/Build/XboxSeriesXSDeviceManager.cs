using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugins;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
	/// <summary>
	/// Device list for the Xbox Series X|S platform. User devices are keyed by display name.
	/// </summary>
	class XboxSeriesXSDeviceManager : IPlatformDeviceManager
	{
		public string DefaultSelectedDevice
		{
			get { return "Default"; }
		}

		public string SelectedDevice
		{
			get { return mSelectedDevice; }
			set { mSelectedDevice = value; }
		}

		public string BuildSelectedDeviceName
		{
			get { return SelectedDevice; }
		}

		/// <summary>
		/// There is always exactly one default device, "Default".
		/// </summary>
		public List<string> DefaultDevices
		{
			get { return new List<string>() { DefaultSelectedDevice }; }
		}

		public List<string> UserDevices
		{
			// This is a snapshot of the keys; later changes to the settings are not reflected.
			get { return UserDeviceSettings.Keys.ToList(); }
		}

		 public void DevicesChanged()
		{

		}

		/// Opens dialog window for device management
		public void EditDevices()
		{
			Command.execute("xboxseriesxs_device_editor");
		}

		// called with result should be config data to be saved
		public Dictionary<string, object> Save()
		{
			// Returns the live dictionary, so callers share it with this manager.
			return UserDeviceSettings;
		}

		// called with data saved previously in the save callback
		public void Load(Dictionary<string, object> _data)
		{
			// Replaces the settings with the caller's dictionary rather than merging into them.
			UserDeviceSettings = _data;
		}

		internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();
		private string mSelectedDevice = "Default";
	}
}
