using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using CorePlugins.Attributes;
using SolbeTec;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.MiscPlugins
{
    /// <summary>
    /// Initialise must be called before any command below, because it stores the ide package and
    /// builds the three file dialogs those commands use.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Program Flow Dialogs", "Handles UI relating to the program flow")]
    public class ProgramFlowDialogs : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Returns the package stored by Initialise, and null until Initialise has run.
        /// </summary>
        public ModulePackage Package => ide;

		/// <summary>
		/// Matches the command name under which ImportProject is registered, so
		/// RequestImportProjectDestination can reach ImportProject through Command.execute.
		/// </summary>
		public const string ImportProjectDialogInternal = "import_project_dialog_window";

		/// <summary>
		/// These dialog references are static, so they are shared by all instances. Each one is set
		/// back to null by the dialog's OnDestroyed handler, which lets the next request create a
		/// fresh dialog.
		/// </summary>
		private static ConfirmDialog m_checkExitDialog = null;
		private static ConfirmDialog m_saveOnExitDialog = null;
		private static MessageDialog m_fatalErrorDialog = null;
		/// <summary>
		/// Keyed by the unlocalised restart message, so a repeated request with the same message
		/// focuses the existing prompt instead of opening a second one. It is created lazily on the
		/// first restart request.
		/// </summary>
		private static IDictionary<string, ConfirmDialog> ms_restartPrompts;
		/// <summary>
		/// Assigned in Initialise, and every dialog method assumes they are already set.
		/// </summary>
		private IOpenFileDialog OpenFileDialog;
        private IOpenFileDialog ImportOpenFileDialog;
        private ISaveFileDialog SaveFileDialog;
        MessageDialog InvalidFilenameDialog;
        /// <summary>
        /// Set by ConvertProject and read by SaveProjectDialog, ProcessSaveFileDialogResult and
        /// PerformProjectConversion to switch from a plain save-as to running the project tool on
        /// IDE.ProjectToBeConverted. It is cleared on cancel, on failure and when the tool
        /// finishes.
        /// </summary>
        private bool mIsConverting = false;
		private ModulePackage ide;
		/// <summary>
		/// Holds the shortcuts that actually registered; a null hotkey is skipped, so it can have
		/// fewer than three entries.
		/// </summary>
		private Shortcut[] m_shortcuts;

        /// <summary>
        /// Builds the open, import and save dialogs with localised filter labels and then registers
        /// the global shortcuts. Filter order is significant for the save dialog.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
			this.ide = _ide;
            OpenFileDialog = SolbeTec.FileAPI.FileSystem.OpenFileDialog();
            OpenFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_YYP"), "*.yyp"));
            // GetProjectsPath is passed as a delegate rather than as a value, so the dialog itself
            // decides when to look up its starting folder.
            OpenFileDialog.FindInitialDirectoryStrategy = GetProjectsPath;

            string infoFileLabel = Language.GetString("FileFilters_Info");
            ImportOpenFileDialog = SolbeTec.FileAPI.FileSystem.OpenFileDialog();
            // The first filter joins all three patterns with semicolons, so a single entry lists
            // every importable file type.
            ImportOpenFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_AllSupported"), "*.project.gmx;*.gmz;*.yyz"));
            ImportOpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(infoFileLabel, "GMX"), "*.project.gmx"));
            ImportOpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(infoFileLabel, "GMZ"), "*.gmz"));
            ImportOpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(infoFileLabel, "YYZ"), "*.yyz"));
            ImportOpenFileDialog.FindInitialDirectoryStrategy = GetProjectsPath;

            SaveFileDialog = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
            // ProcessSaveFileDialogResult reads the chosen filter's pattern by index. Index 0
            // ("*.*") makes it treat the typed path as a new project folder, while index 1
            // ("*.yyp") makes it treat the path as a project file.
            SaveFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_ProjectName"), "*.*"));
            SaveFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_YYP"), "*.yyp"));
            SaveFileDialog.FindInitialDirectoryStrategy = GetProjectsPath;

			// Runs last, so the shortcut actions can use the dialogs created above.
			AddShortcuts();
        }

        /// <summary>
        /// Uses the machine-level preference for the projects folder, and falls back to the
        /// expanded ${my_projects_directory} macro when that preference is null or empty.
        /// </summary>
        private static string GetProjectsPath()
        {
            string myProjectsFolder = PreferencesManager.Get<string>($"machine.General Settings.Paths.IDE.MyProjectsFolder");
			if (string.IsNullOrEmpty(myProjectsFolder))
            {
                myProjectsFolder = MacroExpansion.Expand("${my_projects_directory}");
            }

            return myProjectsFolder;
        }

        /// <summary>
        /// Expects a project file path inside its own folder and goes up two levels. For example,
        /// D:/Projects/Foo/Foo.yyp gives D:/Projects, so the next open or save starts beside the
        /// project's folder. The import dialog's folder is not changed here.
        /// </summary>
        private void UpdateDialogs(string _selectedFile)
        {
            string directory = RalvoVel.GetDirectoryName(RalvoVel.GetDirectoryName(_selectedFile));
            OpenFileDialog.InitialDirectory = directory;
            SaveFileDialog.InitialDirectory = directory;
        }

        /// <summary>
        /// Steps of the close-current-project flow. Next (-1) is never stored; the FlowState setter
        /// turns it into "advance by one".
        /// </summary>
        private enum eFlowState
        {
            None = 0,
            ShowDialog,
            CheckSCConflict,
            SaveProject,
            CloseProject,
            CancelClose,
            /// <summary>
            /// Used only as a signal to the FlowState setter.
            /// </summary>
            Next = -1,
        }
        private eFlowState m_flowState;
        /// <summary>
        /// Assigning this property both changes the state and runs ProcessFlow, so every callback
        /// advances the flow just by assigning a value.
        /// </summary>
        private eFlowState FlowState
        {
            get { return m_flowState; }
            set
            {
                if (value == eFlowState.Next)
                {
                    // Relies on declaration order. From ShowDialog (1), Next gives CheckSCConflict
                    // (2), then SaveProject (3), then CloseProject (4). CloseProject and
                    // CancelClose never assign Next, so the increment stops there.
                    m_flowState++;
                }
                else
                {
                    m_flowState = value;
                }

                // Runs synchronously inside the setter. A step that finishes at once assigns the
                // next state before the outer setter returns, so with no conflicts and no save,
                // one answer runs CheckSCConflict, SaveProject and CloseProject in a single nested
                // call chain.
                ProcessFlow();
            }
        }

        /// <summary>
        /// Decided by the answer to the ShowDialog step and read in the SaveProject step.
        /// </summary>
        private bool m_bSaveBeforeClose;
        /// <summary>
        /// Chooses the wording of the close dialog and whether CloseProject ends on the new-project
        /// screen or the start page.
        /// </summary>
        private bool m_bNewProject;

        /// <summary>
        /// With no project open, there is nothing to close, so it goes straight to the new-project
        /// screen. Otherwise it starts the close flow.
        /// </summary>
        [PluginFunction("create_new_project_ss", "", "open new project via start screen - closes current project first", "command")]
        public void CreateNewProject_StartScreen()
        {
            Log.WriteLine(eLog.Verbose, "CreateNewProject_StartScreen");
            if (ProjectManager.Current == null)
            {
                Command.execute("show_startscreen_newproject");
                return;
            }

            m_bNewProject = true;
            FlowState = eFlowState.ShowDialog;
        }

        /// <summary>A project whose links to other resources were not all found: "load" opens it without them, "close" closes it.</summary>
        [PluginFunction("show_missing_links_dialog", "", "Ask whether to open a project with missing links", "command")]
        public void ShowMissingLinksDialog(List<SolbeTec.Resources.YYPSerialiser.LookupFailDecisionMessage> _missing, Action<string> _onAnswer)
        {
            // The number of missing links is passed as the message's format argument. Only Yes
            // gives "load"; any other answer, including closing the dialog, gives "close".
            ConfirmDialog.ShowDialog("YesNoDialog", _res => _onAnswer(_res == ConfirmDialog.eResult.Yes ? "load" : "close"), "MissingLinks_Message", "MissingLinks_Title", null, true, -1, new[] { _missing.Count.ToString() });
        }

        /// <summary>
        /// Same as CreateNewProject_StartScreen, but with m_bNewProject false, so the flow ends on
        /// the start page.
        /// </summary>
        [PluginFunction("close_project_ss", "", "close project and return to start screen", "command")]
        public void CloseProject_StartScreen()
        {
            Log.WriteLine(eLog.Verbose, "CloseProject_StartScreen");
            if (ProjectManager.Current == null)
            {
                Command.execute("show_start_page");
                return;
            }

            m_bNewProject = false;
            FlowState = eFlowState.ShowDialog;
        }

        /// <summary>
        /// One step of the close flow. Each interactive step leaves further progress to its dialog
        /// or save callback, which assigns Next or CancelClose.
        /// </summary>
        private void ProcessFlow()
        {
            switch (m_flowState)
            {
                case eFlowState.ShowDialog:

                    // Unsaved changes decide the dialog template, the message, the width style and
                    // the Yes label, so all of them are chosen from this one flag.
                    bool bNeedsSave = ProjectManager.NeedsSave();

							string path = bNeedsSave ? @"YesNoCancelBigDialog" : @"OKCancelBigDialog";

							string dialogMsg;
							if (m_bNewProject)
							{
								dialogMsg = bNeedsSave ? "NewProjectDialog_CloseSaveConfirm" : "NewProjectDialog_CloseConfirm";
							}
							else
							{
								dialogMsg = bNeedsSave ? "CloseProjectDialog_CloseSaveConfirm" : "CloseProjectDialog_CloseConfirm";
							}
							string titleStr = m_bNewProject ? "NewProjectDialog_Title" : "CloseProjectDialog_CloseProject";

							string styleName = bNeedsSave ? "confirm_dialog_wide" : "confirm_dialog";

							// In the answer callback, OK and Yes both mean "save before close", so
							// with no unsaved changes OK still leads the SaveProject step to run
							// an incremental save. No means "close without saving". Anything else
							// cancels.
							ConfirmDialog confirmCloseDialog = ConfirmDialog.ShowDialog(path,
                                _res => {
                                    switch (_res)
                                    {
                                        case ConfirmDialog.eResult.OK:
                                        case ConfirmDialog.eResult.Yes:
                                            m_bSaveBeforeClose = true;
                                            FlowState = eFlowState.Next;
                                            break;
                                        case ConfirmDialog.eResult.No:
                                            m_bSaveBeforeClose = false;
                                            FlowState = eFlowState.Next;
                                            break;
                                        default:
                                            FlowState = eFlowState.CancelClose;
                                            break;
                                    }
                                },
								dialogMsg,
								titleStr
							);

                            // Style and labels are set after ShowDialog returns, on the dialog
                            // object it hands back.
                            confirmCloseDialog.StyleName = styleName;
                            confirmCloseDialog.Button_Yes.LocalisedLabel = bNeedsSave ? "NewProjectDialog_SaveAndClose" : "CloseProjectDialog_CloseProject";
							
							// The No button is only relabelled when the chosen template provides
							// one.
							if (confirmCloseDialog.Button_No != null)
							{
								confirmCloseDialog.Button_No.LocalisedLabel = "NewProjectDialog_DiscardChanges";
							}
                            break;
					case eFlowState.CheckSCConflict:

					// If conflicts exist, the user must confirm before the flow continues.
					// Declining goes to CancelClose, so the project stays open.
					if (SourceControl.HasConflicts())
                    {
                        ShowSourceControlConflictDialog((bool _continue) =>
                        {
                            if (_continue)
                            {
                                FlowState = eFlowState.Next;
                            }
                            else
                            {
                                FlowState = eFlowState.CancelClose;
                            }
                        });
                    }
                    else
                    {
                        FlowState = eFlowState.Next;
                    }

                    break;
				case eFlowState.SaveProject:

                    // A failed incremental save cancels the close, so the project is never closed
                    // with its changes unsaved after the user asked to save.
                    if (m_bSaveBeforeClose)
                    {
                        IDE.SaveProjectIncremental((bool _success) =>
                        {
                            if (_success)
                            {
                                FlowState = eFlowState.Next;
                            }
                            else
                            {
                                FlowState = eFlowState.CancelClose;
                            }
                        });
                    }
                    else
                    {
                        FlowState = eFlowState.Next;
                    }

                    break;
				case eFlowState.CloseProject:
					// Terminal step. The state stays at CloseProject until the next command
					// assigns ShowDialog directly.
					IDE.CloseProjectImmediate();
                    if (m_bNewProject)
                    {
                        Command.execute("show_startscreen_newproject");
                    }
                    else
                    {
                        Command.execute("show_start_page");
                    }
                    break;

                // Only lifts an input block if one is active, and leaves the project as it was.
                case eFlowState.CancelClose:
                    if (IDE.InputBlocked)
                    {
                        IDE.UnblockInput();
                    }
                    break;

                // None has no case of its own, so assigning it only logs here.
                default:
                    Console.WriteLine("Unknown flow state:{0}", m_flowState);
                    break;
            }
        }

        /// <summary>
        /// The command version of a close request. When source-control conflicts exist, the user
        /// must say Yes before the save prompt in OnRequestCloseProject appears. No sends
        /// "request_close_cancelled".
        /// </summary>
        [PluginFunction("request_close_project", "", "respond to the request to close the current project", "command")]
        public void CheckSourceControlConflictsBeforeClose(bool _requestSave, Action _onComplete)
        {
            if (SourceControl.HasConflicts())
            {
                ConfirmDialog.ShowDialog("YesNoDialog",
                _res =>
                {
                    if (_res == ConfirmDialog.eResult.Yes)
                    {
                        OnRequestCloseProject(_requestSave, _onComplete);
                    }
                    else
                    {
                        Command.execute("request_close_cancelled");
                    }
                },
                "SourceControlConflictsDetected",
                "Dialog_Confirm"
            );
            }
            else
            {
                OnRequestCloseProject(_requestSave, _onComplete);
            }
        }

        /// <summary>
        /// Maps the Yes/No answer to a bool for the close flow. Any result other than Yes counts as
        /// "do not continue".
        /// </summary>
        private void ShowSourceControlConflictDialog(Action<bool> _onContinue)
        {
            ConfirmDialog.ShowDialog("YesNoDialog",
                _res =>
                {
                    if (_res == ConfirmDialog.eResult.Yes)
                    {
                        _onContinue(true);
                    }
                    else
                    {
                        _onContinue(false);
                    }
                },
                "SourceControlConflictsDetected",
                "Dialog_Confirm"
                );
        }

        /// <summary>
        /// Calls _onComplete at once unless a save was requested and there are unsaved changes.
        /// </summary>
        public void OnRequestCloseProject(bool _requestSave, Action _onComplete)
        {
            if (_requestSave && ProjectManager.NeedsSave())
            {
                // Input is unblocked so the user can answer the dialog, and the earlier blocked
                // state is restored as soon as an answer arrives, before any save or completion
                // runs.
                bool blockInputAfterResolution = IDE.InputBlocked;
                if (IDE.InputBlocked)
                {
                    IDE.UnblockInput();
                }

                ConfirmDialog.ShowDialog("YesNoCancelDialog",
                    _res =>
                    {
                        if (blockInputAfterResolution)
                        {
                            IDE.BlockInput();
                        }
                        switch (_res)
                        {
                            case ConfirmDialog.eResult.Yes:
                                {
                                    // _onComplete runs only after a successful save; a failed save
                                    // leaves the close request unfinished.
                                    IDE.SaveProjectIncremental(_success =>
                                    {
                                        if (_success)
                                        {
                                            _onComplete();
                                        }
                                    });
                                }
                                break;
                            case ConfirmDialog.eResult.No:
                                _onComplete();
                                break;
                            // Results other than Yes, No and Cancel have no case, so they do
                            // nothing.
                            case ConfirmDialog.eResult.Cancel:
                                Command.execute("request_close_cancelled");
                                break;
                        }
                    },
                    "CloseProject_Save",
                    "Dialog_Confirm"
                );
            }
            else
            {
                _onComplete();
            }
        }

		/// <summary>
		/// Shows an OK/Cancel restart prompt. OK runs the optional _onYes work and then shuts the
		/// IDE down; Cancel sends "request_close_cancelled".
		/// </summary>
		[PluginFunction("request_restart_ide", "", "respond to the request to restart the IDE", "command")]
        public void OnRequestRestart(string _localisedMessage, string[] _localisedArgs, Action _onYes)
        {
            // With no arguments the message is looked up as plain text; otherwise the arguments
            // are substituted into the localised string.
            static string FormatLocalisedMessage(string _localisedMessage, string[] _localisedArgs)
            {
                    return _localisedArgs == null ? Language.GetString(_localisedMessage) : Language.GetString(_localisedMessage, _localisedArgs);
            }

            // When the dictionary has just been created it is empty, so the duplicate check is
            // only needed on later calls.
            if (ms_restartPrompts == null)
            {
                ms_restartPrompts = new Dictionary<string, ConfirmDialog>(1);
            }
            else if (ms_restartPrompts.ContainsKey(_localisedMessage))
            {
                // A prompt for this message is already open, so it is brought to the front and no
                // second prompt is made.
                ide.WindowManager.SetFocus(ms_restartPrompts[_localisedMessage], true, false, false);
                return;
            }

            // Removes the entry when its dialog is destroyed, so the same message can open a new
            // prompt later.
            DestroyedCallback destroyRestartPrompt = _dialog =>
            {
                if (ms_restartPrompts.ContainsKey(_localisedMessage))
                {
                    ms_restartPrompts.Remove(_localisedMessage);
                }
            };

            void newPrompt()
            {
                // The callback is async so that _onYes runs on the thread pool and is awaited
                // before IDE.Shutdown is called.
                ConfirmDialog.ConfirmDialogResult resultAction = async _result =>
                {
                    if (_result == ConfirmDialog.eResult.OK)
                    {
                        if (_onYes != null)
                        {
                            await System.Threading.Tasks.Task.Run(_onYes);
                        }
                        IDE.Shutdown(true, false);
                    }
                    else if (_result == ConfirmDialog.eResult.Cancel)
                    {
                        Command.execute("request_close_cancelled");
                    }
                };

                // Create the dialogue and adjust the displayed text. This is sufficient for the tools.
                ConfirmDialog save = ConfirmDialog.ShowDialog("OKCancelDialog", resultAction, null, "Dialog_Confirm", null, true, -1, _localisedArgs);
                string message = FormatLocalisedMessage(_localisedMessage, _localisedArgs);
                // ShowDialog was given a null message, so the caption is set here. When there are
                // unsaved changes, the "NoChangesWillBeLost" text is appended on a second line.
                save.MessageLabel.Caption = ProjectManager.NeedsSave() ? string.Format("{0}\n{1}", message, Language.GetString("NoChangesWillBeLost")) : message;
                // Registered before the destroy handler is attached, so the key exists by the time
                // removal can run.
                ms_restartPrompts[_localisedMessage] = save;
                save.OnDestroyed.DoEveryTime(destroyRestartPrompt);
            }

            // On macOS, something quite bad happens if we invoke this action synchronously.
            // The first dialog doesn't appear, and then the second time you invoke this action, two dialogs appear.
            // To fix this, we create a delay between the two, by calling a new function.
            newPrompt();
        }

        /// <summary>
        /// Passes the request straight to IDE.SpawnNewIDE.
        /// </summary>
        [PluginFunction("new_ide", "", "respond to request to start a new IDE instance", "command")]
        public void SpawnNewIDE()
        {
            IDE.SpawnNewIDE();
        }

        /// <summary>
        /// The command version of an exit request. It checks source-control conflicts like the
        /// close request does, then continues to OnRequestExitIDE.
        /// </summary>
        [PluginFunction("request_exit_ide", "", "respond to the request to exit the IDE", "command")]
        public void CheckSourceControlConflictsBeforeExit(bool _isRestarting)
        {
            if (SourceControl.HasConflicts())
            {
                ConfirmDialog.ShowDialog("YesNoDialog",

                    _res =>
                    {
                        if (_res == ConfirmDialog.eResult.Yes)
                        {
                            OnRequestExitIDE(_isRestarting);
                        }
                        else
                        {
                            Command.execute("request_close_cancelled");
                        }
                    },
                    "SourceControlConflictsDetected",
                    "Dialog_Confirm"
                );
            }
            else
            {
                OnRequestExitIDE(_isRestarting);
            }
        }

        /// <summary>
        /// Does nothing while an exit-confirmation dialog is already held. For a restart it skips
        /// the question and behaves as if OK had been pressed.
        /// </summary>
        public void OnRequestExitIDE(bool _isRestarting)
        {
            if (m_checkExitDialog == null)
            {
                // Unsaved changes are checked when the answer arrives, not when the dialog opens.
                // With nothing to save, OK closes the IDE at once; otherwise the answer goes to
                // CheckExitConfirm, which then asks about saving.
                ConfirmDialog.ConfirmDialogResult resultAction = _result =>
                {
                    if (!ProjectManager.NeedsSave())
                    {
                        if (_result == ConfirmDialog.eResult.OK)
                        {
                            IDE.Close(true);
                        }
                        else
                        {
                            Command.execute("request_close_cancelled");
                        }
                    }
                    else
                    {
                        CheckExitConfirm(_result);
                    }
                };

                // On restart, m_checkExitDialog stays null, so CheckExitConfirm goes straight to
                // CheckSaveOnExit and the window code below is skipped.
                if (_isRestarting)
                {
                    resultAction(ConfirmDialog.eResult.OK);
                }
                else
                {
                    // The preference key and false argument are handed to ShowDialog, which may
                    // return null; every later use checks for that.
                    m_checkExitDialog = ConfirmDialog.ShowDialog("OKCancelDialog", resultAction, "Exit_AreYouSure", "Dialog_Confirm", "cloud.General Settings.ExitConfirmation", false);

                    // macOS ON_FINISH action is now required.
                    if (m_checkExitDialog != null)
                    {
                        // A save-on-exit dialog left over from an earlier exit attempt is
                        // destroyed, so it cannot stay beside the new exit dialog.
                        if (m_saveOnExitDialog != null)
                        {
                            m_saveOnExitDialog.Destroy();
                        }

                        // Clearing the field on destroy lets the next exit request open a new
                        // dialog.
                        m_checkExitDialog.OnDestroyed.DoEveryTime((_g) => m_checkExitDialog = null);
                    }
                }

                // The new dialog is added to the primary desktop and focused so it can be
                // answered.
                if (m_checkExitDialog != null)
                {
                    ide.WindowManager.AddWindow(m_checkExitDialog, false, true, DesktopManager.PrimaryDesktop);
                    ide.WindowManager.SetFocus(m_checkExitDialog, true, false, false);
                }
            }
        }

        /// <summary>
        /// Runs only when there are unsaved changes.
        /// </summary>
        private void CheckExitConfirm(ConfirmDialog.eResult _result)
        {
            if (_result == ConfirmDialog.eResult.OK)
            {
                if (m_checkExitDialog != null)
                {
                    // The save question is hooked to the exit dialog's destruction and only then
                    // is the dialog closed, so the two dialogs never show at once.
                    m_checkExitDialog.OnDestroyed.DoEveryTime((_g) => CheckSaveOnExit());
                    m_checkExitDialog.Close();
                }
                else
                {
                    CheckSaveOnExit();
                }
            }
            else
            {
                // Cancelling only closes and reports when the exit dialog exists; on the restart
                // path it is null and nothing happens.
                if (m_checkExitDialog != null)
                {
                    m_checkExitDialog.Close();
                    Command.execute("request_close_cancelled");
                }
            }
        }

        /// <summary>
        /// Asks whether to save before exiting and keeps a single instance. Yes closes only after a
        /// successful save, No closes without saving, and any other answer cancels.
        /// </summary>
        private void CheckSaveOnExit()
        {
            if (m_saveOnExitDialog == null)
            {
                m_saveOnExitDialog = ConfirmDialog.ShowDialog("YesNoDialog",
                    _res =>
                    {
                        if (_res == ConfirmDialog.eResult.Yes)
                        {
                            IDE.SaveProjectIncremental(_success =>
                            {
                                // We were asking to exit/restart. Save done, we quit
                                if (_success)
                                {
                                    IDE.Close(true);
                                }
                            });
                        }
                        else if (ConfirmDialog.eResult.No == _res)
                        {
                            IDE.Close(true);
                        }
                        else
                        {
                            Command.execute("request_close_cancelled");
                        }
                    },
                    "Exit_SaveProject",
                    "Dialog_Confirm",
                    null,
                    false
                );

                // macOS ON_FINISH action is now required.
                if (m_saveOnExitDialog != null)
                {
                    // Clearing on destroy allows OnRequestExitIDE to destroy it and a later exit
                    // to recreate it.
                    m_saveOnExitDialog.OnDestroyed.DoEveryTime((_g) => m_saveOnExitDialog = null);
                }
            }

            if (m_saveOnExitDialog != null)
            {
                // Added with different window flags from the exit dialog, then focused.
                ide.WindowManager.AddWindow(m_saveOnExitDialog, false, false, DesktopManager.PrimaryDesktop);
                ide.WindowManager.SetFocus(m_saveOnExitDialog, true, false, false);
            }
        }

        /// <summary>
        /// Only one fatal-error warning is kept; a repeated call focuses the existing one.
        /// </summary>
        [PluginFunction("fatal_error", "", "respond to the IDE flagging that there's been some kind of fatal error", "command")]
        public void OnFatalError()
        {
            if (m_fatalErrorDialog == null)
            {
                m_fatalErrorDialog = MessageDialog.ShowWarning("IDE_FatalErrorTitle", "IDE_FatalErrorWarning");

                // macOS ON_FINISH action is now required.
                if (m_fatalErrorDialog != null)
                {
                    m_fatalErrorDialog.OnDestroyed.DoEveryTime((_g) => m_fatalErrorDialog = null);
                }
            }
            else
            {
                ide.WindowManager.SetFocus(m_fatalErrorDialog, true, false, false);
            }
        }

        [PluginFunction("load_project_dialog", "", "Launch a .yyp project load file dialog", "command")]
        public void LoadProjectDialog()
        {
            Log.WriteLine(eLog.Verbose, "Trying to ProgramFlowDialog.LoadProjectDialog");
            // The success callback receives the chosen path. The failure callback only logs.
            OpenFileDialog.ShowDialog(
                (result, userData) =>
                {
                    // The callback's result is cast to a string path.
                    string selectedFile = (string)result;
                    bool alreadyLatestFormat = false;

                    try
                    {
                        if (!IDE.CanAccessProject(selectedFile))
                        {
                            // User denied access to the path of _selected. Exiting.
                            return;
                        }

                        // Any exception from the access or format checks ends the load quietly, as
                        // does a denied access check.
                        alreadyLatestFormat = IDE.IsProjectInLatestFormat(selectedFile);
                    }
                    catch
                    {
                        // Don't do anything if we get errors at this point. Better to just eat them and get out of here.
                        return;
                    }

                    // A project already in the latest format is opened only after the current
                    // project has closed. Any other project goes to IDE.ConvertProject instead of
                    // being opened.
                    if (alreadyLatestFormat)
                    {
                        IDE.CloseProject(() =>
                        {
                            IDE.OpenProject(selectedFile);
                        });
                    }
                    else
                    {
                        IDE.ConvertProject(selectedFile);
                    }
                },
                (_result, _message, _userData) =>
                {
                    Log.WriteLine(eLog.Critical, "No Filename selected for 'Project|Load'");
                }
            );
        }

        [PluginFunction("import_project_dialog", "", "Import a project through a file dialog.", "command")]
        public void ImportProjectDialog()
        {
            // The next import opens near the last one. For a .project.gmx file, which sits inside
            // its project folder, it goes up two levels: C:/Games/Foo/Foo.project.gmx gives
            // C:/Games. For a .gmz or .yyz archive it uses the archive's own folder.
            ImportOpenFileDialog.ShowDialog(
                (_importFrom, _userData) =>
                {
					string path = (string)_importFrom;
                    if (path.ToLowerInvariant().EndsWith(".project.gmx"))
                    {
                        // If we're opening a project file we need to go up one directory
                        ImportOpenFileDialog.InitialDirectory = RalvoVel.GetDirectoryName(RalvoVel.GetDirectoryName(path));
                    }
                    else
                    {
                        ImportOpenFileDialog.InitialDirectory = RalvoVel.GetDirectoryName(path);
                    }
					
					// The chosen path is handed on to RequestImportProjectDestination to pick
					// where the import is saved.
					RequestImportProjectDestination(path);

				},
                (_result, _message, _userData) =>
                {
                    Log.WriteLine(eLog.Critical, "No GMX selected");
                }
            );
        }

        /// <summary>
        /// Asks where to save an imported project, prefilling the project's base name. A valid
        /// choice runs the import_project_dialog_window command with the source path and the
        /// resolved .yyp path.
        /// </summary>
        [PluginFunction("import_specific_project_dialog", "", "Import a given project displaying a file dialog to choose save destination.", "command")]
        public void RequestImportProjectDestination(string _importProject)
        {
            
            string projectName = RalvoVel.GetFileNameWithoutExtension(_importProject);

            // A name such as "Name.project.gmx" leaves "Name.project" here.
            // Ensure that everything from the first '.' onwards is truncated, so the project is saved under its base name.
            int indexOfStartOfExtension = projectName.IndexOf('.');
            // Only a dot after the first character truncates, so a name starting with "." is kept
            // whole.
            if (indexOfStartOfExtension>0)
            {
                projectName = projectName.Substring(0, indexOfStartOfExtension);
            }
            

            // A missing source file shows a warning naming the path instead of the save dialog.
            if (FileIO.CheckFileExists(_importProject))
            {
                SaveFileDialog.FileName = projectName;

                SaveFileDialog.ShowDialog(
                    (_a, _b) =>
                    {
                        // The dialog's user data is the chosen filter index; -1 when absent makes
                        // ProcessSaveFileDialogResult fall back to "*.*".
                        ProcessSaveFileDialogResult((string)_a, _b != null ? (int)_b : -1, _projectFilename =>
                        {
                            Command.execute(ImportProjectDialogInternal, _importProject, _projectFilename);
                        }, () => { Error_ImportProjectDialog(); });
                    },
                    (_a, _c, _b) =>
                    {
                        Log.WriteLine(eLog.Critical, "Import: No project selected");
                    }
                );
            }
            else
            {
                MessageDialog.ShowWarning("FileError_NotFound", "ImportLoad_FileNotFound", new[] { _importProject });
            }
        }

        /// <summary>
        /// Reports a failed import destination in a dialog, in the studio console and in the log.
        /// </summary>
        private void Error_ImportProjectDialog()
        {
            MessageDialog.ShowWarning("Error_ImportProjectTitle", "Error_ImportProjectMessage");
            StudioConsole.WriteLine("Couldn't create import project, try a different file system path.");
            Log.WriteLine(eLog.Default, "Error_ImportProjectDialog");
        }

		/// <summary>
		/// Closes the current project and rebuilds it at _destination: a .yyz archive is handed to
		/// the import_yyz_archive command, and any other format is converted by the project tool.
		/// Input stays blocked until layout restoration completes, or until the conversion fails.
		/// </summary>
		[PluginFunction("import_project_dialog_window", "", "Import Project", "command")]
		public void ImportProject(string _importFrom, string _destination)
        {
            Log.WriteLine(eLog.Default, "Importing project '" + _importFrom + "'");

            // Closing the current project while input is blocked can deadlock the main thread, so input is unblocked (and the import's end told) once the layout restoration completes.
            IDE.OnCompleteLayoutRestore.DoOnce(() => { IDE.UnblockInput(); Command.execute("import_project_end"); });
            // Runs after the one-shot layout-restore handler is attached, so the end notice and
            // the unblock are already in place before the import begins.
            Command.execute("import_project_begin");

            // Points the open and save dialogs at the folder containing the new project's folder.
            UpdateDialogs(_destination);

            IDE.BlockInput();
            // Upper-casing makes the extension test case-insensitive, so ".yyz" and ".YYZ" both
            // match.
            if (RalvoVel.GetExtension(_importFrom).ToUpper() == ".YYZ")
            {
                IDE.CloseProject(() =>
                {
                    Command.execute("import_yyz_archive", _importFrom, _destination, false, null);
                });
            }
            else
            {
                IDE.CloseProject(() =>
                {
                    // Both paths are macro-expanded and quoted in the tool command, so folder
                    // names with spaces reach the tool as single arguments.
                    ProjectManager.CallProjectTool("PROJECT SAVE SOURCE=\"" + MacroExpansion.Expand(_importFrom) + "\" DESTINATION=\"" + MacroExpansion.Expand(_destination) + "\"", (bool _success) =>
                    {
                        // The destination file must exist as well as the tool reporting success
                        // before the project is opened.
                        if (FileIO.CheckFileExists(_destination) && _success)
                        {
                            IDE.OpenProject(_destination);
                        }
                        else
                        {
                            MessageDialog.ShowWarning("Convert_Failed_Title", "Convert_Failed_Message");
                            // On failure the current state is closed again, then input is
                            // unblocked and the load failure is reported.
                            IDE.CloseProject(() =>
                            {
                                IDE.UnblockInput();
                                IDE.LoadProjectFailure();
                            });
                        }
                    }, false);
                });
            }
        }

        /// <summary>
        /// ProjectPathHelper returns the characters it rejects. An empty result means the name is
        /// valid, and a non-empty one shows the error dialog with the file name and those
        /// characters.
        /// </summary>
        bool ValidateProjectName(string _path)
        {
            string invalidChars = ProjectPathHelper.ValidateProjectName(_path);
            if (!string.IsNullOrEmpty(invalidChars))
            {
                string projectName = RalvoVel.GetFileNameWithoutExtension(_path);
                ShowInvalidFilenameDialog(projectName, invalidChars);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps one invalid-name warning at a time. The field is cleared once the dialog is
        /// destroyed.
        /// </summary>
        private void ShowInvalidFilenameDialog(string _projectName, string _invalidChars)
        {
            if (InvalidFilenameDialog == null)
            {
                InvalidFilenameDialog = MessageDialog.ShowWarning("Dialog_Error", "Error_InvalidProjectName", new string[] { _projectName, _invalidChars });
                InvalidFilenameDialog.OnDestroyed.DoOnce(_g => InvalidFilenameDialog = null);
            }
            else
            {
                // If this is going to get destroyed after we leave this scope, we need to re-call this function once the destroy is complete.
                // This is a safeguard against a crash.
                if (InvalidFilenameDialog.Closing)
                {
                    // If the existing warning is closing, the warning is shown again after it is
                    // destroyed. If it is still open, nothing is done.
                    InvalidFilenameDialog.OnDestroyed.DoOnce(_g => ShowInvalidFilenameDialog(_projectName, _invalidChars));
                }
            }
        }

        /// <summary>
        /// Sets the conversion flag before the save dialog opens, so the dialog's result is
        /// converted from IDE.ProjectToBeConverted instead of being a save-as.
        /// </summary>
        [PluginFunction("yy_convert_project_format", "convert_project_format", "Convert Project Format", "command")]
        public void ConvertProject()
        {
            mIsConverting = true;

            SaveProjectDialog();
        }

		/// <summary>
		/// Turns a save-dialog path and filter index into the final .yyp path, makes sure its
		/// folder exists (creating it or, after confirmation, deleting and recreating it), and then
		/// calls _onsuccess with that path. Every rejection, cancel or file error calls _onerror.
		/// </summary>
		private void ProcessSaveFileDialogResult(string _path, int _filterIndex, Action<string> _onsuccess, Action _onerror)
        {
            // An invalid name stops here, before any folder work.
            if (!ValidateProjectName(_path))
            {
                _onerror();
            }
            else
            {
                // Define a few helper functions:
                bool deleteExistingFolder = false;
                string targetFolder = RalvoVel.GetDirectoryName(_path);
                string targetFilename;
                // Checks the .yyp file's folder and creates it only when it is missing. _onsuccess
                // runs after the check or after the creation succeeds.
                Action<string> createProjectFolder = (_targetFilename) =>
                {
                    string projectFolder = RalvoVel.GetDirectoryName(_targetFilename);
                    FileSystem.DirectoryExists(projectFolder,
                        (_result, _ud) =>
                        {
                            // The result is cast to FileError before comparing with OK.
                            if ((global::Core.CoreOS.FileAPI.FileError)_result == global::Core.CoreOS.FileAPI.FileError.OK)
                            {
                                _onsuccess(_targetFilename);
                            }
                            else
                            {
                                FileSystem.CreateDirectory(projectFolder, (_dresult, _dud) => { _onsuccess(_targetFilename); }, (_eres, _emess, _eud) => { _onerror(); });
                            }
                        },
                        (_res, _message, _userData) => { _onerror(); }
                    );
                };

                targetFilename = RalvoVel.GetFileName(_path);

                // A conversion may not write into the source project's own folder (the comparison
                // ignores case). _onerror runs first, then OK reopens the save dialog so another
                // location can be chosen.
                if (mIsConverting && RalvoVel.GetDirectoryName(IDE.ProjectToBeConverted).Equals(targetFolder, StringComparison.OrdinalIgnoreCase))
                {
                    ConfirmDialog.ShowDialog("OKCancelDialog",
                                             _result =>
                                             {
                                                 _onerror();
                                                 if (_result == ConfirmDialog.eResult.OK)
                                                 {
                                                     SaveProjectDialog();
                                                 }
                                             },
                                             "Convert_SameFolderMessage"
                    );

                    return;
                }

                // An existing .yyp was picked. If it is the open project's own folder (an exact,
                // case-sensitive match), it is used as is; any other existing project marks its
                // folder for replacement.
                if (_path.EndsWith(".yyp") && FileSystem.FileExists(_path).wait() == global::Core.CoreOS.FileAPI.FileError.OK)
                {
                    string projectDir = MacroExpansion.Expand("${project_dir}");
                    if (projectDir.Equals(targetFolder))
                    {
                        // this means user has select exactly the same project, so just use that and done.
                        _onsuccess(_path);
                        return;
                    }
                    else
                    {
                        // other existing project, so check if it's in a named directory, in which case offer to replace the whole directory.
                        deleteExistingFolder = true;
                    }
                }
                else
                {
                    // If we're defaulting to *.* the user is probably specifying a new file name. Otherwise we should check what's in the target folder.
                    string extensionFilter = "*.*";
                    // An index of -1 or one past the end keeps the "*.*" default.
                    if (_filterIndex >= 0 && _filterIndex < SaveFileDialog.Filters.Count)
                    {
                        extensionFilter = SaveFileDialog.Filters[_filterIndex].Item2;
                    }

                    // With "*.*" the typed path is taken as a folder, and a file named after it is
                    // added: D:/Projects/Foo becomes D:/Projects/Foo/Foo.yyp.
                    if (extensionFilter.ToLowerInvariant() == "*.*")
                    {
                        // Assume the user is picking the directory to save the project
                        targetFolder = _path;
                        targetFilename = RalvoVel.GetFileName(targetFolder);

                        // Add the correct project file-extension to the folder they've picked
                        const string projectFilenameExtension = ".yyp";
                        if (!targetFilename.EndsWith(projectFilenameExtension))
                        {
                            targetFilename += projectFilenameExtension;
                        }
                    }
                    else
                    {
                        // Check if a project already exists and ask to overwrite it
                        string[] files = null;
                        // Lists the target folder's top level synchronously through wait(), so
                        // files is filled before the check below. A .yyp already in the folder
                        // marks the folder for replacement.
                        FileSystem.GetDirectoryEntries(targetFolder, "*.*", System.IO.SearchOption.TopDirectoryOnly,
                                                        (_res, _ud) =>
                                                        {
                                                            files = (string[])_res;
                                                        }
                        ).wait();

                        if (files != null)
                        {
                            string projectFile = files.FirstOrDefault(f => f.EndsWith(".yyp"));
                            if (projectFile != null)
                            {
                                deleteExistingFolder = true;
                            }
                        }
                    }
                }

                // targetFilename becomes the full path passed to CheckProjectSaveLocation,
                // createProjectFolder and _onsuccess.
                targetFilename = RalvoVel.Combine(targetFolder, targetFilename);

                // The folder work runs only after the location check passes; a failed check goes
                // straight to _onerror.
                ProjectPathHelper.CheckProjectSaveLocation(targetFilename,
                    () =>
                    {
                        // A missing folder is simply created, with no deletion prompt.
                        if (FileSystem.DirectoryExists(targetFolder).wait() != global::Core.CoreOS.FileAPI.FileError.OK)
                        {
                            createProjectFolder(targetFilename);
                        }
                        else
                        {
                            if (deleteExistingFolder)
                            {
                                ConfirmDialog confirmDeleteDialog = ConfirmDialog.ShowDialog("YesNoDialog", _result =>
                                {
                                    switch (_result)
                                    {
                                        case ConfirmDialog.eResult.Yes:
                                            // The old folder is deleted through a source-control
                                            // action, and the folder is recreated only when that
                                            // action completes; an error reports failure.
                                            var action = new SourceControlAction("Delete existing project");
                                            action.OnCompleted.DoOnce((_desc, _userdata) => { createProjectFolder(targetFilename); });
                                            action.OnError.DoOnce((_desc, _userdata) => { _onerror(); });
                                            action.DeleteDirectory(targetFolder);
                                            action.End();
                                            break;
                                        case ConfirmDialog.eResult.No:
                                        case ConfirmDialog.eResult.Cancel:
                                            _onerror();
                                            break;
                                    }
                                }
                                );

                                // The dialog text is replaced after creation with a message that
                                // names the folder to be deleted.
                                string message = string.Format(Language.GetString("SaveProjectAs_DeleteExisting"), targetFolder);
                                confirmDeleteDialog.SetText(null, message);
                            }
                            else
                            {
                                _onsuccess(targetFilename);
                            }
                        }
                    },
                    _onerror
                );
            }
        }

		/// <summary>
		/// Opens the save dialog for Save As, and for a conversion when mIsConverting is set. It
		/// does nothing while the project is closing, unless a conversion is in progress.
		/// </summary>
		[PluginFunction("menu_save_project_as", "", "Launch save project at file dialog", "command")]
        public void SaveProjectDialog()
        {
            if (!mIsConverting && IDE.ProjectClosing)
            {
                return;
            }

            // The file name is prefilled from IDE.ProjectToBeConverted, including on a plain Save
            // As.
            SaveFileDialog.FileName = RalvoVel.GetFileName(IDE.ProjectToBeConverted);
            SaveFileDialog.ShowDialog(
                (result, userData) =>
                {
                    // During a conversion, a fully loaded project is closed before conversion
                    // starts. Otherwise the result is processed directly.
                    if (IDE.IsProjectLoadingComplete && mIsConverting)
                    {
                        IDE.CloseProject(() => { PerformProjectConversion(result, userData); });
                    }
                    else
                    {
                        PerformProjectConversion(result, userData);
                    }
                },
                (_a, _c, _b) =>
                {
                    Log.WriteLine(eLog.Critical, "No selection for 'Save As...'");

                    // Cancelling ends any pending conversion. The cancel notice is deferred to the
                    // next window pre-process pass.
                    mIsConverting = false;
                    IDE.ProjectToBeConverted = string.Empty;

                    // on destroy ensures graphics device is active. Otherwise if the user has clicked 'import', theyll
                    // have to click again
                    WindowManager.OnPreProcess.DoOnce((_delta) => { Command.execute("save_project_as_cancelled"); });
                }
            );
        }

        /// <summary>
        /// userData carries the chosen filter index, and -1 when absent.
        /// </summary>
        private void PerformProjectConversion(object result, object userData)
        {
            int filterIndex = userData != null ? (int)userData : -1;
            ProcessSaveFileDialogResult((string)result, filterIndex, _projectFileName =>
            {
                UpdateDialogs(_projectFileName);

                // A one-shot handler sends "save_project_as_complete" the next time the project
                // reports it was saved.
                IDE.OnProjectSaved.DoOnce((_success, _e) => { Command.execute("save_project_as_complete"); });

                // A plain Save As saves the open project to the new path. A conversion instead
                // runs the project tool from IDE.ProjectToBeConverted to the new path.
                if (!mIsConverting)
                {
                    IDE.SaveProject(_projectFileName);
                }
                else
                {
                    ProjectManager.CallProjectTool("PROJECT SAVE SOURCE=\"" + MacroExpansion.Expand(IDE.ProjectToBeConverted) + "\" DESTINATION=\"" + MacroExpansion.Expand(_projectFileName) + "\"", (bool _success) =>
                    {
                        // The conversion state is cleared as soon as the tool reports back,
                        // whether it succeeded or not.
                        mIsConverting = false;
                        IDE.ProjectToBeConverted = string.Empty;
                        if (_success)
                        {
                            IDE.OpenProject(_projectFileName);
                        }
                        else
                        {
                            MessageDialog.ShowWarning("Convert_Failed_Title", "Convert_Failed_Message");
                            IDE.CloseProject(() => { IDE.LoadProjectFailure(); });
                        }
                    }, false);
                }
            }, () =>
            {
                // On any failure from ProcessSaveFileDialogResult, the path is logged, the
                // conversion flag is cleared and the cancel notice is deferred.
                string message = "'Save As...' failed for '" + result + "'";
                StudioConsole.WriteLine(message);
                Log.WriteLine(eLog.Default, message);
                mIsConverting = false;

                // on destroy ensures graphics device is active
                WindowManager.OnPreProcess.DoOnce((_delta) => { Command.execute("save_project_as_cancelled"); });
            });
        }

        /// <summary>
        /// Saves the whole current project to _projectPath with input blocked, then refreshes
        /// source-control status, unblocks input and reports the result through
        /// IDE.SaveProjectComplete. It does nothing when no project is loaded.
        /// </summary>
        [PluginFunction("save_project", "", "Save the current project at the given path", "command")]
		public void SaveProjectFull(string _projectPath, string _previousProjectPath, bool _relocateProject)
		{ 
            if (ProjectInfo.Current != null)
            {
                IDE.BlockInput();

                GMProject project = ProjectInfo.Current;

                // Set paths first to avoid resource being saved to old project path
                string filename = RalvoVel.GetFileNameWithoutExtension(_projectPath);

                // The new path and name are set before saving, so resources are written under the
                // new location.
                ProjectInfo.AddProjectPath(project, _projectPath);
                project.isReadOnly = true;
                project.name = filename;
                project.isReadOnly = false; // Need to release the old files!

                bool relocateWatcher = false;

                // Project renames and copies will require a new source. The source from load will no longer exist or will result in potentially overwriting another project
                if (!string.IsNullOrWhiteSpace(_previousProjectPath) && _previousProjectPath != _projectPath)
                {
                    // For a rename or copy, the project is told to read its files from the
                    // previous folder, and an enabled file watcher is paused until the save
                    // finishes.
                    project.SetSaveFrom(RalvoVel.GetDirectoryName(_previousProjectPath));
                    if (project.Watcher.Enabled)
                    {
                        relocateWatcher = true;
                        project.Watcher.Enabled = false;
                    }
                }

                ProjectManager.FullSaveProject(project, (_project, _success, _e) =>
                {
                    // When this is not a relocation and the paths differ, the previous path is
                    // added back after the save.
                    if (!_relocateProject && _previousProjectPath != _projectPath)
                    {
                        ProjectInfo.AddProjectPath(project, _previousProjectPath);
                    }

                    if (relocateWatcher)
                    {
                        project.Watcher.Enabled = true;
                    }

                    // A full status refresh runs after every save, whether it succeeded or failed.
                    SourceControlAction action = new SourceControlAction("SourceControlAction:Status");
                    action.Status(SourceControl.STATUS_ALL);
                    action.End();

                    // Input is unblocked before the completion is reported.
                    IDE.UnblockInput();
                    IDE.SaveProjectComplete(_success);
                }, null);
            }
		}

		/// <summary>
		/// Registers the New, Open and Open Manual hotkeys as global shortcuts bound to this
		/// module's commands.
		/// </summary>
		private void AddShortcuts()
        {
            Hotkey GetHotkey(string name)
            {
                return KeyboardShortcutManager.GetHotkeyByName(name);
            }

            var shortcuts = new List<Shortcut>();

            void AddShortcut(Hotkey hotkey, Action action)
            {
                // A hotkey that is not found by name is logged and skipped instead of being
                // registered.
                if (hotkey == null)
                {
                    Log.WriteLine(eLog.Developer, "Error registering shortcut in ProgramFlowDialogs - hotkey was null");
                    return;
                }

                var shortcut = new GlobalShortcut(hotkey, action);
                KeyboardShortcutManager.RegisterShortcut(shortcut);
                shortcuts.Add(shortcut);
            }

            AddShortcut(GetHotkey(@"New"), CreateNewProject_StartScreen);
            AddShortcut(GetHotkey(@"Open"), LoadProjectDialog);
            AddShortcut(GetHotkey(@"Open Manual"), () => { Command.execute("show_ide_help", string.Empty); });

            // Only the shortcuts that registered successfully are kept.
            m_shortcuts = shortcuts.ToArray();
        }

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records that disposal happened; the flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }
        /// <summary>
        /// The finalizer runs the same path with disposing set to false.
        /// </summary>
        ~ProgramFlowDialogs()
        {
            // Do not modify this code. Put cleanup code in Dispose(Boolean disposing) above.
            Dispose(false);
        }
    }
}
