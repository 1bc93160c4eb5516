/*
 * Keeps the project's included-file resources in step with the "datafiles" folder under the
 * project directory. When a project loads, it maps the project's known included files by path and
 * starts a FileSystemWatcher whose handlers only queue events under a lock. It then scans the
 * folder to register files that are not yet known, and drops project entries whose path is not in
 * the map. Tick, registered as the "ide_tick" command, drains that queue on its caller's thread
 * and sends each event to handlers that add, remove, rename or report resources and raise the
 * public events. mFileRefs is the shared state for all of these, and the file checks and checksums
 * complete later through asynchronous callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins
{
    public static class IncludedFilesWatcher
    {
        public static event IncludedFileCreatedDelegate OnIncludedFileCreated;
        public static event IncludedFileModifiedDelegate OnIncludedFileModified;
        public static event IncludedFileDeletedDelegate OnIncludedFileDeleted;
        private static FileSystemWatcher mFileWatcher = null;
        /// <summary>
        /// Keys are full paths passed through Resources.FileIO.ResourceReferencePath, and every
        /// lookup converts its path the same way first, so a path that skips that step will not
        /// match.
        /// </summary>
        private static Dictionary<string, Resources.GMIncludedFile> mFileRefs = new  Dictionary<string, Resources.GMIncludedFile>();
        private static string mProjectPath = String.Empty;
        private static string mDataFilePath = String.Empty;
        /// <summary>
        /// Receives watcher errors and directory-scan failures, and decides whether to reload or
        /// close the project.
        /// </summary>
        private static Resources.ILostFilesHandler lostFilesHandler = new LostFilesHandler();
        /// <summary>
        /// Holds the id that Command.add returns when Tick is registered.
        /// </summary>
        private static long mIdeTickCmd;
        
        /// <summary>
        /// WatcherEvents is filled from the watcher's callback threads and is only read or written
        /// under a lock on itself; Tick moves its contents into TickEvents and processes them from
        /// there.
        /// </summary>
        public static Queue<WatcherEvent> WatcherEvents = new Queue<WatcherEvent>();
        public static Queue<WatcherEvent> TickEvents = new Queue<WatcherEvent>();
        
        /// <summary>
        /// mData keys depend on mType: "path" for Created, Modified and Deleted, "from" and "to"
        /// for Renamed, and "message" for Error.
        /// </summary>
        public class WatcherEvent
        {
            public enum EventType { Created, Modified, Renamed, Deleted, Error } 
            public EventType mType;
            public Dictionary<string, string> mData;

            public WatcherEvent(EventType _type, Dictionary<string, string> _data )
            {
                mType = _type;
                mData = _data;
            }
        }

        public delegate void IncludedFileCreatedDelegate( Resources.GMIncludedFile _id );
        public delegate void IncludedFileModifiedDelegate( Resources.GMIncludedFile _id );
        public delegate void IncludedFileDeletedDelegate( Resources.GMIncludedFile _id );


        /// <summary>
        /// Must run before any project loads, so the lifecycle handlers are attached in time;
        /// queued file events are processed only when the "ide_tick" command runs Tick.
        /// </summary>
        public static void Initialise()
        {
            IDE.OnProjectLoaded += OnProjectLoaded;
            IDE.OnProjectClosed += OnProjectClosed;
            IDE.OnProjectSaved += OnProjectSaved;
            mIdeTickCmd = Command.add( Tick, "ide_tick", "Tick the Included Files Watcher", "Tick the Included Files Watcher" );
        }

        public static void OnProjectLoaded()
        {
            if( Resources.ProjectInfo.Current == null )
                return;

            mProjectPath = RalvoVel.GetDirectoryName( Resources.ProjectInfo.GetProjectPath( Resources.ProjectInfo.Current ) );
            mDataFilePath = RalvoVel.Combine( mProjectPath, "datafiles" );

            // Reloading tears down the previous watcher, which also clears the map and cancels the
            // ignore request, before the map is rebuilt for the new path.
            if( mFileWatcher != null )
            {
                StopCurrentFileWatcher( );
            }
            
            mFileRefs = new Dictionary<string, Resources.GMIncludedFile>();

            //We now want to make sure that the datafiles directory exists, even if there are no files in it.
            if( (FileAPI.FileSystem.DirectoryExists( mDataFilePath ).wait( )) != global::Core.CoreOS.FileAPI.FileError.Success )
            {
                FileAPI.FileSystem.CreateDirectory( mDataFilePath ).wait( );
            }

            // FileSystemWatcher raises its events on worker threads, so each handler only enqueues
            // under the lock, and the project is changed later, from Tick.
            mFileWatcher = new FileSystemWatcher( mDataFilePath );
            mFileWatcher.Created += delegate( object _o, FileSystemEventArgs _e ) { lock( WatcherEvents ){ WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Created, new Dictionary<string, string>{ {"path", _e.FullPath } } ) ); } };
            mFileWatcher.Changed += delegate( object _o, FileSystemEventArgs _e ) { lock( WatcherEvents ){ WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Modified, new Dictionary<string, string>{ { "path", _e.FullPath } } ) ); } };
            mFileWatcher.Deleted += delegate( object _o, FileSystemEventArgs _e ) { lock( WatcherEvents ){ WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Deleted, new Dictionary<string, string>{ { "path", _e.FullPath } } ) ); } };
            mFileWatcher.Renamed += delegate( object _o, RenamedEventArgs _e ) { lock( WatcherEvents ){ WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Renamed, new Dictionary<string, string>{ { "from", _e.OldFullPath }, {"to", _e.FullPath } } ) ); } };
            mFileWatcher.Error   += delegate( object _o, ErrorEventArgs _e ) { lock( WatcherEvents ){ WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Error, new Dictionary<string, string>{ { "message", _e.GetException().Message } } ) ); } };

            // Subfolders are watched as well; their files get a filePath such as "datafiles/sub".
            mFileWatcher.IncludeSubdirectories = true;
            mFileWatcher.EnableRaisingEvents = true;

            // Seeds the map with the files the project already lists; if two entries resolve to
            // the same path, the first one is kept.
            List<Resources.GMIncludedFile> includedFiles = Resources.ProjectInfo.Current.IncludedFiles.ToList();
            foreach( var includedFile in includedFiles )
            {
                var path =  Resources.FileIO.ResourceReferencePath( RalvoVel.Combine( mProjectPath, includedFile.filePath, includedFile.name ) );
                if( mFileRefs.ContainsKey(path) == false )
                    mFileRefs.Add( path, includedFile );
            }
            // Every file found on disk goes through onDataFileCreated, which leaves mapped paths
            // as they are and adds resources for unmapped ones.
            doDirectoryScan( new DirectoryInfo( mDataFilePath ) );
            List<Resources.GMIncludedFile> includedFilesEnd = Resources.ProjectInfo.Current.IncludedFiles.ToList();

            foreach( var includedFile in includedFilesEnd )
            {
                // This pass builds each path from the expanded "${project_dir}" macro, not from
                // mProjectPath, and removes any listed file whose path is not in the map.
                var path = Resources.FileIO.ResourceReferencePath( RalvoVel.Combine( MacroExpansion.Expand( "${project_dir}" ), includedFile.filePath, includedFile.name ) );
                if( mFileRefs.ContainsKey(path) == false )
                {
                    Resources.ProjectManager.RemoveResourceFromProject( includedFile );
                    mFileRefs.Remove( path );
                }
                else
                {
                    // The checksum is computed asynchronously and is stored on the resource when
                    // the read callback runs.
                    CalculateChecksum( includedFile, path );
                }
            }

            // Paired with CancelIgnoreSubDirectoryChanges in StopCurrentFileWatcher, using the
            // same mProjectPath.
            FileAPI.FileSystem.IgnoreSubDirectoryChanges( mProjectPath, "datafiles" );
        }

        public static void Tick()
        {
            // The lock is held only while events are moved out, so watcher threads can keep
            // enqueueing while this batch is handled.
            lock( WatcherEvents )
            {
                while( WatcherEvents.Count > 0 )
                {
                    TickEvents.Enqueue( WatcherEvents.Dequeue( ) );
                }
            }

            while( TickEvents.Count > 0 )
            {
                WatcherEvent evt = TickEvents.Dequeue( );
                switch( evt.mType )
                {
                    case WatcherEvent.EventType.Created:  { onDataFileCreated( evt.mData[ "path" ] ); } break;
                    case WatcherEvent.EventType.Modified: { onDataFileModified( evt.mData[ "path" ] ); } break;
                    case WatcherEvent.EventType.Deleted:  
                        { 
                            // NOTE: On renames MacOS and Windows seem to fire a delete an then a create, we're assuming that they will be sent in this order and
                            // seemingly always one after the other so am attempting to detect them to treat as a rename event
                            if ( TickEvents.Count > 0 && TickEvents.Peek().mType == WatcherEvent.EventType.Created )
                            {
                                // Consuming the Created event here stops it from also being
                                // handled as a new file. Only the next event in this batch is
                                // checked, so a delete and a create that arrive in different ticks
                                // are handled separately.
                                WatcherEvent renameEvent = TickEvents.Dequeue();
                                onDataFileRenamed( evt.mData[ "path" ], renameEvent.mData[ "path" ] ); 
                            }
                            else
                            {
                                onDataFileDeleted( evt.mData[ "path" ] ); 
                            }
                            
                        } 
                        break;
                    case WatcherEvent.EventType.Renamed:  { onDataFileRenamed( evt.mData[ "from" ], evt.mData[ "to" ] ); } break;
                    case WatcherEvent.EventType.Error:    { onDataFileError( evt.mData[ "message" ] ); } break;
                    default: break;
                }    
            }
        }        

        /// <summary>
        /// Does nothing when no watcher is running. Events are disabled before disposal so no more
        /// are queued, but events already in WatcherEvents stay there for the next Tick.
        /// </summary>
        private static void StopCurrentFileWatcher()
        {
            if( mFileWatcher != null )
            {
                mFileWatcher.EnableRaisingEvents = false;
                mFileWatcher.Dispose(  );
                mFileWatcher = null;

                mFileRefs.Clear( );

                if( Resources.ProjectInfo.Current != null )
                {
                    FileAPI.FileSystem.CancelIgnoreSubDirectoryChanges( mProjectPath, "datafiles" );
                }
            }
        }

        public static void OnProjectClosed()
        {
            StopCurrentFileWatcher( );
        }

        /// <summary>
        /// Restarts the watcher when a successful, non-export save has moved the project directory,
        /// for example a new project saved for the first time, because mProjectPath still points at
        /// the old folder.
        /// </summary>
        public static void OnProjectSaved( bool _success )
        {
            if( !_success )
                return;
            if( Resources.ProjectInfo.Current == null )
                return;

            // It's possible that the project has just been created, and was saved to a site
            // other than the current one that the watcher is watching

            if( Resources.ProjectInfo.Exporting == true )
                return;

            if( RalvoVel.GetDirectoryName( Resources.ProjectInfo.GetProjectPath( Resources.ProjectInfo.Current ) ) != mProjectPath )
            {
                OnProjectClosed( );
                OnProjectLoaded( );
            }
        }

        private static void onDataFileCreated( string _path )
        {
            _path = Resources.FileIO.ResourceReferencePath( _path );
            // GetExtension treats the whole name ".DS_Store" as an extension, so Finder metadata
            // files are never registered.
            if ( RalvoVel.GetExtension( _path ) == ".DS_Store" )
            {
                return;
            }

            // The existence check completes in a callback, and nothing is done if the project has
            // closed or the file is already gone by then.
            FileAPI.FileSystem.FileExists( _path, ( object _success, object _ud ) =>
            {  
                if( Resources.ProjectInfo.Current != null && ((global::Core.CoreOS.FileAPI.FileError)_success) == global::Core.CoreOS.FileAPI.FileError.Success )
                {
                    Resources.GMIncludedFile includedFile = null;

                    if( mFileRefs.TryGetValue( _path, out includedFile ) == false )
                    {
                        includedFile = new Resources.GMIncludedFile( );
                        includedFile.name = RalvoVel.GetFileName( _path );
                        // Example: with mProjectPath "C:/P" and path "C:/P/datafiles/sub/a.txt",
                        // the Substring gives "datafiles/sub/a.txt" and filePath becomes
                        // "datafiles/sub". This relies on the path starting with mProjectPath and
                        // a separator.
                        includedFile.filePath = RalvoVel.GetDirectoryName( _path.Substring( mProjectPath.Length + 1 ) );
                        CalculateChecksum( includedFile, _path );

                        Resources.ProjectManager.AddResourceToProject( Resources.ProjectInfo.Current, includedFile, null, true );
                        includedFile.parent = Resources.ProjectInfo.Current;

                        mFileRefs.Add( _path, includedFile );
                    }
                    
                    // Raised for both new and already-known files, so scan duplicates and repeated
                    // creates still notify subscribers.
                    if (OnIncludedFileCreated != null)
                        OnIncludedFileCreated( includedFile );
                }

            }, null );
        }

        private static void onDataFileModified( string _path )
        {
            Resources.GMIncludedFile includedFile = null;

            _path = Resources.FileIO.ResourceReferencePath( _path );
            if( mFileRefs.TryGetValue( _path, out includedFile ) )
            {
                if ( OnIncludedFileModified != null)
                    OnIncludedFileModified( includedFile );
            }
            else
            {
                // A change to an unmapped path is treated as a creation, so files missed earlier
                // still get registered.
                onDataFileCreated( _path );
            }
        }

        private static void onDataFileDeleted( string _path )
        {
            Resources.GMIncludedFile includedFile = null;
            _path = Resources.FileIO.ResourceReferencePath( _path );

            // If there is no extension, then it's a folder that was deleted, so remove all the children
            if( System.IO.Path.HasExtension( _path ) == false )
            {
                // The keys are copied to a list because each recursive call removes entries from
                // mFileRefs while the loop runs; both separators are checked because keys may use
                // either one.
                foreach( string file in mFileRefs.Keys.ToList( ) )
                {
                    if( file.StartsWith( _path + "/" ) || file.StartsWith( _path + "\\" ) )
                        onDataFileDeleted( file );
                }
            }

            if( mFileRefs.TryGetValue( _path, out includedFile ) )
            {
                Resources.ProjectManager.RemoveResourceFromProject( includedFile );
                mFileRefs.Remove( _path );
            }

            // Raised even when the path was not tracked, and then with null, so subscribers must
            // accept null; a folder delete raises it once for each tracked child and once more for
            // the folder.
            if ( OnIncludedFileDeleted != null)
                OnIncludedFileDeleted( includedFile );
        }

        private static void onDataFileRenamed( string _from, string _to )
        {
            Resources.GMIncludedFile includedFile = null;
            _from = Resources.FileIO.ResourceReferencePath( _from );
            _to = Resources.FileIO.ResourceReferencePath( _to );
            // A known file keeps the same resource object: its name and folder are updated, the
            // map is re-keyed, and subscribers get a Modified event through onDataFileModified.
            if ( mFileRefs.TryGetValue( _from, out includedFile ) )
            {
                includedFile.name = RalvoVel.GetFileName( _to );
                includedFile.filePath = RalvoVel.GetDirectoryName( _to.Substring( mProjectPath.Length + 1 ) );

                mFileRefs.Remove( _from );
                mFileRefs[_to] = includedFile;

                onDataFileModified( _to );
            }
            else
            {
                // An unknown source is treated as a new file unless the target is already mapped.
                if( mFileRefs.ContainsKey( _to ) == false )
                    onDataFileCreated( _to );
            }
        }
        

        private static void onDataFileError( string _message )
        {  
            Log.WriteLine( eLog.Default,  "Included Files Watcher: " + _message );
            // OnProjectLoaded is passed as a callback, so the handler can rebuild the watcher from
            // scratch.
            lostFilesHandler.OnDataFileError( mProjectPath, OnProjectLoaded );
        }

        /// <summary>
        /// Depth-first: subfolders are scanned before the files of the current folder. Any
        /// exception stops the rest of the scan and has the handler close the project with a
        /// message box.
        /// </summary>
        private static void doDirectoryScan( System.IO.DirectoryInfo _dir )
        {
            try
            {
                foreach( var subDir in _dir.GetDirectories( ) )
                    doDirectoryScan( subDir );
                foreach( var file in _dir.GetFiles( ) )
                {
                    onDataFileCreated( file.FullName );
                }
            }
            catch
            {
                Log.WriteLine( eLog.Default,  "Included Files Watcher: Exception when scanning directories" );
                lostFilesHandler.CloseProjectWithErrorMessageBox( );
            }
        }

        private static void CalculateChecksum( Resources.GMIncludedFile _res, string _path )
        {
            FileAPI.FileSystem.ReadBinary( _path, ( object _result, object _ud ) =>
            {
                byte[] data = _result as byte[];

                string checksum = null;

                // An empty or unreadable file leaves checksum null, which overwrites any previous
                // value.
                if( data != null && data.Length > 0 )
                {
                    using( System.Security.Cryptography.SHA512 sha512 = System.Security.Cryptography.SHA512.Create( ) )
                    {
                        byte[] hash = sha512.ComputeHash( data );
                        // BitConverter gives "AB-CD-..." and removing the dashes leaves 128
                        // uppercase hex characters for the 64-byte SHA-512 hash.
                        checksum = BitConverter.ToString( hash ).Replace( "-", "" );
                    }
                }

                if( _res != null )
                {
                    _res.checksum = checksum;
                }
            }, null );
        }

        /// Public API
        public static Resources.GMIncludedFile GetIncludedFileId( string _path )
        {
            // Returns null when the path, after the same conversion used for the keys, is not
            // tracked.
            Resources.GMIncludedFile includedFile = null;

            _path = Resources.FileIO.ResourceReferencePath( _path );
            mFileRefs.TryGetValue( _path, out includedFile );
            return includedFile;
        }
    }
}
