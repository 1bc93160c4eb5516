/*
 * Builds the dope sheet's header panel: it draws the timeline strip with tick marks, timestamps
 * and pin lines, hosts the track panel inside a scroll container, and turns mouse input into
 * panning or box selection of keys. Horizontal zoom and scroll come from two zoom pins whose keys
 * are fractions from 0 to 1 of the full width. UpdateZoomBar turns those fractions into a keyframe
 * pixel width and a horizontal scroll value, and user scrolling feeds back into the pins through
 * OnTrackScroll and ScrollTracksBy, with m_ignoreScrollEvent stopping the echo. Timeline pins are
 * placed in pixels from their key, the keyframe width and the left buffer KeyframeOffsetKey, and
 * the two range pins keep VisibleRange in step while m_ignoreRangeChanged suppresses their change
 * handlers. SetupZoomBar has to be called before zooming has any effect, since UpdateZoomBar and
 * ZoomBarEnabled return early while the zoom bar is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.TextEditor;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    public class DopeSheetPanel : ScrollPanel, INotifyPropertyChanged
    {
        /// <summary>
        /// Within this class only the VisibleRange setter raises this, using the member name that
        /// GetCallerName reads from the property expression.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Height of the background strip that RenderIndicators draws across the top; it is set in
        /// the constructor and has no setter.
        /// </summary>
        public GUIAlignmentInput TimelineBgHeight { get { return m_timelineBgHeight; } }

        /// <summary>
        /// Created in SetupUI. The constructor assigns KeyframeWidth and HeaderHeight before
        /// SetupUI runs, which is why the setters that forward values here check it for null.
        /// </summary>
        public DopeSheetTrackPanel TrackPanel { get; private set; }


        /// <summary>
        /// Plain ScrollPanel with scrolling flags off and its own mouse handling off.
        /// UpdateHeaderHeight moves its Top below the header, and UpdateScrollWidth sets its width.
        /// </summary>
        public ScrollPanel TrackPanelContainer { get; private set; }

        /// <summary>
        /// Thrown at the end of AddPin, after the pin has been added to the header area, stored and
        /// positioned.
        /// </summary>
        public WeakEventStruct<DopeSheetPinAdded> OnPinAdded = new WeakEventStruct<DopeSheetPinAdded>();

        /// <summary>
        /// Thrown by RemovePin once the pin has left m_timelinePins.
        /// </summary>
        public WeakEventStruct<DopeSheetPinRemoved> OnPinRemoved = new WeakEventStruct<DopeSheetPinRemoved>();


        /// <summary>
        /// Thrown by HeaderArea_OnMouseDown with the clamped key under the mouse and a flag saying
        /// whether clamping moved it.
        /// </summary>
        public WeakEventStruct<DopeSheetHeaderClicked> OnHeaderMouseDown = new WeakEventStruct<DopeSheetHeaderClicked>();

        /// <summary>
        /// Thrown at the end of every UpdateZoomBar run that gets past its null check, with the
        /// start and end zoom fractions.
        /// </summary>
        public WeakEventStruct<DopeSheetZoomRangeUpdated> OnZoomRangeUpdated = new WeakEventStruct<DopeSheetZoomRangeUpdated>();

        /// <summary>
        /// Thrown by UpdateScrollWidth with the new pixel width.
        /// </summary>
        public WeakEventStruct<DopeSheetScrollWidthUpdated> OnScrollWidthUpdated = new WeakEventStruct<DopeSheetScrollWidthUpdated>();

        /// <summary>
        /// The constructor fetches m_font once, using the value it assigns here.
        /// </summary>
        [CSS("font_size",     "the font size of keys",         eCSSMode.Style)]
        public int FontSize { get; set; }

        [CSS("text_color",    "the color to render key numbers with",   eCSSMode.Style)]
        public Colour TextColor { get; set; }

        [CSS("pin_text_color", "the color to render key numbers with on pins", eCSSMode.Style)]
        public Colour PinTextColor { get; set; }

        /// <summary>
        /// The setter also copies the height onto the header area and moves the track container
        /// down. During the constructor both are still null, so only the field is stored and
        /// SetupUI reads it later.
        /// </summary>
        [CSS("header_height", "height of column header",       eCSSMode.Style)]
        public GUIAlignmentInput HeaderHeight
        {
            get { return m_headerHeight; }
            set
            {
                m_headerHeight = value;

                if(m_headerArea != null)
                    m_headerArea.Height = new GUIAlignmentInput(this.HeaderHeight);

                this.UpdateHeaderHeight();
            }
        }

        /// <summary>
        /// Forwarded to the track panel when one exists; SetupUI copies the current value into the
        /// panel it creates.
        /// </summary>
        [CSS("allow_move_to_existing_key", "whether keys can be moved to the location of existing keys", eCSSMode.Style)]
        public bool AllowMoveToExistingKey
        {
            get { return m_allowMoveToExistingKey; }
            set
            {
                m_allowMoveToExistingKey = value;

                if(this.TrackPanel != null)
                    this.TrackPanel.AllowMoveToExistingKey = value;
            }
        }
        /// <summary>
        /// Same forwarding pattern as AllowMoveToExistingKey: stored here and pushed to the track
        /// panel whenever it exists.
        /// </summary>
        [CSS("push_adjacent_keys", "whether resizing should push other keys", eCSSMode.Style)]
        public bool PushAdjacentKeys
        {
            get { return m_pushAdjacentKeys; }
            set
            {
                m_pushAdjacentKeys = value;

                if (this.TrackPanel != null)
                    this.TrackPanel.PushAdjacentKeys = value;
            }
        }

        /// <summary>
        /// Also used by RenderIndicators for the tick lines, besides being forwarded to the track
        /// panel.
        /// </summary>
        [CSS("tick_indicator_color", "sets the color of the indicator line", eCSSMode.Style)]
        public Colour TickIndicatorColor
        {
            get { return m_tickIndicatorColor; }
            set
            {
                m_tickIndicatorColor = value;

                if (this.TrackPanel != null)
                    this.TrackPanel.TickIndicatorColor = value;
            }
        }

        /// <summary>
        /// Colour of the tall lines RenderIndicators draws from under the timeline strip down to
        /// the panel bottom at each labelled step.
        /// </summary>
        [CSS("track_bg_indicator_colour", "sets the colour of the track background indicators", eCSSMode.Style)]
        public Colour TrackBgIndicatorColour { get; set; }

        /// <summary>
        /// The unzoomed key width. Setting it overwrites the current KeyframeWidth, and
        /// UpdateZoomBar reads it when deriving the zoomed width.
        /// </summary>
        [CSS("key_width", "sets the width of keyframes", eCSSMode.Style)]
        public GUIAlignmentInput KeyframeWidthInitial { get { return m_keyframeWidthInitial; } set { if (m_keyframeWidthInitial == value) return; m_keyframeWidthInitial = value; this.KeyframeWidth = m_keyframeWidthInitial; } }

        /// <summary>
        /// Pixel size of the empty buffer before key 0; KeyframeOffsetKey converts it to keys.
        /// </summary>
        [CSS("key_offset", "sets the key offset in the dopesheet", eCSSMode.Style)]
        public GUIAlignmentInput KeyframeOffset { get { return m_keyframeOffset; } set { if (m_keyframeOffset == value) return; m_keyframeOffset = value; this.UpdateKeyframeOffset(); } }
        /// <summary>
        /// The left buffer expressed in keys and never below 1. Example: a 32-pixel offset with a
        /// 16-pixel key gives 2; an 8-pixel offset gives 0.5, which is raised to 1; a zero width
        /// gives infinity or NaN, which falls back to 1. Doubled, it pads Length when the full
        /// scroll width is computed.
        /// </summary>
        public float KeyframeOffsetKey
        {
            get
            {
                float offsetcalc = this.KeyframeOffset.CalculateValue() / this.KeyframeWidth.CalculateValue();
                if (float.IsInfinity(offsetcalc) || float.IsNaN(offsetcalc)) offsetcalc = 1;
                return Math.Max(1, offsetcalc);
            }
        }

        /// <summary>
        /// In UpdateTimeline this multiplies the width of the per-second digit string to give the
        /// spacing each subdivision label needs; the constructor sets it to 3.
        /// </summary>
        [CSS("timeline_subdiv_padding_multiplier", "multiplier applied to timeline subdiv spacing when calculating how many frame subdivs can be placed between second values", eCSSMode.Style)]
        public int TimestampSubdivPaddingMultiplier { get; set; }

        /// <summary>
        /// True while the range pins are shown; when false, VisibleRange no longer moves them.
        /// </summary>
        private bool m_showVisibleRange = true;

        /// <summary>
        /// Current zoomed key width in pixels. UpdateZoomBar sets it on every run, so a value
        /// assigned from outside lasts only until the next zoom update.
        /// </summary>
        public GUIAlignmentInput KeyframeWidth
        {
            get { return m_keyframeWidth; }
            set
            {
                if (m_keyframeWidth == value) return;

                m_keyframeWidth = value;

                if (this.TrackPanel != null)
                {
                    this.TrackPanel.KeyframeWidth = value;
                }

                // Adjust overall length
                if (this.m_headerArea != null)
                {
                    // KeyframeOffsetKey is read after the new width is stored, so the buffer is
                    // measured in the new key size. Example: Length 100, KeyframeOffsetKey 1 and
                    // width 16 give (100 + 2) * 16 = 1632 pixels.
                    this.m_headerArea.Width = new GUIAlignmentInput(
                        (m_length + (this.KeyframeOffsetKey * 2)) * this.KeyframeWidth.value,
                        eGUIAlignmentMode.Pixel,
                        true
                    );

                    if (this.m_headerArea.parent != null)
                    {
                        this.m_headerArea.parent.EarlyUpdateChildGadget(this.m_headerArea, true, true);
                    }
                }

                // Pin pixel positions depend on the key width, so every pin is placed again.
                foreach (DopeSheetTimelinePin pin in m_timelinePins)
                {
                    this.UpdatePin(pin);
                }

                // The offset in keys changes with the width, so the track panel gets the
                // recomputed value last.
                this.UpdateKeyframeOffset();
            }
        }


        /// <summary>
        /// The setter writes to TrackPanel without a null check, so it needs SetupUI to have run.
        /// Range pins are clamped against the old length before anything that reads pin positions
        /// runs.
        /// </summary>
        [CSS("length", "the length of the dope sheet in keys", eCSSMode.Style)]
        public float Length
        {
            get { return m_length; }
            set
            {
                if (m_length == value) return;

                float oldLength = m_length;

                m_length = value;

                this.TrackPanel.Length = value;
                this.UpdateKeyframeOffset();

                // A range end that sat exactly on the old length follows the new length. Example:
                // with end 100, going from 100 to 120 moves it to 120; an end at 80 stays unless
                // the new length drops below 80.
                this.UpdateRangePinsWithinLength(oldLength, m_length);

                // A length of zero or less clears the minimum widths instead of setting a
                // zero-pixel one.
                if (m_length <= 0)
                {
                    this.ResizeWidth(null);
                }
                else
                {
                    // Minimum width is the keys plus two keys of padding. Example: width 16 and
                    // length 50 give 16 * 50 + 32 = 832 pixels.
                    this.ResizeWidth(new GUIAlignmentInput(
                        (KeyframeWidth.value * m_length) + (KeyframeWidth.value * 2),
                        eGUIAlignmentMode.Pixel, false)
                    );
                }

                foreach (DopeSheetTimelinePin pin in m_timelinePins)
                {
                    this.UpdatePin(pin);
                }
                this.UpdateTimeline();
                this.UpdateZoomBar();
            }

        }

        /// <summary>
        /// Repeats the Length setter's layout work for the current length, without the
        /// unchanged-value early return and without clamping the range pins.
        /// </summary>
        public void RefeshUI()
        {
            this.TrackPanel.Length = this.m_length;
            this.UpdateKeyframeOffset();
            
            if (this.m_length <= 0)
            {
                this.ResizeWidth(null);
            }
            else
            {
                this.ResizeWidth(new GUIAlignmentInput(
                    (KeyframeWidth.value * m_length) + (KeyframeWidth.value * 2),
                    eGUIAlignmentMode.Pixel, false)
                );
            }
            foreach (DopeSheetTimelinePin pin in m_timelinePins)
            {
                this.UpdatePin(pin);
            }
            this.UpdateTimeline();
            this.UpdateZoomBar();
        }

        public float PlaybackSpeed
        {
            get { return m_playbackSpeed; }
            set
            {
                if (m_playbackSpeed == value) return;

                m_playbackSpeed = value;
            }
        }

        /// <summary>
        /// Inset used by RenderIndicators and UpdateTimeline on both sides, and by RenderBorders
        /// for the left edge.
        /// </summary>
        [CSS("border_thickness", "Thickness of the outer border for this panel", eCSSMode.Style)]
        public GUIAlignmentInput BorderThickness
        {
            get{ return m_borderThickness; }
            set{ m_borderThickness = value; }
        }

        [CSS("border_colour", "Colour of the outer border for this panel", eCSSMode.Style)]
        public Colour BorderColour
        {
            get{ return m_borderColour; }
            set{ m_borderColour = value; }
        }

        /// <summary>
        /// x is the start key and y the end key of the range; null means the whole length.
        /// </summary>
        public point VisibleRange
        {
            get
            {
                return m_visibleRange;
            }

            set
            {
                this.m_visibleRange = value;

                if (m_showVisibleRange)
                {
                    // Moving the pins fires their Key change handlers, and those would call
                    // UpdateVisibleRangeValue and re-enter this setter; the flag makes them return
                    // at once.
                    this.m_ignoreRangeChanged = true;
                    if (value != null)
                    {
                        this.PinRangeStart.Key = value.x;
                        this.PinRangeEnd.Key = value.y;
                    }
                    else
                    {
                        // A null range maps the pins to the full span, 0 to Length.
                        this.PinRangeStart.Key = 0;
                        this.PinRangeEnd.Key = this.Length;
                    }
                    this.m_ignoreRangeChanged = false;
                }

                // Each pin is given the new VisibleRange through UpdatePin.
                foreach (DopeSheetTimelinePin pin in m_timelinePins)
                {
                    this.UpdatePin(pin);
                }

                this.OnPropertyChanged(this.GetCallerName<point>(() => this.VisibleRange));
            }
        }

        /// <summary>
        /// Toggling removes the range pins from m_timelinePins, so RenderPins and UpdatePin skip
        /// them, or adds them back through AddPin. VisibleRange also stops moving them while
        /// hidden.
        /// </summary>
        [CSS("show_visible_range", "True to show the range pins, otherwise false",  eCSSMode.Style)]
        public bool ShowVisibleRange
        {
            get
            {
                return this.m_showVisibleRange;
            }

            set
            {
                if (this.m_showVisibleRange == value)
                    return;

                this.m_showVisibleRange = value;

                // RemovePin takes a pin out of the list and drops its PinPropertyChanged handler,
                // but leaves it as a child of the header area.
                if (value == false)
                {
                    this.RemovePin(this.PinRangeStart);
                    this.RemovePin(this.PinRangeEnd);
                }
                else
                {
                    this.AddPin(this.PinRangeStart);
                    this.AddPin(this.PinRangeEnd);
                }
            }
        }

        /// <summary>
        /// Applied by the IsLayoutEmpty setter. Changing it here only requests a render and does
        /// not reapply StyleName.
        /// </summary>
        [CSS("empty_style", "Style to apply when the sequence is empty (no tracks)",  eCSSMode.Style)]
        public string EmptyStyle
        {
            get
            {
                return m_emptyStyle;
            }
            set
            {
                if (m_emptyStyle == value)
                    return;

                m_emptyStyle = value;

                this.RequireRender = true;
            }
        }

        [CSS("normal_style", "Style to apply when the sequence is not empty (has tracks)",  eCSSMode.Style)]
        public string NormalStyle
        {
            get
            {
                return m_normalStyle;
            }
            set
            {
                if (m_normalStyle == value)
                    return;

                m_normalStyle = value;

                this.RequireRender = true;
            }
        }
 
        [CSS("timeline_bg_colour", "Timeline background colour", eCSSMode.Style)]
        public Colour TimelineBgColour 
        { 
            get { return m_timelineBgColour; } 
            set 
            {
                if (m_timelineBgColour == value)
                    return;

                m_timelineBgColour = value;
                RequireRender = true;
            } 
        }

        [CSS("timeline_seek_bg_colour", "Timeline seek bar background colour", eCSSMode.Style)]
        public Colour TimelineSeekBgColour 
        { 
            get { return m_timelineSeekBarColour; } 
            set
            {
                if (m_timelineSeekBarColour == value)
                    return;

                m_timelineSeekBarColour = value;
                RequireRender = true;
            }
        }

        [CSS("panel_bg_colour", "panel background colour", eCSSMode.Style)]
        public Colour PanelBGColour { get; set; }

        /// <summary>
        /// Any change reruns UpdateZoomBar.
        /// </summary>
        [CSS("tracks_key_padding", "Track key padding", eCSSMode.Style)]
        public int TrackKeyPadding 
        {
            get
            {
                return m_trackKeyPadding;
            }
            set
            {
                if (m_trackKeyPadding == value)
                    return;

                m_trackKeyPadding = value;

                UpdateZoomBar();
            }
        }


        /// <summary>
        /// Distance in window coordinates between the press point and the current mouse position
        /// that turns a pending left drag into a box selection; the constructor sets 10.
        /// </summary>
        [CSS("min_drag_distance", "The minimum distance required for a user to drag in order to go into box selection mode", eCSSMode.Style)]
        public int MinDragDistance { get; set; }


        /// <summary>
        /// Fill colour RenderSelection uses for the box; the constructor sets a half-transparent
        /// blue.
        /// </summary>
        [CSS("drag_box_colour", "The colour used for the drag box", eCSSMode.Style)]
        public Colour DragSelectBoxColour { get; set; }


        /// <summary>
        /// Mirror of the track panel's key selection, kept by the handlers in the Key Selection
        /// Events region. It is null until the first selection event arrives.
        /// </summary>
        public List<DopeSheetKey> SelectedKeys { get; private set; }
        /// <summary>
        /// Mirror of the track panel's track selection. Tracks are compared with Contains, so the
        /// same track is not added twice.
        /// </summary>
        public List<IDopeSheetModel> SelectedTracks { get; private set; }

        /// <summary>
        /// True while a left-button box selection is active, after the mouse has moved
        /// MinDragDistance.
        /// </summary>
        public bool IsDragging { get; private set; }        
        /// <summary>
        /// Left button is down but has not moved far enough to count as a box drag.
        /// </summary>
        public bool StartedDragging { get; private set; }  
        /// <summary>
        /// Middle button is down; mouse moves scroll the view instead of selecting.
        /// </summary>
        public bool IsPanning { get; private set; }  

        /// <summary>
        /// Range pins mark the visible or playback region in keys; zoom pins hold fractions from 0
        /// to 1 on the zoom bar.
        /// </summary>
        public readonly StartRangePin PinRangeStart = new StartRangePin();
        public readonly EndRangePin PinRangeEnd = new EndRangePin();
        public readonly ZoomStartPin PinZoomStart = new ZoomStartPin();
        public readonly ZoomEndPin PinZoomEnd = new ZoomEndPin();

        /// <summary>
        /// Kept sorted after each AddPin. RenderPins relies on that order when it hides duplicate
        /// key numbers by checking only later pins.
        /// </summary>
        private readonly List<DopeSheetTimelinePin> m_timelinePins = new List<DopeSheetTimelinePin>();
        /// <summary>
        /// Pins living on the zoom bar background; UpdateZoomBar and LayoutUpdated set their pixel
        /// Length.
        /// </summary>
        private readonly List<DopesheetZoomPin> m_zoomPins = new List<DopesheetZoomPin>();

        /// <summary>
        /// Owning dope sheet; its Hierarchy is scrolled vertically while panning.
        /// </summary>
        private readonly DopeSheet m_dopeSheet;
        private GUIBase m_headerArea;
        private Colour m_tickIndicatorColor;
        private GUIAlignmentInput m_keyframeWidth;
        private GUIAlignmentInput m_headerHeight;
        private point m_visibleRange;
        private float m_length;
        /// <summary>
        /// Set while this class moves the range pins itself, so their Key handlers don't feed the
        /// change back into VisibleRange.
        /// </summary>
        private bool m_ignoreRangeChanged = false;
        /// <summary>
        /// Line-list builder shared by RenderIndicators and RenderPins, which each call End and
        /// Reset on it before returning after drawing.
        /// </summary>
        private PrimitiveBuilder<VertexFormatXYC> m_prims;
        private Colour m_timelineBgColour;
        private Colour m_timelineSeekBarColour;
        private Colour m_borderColour;
        private GUIAlignmentInput m_timelineBgHeight;
        /// <summary>
        /// Height of the tick marks in the timeline; subdivision ticks use the lower half of it.
        /// </summary>
        private GUIAlignmentInput m_timelineIndicatorHeight;
        /// <summary>
        /// Vertical position of the ticks; timestamp text is drawn one font height above it.
        /// </summary>
        private GUIAlignmentInput m_timelineIndicatorYOffset;
        private GUIAlignmentInput m_borderThickness = new GUIAlignmentInput();
        /// <summary>
        /// Mouse drag positions. The Abs pair are window coordinates, used for the drag distance
        /// and the selection's vertical bounds; the Rel pair are panel coordinates, used for
        /// drawing the box and for the horizontal key bounds.
        /// </summary>
        private point m_mouseDragStartAbs = new point(0, 0);
        private point m_mouseDragEndAbs = new point(0, 0);        
        private point m_mouseDragStartRel = new point(0, 0);
        private point m_mouseDragEndRel = new point(0, 0);
        /// <summary>
        /// Separate builder for the three border lines, sized for four segments.
        /// </summary>
        private PrimitiveBuilder<VertexFormatXYC> m_borderLines;
        private string m_normalStyle;
        private string m_emptyStyle;
        private readonly FontTTF m_font;
        private GUIBase m_zoomBarBg;
        /// <summary>
        /// Set by a left press on the zoom bar background so that later moves keep recentring the
        /// range.
        /// </summary>
        private bool m_zoomBarBgIsDragging = false;
        private DopesheetZoomBar m_zoomBar;
        /// <summary>
        /// Set while UpdateZoomBar scrolls the panel itself, so OnTrackScroll does not turn that
        /// scroll back into a pin move.
        /// </summary>
        private bool m_ignoreScrollEvent = false;
        private int m_trackKeyPadding;
        /// <summary>
        /// Re-entrancy guard for ZoomPin_PropertyChanged, since UpdateZoomBar assigns zoom pin keys
        /// itself.
        /// </summary>
        private bool m_ignoreZoomChanged = false;
        private GUIAlignmentInput m_keyframeWidthInitial;
        private GUIAlignmentInput m_keyframeOffset = new GUIAlignmentInput();

        /// <summary>
        /// Upper limit in pixels for a zoomed key width. UpdateZoomBar caps the width here, and
        /// ZoomBarEnabled turns zoom off when every key fits even at this width.
        /// </summary>
        [CSS("max_key_width", "The minimum range between subdivisions in the timeline", eCSSMode.Style)]
        public GUIAlignmentInput KeyWidthMax { get; set; }

        /// <summary>
        /// Fill drawn over the part of the timeline strip covered by the range pins when the range
        /// is narrower than the full length.
        /// </summary>
        [CSS("playback_region_overlay_colour", "The overlay colour used when drawing the playback region overlay", eCSSMode.Style)]
        public Colour PlaybackRegionOverlayColour { get; set; }

        private float m_playbackSpeed;
        private eSequenceTimeUnits m_timeUnits;
        private float m_timeUnitsMultiplier;
        /// <summary>
        /// Keys between labelled ticks, as set by UpdateTimeline; RenderIndicators skips drawing
        /// when it is 0 or NaN.
        /// </summary>
        private float m_timelineFrameStep;
        /// <summary>
        /// Pixel width of the widest timestamp label for the current units.
        /// </summary>
        private float m_timelineTimestampWidth;
        /// <summary>
        /// Scroll position divided by the full scroll width, used by RenderIndicators as the first
        /// tick's timestamp.
        /// </summary>
        private float m_timelineStartKey;
        /// <summary>
        /// Number of subdivisions drawn between labelled seconds in Time mode; 0 or 1 draws none.
        /// </summary>
        private int m_timelineTimestampSubdivs;

        private bool m_allowMoveToExistingKey;
        private bool m_pushAdjacentKeys;

        private bool m_readOnly;

        /// <summary>
        /// Switches the timeline between second labels and frame labels and recomputes the step
        /// right away.
        /// </summary>
        public eSequenceTimeUnits TimeUnits
        {
            get { return m_timeUnits; }
            set
            {
                m_timeUnits = value;
                UpdateTimeline();
            }
        }
        /// <summary>
        /// Frames per second: in Time mode frame counts are divided by this to get seconds, and
        /// subdivision labels count frames within a second.
        /// </summary>
        public float TimelineFPSMultiplier
        {
            get { return m_timeUnitsMultiplier; }
            set
            {
                m_timeUnitsMultiplier = value;
                UpdateTimeline();
            }
        }

        /// <summary>
        /// Wraps the live list rather than a snapshot, so later AddPin and RemovePin calls show
        /// through it.
        /// </summary>
        public IReadOnlyCollection<DopeSheetTimelinePin> Pins { get { return new System.Collections.ObjectModel.ReadOnlyCollection<DopeSheetTimelinePin>(m_timelinePins); } }
        /// <summary>
        /// Forwarded to the track panel and also checked by the drag-accept handler set in the
        /// constructor.
        /// </summary>
        public bool ReadOnly
        {
            get { return m_readOnly; }
            set
            {
                if (value == m_readOnly)
                    return;

                m_readOnly = value;

                if (this.TrackPanel != null)
                    TrackPanel.ReadOnly = value;
            }
        }

        private bool m_isLayoutEmpty;
        /// <summary>
        /// Switching to empty swaps in EmptyStyle, disables the zoom bar look, hides the zoom bar
        /// and its pins, and turns off mouse handling. Pin rendering, zoom bar marks and header
        /// clicks also return early while it is true.
        /// </summary>
        public bool IsLayoutEmpty
        {
            get
            {
                return m_isLayoutEmpty;
            }
            set
            {
                if (value == m_isLayoutEmpty)
                    return;

                m_isLayoutEmpty = value;
                StyleName = m_isLayoutEmpty ? EmptyStyle : NormalStyle;
                if (m_zoomBarBg != null)
                    m_zoomBarBg.StyleName = m_isLayoutEmpty ? "dope_sheet_zoom_bar_bg_disabled" : "dope_sheet_zoom_bar_bg";
                if (m_zoomBar != null)
                    m_zoomBar.AllowRender = !m_isLayoutEmpty;
                if (PinZoomStart != null)
                    PinZoomStart.AllowRender = !m_isLayoutEmpty;
                if (PinZoomEnd != null)
                    PinZoomEnd.AllowRender = !m_isLayoutEmpty;
                RequireRender = true;
                HandleMouseEvents = !m_isLayoutEmpty;
            }
        }

        /// <summary>
        /// The background gadget passed to SetupZoomBar; null before that call.
        /// </summary>
        public GUIBase ZoomBar { get { return m_zoomBarBg; } }

        /// <summary>
        /// KeyframeWidth and HeaderHeight are assigned before SetupUI, so their setters see no
        /// track panel or header and only store values; SetupUI then copies them across. The font
        /// is fetched after FontSize is set so it uses that size.
        /// </summary>
        public DopeSheetPanel(DopeSheet _dopesheet)
        {
            this.m_dopeSheet = _dopesheet;

            // Basic Layout Paramters For the panel
            this.Left = new GUIAlignmentInput() { value = 0, mode = eGUIAlignmentMode.Pixel, snapToInt = false };
            this.Top = new GUIAlignmentInput() { value = 0, mode = eGUIAlignmentMode.Pixel, snapToInt = false };
            this.Right = new GUIAlignmentInput() { value = 0, mode = eGUIAlignmentMode.Pixel, snapToInt = false };
            this.Bottom = new GUIAlignmentInput() { value = 0, mode = eGUIAlignmentMode.Pixel, snapToInt = false };

            this.KeyframeWidth = new GUIAlignmentInput() { value = 16, mode = eGUIAlignmentMode.Pixel, snapToInt = true };
            this.HeaderHeight = new GUIAlignmentInput() { value = 48, mode = eGUIAlignmentMode.Pixel, snapToInt = true };

            this.FontSize = 7;

            this.m_prims = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 256, "Dope sheet keyframe column");

            m_font = FontManager.GetFont(IDE.DefaultFont, FontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName);
            this.m_timelineBgColour = (Colour)"#FF303031";
            this.m_timelineSeekBarColour = (Colour)"#FF3D3D3E";
            m_timelineBgHeight = new GUIAlignmentInput() { value = 33, mode = eGUIAlignmentMode.Pixel, snapToInt = true };
            m_timelineIndicatorHeight = new GUIAlignmentInput() { value = 10, mode = eGUIAlignmentMode.Pixel, snapToInt = true };
            m_timelineIndicatorYOffset = new GUIAlignmentInput() { value = 12, mode = eGUIAlignmentMode.Pixel, snapToInt = true };
            m_borderLines = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 4 * 2, "DopeSheetPanel::BorderLines");
            this.MinDragDistance = 10;
            this.DragSelectBoxColour = new Colour(0, 0.5f, 1, 0.5f);

            this.TimestampSubdivPaddingMultiplier = 3;

            // SetupUI has to come first because SetupEvents subscribes to events on the TrackPanel
            // that SetupUI creates.
            this.SetupUI();
            this.SetupEvents();

            this.OnMouseUp.DoEveryTime(DopeSheetPanel_MouseUp);
            this.OnMouseDown.DoEveryTime(DopeSheetPanel_MouseDown);
            this.OnMouseMove.DoEveryTime(DopeSheetPanel_MouseMove);
            this.OnMouseWheel.DoEveryTime(DopeSheetPanel_MouseWheel);

            this.StyleName = "dope_sheet_panel";

            this.OnLayoutUpdate.DoEveryTime(this.LayoutUpdated);
            this.OnPostRender.DoEveryTime(RenderIndicators);
            this.OnPostRender.DoEveryTime(RenderPins);
            this.OnPostRender.DoEveryTime(this.RenderBorders);
            this.OnPostRender.DoEveryTime(this.RenderSelection);
            this.OnScroll.DoEveryTime(this.OnTrackScroll);
            // Resizes and layout updates recompute the timeline step so tick spacing fits the
            // current width.
            this.OnResize.DoEveryTime((_sizes, _alignment, _newSize) => { UpdateTimeline(); });
            this.OnLayoutUpdate.DoEveryTime((_upd, _content, _clip) => { UpdateTimeline(); });

            m_ignoreScrollEvent = false;
            // Dragged gadgets are accepted only when not read-only and at least one gadget is
            // being dragged.
            OnWillAcceptDragGadget.DoEveryTime((_gadgets, _mx, _my) =>
            {
                return ReadOnly ? false : _gadgets.Count > 0;
            });
        }

        /// <summary>
        /// Builds the header area at full width and HeaderHeight tall, then the track panel inside
        /// its container; the header is added as a child before the container. Range pins go into
        /// the header, so KeyframeWidth has to be set beforehand for UpdatePin to place them.
        /// </summary>
        private void SetupUI()
        {
            this.m_headerArea = new GUIBase();

            this.m_headerArea.Left = new GUIAlignmentInput() { value = 0, mode = eGUIAlignmentMode.Pixel, snapToInt = false };
            this.m_headerArea.Top = new GUIAlignmentInput() { value = 0, mode = eGUIAlignmentMode.Pixel, snapToInt = false };
            this.m_headerArea.Width = new GUIAlignmentInput() { value = 100, mode = eGUIAlignmentMode.Percentage, snapToInt = false };
            this.m_headerArea.Height = new GUIAlignmentInput(this.HeaderHeight);

            this.m_headerArea.OnMouseDown.DoEveryTime(this.HeaderArea_OnMouseDown);

            this.TrackPanel = new DopeSheetTrackPanel();
            TrackPanel.ReadOnly = ReadOnly;
            this.TrackPanel.DopeSheetPanel = this;

            this.TrackPanelContainer = new ScrollPanel();
            this.TrackPanelContainer.Left = new GUIAlignmentInput() { value = 0, mode = eGUIAlignmentMode.Pixel, snapToInt = false };
            this.TrackPanelContainer.Top = new GUIAlignmentInput() { value = 0, mode = eGUIAlignmentMode.Pixel, snapToInt = false };

            this.TrackPanelContainer.ScrollPanelFlags = eScrollPanelFlags.None;
            this.TrackPanelContainer.HandleMouseEvents = false;
            this.TrackPanelContainer.AddChildGadget(this.TrackPanel);

            this.AddChildGadget(this.m_headerArea);
            this.AddChildGadget(this.TrackPanelContainer);

            // AddPin already registers PinPropertyChanged; the extra handler keeps VisibleRange in
            // step when this pin's Key changes.
            this.AddPin(this.PinRangeStart);
            this.PinRangeStart.PropertyChanged.DoEveryTime(this.StartRange_PropertyChanged);
            this.AddPin(this.PinRangeEnd);
            this.PinRangeEnd.PropertyChanged.DoEveryTime(this.EndRange_PropertyChanged);

            // Load the values into the GUIItems
            this.TrackPanel.TickIndicatorColor = this.TickIndicatorColor;
            this.TrackPanel.KeyframeWidth = this.KeyframeWidth;
            this.TrackPanel.AllowMoveToExistingKey = this.AllowMoveToExistingKey;
            this.TrackPanel.PushAdjacentKeys = this.PushAdjacentKeys;
        }

        /// <summary>
        /// Wires up the zoom bar background passed in. Zoom pins get the bar's content width as
        /// their pixel Length and keys from 0 to 1.
        /// </summary>
        public void SetupZoomBar(GUIBase _parentBar)
        {
            this.m_zoomBarBg = _parentBar;
            this.m_zoomBarBg.HandleMouseEvents = true;
            this.m_zoomBarBg.OnMouseDown.DoEveryTime(this.OnZoomBarBgMouseDown);
            this.m_zoomBarBg.OnMouseUp.DoEveryTime(this.OnZoomBarBgMouseUp);
            this.m_zoomBarBg.OnMouseMove.DoEveryTime(this.OnZoomBarBgMouseMoved);
            this.m_zoomBarBg.OnPostRender.DoEveryTime(this.OnZoomBarBgRender);
            this.m_zoomBar = new DopesheetZoomBar();
            this.m_zoomBar.BarDragged.DoEveryTime(this.OnZoomBarDragged);
            this.m_zoomBar.OnMouseLeftDoubleClick.DoEveryTime(this.OnZoomBarDoubleClicked);
            this.m_zoomBarBg.AddChildGadget(this.m_zoomBar);

            this.PinZoomStart.Length = this.m_zoomBarBg.RelativeContentRect.w;
            this.PinZoomStart.Min = 0;
            this.PinZoomStart.Max = 1;
            // Initial keys are set before the PropertyChanged handlers are attached, so they don't
            // start UpdateZoomBar while the bar is only half set up.
            this.PinZoomStart.Key = 0;
            this.PinZoomStart.PropertyChanged.DoEveryTime(this.ZoomPin_PropertyChanged);
            this.AddZoomPin(this.PinZoomStart);
            this.PinZoomEnd.Length = this.m_zoomBarBg.RelativeContentRect.w;
            this.PinZoomEnd.Min = 0;
            this.PinZoomEnd.Max = 1;
            this.PinZoomEnd.Key = 1;
            this.PinZoomEnd.PropertyChanged.DoEveryTime(this.ZoomPin_PropertyChanged);
            this.AddZoomPin(this.PinZoomEnd);

            // One explicit update sizes the bar, then the header height is recomputed now that the
            // zoom bar's height can be subtracted.
            this.UpdateZoomBar();
            this.UpdateHeaderHeight();
        }

        /// <summary>
        /// Pushes the buffer in keys to the track panel; it is called whenever the key width,
        /// offset or length changes.
        /// </summary>
        private void UpdateKeyframeOffset()
        {
            if (this.TrackPanel != null)
            {
                this.TrackPanel.KeyframeOffset = this.KeyframeOffsetKey;
            }
        }

        /// <summary>
        /// Zoom is enabled only when the whole length plus both buffers, drawn at KeyWidthMax, is
        /// at least as wide as the panel. Example: Length 98 and KeyframeOffsetKey 1 give 100 keys;
        /// at a 20-pixel maximum that is 2000 pixels, so a 1500-pixel panel enables zoom and a
        /// 2500-pixel one does not.
        /// </summary>
        private bool ZoomBarEnabled()
        {
            // This is to put a bandaid on zoom bar auto hide issue in UpdateZoomBar
            if (m_zoomBar == null || PinZoomStart == null || PinZoomEnd == null)
                return false;

            float w = Length + (this.KeyframeOffsetKey * 2);
            float totalWidct = this.RelativeContentRect.w;
            if (KeyWidthMax.CalculateValue() * w < totalWidct)
                return false;

            return true;
        }

        /// <summary>
        /// Turns the zoom pin fractions into a keyframe width, the zoom bar's position and size,
        /// and a horizontal scroll value, then notifies listeners. Each step reads values set by
        /// the previous one, so the order matters.
        /// </summary>
        internal void UpdateZoomBar()
        {
            // This is to put a bandaid on zoom bar auto hide issue
            if (m_zoomBar == null || PinZoomStart == null || PinZoomEnd == null)
                return;

            // With zoom disabled the pins are forced to the full range, 0 to 1.
            bool zoomBarEnabled = ZoomBarEnabled();
            if (!zoomBarEnabled)
            {
                PinZoomStart.Key = 0;
                PinZoomEnd.Key = 1;
            }

            // Keeps the pins from crossing: the start may go no further than just before the end,
            // minus two pin widths in fraction units. Example: 8-pixel pins on a 400-pixel length
            // give a gap of 0.04 plus 0.0001.
            float maxStart = PinZoomEnd.Key + -0.0001f;
            if (PinZoomEnd.Length != 0)
                maxStart -= (PinZoomEnd.Width.CalculateValue() / PinZoomEnd.Length) * 2;
            PinZoomStart.Max = maxStart;

            float minEnd = PinZoomStart.Key - -0.0001f;
            if (PinZoomStart.Length != 0)
                minEnd += (PinZoomStart.Width.CalculateValue() / PinZoomStart.Length) * 2;
            PinZoomEnd.Min = minEnd;

            // w is the total width in keys including both buffers. initialWidth cancels out, so
            // calculatedWidth is totalWidth / w / (end - start). Example: a 1000-pixel panel, 100
            // keys and pins at 0.25 and 0.75 give 1000 / 100 * 2 = 20 pixels per key.
            float w = Length + (this.KeyframeOffsetKey * 2);
            float visibleRatio = 1.0f / (PinZoomEnd.Key - PinZoomStart.Key);
            float initialWidth = this.KeyframeWidthInitial.CalculateValue();
            float totalWidth = this.RelativeContentRect.w;
            float visibleCount = totalWidth / (initialWidth * w);
            float maxWidth = KeyWidthMax.CalculateValue();
            float calculatedWidth = initialWidth * visibleCount * visibleRatio;

            // When the width would exceed KeyWidthMax, the pins are pushed apart until the range
            // fits at the maximum width. countForKey is the fraction visible at that width; for
            // example 1000 / (20 * 100) = 0.5. If spreading would push a pin past its limit, that
            // pin is pinned to the limit and the other is placed countForKey away.
            if (calculatedWidth > maxWidth && zoomBarEnabled)
            {
                // need to zoom in
                float halved = (calculatedWidth - maxWidth) / w * 0.5f;
                float countForKey = totalWidth / (maxWidth * w);
                if (PinZoomStart.Key - halved < PinZoomStart.Min)
                {
                    // start clashes
                    PinZoomStart.Key = PinZoomStart.Min;
                    PinZoomEnd.Key = PinZoomStart.Key + countForKey;
                }
                else if (PinZoomEnd.Key + halved > PinZoomEnd.Max)
                {
                    // end clashes
                    PinZoomEnd.Key = PinZoomEnd.Max;
                    PinZoomStart.Key = PinZoomEnd.Key - countForKey;
                }
                else
                {
                    PinZoomStart.Key -= halved;
                    PinZoomEnd.Key += halved;
                }
                calculatedWidth = maxWidth;
            }

            // This goes through the KeyframeWidth setter, which resizes the header area,
            // repositions every pin and updates the track panel.
            this.KeyframeWidth = new GUIAlignmentInput(calculatedWidth, eGUIAlignmentMode.Pixel, false);

            // The bar starts at the middle of the start pin and its width is the distance between
            // the two pins' left edges.
            float scrollValue = PinZoomStart.Left.CalculateValue();
            float barWidth = PinZoomStart.Width.CalculateValue();
            float pinLeft = PinZoomEnd.Width.CalculateValue();
            float pinRight = PinZoomEnd.Left.CalculateValue();
            float barHeight = pinRight - scrollValue;
            this.m_zoomBar.Left =  new GUIAlignmentInput(scrollValue + (barWidth * 0.5f), eGUIAlignmentMode.Pixel, false);
            this.m_zoomBar.Width = new GUIAlignmentInput(barHeight, eGUIAlignmentMode.Pixel, false);
            if (this.m_zoomBar.parent != null)
            {
                this.m_zoomBar.parent.EarlyUpdateChildGadget(this.m_zoomBar, true, true);
            }


            // Scroll is the start fraction of the full pixel width. Example: 100 keys at 20 pixels
            // make 2000 pixels, so a start of 0.25 scrolls to 500. The flag stops OnTrackScroll
            // from moving the pins in response.
            float fullLength = w * calculatedWidth;

            m_ignoreScrollEvent = true;
            this.Scroll(eGUIDirection.Horizontal, fullLength * PinZoomStart.Key);
            m_ignoreScrollEvent = false;

            if (m_headerArea.parent != null)
            {
                m_headerArea.parent.EarlyUpdateChildGadget(m_headerArea, true, true);
            }

            // Each zoom pin's pixel length is reset to this panel's content width, then the pin is
            // laid out and redrawn.
            foreach (DopesheetZoomPin pin in m_zoomPins)
            {
                pin.Length = this.RelativeContentRect.w;

                if (pin.parent != null)
                {
                    pin.parent.EarlyUpdateChildGadget(pin, true, true);
                }
                pin.RequireRender = true;
            }

            OnZoomRangeUpdated.Throw(PinZoomStart.Key, PinZoomEnd.Key);
        }

        /// <summary>
        /// A left press on the bar background starts a drag and moves the range straight to the
        /// mouse.
        /// </summary>
        private void OnZoomBarBgMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & eMouseButtons.Left) == 0)
                return;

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

        private void OnZoomBarBgMouseMoved(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & eMouseButtons.Left) == 0)
                return;

            if (m_zoomBarBgIsDragging)
                ZoomBarMoveToMouse(_mousex);
        }

        /// <summary>
        /// Shifts the range just far enough that the clicked fraction becomes its nearer edge;
        /// clicks inside the range change nothing. Example: with a range of 0.2 to 0.4, a click at
        /// 0.7 shifts it by 0.3 to 0.5 to 0.7.
        /// </summary>
        private void ZoomBarMoveToMouse(float _mousex)
        {
            float centre = _mousex / PinZoomStart.Length;
            if (centre > PinZoomEnd.Key)
            {
                float delta = centre - PinZoomEnd.Key;
                ScrollTracksBy(delta);
            }
            else if (centre < PinZoomStart.Key)
            {
                float delta = centre - PinZoomStart.Key;
                ScrollTracksBy(delta);
            }
        }

        /// <summary>
        /// Resets to the full view; the key changes fire ZoomPin_PropertyChanged, which reruns
        /// UpdateZoomBar.
        /// </summary>
        private void OnZoomBarDoubleClicked(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            PinZoomStart.Key = 0;
            PinZoomEnd.Key = 1;
        }

        /// <summary>
        /// Zoom pins are told the new content width before the zoom is recomputed against it.
        /// </summary>
        private void LayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
        {            
            foreach (DopesheetZoomPin pin in m_zoomPins)
            {
                pin.Length = _contentArea.w;
            }

            this.UpdateZoomBar();
        }

        /// <summary>
        /// Draws a short mark on the zoom bar for each timeline pin at its key's share of Length,
        /// inset by 2 pixels. Example: key 50 of 100 on a 403-pixel bar lands at 2 + 0.5 * 400 =
        /// 202.
        /// </summary>
        private void OnZoomBarBgRender(TimeSpan _deltatime, rect _contentarea)
        {            
            if(this.IsLayoutEmpty)
                return;

            float h = this.m_zoomBar?.Height.CalculateValue() ?? 0;
            float yOffset = (_contentarea.h - h) * 0.5f;
            foreach (DopeSheetTimelinePin pin in m_timelinePins)
            {
                float x = 2 + (pin.Key / this.Length) * (_contentarea.w - 3);

                SolbeTec.Graphics.Scene.DrawLine(x, yOffset, x, yOffset + h, 1, pin.LineColor);
            }
        }

        /// <summary>
        /// The track container sits at the header height minus the zoom bar height. For example, a
        /// 48-pixel header and a 16-pixel bar give 32; before SetupZoomBar the bar height counts as
        /// 0.
        /// </summary>
        private void UpdateHeaderHeight()
        {
            // We modify the track panels top value to offset the scroll
            if (this.TrackPanelContainer != null)
            {
                float h = this.HeaderHeight.CalculateValue();
                float zoomBarHeight = this.m_zoomBarBg?.Height.CalculateValue() ?? 0;
                this.TrackPanelContainer.Top = new GUIAlignmentInput(h - zoomBarHeight, eGUIAlignmentMode.Pixel, false);
            }
        }
        #region Key Selection Methods
        private void SelectionUpdateMouseDragPositions(float _mousex, float _mousey, ref point _relative, ref point _absolute)
        {
            // The absolute position is relative to the whole window, the relative one to this gadget.
            // The relative position is used for rendering, the absolute one keeps the mouse location stable across resizes.
            _absolute.x = _mousex;
            _absolute.y = _mousey;
            this.Layout.ConvertScreenPositionToRelative(_mousex, _mousey, out float relativeX, out float relativeY);
            _relative.x = relativeX;
            _relative.y = relativeY;
        }

        /// <summary>
        /// Zeroes the existing points in place; these fields are the ones passed by ref to
        /// SelectionUpdateMouseDragPositions.
        /// </summary>
        private void SelectionResetMouseDragPositions()
        {
            m_mouseDragEndRel.x = m_mouseDragEndRel.y = 0;
            m_mouseDragEndAbs.x = m_mouseDragEndAbs.y = 0;
            m_mouseDragStartRel.x = m_mouseDragStartRel.y = 0;
            m_mouseDragStartAbs.x = m_mouseDragStartAbs.y = 0;
        }

        /// <summary>
        /// Start and end are both set to the press point, so a box starts at zero size. Left takes
        /// precedence over middle when both are held; any other button only records positions.
        /// </summary>
        public void SelectionOnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Clear the drag (this should already have been cleared...)
            SelectionResetMouseDragPositions();

            SelectionUpdateMouseDragPositions(_mousex, _mousey, ref m_mouseDragStartRel, ref m_mouseDragStartAbs);
            SelectionUpdateMouseDragPositions(_mousex, _mousey, ref m_mouseDragEndRel, ref m_mouseDragEndAbs);

            if (_buttons.HasFlag(eMouseButtons.Left))
            {
                StartedDragging = true;
            }
            else if (_buttons.HasFlag(eMouseButtons.Middle))
            {
                IsPanning = true;
            }
        }

        /// <summary>
        /// Unless the user was panning, releasing clears the key selection, and the track selection
        /// too when asked, so a click without a drag deselects everything. Keys inside the box are
        /// then selected.
        /// </summary>
        public void SelectionOnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons, bool _deselectTracks)
        {
            if(!IsPanning) {
                // Get all the elements in the bounds
                TrackPanel.DeselectAllKeys();

                if(_deselectTracks)
                    TrackPanel.DeselectAllTracks();
            }

            // Get the keys at the drag position
            // But only if we are currently dragging (and not panning)
            if (IsDragging)
            {
                // Panel x is converted to keys by adding the scroll, dividing by the key width and
                // removing the left buffer. Example: x 40, scroll 200, width 16 and a buffer of 1
                // give 240 / 16 - 1 = 14. The y bounds stay in window coordinates.
                float xStart = (m_mouseDragStartRel.x + HorizontalScrollValue) / KeyframeWidth.value - KeyframeOffsetKey;
                float xEnd = (m_mouseDragEndRel.x + HorizontalScrollValue) / KeyframeWidth.value - KeyframeOffsetKey;
                float minX = Math.Min(xStart, xEnd);
                float maxX = Math.Max(xStart, xEnd);
                float minY = Math.Min(m_mouseDragStartAbs.y, m_mouseDragEndAbs.y);
                float maxY = Math.Max(m_mouseDragStartAbs.y, m_mouseDragEndAbs.y);
                
                this.TrackPanel.SelectKeysInBounds(true, minX, maxX, minY, maxY, false);
            }

            // Every drag state is cleared so the next press starts fresh.
            SelectionResetMouseDragPositions();
            this.IsDragging = false;
            this.StartedDragging = false;
            IsPanning = false;
            this.RequireRender = true;
        }

        /// <summary>
        /// Panning uses the change since the previous move, because the end position is updated
        /// only after these deltas are read.
        /// </summary>
        public void SelectionOnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (IsPanning)
            {
                float dx = _mousex - m_mouseDragEndAbs.x;
                if (dx != 0)
                {
                    // Pixel movement becomes a fraction of the length, negated so the content
                    // follows the mouse. Example: 32 pixels at 16 pixels per key over 100 keys is
                    // 0.02.
                    float keyframeWidth = this.KeyframeWidth.CalculateValue();
                    float scrollAmountKey = dx / keyframeWidth / Length;

                    this.ScrollTracksBy(-scrollAmountKey);
                }

                float dy = _mousey - m_mouseDragEndAbs.y;
                if (dy != 0)
                {
                    // Clamp so it won't go outside the bounds
                    float result = MathHelper.Clamp(
                        m_dopeSheet.Hierarchy.VerticalScrollValue - dy,
                        m_dopeSheet.Hierarchy.TotalScrollAreaRect.top,
                        m_dopeSheet.Hierarchy.TotalScrollAreaRect.bottom - m_dopeSheet.Hierarchy.VerticalPageSize
                    );
                    m_dopeSheet.Hierarchy.Scroll(eGUIDirection.Vertical, result);
                }
            }

            SelectionUpdateMouseDragPositions(_mousex, _mousey, ref m_mouseDragEndRel, ref m_mouseDragEndAbs);

            if (IsDragging)
            {
                // Forces box re-render
                RequireRender = true;
                return;
            }
            else if (StartedDragging)
            {
                // A pending left drag becomes a box selection once the mouse is MinDragDistance
                // away from the press point in window coordinates.
                if (m_mouseDragStartAbs != null && m_mouseDragStartAbs.Distance(_mousex, _mousey) >= this.MinDragDistance)
                {
                    this.IsDragging = true;
                    this.StartedDragging = false;
                }
            }
        }
        #endregion
        #region Selection
        /// <summary>
        /// These handlers ignore the coordinates they are given and pass the window mouse position,
        /// because the selection code stores absolute positions and converts them itself.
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

        /// <summary>
        /// With the zoom hotkey held, the wheel zooms around the key under the mouse, clamped to 0
        /// to Length. With the laptop hotkey it scrolls. Both use 1% of the wheel delta as a
        /// fraction and return true to mark the wheel as handled; otherwise it returns false.
        /// </summary>
        internal bool DopeSheetPanel_MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            if (Hotkey.IsPressed("Pan Area Zoom"))
            {
                this.Layout.ConvertScreenPositionToRelative(
                    WindowManager.MouseX, WindowManager.MouseY, 
                    out float relativeX, out float relativeY);

                float centerKey = (relativeX + HorizontalScrollValue) / KeyframeWidth.value - KeyframeOffsetKey;
                centerKey = MathHelper.Clamp(centerKey, 0, Length);
                ZoomTracksBy(_wheelDelta * 0.01f, centerKey);
                return true;
            }
            if (Hotkey.IsPressed("Laptop Mode Scroll"))
            {
                // qol feature
                this.ScrollTracksBy(_wheelDelta * 0.01f);
                return true;
            }

            return false;
        }
        #endregion
        #region Zoom Bar
        /// <summary>
        /// The bar's pixel drag is converted to a fraction of the pin length before scrolling.
        /// </summary>
        private void OnZoomBarDragged(float _deltaX)
        {
            float deltaKey = _deltaX / PinZoomStart.Length;
            ScrollTracksBy(deltaKey);
        }

        /// <summary>
        /// Clamps the delta so both pins stay within their Min and Max, then moves both by the same
        /// amount, so the zoom width is kept. Example: pins at 0.6 and 0.95 with an end Max of 1
        /// turn a 0.1 delta into 0.05, giving 0.65 to 1.0.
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
        /// A positive delta narrows the range (zoom in) and a negative one widens it; the start
        /// moves by startdiff and the end by minus enddiff.
        /// </summary>
        private void ZoomTracksBy(float _deltaKey, float _centreKey = -1)
        {
            // Calculate the zoom delta based on where the mouse is over the timeline

            float startdiff = _deltaKey;
            float enddiff = _deltaKey;
            float totalwidth = PinZoomEnd.Key - PinZoomStart.Key;
            float pstart = PinZoomStart.Key;
            float pend = PinZoomEnd.Key;

            // -1 means no centre, so each side moves by the full delta and the range shrinks or
            // grows by twice it. With a centre, the delta is split by where that key sits: range
            // 0.2 to 0.6 with centre key 40 of 100 gives a ratio of 0.5, so a 0.02 delta moves
            // each side 0.01, to 0.21 and 0.59.
            if (_centreKey != -1)
            {
                _centreKey /= Length;
                float centreratio = (_centreKey - PinZoomStart.Key) / totalwidth;
                centreratio = MathHelper.Clamp(centreratio, 0, 1);

                startdiff = _deltaKey * centreratio;
                enddiff = _deltaKey * (1 - centreratio);
                // If the end would pass 1 or the start would pass 0, the excess moves to the other
                // side's share.
                float overrun = PinZoomEnd.Key - enddiff - 1;
                if (overrun > 0)
                {
                    enddiff += overrun;
                    startdiff -= overrun;
                }
                float neg = PinZoomStart.Key + startdiff;
                if (neg < 0)
                {
                    enddiff += neg;
                    startdiff -= neg;
                }
            }

            if (PinZoomStart.Key + startdiff > PinZoomStart.Max)
            {
                startdiff = PinZoomStart.Max - PinZoomStart.Key;
            }
            if (PinZoomStart.Key + startdiff < PinZoomStart.Min)
            {
                startdiff = PinZoomStart.Min - PinZoomStart.Key;
            }

            PinZoomStart.Key += startdiff;

            if (PinZoomEnd.Key - enddiff > PinZoomEnd.Max)
            {
                enddiff = -(PinZoomEnd.Max - PinZoomEnd.Key);
            }
            if (PinZoomEnd.Key - enddiff < PinZoomEnd.Min)
            {
                enddiff = -(PinZoomEnd.Min - PinZoomEnd.Key);
            }

            PinZoomEnd.Key -= enddiff;

            // If clamping made a zoom-in widen the range, both pins go back to where they started.
            if (_deltaKey > 0 && PinZoomEnd.Key - PinZoomStart.Key > totalwidth)
            {
                PinZoomStart.Key = pstart;
                PinZoomEnd.Key = pend;
            }
        }
        #endregion
        #region Timeline Utility Functions
        /// <summary>
        /// Returns a run of 9s with as many digits as the number, for measuring the widest label:
        /// 1234 gives "9999" and 0 gives "9". Integer division truncates toward zero, so -25 gives
        /// "99".
        /// </summary>
        private string GetNumberWidthMeasurementString(int _num)
        {
            string output = "9";
            while (_num / 10 != 0)
            {
                _num /= 10;
                output += "9";
            }

            return output;
        }

        /// <summary>
        /// Whole seconds become a label with fractions dropped: 75 gives "01:15s", 120 gives "02m"
        /// and 45 gives "45s".
        /// </summary>
        private string TimelineTimestampToString(float _timestamp)
        {
            int timeSecs = (int)(_timestamp % 60);
            int timeMinutes = (int)(_timestamp / 60);
            if (timeMinutes > 0)
            {
                if (timeSecs > 0)
                    return String.Format("{0}:{1}s", timeMinutes.ToString("D2"), timeSecs.ToString("D2"));
                return String.Format("{0}m", timeMinutes.ToString("D2"));
            }
            else
            {
                return String.Format("{0}s", timeSecs.ToString("D2"));
            }
        }

        /// <summary>
        /// Recomputes the step between labelled ticks and, in Time mode, the subdivision count,
        /// from the current width, key width and zoom range. RenderIndicators only draws with these
        /// values.
        /// </summary>
        public void UpdateTimeline()
        {
            if (this.PinZoomStart == null || this.PinZoomEnd == null)
                return;

            float borderThickness = m_borderThickness.CalculateValue();
            float keyframeWidth = KeyframeWidth.CalculateValue();
            float lengthWidth = this.AbsoluteContentRect.w - (borderThickness * 2) + keyframeWidth;

            // Calc timeline start timestamp
            m_timelineStartKey = this.HorizontalScrollValue / ((Length + (this.KeyframeOffsetKey * 2)) * keyframeWidth);

            switch (this.TimeUnits)
            {
                case eSequenceTimeUnits.Time:
                    m_timelineTimestampWidth = m_font.GetWidth(String.Format("999:99s"));
                    break;

                case eSequenceTimeUnits.Frames:
                    // Here we calculate the width of the X axis, by getting the max end position
                    int maxStampX = (int)Math.Ceiling(PinZoomEnd.Key * Length);

                    // Here we calculate the number of digits which is converted
                    // Into a string, that is then passed onto the measure function
                    string str = GetNumberWidthMeasurementString(maxStampX);

                    // Measure the string to get the proper values
                    m_timelineTimestampWidth = m_font.GetWidth(str + "f");
                    break;
            }

            float totalWidth = lengthWidth + m_timelineTimestampWidth;

            // Each label is given three times its own width. If the panel is narrower than that,
            // the count is 0, the division below yields infinity, and SnapIncrementToSet turns it
            // into 1.
            int maxTimestampCount = (int)(totalWidth / (m_timelineTimestampWidth * 3));

            float visibleFrames = totalWidth / keyframeWidth;
            m_timelineTimestampSubdivs = 0;

            switch (this.TimeUnits)
            {
                case eSequenceTimeUnits.Time:
                    // Divide by fps to get time as seconds
                    m_timelineFrameStep = Math.Max(visibleFrames / maxTimestampCount / TimelineFPSMultiplier, 1);

                    m_timelineFrameStep = SnapIncrementToSet(m_timelineFrameStep, SequenceConsts.TIMELINE_INCREMENTS_TIME, 60f);
                    m_timelineFrameStep *= this.TimelineFPSMultiplier;

                    // Check whether we can get more increments from the indicator increment per second
                    if (m_timelineFrameStep <= TimelineFPSMultiplier)
                    {
                        float numberwidth = m_font.GetWidth(GetNumberWidthMeasurementString((int)TimelineFPSMultiplier)) * TimestampSubdivPaddingMultiplier;
                        // Pack more subdivide lines
                        float canPack = ((m_timelineFrameStep * keyframeWidth) - m_timelineTimestampWidth) / (numberwidth);
                        if (canPack >= TimelineFPSMultiplier)
                        {
                            canPack = TimelineFPSMultiplier;

                        }
                        else if (canPack >= 1)
                        {
                            canPack = SnapIncrementToSet(canPack, SequenceConsts.TIMELINE_INCREMENTS_SUBDIVS, 10, TimelineFPSMultiplier);
                        }


                        m_timelineTimestampSubdivs = Math.Min((int)canPack, (int)TimelineFPSMultiplier);
                    }

                    break;

                case eSequenceTimeUnits.Frames:
                    // Frame mode snaps the frames per label to the frame increment set, which
                    // grows tenfold per pass.
                    m_timelineFrameStep = Math.Max(visibleFrames / maxTimestampCount, 1);
                    m_timelineFrameStep = SnapIncrementToSet(m_timelineFrameStep, SequenceConsts.TIMELINE_INCREMENTS_FRAMES, 10f);

                    break;
            }
        }

        /// <summary>
        /// Draws the timeline strip and its bottom line, the range overlay, then labelled ticks
        /// with optional subdivisions and tall track lines. Vertices go into the line list in
        /// pairs, one pair per segment.
        /// </summary>
        private void RenderIndicators(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentarea)
        {
            if (this.HeaderHeight == null)
                return;

            float borderThickness = m_borderThickness.CalculateValue();
            float keyframeWidth = KeyframeWidth.CalculateValue();
            float totalWidth = _contentarea.w - (borderThickness * 2) + keyframeWidth;

            if (totalWidth <= 0)
                return; // don't render, the area is too small

            if (_contentarea.h - (borderThickness * 2) <= 0)
                return;

            if (float.IsNaN(m_timelineFrameStep) || m_timelineFrameStep == 0)
                return;

            SolbeTec.Graphics.Scene.PushClipRect(this.RelativeClipRect);
            float fontMeasureHeight = m_font.FontHeight;
            // Ticks start at minus the scroll so they move with the content.
            int tickXOffset = -(int)this.HorizontalScrollValue;

            float timelineBgHeight = m_timelineBgHeight.CalculateValue();
            float indicatorHeight = m_timelineIndicatorHeight.CalculateValue();
            float timestampYOffset = m_timelineIndicatorYOffset.CalculateValue();

            // Bg Seekbar
            rect bgSeekbarRect = new rect(
                _contentarea.x + borderThickness,
                _contentarea.y,
                totalWidth,
                timelineBgHeight,
                false)
            {h = timelineBgHeight};

            // Bg Seekbar
            TextRenderer.DrawRect(bgSeekbarRect, this.m_timelineBgColour);
            bgSeekbarRect.y += timelineBgHeight;
            bgSeekbarRect.h = 1;
            // Bottom Line To Seperate From Track Panel
            TextRenderer.DrawRect(bgSeekbarRect, this.m_borderColour);

            // The overlay is drawn only when the range has been narrowed: the start is at least
            // one key in, or the end is at least one key away from Length. It spans from the start
            // pin's top-left to the end pin's bottom-right in panel coordinates.
            if (PinRangeStart.Key >= 1 || System.Math.Abs(PinRangeEnd.Key - Length) >= 1)
            {
                this.Layout.ConvertScreenPositionToRelative(PinRangeStart.AbsoluteContentRect.left, PinRangeStart.AbsoluteContentRect.top, out float x1, out float y1);
                this.Layout.ConvertScreenPositionToRelative(PinRangeEnd.AbsoluteContentRect.right, PinRangeEnd.AbsoluteContentRect.bottom, out float x2, out float y2);
                TextRenderer.DrawRect(new rect(x1, y1, x2, y2 - 1, false), PlaybackRegionOverlayColour);
            }

            float timestamp = m_timelineStartKey;
            float framesToStep = m_timelineFrameStep;
            float weightedFramesToStep = framesToStep * keyframeWidth;

            if (!float.IsNaN(timestamp))
            {
                // Ticks begin after the left buffer and advance by step times key width until the
                // visible width is passed. Example: width 16, buffer 1, no scroll and step 5 give
                // x = 16, 96, 176 and so on.
                for (float x = tickXOffset + ((int)(keyframeWidth * KeyframeOffsetKey)); x <= totalWidth; x += weightedFramesToStep)
                {
                    PrimitiveBuilderExtensions.AddXYC(
                        m_prims, x, timestampYOffset, this.TickIndicatorColor); // Top (0)
                    PrimitiveBuilderExtensions.AddXYC(
                        m_prims,
                        x, timestampYOffset + indicatorHeight,
                        this.TickIndicatorColor); // Bottom (5)

                    float timestampNumeric = timestamp;

                    string str;
                    if (TimeUnits == eSequenceTimeUnits.Time)
                    {
                        // In Time mode the frame count is divided by the fps to get seconds for
                        // the label.
                        timestampNumeric /= TimelineFPSMultiplier;
                        str = TimelineTimestampToString(timestampNumeric);
                    }
                    else
                    {
                        str = String.Format("{0}f", (int)(timestampNumeric));
                    }

                    TextRenderer.DrawText(str, x, timestampYOffset - fontMeasureHeight,
                        m_font, eFontAlign.Centre, eFontAlign.Bottom, this.TextColor);

                    // Subdivisions split one labelled step evenly. Their labels count frames
                    // within the second rather than absolute frames: at 30 fps with 3 subdivisions
                    // they read 10f and 20f.
                    if (m_timelineTimestampSubdivs > 1)
                    {
                        float padding = weightedFramesToStep / m_timelineTimestampSubdivs;

                        // Frames per second
                        int subdivIncrement = (int)(TimelineFPSMultiplier / m_timelineTimestampSubdivs);

                        for (int i = 1; i < m_timelineTimestampSubdivs; ++i)
                        {
                            float xpos = x + (padding * i);

                            PrimitiveBuilderExtensions.AddXYC(
                                m_prims, xpos, timestampYOffset + (indicatorHeight * 0.5f), this.TickIndicatorColor); // Top (0)
                            PrimitiveBuilderExtensions.AddXYC(
                                m_prims,
                                xpos, timestampYOffset + indicatorHeight,
                                this.TickIndicatorColor); // Bottom (5)
                            TextRenderer.DrawText((subdivIncrement * i).ToString() + "f", xpos,
                                timestampYOffset - fontMeasureHeight + (indicatorHeight * 0.5f), m_font,
                                eFontAlign.Centre, eFontAlign.Bottom, this.TextColor);
                        }
                    }

                    // A tall line runs from under the strip to the panel bottom at each labelled
                    // tick.
                    PrimitiveBuilderExtensions.AddXYC(m_prims, x, timelineBgHeight + borderThickness, this.TrackBgIndicatorColour);
                    PrimitiveBuilderExtensions.AddXYC(m_prims, x, _contentarea.h - borderThickness, this.TrackBgIndicatorColour);

                    timestamp += framesToStep;
                }
            }

            m_prims.End();
            m_prims.Reset();

            SolbeTec.Graphics.Scene.PopClipRect();
        }

        /// <summary>
        /// Walks the set repeatedly, scaling each pass by _multiplyBy and flooring each candidate,
        /// and keeps the last two candidates that divide _multipleOf (any candidate when it is 0).
        /// It stops at the first candidate above the increment and returns whichever of the two is
        /// nearer. Example: set {1,2,5}, multiplier 10 and increment 7 stop at 10; 10 - 7 = 3 is
        /// not less than 7 - 5 = 2, so it returns 5.
        /// </summary>
        private float SnapIncrementToSet(float _increment, float[] _set, float _multiplyBy, float _multipleOf = 0)
        {
            // Values below 1, infinity and NaN all collapse to 1.
            if (_increment < 1 || float.IsInfinity(_increment) || float.IsNaN(_increment))
                return 1;

            if (_set.Length == 0 || _multiplyBy <= 1)
                return _increment;

            float multiplier = 1;
            float newi = _set[0];
            float last = 0, last_outofdomain = 0;
            int i = 0;
            bool was_last_out_of_domain = false;
            while (true)
            {
                newi = (float)Math.Floor(_set[i] * multiplier);
                if (_multipleOf == 0 || _multipleOf % newi == 0)
                {
                    last_outofdomain = last;
                    last = newi;
                    was_last_out_of_domain = true;
                }

                if (newi > _increment)
                {
                    break;
                }

                if (++i == _set.Length)
                {
                    // Passes repeat only once some candidate has passed the filter. If none passes
                    // in the first pass, both kept values stay 0 and 0 is returned.
                    if (_multiplyBy <= 1 || !was_last_out_of_domain) // Break if we aren't going to increase the multiplier
                        break;

                    i = 0;
                    multiplier *= _multiplyBy;
                }
            }

            if (last - _increment < _increment - last_outofdomain)
            {
                return last;
            }

            return last_outofdomain;
        }

        /// <summary>
        /// Rounds the increment to the nearest multiple of the largest power of _divideBy not above
        /// it. Example: 37 with divisor 10 uses 10, compares 30 and 40, and returns 40; 7 uses 1
        /// and returns 7.
        /// </summary>
        private float SnapIndicatorIncrement(float _increment, float _divideBy)
        {
            if (_increment < 1)
                return 1;
            float cmm = _increment;
            float cml = _increment;
            float keyDividends = _increment;
            float previousDividend = 1;
            while (true)
            {
                keyDividends = (int)(keyDividends / _divideBy);
                if (keyDividends == 0)
                    break;
                previousDividend *= _divideBy;
            }
            float uheh = (float)(int)(_increment / previousDividend);
            cmm = (uheh + 1) * previousDividend;
            cml = uheh * previousDividend;

            if (cmm - _increment < _increment - cml)
            {
                return cmm;
            }

            return cml;
        }
        #endregion

        /// <summary>
        /// For each enabled pin this draws its content shifted by the scroll, then a line from its
        /// Y offset to the bottom, then its key number and caption.
        /// </summary>
        private void RenderPins(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentarea)
        {   
            if(this.IsLayoutEmpty)
                return;

            if (_contentarea.w == 0 || m_timelinePins == null)
            {
                return;
            }

            // The line height includes the scroll bar adjustment; zero or less means layout hasn't
            // produced a size.
            float cheight = _contentarea.h + this.ScrollBarBottomAdjustment;
            if (cheight <= 0)
            {
                // It probably hasn't been updated yet...
                return;
            }

            int tickXOffset = -(int)this.HorizontalScrollValue;
            SolbeTec.Graphics.Scene.PushClipRect(this.RelativeClipRect);

            rect c = new rect();
            for (int i = 0; i < m_timelinePins.Count; i++)
            {
                DopeSheetTimelinePin pin = m_timelinePins[i];
                if (pin.RequestDisabled) continue;
                int lineXOffset = (int)(tickXOffset + pin.RelativeContentRect.left);
                c.x = lineXOffset;
                c.y = pin.RelativeContentRect.top;
                c.w = pin.RelativeContentRect.w;
                c.h = pin.RelativeContentRect.h;
                pin.RenderContent(_deltatime, c);

                if (pin.LineOffsetX != null)
                    lineXOffset += (int)pin.LineOffsetX.CalculateValue(0, c.w);

                int lineYOffset = (pin.LineOffsetY != null) ? (int)pin.LineOffsetY.CalculateValue(0, pin.RelativeContentRect.h) : 0;

                PrimitiveBuilderExtensions.AddXYC(m_prims, lineXOffset, lineYOffset, pin.LineColor);
                PrimitiveBuilderExtensions.AddXYC(m_prims, lineXOffset, cheight, pin.LineColor);

                if (pin.ShowKeyNumber)
                {
                    // Later pins in the sorted list whose key lies from 0.05 below to 0.40 above
                    // this one's take over the number. Example: pins at 10 and 10.2 both showing
                    // numbers draw only the second one's "10". The continue also skips this pin's
                    // caption.
                    bool alreadyVisible = false;
                    for (int k = i + 1; k < m_timelinePins.Count; k++)
                    {
                        var diff = m_timelinePins[i].Key - m_timelinePins[k].Key;
                        if (!m_timelinePins[k].ShowKeyNumber || m_timelinePins[k].RequestDisabled || diff < -0.40f || diff > 0.05f) continue;
                        alreadyVisible = true;
                        break;
                    }
                    if (alreadyVisible) continue;

                    var textX = (int)(lineXOffset + (pin.RelativeContentRect.w * 0.5f));

                    TextRenderer.DrawNumber((int)pin.Key, textX, 0, m_font, eFontAlign.Centre, eFontAlign.Bottom, PinTextColor);
                }

                // Render the caption
                if (!string.IsNullOrEmpty(pin.RenderCaption))
                {
                    // Clip entries 0 and 1 act as the caption's left and top padding inside the
                    // pin.
                    var textX = lineXOffset + (pin.Clip != null ? (int)pin.Clip[0].CalculateValue() : 0);
                    var textY = (int)pin.RelativeContentRect.top + (pin.Clip != null ? (int)pin.Clip[1].CalculateValue() : 0);
                    TextRenderer.DrawText(pin.RenderCaption, textX, textY, m_font, eFontAlign.Left, eFontAlign.Bottom, pin.TextColour);
                }
            }

            m_prims.End();
            m_prims.Reset();

            SolbeTec.Graphics.Scene.PopClipRect();
        }

        /// <summary>
        /// Draws three segments: the right edge, the bottom edge, and the left edge inset by the
        /// border thickness.
        /// </summary>
        private void RenderBorders(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentarea)
        {
            // Calc bounds
            float w = _contentarea.w;
            if (w <= 0)
                return;

            float h = _contentarea.h;
            if (h <= 0)
                return;

            var x0 = _contentarea.x + w;
            var x1 = _contentarea.x;
            var y0 = _contentarea.y;
            var y1 = _contentarea.y + h;
            float borderThickness = m_borderThickness.CalculateValue();

            PrimitiveBuilderExtensions.AddXYC(m_borderLines, x0,              y0, m_borderColour);
            PrimitiveBuilderExtensions.AddXYC(m_borderLines, x0,              y1, m_borderColour);
            PrimitiveBuilderExtensions.AddXYC(m_borderLines, x1,              y1, m_borderColour);
            PrimitiveBuilderExtensions.AddXYC(m_borderLines, x0,              y1, m_borderColour);
            PrimitiveBuilderExtensions.AddXYC(m_borderLines, x1 + borderThickness, y0, m_borderColour);
            PrimitiveBuilderExtensions.AddXYC(m_borderLines, x1 + borderThickness, y1, m_borderColour);

            m_borderLines.End();
            m_borderLines.Reset();
        }

        /// <summary>
        /// Draws the box from the press point to the current point in panel coordinates; width and
        /// height are negative when dragging up or left.
        /// </summary>
        private void RenderSelection(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentarea)
        {
            if (IsDragging)
            {
                SolbeTec.Graphics.Scene.DrawQuad(
                    m_mouseDragStartRel.x,
                     m_mouseDragStartRel.y,
                    m_mouseDragEndRel.x - m_mouseDragStartRel.x,
                    m_mouseDragEndRel.y - m_mouseDragStartRel.y,
                    this.DragSelectBoxColour
                 );
            }
        }

        /// <summary>
        /// A left click in the header reports the snapped key under the mouse, clamped to the
        /// visible range (or 0 to Length). The upper bound is 0.0001 short of the end. Example:
        /// with range 10 to 50, a click at 60 reports 49.9999 and snapped = true.
        /// </summary>
        private void HeaderArea_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (this.IsLayoutEmpty)
                return;

            if ((_buttons & eMouseButtons.Left) != 0)
            {
                // Let the user dictate the cursor position, as long as it is in a valid range, and then set the 
                // playback cursor to the position
                var key = GetKeyAtMouseLocation(true);
                var clampedKey = MathHelper.Clamp(key, (VisibleRange?.x ?? 0), (VisibleRange?.y ?? Length) - 0.0001f);
                bool snapped = key != clampedKey;

                OnHeaderMouseDown.Throw(clampedKey, snapped);
            }
        }

        // This will setup the event handlers
        private void SetupEvents()
        {
            this.TrackPanel.OnKeySelected.DoEveryTime(Tracks_KeySelected);
            this.TrackPanel.OnKeyDeselected.DoEveryTime(Tracks_KeyDeselected);
            this.TrackPanel.OnTrackSelected.DoEveryTime(Tracks_TrackSelected);
            this.TrackPanel.OnTrackDeselected.DoEveryTime(Tracks_TrackDeselected);
            this.TrackPanel.OnSelectionRebuilt.DoEveryTime(Tracks_SelectionRebuilt);
        }

        /// <summary>
        /// These delegate to the track panel. SelectedKeys and SelectedTracks in this class change
        /// only through the track panel's selection events handled further down.
        /// </summary>
        public void SelectKey(DopeSheetKey _key)
        {
            this.TrackPanel.SelectKey(_key);
        }

        public void DeselectKey(DopeSheetKey _key)
        {
            this.TrackPanel.DeselectKey(_key);
        }

        public void SelectTrack(IDopeSheetModel _track, bool _forceAdditive, bool _fromInterop = false)
        {
            this.TrackPanel.SelectTrack(_track, _forceAdditive, _fromInterop);
        }

        public void DeselectTrack(IDopeSheetModel _track, bool _forceAdditive)
        {
            this.TrackPanel.DeselectTrack(_track, _forceAdditive);
        }

        public void DeselectAll()
        {
            this.TrackPanel.DeselectAll();
        }

        // Maps the scroll events from another gadget to this gadget
        public void MapVerticalScrollEvent(GUIBase otherGadget)
        {
            // The handler removes itself once the other gadget has been destroyed
            MouseWheelCallback handler = null;
            handler = (_delta, _value, _deltaX, _valueX, _buttons) => {
                if(otherGadget.Destroyed)
                {
                    this.OnMouseWheel.Remove(handler);
                    return false;
                }                       

                if (_delta != 0 && (_buttons & eMouseButtons.Wheel) == 0)
                {
                    otherGadget.MouseWheel(_delta, _value, _deltaX, _valueX, _buttons);
                    return true;
                }
                return false;
            };
            this.OnMouseWheel.DoEveryTime(handler);
        }

        // Maps the scroll events from this gadget gadget to another
        public void MapVerticalScrollEventToThis(GUIBase otherGadget)
        {
            // Keep the clip offset of the track panel in sync with the other gadget
            otherGadget.OnLayoutUpdate.DoEveryTime((_upd, _content, _clip) => {
                // The offset is copied only when the other gadget's layout actually changed.
                if(_upd)
                    this.TrackPanel.Layout.ClipOffsetY = otherGadget.Layout.ClipOffsetY;
            });
        }  

        /// <summary>
        /// The same width is set as the minimum for both the header and the track panel, then the
        /// zoom is recomputed for the new size.
        /// </summary>
        public void ResizeWidth(GUIAlignmentInput _width)
        {
            // a null width (no length) leaves no minimum width
            this.m_headerArea.MinWidth = _width == null ? null : new GUIAlignmentInput(_width);
            this.TrackPanel.MinWidth = _width == null ? null : new GUIAlignmentInput(_width);
            UpdateZoomBar();
        }

        /// <summary>
        /// Only the value is used; the height is always applied in pixels.
        /// </summary>
        public void ResizeHeight(GUIAlignmentInput _height)
        {
            this.TrackPanel.Height = new GUIAlignmentInput(_height.value, eGUIAlignmentMode.Pixel, false);
        }

        public FontTTF GetHeaderFont()
        {
            return m_font;
        }

        // The x and y params are global coordinates ie. GUIBase.globalMouseX
        public float GetKeyAtLocation(float x, float y)
        {
            this.Layout.ConvertScreenPositionToRelative(x, y, out x, out y);
            // Converting to child space brings in the scroll, leaving only the left buffer to
            // remove. Example: x 176 at 16 pixels per key with a buffer of 1 gives (176 - 16) / 16
            // = 10. The result is neither snapped nor clamped, so it can be negative.
            this.Layout.ConvertRelativePositionToChildSpace(x, y, out x, out y);

            float keyframeWidth = KeyframeWidth.CalculateValue();
            float keyframeOffWdth = keyframeWidth * KeyframeOffsetKey;

            return (x - keyframeOffWdth) / keyframeWidth;
        }

        /// <summary>
        /// Computes the range of keys currently visible after the left buffer and scrolls just
        /// enough to bring _key to the nearer edge. Example: visible keys 20 to 60 at 16 pixels and
        /// key 10 scroll back by 160 pixels, floored at 0. Scrolling right is capped at the track
        /// width minus the clip width.
        /// </summary>
        public void ScrollKeyIntoView(float _key, float _keyWidth, float _length)
        {
            var keyWidth = _keyWidth;
            var currentScrollValue = HorizontalScrollValue;
            rect contentRegion = new rect(
                RelativeContentRect.left + currentScrollValue + keyWidth * KeyframeOffsetKey, 
                RelativeContentRect.top, 
                RelativeClipRect.w - (keyWidth * KeyframeOffsetKey), 
                RelativeContentRect.h, 
                true);

            if (contentRegion.w <= 0)
            {
                return;
            }

            float key = Math.Max(0, (contentRegion.left / keyWidth) - KeyframeOffsetKey);
            float key2 = Math.Min(_length, (contentRegion.right / keyWidth) - KeyframeOffsetKey);

            if (_key < key)
            {
                // It's outside of the "left edge" of the frame
                var result = Math.Max(currentScrollValue - ((key - _key) * keyWidth), 0);
                Scroll(eGUIDirection.Horizontal, result);
            }
            else if (_key > key2)
            {
                // It's outside of the "right edge" of the frame
                var result = MathHelper.Clamp(currentScrollValue + ((_key - key2) * keyWidth), 0, TrackPanel.RelativeContentRect.w - RelativeClipRect.w);
                Scroll(eGUIDirection.Horizontal, result);
            }
        }

        /// <summary>
        /// User scrolling is turned into a fraction of the full width and the zoom pins are moved
        /// to match. Example: scroll 500 of 2000 with the start at 0.2 moves both pins by 0.05.
        /// </summary>
        private void OnTrackScroll(eGUIDirection _direction, float _scrollValue)
        {
            if (_direction != eGUIDirection.Horizontal)
                return;

            if (m_ignoreScrollEvent || PinZoomStart == null)
                return;

            UpdateTimeline();
            float kwidth = this.KeyframeWidth == null ? 0 : this.KeyframeWidth.CalculateValue();
            float width = (Length + (this.KeyframeOffsetKey * 2)) * kwidth;
            float delta = this.HorizontalScrollValue / width - PinZoomStart.Key;

            ScrollTracksBy(delta);
        }

        /// <summary>
        /// Used by UpdatePin while a pin is dragged, so the view follows the mouse.
        /// </summary>
        public void ScrollMouseIntoView()
        {
            float keyframeWidth = KeyframeWidth.CalculateValue();
            ScrollKeyIntoView(GetKeyAtMouseLocation(true),
                keyframeWidth, Length);
        }

        public float GetKeyAtMouseLocation(bool _snap = true)
        {
            this.Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out float relativeX, out float relativeY);
            this.Layout.ConvertRelativePositionToChildSpace(relativeX, relativeY, out relativeX, out relativeY);

            float keyframeWidth = this.KeyframeWidth.CalculateValue();
            // The key is clamped at 0 before optional snapping.
            float key = Math.Max(0, ((relativeX - (keyframeWidth * KeyframeOffsetKey)) / keyframeWidth));
            if (_snap)
            {
                bool snapped = false;
                key = SequenceUtils.SnapToKey(key, 0.5f, ref snapped);
            }
            return key;
        }

        /// <summary>
        /// The pin is inserted into the header at its RenderOrder, clamped to the child count, and
        /// the list is re-sorted. If the pin is destroyed while the panel lives on, it is dropped
        /// from the list; once the panel is destroyed the handler does nothing.
        /// </summary>
        public void AddPin(DopeSheetTimelinePin _pin)
        {
            this.m_headerArea.AddChildGadget(_pin, MathHelper.Clamp(_pin.RenderOrder, 0, this.m_headerArea.ChildGadgets.Count));
            m_timelinePins.Add(_pin);
            m_timelinePins.Sort();

            _pin.PropertyChanged.DoEveryTime(this.PinPropertyChanged);

            _pin.OnDestroyed.DoEveryTime(_gadget => {
                if (this.Destroyed)
                {
                    // Our pins are destroyed anyway, we don't need to do anything
                    return;
                }
                else
                {
                    m_timelinePins.Remove(_pin);
                }
            }); // Remove the pin from the list on destroy

            UpdatePin(_pin);
            this.OnPinAdded.Throw(_pin);
        }

        /// <summary>
        /// Requires m_zoomBarBg, so it works only once SetupZoomBar has assigned it.
        /// </summary>
        public void AddZoomPin(DopesheetZoomPin _pin)
        {
            this.m_zoomBarBg.AddChildGadget(_pin);
            m_zoomPins.Add(_pin);
        }

        public void RemovePin(DopeSheetTimelinePin _pin)
        {
            _pin.PropertyChanged.Remove(this.PinPropertyChanged);
            m_timelinePins.Remove(_pin);
            this.OnPinRemoved.Throw(_pin);
        }

        /// <summary>
        /// Places the pin at its key: OffsetX plus width times key plus the left buffer; pins that
        /// aren't left-aligned shift by their own width so their right edge sits on the key.
        /// Example: width 16, key 10, buffer 1 and no offset give 176. Auto-sized pins take the
        /// label width plus the Clip left and right padding, and are ellipsized when over MaxWidth.
        /// </summary>
        private void UpdatePin(DopeSheetTimelinePin _pin)
        {
            float key = _pin.Key;
            float keyframeWidth = KeyframeWidth == null ? 0 : KeyframeWidth.CalculateValue();
            _pin.KeyWidth = keyframeWidth;
            _pin.VisibleRange = this.VisibleRange;
            _pin.Length = this.Length;
            float totalWidth = 0;
            if (_pin.OffsetX != null)
                totalWidth = (int)_pin.OffsetX.CalculateValue(0, _pin.RelativeContentRect.w);
            if (_pin.LeftAlign)
            {
                _pin.Left = new GUIAlignmentInput()
                {
                    value = totalWidth + (keyframeWidth * key) + (keyframeWidth * KeyframeOffsetKey), // offset by the left buffer (keyframe at 0 will show up all the way down the far left otherwise)
                    mode = eGUIAlignmentMode.Pixel,
                    snapToInt = false
                };
            }
            else
            {
                _pin.Left = new GUIAlignmentInput()
                {
                    value = totalWidth + (keyframeWidth * key) + (keyframeWidth * KeyframeOffsetKey) - _pin.RelativeContentRect.w, // offset by the left buffer (keyframe at 0 will show up all the way down the far left otherwise)
                    mode = eGUIAlignmentMode.Pixel,
                    snapToInt = false
                };
            }
            if (_pin.AutoSize)
            {
                // Autosize pins
                float measuredWidth = 0;
                if (!string.IsNullOrEmpty(_pin.LabelText))
                {
                    measuredWidth += m_font.GetWidth(_pin.LabelText);
                }
                if (_pin.Clip != null)
                {
                    measuredWidth += _pin.Clip[0].CalculateValue() + _pin.Clip[2].CalculateValue();
                }

                _pin.Width = new GUIAlignmentInput(measuredWidth, eGUIAlignmentMode.Pixel, false);
                _pin.RenderCaption = _pin.LabelText;

                if (_pin.Width?.value > _pin.MaxWidth?.value) // If max width exceeded, clip
                {
                    measuredWidth = 0;
                    _pin.RenderCaption = Label.GetTextWithEllipsis(_pin.LabelText,
                        _pin.MaxWidth?.value - _pin.PinGraphicWidth ?? 100, m_font);
                    if (!string.IsNullOrEmpty(_pin.RenderCaption))
                    {
                        measuredWidth += m_font.GetWidth(_pin.RenderCaption);
                    }
                    if (_pin.Clip != null)
                    {
                        measuredWidth += _pin.Clip[0].CalculateValue() + _pin.Clip[2].CalculateValue();
                    }

                    _pin.Width = new GUIAlignmentInput(measuredWidth, eGUIAlignmentMode.Pixel, false);
                }
            }

            this.m_headerArea.EarlyUpdateChildGadget(_pin);
            
            this.RequireRender = true; // For redrawing the lines

            // A pin being dragged keeps the mouse position scrolled into view.
            if (_pin.IsDragging)
            {
                ScrollMouseIntoView();
            }
        }

        /// <summary>
        /// After a length change the range end is clamped to the new length, and the start to the
        /// end. VisibleRange is recomputed once, with the flag blocking the pins' own handlers.
        /// </summary>
        private void UpdateRangePinsWithinLength(float oldLength, float newLength)
        {
            this.m_ignoreRangeChanged = true;

            bool changedKeys = false;
            if (PinRangeEnd.Key == oldLength || PinRangeEnd.Key > newLength)
            {
                PinRangeEnd.Key = newLength;
                changedKeys = true;
            }
            if (PinRangeStart.Key > PinRangeEnd.Key)
            {
                PinRangeStart.Key = PinRangeEnd.Key;
                changedKeys = true;
            }
            if (changedKeys)
                UpdateVisibleRangeValue(PinRangeStart, PinRangeEnd);

            this.m_ignoreRangeChanged = false;
        }

        /// <summary>
        /// A range covering the whole length becomes null. Otherwise the start is kept at least one
        /// key before the end and the end one key after the start, unless the pin's ClampToRange
        /// flag is set, all within 0 to Length. Example: length 100 with start 40 and end 40.5
        /// gives (39.5, 41).
        /// </summary>
        private void UpdateVisibleRangeValue(DopeSheetTimelinePin start, DopeSheetTimelinePin end)
        {
            float posEnd = end.Key;
            float posStart = start.Key;

            this.m_ignoreRangeChanged = true;

            if (posEnd >= Length && posStart <= 0)
            {
                this.VisibleRange = null;
            }
            else
            {
                float newPosStart = Math.Max(0, Math.Min(end.ClampToRangeMin ? posEnd : posEnd - 1, posStart));
                float newPosEnd = Math.Min(Length, Math.Max(start.ClampToRangeMax ? posStart : posStart + 1, posEnd));
                this.VisibleRange = new point(newPosStart, newPosEnd);
            }

            this.m_ignoreRangeChanged = false;
        }

        /// <summary>
        /// Sets the minimum width for this panel and the container, sets the container's width,
        /// lays the container out, then notifies listeners.
        /// </summary>
        public void UpdateScrollWidth(float _width)
        {
            this.MinWidth = new GUIAlignmentInput(_width, eGUIAlignmentMode.Pixel, false);
            if (this.TrackPanelContainer != null)
            {
                this.TrackPanelContainer.MinWidth = new GUIAlignmentInput(_width, eGUIAlignmentMode.Pixel, false);
                this.TrackPanelContainer.Width = new GUIAlignmentInput(_width, eGUIAlignmentMode.Pixel, false);
                EarlyUpdateChildGadget(TrackPanelContainer);
            }

            OnScrollWidthUpdated.Throw(_width);
        }
        #region Pin Events
        /// <summary>
        /// Only Key or LabelText changes move or resize a pin; other properties are ignored here.
        /// </summary>
        private void PinPropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_e.PropertyName == this.GetCallerName<DopeSheetTimelinePin>(() => (_sender as DopeSheetTimelinePin).Key) ||
                _e.PropertyName == this.GetCallerName<DopeSheetTimelinePin>(() => (_sender as DopeSheetTimelinePin).LabelText))
            {
                DopeSheetTimelinePin pin = (DopeSheetTimelinePin)_sender;
                UpdatePin(pin);
            }
        }

        private void StartRange_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (m_ignoreRangeChanged) return;

            if (_e.PropertyName == this.GetCallerName<DopeSheetTimelinePin>(() => (_sender as DopeSheetTimelinePin).Key))
            {
                DopeSheetTimelinePin start = (DopeSheetTimelinePin)_sender;
                UpdateVisibleRangeValue(start, PinRangeEnd);
            }
        }
        private void EndRange_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (m_ignoreRangeChanged) return;

            if (_e.PropertyName == this.GetCallerName<DopeSheetTimelinePin>(() => (_sender as DopeSheetTimelinePin).Key))
            {
                DopeSheetTimelinePin end = (DopeSheetTimelinePin)_sender;
                UpdateVisibleRangeValue(PinRangeStart, end);
            }
        }

        /// <summary>
        /// UpdateZoomBar assigns zoom pin keys itself; the flag makes those nested change events
        /// return until the outer update finishes.
        /// </summary>
        private void ZoomPin_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (m_ignoreZoomChanged) { return; }
            m_ignoreZoomChanged = true;

            if (_e.PropertyName == this.GetCallerName<DopesheetZoomPin>(() => (_sender as DopesheetZoomPin).Key))
            {
                UpdateZoomBar();
            }

            m_ignoreZoomChanged = false;
        }
        #endregion

        #region Key Selection Events
        private void Tracks_SelectionRebuilt(IList<DopeSheetKey> _selectedKeys)
        {
            this.SelectedKeys = new List<DopeSheetKey>(_selectedKeys);
        }

        /// <summary>
        /// An entry with the same Id is replaced and the key moved to the end, so the list keeps
        /// selection order without duplicates.
        /// </summary>
        private void Tracks_KeySelected(DopeSheetKey _key)
        {
            if (this.SelectedKeys == null)
            {
                this.SelectedKeys = new List<DopeSheetKey>(8) { _key };
            }
            else
            {
                if (this.SelectedKeys.Any(k => k.Id == _key.Id))
                    this.SelectedKeys.RemoveAll(k => k.Id == _key.Id);

                this.SelectedKeys.Add(_key);
            }

        }

        private void Tracks_KeyDeselected(DopeSheetKey _key)
        {
            this.SelectedKeys?.RemoveAll(k => k.Id == _key.Id);
        }
        #endregion
        #region Track Selection Events
        private void Tracks_TrackSelected(IDopeSheetModel _track)
        {
            if (this.SelectedTracks == null)
            {
                this.SelectedTracks = new List<IDopeSheetModel>(8) { _track };
            }
            else if (!this.SelectedTracks.Contains(_track))
            {
                this.SelectedTracks.Add(_track);
            }
        }

        private void Tracks_TrackDeselected(IDopeSheetModel _track)
        {
            this.SelectedTracks?.Remove(_track);
        }

        #endregion
        /// <summary>
        /// Takes a panel-relative x, or a window x when _mouseIsGlobal, and adds the scroll itself
        /// before removing the left buffer. Unlike GetKeyAtMouseLocation the result is not clamped
        /// at 0, but it is snapped.
        /// </summary>
        public float GetMouseKey(float _mouseX, bool _mouseIsGlobal = false)
        {
            var mx = _mouseX;
            if (_mouseIsGlobal)
            {
                this.Layout.ConvertScreenPositionToRelative(_mouseX, 0, out mx, out _);
            }

            var kwidth = KeyframeWidth.CalculateValue();
            mx = (mx + HorizontalScrollValue) / kwidth - KeyframeOffsetKey;
            var snapped = false;
            mx = SequenceUtils.SnapToKey(mx, 0.5f, ref snapped);

            return mx;
        }

        /// <summary>
        /// Runs the base teardown first, then frees both primitive builders, clears the weak event
        /// listeners and detaches this panel's handlers from the track panel and from the pins.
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

            this.OnPinAdded.ClearListeners();
            this.OnPinRemoved.ClearListeners();
            this.OnHeaderMouseDown.ClearListeners();
            this.OnZoomRangeUpdated.ClearListeners();
            this.OnScrollWidthUpdated.ClearListeners();

            if (this.TrackPanel != null)
            {
                this.TrackPanel.OnKeySelected.Remove(Tracks_KeySelected);
            }
            if (this.TrackPanel != null)
            {
                this.TrackPanel.OnKeyDeselected.Remove(Tracks_KeyDeselected);
            }

            if (this.PinRangeStart != null)
            {
                this.PinRangeStart.PropertyChanged.Remove(this.StartRange_PropertyChanged);
            }
            if (this.PinRangeEnd != null)
            {
                this.PinRangeEnd.PropertyChanged.Remove(this.EndRange_PropertyChanged);
            }

            if (this.m_timelinePins != null)
            {
                foreach (var pin in this.m_timelinePins)
                {
                    pin.PropertyChanged.Remove(this.PinPropertyChanged);
                }
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string _propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_propertyName));
        }        

        /// <summary>
        /// The name of the member the expression reads, e.g. "VisibleRange" for () => this.VisibleRange.
        /// </summary>
        protected string GetCallerName<T>(System.Linq.Expressions.Expression<Func<object>> _expression)
        {
            // Boxing a value-type member such as a float Key wraps it in a Convert node, which is
            // unwrapped first; a body that isn't a member access gives null.
            System.Linq.Expressions.Expression body = _expression.Body;
            if (body is System.Linq.Expressions.UnaryExpression convert)
                body = convert.Operand;
            return (body as System.Linq.Expressions.MemberExpression)?.Member.Name;
        }
    }
}
