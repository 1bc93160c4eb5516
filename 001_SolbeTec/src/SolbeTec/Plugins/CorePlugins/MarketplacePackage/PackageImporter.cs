/*
 * Imports a marketplace package into the current IDE session by running a chain of asynchronous
 * jobs on one JobQueue. ImportPackage creates a unique temp tree with extract, mvc and converted
 * folders and queues extraction. It then either queues type identification, which appends the
 * type-specific jobs while the queue runs, or appends those jobs directly, each set starting with
 * manifest verification. Project packages are loaded as they are, while asset packages and
 * extensions are rebuilt into an empty MVC project and converted. The chosen resources, or all of
 * them, are then copied into the current project, or the result is opened as a new project.
 * ImportComplete, passed to Run as the completion handler, closes temp projects, reports errors
 * and deletes the temp tree.
 */
using Core.CoreOS.FileAPI;
using Request;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using SolbeTec.Core.Network;
using SolbeTec.Core.System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.UUID;
using SolbeTec.FileAPI;
using SolbeTec.GMX;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.User.Marketplace;
using static SolbeTec.Resources.ProjectConversion;

namespace SolbeTec.Plugins.CorePlugins.MarketplacePackage
{
	#region PackageImporter

	/// <summary>
	/// Runs one import at a time: the fields carry state from one job to the next and are
	/// overwritten by each new import, so jobs depend on the order they were queued in.
	/// </summary>
	internal class PackageImporter
	{
		/// <summary>
		/// Drives the progress bars, window focus and the resource selector dialog.
		/// </summary>
		private IWindowInterface			m_windowMan;
		/// <summary>
		/// Selector for the current import; it stays null when all assets are imported and is
		/// cleared in ImportComplete. A non-null NewProjectPath redirects ImportSelectedAssets to
		/// open a new project instead of copying.
		/// </summary>
		private ResourceSelector2			m_resSelector;

		/// <summary>
		/// The package being imported; IdentifyPackageType may overwrite its PackageType.
		/// </summary>
		private PackageInfo					m_asset;
		private string						m_packageName;					// display name of the package
		/// <summary>
		/// Parsed assetpackage.yy; its resources list feeds ImportAllMVCAssets.
		/// </summary>
		private AssetPackage				m_assetPackage;
		private MarketplaceDownload.DownloadResult	m_installResultCB;
		/// <summary>
		/// Fallback progress sink, used by UpdateProgressIndicator only while m_progressType is
		/// null.
		/// </summary>
		private MarketplaceDownload.DownloadProgress m_installProgressCB;
		/// <summary>
		/// Id of the progress bar now being driven, or null when none is active.
		/// </summary>
		private string						m_progressType;

		/// <summary>
		/// ImportComplete reads FailedJob from this queue to tell a user cancel from an error.
		/// </summary>
		private JobQueue					m_jobQueue;
		/// <summary>
		/// Unique per import; extract, mvc and converted are created under it and the whole tree is
		/// deleted in ImportComplete.
		/// </summary>
		private string						m_tempRootDir;
		private string						m_tempExtractDir;
		private string						m_tempMVCDir;
		private string						m_tempConvertedDir;
		/// <summary>
		/// Empty MVC project (mvc.yyp) that YYMP and GMEZ imports fill before conversion.
		/// </summary>
		private string						m_tmpMVCProjPath;

		/// <summary>
		/// Source project the resources are copied from. ImportComplete closes and deletes it
		/// unless ConvertMVCProject already handed it to the IDE.
		/// </summary>
		private GMProject					m_packageProject;
		private Action						m_completionCallback;			// custom onComplete handler

		/// <summary>
		/// Set in ImportPackage and cleared as the last state change in ImportComplete; a call made
		/// in between only refocuses the dialog.
		/// </summary>
		private bool						m_bImportInProgress;

		private Window ActiveWindow { get; set; }						// used on error only

		/// <summary>
		/// Layout name passed to ResourceSelector2.
		/// </summary>
		private const string kResourceSelectorImportLayout = "ResourceSelectorImport";

		private bool						m_bImportAllAssets;				// bypass ResourceSelector and import everything
		private string						m_destProjectFilepath;			// "" means create a new temp project (used for previews)
		private bool						m_bInputBlocked;

		/// <summary>
		/// Forwarded to ProjectManager.OpenNewProjectFromPackage.
		/// </summary>
		private bool						m_bSendProjectOpenAnalytic;

		// fields for Extension(GMEZ) import
		private string						m_extensionGmxFile;
		/// <summary>
		/// Names of the resources listed under IncludedResources; null means the gmx file could not
		/// be read or loaded.
		/// </summary>
		private List<string>				m_extensionResourceList;
		/// <summary>
		/// Created fresh for each GMEZ import; it receives the extension and its resources and
		/// raises the load progress and completion events.
		/// </summary>
		private GMXFile						m_gmxFile;
		/// <summary>
		/// Set by LoadExtensionGMX; read only when the extension lists no resources.
		/// </summary>
		private bool						m_bAddCompatibilityScripts;


		/// <summary>
		/// Calls IDE.BlockInput or IDE.UnblockInput only when the value changes, so repeated sets
		/// never add extra block or unblock calls.
		/// </summary>
		private bool InputBlocked
		{
			get { return m_bInputBlocked; }
			set
			{
				if (value != m_bInputBlocked)
				{
					m_bInputBlocked = value;

					if (value) { 
						IDE.BlockInput(); 
					} else { 
						IDE.UnblockInput(); 
					}

					Console.WriteLine("InputBlocked=>{0}", value);
				}
			}
		}

