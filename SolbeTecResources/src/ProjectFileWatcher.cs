/*
 * Maps each watched folder to the project resource that owns it and turns file-system change
 * events into refresh work for that resource. StartWatching registers the project, its resources
 * and its options under their reference paths, then subscribes to a FileWatcher. The modified and
 * deleted handlers find the resource that owns each changed file and queue the file in UpdatedRefs
 * or DeletedRefs, unless that resource is ignored. Tick drains both queues into the resources.
 * While a project is loading, AddResource holds resources back until ProcessPendingResources
 * registers them. After UnignoreResource, an ignored resource keeps being ignored until a timer
 * has run for IgnoreToleranceMs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace SolbeTec.Resources
{
	public class ProjectFileWatcher
	{
		// -- Standalone Mode

		private string ProjectPath = null;
		private GMProject Project = null;

		private readonly bool ExtraDebug = false;

		private static ILostFilesHandler lostFilesHandler;

		/// <summary>
		/// Keys are compared case-insensitively. If two resources share a path, the first one
		/// registered keeps it.
		/// </summary>
		private readonly Dictionary<string, ResourceBase> ResourceFolders = new Dictionary< string, ResourceBase >( StringComparer.OrdinalIgnoreCase );
		private readonly List< ResourceBase > PendingResources = new List< ResourceBase >();

		/// <summary>
		/// Each entry holds the project-relative file paths queued for one resource since the last
		/// Tick.
		/// </summary>
		private readonly Dictionary< ResourceBase, List< string > > UpdatedRefs = new Dictionary< ResourceBase, List< string > >();
		private readonly Dictionary<ResourceBase, List<string>> DeletedRefs = new Dictionary< ResourceBase, List< string > >();

		private readonly List< ResourceBase > IgnoredResources = new List< ResourceBase >();
		/// <summary>
		/// Holds one timer per resource; when the timer fires, the resource leaves
		/// IgnoredResources.
		/// </summary>
		private readonly Dictionary< ResourceBase, Timer > PendingUnignore = new Dictionary< ResourceBase, Timer >();

		private readonly FileWatcher watcher = new FileWatcher();

		/// <summary>
		/// Sets the delay before an unignore takes effect, and the value a running timer is reset
		/// to. With the default of 2000, events in the two seconds after UnignoreResource are still
		/// dropped.
		/// </summary>
		public int IgnoreToleranceMs = 2000;

		public List< string > GetWatchedPaths()
		{
			lock( ResourceFolders )
				return ResourceFolders.Keys.ToList();
		}

		public List< ResourceBase > GetIgnoredResources()
		{
			lock( IgnoredResources )
				return IgnoredResources;
		}

		private bool m_bEnabled = false;
		public bool Enabled
		{
			get { return m_bEnabled; }
			set
			{
				if( value != m_bEnabled )
				{
					// The flag must be set before StartWatching runs, because StartWatching
					// returns at once while Enabled is false.
					m_bEnabled = value;
					if( m_bEnabled )
					{
						// Project is non-null only after an earlier StartWatching; StopWatching
						// keeps it, so re-enabling restarts the watch on the same project.
						if( Project != null )
						{
							string ProjectPath = FileIO.FolderName( ProjectInfo.GetProjectPath( Project ) );
							StartWatching( Project, ProjectPath );
							ProcessPendingResources();
						}
					}
					else
					{
						StopWatching();
					}
				}
			}
		}

		public static void Initialise( ILostFilesHandler _lostFilesHandler )
		{
			lostFilesHandler = _lostFilesHandler;
		}

		public void StartWatching( GMProject _project, string _path )
		{
			// A non-null ProjectPath means a watch is active; StopWatching sets it back to null.
			if( ProjectPath != null )
			{
				// Already watching
				return;
			}

			if( !Enabled )
				return;

			Console.WriteLine( "ProjectFileWatcher:StartWatching:" + _path );

			ProjectPath = _path;
			Project = _project;
			lock( ResourceFolders )
				ResourceFolders.Clear();

			lock( UpdatedRefs )
				UpdatedRefs.Clear();

			lock( DeletedRefs )
				DeletedRefs.Clear();

			AddResource( Project );

			foreach( var project in _project.GetProjectResources( ContainerSorting.None, false ) )
			{
				AddResource( project );
			}

			foreach( GMOptionsBase options in _project.Options )
			{
				AddResource( options );
			}

			// StopWatching removes these same three handlers, so each start and stop pair leaves
			// no extra subscription behind.
			watcher.OnFileModified += ResourceFileUpdated;
			watcher.OnFileDeleted += ResourceFileDeleted;
			watcher.OnFileError += OnDataFileError;

			watcher.Start( _path, false );
		}

		public void StopWatching()
		{
			Console.WriteLine( "ProjectFileWatcher:StopWatching:" + ProjectPath );

			watcher.OnFileModified -= ResourceFileUpdated;

			watcher.OnFileDeleted -= ResourceFileDeleted;

			watcher.OnFileError -= OnDataFileError;

			watcher.Stop();

			ProjectPath = null;

			lock( ResourceFolders )
				ResourceFolders.Clear();

			lock( UpdatedRefs )
				UpdatedRefs.Clear();

			lock( DeletedRefs )
				DeletedRefs.Clear();
		}

		public void DeleteResource( ResourceBase _res )
		{
			string ResPath = FileIO.ResourceReferencePath( _res.GetDirectory() );
			ResourceBase RemoveRes;
			lock( ResourceFolders )
			{
				// Removes the entry only if it still points to this same resource, so a different
				// resource registered at that path is kept.
				if( ResourceFolders.TryGetValue( ResPath, out RemoveRes ) && ( _res == RemoveRes ) )
				{
					ResourceFolders.Remove( ResPath );
				}
			}
		}

		public void AddResource( ResourceBase _res )
		{
			// While a load is in progress, resources are queued instead of registered, and null
			// ones are dropped.
			if( ProjectInfo.Loading != null )
			{
				lock( PendingResources )
				{
					if( _res != null )
					{
						PendingResources.Add( _res );
					}
				}

				return;
			}

			string AddPath = FileIO.ResourceReferencePath( _res.GetDirectory() );

			lock( ResourceFolders )
			{
				if( !ResourceFolders.ContainsKey( AddPath ) )
				{
					ResourceFolders.Add( AddPath, _res );
				}
			}
		}

		public void IgnoreResource( ResourceBase _res )
		{
			lock( IgnoredResources )
			{
				if( !IgnoredResources.Contains( _res ) )
				{
					if( ExtraDebug )
					{
						MessageIO.ShowDebugInfo( "FileWatcher: Ignoring Resource '" + _res.name + "'" );
					}

					IgnoredResources.Add( _res );

				}
			}

			lock( PendingUnignore )
			{
				// Ignoring a resource again while its unignore timer runs resets the timer, which
				// pushes the unignore back by a full IgnoreToleranceMs.
				if( PendingUnignore.ContainsKey( _res ) )
				{
					PendingUnignore[_res].Interval = IgnoreToleranceMs;
				}
			}
		}

		public void UnignoreResource( ResourceBase _res )
		{
			lock( PendingUnignore )
			{
				if( !PendingUnignore.ContainsKey( _res ) )
				{
					// When the timer fires, it removes the resource from both collections, then
					// stops and disposes itself, so it fires once.
					Timer removeTimer = new Timer( IgnoreToleranceMs );
					removeTimer.Elapsed +=
						(_sender, _e) =>
						{
							Timer sender = _sender as Timer;

							RemovePendingUnignore( _res );
							sender.Stop();
							sender.Dispose();
						};

					removeTimer.Start();

					PendingUnignore.Add( _res, removeTimer );
				}
				else
				{
					// Calling UnignoreResource again before the timer fires restarts the
					// countdown.
					PendingUnignore[_res].Interval = IgnoreToleranceMs;
				}
			}
		}

		public void ClearAllIgnoredResources()
		{
			lock( PendingUnignore )
				PendingUnignore.Clear();

			lock( IgnoredResources )
				IgnoredResources.Clear();
		}

		/// <summary>
		/// Runs on a timer thread, which is why each collection is touched only under its lock.
		/// </summary>
		private void RemovePendingUnignore( ResourceBase _res )
		{
			lock( PendingUnignore )
				PendingUnignore.Remove( _res );

			if( ExtraDebug )
			{
				MessageIO.ShowDebugInfo( "FileWatcher: Unignoring Resource '" + _res.name + "'" );
			}

			lock( IgnoredResources )
				IgnoredResources.Remove( _res );
		}

		public void ResourceFileUpdated( string _file )
		{
			if( !Enabled )
				return;
			if( Project?.isSaving == true )
				return;
			// A modified event for a file that no longer exists is ignored.
			if( !FileIO.CheckFileExists( _file ) )
				return;

			// Example: with ProjectPath "C:\proj", "C:\proj\objects\obj_a\obj_a.yy" becomes
			// "objects/obj_a/obj_a.yy". Its first two segments, "objects/obj_a", give the lookup
			// key. A top-level file has one segment and uses its folder name instead.
			_file = _file.Replace( ProjectPath, "" );
			_file = _file.Replace( '\\', '/' );
			_file = _file.Trim( '/' );

			var FileRoot = _file.Split( '/' );

			string ResPath = FileIO.ResourceReferencePath( FileIO.FolderName( _file ) );
			if( 2 <= FileRoot.Length )
			{
				ResPath = FileIO.ResourceReferencePath( FileIO.PathCombine( FileRoot[0], FileRoot[1] ) );
			}

			ResourceBase ModRes;
			lock( ResourceFolders )
			{
				if( ResourceFolders.TryGetValue( ResPath, out ModRes ) )
				{
					List< string > ModFiles;
					lock( UpdatedRefs )
					{
						// The list is stored only when a file was added, so an ignored resource
						// leaves no empty entry.
						if( !UpdatedRefs.TryGetValue( ModRes, out ModFiles ) )
						{
							ModFiles = new List< string >();
						}

						// Locks nest in this order: ResourceFolders, then the queue, then
						// IgnoredResources. Any other nested locking needs the same order to avoid
						// deadlock.
						lock( IgnoredResources )
						{
							if( !IgnoredResources.Contains( ModRes ) )
							{
								MessageIO.ShowDebugInfo( "FileWatcher: Modified '" + _file + "' as part of Resource '" + ModRes.name + "'" );
								ModFiles.Add( _file );
							}
						}

						if( 0 < ModFiles.Count )
						{
							UpdatedRefs[ModRes] = ModFiles;
						}
					}
				}
			}
		}

		public void ResourceFileDeleted( string _file )
		{
			// Works the same way as ResourceFileUpdated except that it has no existence check,
			// because the file is expected to be gone.
			if( !Enabled )
				return;
			if( Project?.isSaving == true )
				return;

			_file = _file.Replace( ProjectPath, "" );
			_file = _file.Replace( '\\', '/' );
			_file = _file.Trim( '/' );

			var FileRoot = _file.Split( '/' );

			string DelPath = FileIO.ResourceReferencePath( FileIO.FolderName( _file ) );
			if( 2 <= FileRoot.Length )
			{
				DelPath = FileIO.ResourceReferencePath( FileIO.PathCombine( FileRoot[0], FileRoot[1] ) );
			}

			lock( ResourceFolders )
			{
				ResourceBase DelRes;
				if( ResourceFolders.TryGetValue( DelPath, out DelRes ) )
				{
					List< string > DelFiles;
					lock( DeletedRefs )
					{
						if( !DeletedRefs.TryGetValue( DelRes, out DelFiles ) )
						{
							DelFiles = new List< string >();
						}

						lock( IgnoredResources )
						{
							if( !IgnoredResources.Contains( DelRes ) )
							{
								MessageIO.ShowDebugInfo( "FileWatcher: Deleted '" + _file + "' as part of Resource '" + DelRes.name + "'" );
								DelFiles.Add( _file );
							}
						}

						if( 0 < DelFiles.Count )
						{
							DeletedRefs[DelRes] = DelFiles;
						}
					}
				}
			}
		}

		private void OnDataFileError( string _message )
		{
			// The error message itself is not passed on; the handler gets only the project path.
			lostFilesHandler?.OnDataFileError( ProjectPath, null );
		}

		public void ProcessPendingResources()
		{
			// Registers the resources held back during a load; a path that is already registered
			// keeps its existing resource.
			foreach( var pendingResource in PendingResources )
			{
				string AddPath = FileIO.ResourceReferencePath( pendingResource.GetDirectory() );
				lock( ResourceFolders )
				{
					if( !ResourceFolders.ContainsKey( AddPath ) )
					{
						ResourceFolders.Add( AddPath, pendingResource );
					}
				}
			}

			PendingResources.Clear();
		}

		public void Tick()
		{
			// Runs before the early returns, so the underlying watcher is serviced even while
			// disabled or saving.
			watcher.Tick();

			if( !Enabled )
				return;

			// ignore updates while saving
			if( Project?.isSaving == true )
				return;

			lock( UpdatedRefs )
			{
				// If the project resource itself changed, every other queued update and every
				// deletion is dropped, leaving only the project's own file list.
				if( UpdatedRefs.ContainsKey( ProjectInfo.Current ) )
				{
					List< string > ModFiles = UpdatedRefs[ProjectInfo.Current];
					UpdatedRefs.Clear();
					UpdatedRefs.Add( ProjectInfo.Current, ModFiles );

					lock( DeletedRefs )
					{
						DeletedRefs.Clear();
					}
				}
			}

			lock( UpdatedRefs )
			{
				if( 0 < UpdatedRefs.Count )
				{
					// Works on a snapshot so that PendingRefresh cannot disturb the enumeration.
					foreach( KeyValuePair< ResourceBase, List< string > > kvp in UpdatedRefs.ToList() )
					{
						// Union merges the new files into modifiedFiles without repeats: {a.yy}
						// plus {a.yy, b.yy} gives {a.yy, b.yy}.
						kvp.Key.modifiedFiles = kvp.Key.modifiedFiles.Union( kvp.Value ).Distinct().ToList();
						kvp.Key.PendingRefresh();
					}

					UpdatedRefs.Clear();
				}
			}

			lock( DeletedRefs )
			{
				if( 0 < DeletedRefs.Count )
				{
					foreach( KeyValuePair< ResourceBase, List< string > > kvp in DeletedRefs.ToList() )
					{
						kvp.Key.modifiedFiles = kvp.Key.modifiedFiles.Union( kvp.Value ).Distinct().ToList();
						// Deleted files are also recorded in modifiedFiles, but the resource is
						// flagged as gone from disk instead of being refreshed.
						kvp.Key.hasDisappearedFromDisk = true;
					}

					DeletedRefs.Clear();
				}
			}
		}
	}
}
