/*
 * Imports a zipped project archive into a destination project path. Initialise reads the
 * parameters, derives a random temp extraction folder and asks for confirmation when a .yyp
 * already sits in the destination folder. Once confirmed, Tick closes the open project and starts
 * extraction on a background task that queues progress updates to the window manager and raises a
 * completion flag. Tick then ends the extraction UI and processes the result.
 * ProcessExtractedProject renames the project file to the expected name, and TryOpenProject either
 * converts an older-format project with the project tool or copies the folder into place and opens
 * it.
 */
using CorePlugins.Attributes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.MiscPlugins.StartScreen;
using FileAttributes = System.IO.FileAttributes;


namespace SolbeTec.Plugins.MiscPlugins
{
   [global::CorePlugins.Attributes.Module("YYZ Importer", "Does all YYZ importing")]
   internal class YYZImporterModule : IProvideIDE, System.IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext
   {
       private const string WarningDialog_Title = "Warning_ImportProject_Title";
       private const string WarningDialog_Message = "Warning_ImportProject_Message";

       public const string ExtractYYZBegin = "extract_yyz_begin";
       public const string ExtractYYZEnd = "extract_yyz_end";

       /// <summary>
       /// Tick holds this lock while it reads and clears the import flags; the extraction task
       /// takes it after the archive is unpacked.
       /// </summary>
       private object m_lock = new object();
       /// <summary>
       /// Set when extraction starts, so a second BeginExtract call returns at once.
       /// </summary>
       private bool m_isExtracting = false;

       private System.Random m_random = new System.Random();
       /// <summary>
       /// Analytics flag passed to IDE.OpenProject; a bool given as the third parameter overrides
       /// it.
       /// </summary>
       private bool m_bSendProjectOpenedAnalytic = true;
       private string m_archive = null;
       private string m_destination = null;
       private Action m_failCallback = null;
       private Action m_successCallback = null;
       /// <summary>
       /// Where the project file lands inside the temp folder, e.g.
       /// &lt;temp&gt;/conv/yyp/MyGame_6B3/MyGame.yyp.
       /// </summary>
       private string m_extractDestination = null;
       private string m_convertDestination = null;
       private string m_unmappedSourceDir;
       /// <summary>
       /// Raised by the extraction task's UI callback on success, then consumed and cleared by
       /// Tick.
       /// </summary>
       private bool m_extractComplete = false;
       private bool m_extractSuccess = false;
       /// <summary>
       /// Set when no project sits beside the destination, when the user answers Yes, or when
       /// listing fails. Tick consumes it to close the current project and start extracting.
       /// </summary>
       private bool _hasVerifiedImportLocation = false;

       /// <summary>
       /// Returns the package stored by Initialise; it stays null when the parameters were
       /// rejected.
       /// </summary>
       public ModulePackage Package
       {
           get { return m_ide; }
       }

      public void Initialise(ModulePackage _ide)
      {
           // Expected parameters: the archive path, the destination .yyp path, then optionally a
           // failure Action or a bool for the analytics flag, then a success Action. With fewer
           // than two, or an empty archive or destination, nothing further is set and no import
           // starts.
           if (_ide.Params == null || _ide.Params.Length < 2) { return; }

           m_archive = _ide.Params[0] as string;
           m_destination = _ide.Params[1] as string;
           // The third parameter is both cast to Action for the fail callback and tested as bool
           // for the analytics flag; only the one matching its actual type takes effect.
           m_failCallback = _ide.Params.Length >= 3 ? _ide.Params[2] as Action : null;

           if (_ide.Params.Length >= 3 && _ide.Params[2] is bool) {
               m_bSendProjectOpenedAnalytic = (bool)_ide.Params[2];
           }

           if (_ide.Params.Length >= 4) {
               m_successCallback = _ide.Params[3] as Action;
           }

           if (string.IsNullOrEmpty(m_archive) || string.IsNullOrEmpty(m_destination)) { 
               return;
           }

           // Example: destination C:/Projects/MyGame/MyGame.yyp and a random value written in hex
           // as 6B3 give <temp>/conv/yyp/MyGame_6B3. Repeated imports of the same name get
           // different folders unless the random values match.
           m_unmappedSourceDir = Path.Combine(MacroExpansion.Expand("${temp_directory}"),
                                              "conv", "yyp", Path.GetFileNameWithoutExtension(m_destination) + "_" + m_random.Next().ToString("X"));

           m_extractDestination = Path.Combine(m_unmappedSourceDir, Path.GetFileName(m_destination));

           // In effect the same path as m_destination; TryOpenProject only tests it for emptiness.
           m_convertDestination = Path.Combine(Path.GetDirectoryName(m_destination), Path.GetFileName(m_destination));

           // m_ide is set only after the parameters pass, and before VerifyImportLocation, whose
           // callbacks lead to code that uses it.
           m_ide = _ide;

           VerifyImportLocation();
       }

