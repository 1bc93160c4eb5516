/*
 * Drives the sequence dope sheet's timeline pins, its track tree and its anim curve mode. Event
 * and moment pins get a right-click menu and inline editing, and their contents are written back
 * to the sequence as one undoable assignment, only when the keyframes actually differ. Track
 * models are cached per track in m_modelMap and reparented or rebound as the sequence tree
 * changes, and searches walk that tree. Anim curve mode inserts a curve-channel column into m_grid
 * and follows the single selected parameter track. Its working curve, change subscription, overlay
 * panel and track-panel blur all change together through AnimCurve_SetCurrentTrack and
 * UpdateAnimCurveOverlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Standard_Widgets;
using SolbeTec.GUI.IseEx.Headless.Controllers;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.Resources;
using SolbeTec.GUI.Controls.Sequence;
using SolbeTec.GUI.Controls.Sequence.TrackControls;
using static SolbeTec.GUI.Controls.Sequence.TrackControls.SequenceTrackControlView;
using SolbeTec.GUI.Gadgets.Sequences.Keyframes;
using SolbeTec.GUI.Gadgets.Sequences.AssetModifiers;
using SolbeTec.GUI.Standard_Widgets.ConfirmationPopup;
using SolbeTec.Plugins;
using SolbeTec.GUI.Gadgets.Asset.Browser;
using SolbeTec.Serialization.Bson;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
    {
        /// <summary>
        /// Header layout that enabling anim curve mode loads into grid cell (0,1); disabling
        /// destroys it and sets this back to null.
        /// </summary>
        private GUIBase m_animCurveToolbar;

        /// <summary>
        /// Collects every event and moment pin that shares the clicked pin's key or lies under the
        /// cursor, so pins stacked at one time all show up. Each collected timeline pin then gets
        /// its own menu entry that opens that pin's editor. A pin is tested once per list, so it
        /// appears at most once even when it matches both conditions.
        /// </summary>
        void Pin_RightClicked(DopeSheetPin _pin)
        {
            List<DopeSheetPin> pins = new List<DopeSheetPin>();

            // The cursor is read once, so every pin is hit-tested against the same point.
            var mousePos = new point(WindowManager.MouseX, WindowManager.MouseY);
            if (m_events != null)
                foreach (var evtPin in m_events)
                {
                    if (evtPin.Key == _pin.Key || evtPin.Contains(mousePos.x, mousePos.y))
                        pins.Add(evtPin);
                }

            if (m_moments != null)
                foreach (var momPin in m_moments)
                {
                    if (momPin.Key == _pin.Key || momPin.Contains(mousePos.x, mousePos.y))
                        pins.Add(momPin);
                }


            var menu = new ContextMenu();
            menu.StyleName = "context_menu";
            foreach (var pin in pins)
            {
                // Only timeline pins get an entry; any other pin in the list is skipped. Event
                // pins and moment pins get different glyphs from the same icon font.
                if (pin is DopeSheetTimelinePin tpin)
                {
                    var icon = pin is EventPin 
                        ? "[\"dope_sheet_icon_font\", \"ds_add_label\"]"
                        : "[\"dope_sheet_icon_font\", \"ds_trackpanel_event\"]";

                    var entry = menu.AddEntry(tpin.LabelText,icon, null, () =>
                    {
                        // The lambda captures this loop's pin, so each entry edits the pin it was
                        // built for.
                        if (pin is EventPin)
                            (pin as EventPin)?.BeginEdit();
                        else if (pin is MomentPin)
                            (pin as MomentPin)?.BeginEdit();
                    });

                    // AddEntry can return null, so the icon style is applied only when an entry
                    // exists.
                    if(entry != null)
                    {
                        entry.IconFlags = eImageFlags.Vector;
                        entry.VectorIconSize = GUIMeasurement.DpiPixels(13);
                    }
                }
            }
            menu.ActivateMenuAtMousePos(this);
        }

        /// <summary>
        /// Rebuilds the sequence's event keyframes from the pins that are on screen. A pin with no
        /// event, or with an event whose list is null or empty, is dropped from the sheet and left
        /// out of the new store. The sequence is replaced under an undo step only when the rebuilt
        /// store differs from the stored one, and the pins are then refreshed from the sequence.
        /// </summary>
        void SaveEventPins(string _description)
        {
            var owner = Owner as IProvideIDE;
            if (owner != null)
                UndoManager.SetContext(owner);

            var newEvents = new KeyframeStore<MessageEventKeyframe>();
            // Iterates a copy of m_events, so the loop stays valid if RemoveEvent alters the list.
            foreach (var pin in m_events.ToList())
            {
                if(pin.Event != null && (pin.Event.Events?.Any() ?? false))
                    newEvents.Add(pin.Key, 0, pin.Event);
                else//empty timeline event is removed
                    RemoveEvent(pin);
            }

            var valuesChanged = false;
            var oldEvents = Sequence.events.Keyframes;
            var updatedEvents = newEvents.Keyframes;
            // A differing count, or a null old list, counts as a change at once. Otherwise entries
            // are compared by index on key and on event strings in order. For example, old {1.0:
            // ["a"]} against new {1.0: ["a", "b"]} fails SequenceEqual and marks a change.
            if (oldEvents == null || oldEvents.Count != updatedEvents.Count)
                valuesChanged = true;
            else
                for (var i = 0; i < oldEvents.Count(); i++)
                {
                    var oldVal = oldEvents[i];
                    var updatedVal = updatedEvents[i];

                    var oldValue = oldVal.GetValue(0);
                    var updatedValue = updatedVal.GetValue(0);

                    if (oldVal.Key != updatedVal.Key
                        || oldValue.Events == null
                        || !oldValue.Events.SequenceEqual(updatedValue.Events))
                    {
                        valuesChanged = true;
                        break;
                    }
                }

            if (valuesChanged)
            {
                UndoManager.DoUndoableAction(
                    _description,
                    BoundObject,
                    () =>
                    {
                        // The flag is set only while the assignment runs, so code that checks
                        // m_ignoreEvent during the resulting change notification sees it raised.
                        m_ignoreEvent = true;
                        Sequence.events = newEvents;
                        m_ignoreEvent = false;
                    },
                    Owner);

                // Runs only when something changed, so saving unchanged pins leaves the existing
                // pins as they are.
                UpdateEvents(Sequence);
            }
        }

        /// <summary>
        /// Same rebuild, compare and commit as SaveEventPins, applied to moments. Here the undo
        /// context is set only when a change will be committed, and the moment pins are not rebuilt
        /// from the sequence afterwards.
        /// </summary>
        void SaveMomentPins(string _description)
        {
            var owner = Owner as IProvideIDE;

            var newMoments = new KeyframeStore<MomentsEventKeyframe>();
            foreach (var pin in m_moments.ToList())
            {
                if (pin.Moment != null && (pin.Moment.Events?.Any() ?? false))
                    newMoments.Add(pin.Key, 0, pin.Moment);
                else//empty timeline moment is removed
                    RemoveMoment(pin);
            }

            var valuesChanged = false;
            var oldMoments = Sequence.moments.Keyframes;
            var updatedMoments = newMoments.Keyframes;
            if (oldMoments == null || oldMoments.Count != updatedMoments.Count)
                valuesChanged = true;
            else
                for (var i = 0; i < oldMoments.Count(); i++)
                {
                    var oldVal = oldMoments[i];
                    var updatedVal = updatedMoments[i];

                    var oldValue = oldVal.GetValue(0);
                    var updatedValue = updatedVal.GetValue(0);

                    if (oldVal.Key != updatedVal.Key
                        || oldValue.Events == null
                        || !oldValue.Events.SequenceEqual(updatedValue.Events))
                    {
                        valuesChanged = true;
                        break;
                    }
                }

            if (valuesChanged)
            {
                if (owner != null)
                    UndoManager.SetContext(owner);

                UndoManager.DoUndoableAction(
                    _description,
                    BoundObject,
                    () =>
                    {
                        // The flag is raised only around the assignment, mirroring m_ignoreEvent
                        // in SaveEventPins.
                        m_ignoreMoment = true;
                        Sequence.moments = newMoments;
                        m_ignoreMoment = false;
                    },
                    Owner);
            }
        }

        /// <summary>
        /// Finds the event pin at exactly this key, using float equality. When there is none, it
        /// adds a pin holding an empty event list and opens its editor. A key of 1.5 does not match
        /// a pin at 1.5000001, so a second pin is created.
        /// </summary>
        public void BeginEditEvent(float _key)
        {
            var evtPin = m_events?.FirstOrDefault(_mpin => _mpin.Key == _key);
            if (evtPin == null)
            {
                var keyData = new MessageEventKeyframe();
                keyData.Events = new List<string>();
                evtPin = AddEvent(_key, keyData);
            }

            evtPin?.BeginEdit();
        }

        /// <summary>
        /// Moment counterpart of BeginEditEvent. A new moment starts with an empty ResourceList
        /// rather than a List.
        /// </summary>
        public void BeginEditMoment(float _key)
        {
            var momPin = m_moments?.FirstOrDefault(_mpin => _mpin.Key == _key);
            if (momPin == null)
            {
                var keyData = new MomentsEventKeyframe();
                keyData.Events = new ResourceList<string>();
                momPin = AddMoment(_key, keyData);
            }

            momPin?.BeginEdit();
        }

        /// <summary>
        /// Stores the id of the started undo action; EndUndo closes it.
        /// </summary>
        void BeginUndo(string description)
        {
            m_undoaction = UndoManager.StartUndoableAction(description,
                BoundObject, null);
        }

        /// <summary>
        /// Guid.Empty means no action is open. Resetting to it afterwards turns a second EndUndo
        /// into a no-op.
        /// </summary>
        void EndUndo()
        {
            if (m_undoaction == Guid.Empty)
                return;

            UndoManager.EndUndoableAction(m_undoaction);
            m_undoaction = Guid.Empty;
        }

        #region ISnappableWidget
        /// <summary>
        /// Maps sequence tracks to dope-sheet models, reusing the model cached in m_modelMap for
        /// each track. A new model takes its colour, colour inheritance, locked state and hidden
        /// state from the track. A cached model whose parent changed is unlinked from its old
        /// parent's children and given the new parent. The returned list keeps the order of
        /// _children.
        /// </summary>
        public List<IDopeSheetModel> RecurseHierarchy(IDopeSheetModel _parent,
            IReadOnlyList<GMBaseTrack> _children)
        {
            GMSequence sequence = Sequence;

            List<IDopeSheetModel> models = new List<IDopeSheetModel>();
            for (int i = 0; i < _children.Count; ++i)
            {
                var track = _children[i];
                if (!m_modelMap.TryGetValue(track, out var trackModel))
                {
                    trackModel = new SequenceTrackModel(sequence, track, this);
                    trackModel.Parent = _parent;
                    trackModel.TrackColour = new Colour(track.trackColour);
                    trackModel.InheritTrackColour = track.inheritsTrackColour;
                    trackModel.IsLocked = track.adapter<GMTrackAdapter>().hasModifier<LockedModifier>();
                    trackModel.IsHidden = track.adapter<GMTrackAdapter>().hasModifier<InvisibleModifier>();

                    m_modelMap.Add(track, trackModel);
                }
                // Handle moved tracks
                else if (trackModel.Parent != _parent)
                {
                    if (trackModel.Parent != null)
                    {
                        // Children is copied, edited and set back while DontThrowChanged is true,
                        // so the old parent's setter runs without raising its changed
                        // notification.
                        var siblings = trackModel.Parent.Children;
                        siblings.Remove(trackModel);
                        var parent = trackModel.Parent as SequenceTrackModel;
                        parent.DontThrowChanged = true;
                        trackModel.Parent.Children = siblings;
                        parent.DontThrowChanged = false;
                    }
                    trackModel.Parent = _parent;
                }

                // A model bound to another object is rebound instead of recursed. Only an
                // already-bound model has its subtree rebuilt here. If the track's child list is
                // null or empty, the model's existing Children are left as they are.
                if (trackModel.BoundObject != track)
                    trackModel.BindModelObject(track);
                else
                {
                    var children = track.tracks;
                    if ((children != null) && (children.Count > 0))
                    {
                        // Changed notifications are suppressed while the rebuilt child list is
                        // assigned.
                        trackModel.DontThrowChanged = true;
                        trackModel.Children = RecurseHierarchy(trackModel, children);
                        trackModel.DontThrowChanged = false;
                    }
                }
                models.Add(trackModel);
            }

            return models;
        }

        /// <summary>
        /// A case-insensitive substring search over all track models, adding matches to _results in
        /// depth-first order, parent before children. A null or empty search string adds nothing.
        /// For example, "pos" matches tracks named "Position" and "sprite_POS".
        /// </summary>
        public void SearchTracks(string _searchStr, ref IList<IDopeSheetModel> _results)
        {
            if (string.IsNullOrEmpty(_searchStr))
                return;

            var searchStr = _searchStr.ToLower();
            SearchTracksRecursive(Items, searchStr, ref _results);
        }

        private void SearchTracksRecursive(IList<IDopeSheetModel> _tracks, string _searchStr, ref IList<IDopeSheetModel> _results)
        {
            foreach(var track in _tracks)
            {
                // Creation tracks never match, but their children are still searched.
                if (!track.IsCreationTrack && 
                    track.Resource.name.ToLower().Contains(_searchStr))
                    _results.Add(track);

                if (track.HasChildren)
                    SearchTracksRecursive(track.Children, _searchStr, ref _results);
            }
        }
        #endregion

        #region AnimCurveController
        /// <summary>
        /// Switches the mode by clicking the mode button, and only when the requested state
        /// differs, so the button and the mode stay in step. If no button exists, nothing happens.
        /// </summary>
        public void EnableAnimCurveMode(bool _bEnable)
        {
            if (_bEnable != m_animCurveModeEnabled)
                m_animCurveModeButton?.ClickButton(false);
        }


        /// <summary>
        /// After enabling, one track UI refresh is queued for the next grid layout pass, so it runs
        /// against the new column sizes.
        /// </summary>
        public void AnimCurveModeToggle()
        {
            AnimCurveModeUpdate(!m_animCurveModeEnabled);

            if (m_animCurveModeEnabled)
                m_grid.OnPostLayoutUpdate.DoOnce(
                    (layoutChanged, oldsize, newsize) => Tracks.RefeshUI());
        }

        /// <summary>
        /// Enabling detaches the track panel and hides key editors. It then pins column 0 to its
        /// current pixel width and inserts a curve-channel column 1 at the expanded DPI width, with
        /// column 2 taking the remaining space. A splitter, the curve containers and a header with
        /// a collapse button come next. Disabling first clears the current curve track, then tears
        /// those pieces down in reverse and reattaches the track panel.
        /// </summary>
        void AnimCurveModeUpdate(bool _bCurveMode)
        {
            if (_bCurveMode == m_animCurveModeEnabled)
                return;

            m_animCurveModeEnabled = _bCurveMode;

            if (m_animCurveModeEnabled)
            {
                Tracks.TrackPanel.RemoveFromParent();
                Hierarchy.HideKeyEditors(true);

                // Width is read before the insert, so the track column keeps its on-screen size. A
                // 300 px column stays 300 pixels whatever layout mode it had.
                float trackColumnSize = m_grid.RetrieveGridCell(0, 0).RelativeContentRect.w;

                m_grid.InsertColumn(1, new GridLayout(kCurveCellExpandedSizeDpiPx,
                    eGridLayoutMode.DpiPixels));
                var gridLayout = m_grid.GridColumnLayout;
                gridLayout[0] = new GridLayout(trackColumnSize, eGridLayoutMode.Pixels);
                gridLayout[2] = new GridLayout(1f, eGridLayoutMode.Proportional);
                m_grid.GridColumnLayout = gridLayout;

                var splitter = m_grid.AddSplitter(eGUIDirection.Horizontal, 0, 1, 3, 1);
                splitter.StyleName = "dope_sheet_vertical_splitter";
                splitter.SplitterFlags = eGridSplitterFlags.MoveBefore;

                AnimCurveChannelContainer = m_grid.RetrieveGridCell(1, 1);

                // The splitter's minimum size equals the collapsed width, the same threshold
                // UpdateCollapseButton tests against.
                m_grid.FindSplitter(0, 2).MinSplitterSize = GUIMeasurement.DpiPixels(kCurveCellMinSizeDpiPx);

                var trackHeaderContainer = m_grid.RetrieveGridCell(0, 1);
                var footer = m_grid.RetrieveGridCell(2, 1);
                footer.StyleName = "dopesheet_grid_bottom_header";
                AnimCurveFooterContainer = footer;

                // The first gadget of the created layout is used as the header, and its collapse
                // button is searched for recursively.
                var trackHeader = WindowInterface.CreateLayout("AnimCurveHeader")[0] as GUIBase;
                m_collapseButton = trackHeader.FindGadget<Image>("collapse_button", true);
                trackHeaderContainer.AddChildGadget(trackHeader);
                m_animCurveToolbar = trackHeader;
                m_collapseButton.OnMouseDown.DoEveryTime(CollapseButtonMouseDown);

                AnimCurveModeUpdateEditor();
            }
            else
            {
                // Clearing the track first closes the curve editor while its container cells still
                // exist.
                AnimCurve_SetCurrentTrack(null);

                ShowNoAnimCurvePanels(false);
                Hierarchy.HideKeyEditors(false);

                m_animCurveToolbar?.Destroy();
                m_animCurveToolbar = null;

                var trackview_splitter = m_grid.FindSplitter(0, 2);
                m_grid.RemoveSplitter(trackview_splitter);
                AnimCurveChannelVerticalSplitter = null;
                AnimCurveChannelContainer = null;

                // Once column 1 is removed, the former column 2 becomes index 1 and is made to
                // fill the remaining width.
                m_grid.RemoveColumn(1);
                var gridLayout = m_grid.GridColumnLayout;
                gridLayout[1] = new GridLayout(1f, eGridLayoutMode.Proportional);
                m_grid.GridColumnLayout = gridLayout;

                Tracks.TrackPanelContainer.AddChildGadget(Tracks.TrackPanel);
            }
        }

        /// <summary>
        /// Treats the curve column as collapsed when its truncated screen width is no more than the
        /// minimum DPI width converted to screen pixels plus one. For example, with a 20 DPI px
        /// minimum and a conversion of 1.5, any width up to 31 pixels counts as collapsed.
        /// </summary>
        void UpdateCollapseButton()
        {
            if (m_animCurveModeEnabled)
            {
                var slaveContainer = m_grid.RetrieveGridCell(1, 1);
                if (slaveContainer != null)
                {
                    var bCollapsed = (int)slaveContainer.AbsoluteContentRect.w <= kCurveCellMinSizeDpiPx * DPIPixelToScreenConversion + 1.0f;
                    SetCollapsedState(bCollapsed);
                }
            }
        }

        /// <summary>
        /// Swaps the collapse-button glyph only when the state changes. m_collapseButton exists
        /// only after anim curve mode has been enabled.
        /// </summary>
        public void SetCollapsedState(bool bCollapsed)
        {
            if(bCollapsed != m_bCollapsed)
            {
                m_collapseButton.FontIcon = bCollapsed ? kExpandIcon : kCollapseIcon;
                m_bCollapsed = bCollapsed;
            }
        }

        /// <summary>
        /// Only a left click in anim curve mode acts. It flips column 1 between the expanded width
        /// and the minimum width, with column 2 absorbing the rest, and marks the layout dirty.
        /// </summary>
        void CollapseButtonMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (!_buttons.HasFlag(eMouseButtons.Left))
                return;
            if (!m_animCurveModeEnabled)
                return;

            m_grid.DirtyLayout();
            if(m_bCollapsed)
            {
                var gridLayout = m_grid.GridColumnLayout;
                gridLayout[1] = new GridLayout(kCurveCellExpandedSizeDpiPx, eGridLayoutMode.Pixels); // expand
                gridLayout[2] = new GridLayout(1f, eGridLayoutMode.Proportional);
                m_grid.GridColumnLayout = gridLayout;

                SetCollapsedState(false);
            }
            else
            {
                var gridLayout = m_grid.GridColumnLayout;
                gridLayout[1] = new GridLayout(kCurveCellMinSizeDpiPx, eGridLayoutMode.DpiPixels); // collapsed
                gridLayout[2] = new GridLayout(1f, eGridLayoutMode.Proportional);
                m_grid.GridColumnLayout = gridLayout;

                SetCollapsedState(true);
            }
        }

        #endregion

        #region ISequenceAnimCurveHost
        /// <summary>
        /// Picks the working curve for newTrack. A null track gives no curve. A different track, or
        /// a forced call, takes the curve the adapter already holds along with its keyframe key and
        /// length. When there is none, it builds an in-memory curve from the track's keys spanning
        /// 0 to the sequence length. The same track without _bForceSet keeps the current curve. The
        /// "keyframes" watch then moves to the new track, and the editor opens or closes only when
        /// the curve reference changes.
        /// </summary>
        private void AnimCurve_SetCurrentTrack(GMParameterTrack newTrack, bool _bForceSet = false)
        {
            GMAnimCurve newWorkingCurve = m_animCurveModeWorkingCurve;
            if (newTrack == null)
                newWorkingCurve = null;
            else if (ReferenceEquals(newTrack, m_animCurveModeCurrentTrack) == false || _bForceSet)
            {
                // Create a working copy of the track's curve (or create a blank one)
                var newTrackAdapter = newTrack.adapter<GMParameterTrackAdapter>();
                if (newTrackAdapter.hasAnimCurve())
                {
                    var animCurveKeyframe = newTrackAdapter.getAnimCurveKeyframe();
                    var animCurveResource = newTrackAdapter.getAnimCurve();

                    m_animCurveModeCurveKey = animCurveKeyframe.Key;
                    m_animCurveModeCurveKeyLength = animCurveKeyframe.Length;
                    newWorkingCurve = animCurveResource;
                }
                else
                {
                    // Do not push the curve to the Project or embed here; in practice, it seems like people
                    // are worried/nervous if we do unusual stuff to their assets in response to innocuous events

                    // Just store one in memory instead
                    newWorkingCurve = newTrackAdapter.createAnimCurveFromKeys(0.0f, Sequence.length);
                    m_animCurveModeCurveKey = 0.0f;
                    m_animCurveModeCurveKeyLength = Sequence.length;
                }
            }

            if (ReferenceEquals(m_animCurveModeCurrentTrack, newTrack) == false)
            {
                if (m_animCurveModeCurrentTrack != null)
                    m_animCurveModeCurrentTrack.StopWatchingForChange(AnimCurveTrackChanged, "keyframes");
                m_animCurveModeCurrentTrack = newTrack;
                if (m_animCurveModeCurrentTrack != null)
                    m_animCurveModeCurrentTrack.StartWatchingForChange(AnimCurveTrackChanged, "keyframes");
            }

            if (ReferenceEquals(newWorkingCurve, m_animCurveModeWorkingCurve) == false)
            {
                m_animCurveModeWorkingCurve = newWorkingCurve;
                if (m_animCurveModeWorkingCurve != null)
                    AnimCurveModeOpenEditor(m_animCurveModeWorkingCurve);
                else
                    AnimCurveModeCloseEditor();
            }
        }

        /// <summary>
        /// m_bIgnoreAnimCurveChange stops re-entry while the forced reselect below triggers further
        /// changes. When the track's stored curve no longer matches the working curve, for example
        /// after an in-memory curve is replaced by a real one, the track is forcibly reselected to
        /// load it. The overlay is refreshed either way.
        /// </summary>
        private void AnimCurveTrackChanged(object _sender, string _property)
        {
            if (m_bIgnoreAnimCurveChange)
                return;
            m_bIgnoreAnimCurveChange = true;

            var track = _sender as GMParameterTrack;
            var trackAdapter = track?.adapter<GMParameterTrackAdapter>();
            if (trackAdapter != null)
            {
                var animCurveResource = trackAdapter.getAnimCurve();
                if (animCurveResource != m_animCurveModeWorkingCurve && animCurveResource != null)
                    AnimCurve_SetCurrentTrack(m_animCurveModeCurrentTrack, true);
                UpdateAnimCurveOverlay();
            }

            m_bIgnoreAnimCurveChange = false;
        }

        #endregion

        #region ISeqAnimCurveTimelineContainer
        /// <summary>
        /// A track becomes current only when the hierarchy selection holds exactly one parameter
        /// track. Selecting none or two gives null, which closes the editor. The placeholder panel
        /// shows when the mode is on but no working curve exists.
        /// </summary>
        private void AnimCurveModeUpdateEditor()
        {
            GMParameterTrack animTrackResource = null;
            if (m_animCurveModeEnabled)
            {
                var selection = Hierarchy.SelectedNodes;
                if (selection != null)
                {
                    var tracks = selection.Select(_node => _node.Tag as IDopeSheetModel)
                        .Where(_model => _model != null)
                        .Select(_model => _model.Resource as GMParameterTrack)
                        .Where(_ptrack => _ptrack != null)
                        .ToList();
                    if (tracks.Count() == 1)
                        animTrackResource = tracks.First();
                }
            }

            AnimCurve_SetCurrentTrack(animTrackResource);
            ShowNoAnimCurvePanels(m_animCurveModeEnabled && m_animCurveModeWorkingCurve == null);
        }

        /// <summary>
        /// Chooses an overlay in priority order: locked track, track without a curve, then a
        /// non-embedded curve with fewer channels than the track needs. For example, a track
        /// needing 4 channels with a 3-channel curve gets the invalid panel. With no current track,
        /// no overlay is shown. Any overlay puts the editor into read-only mode.
        /// </summary>
        private void UpdateAnimCurveOverlay()
        {
            string disabledLayout = null;
            var track = m_animCurveModeCurrentTrack?.adapter<GMParameterTrackAdapter>();
            if (track != null)
            {
                if (track.hasModifier<LockedModifier>())
                    disabledLayout = "AnimCurve_LockedTrackPanel";
                else if (track.hasAnimCurve() == false)
                    disabledLayout = "AnimCurve_KeyTrackPanel";
                else if (m_animCurveModeWorkingCurve != null && m_animCurveModeWorkingCurve.IsEmbedded == false)
                {
                    int trackChannels = track.getAnimCurveChannelCount();
                    if (m_animCurveModeWorkingCurve.channels.Count < trackChannels)
                        disabledLayout = "AnimCurve_InvalidTrackPanel";
                }
            }

            ShowAnimCurveDisabledPanel(disabledLayout);

            // We don't actually know if disabledLayout was a showstopper, or if its just a warning
            m_animCurveModeEditor.SetReadOnlyMode(disabledLayout != null);

            // Refresh the state of the anim curve buttons from selection etc
            AnimCurve_UpdateButtons();
        }

        /// <summary>
        /// The panel is rebuilt only when the layout name changes, so repeated calls with the same
        /// name keep the existing gadget. A null name removes the panel, turns blur off and clears
        /// the stored name, so the next non-null call builds a fresh panel.
        /// </summary>
        private void ShowAnimCurveDisabledPanel(string _layoutName)
        {
            if (_layoutName != null)
            {
                if (m_animCurveDisabledLayout != _layoutName)
                {
                    m_animCurveDisabledPanel?.Destroy();

                    m_animCurveDisabledLayout = _layoutName;
                    var disabledLayout = WindowInterface.CreateLayout(m_animCurveDisabledLayout)[0] as GUIBase;
                    m_animCurveDisabledPanel = disabledLayout;
                    m_grid.AddChildGadget(disabledLayout, 1, 2, 1, 1);

                    if (_layoutName == "AnimCurve_InvalidTrackPanel")
                    {
                        // The click handler reads the current track at click time, so it adds the
                        // missing default channels to whichever track is current then.
                        var fixbutton = disabledLayout.FindGadget<Button>("button_add_channels", true);
                        fixbutton?.OnButtonClick.DoEveryTime(() => 
                        {
                            // Add missing tracks
                            var track = m_animCurveModeCurrentTrack?.adapter<GMParameterTrackAdapter>();
                            var animCurveResource = track?.getAnimCurve();
                            if(animCurveResource != null)
                                track?.createDefaultAnimCurveChannelsForTrack(animCurveResource, animCurveResource.function, true, true);
                        });
                    }
                }

                EnableTrackPanelBlur(true);
            }
            else
            {
                EnableTrackPanelBlur(false);
                m_animCurveDisabledPanel?.Destroy();
                m_animCurveDisabledPanel = null;
                m_animCurveDisabledLayout = null;
            }
        }

        /// <summary>
        /// Does nothing when blur is already in the requested state. The shader is looked up once
        /// and cached. Without it, m_bBlurFallback is set and the tracks container is not switched
        /// to a render target, yet PostRenderBlurred is still hooked. Disabling restores the
        /// container's colours, unhooks the handler and disposes any blur target.
        /// </summary>
        private void EnableTrackPanelBlur(bool _bEnable)
        {
            if (_bEnable == m_bBlurEnabled)
                return;

            if (_bEnable)
            {
                if (m_blurShader == null)
                    m_blurShader = ShaderManager.Get("blur");

                if (m_blurShader != null)
                {
                    m_bBlurFallback = false;
                    TracksContainer.UseRenderTarget = true;
                    TracksContainer.RenderTargetColour = Colour.NOALPHA_Black;
                    TracksContainer.ContentColour = Tracks.PanelBGColour;
                }
                else
                    m_bBlurFallback = true;

                TracksContainer.OnPostRender.DoEveryTime(PostRenderBlurred);
                m_bBlurEnabled = true;
            }
            else
            {
                TracksContainer.UseRenderTarget = false;
                TracksContainer.RenderTargetColour = Colour.White;
                TracksContainer.ContentColour = Colour.NOALPHA_Black;
                TracksContainer.OnPostRender.Remove(PostRenderBlurred);

                m_blurTarget?.Dispose();
                m_blurTarget = null;

                m_bBlurEnabled = false;
            }
        }
        #endregion
    }
}
