/*
 * Imports a legacy GMX project by loading it into a fresh temporary folder, then handing the
 * destination path to project conversion. Initialise takes the source and destination paths from
 * the package parameters, builds and clears a unique temp directory, points the project macros at
 * it, opens the conversion progress window and starts an asynchronous GMX load. The delegate
 * passed to LoadGMX executes the begin command, load-progress events execute the progress command,
 * and the load-complete event executes the end command. The three Function-attributed handlers
 * turn those commands into timer, input-blocking and progress-bar updates, so the begin command
 * must run before the end command for the logged time to be meaningful.
 */
using System;
using System.IO;
using HtmlAgilityPack;
using Core.CoreOS.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.FileAPI;
using SolbeTec.Resources.Management;
using SolbeTec.GMX;
using System.Diagnostics;

namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName("Studio 1.x importer", "Allows you to import 1.x projects")]
    internal class Studio1Importer : IModule
    {
        /// <summary>
        /// These command names connect the load callbacks set up in Initialise to the
        /// Function-attributed handlers further down.
        /// </summary>
        public const string ImportProjectBegin = "import_project_begin";
        public const string ImportProjectProgress = "import_project_progress";
        public const string ImportProjectEnd = "import_project_end";

        private ModulePackage m_ide;
        private IWindowInterface m_WindowManager;
        private Random m_random = new Random();

        private GMXFile gmx_file;
        private string m_gmxFilePath;
        private string m_gmxConvertTempPath;
        private string m_destinationPath;
        private float m_progress;

        private Stopwatch ImportTimer = new Stopwatch();

        public ModulePackage Package
        {
            get { return this.m_ide; }
        }

        #region IDisposable

        private bool disposed;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~Studio1Importer()
        {
            Dispose(false);
        }

        #endregion

        public void Initialise(ModulePackage _ide)
        {
            this.m_ide = _ide;
            this.m_WindowManager = _ide.WindowManager;
            gmx_file = null;

            // Params must be an object array whose first two entries are strings: the GMX project
            // to read, then the destination path.
            object[] parms = (object[])_ide.Params;
            m_gmxFilePath = (string)parms[0];
            m_destinationPath = (string)parms[1];

            // A random hex suffix keeps repeated imports apart; for example a destination of
            // "out/Game.yyp" becomes "<temp>/conv/gmx/Game_1F3A9C/Game.yyp".
            m_gmxConvertTempPath = Path.Combine(MacroExpansion.Expand("${temp_directory}"), "conv", "gmx",
                Path.GetFileNameWithoutExtension(m_destinationPath) + "_" + m_random.Next().ToString("X"), Path.GetFileName(m_destinationPath));

            gmx_file = new GMXFile();
            EventHandler<GMXFile.LoadProgressArgs> LoadProgress = delegate (object _sender, GMXFile.LoadProgressArgs _args)
            {
                // Converts a file count into a percentage; 30 of 120 files loaded gives 25.0,
                // which UpdateImportProgressDialog later scales back to 0.25.
                m_progress = (float)_args.FilesLoaded / (float)_args.FilesTotal * 100.0f;
                Command.execute(ImportProjectProgress, m_progress);
            };
            EventHandler<GMXFile.LoadCompleteArgs> LoadComplete = delegate (object _sender, GMXFile.LoadCompleteArgs _args)
            {
                StudioConsole.WriteLine("Project '" + RalvoVel.GetFileName(((GMXFile)_sender).m_GMXPath) + "' loaded");
                Command.execute(ImportProjectEnd);
                // The module is deactivated and conversion of the destination starts only after
                // the end command has closed the import UI.
                PluginManager.DeactivateModule(typeof(Studio1Importer), this);
                ProjectConversion.Begin(m_destinationPath, true, false, null);
            };
            gmx_file.OnLoadProgress += LoadProgress;
            gmx_file.OnLoadComplete += LoadComplete;
            // Later expansions of these macros resolve to the temporary copy, not to the legacy
            // source project.
            MacroExpansion.Add("project_dir", RalvoVel.GetDirectoryName(m_gmxConvertTempPath));
            MacroExpansion.Add("project_full_filename", RalvoVel.GetFullPath(m_gmxConvertTempPath));
            m_progress = 0.0f;

            // Leftovers from an earlier run with the same path are deleted, so the load writes
            // into an empty directory.
            if ( FileSystem.DirectoryExists(m_gmxConvertTempPath).wait() != FileError.NoFileFound )
            { FileSystem.DeleteDirectory(m_gmxConvertTempPath).wait(); }
            FileSystem.CreateDirectory(m_gmxConvertTempPath).wait();

            ProjectConversionProgressWindow.Show();
            gmx_file.LoadGMX(m_gmxFilePath, m_gmxConvertTempPath, delegate 
            { 
                Command.execute(ImportProjectBegin); 
            });
        }

        #region File Import

        [Function(ImportProjectBegin, "", "open importing UI", "command")]
        public void OnImportProjectBegin()
        {
            ImportTimer.Reset();
            ImportTimer.Start();
            SolbeTec.IDE.BlockInput();
            // The progress bar takes a fraction from 0 to 1, not a percentage.
            m_WindowManager.UpdateProgressBar("Import", 0.0f);
        }

        [Function(ImportProjectProgress, "", "update importing UI", "command")]
        public void UpdateImportProgressDialog(float _percentageLoaded)
        {
            m_WindowManager.UpdateProgressBar("Import", _percentageLoaded / 100.0f);
        }

        [Function(ImportProjectEnd, "", "close importing UI", "command")]
        public void CloseImportProgressDialog()
        {
            ImportTimer.Stop();
            // The elapsed time covers the span from the begin command to the end command.
            Log.WriteLine(eLog.Default, "Import took " + ImportTimer.Elapsed.ToString());
            SolbeTec.IDE.UnblockInput();
            m_WindowManager.CompleteProgressBar("Import");
        }

        #endregion File Import
    }
}
