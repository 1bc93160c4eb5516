/*
 * Keeps each project resource's source-control state in the IDE in step with what the repository
 * reports. Only one instance stays active: Initialise records it and hooks project close, which
 * deactivates the module, and Dispose clears the record and removes the hook. StatusAll requests
 * status for the whole repository, but only while the open project's options enable source
 * control. StatusUpdate takes a file status and a list of paths, matches each path to a project
 * resource and sets that resource's state. The plugin class registers the module through a create
 * command.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CorePlugins.Attributes;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using static SolbeTec.Resources.FileIO;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.KeyboardShortcuts;
using File = System.IO.File;
using SolbeTec.Core;
using System.Reflection.Metadata;
using ResourceStateFlag = SolbeTec.Resources.ResourceSCMState;

namespace SolbeTec.Plugins.SourceControlStatus
{
	[global::CorePlugins.Attributes.Module( "SCM Status", "Gets the status of an SCM repository" )]
	public class SourceControlStatus : IProvideIDE, IDisposable, IShortcutContext
	{
		/// <summary>
		/// Set by the first Initialise and cleared by Dispose(true), so a later instance can take
		/// over only after the current one is disposed.
		/// </summary>
		private static SourceControlStatus ms_instance;

		public ModulePackage Package { get; private set; }

		public void Initialise( ModulePackage _ide )
		{
			// only allow one instance
			if ( ms_instance != null )
			{
				// A second instance deactivates itself and returns without hooking project close.
				PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
				return;
			}

			// record this instance
			ms_instance = this;

			IDE.OnProjectClosed.DoEveryTime( OnProjectClosed );

		}

		private bool IsActive()
		{
			// Gives false when no project is open or its main options are missing, as well as when
			// option_sci_usesci is off.
			return ProjectInfo.Current?.GetOptions<GMMainOptions>()?.option_sci_usesci==true;
		}

		private void OnProjectClosed()
		{
			PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
		}

		[PluginFunction("source_control_update_status_all", "source_control_status_all", "Trigger status update", "command")]
		public void UpdateStatus()
		{
			StatusAll();
		}
		[PluginFunction("source_control_status_finished_importing", "import_project_end", "Add Callbacks", "command")]
		public void OnFinishedImport()
		{
			StatusAll();
		}
		[PluginFunction("save_project_as_complete", "", "be notified when a project is saved to a new location as our icons are likely wrong", "command")]
		public void SaveProjectAs()
		{
			if(!IsActive())
			{
				return;
			}
			// Every resource and the project itself are reset to none, so StatusAll starts from
			// blank states after the project moves.
			foreach(var rb in SolbeTec.Resources.ProjectInfo.Current.GetProjectResources(ContainerSorting.None, true))
			{
				rb.SCMState = ResourceSCMState.none;
			}
			SolbeTec.Resources.ProjectInfo.Current.SCMState = ResourceSCMState.none;
			StatusAll();
		}
		public void StatusAll()
		{
			if(!IsActive())
			{
				return;
			}
			SourceControlAction sca = new SourceControlAction("SourceControlAction:StatusAll");
			sca.Status( SourceControl.STATUS_ALL );
			sca.End( false );
		}

		[PluginFunction( "source_control_status_update", "update_source_control_status", "Update Source Control Status", "command" )]
		public void StatusUpdate( SourceControl.FileStatus _status, List<string> _paths )
		{
			if ( _paths == null )
				return;

			if ( ProjectInfo.Current == null )
				return;

			if (!IsActive())
			{
				return;
			}

			// The project's own file name: a project named "Game" gives "Game.yyp", matched only
			// when a path has a single part.
			string basePath = ProjectInfo.Current.name + ".yyp";

			foreach ( string path in _paths )
			{
				if ( !string.IsNullOrWhiteSpace( path ) )
				{

					// Example: "\\objects\\obj_player\\obj_player.yy" becomes
					// ["objects","obj_player","obj_player.yy"], and parts[1], "obj_player", is
					// looked up as the resource name.
					string[] parts = path.Replace( '\\', '/').Trim('/').Split( '/' );

					string resourceName = null;
					ResourceBase resource = null;
					if ( parts.Length > 0 )
					{
						// Paths whose first folder is datafiles or options are skipped entirely.
						if(parts[0]=="datafiles" || parts[0]=="options")
						{
							continue;
						}
						if ( parts.Length > 1 )
						{
							resourceName = parts[ 1 ];
							resource = ProjectInfo.Current.FindResourceByName( resourceName, null );
						}
						else
						{
							resourceName = parts[ 0 ];
							if ( resourceName == basePath )
								resource = ProjectInfo.Current;
						}
					}

					// Paths that match no resource are ignored without any message.
					if ( resource != null )		// we found a match
					{
						switch ( _status )
						{
						case SourceControl.FileStatus.Dirty:
							resource.SCMState = ResourceSCMState.changed;
							break;
						case SourceControl.FileStatus.NotReady:
							resource.SCMState = ResourceSCMState.pending;
							break;
						case SourceControl.FileStatus.Clean:
							resource.SCMState = ResourceSCMState.none;
							break;
						// Any status other than Dirty and NotReady clears the state, just as Clean
						// does.
						default:
							resource.SCMState = ResourceSCMState.none;
							break;
						}
					}
				}

			}
		}

		#region IDisposable implementation
		/// <summary>
		/// Dispose the Source Control Plugin
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		bool disposed = false;
		protected virtual void Dispose( bool disposing )
		{
			if ( !this.disposed )
			{
				// When this runs from the finalizer, the singleton and the event hook are left
				// untouched.
				if ( disposing )
				{
					// Dispose of owned resources
					ms_instance = null;

					IDE.OnProjectClosed.Remove( OnProjectClosed );
				}
			}
			disposed = true;
		}

		~SourceControlStatus()
		{
			Dispose( false );
		}

		#endregion
	}

	public class SourceControlStatusPlugin : global::CorePlugins.IPlugin
	{
		public string Name
		{
			get { return "SourceControlStatus"; }
		}

		public string FeatureFlag => "";
		public void Initialise( out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands )
		{
			pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();

			// This create command is tied to the SourceControlStatus type.
			pluginCommands.Add( new global::CorePlugins.Attributes.PluginFunction( "source_control_status", "source_control_git_status", "Source Control Status", "create", typeof( SourceControlStatus ) ) );
		}

		public void Unload()
		{
		}
	}
}