		public PackageImporter(IWindowInterface _windowInterface)
		{
			m_windowMan = _windowInterface;
		}

		/// <summary>
		/// Builds a unique root from the package name plus the first 8 characters of a new GUID,
		/// for example "pkg" becomes "pkg_1a2b3c4d" under the temp directory, then creates the root
		/// and its three subfolders. Each call is waited on, so the folders exist before any job
		/// runs.
		/// </summary>
		private void CreateTempDirectories(string _packageName)
		{
			// format: ${temp_directory}/cartoon_station_gui_hd_f5ebd85
			m_tempRootDir = SolbeTec.Core.Utils.RalvoVel.Combine("${temp_directory}", _packageName) + "_" + System.Guid.NewGuid().ToString().Substring(0, 8);
			// The macro is expanded only after the suffix is added, so the GUID stays part of the
			// folder name.
			m_tempRootDir = SolbeTec.Core.Utils.MacroExpansion.Expand(m_tempRootDir);

			// Clears any leftover folder with the same name so the import starts from an empty
			// tree.
			FileSystem.DeleteDirectory(m_tempRootDir).wait();

			FileSystem.CreateDirectory(m_tempRootDir).wait();

			m_tempExtractDir = SolbeTec.Core.Utils.RalvoVel.Combine(m_tempRootDir, "extract");
			FileSystem.CreateDirectory(m_tempExtractDir).wait();

			m_tempMVCDir = SolbeTec.Core.Utils.RalvoVel.Combine(m_tempRootDir, "mvc");
			FileSystem.CreateDirectory(m_tempMVCDir).wait();

			m_tempConvertedDir = SolbeTec.Core.Utils.RalvoVel.Combine(m_tempRootDir, "converted");
			FileSystem.CreateDirectory(m_tempConvertedDir).wait();
		}

		/// <summary>
		/// Does nothing if no import has created a root yet. The delete is not waited on.
		/// </summary>
		private void DeleteTempDirectories()
		{
			if (!string.IsNullOrEmpty(m_tempRootDir))
			{
				FileSystem.DeleteDirectory(m_tempRootDir, null);
			}
		}

		// User initiated an install from Browse tab in marketplace
		// basically this is the same as an asset install
		internal void ImportPackage(PackageInfo _asset, bool _bImportAllAssets, Action _onComplete = null, string _newProjectFilepath = null, bool _sendProjectOpenAnalytic = true)
		{
			// This runs before the in-progress check, so a repeat request while the selector is
			// open brings that dialog to the front.
			ShowActiveWindow();

			// A repeated call queues nothing, and its _onComplete is never invoked.
			if (m_bImportInProgress)
			{
				// Calls that don't care about package import results (eg: new project from package)
				// Need to wait for import to finish before doing anything
				//
				return;
			}

			m_bSendProjectOpenAnalytic = _sendProjectOpenAnalytic;
			m_bImportAllAssets = _bImportAllAssets;
			m_destProjectFilepath = _newProjectFilepath;
			
			m_bImportInProgress		= true;
			m_asset					= _asset;
			m_packageName			= _asset.DisplayName;
			m_completionCallback	= _onComplete;

			// The temp folder uses PackageName, while messages and the dialog title use
			// DisplayName.
			CreateTempDirectories(_asset.PackageName);

			// The "Extract" bar covers extraction (0 to 0.8) and verification (0.8 to 1.0).
			StartProgressIndicator("Extract");

			m_jobQueue = new JobQueue();
			var jobs = m_jobQueue;

			// Common jobs
			jobs.AddJob("ExtractPackage",				(_result) => ExtractPackage(_asset.LocalFilename, m_tempExtractDir, _result));
			// An undefined type can only be decided by looking at the extracted files, so the
			// type-specific jobs are appended later by the identification job.
			if (_asset.PackageType == PackageInfo.ePackageType.Undefined) {
				jobs.AddJob("IdentifyPackageType",		(_cb) => IdentifyPackageType(_cb));
			} else {
				AddImportJobs(m_asset, m_destProjectFilepath);
			}

			// Run the job queue
			jobs.Run(ImportComplete, null);
		}

		// Jobs for specific yymp or yymps flavour
		//
		private void AddImportJobs(PackageInfo _asset, string _newProjectFilepath)
		{
			// Common jobs
			m_jobQueue.AddJob("VerifyPackage",	(_cb) => VerifyPackage(m_tempExtractDir, _cb));

			// Each branch appends its own job sequence after VerifyPackage; the same fields feed
			// all of them.
			if (_asset.PackageType == PackageInfo.ePackageType.YYMPS)
			{
				ImportYYMPS(_asset, _newProjectFilepath);
			}
			else if (_asset.PackageType == PackageInfo.ePackageType.YYMP)
			{
				ImportYYMP(_asset, _newProjectFilepath);
			} 
			else if (_asset.PackageType == PackageInfo.ePackageType.GMEZ)
			{
				ImportGMEZ(_asset, _newProjectFilepath);
			}
			else
			{
				// An unknown type queues only VerifyPackage, so no import jobs follow it.
				Log.WriteLine(eLog.Critical, "Import package of unknown type:", _asset.LocalFilename);
			}
		}


