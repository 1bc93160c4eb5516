/*
 * Keeps a GMPath's points and the spline editor's curve in step in both directions. Setting Path
 * subscribes PathOnChange to the resource, and each change calls Update, which loads kind,
 * precision, closed and points into the curve and then throws OnPathUpdated. A curve edit raises
 * OnSplineChanged, and CopyCurveToPathController writes the control points back inside an undoable
 * action, with m_bIgnoreChange set so the write does not reload the curve. Standalone, the editor
 * sits in its own window with a shift button, an info panel and a zoom widget; in a room,
 * BindModelObject sets PathLayer, and Path follows the layer's pathId. The shift dialog exists at
 * most once; its shortcuts are registered when it opens and unregistered when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Gadgets.SplineEd;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.Attributes;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CommonPluginFunctionality
{
    [ModuleName("Path Spline Editor", "")]
    public class PathSplineEditor : SplineEditor, IRoomLayerContents
    {
        #region Properties
        /// <summary>
        /// Layout that ShiftPath creates the shift dialog from; its first gadget is the dialog
        /// window.
        /// </summary>
        const string LAYOUT_SHIFTDIALOG = "PathEditor_ShiftDialog";
        /// <summary>
        /// Speed given to points appended when the curve has more control points than the path;
        /// existing points keep their own speed.
        /// </summary>
        const int DEFAULT_SPEED = 100;

        /// <summary>
        /// Hosting window in standalone mode; the room-editor constructor passes null, and it is
        /// only used on the standalone paths.
        /// </summary>
        private readonly Window m_currentWindow;
        private readonly IPathEditorModule m_module;
        /// <summary>
        /// Non-null while the shift dialog is open, so ShiftPath refocuses it instead of building a
        /// second one; OnCloseBegin and OnEditorClose clear it.
        /// </summary>
        private Window m_shiftDialogWindow;
        private Grid m_infoLabel;
        
        /// <summary>
        /// Thrown by Update once the path's values are in the curve, unless the caller passes
        /// false.
        /// </summary>
        public WeakEvent<EventHandler> OnPathUpdated = new WeakEvent<EventHandler>();
        
        GMPath m_path;
        public GMPath Path
        {
            get
            {
                return m_path;
            }
            set
            {
                // Assigning the same path again would subscribe PathOnChange a second time and
                // reload for nothing.
                if (value == m_path)
                    return;
                // The old path stops notifying this editor before the new one is taken.
                if (PathResource != null)
                    PathResource.StopWatchingForChange(PathOnChange);
                m_path = value;

                RequestDisabled = PathResource == null;

                if (PathResource == null)
                    return;   
            
                PathResource.StartWatchingForChange(PathOnChange);
                // Setting null leaves the curve as it was; only a real path is loaded.
                Update();
            }
        }
        GMPath PathResource { get { return Path; } }

        GMRPathLayer m_pathLayer;
        /// <summary>
        /// Set through BindModelObject in the room editor; the layer is watched so a later change
        /// of its pathId swaps the path, and a null layer sets Path to null.
        /// </summary>
        public GMRPathLayer PathLayer
        {
            get { return m_pathLayer; }
            set
            {                
                if (m_pathLayer != value)
                {
                    if (m_pathLayer != null)
                        m_pathLayer.StopWatchingForChange(PathSplineEditor_PathLayerChanged);
                    m_pathLayer = value;
                    if (m_pathLayer != null)
                        m_pathLayer.StartWatchingForChange(PathSplineEditor_PathLayerChanged);

                    Path = m_pathLayer != null ? m_pathLayer.pathId : null;
                }
            }
        }
        #endregion

        #region Life Cycle Methods

        /// <summary>
        /// With _roomEditorPlugin false the editor runs in its own window, which needs _window and
        /// _module; the base receives the negated flag. Path is assigned before the window is
        /// stored, so its setter's Update touches only the curve.
        /// </summary>
        public PathSplineEditor(IPathEditorModule _module, GMPath _path, Window _window, bool _roomEditorPlugin = false) : base(!_roomEditorPlugin, true)
        {
            // In a room the editor starts inactive, so ShowAnchorPoints hides anchors until Active
            // is set.
            Active = !_roomEditorPlugin;
            Type = "path_spline_editor";
            RunsInRoomEditor = _roomEditorPlugin;
            m_module = _module;
            Path = _path;

            m_currentWindow = _window;

            // Default stylename
            StyleName = "path_spline_editor";
            // Override stylename
            if (RunsInRoomEditor)
                StyleName = "path_spline_editor_room_editor";

            // Module is null in the room-editor form; otherwise closing the module also closes the
            // shift dialog.
            if(m_module != null)
                m_module.OnClose.DoEveryTime(OnEditorClose);

            InitialiseToDefaultValues();
            // We dont need the panel stuff if we're just running as an editor.
            if (!RunsInRoomEditor)
            {
                // The editor's own window has a zoom widget (the module sets up its shortcuts); in
                // a room the room's canvas has one.
                ShowZoomWidget = true;
                // Needs a "spline_panel" scroll panel in the hosting window.
                AddSelfToContainer();

                Button shift_path = m_currentWindow.FindGadget<Button>("btn_shiftpath");
                // The module registers the "Shift Path" shortcut; the button shows it in its tooltip.
                shift_path.HotkeyName = "Shift Path";
                // The click shows the dialog through the module's window manager, so standalone
                // use needs a module.
                shift_path.OnButtonClick += () => { ShiftPath(m_module.ModulePackage.WindowManager); };

                // Built only standalone; in a room m_infoLabel stays null and UpdatePathInfoLabel
                // does nothing.
                m_infoLabel = (Grid)GetInfoPanel();
                m_currentWindow.FindGadget<ScrollPanel>("info_panel").AddChildGadget(m_infoLabel);
            }

            if (ZoomWidget != null)
            {
                if (ZoomWidget.GridToggleButton != null)
                {
                    // The toggle's pressed state starts in step with the current ShowGrid.
                    ZoomWidget.GridToggleButton.Pressed = ShowGrid;
                    ZoomWidget.GridToggleButton.OnButtonClick += () => { ToggleGrid(ZoomWidget.GridToggleButton.Pressed); };

                    ZoomWidget.OnGridSettingsOpened += OnGridWidgetSettingsOpened;
                    ZoomWidget.OnGridSettingsClosed += OnGridWidgetSettingsClosed;
                }
                // The zoom widget registers the shortcuts of its own buttons (grid, zoom in/out,
                // reset, centre fit).
            }

            // Loads the curve once the widgets are set up; with no path, Update returns at once.
            Update();

            OnSplineChanged += CopyCurveToPathController;
            OnEscape += OnEscapePressed;

            // WindowManager.OnPostLayout is static; Destroy removes this handler, which refreshes
            // the hotkey captions after each layout.
            WindowManager.OnPostLayout += UpdatePathInfoLabel;

            // Entries go in from position 2, each after the previous. Standalone: pan 2, reverse
            // 3, flip horizontal 4, flip vertical 5, separator 6. In a room there is no pan entry,
            // so the separator lands at 5.
            if (m_contextMenu != null)
            {
                int insertPos = 2;
                if (!RunsInRoomEditor)
                {
                    m_contextMenu.InsertLocalisedEntry(insertPos++, "PathEditor_SplineContextMenu_PanToPath", "", "${pan_path}", PanToSpline);
                }
                m_contextMenu.InsertLocalisedEntry(insertPos++, "PathEditor_SplineContextMenu_Reverse", "", "${reverse_path}", Reverse);
                m_contextMenu.InsertLocalisedEntry(insertPos++, "PathEditor_SplineContextMenu_FlipHorizontalPath", "", "X", Mirror);
                m_contextMenu.InsertLocalisedEntry(insertPos++, "PathEditor_SplineContextMenu_FlipVerticalPath", "", "Y", Flip);
                m_contextMenu.InsertSeparator(insertPos);
            } 
        }
        /// <summary>
        /// Room-editor form with no module, path or window; the path arrives later through
        /// BindModelObject.
        /// </summary>
        public PathSplineEditor(bool _roomEditorPlugin) :
            this(null, null, null, _roomEditorPlugin)
        {
        }

        public override void Destroy()
        {
            // The shift dialog is closed before the static layout handler is removed and the base
            // is torn down.
            OnEditorClose();
            WindowManager.OnPostLayout -= UpdatePathInfoLabel;
            base.Destroy();
        }

        public override void BindModelObject(IChangeable _obj)
        {
            // Any model object that is not a path layer makes PathLayer, and so Path, null.
            PathLayer = _obj as GMRPathLayer;
            base.BindModelObject(_obj);
        }
        #endregion

        // Room Layer interface
        #region IRoomLayerContents
        public bool AllowRoomMouseEvent(float _mx, float _my, eMouseButtons _buttons, bool _anyLayerSelectActive)
        {
            // Room mouse events reach this layer only while some layer selection is active.
            return _anyLayerSelectActive;
        }

        /// <param name="_clearPrevious">Clear any selection performed by this layer instance.</param>
        public ResourceBase FindMouseOverItem(float _mx, float _my, bool _clearPrevious)
        {
            // Anchors are tested before segments; either hit reports the path layer as the item
            // under the mouse.
            if (_clearPrevious)
                DeselectSelected();

            // Left negative when no anchor is under the cursor, which GetLayerStatusInfo then
            // treats as no hover.
            m_activeAnchor = GetPointUnderCursor(new point(_mx, _my));
            if (m_activeAnchor >= 0)
            {
                if (!SelectedAnchors.Contains(m_activeAnchor))
                    SelectPoint(m_activeAnchor);

                return PathLayer;
            }

            int unused = 0;
            float unused2 = 0;
            // Segments are tested at floored integer coordinates, so (10.7, -0.2) becomes (10,
            // -1); the distance and index outputs are discarded.
            if (!PointOverSegment(new ipoint((int)Math.Floor(_mx), (int)Math.Floor(_my)), out unused2, out unused))
                return null;
            return PathLayer;
        }

        public List<ResourceBase> SelectItemsInArea(rect _area)
        {
            return null;
        }
        public bool CanPaintControllers(List<ResourceBase> _controllers)
        {
            return false;
        }

        public void PreviewPaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY)
        {
        }
        public List<GMRItem> PaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY, List<GMRItem> _selectedItems)
        {
            return null;
        }
        public void EndPaintControllers()
        {
        }

        /// <param name="_exclusions">List of items to exclude from result.</param>
        public List<rect> GetItemAABounds(List<SolbeTec.Resources.GMRItem> _exclusions)
        {
            return new List<rect>();
        }

        public void GetLayerStatusInfo(float _mouseX, float _mouseY, out string _localisedcaption, out string[] _localisedarguments)
        {
            _localisedcaption = "RoomEditor_NoSelectionPathLayerStatus";
            // A hotkey that is not registered gives a null caption through ?..
            _localisedarguments = new[] { KeyboardShortcutManager.GetHotkeyByName("Translate Path")?.Caption, KeyboardShortcutManager.GetHotkeyByName("Rotate Path")?.Caption, KeyboardShortcutManager.GetHotkeyByName("Scale Path")?.Caption};

            // The listed points are the selected anchors' points when there is a selection,
            // otherwise the hovered anchor's.
            if (SelectedAnchors.Count > 0 || m_activeAnchor >= 0)
            {
                _localisedcaption = "RoomEditor_PathLayerStatus";
                string arguments = "";

                if (SelectedAnchors.Count > 0)
                {
                    foreach (int anchor in SelectedAnchors)
                    {
                        var p = GetPoint(anchor);
                        // A point equal to default(point) is left out of the list.
                        if (p != default(point))
                        {
                            arguments += String.Format(Language.GetString("RoomEditor_PathLayerPointStatus", p.x.ToString(), p.y.ToString()));
                        }
                    }
                }
                else
                {
                    var p = GetPoint(m_activeAnchor);
                    if (p != default(point))
                    {
                        arguments += String.Format(Language.GetString("RoomEditor_PathLayerPointStatus", p.x.ToString(), p.y.ToString()));
                    }
                }

                // Strips any commas and spaces at the end of the joined point text.
                arguments = arguments.TrimEnd(',', ' ');

                _localisedarguments = new[] { arguments };
            }
        }

        #endregion
        public bool Active { get; set; }
        private bool RunsInRoomEditor { get; set; }

        private bool HideGridOnSettingsClose { get; set; }

        public override bool ShowAnchorPoints
        {
            get
            {
                // Standalone always shows anchors; in a room only while Active.
                return !RunsInRoomEditor || Active;
            }
        }

        #region Public methods

        /// <summary>
        /// Returns with nothing changed when there is no path, curve or point list.
        /// </summary>
        public void Update(bool _triggerEvent = true)
        {
            if (PathResource == null || Curve == null || PathResource.points == null)
                return;

            // Straight paths draw as linear segments; every other kind draws as Catmull-Rom.
            CurveType = (GMPath.eKind)PathResource.kind == GMPath.eKind.Straight ? CurveType.Linear : CurveType.CatmullRom;

            Smoothness = PathResource.precision;
            Curve.isClosed = PathResource.closed;

            UpdateSpline(PathResource.points.Select(_p => new point(_p.x, _p.y)).ToList(), false);

            // Passing false refreshes the curve without notifying OnPathUpdated listeners.
            if (_triggerEvent && OnPathUpdated != null)
                OnPathUpdated.Throw(this, EventArgs.Empty);
        }

        private void OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet)
        {
            // If we open the grid settings menu, force the grid on.
            if (!ShowGrid)
            {
                // The grid is forced on while settings are open, and HideGridOnSettingsClose
                // records that it must be turned off again on close.
                ShowGrid = true;
                HideGridOnSettingsClose = true;
            }

            // initialise values
             _gridSet.AlphaSlider.SliderValue = GridColour.alpha;
            _gridSet.GridSizeX.Text = GridX.ToString();
            _gridSet.GridSizeY.Text = GridY.ToString();
            _gridSet.SnapToGrid.Checked = SnapToGrid;

            // copy values back when settings change.
            _gridSet.AlphaSlider.OnSliderValueChanged += (float _val) =>
            {
                // The palette's selection is used when there is one, otherwise the current grid
                // colour; only alpha takes the slider value, so 128 gives alpha 128.
                Colour existing = _gridSet.ColourPalette.ColourSelection ?? GridColour;
                GridColour = new Colour(existing.red, existing.green, existing.blue, (int)_val);
                RequireRender = true;
            };

            _gridSet.ColourPalette.OnColourChange += (Colour _newColour) =>
            {
                // A new palette colour keeps the grid's current alpha.
                GridColour = new Colour(_newColour.red, _newColour.green, _newColour.blue, GridColour.alpha);
                RequireRender = true;
            };

            _gridSet.GridSizeX.TextBox.OnDelayedTextChanged += (string _text) =>
            {
                int val;
                if (Int32.TryParse(_text, out val))
                {
                    // Sizes are at least 1: "0" or "-5" becomes 1, and text that does not parse
                    // changes nothing.
                    GridX = Math.Max(val, 1);
                    RequireRender = true;
                }
            };

            _gridSet.GridSizeY.TextBox.OnDelayedTextChanged += (string _text) =>
            {
                int val;
                if (Int32.TryParse(_text, out val))
                {
                    GridY = Math.Max(val, 1);
                    RequireRender = true;
                }
            };

            _gridSet.SnapToGrid.OnUpdated += (bool _checked) =>
            {
                SnapToGrid = _checked;
            };
        }

        private void OnGridWidgetSettingsClosed(ZoomWidget.GridSettings _gridSet)
        {
            // If we forced the grid on when the settings were opened, turn it off again.
            if (HideGridOnSettingsClose)
            {
                // Only a grid this editor forced on is hidden; one the user had showing stays.
                ShowGrid = false;
                HideGridOnSettingsClose = false;
            }
        }

        public void ToggleGrid(bool _show)
        {
            ShowGrid = _show;
            RequireRender = true;
        }
        public void ToggleSnapToGrid()
        {
            SnapToGrid = !SnapToGrid;
            // Keeps the settings checkbox in step when snapping is toggled some other way.
            if (ZoomWidget.GridSettingsGadget.SnapToGrid != null)
                ZoomWidget.GridSettingsGadget.SnapToGrid.SetChecked(SnapToGrid);
        }
        #endregion

        #region Private methods

        void EditSelected()
        {
            // Without a module nothing opens; otherwise the module opens each selected anchor in
            // turn.
            if (m_module == null)
                return;
            foreach (int anchor in SelectedAnchors)
            {
                m_module.EditPoint(anchor);
            }
        }

        IGadget GetInfoPanel()
        {
            // The first gadget of the info panel layout is taken as the panel's grid.
            return (Grid)m_module.ModulePackage.WindowManager.CreateLayout("PathEditor_InfoPanel")[0];
        }

        void UpdatePathInfoLabel()
        {
            if (m_infoLabel == null)
                return;

            // Captions are looked up again after each layout, so rebound shortcuts show their
            // current keys.
            m_infoLabel.FindGadget<Label>("SplineEditor_EditLabel").LocalisationArguments = new[]
            {
                KeyboardShortcutManager.GetHotkeyByName("Translate Path")?.Caption, 
                KeyboardShortcutManager.GetHotkeyByName("Rotate Path")?.Caption, 
                KeyboardShortcutManager.GetHotkeyByName("Scale Path")?.Caption
            };
        }
        /// <summary>
        /// Property name raised on the path when Escape cancels an edit.
        /// </summary>
        const string KEY_POINTS = "points";
        /// <summary>
        /// Copy the points in the spline editor to the PathController
        /// </summary>
        void CopyCurveToPathController()
        {
            if (Path==null)
                return;
            var points = PathResource.points;
            // The undo action records the path's existing points and the path itself, so undo
            // restores both.
            UndoManager.DoUndoableAction("Path collection updated", new List<object>(points) {PathResource}, () =>
            {
                // Suppresses PathOnChange while points are rewritten, so the curve being copied is
                // not reloaded from a half-written list.
                m_bIgnoreChange = true;
                for (int i = 0; i < Curve.ControlPoints.Count; ++i)
                {
                    var p = Curve.ControlPoints[i];
                    // Extra control points become new points at DEFAULT_SPEED; existing ones keep
                    // their speed and change only x and y.
                    if (i >= points.Count)
                    {
                        points.Add(new PathPoint(p.x, p.y, DEFAULT_SPEED));
                    }
                    else
                    {
                        var rp = (Point) points[i];
                        rp.x = p.x;
                        rp.y = p.y;
                    }
                }

                // Surplus points go from the end: a 5-point path with 3 control points keeps the
                // first 3, and with 7 control points it updates 5 and appends 2.
                while (points.Count > Curve.ControlPoints.Count)
                {
                    points.RemoveAt(points.Count-1);
                }
                m_bIgnoreChange = false;
                // Assigned after the flag is cleared, so a change raised by the assignment reaches
                // PathOnChange.
                PathResource.points = points;
            });
        }

        void OnEscapePressed(bool _removeLastPoint)
        {
            if (Path != null)
            {
                // Removing the last point undoes the most recent undoable action and clears the
                // hovered anchor.
                if (_removeLastPoint)
                {
                    m_activeAnchor = -1;
                    UndoManager.UndoLastAction();
                }
                else
                {
                    // Otherwise the path signals its points as changed, which reloads the curve
                    // through PathOnChange, and Update reloads it again from the stored points.
                    PathResource.Throw_Change(KEY_POINTS);
                    Update();
                }
            }
        }

        private void InitialiseToDefaultValues()
        {
            ShowRulers = true;
            SnapToGrid = false;
        }
        private void AddSelfToContainer()
        {
            m_currentWindow.FindGadget<ScrollPanel>("spline_panel").AddChildGadget(this);
        }

        /// <summary>
        /// An open dialog is refocused and panned to; with no path nothing happens.
        /// </summary>
        public void ShiftPath(IWindowInterface _window)
        {
            if (m_shiftDialogWindow != null)
            {
                _window.SetFocus(m_shiftDialogWindow, true, false);
                _window.PanToGadget(m_shiftDialogWindow);
                return;
            }

            if (Path == null)
                return;

            List<IGadget> shiftPathDialog = _window.CreateLayout(LAYOUT_SHIFTDIALOG);

            m_shiftDialogWindow = (Window)shiftPathDialog[0];
            m_shiftDialogWindow.WindowTitleBar.LocalisationArguments = new[] { Path.name };

            NumericTextBox shiftValue = m_shiftDialogWindow.FindGadget<NumericTextBox>("textbox_value");
            if (shiftValue != null)
            {
                Button left = m_shiftDialogWindow.FindGadget<Button>("btn_shift_left");
                if (left != null)
                {
                    // The value is read at click time; with "8" in the box, left shifts (-8, 0),
                    // up (0, -8), right (8, 0) and down (0, 8). Empty text does nothing.
                    left.OnButtonClick += () =>  { if (!String.IsNullOrEmpty(shiftValue.Text)) ShiftPath(-Convert.ToInt32(shiftValue.Text), 0); };
                    RegisterShiftDialogButton("Shift Path Left", left);
                }

                Button up = m_shiftDialogWindow.FindGadget<Button>("btn_shift_up");
                if (up != null)
                {
                    up.OnButtonClick += () => { if (!String.IsNullOrEmpty(shiftValue.Text)) ShiftPath(0, -Convert.ToInt32(shiftValue.Text));};
                    RegisterShiftDialogButton("Shift Path Up", up);
                }

                Button right = m_shiftDialogWindow.FindGadget<Button>("btn_shift_right");
                if (right != null)
                {
                    right.OnButtonClick += () => { if (!String.IsNullOrEmpty(shiftValue.Text)) ShiftPath(Convert.ToInt32(shiftValue.Text), 0); };
                    RegisterShiftDialogButton("Shift Path Right", right);
                }

                Button down = m_shiftDialogWindow.FindGadget<Button>("btn_shift_down");
                if (down != null)
                {
                    down.OnButtonClick += () => { if (!String.IsNullOrEmpty(shiftValue.Text)) ShiftPath(0, Convert.ToInt32(shiftValue.Text)); };
                    RegisterShiftDialogButton("Shift Path Down", down);
                }
            }

            // Clearing the field on close lets the next ShiftPath build a fresh dialog, and the
            // dialog's shortcuts are unregistered with it.
            m_shiftDialogWindow.OnCloseBegin += () => { m_shiftDialogWindow = null; UnregisterShiftDialogShortcuts(); };
            _window.AddWindow(m_shiftDialogWindow);
            _window.SetFocus(m_shiftDialogWindow, true, false);
            _window.PanToGadget(m_shiftDialogWindow);
        }

        readonly List<Shortcut> m_shiftDialogShortcuts = new List<Shortcut>();

        /// <summary>
        /// The button's hotkey works while the shift dialog has focus, and shows in its tooltip.
        /// </summary>
        void RegisterShiftDialogButton(string _hotkeyName, Button _button)
        {
            _button.HotkeyName = _hotkeyName;
            // The shortcut is tied to the dialog window and the module, and clicking through the
            // button runs the same handler as a mouse click.
            var shortcut = new GadgetShortcut(_hotkeyName, () => _button.ClickButton(), m_shiftDialogWindow, m_module);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            m_shiftDialogShortcuts.Add(shortcut);
        }

        void UnregisterShiftDialogShortcuts()
        {
            foreach (Shortcut shortcut in m_shiftDialogShortcuts)
                KeyboardShortcutManager.UnregisterShortcut(shortcut);
            // Emptying the list keeps shortcuts from an old dialog from being unregistered twice.
            m_shiftDialogShortcuts.Clear();
        }

        bool m_bIgnoreChange;
        void PathOnChange(object _sender, string _propertyname)
        {
            if (m_bIgnoreChange)
                return;
            if (Path == null)
                return;
            // A rename only retitles the open shift dialog; any other property change reloads the
            // curve.
            if(_propertyname == "name")
            {
                if (m_shiftDialogWindow != null)
                {
                    m_shiftDialogWindow.WindowTitleBar.LocalisationArguments = new[] {Path.name};
                }
            }
            else
            {
                Update();
            }
        }

        /// <summary>
        /// Runs from the module's OnClose and from Destroy; the dialog closes with Cancel, and its
        /// OnCloseBegin also unregisters its shortcuts.
        /// </summary>
        void OnEditorClose()
        {
            if (m_shiftDialogWindow != null)
            {
                m_shiftDialogWindow.Close(eWindowCloseReason.Cancel);
                m_shiftDialogWindow = null;
            }
        }

        #endregion

        private void PathSplineEditor_PathLayerChanged(object _sender, string _property)
        {
            // Only a pathId change on the bound layer swaps the edited path; other layer
            // properties are ignored.
            if (_sender == PathLayer && _property == "pathId")
                Path = PathLayer.pathId;
        }
    }
}
