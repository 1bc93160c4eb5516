/*
 * Runs the IDE window for managing a project's audio groups. A combo box picks the group, a list
 * box shows the sounds assigned to it, and buttons plus a context menu add, rename, delete and
 * reassign. Initialise either opens the window straight away or, when given a saved layout node,
 * waits until layout restore has finished and then reopens the named group. OpenWindow builds and
 * wires the gadgets and subscribes to project events. Choosing a group in the combo drives
 * CurrentAudioGroupChanged, which swaps change watchers and refills the sound list. The window and
 * the last edited group are static, so at most one window exists and it remembers its group after
 * it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using SolbeTec.Resources;
using SolbeTec.Plugins.MiscPlugins.GroupsPlugins;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using CorePlugins;
using CorePlugins.Attributes;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Audio Groups", "Allows you to create and manage audio groups")]
    internal class AudioGroupPlugin : IProvideIDE, IDisposable, IShortcutContext, IATGroupPlugin, IResourceEditor
    {
        /// <summary>
        /// Bookmark type for this window; it only supplies the sound icon shown for the bookmark.
        /// </summary>
        public class AudioGroupBookmark : Bookmark
        {
            public override string DisplayIcon => "ResourceIcons/icon_RT_sound.png";
        }

        #region Members

        /// <summary>
        /// Clears the remembered group when a project closes, so a window opened later in another
        /// project does not reuse a group from the closed one.
        /// </summary>
        static AudioGroupPlugin()
        {
            IDE.OnProjectClosed.DoEveryTime(() => m_lastEditedGroup = null);
        }
        /// <summary>
        /// Index of CurrentGroup within AudioGroups, kept in step by the CurrentGroup setter; index
        /// 0 is the default group, which add and delete treat specially.
        /// </summary>
        public int SelectedGroupIndex = 0;
        /// <summary>
        /// Index to select on the next UpdateAudioGroups call; -1 means none is pending.
        /// DeleteCurrentAudioGroup sets it and UpdateAudioGroups resets it after use.
        /// </summary>
        public int NextGroup = -1;
        /// <summary>
        /// Static so it outlives the window; the destroy handler writes it and OpenWindow falls
        /// back to it when no group is requested.
        /// </summary>
        private static GMAudioGroup m_lastEditedGroup = null;
        private SolbeTec.Resources.ResourceBase m_selectedResource = null;
        private ModulePackage m_ide = null;
        /// <summary>
        /// Static, so all plugin instances share one window; Initialise checks it to focus an
        /// existing window instead of creating another.
        /// </summary>
        private static Window m_window = null;
        /// <summary>
        /// Static bookmark created on the first SetBookmark call and returned unchanged after that.
        /// </summary>
        private static AudioGroupBookmark m_bookmark = null;

        private ComboBox m_comboCurrentGroup = null;

        private Button m_btnAddNew = null;
        private Button m_btnDelete = null;

        private ContextMenu m_resourceMenu = null;
        private ListBox m_resourceListBox = null;

        private GMAudioGroup m_currentGroup = null;
        private AudioTextureGroupsHelper m_helper = null;
        /// <summary>
        /// True while a list refresh is queued for the next pre-process pass, so several changes in
        /// one frame cause only one rebuild.
        /// </summary>
        private bool m_bRefreshList = false;
        private bool m_disposed = false;

        #endregion

        #region Properties

        private Utils.IBookmarkManager BookmarkManager => IDE.BookmarkManager;

        /// <summary>
        /// Returns a one-element array holding the current group, or the default group when none is
        /// selected; that element is null if the project has no audio groups.
        /// </summary>
        public IReadOnlyList<Resources.ResourceBase> GetResourceIds()
        {
            if (CurrentGroup != null)
            {
                return new[] { CurrentGroup };
            }
            return new[] { DefaultAudioGroup };
        }

        public string OpenCommand => "manage_audio_groups";

        public bool IgnoreTargetsChanged { get; set; } = false;

        public GMBaseGroup CurrentBaseGroup => CurrentGroup;

        public bool IsDefaultGroup => CurrentGroup == DefaultAudioGroup;

        /// <summary>
        /// The default group is simply whichever group comes first in the project's list.
        /// </summary>
        private GMAudioGroup DefaultAudioGroup => AudioGroups.FirstOrDefault();

        /// <summary>
        /// The setter updates SelectedGroupIndex only for a non-null group, so clearing the group
        /// leaves the previous index in place.
        /// </summary>
        private GMAudioGroup CurrentGroup
        {
            get
            {
                return m_currentGroup;
            }
            set
            {
                m_currentGroup = value;
                if (m_currentGroup != null)
                {
                    SelectedGroupIndex = AudioGroups.IndexOf(m_currentGroup);
                }
            }
        }

        private GMProject Project => Resources.ProjectManager.Current;

        private ResourceList<GMAudioGroup> AudioGroups => Project.AudioGroups;

        /// <summary>
        /// Called after a group is added so the "move to" submenu lists the new group.
        /// </summary>
        public void ConfigChanged()
        {
            BuildContextMenu_MoveToSubMenu();
        }

        public ModulePackage Package { get { return m_ide; } }

        #endregion

        #region Initialisation

        /// <summary>
        /// If the window already exists, this new module instance focuses it and then deactivates
        /// itself. Otherwise Params[0] is either an XmlNode holding a saved layout or an optional
        /// group to open, and Params[1] is an optional target tab that falls back to the current
        /// workspace.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            if (m_window != null)
            {
                _ide.WindowManager.SetFocus(m_window, true);
                _ide.WindowManager.PanToGadget(m_window);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }
            m_helper = new AudioTextureGroupsHelper(this);

            m_ide = _ide;
            GMAudioGroup group = null;
            TabItem target = null;
            if (_ide.Params != null && _ide.Params.Any())
            {
                if (_ide.Params[0] is XmlNode layoutNode)
                {
                    LoadProjectLayout(layoutNode);
                    return;
                }
                target = _ide.Params.Length > 1 ? _ide.Params[1] as TabItem : null;
                target = target ?? _ide.WindowManager.CurrentWorkspace;
                group = _ide.Params[0] as GMAudioGroup;
            }
            OpenWindow(group, target);

        }

        #endregion

        #region Project layout methods

        /// <summary>
        /// Writes an AudioGroupManager element with the active group's name and the window's
        /// workspace chain; LoadProjectLayout reads this same element back.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            XmlElement layout = _xmlDoc.CreateElement("AudioGroupManager");
            _layoutNode.AppendChild(layout);

            if (CurrentGroup != null)
            {
                layout.SetAttribute("ActiveGroup", CurrentGroup.name);
            }

            var chain = (WorkspaceChain)m_ide.WindowManager.FindParentChain(m_window);
            if (chain != null)
            {
                var wchainInfo = new WorkspaceChainInfo(chain, "WorkspaceChain");
                wchainInfo.SaveLayout(_xmlDoc, layout);
            }
        }
        /// <summary>
        /// An empty ActiveGroup attribute stops the restore without opening a window. Otherwise the
        /// chain info is parsed now and the window is opened later.
        /// </summary>
        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            XmlNode layout = _xmlNode;
            string groupName = null;

            if (layout.Attributes != null)
            {
                XmlAttribute attr = layout.Attributes["ActiveGroup"];
                groupName = attr?.Value;
            }
            if (groupName == string.Empty)
            {
                return;
            }

            // The workspace is captured now, before the deferred callback runs.
            TabItem target = m_ide.WindowManager.CurrentWorkspace;

            var n = layout.SelectSingleNode("WorkspaceChain");
            WorkspaceChainInfo wchainInfo = null;
            if (n != null)
            {
                wchainInfo = new WorkspaceChainInfo("WorkspaceChain");
                wchainInfo.LoadLayout(n);
            }

            // Deferred until the IDE finishes restoring the layout, so the project's audio groups
            // can be looked up. The name match is exact and case-sensitive; if no group matches,
            // the module deactivates instead of opening an empty window.
            IDE.OnCompleteLayoutRestoreDo(() =>
            {
                GMAudioGroup op = ProjectInfo.Current?.AudioGroups.Find(x => x.name == groupName);
                if (op != null)
                {
                    OpenWindow(op, target, wchainInfo);
                    return;
                }
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            });
        }

        #endregion

        #region Gadgets

        /// <summary>
        /// Order matters here. Gadgets must exist before they are subscribed and before
        /// UpdateAudioGroups fills the combo, and the window must be added as a chain root before
        /// its parent chain can be found to restore saved chain info.
        /// </summary>
        private void OpenWindow(GMAudioGroup _audioGroup, TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
        {
            if (!CreateGadgets())
            {
                return;
            }
            m_ide.WindowManager.AddChainRoot(m_window, _workspace);
            m_ide.WindowManager.SetFocus(m_window, true);
            m_ide.WindowManager.PanToGadget(m_window);

            SubscribeToGadgets();

            // The window has just opened and CurrentGroup is null, so unless a delete is pending
            // this selects index 0 first; the requested group is selected further down.
            UpdateAudioGroups(false);
            Project.OnResourceAdded += OnResourceAddOrRemove;
            Project.OnResourceRemoved += OnResourceAddOrRemove;
            Project.OnActiveConfigChanged += OnActiveConfigChanged;
            Project.StartWatchingForChange(OnProjectChanged_AudioGroup);

            if (_chainInfo != null)
            {
                m_ide.WindowManager.FindParentChain(m_window).RestoreWorkspaceChainInfo(_chainInfo);
            }

            // Registers SaveProjectLayout so this window's state is written when the project
            // layout is saved.
            ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, OpenCommand);
            Command.execute("register_bookmark_type", new object[] { this, OpenCommand });
            // Reapplies active bookmarks of this type, matching only the shared static bookmark.
            BookmarkManager?.ApplyActiveBookmarks<AudioGroupBookmark>(m_window, (Utils.Bookmark bm) => bm == m_bookmark);

            GMAudioGroup requestedAudioGroup = _audioGroup ?? m_lastEditedGroup;
            // The requested group falls back to the last edited one. If it is no longer in the
            // project, IndexOf gives -1 and the default group at index 0 is selected.
            int index = requestedAudioGroup != null ? AudioGroups.IndexOf(requestedAudioGroup) : 0;
            if (index < 0)
            {
                index = 0;
            }
            m_comboCurrentGroup.SelectionListBox.SelectListItem(index, true);

            // On destroy, clears the static window so the next Initialise builds a new one, and
            // removes every subscription added above. The current group is remembered in
            // m_lastEditedGroup before CurrentGroup is cleared.
            m_window.OnDestroyed.DoEveryTime(_g =>
            {
                m_window = null;
                if (Project != null)
                {
                    Project.OnResourceAdded -= OnResourceAddOrRemove;
                    Project.OnResourceRemoved -= OnResourceAddOrRemove;
                    Project.OnActiveConfigChanged -= OnActiveConfigChanged;
                    Project.StopWatchingForChange(OnProjectChanged_AudioGroup);
                }
                if (CurrentGroup != null)
                {
                    CurrentGroup.StopWatchingForChange(OnAudioGroupChanged);
                }
                m_lastEditedGroup = CurrentGroup;
                CurrentGroup = null;
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(AudioGroupPlugin), this);
            });
        }

        /// <summary>
        /// The available groups and their target platforms can depend on the active configuration,
        /// so both are refreshed.
        /// </summary>
        private void OnActiveConfigChanged(string _config)
        {
            UpdateAudioGroups(false);
            RefreshTargetPlatformCheckboxes();
        }

        /// <summary>
        /// Returns false if the "AudioGroupsWindow" layout is empty or its first gadget is not a
        /// Window, and OpenWindow then stops. The asset explorer offers only sounds whose
        /// compression is CompressedAndStreamed.
        /// </summary>
        private bool CreateGadgets()
        {
            IList<IGadget> list = m_ide.WindowManager.CreateLayout("AudioGroupsWindow");
            if (list == null || !list.Any())
            {
                return false;
            }

            m_window = list[0] as Window;
            if (m_window == null)
            {
                return false;
            }

            m_comboCurrentGroup = m_window.FindGadget<ComboBox>("combo_currentgroup");
            m_btnAddNew = m_window.FindGadget<Button>("btn_addnew");
            m_btnDelete = m_window.FindGadget<Button>("btn_delete");
            m_resourceListBox = m_window.FindGadget<ListBox>("listbox_resources");

            m_resourceMenu = m_window.FindGadget<ContextMenu>("resource_menu");
            Button btnAssetExplorer = m_window.FindGadget<Button>("btn_explorer");
            if (btnAssetExplorer != null)
            {
                btnAssetExplorer.OnButtonClick.DoEveryTime(
                    () => m_helper.ShowAssetExplorer(
                        new[] { typeof(GMSound) },
                        ResourceSelectedExplorer,
                        ResourcesHelper.RetrieveResourceListByType<GMSound>().Where(_snd => _snd.compression == eGMSoundCompression.CompressedAndStreamed).ToArray())
                    );
            }

            // After an edit, the rename is attempted and the text box is then reset to the group's
            // actual name, so a rejected name reverts on screen.
            m_comboCurrentGroup.OnGadgetEdited.DoEveryTime(_gadget =>
            {
                RenameCurrentAudioGroup();
                if (m_comboCurrentGroup.DisplayGadget is TextBox tb)
                {
                    tb.Text = m_currentGroup?.name;
                }
            });

            m_helper.BindTargetPlatforms(m_window);

            return true;
        }

        /// <summary>
        /// Connects the combo, buttons, list box and context menu to their handlers. When the
        /// context menu opens, its entries are enabled or disabled to match the current selection.
        /// </summary>
        private void SubscribeToGadgets()
        {
            m_comboCurrentGroup.OnSelectionChange.DoEveryTime(CurrentAudioGroupChanged);
            m_btnAddNew.OnButtonClick.DoEveryTime(AddNewAudioGroup);
            m_btnDelete.OnButtonClick.DoEveryTime(DeleteCurrentAudioGroup);
            m_resourceListBox.OnGadgetSelected.DoEveryTime((_gadget, _index) => ResourceSelected(_gadget.Tag as Resources.ResourceBase));
            m_resourceListBox.OnMouseLeftDoubleClick.DoEveryTime((_mousex, _mousey, _button) => OpenResource());
            m_resourceListBox.ContextMenu.OnActiveStateChange.DoEveryTime(
                _state =>
                    {
                        // Entry states are recomputed only when the menu becomes active, not when
                        // it closes.
                        if (_state)
                        {
                            var openEntry = m_resourceMenu.RetrieveEntry("menu_open");
                            var moveEntry = m_resourceMenu.RetrieveEntry("menu_moveto") as SubMenuEntry;

                            if (m_selectedResource == null)
                            {
                                if (openEntry != null) openEntry.Active = false;
                                if (moveEntry != null) moveEntry.Active = false;
                            }
                            else
                            {
                                if (openEntry != null) openEntry.Active = true;
                                if (moveEntry != null)
                                {
                                    var active = true;
                                    // From the default group, moving is allowed only if at least
                                    // one selected sound is not CompressedAndStreamed. For
                                    // example, two selected sounds that are both
                                    // CompressedAndStreamed leave "move to" inactive; this matches
                                    // the check inside the submenu action.
                                    if (IsDefaultGroup)
                                    {
                                        // if this is default group then select state depends on selected assets
                                        active = false;
                                        foreach (GUIBase item in m_resourceListBox.GadgetSelections)
                                        {
                                            // if some selected sound is not both format then move is active
                                            if ((item.Tag as GMSound).compression != eGMSoundCompression.CompressedAndStreamed)
                                            {
                                                active = true;
                                                break;
                                            }
                                        }

                                    }
                                    moveEntry.Active = active;
                                }
                            }

                            if (moveEntry.SubMenu.EntryCount == 0)
                            {
                                moveEntry.Deactivated = true;
                            }
                        }
                    });
        }

        /// <summary>
        /// Assigns the sound picked in the asset explorer to the current group and records it as
        /// selected; picks that are not sounds are ignored.
        /// </summary>
        private void ResourceSelectedExplorer(GUIBase _gadget)
        {
            if (!(_gadget.Tag is GMSound sound))
            {
                return;
            }
            sound.audioGroupId = CurrentGroup;
            ResourceSelected(sound);
        }

        /// <summary>
        /// The new name is based on the selected group's caption, or on "audiogroup" when the
        /// default group is selected or the caption is empty. The code then selects the last combo
        /// item, relying on the new group having been appended to the list.
        /// </summary>
        private void AddNewAudioGroup()
        {
            string selectedItemCaption = m_comboCurrentGroup.SelectionListBox.SelectedCaption();

            if (SelectedGroupIndex == 0 || string.IsNullOrEmpty(selectedItemCaption))
            {
                selectedItemCaption = "audiogroup";
            }

            var newItem = new GMAudioGroup { name = GetUniqueGroupName(selectedItemCaption) };
            Project.AddResourceToProject(newItem, Project);
            ConfigChanged();

            m_comboCurrentGroup.SelectionListBox.SelectLastItem(true);
        }
        /// <summary>
        /// The default group at index 0 cannot be deleted. Its sounds are first moved back to the
        /// default group, and NextGroup points at the previous entry, so deleting index 3 leaves
        /// index 2 selected on the next UpdateAudioGroups.
        /// </summary>
        private void DeleteCurrentAudioGroup()
        {
            if (CurrentBaseGroup == null || SelectedGroupIndex == 0)
            {
                return;
            }

            List<GMSound> resources =
                ResourcesHelper.RetrieveResourceListByType<GMSound>().Where(
                    _sound => _sound.audioGroupId == CurrentBaseGroup).Select(_spr => _spr).ToList();

            ResetResourceToDefault(resources);
            NextGroup = SelectedGroupIndex - 1;
            CurrentBaseGroup.RemoveResourceFromProject();
        }
        /// <summary>
        /// A name is rejected if it is not unique among resources, or if it matches any audio group
        /// ignoring case. That case-insensitive check covers every audio group, the current one
        /// included.
        /// </summary>
        private void RenameCurrentAudioGroup()
        {
            if (CurrentGroup == null)
            {
                return;
            }

            string newname = m_comboCurrentGroup.ValueToString();
            if (newname != CurrentGroup.name) // did the name actually change??
            {
                if (!ResourcesHelper.ValidateResourceNameIsUnique(newname, CurrentGroup) ||
                    ProjectInfo.Current.AudioGroups.Find(_res => newname.Equals(_res.name, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", "InvalidName_NameInUse", new string[] { newname });
                    return;
                }
                m_helper.RenameGroup(CurrentGroup, newname);
            }
        }

        /// <summary>
        /// Moves the change watcher from the old group to the new one and binds the window to it. A
        /// null selection unbinds the window and selects item 0 again. Selecting the default group
        /// disables delete and renaming.
        /// </summary>
        private void CurrentAudioGroupChanged(GUIBase _item)
        {
            if (CurrentGroup != null)
            {
                CurrentGroup.StopWatchingForChange(OnAudioGroupChanged);
            }
            CurrentGroup = _item?.Tag as GMAudioGroup;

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

        #endregion

        #region Lists and selection

        /// <summary>
        /// Rebuilds the list with the current group's sounds sorted by name. The selected resource
        /// is reset because the old items are gone.
        /// </summary>
        private void PopulateListBox()
        {
            if (m_resourceListBox == null || m_resourceListBox.Destroyed)
            {
                return;
            }

            m_resourceListBox.RemoveAllListItems(true);
            foreach (GMSound spr in (from res in ResourcesHelper.RetrieveResourceListByType<GMSound>()
                                     where res.audioGroupId == CurrentGroup
                                     orderby res.name
                                     select res).ToList())
            {
                m_resourceListBox.AddListItem(CreateListBoxItem(spr), -1);
            }
            BuildContextMenu_MoveToSubMenu();
            m_selectedResource = null;
        }

        /// <summary>
        /// The label is bound to the sound's name, so a rename shows without a rebuild, and the
        /// resource context menu is attached to each item.
        /// </summary>
        private GUIBase CreateListBoxItem(GMSound _sound)
        {
            var label = new Label { Tag = _sound };
            label.BindPropertyName = "name";
            label.BindModelObject(_sound);
            m_resourceMenu.AttachToGadget(label, true);
            return label;
        }

        private void ResourceSelected(Resources.ResourceBase _controller)
        {
            m_selectedResource = _controller;
        }

        /// <summary>
        /// Adding or removing a sound queues a deferred list refresh; adding or removing an audio
        /// group rebuilds the combo at once.
        /// </summary>
        private void OnResourceAddOrRemove(Resources.ResourceBase _controller)
        {
            Resources.ResourceBase res = _controller;
            if (res is GMSound)
            {
                FlagForRefresh();
            }
            else if (res is GMAudioGroup)
            {
                UpdateAudioGroups(false);
            }
        }

        /// <summary>
        /// On any property change of a sound, the sound is removed from every group's references
        /// and added back to the group it now points to. This keeps references matching
        /// audioGroupId whichever property changed.
        /// </summary>
        private void OnProjectChanged_AudioGroup(object _sender, string _property)
        {
            if (_sender is GMSound)
            {
                FlagForRefresh();
                Resources.ResourceBase res = _sender as Resources.ResourceBase;

                foreach (GMAudioGroup ag in AudioGroups)
                {
                    ag.RemoveReference(res);
                }

                if (res is GMSound sound)
                {
                    sound.audioGroupId.AddReference(res);
                }
            }
        }

        /// <summary>
        /// The flag is cleared inside the callback before repopulating, so a change made during the
        /// rebuild can queue a further refresh.
        /// </summary>
        private void FlagForRefresh()
        {
            if (!m_bRefreshList)
            {
                m_bRefreshList = true;
                WindowManager.OnPreProcess.DoOnce(_delta =>
                    {
                        m_bRefreshList = false;
                        PopulateListBox();
                    });
            }
        }

        /// <summary>
        /// Used when deleting a group, so its sounds are not left pointing at a removed group.
        /// </summary>
        public void ResetResourceToDefault(IEnumerable<GMSound> _resources)
        {
            foreach (var r in _resources)
            {
                r.audioGroupId = DefaultAudioGroup;
            }
        }

        #endregion

        #region resource targets/platform checkboxes

        /// <summary>
        /// Does nothing while no group is selected or while IgnoreTargetsChanged is set.
        /// </summary>
        private void RefreshTargetPlatformCheckboxes()
        {
            if (CurrentGroup == null || IgnoreTargetsChanged)
            {
                return;
            }

            m_helper.UpdateTargetPlatforms(m_window);
        }

        private void OpenResource()
        {
            if (m_selectedResource != null)
            {
                ResourcesHelper.OpenResourceEditor(m_selectedResource);
            }
        }

        /// <summary>
        /// The open handler is removed before it is added because this method runs repeatedly, and
        /// adding alone would stack duplicate handlers. The submenu lists every group except the
        /// one shown, or except the default group when none is selected.
        /// </summary>
        private void BuildContextMenu_MoveToSubMenu()
        {
            var openEntry = m_resourceMenu.RetrieveEntry("menu_open");
            if (openEntry == null)
            {
                return;
            }

            openEntry.OnButtonClick.Remove(OpenResource);
            openEntry.OnButtonClick.DoEveryTime(OpenResource);

            var moveEntry = m_resourceMenu.RetrieveEntry("menu_moveto") as SubMenuEntry;
            if (moveEntry == null)
            {
                return;
            }

            moveEntry.SubMenu?.RemoveAllEntries();

            var group = CurrentGroup ?? DefaultAudioGroup;
            foreach (var audioGroup in AudioGroups)
            {
                if (audioGroup != group)
                {
                    moveEntry.SubMenu.AddEntry(audioGroup.name, () =>
                    {
                        if(!m_resourceListBox.GadgetSelections.Any())
                        {
                            return;
                        }
                        // Iterates over a snapshot of the selection. When moving out of the
                        // default group, CompressedAndStreamed sounds stay where they are; the
                        // selection is cleared afterwards.
                        foreach (GUIBase selection in new List<GUIBase>(m_resourceListBox.GadgetSelections))
                        {
                            if(selection.Tag is GMSound sound)
                            {
                                // if Both then can not move from default to other group
                                if (sound.compression != eGMSoundCompression.CompressedAndStreamed || !IsDefaultGroup)
                                {
                                    sound.audioGroupId = audioGroup;
                                }
                            }
                        }
                        m_resourceListBox.GadgetSelections.Clear();
                    });
                }
            }

            // if there is no valid group in list then don't show move
            if(moveEntry.SubMenu.EntryCount == 0)
            {
                moveEntry.Deactivated = true;
                return;
            }
            moveEntry.Deactivated = false;
        }

        /// <summary>
        /// Group captions are plain text, not bound to the name, so a name change requires
        /// rebuilding the combo; a targets change refreshes only the checkboxes.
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

        #endregion

        #region Audio Group stuff

        /// <summary>
        /// Drops one trailing digit before making the name unique; for example, "music2" becomes
        /// "music" and is then passed to MakeUniqueResourceName.
        /// </summary>
        private string GetUniqueGroupName(string _basedOn)
        {
            if (char.IsDigit(_basedOn.Last()))
            {
                _basedOn = _basedOn.Substring(0, _basedOn.Length - 1);
            }

            return Resources.ProjectManager.Current.MakeUniqueResourceName(
                _basedOn,
                typeof(GMAudioGroup)
                );
        }
        /// <summary>
        /// Rebuilds the combo from the project's groups. It returns before selecting anything if
        /// the display gadget is gone. Otherwise the selection order is a pending NextGroup, then
        /// the current group's index, then 0, clamped to the range of the list.
        /// </summary>
        private void UpdateAudioGroups(bool _selectFirstItem = true)
        {
            m_comboCurrentGroup.SelectionListBox.RemoveAllListItems(false);
            foreach (GMAudioGroup g in AudioGroups)
            {
                m_comboCurrentGroup.AddItem(CreateNewAudioGroupItem(g));
            }

            if (m_comboCurrentGroup.DisplayGadget == null || m_comboCurrentGroup.DisplayGadget.Destroyed)
            {
                return;
            }

            BuildContextMenu_MoveToSubMenu();
            if (_selectFirstItem)
            {
                m_comboCurrentGroup.SelectionListBox.SelectFirstItem(true);
            }
            else
            {
                int index = 0;
                if (NextGroup != -1)
                {
                    index = NextGroup;
                    NextGroup = -1;
                }
                else if (CurrentGroup != null)
                {
                    index = AudioGroups.FindIndex(g => g == CurrentGroup);
                }
                index = MathHelper.Clamp(index, 0, AudioGroups.Count - 1);
                m_comboCurrentGroup.SelectionListBox.SelectListItem(index, true);
            }
        }

        /// <summary>
        /// The Tag carries the group, which CurrentAudioGroupChanged reads back on selection.
        /// </summary>
        private GUIBase CreateNewAudioGroupItem(GMAudioGroup _group)
        {
            var label = new Label { Caption = _group.name };
            label.Tag = _group;
            return label;
        }

        #endregion

        #region Plugin functions

        /// <summary>
        /// CurrentGroup is cleared before the window is destroyed, so the destroy handler stores
        /// null as the last edited group and the next opening starts at the default group. Without
        /// a window, the module deactivates directly.
        /// </summary>
        [PluginFunction("close_audio_group", "close_project_layout", "Close audio group")]
        public void close_audio_group()
        {
            CurrentGroup?.StopWatchingForChange(OnAudioGroupChanged);
            CurrentGroup = null;
            if (m_window != null)
            {
                m_window.Destroy();
            }
            else
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
        }

        /// <summary>
        /// Only one bookmark is ever created. It records the active gadget, or the active window,
        /// at that first call, and later calls return the same bookmark.
        /// </summary>
        [PluginFunction("set_bookmark", "", "Set a bookmark")]
        public AudioGroupBookmark SetBookmark()
        {
            if (m_bookmark == null)
            {
                m_bookmark = new AudioGroupBookmark
                {
                    _gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow,
                    _owner = this,
                };
            }
            return m_bookmark;
        }

        /// <summary>
        /// Ignores bookmarks of other types, and only focuses and pans to the window when it is
        /// open.
        /// </summary>
        public void GetBookmark(Utils.Bookmark _bookmark)
        {
            if (!(_bookmark is AudioGroupBookmark bm))
            {
                return;
            }
            if (m_window != null)
            {
                m_ide.WindowManager.SetFocus(m_window, true);
                m_ide.WindowManager.PanToGadget(m_window);
            }
        }

        #endregion

        #region IDisposable Support
        /// <summary>
        /// Standard dispose pattern; the finalizer path only sets the disposed flag.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~AudioGroupPlugin()
        {
            Dispose(false);
        }
        /// <summary>
        /// Managed cleanup consists only of dropping the reference to the module package; repeated
        /// calls return early.
        /// </summary>
        private void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            if (_alsoManaged)
            {
                m_ide = null;
            }
        }
        #endregion
    }
}
