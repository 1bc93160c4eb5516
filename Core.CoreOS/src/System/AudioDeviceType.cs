namespace Core.CoreOS.System
{
	/// <summary>
	/// SDL's iscapture argument: 0 lists output devices, 1 capture devices.
	/// </summary>
	public enum AudioDeviceType
	{
		Output = 0,
		Capture = 1
	}
}
