/*
 * Reconciles the project's included-file resources with the contents of the datafiles folder under
 * the project directory. ScanIncludedFiles requests a recursive listing and hands it to
 * FullScanResult as a callback. FullScanResult sorts entries into folders, valid files and files
 * with invalid names. It then registers folders, creates resources for new files and deletes
 * resources whose files are gone. It prunes the folder tree through DeleteFolderIsNotOnDisk, saves
 * incrementally when anything was added or removed, and lists invalid names in a dialog and the
 * studio console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.CorePlugins
{
	[ModuleName("Datafile Scanner", "Deals with updates and changes to the included files")]
	class DataFileScanner :IModule
	{
		public ModulePackage Package { get { return m_ide; } }
		private ModulePackage m_ide = null;

		/// <summary>
		/// Only set by Dispose(bool); nothing else in the class reads it.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Scan the datafiles folder for changes
		/// </summary>
		[Function("perform_included_file_scan","included_file_scan", "perform data file scan", "command")]
		[InputDefault( "CTRL+SHIFT+Q", Level = eInputLevel.Global )]
		public void ScanIncludedFiles()
		{
			// When the macro expands to null or empty, no scan is requested at all.
			if(string.IsNullOrEmpty(MacroExpansion.Expand("${project_dir}")))
			{
				return;
			}

			// Entries are returned as full paths under the expanded project directory, which
			// FullScanResult later trims with startIdx.
			SolbeTec.FileAPI.FileSystem.GetDirectoryEntries( RalvoVel.Combine("${project_dir}", "datafiles"), "*.*", SearchOption.AllDirectories, FullScanResult, null );
		}

		private void FullScanResult( object _filesAndFolders, object _userdata )
		{
			Log.WriteLine( eLog.Default, "datafiles folder scan refresh" );

			// The callback payload is expected to be a string array of every file and folder
			// found.
			string[] data = (string[])_filesAndFolders;

			int resultCount = data.Count();

			List<string> files = new List<string>( resultCount );
			List<string> badFiles = new List<string>( resultCount );
			List<string> folders = new List<string>( resultCount );

			foreach (string filename in data)
			{
				try
				{
					// Entries that fail here, for example ones removed since the listing, are
					// logged to the console and skipped.
					if(File.GetAttributes( filename ).HasFlag( FileAttributes.Directory ))
					{
						folders.Add( filename );
					}
					else
					{
						//Ignore any yy files, they are metadata.
						if(filename.EndsWith(".yy"))
						{
							// This is a case-sensitive suffix check, so a name ending in ".YY" is
							// not skipped.
							continue;
						}
						string fname = RalvoVel.GetFileName( filename );
						// Only the final name segment is tested, so directory separators in the
						// path never make a file bad. Bad files are reported by name only and
						// never become resources.
						if(fname.IndexOfAny( Path.GetInvalidFileNameChars() ) != -1)
						{
							badFiles.Add( fname );
						}
						else
						{
							files.Add( filename );
						}
					}
				}
				catch(Exception e)
				{
					Console.WriteLine( "DataFileScanner.FullScanResult {0}: {1}", filename, e.Message );
				}
			}

			//We need to exclude the project directory
			int startIdx = MacroExpansion.Expand( "${project_dir}" ).Length + 1;

			foreach (string folder in folders)
			{
				// Removes the project directory and its separator. For example, with project dir
				// "C:\proj" startIdx is 8, so "C:\proj\datafiles\a\x.png" becomes
				// "datafiles\a\x.png".
				string afterDatafilesName = folder.Substring( startIdx );
				ResourceManager.AddFolderResource( "Default", afterDatafilesName );
			}

			//Remove any deleted files

			//First, get all the included files
			List<GMIncludedFile_Controller> resources = ResourceManager.RetrieveResourceListByType<GMIncludedFile_Controller>();

			//We might need to re-save the project if we delete any files
			List<string> newFiles = new List<string>();

			foreach (string f in files)
			{
				bool isANewFile = true;
				string afterDatafilesName = f.Substring( startIdx );
				// A matched resource is removed from the list, so each resource pairs with at most
				// one file. After this loop, resources holds only entries with no file on disk.
				// Paths are compared case-insensitively.
				for(int i=0; i < resources.Count; ++i)
				{
					GMIncludedFile_Controller res = resources[ i ];
					if(string.Equals( RalvoVel.Combine( res.resourceDirectory(), res.fileName ), afterDatafilesName, StringComparison.OrdinalIgnoreCase ))
					{
						isANewFile = false;
						resources.RemoveAt( i );
						break;
					}
				}

				if(isANewFile)
				{
					newFiles.Add( afterDatafilesName );
				}
			}

			//Add new files to the project
			foreach (string file in newFiles)
			{
				string fileName = RalvoVel.GetFileName( file );
				GMIncludedFile_Controller configAdapter = null;
				// Looks for an unmatched resource with the same file name, such as a file moved
				// from datafiles\a\x.png to datafiles\b\x.png. Its controller is passed to
				// CreateDataFile for the new entry, and the old entry is still deleted below.
				foreach (GMIncludedFile_Controller incFile in resources)
				{
					if(incFile.fileName.Equals( fileName, StringComparison.OrdinalIgnoreCase ))
					{
						configAdapter = incFile;
						break;
					}
				}
				ResourceManager.CreateDataFile( file, configAdapter );
			}

			//Remove any files that are in the project , but no longer on disk
			foreach (GMIncludedFile_Controller res in resources)
			{
				Log.WriteLine( eLog.Default, "Removing resource:{0}", RalvoVel.Combine( res.filePath, res.fileName ) );
				// Every resource left unmatched is deleted.
				ResourceManager.DeleteResource( res.id, true, true, false );
			}

			//Now we've done files, deal with folders
			GMFolder_Controller datafileFolder = ResourceManager.GetRootResourceFolder(eResource.IncludedFile, "Default");
			
			// The folders list holds absolute paths, which is why DeleteFolderIsNotOnDisk expands
			// each folder's path before comparing.
			DeleteFolderIsNotOnDisk( datafileFolder, folders );

			//If we are either added or removed files, we need to save the project
			if(newFiles.Any() || resources.Any())
			{
				IDE.SaveProjectIncremental();
			}

			//Now handle bad files
			if(badFiles.Any())
			{
				//Tell the user about the bad file
				MessageDialog dlg = MessageDialog.ShowLayout( "InvalidIncludedFilenamesDialog", "INVALID_INCLUDEDFILE_NAME_TITLE", "INVALID_INCLUDEDFILE_NAME_MSG", null );
				dlg.StyleName = "invalidfiles_dialog";
				ListBox invalidFiles = dlg.FindGadget<ListBox>( "invalidfile_listbox" );
				string badFilenameFormat = Language.GetString( "INVALID_INCLUDEDFILE_NAME" );
				foreach(string name in badFiles)
				{
					Label label = new Label( name );
					invalidFiles.AddListItem( label );

					//We also write this to the console
					StudioConsole.WriteLine( badFilenameFormat, name );
				}
			}
			if(WindowManager.OnFileScanComplete != null)
				WindowManager.OnFileScanComplete.Throw( newFiles );
		}

		private void DeleteFolderIsNotOnDisk( GMFolder_Controller _datafileFolder, List< string > _folderList )
		{
			// Walks the resource folder tree depth-first. A folder whose expanded path is not in
			// the list is deleted and removed from its parent's children. A folder that is present
			// is descended into, so missing subfolders are found at any depth. The comparison is
			// exact and case-sensitive.
			foreach(Guid child in _datafileFolder.children)
			{
				// Children that are not folder controllers, such as file resources, are skipped.
				GMFolder_Controller folder = ResourceManager.RetrieveResourceController<GMFolder_Controller>( child );
				if(null == folder)
				{
					continue;
				}
				string folderPath = MacroExpansion.Expand( RalvoVel.Combine( "${project_dir}", ResourceManager.MakePath( "Default", folder ) ) );

				//If this folder is no longer in the folder list, destroy it
				if(!_folderList.Contains( folderPath ))
				{
					ResourceManager.DeleteResource( folder.id, true, true, false );
					List<Guid> children = _datafileFolder.children;
					children.Remove( folder.id );
					_datafileFolder.children = children;
				}
				else
				{
					DeleteFolderIsNotOnDisk( folder, _folderList );
				}
			}
		}

		#region IModule implementation
		/// <summary>
		/// Stores the package returned by Package; no other setup is done.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;
		}
		#endregion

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

        ~DataFileScanner()
		{
			Dispose(false);
		}
	}
}