       private void VerifyImportLocation()
       {
            // Lists the project's own folder: for
            // ".../Projects/MyGame/MyGame.yyp" it lists ".../Projects/MyGame".
            string directoryToImportTo = RalvoVel.GetDirectoryName(m_destination);
            directoryToImportTo = FileSystem.PlatformSafePath(directoryToImportTo);
            FileSystem.GetFiles(directoryToImportTo, (object result, object data) => {
                bool hasExistingYYP = false;

                if(result is string[] filesFound)
                {
                    foreach(string file in filesFound)
                    {
                        // One dialog opens per .yyp found. Input is unblocked so the dialog can be
                        // answered, and blocked again on Yes. Declining leaves the flag false, so
                        // no import starts.
                        if(RalvoVel.GetExtension(file) == ".yyp")
                        {
                            hasExistingYYP = true;
                            IDE.UnblockInput();
                            ConfirmDialog.ShowDialog("YesNoDialog", delegate (ConfirmDialog.eResult confirmation)
                            {
                                if(confirmation is ConfirmDialog.eResult.OK or ConfirmDialog.eResult.Yes)
                                {
                                    _hasVerifiedImportLocation = true;
                                    IDE.BlockInput();
                                }                                
                            }, WarningDialog_Message, WarningDialog_Title);
                        }
                    }
                }

                // With no .yyp present the import proceeds without asking.
                if(!hasExistingYYP)
                {
                    _hasVerifiedImportLocation = true;
                }
            }, (error, message, userData) => {
                // On a listing error the import goes ahead as if the folder held no project.
                _hasVerifiedImportLocation = true;
            });
       }

       [PluginFunction(ExtractYYZBegin, "", "open extraction UI", "command")]
       public void OnExtractYYZBegin()
       {
           // Blocks IDE input for the extraction and resets the Extract progress bar to zero;
           // OnExtractYYZEnd undoes both.
           IDE.BlockInput();
           m_ide.WindowManager.UpdateProgressBar("Extract", 0.0f);
       }

       [PluginFunction("YyzImporterTick", "ide_tick", "Tick YYZ Importer", "command")]
       public void Tick()
       {
           // Runs on every IDE tick, so both flags are polled each time under the lock.
           lock (m_lock) {
               if(_hasVerifiedImportLocation)
               {
                   // The current project is closed first, and extraction begins only in its
                   // completion callback. Clearing the flag right after makes the close request
                   // happen once per confirmation.
                   IDE.CloseProject(() => 
                   {
                       BeginExtract();
                   }, true);

                   _hasVerifiedImportLocation = false;
               }

               if (m_extractComplete) {
                   // Ending the extraction UI here unblocks input before the extracted project is
                   // processed; clearing the flag afterwards stops a second processing on the next
                   // tick.
                   Command.execute(ExtractYYZEnd);
                   ProcessExtractedProject(m_extractDestination, m_convertDestination);
                   m_extractComplete = false;
               }
           }
       }

       private void BeginExtract() {
           
           // Guards against a module whose Initialise returned before setting these paths.
           if (string.IsNullOrEmpty(m_archive) || string.IsNullOrEmpty(m_extractDestination)) { 
               return; 
           }

           if (m_isExtracting) {
               return; 
           }

           Log.WriteLine(eLog.Default, "Importing '" + m_archive + "'");

           Command.execute(YYZImporterModule.ExtractYYZBegin);
           
           m_isExtracting = true;

           // The archive is unpacked into the temp folder itself, the parent of
           // m_extractDestination.
           string destination = RalvoVel.GetDirectoryName(m_extractDestination);
           
           if (string.IsNullOrEmpty(destination)) {
               this.Deactivate();
               return;
           }

           string error = null;

           // Extraction runs off the UI thread; every progress-bar and dialog change is queued
           // onto the window manager's post-layout pass instead of being made directly.
           Task.Run( () =>
               {
                   m_extractSuccess = ZipUtil.ExtractArchive(m_archive, destination, ref error, delegate(int _percentComplete)
                       {        
                           WindowManager.OnPostLayout.DoOnce(() =>
                               {
                                   // The callback reports 0 to 100, so e.g. 45 becomes 0.45 for
                                   // the progress bar.
                                   m_ide.WindowManager.UpdateProgressBar("Extract", _percentComplete * 0.01f);
                               });                        
                       });
                   
                   lock (m_lock) 
                    {                    
                       WindowManager.OnPostLayout.DoOnce(() =>
                           {
                               m_ide.WindowManager.CompleteProgressBar("Extract");
                               if(m_extractSuccess) 
                               {
                                   // Removes top-level folders whose names start with a dot. For
                                   // destination D, D/.git becomes .git once the prefix is
                                   // stripped and is deleted, while D/sprites stays.
                                   foreach(string directory in Directory.GetDirectories(destination))
                                   {
                                       if(directory.Replace(destination + Path.DirectorySeparatorChar, "").StartsWith("."))
                                       {
                                           Directory.Delete(directory, true);
                                       }
                                   }
                                   // Tick picks this up on a later tick to end the UI and process
                                   // the project.
                                   m_extractComplete = true;
                               }
                               else
                               {
                                   // On failure input is unblocked here, because Tick never
                                   // reaches the ExtractYYZEnd step that normally does it.
                                   IDE.UnblockInput();
                                   if (m_failCallback != null) {
                                       m_failCallback();
                                   }                                   
                               }

                           });
                       
                       // A failed extraction also queues a warning dialog and deactivates the
                       // module.
                       if (!m_extractSuccess) {                        
                            WindowManager.OnPostLayout.DoOnce(() => {                                        
                                MessageDialog.ShowWarning("yyzimporter_message", "yyzimporter_failed");
                            });

                            this.Deactivate();
                       }
                   }
               }).ConfigureAwait(false);
       }

