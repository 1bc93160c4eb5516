/*
 * Runs the new-project part of a start screen in four steps: the user picks a project type, then a
 * template, then a name and a folder, and the code creates the project from a bundled blank
 * archive, a user .yyz template or a downloaded official template. CreateLayout wires the gadgets
 * once. Init resets the panel each time it is shown and rebuilds m_templateButtons, which holds
 * one button list per template type; PopulateTemplates2 filters one of those lists into the
 * visible stack. mSelectedTemplateType and m_selectedTemplate are the selection state shared by
 * every hover, click and refresh handler, and a null m_selectedTemplate means only a type, or
 * nothing, is chosen. OnGoClick checks the target and DoCreateProject makes the folder, then hands
 * off to one of three loaders that import through Command.execute with a postImport action. A
 * failed or cancelled download deletes that new folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Styles;
using SolbeTec.User.Marketplace;
using SolbeTec.FileAPI;
using Core.CoreOS.Input;
using Key = Core.CoreOS.Input.Key;
using Core.CoreOS.FileAPI;
using SolbeTec.Utils;


namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
	/// <summary>
	/// Owns the gadgets it finds under RootPanel and the per-type template buttons; Destroy has to
	/// be called to unhook from the template manager and tear those buttons down.
	/// </summary>
	class NewProjectPanel
	{
		/// <summary>
		/// Static, so the last chosen script language carries over to later instances; the radio
		/// OnSelected handlers write it and ShowScriptSelectionRadios reads it to preselect a
		/// radio.
		/// </summary>
		private static SolbeTec.Resources.eDefaultScriptType ms_lastSelectedScriptType = SolbeTec.Resources.eDefaultScriptType.GML;

		public IWindowInterface WindowInterface { get; private set; }
        public GUIBase RootPanel;

        private GUIBase m_blankProjImagePanel;          // panel containing the "blank project" image
        private GUIBase m_templateImagePanel;          // panel containing the template image

		private GUIBase m_detailsPanel;
		private GUIBase m_noSelectionPanel;
		private GUIBase m_rhsCell;

		private Grid m_projDetailsContainer;
		private GUIBase m_projButtonsContainer;

		private Label m_templateNameLabel;				// template name
		private Image m_templateImage;					// image for current selection
		private ScrollPanel m_descScrollPanel;			// scrolling panel to contain desc label
		private Label m_templateDescLabel;              // project desc for current selection
		private GUIBase m_scriptTypePanel;
		private RadioButton m_gmlRadio;
		private RadioButton m_dndRadio;
        private GUIBase m_projNamePanel;                // panel containing project name and location
		private Image m_closeIcon;						// close icon at top right

		private Grid m_loadingPanel;
		private GUIBase m_templatePanel;				// bottom most panel to contain project types

		private StackPanel    m_templateStack;              // to contain template buttons

		private ScrollPanel	  m_newTemplateScrollPanel;		// scroll panel containing Blank projects
		private ScrollPanel	  m_templateScrollPanel;		// scroll panel containing templates


        private StackPanel    m_templateTypeStack;        // to contain project type buttons

		// filter type combo
		private ComboBox      m_filterCombo;
		private GUIBase		  m_filterComboOverlay;

		// titles
		private Label         m_titleLabel;
		private Label         m_selectTemplateLabel;

        // offline
		private GUIBase       m_offlinePanel;
		/// <summary>
		/// True while only templates with local files are shown; it changes only through
		/// SetOffline, which also refilters the list.
		/// </summary>
		private bool		  m_bOfflineDisplay;

		// downloading demos
		private Image         m_loadingImage;
		private Label         m_loadingLabel;
		private Label         m_errorLabel;
		private Button        m_loadCancelButton;
		private float		  m_downloadProgress;
		/// <summary>
		/// Set when the loading UI starts for a template. DownloadComplete clears it, so a later
		/// click on the OK/cancel button only hides the UI and does not cancel or delete anything
		/// again.
		/// </summary>
		private bool		  m_bDownloading;
		/// <summary>
		/// URL handed to DownloadPackage, kept so that CancelDownload can name the download to
		/// stop.
		/// </summary>
		private string		  m_currentDownloadURL;

		private TextBox       m_nameTextbox;                // for project name input
		private FileInputGadget m_locationBrowse;           // for project location input
		private Label 		  m_projNameWarningLabel;		// warning for project existing already in target folder

        // buttons
		private Button        m_btnCancel;
		private Button        m_btnGo;
        
		// data
		private ProjectTemplateManager  m_demoMan;              // gets the list of demos
	    private eTemplateFilter m_templateFilter;
		/// <summary>
		/// Null while only a type is chosen; the hover handlers show details only in that state, so
		/// a chosen template keeps its details on screen.
		/// </summary>
		private ITemplateProject m_selectedTemplate;		// demo or user item

        private TemplateProjectItem SelectedDemo                // demo item
        {
           get { return m_selectedTemplate as TemplateProjectItem; }
        }
        
        private UserTemplateProject SelectedUserTemplate            // user-local item
        {
            get { return m_selectedTemplate as UserTemplateProject; }
        }

		/// <summary>
		/// Preference value stamped on every created project by the postImport actions; it is
		/// separate from the radio choice returned by SelectedScriptType.
		/// </summary>
		private eDefaultScriptType DefaultScriptType
		{
			get { return PreferencesManager.Get<eDefaultScriptType>("cloud.Languages.default_script_pref", false); }
		}

		/// <summary>
		/// DnD only when the DnD radio exists and is selected; otherwise GML, including when the
		/// radios were never found in the layout.
		/// </summary>
		private eProjectScriptType SelectedScriptType
		{
			get
			{
				if (m_dndRadio?.Selected == true)
					return eProjectScriptType.DnD;

				return eProjectScriptType.GML;
			}
		}

		/// <summary>
		/// Static, so the folder used for a successful Go is the first choice of GetProjectsPath
		/// for this and later instances, as long as it still exists.
		/// </summary>
		private static string m_defaultProjectPath = null;
		private string m_selectedProjectPath;
		/// <summary>
		/// Folder made by DoCreateProject; DownloadComplete and CancelDownload delete it after a
		/// failed or cancelled download so no empty project folder is left behind.
		/// </summary>
		private string m_projectFolder;			// the new project folder to be created
	    private bool m_bUserTemplatesReady;

		/// <summary>
		/// Set once the user edits the location; from then on SetActualProjectsLocation stops
		/// overwriting the location on each template pick.
		/// </summary>
		private bool locationBrowseChangedByUser;
		
		private GUIBase m_templateTypePanel;
		private Image m_templateTypeIcon;
		private Label m_templateTypeTitle;
		private Label m_templateTypeDesc;

		// for checking project dir to highlight when name already in use
		private string    m_lastScanDir;
		/// <summary>
		/// Subfolder names of the directory held in m_lastScanDir, filled by an asynchronous
		/// listing. UpdateProjNameWarning matches the typed name against it so keystrokes don't
		/// list the disk again; a null m_lastScanDir forces the next CheckProjectLocation to
		/// rescan.
		/// </summary>
		private List<string>    m_projLocationDirectories = new List<string>();

		// template buttons, one list per template type
		private List<SSTemplateButton>[] m_templateButtons;

		public event Action OnCancel;
		public event Action OnGo;
		public event Action OnTemplateTypeSelected;
		public event Action<bool> OnTemplateSelect;
		/// <summary>
		/// Display names of templates the user picked since the last Init, sent with the
		/// project-created analytic as a comma-joined list.
		/// </summary>
		private HashSet<string> m_viewedTemplates = new HashSet<string>();

		[CSS("frame_colour", "template frame colour") ]
		public Colour FrameColour { get; set; }


		// tour icons
		SSTourIcon[]  m_tourIcons = new SSTourIcon[2];

		private List<UserTemplateProject> m_userTemplates = new List<UserTemplateProject>();



		/// <summary>
		/// One row of s_templateTypes. An empty FeatureFlag means the type is always offered; the
		/// Blank fields and YYZFile feed the blank button that CreateTemplateButtons makes for
		/// every type.
		/// </summary>
		public class TemplateTypeInfo
		{
			public string Icon;
			public string Label;
			public string Title;
			public string Description;
			public string FeatureFlag;
			public eTemplateType TemplateType;
			// Values for the corresponding Blank template type (all should be provided or all left as default):
			public string BlankButtonCaption = null;
			public string BlankTitle = null;
			public string BlankDescription = null;
			public string YYZFile = null;
		}
		/// <summary>
		/// Entries have to stay in eTemplateType order, because GetTemplateTypeInfo,
		/// SelectedTemplateTypeInfo and CreateTemplateButtons all index this array with (int)type.
		/// </summary>
		private static TemplateTypeInfo[] s_templateTypes = new TemplateTypeInfo[]
		{
			new TemplateTypeInfo
			{
				Icon              = "icon_newblank_template",
				Label             = "SS_Template_Game",
				Title             = "SS_GameTemplates_Title",
				Description       = "SS_GameTemplates_Desc",
				TemplateType      = eTemplateType.game,
				BlankButtonCaption= "SSNew_Game_ButtonCaption",
				BlankTitle        = "SSNew_Game_Title",
				BlankDescription  = "SSNew_Game_Desc",
				YYZFile           = "new_blank/new_blank.yyz",
			},
			new TemplateTypeInfo
			{
				Icon              = "icon_new_live_wallpaper",
				Label             = "SS_Template_Wallpaper",
				Title             = "SS_WallpaperTemplates_Title",
				Description       = "SS_WallpaperTemplates_Desc",
				FeatureFlag       = "gx_mod_wallpaper",

				TemplateType      = eTemplateType.live_wallpaper,
				BlankButtonCaption= "SSNew_Wallpaper_ButtonCaption",
				BlankTitle        = "SSNew_Wallpaper_Title",
				BlankDescription  = "SSNew_Wallpaper_Desc",
				YYZFile           = "new_wallpaper/LiveWallpaperTemplate.yyz"
			},
			new TemplateTypeInfo
			{
				Icon 			  = "icon_new_game_strip",
				Label 			  = "SS_Template_Gamestrip",
				Title 			  = "SS_GameStrips_Title",
				Description 	  = "SS_GameStrips_Desc",
				FeatureFlag       = "gx_mod_gamestrip",
				TemplateType 	  = eTemplateType.game_strip,
				BlankButtonCaption= "SSNew_Gamestrip_ButtonCaption",
				BlankTitle 		  = "SSNew_Gamestrip_Title",
				BlankDescription  = "SSNew_Gamestrip_Desc",
				YYZFile			  = "new_gamestrip/GamestripTemplate.yyz",
			},
		};
		
		private static bool bSpoofDownloadError = false;


		[CSS("button_up_colour", "text/icon colour for new blank button")]
		public Colour NewButtonUpColour { get; set; } = Colour.White;

		[CSS("button_down_colour", "text/icon colour for new blank button")]
		public Colour NewButtonDownColour { get; set; } = Colour.White;

		/// <summary>
		/// Rebuilt by PopulateTemplateTypeButtons and holds buttons only for types whose feature
		/// flag is on, so its indices do not line up with s_templateTypes.
		/// </summary>
		private List<SSBlankTemplateButton> m_newProjectButtons = new List<SSBlankTemplateButton>(); // One per project type
		/// <summary>
		/// None means no type is chosen; the hover handlers, RefreshTemplateButtonState and
		/// PopulateTemplates2 treat that as the start state, with the template list hidden.
		/// </summary>
		private eTemplateType mSelectedTemplateType = eTemplateType.None; // = invalid initial state

		
		/// <summary>
		/// Removes the selected name from m_viewedTemplates itself rather than from a copy, then
		/// joins the rest with commas; e.g. a set {"Platformer","Shooter"} with "Shooter" gives
		/// "Platformer" and leaves only "Platformer" in the set. A null argument leaves the set as
		/// it is.
		/// </summary>
		private string GetViewedTemplateList(string _selectedTemplate)
		{
			if(_selectedTemplate != null)
			{
				// remove selectedTemplate before sending as it will be added as the "Action Name" property
				m_viewedTemplates.Remove(_selectedTemplate);
			}
			return string.Join(',', m_viewedTemplates);
		}
		/// <summary>
		/// Null or empty input gives game. Other input is parsed ignoring case, so "LIVE_WALLPAPER"
		/// gives live_wallpaper; a failed parse leaves the enum's default value, and None or Max
		/// are turned into game, so the result can index m_templateButtons.
		/// </summary>
		public static eTemplateType TemplateTypeFromString(string templateString)
		{
			eTemplateType templateType = eTemplateType.game;
			if (!string.IsNullOrEmpty(templateString))
			{
				Enum.TryParse(templateString, true, out templateType);
				if (templateType == eTemplateType.None || templateType == eTemplateType.Max)
					templateType = eTemplateType.game;
			}

			return templateType;
		}
		/// <summary>
		/// Gives the enum name that TemplateTypeFromString reads back; the postImport actions store
		/// it on created projects as templateType.
		/// </summary>
		public static string TemplateTypeToString(eTemplateType templateType)
		{
			return templateType.ToString();
		}

		/// <summary>
		/// Takes the window interface that builds the layouts and the manager that supplies
		/// official templates; the panel is usable only once CreateLayout, at the end, has found
		/// its gadgets.
		/// </summary>
		public NewProjectPanel(IWindowInterface _wi, ProjectTemplateManager _demoMan)
		{
			// initial construct
			WindowInterface = _wi;
			m_demoMan = _demoMan;
			// Registered here and removed in Destroy. If it fires before CreateLayout has run,
			// PopulateTemplates2 returns early because RootPanel is still null.
			m_demoMan.OnTemplatesUpdated.DoEveryTime(OnTemplatesUpdated);

			StyleManager.Set(this, "ss_newprojpanel_style");
            
			// set state from etc
			m_templateFilter = PreferencesManager.Get<eTemplateFilter>("cloud.Start Page.TemplateFilterDefault", false);

			// create layout
            CreateLayout();
		}

        /// <summary>
        /// Unhooks the manager callback first so no rebuild runs during teardown. Template buttons
        /// are destroyed on their own, because buttons that were filtered out were detached from
        /// the stack and would not go down with RootPanel. Subscribers are then dropped so no event
        /// reaches a destroyed panel.
        /// </summary>
        public void Destroy()
        {
            m_demoMan.OnTemplatesUpdated.Remove(OnTemplatesUpdated);

			DestroyTemplateButtons();
			RootPanel.Destroy();
			RootPanel    = null;
			OnCancel     = null;
			OnGo         = null;
			OnTemplateTypeSelected   = null;
			OnTemplateSelect = null;
		}

        /// <summary>
        /// A true _newList means the manager has a new item set, so the buttons are rebuilt.
        /// Offline the list is redrawn even without a new set, since HasLocalFile decides which
        /// buttons show.
        /// </summary>
        void OnTemplatesUpdated(bool _newList)
        {
	        if (_newList)
	        {
		        CreateTemplateButtons();
	        }

	        if (_newList || m_bOfflineDisplay)
	        {
		        PopulateTemplates2(mSelectedTemplateType);
	        }
        }

        /// <summary>
        /// Finds every gadget by name in the SS_NewProjectFrame3 layout and attaches handlers with
        /// DoEveryTime. The offline panel and the filter combo pieces are null-checked here; the
        /// other gadgets are used directly.
        /// </summary>
        private void CreateLayout()
        {
            // Main frame layout
            GUIBase rootPanel = WindowInterface.CreateLayout("SS_NewProjectFrame3")[0] as GUIBase;
            RootPanel = rootPanel;

            m_filterCombo        = rootPanel.FindGadget<ComboBox>("filter_combo");
            m_filterComboOverlay = rootPanel.FindGadget("filter_combo_fade");
			m_offlinePanel           = rootPanel.FindGadget("offline_panel");
			if (m_offlinePanel != null)
				m_offlinePanel.RequestDisabled = true;
            m_templateStack          = rootPanel.FindGadget<StackPanel>("template_stack");
            m_newTemplateScrollPanel = rootPanel.FindGadget<ScrollPanel>("new_template_scroll");
            m_templateScrollPanel    = rootPanel.FindGadget<ScrollPanel>("template_scroll_panel");
			m_titleLabel             = rootPanel.FindGadget<Label>("title_label");
			m_selectTemplateLabel    = rootPanel.FindGadget<Label>("select_template_label");
			m_noSelectionPanel       = rootPanel.FindGadget("empty_panel");
			m_rhsCell				 = rootPanel.FindGadget("rhs_cell");
			m_projDetailsContainer   = rootPanel.FindGadget<Grid>("proj_details_container");

            m_projButtonsContainer   = rootPanel.FindGadget("proj_buttons_container");
            
            // Template download panel
            m_loadingPanel           = rootPanel.FindGadget<Grid>("loading_panel");
            m_loadingImage           = m_loadingPanel.FindGadget<Image>("loading_image");
            m_loadingLabel           = m_loadingPanel.FindGadget<Label>("loading_label");
            m_errorLabel             = m_loadingPanel.FindGadget<Label>("error_label");
            m_loadCancelButton       = m_loadingPanel.FindGadget<Button>("loading_cancel_button");
            // The same button serves as OK after a failed download; by then m_bDownloading is
            // already false, so CancelDownload only hides the loading UI.
            m_loadCancelButton.OnButtonClick.DoEveryTime( () => { CancelDownload(); } );

            // Project type panel
            m_templateTypeStack      = rootPanel.FindGadget<StackPanel>("new_template_stack");
            m_templatePanel	 		 = rootPanel.FindGadget<Grid>("template_grid");
            // A right click on either scroll panel while a template is chosen returns to the
            // type's list; see OnTemplatePanelMouseDown.
            m_newTemplateScrollPanel.OnMouseDown.DoEveryTime(OnTemplatePanelMouseDown);
            m_templateScrollPanel.OnMouseDown.DoEveryTime(OnTemplatePanelMouseDown);

            // Template details  panel
            m_detailsPanel           = rootPanel.FindGadget("details_panel");
            m_templateNameLabel      = rootPanel.FindGadget<Label>("template_name");
			m_templateImagePanel	 = rootPanel.FindGadget("template_image_panel");
			m_templateImage          = rootPanel.FindGadget<Image>("template_image");
			m_templateDescLabel      = rootPanel.FindGadget<EmbeddedLinkLabel>("template_desc_label");
			m_descScrollPanel		 = rootPanel.FindGadget<ScrollPanel>("template_desc_scrollpanel");
			m_scriptTypePanel        = rootPanel.FindGadget("script_type_panel");
			m_gmlRadio				 = rootPanel.FindGadget<RadioButton>("radio_code");
			m_dndRadio				 = rootPanel.FindGadget<RadioButton>("radio_dnd");

			// These keep ms_lastSelectedScriptType in step with whichever radio the user last
			// selected.
			m_gmlRadio.OnSelected.DoEveryTime(() => { ms_lastSelectedScriptType = SolbeTec.Resources.eDefaultScriptType.GML; });
			m_dndRadio.OnSelected.DoEveryTime(() => { ms_lastSelectedScriptType = SolbeTec.Resources.eDefaultScriptType.GMLVisual; });

			m_projNamePanel          = rootPanel.FindGadget("projname_stack");

            // Needs m_templateTypeStack, found above; the type buttons are placed into it.
            PopulateTemplateTypeButtons();

            // Template blank panel
            m_blankProjImagePanel    = rootPanel.FindGadget("blank_image_panel");

			// Create Project Panel
			m_nameTextbox      = rootPanel.FindGadget<TextBox>("name_textbox");
			m_locationBrowse   = rootPanel.FindGadget<FileInputGadget>("location_browse");
			m_projNameWarningLabel = rootPanel.FindGadget<Label>("existing_project_name_label");
			m_projNameWarningLabel.Caption = string.Empty;
			m_locationBrowse.FolderOnly     = true;
			m_locationBrowse.ShowNewFolder  = true;
			

			// add last chosen location path:
			string path = GetProjectsPath();
			// Seeded before the OnValueChanged handler is attached below, so this write does not
			// mark the location as changed by the user.
			m_locationBrowse.TextBox.Text = path;
			// Null makes the first CheckProjectLocation scan whatever path is shown.
			m_lastScanDir = null;
			
			
            // Any later change counts as the user's own, which stops SetActualProjectsLocation
            // from resetting the folder on each template pick; the Go state and the name warning
            // are recomputed for the new folder.
            m_locationBrowse.OnValueChanged.DoEveryTime((string _path) => { 
				UpdateGoButtonState();
				CheckProjectLocation();
				locationBrowseChangedByUser = true;
			});

			// The textbox refuses these characters as they are typed; OnGoClick still runs
			// ProjectPathHelper.ValidateProjectName on the final text.
			string invalidChars = new string(RalvoVel.GetInvalidFileNameChars());
			m_nameTextbox.InvalidChars = invalidChars;
            m_nameTextbox.OnTextChanged.DoEveryTime((string _text) => { 
            	UpdateGoButtonState();
            	UpdateProjNameWarning();
            });
            
            // dialog buttons
            m_btnCancel = rootPanel.FindGadget<Button>("cancel_button");
            m_btnGo     = rootPanel.FindGadget<Button>("go_button");
            m_tourIcons[0] = rootPanel.FindGadget<SSTourIcon>("touricon_projtype");
            m_tourIcons[1] = rootPanel.FindGadget<SSTourIcon>("touricon_projname");

            // Cancel does not close the panel: reselecting the current type clears the chosen
            // template and goes back to that type's list. The close icon is what raises OnCancel.
            m_btnCancel.OnButtonClick.DoEveryTime( () => { SelectTemplateType(mSelectedTemplateType); });
            m_btnGo.OnButtonClick.DoEveryTime( OnGoClick );
            
			// Filter combo
			if (m_filterCombo != null)
			{
				// Items are added in enum order, so a list index equals the eTemplateFilter value;
				// both the selection here and FilterTypeChanged rely on that cast.
				m_filterCombo.SelectionListBox.AddEnumList(typeof(eTemplateFilter), (Func<string, bool>)null);
				m_filterCombo.SelectionListBox.SelectListItem((int)m_templateFilter, true);
				m_filterCombo.OnSelectionChange.DoEveryTime(FilterTypeChanged);
			}

			if (m_filterComboOverlay != null)
			{
				m_filterComboOverlay.HandleMouseEvents = false;
				// A cover 75% opaque in the default background colour, laid over the combo to show
				// it faded; it does not handle mouse events itself.
				m_filterComboOverlay.ContentColour = StyleManager.DefaultBGColour;
				m_filterComboOverlay.ContentColour.alphaf = 0.75f;
			}

            // Get the close icon
            m_closeIcon = rootPanel.FindGadget<Image>("close_icon");
			m_closeIcon.OnEnter.DoEveryTime((_mousex, _mousey, _buttons) => { m_closeIcon.StyleName = "ss_close_icon_over"; });
			m_closeIcon.OnLeave.DoEveryTime((_mousex, _mousey, _buttons) => { m_closeIcon.StyleName = "ss_close_icon_up"; });
			// Stops any running download and removes its half-made folder before telling listeners
			// to cancel.
			m_closeIcon.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) => { CancelDownload(); if (OnCancel != null) OnCancel(); });

			// make return start project
			m_nameTextbox.ConsumeEnter = false;
			// ConsumeEnter false lets Enter reach this handler, which treats it as a Go click;
			// returning false leaves the key unconsumed for other handlers.
			m_nameTextbox.OnKeyDown.DoEveryTime((Key key, global::Core.CoreOS.Input.Scancode scanCode, KeyModifiers modifiers, bool repeat) =>
			{
				if (key == Key.Enter || key == Key.NumPadEnter) 
				{
					m_btnGo.ClickButton();
				}

				return false;	// false = don't consume, true = consume
			});

			// Draws a box 2 pixels thick in FrameColour around the template picture on every
			// render.
			m_templateImage.OnRender.DoEveryTime( (_deltatime, _contentArea) => {
				Graphics.Scene.DrawBox(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, FrameColour, null, 2f);
			});


			// add template type page
			{
				// Page describing a type, shown in the right-hand cell when a type is hovered or
				// chosen; it starts hidden.
				GUIBase page = WindowInterface.CreateLayout("SS_TemplateTypeDesc")[0] as GUIBase;
				m_templateTypePanel = page;

				m_templateTypeIcon = page.FindGadget<Image>("icon");
				m_templateTypeTitle = page.FindGadget<Label>("title_label");
				m_templateTypeDesc = page.FindGadget<Label>("desc_label");

				m_rhsCell.AddChildGadget(m_templateTypePanel);
				m_templateTypePanel.RequestDisabled = true;
			}
		}

		/// <summary>
		/// Feature flags can change with the license, so the type buttons are rebuilt; the template
		/// lists are left as they are.
		/// </summary>
		public void RefreshOnLicenseChange()
		{
			PopulateTemplateTypeButtons();
		}

		/// <summary>
		/// No bounds check, so callers must pass one of the types in s_templateTypes and never
		/// None.
		/// </summary>
		private static TemplateTypeInfo GetTemplateTypeInfo(eTemplateType type)
		{
			return s_templateTypes[(int)type];
		}

		/// <summary>
		/// Bounds-checked lookup: None or any value outside the table gives null instead of
		/// throwing.
		/// </summary>
		public TemplateTypeInfo SelectedTemplateTypeInfo
		{
			get
			{
			   int index = (int)mSelectedTemplateType;
			   if (index < 0 || index >= s_templateTypes.Length) return null;

			   return s_templateTypes[index];
			}
		}

		/// <summary>
		/// Null info or an empty flag counts as available; otherwise the IDE feature flag decides.
		/// </summary>
		private bool IsTemplateTypeAvailable(TemplateTypeInfo info)
		{
			if (info != null && !string.IsNullOrEmpty(info.FeatureFlag))
			{
				bool enabled = SolbeTec.IDE.IsFeatureEnabled(info.FeatureFlag);
				if (!enabled)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Create the buttons for "Game", "Live Wallpaper" etc for selecting a project type.
		/// Note that only the buttons for available features are created.
		/// </summary>
		private void PopulateTemplateTypeButtons()
		{
			// Remove any existing type buttons
			foreach (var button in m_newProjectButtons)
			{
				// Old buttons are destroyed rather than kept, because fresh handlers are attached
				// to the new ones below.
				button.Destroy();
			}
			m_newProjectButtons.Clear();

			// Create one button per feature type:
			foreach (var typeInfo in s_templateTypes)
			{
				// A skipped type gets no button here, although CreateTemplateButtons still builds
				// its template list.
				if (!IsTemplateTypeAvailable(typeInfo))
					continue;

				var button = new SSBlankTemplateButton(typeInfo.Icon, typeInfo.Label, typeInfo.TemplateType);
				button.Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel);
				button.NewButtonUpColour = NewButtonUpColour;
				button.NewButtonDownColour = NewButtonDownColour;
				m_templateTypeStack.AddChildGadget(button);
				// set project info on hover
				m_newProjectButtons.Add(button);

				// Captures this iteration's own button variable, so each handler selects its own
				// type.
				button.OnButtonClick.DoEveryTime(() => { SelectTemplateType(button.TemplateType); });
				button.OnEnter.DoEveryTime((_, __, ___) =>
				{
					// A hover previews the type only while no template is chosen. The template
					// list is refilled only while no type is chosen, so hovering never replaces
					// the list of a type already picked.
					if(m_selectedTemplate == null)
					{
						ShowTemplateType(button.TemplateType, mSelectedTemplateType == eTemplateType.None);
					}
					if(mSelectedTemplateType == eTemplateType.None)
					{
						// Before any type is picked, hovering shows the combo with its faded
						// cover; leaving hides both again.
						ShowFilterCombo(true, true);
					}
				});
				button.OnLeave.DoEveryTime((_, __, ___) =>
				{
					// hide project info when mouse leaves button
					if (mSelectedTemplateType == eTemplateType.None)
					{
						// no type selected, but we have info displayed because of a hover
						m_noSelectionPanel.RequestDisabled = false;
						ShowFilterCombo(false, false); // show some default projects since we are back to no selection state
						m_templateTypePanel.RequestDisabled = true;
						PopulateTemplates2(eTemplateType.None);
					}
					else if (m_selectedTemplate == null)
					{
						// leave the right panel showing the selected project type until we've selected an actual project item
						ShowTemplateType(mSelectedTemplateType, false);
					}

				} );
			}
		}

		/// <summary>
		/// Swaps the right cell to the type page and, unless _populateTemplates is false, fills the
		/// list for that type; _type has to be a valid entry in s_templateTypes.
		/// </summary>
		private void ShowTemplateType(eTemplateType _type, bool _populateTemplates = true)
		{
			TemplateTypeInfo  info = GetTemplateTypeInfo(_type);
			
			m_noSelectionPanel.RequestDisabled = true;
			m_detailsPanel.RequestDisabled = true;

			m_templateTypePanel.RequestDisabled = false;
			m_templateTypeTitle.LocalisationCaption = info.Title;
			m_templateTypeDesc.LocalisationCaption = info.Description;
			m_templateTypeIcon.FontIcon = new IconTTF( "start_screen_icon_font", info.Icon );

			if(_populateTemplates)
				PopulateTemplates2(_type);
		}

		/// <summary>
		/// Also the reset used by Cancel, by a right click and by an offline refresh: it clears
		/// m_selectedTemplate and un-presses and undims the shown buttons before showing the type.
		/// </summary>
		private void SelectTemplateType(eTemplateType _type)
		{
			mSelectedTemplateType = _type;
			
			// set all new project buttons as unpressed then the selected as pressed:
			foreach(var button in m_newProjectButtons)
			{
				// Exactly one type button ends up pressed, or none when the type has no button
				// because its feature is off.
				button.SetPressed(button.TemplateType == _type);
			}

			// The select-template label stays hidden while offline; SetOffline applies the same
			// rule.
			if (!m_bOfflineDisplay)
				m_selectTemplateLabel.RequestDisabled = false;

			// Undims and un-presses the buttons still in the stack so the whole list can be picked
			// again; ShowTemplateType then refills the stack.
			DeactivateTemplateButtons(null, false, true);
			m_selectedTemplate = null;

			ShowTemplateType(mSelectedTemplateType);

			ShowFilterCombo(true, false);

			// notify for tours
			if(OnTemplateTypeSelected != null) 
				OnTemplateTypeSelected();
		}

		/// <summary>
		/// Takes the first of three sources that names an existing folder: the folder last used for
		/// Go, then the MyProjectsFolder preference, then the expanded ${my_projects_directory}
		/// macro, which is returned without an existence check.
		/// </summary>
		private static string GetProjectsPath()
		{
			// Use last chosen location:
			string path = m_defaultProjectPath;
			if (string.IsNullOrEmpty(path) || !FileIO.CheckFolderExists(path) )
			{
				// Use path from preferences: Preferences.IDE.MyProjectsFolder
				path = PreferencesManager.Get<string>("machine.General Settings.Paths.IDE.MyProjectsFolder");

				if (string.IsNullOrEmpty(path) || !FileIO.CheckFolderExists(path) )
				{
					// Default to ${my_projects_directory}
					path = MacroExpansion.Expand("${my_projects_directory}");
				}
			}
			return path;
		}

		
		/// <summary>
		/// Looks only one level down: each direct subfolder of the template folder is searched for
		/// .yyz files in its own top level, so a .yyz lying directly in the template folder is not
		/// found.
		/// </summary>
		private void ScanForTemplates()
        {
	       m_userTemplates.Clear();

	       // scan for .yyz files in ${my_template_projects_directory}
	       string myTemplatesDir = MacroExpansion.Expand(PreferencesManager.Get<string>("machine.General Settings.Paths.IDE.MyTemplateProjectsFolder"));
	       var templateDirs = (!string.IsNullOrEmpty(myTemplatesDir) && Directory.Exists(myTemplatesDir)) ? Directory.GetDirectories(myTemplatesDir, "*", SearchOption.TopDirectoryOnly) : new string[0];
	       foreach (var templateDir in templateDirs)
	       {
		       var yyzFiles = Directory.GetFiles(templateDir, "*.yyz", SearchOption.TopDirectoryOnly);
		       foreach (var yyzFile in yyzFiles)
		       {
			       AddUserTemplate(yyzFile);
		       }
	       }
					
	       // Rebuilding here puts the user entries already in m_userTemplates into the per-type
	       // lists, then the current type's list is redrawn.
	       m_bUserTemplatesReady = true;
	       CreateTemplateButtons(); // needs to be re-created if persistant user info added/updated
	       PopulateTemplates2(mSelectedTemplateType);
        }
        
		/// <summary>
		/// Add the given .yyz file to the m_userTemplates list, by first extracting info from the _info.json
		/// within it.
		/// This is an occasionally long-running task, so the actual add is done after a deferral.
		/// </summary>
		/// <param name="_yyzFilePath"></param>
		private void AddUserTemplate(string _yyzFilePath)
		{
			// The normalised path is the identity of the entry; it is compared with each entry's
			// GML local path so that the same .yyz is not added twice.
			var normPath = Resources.FileIO.ResourceReferencePath(_yyzFilePath);

			// trim out file if already used at a previous rescan
			var already = m_userTemplates.Find((UserTemplateProject _ut) => _ut.GetLocalFilePath(eProjectScriptType.GML) == normPath);
			if (already != null)
			{
				// already parsed this file in
				Console.WriteLine("already added template: {0}",normPath);
				return;
			}

			Console.WriteLine("adding user template: {0}",normPath);

			var rootFolder = RalvoVel.GetDirectoryName(_yyzFilePath);
			var folderName = RalvoVel.GetFileNameWithoutExtension(_yyzFilePath);

			// A null result adds nothing. If this callback runs after ScanForTemplates has rebuilt
			// the buttons, the entry appears only when CreateTemplateButtons next runs.
			TemplateProjects.GetTemplateInfo(_yyzFilePath, (TemplateProjects.TemplateInfo _result) =>
	        {
		        if (_result != null)
		        {
			        var newTemplate = new UserTemplateProject(normPath);
					if(_result.Description != null)
						newTemplate.DescriptionUnicode = _result.Description;
					if (_result.ImagePath != null)
						newTemplate.ImageFilePath = _result.ImagePath;
					if (_result.IconPath != null)
						newTemplate.IconFilePath = _result.IconPath;
					newTemplate.ProjectFlags = _result.ProjectFlags;
					// Missing or unknown type strings fall back to game through
					// TemplateTypeFromString, which keeps the value inside the three button lists.
					newTemplate.TemplateType = TemplateTypeFromString(_result.TemplateType);

					m_userTemplates.Add(newTemplate);
		        }
	        });
		}


        // Main dialog state
		private void UpdateGoButtonState()
		{
            // Only checks that both fields are filled; name validity and folder existence are left
            // to OnGoClick.
            bool readyToGo = !string.IsNullOrEmpty(m_nameTextbox.Text) && !string.IsNullOrEmpty(m_locationBrowse.ValueToString());
            m_btnGo.Deactivated = !readyToGo;
		}

		/// <summary>
		/// Caches the location's subfolder names once per directory. A repeated directory only
		/// reruns the name check, and an empty location keeps the previous results.
		/// </summary>
		private void CheckProjectLocation()
		{
			string scanDir = m_locationBrowse.ValueToString();
			if( string.IsNullOrEmpty(scanDir))
			{
				// early out with existing (or empty) check results
				return;
			}

			if(m_lastScanDir != null && scanDir == m_lastScanDir)
			{
				// avoid repeatedly rechecking same dir when viewing templates
				UpdateProjNameWarning();
				return;
			}

			m_lastScanDir = scanDir;
			// Cleared before the asynchronous listing starts, so until it answers the warning is
			// blank and no name matches.
			m_projLocationDirectories.Clear();
			m_projNameWarningLabel.Caption = string.Empty;

			if(!string.IsNullOrEmpty(scanDir))
			{
				// On success the list is replaced by the names of the entries that are
				// directories, e.g. a folder holding Shooter/ and notes.txt gives ["Shooter"]. On
				// failure the list stays empty, so no warning shows.
				FileSystem.GetDirectoryEntries(scanDir,
				(object _result, object _userData) => { // success
					string[] entries = (string[])_result;
					var dirnames = new List<string>();

					foreach(var entry in entries)
					{
						FileAttributes attributes = File.GetAttributes(entry);
						bool isdir = attributes.HasFlag(FileAttributes.Directory);
						if(isdir)
						{
							var info = new DirectoryInfo(entry);
							var name = info.Name; // folder name without path
							dirnames.Add(name);
						}
					}

					m_projLocationDirectories = dirnames;
					UpdateProjNameWarning();
				}, 
				(FileError _result, string _message, object _userData) => {	} // don't care if this fails
				);
			}

		}
		/// <summary>
		/// Shows SS_ProjDirInUse only when the typed name matches a cached folder name, ignoring
		/// case, and that folder is confirmed on disk; any exception in the check counts as not
		/// existing.
		/// </summary>
		private void UpdateProjNameWarning()
		{
			bool exists = false;
			string projName = m_nameTextbox.Text;
			if( projName != null && projName.Length > 0)
			{
				bool found = m_projLocationDirectories.Contains(projName, StringComparer.OrdinalIgnoreCase);
				if(found)
				{
				    try
				    {
						string projDir = RalvoVel.Combine( m_locationBrowse.ValueToString(), projName );
					    exists = FileIO.CheckFolderExists(projDir);
				    }
				    catch (Exception)
				    {
				    }
				}
			}

			if(exists)
			{
                m_projNameWarningLabel.LocalisationCaption = "SS_ProjDirInUse";
			}
			else
			{
				m_projNameWarningLabel.Caption = string.Empty;
			}
		}
        
		/// <summary>
		/// g is the chosen list item. Its index converts back to eTemplateFilter, the visible list
		/// is redrawn, and the choice is saved to the user preferences straight away.
		/// </summary>
		private void FilterTypeChanged(GUIBase g)
		{
			int index = m_filterCombo.SelectionListBox.GetListItemIndex(g);
			if (index >= 0)
			{
				m_templateFilter = (eTemplateFilter)index;
				PopulateTemplates2(mSelectedTemplateType);

				PreferencesManager.UpdateBegin();
				PreferencesManager.Set<eTemplateFilter>("cloud.Start Page.TemplateFilterDefault", m_templateFilter);
				PreferencesManager.UpdateEnd();
				PreferencesManager.Save("${user_directory}", true);
			}
		}

		/// <summary>
		/// Recurses through the details container so every nested input follows _deactivate; the
		/// two dialog buttons sit outside it and are set separately.
		/// </summary>
		private void DeactivateDetails(bool _deactivate)
		{
			// deactivate input gadgets
			List<GUIBase>   gadgetList = new List<GUIBase>();
			m_projDetailsContainer.FindGadgets(typeof(GUIBase), gadgetList, true, true);
			foreach(GUIBase g in gadgetList)
			{
				g.Deactivated = _deactivate;
			}

			m_btnCancel.Deactivated = _deactivate;
			m_btnGo.Deactivated = _deactivate;
		}

		/// <summary>
		/// The cover shows only when both flags are true: (true,true) gives a faded combo,
		/// (true,false) a plain one, and _show false hides both.
		/// </summary>
		private void ShowFilterCombo(bool _show, bool _faded = false)
		{
			m_filterCombo.RequestDisabled        =  !_show;
			m_filterComboOverlay.RequestDisabled = !(_show && _faded);
		}

        
        
        // Public functions

		public void Init(bool _offlineMode, bool _selectBlankGame)
		{
			// Called each time the panel opens; the tour icons start hidden until ShowTourIcons
			// picks one.
			for (int i = 0; i < m_tourIcons.Length; i++)
				m_tourIcons[i].RequestDisabled = true;

			// reset filter
			m_selectTemplateLabel.RequestDisabled = true;
			m_noSelectionPanel.RequestDisabled = false;
			ShowFilterCombo(false);

			m_templateTypePanel.RequestDisabled = true;
			m_detailsPanel.RequestDisabled = true;
			m_templateImagePanel.RequestDisabled = true;
			m_projNamePanel.RequestDisabled = true;
			// Back to the start state: no type and no template, with the details, name panel and
			// type page hidden.
			mSelectedTemplateType = eTemplateType.None;
            m_selectedTemplate = null;

			// deactivate selected
			foreach (var button in m_newProjectButtons)
			{
				button.SetPressed(false);
			}

            m_nameTextbox.Text = string.Empty;
            m_nameTextbox.SetTextCursorToEnd();

			// Check for downloading and reset UI
			ShowLoadingUI(false);
			// The mode is applied before the buttons are rebuilt. SetOffline acts only on a
			// change, so the same mode twice does nothing here.
			SetOffline(_offlineMode, true);
			CreateTemplateButtons();

			// dim and reset the templates
			DeactivateTemplateButtons(null, true);

			// reset the scroll panel
			if (m_templateScrollPanel != null)
				m_templateScrollPanel.Scroll(eGUIDirection.Vertical, 0); // move to top


			m_viewedTemplates.Clear();
			// Rescans user templates, which rebuilds the buttons again and redraws the current
			// list; the type is None here, so the list panel stays hidden.
			ScanForTemplates();

			// select the first item if the start page was skipped
			if (_selectBlankGame)
			{
				// After the rescan, entry 0 of the game list is its blank button, inserted first
				// by CreateTemplateButtons, so the blank game is what gets selected.
				SelectTemplateType(eTemplateType.game);
				var firstGameTemplate = m_templateButtons?[(int)eTemplateType.game]?.FirstOrDefault();
				if(firstGameTemplate != null)
				{
					ShowProjectInfo(firstGameTemplate.AssetItem);
					SelectTemplateProject(firstGameTemplate);
					
					m_btnGo.StyleName = "startscreen_button_over";
				}
			}
		}

		/// <summary>
		/// Only a right click with a template chosen does anything; it returns to the type's
		/// template list with nothing selected.
		/// </summary>
		private void OnTemplatePanelMouseDown(float _mx, float _my, eMouseButtons _buttons)
		{
			if ( _buttons.HasFlag(eMouseButtons.Right) && m_selectedTemplate != null)
			{
				// go back to project types
				SelectTemplateType(mSelectedTemplateType);
			}
		}

	    
	    /// <summary>
	    /// Shows only the icon at _index; any other value, such as -1, hides both.
	    /// </summary>
	    public void ShowTourIcons(int _index)
	    {
	        for (int i = 0; i < m_tourIcons.Length; i++)
	            m_tourIcons[i].RequestDisabled = (_index != i);
	    }
	    
        
		/// <summary>
		/// Does nothing when the mode is unchanged. With _refresh the list is refiltered first, so
		/// the SelectedTemplateButton lookup sees the new set. A chosen template that was filtered
		/// out sends the panel back to the type view; otherwise its radios are refreshed if they
		/// are visible.
		/// </summary>
		public void SetOffline(bool _offline, bool _refresh = true)
		{
			if (m_bOfflineDisplay != _offline)
			{
				m_bOfflineDisplay = _offline;
                
                if (m_offlinePanel != null)
                    m_offlinePanel.RequestDisabled = !_offline;

				m_selectTemplateLabel.RequestDisabled = _offline || mSelectedTemplateType == eTemplateType.None;
                
                // refresh the panel so it removes any stale content (done first, so buttons show state correctly)
				if (_refresh)
				{
					// repopulate templates list showing already downloaded creations
					PopulateTemplates2(mSelectedTemplateType);
					
					if(m_selectedTemplate != null)
					{
						if(SelectedTemplateButton == null)
						{
							// refresh project list showing downloaded items
							SelectTemplateType(mSelectedTemplateType);
						}
						else if(!m_scriptTypePanel.RequestDisabled)
						{
							// refresh the selected project item to enable any non-downloaded code languages
							ShowScriptSelectionRadios(m_selectedTemplate, true);
						}
					}
				}
			}
		}

		#region Template Population
		/// <summary>
		/// Filters by m_templateFilter, drops items without local files while offline, then orders
		/// them. OrderBy on a bool puts false first, so non-user templates come before user ones,
		/// then by Position and DisplayName.
		/// </summary>
		private IEnumerable<ITemplateProject> SortFilterTemplates(IEnumerable<ITemplateProject> _items)
		{
			var sorted = _items;

			// filter all / official / user
			switch (m_templateFilter)
			{
			case eTemplateFilter.Official: sorted = _items.Where(_item => _item is TemplateProjectItem); break;
			case eTemplateFilter.User: sorted = _items.Where(_item => _item is UserTemplateProject); break;
			default: break;
			}

			// filter by downloaded content if offline
			if(m_bOfflineDisplay)
			{
				sorted = sorted.Where(_item => _item.HasLocalFile);
			}

			// sort user/official at top then by position/name
			sorted = sorted
				.OrderBy(item => item is UserTemplateProject)
				.ThenBy(item => item.Position)
				.ThenBy(item => item.DisplayName);
			
			return sorted;
		}
		
		/// <summary>
		/// Destroys every button in the three type lists that is not destroyed already, whether or
		/// not it is in the stack; the array itself stays until CreateTemplateButtons replaces it.
		/// </summary>
		private void DestroyTemplateButtons()
		{
			int templateTypeCount = 3; // must be hard-coded!!
			if(m_templateButtons != null)
			{
				for(int i = 0; i < templateTypeCount; ++i)
				{
					foreach(var templateButton in m_templateButtons[i])
					{
						if(!templateButton.Destroyed)
						{
							templateButton.Destroy();
						}
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds all per-type lists from the manager's items plus m_userTemplates. Each item
		/// gets a button in the list for its type, then a blank-project button goes first in every
		/// list, and every button in each list gets its hover and click handlers.
		/// </summary>
		private void CreateTemplateButtons()
		{
			int templateTypeCount = 3; // hard-coded enum length here!!

			DestroyTemplateButtons();
			// Index i of this array matches s_templateTypes[i] and (int)eTemplateType.
			m_templateButtons = new List<SSTemplateButton>[templateTypeCount];
			for(int i = 0; i < templateTypeCount; ++i)
			{
				m_templateButtons[i] = new List<SSTemplateButton>();
			}

			// populate with user + demos sorted by user/official, then position, then title
			var templates = new List<ITemplateProject>(m_demoMan.GetTemplateItems()); // convert from HashSet
			templates.AddRange(m_userTemplates);
			var templateItems = templates
				.OrderBy(item => item is UserTemplateProject)
				.ThenBy(item => item.Position)
				.ThenBy(item => item.DisplayName);
				
			foreach(var item in templateItems)
			{
				SSTemplateButton  btn = new SSTemplateButton(item);

				// fire and forget: downloads the icon file if needed:
				item.GetIconFilePath(_filename =>
				{
					// The icon can arrive after a later rebuild has destroyed this button, so a
					// destroyed button is left alone.
					if(btn.Destroyed)
						return;
					if( item.IconFilePath != null)
					{
						btn.SetImage(item.IconFilePath);
					}
				});
					
				eTemplateType enumType = item.TemplateType;
				// TemplateType has to map to 0..2 here; user entries get that from
				// TemplateTypeFromString's fallback to game.
				m_templateButtons[(int)enumType].Add(btn);
			}
			
			// Create a "Blank Game" button for each project type:
			for(int typeIndex = 0; typeIndex < templateTypeCount; ++typeIndex)
			{
				// Runs for every type, including ones whose type button
				// PopulateTemplateTypeButtons skipped.
				eTemplateType enumType = (eTemplateType)typeIndex;
				// The blank entry is built anew on each rebuild from this type row's YYZFile and
				// localised title and description.
				var info = GetTemplateTypeInfo(enumType);
				
				// Create a new info for "Blank" type:
				var blankInfo = new BlankTemplateProject(info.YYZFile, info.TemplateType)
				{
					DisplayName = Language.GetString(info.BlankTitle),
					DescriptionUnicode = Language.GetString(info.BlankDescription),
				};
				
				// Create the UI button for it:
				var btn = new SSTemplateButton(info.Icon, info.BlankButtonCaption, blankInfo);
				btn.LabelColour_Up = NewButtonUpColour;
				btn.LabelColour_Down = NewButtonDownColour;
				
				// Add to the appropriate list
				var list = m_templateButtons[(int)enumType];
				// Inserting at 0 keeps the blank button ahead of the sorted templates.
				list.Insert(0, btn);
					
				foreach(var templateButton in list)
				{
					// Handlers go on every button of the list, once per rebuild; all the buttons
					// are new, so none gets them twice.
					var localTemplateButton = templateButton;
					localTemplateButton.OnEnter.DoEveryTime((g1, x1, y1) => { 
						// A hover previews details only while nothing is chosen, so a chosen
						// template keeps its details when the mouse moves on.
						if (m_selectedTemplate == null)
						{
							ShowProjectInfo(localTemplateButton.AssetItem);
						}
					});

					localTemplateButton.OnButtonClick.DoEveryTime( () => { SelectTemplateProject(localTemplateButton); } );
				}
			}
		}

		/// <summary>
		/// IMPORTANT: This is called/required from mouse hover
		/// and also when Refreshing after a select button click
		/// and ALSO, when selecting after choosing project TYPE
		/// </summary>
		/// <param name="item"></param>
		private void ShowProjectInfo(ITemplateProject item)
		{
			// The details view replaces the type page and the empty panel; the name panel and
			// buttons stay hidden until SelectTemplateProject shows them.
			m_templateTypePanel.RequestDisabled = true;
			m_noSelectionPanel.RequestDisabled = true;
			m_detailsPanel.RequestDisabled = false;
			m_projNamePanel.RequestDisabled = true;
			m_projButtonsContainer.RequestDisabled = true;
			
			// set info
			m_templateNameLabel.Caption = item.DisplayName;
			
			// convert URLs in text to form <a href=url>
			string text = FormatLinks(item.DescriptionUnicode);
			// FormatLinks gives back the input unchanged if it throws, so the label always gets
			// some text.
			m_templateDescLabel.Caption = text;
			
			// Blank projects show a fixed image panel; other items load their picture
			// asynchronously.
			if (item.BlankProject)
			{
				m_blankProjImagePanel.RequestDisabled = false;
				m_templateImagePanel.RequestDisabled = true;
			}
			else
			{
				m_templateImagePanel.RequestDisabled = false;
				m_blankProjImagePanel.RequestDisabled = true;
				
				// fire and forget: downloads the image file if needed:
				item.GetImageFilePath(_filename =>
				{
					// The callback can arrive after the image is destroyed or with no path; in
					// those cases nothing is set.
					if(m_templateImage == null)
						return;
					if(m_templateImage.Destroyed)
						return;
					if( item.ImageFilePath == null)
						return;
						
					m_templateImage.ImageFlags = eImageFlags.Centre | eImageFlags.Centre | eImageFlags.KeepAspectRatio;
					m_templateImage.FontImagePath = item.ImageFilePath;
				});
			}

			// reset scroll
			m_descScrollPanel.Scroll(eGUIDirection.Vertical, 0);

			// set correct radio buttons (gml / dnd)
			if (item is TemplateProjectItem)
			{
				// Hover preview: the radios show which languages exist without changing the
				// selection; other template kinds hide the language choice.
				ShowScriptSelectionRadios(item, false);
			}
			else
			{
				m_scriptTypePanel.RequestDisabled = true;
			}
		}

		/// <summary>
		/// Shows a radio only for languages the item offers and, while offline, deactivates those
		/// not downloaded. Without _allowSelect the icons are black and nothing is selected. With
		/// it, the only usable language is forced; when both are usable, the remembered
		/// ms_lastSelectedScriptType picks DnD for GMLVisual and GML otherwise.
		/// </summary>
		private void ShowScriptSelectionRadios(ITemplateProject item, bool _allowSelect)
		{
			m_scriptTypePanel.RequestDisabled = false;
			var GML = item.ProjectTypes.Contains(eProjectScriptType.GML);
			var DND = item.ProjectTypes.Contains(eProjectScriptType.DnD);

			m_gmlRadio.RequestDisabled =  !GML;
			m_dndRadio.RequestDisabled =  !DND;

			m_gmlRadio.Deactivated = m_bOfflineDisplay && !item.GetHasLocalFile(eProjectScriptType.GML);
			m_dndRadio.Deactivated = m_bOfflineDisplay && !item.GetHasLocalFile(eProjectScriptType.DnD);

			if (!_allowSelect)
			{
				m_gmlRadio.IconColour = Colour.NOALPHA_Black;
				m_dndRadio.IconColour = Colour.NOALPHA_Black;
			}
			else
			{
				m_gmlRadio.IconColour = Colour.White;
				m_dndRadio.IconColour = Colour.White;

				// Saved before any radio is set, so a forced selection below cannot replace the
				// remembered choice.
				var savedScriptType = ms_lastSelectedScriptType;

				if (m_dndRadio.RequestDisabled || m_dndRadio.Deactivated)
					m_gmlRadio.Selected = true;
				else if (m_gmlRadio.RequestDisabled || m_gmlRadio.Deactivated)
					m_dndRadio.Selected = true;
				else if (savedScriptType == eDefaultScriptType.GMLVisual)
					m_dndRadio.Selected = true;
				else
					m_gmlRadio.Selected = true;
				
				// E.g. a remembered GMLVisual survives a template that offers only GML and
				// preselects DnD on the next template offering both.
				ms_lastSelectedScriptType = savedScriptType;
			}
		}

		/// <summary>
		/// Blank-project buttons pass both the Official and the User filter; while offline only
		/// buttons whose item has a local file remain.
		/// </summary>
		private IEnumerable<SSTemplateButton> FilterTemplateButtons(IEnumerable<SSTemplateButton> _items)
		{
			var sorted = _items;
			switch (m_templateFilter)
			{
				case eTemplateFilter.Official: sorted = _items.Where(_item => (_item.AssetItem is TemplateProjectItem || _item.AssetItem.BlankProject)); break;
				case eTemplateFilter.User: sorted = _items.Where(_item => (_item.AssetItem is UserTemplateProject || _item.AssetItem.BlankProject)); break;
				default: break;
			}

			// filter by downloaded content if offline
			if(m_bOfflineDisplay)
			{
				sorted = sorted.Where(_item => _item.AssetItem.HasLocalFile);
			}
			return sorted;
		}
		
		/// <summary>
		/// Returns early until CreateLayout and the first CreateTemplateButtons have run, and None
		/// hides the list. Otherwise buttons are detached rather than destroyed, since the same
		/// objects are reused across filters; the filtered buttons for the type are then added and
		/// their dim and pressed state reapplied.
		/// </summary>
		private void PopulateTemplates2(eTemplateType templateType)
		{
			if(RootPanel == null || m_templateStack == null || m_templateButtons == null)
			{
				return;
			}

			if (templateType == eTemplateType.None)
			{
				m_templateScrollPanel.RequestDisabled = true;
				return;
			}
			m_templateScrollPanel.RequestDisabled = false;
			
			// clear the stack:
			while(m_templateStack.ChildGadgets.Any()) 
			{
				// Removes from the end until empty, because a foreach over ChildGadgets while
				// removing would change the collection under it.
				m_templateStack.ChildGadgets.Last().RemoveFromParent();
			}
			
			List<SSTemplateButton> typeList = m_templateButtons[(int)templateType];
			
			// populate the stack:
			var filteredTemplateButtons = FilterTemplateButtons(typeList);
			foreach(var templateButton in filteredTemplateButtons)
			{
				m_templateStack.AddChildGadget(templateButton);
			}

			RefreshTemplateButtonState();  // updated selection state after filter change
		}

		/// <summary>
		/// Dims all shown buttons when no type is chosen or a template is chosen, and undims them
		/// otherwise; the chosen template's button is then undimmed and pressed again if it is
		/// still shown.
		/// </summary>
		private void RefreshTemplateButtonState()
		{
			bool dim = mSelectedTemplateType == eTemplateType.None || m_selectedTemplate != null;
			DeactivateTemplateButtons(null, dim); // not all in this state are dim

			// restore active state to previously selected template
			if(m_selectedTemplate != null)
			{
				var templateButton = SelectedTemplateButton;
				if(templateButton != null)
				{
					templateButton.DeactivateButton(false);
					templateButton.Pressed = true;
				}
			}
		}

		/// <summary>
		/// Finds the shown button whose item Id equals the chosen template's; null when none is
		/// chosen or the filter has taken it out of the stack.
		/// </summary>
		private SSTemplateButton SelectedTemplateButton
		{
			get
			{
				SSTemplateButton templateButton = null;
				if (m_selectedTemplate != null && m_templateStack != null)
				{
					templateButton = m_templateStack.StackedGadgets
						.Select(_g => _g as SSTemplateButton)
						.Where(_btn => _btn != null)
						.ToList()
						.Find(_btn => _btn.AssetItem.Id == m_selectedTemplate?.Id);
				}

				return templateButton;
			}
		}

		/// <summary>
		/// Touches only buttons currently in the stack. _exceptBtn is left as it is; _dim false
		/// undims, and _clearPressed also un-presses.
		/// </summary>
		private void DeactivateTemplateButtons(SSTemplateButton _exceptBtn, bool _dim = true, bool _clearPressed = false)
		{
			// dim other template buttons
			var buttonList = m_templateStack.StackedGadgets.Select(_g => _g as SSTemplateButton).Where(_btn => _btn != null).ToList();
			// dim other template buttons
			foreach (var button in buttonList)
			{
				if (button != _exceptBtn)
				{
					button.DeactivateButton(_dim);
					if (_clearPressed)
						button.Pressed = false;
				}
			}
		}

		/// <summary>
		/// The location is reset before SetDefaultProjectName, so the search for an unused name
		/// checks the folder the project will go in; CheckProjectLocation then rescans that folder
		/// for the warning.
		/// </summary>
		private void SelectTemplateProject(SSTemplateButton _btn)
		{
			ITemplateProject item = _btn.AssetItem;
			m_selectedTemplate = item;

			// select item
			_btn.Pressed = true;
			m_projNamePanel.RequestDisabled = false;
			m_projButtonsContainer.RequestDisabled = false;

			// Here _allowSelect is true, so a radio really gets selected and SelectedScriptType is
			// valid when Go is clicked.
			if (item is TemplateProjectItem)
			{
				// script type may have changed since selecting item
				ShowScriptSelectionRadios(item, true);
			}

			SetActualProjectsLocation();
			SetDefaultProjectName(m_selectedTemplate);

			// dim others
			DeactivateTemplateButtons(_btn);

			// Flash button Text colour
			_btn.DeactivateButton(false);

			if (OnTemplateSelect != null)
				OnTemplateSelect(true);

			UpdateGoButtonState();
			CheckProjectLocation(); // in case template later called same name as existing folder
			
			WindowInterface.SetFocus(m_nameTextbox, true, false, false);
			// Recorded by display name for the analytic; it is a set, so picking the same template
			// twice records it once.
			m_viewedTemplates.Add(item.DisplayName);
		}

		// convert spotted URLs to embedded html <a href=url></a>
		string FormatLinks(string _text)
		{
			try
			{
				int head = 0;
				var sb = new System.Text.StringBuilder();
				
				while(head < _text.Length)
				{
					int matchIndex = _text.IndexOf("https://", head);
					if(matchIndex >= 0)
					{
						int urlStart = matchIndex;
						
						// find end of link (whitespace char)
						int urlEnd = -1;
						int scan = matchIndex;
						while(urlEnd < 0)
						{
							// Checked before the whitespace test, so a link running to the last
							// character ends at the text's length.
							if(scan == _text.Length - 1)
							{
								urlEnd = scan+1;
							}
							else if(Char.IsWhiteSpace(_text[scan]))
							{
								urlEnd = scan;
							}
							scan++;
						}

						var linkText = _text.Substring(urlStart, urlEnd-urlStart);
						var wrappedURL = string.Format( @"<a href=""{0}"">{1}</a>", linkText, linkText);
						sb.Append(_text, head, urlStart-head);
						sb.Append(wrappedURL);
						// head jumps past the link, so the next search starts after it and the
						// same link is not wrapped twice.
						head = urlEnd;
					}
					else
					{
						// no more matches: finish writing the end of the string
						var copyText = _text.Substring(head, _text.Length-head);
						sb.Append(copyText);
						break;
					}
				}
				
				var result = sb.ToString();

				return result;
			}
			catch(Exception _ex)
			{
                Log.WriteLine(eLog.Critical, "FormatLinks: error formatting text:'{0}' : {1}", _text, _ex.Message);
				return _text; // return original
			}
		}

		/// <summary>
		/// Puts GetProjectsPath back in the location on each pick until the user edits it.
		/// </summary>
		private void SetActualProjectsLocation()
		{
			if(!locationBrowseChangedByUser)
			{
				m_locationBrowse.TextBox.Text = GetProjectsPath();
			}
		}

		/// <summary>
		/// Strips the characters RalvoVel.GetInvalidFileNameChars returns, plus dots, from the
		/// display name, then appends _1, _2 and so on until no such folder exists in the chosen
		/// location. E.g. "Space Run 2.0" becomes "Space Run 20", or "Space Run 20_1" when that
		/// folder exists.
		/// </summary>
		private void SetDefaultProjectName(ITemplateProject _selected)
		{
			string projName = _selected.DisplayName;
			List<char> forbiddenChars = RalvoVel.GetInvalidFileNameChars().ToList();
			forbiddenChars.Add('.'); // avoid games being saved with this, f.e. "game.1"
			foreach (char c in forbiddenChars)
			{
				if (projName.Contains(c.ToString()))
					projName = projName.Replace(c.ToString(), "");
			}

			// set default name that doesn't already exist as a directory
			string defaultProjName = projName;
			for (int i = 1; FileIO.CheckFolderExists(RalvoVel.Combine(m_locationBrowse.ValueToString(), defaultProjName));  i++)
			{
				defaultProjName = projName + "_" + i.ToString();
			}

			m_nameTextbox.Text = defaultProjName;
			m_nameTextbox.SetTextCursorToEnd();
		}

		/// <summary>
		/// Builds folder/name/name.yyp from the trimmed inputs, e.g. folder Projects and name
		/// Shooter give Projects/Shooter/Shooter.yyp. It then checks in turn that the parent folder
		/// exists, that the name is valid and that ProjectPathHelper accepts the save location;
		/// each failure shows a dialog or does nothing, and stops.
		/// </summary>
		private void OnGoClick()
		{
			string targetFolder = m_locationBrowse.ValueToString().Trim();
			string targetFilename = m_nameTextbox.Text.Trim();
			if (targetFolder.Length == 0 || targetFilename.Length == 0)
				return;

			// Make filename name the folder it lives in.
			string targetSubFolder = targetFilename;
			string projectPath = RalvoVel.Combine(targetFolder, targetSubFolder, targetSubFolder + ".yyp");
			// Stored before any check; the loaders and OpenDemoTemplate read it later as the
			// import target.
			m_selectedProjectPath = projectPath;

			if (!FileIO.CheckFolderExists(targetFolder))
			{
				StartScreenModule.ShowDialog(() =>
				{
					return MessageDialog.ShowWarning("Dialog_Error", "SS_DirectoryNotExists", new string[] { targetFolder });
				});
				return;
			}

			// remember last chosen folder path
			m_defaultProjectPath = targetFolder;

			// validate project name
			string invalidChars = ProjectPathHelper.ValidateProjectName(targetFilename);
			if (!string.IsNullOrEmpty(invalidChars))
			{
				StartScreenModule.ShowDialog(() =>
				{
					return MessageDialog.ShowWarning("Dialog_Error", "Error_InvalidProjectName", new string[] { targetFilename, invalidChars });
				});
				return;
			}

			// Catchall.. check the project target and folder don't already exist or are in a bad location...
			ProjectPathHelper.CheckProjectSaveLocation(projectPath,
				() => // success
				{
					// OnGo fires before creation starts, and only on the success path.
					if (OnGo != null)
						OnGo();

					DoCreateProject(projectPath);
				},
				() => { } // fail
				);

		}

		/// <summary>
		/// The directory of _path is the new project folder and must not exist yet. It is created
		/// here and kept in m_projectFolder so a failed download can remove it.
		/// </summary>
		private void DoCreateProject(string _path)
		{
			string dir = RalvoVel.GetDirectoryName(_path);
			string filename = RalvoVel.GetFileNameWithoutExtension(_path);

			if (FileIO.CheckFolderExists(dir))
			{
				StartScreenModule.ShowDialog(() =>
				{
					string[] args = {filename, dir};
					return MessageDialog.ShowWarning("Error_CreateNewProjectTitle",
						"SS_DirAlreadyExists", args);
				});
				return;
			}

            TemplateProjectItem Demo = m_selectedTemplate as TemplateProjectItem;
            UserTemplateProject userItem = m_selectedTemplate as UserTemplateProject;
            var blankItem = m_selectedTemplate as BlankTemplateProject;

			if(userItem != null)
			{
				// user template still exists on disk? if not, remove it and add the warning
				if(!CheckAssetFileExists(userItem, SelectedScriptType))
				{
					StartScreenModule.ShowDialog(() =>
					{
						string[] args = {userItem.GetLocalFilePath(eProjectScriptType.GML)};
						return MessageDialog.ShowWarning("Dialog_Error", "SS_TemplateFileMissing", args);
                	});

					// Remove returns false when the entry is already gone, which skips the
					// rebuild; otherwise the buttons are rebuilt without the missing template.
					if(m_userTemplates.Remove(userItem))
					{
						// remove templates button from screen
						CreateTemplateButtons();
						PopulateTemplates2(mSelectedTemplateType);
					}
					return;
				}
			}

			if (!FileIO.CreateFolder(dir))
			{
				StartScreenModule.ShowDialog(() =>
				{
					return MessageDialog.ShowWarning("Error_CreateNewProjectTitle", "Error_CreateNewProjectMessage");
				});
				Log.WriteLine(eLog.Critical, "Error_CreateNewProjectDialog");
				return;
			}
			// Recorded only after the folder exists, so the delete on failure targets a folder
			// made here.
			m_projectFolder = dir;

			// Blank is tested first, then official, then user; any other item kind leaves the new
			// empty folder in place.
			if (blankItem != null)
			{
				// Create a new Blank Game or Blank Live Wallpaper
				LoadBlankTemplateProject(blankItem);
			}
			else if (Demo != null)
			{
				// Try to download/unpack a named template
				LoadDemoTemplate(Demo);
			}
			else if(userItem != null) // user project
			{
				LoadUserTemplate(userItem);
			}
		}

		/// <summary>
		/// Imports the template's GML archive into m_selectedProjectPath after sending the
		/// analytic; postImport runs on the project once it is open.
		/// </summary>
		private void LoadUserTemplate(UserTemplateProject _item)
		{
			if (!CheckAssetFileExists(_item, SelectedScriptType))
			{
				Console.WriteLine("local asset file missing? {0}",_item.GetLocalFilePath(eProjectScriptType.GML));
				return;
			}

			var viewedTemplateList = GetViewedTemplateList(_item.DisplayName);
			SolbeTec.IDE.SendProjectCreatedAnalytic(m_selectedProjectPath, _item.ProjectFlags, _item.DisplayName, "user", viewedTemplateList);

			// A fresh game GUID keeps the new project from sharing the template's; the script type
			// comes from preferences and the template type from the item.
			Action postImport = () =>
			{
				GMProject project = ProjectManager.Current;
				if (project == null)
					return;

				// make sure to use new project guid
				project.adapter<GMProjectAdapter>().GetMainOptions().option_gameguid = Guid.NewGuid().ToString();
				// save script type to project prefs
				project.defaultScriptType = DefaultScriptType;
				project.templateType = TemplateTypeToString(_item.TemplateType);
			};

			Command.execute("import_yyz_archive", _item.GetLocalFilePath(eProjectScriptType.GML), m_selectedProjectPath, false, postImport);
		}

		private void LoadBlankTemplateProject(ITemplateProject _info)
		{
			var viewedTemplateList = GetViewedTemplateList(null);
			SolbeTec.IDE.SendProjectCreatedAnalytic(m_selectedProjectPath, DefaultScriptType, _info.DisplayName, "blank", viewedTemplateList);

			Action postImport = () =>
			{
				GMProject project = ProjectManager.Current;
				if(project == null)
					return;

				// Resources are listed before the default folders are added, so only resources
				// from the archive get moved, each into the folder registered for its exact
				// runtime type.
				IEnumerable<ResourceBase> existingResources = project.GetResources(ContainerSorting.PrimaryResOrFolder, true);
				Dictionary<Type, IResourceContainer> defaultFolders = ProjectManager.AddDefaultFoldersToProject(project);

				// make sure to use new project guid
				project.adapter<GMProjectAdapter>().GetMainOptions().option_gameguid = Guid.NewGuid().ToString();
				// save script type to project prefs
				project.defaultScriptType = DefaultScriptType;
				project.templateType = TemplateTypeToString(_info.TemplateType);

				// move the resources that came from the .yyz into the matching default folders
				if (defaultFolders != null)
				{
					foreach (var r in existingResources)
					{
						IResourceContainer folder = null;
						if (defaultFolders.TryGetValue(r.GetType(), out folder))
						{
							ProjectManager.MoveResource(r, folder);
						}
					}
				}

				// set default room size to the preferences default
				List<ResourceBase> rm = project.GetResourcesByType<GMRoom>();
				// Only the first room takes the width and height from the preferences.
				GMRoom defaultRoom = rm?.FirstOrDefault() as GMRoom;
				if (defaultRoom != null)
				{
					int width = PreferencesManager.Get<int>("cloud.Room Editor.DefaultWidth");
					int height = PreferencesManager.Get<int>("cloud.Room Editor.DefaultHeight");
					defaultRoom.roomSettings.Width = width;
					defaultRoom.roomSettings.Height = height;
				}
			};


			// Blank archives sit under ProjectTemplates beside the executable; the path inside it
			// comes from the item's local path for the chosen language.
			string templateInstallDir = RalvoVel.Combine(MacroExpansion.Expand("${exe_path}"), "ProjectTemplates");
			string archivepath = RalvoVel.Combine(templateInstallDir, _info.GetLocalFilePath(SelectedScriptType));
	        
            Command.execute("import_yyz_archive", archivepath, m_selectedProjectPath, true, postImport);
		}

		/// <summary>
		/// Tries an already downloaded file first. Otherwise it starts a download whose end,
		/// success or failure, is handled by DownloadComplete.
		/// </summary>
		private void LoadDemoTemplate(TemplateProjectItem Demo)
		{
			if(Demo == null)
			{
				return;
			}
			
			// Assumes selected language has been prestored (GML/DND)
	        eProjectScriptType scriptType = SelectedScriptType;

			string localURL = Demo.GetLocalFilePath(scriptType);
			string downloadURL = Demo.GetDownloadURL(scriptType);
			
			// A download path without an http prefix is taken as relative and gets the expanded
			// ${marketplaceAPIURI} put in front.
			if(downloadURL != null && !downloadURL.StartsWith("http")) // HACK EXPECTING A URL
			{
				string uri = MacroExpansion.Expand("${marketplaceAPIURI}");
				downloadURL = uri + downloadURL;
			}
			
			Console.WriteLine($"Load Demo Template: scriptType:{scriptType} : LocalPath={localURL} HasLocalFile={Demo.GetHasLocalFile(scriptType)}");

	        // We may have somehow downloaded it previously
			if (OpenDemoTemplate(scriptType))
			{
				// locally downloaded file -- need to know local path
				return;
			}

			// Setup progress UI with no progress
			if( string.IsNullOrEmpty(downloadURL) || string.IsNullOrEmpty(localURL))
			{
				// log warning
				Log.WriteLine(eLog.Critical, "Unable to download template: download_url:{0} local_url:{1}", downloadURL, localURL);


				// The flag and the loading UI are set only so that DownloadComplete can show its
				// error screen the usual way.
				m_bDownloading = true;
				ShowLoadingUI(true);
				DownloadComplete(MarketplaceDownload.eResult.DownloadFail, Language.GetString("SS_TemplateInvalidURL"));
				return;
			}

			// If DownloadPackage returns false nothing changes on screen; otherwise progress
			// starts at 0% and DownloadComplete runs when it ends.
			if ( m_demoMan.DownloadPackage(downloadURL, localURL, UpdateDownloadProgress, DownloadComplete))
			{
				m_bDownloading = true;
				m_currentDownloadURL = downloadURL;
				ShowLoadingUI(true);
				UpdateDownloadProgress(0.0f);
			}
		}

		/// <summary>
		/// Swaps the template area for the loading panel and locks the details and the close icon
		/// while shown; hiding restores them and resets the title.
		/// </summary>
		private void ShowLoadingUI(bool _show)
		{
			if (_show)
			{
				m_loadingPanel.RequestDisabled = false;
				m_templatePanel.RequestDisabled = true; // found to be within the clipping area so hide it!!!
				m_titleLabel.LocalisationCaption = "SS_DownloadingTemplate";
				m_loadingImage.StyleName = "ss_loading_spinner";    // animate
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
				m_titleLabel.LocalisationCaption = "SS_SelectProjectType";
				m_closeIcon.RequestDisabled = false;
			}
		}

		/// <summary>
		/// Progress runs from 0 to 1 and is truncated to a whole percent: 0.456 shows 45.
		/// </summary>
		private void UpdateDownloadProgress(float _progress)
		{
			m_downloadProgress = _progress;
			int percent         = (int) (m_downloadProgress * 100.0f);
			m_loadingLabel.LocalisationCaption = "SS_DownloadTemplateProgress";
			m_loadingLabel.LocalisationArguments = new[] { percent.ToString() };
		}

		/// <summary>
		/// A Cancelled result returns at once, because CancelDownload has already reset the UI and
		/// folder. Success tries the import; if the file still isn't there, or on any failure, the
		/// panel switches to an error state with an OK button and the new folder is deleted.
		/// </summary>
		private void DownloadComplete(MarketplaceDownload.eResult _result, string _errorMsg)
		{
			m_bDownloading = false;

			if (_result == MarketplaceDownload.eResult.Cancelled)
				return;

			if(bSpoofDownloadError)
			{
				_result = MarketplaceDownload.eResult.DownloadFail;
				_errorMsg = "TEST download error";
			}

			if (_result == MarketplaceDownload.eResult.Success)
			{
				// try and unpack
				if (OpenDemoTemplate(SelectedScriptType))
				{
					return;
				}
				else
				{
					// didn't unpack successfully - show general error instead
					_errorMsg = Language.GetString("SS_TemplateFileMissing", m_selectedTemplate.GetLocalFilePath(SelectedScriptType));
				}
			}

			Console.WriteLine("Demo download failed/not found: result={0} msg={1}",_result,_errorMsg );

			m_loadCancelButton.LocalisedLabel = "Button_OK";
			m_loadingImage.StyleName = "ss_error_icon";

			m_loadingLabel.LocalisationCaption = "SS_TemplateLoadError";
			m_errorLabel.Caption = _errorMsg;

			// remove partially created folder
			if( !string.IsNullOrEmpty(m_projectFolder))
			{
				FileIO.DeleteFolder(m_projectFolder);
			}

		}

        /// <summary>
        /// Always hides the loading UI. The manager cancel and the folder removal happen only while
        /// m_bDownloading is set, so OK on the error screen just closes it.
        /// </summary>
        private void CancelDownload()
		{
			if (m_bDownloading)
			{
				Console.WriteLine("Download cancelled");
				m_bDownloading = false;
				if (SelectedDemo != null)
				{
					m_demoMan.CancelDownload(m_currentDownloadURL);
				}

				// nuke partially created folder
				if( !string.IsNullOrEmpty(m_projectFolder))
				{
					FileIO.DeleteFolder(m_projectFolder);
				}
			}

			ShowLoadingUI(false);
		}

		// returns true if an asset has been downloaded to disk, else false
		bool CheckAssetFileExists(ITemplateProject asset, eProjectScriptType _scriptType)
		{
			// A null path counts as not downloaded.
			string localpath = asset.GetLocalFilePath(_scriptType);
			if (localpath != null && FileIO.CheckFileExists(localpath))
			{
				return true;
			}

			return false;
		}

		// attempt to import downloaded project
		// returns true if import could be attempted
		bool OpenDemoTemplate(eProjectScriptType _scriptType)
		{
			// Works only for official templates. It returns true once the import is started, not
			// when it finishes, and marks the language as downloaded.
			var asset = SelectedDemo;
			if(asset == null)
				return false;

			if (!CheckAssetFileExists(asset, _scriptType))
			{
				Console.WriteLine("no local asset file for:{0}", asset.GetLocalFilePath(_scriptType));
				return false;
			}
			
			// store relation between filename and downloaded
			asset.SetHasLocalFile(_scriptType, true);
			// The import runs inside CloseProject's callback, so the target path and the package
			// path are taken now.
			string projectPath = m_selectedProjectPath;
            string srcPackage = asset.GetLocalFilePath(_scriptType);

			// StartScreen Closed by Launch Project Delegate
			IDE.CloseProject(() => {
                // ('ChooseGame' (start screen) is what closes down the old project, also triggering the selection process)
                string templateName = SelectedDemo.DisplayName;
                Action postImport = () =>
                {
                    GMProject project = ProjectInfo.Current;
                    if (project == null)
                        return;

                    project.defaultScriptType = DefaultScriptType;
                    project.templateType = TemplateTypeToString(asset.TemplateType);
					// The analytic is sent only once the import reaches postImport with an open
					// project.
					var viewedTemplateList = GetViewedTemplateList(templateName);
					SolbeTec.IDE.SendProjectCreatedAnalytic(projectPath, project.defaultScriptType, templateName, "official", viewedTemplateList);
                };

                Command.execute("import_template_package", srcPackage, projectPath, postImport);
            }, true);

            return true; // import could be attempted
        }
		#endregion
	}
}
