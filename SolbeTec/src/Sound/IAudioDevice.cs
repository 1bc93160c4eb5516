namespace SolbeTec.Sound
{
    /// <summary>
    /// Describes the state of an <see cref="IAudioDevice"/>.
    /// </summary>
    public enum AudioDeviceState
    {
        /// <summary>
        /// The audiodevice is active ready to be used.
        /// </summary>
        Active = 1,

        /// <summary>
        /// The audiodevice was disabled by the user (in the windows control panel).
        /// </summary>
        Disabled = 2,

        /// <summary>
        /// The audiodevice is not present.
        /// </summary>
        NotPresent = 4,

        /// <summary>
        /// The audiodevice is unplugged. Meaning that the device is connected to the computer but is not
        /// connected to the jack.
        /// </summary>
        Unplugged = 8
    }

    /// <summary>
    /// Interface for an audio device.
    /// </summary>
    public interface IAudioDevice
    {
        /// <summary>
        /// Gets the friendlyname of the audio device.
        /// </summary>
        string FriendlyName { get; }
    }
}
