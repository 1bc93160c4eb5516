/*
 * Holds the editing surface for one bound room, covering its status labels, the toggle icons and
 * background colour styled through CSS, and its selection, mouse, painting and effect-rendering
 * state, together with the bookmark logic. SetBookmark inspects the active window and each
 * selected properties gadget to build a RoomBookmark that records the room, the pan/zoom state and
 * which instance or item window had focus. GetBookmark replays such a record by reopening those
 * windows, and it restores the pan area only when no window was recorded. UpdateBookmark lets a
 * window refresh the active bookmarks that match it. The BoundRoom setter moves the change
 * subscription from the old room to the new one and keeps the grid settings key and the smart
 * guides pointed at the current room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.RoomEditor
{
    using TextDocumentTabItem = GUI.Gadgets.Documents.TextDocumentTabItem;

    public partial class RoomEditor_Room : PanArea, ISmartGuideClient
    {
        Label m_mousePosStatus;
        Label m_mousePosGridStatus;
        Label m_layerStatus;
        [CSS("play_anim_icon", "The icon used for the play animation toggle button")]
        public string PlayAnimationIcon { get; set; }
        [CSS("pause_anim_icon", "The icon used for the pause animation toggle button")]
        public string PauseAnimationIcon { get; set; }
        [CSS("show_view_icon", "The icon used for the show view toggle button")]
        public string ShowViewIcon { get; set; }
        [CSS("select_from_any_layer_icon", "The icon used for the select from any layer button")]
        public string SelectFromAnyLayerIcon { get; set; }
        [CSS("bg_colour", "edit area background colour")]
        public Colour BGColour { get; set; }
        ToggleButton m_showview;
        internal RoomEditorModule OwnerModule { get; private set; }
        /// <summary>
        /// Both properties read through OwnerModule on every access, so OwnerModule must be set
        /// before either is used.
        /// </summary>
        internal IWindowInterface WindowInterface { get { return OwnerModule.IDEPackage.WindowManager; } }
        internal RoomEditor_Tools RoomTools { get { return OwnerModule.RoomTools; } }
        public GUIBase InternalContainer { get; protected set; }
        public GUIBase OverlayContainer { get; protected set; }
        public RoomEditor_Grid RoomGrid { get; protected set; }
        public ResourceList<GMRLayer> SelectedLayers;
        /// <summary>
        /// These clipboard properties are static, so a selection copied in one room editor is
        /// visible to every RoomEditor_Room instance.
        /// </summary>
        internal static Dictionary<IResourceContainer, List<ResourceBase>> SelectionClipboard { get { return ms_selectionClipboard; } }
        internal static Dictionary<string, CopyClipboardData> SelectionClipboardDetails { get { return ms_selectionClipboardDetails; } }
        private SmartGuideManager m_smartGuide;
        private TextureRef m_texLine;
        private const string LineTextureName = "DashedLineSegment.png";
        rect m_absContentArea;

        SystemWeakEventRegistration<PostLayoutEvent> m_registration_OnPostLayout_UpdateStatusBar;
        SystemWeakEventRegistration<PostInputEvent> m_registration_Room_PostInput;
        SystemWeakEventRegistration<ProcessEvent> m_registration_Room_EffectProcess;

        private const string kSurfaceDimParam = "gm_pSurfaceDimensions";
        private const string kSurfaceTexelSizeParam = "gm_pSurfaceTexelSize";
        private const string kCamOffsetParam = "gm_pCamOffset";
        /// <summary>
        /// Unlike the other effect parameter names, kTimeParam is public, so it can be referenced
        /// from outside this class.
        /// </summary>
        public const string kTimeParam = "gm_pTime";
        private const string kPremultiplyAlphaParam = "gm_pPreMultiplyAlpha";

        int m_activeRT;
        GUIBase m_drawContainer;
        float m_effectTime;
        bool m_bActiveFilters;
        bool m_bTickEffects;
        public int m_forceRender;
        float m_panX;
        float m_panY;
        bool m_bUIEffectRender;

        AnimationHelper m_centreAnim;
        Window m_centreWindow;

        // The pan CentreOnWindow begins (no skin ships it): the room's zoom to its destination
        // beside the window's offset from the view's centre to nothing.
        static RoomEditor_Room()
        {
            var zoom = new List<KeyFrameStorage> { new KeyFrameStorage { Transition = eTransition.Lerp, Property = "RoomZoom", DestinationProperty = "DestinationRoomZoom", Destination = 1.0f, Time = 250 } };
            var pan = new List<KeyFrameStorage> { new KeyFrameStorage { Transition = eTransition.Lerp, Property = "GadgetOffset", Destination = new point(0, 0), Time = 250 } };
            AnimationManager.Register("room_editor_zoom", new AnimationSequenceStorage(new List<List<KeyFrameStorage>> { zoom, pan }));
        }
        protected bool m_mouseOver;
        point m_multiselectstart;
        point m_multiselectend;
        List<ResourceBase> m_multiselect_initialSelections;
        point m_mouseDownPos;
        point m_snappedMouseDownPos;
        point m_dragAnchor;
        point m_dragstartoffset;
        object m_currentUndoDomain;
        eRoomMouseAction m_mouseAction;
        eRoomMouseAction m_displayedMouseAction;
        point m_mouseActionStartPos;
        IRoomLayerContents m_paintingLayer;
        bool m_painting;
        List<GMRItem> m_paintedItems;
        private const string kPaintItemsUndo = "RoomEditor:PaintItems";

        /// <summary>
        /// Each selection's Tag is cast with 'as', so an entry whose Tag is not a ResourceBase
        /// appears as null instead of being dropped; the result always has m_selections.Count
        /// entries, in the same order.
        /// </summary>
        public List<ResourceBase> GetSelectedItems()
        {
            return m_selections.ConvertAll<ResourceBase>(
                x => { return x.Tag as ResourceBase; }
            );
        }

        public SmartGuideManager SmartGuides { get { return m_smartGuide; } }
        /// <summary>
        /// Reports false while the manager has not been created, so callers need no separate null
        /// check.
        /// </summary>
        public bool SmartGuidesEnabled { get { return m_smartGuide != null && m_smartGuide.Enabled; } }
        public TextureRef DashedLineTex { get { return m_texLine; } }

        public GMRoom BoundRoom
        {
            get { return BoundObject as GMRoom; }
            protected set
            {
                // Assigning the room already bound does nothing, which keeps Room_OnChanged from
                // being subscribed twice.
                if (value != BoundObject)
                {
                    // The old room is unsubscribed first; otherwise it would keep calling
                    // Room_OnChanged on this editor after being replaced.
                    if (BoundObject != null)
                        (BoundObject as GMRoom).StopWatchingForChange(Room_OnChanged);
                    BoundObject = value;
                    if (BoundObject != null)
                    {
                        (BoundObject as GMRoom).StartWatchingForChange(Room_OnChanged);
                        // Grid settings are keyed by the room's name. If RoomGrid is still null at
                        // this point, the key is not set here.
                        if (RoomGrid != null) RoomGrid.GridSettingsKey = value.name;
                    }
                    // This also runs when the new value is null, so unbinding the room clears the
                    // smart guides' associated resource.
                    if (m_smartGuide != null)
                        m_smartGuide.AssociatedResource = BoundObject as GMRoom;
                }
            }
        }

        #region Bookmarks

        IBookmarkManager BookmarkManager => IDE.BookmarkManager;

        public RoomBookmark SetBookmark()
        {
            var bookmark = new RoomBookmark
            {
                _gadget = WindowInterface.ActiveGadget ?? WindowInterface.ActiveWindow,
                _owner = OwnerModule,

                _roomId = BoundRoom,
                _panArea = new SolbeTec.User.UserPrefs.PanAreaInfo(this, "PanArea")
            };

            // When the room creation code has its own bookmark, ROOM_CREATION_CODE becomes the
            // focused type, but a matching selection in the loop below can overwrite it.
            bookmark._roomCreationCode = OwnerModule.SetRoomCreationCodeGadgetBookmark();
            if (bookmark._roomCreationCode != null)
            {
                bookmark._activeWindow = RoomBookmark.ActiveWindow.ROOM_CREATION_CODE;
            }

            // Only runs with an active window and at least one properties gadget. Each matching
            // selection overwrites the fields it sets, so the last match in m_properties wins.
            if (WindowInterface.ActiveWindow != null && 0 < m_properties.Count)
            {
                foreach (var selected in m_properties)
                {
                    var inst = selected as RoomEditor_SelectedInstance;
                    var atom = selected as RoomEditor_SelectedGraphic;
                    var sprite = selected as RoomEditor_SelectedSpriteGraphic;

                    if (inst != null)
                    {
                        var instProperties = GetItemPropertiesWindow(inst.BoundInstance, false);
                        // With CodeEditor2 enabled the instance code window is not looked up, so
                        // instCode stays null and neither a creation-code bookmark nor
                        // INSTANCE_CREATION_CODE can be recorded.
                        var instCode = IDE.IsCodeEditor2Enabled ? null : GetInstanceCodeWindow(inst.BoundInstance, false);
                        var instChain = GetItemPropertiesChain(inst.BoundInstance, false);
                        var instVariables = GetInstanceVariableWindow(inst.BoundInstance, false, null);
                        // An instance is recorded only when its properties window exists and the
                        // focused window belongs to that instance's chain of linked windows.
                        if (instProperties != null
                            && instChain.Contains(WindowInterface.ActiveWindow))
                        {
                            {
                                bookmark._instance = new RoomBookmark.ObjectInstancePropertiesGadget();
                                bookmark._instance._id = inst.BoundItem as ResourceBase;
                                // The chain's parent is captured as a floating workspace area so
                                // GetBookmark can reopen the windows in the same layout.
                                bookmark._instance._workspaceInfo = new SolbeTec.User.UserPrefs.FloatingWorkspaceAreaInfo(instChain.parent as SolbeTec.GUI.Gadgets.Containers.FloatingWorkspaceArea, "FloatingWorkspaceArea");

                                var instEditObjectButton = instProperties.FindGadget<Button>("instance_editobject", true);
                                // Follows the chain from the instance's edit-object button to a
                                // window owned by an IProvideIDE, then asks that editor for its
                                // own bookmark through the set_bookmark command. The result is
                                // linked back to the instance through m_chainParentId.
                                var objWindow = instChain.GetChainLinksFrom(instEditObjectButton).FirstOrDefault(_g => _g is Window && _g.Owner is IProvideIDE) as Window;
                                if (objWindow != null)
                                {
                                    var ide = objWindow.Owner as IProvideIDE;
                                    if (ide != null)
                                    {
                                        var objBookmark = Command.execute_object("set_bookmark", ide, Array.Empty<object>()) as Bookmark;
                                        if (objBookmark != null)
                                        {
                                            objBookmark.m_chainParentId = bookmark._instance._id;
                                            bookmark._objectBookmark = objBookmark;
                                        }
                                    }
                                }

                                // The creation-code position is saved only when the code window is
                                // part of the chain and is itself the active window.
                                if (instCode != null
                                    && instChain.Contains(instCode)
                                    && instCode == WindowInterface.ActiveWindow)
                                {
                                    (bookmark._instance as RoomBookmark.ObjectInstancePropertiesGadget)._creationCode = new DocumentBookmark(OwnerModule.IDEPackage, instCode, false);
                                }
                            }

                            // This picks the focused type in a fixed order: code, then properties,
                            // then variables. Any other window in the chain, for example the
                            // object editor, is recorded as INSTANCE_EDIT_OBJECT.
                            if (instCode == WindowInterface.ActiveWindow)
                            {
                                bookmark._activeWindow = RoomBookmark.ActiveWindow.INSTANCE_CREATION_CODE;
                            }
                            else if (instProperties == WindowInterface.ActiveWindow)
                            {
                                bookmark._activeWindow = RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES;
                            }
                            else if (instVariables == WindowInterface.ActiveWindow)
                            {
                                bookmark._activeWindow = RoomBookmark.ActiveWindow.VARIABLES;
                            }
                            else
                            {
                                bookmark._activeWindow = RoomBookmark.ActiveWindow.INSTANCE_EDIT_OBJECT;
                            }
                        }
                    }
                    else if (atom != null || sprite != null)
                    {
                        // Graphic and sprite selections are both handled as a GMRItem. Unlike
                        // instances, there is no chain check here; the properties window must
                        // itself be the active window.
                        var resource = atom != null ? (GMRItem)atom.BoundItem : (GMRItem)sprite.BoundItem;
                        var itemProperties = GetItemPropertiesWindow(resource, false);
                        if (itemProperties != null
                            && itemProperties == WindowInterface.ActiveWindow)
                        {
                            bookmark._instance = new RoomBookmark.InstancePropertiesGadget();
                            bookmark._instance._id = resource;
                            bookmark._instance._workspaceInfo = new SolbeTec.User.UserPrefs.FloatingWorkspaceAreaInfo(GetItemPropertiesChain(resource, false).parent as SolbeTec.GUI.Gadgets.Containers.FloatingWorkspaceArea, "FloatingWorkspaceArea");

                            bookmark._activeWindow = RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES;
                        }
                    }
                }

                // Also true when only the room creation code was recorded.
                if (bookmark._activeWindow != RoomBookmark.ActiveWindow.NONE)
                {
                    bookmark._gadget = WindowInterface.ActiveWindow;
                }
            }

            return bookmark;
        }

        public void GetBookmark(RoomBookmark _bookmark)
        {
            // The room creation code bookmark is passed on first, even when it is null.
            OwnerModule.GetRoomCreationCodeGadgetBookmark(_bookmark._roomCreationCode);
            if (_bookmark._instance != null)
            {
                var propertiesGadgetBookmark = _bookmark._instance as RoomBookmark.ObjectInstancePropertiesGadget;
                Window activeWindow = null;
                if (propertiesGadgetBookmark != null)
                {
                    // The properties window is created if needed and placed using the saved
                    // workspace info. The chain, by contrast, is only looked up and not created.
                    var instProperties = GetItemPropertiesWindow(_bookmark._instance._id as GMRItem, true, propertiesGadgetBookmark._workspaceInfo);
                    var instChain = GetItemPropertiesChain(_bookmark._instance._id as GMRItem, false);

                    if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES)
                    {
                        activeWindow = instProperties;
                    }
                    else if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.VARIABLES)
                    {
                        // The variables window is opened only when it was the focused type.
                        activeWindow = GetInstanceVariableWindow(_bookmark._instance._id as GMRInstance, true, null);
                    }
                    // The code window is reopened whenever a creation-code bookmark exists,
                    // whatever had focus. The cursor is moved only when both column and line are
                    // non-negative, and a missing editor tab or document skips that step.
                    if (propertiesGadgetBookmark._creationCode != null)
                    {
                        var instCode = GetInstanceCodeWindow(_bookmark._instance._id as GMRInstance, true) as Window;
                        var column = propertiesGadgetBookmark._creationCode._column;
                        var line = propertiesGadgetBookmark._creationCode._line;
                        if (column >= 0 && line >= 0)
                        {
                            var editor = instCode.FindGadget<TextDocumentTabItem>("text_editor_tab", true);
                            var document = editor != null ? editor.GetDocument() : null;
                            document?.SetCursorToPosition(column, line);
                        }
                        if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.INSTANCE_CREATION_CODE)
                        {
                            activeWindow = instCode;
                        }
                    }

                    // The object editor is reopened only with a saved object bookmark and a found
                    // edit-object button; both are passed with the chain and the instance id to
                    // open_object_editor.
                    if (_bookmark._objectBookmark != null
                        && instProperties != null
                    )
                    {
                        var instEditObjectButton = instProperties.FindGadget<Button>("instance_editobject", true);
                        if (instEditObjectButton != null)
                        {
                            Command.execute("open_object_editor", new object[] { _bookmark._objectBookmark, instChain, instEditObjectButton, _bookmark._instance._id });
                        }
                    }
                }
                else
                {
                    // For graphics and sprites only the properties window is reopened, and it is
                    // focused only when INSTANCE_PROPERTIES was recorded.
                    var itemProperties = GetItemPropertiesWindow(_bookmark._instance._id as GMRItem, true, _bookmark._instance._workspaceInfo);
                    if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES)
                    {
                        activeWindow = itemProperties;
                    }
                }

                // Whichever window was chosen above is initialised as the active one; when none
                // was chosen, no window is activated.
                if (activeWindow != null)
                {
                    InitItemPropertiesWindow(activeWindow, true, true);
                }
            }
            // Pan and zoom are restored only when no window had focus.
            if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.NONE)
            {
                RestorePanAreaInfo(_bookmark._panArea);
            }
            // A layout update is forced in every case once the windows have been reopened.
            InternalContainer_LayoutUpdated(true, null, null);
        }

        /// <summary>
        /// When there is no bookmark manager, this does nothing. Otherwise the predicate matches
        /// bookmarks for this room whose instance is absent or has the same id, and whose recorded
        /// window type equals _windowType.
        /// </summary>
        internal void UpdateBookmark(Window _window, ResourceBase _instanceId, RoomBookmark.ActiveWindow _windowType)
        {
            BookmarkManager?.ApplyActiveBookmarks<RoomBookmark>(_window,
                (Bookmark bm) =>
                {
                    var roomBm = bm as RoomBookmark;
                    if (roomBm._roomId == BoundRoom)
                    {
                        if (roomBm._instance == null || roomBm._instance._id == _instanceId)
                        {
                            if (roomBm._activeWindow == _windowType)
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }
            );
        }

        #endregion
        int m_scaleCursorDir = 0;

        IList<MouseInteractionItem> m_interactionItems;
        GUIMeasurement m_resizeThickness;
        GUIMeasurement m_rotateThickness;
        int m_minMouseDrag;
        point m_vCentreOffset;

        public bool ShowViews
        {
            // Views count as shown until the toggle button exists.
            get { if (m_showview == null) return true; return m_showview.Pressed; }
        }

        public bool SnapToGrid
        {
            // This and the two grid spacing properties read RoomGrid directly, so they require it
            // to have been created.
            get { return RoomGrid.SnapToGrid; }
        }

        public int GridSnapX
        {
            get { return RoomGrid.XSpacing; }
        }

        public int GridSnapY
        {
            get { return RoomGrid.YSpacing; }
        }

        #region Widgets and Additional UI Gadgets

        ToggleButton m_selectanylayer;
        bool m_selectAnyHotkeyHeld;
        bool m_clearSelectAnyOnMouseUp = false;

        ToggleButton m_showUINodes;
        ToggleButton m_uiCanvasSettingsButton;

        #endregion
    }
}
