/*
 * Keeps a dope sheet widget in step with a bound sequence model and runs the key-editing commands:
 * delete, cut, copy, paste and add. BindModelObject enables the widget and refreshes it. After
 * that, OnBoundObjectChanged sends each model property change to one Update method. Guard flags
 * such as m_ignoreHead, m_ignoreRange, m_ignoreEvent, m_ignoreMoment and IgnoreChange stop an edit
 * made on one side from echoing back from the other side. The key edit methods raise the before
 * and after modify events around their model writes, and most of them rebuild the rows with
 * UpdateTracks at the end. Copy fills m_keyClipboard, and both paste paths read from it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
    {
        /// <summary>
        /// Pulls the unit mode from the sequence and pushes it to the track area. It then sets up
        /// the head and length text boxes, the menu check marks and the tooltips for that mode.
        /// Stored positions are converted for display by dividing by TimeUnitsMultiplier. For
        /// example, a head key of 120 with a multiplier of 60 shows as 2.
        /// </summary>
        private void UpdateTimeUnits()
        {
            // Saves the current guard flags and then sets them, so that writing text-box values
            // here cannot start a head or end update. The saved values are restored at the end
            // instead of being cleared, which keeps an outer caller's guard in effect.
            bool head = this.m_ignoreHead;
            bool end = this.m_ignoreEnd;

            this.m_ignoreHead = true;
            this.m_ignoreEnd = true;

            this.TimeUnits = this.Sequence.timeUnits;
            this.Tracks.TimeUnits = this.TimeUnits;
            this.Tracks.TimelineFPSMultiplier = this.TimeUnitsMultiplier;

            // If the mode matches neither case, this stays empty, and the tooltips get an empty
            // unit name.
            var units = "";

            // update text controls
            switch (this.m_timeUnits)
            {
                // Time mode: both text boxes take timestamp input, and only the Time menu entry is
                // checked.
                case eSequenceTimeUnits.Time:
                    if (this.m_textSequenceHead != null)
                    {
                        this.m_textSequenceHead.InputType = eNumericInputType.Timestamp;
                    }

                    if (this.m_textSequenceLength != null)
                    {
                        this.m_textSequenceLength.InputType = eNumericInputType.Timestamp;
                    }

                    if (this.m_menuTimeUnitsTimeEntry != null)
                    {
                        this.m_menuTimeUnitsTimeEntry.Checked = true;
                    }

                    if (this.m_menuTimeUnitsFramesEntry != null)
                    {
                        this.m_menuTimeUnitsFramesEntry.Checked = false;
                    }

                    units = Language.GetString("SequenceDopeSheet_Timeline_Time_Units");
                    break;

                // Frames mode: both text boxes take whole numbers, and only the Frames menu entry
                // is checked.
                case eSequenceTimeUnits.Frames:
                    if (this.m_textSequenceHead != null)
                    {
                        this.m_textSequenceHead.InputType = eNumericInputType.Integer;
                    }

                    if (this.m_textSequenceLength != null)
                    {
                        this.m_textSequenceLength.InputType = eNumericInputType.Integer;
                    }

                    if (this.m_menuTimeUnitsTimeEntry != null)
                    {
                        this.m_menuTimeUnitsTimeEntry.Checked = false;
                    }

                    if (this.m_menuTimeUnitsFramesEntry != null)
                    {
                        this.m_menuTimeUnitsFramesEntry.Checked = true;
                    }

                    units = Language.GetString("SequenceDopeSheet_Timeline_Frames_Units");
                    break;
            }

            if (this.m_textSequenceHead != null)
            {
                // Uses a plain Replace of the {0} marker rather than string formatting, so any
                // other braces in the translated text are left as they are.
                this.m_textSequenceHead.ToolTipCaption = Language.GetString("SequenceDopeSheet_Timeline_Tooltip_HeadPos").Replace("{0}", units);
            }
            if (this.m_textSequenceLength != null)
            {
                this.m_textSequenceLength.ToolTipCaption = Language.GetString("SequenceDopeSheet_Timeline_Tooltip_Duration").Replace("{0}", units);
            }

            // The head box is capped at the sequence length in the same display units, so the
            // typed head position cannot pass the end.
            if (this.m_textSequenceHead != null && this.HeadPin != null)
            {
                this.m_textSequenceHead.Value = this.HeadPin.Key / this.TimeUnitsMultiplier;
                this.m_textSequenceHead.MaxValue = this.Sequence.length / this.TimeUnitsMultiplier;
            }

            if (this.m_textSequenceLength != null && this.Sequence != null)
            {
                this.m_textSequenceLength.Value = this.Sequence.length / this.TimeUnitsMultiplier;
            }

            this.m_ignoreHead = head;
            this.m_ignoreEnd = end;
        }

        /// <summary>
        /// After the base unbind, the rows are cleared and the widget is disabled. Both steps are
        /// skipped if the widget is already destroyed.
        /// </summary>
        public override void UnbindModelObject()
        {
            base.UnbindModelObject();

            if (!this.Destroyed)
            {
                this.Items = null;
                this.Disable(true);
            }
        }

        /// <summary>
        /// Any object that is not a GMSequence, including null, is treated as an unbind. A sequence
        /// is bound, the widget is enabled, and Refresh repopulates it.
        /// </summary>
        public override void BindModelObject(IChangeable _object)
        {
            var sequence = _object as GMSequence;
            if (sequence == null)
            {
                this.UnbindModelObject();
                return;
            }

            base.BindModelObject(sequence);

            this.Disable(false);

            this.Refresh();
        }

        protected override void OnBoundObjectChanged(object _sender, string _propertyName)
        {
            // The key edit methods in this class set IgnoreChange while they write to the model,
            // so their own changes do not rebuild the widget partway through an edit. They call
            // UpdateTracks themselves afterwards.
            if (this.IgnoreChange) return;

            // skip updating sequences for blacklisted property changes
            if (this.Sequence.adapter<GMSequenceAdapter>().blacklistProperties.Contains(_propertyName))
            {
                return;
            }

            // During undo or redo many properties can change at once. The first change schedules a
            // single Refresh for the next process tick, and m_accumulatingChanges drops later
            // changes until that Refresh runs. In this mode the base handler and the switch below
            // are skipped.
            if (UndoManager.IsExecutingUndoRedo)
            {
                if (m_accumulatingChanges) return;
                m_accumulatingChanges = true;
                WindowManager.OnProcess.DoOnce((delta) =>
                {
                    m_accumulatingChanges = false;
                    Refresh();
                });
                return;
            }

            base.OnBoundObjectChanged(_sender, _propertyName);

            // Length, playback speed and time units all update both the length and the unit
            // display, because every displayed value is divided by the unit multiplier. Property
            // names not listed here only reach the base handler.
            switch (_propertyName)
            {
                case nameof(GMSequence.length):
                case nameof(GMSequence.playbackSpeed):
                case nameof(GMSequence.timeUnits):
                    this.UpdateLength(Sequence);
                    this.UpdateTimeUnits();
                    break;
                case nameof(GMSequence.tracks):
                    this.UpdateTracks(Sequence);
                    break;
                case nameof(GMSequence.events):
                    this.UpdateEvents(Sequence);
                    break;
                case nameof(GMSequence.moments):
                    this.UpdateMoments(Sequence);
                    break;
                case nameof(GMSequence.headPosition):
                    this.UpdateHead(Sequence);
                    break;
                case nameof(GMSequence.visibleRange):
                    this.UpdateVisibleRange(Sequence);
                    break;
                case nameof(GMSequence.name):
                    this.UpdateName(Sequence);
                    break;
            }
        }

        /// <summary>
        /// Copies the model head position onto the pin, clamping negative values to 0, and scrolls
        /// it into view. For example, a headPosition of -5 gives a pin key of 0. The flag makes
        /// Head_Changed ignore this pin write, so the model keeps -5.
        /// </summary>
        private void UpdateHead(GMSequence sequence)
        {
            if (this.m_ignoreHead) return;

            this.m_ignoreHead = true;
            this.HeadPin.Key = Math.Max(0, sequence.headPosition);
            this.Tracks.ScrollKeyIntoView(this.HeadPin.Key, this.HeadPin.KeyWidth, sequence.length);

            if (this.m_textSequenceHead != null)
            {
                this.m_textSequenceHead.Value = this.HeadPin.Key / this.TimeUnitsMultiplier;
            }

            this.RequireRender = true;

            this.m_ignoreHead = false;
        }

        /// <summary>
        /// A null visibleRange leaves the current range in place. Otherwise a new point is built
        /// from its x and y, with the range flag held during the assignment.
        /// </summary>
        private void UpdateVisibleRange(GMSequence sequence)
        {
            if (this.m_ignoreRange || sequence.visibleRange == null)
            {
                return;
            }

            this.m_ignoreRange = true;
            this.VisibleRange = new point(sequence.visibleRange.x, sequence.visibleRange.y);
            this.m_ignoreRange = false;
            this.RequireRender = true;
        }
        /// <summary>
        /// Sends playback speed to the track area and sets Length. The length box shows Length
        /// divided by the unit multiplier. The fps box shows the raw playback speed with no
        /// conversion.
        /// </summary>
        private void UpdateLength(GMSequence sequence)
        {
            if (this.Tracks != null)
            {
                this.Tracks.PlaybackSpeed = sequence.playbackSpeed;
            }

            this.Length = sequence.length;
            this.RequireRender = true;

            if (this.m_textSequenceLength != null)
            {
                this.m_textSequenceLength.Value = this.Length / this.TimeUnitsMultiplier;
            }

            if (this.m_textSequenceFps != null)
            {
                this.m_textSequenceFps.Value = sequence.playbackSpeed;
            }
        }

        /// <summary>
        /// Rebuilds the top-level rows from the sequence's tracks, starting RecurseHierarchy with a
        /// null parent. It then switches the widget between its empty state and its normal state.
        /// Null tracks give an empty list, not null Items.
        /// </summary>
        public void UpdateTracks(GMSequence sequence)
        {
            this.RequireRender = true;
            var tracks = sequence.tracks;

            if (tracks == null)
            {
                this.Items = new List<IDopeSheetModel>();
            }
            else
            {
                this.Items = this.RecurseHierarchy(null, tracks);
            }

            // A null track list and a track list with zero entries both count as empty.
            var empty = sequence.tracks == null || sequence.tracks.Count == 0;

            foreach (var gui in this.m_emptyPanels)
            {
                // The empty-state panels are drawn and take mouse input only when there are no
                // tracks.
                gui.AllowRender = gui.HandleMouseEvents = empty;
            }

            if (this.m_emptyBtnDopeSheet != null)
            {
                // The empty-state buttons are disabled as soon as any track exists. The hierarchy
                // and the track panel header are the opposite: they are active only when tracks
                // exist.
                this.m_emptyBtnDopeSheet.RequestDisabled = false == empty;
                this.m_emptyBtnTrackPanel.RequestDisabled = false == empty;
            }

            this.Hierarchy.AllowRender = false == empty;
            this.Hierarchy.HandleMouseEvents = false == empty;
            this.m_trackPanelHeader.SetEnabled(false == empty);

            // set button states
            UpdateTrackPanelButtons();

            this.Tracks.IsLayoutEmpty = empty;

            // reset head if empty
            if (empty)
            {
                // With no tracks, the head returns to 0 and anim curve mode is turned off, and its
                // button is deactivated below.
                this.HeadPin.Key = 0;
            }

            if (empty)
            {
                this.EnableAnimCurveMode(false);
            }

            if (this.m_animCurveModeButton != null)
            {
                this.m_animCurveModeButton.Deactivated = empty;
            }

            // Raised last, after every visibility and enable state above has been updated, and
            // passes the new row list.
            this.OnTracksUpdated.Throw(this.Items);
        }

        /// <summary>
        /// Fully rebuilds the event markers. It removes every existing one, then adds one marker
        /// per keyframe in the sequence's events, using the key position and the value of channel
        /// 0.
        /// </summary>
        private void UpdateEvents(GMSequence _seq)
        {
            if (this.m_ignoreEvent) return;

            this.RequireRender = true;

            if (m_events != null)
            {
                // Always removes index 0 until the list is empty. The loop ends only because
                // RemoveEvent takes the entry out of m_events.
                while (m_events.Count > 0)
                {
                    this.RemoveEvent(m_events[0]);
                }
            }

            var events = _seq.events;
            if (events != null && events.Keyframes != null)
            {
                foreach (var keyframe in events.Keyframes)
                {
                    this.AddEvent(keyframe.Key, keyframe.GetValue(0));
                }
            }
        }

        /// <summary>
        /// Rebuilds the moment markers in the same way as UpdateEvents. The remove loop likewise
        /// depends on RemoveMoment shrinking m_moments.
        /// </summary>
        private void UpdateMoments(GMSequence _seq)
        {
            if (this.m_ignoreMoment) return;

            this.RequireRender = true;

            if (m_moments != null)
            {
                while (m_moments.Count > 0)
                {
                    this.RemoveMoment(m_moments[0]);
                }
            }

            var moments = _seq.moments;
            if (moments != null && moments.Keyframes != null)
            {
                foreach (var keyframe in moments.Keyframes)
                {
                    this.AddMoment(keyframe.Key, keyframe.GetValue(0));
                }
            }
        }

        /// <summary>
        /// Handles changes to the pin's Key (for example, when the pin is dragged). It writes the
        /// new head position to the model and the text box. The flag makes UpdateHead ignore the
        /// resulting headPosition change, so the value does not bounce back onto the pin. Other pin
        /// properties are ignored.
        /// </summary>
        protected void Head_Changed(object _sender, PropertyChangedEventArgs _e)
        {
            if (this.m_ignoreHead) return;

            if (_e.PropertyName == nameof(DopeSheetPin.Key))
            {
                this.m_ignoreHead = true;

                var src = (DopeSheetPin)_sender;

                this.Sequence.headPosition = src.Key;
                if (this.m_textSequenceHead != null)
                {
                    this.m_textSequenceHead.Value = src.Key / this.TimeUnitsMultiplier;
                }

                ((SequenceDopeSheetHierarchy)(object)this.Hierarchy).ResetTrackDeltas();

                this.m_ignoreHead = false;
            }
        }

        /// <summary>
        /// Removes one key and returns the adapter's result. A null key returns false. IgnoreChange
        /// is saved and set around the removal, then restored before the single UpdateTracks
        /// rebuild. Unlike DeleteSelectedKeys, no undo action is opened here.
        /// </summary>
        public bool DeleteKey(SequenceDopeSheetKey _key)
        {
            if (_key == null)
            {
                return false;
            }

            var keyChange = this.IgnoreChange;
            this.IgnoreChange = true;

            this.OnBeforeModifySequence.Throw();

            var result = _key.Track.adapter<GMTrackAdapter>().removeKeyframe(_key.Key);

            this.IgnoreChange = keyChange;

            this.UpdateTracks(this.Sequence);
            this.OnAfterModifySequence.Throw();

            return result;
        }

        /// <summary>
        /// Deletes every selected sequence key as one undoable action. The filtered selection is
        /// copied into a list first, so clearing the selection later does not affect the list being
        /// deleted.
        /// </summary>
        public void DeleteSelectedKeys()
        {
            if (this.SelectedKeys == null)
            {
                return;
            }

            var keys = this.SelectedKeys.OfType<SequenceDopeSheetKey>().ToList();

            if (keys.Count == 0)
            {
                return;
            }

            var keyChange = this.IgnoreChange;
            this.IgnoreChange = true;

            this.OnBeforeModifySequence.Throw();

            // The undo action records the owning track of each key. If several keys share a track,
            // that track appears more than once.
            UndoManager.DoUndoableAction("Delete keys", keys.Select(_k => _k.Track).ToList(), () =>
            {
                foreach (var key in keys)
                {
                    key.Track.adapter<GMTrackAdapter>().removeKeyframe(key.Key);
                }
            });

            // Clears the selection right after the removal, so no selection entry still refers to
            // a deleted key when UpdateTracks rebuilds the rows.
            this.Tracks.DeselectAll();

            this.IgnoreChange = keyChange;

            this.UpdateTracks(this.Sequence);
            this.OnAfterModifySequence.Throw();
        }

        /// <summary>
        /// Copying comes first so the clipboard holds the keys before they are removed.
        /// </summary>
        public void CutSelectedKeys()
        {
            CopySelectedKeys();
            DeleteSelectedKeys();
        }

        /// <summary>
        /// An empty selection leaves the previous clipboard contents untouched. Otherwise the
        /// clipboard is cleared, each key is added with its track, and ProcessCopiedKeys runs once
        /// after all keys are in.
        /// </summary>
        public void CopySelectedKeys()
        {
            if (this.SelectedKeys.Count == 0)
            {
                return;
            }

            this.m_keyClipboard.Clear();

            foreach (SequenceDopeSheetKey key in this.SelectedKeys)
            {
                if (key != null)
                {
                    this.m_keyClipboard.AddKey(key.Track, key.Keyframe);
                }
            }

            this.m_keyClipboard.ProcessCopiedKeys();
        }

        /// <summary>
        /// Chooses the paste targets. These are the selected hierarchy nodes whose Tag is a dope
        /// sheet model. If there are none, it falls back to the tracks the clipboard entries came
        /// from, looked up by TrackId in m_modelMap. Entries whose track is no longer in the map
        /// are skipped. The result can be empty but is never null.
        /// </summary>
        public IList<IDopeSheetModel> GetTargetTracksForKeyPasting()
        {
            List<IDopeSheetModel> tracks = null;
            IList<TreeViewNode> selectedNodes = this.Hierarchy.SelectedNodes;

            if (selectedNodes != null)
            {
                tracks = selectedNodes.Select(_node => _node.Tag as IDopeSheetModel)
                    .Where(_model => _model != null)
                    .ToList();
            }

            if (tracks == null || tracks.Count == 0)
            {
                tracks = new List<IDopeSheetModel>();

                foreach (SequenceKeyClipboard.ClipboardTrack track in this.m_keyClipboard.Entries)
                {
                    SequenceTrackModel trackMatch;
                    this.m_modelMap.TryGetValue(track.TrackId, out trackMatch);

                    if (trackMatch != null)
                    {
                        tracks.Add(trackMatch);
                    }
                }
            }

            return tracks;
        }

        /// <summary>
        /// Runs the paste as one undoable action over the target tracks' resources. Warnings are
        /// suppressed only when SelectedTracks exists and is empty. If SelectedTracks is null, the
        /// comparison is false and warnings are still shown.
        /// </summary>
        public void PasteKeys(float _targetPosition)
        {
            IList<IDopeSheetModel> targetTracks = this.GetTargetTracksForKeyPasting();

            UndoManager.DoUndoableAction("Paste keys", targetTracks.Select(i => i.Resource).ToList(), () =>
            {
                this.PasteKeys(_targetPosition, targetTracks, this.SelectedTracks?.Count == 0);
            });
        }

        /// <summary>
        /// Pastes every clipboard entry into every target track, offset by _targetPosition. A
        /// target that supports the entry's keyframe type takes the keys directly. Otherwise, a
        /// target that allows parameters takes them on a child parameter track matched by name. Any
        /// rejected entry or key sets pasteError, and one warning covers the whole paste.
        /// </summary>
        public void PasteKeys(float _targetPosition, IList<IDopeSheetModel> _targetTracks, bool _suppressWarning)
        {
            if (this.m_keyClipboard == null || this.m_keyClipboard.IsEmpty())
            {
                return;
            }

            if (_targetTracks == null || _targetTracks.Count == 0)
            {
                return;
            }

            var pasteError = false;

            foreach (IDopeSheetModel targetTrack in _targetTracks)
            {
                if (targetTrack == null || targetTrack.Resource == null)
                {
                    continue;
                }

                var targetGMTrack = targetTrack.Resource;
                if (targetGMTrack == null)
                {
                    continue;
                }

                // When the target has a default resource, asset keys that point at a different
                // asset are rejected below.
                var targetAdapter = targetGMTrack.adapter<GMTrackAdapter>();
                var targetExtension = SequenceExtensionManager.GetExtensionForTrackType(targetGMTrack.GetType());
                var targetAsset = targetAdapter.getDefaultResource();

                foreach (SequenceKeyClipboard.ClipboardTrack track in this.m_keyClipboard.Entries)
                {
                    if (track.Keyframes.Count == 0)
                    {
                        continue;
                    }

                    //Do we support the keyframe within our track?
                    if (targetAdapter.supportsKeyframe(track.KeyframeType))
                    {
                        //yes, so check it's a valid track
                        if (track.TrackType != targetGMTrack.builtinName)
                        {
                            //cant copy between two different track types
                            pasteError = true;
                            continue;
                        }

                        var pTarget = targetGMTrack.adapter<GMParameterTrackAdapter>();
                        // Plain keys are refused when the target parameter track already has an
                        // anim curve.
                        if (!track.HasAnimCurve && pTarget?.hasAnimCurve() == true)
                        {
                            //cant copy from a single track to an anim curve track
                            pasteError = true;
                            continue;
                        }

                        // An anim curve entry replaces all of the target's keys with its first
                        // keyframe. That keyframe is placed at its own Key, not offset by
                        // _targetPosition.
                        if (track.HasAnimCurve)
                        {
                            targetAdapter.removeAllKeyframes();
                            var firstTrack = track.Keyframes.First();
                            targetAdapter.setKeyframe(firstTrack.Key, firstTrack.GetChannelCollection(), firstTrack.Stretch, firstTrack.Length, firstTrack.Disabled);
                        }
                        else
                        {
                            //track setup
                            bool firstKey = false;

                            List<float> stretchKeys = new List<float>();
                            foreach (IKeyframe keyframe in track.Keyframes)
                            {
                                bool bCanPaste = true;
                                //does this have a specific asset?
                                if (targetAsset != null)
                                {
                                    ResourceBase localAsset = null;
                                    if (keyframe.First() is AssetKeyframe akf)
                                    {
                                        localAsset = akf.Id;
                                    }

                                    if (localAsset != null && localAsset != targetAsset)
                                    {
                                        bCanPaste = false;
                                    }
                                }

                                if (bCanPaste)
                                {
                                    if (!firstKey)
                                    {
                                        targetAdapter.clipKeysInRange(_targetPosition + track.BoundsMin, _targetPosition + track.BoundsMax);
                                        firstKey = true;
                                    }

                                    // Keys are first set with stretch off. Their positions are
                                    // recorded so that stretch can be re-checked once all keys are
                                    // in place.
                                    if (keyframe.Stretch)
                                    {
                                        stretchKeys.Add(_targetPosition + keyframe.Key);
                                    }
                                    targetAdapter.setKeyframe(_targetPosition + keyframe.Key, keyframe.GetChannelCollection(), false, keyframe.Length, keyframe.Disabled);
                                }
                                else
                                {
                                    pasteError = true;
                                }
                            }
                            // Turns stretch back on only for keys whose stretched length, measured
                            // against the sequence length, does not exceed the key's Length. The
                            // lookup uses == on the same sum passed to setKeyframe. The edited
                            // store is then written back to the track.
                            if (stretchKeys.Count > 0)
                            {
                                float length = Sequence.length;
                                // re-apply stretch to the pasted keys where it still fits
                                var keyframeStore = targetAdapter.getKeyframeStore();
                                var keyframes = keyframeStore.GetKeyframes();
                                foreach (float key in stretchKeys)
                                {
                                    var vKeyFrame = keyframes.FirstOrDefault(_kf => _kf.Key == key);
                                    if (vKeyFrame != null)
                                    {
                                        if (keyframeStore.GetLengthOfStretched(vKeyFrame.Key, length) <= vKeyFrame.Length)
                                        {
                                            vKeyFrame.Stretch = true;
                                        }
                                    }
                                }
                                targetAdapter.setKeyframeStore(keyframeStore);
                            }
                        }

                    }
                    //it's not a default track type, but does it support parameters, can we add this?
                    else if (targetAdapter.allowParameters)
                    {
                        //Is the name in the copy an extension parameter?
                        var param = targetAdapter.getParameterByName(track.TrackName);
                        // If the target has no parameter with the entry's name, this looks for an
                        // extension parameter that matches both the track type and the name. It
                        // creates that parameter track with the parent's colour. If none matches,
                        // the entry is rejected.
                        if (param == null && SequenceExtensionManager.TryGetParameters(targetGMTrack, out var parameters))
                        {
                            //let's see if the name matches a parameter
                            foreach (var parameter in parameters)
                            {
                                if (parameter.BuiltInTrackType == track.TrackType && parameter.ParameterName == track.TrackName)
                                {
                                    //create it!
                                    param = SequenceExtensionManager.AddParameterTrack(targetGMTrack, parameter, false) as GMParameterTrack;
                                    param.trackColour = targetGMTrack.trackColour;
                                    break;
                                }
                            }
                        }

                        if (param == null)
                        {
                            pasteError = true;
                            continue;
                        }

                        var pGMParameter = param.adapter<GMParameterTrackAdapter>();
                        // A parameter track that already has keys refuses the entry when either
                        // side uses an anim curve. An empty parameter track accepts any entry.
                        if(pGMParameter != null && pGMParameter.getKeyframes().Count > 0)
                        {
                            if (track.HasAnimCurve || pGMParameter.hasAnimCurve())
                            {
                                pasteError = true;
                                continue;
                            }
                        }

                        var pGMTrack = param.adapter<GMTrackAdapter>();
                        // Clears the offset range, then pastes every key with its stretch flag
                        // kept as it was. Unlike the direct branch, there is no asset or stretch
                        // re-check here.
                        pGMTrack.clipKeysInRange(_targetPosition + track.BoundsMin, _targetPosition + track.BoundsMax);
                        //now we have our track, are we pasting the correct type (assigned above when success)
                        foreach (IKeyframe keyframe in track.Keyframes)
                        {
                            pGMTrack.setKeyframe(_targetPosition + keyframe.Key, keyframe.GetChannelCollection(), keyframe.Stretch, keyframe.Length, keyframe.Disabled);
                        }

                    }
                }
            }
            // Keys pasted before an error stay in place. The warning only reports that some
            // entries or keys were skipped.
            if (pasteError && !_suppressWarning)
            {
                MessageDialog.ShowWarning("ContextMenu_PasteKeys", "ContextMenu_PasteKeysWarning");
            }
        }

        public void ClearKeyClipboard()
        {
            if (this.m_keyClipboard != null)
            {
                this.m_keyClipboard.Clear();
            }
        }

        /// <summary>
        /// Collects the parameter tracks that should receive a new key. It draws first from the
        /// selected tracks, then from the owner tracks of the selected keys. Locked tracks and
        /// tracks with anim curves are skipped. The same track can appear more than once.
        /// </summary>
        public List<GMBaseTrack> GetTargetTracksForAddKey(float _headPos, bool _includeChildren = true)
        {
            var list = new List<GMBaseTrack>();

            if (this.SelectedTracks != null && this.SelectedTracks.Count != 0)
            {
                foreach (var dope in this.SelectedTracks)
                {
                    // collect selected tracks first
                    if (dope.IsLocked) continue;
                    if (dope.Resource?.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() == true) continue;

                    var track = dope.Resource;
                    if (!(track?.adapter<GMTrackAdapter>() is { } ta)) continue;

                    // A parameter track is added itself. A container track adds its direct
                    // children that are unlocked parameter tracks without an anim curve, and only
                    // when _includeChildren is true.
                    if (ta.isParameterTrack)
                    {
                        list.Add(track);
                    }

                    // Selecting a container adds its unlocked parameter children; as in the key
                    // loop below, children with anim curves are filtered out.
                    if (ta.allowChildren && _includeChildren)
                    {
                        foreach (var childTrack in track.tracks)
                        {
                            if (childTrack.adapter<GMTrackAdapter>().hasModifier<SolbeTec.Resources.LockedModifier>()) continue;
                            if (childTrack.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() == true) continue;
                            if (childTrack.adapter<GMTrackAdapter>().isParameterTrack)
                            {
                                list.Add(childTrack);
                            }
                        }
                    }
                }
            }

            // Locked keys and anim curve keys are ignored. Any other key contributes its owner
            // track under the same rules as a selected track.
            if (this.SelectedKeys != null && this.SelectedKeys.Count != 0)
            {
                foreach (var key in this.SelectedKeys)
                {
                    if (key.KeyLocked) continue;
                    if (key is AnimCurveDopeKey) continue;

                    // collect selected keys
                    var track = key.OwnerTrack.Resource;
                    if (track?.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() == true) continue;

                    if (!(track?.adapter<GMTrackAdapter>() is { } ta)) continue;

                    if (ta.isParameterTrack)
                    {
                        list.Add(track);
                    }

                    if (ta.allowChildren && _includeChildren)
                    {
                        foreach (var childTrack in track.tracks)
                        {
                            if (childTrack.adapter<GMTrackAdapter>().hasModifier<SolbeTec.Resources.LockedModifier>()) continue;
                            if (childTrack.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() == true) continue;
                            if (childTrack.adapter<GMTrackAdapter>().isParameterTrack)
                            {
                                list.Add(childTrack);
                            }
                        }
                    }
                }
            }

            return list;
        }


        /// <summary>
        /// Adds a key at _headPos on each target track. When no list is given, the targets come
        /// from the current selection. An empty target list does nothing.
        /// </summary>
        public void AddKey(float _headPos, List<GMBaseTrack> _targetTracks = null, bool _includeChildren = true)
        {
            if (_targetTracks == null)
            {
                _targetTracks = this.GetTargetTracksForAddKey(_headPos, _includeChildren);
            }

            if (_targetTracks.Count == 0)
            {
                return;
            }

            // expand all parameters
            List<GMBaseTrack> autoAdd = new List<GMBaseTrack>();
            // For each track that allows parameters, this creates any missing parameter marked
            // CreateOnInit, from the built-in and extension parameters, in order of translated
            // display name. The new tracks are appended, so they receive keys as well.
            foreach (var track in _targetTracks)
            {
                var ta = track.adapter<GMTrackAdapter>();

                if (ta.allowParameters)
                {
                    SequenceExtensionManager.TryGetParameters(track, out var parameters);

                    var list = SequenceExtensionManager.GetBuiltInParameters().ToList();
                    list.AddRange(parameters);

                    if (list.Count != 0)
                    {
                        foreach (var p in list.OrderBy(_p => Language.GetString(_p.DisplayName)))
                        {
                            if (p.CreateOnInit)
                            {
                                var existing = ta.getParameterByName(p.ParameterName);
                                if (existing == null)
                                {
                                    // force it to exist by making it here
                                    var newTrack = SequenceExtensionManager.AddParameterTrack(track, p);
                                    autoAdd.Add(newTrack);
                                }
                            }
                        }
                    }
                }
            }
            _targetTracks.AddRange(autoAdd);

            // The undo action is given the distinct tracks, but the loop below runs over
            // _targetTracks as built, with any duplicates.
            UndoManager.DoUndoableAction(
                "Add keys",
                _targetTracks.Distinct(),
                () =>
                {
                    // Clears the key selection so that only the keys added here end up selected.
                    this.Tracks.TrackPanel.DeselectAllKeys();
                    foreach (var track in _targetTracks)
                    {
                        var ta = track.adapter<GMTrackAdapter>();
                        var asset = ta.getDefaultResource();

                        var count = ta.getKeyChannelCount();
                        for (var a = 0; a < count; ++a)
                        {
                            // Asset-backed tracks get a key on channel 0 holding the asset, with
                            // its length set to the asset duration but at least 1. For example, a
                            // duration of 0 gives a length of 1.
                            if (asset != null)
                            {
                                var assetDuration = asset.adapter<IDEResourceAdapter>().getAssetDuration();
                                ta.setKeyframeAndUpdateCreationStatus(_headPos, 0, asset, false, Math.Max(1, assetDuration), false);
                            }
                            else
                            {
                                // With AutoRecord on, or on a creation track, the key takes the
                                // channel's current value. Otherwise it takes the value shown in
                                // the hierarchy's field editor for that channel.
                                if (this.AutoRecord || track.isCreationTrack)
                                {
                                    ta.addKeyframeWithCurrentValue(_headPos, a, 1, this.Length, false, false);
                                    ta.setKeyframeIsCreationKey(_headPos, false);
                                }
                                else
                                {
                                    var val = ((SequenceDopeSheetHierarchy)(object)this.Hierarchy).GetTrackChannelFieldEditorCurrentValue(track, a);
                                    ta.setKeyframeAndUpdateCreationStatus(_headPos, a, val, false, 1, false);
                                }
                            }
                        }

                        // A creation track becomes an ordinary track once it has received its key.
                        if (track.isCreationTrack)
                        {
                            ta.setKeyframeIsCreationKey(_headPos, false);
                            track.isCreationTrack = false;
                        }

                        // Without AutoRecord, the hierarchy's deltas for this track are reset
                        // after its key has been written.
                        if (!this.AutoRecord)
                        {
                            ((SequenceDopeSheetHierarchy)(object)(this.Hierarchy)).ResetTrackDeltas(track);
                        }

                        // Selects the key now sitting at the head position, if the track has one.
                        var keyframe = ta.getThisOrNullKeyframe(_headPos);
                        if (keyframe != null)
                        {
                            this.SelectKey(track, keyframe.id, false);
                        }
                    }
                });

            // Rebuilds the rows once, after the whole undoable action has finished.
            UpdateTracks(this.Sequence);
        }
    }
}
