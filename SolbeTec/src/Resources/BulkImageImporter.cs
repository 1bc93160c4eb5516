/*
 * Imports a batch of dropped image files as new sprite resources, splitting the work between a
 * background loader and the UI thread. ImportImages shows a progress dialog, hooks ProcessTick
 * into the window manager's process event and starts a long-running task that decodes files in
 * parallel groups of up to eight. The decoded results go onto a concurrent queue. Each UI tick
 * takes at most one result off the queue, turns it into a sprite in its target folder, updates the
 * progress display and may trigger an incremental project save. When the queue is empty and the
 * loader has finished, or the user cancels, Close stops the loader, unhooks the tick, destroys the
 * dialog and reports files that produced no image.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using static SolbeTec.Resources.OSDragAndDrop;

// ReSharper disable FormatStringProblem

namespace SolbeTec.Resources
{
    /// <summary>
    /// Each instance tracks one import batch through fields written by ImportImages and the UI
    /// tick. The result queue is the only state shared with the loader task.
    /// </summary>
    internal class BulkImageImporter
    {
        /// <summary>
        /// Event registration for the process tick event.
        /// </summary>
        private SystemWeakEventRegistration<ProcessEvent> m_eventRegistration_ProcessTick;

        /// <summary>
        /// The task that loads YYImages from file system.
        /// </summary>
        Task m_LoadTask = null;
        
        
        /// <summary>
        /// UI stuffs
        /// </summary>
        Window       m_progressDialog = null;
        Label        m_progressLabel = null;
        ProgressBar  m_progressBar = null;
        Button       m_cancelButton = null;
        
        /// <summary>
        /// Queue of loaded yyImages.
        /// Loader TASK produces them
        /// UI thread consumes them and creates resources
        /// </summary>
        private ConcurrentQueue<FileImage> m_ProcessedFiles = new();
        
        /// <summary>
        /// Used to cancel our tasks.
        /// </summary>
        CancellationTokenSource m_CTS = new CancellationTokenSource();
        private bool m_bDoSelectNode = true;
        private int m_fileCount;
        /// <summary>
        /// Counts every dequeued entry, whether it became a sprite or not. It is compared with
        /// m_fileCount to drive the label, the bar and the save check.
        /// </summary>
        private int m_processedCount;
        GMSprite m_lastCreatedSprite = null;
        
        /// <summary>
        /// Estimated memory, in KB, of sprites created since the last triggered incremental save.
        /// ProcessTick compares it against 8*1024*1024 KB.
        /// </summary>
        private int m_pendingKB      = 0;
        private int m_pendingCount   = 0;
       
        /// <summary>
        /// Paths whose loader result carried no image. Close lists them in a warning.
        /// </summary>
        private List<string> m_failedFiles;
        /// <summary>
        /// Times the whole batch from ImportImages until Close logs the elapsed milliseconds.
        /// </summary>
        private System.Diagnostics.Stopwatch m_sw;
        
      
        /// <summary>
        /// One loader result: the source path, its decoded image (which may be null) and the folder
        /// the sprite is created in.
        /// </summary>
        private record FileImage(string filepath, TelvoTia yyImage, GMFolder targetFolder);
        
        
        // ------------------------------------------------------------------------------
        //
        // PUBLIC METHODS
        //
        
        public void ImportImages(IEnumerable<DropFileToDoItem> _imageFiles)
        {
            // Empty input returns before the dialog, the tick hook or the task exist, so nothing
            // needs closing.
            if (!_imageFiles.Any())
            {
                return;
            }

            // Materialised once so the count and the loader's index ranges refer to the same fixed
            // list.
            DropFileToDoItem[] filesToImport = _imageFiles.ToArray();
            m_fileCount = filesToImport.Length;
            m_failedFiles = new();
            Log.WriteLine(eLog.Developer, $"BulkImageImport BEGIN: {m_fileCount} files");
            this.m_sw = System.Diagnostics.Stopwatch.StartNew();
            // Shown before the tick is hooked, so the progress gadgets are looked up before
            // ProcessTick writes to them.
            ShowProgressDialog();
            
                
            // register the tick method to process sprites created by the producer tasks.
            m_eventRegistration_ProcessTick = WindowManager.OnProcess.DoEveryTime(ProcessTick);
          
            // producer TASK
            var cancelToken = m_CTS.Token;
            // StartNew with an async lambda yields a Task<Task>. Unwrap gives a task that
            // completes only when LoaderTaskFunc itself finishes, which ProcessTick relies on
            // through IsCompleted.
            m_LoadTask = Task.Factory.StartNew(()=>
            {
                return LoaderTaskFunc(filesToImport, cancelToken);
            }, TaskCreationOptions.LongRunning).Unwrap();
        }

        // ------------------------------------------------------------------------------
        //
        // UI THREAD STUFF
        // 

        /// <summary>
        /// Called every process tick while images are being imported
        /// </summary>
        private void ProcessTick(TimeSpan _delta)
        {
            // With no user project open, the import is abandoned and the dialog closed.
            if (ProjectInfo.UserProject is null)
            {                
                Close();
                return;
            }
            
            // While the project is saving, nothing is dequeued and cancel is disabled, so no
            // resource is created mid-save. The tick returns and tries again on the next one.
            if (ProjectInfo.UserProject.isSaving)
            {
                if (m_cancelButton != null) m_cancelButton.Deactivated = true;
                return;
            }

            if (m_cancelButton != null) m_cancelButton.Deactivated = false;
            
            // are there loaded BMPs waiting in the queue to be processed?
            if (m_ProcessedFiles.TryDequeue(out var fi))
            {
                var queueCount = m_ProcessedFiles.Count;
                
                GMSprite sprite = null;
                
                // stored generated sprite.
                if (fi.yyImage != null)
                {
                    sprite = ImportImageAsSprite(fi);
                }
                else if (!string.IsNullOrEmpty(fi.filepath))
                {
                    m_failedFiles.Add(fi.filepath);
                }
                
                // update the ui thread
                m_processedCount++;
                // Example: with 3 of 12 entries processed, the caption reads "3 / 12" and the bar
                // value is 0.25.
                m_progressLabel.Caption = $"{m_processedCount} / {m_fileCount}";
                m_progressBar.ProgressValue = (float)m_processedCount / m_fileCount;

                
                if (sprite is not null)
                {
                    m_lastCreatedSprite = sprite;
                    if (m_bDoSelectNode)
                    {
                        Command.execute("select_resource_node", new object[] { sprite, false });
                        m_bDoSelectNode = false;        // do it only once per import batch - just so it's visible that images are being generated.
                    }
                    
                    // No save is scheduled after the last image.
                    if (m_processedCount < m_fileCount)
                    {
                        // Estimated at 4 bytes per pixel: a 2048x2048 image gives 16384 KB,
                        // doubled to 32768 KB. About 256 such images reach the threshold and
                        // trigger a save that resets both counters.
                        var extraKB = fi.yyImage.Width * fi.yyImage.Height * 4 / 1024;
                        m_pendingKB += extraKB * 2;     // incremental save requires more space temporarily
                        m_pendingCount++;
                        if (m_pendingKB > 8*1024*1024)  // 8GB
                        {
                            Log.WriteLine(eLog.Developer, $"BulkImageImporter: Triggering Save pending:{m_pendingCount} images totalSize={(m_pendingKB/1024)} MB");
                            m_pendingKB = 0;
                            m_pendingCount = 0;
                            IDE.SaveProjectIncremental((Action<bool>)null);
                        }
                    }
                }
            }
            else if (m_LoadTask.IsCompleted)
            {
                if (m_lastCreatedSprite is not null)
                {
                    Command.execute("select_resource_node", new object[] { m_lastCreatedSprite, false });
                    // The last sprite is selected and, if the preference is set, also opened in
                    // its editor.
                    if (PreferencesManager.Get("cloud.General Settings.AlwaysOpenDroppedResources", _default: false))
                    {
                        ResourcesHelper.OpenResourceEditor(m_lastCreatedSprite, null, null);
                    }
                }
                Close();
                return;
            }
        }

        /// <summary>
        /// This method runs on the UI thread, given the FileImage, try to create a new GMSprite
        /// for it.
        /// </summary>
        /// <param name="fi"></param>
        /// <returns></returns>
        private GMSprite ImportImageAsSprite(FileImage fi)
        {
            // Entries without an image or a path produce no sprite.
            if (fi.yyImage == null || string.IsNullOrEmpty(fi.filepath))
            {
                return null;            
            }

            var resType = typeof(GMSprite);
            
            string name = RalvoVel.GetFileNameWithoutExtension(fi.filepath);
            name =  CoreValidation.MakeValidVariableName(name);
            
            // if the image has strip-index max, chop it off
            if (name.LastIndexOf("_strip") >= 0)
            {
                // Only a trailing "_strip" followed by digits is removed. For example,
                // "walk_strip8" becomes "walk", while "walk_strip" and "walk_strip8b" stay
                // unchanged.
                if (Regex.Match(name, @"_strip[0-9]+$").Success)
                    name = name.Substring(0, name.LastIndexOf("_strip"));
            }

            // A name that clashes with an existing sprite is replaced by a unique variant from the
            // project instead of failing.
            if (ProjectInfo.Current.FindResourceByName(name, resType) is not null)
            {
                name = ProjectInfo.Current.MakeUniqueResourceName(name, resType);
                
            }
            
            // create the sprite
            var newSprite = ResourcesHelper.CreateNewResource(resType, name, fi.targetFolder) as GMSprite;

            if (newSprite is not null)
            {
                // The decoded image is handed over keyed by its path. If the import reports
                // failure, the freshly created resource is removed from the project and null is
                // returned, which ProcessTick treats as no sprite.
                if (!newSprite.adapter<GMSpriteAdapter>().ImportImageFiles(new List<string> { fi.filepath }, new Dictionary<string, TelvoTia> { { fi.filepath, fi.yyImage } }))
                {
                    newSprite.RemoveResourceFromProject();
                    newSprite = null;
                }
            }
            return newSprite;
        }
        
        
        // -------------------------------------------------------------------------------------
        // Loader TASK function.
        // this is the producer task, it loads stuff from disk and turns them into yyImages in RAM 

        private async Task LoaderTaskFunc(IReadOnlyList<DropFileToDoItem> _filesToImport, CancellationToken _ct)
        {
            // Counts files handed to batches, not files that loaded successfully.
            var numProcessed = 0;
            var fileCount = _filesToImport.Count;
            var options = new ParallelOptions { CancellationToken = _ct };
            
            try
            {           
                while (numProcessed < fileCount)
                {
                    if (_ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                    
                    // While eight or more results wait for the UI thread, the loader sleeps 50 ms
                    // per check so decoded images don't pile up in memory. Because the check runs
                    // before a batch starts, one batch can still push the queue past eight.
                    if (m_ProcessedFiles.Count >= 8)
                    {
                        // give the others a chance to catch up
                        await Task.Delay(millisecondsDelay: 50);
                        continue;
                    }

                    // Example: 20 files are read in batches of 8, 8 and 4, and Range(16, 20)
                    // selects the last four.
                    var numToProcessThisTime = Math.Min(8, _filesToImport.Count - numProcessed);
                    var filesToProcess = _filesToImport.Take(new Range(numProcessed, numProcessed + numToProcessThisTime));
                    numProcessed += filesToProcess.Count();
                    // Parallel.ForEach blocks this task until the batch is done. Passing the
                    // options lets Close's cancellation stop it with an
                    // OperationCanceledException, which is caught below.
                    Parallel.ForEach(filesToProcess, options, file =>
                    {
                        try
                        {
                            TelvoTia yyImage = null;
                            using (var fileStream = File.Open(file.filepath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            using (var bs = new BufferedStream(fileStream))
                            using (var sr = new StreamReader(bs))
                            {
                                // A null result is still enqueued, and ProcessTick records it as a
                                // failed file.
                                yyImage = TelvoTia.FromStream(sr.BaseStream, file.filepath);
                            }
                
                            var fi = new FileImage(file.filepath, yyImage, file.gmFolder);
                            m_ProcessedFiles.Enqueue(fi);    // will be processed in UI Thread every IDE Tick
                        }
                        catch (Exception e)
                        {
                            // Files that throw are only logged and never enqueued, so they neither
                            // advance the UI counter nor appear in the failure warning.
                            Log.WriteLine(eLog.Developer, $"BulkImageImporter: failed to load file '{file.filepath}' : {e.Message}");
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
                Log.WriteLine(eLog.Developer, $"BulkImageImporter: CANCELLED");
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Developer, e.ToString());
            }

        }

        /// <summary>
        /// Called from the final tick, the no-project case and the cancel button. Cancelling the
        /// token stops the loader at its next loop check or during a running batch.
        /// </summary>
        private void Close()
        {
            m_sw.Stop();
            Log.WriteLine(eLog.Developer, $"BulkImporter:Close elapsed time {m_sw.ElapsedMilliseconds} ms");
            
            m_CTS.Cancel();

            m_eventRegistration_ProcessTick?.Remove();
            m_eventRegistration_ProcessTick = null;
            m_progressDialog?.Destroy();
          
            // The paths are joined with newline-space and passed as a localisation argument to a
            // warning whose title and message are keys.
            if (m_failedFiles.Any())
            {
                string content = string.Join("\n ", m_failedFiles);
              
                MessageDialog.ShowWarning(_title: "TelvoTia_UnknownFileFormat",       
                    _message: "BulkImporter_FailedFiles_Msg",  
                    _locArgs: new[] { content }   
                    );
            }
        }

        private void ShowProgressDialog()
        {

            // If the layout yields no window, the gadget fields stay null and no dialog is shown.
            var dialog = LayoutManager.CreateLayout("ImageImportProgress_Cancel").FirstOrDefault() as Window;
            if (dialog is null)
                return;
            m_progressDialog = dialog;
            
            m_progressLabel = dialog.FindGadget<Label>("progress_count");
            m_progressLabel.Caption = $"0 / {m_fileCount}";
            
            m_progressBar = dialog.FindGadget<ProgressBar>("progress_bar");
            m_cancelButton = dialog.FindGadget<Button>("cancel_button");
            // Clicking cancel goes straight to Close, ending the import with whatever sprites
            // already exist.
            if (m_cancelButton != null)
                m_cancelButton.OnButtonClick.DoEveryTime(()=> Close());
                
            
            // Added as non-modal so the IDE stays usable during the import, then focused
            // explicitly.
            IDE.WindowManager.AddWindow(m_progressDialog, bModal: false, bSuppressFocus: true);
            IDE.WindowManager.SetFocus(m_progressDialog);
            
           
        }
    }
}
