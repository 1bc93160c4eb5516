/*
 * Builds the dope sheet gadget from a hierarchy tree panel and a keyframe tracks panel, keeps
 * their selections in step and re-raises the track panel's events as its own weak events. Settings
 * assigned before Init (length, visible range, range pins, key auto-sizing) are held in fields,
 * because the tracks panel only exists once Init runs. The constructor loads the layout first,
 * since Init looks up the "dopesheet_grid" gadget inside it. Init then creates the panels, copies
 * those fields into them, subscribes to their events and places them in the grid. Selection
 * travels both ways between the two panels, and m_ignoreHierarchySelection stops a change made by
 * one side from echoing back. CanMoveKeys and TryMoveKeys check key drags for overlap on each
 * track, and layout save and load go through LayoutManager.
 */
using System.Collections;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Xml;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Track_Panels;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;



namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    /// <summary>
    /// 
    /// Class that acts as the whole of the Dopesheet Gadget.
    /// Designed to work with Alice Style sheets by default.
    /// 
    /// </summary>
    public class DopeSheet : GUIBase, IGadget
    {
        /// <summary>
        /// The window manager of the owning package.
        /// </summary>
        public readonly IWindowInterface WindowInterface;
        
        /// <summary>
        /// The "dopesheet_grid" gadget found by Init. It stays null if Init has not run or the
        /// layout lacks that grid, and ShowOnlyTracks and CreateTrackPanelContainer index into its
        /// layouts.
        /// </summary>
        protected Grid m_grid;
        
        /// <summary>The container where the track panels go.</summary>
        public Grid TrackPanelContainer { get; private set; }

        private IList<IDopeSheetModel> m_items;
        /// <summary>
        /// Holds the range set before Init; Init copies it into Tracks, after which the getter
        /// reads Tracks instead.
        /// </summary>
        private point m_visibleRange;
        private float m_length;

        /// <summary>
        /// Null until the first key selection event, then replaced on each key select, deselect or
        /// selection rebuild.
        /// </summary>
        private ReadOnlyCollection<DopeSheetKey> m_selectedKeys;
        /// <summary>
        /// Null until the first track select or deselect, then replaced from Tracks.SelectedTracks
        /// each time; HierarchySelectionChanged reads it while changing the selection.
        /// </summary>
        private ReadOnlyCollection<IDopeSheetModel> m_selectedTracks;

        private bool m_showVisibleRange;
        private bool m_autoSizeKeys;

        private bool m_readOnly;

        // We use this to make sure we don't forcibly sync selection between hierarchy and dopesheet
        // infinitely.
        private bool m_ignoreHierarchySelection;

        /// <summary>The hierarchy panel on the left.</summary>
        public virtual DopeSheetHierarchyPanel Hierarchy { get; protected set; }
        
        /// <summary>The tracks panel to the right of the hierarchy.</summary>
        public DopeSheetPanel Tracks { get; private set; }

        /// <summary>The container for the hierarchy panel.</summary>
        public GUIBase HierarchyContainer { get; protected set; }
        
        /// <summary>The container for the tracks panel.</summary>
        public GUIBase TracksContainer { get; protected set; }

        /// <summary>
        /// Whether or not the keys on rendered tracks should automatically scale to the font size. Default true.
        /// </summary>
        [CSS("auto_size_keys", "whether to auto size the keys based on the font")]
        public bool AutoSizeKeys
        {
            get => m_autoSizeKeys;
            set
            {
                m_autoSizeKeys = value;

                // Only sizes keys once Tracks exists; a value set earlier is applied by Init.
                // Setting false leaves the current key width as it is.
                if (Tracks != null && value)
                    AutoResizeKeyframewidth();
            }
        }

        /// <summary>
        /// The visible range of the dopesheet before scrolling  is enabled.
        /// Otherwise where the scroll bars currently are as a number of keys.
        /// </summary>
        public point VisibleRange
        {
            // After Init the tracks panel owns the range, so a range changed by scrolling there is
            // what callers read.
            get => Tracks is not null ? Tracks.VisibleRange : m_visibleRange;
            set
            {
                // Kept in the field too so a value set before Init is not lost.
                m_visibleRange = value;

                if (Tracks != null)
                    Tracks.VisibleRange = value;
            }
        }

        /// <summary>
        /// The length of the Dopesheet in keys.
        /// </summary>
        [CSS("length", "the length of the dope sheet in keys")]
        public float Length
        {
            get => m_length;
            set
            {
                m_length = value;
                if (Tracks != null) Tracks.Length = value;

                // The hierarchy is marked for relayout whenever the length changes.
                Hierarchy?.DirtyLayout();
            }
        }

        /// <summary>
        /// Whether to show the range pins.
        /// </summary>
        [CSS("show_visible_range", "True to show the range pins, otherwise false")]
        public bool ShowVisibleRange
        {
            get => Tracks is not null ? Tracks.ShowVisibleRange : m_showVisibleRange;
            set
            {
                m_showVisibleRange = value;

                if (Tracks != null) Tracks.ShowVisibleRange = value;
            }
        }

        public bool ReadOnly
        {
            get => m_readOnly;
            set
            {
                // Skipping unchanged values avoids walking the timeline pins again.
                if (m_readOnly == value)
                    return;
                m_readOnly = value;
                // Disable only touches the timeline pins; the two panels get their own ReadOnly
                // flags below.
                Disable(value);
                if (Tracks != null)
                    Tracks.ReadOnly = value;
                if (Hierarchy != null)
                    Hierarchy.ReadOnly = value;
            }
        }

        public IList<IDopeSheetModel> Items
        {
            get => m_items;
            set
            {
                // Hierarchy and Tracks are used without null checks, so this setter can only be
                // called after Init has created them.
                m_items = value; 
                Hierarchy.Items = value;
                // The track panel receives the hierarchy's VisibleItems rather than the raw list,
                // the same kind of list the hierarchy's OnChanged handler hands it later.
                Tracks.TrackPanel.Items = Hierarchy.VisibleItems;
            }
        }

        /// <summary>The current selected keys.</summary>
        public IReadOnlyCollection<DopeSheetKey> SelectedKeys => m_selectedKeys;
        
        /// <summary>The current selected tracks.</summary>
        public IReadOnlyCollection<IDopeSheetModel> SelectedTracks => m_selectedTracks;

        /// <summary>Callback for when a dopesheet keyframe is moved.</summary>
        public WeakEventStruct<DopeSheetKeyMoved> OnKeyMoved = new ();
        /// <summary>Callback for when a dopesheet keyframe is resized.</summary>
        public WeakEventStruct<DopeSheetKeyResized> OnKeyResized = new ();

        /// <summary>Callback for when a dopesheet track is selected.</summary>
        public WeakEventStruct<DopeSheetTrackSelected> OnTrackSelected = new ();
        /// <summary>Callback for when a dopesheet track is deselected.</summary>
        public WeakEventStruct<DopeSheetTrackDeselected> OnTrackDeselected = new ();
        /// <summary>Callback for when the selected track list is updated.</summary>
        public WeakEventStruct<DopeSheetSelectedTrackListUpdated> OnSelectedTrackListUpdated = new ();
        
        /// <summary>Fires when a track's lock state is updated.</summary>
        public WeakEventStruct<DopeSheetTrackLockedUpdated> OnTrackLocked = new ();

        /// <summary>Callback for when a dopesheet key is selected.</summary>
        public WeakEventStruct<DopeSheetKeySelected> OnKeySelected = new ();
        /// <summary>Callback for when a dopesheet key is deselected.</summary>
        public WeakEventStruct<DopeSheetKeyDeselected> OnKeyDeselected = new ();
        /// <summary>Callback for when the key list is cleared.</summary>
        public WeakEventStruct<EmptyCallback> OnSelectionCleared = new ();
        
        /// <summary>Callback for when the selection list is rebuilt.</summary>
        public WeakEventStruct<DopeSheetKeySelectionRebuild> OnSelectionRebuilt = new ();

        /// <summary>Callback for when the header of the dopesheet is clicked.</summary>
        public WeakEventStruct<DopeSheetHeaderClicked> OnHeaderMouseDown = new ();

        /// <summary>
        /// 
        /// Create a new Dopesheet Gadget with default settings.
        /// <br/><br/>
        /// Remember to call Init() if _init is false!
        /// 
        /// </summary>
        /// <param name="_owner">Graphical IDE owner</param>
        /// <param name="_init">Whether to initialise the gadget straight away.</param>
        public DopeSheet(IProvideIDE _owner, bool _init = true) : base("dope_sheet")
        {
            Owner = _owner;
            WindowInterface = _owner.Package.WindowManager;

            // Tracks does not exist yet, so these setters only fill the backing fields that Init
            // copies across.
            AutoSizeKeys = true;
            VisibleRange = null;
            ShowVisibleRange = true;

            StyleName = "dope_sheet";

            // Must come before Init, which searches the loaded layout for its grid.
            AddLayout();

            if (_init)
                Init();
        }

        /// <summary>Broadcasts a message and parameters.</summary>
        public void Broadcast(string _message, object[] _params = null)
        {
            OnBroadcast.Throw(this, _message, _params);
        }

        /// Find the first selected track and allow for renaming of it.
        public bool RenameSelected()
        {
            // SelectedTracks is null until a track selection event has arrived, so both the null
            // and empty cases return false.
            if (SelectedTracks == null || SelectedTracks.Count == 0)
                return false;
            // Renames the first track in the order Tracks.SelectedTracks had when the cache was
            // last refreshed.
            SelectedTracks.ElementAt(0).BeginRename();
            return true;
        }

        public void Disable(bool _disable)
        {
            // Does nothing before Init, because there are no pins to disable yet.
            if (Tracks != null)
            {
                foreach (DopeSheetTimelinePin pin in Tracks.Pins)
                {
                    pin.RequestDisabled = _disable;
                }
            }
        }
        
        public void SelectKeys(IEnumerable<DopeSheetKey> keys)
        {
            foreach (DopeSheetKey key in keys)
            {
                Tracks.SelectKey(key);
            }
        }

        public void DeselectAll()
        {
            Tracks.DeselectAll();
        }

        protected void ShowOnlyTracks()
        {
            // Sizes column 0 and row 2 of the main grid to zero in Free mode; needs m_grid, so it
            // only works after Init found the grid.
            m_grid.GridColumnLayout[0] = new GridLayout( 0, eGridLayoutMode.Free );
            m_grid.GridRowLayout[2] = new GridLayout( 0, eGridLayoutMode.Free );

            ColumnSplitter splitter = m_grid.FindGadget<ColumnSplitter>("dope_sheet_vertical_splitter");
            // The splitter is disabled when the layout has one, so the collapsed area cannot be
            // dragged open again.
            if (splitter is not null) splitter.RequestDisabled = true;
        }

        public static float GetLengthOfStretched(
            float _key, float _totalLength,
            IList<DopeSheetKey> _keys)
        {
            // Total is incremented first, so a key may extend to one past the given length. For
            // example, with key 3, total 10 and no later key, total becomes 11 and the result is
            // 11 - 3 - 1 = 7.
            _totalLength++;
            // Takes the first later key in list order, and a null key list counts as having no
            // later key.
            DopeSheetKey nextKey = _keys?.FirstOrDefault(_k => _k.Key > _key);

            // With the same example, a later key at 5 gives 5 - 3 = 2; a later key beyond 11 is
            // ignored and the end of the sheet is used instead.
            if (nextKey is null || nextKey.Key > _totalLength)
            {
                float add = _totalLength - _key - 1;
                // The fallback never returns less than 1: key 12 with total 10 gives 11 - 12 - 1 =
                // -2, so 1 is returned.
                if (add <= 0)
                    return 1;

                if (_totalLength <= _key)
                    return 1;

                return add;
            }
            return nextKey.Key - _key;
        }

        /// <summary>
        /// Overridable for child classes to use a different layout.
        /// </summary>
        protected virtual void AddLayout()
        {
            // Derived classes can override this to load a different layout.
            var layout = LayoutManager.RetrieveLayoutID("DopeSheet");
            this.AddLayout(LayoutManager.RetrieveLayout(layout), null);
        }

        protected virtual Grid CreateTrackPanelContainer()
        {
            // Row 0 is fixed at zero height and row 1 fills, with the hierarchy in cell 0,0; the
            // scroll-bar handler in Init later replaces row 1.
            Grid container = new Grid( 1, 2, "grid_container" );
            container.GridRowLayout[0] = new GridLayout( 0, eGridLayoutMode.Fixed );
            container.GridRowLayout[1] = new GridLayout( 0, eGridLayoutMode.Fill );
            // Hierarchy and Tracks must already exist, which is why Init calls this only after
            // creating both.
            container.AddChildGadget(Hierarchy, 0, 0, 1, 1);
            HierarchyContainer = container;
            m_grid.AddChildGadget(container, 1, 0, 1, 1);
            m_grid.AddChildGadget(Tracks, 1, 1, 1, 1);
            return container;
        }

        protected virtual void Init()
        {
            m_grid = FindGadget<Grid>("dopesheet_grid");

            // Both early returns leave Tracks null, so members that use Tracks without a check
            // (Items, SelectKeys, DeselectAll) cannot be used.
            if (m_grid == null)
            {
                YYDebug.MissingLayout("DopeSheet", "Init");
                return;
            }

            if (m_grid.GridRowLayout == null || m_grid.GridRowLayout.Length == 0)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Dope Sheet layout is incorrect. dopesheet_grid must have at least 1 row.");
                return;
            }

            // Keeps a hierarchy panel that a derived class has already assigned through the
            // protected setter.
            Hierarchy ??= new DopeSheetHierarchyPanel();

            Tracks = new DopeSheetPanel(this);
            Tracks.VisibleRange = m_visibleRange;
            Tracks.ShowVisibleRange = m_showVisibleRange;
            Tracks.Length = Length;
            // Passes the raw Items field, which is null unless it was set earlier; the OnChanged
            // subscription below then replaces it with the hierarchy's visible list.
            Tracks.TrackPanel.Items = Items;

            Hierarchy.OnChanged.DoEveryTime(_visibleList =>
            {
                Tracks.TrackPanel.Items = _visibleList;
            });
            // Hierarchy clicks come back into HierarchySelectionChanged, which pushes them into
            // Tracks.
            Hierarchy.OnSelectedNodesChanged.DoEveryTime(HierarchySelectionChanged);
            Tracks.OnHeaderMouseDown.DoEveryTime((_key, _clamped) => OnHeaderMouseDown.Throw(_key, _clamped));

            // Track panel events go to handlers that refresh the cached selections and mirror them
            // into the hierarchy before re-raising them.
            Tracks.TrackPanel.OnKeySelected.DoEveryTime(TracksPanel_KeySelected);
            Tracks.TrackPanel.OnKeyDeselected.DoEveryTime(TracksPanel_KeyDeselected);

            Tracks.TrackPanel.OnTrackSelected.DoEveryTime(TracksPanel_TrackSelected);
            Tracks.TrackPanel.OnSelectedTrackListUpdated.DoEveryTime(TracksPanel_OnSelectedTrackListUpdated);
            Tracks.TrackPanel.OnTrackDeselected.DoEveryTime(TracksPanel_TrackDeselected);
            Tracks.TrackPanel.OnSelectionCleared.DoEveryTime(() => OnSelectionCleared.Throw());
            Tracks.TrackPanel.OnSelectionRebuilt.DoEveryTime(TracksPanel_SelectionRebuilt);

            Tracks.TrackPanel.OnRequestExpandTrack.DoEveryTime(TracksPanel_RequestExpandTrack);

            // The AutoSizeKeys setter skipped this in the constructor because Tracks was null.
            if (AutoSizeKeys)
                AutoResizeKeyframewidth();

            TrackPanelContainer = CreateTrackPanelContainer();

            SetHeaderHeight();

            // Vertical scrolling is mapped in both directions so the hierarchy rows and the track
            // rows scroll together.
            Tracks.MapVerticalScrollEvent(Hierarchy);
            Tracks.MapVerticalScrollEventToThis(Hierarchy);

            // Captured by the handler below to remember the last bottom adjustment; because it
            // starts at 0, an adjustment of 0 never triggers a relayout.
            float oldval = 0.0f;
            Tracks.OnAdjustedForScrollBars.DoEveryTime((_left, _top, _right, _bottom) =>
            {
                if (oldval == Tracks.ScrollBarBottomAdjustment) return;
                oldval = Tracks.ScrollBarBottomAdjustment;

                // Row 1 becomes a Free row sized by the negated adjustment plus 2; for example, an
                // adjustment of -12 gives a row of 14.
                TrackPanelContainer.GridRowLayout[1] = new GridLayout(
                    -Tracks.ScrollBarBottomAdjustment + 2, eGridLayoutMode.Free);

                Hierarchy.DirtyLayout();
                TrackPanelContainer.DirtyLayout();
                Tracks.DirtyLayout();

                this.UpdateLayout(false);
            });

            // Whenever the hierarchy reports an update, the tracks panel is resized to the height
            // of the hierarchy's root content, so both panels cover the same height.
            Hierarchy.OnLayoutUpdate.DoEveryTime((_upd, content, clip) =>
            {
                if (_upd)
                    Tracks.ResizeHeight(GUIMeasurement.NativePixels(Hierarchy.RootNode.RelativeContentRect.h));
            }); 
        }

        private void TracksPanel_RequestExpandTrack(GMBaseTrack _track)
        {
            Hierarchy?.ExpandTrackHierarchyItem(_track);
        }

        private void TracksPanel_TrackSelected(IDopeSheetModel _track)
        {
            // ReadOnlyCollection wraps the list it is given rather than copying it; a null source
            // becomes an empty collection.
            if (Tracks?.SelectedTracks == null)
                m_selectedTracks = new ReadOnlyCollection<IDopeSheetModel>(
                    new List<IDopeSheetModel>());
            else
                m_selectedTracks = new ReadOnlyCollection<IDopeSheetModel>(
                    Tracks.SelectedTracks);

            // Selecting a track clears any key selection, just as selecting a key clears track
            // selection in TracksPanel_KeySelected.
            Tracks.TrackPanel.DeselectAllKeys();

            // When this runs because HierarchySelectionChanged already holds the flag, the
            // write-back to the hierarchy is skipped, so the change does not loop back into
            // Tracks.
            if (!m_ignoreHierarchySelection)
            {
                m_ignoreHierarchySelection = true;

                // The third argument is true only when more than one track is now selected.
                Hierarchy.SelectNode(_track.Resource, true, m_selectedTracks.Count > 1);

                m_ignoreHierarchySelection = false;
            }

            OnTrackSelected.Throw(_track);
        }

        private void TracksPanel_TrackDeselected(IDopeSheetModel _track)
        {
            if (Tracks?.SelectedTracks == null)
                m_selectedTracks = new ReadOnlyCollection<IDopeSheetModel>(
                    new List<IDopeSheetModel>());
            else
                m_selectedTracks = new ReadOnlyCollection<IDopeSheetModel>(
                    Tracks.SelectedTracks);

            // Only forcibly deselect them in this case.
            // selecting another track should allow for multiple to be selected.
            if (!m_ignoreHierarchySelection)
            {
                m_ignoreHierarchySelection = true;

                // Unselects only this track's node, passing false for both flags.
                Hierarchy.SelectNode(_track.Resource, false, false);

                m_ignoreHierarchySelection = false;
            }

            OnTrackDeselected.Throw(_track);
        }

        private void TracksPanel_OnSelectedTrackListUpdated(IList<DopeSheetTrack> _selectedTracks)
        {
            OnSelectedTrackListUpdated.Throw(_selectedTracks);
        }

        private void TracksPanel_SelectionRebuilt(IList<DopeSheetKey> _selectedKeys)
        {
            // The cache wraps the list the event carries, so later changes to that list show
            // through SelectedKeys.
            m_selectedKeys = new ReadOnlyCollection<DopeSheetKey>(_selectedKeys);
            OnSelectionRebuilt.Throw(_selectedKeys);
        }

        private void TracksPanel_KeySelected(DopeSheetKey _key)
        {
            if (Tracks?.SelectedKeys == null)
                m_selectedKeys = new ReadOnlyCollection<DopeSheetKey>(
                    new List<DopeSheetKey>());
            else
                m_selectedKeys = new ReadOnlyCollection<DopeSheetKey>(
                    Tracks.SelectedKeys);
            
            // Key and track selection exclude each other, so selecting a key drops every selected
            // track.
            Tracks.TrackPanel.DeselectAllTracks();

            // The flag is set unconditionally so that the SelectNode call below is not fed back
            // into Tracks as a track selection.
            m_ignoreHierarchySelection = true;

            // Highlights the owning track's node, passing true for the third argument as
            // TracksPanel_TrackSelected does when several tracks are selected.
            Hierarchy.SelectNode(_key.OwnerTrack.Resource, true, true);

            m_ignoreHierarchySelection = false;

            OnKeySelected.Throw(_key);
        }

        private void TracksPanel_KeyDeselected(DopeSheetKey _key)
        {
            if (Tracks?.SelectedKeys == null)
                m_selectedKeys = new ReadOnlyCollection<DopeSheetKey>(
                    new List<DopeSheetKey>());
            else
                m_selectedKeys = new ReadOnlyCollection<DopeSheetKey>(
                    Tracks.SelectedKeys);

            m_ignoreHierarchySelection = true;

            // The owner track's node stays selected only while that track still has selected keys;
            // a null list counts as zero.
            Hierarchy.SelectNode(_key.OwnerTrack.Resource, (_key.OwnerTrack.SelectedKeys?.Count ?? 0) != 0, true);

            m_ignoreHierarchySelection = false;

            OnKeyDeselected.Throw(_key);
        }

        protected virtual void HierarchySelectionChanged(List<TreeViewNode> _gadgetsselected)
        {
            // Skips changes that this class made itself through Hierarchy.SelectNode.
            if (m_ignoreHierarchySelection)
                return;

            m_ignoreHierarchySelection = true;

            if (_gadgetsselected != null)
            {
                // Works on a copy, because the selection calls below may raise further events
                // while the loop runs.
                List<TreeViewNode> items = _gadgetsselected.ToList();

                if (SelectedTracks != null)
                for (int i = 0; i < SelectedTracks?.Count;)
                {
                    // i only advances when a track is kept. For a dropped track, the loop expects
                    // SelectedTracks to shrink through TracksPanel_TrackDeselected refreshing
                    // m_selectedTracks, so the same index is read again. Tags are compared by
                    // reference.
                    if (items.Any(g => g?.Tag == SelectedTracks.ElementAt(i)))
                        i++;
                    else
                        Tracks.DeselectTrack(SelectedTracks.ElementAt(i), false);
                }

                foreach (TreeViewNode node in items)
                {
                    // Each node's Tag must be an IDopeSheetModel for this cast to succeed.
                    IDopeSheetModel track = (IDopeSheetModel)node.Tag;
                    if (SelectedTracks?.Contains(track) != true)
                        Tracks?.SelectTrack(track, true, false);
                }
            }
            else
            {
                // A null node list means nothing is selected in the hierarchy, so the tracks panel
                // is cleared entirely.
                DeselectAll();
            }

            m_ignoreHierarchySelection = false;
        }

        private void AutoResizeKeyframewidth()
        {
            // Key width becomes the pixel width of "mm" in the header font at the current DPI, so
            // keys scale with the font.
            Tracks.KeyframeWidth = new GUIMeasurement(
                            Tracks.GetHeaderFont().FontForCurrentDPI().GetWidth("mm"), eGUIMeasurementMode.Pixels);
        }

        /// <summary>
        /// Empty by default; Init calls it after the panels are placed, so derived classes can size
        /// the header there.
        /// </summary>
        protected virtual void SetHeaderHeight()
        {
        }

        /// <summary>
        /// Moves the keys by the delta if the move is valid.
        /// </summary>
        public bool TryMoveKeys(float _delta, IList<DopeSheetKey> _keysToMove, IList<DopeSheetKey> _keysToIgnore)
        {
            // Moves are all or nothing: if any key would collide, nothing moves. Keys in the
            // ignore list still move; they only skip the check.
            if (!CanMoveKeys(_delta, _keysToMove, _keysToIgnore))
                return false;

            foreach (DopeSheetKey i in _keysToMove)
            {
                i.MoveKey(_delta);
            }

            return true;
        }
        
        /// <summary>
        /// Checks whether the keys can be moved by the delta without overlapping unselected keys.
        /// </summary>
        public bool CanMoveKeys(float _delta, IList<DopeSheetKey> _keysToMove, IList<DopeSheetKey> _keysToIgnore)
        {
            foreach (var selectedKey in _keysToMove)
            {
                if (_keysToIgnore?.Contains(selectedKey) == true) continue;

                // The loop bound comes from this as-cast, so Keyframes is required to be a
                // List<DopeSheetKey>.
                List<DopeSheetKey> keys = selectedKey.OwnerTrack.Keyframes as List<DopeSheetKey>;

                float beginningKey = selectedKey.Key + _delta;
                float endingKey = beginningKey + selectedKey.Length;

                // A stretch key is treated as a point at its new position, with zero length.
                if (selectedKey.Stretch)
                    endingKey = beginningKey;

                for (int i = 0; i < keys.Count; i++)
                {
                    DopeSheetKey key = selectedKey.OwnerTrack.Keyframes[i];

                    // Selected keys move together, so only unselected keys on the same track can
                    // block the move.
                    if (key == selectedKey || key.IsSelected)
                        continue;

                    float endOfKey = key.Key + key.Length;
                    if (key.Stretch) endOfKey = key.Key;

                    // Spans are half-open, so touching is allowed. For example, a length-3 key at
                    // 2 moved by 4 covers [6,9): a key at 8 of length 2 blocks it, while one
                    // covering [4,6) does not.
                    if (
                        (beginningKey >= key.Key && beginningKey < endOfKey) ||
                        (endingKey > key.Key && endingKey < endOfKey) ||
                        (key.Key >= beginningKey && key.Key < endingKey) ||
                        (endOfKey > beginningKey && endOfKey < endingKey)
                    )
                        return false;
                }
            }

            return true;
        }

        public void Load( XmlElement _node )
        {
            // Reading, layout attachment and writing below are all delegated to LayoutManager's
            // generic helpers for this type.
            LayoutManager.BasicLoad<DopeSheet>( this, _node );
        }

        public void AddLayout( XmlElement _node, LayoutInstanceID _layout )
        {
            LayoutManager.BasicAddLayout<DopeSheet>( this, _node, _layout );
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document );
        }

        public override void Destroy()
        {
            // After base teardown, listeners are cleared so that subscribers are no longer invoked
            // through this gadget.
            base.Destroy();
            
            OnKeyMoved.ClearListeners();
            OnKeyResized.ClearListeners();

            OnTrackSelected.ClearListeners();
            OnTrackDeselected.ClearListeners();
            OnSelectedTrackListUpdated.ClearListeners();

            OnKeySelected.ClearListeners();
            OnKeyDeselected.ClearListeners();
            OnSelectionCleared.ClearListeners();
            OnSelectionRebuilt.ClearListeners();

            OnHeaderMouseDown.ClearListeners();

            OnBroadcast.ClearListeners();
            OnRequestStopPlayback.ClearListeners();
        }

        /// <summary>
        /// Raised by Broadcast with the message and its optional parameters.
        /// </summary>
        public WeakEventStruct<DopeSheetBroadcast> OnBroadcast = new ();
        public WeakEventStruct<Action> OnRequestStopPlayback = new ();
    }
}
