/*
 * Provides a toggle button that opens a popup of four side-by-side lists for choosing build
 * platform, runtime, device and project config, and keeps those lists in step with the static
 * TargetManager. Picking a platform rebuilds the runtime and device lists, and picking a platform,
 * runtime or device pushes the current trio to TargetManager.SetTarget; picking a config saves the
 * project and switches its active config instead. Outside changes (target changes, installed
 * targets, device edits, project loads, license changes) flow back into the lists through
 * subscribed handlers. List contents are reconciled by tag in UpdateList, so surviving items are
 * reused rather than recreated. InitialiseTargetInfo builds the summary label list that the update
 * methods index into, so it has to run before any selection is pushed.
 */
using System;
using System.Collections.Generic;
using g = SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Application;
using SolbeTec.User;
using SolbeTec.Runtime;
using SolbeTec.Plugins;
using System.Linq;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// The popup is opened and closed through the toggle state: pressing the button calls
    /// TargetSelect_UpdatePopUp, and the popup closing feeds back through TargetSelect_UpdateToggle
    /// so the button unpresses.
    /// </summary>
    public class TargetSelectButton : ToggleButton
    {
        /// <summary>
        /// Supplies the modules reported as unused; those platforms are filtered out of
        /// availablePlatforms or shown deactivated in the platform list.
        /// </summary>
        private ModulesAvailabilityManager m_availabilityManager = new ModulesAvailabilityManager();
        private PopupWindow m_popupWindow;
        /// <summary>
        /// Indexed by (int)eTargetSelectionList, so the order lists are added in the constructor
        /// loop must match the enum order.
        /// </summary>
        private List<ListBox> m_lists;
        /// <summary>
        /// Parallel to m_lists and filled by InitialiseTargetInfo; entries can be null when a label
        /// is not found, and are kept anyway so indices stay aligned with the enum.
        /// </summary>
        private List<Label> m_labels;
        private Window m_addDialog;
        /// <summary>
        /// Kept as a field because UpdateDevices enables or deactivates it depending on the chosen
        /// platform.
        /// </summary>
        private Button m_deviceEditorButton;
        /// <summary>
        /// Static, so every instance shares it; holds the raw platform tag, including "Test" rather
        /// than the actual test platform, and is null when no platform item is selected.
        /// </summary>
        public static string TargetPlatform = null;
        /// <summary>
        /// Built by SetAvailablePlatforms; AddListItem reads it, so InitConfigs or InitPlatforms
        /// must fill it before any list item is created.
        /// </summary>
        private List<string> availablePlatforms = null;
        /// <summary>
        /// Lowercase module names from the active runtime, compared against lowercased tags in
        /// UpdatePlatformIcon; filled lazily by AddListItem or refreshed by
        /// TargetSelect_TargetInstalled.
        /// </summary>
        private List<string> installedModules = null;


        /// <summary>
        /// Last active state reported by the popup, read after input handling to decide whether the
        /// toggle must change.
        /// </summary>
        private bool m_requestedState;

        /// <summary>
        /// Member order sets each list's popup column (ordinal times two) and the suffix of its
        /// heading key and summary label name; Total is the list count, not a list.
        /// </summary>
        private enum eTargetSelectionList
        {
            Platform,
            Runtime,
            Device,
            Config,
            Total
        }

        /// <summary>
        /// Registers for TargetManager target and install events, then builds the popup: for each
        /// list, a checkbox cell and heading cell in row 0 and the list spanning both columns in
        /// row 1, as the arguments are used here.
        /// </summary>
        public TargetSelectButton()
        {
            StyleName = "target_select_button";

            OnButtonStateChange.DoEveryTime(TargetSelect_UpdatePopUp);

            TargetManager.OnTargetChanged.DoEveryTime(TargetSelect_SelectionChanged);

            TargetManager.OnTargetInstalled.DoEveryTime(TargetSelect_TargetInstalled);

            m_popupWindow = new PopupWindow();
            m_popupWindow.StyleName = "target_select_popup";
            // Eight columns give each of the four lists an auto-sized column for the checkbox and
            // a star column for heading and list.
            m_popupWindow.GridColumnLayout = GridLayout.StringsToArray("auto", "*", "auto", "*", "auto", "*", "auto", "*");
            // When the popup closes on its own (for example by a click elsewhere), this keeps the
            // toggle button's pressed state in step.
            m_popupWindow.OnActiveStateChange.DoEveryTime(TargetSelect_UpdateToggle);
            // After the popup draws, the button is drawn again on top of it, see
            // TargetSelect_PostPopUpRender.
            m_popupWindow.OnPostRender.DoEveryTime(TargetSelect_PostPopUpRender);
            m_popupWindow.HandleMouseEvents = true;

            m_lists = new List<ListBox>();

            //Create popup
            for (eTargetSelectionList i = eTargetSelectionList.Platform; i < eTargetSelectionList.Total; ++i)
            {
                // Platform gives column 0, Runtime 2, Device 4, Config 6.
                int col = ((int)i) * 2;

                //Create structure
                m_popupWindow[col, 0].StyleName = "target_select_panel";
                m_popupWindow[col + 1, 0].StyleName = "target_select_headingpanel";
                m_popupWindow[col, 1].StyleName = "target_select_panel";
                m_popupWindow[col + 1, 1].StyleName = "target_select_listpanel";

                //Add heading
                Label label = new Label();
                label.StyleName = "target_select_heading";
                // The enum name is appended, so Device gives "TargetSelection_Device".
                label.LocalisationCaption = "TargetSelection_" + i;

                //Add List
                ListBox list = new ListBox();
                list.StyleName = "target_select_list";
                // Literal 0 converts to the enum here, so this is the Platform list; its selection
                // rebuilds runtimes and devices before the target manager handler below runs.
                if (i == 0) // Platform
                {
                    list.OnGadgetSelected.DoEveryTime(TargetSelect_PlatformSelected);
                }
                // Registered before TargetSelect_UpdateTargetManager, and
                // TargetSelect_RuntimeSelected also calls it itself, so a runtime pick pushes the
                // target as well as refreshing devices.
                if (i == eTargetSelectionList.Runtime)
                {
                    list.OnGadgetSelected.DoEveryTime(TargetSelect_RuntimeSelected);
                }
                if (i != eTargetSelectionList.Config) // configs don't target the target manager
                {
                    list.OnGadgetSelected.DoEveryTime(TargetSelect_UpdateTargetManager);
                }
                m_lists.Add(list);
                //Add CheckBox

                CheckBox checkbox = new CheckBox();
                checkbox.CheckBoxStyle = "target_select_checkbox";
                checkbox.Checked = false;
                // The heading checkbox is display-only: it ignores mouse input and starts
                // unchecked.
                checkbox.HandleMouseEvents = false;
                checkbox.ResizeMode = eStackPanelResizeMode.ResizeAll;
                checkbox.AcceptsFlow = false;

                // The Device column swaps the plain heading for a two-column grid holding the
                // heading and a pencil button that opens the device editor.
                if (i == eTargetSelectionList.Device) // device
                {
                    m_deviceEditorButton = new Button();
                    m_deviceEditorButton.Icon = Core.Utils.RalvoVel.Combine("icon_pencil.png");
                    m_deviceEditorButton.Width = new GUIAlignmentInput(32.0f, eGUIAlignmentMode.Pixel, true);

                    //I don't know why the standard margin does not do the job, without it i get a 35 y size, but it //should be only 32
                    m_deviceEditorButton.MarginLeft = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, false);
                    m_deviceEditorButton.MarginRight = new GUIAlignmentInput(6.0f, eGUIAlignmentMode.Pixel, false);
                    m_deviceEditorButton.Right = new GUIAlignmentInput(6.0f, eGUIAlignmentMode.Pixel, false);
                    m_deviceEditorButton.MarginTop = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, false);
                    m_deviceEditorButton.MarginBottom = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, false);

                    // false asks the editor not to focus the selected device; a double-click on a
                    // device item passes true instead.
                    m_deviceEditorButton.OnButtonClick.DoEveryTime(() => { TargetSelect_EditDevices(false); });
                    m_deviceEditorButton.LayoutID = new Layout.LayoutID("my_button");
                    m_deviceEditorButton.StyleName = "no_frame_button";
                    m_deviceEditorButton.ToolTipLocalisationCaption = "TargetSelection_Device_Editor";

                    Grid grid = new Grid();
                    grid.GridRowLayout = new GridLayout[] { new GridLayout(0.0f, eGridLayoutMode.Auto, false) };
                    grid.GridColumnLayout = new GridLayout[] { new GridLayout(1.0f, eGridLayoutMode.RemainderProportion, false),
                                                              new GridLayout(1.0f, eGridLayoutMode.Auto, false) };
                    grid.Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage, false);
                    grid.AddChildGadget(label, 0, 0, 1, 1);
                    grid.AddChildGadget(m_deviceEditorButton, 0, 1, 1, 1);

                    grid.GridResizeMode = eGridResizeMode.ResizeGridHeight;
                    // The grid takes the heading's cell; the list goes into row 1 across both
                    // columns as in the other branches.
                    m_popupWindow.AddChildGadget(grid, 0, col + 1, 1, 1);
                    m_popupWindow.AddChildGadget(list, 1, col, 1, 2);
                }
                else if (i == eTargetSelectionList.Config)
                {                    
                    // The Config column gets the same heading grid, with a button that runs the
                    // config editor command and closes the popup.
                    Button configEditorButton = new Button();
                    configEditorButton.Icon = "ResourceIcons/icon_RT_config.png";
                    configEditorButton.Width = new GUIAlignmentInput(32.0f, eGUIAlignmentMode.Pixel, true);

                    //I don't know why the standard margin does not do the job, without it i get a 35 y size, but it //should be only 32
                    configEditorButton.MarginLeft = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, false);
                    configEditorButton.MarginRight = new GUIAlignmentInput(6.0f, eGUIAlignmentMode.Pixel, false);
                    configEditorButton.Right = new GUIAlignmentInput(6.0f, eGUIAlignmentMode.Pixel, false);
                    configEditorButton.MarginTop = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, false);
                    configEditorButton.MarginBottom = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, false);

                    configEditorButton.OnButtonClick.DoEveryTime(() => { Command.execute("open_config_editor"); m_popupWindow.DeactivatePopup(); });
                    configEditorButton.LayoutID = new Layout.LayoutID("config_button");
                    configEditorButton.StyleName = "no_frame_button";
                    configEditorButton.ToolTipLocalisationCaption = "TargetSelection_Config_Editor";

                    Grid grid = new Grid();
                    grid.GridRowLayout = new GridLayout[] { new GridLayout(0.0f, eGridLayoutMode.Auto, false) };
                    grid.GridColumnLayout = new GridLayout[] { new GridLayout(1.0f, eGridLayoutMode.RemainderProportion, false),
                                                              new GridLayout(1.0f, eGridLayoutMode.Auto, false) };
                    grid.Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage, false);
                    grid.AddChildGadget(label, 0, 0, 1, 1);
                    grid.AddChildGadget(configEditorButton, 0, 1, 1, 1);

                    grid.GridResizeMode = eGridResizeMode.ResizeGridHeight;
                    m_popupWindow.AddChildGadget(grid, 0, col + 1, 1, 1);
                    m_popupWindow.AddChildGadget(list, 1, col, 1, 2);
                }
                else
                {
                    // Platform and Runtime headings go straight into the popup cell with no extra
                    // button.
                    m_popupWindow.AddChildGadget(label, 0, col + 1, 1, 1);
                    m_popupWindow.AddChildGadget(list, 1, col, 1, 2);
                }

                // Placed last so each column's checkbox sits in row 0 beside its heading.
                m_popupWindow.AddChildGadget(checkbox, 0, col, 1, 1);
            }

            // Each project load re-reads configs and hooks the new project's config events.
            IDE.OnProjectLoaded.DoEveryTime(ProjectLoaded);
            // if DeviceChangedEvent occours then update the Device (platform) and the build configuration (runtime)
            DeviceEditor.OnDeviceChanged.DoEveryTime(() => { TargetSelect_PlatformSelected(TargetManager.Platform); TargetSelect_UpdateTargetManager(null, -1); });
        }

        /// <summary>
        /// Handles every project load: refills the config list, subscribes to the new project's
        /// config-list and active-config events, then re-reads installed modules so platform icons
        /// are evaluated against fresh data.
        /// </summary>
        private void ProjectLoaded(IDE.ProjectLoadedMessage projectLoadedMessage)
        {
            InitConfigs();

            GMProject curr = ProjectManager.Current;
            if (curr != null)
            {
                curr.OnConfigsChanged += TargetSelect_ConfigsChanged;
                curr.OnActiveConfigChanged += TargetSelect_SetSelectedConfig;
            }
            //Force an update to the target installed labels
            TargetSelect_TargetInstalled();
        }

        /// <summary>
        /// Detaches the TargetManager and project-load handlers registered in the constructor
        /// before the base teardown.
        /// </summary>
        public override void Destroy()
        {
            TargetManager.OnTargetChanged.Remove(TargetSelect_SelectionChanged);

            TargetManager.OnTargetInstalled.Remove(TargetSelect_TargetInstalled);

            IDE.OnProjectLoaded.Remove(ProjectLoaded);

            base.Destroy();
        }

        /// <summary>
        /// Wires this button to the summary labels found in its parent, fills the platform and
        /// config lists once the project is ready, and hooks license changes and config selection.
        /// </summary>
        public void InitialiseTargetInfo()
        {
            // Recreated on every call; without a parent it stays empty.
            m_labels = new List<Label>();
            if (parent != null)
            {
                for (eTargetSelectionList i = eTargetSelectionList.Platform; i < eTargetSelectionList.Total; ++i)
                {
                    // Labels are looked up by enum ordinal, so the Device summary label must be
                    // named "target_select_label_2".
                    Label label = parent.FindGadget<Label>(string.Format("target_select_label_{0}", (int)i), true);
                    m_labels.Add(label);
                    if (label != null)
                    {
                        // Clicking a summary label opens the popup only when the button is not
                        // already pressed, so a second click does not reopen it.
                        label.OnMouseDown.DoEveryTime((x, y, b) => { if (!Pressed) TargetSelect_UpdatePopUp(true); });
                    }
                }
            }

            // Before the project has loaded the button ignores the mouse, and the platform list is
            // built only after the load and the next layout pass.
            if (!IDE.IsProjectLoadingComplete)//project NOT loaded
            {
                HandleMouseEvents = false;
                IDE.OnProjectLoaded.DoOnce((IDE.ProjectLoadedMessage projectLoadedMessage) =>
                {
                    HandleMouseEvents = true;
                    // Deferred to after layout; InitConfigs is not called here because
                    // ProjectLoaded already does it on the same event.
                    WindowManager.OnPostLayout.DoOnce(() => { InitPlatforms(); });
                });
            }
            else
            {
                InitConfigs();
                InitPlatforms();
            }
            // A license change can alter runtime permissions and platform icons, so both lists are
            // rebuilt.
            IDE.OnLicenseChanged.DoEveryTime(() =>
            {
                InitConfigs();
                InitPlatforms();
            });

            // Config selection does not go to TargetManager; it changes the project's active
            // config instead.
            m_lists[(int)eTargetSelectionList.Config].OnGadgetSelected.DoEveryTime((_config, _index) =>
            {
                // The config name is carried in the item's Tag; a null gadget gives a null config
                // and the handler does nothing.
                string config = _config != null ? _config.Tag as string : null;

                GMProject curr = ProjectManager.Current;
                // Skips empty names and the config already active, so reselecting the current
                // config does not save the project.
                if (curr != null && !string.IsNullOrEmpty(config) && curr.config != config)
                {
                    // The project is saved incrementally first and the config is switched only
                    // inside the callback when the save reports success; on failure the active
                    // config is left as it was.
                    IDE.SaveProjectIncremental((success, e) =>
                    {
                        if (success)
                        {
                            curr.SetConfig(config);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// The YYC runtime is offered when a user with a license is logged in, the platform is not
        /// "Test", and the license covers "yyc" for that platform.
        /// </summary>
        private bool AllowYYC(string _platform)
        {
            // No user or no license means no YYC, before any license call is made.
            if (IDE.UserManager.LoggedInUser == null || IDE.UserManager.LoggedInUser.License == null)
                return false;
            return _platform != "Test"
                   && IDE.UserManager.LoggedInUser.License.IsLicensedForPlatformRuntime("yyc", _platform);
        }

        /// <summary>
        /// Requires a logged-in user with a license; see the condition below for the rest.
        /// </summary>
        private bool AllowCronus(string _platform)
        {
            if (IDE.UserManager.LoggedInUser == null || IDE.UserManager.LoggedInUser.License == null)
                return false;

            // All three must hold: the platform is one of these five names, the user is an
            // internal developer or has "cronus" in the allowed platforms, and the license is not
            // an all-platforms license yet covers "cronus" for this platform.
            return (_platform == "Windows" || _platform == "WebAssembly" || _platform == "tormevia" || _platform == "Linux" || _platform == "Mac")
                                          && (IDE.CurrentUser.InternalDeveloper || TargetManager.UserAllowedPlatforms.Contains("cronus"))
                                          && (!(IDE.UserManager.LoggedInUser.License.AllPlatforms())
                                            && IDE.UserManager.LoggedInUser.License.IsLicensedForPlatformRuntime("cronus", _platform));
        }


        /// <summary>
        /// Rebuilds availablePlatforms from AppConstants.AllPlatforms minus the modules reported
        /// unused, adding "Test" when the user is allowed none of the three desktop platforms.
        /// </summary>
        private void SetAvailablePlatforms()
        { 
            // Compared with exact case here, whereas InitPlatforms lowercases the tag before its
            // own check.
            IEnumerable<string> unusedPlatforms = this.m_availabilityManager.GetUnusedModules();

            availablePlatforms = new List<string>();

            // Exclude unused platforms
            availablePlatforms.AddRange(AppConstants.AllPlatforms.Where(_plat => !unusedPlatforms.Contains(_plat)));

            // Example: allowed platforms of only "HTML5" means none of the three desktop entries
            // is present, so "Test" is appended.
            if (!TargetManager.UserAllowedPlatforms.Contains("Windows") && !TargetManager.UserAllowedPlatforms.Contains("Mac") && !TargetManager.UserAllowedPlatforms.Contains("Linux"))
            {
                availablePlatforms.Add("Test");
            }
        }
        /// <summary>
        /// Fills the config list from the current project, first making sure availablePlatforms
        /// exists because AddListItem reads it.
        /// </summary>
        protected void InitConfigs()
        {
            if (availablePlatforms == null) {SetAvailablePlatforms();}
                
            // Passing null clears the config list, so with no project loaded it ends up empty.
            TargetSelect_UpdateConfigs(null);

            GMProject currentProject = ProjectManager.Current;
            if (currentProject != null)
            {
                TargetSelect_UpdateConfigs(currentProject.GetAvailableConfigs());
                TargetSelect_SetSelectedConfig(currentProject.config);
            }
        }

        /// <summary>
        /// Rebuilds the platform list in an order that puts the host OS first, deactivates
        /// platforms whose modules are unused, and selects the current target platform or a
        /// test-platform fallback.
        /// </summary>
        protected void InitPlatforms()
        {        
            ListBox list = m_lists[(int)eTargetSelectionList.Platform];
            // All items are removed, so every platform checkbox is created fresh, with its own
            // icon and selection handler.
            list.RemoveAllListItems(true);

            string targetPlatform = TargetManager.Platform;
            int targetIndex = -1;
            int defaultIndex = -1;
            IEnumerable<string> unusedPlatforms = this.m_availabilityManager.GetUnusedModules();        
            // Refreshed on every rebuild so license or module changes since the last call are
            // reflected.
            SetAvailablePlatforms();

            // Check current OS 
            string[] platformsOrder = {};
            // The three orders differ only in which desktop platform comes first; entries missing
            // from availablePlatforms are skipped, and available entries absent from the array are
            // never listed.
            if (global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS) 
            { 
                platformsOrder = new string[] {
                    "tormevia", 
                    "wasm",
                    "Test",
                    "Mac", 
                    "Windows", 
                    "Linux", 
                    "HTML5", 
                    "android", 
                    "ios", 
                    "tvos", 
                    "ps4", 
                    "ps5", 
                    "xboxseriesxs", 
                    "switch"
                }; 
            }
            else if (global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.Linux) 
            {
                platformsOrder = new string[] {
                    "tormevia",
                    "wasm",
                    "Test",
                    "Linux", 
                    "Windows", 
                    "Mac", 
                    "HTML5", 
                    "android", 
                    "ios", 
                    "tvos", 
                    "ps4", 
                    "ps5", 
                    "xboxseriesxs", 
                    "switch"
                }; 
            } 
            else 
            {
                platformsOrder = new string[] {
                    "tormevia", 
                    "wasm",
                    "Test",
                    "Windows", 
                    "Mac", 
                    "Linux", 
                    "HTML5", 
                    "android", 
                    "ios", 
                    "tvos", 
                    "ps4", 
                    "ps5", 
                    "xboxseriesxs", 
                    "switch"
                }; 
            }

            // curIndex counts only items actually added, so it matches the list index; for example
            // on a Linux host with "Linux", "Windows" and "HTML5" available they land at 0, 1 and
            // 2, and a target platform of "Windows" gives targetIndex 1.
            int curIndex = 0;
            foreach (string option in platformsOrder)
            {
                int foundIndex = availablePlatforms.FindIndex(n => n.Equals(option));
                if (0 <= foundIndex)
                {
                    string platform = availablePlatforms[foundIndex];
                    CheckBox checkBox = AddListItem(list, "TargetSelection_Platform_" + platform, true, platform);
                    // Lowercased for this check, so an unused-module entry that differs from the
                    // tag only by case still marks the item here.
                    bool isModuleUnused = unusedPlatforms.Contains(platform.ToLower());
                    // The target platform is reselected only if it is usable; an unused target
                    // falls through to the test-platform fallback below.
                    if (targetPlatform == platform && !isModuleUnused)
                    {
                        targetIndex = curIndex;
                    }
                    if (defaultIndex < 0 && !isModuleUnused)
                    {
                        defaultIndex = curIndex;
                    }
                    // Unusable platforms stay listed but cannot be picked; the tooltip takes the
                    // host OS full name as its argument.
                    if (isModuleUnused)
                    {
                        checkBox.Deactivated = true;
                        checkBox.HandleMouseEvents = true;
                        checkBox.ReadOnly = true;
                        checkBox.ToolTipLocalisationCaption = "runtime_modules_not_available_tooltip";
                        checkBox.ToolTipLocalisationArguments = new string[] { global::Core.CoreOS.System.Platform.OSTypeFullName };
                    }
                    curIndex++;
                }
            }

            // SelectListItem raises the list's selection handlers, which rebuild runtimes and
            // devices and push the target.
            if (targetIndex >= 0) //select the target platform if it's available in the list
            {
                list.SelectListItem(targetIndex, true);
            }
            else //else try to select the actual test platform and if not possimble just select any
            {
                // Fallback order: the actual test platform's entry, then the "Test" entry.
                defaultIndex = list.GetStringItems().FindIndex(a => a == TargetManager.TestPlatform_Actual);
                if (defaultIndex < 0)
                {
                    defaultIndex = list.GetStringItems().FindIndex(a => a == "Test");
                }
                // When neither is found the index is -1 and is passed through unchanged.
                list.SelectListItem(defaultIndex, true); 
            }
        }

        /// <summary>
        /// Creates a checkbox item tagged with _tag and adds it to _list; platform tags also get a
        /// status icon that is re-evaluated after every render.
        /// </summary>
        protected CheckBox AddListItem(ListBox _list, string _caption, bool _localised, string _tag)
        {
            // UpdatePlatformIcon reads installedModules, so it is filled on first use.
            if (installedModules == null) { TargetSelect_TargetInstalled(); }

            CheckBox checkbox = new CheckBox();
            Image targetIcon = new Image();
            targetIcon.StyleName = "target_select_icon";

            // Only entries in availablePlatforms get an icon, so runtime, device and config items
            // have none.
            if (availablePlatforms.Contains(_tag))
            {
                UpdatePlatformIcon(_tag, ref targetIcon);

                checkbox.AddChildGadget(targetIcon, -1);

                // Re-run after each render so license or download changes show without rebuilding
                // the list.
                checkbox.OnPostRender.DoEveryTime((System.TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea) =>
                {
                    UpdatePlatformIcon(_tag, ref targetIcon);
                });
            }

            if (_localised)
            {
                checkbox.LocalisedLabel = _caption;
            }
            else
            {
                checkbox.Label = _caption;
            }

            // The caption is either a localisation key or raw text, depending on _localised.
            checkbox.CheckBoxStyle = "target_select_checkbox";
            checkbox.Tag = _tag;
            checkbox.m_canSelectWithKeyboard = false;

            _list.AddListItem(checkbox);

            // Each added item attaches one more handler to the list's selection event; every
            // handler checks only its own checkbox.
            _list.OnGadgetSelected.DoEveryTime((SolbeTec.GUI.GUIBase _gadget, int _index) =>
            {
                // An item shows as checked only when it is the selected gadget and its icon still
                // has the plain style, so a platform marked unlicensed or not downloaded stays
                // unchecked even when selected; items without an icon keep the plain style and
                // check normally.
                checkbox.Checked = _gadget == checkbox && targetIcon.StyleName == "target_select_icon";
            });

            return checkbox;
        }

        /// <summary>
        /// Picks one of three icon styles for a platform tag; with no logged-in user or no active
        /// runtime the style is left as it is.
        /// </summary>
        private void UpdatePlatformIcon(string _tag, ref Image targetIcon)
        {
            if (IDE.UserManager.LoggedInUser != null && SolbeTec.Runtime.RuntimeEntry.Active != null)
            {
                // "Test" always shows as available.
                if (_tag == "Test")
                {
                    targetIcon.StyleName = "target_select_icon";
                }
                else
                {
                    // The license check runs first, so a platform that is both unlicensed and not
                    // installed shows as unlicensed.
                    if (!(IDE.UserManager.LoggedInUser.License.AllowedTargetPlatforms().Contains(_tag.ToLower())))
                    {
                        targetIcon.StyleName = "target_select_target_no_license";
                    }
                    else if (!installedModules.Contains(_tag.ToLower()))
                    {
                        // Licensed but missing from the installed modules of the active runtime.
                        targetIcon.StyleName = "target_select_target_not_downloaded";
                    }
                    else
                    {
                        targetIcon.StyleName = "target_select_icon";
                    }
                }
            }
        }

        private void TargetSelect_ActiveConfigChanged(string _config)
        {

        }

        /// <summary>
        /// Selects the config list item whose tag matches _config and writes the name into the
        /// config summary label.
        /// </summary>
        protected void TargetSelect_SetSelectedConfig(string _config)
        {
            ListBox list = m_lists[(int)eTargetSelectionList.Config];

            var items = list.Items;
            // Every matching item is selected in turn, so with duplicate tags the last match ends
            // up selected.
            for (int index = 0; index < items.Count; index++)
            {
                if ((items[index].Tag as string) == _config)
                {
                    list.SelectListItem(index, true);
                }
            }

            // The label is set even when no list item matched, showing the raw config name.
            Label label = m_labels[(int)eTargetSelectionList.Config];
            if (label != null)
            {
                label.Caption = _config;
            }
        }

        /// <summary>
        /// Subscribed on a loaded project, so ProjectManager.Current is expected to be set whenever
        /// this fires.
        /// </summary>
        private void TargetSelect_ConfigsChanged()
        {
            List<string> availableConfigs = ProjectManager.Current.GetAvailableConfigs();
            TargetSelect_UpdateConfigs(availableConfigs);
        }

        /// <summary>
        /// Configs are passed as plain inputs with no localised list, so their captions are the raw
        /// config names; the current project's config is then reselected.
        /// </summary>
        protected void TargetSelect_UpdateConfigs(List<string> _availableConfigs)
        {
            ListBox list = m_lists[(int)eTargetSelectionList.Config];
            UpdateList(list, _availableConfigs, null);

            if (ProjectManager.Current != null)
            {
                TargetSelect_SetSelectedConfig(ProjectManager.Current.config);
            }
        }

        /// <summary>
        /// Enables or disables a toolbar button and a menu entry by layout ID; either ID may be
        /// empty to skip that part, and a desktop without chrome is left unchanged.
        /// </summary>
        private void EnableToolBarMenu(DesktopDetails dd, string _toolbarLayoutId, string _menuLayoutId, bool _bEnable)
        {
            if (!dd.HasChrome())
            {
                return;
            }

            if (!string.IsNullOrEmpty(_toolbarLayoutId))
            {
                Button button = dd.Chrome.MasterToolbar.FindGadget<Button>(_toolbarLayoutId, true);
                if (button != null)
                {
                    // The toolbar uses Deactivated, the inverse of the flag, while the menu entry
                    // uses Active directly.
                    button.Deactivated = !_bEnable;
                }
            }

            if (!string.IsNullOrEmpty(_menuLayoutId))
            {
                MenuEntry menuEntry =
                    dd.Chrome.MasterMenuBar.FindGadget<MenuEntry>(_menuLayoutId, true);

                if (menuEntry != null)
                {
                    menuEntry.Active = _bEnable;
                }
            }
        }


        /// <summary>
        /// Records the selected platform tag in the static TargetPlatform before rebuilding
        /// runtimes and devices.
        /// </summary>
        protected void TargetSelect_PlatformSelected(GUIBase _gadget, int _index)
        {
            TargetPlatform = _gadget != null ? _gadget.Tag as string : null;
            TargetSelect_PlatformSelected(TargetPlatform);
        }

        /// <summary>
        /// Pushes the new runtime to TargetManager, then refreshes the device list, mapping "Test"
        /// to the actual test platform.
        /// </summary>
        protected void TargetSelect_RuntimeSelected(GUIBase _gadget, int _index)
        {
            TargetSelect_UpdateTargetManager(_gadget, _index);
            UpdateDevices(TargetPlatform == "Test" ? TargetManager.TestPlatform_Actual : TargetPlatform);
        }

        /// <summary>
        /// Refreshes the device list for _platform from its device manager and selects the stored
        /// or default device; the edit button is deactivated for the platforms listed below.
        /// </summary>
        private void UpdateDevices(string _platform)
        {
            ListBox list = m_lists[(int)eTargetSelectionList.Device];

            // On a Mac host the editor is also turned off for "Mac" and "switch"; on other hosts
            // those two keep it enabled.
            if(_platform == "Windows" 
                || _platform == "ps4" || _platform == "ps5" || _platform == "xboxone"|| _platform == "xboxseriesxs" 
                || _platform == "wasm"
                || (global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS && (_platform == "Mac" || _platform == "switch"))) //disable on some platforms
            {
                m_deviceEditorButton.Deactivated = true;
            }
            else
            {
                m_deviceEditorButton.Deactivated = false; 
            }

            // With no platform picked yet (TargetPlatform stays null while the platform list selects none) there is no manager.
            IPlatformDeviceManager pdm = !String.IsNullOrEmpty(_platform) ? DeviceManager.GetPlatformDeviceManager(_platform) : null;

            // With no device manager both lists stay empty, so the device list is cleared and
            // selectedDevice stays null.
            List<string> defaultDevicesList;
            List<string> userDevicesList;
            string selectedDevice = null;

            if (pdm != null)
            {
                defaultDevicesList = pdm.DefaultDevices;
                // A null user list is replaced by an empty one so UpdateList still removes
                // previous user items.
                userDevicesList = (pdm.UserDevices == null) ? new List<string>() : pdm.UserDevices;
                // The stored selection wins; the manager's default is used only when nothing is
                // stored.
                selectedDevice = !string.IsNullOrEmpty(pdm.SelectedDevice) ? pdm.SelectedDevice : pdm.DefaultSelectedDevice;
            }
            else
            {
                defaultDevicesList = new List<string>();
                userDevicesList = new List<string>();
            }

            // Default devices are localised with the prefix and listed first; user devices follow
            // with raw names.
            UpdateList(list, userDevicesList, defaultDevicesList, "TargetSelection_Device_");

            // Attached on every call, so each refresh adds another double-click handler.
            list.OnGadgetDoubleClicked.DoEveryTime((gadget, index) => { TargetSelect_EditDevices(true); });

            // Falls back to the first item when no device matches.
            SetSelectionFromTag(selectedDevice, list);
        }

        /// <summary>
        /// Builds the runtime names for _platform and selects TargetManager.Runtime or the first
        /// entry; YYC and Cronus checks use the static TargetPlatform rather than the argument.
        /// </summary>
        private void UpdateRuntimes(string _platform)
        {
            ListBox list = m_lists[(int)eTargetSelectionList.Runtime];

            List<string> runtimesList = new List<string>();
            // HTML5 offers only Javascript; every other platform starts with VM.
            if (_platform == "HTML5")
            {
                runtimesList.Add("Javascript");
            }
            else
            {
                runtimesList.Add("VM");
                // For "Test" the tag is still "Test", so AllowYYC returns false and no YYC is
                // offered even though _platform holds the actual test platform.
                if (!String.IsNullOrEmpty(TargetPlatform) && AllowYYC(TargetPlatform))
                {
                    runtimesList.Add("YYC");
                }
            }
            // Example: TargetPlatform "Windows" with Cronus allowed gives VM, then YYC if
            // licensed, then CronusVM and Cronus.
            if (!String.IsNullOrEmpty(TargetPlatform) && AllowCronus(TargetPlatform))
            {
                if (TargetPlatform == "Windows" || TargetPlatform == "Linux" || TargetPlatform == "Mac")
                {
                    runtimesList.Add("CronusVM");
                }
                // CronusNode is added only for internal developers on these two platforms.
                if (TargetPlatform == "WebAssembly" || TargetPlatform == "tormevia")
                {
                    if(IDE.CurrentUser.InternalDeveloper) 
                    {
                        runtimesList.Add("CronusNode");
                    }
                }
                // Cronus is added for every platform that passes AllowCronus.
                runtimesList.Add("Cronus");
            }

            // Runtime names are localised with the prefix, giving keys such as
            // "TargetSelection_Runtime_VM".
            UpdateList(list, null, runtimesList, "TargetSelection_Runtime_");

            SetSelectionFromTag(TargetManager.Runtime, list);
        }

        /// <summary>
        /// Runtimes are rebuilt before devices, and "Test" is replaced by the actual test platform
        /// for both.
        /// </summary>
        protected void TargetSelect_PlatformSelected(string _platform)
        {
            if(_platform == "Test")
            {
                _platform = TargetManager.TestPlatform_Actual; // this is a bit rude
            }
            
            UpdateRuntimes(_platform);
            UpdateDevices(_platform);
        }

        /// <summary>
        /// Reads the selected platform, runtime and device, refreshes their summary labels, and
        /// sends them to TargetManager; the arguments are ignored, so it can be called with null
        /// and -1 to force a push.
        /// </summary>
        protected void TargetSelect_UpdateTargetManager(GUIBase _gadget, int _index)
        {
            // Only the first selection in each list counts.
            CheckBox platform = GetSelection(m_lists[(int)eTargetSelectionList.Platform]);
            CheckBox runtime = GetSelection(m_lists[(int)eTargetSelectionList.Runtime]);
            CheckBox device = GetSelection(m_lists[(int)eTargetSelectionList.Device]);

            // I think if there are no missing modules, then result of GetSelection() method call can't be null but in future can happened
            // Questionable I think we should safely not crash the application and just ignore this, so I left this check.
            if (platform == null || runtime == null)
            {
                return;
            }

            // A null device is allowed and shows "-" in its label.
            UpdateSelectionLabel(m_labels[(int)eTargetSelectionList.Platform], platform);
            UpdateSelectionLabel(m_labels[(int)eTargetSelectionList.Runtime], runtime);
            UpdateSelectionLabel(m_labels[(int)eTargetSelectionList.Device], device);

            // Until the project has finished loading, TargetManager's existing values are sent
            // back unchanged, so list state built during loading does not overwrite the stored
            // target.
            string platformLabel = (IDE.IsProjectLoadingComplete && platform != null) ? platform.Tag as string : TargetManager.Platform;
            string runtimeLabel = (IDE.IsProjectLoadingComplete && runtime != null) ? runtime.Tag as string : TargetManager.Runtime;
            string deviceLabel = (IDE.IsProjectLoadingComplete && device != null) ? device.Tag as string : TargetManager.Device;

            // The device tag is also recorded as the platform's selected device so the next
            // UpdateDevices reselects it.
            TargetManager.SetTarget(platformLabel, runtimeLabel, deviceLabel);
            
            // Looked up by the raw tag, so "Test" is passed as is, not mapped to the actual test
            // platform.
            IPlatformDeviceManager pdm = DeviceManager.GetPlatformDeviceManager(platformLabel);
            if(pdm != null)
            {
                pdm.SelectedDevice = deviceLabel;
            }
        }

        /// <summary>
        /// Mirrors a target change from TargetManager into the lists.
        /// </summary>
        protected void TargetSelect_SelectionChanged()
        {
            ListBox platformsList = m_lists[(int)eTargetSelectionList.Platform];
            ListBox runtimesList = m_lists[(int)eTargetSelectionList.Runtime];
            ListBox devicesList = m_lists[(int)eTargetSelectionList.Device];

            // Detached while the lists are synced, so selecting one list does not push a
            // half-updated trio back to TargetManager before the others are set.
            platformsList.OnGadgetSelected.Remove(TargetSelect_UpdateTargetManager);
            runtimesList.OnGadgetSelected.Remove(TargetSelect_UpdateTargetManager);
            devicesList.OnGadgetSelected.Remove(TargetSelect_UpdateTargetManager);

            // Platform selection still runs TargetSelect_PlatformSelected, so the runtime and
            // device lists are rebuilt before they are synced below.
            SetSelectionFromTag(TargetManager.Platform, platformsList);
            SetSelectionFromTag(TargetManager.Runtime, runtimesList);
            SetSelectionFromTag(TargetManager.Device, devicesList);

            // Reattaching places these handlers after the others already on each list.
            platformsList.OnGadgetSelected.DoEveryTime(TargetSelect_UpdateTargetManager);
            runtimesList.OnGadgetSelected.DoEveryTime(TargetSelect_UpdateTargetManager);
            devicesList.OnGadgetSelected.DoEveryTime(TargetSelect_UpdateTargetManager);

            // One push with the final trio, which also refreshes the summary labels.
            TargetSelect_UpdateTargetManager(null, -1);
        }
    

        /// <summary>
        /// Re-reads the installed module names; with no active runtime the list is empty, so later
        /// Contains calls do not meet a null.
        /// </summary>
        protected void TargetSelect_TargetInstalled()
        {
            installedModules = new List<string>();
            if (RuntimeEntry.Active != null)
            {
                installedModules = RuntimeEntry.Active.GetInstalledModules().ToList();
            }
        }

        /// <summary>
        /// Opens the popup below the button with right edges aligned and its height sized to the
        /// tallest list, or closes it when _state is false.
        /// </summary>
        protected void TargetSelect_UpdatePopUp(bool _state)
        {
            if (_state)
            {
                // Taken before activation, in absolute pixels.
                rect r = AbsoluteContentRect;

                m_popupWindow.ActivatePopup();
                m_popupWindow.Top = new GUIAlignmentInput(r.bottom, eGUIAlignmentMode.Pixel, false);
                m_popupWindow.Left = null;
                // Right is a distance from the window's right edge: a 1920-pixel window with the
                // button ending at 1800 gives 120.
                m_popupWindow.Right = new GUIAlignmentInput(WindowManager.Width - r.right, eGUIAlignmentMode.Pixel, false);

                rect screen = new rect(0.0f, 0.0f, WindowManager.Width, WindowManager.Height, false);
                // Laid out against the whole window first so the lists have measured scroll areas
                // before the height is worked out.
                m_popupWindow.UpdateLayout(true, true, screen, screen, screen, 1.0f, 0.0f, 0.0f);

                float height = 0.0f;
                foreach (ListBox list in m_lists)
                {
                    height = Math.Max(height, list.TotalScrollAreaRect.h);
                }
                // Adding the top of the row-1 cell covers the heading row above the lists: lists
                // of 200 and 340 pixels with the cell starting at 40 give 380.
                height += m_popupWindow[0, 1].RelativeContentRect.top;
                m_popupWindow.Height = new GUIAlignmentInput(height, eGUIAlignmentMode.Pixel, false);

                // Rebuilds runtimes and devices for the current target each time the popup opens.
                TargetSelect_PlatformSelected(TargetManager.Platform);
            }
            else
            {
                m_popupWindow.DeactivatePopup();
            }
        }

        /// <summary>
        /// Called when the popup's active state changes; the toggle is synced after input handling
        /// rather than during it.
        /// </summary>
        protected void TargetSelect_UpdateToggle(bool _state)
        {
            m_requestedState = _state;
            WindowManager.OnPostInput.DoOnce(() =>
            {
                // Only changed when it differs, so a state change that already matches the popup
                // does not click the button again.
                if (Pressed != m_requestedState)
                {
                    NewPressed = m_requestedState;
                    ButtonClicked(false);
                }
            });
        }

        /// <summary>
        /// Draws the button again after the popup, translated and scaled to the parent's absolute
        /// position and clipped to the parent, so it appears above the popup.
        /// </summary>
        protected void TargetSelect_PostPopUpRender(TimeSpan _deltatime, rect _renderArea)
        {
            bool pushedmatrix = false;
            if (parent != null)
            {
                point p = ParentAbsolutePosition;
                float s = Layout.AbsoluteScale;
                // A matrix is pushed only when there is an offset or a scale other than 1, and the
                // pops below must mirror the pushes.
                pushedmatrix = p.x != 0.0f || p.y != 0.0f || s != 1.0f;
                if (pushedmatrix)
                {
                    // The translation matrix gets its diagonal set to the scale: parent at (100,
                    // 20) with scale 2 maps local (10, 5) to (120, 30).
                    Matrix4 m = Matrix4.CreateTranslation(p.x, p.y, 0.0f);
                    m.Row0.X = s;
                    m.Row1.Y = s;
                    m.Row2.Z = s;

                    g.Scene.PushMatrix(m);
                }
                // The clip is pushed after the matrix and popped before it.
                g.Scene.PushClipRect(parent.RelativeClipRect);
            }
            Render(_deltatime);
            if (parent != null)
            {
                g.Scene.PopClipRect();
                if (pushedmatrix)
                {
                    g.Scene.PopMatrix();
                }
            }
        }

        /// <summary>
        /// Selects the item in _list whose tag equals _tag, treating "Test" and the actual test
        /// platform as the same; when nothing matches or _tag is empty the first item is selected.
        /// </summary>
        protected void SetSelectionFromTag(string _tag, ListBox _list)
        {
            CheckBox checkbox = GetSelection(_list);
            // When the selected item already has this tag, nothing is reselected and no selection
            // handlers fire.
            if (((checkbox != null) ? checkbox.Tag as string : null) != _tag) //different item selected
            {
                int index = !string.IsNullOrEmpty(_tag) ? _list.Items.FindIndex(_x =>
                {
                    string x = _x.Tag as string;
                    // Lets a "Test" entry match a target stored as the actual test platform and
                    // the reverse.
                    return x == _tag || (_tag == TargetManager.TestPlatform_Actual && x == "Test") || (_tag == "Test" && x == TargetManager.TestPlatform_Actual);
                }) : -1;
                if (index >= 0)
                {
                    _list.SelectListItem(index, true);
                }
                else
                {
                    // Also taken when _tag is null or empty, so a list with items always ends up
                    // with a selection.
                    _list.SelectFirstItem(true);
                }
            }
        }

        /// <summary>
        /// Returns the first selected gadget as a CheckBox, or null when nothing is selected or it
        /// is not a CheckBox.
        /// </summary>
        protected CheckBox GetSelection(ListBox _list)
        {
            var selections = _list.GadgetSelections;
            if (selections.Count > 0)
            {
                return selections[0] as CheckBox;
            }
            return null;
        }

        /// <summary>
        /// Copies the selected item's captions to a summary label, or shows "-" when there is no
        /// selection; a null label is ignored.
        /// </summary>
        protected void UpdateSelectionLabel(Label _label, CheckBox _gadget)
        {
            if (_label != null && _gadget != null)
            {
                _label.LocalisationCaption = _gadget.LocalisedLabel;
                _label.Caption = _gadget.Label;
            }
            else if (_label != null)
            {
                _label.LocalisationCaption = "";
                _label.Caption = "-";
            }
        }

        /// <summary>
        /// Makes the list hold exactly the given tags in order: localised inputs first, then plain
        /// ones, reusing existing items with the same tag and removing the rest.
        /// </summary>
        protected void UpdateList(ListBox _list, List<string> _inputs, List<string> _localisedInputs, string _localisationprefix = null)
        {
            List<GUIBase> newitems = new List<GUIBase>();
            // A copy, so CreateListContents can remove matched items from it; what remains
            // afterwards is what gets deleted.
            List<GUIBase> currentitems = _list.Items.ToList<GUIBase>();

            // Example: current tags VM and YYC, localised input VM and Cronus: VM is reused,
            // Cronus is created, YYC is removed, and the order becomes VM, Cronus.
            if (_localisedInputs != null)
            {
                CreateListContents(_list, newitems, currentitems, _localisedInputs, _localisationprefix);
            }

            if (_inputs != null)
            {
                CreateListContents(_list, newitems, currentitems, _inputs, null);
            }

            //Left over items should be removed
            foreach (var current in currentitems)
            {
                // With both inputs null this removes every item.
                _list.RemoveListItem(current);
            }

            // Puts the reused and newly created items into the order the inputs were given.
            _list.ReorderItems(newitems);
        }

        /// <summary>
        /// For each input tag, reuses a matching current item or creates a new one, appending the
        /// result to _newitems.
        /// </summary>
        protected void CreateListContents(ListBox _list, List<GUIBase> _newitems, List<GUIBase> _currentitems, List<string> _inputs, string _localisationprefix = null)
        {
            // Localisation is chosen by the prefix: a non-empty prefix makes captions localisation
            // keys.
            bool localise = !string.IsNullOrEmpty(_localisationprefix);

            foreach (var input in _inputs)
            {
                // Searches only items not yet claimed, so a repeated input tag gets a new item
                // rather than sharing one.
                int i = _currentitems.FindIndex(_x =>
                {
                    return (_x.Tag as string) == input;
                });

                if (i < 0)
                {
                    // For example prefix "TargetSelection_Device_" with tag "x" gives the key
                    // "TargetSelection_Device_x".
                    string caption = localise ? (_localisationprefix + input) : input;

                    _newitems.Add(AddListItem(_list, caption, localise, input) as GUIBase);
                }
                else
                {
                    _newitems.Add(_currentitems[i]);
                    // Removing the claimed item stops it from being reused and keeps UpdateList
                    // from deleting it.
                    _currentitems.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Opens the device editor for TargetManager's platform and closes the popup; the flag asks
        /// the editor to focus the selected device.
        /// </summary>
        protected void TargetSelect_EditDevices(bool focusOnSelectedDevice)
        {
            DeviceEditor.EditDevices(TargetManager.Platform, focusOnSelectedDevice);
            m_popupWindow.DeactivatePopup();
        }
    }


}
