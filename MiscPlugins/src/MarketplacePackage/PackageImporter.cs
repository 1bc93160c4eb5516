/*
 * Imports a downloaded marketplace package into the IDE. It extracts the package into a fresh temp
 * folder, works out its format if needed and verifies its manifest. It then converts the package
 * with the project tool and either opens it as a new project or loads it and copies chosen
 * resources into the current project. ImportPackage builds a JobQueue of named steps that each
 * report through a JobResultCallback, and ImportComplete receives the queue's final result and
 * tears everything down. Temp directories, the loaded package project and the resource selector
 * live in fields set by earlier jobs and read by later ones, so the order in which jobs are added
 * matters. Progress runs 0 to 0.8 during extraction and 0.8 to 1.0 during verification.
 */
using Core.CoreOS.FileAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SolbeTec;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.User.Marketplace;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
	/// <summary>
	/// Holds the state of one import at a time; the same instance accepts a new import once
	/// ImportComplete clears the in-progress flag.
	/// </summary>
	class PackageImporter
    {
        IWindowInterface m_windowMan;
        ResourceSelector2 m_resSelector;
        /// <summary>
        /// The package being imported; IdentifyPackageType writes the detected type back into it.
        /// </summary>
        PackageInfo m_asset;
        string m_packageName;
        AssetPackage m_assetPackage;
        MarketplaceDownload.DownloadResult m_installResultCB;
        MarketplaceDownload.DownloadProgress m_installProgressCB;

        /// <summary>
        /// Id of the progress bar currently shown, or null when none; StartProgressIndicator and
        /// CompleteProgressIndicator keep it in step with the window manager.
        /// </summary>
        string m_progressType;
        JobQueue m_jobQueue;
        /// <summary>
        /// Per-import temp root with extract, mvc and converted subfolders, all created by
        /// CreateTempDirectories and removed with the root by DeleteTempDirectories.
        /// </summary>
        string m_tempRootDir;
        string m_tempExtractDir;
        string m_tempMVCDir;
        string m_tempConvertedDir;
        /// <summary>
        /// Path of the mvc.yyp that the project tool writes for YYMP and GMEZ packages.
        /// </summary>
        string m_tmpMVCProjPath;
        /// <summary>
        /// Package project loaded by LoadPackageProject; read by the selector and
        /// ImportSelectedAssets, then closed and deleted in ImportComplete.
        /// </summary>
        GMProject m_packageProject;

        Action m_completionCallback;
        /// <summary>
        /// Makes ImportPackage return early while an import runs; cleared only at the very end of
        /// ImportComplete.
        /// </summary>
        bool m_bImportInProgress = false;

        /// <summary>
        /// Selector window of the running import, kept so a repeated ImportPackage call can bring
        /// it to the front.
        /// </summary>
        GUI.Gadgets.Window ActiveWindow { get; set; }

        const string kResourceSelectorImportLayout = "ResourceSelectorImport";

        /// <summary>
        /// When set, the resource selector is skipped and every importable resource of the package
        /// is taken.
        /// </summary>
        bool m_bImportAllAssets;
        /// <summary>
        /// Target path for opening the package as a new project; null means import into the current
        /// project.
        /// </summary>
        string m_destProjectFilepath;

        bool m_bInputBlocked;
        /// <summary>
        /// Calls IDE.BlockInput or UnblockInput only when the value actually changes, so setting
        /// the same value twice does not stack block calls.
        /// </summary>
        bool InputBlocked
        {
            get { return m_bInputBlocked; }
            set
            {
                if(value != m_bInputBlocked) 
                {
                    m_bInputBlocked = value;
                    if (value)
                    {
                        IDE.BlockInput();
                    }
                    else
                    {
                        IDE.UnblockInput();
                    }
                    Console.WriteLine($"InputBlocked=>{value}");
                }
            }
        }
        bool m_bSendProjectOpenAnalytic;

        public PackageImporter(IWindowInterface _windowInterface)
        {
            m_windowMan = _windowInterface;
        }

        /// <summary>
        /// Builds a unique temp root from the package name plus "_" and the first eight characters
        /// of a new GUID, e.g. a package named Foo gives Foo_ followed by eight hex digits under
        /// the expanded temp directory. Every step waits on the file system, so the folders exist
        /// before any job runs.
        /// </summary>
        void CreateTempDirectories(string _packageName)
        {
            m_tempRootDir = RalvoVel.Combine("${temp_directory}", _packageName);
            m_tempRootDir += "_" + Guid.NewGuid().ToString().Substring(0, 8);
            m_tempRootDir = Core.Utils.MacroExpansion.Expand(m_tempRootDir);

            // Clears any leftover folder of the same name before it is recreated.
            FileSystem.DeleteDirectory(m_tempRootDir, null, null, 0, null).wait();
            FileSystem.CreateDirectory(m_tempRootDir, null, null).wait();

            m_tempExtractDir = RalvoVel.Combine(m_tempRootDir, "extract");
            FileSystem.CreateDirectory(m_tempExtractDir, null, null).wait();

            m_tempMVCDir = RalvoVel.Combine(m_tempRootDir, "mvc");
            FileSystem.CreateDirectory(m_tempMVCDir, null, null).wait();

            m_tempConvertedDir = RalvoVel.Combine(m_tempRootDir, "converted");
            FileSystem.CreateDirectory(m_tempConvertedDir, null, null).wait();
        }

        /// <summary>
        /// Starts deletion of the whole temp root, subfolders included; does nothing if
        /// CreateTempDirectories has not run yet.
        /// </summary>
        void DeleteTempDirectories()
        {
            if (!string.IsNullOrEmpty(m_tempRootDir))
            {
                FileSystem.DeleteDirectory(m_tempRootDir, null, null, 0, null);
            }
        }

        /// <summary>
        /// Sets up the job chain and starts it. A call made while an import is running only
        /// refocuses the existing selector window and returns. The extract job always runs first;
        /// when the package type is Unknown, IdentifyPackageType inspects the extracted files and
        /// only then adds the import jobs.
        /// </summary>
        internal void ImportPackage(PackageInfo _asset, bool _bImportAllAssets, Action _onComplete = null, string _newProjectFilepath = null, bool _sendProjectOpenAnalytic = true)
        {
            // Done before the in-progress check so that a repeated request surfaces the existing
            // window.
            ShowActiveWindow();

            if (m_bImportInProgress)
            {
                return;
            }

            m_bSendProjectOpenAnalytic = _sendProjectOpenAnalytic;
            m_bImportAllAssets = _bImportAllAssets;
            m_destProjectFilepath = _newProjectFilepath;

            m_bImportInProgress = true;
            m_asset = _asset;
            m_packageName = _asset.DisplayName;
            m_completionCallback = _onComplete;

            CreateTempDirectories(_asset.PackageName);

            StartProgressIndicator("Extract");

            // A new queue per import; ImportComplete later reads its FailedJob.
            m_jobQueue = new JobQueue();
            var job = m_jobQueue;
            job.AddJob("ExtractPackage", (_result) => ExtractPackage(_asset.LocalFilename, m_tempExtractDir, _result));

            if (_asset.PackageType == PackageInfo.ePackageType.Unknown)
            {
                job.AddJob("IdentifyPackageType", (_cb) => IdentifyPackageType(_cb));
            }
            else
            {
                AddImportJobs(m_asset, m_destProjectFilepath);
            }

            // ImportComplete receives the overall success flag and the failing job's result data.
            job.Run(ImportComplete, null);
        }

        /// <summary>
        /// Queues verification, then the format-specific jobs; an unknown type is only logged,
        /// leaving just the verify job added.
        /// </summary>
        private void AddImportJobs(PackageInfo _asset, string _newProjectFilepath)
        {
            m_jobQueue.AddJob("VerifyPackage", (_cb) => VerifyPackage(m_tempExtractDir, _cb));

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
                Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Import package of unknown type:", _asset.LocalFilename);
            }
        }

        /// <summary>
        /// Chooses the format from top-level file names in the extract folder, checked in this
        /// order: any .yyp gives YYMPS, else assetpackage.yy gives YYMP, else a name ending in
        /// .extension.gmx gives GMEZ. So a package holding both a .yyp and assetpackage.yy counts
        /// as YYMPS. Names are compared case-insensitively.
        /// </summary>
        void IdentifyPackageType(JobResultCallback _jobResult)
        {
            // Stores the type and adds the matching import jobs to the running queue before
            // reporting success for this job.
            var setPackageType = (PackageInfo.ePackageType _ptype) =>
            {
                m_asset.PackageType = _ptype;

                AddImportJobs(m_asset, m_destProjectFilepath);

                _jobResult(true, null);
            };

            FileSystem.GetFiles(m_tempExtractDir, "*.*", System.IO.SearchOption.TopDirectoryOnly, (_result, _userData) =>
            {
                var dirFiles = (_result as string[]).Select(_f => RalvoVel.GetFileName(_f)).ToList();
                if (dirFiles.Find(_fname => _fname.EndsWith(".yyp", StringComparison.OrdinalIgnoreCase)) != null)
                {
                    setPackageType(PackageInfo.ePackageType.YYMPS);
                }
                else if (dirFiles.Find(_fname => _fname.Equals("assetpackage.yy", StringComparison.OrdinalIgnoreCase)) != null)
                {
                    setPackageType(PackageInfo.ePackageType.YYMP);
                }
                else if (dirFiles.Find(_fname => _fname.EndsWith(".extension.gmx", StringComparison.OrdinalIgnoreCase)) != null)
                {
                    setPackageType(PackageInfo.ePackageType.GMEZ);
                }
                else
                {
                    // No known marker file, so the job fails with a localisation key that the
                    // error dialog can show.
                    _jobResult(false, new ErrorResult("Marketplace_Package_UnknownPackageType"));
                }
            },
            (_result, _message, _userData) =>
            {
                _jobResult(false, new ErrorResult("Marketplace_Package_GenericError", _message));
            },
            null).wait();
        }

        /// <summary>
        /// YYMPS: the project tool saves the package over the .yyp found in the extract folder,
        /// keeping that file's name, and the later jobs use the extract folder as the package
        /// project.
        /// </summary>
        void ImportYYMPS(PackageInfo _asset, string _newProjectFilepath)
        {
            var job = m_jobQueue;
            job.AddJob("ProjectTool", _cb =>
            {
                string mpsFile = PackageImporter.FindProjectFile(m_tempExtractDir);
                mpsFile = Path.GetFileName(mpsFile);
				// The destination is the expanded extract folder plus the bare .yyp file name
				// found above.
				ProjectManager.CallProjectTool(
                     $@"PROJECT SAVE SOURCE=""{Core.Utils.MacroExpansion.Expand(_asset.LocalFilename)}""" +
                     $@" DESTINATION=""{Path.Combine(Core.Utils.MacroExpansion.Expand(m_tempExtractDir), mpsFile)}""",
                    _result =>
                    {
                        _cb(_result, null);
                    }, false);
            });

            // With a target path the package is opened as a new project; otherwise it is loaded,
            // shown in the selector and the picked resources are imported into the current
            // project.
            if(_newProjectFilepath != null)
            {
                job.AddJob("OpenPackageProject", _cb =>
                    {
                        string projectFile = FindProjectFile(m_tempExtractDir);
                        OpenPackageProject(projectFile, _newProjectFilepath, _cb);
                    });
            } else
            {
                job.AddJob("LoadProject", _cb => LoadPackageProject(m_tempExtractDir, _cb));
                job.AddJob("SelectResources", ShowResourceSelector2);
                // Passes the extract folder rather than a file; ImportSelectedAssets searches it
                // for a .yyp when a new project is requested.
                job.AddJob("ImportSelected", _cb => ImportSelectedAssets(m_tempExtractDir, _cb));
            }
        }

        /// <summary>
        /// YYMP: the project tool converts the package into mvc/mvc.yyp, which the later jobs open,
        /// load or import from.
        /// </summary>
        void ImportYYMP(PackageInfo _asset, string _newProjectFilepath)
        {
            bool bDirectIntoProject = _newProjectFilepath != null;

            m_tmpMVCProjPath = RalvoVel.Combine(m_tempMVCDir, "mvc.yyp");

            var job = m_jobQueue;
			job.AddJob("ProjectTool", _cb =>
			{
				ProjectManager.CallProjectTool(
					 $@"PROJECT SAVE SOURCE=""{Core.Utils.MacroExpansion.Expand(_asset.LocalFilename)}""" +
					 $@" DESTINATION=""{Core.Utils.MacroExpansion.Expand(m_tmpMVCProjPath)}""",
					_result =>
					{
						_cb(_result, null);
					}, false);
			});

			if (bDirectIntoProject)
            {
                job.AddJob("OpenPackageProject", _cb => OpenPackageProject(m_tmpMVCProjPath, _newProjectFilepath, _cb));
            } else
            {
                job.AddJob("LoadProject", _cb => LoadPackageProject(m_tempMVCDir, _cb));
                job.AddJob("SelectResources", ShowResourceSelector2);
                job.AddJob("ImportSelected", _cb => ImportSelectedAssets(m_tmpMVCProjPath, _cb));
            }
        }

        /// <summary>
        /// Same flow as ImportYYMP, except that the direct-open path searches the mvc folder for a
        /// .yyp instead of naming mvc.yyp.
        /// </summary>
        private void ImportGMEZ(PackageInfo _asset, string _newProjectFilepath)
        {

            bool bDirectIntoProject = _newProjectFilepath != null;

            m_tmpMVCProjPath = RalvoVel.Combine(m_tempMVCDir, "mvc.yyp");

            var job = m_jobQueue;
            job.AddJob("ProjectTool", _cb =>
            {
                ProjectManager.CallProjectTool(
                     $@"PROJECT SAVE SOURCE=""{Core.Utils.MacroExpansion.Expand(_asset.LocalFilename)}""" +
                     $@" DESTINATION=""{Core.Utils.MacroExpansion.Expand(m_tmpMVCProjPath)}""",
                    _result =>
                    {
                        _cb(_result, null);
                    }, false);
            });

            if (bDirectIntoProject)
            {
                job.AddJob("OpenPackageProject", _cb => OpenPackageProject(FindProjectFile(m_tempMVCDir), _newProjectFilepath, _cb));
            }
            else
            {
                job.AddJob("LoadProject", _cb => LoadPackageProject(m_tempMVCDir, _cb));
                job.AddJob("SelectResources", ShowResourceSelector2);
                job.AddJob("ImportSelected", _cb => ImportSelectedAssets(m_tmpMVCProjPath, _cb));
            }
        }

        /// <summary>
        /// Waits for the listing to finish and returns the first *.yyp entry it reports in the top
        /// level of the folder, or null when there is none.
        /// </summary>
        static private string FindProjectFile(string _directory)
        {
            string projectFile = null;
            FileSystem.GetDirectoryEntries(_directory, "*.yyp",
                System.IO.SearchOption.TopDirectoryOnly, (_result, _userData) =>
                {
                    var files = _result as string[];
                    if (files.Length > 0)
                    {
                        projectFile = files[0];
                    }
                },
                null, null).wait();

            return projectFile;
        }

        /// <summary>
        /// Completes the extract progress bar, then has ProjectManager open the package as a new
        /// project at the destination. The job succeeds when a project comes back. The open
        /// analytic is passed only when ImportPackage asked for it.
        /// </summary>
        private void OpenPackageProject(string _packageProjectFilePath, string _destProjectFilePath, JobResultCallback _cb)
        {
            m_windowMan.CompleteProgressBar("Extract");

            ProjectManager.OpenNewProjectFromPackage(_packageProjectFilePath, _destProjectFilePath, (GMProject _project) =>
            {
                _cb(_project != null, null);
            }, m_bSendProjectOpenAnalytic ? IDE.ProjectOpenedAnalytic : null);
        }

        /// <summary>
        /// Runs the project tool on the .yyp it finds, then loads that file as the package project.
        /// ImportLoad is true while the load runs and is reset in every outcome. Every result is
        /// reported from a one-shot post-layout event.
        /// </summary>
        private void LoadPackageProject(string _packageProjectDir, JobResultCallback _cb)
        {
            m_windowMan.CompleteProgressBar("Extract");

            string projectFile = FindProjectFile(_packageProjectDir);
            // A folder without a .yyp fails the job straight away.
            if(projectFile == null)
            {
                System.Console.WriteLine("FAIL - no .yyp file");
                _cb(false, null);
                return;
            }

            ProjectManager.CallProjectTool($@"PROJECT SAVE SOURCE=""{projectFile}""",
            (_success) =>
            {
                if (!_success)
                {
                    WindowManager.OnPostLayout.DoOnce(
                        new PostLayoutEvent(() => 
                        {
                            ProjectInfo.ImportLoad = false;
                            System.Console.WriteLine("FAIL#2 - project load failed");
                            _cb(false, null);
                        }));

                    return;
                }

                ProjectInfo.ImportLoad = true;
                ProjectInfo.LoadProject(projectFile, false, (ResourceBase _project) =>
                {
                    WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
                    {
                        ProjectInfo.ImportLoad = false;
                        // Kept for ShowResourceSelector2 and ImportSelectedAssets; ImportComplete
                        // closes and deletes it.
                        m_packageProject = _project as GMProject;
                        _cb(true, null);
                    }));
                },
                null,
                (_project) => { WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
                {
                    ProjectInfo.ImportLoad = false;
                    System.Console.WriteLine("FAIL#2 - project load failed");
                    _cb(false, null);
                }));
                });
            }, false);
        }

        /// <summary>
        /// Skipped when all assets are imported. Input is unblocked while the user picks and
        /// blocked again when the window closes. Closing without OK fails this job, and
        /// ImportComplete then shows no error dialog.
        /// </summary>
        void ShowResourceSelector2(JobResultCallback _result)
        {
            if(m_bImportAllAssets)
            {
                _result(true, null);
                return;
            }

            InputBlocked = false;

            // show the ui here
            m_resSelector = new ResourceSelector2(kResourceSelectorImportLayout, m_windowMan, m_packageName);

            // Filter the resources inside the project
            m_resSelector.SetSourceProject(m_packageProject);

            // Update ResourceSelector window title
            m_resSelector.Window.WindowTitleBar.LocalisationArguments = new string[] { m_packageName };
            
            // Show it!
            ActiveWindow = m_resSelector.Show((_bOK) => 
            {
                InputBlocked = true;
                _result(_bOK, null);
            });
        }

        /// <summary>
        /// Opens the package as a new project when the selector returned a new project path;
        /// otherwise copies the selected resources into the current project.
        /// </summary>
        void ImportSelectedAssets(string _packageProjectFilePath, JobResultCallback _cb)
        {
            if (m_resSelector?.NewProjectPath != null)
            {
                // The path can be a folder, as for YYMPS; then the first .yyp inside it is used.
                if (FileSystem.FileExists(_packageProjectFilePath, null, null).wait() != FileError.OK)
                {
                    string projfile = PackageImporter.FindProjectFile(_packageProjectFilePath);

                    if (projfile == null)
                    {
                        System.Console.WriteLine("FAIL - no .yyp file");
                        _cb(false, null);
                        return;
                    }

                    _packageProjectFilePath = projfile;
                }

                OpenPackageProject(_packageProjectFilePath, m_resSelector.NewProjectPath, _cb);
                return;
            }

            // Import-all takes every package resource except audio groups, texture groups, folders
            // and the package project itself.
            var selectedResources = m_bImportAllAssets 
                ? m_packageProject.GetProjectResources(_in => _in.Where(_resId => _resId is not GMAudioGroup && _resId is not GMTextureGroup && _resId is not GMFolder && _resId != m_packageProject), true).ToList()
                : m_resSelector.SelectedResources;

            bool success = true;
            string error = null;

            // Captured before the import so that the finally block knows whether to resume the
            // file watcher.
            bool resumeWatcher = ProjectInfo.Current?.Watcher?.Enabled == true;
            try
            {
                var failedCopies = new List<GMProject.CopyInfo>();
                // Paired with Suspend(false) in finally, so the suspension is lifted even when the
                // import throws.
                CodePublisher.Suspend(true);
                // Copies that fail are collected in failedCopies and do not fail the import by
                // themselves.
                var addedResources = ProjectManager.Current.ImportResources(selectedResources, m_packageProject, _failedCopies: failedCopies);

                if (failedCopies.Any())
                {
                    if (resumeWatcher)
                    {
                        // The watcher is paused only for the retries and resumed in finally.
                        ProjectInfo.PauseFileWatcher(true);
                    }

                    Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "PackageImporter: retrying failed resource file copies...");

                    // The pre-decrement check passes for 2, 1 and 0, so there are at most three
                    // retry passes, each after a 100 ms sleep; the loop stops early once every
                    // copy has succeeded.
                    int retryCount = 3;

                    while (failedCopies.Any() && --retryCount >= 0)
                    {
                        System.Threading.Thread.Sleep(100);

                        // Loops over a copy so that entries that succeed can be removed from
                        // failedCopies inside the loop.
                        foreach (var info in failedCopies.ToList())
                        {
                            bool success2 = GMProject.CopyResourceFiles(info.Resource, info.SrcProjectDir, info.DestProjectDir, info.OrigName);

                            Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Retry result:{0} for: {1}", success2, info.Resource.GetHostedFilePath());

                            if (success2)
                            {
                                failedCopies.Remove(info);
                            }
                        }
                    }

                    // Copies still failing after the retries are only listed as a warning; the
                    // import still succeeds.
                    if (failedCopies.Count > 0)
                    {
                        Core.Utils.StudioConsole.WriteLine("WARNING: Some resources failed to copy resource files:");

                        foreach (var info in failedCopies)
                        {
                            Core.Utils.StudioConsole.WriteLine("\t" + info.Resource.GetHostedFilePath());
                        }
                    }
                }

                // Check for revenue test project data files and import tutorial content into project folder
                if (m_packageProject.MetaData.ContainsKey("TutorialProject"))
                {
                    List<ResourceBase> includedContent = addedResources.Where((_i) => _i.GetType() == typeof(GMIncludedFile)).ToList();
                    foreach (GMIncludedFile item in includedContent)
                    {
                        // Only included files under these two datafiles folders are copied. The
                        // source path drops "datafiles/" from filePath, e.g.
                        // "datafiles/TutorialContent/x" becomes "TutorialContent/x" under the
                        // package path, while the destination keeps the full filePath under the
                        // project folder.
                        if (item.filePath.StartsWith("datafiles/TutorialResources") || item.filePath.StartsWith("datafiles/TutorialContent"))
                        {
                            FileIO.CopyFile(
                                RalvoVel.Combine(_packageProjectFilePath, item.filePath.Replace("datafiles/", ""), item.name),
                                RalvoVel.Combine(Core.Utils.MacroExpansion.Expand("${project_dir}"), item.filePath, item.name));
                        }
                    }
                }

                // Sprites that the selector marked as replacements get their adapters refreshed;
                // nothing happens when there is no selector or no replacement list.
                if (m_resSelector?.ReplacementResources?.Where(_res => _res is GMSprite) is { } sprites)
                {
                    foreach (var spr in sprites)
                    {
                        (spr.adapter<GMSpriteAdapter>()).Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception fails the job and passes its message on as the error data.
                success = false;
                error = ex.Message;
            }
            finally
            {
                if (resumeWatcher)
                {
                    ProjectInfo.PauseFileWatcher(false);
                }

                CodePublisher.Suspend(false);
            }

            _cb(success, error);
        }

        #region Misc methods
        /// <summary>
        /// Focuses the selector window if it still exists. Returns true whenever a window reference
        /// is held, even one already destroyed.
        /// </summary>
        private bool ShowActiveWindow()
        {
            if(ActiveWindow != null)
            {
                if(!ActiveWindow.Destroyed)
                {
                    m_windowMan.SetFocus(ActiveWindow, true);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Completes the previous bar, if any, before starting the new one at 0.
        /// </summary>
        void StartProgressIndicator(string _id)
        {
            if (m_progressType != null)
            {
                m_windowMan.CompleteProgressBar(m_progressType);
            }

            m_windowMan.UpdateProgressBar(_id, 0);
            m_progressType = _id;
        }

        /// <summary>
        /// Takes values from 0 to 1. Off the main thread the update is deferred to a post-layout
        /// event. With no bar id set, the value goes to m_installProgressCB if one is assigned.
        /// </summary>
        void UpdateProgressIndicator(float _progress)
        {
            if (IDE.IsMainThread)
            {
                if (m_progressType != null)
                {
                    m_windowMan.UpdateProgressBar(m_progressType, _progress);
                }
                else if(m_installProgressCB != null)
                {
                    m_installProgressCB(_progress);
                }
            }
            else
            {
                WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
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
                ));
            }
        }

        /// <summary>
        /// Completion of the bar is deferred to a post-layout event, while the id is cleared at
        /// once.
        /// </summary>
        void CompleteProgressIndicator()
        {
            if (m_progressType != null)
            {
                // The bar id is taken now: m_progressType is set to null right after.
                string progressType = m_progressType;
                WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
                {
                    m_windowMan.CompleteProgressBar(progressType);
                }));
            }

            m_progressType = null;
        }
        #endregion

        /// <summary>
        /// Turns a job result into display text. An ErrorResult's Message is looked up as a
        /// localisation key, and any arguments are inserted with string.Format. A plain string is
        /// returned unchanged, and any other type gives null.
        /// </summary>
        static string GetErrorMessage(object _obj)
        {
            var errorResult = _obj as ErrorResult;
            if(errorResult != null)
            {
                string errMsg = Core.Utils.Language.GetString(errorResult.Message);

                if(errorResult.MessageArgs != null && errorResult.MessageArgs.Length > 0)
                {
                    errMsg = string.Format(errMsg, errorResult.MessageArgs);
                }

                return errMsg;
            }

            return _obj as string;
        }

        /// <summary>
        /// Unzips the package asynchronously and reports through the completion callback; a failure
        /// carries the extractor's message in an ErrorResult.
        /// </summary>
        void ExtractPackage(string _zipFile, string _destDir, JobResultCallback _result)
        {
            _zipFile = Core.Utils.MacroExpansion.Expand(_zipFile);
            Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Extracting package: {0} to: {1}", _zipFile, _destDir);

            Core.Utils.ZipUtil.ArchiveType archiveType = Core.Utils.ZipUtil.ArchiveType.DETECT;

            // Detect zip type to prevent Prompt popup causing the app to freeze.
            if (Core.Utils.ZipUtil.IsZipFile(_zipFile))
            {
                archiveType = Core.Utils.ZipUtil.ArchiveType.Zip;
            }

            Core.Utils.ZipUtil.ExtractAsync(_zipFile, _destDir, (bool _success, string _errorMsg) => 
            {
                Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Extract Complete:success={0}", _success);
                ErrorResult errorResult = null;
                if (!_success)
                {
                    errorResult = new ErrorResult("Marketplace_Package_ExtractFailed", _errorMsg);
                }

                _result(_success, errorResult);
            }, (int _percentComplete) =>
            {
                // Maps 0 to 100 percent onto 0 to 0.8 of the bar, e.g. 50 percent gives 0.5 * 0.8
                // = 0.4.
                UpdateProgressIndicator((_percentComplete * 0.01f) * 0.8f);
            }, archiveType);
        }

        /// <summary>
        /// Checks the extracted files against yymanifest.xml; file hashes are checked only for
        /// packages that did not come from the marketplace.
        /// </summary>
        void VerifyPackage(string _packageExtractDir, JobResultCallback _result)
        {
            UpdateProgressIndicator(0.8f);
            
            bool bVerifyHashes = m_asset != null && !m_asset.FromMarketplace;

            var manifest = new PackageManifest();
            manifest.VerifyManifest("yymanifest.xml", _packageExtractDir, bVerifyHashes, 
                (bool _success, object _str) =>
                {
                    // Input is blocked once verification finishes, whatever the outcome, and stays
                    // blocked until the selector or ImportComplete releases it.
                    InputBlocked = true;
                    string failStr = _success ? null : "Marketplace_Package_VerifyError";
                    _result(_success, failStr);
                },
                (float _progressPercent) =>
                {
                    // Fills the remaining 0.8 to 1.0, e.g. 50 percent gives 0.8 + 0.5 * 0.2 = 0.9.
                    UpdateProgressIndicator(0.8f + (_progressPercent * 0.01f) * 0.2f);
                });
        }

        #region Function not used ATM
        /// <summary>
        /// Reads assetpackage.yy from the extract folder and parses it into m_assetPackage, taking
        /// the package's own name when no display name was set; a read or parse failure fails the
        /// job.
        /// </summary>
        void ReadPackageFile(JobResultCallback _result)
        {
            m_windowMan.CompleteProgressBar("Extract");

            FileSystem.ReadText(RalvoVel.Combine(m_tempExtractDir, "assetpackage.yy"),
                (object _res, object _userData) =>
                {
                    string asstPackErrorMsg;
                    var assetPackage = Core.Utils.FileAPI.JsonHelper.Deserialize<AssetPackage>(_res as string, out asstPackErrorMsg);
                    if (assetPackage != null)
                    {
                        m_assetPackage = assetPackage;

                        if (string.IsNullOrEmpty(m_packageName))
                        {
                            m_packageName = m_assetPackage.name;
                        }

                        _result(true, null);
                    }
                    else
                    {
                        Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Failed to parse assetpackage.yy");
                        _result(false, null);
                    }
                },
                (FileError _res, string _message, object _userData) =>
                {
                    Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Failed to find assetpackage.yy :{0}", _message);
                    _result(false, null);
                });
        }
        #endregion

        /// <summary>
        /// Final step for both success and failure: it releases input and disposes of the loaded
        /// package project. It then clears temp files and state so that another import can start.
        /// </summary>
        private void ImportComplete(bool _bSuccess, object _data)
        {
            InputBlocked = false;

            if (m_packageProject != null)
            {
                ProjectInfo.CloseProject(m_packageProject);
                m_packageProject.Delete();
                m_packageProject = null;
            }
            
            if (_bSuccess)
            {
                // Saves the current project after a successful import, before the caller's
                // completion callback runs.
                IDE.SaveProjectIncremental();

                Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Import Completed successfully '{0}'", m_packageName);

                m_completionCallback?.Invoke();
            }
            else
            {
                // Shows the start page when no project is open after the failure.
                if (ProjectInfo.Current == null)
                {
                    Command.execute("show_start_page");
                }
                    
                // SelectResources fails only when the selector closes without OK, so that case
                // gets no error dialog.
                if(m_jobQueue?.FailedJob != "SelectResources")
                {
                    JobQueue.ShowErrorDialog("Marketplace_Package_ImportError", _data);
                }
            }

            CompleteProgressIndicator();

            m_resSelector = null;

            DeleteTempDirectories();
            ActiveWindow = null;

            // Cleared last, after all cleanup, so a new ImportPackage call is accepted only once
            // this import is fully torn down.
            m_bImportInProgress = false;
            Command.execute("import_complete");
        }
    }
}
