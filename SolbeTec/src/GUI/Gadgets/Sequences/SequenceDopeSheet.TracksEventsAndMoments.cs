/*
 * Runs dope-sheet commands on a sequence's tracks (paste, delete, parameter deltas, keyed-track
 * lookups) and manages the event and moment pins on the timeline. Pasting and deleting duplicate
 * or collect tracks and apply the change through the UndoManager. Event and moment pins live both
 * in m_events/m_moments and in Tracks. Every pin edit, move or delete calls SaveEventPins or
 * SaveMomentPins, which rebuild a keyframe store from the pins and replace the sequence's store
 * only when it differs. RecurseHierarchy turns the track tree into dope-sheet models and reuses
 * cached ones from m_modelMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;


using SequenceHelper = SolbeTec.Sequences.SequenceHelper;

namespace SolbeTec.GUI.Gadgets.Sequences
{
  public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
  {
    #region SequenceHierarchy

    /// <summary>
    /// Works in two passes: non-parameter tracks are duplicated next to the copied track that sits
    /// highest in the hierarchy, then each parameter track is duplicated onto every target track
    /// that accepts it. _targetTracks is the caller's list and may be cleared and refilled here.
    /// </summary>
    public void PasteTracks (List<GMBaseTrack> _copiedTracks, List<GMBaseTrack> _targetTracks)
    {
      // Each paste works on a fresh copy made by the track adapter; the copy keeps the source name
      // and runs PostDeserialise against the current project before it is inserted.
      Func<GMBaseTrack, GMBaseTrack> duplicate = (_copiedTrack) =>
      {
        var copiedParameterTrackToAdd = _copiedTrack.adapter<GMTrackAdapter>().duplicate();
        copiedParameterTrackToAdd.name = _copiedTrack.name;
        copiedParameterTrackToAdd.PostDeserialise(ProjectManager.Current);
        return copiedParameterTrackToAdd;
      };

      var rootKey = HeadPin.Key;

      // Get our track types to consider.
      var hasParameterTracks = _copiedTracks.Any
        (
          i =>
          {
            return i.adapter<GMTrackAdapter>().isParameterTrack;
          }
        );

      var hasNonParameterTracks = _copiedTracks.Any
        (
          i =>
          {
            return !i.adapter<GMTrackAdapter>().isParameterTrack;
          }
        );

      List<GMBaseTrack> copiedTracksToAdd = new List<GMBaseTrack>();

      // We want to add copied non-parameter tracks above the selected track.
      var selectedTrack = _copiedTracks.Count == 0 ? null : _copiedTracks.First();
      // The lowest indexInHierarchy wins, so copied tracks at indices 5, 2 and 7 select the one at
      // 2; because the test is a strict <, the first of equal indices is kept.
      var minHierarchyIdx = int.MaxValue;
      if (_copiedTracks != null && _copiedTracks.Any())
      {
        foreach (var copiedTrack in _copiedTracks)
        {
          var hierarchyIdx = copiedTrack.adapter<GMTrackAdapter>().indexInHierarchy();
          if (hierarchyIdx < minHierarchyIdx)
          {
            selectedTrack = copiedTrack;
            minHierarchyIdx = hierarchyIdx;
          }
        }
      }

      // Paste copied track(s).
      foreach (var copiedTrack in _copiedTracks)
      {
        // Null entries and parameter tracks are skipped here; parameter tracks are handled in the
        // second pass below.
        if ((copiedTrack != null) && !copiedTrack.adapter<GMTrackAdapter>().isParameterTrack)
        {
          if (selectedTrack != null)
          {
            // There are three placements: into the selected track's parent track when it allows
            // children, into the owning sequence when the parent is a GMSequence, or appended to
            // this sheet's Sequence when nothing was selected. If the parent exists but matches
            // neither case, the copy is not added.
            if ((selectedTrack.parentTrack != null) && selectedTrack.parentTrack.adapter<GMTrackAdapter>().allowChildren)
            {
              // Parent to selected track's parent.
              var copiedTrackToAdd = duplicate(copiedTrack);
              copiedTracksToAdd.Add(copiedTrackToAdd);
              int ourIndex = selectedTrack.parentTrack.adapter<GMTrackAdapter>().indexOf(selectedTrack);
              // An index of -1 (selected track not found) falls back to 0, so the copy goes to the
              // top of the parent's list; otherwise it is inserted at the selected track's current
              // position, recomputed for each copy.
              if (ourIndex == -1)
                ourIndex = 0;

              selectedTrack.parentTrack.adapter<GMTrackAdapter>().insertTrack(copiedTrackToAdd, ourIndex);
              // A copy placed under a parent track takes that parent's colour; copies placed
              // directly in the sequence keep their own.
              copiedTrackToAdd.trackColour = selectedTrack.parentTrack.trackColour;
            }
            else if ((selectedTrack.parent != null) && (selectedTrack.parent is GMSequence))
            {
              // Parent to Sequence.
              var copiedTrackToAdd = duplicate(copiedTrack);
              copiedTracksToAdd.Add(copiedTrackToAdd);
              int ourIndex = selectedTrack.parent.adapter<GMSequenceAdapter>().indexOf(selectedTrack);
              if (ourIndex == -1)
                ourIndex = 0;

              selectedTrack.parent.adapter<GMSequenceAdapter>().insertTrack(copiedTrackToAdd, ourIndex);
            }
          }
          else
          {
            // Parent to Sequence.
            var copiedTrackToAdd = duplicate(copiedTrack);
            copiedTracksToAdd.Add(copiedTrackToAdd);
            Sequence.adapter<GMSequenceAdapter>().addTrack(copiedTrackToAdd);
          }
        }
      }

      // With a mixed clipboard, the newly pasted tracks become both the selection and the targets,
      // so the parameter tracks land on those copies instead of the tracks that were selected
      // before.
      if (hasNonParameterTracks && hasParameterTracks)
      {
        DeselectAll();
        _targetTracks.Clear();

        foreach (var copiedTrackToAdd in copiedTracksToAdd)
        {
          SelectTrack(copiedTrackToAdd, true, true);
          _targetTracks.Add(copiedTrackToAdd);
        }
      }

      // Paste copied parameter tracks onto the target tracks.
      foreach (var copiedTrack in _copiedTracks)
      {
        if ((copiedTrack != null) && copiedTrack.adapter<GMTrackAdapter>().isParameterTrack)
        {
          // The copied parameter track is duplicated separately for each target, so one parameter
          // track pasted onto three targets makes three copies.
          foreach (var targetTrackToConsider in _targetTracks)
          {
            // A target that accepts parameters receives the copy itself; only when it does not is
            // its parent track tried. If tryAddParameterTrack refuses, that duplicate is dropped.
            // Both branches take the colour of the target track, not of its parent.
            if (targetTrackToConsider.adapter<GMTrackAdapter>().allowParameters)
            {
              var copiedParameterTrackToAdd = duplicate(copiedTrack);

              if (targetTrackToConsider.adapter<GMTrackAdapter>().tryAddParameterTrack(copiedParameterTrackToAdd))
              {
                copiedParameterTrackToAdd.trackColour = targetTrackToConsider.trackColour;
                continue;
              }
            }
            else if (targetTrackToConsider.parentTrack != null && targetTrackToConsider.parentTrack.adapter<GMTrackAdapter>().allowParameters)
            {
              var copiedParameterTrackToAdd = duplicate(copiedTrack);

              if (targetTrackToConsider.parentTrack.adapter<GMTrackAdapter>().tryAddParameterTrack(copiedParameterTrackToAdd))
              {
                copiedParameterTrackToAdd.trackColour = targetTrackToConsider.trackColour;
                continue;
              }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Deletes the selected tracks in one undoable action named "Delete tracks". A selected
    /// creation track is emptied and reseeded rather than removed.
    /// </summary>
    public void DeleteSelectedTracks ()
    {
      if ((SelectedTracks == null) || (SelectedTracks.Count == 0))
      {
        return;
      }
      else
      {
        // The previous IgnoreChange value is restored at the end rather than set to false, so a
        // call nested in another suppressed change keeps the outer setting; the sheet is then
        // refreshed once through UpdateTracks.
        var setIgnore = IgnoreChange;
        IgnoreChange = true;

        OnBeforeModifySequence.Throw();

        var tracksToDelete = SelectedTracks.Cast<SequenceTrackModel>().ToList();
        // This list of resources goes to DoUndoableAction together with the delete; the capacity
        // of two per track is only an initial size.
        IList<ResourceBase> artefactsToDelete = new List<ResourceBase>(tracksToDelete.Count * 2);

        foreach (var t in tracksToDelete)
        {
          // A creation track is recorded itself because it stays and has its keyframes replaced;
          // any other track records its parent track, whose child list the removal changes. Child
          // tracks are added recursively in both cases.
          if (t.Track.adapter<GMParameterTrackAdapter>()?.isCreationTrack() ?? false)
          {
            artefactsToDelete.AddXNull(t.Track);
          }
          else if (t.Track.adapter<GMTrackAdapter>().parentTrack != null)
          {
            artefactsToDelete.AddXNull(t.Track.adapter<GMTrackAdapter>().parentTrack);
          }

          SequenceHelper.GetAllChildTracksRecursive(t.Track, artefactsToDelete);
        }

        // The sequence is included because removing a top-level track changes its track list.
        artefactsToDelete.Add(Sequence);

        // The loop runs backwards from the count taken at the start, so the embedded anim curves
        // appended during the loop lie past that range and are never visited themselves.
        for (int i = artefactsToDelete.Count - 1; i > -1; i--)
        {
          if (artefactsToDelete[i] is GMRealTrack rt && rt.keyframes != null)
          {
            foreach (var kf in rt.keyframes.Keyframes)
            {
              foreach (var c in kf.Channels)
              {
                if (c.Value?.EmbeddedAnimCurve != null)
                {
                  artefactsToDelete.Add(c.Value.EmbeddedAnimCurve);
                }
              }
            }
          }
        }

        // Distinct drops repeats, such as one parent recorded for two sibling tracks or the same
        // child track reached twice.
        UndoManager.DoUndoableAction
          (
            "Delete tracks",
            artefactsToDelete.Distinct(),
            () =>
            {
              // Tracks whose adapter forbids modification are skipped without notice, although
              // their resources are still in the list given to the undo manager.
              foreach (var t in tracksToDelete)
              {
                var track = t.Track.adapter<GMTrackAdapter>();
                if (!track.allowModify)
                  continue;

                // A creation track is not removed: its deltas are reset, it is marked as a
                // creation track again, and its keyframes are replaced with creation keyframes at
                // the head pin's key.
                if (t.Track.adapter<GMParameterTrackAdapter>()?.isCreationTrack() ?? false)
                {
                  ResetTrackDeltas(t.Track as GMBaseTrack);
                  t.Track.isCreationTrack = true;
                  track.removeAllKeyframes();
                  track.setCreationKeyframes(HeadPin.Key);
                }
                else
                {
                  ResetTrackDeltas(t.Track as GMBaseTrack);
                  track.removeFromParent();
                }
              }
            }
          );


        Tracks.DeselectAll();
        IgnoreChange = setIgnore;
        UpdateTracks(Sequence);
        OnAfterModifySequence.Throw();
      }
    }

    /// <summary>
    /// Finds the parameter track named _paramName on _track and forwards the channel value to the
    /// hierarchy. It returns quietly when _track is null or has no such parameter, and it expects
    /// Hierarchy to be a SequenceDopeSheetHierarchy.
    /// </summary>
    public void CanvasItemParameterDeltasUpdated(GMBaseTrack _track, string _paramName, int _channel, object _value)
    {
      GMParameterTrack parameterTrack = _track?.adapter<GMTrackAdapter>().getParameterByName(_paramName);
      if (parameterTrack == null)
        return;
      var hierarchy = Hierarchy as SequenceDopeSheetHierarchy;
      hierarchy.UpdateParameterDelta(parameterTrack, _channel, _value);
    }
    
    /// <summary>
    /// Only parameter tracks that have a parent track are handled. OnTrackDeltaUpdated is raised
    /// with the parent and the parameter name, and then the modified status of both tracks is
    /// refreshed.
    /// </summary>
    public void TrackParameterDeltasUpdated(GMBaseTrack _paramTrack, int _channel, object _value)
    {
      GMBaseTrack track = _paramTrack.parentTrack;
      if (track != null)
      {
        OnTrackDeltaUpdated.Throw(track, _paramTrack.name, _channel, _value);
        var hierarchy = Hierarchy as SequenceDopeSheetHierarchy;
        hierarchy.UpdateTrackModifiedStatus(track);
        hierarchy.UpdateTrackModifiedStatus(_paramTrack);
      }
    }

    public void ResetTrackDeltas(GMBaseTrack _track = null)
    {
      var hierarchy = Hierarchy as SequenceDopeSheetHierarchy;
      hierarchy.ResetTrackDeltas(_track);
    }

    /// <summary>
    /// Collects the distinct tracks owning the selected keys, in the order each one is first met
    /// among SelectedKeys.
    /// </summary>
    public List<GMBaseTrack> GetSelectedKeyTracks ()
    {
      List<GMBaseTrack> tracksWithKeys = new List<GMBaseTrack>();
      
      foreach(var key in SelectedKeys)
      {
        var ownerTrack = (key.OwnerTrack as SequenceTrackModel).Track;
        if (!tracksWithKeys.Any(i => i == ownerTrack))
          tracksWithKeys.Add(ownerTrack);
      }
      
      return tracksWithKeys;
    }
    
    /// <summary>
    /// SaveKeyframes runs once per owning track, even when several selected keys belong to the same
    /// track.
    /// </summary>
    public void UpdateSelectedKeyTracks()
    {
      var updateTracks = new List<SequenceTrackModel>();
      foreach(var key in SelectedKeys)
      {
        if (!updateTracks.Any(i => i == key.OwnerTrack))
          updateTracks.Add(key.OwnerTrack as SequenceTrackModel);
      }

      foreach (var track in updateTracks)
      {
        track.SaveKeyframes();
      }
    }
    
    #endregion
    #region Events + Moments

    /// <summary>
    /// Creates m_events on first use. The new pin is wired to the event handlers and registered
    /// both in m_events and in Tracks; RemoveEvent undoes both registrations.
    /// </summary>
    private EventPin AddEvent(float _pin, MessageEventKeyframe _ev)
    {
      if (m_events == null)
        m_events = new List<EventPin>();

      var pin = new EventPin(WindowInterface, Sequence)
      {
        Key = _pin,
        Event = _ev
      };

      pin.OnUpdated.DoEveryTime(Event_Updated);
      pin.OnDeleted.DoEveryTime(Event_Deleted);
      pin.OnMoved.DoEveryTime(EventPin_Moved);
      pin.OnRightClick.DoEveryTime(Pin_RightClicked);
      m_events.Add(pin);

      Tracks.AddPin(pin);
      return pin;
    }

    private MomentPin AddMoment(float _pin, MomentsEventKeyframe _ev)
    {
      if (m_moments == null)
        m_moments = new List<MomentPin>();

      var pin = new MomentPin(WindowInterface, Sequence)
      {
        Key = _pin,
        Moment = _ev
      };

      pin.OnUpdated.DoEveryTime(Moment_Updated);
      pin.OnDeleted.DoEveryTime(Moment_Deleted);
      pin.OnMoved.DoEveryTime(MomentPin_Moved);
      pin.OnRightClick.DoEveryTime(Pin_RightClicked);
      m_moments.Add(pin);

      Tracks.AddPin(pin);
      return pin;
    }

    private void RemoveEvent(EventPin _ev)
    {
      Tracks.RemovePin(_ev);
      if (m_events != null)
        m_events.Remove(_ev);
      // The pin is taken out of Tracks and the list before Destroy is called on it.
      _ev.Destroy();
    }

    private void RemoveMoment(MomentPin _moment)
    {
      Tracks.RemovePin(_moment);
      if (m_moments != null)
        m_moments.Remove(_moment);
      _moment.Destroy();
    }

    /// <summary>
    /// While m_ignoreEvent is set during the undoable store assignment, these handlers return at
    /// once, so a callback raised then does not start another save.
    /// </summary>
    private void Event_Updated(EventPin _pin)
    {
      if (m_ignoreEvent)
        return;

      SaveEventPins("Changed raised events");
    }

    private void EventPin_Moved()
    {
      if (m_ignoreEvent)
        return;

      SaveEventPins("Moved raised events");
    }

    private void Event_Deleted(EventPin _pin)
    {
      if (m_ignoreEvent)
        return;

      // The pin is removed first, so the rebuilt store no longer holds its keyframe and the save
      // records the deletion.
      RemoveEvent(_pin);
      SaveEventPins("Delete raised event");
    }
    
    private void Moment_Updated(MomentPin _pin)
    {
      if (m_ignoreMoment)
        return;

      SaveMomentPins("Changed raised Moments");
    }
    
    private void MomentPin_Moved()
    {
      if (m_ignoreMoment)
        return;

      SaveMomentPins("Moved raised Moment");
    }

    private void Moment_Deleted(MomentPin _pin)
    {
      if (m_ignoreMoment)
        return;

      RemoveMoment(_pin);
      SaveMomentPins("Delete raised Moment");
    }

    /// <summary>
    /// Gathers every event and moment pin that shares the clicked pin's key or contains the mouse
    /// position, then opens a context menu with one entry per timeline pin. Choosing an entry
    /// begins editing that pin; events and moments get different icons.
    /// </summary>
    private void Pin_RightClicked(DopeSheetPin _pin)
    {
      var pinsUnderMouse = new List<DopeSheetPin>();

      var pos = new point(WindowManager.MouseX, WindowManager.MouseY);
      if (m_events != null)
      {
        foreach (var e in m_events)
        {
          if (e.Key == _pin.Key || e.Contains(pos.x, pos.y))
            pinsUnderMouse.Add(e);
        }
      }

      if (m_moments != null)
      {
        foreach (var e in m_moments)
        {
          if (e.Key == _pin.Key || e.Contains(pos.x, pos.y))
            pinsUnderMouse.Add(e);
        }
      }

      var m = new ContextMenu();
      m.StyleName = "context_menu";

      foreach (var pin in pinsUnderMouse)
      {
        if (pin is DopeSheetTimelinePin)
        {
          var icon = (pin as EventPin) != null ? "[\"dope_sheet_icon_font\", \"ds_add_label\"]" : "[\"dope_sheet_icon_font\", \"ds_trackpanel_event\"]";
          var item = m.AddEntry((pin as DopeSheetTimelinePin).LabelText, icon, null, delegate ()
          {
            if (pin as EventPin != null)
              (pin as EventPin)?.BeginEdit();
            else if (pin as MomentPin != null)
              (pin as MomentPin)?.BeginEdit();
          });

          if (item != null)
          {
            item.IconFlags = eImageFlags.Centre;
            item.VectorIconSize = new GUIAlignmentInput(13, eGUIAlignmentMode.Pixel);
          }
        }
      }

      m.ActivateMenuAtMousePos(this as GUIBase);
    }

    /// <summary>
    /// Rebuilds a MessageEventKeyframe store from the pins. Pins with a null event or an empty
    /// event list are removed from the sheet as they are met, which is why the loop walks a ToList
    /// copy of m_events.
    /// </summary>
    private void SaveEventPins(string _description)
    {
      var ow = Owner as IProvideIDE;
      if (ow != null)
        UndoManager.SetContext(ow);

      var store = new KeyframeStore<MessageEventKeyframe>();

      foreach (var ev in m_events.ToList())
      {
        if (ev.Event != null && ev.Event.Events?.Any() == true)
          store.Add(ev.Key, 0, ev.Event);
        else
          RemoveEvent(ev);
      }

      bool requiresUndo = false;

      var ekf = Sequence.events.Keyframes;
      var nkf = store.Keyframes;

      // Keyframes are compared index by index. For example, existing keys 10 and 20 against pin
      // keys 10 and 25 differ at index 1, so the store is replaced; a change in count, a null
      // existing Events, or a different event list also forces the replacement.
      if (ekf == null || ekf.Count != nkf.Count)
        requiresUndo = true;
      else
      {
        for (int i = 0; i < ekf.Count(); i++)
        {
          var k = ekf[i];
          var n = nkf[i];

          var kev = k.GetValue();
          var nev = n.GetValue();

          if (k.Key != n.Key || kev.Events == null || !kev.Events.SequenceEqual(nev.Events))
          {
            requiresUndo = true;
            break;
          }
        }
      }

      if (requiresUndo)
      {
        // The flag is raised only around the assignment, so pin callbacks fired by it return early
        // instead of saving again.
        UndoManager.DoUndoableAction
          (
            _description,
            BoundObject,
            () =>
            {
              m_ignoreEvent = true;
              Sequence.events = store;
              m_ignoreEvent = false;
            },
            Owner
          );
      }
    }
    
    /// <summary>
    /// Works like SaveEventPins for moments, except that the undo context is set only when a change
    /// is actually recorded.
    /// </summary>
    private void SaveMomentPins(string _description)
    {
      var ow = Owner as IProvideIDE;

      var store = new KeyframeStore<MomentsEventKeyframe>();

      foreach (var pin in m_moments.ToList())
      {
        if (pin.Moment != null && pin.Moment.Events?.Any() == true)
          store.Add(pin.Key, 0, pin.Moment);
        else
          RemoveMoment(pin);
      }

      bool requiresUndo = false;

      var ekf = Sequence.moments.Keyframes;
      var nkf = store.Keyframes;

      if (ekf == null || ekf.Count != nkf.Count)
        requiresUndo = true;
      else
      {
        for (int i = 0; i < ekf.Count(); i++)
        {
          var k = ekf[i];
          var n = nkf[i];

          var kev = k.GetValue();
          var nev = n.GetValue();

          if (k.Key != n.Key || kev.Events == null || !kev.Events.SequenceEqual(nev.Events))
          {
            requiresUndo = true;
            break;
          }
        }
      }

      if (requiresUndo)
      {
        if (ow != null)
          UndoManager.SetContext(ow);

        UndoManager.DoUndoableAction
          (
            _description,
            BoundObject,
            () =>
            {
              m_ignoreMoment = true;
              Sequence.moments = store;
              m_ignoreMoment = false;
            },
            Owner
          );
      }
    }

    #endregion

    /// <summary>
    /// Looks for a pin whose key matches exactly; if none exists, a pin with an empty event list is
    /// created. Such a pin is dropped by the next SaveEventPins unless the edit adds events to it.
    /// </summary>
    public void BeginEditEvent(float _key)
    {
      var pin = m_events?.FirstOrDefault(_mpin => _mpin.Key == _key);

      if (pin == null)
      {
        var evtKF = new MessageEventKeyframe();
        evtKF.Events = new List<string>();
        pin = AddEvent(_key, evtKF);
      }

      if (pin != null)
        pin.BeginEdit();
    }

    /// <summary>
    /// Same lookup and fallback as BeginEditEvent, using moment pins and a ResourceList for the
    /// events.
    /// </summary>
    public void BeginEditMoment(float _key)
    {
      var pin = m_moments?.FirstOrDefault(_mpin => _mpin.Key == _key);

      if (pin == null)
      {
        var evtKF = new MomentsEventKeyframe();
        evtKF.Events = new ResourceList<string>();
        pin = AddMoment(_key, evtKF);
      }

      if (pin != null)
        pin.BeginEdit();
    }

    /// <summary>
    /// m_undoaction holds the open action's id until EndUndo closes it.
    /// </summary>
    private void BeginUndo(string description)
    {
      m_undoaction = UndoManager.StartUndoableAction(description, BoundObject);
    }

    private void EndUndo()
    {
      // With no open action this does nothing, and resetting to Guid.Empty afterwards makes a
      // second EndUndo call harmless.
      if (m_undoaction == Guid.Empty)
        return;

      UndoManager.EndUndoableAction(m_undoaction);
      m_undoaction = Guid.Empty;
    }

    /// <summary>
    /// Builds the model list for _children in their order and reuses models cached in m_modelMap by
    /// track. A new model takes its colour, colour inheritance, and locked and hidden state from
    /// the track and its modifiers.
    /// </summary>
    public List<IDopeSheetModel> RecurseHierarchy(IDopeSheetModel _parent, IReadOnlyList<GMBaseTrack> _children)
    {
      var sequence = Sequence;
      List<IDopeSheetModel> retValue = new List<IDopeSheetModel>();

      for (int i = 0; i < _children.Count; i++)
      {
        var childTrack = _children[i];
        SequenceTrackModel model;

        if (!m_modelMap.TryGetValue(childTrack, out model))
        {
          model = new SequenceTrackModel(sequence, childTrack, this);
          model.Parent = _parent;
          model.TrackColour = new Colour(childTrack.trackColour);
          model.InheritTrackColour = childTrack.inheritsTrackColour;
          model.IsLocked = childTrack.adapter<GMTrackAdapter>().hasModifier<LockedModifier>();
          model.IsHidden = childTrack.adapter<GMTrackAdapter>().hasModifier<InvisibleModifier>();
          m_modelMap.Add(childTrack, model);
        }
        else if (model.Parent != _parent)
        {
          // A cached model that has moved is first taken out of its old parent's Children.
          // DontThrowChanged is set while the list is reassigned, so that reassignment does not
          // raise a change.
          if (model.Parent != null)
          {
            var list = model.Parent.Children;
            list.Remove(model);
            // The cast goes through object and assumes that every parent model is a
            // SequenceTrackModel.
            var parent = (SequenceTrackModel)(object)model.Parent;
            parent.DontThrowChanged = true;
            model.Parent.Children = list;
            parent.DontThrowChanged = false;
          }

          model.Parent = _parent;
        }

        // A model bound to a different object is rebound; only when it is already bound to this
        // track are its children rebuilt recursively, with change notifications held back while
        // Children is replaced.
        if (ReferenceEquals(model.BoundObject, childTrack) == false)
        {
          model.BindModelObject(childTrack);
        }
        else
        {
          var grandChildren = childTrack.tracks;
          if (grandChildren != null && grandChildren.Count > 0)
          {
            model.DontThrowChanged = true;
            model.Children = RecurseHierarchy(model, grandChildren);
            model.DontThrowChanged = false;
          }
        }
        retValue.Add(model);
      }

      return retValue;
    }

    /// <summary>
    /// A null or empty search leaves _results untouched; otherwise the term is lower-cased before
    /// the recursive search over Items.
    /// </summary>
    public void SearchTracks(string _searchStr, ref IList<IDopeSheetModel> _results)
    {
      if (string.IsNullOrEmpty(_searchStr))
        return;

      var searchTerm = _searchStr.ToLower();
      SearchTracksRecursive(Items, searchTerm, ref _results);
    }
  }
}
