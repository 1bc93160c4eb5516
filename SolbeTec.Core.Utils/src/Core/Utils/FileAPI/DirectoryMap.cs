using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolbeTec.Core.Utils.FileAPI
{
    /// <summary>
    /// We add an editor timestamp to FileSystemEventArgs to allow testing to create its own timestamps for testing purposes.
    /// In some environments the timestamp can be the same between events, so the test can't order the events by timestamp,
    /// so ordering of the events can get incorrectly ordered in test events queue, when testing events.
    /// </summary>
    class FileEventExArgs : FileSystemEventArgs
    {
        public FileEventExArgs(WatcherChangeTypes changeType, string directory, string name, long _timestamp) : base(changeType, directory, name)
        {
            Timestamp = _timestamp;
        }

        public long Timestamp { get; private set; }
    }

    /// <summary>
    /// Snapshot of one directory, compared with fresh scans to queue created, changed and deleted
    /// events; events accumulate until ClearEvents.
    /// </summary>
    class DirectoryMap
    {
        internal Dictionary<string, FileSystemInfo> DirectoryEntries = new Dictionary<string, FileSystemInfo>();
        internal Dictionary<string, DirectoryMap> SubDirectories = new Dictionary<string, DirectoryMap>();
        private HashSet<string> IgnoredFiles = new HashSet<string>();                               // These files currently won't be watched
        internal List<FileSystemEventArgs> ChangedEvents = new List<FileSystemEventArgs>();         // A list of changed events
        internal List<FileSystemEventArgs> CreatedEvents = new List<FileSystemEventArgs>();         // A list of created events 
        internal List<FileSystemEventArgs> DeletedEvents = new List<FileSystemEventArgs>();         // A list of deleted events
        private bool m_invalidated = false;                                                         // This flag identifies if the map is still active

        // This flag identifies if the map is still active
        internal bool Invalidated
        {
            get => m_invalidated;
            // Setting true also drops the snapshot so a dead map cannot report stale entries.
            set
            {
                m_invalidated = value;
                if (m_invalidated)
                {
                    DirectoryEntries.Clear();
                    SubDirectories.Clear();
                }
            }
        }

        internal string Filter { get; set; }                    // The type of files in this directory to watch for

        internal bool IncludeSubDirectories { get; set; }       // Do we want to include sub-directories in the watcher?
        internal string DirectoryPath { get; set; }             // The directory to watch                                               

        internal bool HasEvents => (ChangedEvents.Count != 0 || CreatedEvents.Count != 0 || DeletedEvents.Count != 0);

        internal DirectoryMap(string _path, string _filter, bool _includeSubDirectories)
        {
            DirectoryPath = _path;
            Filter = _filter;
            IncludeSubDirectories = _includeSubDirectories;

            // Build the directory map
            DirectoryInfo currentFolder = new DirectoryInfo(_path);
            // The filter is applied to directories too, so sub-directories not matching it are
            // never mapped.
            FileSystemInfo[] entries = currentFolder.GetFileSystemInfos(Filter);

            // Fill the list
            foreach (FileSystemInfo entry in entries)
            {
                // Keys are full paths, and every other lookup in this class relies on that.
                DirectoryEntries.Add(entry.FullName, entry);
            }

            if (_includeSubDirectories)
                BuildSubDirectories();
        }

        internal void ClearEvents()
        {
            ChangedEvents.Clear();
            CreatedEvents.Clear();
            DeletedEvents.Clear();
        }

        private void BuildSubDirectories()
        {
            foreach (var kvp in DirectoryEntries)
            {
                FileSystemInfo info = kvp.Value;
                if ((info.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    string fullName = info.FullName;
                    // Recursive: each sub-directory builds its whole tree at construction, which
                    // can be costly for deep folders.
                    SubDirectories.Add(fullName, new DirectoryMap(fullName, Filter, IncludeSubDirectories));
                }
            }
        }

        /// <summary>
        /// Content comparison used to detect renames: every entry must match by name, creation time
        /// and attributes, and files also by length; paths are ignored.
        /// </summary>
        private bool Equals(DirectoryMap _map)
        {
            if (_map.DirectoryEntries.Count != DirectoryEntries.Count)
                return false;

            // Create a copy of the folder dictionary
            Dictionary<string, FileSystemInfo> directoryCopy = new Dictionary<string, FileSystemInfo>(DirectoryEntries);

            // Loop all DirectoryEntries keys
            foreach (var kvp in _map.DirectoryEntries)
            {
                FileSystemInfo info = kvp.Value;
                string toDeleteKey = string.Empty;

                // Loop all new DirectoryEntries keys
                foreach (var copyKvp in directoryCopy)
                {
                    FileSystemInfo copyInfo = copyKvp.Value;
                    if ((copyInfo.Name == info.Name) && (copyInfo.CreationTime == info.CreationTime) && (copyInfo.Attributes == info.Attributes))
                    {
                        // Directories are matched without a length check because only files carry
                        // a length.
                        if (((copyInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory) || ((copyInfo as FileInfo).Length == (info as FileInfo).Length))
                        {
                            toDeleteKey = copyKvp.Key;
                            break;
                        }
                    }
                }

                // Got it, remove it from the dictionary
                if (toDeleteKey != string.Empty)
                    directoryCopy.Remove(toDeleteKey);
            }

            return (directoryCopy.Count == 0);
        }

        /// <summary>
        /// Optionally queues a Deleted event per entry, all with one timestamp, then empties this
        /// map and optionally its children.
        /// </summary>
        internal void Invalidate(bool _generateEvents, bool _invalidateSubDirs)
        {
            if (_generateEvents)
            {
                long timestamp = DateTime.Now.Ticks;
                List<FileSystemEventArgs> events = new List<FileSystemEventArgs>();
                foreach (KeyValuePair<string, FileSystemInfo> kvp in DirectoryEntries)
                {
                    // Generate the delete event
                    string fullName = kvp.Key;
                    events.Add(new FileEventExArgs(WatcherChangeTypes.Deleted, DirectoryPath, Path.GetFileName(fullName), timestamp));
                }

                DeletedEvents.AddRange(events);
            }

            if (_invalidateSubDirs)
            {
                foreach (KeyValuePair<string, DirectoryMap> kvp in SubDirectories)
                {
                    kvp.Value.Invalidate(_generateEvents, _invalidateSubDirs);
                }
            }

            DirectoryEntries.Clear();
            SubDirectories.Clear();
            Invalidated = true;
        }

        internal void Invalidate()
        {
            Invalidate(false, true);
        }

        /// <summary>
        /// Returns null when invalidated or when the directory no longer exists; the caller treats
        /// null as a deleted directory.
        /// </summary>
        internal FileSystemInfo[] ScanDirectory()
        {
            FileSystemInfo[] fileInfo = null;
            if (Invalidated)
                return null;

            try
            {
                DirectoryInfo currentFolder = new DirectoryInfo(DirectoryPath);
                fileInfo = currentFolder.GetFileSystemInfos(Filter);
            }
            catch (DirectoryNotFoundException)
            {
                // We have already been deleted
            }

            return fileInfo;
        }


        /// <summary>
        /// ScanForChanges
        /// </summary>
        /// <remarks>
        /// There are a few important aspects to this funciton.
        /// 
        /// Firstly, we're only really interested in whether a file has changed or not for this API, we don't care how it changed.
        /// So, we only need to record files that either don't exist or are modified after or lastscan date.
        /// 
        /// Secondly, additions and subtractions are easy - if a file wasn't in a previous scan, it has been added and so on.
        /// </remarks>
        internal void ScanForChanges()
        {
            long timestamp = DateTime.Now.Ticks;
            FileSystemInfo[] fileInfo = ScanDirectory();

            // Scan the directory, populating the list of changed, added and removed
            ScanForChanges(fileInfo, timestamp);
        }


        /// <summary>
        /// A null scan invalidates the map and throws once; later calls on the invalidated map just
        /// return.
        /// </summary>
        internal void ScanForChanges(FileSystemInfo[] _fileInfo, long _timestamp)
        {
            if (_fileInfo == null)
            {
                if (!Invalidated)
                {
                    // All changes with the files within this directory are false at this point.  Invalidate all
                    // we can stop scanning this entire directory from here
                    Invalidate();

                    // Also throw a DirectoryNotFound to force the watcher to search for alternatives 
                    throw new DirectoryNotFoundException(DirectoryPath);
                }
                return;
            }

            // Remove all ignored files from the list to scan
            List<FileSystemInfo> fileInfoList = _fileInfo.Where((f) => !IgnoredFiles.Contains(f.FullName)).ToList();

            // Scan for the three type of events.
            // These functions also update the DirectoryEntries with current data too
            bool entriesChanged = false;
            List<FileSystemEventArgs> newChangedEvents = GetChangedEvents(fileInfoList, out entriesChanged);

            // Add these changed events into the change list
            ChangedEvents.AddRange(newChangedEvents);

            // Creation and deletion passes only run when the set of names differs, since they scan
            // the whole entry list.
            if (entriesChanged)
            {
                // DELETIONS FIRST so that we're not picking up any already-existing directory changes for a subsequent creation
                List<FileSystemEventArgs> newDeletionEvents = GetDeletionEvents(fileInfoList, _timestamp);

                // Add these deleted events into the deleted list
                DeletedEvents.AddRange(newDeletionEvents);

                // Now creations
                List<FileSystemEventArgs> newCreationEvents = GetCreationEvents(fileInfoList);

                // Add these created events into the created list
                CreatedEvents.AddRange(newCreationEvents);

                // Update sub-directories
                var newSubDirectoriesCreated = UpdateSubDirectories(newCreationEvents, newDeletionEvents);

                // Add the newly created folders to the list of created events
                CreatedEvents.AddRange(newSubDirectoriesCreated);
            }
        }

        /// <summary>
        /// Adds maps for new folders, moves a deleted folder's map to a new path when contents
        /// match, and drops maps of deleted folders; the returned list is always empty.
        /// </summary>
        private List<FileSystemEventArgs> UpdateSubDirectories(List<FileSystemEventArgs> _creations, List<FileSystemEventArgs> _deletions)
        {
            var newSubDirectoriesEventList = new List<FileSystemEventArgs>();
            if (IncludeSubDirectories)
            {
                // If there haven't been any new folders created, we don't have to bother checking anything
                if ((_creations.Count > 0) || (_deletions.Count > 0))
                {
                    // Update the list of sub-directories, if any new ones have been added
                    // NOTE that the 'Directory.GetDirectories' api can throw an exception when trying to 
                    // determine directories if the safer-policy is enabled, so it is wrapped in a try catch)
                    string[] allDirectories = new string[0];
                    try
                    {
                        allDirectories = Directory.GetDirectories(DirectoryPath);
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }

                    // Figure out which new creations are folders
                    var newSubDirectories = _creations.Where((c) => allDirectories.Contains(c.FullPath)).ToList();
                    var newSubDirectoryMaps = new List<DirectoryMap>();
                    foreach (var s in newSubDirectories)
                    {
                        // Create a map for this sub-directory
                        newSubDirectoryMaps.Add(new DirectoryMap(s.FullPath, Filter, false));
                    }

                    // Check to see if the new folder has already been created before (ie, test for a rename)
                    if ((_creations.Count > 0) && (_deletions.Count > 0))
                    {
                        foreach (var d in _deletions)
                        {
                            // Should always return something
                            DirectoryMap deletedDirMap;
                            if (SubDirectories.TryGetValue(d.FullPath, out deletedDirMap))
                            {
                                // Create a list of the 'newly created' maps from the SubDirectories map cache
                                DirectoryMap matchingDirMap = newSubDirectoryMaps.FirstOrDefault((directoryMap) => directoryMap.Equals(deletedDirMap));
                                if (matchingDirMap != null)
                                {
                                    // OK - we got a match, means this directory (and potentially others) were renamed 
                                    newSubDirectoryMaps.Remove(matchingDirMap);                     // Remove the matching map from the list of new sub-directories
                                    // Remove then re-add because the dictionary key is the path
                                    // and the key changes with the rename.
                                    SubDirectories.Remove(d.FullPath);                              // Remove the 'old-named' directory

                                    // Rename the directory.  This updates the entire tree structure under deletedDirMap, setting paths to match the newly-named directories
                                    deletedDirMap.Rename(matchingDirMap.DirectoryPath);             // Update the directory map
                                    SubDirectories.Add(matchingDirMap.DirectoryPath, deletedDirMap);// Add the re-named path to the sub-directory map
                                }
                            }
                        }
                    }

                    foreach (var d in newSubDirectoryMaps)
                    {
                        // Include sub-directories if it's enabled
                        if (IncludeSubDirectories)
                        {
                            d.IncludeSubDirectories = true;
                            d.BuildSubDirectories();
                        }

                        // This is a potential new sub directory - create a whole new nest to watch from here
                        SubDirectories.Add(d.DirectoryPath, d);
                    }

                    // Check which deleted events pertain to folders
                    var deletedSubDirectories = _deletions.Where((d) => SubDirectories.ContainsKey(d.FullPath));
                    foreach (var d in deletedSubDirectories)
                    {
                        DirectoryMap dirMap;
                        if (SubDirectories.TryGetValue(d.FullPath, out dirMap))
                        {
                            // Got it, invalidate it and remove it from the list of sub-directories
                            dirMap.Invalidate();
                            SubDirectories.Remove(d.FullPath);
                        }
                    }
                }
            }

            return newSubDirectoriesEventList;
        }

        internal void IgnoreFile(string _path, bool _cancelIgnore)
        {
            if (_cancelIgnore)
            {
                IgnoredFiles.Remove(_path);
            }
            else
            {
                IgnoredFiles.Add(_path);
            }
        }

        /// <summary>
        /// Re-keys entries and children under the new path recursively; a same-path rename throws
        /// because removal and re-add would be pointless.
        /// </summary>
        private void Rename(string _newPath)
        {
            if (_newPath == DirectoryPath)
                throw new ArgumentException("New path must not be the same as the old path");

            DirectoryPath = _newPath;

            Dictionary<string, FileSystemInfo> newDirectoryEntries = new Dictionary<string, FileSystemInfo>();
            foreach (KeyValuePair<string, FileSystemInfo> kvp in DirectoryEntries)
            {
                string newFullpath = Path.Combine(_newPath, kvp.Value.Name);
                newDirectoryEntries.Add(newFullpath, kvp.Value);
            }

            DirectoryEntries = newDirectoryEntries;

            // Copy the current SubDirectories Dictionary into a new one so we can modify it during iteration
            foreach (var kvp in new Dictionary<string, DirectoryMap>(SubDirectories))
            {
                string newFullpath = Path.Combine(_newPath, Path.GetFileName(kvp.Key));
                SubDirectories.Remove(kvp.Key);

                kvp.Value.Rename(newFullpath);
                SubDirectories.Add(newFullpath, kvp.Value);
            }
        }

        /// <summary>
        /// Emits Changed when the last write time differs and reports whether any path was added or
        /// removed.
        /// </summary>
        private List<FileSystemEventArgs> GetChangedEvents(List<FileSystemInfo> _currentDirectoryEntries, out bool _entrySetChanged)
        {
            HashSet<string> deleteCandidates = new HashSet<string>(DirectoryEntries.Keys);
            List<FileSystemEventArgs> changedEvents = new List<FileSystemEventArgs>();

            // Loop and determine if any events need to be generated.  By doing this all in one loop, we are minimising IO hits, which on Mac 
            // are quite expensive for a single thread
            foreach (FileSystemInfo info in _currentDirectoryEntries)
            {
                string fullName = info.FullName;

                // First of all, check if this file/directory has been modified or not
                FileSystemInfo currentInfo;
                if (DirectoryEntries.TryGetValue(fullName, out currentInfo))
                {
                    // If so, generate an 'Changed' event
                    if (info.LastWriteTime != currentInfo.LastWriteTime)
                    {
                        // Ok - the last modified times differed 
                        changedEvents.Add(new FileSystemEventArgs(WatcherChangeTypes.Changed, DirectoryPath, currentInfo.Name));

                        DirectoryEntries[fullName] = info;
                    }

                    // We know that it hasn't been deleted, so remove it from the delete candidate tracking
                    deleteCandidates.Remove(currentInfo.FullName);
                }
                else
                {
                    // The directory has new entries, clearly
                    deleteCandidates.Add(info.FullName);
                }
            }

            // Perform final check for structural modifications on directory entries.  This is just
            // to stop us dumping into the findentries method unnecessarily
            _entrySetChanged = deleteCandidates.Count != 0;

            return changedEvents;
        }

        private List<FileSystemEventArgs> GetCreationEvents(List<FileSystemInfo> _currentDirectoryEntries)
        {
            List<FileSystemEventArgs> creationEvents = new List<FileSystemEventArgs>();
            // Must run after GetDeletionEvents so that removed keys cannot hide a new entry at the
            // same path.
            List<FileSystemInfo> newEntries = _currentDirectoryEntries.Where((e) => !DirectoryEntries.ContainsKey(e.FullName)).ToList();

            foreach (FileSystemInfo info in newEntries)
            {
                // Create an event for this
                creationEvents.Add(new FileSystemEventArgs(WatcherChangeTypes.Created, DirectoryPath, info.Name));

                // Add it to out current list of directory entries
                DirectoryEntries[info.FullName] = info;
            }

            return creationEvents;
        }

        private List<FileSystemEventArgs> GetDeletionEvents(List<FileSystemInfo> _currentDirectoryEntries, long _timestamp)
        {
            // Check for deletions.  Deletions imply that the DirectoryEntries collection will be out of date with the current Directory check
            // We can go ahead and loop over those and only check the current directory collection for this file
            List<FileSystemEventArgs> deletionEvents = new List<FileSystemEventArgs>();
            // Linear search per entry makes this quadratic in the directory size.
            List<KeyValuePair<string, FileSystemInfo>> deletedEntries = DirectoryEntries.Where((kvp) => (_currentDirectoryEntries.FirstOrDefault((e) => (e.FullName == kvp.Key)) == null)).ToList();
            foreach (KeyValuePair<string, FileSystemInfo> entry in deletedEntries)
            {
                // Create an event for this
                deletionEvents.Add(new FileEventExArgs(WatcherChangeTypes.Deleted, DirectoryPath, entry.Value.Name, _timestamp));

                // Remove it from our current list of directory entries
                DirectoryEntries.Remove(entry.Key);
            }

            return deletionEvents;
        }
    }
}
