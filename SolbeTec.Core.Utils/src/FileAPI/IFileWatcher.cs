/*
 * Declares the watcher that reports file-system changes through weak events: lists of changed and
 * deleted paths, and directories lost or reconnected. Callers register monitored directories and
 * can deactivate, suspend, resume or unregister them. Each Ignore call has a matching Complete or
 * Cancel call, so the events that the caller's own file operations would raise can be muted.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.FileAPI
{
    public interface IFileWatcher
    {
        ref WeakEventStruct<FilesChangedCallback> OnFilesChanged { get; }
        /// <summary>
        /// Lost and reconnected share WatcherErrorCallback, which carries the directory, how long
        /// it has been out, and a WatcherError reason.
        /// </summary>
        ref WeakEventStruct<WatcherErrorCallback> OnDirectoryLost { get; }
        ref WeakEventStruct<WatcherErrorCallback> OnDirectoryReconnected { get; }

        //general operation
        void SetEventsDelayTime(uint _milliseconds);
        /// <summary>
        /// The tick rate is a signed int, while the event delay above is unsigned milliseconds.
        /// </summary>
        void SetFileWatcherTickRate(int _tickRate);

        /// <param name="_applicationIsBackground">AS SOON AS THE APPLICATION IS A BACKGROUND APP, THIS TICK SLOWS TO 1/3s</param>
        void Tick(bool _applicationIsBackground);

        void Shutdown();

        // watchers
        void RegisterMonitoredDirectory(string _path);
        void SetMonitoredDirectoryActive(string _path, bool _active);
        /// <summary>
        /// Takes a block flag; ResumeMonitoredDirectory is the counterpart that ends the
        /// suspension.
        /// </summary>
        void SuspendMonitoredDirectory(string _path, bool _block);
        void ResumeMonitoredDirectory(string _path);
        void UnregisterMonitoredDirectory(string _path);

        // ignore events caused by file system interactions
        void IgnoreFileChanged(string _path);
        void CompleteIgnoreFileChanged(string _path);

        void IgnoreDirectoryCreated(string _path);
        void CompleteIgnoreDirectoryCreated(string _path);

        void IgnoreFileDeleted(string _path);
        void CompleteIgnoreFileDeleted(string _path);

        void IgnoreDirectoryDeleted(string _path);
        void CompleteIgnoreDirectoryDeleted(string _path);

        /// <summary>
        /// Ignores changes under one subdirectory of a monitored parent until
        /// CancelIgnoreSubDirectoryChanges is called with the same pair.
        /// </summary>
        void IgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory);
        void CancelIgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory);

        void IgnoreFileChanges(string _parentDirectory, List<string> _files);
        void CancelIgnoreFileChanges(string _parentDirectory, List<string> _files);
    }
}
