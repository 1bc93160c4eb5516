using System.Threading.Tasks;
using Core.CoreOS.Audio.YYAL;

namespace SolbeTec.Sound
{
    /// <summary>
    /// One playing (or ready to play) copy of a sound, through the audio engine: the sound file is
    /// converted into the audio cache, registered as an engine asset, and played as an engine
    /// instance with the configuration's loop, gain, pitch and emitter. Play before the asset is
    /// ready starts it as soon as it is.
    /// </summary>
    public class SoundInstance
    {
        /// <summary>
        /// None precedes Stopped, so a default-initialized state reads as None.
        /// </summary>
        public enum SoundState
        {
            None,
            Stopped,
            Playing,
            Paused
        }

        private readonly PlaybackConfiguration m_config;
        private readonly YYAL.InstanceProperties m_instance = new YYAL.InstanceProperties();
        private YYAL.AssetProperties m_asset;
        private SoundState m_state = SoundState.Stopped;
        private bool m_starting;
        private float m_offset;

        public SoundInstance(PlaybackConfiguration _config)
        {
            m_config = _config;
            m_instance.Loop = _config.loop;
            m_instance.Gain = _config.gain;
            if (_config.offset > 0)
                Offset = _config.offset;
            if (!string.IsNullOrEmpty(_config.path))
                _ = LoadAsset(_config.path);
        }

        private async Task LoadAsset(string _path)
        {
            string ogg = await AudioCache.ConvertAudio(_path, System.Threading.CancellationToken.None);
            if (ogg == null)
                return;
            YYAL.AssetProperties asset = await YYAL.RegisterAsset(ogg, new OggFileAudioStream(ogg));
            if (!asset.IsValid)
                return;
            m_asset = asset;
            if (m_state == SoundState.Playing)
                _ = Start();
        }

        /// <summary>
        /// Stopped once the engine reports the instance finished.
        /// </summary>
        public SoundState State
        {
            get
            {
                if (m_state == SoundState.Playing && m_instance.handle != -1 && YYAL.InstanceDidStop(m_instance))
                {
                    m_instance.handle = -1;
                    m_state = SoundState.Stopped;
                }
                return m_state;
            }
        }

        /// <summary>The sound's length in seconds (0 until its asset is ready).</summary>
        public float Duration => m_asset?.Duration ?? 0;

        /// <summary>Where in the sound (in seconds) playback is, or starts from.</summary>
        public float Offset
        {
            get => m_instance.handle != -1 ? m_instance.PlaybackPosition : m_offset;
            set
            {
                m_offset = value;
                m_instance.PlaybackPosition = value;
            }
        }

        /// <summary>Whether the sound starts again at its end (taken at once by a playing sound).</summary>
        public bool Loop
        {
            get => m_instance.Loop;
            set => m_instance.Loop = value;
        }

        public float Gain
        {
            get => m_instance.Gain;
            set => m_instance.Gain = value;
        }

        /// <summary>The engine's handle of the sound's asset, -1 until it is ready.</summary>
        public int AssetHandle => m_asset?.handle ?? -1;

        public void Play()
        {
            if (m_state == SoundState.Paused && m_instance.handle != -1)
                YYAL.AudioResume(m_instance);
            else if (m_instance.handle == -1 && m_asset != null)
                _ = Start();
            m_state = SoundState.Playing;
        }

        private async Task Start()
        {
            if (m_starting)
                return;
            m_starting = true;
            int handle = await YYAL.AudioPlay(m_asset, m_instance, m_config.emitterHandle);
            m_starting = false;
            m_instance.handle = handle;
            // Stopped or paused while the engine was starting it.
            if (m_state == SoundState.Stopped)
                YYAL.AudioStop(m_instance);
            else if (m_state == SoundState.Paused)
                YYAL.AudioPause(m_instance);
        }

        public void Pause()
        {
            YYAL.AudioPause(m_instance);
            m_state = SoundState.Paused;
        }

        public bool Stop()
        {
            YYAL.AudioStop(m_instance);
            m_instance.handle = -1;
            m_state = SoundState.Stopped;
            return true;
        }
    }
}
