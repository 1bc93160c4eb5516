/*
 * Wraps one converted Ogg Vorbis file so the audio engine can load it whole. Its properties come
 * from a VorbisReader over the file's headers plus the file's length on disk. The data itself is
 * read as one byte array and decoded elsewhere, and seeking or stopping only moves a recorded
 * position.
 */
using System.IO;
using System.Threading.Tasks;
using Core.CoreOS.Audio;

namespace SolbeTec.Sound
{
    /// <summary>
    /// An Ogg Vorbis file (the audio cache's converted copy of a sound) handed whole to the audio
    /// engine, which decodes it; its properties are read from the file's headers.
    /// </summary>
    public sealed class OggFileAudioStream : IAudioStream
    {
        private readonly string m_path;

        public OggFileAudioStream(string _path)
        {
            m_path = _path;
        }

        public bool HasRetrievedProperties { get; private set; }
        public bool IsStreamable => false;
        public bool IsStreaming { get; set; }
        public float Volume { get; set; } = 1.0f;
        public float Duration { get; private set; }
        public int SampleRate { get; private set; }
        public int Channels { get; private set; }
        public int BitsPerSample => 16;
        public int BitRate { get; private set; }
        public int TotalBytes { get; private set; }
        public string PathInCache => m_path;
        public float StreamPosition { get; private set; }
        public float StreamPositionInSeconds => StreamPosition;
        public bool IsLooping { get; set; }

        /// <summary>
        /// Reads the file given to the constructor. An IOException or ArgumentException gives false
        /// and leaves the properties as they were; other exceptions propagate, though the finally
        /// block still runs.
        /// </summary>
        public Task<bool> RetrieveAudioStreamProperties(string path)
        {
            try
            {
                using (var reader = new NVorbis.VorbisReader(m_path))
                {
                    SampleRate = reader.SampleRate;
                    Channels = reader.Channels;
                    BitRate = reader.NominalBitrate;
                    Duration = (float)reader.TotalTime.TotalSeconds;
                }
                // TotalBytes here is the compressed size on disk, not the size of the decoded
                // samples.
                TotalBytes = (int)new FileInfo(m_path).Length;
                return Task.FromResult(true);
            }
            catch (IOException)
            {
                return Task.FromResult(false);
            }
            catch (System.ArgumentException)
            {
                // not an Ogg Vorbis file
                return Task.FromResult(false);
            }
            finally
            {
                // Set either way, so the asset manager's wait for the properties ends.
                HasRetrievedProperties = true;
            }
        }

        /// <summary>
        /// Only checks that the file still exists, since there is nothing to convert or buffer.
        /// </summary>
        public Task<bool> PrepareAudioStream(string path, bool destroyCache = false) => Task.FromResult(File.Exists(m_path));

        public Task<byte[]> FillAudioBuffer() => ReadEntireStream();

        /// <summary>
        /// Refreshes TotalBytes from the bytes actually read, so it is right even when reading the
        /// properties failed.
        /// </summary>
        public async Task<byte[]> ReadEntireStream()
        {
            byte[] data = await File.ReadAllBytesAsync(m_path);
            TotalBytes = data.Length;
            return data;
        }

        /// <summary>
        /// Records the position only, because the whole file is handed over at once and no read
        /// offset exists to move.
        /// </summary>
        public void SeekAudioStream(float timeInSeconds)
        {
            StreamPosition = timeInSeconds;
        }

        public void StopStream()
        {
            StreamPosition = 0;
        }

        public void RequestAudioImage(string _pathToSound, AudioImageCallback _result)
        {
            // The image is built by the audio cache from the given path, not from this stream's
            // file, and a null callback is tolerated.
            AudioCache.ConvertImage(_pathToSound, _img => _result?.Invoke(_img));
        }
    }
}
