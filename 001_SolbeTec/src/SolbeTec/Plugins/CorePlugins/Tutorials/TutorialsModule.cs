using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Layouts;
using SolbeTec.GUI.Gamemaker.Properties;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.LayoutsManager;
using SolbeTec.Plugins.CorePlugins.LayoutsManager.Gui;
using SolbeTec.Resources;
using SolbeTec.Resources.ResourceTypes;
using SolbeTec.User.Marketplace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.FileAPI;
using SolbeTec.Startup;
using Core;
using System.Text;

namespace SolbeTec.Plugins.CorePlugins.Tutorials
{
	/// <summary>
	/// Represents the module that loads and interprets information on tutorials for the IDE.
	/// </summary>
	public class TutorialsModule : IModule, IDisposable
	{
		// Store the ModulePackage upon initialisation for future reference (very useful!)
		private ModulePackage m_ide;
		public ModulePackage Package { get { return m_ide; } }

		private TutorialPackageData m_tutorialData = null;
		private string m_tutorialDir = null;
		private string m_tutorialProjectFile = null;
		private bool m_bLocalFile = false;

        // Store the name for the layout we'll look up and restore.
        private const string RestoreLayout_Command = "tutorial_window_restore";
        private const string kVideoWinLayoutName = "TutorialVideoWindow";
        private const string kTutorialWinLayoutName = "TutorialHtmlWindow";

        /// <summary>
        /// Resolved from the project that is current at the time of the call, so it follows
        /// whichever project is open.
        /// </summary>
        private string TutorialContentDir
        {
			get { return RalvoVel.Combine( ProjectManager.CurrentProjectDir, "TutorialContent" ); }
		}

		/// <summary>
		/// The initial size of the tutorials dock panel.
		/// If not locked to window minimum size, this will be adjusted by the width of the window automatically.
		/// </summary>
		[CSS( "tutorial_dock_size", "initial size for tutorial dock" )]
		public GUIAlignmentInput TutorialDockSize
		{
			get; set;
		}

        private bool m_bRestoreFromLayout = false;

		/// <summary>Called by PluginManager when the module is loaded.</summary>
		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;
            IDE.OnProjectLoaded += OnProjectLoaded;

			// Set initial values for the dockable size of the panel.
			TutorialDockSize = new GUIAlignmentInput( 300, eGUIAlignmentMode.GM_ALIGN_LOCK_WIDTH, true );
			StyleManager.Set( this, "tutorial_settings" );
		}

        /// <summary>
        /// Only a project carrying the TutorialProject metadata value starts a tutorial. Analytics
        /// are sent only when the tutorial data has a name.
        /// </summary>
        private void OnProjectLoaded()
        {
            GMProject proj = ProjectManager.Current;
            if (proj == null)
                return;

			// load tutorial
			// Check for a tutorial project
			string tutorialProj = proj.MetaDataValue( "TutorialProject" );

			if( !string.IsNullOrEmpty( tutorialProj ) )
			{
                m_tutorialData = new TutorialPackageData( proj );

				// Checking to see if the tutorial data actually exists before launching everything
				if( m_tutorialData != null )
				{
					BeginTutorial();
				}

				if( m_tutorialData != null && !string.IsNullOrEmpty( m_tutorialData.Name ) ) {
					string type = "gml";
					if( proj.isDnDProject )
						type = "dnd";
					// format for analytics: category, action, label (optional), value (optional)
					string[] analyticData = { "tutorial_name", m_tutorialData.Name, "tutorial_type", type };
					IDE.Analytics.Send( "open_tutorial", analyticData );
				}
			}
            m_bRestoreFromLayout = false;
        }

