/*
 * Implements an interactive, zoomable editor for a list of control points that form a free
 * polyline or smoothed curve, a circle, or a rectangle. It draws them with thick triangle strokes
 * over an optional grid with ruler labels. Control points live in Curve.ControlPoints, and
 * UpdateSpline is the common path for changes: it clamps incoming points, rebuilds the drawn list
 * m_curvePoints and the straight-segment list m_curvePointsLinearMask through ComputePoints, and
 * raises OnSplineChanged. MouseDownEvent picks a tool from hotkeys and records the click.
 * MouseOverEvent drags anchors, grows selection rectangles, scales or rotates, and MouseUpEvent
 * raises the change event before ResetVariables clears the gesture state. Only the Concave and
 * Convex shapes allow inserting and deleting points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Text;
using MathHelper = SolbeTec.Core.Utils.MathHelper;
using System.Collections.ObjectModel;
using Core.CoreOS.Input;
using Size = SolbeTec.Core.Utils.point;
using System.Windows;
using SolbeTec.Graphics;
using Key = Core.CoreOS.Input.Key;
using Point = System.Drawing.Point;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor;

namespace SolbeTec.GUI.Gadgets.SplineEd
{
    /// <summary>
    /// Builds on PanArea, whose zoom, scrolling, layout and render events CommonInit subscribes to;
    /// all curve coordinates are kept in the pan area's child space unless the editor is built
    /// without child space.
    /// </summary>
    public class SplineEditor : PanArea
    {
        /// <summary>
        /// Raised at the start of RenderSplineEditor, before any curve geometry is added to the
        /// primitive builders.
        /// </summary>
        public delegate void PreRender();

        /// <summary>
        /// Decides how the control points are read. Concave and Convex are free point lists, and
        /// Convex also flags the shape as invalid when the points are not convex. Circle keeps two
        /// points: point 0 is the centre and point 1 stores the radius in its x. Rectangle keeps
        /// exactly four corners.
        /// </summary>
        public enum ShapeRestraint
        {
            Concave,
            Convex,
            Circle,
            Rectangle
        } ;

        /// <summary>
        /// Raised through ThrowOnChange after an edit has been applied to the curve.
        /// </summary>
        public delegate void SplineChanged();

        /// <summary>
        /// The current gesture mode. Default drags or inserts anchors. The three selection modes
        /// draw a rectangle that adds or removes anchors. Translate moves every point, and Scale
        /// and Rotate transform the whole curve. MouseDownEvent and KeyDownEvent set it from
        /// hotkeys; ResetVariables and KeyUpEvent return it to Default.
        /// </summary>
        public enum SplineTool
        {
            Default,
            Rotate,
            Scale,
            Selection,
            ContinuedSelection,
            Deselection,
            Translate,
        }

        /// <summary>
        /// Equals the control point index that GetPoint and UpdateCircleCurve treat as the radius
        /// point of a circle.
        /// </summary>
        public const int CIRCLE_RADIUS_POINT = 1;

        /// <summary>
        /// Looks a hotkey up by its registered name in KeyboardShortcutManager.
        /// </summary>
        private static Hotkey GetHotkey(string name)
        {
            return KeyboardShortcutManager.GetHotkeyByName(name);
        }

        /// <summary>
        /// Hotkey names checked with Hotkey.IsPressed in MouseDownEvent and KeyDownEvent to switch
        /// to the Translate, Rotate and Scale tools.
        /// </summary>
        private const string TranslateHotkey = "Translate Path";
        private const string RotateHotkey = "Rotate Path";
        private const string ScaleHotkey = "Scale Path";
        
        /// <summary>
        /// Bound used by GetSplineInBounds on both axes; for example, an incoming x of 2,500,000 is
        /// clamped to 1,000,000 and a y of -3,000,000 to -1,000,000.
        /// </summary>
        private const int MAX_COORDINATE = 1000000;

        /// <summary>
        /// The setter also caches half the height, which GetPointUnderCursor and RenderSplineEditor
        /// use to centre anchor boxes on their points; assign through the property so the two
        /// values stay in step.
        /// </summary>
        protected float ActualAnchorHeight
        {
            get { return this.m_actualAnchorHeight; }
            set
            {
                this.m_actualAnchorHeight = value;
                this.m_actualAnchorHeightHalf = value*0.5f;
            }
        }

        /// <summary>
        /// Same pairing as the height: the cached half-width must change together with the width.
        /// </summary>
        protected float ActualAnchorWidth
        {
            get { return this.m_actualAnchorWidth; }
            set
            {
                this.m_actualAnchorWidth = value;
                this.m_actualAnchorWidthHalf = value*0.5f;
            }
        }

        protected SplineTool Tool
        {
            get { return m_tool; }
            set
            {
                // A Rotate request is silently dropped unless the shape is Concave or Convex, so
                // the previous tool stays active and circles and rectangles can never enter
                // rotation.
                if (value == SplineTool.Rotate &&
                    (m_shape != ShapeRestraint.Concave && m_shape != ShapeRestraint.Convex))
                    return;
                m_tool = value;
            }
        }

        /// <summary>
        /// Controls the texture drawn for each anchor; while no texture is loaded,
        /// RenderSplineEditor draws no anchors at all.
        /// </summary>
        [CSS("anchor_texture", "the texture used for anchors", eCSSMode.Style)]
        public string AnchorTexturePath
        {
            set
            {
                // Compares against the raw string last assigned, so setting the same style value
                // again does no work.
                if (value == m_textureanchorpath)
                    return;
                
                if (!string.IsNullOrEmpty(value))
                {
                    var path = GUIStyle.ResolveGUIPath(value);
                    // Reloads only when the resolved file differs from the one already loaded, and
                    // disposes the old texture before loading the new one so only one texture is
                    // held.
                    if (this.m_textureAnchor == null || path != this.m_textureAnchor.GetActualTexture().ImageRef.filename)
                    {
                        if (this.m_textureAnchor != null)
                        {
                            this.m_textureAnchor.Dispose();
                            this.m_textureAnchor = null;
                        }
                        this.m_textureAnchor = TextureManager.Load(path);
                    }
                }
                else if (this.m_textureAnchor != null)
                {
                    this.m_textureAnchor.Dispose();
                    this.m_textureAnchor = null;
                }

                // Asks for a redraw and keeps the unresolved value for the comparison at the top
                // of the setter.
                this.RequireRender = true;
                this.m_textureanchorpath = value;
            }
            get { return this.m_textureanchorpath; }
        }

        /// <summary>
        /// This uses the preference "Line Colour" by default which is what you want for the most part.
        /// You would set this to avoid the preference (i.e. for room editor).
        /// </summary>
        public Colour LineColour
        {
            // Each colour getter reads the shared Preferences object at the time of the call, so
            // preference reloads show up immediately until an explicit colour is set; assigning
            // null returns the property to the preference value.
            get { return m_lineColour ?? Preferences.LineColour; }
            set { m_lineColour = value; }
        }
        /// <summary>
        /// This uses the preference "Line Selection Colour" by default which is what you want for the most part.
        /// You would set this to avoid the preference (i.e. for room editor).
        /// </summary>
        public Colour LineSelectedColour
        {
            get { return m_LineSelectedColour ?? Preferences.LineSelectedColour; }
            set { m_LineSelectedColour = value; }
        }

        /// <summary>
        /// This uses the preference "Line Error Colour" by default which is what you want for the most part.
        /// You would set this to avoid the preference (i.e. for room editor).
        /// </summary>
        public Colour LineErrorColour
        {
            get { return m_LineErrorColour ?? Preferences.LineErrorColour; }
            set { m_LineErrorColour = value; }
        }
        /// <summary>
        /// This uses the preference "Anchor Colour" by default which is what you want for the most part.
        /// You would set this to avoid the preference (i.e. for room editor).
        /// </summary>
        public Colour AnchorColour
        {
            get { return m_AnchorColour ?? Preferences.AnchorColour; }
            set { m_AnchorColour = value; }
        }
        /// <summary>
        /// This uses the preference "Anchor Error Colour" by default which is what you want for the most part.
        /// You would set this to avoid the preference (i.e. for room editor).
        /// </summary>
        public Colour AnchorErrorColour
        {
            get { return m_AnchorErrorColour ?? Preferences.AnchorErrorColour; }
            set { m_AnchorErrorColour = value; }
        }

        /// <summary>
        /// This uses the preference "Selected Anchor Colour" by default which is what you want for the most part.
        /// You would set this to avoid the preference (i.e. for room editor).
        /// </summary>
        public Colour SelectedAnchorColour
        {
            get { return m_SelectedAnchorColour ?? Preferences.SelectedAnchorColour; }
            set { m_SelectedAnchorColour = value; }
        }

        /// <summary>
        /// This uses the preference "Selected Anchor Erorr Colour" by default which is what you want for the most part.
        /// You would set this to avoid the preference (i.e. for room editor).
        /// </summary>
        public Colour SelectedAnchorErrorColour
        {
            get { return m_SelectedAnchorErrorColour ?? Preferences.SelectedAnchorErrorColour; }
            set { m_SelectedAnchorErrorColour = value; }
        }

        /// <summary>
        /// This uses the preference "Active Anchor Colour" by default which is what you want for the most part.
        /// You would set this to avoid the preference (i.e. for room editor).
        /// </summary>
        public Colour ActiveAnchorColour
        {
            get { return m_ActiveAnchorColour ?? Preferences.ActiveAnchorColour; }
            set { m_ActiveAnchorColour = value; }
        }

        /// <summary>
        /// This uses the preference "Active (Error) Anchor Colour" by default which is what you want for the most part.
        /// You would set this to avoid the preference (i.e. for room editor).
        /// </summary>
        public Colour ActiveErrorAnchorColour
        {
            get { return m_ActiveErrorAnchorColour ?? Preferences.ActiveErrorAnchorColour; }
            set { m_ActiveErrorAnchorColour = value; }
        }

        /// <summary>
        /// Whether or not the user can move any anchors aroound.
        /// </summary>
        public bool AllowTranslate { set; get; }

        /// <summary>
        /// Whether or not the user can scale the curve.
        /// </summary>
        public bool AllowScale { set; get; }

        /// <summary>
        /// Whether or not the user can rotate the curve
        /// </summary>
        public bool AllowRotate { set; get; }

        /// <summary>
        /// Whether or not the user can multi-select anchors aroound.
        /// </summary>
        public bool AllowMultiSelection { set; get; }

        /// <summary>
        /// Whether or not the user can remove, and add anchors.
        /// </summary>
        public bool AllowSelection
        {
            // Reads as true only when both the stored flag and AllowMultiSelection are set, so
            // clearing AllowMultiSelection also turns off range selection in MouseDownEvent and
            // KeyDownEvent.
            get { return this.m_allowSelection && this.AllowMultiSelection; }
            set { this.m_allowSelection = value; }
        }

        /// <summary>
        /// Whether or not to map the x axis to normalized coordinates
        /// </summary>
        public bool NormalizedXAxis { set; get; }

        /// <summary>
        /// Whether or not to insert a new point at this location if the cursor is over a segment
        /// </summary>
        public bool OnlyInsertIfOverSegment { set; get; }

        /// <summary>
        /// Whether this is used for an animation curve, which (for now) implies that the first and
        /// last control points of the curve represent the Y-values for x=0.0 and x=CurveLength.
        /// If AnimCurveRenderMode is true, the curve is rendered with vertical lines at these positions,
        /// ranging the whole height of the curve.
        /// One can also set manual Y-values for these two points
        /// </summary>
        public bool AnimCurveRenderMode { set; get; }

        /// <summary>
        /// AnimCurve Rendering: Instead of a horizontal line, use a vertical line to display the start-y value
        /// </summary>
        public bool AnimCurveUseStartY { set; get; }

        /// <summary>
        /// AnimCurve rendering: Instead of a horizontal line, use a vertical line to display the end-y value
        /// </summary>
        public bool AnimCurveUseEndY { set; get; }

        /// <summary>
        /// For animation curves: Override the default and use a custom value for any vertical line that is rendered at end-y
        /// </summary>
        public float AnimCurveEndY { set; get; }

        /// <summary>
        /// For animation curves: Override the default and use a custom value for any vertical line that is rendered at start-y
        /// </summary>
        public float AnimCurveStartY { set; get; }

        /// <summary>
        /// When set together with the CatmullRom curve type, ComputePoints temporarily duplicates
        /// the first and last control points for the curve computation and restores the original
        /// list afterwards.
        /// </summary>
        public bool HideCatmullRomAnchorPoints { set; get; }

        /// <summary>
        /// When set, MovePoints stops a dragged group from passing the x of the control point just
        /// below its lowest index or just above its highest index.
        /// </summary>
        public bool ClampToXNeighbors { set; get; }
        /// <summary>
        /// When set, x values are held inside ClampMinX..ClampMaxX by MovePoints, MoveAnchorPoint
        /// and GetSplineInBounds.
        /// </summary>
        public bool ApplyClampingToX { set; get; }

        public float ClampMinX
        {
            get
            {
                // With NormalizedXAxis the stored value is a fraction of the content width. For
                // example, a stored 0.25 with a content width of 800 gives 200. The width is
                // floored at 0.000001 so a zero-width layout does not zero out the scale factor.
                return NormalizedXAxis ?
                    m_clampMinX * System.Math.Max(0.000001f, this.RelativeContentRect.w) :
                    this.m_clampMinX;
            }
            set { this.m_clampMinX = value; }
        }

        public float ClampMaxX
        {
            get
            {
                // Scaled the same way as ClampMinX; for example, a stored 1.0 gives the full
                // content width as the upper limit.
                return NormalizedXAxis ?
                    m_clampMaxX * System.Math.Max(0.000001f, this.RelativeContentRect.w) :
                    this.m_clampMaxX;
            }
            set { this.m_clampMaxX = value; }
        }

        /// <summary>
        /// The level of smoothness. The higher the value, the smoother the curve.
        /// </summary>
        public int Smoothness { set; get; }

        public int CircleSmoothness
        {
            get { return m_circleSmoothness; }
            // Values below 4 are raised to 4 (a request for 2 gives 4); the value is passed to the
            // circle builder in UpdateCircleCurve.
            set { m_circleSmoothness = MathHelper.Clamp(value, 4, int.MaxValue); }
        }

        /// <summary>
        /// association to curve.
        /// </summary>
        public Curve Curve { get; private set; }

        /// <summary>
        /// Changing the type only updates Curve; m_curvePoints is not recomputed until the next
        /// UpdateSpline or anchor move. CommonInit creates Curve before the first assignment, which
        /// this setter relies on.
        /// </summary>
        public CurveType CurveType
        {
            get { return this.m_curveType; }
            set
            {
                m_curveType = value;
                this.Curve.SetType(value);
            }
        }

        public bool ShowInsertionMaskAlways { set; get; }

        public virtual bool ShowAnchorPoints { get { return true; } }

        /// <summary>
        /// MaxPoints is -1 after CommonInit, meaning no limit. Any value of 0 or more truncates
        /// incoming lists in GetSplineInBounds and blocks insertion in ToolDefault_ClickAction,
        /// which raises OnTryExceedPointsLimit instead.
        /// </summary>
        public bool HasMaxPointsLimit { get { return MaxPoints > -1; } }
        public int MaxPoints { set; get; }
        public WeakEventStruct<EmptyCallback> OnTryExceedPointsLimit = new WeakEventStruct<EmptyCallback>();

        #region GridStuff

        /// <summary>
        /// Stored in m_gridSettings, so a GridSettingsKey assignment can overwrite it with cached
        /// values.
        /// </summary>
        [CSS("snap_grid", "Whether or not to snap to grid by default.", eCSSMode.Style)]
        public bool SnapToGrid
        {
            get { return this.m_gridSettings.SnapToGrid; }
            set { this.m_gridSettings.SnapToGrid = value; }
        }

        /// <summary>
        /// A non-empty key loads cached values straight into m_gridSettings, replacing snapping,
        /// display, colour and spacing without running the GridY setter's side effects. Destroy
        /// writes the settings back under the same key.
        /// </summary>
        public string GridSettingsKey { get { return this.m_gridSettingsKey; }
            set
            {
                m_gridSettingsKey = value;
                if (string.IsNullOrEmpty(m_gridSettingsKey))
                    return;
                GridSettingsCache.LoadSettings(m_gridSettingsKey, this.m_gridSettings);
            }
        }

        public float AnchorPointPadding { set; get; }

        /// <summary>
        /// Null assignments are ignored, so the editor always keeps a usable font for ruler and
        /// label text.
        /// </summary>
        public FontTTF Font
        {
            set
            {
                if (value == null)
                    return;

                this.m_font = value;
                // The ruler height estimate is twice the DPI-scaled font size: size 12 at a
                // conversion of 1.5 gives 18, truncated to an integer and shifted left once to
                // give 36.
                m_estimatedRulerHeight = (int)(this.m_font.RequestedSize * DPIPixelToScreenConversion) << 1;
                // The vertical skip ratio is how many grid rows one ruler label occupies; 36 over
                // a GridY of 32 gives 1.125, used by ProcessRulers to space vertical labels.
                m_verticalSkipRatio = m_estimatedRulerHeight / this.GridY;
                this.DirtyLayout();
            }

            get { return this.m_font; }
        }

        /// <summary>
        /// Marks the layout dirty because LayoutUpdated computes grid bounds and ruler labels only
        /// as part of a layout pass.
        /// </summary>
        [CSS("show_rulers", "Whether or not to show the rulers.", eCSSMode.Style)]
        public bool ShowRulers
        {
            get { return this.m_showRulers; }
            set
            {
                this.m_showRulers = value;
                this.DirtyLayout();
            }
        }

        /// <summary>
        /// Also dirties the layout because LayoutUpdated skips computing grid bounds when both grid
        /// and rulers are hidden.
        /// </summary>
        [CSS("show_grid", "Whether or not to show the grid.", eCSSMode.Style)]
        public bool ShowGrid
        {
            get { return this.m_gridSettings.DisplayGrid; }
            set
            {
                this.m_gridSettings.DisplayGrid = value;
                this.DirtyLayout();
            }
        }

        [CSS("ruler_colour", "The colour of the rulers.", eCSSMode.Style)]
        public Colour RulerColour { set; get; }


        [CSS("grid_colour", "The colour of the grid.", eCSSMode.Style)] 
        public Colour GridColour
        {
            get { return m_gridSettings.GridColour; }
            set { m_gridSettings.GridColour = value; }
        }

        /// <summary>
        /// RenderGrid draws an axis's lines only when its spacing multiplied by zoom exceeds this;
        /// a GridX of 32 at zoom 0.1 gives 3.2, which does not exceed the default of 4, so the
        /// vertical lines are hidden.
        /// </summary>
        [CSS("min_visible_size", "The minimum actual grid size that still allows the grid to render.", eCSSMode.Style)]
        public int MinVisibleGridSize { set; get; }

        public int GridX
        {
            get { return this.m_gridSettings.XSpacing; }
            set
            {
                // Spacing changes move every grid line and ruler label, hence the layout refresh.
                this.m_gridSettings.XSpacing = value;
                this.DirtyLayout();
            }
        }

        public int GridY
        {
            get { return this.m_gridSettings.YSpacing; }
            set
            {
                this.m_gridSettings.YSpacing = value;
                // Keeps the vertical label skip ratio consistent with the new row spacing; a GridY
                // of 0 would divide by zero in floating point here.
                m_verticalSkipRatio = m_estimatedRulerHeight / this.GridY;
                this.DirtyLayout();
            }
        }

        #endregion

        #region Variables

        /// <summary>
        /// Uses child space and registers the render callbacks.
        /// </summary>
        public SplineEditor()
            : this(true, true)
        {
        }

        #endregion

        #region UserMethods

        public bool DisableEdit
        {
            get { return this.m_bDisableEdit; }
            set
            {
                // Mouse handling is switched off through the base gadget, and both key handlers
                // also check this flag, so a disabled editor ignores all edits.
                this.m_bDisableEdit = value;
                this.HandleMouseEvents = !this.m_bDisableEdit;
            }
        }

        /// <summary>
        /// UpdateSpline sets m_suppressUpdate while this event is being raised, so listeners that
        /// push points back through UpdateSpline during the callback are ignored.
        /// </summary>
        public WeakEventStruct<SplineChanged> OnSplineChanged = new WeakEventStruct<SplineChanged>();

        public WeakEventStruct<PreRender> OnPreRender = new WeakEventStruct<PreRender>();

        /// <summary>
        /// Receives m_addedPoint, telling the listener whether the cancelled gesture had inserted a
        /// new point.
        /// </summary>
        public WeakEventStruct<Action<bool>> OnEscape = new WeakEventStruct<Action<bool>>();

        /// <summary>
        /// The points actually drawn for the curve, produced by ComputePoints or the circle helper;
        /// they differ from the control points once smoothing is applied.
        /// </summary>
        protected IList<point> m_curvePoints = new List<point>();
        /// <summary>
        /// Index of the anchor under the cursor or being dragged, and index of the straight segment
        /// under the cursor; -1 means none. The segment index counts segments of
        /// m_curvePointsLinearMask.
        /// </summary>
        protected int m_activeAnchor = -1, m_highlightLineSegment = -1;

        private readonly SplineHelper m_helper = new SplineHelper();
        /// <summary>
        /// Control points joined by straight segments, with the animation-curve end points added
        /// when that mode is on; PointOverSegment hit-tests against it and it is drawn as the
        /// insertion mask.
        /// </summary>
        private IList<point> m_curvePointsLinearMask = new List<point>();

        /// <summary>
        /// Indices changed by the current selection-rectangle drag, so points that leave the
        /// rectangle during the same drag can be put back; both lists are cleared on each selecting
        /// mouse down.
        /// </summary>
        private readonly IList<int> m_tmpSelected = new List<int>();
        private readonly IList<int> m_tmpDeselected = new List<int>();

        /// <summary>
        /// Lower bound for the circle radius, which is stored in the x of control point 1, during
        /// dragging and scaling.
        /// </summary>
        public int CircleMinRadius = 1;

        public bool ShowDragDelta { set; get; } = true;

        /// <summary>
        /// Used only when allowing scaling and rotation
        /// </summary>
        private float m_startAngle = -1f;

        /// <summary>
        /// When true, mouse coordinates are converted into child space and the curve is drawn in
        /// the client render passes; otherwise plain render coordinates are used.
        /// </summary>
        private bool m_useChildSpace = true;

        /// <summary>
        /// Rebuilt by ProcessRulers on each layout update and drawn by RenderRulers in the
        /// post-render pass.
        /// </summary>
        private readonly IList<SplineEditorRulerLabel> m_rulerLabels = new List<SplineEditorRulerLabel>();
        private GridSettings m_gridSettings = new GridSettings();

        /// <summary>
        /// SelectedAnchors is readonly, so it is created here before CommonInit registers the
        /// handlers that use it.
        /// </summary>
        protected SplineEditor(bool _useChildSpace, bool _render = true)
        {
            this.SelectedAnchors = new ObservableCollection<int>();
            this.CommonInit(_useChildSpace, _render);
        }

        /// <summary>
        /// Drops all event listeners and saves the grid settings under the current key before the
        /// base class tears the gadget down.
        /// </summary>
        public override void Destroy()
        {
            OnSplineChanged.ClearListeners();
            OnPreRender.ClearListeners();

            GridSettingsCache.StoreSettings(m_gridSettingsKey,m_gridSettings);

            base.Destroy();
        }

        /// <summary>
        /// Setup order matters. Curve is created before the CurveType setter calls into it. m_zoom
        /// is set to 1 before RecalibrateAnchorSize divides by it. With child space, the grid is
        /// drawn in the client pass and the curve in the post-client pass on top of it. Without
        /// child space both are drawn in RenderEvent. Rulers and drag text are always drawn in
        /// post-render. When _render is false nothing is drawn, but input is still handled.
        /// </summary>
        private void CommonInit(bool _useChildSpace, bool _render)
        {
            AllowTranslate = true;
            AllowScale = true;
            AllowRotate = true;
            // AllowSelection is assigned before AllowMultiSelection, and its getter needs both to
            // be true.
            AllowSelection = true;
            AllowMultiSelection = true;

            OptimizeLayoutUpdate = false;
            this.StyleName = "spline_editor";

            //Set up context menu
            this.SetupContextMenu();

            m_useChildSpace = _useChildSpace;

            MaxPoints = -1;
            this.Curve = new Curve();
            this.Curve.ReuseComputeList = true;

            // Keeps m_zoom in step with the pan area and resizes anchors so they stay the same
            // size on screen.
            this.OnZoom.DoEveryTime(this.OnZoomEvent);

            if (_render)
            {
                if (_useChildSpace)
                {
                    this.OnClientRender.DoEveryTime(this.RenderEvent);
                    this.OnPostClientRender.DoEveryTime(this.PostClientRenderEvent);
                }
                else
                    this.OnRender.DoEveryTime(this.RenderEvent);
                this.OnPostRender.DoEveryTime(this.PostRenderEvent);
            }

            this.OnKeyDown.DoEveryTime(this.KeyDownEvent);
            this.OnKeyUp.DoEveryTime(this.KeyUpEvent);
            this.OnMouseDown.DoEveryTime(this.MouseDownEvent);
            this.OnMouseUp.DoEveryTime(this.MouseUpEvent);
            this.OnMouseOver.DoEveryTime(this.MouseOverEvent);
            this.OnMouseLeftDoubleClick.DoEveryTime(MouseDoubleClick);

            this.OnPostLayoutUpdate.DoEveryTime(this.LayoutUpdated);

            // Goes through the property, so the value passes the minimum-of-4 clamp.
            this.CircleSmoothness = 32;
            this.Smoothness = 1;
            this.m_zoom = 1f;

            this.Font = FontManager.GetFont(IDE.DefaultFont, IDE.DefaultFontSize,
                IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName, true);

            this.AnchorPointPadding = 2f;
            this.CurveType = CurveType.Linear;
            this.RecalibrateAnchorSize();
            ShowInsertionMaskAlways = true;
            ShowRulers = true;
            GridX = 32;
            GridY = 32;
            MinVisibleGridSize = 4;
            ShowGrid = true;
            GridColour = Colour.DarkGray;
            RulerColour = Colour.Gray;
            MinScale = 0.1f;
        }

        /// <summary>
        /// Builds a context menu with one Delete entry bound to DeleteSelected. The entry starts
        /// inactive, and SelectPoint, DeselectPoint and SetShape switch it on and off to match the
        /// selection and shape.
        /// </summary>
        protected virtual void SetupContextMenu()
        {
            m_contextMenu = new ContextMenu();
            m_deleteMenuEntry = m_contextMenu.AddLocalisedEntry("SplineEditor_DeletePoints", string.Empty, "Delete", () => this.DeleteSelected());
            this.AttachContextMenu(true);
            m_deleteMenuEntry.Active = false;
        }

        /// <summary>
        /// Attaching happens at once. Detaching is queued on WindowManager.OnPostInput to run once
        /// after the current input handling finishes. Nothing happens when no menu was built.
        /// </summary>
        private void AttachContextMenu(bool _attach)
        {
            if (m_contextMenu == null)
                return;

            if (_attach)
                m_contextMenu.AttachToGadget(this);
            else
                WindowManager.OnPostInput.DoOnce(() => m_contextMenu.DetachFromGadget(this));
        }

        /// <summary>
        /// Rounds _p to the nearest multiple of _snap, with exact halves rounded away from zero.
        /// With a spacing of 32: 50 gives (50-16+32)/32 = 2.06, truncated to 2, which is 64; 40
        /// gives 1.75, which is 32; -50 gives -64; 48 gives exactly 2, which is 64; 0 gives 0
        /// because its sign is 0.
        /// </summary>
        private int Snap(int _snap, float _p)
        {
            var sign = System.Math.Sign(_p);
            return _snap * (int)((_p - _snap * 0.5 * sign + sign * _snap) / _snap);
        }

        protected ContextMenu m_contextMenu;
        protected MenuEntry m_deleteMenuEntry;
        protected CurveType m_curveType;
        /// <summary>
        /// Anchor box size in child-space units, set by RecalibrateAnchorSize; the half values are
        /// kept in step by the property setters.
        /// </summary>
        protected float m_actualAnchorHeight, m_actualAnchorHeightHalf, m_actualAnchorWidth, m_actualAnchorWidthHalf;
        /// <summary>
        /// True while OnSplineChanged listeners run, making any nested UpdateSpline call return at
        /// once.
        /// </summary>
        private bool m_suppressUpdate;
        private int m_circleSmoothness;
        private SplineTool m_tool;
        /// <summary>
        /// Track whether a scale drag has crossed over the curve, which inverts the drag direction
        /// used for the scale factor on later moves.
        /// </summary>
        private bool m_scaleFlippedH, m_scaleFlippedV;
        private ShapeRestraint m_shape;
        private FontTTF m_font;
        private float m_zoom;
        /// <summary>
        /// Set when a click inserted a new point, so MouseUpEvent clears the whole selection when
        /// the button is released.
        /// </summary>
        private bool m_forceDeselect;
        /// <summary>
        /// Reported to OnEscape so a cancelled gesture can tell whether it had added a point.
        /// </summary>
        private bool m_addedPoint;
        /// <summary>
        /// True while a mouse gesture is in progress; only then does MouseOverEvent dispatch to the
        /// current tool instead of hover tracking.
        /// </summary>
        private bool m_useTool;
        /// <summary>
        /// Set on a left mouse down with the Scale or Rotate tool; cleared when the R or S key is
        /// released or on reset.
        /// </summary>
        private bool m_toolScale;
        private bool m_toolRotate;
        /// <summary>
        /// Selection rectangle in child space, null when no range selection is active;
        /// RenderSplineEditor draws it as a translucent quad.
        /// </summary>
        private rect m_selectionRect;
        /// <summary>
        /// BeginTranslate shifts the click, current and previous points by m_initialMoveDelta, so
        /// the three stay in one shared frame while dragging.
        /// </summary>
        private ipoint m_mouseClickPointInChild;
        /// <summary>
        /// Mouse position in the gadget's own coordinates, used to place the drag coordinate text
        /// in PostRenderEvent.
        /// </summary>
        private ipoint m_mousePoint;
        private ipoint m_mousePointInChild;
        private ipoint m_mousePreviousPointInChild;
        /// <summary>
        /// Set from the button that started the gesture; a right-click gesture never raises the
        /// change event on mouse up.
        /// </summary>
        private bool m_wasRightClick;
        /// <summary>
        /// Set by BeginTranslate; enables the drag coordinate text and lets a moved mouse up raise
        /// OnSplineChanged.
        /// </summary>
        private bool m_moveAnchors;
        private ipoint m_anchorPointBeforeMove;
        /// <summary>
        /// Difference between the dragged reference point and the click position, computed once per
        /// drag in BeginTranslate.
        /// </summary>
        private ipoint m_initialMoveDelta;
        /// <summary>
        /// When set, the insertion mask is drawn even if ShowInsertionMaskAlways is off.
        /// </summary>
        private bool m_toggleInsertionMask;
        private TextureRef m_textureAnchor;
        private string m_textureanchorpath;
        /// <summary>
        /// Edges of the visible area in child space, computed in LayoutUpdated and reused by
        /// RenderEvent and RenderRulers.
        /// </summary>
        private float m_gridLeft, m_gridTop, m_gridRight, m_gridBottom, m_estimatedRulerHeight;
        /// <summary>
        /// Space kept free for ruler labels along the left and top edges; grid lines start after
        /// it.
        /// </summary>
        private int m_rulerSpaceX, m_rulerSpaceY;
        private float m_verticalSkipRatio;
        
        private Colour m_lineColour;
        private Colour m_LineSelectedColour;
        private Colour m_LineErrorColour;
        private Colour m_AnchorColour;
        private Colour m_AnchorErrorColour;
        private Colour m_SelectedAnchorColour;
        private Colour m_SelectedAnchorErrorColour;
        private Colour m_ActiveAnchorColour;
        private Colour m_ActiveErrorAnchorColour;

        /// <summary>
        /// Used if user selects multiple control points when translating
        /// </summary>
        public readonly ObservableCollection<int> SelectedAnchors;

        /// <summary>
        /// True for a Convex shape whose control points fail the convexity test; it switches the
        /// line and anchor colours to their error variants.
        /// </summary>
        private bool m_splineInvalid;
        private bool m_showRulers;
        /// <summary>
        /// Set when a Select Multiple click lands on an anchor that was already selected, so a
        /// release without movement deselects it.
        /// </summary>
        private bool m_canDeselect;
        /// <summary>
        /// Curve bounds captured when scaling starts, then refreshed after each scale step.
        /// </summary>
        private rect m_curveArea;
        /// <summary>
        /// Rotation centre fixed for the whole gesture, and the side of the curve centre that a
        /// scale drag started on.
        /// </summary>
        private point m_curveCenter, m_scaleSign;

        private bool m_allowSelection;

        /// <summary>
        /// These defaults make clamping a no-op until limits are set.
        /// </summary>
        private float m_clampMinX = -float.MaxValue;
        private float m_clampMaxX = float.MaxValue;

        private string m_gridSettingsKey;

        private bool m_bDisableEdit;
        /// <summary>
        /// Set when the R or S key is released, forcing the next mouse up to raise OnSplineChanged.
        /// </summary>
        private bool m_bThrowChangeOnMouseUp;

        /// <summary>
        /// Loaded on first access to Preferences and shared by every editor instance.
        /// </summary>
        private static SplineEditorPreferences m_prefs;

        #endregion

        #region StaticMethods

        /// <summary>
        /// Returns null for an out-of-range index, which MovePoints relies on to detect that a
        /// group has no neighbour on one side. In Circle mode, point 1 stores the radius in x, so
        /// it is converted to an absolute position: a centre of (100,50) with a stored x of 20
        /// gives (120,50).
        /// </summary>
        protected point GetPoint(int _index)
        {
            if (_index < 0 || _index >= this.Curve.ControlPoints.Count)
                return null;

            var point = this.Curve.ControlPoints[_index];
            if (m_shape == ShapeRestraint.Circle && _index == 1)
                point = new point(point.x + this.Curve.ControlPoints[0].x, this.Curve.ControlPoints[0].y);

            return point;
        }

        /// <summary>
        /// Replaces the curve with _points according to the current shape, recomputes the drawn
        /// points, and optionally raises the change event. Calls made while listeners are running,
        /// and null lists, are ignored.
        /// </summary>
        public void UpdateSpline(List<point> _points, bool _throwEvent)
        {
            if (m_suppressUpdate || _points == null)
                return;

            // Selected indices that would be past the end of the new list are deselected first, so
            // the selection never points beyond the curve.
            if (this.SelectedAnchors.Count > 0)
            {
                foreach (var i in this.SelectedAnchors.ToList())
                {
                    if (i >= _points.Count)
                        this.DeselectPoint(i);
                }
            }

            // GetSplineInBounds returns a new list. This matters because callers often pass
            // Curve.ControlPoints itself, and the cases below clear the curve before adding the
            // points back.
            _points = this.GetSplineInBounds(_points);

            m_splineInvalid = false;
            switch (m_shape)
            {
                case ShapeRestraint.Concave:
                    this.Curve.Clear();
                    if (_points.Any())
                    {
                        this.Curve.AddPoints(_points);
                        m_curvePoints = this.ComputePoints(this.Smoothness);
                    }
                    else
                    {
                        m_curvePoints.Clear();
                        m_curvePointsLinearMask.Clear();
                    }
                    break;
                case ShapeRestraint.Convex:
                    this.Curve.Clear();
                    if (_points.Any())
                    {
                        this.Curve.AddPoints(_points);
                        m_curvePoints = this.ComputePoints(this.Smoothness);
                        // Only Convex shapes are checked; the result drives the error colours and
                        // the message drawn in PostRenderEvent.
                        m_splineInvalid = this.IsSplineConcave();
                    }
                    else
                    {
                        m_curvePoints.Clear();
                        m_curvePointsLinearMask.Clear();
                    }
                    break;
                case ShapeRestraint.Circle:
                    // With fewer than two points, the call to SetShape returns at once because the
                    // shape is already Circle, so the curve stays as it was and no event is
                    // raised.
                    if (_points.Count < 2)
                    {
                        this.SetShape(ShapeRestraint.Circle);
                        return;
                    }
                    this.Curve.Clear();
                    // Extra points are dropped, keeping the centre and radius points, and the
                    // event is forced so listeners see the shortened list.
                    if (_points.Count > 2)
                    {
                        _points = _points.Take(2).ToList();
                        _throwEvent = true;
                    }

                    this.Curve.AddPoints(_points);
                    this.UpdateCircleCurve();
                    break;
                case ShapeRestraint.Rectangle:
                    // Any count other than four leaves the rectangle unchanged in the same way as
                    // the circle case.
                    if (_points.Count != 4)
                    {
                        this.SetShape(ShapeRestraint.Rectangle);
                        return;
                    }
                    this.Curve.Clear();
                    this.Curve.AddPoints(_points);
                    // Rectangles are computed with a single iteration whatever Smoothness is set
                    // to.
                    m_curvePoints = this.ComputePoints(1);
                    break;
            }

            if (_throwEvent)
            {
                m_suppressUpdate = true;
                this.ThrowOnChange();
                m_suppressUpdate = false;
            }
            this.RequireRender = true;
            // An active anchor past the new end means points were removed under an ongoing
            // gesture, so the whole gesture state is dropped.
            if (m_activeAnchor >= this.Curve.ControlPoints.Count)
                ResetVariables();
        }

        /// <summary>
        /// Divides each x by the content width and leaves y unchanged; with a width of 400, a point
        /// at (100,30) becomes (0.25,30). The width is floored at 0.000001 to avoid dividing by
        /// zero.
        /// </summary>
        public List<point> GetNormalizedXControlPoints(rect _area = null)
        {
            var contentRect = _area ?? this.RelativeContentRect;
            var contentWidth = System.Math.Max(0.000001f, contentRect.w);
            return this.Curve.ControlPoints.Select(_p => new point(_p.x/contentWidth,_p.y)).ToList();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Does nothing when the shape is unchanged. Circle and Rectangle call _defineSpline, which
        /// must then be supplied, to get their starting points, and they detach the context menu
        /// because they cannot delete points. Concave and Convex start from an empty list, so
        /// switching to them clears the curve through UpdateSpline, which also raises the change
        /// event.
        /// </summary>
        public void SetShape(ShapeRestraint _shape, Func<List<point>> _defineSpline = null)
        {
            if (m_shape == _shape)
                return;

            m_shape = _shape;

            var points = new List<point>();

            switch (_shape)
            {
                case ShapeRestraint.Concave:
                case ShapeRestraint.Convex:
                    this.AttachContextMenu(true);
                    break;
                case ShapeRestraint.Circle:
                    this.AttachContextMenu(false);
                    points = _defineSpline();
                    break;
                case ShapeRestraint.Rectangle:
                    this.AttachContextMenu(false);
                    points = _defineSpline();
                    break;
            }
            // Delete is offered only when something is selected and the new shape allows deletion.
            if (m_deleteMenuEntry != null)
                m_deleteMenuEntry.Active =
                    this.SelectedAnchors.Any() &&
                    (m_shape == ShapeRestraint.Convex ||
                    m_shape == ShapeRestraint.Concave);

            this.UpdateSpline(points, true);
        }

        /// <summary>
        /// Call to pan this editor to the spline.
        /// </summary>
        public void PanToSpline()
        {
            // Does nothing when no curve points have been computed yet.
            if (this.Curve == null || m_curvePoints == null || !m_curvePoints.Any())
                return;
            this.ScrollToPoint(this.Curve.Centre());
        }

        /// <summary>
        /// Ignores invalid indices, scrolls so the anchor is centred in the client view, and adds
        /// it to the selection without clearing other selected anchors.
        /// </summary>
        public void ScrollToAnchor(int _index)
        {
            if (_index < 0 || _index >= this.Curve.ControlPoints.Count)
                return;

            var point = this.GetPoint(_index);
            var display = this.ClientRenderRect.Centre();
            // The scroll target is the anchor coordinate minus the client centre converted by
            // ClipScale; an anchor x of 500 with a centre x of 200 at scale 2 scrolls to 400.
            this.Scroll(eGUIDirection.Horizontal, point.x - display.x / this.m_layout.ClipScale);
            this.Scroll(eGUIDirection.Vertical, point.y - display.y / this.m_layout.ClipScale);
            SelectPoint(_index);
        }

        public void ScrollToPoint(point _point)
        {
            var display = this.ClientRenderRect.Centre();
            this.Scroll(eGUIDirection.Horizontal, _point.x - display.x / this.m_layout.ClipScale);
            this.Scroll(eGUIDirection.Vertical, _point.y - display.y / this.m_layout.ClipScale);
        }

        /// <summary>
        /// Resets the zoom
        /// </summary>
        public void ResetZoom()
        {
            if (m_curvePoints == null || !m_curvePoints.Any())
            {
                ZoomReset();
                return;
            }

            var curveArea = this.GetCurveArea();
            var viewWidth = (this.ClientRenderRect.w - 100) / curveArea.w;
            var viewHeight = (this.ClientRenderRect.h - 100) / curveArea.h;
            PanAreaZoom(PanDestination.MiddleCenter, this.Curve.Centre().x, this.Curve.Centre().y,
                System.Math.Min(DPIPixelToScreenConversion, System.Math.Min(viewHeight, viewWidth))
                - this.m_layout.ClipScale, true);
        }

        /// <summary>
        /// Selects the specified point.
        /// </summary>
        /// <param name="_point">_point.</param>
        public void SelectPoint(int _point)
        {
            if (this.SelectedAnchors.Contains(_point))
                return;

            this.SelectedAnchors.Add(_point);
            this.RequireRender = true;
            if (m_deleteMenuEntry != null)
                m_deleteMenuEntry.Active = m_shape == ShapeRestraint.Convex || m_shape == ShapeRestraint.Concave;
        }

        /// <summary>
        /// Deselects the specified point.
        /// </summary>
        /// <param name="_point">_point.</param>
        public void DeselectPoint(int _point)
        {
            this.SelectedAnchors.Remove(_point);
            this.RequireRender = true;
            if (m_deleteMenuEntry != null)
                m_deleteMenuEntry.Active = false;
        }

        /// <summary>
        /// Works on a copy of the selection so DeselectPoint can remove items while the loop runs;
        /// indices in _except stay selected.
        /// </summary>
        public void DeselectSelected(params int[] _except)
        {
            foreach (var point in this.SelectedAnchors.ToArray().Except(_except))
            {
                DeselectPoint(point);
            }
        }

        /// <summary>
        /// Reverse, Mirror and Flip each change the curve in place and then run UpdateSpline on its
        /// own control points, so clamping, recomputation and the change event all follow.
        /// </summary>
        public void Reverse()
        {
            if (this.Curve == null || m_curvePoints == null || !m_curvePoints.Any())
                return;
            this.Curve.Reverse();
            this.UpdateSpline(this.Curve.ControlPoints, true);
        }

        /// <summary>
        /// Deletes selected points. Returns indices for registered
        /// </summary>
        public int DeleteSelected()
        {
            if ((DesktopManager.MouseButtons & eMouseButtons.Left) != 0 && Tool != SplineTool.Default)
                return -1;

            if (!this.SelectedAnchors.Any())
                return -1;

            // Deleting from the highest index down keeps the remaining indices valid: with {1,3}
            // selected, index 3 is removed before 1, and the list's last element, 1, is returned.
            var sortedDesc = this.SelectedAnchors.OrderByDescending(_index => _index).ToList();
            var lastIndex = sortedDesc.Last();
            DeletePoints(sortedDesc);
            return lastIndex;
        }

        public void Mirror()
        {
            if (this.Curve == null || m_curvePoints == null || !m_curvePoints.Any())
                return;
            this.Curve.Mirror();
            this.UpdateSpline(this.Curve.ControlPoints, true);
        }

        public void Flip()
        {
            if (this.Curve == null || m_curvePoints == null || !m_curvePoints.Any())
                return;
            this.Curve.Flip();
            this.UpdateSpline(this.Curve.ControlPoints, true);
        }

        /// <summary>
        /// A zero shift on both axes returns early without raising an event; otherwise every
        /// control point is moved in place and the change goes through UpdateSpline.
        /// </summary>
        public void ShiftPath(int _horizontal, int _vertical)
        {
            if (_horizontal == 0 && _vertical == 0)
                return;

            foreach (var anchor in this.Curve.ControlPoints)
            {
                anchor.x += _horizontal;
                anchor.y += _vertical;
            }

            this.UpdateSpline(this.Curve.ControlPoints, true);
        }

        /// <summary>
        /// Called on every mouse move while the rectangle grows or shrinks. Anchors that were
        /// already selected before this drag are skipped. Anchors selected during this drag are
        /// recorded in m_tmpSelected and deselected again if the rectangle no longer covers them.
        /// For example, if anchor 2 enters the rectangle and then leaves it, it ends up unselected.
        /// </summary>
        public void SelectWithinRectangle(rect _rect)
        {
            for (var i = 0; i < this.Curve.ControlPoints.Count; i++)
            {
                var selectingThisPass = m_tmpSelected.Contains(i);
                if (this.SelectedAnchors.Contains(i) && !selectingThisPass)
                    continue;
                var point = this.GetPoint(i);

                if (_rect.Contains(new point(point)))
                {
                    if (!selectingThisPass)
                    {
                        SelectPoint(i);
                        m_tmpSelected.Add(i);
                    }
                }
                else if (selectingThisPass)
                {
                    DeselectPoint(i);
                    m_tmpSelected.Remove(i);
                }
            }
        }

        /// <summary>
        /// Mirrors SelectWithinRectangle: only anchors that are currently selected, or that were
        /// deselected during this drag, are tested, and those that leave the rectangle are selected
        /// again.
        /// </summary>
        public void DeselectWithinRectangle(rect _rect)
        {
            for (var i = 0; i < this.Curve.ControlPoints.Count; i++)
            {
                var deselectingThisPass = m_tmpDeselected.Contains(i);
                if (!(this.SelectedAnchors.Contains(i) || deselectingThisPass))
                    continue;
                var point = this.Curve.ControlPoints[i];
                if (_rect.Contains(new point(point)))
                {
                    if (!deselectingThisPass)
                    {
                        DeselectPoint(i);
                        m_tmpDeselected.Add(i);
                    }
                }
                else if (deselectingThisPass)
                {
                    SelectPoint(i);
                    m_tmpDeselected.Remove(i);
                }
            }
        }

        /// <summary>
        /// Moves the given anchors by the offset of the latest mouse move, optionally snapped to
        /// the grid and clamped on x. An empty list does nothing.
        /// </summary>
        public void MovePoints(IList<int> _points)
        {
            if (!_points.Any())
                return;

            // MouseOverEvent stores the raw cursor each move, so the same shift BeginTranslate
            // applied to the click and previous points is applied here to keep all three in one
            // frame.
            m_mousePointInChild -= m_initialMoveDelta;
            point snapOffset;
            if (!this.SnapToGrid)
                snapOffset = m_mousePointInChild - m_mousePreviousPointInChild;
            else
            {
                // If only one point, we want to base snapping off current point
                if (_points.Count == 1)
                    snapOffset = m_mousePointInChild - this.GetPoint(_points[0]) + m_initialMoveDelta * 2;
                else
                    // Otherwise, we want to base snapping off click point
                    snapOffset = m_mousePointInChild - m_mouseClickPointInChild;
                // Set horizontal check
                if (System.Math.Abs(snapOffset.x) >= GridX)
                {
                    // Set the base of snapping to this location
                    m_mouseClickPointInChild = new ipoint(m_mousePointInChild.x, m_mouseClickPointInChild.y);
                    // Offsets are truncated to whole grid steps and smaller ones give no movement;
                    // with GridX 32, an offset of 70 moves 64 and an offset of 20 moves nothing
                    // until the cursor travels a full step from the base point.
                    snapOffset.x = (float) (GridX*(int) (snapOffset.x/GridX));
                }
                else
                {
                    snapOffset.x = 0;
                }
                // Set vertical check
                if (System.Math.Abs(snapOffset.y) >= GridY)
                {
                    // Set the base of snapping to this location
                    m_mouseClickPointInChild = new ipoint(m_mouseClickPointInChild.x, m_mousePointInChild.y);
                    snapOffset.y = GridY*(int) (snapOffset.y/GridY);
                }
                else
                {
                    snapOffset.y = 0;
                }
            }

            // The group's x range is stored in a rect built from its edges. With ClampMinX 0, a
            // group whose left edge is 10 and an offset of -30, the offset is cut to -10 so the
            // left edge lands on 0.
            rect groupBounds = null;
            if (this.ApplyClampingToX)
            {
                groupBounds = new rect(_points.Min(_p => this.GetPoint(_p).x), 0, _points.Max(_p => GetPoint(_p).x), 0, false);
                if (groupBounds.left + snapOffset.x < this.ClampMinX)
                    snapOffset.x = this.ClampMinX - groupBounds.left;
                if (groupBounds.right + snapOffset.x > this.ClampMaxX)
                    snapOffset.x = this.ClampMaxX - groupBounds.right;
            }
            if (this.ClampToXNeighbors)
            {
                if (groupBounds == null)
                {
                    groupBounds = new rect(_points.Min(_p => this.GetPoint(_p).x), 0, _points.Max(_p => GetPoint(_p).x), 0, false);
                }
                // The neighbours are the control points just outside the lowest and highest
                // indices; at either end of the curve GetPoint returns null and that side is not
                // constrained.
                var prevPoint = this.GetPoint(_points.Min() - 1);
                var nextPoint = this.GetPoint(_points.Max() + 1);
                if (prevPoint != null && groupBounds.left + snapOffset.x < prevPoint.x)
                    snapOffset.x = prevPoint.x - groupBounds.left;
                if (nextPoint != null && groupBounds.right + snapOffset.x > nextPoint.x)
                    snapOffset.x = nextPoint.x - groupBounds.right;
            }
            

            if (snapOffset.x != 0 || snapOffset.y != 0)
            {
                // Free shapes, or a drag that includes every point, move each anchor by the same
                // offset; per-anchor snapping is skipped for groups because the offset is already
                // whole grid steps. Other cases, such as a single circle or rectangle handle, move
                // only the active anchor and let MoveAnchorPoint adjust the other points.
                if (m_shape != ShapeRestraint.Circle &&
                    (m_shape == ShapeRestraint.Concave || m_shape == ShapeRestraint.Convex || _points.Count == this.Curve.ControlPoints.Count))
                {
                    foreach (var point in _points)
                        this.MoveAnchorPoint(point, this.GetPoint(point) + snapOffset, _points.Count > 1);
                }
                else
                {
                    this.MoveAnchorPoint(m_activeAnchor, this.GetPoint(m_activeAnchor) + snapOffset);
                }
                // Anchor moves on a circle change only the control points, so the drawn outline is
                // rebuilt here.
                if (m_shape == ShapeRestraint.Circle)
                    UpdateCircleCurve();
            }
            this.RequireRender = true;
        }

        /// <summary>
        /// Moves one control point, keeping each shape's rules. Moves smaller than 0.001 on both
        /// axes are ignored. Free shapes, the Translate tool and all-selected drags set the point
        /// directly, snapped and x-clamped when enabled. Circles and rectangles adjust their
        /// partner points.
        /// </summary>
        private void MoveAnchorPoint(int _anchorPoint, point _newPoint, bool _ignoreSnap = false)
        {
            if (_anchorPoint == -1 || _anchorPoint > this.Curve.ControlPoints.Count || _newPoint == null)
                return;

            var oldPosition = this.GetPoint(_anchorPoint);

            // Calculate distance to snap
            var distX = _newPoint.x - oldPosition.x;
            var distY = _newPoint.y - oldPosition.y;

            if (System.Math.Abs(distX) < 0.001 && System.Math.Abs(distY) < 0.001)
                return;

            if (this.SnapToGrid && !_ignoreSnap)
            {
                if (m_shape == ShapeRestraint.Concave || m_shape == ShapeRestraint.Convex ||
                    this.Tool == SplineTool.Translate || this.SelectedAnchors.Count == this.Curve.ControlPoints.Count)
                {
                    // Snapping uses absolute grid positions here, so the anchor lands on the grid
                    // regardless of where it started.
                    this.Curve.ControlPoints[_anchorPoint].x = Snap(GridX, _newPoint.x);
                    this.Curve.ControlPoints[_anchorPoint].y = Snap(GridY, _newPoint.y);
                    m_curvePoints = this.ComputePoints(Smoothness);
                }
                else
                {
                    switch (m_shape)
                    {
                        case ShapeRestraint.Circle:
                            if (_anchorPoint == 1)
                            {
                                // The radius point stores the radius in its x, so the change in
                                // absolute x is added to it; a radius below CircleMinRadius is
                                // raised to the minimum and the method returns early.
                                this.Curve.ControlPoints[_anchorPoint].x += Snap(GridX, _newPoint.x) - oldPosition.x;
                                if (this.Curve.ControlPoints[_anchorPoint].x < CircleMinRadius)
                                {
                                    this.Curve.ControlPoints[_anchorPoint].x = CircleMinRadius;
                                    return;
                                }
                            }
                            else
                            {
                                var snapX = Snap(GridX, _newPoint.x);
                                var snapY = Snap(GridY, _newPoint.y);
                                // Moving the centre keeps both y values level, and when clamping
                                // is on it keeps the circle's leading edge inside the limits. For
                                // example, with radius 20 moving right, a snapped x of 190 and
                                // ClampMaxX 200, the edge 210 clamps to 200 and the centre becomes
                                // 180.
                                this.Curve.ControlPoints[0].x = (this.ApplyClampingToX? MathHelper.Clamp(snapX + this.Curve.ControlPoints[1].x * System.Math.Sign(distX),
                                    this.ClampMinX, this.ClampMaxX) - this.Curve.ControlPoints[1].x * System.Math.Sign(distX) : snapX);
                                this.Curve.ControlPoints[0].y = snapY;
                                this.Curve.ControlPoints[1].y = snapY;
                            }
                            break;
                        case ShapeRestraint.Rectangle:
                            this.MoveRectangularSplineAnchor(_anchorPoint, _newPoint, true);
                            break;
                    }
                }
            }
            else
            {
                if (m_shape == ShapeRestraint.Concave || m_shape == ShapeRestraint.Convex ||
                    this.Tool == SplineTool.Translate || this.SelectedAnchors.Count == this.Curve.ControlPoints.Count)
                {
                    this.Curve.ControlPoints[_anchorPoint].x = this.ApplyClampingToX ? MathHelper.Clamp(_newPoint.x, this.ClampMinX, this.ClampMaxX) : _newPoint.x;
                    this.Curve.ControlPoints[_anchorPoint].y = _newPoint.y;
                    m_curvePoints = this.ComputePoints(Smoothness);
                }
                else
                {
                    switch (m_shape)
                    {
                        case ShapeRestraint.Circle:
                            if (_anchorPoint == 1)
                            {
                                this.Curve.ControlPoints[_anchorPoint].x += distX;
                                if (this.Curve.ControlPoints[_anchorPoint].x < CircleMinRadius)
                                {
                                    this.Curve.ControlPoints[_anchorPoint].x = CircleMinRadius;
                                    return;
                                }
                            }
                            else
                            {
                                // Unsnapped centre moves follow the same rule: the radius point's
                                // y follows the centre, and x is clamped by the edge that leads in
                                // the direction of movement.
                                this.Curve.ControlPoints[1].y = _newPoint.y;
                                this.Curve.ControlPoints[0].x =   (this.ApplyClampingToX? MathHelper.Clamp(_newPoint.x + this.Curve.ControlPoints[1].x * System.Math.Sign(distX),
                                    this.ClampMinX, this.ClampMaxX) - this.Curve.ControlPoints[1].x * System.Math.Sign(distX) : _newPoint.x);
                                this.Curve.ControlPoints[0].y = _newPoint.y;
                            }
                            break;
                        case ShapeRestraint.Rectangle:
                            this.MoveRectangularSplineAnchor(_anchorPoint, _newPoint, false);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the lowest index whose hit box contains the point, or -1 when none does. The box
        /// is the anchor size plus AnchorPointPadding on every side; an 8-unit anchor with padding
        /// 2 gives a 12-unit box centred on the point. Anchor sizes follow zoom, so hit boxes keep
        /// the same size on screen.
        /// </summary>
        protected int GetPointUnderCursor(point _point)
        {
            for (var i = 0; i < this.Curve.ControlPoints.Count; i++)
            {
                var point = this.GetPoint(i);
                var rect = new rect(point.x - m_actualAnchorWidthHalf - this.AnchorPointPadding,
                    point.y - m_actualAnchorHeightHalf - this.AnchorPointPadding,
                    this.ActualAnchorWidth + this.AnchorPointPadding * 2, this.ActualAnchorHeight + AnchorPointPadding * 2, true);

                if (rect.Contains(_point))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Only Concave and Convex shapes lose points. Indices must arrive highest first so each
        /// removal leaves the later ones valid, and out-of-range indices are skipped. A single
        /// UpdateSpline at the end recomputes the curve and raises the change event.
        /// </summary>
        private void DeletePoints(IEnumerable<int> _indices)
        {
            if (m_shape != ShapeRestraint.Concave && m_shape != ShapeRestraint.Convex)
                return;

            foreach (var i in _indices.ToArray())
            {
                if (i < 0 || i >= this.Curve.ControlPoints.Count)
                    continue;

                this.DeselectPoint(i);
                this.Curve.ControlPoints.RemoveAt(i);
            }

            this.UpdateSpline(this.Curve.ControlPoints, true);
        }

        /// <summary>
        /// Keeps the points within the coordinate limits and the point count limit.
        /// </summary>
        private List<point> GetSplineInBounds(IList<point> _points)
        {
            var result = new List<point>();
            for (var i = 0; i < _points.Count; i++)
            {
                if (this.HasMaxPointsLimit && i == this.MaxPoints)
                    break;

                var point = _points[i];
                if (point.x < -MAX_COORDINATE || point.x > MAX_COORDINATE)
                    point.x = MathHelper.Clamp(point.x, -MAX_COORDINATE, MAX_COORDINATE);
                if (point.y < -MAX_COORDINATE || point.y > MAX_COORDINATE)
                    point.y = MathHelper.Clamp(point.y, -MAX_COORDINATE, MAX_COORDINATE);
                if (this.ApplyClampingToX)
                    point.x = MathHelper.Clamp(point.x, this.ClampMinX, this.ClampMaxX);

                result.Add(point);
            }
            return result;
        }

        /// <summary>
        /// Renders the spline
        /// </summary>
        /// <param name="_contentArea">Viewable area of PanArea</param>
        /// <param name="_prim">The primitive to add the drawing process to</param>
        protected void RenderSplineEditor(rect _contentArea, PrimitiveBuilder<VertexFormatXYC> _prim = null)
        {
            if (this.OnPreRender.HasListeners)
                this.OnPreRender.Throw();

            var renderer = _prim ?? new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, m_curvePoints.Count, "PathEditor:PathLines");
            var thickLine = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, m_curvePoints.Count, "PathEditor:PathLines");

            // A hovered or dragged anchor takes priority over any segment highlight.
            if (m_activeAnchor != -1 && this.ShowAnchorPoints)
                m_highlightLineSegment = -1;

            // The insertion mask is drawn before the curve so the curve appears on top of it; only
            // free shapes show it.
            if ((this.m_shape == ShapeRestraint.Concave || this.m_shape == ShapeRestraint.Convex) &&
                (this.ShowInsertionMaskAlways || m_toggleInsertionMask))
            {
                if (m_curveType == CurveType.Linear)
                {
                    this.RenderLine(m_curvePointsLinearMask, Preferences.MaskColour, this.LineSelectedColour, thickLine);
                }
                else
                {
                    this.RenderSpline(m_curvePointsLinearMask, Preferences.MaskColour, this.LineSelectedColour, thickLine);
                }
            }

            // For a circle, a thin line from the centre to the absolute radius point shows the
            // radius.
            if (this.m_shape == ShapeRestraint.Circle)
            {
                var pt1 = this.GetPoint(0);
                var pt2 = this.GetPoint(1);
                renderer.AddXYC(pt1.x, pt1.y, this.LineColour);
                renderer.AddXYC(pt2.x, pt2.y, this.LineColour);
            }

            if (m_curvePoints.Count > 0)
            {
                var colour = m_splineInvalid
                    ? this.LineErrorColour
                    : this.LineColour;

                if (m_curveType == CurveType.Linear)
                {
                    this.RenderLine(m_curvePoints, colour, this.LineSelectedColour,thickLine);
                }
                else
                {
                    this.RenderSpline(m_curvePoints, colour, this.LineSelectedColour, thickLine);
                }

                var highlight = m_highlightLineSegment;
                if (this.AnimCurveRenderMode)
                {
                    this.RenderAnimationCurveSegments(_contentArea, colour, renderer, ref highlight);
                }

                // Falls back to the control points when no mask exists, and the highlighted index
                // must leave room for the segment's end point.
                var linear = (m_curvePointsLinearMask.Count != 0 ? m_curvePointsLinearMask : this.Curve.ControlPoints);
                if (m_curveType == CurveType.Linear && this.ShowInsertionMaskAlways && highlight >= 0 && highlight < linear.Count - 1)
                {
                    //Draw selection line
                    renderer.AddXYC(linear[highlight].x, linear[highlight].y, LineSelectedColour);
                    renderer.AddXYC(linear[highlight + 1].x, linear[highlight + 1].y, LineSelectedColour);
                }
            }

            renderer.End(true);
            thickLine.End(true);

            //Draw Anchor Points
            if (this.ShowAnchorPoints == false)
                return;

            // Anchors are drawn only when a texture is loaded. The colour priority is selected,
            // then active, then normal, each with an error variant while the spline is invalid.
            if (this.m_textureAnchor != null)
            {
                var anchorDraw = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList,
                    6*this.Curve.ControlPoints.Count, "SplineEditor::DrawAnchors");
                IList<rect> drawnRects = new List<rect>();

                for (var i = 0; i < this.Curve.ControlPoints.Count; i++)
                {
                    var point = this.GetPoint(i);

                    Colour colour;
                    if (this.SelectedAnchors.Contains(i))
                        colour = m_splineInvalid ? this.SelectedAnchorErrorColour : this.SelectedAnchorColour;
                    else if (m_activeAnchor == i)
                        colour = m_splineInvalid ? this.ActiveErrorAnchorColour : this.ActiveAnchorColour;
                    else
                        colour = m_splineInvalid ? this.AnchorErrorColour : this.AnchorColour;

                    var drawRect = new rect(point.x - m_actualAnchorWidthHalf,
                        point.y - m_actualAnchorHeightHalf, this.ActualAnchorWidth,
                        this.ActualAnchorHeight, true);
                    // An anchor whose box overlaps one already drawn is skipped, so stacked points
                    // show only the lowest index.
                    if (!drawnRects.Any(_o => _o.Overlaps(drawRect)))
                    {
                        Scene.AddTexturedQuadRegion(anchorDraw, this.m_textureAnchor,
                            new rect(drawRect.x, drawRect.y, drawRect.w, drawRect.h, true),
                            new rect(0,0, this.m_textureAnchor.width, this.m_textureAnchor.height, false),
                            colour);
                        drawnRects.Add(drawRect);
                    }
                }
                anchorDraw.End(true);
            }

            // Draw selection
            if (m_selectionRect != null)
            {
                Scene.DrawQuad(m_selectionRect.left, m_selectionRect.top, m_selectionRect.w, m_selectionRect.h, Colour.HALFALPHA_White);
            }
        }

        /// <summary>
        /// Draws horizontal extensions from the left content edge to the first curve point and from
        /// the last curve point to the right content edge, at the start and end y values or their
        /// overrides. A highlight index equal to the curve point count marks the trailing piece and
        /// 0 marks the leading piece; either one is coloured and then consumed by setting the index
        /// to -1.
        /// </summary>
        private void RenderAnimationCurveSegments(rect _contentArea, Colour c, PrimitiveBuilder<VertexFormatXYC> prim, ref int highlight)
        {
            // Render from last control point to end
            var last = m_curvePoints[m_curvePoints.Count - 1];

            if (last.x < _contentArea.right)
            {
                var retc = c;
                if (highlight == m_curvePoints.Count)
                {
                    retc = this.LineSelectedColour;
                    highlight = -1;
                }

                prim.AddXYC(last.x, last.y, retc);
                prim.AddXYC(_contentArea.right, this.AnimCurveUseEndY ? AnimCurveEndY : last.y, retc);
            }

            // Render from first control point to 0
            var first = m_curvePoints[0];
            if (first.x > 0)
            {
                var rc = c;
                if (highlight == 0)
                {
                    rc = this.LineSelectedColour;
                    highlight = -1;
                }

                prim.AddXYC(_contentArea.left, this.AnimCurveUseStartY ? AnimCurveStartY : first.y, rc);
                prim.AddXYC(first.x, first.y, rc);
            }

            // We need to offset highlight by 1 because of catmull-rom; due to having 2 extra control points
            if (highlight > -1 && CurveType == CurveType.CatmullRom)
                --highlight;
        }

        /// <summary>
        /// Fills m_rulerLabels with grid-aligned number labels inside the visible area and measures
        /// how much space they need. Labels along x start at the grid multiple reached by
        /// truncating the curve centre (a centre of 100 with GridX 32 starts at 96). They walk
        /// left, then right, and the vertical labels walk up and down from the content top.
        /// </summary>
        private void ProcessRulers(rect _contentArea, rect _visibleArea)
        {
            this.m_rulerLabels.Clear();

            m_rulerSpaceX = 0;

            // Get rid of special cases
            if (_visibleArea.w == 0 || _visibleArea.h == 0)
                return;
            // get the start point for drawing

            var tY = _visibleArea.top + 1;
            var tX = _visibleArea.left + 1;

            var moveXPos = (int)(this.Curve.Centre().x / this.GridX) * (float)this.GridX;
            var moveYPos = _contentArea.y;

            var horizontalX = moveXPos;
            var verticalY = moveYPos;

            // NOTE; Everything is centered at the middle origin position of the object. We just need to account for 
            // the zoom of the panarea.
            var width = -1f;
            var idx = 0f;
            var invZoom = 1/m_zoom;
            // This is the 1 / spacing of each of the grids.
            var gridXSpacing = (1.0f / this.GridX) * invZoom;

            // For very wide curves the starting positions are moved to grid multiples inside the
            // visible area, so the loops do not step through grid lines that are off screen.
            if (this.GetCurveArea().w > 4000)
            {
                if (horizontalX > _visibleArea.right)
                    horizontalX = (int) (_visibleArea.right/GridX)*GridX;
                if (moveXPos < _visibleArea.left + m_rulerSpaceX)
                    moveXPos = (int) ((_visibleArea.left + m_rulerSpaceX)/GridX)*GridX;

                if (verticalY > _visibleArea.bottom)
                    verticalY = (int) (_visibleArea.bottom/GridY)*GridY;
                if (moveYPos < _visibleArea.top + m_rulerSpaceY)
                    moveYPos = (int) ((_visibleArea.top + m_rulerSpaceY)/GridY)*GridY;
            }

            if (GridX > 0)
            {
                for (; horizontalX >= _visibleArea.left + m_rulerSpaceX; horizontalX -= GridX)
                {
                    // `idx` counts grid lines still to skip. After a label is placed it is set to
                    // the label's estimated width in grid steps: a 24-unit label with GridX 32 at
                    // zoom 1 gives 0.75, so the next line is labelled; at zoom 0.5 it gives 1.5,
                    // so one line is skipped.
                    idx -= 1.0f;
                    if (idx <= 0)
                    {
                        var label = horizontalX.ToString("F0");
                        idx = this.GetRoughWidthEstimate(label)*gridXSpacing;
                        if (width == -1)
                            width = idx;

                        if (_visibleArea.Contains(horizontalX, tY))
                            m_rulerLabels.Add(new SplineEditorRulerLabel(horizontalX*m_zoom, tY, label, false));
                    }
                }
                // Render right
                idx = width;

                for (; moveXPos <= _visibleArea.right; moveXPos += GridX)
                {
                    idx -= 1.0f;
                    if (idx <= 0)
                    {
                        var label = moveXPos.ToString("F0");
                        idx = this.GetRoughWidthEstimate(label) * gridXSpacing;
                        if (_visibleArea.Contains(moveXPos, tY))
                            m_rulerLabels.Add(new SplineEditorRulerLabel(moveXPos*m_zoom, tY, label, false));
                    }
                }
            }

            idx = 0f;
            if (GridY > 0)
            {
                for (; verticalY >= _visibleArea.top + m_rulerSpaceY; verticalY -= GridY)
                {
                    idx -= 1.0f;
                    if (idx <= 0)
                    {
                        var label = verticalY.ToString("F0");
                        // The widest vertical label decides how much left margin the rulers take.
                        var iWidth = (int)this.GetRoughWidthEstimate(label);
                        if (iWidth > m_rulerSpaceX)
                            m_rulerSpaceX = iWidth;

                        // Vertical labels skip a fixed number of rows derived from the estimated
                        // text height rather than the label width.
                        idx = m_verticalSkipRatio * invZoom;
                        if (_visibleArea.Contains(tX, verticalY))
                            m_rulerLabels.Add(new SplineEditorRulerLabel(tX, verticalY * m_zoom, label, true));
                    }
                }

                idx = 0f;
                // Right
                for (; moveYPos <= _visibleArea.bottom; moveYPos += GridY)
                {
                    idx -= 1.0f;
                    if (idx <= 0)
                    {
                        // Use vertical text for axis
                        var label = moveYPos.ToString("F0");
                        var iWidth = (int)this.GetRoughWidthEstimate(label);
                        if (iWidth > m_rulerSpaceX)
                            m_rulerSpaceX = iWidth;

                        idx = m_verticalSkipRatio * invZoom;
                        if (_visibleArea.Contains(tX, moveYPos))
                            m_rulerLabels.Add(new SplineEditorRulerLabel(tX, moveYPos * m_zoom, label, true));
                    }
                }
            }

            // Convert back to local space
            m_rulerSpaceX = (int)(m_rulerSpaceX * invZoom);
            m_rulerSpaceY = (int)(m_estimatedRulerHeight * invZoom);
        }

        /// <summary>
        /// Multiplies the string length, at least 2, by the DPI-scaled font size; "1000" at size 12
        /// and a conversion of 1 gives 48.
        /// </summary>
        private float GetRoughWidthEstimate(string _s)
        {
            return System.Math.Max(_s.Length, 2) * m_font.RequestedSize * DPIPixelToScreenConversion;
        }

        /// <summary>
        /// Renders the grid.
        /// </summary>
        private void RenderGrid(rect _contentArea, rect _visibleArea)
        {
            var moveXPos = (int) (this.Curve.Centre().x / this.GridX)*(float)this.GridX;
            var moveYPos = _contentArea.y;

            var horizontalX = moveXPos;
            var verticalY = moveYPos;

            var renderer = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 24, "RoomEditor_Grid:Grid_Render");

            if (this.GridX*m_zoom > this.MinVisibleGridSize)
            {
                // Pulls a start that lies right of the view back to the last grid multiple inside
                // it, so the leftward loop does not walk through off-screen columns.
                if (horizontalX > _visibleArea.right)
                    horizontalX = (int) (_visibleArea.right/this.GridX)*this.GridX;

                // get left side
                for (; horizontalX >= _visibleArea.left + m_rulerSpaceX; horizontalX -= this.GridX)
                {
                    renderer.AddXYC(horizontalX, _visibleArea.top + m_rulerSpaceY, this.GridColour);
                    renderer.AddXYC(horizontalX, _visibleArea.bottom, this.GridColour);
                }

                if (moveXPos < _visibleArea.left + m_rulerSpaceX)
                    moveXPos = (int) ((_visibleArea.left + m_rulerSpaceX)/this.GridX)*this.GridX;

                // get right side
                for (; moveXPos <= _visibleArea.right; moveXPos += this.GridX)
                {
                    renderer.AddXYC(moveXPos, _visibleArea.top + m_rulerSpaceY, this.GridColour);
                    renderer.AddXYC(moveXPos, _visibleArea.bottom, this.GridColour);
                }
            }

            if (this.GridY*m_zoom > this.MinVisibleGridSize)
            {
                if (verticalY > _visibleArea.bottom)
                    verticalY = (int) (_visibleArea.bottom/GridY)*this.GridY;

                // get top
                for (; verticalY >= _visibleArea.top + m_rulerSpaceY; verticalY -= GridY)
                {
                    renderer.AddXYC(_visibleArea.left + m_rulerSpaceX, verticalY, this.GridColour);
                    renderer.AddXYC(_visibleArea.right, verticalY, GridColour);
                }

                if (moveYPos < _visibleArea.top + m_rulerSpaceY)
                    moveYPos = (int) ((_visibleArea.top + m_rulerSpaceY)/this.GridY)*this.GridY;

                // get bottom
                for (; moveYPos <= _visibleArea.bottom; moveYPos += GridY)
                {
                    renderer.AddXYC(_visibleArea.left + m_rulerSpaceX, moveYPos, GridColour);
                    renderer.AddXYC(_visibleArea.right, moveYPos, GridColour);
                }
            }

            renderer.End(true);
        }

        /// <summary>
        /// Labels already carry scaled positions; the grid origin is subtracted, scaled by
        /// ClipScale along the axis each label runs along, to place the text relative to the view.
        /// </summary>
        private void RenderRulers()
        {
            if (!this.ShowRulers)
                return;

            var font = m_font.FontForCurrentDPI();
            foreach (var ruler in m_rulerLabels)
            {
                if (ruler.IsVerticalRuler)
                {
                    TextRenderer.DrawText(ruler.Value, ruler.X - m_gridLeft,
                        ruler.Y - m_gridTop * this.m_layout.ClipScale, font, eFontAlign.Left, eFontAlign.Centre, this.RulerColour);
                }
                else
                {
                    TextRenderer.DrawText(ruler.Value, ruler.X - m_gridLeft * this.m_layout.ClipScale,
                        ruler.Y - m_gridTop, font,
                        eFontAlign.Right, eFontAlign.Left, this.RulerColour);
                }
            }
        }

        /// <summary>
        /// Renders the line.
        /// </summary>
        /// <param name="_points">The points for the curve.</param>
        /// <param name="_colour">Render colour of the line.</param>
        /// <param name="_highlight">If anchors are selected, this is the colour used to highlight those</param>
        /// <param name="_builder">associated primitive builder.</param>
        private void RenderSpline(IList<point> _points, Colour _colour, Colour _highlight, PrimitiveBuilder<VertexFormatXYC> _builder)
        {
            if (_points.Count == 0)
                return;

            float prevX1 = 0;
            float prevY1 = 0;
            float prevX2 = 0;
            float prevY2 = 0;

            float thisX1 = 0;
            float thisY1 = 0;
            float thisX2 = 0;
            float thisY2 = 0;

            float stepChange = 0;
            float stepChangeY = 0;

            var hs = Preferences.SplineWidth * 0.5f;

            for (var i = 0; i < _points.Count - 1; ++i)
            {
                // The quad written at step i joins point i-1 to point i, so its colour is keyed to
                // segment i-1.
                var colour = (_highlight != null && m_highlightLineSegment == i - 1 ? _highlight : _colour);
                var current = _points[i];
                
                var next = _points[i + 1];
                var tx = next.x - current.x;
                var ty = next.y - current.y;

                var length = System.Math.Sqrt(tx * tx + ty * ty);
                var dx = (float)(hs * (tx / length));
                var dy = (float)(hs * (ty / length));

                var stepChangeIntermediateX = (dx + stepChange) / 2;
                var stepChangeIntermediateY = (dy + stepChangeY) / 2;

                // The first vertex uses its own segment's perpendicular; no quad is emitted until
                // the second vertex is known.
                if (i == 0)
                {
                    prevX1 = current.x + dy;
                    prevY1 = current.y - dx;
                    prevX2 = current.x - dy;
                    prevY2 = current.y + dx;
                }
                else
                {
                    thisX1 = current.x + stepChangeIntermediateY;
                    thisY1 = current.y - stepChangeIntermediateX;
                    thisX2 = current.x - stepChangeIntermediateY;
                    thisY2 = current.y + stepChangeIntermediateX;

                    _builder.AddXYC(prevX1, prevY1, colour);
                    _builder.AddXYC(thisX1, thisY1, colour);
                    _builder.AddXYC(prevX2, prevY2, colour);

                    _builder.AddXYC(prevX2, prevY2, colour);
                    _builder.AddXYC(thisX1, thisY1, colour);
                    _builder.AddXYC(thisX2, thisY2, colour);

                    prevX1 = thisX1;
                    prevY1 = thisY1;
                    prevX2 = thisX2;
                    prevY2 = thisY2;
                }

                stepChange = dx;
                stepChangeY = dy;
            }

            // The last quad ends at the final point using the last segment's perpendicular.
            var colour2 = (_highlight != null && m_highlightLineSegment == _points.Count - 1 ? _highlight : _colour);
            var last = _points[_points.Count - 1];

            thisX1 = last.x + stepChangeY;
            thisY1 = last.y - stepChange;
            thisX2 = last.x - stepChangeY;
            thisY2 = last.y + stepChange;

            _builder.AddXYC(prevX1, prevY1, colour2);
            _builder.AddXYC(thisX1, thisY1, colour2);
            _builder.AddXYC(prevX2, prevY2, colour2);

            _builder.AddXYC(prevX2, prevY2, colour2);
            _builder.AddXYC(thisX1, thisY1, colour2);
            _builder.AddXYC(thisX2, thisY2, colour2);
        }

        /// <summary>
        /// Draws each segment as its own rectangle, offset by half the spline width on both sides,
        /// with no joins between segments; it is used for the Linear curve type.
        /// </summary>
        private void RenderLine(IList<point> _points, Colour _colour, Colour _highlight, PrimitiveBuilder<VertexFormatXYC> _builder)
        {
            if (_points.Count == 0)
                return;

            var hs = Preferences.SplineWidth*0.5f;

            // opengl doesn't render all types of line-stroke (especially on mac) so we need to draw thickness manually
            float prevX1 = 0;
            float prevY1 = 0;

            float prevX2 = 0;
            float prevY2 = 0;

            for (var i = 0; i < _points.Count - 1; ++i)
            {
                var point = _points[i];
                var colour = (_highlight != null && m_highlightLineSegment == i - 1 ? _highlight : _colour);
                var next = _points[i + 1];
                var tx = next.x - point.x;
                var ty = next.y - point.y;
                var length = System.Math.Sqrt(tx*tx + ty*ty);
                var dx = (float) (hs*(tx/length));
                var dy = (float) (hs*(ty/length));

                prevX1 = point.x + dy;
                prevY1 = point.y - dx;
                prevX2 = point.x - dy;
                prevY2 = point.y + dx;

                var thisX1 = next.x + dy;
                var thisY1 = next.y - dx;
                var thisX2 = next.x - dy;
                var thisY2 = next.y + dx;

                _builder.AddXYC(prevX1, prevY1, colour);
                _builder.AddXYC(thisX1, thisY1, colour);
                _builder.AddXYC(prevX2, prevY2, colour);

                _builder.AddXYC(prevX2, prevY2, colour);
                _builder.AddXYC(thisX1, thisY1, colour);
                _builder.AddXYC(thisX2, thisY2, colour);


            }

        }

        /// <summary>
        /// Gives the base class the circle-aware curve bounds to centre and fit the view on.
        /// </summary>
        protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            var curveBorder = this.GetCurveArea();
            _width = curveBorder.w;
            _height = curveBorder.h;
            _centreX = curveBorder.Centre().x;
            _centreY = curveBorder.Centre().y;
        }

        /// <summary>
        /// Moves one rectangle corner and drags its two neighbours with it. The corner sharing a
        /// column (vertical) takes the x change and the corner sharing a row (horizontal) takes the
        /// y change. For example, moving corner 0 from (0,0) to (10,5) adds 10 to corner 3's x and
        /// 5 to corner 1's y, and the opposite corner stays put. After the move, Mirror and Flip
        /// restore the corner order (0 left of 1, 0 above 3) and the active anchor and selection
        /// are remapped to follow.
        /// </summary>
        private void MoveRectangularSplineAnchor(int _anchorPoint, point _newPoint, bool _snap)
        {
            var distanceToMove = _newPoint - this.GetPoint(_anchorPoint);

            /* Get the affected anchors */
            int horizontal, vertical;

            switch (_anchorPoint)
            {
                case 0:
                    horizontal = 1;
                    vertical = 3;
                    break;
                case 1:
                    horizontal = 0;
                    vertical = 2;
                    break;
                case 2:
                    horizontal = 3;
                    vertical = 1;
                    break;
                case 3:
                    horizontal = 2;
                    vertical = 0;
                    break;

                default:
                    throw new IndexOutOfRangeException("MoveRectangularSplineAnchor couldn't determine affected anchors");
            }

            if (_snap)
            {
                this.Curve.ControlPoints[_anchorPoint].x = Snap(GridX, _newPoint.x);
                this.Curve.ControlPoints[_anchorPoint].y = Snap(GridY, _newPoint.y);

                // When snapping, the neighbours are moved by the same distance and then snapped so
                // all corners stay on the grid.
                var snappedOpposite = new point(this.GetPoint(vertical).x + distanceToMove.x,
                    this.GetPoint(horizontal).y + distanceToMove.y);

                this.Curve.ControlPoints[vertical].x = Snap(GridX, snappedOpposite.x);
                this.Curve.ControlPoints[horizontal].y = Snap(GridY, snappedOpposite.y);
            }
            else
            {
                this.Curve.ControlPoints[_anchorPoint].x = _newPoint.x;
                this.Curve.ControlPoints[_anchorPoint].y = _newPoint.y;
                this.Curve.ControlPoints[vertical].x += distanceToMove.x;
                this.Curve.ControlPoints[horizontal].y += distanceToMove.y;
            }

            var prevActiveAnchor = m_activeAnchor;

            // if we have points that are ordered 0-3-2-1 (clockwise, remember that vertical and horizontal are relative things)
            // this means we should do a mirror command.
            if (this.Curve.ControlPoints[0].x > this.Curve.ControlPoints[1].x)
            {
                this.Curve.Mirror();
                // We also need to swap the active anchor if the user is changing an anchor that will get switched
                if (m_activeAnchor == 0 || m_activeAnchor == 2)
                    ++m_activeAnchor;
                else
                    --m_activeAnchor;
            }

            // if we have points that are ordered from 0-1-2-3 (as above but in counter clockwise order)
            // then we have to flip
            if (this.Curve.ControlPoints[0].y > this.Curve.ControlPoints[3].y)
            {
                this.Curve.Flip();
                // After Flip the active index maps 0 to 3 and 1 to 2, and the reverse.
                m_activeAnchor = 3 - m_activeAnchor;
            }

            // Recompute the spline once more, as we may have called mirror or flip
            m_curvePoints = this.ComputePoints(1);

            // The selection moves with the active anchor so the handle being dragged stays
            // selected after re-indexing.
            if (prevActiveAnchor != m_activeAnchor && this.SelectedAnchors.Contains(prevActiveAnchor))
            {
                this.DeselectPoint(prevActiveAnchor);
                this.SelectPoint(m_activeAnchor);
            }

        }

        /// <summary>
        /// Returns the smoothed points for the current curve type. As a side effect it rebuilds
        /// m_curvePointsLinearMask from the control points, with the same closedness, so run it
        /// after every control-point change to keep segment hit-testing in step. In animation mode
        /// the mask gets extra points at x=0 and at the content's right edge.
        /// </summary>
        private IList<point> ComputePoints(int _iterations)
        {
            var reset = this.Curve.ControlPoints;
            if (this.HideCatmullRomAnchorPoints && this.CurveType == CurveType.CatmullRom)
            {
                // A temporary list with the first and last points doubled is swapped in for the
                // computation and the original list is put back afterwards.
                var newList = new List<point>(this.Curve.ControlPoints);
                newList.Insert(0, newList[0]);
                newList.Add(newList[newList.Count - 1]);
                this.Curve.ControlPoints = newList;
            }
            var points = this.Curve.ComputePoints(_iterations);
            if (this.HideCatmullRomAnchorPoints && this.CurveType == CurveType.CatmullRom)
                this.Curve.ControlPoints = reset;

            var linear = new Curve();
            linear.AddPoints(this.Curve.ControlPoints);
            if (this.AnimCurveRenderMode)
            {
                linear.AddPoint(new point(0, AnimCurveUseStartY ? AnimCurveStartY : linear.ControlPoints[0].y), 0);
                linear.AddPoint(new point(this.RelativeContentRect.right,
                    AnimCurveUseEndY ? AnimCurveEndY : linear.ControlPoints[linear.Count - 1].y));
            }
            linear.isClosed = this.Curve.isClosed;
            linear.SetType(CurveType.Linear);
            m_curvePointsLinearMask = linear.ComputePoints(1, true);
            
            return points;
        }

        /// <summary>
        /// Checks if the spline is a valid concave shape
        /// </summary>
        private bool IsSplineConcave()
        {
            bool result;
            return !Curve.IsConvex(this.Curve.ControlPoints, out result);
        }

        /// <summary>
        /// Replaces the caller's list with a reversed copy when the second output of Curve.IsConvex
        /// is false; otherwise the list is left as it is.
        /// </summary>
        public void MakeClockwise(ref IList<point> _points)
        {
            bool result;
            Curve.IsConvex(_points, out result);
            if (!result)
                _points = _points.Reverse().ToList();
        }

        /// <summary>
        /// Raises OnSplineChanged only when listeners exist.
        /// </summary>
        private void ThrowOnChange()
        {
            if (this.OnSplineChanged.HasListeners)
                this.OnSplineChanged.Throw();
        }

        #endregion

        #region Circle

        /// <summary>
        /// Builds the outline from point 0 as the centre and point 1's x as the radius; stored
        /// points (100,50) and (20,50) give a circle of radius 20 around (100,50).
        /// </summary>
        private void UpdateCircleCurve()
        {
            var center = this.Curve.ControlPoints[0];
            var radius = this.Curve.ControlPoints[1].x;
            var circle = this.m_helper.MakeCircle(center.x, center.y, radius, CircleSmoothness);

            m_curvePoints = circle.ToList();
        }

        #endregion

        #region Distances

        /// <summary>
        /// Finds the closest straight mask segment within LineSelectionPrecision of the point,
        /// skipping segments whose returned parameter lies outside 0..1. On success it reports the
        /// segment's start index and distance. With no match both outputs are -1 and the result is
        /// false.
        /// </summary>
        public bool PointOverSegment(ipoint _point, out float _distance, out int _anchorPoint)
        {
            _anchorPoint = -1;
            _distance = -1;

            if (this.Curve == null || m_curvePointsLinearMask == null || m_curvePointsLinearMask.Count == 0)
                return false;

            var visibleAnchor = -1;
            var minDist = Preferences.LineSelectionPrecision;

            for (var i = 1; i < m_curvePointsLinearMask.Count; ++i)
            {
                var p1 = new ipoint(m_curvePointsLinearMask[i - 1]);
                var p2 = new ipoint(m_curvePointsLinearMask[i]);
                var line = new iline(p1, p2);
                var anchor = i - 1;

                float d;
                var tempDist = System.Math.Abs(line.PointDistance(_point, out d));

                if (d < 0.0 || d > 1.0)
                    continue;

                if (tempDist >= minDist)
                    continue;

                minDist = tempDist;
                visibleAnchor = anchor;
            }

            var oldState = m_toggleInsertionMask;
            m_toggleInsertionMask = !(this.Smoothness == 1 || this.CurveType == CurveType.Linear || _distance == -1);
            // A change in the insertion-mask toggle needs a redraw because the mask is drawn only
            // while it is shown.
            if (oldState != m_toggleInsertionMask)
                this.RequireRender = true;

            if (visibleAnchor != -1)
            {
                _anchorPoint = visibleAnchor;
                _distance = minDist;
            }

            return visibleAnchor >= 0;
        }

        #endregion

        #region Misc

        /// <summary>
        /// Sets the anchor size in child-space units so anchors keep their preferred size on
        /// screen. An 8-unit preference gives 16 units at zoom 0.5 and 2 units at zoom 4. When
        /// zoomed in, the size is never below 1 unit, so at zoom 16 it stays at 1 rather than 0.5.
        /// </summary>
        public void RecalibrateAnchorSize()
        {
            this.ActualAnchorWidth = Preferences.AnchorWidth;
            this.ActualAnchorWidth = Preferences.AnchorHeight;
            var invZoom = 1.0f/m_zoom;
            if (m_zoom < 1)
            {
                this.ActualAnchorWidth = System.Math.Max(Preferences.AnchorWidth,
                    Preferences.AnchorWidth * invZoom);
                this.ActualAnchorHeight = System.Math.Max(Preferences.AnchorHeight,
                    Preferences.AnchorHeight * invZoom);
            }
            else
            {
                this.ActualAnchorWidth = System.Math.Max(1, Preferences.AnchorWidth * invZoom);
                this.ActualAnchorHeight = System.Math.Max(1, Preferences.AnchorHeight * invZoom);
            }

            this.RequireRender = true;
        }

        /// <summary>
        /// Loaded lazily on first use. All editors share one instance, and it is replaced whenever
        /// a changed setting name contains ".Spline Editor.".
        /// </summary>
        public static SplineEditorPreferences Preferences { get {
            if (m_prefs == null)
                InitialisePreferences();
            return m_prefs;
        } }

        ///<summary>
        /// Setup local metrics from settings
        ///</summary>
        private static void InitialisePreferences()
        {
            m_prefs = PreferencesManager.Get<SplineEditorPreferences>();

            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) =>
                                           {
                                               if (!_settings.Any(_s => _s.Contains(".Spline Editor.")))
                                                   return;
                                               m_prefs = PreferencesManager.Get<SplineEditorPreferences>();
                                           });
        }
        #endregion

        #region Event_Catchers

        /// <summary>
        /// Runs after each layout pass that changed something. It stores the visible edges in child
        /// space (or plain render space) for the grid and rulers and rebuilds the ruler labels when
        /// rulers are shown. Nothing is computed while both grid and rulers are hidden.
        /// </summary>
        private void LayoutUpdated(bool _Updated, rect _ContentArea, rect _ClipArea)
        {
            if (!_Updated)
                return;

            if (!ShowGrid && !ShowRulers)
                return;

            var area = this.RenderRect;

            if (m_useChildSpace)
            {
                this.Layout.ConvertRelativePositionToChildSpace(area.x, area.y, out m_gridLeft,
                    out m_gridTop);
                this.Layout.ConvertRelativePositionToChildSpace(area.right, area.bottom, out m_gridRight,
                    out m_gridBottom);
            }
            else
            {
                m_gridLeft = area.x;
                m_gridTop = area.y;
                m_gridBottom = area.bottom;
                m_gridRight = area.right;
            }

            if (ShowRulers)
                this.ProcessRulers(this.ClientRenderRect, new rect(m_gridLeft, m_gridTop, m_gridRight, m_gridBottom, false));
        }

        /// <summary>
        /// Stores the new zoom before resizing anchors, because RecalibrateAnchorSize reads m_zoom.
        /// </summary>
        private void OnZoomEvent(float _zoomscale)
        {
            m_zoom = _zoomscale;
            this.RecalibrateAnchorSize();
        }

        /// <summary>
        /// Starts a gesture. Middle clicks and laptop-pan drags without Select Range are ignored.
        /// The tool comes from held hotkeys in the order Rotate, Scale, Translate, then the
        /// selection kinds; when none is held the current tool stays. The click is then converted
        /// to child space and handed to the chosen tool.
        /// </summary>
        private void MouseDownEvent(float _x, float _y, eMouseButtons _mouse)
        {
            if(!ShouldListenToMouseEvents(_mouse) || _mouse == eMouseButtons.Middle ||
                (Hotkey.IsPressed("Laptop Mode Pan") && !Hotkey.IsPressed("Select Range"))) 
                return;

            // Ideally this would be done in a control options style class
            if (this.AllowRotate && Hotkey.IsPressed(RotateHotkey))
                Tool = SplineTool.Rotate;
            else if (this.AllowScale && Hotkey.IsPressed(ScaleHotkey))
                Tool = SplineTool.Scale;
            else if (this.AllowTranslate && Hotkey.IsPressed(TranslateHotkey))
                Tool = SplineTool.Translate;
            else if (this.AllowSelection && Hotkey.IsPressed("Select Range"))
                if (this.AllowMultiSelection && Hotkey.IsPressed("Remove Selection"))
                    Tool = SplineTool.Deselection;
                else if (this.AllowMultiSelection && Hotkey.IsPressed("Add Selection"))
                    Tool = SplineTool.ContinuedSelection;
                else
                    Tool = SplineTool.Selection;

            m_wasRightClick = _mouse.HasFlag(eMouseButtons.Right);
            m_anchorPointBeforeMove = null;

            if (m_useChildSpace)
                this.Layout.ConvertRelativePositionToChildSpace(_x, _y, out _x, out _y);

            m_mouseClickPointInChild = new ipoint(_x, _y);

            switch (Tool)
            {
                case SplineTool.Selection:
                case SplineTool.ContinuedSelection:
                case SplineTool.Deselection:
                {
                    if (_mouse.HasFlag(eMouseButtons.Left))
                    {
                        // A plain Selection drag clears the existing selection first; the
                        // selection rectangle starts as a single point at the click.
                        if (Tool == SplineTool.Selection)
                            DeselectSelected();
                        m_tmpSelected.Clear();
                        m_tmpDeselected.Clear();
                        m_selectionRect = new rect(m_mouseClickPointInChild.x, m_mouseClickPointInChild.y, m_mouseClickPointInChild.x, m_mouseClickPointInChild.y, false);
                        m_useTool = true;
                    }
                    break;
                }
                case SplineTool.Default:
                {
                    ToolDefault_ClickAction(_x, _y, _mouse);
                    break;
                }
                case SplineTool.Translate:
                {
                    if (_mouse.HasFlag(eMouseButtons.Left))
                    {
                        // With anchors selected, the translate reference is the first selected
                        // index; otherwise -1 makes BeginTranslate use control point 0.
                        var anchor = -1;
                        if (this.SelectedAnchors.Any())
                            anchor = this.SelectedAnchors.FirstOrDefault();

                        this.BeginTranslate(anchor);
                        m_useTool = true;
                    }
                    break;
                }
                case SplineTool.Scale:
                {
                    if (_mouse.HasFlag(eMouseButtons.Left))
                    {
                        m_curveArea = this.GetCurveArea();
                        var curveCenter = this.Curve.Centre();
                        // Records which side of the curve centre the drag started on, so dragging
                        // away from the centre on that side enlarges the curve.
                        m_scaleSign = new point(
                                        _x < curveCenter.x ? -1 : 1,
                                        _y < curveCenter.y ? -1 : 1
                                        );
                        m_toolScale = true;
                        m_useTool = true;
                    }
                    break;
                }
                case SplineTool.Rotate:
                    if (_mouse.HasFlag(eMouseButtons.Left))
                    {
                        m_toolRotate = true;
                        m_useTool = true;
                    }
                    break;
            }

            // Fix for laptop OS
            this.AllowPinchToZoom = false;
            if(IDE.WindowManager.ActiveGadget is PanArea && IDE.WindowManager.ActiveGadget != this)
                ((PanArea) IDE.WindowManager.ActiveGadget).AllowPinchToZoom = false;
        }

        /// <summary>
        /// Returns the curve bounds, with a circle handled specially. A centre of (100,50) and a
        /// radius of 20 gives a 40 by 40 square starting at (80,30).
        /// </summary>
        private rect GetCurveArea()
        {
            var area = this.Curve.Area();
            if (m_shape == ShapeRestraint.Circle)
            {
                // A circle's area is its diameter square, starting at the centre less the radius
                // on each axis.
                var diameter = this.Curve.ControlPoints[1].x*2;
                area.w = diameter;
                area.h = diameter;

                var offset = this.Curve.ControlPoints[0].x - this.Curve.ControlPoints[1].x;
                area.x = offset;
                area.y = this.Curve.ControlPoints[0].y - this.Curve.ControlPoints[1].x;
            }
            return area;
        }


        /// <summary>
        /// Handles a Default-tool click. A right click on an anchor selects it (adding to the
        /// selection with Select Multiple) and does nothing else. A left click on empty space
        /// clears the selection and, without Select Multiple, inserts a point into a free shape.
        /// Any anchor that ends up active is then dragged.
        /// </summary>
        private void ToolDefault_ClickAction(float _x, float _y, eMouseButtons _mouse)
        {
            m_activeAnchor = this.GetPointUnderCursor(new point(m_mouseClickPointInChild));
            var multiSelect = Hotkey.IsPressed("Select Multiple");

            if (_mouse.HasFlag(eMouseButtons.Right))
            {
                if (m_activeAnchor != -1)
                {
                    if (!multiSelect)
                        this.DeselectSelected();
                    this.SelectPoint(m_activeAnchor);
                }
                return;
            }

            if (m_activeAnchor == -1)
            {
                if (this.SelectedAnchors.Any())
                    this.DeselectSelected();
            }

            var translate = !(m_activeAnchor == -1);

            if (!multiSelect && !translate)
            {
                // Insertion needs a free shape that is under the point limit;
                // OnlyInsertIfOverSegment further requires a highlighted segment.
                if ((m_shape == ShapeRestraint.Concave || m_shape == ShapeRestraint.Convex)
                    && (!this.HasMaxPointsLimit || this.Curve.ControlPoints.Count < this.MaxPoints))
                {
                    if (this.OnlyInsertIfOverSegment && m_highlightLineSegment == -1)
                        return;

                    point newPoint;
                    if (this.SnapToGrid)
                        newPoint = new point(Snap(GridX, _x), Snap(GridY, _y));
                    else
                        newPoint = new point(_x, _y);

                    if (m_highlightLineSegment > -1)
                    {
                        // In animation mode the mask starts with an extra point, so mask segment k
                        // runs from control point k-1 to k; inserting at index k places the new
                        // point between them. For example, segment 2 inserts at index 2.
                        if (this.AnimCurveRenderMode)
                        {
                            // Can change the start/end point of the curve without forcing an addition to render the curve
                            this.Curve.ControlPoints.Insert(m_highlightLineSegment, newPoint);
                            m_activeAnchor = m_highlightLineSegment;
                        }
                        else
                        {
                            this.Curve.ControlPoints.Insert(m_highlightLineSegment + 1, newPoint);
                            m_activeAnchor = m_highlightLineSegment + 1;
                        }
                    }
                    else
                    {
                        m_activeAnchor = this.Curve.ControlPoints.Count;
                        this.Curve.ControlPoints.Add(newPoint);
                    } 

                    // The new point is selected, marked for deselection on release, and dragged
                    // straight away, so one press both places and positions it.
                    this.SelectPoint(m_activeAnchor);
                    m_addedPoint = true;
                    m_forceDeselect = true;
                    translate = true;
                    this.UpdateSpline(this.Curve.ControlPoints, true);
                }
                else
                {
                    // Reached when the shape does not allow insertion or the limit is hit;
                    // listeners are told when the count has reached MaxPoints.
                    if (this.Curve.ControlPoints.Count >= this.MaxPoints && this.OnTryExceedPointsLimit.HasListeners)
                        this.OnTryExceedPointsLimit.Throw();
                    return;
                }
            }
            else if (multiSelect && translate)
            {
                // Remembers whether the anchor was already selected, so MouseUpEvent can toggle it
                // off when the mouse did not move.
                m_canDeselect = this.SelectedAnchors.Contains(m_activeAnchor);
                this.SelectPoint(m_activeAnchor);
            }
            else if (translate)
            {
                this.DeselectSelected(m_activeAnchor);
                this.SelectPoint(m_activeAnchor);
            }

            if (translate)
            {
                if (_mouse.HasFlag(eMouseButtons.Right))
                    return;
                m_useTool = true;
                this.BeginTranslate(m_activeAnchor);
            }
        }

        /// <summary>
        /// Prepares a drag. Missing mouse points are filled with the click position. The reference
        /// point is control point 0 for a negative index, the curve centre for an index equal to
        /// the point count, and the anchor itself otherwise. Shifting the click, current and
        /// previous points by the same delta keeps their differences unchanged, so later offsets
        /// measure real cursor movement.
        /// </summary>
        private void BeginTranslate(int _point)
        {
            if (m_mousePointInChild == null)
                m_mousePointInChild = m_mouseClickPointInChild;
            if (m_mousePreviousPointInChild == null)
                m_mousePreviousPointInChild = m_mouseClickPointInChild;
            if (_point < 0)
                m_anchorPointBeforeMove = new ipoint(this.GetPoint(0));
            else if(_point == this.Curve.ControlPoints.Count) 
                m_anchorPointBeforeMove = new ipoint(this.Curve.Centre());
            else
                m_anchorPointBeforeMove = new ipoint(this.GetPoint(_point));

            m_initialMoveDelta = m_anchorPointBeforeMove - m_mouseClickPointInChild;
            m_mousePointInChild -= m_initialMoveDelta;
            m_mousePreviousPointInChild -= m_initialMoveDelta;
            m_mouseClickPointInChild -= m_initialMoveDelta;

            m_moveAnchors = true;
            m_activeAnchor = _point;
        }

        /// <summary>
        /// Draws the dragged anchor's coordinates next to the cursor, using the first selected
        /// anchor when no anchor is active, with up to two decimals so (12.5, 3) prints as "(12.5,
        /// 3)". Nothing is drawn unless a drag is in progress and a reference point exists.
        /// </summary>
        public void RenderDragDelta(float _mousex, float _mousey)
        {
            if (!this.Curve.ControlPoints.Any() || this.Curve.ControlPoints.Count <= m_activeAnchor)
                return;
            // Ensure no change before returning
            if (!m_moveAnchors)
                return;

            if (m_anchorPointBeforeMove == null)
                return;

            var point = this.GetPoint(m_activeAnchor == -1 ? this.SelectedAnchors.FirstOrDefault() : m_activeAnchor);
            TextRenderer.DrawText("(" + point.x.ToString("0.##") + ", " + point.y.ToString("0.##") + ")", _mousex + 5,
                _mousey - 5, this.Font.FontForCurrentDPI(),
                eFontAlign.Left, eFontAlign.Bottom, this.RulerColour);
        }

        /// <summary>
        /// Orders the click and current corners into left, right, top and bottom. For example, a
        /// click at (50,80) with the cursor at (10,20) gives left 10, right 50, top 20 and bottom
        /// 80; the reverse corners give the same rectangle.
        /// </summary>
        private void SetSelectionRectangle()
        {
            var max_x = m_mouseClickPointInChild.x;
            var min_x = m_mousePointInChild.x;
            var max_y = m_mouseClickPointInChild.y;
            var min_y = m_mousePointInChild.y;

            float x1, x2, y1, y2;

            if (max_x > min_x)
            {
                min_x = m_mouseClickPointInChild.x;
                max_x = m_mousePointInChild.x;
            }

            if (max_y > min_y)
            {
                min_y = m_mouseClickPointInChild.y;
                max_y = m_mousePointInChild.y;
            }

            if (max_x > min_x)
            {
                x1 = min_x;
                x2 = max_x;
            }
            else
            {
                x2 = min_x;
                x1 = max_x;
            }

            if (max_y > min_y)
            {
                y1 = min_y;
                y2 = max_y;
            }
            else
            {
                y2 = min_y;
                y1 = max_y;
            }

            m_selectionRect.left = x1;
            m_selectionRect.right = x2;

            m_selectionRect.top = y1;
            m_selectionRect.bottom = y2;
        }

        /// <summary>
        /// A double click on an anchor centres the view on it and selects it.
        /// </summary>
        private void MouseDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_activeAnchor != -1)
                this.ScrollToAnchor(m_activeAnchor);
        }

        /// <summary>
        /// Records the cursor in gadget and child space. During a gesture it dispatches to the
        /// active tool; otherwise it updates hover state: the anchor under the cursor, or failing
        /// that the segment under it.
        /// </summary>
        private void MouseOverEvent(float _x, float _y, eMouseButtons _mouse)
        {
            m_mousePoint = new ipoint(_x, _y);
            if (m_useChildSpace)
                this.Layout.ConvertRelativePositionToChildSpace(_x, _y, out _x, out _y);
            m_mousePointInChild = new ipoint(_x, _y);
            if (m_useTool)
            {
                m_toggleInsertionMask = false;
                switch (Tool)
                {
                    case SplineTool.Default:
                    {
                        if (m_mousePointInChild == null || m_initialMoveDelta == null)
                            break;
                        // Drags the whole selection when there is one, otherwise just the active
                        // anchor.
                        if (this.SelectedAnchors.Any()) 
                            MovePoints(SelectedAnchors);
                        else if (m_activeAnchor > -1) 
                            MovePoints(new[] {m_activeAnchor});
                        break;
                    }
                    case SplineTool.Selection:
                    case SplineTool.ContinuedSelection:
                    {
                        if (m_selectionRect == null)
                            break;
                        SetSelectionRectangle();
                        SelectWithinRectangle(m_selectionRect);
                        this.RequireRender = true;
                        break;
                    }
                    case SplineTool.Deselection:
                    {
                        if (m_selectionRect == null)
                            break;
                        SetSelectionRectangle();
                        DeselectWithinRectangle(m_selectionRect);
                        this.RequireRender = true;
                        break;
                    }
                    case SplineTool.Translate:
                    {
                        if (m_mousePointInChild == null || m_initialMoveDelta == null)
                            break;
                        var j = -1;
                        // The Translate tool moves every control point, passing indices 0 to n-1
                        // built with a running counter.
                        MovePoints(this.Curve.ControlPoints.Select(_p => ++j).ToList());
                        break;
                    }
                    case SplineTool.Scale:
                        // Fixes an odd null reference exception on some mac laptops
                        if (this.Curve == null || m_curvePoints == null || !m_curvePoints.Any())
                           return;
                        if (!m_toolScale || this.Curve == null || m_mousePointInChild == null || m_mouseClickPointInChild == null)
                            break;
                        // Offsets are measured from the last processed position because the click
                        // point is moved to the cursor after each step, so scaling is applied in
                        // small increments.
                        var diffX = m_mousePointInChild.x - m_mouseClickPointInChild.x;
                        var diffY = m_mousePointInChild.y - m_mouseClickPointInChild.y;

                        if (diffX == 0 && diffY == 0)
                            return;

                        double scaleX, scaleY;

                        var srcX = m_scaleSign.x;
                        var srcY = m_scaleSign.y;
                        if (m_scaleFlippedH)
                            srcX = -srcX;
                        if (m_scaleFlippedV)
                            srcY = -srcY;

                        // The factor is (signed size + drag) / signed size. A width of 100 with
                        // sign +1 and a drag of 10 right gives 1.1; sign -1 with a drag of 10 left
                        // gives (-100-10)/-100 = 1.1. A zero size is replaced by the sign so the
                        // division stays defined.
                        var adjustedCurveLength = m_curveArea.w * srcX;
                        // NOTE; min to 0 to prevent division by zero
                        if (adjustedCurveLength == 0)
                            adjustedCurveLength = srcX;
                        scaleX = ((adjustedCurveLength + diffX) / adjustedCurveLength);
                        if (scaleX == 0)
                            scaleX = diffX;

                        var adjustedCurveHeight = m_curveArea.h * srcY;
                        if (adjustedCurveHeight == 0)
                            adjustedCurveHeight = srcY;
                        scaleY = ((adjustedCurveHeight + diffY) / adjustedCurveHeight);
                        if (scaleY == 0)
                            scaleY = diffY;

                        if (m_shape != ShapeRestraint.Circle)
                        {
                            // With the Shift modifier, the axis that moved more sets one factor
                            // for both axes.
                            if (_mouse.HasFlag(eMouseButtons.ShiftMod))
                            {
                                // Use a single scaling factor for both axes
                                if (System.Math.Abs(diffX) > System.Math.Abs(diffY))
                                    scaleY = scaleX;
                                else
                                    scaleX = scaleY;
                            }

                            // A negative factor means the drag crossed the curve. The flipped flag
                            // toggles so the direction is inverted on later moves, which keeps the
                            // scale continuous past the flip.
                            if (m_scaleFlippedH && scaleX < 0)
                                m_scaleFlippedH = false;
                            else if (!m_scaleFlippedH && srcX == m_scaleSign.x && scaleX < 0)
                                m_scaleFlippedH = true;

                            if (m_scaleFlippedV && scaleY < 0)
                                m_scaleFlippedV = false;
                            else if (!m_scaleFlippedV && srcY == m_scaleSign.y && scaleY < 0)
                                m_scaleFlippedV = true;
                        }

                        if (m_shape != ShapeRestraint.Circle)
                            this.Curve.Scale(new point((float)scaleX, (float)scaleY));
                        else
                        {
                            // A circle scales only its radius, by the horizontal factor, and never
                            // below CircleMinRadius.
                            this.Curve.ControlPoints[1].x *= (float) scaleX;
                            this.Curve.ControlPoints[1].x = MathHelper.Clamp(this.Curve.ControlPoints[1].x, 
                                CircleMinRadius, float.MaxValue);
                        }
                        m_curveArea = this.GetCurveArea();
                        m_mouseClickPointInChild = m_mousePointInChild;
                        // The change event is left for MouseUpEvent so a drag raises it once
                        // rather than on every move.
                        this.UpdateSpline(this.Curve.ControlPoints, false);
                        break;

                    case SplineTool.Rotate:
                        // Fixes an odd null reference exception on some mac laptops
                        if (this.Curve == null || m_curvePoints == null || !m_curvePoints.Any()
                            || m_shape == ShapeRestraint.Circle)
                            return;
                        if (!m_toolRotate || this.Curve == null || m_mousePointInChild == null || m_mouseClickPointInChild == null)
                            break;

                        // The first move only records the fixed centre and starting direction;
                        // later moves rotate by the change in direction since the previous move.
                        if (m_curveCenter == null)
                        {
                            m_curveCenter = this.Curve.Centre();
                            m_startAngle = (float) m_curveCenter.Direction(m_mousePointInChild);
                            break;
                        }

                        var angle = (float)m_curveCenter.Direction(m_mousePointInChild);
                        var diff = angle - m_startAngle;
                        this.Curve.Rotate(diff);
                        m_startAngle = angle;

                        m_mouseClickPointInChild = m_mousePointInChild;
                        this.UpdateSpline(this.Curve.ControlPoints, false);
                        break;
                }
            }
            else
            {
                // Segment hover is checked only when no anchor is under the cursor.
                m_activeAnchor = this.GetPointUnderCursor(new point(m_mousePointInChild));
                var cache = m_highlightLineSegment;
                if (m_activeAnchor == -1 && m_mousePointInChild != null)
                {
                    float d;
                    this.PointOverSegment(m_mousePointInChild, out d, out m_highlightLineSegment);
                    var distToEnd = this.Curve.ControlPoints.Any() ? this.Curve.ControlPoints.Last().Distance(m_mousePointInChild) : double.MaxValue;
                    // When the last control point is at least as close as the segment, the
                    // highlight is dropped, so a click there appends a point instead of inserting
                    // one.
                    if (distToEnd <= d)
                        m_highlightLineSegment = -1;
                }
                else
                    m_toggleInsertionMask = false;

                if (m_activeAnchor != -1 || m_highlightLineSegment != cache)
                    this.RequireRender = true;
            }

            // Becomes the base for the next move's offset in MovePoints; the Scale and Rotate
            // early returns leave it unchanged.
            m_mousePreviousPointInChild = m_mousePointInChild;
        }

        /// <summary>
        /// Ends a gesture. A moved anchor or translate drag, a scale or rotate gesture, or a
        /// released R or S key raises OnSplineChanged, while right-click gestures never do. Then
        /// the gesture state is cleared and pinch zoom is turned back on.
        /// </summary>
        private void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            this.RequireRender = true;

            if (m_forceDeselect)
                this.DeselectSelected();

            if (!m_wasRightClick && m_mousePointInChild != null && m_mouseClickPointInChild != null)
            {
                var delta = m_mouseClickPointInChild - m_mousePointInChild;
                bool throwEvent = false;
                if (delta.x != 0 || delta.y != 0)
                {
                    if (m_moveAnchors || Tool == SplineTool.Translate)
                    {
                        throwEvent = true;
                    }
                }
                else
                {
                    // A Select Multiple click on an already selected anchor that did not move
                    // toggles it off.
                    if (m_canDeselect)
                    {
                        DeselectPoint(m_activeAnchor);
                        m_canDeselect = false;
                    }
                }
                if (Tool == SplineTool.Scale || Tool == SplineTool.Rotate || m_bThrowChangeOnMouseUp) throwEvent = true;
                if (throwEvent)
                {
                    this.ThrowOnChange();
                }
            }

            this.ResetVariables();
            // Anchor drags do not go through UpdateSpline, so Convex validity is rechecked here
            // once the drag ends.
            if (m_shape == ShapeRestraint.Convex)
                m_splineInvalid = this.IsSplineConcave();

            this.AllowPinchToZoom = true;
            var active = IDE.WindowManager.ActiveGadget as PanArea;
            if (active != null && active != this)
                active.AllowPinchToZoom = true;
        }

        /// <summary>
        /// Clears all per-gesture state and returns the tool to Default. The selection, the active
        /// anchor and the deselect-on-release flag are not touched.
        /// </summary>
        private void ResetVariables()
        {
            m_startAngle = -1;
            m_curveCenter = null;
            m_curveArea = null;
            m_scaleSign = null;
            m_scaleFlippedH = false;
            m_scaleFlippedV = false;
            m_forceDeselect = false;
            m_anchorPointBeforeMove = null;
            m_moveAnchors = false;
            m_useTool = false;
            m_toolScale = false;
            m_toolRotate = false;
            m_mousePoint = null;
            m_mouseClickPointInChild = null;
            m_mousePointInChild = null;
            m_mousePreviousPointInChild = null;
            m_selectionRect = null;
            m_initialMoveDelta = null;
            Tool = SplineTool.Default;
            m_wasRightClick = false;
            m_addedPoint = false;
            m_bThrowChangeOnMouseUp = false;
        }

        /// <summary>
        /// Returns true when the key was handled. Nothing is handled while editing is disabled. The
        /// key is also ignored unless the left button is held or a tool other than Default is
        /// active. A tool hotkey that is not allowed is reported as unhandled.
        /// </summary>
        private bool KeyDownEvent(Key _key, Scancode _scancode, KeyModifiers _modifiers, bool _repeat)
        {
            if (DisableEdit)
                return false;
			
			if ((DesktopManager.MouseButtons & eMouseButtons.Left) == 0 && Tool == SplineTool.Default)
				return false;
			
			if (Hotkey.IsPressed(RotateHotkey))
            {
                if (this.AllowRotate)
                    Tool = SplineTool.Rotate;
                return this.AllowRotate;
            }
            if (Hotkey.IsPressed(ScaleHotkey))
            {
                if (this.AllowScale)
                    Tool = SplineTool.Scale;
                return this.AllowScale;
            }
            if (Hotkey.IsPressed(TranslateHotkey))
            {
                if (this.AllowTranslate)
                    Tool = SplineTool.Translate;
                return this.AllowTranslate;
            }

            switch (_key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                    // Shift chooses one of the selection tools, depending on the other modifiers,
                    // when selection is allowed.
                    if (!this.AllowSelection)
                        return false;
                    if (_modifiers.HasFlag(KeyModifiers.LeftAlt | KeyModifiers.RightAlt))
                        Tool = SplineTool.Deselection;
                    else if (_modifiers.HasFlag(KeyModifiers.LeftControl | KeyModifiers.RightControl))
                        Tool = SplineTool.ContinuedSelection;
                    else
                        Tool = SplineTool.Selection;
                    return true;

                case Key.Escape:
                    // Escape cancels only a gesture in progress, telling listeners whether it
                    // added a point; the key is reported as handled either way.
                    if (this.OnEscape.HasListeners)
                        // Only call it if it's actually using the tool
                        if (m_useTool)
                        {
                            this.OnEscape.Throw(m_addedPoint);
                            this.ResetVariables();
                        }
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Releasing Shift drops the selection rectangle. Releasing R or S ends rotation or scaling
        /// and makes the next mouse up raise the change event. Releasing T returns the tool to
        /// Default.
        /// </summary>
        private void KeyUpEvent(Key _key, Scancode _scanCode)
        {
            if (DisableEdit)
                return;
            switch (_key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                {
                    m_selectionRect = null;
                    this.RequireRender = true;
                    Tool = SplineTool.Default;
                    break;
                }
                case Key.R: // Rotate
                {
                    Tool = SplineTool.Default;
                    m_toolRotate = false;
                    m_bThrowChangeOnMouseUp = true;
                    break;
                }
                case Key.S: // Scale
                {
                    Tool = SplineTool.Default;
                    m_toolScale = false;
                    m_bThrowChangeOnMouseUp = true;
                    break;
                }
                case Key.T: // Translate
                    Tool = SplineTool.Default;
                    break;
            }
        }

        /// <summary>
        /// Draws the grid using the visible edges from the last layout pass. In child-space mode
        /// the curve is drawn later in PostClientRenderEvent, over the grid; otherwise it is drawn
        /// here.
        /// </summary>
        private void RenderEvent(TimeSpan _deltatime, rect _contentarea)
        {
            if (this.ShowGrid)
                this.RenderGrid(this.ClientRenderRect, new rect(m_gridLeft, m_gridTop, m_gridRight, m_gridBottom, false));

            if (!m_useChildSpace)
                this.RenderSplineEditor(_contentarea);
        }

        private void PostClientRenderEvent(TimeSpan _deltatime, rect _contentarea)
        {
            this.RenderSplineEditor(_contentarea);
        }

        /// <summary>
        /// Draws the screen-space overlays: ruler labels, the drag coordinates while anchors move,
        /// the circle's radius text at its centre when no drag text was drawn, and the
        /// invalid-convex message in the top left corner.
        /// </summary>
        private void PostRenderEvent(TimeSpan _deltatime, rect _contentarea)
        {
            this.RenderRulers();

            bool rendered = false;

            if (this.ShowDragDelta)
            {
                switch (Tool)
                {
                    case SplineTool.Default:
                    case SplineTool.Translate:
                    {
                        if (this.Curve.ControlPoints.Any())
                        {
                            if (m_moveAnchors)
                            {
                                if (m_mousePoint != null)
                                {
                                    RenderDragDelta(m_mousePoint.x, m_mousePoint.y);
                                    rendered = true;
                                }
                            }
                        }
                        break;
                    }
                }
            }

            var font = this.Font.FontForCurrentDPI();
            if (!rendered && this.m_shape == ShapeRestraint.Circle)
            {
                // The centre is converted from child space to screen space by removing the clip
                // offset and then multiplying by ClipScale.
                var x = this.Curve.ControlPoints[0].x - this.Layout.ClipOffsetX;
                var y = this.Curve.ControlPoints[0].y - this.Layout.ClipOffsetY;
                TextRenderer.DrawText(Language.GetString("PhysicsShapeEditor_Radius",this.Curve.ControlPoints[1].x),
                    x * this.Layout.ClipScale, y * this.Layout.ClipScale, font, eFontAlign.Left, 
                    eFontAlign.Bottom, this.RulerColour);
            }

            if (this.m_shape == ShapeRestraint.Convex && m_splineInvalid)
            {
                TextRenderer.DrawText(Language.GetString("SplineEditor_InvalidConvex"),
                    _contentarea.left+10, _contentarea.top+10, font, eFontAlign.Left, eFontAlign.Left, this.LineErrorColour);
            }
        }
        #endregion
    }
}
