namespace SolbeTec.GUI.Gadgets.Sequences;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Explorer;
using Tree;
using YYGUI;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.YYProject;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Plugins;
using Project;
using GUI;

public partial class SequenceDopeSheet :
    DopeSheet,
    ISnappableWidget, ISequenceAnimCurveHost
{
    #region Public API

    /// <summary>
    /// Duplicates the selected tracks as one undoable action; it does nothing when no tracks are
    /// selected.
    /// </summary>
    public void DuplicateSelectedTracks()
    {
        if (SelectedTracks is not { Count: > 0 })
            return;

        // Grab a copy of the selected tracks (we can have multiple)
        // We need to sort them based on their order in the overall hierarchy
        // Otherwise we'll attach keyframes to the wrong track, and screw everything up
        var copyTracks = SelectedTracks
                         .Select(i => i.Resource)
                         .OrderBy(_copyItem => _copyItem.adapter<GMTrackAdapter>().indexInHierarchy()).ToList();
        // Remove any children of a copied parent
        for (var n = copyTracks.Count - 1; n >= 0; n--)
        {
            var _copyItem = copyTracks[n];
            // Get all the parents of the track. If any of them match one of the other toplevel tracks
            // we're copying, we don't need to also copy that track
            var adapter = _copyItem.adapter<GMTrackAdapter>();
            if (copyTracks.Any(_item => _item != _copyItem && adapter.isChildOf(_item)))
                copyTracks.RemoveAt(n);
        }

        IList<ResourceBase> resources;
        if (copyTracks.Any())
        {
            resources = new List<ResourceBase>();
            foreach (var track in copyTracks)
            {
                // if any of the parent hierarchy is a group track, assume were pasting into a group
                // and add the parent to our pasted resources
                resources.Add(track);
                if (track.parentTrack is not null)
                    resources.Add(track.parentTrack);
            }
        }
        else
        {
            resources = new List<ResourceBase>();
        }

        resources.Add(Sequence);

        // Copy the tracks :)
        var targetTracks = copyTracks.ToList();
        UndoManager.DoUndoableAction("Duplicate tracks", resources, () => { PasteTracks(copyTracks, targetTracks); });
    }

    /// <summary>
    /// Shows a picker of component track types at the mouse. Every pick creates a track, colours
    /// it, wraps any selected tracks if it is a group, and adds it as an undoable change to the
    /// sequence's track list.
    /// </summary>
    public void ShowAddComponentTracksWindow()
    {
        var sequence = Sequence;
        if (sequence is null)
        {
            YYDebug.BreakDebugger();
            Log.WriteLine(eLog.Default,
                          "Cannot toggle Add Components, no bound sequence");
            return;
        }

        var ide = GetModuleOwner();
        if (ide is null)
        {
            Log.WriteLine(eLog.Critical, "SequenceDopeSheet has no IModule owner");
            return;
        }

        var assetExplorer = new AssetExplorer(ide, "SequenceDopeSheet_SelectComponent");

        // Populate the explorer window with known component track descriptors
        var compDescs = SequenceExtensionManager.GetComponentTrackDescriptors();
        foreach (var compDesc in compDescs)
        {
            var item = new ListViewItem(compDesc.Icon, compDesc.LocalisedName);
            item.Tag = compDesc.TrackType;
            assetExplorer.AddChildGadget(item, true);
        }

        // Hook up the item selection logic - add the appropriate component track
        assetExplorer.OnItemSelected.DoEveryTime(_item =>
        {
            // The descriptor's track type is carried in the list item's Tag.
            if (_item.Tag is not Type trackType)
            {
                YYDebug.BreakDebugger(
                    "Null component track type in descriptor, cannot create track");
                return;
            }

            // Create a track from the extension manager so it handles matching the track with the correct track renderer
            var newTrack = sequence.adapter<GMSequenceAdapter>().createTrack(trackType);
            if (newTrack is null) return;

            var colour = m_trackColourRandomizer.NextColour();
            newTrack.adapter<GMTrackAdapter>().setTrackColour(colour);

            if (newTrack.adapter<GMTrackAdapter>() is GMGroupTrackAdapter groupTrack)
            {
                // If we make a group track, stick any selected tracks in it
                var targetTracks = SelectedTracks?.Select(m => ((SequenceTrackModel)m).Track).ToArray();
                if (targetTracks is { Length: > 0 })
                {
                    foreach (var track in targetTracks)
                        track.adapter<GMTrackAdapter>().removeFromParent(false);

                    // Add the tracks in reverse order, since we want to preserve
                    // the original ordering
                    groupTrack.addTracks(targetTracks);
                    // update all track colours to reflect the group colour
                    foreach (var track in targetTracks)
                        track.adapter<GMTrackAdapter>()?.setTrackColour(colour);
                }

                groupTrack.shouldDisplayRenamePrompt = true;
            }

            // we have our component track, handle making undo-able
            var work_tracks = sequence.tracks ?? new ResourceList<GMBaseTrack>();
            work_tracks.Add(newTrack); // Hook track through TrackUpdated so it's undoable
            UndoManager.DoUndoableAction("Add component track",
                                         sequence,
                                         new Action(() => sequence.tracks = work_tracks));

            // run any post processing on the new track
            sequence.adapter<GMSequenceAdapter>().onPostTrackCreate(trackType, newTrack);
        });

        assetExplorer.ActivateAtMouse();
    }

    /// <summary>
    /// Same flow as the picker callback, but a group track only takes in the selected tracks when
    /// none of them is a parameter track; otherwise it is created empty. Returns null when the type
    /// is null or creation fails. The sequence is not checked for null here.
    /// </summary>
    public GMBaseTrack CreateNewComponentTrack(Type trackType)
    {
        var sequence = Sequence;
        if (trackType is null)
        {
            YYDebug.BreakDebugger(
                "Null component track type in descriptor, cannot create track");
            return null;
        }

        // Create a track from the extension manager so it handles matching the track with the correct track renderer
        var newTrack = sequence.adapter<GMSequenceAdapter>().createTrack(trackType);
        if (newTrack is null) return null;

        var colour = m_trackColourRandomizer.NextColour();
        newTrack.adapter<GMTrackAdapter>().setTrackColour(colour);

        if (newTrack.adapter<GMTrackAdapter>() is GMGroupTrackAdapter groupTrack)
        {
            // If we make a group track, stick any selected tracks in it
            var targetTracks = SelectedTracks?.Select(m => ((SequenceTrackModel)m).Track).ToArray();
            if (targetTracks is { Length: > 0 })
            {
                // Only add selected tracks if none are parameter tracks
                // Otherwise, add empty group
                if (targetTracks.Any(t => t.adapter<GMTrackAdapter>().isParameterTrack) == false)
                {
                    foreach (var track in targetTracks)
                        track.adapter<GMTrackAdapter>().removeFromParent(false);

                    // Add the tracks in reverse order, since we want to preserve
                    // the original ordering
                    groupTrack.addTracks(targetTracks);
                    // update all track colours to reflect the group colour
                    foreach (var track in targetTracks)
                        track.adapter<GMTrackAdapter>()?.setTrackColour(colour);
                }
            }

            groupTrack.shouldDisplayRenamePrompt = true;
        }

        // we have our component track, handle making undo-able
        var work_tracks = sequence.tracks ?? new ResourceList<GMBaseTrack>();
        work_tracks.Add(newTrack); // Hook track through TrackUpdated so it's undoable
        UndoManager.DoUndoableAction("Add component track",
                                     sequence,
                                     new Action(() => sequence.tracks = work_tracks));

        // run any post processing on the new track
        sequence.adapter<GMSequenceAdapter>().onPostTrackCreate(trackType, newTrack);

        return newTrack;
    }

    /// <summary>
    /// With no selection an empty group is inserted at the top of the sequence; otherwise the
    /// group-selected command does the grouping.
    /// </summary>
    public void CreateNewGroupTrack()
    {
        // if no tracks are selected, create an empty group
        if (SelectedTracks is not { Count: > 0 })
        {
            // Create a group track and insert it into the sequence
            var groupTrack = SequenceExtensionManager.CreateGroup(true);
            if (groupTrack is not null)
            {
                // we have our group track, handle making undo-able
                UndoManager.DoUndoableAction("Create group",
                                             Sequence,
                                             () =>
                                             {
                                                 Sequence.adapter<GMSequenceAdapter>().insertTrack(groupTrack, 0);
                                                 groupTrack.name = Language.GetString("SequenceTrackGroupName");
                                                 var groupColour = m_trackColourRandomizer.NextColour();
                                                 groupTrack.adapter<GMTrackAdapter>().setTrackColour(groupColour);
                                                 Sequence.adapter<GMSequenceAdapter>().onPostTrackCreate(groupTrack.GetType(),
                                                     groupTrack);

                                                 // Popup Rename Track Window
                                                 Rename(groupTrack);
                                             });
            }
        }
        else // copy behavior of GMFolderAction and execute the command if we have selection
        {
            Command.execute("sequence_editor_group_selected");
        }
    }

    public void CreateNewClippingMaskTrack()
    {
        // find clip mask type
        Type clipMaskTrackType = null;
        var compDescs = SequenceExtensionManager.GetComponentTrackDescriptors();
        foreach (var compDesc in compDescs)
        {
            if (compDesc.TrackType.Name == "GMClipMaskTrack")
            {
                clipMaskTrackType = compDesc.TrackType;
                break;
            }
        }

        var newClipMaskTrack = CreateNewComponentTrack(clipMaskTrackType);
        if (newClipMaskTrack is not null)
        {
            // force clipMask track to be opened
            Hierarchy?.ExpandTrackHierarchyItem(newClipMaskTrack, true);
        }
    }

    /// <summary>
    /// The range, length and tracks are updated before the head so that the head scroll uses the
    /// current length and layout; time units come last and overwrite the head and length fields.
    /// </summary>
    public void Refresh()
    {
        if (BoundObject is not GMSequence sequence) return;
        UpdateVisibleRange(sequence);
        UpdateLength(sequence);
        UpdateTracks(sequence);
        UpdateEvents(sequence);
        UpdateMoments(sequence);
        UpdateHead(sequence);
        UpdateName(sequence);
        UpdateTimeUnits();
    }
    
    #endregion

    #region Internal

    private void UpdateName(GMSequence _sequence)
    {
        const string str = "Sequence_Dopesheet_TitleBar";
        object[] param = {_sequence.name, _sequence.project.name};
        SnappableDesktopTitle = Language.GetString(str, param);
    }

    /// <summary>
    /// The current m_ignoreHead and m_ignoreEnd values are saved and restored rather than reset to
    /// false, so a call nested inside UpdateHead or Head_Changed leaves their guard in place.
    /// </summary>
    private void UpdateTimeUnits()
    {
        var head = m_ignoreHead;
        var end = m_ignoreEnd;

        // Writing the head and length fields below would otherwise echo back into the sequence as
        // user edits.
        m_ignoreHead = true;
        m_ignoreEnd = true;

        TimeUnits = Sequence.timeUnits;
        Tracks.TimeUnits = TimeUnits;
        Tracks.TimelineFPSMultiplier = TimeUnitsMultiplier;

        var unitsString = ""; //Time or frames

        // The Frames case checks the "time" menu entry and shows the "time" units label, and
        // Seconds does the reverse; the entry and label name the unit the user can switch to, not
        // the one in use.
        switch (m_timeUnits)
        {
            case eSequenceTimeUnits.Frames:
            {
                if (m_textSequenceHead != null)
                    m_textSequenceHead.InputType = eNumericInputType.Int;
                if (m_textSequenceLength != null)
                    m_textSequenceLength.InputType = eNumericInputType.Int;
                if (m_menuTimeUnitsTimeEntry != null)
                    m_menuTimeUnitsTimeEntry.Checked = true;
                if (m_menuTimeUnitsFramesEntry != null)
                    m_menuTimeUnitsFramesEntry.Checked = false;

                unitsString = Language.GetString("SequenceDopeSheet_Timeline_Time_Units");
                break;
            }

            case eSequenceTimeUnits.Seconds:
            {
                if (m_textSequenceHead != null)
                    m_textSequenceHead.InputType = eNumericInputType.Real;
                if (m_textSequenceLength != null)
                    m_textSequenceLength.InputType = eNumericInputType.Real;
                if (m_menuTimeUnitsTimeEntry != null)
                    m_menuTimeUnitsTimeEntry.Checked = false;
                if (m_menuTimeUnitsFramesEntry != null)
                    m_menuTimeUnitsFramesEntry.Checked = true;

                unitsString = Language.GetString("SequenceDopeSheet_Timeline_Frames_Units");
                break;
            }
        }

        if (m_textSequenceHead != null)
            m_textSequenceHead.ToolTipCaption =
                Language.GetString("SequenceDopeSheet_Timeline_Tooltip_HeadPos").Replace("{0}", unitsString);
        if (m_textSequenceLength != null)
            m_textSequenceLength.ToolTipCaption =
                Language.GetString("SequenceDopeSheet_Timeline_Tooltip_Duration").Replace("{0}", unitsString);

        if ((m_textSequenceHead != null) && (HeadPin != null))
        {
            // Keys and lengths are stored in frames and divided by TimeUnitsMultiplier for
            // display, for example a key of 60 with a multiplier of 30 shows as 2.
            m_textSequenceHead.Value = HeadPin.Key / TimeUnitsMultiplier;
            m_textSequenceHead.MaxValue = Sequence.length / TimeUnitsMultiplier;
        }

        if ((m_textSequenceLength != null) && (Sequence != null))
            m_textSequenceLength.Value = Sequence.length / TimeUnitsMultiplier;

        m_ignoreHead = head;
        m_ignoreEnd = end;
    }

    /// <summary>
    /// Once the widget is destroyed, the items are left as they are and the view is not disabled.
    /// </summary>
    public override void UnbindModelObject()
    {
        base.UnbindModelObject();
        if (!Destroyed)
        {
            Items = null;
            Disable(true);
        }
    }

    public override void BindModelObject(IChangeable _object)
    {
        // Binding anything other than a sequence unbinds the current one instead.
        if (_object is not GMSequence sequence)
        {
            UnbindModelObject();
            return;
        }

        base.BindModelObject(sequence);
        Disable(false);
        Refresh();
    }

    protected override void OnBoundObjectChanged(object _sender, string _propertyName)
    {
        if (IgnoreChange) return;

        // Properties the sequence adapter blacklists never reach the per-property updates below,
        // not even the deferred refresh.
        if (Sequence.adapter<GMSequenceAdapter>().blacklistProperties.Contains(_propertyName))
            return;

        // when we are executing an undo/redo we can have a load of changes in quick succession,
        // causing multiple "Refresh" calls to happen, so accumulate events into on update and process
        if (UndoManager.IsExecutingUndoRedo)
        {
            if (m_accumulatingChanges)
                return;
            m_accumulatingChanges = true;

            WindowManager.OnProcess.DoOnce(_delta =>
            {
                m_accumulatingChanges = false;
                Refresh();
            });

            return;
        }


        // Default, handle per-case
        base.OnBoundObjectChanged(_sender, _propertyName);

        switch (_propertyName)
        {
            case "length":
            case "playbackSpeed":
            case "timeUnits":
                UpdateLength(Sequence);
                UpdateTimeUnits();
                break;
            case "tracks":
                UpdateTracks(Sequence);
                break;
            case "events":
                UpdateEvents(Sequence);
                break;
            case "moments":
                UpdateMoments(Sequence);
                break;
            case "headPosition":
                UpdateHead(Sequence);
                break;
            case "visibleRange":
                UpdateVisibleRange(Sequence);
                break;
            case "name":
                UpdateName(Sequence);
                break;
        }
    }

    private void UpdateHead(GMSequence sequence)
    {
        // m_ignoreHead is set while the head pin is moved so that Head_Changed does not write the
        // same position back into Sequence.headPosition.
        if (m_ignoreHead) return;

        m_ignoreHead = true;
        // Negative head positions from the sequence are clamped to 0 before they reach the pin.
        HeadPin.Key = Math.Max(0, sequence.headPosition);
        Tracks.ScrollKeyIntoView(HeadPin.Key, HeadPin.KeyWidth, sequence.length);
        if (m_textSequenceHead != null)
            m_textSequenceHead.Value = HeadPin.Key / TimeUnitsMultiplier;
        RequireRender = true;
        m_ignoreHead = false;
    }

    private void UpdateVisibleRange(GMSequence sequence)
    {
        // A null visibleRange leaves the current view range as it is.
        if (m_ignoreRange || sequence.visibleRange is null) return;

        m_ignoreRange = true;
        VisibleRange = new point(sequence.visibleRange.x, sequence.visibleRange.y);
        m_ignoreRange = false;
        RequireRender = true;
    }

    private void UpdateLength(GMSequence sequence)
    {
        if (Tracks != null)
            Tracks.PlaybackSpeed = sequence.playbackSpeed;

        Length = sequence.length;
        RequireRender = true;

        if (m_textSequenceLength != null)
            m_textSequenceLength.Value = Length / TimeUnitsMultiplier;

        if (m_textSequenceFps != null)
            m_textSequenceFps.Value = sequence.playbackSpeed;
    }

    public void UpdateTracks(GMSequence sequence)
    {
        RequireRender = true;

        var track = sequence.tracks;
        // With no track list the view gets an empty item list rather than null.
        if (track is null) Items = new List<IDopeSheetModel>();
        else Items = RecurseHierarchy(null, track);

        // defaultTrack is true for both a null and an empty track list; it swaps the dope sheet
        // for the empty-state panels and turns curve mode off.
        var defaultTrack = sequence.tracks == null || sequence.tracks.Count == 0;

        // We don't want to show the actual dopesheet when we have no tracks
        foreach (var panel in m_emptyPanels)
            panel.AllowRender = defaultTrack;

        if (m_emptyBtnDopeSheet != null)
        {
            m_emptyBtnDopeSheet.RequestDisabled        = !defaultTrack; // this also changes for trackPanel below
            m_emptyBtnTrackPanel.RequestDisabled       = !defaultTrack;
        }
        Hierarchy.AllowRender        = !defaultTrack;
        Hierarchy.HandleMouseEvents  = !defaultTrack;
        m_trackPanelHeader.SetEnabled(!defaultTrack);
        UpdateTrackPanelButtons();
        Tracks.IsLayoutEmpty = defaultTrack;

        // If there are no tracks, clear the currently selected keyframe.
        // It may not belong to the sequence if the user has just created a new sequence.
        if (defaultTrack)
            HeadPin.Key = 0;

        if (defaultTrack)
            EnableAnimCurveMode(false);

        if (m_animCurveModeButton is not null)
            m_animCurveModeButton.Deactivated = defaultTrack;
        
        OnTracksUpdated.Throw(Items);
    }

    private void UpdateEvents(GMSequence _seq)
    {
        if (m_ignoreEvent) return;
        RequireRender = true;

        if (m_events != null)
        {
            // Events are always rebuilt from scratch, removing the first entry until none are
            // left, so stale events never outlive a change to the sequence.
            while (m_events.Count > 0)
                RemoveEvent(m_events[0]);
        }

        // A sequence without an event track simply ends up with no events shown.
        if (_seq.events?.Keyframes is null) return;
        foreach (var key in _seq.events.Keyframes)
            AddEvent(key.Key, key.GetValue(0));
    }

    private void UpdateMoments(GMSequence _seq)
    {
        if (m_ignoreMoment) return;

        RequireRender = true;
        if (m_moments != null)
        {
            while (m_moments.Count > 0)
                RemoveMoment(m_moments[0]);
        }

        if (_seq.moments?.Keyframes is null) return;
        foreach (var key in _seq.moments.Keyframes)
            AddMoment(key.Key, key.GetValue(0));
    }


    protected void Head_Changed(object _sender, PropertyChangedEventArgs _e)
    {
        // Head moves made from code while m_ignoreHead is set are not pushed back into the
        // sequence.
        if (m_ignoreHead) return;

        if (_e.PropertyName == nameof(DopeSheetPin.Key))
        {
            m_ignoreHead = true;
            var head = (DopeSheetPin)_sender;
            // Setting headPosition raises a "headPosition" change, which UpdateHead ignores
            // because m_ignoreHead is already set.
            Sequence.headPosition = head.Key;

            if (m_textSequenceHead != null)
                m_textSequenceHead.Value = head.Key / TimeUnitsMultiplier;

            ((SequenceDopeSheetHierarchy)Hierarchy).ResetTrackDeltas();

            m_ignoreHead = false;
        }
    }

    public bool DeleteKey(SequenceDopeSheetKey _key)
    {
        if (_key is null)
            return false;

        // IgnoreChange is saved and restored rather than cleared, so a nested call does not end an
        // outer suppression early; UpdateTracks then refreshes once after the edit.
        var previousIgnoreChange = IgnoreChange;
        IgnoreChange = true;
        OnBeforeModifySequence.Throw();
        var ret = _key.Track.adapter<GMTrackAdapter>().removeKeyframe(_key.Key);
        IgnoreChange = previousIgnoreChange;

        UpdateTracks(Sequence);
        OnAfterModifySequence.Throw();

        return ret;
    }

    public void DeleteSelectedKeys()
    {
        if (SelectedKeys is null) return;

        // Only dope sheet keys are deleted; any other selected items are left alone, and an empty
        // result does nothing.
        var keys = SelectedKeys.OfType<SequenceDopeSheetKey>().ToList();
        if (keys.Count == 0) return;

        var previousIgnoreChange = IgnoreChange;
        IgnoreChange = true;
        OnBeforeModifySequence.Throw();


        // The undo action records the tracks of all deleted keys, duplicates included, so undo
        // restores each of those tracks.
        UndoManager.DoUndoableAction("Delete keys",
                                     keys.Select(_k => _k.Track).ToList(),
                                     () =>
                                     {
                                         foreach (var key in keys)
                                             key.Track.adapter<GMTrackAdapter>().removeKeyframe(key.Key);
                                     });

        Tracks.DeselectAll(); // Removing a key this way doesn't trigger HandleKeyTextfieldsIfRequired()

        IgnoreChange = previousIgnoreChange;

        UpdateTracks(Sequence);
        OnAfterModifySequence.Throw();
    }

    public void CutSelectedKeys()
    {
        // Copy has to run first, since the delete clears the selection the copy reads.
        CopySelectedKeys();
        DeleteSelectedKeys();
    }

    public void CopySelectedKeys()
    {
        // Nothing is copied when no keys are selected, so the previous clipboard contents are
        // kept.
        if (SelectedKeys.Count == 0)
            return;

        m_keyClipboard.Clear();
        // The foreach casts every selected key to SequenceDopeSheetKey, so the selection must hold
        // only that type.
        foreach (SequenceDopeSheetKey kEntry in SelectedKeys)
        {
            if (kEntry is not null)
                m_keyClipboard.AddKey(kEntry.Track, kEntry.Keyframe);
        }

        // Copied keys are processed once, after every entry has been added.
        m_keyClipboard.ProcessCopiedKeys();
    }


    /// <summary>
    /// Selected hierarchy nodes take priority as paste targets. Only when none are selected are
    /// tracks looked up by the copied track IDs, and IDs not in m_modelMap are skipped, so the
    /// result can be empty.
    /// </summary>
    public IList<IDopeSheetModel> GetTargetTracksForKeyPasting()
    {
        IList<IDopeSheetModel> tracks = null;

        // We need to find the tracks on which to paste these.
        // First, obvious tracks with the same ID.
        // If we don't find those... try finding the tracks of the same name

        // If there are selected tracks, these will be overwritten
        // with the incoming keys, regardless.
        var selectedTracks = Hierarchy.SelectedNodes;
        if (selectedTracks is not null)
        {
            tracks = selectedTracks
                     .Select(_node => _node.Tag as IDopeSheetModel)
                     .Where(_model => _model is not null)
                     .ToList();
        }


        if (tracks is null || tracks.Count == 0)
        {
            tracks = new List<IDopeSheetModel>();
            foreach (var entry in m_keyClipboard.Entries)
            {
                SequenceTrackModel id_track;
                m_modelMap.TryGetValue(entry.TrackId, out id_track);
                if (id_track is not null)
                    tracks.Add(id_track);
            }
        }

        return tracks;
    }

    #endregion
}
