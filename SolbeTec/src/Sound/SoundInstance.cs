using System;
using System.Threading.Tasks;
using Core.CoreOS.Audio.YYAL;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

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
        private GMSound m_sound;
        private string m_source;

        public WeakEvent<Action> OnConversionStart { get; } = new WeakEvent<Action>();
        public WeakEvent<Action> OnConversionSuccess { get; } = new WeakEvent<Action>();
        public WeakEvent<Action> OnConversionFailure { get; } = new WeakEvent<Action>();
        /// <summary>Raised instead of a conversion when the sound has no file.</summary>
        public WeakEvent<Action> OnConversionEmptyAsset { get; } = new WeakEvent<Action>();
        public WeakEvent<Action> OnAssetChange { get; } = new WeakEvent<Action>();
        public WeakEvent<Action> OnEnableLoop { get; } = new WeakEvent<Action>();
        public WeakEvent<Action> OnDisableLoop { get; } = new WeakEvent<Action>();
        public WeakEvent<Action> OnPlay { get; } = new WeakEvent<Action>();
        public WeakEvent<Action> OnStop { get; } = new WeakEvent<Action>();
        public WeakEvent<Action> OnPause { get; } = new WeakEvent<Action>();
        public WeakEvent<Action> OnUnPause { get; } = new WeakEvent<Action>();

        /// <summary>Set by a holder that renamed the sound's file, to tidy up once the sound stops.</summary>
        public bool PathRenamed { get; set; }

        public SoundInstance(PlaybackConfiguration _config)
        {
            m_config = _config;
            m_instance.Loop = _config.loop;
            m_instance.Gain = _config.gain;
            if (_config.offset > 0)
                Offset = _config.offset;
            if (_config.sound != null)
                SwapAsset(_config.sound);
            else if (!string.IsNullOrEmpty(_config.path))
                _ = LoadAsset(_config.path);
        }

        /// <summary>The converted file the engine plays (null until a conversion succeeds).</summary>
        public string Path { get; private set; }

        private async Task LoadAsset(string _path)
        {
            m_source = _path;
            OnConversionStart.Throw();
            string ogg;
            try
            {
                ogg = await AudioCache.ConvertAudio(_path, System.Threading.CancellationToken.None);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                ogg = null; // no converter to run
            }
            if (_path != m_source)
                return; // swapped meanwhile
            if (ogg == null)
            {
                OnConversionFailure.Throw();
                return;
            }
            YYAL.AssetProperties asset = await YYAL.RegisterAsset(ogg, new OggFileAudioStream(ogg));
            if (!asset.IsValid)
            {
                OnConversionFailure.Throw();
                return;
            }
            m_asset = asset;
            Path = ogg;
            OnConversionSuccess.Throw();
            if (m_state == SoundState.Playing)
                _ = Start();
        }

        /// <summary>Stops the sound and plays _sound's file from now on.</summary>
        public void SwapAsset(GMSound _sound)
        {
            Reset();
            m_sound = _sound;
            string path = _sound?.GetFullSoundPath();
            OnAssetChange.Throw();
            if (string.IsNullOrEmpty(_sound?.soundFile) || string.IsNullOrEmpty(path))
                OnConversionEmptyAsset.Throw();
            else
                _ = LoadAsset(path);
        }

        /// <summary>A property that changes the converted file: the sound is converted again.</summary>
        public void SoundPropertyUpdated(string _property)
        {
            if (m_sound != null)
                SwapAsset(m_sound);
        }

        /// <summary>Stops the sound and lets go of its asset.</summary>
        public void Reset()
        {
            if (m_state != SoundState.Stopped)
                Stop();
            if (m_asset != null)
                YYAL.DeregisterAsset(m_asset);
            m_asset = null;
            m_source = null;
            Path = null;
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
                    OnStop.Throw();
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
            set
            {
                m_instance.Loop = value;
                (value ? OnEnableLoop : OnDisableLoop).Throw();
            }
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
            bool resume = m_state == SoundState.Paused;
            if (resume && m_instance.handle != -1)
                YYAL.AudioResume(m_instance);
            else if (m_instance.handle == -1 && m_asset != null)
                _ = Start();
            m_state = SoundState.Playing;
            (resume ? OnUnPause : OnPlay).Throw();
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
            OnPause.Throw();
        }

        public bool Stop()
        {
            YYAL.AudioStop(m_instance);
            m_instance.handle = -1;
            m_state = SoundState.Stopped;
            OnStop.Throw();
            return true;
        }
    }
}
