/*
 * Wraps an output device name; FriendlyName reports "Default" when the name given was null.
 */
using SolbeTec.Plugins;

namespace SolbeTec.Sound
{
    public sealed class AudioDevice : IAudioDevice
    {
        public string FriendlyName
        {
            get
            {
                return deviceName ?? "Default";
            }
        }

        readonly string deviceName;

        public AudioDevice(string deviceName)
        {
            this.deviceName = deviceName;
        }
    }
}
