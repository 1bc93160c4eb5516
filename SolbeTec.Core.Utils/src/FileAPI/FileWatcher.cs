/*
 * Disk changes under registered directories are collected by per-directory watchers and handed out
 * as one batch of changed and deleted paths on Tick. Watcher callbacks append to shared lists
 * through Record, which skips paths of suspended roots and ignored paths and stamps the time of
 * the last event. Tick releases the batch only after no event has arrived for the configured
 * delay. One lock guards every collection and the timestamp, and directory keys are always
 * normalized full paths, so callers may pass equivalent spellings of a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// Watches the registered directories (and their subdirectories) on disk. Changes are
    /// collected as they arrive and handed out on Tick, once no new change came for the events
    /// delay, as one batch of changed and deleted paths. Paths the program itself is writing can
    /// be ignored for a while (Ignore... / CompleteIgnore...).
    /// </summary>
    public class FileWatcher : IFileWatcher
    {
        private WeakEventStruct<FilesChangedCallback> m_OnFilesChanged = new WeakEventStruct<FilesChangedCallback>();
        /// <summary>
        /// Returned by reference, so handlers registered through the property land on the stored
        /// field itself.
        /// </summary>
        public ref WeakEventStruct<FilesChangedCallback> OnFilesChanged => ref m_OnFilesChanged;

        private WeakEventStruct<WatcherErrorCallback> m_OnDirectoryLost = new WeakEventStruct<WatcherErrorCallback>();
        public ref WeakEventStruct<WatcherErrorCallback> OnDirectoryLost => ref m_OnDirectoryLost;

        private WeakEventStruct<WatcherErrorCallback> m_OnDirectoryReconnected = new WeakEventStruct<WatcherErrorCallback>();
        public ref WeakEventStruct<WatcherErrorCallback> OnDirectoryReconnected => ref m_OnDirectoryReconnected;

        /// <summary>
        /// Guards every collection below and m_lastEvent, which are touched both by watcher
        /// callbacks and by the public methods.
        /// </summary>
        private readonly object m_lock = new object();
        private readonly Dictionary<string, FileSystemFolderWatcher> m_watchers = new Dictionary<string, FileSystemFolderWatcher>();
        /// <summary>
        /// Holds root keys whose events are dropped, not queued, while suspended.
        /// </summary>
        private readonly HashSet<string> m_suspended = new HashSet<string>();
        /// <summary>
        /// Exact normalized paths only: an entry matches that one path and not the files beneath
        /// it.
        /// </summary>
        private readonly HashSet<string> m_ignored = new HashSet<string>();
        /// <summary>
        /// May hold the same path many times; Tick removes duplicates when it hands the batch out.
        /// </summary>
        private readonly List<string> m_changed = new List<string>();
        private readonly List<string> m_deleted = new List<string>();
        /// <summary>
        /// MinValue means the quiet-period test passes for any events recorded before the first
        /// stamp.
        /// </summary>
        private DateTime m_lastEvent = DateTime.MinValue;
        /// <summary>
        /// Quiet period; SetEventsDelayTime replaces it.
        /// </summary>
        private TimeSpan m_delay = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// The native interface argument is not stored.
        /// </summary>
        public FileWatcher(INativeFileAPI _nativeInterface)
        {
        }

        public void SetEventsDelayTime(uint _milliseconds) => m_delay = TimeSpan.FromMilliseconds(_milliseconds);

        public void SetFileWatcherTickRate(int _tickRate)
        {
        }

        /// <summary>
        /// Hands out the batch collected so far once it has been quiet for the delay.
        /// </summary>
        public void Tick(bool _applicationIsBackground)
        {
            string[] changed, deleted;
            lock (m_lock)
            {
                // Every new event restarts the wait: with a 250 ms delay and events at 0, 100 and
                // 200 ms, the first Tick at or after 450 ms hands out the batch.
                if ((m_changed.Count == 0 && m_deleted.Count == 0) || DateTime.UtcNow - m_lastEvent < m_delay)
                    return;
                // Distinct keeps the order of first occurrence; one path can appear in both
                // arrays, e.g. after a delete followed by a re-create.
                changed = m_changed.Distinct().ToArray();
                deleted = m_deleted.Distinct().ToArray();
                m_changed.Clear();
                m_deleted.Clear();
            }
            // Raised after the lock is released, so watcher callbacks are not held up while
            // handlers run.
            OnFilesChanged.Throw(changed, deleted);
        }

        public void Shutdown()
        {
            lock (m_lock)
            {
                foreach (FileSystemFolderWatcher w in m_watchers.Values)
                {
                    // Pending paths and the suspended and ignored sets are kept; only the watchers
                    // are stopped and released.
                    w.Terminate();
                    w.Dispose();
                }
                m_watchers.Clear();
            }
        }

        /// <summary>
        /// Resolves relative paths against the current directory and strips trailing separators, so
        /// "dir/" and "dir" map to one key.
        /// </summary>
        private static string Key(string _path) => Path.GetFullPath(_path).TrimEnd(Path.DirectorySeparatorChar);

        public void RegisterMonitoredDirectory(string _path)
        {
            string key = Key(_path);
            lock (m_lock)
            {
                // Registering a directory twice, or one that does not exist, does nothing and
                // reports nothing.
                if (m_watchers.ContainsKey(key) || !Directory.Exists(key))
                    return;
                var watcher = new FileSystemFolderWatcher();
                // Reports file and directory names, writes and sizes for every file under the key.
                watcher.Initialise(key, "*", NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size, true);
                // Each handler captures its root key, which Record needs for the suspension check.
                watcher.Created += (s, e) => Record(key, e.FullPath, false);
                watcher.Changed += (s, e) => Record(key, e.FullPath, false);
                watcher.Deleted += (s, e) => Record(key, e.FullPath, true);
                // A rename is booked as a deletion of the old path and a change of the new one.
                watcher.Renamed += (s, e) => { Record(key, e.OldFullPath, true); Record(key, e.FullPath, false); };
                // Every watcher error is reported as a lost directory with a zero time span and
                // BufferOverflow, whatever the error was.
                watcher.Error += (s, e) => OnDirectoryLost.Throw(key, TimeSpan.Zero, WatcherError.BufferOverflow);
                // Events are turned on only after all handlers are attached, so none arrive before
                // the wiring is complete.
                watcher.EnableRaisingEvents = true;
                m_watchers[key] = watcher;
            }
        }

        private void Record(string _root, string _path, bool _deleted)
        {
            lock (m_lock)
            {
                // The root is matched as stored, while the reported path is normalized first so it
                // can match the ignored keys.
                if (m_suspended.Contains(_root) || m_ignored.Contains(Key(_path)))
                    return;
                (_deleted ? m_deleted : m_changed).Add(_path);
                // Resets the quiet period that Tick waits out.
                m_lastEvent = DateTime.UtcNow;
            }
        }

        public void SetMonitoredDirectoryActive(string _path, bool _active)
        {
            // An unregistered path is silently skipped.
            lock (m_lock)
                if (m_watchers.TryGetValue(Key(_path), out FileSystemFolderWatcher w))
                    w.EnableRaisingEvents = _active;
        }

        public void SuspendMonitoredDirectory(string _path, bool _block)
        {
            // The key is added even if no watcher is registered for it, and it stays until
            // ResumeMonitoredDirectory removes it.
            lock (m_lock)
                m_suspended.Add(Key(_path));
        }

        public void ResumeMonitoredDirectory(string _path)
        {
            lock (m_lock)
                m_suspended.Remove(Key(_path));
        }

        public void UnregisterMonitoredDirectory(string _path)
        {
            lock (m_lock)
            {
                // Paths already recorded from this directory stay pending and are still handed out
                // on the next Tick.
                if (m_watchers.Remove(Key(_path), out FileSystemFolderWatcher w))
                {
                    w.Terminate();
                    w.Dispose();
                }
            }
        }

        private void Ignore(string _path, bool _ignore)
        {
            lock (m_lock)
            {
                // A set, not a counter: ignoring a path twice and completing once stops ignoring
                // it.
                if (_ignore)
                    m_ignored.Add(Key(_path));
                else
                    m_ignored.Remove(Key(_path));
            }
        }

        /// <summary>
        /// Each Ignore/Complete pair below works on the same set, so the kind of change named in
        /// the method does not affect matching.
        /// </summary>
        public void IgnoreFileChanged(string _path) => Ignore(_path, true);
        public void CompleteIgnoreFileChanged(string _path) => Ignore(_path, false);
        public void IgnoreDirectoryCreated(string _path) => Ignore(_path, true);
        public void CompleteIgnoreDirectoryCreated(string _path) => Ignore(_path, false);
        public void IgnoreFileDeleted(string _path) => Ignore(_path, true);
        public void CompleteIgnoreFileDeleted(string _path) => Ignore(_path, false);
        public void IgnoreDirectoryDeleted(string _path) => Ignore(_path, true);
        public void CompleteIgnoreDirectoryDeleted(string _path) => Ignore(_path, false);
        /// <summary>
        /// Path.Combine returns the second part alone when it is rooted.
        /// </summary>
        public void IgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory) => Ignore(Path.Combine(_parentDirectory, _subDirectory), true);
        public void CancelIgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory) => Ignore(Path.Combine(_parentDirectory, _subDirectory), false);

        public void IgnoreFileChanges(string _parentDirectory, List<string> _files)
        {
            // Every file is joined to the parent and ignored on its own key; a null list throws.
            foreach (string f in _files)
                Ignore(Path.Combine(_parentDirectory, f), true);
        }

        public void CancelIgnoreFileChanges(string _parentDirectory, List<string> _files)
        {
            foreach (string f in _files)
                Ignore(Path.Combine(_parentDirectory, f), false);
        }
    }
}
