/*
 * Runs an import of a GMZ archive, given its path and a destination project path as the first two
 * package parameters. Initialise validates those parameters and starts a background task that
 * extracts the archive into a fresh folder under the user cache directory. The task's progress
 * callback queues one-shot UI updates for the progress bar. Tick polls the shared completion flag
 * under the lock, then either warns or runs the studio 1.x project import on the first
 * *.project.gmx file found. A later save_project of the destination path deletes the temporary
 * folder and deactivates the module.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Resources.Management;

namespace SolbeTec.Plugins.CorePlugins;


[ModuleName("GMZ Importer", "Does all GMZ extracting")]
internal class GmzImporterModule : IModule, IDisposable
{
    /// <summary>
    /// Only ever set true, so BeginExtract starts at most one extraction per instance.
    /// </summary>
    private bool m_isExtracting;
    private string m_archive;
    private string m_destination;
    private string m_outputDump;
    private ModulePackage m_ide;
    /// <summary>
    /// Guards m_progress and m_complete, which the worker task writes and Tick reads.
    /// </summary>
    private object m_lock = new object();
    /// <summary>
    /// Set by the worker once ExtractArchive returns; Tick acts on it once and clears it.
    /// </summary>
    private bool m_complete;
    private bool m_success;
    private int m_progress;

    /// <summary>
    /// BeginExtract executes the begin command and Tick executes the end command; the Function
    /// attributes below bind each one to its handler.
    /// </summary>
    public const string ExtractGMZBegin = "extract_gmz_begin";
    public const string ExtractGMZEnd   = "extract_gmz_end";

    public ModulePackage Package => m_ide;

    public void Initialise(ModulePackage _ide)
    {
        // Needs Params[0] as the archive path and Params[1] as the destination. On bad input it
        // returns before m_ide is set, so nothing starts.
        if (_ide.Params == null || _ide.Params.Length < 2)
        {
            //invalid package
            return;
        }
        m_archive     = _ide.Params[0] as string;
        m_destination = _ide.Params[1] as string;
        if (string.IsNullOrEmpty(m_archive) || string.IsNullOrEmpty(m_destination))
        {
            //invalid parameters
            return;
        }
        // Assigned before BeginExtract because the begin handler and the progress callback both
        // use m_ide.WindowManager.
        m_ide = _ide;
        BeginExtract();
    }

    private void BeginExtract()
    {
        if (string.IsNullOrEmpty(m_archive) || string.IsNullOrEmpty(m_destination))
            return; //no destination?

        if (m_isExtracting)
            return; //already extracting stuff

        Log.WriteLine(eLog.Developer, $"Importing '{m_archive}'");
        // Its handler, OnExtractGMZBegin, blocks input and resets the Extract progress bar to
        // zero.
        Command.execute(ExtractGMZBegin);

        m_isExtracting        = true;
        string fileKey        = RalvoVel.GetFileNameWithoutExtension(m_archive);
        // The first eight characters of a new GUID are appended to the key, so repeated imports of
        // the same archive get separate dump folders.
        string randomTempGuid = Guid.NewGuid().ToString().Substring(0, 8);
        string userCacheDir   = MacroExpansion.Expand("${user_cache_directory}");
        string outputDump     = RalvoVel.Combine(userCacheDir, fileKey + randomTempGuid);
        m_outputDump = outputDump;

        // If no dump path can be built, the module deactivates without starting the task.
        if (string.IsNullOrEmpty(outputDump))
        {
            //cleanup
            Deactivate();
            return;
        }

        ProjectConversionProgressWindow.Show();

        string error = null;
        // The task is only constructed here; task.Start at the end runs it off the calling thread.
        Task   task  = new(() =>
                            {
                                m_success = ZipUtil.ExtractArchive(
                                    m_archive, outputDump, ref error, (int _percentComplete) =>
                                    {
                                        // The callback runs on the worker thread, so the
                                        // percentage is stored under the lock. The bar itself is
                                        // updated from a post-layout event.
                                        lock (m_lock)
                                        {
                                            //store the percentage for later
                                            m_progress = _percentComplete;

                                            //queue a post layout event so we can get out of
                                            //the thread and go back into the main process
                                            //thread where we can make make modifications to
                                            //the UI thread we use this one to set the UI
                                            void WindowManager_InternalDoPostLayout()
                                            {
                                                // Unsubscribes itself, so each queued handler
                                                // updates the bar exactly once.
                                                GUI.WindowManager.OnPostLayout.RemoveThis();
                                                {
                                                    // Multiplying by 0.01 maps 0–100 to the bar's 0–1
                                                    // range, e.g. 45 becomes 0.45.
                                                    m_ide.WindowManager.UpdateProgressBar(
                                                        "Extract",
                                                        _percentComplete * 0.01f
                                                       );
                                                }
                                            }

                                            GUI.WindowManager.OnPostLayout +=
                                                WindowManager_InternalDoPostLayout;
                                        }
                                    }
                                   );
                                if (!m_success)
                                    Log.WriteLine(eLog.Default, $"Extracting '{m_archive}' failed: {error}");
                                // Set last, under the lock, after m_success has been written, so
                                // Tick sees the final result.
                                lock (m_lock)
                                    m_complete = true;
                            }
                           );
        task.Start();
    }

    [Function("", "save_project", "A project was saved")]
    public void ProjectImported(object _projectFile, object _oldProjectFile, bool _relocateProject)
    {
        string projectFile = _projectFile as string;
        // Ordinal string equality with the destination passed to Initialise marks the import as
        // saved. The dump folder is then removed, with no-op callbacks.
        if (projectFile == m_destination)
        {
            FileSystem.DeleteDirectory(m_outputDump, (_result, _data) => { }, (_result, _message, _data) => { });
            Deactivate();
        }
    }

    [Function("GmzImporterTick", "ide_tick", "Tick GMZ Importer")]
    public void Tick()
    {
        lock (m_lock)
        {
            // Tick runs on every ide_tick but acts only once per finished extraction.
            if (m_complete)
            {
                Command.execute(ExtractGMZEnd);
                // Success needs the extraction to report success and a .project.gmx file in the
                // dump folder, and the first match is imported.
                string[] files = m_success && Directory.Exists(m_outputDump)
                                     ? Directory.GetFiles(m_outputDump, "*.project.gmx")
                                     : new string[0];
                if (files.Length == 0)
                {
                    //an error has occured...
                    MessageDialog.ShowWarning(
                        "Dialog_Error",
                        "Extraction_Error",
                        new string[] { m_archive, m_outputDump },
                        true
                       );
                }
                else
                {
                    //make sure we exit out of here only if we've successfully imported, and then finish the conversion process.
                    long commandID = 0;
                    // commandID is captured by reference and assigned after Command.add returns,
                    // so the handler removes its own registration the first time
                    // import_project_end runs.
                    Action action = () =>
                                    {
                                        Command.remove(commandID);
                                    };

                    commandID = Command.add(
                        action, "import_project_end", "", "Respond to the import completing", "function"
                       );

                    // The first match's file name is recombined with the dump folder to form the
                    // path passed to the import command.
                    string fileName    = RalvoVel.GetFileName(files[0]);
                    string projectFile = RalvoVel.Combine(m_outputDump, fileName);
                    Command.execute("import_studio1x_project", projectFile, m_destination);
                }

                // Deactivates on both the warning path and the import path. m_complete is cleared
                // so this block cannot run twice.
                Deactivate();
                m_complete = false;
            }
        }
    }

    private void Deactivate()
    {
        PluginManager.DeactivateModule(typeof(GmzImporterModule), this);
    }


    [Function(ExtractGMZBegin, "", "open extraction UI")]
    public void OnExtractGMZBegin()
    {
        // Input stays blocked until OnExtractGMZEnd runs from Tick.
        IDE.BlockInput();
        m_ide.WindowManager.UpdateProgressBar("Extract", 0.0f);
    }

    [Function(ExtractGMZEnd, "", "open extraction UI")]
    public void OnExtractGMZEnd()
    {
        IDE.UnblockInput();
        m_ide.WindowManager.CompleteProgressBar("Extract");
    }


    #region IDisposable

    private bool m_disposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~GmzImporterModule()
    {
        Dispose(false);
    }

    /// <summary>
    /// Only records disposal; the module holds nothing to release here.
    /// </summary>
    private void Dispose(bool _alsoManaged)
    {
        if (m_disposed)
            return;
        m_disposed = true;
    }

    #endregion
}
