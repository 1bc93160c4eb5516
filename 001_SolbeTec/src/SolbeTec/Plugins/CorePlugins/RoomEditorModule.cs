/*
 * Edits one room resource per instance inside an IDE tab, while a set of shared static windows
 * (layers, layer properties, room properties, instance creation order) is bound to whichever
 * instance is currently active. OpenRooms maps each room id to its module and tab. ms_activeModule
 * records which instance the shared windows show. UpdateRoomWindows rebinds those windows, and the
 * focus handler calls it as the user moves between room tabs. Initialise opens an editor from a
 * saved layout, a bookmark or a list of room ids; it then calls InitRoomEditor and sets RoomId,
 * which starts watching the room and binds the edit area. Closing a tab removes its entry, and
 * closing the last room saves and closes the shared windows. The remaining public methods are IDE
 * commands and shortcuts, plus helpers that add, duplicate and name layers inside undo actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Reflection;
using SolbeTec.Plugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Layout;
using SolbeTec.Utils.SearchReplace;

namespace SolbeTec.Plugins.CorePlugins
{
  /// <summary>
  /// Room editor
  /// </summary>
  [ModuleName("Room Editor", "The Room editor")]
  public class RoomEditorModule : IModule, IResourceEditor, IDisposable
  {
    #region Static Methods
    /// <summary>
    /// Start an undoable action which includes every change to this tile map
    /// </summary>
    public static void StartTileMapUndoAction(TileMap _tilemap, string _description, object _undoContext = null)
    {
      // Stores the id returned by UndoManager on the tile map itself, so that EndTileMapUndoAction
      // can close the same action later. Each call should be paired with a later
      // EndTileMapUndoAction on the same tile map.
      _tilemap.UndoActionId = UndoManager.StartUndoableAction(_description, _tilemap, _undoContext);
    }

    /// <summary>
    /// Finish a start tilemap undo action
    /// </summary>
    public static void EndTileMapUndoAction(TileMap _tilemap)
    {
      // Guid.Empty means no action is open. Calling End without a matching Start, or calling it
      // twice, therefore does nothing, and resetting the id afterwards keeps a second call from
      // ending the action again.
      if (_tilemap.UndoActionId != Guid.Empty)
      {
        UndoManager.EndUndoableAction(_tilemap.UndoActionId);
        _tilemap.UndoActionId = Guid.Empty;
      }
    }
    #endregion

    #region Constructor
    /// <summary>
    /// The constructor does no work. All setup happens in Initialise, which receives the
    /// ModulePackage and its launch parameters.
    /// </summary>
    public RoomEditorModule()
    { }
    #endregion

    #region Commands
    // live functions
    public const string CloseEditor = "close_room_editor";
    /// <summary>
    /// These command names are passed to Command.execute and execute_object elsewhere in this
    /// class, and several match the Function attribute names declared below. Renaming one side
    /// breaks the routing unless the other side is renamed too.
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
    #endregion

    #region Static events
    /// <summary>
    /// An event raised when the settings for this module was changed. Arg is the settings object cast as an <see cref="RoomEditorSettings"/>.
    /// </summary>
    public static WeakEvent<OnRoomEditorSettingsChanged> OnSettingsChanged;

    /// <summary>
    /// Raised from the preferences handler in PluginInitialised only when a changed key contains
    /// the grid settings path; the argument is RoomEditorSettings.GridDisplaySettings.
    /// </summary>
    public static WeakEvent<OnRoomEditorGridSettingsChanged> OnGridSettingsChanged;
    #endregion

    #region Static Variables
    /// <summary>
    /// A list of rooms currently opened in the room editor
    /// </summary>
    private static Dictionary<IdReference, KeyValuePair<RoomEditorModule, TabItem>> OpenRooms = new Dictionary<IdReference, KeyValuePair<RoomEditorModule, TabItem>>();

    /// <summary>
    /// The instance whose room the shared static windows are bound to. Only UpdateRoomWindows
    /// assigns it, and RemoveOpenRoom sets it back to null when the last room closes.
    /// </summary>
    private static RoomEditorModule ms_activeModule = null;

    /// <summary>
    /// The context menu for layer nodes.
    /// </summary>
    private static ContextMenu ms_layerNodeMenu = null;

    /// <summary>
    /// True while the shared windows are shown. HideRoomWindows flips it, and new docked windows
    /// read it through RoomEditorWindowsActive to decide whether they start visible.
    /// </summary>
    private static bool ms_windowsActive;
    /// <summary>
    /// Each of the four shared windows exists at most once for all editor instances. Each one's
    /// OnDestroyed handler nulls its field, so the matching Open command creates it again on
    /// demand.
    /// </summary>
    private static Window ms_layerWindow;
    private static Window ms_layerPropertiesWindow;
    private static Window ms_roomPropertiesWindow;
    private static Window ms_instanceCreationWindow;

    /// <summary>
    /// A copy of the gadgets dragged onto the room, held while the create-layer confirmation dialog
    /// is open. The dialog callback empties it and sets it back to null.
    /// </summary>
    private static List<GUIBase> ms_pendingDraggedGadgets;

    /// <summary>
    /// The room editor local settings. Should be set on plugin init and any time the settings change.
    /// </summary>
    public static RoomEditorSettings RoomEditorSettings { get; private set; }
    #endregion

    // Variables
    public HashSet<IdReference> CollapsedLayers = new HashSet<IdReference>();

    /// <summary>
    /// Backing field for RoomTab, whose setter moves the rename handler between tabs.
    /// </summary>
    private TabItem m_roomTab;
    /// <summary>
    /// Overlay gadget linking the edit area to the creation code window. It is created at most once
    /// per instance, by CreateRoomCreationCodeChain.
    /// </summary>
    private RoomEditor_OverlayGadget m_creationCodeLink;
    /// <summary>
    /// The floating chain area that hosts the creation code window. Its OnDestroyed handler resets
    /// this field.
    /// </summary>
    private FloatingWorkspaceArea m_creationCodeChain;
    /// <summary>
    /// The room creation code window. It is nulled in OnCloseBegin, so the next
    /// OpenRoomCreationCode call builds a fresh one.
    /// </summary>
    private DocumentWindow m_creationCodeWindow;
    /// <summary>
    /// Wall-clock time of the last play-animation toggle. Tick subtracts it from the current time
    /// to produce PlayAnimation_ElapsedTime.
    /// </summary>
    private DateTime m_playanimation_starttime;
    /// <summary>
    /// Only the write-only ActionConfirmDialog setter assigns it, and that setter closes the
    /// previous dialog before replacing it.
    /// </summary>
    private ConfirmDialog m_actionconfirmdialog;
    /// <summary>
    /// Backing field for RoomId. Initialise writes it directly, which skips the watcher and
    /// rebinding logic in the setter.
    /// </summary>
    private IdReference m_roomResource;
    /// <summary>
    /// Backing field for LayerPropertiesResource, the layer shown in the layer properties window.
    /// </summary>
    private GMRLayer m_layerPropertiesResource;
    private bool disposed;

    /// <summary>
    /// Forwards to RoomEditArea, so it is only valid after InitRoomEditor has found the edit area
    /// gadget.
    /// </summary>
    public bool AllowAnyLayerSelect
    {
      get { return RoomEditArea.AllowAnyLayerSelect; }
    }

    public IReadOnlyList<IdReference> GetResourceIds()
    {
      // Always a one-element array; the element is null while no room is bound.
      return new[] { RoomResource?.id };
    }

    public string OpenCommand
    {
      // The command that opens this editor. Initialise reuses it to open extra rooms, and
      // InitRoomEditor registers it for layout saving and bookmarks.
      get { return "open_room_editor"; }
    }

    #region Properties
    public ModulePackage IDEPackage { get; private set; }

    public ModulePackage Package
    {
      get { return IDEPackage; }
    }

    public TabItem RoomTab
    {
      get { return m_roomTab; }
      private set
      {
        // Moves the rename handler from the old tab's label gadget to the new one, so only the
        // current tab's label edits rename the room. Assigning the same tab again changes nothing.
        if (m_roomTab != value)
        {
          if (m_roomTab != null && m_roomTab.LabelGadget != null)
          {
            m_roomTab.LabelGadget.OnEditComplete -= RoomEditor_TabRenamed;
          }
          m_roomTab = value;
          if (m_roomTab != null && m_roomTab.LabelGadget != null)
          {
            m_roomTab.LabelGadget.OnEditComplete += RoomEditor_TabRenamed;
          }
        }
      }
    }

    public static bool RoomEditorWindowsActive
    {
      get { return ms_windowsActive; }
    }

    public RoomEditor_Room RoomEditArea { get; private set; }

    public RoomEditor_Tools RoomTools { get; private set; }

    public DocumentWindow RoomCreationCodeWindow
    {
      get { return m_creationCodeWindow; }
    }

    public WeakEvent<EmptyCallback> OnBeginAnimation { get; set; }

    public WeakEvent<EmptyCallback> OnStopAnimation { get; set; }

    public bool PlayAnimation { get; protected set; }

    public TimeSpan PlayAnimation_ElapsedTime { get; protected set; }

    public float AnimationHead { get; protected set; }

    public ConfirmDialog ActionConfirmDialog
    {
      set
      {
        if (m_actionconfirmdialog != null)
        {
          m_actionconfirmdialog.Close();
        }
        m_actionconfirmdialog = value;
      }
    }

    public GMRoom RoomResource
    {
      get { return RoomId?.resource as GMRoom; }
    }

    public IdReference RoomId
    {
      get { return m_roomResource; }
      private set
      {
        // On an actual change, the setter stops watching the old room for changes and deletion,
        // then watches the new one. Assigning null, as Dispose does, only unhooks.
        if (value != m_roomResource)
        {
          if (m_roomResource != null)
          {
            // unwatch previous room
            m_roomResource.resource.StopWatchingForChange(RoomChanged);
            m_roomResource.resource.OnDeleted -= RoomDeleted;
          }

          m_roomResource = value;

          if (m_roomResource != null)
          {
            // watch new room
            m_roomResource.resource.StartWatchingForChange(RoomChanged);
            m_roomResource.resource.OnDeleted += RoomDeleted;
          }

          // update gadgets
          if (ms_activeModule == this)
          {
            // The shared windows are rebound only while this instance is active. Otherwise they
            // keep showing the other room until focus arrives here.
            UpdateRoomWindows(ms_activeModule);
          }

          // update the editor area
          if (RoomEditArea != null)
          {
            // Unbinding before binding means the edit area is never attached to two rooms at once.
            // The grid is rebound the same way and then reported to the edit area.
            RoomEditArea.UnbindModelObject();
            RoomEditArea.BindModelObject(RoomResource);

            RoomEditor_Grid grid = RoomEditArea.RoomGrid;
            if (grid != null)
            {
              grid.UnbindModelObject();
              grid.BindModelObject(RoomResource);
              RoomEditArea.RoomGridChanged(grid);
            }
          }

          // update room name
          if (RoomResource != null)
          {
            // UpdateRoomName dereferences the room, so it is skipped when the new id does not
            // resolve to a GMRoom.
            UpdateRoomName();
          }

          // reset layer properties
          LayerPropertiesResource = null;

          // automatically  select top layer
          if (RoomResource != null && RoomResource.layers?.Count > 0)
          {
            // Selects the first entry of the room's top-level layer list. LayersSelectedInView
            // sets the edit-area selection and the layer properties target, and the select_layers
            // command updates the other views.
            ResourceList<GMRLayer> selectedLayers = new ResourceList<GMRLayer>() { RoomResource.layers[0] };
            LayersSelectedInView(selectedLayers);
            Command.execute("select_layers", RoomResource, selectedLayers, selectedLayers[0]);
          }
        }
      }
    }

    private GMRLayer LayerPropertiesResource
    {
      get { return m_layerPropertiesResource; }
      set
      {
        // Same watch/unwatch pattern as RoomId. The grid's BoundLayer follows the new value, so
        // grid settings apply to the layer being edited.
        if (value != m_layerPropertiesResource)
        {
          // unwatch last layer
          if (m_layerPropertiesResource != null)
          {
            m_layerPropertiesResource.StopWatchingForChange(LayerChanged);
          }

          m_layerPropertiesResource = value;

          // watch new layer
          if (m_layerPropertiesResource != null)
          {
            m_layerPropertiesResource.StartWatchingForChange(LayerChanged);
          }

          // update gadgets
          if (ms_activeModule == this)
          {
            // Only the active instance owns the shared layer properties window, so an inactive
            // editor changes just its own field.
            UpdateLayerPropertiesWindow(this);
          }

          // update the grid
          if (RoomEditArea != null && RoomEditArea.RoomGrid != null)
          {
            RoomEditArea.RoomGrid.BoundLayer = value;
          }
        }
      }
    }
    #endregion

    #region Callbacks

    /// <summary>
    /// Registered in InitRoomEditor as this editor's save callback. When this instance is active,
    /// it also writes the shared window layout and the tool layout as module data. It then appends
    /// a Room element whose id attribute holds the room name, which LoadProjectLayout later matches
    /// by name.
    /// </summary>
    private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
      if (ms_activeModule == this)
      {
        SaveRoomWindowLayout();
        RoomTools.SaveRoomWindowLayout();
      }

      if (m_roomResource != null)
      {
        XmlElement roomNode = _xmlDoc.CreateElement("Room");
        roomNode.SetAttribute("id", m_roomResource.name);

        // The creation code section is written only when both the window and its chain exist. It
        // holds the chain's FloatingWorkspaceArea layout followed by the document window's own
        // layout and chain.
        if (m_creationCodeWindow != null && m_creationCodeChain != null)
        {
          XmlElement creationCode = _xmlDoc.CreateElement("RoomCreationCode");

          FloatingWorkspaceAreaInfo info = new FloatingWorkspaceAreaInfo(m_creationCodeChain, "FloatingWorkspaceArea");
          info.SaveLayout(_xmlDoc, creationCode);

          roomNode.AppendChild(creationCode);

          XmlElement node = m_creationCodeWindow.CreateLayoutXml(_xmlDoc);
          creationCode.AppendChild(node);
          DocumentWindow.WriteChainLayout(m_creationCodeWindow, _xmlDoc, node);
        }

        // The edit area appends its own child element, which RestoreLayout reads back under the
        // name RoomEditArea.
        RoomEditArea.SaveProjectLayout(_xmlDoc, roomNode);

        _layoutNode.AppendChild(roomNode);
      }
    }

    /// <summary>
    /// Replays the Room element written by SaveProjectLayout: edit area state first, then the
    /// creation code window when that section exists.
    /// </summary>
    private void RestoreLayout(XmlElement _node)
    {
      foreach (XmlNode node in _node.ChildNodes)
      {
        if ("RoomEditArea" == node.LocalName)
        {
          RoomEditArea.RestoreLayout(node);
        }
        else if ("RoomCreationCode" == node.LocalName)
        {
          // Before any window is restored, the room's creation code file reference is brought up
          // to date.
          if (InitialiseRoomCreationCode())
          {
            foreach (XmlNode childnode in node.ChildNodes)
            {
              if ("FloatingWorkspaceArea" == childnode.LocalName)
              {
                // Each FloatingWorkspaceArea element builds a new chain area, carrying over the
                // previous chain's content, and then applies the saved position.
                CreateRoomCreationCodeChain();
                FloatingWorkspaceAreaInfo info = new FloatingWorkspaceAreaInfo("FloatingWorkspaceArea");
                info.LoadLayout(childnode);
                m_creationCodeChain.RestoreFloatingWorkspaceAreaInfo(info);
              }

              // Only the first saved DocumentWindow is restored; after that m_creationCodeWindow
              // is set and later entries are skipped.
              if ("DocumentWindow" == childnode.LocalName && m_creationCodeWindow == null)
              {
                CreateRoomCreationCodeChain();
                DocumentWindow window = DocumentWindow.RestoreFromLayoutXml(childnode);
                if (window != null)
                {
                  InitialiseRoomCreationCodeWindow(window);
                }
              }
            }

            // If the saved section held no restorable window, a new creation code window is opened
            // at its default position.
            if (m_creationCodeWindow == null)
            {
              OpenRoomCreationCode();
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns true when the node is a Room element with a non-empty id and there is a current
    /// workspace tab. The room lookup and editor setup are deferred until the IDE raises
    /// OnCompleteLayoutRestore, and Initialise deactivates the module when this returns false.
    /// </summary>
    public bool LoadProjectLayout(XmlNode _layoutNode)
    {
      XmlElement roomNode = _layoutNode as XmlElement;
      if (roomNode != null)
      {
        if (roomNode.LocalName == "Room")
        {
          //get name of the room
          string resource = roomNode.GetAttribute("id");

          if (resource != string.Empty)
          {
            IdReference id = null;
            // The workspace tab is captured now, and the deferred restore builds the editor inside
            // it.
            TabItem workspaceTab = IDEPackage.WindowManager.CurrentWorkspace;

            Action onCompleteRestore = null;
            // Unsubscribes itself first, so it runs only once. It then finds the first room in the
            // current project whose name equals the saved attribute. When none matches, it closes
            // the captured tab and deactivates this module.
            onCompleteRestore = () =>
            {
              IDE.OnCompleteLayoutRestore.RemoveThis();

              if (null == id)
              {
                GMProject project = ProjectInfo.Current;
                id = project?.GetResourcesByType<GMRoom>()?.Find(x => x.name == resource)?.id;
              }

              if (null == id)
              {
                if (workspaceTab != null)
                {
                  workspaceTab.TabControlGadget.CloseTab(workspaceTab);
                }

                PluginManager.DeactivatePlugin(GetType(), this);
                return;
              }

              // Initialize room
              InitRoomEditor(workspaceTab, id);

              // Check room resource existence.
              bool destroyed = RoomTab.Destroyed;
              // RoomId is bound only if the tab survived InitRoomEditor. A destroyed tab, or an id
              // that does not resolve to a room, takes the cleanup path below.
              if (!destroyed)
              {
                RoomId = id;
              }

              // Cleanup path: the tab is closed if still alive, the entry that InitRoomEditor
              // added to OpenRooms is removed, and the module is deactivated.
              if (RoomResource == null || destroyed)
              {
                if (!destroyed)
                {
                  RoomTab.TabControlGadget.CloseTab(RoomTab);
                }

                RemoveOpenRoom(this, id);
                PluginManager.DeactivatePlugin(GetType(), this);
                return;
              }

              // Restore room editor's layout.
              RestoreLayout(roomNode);
              // Clearing the delegate marks the restore as done, so onProjectClosed does not try
              // to detach it again.
              onCompleteRestore = null;
            };

            Action onProjectClosed = null;
            // If the project closes before the layout restore completes, the pending restore is
            // detached and never runs. Either way, this handler removes itself.
            onProjectClosed = () =>
            {
              IDE.OnProjectClosed.RemoveThis();

              if (onCompleteRestore != null)
              {
                IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                onCompleteRestore = null;
              }
            };

            IDE.OnCompleteLayoutRestore += onCompleteRestore;
            IDE.OnProjectClosed += onProjectClosed;

            return workspaceTab != null;
          }
        }
      }

      return false;
    }

    // create window gadgets
    private void InitialiseWindows()
    {
      // init is true only when no editor is active, which means the first room is opening or every
      // earlier one has been closed. The focus handler is hooked only then and unhooked in
      // RemoveOpenRoom when the last room closes.
      bool init = ms_activeModule == null;
      if (init)
      {
        // focus changed delegate
        WindowManager.OnFocusChange += RoomEditor_Focus;
      }

      // Makes this instance active before the shared windows are created, so the Create calls
      // below bind to it through ms_activeModule.
      UpdateRoomWindows(this);

      // initialise new windows
      if (init)
      {
        // open layout to restore windows
        XmlElement roomNode = ProjectLayout.RetrieveModuleData(GetType());
        // With saved module data, only the windows listed there are created, without default
        // docking, and they are placed together by AddWindows using their saved XML. Without saved
        // data, the layers, layer properties and room properties windows are docked by default;
        // the instance creation order window is not.
        if (roomNode != null)
        {
          Dictionary<Window, XmlElement> windows = new Dictionary<Window, XmlElement>();

          XmlElement layout = roomNode.SelectSingleNode("Layers") as XmlElement;
          if (layout != null && ms_layerWindow == null)
          {
            CreateLayersWindow(ms_activeModule, false);
            windows.Add(ms_layerWindow, layout);
          }

          layout = roomNode.SelectSingleNode("LayerProperties") as XmlElement;
          if (layout != null && ms_layerPropertiesWindow == null)
          {
            CreateLayerPropertiesWindow(ms_activeModule, false);
            windows.Add(ms_layerPropertiesWindow, layout);
          }

          layout = roomNode.SelectSingleNode("RoomProperties") as XmlElement;
          if (layout != null && ms_roomPropertiesWindow == null)
          {
            CreateRoomPropertiesWindow(ms_activeModule, false);
            windows.Add(ms_roomPropertiesWindow, layout);
          }

          layout = roomNode.SelectSingleNode("InstanceCreationOrder") as XmlElement;
          if (layout != null && ms_instanceCreationWindow == null)
          {
            CreateInstanceCreationOrderWindow(ms_activeModule, false);
            windows.Add(ms_instanceCreationWindow, layout);
          }

          // AddWindows is called once for the whole set, so saved dock proportions are restored
          // together across all the windows.
          if (windows.Count > 0)
          {
            // add the windows
            ms_activeModule.AddWindows(windows);
          }
        }
        else
        {
          if (ms_layerWindow == null)
          {
            CreateLayersWindow(ms_activeModule);
          }

          if (ms_layerPropertiesWindow == null)
          {
            CreateLayerPropertiesWindow(ms_activeModule);
          }

          // open the room properties window by default
          if (ms_roomPropertiesWindow == null)
          {
            CreateRoomPropertiesWindow(ms_activeModule);
          }
        }
      }
    }

    /// <summary>
    /// Requires m_roomResource to be set. The tab label always follows the room name, while the
    /// shared window titles change only when this instance is the active one.
    /// </summary>
    private void UpdateRoomName()
    {
      // update room tab
      string roomName = m_roomResource.name;
      RoomTab.Label = roomName;

      // update window names
      if (ms_activeModule == this)
      {
        if (ms_instanceCreationWindow != null)
        {
          ms_instanceCreationWindow.WindowTitleBar.LocalisationArguments = new[] { roomName };
        }

        if (ms_roomPropertiesWindow != null)
        {
          ms_roomPropertiesWindow.WindowTitleBar.LocalisationArguments = new[] { roomName };
        }

        // layer properties shows both room and layer
        if (ms_layerPropertiesWindow != null)
        {
          // The layer properties title takes two arguments, room name then layer name, with an
          // empty layer name when no layer is shown.
          ms_layerPropertiesWindow.WindowTitleBar.LocalisationArguments = new[]
          {
            roomName,
            m_layerPropertiesResource != null ? ms_activeModule.m_layerPropertiesResource.name : ""
          };
        }

        if (ms_layerWindow != null)
        {
          ms_layerWindow.WindowTitleBar.LocalisationArguments = new[] { roomName };
        }

        // Tool windows also show the room name, so they are told about the rename too.
        RoomTools.UpdateRoomName(roomName);
      }
    }

    /// <summary>
    /// Handles an in-place edit of the tab label. After assigning the new caption to the room's
    /// name, it reads the name back; if the room kept a different name, the label reverts to the
    /// old caption.
    /// </summary>
    private void RoomEditor_TabRenamed(string _newCaption, string _oldCaption)
    {
      if (RoomResource != null)
      {
        // set the name
        RoomResource.name = _newCaption;
        if (RoomResource.name != _newCaption)
        {
          // change again if no longer matches 
          RoomTab.Label = _oldCaption;
        }
      }
    }

    // static code for window management
    private static void RoomEditor_Focus(GUIBase _gadget, GUIBase _window)
    {
      // get editor focus was given to
      RoomEditorModule focusModule = (_gadget?.Owner as RoomEditorModule);
      // Finds the editor that should own focus. It tries the focused gadget's owner first, then
      // the window's owner; for a window without an owner, it walks up to its focus parent or that
      // parent's window. As a last resort it takes the owner of the workspace tab that contains
      // the gadget.
      if (focusModule == null)
      {
        if (_window != null && _window.Owner == null)
        {
          // focus parent has the owner
          if (_window.FocusParent != null)
          {
            GUIBase focusParent = _window.FocusParent;
            // The focus parent is used directly when it is a Window; otherwise the window that
            // contains it is used.
            _window = focusParent as Window ?? focusParent.GetParentWindow();
          }
        }

        object windowOwner = _window?.Owner;
        focusModule = windowOwner as RoomEditorModule;
        // OpenRooms.First() is used only to reach a WindowManager. The handler is hooked only
        // while at least one room is open.
        if (windowOwner == null)
        {
          // give focus to the first tab
          TabItem workspace = OpenRooms.First().Value.Key.IDEPackage.WindowManager.FindContainingWorkspace(_gadget ?? _window);
          focusModule = workspace?.Owner as RoomEditorModule;
        }
      }

      // active module is the same or alternative found
      if (focusModule != null)
      {
        // always hide windows first
        // no need to change windows if none are active
        HideRoomWindows(false);

        // change if module is different
        if (focusModule != ms_activeModule)
        {
          UpdateRoomWindows(focusModule);
        }

        // always check these tabs regardless of active module change
        // if clicking from module tab to module tab, the room windows would not be displayed
        TabItem roomTab = focusModule.RoomTab;
        // The room tab is activated even when the module did not change. Without this, clicking
        // from one module's tab to another would leave the room windows hidden.
        if (roomTab?.TabControlGadget.ActiveTab != roomTab)
        {
          // show the tab
          roomTab.TabControlGadget.ActivateTab(roomTab);
        }
      }
      else
      {
        // rooms have been selected in other editors
        IEnumerable<TabItem> visibleTabs = OpenRooms.Where(_module => _module.Value.Value.TabControlGadget.ActiveTab == _module.Value.Value).Select(_module => _module.Value.Value);
        // Focus went somewhere that no room owns. The code collects every room tab that is the
        // active tab of its tab control. If none is visible, the shared windows are hidden.
        // Otherwise they are rebound to the first visible room, when the active module's tab is
        // not visible, and then shown.
        if (visibleTabs.Count() == 0)
        {
          // hide if no other editors are visible
          HideRoomWindows(true);
        }
        else
        {
          // not currently bound module
          if (!visibleTabs.Contains(ms_activeModule.RoomTab))
          {
            // at least one room shown among modules ordered by the current workspaces
            UpdateRoomWindows((visibleTabs.First().Owner) as RoomEditorModule);
          }

          // need to hide room windows at least once to check the docktab
          HideRoomWindows(false);
        }
      }
    }

    /// <summary>
    /// Bind the module to the windows
    /// </summary>
    private static void UpdateRoomWindows(RoomEditorModule _bindModule)
    {
      // Switches the shared windows to a new module. The previous module is passed to the layers
      // window so its collapsed layer state can be saved before the rebind. Finally the focus
      // handler runs again with the current active gadget and window. Because ms_activeModule is
      // already updated, a nested call that resolves to the same module does not rebind again.
      RoomEditorModule previousModule = ms_activeModule;
      ms_activeModule = _bindModule;

      // active module changed
      if (_bindModule != null)
      {
        // update ui
        if (_bindModule.RoomTools != null)
        {
          _bindModule.RoomTools.RoomFocused();
          _bindModule.RoomTools.UpdateRoomName(_bindModule.RoomResource != null ? _bindModule.RoomResource.name : "");
        }

        // update room properties
        UpdateRoomPropertiesWindow(_bindModule);

        // update layer properties
        UpdateLayerPropertiesWindow(_bindModule);

        // update layers
        UpdateLayersWindow(_bindModule, previousModule);

        // update instance creation order
        UpdateInstanceCreationOrderWindow(_bindModule);

        // update the context menu
        if (ms_layerNodeMenu != null)
        {
          // The layer node context menu is shared by all editors, so its owner is moved to the
          // newly bound module's window manager.
          _bindModule.IDEPackage.WindowManager.SetOwner(ms_layerNodeMenu);
        }

        // update window layouts
        RoomEditor_Focus(ms_activeModule.IDEPackage.WindowManager.ActiveGadget, ms_activeModule.IDEPackage.WindowManager.ActiveWindow);
      }
    }

    /// <summary>
    /// Collects whichever shared windows currently exist, then appends the tool windows of the
    /// active module. It dereferences ms_activeModule, so it must not be called while that field is
    /// null.
    /// </summary>
    private static List<Window> GetRoomWindows()
    {
      // return a list of the room editor windows
      List<Window> gadgets = new List<Window>();

      if (ms_roomPropertiesWindow != null)
        gadgets.Add(ms_roomPropertiesWindow);

      if (ms_instanceCreationWindow != null)
        gadgets.Add(ms_instanceCreationWindow);

      if (ms_layerPropertiesWindow != null)
        gadgets.Add(ms_layerPropertiesWindow);

      if (ms_layerWindow != null)
        gadgets.Add(ms_layerWindow);

      // retrieve tool windows
      if (ms_activeModule.RoomTools != null)
        ms_activeModule.RoomTools.GetWindows(gadgets);

      return gadgets;
    }

    /// <summary>
    /// A true argument hides the windows and a false argument shows them. Work happens only when
    /// the request differs from the current state. Example: with windows active, Hide(true)
    /// proceeds and sets ms_windowsActive to false; a second Hide(true) sees true != false and does
    /// nothing.
    /// </summary>
    private static void HideRoomWindows(bool _hide)
    {
      if (_hide == ms_windowsActive)
      {
        ms_windowsActive = !_hide;

        if (ms_activeModule != null)
        {
          // retrieve window list
          List<Window> rmWindows = GetRoomWindows();

          // change window layout in ide
          IWindowInterface manager = ms_activeModule.IDEPackage.WindowManager;

          // store windows to bring into view later, separated by each container (to revert changes if necessary)
          Dictionary<IDockContainer, int[]> showWindows = new Dictionary<IDockContainer, int[]>();

          // Floating windows are simply disabled or re-enabled. Docked windows are reactivated
          // when showing; when hiding, they are counted per dock so that whole dock tabs can be
          // switched away.
          foreach (Window window in rmWindows)
          {
            // floating windows have no active docktab detection, toggle disable render instead
            if (!window.Docked)
            {
              window.RequestDisabled = _hide;
            }
            else if (!_hide)
            {
              // restore visible window
              manager.ActivateDockedWindow(window);
            }
            else
            {
              // find the dock first
              int tabIndex, dockIndex, panelIndex;
              IDockContainer dockContainer = manager.FindContainingDock(window, out tabIndex, out dockIndex, out panelIndex);
              if (dockContainer != null)
              {
                int[] tabItemCount;
                // Array slot 0 counts all editor windows in this dock, and slot t+1 counts those
                // in dock tab t. Example: a dock with 3 tabs and one editor window in tab 1 gives
                // [1,0,1,0].
                if (!showWindows.TryGetValue(dockContainer, out tabItemCount))
                {
                  //dockcontainer tab counts based on active index (docktab index +1)
                  tabItemCount = new int[dockContainer.GetTabCount() + 1];
                  showWindows[dockContainer] = tabItemCount;
                }

                // number of windows to make sure won't be hidden
                tabItemCount[0]++;
                // tabIndex is the tab index reported by FindContainingDock for this window.
                tabItemCount[tabIndex + 1]++;
              }
            }
          }

          // attempt to activate window layout
          foreach (KeyValuePair<IDockContainer, int[]> pair in showWindows)
          {
            if (pair.Value != null)
            {
              int count = pair.Value[0];
              if (count > 0 && pair.Key.GetDockedCount(-1) > count)
              {
                // there's windows that will be hidden without changing any tab

                // get active tab
                int activetab = pair.Key.GetActiveTab();
                // Acts only on docks that also hold other windows, whose GetDockedCount(-1)
                // exceeds the editor window count. The code reads how many editor windows sit in
                // the currently active tab.
                int activeTabRm = pair.Value[activetab + 1];
                // When the active tab holds no more docked windows than editor windows, it would
                // be left showing nothing of its own, so another tab is looked for.
                if (activeTabRm > 0 && pair.Key.GetDockedCount(activetab) <= activeTabRm)
                {
                  // if active tab does not have all the windows, active tab will change anyway ... pick a new tab

                  for (int i = 1; i < pair.Value.Length; ++i)
                  {
                    // subtract 1 to final index
                    int tabIndex = i - 1;
                    // Every other tab that has docked windows beyond the editor ones is activated
                    // in turn, so the last such tab in index order ends up active.
                    if (tabIndex != activetab)
                    {
                      // don't worry about active tab with no items
                      int dockedCount = pair.Key.GetDockedCount(tabIndex);
                      if (dockedCount > 0)
                      {
                        // no room for improvement ... switch tabs
                        if (dockedCount > pair.Value[i])
                        {
                          pair.Key.ActivateTab(tabIndex);
                        }
                      }
                    }
                  }

                  // else, the active one already has all the windows ... do nothing
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Rebuilds the two title arguments, room name then layer name, from the active module. An
    /// empty string stands in when either is missing.
    /// </summary>
    private static void UpdateLayerPropertiesWindowTitle()
    {
      if (ms_activeModule != null && ms_layerPropertiesWindow != null)
      {
        string roomName = ms_activeModule.RoomResource != null ? ms_activeModule.RoomResource.name : "";
        string layerName = ms_activeModule.LayerPropertiesResource != null ? ms_activeModule.LayerPropertiesResource.name : "";
        ms_layerPropertiesWindow.WindowTitleBar.LocalisationArguments = new[] { roomName, layerName };
      }
    }

    /// <summary>
    /// Writes one element per existing shared window under a fresh RoomEditor root and stores it as
    /// module data for this type. InitialiseWindows reads it back using the same element names:
    /// Layers, LayerProperties, RoomProperties, InstanceCreationOrder.
    /// </summary>
    private static void SaveRoomWindowLayout(int _defaultDesktop = -1)
    {
      XmlDocument doc = new XmlDocument();
      XmlElement append = doc.CreateElement("RoomEditor");
      doc.AppendChild(append);

      if (ms_layerPropertiesWindow != null)
      {
        SaveRoomWindowLayout(doc, append, _defaultDesktop, ms_layerPropertiesWindow, "LayerProperties");
      }

      if (ms_layerWindow != null)
      {
        SaveRoomWindowLayout(doc, append, _defaultDesktop, ms_layerWindow, "Layers");
      }

      if (ms_roomPropertiesWindow != null)
      {
        SaveRoomWindowLayout(doc, append, _defaultDesktop, ms_roomPropertiesWindow, "RoomProperties");
      }

      if (ms_instanceCreationWindow != null)
      {
        SaveRoomWindowLayout(doc, append, _defaultDesktop, ms_instanceCreationWindow, "InstanceCreationOrder");
      }

      ProjectLayout.RegisterModuleData(typeof(RoomEditorModule), doc);
    }

    /// <summary>
    /// Writes a single window's layout through WindowInfo, passing the given desktop index.
    /// </summary>
    public static void SaveRoomWindowLayout(XmlDocument _xmlDoc, XmlElement _append, int _defaultDesktop, Window _window, string _name)
    {
      WindowInfo windowInfo = new WindowInfo(_window, _name, true, _defaultDesktop);
      windowInfo.SaveLayout(_xmlDoc, _append);
    }

    /// <summary>
    /// Removes the closed room's entry from OpenRooms. When no rooms remain, it saves the shared
    /// window and tool layouts for the desktop of the active tab, or -1 when there is none, closes
    /// every shared window, clears the active module and unhooks the focus handler.
    /// </summary>
    private static void RemoveOpenRoom(RoomEditorModule _removeModule, IdReference _resourceid)
    {
      OpenRooms.Remove(_resourceid);

      if (OpenRooms.Count == 0)
      {
        // destroy floating windows
        int desktopIndex = (ms_activeModule != null ? ms_activeModule.IDEPackage.WindowManager.FindContainingDesktop(ms_activeModule.RoomTab) : -1);

        SaveRoomWindowLayout(desktopIndex);
        if (ms_activeModule != null && ms_activeModule.RoomTools != null)
        {
          ms_activeModule.RoomTools.SaveRoomWindowLayout(desktopIndex);
        }

        if (ms_layerPropertiesWindow != null)
        {
          ms_layerPropertiesWindow.Close(eWindowCloseReason.User);
        }

        if (ms_layerWindow != null)
        {
          ms_layerWindow.Close(eWindowCloseReason.User);
        }

        if (ms_roomPropertiesWindow != null)
        {
          ms_roomPropertiesWindow.Close(eWindowCloseReason.User);
        }

        if (ms_instanceCreationWindow != null)
        {
          ms_instanceCreationWindow.Close(eWindowCloseReason.User);
        }

        ms_activeModule = null;

        // remove focus change
        WindowManager.OnFocusChange -= RoomEditor_Focus;
      }
      else if (ms_activeModule == _removeModule)
      {
        // closing current
        TabControl removeModuleTabControl = _removeModule.RoomTab.TabControlGadget;

        // When the active module closes while other rooms remain, the shared windows are moved to
        // the best-scoring remaining room. A tab in the same tab control scores -1, and a tab that
        // is active in its control scores -10 more, so an active tab in the same control (-11)
        // wins. OrderBy evaluates the key for every entry before First returns, so active ends up
        // true when any remaining room tab is visible.
        bool active = false;

        // remove tool windows, change to the first room editor tab that isn't the current workspace
        // prefer tabs in the same workspace anyway
        UpdateRoomWindows(OpenRooms.OrderBy(_x =>
        {
          TabItem tab = _x.Value.Value;
          TabControl control = tab.TabControlGadget;

          int moveIndex = 0;

          if (control == removeModuleTabControl)
            --moveIndex;

          if (control.ActiveTab == tab)
          {
            active = true;
            moveIndex -= 10;
          }

          return moveIndex;
        }).First().Value.Key);

        // If no remaining room tab is visible, the shared windows are hidden. Otherwise the rebind
        // above has already shown the new room.
        if (!active)
        {
          HideRoomWindows(true);
        }
        // else if it was the active module (and there are other windows), active module has changed
      }
    }

    /// <summary>
    /// Hooked on the room tab's OnBeginDestroyed. Only this editor's own tab triggers the OpenRooms
    /// cleanup and the deactivation of this module.
    /// </summary>
    private void TabCloseCallback(GUIBase _item)
    {
      if (_item == RoomTab)
      {
        if (m_roomResource != null)
        {
          RemoveOpenRoom(this, m_roomResource);
        }

        PluginManager.DeactivatePlugin(GetType(), this);
      }
    }

    private void OnConfigChanging(string _newcfg, string _oldcfg)
    {
    }

    /// <summary>
    /// Builds the editor inside a tab in a fixed order: tab setup, the OpenRooms entry, edit area
    /// layout, close, save and bookmark hooks, the play button, shared windows, toolbar and menu.
    /// RoomTools is created last, so during InitialiseWindows this module's RoomTools is still
    /// null, and the code that reads it checks for null.
    /// </summary>
    private void InitRoomEditor(TabItem _tab, IdReference _resource)
    {
      RoomTab = _tab;
      // use own render target and buffer to ensure rendering room from center out
      RoomTab.TabPanel.UseRenderTarget = true;
      RoomTab.TabPanel.UseStencil = true;

      // Dictionary.Add throws on a duplicate key. Callers check OpenRooms before opening a room
      // that may already be open.
      OpenRooms.Add(_resource, new KeyValuePair<RoomEditorModule, TabItem>(this, _tab));

      // create " layout"
      List<IGadget> gadgets = IDEPackage.WindowManager.CreateLayout("RoomEditor_EditArea");

      if (gadgets != null)
      {
        // add to the tab
        foreach (GUIBase child in gadgets)
        {
          RoomTab.TabPanel.AddChildGadget(child);
        }
      }
      // retrieve layout
      RoomEditArea = RoomTab.TabPanel.FindGadget("room_edit_area", true) as RoomEditor_Room;

      // The edit area is located by its layout id. If the layout does not provide it, Initialise
      // is skipped, and later code that uses RoomEditArea directly expects it to exist.
      if (RoomEditArea != null)
      {
        RoomEditArea.Initialise(this, RoomTab.TabPanel);
      }

      // catch tab closing
      RoomTab.OnBeginDestroyed += TabCloseCallback;
      // Registers SaveProjectLayout to run when the project layout is saved; its output is read
      // back through LoadProjectLayout.
      ProjectLayout.RegisterForSave(RoomEditArea, this, SaveProjectLayout, OpenCommand);

      Command.execute("register_bookmark_type", this, OpenCommand);

      // store button to play animation
      Button playAnimation = RoomEditArea.FindGadget<Button>("play_animation", true);
      if (playAnimation != null)
      {
        // Toggling the play button resets AnimationHead to zero, raises the begin or stop event,
        // and records the start time. Tick then advances the animation while PlayAnimation is
        // true.
        playAnimation.OnButtonStateChange += (bool _state) =>
        {
          AnimationHead = 0.0f;

          if (_state)
          {
            if (OnBeginAnimation != null) OnBeginAnimation.Throw();
          }
          else
          {
            if (OnStopAnimation != null) OnStopAnimation.Throw();
          }
          PlayAnimation = _state;
          m_playanimation_starttime = DateTime.Now;
        };
      }

      // initialise window gadgets
      InitialiseWindows();

      // create toolbar
      // Use a stackpanel because some of the toolbars have horizontal scrollers
      StackPanel toolBarPanel = new StackPanel();
      // The toolbar panel is wrapped in a second StackPanel, and the outer container is the one
      // registered with the IDE.
      toolBarPanel.StyleName = "room_editor_ide_toolbar";
      StackPanel toolBarContainer = new StackPanel();
      toolBarContainer.StyleName = "room_editor_ide_toolbar_container";
      toolBarContainer.AddChildGadget(toolBarPanel);
      // register toolbar with ide
      IDEPackage.WindowManager.RegisterToolbar(toolBarContainer);

      List<IGadget> menubarGadgets = IDEPackage.WindowManager.CreateLayout("RoomEditor_MenuBar");
      ContextMenu roomMenu = null;
      // Only the first gadget of the menubar layout is used, and only if it is a MenuBar. roomMenu
      // stays null otherwise and is passed on to RoomTools as is.
      if (menubarGadgets != null && menubarGadgets.Count > 0)
      {
        MenuBar menuBar = menubarGadgets[0] as MenuBar;

        if (menuBar != null)
        {
          IDEPackage.WindowManager.RegisterMenuBar(menuBar);

          roomMenu = menuBar.FindGadget<ContextMenu>("room_menu", true);
          MenuEntry previewEntry = roomMenu.FindGadget<MenuEntry>("filter_preview_entry", true);
          if (previewEntry != null)
          {
            // Toggles filter preview in the edit area. The label offers Disable only when the
            // effects feature is enabled and preview is on, and the menu is re-announced so the
            // change shows.
            previewEntry.OnButtonClick += () =>
            {
              RoomEditArea.PreviewFilters = !RoomEditArea.PreviewFilters;
              previewEntry.LocalisedLabel = RoomEffectsManager.FeatureEnabled && RoomEditArea.PreviewFilters
                  ? "RoomEditor_PreviewEffects_Disable"
                  : "RoomEditor_PreviewEffects_Enable";

              RoomEditArea.RequireRender = true;
              IDEPackage.WindowManager.ThrowMenuUpdated(IDEPackage.WindowManager.GetDesktopDetails(-1));
            };

            // With the effects feature off, the entry is deactivated and always offers Enable.
            if (!RoomEffectsManager.FeatureEnabled)
            {
              previewEntry.Deactivated = true;
              previewEntry.LocalisedLabel = "RoomEditor_PreviewEffects_Enable";
              IDEPackage.WindowManager.ThrowMenuUpdated(IDEPackage.WindowManager.GetDesktopDetails(-1));
            }

            // The label is recomputed each time the menu's active state changes, so it follows
            // preview changes made elsewhere.
            roomMenu.OnActiveStateChange += (bool _active) =>
            {
              previewEntry.LocalisedLabel = RoomEffectsManager.FeatureEnabled && RoomEditArea.PreviewFilters
                ? "RoomEditor_PreviewEffects_Disable"
                : "RoomEditor_PreviewEffects_Enable";
              IDEPackage.WindowManager.ThrowMenuUpdated(IDEPackage.WindowManager.GetDesktopDetails(-1));
            };
          }
        }
      }

      // initialise tools
      RoomTools = new RoomEditor_Tools(toolBarPanel, roomMenu, this);
    }

    /// <summary>
    /// Builds the shared layers window from its layout, when the first gadget is a Window. Each
    /// add-layer button passes false for _addInsideLayer and true for _addInsideFolder, so a
    /// selected folder receives the new layer inside it. The effect layer button follows the
    /// effects feature flag. Pass _addWindow false when the caller docks the window from saved XML.
    /// </summary>
    private static void CreateLayersWindow(RoomEditorModule _bindModule, bool _addWindow = true)
    {
      List<IGadget> gadgets = _bindModule.IDEPackage.WindowManager.CreateLayout("RoomEditor_LayersView");
      if (gadgets != null && gadgets[0] is Window)
      {
        ms_layerWindow = (Window)gadgets[0];

        InitAddLayerButton<GMRInstanceLayer>("new_instance_layer", "Instances_", ms_layerWindow, false, true);
        InitAddLayerButton<GMRBackgroundLayer>("new_background_layer", "Backgrounds_", ms_layerWindow, false, true);
        InitAddLayerButton<GMRTileLayer>("new_tile_layer", "Tiles_", ms_layerWindow, false, true);
        InitAddLayerButton<GMRPathLayer>("new_path_layer", "Path_", ms_layerWindow, false, true);
        InitAddLayerButton<GMRAssetLayer>("new_asset_layer", "Assets_", ms_layerWindow, false, true);
        InitAddLayerButton<GMREffectLayer>("new_effect_layer", "Effect_", ms_layerWindow, false, true, RoomEffectsManager.FeatureEnabled);
        InitAddLayerButton<GMRLayer>("new_folder_layer", "Folder_", ms_layerWindow, false, true);
        InitDeleteLayerButton("delete_layer", ms_layerWindow);

        // Compares against the current field, so a destroyed older window cannot null out a newer
        // one created in its place.
        ms_layerWindow.OnDestroyed += (GUIBase _sender) =>
        {
          if (_sender == ms_layerWindow)
          {
            ms_layerWindow = null;
          }
        };

        UpdateLayersWindow(_bindModule);

        if (_addWindow)
        {
          _bindModule.AddWindowDefault(ms_layerWindow, 0);
        }
      }
    }

    /// <summary>
    /// Builds the shared layer properties window. Its two delete buttons clear the contents of the
    /// layer currently shown, and by default it docks at index 1.
    /// </summary>
    private static void CreateLayerPropertiesWindow(RoomEditorModule _bindModule, bool _addWindow = true)
    {
      List<IGadget> gadgets = _bindModule.IDEPackage.WindowManager.CreateLayout("RoomEditor_LayerProperties");
      if (gadgets != null && gadgets[0] is Window)
      {
        ms_layerPropertiesWindow = (Window)gadgets[0];
        UpdateLayerPropertiesWindow(_bindModule);

        InitDeleteItemsButton("delete_instances", ms_layerPropertiesWindow);
        InitDeleteItemsButton("delete_graphics", ms_layerPropertiesWindow);

        ms_layerPropertiesWindow.OnDestroyed += (GUIBase _sender) =>
        {
          if (_sender == ms_layerPropertiesWindow)
          {
            ms_layerPropertiesWindow = null;
          }
        };

        if (_addWindow)
        {
          _bindModule.AddWindowDefault(ms_layerPropertiesWindow, 1);
        }
      }
    }

    /// <summary>
    /// Builds the shared room properties window. The button handlers look up ms_activeModule at
    /// click time rather than capturing _bindModule, so they follow later rebinds. By default it
    /// docks at index 2.
    /// </summary>
    private static void CreateRoomPropertiesWindow(RoomEditorModule _bindModule, bool _addWindow = true)
    {
      List<IGadget> gadgets = _bindModule.IDEPackage.WindowManager.CreateLayout("RoomEditor_RoomProperties");
      if (gadgets != null && gadgets[0] is Window)
      {
        ms_roomPropertiesWindow = (Window)gadgets[0];

        Button creationCode = ms_roomPropertiesWindow.FindGadget<Button>("room_creationcode", true);
        Button creationOrder = ms_roomPropertiesWindow.FindGadget<Button>("room_creationorder", true);

        if (creationCode != null)
        {
          creationCode.OnButtonClick += () =>
          {
            if (ms_activeModule != null)
            { Command.execute_object(OpenCreationCode, ms_activeModule, "", -1, -1, null); }
          };
        }

        if (creationOrder != null)
        {
          creationOrder.OnButtonClick += () =>
          {
            if (ms_activeModule != null)
            { ms_activeModule.OpenInstanceCreationOrder(); }
          };
        }

        ms_roomPropertiesWindow.OnDestroyed += (GUIBase _sender) =>
        {
          if (_sender == ms_roomPropertiesWindow)
          {
            ms_roomPropertiesWindow = null;
          }
        };

        UpdateRoomPropertiesWindow(_bindModule);

        if (_addWindow)
        {
          _bindModule.AddWindowDefault(ms_roomPropertiesWindow, 2);
        }

        // Top-level tree nodes expand on mouse down when collapsed; this handler never collapses
        // them.
        TreeView treeView = ms_roomPropertiesWindow.FindGadget<TreeView>("roomproperties_treeview", true);
        if (treeView != null && treeView.RootNode != null)
        {
          foreach (TreeViewNode node in treeView.RootNode.Nodes)
          {
            node.OnMouseDown += (float _x, float _y, eMouseButtons _butt) =>
            {
              if (!node.Expanded)
              {
                node.Expand();
              }
            };
          }
        }
      }
    }

    /// <summary>
    /// Builds the shared instance creation order window. It is not part of the default set; it is
    /// created from saved layout or on demand, and docks at index 3 by default.
    /// </summary>
    private static void CreateInstanceCreationOrderWindow(RoomEditorModule _bindModule, bool _addWindow = true)
    {
      List<IGadget> gadgets = _bindModule.IDEPackage.WindowManager.CreateLayout("RoomEditor_InstanceCreationOrder");
      if (gadgets != null && gadgets[0] is Window)
      {
        ms_instanceCreationWindow = (Window)gadgets[0];

        ms_instanceCreationWindow.OnDestroyed += (GUIBase _sender) =>
        {
          if (_sender == ms_instanceCreationWindow)
          {
            ms_instanceCreationWindow = null;
          }
        };

        UpdateInstanceCreationOrderWindow(_bindModule);

        if (_addWindow)
        {
          _bindModule.AddWindowDefault(ms_instanceCreationWindow, 3);
        }
      }
    }

    // overridden ... store windows
    public void AddWindow(Window _window, XmlElement _xml)
    {
      // A window with saved XML goes through AddWindows so its dock and proportions are restored;
      // without XML it is placed by AddWindowDefault.
      if (_xml != null)
      {
        Dictionary<Window, XmlElement> windows = new Dictionary<Window, XmlElement>();
        windows.Add(_window, _xml);
        AddWindows(windows);
      }
      else
        AddWindowDefault(_window);
    }

    // overridden ... store windows
    public void AddWindows(Dictionary<Window, XmlElement> _windows)
    {
      // retrieve window list (excluding new set of windows)
      IEnumerable<Window> gadgets = GetRoomWindows().Except(_windows.Keys);

      // store proportions of docked windows
      Dictionary<Window, float> proportions = new Dictionary<Window, float>();
      // Works in three passes. First it records the cell proportions of editor windows that are
      // already docked. Then it places each new window from its XML, collecting its saved
      // proportion. Finally, for every dock and tab that received a restored window, it applies
      // the restored and recorded proportions together.
      foreach (Window window in gadgets)
      {
        if (window.Docked)
        {
          int t, p, w;
          IDockContainer dock = IDEPackage.WindowManager.FindContainingDock(window, out t, out p, out w);
          if (dock != null)
          {
            proportions.Add(window, dock.GetCellProportion(t, p));
          }
        }
      }

      // retrieve new window layout
      Dictionary<Window, float> proportionRestore = new Dictionary<Window, float>();
      foreach (KeyValuePair<Window, XmlElement> pair in _windows)
      {
        // set window location
        Window window = pair.Key;

        XmlElement doc = pair.Value;
        if (doc != null)
        {
          WindowInfo info = new WindowInfo(doc.Name);

          info.LoadLayout(doc);

          window.Top = info.top;
          window.Bottom = info.bottom;
          window.Left = info.left;
          window.Right = info.right;
          window.Width = info.width;
          window.Height = info.height;

          // A dock_type of -1 marks a window that was floating; it is added straight to its
          // desktop rather than docked.
          if ((int)info.dock_type != -1)
          {
            window.UpdateLayout();

            // When no matching dock exists but the saved info describes a floating dock, that
            // floating dock is created on the saved desktop.
            Guid dockId = (info.floatingDockInfo != null ? info.floatingDockInfo.id : Guid.Empty);
            IDockContainer dock = IDEPackage.WindowManager.GetDock(info.dock_type, info.desktop, dockId);
            if (dock == null && info.floatingDockInfo != null)
            {
              dock = IDEPackage.WindowManager.CreateFloatingDock(info.floatingDockInfo, info.desktop);
            }

            if (dock != null)
            {
              // The saved dock tab is found by id and created from its saved name and localisation
              // when missing.
              int index = dock.FindDockTab(info.dock_tab_id);
              if (index == -1)
              {
                index = dock.CreateTab(info.dock_tab_name, info.dock_tab_localise_name, info.dock_tab_localise_args, info.dock_tab_id);
              }
              dock.DockGadget(window, index, RoomEditorWindowsActive, info.dock_list_index, RoomEditorWindowsActive);

              // Only positive saved proportions are collected; a zero proportion leaves the dock's
              // own sizing in place.
              if (info.dock_proportion > 0.0f)
              {
                proportionRestore.Add(window, info.dock_proportion);
              }
            }
          }
          else
          {
            IDEPackage.WindowManager.AddWindow(window, false, false, info.desktop);
          }
        }
        else
        {
          AddWindowDefault(window);
        }
      }

      // account for new sizes minus the old gadgets
      List<ProportionInfo> proportionInfo = new List<ProportionInfo>();
      foreach (KeyValuePair<Window, float> pair in proportionRestore)
      {
        int tab, panel;
        IDockContainer dock = IDEPackage.WindowManager.FindContainingDock(pair.Key, out tab, out panel, out int _);
        if (dock != null)
        {
          // Proportions are grouped per dock and tab, because SetCellProportions applies to one
          // tab of one dock at a time.
          ProportionInfo info = proportionInfo.Find(_x => _x.dock == dock && _x.Tab == tab);
          if (info == null)
          {
            info = new ProportionInfo();
            info.Tab = tab;
            info.dock = dock;
            info.Proportions = new Dictionary<int, float>();
            proportionInfo.Add(info);
          }

          info.Proportions.Add(panel, pair.Value);
        }
      }

      // store the old window proportions in the dock
      //   waits for after 'gadgets' layout is updated, so they are proportioned into the dock accurately from here
      foreach (KeyValuePair<Window, float> pair in proportions)
      {
        int tab, panel;
        IDockContainer dock = IDEPackage.WindowManager.FindContainingDock(pair.Key, out tab, out panel, out int _);
        if (dock != null)
        {
          ProportionInfo info = proportionInfo.Find(_x => _x.dock == dock && _x.Tab == tab);
          // Windows that were already docked join only groups that received a restored window;
          // docks without restored windows keep their current proportions.
          if (info != null)
          {
            info.Proportions.Add(panel, pair.Value);
          }
        }
      }

      // update proportion info
      foreach (ProportionInfo info in proportionInfo)
      {
        info.dock.SetCellProportions(info.Tab, info.Proportions);
      }
    }

    /// <summary>
    /// One dock tab's panel-index-to-proportion map, built up by AddWindows.
    /// </summary>
    private class ProportionInfo
    {
      public int Tab;
      public IDockContainer dock;
      public Dictionary<int, float> Proportions;
    }

    private void AddWindowDefault(Window _window, int _index = -1)
    {
      // Docks on the right when the window's Right value is set, otherwise on the left. It uses a
      // room_editor_tab dock tab, which is created once per dock, and the default index of -1 is
      // passed on to DockGadget as the list position.
      eDockContainerType Type = (_window.Right != null ? eDockContainerType.Right : eDockContainerType.Left);
      IDockContainer DockContainer = IDEPackage.WindowManager.GetDock(Type);
      int index = DockContainer.FindDockTab("room_editor_tab");
      if (index < 0)
      {
        index = DockContainer.CreateTab("RoomEditor_DockTab", "room_editor_tab");
      }
      DockContainer.DockGadget(_window, index, RoomEditorWindowsActive, _index, RoomEditorWindowsActive);
    }

    /// <summary>
    /// Shows the properties panel matching the bound module's layer. It first disables every
    /// ScrollPanel in the window, then enables and binds the one named after the layer's runtime
    /// type name. Example: a GMRTileLayer uses the gadget named GMRTileLayer, and a plain GMRLayer
    /// folder uses GMRLayer.
    /// </summary>
    private static void UpdateLayerPropertiesWindow(RoomEditorModule _bindModule)
    {
      // get resource shown in property window, reveal if none
      GMRLayer layer = _bindModule.LayerPropertiesResource;

      if (ms_layerPropertiesWindow != null)
      {
        ms_layerPropertiesWindow.LinkedWorkspace = _bindModule.RoomTab;
        _bindModule.IDEPackage.WindowManager.SetOwner(ms_layerPropertiesWindow);
        ms_layerPropertiesWindow.UnbindModelObject();

        // hide everything
        List<GUIBase> children = new List<GUIBase>();
        // Every panel starts disabled, so at most the matching one is visible and no layer shows
        // no panel.
        ms_layerPropertiesWindow.ClientPanel.FindGadgets(typeof(ScrollPanel), children, false, true, true);
        foreach (GUIBase child in children)
        {
          child.RequestDisabled = true;
        }

        if (layer != null)
        {
          // find resource gadget of a layer type that already exists
          GUIBase layerGadget = ms_layerPropertiesWindow.ClientPanel.FindGadget(layer.GetType().Name, false);

          // retrieve this gadget that will be negotiated
          if (layerGadget == null)
          {
            // A panel for this layer type that is not in the window yet is fetched from RoomTools,
            // and it is added only when it has no parent.
            layerGadget = _bindModule.RoomTools.GetLayerPropertiesPanel(layer.GetType().Name);
            if (layerGadget != null && layerGadget.parent == null)
            {
              ms_layerPropertiesWindow.AddChildGadget(layerGadget, true);
            }
          }

          // enable resource panel
          if (layerGadget != null)
          {
            layerGadget.RequestDisabled = false;
            layerGadget.BindModelObject(layer);
          }
        }

        if (_bindModule.RoomEditArea != null)
        {
          _bindModule.RoomEditArea.SelectionUpdatedCommand(null);
        }

        // A floating window is disabled while the editor windows are inactive; docked windows are
        // hidden through their dock tab instead.
        ms_layerPropertiesWindow.RequestDisabled = (!ms_layerPropertiesWindow.Docked && !RoomEditorWindowsActive);
        UpdateLayerPropertiesWindowTitle();
      }
    }

    /// <summary>
    /// Binds the room to the window, then binds each view_i gadget to room.views[i] and numbers its
    /// label with i. Example: views[0] binds to the gadget view_0, whose label argument is "0".
    /// Views without a matching gadget are skipped.
    /// </summary>
    private static void UpdateRoomPropertiesWindow(RoomEditorModule _bindModule)
    {
      if (ms_roomPropertiesWindow != null)
      {
        GMRoom room = _bindModule.RoomResource;
        if (room != null)
        {
          ms_roomPropertiesWindow.LinkedWorkspace = _bindModule.RoomTab;
          _bindModule.IDEPackage.WindowManager.SetOwner(ms_roomPropertiesWindow);
          ms_roomPropertiesWindow.UnbindModelObject();
          ms_roomPropertiesWindow.BindModelObject(room);

          for (int i = 0; i < room.views.Count; ++i)
          {
            // bind gadgets
            GUIBase view = ms_roomPropertiesWindow.FindGadget("view_" + i, true);
            if (view != null)
            {
              view.BindModelObject(room.views[i]);

              // number the labels
              Label label = view.FindGadget<Label>("view_label", false);
              if (label != null)
              {
                label.LocalisationArguments = new[] { i.ToString() };
              }
            }
          }
        }
        // The title and the disabled state are updated even when no room is bound, and the title
        // then shows an empty name.
        ms_roomPropertiesWindow.RequestDisabled = (!ms_roomPropertiesWindow.Docked && !RoomEditorWindowsActive);
        ms_roomPropertiesWindow.WindowTitleBar.LocalisationArguments = new[] { room != null ? room.name : "" };
      }
    }

    /// <summary>
    /// Binds the room and refreshes the title. When there is no room, the previous binding is kept
    /// and the title becomes empty.
    /// </summary>
    private static void UpdateInstanceCreationOrderWindow(RoomEditorModule _bindModule)
    {
      if (ms_instanceCreationWindow != null)
      {
        GMRoom room = _bindModule.RoomResource;
        if (room != null)
        {
          ms_instanceCreationWindow.LinkedWorkspace = _bindModule.RoomTab;
          _bindModule.IDEPackage.WindowManager.SetOwner(ms_instanceCreationWindow);
          ms_instanceCreationWindow.UnbindModelObject();
          ms_instanceCreationWindow.BindModelObject(room);
        }
        ms_instanceCreationWindow.RequestDisabled = (!ms_instanceCreationWindow.Docked && !RoomEditorWindowsActive);
        ms_instanceCreationWindow.WindowTitleBar.LocalisationArguments = new[] { room != null ? room.name : "" };
      }
    }

    /// <summary>
    /// Before rebinding to a different module, the outgoing module's collapsed layer ids are saved
    /// from the tree. Storing expansion state is turned off during the rebind, so the rebuilt nodes
    /// do not overwrite stored state, and turned back on afterwards.
    /// </summary>
    private static void UpdateLayersWindow(RoomEditorModule _bindModule, RoomEditorModule _currModule = null)
    {
      if (ms_layerWindow != null)
      {
        ms_layerWindow.LinkedWorkspace = _bindModule.RoomTab;
        _bindModule.IDEPackage.WindowManager.SetOwner(ms_layerWindow);
        GMRoom room = _bindModule.RoomResource;

        RoomEditor_LayerView layersView = null;

        if (_currModule?.RoomResource != null && _currModule != _bindModule)
        {
          layersView = ms_layerWindow.FindGadget<RoomEditor_LayerView>("layers_view", true);
          if (layersView != null)
          {
            // store layers that are collapsed
            _currModule.CollapsedLayers.Clear();
            // Only collapsed nodes whose Tag is a GMRLayer are recorded, by layer id.
            TreeView.VisitNodes(layersView.RootNode, (TreeViewNode _node) =>
             {
               if (!_node.Expanded)
               {
                 GMRLayer layer = _node.Tag as GMRLayer;
                 if (layer != null)
                 {
                   _currModule.CollapsedLayers.Add(layer.id);
                 }
               }
             });

            // do not store updated expansion states of layers
            layersView.StoreExpansionState = false;
          }
        }

        if (room != null)
        {
          ResourceList<GMRLayer> layers = _bindModule.RoomEditArea.SelectedLayers;

          ms_layerWindow.UnbindModelObject();
          ms_layerWindow.BindModelObject(room);

          // update selection highlights
          if (layers != null && layers.Count > 0)
          {
            // Reapplies the incoming module's layer selection to the freshly bound tree, with a
            // null focus layer.
            Command.execute("select_layers", room, layers, null);
          }
        }

        if (layersView != null)
        {
          // restore capability to store updated expansion states
          layersView.StoreExpansionState = true;
        }

        ms_layerWindow.RequestDisabled = (!ms_layerWindow.Docked && !RoomEditorWindowsActive);
        ms_layerWindow.WindowTitleBar.LocalisationArguments = new[] { room != null ? room.name : "" };
      }
    }

    /// <summary>
    /// Returns the layer of the tree node the context menu was opened on, or null when there is no
    /// such node or its tag is not a layer.
    /// </summary>
    private static GMRLayer RetrieveContextMenuActivatedLayer(ContextMenu _menu)
    {
      TreeViewNode activatedNode = RetrieveContextMenuActivatedNode(_menu);

      if (activatedNode == null)
      {
        return null;
      }

      return activatedNode.Tag as GMRLayer;
    }

    /// <summary>
    /// Walks up the menu's FocusParent chain to the first TreeViewNode. A null menu, including any
    /// owner that is not a ContextMenu, yields null.
    /// </summary>
    private static TreeViewNode RetrieveContextMenuActivatedNode(ContextMenu _menu)
    {
      TreeViewNode activatedNode = null;
      if (_menu != null)
      {
        GUIBase contextMenuFocusParent = _menu.FocusParent;
        while (activatedNode == null && contextMenuFocusParent != null)
        {
          activatedNode = contextMenuFocusParent as TreeViewNode;
          contextMenuFocusParent = contextMenuFocusParent.FocusParent;
        }
      }
      return activatedNode;
    }

    /// <summary>
    /// Wires a button that adds a layer of type T. On each click, the target list and index are
    /// worked out against ms_activeModule at click time: the context menu's layer when
    /// _addInsideLayer is set; otherwise the first selected layer or its folder; otherwise index 0
    /// of the room's top-level list.
    /// </summary>
    private static void InitAddLayerButton<T>(string _layoutid, string _defaultName, GUIBase _ownerWindow, bool _addInsideLayer, bool _addInsideFolder, bool _enabled = true) where T : GMRLayer, new()
    {
      // store button to add a layer
      Button addLayerButton = _ownerWindow.FindGadget<Button>(_layoutid, true);
      if (addLayerButton != null)
      {
        if (!_enabled)
        {
          addLayerButton.Deactivated = true;
        }

        addLayerButton.OnButtonClick += () =>
        {
          if (ms_activeModule != null)
          {
            GMRoom roomResource = ms_activeModule.RoomResource;

            // undo on this item
            object undoContext = roomResource;

            ResourceList<GMRLayer> layers = roomResource.layers;

            // add layer to end
            GMRLayer addtolayer = null;
            if (_addInsideLayer)
            {
              addtolayer = RetrieveContextMenuActivatedLayer(_ownerWindow as ContextMenu);
            }
            int insertIndex = 0;

            if (addtolayer != null)
            {
              undoContext = addtolayer;
              layers = addtolayer.layers;
            }
            else
            {
              ResourceList<GMRLayer> selectedlayers = ms_activeModule.RoomEditArea.SelectedLayers;

              if (selectedlayers != null && selectedlayers.Count > 0)
              {
                // try the first selected layer
                GMRLayer topInsertIndex = GMRoomHelper.RetrieveAllSubLayers(layers).FirstOrDefault(_x => selectedlayers.Contains(_x));
                // topInsertIndex is the first layer, in RetrieveAllSubLayers order, that is in the
                // selection.
                if (topInsertIndex != null)
                {
                  // Only an exact GMRLayer counts as a folder; derived layer types such as tile or
                  // instance layers do not.
                  if (_addInsideFolder && topInsertIndex.GetType() == typeof(GMRLayer))
                  {
                    undoContext = topInsertIndex;
                    addtolayer = topInsertIndex;
                    layers = topInsertIndex.layers;
                    insertIndex = 0;
                  }
                  else
                  {
                    // add a layer directly above any selected layers
                    GMRLayer parentLayer = topInsertIndex.parent?.resource as GMRLayer;
                    if (parentLayer != null)
                    {
                      undoContext = parentLayer;
                      addtolayer = parentLayer;
                      layers = parentLayer.layers;
                    }

                    // The new layer takes the selected layer's index in its own list, so it sits
                    // directly above it. Example: selected at index 2, the new layer is inserted
                    // at 2 and the selected one moves to 3.
                    insertIndex = layers.IndexOf(topInsertIndex);
                  }
                }
              }
            }

            if (layers != null)
            {
              // The insert runs inside one undo action whose context is the room or the parent
              // layer that receives the new layer.
              UndoManager.DoUndoableAction("Add Room Layer", undoContext, () =>
              {
                // create gmlayer of correct type
                T layer = new T();
                ms_activeModule.OpenLayerProperties();

                // change name
                List<GMRLayer> allLayers = GMRoomHelper.RetrieveAllSubLayers(roomResource.layers);

                // The name suffix is one more than the highest numeric suffix among all layers in
                // the room, with a minimum of 1. Example: Instances_1, Instances_3 and Instances_x
                // give Instances_4; Instances_x fails to parse and is ignored.
                int i = 1;
                foreach (var l in allLayers)
                {
                  int numval;
                  if (l.name.StartsWith(_defaultName) && int.TryParse(l.name.Remove(0, _defaultName.Length), out numval))
                  {
                    i = Math.Max(numval + 1, i);
                  }
                }

                // ensure no room layer with this name exists
                layer.name = _defaultName + i;

                // insert the new layer
                layers.Insert(insertIndex, layer);

                // change the main room layers
                if (addtolayer != null)
                {
                  // The parent id points at the folder or the room, and the list is assigned back
                  // to its owner after the insert.
                  layer.parent = addtolayer.id;
                  addtolayer.layers = layers;
                }
                else
                {
                  layer.parent = roomResource.id;
                  roomResource.layers = layers;
                }

                layer.Finalise();

                // Selects the new layer, then returns focus to the window or menu that holds the
                // button.
                Command.execute("select_layers", roomResource, new ResourceList<GMRLayer>() { layer }, layer);
                ms_activeModule.IDEPackage.WindowManager.SetFocus(_ownerWindow, true, false, true);
              });
            }
          }
        };

        // The shortcut id is "add_" plus the layout id, registered against whichever module is
        // active when the button is created.
        KeyboardShortcutManager.RegisterButton("Room Editor", "add_" + _layoutid, addLayerButton, ms_activeModule);
      }
    }

    private static void InitDeleteLayerButton(string _layoutid, GUIBase _ownerWindow)
    {
      // store button to delete a layer
      Button deleteLayerButton = _ownerWindow.FindGadget<Button>(_layoutid, true);
      if (deleteLayerButton != null)
      {
        // Deletes the layer under the context menu when there is one; otherwise it deletes the
        // active module's whole layer selection.
        deleteLayerButton.OnButtonClick += () =>
        {
          GMRLayer layersToRemove = RetrieveContextMenuActivatedLayer(_ownerWindow as ContextMenu);

          if (ms_activeModule != null)
          {
            Command.execute("delete_layers", ms_activeModule.RoomResource, layersToRemove == null ? ms_activeModule.RoomEditArea.SelectedLayers : new ResourceList<GMRLayer>() { layersToRemove });
          }
        };
      }
    }

    private static void InitRenameLayerButton(string _layoutid, GUIBase _ownerWindow)
    {
      // store button to rename the layer
      Button renameLayerButton = _ownerWindow.FindGadget<Button>(_layoutid, true);
      if (renameLayerButton != null)
      {
        // Starts in-place editing on the clicked node's label; nothing happens when the node or
        // label is not found.
        renameLayerButton.OnButtonClick += () =>
        {
          TreeViewNode treeViewNode = RetrieveContextMenuActivatedNode(_ownerWindow as ContextMenu);

          if (treeViewNode != null)
          {
            Label label = treeViewNode.FindGadget<Label>("layer_editlabel", true);
            // start edit process
            label?.EditLabelInPlace(true);
          }
        };
      }
    }

    private static void InitDuplicateLayerButton(string _layoutid, GUIBase _ownerGadget)
    {
      // store button to duplicate a layer
      Button duplicateLayerButton = _ownerGadget.FindGadget<Button>(_layoutid, true);
      if (duplicateLayerButton != null)
      {
        // Saves the room first and duplicates only when the save succeeds. The copy is inserted at
        // the original's index in the same list, so it sits directly above the original, and the
        // room is saved again at the end.
        duplicateLayerButton.OnButtonClick += () =>
        {
          GMRLayer duplicateLayer = RetrieveContextMenuActivatedLayer(_ownerGadget as ContextMenu);

          if (ms_activeModule != null && duplicateLayer != null)
          {
            GMRoom roomResource = ms_activeModule.RoomResource;

            List<ResourceBase> save = new List<ResourceBase>() { roomResource };
            IDE.SaveSelectedResources(save, (_success) =>
            {
              if (!_success)
              {
                return;
              }

              // undo on this item
              object undoContext = roomResource;

              ResourceList<GMRLayer> layers = roomResource.layers;
              GMRLayer copylayer = duplicateLayer;

              GMRLayer addtolayer = null;

              GMRLayer parentLayer = copylayer.parent?.resource as GMRLayer;
              if (parentLayer != null)
              {
                undoContext = parentLayer;
                addtolayer = parentLayer;
                layers = parentLayer.layers;
              }

              // insertIndex is read from the parent layer's list when the original is nested, and
              // from the room's top-level list otherwise.
              int insertIndex = layers.IndexOf(copylayer);

              if (layers != null)
              {
                UndoManager.DoUndoableAction("Duplicate Room Layer", undoContext, () =>
                {
                  // create gmlayers
                  GMRLayer layer = copylayer.Duplicate(false) as GMRLayer;
                  layer.name = copylayer.name;
                  layer.OwnerRoom = roomResource;
                  ms_activeModule.OpenLayerProperties();

                  // the new duplicated files are already placed in the correct location
                  string roomFilePath = roomResource.GetHostedFilePath();

                  // account for new chain number
                  List<GMRLayer> existingLayers = GMRoomHelper.RetrieveAllSubLayers(roomResource.layers);
                  // The copy and all of its sublayers are renamed. Each new name is compared only
                  // with layers already in the room, since existingLayers was gathered before the
                  // insert.
                  List<GMRLayer> allLayers = GMRoomHelper.RetrieveAllSubLayers(layer.layers);
                  allLayers.Insert(0, layer);

                  // Each copied layer gets its own name plus _n, where n is one more than the
                  // highest such suffix already present. Example: duplicating Tiles_1 while
                  // Tiles_1_1 exists yields Tiles_1_2. Depth is reset to non-user-defined.
                  foreach (var l in allLayers)
                  {
                    int i = 1;
                    string startName = l.name + "_";

                    foreach (var m in existingLayers)
                    {
                      int numval;
                      if (m.name.StartsWith(startName) && int.TryParse(m.name.Remove(0, startName.Length), out numval))
                      {
                        i = Math.Max(numval + 1, i);
                      }
                    }

                    l.name = startName + i;
                    l.userdefinedDepth = false;
                  }

                  // update layer properties
                  layers.Insert(insertIndex, layer);
                  if (addtolayer != null)
                  {
                    addtolayer.layers = layers;
                  }
                  else
                  {
                    roomResource.layers = layers;
                  }

                  // Passes the copy through GMRoomHelper using the room's hosted path for both
                  // path arguments, then runs PostDeserialise against the room's project.
                  GMRoomHelper.FixClonedLayers(new ResourceList<GMRLayer> { layer }, roomResource, roomFilePath, roomFilePath);
                  layer.PostDeserialise(roomResource.project.resource as GMProject);
                  Command.execute("select_layers", roomResource, new ResourceList<GMRLayer>() { layer }, layer);

                  // save the owner room to force room to add/delete/change uploaded files
                  IDE.SaveSelectedResources(save);
                });
              }
            });
          }
        };
      }
    }

    private static void InitDeleteItemsButton(string _layoutid, GUIBase _ownerWindow)
    {
      // store button to delete all items in layer
      Button delButton = _ownerWindow.FindGadget<Button>(_layoutid, true);
      if (delButton != null)
      {
        // Deletes the contents of the layer shown in the layer properties window through the
        // DeleteSelectedContents command.
        delButton.OnButtonClick += () =>
        {
          if (ms_activeModule != null)
          {
            Command.execute(DeleteSelectedContents, ms_activeModule.LayerPropertiesResource);
          }
        };
      }
    }

    /// <summary>
    /// Reacts only to changes on this editor's room. A name change retitles the tab and windows. A
    /// change to name, parentRoom or ResourceTreePath re-paths the instance creation code files.
    /// Those changes or inheritCode also recheck the creation code window.
    /// </summary>
    private void RoomChanged(object _sender, string _property)
    {
      if (RoomTab != null && _sender == RoomResource)
      {
        if (_property == "name")
        {
          UpdateRoomName();
        }

        bool repathCreationFiles = _property == "parentRoom" || _property == "name" || _property == "ResourceTreePath";
        if (repathCreationFiles)
        {
          RoomEditArea.UpdateInstanceCreationCodeFiles();
        }

        if (m_creationCodeWindow != null)
        {
          // The creation code window is closed and reopened only when its document's source file
          // differs from the room's current creation code path, or when the document cannot be
          // read.
          if (repathCreationFiles || _property == "inheritCode")
          {
            // close and respawn to trigger opening next or parent room creation code
            TextDocumentTabItem tab = m_creationCodeWindow.FindGadget<TextDocumentTabItem>("text_editor_tab", true);

            FendaRen.DocumentView document = tab?.GetDocument();
            if (document == null || document.GetDocument().SourceFile != m_roomResource.adapter<GMRoomAdapter>().GetCreationCodePath())
            {
              m_creationCodeWindow.Close(eWindowCloseReason.User);
              Command.execute_object(OpenCreationCode, this, "", -1, -1, null);
            }
          }
        }
      }
    }

    /// <summary>
    /// Only the active module's shown layer retitles the shared window, and only on a name change.
    /// </summary>
    private void LayerChanged(object _sender, string _property)
    {
      if (ms_activeModule == this && ms_layerPropertiesWindow != null && _sender == m_layerPropertiesResource)
      {
        if (_property == "name")
        {
          UpdateLayerPropertiesWindowTitle();
        }
      }
    }

    /// <summary>
    /// Deleting the bound room closes this editor through the CloseEditor command.
    /// </summary>
    private void RoomDeleted(object _sender)
    {
      if (_sender == RoomResource)
      {
        Command.execute_object(CloseEditor, this);
      }
    }
    #endregion

    #region Functions
    /// <summary>
    /// Runs every IDE tick. While playing, the elapsed time is wall-clock time since the toggle,
    /// and AnimationHead adds the IDE frame delta. Example: three ticks of 0.016 s move the head to
    /// 0.048. Selection bounds are refreshed every tick regardless.
    /// </summary>
    [Function("room_editor_tick", "ide_tick", "Tick the module...", "command")]
    public void Tick()
    {
      if (PlayAnimation)
      {
        PlayAnimation_ElapsedTime = DateTime.Now - m_playanimation_starttime;
        AnimationHead += (float)IDE.DeltaTime.TotalSeconds;
      }
      else
      {
        PlayAnimation_ElapsedTime = TimeSpan.Zero;
      }

      RoomEditArea?.RefreshSelectedBounds();
    }

    [Function("close_room_editor", "close_project_layout", "Close room editor", "function")]
    public void CloseRoomEditor()
    {
      // Closing the tab fires TabCloseCallback, which removes the room and deactivates the module.
      RoomTab?.TabControlGadget.CloseTab(RoomTab);
    }

    /// <summary>
    /// Requires an edit area, a room and a non-empty creation code path. The first call builds the
    /// window in a new chain and opens the document. A minimised window is restored. The window is
    /// then focused and centred, after which the code either highlights a DnD node or moves to the
    /// given text position.
    /// </summary>
    [Function("open_creation_code", "", "Open room creation code", "function")]
    public void OpenRoomCreationCode(string _search = "", int _lineNum = -1, int _charNum = -1, string _dndHash = null)
    {
      if (RoomEditArea != null && RoomResource != null && !string.IsNullOrEmpty(RoomResource.adapter<GMRoomAdapter>().GetCreationCodePath()) && InitialiseRoomCreationCode())
      {
        bool windowShown = true;

        if (m_creationCodeWindow == null)
        {
          // create the window inside the edit area chain
          CreateRoomCreationCodeChain();
          // chainRect is null when the chain has no common workspace parent.
          rect chainRect = m_creationCodeChain.WorkspaceAreaCommonParent?.AbsoluteContentRect;
          InitialiseRoomCreationCodeWindow(new DocumentWindow(eWindowFlags.TitleBar | eWindowFlags.CloseButton | eWindowFlags.MinimiseButton | eWindowFlags.MaximiseButton | eWindowFlags.Resizable | eWindowFlags.Moveable | eWindowFlags.Chained, chainRect, false));

          string creationCodePath = RoomResource.adapter<GMRoomAdapter>().GetCreationCodePath();
          m_creationCodeWindow.OpenDocumentTab(RoomResource.id, null, creationCodePath, -1, false, RoomResource.inheritCode).LayoutID = new LayoutID("text_editor_tab");
          RoomEditArea.UpdateBookmark(m_creationCodeWindow, null, RoomEditor_Room.RoomBookmark.ActiveWindow.ROOM_CREATION_CODE);
          windowShown = false;
        }
        else if (m_creationCodeWindow.Minimized || m_creationCodeWindow.Minimizing)
        {
          windowShown = !m_creationCodeWindow.Minimized && !m_creationCodeWindow.Minimizing;
          m_creationCodeWindow.Minimize(false);
        }

        IDEPackage.WindowManager.SetFocus(m_creationCodeWindow, true, false, true);
        RoomEditArea.CentreOnWindow(m_creationCodeWindow);

        // With a DnD hash, highlighting waits for the next post-layout pass when the window is
        // shown or fullscreen; otherwise it waits for the window to be restored. Both handlers
        // remove themselves after running once.
        if (!string.IsNullOrEmpty(_dndHash))
        {
          // highlight the node once the window is laid out
          if (windowShown || m_creationCodeWindow.IsFullscreen())
          {
            WindowManager.OnPostLayout += () =>
            {
              Command.execute("highlight_dnd_node", RoomResource.id, null, _dndHash);
              WindowManager.OnPostLayout.RemoveThis();
            };
            return;
          }

          m_creationCodeWindow.OnRestoreWindow += () =>
          {
            Command.execute("highlight_dnd_node", RoomResource.id, null, _dndHash);
            m_creationCodeWindow.OnRestoreWindow.RemoveThis();
          };
          return;
        }

        // Without a DnD hash, the existing creation code tab is moved to the search text or line
        // and character, then given focus.
        TextDocumentTabItem textTab = DocumentTabItem.FindDocumentTab(RoomResource.id, eDocumentType.RoomCreationCode, false, null) as TextDocumentTabItem;
        if (textTab != null)
        {
          textTab.GetDocument().GotoPositionInEditor(_search, _lineNum, _charNum);
          TextEditorPanel panel = textTab.TabPanel as TextEditorPanel;
          IDEPackage.WindowManager.SetFocus(panel, true, false, true);
        }
      }
    }

    /// <summary>
    /// Rooms that inherit code are left untouched. Otherwise creationCodeFile is kept equal to the
    /// reference path of the adapter's creation code path, and isDnd is copied from the project
    /// only when that path changes. Both paths return true.
    /// </summary>
    private bool InitialiseRoomCreationCode()
    {
      if (RoomResource.inheritCode)
      {
        return true;
      }

      string creationCodeFile = FileIO.ResourceReferencePath(RoomResource.adapter<GMRoomAdapter>().GetCreationCodePath());
      if (RoomResource.creationCodeFile != creationCodeFile)
      {
        RoomResource.creationCodeFile = creationCodeFile;
        RoomResource.isDnd = ProjectManager.Current.isDnDProject;
      }

      return true;
    }

    /// <summary>
    /// The overlay is created once and inserted before the zoom widget. The layout is refreshed
    /// only when the edit area already has a non-zero size. Each call builds a new chain area that
    /// takes over the previous chain's content and replaces m_creationCodeChain.
    /// </summary>
    private void CreateRoomCreationCodeChain()
    {
      if (m_creationCodeLink == null)
      {
        // overlay linking the edit area to the creation code window
        m_creationCodeLink = new RoomEditor_OverlayGadget("creation_code_link");
        m_creationCodeLink.ContentColour = Colour.NOALPHA_Black;
        m_creationCodeLink.HandleMouseEvents = false;
        RoomEditArea.ZoomWidget.AddGadgetToParentBefore(m_creationCodeLink);

        if (RoomEditArea.RelativeContentRect.w != 0.0f && RoomEditArea.RelativeContentRect.h != 0.0f)
        {
          RoomEditArea.UpdateLayout();
        }
      }

      FloatingWorkspaceArea chainArea = RoomEditArea.CreateEditAreaChain();
      chainArea.StyleName = "room_editor_code_chain_area";
      chainArea.Chain.StyleName = "room_editor_code_chain";
      m_creationCodeLink.AddPropertiesChain(chainArea);

      if (m_creationCodeChain != null)
      {
        chainArea.Content = m_creationCodeChain.Content;
      }

      m_creationCodeChain = chainArea;
      m_creationCodeChain.OnDestroyed += (GUIBase _destroy) =>
      {
        if (m_creationCodeChain == _destroy)
        {
          m_creationCodeChain = null;
        }
      };
    }

    /// <summary>
    /// Nulling the field at the start of close lets the next open build a fresh window. The window
    /// is owned by this module's window manager and becomes the root of the current chain, so
    /// m_creationCodeChain must exist before this call.
    /// </summary>
    private void InitialiseRoomCreationCodeWindow(DocumentWindow _window)
    {
      m_creationCodeWindow = _window;
      m_creationCodeWindow.LocaliseTitle = "RoomProperties_CreationCode";
      m_creationCodeWindow.OnCloseBegin += () =>
      {
        m_creationCodeWindow = null;
      };

      IDEPackage.WindowManager.SetOwner(m_creationCodeWindow);
      m_creationCodeChain.Chain.AddChainRoot(m_creationCodeWindow, false);
    }

    /// <summary>
    /// The highlight callback is passed only when a DnD hash is given, and it defers highlighting
    /// until the next post-layout pass.
    /// </summary>
    [Function("open_instance_code", "", "Open room instance creation code", "function")]
    public void OpenRoomInstanceCreationCode(GMRInstance _instance, string _search = "", int _lineNum = -1, int _charNum = -1, string _dndHash = null)
    {
      if (RoomEditArea != null)
      {
        Action highlightDnd = () =>
        {
          WindowManager.OnPostLayout += () =>
          {
            Command.execute("highlight_dnd_node", RoomResource.id, _instance.id, _dndHash);
            WindowManager.OnPostLayout.RemoveThis();
          };
        };

        RoomEditArea.OpenInstanceCreationCode(_instance, true, true, _search, _lineNum, _charNum, _dndHash, !string.IsNullOrEmpty(_dndHash) ? highlightDnd : null);
      }
    }

    /// <summary>
    /// Opens the variables window on the first overridden property whose varName matches; when none
    /// matches, nothing opens.
    /// </summary>
    [Function("open_instance_variable", "", "Open room instance variable", "function")]
    public void HighlightObjectProperty(GMRInstance _instance, string _variableName)
    {
      if (RoomEditArea != null)
      {
        ResourceList<GMOverriddenProperty> properties = _instance.properties;
        if (properties != null)
        {
          foreach (GMOverriddenProperty property in properties)
          {
            if (property.varName == _variableName)
            {
              RoomEditArea.OpenInstanceVariablesWindow(_instance, true, true, property.propertyId, null);
              return;
            }
          }
        }
      }
    }

    /// <summary>
    /// Each GMRItem among the controllers gets a properties window; the third argument is true only
    /// when exactly one controller was passed.
    /// </summary>
    [Function("open_item_properties", "", "Open room item properties", "function")]
    public void OpenRoomItemProperties(List<ResourceBase> _controllers)
    {
      if (RoomEditArea != null)
      {
        foreach (ResourceBase controller in _controllers)
        {
          GMRItem item = controller as GMRItem;
          if (item != null)
          {
            RoomEditArea.OpenItemProperties(item, true, _controllers.Count == 1);
          }
        }
      }
    }

    /// <summary>
    /// The shared layer node menu is created the first time any node is built and attached to the
    /// first layer_editlabel label in the node's gadgets.
    /// </summary>
    [Function("create_layer_node_contents", "", "Create the gadgets to go inside a layer node", "command")]
    public List<IGadget> CreateLayerNode(GMRLayer _layer)
    {
      List<IGadget> gadgets = IDEPackage.WindowManager.CreateLayout("RoomEditor_LayerNode");

      if (ms_layerNodeMenu == null)
      {
        CreateLayerNodeMenu(IDEPackage.WindowManager);
      }

      if (ms_layerNodeMenu != null)
      {
        // attach the context menu to the node label
        foreach (GUIBase gadget in gadgets)
        {
          Label label = gadget.FindGadget<Label>("layer_editlabel", true);
          if (label != null)
          {
            ms_layerNodeMenu.AttachToGadget(label, true);
            break;
          }
        }
      }

      return gadgets;
    }

    /// <summary>
    /// Wires every entry of the shared layer node menu. Sub entries add inside the clicked layer,
    /// while root entries use the selection or the room top with folder nesting off. Each time the
    /// menu's active state changes, it binds to the clicked layer, and the inherit options become
    /// active only for layers whose parent is another layer.
    /// </summary>
    public static void CreateLayerNodeMenu(IWindowInterface _windowManager)
    {
      List<IGadget> gadgets = _windowManager.CreateLayout("RoomEditor_LayerNodeContextMenu");
      if (gadgets != null && gadgets.Count > 0)
      {
        ContextMenu menu = gadgets[0] as ContextMenu;
        ms_layerNodeMenu = menu;

        InitAddLayerButton<GMRInstanceLayer>("add_sub_instance", "Instances_", menu, true, false);
        InitAddLayerButton<GMRBackgroundLayer>("add_sub_background", "Backgrounds_", menu, true, false);
        InitAddLayerButton<GMRTileLayer>("add_sub_tile", "Tiles_", menu, true, false);
        InitAddLayerButton<GMRPathLayer>("add_sub_path", "Path_", menu, true, false);
        InitAddLayerButton<GMRAssetLayer>("add_sub_asset", "Assets_", menu, true, false);
        InitAddLayerButton<GMREffectLayer>("add_sub_effect", "Effect_", menu, true, false, RoomEffectsManager.FeatureEnabled);
        InitAddLayerButton<GMRLayer>("add_sub_folder", "Folder_", menu, true, false);
        InitAddLayerButton<GMRInstanceLayer>("add_root_instance", "Instances_", menu, false, false);
        InitAddLayerButton<GMRBackgroundLayer>("add_root_background", "Backgrounds_", menu, false, false);
        InitAddLayerButton<GMRTileLayer>("add_root_tile", "Tiles_", menu, false, false);
        InitAddLayerButton<GMRPathLayer>("add_root_path", "Path_", menu, false, false);
        InitAddLayerButton<GMRAssetLayer>("add_root_asset", "Assets_", menu, false, false);
        InitAddLayerButton<GMREffectLayer>("add_root_effect", "Effect_", menu, false, false, RoomEffectsManager.FeatureEnabled);
        InitAddLayerButton<GMRLayer>("add_root_folder", "Folder_", menu, false, false);
        InitDeleteLayerButton("delete_layer", menu);
        InitDuplicateLayerButton("duplicate_layer", menu);
        InitRenameLayerButton("rename_layer", menu);

        MenuEntry inheritSubLayers = menu.FindGadget<MenuEntry>("inherit_sub_layers", true);
        MenuEntry inheritVisibility = menu.FindGadget<MenuEntry>("inherit_visibility", true);

        if (inheritSubLayers != null && inheritSubLayers.CheckBox != null)
        {
          // The checkboxes bind by property name, so they edit the bound layer's inheritSubLayers
          // and inheritVisibility directly.
          inheritSubLayers.CheckBox.BindPropertyName = "inheritSubLayers";
        }

        if (inheritVisibility != null && inheritVisibility.CheckBox != null)
        {
          inheritVisibility.CheckBox.BindPropertyName = "inheritVisibility";
        }

        menu.OnActiveStateChange += (bool _state) =>
        {
          GMRLayer layer = RetrieveContextMenuActivatedLayer(menu);
          if (layer != null)
          {
            menu.BindModelObject(layer);

            // inheritance only applies to layers inside another layer
            if (inheritSubLayers != null)
            {
              inheritSubLayers.Active = layer.parent.resource is GMRLayer;
            }

            if (inheritVisibility != null)
            {
              inheritVisibility.Active = layer.parent.resource is GMRLayer;
            }
          }
        };
      }
    }

    /// <summary>
    /// Sets the edit-area selection. The first selected layer, or null for an empty list, becomes
    /// the layer properties target, and RoomTools is told about the selection. RoomTools must
    /// already exist.
    /// </summary>
    [Function("layers_selected", "", "Respond to a layer being selected in the layer view", "command")]
    public void LayersSelectedInView(ResourceList<GMRLayer> _layers)
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.SelectedLayers = _layers;
      }

      LayerPropertiesResource = _layers != null && _layers.Count > 0 ? _layers[0] : null;
      RoomTools.OnLayersSelected(LayerPropertiesResource, _layers);
    }

    [Function("layer_contents_selected", "", "Respond to layer contents being selected in the layer properties view", "command")]
    public void InstancesSelectedInView(List<ResourceBase> _selections)
    {
      // Forwards a selection made in the layer properties view to the edit area.
      if (RoomEditArea != null)
      {
        RoomEditArea.SelectItems(_selections);
      }
    }

    public void ActivateToolKeyboardShortcut(Type _tooltype, bool _autoactivate, ToolKeyboardShortcutCallback _callback)
    {
      // Tool keyboard shortcuts are ignored until RoomTools exists.
      if (RoomTools != null)
      {
        RoomTools.Tools_ActivateKeyCombo(_tooltype, _autoactivate, _callback);
      }
    }

    /// <summary>
    /// Creates the shared window for the active module when it is missing, then focuses it. The
    /// Open commands for layer properties, instance creation order and layer view below follow the
    /// same pattern.
    /// </summary>
    [Function("open_room_properties", "", "open the room properties window", "command")]
    [InputDefault("CTRL+ALT+R", eInputLevel.Module, "", "")]
    public void OpenRoomProperties()
    {
      if (ms_roomPropertiesWindow == null)
      {
        CreateRoomPropertiesWindow(ms_activeModule);
      }

      if (ms_roomPropertiesWindow != null)
      {
        IDEPackage.WindowManager.SetFocus(ms_roomPropertiesWindow, true, false, true);
      }
    }

    [Function("open_layer_properties", "", "open the layer properties", "command")]
    [InputDefault("CTRL+ALT+P", eInputLevel.Module, "", "Open Layer Properties")]
    public void OpenLayerProperties()
    {
      if (ms_layerPropertiesWindow == null)
      {
        CreateLayerPropertiesWindow(ms_activeModule);
      }

      if (ms_layerPropertiesWindow != null)
      {
        IDEPackage.WindowManager.SetFocus(ms_layerPropertiesWindow, true, false, true);
      }
    }

    [Function("open_instance_creation_order", "", "open the instance creation order", "command")]
    [InputDefault("CTRL+ALT+I", eInputLevel.Module, "", "")]
    public void OpenInstanceCreationOrder()
    {
      if (ms_instanceCreationWindow == null)
      {
        CreateInstanceCreationOrderWindow(ms_activeModule);
      }

      if (ms_instanceCreationWindow != null)
      {
        IDEPackage.WindowManager.SetFocus(ms_instanceCreationWindow, true, false, true);
      }
    }

    [Function("open_layer_view", "", "open the layer view", "command")]
    [InputDefault("CTRL+ALT+L", eInputLevel.Module, "", "")]
    public void OpenLayerView()
    {
      if (ms_layerWindow == null)
      {
        CreateLayersWindow(ms_activeModule);
      }

      if (ms_layerWindow != null)
      {
        IDEPackage.WindowManager.SetFocus(ms_layerWindow, true, false, true);
      }
    }

    /// <summary>
    /// Destroys all four shared windows and recreates the three default ones with default docking.
    /// The instance creation order window is not recreated, and the tool windows are reset last.
    /// </summary>
    [Function("reset_windows", "", "reset the window layouts", "command")]
    public void ResetWindows()
    {
      if (ms_layerWindow != null)
      {
        ms_layerWindow.Destroy();
        ms_layerWindow = null;
      }

      if (ms_layerPropertiesWindow != null)
      {
        ms_layerPropertiesWindow.Destroy();
        ms_layerPropertiesWindow = null;
      }

      if (ms_roomPropertiesWindow != null)
      {
        ms_roomPropertiesWindow.Destroy();
        ms_roomPropertiesWindow = null;
      }

      if (ms_instanceCreationWindow != null)
      {
        ms_instanceCreationWindow.Destroy();
        ms_instanceCreationWindow = null;
      }

      CreateLayersWindow(ms_activeModule);
      CreateLayerPropertiesWindow(ms_activeModule);
      CreateRoomPropertiesWindow(ms_activeModule);
      RoomTools.ResetWindows();
    }

    [Function("cut_selection", "", "cut selected items from layers", "command")]
    [InputDefault("CTRL+X", eInputLevel.Module, "", "Cut")]
    public void CutSelection()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.CutSelection();
      }
    }

    [Function("cut_selection_win", "", "cut selected items from layers", "command")]
    [InputDefault("SHIFT+Delete", eInputLevel.Module, "", "")]
    public void CutSelection_Win()
    {
      // Forwards the alternate shortcut only when the platform OSType is not 1; the copy and paste
      // variants below follow the same rule.
      if (global::Core.CoreOS.System.Platform.OSType != 1)
      {
        CutSelection();
      }
    }

    [Function("copy_selection", "", "copy selected items from layers", "command")]
    [InputDefault("CTRL+C", eInputLevel.Module, "", "Copy")]
    public void CopySelection()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.CopySelection(true);
      }
    }

    [Function("copy_selection_win", "", "copy selected items from layers", "command")]
    [InputDefault("CTRL+Insert", eInputLevel.Module, "", "")]
    public void CopySelection_Win()
    {
      if (global::Core.CoreOS.System.Platform.OSType != 1)
      {
        CopySelection();
      }
    }

    [Function("paste_selection", "", "paste selected items from layers", "command")]
    [InputDefault("CTRL+V", eInputLevel.Module, "", "Paste")]
    public void PasteSelection()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.PasteSelection();
      }
    }

    [Function("paste_selection_Win", "", "paste selected items from layers", "command")]
    [InputDefault("SHIFT+Insert", eInputLevel.Module, "", "")]
    public void PasteSelection_Win()
    {
      if (global::Core.CoreOS.System.Platform.OSType != 1)
      {
        PasteSelection();
      }
    }

    [Function("move_selection_left", "", "move selected items left", "command")]
    [InputDefault("Left", eInputLevel.Module, "", "")]
    public void MoveSelectionLeft()
    {
      if (RoomEditArea != null)
      {
        // Arrow keys move the selection by one unit; the y sign is negative for up and positive
        // for down.
        RoomEditArea.MoveSelection(-1.0f, 0.0f);
      }
    }

    [Function("move_selection_right", "", "move selected items right", "command")]
    [InputDefault("Right", eInputLevel.Module, "", "")]
    public void MoveSelectionRight()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.MoveSelection(1.0f, 0.0f);
      }
    }

    [Function("move_selection_up", "", "move selected items up", "command")]
    [InputDefault("Up", eInputLevel.Module, "", "")]
    public void MoveSelectionUp()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.MoveSelection(0.0f, -1.0f);
      }
    }

    [Function("move_selection_down", "", "move selected items down", "command")]
    [InputDefault("Down", eInputLevel.Module, "", "")]
    public void MoveSelectionDown()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.MoveSelection(0.0f, 1.0f);
      }
    }

    [Function("flip_selection_x", "", "flip selected items horizontally", "command")]
    [InputDefault("SHIFT+X", eInputLevel.Module, "", "")]
    public void FlipSelectionX()
    {
      if (RoomEditArea != null)
      {
        // The third FlipSelection argument is true for the group variants on the plain X and Y
        // keys and false for the SHIFT variants; the last argument is the undo description.
        RoomEditArea.FlipSelection(true, false, false, "flip selection x");
      }
    }

    [Function("flip_group_selection_x", "", "flip selected items horizontally", "command")]
    [InputDefault("X", eInputLevel.Module, "", "")]
    public void FlipGroupSelectionX()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.FlipSelection(true, false, true, "flip selection group x");
      }
    }

    [Function("flip_selection_y", "", "flip selected items vertically", "command")]
    [InputDefault("SHIFT+Y", eInputLevel.Module, "", "")]
    public void FlipSelectionY()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.FlipSelection(false, true, false, "flip selection y");
      }
    }

    [Function("flip_group_selection_y", "", "flip selected items vertically", "command")]
    [InputDefault("Y", eInputLevel.Module, "", "")]
    public void FlipGroupSelectionY()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.FlipSelection(false, true, true, "flip selection group y");
      }
    }

    [Function("rename_layer", "", "rename the currently selected layer", "command")]
    [InputDefault("F2", eInputLevel.Module, "", "Rename")]
    public void RenameSelectedLayer()
    {
      // When the layers window has focus, either directly or as the dock item wrapping it, F2
      // renames the selected layer; otherwise it starts editing the room tab title.
      GUIBase activeWindow = IDEPackage.WindowManager.ActiveWindow;
      DockItem dockItem = activeWindow as DockItem;

      // rename the layer if the layer view has focus, otherwise rename the room
      if (activeWindow == ms_layerWindow || (dockItem != null && dockItem.SourceWindow == ms_layerWindow))
      {
        Command.execute("rename_selected_layer", RoomResource);
        return;
      }

      if (RoomTab != null)
      {
        RoomTab.EditTabTitle();
      }
    }

    [Function("toggle_grid", "", "toggle grid overlay", "command")]
    [InputDefault("G", eInputLevel.Module, "", "")]
    public void ToggleGrid()
    {
      // Uses RoomEditArea and its grid without null checks, so the editor must be fully
      // initialised.
      RoomEditArea.RoomGrid.DisplayGrid = !RoomEditArea.RoomGrid.DisplayGrid;
    }

    [Function("room_area_zoom_in", "", "room area zoom in", "command")]
    [InputDefault("CTRL+Equals", eInputLevel.Module, "CTRL =", "Zoom In")]
    public void RoomEditAreaZoomIn()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.ZoomIn();
      }
    }

    [Function("room_area_zoom_out", "", "room area zoom out", "command")]
    [InputDefault("CTRL+Minus", eInputLevel.Module, "CTRL -", "Zoom Out")]
    public void RoomEditAreaZoomOut()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.ZoomOut();
      }
    }

    [Function("room_area_zoom_reset", "", "room area zoom reset", "command")]
    [InputDefault("CTRL+Enter", eInputLevel.Module, "", "Zoom Reset")]
    public void RoomEditAreaZoomReset()
    {
      if (RoomEditArea != null)
      {
        RoomEditArea.ZoomReset();
      }
    }

    [Function("toggle_grid_snap", "", "show grid settings", "command")]
    [InputDefault("CTRL+G", eInputLevel.Module, "", "Toggle Grid Snap")]
    public void ToggleGridSnap()
    {
      RoomEditArea.RoomGrid.SnapToGrid = !RoomEditArea.RoomGrid.SnapToGrid;
    }

    [Function("seq_smartguide_toggle_vis", "", "toggle smart guide & ruler visibility", "command")]
    [InputDefault("CTRL+Semicolon", eInputLevel.Module, "", "")]
    public void SmartGuides_ToggleVisible()
    {
      // The null-conditional calls make these smart-guide toggles no-ops when the edit area or its
      // guides are absent.
      RoomEditArea?.SmartGuides?.ToggleEnabled();
    }

    [Function("seq_smartguide_toggle_rulerlock", "", "toggle smart guide ruler lock", "command")]
    [InputDefault("CTRL+ALT+SHIFT+Semicolon", eInputLevel.Module, "", "")]
    public void SmartGuides_ToggleRulerLock()
    {
      RoomEditArea?.SmartGuides?.ToggleRulerLock();
    }

    [Function("seq_smartguide_toggle_snapping", "", "toggle smart guide snapping", "command")]
    [InputDefault("CTRL+SHIFT+Semicolon", eInputLevel.Module, "", "")]
    public void SmartGuides_ToggleSnapping()
    {
      RoomEditArea?.SmartGuides?.ToggleSnapping();
    }

    // constructor
    public void Initialise(ModulePackage _ide)
    {
      // Handles three kinds of first parameter: a saved layout node, a room bookmark, or a list of
      // room ids. Every path that does not return early reaches the deactivation at the end,
      // including a false return from LoadProjectLayout and a list whose rooms are all already
      // open.
      IDEPackage = _ide;

      m_roomResource = null;

      if (_ide.Params != null && _ide.Params.Length != 0)
      {
        // open on xml if possible
        if (_ide.Params[0] is XmlNode)
        {
          if (LoadProjectLayout(_ide.Params[0] as XmlNode))
          {
            return;
          }
        }
        else if (_ide.Params[0] is RoomEditor_Room.RoomBookmark)
        {
          // bookmarks
          GetBookmark(_ide.Params[0] as RoomEditor_Room.RoomBookmark);
          return;
        }
        else if (_ide.Params[0] is IReadOnlyList<IdReference>)
        {
          var ids = (IReadOnlyList<IdReference>)_ide.Params[0];
          var remainingIds = new List<IdReference>();
          
          foreach (var id in ids)
          {
            KeyValuePair<RoomEditorModule, TabItem> moduleTabItemPair;
            // A room that is already open is handled by its existing module: its tab is activated,
            // the shared windows are rebound and shown, and any search result is forwarded to it.
            if (OpenRooms.TryGetValue(id, out moduleTabItemPair))
            {
              TabItem workspaceTab = moduleTabItemPair.Value;
              RoomEditorModule module = moduleTabItemPair.Key;

              // room is already open
              // make sure the room tab is visible
              workspaceTab.TabControlGadget.ActivateTab(workspaceTab);
              module.IDEPackage.WindowManager.SetFocus(module.RoomEditArea, true, false, true);

              // receive exising module and show the correct windows
              UpdateRoomWindows(module);

              // undock the room windows as necessary if this tab is already active (window may have been closed in change layout)
              HideRoomWindows(false);

              //send CodeExplorer highlight command
              if ((IDEPackage.Params.Length > 1) && (IDEPackage.Params[1] is Result))
              {
                // A search Result in Params[1] opens code when both line and character are set, as
                // instance creation code when the result carries an instance and as room creation
                // code otherwise; a variables result opens the instance variable instead.
                Result result = (Result)IDEPackage.Params[1];

                GMRInstance instance = result.subId?.resource as GMRInstance;

                if ((-1 != result.lineNum) && (-1 != result.charNum))
                {
                  if (instance != null)
                    Command.execute_object(OpenInstanceCreationCode, moduleTabItemPair.Key, instance, result.matched, result.lineNum, result.charNum, result.DnDHash);
                  else
                    Command.execute_object(OpenCreationCode, moduleTabItemPair.Key, result.matched, result.lineNum, result.charNum, result.DnDHash);
                }
                else if (result.type == SearchReplace.FindType.VARIABLES)
                {
                  Command.execute_object(OpenInstanceVariable, moduleTabItemPair.Key, instance, result.ObjectVariableName);
                }
              }
            }
            else
            {
              // load the room editor for this resource
              remainingIds.Add(id);
            }
          }

          if (remainingIds.Count > 0)
          {
            // This instance opens only the first unopened room. The others are sent through
            // open_room_editor one by one, each creating its own module on the desktop of the
            // source tab in Params[2], when given.
            IdReference id = remainingIds[0];

            // sourceIndex stays -1 when there is no source tab.
            TabItem sourceTab = (IDEPackage.Params.Length>2) ? IDEPackage.Params[2] as TabItem : null;
            int sourceIndex = (sourceTab != null ? IDEPackage.WindowManager.FindContainingDesktop(sourceTab) : -1);
            InitRoomEditor(IDEPackage.WindowManager.OpenDesktopTab(id.name, true, sourceIndex), id);
            RoomId = id;
            IDEPackage.WindowManager.SetFocus(RoomEditArea, true, false, true);

            //send CodeExplorer highlight command
            if ((IDEPackage.Params.Length > 1) && (IDEPackage.Params[1] is Result))
            {
              Result result = (Result)IDEPackage.Params[1];

              GMRInstance instance = result.subId?.resource as GMRInstance;

              if ((-1 != result.lineNum) && (-1 != result.charNum))
              {
                if (instance != null)
                  Command.execute_object(OpenInstanceCreationCode, this, instance, result.matched, result.lineNum, result.charNum, result.DnDHash);
                else
                  Command.execute_object(OpenCreationCode, this, result.matched, result.lineNum, result.charNum, result.DnDHash);
              }
              else if (result.type == SearchReplace.FindType.VARIABLES)
              {
                Command.execute_object(OpenInstanceVariable, this, instance, result.ObjectVariableName);
              }
            }

            //open the other resources if the first one works out
            for (int index = 1; index < remainingIds.Count; ++index)
            {
              Command.execute("open_room_editor", new List<IdReference>() { remainingIds[index] }, null, sourceTab);
            }

            return;
          }
        }
      }

      PluginManager.DeactivatePlugin(typeof(RoomEditorModule), this);
    }

    /// <summary>
    /// Retrieve a bookmark
    /// </summary>
    [Function("set_bookmark", "", "Set a bookmark", "function")]
    public Bookmark SetBookmark()
    {
      // store room editor item?
      return RoomEditArea.SetBookmark();
    }

    /// <summary>
    /// Restore a saved bookmark
    /// </summary>
    public void GetBookmark(Bookmark _bookmark)
    {
      // Applies a room bookmark. If this editor shows the room, it applies directly. If another
      // module shows it, that module's tab is activated, it receives the bookmark and this module
      // deactivates. Otherwise a new tab is opened and bound, and the recursive call then takes
      // the first branch; the outer call still issues update_bookmark afterwards.
      RoomEditor_Room.RoomBookmark bookmark = _bookmark as RoomEditor_Room.RoomBookmark;
      if (bookmark == null)
      {
        return;
      }

      // if the current module has edited the same room, bookmark it
      // easier to use the resource in case open tabs are placed in the same desktop window
      if (RoomResource != null && RoomResource.id == bookmark._roomId)
      {
        RoomEditArea.GetBookmark(bookmark);
        return;
      }

      KeyValuePair<RoomEditorModule, TabItem> moduleTabItemPair;
      if (OpenRooms.TryGetValue(bookmark._roomId, out moduleTabItemPair))
      {
        // place on active tab and trigger the plugin that needs to be bookmarked to become active
        moduleTabItemPair.Value.TabControlGadget.ActivateTab(moduleTabItemPair.Value);

        // bookmark on other module
        bookmark._owner = moduleTabItemPair.Key;
        moduleTabItemPair.Key.GetBookmark(bookmark);

        // deactivate this module because other editor is needed for the bookmark (could take a while for it to become active)
        PluginManager.DeactivatePlugin(GetType(), this);
      }
      else
      {
        // open new room tab
        GMRoom roomResource = bookmark._roomId?.resource as GMRoom;
        if (roomResource != null)
        {
          TabItem resourceTab = IDEPackage.WindowManager.OpenDesktopTab(roomResource.name, true, -1);
          resourceTab.TabControlGadget.ActivateTab(resourceTab);

          InitRoomEditor(resourceTab, bookmark._roomId);
          RoomId = roomResource.id;

          bookmark._owner = this;
          GetBookmark(bookmark);
        }
        else
        {
          // remove plugin next time
          PluginManager.DeactivatePlugin(GetType(), this);
          return;
        }
      }

      // bookmark may need to be updated
      Command.execute("update_bookmark", bookmark);
    }

    /// <summary>
    /// Retrieve a bookmark of the currently open gadget on the room creation code window, if any
    /// </summary>
    public RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget SetRoomCreationCodeGadgetBookmark()
    {
      // Returns null unless the creation code window exists and is the active window; the bookmark
      // captures the chain position and the document's cursor.
      RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget bookmark = null;
      if (m_creationCodeWindow != null && IDEPackage.WindowManager.ActiveWindow == m_creationCodeWindow)
      {
        bookmark = new RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget();
        bookmark._workspaceInfo = new FloatingWorkspaceAreaInfo(m_creationCodeChain, "FloatingWorkspaceArea");
        bookmark._creationCode = new DocumentBookmark(IDEPackage, m_creationCodeWindow, false);
      }
      return bookmark;
    }

    /// <summary>
    /// Restore a saved bookmark of the currently open gadget on the room creation code window, if any
    /// </summary>
    public void GetRoomCreationCodeGadgetBookmark(RoomEditor_Room.RoomBookmark.RoomCreationCodeGadget _bookmark)
    {
      // Opens or restores the creation code window, moves its chain back to the saved position,
      // and places the cursor only when both column and line are non-negative.
      if (_bookmark == null)
      {
        return;
      }

      // ensure the window exists ... will move to each tab
      OpenRoomCreationCode();

      // restore the previous window position
      m_creationCodeChain.RestoreFloatingWorkspaceAreaInfo(_bookmark._workspaceInfo);

      // move to bookmarked tab and position
      // may only be one script tab, as it will open on the linked window or create the link when to do that
      TextDocumentTabItem textDocument = m_creationCodeWindow.FindGadget<TextDocumentTabItem>("text_editor_tab", true);
      if (textDocument != null)
      {
        int column = _bookmark._creationCode._column;
        int line = _bookmark._creationCode._line;

        if (column >= 0 && line >= 0)
        {
          FendaRen.DocumentView document = textDocument.GetDocument();
          if (document != null)
          {
            document.SetCursorToPosition(column, line);
          }
        }

        // ensure focus
        IDEPackage.WindowManager.SetFocus(textDocument.TabPanel, true, false, true);
      }
    }


    /// <summary>
    /// Registers and caches the settings. Any change whose key contains "Room Editor" reloads them
    /// and raises OnSettingsChanged, and OnGridSettingsChanged is raised only when the grid
    /// settings key is among the changes.
    /// </summary>
    public static void PluginInitialised()
    {
      PreferencesManager.Register(typeof(RoomEditorSettings));
      RoomEditorSettings = PreferencesManager.Get<RoomEditorSettings>();

      // preferences change
      PreferencesManager.OnChange += (List<string> _settings) =>
      {
        if (_settings.Any(_s => _s.Contains("Room Editor")))
        {
          RoomEditorSettings = PreferencesManager.Get<RoomEditorSettings>();
          if (OnGridSettingsChanged != null)
          {
            if (_settings.Any(_s => _s.Contains("cloud.Room Editor.Grid Settings")))
            {
              OnGridSettingsChanged.Throw(RoomEditorSettings.GridDisplaySettings);
            }
          }

          if (OnSettingsChanged != null)
          {
            OnSettingsChanged.Throw(RoomEditorSettings);
          }
        }
      };
    }

    /// <summary>
    /// Each loaded plugin assembly is scanned, so room tools defined in any plugin are registered.
    /// </summary>
    public static void RegisterTools()
    {
      foreach (Plugin plugin in IDE.GetPlugins())
      {
        RoomEditor_Tools.RegisterTools(plugin.TheAssembly);
      }
    }

    /// <summary>
    /// Always adds the new layer at index 0 of the room's top-level list, named with the same
    /// suffix rule as the add-layer buttons. The layer object is created outside the undo action,
    /// so the instance returned is the one inserted. It returns null when the room has no layer
    /// list.
    /// </summary>
    public GMRLayer CreateNewRoomLayer<T>(string _defaultName) where T : GMRLayer, new()
    {
      var undoContext = RoomResource;
      var layers = RoomResource.layers;

      if (layers != null)
      {
        var newLayer = new T();

        UndoManager.DoUndoableAction("Add Room Layer", undoContext, () =>
        {
          var allLayers = GMRoomHelper.RetrieveAllSubLayers(RoomResource.layers);

          int i = 1;
          foreach (var layer in allLayers)
          {
            int numval;
            if (layer.name.StartsWith(_defaultName) && int.TryParse(layer.name.Remove(0, _defaultName.Length), out numval))
            {
              i = Math.Max(numval + 1, i);
            }
          }

          newLayer.name = _defaultName + i;

          // insert the new layer
          layers.Insert(0, newLayer);

          // change the main room layers

          newLayer.parent = RoomResource.id;
          RoomResource.layers = layers;

          newLayer.Finalise();
          
        }, null);

        return newLayer;
      }
      return null;
    }

    /// <summary>
    /// Only instance and asset layer types are accepted; any other type throws. After the layer is
    /// created, First finds the edit-area layer gadget bound to it and throws if none exists. Each
    /// of its child gadgets receives the drop, and then the new layer is selected.
    /// </summary>
    public void CreateLayerAndAddGadget(List<GUIBase> _gadgets, Type layerType, float _mouseX, float _mouseY)
    {
      GMRLayer newLayer = null;

      if (layerType == typeof(GMRInstanceLayer))
      {
        newLayer = CreateNewRoomLayer<GMRInstanceLayer>("Instances_");        
      }
      else if (layerType == typeof(GMRAssetLayer))
      {
        newLayer = CreateNewRoomLayer<GMRAssetLayer>("Assets_");
      }
      else
      {
        throw new Exception("Layer type is not handled");
      }

      RoomEditArea.GetAllGadgets().First(x => x is RoomEditor_Layer && (x as RoomEditor_Layer).BoundLayer == newLayer)
        .Gadgets.ForEach(x => x.OnGadgetDropped.Throw(_gadgets, _mouseX, _mouseY));


      // focus the new layer
      var layerList = new ResourceList<GMRLayer>() { newLayer };
      LayersSelectedInView(layerList);
      Command.execute("select_layers", RoomResource, layerList, layerList[0]);
    }

    public static ConfirmDialog CreateConfirmNewLayerDialog(List<GUIBase> _gadgets, RoomEditor_Room _room, float _mouseX, float _mouseY)
    {
      string message = null;
      string stringTag = null;
      Type layerType = null;

      // Instance layers take precedence: if any dragged gadget's tagged resource type fits an
      // instance layer, that layer type is offered, even when others fit an asset layer.
      if (_gadgets.Any(x => GMRInstanceLayer.LayerAcceptsType((x.Tag as IdReference)?.type)))
      {
        layerType = typeof(GMRInstanceLayer);
        message = "RoomEditor_InvalidDragGadgetCreateNewLayer_Instance";
        stringTag = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewInstanceLayer";
      }
      else if (_gadgets.Any(x => GMRAssetLayer.LayerAcceptsType((x.Tag as IdReference)?.type)))
      {
        layerType = typeof(GMRAssetLayer);
        message = "RoomEditor_InvalidDragGadgetCreateNewLayer_Asset";
        stringTag = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewAssetLayer";
      }

      if (layerType != null)
      {
        // The dragged gadgets are copied so the dialog callback still has them after the drag
        // ends. The list is cleared whatever the answer, and the layer is created only on Yes.
        ms_pendingDraggedGadgets = new List<GUIBase>(_gadgets);
        return ConfirmDialog.ShowDialog("CreateNewLayerCancelDialog", (ConfirmDialog.eResult _result) =>
        {
          if (_result == ConfirmDialog.eResult.Result_Yes)
          {
            _room.OwnerModule.CreateLayerAndAddGadget(ms_pendingDraggedGadgets, layerType, _mouseX, _mouseY);
          }
          ms_pendingDraggedGadgets.Clear();
          ms_pendingDraggedGadgets = null;
        }, message, "Dialog_Confirm", stringTag, true, _room.WindowInterface.FindContainingDesktop(_room));
      }
      else
      {
        // When no dragged resource fits either layer type, only a message dialog with a checkbox
        // is shown, and no callback runs.
        return ConfirmDialog.ShowDialog("MessageDialogCheckbox", null, "RoomEditor_InvalidDragGadget", "Dialog_Confirm", "cloud.Room Editor.Confirm Dialogs.invalidDragResources", true, _room.WindowInterface.FindContainingDesktop(_room));
      }
    }

    /// <summary>
    /// Create a confirmation dialog that shows selected children and confirms delete selection
    /// </summary>
    public static ConfirmDialog CreateConfirmDeleteDialog(string _layoutname, ConfirmDialog.ConfirmDialogResult _ondialogconfirm, string _message, List<string> _messageargs, string _doNotShowAgainPreferenceName)
    {
      // Shows a warning dialog that forwards the result to the caller. When the dialog is created,
      // it gets the delete dialog style and the message arguments, if any are given.
      ConfirmDialog dialog = ConfirmDialog.ShowDialog(_layoutname, (ConfirmDialog.eResult _result) =>
      {
        _ondialogconfirm(_result);
      }, _message, "Dialog_Warning", _doNotShowAgainPreferenceName);

      // set rectangle with max lines
      if (dialog != null)
      {
        dialog.StyleName = "room_delete_parentitems_dialog";

        if (_messageargs != null)
        {
          // localize message
          dialog.MessageLabel.LocalisationArguments = _messageargs.ToArray();
        }
      }

      return dialog;
    }

    /// <summary>
    /// Create a string containing items delimited by comma 
    /// </summary>
    public static string CreateNameListString<T>(List<T> _list)
    {
      // Joins the name member of each item, read dynamically, with ", ", then trims the trailing
      // commas and spaces. Example: items named A and B give "A, B"; an empty list gives "".
      string retval = "";
      foreach (T t in _list)
      {
        retval += ((dynamic)t).name + ", ";
      }

      return retval.TrimEnd(new char[] { ',', ' ' });
    }

    #endregion


    #region Disposable
    /// <summary>
    /// Runs the managed cleanup once and suppresses the finalizer, which would otherwise call
    /// Dispose(false).
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposed flag makes repeat calls no-ops. Managed cleanup runs only when called from
    /// Dispose: tile layer shutdown, the tools notification, unbinding the room, and unregistering
    /// this module's shortcut buttons.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          // set all textures returned by this plugin
          // dispose of all tiles in unused tile sets returned by this plugin
          RoomEditor_TileLayer.RoomEditor_TileLayer_Quit();
          if (RoomTools != null)
          {
            RoomTools.OnRoomEditorDisposed();
          }
          // Setting RoomId to null runs the setter, which stops watching the room and unbinds the
          // edit area and grid.
          RoomId = null;

          KeyboardShortcutManager.UnregisterModuleButtons("Room Editor", this);
        }

        disposed = true;
      }
    }

    // Use C# destructor syntax for finalization code.
    // This destructor will run only if the Dispose method
    // does not get called.
    // It gives your base class the opportunity to finalize.
    // Do not provide destructors in types derived from this class.
    ~RoomEditorModule()
    {
      // Do not re-create Dispose clean-up code here.
      // Calling Dispose(false) is optimal in terms of
      // readability and maintainability.
      Dispose(false);
    }
    #endregion
  }
}
