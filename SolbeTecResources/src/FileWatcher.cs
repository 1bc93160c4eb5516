/*
 * Turns FileSystemWatcher callbacks, which arrive on watcher threads, into events raised on
 * whichever thread calls Tick. The handlers attached in Start only enqueue WatcherEvent records
 * under a lock on WatcherEvents. Tick moves those records to TickEvents and dispatches them,
 * dropping paths ending in ".new" and merging a delete that is directly followed by a create. An
 * initial scan instead raises OnFileCreated synchronously inside Start, so handlers must be
 * subscribed before Start is called. Stop disposes the watcher, but events already queued remain
 * and are delivered by later Tick calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolbeTec.Resources
{
    public class FileWatcher
    {
        public delegate void FileCreatedDelegate(string _path);

        public delegate void FileModifiedDelegate(string _path);

        public delegate void FileRenamedDelegate(string _from, string _to);

        public delegate void FileDeletedDelegate(string _path);

        public delegate void FileErrorDelagate(string _message);

        public event FileCreatedDelegate OnFileCreated;

        public event FileModifiedDelegate OnFileModified;

        public event FileRenamedDelegate OnFileRenamed;

        public event FileDeletedDelegate OnFileDeleted;

        public event FileErrorDelagate OnFileError;

        /// <summary>
        /// Null until Start and again after Stop; Start disposes any previous instance before
        /// creating a new one.
        /// </summary>
        private FileSystemWatcher mFileWatcher;

        public void Start(string _path, bool _initialScan = false)
        {
            mWatchedPath = _path;
            if (mFileWatcher != null)
            {
                Stop();
            }

            mFileWatcher = new FileSystemWatcher(mWatchedPath);
            // Runs on a watcher thread, so it only records the full path under the queue lock; no
            // subscriber code runs here.
            mFileWatcher.Created += (_o, _e) =>
            {
                lock (WatcherEvents)
                {
                    WatcherEvents.Enqueue(new WatcherEvent(WatcherEvent.EventType.Created,
                        new() { { "path", _e.FullPath } }));
                }
            };
            mFileWatcher.Changed += (_o, _e) =>
            {
                lock (WatcherEvents)
                {
                    WatcherEvents.Enqueue(new WatcherEvent(WatcherEvent.EventType.Modified,
                        new() { { "path", _e.FullPath } }));
                }
            };
            mFileWatcher.Deleted += (_o, _e) =>
            {
                lock (WatcherEvents)
                {
                    WatcherEvents.Enqueue(new WatcherEvent(WatcherEvent.EventType.Deleted,
                        new() { { "path", _e.FullPath } }));
                }
            };
            // A rename keeps both full paths, under the keys "from" and "to".
            mFileWatcher.Renamed += (_o, _e) =>
            {
                lock (WatcherEvents)
                {
                    WatcherEvents.Enqueue(new WatcherEvent(WatcherEvent.EventType.Renamed,
                        new() { { "from", _e.OldFullPath }, { "to", _e.FullPath } }));
                }
            };
            // Only the exception message is kept, and Tick passes it to OnFileError.
            mFileWatcher.Error += (_o, _e) =>
            {
                lock (WatcherEvents)
                {
                    WatcherEvents.Enqueue(new WatcherEvent(WatcherEvent.EventType.Error,
                        new() { { "message", _e.GetException().Message } }));
                }
            };

            // Raising is enabled only after all handlers are attached, so no callback can fire
            // before they exist.
            mFileWatcher.IncludeSubdirectories = true;
            mFileWatcher.EnableRaisingEvents = true;

            // The scan starts after watching has begun. A file created during the scan can
            // therefore be reported both by the scan and later by Tick.
            if (_initialScan)
            {
                var l_Dir = new DirectoryInfo(mWatchedPath);
                DoDirectoryScan(l_Dir);
            }
        }

        /// <summary>
        /// Each call drains everything queued so far; events that arrive during dispatch wait for
        /// the next call. Handlers run on the calling thread while the TickEvents lock is held.
        /// </summary>
        public void Tick()
        {
            lock (WatcherEvents)
            {
                // Moving events into a second queue keeps the WatcherEvents lock short, so watcher
                // threads are not blocked while subscribers run.
                while (0 < WatcherEvents.Count)
                {
                    TickEvents.Enqueue(WatcherEvents.Dequeue());
                }
            }

            lock (TickEvents)
            {
                while (0 < TickEvents.Count)
                {
                    var evt = TickEvents.Dequeue();

                    switch (evt.mType)
                    {
                        case WatcherEvent.EventType.Created:
                            if (!evt.mData["path"].EndsWith(".new")) // *NIX tmp file from "save as.."
                            {
                                OnFileCreated?.Invoke(evt.mData["path"]);
                            }

                            break;
                        case WatcherEvent.EventType.Modified:
                            if (!evt.mData["path"].EndsWith(".new")) // *NIX tmp file from "save as.."
                            {
                                OnFileModified?.Invoke(evt.mData["path"]);
                            }

                            break;
                        case WatcherEvent.EventType.Deleted:
                            // Only the very next queued event is checked. For example, Deleted
                            // a.txt then Created a.txt gives one OnFileModified(a.txt), while
                            // Deleted a.txt then Created b.txt gives OnFileRenamed(a.txt, b.txt).
                            // The pair is consumed either way, and the ".new" filter is not
                            // applied to it.
                            if (0 < TickEvents.Count && TickEvents.Peek().mType == WatcherEvent.EventType.Created)
                            {
                                // A delete followed by a create is a *NIX type save when the paths match, else a rename
                                var l_NextEvt = TickEvents.Dequeue();
                                if (evt.mData["path"] == l_NextEvt.mData["path"])
                                {
                                    OnFileModified?.Invoke(evt.mData["path"]);
                                }
                                else
                                {
                                    OnFileRenamed?.Invoke(evt.mData["path"], l_NextEvt.mData["path"]);
                                }
                            }
                            else if (!evt.mData["path"].EndsWith(".new")) // *NIX tmp file from "save as.."
                            {
                                OnFileDeleted?.Invoke(evt.mData["path"]);
                            }

                            break;
                        case WatcherEvent.EventType.Renamed:
                            // A rename is dropped if either side ends in ".new", so renaming x.new
                            // onto x raises nothing here.
                            if (!evt.mData["from"].EndsWith(".new") && !evt.mData["to"].EndsWith(".new")
                            ) // *NIX tmp file from "save as.."
                            {
                                OnFileRenamed?.Invoke(evt.mData["from"], evt.mData["to"]);
                            }

                            break;
                        case WatcherEvent.EventType.Error:
                            OnFileError?.Invoke(evt.mData["message"]);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once when no watcher is running. Events already queued are not discarded.
        /// </summary>
        public void Stop()
        {
            if (mFileWatcher == null)
            {
                return;
            }

            // Kill watcher and stop watching
            mFileWatcher.EnableRaisingEvents = false;
            mFileWatcher.Dispose();
            mFileWatcher = null;
        }

        private string mWatchedPath = string.Empty;

        /// <summary>
        /// Filled from watcher threads; every access, including the drain in Tick, happens under a
        /// lock on this queue.
        /// </summary>
        private readonly Queue<WatcherEvent> WatcherEvents = new();

        /// <summary>
        /// Holds the events moved out of WatcherEvents for the current Tick.
        /// </summary>
        private readonly Queue<WatcherEvent> TickEvents = new();

        /// <summary>
        /// The keys in mData depend on mType: "path" for Created, Modified and Deleted, "from" and
        /// "to" for Renamed, and "message" for Error.
        /// </summary>
        private class WatcherEvent
        {
            public enum EventType
            {
                Created,
                Modified,
                Renamed,
                Deleted,
                Error,
            }

            public EventType mType;

            public Dictionary<string, string> mData;

            public WatcherEvent(EventType _type, Dictionary<string, string> _data)
            {
                mType = _type;
                mData = _data;
            }
        }

        /// <summary>
        /// Recurses into subdirectories before listing this directory's files, so deeper files are
        /// reported first, and directories themselves are never reported. When nothing is
        /// subscribed, no files are reported, but the recursion still walks the whole tree.
        /// </summary>
        private void DoDirectoryScan(DirectoryInfo _dir)
        {
            foreach (var l_Dir in _dir.GetDirectories())
            {
                DoDirectoryScan(l_Dir);
            }

            if (OnFileCreated == null)
            {
                return;
            }

            foreach (var l_File in _dir.GetFiles())
            {
                OnFileCreated(l_File.FullName);
            }
        }
    }
}
