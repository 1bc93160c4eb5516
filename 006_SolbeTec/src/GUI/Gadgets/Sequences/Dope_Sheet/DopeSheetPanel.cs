/*
 * Hosts the dope sheet's header area of timeline pins above a scroll container that holds the
 * track panel, and turns a zoom window into a key width and a horizontal scroll. The window is two
 * zoom pins whose keys are fractions from 0 to 1. UpdateZoomBar turns that window into
 * KeyframeWidth and the horizontal scroll, UpdateTimeline picks tick spacing, and the post-render
 * callbacks draw ticks, pins, borders and the drag box. Mouse input on the panel drives box
 * selection on a left drag and panning on a right drag. Zoom bar input, the wheel hotkeys and
 * outside scrolling all move the window through ScrollTracksBy or ZoomTracksBy. Guard flags
 * (m_ignoreRangeChanged, m_ignoreZoomChanged, m_ignoreScrollEvent) stop the resulting property and
 * scroll events from feeding back into the code that caused them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.TextEditor;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    /// <summary>
    /// A visual panel designed to handle expected rendering and mouse input for keyframe manipulation.
    /// </summary>
    /// <remarks>
    /// This panel assumes that it will contain one child; an <seealso cref="DopeSheetTrackPanel"/>.
    /// Both are members of the <seealso cref="DopeSheet"/> class.
    /// <para/>
    /// <seealso cref="SolbeTec.Graphics"/> functionality cannot be invoked within the constructor of a GUI component.
    /// Graphical functionality must occur after all initialization in <seealso cref="GUIBase.DoLayout(bool)"/> or
    /// during a render callback. <see cref="GUIBase.RequireRender"/> may be used to immediately queue this panel for a
    /// render callback.
    /// </remarks>
    public class DopeSheetPanel : ScrollPanel, INotifyPropertyChanged
    {
        /// <summary>
        /// Owning dope sheet; its Hierarchy is scrolled vertically while the user right-drags to
        /// pan.
        /// </summary>
        private readonly DopeSheet                 m_dopeSheet;
        
        /// <summary>
        /// Pins hosted in the header area; AddPin re-sorts the list with the pins' own comparison
        /// after each insert, and RenderPins compares each pin only with the ones after it.
        /// </summary>
        private readonly List<DopeSheetTimelinePin> m_timelinePins = new List<DopeSheetTimelinePin>();
        /// <summary>
        /// Pins placed on the zoom bar background; LayoutUpdated and UpdateZoomBar set their Length
        /// to this panel's content width.
        /// </summary>
        private readonly List<DopesheetZoomPin>     m_zoomPins     = new List<DopesheetZoomPin>();
        
        /// <summary>
        /// Parent of the timeline pins; its mouse down maps clicks to keys, and its width and min
        /// width follow the total key span.
        /// </summary>
        private          GUIBase                   m_headerArea;

        private          Colour                    m_tickIndicatorColor;
        private          GUIMeasurement            m_keyframeWidth;
        private          GUIMeasurement            m_headerHeight;
        
        /// <summary>
        /// Null means the whole length is visible; otherwise x and y are the start and end keys set
        /// by the range pins.
        /// </summary>
        private          point                     m_visibleRange;
        private          float                     m_length;
        private          bool                      m_showVisibleRange = true;
        
        /// <summary>
        /// Set while this class moves the range pins itself, so StartRange_PropertyChanged and
        /// EndRange_PropertyChanged do not recompute VisibleRange from half-updated pins.
        /// </summary>
        private bool m_ignoreRangeChanged;

        /// <summary>
        /// Line-list batch shared by RenderIndicators and RenderPins; each of them ends and resets
        /// it before returning, so the other starts empty.
        /// </summary>
        private PrimitiveBuilder<VertexFormatXYC> m_prims;

        private readonly FontTTF m_font;

        // zoom bar
        private GUIBase          m_zoomBarBg;
        /// <summary>
        /// True from a left mouse down on the zoom bar background until any mouse up there; only
        /// then does dragging move the zoom window.
        /// </summary>
        private bool             m_zoomBarBgIsDragging;
        private DopesheetZoomBar m_zoomBar;

        // timeline bar
        private Colour         m_timelineBgColour;
        private Colour         m_timelineSeekBarColour;
        private Colour         m_borderColour;
        private GUIMeasurement m_timelineBgHeight;
        private GUIMeasurement m_timelineIndicatorHeight;
        private GUIMeasurement m_timelineIndicatorYOffset;
        private GUIMeasurement m_borderThickness;

        /// <summary>
        /// Tick values computed by UpdateTimeline and read by RenderIndicators on the next render.
        /// </summary>
        private eSequenceTimeUnits m_timeUnits;
        private float              m_timeUnitsMultiplier;
        private float              m_timelineFrameStep;
        private float              m_timelineTimestampWidth;
        /// <summary>
        /// HorizontalScrollValue divided by the full scrollable width, so it is 0 at the left edge;
        /// RenderIndicators starts its label value from it.
        /// </summary>
        private float              m_timelineStartKey;
        private int                m_timelineTimestampSubdivs;

        private bool m_readOnly;
        private bool m_isLayoutEmpty;
        
        /// <summary>
        /// Range pins are added to the header in SetupUI; the zoom pins are added to the zoom bar
        /// only by SetupZoomBar, with keys as fractions from 0 to 1.
        /// </summary>
        public readonly StartRangePin     PinRangeStart = new StartRangePin();
        public readonly EndRangePin       PinRangeEnd   = new EndRangePin();
        public readonly ZoomStartPin      PinZoomStart  = new ZoomStartPin();
        public readonly ZoomEndPin        PinZoomEnd    = new ZoomEndPin();
        
        /// <summary>
        /// Separate batch for the border lines drawn by RenderBorders.
        /// </summary>
        private PrimitiveBuilder<VertexFormatXYC> m_borderLines;

        public GUIMeasurement TimelineBgHeight => m_timelineBgHeight;

        /// <summary>
        /// Created in SetupUI during construction and placed inside TrackPanelContainer.
        /// </summary>
        public DopeSheetTrackPanel                  TrackPanel          { get; private set; }
        public ScrollPanel                          TrackPanelContainer { get; private set; }

        
        [CSS("font_size",
             "the font size of keys",
             eCSSMode.Value)]
        public int FontSize          { get; set; }
        
        [CSS("text_color", "the color to render key numbers with", eCSSMode.Value)]
        public Colour TextColor    { get; set; }
        
        [CSS("pin_text_color", "the color to render key numbers with on pins", eCSSMode.Value)]
        public Colour PinTextColor { get; set; }
        
        /// <summary>
        /// The constructor sets this before SetupUI runs, when m_headerArea and TrackPanelContainer
        /// are still null, so the header height is only applied later by SetupUI and
        /// UpdateHeaderHeight.
        /// </summary>
        [CSS("header_height", "height of column header", eCSSMode.Value)]
        public GUIMeasurement HeaderHeight
        {
            get => m_headerHeight;
            set
            {
                m_headerHeight = value;
                if (m_headerArea != null)
                {
                    m_headerArea.Height = HeaderHeight;
                }
                UpdateHeaderHeight();
            }
        }

        
        private bool                                m_allowMoveToExistingKey;
        private bool                                m_pushAdjacentKeys;

        /// <summary>
        /// The value is kept here so SetupUI can copy it into TrackPanel; after that each set is
        /// forwarded straight to TrackPanel.
        /// </summary>
        [CSS("allow_move_to_existing_key", "whether keys can be moved to the location of existing keys", eCSSMode.Value)]
        public bool AllowMoveToExistingKey
        {
            get => m_allowMoveToExistingKey;
            set
            {
                m_allowMoveToExistingKey = value;
                if (TrackPanel != null)
                {
                    TrackPanel.AllowMoveToExistingKey = value;
                }
            }
        }

        /// <summary>
        /// Stored and forwarded in the same way as AllowMoveToExistingKey.
        /// </summary>
        [CSS("push_adjacent_keys", "whether resizing should push other keys", eCSSMode.Value)]
        public bool PushAdjacentKeys
        {
            get
            {
                return m_pushAdjacentKeys;
            }
            set
            {
                m_pushAdjacentKeys = value;
                if (TrackPanel != null)
                {
                    TrackPanel.PushAdjacentKeys = value;
                }
            }
        }
        
        /// <summary>
        /// Used here for timeline tick lines and forwarded to TrackPanel for its own indicators.
        /// </summary>
        [CSS("tick_indicator_color", "sets the color of the indicator line", eCSSMode.Value)]
        public Colour TickIndicatorColor
        {
            get => m_tickIndicatorColor;
            set
            {
                m_tickIndicatorColor = value;
                if (TrackPanel != null)
                {
                    TrackPanel.TickIndicatorColor = value;
                }
            }
        }

        [CSS("track_bg_indicator_colour", "sets the colour of the track background indicators", eCSSMode.Value)]
        public Colour TrackBgIndicatorColour { get; set; }

        /// <summary>
        /// Reference key width from the style; setting it replaces the current KeyframeWidth, and
        /// UpdateZoomBar reads it as the starting width for zoom calculations.
        /// </summary>
        [CSS("key_width", "sets the width of keyframes", eCSSMode.Value)]
        public GUIMeasurement KeyframeWidthInitial
        {
            get => m_keyframeWidthInitial;
            set
            {
                if (m_keyframeWidthInitial == value)
                {
                    return;
                }
                m_keyframeWidthInitial = value;
                KeyframeWidth          = m_keyframeWidthInitial;
            }
        }
        
        private GUIMeasurement m_keyframeWidthInitial;
        
        private GUIMeasurement m_keyframeOffset;
        
        /// <summary>
        /// Pixel padding before the first key and after the last; KeyframeOffsetKey converts it
        /// into a number of keys.
        /// </summary>
        [CSS("key_offset", "sets the key offset in the dopesheet", eCSSMode.Value)]
        public GUIMeasurement KeyframeOffset
        {
            get => m_keyframeOffset;
            set
            {
                if (m_keyframeOffset == value)
                {
                    return;
                }
                m_keyframeOffset = value;
                UpdateKeyframeOffset();
            }
        }

        /// <summary>
        /// Padding in keys, found by dividing the offset pixels by the key width. An offset of 32
        /// px with a 16 px key gives 2; an 8 px offset gives 0.5, which is raised to 1. A zero key
        /// width gives infinity or NaN, which also becomes 1, so the result is never below 1.
        /// </summary>
        public float KeyframeOffsetKey
        {
            get
            {
                float dpiScale = DPIPixelToScreenConversion;
                float key = GUILayout.CalculateValue(dpiScale, KeyframeOffset) / GUILayout.CalculateValue(dpiScale, KeyframeWidth);

                if (float.IsInfinity(key) || float.IsNaN(key))
                {
                    key = 1;
                }
                return Math.Max(1.0f, key);
            }
        }

        /// <summary>
        /// Multiplier applied to timeline subdiv spacing when calculating how many frame subdivs can be placed
        /// between second values
        /// </summary>
        [CSS("timeline_subdiv_padding_multiplier", "multiplier applied to timeline subdiv spacing when calculating how many frame subdivs can be placed between second values", eCSSMode.Value)]
        public int TimestampSubdivPaddingMultiplier { get; set; }
        
        private float m_playbackSpeed;
        
        /// <summary>
        /// Current, possibly zoomed, key width; UpdateZoomBar writes it. A change pushes the width
        /// to TrackPanel, resizes the header and repositions every pin, and KeyframeOffsetKey also
        /// changes with it.
        /// </summary>
        public GUIMeasurement KeyframeWidth
        {
            get => m_keyframeWidth;
            set
            {
                if (m_keyframeWidth == value)
                {
                    return;
                }
                m_keyframeWidth = value;

                if (TrackPanel != null)
                {
                    TrackPanel.KeyframeWidth = value;
                }

                if (m_headerArea != null)
                {
                    // Header spans the keys plus padding at both ends. Length 100, offset 1 key
                    // and width 16 give 102 × 16 = 1632 pixels.
                    m_headerArea.Width = GUIMeasurement.DpiPixels((Length + (KeyframeOffsetKey * 2)) * KeyframeWidth.ToPixels(this));
                    if (m_headerArea.parent != null)
                    {
                        m_headerArea.parent.EarlyUpdateChildGadget(m_headerArea, true, true);
                    }
                }

                foreach (var pin in m_timelinePins)
                {
                    UpdatePin(pin);
                }
                
                UpdateKeyframeOffset();
            }
        }

        /// <summary>
        /// TrackPanel must already exist because it is used without a null check; the constructor
        /// creates it. Range pins are pulled inside the new length before widths and pins are
        /// recomputed.
        /// </summary>
        [CSS("length", "the length of the dope sheet in keys", eCSSMode.Value)]
        public float Length
        {
            get => m_length;
            set
            {
                if (m_length == value)
                {
                    return;
                }
                float oldLength = m_length;
                m_length        = value;
                TrackPanel.Length = value;
                
                UpdateKeyframeOffset();

                UpdateRangePinsWithinLength(oldLength, m_length);
                if (m_length <= 0)
                {
                    // A zero or negative length passes null to ResizeWidth, which removes the
                    // minimum widths instead of setting one.
                    ResizeWidth(null);
                }
                else
                {
                    // Min width is the keys plus exactly two key widths. Length 50 at 16 px gives
                    // 52 × 16 = 832 native pixels.
                    ResizeWidth(new GUIMeasurement( (KeyframeWidth.ToPixels(this) * m_length) + (KeyframeWidth.ToPixels(this) * 2.0f), eGUIMeasurementMode.NativePixels));
                }

                foreach (var pin in m_timelinePins)
                {
                    UpdatePin(pin);
                }
                
                UpdateTimeline();
                UpdateZoomBar();
            }
        }

        /// <summary>
        /// Reapplies the current length to TrackPanel, widths, pins, timeline and zoom bar in the
        /// same order as the Length setter. It skips the change check and the range-pin clamping.
        /// </summary>
        public void RefeshUI()
        {
            TrackPanel.Length = m_length;
            UpdateKeyframeOffset();
            if (m_length <= 0)
            {
                ResizeWidth(null);
            }
            else
            {
                ResizeWidth(GUIMeasurement.NativePixels((KeyframeWidth.ToPixels(this) * m_length) + (KeyframeWidth.ToPixels(this) * 2.0f)));
            }

            foreach (var pin in m_timelinePins)
            {
                UpdatePin(pin);
            }

            UpdateTimeline();
            UpdateZoomBar();
        }
        
        /// <summary>
        /// Only stored here; nothing in this class reads it.
        /// </summary>
        public float PlaybackSpeed
        {
            get => m_playbackSpeed;
            set
            {
                if (m_playbackSpeed == value)
                {
                    return;
                }
                m_playbackSpeed = value;
            }
        }
        
        [CSS("border_thickness", "Thickness of the outer border for this panel", eCSSMode.Value)]
        public GUIMeasurement BorderThickness
        {
            get => m_borderThickness;
            set
            {
                m_borderThickness = value;
            }
        }

        [CSS("border_colour", "Colour of the outer border for this panel", eCSSMode.Value)]
        public Colour          BorderColour
        {
            get => m_borderColour;
            set
            {
                m_borderColour = value;
            }
        }

        /// <summary>
        /// A null value puts the range pins back at 0 and Length. Every set refreshes all pins and
        /// raises PropertyChanged with the name VisibleRange through CallerMemberName.
        /// </summary>
        public point VisibleRange
        {
            get => m_visibleRange;
            set
                {
                m_visibleRange = value;
                if (ShowVisibleRange)
                {
                    // Keeps the range pin handlers from rebuilding VisibleRange while the two pins
                    // are moved one after the other.
                    m_ignoreRangeChanged = true;
                    if (value != null)
                    {
                        PinRangeStart.Key = value.x;
                        PinRangeEnd.Key   = value.y;
                    }
                    else
                    {
                        PinRangeStart.Key = 0;
                        PinRangeEnd.Key   = Length;
                    }    
                    m_ignoreRangeChanged = false;                     
                }
                
                foreach (var pin in m_timelinePins)
                {
                    UpdatePin(pin);
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Turning this off takes the range pins out of the pin list and their PinPropertyChanged
        /// handler. Turning it on runs AddPin again, which inserts them into the header and
        /// subscribes their handlers once more.
        /// </summary>
        [CSS("show_visible_range", "True to show the range pins, otherwise false", eCSSMode.Value)]
        public bool    ShowVisibleRange
        {
            get => m_showVisibleRange;
            set
            {
                if (m_showVisibleRange == value)
                {
                    return;
                }
                m_showVisibleRange = value;
                if (value == false)
                {
                    RemovePin(PinRangeStart);
                    RemovePin(PinRangeEnd);
                }
                else
                {
                    AddPin(PinRangeStart);
                    AddPin(PinRangeEnd);
                }
            }
        }
        
        /// <summary>
        /// Read by IsLayoutEmpty when it changes; setting a new value here only requests a render
        /// and leaves StyleName as it is.
        /// </summary>
        private string m_emptyStyle;
        
        [CSS("empty_style", "Style to apply when the sequence is empty (no tracks)", eCSSMode.Value)]
        public string EmptyStyle
        {
            get => m_emptyStyle;
            set
            {
                if (m_emptyStyle == value)
                {
                    return;
                }
                m_emptyStyle   = value;
                RequireRender = true;
            }
        }
        
        private string m_normalStyle;
        
        [CSS("normal_style", "Style to apply when the sequence is not empty (has tracks)", eCSSMode.Value)]
        public string NormalStyle
        {
            get => m_normalStyle;
            set
            {
                if (m_normalStyle == value)
                {
                    return;
                }
                m_normalStyle = value;
                RequireRender = true;
            }
        }
        
        [CSS("timeline_bg_colour", "Timeline background colour", eCSSMode.Value)]
        public Colour TimelineBgColour
        {
            get => m_timelineBgColour;
            set
            {
                if (m_timelineBgColour == value)
                {
                    return;
                }
                m_timelineBgColour = value;
                RequireRender = true;
            }
        }
        
        [CSS("timeline_seek_bg_colour", "Timeline seek bar background colour", eCSSMode.Value)]
        public Colour TimelineSeekBgColour
        {
            get => m_timelineSeekBarColour;
            set
            {
                if (m_timelineSeekBarColour == value)
                {
                    return;
                }
                m_timelineSeekBarColour = value;
                RequireRender = true;
            }
        }
        
        [CSS("panel_bg_colour", "panel background colour", eCSSMode.Value)]
        public Colour PanelBGColour { get; set; }
        
        /// <summary>
        /// Setting a new value re-runs UpdateZoomBar.
        /// </summary>
        private int m_trackKeyPadding;
        [CSS("tracks_key_padding", "Track key padding", eCSSMode.Value)]
        public int TrackKeyPadding
        {
            get => m_trackKeyPadding;
            set
            {
                if (m_trackKeyPadding == value)
                {
                    return;
                }
                m_trackKeyPadding = value;
                UpdateZoomBar();
            }
        }

        [CSS("min_drag_distance", "The minimum distance required for a user to drag in order to go into box selection mode", eCSSMode.Value)]
        public int    MinDragDistance     { get; set; }

        [CSS("drag_box_colour", "The colour used for the drag box", eCSSMode.Value)]
        public Colour DragSelectBoxColour { get; set; }

        /// <summary>
        /// UpdateZoomBar caps the zoomed key width at this value, and ZoomBarEnabled compares it
        /// with the container width.
        /// </summary>
        [CSS("max_key_width", "The minimum range between subdivisions in the timeline", eCSSMode.Value)]
        public GUIMeasurement KeyWidthMax { get; set; }

        [CSS("playback_region_overlay_colour", "The overlay colour used when drawing the playback region overlay", eCSSMode.Value)]
        public Colour PlaybackRegionOverlayColour { get; set; }
        
        /// <summary>
        /// Left press sets StartedDragging; once the mouse has moved MinDragDistance it becomes
        /// IsDragging. A right press sets IsPanning instead. All three are cleared on mouse up.
        /// </summary>
        public bool IsDragging { get; private set; }
        public bool StartedDragging { get; private set; }
        public bool IsPanning { get; private set; }
        
        /// <summary>
        /// Mirrors of the track panel selection, kept by the Tracks_ handlers; both stay null until
        /// the first selection event.
        /// </summary>
        public   List<DopeSheetKey>    SelectedKeys   { get; private set; }
        public   List<IDopeSheetModel> SelectedTracks { get; private set; }

        /// <summary>
        /// Setting either unit value recomputes the tick spacing straight away.
        /// </summary>
        public eSequenceTimeUnits TimeUnits
        {
            get => m_timeUnits;
            set
            {
                m_timeUnits = value;
                UpdateTimeline();
            }
        }

        /// <summary>
        /// Number of keys per second: RenderIndicators divides a key by it to get seconds, and
        /// UpdateTimeline uses it for whole-second steps and subdivisions.
        /// </summary>
        public float TimelineFPSMultiplier
        {
            get => m_timeUnitsMultiplier;
            set
            {
                m_timeUnitsMultiplier = value;
                UpdateTimeline();
            }
        }

        /// <summary>
        /// Builds a new read-only wrapper on each call; it reads the live list, so later adds and
        /// removes show through it.
        /// </summary>
        public IReadOnlyCollection<DopeSheetTimelinePin> Pins => new ReadOnlyCollection<DopeSheetTimelinePin>(m_timelinePins);

        public bool ReadOnly
        {
            get => m_readOnly;
            set
            {
                if (value == m_readOnly)
                {
                    return;
                }
                m_readOnly = value;
                if (TrackPanel != null)
                {
                    TrackPanel.ReadOnly = value;
                }
            }
        }

        /// <summary>
        /// Switching the empty state swaps the panel and zoom bar styles, hides the zoom bar and
        /// zoom pins, and stops this panel handling mouse input while it is empty.
        /// </summary>
        public bool IsLayoutEmpty
        {
            get => m_isLayoutEmpty;
            set
            {
                if (value == m_isLayoutEmpty)
                {
                    return;
                }
                m_isLayoutEmpty = value;
                StyleName = m_isLayoutEmpty ? EmptyStyle : NormalStyle;
                if (m_zoomBarBg != null)
                {
                    m_zoomBarBg.StyleName = m_isLayoutEmpty ? "dope_sheet_zoom_bar_bg_disabled" : "dope_sheet_zoom_bar_bg";
                }
                if (m_zoomBar != null)
                {
                    m_zoomBar.AllowRender = !m_isLayoutEmpty;
                }
                if (PinZoomStart != null)
                {
                    PinZoomStart.AllowRender = !m_isLayoutEmpty;
                }
                if (PinZoomEnd != null)
                {
                    PinZoomEnd.AllowRender = !m_isLayoutEmpty;
                }
                RequireRender = true;
                HandleMouseEvents = !m_isLayoutEmpty;
            }
        }

        /// <summary>
        /// The zoom bar background passed to SetupZoomBar; null until then.
        /// </summary>
        public GUIBase ZoomBar => m_zoomBarBg;

        /// <summary>
        /// Abs points hold screen coordinates from WindowManager; Rel points hold the same
        /// positions in this panel's layout space. The drag box is drawn from Rel, while key
        /// selection uses Rel x plus scroll and Abs y.
        /// </summary>
        private point m_mouseDragStartAbs = new point(0.0f, 0.0f);
        private point m_mouseDragEndAbs   = new point(0.0f, 0.0f);
        
        private point m_mouseDragStartRel = new point(0.0f, 0.0f);
        private point m_mouseDragEndRel   = new point(0.0f, 0.0f);

        /// <summary>
        /// OnHeaderMouseDown passes the clamped key and whether clamping changed it;
        /// OnZoomRangeUpdated passes the start and end fractions of the zoom window.
        /// </summary>
        public WeakEventStruct<DopeSheetPinAdded>            OnPinAdded            = new WeakEventStruct<DopeSheetPinAdded>();
        public WeakEventStruct<DopeSheetPinRemoved>          OnPinRemoved          = new WeakEventStruct<DopeSheetPinRemoved>();
        public WeakEventStruct<DopeSheetHeaderClicked>       OnHeaderMouseDown     = new WeakEventStruct<DopeSheetHeaderClicked>();
        public WeakEventStruct<DopeSheetZoomRangeUpdated>    OnZoomRangeUpdated    = new WeakEventStruct<DopeSheetZoomRangeUpdated>();
        public WeakEventStruct<DopeSheetScrollWidthUpdated>  OnScrollWidthUpdated  = new WeakEventStruct<DopeSheetScrollWidthUpdated>();
        
        /// <summary>
        /// KeyframeWidth and HeaderHeight are set before SetupUI, so their forwarding to children
        /// is skipped here and SetupUI copies the values instead.
        /// </summary>
        public DopeSheetPanel(DopeSheet _dopesheet)
        {
            m_dopeSheet = _dopesheet;
            
            Left   = GUIMeasurement.NativePixels(0);
            Top    = GUIMeasurement.NativePixels(0);
            Right  = GUIMeasurement.NativePixels(0);
            Bottom = GUIMeasurement.NativePixels(0);

            KeyframeWidth = GUIMeasurement.DpiPixels(16);
            HeaderHeight  = GUIMeasurement.DpiPixels(48);

            FontSize = 7;

            m_prims = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 256, "Dope sheet keyframe column");
            // The font is fetched once with the FontSize of 7 set just above; later FontSize
            // assignments do not fetch it again.
            m_font  = FontManager.GetFont(IDE.DefaultFont, FontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA,
                                                IDE.DefaultFontStyleName);

            m_timelineBgColour      = (Colour)"#FF303031";
            m_timelineSeekBarColour = (Colour)"#FF3D3D3E";
            m_timelineBgHeight      = GUIMeasurement.DpiPixels(33);
            m_timelineIndicatorHeight  = GUIMeasurement.DpiPixels(10);
            m_timelineIndicatorYOffset = GUIMeasurement.DpiPixels(12);
            
            m_borderLines = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 8,
                                                                  "DopeSheetPanel::BorderLines");

            MinDragDistance     = 10;
            DragSelectBoxColour = new Colour(0, 0.5f, 1, 0.5f);
            TimestampSubdivPaddingMultiplier = 3;
            
            SetupUI();
            SetupEvents();
            
            OnMouseUp.DoEveryTime(DopeSheetPanel_MouseUp);
            OnMouseDown.DoEveryTime(DopeSheetPanel_MouseDown);
            OnMouseMove.DoEveryTime(DopeSheetPanel_MouseMove);
            OnMouseWheel.DoEveryTime(DopeSheetPanel_MouseWheel);

            StyleName = "dope_sheet_panel";
            // Two layout handlers are registered: LayoutUpdated refreshes the zoom bar and header,
            // and the second lambda below recomputes tick spacing.
            OnLayoutUpdate.DoEveryTime(LayoutUpdated);
            OnPostRender.DoEveryTime(RenderAll);
            OnScroll.DoEveryTime(OnTrackScroll);
            
            OnResize.DoEveryTime((GUIMeasurement[] _widths, GUIMeasurement _oldWidth, GUIMeasurement _newWidth) =>
            {
                UpdateTimeline();
            });

            OnLayoutUpdate.DoEveryTime((bool _updated, rect _contentArea, rect _clipArea) =>
            {
                UpdateTimeline();
            });
            
            m_ignoreScrollEvent = false;
            
            // A dragged gadget is only accepted when the panel is editable and at least one gadget
            // is being dragged.
            OnWillAcceptDragGadget.DoEveryTime((List<GUIBase> _gadgets, float _mx, float _my) =>
            {
                return !ReadOnly && _gadgets.Count > 0;
            });
        }

        /// <summary>
        /// Builds the children: a header at the top spanning the full width, and a container with
        /// no scroll flags and no mouse handling, so scrolling and mouse input stay with this
        /// panel. UpdateHeaderHeight moves the container's Top later.
        /// </summary>
        private void SetupUI()
        {
            m_headerArea = new GUIBase();
            m_headerArea.Left = GUIMeasurement.NativePixels(0); 
            m_headerArea.Top = GUIMeasurement.NativePixels(0);
            m_headerArea.Width = GUIMeasurement.Percentage(100.0f);
            m_headerArea.Height = HeaderHeight;

            m_headerArea.OnMouseDown.DoEveryTime(HeaderArea_OnMouseDown);

            TrackPanel                 = new DopeSheetTrackPanel();
            TrackPanel.ReadOnly        = ReadOnly;
            TrackPanel.DopeSheetPanel  = this;

            TrackPanelContainer = new ScrollPanel();
            TrackPanelContainer.Left = GUIMeasurement.NativePixels(0);
            TrackPanelContainer.Top  = GUIMeasurement.NativePixels(0);
            TrackPanelContainer.ScrollPanelFlags = eScrollPanelFlags.NONE;
            TrackPanelContainer.HandleMouseEvents = false;
            TrackPanelContainer.AddChildGadget(TrackPanel);
            
            AddChildGadget(m_headerArea);
            AddChildGadget(TrackPanelContainer);
            
            // Range pins get their visible-range handlers in addition to the PinPropertyChanged
            // handler that AddPin attaches.
            AddPin(PinRangeStart);
            PinRangeStart.PropertyChanged.DoEveryTime(StartRange_PropertyChanged);
            
            AddPin(PinRangeEnd);
            PinRangeEnd.PropertyChanged.DoEveryTime(EndRange_PropertyChanged);

            // Pushes any values stored before TrackPanel existed down to it.
            TrackPanel.TickIndicatorColor = TickIndicatorColor;
            TrackPanel.KeyframeWidth = KeyframeWidth;
            TrackPanel.AllowMoveToExistingKey = AllowMoveToExistingKey;
            TrackPanel.PushAdjacentKeys = PushAdjacentKeys;
        }

        /// <summary>
        /// Must be called once with the zoom bar background after construction. Until then
        /// UpdateZoomBar and ZoomBarEnabled return early because m_zoomBar is null.
        /// </summary>
        public void SetupZoomBar(GUIBase _parentBar)
        {
            m_zoomBarBg                 = _parentBar;
            m_zoomBarBg.HandleMouseEvents = true;
            m_zoomBarBg.OnMouseDown.DoEveryTime(OnZoomBarBgMouseDown);
            m_zoomBarBg.OnMouseUp.DoEveryTime(OnZoomBarBgMouseUp);
            m_zoomBarBg.OnMouseMove.DoEveryTime(OnZoomBarBgMouseMoved);
            m_zoomBarBg.OnPostRender.DoEveryTime(OnZoomBarBgRender);

            m_zoomBar = new DopesheetZoomBar();
            m_zoomBar.BarDragged.DoEveryTime(OnZoomBarDragged);
            m_zoomBar.OnMouseLeftDoubleClick.DoEveryTime(OnZoomBarDoubleClicked);

            m_zoomBarBg.AddChildGadget(m_zoomBar);

            // A pin Length equal to the bar's content width maps keys 0 to 1 across the bar; start
            // at 0 and end at 1 shows the whole sheet.
            PinZoomStart.Length = m_zoomBarBg.RelativeContentRect.w;
            PinZoomStart.Min    = 0.0f;
            PinZoomStart.Max    = 1.0f;
            PinZoomStart.Key    = 0.0f;
            // The handler is attached after Key is set, so this first assignment does not trigger
            // UpdateZoomBar.
            PinZoomStart.PropertyChanged.DoEveryTime(ZoomPin_PropertyChanged);
            AddZoomPin(PinZoomStart);

            PinZoomEnd.Length = m_zoomBarBg.RelativeContentRect.w;
            PinZoomEnd.Min    = 0.0f;
            PinZoomEnd.Max    = 1.0f;
            PinZoomEnd.Key    = 1.0f;
            PinZoomEnd.PropertyChanged.DoEveryTime(ZoomPin_PropertyChanged);
            AddZoomPin(PinZoomEnd);

            UpdateZoomBar();
            UpdateHeaderHeight();
        }
        
        #region KeyframeOffset
        /// <summary>
        /// Pushes the padding, counted in keys, to TrackPanel; it is re-run whenever the width,
        /// offset or length changes.
        /// </summary>
        private void UpdateKeyframeOffset()
        {
            if (TrackPanel != null)
            {
                TrackPanel.KeyframeOffset = KeyframeOffsetKey;
            }
        }
        #endregion

        #region ZoomBar
        /// <summary>
        /// Zooming is only possible when the whole sheet would not fit at the maximum key width.
        /// With length 100 and 1 key of padding, 102 keys at 20 px need 2040 px; a 1500 px
        /// container enables zooming, a 2500 px one does not.
        /// </summary>
        private bool ZoomBarEnabled()
        {
            if (m_zoomBar == null || PinZoomStart == null || PinZoomEnd == null)
            {
                return false;
            }

            float totalLength = Length + (KeyframeOffsetKey * 2.0f);
            float containerWidth = RelativeContentRect.w;
            float minDisplayRange = GUILayout.CalculateValue(DPIPixelToScreenConversion, KeyWidthMax) * totalLength;
            if (minDisplayRange < containerWidth)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Turns the zoom window into a key width and a scroll position. Key assignments here can
        /// re-enter through ZoomPin_PropertyChanged, and m_ignoreZoomChanged limits that to one
        /// nested pass.
        /// </summary>
        internal void UpdateZoomBar()
        {
            if (m_zoomBar == null || PinZoomStart == null || PinZoomEnd == null)
            {
                return;
            }
            bool enabled = ZoomBarEnabled();
            if (!enabled)
            {
                // When the sheet fits, the window is forced to cover everything.
                PinZoomStart.Key   = 0.0f;
                PinZoomEnd.Key     = 1.0f;
            }
            float dpiScale = DPIPixelToScreenConversion;

            // The start pin may not come closer to the end pin than a small epsilon plus twice the
            // end pin's width as a fraction of the bar; the end pin's minimum is set the same way
            // below.
            float maxMax = PinZoomEnd.Key - 0.0001f;
            if (PinZoomEnd.Length != 0)
            {
                maxMax            -= GUILayout.CalculateValue(dpiScale, ((GUIStyle)PinZoomEnd).Width) / PinZoomEnd.Length * 2.0f;
            }
            PinZoomStart.Max  = maxMax;

            float minMin = PinZoomStart.Key + 0.0001f;
            if (PinZoomStart.Length != 0)
            {
                minMin            += GUILayout.CalculateValue(dpiScale, ((GUIStyle)PinZoomStart).Width) / PinZoomStart.Length * 2.0f;
            }
            PinZoomEnd.Min      = minMin;

            float length    = Length + KeyframeOffsetKey * 2.0f;
            // ratio is the inverse of the window size; a window from 0.2 to 0.7 gives 2.
            float ratio     = 1.0f / (PinZoomEnd.Key - PinZoomStart.Key);
            
            float initialWidth  = GUILayout.CalculateValue(dpiScale, KeyframeWidthInitial);
            float containerWidth = RelativeContentRect.w;
            
            // Initial ratio: What portion of the scroll container is covered when KeyframeWidthInitial is applied
            float initialRatio = containerWidth / (initialWidth * length);
            // If the current width is too small (the dopesheet is displaying too many frames at once)
            // Check to see if we can get a wider range
            float maxWidth =  GUILayout.CalculateValue(dpiScale, KeyWidthMax);
            
            // Result KeyframeWidth to achieve this ratio
            float resultWidth = initialWidth * initialRatio * ratio;
            // Check: zoom bar is not expanded to full?  
            if (resultWidth > maxWidth && enabled)
            {
                // Adjust the width of the zoom bar to apply more range
                float addToStart = ((resultWidth - maxWidth) / length) * 0.5f;
                
                // This is the ratio to achieve a minimum smooth transition between keystamps
                float minRatio = containerWidth / (maxWidth * length);
                
                // If widening would push the start below its minimum, the start is pinned there
                // and the end is placed minRatio after it. The next branch does the same against
                // the end's maximum, and otherwise both sides grow by addToStart.
                if (PinZoomStart.Key - addToStart < PinZoomStart.Min)
                {
                    PinZoomStart.Key = PinZoomStart.Min;
                    PinZoomEnd.Key  = PinZoomStart.Key + minRatio;
                }
                else if (PinZoomEnd.Key + addToStart > PinZoomEnd.Max)
                {
                    PinZoomEnd.Key   = PinZoomEnd.Max;
                    PinZoomStart.Key = PinZoomEnd.Key - minRatio;
                }
                else
                {
                    PinZoomStart.Key -= addToStart;
                    PinZoomEnd.Key += addToStart;
                }
                resultWidth = maxWidth;
            }
            // Setting the width here cascades into TrackPanel, the header width, every pin and the
            // key offset.
            KeyframeWidth     = new GUIMeasurement(resultWidth, eGUIMeasurementMode.NativePixels);
            
            float relLeft       = GUILayout.CalculateValue(dpiScale, PinZoomStart.Left);
            float handleWidth   = GUILayout.CalculateValue(dpiScale, PinZoomStart.Width);
            float pinEndWidth   = GUILayout.CalculateValue(dpiScale, PinZoomEnd.Width);

            // Subtract the width of the handle to determine how far to the right it can be placed
            float containerMax = GUILayout.CalculateValue(dpiScale, PinZoomEnd.Left) - relLeft;
            
            // The draggable bar runs from the middle of the start handle to the left edge of the
            // end handle.
            m_zoomBar.Left      = new GUIMeasurement(relLeft + handleWidth * 0.5f, eGUIMeasurementMode.NativePixels);
            m_zoomBar.Width     = new GUIMeasurement(containerMax, eGUIMeasurementMode.NativePixels);
            
            if (m_zoomBar.parent != null)
            {
                m_zoomBar.parent.EarlyUpdateChildGadget(m_zoomBar, true, true);
            }
            
            // This is the amount that the Dopesheet can horizontally scroll
            float width     = length * resultWidth;
            // Suppresses OnTrackScroll so this scroll does not move the zoom pins again. For
            // example, a 2000 px sheet with the window starting at 0.25 scrolls to 500 px.
            m_ignoreScrollEvent = true;

            Scroll(eGUIDirection.Horizontal, width * PinZoomStart.Key);
            m_ignoreScrollEvent = false;
            
            // Update the dopesheet and track panels
            if (m_headerArea.parent != null)
            {
                m_headerArea.parent.EarlyUpdateChildGadget(m_headerArea, true, true);
            }
            foreach (var zoomPin in m_zoomPins)
            {
                zoomPin.Length = RelativeContentRect.w;
                if (zoomPin.parent != null)
                {
                    zoomPin.parent.EarlyUpdateChildGadget(zoomPin, true, true);
                }
                zoomPin.RequireRender = true;
            }
            OnZoomRangeUpdated.Throw(PinZoomStart.Key, PinZoomEnd.Key);
        }
        #endregion
        #region ZoomBarEvents
        /// <summary>
        /// Only a left press starts a zoom bar drag; it jumps the window toward the click straight
        /// away.
        /// </summary>
        private void OnZoomBarBgMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & eMouseButtons.Left) == 0)
            {
                return;
            }
            m_zoomBarBgIsDragging = true;
            ZoomBarMoveToMouse(_mousex);
        }
        /// <summary>
        /// Any button release ends the background drag.
        /// </summary>
        private void OnZoomBarBgMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_zoomBarBgIsDragging = false;
        }
        
        /// <summary>
        /// Moves follow the mouse only while the left button is held and the drag began on the
        /// background.
        /// </summary>
        private void OnZoomBarBgMouseMoved(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & eMouseButtons.Left) == 0)
            {
                return;
            }
            if (m_zoomBarBgIsDragging)
            {
                ZoomBarMoveToMouse(_mousex);
            }
        }

        /// <summary>
        /// The mouse x as a fraction of the bar; clicks inside the window do nothing. With a window
        /// of 0.2 to 0.4, a click at 0.7 shifts it by 0.3 to 0.5 to 0.7, within the ScrollTracksBy
        /// limits.
        /// </summary>
        private void ZoomBarMoveToMouse(float _mousex)
        {
            float ratio = _mousex / PinZoomStart.Length;
            
            if (ratio > PinZoomEnd.Key)
            {
                ScrollTracksBy(ratio - PinZoomEnd.Key);
            }
            else if (ratio < PinZoomStart.Key)
            {
                ScrollTracksBy(ratio - PinZoomStart.Key);
            }
        }

        /// <summary>
        /// Resets the window to the whole sheet; the pins' property change then runs UpdateZoomBar.
        /// </summary>
        private void OnZoomBarDoubleClicked(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            PinZoomStart.Key = 0.0f;
            PinZoomEnd.Key = 1.0f;
        }
        
        /// <summary>
        /// Zoom pins take this panel's content width as their length before the zoom bar and header
        /// are recomputed.
        /// </summary>
        private void LayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
        {
            foreach (var zoomPin in m_zoomPins)
            {
                zoomPin.Length = _contentArea.w;
            }

            UpdateZoomBar();
            UpdateHeaderHeight();
        }
        
        /// <summary>
        /// Draws a mark on the zoom bar for each timeline pin at x = 2 + key / Length × (width −
        /// 3). Key 50 of 100 on a 203 px bar gives x = 102.
        /// </summary>
        private void OnZoomBarBgRender(TimeSpan _deltatime, rect _contentarea)
        {
            if (IsLayoutEmpty)
            {
                return;
            }
            float zoomBarHeight = GUILayout.CalculateValue(DPIPixelToScreenConversion, m_zoomBar?.Height);
            
            float top   = (_contentarea.h - zoomBarHeight) * 0.5f;

            foreach (var pin in m_timelinePins)
            {
                float leftAlign = 2 + (pin.Key / Length) * (_contentarea.w - 3);
            
                Scene.DrawLine(leftAlign, top, leftAlign, top + zoomBarHeight, 1, pin.LineColor);
            }
        }

        #endregion
        
        #region HeaderHeight
        /// <summary>
        /// Places the track container at the header height minus the zoom bar height, for example
        /// 48 − 16 = 32. It does nothing until SetupUI has created the container.
        /// </summary>
        private void UpdateHeaderHeight()
        {
            if (TrackPanelContainer != null)
            {
                float dpiScale = DPIPixelToScreenConversion;
                float headerHeight = GUILayout.CalculateValue(dpiScale, HeaderHeight);
                float zoomBarHeight = GUILayout.CalculateValue(dpiScale, m_zoomBarBg?.Height);
                TrackPanelContainer.Top = new GUIMeasurement(headerHeight - zoomBarHeight, eGUIMeasurementMode.NativePixels);        
            }
        }
        #endregion
        
        #region selection
        /// <summary>
        /// Writes into the point objects passed by ref; callers pass the field pairs for either the
        /// start or the end of a drag.
        /// </summary>
        private void SelectionUpdateMouseDragPositions(float _mousex, float _mousey, ref point _relative, ref point _absolute)
        {
            _absolute.x = _mousex;
            _absolute.y = _mousey;

            float relx,
                  rely;

            Layout.ConvertScreenPositionToRelative(_mousex, _mousey, out relx, out rely);
            _relative.x = relx;
            _relative.y = rely;
        }

        private void SelectionResetMouseDragPositions()
        {
            m_mouseDragEndRel.x = m_mouseDragEndRel.y = 0.0f;
            m_mouseDragEndAbs.x = m_mouseDragEndAbs.y = 0.0f;

            m_mouseDragStartRel.x = m_mouseDragStartRel.y = 0.0f;
            m_mouseDragStartAbs.x = m_mouseDragStartAbs.y = 0.0f;
        }

        /// <summary>
        /// Start and end both begin at the click point. If left and right are both held, left wins
        /// and a box-select drag starts.
        /// </summary>
        public void SelectionOnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            SelectionResetMouseDragPositions();

            SelectionUpdateMouseDragPositions(_mousex, _mousey, ref m_mouseDragStartRel, ref m_mouseDragStartAbs);
            SelectionUpdateMouseDragPositions(_mousex, _mousey, ref m_mouseDragEndRel, ref m_mouseDragEndAbs);

            // If we've clicked with the left mouse button, we want to handle
            // dragging to select keyframes
            if (_buttons.HasFlag(eMouseButtons.Left))
            {
                StartedDragging = true;
            }
            else if (_buttons.HasFlag(eMouseButtons.Right))
            {
                IsPanning = true;
            }
        }

        /// <summary>
        /// A click that never became a drag still clears the key selection, and the track selection
        /// too when _deselectTracks is set. While panning, both selections are left alone.
        /// </summary>
        public void SelectionOnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons, bool _deselectTracks)
        {
            // Reset everything

            if (!IsPanning)
            {
                TrackPanel.DeselectAllKeys();
                if (_deselectTracks)
                {
                    TrackPanel.DeselectAllTracks();
                }
            }

            if (IsDragging)
            {
                // We need to ensure the drag bounds are independent of a start and end point, so we can
                // drag in any direction
                float start = (m_mouseDragStartRel.x + HorizontalScrollValue);
                // Pixel x to key: (relative x + scroll) / key width − padding keys. Relative x
                // 200, scroll 100, width 16 and offset 1 give 17.75.
                start = start / KeyframeWidth.ToPixels(this) - KeyframeOffsetKey;
                float end = (m_mouseDragEndRel.x + HorizontalScrollValue);
                end = end / KeyframeWidth.ToPixels(this) - KeyframeOffsetKey;
                float minX    = Math.Min(start, end);
                float maxX    = Math.Max(start, end);

                // Vertical bounds use screen y, while horizontal bounds are in keys.
                float minY    = Math.Min(m_mouseDragStartAbs.y, m_mouseDragEndAbs.y);
                float maxY    = Math.Max(m_mouseDragStartAbs.y, m_mouseDragEndAbs.y);

                TrackPanel.SelectKeysInBounds(true, minX, maxX, minY, maxY);
            }

            // All drag state is cleared whatever path was taken, and a render is requested so the
            // box disappears.
            SelectionResetMouseDragPositions();
            IsDragging = false;
            StartedDragging = false;
            IsPanning = false;

            RequireRender = true;
        }

        public void SelectionOnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (IsPanning)
            {
                // Deltas are measured from the end point stored on the previous move, so each move
                // pans only by its own step.
                float mouseDeltaX = _mousex - m_mouseDragEndAbs.x;
                float mouseDeltaY = _mousey - m_mouseDragEndAbs.y;

                if (mouseDeltaX != 0)
                {
                    float dpiscale = DPIPixelToScreenConversion;
                    float keyWidth = GUILayout.CalculateValue(dpiscale, KeyframeWidth);

                    // Pixels to a fraction of the sheet, negated so the content follows the mouse.
                    // 32 px at 16 px per key over 100 keys gives 0.02.
                    float delta        = (mouseDeltaX / keyWidth) / Length;
                    ScrollTracksBy(-delta);
                }

                if (mouseDeltaY != 0)
                {
                    // The hierarchy scroll is clamped between the top of its scroll area and the
                    // bottom minus one page.
                    float newScroll =
                        MathHelper.Clamp(m_dopeSheet.Hierarchy.VerticalScrollValue - mouseDeltaY,
                                         m_dopeSheet.Hierarchy.TotalScrollAreaRect.top,
                                         m_dopeSheet.Hierarchy.TotalScrollAreaRect.bottom -
                                         m_dopeSheet.Hierarchy.VerticalPageSize);
                    m_dopeSheet.Hierarchy.Scroll(eGUIDirection.Vertical, newScroll);
                }
            }

            SelectionUpdateMouseDragPositions(_mousex, _mousey, ref m_mouseDragEndRel, ref m_mouseDragEndAbs);

            // While box dragging, every move re-renders the box. A pending drag becomes a real one
            // once the distance from the press point reaches MinDragDistance.
            if (IsDragging)
            {
                RequireRender = true;
            }
            else if (StartedDragging && m_mouseDragStartAbs != null && m_mouseDragStartAbs.Distance(_mousex, _mousey) >= MinDragDistance)
            {
                IsDragging = true;
                StartedDragging = false;
            }
        }

        /// <summary>
        /// These handlers ignore the coordinates they are given and read the global mouse position,
        /// so the Abs points are always in screen space.
        /// </summary>
        internal void DopeSheetPanel_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            SelectionOnMouseDown(WindowManager.MouseX, WindowManager.MouseY, _buttons);
        }

        internal void DopeSheetPanel_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            SelectionOnMouseUp(WindowManager.MouseX, WindowManager.MouseY, _buttons, true);
        }

        internal void DopeSheetPanel_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            SelectionOnMouseMove(WindowManager.MouseX, WindowManager.MouseY, _buttons);
        }

        internal bool DopeSheetPanel_MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            // Holding the zoom hotkey zooms around the key under the mouse, clamped to 0 to
            // Length, by a hundredth of the wheel delta. The laptop hotkey instead shifts the
            // window by that amount. Without either hotkey the method returns false.
            if (Hotkey.IsPressed("Pan Area Zoom"))
            {
                float relx, rely;
                Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out relx, out rely);
            
                float mousex = (float)(relx + HorizontalScrollValue) / KeyframeWidth.ToPixels(this) - KeyframeOffsetKey;
                mousex = MathHelper.Clamp(mousex, 0, Length);
                
                ZoomTracksBy(_wheelDelta * 0.01f, mousex);
                return true;
            }
            if (Hotkey.IsPressed("Laptop Mode Scroll"))
            {
                ScrollTracksBy(_wheelDelta * 0.01f);
                return true;
            }

            return false;
        }
        #endregion
        
        #region ZoomBarMethods
        /// <summary>
        /// Converts a pixel drag of the bar into a fraction of the bar width.
        /// </summary>
        private void OnZoomBarDragged(float _deltaX)
        {
            float delta = _deltaX / PinZoomStart.Length;
            ScrollTracksBy(delta);
        }

        /// <summary>
        /// Moves both zoom pins by the same amount, so the window keeps its size. The delta is cut
        /// in turn so that neither pin passes its Min or Max. For example, a start of 0.7 with a
        /// Max of 0.75 and a delta of 0.1 moves only 0.05.
        /// </summary>
        private void ScrollTracksBy(float _deltaKey)
        {
            if (PinZoomStart.Key + _deltaKey > PinZoomStart.Max)
            {
                _deltaKey = PinZoomStart.Max - PinZoomStart.Key;
            }

            if (PinZoomStart.Key + _deltaKey < PinZoomStart.Min)
            {
                _deltaKey = PinZoomStart.Min - PinZoomStart.Key;
            }

            if (PinZoomEnd.Key + _deltaKey > PinZoomEnd.Max)
            {
                _deltaKey = PinZoomEnd.Max - PinZoomEnd.Key;
            }

            if (PinZoomEnd.Key + _deltaKey < PinZoomEnd.Min)
            {
                _deltaKey = PinZoomEnd.Min - PinZoomEnd.Key;
            }

            PinZoomStart.Key += _deltaKey;
            PinZoomEnd.Key += _deltaKey;
        }

        /// <summary>
        /// A positive delta shrinks the window (zoom in) and a negative one widens it. Without a
        /// centre key, both edges move by the full delta.
        /// </summary>
        private void ZoomTracksBy(float _deltaKey, float _centreKey = -1)
        {
            float deltaStart    = _deltaKey;
            float deltaEnd      = _deltaKey;

            float zoomRange     = PinZoomEnd.Key - PinZoomStart.Key;

            float startKey      = PinZoomStart.Key;
            float endKey        = PinZoomEnd.Key;
            
            // If not -1, scale zoom delta based on centre key
            if (_centreKey != -1)
            {
                // Splits the delta by where the centre falls in the window, so the key under the
                // mouse stays put. Window 0.2 to 0.6, key 30 of 100 and delta 0.04 give ratio
                // 0.25, start + 0.01 and end − 0.03, so 0.30 stays a quarter of the way across.
                _centreKey          /= Length;

                // Ratio value between 0.0 and 1.0
                float ratio         = (_centreKey - PinZoomStart.Key) / zoomRange;
                ratio               = MathHelper.Clamp(ratio, 0, 1);

                // Zoom delta values from this centre key based on ratio
                deltaStart          = _deltaKey * ratio;
                deltaEnd            = _deltaKey * (1 - ratio);

                // If trying to zoom past the right hand limit, dont
                float endClamp      = PinZoomEnd.Key - deltaEnd - 1;
                if (endClamp > 0)
                {
                    // Apply this as additional delta to the start
                    deltaEnd        += endClamp;
                    deltaStart      -= endClamp;
                }
                
                // If trying to zoom past the left side, dont
                float startClamp   = PinZoomStart.Key + deltaStart;
                if (startClamp < 0)
                {
                    deltaEnd        += startClamp;
                    deltaStart      -= startClamp;
                }
            }
            
            // Scroll start
            if (PinZoomStart.Key + deltaStart > PinZoomStart.Max)
            {
                deltaStart = PinZoomStart.Max - PinZoomStart.Key;
            }

            if (PinZoomStart.Key + deltaStart < PinZoomStart.Min)
            {
                deltaStart = PinZoomStart.Min - PinZoomStart.Key;
            }

            PinZoomStart.Key += deltaStart;

            // Scroll end
            if (PinZoomEnd.Key - deltaEnd > PinZoomEnd.Max)
            {
                deltaEnd = -(PinZoomEnd.Max - PinZoomEnd.Key);
            }

            if (PinZoomEnd.Key - deltaEnd < PinZoomEnd.Min)
            {
                deltaEnd = -(PinZoomEnd.Min - PinZoomEnd.Key);
            }

            PinZoomEnd.Key -= deltaEnd;

            // If we're zooming in and the range is now larger than the previous range somehow, restore the previous range
            if (_deltaKey > 0 && PinZoomEnd.Key - PinZoomStart.Key > zoomRange)
            {
                PinZoomStart.Key = startKey;
                PinZoomEnd.Key = endKey;
            }
        }
        #endregion
        
        #region Timeline
        
        /// <summary>
        /// Returns a run of 9s with as many digits as the number, so the widest label of that
        /// length can be measured: 345 gives 999 and 0 gives 9.
        /// </summary>
        private string GetNumberWidthMeasurementString(int _num)
        {
            string num = "9";

            for (; _num / 10 != 0; _num /= 10)
            {
                num += "9";
            }

            return num;
        }
        
        /// <summary>
        /// Formats seconds as labels: 75 becomes 01:15s, 120 becomes 02m and 9 becomes 09s.
        /// </summary>
        private string TimelineTimestampToString(float _timestamp)
        {
            int seconds = (int)(_timestamp % 60);
            int mins    = (int)(_timestamp / 60);
            if (mins > 0)
            {
                return seconds > 0
                           ? string.Format("{0}:{1}s", mins.ToString("D2"), seconds.ToString("D2"))
                           : string.Format("{0}m",     mins.ToString("D2"));
            }
            return string.Format("{0}s", seconds.ToString("D2"));
        }

        /// <summary>
        /// Picks label width, tick step and subdivision count from the visible width;
        /// RenderIndicators reads the results. It returns early until the zoom pins exist.
        /// </summary>
        public void UpdateTimeline()
        {
            if (PinZoomStart == null || PinZoomEnd == null)
            {
                return;
            }
            float dpiScale = DPIPixelToScreenConversion;
            
            // Important values
            float borderThickness = GUILayout.CalculateValue(dpiScale, m_borderThickness);
            float keyWidth = GUILayout.CalculateValue(dpiScale, KeyframeWidth);
            
            // The width of the visible scroll area. This is the maximum width of the timeline frames container.
            float scrollWidth   = AbsoluteContentRect.w - (borderThickness * 2.0f) + keyWidth;

            // Stamp of the first visible key
            // The key offset is around too.
            m_timelineStartKey = HorizontalScrollValue / ((Length + KeyframeOffsetKey * 2.0f) * keyWidth);

            var font = m_font.FontForCurrentDPI();

            switch (TimeUnits)
            {
                case eSequenceTimeUnits.Time:
                    m_timelineTimestampWidth    = font.GetWidth("999:99s");
                    break;
                case eSequenceTimeUnits.Frames:
                    // In frames the label width follows the last frame inside the window: an end
                    // key of 0.5 with Length 300 measures 150, so 999f.
                    int totalFrames = (int) Math.Ceiling(PinZoomEnd.Key * Length);
                    String frames = GetNumberWidthMeasurementString(totalFrames);

                    m_timelineTimestampWidth    = font.GetWidth(frames + "f");
                    break;
            }
            // The total space available for timestamps to appear, taking into account the width of the timestamp
            // to ensure the last one appears immediately offscreen.
            float timelineSpace = scrollWidth + m_timelineTimestampWidth;

            // The total number of timestamps able to be displayed at once
            // The timeline will attempt to show 3x the visible amount of
            // timestamps, so that we can always know what the timestamp should
            // look like while moving around in the dopesheet.
            int timestampCount = (int) (timelineSpace / (m_timelineTimestampWidth * 3.0f));

            // The total number of keys displayed in the visible area,
            // taking into account the keys being cut off at the end,
            // so we can position the last timestamp correctly.
            float timelineVisibleKeys = timelineSpace / keyWidth;

            // Subdivisions are only set in the Time branch and only when a step is at most one
            // second; otherwise they stay 0.
            m_timelineTimestampSubdivs = 0;
            switch (TimeUnits)
            {
                case eSequenceTimeUnits.Time:
                    // The step is first found in seconds (visible keys per label divided by keys
                    // per second), snapped to the time increments, then converted back to keys.
                    // With no room for any label, timestampCount is 0, the division gives
                    // infinity, and SnapIncrementToSet turns it into 1.
                    m_timelineFrameStep           = Math.Max((timelineVisibleKeys / timestampCount) / TimelineFPSMultiplier, 1.0f);
                    m_timelineFrameStep           = SnapIncrementToSet(m_timelineFrameStep, SequenceConsts.TIMELINE_INCREMENTS_TIME, 60.0f);
                    m_timelineFrameStep           *= TimelineFPSMultiplier;

                    if (m_timelineFrameStep <= TimelineFPSMultiplier)
                    {
                        // determine the number of subdivs we can stick between each frame before things collide horizontally.
                        float fpsValueWidth   = font.GetWidth(GetNumberWidthMeasurementString((int)TimelineFPSMultiplier)) * TimestampSubdivPaddingMultiplier;

                        float subDivs = ((m_timelineFrameStep * keyWidth - m_timelineTimestampWidth) / fpsValueWidth);

                        // AEP-7083: Don't send through any subdivs if we don't have the space
                        if (subDivs >= TimelineFPSMultiplier)
                        {
                            subDivs = TimelineFPSMultiplier;      // We have enough space for all the sub-divs
                        }
                        else if (subDivs >= 1)
                        {
                            // Snapping with the keys-per-second value as _multipleOf keeps only
                            // counts that divide it evenly.
                            subDivs = SnapIncrementToSet(subDivs, SequenceConsts.TIMELINE_INCREMENTS_SUBDIVS, 10.0f, TimelineFPSMultiplier);
                        }

                        m_timelineTimestampSubdivs = Math.Min((int)subDivs, (int)TimelineFPSMultiplier);
                    }
                    break;
                case eSequenceTimeUnits.Frames:
                    // Frames use the visible keys per label directly, snapped to the frame
                    // increments with a factor of 10 between rounds.
                    m_timelineFrameStep = Math.Max((timelineVisibleKeys / timestampCount), 1.0f);
                    m_timelineFrameStep = SnapIncrementToSet(m_timelineFrameStep, SequenceConsts.TIMELINE_INCREMENTS_FRAMES, 10.0f);
                    break;
            }
        }
        
        /// <summary>
        /// Draw order puts ticks and background first, then pins, then borders, and the selection
        /// box on top.
        /// </summary>
        private void RenderAll(TimeSpan _deltatime, rect _contentarea)
        {
            RenderIndicators(_deltatime, _contentarea);
            RenderPins(_deltatime, _contentarea);
            RenderBorders(_deltatime, _contentarea);
            RenderSelection(_deltatime, _contentarea);
        }
        
        /// <summary>
        /// Draws the timeline background, the playback region overlay, and a tick, label and
        /// full-height track line for each step. It skips drawing when the area or the step is
        /// unusable.
        /// </summary>
        private void RenderIndicators(TimeSpan _deltatime, rect _contentarea)
        {
            if (HeaderHeight == null)
            {
                return;
            }
                       
            #region PrepareForDraw
            float scale         = DPIPixelToScreenConversion;
            float borderThickness = GUILayout.CalculateValue(scale, m_borderThickness);
            float keyWidth      = GUILayout.CalculateValue(scale, KeyframeWidth);
            // The width of the visible scroll area. This is the maximum width of the timeline frames container.
            float scrollWidth   = _contentarea.w - (borderThickness * 2.0f) + keyWidth;
            if (scrollWidth <= 0.0f)
            {
                return;
            }
            // The height of the visible scroll area.
            float scrollHeight    =  _contentarea.h - (borderThickness * 2.0f);
            if (scrollHeight <= 0.0f)
            {
                return;
            }
            // A zero or NaN step would never move the loop below forward, so drawing stops here.
            if (Single.IsNaN(m_timelineFrameStep) || m_timelineFrameStep == 0)
            {
                return;
            }
            Scene.PushClipRect(RelativeClipRect);

            float textHeight    = m_font.FontForCurrentDPI().FontHeight;

            int centreAlign   = (int) -HorizontalScrollValue;
            float timelineBgHeight = GUILayout.CalculateValue(scale, m_timelineBgHeight);
            float timelineIndicatorHeight = GUILayout.CalculateValue(scale, m_timelineIndicatorHeight);
            float timelineIndicatorYOffset = GUILayout.CalculateValue(scale, m_timelineIndicatorYOffset);
            #endregion /PrepareForDraw

            rect bgRect = new rect(_contentarea.x + borderThickness, _contentarea.y, scrollWidth, timelineBgHeight, false) {h = timelineBgHeight};
            TextRenderer.DrawRect(bgRect, m_timelineBgColour);
            bgRect.y += timelineBgHeight;
            bgRect.h = 1;
            TextRenderer.DrawRect(bgRect, m_borderColour);
            
            // Draw the playback region overlay
            if (PinRangeStart.Key >= 1 || Math.Abs(PinRangeEnd.Key - Length) >= 1)
            {
                float startX, startY;
                Layout.ConvertScreenPositionToRelative(PinRangeStart.AbsoluteContentRect.left, PinRangeStart.AbsoluteContentRect.top, out startX, out startY);
                float endX, endY;
                Layout.ConvertScreenPositionToRelative(PinRangeEnd.AbsoluteContentRect.right, PinRangeEnd.AbsoluteContentRect.bottom, out endX, out endY);
                
                TextRenderer.DrawRect(new rect(startX, startY, endX, endY - 1, false), PlaybackRegionOverlayColour);
            }

            if (!Single.IsNaN(m_timelineStartKey))
            {
                float align     = centreAlign;
                float key     = m_timelineStartKey;
                float step    = m_timelineFrameStep;
                float width   = step * keyWidth;
                int lines     = 0;

                // Ticks start at the sheet's first key: −scroll plus the padding in pixels. The
                // loop walks right until it passes the visible width.
                align += (int) (keyWidth * KeyframeOffsetKey);
                while (align <= scrollWidth)
                {
                    m_prims.AddXYC(align, timelineIndicatorYOffset, TickIndicatorColor);
                    m_prims.AddXYC(align, timelineIndicatorYOffset + timelineIndicatorHeight,
                                   TickIndicatorColor);

                    float time     = key;
                    string stamp    = string.Empty;
                    if (TimeUnits == eSequenceTimeUnits.Time)
                    {
                        time /= TimelineFPSMultiplier;
                        stamp = TimelineTimestampToString(time);
                    }
                    else
                    {
                        stamp = $"{(int)time}f";
                    }
                    FontTTFforDPI font  = m_font.FontForCurrentDPI();
                    TextRenderer.DrawText(stamp, align, timelineIndicatorYOffset - textHeight, font,
                                          eFontAlign.Right, eFontAlign.Bottom, TextColor);

                    // With 30 keys per second and 3 subdivisions, the extra half-height ticks are
                    // labelled 10f and 20f.
                    if (m_timelineTimestampSubdivs > 1)
                    {
                        float subdivWidth = width / m_timelineTimestampSubdivs;
                        int fps = (int)(TimelineFPSMultiplier / m_timelineTimestampSubdivs);
                        for (int i = 1; i < m_timelineTimestampSubdivs; ++i)
                        {
                            // Position to draw the subdiv indicator
                            float x = align + subdivWidth * i;
                            m_prims.AddXYC(x, timelineIndicatorYOffset + timelineIndicatorHeight * 0.5f, TickIndicatorColor);
                            m_prims.AddXYC(x, timelineIndicatorYOffset + timelineIndicatorHeight,
                                   TickIndicatorColor);
                            TextRenderer.DrawText((fps * i).ToString() + "f", x, timelineIndicatorYOffset - textHeight + timelineIndicatorHeight * 0.5f, font,
                                  eFontAlign.Right, eFontAlign.Bottom, TextColor);
                        }
                    }

                    m_prims.AddXYC(align, timelineBgHeight + borderThickness, TrackBgIndicatorColour);
                    m_prims.AddXYC(align, _contentarea.h - borderThickness, TrackBgIndicatorColour);
                    key += step;
                    align += width;
                    ++lines;
                }
            }

            m_prims.End(false);
            m_prims.Reset();

            Scene.PopClipRect();
        }
        
        /// <summary>
        /// Walks the set values scaled by powers of _multiplyBy and keeps the last two accepted
        /// candidates. It stops at the first candidate above the increment and returns the closer
        /// of the two, the lower one on a tie. With a set of 1, 2, 5 and a factor of 10, an
        /// increment of 7 finds 5 and 10 and returns 5.
        /// </summary>
        private float SnapIncrementToSet(float _increment, float[] _set, float _multiplyBy, float _multipleOf = 0)
        {
            // Values below 1, infinity and NaN all become 1, so callers never get a step under one
            // key.
            if (_increment < 1.0f || Single.IsInfinity(_increment) || Single.IsNaN(_increment))
            {
                // AEP-6599: Don't allow the time stamps to try and draw when _increment is invalid
                return 1.0f;
            }

            if (_set.Length == 0 || _multiplyBy <= 1.0f)
            {
                return _increment;
            }

            float increment   = 1.0f;
            float setValue    = _set[0];
            float nextSetValue= _set[0];
            float prevSetValue= 0;
            float recentSetValue = 0;
            int setIndex      = 0;

            bool foundRecent = false;
            while (true)
            {
                setValue    = (float) Math.Floor(_set[setIndex] * increment);

                // With _multipleOf set, only candidates that divide it evenly are accepted. If
                // none is accepted in the first pass, the loop stops with both candidates at 0 and
                // 0 is returned.
                if (_multipleOf == 0 || _multipleOf % setValue == 0)
                {
                    prevSetValue    = recentSetValue;
                    recentSetValue     = setValue;
                    foundRecent     = true;
                }

                if (setValue > _increment)
                {
                    break;
                }

                if (++setIndex == _set.Length)
                {
                    // We'll bail here if we somehow didn't find a recent set value that meets the multipleOf setting
                    if (_multiplyBy > 1.0f && foundRecent)
                    {
                        setIndex    = 0;
                        increment   *= _multiplyBy;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            if (recentSetValue - _increment < _increment - prevSetValue)
            {
                return recentSetValue;
            }

            return prevSetValue;
        }

        /// <summary>
        /// Finds the largest power of _divideBy not above the increment and rounds to the nearest
        /// multiple of it: 37 with 10 gives multiples 30 and 40 and returns 40. Increments below 1
        /// give 1.
        /// </summary>
        private float SnapIndicatorIncrement(float _increment, float _divideBy)
        {
            if (_increment < 1.0f)
            {
                return 1.0f;
            }

            float nextIncrement       = _increment;
            float prevIncrement       = _increment;

            float startPow10      = _increment;
            float currentPow10    = 1;

            do
            {
                startPow10  = (int)(startPow10 / _divideBy);
                if (startPow10 == 0)
                {
                    break;
                }

                currentPow10 *= _divideBy;
            } while (true);

            float subrange    = (int)(_increment / currentPow10);
            nextIncrement   = (subrange + 1) * currentPow10;
            prevIncrement   = subrange * currentPow10;

            if (nextIncrement - _increment < _increment - prevIncrement)
            {
                return nextIncrement;
            }

            return prevIncrement;
        }

        /// <summary>
        /// Draws each enabled pin's content and vertical line shifted by the scroll, then its key
        /// number and caption. The line runs from the pin's line offset down to the full height,
        /// including the scroll bar adjustment.
        /// </summary>
        private void RenderPins(TimeSpan _deltatime, rect _contentarea)
        {
            if (IsLayoutEmpty)
            {
                return;
            }
            if (_contentarea.w == 0 || m_timelinePins == null)
            {
                return;
            }

            float height = (_contentarea.h + ScrollBarBottomAdjustment);
            if (height <= 0)
            {
                return;
            }

            int centreAlign   = (int) -HorizontalScrollValue;

            Scene.PushClipRect(RelativeClipRect);

            float dpiscale      = DPIPixelToScreenConversion;

            FontTTFforDPI font  = m_font.FontForCurrentDPI();
            rect contentRect    = new rect();
            for (int i = 0; i < m_timelinePins.Count; i++)
            {
                DopeSheetTimelinePin pin    = m_timelinePins[i];

                if (pin.RequestDisabled)
                {
                    continue;
                }

                int pos       = (int) (centreAlign + pin.RelativeContentRect.left);
            
                contentRect.x   = pos;
                contentRect.y   = pin.RelativeContentRect.top;
                contentRect.w   = pin.RelativeContentRect.w;
                contentRect.h   = pin.RelativeContentRect.h;
                pin.RenderContent(_deltatime, contentRect);
                
                if (pin.LineOffsetX != null)
                {
                    pos         += (int) GUILayout.CalculateValue(dpiscale, pin.LineOffsetX, 0, pin.RelativeContentRect.w);
                }

                int top   = pin.LineOffsetY != null ? (int) GUILayout.CalculateValue(dpiscale, pin.LineOffsetY, 0, pin.RelativeContentRect.h) : 0;
                m_prims.AddXYC(pos, top, pin.LineColor);
                m_prims.AddXYC(pos, height, pin.LineColor);
                
                if (pin.ShowKeyNumber)
                {
                    // Check if any pins further along are going to draw over this key (three frame range)
                    bool ignorePin = false;
                    // The number is left out when a later pin that shows numbers lies from 0.05
                    // keys before to 0.4 keys after this one. For example, pins at 10 and 10.2
                    // leave only the second number. The continue below also skips this pin's
                    // caption.
                    for (int j = i + 1; j < m_timelinePins.Count; j++)
                    {
                        float offset = m_timelinePins[i].Key - m_timelinePins[j].Key;
                        if (m_timelinePins[j].ShowKeyNumber && !m_timelinePins[j].RequestDisabled && !(offset < -0.4f || offset > 0.05f))
                        {
                            ignorePin = true;
                            break;
                        }
                    }
                    
                    // If there's a pin doing to draw over us, ignore not draw
                    if (ignorePin)
                    {
                        continue;
                    }
                    
                    int x     = (int) (pos + (pin.RelativeContentRect.w * 0.5f));
                    TextRenderer.DrawNumber((int)pin.Key, x, 0, font,
                                            eFontAlign.Right, eFontAlign.Bottom,
                                            PinTextColor);   
                }

                if (string.IsNullOrEmpty(pin.RenderCaption) == false)
                {
                    // Clip[0] and Clip[1] offset the caption from the pin's left and top.
                    int x = pos + (pin.Clip != null ? (int)GUILayout.CalculateValue(dpiscale, pin.Clip[0]) : 0);
                    int y = (int)pin.RelativeContentRect.top + (pin.Clip != null ? (int)GUILayout.CalculateValue(DPIPixelToScreenConversion, pin.Clip[1]) : 0);
                    
                    TextRenderer.DrawText(pin.RenderCaption, x, y, 
                                          font, eFontAlign.Left, eFontAlign.Bottom, pin.TextColour);
                }
            }

            m_prims.End(false);
            m_prims.Reset();

            Scene.PopClipRect();
        }

        /// <summary>
        /// Adds three lines (right edge, bottom edge, and a left line inset by the border
        /// thickness) and draws them at once.
        /// </summary>
        private void RenderBorders(TimeSpan _deltatime, rect _contentarea)
        {
            float width     = _contentarea.w;
            if (width <= 0.0f)
            {
                return;
            }

            float height    = _contentarea.h;
            if (height <= 0.0f)
            {
                return;
            }

            float dpiscale      = DPIPixelToScreenConversion;
            float borderThickness = GUILayout.CalculateValue(dpiscale, m_borderThickness);
            
            m_borderLines.AddXYC(_contentarea.x + width, (_contentarea.y),   m_borderColour);
            m_borderLines.AddXYC(_contentarea.x + width,  _contentarea.y + height, m_borderColour);
            
            m_borderLines.AddXYC(_contentarea.x,     _contentarea.y + height, m_borderColour);
            m_borderLines.AddXYC(_contentarea.x + width, _contentarea.y + height, m_borderColour);

            m_borderLines.AddXYC(_contentarea.x + borderThickness, _contentarea.y, m_borderColour);
            m_borderLines.AddXYC(_contentarea.x + borderThickness, _contentarea.y + height, m_borderColour);

            m_borderLines.End(false);
            m_borderLines.Reset();
        }

        private void RenderSelection(TimeSpan _deltatime, rect _contentarea)
        {
            if (IsDragging)
            {
                // Width and height can be negative when the drag goes left or up; the quad still
                // spans the two points.
                Scene.DrawQuad(m_mouseDragStartRel.x, m_mouseDragStartRel.y, m_mouseDragEndRel.x - m_mouseDragStartRel.x, m_mouseDragEndRel.y - m_mouseDragStartRel.y, DragSelectBoxColour); 
            }
        }

        /// <summary>
        /// A left click in the header reports the snapped key under the mouse, clamped to the
        /// visible range, or to 0 up to just under Length.
        /// </summary>
        private void HeaderArea_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (IsLayoutEmpty)
            {
                return;
            }
            if ((_buttons & eMouseButtons.Left) != 0)
            {
                float key = GetKeyAtMouseLocation(true);
                
                // AEP-8896: When using the playhead in time with a value of >= Length, the playhead would move to the adjusted time (from 30.113 to 29.0 for example)
                // Resulting in the sound source not playing during playback of the adjusted amount. There is already a limit set in the PreviewTimelinePin, so we do not
                // Need this lowest value to be this low.
                float value = MathHelper.Clamp(key, VisibleRange?.x ?? 0f, (VisibleRange?.y ?? Length) - 0.0001f);
                // With Length 30, a click at 30 reports 29.9999 and newTime true.
                bool newTime = key != value;
                OnHeaderMouseDown.Throw(value, newTime);
            }
        }
        #endregion
        
        #region Events
        /// <summary>
        /// Every selection change in TrackPanel updates the SelectedKeys and SelectedTracks
        /// mirrors.
        /// </summary>
        private void SetupEvents()
        {
            TrackPanel.OnKeySelected.DoEveryTime(Tracks_KeySelected);
            TrackPanel.OnKeyDeselected.DoEveryTime(Tracks_KeyDeselected);

            TrackPanel.OnTrackSelected.DoEveryTime(Tracks_TrackSelected);
            TrackPanel.OnTrackDeselected.DoEveryTime(Tracks_TrackDeselected);

            TrackPanel.OnSelectionRebuilt.DoEveryTime(Tracks_SelectionRebuilt);
        }

        /// <summary>
        /// These only forward to TrackPanel; the mirrors change through its events.
        /// </summary>
        public void SelectKey(DopeSheetKey _key)
        {
            TrackPanel.SelectKey(_key);
        }

        public void DeselectKey(DopeSheetKey _key)
        {
            TrackPanel.DeselectKey(_key);
        }

        public void SelectTrack(IDopeSheetModel _track, bool _forceAdditive, bool _fromInterop = false)
        {
            TrackPanel.SelectTrack(_track, _forceAdditive, _fromInterop);
        }

        public void DeselectTrack(IDopeSheetModel _track, bool _forceAdditive)
        {
            TrackPanel.DeselectTrack(_track, _forceAdditive);
        }

        public void DeselectAll()
        {
            TrackPanel.DeselectAll();
        }

        /// <summary>
        /// Forwards wheel events without Ctrl to another gadget. The callback is declared first so
        /// it can remove itself once that gadget is destroyed.
        /// </summary>
        public void MapVerticalScrollEvent(GUIBase otherGadget)
        {
            MouseWheelCallback wheelCallback = null;
            wheelCallback = (float _delta, float _value, float _deltaX, float _valueX, eMouseButtons _buttons) =>
            {
                if (otherGadget.Destroyed)
                {
                    OnMouseWheel.Remove(wheelCallback);
                    return false;
                }

                if (_delta != 0 && ((_buttons & eMouseButtons.ControlMod) == 0))
                {
                    otherGadget.MouseWheel(_delta, _value, _deltaX, _valueX, _buttons);
                    return true;
                }

                return false;
            };
            OnMouseWheel.DoEveryTime(wheelCallback);
        }
        /// <summary>
        /// Register the other dopesheet panels vertical scroll events onto our track panel.
        /// </summary>
        /// <param name="otherGadget"></param>
        public void MapVerticalScrollEventToThis(GUIBase otherGadget)
        {
            // One-way link: each updated layout of the other gadget copies its vertical clip
            // offset into TrackPanel.
            otherGadget.OnLayoutUpdate.DoEveryTime(
                (bool _upd, rect _content, rect _clip) =>
                {
                    if (_upd)
                    {
                        TrackPanel.Layout.ClipOffsetY = otherGadget.Layout.ClipOffsetY;
                    }
                });
        }

        /// <summary>
        /// A null width clears both minimum widths; either way the zoom bar is recomputed.
        /// </summary>
        public void ResizeWidth(GUIMeasurement _width)
        {
            m_headerArea.MinWidth         = _width;
            TrackPanel.MinWidth         = _width;
            
            UpdateZoomBar();
        }

        public void ResizeHeight(GUIMeasurement _height)
        {
            // Converts the height to native pixels at this panel's scale.
            TrackPanel.Height = new GUIMeasurement(_height.ToPixels(this), eGUIMeasurementMode.NativePixels);
        }
        
        public FontTTF GetHeaderFont()
        {
            return m_font;
        }
        #endregion
        
        #region Methods (public)
        /// <summary>
        /// Screen position to key, without snapping or clamping, so points inside the left padding
        /// give negative keys.
        /// </summary>
        public float GetKeyAtLocation(float x, float y)
        {
            Layout.ConvertScreenPositionToRelative(x, y, out x, out y);
            Layout.ConvertRelativePositionToChildSpace(x, y, out x, out y);

            float keyWidth = GUILayout.CalculateValue(DPIPixelToScreenConversion, KeyframeWidth);
            x = (x - (keyWidth * KeyframeOffsetKey)) / keyWidth;

            return x;
        }
        
        public void ScrollKeyIntoView(float _key, float _keyWidth, float _length)
        {
            float width       = _keyWidth;
            float scrollValue   = HorizontalScrollValue;
            // Visible area in pixels, counted from the sheet start, after the left padding; its
            // edges are converted to keys below.
            rect clip           = new rect(RelativeContentRect.left + scrollValue + (width * KeyframeOffsetKey), 
                                           RelativeContentRect.top, 
                                           RelativeClipRect.w - (width * KeyframeOffsetKey), 
                                           RelativeContentRect.h, true);

            if (clip.w <= 0.0f)
            {
                return;
            }

            float leftSide    = Math.Max(0, (clip.left / width) - KeyframeOffsetKey);
            float rightSide   = Math.Min(_length, (clip.right / width) - KeyframeOffsetKey);

            float scroll;
            // Scrolls just far enough to bring the key to the nearer edge. If leftSide is 10, the
            // key 8 and the width 16, the scroll drops by 32 px and never goes below 0.
            if (_key < leftSide)
            {
                scroll = Math.Max((scrollValue - ((leftSide - _key) * width)), 0);
                Scroll(eGUIDirection.Horizontal, scroll);
            }
            else if (_key > rightSide)
            {
                // Scrolling right is capped at the track panel width minus the visible width.
                scroll = MathHelper.Clamp(scrollValue + ((_key - rightSide) * width), 0, TrackPanel.RelativeContentRect.w - RelativeClipRect.w);
                Scroll(eGUIDirection.Horizontal, scroll);
            }
        }
        
        /// <summary>
        /// True while UpdateZoomBar scrolls the panel, so OnTrackScroll ignores that scroll.
        /// </summary>
        private bool m_ignoreScrollEvent;
        
        /// <summary>
        /// Any other horizontal scroll, such as from the scroll bar, moves the zoom window to
        /// match. A scroll of 400 of 1600 px is 0.25, so a window starting at 0.2 moves by 0.05.
        /// </summary>
        private void OnTrackScroll(eGUIDirection _direction, float _scrollValue)
        {
            // no zoom slider when horizontal
            if (_direction != eGUIDirection.Horizontal)
            {
                return;
            }            

            if (m_ignoreScrollEvent || PinZoomStart == null)
            {
                return;
            }

            UpdateTimeline();

            float keyWidth    = KeyframeWidth == null ? 0.0f : GUILayout.CalculateValue(DPIPixelToScreenConversion, KeyframeWidth);
            float scrollRange = (Length + KeyframeOffsetKey * 2.0f) * keyWidth;

            float ratio = ((HorizontalScrollValue / scrollRange) - PinZoomStart.Key);
            ScrollTracksBy(ratio);
        }
        
        /// <summary>
        /// Called from UpdatePin while a pin is being dragged, so the key under the mouse stays
        /// visible.
        /// </summary>
        public void ScrollMouseIntoView()
        { 
            // Get current key under mouse within the entire dope sheet. Calculate the new scroll value required to view it
            float keyWidth      = GUILayout.CalculateValue(DPIPixelToScreenConversion, KeyframeWidth);
            ScrollKeyIntoView(GetKeyAtMouseLocation(true), keyWidth, Length);
        }
        
        /// <summary>
        /// Key under the mouse, never below 0; with _snap it goes through SequenceUtils.SnapToKey
        /// with 0.5.
        /// </summary>
        public float GetKeyAtMouseLocation(bool _snap)
        {            
            float mousex;
            float mousey;
            Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out mousex, out mousey);
            Layout.ConvertRelativePositionToChildSpace(mousex, mousey, out mousex, out mousey);
            float keyWidth = GUILayout.CalculateValue(DPIPixelToScreenConversion, KeyframeWidth);
            float key = Math.Max(0, (mousex - (keyWidth * KeyframeOffsetKey)) / keyWidth);
            if (_snap)
            {
                bool clamped    = false;
                key = SequenceUtils.SnapToKey(key, 0.5f, ref clamped);
            }

            return key;
        }
        #endregion
        
        #region Pins
        /// <summary>
        /// The pin is inserted among the header's children at its RenderOrder, clamped to the child
        /// count. It is added to the pin list and positioned straight away. Each call adds handlers
        /// again.
        /// </summary>
        public void AddPin(DopeSheetTimelinePin _pin)
        {
            m_headerArea.AddChildGadget(_pin, MathHelper.Clamp(_pin.RenderOrder, 0, m_headerArea.ChildGadgets.Count));

            m_timelinePins.Add(_pin);
            m_timelinePins.Sort();

            _pin.PropertyChanged.DoEveryTime(PinPropertyChanged);
            // A destroyed pin drops itself from the list unless the whole panel is being
            // destroyed.
            _pin.OnDestroyed.DoEveryTime((GUIBase _sender) =>
            {
                if (Destroyed)
                {
                    return;
                }
                m_timelinePins.Remove(_pin);
            });
            
            UpdatePin(_pin);
            OnPinAdded.Throw(_pin);
        }
        
        /// <summary>
        /// Requires SetupZoomBar to have set the background first.
        /// </summary>
        public void AddZoomPin(DopesheetZoomPin _pin)
        {
            m_zoomBarBg.AddChildGadget(_pin);
            m_zoomPins.Add(_pin);
        }
        
        /// <summary>
        /// Takes the pin out of the list and its key and label handler only; it stays a child of
        /// the header.
        /// </summary>
        public void RemovePin(DopeSheetTimelinePin _pin)
        {
            _pin.PropertyChanged.Remove(PinPropertyChanged);
            m_timelinePins.Remove(_pin);
            OnPinRemoved.Throw(_pin);
        }

        /// <summary>
        /// Copies width, range and length into the pin, then places it. Left = offsetX + width ×
        /// (key + padding keys): width 16, key 10 and 1 key of padding give 176, or 136 for a
        /// right-aligned pin 40 px wide.
        /// </summary>
        private void UpdatePin(DopeSheetTimelinePin _pin)
        {
            float scale    = DPIPixelToScreenConversion;
            float key    = _pin.Key;
            float width  = KeyframeWidth == null ? 0.0f : GUILayout.CalculateValue(scale, KeyframeWidth);

            _pin.KeyWidth     = width;
            _pin.VisibleRange = VisibleRange;
            _pin.Length       = Length;
            
            float offsetX    = 0;
            if (_pin.OffsetX != null)
            {
                offsetX        = (int)GUILayout.CalculateValue(scale, _pin.OffsetX, 0, _pin.RelativeContentRect.w);
            }
            if (_pin.LeftAlign)
            {
                _pin.Left = new GUIMeasurement(offsetX + width * key + (width * KeyframeOffsetKey), eGUIMeasurementMode.NativePixels);
            }
            else
            {
                _pin.Left = new GUIMeasurement(offsetX + width * key + (width * KeyframeOffsetKey) - _pin.RelativeContentRect.w, eGUIMeasurementMode.NativePixels);
            }

            // Auto-sized pins are as wide as their label plus Clip[0] and Clip[2] padding.
            if (_pin.AutoSize)
            {
                FontTTFforDPI font      = m_font.FontForCurrentDPI();
                float pinWidth        = 0.0f;
                if (string.IsNullOrEmpty(_pin.LabelText) == false)
                {
                    pinWidth += font.GetWidth(_pin.LabelText);
                }

                if (_pin.Clip != null)
                {
                    pinWidth    += GUILayout.CalculateValue(scale, _pin.Clip[0]) + GUILayout.CalculateValue(scale, _pin.Clip[2]); // Padding
                }
                _pin.Width = new GUIMeasurement(pinWidth, eGUIMeasurementMode.NativePixels);
                
                _pin.RenderCaption = _pin.LabelText;
                // If either width is null the comparison is false, so the caption is never
                // shortened.
                if (_pin.Width?.ToPixels(this) > _pin.MaxWidth?.ToPixels(this))
                {
                    pinWidth            = 0;
                    // The caption is shortened with an ellipsis to the max width minus the pin
                    // graphic. 100 is used only when that subtraction is null, and the width is
                    // then recomputed from the shorter caption.
                    _pin.RenderCaption  = Label.GetTextWithEllipsis(_pin.LabelText, _pin.MaxWidth?.ToPixels(this) - _pin.PinGraphicWidth ?? 100, m_font, false);
                    if (string.IsNullOrEmpty(_pin.RenderCaption) == false)
                    {
                        pinWidth += font.GetWidth(_pin.RenderCaption);
                    }
                    if (_pin.Clip != null)
                    {
                        pinWidth    += GUILayout.CalculateValue(scale, _pin.Clip[0]) + GUILayout.CalculateValue(scale, _pin.Clip[2]); // Padding
                    }
                    _pin.Width = new GUIMeasurement(pinWidth, eGUIMeasurementMode.NativePixels);
                }
            }

            m_headerArea.EarlyUpdateChildGadget(_pin, true, true);
            
            RequireRender = true;
            
            if (_pin.IsDragging)
            {
                ScrollMouseIntoView();
            }
        }

        /// <summary>
        /// Keeps the range pins inside a new length. The end pin follows the length when it sat at
        /// the old length or now lies beyond the new one: 100 to 80 moves it to 80, while an end at
        /// 60 stays when the length grows. The start never passes the end.
        /// </summary>
        private void UpdateRangePinsWithinLength(float oldLength, float newLength)
        {
            // If our visible range pins are exactly in the centre of some keys, we'll get a lot of moving keys
            m_ignoreRangeChanged = true;
            bool updated = false;
            
            // Always move the last key with the length, if the visible range handle is still true
            if (PinRangeEnd.Key == oldLength || PinRangeEnd.Key > newLength)
            {
                PinRangeEnd.Key = newLength;
                updated = true;
            }

            // Easiest case first - Start pin > End Pin
            if (PinRangeStart.Key > PinRangeEnd.Key)
            {
                PinRangeStart.Key = PinRangeEnd.Key;
                updated = true;
            }

            if (updated)
            {
                UpdateVisibleRangeValue(PinRangeStart, PinRangeEnd);
            }
            m_ignoreRangeChanged = false;
        }
        #endregion
        
        #region Range
        /// <summary>
        /// A range covering the whole sheet is stored as null. Otherwise the range is at least one
        /// key wide, unless a pin's clamp flag holds it: start and end both at 10 with Length 100
        /// give 9 to 11. Setting VisibleRange then moves the pins to the adjusted keys.
        /// </summary>
        private void UpdateVisibleRangeValue(DopeSheetTimelinePin _start, DopeSheetTimelinePin _end)
        {
            float endKey   = _end.Key;
            float startKey = _start.Key;

            m_ignoreRangeChanged = true;
            if (endKey >= Length && startKey <= 0.0f)
            {
                VisibleRange = null;
            }
            else
            {
                float lowestStart  = Math.Max(0, Math.Min(_end.ClampToRangeMin ? endKey : endKey - 1, startKey));
                float highestEnd   = Math.Min(Length, Math.Max(_start.ClampToRangeMax ? startKey : startKey + 1, endKey));
                VisibleRange = new point(lowestStart, highestEnd);
            }
            m_ignoreRangeChanged = false;
        }
        #endregion
        
        /// <summary>
        /// Sets the panel's and container's minimum width and the container's width to the same
        /// native pixel value, then notifies listeners.
        /// </summary>
        public void UpdateScrollWidth(float _width)
        {
            MinWidth                      = new GUIMeasurement(_width, eGUIMeasurementMode.NativePixels);
            if (TrackPanelContainer != null)
            {
                TrackPanelContainer.MinWidth  = new GUIMeasurement(_width, eGUIMeasurementMode.NativePixels);
                TrackPanelContainer.Width     = new GUIMeasurement(_width, eGUIMeasurementMode.NativePixels);
                EarlyUpdateChildGadget(TrackPanelContainer, true, true);
            }

            OnScrollWidthUpdated.Throw(_width);
        }

        #region Events
        /// <summary>
        /// Only Key and LabelText changes reposition or resize a pin.
        /// </summary>
        private void PinPropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_e.PropertyName == "Key" || _e.PropertyName == "LabelText")
            {
                DopeSheetTimelinePin pin    = (DopeSheetTimelinePin) _sender;
                UpdatePin(pin);
            }
        }

        /// <summary>
        /// Both range handlers skip changes made while m_ignoreRangeChanged is set, and otherwise
        /// rebuild VisibleRange from the moved pin and the other range pin.
        /// </summary>
        private void StartRange_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (m_ignoreRangeChanged)
            {
                return;
            }
            if (_e.PropertyName == "Key")
            {
                DopeSheetTimelinePin pin = (DopeSheetTimelinePin)_sender;
                UpdateVisibleRangeValue(pin, PinRangeEnd);
            }
        }

        private void EndRange_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (m_ignoreRangeChanged)
            {
                return;
            }
            if (_e.PropertyName == "Key")
            {
                DopeSheetTimelinePin pin    = (DopeSheetTimelinePin) _sender;
                UpdateVisibleRangeValue(PinRangeStart, pin);
            }
        }

        private bool m_ignoreZoomChanged;
        
        /// <summary>
        /// Any Key change on a zoom pin recomputes the zoom bar once; changes made during that pass
        /// are ignored.
        /// </summary>
        private void ZoomPin_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (m_ignoreZoomChanged)
            {
                return;
            }

            m_ignoreZoomChanged = true;
            if (_e.PropertyName == "Key")
            {
                UpdateZoomBar();
            }
            m_ignoreZoomChanged = false;
        }

        /// <summary>
        /// Replaces the mirror with a copy of the rebuilt selection.
        /// </summary>
        private void Tracks_SelectionRebuilt(IList<DopeSheetKey> _selectedKeys)
        {
            SelectedKeys = new List<DopeSheetKey>(_selectedKeys);
        }

        /// <summary>
        /// Keys are matched by Id, so selecting one again replaces the older entry and moves it to
        /// the end.
        /// </summary>
        private void Tracks_KeySelected(DopeSheetKey _key)
        {
            if (SelectedKeys == null)
            {
                SelectedKeys = new List<DopeSheetKey>(8) {_key};
                return;
            }

            if (SelectedKeys.Any(k => k.Id == _key.Id))
            {
                SelectedKeys.RemoveAll(k => k.Id == _key.Id);
            }

            SelectedKeys.Add(_key);
        }

        private void Tracks_KeyDeselected(DopeSheetKey _key)
        {
            SelectedKeys?.RemoveAll(k => k.Id == _key.Id);
        }

        /// <summary>
        /// Tracks are matched with Contains, so each track is stored once.
        /// </summary>
        private void Tracks_TrackSelected(IDopeSheetModel _track)
        {
            if (SelectedTracks == null)
            {
                SelectedTracks = new List<IDopeSheetModel>(8) {_track};
                return;
            }

            if (!SelectedTracks.Contains(_track))
            {
                SelectedTracks.Add(_track);
            }
        }

        private void Tracks_TrackDeselected(IDopeSheetModel _track)
        {
            SelectedTracks?.Remove(_track);
        }
        #endregion
        
        /// <summary>
        /// Unlike GetKeyAtMouseLocation, this adds the scroll to a relative x itself, always snaps,
        /// and does not clamp at 0. A global x is first converted to relative coordinates.
        /// </summary>
        public float GetMouseKey(float _mouseX, bool _mouseIsGlobal)
        {
            float key = _mouseX;
            if (_mouseIsGlobal)
            {
                float placeHolder;
                Layout.ConvertScreenPositionToRelative(_mouseX, 0, out key, out placeHolder);
            }

            float keyWidth = GUILayout.CalculateValue(DPIPixelToScreenConversion, KeyframeWidth);
            key = ((key + HorizontalScrollValue) / keyWidth) - KeyframeOffsetKey;

            bool clamped = false;
            key = SequenceUtils.SnapToKey(key, 0.5f, ref clamped);

            return key;
        }
        
        /// <summary>
        /// Runs the base destroy first, then frees both primitive batches, clears this panel's
        /// events and unhooks its handlers from TrackPanel and the pins.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            
            if (m_prims != null)
            {
                m_prims.Free();
                m_prims = null;
            }

            if (m_borderLines != null)
            {
                m_borderLines.Free();
                m_borderLines = null;
            }

            OnPinAdded.ClearListeners();
            OnPinRemoved.ClearListeners();
            OnHeaderMouseDown.ClearListeners();
            OnZoomRangeUpdated.ClearListeners();
            OnScrollWidthUpdated.ClearListeners();

            if (TrackPanel != null)
            {
                TrackPanel.OnKeySelected.Remove(Tracks_KeySelected);
            }

            if (TrackPanel != null)
            {
                TrackPanel.OnKeyDeselected.Remove(Tracks_KeyDeselected);
            }
            
            if (PinRangeStart != null)
            {
                PinRangeStart.PropertyChanged.Remove(StartRange_PropertyChanged);
            }
            
            if (PinRangeEnd != null)
            {
                PinRangeEnd.PropertyChanged.Remove(EndRange_PropertyChanged);
            }

            if (m_timelinePins != null)
            {
                foreach (var timelinePin in m_timelinePins)
                {
                    timelinePin.PropertyChanged.Remove(PinPropertyChanged);    
                }
            }
        }

        /// <summary>
        /// Raised only by the VisibleRange setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string _propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_propertyName));
        }
    }
}
