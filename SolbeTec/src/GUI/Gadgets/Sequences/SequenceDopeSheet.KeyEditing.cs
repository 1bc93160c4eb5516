/*
 * Implements the dope sheet's key-editing and playhead-navigation commands: remove, split, trim,
 * split-and-duplicate, stretch, jump to keys or events, and jump to the ends of the sequence or
 * selection. Each editing command gathers target tracks from the selected keys and selected
 * tracks, often with their child tracks, and applies its change inside one
 * UndoManager.DoUndoableAction over those tracks. Split, trim and split-duplicate also set
 * IgnoreChange for the duration, raise OnBeforeModifySequence and OnAfterModifySequence around the
 * edit, and rebuild once with UpdateTracks. When AutoRecord is off, every edited track has its
 * deltas reset through the hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Properties;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;

using Graphics = System.Drawing.Graphics;
using Pen = System.Drawing.Pen;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace SolbeTec.GUI.Gadgets.Sequences;

public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
{
    /// <summary>
    /// Returns track and time pairs rather than tracks alone. A parameter track reached through a
    /// selected key is paired with that key's own time, while child tracks and selected tracks are
    /// paired with _headPos. Locked keys, anim-curve keys and any track carrying an anim curve are
    /// skipped. The same track can appear more than once, for example when several selected keys
    /// sit on it.
    /// </summary>
    public List<KeyValuePair<GMBaseTrack, float>> GetTargetTracksForRemoveKey(float _headPos)
    {
        List<KeyValuePair<GMBaseTrack, float>> targetTracks = [];

        // Selected-key tracks are checked for a lock via key.KeyLocked, while child tracks are
        // checked via LockedModifier.
        if (SelectedKeys is { Count: > 0 })
        {
            foreach (var key in SelectedKeys)
            {
                if (key.KeyLocked || key is AnimCurveDopeKey) continue;
                
                var track = key.OwnerTrack.Resource;
                if (track.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() == true) continue;
                if (track.adapter<GMTrackAdapter>() is not { } trackAdapter) continue;
                
                if (trackAdapter.isParameterTrack)
                    targetTracks.Add(new KeyValuePair<GMBaseTrack, float>(track, key.Key));
                if (trackAdapter.allowChildren)
                {
                    foreach (var childTrack in track.tracks)
                    {
                        if (childTrack.adapter<GMTrackAdapter>().hasModifier<LockedModifier>()) continue;
                        if (childTrack.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() == true) continue;
                        if (childTrack.adapter<GMTrackAdapter>().isParameterTrack)
                            targetTracks.Add(new KeyValuePair<GMBaseTrack, float>(childTrack, _headPos));
                    }
                }
            }
        }
        
        // A track that is both selected and owns a selected key is added again here. RemoveKey
        // deduplicates only the undo target list, not these pairs.
        if (SelectedTracks is { Count: > 0 })
        {
            foreach (var modelTrack in SelectedTracks)
            {
                if (modelTrack.IsLocked) continue;
                if (modelTrack.Resource?.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() == true) continue;
                var selTrack = modelTrack.Resource;
                if (selTrack?.adapter<GMTrackAdapter>() is not { } trackAdapter) continue;

                if (trackAdapter.isParameterTrack)
                    targetTracks.Add(new KeyValuePair<GMBaseTrack, float>(selTrack, _headPos));
                if (trackAdapter.allowChildren)
                {
                    foreach (var childTrack in selTrack.tracks)
                    {
                        if (childTrack.adapter<GMTrackAdapter>().hasModifier<LockedModifier>()) continue;
                        if (childTrack.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() == true) continue;
                        if (childTrack.adapter<GMTrackAdapter>().isParameterTrack)
                            targetTracks.Add(new KeyValuePair<GMBaseTrack, float>(childTrack, _headPos));
                    }   
                }
            }    
        }
        
        return targetTracks;
    }
    
    public void RemoveKey(float _headPos)
    {
        var targetTracks = GetTargetTracksForRemoveKey(_headPos);
        if (targetTracks.Count == 0) return;
        // The undo manager receives each track once, but the loop below still visits every pair,
        // so one track may have keys removed at several times.
        List<GMBaseTrack> distinctTracks = targetTracks.Select(i => i.Key).Distinct().ToList();
        UndoManager.DoUndoableAction(
            "Remove keys", 
            distinctTracks,
            () =>
            {
                foreach (var t in targetTracks)
                {
                    t.Key.adapter<GMTrackAdapter>().removeKeyframe( t.Value, true );
                    if (!AutoRecord) ((SequenceDopeSheetHierarchy)Hierarchy).ResetTrackDeltas(t.Key);
                }
            },
            null
        );
    }

    /// <summary>
    /// Adds a track only when a keyframe strictly spans _headPos, so a split at a key's exact start
    /// or end is never attempted. _assetKeysOnly switches from unlocked, curve-free parameter
    /// tracks to non-parameter tracks. The Contains checks keep each track in the result once.
    /// </summary>
    public List<GMBaseTrack> GetTargetTracksForSplitKey(float _headPos, bool _includeChildren = true, bool _assetKeysOnly = false)
    {
        List<GMBaseTrack> targetTracks = [];

        Action<GMBaseTrack> action = _track =>
        {
            IKeyframe keyframe = null;
            if (_assetKeysOnly)
            {
                // In this branch, only non-parameter tracks not already in the list are
                // considered.
                if (_track.adapter<GMTrackAdapter>() is { } adapter && !adapter.isParameterTrack && !targetTracks.Contains(_track)) keyframe = adapter.getThisOrNullKeyframe(_headPos);
            }
            else
            {
                if (_track.adapter<GMParameterTrackAdapter>() is { } adapter
                    && adapter.isParameterTrack
                    && !adapter.hasAnimCurve()
                    && !adapter.hasModifier<LockedModifier>()
                    && !targetTracks.Contains(_track)
                ) keyframe = adapter.getThisOrNullKeyframe(_headPos);
            }
            // Both bounds are strict. For a key at 10 with length 5, a head at 12 qualifies, but
            // 10 or 15 does not.
            if (keyframe != null && _headPos > keyframe.Key && _headPos < keyframe.Key + keyframe.Length)
                targetTracks.Add(_track);
        };
        
        if (SelectedKeys is { Count: > 0 })
        {
            // Only SequenceDopeSheetKey entries are used; keys of other types in the selection are
            // ignored.
            foreach (var key in SelectedKeys.OfType<SequenceDopeSheetKey>().ToList())
            {
                action(key.Track);
                if (key.Track.adapter<GMTrackAdapter>().allowChildren && _includeChildren)
                {
                    foreach (var childTrack in key.Track.tracks)
                        action(childTrack);
                }
            }
        }

        if (SelectedTracks is { Count: > 0 })
        {
            foreach (var modelTrack in SelectedTracks)
            {
                // Selected tracks without a resource are skipped.
                if (modelTrack.Resource is not { } selTrack) continue;
                action(selTrack);
                if (selTrack.adapter<GMTrackAdapter>().allowChildren && _includeChildren)
                {
                    foreach (var childTrack in selTrack.tracks)
                        action(childTrack);
                }
            }
        }
        
        return targetTracks;
    }

    public void SplitKey(float _headPos, List<GMBaseTrack> _targetTracks = null, bool _includeChildren = true)
    {
        // A caller-supplied list is used as given, without the span or lock checks applied by
        // GetTargetTracksForSplitKey.
        _targetTracks ??= GetTargetTracksForSplitKey(_headPos, _includeChildren);
        if (_targetTracks.Count == 0) return;
        // Heads at 0 or at or past the sequence length are rejected, so there is always room on
        // both sides of the cut.
        if (_headPos == 0f || _headPos >= Sequence.length) return;

        // The previous IgnoreChange value is restored after the action instead of being cleared,
        // so a caller that had already set it keeps its setting.
        var tempIgnoreChange = IgnoreChange; 
        IgnoreChange = true; 
        OnBeforeModifySequence.Throw();
        UndoManager.DoUndoableAction(
            "Split selected keys", 
            _targetTracks.Distinct(),
            () =>
            {
                foreach (var t in _targetTracks)
                {
                    var trackAdapter = t.adapter<GMTrackAdapter>();
                    // The split is made on a copy of the store, and the copy is then assigned back
                    // through setKeyframeStore.
                    var store = trackAdapter.getKeyframeStore().Copy();
                    store.Split(_headPos);
                    trackAdapter.setKeyframeStore(store);
                    if (!AutoRecord) ((SequenceDopeSheetHierarchy)Hierarchy).ResetTrackDeltas(t);
                }
            },
            null
        );
        IgnoreChange = tempIgnoreChange;
        UpdateTracks(Sequence);
        OnAfterModifySequence.Throw();
    }

    /// <summary>
    /// Trimming uses the split rules, so only keys strictly spanning the head are trimmed.
    /// </summary>
    public List<GMBaseTrack> GetTargetTracksForTrimKey(float _headPos, bool _includeChildren = true)
    {
        return GetTargetTracksForSplitKey(_headPos, _includeChildren);
    }

    public void TrimKey(float _headPos, bool _removeAfter, List<GMBaseTrack> _targetTracks = null, bool _includeChildren = true)
    {
        _targetTracks ??= GetTargetTracksForTrimKey(_headPos, _includeChildren);
        if (_targetTracks.Count == 0) return;
        if (_headPos == 0f || _headPos >= Sequence.length) return;

        var tempIgnoreChange = IgnoreChange; 
        IgnoreChange = true;
        OnBeforeModifySequence.Throw();
        UndoManager.DoUndoableAction(
            "Trim selected keys", 
            _targetTracks.Distinct(),
            () =>
            {
                foreach (var t in _targetTracks)
                {
                    var trackAdapter = t.adapter<GMTrackAdapter>();
                    var store = trackAdapter.getKeyframeStore().Copy();
                    // _removeAfter selects which side of the head is cut away, with
                    // Sequence.length passed as the end bound.
                    store.Trim(_headPos, _removeAfter, Sequence.length);
                    trackAdapter.setKeyframeStore(store);
                    if (!AutoRecord) ((SequenceDopeSheetHierarchy)Hierarchy).ResetTrackDeltas(t);
                }
            },
            null
        );
        IgnoreChange = tempIgnoreChange;
        UpdateTracks(Sequence);
        OnAfterModifySequence.Throw();
    }

    /// <summary>
    /// Split-duplicate works only on non-parameter tracks, via the _assetKeysOnly mode.
    /// </summary>
    public List<GMBaseTrack> GetTargetTracksForSplitDuplicateKey(float _headPos, bool _includeChildren = true)
    {
        return GetTargetTracksForSplitKey(_headPos, _includeChildren, true);
    }

    public void SplitDuplicateKey(float _headPos, List<GMBaseTrack> _targetTracks = null, bool _includeChildren = true)
    {
        _targetTracks ??= GetTargetTracksForSplitDuplicateKey(_headPos, _includeChildren);
        if (_targetTracks.Count == 0) return;
        if (_headPos == 0f || _headPos >= Sequence.length) return;

        // Each track's parent is added to the undo targets because a new sibling track is inserted
        // into it. A parent may be listed more than once.
        List<ResourceBase> undoableTargets = new(_targetTracks);
        foreach(var track in _targetTracks)
            undoableTargets.Add(track.parent);
        
        var tempIgnoreChange = IgnoreChange;
        IgnoreChange = true;
        OnBeforeModifySequence.Throw();
        UndoManager.DoUndoableAction(
            "Split and duplicate selected keys", 
            undoableTargets,
            () =>
            {
                foreach (var t in _targetTracks)
                {
                    // The duplicate keeps the original name, is post-deserialised against the
                    // current project and emptied of keys before use.
                    var copy = t.adapter<GMTrackAdapter>().duplicate();
                    copy.name = t.name;
                    copy.PostDeserialise(ProjectManager.Current);
                    copy.adapter<GMTrackAdapter>().removeAllKeyframes();
                    if (t.parentTrack != null)
                    {
                        var parent = t.parentTrack.adapter<GMTrackAdapter>();
                        // The copy is inserted at the original track's index within its parent
                        // track or its sequence.
                        parent.insertTrack(copy, parent.indexOf(t));
                    }
                    else if (t.parent is GMSequence)
                    {
                        var parent = t.parent.adapter<GMSequenceAdapter>();
                        parent.insertTrack(copy, parent.indexOf(t));
                    }
                    // The keyframe under the head is assumed to exist, which
                    // GetTargetTracksForSplitDuplicateKey ensures; a caller-supplied list must
                    // meet this too. The clone goes onto the copy with the same start and length.
                    // The copy is then trimmed with true and the original with false, so the two
                    // halves end up on separate tracks.
                    var keyframe = t.adapter<GMTrackAdapter>().getThisOrNullKeyframe(_headPos).Clone();
                    copy.adapter<GMTrackAdapter>().setKeyframe(
                        keyframe.Key, keyframe.GetChannelCollection(), false, keyframe.Length, false
                    );
                    copy.adapter<GMTrackAdapter>().trimKeyframe(_headPos, true, Sequence.length);
                    t.adapter<GMTrackAdapter>().trimKeyframe(_headPos, false, Sequence.length);
                }
            },
            null
        );
        IgnoreChange = tempIgnoreChange;
        UpdateTracks(Sequence);
        OnAfterModifySequence.Throw();
    }
    
    /// <summary>
    /// Stretching right only sets the key's Stretch flag. Stretching left moves the key's start
    /// back to the end of the previous keyframe, or to 0 if there is none. Unless the key is
    /// already stretched, its length grows by the gap. For example, a previous key at 2 with length
    /// 3 ends at 5, so a key at 8 with length 4 becomes a key at 5 with length 7.
    /// </summary>
    public void StretchSelectedKeys(bool _stretchRight)
    {
        if (SelectedKeys is not { Count: > 0 }) return;
        
        UndoManager.DoUndoableAction(
            "Stretch selected keys", 
            GetSelectedKeyTracks(),
            () =>
            {
                foreach (var key in SelectedKeys.ToList())
                {
                    var oldIsResizing = key.IsResizing;
                    // IsResizing is forced on while Key and Length are changed, then restored to
                    // its earlier value.
                    key.IsResizing = true;
                    if (_stretchRight) key.Stretch = true;
                    else
                    {
                        float prevPos = 0.0f;
                        // The search starts just before the key so that the key itself is not
                        // found.
                        var prevKey = key.OwnerTrack.Resource?.adapter<GMTrackAdapter>()
                            .getThisOrPreviousKeyframe(key.Key - 0.0001f);
                        if (prevKey != null) prevPos = prevKey.Key + prevKey.Length;
                        if (!key.Stretch) key.Length += key.Key - prevPos;
                        key.Key = prevPos;
                    }
                    key.IsResizing = oldIsResizing;
                }
                // Tracks are refreshed once after all selected keys have changed.
                UpdateSelectedKeyTracks();
            },
            null
        );
    }

    /// <summary>
    /// Candidate tracks are the selected tracks, else the tracks owning selected keys, else every
    /// track in the sequence, gathered recursively. Moving forward searches from the end of the
    /// keyframe under the head, or from head + 1 if there is none, for the earliest next key start
    /// across all tracks. Moving backward searches from head - 1 for the latest previous key start.
    /// </summary>
    public void NavigateToNextKeyframe(float _headPos, int _dir, bool _select)
    {
        List<GMBaseTrack> tracks = null;
        // The delegate is declared before it is assigned so the lambda can call itself for nested
        // child tracks.
        Action<IReadOnlyList<GMBaseTrack>> processChildren = null;
        processChildren = _children =>
        {
            foreach (var child in _children)
            {
                tracks.Add(child);
                if (child.tracks is { Count: > 0 })
                    processChildren(child.tracks);   
            }
        };
            
        if (SelectedTracks is { Count: > 0 })
        {
            tracks = SelectedTracks.Select(i => i.Resource).ToList();
        }
        else if (SelectedKeys is { Count: > 0 })
        {
            tracks = SelectedKeys.Select(i => i.OwnerTrack.Resource).Distinct().ToList();
        }
        else
        {
            tracks = [ ];
            processChildren(Sequence.tracks);
        }
        if (tracks == null || tracks.Count == 0) return;
        
        // The sentinels mean "nothing found". If no track yields a key, the check below leaves the
        // head and selection unchanged.
        float nearestKey = _dir > 0 ? float.MaxValue : float.MinValue;
        GMBaseTrack nearestTrack = null;
        Guid nearestId = Guid.Empty;
        foreach (var track in tracks)
        {
            float newKey = _headPos;
            if (_dir > 0)
            {
                var tempKeyframe = track.adapter<GMTrackAdapter>().getThisOrNullKeyframe(_headPos);
                if (tempKeyframe == null) newKey = _headPos + 1;
                else
                {
                    float length = tempKeyframe.Length;
                    // A stretched keyframe's real length comes from the store, because its own
                    // Length is not used for it here. For example, with the head at 10 over a key
                    // at 8 of length 4, the search starts at 12, and a key at 15 becomes the
                    // candidate.
                    if (tempKeyframe.Stretch)
                        length = track.adapter<GMTrackAdapter>().getKeyframeStore().GetLengthOfStretched(tempKeyframe.Key, Sequence.length);
                    newKey = tempKeyframe.Key + length;
                }
            }
            else newKey = _headPos - 1;
            
            if (_dir > 0)
            {
                var tempKeyframe = track.adapter<GMTrackAdapter>().getThisOrNextKeyframe(newKey);
                if (tempKeyframe != null && tempKeyframe.Key >= newKey && tempKeyframe.Key < nearestKey)
                {
                    nearestTrack = track;
                    nearestKey = tempKeyframe.Key;
                    nearestId = tempKeyframe.id;
                }
            }
            else
            {
                var tempKeyframe = track.adapter<GMTrackAdapter>().getThisOrPreviousKeyframe(newKey);
                if (tempKeyframe != null && tempKeyframe.Key <= newKey && tempKeyframe.Key > nearestKey)
                {
                    nearestTrack = track;
                    nearestKey = tempKeyframe.Key;
                    nearestId = tempKeyframe.id;
                }
            }

            // Only backward searches share one start point, so only there can a key lying on it
            // not be beaten by another track.
            if (_dir <= 0 && nearestKey == newKey) break;
        }
                
        if (nearestKey != float.MaxValue && nearestKey != float.MinValue)
        {
            Sequence.headPosition = nearestKey;
            // The track holding the found key is expanded in the hierarchy when it has a model.
            if (m_modelMap.TryGetValue(nearestTrack, out var model))
                Hierarchy.ExpandTrack(model, true); 
            if (_select && nearestTrack != null && nearestId != Guid.Empty)
            {
                // All keys are deselected first, so only the found key is selected afterwards.
                Tracks.TrackPanel.DeselectAllKeys(null);
                SelectKey(nearestTrack, nearestId, false);
            }
        }
    }

    /// <summary>
    /// Searches events and moments from one unit past the head in the chosen direction and moves to
    /// the closer of the two. For example, going forward from 10 with an event at 14 and a moment
    /// at 12 lands on 12. If neither is found, the head does not move.
    /// </summary>
    public void NavigateToNextEvent(float _headPos, int _dir)
    {
        IKeyframe event_ = null;
        IKeyframe moment_ = null;
        if (_dir > 0) 
        {
            event_ = Sequence.events.GetThisOrNext(_headPos + 1);
            moment_ = Sequence.moments.GetThisOrNext(_headPos + 1);
        }
        else 
        {
            event_ = Sequence.events.GetThisOrPrevious(_headPos - 1);
            moment_ = Sequence.moments.GetThisOrPrevious(_headPos - 1);
        }
        if (event_ != null && moment_ != null)
        {
            if (_dir > 0) Sequence.headPosition = Math.Min(event_.Key, moment_.Key);
            else Sequence.headPosition = Math.Max(event_.Key, moment_.Key);
        }
        else if (event_ != null) Sequence.headPosition = event_.Key;
        else if (moment_ != null) Sequence.headPosition = moment_.Key;
    }
    
    /// <summary>
    /// Without _useSelection, the head jumps to 0 or to the sequence length. With it, the head
    /// jumps to the earliest key start or the latest key end among the selected keys, or among
    /// every key of the selected tracks when no keys are selected. Keys at 4 with length 2 and at 9
    /// with length 3 give a start of 4 and an end of 12. An empty selection leaves the head where
    /// it was.
    /// </summary>
    public void PlayheadGoto(bool _gotoEnd, bool _useSelection)
    {
        var newPos = Sequence.headPosition;
        if (!_useSelection)
            newPos = _gotoEnd ? Sequence.length : 0;
        else
        {
            List<DopeSheetKey> keys = null;
            if (SelectedKeys is { Count: > 0 })
            {
                keys = new List<DopeSheetKey>(SelectedKeys);
            }
            else if (SelectedTracks is { Count: > 0 })
            {
                keys = new List<DopeSheetKey>();
                foreach (var keyframe in SelectedTracks)
                {
                    keys.AddRange(keyframe.Keyframes);
                }   
            }
            if (keys is { Count: > 0 })
            {
                newPos = _gotoEnd ? float.MinValue : float.MaxValue;
                foreach (var key in keys)
                {
                    if (_gotoEnd) //End of selection
                    {
                        var length = key.Length;
                        // Stretched keys use the store's computed length, the same way keyframe
                        // navigation does.
                        if (key.Stretch) 
                            length = (key.OwnerTrack.Resource?.adapter<GMTrackAdapter>().getKeyframeStore()).GetLengthOfStretched(key.Key, Sequence.length);
                        newPos = Math.Max(newPos, key.Key + length);
                    }
                    else //Start of selection
                    {
                        newPos = Math.Min(newPos, key.Key);   
                    }
                }
            }
        }
        Sequence.headPosition = newPos;
    }
}
