using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Globalization;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.SplineEditor;
using SolbeTec.GUI.Painting;
using SolbeTec.GUI.RuleSet;
using SolbeTec.Models;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Yy.Runner;
using SolbeTec.Yy.Yy;
using SolbeTec.GUI.Gadgets.Render_Targets;
using SolbeTec.Core.PushPull;
using SolbeTec.Core.Utils.Locatable;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    /// <summary>
    /// The physics shape editor. 
    /// Displays a panel for editing the size, shape and edges of the objects shape. 
    /// </summary>
    class PhysicsShapeEditor
    {
        GMSequence m_sequence;              // The sequence that is playing in the displayed canvas

        #region Spline related
        bool m_ignoreAnchors;               // Stops the listbox events triggering anchor updates
        bool m_ignoreListBoxEvent;          // Stops 'ListboxSelectionChanged' being triggered by SelectedAnchorsOnCollectionChanged
        ComboBox m_comboShape;              // Combobox for selecting the type of shape to use
        bool m_ignoreChangeEvent;           // Causes OnSplineChanged and OnObjectChanged to return without action
        ListBox m_points;                   // The listbox of points

        public SplineEditor SplineEditor { get { return m_splineEditor; } }
        SplineEditor m_splineEditor;

        ColShape m_colShape;                // The shape to draw
        #endregion

        private readonly IModule m_module;  // The module base
        MessageDialog m_vertexDialog;       // The limit warning dialog

        public readonly Window Window;
        GMSprite m_sprite;                  // The sprite to display
        GMObject m_object;

        #region Sequence related
        SequenceCanvas m_canvas;
        SpriteDopeSheet m_dopesheet;
        DockSplitter m_dopesheetSplitter;
        ToggleButton m_snapGrid;

        // contains true when model is saving to the disk, false if it's not
        public bool ProjectSaving { get; set; }
        /// <summary>
        /// Constructs the physics shape editor for an object. 
        /// </summary>
        /// <param name="_object">The object to edit</param>
        /// <param name="_module"> The parent module it was created from</param>
        /// <param name="_window"> The window the editor was placed on</param>
        public PhysicsShapeEditor(GMObject _object, IModule _module, Window _window)
        {
            m_module = _module;
            Window = _window;
            m_object = _object;
            m_sprite = m_object.spriteId?.resource as GMSprite;
            m_object.StartWatchingForChange(ObjectChanged);
            if (m_sprite != null)
                m_sequence = m_sprite?.sequence;
            Init();
            RegisterShortcuts(Window);
            // Runs after Init, which has already put an empty list in place through
            // GetShapeFromObject when the object had none.
            if (m_object.physicsShapePoints == null)
            {
                m_object.physicsShapePoints = new ResourceList<Point>();
            }
        }

        #endregion

        #region Init
        /// <summary>
        /// Initialise the physics shape editor gadgets.
        /// </summary>
        private void Init()
        {
            // Zoom can only be fitted once the window has its restored size; the handler removes
            // itself so this happens only on the first restore.
            Window.OnRestoreWindow += () =>
            {
                m_splineEditor.ResetZoom();
                Window.OnRestoreWindow.RemoveThis();
            };
            //When window is closed, stop listening for model changes.
            Window.OnDestroyed += delegate (GUIBase a)
            {
                if (m_object != null)
                {
                    m_object.StopWatchingForChange(ObjectChanged);
                }
            };
            InitLayout();
            InitSplineEditor();
            //Pan area init
            var animationContainer = Window.FindGadget("sprite_frames_container", true);
            m_dopesheetSplitter = Window.FindGadget<DockSplitter>("splitter", true);
            m_dopesheet = new SpriteDopeSheet(m_module);
            m_dopesheet.ReadOnly = true;
            m_dopesheet.BindModelObject(m_sequence);
            m_dopesheet.OnHeaderMouseDown += DopeSheet_HeaderMouseDown;
            animationContainer.AddChildGadget(m_dopesheet);
            InitToolbar();

            m_canvas = new SequenceCanvas(true, false, true, null);
            // Both canvas and dopesheet follow the same sequences head position, so assign that to both so that the model is static.
            m_canvas.BindPropertyName = "headPosition";
            m_canvas.BindModelObject(m_sequence);
            m_canvas.ReadOnly = true;
            // The canvas only displays the sprite; all editing input goes to the spline editor
            // that contains it.
            m_canvas.AllowedInteractions = 0;
            m_canvas.AllowRenderBackground = false;
            m_canvas.HandleMouseEvents = false;
            m_canvas.OriginEnabled = false;
            m_canvas.BackdropStyleName = null;
            m_canvas.BackdropFitMargin = null;
            // Can't cache as it needs to update per frame since it draws the overlay of the image.
            m_canvas.CacheInView = false;
            m_canvas.GUIFlags |= eGUIFlags.NoCacheOutsideView;
            m_splineEditor.AddChildGadget(m_canvas);
            m_dopesheet.InitialiseToolbar(m_canvas);
            
            // Reset zoom after the sprite animation is initialised and playing and has valid bounds.
            m_splineEditor.OnPostLayoutUpdate += (a,b,c) =>
            {
                m_splineEditor.OnPostLayoutUpdate.RemoveThis();
                m_splineEditor.ResetZoom();
            };
        }

        /// <summary>
        /// Initialise the layout and populate the spline points list
        /// </summary>
        private void InitLayout()
        {
            m_points = Window.FindGadget<ListBox>("listbox_points", true);
            m_points.OnValueChanged += _t => { ListboxSelectionChanged(); };
            // physicsShape is read through a byte cast, so values outside 0..255 wrap before they
            // are mapped to a ColShape.
            m_colShape = (ColShape)(byte)m_object.physicsShape;
            m_comboShape = Window.FindGadget<ComboBox>("select_physics_shape", true);
            if (m_comboShape != null)
            {
                m_comboShape.OnSelectionChange +=
                    _item =>
                    {
                        if (m_comboShape == null ||
                            m_comboShape.Destroyed ||
                            m_comboShape.SelectionListBox == null ||
                            m_comboShape.SelectionListBox.Destroyed)
                            return;
                        var index = m_comboShape.SelectionListBox.GetListItemIndex(_item);

                        //No change or no item selected.
                        if (index == m_object.physicsShape || m_object == null || index < 0)
                            return;

                        // The index is read from the list again inside the action, so a redo
                        // applies the item's position rather than a value captured at that moment.
                        UndoManager.DoUndoableAction(
                            "Changed physics shape",
                            m_object,
                            () => { m_object.physicsShape = m_comboShape.SelectionListBox.GetListItemIndex(_item); }
                        );
                    };

                UpdateShapeComboBox();
            }
        }

        /// <summary>
        /// Initialises the spline editor object
        /// </summary>
        private void InitSplineEditor()
        {
            m_splineEditor = new SplineEditor()
            {
                ShowRulers = false, // For MVP no rules to be displayed
                SnapToGrid = false, // Off by default
            };
            // Grid settings are stored per object name, so two objects with the same name share
            // their grid size.
            m_splineEditor.GridSettingsKey = m_object.name;
            m_splineEditor.Curve.isClosed = true;
            m_splineEditor.SelectedAnchors.CollectionChanged += SelectedAnchorsOnCollectionChanged;
            m_splineEditor.OnSplineChanged += OnSplineChanged;
            m_splineEditor.OnEscape += OnEscapePressed;
            m_splineEditor.OnTryExceedPointsLimit += ShowVertexLimitWarning;
            // The spline accepts at most 8 points; adding more raises OnTryExceedPointsLimit,
            // which shows ShowVertexLimitWarning.
            m_splineEditor.MaxPoints = 8;
            // Suppresses OnSplineChanged and UpdateShapePoints while the restraint and the initial
            // points are loaded, so setup does not write back or record an undo step.
            m_ignoreChangeEvent = true;
            // The restraint is applied before the object's points are loaded so that the spline
            // knows its shape rules when those points arrive.
            ApplyShapeRestraint();
            GetShapeFromObject();
            UpdatePointsListBox();
            m_ignoreChangeEvent = false;
            GUIBase panel = Window.FindGadget("spline_panel", true);
            if (panel != null)
                panel.AddGadget(m_splineEditor);
        }

        /// <summary>
        /// Performs a standard selection using the given head key.
        /// </summary>
        /// <param name="_key"></param>
        void DopeSheet_HeaderMouseDown(float _key, bool _clamped)
        {
            // With no sprite sequence the header click is ignored.
            if (m_sequence == null)
            {
                return;
            }
            m_dopesheet.SetSequenceHead(_key, true);
            // Passing mouse events to the head pin lets the click continue as a drag of the
            // playhead, unless the key was clamped.
            if (!_clamped)
            {
                m_module.Package.WindowManager.TransferGadgetMouseEvents(((SequenceDopeSheet)m_dopesheet).HeadPin);
            }
        }

        public bool IsSequencePlaying
        {
            get { return m_dopesheet.IsSequencePlaying; }
        }

        public void PlaySequence()
        {
            if (!IsSequencePlaying)
            {
                m_dopesheet.PlaySequence();
            }
        }

        public void StopSequence()
        {
            if (IsSequencePlaying)
            {
                m_dopesheet.StopSequence();
            }
        }
        /// <summary>
        /// Init the toolbar options that include toggling the tool grid and triggering snap to grid.
        /// </summary>
        private void InitToolbar()
        {
            GUIBase toolBar = Window.FindGadget("toolbar_panel", true);

            ToggleButton toggleGrid = toolBar.FindGadget<ToggleButton>("btn_togglegrid", true);
            if (toggleGrid != null)
            {
                toggleGrid.Pressed = m_splineEditor.ShowGrid;
                toggleGrid.OnButtonStateChange +=
                    _state =>
                    {
                        m_splineEditor.ShowGrid = _state;
                    };
                KeyboardShortcutManager.RegisterButton("Object Editor", "physics_toggle_grid", toggleGrid, m_module);
            }
            m_snapGrid = toolBar.FindGadget<ToggleButton>("btn_snaptogrid", true);
            if (m_snapGrid != null)
            {
                m_snapGrid.Pressed = m_splineEditor.SnapToGrid;
                m_snapGrid.OnButtonStateChange +=
                    _state =>
                    {
                        m_splineEditor.SnapToGrid = _state;
                    };
                KeyboardShortcutManager.RegisterButton("Object Editor", "physics_snap_to_grid", m_snapGrid, m_module);
            }
            NumericTextBox gridX = toolBar.FindGadget<NumericTextBox>("textbox_gridx", true);
            if (gridX != null)
            {
                gridX.Text = m_splineEditor.GridX.ToString(CultureInfo.InvariantCulture);
                gridX.OnUpdate +=
                    () =>
                    {
                        m_splineEditor.GridX = (int)gridX.Value;
                    };
            }
            NumericTextBox gridY = toolBar.FindGadget<NumericTextBox>("textbox_gridy", true);
            if (gridY != null)
            {
                gridY.Text = m_splineEditor.GridY.ToString(CultureInfo.InvariantCulture);
                gridY.OnUpdate +=
                    () =>
                    {
                        m_splineEditor.GridY = (int)gridY.Value;
                    };
            }
        }

        private void ShowVertexLimitWarning()
        {
            // Only one warning dialog is shown at a time; repeated limit hits while it is open are
            // ignored.
            if (m_vertexDialog != null) return;
            m_vertexDialog = MessageDialog.ShowWarning(
                "VertexLimitWarning_Title",
                "VertexLimitWarning",
                null,
                true,
                "machine.Object Editor.Confirm Dialogs.vertexLimitWarning",
                -1
            );
            if (m_vertexDialog == null) return;
            // Clearing the field when the dialog closes lets a later limit hit show the warning
            // again.
            m_vertexDialog.OnCloseBegin += () => m_vertexDialog = null;
        }
        #endregion

        #region Events

        /// <summary>
        /// Called whenever an object is changed. 
        /// Parses out if the sprite has changed to get just the sprite. 
        /// It also updates vertices displayed. 
        /// </summary>
        /// <param name="_sender"></param>
        /// <param name="_propertyname"></param>
        private void ObjectChanged(object _sender, string _propertyname)
        {
            if (m_object == null)
                return;
            if (m_object.physicsShapePoints == null)
            {
                m_object.physicsShapePoints = new ResourceList<Point>();
            }
            switch (_propertyname)
            {
                case nameof(GMObject.spriteId):
                    // A missing sprite unbinds both views and disables playback; a new sprite
                    // rebinds them to its sequence.
                    m_sprite = m_object.spriteId?.resource as GMSprite;
                    if (m_sprite == null)
                    {
                        m_dopesheet.EnableSequenceButtons(false);
                        m_dopesheet.UnbindModelObject();
                        m_canvas.UnbindModelObject();
                        break;
                    }
                    m_sequence = m_sprite?.sequence;
                    m_dopesheet.EnableSequenceButtons(m_sequence != null);
                    m_dopesheet.BindModelObject(m_sequence);
                    m_canvas.BindModelObject(m_sequence);
                    break;
                case nameof(GMObject.physicsShapePoints):
                    UpdateShapePoints();
                    break;
                case nameof(GMObject.physicsShape):
                    UpdateShapeComboBox();
                    // m_colShape is refreshed before ApplyShapeRestraint, which selects the
                    // restraint from it.
                    m_colShape = (ColShape)(byte)m_object.physicsShape;
                    ApplyShapeRestraint();
                    break;
            }
        }
        #endregion

        #region Local Events
        /// <summary>
        /// Requests re-render of GUI when the frame is updated. Cheapest way to ensure re-draw when the frame changes. 
        /// </summary>
        /// <param name="_sender"></param>
        private void FrameWasUpdated(ImageRef _sender)
        {
            Window.RequireRender = true;
        }

        /// <summary>
        /// Updates the listed shape points. Triggered when physics shape points are updated. 
        /// </summary>
        private void UpdateShapePoints()
        {
            if (m_ignoreChangeEvent) return;
            
            m_ignoreChangeEvent = true;
            if (m_object.physicsShapePoints == null)
            {
                m_object.physicsShapePoints = new ResourceList<Point>();
            }
            else
            {
                // The spline is refreshed from the object's points before reading ControlPoints
                // back, so the winding fix below works on the stored shape rather than on stale
                // editor state.
                m_splineEditor.UpdateSpline(m_object.physicsShapePoints.Select(_p => new point(_p.x, _p.y)).ToList(), false);

                IList<point> cp = new List<point>(m_splineEditor.Curve.ControlPoints);
                // If shape isn't a circle, invert clockwise and anticlockwise shapes to be the correct direction for saving.
                if (m_colShape != ColShape.Circle)
                {
                    m_splineEditor.MakeClockwise(ref cp);
                }

                // Writing the property back raises ObjectChanged for physicsShapePoints; the
                // m_ignoreChangeEvent flag set above makes that nested UpdateShapePoints call
                // return at once instead of recursing.
                m_object.physicsShapePoints = cp.Select(_p => CreatePoint(_p.x, _p.y)).ToResourceList();
            }
            
            UpdatePointsListBox();
            m_ignoreChangeEvent = false;
        }

        /// <summary>
        /// Updates the list of spline editor points that exist. 
        /// </summary>
        private void UpdatePointsListBox()
        {
            if (m_object == null || m_object.physicsShapePoints == null)
            {
                return;
            }
            if (m_object.physicsShapePoints.Count == 0)
            {
                // With an empty point list the spline's current control points are copied onto the
                // object, so a shape set up by ApplyShapeRestraint becomes the stored data; the
                // flag keeps that write from triggering UpdateShapePoints.
                m_ignoreChangeEvent = true;
                if (m_splineEditor.Curve.ControlPoints == null)
                {
                    m_object.physicsShapePoints = new ResourceList<Point>();
                }
                else
                {
                    m_object.physicsShapePoints = m_splineEditor.Curve.ControlPoints.Select(ccp).ToResourceList();
                }

                m_ignoreChangeEvent = false;
            }

            // The list is cleared first, so the Tag lookup below never finds an existing item and
            // a fresh row is built for every point each time.
            m_points.RemoveAllListItems();

            // All list items with associated points
            List<GUIBase> allItems = new List<GUIBase>();
            foreach (Point point in m_object.physicsShapePoints)
            {
                GUIBase guiBase = m_points.Items.FirstOrDefault(_i => ((GUIBase)_i).Tag == (object)point);
                if (guiBase == null)
                {
                    guiBase = CreateNewListBoxItem(point);
                    m_points.AddListItem(guiBase);
                    Action scrollTo = () =>
                    {
                        m_splineEditor.ScrollToAnchor(m_points.GetListItemIndex(guiBase));
                    };
                    
                    GUIBase pointEditableX = guiBase.FindGadget("pointitem_editable_x", true);
                    GUIBase pointEditableY = guiBase.FindGadget("pointitem_editable_y", true);
                    pointEditableX.OnMouseLeftDoubleClick += (a, b, c) => scrollTo();
                    pointEditableY.OnMouseLeftDoubleClick += (a, b, c) => scrollTo();
                }
                
                allItems.Add(guiBase);
            }

            // Destroy old unused points
            if (allItems.Count < m_points.ItemCount - 1)
            {
                var deadItems = m_points.Items.Where(_i => !allItems.Contains(((GUIBase)_i)));
                foreach (var deadItem in deadItems)
                {
                    m_points.RemoveListItem(((GUIBase)deadItem));
                }
            }

            // Called directly, with null event args, so the listbox selection is rebuilt to match
            // the spline's selected anchors after the rows were recreated.
            SelectedAnchorsOnCollectionChanged(m_splineEditor, null);
        }

        /// <summary>
        /// Creates an item within the listbox to correspond to the point. 
        /// Binds the point to the item, and the point to the temporary spline (which must exist when point is updated)
        /// It also hooks up overrides for losing focus to parse out changes. 
        /// </summary>
        /// <param name="_point"></param>
        /// <returns></returns>
        private GUIBase CreateNewListBoxItem(Point _point)
        {
            var buttonLayout = (GUIBase)m_module.Package.WindowManager.CreateLayout("ObjectEditor_PhysicsShape_ListItem")[0];
            buttonLayout.Tag = _point;
            buttonLayout.BindModelObject(_point);
            Label pointX = buttonLayout.FindGadget<Label>("pointitem_editable_x", true);
            Label pointY = buttonLayout.FindGadget<Label>("pointitem_editable_y", true);
            m_points.AttachSubGadgetMouseEvents(pointX, buttonLayout);
            m_points.AttachSubGadgetMouseEvents(pointY, buttonLayout);
            
            pointX.OnValueChanged +=
                _input =>
                {
                    //Reassigns the object by getting the resource after change.
                    GetShapeFromObject();
                    OnSplineChanged();
                };
            pointY.OnValueChanged +=
                _input =>
                {
                    //Reassigns the object by getting the resource after change.
                    GetShapeFromObject();
                    OnSplineChanged();
                };
            return buttonLayout;
        }

        /// <summary>
        /// Called when the spline is changed. Currently implementation spline is generally what is displayed rather than
        /// values so this is realized when the drag event triggers. 
        /// It also triggers on the "RemovingLastPoint" event so catches desync between changes made and object set which is displayed. 
        /// </summary>
        private void OnSplineChanged()
        {
            if (m_ignoreChangeEvent)
                return;
            if (m_object == null)
                return;
            // Held true for the whole sync so that the object change raised by the assignment
            // below does not feed back into the spline through UpdateShapePoints.
            m_ignoreChangeEvent = true;
            
            // When an undoable action is already open (for example while a drag is in progress),
            // the change is written straight into it instead of starting a nested action;
            // otherwise a new "Modified physics body" step is recorded.
            if (UndoManager.CurrentAction == null)
            {
                UndoManager.DoUndoableAction("Modified physics body", m_object, delegate ()
                {
                    if (m_splineEditor.Curve.ControlPoints == null)
                    {
                        m_object.physicsShapePoints = new ResourceList<Point>();
                    }
                    else
                    {
                        IList<point> cp = new List<point>(m_splineEditor.Curve.ControlPoints);
                        if (m_colShape != ColShape.Circle)
                        {
                            m_splineEditor.MakeClockwise(ref cp);
                        }
                        m_object.physicsShapePoints = cp.Select(_p => CreatePoint(_p.x, _p.y)).ToResourceList();
                    }
                });
            }
            else
            {
                if (m_splineEditor.Curve.ControlPoints == null)
                {
                    m_object.physicsShapePoints = new ResourceList<Point>();
                }
                else
                {
                    IList<point> cp = new List<point>(m_splineEditor.Curve.ControlPoints);
                    if (m_colShape != ColShape.Circle)
                    {
                        m_splineEditor.MakeClockwise(ref cp);
                    }
                    m_object.physicsShapePoints = cp.Select(_p => CreatePoint(_p.x, _p.y)).ToResourceList();
                }
            }

            UpdatePointsListBox();
            m_ignoreChangeEvent = false;
        }

        /// <summary>
        /// Triggered when escape has been pressed in the spline editor. Will trim down or revert spline editor changes
        /// to match value on resource. 
        /// </summary>
        /// <param name="_removeLastPoint"></param>
        private void OnEscapePressed(bool _removeLastPoint)
        {
            if (m_object != null)
            {
                if (_removeLastPoint)
                {
                    UndoManager.UndoLastAction();
                }
                else
                {
                    UpdateShapePoints();
                }
            }
        }
        #endregion

        /// <summary>
        /// Verifies points that exist on collision data for circles. 
        /// Bounding box should always be set to a square which a circle draws the radius to. Value will be a negative radius
        /// if it's enabled. So we want to make sure the value can never reach or exceed 0. 
        /// </summary>
        private void VerifyValidity()
        {
            if (m_object == null)
                return;
            if (m_object.physicsShapePoints == null)
                return;
            //Clamp
            if (m_colShape == ColShape.Circle)
            {
                // Only a well-formed circle of exactly two points is clamped; any other count is
                // left unchanged.
                if (m_object.physicsShapePoints.Count != 2)
                {
                    return;
                }
                // For a circle, index 1 holds the radius in x; a radius below CircleMinRadius is
                // raised to that minimum.
                if (m_object.physicsShapePoints[1].x < m_splineEditor.CircleMinRadius)
                {
                    m_ignoreChangeEvent = true;
                    m_object.physicsShapePoints[1].x = m_splineEditor.CircleMinRadius;
                    //Set so a listener still triggers. 
                    m_object.physicsShapePoints = m_object.physicsShapePoints;
                    m_ignoreChangeEvent = false;
                }
            }
        }

        /// <summary>
        /// Gets the shape from the object data to display in the spline editor.
        /// </summary>
        private void GetShapeFromObject()
        {
            if (m_object == null)
            {
                return;
            }
            if (m_object.physicsShapePoints == null)
            {
                m_object.physicsShapePoints = new ResourceList<Point>();
            }
            VerifyValidity();
            
            m_splineEditor.UpdateSpline(m_object.physicsShapePoints.Select(_p => new point(_p.x, _p.y)).ToList(), false);
        }

        public void ToggleGrid()
        {
            SplineEditor.ShowGrid = !SplineEditor.ShowGrid;
        }
        public void ToggleGridSnap()
        {
            m_snapGrid?.ClickButton();
        }
        
        /// <summary>
        /// Toggles sequence playback
        /// </summary>
        public void TogglePlay()
        {
            if (!IsSequencePlaying)
            {
                PlaySequence();
            }
            else
            {
                StopSequence();
            }
        }
        
        public void PanAreaZoomIn()
        {
            SplineEditor?.ZoomIn();
        }
        public void PanAreaZoomOut()
        {
            SplineEditor?.ZoomOut();
        }
        public void PanAreaZoomReset()
        {
            SplineEditor?.ZoomReset();
        }
        public void DeletePressed()
        {
            if (SplineEditor != null)
            {
                int previous = SplineEditor.DeleteSelected();
                // DeleteSelected gives back an index; the point before it is then selected, and
                // nothing is selected if that falls below 0.
                previous--;
                if (previous >= 0)
                {
                    SplineEditor.SelectPoint(previous);
                }
            }
        }

        private Point ccp(point _p)
        {
            return CreatePoint(_p.x, _p.y);
        }

        #region Helpers
        /// <summary>
        /// Shape restraints are for adding invisible points to the spline to describe a certain shape.
        /// I.e. A box. These are invisible points 
        /// </summary>
        private void ApplyShapeRestraint()
        {
            switch (m_colShape)
            {
                case ColShape.Circle:
                    // Default circle: a centre and a radius point. Without a sprite this is
                    // (32,32) and (64,32), giving radius 32; with a sprite both points begin at
                    // the sprite's centre, for example (16,16) for a 32x32 sprite.
                    m_splineEditor.SetShape(SplineEditor.ShapeRestraint.Circle, () => {
                        if (m_sprite == null)
                        {
                            return new List<point> {new point(32, 32), new point(64, 32)};
                        }
                        return new List<point> {
                            new point(m_sprite.width / 2, m_sprite.height / 2),
                            new point(m_sprite.width / 2, m_sprite.height / 2)};
                    });
                    break;
                case ColShape.Box:
                    // Default box: the four corners of the sprite, or of a 32x32 square when there
                    // is no sprite, listed clockwise from the origin.
                    m_splineEditor.SetShape(SplineEditor.ShapeRestraint.Square, () => {
                        if (m_sprite == null)
                        {
                            return new List<point> {new point(0,0), new point(32,0), new point(32,32),  new point(0,32)};
                        }
                        return new List<point> {new point(0,0), new point(m_sprite.width,0), new point(m_sprite.width, m_sprite.height), new point(0,m_sprite.height)};
                    });
                    break;
                case ColShape.Convex:
                    m_splineEditor.SetShape(SplineEditor.ShapeRestraint.AtLeast3Points);
                    break;
            }
        }

        private void UpdateShapeComboBox()
        {
            if (m_comboShape == null ||
                m_comboShape.Destroyed ||
                m_comboShape.SelectionListBox == null ||
                m_comboShape.SelectionListBox.Destroyed ||
                m_object == null)
                return;
            m_comboShape.SelectionListBox.SelectListItem(m_object.physicsShape);
        }

        /// <summary>
        /// Event called when selections change in the spline editor. Triggers an event to select the appropiate
        /// </summary>
        /// <param name="_sender"></param>
        /// <param name="_notifyCollectionChangedEventArgs"></param>
        private void SelectedAnchorsOnCollectionChanged(object _sender, NotifyCollectionChangedEventArgs _notifyCollectionChangedEventArgs)
        {
            // Set while ListboxSelectionChanged pushes the listbox selection into the spline, so
            // the anchor change does not echo back into the listbox.
            if (m_ignoreAnchors) return;
            m_ignoreListBoxEvent = true;
            // Index -1 clears the selection before each selected anchor is added without clearing
            // again.
            m_points.SelectListItem(-1);
            foreach (var index in m_splineEditor.SelectedAnchors)
            {
                m_points.SelectListItem(index, false);
            }
            m_ignoreListBoxEvent = false;
        }

        /// <summary>
        /// Called when items are changed in the listbox. Readjusts the spline editor anchors. 
        /// </summary>
        private void ListboxSelectionChanged()
        {
            if (m_ignoreListBoxEvent)
            {
                return;
            }
            // Guards against SelectedAnchorsOnCollectionChanged rewriting the listbox while its
            // own selection is being applied.
            m_ignoreAnchors = true;
            m_splineEditor.SelectedAnchors.Clear();
            foreach (int index in m_points.GadgetSelections.Select(_gadget => m_points.GetListItemIndex(_gadget)))
            {
                m_splineEditor.SelectPoint(index);
            }
            m_ignoreAnchors = false;
        }

        
        #region Conversion
        /// <summary>
        /// Creates a new point with the given x and y. Was needed as Point clashes with another used type.
        /// </summary>
        /// <param name="_x">Choordinate X</param>
        /// <param name="_y">Choordinate Y</param>
        /// <returns>A resource point</returns>
        private Point CreatePoint(float _x, float _y)
        {
            return new Point(_x, _y);
        }
        #endregion
        #region Shortcuts
        void RegisterShortcuts(Window w)
        {
            w.RegisterShortcut("G", ToggleGrid, this);
            w.RegisterShortcut("CTRL+G", ToggleGridSnap, this);
            w.RegisterShortcut("Space", TogglePlay, this);
            w.RegisterShortcut("CTRL+Equals", PanAreaZoomIn, this);
            w.RegisterShortcut("CTRL+Minus", PanAreaZoomOut, this);
            w.RegisterShortcut("CTRL+Enter", PanAreaZoomReset, this);
            w.RegisterShortcut("Delete", DeletePressed, this);
        }
        #endregion
        #endregion
    }
}
