/*
 * Builds a dope-sheet gadget from the "DopeSheet" layout: a hierarchy tree of tracks on one side
 * and a timeline panel of keys on the other, both placed in the layout's "dopesheet_grid". The
 * constructor loads the layout and, unless told not to, runs Init, which creates the panels,
 * pushes cached settings into the track panel and subscribes to panel events. Those events are
 * re-raised through this class's weak events, and track or key selection is mirrored between the
 * two panels under the m_ignoreHierarchySelection guard so neither side re-triggers the other.
 * Static and instance helpers size stretched keys and check key moves for overlaps within a track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using System.Xml;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using System.Collections.ObjectModel;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    public class DopeSheet : GUIBase, IGadget
    {
        public readonly IWindowInterface WindowInterface;

        /// <summary>
        /// The layout's "dopesheet_grid", found by Init; it stays null if the layout lacks it, and
        /// ShowOnlyTracks and CreateTrackPanelContainer need it.
        /// </summary>
        protected Grid m_grid = null;

        /// <summary>
        /// Virtual with a protected setter so a subclass can supply its own hierarchy before Init;
        /// Init only creates one when this is still null.
        /// </summary>
        public virtual DopeSheetHierarchyPanel Hierarchy { get; protected set; }
        public DopeSheetPanel Tracks { get; private set; }

        public GUIBase HierarchyContainer { get; protected set; } = null;
        public GUIBase TracksContainer { get; protected set; } = null;

        public Grid TrackPanelContainer { get; private set; } = null;

        /// <summary>
        /// Properties such as this one hold values set before Init creates Tracks; Init then copies
        /// them into the track panel.
        /// </summary>
        private IList<IDopeSheetModel> m_items = null;

        point m_visibleRange = null;
        float m_length = 0;

        /// <summary>
        /// Read-only snapshots rebuilt by the selection handlers on each panel event; both stay
        /// null until the first such event, so readers must handle null.
        /// </summary>
        ReadOnlyCollection<DopeSheetKey> m_selectedKeys = null;
        ReadOnlyCollection<IDopeSheetModel> m_selectedTracks = null;

        bool m_showVisibleRange;
        bool m_autoSizeKeys;

        bool m_readOnly = false;

        #region Events

        /// <summary>
        /// Weak events, so subscribers are not kept alive by this gadget; Init relays track-panel
        /// events into several of these, and Broadcast raises OnBroadcast.
        /// </summary>
        public WeakEventStruct<DopeSheetKeyMoved> OnKeyMoved = new WeakEventStruct<DopeSheetKeyMoved>();
        public WeakEventStruct<DopeSheetKeyResized> OnKeyResized = new WeakEventStruct<DopeSheetKeyResized>();
        public WeakEventStruct<DopeSheetTrackSelected> OnTrackSelected = new WeakEventStruct<DopeSheetTrackSelected>();
        public WeakEventStruct<DopeSheetTrackDeselected> OnTrackDeselected = new WeakEventStruct<DopeSheetTrackDeselected>();
        public WeakEventStruct<DopeSheetSelectedTrackListUpdated> OnSelectedTrackListUpdated = new WeakEventStruct<DopeSheetSelectedTrackListUpdated>();

        public WeakEventStruct<DopeSheetTrackLockedUpdated> OnTrackLocked = new WeakEventStruct<DopeSheetTrackLockedUpdated>();
        public WeakEventStruct<DopeSheetKeySelected> OnKeySelected = new WeakEventStruct<DopeSheetKeySelected>();
        public WeakEventStruct<DopeSheetKeyDeselected> OnKeyDeselected = new WeakEventStruct<DopeSheetKeyDeselected>();
        public WeakEventStruct<EmptyCallback> OnSelectionCleared = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<DopeSheetKeySelectionRebuild> OnSelectionRebuilt = new WeakEventStruct<DopeSheetKeySelectionRebuild>();

        public WeakEventStruct<DopeSheetHeaderClicked> OnHeaderMouseDown = new WeakEventStruct<DopeSheetHeaderClicked>();

        public WeakEventStruct<DopeSheetBroadcast> OnBroadcast = new WeakEventStruct<DopeSheetBroadcast>();

        public WeakEventStruct<Action> OnRequestStopPlayback = new WeakEventStruct<Action>();
        #endregion


        /// <summary>
        /// Pass _init as false to defer Init, for example so a subclass can set Hierarchy first and
        /// then call Init itself. AddLayout must run before Init, because Init looks up the grid
        /// inside the loaded layout.
        /// </summary>
        public DopeSheet(IProvideIDE _owner, bool _init = true) : base("dope_sheet")
        {
            Owner = _owner;
            WindowInterface = _owner.Package.WindowManager;
            AutoSizeKeys = true;
            // Tracks does not exist yet, so these setters only store their values in fields; Init
            // copies them across later.
            VisibleRange = null;
            ShowVisibleRange = true;
            StyleName = "dope_sheet";
            AddLayout();

            if (_init)
                Init();
        }

        public void Broadcast(string _message, object[] _params = null)
        {
            OnBroadcast.Throw(this, _message, _params);
        }

        /// <summary>
        /// Only the first entry of the selected-track snapshot is put into rename mode; returns
        /// false when nothing is selected or no selection event has occurred yet.
        /// </summary>
        public bool RenameSelected()
        {
            if (SelectedTracks == null || SelectedTracks.Count == 0)
                return false;

            SelectedTracks.ElementAt(0).BeginRename();
            return true;
        }

        #region GUIBase

        /// <summary>
        /// Only the timeline pins are disabled here; the ReadOnly setter handles the panels
        /// themselves.
        /// </summary>
        public void Disable(bool _disable)
        {
            if (Tracks != null)
            {
                foreach (DopeSheetTimelinePin t in Tracks.Pins)
                    t.RequestDisabled = _disable;
            }
        }

        #endregion

        #region Layout

        /// <summary>
        /// Collapses column 0 and row 2 of the main grid to zero pixels and disables the splitter,
        /// hiding the hierarchy side. Call only after Init has found m_grid.
        /// </summary>
        protected void ShowOnlyTracks()
        {
            m_grid.GridColumnLayout[0] = new GridLayout(0, eGridLayoutMode.Pixel, false);
            m_grid.GridRowLayout[2] = new GridLayout(0, eGridLayoutMode.Pixel, false);
            
            var splitter = m_grid.FindGadget<ColumnSplitter>("dope_sheet_vertical_splitter", true);
            if (splitter != null)
                splitter.RequestDisabled = true;
        }
        #endregion

        #region Keyframes

        /// <summary>
        /// Each key is selected through the track panel, so each selection raises the panel's
        /// key-selected event and reaches TracksPanel_KeySelected.
        /// </summary>
        public void SelectKeys(IEnumerable<DopeSheetKey> keys)
        {
            foreach (DopeSheetKey k in keys)
                Tracks.SelectKey(k);
        }
        
        public void DeselectAll()
        {
            Tracks.DeselectAll();
        }

        /// <summary>
        /// Returns how far a stretched key reaches: up to the first key in list order whose Key is
        /// larger, or to the end of the sheet. For example, key 3, length 10, keys at 0, 3 and 8:
        /// the total becomes 11, the next key is 8, and the result is 5. With no next key, the
        /// result is 11 - 3 - 1 = 7. A next key beyond the bumped total is treated the same as no
        /// next key.
        /// </summary>
        public static float GetLengthOfStretched(float _key, float _totalLength, IList<DopeSheetKey> _keys)
        {
            ++_totalLength;
            DopeSheetKey next = _keys?.FirstOrDefault(_k => _k.Key > _key);

            if (next == null || next.Key > _totalLength)
            {
                float result = _totalLength - _key - 1; // -1 because the stretch option ends _before_ the next key and we're not zero-based
                if (result <= 0)
                {
                    // A key at or past the end, such as key 12 with length 10, gives 11 - 12 - 1 =
                    // -2, so the length is clamped to 1.
                    return 1;
                }
                else
                {
                    // if the animlength is less than the keyframe, it doesn't make sense to stretch it, so just set it to one.
                    if (_totalLength <= _key)
                        return 1;
                    return result;
                }
            }
            return next.Key - _key;
        }


        /// <summary>
        /// All or nothing: no key moves unless CanMoveKeys accepts the whole set. Keys listed in
        /// _keysToIgnore skip the overlap test but are still moved.
        /// </summary>
        public bool TryMoveKeys(float _delta, IList<DopeSheetKey> _keysToMove, IList<DopeSheetKey> _keysToIgnore = null)
        {
            if (!CanMoveKeys(_delta, _keysToMove, _keysToIgnore))
            {
                return false;
            }
            else
            {
                // We've already tested whether or not this move impedes on any other keys, so it won't do that.
                foreach (DopeSheetKey selectedKey in _keysToMove)
                {
                    selectedKey.MoveKey(_delta);
                }
                return true;
            }
        }

        /// <summary>
        /// Each mover is treated as the span [Key + delta, Key + delta + Length), or as a single
        /// point when it is stretched. It is tested against every unselected key in its own track,
        /// whose span is [Key, Key + Length) or just Key when stretched. The four tests catch the
        /// mover starting inside the other key, ending inside it, containing its start or
        /// containing its end. Example: a key at 2 with length 2 and delta 3 spans [5, 7); an
        /// unselected key at 6 with length 1 fails the third test. Keys in other tracks are never
        /// compared.
        /// </summary>
        public bool CanMoveKeys(float _delta, IList<DopeSheetKey> _keysToMove, IList<DopeSheetKey> _keysToIgnore)
        {
            foreach (DopeSheetKey selectedKey in _keysToMove)
            {
                if (_keysToIgnore != null && _keysToIgnore.Contains(selectedKey))
                {
                    continue;
                }
                // Assumes the track's Keyframes is a List<DopeSheetKey>; the loop below indexes
                // Keyframes directly.
                List<DopeSheetKey> all = selectedKey.OwnerTrack.Keyframes as List<DopeSheetKey>;
                int index = all.FindIndex(i => i.Id == selectedKey.Id);
                float startPoint = selectedKey.Key + _delta;
                float endPoint = startPoint + selectedKey.Length;
                if (selectedKey.Stretch == true)
                {
                    // if a key is stretched, it will move none of the other keys (or, at the very least, shouldn't)
                    endPoint = startPoint;
                }
                // find other keys in the list that we might impede:
                for (int i = 0; i < all.Count; ++i)
                {
                    DopeSheetKey other = selectedKey.OwnerTrack.Keyframes[i];
                    // don't move against keys that are also being dragged.
                    if (other == selectedKey || other.IsSelected)
                        continue;

                    // compare first and last keys:
                    float otherStartPoint = other.Key + other.Length;
                    if (other.Stretch == true)
                    {
                        otherStartPoint = other.Key;
                    }
                    if (startPoint >= other.Key && startPoint < otherStartPoint)
                        return false;
                    if (endPoint > other.Key && endPoint < otherStartPoint)
                        return false;
                    if (other.Key >= startPoint && other.Key < endPoint)
                        return false;
                    if (otherStartPoint > startPoint && otherStartPoint < endPoint)
                        return false;
                }

            }
            return true;
        }
        #endregion

        #region Initialization

        protected virtual void AddLayout()
        {
            LayoutID id = LayoutManager.RetrieveLayoutID("DopeSheet");
            AddLayout(LayoutManager.RetrieveLayout(id), null);
        }

        /// <summary>
        /// Wraps the hierarchy in a two-row grid and places that wrapper and Tracks into m_grid.
        /// The same object becomes HierarchyContainer and, through Init, TrackPanelContainer. Row 1
        /// is the pixel row that Init's scroll-bar handler resizes.
        /// </summary>
        protected virtual Grid CreateTrackPanelContainer()
        {
            Grid container = new Grid(1, 2, "grid_container");
            container.GridRowLayout[0] = new GridLayout(0, eGridLayoutMode.Auto, false);
            container.GridRowLayout[1] = new GridLayout(0, eGridLayoutMode.Pixel, true);
            container.AddChildGadget(Hierarchy, 0, 0, 1, 1);

            HierarchyContainer = container;
            m_grid.AddChildGadget(container, 1, 0, 1, 1);
            m_grid.AddChildGadget(Tracks, 1, 1, 1, 1);

            return container;
        }

        /// <summary>
        /// Order matters here. The grid lookup and its check come first, then both panels are
        /// created, then cached fields are pushed to Tracks and events are subscribed before the
        /// container is built, the header is set and scrolling is linked. Returning early leaves
        /// Tracks null, so the property setters keep writing only to fields.
        /// </summary>
        protected virtual void Init()
        {

            m_grid = FindGadget<Grid>("dopesheet_grid", true);

            if (m_grid == null)
            {
                YYDebug.MissingLayout("DopeSheet", "Init");
                return;
            }
            if(m_grid.GridRowLayout == null || m_grid.GridRowLayout.Length == 0)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Dope Sheet layout is incorrect. dopesheet_grid must have at least 1 row.");
                return;
            }

            if (Hierarchy == null)
                Hierarchy = new DopeSheetHierarchyPanel();
            // Tracks is always recreated here, unlike Hierarchy.
            Tracks = new DopeSheetPanel(this);

            Tracks.VisibleRange = m_visibleRange;
            Tracks.ShowVisibleRange = m_showVisibleRange;
            Tracks.Length = Length;
            // Items may still be null here if it was never set.
            Tracks.TrackPanel.Items = Items;

            // The track panel shows only the hierarchy's visible list, so collapsing tree nodes
            // also hides their tracks.
            Hierarchy.OnChanged.DoEveryTime((List<IDopeSheetModel> _visibleList) => { Tracks.TrackPanel.Items = _visibleList; });

            Hierarchy.OnSelectedNodesChanged.DoEveryTime(HierarchySelectionChanged);

            Tracks.OnHeaderMouseDown.DoEveryTime((float _key, bool _clamped) => { OnHeaderMouseDown.Throw(_key, _clamped); }); ;

            Tracks.TrackPanel.OnKeySelected.DoEveryTime(TracksPanel_KeySelected);
            Tracks.TrackPanel.OnKeyDeselected.DoEveryTime(TracksPanel_KeyDeselected);
            Tracks.TrackPanel.OnTrackSelected.DoEveryTime(TracksPanel_TrackSelected);
            Tracks.TrackPanel.OnSelectedTrackListUpdated.DoEveryTime(TracksPanel_OnSelectedTrackListUpdated);
            Tracks.TrackPanel.OnTrackDeselected.DoEveryTime(TracksPanel_TrackDeselected);
            Tracks.TrackPanel.OnSelectionCleared.DoEveryTime(() => { OnSelectionCleared.Throw(); });
            Tracks.TrackPanel.OnSelectionRebuilt.DoEveryTime(TracksPanel_SelectionRebuilt);
            Tracks.TrackPanel.OnRequestExpandTrack.DoEveryTime(TracksPanel_RequestExpandTrack);

            // Runs before the container is built so the keyframe width is set from the header font
            // before the first layout.
            if (AutoSizeKeys == true)
                AutoResizeKeyframewidth();

            TrackPanelContainer = CreateTrackPanelContainer();

            SetHeaderHeight();
            Tracks.MapVerticalScrollEvent(Hierarchy);

            Tracks.MapVerticalScrollEventToThis(Hierarchy);
            // oldval remembers the last scroll-bar bottom adjustment, so the relayout below runs
            // only when that value changes. If the adjustment becomes -16, row 1 of the hierarchy
            // container is set to 18 pixels and all three areas are re-laid out.
            float oldval = 0;
            Tracks.OnAdjustedForScrollBars.DoEveryTime((float _left, float _top, float _right, float _bottom) => { if (oldval == Tracks.ScrollBarBottomAdjustment) return; oldval = Tracks.ScrollBarBottomAdjustment; TrackPanelContainer.GridRowLayout[1] = new GridLayout(-Tracks.ScrollBarBottomAdjustment + 2, eGridLayoutMode.Pixel, false); Hierarchy.DirtyLayout(); TrackPanelContainer.DirtyLayout(); Tracks.DirtyLayout(); this.UpdateLayout(); });

            // After each hierarchy layout pass, Tracks is given the pixel height of the
            // hierarchy's root content, keeping track rows the same height as tree rows.
            Hierarchy.OnLayoutUpdate.DoEveryTime((bool _upd, rect _content, rect _clip) => { if(_upd == true) Tracks.ResizeHeight(new GUIAlignmentInput(Hierarchy.RootNode.RelativeContentRect.h, eGUIAlignmentMode.Pixel, false)); });
        }

        private void TracksPanel_RequestExpandTrack(GMBaseTrack _track)
        {
            Hierarchy?.ExpandTrackHierarchyItem(_track, true);
        }

        /// <summary>
        /// Track and key selection are kept exclusive: selecting a track clears every key
        /// selection. The hierarchy is updated only when the change did not come from the
        /// hierarchy, and the node is added to the selection when more than one track is now
        /// selected.
        /// </summary>
        private void TracksPanel_TrackSelected(IDopeSheetModel _track)
        {
            // build a list of selected tracks to give to higher classes:
            if (Tracks?.SelectedTracks == null)
                m_selectedTracks = new List<IDopeSheetModel>().AsReadOnly();
            else
                m_selectedTracks = new ReadOnlyCollection<IDopeSheetModel>(Tracks.SelectedTracks);

            Tracks.TrackPanel.DeselectAllKeys(null);

            // update hierarchy:
            if (!m_ignoreHierarchySelection)
            {
                m_ignoreHierarchySelection = true;
                Hierarchy.SelectNode(_track.Resource, true, m_selectedTracks.Count > 1);
                m_ignoreHierarchySelection = false;
            }

            OnTrackSelected.Throw(_track);
        }
        /// <summary>
        /// Mirrors a track deselection into the hierarchy unless the hierarchy caused it, and
        /// rebuilds the snapshot first so listeners see the updated list.
        /// </summary>
        private void TracksPanel_TrackDeselected(IDopeSheetModel _track)
        {
            // build a list of selected tracks to give to higher classes:
            if (Tracks?.SelectedTracks == null)
                m_selectedTracks = new List<IDopeSheetModel>().AsReadOnly();
            else
                m_selectedTracks = new ReadOnlyCollection<IDopeSheetModel>(Tracks.SelectedTracks);

            // update hierarchy:
            if (!m_ignoreHierarchySelection)
            {
                m_ignoreHierarchySelection = true;
                Hierarchy.SelectNode(_track.Resource, false, false);
                m_ignoreHierarchySelection = false;
            }
            OnTrackDeselected.Throw(_track);
        }

        private void TracksPanel_OnSelectedTrackListUpdated(IList<DopeSheetTrack> _selectedTracks)
        {
            OnSelectedTrackListUpdated.Throw(_selectedTracks);
        }

        /// <summary>
        /// Replaces the key snapshot with the panel's list as a whole instead of reading
        /// Tracks.SelectedKeys.
        /// </summary>
        private void TracksPanel_SelectionRebuilt(IList<DopeSheetKey> _selectedKeys)
        {
            // build a list of selected keys to give to higher classes:
            m_selectedKeys = new ReadOnlyCollection<DopeSheetKey>(_selectedKeys);
                
            OnSelectionRebuilt.Throw(_selectedKeys);
        }

        /// <summary>
        /// Selecting a key clears track selection and adds the key's owner track node to the
        /// hierarchy selection. The guard is set unconditionally so the hierarchy's change event is
        /// ignored.
        /// </summary>
        private void TracksPanel_KeySelected(DopeSheetKey _key)
        {
            // build a list of selected keys to give to higher classes:
            if (Tracks?.SelectedKeys == null)
                m_selectedKeys = new List<DopeSheetKey>().AsReadOnly();
            else
                m_selectedKeys = new ReadOnlyCollection<DopeSheetKey>(Tracks.SelectedKeys);
            
            // deselect all tracks:
            Tracks.TrackPanel.DeselectAllTracks();

            m_ignoreHierarchySelection = true;
            Hierarchy.SelectNode(_key.OwnerTrack.Resource, true, true);
            m_ignoreHierarchySelection = false;
            OnKeySelected.Throw(_key);
        }

        private void TracksPanel_KeyDeselected(DopeSheetKey _key)
        {
            // build a list of selected keys to give to higher classes:
            if (Tracks?.SelectedKeys == null)
                m_selectedKeys = new List<DopeSheetKey>().AsReadOnly();
            else
                m_selectedKeys = new ReadOnlyCollection<DopeSheetKey>(Tracks.SelectedKeys);
            
            m_ignoreHierarchySelection = true;
            // The owner's tree node stays selected only while that track still has other selected
            // keys.
            Hierarchy.SelectNode(_key.OwnerTrack.Resource, (_key.OwnerTrack.SelectedKeys?.Count ?? 0) != 0, true);
            m_ignoreHierarchySelection = false;
            OnKeyDeselected.Throw(_key);
        }

        bool m_ignoreHierarchySelection = false;
        /// <summary>
        /// Makes the track panel's selection match the hierarchy's selected nodes, whose Tag is
        /// expected to be an IDopeSheetModel. A null list deselects everything. The guard stops the
        /// track handlers from echoing changes back into the hierarchy.
        /// </summary>
        protected virtual void HierarchySelectionChanged(List<TreeViewNode> _gadgetsselected)
        {
            if (m_ignoreHierarchySelection == true)
                return;
            m_ignoreHierarchySelection = true;

            if (_gadgetsselected != null)
            {
                var resources = _gadgetsselected.ToList();
                // deselect tracks that are no longer selected:
                if (SelectedTracks != null)
                {
                    // The index advances only when a track is kept, because a deselection can
                    // replace and shrink SelectedTracks, which is re-read on every pass.
                    for (int i = 0; i < SelectedTracks?.Count;)
                    {
                        // Tags are compared by reference with the selected track models.
                        if (resources.Any((TreeViewNode g) => (g?.Tag) == (SelectedTracks.ElementAt(i))))
                        {
                            ++i;
                            continue;
                        }
                        Tracks.DeselectTrack(SelectedTracks.ElementAt(i), false);
                    }
                }
                // check if they're already selected:

                foreach (TreeViewNode node in resources)
                {

                    IDopeSheetModel model = ((IDopeSheetModel) node.Tag);
                    if ((SelectedTracks == null ||
                        !SelectedTracks.Contains((model))))
                    {
                        Tracks?.SelectTrack(model, true, false);
                    }
                }
            }
            else
                DeselectAll();
            m_ignoreHierarchySelection = false;
        }

        /// <summary>
        /// Hook for subclasses, called by Init after the container is built; it does nothing here.
        /// </summary>
        protected virtual void SetHeaderHeight()
        {
        }

        #endregion

        #region UI Events
        private void AutoResizeKeyframewidth()
        {
            // The key width is the pixel width of "mm" in the header font.
            Tracks.KeyframeWidth = new GUIAlignmentInput(Tracks.GetHeaderFont().GetWidth("mm", 0), eGUIAlignmentMode.Pixel, false);
        }
        #endregion

        #region Attributes

        [CSS("auto_size_keys", @"whether to auto size the keys based on the font", eCSSMode.Style)]
        public bool AutoSizeKeys
        {
            get { return m_autoSizeKeys; }
            // Setting this to true after Init resizes the keys immediately; before Init, only the
            // flag is stored.
            set
            {
                m_autoSizeKeys = value;
                if (Tracks != null && value == true)
                {
                    AutoResizeKeyframewidth();
                }
            }
        }

        public point VisibleRange
        {
            // Once Tracks exists, the value is read from it, so range changes made inside the
            // track panel are reflected.
            get
            {
                if (Tracks != null)
                    return Tracks.VisibleRange;
                return m_visibleRange;
            }
            set
            {
                m_visibleRange = value;
                if (Tracks != null)
                    Tracks.VisibleRange = value;
            }
        }

        [CSS("length", @"the length of the dope sheet in keys", eCSSMode.Style)]
        public float Length
        {
            get { return m_length; }
            // The hierarchy layout is dirtied as well, because the hierarchy's layout pass drives
            // the track panel's height.
            set
            {
                m_length = value;
                if (Tracks != null)
                    Tracks.Length = value;
                Hierarchy?.DirtyLayout();
            }
        }

        [CSS("show_visible_range", @"True to show the range pins, otherwise false", eCSSMode.Style)]
        public bool ShowVisibleRange
        {
            get
            {
                if (Tracks != null)
                    return Tracks.ShowVisibleRange;
                return m_showVisibleRange;
            }
            set
            {
                m_showVisibleRange = value;
                if (Tracks != null)
                    Tracks.ShowVisibleRange = value;
            }
        }

        public bool ReadOnly
        {
            get { return m_readOnly; }
            // Repeated assignments of the same value are ignored. Otherwise the value goes to the
            // timeline pins through Disable and to both panels when they exist.
            set
            {
                if (m_readOnly == value)
                    return;
                m_readOnly = value;
                Disable(value);
                if(Tracks != null)
                    Tracks.ReadOnly = value;
                if(Hierarchy != null)
                    Hierarchy.ReadOnly = value;
            }
        }

        public IList<IDopeSheetModel> Items
        {
            get { return m_items; }
            // Needs Hierarchy and Tracks to exist, since both are used without a check. The track
            // panel receives the hierarchy's visible subset rather than the full list.
            set
            {
                m_items = value;
                Hierarchy.Items = value;
                Tracks.TrackPanel.Items = Hierarchy.VisibleItems;
            }
        }

        public IReadOnlyCollection<DopeSheetKey> SelectedKeys => m_selectedKeys;
        public IReadOnlyCollection<IDopeSheetModel> SelectedTracks => m_selectedTracks;

        #endregion

        #region Load/Save

        /// <summary>
        /// Loading, layout attachment and saving are delegated to LayoutManager's basic routines
        /// with this gadget as the target.
        /// </summary>
        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _layout = null)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }

        public override void Destroy()
        {
            // Base teardown runs first; then listeners are removed from the listed events.
            base.Destroy();

            this.OnKeyMoved.ClearListeners();
            this.OnKeyResized.ClearListeners();
            this.OnTrackSelected.ClearListeners();
            this.OnTrackDeselected.ClearListeners();
            this.OnSelectedTrackListUpdated.ClearListeners();
            this.OnKeySelected.ClearListeners();
            this.OnKeyDeselected.ClearListeners();
            this.OnSelectionCleared.ClearListeners();
            this.OnSelectionRebuilt.ClearListeners();
            this.OnHeaderMouseDown.ClearListeners();
            this.OnBroadcast.ClearListeners();
            this.OnRequestStopPlayback.ClearListeners();

    }
    #endregion
    }
}
