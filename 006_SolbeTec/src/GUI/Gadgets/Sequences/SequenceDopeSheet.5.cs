/*
 * Provides the dope sheet's editing and navigation operations for the current sequence. These
 * cover splitting a key at the playhead onto a duplicated track, stretching selected keys, moving
 * the playhead between keys, events, moments and selection bounds, managing event and moment pins,
 * and pasting and deleting tracks. Edits run inside UndoManager.DoUndoableAction, with the
 * resources they touch passed as the undo context. SplitDuplicateKey and DeleteSelectedTracks also
 * set IgnoreChange for the duration and restore it afterwards. They raise OnBeforeModifySequence
 * and OnAfterModifySequence around the edit and rebuild the view with UpdateTracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Maps;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;

using SolbeTecCore.ArrayExtended;

namespace SolbeTec.GUI.Gadgets.Sequences;

public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
{
    /// <summary>
    /// For each target track, inserts a keyless copy at the original's index in its parent. The key
    /// under the playhead is cloned onto the copy, and the two tracks' keys are trimmed at the head
    /// position with opposite flags, so the key is divided between them.
    /// </summary>
    public void SplitDuplicateKey(float _headPos, List<GMBaseTrack> _targetTracks = null, bool _includeChildren = true)
    {
        // With no explicit list, the tracks are chosen from the head position and the child flag,
        // before any range check is made.
        if (_targetTracks == null)
        {
            _targetTracks = GetTargetTracksForSplitDuplicateKey(_headPos, _includeChildren);
        }

        if (_targetTracks.Count == 0)
        {
            return;
        }

        // A split exactly at 0, or at or past the sequence length, would leave one side empty, so
        // nothing is done.
        if (_headPos == 0 || _headPos >= Sequence.length)
        {
            return;
        }

        // Parents are included because inserting the copy changes their child lists; siblings
        // sharing a parent add that parent more than once.
        var undoContext = new List<ResourceBase>(_targetTracks);
        foreach (var targetTrack in _targetTracks)
        {
            undoContext.Add(targetTrack.parent);
        }

        // The previous IgnoreChange value is restored after the action, so nested callers that
        // already set it keep it set.
        var isIgnored = IgnoreChange;
        IgnoreChange = true;

        OnBeforeModifySequence.Throw();

        UndoManager.DoUndoableAction("Split and duplicate selected keys", undoContext,
            () =>
            {
                foreach (var targetTrack in _targetTracks)
                {
                    // The copy keeps the original's name, is post-deserialised against the current
                    // project, and then has every key removed so that only the split key ends up
                    // on it.
                    var copyTrack = targetTrack.adapter<GMTrackAdapter>().duplicate();
                    copyTrack.name = targetTrack.name;
                    copyTrack.PostDeserialise(ProjectManager.Current);
                    copyTrack.adapter<GMTrackAdapter>().removeAllKeyframes();

                    // Tracks nested under another track are inserted through that track; top-level
                    // tracks are inserted through the owning sequence. A track with neither is
                    // never attached.
                    if (targetTrack.parentTrack != null) // GMTrack parent
                    {
                        var parent = targetTrack.parentTrack.adapter<GMTrackAdapter>();
                        parent.insertTrack(copyTrack, parent.indexOf(targetTrack));
                    }
                    else if (targetTrack.parent is GMSequence sequence) // GMSequence parent
                    {
                        var parent = sequence.adapter<GMSequenceAdapter>();
                        parent.insertTrack(copyTrack, parent.indexOf(targetTrack));
                    }

                    // The clone gives the copy its own key object, carrying the same start,
                    // channels and length as the key covering the head.
                    var keyframe = targetTrack.adapter<GMTrackAdapter>().getThisOrNullKeyframe(_headPos).Clone();
                    copyTrack.adapter<GMTrackAdapter>().setKeyframe(keyframe.Key, keyframe.GetChannelCollection(), false, keyframe.Length, false);
                    copyTrack.adapter<GMTrackAdapter>().trimKeyframe(_headPos, true, Sequence.length);

                    targetTrack.adapter<GMTrackAdapter>().trimKeyframe(_headPos, false, Sequence.length);
                }
            }, null);

        IgnoreChange = isIgnored;
        UpdateTracks(Sequence);
        OnAfterModifySequence.Throw();
    }

    /// <summary>
    /// Stretching right only sets the Stretch flag. Stretching left moves the key's start back to
    /// where the previous key ends, or to 0 if there is none, and keeps the end fixed unless the
    /// key is already stretched.
    /// </summary>
    public void StretchSelectedKeys(bool _stretchRight)
    {
        if (SelectedKeys == null || SelectedKeys.Count == 0)
        {
            return;
        }

        UndoManager.DoUndoableAction("Stretch selected keys", GetSelectedKeyTracks(),
            () =>
            {
                // The selection is copied so it can be walked while keys are modified.
                var keys = SelectedKeys.ToList();
                foreach (var key in keys)
                {
                    // IsResizing is forced on while Key, Length and Stretch are changed, then put
                    // back to its earlier value.
                    var oldResizing = key.IsResizing;
                    key.IsResizing = true;
                    if (_stretchRight)
                    {
                        key.Stretch = true;
                    }
                    else
                    {
                        var prevKeyEnd = 0f;
                        // Searching from just before the key's own start keeps the key itself from
                        // being returned as the "this" match.
                        var prevKey = key.OwnerTrack.Resource?.adapter<GMTrackAdapter>().getThisOrPreviousKeyframe(key.Key - 0.0001f);
                        if (prevKey != null)
                        {
                            prevKeyEnd = prevKey.Key + prevKey.Length;
                        }

                        // Example: previous key at 10 with length 5 ends at 15; a key at 20 with
                        // length 4 becomes Key 15, Length 9, so it still ends at 24.
                        if (!key.Stretch)
                        {
                            key.Length += (key.Key - prevKeyEnd);
                        }
                        key.Key = prevKeyEnd;
                    }
                    key.IsResizing = oldResizing;
                }

                // Writes the changed keys back through each owning track model once.
                UpdateSelectedKeyTracks();
            }, null);
    }

    /// <summary>
    /// Tracks are taken from the selected tracks, else from the owners of selected keys, else from
    /// every track in the sequence, recursively. Every track is searched, and the key nearest the
    /// head in the given direction wins.
    /// </summary>
    public void NavigateToNextKeyframe(float _headPos, int _dir, bool _select)
    {
        List<GMBaseTrack> tracks = null;

        // Declared as null first so the lambda can call itself on nested child tracks.
        Action<IReadOnlyList<GMBaseTrack>> processChildren = null;
        processChildren = _children =>
        {
            foreach (var child in _children)
            {
                tracks.Add(child);
                if (child.tracks != null && child.tracks.Count > 0)
                {
                    processChildren(child.tracks);
                }
            }
        };

        if (SelectedTracks != null && SelectedTracks.Count > 0)
        {
            tracks = SelectedTracks.Select(i => i.Resource).ToList();
        }
        else
        if (SelectedKeys != null && SelectedKeys.Count > 0)
        {
            tracks = SelectedKeys.Select(i => i.OwnerTrack.Resource).Distinct().ToList();
        }
        else
        {
            tracks = new List<GMBaseTrack>();
            processChildren(Sequence.tracks);
        }

        if (tracks == null || tracks.Count == 0)
        {
            return;
        }

        // Sentinels mean no key has been found yet; if one survives the loop, the head does not
        // move.
        var newHead = _dir > 0 ? float.MaxValue : float.MinValue;
        GMBaseTrack targetTrack = null;
        Guid targetKeyId = Guid.Empty;

        foreach (var track in tracks)
        {
            // Going forward, the search starts at the end of the key covering the head, so that
            // key is skipped. With no covering key it starts one unit past the head; going
            // backward it starts one unit before.
            var compareHead = _headPos;
            if (_dir > 0)
            {
                var currentKey = track.adapter<GMTrackAdapter>().getThisOrNullKeyframe(_headPos);
                if (currentKey == null)
                {
                    // Example: head 10, track A has a key at 8 of length 5, so its search starts
                    // at 13. Track B has no key at 10, so its search starts at 11, and a key at 12
                    // there beats any key at 13 on track A.
                    compareHead = _headPos + 1;
                }
                else
                {
                    var currentKeyLength = currentKey.Length;
                    if (currentKey.Stretch)
                    {
                        // A stretched key's stored length is not its extent, so the length is
                        // worked out from the keyframe store up to the sequence end.
                        currentKeyLength = track.adapter<GMTrackAdapter>().getKeyframeStore().GetLengthOfStretched(currentKey.Key, Sequence.length);
                    }
                    compareHead = currentKey.Key + currentKeyLength;
                }
            }
            else
            {
                compareHead = _headPos - 1;
            }

            if (_dir > 0)
            {
                var nextKey = track.adapter<GMTrackAdapter>().getThisOrNextKeyframe(compareHead);
                if (nextKey != null && nextKey.Key >= compareHead && nextKey.Key < newHead)
                {
                    targetTrack = track;
                    newHead = nextKey.Key;
                    targetKeyId = nextKey.id;
                }
            }
            else
            {
                var nextKey = track.adapter<GMTrackAdapter>().getThisOrPreviousKeyframe(compareHead);
                if (nextKey != null && nextKey.Key <= compareHead && nextKey.Key > newHead)
                {
                    targetTrack = track;
                    newHead = nextKey.Key;
                    targetKeyId = nextKey.id;
                }
            }

            // Moving backward, every track searches from the same point, so a key lying exactly
            // there cannot be beaten by another track and the search ends early.
            if (_dir <= 0 && newHead == compareHead)
            {
                break;
            }
        }

        // Only a found key moves the head, and only then is targetTrack non-null for the model
        // lookup.
        if (newHead != float.MaxValue && newHead != float.MinValue)
        {
            Sequence.headPosition = newHead;

            // The owning track is expanded in the hierarchy so the key it lands on can be seen.
            if (m_modelMap.TryGetValue(targetTrack, out var model))
            {
                Hierarchy.ExpandTrack(model);
            }

            // With selection requested, every selected key is cleared and only the key that was
            // found gets selected.
            if (_select && targetTrack != null && targetKeyId != Guid.Empty)
            {
                Tracks.TrackPanel.DeselectAllKeys();
                SelectKey(targetTrack, targetKeyId);
            }
        }
    }

    /// <summary>
    /// Events and moments are both searched from one unit past or before the head, and the nearer
    /// of the two in the direction of travel is used. Example: forward from 10, an event at 14 and
    /// a moment at 12 give a head of 12. If neither is found, the head stays.
    /// </summary>
    public void NavigateToNextEvent(float _headPos, int _dir)
    {
        IKeyframe nextEv = null;
        IKeyframe nextMoment = null;

        if (_dir > 0)
        {
            nextEv = Sequence.events.GetThisOrNext(_headPos + 1);
            nextMoment = Sequence.moments.GetThisOrNext(_headPos + 1);
        }
        else
        {
            nextEv = Sequence.events.GetThisOrPrevious(_headPos - 1);
            nextMoment = Sequence.moments.GetThisOrPrevious(_headPos - 1);
        }

        if (nextEv != null && nextMoment != null)
        {
            if (_dir > 0)
            {
                Sequence.headPosition = Math.Min(nextEv.Key, nextMoment.Key);
            }
            else
            {
                Sequence.headPosition = Math.Max(nextEv.Key, nextMoment.Key);
            }
        }
        else
        if (nextEv != null)
        {
            Sequence.headPosition = nextEv.Key;
        }
        else
        if (nextMoment != null)
        {
            Sequence.headPosition = nextMoment.Key;
        }
    }

    /// <summary>
    /// Without selection, the head goes to 0 or to the sequence length. With selection, it goes to
    /// the earliest key start or the latest key end among the selected keys, or else among all keys
    /// of the selected tracks. With no keys, it stays where it is.
    /// </summary>
    public void PlayheadGoto(bool _gotoEnd, bool _useSelection)
    {
        var newPos = Sequence.headPosition;
        if (!_useSelection)
        {
            newPos = _gotoEnd ? Sequence.length : 0;
        }
        else
        {
            List<DopeSheetKey> keys = null;
            if (SelectedKeys != null && SelectedKeys.Count > 0)
            {
                keys = new List<DopeSheetKey>(SelectedKeys);
            }
            else
            if (SelectedTracks != null && SelectedTracks.Count > 0)
            {
                keys = new List<DopeSheetKey>();
                foreach (var track in SelectedTracks)
                {
                    keys.AddRange(track.Keyframes);
                }
            }

            if (keys != null && keys.Count > 0)
            {
                // The sentinels are reversed so the first key always replaces them through Max or
                // Min.
                newPos = _gotoEnd ? float.MinValue : float.MaxValue;
                foreach (var key in keys)
                {
                    if (_gotoEnd)
                    {
                        var keyLength = key.Length;
                        if (key.Stretch)
                        {
                            // Stretched keys are measured to their computed extent rather than
                            // their stored length.
                            keyLength = (key.OwnerTrack.Resource?.adapter<GMTrackAdapter>().getKeyframeStore()).GetLengthOfStretched(key.Key, Sequence.length);
                        }
                        newPos = Math.Max(newPos, key.Key + keyLength);
                    }
                    else
                    {
                        newPos = Math.Min(newPos, key.Key);
                    }
                }
            }
        }

        Sequence.headPosition = newPos;
    }

    /// <summary>
    /// Creates the list on first use, builds a pin bound to this sequence, and wires its update,
    /// delete, move and right-click handlers. The pin is then registered in this sheet's list and
    /// with the track panel.
    /// </summary>
    private EventPin AddEvent(float _pin, MessageEventKeyframe _ev)
    {
        if (m_events == null)
        {
            m_events = new List<EventPin>();
        }

        var newPin = new EventPin(WindowInterface, Sequence);

        newPin.Key = _pin;
        newPin.Event = _ev;

        newPin.OnUpdated.DoEveryTime(Event_Updated);
        newPin.OnDeleted.DoEveryTime(Event_Deleted);
        newPin.OnMoved.DoEveryTime(EventPin_Moved);
        newPin.OnRightClick.DoEveryTime(Pin_RightClicked);

        m_events.Add(newPin);

        Tracks.AddPin(newPin);

        return newPin;
    }

    /// <summary>
    /// Mirrors AddEvent for moments, using the moment list and moment handlers.
    /// </summary>
    private MomentPin AddMoment(float _pin, MomentsEventKeyframe _ev)
    {
        if (m_moments == null)
        {
            m_moments = new List<MomentPin>();
        }

        var newPin = new MomentPin(WindowInterface, Sequence);

        newPin.Key = _pin;
        newPin.Moment = _ev;

        newPin.OnUpdated.DoEveryTime(Moment_Updated);
        newPin.OnDeleted.DoEveryTime(Moment_Deleted);
        newPin.OnMoved.DoEveryTime(MomentPin_Moved);
        newPin.OnRightClick.DoEveryTime(Pin_RightClicked);

        m_moments.Add(newPin);

        Tracks.AddPin(newPin);

        return newPin;
    }

    /// <summary>
    /// Unregisters the pin from the track panel and the list before destroying it.
    /// </summary>
    private void RemoveEvent(EventPin _ev)
    {
        Tracks.RemovePin(_ev);
        m_events?.Remove(_ev);

        _ev.Destroy();
    }

    private void RemoveMoment(MomentPin _moment)
    {
        Tracks.RemovePin(_moment);
        m_moments?.Remove(_moment);

        _moment.Destroy();
    }

    /// <summary>
    /// While m_ignoreEvent is set, pin changes are not written back through SaveEventPins.
    /// </summary>
    private void Event_Updated(EventPin _pin)
    {
        if (m_ignoreEvent)
        {
            return;
        }

        SaveEventPins("Changed raised events");
    }

    private void EventPin_Moved()
    {
        if (m_ignoreEvent)
        {
            return;
        }

        SaveEventPins("Moved raised events");
    }

    /// <summary>
    /// The pin is removed before saving, so the saved set no longer holds it.
    /// </summary>
    private void Event_Deleted(EventPin _pin)
    {
        if (m_ignoreEvent)
        {
            return;
        }

        RemoveEvent(_pin);
        SaveEventPins("Delete raised event");
    }

    /// <summary>
    /// Moment handlers follow the event ones but use the separate m_ignoreMoment guard and
    /// SaveMomentPins.
    /// </summary>
    private void Moment_Updated(MomentPin _pin)
    {
        if (m_ignoreMoment)
        {
            return;
        }

        SaveMomentPins("Changed raised Moments");
    }

    private void MomentPin_Moved()
    {
        if (m_ignoreMoment)
        {
            return;
        }

        SaveMomentPins("Moved raised Moment");
    }

    private void Moment_Deleted(MomentPin _pin)
    {
        if (m_ignoreMoment)
        {
            return;
        }

        RemoveMoment(_pin);
        SaveMomentPins("Delete raised Moment");
    }

    /// <summary>
    /// Non-parameter copies are inserted beside the shallowest copied track, or appended to the
    /// sequence when there is no such track. Each parameter copy is then added to every target
    /// track that accepts parameters, or to that target's parent if the parent does.
    /// </summary>
    public void PasteTracks(List<GMBaseTrack> _copiedTracks, List<GMBaseTrack> _targetTracks)
    {
        var duplicateTrack = new Func<GMBaseTrack, GMBaseTrack>(_copiedTrack =>
        {
            var copyTrack = _copiedTrack.adapter<GMTrackAdapter>().duplicate();
            copyTrack.name = _copiedTrack.name;
            copyTrack.PostDeserialise(ProjectManager.Current);
            return copyTrack;
        });

        // These two flags record whether the clipboard mixes parameter and non-parameter tracks.
        var multiSelectNonParams = _copiedTracks.Any(i => i.adapter<GMTrackAdapter>().isParameterTrack == false);
        var multiSelectParams = _copiedTracks.Any(i => i.adapter<GMTrackAdapter>().isParameterTrack == true);

        List<GMBaseTrack> newTracks = new List<GMBaseTrack>();
        GMBaseTrack compareTrack = null;
        if (_copiedTracks == null || _copiedTracks.Count == 0)
        {
            compareTrack = null;
        }
        else
        {
            compareTrack = _copiedTracks.First();
        }

        // Picks the copied track with the lowest hierarchy index as the insertion reference; on a
        // tie the first one stays, because the comparison is strict.
        var heirarchyDepth = int.MaxValue;

        if (_copiedTracks != null && _copiedTracks.Any())
        {
            foreach (var i in _copiedTracks)
            {
                var h = i.adapter<GMTrackAdapter>().indexInHierarchy();
                if (h < heirarchyDepth)
                {
                    compareTrack = i;
                    heirarchyDepth = h;
                }
            }
        }

        // Parameter tracks are skipped here and handled in the later loop.
        foreach (var i in _copiedTracks)
        {
            if (i == null || i.adapter<GMTrackAdapter>().isParameterTrack)
            {
                continue;
            }

            if (compareTrack != null)
            {
                if (compareTrack.parentTrack != null && compareTrack.parentTrack.adapter<GMTrackAdapter>().allowChildren)
                {
                    var track = duplicateTrack(i);
                    newTracks.Add(track);
                    // An index of -1 falls back to 0, so the copy goes first among the siblings.
                    var sibIndex = compareTrack.parentTrack.adapter<GMTrackAdapter>().indexOf(compareTrack);
                    if (sibIndex == -1)
                    {
                        sibIndex = 0;
                    }
                    compareTrack.parentTrack.adapter<GMTrackAdapter>().insertTrack(track, sibIndex);
                    // Copies placed under a parent track take that parent's colour.
                    track.trackColour = compareTrack.parentTrack.trackColour;
                }
                else if (compareTrack.parent != null && compareTrack.parent is GMSequence)
                {
                    var track = duplicateTrack(i);
                    newTracks.Add(track);
                    var sibIndex = compareTrack.parent.adapter<GMSequenceAdapter>().indexOf(compareTrack);
                    if (sibIndex == -1)
                    {
                        sibIndex = 0;
                    }
                    compareTrack.parent.adapter<GMSequenceAdapter>().insertTrack(track, sibIndex);
                }
            }
            else
            {
                var track = duplicateTrack(i);
                newTracks.Add(track);

                Sequence.adapter<GMSequenceAdapter>().addTrack(track);
            }
        }

        // When both kinds were pasted, the new tracks become the selection and replace the
        // caller's target list. The pasted parameter tracks then attach to the newly pasted tracks
        // rather than to the old targets.
        if (multiSelectNonParams && multiSelectParams)
        {
            DeselectAll();
            _targetTracks.Clear();
            foreach (var i in newTracks)
            {
                SelectTrack(i, true, true, false);
                _targetTracks.Add(i);
            }
        }

        foreach (var i in _copiedTracks)
        {
            if (i == null || i.adapter<GMTrackAdapter>().isParameterTrack == false)
            {
                continue;
            }

            // One duplicate is made per accepting target, so a parameter track pasted onto three
            // targets is copied three times. The colour is set only when the add succeeds.
            foreach (var j in _targetTracks)
            {
                if (j.adapter<GMTrackAdapter>().allowParameters)
                {
                    var track = duplicateTrack(i);
                    if (j.adapter<GMTrackAdapter>().tryAddParameterTrack(track))
                    {
                        track.trackColour = j.trackColour;
                    }
                }
                else
                if (j.parentTrack != null && j.parentTrack.adapter<GMTrackAdapter>().allowParameters)
                {
                    var track = duplicateTrack(i);
                    if (j.parentTrack.adapter<GMTrackAdapter>().tryAddParameterTrack(track))
                    {
                        track.trackColour = j.trackColour;
                    }
                }
            }
        }

    }

    /// <summary>
    /// Before anything is removed, the undo context gathers the affected parents, every descendant
    /// track, the sequence and the embedded anim curves of their keys. Creation parameter tracks
    /// are reset to their creation keyframes at the head pin rather than removed.
    /// </summary>
    public void DeleteSelectedTracks()
    {
        if (SelectedTracks == null || SelectedTracks.Count == 0)
        {
            return;
        }

        var isIgnored = IgnoreChange;
        IgnoreChange = true;

        OnBeforeModifySequence.Throw();

        var selectedTracks = SelectedTracks.Cast<SequenceTrackModel>().ToList();
        IList<ResourceBase> undoContext = new List<ResourceBase>(selectedTracks.Count * 2);
        foreach (var track in selectedTracks)
        {
            // Creation parameter tracks are changed in place rather than removed, so the track
            // itself must be restored on undo.
            if (track.Track.adapter<GMParameterTrackAdapter>()?.isCreationTrack() ?? false)
            {
                undoContext.AddXNull(track.Track);
            }

            if (track.Track.adapter<GMTrackAdapter>().parentTrack != null)
            {
                undoContext.AddXNull(track.Track.adapter<GMTrackAdapter>().parentTrack);
            }

            SequenceHelper.GetAllChildTracksRecursive(track.Track, undoContext);
        }

        // so we revert this sequence state when undoing
        undoContext.Add(Sequence);

        // Walking backwards lets curves be appended while looping; new items land past the current
        // index and are never revisited.
        for (int i = undoContext.Count - 1; i > -1; i--)
        {
            var keyframeStore = (undoContext[i] as GMRealTrack)?.keyframes;
            if (keyframeStore != null)
            {
                foreach (var key in keyframeStore.Keyframes)
                {
                    foreach (var channel in key.Channels)
                    {
                        if (channel.Value?.EmbeddedAnimCurve != null)
                        {
                            undoContext.Add(channel.Value.EmbeddedAnimCurve);
                        }
                    }
                }
            }
        }

        // Distinct drops the repeats that come from shared parents and overlapping child sets.
        UndoManager.DoUndoableAction("Delete tracks", undoContext.Distinct(),
            () =>
            {
                foreach (SequenceTrackModel model in selectedTracks)
                {
                    var adapter = model.Track.adapter<GMTrackAdapter>();
                    // Tracks that do not allow modification are left untouched, although they stay
                    // in the undo context.
                    if (!adapter.allowModify)
                    {
                        continue;
                    }

                    if (model.Track.adapter<GMParameterTrackAdapter>()?.isCreationTrack() ?? false)
                    {
                        ResetTrackDeltas(model.Track);
                        model.Track.isCreationTrack = true;
                        adapter.removeAllKeyframes();
                        adapter.setCreationKeyframes(HeadPin.Key);
                    }
                    else
                    {
                        ResetTrackDeltas(model.Track);
                        adapter.removeFromParent();
                    }
                }
            }, null);

        // The selection is cleared before IgnoreChange is restored and the view is rebuilt.
        Tracks.DeselectAll();

        IgnoreChange = isIgnored;
        UpdateTracks(Sequence);
        OnAfterModifySequence.Throw();
    }

    /// <summary>
    /// Looks the parameter up by name on the track and forwards the new channel value to the
    /// hierarchy. A null track or an unknown name does nothing.
    /// </summary>
    public void CanvasItemParameterDeltasUpdated(GMBaseTrack _track, string _paramName, int _channel, object _value)
    {
        var param = _track?.adapter<GMTrackAdapter>().getParameterByName(_paramName);
        if (param == null)
        {
            return;
        }

        ((SequenceDopeSheetHierarchy)Hierarchy).UpdateParameterDelta(param, _channel, _value);
    }

    /// <summary>
    /// A parameter track without a parent track is ignored. Otherwise, listeners get the parent and
    /// the parameter name, and both tracks' modified status is refreshed.
    /// </summary>
    public void TrackParameterDeltasUpdated(GMBaseTrack _paramTrack, int _channel, object _value)
    {
        var parentTrack = _paramTrack.parentTrack;
        if (parentTrack != null)
        {
            OnTrackDeltaUpdated.Throw(parentTrack, _paramTrack.name, _channel, _value);
            ((SequenceDopeSheetHierarchy)Hierarchy).UpdateTrackModifiedStatus(parentTrack);
            ((SequenceDopeSheetHierarchy)Hierarchy).UpdateTrackModifiedStatus(_paramTrack);
        }
    }

    /// <summary>
    /// Passes the track, or null by default, on to the hierarchy unchanged.
    /// </summary>
    public void ResetTrackDeltas(GMBaseTrack _track = null)
    {
        ((SequenceDopeSheetHierarchy)Hierarchy).ResetTrackDeltas(_track);
    }


    /// <summary>
    /// Returns each track that owns a selected key once, in the order first seen;
    /// StretchSelectedKeys uses this list as its undo context.
    /// </summary>
    public List<GMBaseTrack> GetSelectedKeyTracks()
    {
        var ret = new List<GMBaseTrack>();

        foreach(var key in SelectedKeys)
        {
            if (!ret.Any(i => i == ((SequenceTrackModel)key.OwnerTrack).Track))
            {
                ret.Add(((SequenceTrackModel)key.OwnerTrack).Track);
            }
        }

        return ret;
    }

    /// <summary>
    /// Gathers the distinct owning track models of the selected keys so that each saves its
    /// keyframes only once.
    /// </summary>
    public void UpdateSelectedKeyTracks()
    {
        var selectedTracks = new List<SequenceTrackModel>();
        foreach(var key in SelectedKeys)
        {
            if (!selectedTracks.Any(i => i == key.OwnerTrack))
            {
                selectedTracks.Add((SequenceTrackModel)key.OwnerTrack);
            }
        }

        foreach (var track in selectedTracks)
        {
            track.SaveKeyframes();
        }
    }
}
