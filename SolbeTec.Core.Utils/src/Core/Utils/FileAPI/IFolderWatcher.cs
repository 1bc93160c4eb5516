using System;
using System.IO;

namespace SolbeTec.Core.Utils.FileAPI
{
    /// <summary>
    /// Watches for file changes and passes to the next layer up
    /// </summary>
    internal interface IFolderWatcher
    {
        /// <summary>
        /// Path is the root passed to Initialise.
        /// </summary>
        string Path { get; }

        // whether this watcher is active
        bool EnableRaisingEvents { get; set; }
        /// <summary>
        /// Active reports whether the watcher is running, which is separate from whether it raises
        /// events.
        /// </summary>
        bool Active { get; }

        /// <summary>
        /// Must be called before Tick or any event fires; Terminate undoes it.
        /// </summary>
        void Initialise(string _path, string _filter, NotifyFilters _notifyFilters, bool _includeSubDirectories);
        void Terminate();

        /// <summary>
        /// Processes data via whichever threading method implementers choose, should contain any relevant event calls
        /// </summary>
        void Tick();
        void Dispose();

        /// <summary>
        /// Suspend halts reporting while Resume restarts it; the _block flag is passed through for
        /// implementers to act on.
        /// </summary>
        void Suspend(bool _block);
        void Resume();

        /// <summary>
        /// Passing true for _cancelIgnore lifts an ignore set earlier for the same path.
        /// </summary>
        void IgnoreDirectory(string _path, bool _cancelIgnore = false);
        void IgnoreFile(string _path, bool _cancelIgnore = false);
        /// <summary>
        /// Rescans a path to pick up changes made while events were not being reported.
        /// </summary>
        void ScanForChanges(string _path);

        // events
        event FileSystemEventHandler Created;
        event FileSystemEventHandler Changed;
        event FileSystemEventHandler Deleted;
        event RenamedEventHandler Renamed;
        event ErrorEventHandler Error;
        event Action<object, EventArgs> OnScanStart;
        event Action<object, EventArgs> OnScanComplete;
    }
}
