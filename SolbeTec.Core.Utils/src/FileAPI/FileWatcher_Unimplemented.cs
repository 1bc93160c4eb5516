/*
 * Stands in as an IFileWatcher where no file-system watching is available. The three event
 * properties can be subscribed to normally, but no code here ever raises them. Every method other
 * than Shutdown throws NotSupportedException, so a caller holding this instance must not register
 * directories, tick, tune timing or set up ignores on it. Teardown code can still call Shutdown
 * without a guard.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// This is a dummy IFileWatcher for platforms which don't have FileSystemWatcher. It
    /// will respond to almost all methods with an exception.
    /// </summary>
    internal class FileWatcher_Unimplemented : IFileWatcher
    {
        /// <summary>
        /// Each event lives in a private field and is handed out by ref, so subscribers add and
        /// remove handlers on the stored field itself rather than on a copy returned by a getter.
        /// </summary>
        private WeakEventStruct<FilesChangedCallback>	m_OnFilesChanged = new WeakEventStruct<FilesChangedCallback>();
        public ref WeakEventStruct<FilesChangedCallback> OnFilesChanged => ref m_OnFilesChanged;

        // nobody is ever going to call our events, but we have to spec it anyway
        private WeakEventStruct<WatcherErrorCallback>	m_OnDirectoryLost = new WeakEventStruct<WatcherErrorCallback>();
        public ref WeakEventStruct<WatcherErrorCallback> OnDirectoryLost => ref m_OnDirectoryLost;

        private WeakEventStruct<WatcherErrorCallback>	m_OnDirectoryReconnected = new WeakEventStruct<WatcherErrorCallback>();
        public ref WeakEventStruct<WatcherErrorCallback> OnDirectoryReconnected => ref m_OnDirectoryReconnected;

        /// <summary>
        /// Delay and tick-rate tuning throw instead of silently accepting a value, so a caller
        /// configuring this watcher learns at once that nothing will be monitored.
        /// </summary>
        public void  SetEventsDelayTime(uint _milliseconds)
        {
            throw new NotSupportedException();
        }

        public void  SetFileWatcherTickRate(int _tickRate)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Tick throws as well, so a per-frame update loop must not drive this watcher.
        /// </summary>
        public void  Tick(bool _applicationIsBackground)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Shutdown is the only method that completes normally, and it leaves the event fields
        /// untouched.
        /// </summary>
        public void  Shutdown()
        {
        }

        /// <summary>
        /// Every directory registration and lifecycle call, from registering through suspending and
        /// resuming to unregistering, throws whatever path is given, including null or empty.
        /// </summary>
        public void  RegisterMonitoredDirectory(string _path)
        {
            throw new NotSupportedException();
        }

        public void  SetMonitoredDirectoryActive(string _path, bool _active)
        {
            throw new NotSupportedException();
        }

        public void  SuspendMonitoredDirectory(string _path, bool _block)
        {
            throw new NotSupportedException();
        }

        public void  ResumeMonitoredDirectory(string _path)
        {
            throw new NotSupportedException();
        }

        public void  UnregisterMonitoredDirectory(string _path)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The ignore calls and their Complete counterparts come in pairs, but here both halves
        /// throw, so there is no pending ignore state to keep balanced.
        /// </summary>
        public void  IgnoreFileChanged(string _path)
        {
            throw new NotSupportedException();
        }

        public void  CompleteIgnoreFileChanged(string _path)
        {
            throw new NotSupportedException();
        }

        public void  IgnoreDirectoryCreated(string _path)
        {
            throw new NotSupportedException();
        }

        public void  CompleteIgnoreDirectoryCreated(string _path)
        {
            throw new NotSupportedException();
        }

        public void  IgnoreFileDeleted(string _path)
        {
            throw new NotSupportedException();
        }

        public void  CompleteIgnoreFileDeleted(string _path)
        {
            throw new NotSupportedException();
        }

        public void  IgnoreDirectoryDeleted(string _path)
        {
            throw new NotSupportedException();
        }

        public void  CompleteIgnoreDirectoryDeleted(string _path)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The sub-directory and file-list ignore calls, and their cancels, throw before reading
        /// either argument, so a null list makes no difference.
        /// </summary>
        public void  IgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory)
        {
            throw new NotSupportedException();
        }

        public void  CancelIgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory)
        {
            throw new NotSupportedException();
        }

        public void  IgnoreFileChanges(string _parentDirectory, List<string> _files)
        {
            throw new NotSupportedException();
        }

        public void  CancelIgnoreFileChanges(string _parentDirectory, List<string> _files)
        {
            throw new NotSupportedException();
        }
    }
}
