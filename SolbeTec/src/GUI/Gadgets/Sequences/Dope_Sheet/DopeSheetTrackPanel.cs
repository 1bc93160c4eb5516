/*
 * Keeps one track gadget per dope-sheet model, stacked top to bottom, and owns the key and track
 * selection and the horizontal scroll width for them. Assigning Items runs Rebuild, which reuses
 * gadgets already mapped by resource, creates missing ones through the track adapter, destroys
 * stale ones, restores track selection and raises OnUpdated. Layout values (KeyframeWidth,
 * KeyframeOffset, Length, ReadOnly) are pushed to existing tracks when set and copied into each
 * new track in Rebuild. Mouse input is forwarded to DopeSheetPanel, which calls back into the
 * selection methods here, and each selection change is reported through weak events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    public class DopeSheetTrackPanel : StackPanel
    {
        /// <summary>
        /// Models as last assigned through Items; null makes Rebuild empty the panel.
        /// </summary>
        private IEnumerable<IDopeSheetModel> m_items;
        /// <summary>
        /// Maps each model's Resource to its track gadget. Rebuild keeps this map across calls so
        /// that a resource seen before gets its existing gadget back instead of a new one;
        /// selection and lookup by model or resource go through it.
        /// </summary>
        private IDictionary<ResourceBase, DopeSheetTrack> m_currentItems = new Dictionary<ResourceBase, DopeSheetTrack>();

        /// <summary>
        /// The setter always rebuilds, even when the same collection is assigned again.
        /// </summary>
        internal IEnumerable<IDopeSheetModel> Items
        {
            get => m_items;
            set
            {
                m_items = value;
                Rebuild();
            }
        }

        /// <summary>
        /// Tracks in the order of Items; null until the first Rebuild, which is why the setters
        /// test it.
        /// </summary>
        private IList<DopeSheetTrack> m_tracks;

        public IList<DopeSheetTrack> Tracks => m_tracks;

        private GUIAlignmentInput m_keyframeWidth;

        /// <summary>
        /// Pixel width of one frame. The scroll width is recomputed before the value is pushed to
        /// the tracks.
        /// </summary>
        public GUIAlignmentInput KeyframeWidth
        {
            get => m_keyframeWidth;
            set
            {
                m_keyframeWidth = value;
                UpdateScrollWidth();
                if(m_tracks != null)
                    foreach(var track in m_tracks)
                        track.KeyframeWidth = value;
            }
        }

        /// <summary>
        /// Offset in frames; UpdateScrollWidth pads the width by this many frames on each side.
        /// </summary>
        private float m_keyframeOffset;

        public float KeyframeOffset
        {
            get => m_keyframeOffset;
            set
            {
                m_keyframeOffset = value;
                if(m_tracks != null)
                    foreach(var track in m_tracks)
                        track.KeyframeOffset = value;
            }
        }

        [CSS("tick_indicator_color", "sets the color of the indicator line")]
        public Colour TickIndicatorColor { get; set; }

        [CSS("track_color", "sets the color of the track line")]
        public Colour TrackColor { get; set; }

        [CSS("track_highlight_color", "sets the highlight color of the track line")]
        public Colour TrackHighlightColor { get; set; }

        /// <summary>
        /// Vertex builder shared by the render and post-render passes. It is created lazily with
        /// room for six vertices per track, is reset after each pass and is freed in Destroy.
        /// </summary>
        private PrimitiveBuilder<VertexFormatXYC> m_builder;

        /// <summary>
        /// Timeline length in frames; zero means the scroll width depends on key positions alone.
        /// </summary>
        float m_length = 0.0f;

        private bool m_readOnly;

        public bool ReadOnly
        {
            get => m_readOnly;
            set
            {
                // Returning on an unchanged value avoids touching every track.
                if (m_readOnly == value)
                    return;

                m_readOnly = value;
                if (m_tracks != null)
                {
                    foreach (DopeSheetTrack track in m_tracks)
                        track.ReadOnly = value;
                }
            }
        }

        [CSS("allow_move_to_existing_key", "whether keys can be moved to the location of existing keys")]
        public bool AllowMoveToExistingKey { get; set; }

        [CSS("push_adjacent_keys", "whether resizing should push other keys")]
        public bool PushAdjacentKeys { get; set; }

        public float Length
        {
            get
            {
                return m_length;
            }
            set
            {
                // Length drives the scroll width as well as each track's own length, so both are
                // updated before a redraw is requested.
                m_length = value;
                UpdateScrollWidth();
                if (m_tracks != null)
                {
                    foreach (DopeSheetTrack track in m_tracks)
                        track.Length = value;
                }
                RequireRender = true;
            }
        }
        public DopeSheetPanel DopeSheetPanel { get; set; }

        /// <summary>
        /// Selected keys in the order they were selected; UpdateTrackKeySelection swaps in new key
        /// instances by Id after a rebuild.
        /// </summary>
        private List<DopeSheetKey> m_selectedKeys = new List<DopeSheetKey>();
        private List<DopeSheetTrack> m_selectedTracks = new List<DopeSheetTrack>();
        /// <summary>
        /// True while Rebuild runs; the mouse-driven SelectKey and SelectTrack overloads return at
        /// once and RaiseUpdated stays silent.
        /// </summary>
        private bool m_updating;
        /// <summary>
        /// Weak event lists; Destroy clears all of them.
        /// </summary>
        public WeakEventStruct<DopeSheetKeySelected> OnKeySelected = new WeakEventStruct<DopeSheetKeySelected>();
        public WeakEventStruct<DopeSheetKeyDeselected> OnKeyDeselected = new WeakEventStruct<DopeSheetKeyDeselected>();
        public WeakEventStruct<EmptyCallback> OnSelectionCleared = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<DopeSheetKeySelectionRebuild> OnSelectionRebuilt = new WeakEventStruct<DopeSheetKeySelectionRebuild>();
        public WeakEventStruct<EmptyCallback> OnUpdated = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<DopeSheetTrackSelected> OnTrackSelected = new WeakEventStruct<DopeSheetTrackSelected>();
        public WeakEventStruct<DopeSheetTrackSelected> OnTrackDeselected = new WeakEventStruct<DopeSheetTrackSelected>();
        public WeakEventStruct<DopeSheetSelectedTrackListUpdated> OnSelectedTrackListUpdated = new WeakEventStruct<DopeSheetSelectedTrackListUpdated>();
        public WeakEventStruct<DopeSheetExpandTrack> OnRequestExpandTrack = new WeakEventStruct<DopeSheetExpandTrack>();

        /// <summary>
        /// Setting KeyframeWidth here already calls UpdateScrollWidth; with no tracks and zero
        /// length that only clears MinWidth.
        /// </summary>
        public DopeSheetTrackPanel()
        {
            Type = "dope_sheet_tracks_panel";
            Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
            Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
            Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false);
            ContentColour = Colour.NOALPHA_Black;
            StackOrder = eStackOrder.TopToBottom;
            MinHeight = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false);
            TickIndicatorColor = Colour.DarkGray;
            KeyframeWidth = new GUIAlignmentInput(16, eGUIAlignmentMode.Pixel, true);
            StyleName = "dope_sheet_tracks_panel";

            OnRender.DoEveryTime(RenderTracks);
            OnPostRender.DoEveryTime(PostRenderTracks);
            OnMouseDown.DoEveryTime(TrackPanel_MouseDown);
            OnMouseUp.DoEveryTime(TrackPanel_MouseUp);
            OnMouseMove.DoEveryTime(TrackPanel_MouseMove);
        }
        public override void Destroy()
        {
            base.Destroy();

            // The builder is freed after the base teardown and nulled so a later render pass would
            // create a new one.
            m_builder?.Free();
            m_builder = null;

            OnKeySelected.ClearListeners();
            OnKeyDeselected.ClearListeners();
            OnSelectionCleared.ClearListeners();
            OnSelectionRebuilt.ClearListeners();
            OnUpdated.ClearListeners();
            OnTrackSelected.ClearListeners();
            OnTrackDeselected.ClearListeners();
            OnSelectedTrackListUpdated.ClearListeners();
            OnRequestExpandTrack.ClearListeners();
        }

        /// <summary>
        /// Each mouse handler ignores the coordinates it receives and passes the window manager's
        /// current mouse position. The mouse-up here passes true as the last argument, while
        /// SelectionOnMouseUp passes false.
        /// </summary>
        public void TrackPanel_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            DopeSheetPanel.SelectionOnMouseDown(WindowManager.MouseX, WindowManager.MouseY, _buttons);
        }

        public void TrackPanel_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            DopeSheetPanel.SelectionOnMouseUp(WindowManager.MouseX, WindowManager.MouseY, _buttons, true);
        }

        public void TrackPanel_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            DopeSheetPanel.SelectionOnMouseMove(WindowManager.MouseX, WindowManager.MouseY, _buttons);
        }

        /// <summary>
        /// Each track's RenderRect is relative to the panel's scrolled content, so the content
        /// origin is added and the scroll values subtracted. For example, content x 100, track x 0
        /// and horizontal scroll 40 give a screen x of 60. All tracks add to the shared builder
        /// inside one clip rect, and End then Reset flushes it once per pass.
        /// </summary>
        void RenderTracks(System.TimeSpan _deltatime, rect _contentarea)
        {
            if (m_builder == null)
                m_builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6 * m_tracks.Count, "DopeSheetTrackPanel::Tracks");

            Scene.PushClipRect(_contentarea);

            foreach (DopeSheetTrack track in m_tracks)
            {
                rect area = new rect(
                    _contentarea.x + track.RenderRect.x - HorizontalScrollValue,
                    _contentarea.y + track.RenderRect.y - VerticalScrollValue,
                    track.RenderRect.w, track.RenderRect.h);

                track.RenderTrack(_deltatime, area, m_builder);
            }

            Scene.PopClipRect();

            m_builder.End();
            m_builder.Reset();
        }

        /// <summary>
        /// Same placement as RenderTracks, but without pushing a clip rect.
        /// </summary>
        void PostRenderTracks(TimeSpan _deltatime, rect _contentarea)
        {
            if (m_builder == null)
                m_builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6 * m_tracks.Count, "DopeSheetTrackPanel::Tracks");

            foreach (DopeSheetTrack track in m_tracks)
            {
                rect area = new rect(
                    _contentarea.x + track.RenderRect.x - HorizontalScrollValue,
                    _contentarea.y + track.RenderRect.y - VerticalScrollValue,
                    track.RenderRect.w, track.RenderRect.h);

                track.PostRenderTrack(_deltatime, area, m_builder);
            }

            m_builder.End();
            m_builder.Reset();
        }

        /// <summary>
        /// The width is the larger of Length times frame width and last-key position times frame
        /// width, plus the offset on both sides. With width 16, Length 60 and the last key at 75,
        /// that is 960 against 1200, so 1200 wins; an offset of 2 adds 2·16·2, giving 1264. A zero
        /// width clears MinWidth, and the parent panel is then not notified.
        /// </summary>
        public void UpdateScrollWidth()
        {
            float width = 0.0f;
            if (m_length > 0.0f)
                width = KeyframeWidth.value * m_length;
            
            if (m_tracks != null && m_tracks.Count > 0)
            {
                // Max runs over every track, so the rightmost key on any track sets the bound.
                var lastKeyPos = m_tracks.Max((t) => t.Model.LastKeyOnTrack);
                var lastKeyPosWidth = lastKeyPos * KeyframeWidth.value;

                if (lastKeyPosWidth > width)
                    width = lastKeyPosWidth;
            }

            if (width == 0)
                MinWidth = null;
            else
                MinWidth = new GUIAlignmentInput(width + KeyframeOffset * KeyframeWidth.value * 2, eGUIAlignmentMode.Pixel, false);

            if (DopeSheetPanel != null && MinWidth != null)
                DopeSheetPanel.UpdateScrollWidth(MinWidth.value);

        }

        /// <summary>
        /// Already selected or locked keys are skipped, so a key never enters the list twice and a
        /// locked key never enters it.
        /// </summary>
        public void SelectKey(DopeSheetKey _key)
        {
            if (_key.IsSelected)
                return;
            if (_key.KeyLocked)
                return;

            m_selectedKeys.Add(_key);
            _key.Select(true);
            OnKeySelected.Throw(_key);
            RequireRender = true;

        }

        /// <summary>
        /// Removes the key from the list only if it is currently selected, then reports the change.
        /// </summary>
        public void DeselectKey(DopeSheetKey _key)
        {
            if (!_key.IsSelected)
                return;
            m_selectedKeys.Remove(_key);
            _key.Select(false);
            OnKeyDeselected.Throw(_key);
            RequireRender = true;
        }

        private const string SelectChildKeysHotkey = "Select Child Keys";

        /// <summary>
        /// Resolves the model to its gadget and selects it; an unknown or null model selects
        /// nothing, but the list-updated event is still raised.
        /// </summary>
        public void SelectTrack(IDopeSheetModel _track, bool _forceAdditive, bool _fromInterop = false)
        {
            if (_track != null && m_currentItems.TryGetValue(_track.Resource, out var track))
                SelectTrack(track, true, _forceAdditive, _fromInterop);
            OnSelectedTrackListUpdated.Throw(m_selectedTracks);
        }

        /// <summary>
        /// For a model with no gadget, OnTrackDeselected is still raised with that model, and the
        /// list-updated event fires in both cases.
        /// </summary>
        public void DeselectTrack(IDopeSheetModel _track, bool _forceAdditive)
        {
            if (_track != null && m_currentItems.TryGetValue(_track.Resource, out var track))
                SelectTrack(track, false, _forceAdditive);
            else
                OnTrackDeselected.Throw(_track);
            OnSelectedTrackListUpdated.Throw(m_selectedTracks);
        }

        /// <summary>
        /// Adds to the selection without clearing it. Both events fire on every call, so a range
        /// selection raises them once per track.
        /// </summary>
        private void SingleSelectTrack(DopeSheetTrack _track)
        {
            if (_track.IsSelected)
                return;

            m_selectedTracks.Add(_track);
            _track.IsSelected = true;
            OnTrackSelected.Throw(_track.Model);
            RequireRender = true;
            OnSelectedTrackListUpdated.Throw(m_selectedTracks);
        }

        /// <summary>
        /// Counterpart of SingleSelectTrack; it does nothing for a track that is not selected.
        /// </summary>
        private void DeselectTrack(DopeSheetTrack _track)
        {
            if (!_track.IsSelected)
                return;
            m_selectedTracks.Remove(_track);
            _track.IsSelected = false;
            OnTrackDeselected.Throw(_track.Model);
            RequireRender = true;
            OnSelectedTrackListUpdated.Throw(m_selectedTracks);
        }

        /// <summary>
        /// Flow: clear the old key selection unless a modifier or the right button is held, then do
        /// an optional range selection, then optional child-parameter selection, and finally select
        /// or deselect the clicked key itself.
        /// </summary>
        public void SelectKey(DopeSheetKey _key, bool _select, float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            if (m_updating)
                return;

            bool additive, selectChildParameterKeys;

            // A right-button click keeps the current selection, as holding Select Multiple or
            // Select Range does.
            if (!Hotkey.IsPressed("Select Multiple") && !Hotkey.IsPressed("Select Range") && !_buttons.HasFlag(eMouseButtons.Right))
            {
                foreach (DopeSheetKey key in m_selectedKeys)
                {
                    key.Select(false);
                    OnKeyDeselected.Throw(key);
                }
                m_selectedKeys = new List<DopeSheetKey>();
            }

            var selectTogether = PreferencesManager.Get("cloud.Sequences.SelectKeysTogether", false);
            selectChildParameterKeys = Hotkey.IsPressed(SelectChildKeysHotkey);
            // The hotkey inverts the preference: preference on and hotkey up gives true, and both
            // on gives false.
            additive = selectTogether ^ selectChildParameterKeys;

            // The range is the bounding box of the keys already selected plus the clicked key. It
            // is shrunk by a tiny time epsilon and one pixel vertically so that keys and tracks
            // that only touch an edge are not caught. Keys at 10 (length 5) and 30 (length 2) give
            // 10.0001 to 31.9999.
            if (Hotkey.IsPressed("Select Range"))
            {
                float boundsKeyMin = float.MaxValue, boundsKeyMax = float.MinValue;
                float boundsTrackMin = float.MaxValue, boundsTrackMax = float.MinValue;

                Action<DopeSheetKey> setBounds;

                setBounds = (_currentKey) =>
                {
                    boundsKeyMin = Math.Min(boundsKeyMin, _currentKey.Key + 0.0001f);
                    boundsKeyMax = Math.Max(boundsKeyMax, _currentKey.Key + _currentKey.Length - 0.0001f);

                    if (m_currentItems.TryGetValue((_currentKey.OwnerTrack.Resource), out var track))
                    {
                        boundsTrackMin = Math.Min(boundsTrackMin, track.AbsoluteContentRect.top + 1f);
                        boundsTrackMax = Math.Max(boundsTrackMax, track.AbsoluteContentRect.bottom - 1f);
                    }
                };

                foreach (DopeSheetKey key in m_selectedKeys)
                    setBounds(key);

                setBounds(_key);

                // The additive flag doubles as the child-parameter switch for every key the range
                // selects.
                SelectKeysInBounds(_select, boundsKeyMin, boundsKeyMax, boundsTrackMin, boundsTrackMax, additive);
            }

            // Right clicks never pull in child parameter keys.
            if (additive && !_buttons.HasFlag(eMouseButtons.Right))
                SelectChildParameterKeys(_key, _select);

            if (_select)
                SelectKey(_key);
            else
                DeselectKey(_key);
        }

        /// <summary>
        /// After asking for the owner track to be expanded, this selects keys on its parameter
        /// child tracks whose start or end lies inside the key's span, both ends inclusive. For a
        /// key at 10 with length 5, a parameter key 12–20 matches (start inside) and 5–10 matches
        /// (end at 10). A key 8–20 does not match even though it overlaps, because neither of its
        /// ends falls inside.
        /// </summary>
        private void SelectChildParameterKeys(DopeSheetKey _key, bool _select)
        {
            var track = _key.OwnerTrack as SequenceTrackModel;
            if (track.Track.adapter<GMTrackAdapter>().allowParameters)
            {
                OnRequestExpandTrack.Throw(track.Track);

                var endPos = _key.Key + _key.Length;

                foreach (var childTrack in track.Track.tracks)
                {
                    if (childTrack.adapter<GMTrackAdapter>().isParameterTrack && m_currentItems.TryGetValue(childTrack, out var parTrack))
                    {
                        foreach (var parKey in parTrack.Keys)
                        {
                            // Keys already in the wanted state are skipped.
                            if (parKey.IsSelected == _select)
                                continue;

                            var parKeyEndPos = parKey.Key + parKey.Length;
                            if ((parKey.Key >= _key.Key && parKey.Key <= endPos)
                                || (parKeyEndPos >= _key.Key && parKeyEndPos <= endPos))
                            {
                                if (_select)
                                    SelectKey(parKey);
                                else
                                    DeselectKey(parKey);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The anchor for range selection is the last selected track, read before any clearing. The
        /// walk selects every track from the anchor toward the clicked one, excluding the clicked
        /// track, which is selected afterwards: anchor 2 and click 5 select 2, 3, 4 and then 5,
        /// while anchor 5 and click 2 select 5, 4, 3 and then 2. Calls marked as interop skip both
        /// the clearing and the range.
        /// </summary>
        public void SelectTrack(DopeSheetTrack _track, bool _select, bool _forceAdditive, bool _fromInterop = false)
        {
            if (m_updating)
                return;

            var count = m_selectedTracks.Count;
            var selectedTrack = count > 0 ? m_selectedTracks[count - 1] : null;

            if (!_fromInterop && !_forceAdditive && !Hotkey.IsPressed("Select Multiple"))
            {
                // Tracks are deselected directly here, so no list-updated event fires for the
                // clear itself.
                foreach (DopeSheetTrack track in m_selectedTracks)
                {
                    track.IsSelected = false;
                    OnTrackDeselected.Throw(track.Model);
                }
                m_selectedTracks = new List<DopeSheetTrack>();
            }

            if (!_fromInterop & _select && Hotkey.IsPressed("Select Range") && count > 0)
            {
                int currentIdx = m_tracks.IndexOf(selectedTrack);
                int newIdx = m_tracks.IndexOf(_track);

                bool iterateBackwards = currentIdx > newIdx;
                while (currentIdx != newIdx)
                {
                    SingleSelectTrack(m_tracks[currentIdx]);
                    currentIdx += iterateBackwards ? -1 : 1;
                }
            }

            if (_select)
                SingleSelectTrack(_track);
            else
                DeselectTrack(_track);
            
        }

        /// <summary>
        /// Tracks are cleared first, then keys; each part raises its own cleared event.
        /// </summary>
        public void DeselectAll()
        {
            DeselectAllTracks();
            DeselectAllKeys();
        }

        /// <summary>
        /// Destroyed tracks keep their flag untouched, but a deselect event is still raised for
        /// each one.
        /// </summary>
        public void DeselectAllTracks()
        {
            if (m_selectedTracks == null || m_selectedTracks.Count == 0)
                return;

            foreach (var track in m_selectedTracks)
            {
                if (!track.Destroyed)
                    track.IsSelected = false;
                OnTrackDeselected.Throw(track.Model);
            }

            m_selectedTracks = new List<DopeSheetTrack>();
            RequireRender = true;
            OnSelectionCleared.Throw();
            OnSelectedTrackListUpdated.Throw(m_selectedTracks);
        }

        /// <summary>
        /// With no filter every key is deselected and the list ends up empty, because the predicate
        /// is false for all keys. OnSelectionCleared fires even when only one track's keys were
        /// cleared.
        /// </summary>
        public void DeselectAllKeys(IDopeSheetModel _track = null)
        {
            if (m_selectedKeys == null || m_selectedKeys.Count == 0)
                return;

            foreach (var key in m_selectedKeys)
            {
                if (_track == null || key.OwnerTrack == _track)
                {
                    key.Select(false);
                    OnKeyDeselected.Throw(key);
                }
            }

            // When a _track filter is given, keys on other tracks stay selected and stay in the
            // list.
            m_selectedKeys = m_selectedKeys.Where((k) => _track != null && k.OwnerTrack != _track).ToList();
            RequireRender = true;
            OnSelectionCleared.Throw();
        }

        /// <summary>
        /// A track qualifies when its row overlaps the vertical range, and a key when its span
        /// overlaps the time range; both tests include the edges. Child parameter keys are added
        /// only when selecting and only for keys whose owner resource is a GMResourceTrack.
        /// </summary>
        public void SelectKeysInBounds(bool _select, float _keyRangeStart, float _keyRangeEnd, float _trackBoundsTop, float _trackBoundsBtm, bool _selectChildParameterKeys = false)
        {
            foreach (var track in m_tracks)
            {
                float trackTop = track.AbsoluteContentRect.top;
                float trackBottom = track.AbsoluteContentRect.bottom;
                if (_trackBoundsBtm >= trackTop && _trackBoundsTop <= trackBottom)
                {
                    foreach (var key in track.Keys)
                    {
                        if (_keyRangeEnd >= key.Key && _keyRangeStart <= (key.Key + key.Length))
                        {
                            if (_select)
                            {
                                SelectKey(key);
                                if (_selectChildParameterKeys)
                                {
                                    if (key.OwnerTrack?.Resource is GMResourceTrack)
                                        //select keys on child tracks
                                        SelectChildParameterKeys(key, true);
                                }
                            }
                            else
                                DeselectKey(key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These public entry points forward to the parent panel; the mouse-up variant passes false
        /// where TrackPanel_MouseUp passes true.
        /// </summary>
        public void SelectionOnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            DopeSheetPanel.SelectionOnMouseDown(_mousex, _mousey, _buttons);
        }

        public void SelectionOnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            DopeSheetPanel.SelectionOnMouseUp(_mousex, _mousey, _buttons, false);
        }

        public void SelectionOnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            DopeSheetPanel.SelectionOnMouseMove(_mousex, _mousey, _buttons);
        }

        /// <summary>
        /// Rebuild reconciles the gadgets with Items while m_updating blocks reentrant selection
        /// and update events, and raises OnUpdated once at the end.
        /// </summary>
        private void Rebuild()
        {
            m_updating = true;
            RequireRender = true;

            // With no items, every gadget is torn down and the map and list are replaced by empty
            // ones.
            if (m_items == null)
            {
                if (m_tracks != null)
                    foreach (var track in m_tracks)
                    {
                        track.RemoveKeys();
                        track.Destroy();
                    }

                RemoveStackedGadgets(false);

                m_tracks = new List<DopeSheetTrack>();
                m_currentItems = new Dictionary<ResourceBase, DopeSheetTrack>();
                UpdateScrollWidth();

                m_updating = false;
                RaiseUpdated();
                return;
            }

            // Selected tracks are recorded by resource before gadgets can be destroyed, then
            // reselected after the stale ones are removed.
            ResourceBase[] selectedTracks = m_selectedTracks?.Select((t) => t.Model.Resource).ToArray();

            m_tracks = new List<DopeSheetTrack>();
            foreach (var track in m_items)
            {
                DopeSheetTrack trackGadget;
                // A new gadget copies every layout and behaviour value from the panel, since the
                // setters only reach tracks that already exist.
                if (!m_currentItems.TryGetValue(track.Resource, out trackGadget))
                {
                    var adapter = track.Resource.adapter<GMTrackAdapter>();
                    trackGadget = adapter.getDopeSheetTrack(this, track);
                    trackGadget.ReadOnly = ReadOnly;
                    trackGadget.Length = Length;
                    trackGadget.KeyframeWidth = KeyframeWidth;
                    trackGadget.KeyframeOffset = KeyframeOffset;
                    trackGadget.AllowMoveToExistingKey = AllowMoveToExistingKey;
                    trackGadget.PushAdjacentKeys = PushAdjacentKeys;
                    trackGadget.IsLocked = track.IsLocked;
                    trackGadget.IsHidden = track.IsHidden;

                    trackGadget.OnWillAcceptDragGadget.DoEveryTime(track.TestDragGadget);
                    trackGadget.OnGadgetDropped.DoEveryTime(track.DragGadgetDropped);

                    // Per-iteration copies keep each handler bound to its own model and gadget. A
                    // change to Keyframes reloads the keys and rechecks the scroll width; a change
                    // to TrackHeight resizes the gadget and its keys.
                    var captureTrack = track;
                    var capture = trackGadget;
                    PropertyChangedEventHandler onUpdated = (_sender, _e) =>
                    {
                        if (_e.PropertyName == nameof(IDopeSheetModel.Keyframes))
                        {
                            capture.Keys = captureTrack.Keyframes;
                            UpdateScrollWidth();
                        }
                        else if (_e.PropertyName == nameof(IDopeSheetModel.TrackHeight))
                        {
                            capture.Height = new GUIAlignmentInput(captureTrack.TrackHeight);
                            capture.UpdateKeyHeight();
                        }
                    };
                    captureTrack.PropertyChanged.DoEveryTime(onUpdated);
                    // Unsubscribing on destroy stops the model from calling into a dead gadget.
                    trackGadget.OnDestroyed.DoEveryTime((_x) => captureTrack.PropertyChanged.Remove(onUpdated));

                    // Inserting at the current track count keeps the stack order equal to the
                    // Items order.
                    AddChildGadget(trackGadget, m_tracks.Count);

                    m_currentItems.Add(track.Resource, trackGadget);
                }
                else
                {
                    // A reused gadget is removed and re-added at its new position so that
                    // reordered Items reorder the stack; past the end of the stacked gadgets it
                    // falls back to -1.
                    var index = m_tracks.Count;
                    RemoveGadget(trackGadget);
                    AddChildGadget(trackGadget, index < StackedGadgets.Count ? index : -1);
                }
                
                m_tracks.Add(trackGadget);
                // Height and keys are refreshed on every rebuild, for reused gadgets as well as
                // new ones.
                trackGadget.Height = new GUIAlignmentInput(track.TrackHeight);
                trackGadget.Keys = track.Keyframes;

                UpdateTrackKeySelection(track);
            }

            // Iterating over a copy lets entries be removed from the map inside the loop.
            foreach (var kvp in m_currentItems.ToList())
            {
                if (!m_tracks.Contains(kvp.Value))
                {
                    m_currentItems.Remove(kvp.Key);
                    kvp.Value.RemoveKeys();
                    kvp.Value.Destroy();
                }
            }

            if (selectedTracks != null)
            {
                foreach (var selectedTrack in selectedTracks)
                {
                    // SingleSelectTrack skips gadgets that are still flagged as selected, so
                    // survivors are not added twice.
                    if (m_currentItems.TryGetValue(selectedTrack, out var trackGadget))
                        SingleSelectTrack(trackGadget);
                }
            }

            UpdateScrollWidth();

            m_updating = false;
            RaiseUpdated();
        }

        /// <summary>
        /// Key objects may be new instances after a model change. Selected keys are matched by Id,
        /// the old instance is replaced with the new one, and the new one is marked selected.
        /// OnSelectionRebuilt fires once per call, which during Rebuild means once per track.
        /// </summary>
        public void UpdateTrackKeySelection(IDopeSheetModel _model)
        {
            foreach (var key in _model.Keyframes)
            {

                if (m_selectedKeys.RemoveAll((i) => i.Id == key.Id) > 0)
                {
                    if (!key.IsSelected)
                        key.Select(true);
                    m_selectedKeys.Add(key);
                }
            }
            OnSelectionRebuilt.Throw(m_selectedKeys);
        }

        /// <summary>
        /// Suppressed during Rebuild, which raises the event itself once it finishes.
        /// </summary>
        public void RaiseUpdated()
        {
            if (!m_updating)
                OnUpdated.Throw();
        }

        /// <summary>
        /// Returns null for a resource that has no gadget.
        /// </summary>
        public DopeSheetTrack GetTrack(ResourceBase _res)
        {
            DopeSheetTrack track;
            if (m_currentItems.TryGetValue(_res, out track))
                return track;
            return null;
        }

        /// <summary>
        /// Searches Items linearly and returns the first model with that resource, or null if none
        /// has it.
        /// </summary>
        public IDopeSheetModel GetTrackModel(ResourceBase _res) => m_items.FirstOrDefault((i) => i.Resource == _res);
    }
}
