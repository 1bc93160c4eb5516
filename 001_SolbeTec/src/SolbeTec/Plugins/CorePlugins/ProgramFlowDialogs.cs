/*
 * Drives the IDE's confirmation dialogs for closing or replacing the current project, restarting,
 * exiting and reporting a fatal error. Closing a project from the start screen is a small state
 * machine: assigning FlowState runs ProcessFlow at once. Each step then either moves on by itself
 * or waits for a dialog callback to assign the next state. Static fields keep at most one exit
 * confirmation, one save-on-exit prompt and one fatal-error warning, plus one restart prompt per
 * message. Each is cleared when its dialog is destroyed. Refusals are reported by executing
 * "request_close_cancelled".
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Core.Utils;

using SolbeTec.Core.Graphics;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;

#endregion

using SolbeTec.Resources;
using SolbeTec.Resources.DataVersioning;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins
{
    #region ProgramFlowDialogs
    [ModuleName("Program Flow Dialogs", "Handles UI relating to the program flow")]
    public class ProgramFlowDialogs : IModule, IDisposable
    {
        /// <summary>
        /// Shared by all instances. It is non-null only while the exit confirmation exists, and its
        /// OnDestroyed handler sets it back to null.
        /// </summary>
        private static ConfirmDialog m_checkExitDialog = null;
        private static ConfirmDialog m_saveOnExitDialog = null;
        private static MessageDialog m_fatalErrorDialog = null;
        /// <summary>
        /// Created lazily and keyed by the restart message, so a repeated request focuses the
        /// prompt that is already open instead of opening another.
        /// </summary>
        private static IDictionary<string, ConfirmDialog> ms_restartPrompts = null;



        private ModulePackage ide;
        public ModulePackage Package { get { return ide; } }

        public void Initialise(ModulePackage _ide)
        {
            ide = _ide;
        }

        #region IDisposable Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }
        #endregion

        ~ProgramFlowDialogs()
        {
            Dispose(false);
        }

        #region Close ProjectIncremental - used when creating a new project or closing the current one on the start screen
        /// <summary>
        /// Next does not name a step. It tells the FlowState setter to move to the following
        /// member, so the declared order ShowDialog, CheckSCConflict, SaveProject, CloseProject is
        /// the flow's order. Reordering these members changes the flow.
        /// </summary>
        enum eFlowState
        {
            None = 0,
            ShowDialog,
            CheckSCConflict,
            SaveProject,
            CloseProject,
            CancelClose,

            Next = -1,
        }

        private eFlowState m_flowState;
        /// <summary>
        /// Every assignment runs ProcessFlow at once and synchronously. A step that assigns
        /// FlowState inside ProcessFlow therefore runs the next step before the current call
        /// returns.
        /// </summary>
        private eFlowState FlowState
        {
            get { return m_flowState; }
            set
            {
                if (value == eFlowState.Next)
                {
                    // Enum arithmetic: from CheckSCConflict, Next gives SaveProject. CloseProject
                    // never assigns Next, so the flow stops there and never falls into
                    // CancelClose.
                    m_flowState = m_flowState + 1;
                }
                else
                {
                    m_flowState = value;
                }
                ProcessFlow();
            }
        }

        /// <summary>
        /// Set by the first dialog's answer and read in the SaveProject step.
        /// </summary>
        bool m_bSaveBeforeClose = false;
        /// <summary>
        /// Chooses between the new-project wording and destination and the close-project ones, both
        /// in the dialog and after closing.
        /// </summary>
        bool m_bNewProject = false;

        [Function("create_new_project_ss", "", "open new project via start screen - closes current project first", "command", null)]
        public void CreateNewProject_StartScreen()
        {
            Log.WriteLine(eLog.Verbose - eLog.Developer, "CreateNewProject_StartScreen");
            if (ProjectManager.Current == null)
            {
                // no current project, nothing to close just open the new project
                Command.execute("show_startscreen_newproject");
                return;
            }

            m_bNewProject = true;
            // Starts the flow. Everything after this runs from dialog callbacks.
            FlowState = eFlowState.ShowDialog;
        }

        [Function("close_project_ss", "", "close project and return to start screen", "command", null)]
        public void CloseProject_StartScreen()
        {
            Log.WriteLine(eLog.Verbose - eLog.Developer, "CloseProject_StartScreen");

            if (ProjectManager.Current == null)
            {
                // no current project, nothing to close, just switch to the start screen
                Command.execute("show_start_page");
                return;
            }

            m_bNewProject = false;
            FlowState = eFlowState.ShowDialog;
        }


        void ProcessFlow()
        {
            switch (m_flowState)
            {
                case eFlowState.ShowDialog:
                    {
                        //Show Dialog
                        bool bSaveProject = ProjectManager.NeedsSave();

                        // The three-button style is used only when there are unsaved changes, so
                        // the user can either save or discard. Otherwise a plain OK/Cancel is
                        // shown.
                        string dialog_style;
                        if (bSaveProject)
                        {
                            dialog_style = "YesNoCancelBigDialog";
                        }
                        else
                        {
                            dialog_style = "OKCancelBigDialog";
                        }

                        string localised_title_text = m_bNewProject ? "NewProjectDialog_Title" : "CloseProjectDialog_CloseProject";
                        string dialog_style_id = bSaveProject ? "confirm_dialog_wide" : "confirm_dialog";

                        string localised_items_text;
                        if (m_bNewProject)
                        {
                            localised_items_text = bSaveProject ? "NewProjectDialog_CloseSaveConfirm" : "NewProjectDialog_CloseConfirm";
                        }
                        else
                        {
                            localised_items_text = bSaveProject ? "CloseProjectDialog_CloseSaveConfirm" : "CloseProjectDialog_CloseConfirm";
                        }

                        // Yes and No both move to the source-control check and differ only in
                        // whether the project is saved later. Any other result, such as Cancel,
                        // ends the flow through CancelClose.
                        ConfirmDialog cd = ConfirmDialog.ShowDialog(dialog_style, delegate(ConfirmDialog.eResult _res)
                        {
                            switch (_res)
                            {
                                case ConfirmDialog.eResult.Yes:
                                    {
                                        m_bSaveBeforeClose = true;
                                        FlowState = eFlowState.Next;
                                        break;
                                    }
                                case ConfirmDialog.eResult.No:
                                    {
                                        m_bSaveBeforeClose = false;
                                        FlowState = eFlowState.Next;
                                        break;
                                    }
                                default:
                                    {
                                        FlowState = eFlowState.CancelClose;
                                        break;
                                    }
                            }
                        }, localised_items_text, localised_title_text);
                        cd.StyleName = dialog_style_id;
                        cd.Button_Yes.LocalisedLabel = bSaveProject ? "NewProjectDialog_SaveAndClose" : "CloseProjectDialog_CloseProject";
                        // Only styles that provide a No button get it relabelled. The OK/Cancel
                        // style is checked for this rather than assumed to have one.
                        if (cd.Button_No != null)
                        {
                            cd.Button_No.LocalisedLabel = "NewProjectDialog_DiscardChanges";
                        }
                        break;
                    }
                    
                case eFlowState.CheckSCConflict:
                    {
                        // With conflicts, the flow waits for the user's choice. Without conflicts,
                        // it moves straight on to the save step.
                        if (SourceControl.SourceControl.HasConflicts())
                        {
                            ShowSourceControlConflictDialog(delegate(bool _continue){
                                if(_continue)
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
                    }
                    break;
                case eFlowState.SaveProject:
                    {
                        // On a failed save the flow goes to CancelClose, so the project is never
                        // closed with its changes unsaved. Choosing not to save skips to
                        // CloseProject.
                        if (m_bSaveBeforeClose)
                        {
                            IDE.SaveProjectIncremental(delegate(bool _success)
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
                    }
                case eFlowState.CloseProject:
                    {
                        // Closes immediately, with no further prompt, then opens the screen that
                        // matches the request that started the flow.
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
                    }
                case eFlowState.CancelClose:
                    {
                        // Undoes any input block left by earlier steps so the IDE responds again
                        // after a cancelled close.
                        if (IDE.InputBlocked)
                        {
                            IDE.UnblockInput();
                        }
                        break;
                    }
                default:
                    Console.WriteLine("Unknown flow state:{0}", m_flowState);
                    break;
            }
        }

        [Function("request_close_project", "", "respond to the request to close the current project", "command", null)]
        public void CheckSourceControlConflictsBeforeClose(bool _requestSave, Action _onComplete)
        {
            // Without conflicts, this goes directly to the save check. With conflicts, the user
            // must confirm with Yes first, and any other answer reports the close as cancelled.
            if (!SourceControl.SourceControl.HasConflicts())
            {
                OnRequestCloseProject(_requestSave, _onComplete);
            }
            else
            {
                ConfirmDialog.ShowDialog("YesNoDialog", delegate (ConfirmDialog.eResult _res)
                {
                    if (_res == ConfirmDialog.eResult.Yes)
                    {
                        OnRequestCloseProject(_requestSave, _onComplete);
                    }
                    else
                    {
                        Command.execute("request_close_cancelled");
                    }
                }, "SourceControlConflictsDetected", "Dialog_Confirm", null);
            }
        }

        /// <summary>
        /// Turns the Yes/No answer into a bool. Any result other than Yes counts as not continuing.
        /// </summary>
        private void ShowSourceControlConflictDialog(Action<bool> _onContinue)
        {
            ConfirmDialog.ShowDialog("YesNoDialog", delegate (ConfirmDialog.eResult _res)
            {
                if (_res == ConfirmDialog.eResult.Yes)
                {
                    _onContinue(true);
                }
                else
                {
                    _onContinue(false);
                }
            }, "SourceControlConflictsDetected", "Dialog_Confirm", null);
        }

        public void OnRequestCloseProject(bool _requestSave, Action _onComplete)
        {
	        // The prompt appears only when the caller asks for a save check and there really are
	        // unsaved changes. Otherwise _onComplete runs at once.
	        if(_requestSave && ProjectManager.NeedsSave())
	        {
                // Input is unblocked so the dialog can be answered. The earlier blocked state is
                // remembered here and restored in the callback before acting on the answer.
                bool blockInputAfterResolution = IDE.InputBlocked;
                if (IDE.InputBlocked)
                {
                    IDE.UnblockInput();
                }

                ConfirmDialog.ShowDialog("YesNoCancelDialog", delegate (ConfirmDialog.eResult _res)
                {
                    if (blockInputAfterResolution)
                    {
                        IDE.BlockInput();
                    }

                    switch (_res)
                    {
                        case ConfirmDialog.eResult.Yes:
                            // If the save fails, _onComplete is never called and nothing reports a
                            // cancel, so the close simply does not go ahead.
                            IDE.SaveProjectIncremental(delegate (bool _success)
                            {
                                if (_success)
                                {
                                    _onComplete();
                                }
                            });
                            break;
                        case ConfirmDialog.eResult.No:
                            _onComplete();
                            break;
                        case ConfirmDialog.eResult.Cancel:
                            Command.execute("request_close_cancelled");
                            break;
                    }
                }, "CloseProject_Save", "Dialog_Confirm", null);
	        }
	        else
	        {
		        _onComplete();
	        }
	        
        }
        #endregion

        #region Request Restart

        [Function("request_restart_ide", "", "respond to the request to restart the IDE", "command", null)]
        public void OnRequestRestart(string _localisedMessage, string[] _localisedArgs, Action _onYes)
        {
            if(ms_restartPrompts == null)
            {
                // Starts empty. This first request cannot already have a prompt, so the key check
                // is skipped.
                ms_restartPrompts = new Dictionary<string, ConfirmDialog>(1);
            }
            else if(ms_restartPrompts.ContainsKey(_localisedMessage))
            {
                ide.WindowManager.SetFocus(ms_restartPrompts[_localisedMessage], true, false, false);
                return;
            }
            
            // Removes the entry when its dialog is destroyed, so the same message can open a new
            // prompt later.
            DestroyedCallback destroyRestartPrompt = delegate (GUIBase _dialog)
            {
                if (ms_restartPrompts.ContainsKey(_localisedMessage))
                {
                    ms_restartPrompts.Remove(_localisedMessage);
                }
            };

            Action showPrompt = delegate ()
            {
                // The callback is async. On Yes, the optional _onYes work runs on the thread pool
                // and is awaited before shutdown begins. Cancel reports a cancelled close, and
                // other results do nothing.
                ConfirmDialog restartPrompt = ConfirmDialog.ShowDialog("OKCancelDialog", async delegate (ConfirmDialog.eResult _result)
                {
                    if (_result == ConfirmDialog.eResult.Yes)
                    {
                        if(_onYes != null)
                        {
                            await Task.Run(_onYes);
                        }

                        IDE.Shutdown(true, false);
                        
                    }
                    else if (_result == ConfirmDialog.eResult.Cancel)
                    {
                        Command.execute("request_close_cancelled");
                    }
                }, null, "Dialog_Confirm", null, true, -1, _localisedArgs);

                string localised_message;
                // The arguments are passed to Language.GetString only when given, so a message
                // without arguments is looked up by key alone.
                if (_localisedArgs == null)
                {
                    localised_message = Language.GetString(_localisedMessage);
                }
                else
                {
                    localised_message = Language.GetString(_localisedMessage, _localisedArgs);
                }
               

                // if the project is dirty
                restartPrompt.MessageLabel.Caption = ProjectManager.NeedsSave()
                    ? string.Format("{0}\n{1}", localised_message, Language.GetString("NoChangesWillBeLost"))
                    : localised_message;

                // Registered after the dialog is created. A request arriving during ShowDialog
                // would not find this entry yet.
                ms_restartPrompts[_localisedMessage] = restartPrompt;
                restartPrompt.OnDestroyed += destroyRestartPrompt;
            };


            showPrompt();
        }

        #endregion

        #region New IDE
        [Function("new_ide", "", "respond to request to start a new IDE instance", "command", null)]
        public void SpawnNewIDE()
        {
            IDE.SpawnNewIDE();
        }

        #endregion

        #region Close IDE

        [Function("request_exit_ide", "", "respond to the request to exit the IDE", "command", null)]
        public void CheckSourceControlConflictsBeforeExit(bool _isRestarting)
        {
            // Checks for source-control conflicts before the exit confirmation, in the same way as
            // the close-project request above.
            if (!SourceControl.SourceControl.HasConflicts())
            {
                OnRequestExitIDE(_isRestarting);
            }
            else
            {
                ConfirmDialog.ShowDialog("YesNoDialog", delegate (ConfirmDialog.eResult _res)
                {
                    if (_res == ConfirmDialog.eResult.Yes)
                    {
                        OnRequestExitIDE(_isRestarting);
                    }
                    else
                    {
                        Command.execute("request_close_cancelled");
                    }
                }, "SourceControlConflictsDetected", "Dialog_Confirm", null);
            }
        }

        public void OnRequestExitIDE(bool _isRestarting)
        {
            // Any exit request made while the confirmation is open is ignored. The existing dialog
            // is neither focused nor replaced.
            if (m_checkExitDialog == null)
            {
                ConfirmDialog.ConfirmDialogResult func = delegate (ConfirmDialog.eResult _result)
                {
                    // With nothing to save, Yes closes the IDE at once. With unsaved changes, the
                    // answer goes to CheckExitConfirm, which may ask about saving.
                    if (!ProjectManager.NeedsSave())
                    {
                        if (_result == ConfirmDialog.eResult.Yes)
                        {
                            IDE.Close(true);
                        }
                        else
                        {
                            Command.execute("request_close_cancelled");
                        }
                        return;
                    }
                    CheckExitConfirm(_result);

                };

                // A restart answers Yes by itself, so no confirmation is shown and
                // m_checkExitDialog stays null.
                if(_isRestarting)
                {
                    func(ConfirmDialog.eResult.Yes);
                }
                else
                {
                    // ShowDialog may return null, and the code allows for that, for example when
                    // the preference key passed here leads it not to show the dialog.
                    m_checkExitDialog = ConfirmDialog.ShowDialog("OKCancelDialog", func, "Exit_AreYouSure", "Dialog_Confirm", "cloud.General Settings.ExitConfirmation", false);

                    if (m_checkExitDialog != null)
                    {
                        // A save-on-exit prompt that is still open is destroyed, so the two exit
                        // dialogs never appear together.
                        if (m_saveOnExitDialog != null)
                        {
                            m_saveOnExitDialog.Destroy();
                        }
                        m_checkExitDialog.OnDestroyed += delegate (GUIBase _g)
                        {
                            m_checkExitDialog = null;
                        };
                    }
                }

                // Skipped on the restart path and whenever ShowDialog returned null, because in
                // those cases there is no dialog to show.
                if (m_checkExitDialog != null)
                {
                    ide.WindowManager.AddWindow(m_checkExitDialog, false, true, DesktopManager.PrimaryDesktop);
                    ide.WindowManager.SetFocus(m_checkExitDialog, true, false, false);
                }
            }
        }

        private void CheckExitConfirm(ConfirmDialog.eResult _result)
        {
            if (_result == ConfirmDialog.eResult.Yes)
            {
                if (m_checkExitDialog != null)
                {
                    // The save prompt waits until the confirmation has been destroyed, so it never
                    // opens on top of it. This handler runs after the earlier one that clears
                    // m_checkExitDialog.
                    m_checkExitDialog.OnDestroyed += delegate (GUIBase _g)
                    {
                        CheckSaveOnExit();
                    };

                    m_checkExitDialog.Close();
                }
                else
                {
                    // Reached on the restart path, where no confirmation dialog exists.
                    CheckSaveOnExit();
                }
            }
            else
            {
                // A refusal is reported only when a confirmation dialog was actually open. On the
                // restart path the answer is always Yes, so this branch is not reached from there.
                if(m_checkExitDialog != null)
                {
                    m_checkExitDialog.Close();
                    Command.execute("request_close_cancelled");
                }
            }
        }

        private void CheckSaveOnExit()
        {
           
            // Only one save prompt exists at a time. A repeated call reuses it and just adds and
            // focuses it again.
            if (m_saveOnExitDialog == null)
            {
                m_saveOnExitDialog = ConfirmDialog.ShowDialog("YesNoDialog", delegate (ConfirmDialog.eResult _res)
                {
                    if (_res == ConfirmDialog.eResult.Yes)
                    {
                        // The IDE closes only after a successful save. A failed save leaves it
                        // open and reports no cancel.
                        IDE.SaveProjectIncremental(delegate(bool _success)
                        {
                            if(_success)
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
                }, "Exit_SaveProject", "Dialog_Confirm", null, false);
                if(m_saveOnExitDialog != null)
                {
                    m_saveOnExitDialog.OnDestroyed += delegate (GUIBase _g)
                    {
                        m_saveOnExitDialog = null;
                    };
                }
            }

            // Skipped when ShowDialog returned null, because there is no dialog to add or focus.
            if (m_saveOnExitDialog != null)
            {
                ide.WindowManager.AddWindow(m_saveOnExitDialog, false, false, DesktopManager.PrimaryDesktop);
                ide.WindowManager.SetFocus(m_saveOnExitDialog, true, false, false);
            }

        }
        #endregion

        #region Fatal Error

        [Function("fatal_error", "", "respond to the IDE flagging that there's been some kind of fatal error", "command", null)]
        public void OnFatalError()
        {
            // Only one fatal-error warning is shown at a time. Later calls focus it until it is
            // destroyed and the field is cleared.
            if (m_fatalErrorDialog == null)
            {
                m_fatalErrorDialog = MessageDialog.ShowWarning("IDE_FatalErrorTitle", "IDE_FatalErrorWarning");
                if (m_fatalErrorDialog != null)
                {
                    m_fatalErrorDialog.OnDestroyed += delegate(GUIBase _g)
                    {
                        m_fatalErrorDialog = null;
                    };
                }
            }
            else
            {
                ide.WindowManager.SetFocus(m_fatalErrorDialog, true, false, false);
            }
        }
        #endregion
    }
    #endregion
}
