/*
 * Wraps the .NET FileSystemWatcher behind IFolderWatcher. Initialise builds the inner watcher and
 * hooks its five events, and each handler re-raises its event with this wrapper as the sender.
 * Events flow only once EnableRaisingEvents is set to true, and the rescan, suspend, resume and
 * ignore members do nothing.
 */
using System;
using System.IO;

namespace SolbeTec.Core.Utils.FileAPI
{
    class FileSystemFolderWatcher : IFolderWatcher
    {
        /// <summary>
        /// Null until Initialise runs, so Path, EnableRaisingEvents, Terminate and Dispose must
        /// only be used after Initialise.
        /// </summary>
        private FileSystemWatcher Watcher { get; set; }

        public string Path => Watcher.Path;
        /// <summary>
        /// Active mirrors EnableRaisingEvents, so the wrapper counts as active only while the inner
        /// watcher is raising events.
        /// </summary>
        public bool Active => EnableRaisingEvents;
        public bool EnableRaisingEvents
        {
            get => Watcher.EnableRaisingEvents;
            set => Watcher.EnableRaisingEvents = value;
        }
        
        public event FileSystemEventHandler Created;
        public event FileSystemEventHandler Changed;
        public event FileSystemEventHandler Deleted;
        public event RenamedEventHandler Renamed;
        public event ErrorEventHandler Error;

        public event Action<object, EventArgs> OnScanStart;
        public event Action<object, EventArgs> OnScanComplete;

        /// <summary>
        /// The filter uses FileSystemWatcher wildcard syntax, and _notifyFilters decides which
        /// attribute changes raise Changed.
        /// </summary>
        public void Initialise(string _path, string _filter, NotifyFilters _notifyFilters, bool _includeSubDirectories)
        {
            Watcher = new FileSystemWatcher
            {
                Path = _path,
                Filter = _filter,
                NotifyFilter = _notifyFilters,
                IncludeSubdirectories = _includeSubDirectories
            };

            // Add all event types
            Watcher.Created += OnCreated;
            Watcher.Changed += OnChanged;
            Watcher.Deleted += OnDeleted;
            Watcher.Renamed += OnRenamed;
            Watcher.Error += OnError;
        }

        /// <summary>
        /// Terminate only stops events, so the watcher can be re-enabled later; Dispose is what
        /// releases it.
        /// </summary>
        public void Terminate()
        {
            Watcher.EnableRaisingEvents = false;
        }

        public void Tick()
        {
            // The .net Watcher does not have the ability to rescan so do nothing
        }

        public void Dispose()
        {
            Watcher.Dispose();
        }

        public void Suspend(bool _block)
        {
        }

        public void Resume()
        {
        }

        public void IgnoreDirectory(string _path, bool _cancelIgnore)
        {
            // Cannot remove directory
        }

        public void IgnoreFile(string _path, bool _cancelIgnore)
        {
            // Cannot remove files
        }

        public void ScanForChanges(string _dir)
        {
            // Not appliciable
        }

        /// <summary>
        /// Each handler swaps the inner watcher's sender for this wrapper and passes the event args
        /// on unchanged.
        /// </summary>
        private void OnCreated(object _sender, FileSystemEventArgs _e)
        {
            Created?.Invoke(this, _e);
        }

        private void OnChanged(object _sender, FileSystemEventArgs _e)
        {
            Changed?.Invoke(this, _e);
        }

        private void OnDeleted(object _sender, FileSystemEventArgs _e)
        {
            Deleted?.Invoke(this, _e);
        }

        private void OnRenamed(object sender, RenamedEventArgs _e)
        {
            Renamed?.Invoke(this, _e);
        }

        private void OnError(object _sender, ErrorEventArgs _e)
        {
            Error?.Invoke(this, _e);
        }
    }
}
