/*
 * Keeps a project's included-file list in step with the files under its datafiles folder. A
 * FileSystemWatcher raises events on its own threads, and its handlers only enqueue WatcherEvent
 * records under a lock. Tick runs as an IDE command registered when a project loads; it moves
 * those records to a second queue and applies at most 100 per call on the calling thread. Applying
 * an event updates mFileRefs (normalised full path to GMIncludedFile), edits the project's
 * resources and raises the created, modified or deleted events. The watcher starts on the first
 * save after load, or on a Tick with nothing pending, and starting it rescans the folder first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.MiscPlugins
{
    public static class IncludedFilesWatcher
    {
        /// <summary>
        /// Null whenever watching is stopped; StartFileWatcher and Tick test for null to decide
        /// whether to create one.
        /// </summary>
        private static FileSystemWatcher mFileWatcher = null;
        /// <summary>
        /// Keyed by the FileIO.ResourceReferencePath form of the full path; every lookup normalises
        /// its path the same way first, so both sides must match for TryGetValue to hit.
        /// </summary>
        private static Dictionary<string, GMIncludedFile> mFileRefs = new Dictionary<string, GMIncludedFile>();
        /// <summary>
        /// Set by OnProjectLoaded; the create and rename handlers get relative paths by cutting
        /// mProjectPath.Length + 1 characters off a full path, so they rely on event paths lying
        /// under this directory.
        /// </summary>
        private static string mProjectPath = string.Empty;
        private static string mDataFilePath = string.Empty;

        private static ILostFilesHandler lostFilesHandler = new LostFilesHandler();

        /// <summary>
        /// mData keys depend on the type: Created, Modified and Deleted carry "path", Renamed
        /// carries "from" and "to", and Error carries "message"; Tick reads exactly these keys.
        /// </summary>
        public class WatcherEvent
        {
            public enum EventType
            {
                Created,
                Modified,
                Renamed,
                Deleted,
                Error
            }

            public EventType mType;
            public Dictionary<string, string> mData;

            public WatcherEvent( EventType _type, Dictionary<string, string> _data )
            {
                mType = _type;
                mData = _data;
            }
        }

        // need these queues as we'll receive file change notifications all over the place, but we want to handle them inline
        public static Queue<WatcherEvent> WatcherEvents = new Queue<WatcherEvent>();
        /// <summary>
        /// Only Tick touches this queue, so it needs no lock; events left over after the 100-event
        /// cap stay here for the next Tick.
        /// </summary>
        public static Queue<WatcherEvent> TickEvents = new Queue<WatcherEvent>();

        /// <summary>
        /// Set when a project loads so that the first successful save starts the watcher; cleared
        /// there so later saves don't.
        /// </summary>
        private static bool mInitialSave = false;

        private static object mInitialCheckLock = new object();
        /// <summary>
        /// Counts files from the initial directory scan whose asynchronous existence check hasn't
        /// returned yet; the callback that brings it to zero raises the created event.
        /// </summary>
        private static int mInitialCheckCount = 0;

        /// <summary>
        /// Handle returned by Command.add, kept so OnProjectClosed can remove the tick command.
        /// </summary>
        private static long mIdeTickCmd;

        public delegate void IncludedFileCreatedDelegate( GMIncludedFile _id );
        public delegate void IncludedFileModifiedDelegate( GMIncludedFile _id );
        public delegate void IncludedFileDeletedDelegate( GMIncludedFile _id );

        public static event IncludedFileCreatedDelegate OnIncludedFileCreated;
        public static event IncludedFileModifiedDelegate OnIncludedFileModified;
        public static event IncludedFileDeletedDelegate OnIncludedFileDeleted;

        public static void Initialise()
        {
            IDE.OnProjectLoaded.DoEveryTime( OnProjectLoaded );
            IDE.OnProjectClosed.DoEveryTime( OnProjectClosed );
            IDE.OnProjectSaved.DoEveryTime((_success, _e) => OnProjectSaved(_success));
        }

        public static void OnProjectLoaded()
        {
            if( ProjectInfo.Current == null )
            {
                return;
            }

            // pathToYYP names the project file, so its directory is the project root and datafiles
            // sits beside it.
            mProjectPath = RalvoVel.GetDirectoryName( ProjectInfo.Current.pathToYYP );
            mDataFilePath = RalvoVel.Combine( mProjectPath, "datafiles" );

            // A reload without a close would otherwise leave the previous project's watcher
            // running.
            if( mFileWatcher != null )
            {
                StopCurrentFileWatcher();
            }

            // A fresh dictionary, so no entry from a previous project survives.
            mFileRefs = new Dictionary<string, GMIncludedFile>();

            // Any result other than OK is treated as missing, and the folder is created so the
            // watcher has a directory to watch.
            if( FileSystem.DirectoryExists( mDataFilePath ).wait() != FileError.OK )
            {
                FileSystem.CreateDirectory( mDataFilePath ).wait();
            }

            // ToList snapshots the collection; when two files resolve to the same key, the first
            // one listed keeps it.
            foreach( GMIncludedFile file in ProjectInfo.Current.IncludedFiles.ToList() )
            {
                string key = FileIO.ResourceReferencePath( RalvoVel.Combine( mProjectPath, file.filePath, file.name ) );
                if( mFileRefs.ContainsKey( key ) == false )
                {
                    mFileRefs.Add( key, file );
                }
            }

            // The watcher isn't started here; it waits for the first save (see OnProjectSaved) or
            // for Tick to find the queue empty.
            mInitialSave = true;
            // Tick is only driven while this command is registered; OnProjectClosed removes it by
            // mIdeTickCmd.
            mIdeTickCmd = Command.add( new CommandCall_NoReturn( Tick ), "ide_tick", "Tick the Included Files Watcher", "Tick the Included Files Watcher" );
        }

        public static void Tick()
        {
            if( ProjectInfo.Current == null )
            {
                return;
            }

            // Moving the records under the lock keeps the watcher threads blocked only for the
            // transfer, not while events are handled.
            lock( WatcherEvents )
            {
                while( 0 < WatcherEvents.Count )
                {
                    TickEvents.Enqueue( WatcherEvents.Dequeue() );
                }
            }

            // cycle through the queue a max of 100 times, so we don't get stuck here forever
            int maxProcesses = 100;
            // total is taken per call, so the progress bar tracks this batch, not the whole
            // backlog. Example: with 250 queued, the first handled event leaves 249 and reports 1
            // - 249/250 = 0.004; the call stops after 100, and the next Tick starts over from the
            // remaining 150.
            int total = TickEvents.Count;

            while( 0 < TickEvents.Count && 0 < maxProcesses-- )
            {
                WatcherEvent event_data = TickEvents.Dequeue();

                switch( event_data.mType )
                {
                    case WatcherEvent.EventType.Created:
                        onDataFileCreated( event_data.mData[ "path" ] );
                        break;

                    case WatcherEvent.EventType.Modified:
                        onDataFileModified( event_data.mData[ "path" ] );
                        break;

                    case WatcherEvent.EventType.Deleted:
                        // if deleted is followed by create, then its a delete/create combo, and should be a rename
                        if( TickEvents.Count > 0 && TickEvents.Peek().mType == WatcherEvent.EventType.Created )
                        {
                            // The merged pair uses one of the 100 slots, and the created path
                            // becomes the rename target.
                            WatcherEvent next = TickEvents.Dequeue();
                            onDataFileRenamed( event_data.mData[ "path" ], next.mData[ "path" ] );
                        }
                        else
                        {
                            onDataFileDeleted( event_data.mData[ "path" ] );
                        }
                        break;

                    case WatcherEvent.EventType.Renamed:
                        onDataFileRenamed( event_data.mData[ "from" ], event_data.mData[ "to" ] );
                        break;

                    case WatcherEvent.EventType.Error:
                        onDataFileError( event_data.mData[ "message" ] );
                        break;
                }

                float val = (float)TickEvents.Count / (float)total;
                IDE.UpdateProgressBar( "IncludedFiles", 1f - val );
                if( TickEvents.Count == 0 )
                {
                    IDE.CompleteProgressBar( "IncludedFiles" );
                }
            }

            // Starting is deferred until the backlog is empty; while the watcher is null no new
            // events arrive, so this is where a stopped watcher comes back.
            if( mFileWatcher == null && ProjectInfo.Current != null && TickEvents.Count == 0 )
            {
                StartFileWatcher();
            }
        }

        static void StopCurrentFileWatcher()
        {
            if( mFileWatcher != null )
            {
                // Raising is switched off before Dispose so the watcher stops reporting before it
                // is torn down.
                mFileWatcher.EnableRaisingEvents = false;
                mFileWatcher.Dispose();
                mFileWatcher = null;

                // The map is emptied along with the watcher; StartFileWatcher rebuilds it from the
                // project list.
                mFileRefs.Clear();

                if( ProjectInfo.Current != null )
                {
                    FileSystem.CancelIgnoreSubDirectoryChanges( mProjectPath, "datafiles" );
                }
            }
        }

        public static void OnProjectClosed()
        {
            StopCurrentFileWatcher();

            Command.remove( mIdeTickCmd );
        }

        public static void OnProjectSaved(bool _success)
        {
            if( _success == false || ProjectInfo.Current == null )
            {
                return;
            }

            if( ProjectInfo.Exporting )
            {
                return; // explicit early-out to avoid causing multiple save-project calls during export without .projwritetools
            }

            // The project directory changed, for example after a save to a new location, so a
            // close and reload rebinds the paths, the map and the tick command to it.
            if( RalvoVel.GetDirectoryName( ProjectInfo.Current.pathToYYP ) != mProjectPath )
            {
                OnProjectClosed();
                OnProjectLoaded();
            }

            // OnProjectLoaded above may have set mInitialSave again, so a relocated project also
            // starts its watcher within this same call.
            if( mInitialSave )
            {
                mInitialSave = false;
                StartFileWatcher();
            }
        }

        public static void RestartFileWatcher()
        {
            // we have to restart the file watcher when renaming a file, so the old file doesn't get erroneously readded at runtime
            StopCurrentFileWatcher();
            StartFileWatcher();
        }

        private static void StartFileWatcher()
        {
            // Returning early makes repeated calls from Tick and OnProjectSaved harmless.
            if( mFileWatcher != null )
            {
                return; // already exists
            }

            if( string.IsNullOrWhiteSpace( mDataFilePath ) )
            {
                // no data files folder exists
                return;
            }

            // Update our File Refs with the currently included files.
            mFileRefs.Clear();

            foreach( GMIncludedFile file in ProjectInfo.Current.IncludedFiles.ToList() )
            {
                // Keys here are built from the project file's folder plus fullFilePath, and TryAdd
                // keeps the first file on a duplicate key, as OnProjectLoaded does.
                mFileRefs.TryAdd( FileIO.ResourceReferencePath( FileIO.PathCombine( FileIO.FolderName( ProjectInfo.Current.pathToYYP ), file.fullFilePath ) ), file );
            }



            // check for changes
            doDirectoryScan( new DirectoryInfo( mDataFilePath ) );

            List<GMIncludedFile> projectFiles = ProjectInfo.Current.IncludedFiles.ToList();
            projectFiles.Reverse();
            // Reversing before DistinctBy keeps the last file listed for each filePath/name pair.
            // Example: for A, B, C where A and C share a path, the reversed list C, B, A keeps C
            // and B, so A is removed below.
            IEnumerable<GMIncludedFile> observedFiles = projectFiles.DistinctBy( _file => FileIO.PathCombine( _file.filePath, _file.name ) );

            foreach( GMIncludedFile deleted in projectFiles.Except( observedFiles ) )
            {
                deleted.RemoveResourceFromProject();
            }

            // sort included files
            if( !ProjectInfo.Current.IncludedFiles.IsOrdered( ( GMIncludedFile a, GMIncludedFile b ) => { return a.fullFilePath.CompareTo( b.fullFilePath ); } ) )
            {
                ProjectInfo.Current.IncludedFiles.Sort( ( GMIncludedFile a, GMIncludedFile b ) => { return a.fullFilePath.CompareTo( b.fullFilePath ); } );
            }

            mFileWatcher = new FileSystemWatcher( mDataFilePath );
            // A buffer larger than the default lets bursts, such as a folder copy, queue more
            // notifications before the watcher overflows and raises Error.
            mFileWatcher.InternalBufferSize = 32768;

            // Each handler only copies the event data into WatcherEvents under the same lock Tick
            // uses; no project state is touched on the watcher's thread.
            mFileWatcher.Created += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Created, new Dictionary<string, string>
                                {
                                    { "path", _e.FullPath }
                                } ) );
                }
            };

            mFileWatcher.Changed += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Modified, new Dictionary<string, string>
                    {
                        { "path", _e.FullPath }
                    } ) );
                }
            };

            mFileWatcher.Deleted += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Deleted, new Dictionary<string, string>
                    {
                        { "path", _e.FullPath }
                    } ) );
                }
            };

            mFileWatcher.Renamed += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Renamed, new Dictionary<string, string>
                    {
                        { "from", _e.OldFullPath },
                        { "to", _e.FullPath }
                    } ) );
                }
            };

            mFileWatcher.Error += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Error, new Dictionary<string, string>
                    {
                        { "message", _e.GetException().Message }
                    } ) );
                }
            };

            // Subfolders are watched too, and only file-name and last-write changes are reported.
            mFileWatcher.IncludeSubdirectories = true;
            mFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            mFileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Adds a file to the project the first time its path is seen and raises the created event;
        /// when _throwEvent is false, as in the initial scan, the event waits until
        /// mInitialCheckCount reaches zero.
        /// </summary>
        private static void onDataFileCreated( string _path, bool _throwEvent = true )
        {
            _path = FileIO.ResourceReferencePath( _path );

            // Early out on files known to be unwanted
            if( RalvoVel.GetExtension( _path ) == ".DS_Store" )
            {
                return;
            }

            // FileExists reports through a callback, so the work happens there, and the callback
            // checks the project again in case it has closed by then.
            FileSystem.FileExists( _path, ( object _success, object _ud ) =>
            {
                // check if file is in list 
                if( ProjectInfo.Current != null )
                {
                    if( ( FileError ) _success == FileError.OK )
                    {
                        GMIncludedFile includedFile = null;

                        // A path already in mFileRefs reuses its file, so a second create for the
                        // same path adds no duplicate resource.
                        if( !mFileRefs.TryGetValue( _path, out includedFile ) )
                        {
                            includedFile = new GMIncludedFile();
                            includedFile.name = RalvoVel.GetFileName( _path );
                            // Example: with project path C:/Game and file
                            // C:/Game/datafiles/a/b.txt, cutting 8 characters leaves
                            // datafiles/a/b.txt, so filePath is datafiles/a and name is b.txt.
                            includedFile.filePath = RalvoVel.GetDirectoryName( _path.Substring( mProjectPath.Length + 1 ) );

                            ProjectInfo.Current.AddResourceToProject( includedFile, ProjectInfo.Current );
                            includedFile.parent = ProjectInfo.Current;

                            mFileRefs.Add( _path, includedFile );
                        }

                        lock( mInitialCheckLock )
                        {
                            // the existence check completes asynchronously, so only raise the event once the initial directory scan has been fully processed
                            if( 0 < mInitialCheckCount )
                            {
                                --mInitialCheckCount;
                                if( mInitialCheckCount == 0 ) // if it's time to call the event
                                {
                                    // When the last scanned file reports, the event fires once,
                                    // for that file, standing for the whole scan.
                                    _throwEvent = true;
                                }
                            }
                        }

                        if( _throwEvent )
                        {
                            OnIncludedFileCreated?.Invoke( includedFile );
                        }
                    }
                }
            }, null );
        }

        /// <summary>
        /// A change to a path that isn't tracked yet is handled as a creation, so the file is added
        /// to the project.
        /// </summary>
        private static void onDataFileModified( string _path )
        {
            GMIncludedFile includedFile = null;
            _path = FileIO.ResourceReferencePath( _path );

            if( mFileRefs.TryGetValue( _path, out includedFile ) )
            {
                OnIncludedFileModified?.Invoke( includedFile );
            }
            else
            {
                onDataFileCreated( _path, true );
            }
        }

        /// <summary>
        /// Removes the tracked file at the path; when the path is a folder, each tracked file
        /// beneath it is deleted first by recursion.
        /// </summary>
        private static void onDataFileDeleted( string _path )
        {
            GMIncludedFile includedFile = null;
            _path = FileIO.ResourceReferencePath( _path );

            //If we have delted a folder, remove all files in that folder (this is a side effect of rename)
            bool folder = FileIO.CheckFolderExists( _path );
            if( folder )
            {
                foreach( string path in mFileRefs.Keys )
                {
                    // The added slash keeps a sibling such as datafiles/ab from matching the
                    // folder datafiles/a.
                    if( path.StartsWith( _path + "/" ) )
                    {
                        onDataFileDeleted( path );
                    }
                }
            }

            if( mFileRefs.TryGetValue( _path, out includedFile ) )
            {
                includedFile.RemoveResourceFromProject();
                mFileRefs.Remove( _path );
            }

            // Raised whether or not the path was tracked, so handlers can receive null.
            OnIncludedFileDeleted?.Invoke( includedFile );
        }

        /// <summary>
        /// Handles a single-file rename by re-keying its entry; otherwise it treats the pair as a
        /// folder rename and moves every tracked file under the old folder.
        /// </summary>
        private static void onDataFileRenamed( string _from, string _to )
        {
            GMIncludedFile includedFile = null;

            _from = FileIO.ResourceReferencePath( _from );
            _to = FileIO.ResourceReferencePath( _to );

            // The file keeps its identity; only its name, filePath and key change, and the
            // modified event then fires through onDataFileModified, which finds the new key.
            if( mFileRefs.TryGetValue( _from, out includedFile ) )
            {
                includedFile.name = RalvoVel.GetFileName( _to );
                includedFile.filePath = RalvoVel.GetDirectoryName( _to.Substring( mProjectPath.Length + 1 ) );

                mFileRefs.Remove( _from );
                mFileRefs[ _to ] = includedFile;

                onDataFileModified( _to );
            }
            else
            {
                // If the target is already tracked, nothing changes.
                if( !mFileRefs.ContainsKey( _to ) )
                {
                    string relFrom = _from.Substring( mProjectPath.Length + 1 );
                    string relTo = _to.Substring( mProjectPath.Length + 1 );

                    // Matches are gathered first because the loop below removes and adds mFileRefs
                    // entries, which can't be done while enumerating Values.
                    List<GMIncludedFile> toPatch = new List<GMIncludedFile>();
                    foreach( GMIncludedFile file in mFileRefs.Values )
                    {
                        // Matching filePath itself, or with a following slash, picks up the
                        // folder's direct files and all deeper ones. Example: renaming
                        // datafiles/old to datafiles/new moves a file at datafiles/old/sub to
                        // datafiles/new/sub.
                        if( file.filePath == relFrom || file.filePath.StartsWith( relFrom + "/" ) )
                        {
                            toPatch.Add( file );
                        }
                    }

                    foreach( GMIncludedFile file in toPatch )
                    {
                        // Old and new keys are rebuilt from fullFilePath before and after filePath
                        // changes, so each entry moves to its new key.
                        _from = FileIO.ResourceReferencePath( FileIO.PathCombine( mProjectPath, file.fullFilePath ) );
                        file.filePath = file.filePath.Replace( relFrom, relTo );
                        _to = FileIO.ResourceReferencePath( FileIO.PathCombine( mProjectPath, file.fullFilePath ) );
                        mFileRefs.Remove( _from );
                        mFileRefs[ _to ] = file;

                        onDataFileModified( _to );
                    }

                    // No tracked file lived under the old path, so the target is taken as a new
                    // file.
                    if( !toPatch.Any() )
                    {
                        onDataFileCreated( _to );
                    }
                }
            }
        }

        /// <summary>
        /// Logs the watcher's message, then passes the project path and OnProjectLoaded to
        /// lostFilesHandler.
        /// </summary>
        private static void onDataFileError( string _message )
        {
            Log.WriteLine( eLog.Default, "Included Files Watcher: " + _message );
            lostFilesHandler.OnDataFileError( mProjectPath, OnProjectLoaded );
        }

        /// <summary>
        /// Walks subfolders first, then files, counting each file in mInitialCheckCount before
        /// handing it to onDataFileCreated with its event held back. Any exception ends the scan;
        /// it is logged and lostFilesHandler is asked to close the project with a message box.
        /// </summary>
        private static void doDirectoryScan( DirectoryInfo _dir )
        {

            try
            {
                // The count is set to zero on entry to every call, the recursive ones included.
                lock( mInitialCheckLock )
                {
                    mInitialCheckCount = 0;
                }
                foreach( DirectoryInfo subDir in _dir.GetDirectories() )
                {
                    doDirectoryScan( subDir );
                }
                foreach( FileInfo file in _dir.GetFiles() )
                {
                    lock( mInitialCheckLock )
                    {
                        // Counted before the check starts, so a quick callback can't decrement the
                        // count to zero early.
                        ++mInitialCheckCount;
                    }
                    onDataFileCreated( file.FullName, false );
                }
            }
            catch
            {
                Log.WriteLine( eLog.Default, "Included Files Watcher: Exception when scanning directories" );
                lostFilesHandler.CloseProjectWithErrorMessageBox();
            }
        }

        /// <summary>
        /// Returns the tracked file for a path after normalising it the same way as the keys, or
        /// null when it isn't tracked.
        /// </summary>
        public static GMIncludedFile GetIncludedFileId( string _path )
        {

            GMIncludedFile includedfile = null;
            _path = FileIO.ResourceReferencePath( _path );

            mFileRefs.TryGetValue( _path, out includedfile );
            return includedfile;
        }
    }
}
