/*
 * A dope-sheet editor for a bound sequence that can also be docked as a snappable widget and can
 * host an animation-curve editor. Listeners are told about track linking, curve and track updates,
 * auto-record and orientation changes through weak event fields; some of these are hooked in the
 * constructor to keep local state. The constructor subscribes its handlers and then calls Init.
 * The track panel container is a three-row grid with a header above the track hierarchy, and the
 * hierarchy's scroll, scrollbar and min-width events keep that header aligned. Track selection
 * events from the base class all lead to UpdateTrackPanelButtons, which sets which toolbar buttons
 * are usable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Plugins;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils.SearchReplace;
using SolbeTec.Utils.Undo;
 
namespace SolbeTec.GUI.Gadgets.Sequences
{
    public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
    {
        /// <summary>
        /// Listeners are notified only on a real change, because the setter returns early when the
        /// value is unchanged; they receive the new orientation.
        /// </summary>
        public eSnappableWidgetOrientation SnappableOrientation {
            get {
                return m_snappableOrientation;
            }
            set {
                if (m_snappableOrientation == value) return;
                m_snappableOrientation = value;
                OnSnappableOrientationChanged.Throw(m_snappableOrientation);
            }
        }
        public eSnappableWidgetOrientation SnappableOrientationDefault { get; set; } = eSnappableWidgetOrientation.BottomDocked;
        public int SnappableDesktopId { get; set; } = -1;
        public SnappableControls SnappableControls {
            get {
                return m_snappableControls;
            }
            // The previous controls are detached before the swap. The new ones are attached only
            // if the container exists; otherwise they are stored but not parented here.
            set {
                if (m_snappableControls != null) m_snappableControls.RemoveFromParent();
                m_snappableControls = value;
                if (m_snappableControls != null && m_snappableControlsContainer != null) m_snappableControlsContainer.AddChildGadget(m_snappableControls, -1);
            }
        }
        public SnappableWidgetContainer SnappableContainer { get; set; }
        /// <summary>
        /// Returned by reference so subscriptions made through this property land on the backing
        /// field itself rather than on a copy.
        /// </summary>
        public ref WeakEventStruct<SnappableOrientationChanged> OnSnappableOrientationChanged
        {
            get
            {
                return ref m_OnSnappableOrientationChanged;
            }
        }
        public ref WeakEventStruct<SnappableToggleDisplay> OnSnappableToggleDisplay
        {
            get
            {
                return ref m_OnSnappableToggleDisplay;
            }
        }
        public string SnappableDesktopTitle { get; set; }
        public GridLayout SnappableGridLayout { get;  set; }

        /// <summary>
        /// The constructor hooks these three events so that m_userLinkingTracks is true from a
        /// link's start until it completes or is aborted.
        /// </summary>
        public WeakEventStruct<BeginTrackLinkCallback> OnBeginTrackLink = new WeakEventStruct<BeginTrackLinkCallback>();
        public WeakEventStruct<CompleteTrackLinkCallback> OnCompleteTrackLink = new WeakEventStruct<CompleteTrackLinkCallback>();
        public WeakEventStruct<AbortTrackLinkCallback> OnAbortTrackLink = new WeakEventStruct<AbortTrackLinkCallback>();

        public WeakEventStruct<AnimationCurveUpdated> OnAnimationCurveUpdated = new WeakEventStruct<AnimationCurveUpdated>();
        public WeakEventStruct<TracksUpdated> OnTracksUpdated = new WeakEventStruct<TracksUpdated>();
        public WeakEventStruct<AutoRecordChanged> OnAutoRecordChanged = new WeakEventStruct<AutoRecordChanged>();
        public WeakEventStruct<TrackDeltaUpdated> OnTrackDeltaUpdated = new WeakEventStruct<TrackDeltaUpdated>();
        public WeakEventStruct<SharedAnimCurveWarningDel> OnShowSharedAnimCurveWarning = new WeakEventStruct<SharedAnimCurveWarningDel>();
        public WeakEventStruct<AssetTrackAddedDel> OnAssetTrackAdded = new WeakEventStruct<AssetTrackAddedDel>();
        public WeakEventStruct<EmptyCallback> OnPinSelected = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnBeforeModifySequence = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnAfterModifySequence = new WeakEventStruct<EmptyCallback>();

        Guid m_undoaction = Guid.Empty;
        private SequenceTrackPanelHeader m_trackPanelHeader;
        private float m_trackPanelHeaderMinWidth;

        private Button m_btnAddNewGroup;
        private Button m_btnAddNewClippingMask;
        private Button m_btnAddTrack;
        private Button m_btnCopyTrack;
        private Button m_btnDeleteTrack;

        bool m_ignoreHead = false;
        bool m_ignoreRange = false;
        bool m_ignoreEnd = false;
        bool m_ignoreEvent = false;
        bool m_ignoreFPS = false;
        bool m_ignoreMoment = false;
        IList<EventPin> m_events;
        IList<MomentPin> m_moments;

        /// <summary>
        /// Panels whose MinTop is pushed down to the track header height in SetHeaderHeight.
        /// </summary>
        List<GUIBase> m_emptyPanels = new List<GUIBase>();

        /// <summary>
        /// Null when nothing is bound or the bound object is not a GMSequence;
        /// UpdateTrackPanelButtons copes with that, the TimeUnits setter does not.
        /// </summary>
        public GMSequence Sequence { get { return BoundObject as GMSequence; } }
        SequenceDopeSheetHierarchy SequenceHierarchy { get { return Hierarchy as SequenceDopeSheetHierarchy; } }
        public override DopeSheetHierarchyPanel Hierarchy { get; protected set; }
        public bool IgnoreChange { get; set; }
        public HeadPin HeadPin { get; private set; }

        private readonly IDictionary<GMBaseTrack, SequenceTrackModel> m_modelMap = new Dictionary<GMBaseTrack, SequenceTrackModel>();
        bool m_userLinkingTracks = false;

        public bool AutoRecord
        {
            get { return m_autoRecord; }
            // On a real change, track deltas are reset and all keys deselected before the event is
            // raised, so listeners see the cleared state. The hierarchy is cast directly, so only
            // a null hierarchy is skipped.
            set
            {
                if (m_autoRecord == value)
                    return;

                m_autoRecord = value;

                ((SequenceDopeSheetHierarchy)Hierarchy)?.ResetTrackDeltas();
                Tracks?.TrackPanel?.DeselectAllKeys();

                OnAutoRecordChanged.Throw(m_autoRecord);
            }
        }

        TabItem m_sequenceNameTab;

        Button m_emptyBtnTrackPanel;
        Button m_emptyBtnDopeSheet;
        NumericTextBox m_textSequenceHead;
        NumericTextBox m_textSequenceLength;
        NumericTextBox m_textSequenceFps;
        Label m_labelSequenceHeadUnits;
        Label m_labelSequenceLengthUnits;
        HSVColourRandomizer m_trackColourRandomizer;
        public HSVColourRandomizer TrackColourRandomizer { get { return m_trackColourRandomizer; } set { m_trackColourRandomizer = value; } }

        ToggleButton m_btnTimeTypeDropdown;
        ContextMenu m_menuTimeUnits;
        MenuEntry m_menuTimeUnitsFramesEntry;
        MenuEntry m_menuTimeUnitsTimeEntry;

        bool m_menuTimeUnitsIgnoreChange;
        bool m_menuTimeUnitsShown;

        eSequenceTimeUnits m_timeUnits = eSequenceTimeUnits.SEQ_TIMEUNITS_Frames;
        bool m_ignoreTimeUnits = false;

        public eSequenceTimeUnits TimeUnits
        {
            get
            {
                return m_timeUnits;
            }
            // m_ignoreTimeUnits blocks re-entry: if UpdateTimeUnits causes TimeUnits to be set
            // again, the inner call returns at once. A bound Sequence is required, since its
            // timeUnits is written.
            set
            {
                if (m_ignoreTimeUnits) return;
                if (m_timeUnits == value) return;

                m_ignoreTimeUnits = true;
                m_timeUnits = value;
                Sequence.timeUnits = m_timeUnits;
                UpdateTimeUnits();
                m_ignoreTimeUnits = false;
            }
        }

        SequenceKeyClipboard m_keyClipboard;
        public SequenceKeyClipboard ClipboardKeys => m_keyClipboard;

        bool m_ignoreCaptionChanges;

        bool m_autoRecord;

        /// <summary>
        /// Any unit other than frames gives 1; frames give the sequence's playbackSpeed. With
        /// playbackSpeed 30, frames yield 30 and seconds yield 1.
        /// </summary>
        public float TimeUnitsMultiplier
        {
            get
            {
                if (m_timeUnits != eSequenceTimeUnits.SEQ_TIMEUNITS_Frames)
                    return 1.0f;
                return Sequence.playbackSpeed;
            }
        }

        SnappableControls m_snappableControls;

        GUIBase m_snappableControlsContainer;
        private eSnappableWidgetOrientation m_snappableOrientation = eSnappableWidgetOrientation.BottomDocked;

        private WeakEventStruct<SnappableOrientationChanged> m_OnSnappableOrientationChanged = new WeakEventStruct<SnappableOrientationChanged>();
        private WeakEventStruct<SnappableToggleDisplay> m_OnSnappableToggleDisplay = new WeakEventStruct<SnappableToggleDisplay>();

        ToggleButton m_animCurveModeButton;
        bool m_animCurveModeEnabled;
        ISeqAnimCurveEditor m_animCurveModeEditor;
        GMAnimCurve m_animCurveModeWorkingCurve;
        GMParameterTrack m_animCurveModeCurrentTrack;
        float m_animCurveModeCurveKey;
        float m_animCurveModeCurveKeyLength;

        ConfirmDialog m_dialog;

        // Animation Curve GUI
        public GUIBase AnimCurveChannelContainer { get; private set; }
        public ColumnSplitter AnimCurveChannelVerticalSplitter { get; private set; }
        GUIBase m_emptyAnimCurve_ChannelPanel;
        GUIBase m_emptyAnimCurve_TrackPanel;
        GUIBase m_animCurveDisabledPanel;
        string m_animCurveDisabledLayout;

        // Animation curve
        public rect AnimCurveModeEditorMargins => new rect(45.0f, 4.0f, 45.0f, 4.0f, dpiScale: true);
        GUIBase AnimCurveFooterContainer;
        private const float kCurveCellMinSizeDpiPx = 40;
        private const float kCurveCellExpandedSizeDpiPx = 150;

        Image m_collapseButton;
        bool m_bCollapsed;

        bool m_accumulatingChanges;
        bool m_bIgnoreAnimCurveChange;

        bool              m_bBlurEnabled;
        bool              m_bBlurFallback;
        SolbeTec.Graphics.TextureRef     m_blurTarget = default;
        Shader         m_blurShader;

        /// <summary>
        /// Chevron icons shown on the collapse button, left when it collapses and right when it
        /// expands.
        /// </summary>
        readonly global::Graphics.IconTTF kCollapseIcon = new global::Graphics.IconTTF( "asset_browser_icon_font", "AB_icon_chevron_left" );
        readonly global::Graphics.IconTTF kExpandIcon = new global::Graphics.IconTTF( "asset_browser_icon_font", "AB_icon_chevron_right" );

        /// <summary>
        /// All handlers are registered before Init runs. The three track-selection events each
        /// route to OnTrackSelectionChanged.
        /// </summary>
        public SequenceDopeSheet(SolbeTec.Plugins.IProvideIDE _owner) : base(_owner, false)
        {
            OnBeginTrackLink.DoEveryTime((a) =>
            {
                m_userLinkingTracks = true;
            });

            OnAbortTrackLink.DoEveryTime(() =>
            {
                m_userLinkingTracks = false;
            });

            OnCompleteTrackLink.DoEveryTime((a,b) =>
            {
                m_userLinkingTracks = false;
            });

            OnTrackSelected.DoEveryTime((_ =>
            {
                OnTrackSelectionChanged();
            }));

            OnTrackDeselected.DoEveryTime((_ =>
            {
                OnTrackSelectionChanged();
            }));

            OnSelectedTrackListUpdated.DoEveryTime((_ =>
            {
                OnTrackSelectionChanged();
            }));

            // Set on the field directly, so this overrides the Frames initializer without touching
            // Sequence or running UpdateTimeUnits.
            m_timeUnits = eSequenceTimeUnits.SEQ_TIMEUNITS_Seconds;

            m_keyClipboard = new SequenceKeyClipboard();

            // A drop is accepted only when the sheet is not read-only and at least one gadget is
            // dragged; an empty list is refused.
            OnWillAcceptDragGadget.DoEveryTime((List<GUIBase> _gadgets, float _mx, float _my) => {
                return ReadOnly == false ? _gadgets.Count > 0 : false;
            });

            Init();
        }

        /// <summary>
        /// The base class handles the selection first; the curve editor is refreshed afterwards,
        /// and only while curve mode is on.
        /// </summary>
        protected override void HierarchySelectionChanged(List<TreeViewNode> _gadgetsselected)
        {
            base.HierarchySelectionChanged(_gadgetsselected);

            if (m_animCurveModeEnabled)
            {
                AnimCurveModeUpdateEditor();
            }
        }

        void OnTrackSelectionChanged()
        {
            UpdateTrackPanelButtons();
        }

        /// <summary>
        /// No sequence or no tracks disables copy and delete. disableDelete is true only when
        /// tracks exist but none is selected. For example, with three tracks and a parameter track
        /// selected, group and copy are deactivated while delete stays usable. Null buttons are
        /// skipped.
        /// </summary>
        void UpdateTrackPanelButtons()
        {
            var disableUIControls = Sequence == null || Sequence.tracks == null || Sequence.tracks.Count == 0;
            var disableDelete = !disableUIControls && (SelectedTracks == null || SelectedTracks.Count == 0);

            // Null entries or entries without a resource do not count as parameter tracks, because
            // the comparison with true fails for them.
            var disableGroupAndMask = SelectedTracks != null && SelectedTracks.Any(i => i?.Resource?.adapter<GMTrackAdapter>().isParameterTrack == true);

            if (m_btnAddNewGroup != null) { m_btnAddNewGroup.Deactivated = disableGroupAndMask; }
            if (m_btnCopyTrack != null) { m_btnCopyTrack.Deactivated = disableUIControls || disableGroupAndMask || disableDelete; }
            if (m_btnDeleteTrack != null) { m_btnDeleteTrack.Deactivated = disableUIControls || disableDelete; }
        }

        public void HighlightSearchTerm(Result _result)
        {
            // A value of -1 or less means the result has no moment keyframe. m_moments must be set
            // when it does.
            if (_result.m_seqMomentKeyframe > -1.0f)
            {
                float momentKeyframeFrame = _result.m_seqMomentKeyframe;

                // Keys are compared by exact float equality, and every moment with a matching key
                // starts editing, not just the first.
                foreach (var moment in m_moments)
                {
                    if (moment.Key == momentKeyframeFrame)
                    {
                        moment.BeginEdit();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the layout registered under the name SequenceDopeSheet and hands it to the base
        /// AddLayout overload.
        /// </summary>
        protected override void AddLayout()
        {
            LayoutID id = LayoutManager.RetrieveLayoutID("SequenceDopeSheet");
            var layout = LayoutManager.RetrieveLayout(id);
            AddLayout(layout);
        }

        /// <summary>
        /// Keeps the header gadget, grid row 0 and every empty panel's MinTop at
        /// Tracks.HeaderHeight so they line up with the track panel. Tracks itself is not
        /// null-checked.
        /// </summary>
        protected override void SetHeaderHeight()
        {
            if (m_trackPanelHeader != null)
                m_trackPanelHeader.Height = Tracks.HeaderHeight;

            if (TrackPanelContainer != null)
                TrackPanelContainer.GridRowLayout[0] = new GridLayout(Tracks.HeaderHeight);

            foreach (var item in m_emptyPanels)
            {
                item.MinTop = Tracks.HeaderHeight;
            }
        }

        /// <summary>
        /// Rows 0 and 2 are sized to their contents and row 1 is weighted to take the rest. The
        /// header goes in row 0 and the hierarchy in row 1. If either named container gadget is
        /// missing, that step is skipped and the grid is still returned.
        /// </summary>
        protected override Grid CreateTrackPanelContainer()
        {
            Grid trackPanelContainer = new Grid(1, 3, "grid_container");

            trackPanelContainer.GridRowLayout[0] = new GridLayout(0, eGridLayoutMode.AboveContents);
            trackPanelContainer.GridRowLayout[1] = new GridLayout(1, eGridLayoutMode.Weighted);
            trackPanelContainer.GridRowLayout[2] = new GridLayout(0, eGridLayoutMode.AboveContents);

            m_trackPanelHeader = new SequenceTrackPanelHeader(Owner, this);
            m_trackPanelHeader.Top = GUIMeasurement.DpiPixels(0);
            // Row 0 gets the value 64 until SetHeaderHeight replaces it with a layout built from
            // Tracks.HeaderHeight.
            trackPanelContainer.GridRowLayout[0] = trackPanelContainer.GridRowLayout[0].WithValue(64);
            trackPanelContainer.AddChildGadget(m_trackPanelHeader, 0, 0);

            Hierarchy.OnScroll.DoEveryTime(
                (eGUIDirection _scrollDirection, float _scrollValue) =>
                {
                    // Only vertical scrolling is forwarded, so the header rows follow the
                    // hierarchy's rows.
                    if (_scrollDirection != eGUIDirection.Vertical) return;
                    m_trackPanelHeader.Scroll(eGUIDirection.Vertical, _scrollValue);
                });

            Hierarchy.OnAdjustedForScrollBars.DoEveryTime(
                (
                    float _left,
                    float _top,
                    float _right,
                    float _bottom) =>
                {
                    UpdateTrackPanelHeader();
                });

            // Hierarchy must be a SequenceDopeSheetHierarchy here, since SequenceHierarchy comes
            // from an as-cast and is used without a null check.
            SequenceHierarchy.OnHierarchyMinWidthChanged.DoEveryTime(
                (float _minWidth) =>
                {
                    m_trackPanelHeaderMinWidth = _minWidth;
                    UpdateTrackPanelHeader();
                });

            Hierarchy.Top = GUIMeasurement.DpiPixels(0);
            trackPanelContainer.AddChildGadget(Hierarchy, 1, 0);

            HierarchyContainer = FindGadget<GUIBase>("track_hierarchy_container");
            if (HierarchyContainer != null)
            {
                HierarchyContainer.AddChildGadget(trackPanelContainer);
                HierarchyContainer.HandleMouseEvents = true;
            }

            TracksContainer = FindGadget("dopesheet_track_panel_container");
            if (TracksContainer != null)
            {
                TracksContainer.AddChildGadget(Tracks);
                TracksContainer.HandleMouseEvents = true;
            }

            return trackPanelContainer;
        }

        /// <summary>
        /// The header's min width is the hierarchy's min width less the scrollbar's right
        /// adjustment, and the header is offset by the same amount. For example, a min width of 300
        /// and an adjustment of 12 give 288.
        /// </summary>
        void UpdateTrackPanelHeader()
        {
            if (m_trackPanelHeader != null)
            {
                m_trackPanelHeader.MinWidth = new GUIMeasurement(m_trackPanelHeaderMinWidth - Hierarchy.ScrollBarRightAdjustment);
                m_trackPanelHeader.SetScrollBarOffset(Hierarchy.ScrollBarRightAdjustment);
            }
        }

    }
}