       private void ProcessExtractedProject(string _projectPath, string _convertPath) {

           // _projectPath is m_extractDestination, so dir is the temp extraction folder.
           string dir = RalvoVel.GetDirectoryName(_projectPath);

           FileSystem.GetFiles(dir, (_result, _data) => {            

               string projectFilename = _projectPath;
               // Takes the first .yyp listed; if none is found, the expected path is kept.
               foreach (string file in _result as string[])
               {
                   if (".yyp" == RalvoVel.GetExtension(file))
                   {
                       projectFilename = file;
                       break;
                   }
               }
         
               // When the archive's project file has another name, it and its .resource_order file
               // are renamed after the destination. With Old.yyp inside and MyGame.yyp expected,
               // Old.resource_order becomes MyGame.resource_order and Old.yyp becomes MyGame.yyp.
               if (projectFilename != _projectPath)
               {
                   String resourceOrderSource = RalvoVel.GetFileNameWithoutExtension(projectFilename) + ".resource_order";
                   String resourceOrderDest = RalvoVel.GetFileNameWithoutExtension(_projectPath) + ".resource_order";

                   FileSystem.MoveFile(RalvoVel.Combine(dir, resourceOrderSource), RalvoVel.Combine(dir, resourceOrderDest), null, null, 0, null).wait();

                   // If renaming the project file fails, the original file name is opened instead.
                   FileSystem.MoveFile(projectFilename, _projectPath, (_r, _d) => {
                       TryOpenProject(_projectPath, _convertPath);
                   }, (_r, _m, _d) => {
                       TryOpenProject(projectFilename, _convertPath);
                   }, 0, null);
               }
               else
               {
                   TryOpenProject(projectFilename, _convertPath);
               }
               
           }, (_result, _message, _userData) => {
               // A failed listing deactivates the module without opening anything.
               this.Deactivate();
           });
       }

