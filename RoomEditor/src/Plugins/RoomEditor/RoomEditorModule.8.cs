/*
 * Ties one editor tab to one room resource and manages the windows that all open room editors
 * share. Static lookups go through OpenRooms, which is keyed by room and whose values pair an
 * editor with its tab, so callers can reach a room's selection or run shortcuts without holding
 * the editor. Setting RoomId or RoomTab moves event subscriptions from the old object to the new
 * one, then rebinds the edit area and grid. The layers and instance creation order windows are
 * static, and the focus handler decides which editor becomes ms_activeModule and owns them. Layout
 * is written to XML and read back, both for the project and, per room name, for the snappable
 * container.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Editor;
using SolbeTec.Editor.Gadgets.Documents;
using SolbeTec.Display;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.Menu;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.GraphEditor.Controllers;
using SolbeTec.GUI.GraphEditor.Controls;
using SolbeTec.GUI.GraphEditor.Controls.Views;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Localisation;
using SolbeTec.OS;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.FendaRen;
using CorePlugins.Attributes;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.GUI.Gadgets.TimeLines.Core;
using SolbeTec.KeyboardShortcuts.Core;
using SolbeTec.KeyboardShortcuts.Controls;


namespace SolbeTec.Plugins.RoomEditor
{
    /// <summary>
    /// Definition of the Room editor module
    /// </summary>
    [Module("Room Editor", "The Room editor")]
    public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        // Command definair :
        public const string CloseEditor = "close_room_editor";
        /// <summary>
        /// Command id strings. OpenLayerPropertiesWindow is also the plugin function id that binds
        /// OpenLayerProperties below.
        /// </summary>
        public const string OpenCreationCode = "open_creation_code";
        public const string OpenInstanceCreationCode = "open_instance_code";
        public const string OpenInstanceVariable = "open_instance_variable";
        public const string OpenItemProperties = "open_item_properties";
        public const string LayerContentsSelected = "layer_contents_selected";
        public const string SelectContents = "select_contents";
        public const string DeleteSelectedContents = "delete_selected_contents";
        public const string OpenLayerPropertiesWindow = "open_layer_properties";
        public const string OpenInstanceCreationOrderWindow = "open_instance_creation_order";

        /// <summary>
        /// Backing field for RoomTab. Its setter moves the rename, mouse-down and reparent handlers
        /// whenever the tab changes.
        /// </summary>
        private TabItem m_roomTab;
        /// <summary>
        /// The editor that currently owns the shared static windows. It is null until the first
        /// editor initialises its windows, and InitialiseWindows relies on that to detect
        /// first-time setup.
        /// </summary>
        private static RoomEditorModule ms_activeModule = null;
        internal static GUIBase ms_uiFolderPanel;
        static TreeView ms_uiFolderTree;

        /// <summary>
        /// Backing value for the static RoomEditorWindowsActive property.
        /// </summary>
        private static bool ms_windowsActive = false;

        /// <summary>
        /// Layers window shared by all room editors. InitialiseWindows creates it lazily and
        /// OpenLayerProperties searches it.
        /// </summary>
        internal static Window ms_layerWindow = null;
        /// <summary>
        /// Shared instance creation order window. UpdateRoomName retitles it with the active room's
        /// name.
        /// </summary>
        private static Window ms_instanceCreationWindow = null;
        private static GUIBase ms_instanceCreationUIButtons;
        private static List<GUIBase> ms_pendingDraggedGadgets = null;
        public static RoomEditorSettings RoomEditorSettings { get; private set; }

        RoomEditor_OverlayGadget m_creationCodeLink;
        FloatingWorkspaceArea m_creationCodeChain = null;         //The floating chain that contains the creation code window
        /// <summary>
        /// Creation code document window. SaveProjectLayout writes it only when both this window
        /// and m_creationCodeChain exist.
        /// </summary>
        DocumentWindow m_creationCodeWindow;

        private DateTime m_playanimation_starttime;

        /// <summary>
        /// Confirm dialog currently shown. Assigning a new one through ActionConfirmDialog closes
        /// the previous one first, so at most one stays open.
        /// </summary>
        ConfirmDialog m_actionconfirmdialog;

        /// <summary>
        /// Room being edited. Change it only through RoomId so that its event subscriptions stay
        /// paired.
        /// </summary>
        GMRoom m_room = null;
        /// <summary>
        /// Layer bound to the room grid. Change it through LayerPropertiesResource so that the
        /// grid's BoundLayer follows.
        /// </summary>
        GMRLayer m_layerPropertiesResource = null;
        GMRUILayer mSelectedUILayer = null;

        PlaySequenceButtonObserver m_playSequenceButtonObserver;

        private RoomEditor_InstancePanel InstancePanel;

        private SnappableWidgetContainer m_snappableContainer;

        private RoomUIMan mRoomUIMan;
        bool m_bUIFolderSelected;
        internal static RoomEditor_LayerVisibilityCheckbox ms_layerWinGlobalVisCheck;
        internal static RoomEditor_LayerLockedCheckbox ms_layerWinGlobalLockCheck;
        bool disposed;
        /// <summary>
        /// Shared by all editors. The setter raises OnShowAssetNamesFirstChanged only on a real
        /// change, so assigning the same value twice notifies listeners once.
        /// </summary>
        internal static bool ShowAssetNamesFirst
        {
            get
            {
                return msShowAssetNamesFirst;
            }
            set
            {
                if (value != msShowAssetNamesFirst)
                {
                    msShowAssetNamesFirst = value;
                    OnShowAssetNamesFirstChanged.Throw(msShowAssetNamesFirst);
                }
            }
        }

        private OrderedShortcutCollection PreExecuteShortcuts { get; set; }
        private OrderedShortcutCollection PostExecuteShortcuts { get; set; }

        /// <summary>
        /// Set the selected items of a room
        /// </summary>
        /// <param name="_room"></param>
        public static void SetSelectedItems(GMRoom _room, List<ResourceBase> _items)
        {
            // Rooms with no open editor are ignored, and the null-conditional call skips an entry
            // that holds no editor.
            if (OpenRooms.TryGetValue(_room, out var tabData))
            {
                tabData.Key?.InstancesSelectedInView(_items);
            }
        }

        /// <summary>
        /// Get Selected items
        /// </summary>
        /// <param name="_room"></param>
        public static List<ResourceBase> GetSelectedItems(GMRoom _room)
        {
            // Returns null when the room has no open editor, so callers must check before
            // iterating.
            if (OpenRooms.TryGetValue(_room, out var tabData))
            {
                return tabData.Key.RoomEditArea.GetSelectedItems();
            }

            return null;
        }

        /// <summary>
        /// Execute KeyboardShortcut Commands on the workspace corresponding to the resource
        /// </summary>
        /// <param name="_room"></param>
        public static void ExecuteShortcutCmd(GMRoom _room, Action<RoomEditorModule> action)
        {
            KeyValuePair<RoomEditorModule, TabItem> _data;
            // The action runs only when the room is open and its entry holds an editor. Otherwise
            // nothing happens and no error is raised.
            if (OpenRooms.TryGetValue(_room, out _data))
            {
                var editor = _data.Key;
                if (editor != null) { action(editor); }
            }
        }

        public bool AllowAnyLayerSelect { get { return RoomEditArea.AllowAnyLayerSelect; } }

        /// <summary>
        /// Always reports exactly one resource, the edited room. While no room is set, the array
        /// holds a single null entry.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new[] { RoomId };
        }

        public string OpenCommand { get { return "open_room_editor"; } }

        public ModulePackage IDEPackage { get; private set; }
        /// <summary>
        /// Alias for IDEPackage, so both names refer to the same package.
        /// </summary>
        public ModulePackage Package { get { return IDEPackage; } }

		public TabItem RoomTab
		{
			get
			{
				return m_roomTab;
			}
			private set
			{
                // Assigning the same tab does nothing, which avoids subscribing twice. Handlers
                // are removed from the old tab before they are added to the new one, so a tab that
                // has been swapped out no longer renames the room or retargets the inspector.
                if (m_roomTab != value)
                {
                    if (m_roomTab != null)
                    {
                        // A tab without a LabelGadget gets no rename handler, so renaming that tab
                        // does not change the room.
                        if (m_roomTab.LabelGadget != null)
                        {
                            m_roomTab.LabelGadget.OnEditComplete.Remove(RoomEditor_TabRenamed);

                        }
                        m_roomTab.OnMouseDown.Remove(RoomTab_MouseDown);
                        m_roomTab.OnSetParent.Remove(RoomTab_ParentChanged);
                    }
                    m_roomTab = value;
                    if (m_roomTab != null)
                    {
                        if (m_roomTab.LabelGadget != null)
                        {
                            m_roomTab.LabelGadget.OnEditComplete.DoEveryTime(RoomEditor_TabRenamed);

                        }
                        m_roomTab.OnMouseDown.DoEveryTime(RoomTab_MouseDown);
                        m_roomTab.OnSetParent.DoEveryTime(RoomTab_ParentChanged);
                    }


                }
            }
		}
        /// <summary>
        /// Runs when the tab gets a new parent, for example after being docked elsewhere; a null
        /// parent is ignored. mDesktopId is reset to -1 and the room UI manager is fetched for
        /// DesktopId after the next layout pass, so it matches the tab's new place.
        /// </summary>
        void RoomTab_ParentChanged(GUIBase _newParent)
        {
            if (_newParent != null)
            {
                mDesktopId = -1;
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    // A manager is fetched only for projects that have room UI. Otherwise the
                    // snappable panel is left unchanged.
                    if (RoomUIMan.ProjectHasRoomUI)
                    {
                        RoomUIMan = RoomUIMan.GetOrCreateRoomUIMan(DesktopId);
                        UpdateSnappablePanel();
                    }
                });
            }
        }
        internal static RoomEditorModule ActiveModule
        {
            get { return ms_activeModule; }
        }
        public static bool RoomEditorWindowsActive
        {
            get { return ms_windowsActive; }
        }

        /// <summary>
        /// Lists the editors whose tab is the active tab of its own tab control, so several can be
        /// active at once when tabs sit in different controls. ToArray takes a snapshot, so later
        /// tab switches do not change a list that has already been returned.
        /// </summary>
        public static IList<RoomEditorModule> ActiveRoomEditors => OpenRooms
            .Where(_kvp =>
            {
                var tab = _kvp.Value.Value;
                return tab.TabControlGadget.ActiveTab == tab;
            })
            .Select(_kvp => _kvp.Value.Key)
            .ToArray();

		public RoomEditor_Room RoomEditArea { get; private set; }

        public RoomEditor_Tools RoomTools { get; private set; }

        public DocumentWindow RoomCreationCodeWindow { get { return m_creationCodeWindow; } }

        public bool PlayAnimation { get; protected set; }
        public TimeSpan PlayAnimation_ElapsedTime { get; protected set; }
        public float AnimationHead { get; protected set; }


        /// <summary>
        /// Write-only. Assigning null just closes the current dialog.
        /// </summary>
        public ConfirmDialog ActionConfirmDialog
        {
            set
            {
                if (m_actionconfirmdialog != null)
                { m_actionconfirmdialog.Close(); }
                m_actionconfirmdialog = value;
            }
        }
        public GMRoom RoomId
		{
			get
			{
				return m_room;
			}
			private set
			{
				// Reassigning the same room does nothing, which keeps the subscriptions from being
				// doubled.
				if ( value != m_room )
				{
                    // Unsubscribe from the old room and its project first. Otherwise a room that
                    // is no longer shown would still deliver change, delete, refresh and
                    // resource-added events to this editor.
                    if (m_room != null)
					{
						m_room.StopWatchingForChange( RoomChanged, null );
						m_room.OnDeleted -= RoomDeleted;
						m_room.OnRefreshed -= RoomRefreshed;
                        m_room.project.OnResourceAdded -= RoomEditor_OnProjectResourceAdded;
					}
                    m_room = value;
					if (m_room != null)
					{
						m_room.StartWatchingForChange(RoomChanged, null);
						m_room.OnDeleted += RoomDeleted;
						m_room.OnRefreshed += RoomRefreshed;
						m_room.project.OnResourceAdded += RoomEditor_OnProjectResourceAdded;
					}
                    // Shared windows are refreshed only when this editor currently owns them.
                    if ( ms_activeModule == this )
                    {
                        UpdateRoomWindows(ms_activeModule);
                    }

                    // The edit area and grid are unbound and then rebound so they track the new
                    // room. With a null room they are bound to null.
                    if (RoomEditArea != null)
                    {
                        RoomEditArea.UnbindModelObject();
                        RoomEditArea.BindModelObject(RoomId);

                        var grid = RoomEditArea.RoomGrid;
                        if (grid != null)
                        {
                            grid.UnbindModelObject();
                            grid.BindModelObject(RoomId);
                        }
                    }

                    //Update the room name in a couple of places
                    if (RoomId != null)
                    {
                        UpdateRoomName();
                    }

                    // Clear the layer binding before the new room's layer is selected, because the
                    // old layer belongs to the previous room.
                    LayerPropertiesResource = null;

                    //Select the first layer in the list
                    if (RoomId != null)
                    {
                        // A room whose layer list is null or empty keeps no selection. Otherwise
                        // layers[0] is selected both in the view and through the select_layers
                        // command.
                        if ((RoomId.layers?.Count ?? 0) > 0)
                        {
                            var selectedLayers = new ResourceList<GMRLayer>() { RoomId.layers[0] };
                            LayersSelectedInView(selectedLayers);
                            Command.execute("select_layers", RoomId, selectedLayers, selectedLayers[0]);
                        }
                    }
				}
			}
		}
        /// <summary>
        /// The setter pushes the layer to the grid only when the value changes and both the edit
        /// area and its grid exist.
        /// </summary>
        private GMRLayer LayerPropertiesResource
        {
            get
            {
                return m_layerPropertiesResource;
            }
            set
            {
                if ( value != m_layerPropertiesResource )
                {
                    m_layerPropertiesResource = value;
                    if ( RoomEditArea != null && RoomEditArea.RoomGrid != null )
                    {
                        RoomEditArea.RoomGrid.BoundLayer = value;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike LayerPropertiesResource, this setter runs even for an unchanged value, so the
        /// grid is reassigned on every set.
        /// </summary>
        public GMRUILayer SelectedUILayer
        {
            get { return mSelectedUILayer; }
            set
            {
                // The value is kept for the getter and passed to the grid when there is one.
                mSelectedUILayer = value;
                if (RoomEditArea?.RoomGrid != null)
                    RoomEditArea.RoomGrid.SelectedUILayer = value;
            }
        }
        /// <summary>
        /// Exposes the play-sequence button observer through the observer interface only.
        /// </summary>
        public ISequenceIsPlayingObserver SequenceIsPlayingObserver
        {
            get
            {
                return m_playSequenceButtonObserver;
            }
        }

        /// <summary>
        /// this function wraps some extra functionality that gets triggered when you start editing a tilemap
        /// </summary>
        /// <param name="_tilemap"></param>
        /// <param name="_description"></param>
        /// <param name="_undoContext"></param>
        public static void StartTileMapUndoAction(TileMap _tilemap, string _description, object _undoContext = null)
        {
            // The id returned by StartUndoableAction is stored on the tilemap, so
            // EndTileMapUndoAction can close the same action later.
            _tilemap.UndoActionId = UndoManager.StartUndoableAction(_description, _tilemap, _undoContext);
        }


        /// <summary>
        /// This function wraps some extra functionality that gets triggered when you finish editing the tilemap
        /// </summary>
        /// <param name="_tilemap"></param>
        public static void EndTileMapUndoAction(TileMap _tilemap)
        {
            // Guid.Empty marks that no action is open. Resetting to it after ending makes a second
            // End call do nothing, so each Start should be followed by one End.
            if (_tilemap.UndoActionId != Guid.Empty)
            {
                UndoManager.EndUndoableAction(_tilemap.UndoActionId);
                _tilemap.UndoActionId = Guid.Empty;
            }
        }

        /// <summary>
        /// Only the active editor saves the shared window layouts, so they are written once however
        /// many rooms are open. Every editor that has a room adds its own Room element.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (ms_activeModule == this)
            {
                SaveRoomWindowLayout(-1);
                RoomTools.SaveRoomWindowLayout(-1);
            }

            // Builds Room (id = room name), then RoomCreationCode with the floating area info and
            // the DocumentWindow layout, then the edit area and EditorContainer children.
            // LoadProjectLayout reads back the id and EditorContainer, and RestoreLayout reads the
            // rest.
            if (m_room != null)
            {
                var roomNode = _xmlDoc.CreateElement("Room");
                roomNode.SetAttribute("id", m_room.name);

                //Save the room creation code chain
                if (m_creationCodeWindow != null && m_creationCodeChain != null)
                {
                    var codeNode = _xmlDoc.CreateElement("RoomCreationCode");
                    new User.UserPrefs.FloatingWorkspaceAreaInfo(m_creationCodeChain, "FloatingWorkspaceArea").SaveLayout(_xmlDoc, codeNode);
                    roomNode.AppendChild(codeNode);

                    // The window's node is attached under codeNode first, and then the chain
                    // layout is written into that node.
                    var windowNode = m_creationCodeWindow.CreateLayoutXml(_xmlDoc);
                    codeNode.AppendChild(windowNode);
                    DocumentWindow.WriteChainLayout(m_creationCodeWindow, _xmlDoc, windowNode);
                }

                RoomEditArea.SaveProjectLayout(_xmlDoc, roomNode);
                m_snappableContainer.SaveProjectLayout(_xmlDoc, roomNode, "EditorContainer");
                _layoutNode.AppendChild(roomNode);
            }
        }

        /// <summary>
        /// Reads the children written by SaveProjectLayout. Element names it does not know are
        /// ignored.
        /// </summary>
        private void RestoreLayout(XmlElement _node)
        {
            foreach (XmlNode childNode in _node.ChildNodes)
            {
                if ("RoomEditArea" == childNode.LocalName)
                {
                    RoomEditArea.RestoreLayout(childNode);
                }
                else if ("RoomCreationCode" == childNode.LocalName)
                {
                    foreach (XmlNode innerNode in childNode.ChildNodes)
                    {
                        // The chain is created before the saved floating area info is applied to
                        // it.
                        if ("FloatingWorkspaceArea" == innerNode.LocalName)
                        {
                            CreateRoomCreationCodeChain();
                            var fwaInfo = new User.UserPrefs.FloatingWorkspaceAreaInfo("FloatingWorkspaceArea");
                            fwaInfo.LoadLayout(innerNode);
                            m_creationCodeChain.RestoreFloatingWorkspaceAreaInfo(fwaInfo);
                        }

                        if ("DocumentWindow" == innerNode.LocalName)
                        {
                            // Only the first DocumentWindow entry that restores a window is used.
                            // Once a window exists, later entries are skipped.
                            if (m_creationCodeWindow == null)
                            {
                                CreateRoomCreationCodeChain();
                                var window = DocumentWindow.RestoreFromLayoutXml(innerNode);
                                if (window != null)
                                {
                                    InitialiseRoomCreationCodeWindow(window);
                                }
                            }
                        }
                    }

                    // When no window could be restored from the entry, the creation code is opened
                    // through the normal path instead.
                    if (m_creationCodeWindow == null)
                    {
                        OpenRoomCreationCode(null);
                    }
                }
            }
        }

        /// <summary>
        /// Does not open the room itself. It registers a callback that runs once the whole layout
        /// is restored; that callback finds the room by name in the workspace's room list tree and
        /// waits for that asset before applying the editor container layout. Returns false for
        /// non-element nodes, for elements not named Room and for an empty id.
        /// </summary>
        public bool LoadProjectLayout(XmlNode _layoutNode)
        {
            bool requiresGuiUpdate = false;

            var roomNode = _layoutNode as XmlElement;
            if (roomNode != null)
            {
                if (roomNode.LocalName == "Room")
                {
                    var resource = roomNode.GetAttribute("id");
                    if (resource != string.Empty)
                    {
                        GMRoom roomToLoad = null;
                        var workspaceTab = IDEPackage.WindowManager.CurrentWorkspace;
                        // The caller is told a GUI update is needed only when a current workspace
                        // exists. Without one, the callback below does not open the room.
                        requiresGuiUpdate = workspaceTab != null;
                        // The node and workspace are captured now because the callback runs after
                        // this method has returned.
                        var snappableNode = roomNode.SelectSingleNode("EditorContainer");
                        IDE.OnCompleteLayoutRestoreDo(OnLayoutLoaded);

                        void OnLayoutLoaded()
                        {
                            var roomTree = workspaceTab?.FindGadget<RoomListTree>();
                            roomTree?.FindAndOpenResource(resource);
                            if (!string.IsNullOrEmpty(resource))
                            {
                                snappableNode?.WaitForAssetToLoad(m_snappableContainer, resource);
                            }
                        }
                    }
                }
            }

            return requiresGuiUpdate;
        }

        /// <summary>
        /// Keeps the snappable container layout in memory, keyed by room name. The container writes
        /// under a throwaway Dummy root, and that root's first child is stored, replacing any
        /// earlier entry for the same name. Nothing is saved when there is no room or the container
        /// is missing or destroyed.
        /// </summary>
        private void SaveModuleLayout()
        {
            if ((m_room == null) || (m_snappableContainer == null) || m_snappableContainer.Destroyed)
            {
                return;
            }

            XmlDocument dummyDoc = new XmlDocument();
            XmlElement dummyNode = dummyDoc.CreateElement("Dummy");
            dummyDoc.AppendChild(dummyNode);
            m_snappableContainer.SaveProjectLayout(dummyDoc, dummyNode, "EditorContainer");

            XmlNodeList dummyList = dummyDoc.SelectNodes("Dummy");
            SnappableWidgetLayouts[m_room.name] = dummyList.Item(0).ChildNodes[0];
        }

        /// <summary>
        /// Returns true only when SaveModuleLayout stored a layout for this room's name and it was
        /// applied. False tells the caller that no saved layout exists.
        /// </summary>
        private bool LoadModuleLayout(GMRoom _room)
        {
            XmlNode layout = null;
            if ((_room != null) && (m_snappableContainer != null) &&
                    SnappableWidgetLayouts.TryGetValue(_room.name, out layout))
            {
                m_snappableContainer.LoadProjectLayout(layout);
                return true;
            }
            return false;
        }

        //  ---- Windows Creation / deletion ----

        /// <summary>
        /// Initialises windows and tools menus
        /// </summary>
        /// <param name="_room"></param>
        private void InitialiseWindows(GMRoom _room, bool _fromProjectLayout = false)
        {
            //Are we the first ones here?
            bool firstTimeInitialisation = ms_activeModule == null;

            // A new inspector is opened only when every open inspector is locked on some other
            // resource. Any unlocked inspector, or one locked on this room, is reused instead.
            if (!Inspector.InspectorManager.OpenInspectors.Any(_kvp => !_kvp.Key.Locked || _kvp.Value == _room))
            {
				Command.execute("open_inspector", new List<ResourceBase>() { _room }, false, default(eDockContainerType), 1);
            }

            // The focus handler is static and is subscribed only on first-time setup, so each
            // further editor does not register it again.
            if (firstTimeInitialisation)
            {
                WindowManager.OnFocusChange.DoEveryTime(RoomEditor_Focus);
            }

            // The windows created below are passed ms_activeModule, not this editor, so this call
            // runs before the saved layout is read.
            UpdateRoomWindows(this);

            if (firstTimeInitialisation)
            {
                // Saved module data restores the layers and creation order windows only when they
                // don't already exist, and the windows are then added together in one call.
                // Without saved data, a layers window is created with true instead.
                var layout = User.UserPrefs.ProjectLayout.RetrieveModuleData(GetType());
                if (layout != null)
                {
                    var windowsToAdd = new Dictionary<Window, XmlElement>();

                    XmlElement layer = layout.SelectSingleNode("Layers") as XmlElement;
                    if (layer != null)
                    {
                        if (ms_layerWindow == null)
                        {
                            CreateLayersWindow(ms_activeModule, false);
                            windowsToAdd.Add(ms_layerWindow, layer);
                        }
                    }

                    XmlElement creationOrder = layout.SelectSingleNode("InstanceCreationOrder") as XmlElement;
                    if (creationOrder != null)
                    {
                        if (ms_instanceCreationWindow == null)
                        {
                            CreateInstanceCreationOrderWindow(ms_activeModule, false, null, null);

                            // Creating the window may still leave it null, so it is added only if
                            // it exists.
                            if (ms_instanceCreationWindow != null)
                            { windowsToAdd.Add(ms_instanceCreationWindow, creationOrder); }
                        }
                    }

                    if (windowsToAdd.Count > 0)
                    {
                        ms_activeModule.AddWindows(windowsToAdd);
                    }
                    RoomUIMan?.RoomUIPanel?.LoadUIPanelLayout(layout);
                    UICanvasPreviewSettings.LoadFromXml(layout);
                }
                else if (ms_layerWindow == null)
                {
                    CreateLayersWindow(ms_activeModule, true);
                }
            }

            // Ensures a layers window exists after either branch, including for editors that
            // skipped first-time setup.
            if (ms_layerWindow == null)
            {
                CreateLayersWindow(ms_activeModule, true);
            }

            Inspector.InspectorManager.InspectSingle(_room);

        }

        /// <summary>
        /// The tab label follows the room name on each call. Shared windows and tools are retitled
        /// only for the active editor, because they show that editor's room.
        /// </summary>
        private void UpdateRoomName()
        {
            string roomName = m_room.name;

            RoomTab.Label = roomName;
            if (ms_activeModule == this)
            {
                if (ms_instanceCreationWindow != null)
                {
                    ms_instanceCreationWindow.WindowTitleBar.LocalisationArguments = new string[] { roomName };
                }
                if (ms_layerWindow != null)
                {
                    ms_layerWindow.WindowTitleBar.LocalisationArguments = new string[] { roomName };
                }
                RoomTools.UpdateRoomName(roomName);
            }
        }

        /// <summary>
        /// The room name is set from the new caption and then read back. If the stored name differs
        /// because the proposed name was refused or altered, the tab reverts to the old caption, so
        /// the label and the room name stay equal.
        /// </summary>
        private void RoomEditor_TabRenamed(string _newCaption, string _oldCaption)
        {
            if (RoomId != null)
            {
                RoomId.name = _newCaption;

                //If the resource name which is actually set differs from the proposed new name, revert the tab name
                if (RoomId.name != _newCaption)
                {
                    RoomTab.Label = _oldCaption;
                }
            }
        }

        /// <summary>
        /// Clicking the tab shows its room in the inspector.
        /// </summary>
        private void RoomTab_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (RoomId != null)
                Inspector.InspectorManager.InspectSingle(RoomId);
        }

        /// <summary>
        /// Finds the editor that owns the newly focused item. It tries the gadget's owner, then the
        /// owner of the window or of the window above its focus parent, and finally the owner of
        /// the workspace that contains the item. A found editor takes over the shared windows and
        /// gets its tab activated. If none is found, the windows are hidden when no room tab is
        /// active, or they pass to the first active editor when the current owner's tab is
        /// inactive.
        /// </summary>
        private static void RoomEditor_Focus(GUIBase _gadget, GUIBase _window)
        {
            RoomEditorModule moduleWithFocus = _gadget?.Owner as RoomEditorModule;
            if (moduleWithFocus == null)
            {
                // A window that has no owner but has a focus parent is replaced by that parent, or
                // by the window containing it, so child windows map back to their editor.
                if (_window != null && _window.Owner == null && _window.FocusParent != null)
                {
                    var parentWindow = _window.FocusParent;
                    _window = parentWindow as Window ?? parentWindow.GetParentWindow();
                }

                var windowOwner = _window?.Owner;
                moduleWithFocus = windowOwner as RoomEditorModule;
                if (windowOwner == null)
                {
                    // The first entry in OpenRooms is used only to reach a window manager that can
                    // search for the containing workspace.
                    var window1st = OpenRooms.First().Value;
                    var module1st = window1st.Key;
                    var tabGadget = module1st.IDEPackage.WindowManager.FindContainingWorkspace(_gadget ?? _window);
                    moduleWithFocus = tabGadget?.Owner as RoomEditorModule;
                }
            }

            if (moduleWithFocus != null)
            {
                HideRoomWindows(false);
                if (moduleWithFocus != ms_activeModule)
                {
                    UpdateRoomWindows(moduleWithFocus);
                }

                var tab = moduleWithFocus.RoomTab;
                if (tab?.TabControlGadget.ActiveTab != tab)
                {
                    tab.TabControlGadget.ActivateTab(tab);
                }

                // The undo context is chosen after input handling finishes. If the UI folder is
                // selected, or the focused gadget lies inside the editor's room UI panel, undo
                // goes to the room UI manager's context.
                WindowManager.OnPostInput.DoOnce(delegate
                {

                    bool uiFolderOrChild = IsUIFolderSelected;

                    if (!uiFolderOrChild)
                    {
                        var uiPanel = moduleWithFocus.RoomUIPanel;
                        if (uiPanel != null)
                        {
                            var checkGadget = _gadget;
                            // Walks up the parent chain from the focused gadget and stops on
                            // reaching the panel or running out of parents.
                            while (checkGadget != null && !uiFolderOrChild)
                            {
                                if (checkGadget == uiPanel)
                                { uiFolderOrChild = true; }
                                else
                                {
                                    checkGadget = checkGadget.parent;
                                }
                            }
                        }
                    }

                    if (uiFolderOrChild)
                    {
                        UndoManager.SetContext(RoomUIMan.UndoContextObject);
                    }

                });
            }
            else
            {
                var activeTabs = OpenRooms
                    .Where(_module => { var tab = _module.Value.Value; return tab.TabControlGadget.ActiveTab == tab; })
                    .Select(_module => _module.Value.Value);

                // When no room tab is active anywhere, HideRoomWindows is called with true.
                // Otherwise ownership may first move to the first active editor, and then the call
                // uses false.
                if (activeTabs.Count() == 0)
                {
                    HideRoomWindows(true);
                }
                else
                {
                    if (!activeTabs.Contains(ms_activeModule.RoomTab))
                    {
                        UpdateRoomWindows(activeTabs.First().Owner as RoomEditorModule);
                    }
                    HideRoomWindows(false);
                }
            }
        }

        /// <summary>
        /// Finds the layers_view gadget in the shared layers window and opens its inspector. When
        /// the gadget is not found, nothing happens.
        /// </summary>
        [PluginFunction(OpenLayerPropertiesWindow)]
        public void OpenLayerProperties()
        {
            RoomEditor_LayerView layer_view = ms_layerWindow.FindGadget<RoomEditor_LayerView>("layers_view", true);
            layer_view?.OpenInspector();
        }
    }
}
