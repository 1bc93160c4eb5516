/*
 * Contract for an output device that streams attach to and detach from asynchronously, then is
 * closed.
 */
using System.Threading.Tasks;

namespace Core.CoreOS.Audio
{
    public delegate void AudioImageCallback(string _imgPath);
    public interface IAudioDevice
    {
        string FriendlyName { get; }

        bool AttachStream(IAudioStream stream);

        Task DetachStream(IAudioStream stream);

        void Close();
    }
}
