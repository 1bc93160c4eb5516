/*
 * Mixes any number of attached audio streams into one SDL output device. The device is opened
 * lazily on the first attach, and SDL then runs the callback on its own audio thread, which pulls
 * a buffer from each streaming stream, mixes it at that stream's volume and copies the result out.
 * Detaching is deferred: the caller queues the stream, the callback stops and removes it after its
 * next mix, and DetachStream polls until it is gone. padLock is taken around every change to the
 * two lists.
 */
using SDL2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static SDL2.SDL;

namespace Core.CoreOS.Audio
{
    public sealed class SDL2AudioDevice : IAudioDevice
    {
        private readonly List<IAudioStream> streams;
        private readonly List<IAudioStream> toRemove;
        private readonly object padLock = new();

        private uint deviceId;
        private SDL_AudioSpec spec;

        /// <summary>
        /// Kept in a field so the delegate handed to native SDL stays reachable while the device is
        /// open.
        /// </summary>
        private readonly SDL_AudioCallback deviceAudioCallback;

        private readonly string deviceName;
        public string FriendlyName => deviceName ?? "Default";

        public SDL2AudioDevice(string deviceName)
        {
            this.deviceName = deviceName;
            
            streams = new List<IAudioStream>();
            toRemove = new List<IAudioStream>();
            deviceAudioCallback = DeviceAudioCallback;
        }

        public bool AttachStream(IAudioStream stream)
        {
            lock (padLock)
            {
                // If opening fails, deviceId stays 0 and the next attach tries again.
                AquireDeviceIfRequired();
                streams.Add(stream);
            }

            return true;
        }

        public async Task DetachStream(IAudioStream stream)
        {
            lock (padLock)
            {
                toRemove.Add(stream);
            }

            await Task.Delay(1);

            // Wait until audio thread removes stream
            while (true)
            {
                lock (padLock)
                {
                    if (!streams.Contains(stream))
                    {
                        break;
                    }
                }
                await Task.Delay(1);
            }

            await Task.Delay(23); // V.Loud Beep
        }

        public void Close()
        {
            lock (padLock)
            {
                streams.Clear();
            }
            ReleaseDevice();
        }

        private void AquireDeviceIfRequired()
        {
            if (deviceId != 0)
                return;

            var wantedSpec = new SDL_AudioSpec()
            {
                freq = 44100,
                format = GetAudioFormat(16),
                channels = 2,
                samples = 1024,
                callback = deviceAudioCallback
            };

            // Open device and automatically start playback

            deviceId = SDL_OpenAudioDevice(deviceName, 0, ref wantedSpec, out spec, 0);
            // SDL opens devices paused, so playback and callbacks start only after unpausing.
            if (deviceId != 0)
            {
                SDL_PauseAudioDevice(deviceId, 0);
            }
        }

        private void ReleaseDevice()
        {
            if (deviceId != 0)
            {
                SDL_CloseAudioDevice(deviceId);
                spec.callback = null;
                deviceId = 0;
            }
        }

        private void DeviceAudioCallback(nint userData, nint outStream, int length)
        {
            // Callback from audio thread - fill length and copy to outStream

            byte[] outBuffer = new byte[length];

            foreach (IAudioStream inStream in streams.ToList())
            {
                if (inStream.IsStreaming)
                {
                    // Blocks the audio thread until the stream's buffer is ready.
                    byte[]? inBuffer = inStream.FillAudioBuffer().GetAwaiter().GetResult();
                    if (inBuffer != null)
                    {
                        // Scales a 0-to-1 volume to SDL's range: 0.5 × 128 gives 64.
                        SDL_MixAudioFormat(outBuffer, inBuffer, spec.format, (uint)length, (int)(inStream.Volume * SDL_MIX_MAXVOLUME));
                    }
                }
            }

            global::System.Runtime.InteropServices.Marshal.Copy(outBuffer, 0, outStream, length);

            // Removal runs after the mix, so a stream queued mid-callback is still heard in this
            // buffer.
            lock (padLock)
            {
                foreach (IAudioStream stream in toRemove)
                {
                    stream.StopStream();
                    streams.Remove(stream);
                }
                toRemove.Clear();
            }
        }

        /// <summary>
        /// Unknown sizes fall back to signed 16-bit little-endian.
        /// </summary>
        private static ushort GetAudioFormat(int bitsPerSample)
        {
            return bitsPerSample switch
            {
                8 => AUDIO_U8,
                16 => AUDIO_S16SYS,
                32 => AUDIO_F32SYS,
                _ => AUDIO_S16
            };
        }
    }
}
