/*
 * Hosts the anim curve editor. It opens one editor per curve resource, or embeds one in a sequence
 * host passed through the launch parameters. It builds the channel list and graph panel, and turns
 * mouse, keyboard and shortcut input into undoable edits of curve points and Bezier tangents.
 * Initialise parses the parameters and CreateEditor builds the gadgets and wires their events;
 * from then on the curve's change watcher and the graph mouse handlers drive everything. Curve
 * values and graph pixels are linked by m_graphScale and m_graphOffset, which are recomputed
 * before each render and used by every hit test and drag. Dispose unhooks the watchers and removes
 * the instance from the static registry of open editors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Core.CoreOS.Input;

using Graphics;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Utils;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.AnimCurveEditor
{
    [ModuleName("Anim Curve Editor", "The Anim Curve editor")]
    public partial class AnimCurveEditorModule : IModule, IDisposable, IResourceEditor, IAnimCurveEditor
    {
        /// <summary>
        /// Module package handed in by Initialise. Params, WindowManager and the deactivate calls
        /// all go through it, so it must be set before anything else runs.
        /// </summary>
        public ModulePackage Ide;

        /// <summary>
        /// Always returns a one-element array. The element is null when no curve is bound, for
        /// example after Dispose.
        /// </summary>
        public IReadOnlyList<IdReference> GetResourceIds()
        {
            // Null-conditional so the call is still valid after Dispose has cleared m_animCurve.
            return new[] {m_animCurve?.id};
        }

        #region Properties

        /// <summary>
        /// Exposes the same package object that Initialise stored in Ide.
        /// </summary>
        public ModulePackage Package
        {
            get { return Ide; }
        }

        /// <summary>
        /// Command name this module answers to. Initialise reuses it to open extra curves and to
        /// register the bookmark type.
        /// </summary>
        public string OpenCommand
        {
            get { return "open_anim_curve_editor"; }
        }

        /// <summary>
        /// Window manager of the package, used to instantiate named layouts for the popups.
        /// </summary>
        private IWindowInterface WindowInterface
        {
            get { return Ide.WindowManager; }
        }

        /// <summary>
        /// Set to this instance by default. When a sequence host is supplied, Initialise replaces
        /// it with the host's owning module.
        /// </summary>
        public IModule ContextModule { get; private set; }

        /// <summary>
        /// The properties tagged CSS below are style settings; the initialisers give the values
        /// used when no style entry overrides them.
        /// </summary>
        [CSS("channel_colours", "channel colour presets", eCSSMode.Replace)]
        public Colour[] PresetChannelColours { get; set; }

        [CSS("min_panel_layout_width", "min layout width", eCSSMode.Replace)]
        public GUIAlignmentInput MinPanelLayoutWidth { get; set; }

        [CSS("min_panel_layout", "", eCSSMode.Replace)]
        public string MinPanelLayout { get; set; }

        [CSS("normal_panel_layout", "", eCSSMode.Replace)]
        public string NormalPanelLayout { get; set; }

        [CSS("min_panel_item_layout", "", eCSSMode.Replace)]
        public string MinPanelItemLayout { get; set; }

        [CSS("normal_panel_item_layout", "", eCSSMode.Replace)]
        public string NormalPanelItemLayout { get; set; }

        [CSS("min_panel_item_style", "", eCSSMode.Replace)]
        public string MinPanelItemStyle { get; set; }

        [CSS("normal_panel_item_style", "", eCSSMode.Replace)]
        public string NormalPanelItemStyle { get; set; }


        /// <summary>
        /// Names of the layouts and item style currently in use. OnChannelStackLayoutUpdated swaps
        /// them between the min and normal CSS values and rebuilds the panel only when the name
        /// actually changes.
        /// </summary>
        private string m_currentPanelLayout = "AnimCurveEditorPanel_Max";
        private string m_currentPanelItemLayout = "ChannelItemContent_Max";
        private string m_currentPanelItemStyle = "channel_item_grid_max";
        private string m_initStyleName = "animcurve_editor_style";

        /// <summary>
        /// Segment indices highlighted while the library window is open on a Bezier curve;
        /// RenderGraph reads them for the active channel only.
        /// </summary>
        public HashSet<int> SelectedSegments { get; set; } = new HashSet<int>();

        /// <summary>
        /// Channels at or beyond this index are treated as disabled. The default int.MaxValue
        /// disables none; launch parameter 10 can lower it.
        /// </summary>
        private int MaxEnabledChannels { get; set; } = int.MaxValue;

        /// <summary>
        /// No code shown here reads or writes this set.
        /// </summary>
        private HashSet<int> m_expandState = new HashSet<int>();

        /// <summary>
        /// When true, GraphPanelRender draws the background grid under the curves.
        /// </summary>
        [CSS("grid_enabled", "", eCSSMode.Replace)]
        public bool								GridEnabled { get; set; } = true;
		/// <summary>
		/// Grid line spacing in layout units. RenderGrid truncates these to whole pixels.
		/// </summary>
		private GUIAlignmentInput				m_gridSpacingX = new GUIAlignmentInput(52.0f, eGUIAlignmentMode.Content);
		private GUIAlignmentInput				m_gridSpacingY = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Content);
        [CSS("grid_horizontal_only", "", eCSSMode.Replace)]
        public bool                             GridHorizontalOnly { get; set; }
        [CSS("graph_bg_colour", "", eCSSMode.Replace)]
        public Colour							GraphBGColour { get; set; } = new Colour(0xFF2E2E2E);
        [CSS("graph_line_colour", "", eCSSMode.Replace)]
        public Colour							GraphGridLineColour { get; set; } = new Colour(0xFF232323);
        [CSS("point_select_colour", "", eCSSMode.Replace)]
        public Colour							PointSelectColour { get; set; } = new Colour(0xFFF1FF39);
        [CSS("point_over_colour", "", eCSSMode.Replace)]
        public Colour							PointOverColour { get; set; } = new Colour(0xFFDEDEDE);
        [CSS("tangent_over_colour", "", eCSSMode.Replace)]
        public Colour							TangentOverColour { get; set; } = new Colour(0xFFFF80FF);
        [CSS("point_fill_colour", "", eCSSMode.Replace)]
        public Colour							PointFillColour { get; set; } = new Colour(0xFF282828);
        [CSS("point_size", "", eCSSMode.Replace)]
        public GUIAlignmentInput				PointSize { get; set; } = new GUIAlignmentInput(6f, eGUIAlignmentMode.Content, true);
        [CSS("point_select_size", "", eCSSMode.Replace)]
        public GUIAlignmentInput				PointSelectSize { get; set; } = new GUIAlignmentInput(8f, eGUIAlignmentMode.Content, true);
        [CSS("handle_colour", "", eCSSMode.Replace)]
        public Colour							HandleColour { get; set; } = new Colour(0xFF989898);
        [CSS("handle_size", "", eCSSMode.Replace)]
        public GUIAlignmentInput				HandleSize { get; set; } = new GUIAlignmentInput(6f, eGUIAlignmentMode.Content, true);
        [CSS("insert_point_size", "", eCSSMode.Replace)]
        public GUIAlignmentInput				InsertPointSize { get; set; } = new GUIAlignmentInput(4f, eGUIAlignmentMode.Content, true);
        [CSS("line_texture", "", eCSSMode.Replace)]
        public string							LineTextureName { get; set; } = "DashedLineSegment.png";
        [CSS("axis_colour", "", eCSSMode.Replace)]
        public Colour							AxisColour { get; set; } = new Colour(0xFF727272);
        [CSS("icon_colour", "", eCSSMode.Replace)]
        public Colour							IconColour { get; set; } = Colour.White;
        [CSS("segment_select_colour", "", eCSSMode.Replace)]
        public Colour							SegmentSelectColour { get; set; } = new Colour(0xFFFFFF00);
        [CSS("sequence_editor_options_enabled", "", eCSSMode.Replace)]
        public bool								SequenceEditorOptionsEnabled { get; set; }

        /// <summary>
        /// True while the library window exists; its OnDestroyed handler clears the field.
        /// </summary>
        private bool                            LibraryWindowActive { get { return m_libraryWindow != null; } }
        /// <summary>
        /// The library is only offered for Bezier2D curves. This dereferences m_animCurve, so it
        /// needs a bound curve.
        /// </summary>
        private bool                            LibraryEnabled { get { return m_animCurve.function == eAnimCurveType.Bezier2D; } }

        /// <summary>
        /// Channels can be added or removed only for a standalone, non-embedded curve with the
        /// sequence editor options turned off.
        /// </summary>
        internal bool							AllowAddRemoveChannels { get { return !m_animCurve.IsEmbedded && !SequenceEditorOptionsEnabled; } }

        /// <summary>
        /// Multiplier applied to values before they are shown in labels and range popups. Typed
        /// values are divided by it before they are stored; for example, with scale 100 a stored
        /// max of 0.5 shows as 50.
        /// </summary>
        public float ValueDisplayScale { get; private set; } = 1f;

        /// <summary>
        /// Setter requests a graph redraw only when the hovered handle really changes, so repeated
        /// mouse-over events with the same result cost nothing.
        /// </summary>
        private PointIndex MouseOverHandle
        {
            get { return m_mouseOverHandle; }
            set
            {
                if (value != m_mouseOverHandle)
                {
                    m_mouseOverHandle = value;
                    m_graphPanel.RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Curve data of the single selected channel, or null when zero or several channels are
        /// selected. It is looked up by channel identity in m_curveData.
        /// </summary>
        private CCurveData ActiveCurve
        {
            get
            {
                List<GMAnimCurveChannel> selChannels = m_channelStack.SelectedChannels;
                if (selChannels.Count == 1)
                {
                    return m_curveData.Find(_cd => _cd.m_channel == selChannels[0]);
                }
                return null;
            }
        }

        /// <summary>
        /// Same single-selection rule as ActiveCurve, returning the channel itself.
        /// </summary>
        public GMAnimCurveChannel ActiveChannel
        {
            get
            {
                List<GMAnimCurveChannel> selChannels = m_channelStack.SelectedChannels;
                if (selChannels.Count == 1)
                {
                    return selChannels[0];
                }
                return null;
            }
        }

        /// <summary>
        /// Returns -1 when no single channel is selected. Otherwise it returns the channel's
        /// position in the curve's channel list.
        /// </summary>
        public int ActiveChannelIndex
        {
            get
            {
                GMAnimCurveChannel channel = ActiveChannel;
                if (channel != null)
                {
                    return m_animCurve.channels.IndexOf(channel);
                }
                return -1;
            }
        }
        #endregion

        /// <summary>
        /// A standalone editor may always edit. Inside a sequence the host decides through
        /// RequestEdit, and every editing path checks this first.
        /// </summary>
        public bool AllowEdit()
        {
            return m_sequenceInterface == null || m_sequenceInterface.RequestEdit();
        }

        /// <summary>
        /// Example: with MaxEnabledChannels set to 2, channels 0 and 1 are enabled and channel 2
        /// onwards is skipped for drawing and hit testing.
        /// </summary>
        public bool ChannelDisabled(int _channelIx)
        {
            return _channelIx >= MaxEnabledChannels;
        }

        /// <summary>
        /// Picks the curve adapter's preset colour for a new channel. Light blue is the fallback
        /// when the adapter has no presets.
        /// </summary>
        private Colour GetDefaultChannelColour(int _index)
        {
            Colour[] presetColours = m_animCurve.adapter<GMAnimCurveAdapter>()?.DefaultChannelColours;

            if (presetColours != null && presetColours.Any())
            {
                // Cycles through the presets: with 3 colours, index 4 gives preset 1.
                int idx = _index % presetColours.Length;
                return presetColours[idx];
            }

            return Colour.LightBlue;
        }

        #region Initialisation
        /// <summary>
        /// Registry of standalone editors keyed by curve id. Initialise uses it to refocus an
        /// existing editor instead of opening a second one, and Dispose removes the entry again.
        /// </summary>
        private static Dictionary<IdReference, AnimCurveEditorModule> OpenModules = new Dictionary<IdReference, AnimCurveEditorModule>();

        /// <summary>
        /// The curve being edited. It stays null if Initialise deactivates early; Dispose uses that
        /// to skip cleanup.
        /// </summary>
        private GMAnimCurve m_animCurve = null;
        private GUIBase m_editorClient;
        private GUIBase m_graphClient;
        /// <summary>
        /// One drawing helper per channel, kept in step with the channel list by PopulateChannels.
        /// </summary>
        private List<CCurveData> m_curveData = new List<CCurveData>();
        /// <summary>
        /// Vertical view range in curve units. SetRange is the only place shown that changes it,
        /// and it keeps max above min by at least ms_minRange.
        /// </summary>
        private SRange m_range = new SRange(0,1);
        /// <summary>
        /// Optional per-channel minimum view ranges from launch parameter 2. CreateEditor merges
        /// them into each curve's view range.
        /// </summary>
        private List<SRange> m_defaultRanges;

        /// <summary>
        /// Labels for the curve type popup. ShowCurveSelector casts the list index straight to
        /// eAnimCurveType, so the order here must follow that enum.
        /// </summary>
        private static readonly string[ ]	kCurveTypeLabels = {
			"AnimCurve_Linear",
			"AnimCurve_Smooth",
			"AnimCurve_2DBezier"
		};
		
        /// <summary>
        /// Icons shown next to kCurveTypeLabels, matched by index, so both arrays need the same
        /// length.
        /// </summary>
        private static readonly string[ ]	kCurveTypeIcons = {
            "icon_ac_linear",
            "icon_ac_smooth",
            "icon_ac_ease_in_out"
        };

        /// <summary>
        /// Convert button state last pushed by EnableSequenceButtons, kept so it survives panel
        /// rebuilds.
        /// </summary>
        private bool m_bConvertCurveEnabled = true;
        private bool m_bConvertKeysEnabled = true;
        private string m_convertCurveBtnText;
        public const string kIconFont = "anim_curve_icon_font";

        /// <summary>
        /// Dashed line texture loaded in CreateEditor and used to draw the thick curve lines.
        /// </summary>
        internal TextureRef m_texLine;

		private TextBox							m_nameTextbox;

        /// <summary>
        /// Sequence host, set only through launch parameter 9. When non-null the editor is
        /// embedded: it is not registered in OpenModules, edits need host approval, and mouse
        /// events are forwarded to the host.
        /// </summary>
        private ISequenceAnimCurveHost m_sequenceInterface;

        /// <summary>
        /// Set while a graph mouse handler runs, so point changes made by the handler do not
        /// trigger the automatic range fit in Channel_OnChanged.
        /// </summary>
        public bool SuppressRangeFit;
        private AnimCurveLibraryWindow          m_libraryWindow;

        /// <summary>
        /// Delay before auto-repeat starts and the interval between repeats, used by the zoom
        /// buttons. The unit is whatever AutoRepeater expects.
        /// </summary>
        private static int ms_autoRepeatStart = 350;
        private static int ms_autoRepeatDelay = 75;
        private static Colour s_overlayColour = Colour.NOALPHA_Black;

        /// <summary>
        /// One-time plugin setup: maps the icon names used by this editor to glyphs of the icon
        /// font and registers the editor's preferences type.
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

            // Registers the settings class with the preferences system.
            PreferencesManager.Register(typeof(AnimCurveEditorSettings));
        }

        /// <summary>
        /// Reads the launch parameters, resolves which curve to edit, and either builds the editor
        /// or deactivates the plugin. Deactivation happens on missing params, on an XmlNode first
        /// parameter, on an unknown curve, or when a standalone editor for the same curve is
        /// already open.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            Ide = _ide;

            ContextModule = this;

            // With no package or no parameters there is nothing to open, so the plugin is torn
            // down straight away.
            if (Ide == null || Ide.Params == null)
            {
                PluginManager.DeactivatePlugin(GetType(), this);
                return;
            }

            // An XmlNode first parameter is rejected outright rather than treated as a curve
            // reference.
            if ((_ide.Params != null && _ide.Params.Length > 0 && _ide.Params[0] is XmlNode) == true)
            {
                PluginManager.DeactivatePlugin(GetType(), this);
                return;
            }

            // Launch parameter 1 can ask for a free-floating window instead of one docked in the
            // workspace chain.
            bool bFloatingEditWindow = false;

            // Parameter layout: 0 curve reference, 1 floating flag, 2 default ranges, 3 display
            // scale, 4 graph client, 5 editor client, 6 margins, 7 style name, 8 selected point
            // container, 9 sequence host, 10 max enabled channels.
            if (Ide.Params != null && Ide.Params.Length > 0)
            {
                // Params[0] can be a list of IdReferences, an IdReference or a bookmark
                IReadOnlyList<IdReference> idRefs = Ide.Params[0] as IReadOnlyList<IdReference>;
                // At most one of idRefs and idRef ends up in use; the list form takes priority
                // below.
                IdReference idRef = Ide.Params[0] as IdReference;

                // A bookmark carries the resource id to reopen, so it is unwrapped into idRef.
                if (Ide.Params[0] is ResourceBookmark)
                {
                    idRef = ((ResourceBookmark)Ide.Params[0])._resourceId;
                }

                // Entries that don't resolve to an anim curve are dropped. Each curve after the
                // first gets its own editor through the open command, and this instance keeps the
                // first.
                if (idRefs != null)
                {
                    // support multiple ID refs
                    List<GMAnimCurve> animcurves = idRefs.Select(_resId => _resId.resource as GMAnimCurve).Where(_res => _res != null).ToList();

                    for (int i = 1; i < animcurves.Count; i++)
                    {
                        Command.execute("open_anim_curve_editor", animcurves[i].id);
                    }

                    // Null when the list held no anim curves, which leads to deactivation below.
                    m_animCurve = animcurves.FirstOrDefault();
                }
                else if (idRef != null)
                {
                    m_animCurve = idRef.resource as GMAnimCurve;
                }

                // The floating flag is only honoured when parameter 1 is actually a bool.
                if (Ide.Params.Length > 1 && Ide.Params[1] is bool)
                {
                    bFloatingEditWindow = (bool) Ide.Params[1];
                }

                if (Ide.Params.Length >= 3)
                {
                    // Each point is read as (min, max) of one channel's default range, in channel
                    // order.
                    IEnumerable<point> ranges = Ide.Params[2] as IEnumerable<point>;

                    if (ranges != null)
                    {
                        m_defaultRanges = ranges.Select(_pt => new SRange(_pt.x, _pt.y)).ToList();
                    }

					// The display scale is only read when parameter 2 is also present.
					if ( Ide.Params.Length >= 4 && Ide.Params[ 3 ] is float )
					{
						ValueDisplayScale = (float) Ide.Params[ 3 ];
					}
                }

                // An external gadget to host the graph; when parameters 4 and 5 are both given, no
                // editor window is created.
                if (Ide.Params.Length >= 5)
                {
                    m_graphClient = Ide.Params[4] as GUIBase;
                }

                // Hooked up front so the channel panel can switch between compact and normal
                // layouts as this external client is resized. This line assumes parameter 5 is a
                // GUIBase.
                if (Ide.Params.Length >= 6)
                {
                    m_editorClient = Ide.Params[5] as GUIBase;
                    m_editorClient.OnPostLayoutUpdate += OnChannelStackLayoutUpdated;
                }

                // Overrides the default graph margins; SetSequencePixelMargins later edits this
                // same rect.
                if (Ide.Params.Length >= 7)
                {
                    m_graphMargin = Ide.Params[6] as rect;
                }

                if (Ide.Params.Length >= 8)
                {
                    m_initStyleName = Ide.Params[7] as string;
                }

                if (Ide.Params.Length >= 9)
                {
                    m_selectedPointContainer = Ide.Params[8] as GUIBase;
                }

                // An embedded editor reports its host's module as its context module.
                if (Ide.Params.Length >= 10)
                {
                    m_sequenceInterface = Ide.Params[9] as ISequenceAnimCurveHost;
                    if (m_sequenceInterface != null)
                    {
                        ContextModule = m_sequenceInterface.GetModuleOwner();
                    }
                }

                // Only an int is accepted as the enabled channel limit.
                if (Ide.Params.Length >= 11 && Ide.Params[10] is int)
                {
                    this.MaxEnabledChannels = (int) Ide.Params[10];
                }

                // Check whether anim curve is already open
                AnimCurveEditorModule currentEditor;
                // Only standalone editors are de-duplicated. Embedded editors can show a curve
                // that is already open elsewhere.
                if ((m_sequenceInterface == null) && 
                    m_animCurve != null && 
                    OpenModules.TryGetValue(m_animCurve.id, out currentEditor) == true)
                {
                    // currently open - pan and focus existing
                    if (currentEditor.m_editorWindow != null)
                    {
                        Ide.WindowManager.PanToGadget(currentEditor.m_editorWindow);
                        Ide.WindowManager.SetFocus(currentEditor.m_editorWindow, true, false, true);
                    }
                    m_animCurve = null;
                }

                // Covers both an unresolved curve and the already-open case above.
                if (m_animCurve == null)
                {
                    PluginManager.DeactivatePlugin(GetType(), this);
                    return;
                }
            }

            // Curve-type parameters all parse before this point, so CreateEditor can rely on the
            // clients, margins and style name being set.
            CreateEditor(m_animCurve, bFloatingEditWindow);

            // Embedded editors stay out of the registry and get no bookmarks; Dispose removes only
            // standalone entries to match.
            if (m_sequenceInterface == null)
            {
                OpenModules[m_animCurve.id] = this;
                Command.execute("register_bookmark_type", this, "open_anim_curve_editor");
            }
        }

        /// <summary>
        /// Builds all gadgets for m_animCurve. The steps run in order: style, window or clients,
        /// channel panel, graph frame and its controls, channel data, view range, event hooks, then
        /// model binding and shortcut registration.
        /// </summary>
        private void CreateEditor(GMAnimCurve _animCurve, bool _floatingWindow)
        {
            // The style is applied first so the CSS-backed properties, such as LineTextureName,
            // hold their styled values before they are used.
            StyleManager.Set(this, m_initStyleName);
            m_texLine = TextureManager.Load(GUIStyle.ResolveGUIPath(LineTextureName));

            bool bCompactLayout = true;

            // A curve with no channels gets a default one, so there is always something to draw
            // and select.
            if (m_animCurve.channels.Count == 0)
            {
                AddChannel();
            }

            // Without externally supplied clients the module creates its own window and gets both
            // clients from it.
            if (m_graphClient == null && m_editorClient == null)
            {
                InitEditorWindow(_floatingWindow, bCompactLayout);
            }

            InitEditorPanel();

            // The graph frame layout is added under the graph client, and the named child gadgets
            // are looked up from it below.
            GUIBase graphFrame = Ide.WindowManager.CreateLayout("AnimCurveGraphPanel")[0] as GUIBase;
            m_graphClient.AddChildGadget(graphFrame);

            m_graphPanel = graphFrame.FindGadget<PanArea>("pan_area");
            m_nameLabel = graphFrame.FindGadget<Label>("name_label");
            m_zoomIn = graphFrame.FindGadget<Button>("zoom_in");
            m_zoomOut = graphFrame.FindGadget<Button>("zoom_out");
            m_zoomFit = graphFrame.FindGadget<Button>("zoom_fit");
            m_rangeMinLabel = graphFrame.FindGadget<Label>("range_label_min");
            m_rangeMaxLabel = graphFrame.FindGadget<Label>("range_label_max");
            m_rangeMinLabel.FontSize = 7f;
            m_rangeMaxLabel.FontSize = 7f;
            m_rangeButton = graphFrame.FindGadget<Button>("range_button");

            // Holding a zoom button repeats the zoom.
            m_zoomIn.AutoRepeater = new AutoRepeater(ms_autoRepeatStart, ms_autoRepeatDelay);
            m_zoomOut.AutoRepeater = new AutoRepeater(ms_autoRepeatStart, ms_autoRepeatDelay);

            // The pan area is used for input only: vertical pan and wheel input go to PanRange and
            // the zoom handlers below rather than moving any content.
            m_graphPanel.AllowVerticalScrolling = true;
            m_graphPanel.AllowHorizontalScrolling = false;
            m_graphPanel.AltZoom = true;
            m_graphPanel.WheelScrollIncrement = 0.1f;
            m_graphPanel.MouseMoveIncrement = -0.05f;
            m_graphPanel.WheelZoomIncrement = 0.5f;
            m_graphPanel.InputOnlyMode = true;

            // Pan input is negated before PanRange, so the range follows the drag direction on
            // screen, where y grows downward.
            m_graphPanel.OnPanInput += (float _panX, float _panY) =>
            {
                if (_panY != 0f)
                {
                    PanRange(-_panY);
                }
            };

            // A positive adjust zooms in and a negative one zooms out by its magnitude. Zero does
            // nothing.
            m_graphPanel.OnZoomInput += (float _zoomAdjust, bool _altZoom) =>
            {
                // in the sequence editor only zoom the range with the alternate zoom input
                if (m_sequenceInterface == null || _altZoom)
                {
                    if (_zoomAdjust > 0f)
                    {
                        ZoomIn(_zoomAdjust);
                    }
                    else if (_zoomAdjust < 0f)
                    {
                        ZoomOut(-_zoomAdjust);
                    }
                }
            };

            // Mouse events on the graph drive hover, selection, point and tangent dragging, area
            // selection and curve insertion.
            m_graphPanel.HandleMouseEvents = true;
            m_graphPanel.OnMouseDown += GraphMouseDownEvent;
            m_graphPanel.OnMouseUp += GraphMouseUpEvent;
            m_graphPanel.OnMouseOver += GraphMouseOverEvent;
            m_graphPanel.OnMouseMove += GraphMouseMoveEvent;
            m_graphPanel.OnMouseLeftDoubleClick += GraphMouseDoubleClick;
            m_graphPanel.OnKeyDown += GraphOnKeyDown;
            // Prepended so this handler runs before any handler already attached to the wheel
            // event.
            m_graphPanel.OnMouseWheel.Prepend(GraphMouseWheelEvent);

            m_zoomIn.OnButtonClick += () => ZoomIn();
            m_zoomOut.OnButtonClick += () => ZoomOut();
            m_zoomFit.OnButtonClick += () => ZoomCentreFit();
            m_rangeButton.OnButtonClick += () => ShowRangePopup();

            // Channels must be populated before the default ranges are applied, because
            // m_curveData is filled here.
            PopulateChannels();

            // Each curve's view range is widened to include its default range. For example, a
            // curve spanning 0..1 with default (-2, 0.5) becomes -2..1.
            if (m_defaultRanges != null)
            {
                for (int i = 0; i < Math.Min(m_defaultRanges.Count, m_curveData.Count); i++)
                {
                    CCurveData curveData = m_curveData[i];
                    SRange range = curveData.GetGraphRange();
                    range.min = Math.Min(m_defaultRanges[i].min, range.min);
                    range.max = Math.Max(m_defaultRanges[i].max, range.max);
                    curveData.ViewRange = range;
                }
            }

            // Fits the vertical range to all channels so every curve starts in view.
            SetViewRange();
            SetSelectedCurveLabel();

            // Changing the channel selection clears point selection, because point handles are
            // only meaningful for the active channel.
            m_channelStack.OnSelectionChanged += () =>
            {
                m_selectedPts.Clear();
                OnSelectedPointsChanged.Throw();
                m_graphPanel.RequireRender = true;
                SetSelectedCurveLabel();
            };

            m_graphPanel.OnClientRender += GraphPanelRender;
            m_graphPanel.OnLayoutUpdate += GraphPanelLayoutUpdate;

            m_insertIcon = new IconTTF(kIconFont, "icon_ac_add_point");
            m_insertIcon.FontSize = 13;

            // From here on, channel list, function and per-channel property changes arrive through
            // AnimCurve_OnChanged.
            m_animCurve.StartWatchingForChange(AnimCurve_OnChanged);

            // Embedded curves get a title naming the owner's owner and the curve, with a localised
            // suffix. The title only applies when this module owns a window.
            if (m_animCurve.IsEmbedded)
            {
                string curveName = m_animCurve.name;
                string ownerName = m_animCurve.parent?.parent?.name ?? string.Empty;
                string title = string.Format("{0}: {1} ({2})", ownerName, curveName, Language.GetString("AnimCurve_EmbeddedCurveName"));
                if (m_editorWindow != null)
                {
                    m_editorWindow.Title = title;
                }
            }

            // The curve is bound only after everything is built, so gadgets bound to it find their
            // targets.
            BindAnimCurve(_animCurve);

            // Any change to the point selection refreshes the single-point editor fields.
            OnSelectedPointsChanged += new Action(UpdateSelectedPointDisplay);

            if (m_editorWindow != null)
            {
                // Closing the editor window tears down the whole plugin instance, which ends in
                // Dispose.
                m_editorWindow.OnDestroyed += _g => PluginManager.DeactivatePlugin(GetType(), this);
            }

            if (m_graphWindow != null)
            {
                // In the two-window layout, closing the graph window also closes the editor
                // window.
                m_graphWindow.OnCloseBegin += () => { m_editorWindow?.Close(); };
            }

            // Deleting the curve resource closes the editor.
            m_animCurve.OnDeleted += AnimCurve_OnDeleted;

            // The add-curve button may not exist in every layout, so its shortcut is registered
            // only when it does.
            if (m_addCurveButton != null)
            {
                KeyboardShortcutManager.RegisterButton("Anim Curve Editor", "add_curve", m_addCurveButton, this);
            }
            KeyboardShortcutManager.RegisterButton("Anim Curve Editor", "zoom_in", m_zoomIn, this);
            KeyboardShortcutManager.RegisterButton("Anim Curve Editor", "zoom_out", m_zoomOut, this);
            KeyboardShortcutManager.RegisterButton("Anim Curve Editor", "zoom_fit", m_zoomFit, this);
            KeyboardShortcutManager.RegisterButton("Anim Curve Editor", "set_range", m_rangeButton, this);
        }

        /// <summary>
        /// Compares the channel panel clip width with the style's minimum width and picks the min
        /// layouts at or below it and the normal layouts above it. If the starting names match
        /// neither CSS value, the first call always rebuilds.
        /// </summary>
        private void OnChannelStackLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
        {
            float panelWidth = _clipArea.w;
            // Resolves the style alignment input to a concrete width before comparing.
            float minLayoutWidth = GUILayout.CalculateValue(MinPanelLayoutWidth, 0f, 0f, 1f);
            bool bChangeLayout = false;

            // The current-name checks mean a rebuild happens only when the width crosses the
            // threshold, not on every layout pass.
            if (panelWidth <= minLayoutWidth && m_currentPanelLayout != MinPanelLayout)
            {
                m_currentPanelLayout = MinPanelLayout;
                m_currentPanelItemLayout = MinPanelItemLayout;
                m_currentPanelItemStyle = MinPanelItemStyle;
                bChangeLayout = true;
            }
            else if (panelWidth > minLayoutWidth && m_currentPanelLayout != NormalPanelLayout)
            {
                m_currentPanelLayout = NormalPanelLayout;
                m_currentPanelItemLayout = NormalPanelItemLayout;
                m_currentPanelItemStyle = NormalPanelItemStyle;
                bChangeLayout = true;
            }

            // The rebuild is queued for the next post-layout callback instead of running inside
            // this layout callback.
            if (bChangeLayout)
            {
                // The handler removes itself on its first run, so each threshold crossing causes
                // exactly one rebuild.
                WindowManager.OnPostLayout += () =>
                {
                    WindowManager.OnPostLayout.RemoveThis();
                    InitEditorPanel();
                    PopulateChannels();

                    UpdateCurveIcon();

                    m_editorClient.UpdateLayout(false, false);
                    BindAnimCurve(m_animCurve);
                };
            }
        }

        /// <summary>
        /// Binds the curve as model object to whichever containers this module uses: its own
        /// window, or the two external clients, plus the separate graph window if one exists.
        /// </summary>
        void BindAnimCurve(GMAnimCurve _curve)
        {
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

        /// <summary>
        /// Shows the single selected channel's name, a localised "multiple" text for several, and
        /// nothing when none is selected.
        /// </summary>
        void SetSelectedCurveLabel()
        {
            List<GMAnimCurveChannel> channels = m_channelStack.SelectedChannels;
            string caption = string.Empty;

            if (channels.Count >= 1)
            {
                if (channels.Count > 1)
                {
                    caption = Language.GetString("AnimCurveEditor_MultipleCurves");
                }
                else
                {
                    caption = channels[0].name;
                }
            }

            m_nameLabel.Caption = caption;
        }

        private void AnimCurve_OnDeleted(object _sender)
        {
            m_editorWindow?.Close();
        }

        /// <summary>
        /// Rebuilds the channel stack with the current item layout and style, then syncs
        /// m_curveData: entries of removed channels are dropped, and new channels get entries
        /// appended at the end.
        /// </summary>
        void PopulateChannels()
        {
            m_channelStack.Populate(m_currentPanelItemStyle, m_currentPanelItemLayout);

            // remove any obsolete channel curves
            foreach (CCurveData cd in m_curveData.Where(_cd => m_animCurve.channels.Contains(_cd.m_channel) == false).ToList())
            {
                // The filter runs on a copy (ToList), so removing from m_curveData while looping
                // is allowed.
                m_curveData.Remove(cd);
            }

            // and create any new ones
            foreach (var channel in m_animCurve.channels)
            {
                // A channel is matched by identity, so renaming or reordering never creates a
                // duplicate entry.
                if (m_curveData.Find(_cd => _cd.m_channel == channel) == null)
                {
                    m_curveData.Add(new CCurveData(m_animCurve, channel));
                }
            }
        }

        /// <summary>
        /// Change watcher callback. A curve-level "channels" change repopulates and a "function"
        /// change updates the icon; property changes on a channel go to Channel_OnChanged.
        /// </summary>
        void AnimCurve_OnChanged(object _sender, string _propertyName)
        {
            if (_sender is GMAnimCurve)
            {
                if (_propertyName == "channels")
                {
                    PopulateChannels();
                    return;
                }
                else if (_propertyName == "function")
                {
                    UpdateCurveIcon();
                    return;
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
        /// Every channel change causes a redraw. Name changes refresh the label when the channel is
        /// active, visibility changes refresh the global visibility checkbox, and point changes
        /// refresh the point fields.
        /// </summary>
        void Channel_OnChanged(GMAnimCurveChannel channel, string _propertyName)
        {
            m_graphPanel.RequireRender = true;

            if (_propertyName ==  "name")
            {
                if (channel != null && channel == ActiveChannel)
                {
                    m_nameLabel.Caption = ActiveChannel.name;
                }
            }
            else if (_propertyName ==  "visible")
            {
                if (m_globalVisCheck != null)
                {
                    bool anyvis = m_animCurve.channels.Any(_chan => _chan.visible);
                    m_globalVisCheck.SetChecked(anyvis);
                }
            }
            else if (_propertyName == "points")
            {
                // Keeps the single-point fields in step when points move or are edited elsewhere.
                UpdateSelectedPointDisplay();
                // In the sequence editor the range refits to all curves, tangents included, after
                // point changes. Graph mouse handlers set SuppressRangeFit so their own edits
                // don't make the view jump mid-interaction.
                if (SuppressRangeFit == false && m_sequenceInterface != null)
                {
                    ZoomCentreFit(true);
                }
            }
        }

        /// <summary>
        /// Initial view range is a plain fit to the curve points, without tangents.
        /// </summary>
        private void SetViewRange()
        {
            ZoomCentreFit(false);
        }
        #endregion

        #region Channel Action Shortcuts

        /// <summary>
        /// Adds a flat channel with points at x 0 and 1, both at y 0, with short horizontal
        /// tangents of ±0.1. The add is undoable and the new channel is selected.
        /// </summary>
        void AddChannel()
        {
            GMAnimCurveChannel chan = new GMAnimCurveChannel();

            // The new channel's index is the current count, which picks its preset colour.
            int defaultIndex = m_animCurve.channels.Count;

            chan.name = MakeChannelName(m_animCurve);
            chan.colour = GetDefaultChannelColour(defaultIndex).Value;
            // Tangent offsets are relative to the point: the first point's incoming handle is at
            // -0.1 and its outgoing one at +0.1, and the same for the second point.
            ResourceList<CurvePoint> points = new ResourceList<CurvePoint>() {new CurvePoint(0f, 0f, -0.1f, 0f, 0.1f, 0f), new CurvePoint(1f, 0f, -0.1f, 0f, 0.1f, 0f)};
            chan.points = points;

            // The expand state is keyed by the index the channel will get once added, so it is set
            // before the add.
            if (m_channelStack != null)
            {
                int newIndex = m_animCurve.channels.Count;
                m_channelStack.SetExpandState(newIndex, true);
            }

            // The add runs inside an undoable action on the curve so it can be reverted.
            UndoManager.DoUndoableAction("Add Channel", m_animCurve, () => { m_animCurve.AddChannel(chan); });
            if (m_channelStack != null)
            {
                m_channelStack.SelectChannel(chan, true);
            }
        }

        /// <summary>
        /// Formats the localised default name with 1, 2, 3... until ValidateChannelName accepts it.
        /// The first free number wins, so gaps left by deleted channels are reused.
        /// </summary>
        static string MakeChannelName(GMAnimCurve _animCurve)
        {
            int charIdx = 0;
            string defaultString = Language.GetString("AnimCurve_DefaultChannelName");
            string testName;
            do
            {
                // The counter is incremented before formatting, so numbering starts at 1.
                testName = string.Format(defaultString, (++charIdx).ToString());
            }
            while (ValidateChannelName(_animCurve, testName) == false);

            return testName;
        }

        /// <summary>
        /// Returns the base name when it is free. Otherwise it returns base_1, base_2 and so on up
        /// to the first free one; for example, "pos" with "pos" and "pos_1" taken gives "pos_2".
        /// </summary>
        public static string MakeUniqueChannelName(GMAnimCurve _animCurve, string _baseName)
        {
            if (ValidateChannelName(_animCurve, _baseName))
            {
                return _baseName;
            }

            string testName = _baseName;

            int charIdx = 0;
            do
            {
                // The suffix is added to the base each time, not to the previous attempt, so names
                // never grow as "pos_1_2".
                testName = _baseName + "_" + (++charIdx).ToString();
            }
            while (ValidateChannelName(_animCurve, testName) == false);

            return testName;
        }

        /// <summary>
        /// A name is valid when it is non-empty and no channel of the curve has exactly the same
        /// name. The comparison is case-sensitive.
        /// </summary>
        public static bool ValidateChannelName(GMAnimCurve _animCurve, string _name)
        {
            if (string.IsNullOrEmpty(_name))
            {
                return false;
            }

            if (_animCurve.channels != null && _animCurve.channels.Any(_ch => _ch.name == _name))
            {
                return false;
            }

            return true;
        }
		#endregion

		#region Range Dialog

		/// <summary>
		/// Range popup and its two text boxes. SetRange writes back into the boxes while they
		/// exist, and the OnDestroyed handler nulls all three.
		/// </summary>
		private PopupWindow						m_rangePopup;
		private NumericTextBox					m_rangePopUpper;
		private NumericTextBox					m_rangePopLower;

		/// <summary>
		/// Opens a popup for typing the range bounds. Values are shown and typed in display units,
		/// multiplied or divided by ValueDisplayScale. Without a position it opens just right of
		/// the range button.
		/// </summary>
		private void ShowRangePopup( point _screenPos = null )
		{
			PopupWindow win = new PopupWindow();
			win.DestroyOnClose = true;
			win.StyleName = "ab_drop_shadow";

			GUIBase frame = WindowInterface.CreateLayout( "ACRangePopup" )[ 0 ] as GUIBase;
			frame.FindGadget<Button>( "close_button" ).OnButtonClick += () => win.DeactivatePopup();

			win.AddChildGadget( frame, true );

			m_rangePopUpper = frame.FindGadget<NumericTextBox>( "upper_text" );
			m_rangePopLower = frame.FindGadget<NumericTextBox>( "lower_text" );

			// The boxes show the current range in display units.
			m_rangePopUpper.Text = ( RangeMax * ValueDisplayScale ).ToString();
			m_rangePopLower.Text = ( RangeMin * ValueDisplayScale ).ToString();

			// Keeps max above min when the upper bound is edited: the min is lowered to at most
			// val - 1. For example, range 0..1 with upper typed as 0.5 becomes -0.5..0.5.
			m_rangePopUpper.OnInputComplete += (string _value) =>
			{
				float val;
				if ( float.TryParse( _value, out val ) )
				{
                    val /= ValueDisplayScale;
					// Curve units here, after dividing by the display scale.
					float newMin = Math.Min( RangeMin, val - 1f );
					SetRange( newMin, val );
				}
			};

			// Mirror of the upper handler: the max is raised to at least val + 1, so typing a
			// lower bound above the current max still gives a valid range.
			m_rangePopLower.OnInputComplete += (string _value) =>
			{
				float val;
				if ( float.TryParse( _value, out val ) )
				{
                    val /= ValueDisplayScale;
                    float newMax = Math.Max(RangeMax, val + 1f);
					SetRange(val, newMax );
				}
			};

			// A caller-supplied position, such as the double-click location, takes priority over
			// the default next to the button.
			point screenPos = _screenPos;
			if ( screenPos == null )
			{
				// default position
				rect rangeRect = m_rangeButton.AbsoluteContentRect;
				// The 4 unit gap is scaled by the DPI conversion so it stays the same visual size.
				float dpiScale = GUILayout.DPIPixelToScreenConversion;
				screenPos = new point( rangeRect.right + dpiScale * 4.0f, rangeRect.top );
			}
			win.ActivateAt( screenPos, new point( frame.Style.Width.value, frame.Style.Height.value ), noClip: true
				);
			// Stored so SetRange can keep the text boxes in step while the popup is open.
			m_rangePopup = win;

			// A newer popup may already have replaced m_rangePopup, so only the matching popup's
			// destruction clears the fields.
			m_rangePopup.OnDestroyed += (_g) =>
			{
				if ( _g == m_rangePopup )
				{
					m_rangePopup = null;
					m_rangePopUpper = m_rangePopLower = null;
				}
			};
		}
		#endregion

		#region Channel Point Fields

		/// <summary>
		/// Editor for the single selected point's values, and the container it lives in, taken from
		/// launch parameter 8. Both may be null, and the methods below then do nothing.
		/// </summary>
		private ChannelPointItem					m_selectedPointEditor;
		private GUIBase								m_selectedPointContainer;

		/// <summary>
		/// Shows or hides the point editor by toggling rendering and mouse input together, so a
		/// hidden editor can't be clicked.
		/// </summary>
		private void SelectedPointEditorToggle( bool _toggleOn )
		{
			if ( m_selectedPointEditor == null )
			{
				return;
			}
			m_selectedPointEditor.AllowRender = _toggleOn;
			m_selectedPointEditor.HandleMouseEvents = _toggleOn;
			m_selectedPointEditor.RequireRender = true;
		}

		/// <summary>
		/// Shows the point editor only when exactly one point is selected and its channel exists.
		/// The labels are refreshed with values scaled for display.
		/// </summary>
		private void UpdateSelectedPointDisplay()
		{
			if ( m_selectedPointEditor == null )
			{
				return;
			}

			// Zero or several selected points hide the editor, because the fields can show only
			// one point.
			if ( m_selectedPts.Count == 1 )
			{
				PointIndex ptIndex = m_selectedPts.First();
				GMAnimCurveChannel channel = m_animCurve.GetChannel( ptIndex.channelIndex );
				if ( channel != null )
				{
					// update fields
					CurvePoint point = channel.GetPoint( ptIndex.pointIndex );

					if ( point != null )
					{
					    m_selectedPointEditor.SetName(channel.name);
	                    m_selectedPointEditor.UpdatePointLabels( point, ValueDisplayScale );
	                }

					SelectedPointEditorToggle( true );
				}
			}
			else
			{
				SelectedPointEditorToggle( false );
			}
		}

		/// <summary>
		/// Applies a typed value to the single selected point, through the point editor, after the
		/// host allows editing.
		/// </summary>
		private void EditSelectedPoint( string _value, TextBox _textbox )
		{
            if (AllowEdit() == false)
            {
                return;
            }

			if ( m_selectedPts.Count == 1 )
			{
				PointIndex ptIndex = m_selectedPts.First();
			    // The point editor does the parsing and writing; this module supplies the curve
			    // and the point's indices.
			    m_selectedPointEditor.EditPoint(_value, _textbox, m_animCurve, ptIndex.channelIndex, ptIndex.pointIndex, this);
			}
		}

		#endregion

        /// <summary>
        /// Called by the sequence host to enable or disable the convert buttons and set the convert
        /// label. The state is stored as well, so it can be applied again once those buttons are
        /// recreated.
        /// </summary>
        public void EnableSequenceButtons(bool _bCanConvertToCurve, bool _bCanConvertToKeys, string _convertCurveLabel)
        {
            if (m_convertToKeysButton != null)
            {
                m_convertToKeysButton.Deactivated = (_bCanConvertToKeys == false);
            }
            if (m_convertToCurveButton != null)
            {
                m_convertToCurveButton.Deactivated = (_bCanConvertToCurve == false);
                m_convertToCurveButton.LocalisedLabel = _convertCurveLabel;
            }

            m_bConvertCurveEnabled = _bCanConvertToCurve;
            m_bConvertKeysEnabled = _bCanConvertToKeys;
            m_convertCurveBtnText = _convertCurveLabel;
        }

        /// <summary>
        /// Horizontal subrange of the graph area that curve x 0..1 maps to. UpdateGraphScaleOffset
        /// uses it, so the sequence host can line the curve up with its own timeline.
        /// </summary>
        public void SetAnimCurveSequenceRange(float _start, float _end)
        {
            m_graphKeyRange = new point(_start, _end);
        }

        /// <summary>
        /// Host margins arrive in pixels and are divided by the DPI conversion to give layout
        /// units; GraphPanelLayoutUpdate multiplies them back. Only the left (x) and right (w)
        /// insets change. The graph layout is recomputed at once.
        /// </summary>
        public void SetSequencePixelMargins(float _left, float _right)
        {
            // Reciprocal of the conversion, so the multiplications below divide.
            float dpiScale = 1.0f / GUILayout.DPIPixelToScreenConversion;
            m_graphMargin.x = _left * dpiScale;
            m_graphMargin.w = _right * dpiScale;

            rect area = m_graphPanel.RelativeContentRect;
            GraphPanelLayoutUpdate( true, area, null );
        }

        public void ShowRangeDialog( point _screenPos )
        {
            ShowRangePopup( _screenPos );
        }

        /// <summary>
        /// Read-only mode lays mouse-handling overlay panels over the graph and the channel panel
        /// so input can't reach them. Leaving the mode destroys the overlays. A repeat call with
        /// the same value does nothing.
        /// </summary>
        public void SetReadOnlyMode( bool _readOnly )
        {
            if (_readOnly == m_bReadOnlyMode)
            {
                return;
            }
            m_bReadOnlyMode = _readOnly;

            if (m_bReadOnlyMode)
            {
                // The graph overlay is added to the pan area's parent, tinted with
                // s_overlayColour, and positioned by its layout id.
                if (m_graphPanel != null && m_graphDisableOverlay == null)
                {
                    GUIBase graphHost = m_graphPanel.parent;
                    m_graphDisableOverlay = new ScrollPanel
                    {
                        ContentColour = s_overlayColour,
                        HandleMouseEvents = true,
                        LayoutID = new LayoutID("graph_panel_overlay")
                    };
                    graphHost.AddGadget(m_graphDisableOverlay);
                }

                // The channel overlay only blocks input; it gets no colour.
                if (m_channelPanel != null && m_channelDisableOverlay == null)
                {
                    m_channelDisableOverlay = new ScrollPanel
                    {
                        HandleMouseEvents = true
                    };
                    m_channelPanel.parent.AddChildGadget(m_channelDisableOverlay);
                    if (m_curveTypeButton != null)
                    {
                        m_curveTypeButton.Deactivated = true;
                    }
                }
            }
            else
            {
                // Destroy and null together, so a later read-only request creates fresh overlays.
                m_channelDisableOverlay?.Destroy();
                m_channelDisableOverlay = null;

                m_graphDisableOverlay?.Destroy();
                m_graphDisableOverlay = null;
            }
        }


        /// <summary>
        /// Opens the curve library popup at the mouse for the active channel. If the active channel
        /// is missing or hidden, the first visible channel is selected; with no visible channel,
        /// nothing opens.
        /// </summary>
        private void ShowLibraryWindow(bool _bHideCurveType = false)
        {
            m_libraryWindow?.Destroy();

            // show for highlighted channel, or find first that's visible
            if (ActiveCurve == null || ActiveCurve.m_channel.visible == false)
            {
                // Selecting the channel changes ActiveCurve, which is why the check below repeats.
                GMAnimCurveChannel visChan = m_animCurve.channels.FirstOrDefault(_chan => _chan.visible);
                if (visChan != null)
                {
                    m_channelStack.SelectChannel(visChan, true);
                }
            }

            if (ActiveCurve == null || ActiveCurve.m_channel.visible == false)
            {
                return;
            }

            // show filter window over graph panel
            AnimCurveLibraryWindow window = new AnimCurveLibraryWindow(this, m_animCurve, _bHideCurveType);
            // The field is only cleared when the window being destroyed is the current one, since
            // an older window's destruction may arrive after its replacement.
            window.OnDestroyed += _g => { if (_g == m_libraryWindow) m_libraryWindow = null; };

            m_libraryWindow = window;
            m_libraryWindow.FocusParent = m_editorWindow ?? m_editorClient;

            // The window opens at the current mouse position.
            var pt = new point(WindowManager.MouseX, WindowManager.MouseY);
            window.ActivateAt(pt, null, true, false, -1, true);
        }

        #region Graph Rendering

        /// <summary>
        /// Default insets around the curve area, used as left x, top y, right w and bottom h, in
        /// layout units before DPI scaling.
        /// </summary>
        private rect							m_graphMargin = new rect(36.0f, 19.0f, 16.0f, 8.0f, true);   
        /// <summary>
        /// Derives the linear map from curve to screen space. x: curve 0..1 maps onto the key range
        /// share of the area. y: RangeMax maps to the area top and RangeMin to the bottom, so
        /// scale.y is negative. Example: range 0..2, height 200, top 19 gives scale.y -100 and
        /// offset.y 219, so y 2 lands at 19 and y 0 at 219.
        /// </summary>
        private void UpdateGraphScaleOffset(rect _area)
        {
            // A zero vertical span would divide by zero, but SetRange never stores one.
            float vrange = RangeMax - RangeMin;
            float hrange = m_graphKeyRange.y - m_graphKeyRange.x;
            // With key range (0.2, 0.8) and width 400, x scale is 240 and x 0 sits 80 units right
            // of the area's left.
            m_graphScale.x = _area.w * hrange;
            m_graphOffset.x = _area.left + m_graphKeyRange.x * _area.w;
            
            // Negative because screen y grows downward while curve values grow upward.
            m_graphScale.y = -_area.h / vrange;
            m_graphOffset.y = RangeMax * -m_graphScale.y + _area.top;
        }

        private rect							m_graphArea;
        point									m_graphScale = new point();
        private point							m_graphOffset = new point();
        /// <summary>
        /// Default key range maps curve x 0..1 onto the full graph width.
        /// </summary>
        point									m_graphKeyRange = new point(0, 1);

        /// <summary>
        /// Peak alpha of the fill gradient, on a 0..255 scale.
        /// </summary>
        private static float					gradientAlpha = 192f;
        private static float					kInactiveGraphAlpha = 0.1f;
        private static bool						ms_thickLine = true;
        private static float					ms_lineThickness = 8f;
        private static bool						bShowAllTangents = true;

        /// <summary>
        /// Insets the panel content rect by the DPI-scaled margins to get the curve area. Example
        /// with conversion 1 and content 0..500 by 0..300: area 36..484 by 19..292.
        /// </summary>
        private void GraphPanelLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            float dpiScale = GUILayout.DPIPixelToScreenConversion;

            rect margin = m_graphMargin;      
            // This constructor takes left, top, right and bottom edges, not a width and height.
            rect area = new rect(_contentArea.left + margin.x * dpiScale, 
                                 _contentArea.top + margin.y * dpiScale,
                                 _contentArea.right - margin.w * dpiScale,
                                 _contentArea.bottom - margin.h * dpiScale);

            m_graphArea = area;

            UpdateGraphScaleOffset( area );
        }

        /// <summary>
        /// Draws grid then curves every frame. The scale and offset are recomputed first because
        /// the range or key range may have changed since the last layout.
        /// </summary>
        private void GraphPanelRender(TimeSpan _deltatime, rect _contentArea)
        {
            rect area = m_graphArea;

            // Range changes only request a render, so the mapping must be refreshed here.
            UpdateGraphScaleOffset(area);

            if ( GridEnabled )
            {
                RenderGrid( area );
            }

            // Null means no clipping; this is always the case inside a sequence and whenever the
            // computed rect has no size.
            rect clipArea = null;
            if ( m_sequenceInterface == null )
            {
                // The clip band reaches half a selected-point size beyond the area top and bottom,
                // so points at the range edges are drawn whole.
                float ptSize = PointSelectSize.value * 0.5f;
                clipArea = new rect( 0.0f, area.top - ptSize, _contentArea.right, area.bottom + ptSize );

                // A collapsed area would give an empty or inverted clip rect, so clipping is
                // skipped instead.
                if ( clipArea.w <= 0.0f || clipArea.h <= 0.0f )
                {
                    clipArea = null;
                }
            }

            // in sequence editor, don't clip to graph top/bottom as we want to show hit point for segment colours
            if ( clipArea != null )
            {
                Scene.PushClipRect( clipArea );
                RenderGraphs( area );
                Scene.PopClipRect();
            }
            else
            {
                RenderGraphs( area );
            }
        }

        /// <summary>
        /// Horizontal-only mode draws no background, no vertical lines and no axes, only the
        /// horizontal lines.
        /// </summary>
        void RenderGrid(rect _area)
        {
            // Fills the graph area with the background colour.
            if ( GridHorizontalOnly == false )
            {
                Scene.DrawQuad( _area.x, _area.y, _area.w, _area.h, GraphBGColour );
            }

            PrimitiveBuilder builder = new PrimitiveBuilder( ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 100, "AnimCurveEditor:RenderGrid" );

            // Length of the small tick marks at the axis ends, scaled for DPI.
            float boundarySize = 3.0f * GUILayout.DPIPixelToScreenConversion;

            // Truncated to whole pixels, so a spacing below 1 would loop forever; the defaults are
            // 52 and 22.
            int spacingX = (int) m_gridSpacingX.value, spacingY = (int) m_gridSpacingY.value;

            // Lines run upward from one spacing above the bottom while above the top. Example:
            // bottom 219, top 19, spacing 22 gives 9 lines at 197, 175, ... 21.
            int y = (int) ( _area.bottom - spacingY );
            while ( y > _area.top )
            {
                builder.Position( _area.left, y );
                builder.Colour( GraphGridLineColour );
                builder.Position( _area.right, y );
                builder.Colour( GraphGridLineColour );
                y -= spacingY;
            }

            // Vertical lines start one spacing right of the left edge and stop before the right
            // edge.
            if ( GridHorizontalOnly == false )
            {
                int x = (int) _area.x + spacingX;
                while ( x < _area.right )
                {
                    builder.Position( x, _area.top );
                    builder.Colour( GraphGridLineColour );
                    builder.Position( x, _area.bottom );
                    builder.Colour( GraphGridLineColour );
                    x += spacingX;
                }

                // Axes are the left edge and the bottom edge, each with a short tick poking out:
                // left at the top, down at the right.
                builder.Position( _area.x, _area.y );
                builder.Colour( AxisColour );
                builder.Position( _area.x, _area.bottom );
                builder.Colour( AxisColour );

                builder.Position( _area.x, _area.y );
                builder.Colour( AxisColour );
                builder.Position( _area.x - boundarySize, _area.y );
                builder.Colour( AxisColour );

                builder.Position( _area.x, _area.bottom );
                builder.Colour( AxisColour );
                builder.Position( _area.right, _area.bottom );
                builder.Colour( AxisColour );

                builder.Position( _area.right, _area.bottom );
                builder.Colour( AxisColour );
                builder.Position( _area.right, _area.bottom + boundarySize );
                builder.Colour( AxisColour );
            }

            builder.End();
        }

        /// <summary>
        /// Draws the area selection rectangle first so curves show on top of it, then each enabled
        /// channel's curve, then the insertion marker.
        /// </summary>
        void RenderGraphs(rect _area)
        {
            // Translucent white quad from the drag start to the current mouse position; the width
            // or height may be negative.
            if ( m_bAreaSelect )
            {
                Scene.DrawQuad( m_areaSelectStart.x, m_areaSelectStart.y, m_areaSelectEnd.x - m_areaSelectStart.x, m_areaSelectEnd.y - m_areaSelectStart.y, Colour.HALFALPHA_White );
            }

            foreach ( CCurveData curveData in m_curveData )
            {
                GMAnimCurveChannel chan = curveData.m_channel;
                // Disabled channels are not drawn at all, not even faded.
                if ( ChannelDisabled( curveData.ChannelIndex ) )
                {
                    continue;
                }
                bool bSelected = m_channelStack.SelectedChannels.Contains( chan );

                RenderGraph( curveData, _area, chan.visible, bSelected );
            }

            // The insertion marker shows only while the hover logic found a curve point to insert
            // at; its icon uses the target channel's colour.
            if ( CurveInsertIndex.pointIndex != -1 )
            {
                GMAnimCurveChannel chan = m_animCurve.GetChannel( CurveInsertIndex.channelIndex );
                Colour col = chan != null ? new Colour( chan.colour ) : IconColour;
                m_insertIcon.Draw( m_curveInsertPt.x, m_curveInsertPt.y, true, col );
                float sz = InsertPointSize.value;
                Scene.DrawQuad( m_curveInsertPt.x - sz * 0.5f, m_curveInsertPt.y - sz * 0.5f, sz, sz, PointOverColour );
            }
        }

        /// <summary>
        /// No code shown here reads this constant.
        /// </summary>
        const float ms_tanHRatio = 0.25f;
        /// <summary>
        /// Draws a gradient fill under the curve down to the screen y of the curve's range minimum.
        /// Each step between two points whose screen x increases becomes a quad of 6 vertices, two
        /// triangles. Alpha scales with height: 0 at the range minimum, up to gradientAlpha at the
        /// range maximum.
        /// </summary>
        private void RenderGraphFill(CCurveData _curveData, List<point> points)
        {
            SRange graphRange = _curveData.GetGraphRange();

            float screenRangeMin;
            float screenRangeMax;
            float dummy;
            // Only the y mapping matters for these two, so x is 0.
            CurveToGraph(0f, graphRange.min, out dummy, out screenRangeMin);
            CurveToGraph(0f, graphRange.max, out dummy, out screenRangeMax);

            float y0;
            float screenFloor = screenRangeMin;
            // Screen y shrinks as values grow, so numerator and denominator below are both
            // negative and the alpha comes out positive. A point at the range maximum gets exactly
            // 192.
            float alphaScale = 1f / (screenRangeMax - screenRangeMin) * gradientAlpha;

            // The bottom vertices are fully transparent, so the fill fades toward the floor.
            Colour ColourBottom = new Colour(_curveData.m_channel.colour);
            ColourBottom.alpha = 0;

            Colour ColourA = new Colour(_curveData.m_channel.colour);
            Colour ColourB = new Colour(_curveData.m_channel.colour);

            // Capacity of 6 vertices per point matches the 6 emitted per step.
            PrimitiveBuilder builder = new PrimitiveBuilder( ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, points.Count * 6, "AnimCurveEditor:RenderGraphFill" );

            CurveToGraph(points[0].x, points[0].y, out dummy, out y0);

            point p1 = new point(dummy, y0);
            for ( int i = 1; i < points.Count; ++i )
            {
                point p2 = points[i];
                float x1;
                float y1;

                CurveToGraph(p2.x, p2.y, out x1, out y1);

                // Steps where x does not move right are skipped; the previous point still
                // advances, so no quad is drawn backwards.
                if ( x1 > p1.x )
                {
                    // Alpha of each end comes from its own height, giving a vertical gradient
                    // across the fill.
                    int a1 = (int)( ( p1.y - screenRangeMin ) * alphaScale );
                    int a2 = (int)( ( y1 - screenRangeMin ) * alphaScale );

                    ColourA.alpha = a1;
                    ColourB.alpha = a2;


                    // Two triangles: top-left, bottom-left, bottom-right, then bottom-right,
                    // top-right, top-left.
                    builder.Position( p1.x, p1.y );
                    builder.Colour( ColourA );
                    builder.Position( p1.x, screenFloor );
                    builder.Colour( ColourBottom );
                    builder.Position( x1, screenFloor );
                    builder.Colour( ColourBottom );
                    builder.Position( x1, screenFloor );
                    builder.Colour( ColourBottom );
                    builder.Position( x1, y1 );
                    builder.Colour( ColourB );
                    builder.Position( p1.x, p1.y );
                    builder.Colour( ColourA );           // ending on a duplicate point because a quad is a tri pair
                }
                // The end of this step becomes the start of the next.
                p1.x = x1;
                p1.y = y1;
            }

            builder.End();
        }

        /// <summary>
        /// Draws one channel's curve and, when visible, its points and tangent handles. Hidden
        /// channels are drawn faint with no points.
        /// </summary>
        void RenderGraph(CCurveData _curveData, rect _area, bool _bVisible, bool _bChannelSelected)
        {
            GMAnimCurveChannel channel = _curveData.m_channel;
            int channelIndex = _curveData.ChannelIndex;

            Colour curveColour = new Colour(channel.colour);
            // A hidden channel keeps its colour but drops to 10% alpha.
            if ( _bVisible == false )
            {
                curveColour.alphaf = kInactiveGraphAlpha;
            }

            float x, y;

            List<point> points = _curveData.CurvePoints;
            // With ms_thickLine set true and never changed in the code shown, the textured
            // polyline branch below is the one that runs.
            if ( ms_thickLine == false )
            {
                // draw graph lines
                PrimitiveBuilder graphBuilder = new PrimitiveBuilder( ePrimType.LineStrip, null, VertexFormat.Standard2D_NoTexture, points.Count + 1 , "AnimCurveEditor:RenderGraph" );

                foreach ( point pt in points )
                {
                    CurveToGraph( pt.x, pt.y, out x, out y );
                    graphBuilder.Position( x, y );
                    graphBuilder.Colour( curveColour );
                }

                graphBuilder.End();
            }
            else
            {
                // The curve's sampled points come in runs of PointsPerSegment per segment between
                // control points; segment colours depend on that grouping.
                int ptsPerLine = channel.adapter<GMAnimCurveChannelAdapter>().PointsPerSegment;
                int pointCount = points.Count;
                // All polyline pieces share this one builder and are submitted together at End.
                PrimitiveBuilder polyBuilder = new PrimitiveBuilder( ePrimType.TriList, m_texLine, VertexFormat.Standard2D, pointCount * 6, "PolyLine" );
                rect texArea = new rect( 0.0f, 0.0f, m_texLine.width, m_texLine.height );

                List<Vector2> segment = new List<Vector2>(pointCount);

                // -1 when no single channel is selected, so in library mode no channel shows
                // segment highlights.
                int activeChannelIdx = m_animCurve.channels.IndexOf( ActiveChannel );
                HashSet<int> selSegments = null;

                // With the library open on a Bezier curve, highlighted segments are the library's
                // chosen ones for the active channel. Otherwise a selected point index k
                // highlights segment k of its channel.
                if ( LibraryWindowActive && LibraryEnabled )
                {
                    if ( channelIndex == activeChannelIdx )
                    {
                        selSegments = SelectedSegments;
                    }
                }
                else
                {
                    // Segment indices are taken from the selected point indices of this channel.
                    selSegments = new HashSet<int>( m_selectedPts.Where( _pi => _pi.channelIndex == channelIndex ).Select( _pi => _pi.pointIndex ) );
                }

                // Segment 0's colour is decided before the loop so the first run has a colour to
                // compare against.
                int iSegment = 0, iPointInSegmentCount = 0;
                Colour lastColour = ( selSegments?.Contains( iSegment )).GetValueOrDefault( false) ? SegmentSelectColour : curveColour;

                for ( int i = 0; i < pointCount; i++ )
                {
                    point pt = points[ i ];

                    CurveToGraph( pt.x, pt.y, out x, out y );
					segment.Add( new Vector2( x, y ) );
					// Each time a full segment's worth of points has been passed, the segment
					// number advances. Example with 4 per segment: the point at i = 4 is added to
					// the current run and then starts segment 1.
					if ( iPointInSegmentCount >= ptsPerLine )
					{
						iSegment++;
						iPointInSegmentCount = 0;

						Colour col = ( selSegments?.Contains( iSegment ) ).GetValueOrDefault( false ) ? SegmentSelectColour : curveColour;
						// Only a colour change splits the polyline; neighbouring segments with the
						// same colour stay one continuous line.
						if ( col != lastColour )
						{
							Scene.DrawPolyLineTextured( segment, ms_lineThickness, lastColour, texArea, m_texLine, polyBuilder );
							// The shared boundary point starts the next run, so the line stays
							// joined across the colour change.
							Vector2 last = segment.Last();
							segment.Clear();
							segment.Add( last );
						}
						lastColour = col;
					}
                    iPointInSegmentCount++;
                }

				// Draws whatever is left, which is always at least the last point.
				if ( segment.Count > 0 )
				{
					Scene.DrawPolyLineTextured( segment, ms_lineThickness, lastColour, texArea, m_texLine, polyBuilder );
				}
				polyBuilder.End();
            }
			// draw points

			if ( _bVisible )
			{
				// Handles go into one line-list builder; point quads, boxes and diamonds go into
				// one triangle builder.
				PrimitiveBuilder handleBuilder = new PrimitiveBuilder( ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, ( points.Count + 1 ) * 2, "AnimCurveEditor:RenderGraph2" );
				PrimitiveBuilder pointBuilder = new PrimitiveBuilder( ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, channel.points.Count * 6, "AnimCurveEditor:RenderGraph3" );

				// Tangent handles are shown around the last selected point, but only when some
				// selection exists and that point is in this channel.
				int handlePointIndex = m_selectedPts.Any() && m_lastSelectedPt.channelIndex == channelIndex ? m_lastSelectedPt.pointIndex : -1;
				// Handle index encodes point*2 + side: 7 means point 3, outgoing handle. -1 means
				// no handle is hovered.
				int overPointIndex = MouseOverHandle.pointIndex != -1 ? MouseOverHandle.pointIndex / 2 : -1;
				int overPointHandle = MouseOverHandle.pointIndex & 1;

				// Only Bezier2D curves have tangent handles to draw or drag.
				bool bAllowHandles = ( m_animCurve.function == eAnimCurveType.Bezier2D);
				for ( int i = 0; i < channel.points.Count; ++i )
				{
					CurvePoint pt = channel.points[ i ];
					CurveToGraph( pt.x, pt.y, out x, out y );

					Colour col = curveColour;
					float ptSize = PointSize.value;
					// Neighbours of the last selected point are drawn hollow, filled with the fill
					// colour and outlined with the handle colour, to mark them as the points whose
					// handles are shown.
					bool bPtGlob = bAllowHandles && handlePointIndex != -1 &&
						( handlePointIndex == i+1 || handlePointIndex == i-1 );

					PointIndex currentPt = new PointIndex( i, channelIndex );
					// Hover wins over selection, but only when no handle is hovered, so a hovered
					// handle doesn't also light its point.
					if ( MouseOverPoint == currentPt && overPointIndex < 0 )
					{
						col = PointOverColour;
						ptSize = PointSelectSize.value;
						bPtGlob = false;
					}
					else if ( m_selectedPts.Contains( currentPt ) )
					{
						col = PointSelectColour;
						ptSize = PointSelectSize.value;
						bPtGlob = false;
					}

					// The point quad is centred on its screen position.
					float ptX = x - ptSize * 0.5f, ptY = y - ptSize * 0.5f;
					if ( bPtGlob )
					{
						Scene.DrawQuad( ptX, ptY, ptSize, ptSize, PointFillColour, pointBuilder );
						Scene.DrawBox( ptX, ptY, ptSize, ptSize, HandleColour, pointBuilder );
					}
					else
					{
						Scene.DrawQuad( ptX, ptY, ptSize, ptSize, col, pointBuilder );
					}

					// Without handles the rest of the loop has nothing to draw for this point.
					if ( bAllowHandles == false )
					{
						continue;
					}

					// Side 0 is the incoming handle, th0 and tv0; side 1 is the outgoing one, th1
					// and tv1.
					float handleSz = HandleSize.value;
					for ( int iCpt = 0; iCpt < 2; iCpt++ )
					{
						// show tangent branches if point selected or neighbour selected
						Colour branchColour = null;
						// The first point has no incoming handle and the last has no outgoing one.
						if ( ( iCpt == 0 && i == 0 ) || ( iCpt == 1 && i == channel.points.Count - 1 ) )
						{
							continue;
						}

						// The selected point shows both of its handles in the select colour. The
						// previous point shows its outgoing handle and the next point its incoming
						// handle in the handle colour.
						if ( handlePointIndex != -1 )
						{
							if ( i == handlePointIndex )
							{
								branchColour = PointSelectColour;
							}
							else if ( ( iCpt == 1 && handlePointIndex == i+1 ) || ( iCpt == 0 && handlePointIndex == i-1 ) )
							{
								branchColour = HandleColour;
							}
						}

						// Hover colour goes to the hovered handle, or to both handles of the point
						// when they are paired, since dragging one then moves the other.
						if ( i == overPointIndex && channelIndex == MouseOverHandle.channelIndex && ( iCpt == overPointHandle || TangentsPaired( i, channelIndex ) )  )
						{
							branchColour = TangentOverColour;
						}

						if ( branchColour != null )
						{
							float cpx, cpy;
							// Handle offsets are relative to the point, so they are added before
							// mapping to screen.
							if ( iCpt == 0 )
							{
								cpx = pt.x + pt.th0;
								cpy = pt.y + pt.tv0;
							}
							else
							{
								cpx = pt.x + pt.th1;
								cpy = pt.y + pt.tv1;
							}

							// Input and output share variables; both inputs are passed by value,
							// so this is fine.
							CurveToGraph( cpx, cpy, out cpx, out cpy );
							
							Scene.DrawDiamond( cpx - handleSz / 2.0f , cpy - handleSz / 2.0f , handleSz, handleSz, branchColour, pointBuilder );

							handleBuilder.Position( x, y );
							handleBuilder.Colour( branchColour );
							handleBuilder.Position( cpx, cpy );
							handleBuilder.Colour( branchColour );
						}
					}
				}
				handleBuilder.End();
				pointBuilder.End();
			}
        }

        /// <summary>
        /// Curve space to screen space using the mapping from UpdateGraphScaleOffset.
        /// </summary>
        private void CurveToGraph(float _px, float _py, out float _outx, out float _outy)
        {
            _outx =  _px * m_graphScale.x + m_graphOffset.x;
            _outy =  _py * m_graphScale.y + m_graphOffset.y;
        }

        /// <summary>
        /// Exact inverse of CurveToGraph. It divides by the scale, so it needs the graph area laid
        /// out with a non-zero size.
        /// </summary>
        private void GraphToCurve(float _px, float _py, out float _outx, out float _outy)
        {
            _outx =  ( _px - m_graphOffset.x ) / m_graphScale.x;
            _outy =  ( _py - m_graphOffset.y ) / m_graphScale.y;
        }
        #endregion

        #region Mouse

        /// <summary>
        /// Hovered tangent handle, packed as point*2 + side, and the handle being dragged.
        /// Undefined means none.
        /// </summary>
        private PointIndex	m_mouseOverHandle = PointIndex.Undefined;
        private PointIndex	m_dragHandleIndex = PointIndex.Undefined;
        private point		m_dragHandleOffset = new point();
        /// <summary>
        /// A click on an already selected point records it here; the selection collapses to that
        /// point on mouse up unless a drag changed something in between.
        /// </summary>
        private PointIndex	m_mouseUpSelectPt = PointIndex.Undefined;

		/// <summary>
		/// Selected points across all channels, as point index and channel index pairs.
		/// </summary>
		private HashSet<PointIndex>	m_selectedPts = new HashSet<PointIndex>();
		/// <summary>
		/// Anchor for range selection and for which tangent handles are shown and can be grabbed.
		/// </summary>
		private PointIndex	m_lastSelectedPt = new PointIndex(-1,-1);

        /// <summary>
        /// Point under the cursor from the last hover test, or -1 when none.
        /// </summary>
        private PointIndex	m_mouseOverPoint = new PointIndex(-1,-1);
        /// <summary>
        /// Screen distance of the closest point or handle found by the last hover test, or
        /// float.MaxValue if none was within reach. The insert preview checks it to keep away from
        /// existing controls.
        /// </summary>
        private float		m_controlPtDist = float.MaxValue;

        /// <summary>
        /// Area selection state; the start and end corners are in screen coordinates.
        /// </summary>
        private bool		m_bAreaSelect;
        private point		m_areaSelectStart;
        private point		m_areaSelectEnd;

        /// <summary>
        /// Raised whenever the point selection changes.
        /// </summary>
        public WeakEvent<Action> OnSelectedPointsChanged;

        /// <summary>
        /// Starts dragging a point, if editing is allowed and the index is valid. It records the
        /// cursor's offset from the point in curve units, so the point doesn't jump to the cursor,
        /// and caches tangents for constraint updates.
        /// </summary>
        private void BeginDrag(float _mx, float _my, PointIndex _ptIndex)
        {
            if (AllowEdit() == false)
            {
                return;
            }
            GMAnimCurveChannel channel = m_animCurve.GetChannel(_ptIndex.channelIndex);

            if (channel != null)
            {
                ResourceList<CurvePoint> points = channel.points;
                int index = _ptIndex.pointIndex;
                if (index >= 0 && index < points.Count)
                {
                    Dragging = true;
                    CurvePoint pt = points[ index ];
                    float cx, cy;
                    GraphToCurve( _mx, _my, out cx, out cy );
                    // Offset between the grab position and the point. The mouse-over handler
                    // subtracts it again while dragging.
                    m_dragStartOffset = new point( cx - pt.x, cy - pt.y );
                    m_dragPointIndex = _ptIndex;
                    m_bAreaSelect = false;

                    // A snapshot of every channel's tangents as they were at drag start, used by
                    // UpdateTangentConstraints.
                    StoreChannelTangents();
                }
            }
        }

        /// <summary>
        /// Plain pair of floats used for the tangent snapshot.
        /// </summary>
        struct SVector2
        {
            public float x, y;

			public SVector2( float _x, float _y )
			{
				x = _x;
				y = _y;
			}
        }

        /// <summary>
        /// Per channel, one entry per handle: [2k] is point k's incoming handle and [2k+1] its
        /// outgoing one. Null outside a drag; mouse up clears it.
        /// </summary>
        List<SVector2[]> m_cachedTangents;

        /// <summary>
        /// Snapshots all tangents before a point drag, for Bezier2D curves only.
        /// </summary>
        private void StoreChannelTangents()
        {
            if ( m_animCurve.function != eAnimCurveType.Bezier2D )
            {
                return;
            }

            // A fresh list each drag, so the snapshot matches the channel layout at drag start.
            m_cachedTangents = new List<SVector2[]>();
            foreach ( GMAnimCurveChannel _c in m_animCurve.channels )
            {
                // Two entries per point: incoming then outgoing.
                SVector2[] tans = new SVector2[ _c.points.Count * 2 ];
                m_cachedTangents.Add( tans );

                int i = 0;
                foreach ( CurvePoint _pt in _c.points )
                {
                    tans[ i++ ] = new SVector2( _pt.th0, _pt.tv0 );
                    tans[ i++ ] = new SVector2( _pt.th1, _pt.tv1 );
                }
            }
        }

        /// <summary>
        /// While points are dragged, shortens each tangent so its horizontal reach never passes the
        /// neighbouring point, scaling both components to keep the direction. It always scales from
        /// the drag-start snapshot, so tangents grow back as the neighbours move away again.
        /// </summary>
        private void UpdateTangentConstraints()
        {
            if ( m_animCurve.function != eAnimCurveType.Bezier2D )
            {
                return;
            }

            // No snapshot means no drag is in progress.
            if ( m_cachedTangents == null )
            {
                return;
            }

            // A channel count change since the snapshot makes the indices meaningless, so nothing
            // is touched.
            if ( m_cachedTangents.Count != m_animCurve.channels.Count )
			{
				return;
			}

            for ( int i = 0; i < m_animCurve.channels.Count; i++ )
            {
                SVector2[] tans = m_cachedTangents[ i ];
                ResourceList<CurvePoint> pts = m_animCurve.channels[ i ].points;
                // Starting at 1 and stopping before the last entry skips the first point's
                // incoming handle and the last point's outgoing handle.
                for ( int j = 1 ;j < tans.Length - 1; j++ )
                {
                    // Entry j belongs to point j / 2; for example, entries 4 and 5 both belong to
                    // point 2.
                    int k = j / 2;
                    CurvePoint pt = pts[ k ];
                    SVector2 h = tans[ j ];
                    // A zero horizontal extent can't be scaled and would divide by zero.
                    if ( h.x == 0 ) continue;

                    // Even entries are incoming handles, limited by the previous point.
                    if ( ( j & 1 ) == 0 )
                    {
                        float minx = pts[ k - 1 ].x;
                        // Example: snapshot (-0.2, 0.4), point at 0.5, previous at 0.4. The limit
                        // is -0.1, so ratio 0.5 gives (-0.1, 0.2).
                        float newHorzI = Math.Max( h.x, minx - pt.x );
                        float ratio = newHorzI > h.x ? newHorzI / h.x : 1.0f;
                        pt.th0 = h.x * ratio;
                        pt.tv0 = h.y * ratio;
                    }
                    else
                    {
                        // Outgoing handles mirror this, limited by the next point's x.
                        float maxx = pts[ k + 1 ].x;
                        float newHorzI = Math.Min( h.x, maxx - pt.x );
                        float ratio = newHorzI < h.x ? newHorzI / h.x : 1.0f;
                        pt.th1 = h.x * ratio;
                        pt.tv1 = h.y * ratio;
                    }
                }
            }
        }

        /// <summary>
        /// Ties a channel to its curve for drawing: it holds the channel's view range and hands
        /// sampling and range queries to the channel adapter.
        /// </summary>
        private class CCurveData
        {
            public GMAnimCurve	m_animCurve;
            public GMAnimCurveChannel	m_channel;

            /// <summary>
            /// Looked up on each call, so it stays right after channels are reordered; -1 once the
            /// channel is removed.
            /// </summary>
            public int ChannelIndex
            {
                get{ return m_animCurve.channels.IndexOf(m_channel);}
            }

            /// <summary>
            /// The view range stored for this channel; SetRange updates it for the active curve.
            /// </summary>
            SRange GraphRange;

            public SRange ViewRange
            {
                get{ return GraphRange; }
                set{ GraphRange = value; }
            }

            /// <summary>
            /// Sampled screen-ready curve points produced by the channel adapter.
            /// </summary>
            public List<point> CurvePoints
            {
                get { return m_channel.adapter<GMAnimCurveChannelAdapter>().CurvePoints; }
			}

			/// <summary>
			/// Evaluates the curve at curve x _h and reports which point and parameter it falls on.
			/// The hover logic uses the point index to place an insertion.
			/// </summary>
			public float GetGraphValue( float _h, out int _pointIndex, out float _tval )
			{
				return m_channel.adapter<GMAnimCurveChannelAdapter>().GetGraphValue( _h, out _pointIndex, out _tval );
			}

            /// <summary>
            /// Copies the adapter's range into an SRange, optionally including the tangent handle
            /// extents.
            /// </summary>
            public SRange GetGraphRange( bool _includeTangents = false )
            {
                var adapter = m_channel.adapter<GMAnimCurveChannelAdapter>().GetGraphRange( _includeTangents );
                return new SRange( adapter.min, adapter.max );
            }

            public CCurveData(GMAnimCurve _animCurve, GMAnimCurveChannel _chan)
            {
                m_animCurve = _animCurve;
                m_channel = _chan;
            }

        }
        #endregion

#region Mouse Controls
        /// <summary>
        /// Set by BeginDrag and cleared on mouse up or area selection start.
        /// </summary>
        private bool m_bDragging = false;
        private bool Dragging
        {
            set
            {
                if ( value != m_bDragging )
                {
                    m_bDragging = value;
                }
            }
            get { return m_bDragging; }
        }

        /// <summary>
        /// Exposes the live selection set, not a copy.
        /// </summary>
        public HashSet<PointIndex> SelectedPoints { get { return m_selectedPts; } }

        /// <summary>
        /// Setter redraws only on change, like MouseOverHandle.
        /// </summary>
        private PointIndex MouseOverPoint
        {
            get { return m_mouseOverPoint; }
            set
            {
                if (value != m_mouseOverPoint)
                {
                    m_mouseOverPoint = value;
                    m_graphPanel.RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Target for inserting a point on a curve; Undefined while no curve is near the cursor.
        /// </summary>
        private PointIndex CurveInsertIndex
        {
            get { return m_curveInsertIndex; }
            set
            {
                if (value != m_curveInsertIndex)
                {
                    m_curveInsertIndex = value;
                    m_graphPanel.RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Decides the click's target in priority order: hovered tangent handle, hovered point,
        /// insertion marker, then empty background. The sequence host sees the click first.
        /// </summary>
        private void GraphMouseDownEvent(float _x, float _y, eMouseButtons _buttons)
        {
            // Edits made while handling the click must not trigger the automatic range fit.
            SuppressRangeFit = true;
            m_sequenceInterface?.ACEPanel_MouseDown(_x, _y, _buttons);
            // The Shift modifier toggles points into or out of the selection here.
            bool bAltHeld = LaptopCompatibility.IsKeyDown(eModifierKey.Shift);
            bool bLeftDown = _buttons.HasFlag(eMouseButtons.Left);
            bool bRightDown = _buttons.HasFlag(eMouseButtons.Right);

            // Cleared on every press, so a deferred reselect applies only to the click that set
            // it.
            m_mouseUpSelectPt = PointIndex.Undefined;
            // A hovered handle takes priority over a hovered point.
            if (m_mouseOverHandle.pointIndex >= 0)
            {
                if (AllowEdit() == true)
                {
                    m_dragHandleIndex = m_mouseOverHandle;
                    // Unpacks the hovered handle: point index = packed / 2, side = packed & 1.
                    int cpIndex = m_dragHandleIndex.pointIndex / 2;
                    int handleIndex = m_dragHandleIndex.pointIndex & 1;
                    CurvePoint pt = m_animCurve.channels[m_dragHandleIndex.channelIndex].points[cpIndex];

                    float cx = pt.cptH(handleIndex);
                    float cy = pt.cptV(handleIndex);

                    float xin, yin;
                    GraphToCurve(_x, _y, out xin, out yin);

                    // Cursor offset from the handle's absolute position, so dragging keeps the
                    // handle from jumping.
                    m_dragHandleOffset.x = (xin - cx);
                    m_dragHandleOffset.y = (yin - cy);

                    // Copy of the point before the drag. Pairing reuses its opposite handle's
                    // length so that length doesn't drift while dragging.
                    m_initialCurvePoint = new CurvePoint(pt);

                    // Whether the opposite handle follows is decided once, at press time.
                    m_bPairTangent = TangentsPaired(cpIndex, m_dragHandleIndex.channelIndex);
                }
            }
            else if (m_mouseOverPoint.pointIndex >= 0)
            {
                // Both buttons can select; only the left one starts a drag.
                if (AllowEdit() == true && (bLeftDown || bRightDown))
                {
                    // A plain left click on a selected point doesn't collapse the selection yet,
                    // because the user may be starting a group drag. Mouse up applies it if
                    // nothing moved. Shift-click removes the point at once.
                    if (m_selectedPts.Contains(m_mouseOverPoint))
                    {
                        // deselect on mouse up because we may be dragging them and don't want to lose them
                        if (bLeftDown)
                        {
                            if (bAltHeld)
                            {
                                m_selectedPts.Remove(m_mouseOverPoint);
                            }
                            else
                            {
                                m_mouseUpSelectPt = m_mouseOverPoint;
                            }
                        }
                    }
                    else
                    {
                        // Clicking an unselected point replaces the selection, or adds to it with
                        // Shift held.
                        bool bClearSel = bAltHeld == false;
                        SelectPoint(m_mouseOverPoint, bClearSel);
                    }

                    // The drag starts only if the point is still selected, so a Shift-click that
                    // removed it doesn't drag it.
                    if (bLeftDown)
                    {
                        if (m_selectedPts.Contains(m_mouseOverPoint))
                        {
                            BeginDrag(_x, _y, m_mouseOverPoint);
                        }
                    }
                }
            }
            else if (m_curveInsertIndex.pointIndex >= 0)
            {
                // Left click on the insertion marker inserts a point at that curve x, selects it
                // and starts dragging it straight away.
                if (bLeftDown)
                {
                    if (AllowEdit() == true)
                    {
                        float xin, yin;
                        GraphToCurve(m_curveInsertPt.x, m_curveInsertPt.y, out xin, out yin);

                        GMAnimCurve curve = m_animCurve;

                        // The adapter returns the new point's index, or a negative value when
                        // nothing was inserted.
                        int outPt = curve.adapter<GMAnimCurveAdapter>().InsertCurvePoint(xin, m_curveInsertIndex.channelIndex, true);
                        if (outPt >= 0)
                        {
                            PointIndex newPtIndex = new PointIndex(outPt, m_curveInsertIndex.channelIndex);
                            SelectPoint(newPtIndex);
                            BeginDrag(_x, _y, newPtIndex);
                        }
                    }
                }
                else if (bRightDown && LibraryEnabled)
                {
                    // Right click on a Bezier curve selects the channel and the segment index
                    // under the cursor, ready for the library.
                    GMAnimCurveChannel chan = m_animCurve.GetChannel(m_curveInsertIndex.channelIndex);
                    m_channelStack.SelectChannel(chan, true);
                    SelectPoint(m_curveInsertIndex);
                }
            }
            else if (bLeftDown)
            {
                // clicking on background starts area selection
                // click and drag off/over any point to not select a point on mouse-up
                m_selectedPts.Clear();
                // Clicking empty background clears the point selection and starts area selection
                // from the click position.
                OnSelectedPointsChanged?.Throw();

                // Start and end begin equal, so the first drawn rectangle is empty.
                m_areaSelectStart = new point( _x, _y );
                m_areaSelectEnd = new point( _x, _y );
                Dragging = false;

                m_bAreaSelect = true;
            }
            // Restored at the end so later changes, such as undo, can fit the range again.
            SuppressRangeFit = false;
        }

        /// <summary>
        /// Context menu with one delete entry, worded for one or several points; the adapter does
        /// the deleting.
        /// </summary>
        public void ShowPointContextMenu( GUIBase _focusParent )
        {
            ContextMenu menu = new ContextMenu();

            // Plural label when more than one point is selected.
            string locLabel = m_selectedPts.Count > 1 ? "AnimCurve_DeletePoints" : "AnimCurve_DeletePoint";
            var deleteItem = menu.AddLocalisedEntry(locLabel, () =>
            {
                DeleteSelectedPoints();
            });

            // check valid selection
            bool enable = false;
            foreach ( PointIndex p in m_selectedPts )
            {
                if ( p.pointIndex > 0 )
                {
                    enable = true;
                    break;
                }
                GMAnimCurveChannel chan = m_animCurve.GetChannel( p.pointIndex );
                if ( chan != null && p.pointIndex < chan.points.Count - 1 )
                {
                    enable = true;
                    break;
                }
            }
            deleteItem.Deactivated = !enable;

            // The menu destroys itself once it closes.
            menu.OnActiveStateChange += (bool _active) =>
            {
                if ( !_active )
                {
                    menu.Destroy();
                }
            };
            menu.ActivateMenuAtMousePos( _focusParent );
        }

        /// <summary>
        /// Replaces the whole selection with the given point indices of one channel. It does not
        /// update m_lastSelectedPt.
        /// </summary>
        public void SelectChannelPoints(List<int> _indices, int _channel)
        {
            m_selectedPts.Clear();
            foreach ( int i in _indices )
            {
                m_selectedPts.Add( new PointIndex(i, _channel)  );
            }
            m_graphPanel.RequireRender = true;

            OnSelectedPointsChanged?.Throw();
        }

        /// <summary>
        /// Point indices selected in one channel, in set order, not sorted.
        /// </summary>
        public List<int> GetSelectedPtIndices( int _channel )
        {
            return m_selectedPts.Where( _pi => _pi.channelIndex == _channel ).Select( _pi => _pi.pointIndex ).ToList();
        }

		/// <summary>
		/// Adds a point to the selection, clearing it first by default. The point becomes the
		/// anchor for handles and range selection, and its channel is selected when no single
		/// channel is active.
		/// </summary>
		public void SelectPoint( PointIndex _ptIndex, bool _bClearSelection = true )
		{
			if ( _bClearSelection )
			{
				m_selectedPts.Clear();
			}
			m_selectedPts.Add( _ptIndex );
			// Later range selections and handle display hang off this point.
			m_lastSelectedPt = _ptIndex;
			m_graphPanel.RequireRender = true;

			// make sure channel selected too
			if ( ActiveChannel == null )
			{
				// An invalid channel index leaves the channel selection unchanged.
				GMAnimCurveChannel ch = m_animCurve.GetChannel( _ptIndex.channelIndex );
				if ( ch != null )
				{
					m_channelStack.SelectChannel( ch, true );
				}
			}

			OnSelectedPointsChanged?.Throw();
		}

        /// <summary>
        /// Selects every point from the anchor to the given one, inclusive, when both are in the
        /// same channel; for example, anchor 2 and click 5 select 2, 3, 4 and 5. Otherwise it acts
        /// like a plain select.
        /// </summary>
        public void SelectPointRange( PointIndex _ptIndex )
        {
            int ptIndex = _ptIndex.pointIndex;
            // A range needs a live selection and an anchor in the same channel.
            if ( m_selectedPts.Any() && m_lastSelectedPt.pointIndex != -1 && m_lastSelectedPt.channelIndex == _ptIndex.channelIndex )
			{
				int mousePtIndex = m_lastSelectedPt.pointIndex;
				int i1 = Math.Min( mousePtIndex, ptIndex );
				int i2 = Math.Max( mousePtIndex, ptIndex );

				m_selectedPts.Clear();
				// Points from different channels are dropped from the selection by the Clear
				// above.
				for ( int i = i1; i <= i2; i++ )
				{
					m_selectedPts.Add( new PointIndex( i, _ptIndex.channelIndex ) );
				}

				m_lastSelectedPt = _ptIndex;
				m_graphPanel.RequireRender = true;
				OnSelectedPointsChanged?.Throw();
			}
			else
			{
				// Falls back to a single selection, which also sets the anchor.
				SelectPoint( _ptIndex );
			}
        }

        /// <summary>
        /// Raises the change event only when something was actually selected. The anchor is reset
        /// either way.
        /// </summary>
        private void ClearSelectedPoints()
        {
            if ( m_selectedPts.Any())
            {
                m_selectedPts.Clear();
                OnSelectedPointsChanged?.Throw();
            }

            // Without an anchor no handles show until the next selection.
            m_lastSelectedPt = PointIndex.Undefined;
        }

        /// <summary>
        /// With bShowAllTangents set, every tangent shows. Otherwise only the anchor's handles and
        /// the facing handles of its two neighbours show.
        /// </summary>
        private bool ShowTangent( int _ptIndex, int _handleIndex )
        {
            if ( bShowAllTangents )
            {
                return true;
            }

            int selIndex = m_lastSelectedPt.pointIndex;
            if ( selIndex < 0 || !m_selectedPts.Any() )
            {
                return false;
            }

            if ( _ptIndex == selIndex )
            {
                return true;
            }

            if ( _ptIndex == selIndex - 1 && _handleIndex == 1 )
            {
                return true;
            }

            if ( _ptIndex == selIndex + 1 && _handleIndex == 0 )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes every selected point through the curve adapter, if editing is allowed, then
        /// empties the selection.
        /// </summary>
        public void DeleteSelectedPoints()
        {
            if ( AllowEdit() == false )
            {
                return;
            }

            // A copy, so the adapter gets a stable list while the set is cleared.
            List<PointIndex> points = m_selectedPts.ToList();
            m_animCurve.adapter<GMAnimCurveAdapter>().DeleteCurvePoints( points );
            m_selectedPts.Clear();
        }

        /// <summary>
        /// Deletes the channels selected in the channel stack, after confirmation.
        /// </summary>
        public void DeleteSelectedChannels()
        {
            DeleteChannels( m_channelStack.SelectedChannels );
        }

        /// <summary>
        /// The list is copied because deleting changes m_animCurve.channels during the loop.
        /// </summary>
        public void DeleteAllChannels()
        {
            DeleteChannels( new List<GMAnimCurveChannel>( m_animCurve.channels ), "AnimCurve_DeleteAllConfirm" );
        }

        /// <summary>
        /// Asks for confirmation, then deletes the given channels in one undoable action. It does
        /// nothing for an empty list or when channels may not be added or removed.
        /// </summary>
        public void DeleteChannels( List<GMAnimCurveChannel> _channels, string _msg = null )
        {
            if ( !_channels.Any() )
            {
                return;
            }

            // Embedded curves and the sequence editor mode block channel removal.
            if ( !AllowAddRemoveChannels )
            {
                return;
            }

            // Preference key passed to the confirmation dialog.
            string prefName = "cloud.AnimCurveEditor.Confirm Dialogs.deleteConfirm";
            string[] msgArgs = null;
            if ( _msg == null )
            {
                _msg = "AnimCurve_DeleteConfirm";
                IEnumerable<string> names = _channels.Select( _channel => _channel.name );
                msgArgs = new[] { string.Join( ", ", names ) };
            }

            // Captured before the dialog takes focus, so focus can go back there on OK.
            GUIBase activeGadget = Ide.WindowManager.ActiveGadget;
            // Without a custom message the default one lists the channel names, joined by commas.
            PresentConfirmationDialog( _msg, msgArgs, prefName, () =>
            {
                // Focus is restored before the delete.
                Ide.WindowManager.SetFocus( activeGadget, true, false, true );
                // All channels go in one undo step, so one undo brings all of them back.
                UndoManager.DoUndoableAction( "Delete Channels", m_animCurve, () =>
                {
                    foreach ( GMAnimCurveChannel chan in _channels )
                    {
                        m_animCurve.DeleteChannel( chan );
                    }
                } );
            } );
        }

        /// <summary>
        /// At most one confirmation dialog per editor.
        /// </summary>
        private ConfirmDialog ms_confirmDialog;

        /// <summary>
        /// Shows an OK/Cancel dialog and runs the action only on OK. Any dialog already open is
        /// closed first, and the field is cleared when the dialog answers or is destroyed.
        /// </summary>
        private ConfirmDialog PresentConfirmationDialog( string _locMessage, string[] _locArgs, string _prefName, Action _confirmAction )
        {
            // Closing the previous dialog before opening a new one keeps the one-dialog rule.
            if ( ms_confirmDialog != null )
            {
                ms_confirmDialog.Close();
            }

            // The result callback clears the field whatever the answer.
            ms_confirmDialog = ConfirmDialog.ShowDialog( "OKCancelDialog", ( ConfirmDialog.eResult _result ) =>
            {
                if ( _result == ConfirmDialog.eResult.OK )
                {
                    _confirmAction();
                }
                // Cleared inside the callback so a later request doesn't try to close a finished
                // dialog.
                ms_confirmDialog = null;
            }, _locMessage, null, _prefName, true, -1, _locArgs, false );

            if ( ms_confirmDialog != null )
            {
                // Destruction without an answer clears the field too, but only if no newer dialog
                // has replaced it.
                ms_confirmDialog.OnDestroyed += _g =>
                {
                    if ( _g == ms_confirmDialog )
                    {
                        ms_confirmDialog = null;
                    }
                };
            }

            return ms_confirmDialog;
        }

        /// <summary>
        /// Makes a point's two tangents collinear and opposite while keeping each handle's length.
        /// The work is done in screen space so the result looks straight on screen. End points have
        /// only one handle and return false.
        /// </summary>
        private bool RePairTangents( PointIndex _pi )
        {
			GMAnimCurveChannel channel = m_animCurve.channels[ _pi.channelIndex ];
            int ptIndex = _pi.pointIndex;
            // The first and last points have a single handle, so they can't be paired.
            if ( ptIndex == 0 || ptIndex >= channel.points.Count - 1 )
            {
                return false;
            }
            CurvePoint pt = channel.points[ptIndex];

            // Scaled to screen space so axes with very different units don't skew the direction.
            Vector2 vecA = new Vector2( (pt.th0 * m_graphScale.x), pt.tv0 * m_graphScale.y );
            Vector2 vecB = new Vector2(pt.th1 * m_graphScale.x, pt.tv1 * m_graphScale.y);
            // The shared direction comes from incoming minus outgoing. Example: screen handles
            // (-40, 10) and (40, 10) give direction (-1, 0), and both become about 41.23 long:
            // (-41.23, 0) and (41.23, 0).
            Vector2 dir = vecA - vecB;
            dir.Normalize();


            // Lengths are taken before the direction is replaced, so each handle keeps its own
            // length.
            float lenA = vecA.Length;
            float lenB = vecB.Length;

            // The outgoing handle points the opposite way along the same line.
            vecA = dir * lenA;
            vecB = dir * -lenB;
            
            // The change is made on a copy that replaces the old point inside the undo action, so
            // the old point object stays untouched for undo.
            pt = new CurvePoint( pt );

            // Undoable on the channel; the whole re-pair is one undo step.
            UndoManager.DoUndoableAction("Re-Pair Tangents", channel, () =>
            {
                channel.points[ptIndex] = pt;

                pt.th0 = vecA.X / m_graphScale.x;
                pt.tv0 = vecA.Y / m_graphScale.y;

                pt.th1 = vecB.X / m_graphScale.x;
                pt.tv1 = vecB.Y / m_graphScale.y;

                ApplyTangentConstraints(ptIndex, _pi.channelIndex);
                // Assigning the list back to itself signals that the point collection changed.
                channel.points = channel.points;
            });
            return true;
        }

        /// <summary>
        /// Two handles count as paired when they are collinear on screen. The outgoing handle is
        /// turned 90 degrees and tested for being perpendicular to the incoming one. Example:
        /// handles (-0.1, 0) and (0.1, 0) give a dot of 0, so they are paired. End points are never
        /// paired.
        /// </summary>
        private bool TangentsPaired(int _ptIndex, int _channelIndex)
        {
            var channel = m_animCurve.channels[_channelIndex];
            if (_ptIndex == 0 || _ptIndex >= channel.points.Count-1 )
            {
                return false;
            }
            CurvePoint pt = channel.points[_ptIndex];

            // Screen-space scaling, so pairing means straight as drawn.
            Vector2 vecA = new Vector2(pt.th0 * m_graphScale.x, pt.tv0 * m_graphScale.y);
            vecA.Normalize();
            // (-y, x) turns the outgoing handle a quarter turn; a dot near 0 with it means the
            // original handles lie on one line.
            Vector2 vecB = new Vector2(-pt.tv1 * m_graphScale.y, pt.th1 * m_graphScale.x);
            vecB.Normalize();

            // The absolute value accepts both same-direction and opposite handles.
            if (Math.Abs(Vector2.Dot(vecA, vecB)) < pairTolerance)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Whether the opposite handle follows the current drag, set on mouse down.
        /// </summary>
        bool m_bPairTangent = false;
        /// <summary>
        /// Pre-drag copy of the point whose handle is being dragged.
        /// </summary>
        CurvePoint m_initialCurvePoint;
        /// <summary>
        /// Largest absolute dot product between unit vectors that still counts as collinear.
        /// </summary>
        const float pairTolerance = 0.002f;

        /// <summary>
        /// Moves the grabbed tangent handle to follow the cursor. The handle's x stays between the
        /// neighbour point and its own point. With pairing, the opposite handle turns to stay
        /// opposite, keeping its length from the start of the drag. Bounds are checked before any
        /// change.
        /// </summary>
        private void DragTangentHandle(float _x, float _y, eMouseButtons _mouse)
        {
            // Holding the second extra mouse button breaks the pairing for the rest of this drag.
            bool bFlipTangent = _mouse.HasFlag(eMouseButtons.XButton2);

            float px;
            float py;
            GraphToCurve(_x, _y, out px, out py);

            // Same unpacking as on mouse down: packed / 2 is the point and packed & 1 the side.
            int ptIndex = m_dragHandleIndex.pointIndex/2;
            int handle = m_dragHandleIndex.pointIndex & 1;

            var channel = m_animCurve.channels[m_dragHandleIndex.channelIndex];
            // Guards against the point list having shrunk since the press.
            if (ptIndex < 0 || ptIndex >= channel.points.Count ) return;

            CurvePoint pt = channel.points[ptIndex];

            // x stays absolute until clamped, then is made relative to the point.
            float newX = px - m_dragHandleOffset.x;
            // y becomes relative to the point at once and is never clamped.
            float newY = py - m_dragHandleOffset.y - pt.y;

            float xmin = 0.0f, xmax = 1.0f;

            // Once cleared, pairing stays off until the next mouse down recomputes it.
            if ( bFlipTangent )
            {
                m_bPairTangent = false;
            }

            // An incoming handle may reach left only to the previous point and never past its own
            // point; on the first point the left limit stays 0.
            if ( handle == 0 )
            {
                if ( ptIndex > 0 )
                {
                    // The previous point's x is the left limit.
                    xmin = channel.points[ptIndex - 1].x;
                }

                xmax = pt.x;

                // Example: previous point 0.3, this point 0.5, cursor at 0.2. The clamp gives 0.3,
                // so the offset stored is -0.2.
                newX = MathHelper.Clamp( newX, xmin, xmax ) - pt.x;
                if ( newX != pt.th0 || newY != pt.tv0 )
                {
                    // So, here's the deal; everytime we drag a tangent handle, we end up
                    // creating a separate undo entry - because we end up setting new
                    // values to the curve points.  We can't modify the internals of the
                    // curve point, as it will replace the curve point with a new one.
                    if ( m_undoActionId == Guid.Empty )
                    {
                        m_undoActionId = UndoManager.StartUndoableAction( "Move Tangent", m_animCurve.channels );
                        pt = new CurvePoint( pt );
                        channel.points[ ptIndex ] = pt;
                    }
                    pt.th0 = newX;
                    pt.tv0 = newY;

                    // The opposite handle takes the dragged direction flipped, with its length
                    // from the drag-start copy. Both must be non-zero, because normalising a zero
                    // vector has no direction.
                    if ( m_bPairTangent )
                    {
                        // Compared in screen space, like TangentsPaired.
                        Vector2 tan = new Vector2( pt.th0 * m_graphScale.x, pt.tv0 * m_graphScale.y );
                        Vector2 origTan = new Vector2( m_initialCurvePoint.th1 * m_graphScale.x, m_initialCurvePoint.tv1 * m_graphScale.y );
                        // A zero-length handle has no direction, so pairing is skipped for this
                        // move.
                        if ( tan.LengthSquared > 0.0f && origTan.LengthSquared > 0.0f )
                        {
                            float len = origTan.Length;
                            tan.Normalize();
                            origTan = -len * tan;

                            pt.th1 = origTan.X / m_graphScale.x;
                            pt.tv1 = origTan.Y / m_graphScale.y;
                            
                            ApplyTangentConstraints(ptIndex, m_dragHandleIndex.channelIndex);
                        }
                    }
                    // Without this reassignment, observers aren't told that a point inside the
                    // list changed.
                    channel.points = channel.points;    // force point update callback
                }
            }
            else if ( handle == 1 )
            {
                // The outgoing handle mirrors the incoming case: its own point is the left limit
                // and the next point, or 1 on the last point, is the right limit.
                if ( ptIndex < channel.points.Count - 1 )
                {
                    xmax = channel.points[ ptIndex + 1 ].x;
                }

                xmin = pt.x;

                // Example: point at 0.5, next at 0.8, cursor at 0.9. The clamp gives 0.8, stored
                // as offset 0.3.
                newX = MathHelper.Clamp( newX, xmin, xmax ) - pt.x;
                if ( newX != pt.th1 || newY != pt.tv1 )
                {
                    if ( m_undoActionId == Guid.Empty )
                    {
                        m_undoActionId = UndoManager.StartUndoableAction( "Move Tangent", m_animCurve.channels );
                        pt = new CurvePoint( pt );
                        channel.points[ ptIndex ] = pt;
                    }
                    pt.th1 = newX;
                    pt.tv1 = newY;

                    // Same pairing rule with the roles swapped: the incoming handle follows.
                    if ( m_bPairTangent )
                    {
                        Vector2 tan = new Vector2( pt.th1 * m_graphScale.x, pt.tv1 * m_graphScale.y );
                        Vector2 origTan = new Vector2( m_initialCurvePoint.th0 * m_graphScale.x, m_initialCurvePoint.tv0 * m_graphScale.y );
                        if ( tan.LengthSquared > 0.0f && origTan.LengthSquared > 0.0f )
                        {
                            tan.Normalize();
                            origTan = -origTan.Length * tan;

                            pt.th0 = origTan.X / m_graphScale.x;
                            pt.tv0 = origTan.Y / m_graphScale.y;

                            ApplyTangentConstraints(ptIndex, m_dragHandleIndex.channelIndex);
                        }
                    }
                    channel.points = channel.points;
                }
            }
        }

        /// <summary>
        /// The curve adapter applies its tangent limits to the given point.
        /// </summary>
        private void ApplyTangentConstraints( int ptIndex, int channelIndex )
        {
            m_animCurve.adapter<GMAnimCurveAdapter>().ApplyTangentConstraints(ptIndex, channelIndex);
        }

        /// <summary>
        /// Id of the undoable action opened by the first change of a drag, or Guid.Empty. Mouse up
        /// ends it and Dispose cancels it, so a whole drag is one undo step.
        /// </summary>
        private Guid m_undoActionId = Guid.Empty;
        /// <summary>
        /// While set, mouse-over events skip all hover and drag logic; mouse up clears it.
        /// </summary>
        private bool m_bDragScroll;

        /// <summary>
        /// Ends any drag, area selection or handle drag. It applies a deferred reselect, may open
        /// the point menu or the library, closes the drag's undo action and drops the tangent
        /// snapshot. The sequence host is told first.
        /// </summary>
        private void GraphMouseUpEvent(float _x, float _y, eMouseButtons _buttons)
        {
            m_sequenceInterface?.ACEPanel_MouseUp(_x, _y, _buttons);
            // Clearing the flag is what ends point dragging in the mouse-over handler.
            if (Dragging == true)
            {
                Dragging = false;
            }

            if ( m_bAreaSelect )
            {
                m_bAreaSelect = false;
                m_graphPanel.RequireRender = true;
            }

            // Collapses the selection to the clicked point only if the drag never moved anything;
            // a moving drag clears this field.
            if (m_mouseUpSelectPt.pointIndex != -1)
            {
                SelectPoint(m_mouseUpSelectPt);
            }

            // On release of a button other than right, with bit 2 of the panel's SysFlags set, a
            // hovered point opens the point menu and empty graph area on a Bezier curve opens the
            // library.
            if (_buttons.HasFlag(eMouseButtons.Right) == false)
            {
                if ((m_graphPanel.SysFlags & 2) != 0)
                {
                    if (m_mouseOverPoint.pointIndex >= 0)
                    {
                        ShowPointContextMenu(m_graphPanel);
                    }
                    else if (LibraryEnabled)
                    {
                        ShowLibraryWindow(true);
                    }
                }
            }

            // The handle drag ends here even when no change was made.
            m_bDragScroll = false;
            m_dragHandleIndex = PointIndex.Undefined;

            // Committing the action here merges every move of the drag into one undo entry.
            if (m_undoActionId != Guid.Empty)
            {
                UndoManager.EndUndoableAction(m_undoActionId);
                m_undoActionId = Guid.Empty;
            }

            // The snapshot is only valid for the drag that took it.
            m_cachedTangents = null;
        }

        /// <summary>
        /// The point grabbed in BeginDrag; it leads a group drag.
        /// </summary>
        private PointIndex							m_dragPointIndex = PointIndex.Undefined;
        private point								m_dragStartOffset = new point();

        /// <summary>
        /// Hit radii in screen units, computed once when the class is first used: points within
        /// half of 16, insertion kept at least 16 from the nearest control, and the curve within 32
        /// of the cursor.
        /// </summary>
        private static float kPointDetectSize = 16.0f * GUILayout.DPIPixelToScreenConversion;
        private static float kMinInsertCPDist = 16.0f * GUILayout.DPIPixelToScreenConversion;
        private static float kCurveInsertDist = 32.0f * GUILayout.DPIPixelToScreenConversion;

        private point								m_curveInsertPt = new point();
        private PointIndex							m_curveInsertIndex = PointIndex.Undefined;

        /// <summary>
        /// Nearest control point to a screen position by straight-line distance. With no points it
        /// returns -1 and a huge distance, which fails any radius test.
        /// </summary>
        private int FindClosestPointAtPosition(IList<CurvePoint> points, point testPoint, out float _dist)
        {
            float minDist = float.MaxValue;
            int ptIdx = -1;
            for (int i = 0; i < points.Count; i++)
            {
                CurvePoint p1 = points[i];
                float gx, gy;
                CurveToGraph(p1.x, p1.y, out gx, out gy);

                float dx = gx - testPoint.x;
                float dy = gy - testPoint.y;
                // Squared distances are compared so that only one square root is needed, at the
                // end.
                float dist = dx * dx + dy * dy;
                if (dist < minDist)
                {
                    minDist = dist;
                    ptIdx = i;
                }
            }
            // Converted to a true distance so callers can compare it with pixel radii.
            _dist = (float)Math.Sqrt(minDist);
            return ptIdx;
        }

        /// <summary>
        /// Nearest grabbable tangent handle, returned packed as point*2 + side. Only the anchor
        /// point's handles, the previous point's outgoing handle and the next point's incoming
        /// handle count, matching what RenderGraph draws. With no selection nothing is found.
        /// </summary>
        int FindClosestHandleAtPosition(IList<CurvePoint> points, point testPoint, out float _dist)
        {
            float minDist = float.MaxValue;
            int ptIdx = -1;

            // -1 when there is no live selection; then no candidate passes the filter below.
            int selPointIndex = m_lastSelectedPt.pointIndex >= 0 && m_selectedPts.Any() ? m_lastSelectedPt.pointIndex : -1;

            for (int i = 0; i < points.Count; i++)
            {
                CurvePoint p1 = points[i];

                float gx, gy;

                for (int iCpt = 0; iCpt < 2; iCpt++)
                {
                    // only do adjacent handles, skip selection test if they're the same point

                    if (iCpt == 0 && i == 0) continue;
                    if (iCpt == 1 && i == points.Count - 1) continue;

                    // Keeps handles of the anchor itself, the incoming handle of the point after
                    // it and the outgoing handle of the point before it.
                    if (i != selPointIndex && ((iCpt == 0 && i != selPointIndex + 1) || (iCpt == 1 && i != selPointIndex - 1))) continue;

                    CurveToGraph(p1.cptH(iCpt), p1.cptV(iCpt), out gx, out gy);

                    float dx = gx - testPoint.x;
                    float dy = gy - testPoint.y;
                    float dist = dx * dx + dy * dy;
                    if (dist < minDist)
                    {
                        minDist = dist;
                        // Packs point and side into one index: point 3, side 1 gives 7.
                        ptIdx = i * 2 + iCpt;
                    }
                }
            }
            _dist = (float) Math.Sqrt(minDist);
            return ptIdx;
        }

        /// <summary>
        /// Backspace and Delete delete the selected points when the graph has focus. Key repeats
        /// are ignored so holding the key deletes once. Returns true to mark the key as handled.
        /// </summary>
        private bool GraphOnKeyDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            if (_repeat == false)
            {
                // Both keys do the same here.
                if (_key == Key.BackSpace || _key == Key.Delete)
                {
                    DeleteSelectedPoints();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Double-clicking a point on a Bezier curve re-pairs its tangents; double-clicking
        /// elsewhere opens the range dialog at the mouse.
        /// </summary>
        private void GraphMouseDoubleClick(float _x, float _y, eMouseButtons _mouse)
        {
            // The re-pair edits points, so the automatic range fit is held off meanwhile.
            SuppressRangeFit = true;
            // Compares the whole index, so only a real hovered point counts.
            if (m_mouseOverPoint != PointIndex.Undefined)
            {
                if (m_animCurve.function == eAnimCurveType.Bezier2D)
                {
                    RePairTangents(m_mouseOverPoint);
                }
            }
            else
            {
                // Window manager mouse coordinates are used for the popup position, not the
                // event's local ones.
                point pt = new point( WindowManager.MouseX, WindowManager.MouseY );
                ShowRangeDialog( pt );
            }
            SuppressRangeFit = false;
        }

        /// <summary>
        /// Read-only flag and the two overlay gadgets that carry it out.
        /// </summary>
        private bool m_bReadOnlyMode;
        private GUIBase m_channelDisableOverlay;
        private GUIBase m_graphDisableOverlay;

        /// <summary>
        /// Plain mouse moves are only forwarded to the sequence host; hover and drag logic runs in
        /// the mouse-over handler.
        /// </summary>
        private void GraphMouseMoveEvent( float _x, float _y, eMouseButtons _buttons )
        {
            m_sequenceInterface?.ACEPanel_MouseMove( _x, _y, _buttons );
        }

        /// <summary>
        /// Forwards the wheel to the sequence host.
        /// </summary>
        private bool GraphMouseWheelEvent( float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons )
        {
            m_sequenceInterface?.ACEPanel_MouseWheel(_wheelDelta, _wheelValue, _wheelDeltaX, _wheelValueX, _buttons);
            // Returning false leaves the wheel unconsumed, so the pan area's own zoom and scroll
            // handling still runs.
            return false;
        }

        /// <summary>
        /// True when both indices fall inside the current curve: a channel that exists and a point
        /// within it.
        /// </summary>
        private bool ValidPointIndex(PointIndex _pi)
        {
            if (_pi.pointIndex < 0 || _pi.channelIndex < 0 || _pi.channelIndex >= m_animCurve.channels.Count )
            {
                return false;
            }

            GMAnimCurveChannel chan = m_animCurve.channels[_pi.channelIndex];
            if (_pi.pointIndex >= chan.points.Count)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on every cursor move over the graph. It updates hover targets when idle, applies
        /// point drags, handle drags or area selection when active, and then looks for a curve
        /// insertion spot.
        /// </summary>
        private void GraphMouseOverEvent(float _x, float _y, eMouseButtons _mouse)
        {
            // Point edits here must not refit the range while the user is dragging.
            SuppressRangeFit = true;
            CurveInsertIndex = PointIndex.Undefined;

            // A drag-scroll in progress bypasses everything else.
            if (m_bDragScroll)
            {
                SuppressRangeFit = false;
                return;
            }

            // Hover targets are only recomputed when nothing is being dragged, so a grabbed point
            // or handle stays grabbed even if the cursor leaves it.
            if (Dragging == false && m_dragHandleIndex.pointIndex < 0)
            {
                // The search radius starts at half the detect size and shrinks to each better hit,
                // so the nearest target across all channels wins.
                float searchDist = kPointDetectSize * 0.5f;

                MouseOverPoint = PointIndex.Undefined;
                MouseOverHandle = PointIndex.Undefined;
                m_controlPtDist = float.MaxValue;

                bool bAllowHandles = m_animCurve.function == eAnimCurveType.Bezier2D;

                // Hidden and disabled channels can't be hovered.
                for (int j = 0; j < m_animCurve.channels.Count; j++)
                {
                    GMAnimCurveChannel channel = m_animCurve.channels[j];

                    // The same visibility and enabled rule as drawing.
                    if (channel.visible == false || ChannelDisabled(j))
                    {
                        continue;
                    }

                    ResourceList<CurvePoint> points = channel.points;

                    var testPoint = new point(_x, _y);
                    float nearestDist;
                    int pointIndex = FindClosestPointAtPosition(points, testPoint, out nearestDist);

                    if (pointIndex != -1)
                    {
                        // At equal distance the earlier channel keeps the hover, since the test
                        // uses the shrunken radius.
                        if (nearestDist <= searchDist)
                        {
                            MouseOverPoint = new PointIndex(pointIndex, j);
                            m_controlPtDist = searchDist = nearestDist;
                        }
                    }

                    // A handle replaces the hovered point only when strictly closer, because the
                    // radius has already shrunk to the point's distance; the point hover stays set
                    // too.
                    if ( bAllowHandles )
                    {
                        int handleIndex = FindClosestHandleAtPosition(points, testPoint, out nearestDist);
                        if (handleIndex != -1)
                        {
                            // Uses the same shrinking radius as points.
                            if (nearestDist <= searchDist)
                            {
                                MouseOverHandle = new PointIndex(handleIndex, j);
                                m_controlPtDist = searchDist = nearestDist;
                            }
                        }
                    }

                }
            }

            // Point drag: the cursor minus the grab offset gives the lead point's target, and the
            // clamped move of the lead point is then applied to every selected point.
            if (Dragging && m_selectedPts.Any() && ValidPointIndex(m_dragPointIndex))
            {
                float dragX, dragY, deltaX = 0, deltaY = 0;
                GraphToCurve(_x, _y, out dragX, out dragY);

                // consider dragging as well as clicking
                dragX -= m_dragStartOffset.x;
                // Target position of the grabbed point in curve units.
                dragY -= m_dragStartOffset.y;

                // The grabbed point is moved to the front so the shared delta comes from it.
                var ptList = m_selectedPts.ToList();
                if (ptList.Remove(m_dragPointIndex))
                {
                    ptList.Insert(0, m_dragPointIndex);
                }

                // Counts processed points; the delta is computed only on the first pass, for the
                // lead point.
                bool anyChanges = false;
                int iPointIterator = 0;
                
                foreach (var pt in ptList)
                {
                    int ptIx = pt.pointIndex;
                    int chanIx = pt.channelIndex;
                    GMAnimCurveChannel channel = m_animCurve.GetChannel(chanIx);
                    if (channel == null)
                    {
                        continue;
                    }

                    int numPts = channel.points.Count;

                    if (ptIx < 0 || ptIx >= numPts)
                    {
                        continue;
                    }

                    ResourceList<CurvePoint> points = channel.points;
                    CurvePoint p = points[ptIx];

                    // y is limited to the visible range, so points can't be dragged out of view.
                    float xmin = 0.0f, xmax = 1.0f;
                    // Example: range -1..1 keeps every dragged point between -1 and 1.
                    float ymin = this.RangeMin, ymax = this.RangeMax;

                    // The first point is pinned to x 0 and the last to x 1; they can only move
                    // vertically.
                    if (ptIx == 0)
                    {
                        xmin = xmax = 0.0f;
                    }
                    else if (ptIx == points.Count - 1)
                    {
                        xmin = xmax = 1.0f;
                    }
                    else
                    {
                        // Interior points may move up to the nearest unselected neighbour on each
                        // side, so a selected block moves together. Example: x 0, 0.25, 0.5, 0.75,
                        // 1 with points 1 and 2 selected: point 1 gets limits 0 and 0.75.
                        int testIx = ptIx - 1;
                        for (; testIx > 0; testIx--)
                        {
                            PointIndex ptIdx = new PointIndex(testIx, chanIx);
                            if (!m_selectedPts.Contains(ptIdx))
                            {
                                break;
                            }
                        }
                        xmin = points[testIx].x;

                        // Walks right over selected neighbours and stops at the last point, so the
                        // limit never goes past x 1.
                        testIx = ptIx + 1;
                        for (; testIx < points.Count - 1; testIx++)
                        {
                            PointIndex ptIdx = new PointIndex(testIx, chanIx);
                            if (!m_selectedPts.Contains(ptIdx))
                            {
                                break;
                            }
                        }
                        xmax = points[testIx].x;
                    }

                    // The lead point's clamped move becomes the delta for all others.
                    if (iPointIterator == 0)
                    {
						dragX = MathHelper.Clamp( dragX, xmin, xmax );
						dragY = MathHelper.Clamp( dragY, ymin, ymax );

                        deltaX = dragX - p.x;
                        deltaY = dragY - p.y;
                    }

                    // A zero delta leaves all points as they are.
                    bool bChangePoint = deltaX != 0.0f || deltaY != 0.0f;

                    if (bChangePoint)
                    {
                        // Read again because the lead point may have been replaced with a new
                        // object on an earlier pass.
                        p = points[ptIx];

						// Each follower is clamped to its own limits as well, so at a boundary a
						// group can squeeze together.
						dragX = MathHelper.Clamp( p.x + deltaX, xmin, xmax );
						dragY = MathHelper.Clamp( p.y + deltaY, ymin, ymax );

                        bool bChanged = dragX != p.x || dragY != p.y;

                        if (bChanged)
                        {
                            // The first real change opens the undo action; mouse up closes it.
                            if (m_undoActionId == System.Guid.Empty)
                            {
                                m_undoActionId = UndoManager.StartUndoableAction("Move Points", m_animCurve.channels, null);
                            }

                            // Points are replaced, not changed in place, which keeps the previous
                            // objects for undo.
                            CurvePoint newPt = new CurvePoint(p);
                            newPt.x = dragX;
                            newPt.y = dragY;
                            points[ptIx] = newPt;
                            anyChanges = true;
                        }                        
                    }

                    iPointIterator++;
                }

                // After moves, the shift-click deferred reselect is cancelled, tangents are
                // limited against the new neighbours, and every channel reports its points as
                // changed.
                if (anyChanges)
                {
                    m_mouseUpSelectPt = PointIndex.Undefined;   // dragged from selected point

                    // when dragging points, tangent constraints may 
                    // have changed and require an update
                    UpdateTangentConstraints();

                    // Every channel is signalled because selected points may span several
                    // channels.
                    foreach ( GMAnimCurveChannel ch in m_animCurve.channels )
                    {
                        ch.points = ch.points;      // signal a changed point collection
                    }
                }
            }
            else if ( m_dragHandleIndex.pointIndex >= 0 )
            {
                DragTangentHandle( _x, _y, _mouse );
            }
            else if ( m_bAreaSelect )
            {
                // Only a real cursor move rebuilds the selection.
                if ( _x != m_areaSelectEnd.x || _y != m_areaSelectEnd.y )
                {
                    m_graphPanel.RequireRender = true;

                    m_areaSelectEnd.x = _x;
                    m_areaSelectEnd.y = _y;

                    // in screen space
                    float sx1 = Math.Min( m_areaSelectStart.x, m_areaSelectEnd.x );
                    // Corners are normalised so dragging in any direction gives a positive-size
                    // rect.
                    float sy1 = Math.Min( m_areaSelectStart.y, m_areaSelectEnd.y );
                    float sw = Math.Abs( m_areaSelectStart.x - m_areaSelectEnd.x );
                    float sh = Math.Abs( m_areaSelectStart.y - m_areaSelectEnd.y );
                    rect screenRect = new rect( sx1, sy1, sw, sh, true );
                    // Grown by half the detect size, so points just outside the dragged box still
                    // count.
                    screenRect = screenRect.Extrude( kPointDetectSize * 0.5f );

                    // in graph space
                    float x1, y1;
                    // Because screen y is flipped, the top-left corner maps to the highest value
                    // (y1) and the bottom-right corner to the lowest (y2).
                    GraphToCurve( screenRect.x, screenRect.y, out x1, out y1 );
                    float x2, y2;
                    GraphToCurve( screenRect.right, screenRect.bottom, out x2, out y2 );
                    // Edges are given as left, top, right, bottom, so the rect spans x1..x2 and
                    // y2..y1 in curve units.
                    rect selectRect = new rect( x1, y2, x2, y1 );

                    // The selection is rebuilt from scratch on each move, so shrinking the box
                    // deselects points.
                    m_selectedPts.Clear();
                    for ( int i = 0; i < m_animCurve.channels.Count; i++ )
                    {
                        GMAnimCurveChannel chan = m_animCurve.channels[ i ];
                        if ( chan.visible == false || ChannelDisabled( i ) )
                        {
                            continue;
                        }

                        ResourceList<CurvePoint> points = chan.points;
                        for ( int j = 0; j < points.Count; j++ )
                        {
                            CurvePoint _pt = points[ j ];
                            if ( _pt.x >= selectRect.x && _pt.x <= selectRect.right && _pt.y >= selectRect.y && _pt.y <= selectRect.bottom )
                            {
                                // Added without clearing; each call raises the selection event and
                                // moves the anchor.
                                SelectPoint( new PointIndex( j, i ), false );
                            }
                        }
                    }
                }
            }

            // The insertion preview is searched only when idle: no hovered point, no drag, no area
            // selection, and the last hit farther away than the minimum distance.
            if ( m_mouseOverPoint.pointIndex < 0 && Dragging == false && m_dragHandleIndex.pointIndex < 0 && m_bAreaSelect == false && m_controlPtDist > kMinInsertCPDist )
            {
                float gx, gy;
                GraphToCurve( _x, _y, out gx, out gy );

                // Only the curve's 0..1 span can take a new point.
                if ( gx >= 0 && gx <= 1 )
                {
					float insx, insy;
					// Curves farther than this vertically from the cursor are ignored; closer ones
					// shrink it, so the nearest curve wins.
					float closestInsDist = kCurveInsertDist;
					for ( int chanIdx = 0; chanIdx <m_animCurve.channels.Count; chanIdx++ )
					{
						if ( m_animCurve.channels[ chanIdx ].visible == false || ChannelDisabled( chanIdx ) )
						{
							continue;
						}

						int ptIndex = -1;
						float dummy;
						// m_curveData is indexed by channel index here, which relies on it being
						// in channel order.
						gy = m_curveData[ chanIdx ].GetGraphValue( gx, out ptIndex, out dummy );

						if ( ptIndex != -1 )
						{
							CurveToGraph( gx, gy, out insx, out insy );
							// Only the vertical distance counts, since the curve is evaluated at
							// the cursor's x.
							float distToCurve = Math.Abs( insy - _y );

							if ( distToCurve < closestInsDist )
							{
								closestInsDist = distToCurve;
								CurveInsertIndex = new PointIndex( ptIndex, chanIdx );
								m_curveInsertPt.x = insx;
								m_curveInsertPt.y = insy;
							}
						}
					}
                }
            }
            // The automatic fit is allowed again after the handler.
            SuppressRangeFit = false;
        }
        #endregion

        /// <summary>
        /// Shifts the view range by the pan amount as a share of the graph height. Example: span 2,
        /// height 200, offset 20 moves the range by 0.2. The span is kept, so SetRange accepts it.
        /// </summary>
        private void PanRange( float _yoffset )
        {
            // Needs a laid-out graph area with non-zero height.
            float rangePercent = _yoffset / m_graphArea.h;
            float offset = RangeSpan * rangePercent;

            float newMin = m_range.min + offset;
            float newMax = m_range.max + offset;

            SetRange( newMin, newMax );
        }

        #region Curve Ranges
        /// <summary>
        /// The RangeMin, RangeMax and RangeSpan accessors read from m_range.
        /// </summary>
        public float RangeMin
        {
            get { return m_range.min; }
        }

        public float RangeMax
        {
            get { return m_range.max; }
        }

        /// <summary>
        /// Always at least ms_minRange once SetRange has run.
        /// </summary>
        public float RangeSpan
        {
            get { return m_range.max - m_range.min; }
        }

        /// <summary>
        /// Sets the vertical view range. It rejects inverted or too-narrow ranges, then updates the
        /// edge labels, the popup fields and the active curve's stored view range, and requests a
        /// redraw.
        /// </summary>
        public void SetRange( float _min, float _max )
        {
            // Inverted or empty ranges are ignored, leaving the old range.
            if ( _max <= _min )
            {
                return;
            }

            // Spans under 0.01 are ignored, which also sets the zoom-in limit.
            if ( _max - _min < ms_minRange )
            {
                return;
            }

            // Labels show the bounds rounded to 2 decimals; the stored range keeps full precision.
            float rangeMinScreen = (float) Math.Round( _min * 100f  ) * 0.01f;
            float rangeMaxScreen = (float) Math.Round( _max * 100f ) * 0.01f;

            m_rangeMinLabel.Caption = RangeLabelString( rangeMinScreen );
            m_rangeMaxLabel.Caption = RangeLabelString( rangeMaxScreen );

            m_range.min = _min;
            m_range.max = _max;

            // The graph picks up the new mapping on its next render.
            m_graphPanel.RequireRender = true;

            // Keeps an open range popup in step with pans and zooms.
            if (m_rangePopUpper != null)
            {
                m_rangePopUpper.Text = ((RangeMax * ValueDisplayScale).ToString());
            }
            if (m_rangePopLower != null)
            {
                m_rangePopLower.Text = ((RangeMin * ValueDisplayScale).ToString());
            }

            // Only a single active curve remembers the range.
            CCurveData cd = ActiveCurve;
            if ( cd != null )
            {
                cd.ViewRange = new SRange( m_range.min, m_range.max );
            }
        }
        #endregion

        #region Zooming etc

        /// <summary>
        /// Each zoom step changes the span by a factor of 1.1.
        /// </summary>
        const float ms_zoomFactor = 1.1f;
        /// <summary>
        /// Smallest span SetRange accepts.
        /// </summary>
        public static float ms_minRange = 0.01f;
        /// <summary>
        /// ZoomOut stops once the span passes this value.
        /// </summary>
        const float MaxRangeSpan = 2000000f;

        /// <summary>
        /// Formats a bound in display units for the edge labels, shortening large values: under 10
        /// with 2 decimals, under 1000 with 1 decimal, then K and M suffixes. Examples: 0.5 →
        /// "0.5", 42.5 → "42.5", 2500 → "2.5K", 1500000 → "1.5M".
        /// </summary>
        private string RangeLabelString( float _rangeVal )
        {
            // Display scaling happens first, so the thresholds apply to shown values.
            _rangeVal *= ValueDisplayScale;

            string rangeString;
            float val = Math.Abs( _rangeVal );
            // Absolute value so negative bounds take the same branch as positive ones.
            if ( val < 10f )
            {
                rangeString = string.Format( "{0:0.##}", _rangeVal );
            }
            else if ( val < 1000f )
            {
                rangeString = string.Format( "{0:0.#}", _rangeVal );
            }
            else if ( val < 1000000f )
            {
                rangeString = string.Format( "{0:0.##}K", _rangeVal / 1000 );
            }
            else
            {
                rangeString = string.Format( "{0:0.##}M", _rangeVal / 1000000 );
            }

            return rangeString;
        }

        /// <summary>
        /// Fits the range to the union of every channel's range, optionally including tangents.
        /// Spans under 2 display units are widened around their centre. Example: a flat curve at 0
        /// with scale 1 gives -1..1. With no channels, float.MaxValue plus float.MinValue is
        /// exactly 0, which also gives -1..1.
        /// </summary>
        private void ZoomCentreFit( bool _includeTangents = false )
        {
            // Starts inverted so the first channel sets both bounds.
            float minVal = float.MaxValue;
            float maxVal = float.MinValue;

            foreach ( GMAnimCurveChannel chan in m_animCurve.channels )
            {
                var range = chan.adapter<GMAnimCurveChannelAdapter>().GetGraphRange( _includeTangents );
                minVal = Math.Min( range.min, minVal );
                maxVal = Math.Max( range.max, maxVal );
            }

            // The minimum span is 2 in display units, converted to curve units.
            float minRange = 2.0f;
            minRange /= ValueDisplayScale;

            SRange range2 = new SRange( minVal, maxVal );
            // Widening around the midpoint keeps flat or nearly flat curves centred with some
            // room.
            if ( range2.max - range2.min < minRange )
            {
                float median = ( range2.max + range2.min ) * 0.5f;
                range2.min = median - minRange * 0.5f;
                range2.max = median + minRange * 0.5f;
            }
            // Goes through SetRange, so the labels, popup and active view range follow.
            SetRange( range2.min, range2.max );
        }

        /// <summary>
        /// Narrows the range around its centre by 1.1 per step. Example: span 10, one step gives
        /// about 9.09, about 0.45 off each side. Steps that would drop below ms_minRange are
        /// rejected by SetRange.
        /// </summary>
        private void ZoomIn( float _steps = 1.0f )
        {
            float factor = (float) Math.Pow( ms_zoomFactor, _steps );
            // Negative when zooming in, which pulls both ends inward.
            float rangeIncrease = ( RangeSpan / factor - RangeSpan ) * 0.5f;
            float newMin = m_range.min - rangeIncrease;
            float newMax = m_range.max + rangeIncrease;

            SetRange( newMin, newMax );
        }

        /// <summary>
        /// Widens the range around its centre by 1.1 per step; span 10 becomes 11, 0.5 on each
        /// side.
        /// </summary>
        private void ZoomOut( float _steps = 1.0f )
        {
            // Stops at a span of 2,000,000 so zooming out can't grow the range without limit.
            if ( RangeSpan > MaxRangeSpan )
            {
                return;
            }

            float factor = (float) Math.Pow( ms_zoomFactor, _steps );
            // Positive, so the ends move outward.
            float rangeIncrease = ( RangeSpan * factor - RangeSpan ) * 0.5f;
            float newMin = m_range.min - rangeIncrease;
            float newMax = m_range.max + rangeIncrease;
            
			SetRange( newMin, newMax );
		}

		#endregion

		#region Dialogs

		/// <summary>
		/// Popup listing the curve types. Picking one sets the curve function in an undoable
		/// action; the list index is cast straight to eAnimCurveType.
		/// </summary>
		void ShowCurveSelector()
		{
            if (AllowEdit() == false)
            {
                return;
            }

			PopupWindow window = new PopupWindow();

			window.DestroyOnClose = true;
			// Focus returns to whichever container this editor lives in.
			window.FocusParent = m_editorWindow != null ? (GUIBase) m_editorWindow : m_editorClient;
			window.StyleName = "ab_drop_shadow";

			// create header/title bar
			GUIBase popupFrame = WindowInterface.CreateLayout( "ABPopupFrame" )[ 0 ] as GUIBase;

			TitleBar tb = popupFrame.FindGadget<TitleBar>( "title_bar" );

			tb.LocaliseTitle = "AnimCurve_CurveType";

			popupFrame.FindGadget<Button>( "close_button" ).OnButtonClick += () => window.DeactivatePopup();

			ScrollPanel p = popupFrame.FindGadget<ScrollPanel>( "client_panel" );
			window.AddChildGadget( popupFrame, true );
			window.ClientPanel = p;

			ListBox lb = new ListBox();
			p.AddChildGadget( lb );

			// One row per label, with the icon from the matching index.
			for ( int i = 0; i < kCurveTypeLabels.Length; i++ )
			{
				GUIBase currListItem = WindowInterface.CreateLayout( "ACListItem" )[ 0 ] as GUIBase;

				Image icon = currListItem.FindGadget<Image>( "icon" );
				Label label = currListItem.FindGadget<Label>( "label" );

				lb.AddListItem( currListItem );

				string labelText = kCurveTypeLabels[ i ];
				string iconText = kCurveTypeIcons[ i ];

				label.LocalisationCaption = labelText;
				icon.FontIcon = new IconTTF( kIconFont, iconText );
			}

			// The list index becomes the curve function.
			lb.OnGadgetSelected += (_gadget, _listIndex) =>
			{
				UndoManager.DoUndoableAction("CurveFunction", m_animCurve, () =>
				{
					// Changing the function raises a "function" change, which AnimCurve_OnChanged
					// handles.
					m_animCurve.function = ( eAnimCurveType ) _listIndex;
				}, this
				);
				window.DeactivatePopup();
			};

			// Layout must run first so the list and item sizes below are real.
			window.UpdateLayout();

            GUIBase listItem = lb.ChildGadgets.Any() ? lb.ChildGadgets[0] : null;

		    if (listItem != null)
            {
                // Resizes the window so the list area matches one item's height plus 2; the
                // window's other height stays as laid out.
                float height = window.Style.Height.value - lb.RelativeClipRect.h + listItem.RelativeContentRect.h + 2;
                window.Style.Height = new GUIAlignmentInput(height, eGUIAlignmentMode.Content);
            }

			// Fixed popup width of 140.
			window.Style.Width = new GUIAlignmentInput( 140.0f, eGUIAlignmentMode.Content, true );

			window.ActivateAtMouse();
		}
		#endregion
		#region GUI Controls

		/// <summary>
		/// Editor window, null when the editor is embedded in external clients. In the two-window
		/// layout, m_graphWindow is the second window.
		/// </summary>
		public Window			m_editorWindow;
		Window					m_graphWindow;
		PanArea					m_graphPanel;

		Button					m_addCurveButton;
		Label					m_nameLabel;

		Button					m_zoomIn;
		Button					m_zoomOut;
		Button					m_zoomFit;
		Label					m_rangeMinLabel;
		Label					m_rangeMaxLabel;
		Button					m_rangeButton;

		/// <summary>
		/// Channel list widget; it owns the channel selection that ActiveChannel and ActiveCurve
		/// read.
		/// </summary>
		ChannelStack			m_channelStack;
		GUIBase					m_channelPanel;
		CheckBox				m_globalVisCheck;
		Button					m_globalTrashButton;
		Button					m_curveTypeButton;

        Button                  m_convertToKeysButton;
        Button                  m_convertToCurveButton;

		IconTTF					m_insertIcon;
        #endregion

		#region Channel Panel Handlers
        /// <summary>
        /// Clicking empty channel panel space clears the channel selection.
        /// </summary>
        private void OnChannelPanelMouseDown( float _x, float _y, eMouseButtons _buttons ) => m_channelStack.SelectChannel( null, true );
        private void ShowSequenceContextMenu() => m_sequenceInterface.AnimCurve_BuildContextMenu().ActivateMenuAtMousePos( m_editorClient );
        /// <summary>
        /// Shows or hides every channel in one undo step.
        /// </summary>
        private void SetAllChannelsVisible( bool _checked ) => UndoManager.DoUndoableAction("Channels Visible" , m_animCurve.channels, () => { foreach ( var chan in m_animCurve.channels ) chan.visible = _checked; } );
        private void OnDeleteAllChannelsClicked() => DeleteAllChannels();
        private void OnLibraryButtonClicked() => ShowLibraryWindow();
		#endregion

		#region Channel Actions
		/// <summary>
		/// Creates the editor's own window. The compact layout puts editor and graph cells in one
		/// window; otherwise two windows are chained. The window is either floated or chained into
		/// the current workspace, then focused and scrolled into view.
		/// </summary>
		private void InitEditorWindow( bool _floatingWindow, bool _bCompactLayout = false )
		{
			TabItem pane = Ide.WindowManager.CurrentWorkspace;

			// compact or dual window?
			if ( _bCompactLayout )
			{
				// The compact layout gives the window and its editor and graph cells.
				List<IGadget> list = Ide.WindowManager.CreateLayout( "AnimCurveEditor_Compact" );

				m_editorWindow = list[ 0 ] as Window;

				m_editorClient = m_editorWindow.FindGadget( "editor_cell" );
				m_graphClient = m_editorWindow.FindGadget( "graph_cell" );
            }
            else
            {
				// Two-window mode: one for the channel editor and one for the graph.
				m_editorWindow = new Window(eWindowFlags.CloseButton | eWindowFlags.ResizeWindow | eWindowFlags.MinimizeButton );
				m_editorWindow.StyleName = "animcurve_editor_window";

				Ide.WindowManager.SetOwner(m_editorWindow);
				m_editorClient = m_editorWindow.ClientPanel;

				m_graphWindow = new Window(eWindowFlags.CloseButton | eWindowFlags.ResizeWindow | eWindowFlags.MinimizeButton );
				m_graphWindow.StyleName = "animcurve_graph_window";

				Ide.WindowManager.SetOwner(m_graphWindow);
				m_graphClient = m_graphWindow.ClientPanel;
				m_graphWindow.WindowTitleBar.LabelBindPropertyName =	"name";
            }
			// The editor client's width drives the compact or normal channel layout switch.
			m_editorClient.OnPostLayoutUpdate += OnChannelStackLayoutUpdated;

			m_editorWindow.WindowTitleBar.LabelBindPropertyName = "name";

			// add editor window
			if ( _floatingWindow )
			{
				// A floating window isn't part of the workspace chain.
				Ide.WindowManager.AddWindow( m_editorWindow );
			}
			else
			{
				// Docked windows start a chain in the current workspace; the graph window is
				// linked after the editor.
				Ide.WindowManager.AddChainRoot( m_editorWindow, pane );

				if ( !_bCompactLayout )
				{
					Ide.WindowManager.AddChainLink( m_editorWindow, m_graphWindow );
				}
			}

			// Focus and pan so the new editor is visible at once.
			Ide.WindowManager.SetFocus(m_editorWindow, true, false, true);
			Ide.WindowManager.PanToGadget(m_editorWindow);
		}
		#endregion

		#region Commands and Shortcuts

		/// <summary>
		/// Handles close requests for a specific module; every instance gets the call and ignores
		/// it unless it is the target.
		/// </summary>
		[Function("close_animcurveeditor_instance", "close_anim_curve_editor", "Close this editor instance", "function", null)]
		public void CloseAnimCurveEditor( IModule _moduleToClose )
		{
			// Other instances ignore the request.
			if ( _moduleToClose != this )
			{
				return;
			}

			PluginManager.DeactivatePlugin( typeof( AnimCurveEditorModule ), _moduleToClose );
		}

		/// <summary>
		/// Destroying the window on project close fires its OnDestroyed handler, which deactivates
		/// the plugin.
		/// </summary>
		[Function("close_animcurveeditor", "close_project_layout", "Close the editor", "function", null)]
		public void OnProjectClosing()
		{
			m_editorWindow?.Destroy();
		}

		/// <summary>
		/// F2 renames the selected channel while the editor window is active. With no channel
		/// selected, focus goes to the name text box with its text selected.
		/// </summary>
		[Function("ac_rename", "", "rename the selected channel", "command", null)]
		[InputDefault("F2", eInputLevel.Module, "", "Rename")]
		public void Shortcut_Rename()
		{
			// Renaming happens only when the editor window is active.
			if ( Ide.WindowManager.ActiveWindow == m_editorWindow )
			{
				m_channelStack.Menu_Rename();
			}

			// This branch doesn't check which window is active.
			if ( m_channelStack.SelectedChannels.Count == 0 )
			{
				Ide.WindowManager.SetFocus( m_nameTextbox, true, false, true );
				m_nameTextbox.SelectAll();
			}
		}

		/// <summary>
		/// Backspace behaves exactly like Delete.
		/// </summary>
		[Function("ac_delete_bksp", "", "delete the selected point/channel", "command", null)]
		[InputDefault("BackSpace", eInputLevel.Module, "", "")]
		public void Shortcut_Backspace()
		{
			Shortcut_Delete();
		}

		/// <summary>
		/// Deletes the selected points if any, otherwise the selected channels, but only while the
		/// editor window is active.
		/// </summary>
		[Function("ac_delete", "", "delete the selected point/channel", "command", null)]
		[InputDefault("Delete", eInputLevel.Module, "", "Delete")]
		public void Shortcut_Delete()
		{
			// A null active window never matches.
			GUIBase activeWindow = Ide.WindowManager.ActiveWindow;
			if ( activeWindow != null && activeWindow == m_editorWindow )
			{
				// Points come first, so one key press never deletes both points and channels.
				if ( m_selectedPts.Any() )
				{
					DeleteSelectedPoints();
					return;
				}

				DeleteSelectedChannels();
			}
		}

		/// <summary>
		/// Copy and paste go through the channel stack and need the editor window to be active.
		/// </summary>
		[Function("ac_copy", "", "copy selected channels", "command", null)]
		[InputDefault("CTRL+C", eInputLevel.Module, "", "Copy")]
		public void Shortcut_Copy()
		{
			if ( Ide.WindowManager.ActiveWindow == m_editorWindow )
			{
				m_channelStack.CopyChannels( false );
			}
		}

		/// <summary>
		/// Paste also needs the editor window active.
		/// </summary>
		[Function("ac_paste", "", "paste copied channels", "command", null)]
		[InputDefault("CTRL+V", eInputLevel.Module, "", "Paste")]
		public void Shortcut_Paste()
		{
			if ( Ide.WindowManager.ActiveWindow == m_editorWindow )
			{
				m_channelStack.PasteChannels();
			}
		}

		/// <summary>
		/// Cut removes channels, so it also needs channel removal to be allowed.
		/// </summary>
		[Function("ac_cut", "", "cut selected channels", "command", null)]
		[InputDefault("CTRL+X", eInputLevel.Module, "", "Cut")]
		public void Shortcut_Cut()
		{
			// Embedded curves and sequence mode block cut.
			if ( !AllowAddRemoveChannels )
			{
				return;
			}

			if ( Ide.WindowManager.ActiveWindow == m_editorWindow )
			{
				m_channelStack.CopyChannels( true );
			}
		}

		/// <summary>
		/// Escape only closes the library window.
		/// </summary>
		[Function("ace_cancel", "", "cancel", "command", null)]
		[InputDefault("Escape", eInputLevel.Module, "", "")]
		public void Close()
		{
			m_libraryWindow?.Destroy();
		}

		/// <summary>
		/// Bookmark holding the focused gadget, or the active window when none is focused, plus the
		/// curve id; Initialise accepts it as parameter 0 to reopen the editor.
		/// </summary>
		[Function("set_bookmark", "", "Set a bookmark", "function", null)]
		public ResourceBookmark SetBookmark()
		{
			// The resource id is null when no curve is bound.
			return new ResourceBookmark
			{
				_gadget = Ide.WindowManager.ActiveGadget ?? Ide.WindowManager.ActiveWindow,
				_owner = this,
				_resourceId = m_animCurve?.id
			};
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Guards against running Dispose more than once.
		/// </summary>
		private bool m_disposed;

		public AnimCurveEditorModule()
        {
        }

        /// <summary>
        /// Standard dispose pattern: cleans up, then stops the finalizer from running again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases everything CreateEditor hooked up. With disposing false, from the finalizer, it
        /// only sets the flag and touches no managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                // Managed cleanup only on an explicit Dispose.
                if (disposing)
                {
                    // Only clean up if we ever initialised anything
                    if (m_animCurve != null)
                    {
                        // Only standalone editors were registered, so only they are removed.
                        if (m_sequenceInterface == null)
                        {
                            OpenModules.Remove(m_animCurve.id);
                        }

                        // Unhooked before m_animCurve is cleared, because the unhook calls need
                        // it.
                        m_animCurve.StopWatchingForChange(AnimCurve_OnChanged );
                        m_animCurve.OnDeleted -= AnimCurve_OnDeleted;

                        m_animCurve = null;

                        // An unfinished drag's undo action is cancelled so no half action stays
                        // open.
                        if (m_undoActionId != Guid.Empty)
                        {
                            UndoManager.CancelUndoableAction(m_undoActionId);
                            m_undoActionId = Guid.Empty;
                        }
                    }

                    // Detached so a later layout pass can't call back into a disposed module.
                    if (m_editorClient != null)
                    {
                        m_editorClient.OnPostLayoutUpdate -= OnChannelStackLayoutUpdated;
                    }

					// The channel stack and point editor are destroyed directly, then their fields
					// nulled.
					if ( m_channelStack != null )
					{
						m_channelStack.Destroy();
						m_channelStack = null;
					}

                    if (m_selectedPointEditor != null)
                    {
                        m_selectedPointEditor.Destroy();
                        m_selectedPointEditor = null;
                    }

                    // clean up windows we created originally
                    if (m_editorClient?.ChildGadgets != null)
                    {
                        // Children are destroyed from the front until none are left, since each
                        // Destroy takes the child out of the list.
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

					// The window reference is dropped without destroying the window.
					m_editorWindow = null;

					// Removes every shortcut button this module registered.
					KeyboardShortcutManager.UnregisterModuleButtons("Anim Curve Editor", this);
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// Finalizer; it only marks the module disposed.
        /// </summary>
        ~AnimCurveEditorModule()
        {
            Dispose(false);
        }
        #endregion
    }
}
