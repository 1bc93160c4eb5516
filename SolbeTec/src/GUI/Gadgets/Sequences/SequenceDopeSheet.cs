/*
 * Provides the sequence editor's dope sheet. It extends the generic dope sheet with a track panel
 * header, buttons to add, copy and delete tracks, numeric boxes for head position, length and
 * playback speed, a frames/time unit menu, and the play-head and playback range pins. The
 * constructor wires the track-link events and then runs Init. Init installs a
 * SequenceDopeSheetHierarchy before the base setup, then finds gadgets by their layout names and
 * wires their events; most lookups are null-checked, so a layout without a given gadget skips that
 * feature. User edits flow from the text boxes into the bound GMSequence, converting seconds to
 * internal frames when time units are shown. Boolean guard fields stop the change notifications
 * caused by those writes from re-entering the same handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;


using Graphics;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.GUI.Layout;



namespace SolbeTec.GUI.Gadgets.Sequences
{
    /// <summary>
    /// A specialised version of the dope sheet UI for the sequence editor.
    /// </summary>
    public partial class SequenceDopeSheet : Dope_Sheet.DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
    {
        #region Inspector Variables

        /// <summary>
        /// Header placed in the top row of the track panel grid. SetHeaderHeight keeps its height
        /// equal to Tracks.HeaderHeight, and UpdateTrackPanelHeader keeps its minimum width in step
        /// with the hierarchy.
        /// </summary>
        private SequenceTrackPanelHeader m_trackPanelHeader;
        /// <summary>
        /// Last minimum width reported by the hierarchy's OnHierarchyMinWidthChanged event;
        /// UpdateTrackPanelHeader subtracts the right scroll bar adjustment from it.
        /// </summary>
        private float m_trackPanelHeaderMinWidth;

        /// <summary>
        /// A button for adding new tracks.
        /// </summary>
        private Button m_btnAddNewGroup;

        /// <summary>
        /// A button for adding new clipping mask tracks.
        /// </summary>
        private Button m_btnAddNewClippingMask;

        /// <summary>
        /// A button for adding new asset tracks.
        /// </summary>
        private Button m_btnAddTrack;

        /// <summary>
        /// A button for copying a track.
        /// </summary>
        private Button m_btnCopyTrack;

        /// <summary>
        /// A button for deleting a track.
        /// </summary>
        private Button m_btnDeleteTrack;

        /// <summary>
        /// Whether a track is currently being linked / unlinked.
        /// </summary>
        private bool m_userLinkingTracks;

        /// <summary>
        /// Tab showing the sequence name; edits to its label rename the sequence through
        /// OnSequenceTabNameChanged.
        /// </summary>
        private TabItem m_sequenceNameTab;

        /// <summary>
        /// Buttons on the two empty-state panels; each opens the add-tracks window at the
        /// sequence's current head position.
        /// </summary>
        private Button m_emptyBtnTrackPanel;
        private Button m_emptyBtnDopeSheet;

        /// <summary>
        /// Re-entrancy guards: a handler sets its flag while it writes to the sequence or to its
        /// own text box, so the change event raised by that write returns early instead of running
        /// the handler again.
        /// </summary>
        private bool m_ignoreHead = false;
        private bool m_ignoreRange = false;
        private bool m_ignoreEnd = false;
        private bool m_ignoreEvent = false;
        private bool m_ignoreFPS = false;
        private bool m_ignoreMoment = false;

        /// <summary>
        /// HighlightSearchTerm scans the moment pins here for one whose key matches a search
        /// result.
        /// </summary>
        private IList<EventPin> m_events;
        private IList<MomentPin> m_moments;

        /// <summary>
        /// Init gives the head box a minimum of 0 and the length box a minimum of 1;
        /// OnLengthValueChanged keeps the head box's maximum equal to the current length.
        /// </summary>
        private NumericTextBox m_textSequenceHead;
        private NumericTextBox m_textSequenceLength;
        private NumericTextBox m_textSequenceFps;

        private Label m_labelSequenceHeadUnits;
        private Label m_labelSequenceLengthUnits;

        #endregion Inspector Variables

        #region Non-Inspector Variables

        /// <summary>
        /// Each track resource maps to exactly one model, because dictionary keys are unique.
        /// </summary>
        private readonly IDictionary<GMBaseTrack, SequenceTrackModel> m_modelMap = new Dictionary<GMBaseTrack, SequenceTrackModel>();

        private HSVColourRandomizer m_trackColourRandomizer;

        private ToggleButton m_btnTimeTypeDropdown;
        private ContextMenu m_menuTimeUnits;
        private MenuEntry m_menuTimeUnitsFramesEntry;
        private MenuEntry m_menuTimeUnitsTimeEntry;
        /// <summary>
        /// Set while a unit menu entry's callback assigns TimeUnits, so any entry callback raised
        /// during that assignment returns without assigning again.
        /// </summary>
        private bool m_menuTimeUnitsIgnoreChange;
        /// <summary>
        /// Mirrors the unit menu's active state; the dropdown button reads it so that a click on an
        /// open menu closes it instead of reopening it.
        /// </summary>
        private bool m_menuTimeUnitsShown;
        /// <summary>
        /// Frames is the starting unit; the two menu entries take their initial check state from
        /// this value during Init.
        /// </summary>
        private eSequenceTimeUnits m_timeUnits = eSequenceTimeUnits.Frames;
        /// <summary>
        /// Guards the TimeUnits setter while it writes the sequence and runs UpdateTimeUnits, so
        /// nested assignments are ignored.
        /// </summary>
        private bool m_ignoreTimeUnits;

        /// <summary>
        /// Holds copied keys; exposed read-only through ClipboardKeys.
        /// </summary>
        private SequenceKeyClipboard m_keyClipboard = new();

        /// <summary>
        /// Set while the tab label is being corrected to the sequence's real name, so that write
        /// does not rename the sequence again.
        /// </summary>
        private bool m_ignoreCaptionChanges;

        private bool m_autoRecord = false;

        /// <summary>
        /// Empty-state panels whose MinTop SetHeaderHeight keeps equal to the track header height,
        /// so they start below the header.
        /// </summary>
        private List<GUIBase> m_emptyPanels = new List<GUIBase>();

        #endregion Non-Inspector Variables

        #region Anim Curve Mode Vars

        private ToggleButton m_animCurveModeButton;
        private bool m_animCurveModeEnabled;
        private ISeqAnimCurveEditor m_animCurveModeEditor;
        private GMAnimCurve m_animCurveModeWorkingCurve;
        private GMParameterTrack m_animCurveModeCurrentTrack;
        private float m_animCurveModeCurveKey;
        private float m_animCurveModeCurveKeyLength;
        private ConfirmDialog m_dialog;
        private GUIBase m_emptyAnimCurve_ChannelPanel;
        private GUIBase m_emptyAnimCurve_TrackPanel;
        private GUIBase m_animCurveDisabledPanel;
        private string m_animCurveDisabledLayout;
        private GUIBase AnimCurveFooterContainer;
        private const float kCurveCellMinSize = 40f;
        private const float kCurveCellExpandedSize = 150f;
        private Image m_collapseButton;
        private bool m_bCollapsed;
        private bool m_accumulatingChanges;
        private bool m_bIgnoreAnimCurveChange;
        private bool m_bBlurEnabled;
        private bool m_bBlurFallback;
        private SolbeTec.Graphics.TextureRef m_blurTarget;
        private SolbeTec.Graphics.Shader m_blurShader;
        private global::Graphics.IconTTF kCollapseIcon = new global::Graphics.IconTTF("asset_browser_icon_font", "AB_icon_chevron_left");
        private global::Graphics.IconTTF kExpandIcon = new global::Graphics.IconTTF("asset_browser_icon_font", "AB_icon_chevron_right");

        public GUIBase AnimCurveChannelContainer { get; private set; }

        public ColumnSplitter AnimCurveChannelVerticalSplitter { get; private set; }

        public rect AnimCurveModeEditorMargins => new rect(45f, 4f, 45f, 4f, true);

        #endregion

        #region Snapable Vars


        /// <summary>
        /// The controls gadget and the layout gadget it lives in; the SnappableControls setter can
        /// attach the controls only once the container has been found.
        /// </summary>
        private SnappableControls m_snappableControls;
        private GUIBase m_snappableControlsContainer;

        public eSnappableWidgetOrientation SnappableOrientationDefault { get; set; } = eSnappableWidgetOrientation.Bottom;

        /// <summary>
        /// The weak event stores are structs. The ref-returning properties below hand out the
        /// fields themselves, so subscribers add handlers to the stored struct and not to a copy.
        /// </summary>
        private WeakEventStruct<SnappableOrientationChanged> m_OnSnappableOrientationChanged = new WeakEventStruct<SnappableOrientationChanged>();
        private WeakEventStruct<SnappableToggleDisplay> m_OnSnappableToggleDisplay = new WeakEventStruct<SnappableToggleDisplay>();
        private eSnappableWidgetOrientation m_snappableOrientation = eSnappableWidgetOrientation.Bottom;
        
        public int SnappableDesktopId { get; set; } = -1;

        public string SnappableDesktopTitle { get; set; }

        public GridLayout SnappableGridLayout { get; set; }
        
        /// <summary>
        /// Callback for changing the snapped orientation of the widget.
        /// </summary>
        public eSnappableWidgetOrientation SnappableOrientation {
            get => m_snappableOrientation;
            set {
                // Setting the same orientation again raises no event.
                if (m_snappableOrientation == value) return;
                m_snappableOrientation = value;
                OnSnappableOrientationChanged.Throw(m_snappableOrientation);
            }
        }

        public SnappableControls SnappableControls {
            get => m_snappableControls;
            set {
                // The old controls are detached before being replaced. The new ones are attached
                // only if the container is already known; during Init the container is still null
                // at this point, so Init adds them itself.
                if (m_snappableControls != null) m_snappableControls.RemoveFromParent();
                m_snappableControls = value;
                if (m_snappableControls != null && m_snappableControlsContainer != null) m_snappableControlsContainer.AddChildGadget(m_snappableControls);
            }
        }
        
        public SnappableWidgetContainer SnappableContainer { get; set; } = null;

        public ref WeakEventStruct<SnappableOrientationChanged> OnSnappableOrientationChanged => ref m_OnSnappableOrientationChanged;

        public ref WeakEventStruct<SnappableToggleDisplay> OnSnappableToggleDisplay => ref m_OnSnappableToggleDisplay;

        #endregion

        #region Misc

        /// <summary>
        /// Events raised by this sheet for the rest of the editor; the three track-link events also
        /// drive m_userLinkingTracks through the constructor's subscriptions.
        /// </summary>
        public WeakEventStruct<BeginTrackLinkCallback> OnBeginTrackLink = new();
        public WeakEventStruct<CompleteTrackLinkCallback> OnCompleteTrackLink = new();
        public WeakEventStruct<AbortTrackLinkCallback> OnAbortTrackLink = new();
        public WeakEventStruct<AnimationCurveUpdated> OnAnimationCurveUpdated = new();
        public WeakEventStruct<TracksUpdated> OnTracksUpdated = new();
        public WeakEventStruct<AutoRecordChanged> OnAutoRecordChanged = new();
        public WeakEventStruct<TrackDeltaUpdated> OnTrackDeltaUpdated = new();
        public WeakEventStruct<SharedAnimCurveWarningDel> OnShowSharedAnimCurveWarning = new();
        public WeakEventStruct<AssetTrackAddedDel> OnAssetTrackAdded = new();

        // PIN callback Delegates
        public WeakEventStruct<EmptyCallback> OnPinSelected = new();
        /// <summary>
        /// Raised around changes to the sequence so listeners can act before and after each
        /// modification.
        /// </summary>
        public WeakEventStruct<EmptyCallback> OnBeforeModifySequence = new();
        public WeakEventStruct<EmptyCallback> OnAfterModifySequence = new();

        // Undo handling.
        private Guid m_undoaction = Guid.Empty;
        #endregion

        #region Properties
        /// <summary>
        /// Init assigns a SequenceDopeSheetHierarchy here, and code in this class casts Hierarchy
        /// to that type.
        /// </summary>
        public override DopeSheetHierarchyPanel Hierarchy { get; protected set; }

        /// <summary>
        /// The bound sequence.
        /// </summary>
        public GMSequence Sequence => BoundObject as GMSequence;

        /// <summary>
        /// A flag that can be set to prevent any changes in the animation curve from being saved.
        /// </summary>
        public bool IgnoreChange { get; set; }

        /// <summary>
        /// Created in Init and added to the track panel's pins; OnHeadValueChanged writes its Key,
        /// and Head_Changed handles its property changes.
        /// </summary>
        public HeadPin HeadPin {  get; private set; } = null;

        public bool AutoRecord
        {
            get => m_autoRecord;
            set
            {
                // Assigning the current value returns early, so track deltas and key selection are
                // left alone.
                if (m_autoRecord == value) return;
                m_autoRecord = value;

                // Clear any property deltas.
                (Hierarchy as SequenceDopeSheetHierarchy)?.ResetTrackDeltas();
                // Both null-conditional steps tolerate a sheet whose track panel is not yet built.
                Tracks?.TrackPanel?.DeselectAllKeys();

                // Raised only after the flag, deltas and key selection are all updated, so
                // listeners see the new state.
                OnAutoRecordChanged.Throw(m_autoRecord);
            }
        }

        public HSVColourRandomizer TrackColourRandomizer
        {
            get => m_trackColourRandomizer;
            set => m_trackColourRandomizer = value;
        }

        public SequenceKeyClipboard ClipboardKeys => m_keyClipboard;

        public eSequenceTimeUnits TimeUnits
        {
            get => m_timeUnits;
            set
            {
                // Re-entrant assignments made while UpdateTimeUnits runs are ignored.
                if (m_ignoreTimeUnits) return;
                if (m_timeUnits == value) return;

                // The guard stays set across the sequence write and UpdateTimeUnits, so any
                // assignment they trigger does nothing.
                m_ignoreTimeUnits = true;

                m_timeUnits = value;
                // The unit choice is stored on the sequence as well as in this sheet.
                Sequence.timeUnits = m_timeUnits;

                UpdateTimeUnits();

                m_ignoreTimeUnits = false;
            }
        }

        // Need to convert sequence offsets, regardless of which units we're displaying.
        public float TimeUnitsMultiplier => TimeUnits switch
        {
            eSequenceTimeUnits.Time => Sequence.playbackSpeed,
            _ => 1f
        };

        #endregion
        #region Setup

        /// <summary>
        /// The base is built with false, and Init runs last so that the event subscriptions above
        /// are in place before any gadget is set up.
        /// </summary>
        public SequenceDopeSheet(IProvideIDE _owner)
            : base(_owner, false)
        {
            // While a link is in progress, m_userLinkingTracks is true; CancelAction reads it to
            // decide whether Cancel aborts the link.
            OnBeginTrackLink.DoEveryTime((SequenceTrackModel _) =>
            {
                m_userLinkingTracks = true;
            });

            OnAbortTrackLink.DoEveryTime(() =>
            {
                m_userLinkingTracks = false;
            });

            OnCompleteTrackLink.DoEveryTime((_, _) =>
            {
                m_userLinkingTracks = false;
            });

            // If the track selection changed, update our 'add track' buttons.
            OnTrackSelected.DoEveryTime((_) => OnTrackSelectionChanged());
            OnTrackDeselected.DoEveryTime((_) => OnTrackSelectionChanged());
            OnSelectedTrackListUpdated.DoEveryTime((_) => OnTrackSelectionChanged());

            // Drags are accepted only when the sheet is editable and carries at least one gadget.
            OnWillAcceptDragGadget.DoEveryTime((_gadgets, _mx, _my) => !ReadOnly && _gadgets.Count > 0);
            // Init is called here, once, after the subscriptions above.
            Init();
        }

        protected override void HierarchySelectionChanged(List<TreeViewNode> _gadgetsselected)
        {
            base.HierarchySelectionChanged(_gadgetsselected);
            // The curve editor follows the hierarchy selection only while anim curve mode is on.
            if (m_animCurveModeEnabled)
            {
                AnimCurveModeUpdateEditor();
            }
        }

        private void OnTrackSelectionChanged()
        {
            UpdateTrackPanelButtons();
        }

        /// <summary>
        /// Example: with one parameter track selected, Add Group and Copy are deactivated and
        /// Delete stays active; with nothing selected, Copy and Delete are deactivated. The Add
        /// Track and Clipping Mask buttons are not touched here.
        /// </summary>
        private void UpdateTrackPanelButtons()
        {
            bool noTracks = Sequence?.tracks == null || Sequence.tracks.Count == 0;
            // True only if at least one selected track's adapter reports it as a parameter track;
            // null tracks, resources or adapters count as false.
            bool selectedParamTrack = SelectedTracks?.Any(i => i?.Resource?.adapter<GMTrackAdapter>()?.isParameterTrack == true) == true;
            bool somethingSelected = SelectedTracks != null && SelectedTracks.Count > 0;

            if (m_btnAddNewGroup != null) m_btnAddNewGroup.Deactivated = selectedParamTrack;
            if (m_btnCopyTrack != null) m_btnCopyTrack.Deactivated = noTracks || selectedParamTrack || !somethingSelected;
            if (m_btnDeleteTrack != null) m_btnDeleteTrack.Deactivated = noTracks || !somethingSelected;
        }

        /// <summary>
        /// Attempt to highlight any pins from the given search term in the sequence.
        /// </summary>
        /// <param name="_result">The object that the search term was located on.</param>
        public void HighlightSearchTerm(SolbeTec.Utils.SearchReplace.Result _result)
        {
            // Only results that carry a moment keyframe of 0 or more are handled.
            if (_result.m_seqMomentKeyframe > -1)
            {
                float momentKeyframe = _result.m_seqMomentKeyframe;
                foreach(MomentPin pin in m_moments)
                {
                    // Matching uses exact float equality with the pin key, and every pin that
                    // matches begins editing.
                    if(pin.Key != momentKeyframe) continue;
                    pin.BeginEdit();
                }
            }
        }

        protected override void AddLayout()
        {
            // The layout is looked up by the name "SequenceDopeSheet".
            LayoutID layoutId = LayoutManager.RetrieveLayoutID("SequenceDopeSheet");
            AddLayout(LayoutManager.RetrieveLayout(layoutId));
        }

        protected override void SetHeaderHeight()
        {
            // The header gets a clone of the track panel's header height.
            if (m_trackPanelHeader != null) m_trackPanelHeader.Height = (GUIAlignmentInput)Tracks.HeaderHeight.Clone();
            // The grid layout entry is rebuilt with the new height, keeping the row's mode and
            // size constraints.
            if (TrackPanelContainer != null) TrackPanelContainer.GridRowLayout[0] = new GridLayout(Tracks.HeaderHeight.value, TrackPanelContainer.GridRowLayout[0].mode, TrackPanelContainer.GridRowLayout[0].sizeConstraints);

            foreach (GUIBase panel in m_emptyPanels)
            {
                // Each empty panel is pushed down by the header height so it does not overlap the
                // header.
                panel.MinTop = (GUIAlignmentInput)Tracks.HeaderHeight.Clone();
            }
        }

        protected override Grid CreateTrackPanelContainer()
        {
            // Three rows: a fixed-pixel header row, an auto-sized row for the hierarchy, and a
            // zero-height pixel row.
            Grid result = new Grid(1, 3, "grid_container");

            result.GridRowLayout[0] = new GridLayout(0, eGridLayoutMode.Pixel, true);
            result.GridRowLayout[1] = new GridLayout(1, eGridLayoutMode.Auto, false);
            result.GridRowLayout[2] = new GridLayout(0, eGridLayoutMode.Pixel, true);

            m_trackPanelHeader = new SequenceTrackPanelHeader(Owner as IProvideIDE, this);
            m_trackPanelHeader.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);

            // The header row starts at 64 pixels; SetHeaderHeight later replaces it with
            // Tracks.HeaderHeight.
            result.GridRowLayout[0] = new GridLayout(64f, result.GridRowLayout[0].mode, result.GridRowLayout[0].sizeConstraints);
            result.AddChildGadget(m_trackPanelHeader, 0, 0, 1, 1);

            // Horizontal scrolling of the hierarchy is forwarded to the header so their columns
            // stay aligned; vertical scrolling is ignored.
            Hierarchy.OnScroll.DoEveryTime(((eGUIDirection _scrollDirection, float _scrollValue) =>
            {
                if (_scrollDirection != eGUIDirection.Horizontal) return;
                m_trackPanelHeader.Scroll(eGUIDirection.Horizontal, _scrollValue);
            }));

            // A change in scroll bar adjustment changes the usable width, so the header width is
            // recomputed.
            Hierarchy.OnAdjustedForScrollBars.DoEveryTime(((_left, _top, _right, _bottom) =>
            {
                UpdateTrackPanelHeader();
            }));

            (Hierarchy as SequenceDopeSheetHierarchy).OnHierarchyMinWidthChanged.DoEveryTime(((_minWidth) =>
            {
                // The width is stored before the update because UpdateTrackPanelHeader reads it
                // from the field.
                m_trackPanelHeaderMinWidth = _minWidth;
                UpdateTrackPanelHeader();
            }));

            Hierarchy.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);
            result.AddChildGadget(Hierarchy, 1, 0, 1, 1);

            // If the layout has no hierarchy container, the grid is still returned but is not
            // attached here.
            HierarchyContainer = this.FindGadget<GUIBase>("track_hierarchy_container");
            if (HierarchyContainer != null)
            {
                HierarchyContainer.AddChildGadget(result);
                HierarchyContainer.HandleMouseEvents = true;
            }

            // The track panel is placed into its own layout container, separate from the hierarchy
            // grid.
            TracksContainer = FindGadget("dopesheet_track_panel_container");
            if (TracksContainer != null)
            {
                TracksContainer.AddChildGadget(Tracks);
                TracksContainer.HandleMouseEvents = true;
            }

            return result;
        }

        private void UpdateTrackPanelHeader()
        {
            if (m_trackPanelHeader == null) return;
            // Example: a minimum width of 300 with a right scroll bar adjustment of 12 gives the
            // header a minimum width of 288 and a scroll bar offset of 12.
            m_trackPanelHeader.MinWidth = new GUIAlignmentInput(
                m_trackPanelHeaderMinWidth - Hierarchy.ScrollBarRightAdjustment,
                eGUIAlignmentMode.Pixel,
                false // avoid dirty flags
            );
            m_trackPanelHeader.SetScrollBarOffset(Hierarchy.ScrollBarRightAdjustment);
        }

        /// <summary>
        /// Hierarchy is assigned before base.Init, so it is already set if base setup calls the
        /// overrides here that dereference it.
        /// </summary>
        protected override void Init()
        {
            // Dope Sheet Init
            Hierarchy = new SequenceDopeSheetHierarchy(this);
            base.Init();
            
            // The setter cannot attach the controls yet, because the container is looked up on the
            // next line; the block below attaches them.
            SnappableControls = new SnappableControls(this);
            m_snappableControlsContainer = FindGadget("snap_controls_container");
            if (m_snappableControlsContainer != null)
            {
                m_snappableControlsContainer.AddChildGadget(SnappableControls);
            }

            // Sequence Init
            m_textSequenceHead = this.FindGadget<NumericTextBox>("head_position");

            if (m_textSequenceHead != null)
            {
                // The head position cannot go below 0; the length box below cannot go below 1.
                m_textSequenceHead.MinValue = 0;
                m_textSequenceHead.OnValueChanged.DoEveryTime(OnHeadValueChanged);
            }

            m_textSequenceLength = this.FindGadget<NumericTextBox>("sequence_length");
            if (m_textSequenceLength != null)
            {
                m_textSequenceLength.MinValue = 1;
                m_textSequenceLength.OnValueChanged.DoEveryTime(OnLengthValueChanged);
            }

            m_textSequenceFps = this.FindGadget<NumericTextBox>("fps_text");
            if (m_textSequenceFps != null)
            {
                m_textSequenceFps.OnValueChanged.DoEveryTime(OnFpsValueChanged);
            }

            m_labelSequenceHeadUnits = this.FindGadget<Label>("head_position_units");
            m_labelSequenceLengthUnits = this.FindGadget<Label>("sequence_length_units");

            m_btnTimeTypeDropdown = this.FindGadget<ToggleButton>("head_position_dropdown");
            // Each checkbox entry sets TimeUnits under m_menuTimeUnitsIgnoreChange, so the entries
            // act as a two-way choice.
            m_menuTimeUnits = new ContextMenu();
            m_menuTimeUnitsFramesEntry = m_menuTimeUnits.AddLocalisedCheckBoxEntry(
                "SequenceDopeSheet_Timeline_Frames",
                TimeUnits == eSequenceTimeUnits.Frames,
                (bool _checked) =>
                {
                    if (m_menuTimeUnitsIgnoreChange) return;
                    m_menuTimeUnitsIgnoreChange = true;
                    TimeUnits = eSequenceTimeUnits.Frames;
                    m_menuTimeUnitsIgnoreChange = false;
                }
            );
            m_menuTimeUnitsTimeEntry = m_menuTimeUnits.AddLocalisedCheckBoxEntry(
                "SequenceDopeSheet_Timeline_Time",
                TimeUnits == eSequenceTimeUnits.Time,
                (bool _checked) =>
                {
                    if (m_menuTimeUnitsIgnoreChange) return;
                    m_menuTimeUnitsIgnoreChange = true;
                    TimeUnits = eSequenceTimeUnits.Time;
                    m_menuTimeUnitsIgnoreChange = false;
                }
            );
            // The dropdown button's pressed state follows the menu, including when the menu closes
            // by other means.
            m_menuTimeUnits.OnActiveStateChange.DoEveryTime(((_isActive) =>
            {
                m_menuTimeUnitsShown = _isActive;
                if (m_btnTimeTypeDropdown != null) m_btnTimeTypeDropdown.Pressed = _isActive;
            }));
            if (m_btnTimeTypeDropdown != null)
            {
                m_btnTimeTypeDropdown.OnMouseUp.DoEveryTime((float _mx, float _my, eMouseButtons _) =>
                {
                    if (m_menuTimeUnits == null) return;
                    // A click while the menu is open only closes it.
                    if (m_menuTimeUnitsShown)
                    {
                        m_menuTimeUnits.DeactivateMenu();
                        return;
                    }
                    if (m_textSequenceFps == null || m_btnTimeTypeDropdown == null) return;
                    // Opens the menu at the button's bottom-right corner in desktop coordinates;
                    // nothing opens if the fps box was not found.
                    m_menuTimeUnits.ActivateMenuAtDesktopPos((int)m_btnTimeTypeDropdown.AbsoluteContentRect.right, (int)m_btnTimeTypeDropdown.AbsoluteContentRect.bottom, m_textSequenceFps, true);
                });
            }

            // Pins that already exist are registered first, then the events below catch pins added
            // or removed later.
            foreach (var pin in Tracks.Pins)
            {
                PinAdded(pin);
            }

            Tracks.OnPinAdded.DoEveryTime(PinAdded);
            Tracks.OnPinRemoved.DoEveryTime(PinRemoved);

            Tracks.PropertyChanged += TracksPropertyChanged;

            Tracks.OnScrollWidthUpdated.DoEveryTime(TracksScrollWidthUpdated);

            HeadPin = new HeadPin();
            HeadPin.PropertyChanged.DoEveryTime(Head_Changed);

            // A range pin drag is one undo step: it begins on drag start and ends on drag end or
            // on a move.
            Tracks.PinRangeStart.OnUserBeginDrag.DoEveryTime(() =>
            {
                BeginUndo("Set playback range start pin");
            });
            Tracks.PinRangeStart.OnUserEndDrag.DoEveryTime(EndUndo);
            Tracks.PinRangeStart.OnMoved.DoEveryTime(EndUndo);
            Tracks.PinRangeEnd.OnUserBeginDrag.DoEveryTime(() =>
            {
                BeginUndo("Set playback range end pin");
            });
            Tracks.PinRangeEnd.OnUserEndDrag.DoEveryTime(EndUndo);
            Tracks.PinRangeEnd.OnMoved.DoEveryTime(EndUndo);

            // The head pin is added only after its PropertyChanged handler is attached.
            Tracks.AddPin(HeadPin);

            Tracks.StyleName = "sequence_dope_sheet_panel";

            var zoombar = this.FindGadget<GUIBase>("dope_sheet_zoom_bar");
            if (zoombar != null)
            {
                Tracks.SetupZoomBar(zoombar);
            }

            var tabcontrol = this.FindGadget<TabControl>("sequence_tab_control");
            if (tabcontrol != null)
            {
                tabcontrol.TabItemStyle = "sequence_dope_sheet_tab_item";
                tabcontrol.TabContainer.StyleName = "code_tab_container";
                tabcontrol.FocusStroke.StyleName = "code_tab_stroke_frame";
            }

            m_sequenceNameTab = this.FindGadget<TabItem>("sequence_name_tab");
            if (m_sequenceNameTab != null)
            {
                m_sequenceNameTab.LabelGadget.StyleName = "sequence_dope_sheet_tab_label";
                m_sequenceNameTab.LabelGadget.OnValueChanged.DoEveryTime(OnSequenceTabNameChanged);
            }

            var emptyPanel = this.FindGadget<GUIBase>("dopesheet_empty_panel");
            if (emptyPanel != null)
            {
                m_emptyPanels.Add(emptyPanel);
                // An empty sequence's track list has no rows and takes no mouse, so the assets
                // dropped on its empty panel go to the list's root as tracks.
                emptyPanel.OnWillAcceptDragGadget.DoEveryTime(Hierarchy.WillAcceptDragGadget);
                // Each dropped gadget is handed to the hierarchy with the root node as parent and
                // index 0.
                emptyPanel.OnGadgetDropped.DoEveryTime((_gadgets, _mx, _my) => _gadgets.ForEach(_g => ((SequenceDopeSheetHierarchy)Hierarchy).OnDroppedGadget(_g, Hierarchy.RootNode, 0)));
            }

            emptyPanel = this.FindGadget<GUIBase>("dopesheet_empty_track_panel");
            // This panel is only collected so that SetHeaderHeight offsets it below the header.
            if (emptyPanel != null) m_emptyPanels.Add(emptyPanel);

            m_emptyBtnTrackPanel = this.FindGadget<Button>("track_hierarchy_empty_btn");

            if(m_emptyBtnTrackPanel != null)
            {
                m_emptyBtnTrackPanel.OnButtonClick.DoEveryTime(() =>
                {
                    // Tracks are added at the sequence's current head position; the first argument
                    // is passed as null.
                    ShowAddTracksWindow(null, Sequence.headPosition);
                });
            }
            
            m_emptyBtnDopeSheet = this.FindGadget<Button>("dope_sheet_empty_btn");

            if (m_emptyBtnDopeSheet != null)
            {
                m_emptyBtnDopeSheet.OnButtonClick.DoEveryTime(() =>
                {
                    ShowAddTracksWindow(null, Sequence.headPosition);
                });
            }

            // Called after the empty panels are collected, so they receive the header offset.
            SetHeaderHeight();

            // Timeline Track Editor stuff
            m_animCurveModeButton = this.FindGadget<ToggleButton>("anim_curve_button");            
            if (m_animCurveModeButton != null)
            {
                m_animCurveModeButton.OnButtonClick.DoEveryTime(AnimCurveModeToggle);
            }

            m_btnAddTrack = this.FindGadget<Button>("btn_track_add");
            m_btnAddNewGroup = this.FindGadget<Button>("btn_track_new_group");
            m_btnAddNewClippingMask = this.FindGadget<Button>("btn_track_new_clipping_mask");
            m_btnCopyTrack = this.FindGadget<Button>("btn_track_copy");
            m_btnDeleteTrack = this.FindGadget<Button>("btn_track_delete");

            if (m_btnAddTrack != null) {
                m_btnAddTrack.OnButtonClick.DoEveryTime(() => ShowAddTracksWindow(null, Sequence.headPosition));
            }
            if (m_btnAddNewGroup != null) {
                m_btnAddNewGroup.OnButtonClick.DoEveryTime(CreateNewGroupTrack);
            }
            if (m_btnAddNewClippingMask != null) {
                m_btnAddNewClippingMask.OnButtonClick.DoEveryTime(CreateNewClippingMaskTrack);
            }
            if (m_btnCopyTrack != null) {
                m_btnCopyTrack.OnButtonClick.DoEveryTime(DuplicateSelectedTracks);
            }
            if (m_btnDeleteTrack != null) {
                m_btnDeleteTrack.OnButtonClick.DoEveryTime(DeleteSelectedTracks);
            }
            // Sets the buttons' initial state; later selection events refresh it through
            // OnTrackSelectionChanged.
            UpdateTrackPanelButtons();


            // Resize grip on collapsed state
            m_grid.OnPostLayoutUpdate.DoEveryTime((didLayout, r, contentRect) =>
            {
                // Runs after every layout pass of the grid, so the collapse button follows the
                // final sizes.
                UpdateCollapseButton();
            });
        }

        /// <summary>
        /// Writes the box's value straight into playbackSpeed; the guard stops a change event
        /// raised by that write from re-entering.
        /// </summary>
        private void OnFpsValueChanged(string _value)
        {
            if (m_ignoreFPS) return;

            m_ignoreFPS = true;
            Sequence.playbackSpeed = m_textSequenceFps.Value;
            m_ignoreFPS = false;
        }

        /// <summary>
        /// Example, time units at 30 fps: the length is clamped to between 1/30 s and 5400 s, and
        /// an input of 10 stores 300 frames. Example, frame units at 30 fps: the range is 1 to
        /// 162000, and an input of 0 is clamped to 1 and written back to the box.
        /// </summary>
        private void OnLengthValueChanged(string _value)
        {
            if (m_ignoreEnd) return;
            m_ignoreEnd = true;

            float minMaxLength = 0f;
            float newLength;
            switch (TimeUnits)
            {
                default:
                case eSequenceTimeUnits.Time:
                {
                    // Convert time -> internal frames
                    const float maxLengthInSeconds = 5400; // 90 minutes max
                    // A playback speed of 0 or less is treated as 1, so the minimum and the stored
                    // length stay finite and positive.
                    float fps = Sequence.playbackSpeed > 0 ? Sequence.playbackSpeed : 1f;
                    minMaxLength = 1.0f / fps;
                    newLength = MathHelper.Clamp(m_textSequenceLength.Value, minMaxLength, maxLengthInSeconds);

                    Sequence.length = newLength * fps;
                    break;
                }
                case eSequenceTimeUnits.Frames:
                {
                    const float maxLengthInFrames = 5400f; // 90 minutes max, assuming 1 fps sequence, 1 frame per second
                    // The frame limit scales with speed, so it matches the 5400-second limit used
                    // in time units.
                    float max = (Sequence.playbackSpeed > 0 ? maxLengthInFrames * Sequence.playbackSpeed: maxLengthInFrames);
                    minMaxLength = 1;
                    newLength = MathHelper.Clamp(m_textSequenceLength.Value, minMaxLength, max);

                    Sequence.length = newLength;
                    break;
                }
            }

            // Apply text correction, if necessary
            if (m_textSequenceLength.Value != newLength)
            {
                // The clamped value is written back while m_ignoreEnd is still set, so the
                // resulting change event returns early.
                m_textSequenceLength.Value = newLength;
            }
            if (m_textSequenceHead != null && m_textSequenceHead.MaxValue != newLength)
            {
                // The head box's maximum becomes the clamped length in the displayed units:
                // seconds in time mode, frames otherwise.
                m_textSequenceHead.MaxValue = newLength;
            }

            m_ignoreEnd = false;
        }
        
        private void OnHeadValueChanged(string _value)
        {
            // Example: 2 seconds at 30 fps sets the head key to 60; in frame units the value is
            // used as it is.
            switch (TimeUnits)
            {
                default:
                case eSequenceTimeUnits.Time:
                    HeadPin.Key = (m_textSequenceHead.Value * Sequence.playbackSpeed);
                    break;
                case eSequenceTimeUnits.Frames:
                    HeadPin.Key = m_textSequenceHead.Value;
                    break;
            }
        }
        private void OnSequenceTabNameChanged(string _value)
        {

            // Renames the sequence, then reads the name back; if the sequence stored a different
            // name, that name is shown in the label under the guard so it does not trigger another
            // rename.
            if(m_ignoreCaptionChanges) return;
            ((ResourceBase)Sequence).name = _value;
            if (((ResourceBase)Sequence).name != _value)
            {
                m_ignoreCaptionChanges = true;
                m_sequenceNameTab.LabelGadget.ValueFromString(((ResourceBase)Sequence).name);
                m_ignoreCaptionChanges = false;
            }
        }

        #endregion

        /// <summary>
        /// <see cref="IProvideUndoRedo.CancelAction"/>
        /// </summary>
        public bool CancelAction()
        {
            // Returns true only while a track link is in progress; raising the abort event clears
            // m_userLinkingTracks through the constructor's subscription.
            if (m_userLinkingTracks)
            {
                OnAbortTrackLink.Throw();
                return true;
            }
            return false;
        }
    }
}