		// Identify package in case .yymp was not labeled as such
		private void IdentifyPackageType(JobResultCallback _jobResult)
		{
			// The jobs are appended before the job reports success, so they are already queued
			// when the queue moves on.
			Action<PackageInfo.ePackageType> setPackageType = (_ptype) =>
			{
				m_asset.PackageType = _ptype;
				AddImportJobs(m_asset, m_destProjectFilepath);
				_jobResult(true, null);
			};

			// look for characteristic filename for each import type
			FileSystem.GetFiles(m_tempExtractDir, "*.*", System.IO.SearchOption.TopDirectoryOnly, (_result, _userData) =>
			{
				// Only top-level file names are compared, without paths.
				List<string> fileList = (_result as string[]).Select(_f => SolbeTec.Core.Utils.RalvoVel.GetFileName(_f)).ToList();

				// The checks run in priority order: a .yyp wins over assetpackage.yy, which wins
				// over *.extension.gmx. A folder holding both a .yyp and assetpackage.yy is
				// treated as YYMPS.
				if (fileList.Find(_fname => _fname.EndsWith(".yyp", StringComparison.OrdinalIgnoreCase)) != null)
				{
					setPackageType(PackageInfo.ePackageType.YYMPS);
				}
				else if (fileList.Find(_fname => _fname.Equals("assetpackage.yy", StringComparison.OrdinalIgnoreCase)) != null)
				{
					setPackageType(PackageInfo.ePackageType.YYMP);
				}
				else if (fileList.Find(_fname => _fname.EndsWith(".extension.gmx", StringComparison.OrdinalIgnoreCase)) != null)
				{
					setPackageType(PackageInfo.ePackageType.GMEZ);
				}
				else
				{
					_jobResult(false, new ErrorResult("Marketplace_Package_UnknownPackageType"));
				}
			},
			(_result, _message, _userData) =>
			{
				_jobResult(false, new ErrorResult("Marketplace_Package_GenericError", _message));
			}).wait();
		}

		/// <summary>
		/// A YYMPS package is already a full project, so it needs no MVC conversion.
		/// </summary>
		private void ImportYYMPS(PackageInfo _asset, string _newProjectFilepath)
		{
			var jobs = m_jobQueue;

			// FindProjectFile runs inside the lambda, so it searches only after extraction has
			// finished; it passes null if no .yyp was found.
			if (_newProjectFilepath != null)
			{
				// Don't need to do anything further, just open the
				// package project in the new location
				jobs.AddJob("OpenPackageProject",		(_cb) => OpenPackageProject(FindProjectFile(m_tempExtractDir), _newProjectFilepath, _cb));
			}
			else
			{
				jobs.AddJob("LoadProject",				(_cb) => LoadPackageProject(m_tempExtractDir, _cb));
				jobs.AddJob("SelectResources",			(_jobResult) => ShowResourceSelector2(_jobResult));
				jobs.AddJob("ImportSelected",			(_cb) => ImportSelectedAssets(m_tempExtractDir, _cb));
			}
		}

		/// <summary>
		/// Builds the assets into the empty MVC project and converts it, either straight into the
		/// new project or into a temp converted.yyp used as the selector's source.
		/// </summary>
		private void ImportYYMP(PackageInfo _asset, string _newProjectFilepath)
		{
			m_tmpMVCProjPath = SolbeTec.Core.Utils.RalvoVel.Combine(m_tempMVCDir, "mvc.yyp");
			// Created synchronously when the jobs are appended; for an identified package that
			// happens inside the IdentifyPackageType job.
			ResourceManager.CreateEmptyMVCProject(m_tmpMVCProjPath);

			bool bOpenConvertedProject = _newProjectFilepath != null;

			var jobs = m_jobQueue;
			jobs.AddJob("ReadPackageFile",				(_result) => ReadPackageFile(_result));
			jobs.AddJob("ImportAllAssets",				(_result) => ImportAllMVCAssets(_result));

			// With a destination path, the converted project becomes the opened project and no
			// selection step is queued.
			if (bOpenConvertedProject)
			{
				jobs.AddJob("ConvertMVCProject",			(_cb) => ConvertMVCProject(_newProjectFilepath, true, _cb));
			}
			else
			{
				string outputProjectPath = Path.Combine(m_tempConvertedDir, "converted.yyp");
				jobs.AddJob("ConvertMVCProject", (_cb) => ConvertMVCProject(outputProjectPath, false, _cb));
				jobs.AddJob("SelectResources", (_jobResult) => ShowResourceSelector2(_jobResult));
				jobs.AddJob("ImportSelected", (_cb) => ImportSelectedAssets(outputProjectPath, _cb));
			}
		}

		// GMEZ == GameMaker: Studio Extension
		private void ImportGMEZ(PackageInfo _asset, string _newProjectFilepath)
		{
			// The three jobs below share this instance and must run in order: ReadExtensionGMX
			// sets the file path and resource list that the next two read.
			m_gmxFile = new GMXFile();
			m_tmpMVCProjPath = SolbeTec.Core.Utils.RalvoVel.Combine(m_tempMVCDir, "mvc.yyp");
			ResourceManager.CreateEmptyMVCProject(m_tmpMVCProjPath);

			bool bOpenConvertedProject = _newProjectFilepath != null;

			var jobs = m_jobQueue;

			// GMXExtensionName depends on m_extensionGmxFile, so the later jobs see the right
			// folder only after this job has run.
			jobs.AddJob("ReadExtensionGMX",				(_cb) => ReadExtensionGMX(m_tempExtractDir, _cb));
			jobs.AddJob("ImportExtensionGMX",			(_cb) => ImportExtensionGMX(_cb));
			jobs.AddJob("ImportGMXResources",			(_cb) => ImportExtensionGMXResources(m_tempExtractDir, _cb));

			if (bOpenConvertedProject)
			{
				jobs.AddJob("ConvertMVCProject",			(_cb) => ConvertMVCProject(_newProjectFilepath, true, _cb));
			}
			else
			{
				string outputProjectPath = Path.Combine(m_tempConvertedDir, "converted.yyp");
				jobs.AddJob("ConvertMVCProject", (_cb) => ConvertMVCProject(outputProjectPath, false, _cb));
				jobs.AddJob("SelectResources", (_jobResult) => ShowResourceSelector2(_jobResult));
				jobs.AddJob("ImportSelected", (_cb) => ImportSelectedAssets(outputProjectPath, _cb));
			}
		}
		
