/*
 * Runs the single Audio Groups window for the open project. It lists the project's audio groups in
 * a combo box and the sounds assigned to the selected group in a list box. The user can add,
 * rename and delete groups, and move sounds between groups. Initialise either focuses the
 * already-open window, defers opening until a saved layout has been restored, or opens the window
 * straight away. OpenWindow builds the gadgets, subscribes to project and group change events, and
 * registers layout saving and bookmarks before selecting a group. Sound changes are batched into
 * one list rebuild per window-manager pre-process pass, and destroying the window undoes every
 * subscription and deactivates the module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Explorer;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using FendaRen;
using FendaRen.DataBuilder;
using YYResources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins
{
    /// <summary>
    /// The class is passed to AudioTextureGroupsHelper as itself, so the helper works through the
    /// group-plugin interface, using CurrentBaseGroup and IgnoreTargetsChanged, rather than through
    /// the private fields.
    /// </summary>
    [ModuleName("Audio Groups", "Allows you to create and manage audio groups")]
    internal class AudioGroupPlugin :
        IModule,
        IDisposable,
        GroupsPlugins.IATGroupPlugin,
        IResourceEditor
    {
        /// <summary>
        /// Static, so it outlives a plugin instance. The window's OnDestroyed handler sets it,
        /// OpenWindow reads it when no group is passed, and the static constructor clears it when
        /// the project closes.
        /// </summary>
        private static GMAudioGroup         m_lastEditedGroup;
        /// <summary>
        /// Only the CurrentGroup setter updates this, and only for a non-null group. Add and Delete
        /// treat index 0 as the default group.
        /// </summary>
        public int                          SelectedGroupIndex;
        /// <summary>
        /// One-shot index that UpdateAudioGroups consumes and then resets to -1. It starts at 0, so
        /// the first refresh that doesn't select the first item picks index 0.
        /// </summary>
        public int                          NextGroup;
        private ModulePackage               m_ide;
        /// <summary>
        /// Static and non-null only while the window exists. Initialise uses it to refuse a second
        /// window.
        /// </summary>
        private static Window               m_window;
        /// <summary>
        /// Shared by all instances and created lazily by SetBookmark.
        /// </summary>
        private static AudioGroupBookmark   m_bookmark;
        private ComboBox                    m_comboCurrentGroup;
        private Button                      m_btnAddNew;
        private Button                      m_btnDelete;
        private ContextMenu                 m_resourceMenu;
        private ListBox                     m_resourceListBox;
        private GMAudioGroup                m_currentGroup;
        private ResourceBase                m_selectedResource;
        private AudioTextureGroupsHelper    m_helper;
        /// <summary>
        /// True while a list rebuild is already queued, so further changes don't queue another one.
        /// </summary>
        private bool                        m_bRefreshList;

        /// <summary>
        /// Always returns a one-element array: the current group, or the first project group when
        /// none is selected. The element is null if the project has no groups.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds() => new[] {CurrentGroup ?? DefaultAudioGroup};

        /// <summary>
        /// Runs once for the type, so the remembered group is never offered when a different
        /// project is opened.
        /// </summary>
        static AudioGroupPlugin()
        {
            IDE.OnProjectClosed += () => m_lastEditedGroup = null;
        }

        private IBookmarkManager BookmarkManager => IDE.BookmarkManager;

        #region PluginInterface

        /// <summary>
        /// The same string is given to ProjectLayout.RegisterForSave as the command that reopens
        /// this editor.
        /// </summary>
        public string OpenCommand { get { return @"manage_audio_groups"; } }

        /// <summary>
        /// While true, RefreshTargetPlatformCheckboxes does nothing.
        /// </summary>
        public bool IgnoreTargetsChanged { get; set; }

        public GMBaseGroup CurrentBaseGroup { get { return CurrentGroup; } }

        /// <summary>
        /// Reference comparison with the first group. It is also true when there are no groups and
        /// nothing is selected, since both sides are then null.
        /// </summary>
        public bool IsDefaultGroup { get { return CurrentGroup == DefaultAudioGroup; } }

        /// <summary>
        /// The first group in project order counts as the default; this is null for an empty list.
        /// </summary>
        private GMAudioGroup                DefaultAudioGroup => AudioGroups.FirstOrDefault();

        private GMAudioGroup                CurrentGroup
        {
            get { return m_currentGroup; }
            // Setting null leaves SelectedGroupIndex at its old value. A group missing from the
            // list sets it to -1 through IndexOf.
            set
            {
                m_currentGroup = value;
                if (m_currentGroup != null)
                    SelectedGroupIndex = AudioGroups.IndexOf(m_currentGroup);
            }
        }
        private GMProject                   Project { get { return ProjectManager.Current; } }
        private ResourceList<GMAudioGroup>  AudioGroups { get { return Project.AudioGroups; } }

        /// <summary>
        /// Only the Move To submenu depends on configuration here, so that is all that is rebuilt.
        /// </summary>
        public void ConfigChanged()
        {
            BuildContextMenu_MoveToSubMenu();
        }

        public ModulePackage Package => m_ide;

        /// <summary>
        /// The window is static, so a second activation only brings the existing window forward and
        /// deactivates the new instance without creating gadgets.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            if (m_window != null)
            {
                _ide.WindowManager.SetFocus(m_window, true);
                _ide.WindowManager.PanToGadget(m_window);
                PluginManager.DeactivateModule(GetType(), this);
                return;
            }

            m_helper = new AudioTextureGroupsHelper(this);
            m_ide    = _ide;

            GMAudioGroup audioGroup = null;
            TabItem      workspace  = null;

            // Params[0] is either a saved layout node or the group to open. Params[1] may name the
            // target workspace, otherwise the current workspace is used.
            if (_ide.Params != null && _ide.Params.Any())
            {
                // From project layout
                var layoutNode = _ide.Params[0] as XmlNode;
                if (layoutNode != null)
                {
                    LoadProjectLayout(layoutNode);
                    // Nothing opens yet; the deferred restore callback opens the window later or
                    // deactivates the module.
                    return;
                }

                // From resource tree
                workspace = (_ide.Params.Length > 1 ? _ide.Params[1] as TabItem : null) ?? _ide.WindowManager.CurrentWorkspace;
                audioGroup = _ide.Params[0] as GMAudioGroup;
            }

            // With no params both values are null, so OpenWindow falls back to the last edited
            // group or to index 0.
            OpenWindow(audioGroup, workspace);
        }

        /// <summary>
        /// Writes an AudioGroupManager element holding the ActiveGroup attribute and an optional
        /// WorkspaceChain child, which LoadProjectLayout reads back.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            // Store current active group and workspace chain info
            var root = _xmlDoc.CreateElement("AudioGroupManager");
            _layoutNode.AppendChild(root);

            // With no current group the attribute is left out entirely.
            if (CurrentGroup != null)
                root.SetAttribute("ActiveGroup", CurrentGroup.name);

            var chain = m_ide.WindowManager.FindParentChain(m_window);
            if (chain != null)
                new WorkspaceChainInfo(chain, "WorkspaceChain").SaveLayout(_xmlDoc, root);
        }

        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            var root = _xmlNode;

            // Stays null when the node has no attributes or no ActiveGroup attribute.
            string activeGroupName = null;
            if (root.Attributes != null)
                activeGroupName = root.Attributes["ActiveGroup"]?.Value;

            // If no active group specified, don't reopen window
            if (activeGroupName == string.Empty)
                return;

            // Captured now; the deferred callback uses this workspace, not whichever one is
            // current when it fires.
            var chainInUse    = m_ide.WindowManager.CurrentWorkspace;
            var chainNode     = root.SelectSingleNode("WorkspaceChain");
            var chainInfo     = (WorkspaceChainInfo) null;

            if (chainNode != null)
            {
                chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                chainInfo.LoadLayout(chainNode);
            }

            // Declared before assignment so the lambda can reset its own variable, which the
            // project-closed handler checks.
            Action onCompleteRestore = null;
            onCompleteRestore = () =>
            {
                // We only want this to fire once
                IDE.OnCompleteLayoutRestore.RemoveThis();

                // The group is looked up by name only when the restore completes. If there is no
                // project info or no matching name, the module is deactivated instead of opening
                // an empty window.
                var audioGroupToLoad = ProjectInfo.Current?.AudioGroups.Find(x => x.name == activeGroupName);
                if (audioGroupToLoad != null)
                    OpenWindow(audioGroupToLoad, chainInUse, chainInfo);
                else
                    PluginManager.DeactivateModule(GetType(), this);
                // Clearing the variable marks the restore as done, so the project-closed handler
                // won't try to unsubscribe it again.
                onCompleteRestore = null;
            };

            IDE.OnCompleteLayoutRestore += onCompleteRestore;

            // Unsubscribe from delegate when project closes
            IDE.OnProjectClosed += () =>
            {
                IDE.OnProjectClosed.RemoveThis();
                if (onCompleteRestore != null)
                {
                    IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                    onCompleteRestore = null;
                }
            };
        }

        /// <summary>
        /// Order matters here. Gadgets must exist before any subscription, and the combo must hold
        /// every group before the selection below picks an index.
        /// </summary>
        private void OpenWindow(GMAudioGroup _audioGroup, TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
        {
            if (!CreateGadgets())
                return;

            m_ide.WindowManager.AddChainRoot(m_window, _workspace);
            m_ide.WindowManager.SetFocus(m_window, true);
            m_ide.WindowManager.PanToGadget(m_window);

            SubscribeToGadgets();

            // Passing false routes selection through NextGroup or the current group. The selection
            // made further down then chooses the group that is actually wanted.
            UpdateAudioGroups(false);

            Project.OnResourceAdded     += OnResourceAddOrRemove;
            Project.OnResourceRemoved   += OnResourceAddOrRemove;
            Project.OnActiveConfigChanged += OnActiveConfigChanged;
            // Project-wide property changes on sounds are routed to OnProjectChanged_AudioGroup,
            // which keeps group references and the list current.
            Project.StartWatchingForChange(OnProjectChanged_AudioGroup);

            // Apply chain layout
            if (_chainInfo != null)
                m_ide.WindowManager.FindParentChain(m_window).RestoreWorkspaceChainInfo(_chainInfo);

            ProjectLayout.RegisterForSave(m_window,
                            this,
                            SaveProjectLayout,
                            OpenCommand);

            // Register support for bookmarks
            Command.execute("register_bookmark_type", this, "manage_audio_groups");
            // Reapplies only this plugin's shared bookmark to the new window.
            BookmarkManager?.ApplyActiveBookmarks<AudioGroupBookmark>(m_window, bm => bm == m_bookmark);

            // An explicitly requested group wins; otherwise the group that was showing when the
            // window last closed is used.
            var groupToSelect = _audioGroup ?? m_lastEditedGroup;

            // Retrieve index of the group to select, so we can select it on the combobox
            var audioGroupIndex = groupToSelect != null ? AudioGroups.IndexOf(groupToSelect) : 0;
            // Default to index 0 if audio group is not found (e.g. it was removed)
            if (audioGroupIndex < 0)
                audioGroupIndex = 0;

            // The combo is filled by this point and its selection handler is attached, so the list
            // and bindings follow this choice.
            m_comboCurrentGroup.SelectionListBox.SelectListItem(audioGroupIndex, true);

            // Undoes everything OpenWindow set up. The project events are detached only if a
            // project is still loaded, and the group is remembered before CurrentGroup is cleared.
            m_window.OnDestroyed += _g =>
            {
                m_window = null;
                if (Project != null)
                {
                    Project.OnResourceAdded -= OnResourceAddOrRemove;
                    Project.OnResourceRemoved -= OnResourceAddOrRemove;
                    Project.OnActiveConfigChanged -= OnActiveConfigChanged;
                    Project.StopWatchingForChange(OnProjectChanged_AudioGroup);
                }
                CurrentGroup?.StopWatchingForChange(OnAudioGroupChanged);
                m_lastEditedGroup = CurrentGroup;
                CurrentGroup = null;
                PluginManager.DeactivateModule(typeof(AudioGroupPlugin), this);
            };
        }

        /// <summary>
        /// A configuration switch can change the group list and each group's target settings, so
        /// both are refreshed.
        /// </summary>
        private void OnActiveConfigChanged(string _config)
        {
            UpdateAudioGroups(false);
            RefreshTargetPlatformCheckboxes();
        }

        /// <summary>
        /// Returns false, leaving the window unopened, when the layout yields nothing or its first
        /// gadget is not a Window.
        /// </summary>
        private bool CreateGadgets()
        {
            // Set up gui stuff
            var guis = m_ide.WindowManager.CreateLayout("AudioGroupsWindow");
            if (guis == null || !guis.Any())
                return false;

            m_window = guis[0] as Window;
            if (m_window == null)
                return false;

            m_comboCurrentGroup = m_window.FindGadget<ComboBox>("combo_currentgroup", true);
            m_btnAddNew = m_window.FindGadget<Button>("btn_addnew", true);
            m_btnDelete = m_window.FindGadget<Button>("btn_delete", true);
            m_resourceListBox = m_window.FindGadget<ListBox>("listbox_resources", true);
            m_resourceMenu = m_window.FindGadget<ContextMenu>("resource_menu", true);

            // The explorer offers only sounds whose compression is eGMSoundCompression.exporter3.
            // Picking one assigns it to the current group through ResourceSelectedExplorer.
            var explorer = m_window.FindGadget<Button>("btn_explorer", true);
            if (explorer != null)
                explorer.OnButtonClick += () => m_helper.ShowAssetExplorer(new[] {typeof (GMSound) },
                                               ResourceSelectedExplorer,
                                               ResourcesHelper.RetrieveResourceListByType<GMSound>()
                                                              .Where(_snd => _snd.compression ==
                                                                             eGMSoundCompression.exporter3).ToArray());

            // After an edit the typed text is replaced by the group's actual name, so the box
            // shows whatever name RenameGroup left on the group.
            m_comboCurrentGroup.OnGadgetEdited += _gadget =>
            {
                RenameCurrentAudioGroup();
                var textbox = m_comboCurrentGroup.DisplayGadget as TextBox;
                if (textbox != null)
                    textbox.Text = m_currentGroup?.name;
            };

            // Bind target platform checkboxes
            m_helper.BindTargetPlatforms(m_window);

            return true;
        }

        /// <summary>
        /// Called once from OpenWindow, after CreateGadgets has found every gadget used here.
        /// </summary>
        private void SubscribeToGadgets()
        {
            // Populate ui
            m_comboCurrentGroup.OnSelectionChange += CurrentAudioGroupChanged;

            // Handle ui events
            m_btnAddNew.OnButtonClick += AddNewAudioGroup;
            m_btnDelete.OnButtonClick += DeleteCurrentAudioGroup;

            // Each list item's Tag is the sound set by CreateListBoxItem.
            m_resourceListBox.OnGadgetSelected += (_gadget, _index) => ResourceSelected(_gadget.Tag as ResourceBase);

            m_resourceListBox.OnMouseLeftDoubleClick += (_x, _y, _btn) => OpenResource();

            // Runs when the context menu changes state. Entries are enabled only when it opens,
            // based on the current selection.
            m_resourceListBox.ContextMenu.OnActiveStateChange += _state =>
            {
                if (!_state)
                    return;

                var openMenu   = m_resourceMenu.RetrieveEntry("menu_open");
                var moveMenu   = m_resourceMenu.RetrieveEntry("menu_moveto") as SubMenuEntry;

                if (m_selectedResource == null)
                {
                    // Disable everything
                    if (openMenu != null)
                        openMenu.Active = false;

                    if (moveMenu != null)
                        moveMenu.Active = false;
                }
                else
                {
                    // Open command is always available if we've got a resource selected
                    if (openMenu != null)
                        openMenu.Active = true;

                    if (moveMenu != null)
                    {
                        var isValid = true;
                        // In the default group, Move To is enabled only if at least one selected
                        // sound has a compression other than exporter3. This matches the rule the
                        // submenu entries apply when clicked.
                        if (IsDefaultGroup)
                        {
                            isValid = false;
                            foreach (GUIBase gadget in m_resourceListBox.GadgetSelections)
                            {
                                if ((gadget.Tag as GMSound).compression !=
                                    eGMSoundCompression.exporter3)
                                {
                                    isValid = true;
                                    break;
                                }
                            }
                        }

                        moveMenu.Active = isValid;
                    }
                }

                // Disable 'Move To' entirely if there's no audio groups to move to
                if (moveMenu.SubMenu.EntryCount == 0)
                    moveMenu.Deactivated = true;
            };
        }

        /// <summary>
        /// The explorer callback moves the chosen sound into the shown group and makes it the
        /// selected resource.
        /// </summary>
        private void ResourceSelectedExplorer(GUIBase _gadget)
        {
            var sound = _gadget.Tag as GMSound;
            if (sound == null)
                return;

            sound.audioGroupId = CurrentGroup;
            ResourceSelected(sound);
        }

        /// <summary>
        /// The new name is based on the selected group's caption. Under the default group (index
        /// 0), or with an empty caption, the base is "audiogroup".
        /// </summary>
        private void AddNewAudioGroup()
        {
            // Retrieve name of current group
            var assetName = m_comboCurrentGroup.SelectionListBox.SelectedCaption();

            // Make sure names are sensible
            if (SelectedGroupIndex == 0 ||
                string.IsNullOrEmpty(assetName))
                assetName = "audiogroup";

            // Create new group
            var newAudioGroup = new GMAudioGroup {name = GetUniqueGroupName(assetName)};

            // The new group joins the end of AudioGroups, and UpdateAudioGroups lists groups in
            // that order, which is what SelectLastItem below relies on.
            ProjectManager.AddResourceToProject(Project, newAudioGroup, Project, true);

            ConfigChanged();

            // Select new control
            m_comboCurrentGroup.SelectionListBox.SelectLastItem(true);
        }

        /// <summary>
        /// The default group at index 0 is never deleted. For any other group, its sounds are
        /// reassigned to the default group before the group itself is removed.
        /// </summary>
        private void DeleteCurrentAudioGroup()
        {
            if (CurrentBaseGroup == null)
                return;

            // Cannot delete the default audio group
            if (SelectedGroupIndex == 0)
                return;

            // Find all items that use this group, and change their audio group to the default
            var downgradedGroupMembers = ResourcesHelper.RetrieveResourceListByType<GMSound>()
                    .Where(_sound => _sound.audioGroupId == CurrentBaseGroup)
                    .Select(_spr => _spr)
                    .ToList();

            ResetResourceToDefault(downgradedGroupMembers);

            // For example, deleting the group at index 3 sets NextGroup to 2, so the following
            // UpdateAudioGroups selects the group just before it.
            NextGroup = SelectedGroupIndex - 1;

            ProjectManager.RemoveResourceFromProject(CurrentBaseGroup);
        }

        /// <summary>
        /// Renaming goes through the helper only when the combo text differs from the current name,
        /// so an unchanged edit does nothing.
        /// </summary>
        private void RenameCurrentAudioGroup()
        {
            if (CurrentGroup == null)
                return;

            // Retrieve new name from combo box
            var newName = m_comboCurrentGroup.ValueToString();

            if (newName != CurrentGroup.name)
                m_helper.RenameGroup(CurrentGroup, newName);
        }

        /// <summary>
        /// The old group's watch is dropped first, so its later changes no longer reach
        /// OnAudioGroupChanged.
        /// </summary>
        private void CurrentAudioGroupChanged(GUIBase _item)
        {
            CurrentGroup?.StopWatchingForChange(OnAudioGroupChanged);

            CurrentGroup = _item?.Tag as GMAudioGroup;

            // A null selection unbinds the window and selects index 0, falling back to the default
            // group.
            if (CurrentGroup == null)
            {
                m_window.UnbindModelObject();
                m_comboCurrentGroup.SelectionListBox.SelectListItem(0, true);
            }
            else
            {
                CurrentGroup.StartWatchingForChange(OnAudioGroupChanged);
                m_window.BindModelObject(CurrentGroup);

                RefreshTargetPlatformCheckboxes();
            }

            PopulateListBox();

            // The default group can be neither deleted nor renamed, so the delete button and combo
            // editing are turned off for it.
            if (IsDefaultGroup)
            {
                m_btnDelete.RequestDisabled = true;
                m_comboCurrentGroup.Editable = false;
            }
            else
            {
                m_btnDelete.RequestDisabled = false;
                m_comboCurrentGroup.Editable = true;
            }
        }

        /// <summary>
        /// Returns early once the list gadget is gone, which matters because a rebuild queued by
        /// FlagForRefresh can run after the window was destroyed.
        /// </summary>
        private void PopulateListBox()
        {
            if (m_resourceListBox == null || m_resourceListBox.Destroyed)
                return;

            m_resourceListBox.RemoveAllListItems(true);

            var allSounds = ResourcesHelper.RetrieveResourceListByType<GMSound>()
                    .Where(_snd => _snd.audioGroupId == CurrentGroup).OrderBy(res => res.name).ToList();
            foreach (var sound in allSounds)
                m_resourceListBox.AddListItem(CreateListBoxItem(sound));

            BuildContextMenu_MoveToSubMenu();
            m_selectedResource = null;
        }

        /// <summary>
        /// The label is bound to the sound's name so renames show without a rebuild. The shared
        /// resource menu is attached so right-clicking the label opens it.
        /// </summary>
        private GUIBase CreateListBoxItem(GMSound _sound)
        {
            var label = new Label();
            label.Tag = _sound;
            label.BindPropertyName = "name";
            label.BindModelObject(_sound);

            m_resourceMenu.AttachToGadget(label, true);

            return label;
        }

        private void ResourceSelected(ResourceBase _controller)
        {
            m_selectedResource = _controller;
        }

        /// <summary>
        /// Added or removed sounds trigger a deferred list rebuild; added or removed groups rebuild
        /// the combo at once.
        /// </summary>
        private void OnResourceAddOrRemove(ResourceBase _controller)
        {
            if (_controller is GMSound)
                FlagForRefresh();
            else if (_controller is GMAudioGroup)
                UpdateAudioGroups(false);
        }

        /// <summary>
        /// Any sound property change is handled. The sound is removed from every group's references
        /// and then added to its current group, which covers both moves and renames.
        /// </summary>
        private void OnProjectChanged_AudioGroup(object _sender, string _property)
        {
            if (_sender is GMSound)
            {
                FlagForRefresh();

                var changed = _sender as ResourceBase;

                // This also handles renaming resources
                foreach (var group in AudioGroups)
                    group.RemoveReference(changed);

                var snd = changed as GMSound;
                snd?.audioGroupId.AddReference(changed);
            }
        }

        /// <summary>
        /// Coalesces many sound changes into one PopulateListBox on the next pre-process pass. The
        /// handler removes itself, then clears the flag so the next change can queue again.
        /// </summary>
        private void FlagForRefresh()
        {
            if (!m_bRefreshList)
            {
                m_bRefreshList = true;
                WindowManager.OnPreProcess += _delta =>
                {
                    WindowManager.OnPreProcess.RemoveThis();
                    m_bRefreshList = false;
                    PopulateListBox();
                };
            }
        }

        /// <summary>
        /// Sets every given sound to the first group; if the project has no groups, the sounds get
        /// null.
        /// </summary>
        public void ResetResourceToDefault(IEnumerable<GMSound> _resources)
        {
            foreach (var resource in _resources)
                resource.audioGroupId = DefaultAudioGroup;
        }

        private void RefreshTargetPlatformCheckboxes()
        {
            if (CurrentGroup == null || IgnoreTargetsChanged)
                return;

            m_helper.UpdateTargetPlatforms(m_window);
        }

        private void OpenResource()
        {
            if (m_selectedResource != null)
                ResourcesHelper.OpenResourceEditor(m_selectedResource);
        }

        /// <summary>
        /// Rebuilds the Move To submenu so it has one entry for each group except the one shown (or
        /// the default when none is shown). The submenu is deactivated when that leaves no entries.
        /// </summary>
        private void BuildContextMenu_MoveToSubMenu()
        {
            var openMenu = m_resourceMenu.RetrieveEntry("menu_open");
            if (openMenu == null)
                return;

            // Update open sound event onclick
            openMenu.OnButtonClick -= OpenResource;
            openMenu.OnButtonClick += OpenResource;

            var moveMenu = m_resourceMenu.RetrieveEntry("menu_moveto") as SubMenuEntry;
            if (moveMenu == null)
                return;

            // Remove existing entries
            moveMenu.SubMenu?.RemoveAllEntries();

            // Create sub menu
            var group = CurrentGroup ?? DefaultAudioGroup;

            foreach (var audioGroup in AudioGroups)
            {
                if (audioGroup == group)
                    continue;

                moveMenu.SubMenu.AddEntry(audioGroup.name, () =>
                {
                    if (!m_resourceListBox.GadgetSelections.Any())
                        return;

                    // The selection is copied before looping, because reassigning sounds can
                    // change the list while it is being walked.
                    var selected = new List<GUIBase>(m_resourceListBox.GadgetSelections); 
                    foreach (var gadget in selected)
                    {
                        var snd = gadget.Tag as GMSound;
                        if (snd == null)
                            continue;

                        // You cannot move compressed items into the default group
                        if (snd.compression != eGMSoundCompression.exporter3 || !IsDefaultGroup)
                            snd.audioGroupId = audioGroup;
                    }

                    m_resourceListBox.GadgetSelections.Clear();
                });
            }

            if (moveMenu.SubMenu.EntryCount == 0)
                moveMenu.Deactivated = true;
            else
                moveMenu.Deactivated = false;
        }

        /// <summary>
        /// A rename rebuilds the combo, whose captions are fixed text. A targets change refreshes
        /// only the platform checkboxes.
        /// </summary>
        private void OnAudioGroupChanged(object _sender, string _propertyname)
        {
            switch (_propertyname)
            {
                case "name":
                    UpdateAudioGroups(false);
                    break;
                case "targets":
                    RefreshTargetPlatformCheckboxes();
                    break;
            }
        }

        /// <summary>
        /// Strips only one trailing digit before asking for a unique name. For example, "music12"
        /// becomes "music1" and "music2" becomes "music". Callers always pass a non-empty base.
        /// </summary>
        private string GetUniqueGroupName(string _basedOn)
        {
            if (char.IsDigit(_basedOn.Last()))
                _basedOn = _basedOn.Substring(0,
                    _basedOn.Length - 1);

            return ResourcesHelper.MakeUniqueResourceName(ProjectManager.Current, _basedOn, typeof (GMAudioGroup));
        }
        #endregion

        #region UI Helpers
        /// <summary>
        /// Every call shown here passes false. Selection then goes to NextGroup if it is set,
        /// otherwise to the current group's index, otherwise to 0.
        /// </summary>
        private void UpdateAudioGroups(bool _selectFirstItem = true)
        {
            m_comboCurrentGroup.SelectionListBox.RemoveAllListItems(false);

            foreach (var group in AudioGroups)
                m_comboCurrentGroup.AddItem(CreateNewAudioGroupItem(group));

            // A destroyed display gadget means the window is gone, so the menu and selection work
            // below is skipped.
            if (m_comboCurrentGroup.DisplayGadget == null || m_comboCurrentGroup.DisplayGadget.Destroyed)
                return;

            // This needs to be done after the populate, for obvious reasons
            BuildContextMenu_MoveToSubMenu();

            if (_selectFirstItem)
            {
                m_comboCurrentGroup.SelectionListBox.SelectFirstItem(true);
                return;
            }

            var selectIndex = 0;

            if (NextGroup != -1)
            {
                selectIndex = NextGroup;
                NextGroup = -1;
            }
            else if (CurrentGroup != null)
            {
                // We want to keep the same index, if possible
                selectIndex = AudioGroups.FindIndex(g => g == CurrentGroup);
            }

            // Sanity check
            selectIndex = MathHelper.Clamp(selectIndex, 0, AudioGroups.Count - 1);
            m_comboCurrentGroup.SelectionListBox.SelectListItem(selectIndex, true);
        }

        /// <summary>
        /// The caption is a snapshot of the group's name, which is why a rename rebuilds the whole
        /// combo.
        /// </summary>
        private GUIBase CreateNewAudioGroupItem(GMAudioGroup _group)
        {
            var label = new Label { Caption = _group.name };
            label.Tag = _group;
            return label;
        }
        #endregion

        #region Functions

        /// <summary>
        /// CurrentGroup is cleared before Destroy, so the OnDestroyed handler records no
        /// last-edited group on an explicit close. Destroying the window runs that handler, which
        /// deactivates the module; without a window the module is deactivated directly.
        /// </summary>
        [Function(@"close_audio_group", "close_project_layout", @"Close audio group")]
        public void close_audio_group()
        {
            CurrentGroup?.StopWatchingForChange(OnAudioGroupChanged);
            CurrentGroup = null;

            if (m_window != null)
                m_window.Destroy();
            else
                PluginManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Returns the single shared bookmark. The gadget is captured only when the bookmark is
        /// first created and is not updated on later calls.
        /// </summary>
        [Function("set_bookmark", "", "Set a bookmark")]
        public AudioGroupBookmark SetBookmark()
        {
            if (m_bookmark == null)
                m_bookmark = new AudioGroupBookmark
                {
                    _gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow,
                    _owner  = this
                };

            return m_bookmark;
        }

        /// <summary>
        /// Only focuses and pans to an open window; a closed window is not reopened.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            var bookmark = _bookmark as AudioGroupBookmark;
            if (bookmark == null)
                return;

            if (m_window != null)
            {
                m_ide.WindowManager.SetFocus(m_window, true);
                m_ide.WindowManager.PanToGadget(m_window);
            }
        }
        #endregion

        #region Bookmarks

        /// <summary>
        /// Differs from the base bookmark only by its icon.
        /// </summary>
        public class AudioGroupBookmark : Bookmark
        {
            public override string DisplayIcon => @"ResourceIcons/icon_RT_sound.png";
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Only the module package reference is released; the window and event subscriptions are
        /// cleaned up by the window's OnDestroyed handler.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path only sets the disposed flag, since Dispose(false) touches no managed
        /// fields.
        /// </summary>
        ~AudioGroupPlugin()
        {
            Dispose(false);
        }

        private bool m_disposed;
        private void Dispose(bool _alsoManaged)
        {
            // Repeated calls return here, so disposal runs once.
            if (m_disposed)
                return;
            
            m_disposed = true;

            if (_alsoManaged)
            {
                m_ide = null;
            }
        }
        #endregion
    }
}
