/*
 * Device whose only state is its name, shown as Default when none is given. Attaching, detaching
 * and closing do no work, and every stream attaches successfully.
 */
using System.Threading.Tasks;

namespace Core.CoreOS.Audio.YYAL
{
    public sealed class YYALAudioDevice : IAudioDevice
    {
        private readonly string deviceName;

        public string FriendlyName => this.deviceName ?? "Default";

        public YYALAudioDevice(string deviceName)
        {
            this.deviceName = deviceName;
        }

        public bool AttachStream(IAudioStream stream)
        {
            return true;
        }

        public Task DetachStream(IAudioStream stream)
        {
            return Task.CompletedTask;
        }

        public void Close()
        {

        }
    }
}
