/*
 * Runs an IDE window for filing a bug report, from form entry through submission and upload. The
 * form's values are validated as they change, and on submit they are copied into the static
 * ms_savedReport. That snapshot, logs, settings, attachments, any crash dump and optionally the
 * zipped project are staged in a temp folder and compressed. The issue is then POSTed as JSON on a
 * background task, and the reply picks a success, re-auth, private-error or error dialog; on
 * success the zip is PUT to the returned URL. Background results return through one-shot
 * WindowManager.OnPostInput handlers, and Shutdown ends the module from every final dialog.
 */
using global::Core.CoreOS.FileAPI;
using global::Core.CoreOS.System;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins
{
	/// <summary>
	/// Create a Bug Report Module Class
	/// </summary>
	[ModuleName("Create Bug Report Module", "Create a Bug Report")]
	// ReSharper disable once UnusedType.Global
	internal class CreateBugReportModule : IModule, IDisposable
	{
		public ModulePackage Package { get { return m_ide; } } // required by the IModule interface
		/// <summary>
		/// Assigned in Initialise and read through WindowInterface, so no window call in this class
		/// can run before Initialise.
		/// </summary>
		protected ModulePackage m_ide;

		private IWindowInterface WindowInterface => m_ide.WindowManager;

		protected bool disposed;

		/// <summary>
		/// Claimed by the first instance to initialise and released in Shutdown; while it is set,
		/// any further instance only refocuses the open window and deactivates itself.
		/// </summary>
		private static CreateBugReportModule ms_instance;

		/// <summary>
		/// Whichever window currently stands for the report: the form, or the error, success or
		/// re-auth dialog. Each new dialog destroys the previous one through it, and a second
		/// Initialise focuses it.
		/// </summary>
		private static Window ms_currentWindow;
		private Window m_window;
		/// <summary>
		/// The form's OnDestroyed handler calls Shutdown only in the BugReport state. When the form
		/// is destroyed during submission, the module stays alive for the dialogs that follow.
		/// </summary>
		private eState State = eState.None;

		/// <summary>
		/// None is -1 and the remaining states take 0 to 4 in the order written.
		/// </summary>
		private enum eState
		{
			None = -1, Login, BugReport, Submitting, Error, Success
		}

		private Window m_loginDialog;
		private Window m_confirmDialog;

		private Label mDescLabel;
		private MultiLineTextBox mDescTextbox;
		private MultiLineTextBox mStepsTextbox;
		private Label mTitleLabel;
		private TextBox mTitleTextbox;
		private Label mWarningLabel;
		private GUIBase mDescPanel;

		private Button mBtnSubmit;
		private ComboBox mIncludeProjectCombo;
		private Label mIncludeProjectLabel;
		private GUIBase mIncludeProjectHelpIcon;
		private Grid mGridAttach;

		private ComboBox mIncludePrefabsCombo;
		private Label mIncludePrefabsLabel;
		private GUIBase mIncludePrefabsHelpIcon;

		private GUIBase mIssueVisPanel;
		private ComboBox mIssueVisCombo;
		private Label mIssueVisLabel;

		private GUIBase mAttachPanel;
		private StackPanel mFileItemStack;
		private GUIBase mFileItemPanel;

		private ComboBox mCategoryCombo;
		private Label mCategoryLabel;

		private GUIBase mManualURLPanel;
		private Label mManualURLLabel;
		private TextBox mManualURLTextbox;

		private GUIBase mPlatformsPanel;
		private Button mPlatformsBtn;
		/// <summary>
		/// Bit n stands for target key n (1L &lt;&lt; n); for example, keys 2 and 5 give 0b100100 =
		/// 36. It is rebuilt by the platforms popup, cleared whenever the platform panel is hidden,
		/// and restored from a saved report.
		/// </summary>
		private long mPlatformsMask;

		/// <summary>
		/// Both lists and the flag below are filled by CheckPrefabsForCurrentProject through out
		/// parameters. mShowIncludePrefabs decides whether the prefab row is shown and whether
		/// submit needs a prefab answer.
		/// </summary>
		private List<string> mListOfPrefabsUsed;
		private List<GMProject> mPrefabsToCopy;
		private bool mShowIncludePrefabs;

		/// <summary>
		/// Staging folder filled by DoSubmitReport and compressed by PackageReport, which deletes
		/// it and sets this to null once compression reports back.
		/// </summary>
		private string mTempDir;
		/// <summary>
		/// Path of the finished zip, held in a separate temp folder. It is not deleted here; the
		/// uploader sends it and the upload-fail dialog links to it.
		/// </summary>
		private string mZipDestPath;

		/// <summary>
		/// Non-null turns the window into a crash report. The category is locked to crash, the
		/// project row is disabled, no saved report is restored, and the dump is packaged and then
		/// deleted in Shutdown.
		/// </summary>
		private CrashBugReportParams mCrashReportParams;


		/// <summary>
		/// Flat pairs: a localisation ID at each even index and its issue label at the next odd
		/// index, so the length must stay even. The category combo is filled from the even entries
		/// in this order. Two IDs may share a label: general IDE and editing assets both give
		/// "ide-bug".
		/// </summary>
		private static readonly string[] kCategoryLabels = {
			//  category ID -  github label
			"BugReport_Cat_GeneralIDE", "ide-bug",
			"BugReport_Cat_BuildingProject", "build-bug",
			"BugReport_Cat_CrashUnstable", "crash",
			"BugReport_Cat_EditingAssets", "ide-bug",
			"BugReport_Cat_InGame", "runner-bug",
			"BugReport_Cat_NewRuntime", "gmrt-bug",
			"BugReport_Cat_Documentation", "docs-bug", // This one needs special handling
		};

		/// <summary>
		/// These IDs drive behaviour elsewhere. Build and in-game enable the platform picker;
		/// in-game and new runtime are runtime categories that prompt for the project; crash is
		/// forced for crash reports; documentation requires a manual URL.
		/// </summary>
		const string kCategory_Build = "BugReport_Cat_BuildingProject";
		const string kCategory_Crash = "BugReport_Cat_CrashUnstable";
		const string kCategory_InGame = "BugReport_Cat_InGame";
		const string kCategory_NewRuntime = "BugReport_Cat_NewRuntime";
		const string kCategory_ManualBug = "BugReport_Cat_Documentation";

		/// <summary>
		/// Applied as the attach panel's content colour while files are dragged over it; set from
		/// the style that Initialise applies.
		/// </summary>
		[CSS("drag_colour", "colour for file attach panel when files dragged over")]
		public Colour DragColour { get; set; }

		/// <summary>
		/// Collects the localised name of each target whose bit (1L &lt;&lt; key) is set, then
		/// sorts the names alphabetically for the issue body. With mask 0b1010, only the targets
		/// keyed 1 and 3 appear; set bits that match no key in Targets.TargetList are ignored.
		/// </summary>
		private static List<string> PlatformLabels(long pmask)
		{
			List<string> labels = new List<string>();
			foreach (KeyValuePair<int, string> kvp in Targets.TargetList)
			{
				long mask = 1L << kvp.Key;
				if ((pmask & mask) != 0)
				{
					labels.Add(SolbeTec.Core.Utils.Language.GetString(kvp.Value));
				}
			}

			// APPMB-584 sort labels alphabetically
			labels = labels.OrderBy(_s => _s).ToList();

			return labels;
		}
		/// <summary>
		/// Matches the mask against the ready-made masks in Targets.TargetMask and returns the
		/// dictionary keys unlocalised, in the dictionary's order. These names feed the analytics
		/// platforms value and the console issue labels.
		/// </summary>
		private static List<string> PlatformNames(long pmask) //<- don't use localised (used for sending github labels)
		{
			List<string> names = new List<string>();
			foreach (KeyValuePair<string,long> kvp in Targets.TargetMask)
			{
				if ((pmask & kvp.Value) != 0)
				{
					names.Add(kvp.Key);
				}
			}

			return names;
		}

		/// <summary>
		/// ORs together one bit per console target key. PostData and ShowReAuthDialog test a
		/// report's mask against it to detect a selection made up only of consoles.
		/// </summary>
		private static long ConsoleTargetsMask
		{
			get
			{
				long mask = 0;
				foreach (int target in Targets.ConsoleTargets)
				{
					mask |= (1L << target);
				}
				return mask;
			}
		}

		private bool IsCrashReport => mCrashReportParams != null;

		/// <summary>
		/// A later instance only focuses the existing window and deactivates itself, before
		/// touching any other state. The first instance claims ms_instance, reads optional crash
		/// parameters, applies the "bugreport_style" style to itself (the source of DragColour) and
		/// opens the form.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;

			if (ms_instance != null)
			{
				// The bug report window is already open, so just give it focus and kill this instance
				if (ms_currentWindow != null)
					WindowInterface.SetFocus(ms_currentWindow);
				PluginManager.DeactivateModule(GetType(), this);
				return;
			}

			ms_instance = this;

			// FirstOrDefault gives null for empty Params, and the as-cast gives null for any other
			// parameter type; either way the result is an ordinary, non-crash report.
			mCrashReportParams = m_ide.Params.FirstOrDefault() as CrashBugReportParams;

			StyleManager.Set(this, "bugreport_style");

			ShowBugReportDialog();
		}

		/// <summary>
		/// For these categories, SubmitReportClick asks again about attaching the project and
		/// prefabs when the user answered No.
		/// </summary>
		private static bool IsRuntimeCategory(string _catId) => _catId == kCategory_InGame || _catId == kCategory_NewRuntime;
		/// <summary>
		/// Scans the even slots for the ID and returns the next slot; "BugReport_Cat_InGame" yields
		/// "runner-bug". An unknown or null ID yields an empty string, which PostData skips when
		/// building labels.
		/// </summary>
		private static string BugCatToTag(string _catId)
		{
			for (int ii = 0; ii < kCategoryLabels.Length; ii += 2)
			{
				if (kCategoryLabels[ii] == _catId)
					return kCategoryLabels[ii + 1];
			}
			return string.Empty;
		}
		/// <summary>
		/// Builds the form from the "BugReportWindow" layout and caches the gadgets the other
		/// methods read. It then wires handlers, restores or presets values, and only after that
		/// hooks the change events. Because those events are hooked after ApplySavedReport,
		/// restoring fields triggers no validation; the single explicit UpdateEnableSubmit call
		/// covers it.
		/// </summary>
		private void ShowBugReportDialog()
		{
			Window win = WindowInterface.CreateLayout("BugReportWindow")[0] as Window;

			// Restrict window height based on screen height and some expected overhead for banners, taskbar, etc
			int maxHeight = WindowManager.Height - (int)(100 * GUILayout.DPIPixelToScreenConversion);
			// With a DPI conversion of 1.5 and a screen height of 1080, the limit is 1080 - 150 =
			// 930 pixels; a taller layout is clamped to that before the window is added.
			if (win.Height.value > maxHeight)
			{
				win.Height = new GUIAlignmentInput(maxHeight, eGUIAlignmentMode.Pixel, false);
			}

			WindowInterface.AddWindow(win, false, false);

			mDescLabel = win.FindGadget<Label>("desc_label", true);
			mWarningLabel = win.FindGadget<Label>("desc_warning", true);
			mDescPanel = win.FindGadget("desc_panel", true);
			mDescTextbox = win.FindGadget<MultiLineTextBox>("textbox_desc", true);
			mDescTextbox.WrapDefaultText = true;

			mStepsTextbox = win.FindGadget<MultiLineTextBox>("textbox_steps", true);
			if (mStepsTextbox != null)
			{
				mStepsTextbox.WrapDefaultText = true;
			}

			mDescTextbox.WrapText = true;
			mStepsTextbox.WrapText = true;

			mTitleLabel = win.FindGadget<Label>("title_label", true);
			mTitleTextbox = win.FindGadget<TextBox>("textbox_title", true);

			mIncludePrefabsCombo = win.FindGadget<ComboBox>("include_prefabs_combo", true);
			mIncludePrefabsCombo.SelectionListBox.AddEnumList(typeof(eBugRepYesNo));
			mIncludePrefabsCombo.DefaultCaption = "BugReport_PleaseSelect";
			mIncludePrefabsLabel = win.FindGadget<Label>("include_prefabs_label", true);
			mIncludePrefabsHelpIcon = win.FindGadget("include_prefabs_helpicon", true);

			mIncludeProjectCombo = win.FindGadget<ComboBox>("attach_project_combo", true);
			mIncludeProjectLabel = win.FindGadget<Label>("attach_project_label", true);
			mIncludeProjectHelpIcon = win.FindGadget("attach_project_helpicon", true);
			mIncludeProjectCombo.SelectionListBox.AddEnumList(typeof(eBugRepYesNo));
			mIncludeProjectCombo.DefaultCaption = "BugReport_PleaseSelect";


			Button btn_cancel = win.FindGadget<Button>("btn_cancel", true);
			mBtnSubmit = win.FindGadget<Button>("btn_submit", true);

			Button btn_attach = win.FindGadget<Button>("btn_attach_files", true);
			mAttachPanel = win.FindGadget("attach_panel", true);
			mFileItemPanel = win.FindGadget("file_panel", true);
			mFileItemStack = win.FindGadget<StackPanel>("file_stack", true);

			// The file list starts hidden. AddAttachedFiles and the row delete buttons show it
			// only while the stack holds at least one item.
			mFileItemPanel.RequestDisabled = true;

			Label landingPageLabel = win.FindGadget<EmbeddedLinkLabel>("label_github_auth", true);
			// The expanded "${accountsURI}" macro becomes the link argument of the authentication
			// label. ShowReAuthDialog does the same for its own label.
			landingPageLabel.LocalisationArguments = new[] { MacroExpansion.Expand("${accountsURI}") };

			mCategoryCombo = win.FindGadget<ComboBox>("category_combo", true);
			mCategoryLabel = win.FindGadget<Label>("category_label", true);
			float maxWidth = 0f;
			// Each category becomes a label tagged with its localisation ID, so the combo's value
			// is compared elsewhere with IDs such as kCategory_Crash rather than with display
			// text. The widest measured caption sets the combo width.
			for (int ii = 0; ii < kCategoryLabels.Length; ii += 2)
			{
				string locCat = kCategoryLabels[ii];
				Label lbl = new Label();
				lbl.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false); // fixes weird hang when initially opened 
				lbl.LocalisationCaption = locCat;
				lbl.Tag = locCat;
				mCategoryCombo.SelectionListBox.AddListItem(lbl,-1); //<-- this will clone the gadget
				lbl.MeasureString(lbl.Caption, out float w, out float _);
				maxWidth = Math.Max(maxWidth, w);
			}
			// For example, a widest caption of 200 pixels at conversion 1.0 gives a combo 236
			// pixels wide.
			float cbWidth = maxWidth + (36f*GUILayout.DPIPixelToScreenConversion); //<-- label + margin + dropdown arrow;
			mCategoryCombo.DefaultCaption = "BugReport_PleaseSelect";
			mCategoryCombo.Width = new GUIAlignmentInput(cbWidth, eGUIAlignmentMode.Pixel, false);

			mIssueVisPanel = win.FindGadget("issue_vis_panel", true);
			mGridAttach = win.FindGadget<Grid>("grid_attach", true);
			mIssueVisCombo = win.FindGadget<ComboBox>("issue_vis_combo", true);
			mIssueVisLabel = win.FindGadget<Label>("issue_vis_label", true);
			mIssueVisCombo.AddEnumListWithHelpWrapped(typeof(eBugReportVis),
				new[] {"BugReport_PublicTT", "BugReport_PrivateTT"});
			mIssueVisCombo.DefaultCaption = "BugReport_PleaseSelect";
			// Users who are not enterprise users get the visibility row hidden. ApplySavedReport
			// reads that hidden state as "not enterprise" and forces Public.
			bool enterprise = IDE.CurrentUser.Enterprise;
			if (!enterprise)
			{
				mIssueVisPanel.RequestDisabled = true;
			}
			if (!enterprise || IDE.CurrentUser.Enterprise) // Always select first item
			{
				mIssueVisCombo.SelectionListBox.SelectFirstItem(true);
			}

			mManualURLPanel = win.FindGadget("manual_url_panel", true);
			mManualURLLabel = win.FindGadget<Label>("manual_url_label", true);
			mManualURLTextbox = win.FindGadget<TextBox>("textbox_manual_url", true);
			// The manual URL panel and the platform panel below start hidden. UpdateEnableSubmit
			// shows the first only for the documentation category, and the second only for in-game
			// or build.
			mManualURLPanel.RequestDisabled = true;

			mPlatformsPanel = win.FindGadget("platform_select_panel", true);
			mPlatformsBtn = win.FindGadget<Button>("platforms_button", true);
			mPlatformsBtn.OnButtonClick += ShowPlatformsPopup;
			mPlatformsPanel.RequestDisabled = true;

			// HANDLERS /////////////////////////////////////////////////////////////
			btn_cancel.OnButtonClick += () =>
			{
				m_window.Destroy();
			};

			btn_attach.OnButtonClick += BrowseForAttachedFiles;

			mAttachPanel.OnOSDnd += OnOsDndDrag;

			m_window = win;
			WindowInterface.SetFocus(m_window);

			mBtnSubmit.OnButtonClick += SubmitReportClick;
			// The form is destroyed both by Cancel and inside DoSubmitReport, and the State check
			// tells these apart. m_window is cleared in every case, so OnProjectChanged and the
			// confirm dialogs' cancel path then see no form.
			m_window.OnDestroyed += _g =>
			{
				// ignore window close event if we're showing a success or error message.
				if (_g == m_window && State == eState.BugReport)
				{
					Shutdown();
				}
				m_window = null;

				// remove child windows created by this window too.
				m_confirmDialog?.Destroy();
				m_confirmDialog = null;
			};

			if (!IsCrashReport) // For crash reports project is loaded, but don't want to include it!
			{
				IDE.OnProjectLoaded += OnProjectChanged;
				IDE.OnProjectClosed += OnProjectChanged;
			}

			// Runs once now so the project and prefab rows match the current project before any
			// load or close event. For a crash report this is the only call, and it leaves the
			// project row disabled.
			OnProjectChanged(); // To set project attach property


			///////////////////////////////////////////////////////////////////////////////

			ms_currentWindow = m_window;
			State = eState.BugReport;

			if (!IsCrashReport)
			{
				ApplySavedReport();
			}
			else
			{
				win.LocaliseTitle = "BugReport_WindowTitle_Crash";
				mCategoryCombo.ValueFromString(kCategory_Crash);
				mCategoryCombo.Deactivated = true;
			}

			// The saved report is used once. After it is restored, or skipped for a crash report,
			// both the static copy and the file are cleared. A report is written back only if a
			// later step fills ms_savedReport again before Dispose.
			ms_savedReport = null;
			DeleteSavedReport();

			UpdateEnableSubmit();

			mDescTextbox.OnTextChanged += _value => UpdateEnableSubmit();
			mTitleTextbox.OnTextChanged += _value => UpdateEnableSubmit();
			mManualURLTextbox.OnTextChanged += _value => UpdateEnableSubmit();
			mCategoryCombo.OnSelectionChange += _g => UpdateEnableSubmit();
			mIssueVisCombo.OnSelectionChange += _g => UpdateEnableSubmit();
			mIncludeProjectCombo.OnSelectionChange += _g => UpdateEnableSubmit();
			mIncludePrefabsCombo.OnSelectionChange += _g => UpdateEnableSubmit();
		}

		/// <summary>
		/// Events without a file list are ignored. Enter and exit toggle the highlight, and drop
		/// clears it before adding the dropped paths; other event types do nothing.
		/// </summary>
		private void OnOsDndDrag(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _fileNames)
		{
			if (_fileNames == null)
				return;
			switch (_type)
			{
				case eOSDndEventType.Enter:
					HighlightAttachPanel(true);
					break;
				case eOSDndEventType.Exit:
					HighlightAttachPanel(false);
					break;
				case eOSDndEventType.Drop:
					HighlightAttachPanel(false);
					AddAttachedFiles(_fileNames);
					break;
			}
		}
		/// <summary>
		/// The off state always resets to white, not to a remembered colour; RequireRender asks for
		/// a repaint.
		/// </summary>
		private void HighlightAttachPanel(bool _hilight)
		{
			if (mAttachPanel != null)
			{
				mAttachPanel.ContentColour = _hilight ? DragColour : Colour.White;
				mAttachPanel.RequireRender = true;
			}
		}

		/// <summary>
		/// Builds a row per path. If the stack already holds a row with the same path, that
		/// existing row is passed to AddChildGadget and the new one is dropped. The list panel is
		/// then shown whenever the stack is not empty.
		/// </summary>
		private void AddAttachedFiles(IEnumerable<string> _fileNames)
		{
			foreach (var file in _fileNames)
			{
				FileItemGadget ig = new FileItemGadget(file);
				// The delete button removes its own row and hides the list panel once the stack is
				// empty.
				ig.mDeleteButton.OnButtonClick += () =>
				{
					ig.RemoveFromParent();
					mFileItemPanel.RequestDisabled = mFileItemStack.StackedGadgets.Count() <= 0;
				};

				FileItemGadget found = mFileItemStack.StackedGadgets.Where(_g => _g is FileItemGadget).Select(_g => (FileItemGadget)_g).FirstOrDefault(_g => _g.FilePath == file);
				if (found != null)
					ig = found;

				mFileItemStack.AddChildGadget(ig);
			}
			mFileItemPanel.RequestDisabled = mFileItemStack.StackedGadgets.Count() <= 0;
		}


		/// <summary>
		/// Opens a multi-select file dialog. The callback ignores anything but a non-empty list of
		/// strings, and the third callback is empty, so other outcomes add nothing.
		/// </summary>
		private void BrowseForAttachedFiles()
		{
			IOpenFileDialog dlg = FileSystem.OpenFileDialog();
			dlg.MultiSelect = true;

			dlg.ShowDialog((_result, _data) =>
			{
				if (!(_result is List<string> files) || !files.Any())
				{
					return;
				}

				AddAttachedFiles(files);
			}, (a, b, c) => { });

		}

		/// <summary>
		/// Does nothing once the form is gone. The project row is disabled when no project is open,
		/// and always for crash reports; UpdateEnableSubmit treats a disabled project combo as
		/// answered. Prefab data is recomputed for the current project on each call.
		/// </summary>
		private void OnProjectChanged()
		{
			if (m_window == null)
				return;

			bool haveProject = ProjectInfo.Current != null;
			if (IsCrashReport)
				haveProject = false;
			mIncludeProjectCombo.Deactivated = mIncludeProjectLabel.Deactivated = mIncludeProjectHelpIcon.Deactivated = !haveProject;

			CheckPrefabsForCurrentProject();
		}

		/// <summary>
		/// Shows grid row 1 at star height 1 or hides it at zero pixels. When shown, the prefab
		/// controls stay disabled unless the project combo says Yes, since prefabs are only zipped
		/// together with the project.
		/// </summary>
		private void CheckPrefabsForCurrentProject()
		{
			mShowIncludePrefabs = CreateBugPackageModule.BugPkgHelper.CheckPrefabsForCurrentProject(out mListOfPrefabsUsed
															, out mPrefabsToCopy);
			if (mShowIncludePrefabs)
			{
				// show drop-down item
				mGridAttach.GridRowLayout[1] = new GridLayout(1f,eGridLayoutMode.Star);
				bool depByProject = mIncludeProjectCombo.SelectionListBox.ValueToString() != eBugRepYesNo.Yes.ToString();
				mIncludePrefabsLabel.Deactivated = mIncludePrefabsCombo.Deactivated = mIncludePrefabsHelpIcon.Deactivated = depByProject;
			}
			else
			{
				mGridAttach.GridRowLayout[1] = new GridLayout(0f,eGridLayoutMode.Pixel);
				//hide drop-down item
			}
		}

		/// <summary>
		/// Recomputes every dependent control from the form and enables submit only when all
		/// required answers are present. These are description, title, category, visibility, a
		/// project answer unless that row is disabled, a prefab answer when the row is shown and
		/// the project is Yes, and a URL for documentation bugs. Steps are never required.
		/// </summary>
		private void UpdateEnableSubmit()
		{
			bool haveDesc = !string.IsNullOrEmpty(mDescTextbox.Text);
			bool haveTitle = !string.IsNullOrEmpty(mTitleTextbox.Text);
			bool haveCategory = mCategoryCombo.SelectionListBox.GadgetSelections.Any();
			bool havePriv = mIssueVisCombo.SelectionListBox.GadgetSelections.Any();
			bool haveProj = mIncludeProjectCombo.Deactivated || mIncludeProjectCombo.SelectionListBox.GadgetSelections.Any();


			bool projAttach = mIncludeProjectCombo.SelectionListBox.ValueToString() == eBugRepYesNo.Yes.ToString();
			mIncludePrefabsLabel.Deactivated = mIncludePrefabsCombo.Deactivated = mIncludePrefabsHelpIcon.Deactivated = !projAttach;

			bool havePrefabs = !mShowIncludePrefabs || !projAttach || mIncludePrefabsCombo.SelectionListBox.GadgetSelections.Any();

			string categoryID = mCategoryCombo.ValueToString();
			bool isManualBug = categoryID == kCategory_ManualBug;
			bool haveURL = !string.IsNullOrEmpty(mManualURLTextbox.Text);

			mManualURLPanel.RequestDisabled = !isManualBug;
			mDescTextbox.DefaultLocalisation = isManualBug ? "BugReport_ManualDescText" : "BugReport_DescriptionText";
			// Leaving the in-game and build categories clears the platform mask, so a selection
			// made earlier is not sent with another category.
			mPlatformsPanel.RequestDisabled = !(categoryID == kCategory_InGame || categoryID == kCategory_Build);
			if (mPlatformsPanel.RequestDisabled)
			{
				mPlatformsMask = 0;
			}

			bool allOK = haveDesc && haveTitle && haveCategory && havePriv && haveProj && havePrefabs
					&& (!isManualBug || haveURL);

			mWarningLabel.RequestDisabled = allOK;
			mBtnSubmit.Deactivated = !allOK;

			// Set labels accordingly...
			mDescLabel.StyleName = haveDesc ? "label_reactivated" : "label_error";
			mDescPanel.StyleName = haveDesc ? "br_zeroalpha" : "label_error";
			mTitleLabel.StyleName = haveTitle ? "label_reactivated" : "label_error";
			mCategoryLabel.StyleName = haveCategory ? "label_reactivated" : "label_error";
			mIssueVisLabel.StyleName = havePriv ? "label_reactivated" : "label_error";
			mManualURLLabel.StyleName = haveURL ? "label_reactivated" : "label_error";

			if (!mIncludeProjectCombo.Deactivated)
				mIncludeProjectLabel.StyleName = haveProj ? "label_reactivated" : "label_error";

			if (!mIncludePrefabsLabel.Deactivated)
			{
				mIncludePrefabsLabel.StyleName = havePrefabs ? "label_reactivated" : "label_error";
				// The "*" argument marks the prefab label as required while the row is active; an
				// empty argument removes the mark.
				mIncludePrefabsLabel.LocalisationArguments = new[] { "*" };
			}
			else
			{
				mIncludePrefabsLabel.LocalisationArguments = new[] { string.Empty };
			}
		}


		/// <summary>
		/// Reached from the form's OnDestroyed while editing and from the destroy handlers of the
		/// error, private-error, success and re-auth dialogs. It unhooks project events and
		/// releases the single-instance claim. It disposes the cancellation source and detaches the
		/// uploader callbacks so upload progress no longer reaches these gadgets. It deletes any
		/// crash dump, which is already copied into the package if submission got that far.
		/// </summary>
		private void Shutdown()
		{
			IDE.OnProjectLoaded -= OnProjectChanged;
			IDE.OnProjectClosed -= OnProjectChanged;

			ms_instance = null;
			ms_currentWindow = null;
			m_window = null;

			mCTS?.Dispose();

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

			string dumpFilePath = mCrashReportParams?.dumpFile;
			if (!string.IsNullOrEmpty(dumpFilePath))
			{
				FileSystem.DeleteFile(dumpFilePath);
			}

			PluginManager.DeactivateModule(this.GetType(), this);
		}

		/// <summary>
		/// Reads paths back from the FileItemGadget rows in display order, so the stack is the one
		/// record of attachments.
		/// </summary>
		private List<string> AttachedFilePaths => mFileItemStack.StackedGadgets.Where(_g => _g is FileItemGadget)
				.Select(_g => ((FileItemGadget)_g).FilePath).ToList();

		/// <summary>
		/// Snapshots the form first, because the confirm prompts and DoSubmitReport read only
		/// ms_savedReport. For a runtime category with a project open, a No on the project row
		/// brings up the project prompt. Failing that, a No on prefabs, when prefabs would be
		/// copied, brings up the prefab prompt; all other cases submit at once.
		/// </summary>
		private void SubmitReportClick()
		{
			MakeSavedReport();

			// Confirm project should be included if not checked
			if (!ms_savedReport.IncludeProject && IsRuntimeCategory(ms_savedReport.CategoryID) && ProjectInfo.Current != null)
			{
				ShowRequestProjectDialog();
			}
			else if (!ms_savedReport.IncludePrefabs && IsRuntimeCategory(ms_savedReport.CategoryID) && ProjectInfo.Current != null && mShowIncludePrefabs && mPrefabsToCopy.Any())
			{
				ShowRequestPrefabsDialog();
			}
			else
			{
				DoSubmitReport();
			}
		}

		/// <summary>
		/// State moves to Submitting before the form is destroyed, so the form's OnDestroyed skips
		/// Shutdown. The UI log, meta, user-management, plist and local settings files, output text
		/// and bugreport.json are written synchronously. Log enumeration, file copying and the
		/// optional project zip then chain through callbacks into PackageReport.
		/// </summary>
		private void DoSubmitReport()
		{
			State = eState.Submitting;
			m_window.Destroy();
			ms_currentWindow = null;

			// show progress dialog
			ShowProgressMessage("BugReport_Creating");

			// create temp directory
			mTempDir = CreateBugPackageModule.BugPkgHelper.MakeTempDir();

			// save log
			CrashReporter.SaveUILog(mTempDir, "ui.log");

			// save settings json and user_meta json
			CrashReporter.SaveMetaJson(mTempDir);

			// save user_management json
			CrashReporter.SaveUMJson(mTempDir);

			// save plist
			CrashReporter.SavePlist(mTempDir);

			// save LocalSettings json
			CrashReporter.SaveLocalSettings(mTempDir);

			// save output panel text
			if (Command.execute("get_output_panel_text") is string outText)
			{
				// The output text is saved only when the command returns a string with at least
				// one non-whitespace character.
				if (!string.IsNullOrWhiteSpace(outText))
				{
					FileSystem.WriteText(RalvoVel.Combine(mTempDir, "output.txt")
										, outText
										, eFileMode.Create).wait()
										;
				}
			}

			// save the bug report json
			string bugJsonFilePath = RalvoVel.Combine(mTempDir, "bugreport.json");
			// The serialised SavedReport, which includes the full attached file paths and the list
			// of used prefabs.
			string jsonBugReport = Newtonsoft.Json.JsonConvert.SerializeObject(ms_savedReport, Newtonsoft.Json.Formatting.Indented);
			FileSystem.WriteText(bugJsonFilePath, jsonBugReport, eFileMode.Create).wait();

			// *** Gather and copy log files


			EnumerateLogFiles(() =>
			{
				CopyAttachedFiles(() =>
				{
					// Do we need to attach project & prefabs?
					if (ms_savedReport.IncludeProject && ProjectInfo.Current != null)
					{
						// A zip error is logged, but packaging carries on with whatever the
						// staging folder holds.
						CreateBugPackageModule.BugPkgHelper.ZipProjectWithPrefabs(mTempDir, CancellationToken.None
								, (_success, _error) =>
							{
								if (_error != null)
									Log.WriteLine(eLog.Critical, "BugReport:ZipProject failed with error: {0}", _error);

								PackageReport();

							}
								, _progressMsg =>
								{
									// Each progress message waits in a one-shot OnPostInput
									// handler that removes itself before printing. Every
									// background callback in this module uses the same pattern.
									WindowManager.OnPostInput += () =>
									{
										WindowManager.OnPostInput.RemoveThis();
										ShowProgressMessage(_progressMsg);
									};
								}
							);
					}
					else
					{
						PackageReport();
					}
				});
			});
		}

		
		/// <summary>
		/// Platform mask of only those allowed, e.g if user does not have a runtime for them
		/// </summary>
		private long AllowedPlatformsMask
		{
			// Non-console targets are always allowed. A console is dropped only when its bit
			// matches a name in Targets.TargetMask and the user cannot run that name. If no name
			// matches, FirstOrDefault returns a default pair with a null key and the console stays
			// allowed.
			get
			{
				long mask = 0;
				foreach (KeyValuePair<int, string> target in Targets.TargetList)
				{
					long bit = 1L << target.Key;
					// if it's a console, check we're allowed, otherwise always assume we can = send more info
					if (Targets.ConsoleTargets.Contains(target.Key))
					{
						KeyValuePair<string, long> nameVal = Targets.TargetMask.FirstOrDefault(_kvp => _kvp.Value == bit);
						string name = nameVal.Key;
						if (!string.IsNullOrEmpty(name) && !IDE.CurrentUser.CanRunPlatform(name))
						{
							continue;
						}
					}
					mask |= bit;
				}
				return mask;
			}
		}

		/// <summary>
		/// The popup is destroyed when closed. Only allowed targets are listed, sorted by localised
		/// name, each tagged with its target key and prechecked from mPlatformsMask. Closing
		/// without toggling anything leaves the mask unchanged.
		/// </summary>
		private void ShowPlatformsPopup()
		{
			// Helpers
			PopupWindow popupWindow = new PopupWindow();
			popupWindow.DestroyOnClose = true;
			popupWindow.StyleName = "br_platforms_popup";
			// This is a bit (well a lot) of jiggery-pokery -> basically we create a listbox with checkboxes, 
			// and each time value changed we check the state of all items and update bitmask
			// ... quite fiddly as need to build list of checkboxes, and also build new bitmask due to how list box works
			popupWindow.AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("ABBorderlessWindowFrame")));
			popupWindow.OnLayoutCreated.Throw();

			ListBox listbox = new ListBox();
			listbox.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false); // prevents drunk list box layout due to IDE bug
			popupWindow.AddChildGadget(listbox, true);

			long allowedPlatforms = AllowedPlatformsMask;

			foreach (KeyValuePair<int, string> target in Targets.TargetList.OrderBy(_kvp => Language.GetString(_kvp.Value)))
			{
				// A checkbox is created for every target but added to the list only when its bit
				// is allowed.
				CheckBox cb = new CheckBox();
				long bit = 1L << target.Key;
				if ((bit & allowedPlatforms) != 0)
				{
					cb.LocalisedLabel = target.Value;
					cb.Tag = target.Key;
					cb.ResizeMode = eStackPanelResizeMode.Manual; //<-- don't resize checkbox
					if ((mPlatformsMask & bit) != 0)
					{
						cb.SetChecked(true);
					}
					cb.OnUpdated += _checked =>
					{
						// For example, checked keys 1 and 4 yield 0b10010 = 18. Items whose Tag is
						// not an int are skipped.
						mPlatformsMask = 0;
						foreach (GUIBase gadget in listbox.Items)
						{
							CheckBox cbi = gadget as CheckBox;
							if (cbi != null && cbi.Checked && cbi.Tag is int)
								mPlatformsMask |= 1L << (int)cbi.Tag;
						}
					};
					listbox.AddListItem(cb);
				}
			}

			listbox.AutoSizeHeight = true;
			popupWindow.ActivateAtMouse();
		}

		/// <summary>
		/// Destroys any open confirm dialog first. Yes sets IncludeProject, then either chains to
		/// the prefab prompt under the same test as SubmitReportClick or submits. No submits
		/// without the project. Any other result refocuses the form if it still exists and leaves
		/// the report unsent.
		/// </summary>
		private void ShowRequestProjectDialog()
		{
			// Close existing dialog if any
			m_confirmDialog?.Destroy();

			ConfirmDialog dlg = ConfirmDialog.ShowDialog("BugReport_RequestProjDialog", _result =>
			{
				if (_result == ConfirmDialog.eResult.Yes)
				{
					ms_savedReport.IncludeProject = true;
					if (!ms_savedReport.IncludePrefabs && IsRuntimeCategory(ms_savedReport.CategoryID) && ProjectInfo.Current != null && mShowIncludePrefabs && mPrefabsToCopy.Any())
					{
						ShowRequestPrefabsDialog();
					}
					else
					{
						DoSubmitReport();
					}
				}
				else if (_result == ConfirmDialog.eResult.No)
				{
					ms_savedReport.IncludeProject = false;
					DoSubmitReport();
				}
				else
				{
					if (m_window != null)
					{
						WindowInterface.SetFocus(m_window);
					}
				}

			}, "BugRep_ReqProj_Message", "BugRep_ReqProject_Title");

			// ShowDialog can return null, in which case styling and tracking are skipped.
			if (dlg != null)
			{
				dlg.StyleName = "br_projreq_dialog";
				dlg.ButtonTipMessage_Yes = "BugRep_ReqProj_TT_Yes";
				dlg.ButtonTipMessage_No = "BugRep_ReqProj_TT_No";
				dlg.ButtonTipMessage_Cancel = "BugRep_ReqProj_TT_Cancel";
			}

			m_confirmDialog = dlg;
			if (m_confirmDialog != null)
			{
				m_confirmDialog.OnDestroyed += _g =>
				{
					// Clears the field only if it still refers to this dialog, so destroying an
					// older dialog cannot forget a newer one.
					if (_g == m_confirmDialog)
						m_confirmDialog = null;
				};
			}
		}


		/// <summary>
		/// Follows the project prompt but sets IncludePrefabs. Yes and No both submit; any other
		/// result returns focus to the form. It reuses the project prompt's dialog ID and cancel
		/// tip.
		/// </summary>
		private void ShowRequestPrefabsDialog()
		{
			// Close existing dialog if any
			m_confirmDialog?.Destroy();

			ConfirmDialog dlg = ConfirmDialog.ShowDialog("BugReport_RequestProjDialog", _result =>
			{
				if (_result == ConfirmDialog.eResult.Yes)
				{
					ms_savedReport.IncludePrefabs = true;
					DoSubmitReport();
				}
				else if (_result == ConfirmDialog.eResult.No)
				{
					ms_savedReport.IncludePrefabs = false;
					DoSubmitReport();
				}
				else
				{
					if (m_window != null)
					{
						WindowInterface.SetFocus(m_window);
					}
				}

			}, "BugRep_ReqPrefabs_Message", "BugRep_ReqPrefabs_Title");

			if (dlg != null)
			{
				dlg.StyleName = "br_projreq_dialog";
				dlg.ButtonTipMessage_Yes = "BugRep_ReqPrefabs_TT_Yes";
				dlg.ButtonTipMessage_No = "BugRep_ReqPrefas_TT_No";
				dlg.ButtonTipMessage_Cancel = "BugRep_ReqProj_TT_Cancel";
			}

			m_confirmDialog = dlg;
			if (m_confirmDialog != null)
			{
				m_confirmDialog.OnDestroyed += _g =>
				{
					if (_g == m_confirmDialog)
						m_confirmDialog = null;
				};
			}
		}

		/// <summary>
		/// Progress is shown as localised lines in the output panel, which is opened first.
		/// </summary>
		private void ShowProgressMessage(string _locMsg)
		{
			Command.execute("open_output_panel");
			StudioConsole.WriteLine(SolbeTec.Core.Utils.Language.GetString(_locMsg));
		}

		/// <summary>
		/// Sets the Error state, sends failure analytics from ms_savedReport and replaces the
		/// current window. Closing the dialog calls Shutdown. Crash reports clear the saved report
		/// and its file here; other reports keep ms_savedReport, so Dispose can write it back and
		/// the form can be restored next time.
		/// </summary>
		private void ShowErrorDialog(string _errorMsg)
		{
			State = eState.Error;

			SendReportAnalytic(false);

			ms_currentWindow?.Destroy();
			ms_currentWindow = null;

			string layoutName = IsCrashReport ? "BugReport_ErrorDialog_Crash" : "BugReport_ErrorDialog"; // <-- crash dialog doesn't have close, so user must click OK button to continue
			List<IGadget> widgets = WindowInterface.CreateLayout(layoutName);
			Window win = widgets[0] as Window;

			Label lblErrMsg = win.FindGadget<Label>("label_errormsg", true);
			Button btnClose = win.FindGadget<Button>("btn_close", true);

			lblErrMsg.Caption = _errorMsg;

			btnClose.OnButtonClick += () => { win.Destroy(); };

			win.OnDestroyed += _g => Shutdown();

			ms_currentWindow = win;
			WindowInterface.AddWindow(win, false, false);
			WindowInterface.SetFocus(win);

			if (IsCrashReport)
			{
				ms_savedReport = null;
				DeleteSavedReport();
			}
		}

		/// <summary>
		/// Shown for the server's forbidden/PrivateIssueError reply. The re-authenticate button
		/// opens the accounts page and leaves the dialog open; closing it calls Shutdown.
		/// ms_savedReport is kept, as in ShowErrorDialog.
		/// </summary>
		private void ShowPrivateErrorDialog()
		{
			State = eState.Error;

			SendReportAnalytic(false);

			ms_currentWindow?.Destroy();

			List<IGadget> widgets = WindowInterface.CreateLayout("BugReport_PrivateErrorDialog");
			Window win = widgets[0] as Window;

			Button btnClose = win.FindGadget<Button>("btn_close", true);
			Button btnReAuth = win.FindGadget<Button>("btn_reauth", true);

			btnClose.OnButtonClick += () => { win.Destroy(); };
			btnReAuth.OnButtonClick += () =>
			{
				IDE.OpenBrowser(MacroExpansion.Expand("${accountsURI}"));
			};

			win.OnDestroyed += _g => Shutdown();

			ms_currentWindow = win;
			WindowInterface.AddWindow(win, false, false);
			WindowInterface.SetFocus(win);
		}

		/// <summary>
		/// Builds alternating key/value strings for the "bug_report_send" event and needs a
		/// non-null ms_savedReport with a non-null AttachedFiles list.
		/// </summary>
		private void SendReportAnalytic(bool _success, string _issueNum=null)
		{
			SavedReport report = ms_savedReport;

			// sending English name for comparative purposes
			const string locLangEng = "English";
			string catId = null;
			if (!string.IsNullOrEmpty(report.CategoryID))
				catId = SolbeTec.Core.Utils.Language.GetExactString(locLangEng, report.CategoryID);
			if (catId == null)
				catId = string.Empty;

			// The category is sent as the English text of the category ID; no ID or no translation
			// sends an empty string. The platforms pair appears only when the mask names at least
			// one target, and the issue number only on success.
			List<string> args = new List<string>
			{
				"success", _success.ToString(),
				"project_included", report.IncludeProject.ToString(),
				"prefabs_included", report.IncludePrefabs.ToString(),
				"private", report.IsPrivate().ToString(),
				"attached_file_count", report.AttachedFiles.Count.ToString(),
				"category", catId,
				"os_platform", Platform.OSTypeFullName,
				"os_version", Platform.OSVersionNumber
			};

			List<string> platforms = PlatformNames(mPlatformsMask);
			if (platforms.Any())
			{
				args.Add("platforms");
				args.Add(string.Join(",", platforms));
			}

			if (_success)
			{
				args.Add("issue_num");
				args.Add(_issueNum);
			}

			IDE.Analytics_Send("bug_report_send", args.ToArray());
		}

		private void ShowSuccessDialog(ServerResponse _r)
		{
			State = eState.Success;

			ms_currentWindow?.Destroy();
			ms_currentWindow = null;

			// Analytics are sent before ms_savedReport is cleared, because SendReportAnalytic
			// reads it. The UI gz logs remembered earlier are deleted only on this success path.
			bool privReport = ms_savedReport.IsPrivate();
			string issueNumStr = _r.github.issue.number;
			string issueUrl = _r.github.issue.url;

			SendReportAnalytic(true, issueNumStr);


			// clear saved report details 
			ms_savedReport = null;
			DeleteSavedReport();

			// clear old ui-uuid.gz logs
			DeleteOldLogFiles();

			List<IGadget> widgets = WindowInterface.CreateLayout("BugReport_SuccessDialog2");
			Window win = widgets[0] as Window;

			Label lblReport = win.FindGadget<Label>("issue_label", true);
			Label lblLink = win.FindGadget<Label>("link_label", true);
			Button btnClose = win.FindGadget<Button>("btn_close", true);

			mCancelUploadBtn = win.FindGadget<Button>("btn_cancel_upload", true);
			mUploadingLabel = win.FindGadget<Label>("upload_label", true);
			mProgressBar = win.FindGadget<ProgressBar>("progress_bar", true);

			string strIssue = "(#" + issueNumStr + ")";
			lblReport.Caption = strIssue;
			if (!string.IsNullOrEmpty(issueUrl))
				lblLink.LocalisationArguments = new[] { issueUrl };
			else
				lblLink.RequestDisabled = true;

			mProgressBar.ProgressValue = 0.0f;

			// upload report
			mCTS = new CancellationTokenSource();
			// Upload starts only when the response carries a URL. Each uploader callback is moved
			// onto the UI through OnPostInput and checks its gadget for null, since Shutdown
			// clears these fields.
			string uploadUrl = _r.upload_url;
			if (!string.IsNullOrEmpty(uploadUrl))
			{
				mUploader = new BugReportUploader(uploadUrl, mZipDestPath, strIssue, issueUrl);
				mUploader.UploadProgressCB = _progressPC =>
				{
					WindowManager.OnPostInput += () =>
					{
						WindowManager.OnPostInput.RemoveThis();
						if (mProgressBar != null)
						{
							// The uploader reports whole percents from 0 to 100, so 57 becomes a
							// bar value of 0.57.
							mProgressBar.ProgressValue = _progressPC * 0.01f;
						}
					};
				};
				mUploader.UploadStartedCB = () =>
				{
					WindowManager.OnPostInput += () =>
					{
						WindowManager.OnPostInput.RemoveThis();
						if (mUploadingLabel != null)
							mUploadingLabel.LocalisationCaption = "BugReport_UploadingLabel";
						if (mCancelUploadBtn != null)
							mCancelUploadBtn.Deactivated = false;
					};
				};
				mUploader.UploadCompleteCB = _success =>
				{
					WindowManager.OnPostInput += () =>
					{
						WindowManager.OnPostInput.RemoveThis();
						if (mUploadingLabel != null)
							mUploadingLabel.LocalisationCaption = _success ? "BugReport_UploadComplete" : "BugReport_UploadFailed";
						if (mCancelUploadBtn != null)
							mCancelUploadBtn.Deactivated = true;
					};
				};
				mUploader.DoUploadBugReport(mCTS.Token);

			}
			// The handler removes itself, so only the first click cancels. With the token
			// cancelled, DoUploadBugReport skips its completion callback, and "cancelled" stays
			// the final caption.
			mCancelUploadBtn.OnButtonClick += () =>
			{
				mCancelUploadBtn.OnButtonClick.RemoveThis();
				mCTS.Cancel();
				mUploadingLabel.LocalisationCaption = "BugReport_UploadCancelled";
				mCancelUploadBtn.Deactivated = true;
				mProgressBar.RequestDisabled = true;
			};

			btnClose.OnButtonClick += () =>
			{
				win.Close();
			};

			win.OnDestroyed += _g => Shutdown();

			ms_currentWindow = win;
			WindowInterface.AddWindow(win, false, false);
			WindowInterface.SetFocus(win);
		}

		/// <summary>
		/// Lists the top-level "ui-*.gz" files in the system directory on a worker task. The three
		/// newest by write time are packaged, and all matches are remembered for deletion after
		/// success. Any exception leaves both lists null, so nothing is copied or deleted, and
		/// _onComplete still runs on the UI through OnPostInput.
		/// </summary>
		private void EnumerateLogFiles(Action _onComplete)
		{
			string programDataDir = MacroExpansion.Expand("${system_directory}");
			Task.Run(() =>
			{
				try
				{
					DirectoryInfo dirInfo = new DirectoryInfo(programDataDir);
					IEnumerable<FileSystemInfo> files = dirInfo
							.GetFileSystemInfos("*.gz", SearchOption.TopDirectoryOnly)
							.Where(_fi => (_fi.Attributes & FileAttributes.Directory) == 0 && _fi.Name.StartsWith("ui-"));

					// Take(3) gives fewer entries when fewer files exist; with none, both arrays
					// are empty but not null.
					IEnumerable<FileSystemInfo> take = files.OrderByDescending(_fi => _fi.LastWriteTime).Take(3);
					m_gzLogsToInclude = take.Select(_fi => _fi.FullName).ToArray();
					m_gzLogsToDelete = files.Select(_fi => _fi.FullName).ToArray();

				}
				catch (Exception e)
				{
					Log.WriteLine(eLog.Critical, "BugReport: Error enumerating log gz files: {0}", e.Message);
					m_gzLogsToInclude = null;
					m_gzLogsToDelete = null;
				}
				WindowManager.OnPostInput += () =>
				{
					WindowManager.OnPostInput.RemoveThis();
					_onComplete();
				};
			});
		}

		/// <summary>
		/// Deletes each remembered log; a null list does nothing.
		/// </summary>
		private void DeleteOldLogFiles()
		{
			if (m_gzLogsToDelete != null)
				foreach (string fpath in m_gzLogsToDelete)
				{
					FileSystem.DeleteFile(fpath, null, null, 999);
				}
		}

		/// <summary>
		/// Copies attached files to temp directory for compression into final zip - also includes crash log and a copy of UI-*.gz files
		/// </summary>
		private void CopyAttachedFiles(Action _onComplete)
		{
			// User attachments go by file name alone into an AttachedFiles subfolder, so two
			// attachments with the same name from different folders share one destination. The
			// dump and gz logs go to the staging root.
			string dir = RalvoVel.Combine(mTempDir, "AttachedFiles");
			FileIO.CreateFolder(dir);

			List<KeyValuePair<string,string>> copyList = new List<KeyValuePair<string, string>>();
			foreach (var attachedFile in ms_savedReport.AttachedFiles)
			{
				string name = RalvoVel.GetFileName(attachedFile);
				string destPath = RalvoVel.Combine(dir, name);

				copyList.Add(new KeyValuePair<string, string>(attachedFile,destPath));
			}

			// IF IS CRASH REPORT - copy the dump file to the temp dir
			if (IsCrashReport && mCrashReportParams.dumpFile != null)
			{
				string name = RalvoVel.GetFileName(mCrashReportParams.dumpFile);
				string destPath = RalvoVel.Combine(mTempDir, name);

				copyList.Add(new KeyValuePair<string, string>(mCrashReportParams.dumpFile, destPath));
			}

			// Copy up to 3 most recent gz UI log files
			if (m_gzLogsToInclude != null)
			{
				foreach (string fpath in m_gzLogsToInclude)
				{
					string fname = RalvoVel.GetFileName(fpath);
					string destPath = RalvoVel.Combine(mTempDir, fname);
					copyList.Add(new KeyValuePair<string, string>(fpath,destPath));
				}
			}
			
			// All copies start together. One counter is decremented by both the success and the
			// failure callback, so _onComplete fires after the last copy reports, whatever the
			// outcome; with three files, the third callback takes it from 1 to 0. An empty list
			// calls _onComplete at once, since no callback would ever fire.
			int fileCount = copyList.Count;
			if (fileCount == 0)
			{
				_onComplete();
			}
			else
			{
				foreach (var kvp in copyList)
				{
					FileSystem.CopyFile(kvp.Key, kvp.Value, (_r, _ud) =>
					{
						if (--fileCount <= 0)
						{
							_onComplete();
						}
					}, (_r, _message, _ud) =>
					{
						if (--fileCount <= 0)
						{
							_onComplete();
						}
					});
				}
			}
		}

		/// <summary>
		/// The zip is placed in a fresh temp folder outside mTempDir, so the archive is not inside
		/// the folder being compressed. The staging folder is deleted in the callback on both
		/// outcomes, and an error string goes to the error dialog.
		/// </summary>
		private void PackageReport()
		{
			ShowProgressMessage("BugReport_ZippingReport");

			string zipDest = RalvoVel.Combine(CreateBugPackageModule.BugPkgHelper.MakeTempDir(), "bugReport.zip");
			mZipDestPath = zipDest;

			CreateBugPackageModule.BugPkgHelper.CompressDirectory(zipDest, mTempDir, CancellationToken.None,
				_error =>
				{
					// Delete temporary directory
					FileSystem.DeleteDirectory(mTempDir);
					mTempDir = null;

					if (_error == null)
					{
						DoSendReport();
					}
					else
					{
						ShowErrorDialog(_error);
					}
				}
			);
		}

		/// <summary>
		/// Routes the server reply. An issue means success; a BadCredentialsError leads to re-auth
		/// and a PrivateIssueError to the private dialog. Any other error becomes "code - message";
		/// "forbidden" with "RateLimit" gives "forbidden - RateLimit". detailedErrors, when
		/// present, replaces all of that before the error dialog.
		/// </summary>
		private void DoSendReport(bool _isretry = false)
		{
			ShowProgressMessage("BugReport_SendingReport");

			SendReport((_r, _errorMsg) =>
			{
				if (_r?.github?.issue != null)
				{
					ShowSuccessDialog(_r);
					return;
				}

				ServerResponse.Error error = _r?.github?.error;
				if (error != null)
				{
					if (error.code == "unauthorized" && error.message == "BadCredentialsError")
					{
						ShowReAuthDialog();
						return;
					}
					if (error.code == "forbidden" && error.message == "PrivateIssueError")
					{
						ShowPrivateErrorDialog();
						return;
					}
					_errorMsg = error.code + " - " + error.message;
				}

				string detailed = _r?.detailedErrors;
				if (detailed != null)
				{
					_errorMsg = detailed;
				}

				ShowErrorDialog(_errorMsg);
			});
		}

		/// <summary>
		/// Lets the user send again after re-authenticating. The caption switches to the
		/// must-authenticate text for private reports and for masks that select only consoles. A
		/// mask with only console bits counts; a console with a non-console does not, and neither
		/// does a zero mask.
		/// </summary>
		private void ShowReAuthDialog()
		{
			ms_currentWindow?.Destroy();
			ms_currentWindow = null;

			Window win = WindowInterface.CreateLayout("BugReport_GithubAuthErrorDialog")[0] as Window;

			Button btnSend = win.FindGadget<Button>("btn_send", true);
			Label lblAuth = win.FindGadget<Label>("auth_label", true);

			// private reports and console-only reports need an authorised user
			long conMask = ConsoleTargetsMask;
			long platformsMask = ms_savedReport.PlatformsMask;
			bool onlyConsoles = (platformsMask & conMask) != 0 && (platformsMask & ~conMask) == 0;
			if (ms_savedReport.IsPrivate() || onlyConsoles)
			{
				lblAuth.LocalisationCaption = "BugReport_GithubAuthFailMsg_MustAuth";
			}
			lblAuth.LocalisationArguments = new[] { MacroExpansion.Expand("${accountsURI}") };

			bool resending = false;
			// This dialog stays as ms_currentWindow, so the result dialog that follows destroys
			// it; the flag keeps that destroy from calling Shutdown.
			btnSend.OnButtonClick += () =>
			{
				resending = true;
				DoSendReport(true);
			};

			win.OnDestroyed += _g =>
			{
				// Once the report is being sent again, the result dialog that follows owns the shutdown.
				if (!resending)
					Shutdown();
			};

			ms_currentWindow = win;
			WindowInterface.AddWindow(win, false, false);
			WindowInterface.SetFocus(win);
		}

		private BugReportUploader mUploader;

		/// <summary>
		/// PUTs the finished zip to the upload URL. Callbacks must be assigned before
		/// DoUploadBugReport runs. Retries from the failure dialog are offered until 15 minutes
		/// after construction; later failures show the variant without retry.
		/// </summary>
		private class BugReportUploader
		{
			public Action UploadStartedCB;
			public Action<bool> UploadCompleteCB;
			public Action<int> UploadProgressCB;

			private string uploadURL;
			private string zipFile;
			private string strIssue;
			private string issueLink;
			private DateTime maxTime;

			/// <summary>
			/// A single static client with a 20-minute timeout serves every upload, including
			/// retries.
			/// </summary>
			private static readonly HttpClient httpClient = new HttpClient() {Timeout = new TimeSpan(0,20,0)}; //<-- 20 minutes

			public BugReportUploader(string _uploadURL, string _zipPath, string _strIssue, string _linkUrl)
			{
				// The deadline is fixed here, so retries do not extend it. A failure 14 minutes
				// after construction still offers retry; one after 16 minutes does not.
				maxTime = DateTime.Now + TimeSpan.FromMinutes(15d);
				uploadURL = _uploadURL;
				zipFile = _zipPath;
				strIssue = _strIssue;
				issueLink = _linkUrl;
			}

			/// <summary>
			/// async void, so the caller does not wait. After cancellation it returns quietly.
			/// Otherwise the completion callback and any failure dialog run on the UI through
			/// OnPostInput, and a retry calls this method again with the same token, sending the
			/// whole file again.
			/// </summary>
			public async void DoUploadBugReport(CancellationToken _cancelToken)
			{
				UploadStartedCB?.Invoke();
				bool success = await UploadBugReport(_cancelToken);
				if (_cancelToken.IsCancellationRequested) return;
				WindowManager.OnPostInput += () =>
				{
					WindowManager.OnPostInput.RemoveThis();
					UploadCompleteCB?.Invoke(success);
					if (!success)
					{
						if (DateTime.Now > maxTime)
						{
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

				};

			}

			/// <summary>
			/// Streams the zip with content type application/zip. Success means a 2xx status, and a
			/// non-success body becomes the error text. Any exception, cancellation included,
			/// yields false, and the console message is always posted to the UI.
			/// </summary>
			private async Task<bool> UploadBugReport(CancellationToken _cancelToken)
			{
				string outMsg = string.Empty;
				string errorMsg = null;
				bool success = false;

				var prog = SolbeTec.Core.Utils.Language.GetString("BugReport_Uploading");
				UploadProgressCB?.Invoke(0);
				StudioConsole.WriteLine(prog);

				bool keepTracking = true;

				FileStream fs = null;
				try
				{
					// test code we don't want to slam their server every time we run a test :)
					if (s_testUploadFail)
					{
						int pc = 0;
						while(pc < 100)
						{
							await Task.Delay(50);
							UploadProgressCB?.Invoke(++pc);
							_cancelToken.ThrowIfCancellationRequested();
						}

						throw new Exception("TEST upload fail message");
					}


					string strResult = string.Empty;

					// this could be a large attachment so read bytes from stream in pieces
					fs = File.OpenRead(zipFile);
					StreamContent httpContent = new StreamContent(fs);
					httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
					// The lambda captures keepTracking, so the ref passed to progressTracker
					// points at that captured variable; setting it to false in finally ends the
					// polling loop.
					new Task(() => progressTracker(fs, ref keepTracking)).Start();
					var rm = await httpClient.PutAsync(uploadURL, httpContent, _cancelToken);

					success = rm.IsSuccessStatusCode;
					strResult = await rm.Content.ReadAsStringAsync();
					if (!success)
					{
						errorMsg = strResult;
					}
				}
				catch (WebException webException)
				{
					errorMsg = webException.Message;
					Log.WriteLine(eLog.Critical, "BugReport: upload failed for {0} : {1}", strIssue, errorMsg);
					if (webException.Response != null)
					{
						using (Stream respStr = webException.Response.GetResponseStream())
						{
							using (StreamReader readStr = new StreamReader(respStr))
							{
								errorMsg = readStr.ReadToEnd();
								Log.WriteLine(eLog.Critical, errorMsg);
							}
						}
					}
				}
				catch (Exception e)
				{
					errorMsg = e.Message;
					Log.WriteLine(eLog.Critical, "Bug report upload failed. Exception: " + e);
				}
				finally
				{
					keepTracking = false;
					fs?.Dispose();
				}

				WindowManager.OnPostInput += () =>
				{
					WindowManager.OnPostInput.RemoveThis();

					Command.execute("open_output_panel");

					var msgLocId = success ? "BugReport_UploadSuccess" : "BugReport_UploadFail";

					outMsg = SolbeTec.Core.Utils.Language.GetString(msgLocId, strIssue);
					StudioConsole.WriteLine(outMsg);
					if (errorMsg != null)
						StudioConsole.WriteLine(errorMsg);
				};

				return success;
			}

			/// <summary>
			/// Polls every 100 ms and reports the rounded percentage only when it changes. For
			/// example, position 3,000 of 8,000 bytes gives 37.5, which Math.Round makes 38.
			/// </summary>
			private void progressTracker(FileStream streamToTrack, ref bool keepTracking)
			{
				int lastPercent = -1;
				while (keepTracking)
				{
					int pc = (int) Math.Round(100d * ((double)streamToTrack.Position / (double)streamToTrack.Length));
					if (pc != lastPercent)
					{
						UploadProgressCB?.Invoke(pc);
					}
					lastPercent = pc;
					Thread.Sleep(100);
				}
			}

			/// <summary>
			/// The layout depends on whether a retry callback was given; Retry runs the callback
			/// and then destroys the window. The file link opens the zip's location for manual
			/// attachment. Any exception while building is logged, the window is destroyed, and
			/// null is returned.
			/// </summary>
			private Window ShowUploadFailDialog(Action _retryCallback)
			{
				Window win = null;
				bool canRetry = _retryCallback != null;
				try
				{
					List<IGadget> widgets = LayoutManager.CreateLayout(canRetry ? "BugReport_UploadError2": "BugReport_UploadError_NoRetry2");
					win = widgets[0] as Window;

					Button btnClose = win.FindGadget<Button>("btn_cancel", true);
					Button btnRetry = win.FindGadget<Button>("btn_retry", true);

					Label errorLabel = win.FindGadget<Label>("label_error", true);
					EmbeddedLinkLabel linkLabel = win.FindGadget<EmbeddedLinkLabel>("file_link_label", true);
					EmbeddedLinkLabel retryLabel = win.FindGadget<EmbeddedLinkLabel>("attach_retry_label", true);

					btnClose.OnButtonClick += () => win.Destroy();
					if (btnRetry != null)
					{
						btnRetry.OnButtonClick += () =>
						{
							_retryCallback?.Invoke();
							win.Destroy();
						};
					}


					string zipName = RalvoVel.GetFileName(zipFile);
					errorLabel.LocalisationArguments = new[] { strIssue };
					linkLabel.LocalisationArguments = new[] { zipName };
					// Without an issue link the retry label shows retry text, or is hidden when no
					// retry is possible. With a link, the no-retry case switches to the attach
					// caption and the link becomes its argument.
					if (string.IsNullOrEmpty(issueLink))
					{
						if (canRetry)
							retryLabel.LocalisationCaption = "BugReport_UploadFailRetry";
						else
							retryLabel.RequestDisabled = true;
					}
					else
					{
						if (!canRetry)
							retryLabel.LocalisationCaption = "BugReport_UploadFail_Attach";
						retryLabel.LocalisationArguments = new[] { issueLink };
					}
					linkLabel.OnLinkClick = _linkIndex => FileSystem.OpenLocation(zipFile);

					IDE.WindowManager.AddWindow(win, false, false);
					IDE.WindowManager.SetFocus(win);
				}
				catch (Exception e)
				{
					Log.WriteLine(eLog.Critical, "BugReport:ShowUploadFailDialog exception :{0}", e.Message);
					win?.Destroy();
					win = null;
				}

				return win;
			}
			private static bool s_testUploadFail = false;
		}

		/// <summary>
		/// Serialised as the JSON body of the issue POST; title, body and labels are the field
		/// names sent. The body is Markdown with a heading per section, and the optional sections
		/// appear only when their value is non-empty.
		/// </summary>
		private class PostData
		{
			private const int kMAX_TITLE_LEN = 255;
			private const int kMAX_BODY_LEN = 50000;
			public string title { get; set; }
			public string body { get; set; }
			public string[] labels { get; set; }
			public PostData(string _title, string _description, string _steps, bool _private, List<string> _attachedFiles, string _category, string _manualURL, bool _projectIncluded, long _platformsMask, bool _crashDumpIncluded = false)
			{
				title = _title;
				// Actual body text content of the report
				StringBuilder body_text = new StringBuilder();
				body_text.AppendLine("### Description");
				body_text.AppendLine(_description.Trim());
				if (!string.IsNullOrEmpty(_manualURL))
				{
					body_text.AppendLine();
					body_text.AppendLine("### Manual Link");
					body_text.AppendLine(_manualURL.Trim());
				}
				if (!string.IsNullOrEmpty(_steps))
				{
					body_text.AppendLine();
					body_text.AppendLine("### Steps To Reproduce");
					body_text.AppendLine(_steps.Trim());
				}
				string runtime_version_current = RuntimeEntry.Active != null ? RuntimeEntry.Active.Version.ToString() : "<unknown>";
				string ide_version = Assembly.GetEntryAssembly().GetName().Version.ToString();

				body_text.AppendLine();
				body_text.AppendLine("### Which version of GameMaker are you reporting this issue for?");
				string strVersions = "IDE v" + ide_version + " Runtime v" + runtime_version_current;
				string strPlatform = Platform.OSTypeFullName + " " + Platform.OSVersionNumber;

				body_text.AppendLine(strVersions);
				body_text.AppendLine();
				body_text.AppendLine("### Which operating system(s) are you seeing the problem on?");
				body_text.AppendLine(strPlatform);

				List<string> platLabels = PlatformLabels(_platformsMask);
				if (platLabels.Any())
				{
					body_text.AppendLine();
					body_text.AppendLine("### Which platform(s) are you seeing the problem on?");
					body_text.AppendLine(string.Join(", ",platLabels));
				}

				var strippedPaths = _attachedFiles.Select(_fname => RalvoVel.GetFileName(_fname));
				if (strippedPaths.Any()) // Add bullet points for each file attached
				{
					body_text.AppendLine();
					body_text.AppendLine("### Attached Files");
					foreach (var file in strippedPaths)
					{
						body_text.AppendLine($"* {file}");
					}
				}

				body = body_text.ToString();

				// Truncation runs after every section is added, so a long description can push
				// later sections out. A 300-character title keeps 252 characters plus "..." (255
				// in total), and the body is capped at 50,000 the same way.
				if (title.Length > kMAX_TITLE_LEN)
				{
					title = title.Substring(0, kMAX_TITLE_LEN-3) + "...";
				}

				if (body.Length > kMAX_BODY_LEN)
				{
					body = body.Substring(0, kMAX_BODY_LEN-3) + "...";
				}

				// Labels come out in this order: private, category tag, project, dump, then
				// console platform labels.
				List<string> labelList = new List<string>();

				// Private or Public
				if (_private)
				{
					labelList.Add("private");
				}
				// Tag selected
				if (!string.IsNullOrEmpty(_category))
				{
					labelList.Add(_category);
				}

				// Project attached?
				if (_projectIncluded)
				{
					labelList.Add("project");
				}

				// Crash dump attached?
				if (_crashDumpIncluded)
				{
					labelList.Add("dump");
				}

				// Platform labels
				long conMask = ConsoleTargetsMask;
				// Console labels are added only when every selected target is a console: each name
				// gets a "_" prefix, and one name is renamed first. A mixed selection adds no
				// platform labels.
				long onlyConsoles = _platformsMask & conMask;
				long otherLabels = _platformsMask & ~conMask;
				if (onlyConsoles != 0 && otherLabels == 0)
				{
					foreach (string label in PlatformNames(onlyConsoles))
					{
						string lab = label;
						if (lab == "xboxseriesxs") lab = "xbox-series";
						labelList.Add("_" + lab);
					}
				}

				labels = labelList.ToArray();
			}

		}
		/// <summary>
		/// Shape that Newtonsoft fills from the server JSON. A non-null github.issue is what
		/// DoSendReport treats as success; detailedErrors is filled by ParseResponse, not by the
		/// server.
		/// </summary>
		private class ServerResponse
		{
			// These fields are extra to server response
			public string detailedErrors;

			// All the fields on server response
			public string upload_url { get; set; }
			public string download_url { get; set; }
			public Github github { get; set; }

			public class Error
			{
				public string code { get; set; }
				public string message { get; set; }
				public string details { get; set; }
			}

			public class Issue
			{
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

		}

		/// <summary>
		/// Exists because responses are duplicated!!! once in a serialized string the second time deserialized from the first...
		/// </summary>
		public class ErrorDetails
		{
			private string message { get; set; }
			/// <summary>
			/// Only errors[].message is read, from the JSON string in github.error.details.
			/// </summary>
			public ErrorEntry[] errors { get; set; }
			public class ErrorEntry
			{
				public string message { get; set; }
			}
		}

		/// <summary>
		/// Runs on a new task. It refreshes the access token, only logging a failure, and POSTs the
		/// JSON with a bearer header when a token exists. An error status surfaces as WebException,
		/// and its body is parsed too, so the server's error still reaches DoSendReport. The result
		/// is handed to the UI through OnPostInput.
		/// </summary>
		private void SendReport(Action<ServerResponse, string> _result)
		{
			Task t = new Task(() =>
			{
				string strResult = null;

				string errorMessage = null;
				ServerResponse responseObj = null;

				// This should be a server address, or an address bounce through a load balancer.
				string strSendURI = MacroExpansion.Expand("${gm_io_api}/api/github/issues");

				// refresh the user credentials if possible
				if (!IDE.CurrentUser.RefreshAccessToken())
				{
					Log.WriteLine(eLog.Critical, "BugReport:SendReport RefreshAccessToken failed");
				}

				// Send bug report to the server
				HttpWebRequest request = HttpUtil.CreateWebRequest(MacroExpansion.Expand(strSendURI)) as HttpWebRequest;
				// ReSharper disable once PossibleNullReferenceException
				request.Method = "POST";
				// get authenticated user access token from the server
				string access_token = IDE.CurrentUser.AccessToken;
				if (!string.IsNullOrEmpty(access_token))
					request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + access_token);
				request.ContentType = "application/json";

				// The category ID is turned into its issue label here; the manual URL is sent only
				// for the documentation category.
				string strCategoryTag = BugCatToTag(ms_savedReport.CategoryID);
				string strManualURL = null;
				if (ms_savedReport.CategoryID == kCategory_ManualBug)
				{
					strManualURL = ms_savedReport.ManualURL;
				}

				bool bIncludesProject = ms_savedReport.IncludeProject; //<-- explicitly use this field - DON'T set as property field
				// An attachment ending in ".yyz", in any letter case, also marks the report as
				// including a project.
				bIncludesProject |= ms_savedReport.AttachedFiles.Any(_path => RalvoVel.GetExtension(_path).ToLower() == ".yyz");

				string body = JsonConvert.SerializeObject(new PostData(
				                                                 ms_savedReport.Title
				                                                 , ms_savedReport.Description
				                                                 , ms_savedReport.Steps
				                                                 , ms_savedReport.IsPrivate()
				                                                 , ms_savedReport.AttachedFiles
				                                                 , strCategoryTag
				                                                 , strManualURL
				                                                 , bIncludesProject
				                                                 , mPlatformsMask
				                                                 , IsCrashReport
				                                                 ));

				byte[] postBytes = Encoding.UTF8.GetBytes(body);

				if (HttpUtil.ms_logging)
				{
					HttpUtil.LogWebRequest(request, postBytes); //<-- this also closes the request
				}

				Stream postStream = null;
				try
				{
					// try to POST
					using (postStream = request.GetRequestStream())
					{
						postStream.Write(postBytes, 0, postBytes.Length);
					}

					// read response
					using (WebResponse response = request.GetResponse())
					{
						if (response != null)
						{
							using (StreamReader sreader = new StreamReader(response.GetResponseStream()))
							{
								strResult = sreader.ReadToEnd();
								responseObj = ParseResponse(strResult);
								if (HttpUtil.ms_logging)
								{
									HttpUtil.LogHttpResponse((HttpWebResponse)response, strResult);
								}
							}
						}
					}
				}
				catch (WebException e)
				{
					// if we got a WebException we might need to actually read the response from e.Response - that's where the error message(s) live
					Log.WriteLine(eLog.Critical, "BugReport:SendReport WebException: {0}", e.ToString());

					// compile an actual error message...
					errorMessage = e.Message;

					// if we got an error message back as well as the HTTP status code process further
					if (e.Response != null)
					{
						string strErrorResponse = null;
						using (Stream responseStream = e.Response.GetResponseStream())
						{
							using (StreamReader errorResponse = new StreamReader(responseStream))
							{
								strErrorResponse = errorResponse.ReadToEnd();
								if (!string.IsNullOrEmpty(strErrorResponse))
								{
									responseObj = ParseResponse(strErrorResponse);
								}
							}

						}
						HttpUtil.LogHttpResponse((HttpWebResponse)e.Response, strErrorResponse);
					}
				}
				catch (Exception e)
				{
					Log.WriteLine(eLog.Critical, "BugReport:SendReport Exception: {0}", e.ToString());
					errorMessage = e.Message;
				}

				// get back to UI thread to process results, etc
				WindowManager.OnPostInput += () =>
				{
					// The handler removes itself, so _result runs once; responseObj, errorMessage
					// or both may be null.
					WindowManager.OnPostInput.RemoveThis();
					_result.Invoke(responseObj, errorMessage);
				};
			});
			t.Start();
		}

		/// <summary>
		/// Empty input gives null, and invalid JSON is logged and gives null as well.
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
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, "BugReport:Error parsing response:'{0}' :{1}", _json, e.Message);
			}

			// gauranteed to be a serialized copy of something else???
			string errDetails = response?.github?.error?.details;
			// When details holds JSON with an errors array, the messages are joined with newlines
			// into detailedErrors. For example, two entries "a" and "b" give "a\nb". A details
			// string that fails to parse leaves detailedErrors null.
			if (errDetails != null)
			{
				try
				{
					ErrorDetails edetails = JsonConvert.DeserializeObject<ErrorDetails>(errDetails);
					var messages = edetails?.errors?.Select(_err => _err.message);
					if (messages != null && messages.Any())
					{
						string msgs = string.Join("\n", messages);

						// legacy code pushed all errors into one message string and os it was saved with crashlogs...
						// so this now means we have to (be carefull and) not strip that message out.
						// get the response back to a kind of similar (but seperated) format as it used to be
						response.detailedErrors = msgs;
					}
				}
				catch (Exception)
				{
					// ignored
				}
			}

			return response;
		}

		/// <summary>
		/// The "BugReport" folder under the expanded user directory, holding the saved JSON and a
		/// copy of the UI log.
		/// </summary>
		private string SavedReportDirectory => RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), kBugReportDir);

		/// <summary>
		/// Snapshot of the form. It is serialised into the package as bugreport.json and into the
		/// user directory for restoring a later session.
		/// </summary>
		private class SavedReport
		{
			public string Title { get; set; }
			public string Description { get; set; }
			public string Steps { get; set; }
			public string Visibility { get; set; }
			public bool IncludeProject { get; set; }
			public bool IncludePrefabs { get; set; }
			public string CategoryID { get; set; }
			public List<string> UsedPrefabs { get; set; }

			public List<string> AttachedFiles { get; set; }

			public string CreationTime { get; set; }

			/// <summary>
			/// Visibility holds the eBugReportVis value name, so only the exact text "Private"
			/// counts as private.
			/// </summary>
			public bool IsPrivate() => Visibility == eBugReportVis.Private.ToString();

			public string ManualURL { get; set; }

			/// <summary>
			/// Saves the platform list this bug applies to, only for game or rtm output bugs.
			/// </summary>
			public long PlatformsMask { get; set; }
		}

		/// <summary>
		/// Copies the whole form into ms_savedReport. The prefab answer is read even when its row
		/// is hidden. The platform mask is kept only for in-game and build, and CreationTime is UTC
		/// text in the current culture's format.
		/// </summary>
		private void MakeSavedReport()
		{
			SavedReport sr = new SavedReport();
			sr.Title = mTitleTextbox.Text;
			sr.Description = mDescTextbox.Text;
			sr.Steps = mStepsTextbox?.Text;
			sr.IncludeProject = mIncludeProjectCombo.ValueToString() == eBugRepYesNo.Yes.ToString();
			sr.IncludePrefabs = mIncludePrefabsCombo.ValueToString() == eBugRepYesNo.Yes.ToString();
			sr.UsedPrefabs = mListOfPrefabsUsed;
			string ivs = mIssueVisCombo.ValueToString();
			sr.Visibility = ivs;
			sr.AttachedFiles = AttachedFilePaths;
			sr.CategoryID = mCategoryCombo.ValueToString();
			string createTime = DateTime.UtcNow.ToString();
			sr.CreationTime = createTime;
			sr.ManualURL = mManualURLTextbox.Text;
			sr.PlatformsMask = sr.CategoryID == kCategory_InGame || sr.CategoryID == kCategory_Build ? mPlatformsMask : 0;

			ms_savedReport = sr;
		}

		/// <summary>
		/// Runs from Dispose. It creates the folder, writes the report JSON and adds the UI log as
		/// original_ui.log; a serialisation error is logged, and the log is saved regardless.
		/// </summary>
		private void WriteSavedReport()
		{
			if (ms_savedReport == null)
				return;
			string savedDir = SavedReportDirectory;
			FileIO.CreateFolder(savedDir);
			try
			{
				string contents = JsonConvert.SerializeObject(ms_savedReport, Formatting.Indented);
				FileSystem.WriteText(RalvoVel.Combine(savedDir, kBugReportJsonFile), contents, eFileMode.Create);
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, "BugReport:Error saving report:{0}", e.Message);
			}
			CrashReporter.SaveUILog(savedDir, "original_ui.log");
		}

		/// <summary>
		/// Removes only the JSON file; the log copy beside it is left.
		/// </summary>
		private void DeleteSavedReport()
		{
			string savedDir = SavedReportDirectory;
			FileSystem.DeleteFile(RalvoVel.Combine(savedDir, kBugReportJsonFile));
		}

		/// <summary>
		/// A missing or empty file leaves ms_savedReport unchanged, and parse errors are logged
		/// without replacing it.
		/// </summary>
		private void LoadSavedReport()
		{
			string savedFile = RalvoVel.Combine(SavedReportDirectory, kBugReportJsonFile);
			string contents = FileIO.ReadTextFile(savedFile);
			if (!string.IsNullOrEmpty(contents))
			{
				try
				{
					SavedReport sr = JsonConvert.DeserializeObject<SavedReport>(contents);
					if (sr != null)
					{
						ms_savedReport = sr;
					}
				}
				catch (Exception e)
				{
					Log.WriteLine(eLog.Critical, "BugReport:Error loading saved report:{0}", e.Message);
				}
			}
		}
		/// <summary>
		/// Loads from disk only when no report is held in memory, then restores fields only while
		/// the form exists. Attachments are filtered to files that still exist.
		/// </summary>
		private void ApplySavedReport()
		{
			if (ms_savedReport == null)
				LoadSavedReport();
			if (ms_savedReport != null && m_window != null)
			{
				mTitleTextbox.Text = ms_savedReport.Title;
				mDescTextbox.Text = ms_savedReport.Description;
				if (mStepsTextbox != null && ms_savedReport.Steps != null)
				{
					mStepsTextbox.Text = ms_savedReport.Steps;
				}
				if (ms_savedReport.IncludePrefabs)
					mIncludePrefabsCombo.ValueFromString(eBugRepYesNo.Yes.ToString());
				else
					mIncludePrefabsCombo.ValueFromString(eBugRepYesNo.No.ToString());

				if (ms_savedReport.IncludeProject)
					mIncludeProjectCombo.ValueFromString(eBugRepYesNo.Yes.ToString());
				else
					mIncludeProjectCombo.ValueFromString(eBugRepYesNo.No.ToString());

				// Visibility is forced to Public when the row is hidden; otherwise a saved value
				// is restored.
				if (mIssueVisPanel.RequestDisabled) // not enterprise
				{
					mIssueVisCombo.ValueFromString(eBugReportVis.Public.ToString());
				}
				else if (!string.IsNullOrEmpty(ms_savedReport.Visibility))
				{
					mIssueVisCombo.ValueFromString(ms_savedReport.Visibility);
				}

				if (!string.IsNullOrEmpty(ms_savedReport.CategoryID))
				{
					mCategoryCombo.ValueFromString(ms_savedReport.CategoryID);
				}

				if (ms_savedReport.AttachedFiles != null)
				{
					List<string> attachedFiles = new List<string>();
					foreach (var file in ms_savedReport.AttachedFiles)
					{
						if (FileIO.CheckFileExists(file))
							attachedFiles.Add(file);
					}

					if (attachedFiles.Any())
						AddAttachedFiles(attachedFiles);
				}

				long allowedTargets = AllowedPlatformsMask;
				// Saved platforms are limited to those allowed now; a saved 0b0110 with allowed
				// 0b0011 becomes 0b0010.
				mPlatformsMask = ms_savedReport.PlatformsMask & allowedTargets;
				mManualURLTextbox.Text = ms_savedReport.ManualURL;
			}
		}


		//- IDisposable stuff ----------------
		public void Dispose()
		{
			Dispose(true);
			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		// Dispose(bool disposing) executes in two distinct scenarios.
		// If disposing equals true, the method has been called directly
		// or indirectly by a user's code. Managed and unmanaged resources
		// can be disposed.
		// If disposing equals false, the method has been called by the
		// runtime from inside the finalizer and you should not reference
		// other objects. Only unmanaged resources can be disposed.
		protected virtual void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if (!this.disposed)
			{
				// If disposing equals true, dispose all managed
				// and unmanaged resources.
				if (disposing)
				{
					// Dispose managed resources.
					if (ms_savedReport != null)
						WriteSavedReport();
				}

				// Note disposing has been done.
				disposed = true;

			}
		}

		/// <summary>
		/// Through Dispose(false), finalisation never writes the saved report; only an explicit
		/// Dispose() does.
		/// </summary>
		~CreateBugReportModule()
		{
			Dispose(false);
		}
		
		static bool s_testSendReportFail = false;
		static bool s_testTooLong = false;

		const string kBugReportDir = "BugReport";
		const string kBugReportJsonFile = "bug_report.json";


		//- gui stuff-------------------------------

		private static SavedReport ms_savedReport;

		/// <summary>
		/// One attachment row: the file name fills the remaining width and a 16-pixel close button
		/// sits at the end of a 20-pixel-high row. FilePath keeps the full path for duplicate
		/// checks and AttachedFilePaths.
		/// </summary>
		private class FileItemGadget : Grid
		{
			public Label mLabel;
			public Button mDeleteButton;
			public string FilePath;

			public FileItemGadget(string _filePath)
			{
				FilePath = _filePath;
				GridColumnLayout = new[]
				{
					new GridLayout(1f, eGridLayoutMode.RemainingSpace, false),			//<-- label gets the remainder of the space (star sized)
					new GridLayout(16f, eGridLayoutMode.Pixel, true)		//<-- button is 16 pixels wide (and not user resizeable)
				};
				Height = new GUIAlignmentInput(20.0f, eGUIAlignmentMode.Pixel, true);
				mLabel = new Label();
				mLabel.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);	//fixes weird hang when initially opened 
				string name = RalvoVel.GetFileName(_filePath);
				mLabel.Caption = name;
				AddChildGadget(mLabel, columnIndex: 0, columnSpan: 1);

				mDeleteButton = new CloseButton();
				mDeleteButton.Right = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false); //fixes weird hang when initially opened 
				AddChildGadget(mDeleteButton, columnIndex: 1, columnSpan: 1);
			}
		}

		private Label mUploadingLabel;
		private ProgressBar mProgressBar;
		private Button mCancelUploadBtn;
		/// <summary>
		/// Created for each success dialog, cancelled by the cancel-upload button and disposed in
		/// Shutdown.
		/// </summary>
		private CancellationTokenSource mCTS;

		// ReSharper disable once InconsistentNaming
		private string[] m_gzLogsToInclude;
		// To cleanup after (success only) if log was saved
		// ReSharper disable once InconsistentNaming
		private string[] m_gzLogsToDelete;
	}
}
