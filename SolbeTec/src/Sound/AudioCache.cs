/*
 * Converts sound files with an external ffmpeg process into a cache folder. ConvertAudio makes an
 * Ogg Vorbis copy and returns its path through a task, while ConvertImage draws a waveform picture
 * and reports its path through a callback and the OnImageConversion event. The conversion, purge
 * and path methods first run Init if it has not run yet, which sets the cache folder and the
 * ffmpeg executable path. A cached file is reused only while its write time is later than the
 * source's; otherwise it is deleted and rebuilt. The tasks map lets concurrent requests for the
 * same audio output share one running conversion.
 */
using Core.CoreOS.System;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;
using OperatingSystem = Core.CoreOS.System.OSType;
using Platform = Core.CoreOS.System.Platform;

namespace SolbeTec.Sound
{
    public static class AudioCache
    {
        /// <summary>
        /// Receives the cached picture path, or null when the conversion left no file behind.
        /// </summary>
        public delegate void AudioImageCallback (string imgPath);

        /// <summary>Raised with each picture ConvertImage hands back.</summary>
        public static WeakEvent<AudioImageCallback> OnImageConversion { get; } = new WeakEvent<AudioImageCallback>();

        /// <summary>
        /// Set at the end of Init; the public methods check it so Init runs lazily on first use.
        /// </summary>
        static bool initialised   = false;
        static string ffMpeg;
        static string ffMpegDir;
        static string cacheDir;

        /// <summary>
        /// Maps a cache output path to the task of the ffmpeg run producing it; an entry lives from
        /// just before the process starts until its Exited handler finishes or Start throws.
        /// </summary>
        static Dictionary<string, Task<string>> tasks = new Dictionary<string, Task<string>>();

        public static void Init ()
        {
            // The cache folder comes from the expanded cache-directory macros and is created if
            // missing, so later writes into it can succeed.
            cacheDir = MacroExpansion.Expand(RalvoVel.Combine("${ide_cache_directory}", "${project_cache_directory_name}", "Audio"));
            if (!FileIO.CheckFolderExists(cacheDir))
                FileIO.CreateFolder(cacheDir);

            // Picks the ffmpeg folder per platform; on any other OSType ffMpegDir stays null, and
            // the concatenation below then starts from "/ffmpeg".
            if (Platform.OSType == OperatingSystem.Windows)
                ffMpegDir = SolbeTec.Core.Utils.MacroExpansion.Expand(RalvoVel.Combine("${runtimeLocation}", "bin", "ffmpeg", "windows"));
            else if (Platform.OSType == OperatingSystem.MacOS)
                ffMpegDir = SolbeTec.Core.Utils.MacroExpansion.Expand(RalvoVel.Combine("${runtimeLocation}", "bin", "ffmpeg", "macos"));
            else if (Platform.OSType == OperatingSystem.Linux)
                ffMpegDir = "/usr/bin/";

            string exe = Platform.OSType == OperatingSystem.Windows ? ".exe" : String.Empty;
            // The executable name is appended with a forward slash and, only on Windows, the .exe
            // suffix.
            ffMpeg = FileIO.PlatformSafePath(ffMpegDir + "/ffmpeg" + exe);

            initialised = true;
        }

        /// <summary>
        /// Takes the name RalvoVel.GetFileNameWithoutExtension gives for the source, adds .ogg and
        /// places it under cacheDir, so a source named hit gives hit.ogg; sources yielding the same
        /// name share one cache file and one tasks entry.
        /// </summary>
        static string GetAudioCachePath(string path)
        {
            string fileName = RalvoVel.GetFileNameWithoutExtension(path);
			string outFile  = fileName + ".ogg";
            return RalvoVel.Combine(cacheDir, outFile);
        }

        /// <summary>Where _sound's file is converted to.</summary>
        public static string GetAudioCachePath(GMSound _sound)
        {
            if (!initialised)
                Init();
            return GetAudioCachePath(_sound.GetFullSoundPath());
        }

        /// <summary>
        /// Same naming rule as the audio path but with .tiff, so a source's picture and audio copy
        /// sit side by side in cacheDir.
        /// </summary>
        static string GetImageCachePath(string path)
        {
            string fileName = RalvoVel.GetFileNameWithoutExtension(path);
			string outFile  = fileName + ".tiff";
            return RalvoVel.Combine(cacheDir, outFile);
        }

