namespace SolbeTec.Plugins.CorePlugins.Build
{
	/** Check status of a a connection to an external device */
	internal enum eConnectionStatus
	{
		/// <summary>Started, no result yet</summary>
		Checking,
		/// <summary>At least 1 device found</summary>
		Success,
		/// <summary>Connection Ok, but no device found</summary>
		Success_NoDevices,
		/// <summary>Error : no device found</summary>
		Failed,
		/// <summary>Nothing had been checked yet</summary>
		Idle
	}
}
