/*
 * Gathers diagnostic files into a new temporary folder and lets the user save them as a zip,
 * optionally with a zipped copy of the open project. Initialise does all the work at once. It
 * writes the logs and the output panel text, asks about the project, and then deactivates the
 * module while dialog callbacks carry on. DoCompression runs each zip in a Task it does not wait
 * for. OnCompressBegin, OnProgress and OnCompressEnd block input and drive the "Archiving"
 * progress bar, posting UI updates to window manager events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CorePlugins;
using CorePlugins.Attributes;
using Core.CoreOS;
using SolbeTec.FileAPI;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.MiscPlugins
{
    /// <summary>
    /// Module class - all the non-gui functionality.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Create Bug Package Module", "Create a Bug Package")]
    class CreateBugPackageModule : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Returns the package passed to Initialise, so it is null before Initialise runs.
        /// </summary>
        public ModulePackage Package { get { return m_ide; } }
        protected ModulePackage m_ide;

        /// <summary>
        /// Returns before any dialog is answered, and the callbacks below later use tempDir and the
        /// local functions captured here.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            // Create temperary directory for package
            System.Random tempRandom = new System.Random();
            // Everything in tempDir ends up in the final zip. The folder is removed only in the
            // completion callback of a successful final compression.
            string tempDir = GetTemporaryPath();

            // Save the run log and design log to temp directory
            CrashReporter.SaveUILog(tempDir, "ui.log");
            CrashReporter.SaveMetaJson(tempDir);
            CrashReporter.SaveUMJson(tempDir);
            CrashReporter.SavePlist(tempDir);

            // Save the current output panel to the tempDir so that users can see compiling results as part of bug pacakge
            // Wait method maybe better, but at the time being, I don't want to break too much
            string outputPanel = Command.execute("get_output_panel_text") as string;
            // Empty or whitespace-only panel text produces no output.txt.
            if (!string.IsNullOrWhiteSpace(outputPanel))
            {
                FileSystem.WriteText(RalvoVel.Combine(tempDir, "output.txt"), outputPanel, eFileMode.Create);
            }

            // If we have a project open, ask the user if they want to include the project as well, and include it if so
            if (ProjectInfo.Current != null)
            {
                // The callback runs after the user answers. Yes zips a saved project copy into
                // tempDir before asking where to save. No goes straight to the save dialog. Any
                // other result matches no case and does nothing.
                ConfirmDialog confirm = ConfirmDialog.ShowDialog("YesNoDialog",
                    (ConfirmDialog.eResult _result) =>
                    {
                        switch (_result)
                        {
                            case ConfirmDialog.eResult.Yes:
                                {
                                    // The project is saved into its own second temporary folder,
                                    // so the copy is never mixed into tempDir. For a project named
                                    // "Game", the copy is saved as <second temp>/Game.yyp and
                                    // zipped to <tempDir>/Game.yyz.
                                    string tempProjectDir = GetTemporaryPath();
                                    string tempProjectPath = RalvoVel.Combine(tempProjectDir, RalvoVel.GetFileNameWithoutExtension(ProjectInfo.Current.name) + ".yyp");
                                    string currentPath = ProjectInfo.Current.pathToYYP;
                                    string destinationYYZ = RalvoVel.Combine(tempDir, RalvoVel.GetFileNameWithoutExtension(tempProjectPath) + ".yyz");
                                    // Stays true until the OnProjectSaved handler below clears it,
                                    // whether or not the save worked.
                                    ProjectInfo.Exporting = true;
                                    SolbeTec.IDE.SaveProjectIncremental(delegate (bool _success)
                                    {
                                        // Registered before the save_project command is sent so
                                        // that the save event is not missed. On failure it only
                                        // clears the flag and unblocks input, and no package is
                                        // produced.
                                        SolbeTec.IDE.OnProjectSaved.DoOnce(delegate (bool _success, Exception _e)
                                        {
                                            ProjectInfo.Exporting = false;
                                            SolbeTec.IDE.UnblockInput();
                                            if (_success)
                                            {
                                                DoCompression(destinationYYZ, RalvoVel.GetDirectoryName(tempProjectPath), delegate ()
                                                {
                                                    SaveToOutputFolder();
                                                });
                                            }
                                        });
                                        // Paired with the UnblockInput in the handler above.
                                        // Compression then blocks input again on its own.
                                        SolbeTec.IDE.BlockInput();
                                        Command.execute("save_project", tempProjectPath, currentPath, false);
                                    });
                                    break;
                                }
                            case ConfirmDialog.eResult.No:
                                SaveToOutputFolder();
                                break;
                        }
                    },
                     "BugPackageModule_IncludeYYZ", "BugPackageModule_message");
                confirm.StyleName = "confirm_dialog_includeyyz_in_bug_package";
            }
            else
            {
                SaveToOutputFolder();
            }
            // Happens right after the dialog is shown, while the pending callbacks still hold this
            // instance and its locals.
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);

            // Picks a random numeric folder name under the expanded temp directory. Any check
            // result other than DirectoryNotFound, including an error, makes it try a new name. It
            // then creates the folder and waits for that to finish.
            string GetTemporaryPath()
            {
                string newTempDir = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", tempRandom.Next().ToString())));
                while (FileSystem.DirectoryExists(newTempDir).wait() != FileError.DirectoryNotFound)
                {
                    newTempDir = FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", tempRandom.Next().ToString())));
                }
                FileSystem.CreateDirectory(newTempDir).wait();
                return newTempDir;
            }

            void SaveToOutputFolder()
            {
                global::Core.CoreOS.FileAPI.ISaveFileDialog saveDialog = FileSystem.SaveFileDialog();
                saveDialog.Filters = new List<Tuple<string, string>>() { new Tuple<string, string>("zip file (*.zip)", "*.zip") };
                // The save dialog is opened only after the next layout pass.
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    saveDialog.ShowDialog((_result, _userData) =>
                    {
                        string destination = _result as string;
                        FileError fileExists = FileSystem.FileExists(destination).wait();
                        // Any result other than FileNotFound leads to a delete attempt. Only a
                        // Locked result stops with a warning, and other delete failures still go
                        // on to compression.
                        if (fileExists != FileError.FileNotFound)
                        {
                            // Give up if the existing file is locked
                            FileError deleteResult = FileSystem.DeleteFile(destination).wait();
                            if (deleteResult == FileError.Locked)
                            {
                                MessageDialog.ShowWarning("FileError_Locked", "ImagePath_FileError", new string[1] { destination });
                                return;
                            }
                        }
                        // On success this opens the zip's location and then deletes tempDir. If
                        // compression fails, tempDir is left in place.
                        DoCompression(destination, tempDir, delegate ()
                        {
                            FileSystem.OpenLocation(destination);
                            FileSystem.DeleteDirectory(tempDir, null, null, 0, null).wait();
                        });
                    });
                });
            }
        }

        /// <summary>
        /// Starts the zip in a Task and returns at once, so _nextAction runs inside that task only
        /// when CompressDirectoryToZip returns true. The same catch logs exceptions thrown by
        /// _nextAction. OnCompressEnd runs after the try block in every case, so input is unblocked
        /// even after a failure.
        /// </summary>
        private void DoCompression(string _destination, string _source, Action _nextAction)
        {
            OnCompressBegin();
            Task t = new Task(() =>
              {
                  try
                  {
                      string error = "";
                      // On failure, error receives the message that is later written to the
                      // console.
                      bool compressResult = ZipUtil.CompressDirectoryToZip(_destination, _source, new Action<float>(OnProgress), ref error);
                      if (!compressResult)
                      {
                          // need to unblock thread before calling dialog or RunLog update never flushes
                          WindowManager.OnPostInput.DoOnce((PostInputEvent)delegate
                          {
                              MessageDialog.ShowWarning("BugPackageModule_message", "BugPackageModule_failed");
                              StudioConsole.WriteLine(error);
                          });
                      }
                      else if (_nextAction != null)
                      {
                          _nextAction();
                      }
                  }
                  catch (Exception ex)
                  {
                      SolbeTec.Core.Utils.Log.WriteLine(eLog.Critical, "Create Bug Package : Compression failed " + ex.ToString());
                  }
                  OnCompressEnd();
              });
            t.Start();
        }

        /// <summary>
        /// Must be balanced by OnCompressEnd, which undoes the input block and closes the bar.
        /// </summary>
        public void OnCompressBegin()
        {
            SolbeTec.IDE.BlockInput();
            SolbeTec.IDE.WindowManager.UpdateProgressBar("Archiving", 0.0f);
        }

        public void OnProgress(float _progress)
        {
            var progress = _progress;
            // Posted to OnPreProcess so the bar is updated from the window loop rather than from
            // the compression task.
            WindowManager.OnPreProcess.DoOnce(_dt =>
            {
                SolbeTec.IDE.WindowManager.UpdateProgressBar("Archiving", progress);
            });
        }

        public void OnCompressEnd()
        {
            // Sets -1 before completing the bar, and unblocks input only after the bar is closed.
            WindowManager.OnPreProcess.DoOnce(_dt =>
            {
                SolbeTec.IDE.WindowManager.UpdateProgressBar("Archiving", -1.0f);
                SolbeTec.IDE.WindowManager.CompleteProgressBar("Archiving");
                SolbeTec.IDE.UnblockInput();
            });
        }

        #region IDisposable Support

        /// <summary>
        /// Calls Dispose(false). Disposal here only records that it has happened.
        /// </summary>
        ~CreateBugPackageModule()
        {
            Dispose(false);
        }

        protected bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the disposing and the finalizer paths just set the flag once. There are no
        /// resources to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        #endregion IDisposable Support
    }
}
