using System.Collections.Generic;

namespace SolbeTec.Sound
{
    /// <summary>
    /// Interface for a class that manages the sound devices available
    /// </summary>
    public interface ISoundDeviceManager
    {
        /// <summary>
        /// Initialise the sound device manager
        /// </summary>
        void Initialise();

        /// <summary>
        /// Device to try to use first when not using the default device
        /// </summary>
        string PreferredDevice { get; }

        /// <summary>
        /// Id of the curent default sound device
        /// </summary>
        string DefaultDevice { get; }

        /// <summary>
        /// Shutdown the sound device manager
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Check if the default sound device is available since we shut down last
        /// </summary>
        bool DefaultDeviceAvailable();

        /// <summary>
        /// Returns whether the device information should be fetched again before it is used. It
        /// reports this only and does not refresh anything itself.
        /// </summary>
        bool DeviceRefreshRequired();

        /// <summary>
        /// Get the default sound device
        /// </summary>
        IAudioDevice GetDefaultDevice();

        /// <summary>
        /// Retrieves a array of active devices.
        /// </summary>
        /// <remarks>Disabled or not present devices are not returned.</remarks>
        /// <value>
        /// The devices.
        /// </value>
        IList<IAudioDevice> GetAllDevices();
    }
}
