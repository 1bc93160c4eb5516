/*
 * Turns a command string into queued commands and runs them one at a time. ParseCommands splits
 * the string on ';' and each piece into a name before '?' and name=value pairs joined by '&'. Only
 * names registered in the constructor are kept, and they are pushed onto a stack. Update pops one
 * command per call and dispatches it to its handler, which opens a browser, reopens a project,
 * shows a folder or help, or raises a video event. Parsing and popping both lock m_lock around the
 * stack.
 */
using Core;
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.General;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Layouts;
using SolbeTec.GUI.Gamemaker.Properties;
using SolbeTec.Resources;
using SolbeTec.User.Marketplace;

namespace SolbeTec.Plugins.CorePlugins.Tutorials
{
    public class SchemaLinkParser
    {
		private delegate void CmdFunc( ScriptCmd _cmd );

		public const string ARG_RESNAME = "name";
		public const string ARG_RESTYPE = "type";
        public delegate void VideoPositionCallback( int _playlistIndex, int _playbackSeconds );

        public WeakEvent<VideoPositionCallback> OnVideoPositionUpdate = null;
        public WeakEvent<Action> OnVideoPositionRequest = null;
        public WeakEvent<Action> OnVideoPlayerReady = null;
		public WeakEvent<Action> OnVideoPlayerEnded = null;
		
		/// <summary>
		/// Keys are lower-cased names, filled only by AddCommand.
		/// </summary>
		private Dictionary<string, CmdFunc> m_commandMap = null;

		/// <summary>
		/// A stack, so the last command parsed runs first: "a;b" runs b on the first Update and a
		/// on the next.
		/// </summary>
		private Stack<ScriptCmd> m_commands = new Stack<ScriptCmd>();
		private string m_baseDir = null;
		private string m_currentCommand = string.Empty;

		object m_lock = new object();

		public SchemaLinkParser(string _baseDir)
		{
			m_baseDir = _baseDir;
			m_commandMap = new Dictionary<string, CmdFunc>();
			AddCommand( "openBrowser", OpenInBrowser );
			AddCommand( "loadProject", LoadProject );
			AddCommand( "ShowFiles", ShowFiles );
            AddCommand( "SetVideoPosition", SetVideoPosition );
            AddCommand( "ReturnVideoPosition", ReturnVideoPosition );
            AddCommand( "OnPlayerReady", OnPlayerReady );
            AddCommand( "OnPlayerEnded", OnPlayerEnded );
            AddCommand( "ShowHelp", ShowHelp );
			AddCommand( "GetTutorials", ShowTutorialsPage );
		}

		void AddCommand(string _cmdName, CmdFunc _function)
		{
			// Lower-casing here and in ParseCommand makes names case-insensitive, so "ShowFiles"
			// and "showfiles" match the same entry. Adding a name twice replaces the earlier
			// handler.
			m_commandMap[_cmdName.ToLower()] = _function;
		}

		public void ParseCommands(string _cmdString)
		{
			// Empty pieces, such as the one after a trailing ';', give an empty name that is not
			// registered and is dropped.
			string[] cmds = _cmdString.Split( ';' );

			foreach( string cmd in cmds )
			{
				ParseCommand( cmd );
			}
		}

		void ParseCommand(string _cmdString)
		{
			// For "openBrowser?url=x&y", the name is "openBrowser" and the one argument is url=x.
			// "y" has no '=' and is skipped. Only the first '=' splits, so "a=b=c" gives a value
			// of "b=c".
			int splitchar = _cmdString.IndexOf( '?' );

			List<ScriptCmd.Argument> cmdargs = new List<ScriptCmd.Argument>();
			string cmd = string.Empty;
			if( splitchar != -1 )
			{
				cmd = _cmdString.Substring( 0, splitchar );
				string argsString = _cmdString.Substring( splitchar + 1 );
				string[] args = argsString.Split( '&' );

				foreach( string arg in args ) {
					splitchar = arg.IndexOf( '=' );
					if( splitchar != -1 ) {
						string argname = arg.Substring( 0, splitchar );
						string argvalue = arg.Substring( splitchar + 1 );
						cmdargs.Add( new ScriptCmd.Argument(argname, argvalue ) ); 
					}
				}
			}
			else
				cmd = _cmdString;

            lock (m_lock) { 
			    cmd = cmd.ToLower();
			    CmdFunc f;
			    if( m_commandMap.TryGetValue( cmd, out f ) )
			    {
				    // Unknown names are dropped silently. The lower-cased name is stored so that
				    // ExecuteCommand can find it in the map.
				    m_commands.Push( new ScriptCmd( cmd, cmdargs ) );
			    }
            }
        }

