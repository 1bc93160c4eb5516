/*
 * Runs the IDE's bug-report flow, from an optional sign-in prompt and a form for title,
 * description, steps, category, visibility and attachments, through to filing the issue on a web
 * API and uploading a zip of supporting files. Submitting snapshots the form into the static
 * ms_savedReport. It then gathers logs, metadata, attachments and optionally a saved copy of the
 * open project into a temp folder, compresses that on a background task and POSTs a JSON issue
 * body. If the server returns an upload URL, the zip is sent with HTTP PUT and progress is shown.
 * Each window hands control on through its close or destroy handler, gated by the eState field,
 * and background work reports back through WindowManager.OnPostInput. Dispose writes any pending
 * snapshot to the user directory so the next form can restore it.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using SolbeTec.Core.Utils;
using global::CorePlugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Utils;
using SolbeTec.Resources;
using static SolbeTec.Resources.ProjectInfo;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using Newtonsoft.Json;
using SolbeTec.Core;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Runtime;
using System.Net.Http;
using System.Net.Security;
using Core.CoreOS.System;
using Newtonsoft.Json.Linq;
using System.Windows.Input;
using YRR = SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Create Bug Report Module", "Create a Bug Report")]
    class CreateBugReportModule : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Assigned first thing in Initialise; WindowInterface and every dialog method read through
        /// it, so nothing else may run before Initialise.
        /// </summary>
        protected ModulePackage m_ide;
        public ModulePackage Package { get { return m_ide; } }

        private IWindowInterface WindowInterface { get { return m_ide.WindowManager; } }

        /// <summary>
        /// Tint applied to the attach panel while an OS drag is over it; HighlightAttachPanel
        /// resets the panel to Colour.White when the drag leaves or drops.
        /// </summary>
        [CSS("drag_colour", "colour for file attach panel when files dragged over")]
        public Colour DragColour { get; set; }

        /// <summary>
        /// Guards Dispose(bool) so the pending report is written to disk at most once, whichever of
        /// Dispose or the finalizer runs first.
        /// </summary>
        protected bool disposed = false;

        //
        // Special category values to be written to the JSON file.
        //
        private const string kCategory_Crash = "BugReport_Cat_CrashUnstable";
        /// <summary>
        /// These category keys serve as localisation keys, combo item Tags and the CategoryID
        /// stored in the report, and code compares them by exact string. Changing one alters all
        /// three roles together.
        /// </summary>
        private const string kCategory_InGame = "BugReport_Cat_InGame";
        private const string kCategory_NewRuntime = "BugReport_Cat_NewRuntime";
        /// <summary>
        /// Selecting this category reveals the manual URL field, makes that URL required for
        /// submit, and is the only case in which SendReport forwards the URL.
        /// </summary>
        private const string kCategory_ManualBug = "BugReport_Cat_Documentation";

        //
        // Pairs of values to pass to the category combo.
        //
        private static readonly string[] kCategoryLabels = new[]
        {
            "BugReport_Cat_GeneralIDE",   "ide-bug",
            "BugReport_Cat_BuildingProject",   "build-bug",
            kCategory_Crash,  "crash",
            "BugReport_Cat_EditingAssets",   "ide-bug",
            kCategory_InGame,  "runner-bug",
            kCategory_NewRuntime,  "gmrt-bug",
            kCategory_ManualBug,  "docs-bug",
        };

        /// <summary>
        /// Static, so it is shared by every module object. Initialise checks it to stop a second
        /// instance, and Shutdown clears it.
        /// </summary>
        private static CreateBugReportModule ms_instance;
        private Window m_window;
        private Window m_loginDialog;
        private Window m_currentWindow;   // current layout for UI being displayed
        private Window m_confirmDialog;

        private Label mDescLabel;
        private MultiLineTextBox mDescTextbox;
        private MultiLineTextBox mStepsTextbox; // may be null when mode is supporting manual, since no need idea to recreate but don't want to modify UI
        private Label mTitleLabel;
        private TextBox mTitleTextbox;
        private Label mWarningLabel;
        private GUIBase mDescPanel;
        private Button mBtnSubmit;
        private CheckBox mIncludeProjectCheck;
        private ComboBox mIssueVisCombo;
        private Label mIssueVisLabel;
        private GUIBase mIncludeProjStack;
        private GUIBase mAttachPanel;
        private StackPanel mFileItemStack;
        private GUIBase mFileItemPanel;
        private ComboBox mCategoryCombo;        // for supporting manual issues mode
        private Label mCategoryLabel;
        private GUIBase mManualURLPanel;        // for supporting manual issues mode
        private Label mManualURLLabel;
        private TextBox mManualURLTextbox;

        // Crash report support
        private string mTempDir;
        /// <summary>
        /// Set by PackageReport. The zip sits in its own temp folder, which is not deleted along
        /// with mTempDir, so it outlives packaging and can be uploaded later and offered as a file
        /// link by the upload-failure dialog.
        /// </summary>
        private string mZipDestPath;
        /// <summary>
        /// A non-null value switches the module into crash mode. Sign-in is skipped, the category
        /// is locked to the crash entry, the project cannot be included, the dump file is copied
        /// into the package and Shutdown deletes it.
        /// </summary>
        private CrashBugReportParams mCrashReportParams;
        private bool IsCrashReport { get { return mCrashReportParams != null; } }

        // Upload progress support
        private Label mUploadingLabel;
        private ProgressBar mProgressBar;
        private Button mCancelUploadBtn;
        /// <summary>
        /// Created in ShowSuccessDialog and cancelled by its cancel-upload button; the same token
        /// is passed to every upload retry. Shutdown disposes it.
        /// </summary>
        private CancellationTokenSource mCTS;
        /// <summary>
        /// Shutdown clears the uploader's callbacks, so an upload that finishes after the module
        /// closes no longer calls into this object's gadgets.
        /// </summary>
        private BugReportUploader mUploader;

        /// <summary>
        /// Records which window is current. The sign-in and form windows call Shutdown from their
        /// close handlers only while the state still names them, so moving forward to the next
        /// window does not end the module.
        /// </summary>
        private enum eState
        {
            None = -1,
            Login = 0,
            BugReport,
            Submitting,
            Error,
            Success,
        }
        /// <summary>
        /// Stays None until a window is shown; the close and destroy handlers test it against Login
        /// or BugReport.
        /// </summary>
        private eState State = eState.None;

        /// <summary>
        /// Entry point with the module's package. It decides between the sign-in prompt and the
        /// report form, or backs out at once if another instance is already registered.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            // When an instance already exists, this object builds no UI and deactivates itself
            // straight away, leaving the other instance running.
            if (ms_instance != null)
            {
                if (m_currentWindow != null)
                    WindowInterface.SetFocus(m_currentWindow, true, false, false);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

            // Only the first parameter is inspected. The 'as' cast yields null for any other type,
            // or when there are no parameters, which makes this an ordinary report.
            mCrashReportParams = _ide.Params.FirstOrDefault() as CrashBugReportParams;
            StyleManager.Set(this, "bugreport_style");

            // User needs to be signed in to submit reports, so do that first
            if (IDE.CurrentUser.IsLoggedIn || IsCrashReport)
            {
                // Crash reports go straight to the form whether or not the user is signed in. They
                // are sent anonymously when no access token exists (see SendReport).
                ShowBugReportDialog();
            }
            else
            {
                // A signed-out user is offered anonymous reporting or a sign-in.
                ShowSignInDialog();
            }
        }


        #region SigninDialog

        /// <summary>
        /// Shows the sign-in choice window. Continue opens the form, and the two sign-in links
        /// start a login (standard or legacy). Every choice closes this window, and only the
        /// Continue path leaves the state changed before the close completes.
        /// </summary>
        private void ShowSignInDialog()
        {
            var layout = WindowInterface.CreateLayout("BugReport_SignInDialog2");
            // The layout's first element is taken to be the window; every later FindGadget call
            // relies on that.
            Window win = layout[0] as Window;

            Button btnContinue = win.FindGadget<Button>("btn_continue");
            Button btnSignIn = win.FindGadget<Button>("btn_signin");
            LinkLabel legacySignInLabel = win.FindGadget<LinkLabel>("legacy_sign_in_label");
            var anonReportLabel = win.FindGadget<EmbeddedLinkLabel>("label_account_link");
            // The link text gets the expanded ${accountsURI} macro as its argument.
            anonReportLabel.LocalisationArguments = new string[] { MacroExpansion.Expand("${accountsURI}") };

            btnContinue.OnButtonClick.DoEveryTime(delegate ()
            {
                // anonymous bug report, so move on to description entry
                ShowBugReportDialog();
                // ShowBugReportDialog has already set State to BugReport by the time this close
                // completes, so the OnCloseComplete handler below does not shut the module down.
                win.Close();
            });

            btnSignIn.OnButtonClick.DoEveryTime(delegate ()
            {
                // open login page for sign in - note script triggers we get login/logout callbacks
                WindowInterface.LoginUser(false);
                // State is still Login here, so closing the window triggers Shutdown. After
                // signing in, the user reopens the module with a logged-in session.
                win.Close();
            });

            legacySignInLabel.OnClick = delegate ()
            {
                WindowInterface.LoginUser(true);
                win.Close();
            };


            WindowInterface.AddWindow(win);
            WindowInterface.SetFocus(win, true);

            // Read by the OnCloseComplete handler below; a later window changing it is what keeps
            // the module alive.
            State = eState.Login;
            m_currentWindow = win;

            win.OnCloseComplete.DoEveryTime(delegate ()
            {
                // Reached when the user closes the prompt without choosing, or after either
                // sign-in link, because in those cases nothing has moved State on.
                if (State == eState.Login)
                    Shutdown();
            });
        }

        #endregion

        #region BugReport

        /// <summary>
        /// Our current categories use the ide and runtime versions as their category Tags, but we want
        /// to reduce the runtime sub-categories to just one to simplify things for users.
        /// </summary>
        private static bool IsRuntimeCategory(string _catId)
        {
            // Used by SubmitReportClick to decide whether to ask for the project when the user
            // left it out.
            return _catId == kCategory_InGame || _catId == kCategory_NewRuntime;
        }

        /// <summary>
        /// kCategoryLabels is a flat array of (localisation key, API tag) pairs, so the loop steps
        /// by 2 and returns the element after the matching key. For example kCategory_InGame gives
        /// "runner-bug". An unknown or empty ID gives an empty string, which PostData then leaves
        /// out of the labels.
        /// </summary>
        private static string BugCatToTag(string _catId)
        {
            for (int i = 0; i < kCategoryLabels.Length; i += 2)
            {
                if (kCategoryLabels[i] == _catId)
                    return kCategoryLabels[i + 1];
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds the report form: it caps the window height, finds and stores the gadgets, fills
        /// both combos and wires buttons, drag-and-drop and change handlers. It then restores a
        /// saved draft or applies the crash presets, and clears the draft from memory and disk.
        /// </summary>
        private void ShowBugReportDialog()
        {
            var layout = WindowInterface.CreateLayout("BugReportWindow");
            Window win = layout[0] as Window;

            // maximum height for window
            var kwindowMaxHeight = 100 * GUILayout.DPIPixelToScreenConversion;
            var maxHeight = SolbeTec.IDE.WindowManager.Height - (int)kwindowMaxHeight;
            // The height is only ever reduced; a layout shorter than the limit keeps its own
            // height.
            if (win.Height.value > maxHeight)
            {
                win.Height = new GUIAlignmentInput(maxHeight);
            }

            WindowInterface.AddWindow(win);

            mDescLabel = win.FindGadget<Label>("desc_label");
            mWarningLabel = win.FindGadget<Label>("desc_warning");
            mDescPanel = win.FindGadget("desc_panel");
            mDescTextbox = win.FindGadget<MultiLineTextBox>("textbox_desc");
            mDescTextbox.WrapDefaultText = true;
            mStepsTextbox = win.FindGadget<MultiLineTextBox>("textbox_steps");
            if (mStepsTextbox != null)
            {
                mStepsTextbox.WrapDefaultText = true;
            }
            mDescTextbox.WrapText = true;
            mStepsTextbox.WrapText = true;
            mTitleLabel = win.FindGadget<Label>("title_label");
            mTitleTextbox = win.FindGadget<TextBox>("textbox_title");
            mIncludeProjectCheck = win.FindGadget<CheckBox>("cb_include_project");
            mIncludeProjStack = win.FindGadget("includeProjStack");
            var btnCancel = win.FindGadget<Button>("btn_cancel");
            mBtnSubmit = win.FindGadget<Button>("btn_submit");
            var btnAttach = win.FindGadget<Button>("btn_attach_files");
            mAttachPanel = win.FindGadget("attach_panel");
            mFileItemPanel = win.FindGadget("file_panel");
            mFileItemStack = win.FindGadget<StackPanel>("file_stack");
            // The file list stays hidden until AddAttachedFiles puts at least one item in the
            // stack.
            mFileItemPanel.RequestDisabled = true;
            var githubLabel = win.FindGadget<EmbeddedLinkLabel>("label_github_auth");
            githubLabel.LocalisationArguments = new string[] { MacroExpansion.Expand("${accountsURI}") };

            mCategoryCombo = win.FindGadget<ComboBox>("category_combo");
            mCategoryLabel = win.FindGadget<Label>("category_label");

            // First populate the category combo with loc'ed strings
            float maxCatWidth = 0;
            // Each item's Tag is its localisation key. Elsewhere the combo is read and set through
            // ValueToString and ValueFromString with those same keys, for example to compare
            // against kCategory_ManualBug or to preselect kCategory_Crash.
            for (int i = 0; i < kCategoryLabels.Length; i += 2)
            {
                string loc = kCategoryLabels[i];
                Label item = new Label()
                {
                    Left = new GUIAlignmentInput(0),
                    LocalisationCaption = loc,
                    Tag = loc,
                };
                mCategoryCombo.SelectionListBox.AddListItem(item);
                // measure text
                item.MeasureString(item.Caption, out float w, out float h);
                maxCatWidth = Math.Max(maxCatWidth, w);
            }
            // Can't check whether scroll bar needs to be shown here since UI hasn't been updated
            // So must adjust size manually to include scroll bar width
            float kscrollBarWidth = 36f;
            // For example, a widest caption of 200 with a conversion factor of 1.5 gives 200 + 36
            // × 1.5 = 254.
            var catComboWidth = maxCatWidth + kscrollBarWidth * GUILayout.DPIPixelToScreenConversion;
            mCategoryCombo.DefaultCaption = "BugReport_PleaseSelect";
            mCategoryCombo.Width = new GUIAlignmentInput(catComboWidth);

            mIssueVisCombo = win.FindGadget<ComboBox>("issue_vis_combo");
            mIssueVisLabel = win.FindGadget<Label>("issue_vis_label");

            // The values come from the eBugReportVis enum. SavedReport.IsPrivate later compares
            // the stored value string with eBugReportVis.Private's name.
            mIssueVisCombo.AddEnumListWithHelpWrapped(typeof(eBugReportVis), new string[] { "BugReport_PublicTT", "BugReport_PrivateTT" });
            mIssueVisCombo.DefaultCaption = "BugReport_PleaseSelect";

            mManualURLPanel = win.FindGadget("manual_url_panel");
            mManualURLLabel = win.FindGadget<Label>("manual_url_label");
            mManualURLTextbox = win.FindGadget<TextBox>("textbox_manual_url");
            // Hidden until the documentation category is chosen; UpdateEnableSubmit toggles it on
            // every change.
            mManualURLPanel.RequestDisabled = true;

            btnCancel.OnButtonClick.DoEveryTime(delegate
            {
                // Destroying the form while State is BugReport makes its OnDestroyed handler call
                // Shutdown.
                m_window.Destroy();
            });

            btnAttach.OnButtonClick.DoEveryTime(BrowseForAttachedFiles);

            // OS file drags over the attach panel go to OnOsDndDrag, which highlights the panel
            // and adds dropped files.
            mAttachPanel.OnOSDnd.DoEveryTime(OnOsDndDrag);

            // Must be set before UpdateIncludeProjectCheckbox and ApplySavedReport run, since both
            // return early while m_window is null.
            m_window = win;

            WindowInterface.SetFocus(m_window, true);

            mBtnSubmit.OnButtonClick.DoEveryTime(SubmitReportClick);

            // DoSubmitReport sets State to Submitting before destroying the form, so submitting
            // does not end the module; only cancelling or closing the form does. Any open
            // project-request dialog is torn down with the form.
            m_window.OnDestroyed.DoEveryTime(delegate (GUIBase _g)
            {
                if (_g == m_window && State == eState.BugReport)
                {
                    Shutdown();
                }
                m_window = null;

                m_confirmDialog?.Destroy();
                m_confirmDialog = null;
            });

            // These handlers are removed again in Shutdown; crash reports never register them
            // because they cannot include a project.
            if (!IsCrashReport)
            {
                // only register project listeners for general bug report
                IDE.OnProjectLoaded.DoEveryTime(UpdateIncludeProjectCheckbox);
                IDE.OnProjectClosed.DoEveryTime(UpdateIncludeProjectCheckbox);
            }
            // Called once directly so the checkbox starts in the right state for whether a project
            // is open now.
            UpdateIncludeProjectCheckbox();

            m_currentWindow = m_window;
            State = eState.BugReport;

            if (!IsCrashReport)
            {
                // Fills the form from the in-memory snapshot or, failing that, the draft file on
                // disk.
                ApplySavedReport();
            }
            else
            {
                win.LocaliseTitle = "BugReport_WindowTitle_Crash";
                // Preselects the crash category and deactivates the combo so the user cannot
                // change it.
                mCategoryCombo.ValueFromString(kCategory_Crash);
                mCategoryCombo.Deactivated = true;
            }

            ms_savedReport = null; // so that user has to log in again to send the report
            // The draft is discarded once the form is showing. A fresh snapshot exists only after
            // Submit, and Dispose writes it back only if it is still pending at that point.
            DeleteSavedReport();
            // Runs once up front so missing fields are flagged and Submit starts deactivated.
            UpdateEnableSubmit();

            // Enable submit button if title, descript & category/secondary combos are filled in
            mDescTextbox.OnTextChanged.DoEveryTime(delegate (string _)
            {
                UpdateEnableSubmit();
            });
            mTitleTextbox.OnTextChanged.DoEveryTime(delegate (string _)
            {
                UpdateEnableSubmit();
            });
            mManualURLTextbox.OnTextChanged.DoEveryTime(delegate (string _)
            {
                UpdateEnableSubmit();
            });
            mCategoryCombo.OnSelectionChange.DoEveryTime(delegate (GUIBase _)
            {
                UpdateEnableSubmit();
            });
            mIssueVisCombo.OnSelectionChange.DoEveryTime(delegate (GUIBase _)
            {
                UpdateEnableSubmit();
            });
            return;
        }

        /// <summary>
        /// Events without a file list are ignored. Enter and Leave toggle the highlight, Drop
        /// clears it and adds the files, and Move does nothing.
        /// </summary>
        private void OnOsDndDrag(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _fileNames)
        {
            if (_fileNames == null)
            {
                return;
            }

            switch (_type)
            {
                case eOSDndEventType.Enter:
                    HighlightAttachPanel(true);
                    break;
                case eOSDndEventType.Leave:
                    HighlightAttachPanel(false);
                    break;
                case eOSDndEventType.Drop:
                    HighlightAttachPanel(false);
                    AddAttachedFiles(_fileNames);
                    break;
                case eOSDndEventType.Move:
                default:
                    break;
            }
            return;
        }

        private void HighlightAttachPanel(bool _hilight)
        {
            if (mAttachPanel != null)
            {
                // RequireRender forces a redraw so the colour change shows immediately during the
                // drag.
                mAttachPanel.ContentColour = _hilight ? DragColour : Colour.White;
                mAttachPanel.RequireRender = true;
            }
        }

        /// <summary>
        /// Adds one row per path. If a row for the same path is already in the stack, the new
        /// gadget is dropped and the existing one is passed to AddChildGadget instead. Afterwards
        /// the list panel is shown only while the stack has any rows.
        /// </summary>
        private void AddAttachedFiles(IEnumerable<string> _fileNames)
        {
            foreach (var file in _fileNames)
            {
                FileItemGadget g = new FileItemGadget(file);
                // Removing the last row hides the file panel again.
                g.mDeleteButton.OnButtonClick.DoEveryTime(delegate ()
                {
                    g.RemoveFromParent();
                    mFileItemPanel.RequestDisabled = (mFileItemStack.StackedGadgets.Count() <= 0);
                });

                // Don't add duplicates
                var existingGadget = mFileItemStack.StackedGadgets.Where(_g => _g is FileItemGadget)
                    .Select(_g => (FileItemGadget)_g).Where(_g => _g.FilePath == file).FirstOrDefault();
                if (existingGadget != null)
                {
                    g = existingGadget;
                }

                mFileItemStack.AddChildGadget(g);
            }
            mFileItemPanel.RequestDisabled = (mFileItemStack.StackedGadgets.Count() <= 0);
        }

        private void BrowseForAttachedFiles()
        {
            // Multi-selection is allowed; the result arrives as a List<string>, and a cancelled or
            // empty selection adds nothing.
            var dialog = FileAPI.FileSystem.OpenFileDialog();
            dialog.MultiSelect = true;

            dialog.ShowDialog(
                delegate (object result, object userdata)
                {
                    var fileList = result as List<string>;
                    if (fileList == null || !fileList.Any())
                    {
                        return;
                    }
                    AddAttachedFiles(fileList);
                },
                (error, message, udata) =>
            {
            });
        }


        /// <summary>
        /// Deactivates every gadget under the include-project stack, including ones already
        /// deactivated, when no project is open or this is a crash report. It returns early once
        /// the form is gone, because the project events can still fire then.
        /// </summary>
        private void UpdateIncludeProjectCheckbox()
        {
            if (m_window == null)
                return;

            bool haveProj = (ProjectInfo.Current != null);
            // can never include a project in crash reports
            if (IsCrashReport)
                haveProj = false;

            mIncludeProjStack.TraverseGadgets((_g) =>
            {
                _g.Deactivated = !haveProj;
                return true;
            }, /*traverseDeactivated*/ true);
        }

        private void UpdateEnableSubmit()
        {
            // These flags decide both whether Submit is enabled and which labels are styled as
            // errors.
            bool descTextFilled = !string.IsNullOrEmpty(mDescTextbox.Text);
            bool titleTextFilled = !string.IsNullOrEmpty(mTitleTextbox.Text);
            bool catComboFilled = mCategoryCombo.SelectionListBox.GadgetSelections.Any();
            bool visComboFilled = mIssueVisCombo.SelectionListBox.GadgetSelections.Any();
            bool isManualCategory = mCategoryCombo.ValueToString() == kCategory_ManualBug;
            bool manualUrlFilled = !string.IsNullOrEmpty(mManualURLTextbox.Text);

            // workaround because layout doesn't propagate to child gadgets properly
            mManualURLPanel.RequestDisabled = !isManualCategory;

            // The description placeholder changes to the manual-issue prompt while the
            // documentation category is selected.
            mDescTextbox.DefaultLocalisation = isManualCategory
                ? "BugReport_ManualDescText"
                : "BugReport_DescriptionText";

            // Title, description, category and visibility are always required, and the URL only
            // for the documentation category. For example, with all four filled but the
            // documentation category chosen and the URL empty, allFilled is false and Submit stays
            // deactivated.
            bool allFilled = (descTextFilled && titleTextFilled && catComboFilled && visComboFilled) &&
                (!isManualCategory || manualUrlFilled);
            // The warning label is visible exactly while something is missing.
            mWarningLabel.RequestDisabled = allFilled;
            mBtnSubmit.Deactivated = !allFilled;

            // Each missing field's label gets the error style; the description panel gets it too,
            // and a zero-alpha style once text is entered.
            mDescLabel.StyleName = descTextFilled ? "label_reactivated" : "label_error";
            mDescPanel.StyleName = descTextFilled ? "br_zeroalpha" : "label_error";
            mTitleLabel.StyleName = titleTextFilled ? "label_reactivated" : "label_error";
            mCategoryLabel.StyleName = catComboFilled ? "label_reactivated" : "label_error";
            mIssueVisLabel.StyleName = visComboFilled ? "label_reactivated" : "label_error";
            mManualURLLabel.StyleName = manualUrlFilled ? "label_reactivated" : "label_error";
        }

        /// <summary>
        /// Ends the module. It unhooks the project events, clears the static instance and current
        /// windows, and disposes the cancellation source. It detaches the uploader callbacks and
        /// drops the upload gadgets, which the pending OnPostInput callbacks null-check. It also
        /// destroys any confirm dialog, deletes a crash dump and deactivates the module.
        /// </summary>
        private void Shutdown()
        {
            IDE.OnProjectLoaded.Remove(UpdateIncludeProjectCheckbox);
            IDE.OnProjectClosed.Remove(UpdateIncludeProjectCheckbox);

            ms_instance = null;
            m_currentWindow = null;
            m_window = null;

            if (mCTS != null)
            {
                mCTS.Dispose();
            }
            if (mUploader != null)
            {
                mUploader.UploadProgressCB = null;
                mUploader.UploadStartedCB = null;
                mUploader.UploadCompleteCB = null;
            }
            mProgressBar = null;
            mUploadingLabel = null;
            mCancelUploadBtn = null;

            m_confirmDialog?.Destroy();

            // cleanup dump file
            {
                // Only crash reports have a dump file; it is deleted whether the report succeeded
                // or not.
                var dumpFile = mCrashReportParams?.dumpFile;
                if (!string.IsNullOrEmpty(dumpFile))
                {
                    FileSystem.DeleteFile(dumpFile);
                }
            }

            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Lists the full paths of the attached-file rows in stack order; SavedReport.AttachedFiles
        /// is built from this.
        /// </summary>
        private List<string> AttachedFilePaths => mFileItemStack.StackedGadgets.Where(_g => _g is FileItemGadget)
                    .Select(_g => ((FileItemGadget)_g).FilePath).ToList();

        #endregion

        #region FileItem
        /// <summary>
        /// One attached-file row: a grid with a label filling the remaining width and a 16-pixel
        /// column for the close button, in a fixed 20-pixel-high row. The label shows only the file
        /// name, while FilePath keeps the full path used for duplicate checks and for the saved
        /// report.
        /// </summary>
        private class FileItemGadget : Grid
        {
            public Label mLabel;
            public Button mDeleteButton;
            public string FilePath;
            public FileItemGadget(string _filePath)
            {
                FilePath = _filePath;
                GridColumnLayout = new GridLayout[]{
                    new GridLayout(1, eGridLayoutMode.RemainderProportion, false),
                    new GridLayout(16, eGridLayoutMode.Pixel, true) };
                Height = new GUIAlignmentInput(20, eGUIAlignmentMode.Pixel, /*fixedalign*/ true);
                mLabel = new Label() { Left = new GUIAlignmentInput(0), };
                string filename = RalvoVel.GetFileName(_filePath);
                mLabel.Caption = filename;
                AddChildGadget(mLabel, 0, 0, 1, 1);

                mDeleteButton = new CloseButton()
                {
                    Right = new GUIAlignmentInput(0),
                };
                AddChildGadget(mDeleteButton, 0, 1, 1, 1);
            }
        }

        #endregion

        #region CompleteDialogs

        /// <summary>
        /// Opens the output panel and writes the localised message there; this is the only progress
        /// feedback during packaging and sending.
        /// </summary>
        private void ShowProgressMessage(string _locMsg)
        {
            Command.execute("open_output_panel");
            StudioConsole.WriteLine(Language.GetString(_locMsg));
        }

        /// <summary>
        /// Switches to the error window. It records a failed-send analytic, destroys the current
        /// window and shows the error text in the crash or normal layout. Destroying the error
        /// window ends the module.
        /// </summary>
        private void ShowErrorDialog(string _errorMsg)
        {
            State = eState.Error;

            // Must run before any clearing of ms_savedReport, because the analytic reads the
            // snapshot.
            SendReportAnalytic(false);

            m_currentWindow?.Destroy();
            m_currentWindow = null;

            var layoutName = IsCrashReport
                ? "BugReport_ErrorDialog_Crash"
                : "BugReport_ErrorDialog";

            var layout = WindowInterface.CreateLayout(layoutName);
            Window win = layout[0] as Window;

            Label errorLabel = win.FindGadget<Label>("label_errormsg");
            Button closeBtn = win.FindGadget<Button>("btn_close");

            errorLabel.Caption = _errorMsg;

            closeBtn.OnButtonClick.DoEveryTime(delegate ()
            {
                win.Destroy();
            });

            // Whether closed by its button or otherwise, destroying the error window always shuts
            // the module down.
            win.OnDestroyed.DoEveryTime(delegate (GUIBase _g)
            {
                Shutdown();
            });

            m_currentWindow = win;

            WindowInterface.AddWindow(win);
            WindowInterface.SetFocus(win, true);

            // Crash drafts are discarded, whereas a normal report's snapshot stays pending so
            // Dispose writes it and the next form can restore it.
            if (IsCrashReport)
            {
                ms_savedReport = null;
                DeleteSavedReport();
            }
        }

        /// <summary>
        /// Analytic event to track how often people send bug reports and what IDE they're using
        /// </summary>
        /// <param name="_success"></param>
        private void SendReportAnalytic(bool _success, string _issueNum = null)
        {
            // Builds a flat name/value list for the "bug_report_send" event from the pending
            // snapshot, which must be non-null here. The issue number is appended only on success,
            // for example "issue_num", "42".
            SavedReport report = ms_savedReport;

            // Convert back to English to keep analytics data consistent
            string cat = null;
            if (!string.IsNullOrEmpty(report.CategoryID))
            {
                // The category is stored as a localisation key; looking it up in the English table
                // keeps analytics the same across UI languages. A missing category or translation
                // becomes an empty string.
                cat = Language.GetExactString("English", report.CategoryID);
            }

            if (cat == null)
            {
                cat = string.Empty;
            }

            List<string> analyticParams = new List<string>()
            {
                "success", _success.ToString(),
                "project_included", report.IncludeProject.ToString(),
                "private", report.IsPrivate().ToString(),
                "attached_file_count", report.AttachedFiles.Count.ToString(),
                "category", cat,
            };

            if (_success)
            {
                analyticParams.Add("issue_num");
                analyticParams.Add(_issueNum);
            }
            IDE.Analytics_Send("bug_report_send", analyticParams.ToArray());
        }

        /// <summary>
        /// Switches to the success window. It sends the analytic, clears the pending draft, shows
        /// the issue number and link, and starts the zip upload when the server returned an upload
        /// URL. Destroying the window ends the module.
        /// </summary>
        private void ShowSuccessDialog(ServerResponse _r)
        {
            State = eState.Success;

            m_currentWindow?.Destroy();
            m_currentWindow = null;

            bool privateReport = (ms_savedReport.IsPrivate());

            var issueNumStr = _r.github.issue.number;
            var issueLink = _r.github.issue.url;

            // Sent before ms_savedReport is cleared, since the analytic reads it.
            SendReportAnalytic(true, issueNumStr);

            // A filed report leaves nothing for Dispose to write, and the draft file is removed.
            ms_savedReport = null;
            DeleteSavedReport();

            var layout = WindowInterface.CreateLayout("BugReport_SuccessDialog2");
            Window win = layout[0] as Window;

            Label issueNum = win.FindGadget<Label>("issue_label");
            Label linkLabel = win.FindGadget<Label>("link_label");
            Button closeBtn = win.FindGadget<Button>("btn_close");
            mCancelUploadBtn = win.FindGadget<Button>("btn_cancel_upload");
            mUploadingLabel = win.FindGadget<Label>("upload_label");
            mProgressBar = win.FindGadget<ProgressBar>("progress_bar");
            // For example, issue number "42" gives "(#42)"; the uploader uses the same string in
            // its console and failure messages.
            string issueLabel = "(#" + issueNumStr + ")";
            issueNum.Caption = issueLabel;

            if (!string.IsNullOrEmpty(issueLink))
            {
                // The issue URL becomes the link label's argument; without a URL the label is
                // hidden.
                linkLabel.LocalisationArguments = new string[] { issueLink };
            }
            else
            {
                linkLabel.RequestDisabled = true;
            }

            // Created whether or not an upload starts, because the cancel-upload handler below
            // uses it unconditionally.
            mCTS = new CancellationTokenSource();
            var uploadURl = _r.upload_url;
            // With no upload URL there is no uploader, and the report stands without the zip.
            if (!string.IsNullOrEmpty(uploadURl))
            {
                mUploader = new BugReportUploader(uploadURl, mZipDestPath, issueLabel, issueLink);
                // Upload callbacks can run off the window manager's loop; the progress tracker
                // calls them from its own task. So each defers gadget changes to OnPostInput and
                // null-checks them, because Shutdown nulls these fields. For example, progress 37
                // becomes 0.37 on the bar.
                mUploader.UploadProgressCB = (int _progressPC) =>
                {
                    WindowManager.OnPostInput.DoOnce(() =>
                    {
                        if (mProgressBar != null)
                            mProgressBar.ProgressValue = (float)(_progressPC * 0.01f);
                    });
                };
                mUploader.UploadStartedCB = () =>
                {
                    WindowManager.OnPostInput.DoOnce(() =>
                    {
                        if (mUploadingLabel != null)
                            mUploadingLabel.LocalisationCaption = "BugReport_UploadingLabel";
                        if (mCancelUploadBtn != null)
                            mCancelUploadBtn.Deactivated = false;
                    });
                };
                mUploader.UploadCompleteCB = (bool _success) =>
                {
                    WindowManager.OnPostInput.DoOnce(() =>
                    {
                        if (mUploadingLabel != null)
                            mUploadingLabel.LocalisationCaption = _success ? "BugReport_UploadComplete" : "BugReport_UploadFailed";
                        if (mCancelUploadBtn != null)
                            mCancelUploadBtn.Deactivated = true;
                    });
                };
                // DoUploadBugReport is async void, so this call returns at its first await and the
                // dialog setup below carries on.
                mUploader.DoUploadBugReport(mCTS.Token);
            }

            // Fires at most once: it cancels the shared token, shows the cancelled caption, and
            // deactivates the button and hides the bar.
            mCancelUploadBtn.OnButtonClick.DoOnce(delegate ()
            {
                mCTS.Cancel();
                mUploadingLabel.LocalisationCaption = "BugReport_UploadCancelled";
                mCancelUploadBtn.Deactivated = true;
                mProgressBar.RequestDisabled = true;
            });

            closeBtn.OnButtonClick.DoEveryTime(delegate ()
            {
                win.Close();
            });

            win.OnDestroyed.DoEveryTime(delegate (GUIBase _g)
            {
                Shutdown();
            });

            m_currentWindow = win;

            WindowInterface.AddWindow(win);
            WindowInterface.SetFocus(win, true);
        }

        #endregion Dialogs

        #region Submit

        /// <summary>
        /// Snapshots the form first. For a runtime category with a project open but not included,
        /// it asks whether to include it; otherwise it submits straight away.
        /// </summary>
        private void SubmitReportClick()
        {
            MakeSavedReport();

            if (!ms_savedReport.IncludeProject && IsRuntimeCategory(ms_savedReport.CategoryID) &&
                ProjectInfo.Current != null)
            {
                ShowRequestProjectDialog();
            }
            else
            {
                DoSubmitReport();
            }
        }

        /// <summary>
        /// Sets Submitting before destroying the form so the form's destroy handler does not shut
        /// down. It then stages logs, metadata, console output and the report JSON in a fresh temp
        /// folder and copies the attachments. When requested, it adds a zipped project before
        /// handing over to PackageReport.
        /// </summary>
        private void DoSubmitReport()
        {
            State = eState.Submitting;

            m_window.Destroy();
            m_currentWindow = null;

            ShowProgressMessage("BugReport_Creating");

            // Everything under mTempDir ends up inside the report zip.
            mTempDir = MakeTempDir();

            // ${appdata}/Local/GameMakerStudio2/2.m.n.x/sessions/<sessionId>/ui.log
            CrashReporter.SaveUILog(mTempDir, "ui.log");
            CrashReporter.SaveMetaJson(mTempDir);       // ${mainoptions}/meta.json
            CrashReporter.SaveUMJson(mTempDir);       // ${mainoptions}/bna/general.json
            CrashReporter.SavePlist(mTempDir);

            // Save "Toolchain" console text here (error messages, etc)
            string consoleText = Command.execute("get_output_panel_text") as string;
            // Console output is only saved when it has non-whitespace text; wait() blocks until
            // the file is written.
            if (!string.IsNullOrWhiteSpace(consoleText))
            {
                FileSystem.WriteText(RalvoVel.Combine(mTempDir, "output.txt"), consoleText, eFileMode.Create).wait();
            }

            string jsonPath = RalvoVel.Combine(mTempDir, "bugreport.json");
            // The whole snapshot, attachment paths included, goes into the package as
            // bugreport.json.
            string serializedData = JsonConvert.SerializeObject(ms_savedReport, Formatting.Indented);
            FileSystem.WriteText(jsonPath, serializedData, eFileMode.Create).wait();

            CopyAttachedFiles(delegate ()
            {
                // Only submit project if requested and current project is open
                void submitProject()
                {
                    // The project copy is written to a separate temp folder, and only the
                    // resulting .yyz lands in mTempDir.
                    string yyzTempDir = MakeTempDir();
                    ZipProject(yyzTempDir, (_error) =>
                    {
                        // cleanupTemp dir that made the yyz
                        FileSystem.DeleteDirectory(yyzTempDir, null, null, 0, null);
                        if (_error != null)
                        {
                            Log.WriteLine(eLog.Critical, "BugReport:ZipProject failed with error: {0}", _error);
                        }
                        PackageReport();
                    });
                }

                // Rechecks that a project is still open, since it may have closed while the
                // confirm dialog was up.
                if (ms_savedReport.IncludeProject && ProjectInfo.Current != null)
                {
                    submitProject();
                }
                else
                {
                    PackageReport();
                }
            });
        }

        /// <summary>
        /// Asks whether to include the open project. Yes and No both set the flag and submit; any
        /// other result returns focus to the form, which stays open. Any earlier dialog is
        /// destroyed first so only one exists.
        /// </summary>
        private void ShowRequestProjectDialog()
        {
            m_confirmDialog?.Destroy();

            var confirmDialog = ConfirmDialog.ShowDialog("BugReport_RequestProjDialog", (_result) =>
            {
                if (_result == ConfirmDialog.eResult.Yes)
                {
                    ms_savedReport.IncludeProject = true;
                    DoSubmitReport();
                }
                else if (_result == ConfirmDialog.eResult.No)
                {
                    ms_savedReport.IncludeProject = false;
                    DoSubmitReport();
                }
                else
                {
                    if (m_window != null)
                        WindowInterface.SetFocus(m_window, true);
                }

            }, "BugRep_ReqProj_Message", "BugRep_ReqProject_Title");

            // ShowDialog may return null; the tooltips and destroy handler are attached only when
            // a dialog was created.
            if (confirmDialog != null)
            {
                confirmDialog.StyleName = "br_projreq_dialog";
                confirmDialog.ButtonTipMessage_Yes = "BugRep_ReqProj_TT_Yes";
                confirmDialog.ButtonTipMessage_No = "BugRep_ReqProj_TT_No";
                confirmDialog.ButtonTipMessage_Cancel = "BugRep_ReqProj_TT_Cancel";
            }
            m_confirmDialog = confirmDialog;

            if (m_confirmDialog != null)
            {
                m_confirmDialog.OnDestroyed.DoEveryTime((_g) =>
                {
                    // Cleared only if this dialog is still the current one, so destroying an older
                    // dialog does not drop the reference to a newer one.
                    if (_g == m_confirmDialog)
                        m_confirmDialog = null;
                });
            }
        }

        /// <summary>
        /// For creating a crash report, we need to have files and written meta-info available so we can package them.
        /// The temp directory may be on a different drive to the attached files, so we need to copy them.
        /// There's no FileCopyTask in CoreResources, but there may be at embedded level, and we don't want
        /// to introduce more build-time dependencies here.
        /// </summary>
        private void CopyAttachedFiles(Action _onComplete)
        {
            // Attachments go to an AttachedFiles subfolder under their bare file names, and a
            // crash dump goes to the temp root.
            var tempAttachDir = RalvoVel.Combine(mTempDir, "AttachedFiles");
            YRR.FileIO.CreateFolder(tempAttachDir);

            var filePairs = new List<KeyValuePair<string, string>>();
            foreach (var attachFile in ms_savedReport.AttachedFiles)
            {
                var attachFilename = RalvoVel.GetFileName(attachFile);
                var newPath = RalvoVel.Combine(tempAttachDir, attachFilename);
                filePairs.Add(new KeyValuePair<string, string>(attachFile, newPath));
            }

            if (IsCrashReport && mCrashReportParams.dumpFile != null)
            {
                var dumpFilename = RalvoVel.GetFileName(mCrashReportParams.dumpFile);
                var newPath = RalvoVel.Combine(mTempDir, dumpFilename);
                filePairs.Add(new KeyValuePair<string, string>(mCrashReportParams.dumpFile, newPath));
            }

            // With nothing to copy, the continuation runs synchronously right here.
            var fileCount = filePairs.Count;
            if (fileCount == 0)
            {
                _onComplete();
                return;
            }

            foreach (var pair in filePairs)
            {
                var src = pair.Key;
                var dest = pair.Value;
                FileSystem.CopyFile(src, dest, (_r, _ud) =>
                {
                    // Success and error callbacks both count down, so a failed copy still lets
                    // packaging go ahead. For example, two attachments plus a dump start the count
                    // at 3, and _onComplete runs on the third callback of either kind.
                    if (--fileCount <= 0)
                    {
                        _onComplete();
                    }
                },
                (_r, _message, _ud) =>
                {
                    if (--fileCount <= 0)
                    {
                        _onComplete();
                    }
                });
            }
        }

        /// <summary>
        /// Compresses mTempDir into bugReport.zip inside another new temp folder, outside the
        /// folder being compressed. The staging folder is deleted whatever the outcome, then the
        /// report is sent or the error dialog shown.
        /// </summary>
        private void PackageReport()
        {
            ShowProgressMessage("BugReport_ZippingReport");
            string zipDest = RalvoVel.Combine(MakeTempDir(), "bugReport.zip");

            mZipDestPath = zipDest;

            DoCompression(zipDest, mTempDir, delegate (string _error)
            {
                FileSystem.DeleteDirectory(mTempDir, null, null, 0, null);
                mTempDir = null;

                if (_error == null)
                {
                    DoSendReport();
                }
                else
                {
                    ShowErrorDialog(_error);
                }
            });
        }

        /// <summary>
        /// Posts the report and routes the reply. Any issue in the response means success. A GitHub
        /// "unauthorized"/"BadCredentialsError" error opens the re-authentication window. Otherwise
        /// the error text is taken first from detailedErrors, then from the GitHub code and
        /// message, and last from the transport exception.
        /// </summary>
        private void DoSendReport(bool _isretry = false)
        {
            ShowProgressMessage("BugReport_SendingReport");

            SendReport(delegate (ServerResponse _r, string _errorMsg)
            {
                if (_r?.github?.issue != null)
                {
                    ShowSuccessDialog(_r);
                }
                else
                {
                    var githubError = _r?.github?.error;
                    if (githubError != null)
                    {
                        if (githubError.code == "unauthorized" && githubError.message == "BadCredentialsError")
                        {
                            ShowReAuthDialog();
                            return;
                        }
                        // For example, a code of "x" with message "y" gives "x - y", unless
                        // ParseResponse also found detailed errors, which replace it.
                        _errorMsg = githubError.code + " - " + githubError.message;
                    }
                    var detailedErrors = _r?.detailedErrors;
                    if (detailedErrors != null)
                    {
                        _errorMsg = detailedErrors;
                    }
                    ShowErrorDialog(_errorMsg);
                }
            });
        }

        /// <summary>
        /// Offers to resend after GitHub rejected the credentials. Send reuses the same snapshot
        /// and the zip already built at mZipDestPath, and does not repackage.
        /// </summary>
        private void ShowReAuthDialog()
        {
            m_currentWindow?.Destroy();
            m_currentWindow = null;

            var layout = WindowInterface.CreateLayout("BugReport_GithubAuthErrorDialog");
            Window win = layout[0] as Window;

            Button sendBtn = win.FindGadget<Button>("btn_send");

            var loginLabel = win.FindGadget<Label>("auth_label");
            loginLabel.LocalisationArguments = new string[] { MacroExpansion.Expand("${accountsURI}") };

            // The success or error window that follows a resend destroys this window as
            // m_currentWindow; the flag keeps that destroy from shutting the module down.
            bool resending = false;
            sendBtn.OnButtonClick.DoEveryTime(delegate ()
            {
                resending = true;
                DoSendReport(true);
            });

            win.OnDestroyed.DoEveryTime(delegate (GUIBase _g)
            {
                // Once the report is being sent again, the result dialog that follows owns the shutdown.
                if (!resending)
                    Shutdown();
            });

            m_currentWindow = win;

            WindowInterface.AddWindow(win);
            WindowInterface.SetFocus(win, true);
        }

        #endregion Submit

        /// <summary>
        /// Copies current project to temp directory then packages it up as a YYZ
        /// </summary>
        private void ZipProject(string _yyzTempDir, Action<string> _onComplete)
        {
            // Saves the open project incrementally, then runs "save_project" to write a copy into
            // the staging folder. Once OnProjectSaved fires, it clears Exporting and compresses
            // that folder into a .yyz in mTempDir. For example, project "Demo" gives
            // <staging>/Demo.yyp and <mTempDir>/Demo.yyz.
            ShowProgressMessage("BugReport_ZippingProject");
            // need to copy project file to temp directory to create yyz file inside
            string tempProjectPath = RalvoVel.Combine(_yyzTempDir, RalvoVel.GetFileNameWithoutExtension(ProjectInfo.Current.name) + ".yyp");
            var currentPath = ProjectInfo.Current.pathToYYP;

            string destinationYYZ = RalvoVel.Combine(mTempDir, RalvoVel.GetFileNameWithoutExtension(tempProjectPath) + ".yyz");

            Exporting = true;

            IDE.SaveProjectIncremental((_success) =>
            {
                // Registered before the save command runs, so the handler is in place whenever the
                // save event fires, and it fires only once.
                IDE.OnProjectSaved.DoOnce((a, _e) =>
                {
                    Exporting = false;
                    // zip temp project
                    DoCompression(destinationYYZ, RalvoVel.GetDirectoryName(tempProjectPath), _onComplete);
                });

                IDE.BlockInput();
                Command.execute("save_project", tempProjectPath, currentPath, false);
            });
        }

        /// <summary>
        /// Returns root path of the temp directory that was made
        /// </summary>
        private string MakeTempDir()
        {
            // Picks a random numeric folder under ${temp_directory}, for example <temp>/12345, and
            // keeps drawing new numbers until DirectoryExists reports DirectoryNotFound, so an
            // existing folder is never reused. The folder is then created synchronously.
            Random r = new Random();
            string tempDirRoot = FileSystem.PlatformSafePath(Core.Utils.MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", r.Next().ToString())));

            while (FileError.DirectoryNotFound != FileSystem.DirectoryExists(tempDirRoot).wait())
            {
                tempDirRoot = FileSystem.PlatformSafePath(Core.Utils.MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", r.Next().ToString())));
            }

            FileSystem.CreateDirectory(tempDirRoot).wait();
            return tempDirRoot;
        }

        private void SendReport(Action<ServerResponse, string> _result)
        {
            // The whole request runs on a separate task, so the blocking HttpWebRequest calls
            // don't stall the UI. The result is delivered through OnPostInput as (response,
            // error), and either part may be null.
            Task t = new Task(delegate ()
            {
                string jsonString = null;
                string errorMessage = null;

                ServerResponse responseObj = null;

                HttpWebRequest httpWebRequest = HttpUtil.CreateWebRequest(MacroExpansion.Expand(MacroExpansion.Expand("${gm_io_api}/api/github/issues"))) as HttpWebRequest;
                httpWebRequest.Method = "POST";
                String AccessToken = IDE.CurrentUser.AccessToken;
                // Without an access token, as for anonymous and crash reports sent while signed
                // out, the request goes out without an Authorization header.
                if (!string.IsNullOrEmpty(AccessToken))
                {
                    httpWebRequest.Headers.Add("Authorization", "Bearer " + AccessToken);
                }
                httpWebRequest.ContentType = "application/json";

                // The category key becomes an API tag through BugCatToTag; the manual URL is
                // forwarded only for the documentation category, even if the field holds text from
                // an earlier selection.
                var apiTag = BugCatToTag(ms_savedReport.CategoryID);
                string manualUrl = null;
                if (ms_savedReport.CategoryID == kCategory_ManualBug)
                {
                    manualUrl = ms_savedReport.ManualURL;
                }

                var postBody = new PostData(ms_savedReport.Title, ms_savedReport.Description, ms_savedReport.Steps,
                    ms_savedReport.IsPrivate(), apiTag, manualUrl, ms_savedReport.IncludeProject, IsCrashReport);

                var serializedData = JsonConvert.SerializeObject(postBody);
                byte[] data = Encoding.UTF8.GetBytes(serializedData);

                if (HttpUtil.ms_logging)
                    HttpUtil.LogWebRequest(httpWebRequest, data);

                Stream outputStream = null;
                try
                {
                    using (outputStream = httpWebRequest.GetRequestStream())
                    {
                        outputStream.Write(data, 0, data.Length);
                    }

                    using (WebResponse response = httpWebRequest.GetResponse())
                    {
                        if (response != null)
                        {
                            using (StreamReader stream = new StreamReader(response.GetResponseStream()))
                            {
                                jsonString = stream.ReadToEnd();
                                responseObj = ParseResponse(jsonString);

                                if (HttpUtil.ms_logging)
                                    HttpUtil.LogHttpResponse((HttpWebResponse)response, jsonString);
                            }
                        }
                    }
                }
                catch (WebException e)
                {
                    Log.WriteLine(eLog.Critical,  "BugReport:SendReport WebException: {0}", e.ToString());
                    errorMessage = e.Message;

                    // Error statuses arrive as WebException; the server's body is still parsed so
                    // DoSendReport can read GitHub error codes from it.
                    if (e.Response != null)
                    {
                        string responseMsg = null;
                        using (var responseStream = e.Response.GetResponseStream())
                        {
                            using (StreamReader streamRedr = new StreamReader(responseStream))
                            {
                                responseMsg = streamRedr.ReadToEnd();

                                if (!string.IsNullOrEmpty(responseMsg))
                                {
                                    responseObj = ParseResponse(responseMsg);
                                }
                            }
                        }
                        HttpUtil.LogHttpResponse((HttpWebResponse)e.Response, responseMsg);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical,  "BugReport:SendReport Exception: {0}", e.ToString());
                    errorMessage = e.Message;
                }
                WindowManager.OnPostInput.DoOnce(() =>
                {
                    _result(responseObj, errorMessage);
                });
            });
            t.Start();
        }

        /// <summary>
        /// For debugging UI behavior
        /// </summary>
        private void SendTestReport(Action<ServerResponse, string> _result)
        {
            // Calls back synchronously with the parsed canned response, so the result routing in
            // DoSendReport can be exercised without a network request.
            var jsonString = MakeTestResponse();
            string errorMessage = null;
            var responseObj = ParseResponse(jsonString);
            _result(responseObj, errorMessage);
        }

        /// <summary>
        /// Builds a canned reply whose github section holds only an
        /// unauthorized/BadCredentialsError error and no issue, which DoSendReport routes to
        /// ShowReAuthDialog.
        /// </summary>
        private static string MakeTestResponse()
        {
            var privateReport = ms_savedReport.IsPrivate();

            var response = new
            {
                upload_url = @"https://uploads.example/_00000000-0000-0000-0000-000000000000.zip?x-amz-acl=public-read&X-Amz-Algorithm=AWS4-HMAC-SHA256&X-Amz-Credential=<ACCESS_KEY_ID>%2F20230724%2Fus-east-1%2Fs3%2Faws4_request&X-Amz-Date=20230724T123940Z&X-Amz-Expires=900&X-Amz-SignedHeaders=content-type%3Bhost&X-Amz-Signature=<SIGNATURE>",
                download_url = @"https://uploads.example/_00000000-0000-0000-0000-000000000000.zip",
                github = new
                {
                    error = new
                    {
                        code = "unauthorized",
                        message = "BadCredentialsError",
                    },
                },
            };
            // Converted through JObject to JSON text so it goes through the same ParseResponse
            // path as a real reply.
            var jobj = JObject.FromObject(response);

            return jobj.ToString();
        }

        /// <summary>
        /// Returns null for empty input or unparseable JSON (the latter is logged). When
        /// github.error.details is present it is parsed as a second JSON document, and its error
        /// messages are joined with newlines into detailedErrors. For example, two entries "a" and
        /// "b" give "a\nb".
        /// </summary>
        private ServerResponse ParseResponse(string _json)
        {
            if (string.IsNullOrEmpty(_json))
            {
                return null;
            }

            ServerResponse responseObj = null;
            try
            {
                responseObj = JsonConvert.DeserializeObject<ServerResponse>(_json);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "BugReport:Error parsing response:'{0}' :{1}", _json, e.Message);
            }

            // "Validation Failed" details arrive as a raw json string
            var details = responseObj?.github?.error?.details;
            if (details != null)
            {
                try
                {
                    var errorDetails = JsonConvert.DeserializeObject<ErrorDetails>(details);
                    var messages = errorDetails?.errors?.Select(_err => _err.message);
                    if (messages != null && messages.Any())
                    {
                        responseObj.detailedErrors = string.Join("\n", messages);
                    }
                }
                catch (Exception)
                {
                }
            }
            return responseObj;
        }

        /// <summary>
        /// Mirrors the API's JSON reply; the lower-case property names match the response keys.
        /// detailedErrors is filled by ParseResponse from the nested details string.
        /// </summary>
        private class ServerResponse
        {
            public class Error
            {
                public string code { get; set; }
                public string message { get; set; }
                public string details { get; set; }
            }

            public class Issue
            {
                /// <summary>
                /// Kept as a string; it is shown as "(#number)" and sent in the analytic unchanged.
                /// </summary>
                public string number { get; set; }
                public string url { get; set; }
                public string type { get; set; }
                public string user { get; set; }
            }
            public class Github
            {
                public Issue issue { get; set; }
                public Error error { get; set; }
            }

            public string upload_url { get; set; }
            public string download_url { get; set; }
            public Github github { get; set; }

            public string detailedErrors;
        }

        /// <summary>
        /// The middleware source provides the "Validation Failed" cases as a raw string
        /// rather than a json element, so we have to deseriaze that separately when we have it.
        /// </summary>
        public class ErrorDetails
        {
            private string message { get; set; }
            /// <summary>
            /// Only the message of each entry is read, by ParseResponse.
            /// </summary>
            public ErrorEntry[] errors { get; set; }

            public class ErrorEntry
            {
                public string message { get; set; }
            }
        }

        #region UploadBugReport

        /// <summary>
        /// Uploads a file via http .PUT
        /// </summary>
        private class BugReportUploader
        {
            /// <summary>
            /// Set by ShowSuccessDialog and nulled by Shutdown; every call site uses ?.Invoke so a
            /// detached uploader runs without UI.
            /// </summary>
            public System.Action UploadStartedCB;
            public System.Action<bool> UploadCompleteCB;
            public System.Action<int> UploadProgressCB;
            /// <summary>
            /// A single static client shared by every uploader; a PUT still running after 20
            /// minutes fails with a timeout and counts as a failed upload.
            /// </summary>
            private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };

            private string uploadURL;
            private string zipFile;
            private string strIssue;
            private string issueLink;
            private DateTime maxTime;       // don't allow retry loop to continue past this time
            /// <summary>
            /// When true, UploadBugReport skips the network and fakes 100 progress steps of 50 ms
            /// each before throwing, to exercise the failure dialog.
            /// </summary>
            private static bool s_testUploadFail = false;

            public BugReportUploader(string _uploadURL, string _zipPath, string _strIssue, string _linkUrl)
            {
                // Fixed once per uploader, so all retries share one window; an uploader created at
                // 10:00 offers retry only for failures reported before 10:15.
                maxTime = DateTime.Now + TimeSpan.FromMinutes(15);
                uploadURL = _uploadURL;
                zipFile = _zipPath;
                strIssue = _strIssue;
                issueLink = _linkUrl;
                return;
            }

            /// <summary>
            /// Runs one upload attempt. After a cancellation it stops silently. Otherwise it
            /// reports the result on OnPostInput and, on failure, shows the failure dialog with a
            /// retry that calls this method again with the same token, until maxTime has passed.
            /// </summary>
            public async void DoUploadBugReport(CancellationToken _cancelToken)
            {
                UploadStartedCB?.Invoke();

                bool success = await UploadBugReport(_cancelToken);
                // A cancelled upload gets no completion callback and no failure dialog; the cancel
                // handler has already updated the UI.
                if (_cancelToken.IsCancellationRequested)
                    return;

                // Need to dispatch dialogs but don't want to block progress bar so do post-input
                WindowManager.OnPostInput.DoOnce(() =>
                {
                    UploadCompleteCB?.Invoke(success);
                    if (!success)
                    {
                        // Curfew
                        if (DateTime.Now > maxTime)
                        {
                            // Past the deadline the dialog offers no retry, only the manual
                            // options.
                            ShowUploadFailDialog(null);
                        }
                        else
                        {
                            ShowUploadFailDialog(() =>
                            {
                                DoUploadBugReport(_cancelToken);
                            });
                        }
                    }
                });
            }

            /// <summary>
            /// PUTs the zip to the upload URL while a background tracker reports how far the file
            /// stream has been read. Exceptions, including cancellation, are caught and turn into
            /// false. A non-success status keeps the response body as the error text, and the
            /// outcome goes to the output panel.
            /// </summary>
            private async Task<bool> UploadBugReport(CancellationToken _cancelToken)
            {
                string outMsg = string.Empty;
                string errorMsg = null;
                bool success = false;

                var uploadingText = Language.GetString("BugReport_Uploading");

                UploadProgressCB?.Invoke(0);
                StudioConsole.WriteLine(uploadingText);

                // This local is captured by the lambda below and passed to progressTracker by ref,
                // so the finally block's false reaches the tracker loop and ends it.
                bool keepTracking = true;

                FileStream fs = null;

                try
                {
                    if (s_testUploadFail)
                    {
                        for (int i = 0; i < 100; i++)
                        {
                            await Task.Delay(50);
                            UploadProgressCB?.Invoke(i + 1);
                            _cancelToken.ThrowIfCancellationRequested();
                        }

                        throw new Exception("TEST upload fail message");
                    }
                    else
                    {
                        string responseString = string.Empty;

                        fs = File.OpenRead(zipFile);

                        var content = new StreamContent(fs);
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");

                        // Started before the PUT so it polls the stream position while HttpClient
                        // reads the file.
                        new Task(() => progressTracker(fs, ref keepTracking)).Start();

                        // SendAsync() means we can use cancellation token
                        var response = await httpClient.PutAsync(uploadURL, content, _cancelToken);
                        success = response.IsSuccessStatusCode;

                        responseString = await response.Content.ReadAsStringAsync();

                        if (!success)
                        {
                            errorMsg = responseString;
                        }
                    }
                }
                catch (WebException webExc)
                {
                    errorMsg = webExc.Message;
                    Log.WriteLine( eLog.Critical,  "BugReport: upload failed for {0} : {1}", strIssue, errorMsg);

                    if (webExc.Response != null)
                    {
                        using (var dataStream = webExc.Response.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(dataStream))
                            {
                                errorMsg = reader.ReadToEnd();
                                Log.WriteLine( eLog.Critical, errorMsg);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    Log.WriteLine( eLog.Critical, "Bug report upload failed. Exception: " + e?.ToString());
                }
                finally
                {
                    // Always runs, stopping the tracker and closing the file whether the PUT
                    // succeeded, failed or was cancelled.
                    keepTracking = false;
                    fs?.Dispose();
                }

                WindowManager.OnPostInput.DoOnce(() =>
                {
                    Command.execute("open_output_panel");
                    var successKey = success ? "BugReport_UploadSuccess" : "BugReport_UploadFail";
                    // The localised message gets the issue string, for example "(#42)", as its
                    // argument.
                    outMsg = Language.GetString(successKey, strIssue);
                    StudioConsole.WriteLine(outMsg);

                    if (errorMsg != null)
                    {
                        StudioConsole.WriteLine(errorMsg);
                    }
                });

                return success;
            }

            /// <summary>
            /// Every 100 ms it turns the stream position into a whole percentage and reports only
            /// changes. For example, 3 MB read of a 12 MB file gives 25.
            /// </summary>
            private void progressTracker(FileStream streamToTrack, ref bool keepTracking)
            {
                int prev = -1;
                while (keepTracking)
                {
                    int progress = (int)Math.Round(100 * ((double)streamToTrack.Position / (double)streamToTrack.Length));
                    if (progress != prev)
                    {
                        UploadProgressCB?.Invoke(progress);
                    }
                    prev = progress;
                    System.Threading.Thread.Sleep(100);
                }
            }

            /// <summary>
            /// Shows the upload-failure window; the retry layout is used only when a retry callback
            /// is supplied. It returns the window, or null when building it threw.
            /// </summary>
            private Window ShowUploadFailDialog(Action _retryCallback)
            {
                Window win = null;
                bool showRetry = (_retryCallback != null);

                try
                {
                    var layout = LayoutManager.CreateLayout(showRetry ? "BugReport_UploadError2" : "BugReport_UploadError_NoRetry2");
                    win = layout[0] as Window;
                    Button cancelBtn = win.FindGadget<Button>("btn_cancel");
                    Button retryBtn = win.FindGadget<Button>("btn_retry");
                    Label strError = win.FindGadget<Label>("label_error");
                    EmbeddedLinkLabel fileLink = win.FindGadget<EmbeddedLinkLabel>("file_link_label");
                    EmbeddedLinkLabel retryLink = win.FindGadget<EmbeddedLinkLabel>("attach_retry_label");

                    cancelBtn.OnButtonClick.DoEveryTime(delegate ()
                    {
                        win.Destroy();
                    });

                    if (retryBtn != null)
                    {
                        // Retry runs the callback, which restarts the upload, before this window
                        // is destroyed.
                        retryBtn.OnButtonClick.DoEveryTime(delegate ()
                        {
                            _retryCallback?.Invoke();
                            win.Destroy();
                        });
                    }

                    var zipFilename = RalvoVel.GetFileName(zipFile);
                    strError.LocalisationArguments = new string[] { strIssue };
                    fileLink.LocalisationArguments = new string[] { zipFilename };

                    // The extra link text depends on both inputs: with no issue link it shows the
                    // retry hint if retry is offered and is hidden otherwise. With an issue link
                    // and no retry it shows the attach-manually hint, and the link is passed as
                    // its argument either way.
                    if (string.IsNullOrEmpty(issueLink))
                    {
                        if (showRetry)
                        {
                            retryLink.LocalisationCaption = "BugReport_UploadFailRetry";
                        }
                        else
                        {
                            retryLink.RequestDisabled = true;
                        }
                    }
                    else
                    {
                        if (!showRetry)
                        {
                            retryLink.LocalisationCaption = "BugReport_UploadFail_Attach";
                        }
                        retryLink.LocalisationArguments = new string[] { issueLink };
                    }

                    // Clicking the file name opens the zip's location so the user can attach it by
                    // hand.
                    fileLink.OnLinkClick = (_linkIndex) =>
                    {
                        FileSystem.OpenLocation(zipFile);
                    };

                    IDE.WindowManager.AddWindow(win);
                    IDE.WindowManager.SetFocus(win, true);
                }
                catch (Exception e)
                {
                    // Any failure while building the window is logged and the partial window
                    // destroyed; the caller gets null.
                    Log.WriteLine(eLog.Critical, "BugReport:ShowUploadFailDialog exception :{0}", e.Message);
                    win?.Destroy();
                    win = null;

                    // Continue; end function
                }

                return win;
            }
        }
        #endregion UploadBugReport

        #region JSON_Serialize
        private static bool s_testSendReportFail = false;
        private static bool s_testTooLong = false;
        /// <summary>
        /// The JSON body of the issue POST, holding title, Markdown body and labels. The body has
        /// sections for the description, an optional manual link, optional steps, the IDE and
        /// runtime versions, and the OS. Both title and body are clipped to length limits.
        /// </summary>
        private class PostData
        {
            private const int kMAX_TITLE_LEN = 255;
            private const int kMAX_BODY_LEN = 50000;

            public string title { get; set; }
            public string body { get; set; }
            public string[] labels { get; set; }

            public PostData(string _title, string _description, string _steps, bool _private, string _category, string _manualURL,
                bool _projectIncluded, bool _crashDumpIncluded = false)
            {
                title = _title;

                StringBuilder sb = new StringBuilder();
                {
                    sb.AppendLine("### Description");
                    // Submit is only enabled once the description is non-empty, so this text is
                    // present whenever a report is posted.
                    sb.AppendLine(_description.Trim());

                    if (!string.IsNullOrEmpty(_manualURL))
                    {
                        sb.AppendLine();
                        sb.AppendLine("### Manual Link");
                        sb.AppendLine(_manualURL.Trim());
                    }

                    if (!string.IsNullOrEmpty(_steps))
                    {
                        sb.AppendLine();
                        sb.AppendLine("### Steps To Reproduce");
                        sb.AppendLine(_steps.Trim());
                    }

                    // Reports "<unknown>" when no runtime is active; the IDE version comes from
                    // the entry assembly.
                    string runtimeVersion = RuntimeEntry.Active != null ? RuntimeEntry.Active.Version.ToString() : "<unknown>";
                    string ideVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                    sb.AppendLine();
                    sb.AppendLine("### Which version of GameMaker are you reporting this issue for?");
                    string ideVerStr = $"IDE v{ideVersion} Runtime v{runtimeVersion}";
                    string osVerStr = global::Core.CoreOS.System.Platform.OSTypeFullName + " " + global::Core.CoreOS.System.Platform.OSVersionNumber;

                    sb.AppendLine(ideVerStr);
                    sb.AppendLine();
                    sb.AppendLine("### Which operating system(s) are you seeing the problem on?");
                    sb.AppendLine(osVerStr);
                }
                body = sb.ToString();

                // Can't post overly long report, GitHub will reject for exceeding max issue body length
                if (title.Length > kMAX_TITLE_LEN)
                {
                    // 252 + "..." = 255 char title
                    title = title.Substring(0, kMAX_TITLE_LEN - 3) + "...";
                }
                // For example, a 60,000-character body is cut to its first 49,997 characters plus
                // "...", which is exactly 50,000.
                if (body.Length > kMAX_BODY_LEN)
                {
                    // 49,997 + "..." = 50,000 char title
                    body = body.Substring(0, kMAX_BODY_LEN - 3) + "...";
                }
                // Labels are added in a fixed order. For example, a private crash report without a
                // project gives ["private", "crash", "dump"].
                List<string> lbls = new List<string>();
                if (_private)
                {
                    lbls.Add("private");
                }
                if (!string.IsNullOrEmpty(_category))
                {
                    lbls.Add(_category);
                }
                if (_projectIncluded)
                {
                    lbls.Add("project");
                }
                if (_crashDumpIncluded)
                {
                    lbls.Add("dump");
                }
                labels = lbls.ToArray();
            }
        }
        #endregion

        #region Zip_SaveBugZip

        /// <summary>
        /// Blocks input and starts the "Archiving" progress bar, then zips on a separate task. The
        /// callback arrives through OnPostInput with null on success or the error text. Because
        /// error starts as an empty string, a failure without a message passes "", which callers
        /// still treat as failure since only null means success.
        /// </summary>
        private void DoCompression(string _destination, string _source, Action<string> _onComplete)
        {
            OnCompressBegin();

            Task t = new Task(delegate ()
            {
                bool success = false;
                string error = string.Empty;
                try
                {
                    // CompressDirectoryToZip() calls OnProgress callback
                    success = ZipUtil.CompressDirectoryToZip(_destination, _source, OnProgress, ref error);
                    if (!success)
                        Log.WriteLine(eLog.Critical, "Create Bug Package : Compression failed: " + error);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "Create Bug Package : Compression failed: " + e.ToString());

                    error = e.Message;
                }

                // Called on the worker task; it defers its own UI work to OnPreProcess.
                OnCompressEnd();
                WindowManager.OnPostInput.DoOnce(delegate ()
                {
                    if (success)
                    {
                        _onComplete(null);
                    }
                    else
                    {
                        _onComplete(error);
                    }
                });
            });
            t.Start();
        }

        public void OnCompressBegin()
        {
            // Input stays blocked until OnCompressEnd's deferred callback runs.
            IDE.BlockInput();
            IDE.WindowManager.UpdateProgressBar("Archiving", 0);
        }

        /// <summary>
        /// Callback for ZipUtil.CompressDirectoryToZip to update progress
        /// </summary>
        public void OnProgress(float _progress)
        {
            // Called from the compression task, so the bar update is deferred to the window
            // manager's pre-process step.
            WindowManager.OnPreProcess.DoOnce(delegate (TimeSpan _dt)
            {
                IDE.WindowManager.UpdateProgressBar("Archiving", _progress);
            });
        }

        public void OnCompressEnd()
        {
            WindowManager.OnPreProcess.DoOnce(delegate (TimeSpan _dt)
            {
                // Sets the bar to -1 before completing it and unblocking input.
                IDE.WindowManager.UpdateProgressBar("Archiving", -1);
                IDE.WindowManager.CompleteProgressBar("Archiving");
                IDE.UnblockInput();
            });
        }
        #endregion Zip_SaveBugZip
        #region SaveReport

        /// <summary>
        /// The single shared snapshot of the form. MakeSavedReport and LoadSavedReport set it. It
        /// is cleared once the form is shown, after success and after a crash-report error, and
        /// Dispose writes it to disk if it is still set.
        /// </summary>
        private static SavedReport ms_savedReport;

        private const string kBugReportDir = "BugReport";
        private const string kBugReportJsonFile = "bug_report.json";

        /// <summary>
        /// Resolves to ${user_directory}/BugReport, which holds the draft JSON and the UI log saved
        /// next to it.
        /// </summary>
        private string SavedReportDirectory
        {
            get
            {
                var rootPath = MacroExpansion.Expand("${user_directory}");
                return RalvoVel.Combine(rootPath, kBugReportDir);
            }
        }

        /// <summary>
        /// Serialized with Newtonsoft both into the package as bugreport.json and as the on-disk
        /// draft. The property names are the JSON keys, so renaming one stops older drafts from
        /// restoring that field.
        /// </summary>
        private class SavedReport
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public string Steps { get; set; }
            public string Visibility { get; set; }
            public bool IncludeProject { get; set; }
            public string CategoryID { get; set; }
            public List<string> AttachedFiles { get; set; }
            /// <summary>
            /// Stored as the UTC time formatted by the current culture's default string format.
            /// </summary>
            public string CreationTime { get; set; }

            /// <summary>
            /// Exact match with the enum member's name; an unselected or unknown visibility counts
            /// as public.
            /// </summary>
            public bool IsPrivate()
            {
                return Visibility == eBugReportVis.Private.ToString();
            }

            public string ManualURL { get; set; }
        }

        private void MakeSavedReport()
        {
            var report = new SavedReport()
            {
                Title = mTitleTextbox.Text,
                Description = mDescTextbox.Text,
            };
            // Null when the layout has no steps box; PostData then leaves out the steps section.
            report.Steps = mStepsTextbox?.Text;
            report.IncludeProject = mIncludeProjectCheck.Checked;
            var valueText = mIssueVisCombo.ValueToString();
            report.Visibility = valueText;
            report.AttachedFiles = AttachedFilePaths;
            report.CategoryID = mCategoryCombo.ValueToString();
            string dateTime = DateTime.UtcNow.ToString();
            report.CreationTime = dateTime;
            report.ManualURL = mManualURLTextbox.Text;

            ms_savedReport = report;
        }

        /// <summary>
        /// Writes the pending snapshot as the draft file. A failure is only logged, and the UI log
        /// is saved alongside either way so the session can be looked at later.
        /// </summary>
        private void WriteSavedReport()
        {
            if (ms_savedReport == null)
                return;

            string savedReportDir = SavedReportDirectory;
            YRR.FileIO.CreateFolder(savedReportDir);

            try
            {
                string serializedData = JsonConvert.SerializeObject(ms_savedReport, Formatting.Indented);
                FileSystem.WriteText(RalvoVel.Combine(savedReportDir, kBugReportJsonFile), serializedData, eFileMode.Create);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "BugReport:Error saving report:{0}", e.Message);
            }

            // Save our UI behaviour in case of an issue we're able to reproduce
            CrashReporter.SaveUILog(savedReportDir, "original_ui.log");
        }

        private void DeleteSavedReport()
        {
            // Removes only the draft JSON; the saved UI log is left in place.
            FileSystem.DeleteFile(RalvoVel.Combine(SavedReportDirectory, kBugReportJsonFile));
        }

        /// <summary>
        /// A missing or empty draft leaves the snapshot unchanged. Bad JSON is logged and ignored,
        /// and a null result does not overwrite an existing snapshot.
        /// </summary>
        private void LoadSavedReport()
        {
            var existingFile = YRR.FileIO.ReadTextFile(RalvoVel.Combine(SavedReportDirectory, kBugReportJsonFile));
            if (!string.IsNullOrEmpty(existingFile))
            {
                try
                {
                    var deserializedReport = JsonConvert.DeserializeObject<SavedReport>(existingFile);
                    if (deserializedReport != null)
                    {
                        ms_savedReport = deserializedReport;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "BugReport:Error loading saved report:{0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Prefers the in-memory snapshot and reads the disk draft only when there is none. It
        /// fills the form, skipping empty visibility and category values, and re-attaches only
        /// files that still exist, silently dropping the rest.
        /// </summary>
        private void ApplySavedReport()
        {
            if (ms_savedReport == null)
            {
                LoadSavedReport();
            }

            if (ms_savedReport != null && m_window != null)
            {
                mTitleTextbox.Text = ms_savedReport.Title;
                mDescTextbox.Text = ms_savedReport.Description;
                if (mStepsTextbox != null && ms_savedReport.Steps != null)
                {
                    mStepsTextbox.Text = ms_savedReport.Steps;
                }
                mIncludeProjectCheck.Checked = ms_savedReport.IncludeProject;

                if (!string.IsNullOrEmpty(ms_savedReport.Visibility))
                    mIssueVisCombo.ValueFromString(ms_savedReport.Visibility);
                if (!string.IsNullOrEmpty(ms_savedReport.CategoryID))
                    mCategoryCombo.ValueFromString(ms_savedReport.CategoryID);

                if (ms_savedReport.AttachedFiles != null)
                {
                    List<string> foundFiles = new List<string>();
                    foreach (var file in ms_savedReport.AttachedFiles)
                    {
                        if (YRR.FileIO.CheckFileExists(file))
                        {
                            foundFiles.Add(file);
                        }
                    }

                    if (foundFiles.Any())
                    {
                        AddAttachedFiles(foundFiles);
                    }
                }

                mManualURLTextbox.Text = ms_savedReport.ManualURL;
            }
        }
        #endregion SaveReport

        public void Dispose()
        {
            // SuppressFinalize stops the finalizer from running Dispose(false) again after an
            // explicit dispose.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The draft is written only on an explicit Dispose with a snapshot still pending, for
        /// example a normal report whose send failed; the finalizer path never writes it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && ms_savedReport != null)
                {
                    WriteSavedReport();
                }
                disposed = true;
            }
        }

        ~CreateBugReportModule()
        {
            // Finalizer path: passing false marks the object disposed without touching the draft
            // file.
            Dispose(false);
        }
    }
}
