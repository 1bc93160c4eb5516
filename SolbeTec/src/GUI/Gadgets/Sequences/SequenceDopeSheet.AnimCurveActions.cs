/*
 * Anim-curve actions for the sequence dope sheet operate on the track stored in
 * m_animCurveModeCurrentTrack through its GMParameterTrackAdapter. A context menu enables each
 * curve entry according to the adapter's curve state. From that menu the user can embed or convert
 * a curve, turn it back into keys, export an embedded curve as a project resource, or pick an
 * external curve. Picking runs Menu_SetToExternalAnimCurve, then ShowAnimCurveBrowserForTrack,
 * then AssignExternalAnimCurve, which asks for confirmation when the curve has too few channels.
 * One confirm dialog at a time is kept in m_dialog, and Destroy releases the editor, dialogs,
 * models and event listeners.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
  public partial class SequenceDopeSheet : Dope_Sheet.DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
  {
    private static Colour s_overlayColour = new Colour(0x80000000);
    private static Colour s_panelColour = new Colour(0xff808080);

    public ContextMenu AnimCurve_BuildContextMenu()
    {
      var menu = new ContextMenu();

      // The range entry opens the range dialog at the top-left corner of the tracks area and does
      // nothing while no curve editor is open.
      var MI_assignRange = menu.AddLocalisedEntry("AnimCurve_SetRange", () =>
      {
        var f = Tracks.AbsoluteContentRect;
        point p = new point(f.left, f.top);
        m_animCurveModeEditor?.ShowRangeDialog(p);
      });

      //------------------------------------------------------------------------------
      var adapter = m_animCurveModeCurrentTrack?.adapter<GMParameterTrackAdapter>();
      bool isLocked = adapter?.hasModifier<LockedModifier>() ?? false;
      // When the track already uses an external curve, the convert entry offers to embed it
      // instead.
      var convertLabel = adapter is not null && adapter.hasExternalAnimCurve() ? "SequenceEditor_AnimCurve_EmbedCurve" : "SequenceEditor_AnimCurve_ConvertToCurve";

      var MI_convertToCurve = menu.AddLocalisedEntry(convertLabel, AnimCurve_ConvertToCurve);
      var MI_setToExCurve = menu.AddLocalisedEntry("ContextMenu_SetToAnimCurve", Menu_SetToExternalAnimCurve);
      var MI_convertToKeys = menu.AddLocalisedEntry("ContextMenu_ConvertToKeys", AnimCurve_ConvertToKeys);
      var MI_exportAnimCurve = menu.AddLocalisedEntry("ContextMenu_ExportEmbeddedAnimCurve", Menu_ExportAnimCurve);

      // Without an adapter, or on a locked track, all four curve entries are disabled; the range
      // entry stays active.
      if (adapter is null || isLocked)
      {
        MI_convertToCurve.Deactivated =
        MI_convertToKeys.Deactivated =
        MI_setToExCurve.Deactivated =
        MI_exportAnimCurve.Deactivated = true;
      }
      else
      {
        // For example, a track with an embedded curve gets convert disabled, while convert-to-keys
        // and export stay enabled; set-to-external is never disabled in this branch.
        MI_convertToCurve.Deactivated = adapter.hasEmbeddedAnimCurve();
        MI_convertToKeys.Deactivated = !adapter.hasAnimCurve();
        MI_exportAnimCurve.Deactivated = !adapter.hasEmbeddedAnimCurve();
      }

      // The menu destroys itself once it becomes inactive, so callers get a fresh menu per call
      // and must not reuse one after it closes.
      menu.OnActiveStateChange.DoEveryTime(_active =>
      {
        if (!_active)
        {
          menu.Destroy();
        }
      });

      return menu;
    }

    private void Menu_ExportAnimCurve()
    {
      this.ExportEmbeddedAnimCurve(m_animCurveModeCurrentTrack, 0.0f, Sequence.length);
    }

    /// <summary>
    /// Promotes the track's embedded curve to a standalone resource named from the sequence, parent
    /// track and track names, made unique in the project. The curve is detached from its parent and
    /// project before being added to the sequence's folder, or to the project root. If adding
    /// fails, the old parent and project are restored and the track is left untouched.
    /// </summary>
    internal void ExportEmbeddedAnimCurve(GMBaseTrack _track, float _keyStart, float _keyEnd)
    {
      var adapter = _track?.adapter<GMParameterTrackAdapter>();
      if (adapter is null)
        return;
      GMAnimCurve currCurve = adapter.getAnimCurve();
      if (currCurve is null || !currCurve.IsEmbedded)
        return;
      string newCurveName = Sequence.name + "_" + _track.parentTrack.name + "_" + _track.name;
      var project = Sequence.project;
      currCurve.name = project.MakeUniqueResourceName(newCurveName, currCurve.GetType());
      var oldParent = currCurve.parent;
      var oldProject = currCurve.project;
      currCurve.parent = null;
      currCurve.project = null;
      IResourceContainer container = Sequence.project;
      if (Sequence.parent is GMFolder)
      {
        container = Sequence.parent as GMFolder;
      }
      // Only do the big init stuff when the resource is successfully added
      if (project.AddResourceToProject(currCurve, container))
      {
        currCurve.PostDeserialise(project);
        currCurve.PostDuplicate(project);
      }
      else
      {
        currCurve.parent = oldParent;
        currCurve.project = oldProject;
        return;
      }
      // The end is clamped to the sequence length: start 2, end 30, length 20 gives a length of
      // 18. The export menu passes 0 and the full length.
      float keyLen = System.Math.Min(_keyEnd, Sequence.length) - _keyStart;
      adapter.setAnimCurve(_keyStart, keyLen, currCurve, false);
      Command.execute("select_resource_node", currCurve, true);
    }

    /// <summary>
    /// Opens a browser of anim curves scoped to the sequence, with a "new" entry but no "none"
    /// entry. New curves go in the same container and follow the same naming as exported ones.
    /// _result is called for every selected item whose tag is a curve.
    /// </summary>
    internal void ShowAnimCurveBrowserForTrack(GMBaseTrack Track, Action<GMAnimCurve> _result)
    {
      var ide = Owner as IProvideIDE;
      AssetExplorer _explorer = new AssetExplorer(ide, "SequenceEditor_SetTrackAnimCurve");
      ResourceListViewParams _params = new ResourceListViewParams(ide, new[] { typeof(GMAnimCurve) }, new[] { Sequence });
      _params.AddNone = false;
      _params.AddNew = true;
      string newCurveName = Sequence.name + "_" + Track.parentTrack.name + "_" + Track.name;
      _params.AddNewName = Sequence.project.MakeUniqueResourceName(newCurveName);
      _params.AddNewContainer = Sequence.parent as GMFolder ?? (IResourceContainer)Sequence.project;
      _params.AddNewResourceCallback = (ResourceBase _newRes) =>
      {
        var animCurve = _newRes as GMAnimCurve;
        if (animCurve is not null)
        {
          // Clearing first leaves the new curve with exactly the track's default linear channels.
          animCurve.channels?.Clear();
          Track.adapter<GMParameterTrackAdapter>()?.createDefaultAnimCurveChannelsForTrack(animCurve, eAnimCurveType.Linear, true);
          Command.execute("select_resource_node", animCurve, true);
        }
      };
      IList<ListViewItem> BrowserItems = ResourcesHelper.BuildResourceListView(_params, null);
      foreach (ListViewItem item in BrowserItems)
      {
        _explorer.AddChildGadget(item);
      }
      _explorer.FilterLabelCaption = "SequenceEditor_SetTrackAnimCurveFilter";
      _explorer.FilterLabelVisible = false;

      // Unlike the other adapter lookups this is not null-conditional, so the track must have a
      // parameter adapter; Menu_SetToExternalAnimCurve checks this before calling.
      int reqChannels = Track.adapter<GMParameterTrackAdapter>().getAnimCurveChannelCount();

      AssetExplorer.ItemSetChanged onListChanged = (IList<ListViewItem> items) =>
      {
        // nChannels counts curve items, not channels. With 5 curves, of which 2 have fewer
        // channels than required, the filter label shows 2 of 5 and the warning icon style.
        int nChannels = 0, nIncompat = 0;
        foreach (ListViewItem item in items)
        {
          var resItem = item.Tag as GMAnimCurve;
          if (resItem is not null)
          {
            nChannels++;
            if (resItem.channels.Count < reqChannels)
            {
              nIncompat++;
              item.AddWarningIcon("listview_warning_icon", "SequenceEditor_IncompatCurveTT");
            }
          }
        }
        _explorer.FilterLabelVisible = nIncompat > 0;
        _explorer.FilterIconStyle = (nIncompat > 0) ? "listviewexplorer_warning_icon" : null;
        if (nIncompat > 0)
        {
          _explorer.FilterLabelFilteredCount = nIncompat;
          _explorer.FilterLabelTotalCount = nChannels;
        }
      };
      _explorer.OnItemSetChanged.DoEveryTime(onListChanged);
      // The handler is also applied directly to the initial list so warnings appear before any
      // later change.
      onListChanged(BrowserItems);
      _explorer.OnItemSelected.DoEveryTime((ListViewItem _listItem) =>
      {
        var selRes = _listItem.Tag as GMAnimCurve;
        if (selRes is not null)
        {
          _result(selRes);
        }
      });
      _explorer.ActivateAtMouse(null);
    }

    private void Menu_SetToExternalAnimCurve()
    {
      if (m_animCurveModeCurrentTrack?.adapter<GMParameterTrackAdapter>() is not null)
      {
        SequenceTrackModel model = GetSequenceTrackModel(m_animCurveModeCurrentTrack);
        ShowAnimCurveBrowserForTrack(
            m_animCurveModeCurrentTrack,
            (GMAnimCurve curve) =>
            {
              // The duration runs from the first key to the last key, capped at the sequence end:
              // first key 1, last key 25, length 20 gives 19. The field is read when a curve is
              // picked, not when the browser opened.
              float lastKey = System.Math.Min(model.LastKeyOnTrack, Sequence.length);
              float dur = lastKey - model.FirstKeyOnTrack;
              AssignExternalAnimCurve(m_animCurveModeCurrentTrack, curve, model.FirstKeyOnTrack, dur);
            });
      }
    }

    private void DoAnimCurve_ConvertToKeys()
    {
      // Conversion needs both a current track and a working curve; the track is then set again
      // with true so the view rebuilds from the new keys.
      if (m_animCurveModeCurrentTrack is null || m_animCurveModeWorkingCurve is null)
      {
        return;
      }

      var adapter = m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>();
      if (adapter is not null)
      {
        adapter.convertAnimCurveToKeys();
        AnimCurve_SetCurrentTrack(m_animCurveModeCurrentTrack, true);
      }
    }

    private void AnimCurveModeCloseEditor()
    {
      // The reference is cleared after the close command so that later checks such as
      // TracksScrollWidthUpdated treat the editor as gone.
      ShowAnimCurveDisabledPanel(null);
      if (m_animCurveModeEditor is not null)
      {
        Command.execute("close_anim_curve_editor", m_animCurveModeEditor);
        m_animCurveModeEditor = null;
      }
    }

    private void TracksScrollWidthUpdated(float _newWidth)
    {
      if (m_animCurveModeEnabled && m_animCurveModeEditor is not null)
      {
        // Margins are recomputed only while anim-curve mode is on and an editor exists.
        AnimCurve_UpdateDisplayMargins();
      }
    }

    internal void ShowInvalidCurveDialog(GMBaseTrack _sourceTrack, GMAnimCurve _animCurve)
    {
      // Any open dialog is destroyed first, so only one confirm dialog exists at a time.
      m_dialog?.Destroy();
      m_dialog = null;
      m_dialog = ConfirmDialog.ShowDialog(
        "SeqCurveInvalidDialog",
        (ConfirmDialog.eResult _result) =>
        {
          if (_result == ConfirmDialog.eResult.Yes)
          {
            // On Yes, default channels are rebuilt only if the track and curve are both still
            // active and the track still uses this curve, using the curve's function as its type;
            // this path does not go through the undo manager.
            if (_sourceTrack.State == ResourceState.Active && _animCurve.State == ResourceState.Active)
            {
              var srcTrackAdapter = _sourceTrack.adapter<GMParameterTrackAdapter>();
              if (srcTrackAdapter?.getAnimCurve() == _animCurve)
              {
                srcTrackAdapter.createDefaultAnimCurveChannelsForTrack(_animCurve, (eAnimCurveType)_animCurve.function, true);
              }
            }
          }
        },
        null,
        "SeqDopeSheet_IncompCurveTitle",
        null,
        true,
        -1,
        null
      );
      if (m_dialog is not null)
      {
        m_dialog.StyleName = "confirm_dialog_extra_large";
        m_dialog.ButtonTipMessage_Yes = "SeqDopeSheet_InvalidCurveDetailOK";
        m_dialog.ButtonTipMessage_Cancel = "SeqDopeSheet_InvalidCurveDetailCancel";
        // The field is cleared only if the destroyed dialog is still the current one, so a newer
        // dialog stays tracked.
        m_dialog.OnDestroyed.DoEveryTime((GUIBase _g) =>
        {
          if (_g == m_dialog)
          {
            m_dialog = null;
          }
        });
      }
    }

    /// <summary>
    /// Returns silently for a missing adapter, a null curve, or an adapter that disallows curves. A
    /// curve with at least the required channel count is assigned directly in one undoable action.
    /// With fewer, for example 2 channels where the track needs 3, a confirm dialog appears.
    /// </summary>
    internal void AssignExternalAnimCurve(GMBaseTrack _track, GMAnimCurve _curve, float _key, float _length)
    {
      var adapter = _track?.adapter<GMParameterTrackAdapter>();
      if (adapter is null || _curve is null)
        return;
      if (!adapter.allowAnimCurve)
        return;

      int numReqChannels = adapter.getAnimCurveChannelCount();
      if (_curve.channels.Count < numReqChannels)
      {
        m_dialog?.Destroy();
        m_dialog = null;
        string[] fmtArgs = { _curve.name };
        m_dialog = ConfirmDialog.ShowDialog(
            "SeqCurveIncompatDialog",
            (ConfirmDialog.eResult _result) =>
            {
              if (_result == ConfirmDialog.eResult.Yes)
              {
                if (_track.State == ResourceState.Active && _curve.State == ResourceState.Active)
                {
                  // On Yes, and with both still active, channel rebuild and assignment happen in a
                  // single undoable action, so one undo reverts both.
                  UndoManager.DoUndoableAction("Assign external anim curve", _track, () =>
                  {
                    adapter.createDefaultAnimCurveChannelsForTrack(_curve, (eAnimCurveType)_curve.function, true);
                    adapter.setAnimCurve(_key, _length, _curve, false);
                  }, Owner);
                }
              }
            },
            "SeqDopeSheet_IncompCurveMsg1",
            "SeqDopeSheet_IncompCurveTitle",
            null,
            true,
            -1,
            fmtArgs
        );
        if (m_dialog is not null)
        {
          m_dialog.StyleName = "confirm_dialog_extra_large";
          m_dialog.ButtonTipMessage_Yes = "SeqDopeSheet_InvalidCurveDetailOK";
          m_dialog.ButtonTipMessage_Cancel = "SeqDopeSheet_IncompatCurveDetailCancel";
          m_dialog.OnDestroyed.DoEveryTime((GUIBase _g) =>
          {
            if (_g == m_dialog)
            {
              m_dialog = null;
            }
          });
        }
      }
      else
      {
        UndoManager.DoUndoableAction("Assign external anim curve", _track, () =>
        {
          adapter.setAnimCurve(_key, _length, _curve, false);
        }, Owner);
      }
    }

    public override void Destroy()
    {
      // The current track is cleared first so anim-curve mode state is released before the track
      // panel and base gadget are destroyed.
      AnimCurve_SetCurrentTrack(null, false);
      Tracks?.TrackPanel?.Destroy();
      if (m_blurTarget is not null)
      {
        m_blurTarget.Dispose();
        m_blurTarget = null;
      }
      m_dialog?.Destroy();
      m_dialog = null;
      m_menuTimeUnits?.Destroy();
      base.Destroy();
      // Models are disposed after the base teardown, then the map is emptied so no stale models
      // remain.
      foreach (var model in m_modelMap.Values)
      {
        model.Dispose();
      }
      m_modelMap.Clear();
      // Clearing listeners drops every subscriber held by these events once the sheet is gone.
      OnBeginTrackLink.ClearListeners();
      OnCompleteTrackLink.ClearListeners();
      OnAbortTrackLink.ClearListeners();
      OnAnimationCurveUpdated.ClearListeners();
      OnTracksUpdated.ClearListeners();
      OnPinSelected.ClearListeners();
      OnAnimationCurveUpdated.ClearListeners();
      OnTracksUpdated.ClearListeners();
      OnPinSelected.ClearListeners();
      OnBeforeModifySequence.ClearListeners();
      OnAfterModifySequence.ClearListeners();
      OnSnappableOrientationChanged.ClearListeners();
    }
  }
}
