using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolbeTec.Resources
{
	// Singleton tying current GMProject to its file path
	public static class ProjectInfo
	{
		/// <summary>
		/// Process-wide state for open projects. The lists and dictionaries here are not locked,
		/// although the load callbacks run on a pool thread.
		/// </summary>
		static List< GMProject > Projects = new List< GMProject >();
		public static GMProject Current = null;
		public static GMProject Loading = null;
		public static bool Converting = false;
		public static bool Exporting = false;
		public static SerialiseVersion ImportProjectVersion;
		public static bool ImportLoad = false;
		public static bool Importing = false;

		private static eDefaultScriptType mNewScriptType = eDefaultScriptType.GML;

		public static bool EnableFileWatcher
		{
			get; set;
		} = true;

		public static eDefaultScriptType NewScriptType
		{
			set { if( value != eDefaultScriptType.None ) mNewScriptType = value; }
			get
			{
				if( Current != null && Current.defaultScriptType != eDefaultScriptType.None )
					return Current.defaultScriptType;
				else
					return mNewScriptType;
			}
		}

		public static bool isDnD
		{
			get { return NewScriptType == eDefaultScriptType.GMLVisual; }
		}

		static Dictionary< GMProject, string > ProjectPaths = new Dictionary< GMProject, string >();

		public static string GetProjectPath( GMProject _project )
		{
			string path = string.Empty;
			// A null project gives an empty string, but a project that is not registered gives
			// null. Callers must handle both.
			if( _project == null )
				return path;
			if( !ProjectPaths.TryGetValue( _project, out path ) )
				return null;
			return path;
		}

		public static void AddProjectPath( GMProject _project, string _path )
		{
			ProjectPaths[_project] = _path;
		}

		public static void RenameProjectPath( GMProject _project, string _newName )
		{
			string oldPath = FileIO.FolderName( GetProjectPath( _project ) );
			string newPath = FileIO.PathCombine( oldPath, _newName + ".yyp" );

			// Only registered projects are renamed. The new name keeps the old folder, for example
			// dir/Old.yyp becomes dir/New.yyp.
			if( ProjectPaths.Remove( _project ) )
			{
				AddProjectPath( _project, newPath );
			}
		}

		public static void ChangeProjectPath( GMProject _project, string _newPath )
		{
			if( ProjectPaths.ContainsKey( _project ) )
			{
				ProjectPaths[_project] = _newPath;
			}
		}

		public static void AddProject( GMProject _project )
		{
			if( Projects.Contains( _project ) )
				return;

			Projects.Add( _project );
		}

		public static void SetProjectAsCurrent( GMProject _project )
		{
			if( Projects.Contains( _project ) )
				Current = _project;
		}

		/// <summary>The user's own project (the current one), as opposed to the prefab projects it uses.</summary>
		public static GMProject UserProject => Current;

		/// <summary>Where the environment's prefab packages are kept.</summary>
		public static PrefabCentralPaths PrefabCentralPaths { get; } = new PrefabCentralPaths();

		/// <summary>True when running inside the IDE (not a command-line tool).</summary>
		public static bool IsIDE = false;

		/// <summary>Sets where the environment's prefab packages are kept.</summary>
		public static void Init(string _prefabsFolder) { PrefabCentralPaths.EnvironmentPackagesFolderPath = _prefabsFolder; }

		/// <summary>True while a project load is under way.</summary>
		public static bool IsLoading => Loading != null;

		/// <summary>Developer setting: links the loader can't resolve are let through rather than failing.</summary>
		public static bool SerialiserDeveloperLeniencyMode = false;

		/// <summary>
		/// Makes a loaded project the current one; a project read from a read-only file system is
		/// marked read-only.
		/// </summary>
		public static void SetProjectActive( GMProject _project, bool _readOnlyFileSystem )
		{
			SetProjectAsCurrent( _project );
			if( _readOnlyFileSystem && _project != null )
				_project.isReadOnly = true;
		}

		/// <summary>
		/// LoadProject with the newer callbacks: success carries whether the project was upgraded
		/// from an older version, progress is a plain fraction, and a load that can't start (one is
		/// already running, or the project file can't be read) fails at once.
		/// </summary>
		public static void LoadProjectOnTask( string _path, bool _setActive, YYPSerialiser.SerialiserSettings _settings, bool _readOnlyFileSystem,
			Action<ResourceBaseLoadSuccess> _onSuccess, Action<float> _onProgress, Action<ResourceBaseLoadFailed> _onFailed )
		{
			bool started = LoadProject( _path, _setActive,
				( ResourceBase _res ) =>
				{
					IJSONSerialise js = _res;
					bool versionChanged = js.loadedVersion is not null && js.resourceVersion != null && js.loadedVersion.ToString() != js.resourceVersion;
					// each link whose resource was not found is left null, unless the settings choose failing
					bool fail = false;
					// (an import load keeps its whole links table)
					if( !ImportLoad )
						foreach( var link in ( (GMProject)_res ).PatchupReferences.Values.SelectMany( _file => _file.Values ).SelectMany( _sources => _sources ) )
							fail |= _settings?.ChooseExceptionOverNull?.Invoke( new YYPSerialiser.LookupFailDecisionMessage() ) == true;
					if( fail )
						_onFailed?.Invoke( new ResourceBaseLoadFailed( _res, new Exception( "Missing links in project " + _path ) ) );
					else
						_onSuccess?.Invoke( new ResourceBaseLoadSuccess( _res, versionChanged ) );
				},
				( ResourceBase _res, float _progress ) => _onProgress?.Invoke( _progress ),
				( ResourceBase _res ) => _onFailed?.Invoke( new ResourceBaseLoadFailed( _res, new Exception( "Could not load project " + _path ) ) ) );
			if( !started )
				_onFailed?.Invoke( new ResourceBaseLoadFailed( null, new Exception( Loading != null ? "Another project is loading" : "Could not read project " + _path ) ) );
		}

		public static bool CloseProject( GMProject _project )
		{
			if( Projects.Remove( _project ) )
			{
				ProjectPaths.Remove( _project );
				return true; // signal the UI to update its list (async)
			}

			return false;
		}

		public static void PauseFileWatcher( bool _paused )
		{
			if( ( Current != null ) && ( Current.Watcher != null ) )
			{
				Current.Watcher.Enabled = !_paused;
			}
		}

		/// <summary>Runs _action with the project's file watcher paused, so its own file writes raise no change events.</summary>
		public static void PauseFileWatcherAndDo( System.Action _action )
		{
			PauseFileWatcher( true );
			try
			{
				_action();
			}
			finally
			{
				PauseFileWatcher( false );
			}
		}

		// return failure if not already loading
		public static bool LoadProject( string _path, bool _setActive, ResourceBase.OnLoadSaveSuccess _onSuccess, ResourceBase.OnLoadSaveUpdate _onUpdate, ResourceBase.OnLoadSaveFailed _onFailed )
		{
			// Only one load can run at a time. Loading also makes FindResource and the reference
			// helpers target the loading project, not Current.
			if( Loading != null )
				return false;

			GMProject project = ResourceBase.Deserialise< GMProject >( _path );
			if( project == null )
			{
				Loading = null;
				return false;
			}

			// add project to list of loaded projects
			Projects.Add( project );
			AddProjectPath( project, _path );
			Loading = project;
			// This is set before Loading is cleared, so resources the watcher sees during the load
			// are queued as pending.
			project.Watcher.Enabled = EnableFileWatcher;

			// start loading all the resources on a thread
			Task.Run(() => {
				DateTime started = DateTime.Now;
				project.Load(
					_path,
					( ResourceBase t ) => // onSuccess
					{
						DateTime finished = DateTime.Now;
						TimeSpan duration = finished - started;
						Console.WriteLine( "Started: " + started.ToString() );
						Console.WriteLine( "Finished: " + finished.ToString() );
						Console.WriteLine( "Diff: " + duration.ToString() );

						// it's only the active project which gets changed
						if( _setActive )
							Current = project;

						if( _onSuccess != null ) _onSuccess( t );

						Loading = null;
						// the template object won't get built properly unless the project is saved
						FileIO.RequestProjectSave();
					},
					_onUpdate,
					( ResourceBase t ) => // onFailure
					{
						// clean up the failed load
						Loading = null;
						// Loading is cleared before the callback runs, so the callback may start
						// another load.
						Projects.Remove( t as GMProject );

						if( _onFailed != null ) _onFailed( t );
					}
				);
			} );

			return true;
		}

		// For use with deserialisation
		// ResourceLocator: name
		// ProjectPath: full path
		public static ResourceBase FindResource( string _name, string _path )
		{
			GMProject Project = Loading ?? Current;
			if( Project == null )
				return null;

			return Project.FindResource( _name, _path );
		}
		public static int CheckProjectFormat( string _path )
		{
			Dictionary< string, object > ProjectDict = ResourceBase.DeserialiseToDictionary( _path );
			// Only the presence of the resourceVersion key decides the format, not its value.
			if( ( ProjectDict != null ) && ProjectDict.ContainsKey( "resourceVersion" ) )
			{
				// 2.3.1 or newer project with resource version 1.x
				return 2;
			}
			// Old project with no resource versioning
			return 1;
		}
		internal static void AddIdReferenceLink( ResourceLocator _source, string _name, string _path )
		{
			GMProject Project = Loading ?? Current;
			if( Project == null )
				return;

			Project.AddIdReferenceLink( _source, _name, _path );
		}

		internal static void AddIdReferenceRedirect( string _oldKey, string _newKey )
		{
			GMProject Project = Loading ?? Current;
			if( Project == null )
				return;

			Project.AddIdReferenceRedirect( _oldKey, _newKey );
		}
	}
}
