/*
 * Defines one playable sound: its file path, playback state, volume and looping flag, with Play,
 * Stop, Pause and Seek controls and a notification for each playback and path change.
 */
using SolbeTec.Core.Utils;
using System.ComponentModel;

namespace SolbeTec.Plugins.SoundEditor
{
    public interface ISoundInstance
    {
        public enum SoundState
        {
            /// <summary>
            /// As the first member, None is the value of default(SoundState), so an uninitialised
            /// state reads as None, not Stopped.
            /// </summary>
            None,
            Stopped,
            Playing,
            Paused
        }

        event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each event is a get-only property, so callers subscribe through the returned object and
        /// cannot replace it.
        /// </summary>
        WeakEvent<StartPlay> OnStartPlay { get; }
        WeakEvent<StopPlay> OnStopPlay { get; }
        WeakEvent<PausePlay> OnPause { get; }
        WeakEvent<UnPausePlay> OnUnPause { get; }
        WeakEvent<StartLoop> OnStartLoop { get; }
        WeakEvent<StopLoop> OnStopLoop { get; }
        WeakEvent<SoundPathUpdate> OnSoundPathUpdated { get; }
        bool PathRenamed { get; set; }
        string PathToSound { get; set; }
        bool IsSoundReadyToPlay { get; }
        SoundState State { get; }
        float Volume { get; set; }
        bool IsLooping { get; set; }

        void Play();
        bool Stop();
        bool Pause();
        /// <summary>
        /// Seeks to a location in the current currently playing sound.
        /// </summary>
        /// <param name="seconds">The location to seek to, in seconds.</param>
        void Seek(float seconds);

        /// <summary>
        /// These delegates take no arguments, so a handler reads State or PathToSound from the
        /// instance to learn what changed.
        /// </summary>
        public delegate void PausePlay();
        public delegate void SoundPathUpdate();
        public delegate void StartLoop();
        public delegate void StartPlay();
        public delegate void StopLoop();
        public delegate void StopPlay();
        public delegate void UnPausePlay();
    }
}
