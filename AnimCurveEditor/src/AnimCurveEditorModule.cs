/*
 * Hosts an animation-curve editor: a channel list beside a graph panel where curve points and
 * Bezier tangent handles are drawn, hovered, selected, dragged and inserted. Initialise reads the
 * launch parameters, then CreateEditor builds or adopts the GUI, wires every input handler and
 * binds the curve. Mouse handlers share hover, drag and area-select state: a mouse-down picks a
 * handle, point, insert spot or empty area; mouse-over then performs the drag or area selection;
 * mouse-up ends it and closes the undo action. The value range held in m_range and the key range
 * in m_graphKeyRange set the scale and offset that CurveToGraph and GraphToCurve use for every
 * conversion between curve and screen space. The editor can run standalone in its own window or be
 * hosted by a sequence editor through ISequenceAnimCurveHost, which changes zoom, editing
 * permission and range fitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Core.CoreOS.Input;

using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Utils;
using SolbeTec.Graphics;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.KeyboardShortcuts;

using Graphics;

using CorePlugins.Attributes;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    //-----------------------------------------------------------------------------
    //
    //-----------------------------------------------------------------------------

    [ global::CorePlugins.Attributes.Module("Anim Curve Editor", "The Anim Curve editor") ]
    public partial class AnimCurveEditorModule : AnimCurveEditorBase, 
        IProvideIDE, IDisposable, IShortcutContext, IResourceEditor, ISeqAnimCurveEditor
    {
        #region IResourceEditor interface
        
        /// <summary>
        /// Exposes the IDE package given to Initialise as the resource editor's owning package.
        /// </summary>
        public ModulePackage Package => Ide;

        /// <summary>	Gets the resource ids. </summary>
        ///
        /// <returns>	The resource ids. </returns>

        public IReadOnlyList<ResourceBase> GetResourceIds() => new GMAnimCurve[] { m_animCurve };

        /// <summary>	Gets the open command. </summary>
        ///
        /// <value>	The open command. </value>

        public string OpenCommand => "open_anim_curve_editor";

        #endregion

        #region Data Members

        /// <summary>
        /// Set first in Initialise, before any check. Every later use of the window manager,
        /// including WindowInterface, goes through it.
        /// </summary>
        public ModulePackage Ide;

        #endregion

        #region Private Member vars

        private IWindowInterface WindowInterface { get { return Ide.WindowManager; } }

        List<SRange> m_defaultRanges; // List of default ranges for each channel

        public const string kIconFont = "anim_curve_icon_font";
        /// <summary>
        /// Loaded in CreateEditor from LineTextureName after the style has been applied. The thick
        /// polyline renderer uses it as the texture and takes its width and height as the source
        /// rect.
        /// </summary>
        internal TextureRef m_texLine; ///< The texture from the file
        /// <summary>
        /// The channel panel layout, item layout and item style in use. OnChannelStackLayoutUpdated
        /// swaps all three together between the Min* and Normal* CSS values, and InitEditorPanel
        /// and PopulateChannels read them.
        /// </summary>
        string m_currentPanelLayout = "AnimCurveEditorPanel_Max";
        string m_currentPanelItemLayout = "ChannelItemContent_Max";
        string m_currentPanelItemStyle = "channel_item_grid_max";
        string m_initStyleName = "animcurve_editor_style";

        /// <summary>	Gets or sets the selected segment/pair of points. </summary>
        ///
        /// <value>	The selected segments/pairs of points. </value>

        public HashSet<int> SelectedSegments { get; set; } = new HashSet<int>();
        HashSet<int> m_expandState = new HashSet<int>();

        /// <summary>	Gets or sets a value indicating whether grid is enabled. </summary>
        ///
        /// <value>	if grid is enabled <see langword="true" />, otherwise <see langword="false" />. </value>

        [CSS("grid_enabled")]
        public bool GridEnabled { get; set; } = true;

        /// <summary>	Gets or sets the name of the line texture. </summary>
        ///
        /// <value>	The name of the line texture. </value>

        [CSS("line_texture")]
        public string LineTextureName { get; set; } = "DashedLineSegment.png";

        /// <summary>	Gets or sets the graph background colour. </summary>
        ///
        /// <value>	The graph background colour. </value>

        [CSS("graph_bg_colour")]
        public Colour GraphBGColour { get; set; } = new Colour(0xFF2E2E2E);

        /// <summary>	Gets or sets the colour of the graph line. </summary>
        ///
        /// <value>	The colour of the graph line. </value>

        [CSS("graph_line_colour")]
        public Colour GraphGridLineColour { get; set; } = new Colour(0xFF232323);

        /// <summary>	Gets or sets the point colour. </summary>
        ///
        /// <value>	The point colour. </value>

        [CSS("point_select_colour")]
        public Colour PointSelectColour { get; set; } = new Colour(0xFFF1FF39);

        /// <summary>	Gets or sets the colour of the point over colour. </summary>
        ///
        /// <value>	The colour of the point over colour. </value>

        [CSS("point_over_colour")]
        public Colour PointOverColour { get; set; } = new Colour(0xFFDEDEDE);

        /// <summary>	Gets or sets the tangent over colour. </summary>
        ///
        /// <value>	The tangent over colour. </value>

        [CSS("tangent_over_colour")]
        public Colour TangentOverColour { get; set; } = new Colour(0xFFFF80FF);

        /// <summary>	Gets or sets the colour of the point fill. </summary>
        ///
        /// <value>	The colour of the point fill. </value>

        [CSS("point_fill_colour")]
        public Colour PointFillColour { get; set; } = new Colour(0xFF282828);

        /// <summary>	Gets or sets the size of the point. </summary>
        ///
        /// <value>	The size of the point. </value>

        [CSS("point_size")]
        public GUIMeasurement PointSize { get; set; } = new GUIMeasurement(6.0f, eGUIMeasurementMode.DpiPixel);

        /// <summary>	Gets or sets the size of the point select. </summary>
        ///
        /// <value>	The size of the point select. </value>

        [CSS("point_select_size")]
        public GUIMeasurement PointSelectSize { get; set; } = new GUIMeasurement(8.0f, eGUIMeasurementMode.DpiPixel);

        /// <summary>	Gets or sets the handle colour. </summary>
        ///
        /// <value>	The handle colour. </value>

        [CSS("handle_colour")]
        public Colour HandleColour { get; set; } = new Colour(0xFF989898);

        /// <summary>	Gets or sets the size of the handle. </summary>
        ///
        /// <value>	The size of the handle. </value>

        [CSS("handle_size")]
        public GUIMeasurement HandleSize { get; set; } = new GUIMeasurement(6.0f, eGUIMeasurementMode.DpiPixel);

        /// <summary>	Gets or sets the size of the insert point. </summary>
        ///
        /// <value>	The size of the insert point. </value>

        [CSS("insert_point_size")]
        public GUIMeasurement InsertPointSize { get; set; } = new GUIMeasurement(4.0f, eGUIMeasurementMode.DpiPixel);

        /// <summary>	Gets or sets the colour of the axis line when in snap mode. </summary>
        ///
        /// <value>	The colour of the axis. </value>

        [CSS("axis_colour")]
        public Colour AxisColour { get; set; } = new Colour(0xFF727272); 

        /// <summary>
        /// Channel colour presets read from the style. The code in this class does not read them.
        /// </summary>
        [CSS("channel_colours", "channel colour presets")]
        public Colour[] PresetChannelColours { get; set; }

        /// <summary>
        /// The width threshold for the compact channel layout. It is converted to screen pixels
        /// with the library window's DPI conversion and compared with the clip width of the channel
        /// panel.
        /// </summary>
        [CSS("min_panel_layout_width", "min layout width")]
        public GUIMeasurement MinPanelLayoutWidth { get; set; }

        [CSS("min_panel_layout")]
        public string MinPanelLayout { get; set; }

        [CSS("normal_panel_layout")]
        public string NormalPanelLayout { get; set; }

        [CSS("min_panel_item_layout")]
        public string MinPanelItemLayout { get; set; }

        [CSS("normal_panel_item_layout")]
        public string NormalPanelItemLayout { get; set; }

        [CSS("min_panel_item_style")]
        public string MinPanelItemStyle { get; set; }

        [CSS("normal_panel_item_style")]
        public string NormalPanelItemStyle { get; set; }

        [CSS("icon_colour")]
        public Colour IconColour { get; set; } = Colour.White;

        /// <summary>
        /// When true, RenderGrid draws only the horizontal lines. It then skips the background
        /// quad, the vertical lines and both axes.
        /// </summary>
        [CSS("grid_horizontal_only")]
        public bool GridHorizontalOnly { get; set; } = false;

        /// <summary>	Gets or sets the segment select colour. </summary>
        ///
        /// <value>	The segment select colour. </value>

        [CSS("segment_select_colour")]
        public Colour SegmentSelectColour { get; set; } = new Colour(0xFFFFFF00);

        /// <summary>
        /// When true, channels cannot be added or removed (see AllowAddRemoveChannels), so cut and
        /// duplicate do nothing.
        /// </summary>
        [CSS("sequence_editor_options_enabled")]
        public bool SequenceEditorOptionsEnabled { get; set; } = false;


        /// <summary>
        /// Grid line spacing in DPI pixels. RenderGrid converts it to whole screen pixels against
        /// the graph client.
        /// </summary>
        GUIMeasurement m_gridSpacingX = new GUIMeasurement(52.0f, eGUIMeasurementMode.DpiPixel);
        GUIMeasurement m_gridSpacingY = new GUIMeasurement(22.0f, eGUIMeasurementMode.DpiPixel);
        /// <summary>
        /// Hovered tangent handle. pointIndex holds point*2+handle, where handle 0 is the incoming
        /// (th0/tv0) handle and 1 is the outgoing (th1/tv1) one. For example, 5 means the outgoing
        /// handle of point 2. channelIndex is the channel.
        /// </summary>
        PointIndex m_mouseOverHandle = PointIndex.Undefined;
        PointIndex m_dragHandleIndex = PointIndex.Undefined;
        /// <summary>
        /// Curve-space distance from the handle to the pointer at mouse-down. DragTangentHandle
        /// subtracts it so the handle does not jump to the cursor.
        /// </summary>
        point m_dragHandleOffset = new point();

        /// <summary>
        /// One CCurveData per channel, kept in channel order by PopulateChannels. The insert-point
        /// search indexes it directly by channel index.
        /// </summary>
        List<CCurveData> m_curveData = new List<CCurveData>();

        /// <summary>
        /// The visible value (vertical) range of the graph. It changes only through SetRange, which
        /// rejects inverted spans and spans below ms_minRange.
        /// </summary>
        SRange m_range = new SRange(0, 1);
     
        bool m_bConvertCurveEnabled = true;
        bool m_bConvertKeysEnabled = true;
        
        /// <summary>
        /// Graph margins in DPI pixels, stored as left, top, right and bottom in x, y, w and h.
        /// GraphPanelLayoutUpdate insets the content area by these times the DPI conversion.
        /// </summary>
        rect m_graphMargin = new rect(36, 19, 16, 8, true);
        /// <summary>
        /// Screen pixels per curve unit on each axis, rebuilt by UpdateGraphScaleOffset. y is
        /// negative because screen y grows downward while values grow upward.
        /// </summary>
        point m_graphScale = new point();
        point m_graphOffset = new point();
        point m_graphKeyRange = new point(0.0f, 1.0f);    // Start and end of graph data in key frame space.

        /// <summary>
        /// A point clicked while already selected, without the multi-select key. It is reselected
        /// at mouse-up only if no drag moved anything, so a multi-point drag keeps the whole
        /// selection.
        /// </summary>
        PointIndex m_mouseUpSelectPt = PointIndex.Undefined;
        PointIndex m_mouseOverPoint = new PointIndex(-1, -1);
        /// <summary>
        /// Screen distance to the nearest hovered point or handle found on the last hover scan.
        /// Inserting a curve point is offered only when it exceeds kMinInsertCPDistDpiPx.
        /// </summary>
        float m_controlPtDist = float.MaxValue;
        /// <summary>
        /// Curve-space offset from the dragged point to the pointer at drag start. It is subtracted
        /// on every move so the point keeps its position relative to the cursor.
        /// </summary>
        point m_dragStartOffset = new point();
        PointIndex m_dragPointIndex = PointIndex.Undefined;

    /// <summary>
    /// Screen position and index of the curve spot where a click would insert a point.
    /// CurveInsertIndex.pointIndex is -1 when no spot is offered.
    /// </summary>
    point m_curveInsertPt = new point();
    PointIndex m_curveInsertIndex = PointIndex.Undefined;
    point m_graphMousePos = new point();
            
    /// <summary>
    /// Input-absorbing panels added by SetReadOnlyMode and destroyed when read-only mode is turned
    /// off.
    /// </summary>
    GUIBase m_channelDisableOverlay = null;
    GUIBase m_graphDisableOverlay = null;
#endregion

    #region Static Data Members
    
    /// <summary>
    /// The smallest value span SetRange accepts; requests narrower than this are ignored.
    /// </summary>
    public static float ms_minRange = 0.01f;

    /// <summary>
    /// Start delay and repeat interval for the zoom buttons' AutoRepeater, so holding a button
    /// zooms repeatedly.
    /// </summary>
    static int ms_autoRepeatStart = 350;
    static int ms_autoRepeatDelay = 75;

    static Colour s_overlayColour = Colour.NOALPHA_Black;

    static float ms_tanHRatio = 0.25f;
    /// <summary>
    /// The peak fill alpha in RenderGraphFill, reached where the curve meets the top of the
    /// channel's view range.
    /// </summary>
    static float gradientAlpha = 192.0f;
    /// <summary>
    /// The alpha applied to the curve colour of channels whose visible flag is off. Such curves are
    /// still drawn faintly, but without points or handles.
    /// </summary>
    static float kInactiveGraphAlpha = 0.1f;

    /// <summary>
    /// Selects the textured thick-polyline path in RenderGraph over a plain line strip.
    /// </summary>
    static bool ms_thickLine = true;
    static float ms_lineThickness = 8.0f;

    static bool bShowAllTangents = true;

    /// <summary>
    /// Hover pick diameter in DPI pixels. Half of it, scaled to screen pixels, is the pick radius
    /// for points and handles, and the area-select rectangle grows by that same amount.
    /// </summary>
    static float kPointDetectSizeDpiPx = 16.0f;
    static float kMinInsertCPDistDpiPx = 16.0f; /// min distance from a control point for inserting a curve point 
    static float kCurveInsertDistDpiPx = 32.0f;/// max vertical distance of mouse to generated curve point for inserting a point
    /// <summary>
    /// Largest |dot| between one tangent and the perpendicular of the other for TangentsPaired to
    /// treat the two handles as lying on one line.
    /// </summary>
    static float pairTolerance = 0.002f;

    #endregion
    #region Constructors/Destructors

    #endregion

    /// <summary>
    /// Maps each curve to its standalone editor so that opening the same curve again focuses the
    /// existing window. Hosted editors are never entered, and Dispose removes the entry.
    /// </summary>
    private static Dictionary<GMAnimCurve, AnimCurveEditorModule> OpenModules = new();

    /// <summary>
    /// True while a library window exists. RenderGraph then takes highlighted segments from
    /// SelectedSegments instead of from the selected points.
    /// </summary>
    bool LibraryWindowActive => m_libraryWindow != null;

    /// <summary>
    /// The library window, segment highlighting from it and the right-click library popups apply
    /// only to Bezier2D curves.
    /// </summary>
    bool LibraryEnabled => m_animCurve.function == eAnimCurveType.Bezier2D;

    /// <summary>
    /// Embedded curves and sequence-editor mode both block adding and removing channels.
    /// </summary>
    public override bool AllowAddRemoveChannels { get => !m_animCurve.IsEmbedded && !SequenceEditorOptionsEnabled; }

    /// <summary>
    /// Editing is always allowed when standalone. When hosted, the host's RequestEdit decides, and
    /// each drag, insert and point edit asks first.
    /// </summary>
    public override bool AllowEdit()
    {
        return m_sequenceInterface == null || m_sequenceInterface.RequestEdit();
    }

    /// <summary>
    /// Registers the editor's preference type and the icon-font names its layouts and m_insertIcon
    /// refer to. Unload removes the same names and unregisters the type.
    /// </summary>
    public static void PluginInitialised()
    {
        IconTTF.Indirection.Add("icon_ac_add_point", 0xE900);
        IconTTF.Indirection.Add("icon_ac_delete", 0xE901);
        IconTTF.Indirection.Add("icon_ac_ease", 0xE902);
        IconTTF.Indirection.Add("icon_ac_ease_in", 0xE903);
        IconTTF.Indirection.Add("icon_ac_ease_in_out", 0xE904);
        IconTTF.Indirection.Add("icon_ac_ease_out", 0xE905);
        IconTTF.Indirection.Add("icon_ac_invisible", 0xE906);
        IconTTF.Indirection.Add("icon_ac_linear", 0xE907);
        IconTTF.Indirection.Add("icon_ac_playhead", 0xE908);
        IconTTF.Indirection.Add("icon_ac_set_range", 0xE909);
        IconTTF.Indirection.Add("icon_ac_smooth", 0xE90A);
        IconTTF.Indirection.Add("icon_ac_visible", 0xE90B);
        IconTTF.Indirection.Add("icon_ac_arrow_left", 0xE90C);
        IconTTF.Indirection.Add("icon_ac_arrow_double", 0xE90D);
        IconTTF.Indirection.Add("icon_ac_apply_between", 0xE90E);
        IconTTF.Indirection.Add("icon_ac_apply_overwrite", 0xE90F);

        PreferencesManager.Register(typeof(AnimCurveEditorSettings));
    }

    /// <summary>
    /// Reverses PluginInitialised, unregistering the preferences and removing each icon name that
    /// was added there.
    /// </summary>
    public static void Unload()
    {
        PreferencesManager.Unregister(typeof(AnimCurveEditorSettings));

        IconTTF.Indirection.Remove("icon_ac_add_point");
        IconTTF.Indirection.Remove("icon_ac_delete");
        IconTTF.Indirection.Remove("icon_ac_ease");
        IconTTF.Indirection.Remove("icon_ac_ease_in");
        IconTTF.Indirection.Remove("icon_ac_ease_in_out");
        IconTTF.Indirection.Remove("icon_ac_ease_out");
        IconTTF.Indirection.Remove("icon_ac_invisible");
        IconTTF.Indirection.Remove("icon_ac_linear");
        IconTTF.Indirection.Remove("icon_ac_playhead");
        IconTTF.Indirection.Remove("icon_ac_set_range");
        IconTTF.Indirection.Remove("icon_ac_smooth");
        IconTTF.Indirection.Remove("icon_ac_visible");
        IconTTF.Indirection.Remove("icon_ac_arrow_left");
        IconTTF.Indirection.Remove("icon_ac_arrow_double");
        IconTTF.Indirection.Remove("icon_ac_apply_between");
        IconTTF.Indirection.Remove("icon_ac_apply_overwrite");
    }


    /// <summary>
    /// Parameter slots, by index: 0 curve, curve list or bookmark; 1 floating flag; 2 default
    /// ranges; 3 display scale; 4 graph client; 5 editor client; 6 margin; 7 style name; 8
    /// point-editor container; 9 sequence host; 10 channel limit. Every early exit deactivates the
    /// module through the resource editor manager.
    /// </summary>
    public void Initialise(ModulePackage _ide)
    {
        Ide = _ide;
        ContextModule = this;

        // Without parameters there is no curve to edit, so the module deactivates at once.
        if (Ide == null || Ide.Params == null)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }

        // An XmlNode in the first slot marks the startup form of the parameters; in that case no
        // editor is built.
        if (_ide.Params != null && _ide.Params.Length > 0 && _ide.Params[0] is XmlNode) // variant of parameters used on plugin startup
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }

        // Shortcuts are registered before the curve is resolved. The failure path below therefore
        // has to remove them again before deactivating.
        this.m_shortcuts = AddShortcuts();

        bool floatingWindow = false;
        // Initialise cannot reach this point with null Params, so this block always runs once the
        // checks above pass.
        if (_ide.Params != null && _ide.Params.Length > 0)
        {
            // Can open multiple anim curves at once now
            IReadOnlyList<ResourceBase> _resIds = _ide.Params[0] as IReadOnlyList<ResourceBase>;
            ResourceBase _resId = _ide.Params[0] as ResourceBase;

            // A bookmark reopens the resource it stores.
            if (_ide.Params[0] is ResourceBookmark bkmrk)
            {
                _resId = bkmrk._resourceId;
            }

            // For a list, every anim curve after the first is opened in its own editor through the
            // same open command, and this instance keeps the first. Entries that are not anim
            // curves are dropped, so an empty result leaves m_animCurve null.
            if (_resIds != null)
            {
                // Open the first one here
                var resList = _resIds.Select(_resId => _resId as GMAnimCurve).Where(_res => _res != null).ToList();
                for (int ndx = 1; ndx < resList.Count; ++ndx)
                {
                    Command.execute("open_anim_curve_editor", resList[ndx]);
                }
                m_animCurve = resList.FirstOrDefault();
            }
            else
            if (_resId != null)
            {
                m_animCurve = _resId as GMAnimCurve;
            }
            // Slot 1 chooses a floating window over docking in the current workspace. It only
            // matters when InitEditorWindow builds the windows.
            if (_ide.Params.Length > 1 && _ide.Params[1] is bool)
                floatingWindow = (bool)_ide.Params[1];
            if (_ide.Params.Length >= 3)
            {
                // Each point gives a default range as x = min and y = max. CreateEditor later
                // widens each channel's view range to include it.
                var ranges = _ide.Params[2] as IEnumerable<point>;
                if (ranges != null)
                {
                    m_defaultRanges = ranges.Select(_pt => new SRange(_pt.x, _pt.y)).ToList();
                }
                if (_ide.Params.Length >= 4 && _ide.Params[3] is float)
                    ValueDisplayScale = (float)_ide.Params[3];
            }
            // Slots 4 and 5 let a host supply the graph and channel containers. When both are
            // given, no editor window is created.
            if (_ide.Params.Length >= 5)
                m_graphClient = _ide.Params[4] as GUIBase;
            if (_ide.Params.Length >= 6)
            {
                m_editorClient = _ide.Params[5] as GUIBase;
                m_editorClient.OnPostLayoutUpdate.DoEveryTime(OnChannelStackLayoutUpdated);
            }
            if (_ide.Params.Length >= 7)
                m_graphMargin = _ide.Params[6] as rect;
            if (_ide.Params.Length >= 8)
                m_initStyleName = _ide.Params[7] as string;
            if (_ide.Params.Length >= 9)
                m_selectedPointContainer = _ide.Params[8] as GUIBase;
            // With a sequence host present, the host's module becomes the context module. The
            // editor also stays out of OpenModules, so several hosted editors may show one curve.
            if (_ide.Params.Length >= 10)
            {
                m_sequenceInterface = _ide.Params[9] as ISequenceAnimCurveHost;
                if (m_sequenceInterface != null)
                {
                    ContextModule = m_sequenceInterface.GetModuleOwner();
                }
            }

            // An int in slot 10 sets MaxEnabledChannels; any other type leaves it unchanged.
            if (_ide.Params.Length >= 11 && _ide.Params[10] is int)
                MaxEnabledChannels = (int)_ide.Params[10];

            // A standalone request for a curve that already has a standalone editor brings that
            // editor's window into view and focus. This instance then treats the curve as missing
            // and shuts itself down.
            if (m_sequenceInterface == null && m_animCurve != null && OpenModules.TryGetValue(m_animCurve, out var module))
            {
                if (module.m_editorWindow != null)
                {
                    Ide.WindowManager.PanToGadget(module.m_editorWindow);
                    Ide.WindowManager.SetFocus(module.m_editorWindow);
                }
                m_animCurve = null;
            }

            // No usable curve: undo the shortcut registration made above, then deactivate.
            if (m_animCurve == null)
            {
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }
        }

        // Floating mode is only read when parameters were present; otherwise it stays false.
        CreateEditor(m_animCurve, floatingWindow);

        // Only standalone editors are registered as the curve's open editor and as a bookmark
        // target for the open command.
        if (m_sequenceInterface == null)
        {
            OpenModules[m_animCurve] = this;

            Command.execute("register_bookmark_type", this, "open_anim_curve_editor");
        }
    }

    /// <summary>
    /// The setter requests a graph redraw only when the hovered handle actually changes, so
    /// repeated hover events with no change cost nothing.
    /// </summary>
    PointIndex MouseOverHandle { get { return m_mouseOverHandle; }
                                set { if (value != m_mouseOverHandle) { m_mouseOverHandle = value; m_graphPanel.RequireRender = true; } } }

    /// <summary>
    /// Non-null only when exactly one channel is selected. SetRange stores the new view range into
    /// this curve, and the library window requires it.
    /// </summary>
    CCurveData ActiveCurve
    {
        get
        {
            var sel = m_channelStack.SelectedChannels;
            return (sel.Count == 1) ? m_curveData.Find(_cd => _cd.m_channel == sel[0]) : null;
        }
    }

    /// <summary>	Gets the active channel. </summary>
    ///
    /// <value>	The active channel. </value>

    public GMAnimCurveChannel ActiveChannel
    {
        get { return m_channelStack.ActiveChannel; }
    }

    /// <summary>	Gets the zero-based index of the active channel. </summary>
    ///
    /// <value>	The zero-based index of the active channel. </value>

    public int ActiveChannelIndex
    {
        // Resolves the channel stack's active channel to its position in the curve, or -1 when
        // there is none.
        get
        {
            var channel = ActiveChannel;
            return (channel != null) ? m_animCurve.channels.IndexOf(channel) : -1;
        }
    }

    private float RangeMin { get { return m_range.min; } }
    private float RangeMax { get { return m_range.max; } }
    /// <summary>
    /// The current value span, used for zoom factors, pan distances and the ZoomOut limit.
    /// </summary>
    private float RangeSpan { get { return m_range.max - m_range.min; } }

    #region Methods
    /// <summary>
    /// Both checks reject the request silently, so callers such as ZoomIn and PanRange cannot
    /// invert or collapse the range. For example, SetRange(1, 1.005) does nothing because its span
    /// is below 0.01.
    /// </summary>
    private void SetRange(float _min, float _max)
    {
        if (_max <= _min) // cannot be less than
        {
            return;
        }
        if (_max - _min < ms_minRange) // cannot be less than the minimum range
        {
            return;
        }

        // Rounding to two decimals affects only the labels; the stored range keeps full precision.
        // For example, 0.123 is shown from 0.12.
        float rmin = (float)Math.Round(_min * 100.0f) * 0.01f;
        float rmax = (float)Math.Round(_max * 100.0f) * 0.01f;
        m_rangeMinLabel.Caption = RangeLabelString(rmin);
        m_rangeMaxLabel.Caption = RangeLabelString(rmax);

        m_range.min = _min;
        m_range.max = _max;

        m_graphPanel.RequireRender = true;

        // Keeps an open range popup in step with zoom and pan, shown in display units (range times
        // ValueDisplayScale).
        if (m_rangePopUpper != null) m_rangePopUpper.Text = (RangeMax * ValueDisplayScale).ToString();
        if (m_rangePopLower != null) m_rangePopLower.Text = (RangeMin * ValueDisplayScale).ToString();

        // With a single selected channel, the new range is also remembered as that channel's view
        // range.
        var curve = ActiveCurve;
        if (curve != null)
        {
            curve.ViewRange = new SRange(m_range.min, m_range.max);
        }
    }

    /// <summary>	Range label string. </summary>
    /// <param name="_rangeVal">	The range value. </param>
    /// <returns>	A string. </returns>

    private string RangeLabelString(float _rangeVal)
    {
        // The value is shown in display units. Magnitudes below 10 get up to two decimals, below
        // 1000 one decimal, then K or M suffixes. For example, 2500 shows as "2.5K" and 3,400,000
        // as "3.4M".
        _rangeVal *= ValueDisplayScale;

        string sRangeVal;
        float absVal = Math.Abs(_rangeVal);
        if (absVal < 10.0f) {
            sRangeVal = string.Format("{0:0.##}", _rangeVal );
        } else if (absVal < 1000.0f) {
            sRangeVal = string.Format("{0:0.#}", _rangeVal);
        } else if (absVal < 1000000.0f) {
            sRangeVal = string.Format("{0:0.##}K", _rangeVal / 1000.0f);
        } else {
            sRangeVal = string.Format("{0:0.##}M", _rangeVal / (1000.0f * 1000.0f));
        }
        return sRangeVal;
    }

    /// <summary>
    /// Sets up the channel panel in the editor client under the current panel layout (the normal or
    /// the minimum one, chosen by width): the channel stack of the curve, made once and added to the
    /// client, which PopulateChannels then fills.
    /// </summary>
    private void InitEditorPanel()
    {
        // The channel stack is created once per editor. Later calls, made when the panel layout
        // switches, only change its layout id.
        if (m_channelStack == null)
        {
            m_channelStack = new ChannelStack(m_animCurve, this, m_editorClient, Ide.WindowManager);
            m_channelStack.Top = GUIMeasurement.NativePixels(0.0f);
            m_editorClient.HandleMouseEvents = true;
            m_editorClient.AddChildGadget(m_channelStack);
        }
        // Takes whichever panel layout OnChannelStackLayoutUpdated last chose.
        m_channelStack.LayoutID = new LayoutID(m_currentPanelLayout);
    }

    // .. Create brand new
    private void CreateEditor(GMAnimCurve _animCurve, bool _floatingWindow)
    {
        // The style is applied before the line texture loads, because LineTextureName is one of
        // the CSS-bound properties the style can set.
        StyleManager.Set(this, m_initStyleName);
        m_texLine = TextureManager.Load(GUIStyle.ResolveGUIPath(LineTextureName));

        // Always true here, so InitEditorWindow builds the compact single-window layout.
        bool bCompactLayout = true;

        // A host that supplies both containers gets no windows of its own.
        if (m_graphClient == null && m_editorClient == null) {
            InitEditorWindow(_floatingWindow, bCompactLayout);
        }

        // The stack must exist before the curve's first channel is added below, because AddChannel
        // sets its expand state and selects the new channel.
        InitEditorPanel();

        // Automatically add the first channel if there is not already one.
        if (m_animCurve.channels.Count == 0)
            AddChannel();

        // Generate the graph editor panel/window.
        List<IGadget> gglist = Ide.WindowManager.CreateLayout("AnimCurveGraphPanel");
        // The graph layout's first gadget is added under the graph container. The named gadgets
        // inside it are looked up and cached as fields.
        var graphPanel = gglist[0] as GUIBase;

        m_graphClient.AddChildGadget(graphPanel);
        m_graphPanel = graphPanel.FindGadget<PanArea>("pan_area", true);
        m_nameLabel = graphPanel.FindGadget<Label>("name_label", true);
        m_zoomIn = graphPanel.FindGadget<Button>("zoom_in", true);
        m_zoomOut = graphPanel.FindGadget<Button>("zoom_out", true);
        m_zoomFit = graphPanel.FindGadget<Button>("zoom_fit", true);
        m_rangeMinLabel = graphPanel.FindGadget<Label>("range_label_min", true);
        m_rangeMaxLabel = graphPanel.FindGadget<Label>("range_label_max", true);
        m_rangeMinLabel.FontSize = 7;
        m_rangeMaxLabel.FontSize = 7;
        m_rangeButton = graphPanel.FindGadget<Button>("range_button", true);
        m_addCurveButton = graphPanel.FindGadget<Button>("add_curve", true);
        m_curveTypeButton = graphPanel.FindGadget<Button>("curve_type", true);
        m_globalVisCheck = graphPanel.FindGadget<CheckBox>("global_vis_check", true);
        m_globalTrashButton = graphPanel.FindGadget<Button>("global_trash", true);

        // Holding the zoom buttons repeats the zoom.
        m_zoomIn.AutoRepeater = new AutoRepeater(ms_autoRepeatStart, ms_autoRepeatDelay);
        m_zoomOut.AutoRepeater = new AutoRepeater(ms_autoRepeatStart, ms_autoRepeatDelay);

        // Only vertical panning and scrolling move the view, because the horizontal axis always
        // spans key space 0..1. InputOnlyMode makes the pan area report input without moving
        // content itself.
        m_graphPanel.AllowVerticalScrolling = true;
        m_graphPanel.AllowHorizontalScrolling = false;
        m_graphPanel.AltZoom = true;
        m_graphPanel.WheelScrollIncrement = 0.1f;
        m_graphPanel.MouseMoveIncrement = -0.05f;
        m_graphPanel.WheelZoomIncrement = 0.5f;

        m_graphPanel.InputOnlyMode = true;

        // A vertical pan shifts the value range. The sign is flipped so content follows the
        // gesture.
        m_graphPanel.OnPanInput.DoEveryTime((float _panX, float _panY) =>
        {
            if (_panY != 0.0f)
                PanRange(-_panY);
        });

        // Standalone, every zoom input zooms. Hosted, only the alternate zoom does, leaving plain
        // zoom input to the host.
        m_graphPanel.OnZoomInput.DoEveryTime((float _zoomAdjust, bool _altZoom) =>
        {
            if (m_sequenceInterface == null || _altZoom)  // Free zoom
            { 
                if (_zoomAdjust > 0.0f)
                    ZoomIn(_zoomAdjust);
                else
                if (_zoomAdjust < 0.0f)
                    ZoomOut(-_zoomAdjust);
            }
        });
        m_graphPanel.OnMultiGesture.DoEveryTime(GraphMultigesture);
        m_graphPanel.OnFingerUp.DoEveryTime(GraphFingerUp);

        m_graphPanel.HandleMouseEvents = true;
        m_graphPanel.OnMouseDown.DoEveryTime(GraphMouseDownEvent);
        m_graphPanel.OnMouseUp.DoEveryTime(GraphMouseUpEvent);
        m_graphPanel.OnMouseOver.DoEveryTime(GraphMouseOverEvent);
        m_graphPanel.OnMouseMove.DoEveryTime(GraphMouseMoveEvent);
        m_graphPanel.OnMouseLeftDoubleClick.DoEveryTime(GraphMouseDoubleClick);
        m_graphPanel.OnKeyDown.DoEveryTime(GraphOnKeyDown);
        // Registered with DoFirst rather than DoEveryTime, so the host hears about wheel events
        // before any other wheel handler.
        m_graphPanel.OnMouseWheel.DoFirst(GraphMouseWheelEvent);

        m_zoomIn.OnButtonClick.DoEveryTime(() => ZoomIn(1, false));
        m_zoomOut.OnButtonClick.DoEveryTime(() => ZoomOut(1, false));
        m_zoomFit.OnButtonClick.DoEveryTime(() => ZoomCentreFit());

        m_rangeButton.OnButtonClick.DoEveryTime(() => ShowRangePopup());
        m_addCurveButton.OnButtonClick.DoEveryTime(AddChannel);
        m_curveTypeButton.OnButtonClick.DoEveryTime(MenuLibraryClicked);
        m_globalVisCheck.OnUpdated.DoEveryTime(MenuVisibleToggle);
        m_globalTrashButton.OnButtonClick.DoEveryTime(MenuTrashClicked);

        // Builds the channel items and the per-channel CCurveData list. The default-range step
        // below depends on that list.
        PopulateChannels();

        // Set up default ranges if present.
        if (m_defaultRanges != null) {
            // For each channel that has a supplied default range, its view range grows to cover
            // both ranges. For example, a graph range of 0.2..0.8 with a default of 0..1 gives a
            // view of 0..1.
            for (int ndx = 0; ndx < Math.Min(m_defaultRanges.Count, m_curveData.Count); ++ndx) {
                var curData = m_curveData[ndx];
                var ch = curData.GetGraphRange();

                ch.min = Math.Min(m_defaultRanges[ndx].min, ch.min);
                ch.max = Math.Max(m_defaultRanges[ndx].max, ch.max);
                curData.ViewRange = ch;
            }
        }

        // The initial view fits all channels through ZoomCentreFit.
        SetViewRange();
        SetSelectedCurveLabel();

        // Changing the channel selection drops every selected point and tells listeners.
        m_channelStack.OnSelectionChanged.DoEveryTime(() =>
        {
            m_selectedPts.Clear();
            OnSelectedPointsChanged.Throw();
            m_graphPanel.RequireRender = true;
            SetSelectedCurveLabel();
        });

        m_graphPanel.OnClientRender.DoEveryTime(GraphPanelRender);
        m_graphPanel.OnLayoutUpdate.DoEveryTime(GraphPanelLayoutUpdate);

        // The glyph drawn where a click would insert a point; RenderGraphs tints it with the
        // target channel's colour.
        m_insertIcon = new IconTTF(kIconFont, "icon_ac_add_point");
        m_insertIcon.FontSize = 13;

        // Curve and channel change notifications arrive at AnimCurve_OnChanged. Dispose stops
        // watching.
        m_animCurve.StartWatchingForChange(AnimCurve_OnChanged);
        // An embedded curve's window title combines the name of its owner's parent, its own name
        // and a localised suffix.
        if (m_animCurve.IsEmbedded)
        {
            var name = m_animCurve.name;
            var parentname = m_animCurve.parent?.parent?.name ?? string.Empty;
            var templatedtitle = string.Format("{0}: {1} ({2})", parentname, name, Language.GetString("AnimCurve_EmbeddedCurveName"));

            if (m_editorWindow != null)
                m_editorWindow.Title = templatedtitle;
        }

        // Binding comes after the gadgets exist so that their bound labels resolve against this
        // curve.
        BindAnimCurve(_animCurve);

        OnSelectedPointsChanged.DoEveryTime(UpdateSelectedPointDisplay);
        // Selecting a point while no channel is active makes that point's channel the selected
        // one.
        OnPointSelected.DoEveryTime((_ptIndex) =>
        {
            if (ActiveChannel == null)
            {
                var ch = m_animCurve.GetChannel(_ptIndex.channelIndex);
                if (ch != null)
                    m_channelStack.SelectChannel(ch);
            }
        });

        // Closing the editor window removes the shortcuts and deactivates the module, just as the
        // failed-start path does.
        if(m_editorWindow!=null)
            m_editorWindow.OnDestroyed.DoEveryTime(_g =>
            {
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            });

        // A separate graph window exists only in the non-compact layout; closing it also closes
        // the editor window.
        if (m_graphWindow != null)
        {
            m_graphWindow.OnCloseBegin.DoEveryTime(() => { m_editorWindow?.Close(); });
        }

        // Deleting the curve closes the editor window, and Dispose unsubscribes.
        m_animCurve.OnDeleted += AnimCurve_OnDeleted;
    }

    /// <summary>
    /// Creates the editor and graph containers, either as one compact layout window or as two
    /// chained windows. It then docks or floats the main window, focuses it and pans to it.
    /// </summary>
    void InitEditorWindow(bool _floatingWindow, bool _bCompactLayout)
    {
        List<IGadget> windows;
        TabItem tab = Ide.WindowManager.CurrentWorkspace;

        // The compact layout window holds both cells, found by name.
        if (_bCompactLayout)
        {
            windows = Ide.WindowManager.CreateLayout("AnimCurveEditor_Compact");
            m_editorWindow = windows[0] as Window;
            m_editorClient = m_editorWindow.FindGadget("editor_cell", true);
            m_graphClient = m_editorWindow.FindGadget("graph_cell", true);
        }
        else
        {
            m_editorWindow = new Window(eWindowFlags.None | eWindowFlags.ResizeButton | eWindowFlags.None | eWindowFlags.CloseButton | eWindowFlags.None);
            m_editorWindow.StyleName = "animcurve_editor_window";

            Ide.WindowManager.SetOwner(m_editorWindow);

            m_editorClient = m_editorWindow.ClientPanel;

            m_graphWindow = new Window(eWindowFlags.None | eWindowFlags.ResizeButton | eWindowFlags.None | eWindowFlags.CloseButton | eWindowFlags.None);
            m_graphWindow.StyleName = "animcurve_graph_window";

            Ide.WindowManager.SetOwner(m_graphWindow);

            m_graphClient = m_graphWindow.ClientPanel;

            m_graphWindow.WindowTitleBar.LabelBindPropertyName = "name";

        }

        // Watches the channel container's layout so the channel panel can switch between compact
        // and normal layouts as its width changes.
        m_editorClient.OnPostLayoutUpdate.DoEveryTime(OnChannelStackLayoutUpdated);

        m_editorWindow.WindowTitleBar.LabelBindPropertyName = "name";

        // Floating windows are added freely; docked ones become a chain root in the workspace that
        // was current on entry.
        if (_floatingWindow)
            Ide.WindowManager.AddWindow(m_editorWindow, false);
        else
        {
            Ide.WindowManager.AddChainRoot(m_editorWindow, tab);

            if (!_bCompactLayout) {
                Ide.WindowManager.AddChainLink(m_editorWindow, m_graphWindow, null);
            }
        }

        Ide.WindowManager.SetFocus(m_editorWindow);
        Ide.WindowManager.PanToGadget(m_editorWindow);
    }

    /// <summary>
    /// Redraws both panels, then shows the selected-point editor only when exactly one point is
    /// selected and its channel exists. It fills the editor with that point's values in display
    /// units.
    /// </summary>
    void UpdateSelectedPointDisplay()
    {
        m_channelStack.RequireRender = true;
        if (m_graphPanel != null)
            m_graphPanel.RequireRender = true;

        if (m_selectedPointEditor == null)
            return;

        // With zero or several points selected, the editor is hidden rather than destroyed.
        if (m_selectedPts.Count == 1)
        {
            var selPt = m_selectedPts.First();
            var channel = m_animCurve.GetChannel(selPt.channelIndex);
            if (channel != null)
            {
                var point = channel?.GetPoint(selPt.pointIndex);
                if (point != null)
                {
                    m_selectedPointEditor.SetName(channel.name, " ");
                    m_selectedPointEditor.UpdatePointLabels(point, ValueDisplayScale);
                    
                }
                SelectedPointEditorToggle(true);
            }
        }
        else SelectedPointEditorToggle(false);
    }

    /// <summary>
    /// Text edits from the point editor apply only to a single selected point, and only when
    /// editing is allowed.
    /// </summary>
    void EditSelectedPoint(string _value, TextBox _textbox)
    {
        if (!AllowEdit())
            return;

        // With several points selected, the edit is ignored.
        if (m_selectedPts.Count == 1)
        {
            PointIndex ptIndex = m_selectedPts.First();
            m_selectedPointEditor.EditPoint(_value, _textbox, m_animCurve, ptIndex.channelIndex, ptIndex.pointIndex, this);
        }
    }

    /// <summary>
    /// The flags and label are stored even when the buttons are not present, so the state is kept
    /// for whoever reads these fields.
    /// </summary>
    public void EnableSequenceButtons(bool _bCanConvertToCurve, bool _bCanConvertToKeys, string _convertCurveLabel)
    {
        if (m_convertToKeysButton != null)
            m_convertToKeysButton.Deactivated = !_bCanConvertToKeys;
        if (m_convertToCurveButton != null)
        {
            m_convertToCurveButton.Deactivated = !_bCanConvertToCurve;
            m_convertToCurveButton.LocalisedLabel = _convertCurveLabel;
        }
        m_bConvertCurveEnabled = _bCanConvertToCurve;
        m_bConvertKeysEnabled = _bCanConvertToKeys;
        m_convertCurveBtnText = _convertCurveLabel;
    }

    /// <summary>
    /// Sets where curve x 0 and 1 fall as fractions of the graph width. For example, (0.25, 0.75)
    /// on a 400-pixel area maps x 0 to left+100 and x 1 to left+300.
    /// </summary>
    public void SetAnimCurveSequenceRange(float _start, float _end)
    {
        m_graphKeyRange = new point(_start, _end);
    }

    /// <summary>
    /// The host gives margins in screen pixels, while m_graphMargin holds DPI pixels, hence the
    /// reciprocal. Only the left and right margins change.
    /// </summary>
    public void SetSequencePixelMargins(float _left, float _right)
    {
        float recip = 1.0f/m_graphPanel.DPIPixelToScreenConversion;
        m_graphMargin.x = _left * recip;
        m_graphMargin.w = _right * recip;

        rect contentRect = m_graphPanel.RelativeContentRect;
        // Recomputes the graph area and scale at once rather than waiting for the next layout
        // pass.
        GraphPanelLayoutUpdate(true, contentRect, null);
    }

    public void ShowRangeDialog(point _screenPos)
    {
        ShowRangePopup(_screenPos);
    }

    bool m_bReadOnlyMode = false;
    /// <summary>
    /// Switching to read-only adds input-absorbing overlays over the graph and channel panels;
    /// switching back destroys them. Repeating the current mode does nothing.
    /// </summary>
    public void SetReadOnlyMode(bool _readOnly)
    {
        if (_readOnly == m_bReadOnlyMode)
            return;

        m_bReadOnlyMode = _readOnly;
        // Each overlay is created only if its panel exists and no overlay is present yet.
        if (m_bReadOnlyMode)
        {
            // Set up the graph overlay
            if (m_graphPanel != null && m_graphDisableOverlay == null)
            {
                // The graph overlay is placed through the "graph_panel_overlay" layout id in the
                // graph panel's parent.
                GUIBase parent = m_graphPanel.parent;
                m_graphDisableOverlay = new ScrollPanel();
                m_graphDisableOverlay.ContentColour = s_overlayColour;
                m_graphDisableOverlay.HandleMouseEvents = true;
                m_graphDisableOverlay.LayoutID = new LayoutID("graph_panel_overlay");
                parent.AddGadget(m_graphDisableOverlay);
            }

            // Set up the channel overlay
            if (m_channelPanel != null && m_channelDisableOverlay == null)
            {
                m_channelDisableOverlay = new ScrollPanel();
                m_channelDisableOverlay.HandleMouseEvents = true;
                m_channelPanel.parent.AddChildGadget(m_channelDisableOverlay);

                if (m_curveTypeButton != null)
                {
                    m_curveTypeButton.Deactivated = true;
                }
            }
        }
        else
        {
            // Both overlays are destroyed and cleared, so the next switch to read-only builds
            // fresh ones.
            m_channelDisableOverlay?.Destroy();
            m_channelDisableOverlay = null;

            m_graphDisableOverlay?.Destroy();
            m_graphDisableOverlay = null;
        }
    }
    #region IDisposable interface

    bool m_disposed; ///< Class is already disposed

    /// <summary>
    /// Runs the managed teardown once, then skips the finaliser.
    /// </summary>
    public void Dispose()
    {
        Dispose( true ); // true here to release managed resources.
        GC.SuppressFinalize( this );
    }

    /// <summary>
    /// Teardown order: unregister the curve and its event handlers, and cancel any undo action left
    /// open by an unfinished drag. Then destroy the channel stack, the point editor and every child
    /// of both containers. A second call, or a call from the finaliser, only sets the disposed
    /// flag.
    /// </summary>
    protected virtual void Dispose( bool disposing )
    {
        if(!m_disposed)
        {
            if (disposing)
            {
                if (m_animCurve != null)
                {
                    // Only standalone editors were registered in OpenModules.
                    if (m_sequenceInterface == null)
                        OpenModules.Remove(m_animCurve);

                    m_animCurve.StopWatchingForChange(AnimCurve_OnChanged);
                    m_animCurve.OnDeleted -= AnimCurve_OnDeleted;
                    m_animCurve = null;
                    // An undo action still open means a drag never reached mouse-up, so the action
                    // is cancelled rather than committed.
                    if (m_undoActionId != Guid.Empty)
                    {
                        UndoManager.CancelUndoableAction(m_undoActionId);
                        m_undoActionId = Guid.Empty;
                    }
                }

                // Detaches the layout watcher added by Initialise or InitEditorWindow before the
                // container is released.
                if (m_editorClient != null)
                {
                    m_editorClient.OnPostLayoutUpdate.Remove(OnChannelStackLayoutUpdated);
                }

                if (m_channelStack != null)
                {
                    m_channelStack.Destroy();
                    m_channelStack = null;
                }
                if( m_selectedPointEditor != null )
                {
                    m_selectedPointEditor.Destroy();
                    m_selectedPointEditor = null;
                }
                // Destroys children one by one from the front until none remain, so the loop does
                // not rely on a changing index.
                if ( m_editorClient?.ChildGadgets != null )
                {
                    while (m_editorClient.ChildGadgets.Count > 0)
                    {
                        m_editorClient.ChildGadgets[0].Destroy();
                    }
                    m_editorClient = null;
                }
                if (m_graphClient?.ChildGadgets != null)
                {
                    while (m_graphClient.ChildGadgets.Count > 0)
                    {
                        m_graphClient.ChildGadgets[0].Destroy();
                    }
                    m_graphClient = null;
                }
                m_editorWindow = null;
            } 
            m_disposed = true;
        }
    }

    /// <summary>	Finaliser. </summary>

    ~AnimCurveEditorModule()
    {
        // The finaliser path releases nothing and only marks the object disposed.
        Dispose(false);
    }

    #endregion


    #region Private Member vars

    /// <summary>
    /// GUI gadgets found or created by CreateEditor and the popups. None of these is set in
    /// Initialise.
    /// </summary>
    GUIBase m_channelPanel;
    CheckBox m_globalVisCheck;
    Button m_globalTrashButton;
    Button m_curveTypeButton;
    Button m_convertToKeysButton;
    Button m_convertToCurveButton;
    string m_convertCurveBtnText;

    Window m_graphWindow = null;
    public Window m_editorWindow = null;
    PanArea m_graphPanel;
    TextBox m_nameTextbox;
    Label m_nameLabel;
    Button m_zoomIn;
    Button m_zoomOut;
    Button m_zoomFit;
    Label m_rangeMinLabel;
    Label m_rangeMaxLabel;
    Button m_rangeButton;
    Button m_addCurveButton;
    IconTTF m_insertIcon;

    PopupWindow m_rangePopup;
    NumericTextBox m_rangePopUpper;
    NumericTextBox m_rangePopLower;

    GUIBase m_selectedPointContainer;
    ChannelPointItem m_selectedPointEditor;

    GUIBase m_editorClient;
    GUIBase m_graphClient;

    ChannelStack m_channelStack;

    /// <summary>
    /// Null when standalone. When set, editing permission, zoom behaviour, range fitting and mouse
    /// forwarding all defer to the host.
    /// </summary>
    ISequenceAnimCurveHost m_sequenceInterface = null;

    /// <summary>
    /// Shortcuts registered by this instance. They are removed on every shutdown path, then set to
    /// null.
    /// </summary>
    Shortcut[] m_shortcuts;

    #endregion

    #region Event Handlers 

    /// <summary>
    /// Grows the range to include a value outside it, on whichever side is exceeded. For example,
    /// 12 with range 0..10 gives 0..12.
    /// </summary>
    void PropertyRangeChanged(float _py)
    {
        if (_py > RangeMax)
            SetRange(RangeMin, _py);
        else if (_py < RangeMin)
            SetRange(_py, RangeMax);
    }

    /// <summary>
    /// Opens the host's channel context menu at the mouse. It requires a sequence host.
    /// </summary>
    void Shortcut_ShowChannelMenu()
    {
        m_sequenceInterface.AnimCurve_BuildContextMenu().ActivateMenuAtMousePos(m_editorClient, false);
    }

    /// <summary>
    /// Sets every channel's visible flag to the checkbox state as one undoable action over the
    /// channel list.
    /// </summary>
    void MenuVisibleToggle(bool _checked)
    {
        UndoManager.DoUndoableAction("Channels Visible", m_animCurve.channels, () =>
        {
            // Set all channel visible checkboxes
            foreach (var channel in m_animCurve.channels)
            {
                channel.visible = _checked;
            }
        });
    }

    void MenuTrashClicked()
    {
        DeleteAllChannels();
    }

    private AnimCurveLibraryWindow m_libraryWindow = null;
    /// <summary>
    /// The curve-type button opens the library window.
    /// </summary>
    void MenuLibraryClicked()
    {
        ShowLibraryWindow();
    }

    /// <summary>
    /// Any existing library window is replaced. If no visible channel is active, the first visible
    /// channel is selected. If none exists, no window opens.
    /// </summary>
    void ShowLibraryWindow(bool _bHideCurveType = false)
    {
        m_libraryWindow?.Destroy();

        // Selecting a channel changes ActiveCurve, which is why the same test is repeated below.
        if (ActiveCurve == null || !ActiveCurve.m_channel.visible)
        {
            var firstchan = m_animCurve.channels.FirstOrDefault( (_chan) => _chan.visible );
            if(firstchan!=null)
                m_channelStack.SelectChannel(firstchan);
        }
        if (ActiveCurve == null || !ActiveCurve.m_channel.visible)
        {
            return;
        }

        var lib = new AnimCurveLibraryWindow(this, m_animCurve, _bHideCurveType );
        // Clears the field only when the destroyed window is still the current one, so a replaced
        // window cannot clear its successor.
        lib.OnDestroyed.DoEveryTime((_g) => { if (_g == m_libraryWindow) m_libraryWindow = null; });

        m_libraryWindow = lib;
        // In hosted mode there is no editor window, so focus returns to the channel container.
        m_libraryWindow.FocusParent = m_editorWindow ?? m_editorClient;

        point posWorkspace = new point(IDE.WindowManager.MouseX, IDE.WindowManager.MouseY);

        lib.ActivateAt(posWorkspace, null, true, false, -1, true);
    }

    /// <summary>
    /// Picks the compact or normal channel layout by comparing the panel's clip width with
    /// MinPanelLayoutWidth. A change rebuilds the channel panel after the current layout pass.
    /// </summary>
    void OnChannelStackLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
    {
        // The threshold is measured with the library window's DPI conversion, so nothing is
        // switched while no library window is open.
        if (m_libraryWindow == null)
            return;

        float clipWidth = _clipArea.w;
        float minLayoutSw = GUILayout.CalculateValue(m_libraryWindow.DPIPixelToScreenConversion, MinPanelLayoutWidth);

        bool layoutChange = false;
        // The Min or Normal values are assigned only when they differ from the current layout, so
        // a steady width does not rebuild repeatedly.
        if (clipWidth <= minLayoutSw && m_currentPanelLayout != MinPanelLayout)
        {
            m_currentPanelLayout = MinPanelLayout;
            m_currentPanelItemLayout = MinPanelItemLayout;
            m_currentPanelItemStyle = MinPanelItemStyle;
            layoutChange = true;
        }
        else if (clipWidth > minLayoutSw && m_currentPanelLayout != NormalPanelLayout)
        {
            m_currentPanelLayout = NormalPanelLayout;
            m_currentPanelItemLayout = NormalPanelItemLayout;
            m_currentPanelItemStyle = NormalPanelItemStyle;
            layoutChange = true;
        }
        if (layoutChange)
        {
            // Deferred through OnPostLayout.DoOnce, so the panel is rebuilt once after the running
            // layout pass instead of inside it.
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                InitEditorPanel();
                PopulateChannels();
                UpdateCurveIcon();

                    // Force top-down layout update
                m_editorClient.UpdateLayout(false);

                    // Rebind the animcurve because the channels within will be out of date!
                BindAnimCurve(m_animCurve);
            });
        }
    }

    /// <summary>	Binds an animation curve. </summary>
    /// <param name="_curve">	The curve. </param>

    void BindAnimCurve(GMAnimCurve _curve)
    {
        // A window binding covers both containers inside it. Without windows, each host container
        // is bound separately.
        if (m_editorWindow != null)
        {
            m_editorWindow.BindModelObject(_curve);
        }
        else
        {
            m_graphClient.BindModelObject(_curve);
            m_editorClient.BindModelObject(_curve);
        }
        if (m_graphWindow != null)
        {
            m_graphWindow.BindModelObject(_curve);
        }
    }
    #endregion 

    /// <summary>
    /// The graph title shows nothing with no channel selected, the channel name with one, and a
    /// localised "multiple" text with more.
    /// </summary>
    void SetSelectedCurveLabel()
    {
        var selChans = m_channelStack.SelectedChannels;
        string caption = string.Empty;
        if (selChans.Count >= 1)
        {
            if (selChans.Count > 1)
                caption = Language.GetString("AnimCurveEditor_MultipleCurves");
            else
                caption = selChans[0].name;
        }
        m_nameLabel.Caption = caption;
    }

    /// <summary>
    /// Closing the editor window leads to deactivation through its OnDestroyed handler.
    /// </summary>
    private void AnimCurve_OnDeleted(object _sender)
    {
        //Deleted. Close the editor.
        m_editorWindow?.Close();
    }

    /// <summary>
    /// Repopulates the channel stack, then rebuilds m_curveData in current channel order. Existing
    /// entries are reused, so their view ranges survive. Entries for removed channels are dropped,
    /// and new channels get fresh entries.
    /// </summary>
    void PopulateChannels()
    {
        m_channelStack.Populate(m_currentPanelItemStyle, m_currentPanelItemLayout);

        List<CCurveData> curveData = new List<CCurveData>();
        foreach (var channel in m_animCurve.channels)
        {
            var curvedata = m_curveData.Find(_cd => _cd.m_channel == channel);
            if (curvedata == null)
                curvedata = new CCurveData(m_animCurve, channel);
            curveData.Add(curvedata);
        }
        m_curveData = curveData;
    }

    /// <summary>
    /// Curve-level changes rebuild the channel data for "channels" and refresh the icon for
    /// "function". Channel-level changes go to Channel_OnChanged.
    /// </summary>
    void AnimCurve_OnChanged(object _sender, string _propertyName)
    {
        if (_sender is GMAnimCurve animCurve)
        {
            if (_propertyName == "channels")
            {
                PopulateChannels();
            }
            else
            if (_propertyName == "function")
            {
                UpdateCurveIcon();
            }
        }
        else if (_sender is GMAnimCurveChannel)
        {
            Channel_OnChanged(_sender as GMAnimCurveChannel, _propertyName);
        }
    }

    void UpdateCurveIcon()
    {
    }

    /// <summary>
    /// Every channel change requests a redraw before the property-specific handling below.
    /// </summary>
    void Channel_OnChanged(GMAnimCurveChannel channel, string _propertyName)
    {
        m_graphPanel.RequireRender = true;

        if (_propertyName == "name")
        {
            if (channel != null && channel == ActiveChannel)
            {
                m_nameLabel.Caption = ActiveChannel.name;
            }
        }
        else if (_propertyName == "points")
        {
            UpdateSelectedPointDisplay();

            // Hosted editors refit the range, tangents included, after point changes unless a
            // mouse handler has set SuppressRangeFit for the duration of its own edits.
            if( !SuppressRangeFit /*allow us to switch off the range fit*/ 
                && m_sequenceInterface!=null)
                ZoomCentreFit(true);
        }
        else if (_propertyName == "visible")
        {
            // The global visibility box is checked while at least one channel is visible.
            if (m_globalVisCheck != null)
            {
                bool bAnyChecked = m_animCurve.channels.Any((_chan)=>_chan.visible);
                m_globalVisCheck.SetChecked(bAnyChecked);
            }
        }
        else if (_propertyName == "colour")
        {
        }
    }


    void SetViewRange()
    {
        ZoomCentreFit();
    }

    /// <summary>
    /// The expand state is set for the index the new channel will take, which is the current count,
    /// before the channel is added.
    /// </summary>
    void AddChannel()
    {
        m_channelStack.SetExpandState(m_animCurve.channels.Count, true);
        var channel = m_animCurve.adapter<GMAnimCurveAdapter>().AddNewChannel();
        if (channel != null && m_channelStack != null)
        {
            m_channelStack.SelectChannel(channel);
        }
    }

    // Show the range popup for editing the min and max displayed range
    private void ShowRangePopup(point _screenPos = null)
    {
        // The popup is destroyed on close and rebuilt on each call. The text boxes are shared
        // through fields so SetRange can update them while the popup is open.
        var popup = new PopupWindow();
        popup.DestroyOnClose = true;
        popup.StyleName = "ab_drop_shadow";
        GUIBase content = WindowInterface.CreateLayout("ACRangePopup")[0] as GUIBase;
        var closeButton = content.FindGadget<Button>("close_button", true);
        closeButton.OnButtonClick.DoEveryTime(() => popup.DeactivatePopup());

        popup.AddChildGadget(content);

        
        // Both boxes show the range in display units, the stored values times ValueDisplayScale.
        m_rangePopUpper = content.FindGadget<NumericTextBox>("upper_text", true);
        m_rangePopLower = content.FindGadget<NumericTextBox>("lower_text", true);

        m_rangePopUpper.Text = (RangeMax * ValueDisplayScale).ToString();
        m_rangePopLower.Text = (RangeMin * ValueDisplayScale).ToString();

        // Hook up to keyboard input accepted event
        m_rangePopUpper.OnInputComplete.DoEveryTime((_value) =>
        {
            // An upper bound entered in display units is converted back to stored units. The lower
            // bound is lowered if needed to keep a span of at least 1. For example, range 0..10
            // with upper 0.5 entered gives -0.5..0.5. Unparsable text is ignored.
            if (float.TryParse(_value, out float upperVal))
            {
                upperVal /= ValueDisplayScale;
                float lowerVal = Math.Min(RangeMin, upperVal - 1.0f);
                SetRange(lowerVal, upperVal);
            }
        });

        m_rangePopLower.OnInputComplete.DoEveryTime((_value) =>
        {

            if (float.TryParse(_value, out float lowerVal))
            {
                lowerVal /= ValueDisplayScale;
                // The mirror case: range 0..10 with lower 12 entered gives 12..13.
                float upperVal = Math.Max(RangeMax, lowerVal + 1.0f);
                SetRange(lowerVal, upperVal);
            }
        });

        // With no position given, the popup opens just right of the range button, four DPI pixels
        // from it, level with its top.
        point showPs = _screenPos;
        if(showPs == null)
        {
            rect rangeBtnRect = m_rangeButton.AbsoluteContentRect;
            float cscale = m_rangeButton.DPIPixelToScreenConversion;
            showPs = new point(rangeBtnRect.right + cscale*4.0f, rangeBtnRect.top);
        }

        popup.ActivateAt(showPs, new point(content.Width.ToPixels(popup), content.Height.ToPixels(popup)), true, false);
        m_rangePopup = popup;

        // Clears the popup fields only when the popup being destroyed is the current one.
        m_rangePopup.OnDestroyed.DoEveryTime((_g) =>
        {
            if (_g == m_rangePopup)
            {
                m_rangePopup = null;
                m_rangePopUpper = m_rangePopLower = null;
            }
        });
    }

    /// <summary>
    /// Shows or hides the single-point editor by toggling both rendering and mouse handling.
    /// </summary>
    void SelectedPointEditorToggle(bool _toggleOn)
    {
        if (m_selectedPointEditor == null)
            return;

        m_selectedPointEditor.AllowRender = _toggleOn;
        m_selectedPointEditor.HandleMouseEvents = _toggleOn;
        m_selectedPointEditor.RequireRender = true;
    }

    /// <summary>
    /// Horizontally, the area width times the key span gives the scale, and the key start positions
    /// the offset. Vertically, the value range fills the area height inverted. For example, with h
    /// 200, top 50 and range 0..1: scale.y is -200 and offset.y is 250, so value 1 maps to y 50 and
    /// value 0 to y 250.
    /// </summary>
    void UpdateGraphScaleOffset(rect _area)
    {
        // calculate scale to fit on screen
        float valueRange = RangeMax - RangeMin;
        float keySpace = m_graphKeyRange.y - m_graphKeyRange.x;
        m_graphScale.x = _area.w * keySpace;
        m_graphOffset.x = _area.left + (m_graphKeyRange.x * _area.w);

        m_graphScale.y = -_area.h / valueRange;
        m_graphOffset.y = (RangeMax * -m_graphScale.y) + _area.top;
    }

    /// <summary>
    /// Insets the content rect by the DPI-scaled margins to get the plotting area, which all
    /// drawing and hit tests use, then rebuilds the scale.
    /// </summary>
    void GraphPanelLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
    {
        float conv = m_graphPanel.DPIPixelToScreenConversion;

        rect margin = m_graphMargin;
        rect area = new rect(_contentArea.left + margin.x * conv,
                            _contentArea.top + margin.y * conv,
                            _contentArea.right - margin.w*conv,
                            _contentArea.bottom - margin.h * conv,
                            false);
        m_graphArea = area;
        UpdateGraphScaleOffset(area);
    }

    /// <summary>
    /// The scale is rebuilt every frame, so range changes made since the last layout are drawn at
    /// once.
    /// </summary>
    void GraphPanelRender(TimeSpan _deltatime, rect _contentArea)
    {
        rect area = m_graphArea;

        UpdateGraphScaleOffset(area);

        if (GridEnabled)
            RenderGrid(area);

        /// Clip the curve line to a stacking panel so the end points don't overlap the adjacent graph
        rect clipArea = null;
        // Standalone, the curves are clipped to the area's height extended by half the selected
        // point size. Points at the range limits stay whole, while overshooting curve parts are
        // cut.
        if (m_sequenceInterface == null)  // No clipping for the common editor window.
        { 
            // A degenerate clip rect falls back to drawing without clipping.
            float halfPointHeight = PointSelectSize.value*0.5f;
            clipArea = new rect(0.0f, area.top - halfPointHeight, _contentArea.right, area.bottom + halfPointHeight, false);
            if (clipArea.w <= 0.0f || clipArea.h <= 0.0f)
                clipArea = null;
        }

        if (clipArea != null)
        {
            Scene.PushClipRect(clipArea);
            RenderGraphs(area);
            Scene.PopClipRect();
        }
        else
        { 
            RenderGraphs(area);
        }
    }

    /// <summary>
    /// Draws the background, then one line list holding horizontal grid lines every ySpace pixels
    /// upward from the bottom and vertical ones every xSpace pixels from the left. Both axes get a
    /// short tick at their far ends. For example, height 100 with spacing 22 puts lines at 22, 44,
    /// 66 and 88 pixels above the bottom.
    /// </summary>
    void RenderGrid(rect _area)
    {
        if (!GridHorizontalOnly)
            Scene.DrawQuad(_area.x, _area.y, _area.w, _area.h, GraphBGColour);

        PrimitiveBuilder<VertexFormatXYC> b = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 100, "AnimCurveEditor:RenderGrid");

        // The axis ticks are three DPI pixels long.
        float lineSize = 3.0f*m_graphClient.DPIPixelToScreenConversion;

        int xSpace = (int)m_gridSpacingX.ToPixels(m_graphClient);
        int ySpace = (int)m_gridSpacingY.ToPixels(m_graphClient);

        // Fill horizontal lines
        for (int hpos = (int)_area.bottom - ySpace; hpos > _area.top; hpos -= ySpace)
        {
            b.AddXYC(_area.left, (float)hpos, GraphGridLineColour);
            b.AddXYC(_area.right, (float)hpos, GraphGridLineColour);
        }

        if (!GridHorizontalOnly)
        { 
            // Fill vertical lines
            for (int vpos = (int)_area.x+xSpace; vpos < _area.right; vpos += xSpace)
            {
                b.AddXYC((float)vpos, _area.top, GraphGridLineColour);
                b.AddXYC((float)vpos, _area.bottom, GraphGridLineColour);
            }

            // Y-axis
            b.AddXYC(_area.x, _area.y, AxisColour);
            // Vertices go in pairs as line-list segments: the left axis, a tick left of its top,
            // the bottom axis, and a tick below its right end.
            b.AddXYC(_area.x, _area.bottom, AxisColour);
            b.AddXYC(_area.x, _area.y, AxisColour);
            b.AddXYC(_area.x- lineSize, _area.y, AxisColour);
            b.AddXYC(_area.x, _area.bottom, AxisColour);
            b.AddXYC(_area.right, _area.bottom, AxisColour);
           // X-axis
            b.AddXYC(_area.right, _area.bottom, AxisColour);
            b.AddXYC(_area.right, _area.bottom + lineSize, AxisColour);
        }

        // END
        b.End();
    }

    // Renders the actual graph, called after the grid is rendered
    void RenderGraphs(rect _area)
    {
        // Render the area selection box
        if (m_bAreaSelect)
        {
            // The selection rectangle spans from the press point to the current pointer position
            // in screen pixels. A negative width or height covers dragging up or left.
            Scene.DrawQuad(m_areaSelectStart.x, m_areaSelectStart.y, m_areaSelectEnd.x - m_areaSelectStart.x, m_areaSelectEnd.y - m_areaSelectStart.y, Colour.HALFALPHA_White);
        }

        // Render all the anim curves
        foreach (var curveData in m_curveData)
        {
            var channel = curveData.m_channel;
            // Disabled channels are skipped, while hidden ones are still drawn faintly by
            // RenderGraph.
            if (ChannelDisabled(curveData.ChannelIndex))
                continue;

            bool bSelected = m_channelStack.SelectedChannels.Contains(channel);

            RenderGraph(curveData, _area, channel.visible, bSelected);
        }

        // Render the insert point
        if (CurveInsertIndex.pointIndex != -1)
        {
            // The insert glyph takes the channel's colour, or IconColour when the index no longer
            // names a channel. A small square in the hover colour marks the exact spot.
            var channel = m_animCurve.GetChannel(CurveInsertIndex.channelIndex);
            Colour iconColour = (channel != null) ? new Colour(channel.colour) : IconColour;
            m_insertIcon.Draw(m_curveInsertPt.x, m_curveInsertPt.y,true, iconColour, 1.0f);

            var size = InsertPointSize.value;
            Scene.DrawQuad(m_curveInsertPt.x - size * 0.5f, m_curveInsertPt.y - size * 0.5f, size, size, PointOverColour);
        }
    }

    /// <summary>
    /// Fills the area between each rising-x pair of curve samples and the screen y of the channel's
    /// range minimum. Vertex alpha grows with height, so the top of the range reaches gradientAlpha
    /// and the baseline is fully transparent.
    /// </summary>
    void RenderGraphFill(CCurveData _curveData, List<point> points)
    {
        // Define area Gradients
        SRange viewRange = _curveData.GetGraphRange();
        CurveToGraph(0.0f, viewRange.min, out _, out var min);
        CurveToGraph(0.0f, viewRange.max, out _, out var max);

        // min and max are screen y values, so max-min is negative and the height term is negative
        // too, giving a positive alpha. For example, min 300, max 100, and a point at 200 get
        // alpha (200-300)*(192/-200) = 96.
        float vCenter = min;
        float vDen = 1.0f / (max - min) * gradientAlpha;

        Colour cBgMax = new Colour(_curveData.m_channel.colour);
        cBgMax.alpha = 0;
        Colour cBgMin = new Colour(_curveData.m_channel.colour);
        Colour cEdge = new Colour(_curveData.m_channel.colour);

        PrimitiveBuilder<VertexFormatXYC> b = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, points.Count * 6, "AnimCurveEditor:RenderGraphFill");

        point lastPt;
        CurveToGraph(points[0].x, points[0].y, out float lastPtX, out float lastPtY);
        lastPt = new point(lastPtX, lastPtY);
        for (int i = 1; i < points.Count; i++)
        {
            var pt = points[i];
            CurveToGraph(pt.x, pt.y, out float _outx, out float _outy);
            // Samples that do not move right are skipped, but they still become the previous point
            // for the next quad.
            if (_outx > lastPt.x)
            {
                int fillOpacity1 = (int)((lastPt.y - min) * vDen);
                int fillOpacity2 = (int)((_outy - min) * vDen);
                cBgMin.alpha = fillOpacity1;
                cEdge.alpha = fillOpacity2;
                b.AddXYC(lastPt.x, lastPt.y, cBgMin);
                b.AddXYC(lastPt.x, vCenter, cBgMax);
                b.AddXYC(_outx, vCenter, cBgMax);

                b.AddXYC(_outx, vCenter, cBgMax);
                b.AddXYC(_outx, _outy, cEdge);
                b.AddXYC(lastPt.x, lastPt.y, cBgMin);
            }
            lastPt.x = _outx;
            lastPt.y = _outy;
        }

        b.End();
    }

    /// <summary>
    /// Draws one channel: the curve as a textured thick polyline with selected segments
    /// highlighted, or as a plain line strip. For visible channels it then adds the control points
    /// and their tangent handles.
    /// </summary>
    void RenderGraph(CCurveData _curveData, rect _area, bool _bVisible, bool _bChannelSelected)
        {
        GMAnimCurveChannel channel = _curveData.m_channel;
        int channelIndex = _curveData.ChannelIndex;

        var colour = new Colour(channel.colour);
        // Hidden channels are drawn with a low-alpha colour and get none of the point and handle
        // markers.
        if (!_bVisible)
        {
            colour.alphaf = kInactiveGraphAlpha;
        }

        // generate curve mesh
        List < point > points = _curveData.CurvePoints;

        float x, y;
            // ms_thickLine is a static true, so the textured polyline branch runs.
            if (!ms_thickLine)
        {
            PrimitiveBuilder<VertexFormatXYC> b = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineStrip, points.Count + 1, "AnimCurveEditor:RenderGraph");

            foreach (var pt in points)
                {
                CurveToGraph(pt.x, pt.y, out x, out y);
                b.AddXYC(x, y, colour);
                }
                b.End();
            }
        else
        {

            // Poly line option ---------------------------

            int PointsPerSegment = channel.adapter<GMAnimCurveChannelAdapter>().PointsPerSegment;

            // Curve samples are grouped PointsPerSegment at a time, one group per control-point
            // span. Runs of groups with the same colour are drawn as one polyline.
            int iterations = points.Count;
            PrimitiveBuilder<VertexFormatXYCUV> bkLines = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, iterations * 6, "PolyLine").SetTexture1(m_texLine);
            rect texLine = new rect(0, 0, m_texLine.width, m_texLine.height, false);


            List<Vector2> pointsList = new List<Vector2>(iterations);

            int selectedChannelIndex = m_animCurve.channels.IndexOf(ActiveChannel);

            // With the library open on a Bezier curve, the library's segment choice applies to the
            // active channel only. Otherwise the segment after each selected point is highlighted
            // in its own channel.
            HashSet<int> selectedSegments = null;
            if (LibraryWindowActive && LibraryEnabled)
            {
                // selected colour selection in the library
                if (channelIndex == selectedChannelIndex)
                    selectedSegments = SelectedSegments;
            }
            else
            {
                // selected points
                selectedSegments = new HashSet<int>(m_selectedPts.Where(_pi => _pi.channelIndex == channelIndex).Select(_pi => _pi.pointIndex));
            }
            
            // The sample that crosses into a new segment is added before the colour check. It
            // therefore ends the previous run and, carried over below, starts the next, so runs
            // join without a gap. For example, with 10 samples per segment, sample 10 is shared by
            // segments 0 and 1.
            int segmentIndex = 0;
            int ptsInSegmentIndex = 0;
            var segmentColour = (selectedSegments?.Contains(segmentIndex) ?? false) ? SegmentSelectColour : colour;
            for (int i = 0; i < iterations; i++)
            {
                var pt = points[i];
                CurveToGraph(pt.x, pt.y, out x, out y);
                pointsList.Add(new Vector2(x, y));
                if (ptsInSegmentIndex >= PointsPerSegment)
                {
                    ++segmentIndex;
                    ptsInSegmentIndex = 0;
                    var colour2 = (selectedSegments?.Contains(segmentIndex) ?? false) ? SegmentSelectColour : colour;

                    if (colour2 != segmentColour)
                    {
                        Scene.DrawPolyLineTextured(pointsList, ms_lineThickness, segmentColour, texLine, m_texLine, bkLines);

                        var lastpt = pointsList.Last();
                        pointsList.Clear();
                        pointsList.Add(lastpt);
                    }

                    segmentColour = colour2;
                }
                ++ptsInSegmentIndex;
            }
            // Draws the last run; all runs share the one bkLines builder, which is ended once.
            if (pointsList.Count > 0)
            {
                Scene.DrawPolyLineTextured(pointsList, ms_lineThickness, segmentColour, texLine, m_texLine, bkLines);
            }

            bkLines.End();

            // ---------------------------------------------
        }

        if ( _bVisible)
        {

            // Build the vertices.
            PrimitiveBuilder<VertexFormatXYC> lineSegments = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, (points.Count + 1) * 2, "AnimCurveEditor:RenderGraph2");
            PrimitiveBuilder<VertexFormatXYC> curvePoints = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, channel.points.Count * 6, "AnimCurveEditor:RenderGraph3");
            // Handle and neighbour markers key off the last selected point, and only in that
            // point's channel.
            int selectedPointIndex = (m_selectedPts.Any() && m_lastSelectedPt.channelIndex == channelIndex)
                                    ? m_lastSelectedPt.pointIndex
                                    : -1;
            // Splits the hovered handle code back into point index and handle side. For example, 5
            // gives point 2, side 1.
            int mouseOverPointIndex = MouseOverHandle.pointIndex != -1 ? MouseOverHandle.pointIndex / 2 : -1;
            int mouseOverPointIndex2 = MouseOverHandle.pointIndex & 1;

            bool bCurveFunction = m_animCurve.function == eAnimCurveType.Bezier2D;

            for (int i = 0; i < channel.points.Count; i++)
            {
                var pt = channel.points[i];

                CurveToGraph(pt.x, pt.y, out x, out y);

                Colour pointColour = colour;
                float pointSize = PointSize.value;

                // On Bezier curves, the neighbours of the selected point are drawn hollow, marking
                // the points whose facing handles are shown.
                bool bSelAdjSpeed = bCurveFunction && selectedPointIndex != -1 && (selectedPointIndex == i + 1 || selectedPointIndex == i - 1);
                bool bFillCircle = bSelAdjSpeed;

                var compPi = new PointIndex(i, channelIndex);
                // A hovered point is highlighted only while no handle is hovered, and the hover
                // state wins over the selected state.
                if (MouseOverPoint == compPi && mouseOverPointIndex < 0)
                {
                    pointColour = PointOverColour;
                    pointSize = PointSelectSize.value;
                    bFillCircle = false;
                }
                else if (m_selectedPts.Contains(compPi))
                {
                    pointColour = PointSelectColour;
                    pointSize = PointSelectSize.value;
                    bFillCircle = false;
                }

                float sx = x - pointSize * 0.5f;
                float sy = y - pointSize * 0.5f;

                if (bFillCircle)
                {
                    Scene.DrawQuad(sx, sy, pointSize, pointSize, PointFillColour, curvePoints);
                    Scene.DrawBox(sx, sy, pointSize, pointSize, HandleColour, curvePoints);
                }
                else
                {
                    ///Selected point is always solid colour.
                    Scene.DrawQuad(sx, sy, pointSize, pointSize, pointColour, curvePoints);
                }
                // Only Bezier curves have tangents. Each point checks its incoming (h 0) and
                // outgoing (h 1) handle. The first point has no incoming handle and the last has
                // no outgoing one.
                if (bCurveFunction)
                {

                    // Render tangent line and handle
                    float handleSize = HandleSize.value;
                    for (int h = 0; h < 2; h++)
                    {
                        Colour tangKnobColour = null;
                        if (h == 0 && i == 0)
                            continue; // no handle for beginning of curve
                        if (h == 1 && i == channel.points.Count - 1)
                            continue; // no handle for end of curve

                        // Handles shown: both handles of the selected point in select colour, the
                        // previous point's outgoing handle and the next point's incoming handle in
                        // handle colour, and a hovered handle in hover colour. When the hovered
                        // point's tangents are paired, both of its handles count as hovered.
                        if (selectedPointIndex != -1)
                        {
                            if (i == selectedPointIndex)
                            {
                                tangKnobColour = PointSelectColour;
                            }
                            else if (h == 1 && selectedPointIndex == i + 1 || h == 0 && selectedPointIndex == i - 1)
                            {
                                tangKnobColour = HandleColour;
                            }
                        }
                        if (i == mouseOverPointIndex && channelIndex == MouseOverHandle.channelIndex && (h == mouseOverPointIndex2 || TangentsPaired(i, channelIndex)))
                        {
                            tangKnobColour = TangentOverColour;
                        }
                        if (tangKnobColour != null)
                        {
                            // Find the absolute coordinates of the tangent position
                            float tx, ty;
                            // Tangents are stored relative to the point, so the point's position
                            // is added before converting to screen space.
                            if (h == 0)
                            {
                                tx = pt.x + pt.th0;
                                ty = pt.y + pt.tv0;
                            }
                            else
                            {
                                tx = pt.x + pt.th1;
                                ty = pt.y + pt.tv1;
                            }
                            // Convert to graph coordinates
                            CurveToGraph(tx, ty, out tx, out ty);
                            Scene.DrawDiamond(tx- handleSize/2.0f, ty- handleSize/2.0f, handleSize, handleSize, tangKnobColour, curvePoints);

                            lineSegments.AddXYC(sx, sy, tangKnobColour);
                            lineSegments.AddXYC(tx, ty, tangKnobColour);
                        }
                    }
                }
            }

            // Draw lines and points
            lineSegments.End();
            curvePoints.End();
            }
        }

    /// <summary>	Converts a px,py to a graph position - from bezier space to GUI space. </summary>

    void CurveToGraph(float _px, float _py, out float _outx, out float _outy)
    {
        // Curve to screen: the scale and offset come from UpdateGraphScaleOffset, so results are
        // valid only after it has run for the current area and range.
        _outx = _px * m_graphScale.x + m_graphOffset.x;
        _outy = _py * m_graphScale.y + m_graphOffset.y;
    }

    /// <summary>
    /// The exact inverse of CurveToGraph. It divides by the scale, so the area must have a non-zero
    /// width and height.
    /// </summary>
    void GraphToCurve(float _px, float _py, out float _outx, out float _outy)
    {
        _outx = (_px - m_graphOffset.x) / m_graphScale.x;
        _outy = (_py - m_graphOffset.y) / m_graphScale.y;
    }


    /// <summary>
    /// Starts a point drag after checking edit permission and that the index names an existing
    /// point. It records the pointer-to-point offset and the dragged index, cancels any area
    /// selection and caches tangents for UpdateTangentConstraints.
    /// </summary>
    void BeginDrag(float _mx, float _my, PointIndex _ptIndex)
    {
        if (!AllowEdit())
            return;

        GMAnimCurveChannel channel = m_animCurve.GetChannel(_ptIndex.channelIndex);
        if (channel == null)
            return;

        var points = channel.points;
        int ptIndex = _ptIndex.pointIndex;
        if (ptIndex < 0 || ptIndex >= points.Count)
            return;


        Dragging = true;
        CurvePoint pt = points[ptIndex];

        GraphToCurve(_mx, _my, out float gx, out float gy);

        // Kept in curve units, so later zooms during the drag keep the pointer anchored.
        m_dragStartOffset = new point(gx - pt.x, gy - pt.y);
        m_dragPointIndex = _ptIndex;
        m_bAreaSelect = false;

        StoreChannelTangents();
    }

    /// <summary>
    /// A plain value pair for the tangent cache, so cached values stay fixed while the live points
    /// change.
    /// </summary>
    struct SVector2
    {
        public float x;
        public float y;
        public SVector2(float _x, float _y)
        {
            x = _x;
            y = _y;
        }
    }
    /// <summary>
    /// Tangent snapshot from drag start: one array per channel, holding two entries per point.
    /// Entry 2k is the incoming and 2k+1 the outgoing handle of point k. It is cleared at mouse-up.
    /// </summary>
    List<SVector2[]> m_cachedTangents;
    /// <summary>
    /// Snapshots every channel's tangents for Bezier curves only; other curve types leave the cache
    /// unset.
    /// </summary>
    void StoreChannelTangents()
    {
        if (m_animCurve.function != eAnimCurveType.Bezier2D)
        {
            return;
        }
        m_cachedTangents = new List<SVector2[]>();
        foreach (var channel in m_animCurve.channels)
        {
            SVector2[] vecs = new SVector2[channel.points.Count*2];
            m_cachedTangents.Add(vecs);
            int vndx = 0;
            foreach (var pt in channel.points)
            {
                vecs[vndx++] = new SVector2( pt.th0, pt.tv0 );
                vecs[vndx++] = new SVector2(pt.th1, pt.tv1);
            }
        }
    }

    /// <summary>
    /// While points move, each cached handle is shrunk uniformly until it reaches no further than
    /// its neighbour point's x. It returns to full cached length when room allows. For example,
    /// with point x 0.5, previous x 0.4 and cached th0 -0.2, tv0 0.1, the scale is 0.5, giving th0
    /// -0.1 and tv0 0.05.
    /// </summary>
    void UpdateTangentConstraints()
    {
        if (m_animCurve.function != eAnimCurveType.Bezier2D)
        {
            return;
        }
        if (m_cachedTangents == null)
        {
            return;
        }
        // A channel count that changed since the snapshot makes the cache unusable, so nothing is
        // adjusted.
        if (m_cachedTangents.Count != m_animCurve.channels.Count)
        {
            return;
        }
        for (int chndx = 0; chndx < m_animCurve.channels.Count; ++chndx)
        {
            SVector2[] vecs = m_cachedTangents[chndx];
            var points = m_animCurve.channels[chndx].points;
            // Index 0 (incoming handle of the first point) and the last index (outgoing handle of
            // the last point) are skipped, since those handles have no neighbour on that side.
            for (int cptndx = 1; cptndx < vecs.Length-1; ++cptndx)
            {
                int pndx = cptndx / 2;
                CurvePoint curPt = points[pndx];
                SVector2 ov = vecs[cptndx];
                // Zero horizontal length is skipped, since the scale divides by it.
                if (ov.x != 0.0f) // cannot be zero
                {
                    // is this a left handle or right handle?
                    if ((cptndx & 1) == 0)
                    {
                        // Incoming handles are negative in x. max() picks the less negative of the
                        // cached length and the distance back to the previous point, and the ratio
                        // then shrinks the handle only when it overshoots.
                        float x0 = points[pndx - 1].x;
                        float maxSpeed = Math.Max(ov.x, x0 - curPt.x);
                        float scl = maxSpeed > ov.x ? maxSpeed / ov.x : 1.0f;
                        curPt.th0 = ov.x * scl;
                        curPt.tv0 = ov.y * scl;
                    }
                    else
                    {
                        // Outgoing handles are positive in x, so min() and the next point's x give
                        // the same limit on the right.
                        float x0 = points[pndx + 1].x;
                        float maxSpeed = Math.Min(ov.x, x0 - curPt.x);
                        float scl = maxSpeed < ov.x ? maxSpeed / ov.x : 1.0f;
                        curPt.th1 = ov.x * scl;
                        curPt.tv1 = ov.y * scl;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Delegates to the curve adapter for a single point after a tangent change.
    /// </summary>
    void ApplyTangentConstraints(int ptIndex, int channelIndex)
    {
        m_animCurve.adapter<GMAnimCurveAdapter>().ApplyTangentConstraints(ptIndex, channelIndex);
    }

    /// <summary>
    /// Mouse-down priority: a hovered tangent handle, then a hovered point, then the insert spot,
    /// then empty space on a left click, which starts an area selection. The host is told about
    /// every press first.
    /// </summary>
    void GraphMouseDownEvent(float _x, float _y, eMouseButtons _buttons)
    {
        // Raised while this handler edits, so point changes do not trigger Channel_OnChanged's
        // automatic refit.
        SuppressRangeFit = true;
        m_sequenceInterface?.ACEPanel_MouseDown(_x, _y, _buttons);

        bool bMulti = Hotkey.IsPressed("Select Multiple");

        bool bLeft = _buttons.HasFlag(eMouseButtons.Left);
        bool bRight = _buttons.HasFlag(eMouseButtons.Right);

        // Cleared on every press, so only a click on an already-selected point sets it again.
        m_mouseUpSelectPt = PointIndex.Undefined;

        bool useEvent = false;

        if (MouseOverHandle.pointIndex >= 0)
        {
            if (AllowEdit())
            {
                m_dragHandleIndex = MouseOverHandle;

                // Decodes the point*2+side handle code and stores the pointer-to-handle offset in
                // curve units.
                int ptNdx = m_dragHandleIndex.pointIndex / 2;
                int hndx = m_dragHandleIndex.pointIndex & 1;
                var curPt = m_animCurve.channels[m_dragHandleIndex.channelIndex].points[ptNdx];

                float cx = curPt.cptH(hndx);
                float cy = curPt.cptV(hndx);

                GraphToCurve(_x, _y, out var _mx, out var _my);

                m_dragHandleOffset.x = _mx - cx;
                m_dragHandleOffset.y = _my - cy;

                // A copy of the point before the drag. Paired dragging keeps the opposite handle's
                // original length from it.
                m_initialCurvePoint = new CurvePoint( curPt );

                // Pairing is decided once per drag. Holding the control modifier during the drag
                // can break it but never restores it.
                m_bPairTangent = TangentsPaired(ptNdx, m_dragHandleIndex.channelIndex);

                useEvent = true;
            }
        }
        else if (MouseOverPoint.pointIndex >= 0)
        {
            // Points react to left or right presses only when editing is allowed.
            if (AllowEdit() && (bLeft || bRight))
            {
                // Clicking an already-selected point with the multi-select key removes it. Without
                // the key, the choice is deferred to mouse-up so that a drag can move the whole
                // selection.
                if (SelectedPoints.Contains(MouseOverPoint))
                {
                    if (bLeft)
                    {
                        if(bMulti)
                            SelectedPoints.Remove(MouseOverPoint);
                        else
                            m_mouseUpSelectPt = MouseOverPoint;
                    }
                }
                else
                {
                    // If shift is pressed then extend the selection, otherwise replace the selection with a new point
                    bool replace = !bMulti;
                    SelectPoint(MouseOverPoint, replace);
                }

                // A drag starts only if the point is selected after the steps above, so a
                // multi-select click that removed it does not drag.
                if (bLeft)  // if left button, then start the drag events
                {
                    if (SelectedPoints.Contains(MouseOverPoint))
                    { 
                        BeginDrag(_x, _y, MouseOverPoint);
                    }
                }
                useEvent = true;
            }
        } 
        else if( CurveInsertIndex.pointIndex >= 0)
        {
            if (bLeft)
            {
                if (AllowEdit())
                {
                    // Inserts at the insert spot's curve x. The adapter returns the new point's
                    // index, which is then selected and dragged at once; a negative index means
                    // nothing was inserted.
                    GraphToCurve(m_curveInsertPt.x, m_curveInsertPt.y, out var gx, out var gy);
                    int newidx = m_animCurve.adapter<GMAnimCurveAdapter>().InsertCurvePoint(gx, CurveInsertIndex.channelIndex);
                    if (newidx >= 0)
                    {
                        var newpti = new PointIndex(newidx, CurveInsertIndex.channelIndex);
                        SelectPoint(newpti);
                        BeginDrag(_x, _y, newpti);
                        useEvent = true;
                    }
                }
            }
            else if (bRight && LibraryEnabled)
            {
                // Right click allows to select and auto-open library window
                GMAnimCurveChannel ch = m_animCurve.GetChannel(CurveInsertIndex.channelIndex);
                // A right click on the curve selects its channel and the insert index as a point,
                // ready for the library popup at mouse-up.
                m_channelStack.SelectChannel(ch);
                SelectPoint(CurveInsertIndex);
            }
        }
        else if (bLeft)
        {
            // A left click on empty graph space clears the point selection and starts an area
            // selection at the press point.
            m_selectedPts.Clear();
            OnSelectedPointsChanged.Throw();
            m_areaSelectStart = new point(_x, _y);
            m_areaSelectEnd = new point(_x, _y);

            // Enable area select
            Dragging = false;
            m_bAreaSelect = true;
            useEvent = true;
        }

        // Blocks pinch-zoom while a press is being used for editing; mouse-up turns it back on.
        SuppressRangeFit = false;

        if (useEvent)
            m_graphPanel.AllowPinchToZoom = false;
    }

    /// <summary>
    /// Ends drags and area selection, applies any deferred reselection, and opens context popups
    /// for right clicks. It then closes the undo action the drag may have opened and drops the
    /// tangent cache.
    /// </summary>
    void GraphMouseUpEvent(float _x, float _y, eMouseButtons _buttons)
    {
        m_sequenceInterface?.ACEPanel_MouseUp(_x, _y, _buttons);

        if (Dragging)
        {
            Dragging = false;
        }

        if (m_bAreaSelect)
        {
            m_bAreaSelect = false;
            m_graphPanel.RequireRender = true;
        }

        // Reached only when a selected point was clicked and not dragged; a drag resets this
        // index.
        if(m_mouseUpSelectPt.pointIndex != -1)
        {
            SelectPoint(m_mouseUpSelectPt);
        }

        // Pop-up menus
        if(!_buttons.HasFlag(eMouseButtons.Right) && m_graphPanel.SysFlags.HasFlag(eSystemFlags.Mouse_Right))
        {
            // The popup opens when the right button is no longer held but the panel still has the
            // right-button flag. Over a point it shows the point menu; elsewhere on Bezier curves
            // it shows the library window without the curve-type choice.
            if (MouseOverPoint.pointIndex >= 0)
            { // Pop-up point menu

                ShowPointContextMenu(m_graphPanel);
            }
            else
            {
                if (LibraryEnabled)
                    // Pop-up library
                    ShowLibraryWindow(true);
            }
        }
        // The handle drag ends with the button release.
        m_bDragScroll = false;
        m_dragHandleIndex = PointIndex.Undefined;

        // Any drag that changed something opened exactly one undo action, which is committed here.
        if (m_undoActionId != Guid.Empty)
        {
            UndoManager.EndUndoableAction(m_undoActionId);
            m_undoActionId = Guid.Empty;
        }

        m_cachedTangents = null;
        m_graphPanel.AllowPinchToZoom = true;
    }

    /// <summary>	Select channel points. </summary>
    /// <param name="_indices">	The point indices. </param>
    /// <param name="_channel">	The channel index. </param>

    public void SelectChannelPoints(List<int> _indices, int _channel)
    {
        // Replaces the whole selection with the given points of one channel and notifies
        // listeners.
        m_selectedPts.Clear();
        foreach (var pt in _indices)
        {
            m_selectedPts.Add(new PointIndex(pt, _channel));
        }
        m_graphPanel.RequireRender = true;
        OnSelectedPointsChanged.Throw();
    }

    /// <summary>	Gets the selectedpoint indices. </summary>
    /// <returns>	The selectedpoint indices. </returns>

    public List<int> GetSelectedPtIndices(int _channel)
    {
        // Returns the selected point indices in one channel, in set enumeration order.
        return m_selectedPts.Where((_pi)=>_pi.channelIndex==_channel).Select((_pi) => _pi.pointIndex).ToList();
    }

    /// <summary>
    /// The change event fires only if something was actually selected, but the last selected point
    /// is always reset.
    /// </summary>
    void ClearSelectedPoints()
    {
        if (m_selectedPts.Any())
        {
            m_selectedPts.Clear();
            OnSelectedPointsChanged.Throw();
        }
        m_lastSelectedPt = PointIndex.Undefined;
    }

    /// <summary>
    /// bShowAllTangents is a static true, so this returns true. The rule that follows mirrors
    /// RenderGraph: the selected point's handles, the previous point's outgoing handle and the next
    /// point's incoming handle.
    /// </summary>
    bool ShowTangent(int _ptIndex, int _handleIndex)
    {
        if (bShowAllTangents)
            return true;

        int pi = m_lastSelectedPt.pointIndex;
        if (pi < 0 || !m_selectedPts.Any())
            return false;

        // Tangents of selected control points
        if (_ptIndex == pi)
            return true;

        if (_ptIndex == pi - 1 && _handleIndex == 1)
            return true;
        else if (_ptIndex == pi + 1 && _handleIndex == 0)
            return true;

        return false;
    }

    public void DeleteSelectedChannels()
    {
        m_channelStack?.DeleteSelectedChannels();
    }

    public void DeleteAllChannels()
    {
        m_channelStack?.DeleteChannels(new List<GMAnimCurveChannel>(m_animCurve.channels), "AnimCurve_DeleteAllConfirm");
    }

    /// <summary>
    /// The undo action opened by the first effective move of a drag. Guid.Empty means none is open.
    /// </summary>
    Guid m_undoActionId;
    /// <summary>
    /// Like MouseOverHandle, it requests a redraw only when the hovered point changes.
    /// </summary>
    PointIndex MouseOverPoint { get { return m_mouseOverPoint; }
                                set { if (value != m_mouseOverPoint) { m_mouseOverPoint = value; m_graphPanel.RequireRender = true; } } }

    /// <summary>
    /// The setter only guards against rewriting the same value.
    /// </summary>
    bool Dragging { get { return m_bDragging;  } set { if (value != m_bDragging) { m_bDragging = value; } } }

    /// <summary>
    /// Redraws when the insert target changes, so the insert marker follows the pointer.
    /// </summary>
    private PointIndex CurveInsertIndex { get { return m_curveInsertIndex; }
                                     set { if(value != m_curveInsertIndex) { m_curveInsertIndex = value; m_graphPanel.RequireRender = true; } } }

    bool m_bDragging;
    bool m_bAreaSelect;
    point m_areaSelectStart;
    point m_areaSelectEnd;
    bool m_bDragScroll;

    #region IMouseGadget interface

    /// <summary>
    /// Finds the point nearest to a screen position by comparing squared screen distances, then
    /// returns its index and true distance. An empty list returns -1 with a distance of about
    /// 1.8e19, the square root of float.MaxValue.
    /// </summary>
    int FindClosestPointAtPosition(IList<CurvePoint> points, point testPoint, out float _dist)
    {
        float mind = float.MaxValue;
        int minndx = -1;
        for(int i = 0; i < points.Count; i++)
        {
            CurvePoint pt = points[i];
            CurveToGraph(pt.x, pt.y, out float x, out float y);
            float xd = x - testPoint.x;
            float yd = y - testPoint.y;
            float dc = xd * xd + yd * yd;
            if(dc < mind)
            {
                mind = dc;
                minndx = i;
            }
        }
        _dist = (float)Math.Sqrt(mind);
        return minndx;
    }

    /// <summary>
    /// Same search over tangent handles. It returns point*2+side and considers only the handles
    /// RenderGraph shows for the last selected point. With nothing selected, no handle is a
    /// candidate and the result is -1.
    /// </summary>
    int FindClosestHandleAtPosition(IList<CurvePoint> points, point testPoint, out float _dist)
    {
        float mind = float.MaxValue;
        int minndx = -1;
        int selectedPt = (m_lastSelectedPt.pointIndex >= 0 && m_selectedPts.Any())
                        ? m_lastSelectedPt.pointIndex
                        : -1;

        for(int i=0; i < points.Count; i++)
        {
            CurvePoint pt = points[i];
            for (int hndx=0; hndx < 2; hndx++)
            {
                if (hndx == 0 && i == 0)
                    continue;   // no control point on first point
                if (hndx == 1 && i == points.Count - 1)
                    continue;   // no control point on last point

                // A handle counts when its point is the selected one, when it is the outgoing
                // handle of the point before, or when it is the incoming handle of the point
                // after.
                if (i != selectedPt && !(hndx == 1 && i == selectedPt - 1 || hndx == 0 && i == selectedPt + 1))
                    continue;   // no control point on unselected point

                CurveToGraph(pt.cptH(hndx), pt.cptV(hndx), out float x, out float y);
                float xd = x - testPoint.x;
                float yd = y - testPoint.y;
                float dc = xd * xd + yd * yd;
                if (dc < mind)
                {
                    mind = dc;
                    minndx = i*2+hndx;
                }
            }
        }
        _dist = (float)Math.Sqrt(mind);
        return minndx;
    }

    CurvePoint m_initialCurvePoint = null;

    /// <summary>
    /// Handles count as paired when, in screen space, the incoming tangent is within pairTolerance
    /// of perpendicular to the outgoing tangent's normal, so both lie on one line. End points are
    /// never paired.
    /// </summary>
    bool TangentsPaired(int _ptIndex, int _channelIndex)
    {
        var channel = m_animCurve.channels[_channelIndex];
        if (_ptIndex == 0 || _ptIndex >= channel.points.Count - 1)
            return false;

        var ptRef = channel.points[_ptIndex];
        // Screen scaling is applied first so pairing matches what the user sees at the current
        // zoom. A zero-length tangent normalises to a degenerate vector.
        Vector2 v1 = new Vector2(ptRef.th0 * m_graphScale.x, ptRef.tv0 * m_graphScale.y);
        v1.Normalize();
        // (-y, x) rotates the outgoing tangent by 90 degrees, so a dot near zero means the two
        // tangents are parallel.
        Vector2 v2 = new Vector2(-ptRef.tv1 * m_graphScale.y, ptRef.th1 * m_graphScale.x);
        v2.Normalize();
        float dot = Vector2.Dot(v1, v2);
        if (Math.Abs(dot) < pairTolerance)
            return true;
        return false;
    }

    private bool m_bPairTangent;
    /// <summary>
    /// Puts both handles of an interior point on one straight line through it, each keeping its own
    /// screen length, as a single undoable change. End points are refused.
    /// </summary>
    bool RePairTangents(PointIndex _pi)
    {
        var channel = m_animCurve.channels[_pi.channelIndex];
        int ptIndex = _pi.pointIndex;
        if (ptIndex == 0 || ptIndex >= channel.points.Count-1)
            return false;

        CurvePoint pt = channel.points[ptIndex];

        // find the normal between incoming and outgoing directions
        Vector2 vecA = new Vector2(pt.th0 * m_graphScale.x, pt.tv0 * m_graphScale.y);
        Vector2 vecB = new Vector2(pt.th1 * m_graphScale.x, pt.tv1 * m_graphScale.y);
        // The shared direction is the difference of the two tangents. For example, screen tangents
        // (-2,0) and (0,2) give direction (-0.707,-0.707), so the handles become (-1.41,-1.41) and
        // (1.41,1.41).
        Vector2 norm = vecA - vecB;
        norm.Normalize();

        float lenA = vecA.Length;
        float lenB = vecB.Length;
        vecA = norm * lenA;
        vecB = norm * -lenB;

        // A copy is placed in the list, so the undo system can tell the before and after points
        // apart.
        pt = new CurvePoint(pt);

        // Recalculate tangents to match the normal
        UndoManager.DoUndoableAction("Re-Pair Tangents", channel, () =>
        {
            channel.points[ptIndex] = pt;

            pt.th0 = vecA.X / m_graphScale.x;
            pt.tv0 = vecA.Y / m_graphScale.y;
            pt.th1 = vecB.X / m_graphScale.x;
            pt.tv1 = vecB.Y / m_graphScale.y;

            // Tangents are converted back to curve units and constrained by the adapter.
            // Reassigning the points list then raises the channel's change event.
            ApplyTangentConstraints(ptIndex, _pi.channelIndex);

            // Force channel update
            channel.points = channel.points;
        });

        return true;
    }

    /// <summary>
    /// Deletes the selected points on the first press of Backspace or Delete and consumes the key.
    /// Auto-repeats and other keys pass through.
    /// </summary>
    bool GraphOnKeyDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
    {
        if (!_repeat)
        {
            if (_key == Key.BackSpace || _key == Key.Delete)
            {
                DeleteSelectedPoints();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Double-clicking a point on a Bezier curve re-pairs its tangents. Double-clicking anywhere
    /// else opens the range dialog at the mouse.
    /// </summary>
    void GraphMouseDoubleClick(float _x, float _y, eMouseButtons _mouse)
    {
        SuppressRangeFit = true;

        // Double click on point, pair tangents if they are not paired
        if(m_mouseOverPoint != PointIndex.Undefined)
        {
            if (m_animCurve.function == eAnimCurveType.Bezier2D)
                RePairTangents(m_mouseOverPoint);
        }
        else
        { 
            point posScreen = new point(IDE.WindowManager.MouseX, IDE.WindowManager.MouseY);
            ShowRangeDialog(posScreen);
        }

        SuppressRangeFit = false;
    }

    /// <summary>
    /// Plain moves are only forwarded to the host; hover and drag logic run in GraphMouseOverEvent.
    /// </summary>
    void GraphMouseMoveEvent(float _x, float _y, eMouseButtons _buttons)
    {
        m_sequenceInterface?.ACEPanel_MouseMove(_x, _y, _buttons);
    }

    /// <summary>
    /// Forwards the wheel to the host and returns false, leaving the event unconsumed.
    /// </summary>
    bool GraphMouseWheelEvent(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
    {
        m_sequenceInterface?.ACEPanel_MouseWheel(_wheelDelta, _wheelValue, _wheelDeltaX, _wheelValueX, _buttons);

        return false;
    }

    /// <summary>
    /// Gesture state is static, so every open editor shares it.
    /// </summary>
    private static bool isPanning = false;
    private static bool isZooming = false;
    private static float currentZoom = 0.0f;
    private const float thresholdForZoom = 0.03f;
    private static float ms_zoomFactor = 1.1f;
    private static float MaxRangeSpan = 2000000.0f;

    /// <summary>
    /// Two-finger pinches are accumulated until they pass thresholdForZoom. Each time they do, a
    /// single zoom step is applied and the sum resets. Once zooming has started, it continues until
    /// the fingers lift.
    /// </summary>
    void GraphMultigesture(int mouseX, int mouseY, float trackpadX, float trackpadY, float rotation, float dist, ushort fingers)
    {
        PanArea _targetPanArea = m_graphPanel;
        // Pinch zoom is ignored while a mouse press is being used for editing.
        if (!_targetPanArea.AllowZooming || !_targetPanArea.AllowPinchToZoom)
            return;

        //zoom
        if (fingers != 2) // Not interested in zoom gestures unles it's 2 fingers only.
            return;

        currentZoom += dist;

        if (isZooming || Math.Abs(currentZoom) > thresholdForZoom && !isPanning)
        {
            isZooming = true;
        }

        if (isZooming && (Math.Abs(currentZoom) > thresholdForZoom))
        {
            if (currentZoom > 0.0f)
                ZoomIn(1, false);
            else
                ZoomOut(1, false);
            currentZoom = 0.0f;
        }
    }

    /// <summary>
    /// Lifting the fingers ends the gesture and drops any partly accumulated zoom.
    /// </summary>
    void GraphFingerUp()
    {
        isZooming = false;
        isPanning = false;
        currentZoom = 0.0f;
    }

    /// <summary>
    /// Checks that both indices are in range for the current curve, so a drag target is not used
    /// after points or channels have been removed.
    /// </summary>
    private bool ValidPointIndex(PointIndex _pi)
    {
        if (_pi.pointIndex < 0 || _pi.channelIndex < 0 || _pi.channelIndex >= m_animCurve.channels.Count)
            return false;

        var channel = m_animCurve.channels[_pi.channelIndex];
        if(_pi.pointIndex >= channel.points.Count)
            return false;
        return true;
    }

    /// <summary>
    /// The plotting area from the last layout update. Panning, hit tests and rendering all measure
    /// against it.
    /// </summary>
    rect m_graphArea = null;

    /// <summary>
    /// Per pointer move: find the hovered point or handle (unless a drag is under way), then apply
    /// a point drag, handle drag or area selection. Finally, when the pointer is near no control
    /// point, look for a curve spot to insert a point.
    /// </summary>
    void GraphMouseOverEvent(float _x, float _y, eMouseButtons _mouse)
    {
        m_graphMousePos.x = _x;
        m_graphMousePos.y = _y;

        SuppressRangeFit = true;

        // Reset each move, so the insert marker shows only while the search at the end finds a
        // spot.
        CurveInsertIndex = PointIndex.Undefined;

        /// If drag scrolling the window, then don't retarget.
        if (m_bDragScroll)
        {
            // During drag scrolling, hover targets are kept and nothing is edited.
            SuppressRangeFit = false;
            return;
        }

        float cscale = m_graphClient.DPIPixelToScreenConversion;

        if (!Dragging && m_dragHandleIndex.pointIndex < 0)
        {
            // The pick radius starts at half the detect size and shrinks to each closer hit. Later
            // channels, and a handle against its own point, therefore win only when at least as
            // close.
            float detectSize = kPointDetectSizeDpiPx * cscale * 0.5f;
            MouseOverPoint = PointIndex.Undefined;
            MouseOverHandle = PointIndex.Undefined;

            m_controlPtDist = float.MaxValue;
            bool bCurveFunction = m_animCurve.function == eAnimCurveType.Bezier2D;
            for (int i = 0; i < m_animCurve.channels.Count; i++)
            {
                var channel = m_animCurve.channels[i];
                if (channel.visible && !ChannelDisabled(i))
                {
                    // detect closest point
                    var points = channel.points;
                    point mousePoint = new point(_x, _y);
                    int ptndx = FindClosestPointAtPosition(points, mousePoint, out float ptdist);
                    // A point and a handle can both be hovered. Mouse-down and rendering give the
                    // handle priority.
                    if (ptndx != -1 && ptdist <= detectSize)
                    {
                        MouseOverPoint = new PointIndex(ptndx, i);
                        m_controlPtDist = detectSize = ptdist;
                    }
                    if (bCurveFunction)
                    {
                        int hndx = FindClosestHandleAtPosition(points, mousePoint, out ptdist);
                        if (hndx != -1 && ptdist <= detectSize)
                        {
                            MouseOverHandle = new PointIndex(hndx, i);
                            m_controlPtDist = detectSize = ptdist;
                        }
                    }
                }
            }
        }

        // A point drag runs only while the drag target still exists and something is selected.
        if (Dragging && m_selectedPts.Any() && ValidPointIndex(m_dragPointIndex))
        {
            // handle dragging
            GraphToCurve(_x, _y, out var gx, out var gy);

            // The pointer position minus the start offset gives where the dragged point should go,
            // in curve units.
            float newgx = (gx - m_dragStartOffset.x);
            float newgy = (gy - m_dragStartOffset.y);

            float ox, oy;
            ox = oy = 0.0f;


            // graph cannot edit points that aren't the selected point!
            List<PointIndex> selected = m_selectedPts.ToList();
            // The dragged point goes first, so its clamped movement sets the delta that every
            // other selected point follows.
            if (selected.Remove(m_dragPointIndex)) // ensure the mouse select point is first in the list
            {
                selected.Insert(0, m_dragPointIndex);
            }

            bool dragclip = false;
            int idx = 0;
            foreach (var selPtIndex in selected)
            {
                int selIndex = selPtIndex.pointIndex;
                int channelIndex = selPtIndex.channelIndex;

                var channel = m_animCurve.GetChannel(channelIndex);
                if (channel == null)
                    continue;

                int ptCount = channel.points.Count;
                if (selIndex < 0 || selIndex >= ptCount)
                    continue;

                var points = channel.points;
                var pt = points[selIndex];

                // Bounds: the first point is pinned to x 0 and the last to x 1. An interior point
                // moves between its nearest unselected neighbours, and y stays within the visible
                // range. For example, with x 0, 0.2, 0.4, 0.6, 1 and points 2 and 3 selected,
                // point 2 may move from 0.2 to 1.
                float left = 0, right = 1;
                float bottom = RangeMin, top = RangeMax;
                if (selIndex == 0)
                {
                    left = right = 0.0f;
                }
                else if (selIndex == points.Count - 1)
                {
                    left = right = 1.0f;
                }
                else
                {
                    // Selected neighbours are skipped, since they move too. The loops stop at the
                    // first and last points, which are pinned.
                    int prev = selIndex - 1;
                    while (prev > 0 && selected.Contains(new PointIndex(prev, channelIndex)))
                        prev--;
                    left = points[prev].x;
                    int next = selIndex + 1;
                    while (next < points.Count - 1 && selected.Contains(new PointIndex(next, channelIndex)))
                        next++;

                    right = points[next].x;
                }

                // Only the dragged point is clamped from the raw pointer position. Its resulting
                // offset is then applied to the other selected points, each clamped against its
                // own bounds.
                if (idx == 0)
                {
                    // only clip the drag position on the mouse selected point item.    
                    newgx = MathHelper.Clamp(newgx, left, right);
                    newgy = MathHelper.Clamp(newgy, bottom, top);
                    ox = newgx - pt.x;
                    oy = newgy - pt.y;
                }

                // With a zero delta, nothing needs to change and no undo action is opened.
                if (ox != 0.0f || oy != 0.0f)
                {
                    // Re-calc clipping - using values from the top-level control point
                    pt = points[selIndex];
                    newgx = MathHelper.Clamp(pt.x + ox, left, right);
                    newgy = MathHelper.Clamp(pt.y + oy, bottom, top);

                    if (newgx != pt.x || newgy != pt.y)
                    {
                        // The undo action opens lazily, on the first move that actually changes a
                        // point, and covers the whole drag until mouse-up.
                        if (m_undoActionId == Guid.Empty)
                        {
                            m_undoActionId = UndoManager.StartUndoableAction("Move Points", m_animCurve.channels);
                        }

                        var npt = new CurvePoint(pt);
                        npt.x = newgx;
                        npt.y = newgy;
                        points[selIndex] = npt;
                        dragclip = true;
                    }
                }
                idx++;
            }

            // After any change: cancel the deferred click reselection, refit the cached tangents
            // to the new spacing, and reassign every channel's points to raise its change event.
            if (dragclip)
            {
                m_mouseUpSelectPt = PointIndex.Undefined;
                UpdateTangentConstraints();
                // Force update of all points because they may now be out of order!
                foreach(var channel in m_animCurve.channels)
                    channel.points = channel.points; // trigger value changed event
            }

        }
        else if (m_dragHandleIndex.pointIndex >= 0)
        {
            // Tangent handle drags are handled separately, in DragTangentHandle.
            DragTangentHandle(_x, _y, _mouse);
        }
        else if (m_bAreaSelect)
        {
            // The selection is recomputed only when the pointer actually moved.
            if (_x != m_areaSelectEnd.x || _y != m_areaSelectEnd.y)
            {
                m_graphPanel.RequireRender = true;

                m_areaSelectEnd.x = _x;
                m_areaSelectEnd.y = _y;

                float gx = Math.Min(m_areaSelectStart.x, m_areaSelectEnd.x);
                float gy = Math.Min(m_areaSelectStart.y, m_areaSelectEnd.y);
                float gw = Math.Abs(m_areaSelectStart.x - m_areaSelectEnd.x);
                float gh = Math.Abs(m_areaSelectStart.y - m_areaSelectEnd.y);

                var r = new rect(gx, gy, gw, gh, true);

                // The rectangle grows by the pick radius, so points partly inside its edge are
                // included.
                r = r.Extrude(kPointDetectSizeDpiPx * cscale * 0.5f);

                // Convert rect back to curve space
                GraphToCurve(r.x, r.y, out var _x0, out var _y0);
                GraphToCurve(r.right, r.bottom, out var _x1, out var _y1);
                // Screen y is inverted relative to curve y, so the bottom screen corner gives the
                // lower value and the rectangle is rebuilt as left, low, right, high in curve
                // units.
                r = new rect(_x0, _y1, _x1, _y0, false);

                // Recomputes the whole selection every move, adding points without replacing.
                // Hidden and disabled channels are skipped.
                m_selectedPts.Clear();
                for (int ch = 0; ch < m_animCurve.channels.Count; ch++)
                {
                    var channel = m_animCurve.channels[ch];
                    if (!channel.visible || ChannelDisabled(ch))
                        continue;

                    var points = channel.points;
                    for (int pt = 0; pt < points.Count; ++pt)
                    {
                        var curvePoint = points[pt];
                        if (curvePoint.x >= r.x && curvePoint.x <= r.right && curvePoint.y >= r.y && curvePoint.y <= r.bottom)
                        {
                            SelectPoint(new PointIndex(pt, ch), false);
                        }
                    }
                }
            }
        }

        /// Work out if are hovering over a channel line so we can insert an extra point.
        if (MouseOverPoint.pointIndex < 0 && !Dragging && m_dragHandleIndex.pointIndex < 0 && !m_bAreaSelect && m_controlPtDist > (kMinInsertCPDistDpiPx*cscale))
        {
            // The insert search runs only for pointer positions between curve x 0 and 1.
            GraphToCurve(_x, _y, out var _csx, out var _) ;
            if (_csx >= 0.0f && _csx <= 1.0f)
            {
                float nearestYDist;

                float _csy;
                // The nearest curve within 32 DPI pixels vertically, across all visible enabled
                // channels, becomes the insert target.
                nearestYDist = kCurveInsertDistDpiPx * cscale;
                for (int ch = 0; ch < m_animCurve.channels.Count; ch++)
                {
                    var channel = m_animCurve.channels[ch];
                    if (!channel.visible || ChannelDisabled(ch))
                        continue;

                    int ptidx = -1;
                    float tvalue;
                    // Evaluates the curve at the pointer's x. A point index of -1 means no curve
                    // value there for this channel.
                    _csy = m_curveData[ch].GetGraphValue(_csx, out ptidx, out tvalue);
                    if (ptidx != -1)
                    { 
                        CurveToGraph(_csx, _csy, out float cx, out float cy);
                        float ydist = Math.Abs(cy - _y);
                        if(ydist < nearestYDist)
                        {
                            nearestYDist = ydist;
                            CurveInsertIndex = new PointIndex(ptidx, ch);
                            m_curveInsertPt.x = cx;
                            m_curveInsertPt.y = cy;
                        }
                    }
                }
            }
        }

        SuppressRangeFit = false;
    }

    /// <summary>
    /// Moves one tangent handle to the pointer. Its horizontal reach is kept between the
    /// neighbouring point and its own point. If the tangents were paired at mouse-down and the
    /// control modifier has not broken that, the opposite handle is mirrored too.
    /// </summary>
    void DragTangentHandle(float _x, float _y, eMouseButtons _mouse)
    {
        // Holding the control modifier breaks pairing for the remainder of this drag.
        bool bBreakTangent = _mouse.HasFlag(eMouseButtons.ControlMod);

        // _x, _y are in graph space - calculate tangent vector by subtracting the point
        GraphToCurve(_x, _y, out var gx, out var gy);
        // Decodes the handle code into point index and side; an out-of-range point ends the call.
        int selPtIndex = m_dragHandleIndex.pointIndex / 2;
        int hndx = m_dragHandleIndex.pointIndex & 1;
        var channel = m_animCurve.channels[m_dragHandleIndex.channelIndex];
        if (selPtIndex < 0 || selPtIndex >= channel.points.Count)
            return;
        var pt = channel.points[selPtIndex];

        // ox is the handle's absolute curve x before clamping, while oy is already relative to the
        // point.
        float ox = gx - m_dragHandleOffset.x;
        float oy = gy - m_dragHandleOffset.y - pt.y;

        float left = 0.0f, right = 1.0f;
        if (bBreakTangent)
            m_bPairTangent = false;

        // Incoming handle: x may run from the previous point, or 0 for the first point, up to the
        // point itself. For example, with point x 0.5, previous 0.3 and pointer at 0.2, th0
        // becomes -0.2.
        if (hndx == 0)
        {
            if (selPtIndex > 0)
            {
                left = channel.points[selPtIndex - 1].x;
            }

            right = pt.x;
            ox = MathHelper.Clamp(ox, left, right) - pt.x;
            if (ox != pt.th0 || oy != pt.tv0)
            {
                // The first change in a drag opens the undo action and swaps in a copy of the
                // point. Later moves then edit that copy in place.
                if (m_undoActionId == Guid.Empty)
                {
                    m_undoActionId = UndoManager.StartUndoableAction("Move Tangent", m_animCurve.channels);
                    pt = new CurvePoint(pt);
                    channel.points[selPtIndex] = pt;
                }

                pt.th0 = ox;
                pt.tv0 = oy;
                // Paired: the outgoing handle is set opposite the new incoming direction with its
                // original screen length from m_initialCurvePoint. Zero-length vectors skip the
                // mirroring.
                if (m_bPairTangent)
                {
                    Vector2 v1 = new Vector2(pt.th0 * m_graphScale.x, pt.tv0 * m_graphScale.y);
                    Vector2 v2 = new Vector2(m_initialCurvePoint.th1 * m_graphScale.x, m_initialCurvePoint.tv1 * m_graphScale.y);
                    if (v1.LengthSquared > 0.0f && v2.LengthSquared > 0.0f)
                    {
                        var len = v2.Length;
                        v1.Normalize();
                        v2 = -len * v1;
                        pt.th1 = v2.X / m_graphScale.x;
                        pt.tv1 = v2.Y / m_graphScale.y;
                        ApplyTangentConstraints(selPtIndex, m_dragHandleIndex.channelIndex);
                    }
                }
                channel.points = channel.points; // trigger value changed
            }
        }
        else if (hndx == 1)
        {
            // Outgoing handle: x may run from the point itself up to the next point, or 1 for the
            // last point.
            if (selPtIndex < channel.points.Count - 1)
            {
                right = channel.points[selPtIndex + 1].x;
            }

            left = pt.x;
            ox = MathHelper.Clamp(ox, left, right) - pt.x;
            if (ox != pt.th1 || oy != pt.tv1)
            {
                if (m_undoActionId == Guid.Empty)
                {
                    m_undoActionId = UndoManager.StartUndoableAction("Move Tangent", m_animCurve.channels);
                    pt = new CurvePoint(pt);
                    channel.points[selPtIndex] = pt;
                }

                pt.th1 = ox;
                pt.tv1 = oy;
                // Mirror image of the incoming case, which keeps the incoming handle's original
                // length.
                if (m_bPairTangent)
                {
                    Vector2 v1 = new Vector2(pt.th1 * m_graphScale.x, pt.tv1 * m_graphScale.y);
                    Vector2 v2 = new Vector2(m_initialCurvePoint.th0 * m_graphScale.x, m_initialCurvePoint.tv0 * m_graphScale.y);
                    if (v1.LengthSquared > 0.0f && v2.LengthSquared > 0.0f)
                    {
                        v1.Normalize();
                        v2 = -v2.Length * v1;
                        pt.th0 = v2.X / m_graphScale.x;
                        pt.tv0 = v2.Y / m_graphScale.y;
                        ApplyTangentConstraints(selPtIndex, m_dragHandleIndex.channelIndex);
                    }
                }

                channel.points = channel.points; // trigger value changed
            }
        }
    }

    /// <summary>
    /// Converts a pixel offset to value units as a fraction of the area height times the span. For
    /// example, 20 pixels in a 200-pixel area with span 10 shifts the range by 1.
    /// </summary>
    void PanRange(float _yoffset)
    {
        float translation = _yoffset / m_graphArea.h;
        float trans = RangeSpan * translation;
        float newmin = m_range.min + trans;
        float newmax = m_range.max + trans;
        SetRange( newmin, newmax);
    }

    /// <summary>
    /// Fits the range to every channel's graph range, optionally including tangents, and never
    /// narrows below 2 display units. For example, values 0.5..1.0 at scale 1 become -0.25..1.75.
    /// </summary>
    void ZoomCentreFit(bool _includeTangents=false)
    {
        float rangeMin = float.MaxValue, rangeMax = float.MinValue;
        foreach (var channel in m_animCurve.channels)
        {
            var ch = channel.adapter<GMAnimCurveChannelAdapter>().GetGraphRange(_includeTangents);
            rangeMin = Math.Min(ch.min, rangeMin);
            rangeMax = Math.Max(ch.max, rangeMax);
        }

        // The minimum span is in display units, so it is divided by the display scale to get
        // stored units.
        float minSpan = 2.0f;
        minSpan /= ValueDisplayScale;
        SRange croprange = new SRange( rangeMin, rangeMax );

        // if our peaks are close together then can be weird to be zoomed in so far.
        if (croprange.max-croprange.min < minSpan)
        {
            // With no channels, the extremes stay at float.MaxValue and float.MinValue. They sum
            // to zero, giving -1..1 at scale 1.
            float midrange = (croprange.max + croprange.min) * 0.5f;
            croprange.min = midrange - minSpan*0.5f;
            croprange.max = midrange + minSpan*0.5f;
        }
        SetRange(croprange.min, croprange.max);
    }

    /// <summary>
    /// Each step divides the span by 1.1. For example, two steps on span 10 give about 8.26.
    /// </summary>
    void ZoomIn(float _steps = 1,bool _mouseCentre=true)
    {
        float zoomFactor = (float)Math.Pow(ms_zoomFactor, _steps);
        float newrange = RangeSpan / zoomFactor;
        ZoomRange(newrange, _mouseCentre);
    }

    /// <summary>
    /// Changes the span while holding one value fixed on screen. That is the value under the
    /// pointer when requested, otherwise the middle. For example, range 0..10, pointer at 8, new
    /// span 5 gives 4..9, and 8 stays at 80% of the height.
    /// </summary>
    void ZoomRange(float newRange,bool _atMouse)
    {
        // we want to keep the area around the mouse fixed
        float oldrange = RangeSpan;
        float fix = 0.5f;
        if (_atMouse)
        {
            GraphToCurve(m_graphMousePos.x, m_graphMousePos.y, out _, out float _curvepoint);
            // The pointer's value is expressed as a fraction of the old range, clamped to 0..1, so
            // a pointer outside the graph anchors at an edge.
            fix = MathHelper.Clamp((_curvepoint - m_range.min) / oldrange, 0.0f, 1.0f);
        }

        float diff = newRange - oldrange;

        float newmin = m_range.min - (diff * fix);
        float newmax = m_range.max + (diff * (1.0f - fix));
        SetRange(newmin, newmax);
    }

    /// <summary>
    /// Each step multiplies the span by 1.1. Once the span exceeds MaxRangeSpan, further zoom-out
    /// is ignored.
    /// </summary>
    void ZoomOut(float _steps = 1, bool _atMouse = true)
    {
        if (RangeSpan > MaxRangeSpan)
            return;

        float zoomFactor = (float)Math.Pow(ms_zoomFactor, _steps);
        float newrange = RangeSpan * zoomFactor;
        ZoomRange(newrange, _atMouse);
    }

        #endregion

    #region Update protocol callbacks

    [PluginFunction("close_animcurveeditor_instance", "close_anim_curve_editor", "Close this editor instance", "function")]
    public void CloseAnimCurveEditor(IProvideIDE _moduleToClose)
    {
        // Broadcast to every editor instance; only the instance named acts on it.
        if (_moduleToClose != this)
            return;
        RemoveShortcuts(m_shortcuts);
        m_shortcuts = null;
        PluginManager.ResourceEditorManager.DeactivateModule(typeof(AnimCurveEditorModule), _moduleToClose);
    }

    /// <summary>
    /// Closing the project destroys the editor window, which then deactivates the module through
    /// its OnDestroyed handler.
    /// </summary>
    [PluginFunction("close_animcurveeditor", "close_project_layout", "Close the editor", "function")]
    public void OnProjectClosing()
    {
        m_editorWindow?.Destroy();
    }

    #endregion

    #region Shortcuts

    /// <summary>
    /// Registers each hotkey with an action bound to this instance. Entries that failed to register
    /// come back as null and are dropped, so RemoveShortcuts receives only registered shortcuts.
    /// </summary>
    private Shortcut[] AddShortcuts()
    {
        List<Shortcut> shortcuts = new List<Shortcut>()
        {
            AddShortcut("Rename", Shortcut_Rename),
            AddShortcut("Backspace", Shortcut_Backspace),
            AddShortcut("Delete", Shortcut_Delete),
            AddShortcut("Copy", Shortcut_Copy),
            AddShortcut("Paste", Shortcut_Paste),
            AddShortcut("Cut", Shortcut_Cut),
            AddShortcut("AnimCurveEditor.Duplicate", Shortcut_Duplicate),
            AddShortcut("Cancel", Close),
            AddShortcut("Zoom In", () => ZoomIn(1,false)),
            AddShortcut("Zoom Out", () => ZoomOut(1,false)),
            AddShortcut("Zoom Reset", () => ZoomCentreFit()),
            AddShortcut("Add Curve", AddChannel),
            AddShortcut("Set Range", () => ShowRangePopup()),
        };

        shortcuts.RemoveAll(shortcut => shortcut == null);

        return shortcuts.ToArray();

    }

    private Shortcut AddShortcut(string hotkeyName, Action action)
    {
        // A missing action is logged and yields null rather than a registration.
        if (action == null)
        {
            Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in AnimCurveEditor - Action is required");
            return null;
        }

        ModuleShortcut shortcut = new ModuleShortcut(hotkeyName, action, this);
        KeyboardShortcutManager.RegisterShortcut(shortcut);
        return shortcut;
    }

    /// <summary>
    /// Unregisters every shortcut in the array and logs each one the manager fails to remove. A
    /// null array does nothing.
    /// </summary>
    private void RemoveShortcuts(Shortcut[] shortcuts)
    {
        if (shortcuts ==  null) return;

        foreach (Shortcut shortcut in shortcuts)
        {
            if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
            {
                Log.WriteLine(eLog.Critical, "Error removing shortcut from AnimCurveEditor");
            }
        }
    }

    //----------------------

    [PluginFunction("ac_rename", "", "rename the selected channel", "command")]
    public void Shortcut_Rename()
    {
        // With no channel selected, focus goes to the name box; otherwise the channel stack
        // renames the selection.
        if (m_channelStack.SelectedChannels.Count == 0)
        {
            Ide.WindowManager.SetFocus(m_nameTextbox);
            m_nameTextbox.SelectAll();
        }
        else
        { 
            m_channelStack.Menu_Rename();
        }
    }

    [PluginFunction("ac_delete_bksp", "", "delete the selected point/channel", "command")]
    public void Shortcut_Backspace()
    {
        // Backspace acts exactly like Delete.
        Shortcut_Delete();
    }

    [PluginFunction("ac_delete", "", "delete the selected point/channel", "command")]
    public void Shortcut_Delete()
    { 
        // Delete either a single channel or all points on all channels
        GUIBase activeWnd = Ide.WindowManager.ActiveWindow;
        // Acts only when the editor window is the active window. Selected points are deleted
        // first; with no points selected, the selected channels are deleted instead.
        if (activeWnd != null && activeWnd == m_editorWindow)
        {
            if (m_selectedPts.Any())
            {
                DeleteSelectedPoints();
            }
            else
            { 
                DeleteSelectedChannels();
            }
        }

    }

    [PluginFunction("ac_copy", "", "copy selected channels", "command")]
    public void Shortcut_Copy()
    {
        // Copy, paste, cut and duplicate act on the channel stack only while the editor window is
        // active.
        if (Ide.WindowManager.ActiveWindow == m_editorWindow)
        {
            m_channelStack.CopyChannels(false);
        }
    }

    [PluginFunction("ac_paste", "", "paste copied channels", "command")]
    public void Shortcut_Paste()
    {
        if (Ide.WindowManager.ActiveWindow == m_editorWindow)
        {
            m_channelStack.PasteChannels(false);
        }
    }

    [PluginFunction("ac_cut", "", "cut selected channels", "command")]
    public void Shortcut_Cut()
    {
        // Cut and duplicate add or remove channels, so they are refused when
        // AllowAddRemoveChannels is false.
        if (!AllowAddRemoveChannels)
            return;

        if (Ide.WindowManager.ActiveWindow == m_editorWindow )
        {
            m_channelStack.CopyChannels(true);
        }
    }

    [PluginFunction("ac_duplicate", "", "duplicate selected channels", "command")]
    public void Shortcut_Duplicate()
    {
        if (!AllowAddRemoveChannels)
            return;

        if (Ide.WindowManager.ActiveWindow == m_editorWindow )
        {
            m_channelStack.DuplicateChannels();
        }
    }

    [PluginFunction("ace_cancel", "", "cancel", "command")]
    public void Close()
    {
        // The Cancel hotkey closes the library window if one is open.
        m_libraryWindow?.Destroy();
    }

    #endregion

    /// <summary>
    /// Records the focused gadget, falling back to the active window, along with this editor and
    /// its curve, so the bookmark can reopen the curve through Initialise.
    /// </summary>
    [PluginFunction("set_bookmark", "", "Set a bookmark", "function", null)]
    public ResourceBookmark SetBookmark()
    {
        ResourceBookmark bookmark = new ResourceBookmark();
        bookmark._gadget = Ide.WindowManager.ActiveGadget ?? Ide.WindowManager.ActiveWindow;
        bookmark._owner = this;
        bookmark._resourceId = m_animCurve;

        return bookmark;
    }

    #endregion

    /// <summary>
    /// Per-channel view data. It stores the channel's remembered view range and forwards curve
    /// sampling and range queries to the channel adapter.
    /// </summary>
    class CCurveData
    {
        public GMAnimCurve m_animCurve;
        public GMAnimCurveChannel m_channel;
        /// <summary>
        /// The channel's remembered view range. It is set from default ranges and from SetRange
        /// while this is the only selected channel.
        /// </summary>
        SRange GraphRange;

        /// <summary>
        /// Looked up on each access, so it follows reordering and is -1 once the channel leaves the
        /// curve.
        /// </summary>
        public int ChannelIndex { get { return m_animCurve.channels.IndexOf(m_channel); } }

        public SRange ViewRange { get { return GraphRange; } set { GraphRange = value; } }

        public List<point> CurvePoints { get { return m_channel.adapter<GMAnimCurveChannelAdapter>().CurvePoints; } }

        /// <summary>
        /// Returns the curve value at horizontal position _h, with the index of the control point
        /// that spans it and the parameter within that span.
        /// </summary>
        public float GetGraphValue(float _h, out int _pointIndex, out float _tval)
        {
            return m_channel.adapter<GMAnimCurveChannelAdapter>().GetGraphValue(_h, out _pointIndex, out _tval);
        }

        /// <summary>
        /// Returns a fresh SRange, so callers can change the result without touching the adapter's
        /// copy.
        /// </summary>
        public SRange GetGraphRange(bool _includeTangents = false)
        {
            var range = m_channel.adapter<GMAnimCurveChannelAdapter>().GetGraphRange(_includeTangents);
            return new SRange(range.min, range.max);
        }

        /// <summary>
        /// Holds references to the curve and one of its channels; nothing is computed until a
        /// member is used.
        /// </summary>
        public CCurveData(GMAnimCurve _animCurve, GMAnimCurveChannel _chan)
        {
            m_animCurve = _animCurve;
            m_channel = _chan;
        }
    }
}
}