        public static async Task<string> ConvertAudio(string src, CancellationToken cancellationToken)
        {
            if (!initialised)
                Init();

            string dst      = GetAudioCachePath(src);

            // Not thread-safe but don't need to worry about locking yet.

            if (tasks.TryGetValue(dst, out Task<string> task))
            {
				// A conversion for this output is already running; awaiting its task gives the
				// same path or null it ends with, or rethrows if its start failed.
				Console.WriteLine("Awaiting on another task!");

                return await task;
            }

            // Cache hit only when the output is strictly newer than the source, so equal write
            // times lead to a fresh conversion.
            if (File.Exists(dst) && File.GetLastWriteTime(dst) > File.GetLastWriteTime(src))
                return dst;

            // Removing the old output first means the existence check in the Exited handler can
            // only pass for a file this run wrote.
            PurgeAudio(dst);

            // Normally would use Process.WaitForExitAsync, but this does not allow a fail due to cancellation to occur.
            var tcs = new TaskCompletionSource<string>();
            // Registered before Start so a second caller for the same output awaits this run
            // instead of launching another ffmpeg.
            tasks.Add(dst, tcs.Task);
            Process proc = new Process();
            // Without this the Process never raises Exited and the task would never complete.
            proc.EnableRaisingEvents = true;
            // Declared before the Exited handler so the handler captures the variable and disposes
            // the registration assigned after Start.
            CancellationTokenRegistration registration = default;
            proc.Exited += delegate (object sender, EventArgs e) 
            {
                registration.Dispose();
                // A zero exit code still counts as failure once cancellation was requested, since
                // Kill may have left a partial file.
                bool succeeded = proc.ExitCode == 0 && !cancellationToken.IsCancellationRequested;
                proc.Dispose();

                // Success yields the cache path; any failure deletes the output and completes the
                // task with null rather than an exception.
                if (succeeded && File.Exists(dst) && File.GetLastWriteTime(dst) > File.GetLastWriteTime(src))
                    tcs.SetResult(dst);
                else
                {
                    PurgeAudio(dst);
                    tcs.SetResult(null);
                }

                // Removed only after the result is set, so callers that found the entry are
                // already awaiting the same task.
                tasks.Remove(dst);
            };
            proc.StartInfo = new ProcessStartInfo(ffMpeg, CreateFFMpegAudioArgs(src, dst)) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardInput = true, WindowStyle = ProcessWindowStyle.Hidden };
            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                // If ffmpeg cannot start, the entry is dropped and the exception is set on the
                // task so callers already awaiting it fail too, then it is rethrown to this
                // caller.
                tasks.Remove(dst);
                tcs.SetException(ex);
                proc.Dispose();
                throw;
            }
            // Registered only after Start succeeded; cancelling kills a running ffmpeg, which
            // raises Exited and ends the task with null, and an already cancelled token runs this
            // at once.
            registration = cancellationToken.Register(delegate () 
            {
                if (!proc.HasExited)
                    proc.Kill();
            });

            return await tcs.Task;
        }

        /// <summary>
        /// On a cache hit the event and callback fire at once on the calling thread; otherwise they
        /// fire after ffmpeg exits, and calls are not shared through the tasks map.
        /// </summary>
        public static void ConvertImage(string src, AudioImageCallback callback)
        {
            if (!initialised)
                Init();

            string dst      = GetImageCachePath(src);

            if (File.Exists(dst) && File.GetLastWriteTime(dst) > File.GetLastWriteTime(src))
            {
                OnImageConversion.Throw(dst);
                callback?.Invoke(dst);
                return;
            }

            // Purges by source path, which maps to the same .tiff path as dst.
            PurgeImage(src);

            ProcessStartInfo ffmpegStartInfo = new ProcessStartInfo(ffMpeg, CreateFFMpegImageArgs(src, dst)) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardInput = true, WindowStyle = ProcessWindowStyle.Hidden };
            Process ffMpegProcess            = new Process();
            ffMpegProcess.EnableRaisingEvents = true;
            ffMpegProcess.StartInfo           = ffmpegStartInfo;

            ffMpegProcess.Exited += delegate (object sender, EventArgs e)
            {
                // The notification is handed to WindowManager.OnPostInput.DoOnce rather than run
                // in the exit callback; the picture counts as produced whenever the file exists,
                // whatever the exit code.
                WindowManager.OnPostInput.DoOnce(() =>
                {
                    string path = FileIO.CheckFileExists(dst) ? dst : null;
                    OnImageConversion.Throw(path);
                    callback?.Invoke(path);
                });

                ffMpegProcess.Dispose();
            };
            ffMpegProcess.Start();
        }

        /// <summary>
        /// Takes the source path and removes both its cached audio and its picture.
        /// </summary>
        public static void Purge(string src) 
        {
            PurgeAudio(src);
            PurgeImage(src);
        }

        public static void PurgeAudio(string src) 
        {
            if (!initialised)
                Init();

            string dst = GetAudioCachePath(src);
            if (File.Exists(dst))
                File.Delete(dst);
        }

        public static void PurgeImage(string src)
        {
            if (!initialised)
                Init();

            string dst = GetImageCachePath(src);
            if (File.Exists(dst))
                File.Delete(dst);
        }

        /// <summary>
        /// Wraps value in double quotes following the Windows command-line escaping rules; null
        /// gives an empty quoted string.
        /// </summary>
        static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? String.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Held-back backslashes are doubled plus one before a quote and written as they
                // are before other characters, so a\"b becomes "a\\\"b".
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        static string CreateFFMpegImageArgs(string src, string dst)
        {
            // -y overwrites the output; the filter mixes to mono and draws a 450x150 white
            // waveform with square-root amplitude scaling, and ffmpeg picks the format from dst's
            // .tiff extension.
            string[] args = 
            {
                "-y",
                "-i " + QuoteArgument(src),
                "-filter_complex \"aresample=ochl=mono,showwavespic=s=450x150:colors=#ffffff:scale=sqrt\"",
                QuoteArgument(dst),
            };

            return String.Join(' ', args);
        }

        static string CreateFFMpegAudioArgs(string src, string dst)
        {
            // Encodes to Vorbis at 128 kbit/s and 44100 Hz, resampled to two channels, with
            // logging off and any video stream dropped; -y lets ffmpeg replace an existing file.
            string[] args = 
            {
                "-y",
                "-i " + QuoteArgument(src),
                "-acodec libvorbis",
                "-filter_complex \"aresample=ochl=2c\"",
                "-b:a 128k",
                "-ar 44100",
                "-loglevel quiet",
                "-vn",
                QuoteArgument(dst),
            };

            return String.Join(' ', args);
        }
    }
}