       private void TryOpenProject(string _projectPath, string _convertTargetPath) {
           
           // An empty conversion target opens the extracted project where it lies and stops.
           if (string.IsNullOrEmpty( _convertTargetPath ))
           {
               IDE.OpenProject(_projectPath, m_bSendProjectOpenedAnalytic, false);               
               this.Deactivate();
               return;
           }

           // check if project is in the correct format
           bool bCorrectProjectFormat = false;
           try
           {
               // The check reads m_extractDestination, the expected project path in the temp
               // folder.
               bCorrectProjectFormat = IDE.CheckForNewProjectFormat(m_extractDestination);
           }
           catch (System.Exception)
           {                
                return;
           }

           if (!bCorrectProjectFormat)
           {  
               // An older-format project is written to m_destination by the project tool instead
               // of being copied.
               ProjectManager.CallProjectTool("PROJECT SAVE SOURCE=\"" + _projectPath + "\" DESTINATION=\"" + m_destination + "\"", (bool _success) => 
               {
                   IDE.UnblockInput();
                   
                   // Success needs both the tool's result and the destination file existing
                   // afterwards. Otherwise a warning is shown, and the IDE closes the project and
                   // reports a load failure.
                   if (FileIO.CheckFileExists(m_destination) && _success != false)
                   {
                       IDE.OpenProject(m_destination, true, false);
                   }
                   else
                   {
                       MessageDialog.ShowWarning("Convert_Failed_Title", "Convert_Failed_Message");
                       IDE.CloseProject(() =>
                       {
                           IDE.LoadProjectFailure();
                       });
                   }
                   Deactivate();
               });
               return;
           }  

            // For a current-format project, the destination folder is deleted if it exists and the
            // whole temp folder is copied in its place, e.g. C:/Projects/MyGame is replaced by the
            // contents of <temp>/conv/yyp/MyGame_6B3.
            string destinationDir = RalvoVel.GetDirectoryName(m_destination);
            if(FileSystem.DirectoryExists(destinationDir).wait() == FileError.OK)
            {
                FileSystem.DeleteDirectory(destinationDir, null, null, 0, null).wait();
            }
           // Listening starts before the copy so that every processed file is counted.
           StartListeningProgress();

           FileSystem.CopyDirectory(m_unmappedSourceDir, destinationDir, (_dresult, _dud) => {
               string projName = RalvoVel.GetFileNameWithoutExtension(m_destination);               
               
               // Registered before OpenProject so it runs once the project finishes loading. It
               // applies the destination's file name without extension as the project name, then
               // calls the success callback.
               IDE.OnProjectLoaded.DoOnce(() =>
               {
                    //set the name
                    ProjectManager.Current.name = projName;

                    //disable Spine
                    GMMainOptions mainOptions = ProjectManager.Current.adapter<GMProjectAdapter>()?.GetMainOptions();
                    if (mainOptions != null)
                    {
                        mainOptions.option_spine_licence = false;
                    }

                    if (m_successCallback != null)
                    {
                        m_successCallback();
                    }
               });

               IDE.OpenProject(m_destination, m_bSendProjectOpenedAnalytic, false);
               Deactivate();

               StopListeningProgress();
           }, (_eres, _emess, _eud) => {
               // A failed copy logs the archive path as critical, shows a warning and deactivates.
               Log.WriteLine(eLog.Critical, "Failed to import '" + m_archive + "'. Could not copy extracted GMSS project");

               MessageDialog.ShowWarning("yyzimporter_message", "yyzimporter_failed");
               Deactivate();
           }, -999, null, null);
       }

       /// <summary>
       /// Fraction from 0 to 1 of cached files copied; the listener writes it and each layout pass
       /// reads it.
       /// </summary>
       float m_copyfromCacheProgressValue = 0f;
       EntriesProgressListener m_copyFromCacheProgressListener;

       private void StartListeningProgress()
       {
           m_copyfromCacheProgressValue = 0;

           // Counts every file under the temp folder, recursively, as the total the listener's
           // percentage is based on.
           int fileCountInCache = Directory.GetFiles(m_unmappedSourceDir, "*", SearchOption.AllDirectories).Length;

           m_copyFromCacheProgressListener = new EntriesProgressListener(fileCountInCache, delegate (int percent) {
               // e.g. 25 percent becomes 0.25.
               m_copyfromCacheProgressValue = (float)percent / 100;
           });

           // Both handlers stay registered until StopListeningProgress removes the same delegates,
           // so Stop must follow Start on this instance.
           FileSystem.OnFileProcessed.DoEveryTime(m_copyFromCacheProgressListener.OnEntryExtracted);
           WindowManager.OnPostLayout.DoEveryTime(UpdateCopyFromCacheProgressBar);
       }
       private void StopListeningProgress()
       {
           WindowManager.OnPostLayout.Remove(UpdateCopyFromCacheProgressBar);
           FileSystem.OnFileProcessed.Remove(m_copyFromCacheProgressListener.OnEntryExtracted);
           m_ide.WindowManager.CompleteProgressBar("CopyFromCache");
       }
       private void UpdateCopyFromCacheProgressBar()
       {
           // Pushes the latest fraction to the CopyFromCache bar on each layout pass.
           m_ide.WindowManager.UpdateProgressBar("CopyFromCache", m_copyfromCacheProgressValue);
       }

       [PluginFunction(ExtractYYZEnd, "", "close extraction UI", "command")]
       public void OnExtractYYZEnd()
       {             
           IDE.UnblockInput();
           m_ide.WindowManager.CompleteProgressBar("Extract");
       }

       private void Deactivate() {
           // Asks the plugin manager to deactivate this module instance.
           PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
       }

       #region IDisposable Members

       /// <summary>
       /// Disposal only marks the instance as disposed; no resources are released here.
       /// </summary>
       public void Dispose( )
       {                   
           Dispose( true );
           GC.SuppressFinalize( this );
       }

       ~YYZImporterModule( )
       {
           Dispose( false );
       }
       
       private void Dispose( bool _alsoManaged )
       {
           if( m_disposed )
               return;

           m_disposed = true;
       }
       
       #endregion

       private bool m_disposed = false;
       private ModulePackage m_ide;
   }
}
