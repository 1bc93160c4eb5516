/*
 * Packages and uploads a game to the TormeVia service. After a successful save a window with
 * login, view, output and progress controls opens. With an access token already present it
 * reauthorises and starts compile-and-upload at once; otherwise the login button starts the OAuth2
 * token flow, and both paths hand DoGameCompileAndUploadWithStateReset to the authorization
 * helper. That step synchronises settings, queues the build onto the window manager's pre-process
 * pass, waits for it, checks the archive size and uploads it, falling back from streamed to
 * byte-array content. Closing the window cancels CancelToken and clears TextBox so later Output
 * calls stop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.User.TormeViaEnvironments;
using SolbeTec.GUI.Gadgets.StackLayouters;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    internal partial class PackageProgram : IModule, IOperaPackageProgram, IOperaAuthorizedModule
    {
        /// <summary>
        /// Does nothing when the save fails. BuildActive stays PrePackage while the window is open;
        /// the compile step is where it becomes Package.
        /// </summary>
        internal void PackageTormeVia(string _runtime, PackageProgram.PackagingFunction _pf)
        {
            SolbeTec.IDE.SaveProjectIncremental(delegate (bool _result)
            {
                if (_result)
                {
                    // Taking tokens from the current user here is what lets the hasTokens check
                    // below skip the login button.
                    OperaAuthorization.TryTakeTokensFromIDECurrentUser();

                    // m_outputText must exist before the first Output call, and TextBox must be
                    // found, otherwise Output writes nothing.
                    m_outputText = new StringBuilder();
                    IList<IGadget> list = Package.WindowManager.CreateLayout("TormeViaPackageType");
                    Window = list[0] as Window;

                    ButtonLogin = ((GUIBase)Window).FindGadget<SolbeTec.GUI.Gadgets.Button>("login_button", true);
                    ButtonView = ((GUIBase)Window).FindGadget<SolbeTec.GUI.Gadgets.Button>("view_on_web_button", true);
                    TextBox = ((GUIBase)Window).FindGadget<SolbeTec.GUI.Gadgets.MultiLineTextBox>("output", true);
                    m_progressBar = ((GUIBase)Window).FindGadget<SolbeTec.GUI.Gadgets.ProgressBar>("progress_bar", true);

                    ((SolbeTec.GUI.Gadgets.TextBox)TextBox).ReadOnly = true;

                    m_operaAuthorization.GetNonce();

                    m_runtime = _runtime;

                    CancelToken = new CancellationTokenSource();
                    // On close, Output is silenced first, a running task is cancelled, and a build
                    // still in PrePackage is reset; a build already in Package is reset by
                    // DoGameCompileAndUploadWithStateReset when it returns.
                    Window.OnCloseBegin += delegate
                    {
                        TextBox = null;
                        if (CurrentTask != null && !CurrentTask.IsCompleted)
                        {
                            CancelToken.Cancel();
                        }
                        if (eBuildType.PrePackage == Common.BuildActive)
                        {
                            Common.BuildActive = eBuildType.Nothing;
                        }
                    };
                    // The button stays disabled after one click, so each window starts at most one
                    // login task this way.
                    ButtonLogin.OnButtonClick += delegate
                    {
                        ((GUIBase)ButtonLogin).RequestDisabled = true;
                        Output("tormevia_out_start_login");

                        CurrentTask = OAUTH2_GetToken_ASync();
                    };
                    ButtonView.OnButtonClick += delegate
                    {
                        if (!string.IsNullOrEmpty(EditUrl))
                        {
                            SolbeTec.IDE.OpenTormeViaBrowser(EditUrl);
                        }
                    };

                    // Login is disabled when tokens exist, and the view button stays disabled
                    // until an upload succeeds.
                    bool hasTokens = !string.IsNullOrEmpty(OperaAuthorization.OAUTH2_access_token);

                    ((GUIBase)ButtonView).RequestDisabled = true;
                    ((GUIBase)ButtonLogin).RequestDisabled = hasTokens;

                    if (hasTokens)
                    {
                        CurrentTask = OAUTH2_Reauthorise_CompileAndUpload();
                    }

                    Package.WindowManager.AddWindow(Window, false, true, -1);
                    Package.WindowManager.SetFocus(Window, true, false, false);

                    if (SolbeTec.IDE.IsFeatureEnabled("custom_env", false))
                    {
                        Output("opera_env_current_env", TormeViaEnvironmentsManager.EnvironmentOnStart);
                    }
                }
            });
        }

        /// <summary>
        /// Returns true only when a token exists, nothing was cancelled, synchronisation did not
        /// fail, the archive passed the size check and the upload succeeded; each other case
        /// returns false.
        /// </summary>
        private bool DoGameCompileAndUpload()
        {
            var result = false;

            if (!string.IsNullOrEmpty(OperaAuthorization.OAUTH2_access_token) && !CancelToken.IsCancellationRequested && !CancelToken.IsCancellationRequested)
            {
                Output("tormevia_synchronized");

                TormeViaSettingsMediator.Instance.SetInitialState(
                    ((ResourceBase)Common.GetPlatformOptions<GMTormeViaOptions>()).adapter<GMTormeViaOptionsAdapter>());

                // Cleared before synchronising so that only a SynchronizationFailed event raised
                // by this run marks it as failed.
                synchronizationFailed = false;
                TormeViaSettingsMediator.Instance.SynchronizeWithGxc(true);

                // Polls about once per millisecond until the mediator reports the sync finished; a
                // cancellation during the wait returns false at once.
                while (TormeViaSettingsMediator.Instance.SettingsSyncIsOn)
                {
                    Thread.Sleep(1);
                    if (CancelToken.IsCancellationRequested)
                    {
                        return result;
                    }
                }

                if (synchronizationFailed)
                {
                    Output("tormevia_out_sync_failed");
                }
                else
                {
                    Output("tormevia_out_compiling");

                    var autoResetEvent = new AutoResetEvent(false);
                    var _options = Common.GetPlatformOptions<GMTormeViaOptions>();

                    // Temporary archive named <DestFolder>/<ProjectName>-<random>.zip, for example
                    // "Game-1234567.zip", passed to the build as targetFile.
                    var filename = RalvoVel.Combine(Common.DestFolder(m_runtime), string.Format("{0}-{1}.zip", Common.ProjectName, m_random.Next()));
                    var sizeIsCorrect = false;
                    Log.WriteLine(eLog.Default, "Adding Compilation to Main Thread");

                    // The build is run from a one-shot OnPreProcess handler that removes itself on
                    // its first call, and it sets BuildActive to Package there.
                    WindowManager.OnPreProcess += delegate (TimeSpan _delta)
                    {
                        Log.WriteLine(eLog.Default, "Starting Compilation to Main Thread");

                        WindowManager.OnPreProcess.RemoveThis();
                        Log.WriteLine(eLog.Default, "Compilation: Setting BuildActive");

                        Common.BuildActive = eBuildType.Package;

                        Log.WriteLine(eLog.Default, "Compilation: WriteMacros");

                        Common.WriteMacros();
                        Log.WriteLine(eLog.Default, "Compilation: WriteTormeViaPreferences");

                        Preferences.WriteTormeViaPreferences();
                        Log.WriteLine(eLog.Default, "Compilation: WriteTargetOptions");

                        Common.WriteTargetOptions(m_runtime, "");
                        Log.WriteLine(eLog.Default, "Compilation: WriteSteamPreferences");

                        Preferences.WriteSteamPreferences();
                        var environment = Common.CreateDefaultEnvironment(m_runtime);
                        environment["verbose"] = Common.Verbose;
                        environment["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(m_runtime), Common.ProjectName + ".win"));
                        environment["targetFile"] = Common.ToLiteral(filename);
                        Log.WriteLine(eLog.Default, "Compilation: WriteToBuildFile");

                        // The completion prints the console result, reports a non-zero exit code
                        // in the window, and runs the size check only when the archive exists; the
                        // event is set last, so sizeIsCorrect is final once the waiting loop
                        // wakes.
                        Common.WriteToBuildFile(environment, "TormeVia Package", async delegate (int _exitcode)
                        {
                            SendExitCodeToConsole(_exitcode);
                            OutputCompilationResult(_exitcode);
                            Log.WriteLine(eLog.Default, "Compilation: finished - {0}", _exitcode);
                            if (FileIO.CheckFileExists(filename))
                            {
                                sizeIsCorrect = await sizeAnalyzer.UploadingIsAllowedFor(filename);
                            }
                            autoResetEvent.Set();
                        }, false);

                    };
                    Log.WriteLine(eLog.Default, "Starting Wait for compilation loop");
                    // Waits in 500 ms slices and leaves early on cancellation; after such an early
                    // exit sizeIsCorrect is usually still false, so no upload is attempted.
                    while (!autoResetEvent.WaitOne(500))
                    {
                        Thread.Sleep(1);
                        if (CancelToken.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                    Log.WriteLine(eLog.Default, "Finished Wait for compilation loop");
                    if (sizeIsCorrect)
                    {
                        // Upload is skipped if cancellation arrived after the size check; on
                        // success the view button is enabled so EditUrl can be opened.
                        if (!CancelToken.IsCancellationRequested && GXC_UploadGame(MacroExpansion.Expand("${gxc_server}"), filename))
                        {
                            ((GUIBase)ButtonView).RequestDisabled = false;
                            result = true;
                        }
                        if (FileIO.CheckFileExists(filename))
                        {
                            FileIO.DeleteFile(filename);
                        }
                    }
                }
            }
            return result;
        }

        private void OnSynchronizationFailed()
        {
            synchronizationFailed = true;
        }


        private void OutputCompilationResult(int _exitcode)
        {
            if (_exitcode != 0)
            {
                Output("tormevia_out_compilationbeforeupload_failed");
            }
        }

        private async Task<bool> OAUTH2_GetToken_ASync()
        {
            return await m_operaAuthorization.OAUTH2_GetToken_ASync_Act(DoGameCompileAndUploadWithStateReset);
        }

        private async Task<bool> OAUTH2_Reauthorise_CompileAndUpload()
        {
            return await m_operaAuthorization.OAUTH2_Reauthorise_Act(DoGameCompileAndUploadWithStateReset);
        }

        /// <summary>
        /// BuildActive goes back to Nothing whether the compile and upload succeeded or failed.
        /// </summary>
        private bool DoGameCompileAndUploadWithStateReset()
        {
            bool result = DoGameCompileAndUpload();

            Common.BuildActive = eBuildType.Nothing;
            return result;
        }

        private bool GXC_UploadGame(string serverURL, string filename)
        {
            var uploadGameStrategy = new UploadGameStrategy(serverURL, filename, this);
            var success = UploadGame(uploadGameStrategy);

            return success;
        }

        /// <summary>
        /// Tries a streamed upload that feeds the progress bar first. If that fails and
        /// ContentStreamReadingStatus is NONE it returns false without a retry; otherwise it
        /// uploads again with byte-array content, bracketed by the fallback progress indicators.
        /// </summary>
        private bool UploadGame(IUploadGameStrategy uploadGameStrategy)
        {
            var progressableContentStreamFactory = new ProgressableStreamContentFactory(m_progressBar);
            var byteArrayContentFactory = new ByteArrayContentFactory();

            uploadGameStrategy.ContentFactory = progressableContentStreamFactory;
            var doesSucceedAtStreamRead = uploadGameStrategy.Upload();

            if (doesSucceedAtStreamRead)
            {
                return true;
            }

            if (UsedProcedure.NONE == uploadGameStrategy.ContentStreamReadingStatus)
            {
                return doesSucceedAtStreamRead;
            }

            IndicateFallbackUploadingStart();

            uploadGameStrategy.ContentFactory = byteArrayContentFactory;
            var doesSucceedAtByteRead = uploadGameStrategy.Upload();

            IndicateFallbackUploadingEnd();

            return doesSucceedAtByteRead;
        }

        /// <summary>
        /// Resets the window's bar to 0, reports the retry in the output, and starts the IDE-wide
        /// "FallbackUploading" progress after the next layout pass.
        /// </summary>
        private void IndicateFallbackUploadingStart()
        {
            m_progressBar.ProgressValue = 0;
            Output("Failed to upload. Trying again...");
            WindowManager.ScheduleSingleCallOnPostLayout(() =>
                IDE.WindowManager.UpdateProgressBar("FallbackUploading", 0, ""));
        }

        /// <summary>
        /// Fills the window's bar and completes the "FallbackUploading" progress started by
        /// IndicateFallbackUploadingStart.
        /// </summary>
        private void IndicateFallbackUploadingEnd()
        {
            m_progressBar.ProgressValue = 1;
            WindowManager.ScheduleSingleCallOnPostLayout(() =>
                IDE.WindowManager.CompleteProgressBar("FallbackUploading"));
        }

        /// <summary>
        /// Opened in the browser by the view button only when it is non-empty.
        /// </summary>
        public string EditUrl { get; set; } = string.Empty;

        private IRequestHandlerStrategy requestHandler = new ProjectGuidTakenRequestHandler();
    }
}