		public void Update()
		{
            lock (m_lock) { 
			    // Only one command runs per call, and it runs while the lock is held, so parsing
			    // on another thread waits until the handler returns.
			    if( m_commands.Count > 0 )
			    {
				    ScriptCmd cmd = m_commands.Pop();
				    ExecuteCommand( cmd );
			    }
            }
        }

		void ExecuteCommand(ScriptCmd _cmd)
		{
			CmdFunc f;
			if( m_commandMap.TryGetValue( _cmd.Type, out f ) )
			{
				m_currentCommand = _cmd.Type;
				f( _cmd );
				m_currentCommand = string.Empty;
			}
		}

		void OpenInBrowser( ScriptCmd _cmd )
		{
			string browserURL;
			bool gotArg = _cmd.FindArgValue( "url", out browserURL );
			if( gotArg )
				IDE.OpenBrowser( browserURL );
		}

		void LoadProject( ScriptCmd _cmd )
		{
			string projectFilename;
			bool gotArg = _cmd.FindArgValue( ARG_RESNAME, out projectFilename );
			if( gotArg )
			{
				// The project name is taken relative to the base directory, and the new project is
				// opened only in the close callback.
				string projFile = RalvoVel.Combine( m_baseDir, projectFilename );
				IDE.CloseProject( () => { IDE.OpenProject( projFile, true, false ); }, true );
			}
		}

		void ShowFiles( ScriptCmd _cmd )
		{
			string path;
			bool gotArg = _cmd.FindArgValue( "path", out path );
			if( gotArg )
			{
				string dir = MacroExpansion.Expand( RalvoVel.Combine( m_baseDir, FileSystem.PlatformSafePath(path) ) );
                dir = RalvoVel.GetFullPath(new Uri(dir).LocalPath);

				string fileName = RalvoVel.GetFileName( path );

				// Climbs to the nearest existing ancestor directory and returns without opening
				// anything if no ancestor exists.
				while( FileSystem.DirectoryExists( dir ).wait() != FileError.Ok )
				{
					dir = RalvoVel.GetDirectoryName( dir );
					if( string.IsNullOrWhiteSpace( dir ) )
						return;
				}

                IDE.OpenBrowser(dir);
			}
		}

        void ShowHelp( ScriptCmd _cmd )
        {
			string tag;
            string keyWord;
			// A keyword wins over a tag, and with neither, general help is shown.
			if( _cmd.FindArgValue( "keyword", out keyWord ) )
            {
				Command.execute("show_function_help", keyWord, "tutorial");
            }
			else if( _cmd.FindArgValue( "tag", out tag ) )
			{
				Command.execute("show_ide_help", tag );
			}
			else
			{
				Command.execute("show_help");
			}
        }

		void ShowTutorialsPage( ScriptCmd _cmd )
		{
			Command.execute( "show_tutorials_page" );
		}

        void SetVideoPosition( ScriptCmd _cmd )
        {
        }

        void ReturnVideoPosition( ScriptCmd _cmd )
        {
			// The index starts at -1 and the seconds at 0 before the argument lookups.
			int index = -1;
			_cmd.FindArgValueInt( "index", ref index );
			int seconds = 0;
            _cmd.FindArgValueInt( "seconds", ref seconds );

            if (OnVideoPositionUpdate != null)
                OnVideoPositionUpdate.Throw( index, seconds );
        }

        void OnPlayerReady( ScriptCmd _cmd )
        {
            if (OnVideoPlayerReady != null)
                OnVideoPlayerReady.Throw();
        }

        void OnPlayerEnded(ScriptCmd _cmd)
        {
            if (OnVideoPlayerEnded != null)
                OnVideoPlayerEnded.Throw();
        }
    }
}
