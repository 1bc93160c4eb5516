/*
 * Drives the start screen's new-project dialog. It builds the dialog from a named layout, lists
 * official templates from a ProjectTemplateManager together with user templates read from local
 * archives, and lets the user pick either a blank project or one template. After checking the
 * project name and location, it creates the project folder and then makes a blank project, imports
 * a user archive, or downloads and imports an official package. The selection lives in
 * m_selectedTemplate, where null means blank, and m_bDownloading and m_projectFolder drive cleanup
 * when a download fails or is cancelled. Init resets the dialog before it is shown again, and
 * Destroy tears it down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.User.Marketplace;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
	/// <summary>
	/// Gadget references in the fields below are looked up by name in CreateLayout, so every method
	/// except the constructor path assumes that layout has been created.
	/// </summary>
	class NewProjectPanel
	{
		#region Private Enumerated Types
		/// <summary>
		/// FilterTypeChanged casts the combo's selected index straight to this enum, so the combo's
		/// item order must match the declared order here (index 0 is ShowAll).
		/// </summary>
		private enum eTemplateFilter
		{
			ShowAll,
			Official,
			User,
		}
		#endregion

		#region Public Members

		/// <summary>
		/// Set to null by Destroy; PopulateTemplates checks it and does nothing once the dialog is
		/// gone or not yet built.
		/// </summary>
		public GUIBase					RootPanel;
		public IWindowInterface			WindowInterface { get; private set; }

		#endregion

		#region Private Members

		private GUIBase					m_projTypeSelectPanel;
		private GUIBase					m_templateInfoPanel;
		private GUIBase					m_detailsPanel;
		private GUIBase					m_noSelectionPanel;

		private Grid					m_projDetailsContainer;
		private GUIBase					m_projButtonsContainer;
		private GUIBase					m_templateDescStack;
		private GUIBase					m_blankDescStack;

		private Image					m_closeIcon;

		private Grid					m_loadingPanel;

		private GUIBase					m_templatePanel;
		private StackPanel				m_templateStack;
		private ScrollPanel				m_templateScrollPanel;

		private Button					m_btnNewBlank;
		private Image					m_btnNewBlank_Icon;
		private Label					m_btnNewBlank_Label;

		private ComboBox				m_filterCombo;
		private Label					m_titleLabel;

		private GUIBase					m_offlinePanel;
		/// <summary>
		/// When true, SortFilterTemplates keeps only templates with a local file, and
		/// OnTemplatesUpdated repopulates on every manager update, not just new lists.
		/// </summary>
		private bool					m_bOfflineDisplay = false;

		private Label					m_templateNameLabel;
		private Image					m_templateImage;
		private ScrollPanel				m_descScrollPanel;
		private Label					m_templateDescLabel;
		private Label					m_templateDiffLabel;
		private Image					m_loadingImage;
		private Label					m_loadingLabel;
		private Label					m_errorLabel;
		private Button					m_loadCancelButton;
		/// <summary>
		/// Last progress value passed in, in the 0..1 range that UpdateDownloadProgress turns into
		/// a percentage.
		/// </summary>
		private float					m_downloadProgress = 0.0f;
		/// <summary>
		/// True only while a package download started by LoadDemoTemplate is running (or while its
		/// error path is being reported); CancelDownload aborts and deletes the project folder only
		/// when this is set.
		/// </summary>
		private bool					m_bDownloading = false;

		private TextBox					m_nameTextbox;
		private FileInputGadget			m_locationBrowse;
		private Label					m_projNameWarningLabel;		
		private Button					m_btnCancel;
		private Button					m_btnGo;

		private ProjectTemplateManager	m_demoMan;
		private eTemplateFilter			m_templateFilter = eTemplateFilter.ShowAll;
		/// <summary>
		/// Null stands for the blank project (or no choice yet); DoCreateProject takes the blank
		/// branch when this is null.
		/// </summary>
		private ITemplateProject		m_selectedTemplate = null;	// SSTemplateItem or SSUserTemplateItem
		/// <summary>
		/// Full path of the .yyp file, built in OnGoClick and read later by the import and
		/// analytics calls after the folder has been created.
		/// </summary>
		private string					m_selectedProjectPath = null;
		/// <summary>
		/// Project folder created by DoCreateProject; DownloadComplete and CancelDownload delete it
		/// if the template cannot be loaded.
		/// </summary>
		private string					m_projectFolder = null;

		/// <summary>
		/// Display names of templates selected since the last Init; being a set, a template picked
		/// several times counts once in the analytics list.
		/// </summary>
		private HashSet<string>			m_viewedTemplates = new HashSet<string>();

		/// <summary>
		/// Index order matters to ShowTourIcons: 0 is the frame icon, 1 the project type icon, 2
		/// the project name icon, as assigned in CreateLayout.
		/// </summary>
		private SSTourIcon[]			m_tourIcons = new SSTourIcon[3];

		private bool					m_bUserTemplatesReady = false;
		/// <summary>
		/// Filled by AddUserTemplate's info callbacks and merged with the manager's official items
		/// each time PopulateTemplates runs.
		/// </summary>
		private List<UserTemplateProject>		m_userTemplates = new List<UserTemplateProject>();
		#endregion

		#region Styles
		/// <summary>
		/// Applied to the blank button's icon and label while it is not pressed (Init,
		/// SelectTemplate); the down colour is used by NewBlankClick.
		/// </summary>
		[CSS("button_up_colour", "text/icon colour for new blank button")]
		public Core.Utils.Colour NewButtonUpColour { get; set; } = Core.Utils.Colour.White;
		[CSS("button_down_colour", "text/icon colour for new blank button")]
		public Core.Utils.Colour NewButtonDownColour { get; set; } = Core.Utils.Colour.White;
		/// <summary>
		/// Drawn as a box over the template image's content area by the OnRender handler set in
		/// CreateLayout.
		/// </summary>
		[CSS("frame_colour", "template frame colour")]
		public Core.Utils.Colour FrameColour { get; set; }  
		#endregion

		#region Events
		public event Action			OnCancel;
		public event Action			OnGo;
		/// <summary>
		/// Argument is true when a template was chosen and false when the blank project was chosen.
		/// </summary>
		public event Action<bool>	OnTemplateSelect;	// user has selected a demo template
		#endregion

		#region Public Methods

		/// <summary>
		/// Subscribes before enumerating user templates. If the enumeration callback runs before
		/// CreateLayout, PopulateTemplates returns at once because RootPanel is still null.
		/// </summary>
		public NewProjectPanel(IWindowInterface _wi, ProjectTemplateManager _demoMan)
		{
			WindowInterface = _wi;
			m_demoMan = _demoMan;
			m_demoMan.OnTemplatesUpdated += OnTemplatesUpdated;

			StyleManager.Set(this, "ss_newprojpanel_style");
						
			// Enumerate local user templates
			EnumerateUserTemplates();

			CreateLayout();
		}

		/// <summary>
		/// Unsubscribing first stops later manager updates from reaching this panel; nulling
		/// RootPanel makes any pending PopulateTemplates call return early, and clearing the events
		/// drops outside handlers.
		/// </summary>
		public void Destroy()
		{
			m_demoMan.OnTemplatesUpdated -= OnTemplatesUpdated;
			RootPanel.Destroy();
			RootPanel = null;
			OnCancel = null;
			OnGo = null;
			OnTemplateSelect = null;
		}

		/// <summary>
		/// Offline display filters on HasLocalFile, so it is rebuilt even on progress-only updates;
		/// online, only a new list causes a rebuild.
		/// </summary>
		private void OnTemplatesUpdated(bool _newList)
		{
			// Has the cloud list of templates been refreshed, or has first manifest download completed?
			// _newList = false means we've updated the download progress of official templates.
			if (_newList || m_bOfflineDisplay)
			{
				PopulateTemplates();
			}
		}

		private void CreateLayout()
		{
			// The first element the layout returns is taken as the dialog root, and every later
			// gadget is looked up under it.
			GUIBase frame = WindowInterface.CreateLayout("SS_NewProjectFrame2")[0] as GUIBase;
			RootPanel = frame;

			m_btnNewBlank = frame.FindGadget<Button>("new_blank_button", true);
			m_btnNewBlank_Icon = m_btnNewBlank.FindGadget<Image>("new_blank_icon", true);
			m_btnNewBlank_Label = m_btnNewBlank.FindGadget<Label>("new_blank_label", true);

			m_filterCombo = frame.FindGadget<ComboBox>("filter_combo", true);

			m_offlinePanel = frame.FindGadget("offline_panel", true);
			// Stays hidden until SetOffline(true) changes the offline state.
			m_offlinePanel.RequestDisabled = true;

			m_templateStack = frame.FindGadget<StackPanel>("template_stack", true);
			m_templateScrollPanel = frame.FindGadget<ScrollPanel>("template_scroll_panel", true);
			m_titleLabel = frame.FindGadget<Label>("title_label", true);

			m_noSelectionPanel = frame.FindGadget("empty_panel", true);
			m_projDetailsContainer = frame.FindGadget<Grid>("proj_details_container", true);
			m_projButtonsContainer = frame.FindGadget("proj_buttons_container", true);

			m_loadingPanel = frame.FindGadget<Grid>("loading_panel", true);
			m_loadingImage = m_loadingPanel.FindGadget<Image>("loading_image", true);
			m_loadingLabel = m_loadingPanel.FindGadget<Label>("loading_label", true);
			m_errorLabel = m_loadingPanel.FindGadget<Label>("error_label", true);
			m_loadCancelButton = m_loadingPanel.FindGadget<Button>("loading_cancel_button", true);
			// The same button is relabelled OK after an error in DownloadComplete; in either case
			// CancelDownload hides the loading UI, and it aborts only if a download is still
			// running.
			m_loadCancelButton.OnButtonClick += () => this.CancelDownload();

			m_templatePanel = frame.FindGadget<Grid>("template_grid", true);

			m_detailsPanel = frame.FindGadget("details_panel", true);
			m_templateNameLabel = frame.FindGadget<Label>("template_name", true);
			m_templateInfoPanel = frame.FindGadget("template_info_panel", true);
			m_templateImage = frame.FindGadget<Image>("template_image", true);
			m_templateDescLabel = frame.FindGadget<EmbeddedLinkLabel>("template_desc_label", true);
			m_templateDiffLabel = frame.FindGadget<Label>("template_diff_label", true);
			m_descScrollPanel = frame.FindGadget<ScrollPanel>("template_desc_scrollpanel", true);
			m_blankDescStack = frame.FindGadget("blank_desc_stack", true);
			m_templateDescStack = frame.FindGadget("template_desc_stack", true);

			m_projTypeSelectPanel = frame.FindGadget("projtype_select_panel", true);

			m_nameTextbox = frame.FindGadget<TextBox>("name_textbox", true);
			m_locationBrowse = frame.FindGadget<FileInputGadget>("location_browse", true);
			m_projNameWarningLabel = frame.FindGadget<Label>("existing_project_name_label", true);
			m_projNameWarningLabel.Caption = string.Empty;

			m_locationBrowse.FolderOnly = true;
			m_locationBrowse.ShowNewFolder = true;
			string projectsPath = GetProjectsPath();
			m_locationBrowse.TextBox.Text = projectsPath;
			// Clearing the last scanned folder forces the next CheckProjectLocation to list the
			// folder again instead of reusing the cache.
			m_lastScanDir = null;

			// Any change to the location gadget sets locationBrowseChangedByUser, after which
			// SetActualProjectsLocation no longer overwrites the chosen folder.
			m_locationBrowse.OnValueChanged += (string _path) =>
			{
				UpdateGoButtonState();
				CheckProjectLocation();

				locationBrowseChangedByUser = true;
			};

			char[] invalidChars = Core.Utils.RalvoVel.GetInvalidFileNameChars();
			string invalidCharsString = new string(invalidChars);

			// Blocks characters invalid in file names as they are typed; OnGoClick still runs
			// ValidateProjectName before creating anything.
			m_nameTextbox.InvalidChars = invalidCharsString;
			m_nameTextbox.OnTextChanged += (string _text) =>
			{
				UpdateGoButtonState();
				UpdateProjNameWarning();
			};

			m_btnCancel = frame.FindGadget<Button>("cancel_button", true);
			m_btnGo = frame.FindGadget<Button>("go_button", true);

			m_tourIcons[0] = frame.FindGadget<SSTourIcon>("touricon_frame", true);
			m_tourIcons[1] = frame.FindGadget<SSTourIcon>("touricon_projtype", true);
			m_tourIcons[2] = frame.FindGadget<SSTourIcon>("touricon_projname", true);

			m_btnNewBlank.OnButtonClick += new ButtonClick(NewBlankClick);
			// Only raises OnCancel; unlike the close icon it does not call CancelDownload, but the
			// two buttons are deactivated while the loading UI is shown.
			m_btnCancel.OnButtonClick += () => { if (OnCancel != null) { OnCancel(); } }; ;
			m_btnGo.OnButtonClick += new ButtonClick(OnGoClick);

			if (m_filterCombo != null)
			{
				m_filterCombo.SelectionListBox.AddEnumList(typeof(eTemplateFilter), null);
				m_filterCombo.SelectionListBox.SelectFirstItem(true);
				m_filterCombo.OnSelectionChange += new ComboBoxSelectionChange(FilterTypeChanged);
			}

			// Close Button
			m_closeIcon = frame.FindGadget<Image>("close_icon", true);
			m_closeIcon.OnEnter += (float a, float b, Core.Utils.eMouseButtons c) => m_closeIcon.StyleName = "ss_close_icon_over";
			m_closeIcon.OnLeave += (float a, float b, Core.Utils.eMouseButtons c) => m_closeIcon.StyleName = "ss_close_icon_up";
			// Closing first cancels any running download so its project folder is deleted, then
			// raises OnCancel.
			m_closeIcon.OnMouseDown += (float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons) =>
			{
				CancelDownload();
				OnCancel?.Invoke();
			};

			// name textbox: enter-key shortcut
			m_nameTextbox.ConsumeEnter = false;
			m_nameTextbox.OnKeyDown += (global::Core.CoreOS.Input.Key _key, uint _scanCode, global::Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat) =>
			{
				if ((_key == global::Core.CoreOS.Input.Key.Enter) || (_key == global::Core.CoreOS.Input.Key.Enter))
				{
					m_btnGo.ClickButton();
				}
				return false;
			};

			m_templateImage.OnRender += (deltatime, contentArea) =>
			{
				Core.Utils.rect r = contentArea;
				Scene.DrawBox(r.x, r.y, r.w, r.h, FrameColour);
			};
		}

		// last folder a project was created in
		private static string m_defaultProjectPath = null;
		/// <summary>
		/// When set, DownloadComplete turns every non-abort result into an error with a fixed
		/// message.
		/// </summary>
		private static bool bSpoofDownloadError = false;
		/// <summary>
		/// Fixed row height used when ShowProjectDescription(false) collapses the description row.
		/// </summary>
		private static float ms_blankDescHeight = 135.0f;

		/// <summary>
		/// Picks the first usable folder in this order: the folder last used in OnGoClick, the IDE
		/// projects-folder preference, then the expanded projects macro. A candidate is used only
		/// if it is non-empty and exists, so a deleted last folder falls through to the preference.
		/// </summary>
		private static string GetProjectsPath()
		{
			string projects_path = m_defaultProjectPath;

			if (string.IsNullOrEmpty(projects_path) || !Resources.FileIO.CheckFolderExists(projects_path))
			{
				// ide pref
				projects_path = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>("machine.General Settings.Paths.IDE.MyProjectsFolder", false);
				if (string.IsNullOrEmpty(projects_path) || !Resources.FileIO.CheckFolderExists(projects_path))
				{
					// fallback
					projects_path = SolbeTec.Core.Utils.MacroExpansion.Expand("${my_projects_directory}");
				}
			}
			return projects_path;
		}

		/// <summary>
		/// Clears the list and reads template archives; the read callback adds each file, then
		/// repopulates the template list.
		/// </summary>
		private void EnumerateUserTemplates()
		{
			m_userTemplates.Clear();
			// User templates enter m_userTemplates only when GetTemplateInfo calls back, so a call
			// to PopulateTemplates made before that callback runs will not show them yet.
			TemplateProjects.ReadTemplateProjects((List<string> _filenames) =>
			{
				if (_filenames != null)
				{
					foreach (string filename in _filenames)
					{
						AddUserTemplate(filename);
					}
				}

				PopulateTemplates();
				}, true);
		}

		/// <summary>
		/// Paths are normalised first so the same archive reached by two spellings is added once; a
		/// duplicate is logged and skipped. An archive whose info comes back null is never added.
		/// </summary>
		private void AddUserTemplate(string _yyzFilePath)
		{
			string normPath = Resources.FileIO.ResourceReferencePath(_yyzFilePath);

			var exist = m_userTemplates.Find((UserTemplateProject _ut) =>
			{
				return _ut.GetLocalFilePath() == normPath;
			});
			if (exist != null)
			{
				Console.WriteLine("already added template: {0}", normPath );
				return;
			}
			Console.WriteLine("adding user template: {0}", normPath);

			// if we want to render a description, a translated name, the info
			// must be extracted from the zip
			string projectFolder = Core.Utils.RalvoVel.GetDirectoryName(_yyzFilePath);
			string archiveName = Core.Utils.RalvoVel.GetFileNameWithoutExtension(_yyzFilePath);

			TemplateProjects.GetTemplateInfo(_yyzFilePath, (TemplateProjects.TemplateInfo _result) =>
			{
				if (_result != null)
				{
					// Convert from yyz project flags to internal project flags...
					UserTemplateProject userTemplate = new UserTemplateProject(normPath);
					if (_result.Description != null)
					{
						userTemplate.DescriptionUnicode = _result.Description;
					}
					if (_result.ImagePath != null)
					{
						userTemplate.ImageFilePath = _result.ImagePath;
					}
					if (_result.IconPath != null)
					{
						userTemplate.IconFilePath = _result.IconPath;
					}
					userTemplate.ProjectFlags = _result.ProjectFlags;
					m_userTemplates.Add(userTemplate);
				}
			});
		}

		/// <summary>
		/// Checks only that both fields are non-empty; folder existence, name validity and
		/// conflicts are checked later in OnGoClick and DoCreateProject.
		/// </summary>
		private void UpdateGoButtonState()
		{
			// go button is deactivated (disabled) if template location / project name isn't valid
			bool state = !string.IsNullOrEmpty(m_nameTextbox.Text) && !string.IsNullOrEmpty(m_locationBrowse.ValueToString());
			m_btnGo.Deactivated = !state;
		}

		/// <summary>
		/// Folder whose subdirectory names are cached in m_projLocationDirectories; a repeat check
		/// of the same folder reuses the cache.
		/// </summary>
		private string m_lastScanDir;

		private List<string> m_projLocationDirectories = new List<string>();

		// check the project folder directory for dupes with the project name
		private void CheckProjectLocation()
		{
			string dir = m_locationBrowse.ValueToString();
			if (string.IsNullOrEmpty(dir))
			{
				return;
			}

			if (m_lastScanDir != null && dir == m_lastScanDir)
			{
				UpdateProjNameWarning();
				return;
			}
			m_lastScanDir = dir;

			m_projLocationDirectories.Clear();
			m_projNameWarningLabel.Caption = string.Empty;

			if (!string.IsNullOrEmpty(dir))
			{
				SolbeTec.FileAPI.FileSystem.GetDirectoryEntries(dir, (object _result, object _userData) =>
				{
					string[] entries = (string[])_result;
					List<String> results = new List<string>();

					foreach (var entry in entries)
					{
						// filter files
						FileAttributes attr = File.GetAttributes(entry);
						if (attr.HasFlag(FileAttributes.Directory))
						{
							string dirName = new DirectoryInfo(entry).Name;
							results.Add(dirName);
						}
					}

					m_projLocationDirectories = results;
					UpdateProjNameWarning();
				}, (global::Core.CoreOS.FileAPI.FileError code, string description, object _userData) =>
				{
					return;
				});
			}
		}

		// update warning label with error text if a dir exists with the same name as the project
		private void UpdateProjNameWarning()
		{
			// Uses the cached folder names as a quick case-insensitive filter, then confirms on
			// disk. For example, with name "Game" and a subfolder "game", it checks that
			// folder/Game exists and shows SS_ProjDirInUse; any exception here counts as no
			// conflict.
			bool projectHasConflicts = false;
			string proj = m_nameTextbox.Text;
			if (!string.IsNullOrEmpty(proj))
			{
				if (m_projLocationDirectories.Contains(proj, StringComparer.OrdinalIgnoreCase))
				{
					try
					{
						string projectDir = Core.Utils.RalvoVel.Combine(m_locationBrowse.ValueToString(), proj);

						if (Resources.FileIO.CheckFolderExists(projectDir))
						{
							projectHasConflicts = true;
						}
					}
					catch (Exception)
					{
						//ignore
					}
				}
			}

			if (projectHasConflicts)
			{
				m_projNameWarningLabel.LocalisationCaption = "SS_ProjDirInUse";
			}
			else
			{
				m_projNameWarningLabel.Caption = string.Empty;
			}
		}

		#region Filter controls

		// event response: filter type changed
		private void FilterTypeChanged(GUIBase _g)
		{
			// A negative index means the gadget is not in the list, so the filter is left
			// unchanged.
			int index = m_filterCombo.SelectionListBox.GetListItemIndex(_g);
			if (index >= 0)
			{
				m_templateFilter = (eTemplateFilter)index;
				PopulateTemplates();
			}
		}
		#endregion

		#region Common Methods
		// deactivates the project details panel and its buttons
		private void DeactivateDetails(bool _deactivate)
		{
			// Collects every gadget of type GUIBase under the details container and applies the
			// flag to each, then applies it to Cancel and Go, which is how the loading UI locks
			// the form.
			List<GUIBase> children = new List<GUIBase>();
			m_projDetailsContainer.FindGadgets(typeof(GUIBase), children);
			foreach (GUIBase child in children)
			{
				child.Deactivated = _deactivate;
			}

			m_btnCancel.Deactivated = _deactivate;
			m_btnGo.Deactivated = _deactivate;
		}

		#endregion

		#region Panel Flow

		// Prepare dialog to be reopened
		public void Init(bool _offlineMode)
		{
			// Resets the dialog for reuse: hides tour icons, shows the empty-selection panel,
			// clears the selection and name, leaves the loading view, applies offline mode,
			// scrolls to the top, undims the buttons and forgets viewed templates.
			foreach (SSTourIcon tourIcon in m_tourIcons)
			{
				tourIcon.RequestDisabled = true;
			}

			m_noSelectionPanel.RequestDisabled = false;
			m_detailsPanel.RequestDisabled = true;
			m_templateInfoPanel.RequestDisabled = true;

			m_selectedTemplate = null;
			m_btnNewBlank.Pressed = false;
			m_btnNewBlank_Icon.ContentColour = m_btnNewBlank_Label.ContentColour = NewButtonUpColour;

			m_nameTextbox.Text = string.Empty;
			m_nameTextbox.SetTextCursorToEnd();

			ShowLoadingUI(false);

			SetOffline(_offlineMode, true);

			if (m_templateScrollPanel != null)
			{
				m_templateScrollPanel.Scroll(eGUIDirection.Vertical, 0.0f);
			}

			RefreshTemplateSelectState();

			m_viewedTemplates.Clear();
		}

		/// <summary>
		/// Shows only the icon at the given index; an index outside 0..2, such as -1, hides all
		/// three.
		/// </summary>
		public void ShowTourIcons(int _index)
		{
			for (int i = 0; i < m_tourIcons.Length; ++i)
			{
				m_tourIcons[i].RequestDisabled = (_index != i);
			}
		}

		/// <summary>
		/// Acts only when the state changes, so repeating the current value neither toggles the
		/// panel nor repopulates.
		/// </summary>
		public void SetOffline(bool _offline, bool _refresh = true)
		{
			if (m_bOfflineDisplay != _offline)
			{
				m_bOfflineDisplay = _offline;
				m_offlinePanel.RequestDisabled = !_offline;

				if (_refresh)
				{
					PopulateTemplates();
				}
			}
		}

		/// <summary>
		/// Returns a lazy sequence that is evaluated when PopulateTemplates iterates it. Ordering
		/// by the bool puts official items (false) before user ones (true), then by Position, then
		/// by DisplayName; for example an official item at position 2 comes before any user
		/// template.
		/// </summary>
		private IEnumerable<ITemplateProject> SortFilterTemplates(IEnumerable<ITemplateProject> _items)
		{
			IEnumerable<ITemplateProject> items = _items;
	
			// filter

			switch (m_templateFilter)
			{
				case eTemplateFilter.ShowAll:
					// no filter required
					break;
				case eTemplateFilter.Official:
					items = items.Where(_item => _item is TemplateProjectItem);
					break;
				case eTemplateFilter.User:
					items = items.Where(_item => _item is UserTemplateProject);
					break;
			}

			if (m_bOfflineDisplay)
			{
				items = items.Where(_item => _item.HasLocalFile);
			}


			// sort

			// order:
			// official by position then alpha
			// user templates by alpha

			items = items.OrderBy( _item => _item is UserTemplateProject )
				.ThenBy( _item => _item.Position )
				.ThenBy( _item => _item.DisplayName );

			return items;
		}


		/// <summary>
		/// Rebuilds the list from scratch by destroying the last child until none remain, then
		/// adding one button per filtered item.
		/// </summary>
		private void PopulateTemplates()
		{
			if (RootPanel == null  || m_templateStack == null)
			{
				// dialog is closing and destroying
				return;
			}

			List<ITemplateProject> templateAssets = new List<ITemplateProject>(m_demoMan.GetTemplateItems());
			templateAssets.AddRange(m_userTemplates);

			// Filter, sort templates...
			IEnumerable<ITemplateProject> items = SortFilterTemplates(templateAssets);
			
			// delete existing template icons...
			while (m_templateStack.ChildGadgets.Any())
			{
				m_templateStack.ChildGadgets.Last().Destroy();
			}
			
			// generate template gadgets
			foreach (var item in items)
			{
				var btn = new SSTemplateButton(item);

				m_templateStack.AddChildGadget(btn);
				// The icon path can arrive after the list has been rebuilt again, so the button's
				// Destroyed flag is checked before setting the image.
				item.GetIconFilePath((string filename) => {

					if (!btn.Destroyed && item.IconFilePath != null)
					{
						btn.SetImage(item.IconFilePath);
					}
				});

				btn.OnButtonClick += () =>
				{
					SelectTemplate(btn);
				};
			}

			RefreshTemplateSelectState();
		}

		/// <summary>
		/// While details are shown, the button whose AssetItem Id equals the selected Id is pressed
		/// and all others are dimmed; when details are hidden, every button is undimmed.
		/// </summary>
		private void RefreshTemplateSelectState()
		{
			if (!m_detailsPanel.RequestDisabled)
			{
				SSTemplateButton selected = m_templateStack.StackedGadgets
											.Select(_g => _g as SSTemplateButton)
											.Where(_btn => _btn != null)
											.ToList()
											.Find((SSTemplateButton _btn) => _btn.AssetItem.Id == m_selectedTemplate?.Id);
				DimTemplateButtons(selected);
				if (selected != null)
				{
					selected.Pressed = true;
				}
			}
			else
			{
				DimTemplateButtons(null, false);
			}
		}

		// dim template select gadgets
		private void DimTemplateButtons(SSTemplateButton _exceptBtn, bool _dim = true)
		{
			foreach (SSTemplateButton btn in m_templateStack.StackedGadgets
				.Select(_g => _g as SSTemplateButton)
				.Where(_btn => _btn != null)
				.ToList())
			{
				if (btn != _exceptBtn)
				{
					btn.Dimmed = _dim;
					btn.Pressed = false;
				}
			}
		}

		/// <summary>
		/// A null m_selectedTemplate marks the blank choice. It shows the project type panel and
		/// the blank description stack instead of the template info, then revalidates the form and
		/// focuses the name box.
		/// </summary>
		private void NewBlankClick()
		{
			SetActualProjectsLocation();

			DimTemplateButtons(null, true);

			m_noSelectionPanel.RequestDisabled = true;
			m_detailsPanel.RequestDisabled = false;

			m_templateInfoPanel.RequestDisabled = true;
			m_projTypeSelectPanel.RequestDisabled = false;

			m_blankDescStack.RequestDisabled = false;
			m_templateDescStack.RequestDisabled = true;


			m_btnNewBlank.Pressed = true;
			m_btnNewBlank_Icon.ContentColour = m_btnNewBlank_Label.ContentColour = NewButtonDownColour;

			m_templateNameLabel.LocalisationCaption = "SS_NewBlankTemplate";

			// enlarge description text
			ShowProjectDescription(true);

			m_selectedTemplate = null;
			if (OnTemplateSelect != null)
			{
				OnTemplateSelect(false);
			}

			UpdateGoButtonState();
			CheckProjectLocation();

			WindowInterface.SetFocus(m_nameTextbox);
		}

		/// <summary>
		/// Row 1 of the details grid either takes the remaining height or the fixed
		/// ms_blankDescHeight.
		/// </summary>
		private void ShowProjectDescription(bool _show)
		{
			// switch grid layout to show full image. It's fixed pixels normally
			if (m_projDetailsContainer != null)
			{
				if (_show)
				{
					// fill vertical space
					m_projDetailsContainer.GridRowLayout[1] = new GridLayout(1.0f, eGridLayoutMode.RemainingContent);
				}
				else
				{
					// fixed height
					m_projDetailsContainer.GridRowLayout[1] = new GridLayout(ms_blankDescHeight);
				}
			}
		}

		/// <summary>
		/// Mirrors NewBlankClick for a template: it shows the template info and description, fills
		/// the name, image, difficulty and description, stores the asset as the selection, then
		/// revalidates, focuses the name box and records the view.
		/// </summary>
		private void SelectTemplate(SSTemplateButton _btn)
		{
			SetActualProjectsLocation();

			DimTemplateButtons(_btn, true);

			m_btnNewBlank.Pressed = false;
			m_btnNewBlank_Icon.ContentColour = m_btnNewBlank_Label.ContentColour = NewButtonUpColour;

			_btn.Dimmed = false;
			_btn.Pressed = true;

			m_noSelectionPanel.RequestDisabled = true;
			m_detailsPanel.RequestDisabled = false;

			m_templateInfoPanel.RequestDisabled = false;
			m_projTypeSelectPanel.RequestDisabled = true;

			m_blankDescStack.RequestDisabled = true;
			m_templateDescStack.RequestDisabled = false;

			ShowProjectDescription(true);			

			ITemplateProject asset = _btn.AssetItem;

			m_templateNameLabel.Caption = asset.DisplayName;

			// The image may load after the dialog is gone, so the gadget is checked for null and
			// Destroyed before it is set.
			asset.GetImageFilePath((string filename) => {

				if (m_templateImage != null && !m_templateImage.Destroyed && asset.ImageFilePath != null)
				{
					m_templateImage.ImageFlags = eImageFlags.AspectFit;
					m_templateImage.FontImagePath = asset.ImageFilePath;
				}
			});
			m_templateDiffLabel.Caption = asset.Difficulty;

			// description URLs beginning with https do not render as a clickable link (but work fine as http)
			// transform https.. to <a href=..>
				
			string text = FormatLinks(asset.DescriptionUnicode);

			m_templateDescLabel.Caption = text;
			m_descScrollPanel.Scroll(eGUIDirection.Vertical, 0.0f);

			m_selectedTemplate = asset;

			if (OnTemplateSelect != null)
			{
				OnTemplateSelect(true);
			}

			UpdateGoButtonState();
			CheckProjectLocation();

			WindowInterface.SetFocus(m_nameTextbox);

			m_viewedTemplates.Add(asset.DisplayName);
		}

		private string FormatLinks(string _text)
		{
			string output;
			try
			{
				int begin = 0;
				StringBuilder sb = new StringBuilder();

				while (begin < _text.Length)
				{
					int httpBegin = _text.IndexOf("https://", begin);
					if (httpBegin >= 0)
					{
						int urlBegin = httpBegin;
						int urlEnd = -1;

						// find the end of the url: whitespace or end of string
						int scan = urlBegin;
						while (urlEnd < 0)
						{
							if (scan == _text.Length - 1)
							{
								// url is end of string
								urlEnd = scan + 1;
							}
							else if (Char.IsWhiteSpace(_text[scan]))
							{
								urlEnd = scan;
							}
							++scan;
						}

						string url = _text.Substring(urlBegin, urlEnd - urlBegin);

						string newlink = string.Format("<a href=\"{0}\">{1}</a>", url, url);

						sb.Append(_text, begin, urlBegin - begin);
						sb.Append(newlink);

						begin = urlEnd;
					}
					else
					{
						string suffix = _text.Substring(begin, _text.Length - begin);
						sb.Append(suffix);
						break;
					}
				}
				output = sb.ToString();
			}
			catch (Exception _ex)
			{
				output = _text;
				Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "FormatLinks: error formatting text:'{0}' : {1}", _text, _ex.Message);
			}
			return output;
		}

		/// <summary>
		/// Set by the location gadget's change handler; SetActualProjectsLocation leaves the field
		/// alone once it is true.
		/// </summary>
		private bool locationBrowseChangedByUser = false;
		/// <summary>
		/// Refreshes the location field from GetProjectsPath before a selection is shown, unless
		/// the user has changed it.
		/// </summary>
		private void SetActualProjectsLocation()
		{
			// project location entry is persistent. It means the entry can be inconsistent with the current actual projects location. Update it!
			// unless the user has fiddled with it
			if (locationBrowseChangedByUser)
			{
				return;
			}
			m_locationBrowse.TextBox.Text = GetProjectsPath();
		}

		// begin project creation process
		private void OnGoClick()
		{
			string targetFolder = m_locationBrowse.ValueToString();
			string targetFilename = m_nameTextbox.Text;

			if (string.IsNullOrEmpty(targetFolder) || string.IsNullOrEmpty(targetFilename))
			{
				// go button is supposed to be disabled
				return;
			}

			string name = m_nameTextbox.Text;
			string projectPath = Core.Utils.RalvoVel.Combine(m_locationBrowse.ValueToString(), name, name + ".yyp");
			m_selectedProjectPath = projectPath;

			// check if selected project folder exists
			if (!Resources.FileIO.CheckFolderExists(targetFolder))
			{
				// project directory doesn't exist
				StartScreenModule.ShowDialog(() => { return MessageDialog.ShowWarning("Dialog_Error", "SS_DirectoryNotExists", new string[]{ targetFolder }); });
				return;
			}

			m_defaultProjectPath = targetFolder;

			// check the project name is valid before creating the project
			string invalidChars = Utils.ProjectPathHelper.ValidateProjectName(targetFilename);
			if (!string.IsNullOrEmpty(invalidChars))
			{
				StartScreenModule.ShowDialog(() => { return MessageDialog.ShowWarning("Dialog_Error", "Error_InvalidProjectName", new string[] { targetFilename, invalidChars }); });
				return;
			}

			Utils.ProjectPathHelper.CheckProjectSaveLocation(projectPath, () =>
			{
				OnGo?.Invoke();

				DoCreateProject(projectPath);
			},
			() =>
			{
				// no: project is not saved
			});

			return;
		}

		/// <summary>
		/// The project's own folder must not already exist. A missing user template archive is
		/// reported and dropped from the list. Only after the folder is created is it recorded for
		/// cleanup, and the blank, official or user branch runs.
		/// </summary>
		private void DoCreateProject(string _path)
		{
			string dir = Core.Utils.RalvoVel.GetDirectoryName(_path);
			string filename = Core.Utils.RalvoVel.GetFileNameWithoutExtension(_path);

			// Create project...
			if (Resources.FileIO.CheckFolderExists(dir))
			{
				StartScreenModule.ShowDialog(() =>
				{
					string[] MbArguments = { filename, dir };
					return MessageDialog.ShowWarning("Error_CreateNewProjectTitle", "SS_DirAlreadyExists", MbArguments);
				});
				return;
			}

			TemplateProjectItem Demo = m_selectedTemplate as TemplateProjectItem;
			UserTemplateProject userItem = m_selectedTemplate as UserTemplateProject;

			// Has the selected user template's file gone missing?
			if (userItem != null)
			{
				if (!CheckAssetFileExists(userItem))
				{
					StartScreenModule.ShowDialog(() =>
					{
						return MessageDialog.ShowWarning("Dialog_Error", "SS_TemplateFileMissing", new string[] { userItem.GetLocalFilePath() });
					});

					// remove invalid local template
					if (m_userTemplates.Remove(userItem))
					{
						PopulateTemplates();
					}

					return;
				}
			}

			if (!Resources.FileIO.CreateFolder(dir))
			{
				StartScreenModule.ShowDialog(() =>
				{
					return MessageDialog.ShowWarning("Error_CreateNewProjectTitle", "Error_CreateNewProjectMessage");
				});
				Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, "Error_CreateNewProjectDialog");
				return;
			}

			// removed again if a template download fails or is cancelled
			m_projectFolder = dir;

			// Handle specialist empty template case, which looks just like a normal template through the UI
			if (m_selectedTemplate == null)
			{
				Command.execute("close_start_page");

				Resources.eDefaultScriptType defaultScriptType = DefaultScriptType;
				IDE.NewProject2(_path, defaultScriptType, "", true, false);

				string viewedTemplates = GetViewedTemplateList(null);
				IDE.SendProjectCreatedAnalytic(_path, defaultScriptType, null, null, viewedTemplates);
			}
			else if (Demo != null)
			{
				LoadDemoTemplate(Demo);
			}
			else if (userItem != null)
			{
				LoadUserTemplate(userItem);
			}
		}

		/// <summary>
		/// Sends the creation analytic tagged "user" and then runs the archive import into
		/// m_selectedProjectPath; a missing archive is only logged.
		/// </summary>
		private void LoadUserTemplate(UserTemplateProject _item)
		{
			if (!CheckAssetFileExists(_item))
			{
				// error: no local file ?
				Console.WriteLine("local asset file missing? {0}", _item.GetLocalFilePath());
				return;
			}

			string templateName = _item.DisplayName;
			string viewedTemplates = GetViewedTemplateList(templateName);
			IDE.SendProjectCreatedAnalytic(m_selectedProjectPath, _item.ProjectFlags, templateName, "user", viewedTemplates);
			Command.execute("import_yyz_archive", _item.GetLocalFilePath(), m_selectedProjectPath, false);
		}

		// Load selected template package after (potentially) closing the current project
		// - Demos are .yyz project packages (unencrypted zip files)
		private void LoadDemoTemplate(TemplateProjectItem Demo)
		{
			if (Demo == null)
			{
				return;
			}

			Console.WriteLine("Load Demo Template: HasLocalFile:{0} : LocalPath={1}", Demo.HasLocalFile, Demo.GetLocalFilePath());

			// check if we have the demo locally: we do if image has loaded (not gonna bother with seperate icon/thumbnail info),
			if (OpenDemoTemplate())
			{
				return;
			}

			if (string.IsNullOrEmpty(Demo.DownloadURL) || string.IsNullOrEmpty(Demo.GetLocalFilePath()))
			{
				// download fail
				Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Unable to download template: download_url:{0} local_url:{1}", Demo.DownloadURL, Demo.GetLocalFilePath());

				// Download failure means don't proceed to trying to load
				m_bDownloading = true;
				ShowLoadingUI(true);
				DownloadComplete(MarketplaceDownload.eResult.ERROR, Core.Utils.Language.GetString("SS_TemplateInvalidURL"));

				return;
			}

			// if not, download it
			if (m_demoMan.DownloadPackage(Demo.DownloadURL, Demo.GetLocalFilePath(), UpdateDownloadProgress, DownloadComplete))
			{
				// actual download
				m_bDownloading = true;
				ShowLoadingUI(true);

				UpdateDownloadProgress(0.0f);
			}
		}

		/// <summary>
		/// Swaps the template list for the loading panel and locks the form and close icon; hiding
		/// it restores the list, the title and the controls.
		/// </summary>
		private void ShowLoadingUI(bool _show)
		{
			if (_show)
			{
				m_loadingPanel.RequestDisabled = false;
				m_templatePanel.RequestDisabled = true;
				m_titleLabel.LocalisationCaption = "SS_DownloadingTemplate";
				m_loadingImage.StyleName = "ss_loading_spinner";
				m_errorLabel.Caption = string.Empty;
				m_loadCancelButton.LocalisedLabel = "Button_Cancel";
				DeactivateDetails(true);
				m_closeIcon.RequestDisabled = true;
			}
			else
			{
				m_loadingPanel.RequestDisabled = true;
				m_templatePanel.RequestDisabled = false;
				DeactivateDetails(false);
				m_titleLabel.LocalisationCaption = "StartScreen_ChooseTemplate";
				m_closeIcon.RequestDisabled = false;
			}
		}

		/// <summary>
		/// Converts 0..1 progress to a truncated percent, for example 0.456 gives 45, shown through
		/// a localised caption.
		/// </summary>
		private void UpdateDownloadProgress(float _progress)
		{
			m_downloadProgress = _progress;

			int progress = (int)(m_downloadProgress * 100.0f);
		
			m_loadingLabel.LocalisationCaption = "SS_DownloadTemplateProgress";
			m_loadingLabel.LocalisationArguments = new string[]{ progress.ToString() };
		}

		/// <summary>
		/// An aborted download only clears the flag. A success opens the package, and if that fails
		/// it falls into the error view. The error view relabels the cancel button to OK and
		/// deletes the project folder.
		/// </summary>
		private void DownloadComplete(MarketplaceDownload.eResult _result, string _errorMsg)
		{
			m_bDownloading = false;

			if(_result != MarketplaceDownload.eResult.ABORT)
			{
				// set this flag to spoof a download failure
				if (bSpoofDownloadError)
				{
					_result = MarketplaceDownload.eResult.ERROR;
					_errorMsg = "TEST download error";
				}

				if (_result == MarketplaceDownload.eResult.Success)
				{
					if (OpenDemoTemplate())
					{
						return;
					}

					// failed to open the package (zip error, missing files)
					_errorMsg = Core.Utils.Language.GetString("SS_TemplateFileMissing", new string[] { m_selectedTemplate.GetLocalFilePath() });
				}

				// Handle failure condition... show an error message allow user to reload (cancel and retry)
				Console.WriteLine("Demo download failed/not found: result={0} msg={1}", _result, _errorMsg);
				m_loadCancelButton.LocalisedLabel = "Button_OK";
				m_loadingImage.StyleName = "ss_error_icon";
				m_loadingLabel.LocalisationCaption = "SS_TemplateLoadError";
				m_errorLabel.Caption = _errorMsg;

				// clean up files
				if (!string.IsNullOrEmpty(m_projectFolder))
				{
					Resources.FileIO.DeleteFolder(m_projectFolder);
				}
			}
		}

		/// <summary>
		/// Only a running download is cancelled (keyed by the selected template's URL) and its
		/// folder deleted. The loading UI is hidden in every case, which is why the OK button after
		/// an error also comes here.
		/// </summary>
		private void CancelDownload()
		{
			// abort if downloading
			if (m_bDownloading)
			{
				Console.WriteLine("Download cancelled");
				m_bDownloading = false;

				if (SelectedDemo != null)
				{
					string demoKey = SelectedDemo.DownloadURL;
					m_demoMan.CancelDownload(demoKey);
				}

				// clean up the project folder
				if (!string.IsNullOrEmpty(m_projectFolder))
				{
					Resources.FileIO.DeleteFolder(m_projectFolder);
				}
			}

			// return to project panel
			ShowLoadingUI(false);
		}


		// true if the template's local file exists
		private bool CheckAssetFileExists(ITemplateProject asset)
		{
			var localRel = asset.GetLocalFilePath();

			if (localRel != null && Resources.FileIO.CheckFileExists(localRel))
			{
				return true;
			}

			return false;
		}

		// Check if the demo has local copy and if so try and load it
		// returns false if local file isn't present
		private bool OpenDemoTemplate()
		{
			TemplateProjectItem Demo = SelectedDemo;
			if (Demo == null)
			{
				return false;
			}

			if (!CheckAssetFileExists(Demo))
			{
				Console.WriteLine("no local asset file for:{0}", Demo.GetLocalFilePath());
				return false;
			}

			Demo.HasLocalFile = true;

			string projectPath = m_selectedProjectPath;
			string srcPackage = Demo.GetLocalFilePath();

			// close current project and then do the import
			IDE.CloseProject(() =>
			{
				string templateName = SelectedDemo.DisplayName;

				Action action = () =>
				{
					// demo analytics
					var project = Resources.ProjectInfo.Current;
					if (project != null)
					{
						string viewedTemplates = GetViewedTemplateList(templateName);
						IDE.SendProjectCreatedAnalytic(projectPath, project.defaultScriptType, templateName, "official", viewedTemplates);
					}
				};

				Command.execute("import_template_package", srcPackage, projectPath, action);
			});

			return true;
		}

		/// <summary>
		/// Removes the finally chosen template so it is not listed as merely viewed, then joins the
		/// rest with commas; for example {"A","B"} with "B" chosen gives "A". Set order is not
		/// defined.
		/// </summary>
		private string GetViewedTemplateList(string _selectedTemplate)
		{
			// Don't include the final template they viewed, even if viewed on this creation
			if (_selectedTemplate != null)
			{
				m_viewedTemplates.Remove(_selectedTemplate);
			}

			// convert to csv
			string output = string.Join(',', m_viewedTemplates);
			return output;
		}

		// only if it's an official template project
		private TemplateProjectItem SelectedDemo
		{
			get
			{
				return m_selectedTemplate as TemplateProjectItem;
			}
		}

		// only if it's a user template
		private UserTemplateProject SelectedUserTemplate
		{
			get
			{
				return m_selectedTemplate as UserTemplateProject;
			}
		}

		/// <summary>
		/// Read from the preference each time it is used, so the blank project always takes the
		/// current setting.
		/// </summary>
		private static Resources.eDefaultScriptType DefaultScriptType
		{
			get
			{
				// query against pref
				return Core.Utils.Preferences.PreferencesManager.Get<Resources.eDefaultScriptType>("cloud.Languages.default_script_pref", false);
			}
		}

		#endregion

		#endregion

	}
}
