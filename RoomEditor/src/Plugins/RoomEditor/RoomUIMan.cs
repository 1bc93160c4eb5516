using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.RoomEditor;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using System;
using System.Collections.Generic;
using RoomEditor.Tools;
using RoomEditor.SnapPanel;
using System.Linq;
using static SolbeTec.IDE;
using RoomEditor;
using System.Runtime.InteropServices;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.TextEditor;
using Utils = SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.RoomEditor
{
    internal partial class RoomUIMan
    {
        /// <summary>
        /// Backing field for RoomUI. Always assign through the property, because the setter moves
        /// the OnDeleted and change-watch subscriptions from the old value to the new one.
        /// </summary>
        private Resources.GMRoomUI mRoomUI;
        /// <summary>
        /// Rebound every frame by OnProcess to the active room editor whose DesktopId matches this
        /// manager's. While it is null, OnProcess does nothing further and RoomEditArea and
        /// ActiveRoom also read as null.
        /// </summary>
        private RoomEditorModule mActiveRoomEditor;
        /// <summary>
        /// Set by the RoomUI setter and by the layer-change event. OnProcess clears it by calling
        /// UpdateLayers, which rebuilds the per-layer gadgets in UIContainer.
        /// </summary>
        private bool m_bUpdateLayers = false;
        /// <summary>
        /// Raised when the RoomUI changes or when any lock/visibility item reports a "visible"
        /// change. UpdateLayerVisibility consumes it on the next OnProcess.
        /// </summary>
        private bool m_bUpdateLayerVisibility = false;
        /// <summary>
        /// Cached union of visible item areas, rebuilt by CalculateUIItemBounds only while
        /// m_roomItemBoundsDirty is set.
        /// </summary>
        private rect m_roomItemBounds;
        /// <summary>
        /// Internal so other classes can invalidate the cached bounds. It starts true, so the first
        /// GetUIItemTotalBounds call computes the bounds.
        /// </summary>
        internal bool m_roomItemBoundsDirty = true;
        /// <summary>
        /// Overlay box that names the single selected resource or the drop target.
        /// UpdateItemHeaderGadgets enables it and places it just above that resource's bounding
        /// box.
        /// </summary>
        private CanvasItemStack mSelectedItemBox;
        /// <summary>
        /// Overlay box for the hovered resource. It is hidden whenever the hovered resource is the
        /// one already shown in mSelectedItemBox.
        /// </summary>
        private CanvasItemEntry mHoverItemBox;

        /// <summary>
        /// Rebuilt from scratch in every pre-render by BuildSelectedNodesRenderMap, then read in
        /// post-render by RenderSelectedNodeOutlines. A resource therefore appears at most once,
        /// with its drawing style merged in the map.
        /// </summary>
        private System.Collections.Generic.Dictionary<Resources.ResourceBase, RoomUIMan.RenderInfo> mNodeRenderMap = new System.Collections.Generic.Dictionary<Resources.ResourceBase, RoomUIMan.RenderInfo>();
        /// <summary>
        /// Maps each item to its ImageInfo. The Area polygon in that info is what every item hit
        /// test and bounds calculation in this class relies on.
        /// </summary>
        internal System.Collections.Generic.Dictionary<Resources.GMRItem, ImageInfo> m_itemInfoMap = new System.Collections.Generic.Dictionary<Resources.GMRItem, ImageInfo>();
        /// <summary>
        /// One manager per desktop id. GetOrCreateRoomUIMan adds entries and Dispose removes them,
        /// which is why code that disposes managers must not be enumerating this map at the same
        /// time.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, RoomUIMan> ms_roomUIManagers = new System.Collections.Generic.Dictionary<int, RoomUIMan>();

        /// <summary>
        /// The kind of FlexPanel move drag. MoveDrag picks it again on every move from the held
        /// hotkeys, and EndMove uses it to decide between reorder, clone and reparent.
        /// </summary>
        private enum eDragType
        {
            Reorder,
            Clone,
            Reparent
        }

        /// <summary>
        /// Returns null while the project has no GMRoomUI. Otherwise it returns the existing
        /// manager for the desktop, or creates and registers one, so repeated calls share a single
        /// instance.
        /// </summary>
        public static RoomUIMan GetOrCreateRoomUIMan(int desktopId)
        {
            var uiRes = ProjectRoomUI;
            if (uiRes is null)
            {
                return null;
            }

            RoomUIMan uiMan = null;
            if (!ms_roomUIManagers.TryGetValue(desktopId, out uiMan))
            {
                uiMan = new RoomUIMan(desktopId, uiRes);
                ms_roomUIManagers[desktopId] = uiMan;
            }
            return uiMan;
        }

        /// <summary>
        /// Returns null with no open project. Otherwise it returns the project's room UI, creating
        /// one first if needed. For example, when "RoomUI" and "RoomUI1" are both taken, counter
        /// yields the names "RoomUI1" and then "RoomUI2", and the loop stops at the first free one.
        /// </summary>
        public static Resources.GMRoomUI CreateGMRoomUI()
        {
            if (Resources.ProjectInfo.Current is null)
            {
                return null;
            }
            var projRoomUi = ProjectRoomUI;
            if (projRoomUi is null)
            {
                // Add project ui
                var project = Resources.ProjectInfo.Current;
                projRoomUi = new Resources.GMRoomUI();

                var name = "RoomUI";
                int counter = 1;
                while (project.FindResourceByName(name) != null)
                {
                    name = "RoomUI" + (counter++);
                };

                projRoomUi.name = name;
                // The resource is added to the project and a save is requested before any editor
                // is bound, so ProjectRoomUI finds the new resource in the loop below.
                project.AddResourceToProject(projRoomUi, project, true, true);
                Resources.FileIO.RequestProjectSave();
            }

            // Ensure all open Room Editor tabs have RoomUIMan
            foreach (var editorGadget in RoomEditorModule.OpenRooms.Values.Select(_kvp => _kvp.Key).ToList())
            {
                // Every open room editor is given the manager for its desktop. Because
                // GetOrCreateRoomUIMan reuses existing entries, calling this repeatedly creates no
                // duplicates.
                editorGadget.RoomUIMan = GetOrCreateRoomUIMan(editorGadget.DesktopId);
            }

            return projRoomUi;
        }

        // Called when the given room editor gadget is going away
        public static void OnRoomEditorDisposing(RoomEditorModule roomEd)
        {
            // Only unbinds the manager when the editor going away is the one it is currently
            // attached to. The ActiveRoomEditor setter then detaches the gadgets and drops the
            // animation subscriptions.
            RoomUIMan roomUIMan;
            if (ms_roomUIManagers.TryGetValue(roomEd.DesktopId, out roomUIMan))
            {
                if (roomUIMan.ActiveRoomEditor == roomEd)
                {
                    roomUIMan.ActiveRoomEditor = null;
                }
            }
        }

        // A Room Editor tab was closed
        public static void OnRoomEditorDisposed(List<int> openRoomDeskIds)
        {
            // Remove all map entries that are tied to closed room editors
            List<RoomUIMan> removeUIMans = new List<RoomUIMan>();
            // Managers to dispose are collected first and disposed in a second loop, because
            // Dispose removes entries from ms_roomUIManagers, and changing the dictionary while
            // enumerating it would throw.
            foreach (var kvp in ms_roomUIManagers)
            {
                int deskId = kvp.Key;
                if (openRoomDeskIds.Contains(deskId))
                {
                    continue;
                }

                // Dispose of the Room UI man
                removeUIMans.Add(kvp.Value);
            }

            foreach (var ui in removeUIMans)
            {
                ui.Dispose();
            }
        }

        public delegate void RoomUIDisposedEvent(RoomUIMan disposed);
        /// <summary>
        /// Raised as the very last step of Dispose with the manager being torn down. At that point
        /// its gadgets and RoomUI are already null.
        /// </summary>
        public static Core.Utils.WeakEventStruct<RoomUIDisposedEvent> OnDisposed = new Core.Utils.WeakEventStruct<RoomUIDisposedEvent>();

        /// <summary>
        /// Makes Dispose run only once and makes the mouse entry points return at once after
        /// teardown.
        /// </summary>
        private bool m_disposed;

        public RoomUIMan(int desktopId, Resources.GMRoomUI roomUI)
        {
            // Disposal is also hooked to the desktop's Destroyed event, in addition to the
            // explicit calls from OnRoomEditorDisposed and OnRoomUIDeleted.
            var desk = Graphics.DesktopManager.Get(desktopId);
            if (desk != null)
            {
                // Destroyed is only called when closing the project, for some reason
                desk.Destroyed.DoOnce(() => Dispose());
            }
           
            // Styles this object under the given style name before MarginColour and PaddingColour
            // are read on the next two lines. Their RGB values are copied into CanvasWidget's
            // shared colours with alpha forced to 255.
            StyleManager.Set(this, "room_ui_node_style");
            CanvasWidget.marginColour = new SolbeTec.Core.Utils.Colour(MarginColour.red, MarginColour.green, MarginColour.blue, 255);
            CanvasWidget.paddingColour = new SolbeTec.Core.Utils.Colour(PaddingColour.red, PaddingColour.green, PaddingColour.blue, 255);
            
            // DesktopId is set before RoomUI because in the latter's set property setter we
            // access DesktopId
            DesktopId = desktopId;
            // Assigning RoomUI subscribes to its delete and change events, raises both update
            // flags and initialises YogaNodeManager for it.
            RoomUI = roomUI;

            // Neither gadget handles mouse events itself. Canvas mouse input reaches this class
            // through the public RoomCanvas methods instead.
            UIContainer = new GUIBase("UIContainer");
            UIContainer.HandleMouseEvents = false;
            UIOverlay = new GUIBase("UIOverlay");
            UIOverlay.HandleMouseEvents = false;

            // Create UI Container overlay
            UIContainer.OnPreRender.DoEveryTime(UIContainer_PreRender);
            // The pre-render pushes a clip rect that the post-render pops, so these two handlers
            // must stay registered as a pair.
            UIContainer.OnPostRender.DoEveryTime(UIContainer_PostRender);
            // These drag handlers let resources from outside the canvas be dropped onto UI
            // containers in the room.
            UIContainer.OnWillAcceptDragGadget.DoEveryTime(UICon_WillAcceptDragGadget);
            UIContainer.OnDragOver.DoEveryTime(UICon_OnDragOver);
            UIContainer.OnGadgetDropped.DoEveryTime(UICon_OnGadgetDropped);
            UIContainer.OnDragLeave.DoEveryTime(UICon_OnDragLeave);
            UIContainer.OnDragEnter.DoEveryTime(UICon_OnDragEnter);

            YogaNodeManager.Initialise(roomUI);

            RoomUIPanel = new RoomEditor_UIPanel(roomUI);
            // A change of tree selection drives the room selection indicator and SelectedUILayer;
            // see UITreeSelectionChanged.
            RoomUIPanel.RoomUITree.OnSelectionChanged.DoEveryTime(UITreeSelectionChanged);
            RoomUIPanel.RoomUITree.OnNodeDoubleClicked.DoEveryTime(ShowItemProperties);
            
            // Register for global events
            YogaNodeManager.OnYogaLayoutUpdated.DoEveryTime(OnYogaLayoutUpdated);
            YogaNodeManager.OnLayersUpdated.DoEveryTime(OnYogaLayersUpdated);
            // The returned registration is kept so Dispose can remove the per-frame OnProcess
            // callback.
            m_registration_OnProcess = GUI.WindowManager.OnPostInput.DoEveryTime(OnProcess);

            GUI.WindowManager.OnEndDrag.DoEveryTime(GlobalEndDrag);

            // All three textures are disposed in Dispose. DrawSolidLineBox and DrawDashedLine read
            // width and height from them without a null check.
            m_texLineDashed = Graphics.TextureManager.Load(GUIStyle.ResolveGUIPath(DashedLineTextureName));
            m_texLineSolid = Graphics.TextureManager.Load(GUIStyle.ResolveGUIPath(SolidLineTextureName));
            m_originIcon = Graphics.TextureManager.Load(GUIStyle.ResolveGUIPath(OriginIconName));
            RoomEditor.InspectorUIMarginPadding.OnGuideDisplayFlagsUpdated.DoEveryTime(MarginPaddingDisplayChange);

            // Create header widgets
            mSelectedItemBox = new CanvasItemStack();
            // Choosing an entry in the selected-item box selects that resource in the tree and
            // inspects it alone. Null entries are ignored.
            mSelectedItemBox.OnEntrySelected.DoEveryTime(_res =>
            {
                if (_res != null)
                {
                    RoomUIPanel.RoomUITree.SelectAndScrollToNode(_res);
                    InspectorManager.InspectSingle(_res);
                }
            });
            // Both header boxes start disabled. Only UpdateItemHeaderGadgets enables them, when
            // there is something to show.
            mSelectedItemBox.RequestDisabled = true;
            UIOverlay.AddGadget(mSelectedItemBox);

            mHoverItemBox = new CanvasItemEntry(null, true);
            mHoverItemBox.RequestDisabled = true;
            // The hover box is inserted at index 0, ahead of mSelectedItemBox in UIOverlay's
            // gadget list.
            UIOverlay.AddGadget(mHoverItemBox, 0);

            // After a layout pass that changed something, the header boxes are moved again while
            // the selection box is shown, so it stays attached to the resource.
            UIOverlay.OnLayoutUpdate.DoEveryTime((_updated, _contentArea, _clipArea) =>
            {
                if (_updated && !mSelectedItemBox.RequestDisabled)
                {
                    UpdateItemHeaderGadgets();
                }
            });
        }

        private void GlobalEndDrag(List<GUIBase> _dragGadgets, bool _accepted)
        {
            FreeDraggedGadgets();
        }


        /// <summary>
        /// Handles a tree-node double click. Only GMRItem nodes open the property window;
        /// containers and layers are ignored.
        /// </summary>
        private void ShowItemProperties(object _item)
        {
            var item = _item as Resources.GMRItem;
            if (item != null)
            {
                RoomEditArea?.OpenItemProperties(item, true, true);
            }
        }

        /// <summary>
        /// Teardown order matters. The animation handlers are removed while mActiveRoomEditor is
        /// still known, and the map entry is removed before the emptiness check so the last manager
        /// disposes the shared YogaNodeManager.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;

            if (mActiveRoomEditor != null)
            {
                mActiveRoomEditor.OnBeginAnimation.Remove(Room_OnBeginAnimation);
                mActiveRoomEditor.OnStopAnimation.Remove(Room_OnStopAnimation);
            }
            ms_roomUIManagers.Remove(DesktopId);
            // Setting RoomUI to null runs the setter, which unsubscribes OnDeleted and stops
            // watching for changes on the old resource.
            RoomUI = null;
            if (!ms_roomUIManagers.Any())
            {
                YogaNodeManager.Instance?.Dispose();
            }
            
            FreeDraggedGadgets();
            UIContainer.Destroy(); UIContainer = null;
            UIOverlay.Destroy(); UIOverlay = null;
            RoomUIPanel?.Destroy(); RoomUIPanel = null;

            m_texLineDashed?.Dispose();
            m_texLineSolid?.Dispose();
            m_originIcon?.Dispose();

            m_registration_OnProcess?.Remove();

            GUI.WindowManager.OnEndDrag.Remove(GlobalEndDrag);
            YogaNodeManager.OnYogaLayoutUpdated.Remove(OnYogaLayoutUpdated);
            YogaNodeManager.OnLayersUpdated.Remove(OnYogaLayersUpdated);
            
            InspectorUIMarginPadding.OnGuideDisplayFlagsUpdated.Remove(MarginPaddingDisplayChange);
            // Listeners hear about the disposal only after every resource and subscription above
            // has been released.
            OnDisposed.Throw(this);
        }

        /// <summary>
        /// When the watched room UI resource is deleted, the whole manager is disposed.
        /// </summary>
        private void OnRoomUIDeleted(object sender)
        {
            Dispose();
        }

        /// <summary>
        /// The setter does nothing when the value is unchanged. Otherwise it moves subscriptions to
        /// the new resource and raises both update flags so OnProcess rebuilds the layer gadgets.
        /// </summary>
        public Resources.GMRoomUI RoomUI
        {
            get
            {
                return mRoomUI;
            }
            set
            {
                if (value != mRoomUI)
                {
                    if (mRoomUI != null)
                    {
                        mRoomUI.OnDeleted -= OnRoomUIDeleted;
                        mRoomUI.StopWatchingForChange(RoomUIChangeEvent);
                    }
                    mRoomUI = value;
                    m_bUpdateLayers = true;
                    m_bUpdateLayerVisibility = true;

                    if (mRoomUI != null)
                    {
                        mRoomUI.OnDeleted += OnRoomUIDeleted;
                        mRoomUI.StartWatchingForChange(RoomUIChangeEvent);
                        YogaNodeManager.Initialise(mRoomUI);
                    }
                }
            }
        }

        /// <summary>
        /// The setter mirrors the layer to the active editor for its layer-selection indicator. The
        /// getter returns the last value set even while no editor is attached.
        /// </summary>
        public Resources.GMRUILayer SelectedUILayer
        {
            get
            {
                return mSelectedUILayer;
            }
            private set
            {
                mSelectedUILayer = value;

                // Layer selection indicator 
                if (ActiveRoomEditor != null)
                {
                    ActiveRoomEditor.SelectedUILayer = value;
                }
            }
        }

        /// <summary>
        /// The tree's selection-changed callback is suppressed during the clear, so clearing from
        /// code does not push an empty selection back into the room editor.
        /// </summary>
        internal void ClearUITreeSelection()
        {
            m_bIgnoreChange = true;
            RoomUIPanel.RoomUITree.ClearSelectedNodes();
            m_bIgnoreChange = false;
        }

        /// <summary>
        /// Forwards only GMRItem entries to the room edit area. The owner layer of the first entry,
        /// whatever its type, becomes SelectedUILayer. An empty selection destroys every
        /// margin/padding widget, because CreatePMWidgets treats null as not flex.
        /// </summary>
        private void UITreeSelectionChanged(List<object> _selectedItems)
        {
            if (m_bIgnoreChange)
            {
                return;
            }

            // Update selection indicator
            var selectedItems = _selectedItems.OfType<Resources.GMRItem>();
            RoomEditArea?.SelectItems(selectedItems, false);

            // Select the UI layer owning the first selected item
            var firstItem = _selectedItems.FirstOrDefault() as Resources.ResourceBase;
            if (firstItem != null)
            {
                var uiLayer = YogaNodeManager.GetOwnerUILayer(firstItem);
                if (uiLayer != null)
                {
                    SelectedUILayer = uiLayer;
                }
            }

            if (!_selectedItems.Any())
            {
                CreatePMWidgets(null);
            }
        }

        /// <summary>
        /// Changing the inspector's guide display flags only needs a redraw of the room edit area,
        /// if one is attached.
        /// </summary>
        private void MarginPaddingDisplayChange()
        {
            if (RoomEditArea != null)
            {
                RoomEditArea.RequireRender = true;
            }
        }

        /// <summary>
        /// Returns null for items with no entry in m_itemInfoMap.
        /// </summary>
        public ImageInfo GetInfoForItem(Resources.GMRItem _item)
        {
            m_itemInfoMap.TryGetValue(_item, out ImageInfo info);
            return info;
        }

        /// <summary>
        /// Only senders that implement IUILayerLockVis matter here. A "visible" change defers work
        /// to OnProcess through the flag. A "locked" change is applied at once, to the items of a
        /// container sender only, because the cast to GMRUIContainer yields null for other senders.
        /// </summary>
        private void RoomUIChangeEvent(object _sender, string _property)
        {
            var lockVisItem = _sender as Resources.IUILayerLockVis;
            if (lockVisItem != null)
            {
                if (_property == "visible")
                {
                    m_bUpdateLayerVisibility = true;

                    if (_sender is Resources.GMRoomUI)
                    {
                        Plugins.RoomEditor.RoomEditorModule.ms_layerWinGlobalVisCheck?.RefreshState();
                    }
                }
                else if (_property == "locked")
                {
                    if (_sender is Resources.GMRoomUI)
                    {
                        Plugins.RoomEditor.RoomEditorModule.ms_layerWinGlobalLockCheck?.RefreshState();
                    }

                    ApplyItemLockState(_sender as Resources.GMRUIContainer, lockVisItem.locked);
                }
            }
        }

        /// <summary>
        /// The setter detaches both gadgets from the old editor before attaching them to the new
        /// one, so they are never parented twice. An editor that is not playing gets
        /// UpdateAnimations(false) straight away.
        /// </summary>
        public RoomEditorModule ActiveRoomEditor
        {
            get
            {
                return mActiveRoomEditor;
            }
            private set
            {
                if (value != mActiveRoomEditor)
                {
                    UIContainer.RemoveFromParent();
                    UIOverlay.RemoveFromParent();

                    if (mActiveRoomEditor != null)
                    {
                        mActiveRoomEditor.OnBeginAnimation.Remove(Room_OnBeginAnimation);
                        mActiveRoomEditor.OnStopAnimation.Remove(Room_OnStopAnimation);
                    }
                    mActiveRoomEditor = value;
                    if (ActiveRoomEditor != null)
                    {
                        mActiveRoomEditor.RoomEditArea?.InsertUILayer(UIContainer, UIOverlay);

                        mActiveRoomEditor.OnBeginAnimation.DoEveryTime(Room_OnBeginAnimation);
                        mActiveRoomEditor.OnStopAnimation.DoEveryTime(Room_OnStopAnimation);

                        if (!mActiveRoomEditor.PlayAnimation)
                        {
                            UpdateAnimations(false);
                        }

                        CheckForActiveEffects();
                    }

                    // The tree's search bar follows the active editor and becomes null when there
                    // is none.
                    RoomUIPanel.RoomUITree.SearchBar = ActiveRoomEditor?.SnapContainer?.SearchBar;
                }
            }
        }

        private RoomEditor.RoomEditor_Room RoomEditArea
        {
            get
            {
                return mActiveRoomEditor?.RoomEditArea;
            }
        }

        private Resources.GMRoom ActiveRoom
        {
            get
            {
                return mActiveRoomEditor?.RoomId;
            }
        }

        /// <summary>
        /// Shared by every undo action recorded here. RoomUIUndoContext reports the project's room
        /// UI as the resource being edited.
        /// </summary>
        static public object UndoContextObject { get; private set; } = new RoomUIUndoContext();

        public int DesktopId { get; private set; }

        public GUIBase UIContainer { get; private set; }

        public GUIBase UIOverlay { get; private set; }

        public RoomEditor_UIPanel RoomUIPanel { get; private set; }

        /// <summary>
        /// CSS-bound colours filled from the "room_ui_node_style" style set in the constructor.
        /// </summary>
        [CSS("selected_node_colour", "selected node outline colour", eCSSMode.Style)]
        public SolbeTec.Core.Utils.Colour SelectedNodeColour { get; set; }

        [CSS("node_over_colour", "node over highlight colour", eCSSMode.Style)]
        public SolbeTec.Core.Utils.Colour NodeOverColour { get; set; }

        [CSS("dashed_line_colour", "selected panel label colour", eCSSMode.Style)]
        public SolbeTec.Core.Utils.Colour DashedLineColour { get; set; }

        [CSS("margin_colour", "node margin colour", eCSSMode.Style)]
        public SolbeTec.Core.Utils.Colour MarginColour { get; set; }

        [CSS("padding_colour", "node margin colour", eCSSMode.Style)]
        public SolbeTec.Core.Utils.Colour PaddingColour { get; set; }

        [CSS("insert_colour", "canvas insert indicator colour", eCSSMode.Style)]
        public SolbeTec.Core.Utils.Colour InsertColour { get; set; }

        // If true, the selected item's children remain visible when the item is mouse'd over
        bool m_bShowHoverNodeChildren = true;

        /// <summary>
        /// A value of -1 means this manager has no cursor pushed. SetCursor keeps it and
        /// m_cursorName in step.
        /// </summary>
        int m_cursorID = -1;
        /// <summary>
        /// Slots are indexed by the int value of each eMarginPadding from MarginLeft to
        /// PaddingBottom. An entry is null whenever that edge has no live widget.
        /// </summary>
        CanvasWidget[] mMPWidgets = new CanvasWidget[8]; // Passed in to corresponding gadgets as the resource they control

        static public HSVColourRandomizer NodeColourRandomizer { get; private set; } = new HSVColourRandomizer(0.7f, 0.95f, -1);

        /// <summary>
        /// True when the current project holds at least one GMRoomUI.
        /// </summary>
        public static bool ProjectHasRoomUI
        {
            get
            {
                return ProjectRoomUI != null;
            }
        }

        /// <summary>
        /// The first GMRoomUI in the current project, or null when there is no project or no such
        /// resource.
        /// </summary>
        public static Resources.GMRoomUI ProjectRoomUI
        {
            get
            {
                var project = Resources.ProjectInfo.Current;
                return project?.GetResourcesByType<Resources.GMRoomUI>()?.FirstOrDefault() as Resources.GMRoomUI;
            }
        }

        /// <summary>
        /// The hotkey inverts the saved setting through XOR. With the setting on, holding the key
        /// gives false; with it off, holding the key gives true.
        /// </summary>
        public static bool DragCreateFlexPanel
        {
            get
            {
                // Hold down hotkey to toggle fexpanel setting
                bool flexpanelHotkeyHeld = Hotkey.IsPressed("Auto Create Flex Node");
                bool flexpanelSetting = RoomEditorModule.RoomEditorSettings.UIAutoCreateInstanceFlexNode;
                return flexpanelHotkeyHeld ^ flexpanelSetting;
            }
        }

        /// <summary>
        /// Returns null unless exactly one ResourceBase is selected in the tree, so both empty and
        /// multiple selections give null.
        /// </summary>
        private Resources.ResourceBase SingleSelectedItem
        {
            get
            {
                var tree = RoomUIPanel.RoomUITree;
                var sel = tree.SelectedItems.OfType<Resources.ResourceBase>();
                if (sel.Count() != 1)
                {
                    return null;
                }
                return sel.First();
            }
        }

        /// <summary>
        /// Checks in priority order. An active drop target shows the flex-panel toggle hint.
        /// Otherwise, unless the text tool is active, either no selection or a selected layer shows
        /// the deep-select hint, and a selected FlexPanel shows the drag hotkeys. Any other case
        /// leaves both outputs null.
        /// </summary>
        public void GetStatusInfo(out string localisecaption, out string[] localisearguments)
        {
            localisecaption = null;
            localisearguments = null;

            if (DropTargetContainer != null)
            {
                var flexpanel = RoomEditorModule.RoomEditorSettings.UIAutoCreateInstanceFlexNode;
                
                // Toggle flexpanel node creation
                localisecaption = flexpanel ? "RoomUI_DragStatusInfo_HoldNoAuto" : "RoomUI_DragStatusInfo_HoldAuto";
                
                var hotkey = KeyboardShortcutManager.GetHotkeyByName("Auto Create Flex Node")?.Caption ?? string.Empty;
                localisearguments = new string[] { hotkey };
                return;
            }
            else if (ActiveRoomEditor?.RoomTools?.TextTool?.Active != true)
            {
                var selRes = SingleSelectedItem;
                if (selRes == null || selRes is Resources.GMRUILayer)
                {
                    localisecaption = "RoomUI_StatusInfo_DeepSelect";
                    var hotkey = KeyboardShortcutManager.GetHotkeyByName("UI Deep Select")?.Caption ?? string.Empty;
                    localisearguments = new string[] { hotkey };
                    return;
                }
                else if (selRes is Resources.GMRFlexPanel)
                {
                    localisecaption = "RoomUI_StatusInfo_SelectedDrag";
                    var hotkeyDrag = KeyboardShortcutManager.GetHotkeyByName("Reparent Dragged FlexPanel")?.Caption ?? string.Empty;
                    var hotkeyClone = KeyboardShortcutManager.GetHotkeyByName("Clone Dragged FlexPanel")?.Caption ?? string.Empty;
                    localisearguments = new string[] { hotkeyDrag, hotkeyClone };

                    return;
                }
            }
        }

        /// <summary>
        /// Only the first dragged gadget is checked. Its Tag must be a resource whose exact runtime
        /// type is in RoomUITree.AcceptedExternalTypes.
        /// </summary>
        private bool UICon_WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            Resources.ResourceBase res = _dragGadgets.FirstOrDefault()?.Tag as Resources.ResourceBase;
            if (res is not null && RoomUITree.AcceptedExternalTypes.Contains(res.GetType()))
            {
                return true;
            }
            return false;
        }

        private void CreateDraggedGadgets(List<Resources.ResourceBase> draggedRes)
        {
            if (m_draggedGadgets != null)
            {
                FreeDraggedGadgets();
            }

            m_draggedGadgets = new List<GUIBase>();
            foreach (var res in draggedRes)
            {
                Resources.GMSequence seq = null;
                GUIBase gadget = null;

                var gmObject = res as Resources.GMObject;
                if (gmObject != null)
                {
                    seq = gmObject.spriteId?.sequence;
                }
                else
                {
                    var spr = res as Resources.GMSprite;
                    if (spr != null)
                    {
                        seq = spr.sequence;
                    }
                    else
                    {
                        var seqCast = res as Resources.GMSequence;
                        if (seqCast != null)
                        {
                            seq = seqCast;
                        }
                        else
                        {
                            var textItemFont = res as Resources.GMFont;
                            if (textItemFont != null)
                            {
                                var textItem = new Resources.GMRTextItem();
                                var defaultText = PreferencesManager.Get<string>("cloud.Room Editor.textItemDefaultText");
                                textItem.text = defaultText;
                                textItem.fontId = textItemFont;
                                gadget = new global::RoomEditor.TextItemGadget(textItem);
                            }
                        }
                    }
                }

                if (seq != null)
                {
                    var seqGadget = new SequenceCanvas();
                    seqGadget.BindPropertyName = "tracks";
                    seqGadget.GUIFlags |= eGUIFlags.None; // Don't listen to frame or other changes
                    seqGadget.CacheInView = false; // Disable view caching since it messes up tools too
                    if (res is Resources.GMSequence)
                    {
                        // If seqGadget is bound to a sequence, assign origin here
                        seqGadget.RootOriginX = seq.xorigin;
                        seqGadget.RootOriginY = seq.yorigin;
                    }
                    seqGadget.BindModelObject(seq);
                    gadget = seqGadget;
                }

                if (gadget != null)
                {
                    m_draggedGadgets.Add(gadget);
                    UIContainer.AddGadget(gadget);
                }
            }
        }

        private void UpdateDraggedGadgets(float _roomX, float _roomY)
        {
            foreach (var g in m_draggedGadgets)
            {
                var style = (GUIStyle)g;
                style.Left = GUIMeasurement.NativePixels(_roomX);
                style.Top = GUIMeasurement.NativePixels(_roomY);
            }
        }

        private void ShowDraggedGadgets(bool _show)
        {
            if (m_draggedGadgets != null)
            {
                foreach (var g in m_draggedGadgets)
                {
                    g.RequestDisabled = !_show;
                }
            }
        }

        private void FreeDraggedGadgets()
        {
            if (m_draggedGadgets != null)
            {
                foreach (var g in m_draggedGadgets)
                {
                    var textItemGadget = g as global::RoomEditor.TextItemGadget;
                    if (textItemGadget != null)
                    {
                        textItemGadget.TextItem?.Delete();
                    }

                    ((GUIStyle)g).Destroy();
                }
            }
            m_draggedGadgets = null;
        }

        /// <summary>
        /// Tries visible layers with the selected layer first and keeps the first node found under
        /// the point. When that node is not a container its parent is used instead, so dropping
        /// onto a leaf targets the leaf's container.
        /// </summary>
        private void FindDropTargetContainer(float mx, float my)
        {
            Resources.GMRUIContainer _dropTarget = null;
            var visUILayers = GetVisibleUILayers(true);
            foreach (var layer in visUILayers)
            {
                var res = YogaNodeManager.Instance.FindNodeAtPosition(layer, DesktopId, mx, my);
                if (res != null)
                {
                    _dropTarget = (res as Resources.GMRUIContainer) ?? (res.parent as Resources.GMRUIContainer);
                    break;
                }
            }
            if (_dropTarget != null)
            {
                RoomUIPanel.RoomUITree.ExpandNode(_dropTarget);
            }
            DropTargetContainer = _dropTarget;
        }

        /// <summary>
        /// Maps a screen position into room space by the ratio of the container's room rect to its
        /// screen rect. For example, screen x 100 and width 400 against room width 800 turn mouse x
        /// 300 into room x 400.
        /// </summary>
        private void UICon_OnDragOver(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // Convert from screen pos to room pos
            var _containerScreenRect = UIContainer.AbsoluteContentRect;
            var _containerRoomRect = UIContainer.RelativeContentRect;
            float roomx = (_mousex - _containerScreenRect.x) * (_containerRoomRect.w / _containerScreenRect.w);
            float roomy = (_mousey - _containerScreenRect.y) * (_containerRoomRect.h / _containerScreenRect.h);
            FindDropTargetContainer(roomx, roomy);

            var boundRes = _dragGadgets
                .Select(_g => _g.Tag as Resources.ResourceBase)
                .Where(_res => _res != null)
                .ToList();

            // Create the stand-ins for the dragged resources
            if (m_draggedGadgets == null)
            {
                CreateDraggedGadgets(boundRes);
            }
            UpdateDraggedGadgets(roomx, roomy);

            // Display insert indicator
            CalcDragInsertIndex(roomx, roomy);
        }

        /// <summary>
        /// The child slot a drop or move would use, where -1 means none. mDragInsertRect is the
        /// matching indicator drawn in post-render.
        /// </summary>
        private int mDragInsertIndex;
        private rect mDragInsertRect = null;

        /// <summary>
        /// Both values reset first, so they remain -1 and null unless auto-create of flex panels is
        /// on and the drop target is a flex container. The insert info is rebuilt only when the
        /// target container changes.
        /// </summary>
        private void CalcDragInsertIndex(float mx, float my)
        {
            mDragInsertIndex = -1;
            mDragInsertRect = null;

            if (!DragCreateFlexPanel || DropTargetContainer is null || DropTargetContainer is not IFlexCommon flexCon)
            {
                return;
            }

            if (m_dragInsertInfo.targetContainer != DropTargetContainer)
            {
                m_dragInsertInfo.BuildInfo(DropTargetContainer, DesktopId);
            }

            var prevIx = mDragInsertIndex;
            mDragInsertIndex = m_dragInsertInfo.CalculateInsertLocation(mx, my, UIContainer.DPIPixelToScreenConversion, out mDragInsertRect);

            if (mDragInsertIndex != prevIx)
            {
                UIContainer.RequireRender = true;
            }
        }

        /// <summary>
        /// With no target container, the user is asked whether to create a new UI layer, and the
        /// items go into it only after confirmation. A locked owner layer only shows a warning.
        /// Otherwise the items are placed at the mouse offset from the container's default anchor,
        /// in the computed slot.
        /// </summary>
        private void UICon_OnGadgetDropped(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            var resList = _dragGadgets
                .Select(_g => _g.Tag as Resources.ResourceBase)
                .Where(_res => _res != null)
                .ToList();

            // Create the dropped resources in the drop target container
            void AddDroppedItems(point _offsetPos = null, int _insertIx = -1)
            {
                var roomEditArea = ActiveRoomEditor?.RoomEditArea;
                if (roomEditArea != null)
                {
                    // Focus moves to the room edit area before the items are created and added to
                    // the tree.
                    ActiveRoomEditor.IDEPackage.WindowManager.SetFocus(roomEditArea, true, false, false);
                }
                RoomUIPanel.RoomUITree.CreateAndAddDraggedItems(DropTargetContainer, resList, _offsetPos, eDropLocation.Into, _insertIx, null);
            }

            if (resList.Any())
            {
                if (DropTargetContainer == null)
                {
                    // No container under the mouse, offer to create a new UI layer
                    ActiveRoomEditor?.ShowConfirmNewUILayerDialog(() =>
                    {
                        var newLayer = RoomUIPanel.AddNewLayer(typeof(Resources.GMRUILayer), ProjectRoomUI);
                        if (newLayer != null)
                        {
                            DropTargetContainer = newLayer;
                            RoomUIPanel.RoomUITree.ExpandNode(newLayer);
                            AddDroppedItems(null, -1);
                        }
                    });
                }
                else
                {
                    var uiLayer = YogaNodeManager.GetOwnerUILayer(DropTargetContainer);
                    if (uiLayer.IsLocked)
                    {
                        ActiveRoomEditor?.ShowConfirmLockedLayerDialog(uiLayer.name);
                    }
                    else
                    {
                        point offsetPos = null;
                        var targetRect = YogaNodeManager.Instance.GetNodeRect(DropTargetContainer, uiLayer, DesktopId);
                        if (targetRect != null)
                        {
                            var anchor = RoomEditorModule.RoomEditorSettings.UIDefaultAnchor;
                            offsetPos = RoomItemHelper.RoomPosToParentOffset(_mousex, _mousey, anchor, targetRect);
                        }
                        AddDroppedItems(offsetPos, mDragInsertIndex);
                    }
                }
            }
            // Clearing the target through its setter also clears the hover node and the insert
            // slot, whether or not a drop happened.
            DropTargetContainer = null;
        }

        /// <summary>
        /// Reuses the drop path for the text tool. The font becomes a text item in targetCon, using
        /// the slot left by the last CalcDragInsertIndex call and the frame size given. The return
        /// value is false in every case.
        /// </summary>
        internal bool CreateTextItemAt(Resources.GMRUIContainer targetCon, Resources.GMFont fontRes, point _mousePos, point _frameSize)
        {
            var resList = new Resources.ResourceBase[] { fontRes };
            var uiLayer = YogaNodeManager.GetOwnerUILayer(targetCon);
            point offsetPos = null;
            var targetRect = YogaNodeManager.Instance.GetNodeRect(targetCon, uiLayer, DesktopId);
            if (targetRect != null)
            {
                var anchor = RoomEditorModule.RoomEditorSettings.UIDefaultAnchor;
                offsetPos = RoomItemHelper.RoomPosToParentOffset(_mousePos.x, _mousePos.y, anchor, targetRect);
            }
            RoomUIPanel.RoomUITree.CreateAndAddDraggedItems(targetCon, resList, offsetPos, eDropLocation.Into, mDragInsertIndex, _frameSize);
            return false;
        }

        private void UICon_OnDragEnter(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            ShowDraggedGadgets(true);
        }

        private void UICon_OnDragLeave(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            DropTargetContainer = null;
            ShowDraggedGadgets(false);
        }

        /// <summary>
        /// Cursor names used while a FlexPanel is being moved or cloned.
        /// </summary>
        const string kCursorMove = "cursor_move";
        const string kCursorClone = "cursor_clone";

        string m_cursorName = null;
        /// <summary>
        /// Filled by CalculateMouseOverAction while no button is held. A non-None value at mouse
        /// down starts a resize instead of a selection.
        /// </summary>
        eResizeFlags m_ResizeFlags = eResizeFlags.None;

        /// <summary>
        /// At most one of these is true at a time. Mouse move and mouse up check m_bResizing first.
        /// </summary>
        bool m_bResizing = false;
        bool m_bMoving = false;

        eDragType m_dragType = eDragType.Reorder;

        /// <summary>
        /// The container that will be resized when the mouse goes down, set together with
        /// m_ResizeFlags.
        /// </summary>
        Resources.GMRUIContainer m_resizeTarget;
        Resources.GMRFlexPanel m_moveTarget;
        /// <summary>
        /// Width and height as they were when the resize started, kept to record the units.
        /// ResizeDrag writes a new value only for Point and Percent units.
        /// </summary>
        Resources.FlexValue m_resizeStartWidth;
        Resources.FlexValue m_resizeStartHeight;
        point m_mouseDownPos;
        /// <summary>
        /// The node rect captured when a resize or move starts. Both drag paths measure their
        /// deltas against it.
        /// </summary>
        rect m_resizeStartRect;
        /// <summary>
        /// Margin and padding edges currently under the mouse. They force those guides to draw and
        /// decide which widgets CreatePMWidgets keeps.
        /// </summary>
        eResizeFlags m_marginHover = eResizeFlags.None;
        eResizeFlags m_paddingHover = eResizeFlags.None;

        /// <summary>
        /// An empty Guid means no undo action is open. The resize action closes on mouse up; the
        /// reorder action closes in EndMove.
        /// </summary>
        Guid m_resizeUndoAction = Guid.Empty;
        Guid m_dragInsertUndoAction = Guid.Empty;

        point m_lastMousePos;
        /// <summary>
        /// Offset from the mouse to the moved node's top-left, so the node keeps its grab point
        /// while dragged.
        /// </summary>
        point m_dragOffset;
        /// <summary>
        /// The last whole-pixel node position. MoveDrag only does work when the rounded position or
        /// the drag type changes.
        /// </summary>
        ipoint m_dragPos;
        /// <summary>
        /// The moved node's layout rect, updated after each live reorder. It is drawn as the move
        /// outline and sizes the clone outline.
        /// </summary>
        rect m_dragLayoutRect;
        List<GUIBase> m_draggedGadgets;
        /// <summary>
        /// The wrap line that held the dragged node at its last reorder. It is used to refuse jumps
        /// to another line against the drag direction.
        /// </summary>
        int m_currentWrapLineIx = -1;
        DragInsertInfo m_dragInsertInfo = new DragInsertInfo();

        /// <summary>
        /// Keeps at most one cursor pushed. A different name removes the current one before pushing
        /// the new one, and null or empty just removes it.
        /// </summary>
        private void SetCursor(string cursor)
        {
            if (cursor != m_cursorName && m_cursorID != -1)
            {
                IDE.WindowManager.RemoveCursor(m_cursorID);
                m_cursorID = -1;
                m_cursorName = null;
            }
            if (m_cursorID == -1 && !string.IsNullOrEmpty(cursor))
            {
                m_cursorID = IDE.WindowManager.PushCursor(cursor);
                m_cursorName = cursor;
            }
        }

        /// <summary>
        /// Works only when exactly one container is selected and has a layout. It grows that rect
        /// by 6 screen pixels converted to room units; for example, a DPI factor of 1 and a zoom of
        /// 2 give 3 room units. Each axis can flag at most one edge, left before right and top
        /// before bottom.
        /// </summary>
        private void CalculateMouseOverAction(float mx, float my)
        {
            string cursor = null;
            eResizeFlags resize = eResizeFlags.None;
            Resources.GMRUIContainer resizeTarget = null;

            eResizeFlags marginResize = eResizeFlags.None;
            eResizeFlags paddingResize = eResizeFlags.None;

            rect selectedRect = null;
            var clipScale = ActiveRoomEditor?.RoomEditArea?.Layout?.ClipScale ?? 1;
            var actualSelection = RoomUIPanel.RoomUITree.SelectedItems.OfType<Resources.ResourceBase>();
            var singleSel = actualSelection.Count() == 1 ? actualSelection.First() : null;
            var singleSelCon = singleSel as Resources.GMRUIContainer;
            if (singleSelCon != null)
            {
                var fp = singleSelCon as Resources.GMRFlexPanel;
                var uiLayer = YogaNodeManager.GetOwnerUILayer(singleSelCon);

                YogaNodeManager.YogaLayoutNode nodeLayout = YogaNodeManager.Instance.GetNodeLayout(singleSelCon, uiLayer, DesktopId);
                selectedRect = nodeLayout?.rect;
                if (selectedRect != null)
                {
                    // The grab distance is set in screen pixels and divided by zoom, so the handle
                    // zone feels the same size at any zoom.
                    float distance = 6f * UIContainer.DPIPixelToScreenConversion;
                    distance /= clipScale;
                    rect extrudedRect = selectedRect.Extrude(distance);

                    point mousePoint = new point(mx, my);
                    if (extrudedRect.Contains(mousePoint))
                    {
                        float cl = Math.Abs(selectedRect.left - mx);
                        float cr = Math.Abs(selectedRect.right - mx);
                        float ct = Math.Abs(selectedRect.top - my);
                        float cb = Math.Abs(selectedRect.bottom - my);

                        bool bCanSetWidth;
                        bool bCanSetheight;
                        // An axis sized to content cannot be dragged. For a layer, both axes are
                        // resizable only while the preview canvas is enabled.
                        if (fp != null)
                        {
                            bCanSetWidth = fp.width.unit != eYGUnit.Content;
                            bCanSetheight = fp.height.unit != eYGUnit.Content;
                        }
                        else
                        {
                            // parent is canvas preview, so root layer.
                            bCanSetWidth = bCanSetheight = RoomEditorModule.UICanvasPreviewSettings.PreviewEnabled;
                        }

                        if (bCanSetWidth)
                        {
                            if (cl < distance)
                            {
                                resize |= eResizeFlags.Left;
                            }
                            else if (cr < distance)
                            {
                                resize |= eResizeFlags.Right;
                            }
                        }

                        if (bCanSetheight)
                        {
                            if (ct < distance)
                            {
                                resize |= eResizeFlags.Top;
                            }
                            else if (cb < distance)
                            {
                                resize |= eResizeFlags.Bottom;
                            }
                        }
                        if (resize != eResizeFlags.None)
                        {
                            // Determine the appropriate cursor
                            int dirIx = 0;

                            // Opposite edges and opposite corners share a cursor: 0 for
                            // horizontal, 1 for the top-left/bottom-right diagonal, 2 for
                            // vertical, 3 for the other diagonal.
                            switch (resize)
                            {
                                case eResizeFlags.Left:
                                case eResizeFlags.Right:
                                    dirIx = 0;
                                    break;
                                case eResizeFlags.Left | eResizeFlags.Top:
                                case eResizeFlags.Right | eResizeFlags.Bottom:
                                    dirIx = 1;
                                    break;
                                case eResizeFlags.Top:
                                case eResizeFlags.Bottom:
                                    dirIx = 2;
                                    break;
                                case eResizeFlags.Left | eResizeFlags.Bottom:
                                case eResizeFlags.Right | eResizeFlags.Top:
                                    dirIx = 3;
                                    break;
                            }
                            string[] cursorNames = new string[] { "cursor_scale_r0", "cursor_scale_r45", "cursor_scale_r90", "cursor_scale_r135" };
                            cursor = cursorNames[dirIx];

                            resizeTarget = singleSelCon;
                            // The start rect is captured on every hover over an edge, so
                            // BeginResize measures from the layout the user last saw.
                            m_resizeStartRect = new rect(selectedRect);
                        }
                    }

                    // Margin and padding bands are tested with at least the grab distance as
                    // thickness, so zero-width edges can still be picked.
                    float minSize = distance;
                    // Get a slightly larger rect for the margins and paddings so you can grab stuff a little easier
                    for (eMarginPadding m = eMarginPadding.MarginLeft; m <= eMarginPadding.PaddingBottom; ++m)
                    {
                        // Margin bands are tested only for FlexPanels. Padding bands are tested
                        // for any selected container.
                        if (!m.IsMargin() || singleSelCon is Resources.GMRFlexPanel)
                        {
                            rect marginPaddingRect = GetMarginPaddingRect(nodeLayout, m, minSize);
                            if (marginPaddingRect.Contains(mx, my))
                            {
                                eResizeFlags marginFlag = m.ResizeFlag();
                                if (m.IsMargin())
                                {
                                    marginResize |= marginFlag;
                                }
                                else
                                {
                                    paddingResize |= marginFlag;
                                }
                            }
                        }
                    }
                }
            }
            // These are written on every call, so moving away from an edge clears the resize state
            // and the cursor.
            m_ResizeFlags = resize;
            m_resizeTarget = resizeTarget;

            // Force margin/padding values to show
            m_marginHover = marginResize;
            m_paddingHover = paddingResize;

            SetCursor(cursor);

            var markerRes = singleSel;
            // At a zoom of s_minWidgetZoom or below, the margin/padding widgets are destroyed
            // rather than drawn too small to use.
            if (clipScale <= s_minWidgetZoom)
            {
                // Don't show the Canvas Widgets when zoomed out
                markerRes = null;
            }
            CreatePMWidgets(markerRes);
        }

        /// <summary>
        /// Margin bands lie outside the node rect and padding bands inside it, each at least
        /// _minSize thick. For example, a node at x 100 with left margin 4 and minimum 6 gives a
        /// band at x 94, 6 wide, as tall as the node.
        /// </summary>
        private rect GetMarginPaddingRect(YogaNodeManager.YogaLayoutNode nodeLayout, eMarginPadding edge, float _minSize = 0f)
        {
            rect nodeRect = nodeLayout.rect;
            YogaNodeManager.YogaLayoutNode.EdgeValues marginValues = nodeLayout.margin;
            YogaNodeManager.YogaLayoutNode.EdgeValues paddingValues = nodeLayout.padding;

            switch (edge)
            {
                case eMarginPadding.MarginLeft:
                    {
                        var size = Math.Max(_minSize, marginValues.left);
                        return new rect(
                            nodeRect.x - size,
                            nodeRect.y,
                            size,
                            nodeRect.h, true);
                    }
                case eMarginPadding.MarginRight:
                    {
                        var size = Math.Max(_minSize, marginValues.right);
                        return new rect(
                            nodeRect.right,
                            nodeRect.y,
                            size,
                            nodeRect.h, true);
                    }
                case eMarginPadding.MarginTop:
                    {
                        var size = Math.Max(_minSize, marginValues.top);
                        return new rect(
                            nodeRect.x,
                            nodeRect.y - size,
                            nodeRect.w,
                            size, true);
                    }
                case eMarginPadding.MarginBottom:
                    {
                        var size = Math.Max(_minSize, marginValues.bottom);
                        return new rect(
                            nodeRect.x,
                            nodeRect.bottom,
                            nodeRect.w,
                            size, true);
                    }

                case eMarginPadding.PaddingLeft:
                    {
                        var size = Math.Max(_minSize, paddingValues.left);
                        return new rect(
                            nodeRect.x,
                            nodeRect.y,
                            size,
                            nodeRect.h, true);
                    }
                case eMarginPadding.PaddingRight:
                    {
                        var size = Math.Max(_minSize, paddingValues.right);
                        return  new rect(
                            nodeRect.right - size,
                            nodeRect.y,
                            size,
                            nodeRect.h, true);
                    }
                case eMarginPadding.PaddingTop:
                    {
                        var size = Math.Max(_minSize, paddingValues.top);
                        return new rect(
                            nodeRect.x,
                            nodeRect.y,
                            nodeRect.w,
                            size, true);
                    }
                case eMarginPadding.PaddingBottom:
                    {
                        var size = Math.Max(_minSize, paddingValues.bottom);
                        return new rect(
                            nodeRect.x,
                            nodeRect.bottom - size,
                            nodeRect.w,
                            size, true);
                    }
            }
            // An edge value outside the eight handled cases gets an empty rect.
            return new rect();
        }

        /// <summary>
        /// When the target is not flex, every widget is destroyed. Otherwise a widget is created
        /// for each hovered edge, and a widget whose edge is no longer hovered is destroyed unless
        /// it is being edited, so a drag in progress keeps its widget.
        /// </summary>
        private void CreatePMWidgets(Resources.ResourceBase targetRes)
        {
            if (targetRes is not IFlexCommon)
            {
                for (int i = 0; i < mMPWidgets.Length; i++)
                {
                    if (mMPWidgets[i] != null)
                    {
                        mMPWidgets[i].Destroy();
                        mMPWidgets[i] = null;
                    }
                }
                return;
            }

            for (eMarginPadding m = eMarginPadding.MarginLeft; m <= eMarginPadding.PaddingBottom; ++m)
            {
                // The first four values, up to MarginBottom, are margins and read m_marginHover;
                // the rest read m_paddingHover.
                var hover = m <= eMarginPadding.MarginBottom ? m_marginHover : m_paddingHover;
                var ix = (int)m;
                var flag = m.ResizeFlag();

                CanvasWidget w = mMPWidgets[ix];

                if ((hover & flag) != eResizeFlags.None)
                {
                    if (w == null)
                    {
                        w = new CanvasWidget(m, targetRes, DesktopId);
                        mMPWidgets[ix] = w;
                        UIOverlay.AddGadget(w);
                    }
                }
                else
                {
                    if (w != null && !w.IsEditing)
                    {
                        w.Destroy();
                        mMPWidgets[ix] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Runs every frame from OnProcess. It places the live widgets over their bands using a
        /// minimum band of 10 screen pixels, and passes the screen-space offset between the centres
        /// of a 6-pixel band and that band as the grab offset.
        /// </summary>
        private void UpdateCanvasWidgetPositions()
        {
            var selectedItems = RoomUIPanel.RoomUITree.SelectedItems.OfType<Resources.ResourceBase>();
            var sel = selectedItems.Count() == 1 ? selectedItems.First() : null;
            var selCon = sel as Resources.GMRUIContainer;
            if (selCon is null)
            {
                return;
            }
            var selOwner = YogaNodeManager.GetOwnerUILayer(selCon);

            var nodeLayout = YogaNodeManager.Instance.GetNodeLayout(selCon, selOwner, DesktopId);
            if (nodeLayout is null)
            {
                return;
            }

            var roomLayout = ActiveRoomEditor.RoomEditArea.Layout;
            var clipScale = roomLayout.ClipScale;
            float minRectSize = 10f * UIContainer.DPIPixelToScreenConversion / clipScale;
            float centreOffset = 6f * UIContainer.DPIPixelToScreenConversion / clipScale;
            foreach (var w in mMPWidgets)
            {
                if (w is null)
                {
                    continue;
                }
                var roomRect = GetMarginPaddingRect(nodeLayout, w.Section, minRectSize);
                var roomGrabOfs = GetMarginPaddingRect(nodeLayout, w.Section, centreOffset).Centre() - roomRect.Centre();
                roomGrabOfs.x *= clipScale;
                roomGrabOfs.y *= clipScale;

                // The band corners are converted from room space to overlay space, so the widget
                // covers the band as it appears on screen.
                RoomPosToOverlayPos(roomLayout, roomRect.left, roomRect.top, out float olx, out float oly);
                RoomPosToOverlayPos(roomLayout, roomRect.right, roomRect.bottom, out float orx, out float ory);
                w.SetArea(new rect(olx, oly, orx, ory, false), roomGrabOfs, clipScale);
             }
        }

        /// <summary>
        /// A FlexPanel resize records the start width and height and opens an undo action on the
        /// panel. Resizing a layer uses the preview canvas settings' own undo action instead.
        /// </summary>
        private void BeginResize(float mx, float my)
        {
            m_bResizing = true;
            m_mouseDownPos = new point(mx, my);
            var flexPanel = m_resizeTarget as Resources.GMRFlexPanel;
            if (flexPanel != null)
            {
                m_resizeStartWidth = new Resources.FlexValue(flexPanel.width.value, flexPanel.width.unit);
                m_resizeStartHeight = new Resources.FlexValue(flexPanel.height.value, flexPanel.height.unit);
                m_resizeUndoAction = Core.Utils.UndoManager.StartUndoableAction("Resize FlexPanel", m_resizeTarget, UndoContextObject);
            }
            else
            {
                RoomEditorModule.UICanvasPreviewSettings.BeginUndoAction();
            }
        }

        /// <summary>
        /// Deltas grow when an edge is pulled outward. For example, pressing the left edge at x 100
        /// and moving to x 90 gives wd 10, a width 10 larger. Left takes precedence over right, and
        /// top over bottom.
        /// </summary>
        private void ResizeDrag(float mx, float my)
        {
            // Horizontal resize width
            float wd = 0, hd = 0;
            if ((m_ResizeFlags & eResizeFlags.Left) != eResizeFlags.None)
            {
                wd = m_mouseDownPos.x - mx;
            }
            else if ((m_ResizeFlags & eResizeFlags.Right) != eResizeFlags.None)
            {
                wd = mx - m_mouseDownPos.x;
            }

            // Vertical resize height
            if ((m_ResizeFlags & eResizeFlags.Top) != eResizeFlags.None)
            {
                hd = m_mouseDownPos.y - my;
            }
            else if ((m_ResizeFlags & eResizeFlags.Bottom) != eResizeFlags.None)
            {
                hd = my - m_mouseDownPos.y;
            }

            var flexPanel = m_resizeTarget as Resources.GMRFlexPanel;
            if (flexPanel != null)
            {
                if (wd != 0)
                {
                    // The new size is truncated to whole pixels and clamped to zero or more.
                    // Percent sizes are converted back against the containing block, so the unit
                    // the panel already uses is kept.
                    var newWidth = Math.Max(0, (int)(m_resizeStartRect.w + wd));
                    if (m_resizeStartWidth.unit == eYGUnit.Point)
                    {
                        // Width previously set in pixels, so continue to do so.
                        flexPanel.width = new Resources.FlexValue((float)newWidth);
                    }
                    else if (m_resizeStartWidth.unit == eYGUnit.Percent)
                    {
                        var newPercent = ConvertPxToPercent(newWidth, m_resizeTarget, "width");
                        flexPanel.width = new Resources.FlexValue(newPercent, eYGUnit.Percent);
                    }
                }

                if (hd != 0)
                {
                    var newHeight = Math.Max(0, (int)(m_resizeStartRect.h + hd));
                    if (m_resizeStartHeight.unit == eYGUnit.Point)
                    {
                        // Height previously set in pixels, so continue to do so.
                        flexPanel.height = new Resources.FlexValue((float)newHeight);
                    }
                    else if (m_resizeStartHeight.unit == eYGUnit.Percent)
                    {
                        var newPercent = ConvertPxToPercent(newHeight, m_resizeTarget, "height");
                        flexPanel.height = new Resources.FlexValue(newPercent, eYGUnit.Percent);
                    }
                }
            }
            else if (m_resizeTarget is Resources.GMRUILayer)
            {
                // Resizing root canvas
                // Shift offset depending on which side has been pulled in
                var previewSettings = RoomEditorModule.UICanvasPreviewSettings;

                if (wd != 0 || hd != 0)
                {
                    // The first real drag switches the preview to the Custom preset and seeds its
                    // size from the start rect, so the later offset and size edits apply to the
                    // canvas the user was looking at.
                    if (previewSettings.PresetSetting != RoomUICanvasPreviewSettings.ePresets.Custom)
                    {
                        previewSettings.PresetSetting = Plugins.RoomEditor.RoomUICanvasPreviewSettings.ePresets.Custom;
                        previewSettings.CanvasW = (int)m_resizeStartRect.w;
                        previewSettings.CanvasH = (int)m_resizeStartRect.h;
                    }
                }

                if (wd != 0)
                {
                    float shiftX = 0;
                    float shiftW = wd;

                    // Pulling the left or top edge moves the offset the opposite way by the same
                    // amount the size grows. For example, a start at x 0 and width 800, dragged
                    // left by 20, gives OffsetX -20 and CanvasW 820.
                    if ((m_ResizeFlags & eResizeFlags.Left) != eResizeFlags.None)
                    {
                        wd *= -1;
                        shiftX = wd;
                    }
                    previewSettings.OffsetX = (int)(m_resizeStartRect.x + shiftX);
                    previewSettings.CanvasW = (int)(m_resizeStartRect.w + shiftW);
                }
                if (hd != 0)
                {
                    float shiftY = 0;
                    float shiftH = hd;
                    if ((m_ResizeFlags & eResizeFlags.Top) != eResizeFlags.None)
                    {
                        hd *= -1;
                        shiftY = hd;
                    }
                    previewSettings.OffsetY = (int)(m_resizeStartRect.y + shiftY);
                    previewSettings.CanvasH = (int)(m_resizeStartRect.h + shiftH);
                }
            }
        }

        /// <summary>
        /// Does nothing unless the moved panel's parent is a container. The caller must set
        /// m_resizeStartRect to the node rect first, because the grab offset and m_dragLayoutRect
        /// are taken from it.
        /// </summary>
        private void BeginMove(float mx, float my, eDragType _dragType)
        {
            var parentCon = m_moveTarget.parent as Resources.GMRUIContainer;
            if (parentCon != null)
            {
                m_dragInsertInfo.BuildInfo(parentCon, DesktopId);

                m_currentWrapLineIx = m_dragInsertInfo.FindWrappedLineAtPos(mx, my, out _);

                m_mouseDownPos = new point(mx, my);
                m_dragOffset = new point(m_resizeStartRect.x - mx, m_resizeStartRect.y - my);
                m_dragPos = new ipoint((int)(mx + m_dragOffset.x), (int)(my + m_dragOffset.y));

                m_lastMousePos = new point(m_mouseDownPos);
                m_dragLayoutRect = new rect(m_resizeStartRect);
                m_bMoving = true;
                m_dragType = _dragType;
                mDragInsertIndex = -1;
                mDragInsertRect = null;
            }
        }

        /// <summary>
        /// Applies to panels with absolute position. A drag of less than one whole pixel records
        /// nothing. Otherwise the new left, right, top and bottom are computed from the target
        /// position inside the parent rect, minus margins, keeping percent or pixel units.
        /// </summary>
        private void SetPositionAbs(float mx, float my)
        {
            int dx = (int)Math.Floor(mx - m_mouseDownPos.x);
            int dy = (int)Math.Floor(my - m_mouseDownPos.y);

            // Don't record an action if the dragged item hasn't moved
            if (dx == 0 && dy == 0)
            {
                return;
            }

            int targetX = (int)(mx + m_dragOffset.x);
            int targetY = (int)(my + m_dragOffset.y);

            var parentCon = m_moveTarget.parent as Resources.GMRUIContainer;
            var parentRect =
                YogaNodeManager.Instance.GetNodeRect(parentCon, YogaNodeManager.GetOwnerUILayer(parentCon), DesktopId);

            YogaNodeManager.YogaLayoutNode.EdgeValues moveMargin =
                YogaNodeManager.Instance.GetNodeLayout(m_moveTarget, YogaNodeManager.GetOwnerUILayer(m_moveTarget),
                    DesktopId).margin;
            float mTop = moveMargin.top;
            // Percent top and bottom margins are recomputed from the parent's height, replacing
            // the laid-out values.
            if (m_moveTarget.marginTop.unit == eYGUnit.Percent)
            {
                mTop = m_moveTarget.marginTop.value * parentRect.h * 0.01f;
            }

            float mBot = moveMargin.bottom;
            if (m_moveTarget.marginBottom.unit == eYGUnit.Percent)
            {
                mBot = m_moveTarget.marginBottom.value * parentRect.h * 0.01f;
            }

            // calculate snap distances
            float snapDistLeft = targetX - parentRect.x - moveMargin.left;
            float snapDistTop = targetY - parentRect.y - mTop;
            float snapDistRight = (parentRect.right - (targetX + m_dragLayoutRect.w) - moveMargin.right);
            float snapDistBottom = (parentRect.bottom - (targetY + m_dragLayoutRect.h) - mBot);

            FlexValue newLeft = null;
            FlexValue newRight = null;
            FlexValue newTop = null;
            FlexValue newBot = null;

            // Calculate left, right distances.
            if (dx != 0)
            {
                // A content-sized node with both sides set is anchored on both. The left takes the
                // new gap, and the right shifts by the opposite amount so their sum stays
                // constant. For example, left 10 and right 30 with a new gap of 25 give a new
                // right of 15.
                if (m_moveTarget.width.unit == eYGUnit.Content && m_moveTarget.positionLeft.unit != eYGUnit.Undefined &&
                    m_moveTarget.positionRight.unit != eYGUnit.Undefined)
                {
                    // Calculate original values of position left and right in parent space using percent parent size
                    float left = m_moveTarget.positionLeft.unit == eYGUnit.Percent
                        ? parentRect.w * m_moveTarget.positionLeft.value * 0.01f
                        : m_moveTarget.positionLeft.value;
                    float right = m_moveTarget.positionRight.unit == eYGUnit.Percent
                        ? parentRect.w * m_moveTarget.positionRight.value * 0.01f
                        : m_moveTarget.positionRight.value;

                    // Add drag distance to these values
                    float ddx = left - snapDistLeft;

                    // Convert back to px or percent
                    newLeft = m_moveTarget.positionLeft.unit == eYGUnit.Percent
                        ? new FlexValue(snapDistLeft / (parentRect.w * 0.01f), eYGUnit.Percent)
                        : new FlexValue(snapDistLeft);
                    newRight = m_moveTarget.positionRight.unit == eYGUnit.Percent
                        ? new FlexValue((right + ddx) / (parentRect.w * 0.01f), eYGUnit.Percent)
                        : new FlexValue(right + ddx);
                }
                else
                {
                    // See which side is closer, left or right, and snap to that
                    var isPercent = m_moveTarget.positionLeft.unit == eYGUnit.Percent ||
                                    m_moveTarget.positionRight.unit == eYGUnit.Percent;
                    // The side with the smaller gap, left on a tie, gets the position, and the
                    // other side becomes Undefined so only one anchor remains. Percent is used if
                    // either side was already in percent.
                    if (Math.Abs(snapDistLeft) <= Math.Abs(snapDistRight))
                    {
                        newLeft = isPercent
                            ? new FlexValue(snapDistLeft / (parentRect.w * 0.01f), eYGUnit.Percent)
                            : new FlexValue(snapDistLeft);
                        newRight = new FlexValue(0f, eYGUnit.Undefined);
                    }
                    else
                    {
                        newRight = isPercent
                            ? new FlexValue(snapDistRight / (parentRect.w * 0.01f), eYGUnit.Percent)
                            : new FlexValue(snapDistRight);
                        newLeft = new FlexValue(0f, eYGUnit.Undefined);
                    }
                }
            }

            // Calculate top, bottom distances.
            if (dy != 0)
            {
                if (m_moveTarget.height.unit == eYGUnit.Content && m_moveTarget.positionTop.unit != eYGUnit.Undefined &&
                    m_moveTarget.positionBottom.unit != eYGUnit.Undefined)
                {
                    // Calculate original values of position bottom and right in parent space using percent parent size
                    float top = m_moveTarget.positionTop.unit == eYGUnit.Percent
                        ? parentRect.h * m_moveTarget.positionTop.value * 0.01f
                        : m_moveTarget.positionTop.value;
                    float bottom = m_moveTarget.positionBottom.unit == eYGUnit.Percent
                        ? parentRect.h * m_moveTarget.positionBottom.value * 0.01f
                        : m_moveTarget.positionBottom.value;

                    // Add drag distance to these values
                    float ddy = top - snapDistTop;

                    // Convert back to px or percent
                    newTop = m_moveTarget.positionTop.unit == eYGUnit.Percent
                        ? new FlexValue(snapDistTop / (parentRect.h * 0.01f), eYGUnit.Percent)
                        : new FlexValue(snapDistTop);
                    newBot = m_moveTarget.positionBottom.unit == eYGUnit.Percent
                        ? new FlexValue((bottom + ddy) / (parentRect.h * 0.01f), eYGUnit.Percent)
                        : new FlexValue(bottom + ddy);
                }
                else
                {
                    // See which side is closer, top or bottom, and snap to that
                    var isPercent = m_moveTarget.positionTop.unit == eYGUnit.Percent ||
                                    m_moveTarget.positionBottom.unit == eYGUnit.Percent;
                    if (Math.Abs(snapDistTop) <= Math.Abs(snapDistBottom))
                    {
                        newTop = isPercent
                            ? new FlexValue(snapDistTop / (parentRect.h * 0.01f), eYGUnit.Percent)
                            : new FlexValue(snapDistTop);
                        newBot = new FlexValue(0f, eYGUnit.Undefined);
                    }
                    else
                    {
                        newBot = isPercent
                            ? new FlexValue(snapDistBottom / (parentRect.h * 0.01f), eYGUnit.Percent)
                            : new FlexValue(snapDistBottom);
                        newTop = new FlexValue(0f, eYGUnit.Undefined);
                    }
                }
            }

            // Assigns only the values that were computed and differ from the current ones,
            // avoiding needless change notifications.
            void ApplyPositions()
            {
                if (newLeft != null && newLeft != m_moveTarget.positionLeft)
                {
                    m_moveTarget.positionLeft = newLeft;
                }
                if (newRight != null && newRight != m_moveTarget.positionRight)
                {
                    m_moveTarget.positionRight = newRight;
                }
                if (newTop != null && newTop != m_moveTarget.positionTop)
                {
                    m_moveTarget.positionTop = newTop;
                }
                if (newBot != null && newBot != m_moveTarget.positionBottom)
                {
                    m_moveTarget.positionBottom = newBot;
                }
            }

            // Record an undo action unless we're already inside one
            if (Core.Utils.UndoManager.CurrentAction == null)
            {
                // Outside any undo action, the change is recorded as its own "Drag Abs Flexpanel"
                // action. When called inside one, such as EndMove's clone or reparent action, it
                // is applied directly and becomes part of that action.
                Core.Utils.UndoManager.SetContext(UndoContextObject);
                Core.Utils.UndoManager.DoUndoableAction("Drag Abs Flexpanel", m_moveTarget, ApplyPositions, UndoContextObject);
                return;
            }
            ApplyPositions();
        }

        /// <summary>
        /// The reorder undo action that MoveDrag opened is closed first. Then a clone pastes a copy
        /// into the computed slot of the original parent, while a reparent, or any move of an
        /// absolute panel, moves the panel into MoveTargetContainer. Both end in one undo action.
        /// </summary>
        private void EndMove(float mx, float my)
        {
            if (m_dragInsertUndoAction != Guid.Empty)
            {
                Core.Utils.UndoManager.EndUndoableAction(m_dragInsertUndoAction);
                m_dragInsertUndoAction = Guid.Empty;
            }

            // Commit the move
            if (m_dragType == eDragType.Clone)
            {
                // Clone the item
                if (mDragInsertIndex != -1)
                {
                    // The clone goes through the clipboard, so it is copied here and pasted inside
                    // the undo action at mDragInsertIndex.
                    RoomUIClipboard.CopyItems(new Resources.ResourceBase[] { m_moveTarget });
                    var parentCon = (m_moveTarget.parent as Resources.GMRUIContainer);
                    Resources.ResourceBase[] undoObj = new Resources.ResourceBase[] { parentCon, m_moveTarget };

                    Core.Utils.UndoManager.SetContext(UndoContextObject);
                    Core.Utils.UndoManager.DoUndoableAction("Drag Clone FlexPanel", undoObj, () =>
                    {
                        // Paste
                        RoomUIClipboard.PasteTo(parentCon, out _, mDragInsertIndex, false);

                        if (m_moveTarget.positionType == Yoga.YGPositionType.YGPositionTypeAbsolute)
                        {
                            SetPositionAbs(mx, my);
                        }
                    }, UndoContextObject);
                }

                mDragInsertIndex = -1;
                mDragInsertRect = null;
            }
            else if (m_dragType == eDragType.Reparent || m_moveTarget.positionType == Yoga.YGPositionType.YGPositionTypeAbsolute)
            {
                // Try to reparent
                if (MoveTargetContainer != null)
                {
                    var parentCon = (m_moveTarget.parent as Resources.GMRUIContainer);
                    var targetCon = MoveTargetContainer;
                    // When dropping into the original parent, a slot after the old index is
                    // reduced by one to account for the removal. For example, moving A in [A,B,C]
                    // to slot 2 gives index 1.
                    int ix = mDragInsertIndex >= 0 ? mDragInsertIndex : 0;
                    if (parentCon == targetCon)
                    {
                        // Don't adjust index if we're dropping on the same ui con as we started on
                        int oldIx = parentCon.children.IndexOf(m_moveTarget);
                        if (ix > oldIx)
                        {
                            --ix;
                        }
                    }

                    Resources.ResourceBase[] undoObj = new[] { parentCon, targetCon, m_moveTarget };

                    Core.Utils.UndoManager.SetContext(UndoContextObject);
                    Core.Utils.UndoManager.DoUndoableAction("Reparent FlexPanel", undoObj, () =>
                    {
                        if (parentCon.children.Remove(m_moveTarget))
                        {
                            targetCon.children.Insert(ix, m_moveTarget);
                            m_moveTarget.parent = targetCon;

                            // Set abs position values again if UIContainer has absolute
                            if (m_moveTarget.positionType == Yoga.YGPositionType.YGPositionTypeAbsolute)
                            {
                               SetPositionAbs(mx, my);
                            }

                            parentCon.Throw_Change("children");
                            if (targetCon != parentCon)
                            {
                               targetCon.Throw_Change("children");
                            }
                        }
                    }, UndoContextObject);
                    RoomUIPanel.RoomUITree.ExpandNodeParents(m_moveTarget);
                }
            }

            // The owner layer's cached layout is invalidated, and then all move state is cleared
            // whatever the outcome, so the next mouse move starts clean.
            var uiLayer = YogaNodeManager.GetOwnerUILayer(m_moveTarget);
            YogaNodeManager.Instance.InvalidateLayoutResults(uiLayer, DesktopId);

            m_moveTarget = null;
            m_bMoving = false;
            m_dragLayoutRect = null;

            MoveTargetContainer = null;
            mDragInsertIndex = -1;
            mDragInsertRect = null;

            UIContainer.RequireRender = true;
            SetCursor(null);
        }

        /// <summary>
        /// The target position is rounded to whole pixels, and work happens only when it or the
        /// hotkey-chosen drag type changes. Switching to clone puts the original node back at its
        /// start, because a clone only draws an outline.
        /// </summary>
        private void MoveDrag(float mx, float my)
        {
            int targetX = (int)(mx + m_dragOffset.x);
            int targetY = (int)(my + m_dragOffset.y);

            bool bDirty = false;

            // Snap to pixels
            if (targetX != m_dragPos.x || targetY != m_dragPos.y)
            {
                bDirty = true;
                m_dragPos.x = targetX;
                m_dragPos.y = targetY;
            }

            eDragType curType;
            if (Hotkey.IsHeld("Clone Dragged FlexPanel"))
            {
                curType = eDragType.Clone;
            }
            else if (Hotkey.IsHeld("Reparent Dragged FlexPanel"))
            {
                curType = eDragType.Reparent;
            }
            else
            {
                curType = eDragType.Reorder;
            }

            if (curType != m_dragType)
            {
                bDirty = true;

                string cursor = kCursorMove;
                if (curType == eDragType.Clone)
                {
                    // Move the original back to its original position
                    YogaNodeManager.Instance.
                        SetNodeLayoutPos(m_moveTarget, (int)m_dragLayoutRect.x, (int)m_dragLayoutRect.y, DesktopId);
                    cursor = kCursorClone;
                }

                SetCursor(cursor);
                m_dragType = curType;
            }

            if (bDirty)
            {
                point dragVec = new point(mx - m_lastMousePos.x, my - m_lastMousePos.y);
                m_lastMousePos.x = mx;
                m_lastMousePos.y = my;

                if (curType != eDragType.Clone)
                {
                    // Update the current node pos
                    YogaNodeManager.Instance.SetNodeLayoutPos(m_moveTarget, targetX, targetY, DesktopId);
                }

                var dropInf = m_dragInsertInfo;

                var parentCon = (m_moveTarget.parent as Resources.GMRUIContainer);
                var uiLayer = YogaNodeManager.GetOwnerUILayer(m_moveTarget);
                var parentRect = YogaNodeManager.Instance.GetNodeRect(parentCon, uiLayer, DesktopId);

                Resources.GMRUIContainer targetCon = parentCon;

                // Try to reparent
                YogaNodeManager.Instance.FindNodeAtPosition(uiLayer, DesktopId, mx, my, m_moveTarget);
                if (m_dragType == eDragType.Reparent)
                {
                    // In reparent mode the container under the mouse, excluding the moved panel
                    // itself, becomes the target, and it can be null. Otherwise the current parent
                    // stays the target.
                    targetCon = YogaNodeManager.Instance.FindNodeAtPosition(uiLayer, DesktopId, mx, my, m_moveTarget) as Resources.GMRUIContainer;
                }
                MoveTargetContainer = targetCon;

                mDragInsertIndex = -1;
                mDragInsertRect = null;

                if (targetCon != null)
                {
                    if (dropInf.targetContainer != targetCon)
                    {
                        // Slot geometry is rebuilt only when the target container changes, or
                        // after a live reorder, because building it is not cheap.
                        dropInf.BuildInfo(targetCon, DesktopId, m_moveTarget, m_dragLayoutRect);
                    }

                    int newTgtIx = 0;
                    // Clone or Reparent: Work out which slot the gadget should go into
                    if (m_dragType != eDragType.Reorder || m_moveTarget.positionType == Yoga.YGPositionType.YGPositionTypeAbsolute)
                    {
                        // Absolute panels always use slot 0 and never reorder during the drag.
                        // EndMove sets their offsets instead.
                        if (m_moveTarget.positionType == Yoga.YGPositionType.YGPositionTypeAbsolute)
                        {
                            mDragInsertIndex = 0;
                            return;
                        }

                        // A clone released outside the parent's rect gets slot -1, which makes
                        // EndMove skip the paste.
                        if (m_dragType == eDragType.Clone && 
                            !dropInf.parentRect.Contains(mx, my))
                        {
                            mDragInsertIndex = -1; // Use this to indicate bad drop location
                            return;
                        }

                        mDragInsertIndex = dropInf.CalculateInsertLocation(mx, my, UIContainer.DPIPixelToScreenConversion, out mDragInsertRect);
                        return;
                    }


                    // Reorder:
                    // Find the wrapped line the cursor is in, and if that line contains children, work out which slot the item should go into
                    int wrapLineIx = dropInf.FindWrappedLineAtPos(mx, my, out _);
                    var thisLine = dropInf.GetWrapLine(wrapLineIx);

                    float flexMain = dropInf.vertical ? my : mx;
                    if (thisLine != null && thisLine.Count > 0)
                    {
                        // Work out the index of the previous element we need to go after
                        newTgtIx = -1;
                        foreach (var ri in thisLine)
                        {
                            float midPoint = dropInf.vertical ? ri.Rect.CentreV : ri.Rect.CentreH;
                            if (dropInf.reverse ? flexMain >= midPoint :  flexMain <= midPoint)
                            {
                                newTgtIx = ri.Index;
                                break;
                            }
                        }

                        if (newTgtIx == -1)
                        {
                            newTgtIx = thisLine.Last().Index + 1;
                        }
                    }
                    
                    if (newTgtIx != -1)
                    {
                        int newInd = newTgtIx;
                        int oldInd = -1;

                        if (targetCon == parentCon)
                        {
                            // Don't add if we're re-adding the same element
                            oldInd = parentCon.children.IndexOf(m_moveTarget);
                            // As in EndMove, the slot is reduced when moving forward in the same
                            // parent, and an unchanged index means there is nothing to move.
                            if (newInd > oldInd)
                            {
                                newInd--;
                            }
                        }

                        if (newInd != oldInd)
                        {
                            // Don't allow external movement if we're in positive wrap mode and have left the wrap line
                            bool allowNewCon = true;
                            // A move to another wrap line in the same parent is allowed only when
                            // the drag's cross-axis direction agrees with the direction of the
                            // line change, flipped for wrap-reverse. This stops the node jumping
                            // back once it lands on a new line.
                            if (targetCon == parentCon && wrapLineIx != m_currentWrapLineIx)
                            {
                                int sWrapSign = Math.Sign(wrapLineIx - m_currentWrapLineIx);
                                if (dropInf.wrapReverse)
                                {
                                    sWrapSign = -sWrapSign;
                                }

                                // This is a bit ugly, but for ease of use we'll check whether the wrap line has changed in the dragging direction
                                if ((Math.Sign(dropInf.vertical ? dragVec.x : dragVec.y) != sWrapSign))
                                {
                                    allowNewCon = false;
                                }


                            }

                            if (allowNewCon)
                            {
                                // Reorder element
                                if (m_dragInsertUndoAction == Guid.Empty)
                                {
                                    // One undo action covers the whole drag, however many live
                                    // reorders happen. EndMove closes it on mouse up.
                                    m_dragInsertUndoAction =
                                        Core.Utils.UndoManager.StartUndoableAction("FlexPanel Drag Reorder", parentCon,
                                            UndoContextObject);
                                }

                                if (parentCon.children.Remove(m_moveTarget))
                                {
                                    // Don't record actions to the undo manager during dragging, since we will record 
                                    // a full user undo/redo action at the end of the drag (with origin and destination recorded properly)

                                    targetCon.children.Insert(newInd, m_moveTarget);
                                    m_moveTarget.parent = targetCon;
                                    parentCon.Throw_Change("children");
                                    if (targetCon != parentCon)
                                    {
                                        targetCon.Throw_Change("children");
                                    }

                                    // We need to refresh the layout now, because our child has moved, otherwise we will be using the wrong "last wrap line" and "last parent rect" - the previously elected "insert position" could mean we end up on a different line/the rect mightn't be valid
                                    // But do so only when actually re-ordering so we're not constantly recalculating the entire tree
                                    var posNodeUILayer = YogaNodeManager.GetOwnerUILayer(m_moveTarget);
                                    // The whole layout is refreshed at once, then the slot
                                    // geometry, current wrap line and drag rect are rebuilt, so
                                    // later slot tests use the new child order. The node is then
                                    // pushed back under the mouse.
                                    YogaNodeManager.Instance.Refresh();

                                    dropInf.BuildInfo(targetCon, DesktopId);

                                    // Grab new wrap line
                                    m_currentWrapLineIx = wrapLineIx;

                                    // Store the new layout pos in the m_moveTarget (since it's used for final transformation afterwards if position absolute)
                                    // Then reset the layout
                                    var newLayoutRect = YogaNodeManager.Instance.GetNodeRect(m_moveTarget, posNodeUILayer, DesktopId);
                                    m_dragLayoutRect = new rect(newLayoutRect);
                                    YogaNodeManager.Instance.SetNodeLayoutPos(m_moveTarget, targetX, targetY, DesktopId);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checked in order. Ending a resize closes its undo action. Ending a move commits it
        /// through EndMove. A right click with neither opens a menu listing every non-layer node
        /// and item under the mouse across the visible layers, selected layer first.
        /// </summary>
        public void Room_OnMouseUp(float mouseX, float mouseY, bool _rightMouseUp)
        {
            if (m_bResizing)
            {
                m_bResizing = false;
                if (m_resizeTarget is Resources.GMRFlexPanel)
                {
                    if (m_resizeUndoAction != Guid.Empty)
                    {
                        Core.Utils.UndoManager.EndUndoableAction(m_resizeUndoAction);
                    }
                }
                else
                {
                    // Disconnect preview canvas from settings
                    RoomEditorModule.UICanvasPreviewSettings.EndUndoAction();
                }
                m_resizeUndoAction = Guid.Empty;
                m_resizeTarget = null;
                SetCursor(null);
                return;
            }

            if (m_bMoving)
            {
                EndMove(mouseX, mouseY);
                return;
            }

            if (_rightMouseUp)
            {
                var visUILayers = GetVisibleUILayers(true);

                // Deep right-click, bring up menu of items and all layers under the mouse
                List<Resources.ResourceBase> all = new List<Resources.ResourceBase>();
                foreach (var layer in visUILayers)
                {
                    var nodesAtPos = YogaNodeManager.Instance.FindAllNodesAtPosition(layer, DesktopId, mouseX, mouseY);
                    var itemsAtPos = FindAllItemsAtPosition(layer, mouseX, mouseY);

                    all.AddRange(nodesAtPos.Where(_res => !(_res is Resources.GMRUILayer)));
                    all.AddRange(itemsAtPos.Cast<Resources.ResourceBase>());
                }

                if (all.Any())
                {

                    var menu = new ContextMenu();
                    menu.DestroyOnClose = true;
                    // Hovering a menu entry highlights its resource on the canvas without its
                    // children. Closing the menu brings child display back.
                    menu.OnDestroyed.DoEveryTime(_g => m_bShowHoverNodeChildren = true);

                    // Highlight the resource of the menu entry under the mouse
                    MouseCallback onEntryHover = (_x, _y, _mouseButtons) =>
                    {
                        // Enter and leave share one handler that looks up whichever entry
                        // currently has the mouse over it, so leaving every entry clears the
                        // highlight.
                        var hoverRes = menu.Entries.FirstOrDefault(_g => ((_g as MenuEntry)?.IsMouseOver == true))?.Tag as Resources.ResourceBase;
                        CanvasMouseOverNode = hoverRes;
                        m_bShowHoverNodeChildren = hoverRes == null;
                    };

                    foreach (var item in all)
                    {
                        var res = item;
                        bool bIsSelected = RoomUIPanel.RoomUITree.SelectedItems.Contains(res);

                        string icon = null;
                        var gmrItem = res as Resources.GMRItem;
                        if (gmrItem != null)
                        {
                            icon = gmrItem.adapter<Resources.IDEResourceAdapter>()?.iconPath;
                        }

                        var mi = menu.AddEntry(res.name, icon, null, delegate
                        {
                            // Choosing an entry expands its parents and makes it the only selected
                            // node.
                            SelectInTree(res);
                        });
                        
                        // selected_canvas_item_label
                        if (bIsSelected)
                        {
                            mi.LabelGadget.StyleName = "selected_canvas_item_label";
                        }

                        mi.OnEnter.DoEveryTime(onEntryHover);
                        mi.OnLeave.DoEveryTime(onEntryHover);

                        mi.Tag = res;
                    }

                    menu.ActivateMenuAtMousePos(RoomEditArea);
                }
            }
        }

        /// <summary>Whether the UI handles _item: items placed in the UI carry flex properties, room-layer items none.</summary>
        public bool ItemTypeSupported(Resources.GMRItem _item) => _item?.flexProperties != null;

        // Called whenever the mouse cursor moves over the Room window.
        // Used to determine "mouse over" items, and to start item resizing if in the right place
        public void RoomCanvasMouseMove(float mx, float my, SolbeTec.Core.Utils.eMouseButtons _buttons, bool _mouseOverCanvas)
        {
            // Checked in order: teardown, active resize, active move, mouse off the canvas, the
            // text tool (which only tracks the drop target), and then hover picking. Hover and
            // resize handles are recomputed only while no button is held, so a press cannot switch
            // target mid-gesture.
            if (m_disposed)
            {
                return;
            }
            if (m_bResizing)
            {
                ResizeDrag(mx, my);
                return;
            }

            if (m_bMoving)
            {
                MoveDrag(mx, my);
                return;
            }

            if (!_mouseOverCanvas)
            {
                return;
            }

            // If text tool is active return here. 
            var textTool = ActiveRoomEditor?.RoomTools?.TextTool;
            if (textTool?.Active == true)
            {
                if (!textTool.Dragging)
                {
                    FindDropTargetContainer(mx, my);
                    CalcDragInsertIndex(mx, my);
                }
                return;
            }

            DropTargetContainer = null;

            if ((_buttons & (SolbeTec.Core.Utils.eMouseButtons.Left | SolbeTec.Core.Utils.eMouseButtons.Middle | SolbeTec.Core.Utils.eMouseButtons.Right)) == 0)
            {
                CalculateMouseOverAction(mx, my);
            }

            // While the mouse is on a resize edge, the hover node is left as it is, so the
            // handle's owner stays highlighted.
            if (m_ResizeFlags != eResizeFlags.None)
            {
                return;
            }

            var visibleUILayers = GetVisibleUILayers(false);

            // mouse over highlight setting and keyboard shortcut: if deep select is enabled, prioritise layers, then if selected item is an UIContainer, then UIContainers
            // if deep select is disabled, prioritise child of currently selected object if it exists in the bounds
            bool deepSelect = RoomEditorModule.RoomEditorSettings.UICanvasDeepSelect;
            // Deep select is on when either the setting or the hotkey is on. Holding the hotkey
            // also skips the step that prefers the current selection.
            bool invertDeepSelect = Hotkey.IsHeld("UI Deep Select");
            bool useDeepSelect = deepSelect || invertDeepSelect;

            var selectedRes = RoomUIPanel.RoomUITree.SelectedItems.FirstOrDefault() as ResourceBase;
            var selectedUILayer = YogaNodeManager.GetOwnerUILayer(selectedRes);

            // Tests the point against the current selection's node rect, for FlexPanels, or its
            // item polygon, for items. Any other selection type gives false.
            bool pointInBounds(Resources.ResourceBase res, float by, float cx)
            {
                if (res is not null)
                {
                    var lay = YogaNodeManager.GetOwnerUILayer(selectedRes);
                    if (selectedRes is Resources.GMRFlexPanel)
                    {
                        var rect = YogaNodeManager.Instance.GetNodeRect(selectedRes as Resources.GMRFlexPanel, selectedUILayer, DesktopId);
                        if (rect != null && rect.Contains(by, cx))
                        {
                            return true;
                        }
                    }
                    else if (selectedRes is Resources.GMRItem item)
                    {
                        // Text Item
                        var inf = GetInfoForItem(item);
                        if (RoomItemHelper.IsPointWithinPoly(new point(by, cx), inf?.Area))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            if (useDeepSelect)
            {
                // Layers 
                // (any visible FlexPanels with hit-testing enabled)
                // (item gadgets with hit-testing enabled)
                if (!invertDeepSelect)
                {
                    // default: prioritise selected item if point in bounds
                    if (pointInBounds(selectedRes, mx, my))
                    {
                        CanvasMouseOverNode = selectedRes;
                        return;
                    }
                }
                
                // In deep select, items in any visible layer win over nodes. Then the selected
                // layer is searched first, and a FlexPanel beats other node types, with the first
                // other node kept only as a fallback.
                foreach (var layer in visibleUILayers)
                {
                    var itemRes = FindItemAtPosition(layer, mx, my);
                    if (itemRes != null)
                    {
                        CanvasMouseOverNode = itemRes;
                        return;
                    }
                }
                if (selectedUILayer != null && visibleUILayers.Remove(selectedUILayer))
                {
                    visibleUILayers.Insert(0, selectedUILayer);
                }
                Resources.ResourceBase hover = null;
                foreach (var layer in visibleUILayers)
                {
                    var nodeRes = YogaNodeManager.Instance.FindNodeAtPosition(layer, DesktopId, mx, my);
                    if (nodeRes != null)
                    {
                        if (nodeRes is Resources.GMRFlexPanel)
                        {
                            hover = nodeRes;
                            break;
                        }
                        else if (hover == null)
                        {
                            hover = nodeRes;
                        }
                    }
                }
                CanvasMouseOverNode = hover;


            }
            else
            {
                // default: prioritise selected item if point in bounds
                if (pointInBounds(selectedRes, mx, my))
                {
                    CanvasMouseOverNode = selectedRes;
                    return;
                }
                // In normal select, only the shallow node under the mouse is considered,
                // FlexPanels first. Items are checked only when nothing was found or only a layer
                // was found.
                if (selectedUILayer != null && visibleUILayers.Remove(selectedUILayer))
                {
                    visibleUILayers.Insert(0, selectedUILayer);
                }

                // parent ui container of current selection at pos
                // Prioritise wrapping flex panels (they are the leaves of the node tree)
                Resources.ResourceBase hover = null;
                foreach (var layer in visibleUILayers)
                {
                    var layerNode = YogaNodeManager.Instance.FindNodeAtPositionShallow(layer, DesktopId, mx, my);
                    if (layerNode != null)
                    {
                        if (layerNode is Resources.GMRFlexPanel)
                        {
                            hover = layerNode;
                            break;
                        }
                        else if (hover == null)
                        {
                            hover = layerNode;
                        }
                    }
                }

                if (hover == null || hover is Resources.GMRUILayer)
                {
                    // no UIcon under cursor, or only a layer - check for item overlaps instead
                    foreach (var layer in visibleUILayers)
                    {
                        var item = FindItemAtPosition(layer, mx, my);
                        if (item != null)
                        {
                            hover = item;
                            break;
                        }
                    }
                }
                CanvasMouseOverNode = hover;
            }
        }

        /// <summary>
        /// An item under the mouse opens its properties. Otherwise, with a container selected, the
        /// click goes one level deeper: the first direct child hit wins, items tested by polygon
        /// and containers by layout rect, and if no child is hit the topmost item in that layer is
        /// used.
        /// </summary>
        public void RoomCanvasDoubleClick(RoomEditor.RoomEditor_Room roomEditArea, float mouseX, float mouseY, SolbeTec.Core.Utils.eMouseButtons _buttons)
        {
            var item = CanvasMouseOverNode as Resources.GMRItem;
            if (item != null)
            {
                // Open Properties for item
                roomEditArea.OpenItemProperties(item, true, false);
            }
            else
            {
                // Select topmost UIItem beneath cursor, if any
                roomEditArea.Layout.ConvertRelativePositionToChildSpace(mouseX, mouseY, out var x, out var y);

                var uiItemController = RoomUIPanel.RoomUITree.SelectedItems.FirstOrDefault() as Resources.GMRUIContainer;
                if (uiItemController is not null)
                {
                    // Search for a deeper instance first - wrap items, then sprite/seq instances,
                    Resources.ResourceBase match = null;
                    var owningLayer = YogaNodeManager.GetOwnerUILayer(uiItemController);
                    point tgtPt = new point(x, y);
                    var layoutResults = YogaNodeManager.Instance.GetLayoutResults(owningLayer, DesktopId);
                    for (int i = 0; i < uiItemController.children.Count; ++i)
                    {
                        var childItem = uiItemController.children[i] as Resources.GMRItem;
                        if (childItem != null)
                        {
                            var inf = GetInfoForItem(childItem);
                            if (RoomItemHelper.IsPointWithinPoly(tgtPt, inf?.Area))
                            {
                                match = childItem;
                                break;
                            }
                            // Continue against other children
                            continue;
                        }

                        var nodeCon = uiItemController.children[i] as Resources.GMRUIContainer;
                        if (nodeCon != null && layoutResults.NodeRects.GetValueOrDefault(nodeCon)?.Contains(tgtPt) == true)
                        {
                            match = nodeCon;
                            break;
                        }
                    }
                    if (match is null)
                    {
                        // Search for item which contains pos        
                        match = FindItemAtPosition(owningLayer, x, y);
                    }
                    
                    if (match != null)
                    {
                        InspectorManager.InspectSingle(match);
                        RoomUIPanel.RoomUITree.ExpandNodeParents(match);
                        RoomUIPanel.RoomUITree.SelectAndScrollToNode(match);
                    }
                }
            }
        }

        // Called when the user presses down the mouse in the Room window
        // Used to start dragging items, and resizing flex panels
        public Resources.ResourceBase RoomCanvasMouseDown(RoomEditor.RoomEditor_Room roomEditArea, float mouseX, float mouseY, SolbeTec.Core.Utils.eMouseButtons _buttons)
        {
            // Only left presses are handled. The position is converted to room space, and a
            // pending resize flag starts a resize at once, returning null.
            if (m_disposed)
            {
                return null;
            }
            if ((_buttons & SolbeTec.Core.Utils.eMouseButtons.Left) == 0)
            {
                return null;
            }
            bool bUISelected = RoomEditorModule.IsUIFolderSelected;

            var tree = RoomUIPanel.RoomUITree;

            roomEditArea.Layout.ConvertRelativePositionToChildSpace(mouseX, mouseY, out var roomX, out var roomY);

            if (m_ResizeFlags != eResizeFlags.None)
            {
                BeginResize(roomX, roomY);
                return null;
            }

            // Recompute mouse over because event order is unreliable (it MIGHT be canvas mouse move then mouse click, OR mouse click then layout update + mouse move)
            bool bIgnoreTopLevel = roomEditArea != null && roomEditArea.AllowAnyLayerSelect;

            if (bIgnoreTopLevel && !bUISelected)
            {
                var visibleUILayers = GetVisibleUILayers(false);
                foreach (var layer in visibleUILayers)
                {
                    var itemRes = FindItemAtPosition(layer, roomX, roomY);
                    if (itemRes != null)
                    {
                        CanvasMouseOverNode = itemRes;
                        break;
                    }
                }
            }

            // Use mouse over item after determining mouse over item resources.
            var clickRes = CanvasMouseOverNode;

            // If UI tree is active and an item is being clicked on while a UIContainer is selected, shift
            // priority to the Item/Container overlapping with the mouse over item
            if (bIgnoreTopLevel && bUISelected && clickRes is Resources.GMRUIContainer && roomEditArea.FindMouseOverItem(mouseX, mouseY, _buttons) is Resources.GMRItem)
            {
                // With the UI folder already selected, a container hit that also lies over a room
                // item is dropped, so this method returns null for the click.
                clickRes = null;
            }

            if (clickRes != null)
            {
                // select this & inspect
                bool selectMulti = Hotkey.IsPressed("Select Multiple");

                // An unselected resource becomes the selection, or is added to it while "Select
                // Multiple" is pressed, and the UI folder is selected. A selected one is removed
                // only in multi mode. Clicking an already selected resource without the modifier
                // keeps the whole selection.
                if (!tree.SelectedItems.Contains(clickRes))
                {
                    tree.ExpandNodeParents(clickRes);
                    tree.SelectAndScrollToNode(clickRes, !selectMulti);

                    if (!bUISelected)
                    {
                        RoomEditorModule.SelectUIFolder();
                    }
                }
                else if (selectMulti)
                {
                    // deselect
                    tree.DeselectNode(clickRes);
                }
                InspectorManager.InspectMultiple(tree.SelectedItems);
            }
            else if (bUISelected)
            {
                // A click on empty canvas clears the tree selection, but only while the UI folder
                // is selected.
                tree.ClearSelectedNodes();
            }

            var selectedItems = RoomUIPanel.RoomUITree.SelectedItems.OfType<Resources.ResourceBase>();
            var sel = selectedItems.Count() == 1 ? selectedItems.First() : null;

            var selCon = sel as Resources.GMRFlexPanel;
            // A move starts only when exactly one FlexPanel is selected, it is the hover node, and
            // the press lands inside its rect. Its rect is stored as the move start rect, and
            // MoveDrag changes the drag type later as hotkeys change.
            if (selCon is not null && CanvasMouseOverNode == sel)
            {
                // Check if we've clicked on the frame of the flex panel
                var uiLayer = YogaNodeManager.GetOwnerUILayer(selCon);
                var rect = YogaNodeManager.Instance.GetNodeRect(selCon, uiLayer, DesktopId);
                if (rect != null && rect.Contains(new point(roomX, roomY)))
                {
                    m_moveTarget = selCon;
                    m_resizeStartRect = new rect(rect);

                    var cursor = Hotkey.IsHeld("Clone Dragged FlexPanel") ? kCursorClone : kCursorMove;
                    SetCursor(cursor);
                    BeginMove(roomX, roomY, eDragType.Reorder);
                }
            }
            return clickRes;
        }

        // Called when the mouse leaves the Room canvas area
        public void RoomCanvasMouseLeave()
        {
            // The hover node is cleared on leave. Resize flags and the cursor are kept while a
            // resize is in progress, so it can go on outside the canvas.
            if (m_disposed)
            {
                return;
            }
            CanvasMouseOverNode = null;
            if (!m_bResizing)
            {
                m_ResizeFlags = eResizeFlags.None;
                SetCursor(null);
            }
        }

        /// <summary>
        /// Zoom level at or below which the margin/padding widgets are hidden.
        /// </summary>
        static float s_minWidgetZoom = 0.25f;

        public void RoomCanvas_DeleteKey()
        {
            RoomUIPanel.DeleteSelected();
        }
        public void RoomCanvas_EscapeKey()
        {
            RoomUIPanel.ClearSelected();
        }

        private bool m_bIgnoreChange = false;

        /// <summary>
        /// Does nothing while the panel has no tree. Otherwise it reveals the resource and makes it
        /// the only selection.
        /// </summary>
        private void SelectInTree(Resources.ResourceBase res)
        {
            var tree = RoomUIPanel?.RoomUITree;
            if (tree != null)
            {
                tree.ExpandNodeParents(res);
                RoomUIPanel.RoomUITree.SelectAndScrollToNode(res, true);
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers may reorder it. With _selectedFirst, the
        /// owner layer of the first selected node is moved to the front.
        /// </summary>
        private System.Collections.Generic.List<Resources.GMRUILayer> GetVisibleUILayers(bool _selectedFirst = false)
        {
            if (RoomUI == null)
            {
                return new System.Collections.Generic.List<Resources.GMRUILayer>();
            }
            // sort UI layers by selection
            var visUILayers = RoomUI.GetUILayers().Where(_uiLayer => _uiLayer.IsVisible).ToList();


            if (_selectedFirst)
            {
                var selectedUILayer = YogaNodeManager.GetOwnerUILayer(RoomUIPanel.RoomUITree.SelectedItems.FirstOrDefault() as ResourceBase);
                if (selectedUILayer != null && visUILayers.Remove(selectedUILayer))
                {
                    visUILayers.Insert(0, selectedUILayer);
                }
            }
            return visUILayers;
        }

        /// <summary>
        /// The selection box shows the single selection, or the drop target while dragging, on a
        /// visible layer only. The hover box shows the hover node unless that is the same resource
        /// or its layer is hidden. During a move it shows the container being targeted.
        /// </summary>
        void UpdateItemHeaderGadgets()
        {
            // Populate and show (or hide) the name/location boxes
            var selectItems = RoomUIPanel.RoomUITree.SelectedItems;
            var selectRes = selectItems.Count() == 1 ? selectItems.First() as ResourceBase : null;
            var mouseoverRes = RoomUIPanel.RoomUITree.MouseOverItem as ResourceBase;
            var mp = CanvasMouseOverNode ?? mouseoverRes;
            var dropTarget = DropTargetContainer ?? RoomUIPanel.RoomUITree.DropTargetItem as Resources.ResourceBase;

            if (dropTarget != null)
            {
                selectRes = dropTarget;
                mp = null;
            }

            var uiLayer = YogaNodeManager.GetOwnerUILayer(selectRes);
            if (uiLayer == null || !uiLayer.visible)
            {
                selectRes = null;
            }

            mSelectedItemBox.RequestDisabled = selectRes == null;
            if (selectRes != null)
            {
                mSelectedItemBox.Resource = selectRes;

                var roomLayout = ActiveRoomEditor.RoomEditArea.Layout;
                RoomPosToOverlayPos(roomLayout, selectRes, out float ax, out float ay);

                if (mSelectedItemBox.Left?.value != ax)
                {
                    mSelectedItemBox.Left = GUIMeasurement.NativePixels(ax);
                }

                // The box is lifted by its own height, so it sits just above the resource's
                // top-left corner.
                ay -= mSelectedItemBox.RelativeContentRect.h;
                var ty = ay;

                if (mSelectedItemBox.Top?.value != ty)
                {
                    mSelectedItemBox.Top = GUIMeasurement.NativePixels(ty);
                }
            }


            // When being dragged, show new canvasmouseover node where the dragged item would be located.
            uiLayer = YogaNodeManager.GetOwnerUILayer(mp);
            if (uiLayer == null || !uiLayer.visible)
            {
                mp = null;
            }

            if (mp == selectRes)
            {
                mp = null;
            }

            if (m_bMoving)
            {
                mp = MoveTargetContainer;
            }

            if (mp != null)
            {
                mHoverItemBox.RequestDisabled = false;

                mHoverItemBox.Resource = mp;

                var roomLayout = ActiveRoomEditor.RoomEditArea.Layout;
                RoomPosToOverlayPos(roomLayout, mp, out float ax, out float ay);
                mHoverItemBox.Left = GUIMeasurement.NativePixels(ax);
                mHoverItemBox.Top = GUIMeasurement.NativePixels(ay - mHoverItemBox.RelativeContentRect.h);
            }
            else
            {
                mHoverItemBox.RequestDisabled = true;
            }
        }

        // Some functions to convert from a provided room position to where it is seen on the overlay
        void RoomPosToOverlayPos(GUILayout roomLayout, float rx, float ry, out float px, out float py)
        {
            // Example: ClipOffsetX 100, ClipScale 2 and room x 150 give overlay x 100.
            px = (rx - roomLayout.ClipOffsetX) * roomLayout.ClipScale;
            py = (ry - roomLayout.ClipOffsetY) * roomLayout.ClipScale;
        }
        /// <summary>
        /// Uses the top-left of the axis-aligned bounds of the resource's box, and falls back to
        /// 0,0 when the resource has no box.
        /// </summary>
        void RoomPosToOverlayPos(GUILayout roomLayout, Resources.ResourceBase _res, out float px, out float py)
        {
            var onwerLayer = YogaNodeManager.GetOwnerUILayer(_res);
            var obb = GetOBBForItem(_res, onwerLayer);
            if (obb != null)
            {
                var r = RoomItemHelper.CalculateAABounds(obb);
                float rx = r.left;
                float ry = r.top;
                px = (rx - roomLayout.ClipOffsetX) * roomLayout.ClipScale;
                py = (ry - roomLayout.ClipOffsetY) * roomLayout.ClipScale;
            }
            else
            {
                px = py = 0;
            }
        }


        private void Room_OnBeginAnimation()
        {
        }

        /// <summary>
        /// When animation stops, every layer gadget is told it is not playing.
        /// </summary>
        private void Room_OnStopAnimation()
        {
            UpdateAnimations(false);
        }

        // Enable or disable animation per UI Instance
        private void UpdateAnimations(bool _playing)
        {
            // Forwards the playing state to each layer gadget in UIContainer.
            var uiItemLayers = UIContainer.Gadgets.OfType<RoomEditor_UILayer>();
            foreach (RoomEditor_UILayer conGad in uiItemLayers)
            {
                conGad.UpdateAnimations(_playing);
            }
        }

        /// <summary>
        /// Freezes or unfreezes every GMRItem returned by the container's GetResources. Null
        /// containers are ignored.
        /// </summary>
        private void ApplyItemLockState(Resources.GMRUIContainer _uiCon, bool _lock)
        {
            if (_uiCon != null)
            {
                var itemList = _uiCon.GetResources(ContainerSorting.None, true);
                foreach (var item in itemList.OfType<Resources.GMRItem>())
                {
                    item.frozen = _lock;
                }
            }
        }

        private void UpdateLayerVisibility()
        {
            // The flag is cleared first. The whole container is disabled while RoomUI is hidden,
            // each layer gadget follows its own IsVisible, and effect layers are then checked
            // again.
            m_bUpdateLayerVisibility = false;

            bool isGlobalVis = !RoomUI.visible;
            UIContainer.RequestDisabled = isGlobalVis;

            foreach (RoomEditor_UILayer con in UIContainer.Gadgets.OfType<RoomEditor_UILayer>().ToList())
            {
                var uiLayerVis = con.UIContainer as Resources.IUILayerLockVis;
                if (uiLayerVis != null)
                {
                    con.RequestDisabled = !uiLayerVis.IsVisible;
                    con.RequireRender = true;
                }
            }
            CheckForActiveEffects();
        }

        // Covers initial startup, and modification of layers (but NOT modification of individual items)
        private void UpdateLayers()
        {
            // Gadgets whose layer no longer exists are destroyed, and a gadget is created for each
            // new UI or effect layer with its visibility set. Every layer's gadget is then passed
            // to AddGadget with index 0, in GetAllLayers order.
            m_bUpdateLayers = false;
            var allLayers = UIContainer.Gadgets.OfType<RoomEditor.RoomEditor_UILayer>().ToList();
            var roomItemLayers =
                RoomUI.GetAllLayers().Where(_layer => _layer is Resources.GMRUILayer || _layer is Resources.GMRUIEffectLayer);

            // Remove any widgets representing items that no longer exist
            foreach (var conGadget in allLayers)
            {
                if (!roomItemLayers.Contains(conGadget.UIContainer))
                {
                    conGadget.Destroy();
                }
            }

            foreach (var uiLayer in roomItemLayers)
            {
                var gadget = allLayers.FirstOrDefault(_g => _g.UIContainer == uiLayer);
                if (gadget == null)
                {
                    gadget = new RoomEditor.RoomEditor_UILayer(uiLayer, this);
                    var uiLayerVis = uiLayer as Resources.IUILayerLockVis;
                    if (uiLayerVis != null)
                    {
                        gadget.RequestDisabled = !uiLayerVis.IsVisible;
                    }
                }
                UIContainer.AddGadget(gadget, 0);
            }
        }

        Resources.ResourceBase mCanvasMouseOverNode;
        /// <summary>
        /// A change requests a redraw of UIContainer, because hover outlines are drawn in its
        /// render hooks.
        /// </summary>
        public Resources.ResourceBase CanvasMouseOverNode
        {
            get
            {
                return mCanvasMouseOverNode;
            }
            private set
            {
                if (value != mCanvasMouseOverNode)
                {
                    mCanvasMouseOverNode = value;
                    if (UIContainer != null)
                    {
                        UIContainer.RequireRender = true;
                    }
                }
            }
        }

        Core.Utils.SystemWeakEventRegistration<PostInputEvent> m_registration_OnProcess;

        private Resources.GMRUILayer mSelectedUILayer = null;

        /// <summary>
        /// The container a move drag is aiming at, shown in the hover box and outline. It is null
        /// outside a move.
        /// </summary>
        private Resources.GMRUIContainer MoveTargetContainer = null;

        // Overlay target container for UIContainer's, because they don't have an ItemController
        private Resources.GMRUIContainer mDropTargetContainer = null;
        /// <summary>
        /// Setting it also makes it the hover node so it gets outlined. Setting null also clears
        /// the insert slot and its indicator rect.
        /// </summary>
        private Resources.GMRUIContainer DropTargetContainer
        {
            get
            {
                return mDropTargetContainer;
            }
            set
            {
                if (value != mDropTargetContainer)
                {
                    mDropTargetContainer = value;
                    CanvasMouseOverNode = value;

                    if (value is null)
                    {
                        mDragInsertIndex = -1;
                        mDragInsertRect = null;
                    }
                }
            }
        }

        /// <summary>
        /// True only between a clip push in pre-render and the matching pop in post-render.
        /// </summary>
        bool mbPushedClip = false;

        Graphics.TextureRef m_texLineDashed;
        Graphics.TextureRef m_texLineSolid;
        Graphics.TextureRef m_originIcon;
        const string DashedLineTextureName = "DashedLine50.png";
        const string SolidLineTextureName = "DashedLineSegment.png";
        const string OriginIconName = "Alice/sequence_origin.png";
        /// <summary>
        /// Line thickness in screen pixels. The draw helpers divide it by zoom so lines keep the
        /// same width on screen.
        /// </summary>
        static float s_lineThickness = 8f;

        /// <summary>
        /// One outline entry. Solid draws a solid box and otherwise a dashed one. Highlighted
        /// switches a solid box to NodeOverColour.
        /// </summary>
        public class RenderInfo
        {
            public SolbeTec.Core.Utils.point[] Area;
            public bool Solid;
            public bool Highlighted;

            public RenderInfo(SolbeTec.Core.Utils.point[] _area, bool _solid)
            {
                Area = _area;
                Solid = _solid;
            }
        }

        /// <summary>
        /// The undo context for this class. It names the project's room UI as the edited resource
        /// and offers no open command.
        /// </summary>
        private class RoomUIUndoContext : IResourceEditor
        {
            public IReadOnlyList<Resources.ResourceBase> GetResourceIds()
            {
                return new Resources.GMRoomUI[] { RoomUIMan.ProjectRoomUI };
            }

            public string OpenCommand
            {
                get
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Draws the preview canvas box and its label. The label is drawn under a 1/zoom scale
        /// matrix at positions multiplied by zoom, so it keeps a fixed screen size. A drop target
        /// replaces the selection when the outline map is built. Node outlines are laid out only
        /// when enabled and the UI folder is selected.
        /// </summary>
        private void UIContainer_PreRender(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea)
        {
            var clipScale = ActiveRoomEditor.RoomEditArea.Layout.ClipScale;

            // Draw Preview Canvas
            if (ActiveRoom != null)
            {
                RoomUICanvasPreviewSettings previewProperties = RoomEditorModule.UICanvasPreviewSettings;
                if (previewProperties.PreviewEnabled)
                {
                    var pres = previewProperties.GetPreset(ActiveRoom);
                    float x1 = previewProperties.OffsetX;
                    float y1 = previewProperties.OffsetY;

                    var pw = (float)pres.W;
                    var ph = (float)pres.H;
                    Graphics.Scene.DrawBox(x1, y1, pw, ph, SolbeTec.Core.Utils.Colour.HALFALPHA_White, null, 1.0f / clipScale);

                    string canvasInfo = SolbeTec.Core.Utils.Language.GetString(pres.Name);
                    string canvasText = $"{canvasInfo} {pres.W} x {pres.H}";

                    float textScale = 1.0f / clipScale;
                    Graphics.Scene.PushMatrix(SolbeTec.Core.Utils.Matrix4.CreateScale(textScale, textScale, 1.0f));
                    var font = IDE.Font.FontForCurrentDPI();
                    TextRenderer.DrawText(canvasText, x1 * clipScale, y1 * clipScale, font,
                        Graphics.eFontAlign.Right, Graphics.eFontAlign.Bottom, SolbeTec.Core.Utils.Colour.HALFALPHA_White);
                    Graphics.Scene.PopMatrix();

                    // The clip pushed here stays active while the layer gadgets draw, and
                    // UIContainer_PostRender pops it.
                    if (previewProperties.Clip)
                    {
                        Graphics.Scene.PushClipRect(new rect(previewProperties.OffsetX, previewProperties.OffsetY,
                            pres.W, pres.H, true));
                        mbPushedClip = true;
                    }
                }
            }

            // Build a list of all the rects we need to render and pass it to the generic RenderLayoutTree function
            var draggingTarget = DropTargetContainer ?? RoomUIPanel.RoomUITree.DropTargetItem as Resources.ResourceBase;
            if (draggingTarget != null)
            {
                BuildSelectedNodesRenderMap(null, draggingTarget);
            }
            else
            {
                var treeHoverRes = RoomUIPanel.RoomUITree.MouseOverItem as Resources.ResourceBase;
                var hoverRes = CanvasMouseOverNode ?? treeHoverRes;

                if (m_bMoving && MoveTargetContainer != null)
                {
                    hoverRes = MoveTargetContainer;
                }

                var actualSelection = RoomUIPanel.RoomUITree.SelectedItems.OfType<Resources.ResourceBase>();
                BuildSelectedNodesRenderMap(actualSelection, hoverRes, this.m_bShowHoverNodeChildren);
            }

            if (RoomEditorModule.RoomEditorSettings.UIShowNodeOutlines && ActiveRoom != null && RoomEditorModule.IsUIFolderSelected)
            {
                YogaNodeManager.Instance.RenderNodeLayoutTree(DesktopId, mNodeRenderMap, clipScale);
            }

            var roomEdGad = ActiveRoomEditor?.RoomEditArea;
            if (roomEdGad == null)
            {
                return;
            }
            roomEdGad.UIEffects_PreRender();
        }

        /// <summary>
        /// The preview clip is popped first. The rest draws only while the panel is parented: the
        /// single item's anchor, margin and padding bands, outlines, the insert indicator, and the
        /// move or clone outline.
        /// </summary>
        void UIContainer_PostRender(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea)
        {
            if (mbPushedClip)
            {
                Graphics.Scene.PopClipRect();
                mbPushedClip = false;
            }

            if (ActiveRoomEditor != null && RoomUIPanel.parent != null)
            {
                var clipScale = ActiveRoomEditor.RoomEditArea.Layout.ClipScale;

                // Prepare margin/padding widgets, only if we're showing the canvas branch
                var treeSel = RoomUIPanel.RoomUITree.SelectedItems.OfType<Resources.ResourceBase>();
                var singleSelected = treeSel.Count() == 1 ? treeSel.First() : null;

                if (singleSelected != null && singleSelected is Resources.GMRItem)
                {
                    RenderItemAnchor(singleSelected as Resources.GMRItem, clipScale);
                }

                // Show preview of node's margin/padding areas
                var showNodes = treeSel.Where(_res =>
                    _res is Resources.GMRUIContainer &&
                    (_res == singleSelected || InspectorUIMarginPadding.IsEditingTarget(_res))
                );
                // Bands are drawn for a single selected container, and also for any selected
                // container the margin/padding inspector is editing.
                foreach (var n in showNodes)
                {
                    RenderNodePaddingMargin(n as Resources.GMRUIContainer, clipScale);
                }

                // Draw node outlines
                RenderSelectedNodeOutlines();

                //Draw move/resize overlay
                if (mDragInsertRect != null)
                {
                    DrawDashedLine(mDragInsertRect.left, mDragInsertRect.top, mDragInsertRect.right, mDragInsertRect.bottom, InsertColour, clipScale, m_texLineSolid, 12);
                }

                if (m_bMoving)
                {
                    // A clone draws a half-alpha outline at the rounded drag position, since the
                    // original node stays where it was.
                    if (m_dragType == eDragType.Clone)
                    {
                        // Draw cloned item outline
                        if (m_dragPos != null)
                        {
                            SolbeTec.Core.Utils.Colour outlineCol = new SolbeTec.Core.Utils.Colour(NodeOverColour.red, NodeOverColour.green, NodeOverColour.blue, 128);
                            rect outlineRect = new rect((float)m_dragPos.x, (float)m_dragPos.y, m_dragLayoutRect.w, m_dragLayoutRect.h, true);
                            DrawSolidLineBox(outlineRect, clipScale, outlineCol);
                        }
                    }
                    else
                    {
                        // Draw a UI Container move outline
                        DrawSolidLineBox(m_dragLayoutRect, clipScale, NodeOverColour);
                    }
                }
            }
        }

        /// <summary>
        /// The texture repeats along the segment length, so the dash pattern tiles instead of
        /// stretching. A thickness of 0 means s_lineThickness.
        /// </summary>
        private void DrawDashedLine(float x0, float y0, float x1, float y1, SolbeTec.Core.Utils.Colour col, float _clipScale,
            Graphics.TextureRef _tex = null, float _thickness = 0)
        {
            SolbeTec.Core.Utils.Vector2[] points = new SolbeTec.Core.Utils.Vector2[2];
            points[0] = new SolbeTec.Core.Utils.Vector2(x0, y0);
            points[1] = new SolbeTec.Core.Utils.Vector2(x1, y1);

            float len = (points[1] - points[0]).Length;

            var tex = _tex ?? m_texLineDashed;
            float thickness = _thickness ==0 ? s_lineThickness : _thickness;
            rect repeatrect = new rect(0, 0, len, tex.height, false);
            Graphics.Scene.DrawPolyLineTextured(points, (thickness) / _clipScale, col, repeatrect, tex);
        }

        /// <summary>
        /// Draws the four sides as separate two-point lines into one primitive builder. Each length
        /// is multiplied by zoom, so dashes keep their screen size. The top's repeat rect is reused
        /// for the bottom, and the right's for the left, since opposite sides of a box match.
        /// </summary>
        private void DrawDashedLineBox(SolbeTec.Core.Utils.point[] obb, float _clipScale, SolbeTec.Core.Utils.Colour col, Graphics.TextureRef _tex = null)
        {
            var pb = new Graphics.PrimitiveBuilder<Graphics.VertexFormatXYCUV>(Graphics.ePrimType.LineList, 16, "DrawPolyLine");

            // Draw poly line tries to draw "nice" corners, best to do it in this backwards fashion.
            SolbeTec.Core.Utils.Vector2[] points = new SolbeTec.Core.Utils.Vector2[2];
            var tex = _tex ?? m_texLineDashed;

            points[0] = new SolbeTec.Core.Utils.Vector2(obb[0].x, obb[0].y);
            points[1] = new SolbeTec.Core.Utils.Vector2(obb[1].x, obb[1].y);

            float len = (points[1] - points[0]).Length * _clipScale;

            rect repeatrect = new rect(0, 0, len, tex.height, false);
            Graphics.Scene.DrawPolyLineTextured(points, (s_lineThickness) / _clipScale, col, repeatrect,
                tex, pb);

	        points[0] = new SolbeTec.Core.Utils.Vector2(obb[2].x, obb[2].y);
            points[1] = new SolbeTec.Core.Utils.Vector2(obb[3].x, obb[3].y);
            Graphics.Scene.DrawPolyLineTextured(points, ( s_lineThickness) / _clipScale, col, repeatrect, tex, pb);

            points[0] = new SolbeTec.Core.Utils.Vector2(obb[1].x, obb[1].y);
            points[1] = new SolbeTec.Core.Utils.Vector2(obb[2].x, obb[2].y);
            len = (points[1] - points[0]).Length * _clipScale;
            repeatrect = new rect(0, 0, len, tex.height, false);
            Graphics.Scene.DrawPolyLineTextured(points, ( s_lineThickness) / _clipScale, col, repeatrect, tex, pb);

            points[0] = new SolbeTec.Core.Utils.Vector2(obb[3].x, obb[3].y);
            points[1] = new SolbeTec.Core.Utils.Vector2(obb[0].x, obb[0].y);
            Graphics.Scene.DrawPolyLineTextured(points, (s_lineThickness) / _clipScale, col, repeatrect,
                tex, pb);

            pb.End();
        }

        /// <summary>
        /// Ignored once UIContainer is destroyed. Otherwise the matching layer gadget is marked so
        /// that OnProcess rebuilds its items.
        /// </summary>
        void OnYogaLayoutUpdated(Resources.GMRUILayer _uiLayer)
        {
            if (UIContainer.Destroyed)
            {
                return;
            }

            var layerGadget = UIContainer.
                Gadgets.
                OfType<RoomEditor_UILayer>().
                FirstOrDefault(_layerGadget => _layerGadget.UIContainer == _uiLayer);
            if (layerGadget != null)
            {
                layerGadget.RequiresUpdate = true;
            }
        }

        void OnYogaLayersUpdated()
        {
            this.UpdateLayers();
        }

        /// <summary>
        /// Every frame: bind to this desktop's active editor, hide the overlay unless the UI folder
        /// is selected, apply pending layer and visibility updates, refresh flagged layers and play
        /// animations, then sync the tree highlight, header boxes and widgets.
        /// </summary>
        void OnProcess()
        {
            // Update Room Editor we're associated with
            var edtr = RoomEditorModule.ActiveRoomEditors.FirstOrDefault((_roomEd) => _roomEd.DesktopId == DesktopId);
            ActiveRoomEditor = edtr;
            if (ActiveRoomEditor == null)
            {
                // Not valid - don't do anything
                return;
            }

            UIOverlay.RequestDisabled = !RoomEditorModule.IsUIFolderSelected;

            if (m_bUpdateLayers)
            {
                UpdateLayers();
            }

            if (m_bUpdateLayerVisibility)
            {
                UpdateLayerVisibility();
            }

            var layerChildren = UIContainer.Gadgets.OfType<RoomEditor_UILayer>().ToList();

            foreach (var lay in layerChildren)
            {
                if (lay.UILayer != null)
                {
                    // Layers flagged by OnYogaLayoutUpdated rebuild their items here, and the room
                    // edit area is asked to redraw.
                    if (lay.RequiresUpdate)
                    {
                        lay.UpdateItems();
                        ActiveRoomEditor.RoomEditArea.RequireRender = true;
                    }
                    if (ActiveRoomEditor.PlayAnimation)
                    {
                        lay.UpdateAnimations(true);
                    }
                }
            }

            RoomUIPanel.RoomUITree.HighlightedItem = CanvasMouseOverNode;
            UpdateItemHeaderGadgets();
            UpdateCanvasWidgetPositions();
        }

        /// <summary>
        /// Needs flex properties and the origin icon. It draws a 14-pixel icon centred on the
        /// anchor inside the parent's rect, then a dashed line from the anchor to the anchor plus
        /// the item's x,y offset.
        /// </summary>
        void RenderItemAnchor(Resources.GMRItem item, float clipScale)
        {
            if (item?.flexProperties is null || m_originIcon is null)
            {
                return;
            }

            var parent = item.parent;
            var uiLayer = YogaNodeManager.GetOwnerUILayer(parent);
            var nodeRect = YogaNodeManager.Instance.GetNodeRect(parent, uiLayer, DesktopId);

            if (nodeRect is not null)
            {
                // Draw anchor
                var anchorPos = RoomItemHelper.GetAnchorPos(item.flexProperties.anchor, nodeRect);
                float s = 14 / clipScale;
                var anchRect = new rect(anchorPos.x, anchorPos.y, s, s, true);
                anchRect.x -= anchRect.w * 0.5f;
                anchRect.y -= anchRect.h * 0.5f;

                Graphics.Scene.DrawTexturedQuadRegion(m_originIcon, anchRect, 
                    new rect(0, 0, m_originIcon.width, m_originIcon.height, false));

                // Draw line to where shape origin is
                var shapePos = new point(item.x + anchorPos.x, item.y + anchorPos.y);
                DrawDashedLine(anchorPos.x, anchorPos.y, shapePos.x, shapePos.y, new SolbeTec.Core.Utils.Colour(0x80FFFF00u), clipScale);
            }
        }

        /// <summary>
        /// An edge draws when its inspector guide is on or it is hovered. While a widget drags the
        /// opposite edge, that opposite edge is also shown. Side padding quads skip the top and
        /// bottom bands to avoid overlap; for example, height 100 with top 10 and bottom 5 gives
        /// 85-tall side quads starting at y+10.
        /// </summary>
        void RenderNodePaddingMargin(Resources.ResourceBase node, float clipScale)
        {
            var con = node as Resources.GMRUIContainer;
            if (con is not null)
            {
                var uiLayer = YogaNodeManager.GetOwnerUILayer(con);

                YogaNodeManager.YogaLayoutNode nodeLayout = YogaNodeManager.Instance.GetNodeLayout(con, uiLayer, DesktopId);
                if (nodeLayout != null)
                {
                    // Show target guides if we're dragging a margin/padding handler or group
                    var paddingHover = m_paddingHover;
                    var marginHover = m_marginHover;

                    var mpWidget = (IDE.WindowManager.ActiveGadget as CanvasWidget);
                    if (mpWidget != null && mpWidget.DraggingOppositeEdge)
                    {
                        var oppEdgeFlag = mpWidget.Section.GetOppositeEdge().ResizeFlag();
                        if (mpWidget.IsMargin)
                        {
                            marginHover |= oppEdgeFlag;
                        }
                        else
                        {
                            paddingHover |= oppEdgeFlag;
                        }
                    }


                    // Padding highlights
                    rect baseRect = nodeLayout.rect;

                    SolbeTec.Core.Utils.Colour highlightCol = PaddingColour;
                    YogaNodeManager.YogaLayoutNode.EdgeValues paddingValues = nodeLayout.padding;
                    float pt = InspectorUIMarginPadding.DisplayGuideForEdge(eMarginPadding.PaddingTop) ||
                               (paddingHover & eResizeFlags.Top) !=
                               eResizeFlags.None
                        ? paddingValues.top
                        : 0;
                    float pb = InspectorUIMarginPadding.DisplayGuideForEdge(eMarginPadding.PaddingBottom) ||
                               (paddingHover & eResizeFlags.Bottom) != eResizeFlags.None
                        ? paddingValues.bottom
                        : 0;
                    float pl = InspectorUIMarginPadding.DisplayGuideForEdge(eMarginPadding.PaddingLeft) ||
                               (paddingHover & eResizeFlags.Left) !=
                               eResizeFlags.None
                        ? paddingValues.left
                        : 0;
                    float pr = InspectorUIMarginPadding.DisplayGuideForEdge(eMarginPadding.PaddingRight) ||
                               (paddingHover & eResizeFlags.Right) !=
                               eResizeFlags.None
                        ? paddingValues.right
                        : 0;

                    // padding can never be negative
                    if (pt > 0)
                    {
                        Graphics.Scene.DrawQuad(baseRect.x, baseRect.y, baseRect.w, pt, highlightCol);
                    }

                    if (pb > 0)
                    {
                        Graphics.Scene.DrawQuad(baseRect.x, baseRect.bottom - pb, baseRect.w, pb, highlightCol);
                    }

                    if (pl > 0)
                    {
                        Graphics.Scene.DrawQuad(baseRect.x, baseRect.y + pt, pl, baseRect.h - (pt + pb), highlightCol);
                    }

                    if (pr > 0)
                    {
                        Graphics.Scene.DrawQuad(baseRect.right - pr, baseRect.y + pt, pr, baseRect.h - (pt + pb), highlightCol);
                    }

                    // Margin highlights
                    highlightCol = MarginColour;
                    YogaNodeManager.YogaLayoutNode.EdgeValues marginValues = nodeLayout.margin;
                    float mt = InspectorUIMarginPadding.DisplayGuideForEdge(eMarginPadding.MarginTop) ||
                               (marginHover & eResizeFlags.Top) !=
                               eResizeFlags.None
                        ? marginValues.top
                        : 0;
                    float mb = InspectorUIMarginPadding.DisplayGuideForEdge(eMarginPadding.MarginBottom) ||
                               (marginHover & eResizeFlags.Bottom) != eResizeFlags.None
                        ? marginValues.bottom
                        : 0;
                    float ml = InspectorUIMarginPadding.DisplayGuideForEdge(eMarginPadding.MarginLeft) ||
                               (marginHover & eResizeFlags.Left) !=
                               eResizeFlags.None
                        ? marginValues.left
                        : 0;
                    float mr = InspectorUIMarginPadding.DisplayGuideForEdge(eMarginPadding.MarginRight) ||
                               (marginHover & eResizeFlags.Right) !=
                               eResizeFlags.None
                        ? marginValues.right
                        : 0;

                    // Top and bottom margin bands span only the node's width, and side bands span
                    // only its height, so the outer corners stay empty.
                    if (mt > 0)
                    {
                        Graphics.Scene.DrawQuad(baseRect.x, baseRect.y - mt, baseRect.w, mt, highlightCol);
                    }

                    if (mb > 0)
                    {
                        Graphics.Scene.DrawQuad(baseRect.x, baseRect.bottom, baseRect.w, mb, highlightCol);
                    }

                    if (ml > 0)
                    {
                        Graphics.Scene.DrawQuad(baseRect.x - ml, baseRect.y, ml, baseRect.h, highlightCol);
                    }

                    if (mr > 0)
                    {
                        Graphics.Scene.DrawQuad(baseRect.right, baseRect.y, mr, baseRect.h, highlightCol);
                    }
                }
            }
        }

        /// <summary>
        /// Selected non-item nodes get solid outlines, and their parent containers get dashed ones
        /// grown by one screen pixel. The hover node then becomes highlighted if already solid,
        /// solid if dashed, or is added as solid. With _showHoverChildren, its direct children are
        /// added as dashed.
        /// </summary>
        void BuildSelectedNodesRenderMap(IEnumerable<Resources.ResourceBase> selectedItems, Resources.ResourceBase _hoverItem, bool _showHoverChildren=true)
        {
            mNodeRenderMap.Clear();

            // Render selected items first
            var clipScale = ActiveRoomEditor.RoomEditArea.Layout.ClipScale;
            RenderInfo outInf;
            point[] obb = null;

            if (selectedItems != null)
            {
                foreach (var res in selectedItems)
                {
                    var ownerLayer = YogaNodeManager.GetOwnerUILayer(res);
                    if (ownerLayer == null || !ownerLayer.IsVisible)
                    {
                        continue;
                    }

                    if (!(res is Resources.GMRItem))
                    {
                        if (mNodeRenderMap.TryGetValue(res, out outInf))
                        {
                            outInf.Solid = true;
                        }
                        else
                        {
                            obb = GetOBBForItem(res, ownerLayer);
                            if (obb != null)
                                mNodeRenderMap[res] = new RenderInfo(obb, true);
                        }
                    }

                    // Render parents as dotted outline
                    var parCon = res.parent as Resources.GMRUIContainer;
                    if (parCon is not null && !mNodeRenderMap.ContainsKey(parCon))
                    {
                        obb = GetOBBForItem(parCon, ownerLayer);
                        if (obb is not null)
                        {
                            float delta = 1.0f / clipScale; // Degenerate dotted lines cause weird artefacts with texture clamping
                            // The rect comes from a freshly built array for a container, so
                            // growing it here does not affect any stored item area.
                            obb[0].x -= delta; obb[0].y -= delta;
                            obb[1].x += delta; obb[1].y -= delta;
                            obb[2].x += delta; obb[2].y += delta;
                            obb[3].x -= delta; obb[3].y += delta;
                            mNodeRenderMap[parCon] = new RenderInfo(obb, false);
                        }


                    }
                }
            }

            if (_hoverItem != null)
            {
                var ownerLayer = YogaNodeManager.GetOwnerUILayer(_hoverItem);
                if (ownerLayer == null || !ownerLayer.IsVisible)
                {
                    // A hover node on a hidden or missing layer adds nothing, but selection
                    // entries already built are kept.
                    return;
                }

                // Render hovered item
                if (mNodeRenderMap.TryGetValue(_hoverItem, out outInf))
                {
                    if (outInf.Solid)
                    {
                        // Make highlighted
                        outInf.Highlighted = true;
                    }
                    else
                    {
                        // Make solid
                        outInf.Solid = true;
                    }
                }
                else
                {
                    obb = GetOBBForItem(_hoverItem, ownerLayer);
                    if (obb is not null)
                    {
                        mNodeRenderMap[_hoverItem] = new RenderInfo(obb, true);
                    }
                }


                if (_showHoverChildren)
                {
                    // Show immediate children of mouse-over node in non-bold/highlightable way
                    var hoverCon = _hoverItem as Resources.GMRUIContainer;
                    if (hoverCon is not null)
                    {
                        foreach (var child in hoverCon.children)
                        { 
                            if (!mNodeRenderMap.ContainsKey(child))
                            {
                                obb = GetOBBForItem(child, ownerLayer);
                                if (obb is not null)
                                {
                                    mNodeRenderMap[child] = new RenderInfo(obb, false);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws every entry once: solid boxes in SelectedNodeColour, or NodeOverColour when
        /// highlighted, and dashed boxes in SelectedNodeColour.
        /// </summary>
        void RenderSelectedNodeOutlines()
        {
            if (mNodeRenderMap is null)
            {
                return;
            }
            var clipScale = ActiveRoomEditor.RoomEditArea.Layout.ClipScale;
            foreach (var _item in mNodeRenderMap.Values)
            {
                if (_item.Solid)
                {
                    // mouse over highlight?
                    var col = _item.Highlighted ? NodeOverColour : SelectedNodeColour;
                    DrawSolidLineBox(_item.Area, clipScale, col);
                }
                else
                {
                    DrawDashedLineBox(_item.Area, clipScale, SelectedNodeColour);
                }
            }
        }

        /// <summary>
        /// Repeats the first corner as a fifth point to close the loop. The solid texture repeats
        /// at its own size.
        /// </summary>
        void DrawSolidLineBox(SolbeTec.Core.Utils.point[] obb, float _clipScale, SolbeTec.Core.Utils.Colour col)
        {
            var arr = new SolbeTec.Core.Utils.Vector2[5];
            for (int i = 0; i < 4; ++i)
            {
                arr[i] = new SolbeTec.Core.Utils.Vector2(obb[i].x, obb[i].y);
            }
            arr[4] = new SolbeTec.Core.Utils.Vector2(obb[0].x, obb[0].y);

            var tex = m_texLineSolid;
            rect repeatrect = new rect(0, 0, tex.width, tex.height, false);
            Graphics.Scene.DrawPolyLineTextured(arr, ( s_lineThickness) / _clipScale, col, repeatrect, tex);
        }
        /// <summary>
        /// Turns the rect into corners in the order top-left, top-right, bottom-right, bottom-left,
        /// which the box drawers expect.
        /// </summary>
        void DrawSolidLineBox(rect r, float _clipScale, SolbeTec.Core.Utils.Colour col)
        {
            SolbeTec.Core.Utils.point[] arr = new SolbeTec.Core.Utils.point[]
            {
                new SolbeTec.Core.Utils.point(r.left, r.top), new SolbeTec.Core.Utils.point(r.right, r.top), new SolbeTec.Core.Utils.point(r.right, r.bottom),
                new SolbeTec.Core.Utils.point(r.left, r.bottom)
            };

            DrawSolidLineBox(arr, _clipScale, col);
        }

        void DrawDashedLineBox(SolbeTec.Core.Utils.rect r, float _clipScale, SolbeTec.Core.Utils.Colour col, Graphics.TextureRef _tex = null)
        {
            SolbeTec.Core.Utils.point[] arr = new SolbeTec.Core.Utils.point[]
            {
                new SolbeTec.Core.Utils.point(r.left, r.top), new SolbeTec.Core.Utils.point(r.right, r.top), new SolbeTec.Core.Utils.point(r.right, r.bottom),
                new SolbeTec.Core.Utils.point(r.left, r.bottom)
            };

            DrawDashedLineBox(arr, _clipScale, col, _tex);
        }

        public float ConvertPxToPercent(float px, Resources.ResourceBase resource, string propertyName)
        {
            return RoomUIMan.ConvertPxPercentValue(px, resource, propertyName, true, this.DesktopId);
        }

        public float ConvertPercentToPx(float percent, Resources.ResourceBase resource, string propertyName)
        {
            return RoomUIMan.ConvertPxPercentValue(percent, resource, propertyName, false, this.DesktopId);
        }

        /// <summary>
        /// Measures against the containing block of the resource, or the layer's own block when the
        /// resource is a layer. Height-type properties and top/bottom positions use its height, and
        /// all others its width. For example, a 400x300 block turns width 100 px into 25 percent
        /// and 50 percent height into 150 px. Percent is rounded to two decimals and pixels to
        /// whole numbers; without a block size the value is returned unchanged.
        /// </summary>
        public static float ConvertPxPercentValue(
            float value,
            Resources.ResourceBase resource,
            string propertyName,
            bool toPercent,
            int DesktopId)
        {
            Resources.ResourceBase containerRes = resource is Resources.GMRUILayer ? resource : resource?.parent;
            var owningLayer = YogaNodeManager.GetOwnerUILayer(containerRes);
            var cBSize = YogaNodeManager.Instance.GetNodeContainingBlockSize(resource, owningLayer, DesktopId);

            if (cBSize == null)
            {
                return value;
            }

            float parentW = cBSize.x, parentH = cBSize.y;
            float refW;
            {
                if (propertyName == "height" || propertyName == "minHeight" || propertyName == "maxHeight" || propertyName == "positionTop" || propertyName == "positionBottom" )
                {
                    refW = parentH;
                }
                else
                {
                    refW = parentW;
                }
            }

            if (toPercent)
            {
                return (float)Math.Round(value * 100 / refW, 2);
            }
            return (float)Math.Round(value * refW / 100.0f);
        }
    }
}