		/// <summary>
		/// This function begins the tutorial by loading the tutorial html and the tutorial video html
		/// </summary>
		[Function("func_begin_tutorial", "show_tutorial_windows", "show tutorial in browser", "function")]
		public void BeginTutorial()
		{
			if( m_tutorialData == null )
				return;

			string tutorialContentDir = TutorialContentDir;

			// define path of main tutorial page
			string tutorialPath = FileIO.PathCombine( tutorialContentDir, "index.html" );

			// write html file to initial location if it doesn't already exist
			if( !FileIO.CheckFileExists( tutorialPath ) )
			{
				// Written only when no index.html exists yet, so a page that is already there is
				// kept. The iframes load page01.html and Tutorial_Video.html by relative path, so
				// both must sit in the same TutorialContent folder.
				string html =   "<html>\r\n" +
								"<head>\r\n" +
								"<title>" + m_tutorialData.Name + "</title>\r\n" +
								"</head>\r\n" +
								"<body>\r\n" +
								"    <iframe style=\"width: 100%; height: 59%;\" src=\"page01.html\"></iframe>\r\n" +
								"    <iframe style=\"width: 100%; height: 39%;\" src=\"Tutorial_Video.html\"></iframe>\r\n" +
								"</body>\r\n" +
								"</html>\r\n";

				FileIO.WriteTextFile( tutorialPath, html );
			}

			IDE.OpenBrowser( tutorialPath );
		}

		/// <summary>
		/// Waits for the listing, then returns the first .yyp found in the top folder only. Returns
		/// null when there is none.
		/// </summary>
		private static string FindProjectFile( string _directory )
		{
			string projectFile = null;
			FileSystem.GetDirectoryEntries( _directory, "*.yyp", System.IO.SearchOption.TopDirectoryOnly, ( _result, _userData ) => {
				string[] entries = _result as string[];
				if( entries.Length > 0 )
					projectFile = entries[ 0 ];
			}, null, null ).wait();

			return projectFile;
		}

		[Function( "func_launch_tutorial", "launch_tutorial", "open an installed tutorial project", "function" )]
		public void LaunchTutorial( string _packageId, string _localProjectPath )
		{
			string packageId = _packageId;
			
			m_tutorialData = null;
			// A local path is used as the project directory as is. Otherwise the package id names
			// a folder under the tutorials directory.
			m_bLocalFile = !string.IsNullOrEmpty( _localProjectPath );
			if( m_bLocalFile )
			{
				// use the actual directory yyz was imported from as project dir
				m_tutorialDir = _localProjectPath;
			}
			else
			{
				// use the tutorial installation directory as project dir
				m_tutorialDir = MacroExpansion.Expand( RalvoVel.Combine( TutorialInfo.GetTutorialsDirectory(), FileSystem.PlatformSafePath( packageId ) ) );
			}

			m_tutorialProjectFile = FindProjectFile( m_tutorialDir );

            if( !string.IsNullOrWhiteSpace( m_tutorialProjectFile ) && FileSystem.FileExists( m_tutorialProjectFile ).wait() == FileError.Ok )
            {
                string tutorialName;
				if( m_bLocalFile )
				{
					tutorialName = RalvoVel.GetFileNameWithoutExtension( _localProjectPath );
				}
				else
				{
					// The name is the last dot-separated part of the package id, so
					// "a.b.Platformer" gives "Platformer".
					string[] chunks = _packageId.Split( '.' );
					tutorialName = chunks.Length > 0 ? chunks.Last() : null;
				}
				ChooseSaveLocation( tutorialName );
            }
            else
            {
                MessageDialog.ShowWarning("Dialog_Error",
                    "Tutorial_ProjectFileMissing", new string[] { m_tutorialProjectFile }, true);
                Log.WriteLine(eLog.Verbose, "Failed to find tutorial project:{0}", new object[] { m_tutorialProjectFile });
            }
		}