		// convert MVC project to Output project format and load it up
		private void ConvertMVCProject(string _outputProjectPath, bool bOpenConvertedProject, JobResultCallback _cb)
		{
			// Ends whichever bar is active before conversion, which runs without this importer's
			// progress bar.
			CompleteProgressIndicator();

			ProjectConversion.Begin(_outputProjectPath, false, true, (GMProject _project, bool _success) =>
			{
				// The MVC project is closed whether or not conversion succeeded; a failure is
				// reported with no reason.
				IDE.CloseMVCProject();

				if (!_success) { _cb(false, null); return; }

				m_packageProject = _project;

				// The converted project is opened as the IDE project, then deleted and cleared, so
				// ImportComplete skips its own close-and-delete step.
				if (bOpenConvertedProject)
				{
					IDE.OpenProject(ProjectInfo.GetProjectPath(m_packageProject), true, true);
					m_packageProject.Delete();
					m_packageProject = null;
				}

				_cb(true, null);
			});
		}

		/// <summary>
		/// Runs synchronously through wait(). It returns the first top-level .yyp in listing order,
		/// or null if there is none.
		/// </summary>
		private static string FindProjectFile(string _directory)
		{
			string projectFile = null;

			FileSystem.GetDirectoryEntries(_directory, "*.yyp", System.IO.SearchOption.TopDirectoryOnly, (_result, _userData) =>
			{
				string[] files = _result as string[];
				if (files.Length > 0)
				{
					projectFile = files[0];
				}
			}, null).wait();

			return projectFile;
		}

		/// <summary>
		/// Success means a project was returned; a failure carries no reason.
		/// </summary>
		private void OpenPackageProject(string _packageProjectFilePath, string _destProjectFilePath, JobResultCallback _cb)
		{
			m_windowMan.CompleteProgressBar("Extract");

			ProjectManager.OpenNewProjectFromPackage(_packageProjectFilePath, _destProjectFilePath, (GMProject _project) =>
			{
				bool success = (_project != null);
				_cb(success, null);
			}, m_bSendProjectOpenAnalytic);
		}

		/// <summary>
		/// Loads the extracted YYMPS project as a temp source project for the selector.
		/// </summary>
		private void LoadPackageProject(string _packageProjectDir, JobResultCallback _cb)
		{
			m_windowMan.CompleteProgressBar("Extract");

			string projectFile = FindProjectFile(_packageProjectDir);
			if (projectFile == null)
			{
				Console.WriteLine("FAIL - no .yyp file");
				_cb(false, null); return;
			}

			// ImportLoad stays true until one of the load callbacks resets it.
			ProjectInfo.ImportLoad = true;

			// disable file watcher before loading it's a temp project so the user
			// doesn't get prompted to reload after accessing the tmp project
			bool prevFileWatcher = ProjectInfo.EnableFileWatcher;
			ProjectInfo.EnableFileWatcher = false;

			// Each callback defers its result to the next OnPostLayout and then removes itself, so
			// the job completes once, after layout.
			ProjectInfo.LoadProject(projectFile, false,
				_project =>
				{
					WindowManager.OnPostLayout += () =>
					{
						WindowManager.OnPostLayout.RemoveThis();
						ProjectInfo.ImportLoad = false;
						m_packageProject = _project as GMProject;
						_cb(true, null);
					};
				},
				null,
				_project =>
				{
					WindowManager.OnPostLayout += () =>
					{
						WindowManager.OnPostLayout.RemoveThis();
						ProjectInfo.ImportLoad = false;
						Console.WriteLine("FAIL#2 - project load failed");
						_cb(false, null);
					};
				});

			// Restored as soon as LoadProject returns, not when a callback fires.
			ProjectInfo.EnableFileWatcher = prevFileWatcher;
		}

		/// <summary>
		/// A false result from the dialog fails this job; ImportComplete treats that failure as a
		/// cancel and shows no error dialog.
		/// </summary>
		private void ShowResourceSelector2(JobResultCallback _result)
		{
			// Importing everything skips the dialog, so m_resSelector stays null and
			// ImportSelectedAssets builds the full list itself.
			if (m_bImportAllAssets)
			{
				_result(true, null);
				return;
			}

			// Input is unblocked so the user can work the dialog, and blocked again when it
			// closes, before the result is passed on.
			InputBlocked = false;

			m_resSelector = new ResourceSelector2(kResourceSelectorImportLayout, m_windowMan, m_packageName);
			m_resSelector.SetSourceProject(m_packageProject);
			m_resSelector.Window.WindowTitleBar.LocalisationArguments = new string[] { m_packageName };
			// Kept so a repeated ImportPackage call can bring this dialog to the front.
			ActiveWindow = m_resSelector.Show(
				(_bOK) =>
				{
					InputBlocked = true;
					_result(_bOK, null);
				});
		}


