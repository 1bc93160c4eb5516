using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GameConstants;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Renderables;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets;
using SolbeTec.Utils;

using SolbeTecLocalisation;


namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    /// <summary>
    /// The Panarea used to show room items
    /// </summary>
    public partial class RoomEditor_Room: PanArea, ISmartGuideClient
    {
        #region View Settings

        /// <summary>
        /// <para>CSS variable: icon name of the 'show view' button</para>
        /// </summary>
	    [CSS("show_view_icon", "The icon used for the show view toggle button", eCSSMode.GeneralStyle)]
	    public string ShowViewIcon { get; set; }

        /// <summary>
        /// <para>CSS variable: icon name of the 'play animation' button</para>
        /// </summary>
        [CSS("play_anim_icon", "The icon used for the play animation toggle button", eCSSMode.GeneralStyle)]
        public string PlayAnimationIcon { get; set; }

        /// <summary>
        /// <para>CSS variable: icon name of the 'pause animation' button</para>
        /// </summary>
        [CSS("pause_anim_icon", "The icon used for the pause animation toggle button", eCSSMode.GeneralStyle)]
        public string PauseAnimationIcon { get; set; }

        /// <summary>
        /// <para>CSS variable: icon name of the 'select from any layer' button</para>
        /// </summary>
        [CSS("select_from_any_layer_icon", "The icon used for the select from any layer button", eCSSMode.GeneralStyle)]
        public string SelectFromAnyLayerIcon { get; set; }

        /// <summary>
        /// <para>CSS variable: background colour of room</para>
        /// </summary>
        [CSS("bg_colour", "edit area background colour", eCSSMode.GeneralStyle)]
        public Colour BGColour { get; set; }

        /// <summary>
        /// Are we displaying the room views currently?
        /// </summary>
        public bool ShowViews
        {
            get
            {
                // Before the toolbar button exists, views count as shown.
                if (m_showview == null)
                    return true;
                return m_showview.Pressed;
            }
        }

        /// <summary>
        /// Are we snapping sizing and placement events to a grid?
        /// </summary>
        public bool SnapToGrid
        {
            get { return RoomGrid.SnapToGrid; }
        }

        /// <summary>
        /// If the grid is enabled, the horizontal snapping (relative to the room origin).
        /// </summary>
        public int GridSnapX
        {
            get { return RoomGrid.XSpacing; }
        }

        /// <summary>
        /// If the grid is enabled, the vertical snapping (relative to the room origin).
        /// </summary>
        public int GridSnapY
        {
            get { return RoomGrid.YSpacing; }
        }

        #endregion
        #region Publics

        /// <summary>
        /// The room editing module that created this room
        /// </summary>
        internal RoomEditorModule OwnerModule { get; private set; }

        /// <summary>
        /// A centralised window API entry point
        /// </summary>
        internal IWindowInterface WindowInterface
        {
            get { return OwnerModule.IDEPackage.WindowManager; }
        }

        /// <summary>
        /// Access to the room tools from the main module
        /// </summary>
        private RoomEditorTools.RoomEditor_Tools RoomTools
        {
            get { return OwnerModule.RoomTools; }
        }

        /// <summary>
        /// The UI container for all interior contents. The panarea should show a scrollbar when this is
        /// too big to fit in the available space.
        /// </summary>
        public GUIBase InternalContainer { get; protected set; }

        /// <summary>
        /// The UI container for adding gadgets that will appear on top of all other room content
        /// </summary>
        public GUIBase OverlayContainer { get; protected set; }

        /// <summary>
        /// The snapping tool showing the current room's grid. Public access to timer, etc.
        /// </summary>
        public RoomEditor_Grid RoomGrid { get; protected set; }

        /// <summary>
        /// The manager of snapping guides for all of the room // the editor
        /// </summary>
        public SolbeTec.GUI.SmartGuideManager SmartGuides
        {
            get { return m_smartGuide; }
        }

        /// <summary>
        /// Exposure as to whether smart guides are on or off
        /// </summary>
        public bool SmartGuidesEnabled
        {
            get { return m_smartGuide != null && m_smartGuide.Enabled; }
        }

        /// <summary>
        /// The room we're editing in this room editor
        /// </summary>
        public SolbeTec.Resources.GMRoom BoundRoom
        {
            get { return BoundObject as GMRoom; }

            protected set
            {
                // Reassigning the same room does nothing. This prevents double-registering the
                // change watcher.
                if (value != BoundObject)
                {
                    // The old room's watcher is removed first, so edits to a room that is no
                    // longer shown do not reach this editor.
                    if (BoundObject != null)
                        (BoundObject as ResourceBase).StopWatchingForChange(Room_OnChanged, null);
                    BoundObject = value;
                    if (BoundObject != null)
                        (BoundObject as ResourceBase).StartWatchingForChange(Room_OnChanged, null);

                    // The grid settings are keyed by room name. A null key means no room is bound.
                    if (RoomGrid != null)
                        RoomGrid.GridSettingsKey = BoundObject != null ? (BoundObject as GMRoom).name : null;
                    // Smart guides are tied to the room id. Anything that is not a room clears the
                    // association.
                    if (m_smartGuide != null)
                        m_smartGuide.AssociatedResource = (BoundObject is GMRoom) ? (BoundObject as GMRoom).id : null;
                }
            }
        }
        #endregion

        #region Rendering Health-&-Safety

        /// <summary>
        /// Hot-toggle option to disable fullscreen filters (since it can look so bad!)
        /// </summary>
        public bool PreviewFilters
        {
            get;
            set;
        } = true;
        
        internal bool CheckEffectLayers
        {
            get;
            set;
        } = true;
        
        /// <summary>
        /// <para>Optimisation: The targets used for rendering the room horizontally blurred and vertically blurred.</para>
        /// </summary>
        private TextureRef[] m_roomRTs = new TextureRef[2];

        private SolbeTec.Core.Utils.rect m_roomRenderRect = new rect();

        #endregion
        #region Mouse Management

        private string[] RotatedScaleCursors = new string[]
        {
          "cursor_scale_r0", "cursor_scale_r45", "cursor_scale_r90", "cursor_scale_r135"
        };

        // local vars for warp mouse setup, and for mouse info print
        protected int m_cursorID = -1;
        protected string m_cursorName = "";

        protected point m_lastMousePos = new point();

        #endregion

        private Guid m_undoActionId = Guid.Empty;

        // room editing utils
        MouseInteractionsHelper m_scaleHelper       = MouseInteractionsHelper.Create(eMouseInteractionFactory.BoxScale);
        MouseInteractionsHelper m_translateHelper   = MouseInteractionsHelper.Create(eMouseInteractionFactory.Translate);
        MouseInteractionsHelper m_rotateHelper      = MouseInteractionsHelper.Create(eMouseInteractionFactory.BoxRotate);

        /// <summary>
        /// All of the currently selected items in the room.
        /// </summary>
        private List<RoomEditor_SelectedItem> m_selections = new List<RoomEditor_SelectedItem>();

        /// <summary>
        /// All of the properties windows that have been opened for items in the room.
        /// </summary>
        private List<RoomEditor_SelectedItem> m_properties = new List<RoomEditor_SelectedItem>();

        #region Variable Editing

        /// <summary>
        /// Creates and sets the main parameters of the given window that allows the user to edit the given instance's
        /// attributes.
        /// </summary>
        protected void InitialiseInstanceVariablesWindow(GMRInstance _instance, ObjectVariablesWindow _window, SolbeTec.GUI.Gadgets.WorkspaceChain _workspace)
        {
            // set up the window (appearance, layout)
            WindowInterface.SetOwner(_window);

            // When the variables button exists, the window is chained to it so focus returns there
            // after the window closes. Otherwise the window becomes a chain root of its own.
            GUIBase buttonToFocusAfterClose = _workspace.FindGadget("btn_variables", true);
            if (buttonToFocusAfterClose != null)
            {
                _workspace.AddChainLink(buttonToFocusAfterClose, _window);
            }
            else
            {
                _workspace.AddChainRoot(_window, false);
            }

            _window.SetupInstanceEditor(WindowInterface, _instance);
        }

        /// <summary>
        /// Initialises the code/properties for the supplied instance, if they are not already done
        /// </summary>
        /// <param name="_instance">The instance to process</param>
        /// <returns>Whether the instance has property code</returns>
        protected bool InitialiseInstanceCode(GMRInstance _instance)
        {
            // A creation code file that already exists always counts as having code, whatever the
            // inherit flag says.
            if (!FileIO.CheckFileExists(_instance.adapter<GMRInstanceAdapter>().GetCreationCodePath()))
            {
                // If we inherit from an object, it is equivalent to not having any properties.
                // The test prevents us from inheriting from an object but also having instance
                // properties; but that's the users problem right now, in the interests of keeping
                // the editor free of shale that will catch them off-balance later.
                if (_instance.inheritCode == true)
                {
                    return false;
                }

                // The flag is marked here, but no file is written at this point. The DnD mode
                // follows the current project.
                _instance.hasCreationCode = true;
                _instance.isDnd = ProjectManager.Current.isDnDProject;
            }

            return true;
        }

        /// <summary>
        /// Scrolls the scrollbars to ensure the given window is entirely on-screen.
        /// </summary>
        /// <param name="_window">Window to center.</param>
        public void CentreOnWindow(GUIBase _window)
        {
            DirtyLayout();

            OnPostLayoutUpdate += delegate(bool _updated, rect _content, rect _clip)
            {
                // Each layout pass may call this again, so the handler unhooks itself on its first
                // run. Each call adds its own one-shot handler, and only the pending layout pass
                // triggers the centring work.
                OnPostLayoutUpdate.RemoveThis();

                // A running centre animation aimed at a different window is aborted, so the view
                // does not chase two targets. A second request for the same window leaves the
                // running animation alone.
                if (m_centreAnim != null && m_centreWindow != _window)
                {
                    AnimationManager.Abort(m_centreAnim.AnimSequence);
                    m_centreAnim = null;
                }

                if (m_centreAnim == null)
                {
                    // we want to add gadget offset here so that eg. the window beneath the toolbox is visible. however we only want to do
                    // this if both the current window and the destination window are well clear of the edges of the screen
                    //
                    // hma, this is awkward.. the nicest solution would be for the toolman to recentre the screen based on the mouse position, so
                    // if the mouse was near the top of the screen, it would move it down a bit more.. or near the screen edges, move it away from
                    // the edge.. maybe that's easier than trying to calculate how far away stuff is from the edges of the panel, and comparing windows..

                    m_centreWindow = _window as Window;

                    if (m_centreWindow != null)
                    {
                        m_centreAnim = new AnimationHelper(InternalContainer);
                        m_centreAnim.GetProperties["RoomZoom"] = ()
                            => (float)Layout.ClipScale;
                        m_centreAnim.GetProperties["DestinationRoomZoom"] = ()
                            => (float)Math.Max(Layout.ClipScale, 1);
                        m_centreAnim.GetProperties["GadgetOffset"]
                            = () =>
                            {
                                // The window may be destroyed while the animation is still
                                // running. A zero offset is returned in that case so the animation
                                // can finish without touching it.
                                if (m_centreWindow != null && !m_centreWindow.Destroyed)
                                {
                                    point[] offsets = GetGadgetOffsets(m_centreWindow, AbsoluteContentRect);
                                    return offsets[0] - offsets[1];
                                }
                                return new point(0f, 0f);
                            };

                        m_centreAnim.SetProperties["RoomZoom"]
                            = (_value) =>
                            {
                                if (m_centreWindow != null && !m_centreWindow.Destroyed)
                                {
                                    // This is the window's top-left relative to the clip area. It
                                    // serves as the zoom anchor, much as a mouse position does for
                                    // wheel zoom.
                                    point window_centre = m_centreWindow.AbsoluteContentRect.position - AbsoluteClipRect.position;

                                    float originalChildSpaceMouseX, originalChildSpaceMouseY;
                                    Layout.ConvertRelativePositionToChildSpace(window_centre.x, window_centre.y,
                                        out originalChildSpaceMouseX, out originalChildSpaceMouseY);

                                    // The scale is changed only long enough to measure where the
                                    // anchor lands in child space, and is then put back. The real
                                    // change is applied later in the pre-process step together
                                    // with the scroll, so the layout never sees a zoom without its
                                    // matching scroll.
                                    float oldZoom = Layout.ClipScale;
                                    Layout.ClipScale = (float)_value;

                                    // measure the new position
                                    float newChildSpaceMouseX, newChildSpaceMouseY;
                                    Layout.ConvertRelativePositionToChildSpace(
                                        window_centre.x, window_centre.y,
                                        out newChildSpaceMouseX, out newChildSpaceMouseY);

                                    Layout.ClipScale = oldZoom;

                                    WindowManager.OnPreProcess
                                        += delegate(TimeSpan _delta)
                                        {
                                            // scroll down to hide the offset by the new origin offset
                                            Scroll(eGUIDirection.Vertical, Layout.ClipOffsetY
                                                - (newChildSpaceMouseY - originalChildSpaceMouseY));
                                            Scroll(eGUIDirection.Horizontal, Layout.ClipOffsetX
                                                - (newChildSpaceMouseX - originalChildSpaceMouseX));

                                            Layout.ClipScale = (float)_value;

                                            // eww
                                            if (OnZoom != null)
                                                OnZoom.Throw(new object[] { _value });

                                            // pure evil
                                            WindowManager.OnPreProcess.RemoveThis();
                                        };
                                }
                            };

                        m_centreAnim.SetProperties["GadgetOffset"]
                            = (_value) =>
                            {
                                if (m_centreWindow != null && !m_centreWindow.Destroyed)
                                {
                                    point[] offsets = GetGadgetOffsets(m_centreWindow, AbsoluteContentRect);
                                    // The gap between the window centre and the content centre,
                                    // minus the animated value, is divided by the scale to convert
                                    // screen pixels into child-space scroll units. At a scale of
                                    // 2, a gap of 100 pixels scrolls by 50.
                                    point offset = (offsets[0] - offsets[1] - (point)_value) / Layout.ClipScale;

                                    WindowManager.OnPreProcess
                                        += delegate(TimeSpan _delta)
                                        {
                                            // scroll down to hide the offset by the new origin offset
                                            Scroll(eGUIDirection.Vertical, Layout.ClipOffsetY + offset.y);
                                            Scroll(eGUIDirection.Horizontal, Layout.ClipOffsetX + offset.x);

                                            // pure evil
                                            WindowManager.OnPreProcess.RemoveThis();
                                        };
                                }
                            };

                        // The finished callback clears m_centreAnim. This lets the next
                        // CentreOnWindow call start a fresh animation instead of being ignored by
                        // the null check above.
                        AnimationManager.Begin(m_centreAnim, "room_editor_zoom",
                            () => { m_centreAnim = null; }, null, eAnimationTier.UserTriggered);
                    }
                }
            };
        }

        /// <summary>
        /// Creates and initialises the offset for the given window. The first point is the gadget offset, and the second is the
        /// content area offset.
        /// </summary>
        /// <param name="_gadget">The window to measure</param>
        /// <param name="_content">The content area to measure against</param>
        /// <returns>The gadget point and the content point</returns>
        private static point[] GetGadgetOffsets(Window _gadget, rect _content)
        {
            rect absGadgetArea = _gadget.AbsoluteContentRect.Clone();

            // A minimised window only reports its title bar height. The restore height is used so
            // the window is measured at the size it will have once open.
            if (_gadget.Minimized || _gadget.Minimizing)
                absGadgetArea.h = _gadget.RestoreHeight;
    
            // if the destination is too big, or we're already too close to the top left, then don't add the offset..
            // this happens particularly with the animations window, and the speed calc window when in 'power mode'
            if (absGadgetArea.w > _content.w && absGadgetArea.h > _content.h)
            {
                return new point[] { new point(absGadgetArea.x, absGadgetArea.y), new point(_content.x, _content.y) };
            }

            // Otherwise the centres are paired, so the difference between the two points is how
            // far the window sits from the middle of the view.
            return new point[] { absGadgetArea.Centre(), _content.Centre() };
        }

        /// <summary>
        /// Opens the properties window for the supplied room item, optionally focusing and/or centering on it
        /// after opening. (Open, or instantiate, not opened, just to refer back to above).
        /// </summary>
        /// <param name="_item">The room item to focus.</param>
        /// <param name="_focus">Whether to focus.</param>
        /// <param name="_centre">Whether to centre the room.</param>
        public Window OpenItemProperties(GMRItem _item, bool _focus, bool _centre)
        {
            SelectItem(_item, false);
            Window itemProperties = GetItemPropertiesWindow(_item, true);
            InitItemPropertiesWindow(itemProperties, _focus, _centre);
            return itemProperties;
        }

        /// <summary>
        /// Initialises the given item properties window by focusing it and/or centering on it if they are indeed given; whether
        /// it has been or not.
        /// </summary>
        /// <param name="_window">The window to initialise.</param>
        /// <param name="_focus">Whether to focus.</param>
        /// <param name="_centre">Whether to centre the room.</param>
        public void InitItemPropertiesWindow(Window _window, bool _focus, bool _centre)
        {
            if (_window != null)
            {
                if (_focus)
                    WindowInterface.SetFocus(_window);
                if (_centre)
                    CentreOnWindow(_window);
            }
        }

        /// <summary>
        /// Opens (and if not already created, initialises) the creation code for the instance, optionally focusing and/or centering and/or scrolling text on it
        /// after opening. (Open, or instantiate, not opened, just to refer back to above).
        /// </summary>
        /// <param name="_instance">Instance to process</param>
        /// <param name="_focus">Whether to focus on the window</param>
        /// <param name="_centre">Whether to centre the room</param>
        /// <param name="_search">(Optional) text to search for</param>
        /// <param name="_lineNum">(Optional) Line number to search at</param>
        /// <param name="_charNum">(Optional) Character position to search at</param>
        /// <param name="_dndHash">(Optional) Specific code hash to search at</param>
        /// <param name="_done">(Optional) The function to call once we've done opening the code</param>
        public void OpenInstanceCreationCode(GMRInstance _instance, bool _focus, bool _centre, string _search = "", int _lineNum = -1, int _charNum = -1, string _dndHash = null, Action _done = null)
        {
            if (!InitialiseInstanceCode(_instance))
            {
                return;
            }

            Window itemProperties = OpenItemProperties(_instance, _focus, false);

            if (itemProperties != null)
            {
                // The code window can only be found and placed inside a restored properties
                // window. The whole call is therefore replayed once the restore finishes.
                if (itemProperties.Minimized || itemProperties.Minimizing)
                {
                    itemProperties.Minimize(false);
                    // The restore handler removes itself, so the open is replayed only once.
                    itemProperties.OnRestoreWindow += delegate
                        {
                            itemProperties.OnRestoreWindow.RemoveThis();
                            OpenInstanceCreationCode(_instance, _focus, _centre, _search, _lineNum, _charNum, _dndHash, _done);
                        };
                    return;
                }

                bool codeCreated;
                Window creationcode = GetInstanceCodeWindow(_instance, true, out codeCreated);

                if (creationcode != null)
                {
                    bool restored = false;

                    // A window that was just created, or is minimised, becomes usable only after
                    // it restores. _done is deferred to the restore callback so it runs exactly
                    // once.
                    if (codeCreated || creationcode.Minimized || creationcode.Minimizing)
                    {
                        // if the window was JUST created and so invisible, or was minimised, restore it now, add a callback
                        restored = true;
                        creationcode.OnRestoreWindow += delegate
                            {
                                if (_done != null)
                                    _done();
                                creationcode.OnRestoreWindow.RemoveThis();
                            };
                        creationcode.Minimize(false);
                    }

                    if (_focus)
                        WindowInterface.SetFocus(creationcode);

                    // A DnD hash asks for a specific action, so text positioning is skipped in
                    // that case.
                    if (String.IsNullOrEmpty(_dndHash))
                    {
                        // if we're not opening looking for a specific hash'ed action, try and get the document row
                        DocumentTabItem documentRow = creationcode.FindGadget<DocumentTabItem>("text_editor_tab", true);

                        if (documentRow != null)
                        {
                            TextDocumentTabItem textTabRow = documentRow as TextDocumentTabItem;
                            if (textTabRow != null)
                            {
                                FendaRen.DocumentView editor = textTabRow.GetDocument();

                                // With the default arguments this receives an empty search and -1
                                // positions.
                                editor.GotoPositionInEditor(_search, _lineNum, _charNum);
                            }

                            WindowInterface.SetFocus(documentRow.TabPanel);
                        }
                    }

                    if (_centre)
                        CentreOnWindow(creationcode);

                    // _done runs immediately only when no restore callback was queued above. This
                    // keeps it from running twice.
                    if (!restored && _done != null)
                        _done();
                }
            }
        }

        /// <summary>
        /// Shortcut from RE_Objects to open an instances variables window...
        /// </summary>
        /// <param name="_instance">Instance to process</param>
        /// <param name="_focus">Whether to focus on the window</param>
        /// <param name="_centre">Whether to centre the room</param>
        /// <param name="_highlightVariable">The variable to highlight</param>
        /// <param name="_done">(Optional) The function to call once the window is open</param>
        public void OpenInstanceVariablesWindow(GMRInstance _instance, bool _focus, bool _centre, IdReference _highlightVariable, Action _done = null)
        {
            Window itemProperties = OpenItemProperties(_instance, _focus, false);
            if (itemProperties == null)
                return;

            // This works the same way as the creation code path. The variables window lives inside
            // the properties window, so that window must be restored first.
            if (itemProperties.Minimized || itemProperties.Minimizing)
            {
                itemProperties.Minimize(false);
                itemProperties.OnRestoreWindow += delegate
                {
                    itemProperties.OnRestoreWindow.RemoveThis();
                    OpenInstanceVariablesWindow(_instance, _focus, _centre, _highlightVariable, _done);
                };
                return;
            }

            bool windowCreated;
            Window window = GetInstanceVariableWindow(_instance, true, _highlightVariable, out windowCreated);

            if (window != null)
            {
                bool restored = false;

                // As with the creation code window, _done is deferred until the window has
                // finished restoring.
                if (windowCreated || window.Minimized || window.Minimizing)
                {
                    restored = true;
                    window.OnRestoreWindow += delegate
                    {
                        if (_done != null)
                            _done();
                        window.OnRestoreWindow.RemoveThis();
                    };
                    window.Minimize(false);
                }

                if (_focus)
                    WindowInterface.SetFocus(window);

                if (_centre)
                    CentreOnWindow(window);

                if (!restored && _done != null)
                    _done();
            }
        }

        /// <summary>
        /// We call this after a room is replaced. We need to update the filenames for creation code of
        /// newly placed instances to match the changes in the irout/name.
        /// </summary>
        public void UpdateInstanceCreationCodeFiles()
        {
            // Only instances that have an open properties window are covered. Their open code
            // editors are renamed so their source file still matches the instance's new creation
            // code path.
            foreach (RoomEditor_SelectedItem item in m_properties)
            {
                GMRInstance instance = item.Tag as GMRInstance;
                if (instance != null)
                {
                    Window instanceCodeWindow = item.FindGadget<Window>("instance_code_window", true);
                    if (instanceCodeWindow != null)
                    {
                        TextDocumentTabItem document = instanceCodeWindow.FindGadget<TextDocumentTabItem>("text_editor_tab", true);
                        FendaRen.DocumentView editor = document != null ? document.GetDocument() : null;

                        if (editor != null)
                        {
                            string oldName = editor.GetDocument().SourceFile;
                            string newName = instance.adapter<GMRInstanceAdapter>().GetCreationCodePath();

                            // Renaming happens only when the path actually changed, so unchanged
                            // instances are not touched.
                            if (oldName != newName)
                                DocumentHelper.RenameDocument(oldName, newName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renames item properties windows for the given item.
        /// </summary>
        /// <param name="_sender">The item that changed</param>
        /// <param name="_property"></param>
        protected void ItemPropertiesWindow_UpdateTitle(object _sender, string _property)
        {
            if (_property == "name")
            {
                GMRItem item = _sender as GMRItem;
                if (item != null)
                {
                    Window window = GetItemPropertiesWindow(item, false);
                    if (window != null)
                    {
                        window.WindowTitleBar.LocalisationArguments = new string[] { item.name };
                    }
                }
            }
        }

        #endregion
        #region GUI Drag-&-Drop

        protected void Room_FocusChange(GUIBase _gadget, GUIBase _window)
        {
            // Nothing needs reordering unless at least one properties window is open.
            if (m_properties.Count > 0)
            {
                GUIBase focusedGadget = _window ?? _gadget;
                // The walk climbs to the ancestor that is a direct child of this panel, so focus
                // anywhere inside an overlay window counts.
                while (focusedGadget != null && focusedGadget.parent != this)
                {
                    focusedGadget = focusedGadget.parent;
                }

                if (focusedGadget != null && (focusedGadget is RoomEditor_OverlayGadget))
                {
                    // Bring the gadget to the front after the last of the instance windows.
                    int firstPropertiesIndex = Gadgets.IndexOf(ZoomWidget) - 1;
                    // The move is skipped when the overlay is already in place, to avoid a
                    // needless re-add.
                    if (firstPropertiesIndex != Gadgets.IndexOf(focusedGadget))
                    {
                        AddGadget(focusedGadget, firstPropertiesIndex);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Creates and sets up the panel
        /// </summary>
        public RoomEditor_Room()
        {
            UseMiniZoomWidget = false;
            ShowZoomWidget = true;

            ShowViewIcon = "RoomEditor\\icon_IDE_viewshow.png";
            PlayAnimationIcon = "IDE_Toolbar\\icon_IDE_play.png";
            PauseAnimationIcon = "Buttons\\icon_IDE_paused.png";
            SelectFromAnyLayerIcon = "RoomEditor\\icon_RE_anylayer.png";

            ResizeThickness = new GUIAlignmentInput(6.0f, eGUIAlignmentMode.Absolute, true);
            RotateThickness = new GUIAlignmentInput(6.0f, eGUIAlignmentMode.Absolute, true);

            RotateOrigin = new GUIStyle();
            RotateOrigin_StyleName = "roomeditor_room_rotate";
            MousePosLabelColourInBounds = Colour.White;
            MousePosLabelColourOutBounds = Colour.Gray;

            Type = "roomeditor_room";

            // set some display
            StyleName = "room_editor_room";

            // A panel built without a zoom widget gets none of the toggle buttons. m_showview
            // stays null and ShowViews then reports true.
            if (ZoomWidget != null)
            {
                // add in the room editing toggle buttons, and hook up themm
                m_showview = ((SolbeTec.GUI.Gadgets.ToolWidget.ToolWidget)ZoomWidget).AddToolButton(ShowViewIcon, "show_view", "RoomEditor_ShowViews", true) as ToggleButton;

                Button button = ((SolbeTec.GUI.Gadgets.ToolWidget.ToolWidget)ZoomWidget).AddToolButton(PlayAnimationIcon, "play_animation", "RoomEditor_PlayAnimation", true);

                m_selectanylayer = ((SolbeTec.GUI.Gadgets.ToolWidget.ToolWidget)ZoomWidget).AddToolButton(SelectFromAnyLayerIcon, "any_layer_select", "RoomEditor_SelectFromAnyLayer", true) as ToggleButton;

                // The play button is a toggle that swaps to the pause icon while pressed.
                if (button != null)
                {
                    button.UpIcon = PlayAnimationIcon;
                    button.DownIcon = PauseAnimationIcon;
                }

                if (m_showview != null)
                {
                    m_showview.OnButtonStateChange += delegate(bool _active)
                    {
                        UpdateRoomViews();
                    };

                    // The pressed state is restored from the saved settings after the handler is
                    // hooked, so the views are updated to match immediately.
                    m_showview.Pressed = RoomEditorModule.RoomEditorSettings.ShowViews;
                }
            }

            // These global WindowManager hooks keep this panel reachable. Destroy unhooks the same
            // four handlers.
            WindowManager.OnPostLayout += OnPostLayout_UpdateStatusBar;
            WindowManager.OnPostInput += Room_PostInput;
            WindowManager.OnFocusChange += Room_FocusChange;
            WindowManager.OnPreProcess += Room_EffectProcess;

            OnPreviewDropTarget += Room_PreviewDropTarget;
            OnMouseDown += Room_MouseDown;
            OnMouseLeftDoubleClick += Room_LeftDoubleClick;
            OnMouseMove += Room_MouseMove;
            OnEnter += Room_MouseEnter;
            OnLeave += Room_MouseLeave;
            OnFocus += Room_OnFocus;
            OnKeyDown += Room_KeyDown;
            OnInvalidGadgetDropped += Room_InvalidGadgetDropped;

            InternalContainer = new GUIBase("room_internalcontainer");
            InternalContainer.Top = new GUIAlignmentInput(0f, eGUIAlignmentMode.Absolute, false);
            InternalContainer.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Absolute, false);
            InternalContainer.HandleMouseEvents = false;
            // The container size needs to match the overall zoom level of the room as a whole so
            // it size correctly, so update if the container size needs to change.
            InternalContainer.OnLayoutUpdate += InternalContainer_LayoutUpdated;

            // add the grid
            RoomGrid = new RoomEditor_Grid(ZoomWidget);
            RoomGrid.OnGridChanged += RoomGridChanged;
            InternalContainer.AddGadget(RoomGrid);

            OnPostRender += Room_PostRender;

            // add the container to the internal graph
            this.AddChildGadget(InternalContainer);

            // add the overlay container
            OverlayContainer = new GUIBase();
            OverlayContainer.HandleMouseEvents = false;
            OverlayContainer.OnRender += OverlayContainer_Render;
            // Index 0 places the overlay container first in this panel's gadget list.
            this.AddGadget(OverlayContainer, 0);

            // make sure preference updates correctly
            RoomEditorModule.OnSettingsChanged += Room_PreferencesUpdated;

            OnLayoutUpdate += OnLayoutUpdated;

            // The command is static and registered once for all room editors, so it is not added
            // again for every editor that opens.
            if (!ms_commandsInitialised)
            {
                ms_commandsInitialised = true;

                Command.add(ReleaseClipboardSelection,
                    "release_clipboard", "close_project_layout", "release the room editor clipboard on closing the project");
            }
        }

        public void RoomGridChanged(RoomEditor_Grid _grid)
        {
            // All three mouse helpers are kept in step with the grid, so moving, scaling and
            // rotating snap the same way.
            m_scaleHelper.SnapToGrid = _grid.SnapToGrid;
            m_translateHelper.SnapToGrid = _grid.SnapToGrid;
            m_rotateHelper.SnapToGrid = _grid.SnapToGrid;

            m_scaleHelper.GridSnapX = _grid.XSpacing;
            m_translateHelper.GridSnapX = _grid.XSpacing;
            m_rotateHelper.GridSnapX= _grid.XSpacing;

            m_scaleHelper.GridSnapY = _grid.YSpacing;
            m_translateHelper.GridSnapY = _grid.YSpacing;
            m_rotateHelper.GridSnapY = _grid.YSpacing;
        }

        #region Layout / Clip rect calculations
        
        private void OnLayoutUpdated(bool _updated, rect _contentArea,rect _clip)
        {
            // The first layout only records the position. Later layouts compare against it.
            if (m_absContentArea == null)
            {
                m_absContentArea = AbsoluteContentRect.Clone();
            }
            else
            {
                // check for a change in the horizontal scroll offset
                float changeInOffset;
                // When the panel's screen position moves, for instance when a docked panel
                // resizes, the scroll is adjusted by the same amount in child space. The content
                // then stays put on screen. A 20 pixel shift at a scale of 2 scrolls by 10.
                if((changeInOffset = m_absContentArea.x - AbsoluteContentRect.x) != 0f)
                {
                    // if there has been a change, inform the panarea which will scroll to maintain the same scroll position relative to the contents.
                    Scroll(eGUIDirection.Horizontal, HorizontalScrollValue - (changeInOffset / Layout.ClipScale));
                    m_absContentArea.x = AbsoluteContentRect.x;
                }

                // check for a change in vertical scroll offset
                if ((changeInOffset = m_absContentArea.y - AbsoluteContentRect.y) != 0f)
                {
                    // if there has been a change, inform the panarea which will scroll to maintain the same scroll position relative to the contents.
                    Scroll(eGUIDirection.Vertical, VerticalScrollValue - (changeInOffset / Layout.ClipScale));
                    m_absContentArea.y = AbsoluteContentRect.y;
                }
            }
        }
        #endregion

        /// <summary>
        /// Initialises the internal closures to manage the RoomEditor_Room
        /// </summary>
        /// <param name="_room">The owning room editor module</param>
        /// <param name="_rootpanel">The panel holding the status labels</param>
        public void Initialise(RoomEditorModule _room, GUIBase _rootpanel)
        {
            // The owner must be set before InitSmartGuides, which reaches WindowInterface through
            // OwnerModule.
            OwnerModule = _room;
            m_mousePosStatus = _rootpanel.FindGadget<SolbeTec.GUI.Gadgets.Label>("mouse_pos", true);
            m_layerStatus = _rootpanel.FindGadget<SolbeTec.GUI.Gadgets.Label>("layer_info", true);
            
            InitSmartGuides( RoomEditorModule.RoomEditorSettings.SmartGuidePrefs);
            InitRoomEffects();
        }

        private void InitSmartGuides(SmartGuideSettings _settings)
        {
            // The manager is created only when guides or rulers are turned on. Once created, it is
            // kept and reconfigured even if both are later turned off.
            if ((_settings.EnableGuides || _settings.EnableRulers) && m_smartGuide == null)
            {
                m_smartGuide = new SmartGuideManager(this, WindowInterface, _settings, this);

                // insert just before the zoom widget (last gadget)
                AddGadget(m_smartGuide.RenderOverlay, this.Gadgets.Count-1);
            }

            if (m_smartGuide != null)
            {
                m_smartGuide.Settings = _settings;
                m_smartGuide.Reset();
            }

            if (m_zoomWidget != null)
            {
                // When rulers are shown, the zoom widget and the centre-fit margin are moved out
                // of the 17 pixel ruler strip.
                m_zoomWidget.Top = _settings.EnableRulers ? new GUIAlignmentInput(17f) : new GUIAlignmentInput(10f);
                this.CentreFitMargin = _settings.EnableRulers ? 17f : 0f;
            }
        }

        #region Clean Up

        /// <summary>
        /// Destroys contents, following death to this GUIComponent
        /// </summary>
        public override void Destroy()
        {
            WindowManager.OnPostLayout -= OnPostLayout_UpdateStatusBar;
            WindowManager.OnPostInput -= Room_PostInput;
            WindowManager.OnFocusChange -= Room_FocusChange;
            WindowManager.OnPreProcess -= Room_EffectProcess;

            RoomEditorModule.OnSettingsChanged -= Room_PreferencesUpdated;

            RotateOrigin.Destroy();

            DisposeRoomEffects();

            // Resetting the cursor means a room that closes under the mouse does not leave a scale
            // or rotate cursor showing.
            ChangeCursor(eRoomMouseAction.None);

            base.Destroy();
        }

        #endregion

        public override void BindModelObject(IChangeable _obj)
        {
            GMRoom room = _obj as GMRoom;
            // Objects that are not rooms are ignored, and the current binding is left as it is.
            if (room != null)
            {
                BoundRoom = room;
                UpdateProperties(true);
            }
        }
    }
}
