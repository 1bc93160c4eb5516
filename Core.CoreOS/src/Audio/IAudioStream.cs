using System.Threading.Tasks;

namespace Core.CoreOS.Audio
{
    /// <summary>
    /// All audio streaming is performed by classes that derive from this.
    /// </summary>
    public interface IAudioStream
    {
        /// <summary>
        /// Whether or not the stream properties have been retrieved yet.
        /// </summary>
        bool HasRetrievedProperties { get; }

        /// <summary>
        /// Whether or not the stream can be read in a streaming fashion.
        /// </summary>
        bool IsStreamable { get; }

        /// <summary>
        /// Whether or not the sound is set to stream.
        /// </summary>
        bool IsStreaming { get; set; }

        /// <summary>
        /// The stream's volume.
        /// </summary>
        float Volume { get; set; }

        /// <summary>
        /// The total playback time, measured in seconds.
        /// </summary>
        float Duration { get; }

        /// <summary>
        /// The audio stream's sample rate.
        /// </summary>
        int SampleRate { get; }

        /// <summary>
        /// The audio stream's number of channels.
        /// </summary>
        int Channels { get; }

        /// <summary>
        /// The audio stream's number of bits per sample.
        /// </summary>
        int BitsPerSample { get; }

        /// <summary>
        /// The stream's bitrate.
        /// </summary>
        int BitRate { get; }

        /// <summary>
        /// The total number of bytes in this stream.
        /// </summary>
        int TotalBytes { get; }

        /// <summary>
        /// Where the stream's decoded data is cached on disk.
        /// </summary>
        string PathInCache { get; }

        /// <summary>
        /// The stream's current position.
        /// </summary>
        float StreamPosition { get; }

        /// <summary>
        /// The current position, measured in seconds.
        /// </summary>
        float StreamPositionInSeconds { get; }

        /// <summary>
        /// Whether or not this stream should restart at the end of the stream.
        /// </summary>
        bool IsLooping { get; set; }

        /// <summary>
        /// Reads the values from the audio stream such as Sample Rate, Channels, etc.
        /// </summary>
        Task<bool> RetrieveAudioStreamProperties(string path);

        /// <summary>
        /// Prepares the stream for playback.
        /// </summary>
        Task<bool> PrepareAudioStream(string path, bool destroyCache = false);

        /// <summary>
        /// Reads the data from the stream in chunks until its entirety has been retrieved.
        /// </summary>
        Task<byte[]> FillAudioBuffer();

        /// <summary>
        /// Returns the whole sound as one array. AssetManager copies it into native memory for the
        /// group load.
        /// </summary>
        Task<byte[]> ReadEntireStream();

        /// <summary>
        /// Seek to a position in the track.
        /// </summary>
        void SeekAudioStream(float timeInSeconds);

        /// <summary>
        /// Stops the stream.
        /// </summary>
        void StopStream();

        /// <summary>
        /// Request the internal representation of this sound format.
        /// </summary>
        /// <param name="_pathToSound">Path to the sound on disk.</param>
        void RequestAudioImage(string _pathToSound, AudioImageCallback _result);
    }
}