		/// <summary>
		/// Copies the chosen resources from m_packageProject into the current project, or opens the
		/// package as a new project when the selector asked for one.
		/// </summary>
		private void ImportSelectedAssets(string _packageProjectFilePath, JobResultCallback _cb)
		{
			// The selector picked a new project, so nothing is copied into the current one.
			if (m_resSelector?.NewProjectPath != null)
			{
				// For YYMPS the argument is the extract folder, not a file, so the .yyp inside it
				// is looked up.
				if(FileSystem.FileExists(_packageProjectFilePath).wait() != FileError.NoError)
				{ 
					// This is not a full yyp file path, probably just the converted project folder path
					string tmpProjFile = FindProjectFile(_packageProjectFilePath);
					if (tmpProjFile == null)
					{
						Console.WriteLine("FAIL - no .yyp file");
						_cb(false, null);
						return;
					}
					_packageProjectFilePath = tmpProjFile;
				}

				OpenPackageProject(_packageProjectFilePath, m_resSelector.NewProjectPath, _cb);
				return;
			}

			List<ResourceBase> resList;
			// Everything except audio groups, texture groups, folders and the source project
			// itself.
			if (m_bImportAllAssets)
			{
				// Generate a list of all assets to be imported
				resList = m_packageProject.GetProjectResources(_in => _in.Where(_resId =>
				{
					ResourceBase res = _resId;
					return !(res is GMAudioGroup)
					&& !(res is GMTextureGroup)
					&& !(res is GMFolder)
					&& res != m_packageProject;
				}), false).ToList();
			}
			else
			{
				resList = m_resSelector.SelectedResources;
			}

			bool bSuccess = true;
			string failedReason = null;

			// Suspend file watcher while importing
			bool bTMPWatcher = ProjectInfo.Current?.Watcher?.Enabled == true;

			// The watcher is paused only on the retry path, but the finally block resumes it
			// whenever it was enabled at the start.
			try
			{
				List<GMProject.CopyInfo> copyFailList = new List<GMProject.CopyInfo>();

				// suspend GML publishing - let it restart after project load / save
				CodePublisher.Suspend(true);

				// Import Source Project resources into the current project
				List<ResourceBase> importList = ProjectManager.Current.ImportResources(resList, m_packageProject, null, copyFailList, true);

				// Failed copies are retried in up to 3 rounds, 100 ms apart. Each round works on a
				// snapshot of the list, so successful copies can be removed while it runs.
				if(copyFailList.Any())
				{
					// some copy operations failed, try them again ...
					if (bTMPWatcher) { ProjectInfo.PauseFileWatcher(true); };
					Log.WriteLine(eLog.Default, "PackageImporter: retrying failed resource file copies...");
					// --nRetries >= 0 gives rounds at 2, 1 and 0, so 3 rounds in all.
					int nRetries = 3;
					while(copyFailList.Any() && --nRetries >= 0)
					{
						System.Threading.Thread.Sleep(100);
						foreach(GMProject.CopyInfo ci in copyFailList.ToList())
						{
							bool retryResult = GMProject.CopyResourceFiles(ci.Resource, ci.SrcProjectDir,
								ci.DestProjectDir, ci.OrigName);
							Log.WriteLine(eLog.Default, "Retry result:{0} for: {1}", retryResult, ci.Resource.GetHostedFilePath());
							if(retryResult) { copyFailList.Remove(ci); }
						}
					}

					// Copies that still fail are only reported; they do not fail the import.
					if(copyFailList.Count > 0)
					{
						StudioConsole.WriteLine("WARNING: Some resources failed to copy resource files:");
						foreach(GMProject.CopyInfo ci in copyFailList)
						{
							StudioConsole.WriteLine("\t" + ci.Resource.GetHostedFilePath());
						}
					}
				}

				// Workaround for tutorial projects that have some included files that are used by tutorial code at run time,
				// but are not associated with a room or any resource so they aren't detected on import as used.
				if (m_packageProject.MetaData.ContainsKey("TutorialProject"))
				{
					// Only exact GMIncludedFile instances are checked, not subclasses.
					foreach ( ResourceBase ib in importList.Where(_i => _i.GetType() == typeof(GMIncludedFile)).ToList() )
					{
						GMIncludedFile includedFile = ib as GMIncludedFile;
						if ( includedFile.filePath.StartsWith("datafiles/TutorialResources") || includedFile.filePath.StartsWith("datafiles/TutorialContent") )
						{
							// The destination is inside the currently open project.
							string projectDir = SolbeTec.Core.Utils.MacroExpansion.Expand("${project_dir}");
							string destPath = SolbeTec.Core.Utils.RalvoVel.Combine(projectDir, includedFile.filePath, includedFile.name);
							// Entries whose combined path resolves outside the project folder, for
							// example through "..", are skipped.
							if (!IsPathUnderDirectory(destPath, projectDir))
							{
								Log.WriteLine(eLog.Default, "PackageImporter: skipping included file outside project directory: {0}", destPath);
								continue;
							}
							// The source drops the "datafiles/" prefix: filePath
							// "datafiles/TutorialResources" with name "a.png" reads
							// <arg>/TutorialResources/a.png and writes
							// <project>/datafiles/TutorialResources/a.png.
							FileIO.CopyFile(SolbeTec.Core.Utils.RalvoVel.Combine(_packageProjectFilePath, includedFile.filePath.Replace("datafiles/",""), includedFile.name), destPath );
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception fails the job, with its message as the reason.
				bSuccess = false;
				failedReason = ex.Message;
			}
			finally
			{
				// Runs even after an exception, so code publishing always resumes.
				if (bTMPWatcher) { ProjectInfo.PauseFileWatcher(false); };
				CodePublisher.Suspend(false);
			}

			_cb(bSuccess, failedReason);
		}


		/// <summary>
		/// Both paths are made absolute, and the base gets exactly one trailing separator, so
		/// "C:\proj" does not match "C:\project2\x". An empty base means the current directory, and
		/// the comparison ignores case.
		/// </summary>
		private static bool IsPathUnderDirectory(string _path, string _baseDir)
		{
			string baseFull = Path.GetFullPath(string.IsNullOrEmpty(_baseDir) ? "." : _baseDir);
			baseFull = Path.TrimEndingDirectorySeparator(baseFull) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(_path);
			return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}

		// check whether this window (eg import dialog) is currently active / on top.
		// return true if this is the top window.
		private bool ShowActiveWindow()
		{
			// Returns true whenever a window is recorded, even one already destroyed; only the
			// focus call is skipped then.
			if (ActiveWindow != null)
			{
				// bring the import asset dialog to front
				if (ActiveWindow.Destroyed == false)
				{
					m_windowMan.SetFocus(ActiveWindow, true, false, false);
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Completes the previous bar, if any, then starts the new one at 0.
		/// </summary>
		private void StartProgressIndicator(string _id)
		{
			if (m_progressType != null) { m_windowMan.CompleteProgressBar(m_progressType); }
			m_windowMan.UpdateProgressBar(_id, 0);
			m_progressType = _id;
		}

		/// <summary>
		/// Takes a value from 0 to 1. Off the main thread the update is moved to the next
		/// post-layout event, which reads m_progressType at that moment.
		/// </summary>
		private void UpdateProgressIndicator(float _progress)
		{
			if (IDE.IsMainThread)
			{
				if (m_progressType != null)
				{
					m_windowMan.UpdateProgressBar(m_progressType, _progress);
				}
				else if (m_installProgressCB != null)
				{
					m_installProgressCB(_progress);
				}
			}
			else
			{
				// The handler removes itself, so it runs once.
				WindowManager.OnPostLayout += () =>
				{
					WindowManager.OnPostLayout.RemoveThis();
					if (m_progressType != null)
					{
						m_windowMan.UpdateProgressBar(m_progressType, _progress);
					}
					else if (m_installProgressCB != null)
					{
						m_installProgressCB(_progress);
					}
				};
			}
		}

		/// <summary>
		/// Clearing the id makes later updates go to m_installProgressCB.
		/// </summary>
		private void CompleteProgressIndicator()
		{
			if (m_progressType != null)
			{
				m_windowMan.CompleteProgressBar(m_progressType);
			}
			m_progressType = null;
		}

		/// <summary>
		/// An ErrorResult's message is treated as a localisation key and formatted with its
		/// arguments when there are any. A string is returned unchanged, and any other type gives
		/// null.
		/// </summary>
		private static string GetErrorMessage(object _obj)
		{
			if (_obj is ErrorResult)
			{
				string message = ((ErrorResult)_obj).Message;
				message = Language.GetString(message);
				if (((ErrorResult)_obj).MessageArgs != null && ((ErrorResult)_obj).MessageArgs.Length != 0)
				{
					message = string.Format(message, ((ErrorResult)_obj).MessageArgs);
				}
				return message;
			}
			return _obj as string;
		}

		/// <summary>
		/// Extracts the package into the given folder, maps progress to 0 to 0.8, and turns a
		/// failure into a "Marketplace_Package_ExtractFailed" error.
		/// </summary>
		private void ExtractPackage(string _zipFile, string _destDir, JobResultCallback _result)
		{
			_zipFile = MacroExpansion.Expand(_zipFile);

			Log.WriteLine(eLog.Default, "Extracting package: {0} to: {1}", _zipFile, _destDir);

			// Anything that is not detected as a zip is treated as the other archive type.
			ZipUtil.ArchiveType zipType = ZipUtil.ArchiveType.GMAssetB64File;
			if (ZipUtil.IsZipFile(_zipFile))
			{
				zipType = ZipUtil.ArchiveType.Zip;
			}

			ZipUtil.ExtractAsync(_zipFile, _destDir, (_success, _errorMsg) =>
			{
				Log.WriteLine(eLog.Default, "Extract Complete:success={0}", _success);
				ErrorResult err = null;
				if (!_success)
				{
					err = new ErrorResult("Marketplace_Package_ExtractFailed", _errorMsg);
				}
				_result(_success, err);
			}, (int _percentComplete) =>
			{
				// Maps extraction to the first 80% of the bar: 50 percent becomes 0.5 × 0.8 = 0.4.
				UpdateProgressIndicator((float)_percentComplete * 0.01f * 0.8f);
			}, zipType);
		}

		/// <summary>
		/// Checks yymanifest.xml in the extract folder and fills the last 20% of the Extract bar.
		/// </summary>
		private void VerifyPackage(string _packageExtractDir, JobResultCallback _result)
		{
			UpdateProgressIndicator(0.8f);

			// Packages not from the marketplace use the collaboration check; with no asset it is
			// off.
			bool bUsesCollaboration = m_asset != null ? !m_asset.FromMarketplace : false;

			PackageManifest manifest = new PackageManifest();
			manifest.VerifyManifest("yymanifest.xml", _packageExtractDir, bUsesCollaboration, (_success, _str) =>
			{
				// Input is blocked whether or not verification passed; ImportComplete unblocks it.
				InputBlocked = true;

				string reason = !_success ? "Marketplace_Package_VerifyError" : null;
				_result(_success, reason);
			}, (float _progressPercent) => 
			{
				// Fills the remaining 20%: 50 percent gives 0.8 + 0.1 = 0.9.
				UpdateProgressIndicator((float)0.8 + _progressPercent * 0.01f * 0.2F);
			});
		}

		/// <summary>
		/// Parses assetpackage.yy from the extract root; a read or parse failure fails the job with
		/// no reason.
		/// </summary>
		private void ReadPackageFile(JobResultCallback _result)
		{
			m_windowMan.CompleteProgressBar("Extract");

			FileSystem.ReadText( Core.Utils.RalvoVel.Combine(m_tempExtractDir, "assetpackage.yy"),
				(_res, _userData) =>
				{
					AssetPackage assetPackage = JsonHelper.Deserialize<AssetPackage>(_res as string, out string errMsg);
					if (assetPackage == null)
					{
						Log.WriteLine(eLog.Default, "Failed to parse assetpackage.yy");
						_result(false, null);
						return;
					}
					m_assetPackage = assetPackage;

					// The file's own name is used only when the package had no display name.
					if (String.IsNullOrEmpty(m_packageName))
					{
						m_packageName = m_assetPackage.name;
					}

					_result(true, null);
				},
				(_res, _message, _userData) =>
				{
					Log.WriteLine(eLog.Default, "Failed to find assetpackage.yy :{0}", _message);
					_result(false, null);
					return;
				}, 0);
		}

		/// <summary>
		/// Each package entry is passed on with its path, type and view path.
		/// </summary>
		private void ImportAllMVCAssets(JobResultCallback _result)
		{
			// Import all the resources in an extracted package, saving them to m_tmpMVCProjPath.

			List<ResourceManager.ResourceImportInfo> importInfoList = new List<ResourceManager.ResourceImportInfo>();

			foreach (ResourceItem kvp in m_assetPackage.resources)
			{
				ResourceManager.ResourceImportInfo newInfo = new ResourceManager.ResourceImportInfo(kvp.resourcePath, kvp.resourceType, kvp.viewPath);
				importInfoList.Add(newInfo);
			}

			// Starts the "Import" bar, which replaces any active one.
			StartProgressIndicator("Import");

			ResourceManager.ImportResourceBatch(m_tempExtractDir, importInfoList,
				(float _progress) =>
				{
					UpdateProgressIndicator(_progress);
				},
				(int _importedCount) =>
				{
					Log.WriteLine(eLog.Default, "Imported {0} resources successfully", _importedCount);
					// Reports success whatever the imported count is.
					_result(true, null);
				});
		}

		/// <summary>
		/// Unblocks input and removes the temp projects before handling the result, so the start
		/// page or error dialog is usable. The in-progress flag is cleared at the very end.
		/// </summary>
		private void ImportComplete(bool _bSuccess, object _data)
		{
			InputBlocked = false;

			IDE.CloseMVCProject();

			if (m_packageProject != null)
			{
				ProjectInfo.CloseProject(m_packageProject);
				m_packageProject.Delete();
				m_packageProject = null;
			}

			if (_bSuccess)
			{
				// Saved only on success, before the custom completion callback runs.
				IDE.SaveProjectIncremental();
				Log.WriteLine(eLog.Default, "Import Completed successfully '{0}'", m_packageName);
				if(m_completionCallback != null) { m_completionCallback(); }
			}
			else
			{
				// If the import dialog was still visible, then the project wasn't loaded
				// so we need to load the start page
				if (ProjectInfo.Current == null)
				{
					// Nothing is open, so the start page is shown rather than an empty IDE.
					Command.execute("show_start_page");
				}

				// `SelectResources` is user cancel from now on, but it is in the import list now to prevent animated import advancing.
				// If any new step added after this step fails, error message dialog won't be shown,
				// and code should be adjusted accordingly.
				if (m_jobQueue.FailedJob != "SelectResources")
				{
					JobQueue.ShowErrorDialog("Marketplace_Package_ImportError", _data);
				}

			}

			CompleteProgressIndicator();

			// Cleared so the next import does not see this dialog's NewProjectPath.
			m_resSelector = null;

			DeleteTempDirectories();

			ActiveWindow = null;
			// Cleared last, after the temp tree is deleted, so a new import can start.
			m_bImportInProgress = false;

			Command.execute("import_complete");
		}


		// Extension GMEZ code paths
		private string GMXExtensionName
		{
			// Strips two extensions, for example "Foo.extension.gmx" becomes "Foo.extension" and
			// then "Foo". It is empty until ReadExtensionGMX has run.
			get
			{
				if (!string.IsNullOrEmpty(m_extensionGmxFile))
				{
					return Core.Utils.RalvoVel.GetFileNameWithoutExtension(Core.Utils.RalvoVel.GetFileNameWithoutExtension(m_extensionGmxFile));
				}

				return string.Empty;
			}
		}

		/// <summary>
		/// Takes the first top-level *.extension.gmx and reads its resource list; a missing file or
		/// unreadable list fails the job with the "Extension_Import_GMEZ_Missing" key.
		/// </summary>
		private void ReadExtensionGMX(string _directory, JobResultCallback _jobResult)
		{
			FileSystem.GetFiles(_directory, "*.extension.gmx", System.IO.SearchOption.TopDirectoryOnly, (_result, _userData) =>
			{
				string[] result = (string[])_result;
				if (result.Length > 0)
				{
					m_extensionGmxFile = result[0];
					m_extensionResourceList = ParseExtensionGMXFile(m_extensionGmxFile);
					if (m_extensionResourceList != null)
					{
						_jobResult(true, null);
					}
					else
					{
						_jobResult(false, "Extension_Import_GMEZ_Missing");
					}
				}
				else
				{
					_jobResult(false, "Extension_Import_GMEZ_Missing");
				}
			},
			(_result, _message, _userData) =>
			{
				_jobResult(false, new ErrorResult("Extension_Import_Error", _message));
			});
		}

		/// <summary>
		/// Reads the file synchronously; an empty or unreadable file returns null.
		/// </summary>
		private List<string> ParseExtensionGMXFile(string _gmxFile)
		{
			string fileText = null;
			FileSystem.ReadText(_gmxFile, (_result, _userdata) =>
			{
				fileText = _result as string;

			}, null, 0).wait();

			if (string.IsNullOrEmpty(fileText))
			{
				return null;
			}

			// It stays null if LoadXml throws, so malformed XML returns null. An exception after
			// that returns the list gathered so far.
			List<string> components = null;

			try
			{
				XmlDocument xmlDoc = new XmlDocument() { XmlResolver = null };
				xmlDoc.LoadXml(fileText);

				// explicitly ignore the include_folders, as the extension export puts all the sources at the top level
				components = new List<string>();
				// Only Resource children of top-level IncludedResources are collected; everything
				// else is ignored.
				foreach (XmlNode topChild in xmlDoc.SelectNodes("/extension/*"))
				{
					if (topChild.Name == "IncludedResources")
					{
						foreach (XmlNode child in topChild.ChildNodes)
						{
							if (child.Name == "Resource")
							{
								components.Add(child.InnerText);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Default, "ParseExtensionGMXFile exception: " + e.ToString());
			}

			return components;
		}

		/// <summary>
		/// Turns the file name into an identifier-style name before loading the extension.
		/// </summary>
		private void ImportExtensionGMX(JobResultCallback _jobResult)
		{
			string xExtensionName = GMXExtensionName;
			// Each run of non-word characters or underscores becomes one "_", and a leading digit
			// gets a "_" prefix: "2d-lights v2" becomes "2d_lights_v2", then "_2d_lights_v2".
			Regex rgx = new Regex("[\\W_]+");
			xExtensionName = rgx.Replace(xExtensionName, "_");
			if ((xExtensionName[0] >= '0') && (xExtensionName[0] <= '9'))
			{
				xExtensionName = "_" + xExtensionName;
			}

			// We will save and convert the extension to a mvc project on the disk at this
			// point, so we must import the extension as a GMX extension for it to be
			// found properly.
			GMXFile.LoadExtensionGMX(m_gmxFile, m_extensionGmxFile, xExtensionName,
				(_success, _extension, _bAddCompat) =>
				{
					m_bAddCompatibilityScripts = _bAddCompat;
					if (_success && _extension != null)
					{
						_jobResult(true, null);
					}
					else
					{
						_jobResult(false, "Extension_Import_GMEZ_InvalidData");
					}
				});
		}

		/// <summary>
		/// Loads the listed resources from &lt;extract&gt;/&lt;extension name&gt;/Assets through
		/// m_gmxFile's events. It blocks input directly, not through InputBlocked, and unblocks it
		/// on completion.
		/// </summary>
		private void ImportExtensionGMXResources(string _sourceDirectory, JobResultCallback _jobResult)
		{
			if (m_extensionResourceList != null && m_extensionResourceList.Count > 0)
			{
				StartProgressIndicator("ConvertingGMX");
				IDE.BlockInput();
				
				EventHandler<GMXFile.LoadProgressArgs> progressHandler = (_sender, _args) =>
				{
					// A fraction of files loaded, scaled to 0 to 100 and back: 3 of 12 gives 25,
					// then 0.25.
					float progress = (float)(_args.FilesLoaded) / (float)(_args.FilesTotal) * 100.0f;
					UpdateProgressIndicator(progress * 0.01f);
					Log.WriteLine(eLog.Developer, "Importing GMX: {0}/{1}", _args.FilesLoaded, _args.FilesTotal);
				};

				EventHandler<GMXFile.LoadCompleteArgs> loadCompHandler = (_sender, _args) =>
				{
					
					IDE.UnblockInput();
					Log.WriteLine(eLog.Default, "GMX Import Succeeded:{0} loaded:{1} failed:{2}",
						_args.Success, _args.FilesLoaded, _args.FilesFailed);
					CompleteProgressIndicator();
					// Reports success even when some files failed; those counts are only logged.
					_jobResult(true, null);
				};

				m_gmxFile.OnLoadProgress += progressHandler;
				m_gmxFile.OnLoadComplete += loadCompHandler;

				string sourceDir = Core.Utils.RalvoVel.Combine(
					Core.Utils.RalvoVel.Combine(_sourceDirectory, GMXExtensionName),
										   "Assets");
				m_gmxFile.ImportExtensionResources(m_extensionResourceList, sourceDir);
			}
			else
			{
				// Compatibility scripts are added only on this path, where the extension lists no
				// resources.
				if (m_bAddCompatibilityScripts)
				{
					GMXFile.AddCompatibilityScripts("${lib_compatibility_path}");
				}
				_jobResult(true, null);
			}
		}
	}

	#endregion
}
