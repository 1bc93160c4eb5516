/*
 * Imports a YYZ archive as a project at a chosen path. Initialise reads the archive and
 * destination from the module parameters, picks a random temp extraction folder and checks for an
 * existing .yyp at the destination, which may need user confirmation. Tick, hooked to ide_tick,
 * polls two flags. Once the location is verified, it closes the current project and calls
 * BeginExtract, which unzips on a background task and posts progress and results back through
 * one-shot OnPostLayout handlers. Once extraction completes, ProcessExtractedProject locates and
 * renames the .yyp, then converts an old-format project or copies the extracted folder over the
 * destination and opens it. The import's end paths call Deactivate to unload the module.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources.Management;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using static SolbeTec.Core.Utils.MacroExpansion;

namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName("YYZ Importer", "Does all YYZ importing")]
    class YYZImporterModule : IModule, IDisposable
    {
        /// <summary>
        /// Keys handed to ConfirmDialog for the overwrite warning's message and title.
        /// </summary>
        private const string WarningDialog_Title = "Warning_ImportProject_Title";
        private const string WarningDialog_Message = "Warning_ImportProject_Message";

        /// <summary>
        /// The same names label the Function attributes on OnExtractYYZBegin and OnExtractYYZEnd,
        /// and BeginExtract and Tick pass them to Command.execute.
        /// </summary>
        public const string ExtractYYZBegin = "extract_yyz_begin";
        public const string ExtractYYZEnd = "extract_yyz_end";

        /// <summary>
        /// Taken by Tick and by the extraction task around their flag handling.
        /// </summary>
        private object m_lock = new object();
        private System.Random m_random = new System.Random(); // Random class for random temp destination generation

        /// <summary>
        /// Set by BeginExtract and never cleared in this class, so one instance starts at most one
        /// extraction.
        /// </summary>
        bool m_isExtracting;
        string m_archive;
        string m_destination;
        Action m_failCallback;

        /// <summary>
        /// Path where the project file is expected after unzipping, inside the temp folder.
        /// </summary>
        string m_extractDestination;
        /// <summary>
        /// Rebuilt from the destination's directory and file name. For ".../MyGame/MyGame.yyp" this
        /// gives the same path back.
        /// </summary>
        string m_convertDestination;
        string m_unmappedSourceDir = null; // UnmappedSourceDir
        /// <summary>
        /// Set on the UI pass after a successful extraction; Tick consumes it and clears it.
        /// </summary>
        bool m_extractComplete;
        bool m_extractSuccess;
        /// <summary>
        /// Set when no existing project is found, when the user confirms, or when listing fails;
        /// Tick consumes it once.
        /// </summary>
        bool _hasVerifiedImportLocation;

        /// <summary>
        /// Null unless Initialise ran to the end with valid parameters.
        /// </summary>
        public ModulePackage Package => m_ide;

        ModulePackage m_ide;

        //import project analytic setting, default is true for now to not break existing plugins
        private bool m_bSendProjectOpenedAnalytic = true;


        //showing progress bar for copying from cache folder
        float m_copyfromCacheProgressValue = 0;
        /// <summary>
        /// Turns per-file events from FileSystem into the fraction stored in
        /// m_copyfromCacheProgressValue.
        /// </summary>
        SolbeTec.Core.Utils.EntriesProgressListener m_copyFromCacheProgressListener;


        /// <summary>
        /// Expected parameters: [0] archive path, [1] destination project file, and an optional [2]
        /// that is either an Action fail callback or a bool analytics flag. With fewer than two
        /// parameters, or an empty path, it returns before m_ide is set and nothing else happens.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            if (_ide.Params == null || _ide.Params.Length < 2)
                return; // Nothing submitted

            m_archive = _ide.Params[0] as string; // Get archive path
            m_destination = _ide.Params[1] as string; //destination path
            // The "as" cast yields null when Params[2] is a bool, so a caller supplies either a
            // fail callback or an analytics flag, never both.
            m_failCallback = _ide.Params.Length >= 3 ? _ide.Params[2] as Action : null;

            //accomodate for a third argument that can be set from outside.
            if (_ide.Params.Length >= 3 && _ide.Params[2] is bool)
            {
                m_bSendProjectOpenedAnalytic = (bool)_ide.Params[2];
            }

            if (string.IsNullOrEmpty(m_archive) || string.IsNullOrEmpty(m_destination))
                return;

            // Unmapped source dir
            m_unmappedSourceDir = Path.Combine(
                MacroExpansion.Expand("${temp_directory}"), 
                "conv", 
                "yyp", 
                Path.GetFileNameWithoutExtension(m_destination) + "_" + m_random.Next().ToString("X") 
                );

            // The random folder doubles as the extraction folder. For example, destination
            // ".../MyGame/MyGame.yyp" with Next() returning 255 gives
            // "${temp_directory}/conv/yyp/MyGame_FF", and the project file is expected at
            // ".../MyGame_FF/MyGame.yyp".
            var extractDirectory = m_unmappedSourceDir;
            m_extractDestination = Path.Combine(extractDirectory, Path.GetFileName(m_destination));

            var convertDirectory = Path.GetDirectoryName(m_destination);
            m_convertDestination = Path.Combine(convertDirectory, Path.GetFileName(m_destination));

            m_ide = _ide;

            // Only starts an asynchronous check; nothing is extracted until it sets
            // _hasVerifiedImportLocation for Tick.
            VerifyImportLocation();
        }

        private void VerifyImportLocation()
        {
            var containingDir = RalvoVel.GetDirectoryName(m_destination);
            // The project's own folder, e.g. ".../Projects/MyGame/MyGame.yyp" gives
            // ".../Projects/MyGame", which the import replaces.
            containingDir = FileSystem.PlatformSafePath(containingDir);
            FileSystem.GetFiles(
                containingDir,
                (result, data) =>
                {
                    bool bProjectFileExists = false;
                    if (result is string[] files)
                    {
                        foreach (string file in files)
                        {
                            // Any .yyp file in the project's folder triggers the Yes/No warning.
                            // Input is unblocked so the user can answer.
                            if (RalvoVel.GetExtension(file) == ".yyp")
                            {
                                bProjectFileExists = true;
                                IDE.UnblockInput();
                                // On confirmation, input is blocked again and the flag is set for
                                // the next Tick. On refusal, the current handler is removed from
                                // IDE.OnCompleteLayoutRestore and the flag stays false, so the
                                // import never starts.
                                ConfirmDialog.ShowDialog("YesNoDialog", (confirmation) =>
                                    {
                                        if (confirmation == ConfirmDialog.eResult.Confirmed)
                                        {
                                            _hasVerifiedImportLocation = true;
                                            IDE.BlockInput();
                                        }
                                        else
                                        {
                                            IDE.OnCompleteLayoutRestore.RemoveThis();
                                        }
                                    },
                                    WarningDialog_Message,
                                    WarningDialog_Title);
                            }
                        }
                    }

                    if (!bProjectFileExists)
                    {
                        _hasVerifiedImportLocation = true;
                    }
                },
                (error, message, userData) =>
                {
                    // A listing error, such as a missing folder, is treated like a folder with no
                    // project, and the import goes ahead without asking.
                    _hasVerifiedImportLocation = true;
                });
        }

        #region Extraction UI

        [Function(ExtractYYZBegin, Description = "open extraction UI")]
        public void OnExtractYYZBegin()
        {
            // Keeps the user out of the IDE during extraction; OnExtractYYZEnd or a failure path
            // unblocks it.
            IDE.BlockInput();
            m_ide.WindowManager.UpdateProgressBar("Extract", 0.0f);
        }

        #endregion

        #region Main

        [Function("YyzImporterTick", "ide_tick", Description = "Tick YYZ Importer")]
        public void Tick()
        {
            lock (m_lock)
            {
                if (_hasVerifiedImportLocation)
                {
                    // BeginExtract runs only once the current project has closed. The flag is
                    // cleared right after the request so later ticks do not close again.
                    IDE.CloseProject(() =>
                    {
                        BeginExtract();
                        return;
                    }, true);
                    _hasVerifiedImportLocation = false;
                }

                // Runs ExtractYYZEnd (unblocks input, completes the bar) before processing;
                // clearing the flag afterwards makes this run once per extraction.
                if (m_extractComplete)
                {
                    // Complete
                    Command.execute(ExtractYYZEnd);

                    // Clean-up projet
                    ProcessExtractedProject(m_extractDestination, m_convertDestination);

                    // Done
                    m_extractComplete = false;
                }
            }
        }

        #endregion

        #region Extraction

        private void BeginExtract()
        {
            if (string.IsNullOrEmpty(m_archive) || string.IsNullOrEmpty(m_extractDestination))
                return;

            if (m_isExtracting)
                return; // Already extracting

            // Log
            Log.WriteLine(eLog.Default, "Importing '" + m_archive + "'");

            // Page
            Command.execute(ExtractYYZBegin);

            // Start
            m_isExtracting = true;

            // Begin
            string destination = RalvoVel.GetDirectoryName(m_extractDestination);
            // Empty only when the extraction path has no directory part, in which case the module
            // unloads without extracting.
            if (string.IsNullOrEmpty(destination))
            {
                Deactivate();
                return;
            }

            string error = null;
            // Unzipping runs off the UI thread; every UI change from here is queued as a one-shot
            // OnPostLayout handler that removes itself first.
            Task.Run(() =>
            {
                m_extractSuccess = ZipUtil.ExtractArchive(m_archive, destination, ref error, (percentComplete) =>
                {
                    WindowManager.OnPostLayout += () =>
                    {
                        WindowManager.OnPostLayout.RemoveThis();
                        // ZipUtil reports 0-100; for example, 50 becomes 0.5f for the bar.
                        m_ide.WindowManager.UpdateProgressBar("Extract", (percentComplete * 0.01f));
                    };
                });

                lock (m_lock)
                {
                    // Queued before the failure dialog so the bar closes first. Success only sets
                    // m_extractComplete, leaving the next steps to Tick on the UI side; failure
                    // unblocks input and runs the caller's fail callback.
                    WindowManager.OnPostLayout += () =>
                    {
                        WindowManager.OnPostLayout.RemoveThis();
                        m_ide.WindowManager.CompleteProgressBar("Extract");

                        if (m_extractSuccess)
                        {
                            m_extractComplete = true;
                        }
                        else
                        {
                            IDE.UnblockInput();
                            m_failCallback?.Invoke();
                        }
                    };

                    if (!m_extractSuccess)
                    {
                        WindowManager.OnPostLayout += () =>
                        {
                            WindowManager.OnPostLayout.RemoveThis();
                            MessageDialog.ShowWarning("yyzimporter_message", "yyzimporter_failed");
                        };

                        // Called directly from the background task, while the dialog and bar
                        // handlers are still queued.
                        Deactivate();
                    }
                }
            }).ConfigureAwait(false);
        }

        #endregion

        #region Process Project

        /// <summary>
        /// Lists the temp folder and takes the first .yyp found. A differently named project file,
        /// e.g. Foo.yyp for destination MyGame.yyp, is moved to ".../MyGame_FF/MyGame.yyp". If the
        /// move fails, the project is opened under its original name; if no .yyp exists, the
        /// expected path is used as is.
        /// </summary>
        private void ProcessExtractedProject(string _projectPath, string _convertPath)
        {
            // Find project file
            string directory = RalvoVel.GetDirectoryName(_projectPath);
            FileSystem.GetFiles(
            directory,
            (_result, _data) =>
            {
                string projectPath = _projectPath;
                string[] files = _result as string[];
                foreach (string file in files)
                {
                    if (RalvoVel.GetExtension(file) == ".yyp")
                    {
                        projectPath = file;
                        break;
                    }
                }

                // Rename project file
                if (projectPath != _projectPath)
                {
                    FileSystem.MoveFile(
                        projectPath,
                        _projectPath,
                        (_r, _d) =>
                        {
                            TryOpenProject(_projectPath, _convertPath);
                        },
                        (_r, _m, _d) =>
                        {
                            TryOpenProject(projectPath, _convertPath);
                        });
                }
                else
                {
                    TryOpenProject(projectPath, _convertPath);
                }
            },
            (FileError _result, string _message, object _userData) =>
            {
                // Error / Deactivate!
                Deactivate();
            });
        }

        /// <summary>
        /// With no conversion target, the extracted project is opened where it lies and the module
        /// unloads. Otherwise the project's format decides between converting and copying straight
        /// into place.
        /// </summary>
        private void TryOpenProject(string _projectPath, string _convertTargetPath)
        {
            // Open project
            if (string.IsNullOrEmpty(_convertTargetPath))
            {
                IDE.OpenProject(_projectPath, m_bSendProjectOpenedAnalytic);
                Deactivate();
                return;
            }

            bool isProjectNewFormat = false;
            try
            {
                // Checks the expected extraction path, not _projectPath, which may still carry the
                // archive's own file name.
                isProjectNewFormat = IDE.CheckForNewProjectFormat(m_extractDestination);
            }
            catch (Exception)
            {
                return;
            }

            // Optional conversion step
            if (!isProjectNewFormat)
            {
                // Old-format path: load the project for conversion, convert it, close it, replace
                // the destination folder with the temp folder, then open the destination project.
                ProjectConversionProgressWindow.Show();
                IDE.ProjectToBeConverted = _projectPath;
                IDE.LoadProjectForConversion(
                IDE.ProjectToBeConverted,
                () =>
                {
                    // Convert project
                    ProjectConversion.Begin(
                        _convertTargetPath,
                        false,
                        false,
                        (_gmproject, _success) =>
                        {
                            // load converted project
                            IDE.ProjectToBeConverted = string.Empty;
                            IDE.CloseProject(() =>
                            {
                                // Copies from the temp extraction folder into the destination's
                                // folder.
                                string unmappedSourceDir = m_unmappedSourceDir;
                                string convertTargetPath = RalvoVel.GetDirectoryName(m_destination);

                                // Clean-up existing project data
                                // Not the fastest method, but it is the best way of doing it right now.
                                if (FileSystem.DirectoryExists(convertTargetPath).wait() == FileError.Success)
                                {
                                    FileSystem.DeleteDirectory(convertTargetPath).wait();
                                }

                                // MoveDirectory results in bad layouts on platforms like MacOS and Ubuntu which seem to store raw layout XML 
                                // inside platform related files.
                                // To get around this, we simply re-copy the files back into the project directory.
                                // (On Windows, we could possibly use MoveDirectory successfully as we reload project after conversion)

                                FileSystem.CopyDirectory(
                                    unmappedSourceDir,
                                    convertTargetPath,
                                    (_dresult, _dud) =>
                                    {
                                        // Clean-up
                                        IDE.OnProjectLoaded += () =>
                                        {
                                            IDE.OnProjectLoaded.RemoveThis();
                                        };

                                        // Load project
                                        IDE.OpenProject(m_destination, m_bSendProjectOpenedAnalytic);

                                        // Clean-up gmproject
                                        _gmproject.Delete();
                                        // Only clears the lambda's local copy of the reference
                                        // after the converted project has been deleted.
                                        _gmproject = null;

                                        // Cease operation
                                        Deactivate();
                                    },
                                        (_eres, _emess, _eud) =>
                                        {
                                            // The copy failed: log it, warn the user and unload,
                                            // leaving the destination folder as it was after the
                                            // delete.
                                            Log.WriteLine(eLog.Critical, $"Failed to import '{m_archive}'. Could not copy extracted GMSS project");
                                            MessageDialog.ShowWarning("yyzimporter_message", "yyzimporter_failed");

                                            // Cease operation
                                            Deactivate();
                                        });
                            }, true);
                        });
                },
                    () =>
                    {
                        // Loading for conversion failed: clear the pending path, give input back
                        // and run the caller's fail callback.
                        IDE.ProjectToBeConverted = string.Empty;
                        IDE.UnblockInput();
                        m_failCallback?.Invoke();
                        // Cease operation
                        Deactivate();
                    }
                );
            }
            else // project already converted, no need to re-convert
            {
                // move the converted project back to the correct folder
                string convertTargetPath = RalvoVel.GetDirectoryName(m_destination);
                // Clean-up existing project data
                // Not the fastest method, but it is the best way of doing it right now.
                if (FileSystem.DirectoryExists(convertTargetPath).wait() == FileError.Success)
                {
                    // Same full delete as in the conversion path, done synchronously before the
                    // copy.
                    FileSystem.DeleteDirectory(convertTargetPath).wait();
                }

                // Can't use MoveDirectory here, as bad layouts on platforms like MacOS and Ubuntu results in layout issues.
                // Reason being there is raw layout XML inside platform related files, that somehow isn't updated by MoveDirectory.
                StartListeningProgress();
                FileSystem.CopyDirectory(m_unmappedSourceDir, convertTargetPath,
                    (dresult, dud) =>
                    {
                        string projName = RalvoVel.GetFileNameWithoutExtension(m_destination);

                        IDE.OnProjectLoaded += () =>
                        {
                            IDE.OnProjectLoaded.RemoveThis();
                            // After the load, the project is renamed to the destination file's
                            // name, e.g. "MyGame" for MyGame.yyp.
                            ProjectManager.Current.name = projName;
                        };

                        IDE.OpenProject(m_destination, m_bSendProjectOpenedAnalytic, true);
                        // Cease operation
                        Deactivate();
                        // Unsubscribes the progress listeners and completes the "CopyFromCache"
                        // bar after the open has been requested.
                        StopListeningProgress();
                    },
                    (_eres, _emess, _eud) =>
                    {
                        Log.WriteLine(eLog.Critical, $"Failed to import '{m_archive}'. Could not copy extracted GMSS project");
                        MessageDialog.ShowWarning("yyzimporter_message", "yyzimporter_failed");

                        Deactivate();
                    });
            }
        }
        /// <summary>
        /// Counts every file under the temp folder, including subfolders, as the total. The
        /// listener's 0-100 percent is stored as 0-1 (40 becomes 0.4f), and each post-layout pass
        /// pushes that value to the bar.
        /// </summary>
        private void StartListeningProgress()
        {
            m_copyfromCacheProgressValue = 0;
            var numEntries = System.IO.Directory.GetFiles(m_unmappedSourceDir, "*", System.IO.SearchOption.AllDirectories).Length;
            m_copyFromCacheProgressListener = new EntriesProgressListener(numEntries, percent => { m_copyfromCacheProgressValue = percent / 100.0f; });

            SolbeTec.FileAPI.FileSystem.OnFileProcessed += m_copyFromCacheProgressListener.OnEntryExtracted;
            WindowManager.OnPostLayout += UpdateCopyFromCacheProgressBar;
        }
        private void StopListeningProgress()
        {
            WindowManager.OnPostLayout -= UpdateCopyFromCacheProgressBar;
            // Removes the same listener instance that was added; a different instance would not
            // unsubscribe.
            SolbeTec.FileAPI.FileSystem.OnFileProcessed -= m_copyFromCacheProgressListener.OnEntryExtracted;
            m_ide.WindowManager.CompleteProgressBar("CopyFromCache");
        }
        private void UpdateCopyFromCacheProgressBar()
        {
            // Reads the value written by the listener's callback and pushes it to the
            // "CopyFromCache" bar on each layout pass.
            m_ide.WindowManager.UpdateProgressBar("CopyFromCache", m_copyfromCacheProgressValue);
        }
        #endregion

        #region Finalize

        [Function(ExtractYYZEnd, Description = "close extraction UI")]
        public void OnExtractYYZEnd()
        {
            IDE.UnblockInput();
            // Closes the "Extract" progress bar opened by OnExtractYYZBegin.
            m_ide.WindowManager.CompleteProgressBar("Extract");
        }

        #endregion

        #region Shutdown
        void Deactivate()
        {
            // Unloads this instance through the plugin manager, passing its runtime type and
            // itself.
            PluginManager.DeactivateModule(GetType(), this);
        }
        #endregion

        #region IDisposable Support
        private bool m_disposed; // To detect redundant calls

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~YYZImporterModule()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only records that disposal ran; the module holds nothing it releases here.
        /// </summary>
        void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
                return; // Already disposed of

            m_disposed = true;
        }
        #endregion
    }
}