		/// <summary>
		/// Builds a name that does not clash with any entry in projectPath, ignoring case.
		/// "Platformer" gives "Platformer_Tutorial", then "Platformer_Tutorial_2", "_3" and so on.
		/// A null or empty name gives "Tutorial". Invalid file name characters are removed first.
		/// If the listing fails, the base name is returned unchanged.
		/// </summary>
		private string GetTutorialSaveName( string projectPath, string _defaultName )
		{
			string baseName = !string.IsNullOrEmpty( _defaultName ) ? _defaultName + "_Tutorial" : "Tutorial";

			// Filter out all of the invalid file name characters from the base name
			// this should stop any issues of the chosen tutorial name having invalid characters in it
			char[] invalidChars = RalvoVel.GetInvalidFileNameChars();
			StringBuilder builder = new StringBuilder();
			foreach (char character in baseName)
			{
				if (!invalidChars.Contains(character))
				{
					builder.Append( character );
				}
			}
			baseName = builder.ToString();

			string projectName = baseName;

			FileSystem.GetDirectoryEntries( projectPath, "*", System.IO.SearchOption.TopDirectoryOnly, ( _result, _userData ) => {
				string[] entries = _result as string[];
				int counter = 1;
				for( int i = 0; i < entries.Length; i++ )
				{
					if( RalvoVel.GetFileName( entries[i] ).Equals( projectName, StringComparison.OrdinalIgnoreCase ) )
					{
						counter++;
						projectName = string.Format( "{0}_{1}", baseName, counter );
						// After each rename the scan starts over, so the new name is checked
						// against every entry, including the ones already passed.
						i = -1; // reset the loop
					}
				}
			}, ( _result, _message, _userData ) => {
				// Not really worried - means there isn't anything in main folder.
			}, null).wait();

			return projectName;
		}

		// Choose save location for tutorial and copy content folder.....
		private void ChooseSaveLocation( string _defaultName )
		{
			// Doing this in code instead of with a dialog file filter, as we want to create a new
			// empty dir as the project's location!
			string projectsFolder = MacroExpansion.Expand( "${my_projects_directory}" );

			string projectName = GetTutorialSaveName( projectsFolder, _defaultName );

			ISaveFileDialog dlg = FileSystem.SaveFileDialog();
			dlg.Filters.Add( new Tuple<string, string>( Language.GetString( "FileFilter_ProjectName" ), "*.*") );
			dlg.InitialDirectory = projectsFolder;
			dlg.FileName = projectName;

			// The chosen name becomes both a folder and the project name: choosing Foo in Projects
			// gives Projects\Foo\Foo.yyp. Any extension that is typed is dropped.
			dlg.ShowDialog( ( _result, _userData ) => {
				// Work out the final project folder and file,
			    // make sure when importing a .yyz/zippped project we use the new file for the project:
			    // the new name may be different if another project with the same name existed

				string fileName = _result as string;
				string newProjectName = RalvoVel.GetFileNameWithoutExtension( fileName );
				string projectPath = RalvoVel.Combine( RalvoVel.GetDirectoryName( fileName ), newProjectName );

				string projectFile = RalvoVel.Combine( projectPath, newProjectName + ".yyp" );

				BeginTutorialImport( projectFile );
			}, ( _result, _message, _userData ) => {
				Log.WriteLine( eLog.Critical, "Tutorials: No project selected" );
			} );
		}

        private void BeginTutorialImport( string _newProjectPath )
        {
            // The current project is closed first. The new project is created from the tutorial's
            // .yyp only inside the close callback.
            IDE.CloseProject(() => {
                // we'll pass in the tutorial project file here, not a .yyz
                ProjectManager.OpenNewProjectFromPackage(m_tutorialProjectFile, _newProjectPath);
            }, true);
        }

	 #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~TutorialsModule()
        {
            Dispose(false);
        }
        #endregion
		private bool disposed;

        private HashSet<string> m_completedPages = new HashSet<string>();
        private HashSet<int> m_completedVideos = new HashSet<int>();
        private string m_currentPageUrl;
        private DateTime m_currentPageStartTime;
        private const int kMinPageTimeSeconds = 5;
        private bool m_bTutorialCompleted;
    }
}
