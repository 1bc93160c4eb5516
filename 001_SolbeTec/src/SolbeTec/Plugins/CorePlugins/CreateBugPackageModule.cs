/*
 * Gathers diagnostic files from the IDE into a temporary folder, can add a packed copy of the
 * current project, zips it all, asks a web API for an upload link and PUTs the zip there while a
 * window shows progress. A static field allows only one live instance: Initialise opens a setup
 * window where the user answers yes/no combos and attaches files, and submitting swaps it for a
 * progress window. The work runs as a chain of callbacks: SubmitReportClick → CopyAttachedFiles →
 * ZipProjectWithPrefabs (optional) → PackageReport → GetUploadLink → BeginUpload → DoUpload.
 * Background tasks hand results back by queuing one-shot handlers on WindowManager.OnPostInput,
 * which remove themselves after running. A shared CancellationTokenSource lets the cancel button
 * stop the chain, and Shutdown unhooks project events and deactivates the module.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Utils;
using FileError = Core.CoreOS.FileAPI.FileError;
using FileRequestResult = Core.CoreOS.FileAPI.FileRequestResult;

namespace SolbeTec.Plugins.CorePlugins
{
    /// <summary>
    /// Implements IModule for the plugin manager and IDisposable, though Dispose here only sets a
    /// flag.
    /// </summary>
    [ModuleName("Create Bug Package Module", "Create a Bug Package")]
    internal class CreateBugPackageModule : IModule, IDisposable
    {
        #region Aux Classes
        /// <summary>
        /// Shape of the JSON the packages API returns. ParseResponse fills these properties by name
        /// through Json.NET, so the property names must match the server's keys exactly. upload_url
        /// is where the zip is PUT, and github_url is shown and copied after a successful upload.
        /// </summary>
        class ServerResponse
        {
            public string upload_url { get; set; }
            public string download_url { get; set; }
            public string github_url { get; set; }
        }
        /// <summary>
        /// Sends a zip with a single HTTP PUT and reports percentage progress from a separate
        /// polling task.
        /// </summary>
        class AWSUploader
        {
            /// <summary>
            /// Static, so every uploader shares one client. The 30-minute timeout replaces
            /// HttpClient's default of 100 seconds, so large packages are not cut off mid-upload.
            /// </summary>
            static readonly HttpClient httpClient = new HttpClient
            {
                Timeout = new TimeSpan(0, 30, 0)
            };

            /// <summary>
            /// Returns (success, errorMsg). success is true only for a success status code. On
            /// failure errorMsg holds the response body or the exception message. Exceptions are
            /// caught here, so the caller only ever gets the tuple.
            /// </summary>
            public async System.Threading.Tasks.Task<(bool, string)> AWSUpload(string zipFile, string uploadURL, System.Threading.CancellationToken _cancelToken)
            {
                string responseFromServer = string.Empty;
                string errorMsg = null;
                var success = false;
                // Shared with the progress task. Setting it to false in the finally block ends the
                // polling loop.
                bool keepTracking = true;
                // Declared outside the try so the finally block can dispose it even when opening
                // or sending throws.
                FileStream fs = null;
                try
                {
                    // we PUT the whole file content in one go to the agreed URL
                    responseFromServer = string.Empty;
                    // The HTTP send reads this stream while progressTracker polls its Position, so
                    // the reported progress counts bytes read from the file, not bytes the server
                    // has confirmed.
                    fs = System.IO.File.OpenRead(zipFile);
                    var putContent = new StreamContent(fs);
                    putContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

                    // Start a task to track progress until upload complete
                    System.Threading.Tasks.Task progressTask = new System.Threading.Tasks.Task(() => { this.progressTracker(fs, ref keepTracking); });
                    // Started before PutAsync so polling runs while the upload is in flight. The
                    // loop blocks a thread-pool thread with Sleep.
                    progressTask.Start();

                    // Cancelling _cancelToken aborts the PUT. The resulting exception is handled
                    // by the general catch below.
                    var uploadTask = httpClient.PutAsync(uploadURL, putContent, _cancelToken);
                    var response = await uploadTask;
                    success = response.IsSuccessStatusCode;
                    // The body is read even on success but is only kept as the error text when the
                    // status is not a success.
                    responseFromServer = await response.Content.ReadAsStringAsync();
                    if (!success)
                        errorMsg = responseFromServer;
                }
                catch (WebException wex)
                {
                    // If the exception carries a response, its body replaces the exception message
                    // as the error text and is logged.
                    errorMsg = wex.Message;
                    if (wex.Response != null)
                    {
                        using (var errorResponse = wex.Response.GetResponseStream())
                        {
                            using var sr = new System.IO.StreamReader(errorResponse);
                            errorMsg = sr.ReadToEnd();
                            Log.WriteLine(eLog.Critical, errorMsg);

                        }
                    }
                }
                catch (Exception exc)
                {
                    errorMsg = exc.Message;
                    Log.WriteLine(eLog.Critical, "Bug report upload failed. Exception: " + exc);
                }
                finally
                {
                    // Stops the progress loop. The tracker exits after its current 100 ms sleep.
                    keepTracking = false;
                    // Closes the zip so a retry can open it again.
                    fs?.Dispose();
                }

                return (success, errorMsg);
            }

            /// <summary>
            /// Polls every 100 ms and calls UploadProgressCB only when the rounded percentage
            /// changes. Example: Position 512 of Length 2048 gives 25. If the next poll is also 25,
            /// no callback is made.
            /// </summary>
            private void progressTracker(FileStream streamToTrack, ref bool keepTracking)
            {
                int lastProgressMarker = -1;
                // keepTracking is read through the ref on every pass, so the false set in
                // AWSUpload's finally block is seen here.
                while (true == keepTracking)
                {
                    int pcComplete = (int)Math.Round(100.0 * ((double)streamToTrack.Position / (double)streamToTrack.Length));
                    if (pcComplete != lastProgressMarker)
                    {
                        // update Display
                        UploadProgressCB?.Invoke(pcComplete);
                    }
                    lastProgressMarker = pcComplete;
                    System.Threading.Thread.Sleep(100);
                }
            }

            /// <summary>
            /// Invoked on the polling thread, not the UI thread. BeginUpload sets a handler that
            /// passes the update through OnPostInput, and Shutdown clears it.
            /// </summary>
            public Action<int> UploadProgressCB;
        }

        /// <summary>
        /// One row in the attached-file list: a grid with an expanding label column and a fixed
        /// column holding a close button. FilePath keeps the full path while the label shows only
        /// the file name.
        /// </summary>
        class FileItemGadget : Grid
        {
            public Label mLabel;
            public Button mDeleteButton;

            public string FilePath;

            public FileItemGadget(string _filePath)
            {
                FilePath = _filePath;

                // Column 0 takes the remaining width. Column 1 is fixed at 16 units wide for the
                // delete button.
                GridColumnLayout = new GridLayout[]{
                    new GridLayout(1.0f, eGridLayoutMode.EXPAND, false),
                    new GridLayout(16f, eGridLayoutMode.FIXED, true)
                    };

                // Each row is fixed at 20 units high.
                Height = new GUIAlignmentInput(20f, eGUIAlignmentMode.FIXED_MIN, true);

                // Title
                mLabel = new Label();
                mLabel.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.FIXED_MIN, false);
                // Only the file name is displayed. CopyAttachedFiles reads the full path from
                // FilePath.
                string fileName = Core.Utils.RalvoVel.GetFileName(_filePath);
                mLabel.Caption = fileName;
                AddChildGadget(mLabel, 0, 0, 1, 1);

                // close button
                mDeleteButton = new CloseButton();
                mDeleteButton.Right = new GUIAlignmentInput(0f, eGUIAlignmentMode.FIXED_MIN, false);
                AddChildGadget(mDeleteButton, 0, 1, 1, 1);
            }
        }

        /// <summary>
        /// Static helpers for temporary folders and background zip compression used by the
        /// packaging chain.
        /// </summary>
        internal static class BugPkgHelper
        {
            /// <summary>
            /// Builds a candidate under ${temp_directory} named after a random non-negative
            /// integer, retries until a name is free, then creates the directory. The calls block
            /// through wait().
            /// </summary>
            public static string MakeTempDir()
            {
                Random random = new Random();

                // Ensure temp directory exists
                string tempPath = FileSystem.PlatformSafePath(MacroExpansion.Expand(Core.Utils.RalvoVel.Combine(@"${temp_directory}", random.Next().ToString())));
                // Loops while DirectoryExists returns anything other than DirectoryNotFound, so
                // any other result also makes it pick a new random name.
                while (FileRequestResult.DirectoryNotFound != FileSystem.DirectoryExists(tempPath).wait())
                {
                    tempPath = FileSystem.PlatformSafePath(MacroExpansion.Expand(Core.Utils.RalvoVel.Combine(@"${temp_directory}", random.Next().ToString())));
                }
                FileSystem.CreateDirectory(tempPath).wait();
                return tempPath;
            }
            /// <summary>
            /// Returns two empty lists and false. Callers therefore treat the project as having no
            /// prefabs, and the prefab row stays collapsed.
            /// </summary>
            public static bool CheckPrefabsForCurrentProject(out List<string> _listOfPrefabsUsed, out List<GMProject> _prefabsToCopy)
            {
                _listOfPrefabsUsed = new List<string>();
                _prefabsToCopy = new List<GMProject>();
                return false;
            }
            /// <summary>
            /// Saves a copy of the open project into a new temp directory, zips that copy into
            /// _destDir as a .yyz file, and deletes the temp directory. It reports (success, error)
            /// through _onComplete on a UI pass. If cancelled before zipping, it reports (false,
            /// null).
            /// </summary>
            public static void ZipProjectWithPrefabs(string _destDir, System.Threading.CancellationToken _ct, Action<bool, string> _onComplete, Action<string> _progressMsg = null)
            {
                // ProjectName
                string tempDir = MakeTempDir();
                // The copy is named after the current project. Example: a project named "Game.yyp"
                // is saved as "<tempDir>/Game.yyp".
                string tempProjectPath = Core.Utils.RalvoVel.Combine(tempDir, Core.Utils.RalvoVel.GetFileNameWithoutExtension(ProjectInfo.Current.name) + ".yyp");

                // Do incremental save to temp dir
                string currentPath = ProjectInfo.GetProjectPath(ProjectInfo.Current);

                // The archive takes the copy's base name, so "Game" becomes "<_destDir>/Game.yyz".
                string destinationYYZ = Core.Utils.RalvoVel.Combine(_destDir, Core.Utils.RalvoVel.GetFileNameWithoutExtension(tempProjectPath) + ".yyz");
                // Marks an export in progress during the save. Both branches of the saved handler
                // clear it.
                ProjectInfo.Exporting = true;

                // Saves the open project first. Inside that callback, a one-shot OnProjectSaved
                // handler is hooked before "save_project" writes the copy, so the handler reacts
                // to the copy being saved.
                IDE.SaveProjectIncremental((bool _success) =>
                {
                    IDE.OnProjectSaved += (_) =>
                    {
                        // The handler unhooks itself, so later project saves do not rerun
                        // packaging.
                        IDE.OnProjectSaved.RemoveThis();

                        // Check if compile or build cancelled before we continue (between UI events)
                        if (_ct.IsCancellationRequested)
                        {
                            ProjectInfo.Exporting = false;
                            // Removes the temp copy before reporting the cancellation.
                            FileSystem.DeleteDirectory(tempDir, null, null, 999);
                            _onComplete(false, null);
                            return;
                        }

                        ProjectInfo.Exporting = false;

                        // Compress  the result
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            bool success = false;
                            string error = string.Empty;
                            try
                            {
                                // Checks again on the worker thread, because cancellation may have
                                // arrived after the saved handler ran.
                                _ct.ThrowIfCancellationRequested();
                                _progressMsg?.Invoke("BugPackage_Progress_ZippingProject");
                                OnCompressBegin();
                                // The progress callback runs on the compression thread. Each call
                                // queues a one-shot OnPostInput handler, so the "Archiving" bar
                                // only changes on a UI pass, or completes if cancelled.
                                success = ZipUtil.CompressDirectoryToZip(destinationYYZ, tempDir, (float _progress) =>
                                    {
                                        // multithreaded solution fix for updating console
                                        WindowManager.OnPostInput += delegate
                                        {
                                            WindowManager.OnPostInput.RemoveThis();
                                            if (!_ct.IsCancellationRequested)
                                                IDE.WindowManager.UpdateProgressBar("Archiving", _progress);
                                            else
                                                IDE.WindowManager.CompleteProgressBar("Archiving", true);
                                        };
                                    }, ref error);
                                OnCompressEnd();
                                // A cancellation during compression throws here and is reported as
                                // a failure carrying the exception message.
                                _ct.ThrowIfCancellationRequested();
                            }
                            catch (Exception exc)
                            {
                                Log.WriteLine(eLog.Critical, "ZipProjectWithPrefabs failed with exception:\n{0}", exc.Message);
                                success = false;
                                error = exc.Message;
                            }

                            // DeleteTempDir
                            FileSystem.DeleteDirectory(tempDir, null, null, 999);

                            // Delivers the result on a UI pass so _onComplete can safely update
                            // gadgets.
                            WindowManager.OnPostInput += delegate
                            {
                                WindowManager.OnPostInput.RemoveThis();
                                _onComplete(success, error);
                            };
                        });
                    };

                    _progressMsg?.Invoke("BugPackage_Progress_CopyingProject");
                    Command.execute("save_project", tempProjectPath, currentPath, false);
                });
            }

            /// <summary>
            /// Zips _source into _destination on a background task. On a UI pass it calls
            /// _onComplete with null on success, or with error text on failure.
            /// </summary>
            public static void CompressDirectory(string _destination, string _source, System.Threading.CancellationToken _ct, Action<string> _onComplete)
            {
                // Called on the caller's thread before the task starts. It only queues a handler,
                // so it is fine from any thread.
                OnCompressBegin();
                System.Threading.Tasks.Task progressTask = new System.Threading.Tasks.Task(() =>
                {
                    bool success = false;
                    string error = string.Empty;
                    try
                    {
                        success = ZipUtil.CompressDirectoryToZip(_destination,
                                                                _source,
                                                                (float _progress) =>
                                                                {
                                                                    // multithreaded solution fix for updating console
                                                                    WindowManager.OnPostInput += delegate
                                                                    {
                                                                        WindowManager.OnPostInput.RemoveThis();
                                                                        if (!_ct.IsCancellationRequested)
                                                                            IDE.WindowManager.UpdateProgressBar("Archiving", _progress);
                                                                        else
                                                                            IDE.WindowManager.CompleteProgressBar("Archiving", true);
                                                                    };
                                                                }, ref error);
                        // A failure that throws no exception is logged with the text ZipUtil wrote
                        // into error.
                        if (!success)
                            Log.WriteLine(eLog.Critical, "CompressDirectory : Compression failed: " + error);
                    }
                    catch (Exception exc)
                    {
                        // Exceptions are logged at developer level. success stays false, so the
                        // exception message reaches _onComplete.
                        Log.WriteLine(eLog.Developer, "CompressDirectory : Compression failed: " + exc.ToString());
                        error = exc.Message;
                    }

                    OnCompressEnd();
                    WindowManager.OnPostInput += delegate
                    {
                        WindowManager.OnPostInput.RemoveThis();
                        // null means success. PackageReport's callback relies on this.
                        if (success)
                            _onComplete(null);
                        else
                            _onComplete(error);
                    };
                });
                progressTask.Start();
            }
            /// <summary>
            /// Both helpers queue a one-shot handler, so the "Archiving" bar is reset or completed
            /// on a UI pass no matter which thread calls them.
            /// </summary>
            private static void OnCompressBegin()
            {
                WindowManager.OnPostInput += delegate
                {
                    WindowManager.OnPostInput.RemoveThis();
                    IDE.WindowManager.UpdateProgressBar("Archiving", 0);
                };
            }
            private static void OnCompressEnd()
            {
                WindowManager.OnPostInput += delegate
                {
                    WindowManager.OnPostInput.RemoveThis();
                    IDE.WindowManager.CompleteProgressBar("Archiving", true);
                };
            }
        }
        #endregion

        /// <summary>
        /// Only set by Dispose. No resources are released.
        /// </summary>
        protected bool disposed = false;
        protected ModulePackage m_ide = null;
        public ModulePackage Package { get { return m_ide; } }

        public IWindowInterface IWin { get { return m_ide.WindowManager; } }

        /// <summary>
        /// The single live instance. Initialise checks it to avoid opening a second window, and
        /// Shutdown clears it.
        /// </summary>
        static CreateBugPackageModule ms_instance = null;
        Window m_window = null;

        // Main window gadgets
        Grid mGridAttach = null;
        ComboBox mIncludePrefabsCombo = null;
        Label mIncludePrefabsLabel = null;
        GUIBase mIncludePrefabsHelpIcon = null;
        ComboBox mIncludeProjectCombo = null;
        Label mIncludeProjectLabel = null;
        GUIBase mIncludeProjectHelpIcon = null;
        GUIBase mAttachPanel = null;
        StackPanel mFileItemStack = null;
        GUIBase mFileItemPanel = null;
        Button mBtnSubmit = null;
        Label mWarningLabel = null;

        bool m_bIncludePrefabs = false;

        /// <summary>
        /// Folder where report files are gathered. Set on submit, then deleted and set to null in
        /// PackageReport.
        /// </summary>
        string mTempDir = null;        
        /// <summary>
        /// Filled by CheckPrefabsForCurrentProject together with mPrefabsToCopy.
        /// </summary>
        List<string> mListOfPrefabsUsed = null;
        List<GMProject> mPrefabsToCopy = null;
        /// <summary>
        /// Whether the prefab question is shown. When false, UpdateEnableSubmit treats the prefab
        /// answer as already given.
        /// </summary>
        bool mShowIncludePrefabs = false;
        /// <summary>
        /// Colour from the style sheet, used by HighlightAttachPanel while files are dragged over
        /// the panel.
        /// </summary>
        [CSS("drag_colour", "colour for file attach panel when files dragged over")]
        public Core.Utils.Colour DragColour { get; set; }

        // Progress gadgets
        Window mProgressWindow = null;
        Label mInfoLabel = null;
        Label mProgressLabel = null;
        GUIBase mErrorIcon = null;
        Button mCopyClipButton = null;
        ProgressBar mProgressBar = null;
        Button mCreateCancelButton = null;
        Button mRetryButton = null;
        bool mIncludeProject = false;
        bool mIncludePrefabs = false;
        /// <summary>
        /// Snapshot of attached paths taken on submit, because the list gadgets belong to the setup
        /// window, which is destroyed right after.
        /// </summary>
        List<string> mAttachedFiles;

        /// <summary>
        /// Created on each submit. The cancel button cancels it, and each later callback checks its
        /// token before continuing.
        /// </summary>
        System.Threading.CancellationTokenSource mCTS = null;
        /// <summary>
        /// Path of the final bugPackage.zip. Retry uploads this same file again.
        /// </summary>
        string mZipDestPath = null;
        AWSUploader mUploader = null;
        /// <summary>
        /// Last API response. DoUpload reads upload_url, and the success path and copy button read
        /// github_url.
        /// </summary>
        ServerResponse mServerResponse = null;

        /// <summary>
        /// The setup window while it exists, otherwise the progress window. Used to bring the
        /// module to the front.
        /// </summary>
        Window CurrentWindow { get { return m_window ?? mProgressWindow; } }

        #region OnScreen creation
        /// <summary>
        /// A second activation focuses the running instance's window and deactivates itself instead
        /// of opening another window.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            if (null != ms_instance)
            {
                // Bring it to front
                if (null != ms_instance.CurrentWindow)
                    IWin.SetFocus(ms_instance.CurrentWindow, true);
                // Deactivates this new instance. The running one stays untouched.
                PluginManager.DeactivateModule(GetType(), this);
                return;
            }
            ms_instance = this;
            // The style is set before the layout is built, so style values such as DragColour
            // apply to this module.
            StyleManager.Set(this, "bugreport_style");
            ShowCreatePackageWindow();
        }
        void ShowCreatePackageWindow()
        {
            // Takes the first element of the layout as the window. Every FindGadget name below
            // must exist in that layout.
            m_window = IWin.CreateLayout("BugPackageWindow")[0] as Window;
            mIncludeProjectCombo = m_window.FindGadget<ComboBox>("attach_project_combo");
            mIncludeProjectLabel = m_window.FindGadget<Label>("attach_project_label");
            mIncludeProjectHelpIcon = m_window.FindGadget("attach_project_helpicon");
            // Both combos list the eBugRepYesNo values. Nothing is selected at first, so
            // DefaultCaption shows and submit stays disabled until the user answers.
            mIncludeProjectCombo.SelectionListBox.AddEnumList(typeof(eBugRepYesNo));
            mIncludeProjectCombo.DefaultCaption = "BugReport_PleaseSelect";

            mIncludePrefabsCombo = m_window.FindGadget<ComboBox>("include_prefabs_combo");
            mIncludePrefabsCombo.SelectionListBox.AddEnumList(typeof(eBugRepYesNo));
            mIncludePrefabsCombo.DefaultCaption = "BugReport_PleaseSelect";
            mIncludePrefabsLabel = m_window.FindGadget<Label>("include_prefabs_label");
            mIncludePrefabsHelpIcon = m_window.FindGadget("include_prefabs_helpicon");

            mGridAttach = m_window.FindGadget<Grid>("grid_attach");
            Button btnAttachFiles = m_window.FindGadget<Button>("btn_attach_files");
            mAttachPanel = m_window.FindGadget("attach_panel");
            mFileItemPanel = m_window.FindGadget("file_panel");
            mFileItemStack = m_window.FindGadget<StackPanel>("file_stack");
            // The file list panel stays hidden until at least one file is attached.
            mFileItemPanel.RequestDisabled = true;

            btnAttachFiles.OnButtonClick += BrowseForAttachedFiles;
            mAttachPanel.OnOSDnd += OnOsDndDrag;

            mWarningLabel = m_window.FindGadget<Label>("desc_warning");
            mBtnSubmit = m_window.FindGadget<Button>("btn_submit");
            Button btnCancel = m_window.FindGadget<Button>("btn_cancel");
            btnCancel.OnButtonClick += () =>
            {
                // Destroying the window fires OnDestroyed below, which shuts the module down when
                // no progress window exists.
                m_window.Destroy();
            };

            // Loading or closing a project re-checks the project row. Shutdown removes these
            // hooks.
            IDE.OnProjectLoaded += OnProjectChanged;
            IDE.OnProjectClosed += OnProjectChanged;
            // Applies the current project state once. It must run after the gadget lookups, since
            // it reads those fields.
            OnProjectChanged();
            UpdateEnableSubmit();

            IWin.AddWindow(m_window, false);
            IWin.SetFocus(m_window, true);
            mBtnSubmit.OnButtonClick += SubmitReportClick;
            // On cancel, no progress window exists, so the module shuts down. On submit,
            // ShowProgressWindow has already set mProgressWindow before this window is destroyed,
            // so the module stays alive.
            m_window.OnDestroyed += delegate (GUIBase _g)
            {
                if (_g == m_window)
                {
                    m_window = null;
                    if (null == mProgressWindow)
                        Shutdown();
                }
            };

            // Events to meet to update enabled state of submit
            mIncludeProjectCombo.OnSelectionChange += delegate (GUIBase _g) { UpdateEnableSubmit(); };
            mIncludePrefabsCombo.OnSelectionChange += delegate (GUIBase _g) { UpdateEnableSubmit(); };
        }

        /// <summary>
        /// Deactivates the project question when no project is open, then re-evaluates the prefab
        /// row.
        /// </summary>
        private void OnProjectChanged()
        {
            if (null == m_window)
                return;
            
            bool bEnable = ProjectInfo.Current != null;
            mIncludeProjectLabel.Deactivated = mIncludeProjectHelpIcon.Deactivated = mIncludeProjectCombo.Deactivated = !bEnable;
            CheckPrefabsForCurrentProject();

        }

        /// <summary>
        /// Builds the progress window with the bar, copy button, retry button and error icon
        /// hidden. It sets mProgressWindow, which keeps the module alive when the setup window
        /// closes.
        /// </summary>
        private void ShowProgressWindow()
        {
            Window w = IWin.CreateLayout("BugPackageProgress")[0] as Window;
            mErrorIcon = w.FindGadget("error_icon");
            mInfoLabel = w.FindGadget<Label>("info_label");
            mProgressLabel = w.FindGadget<Label>("progress_label");
            mCopyClipButton = w.FindGadget<Button>("copy_button");
            mProgressBar = w.FindGadget<ProgressBar>("progress_bar");
            mCreateCancelButton = w.FindGadget<Button>("btn_cancel");
            mRetryButton = w.FindGadget<Button>("btn_retry");

            mProgressBar.RequestDisabled = true;
            mCopyClipButton.RequestDisabled = true;
            mRetryButton.RequestDisabled = true;
            mErrorIcon.RequestDisabled = true;
            IWin.AddWindow(w, false);
            IWin.SetFocus(w, true);
            mProgressWindow = w;

            // Copies github_url to the clipboard only when the response has one, then confirms in
            // the console.
            mCopyClipButton.OnButtonClick += () =>
            {
                if (!string.IsNullOrEmpty(mServerResponse?.github_url))
                {
                    string error = null;
                    SystemClipboard.SetText(mServerResponse.github_url,ref error);
                    StudioConsole.WriteLine(Core.Utils.Language.GetString("ParticleEd_CopyClipboardMsg"));
                }
            };
            // Retry only reruns the upload, reusing mZipDestPath and mServerResponse.
            mRetryButton.OnButtonClick += () =>
            {
                DoUpload();
            };
            // Cancelling the token makes pending callbacks return early. The window is then
            // destroyed and the module shut down.
            mCreateCancelButton.OnButtonClick += () =>
            {
                mCTS?.Cancel();
                mProgressWindow.Destroy();
                Shutdown();
            };
        }

        /// <summary>
        /// Because the helper returns false, this takes the else branch and collapses row 1 of the
        /// attach grid to zero height.
        /// </summary>
        private void CheckPrefabsForCurrentProject()
        {
            mShowIncludePrefabs = BugPkgHelper.CheckPrefabsForCurrentProject(out mListOfPrefabsUsed, out mPrefabsToCopy);
            if (mShowIncludePrefabs)
            {
                mGridAttach.GridRowLayout[1] = new GridLayout(1.0f, eGridLayoutMode.PROPORTIONAL, false);
                // The prefab question is deactivated unless the project combo's value is Yes.
                bool disable = mIncludeProjectCombo.SelectionListBox.ValueToString() != eBugRepYesNo.Yes.ToString();
                mIncludePrefabsLabel.Deactivated = mIncludePrefabsHelpIcon.Deactivated = mIncludePrefabsCombo.Deactivated = disable;
            }
            else
            {
                mGridAttach.GridRowLayout[1] = new GridLayout(0.0f, eGridLayoutMode.FIXED, false);
            }
        }
        /// <summary>
        /// Enables submit only when the project question is answered or deactivated, and the prefab
        /// question is answered or not applicable. Example: project open and project combo empty →
        /// includeProjectSelected is false → submit deactivated and the label styled "label_error".
        /// </summary>
        private void UpdateEnableSubmit()
        {
            // A deactivated combo counts as answered, so having no open project does not block
            // submit.
            bool includeProjectSelected = mIncludeProjectCombo.Deactivated || mIncludeProjectCombo.SelectionListBox.GadgetSelections.Any();
            
            bool disable = mIncludeProjectCombo.SelectionListBox.ValueToString() != eBugRepYesNo.Yes.ToString();
            mIncludePrefabsLabel.Deactivated = mIncludePrefabsHelpIcon.Deactivated = mIncludePrefabsCombo.Deactivated = disable;
            // The prefab answer is satisfied when the row is hidden, when the project answer is
            // not Yes, or when a selection exists.
            bool includePrefabsSelected = !mShowIncludePrefabs || disable || mIncludePrefabsCombo.SelectionListBox.GadgetSelections.Any();

            // true means every required answer is given. The warning label is then hidden and
            // submit activated.
            bool bShowError = includeProjectSelected && (includePrefabsSelected);
            mWarningLabel.RequestDisabled = bShowError;
            mBtnSubmit.Deactivated = !bShowError;

            if (!mIncludeProjectCombo.Deactivated)
                mIncludeProjectLabel.StyleName = (includeProjectSelected) ? ("label_reactivated") : ("label_error");
            if (!mIncludePrefabsLabel.Deactivated)
            {
                mIncludePrefabsLabel.StyleName = (includePrefabsSelected) ? ("label_reactivated") : ("label_error");
                // Passes "*" as the label's localisation argument while the question is active,
                // and an empty string otherwise.
                mIncludePrefabsLabel.LocalisationArguments = new string[] { "*" };

            }
            else
                mIncludePrefabsLabel.LocalisationArguments = new string[] { string.Empty };
        }
        /// <summary>
        /// Copies each attached file into &lt;mTempDir&gt;/AttachedFiles. It calls _onComplete
        /// once, after every copy has reported success or error. An empty list completes at once.
        /// </summary>
        private void CopyAttachedFiles(Action _onComplete)
        {
            var platformSafeTargetDir = Core.Utils.RalvoVel.Combine(mTempDir, "AttachedFiles");
            FileIO.CreateFolder(platformSafeTargetDir);


            List<KeyValuePair<string, string>> src2destList = new List<KeyValuePair<string, string>>();
            foreach (var file in mAttachedFiles)
            {
                // Only the file name is kept, so same-named files from different folders map to
                // the same destination.
                var fileName = RalvoVel.GetFileName(file);
                var newDestination = Core.Utils.RalvoVel.Combine(platformSafeTargetDir, fileName);
                src2destList.Add(new KeyValuePair<string,string>(file, newDestination));
            }

            // Both the success and the error callbacks decrement this counter. Example: with 3
            // files, _onComplete runs on the third callback whatever the outcomes, and failed
            // copies are not reported.
            int fileCount = src2destList.Count;
            if (0 == fileCount)
            {
                _onComplete();
                return;
            }
            foreach (var iter in src2destList)
            {
                var source = iter.Key;
                var destination = iter.Value;
                FileSystem.CopyFile(source, destination, (object _r, object _ud) =>
                 {
                     if (0 >= --fileCount)
                     {
                         _onComplete();
                     }
                 }, (FileError _r, string _message, object _ud) =>
                 {
                     if (0 >= --fileCount)
                     {
                         _onComplete();
                     }
                 });
            }
        }

        /// <summary>
        /// Opens the output panel, snapshots attachments, swaps the setup window for the progress
        /// window and writes diagnostic files into a fresh temp directory. It then continues
        /// asynchronously with file copies and packaging.
        /// </summary>
        private void SubmitReportClick()
        {
            // make sure the output panel is opened since it is where we log what is going on
            Command.execute("open_output_panel");
            // Read before m_window is destroyed below, since the list gadgets live in that window.
            mAttachedFiles = AttachedFilePaths;

            // Must come before the destroy, so the setup window's OnDestroyed handler sees a
            // progress window and does not shut the module down.
            ShowProgressWindow();
            m_window?.Destroy();

            mCTS = new System.Threading.CancellationTokenSource();
            mTempDir = BugPkgHelper.MakeTempDir();
            // The project is only packaged if this is Yes and a project is still open when the
            // copies finish.
            mIncludeProject = mIncludeProjectCombo.ValueToString() == eBugRepYesNo.Yes.ToString();
            mIncludePrefabs = mIncludePrefabsCombo.ValueToString() == eBugRepYesNo.Yes.ToString();

            // Collect logfile(s)
            CrashReporter.SaveUILog(mTempDir, "ui.log");

            // Collect meta.json
            CrashReporter.SaveMetaJson(mTempDir);

            // Collect user settings
            CrashReporter.SaveUMJson(mTempDir);

            // Collect preferences.plist
            CrashReporter.SavePlist(mTempDir);

            // Collect local settings
            CrashReporter.SaveLocalSettings(mTempDir);

            // Collect Output console contents (name it "output.txt")
            if (Command.execute("get_output_panel_text") is string output && !string.IsNullOrWhiteSpace(output))
            {
                // Written only when the console text is not blank. wait() ensures the file exists
                // before the folder is zipped.
                FileSystem.WriteText(Core.Utils.RalvoVel.Combine(mTempDir, "output.txt"), output, eFileMode.TEXT).wait();
            }

            // Attachments are copied first so they are inside the temp directory before anything
            // is zipped.
            CopyAttachedFiles(() =>
                              {
                                  // if they want the project packaging we do it here
                                  if (mIncludeProject && null != ProjectInfo.Current)
                                  {
                                      // The project .yyz is written into mTempDir, so it ends up
                                      // inside the final package.
                                      BugPkgHelper.ZipProjectWithPrefabs(mTempDir, mCTS.Token, (_success, _error) =>
                                      {
                                          if (_success)
                                          {
                                              PackageReport();
                                          }
                                          else
                                          {
                                              ShowError("BugPackage_CreateFailed", _error);
                                          }
                                      }, (_progressMsg) =>
                                      {
                                          // multithreaded solution fix for updating console
                                          WindowManager.OnPostInput += delegate
                                          {
                                              // Runs on a UI pass because the helper may report
                                              // progress from its worker thread.
                                              WindowManager.OnPostInput.RemoveThis();
                                              mProgressLabel.LocalisationCaption = _progressMsg;
                                          };
                                      });
                                  }
                                  else
                                      PackageReport();
                              }
            );
        }

        /// <summary>
        /// Puts the progress window into an error state: error icon shown, caption and message set,
        /// bar hidden, the cancel button relabelled Close, and retry shown only when showRetry is
        /// set. A non-empty message is also written to the console.
        /// </summary>
        private void ShowError(string _errorCaption, string _errorMsg, bool showRetry = false)
        {
            mErrorIcon.RequestDisabled = false;
            mInfoLabel.LocalisationCaption = _errorCaption;
            mProgressLabel.Caption = _errorMsg;
            mProgressBar.RequestDisabled = true;
            mCreateCancelButton.LocalisedLabel = "Window_Close";
            mRetryButton.RequestDisabled = !showRetry;
            if (showRetry)
                mRetryButton.Deactivated = false;

            if (!string.IsNullOrEmpty(_errorMsg))
            {
                Command.execute("open_output_panel");
                StudioConsole.WriteLine(Core.Utils.Language.GetString(_errorCaption) + " : " + _errorMsg);
            }
            if (null != mProgressWindow)
                IWin.SetFocus(mProgressWindow, true, false, false);

        }
        /// <summary>
        /// Zips mTempDir into bugPackage.zip inside another new temp directory and deletes the
        /// gathering folder. It then requests an upload link and starts the upload when the
        /// response contains upload_url.
        /// </summary>
        private void PackageReport()
        {
            // Despite its name, this holds the path of the zip file itself.
            string destDir = Core.Utils.RalvoVel.Combine(BugPkgHelper.MakeTempDir(), "bugPackage.zip");
            mZipDestPath = destDir;
            mProgressLabel.LocalisationCaption = "BugPackage_Progress_ZippingPackage";
            BugPkgHelper.CompressDirectory(destDir, mTempDir, mCTS.Token, (_error) =>
            {
                // The gathering folder is removed whether zipping succeeded, failed or was
                // cancelled.
                FileSystem.DeleteDirectory(mTempDir);
                mTempDir = null;
                // After a cancel the chain stops silently, because the progress window is already
                // gone.
                if (mCTS.Token.IsCancellationRequested)
                    return;

                if (null == _error)
                {
                    StudioConsole.WriteLine(Core.Utils.Language.GetString("BugPackage_ZipCreatedAt", mZipDestPath));
                    mProgressLabel.LocalisationCaption = "BugPackage_Progress_Uploading";
                    mProgressBar.RequestDisabled = false;

                    mProgressBar.ProgressValue = 0.0f;
                    GetUploadLink((ServerResponse _response, string _error) =>
                    {
                        if (mCTS.Token.IsCancellationRequested)
                            return;

                        mServerResponse = _response;
                        // A null response from a failed request or unparsable body, or one without
                        // upload_url, shows the error state without retry.
                        if (!string.IsNullOrEmpty(_response?.upload_url))
                        {
                            BeginUpload();
                        }
                        else
                        {
                            ShowError("BugPackage_UploadFailed", _error);
                        }

                    });
                    // Returns so the creation-failure error below is skipped.
                    return;
                }

                ShowError("BugPackage_CreateFailed", _error);
            });

        }
        // Upload file to AWS
        private void BeginUpload()
        {
            // Created once per package. Retry goes straight to DoUpload and reuses this instance.
            mUploader = new AWSUploader();
            mUploader.UploadProgressCB = (int _progressPC) =>
            {
                WindowManager.OnPostInput += delegate
                {
                    WindowManager.OnPostInput.RemoveThis();
                    // Scales the percentage to the bar's 0–1 range, for example 25 becomes 0.25.
                    if (mProgressBar != null)
                        mProgressBar.ProgressValue = (float)(_progressPC * 0.01f);
                };
            };

            DoUpload();
        }

        /// <summary>
        /// async void. It awaits the upload, then applies the result on a UI pass. Retry calls it
        /// again with the same zip and URL.
        /// </summary>
        private async void DoUpload()
        {
            mProgressBar.RequestDisabled = false;
            mProgressBar.ProgressValue = 0.0f;
            // Retry stays deactivated while an upload is running.
            mRetryButton.Deactivated = true;
            mProgressLabel.LocalisationCaption = "BugPackage_Progress_Uploading";
            mCreateCancelButton.LocalisedLabel = "Button_Cancel";

            (bool success, string errorMsg) = await mUploader.AWSUpload(mZipDestPath, mServerResponse.upload_url, mCTS.Token);

            WindowManager.OnPostInput += delegate
            {
                WindowManager.OnPostInput.RemoveThis();
                // The bar is hidden after both success and failure.
                mProgressBar.RequestDisabled = true;
                if (!success)
                {
                    // Only upload failures offer retry, since the zip and link are still
                    // available.
                    ShowError("BugPackage_UploadFailed", errorMsg, true);
                }
                else
                {
                    mErrorIcon.RequestDisabled = true;
                    mInfoLabel.LocalisationCaption = "BugPackage_UploadSuccess";
                    mProgressLabel.Caption = string.Empty;
                    mCopyClipButton.RequestDisabled = false;
                    mRetryButton.RequestDisabled = true;
                    mCreateCancelButton.LocalisedLabel = "Window_Close";
                    StudioConsole.WriteLine(Core.Utils.Language.GetString("BugPackage_UploadLink", mServerResponse.github_url));
                }

            };
        }
        /// <summary>
        /// POSTs to the packages endpoint on a worker thread with a bearer token and parses the
        /// JSON body. It delivers (response, error) on a UI pass. response is null when the body is
        /// empty or unparsable, and error is null when no exception occurred.
        /// </summary>
        private void GetUploadLink(Action<ServerResponse, string> _result)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                string responseFromServer = null;
                string errorMessage = null;
                ServerResponse responseObj = null;
                try
                {
                    var apiURL = MacroExpansion.Expand("${gm_io_api}/api/github/issues/packages");
                    // Check token is not expired
                    if (!IDE.CurrentUser.RefreshAccessToken())
                    {
                        Log.WriteLine(eLog.Critical, "GetUploadLink RefreshAccessToken failed");
                    }

                    var request = HttpUtil.CreateWebRequest(MacroExpansion.Expand(apiURL)) as HttpWebRequest;

                    request.Method = "POST";

                    string token = IDE.CurrentUser.AccessToken;
                    if (!string.IsNullOrEmpty(token))
                        request.Headers.Add("Authorization", "Bearer " + token);

                    request.ContentType = "application/json";

                    // Error statuses make GetResponse throw a WebException, which the catch below
                    // handles.
                    using var response = request.GetResponse();
                    if (response != null)
                    {
                        using var sr = new System.IO.StreamReader(response.GetResponseStream());
                        responseFromServer = sr.ReadToEnd();
                        responseObj = ParseResponse(responseFromServer);
                        // The full response is logged only when HttpUtil logging is enabled.
                        if (HttpUtil.ms_logging)
                            HttpUtil.LogHttpResponse((HttpWebResponse)response, responseFromServer);
                    }
                }
                catch (WebException wex)
                {
                    Log.WriteLine(eLog.Critical, "GetUploadLink WebException: {0}", wex.ToString());
                    errorMessage = wex.Message;
                    if (wex.Response != null)
                    {
                        string json = null;
                        using (var errorResponse = wex.Response.GetResponseStream())
                        {
                            using var sr = new System.IO.StreamReader(errorResponse);
                            json = sr.ReadToEnd();
                        }
                        // The error body is logged, while errorMessage keeps the exception's
                        // message.
                        HttpUtil.LogHttpResponse((HttpWebResponse)wex.Response, json);
                    }

                }
                catch (Exception exc)
                {
                    Log.WriteLine(eLog.Critical, "GetUploadLink WebException: {0}", exc.ToString());
                    errorMessage = exc.Message;
                }
                // Every path reaches this point because all exceptions are caught, so _result is
                // called exactly once.
                WindowManager.OnPostInput += delegate
                {
                    WindowManager.OnPostInput.RemoveThis();
                    _result(responseObj, errorMessage);
                };
            });

        }
        /// <summary>
        /// Returns null for empty input or a parse failure. A parse failure is logged together with
        /// the raw JSON.
        /// </summary>
        private ServerResponse ParseResponse(string _json)
        {
            if (string.IsNullOrEmpty(_json))
                return null;
            ServerResponse response = null;
            try
            {
                response = JsonConvert.DeserializeObject<ServerResponse>(_json);
            }
            catch (Exception exc)
            {
                Log.WriteLine(eLog.Critical, "BugReport:Error parsing response:'{0}' :{1}", _json, exc.Message);
            }
            return response;

        }
        #endregion

        #region atttaching additional files
        /// <summary>
        /// Full paths of the listed rows, in stack order, skipping any child that is not a
        /// FileItemGadget.
        /// </summary>
        private List<string> AttachedFilePaths => mFileItemStack.StackedGadgets.Where(_g => _g is FileItemGadget).Select(_g => ((FileItemGadget)_g).FilePath).ToList();
        private void OnOsDndDrag(global::Core.CoreOS.System.eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _fileNames)
        {
            // A null name list is ignored for every event type, including exit, so the highlight
            // is left as it is.
            if (null == _fileNames)
                return;

            switch (_type)
            {
                case global::Core.CoreOS.System.eOSDndEventType.ENTERED:
                    HighlightAttachPanel(true);
                    break;
                case global::Core.CoreOS.System.eOSDndEventType.EXITED:
                    HighlightAttachPanel(false);
                    break;
                case global::Core.CoreOS.System.eOSDndEventType.DROPPED:
                    HighlightAttachPanel(false);
                    AddAttachedFiles(_fileNames);
                    break;
                default:
                    break;
            }
        }        
        private void HighlightAttachPanel(bool _hilight)
        {
            if (null != mAttachPanel)
            {
                // Uses DragColour while files are over the panel and white otherwise.
                // RequireRender makes the change show.
                mAttachPanel.ContentColour = (_hilight) ? DragColour : Core.Utils.Colour.White;
                mAttachPanel.RequireRender = true;
            }
        }
        /// <summary>
        /// Adds a row per path. Each row's delete button removes that row and hides the panel once
        /// the stack is empty.
        /// </summary>
        private void AddAttachedFiles(IEnumerable<string> _fileNames)
        {
            foreach (var file in _fileNames)
            {
                FileItemGadget newItem = new FileItemGadget(file);
                newItem.mDeleteButton.OnButtonClick += delegate
                {
                    newItem.RemoveFromParent();
                    mFileItemPanel.RequestDisabled = mFileItemStack.StackedGadgets.Count() <= 0;
                };
                // If the path is already listed, the existing row is passed to AddChildGadget
                // instead of the new one.
                FileItemGadget existingItem = mFileItemStack.StackedGadgets.Where(_g => _g is FileItemGadget).Select(_g => (FileItemGadget)_g).FirstOrDefault(_g => _g.FilePath == file);
                if (existingItem != null)
                    newItem = existingItem;
                mFileItemStack.AddChildGadget(newItem);
            }
            // The panel becomes visible as soon as any row exists.
            mFileItemPanel.RequestDisabled = mFileItemStack.StackedGadgets.Count() <= 0;
        }
        /// <summary>
        /// Opens a multi-select file dialog. A result that is not a list, or an empty one, is
        /// ignored. The second callback does nothing.
        /// </summary>
        private void BrowseForAttachedFiles()
        {
            var importFileDialog = FileSystem.OpenFileDialog();
            importFileDialog.MultiSelect = true;
            importFileDialog.ShowDialog((_result, _data) =>
            {

                var fileNames = _result as List<string>;
                if (fileNames == null || !fileNames.Any())
                    return;

                AddAttachedFiles(fileNames);

            },
            (a, b, c) =>
            {

            });
        }
        #endregion

        // Clean up our stuff
        private void Shutdown()
        {
            // Unhooks so project events no longer reach this module after shutdown.
            IDE.OnProjectLoaded -= OnProjectChanged;
            IDE.OnProjectClosed -= OnProjectChanged;
            // Clearing the instance lets a later Initialise open a fresh window.
            ms_instance = null;
            m_window = null;
            mProgressWindow = null;
            // Clears the callback so the polling thread stops queuing updates for a closed window.
            if (null != mUploader)
                mUploader.UploadProgressCB = null;
            PluginManager.DeactivateModule(GetType(), this);
        }

        #region destructor stuff
        /// <summary>
        /// Standard dispose pattern. Dispose(bool) only marks the object as disposed.
        /// </summary>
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

        ~CreateBugPackageModule()
        {
            Dispose(false);
        }
        #endregion destructor stuff
    }
}
