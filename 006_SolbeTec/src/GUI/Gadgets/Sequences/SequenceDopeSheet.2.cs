namespace SolbeTec.GUI.Gadgets.Sequences
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Core.Utils;
    using Dope_Sheet;
    using Dope_Sheet.Pins;
    using Explorer;
    using Plugins;
    using Resources;
    using SolbeTec.Sequences;

    public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
    {
        /// <summary>
        /// Wires the dope sheet to its layout by looking up named gadgets and subscribing handlers
        /// with DoEveryTime. Each lookup is null-checked, so a layout that lacks a gadget skips
        /// that feature rather than failing. The control flow is mostly event-driven: text boxes,
        /// menu entries, pins and buttons push edits into Sequence or open windows.
        /// </summary>
        protected override void Init()
        {
            // Hierarchy is assigned before base.Init is called, so it is already set while the
            // base initialisation runs.
            this.Hierarchy = new SequenceDopeSheetHierarchy(this);
            base.Init();

            this.SnappableControls = new SnappableControls(this);
            // The snap controls are created whether or not the container exists; they are only
            // parented when "snap_controls_container" is found.
            this.m_snappableControlsContainer = this.FindGadget("snap_controls_container");
            if (this.m_snappableControlsContainer is not null)
            {
                this.m_snappableControlsContainer.AddChildGadget(this.SnappableControls);
            }

            this.m_textSequenceHead = this.FindGadget<NumericTextBox>("head_position");
            if (this.m_textSequenceHead is not null)
            {
                // The head box has a floor of 0. Its MaxValue is set later by OnLengthValueChanged
                // to the length shown in the current units.
                this.m_textSequenceHead.MinValue = 0;
                this.m_textSequenceHead.OnValueChanged.DoEveryTime(this.OnHeadValueChanged);
            }

            this.m_textSequenceLength = this.FindGadget<NumericTextBox>("sequence_length");
            if (this.m_textSequenceLength is not null)
            {
                // This MinValue is correct, the track system will adapt if that changes from 5400 to 1
                // (and actually this is dependent on playbackSpeed in Time units, but we only need the limits in Time)
                this.m_textSequenceLength.MinValue = 1;
                this.m_textSequenceLength.OnValueChanged.DoEveryTime(this.OnLengthValueChanged);
            }

            this.m_textSequenceFps = this.FindGadget<NumericTextBox>("fps_text");
            if (this.m_textSequenceFps is not null)
            {
                // FPS edits are written straight to Sequence.playbackSpeed; OnFpsValueChanged
                // guards against re-entry.
                this.m_textSequenceFps.OnValueChanged.DoEveryTime(this.OnFpsValueChanged);
            }

            this.m_labelSequenceHeadUnits = this.FindGadget<Label>("head_position_units");
            this.m_labelSequenceLengthUnits = this.FindGadget<Label>("sequence_length_units");

            this.m_btnTimeTypeDropdown = this.FindGadget<ToggleButton>("head_position_dropdown");

            // Time Units Menu
            this.m_menuTimeUnits = new ContextMenu();
            // Both entries ignore the _checked argument: clicking either one sets TimeUnits to
            // that entry's unit. m_menuTimeUnitsIgnoreChange stops a nested callback from
            // re-entering if setting TimeUnits changes the checkbox states.
            this.m_menuTimeUnitsFramesEntry = this.m_menuTimeUnits.AddLocalisedCheckBoxEntry("SequenceDopeSheet_Timeline_Frames",
                                                                                             this.TimeUnits == eSequenceTimeUnits.Frames,
                                                                                             _checked =>
                                                                                             {
                                                                                                 if (this.m_menuTimeUnitsIgnoreChange)
                                                                                                 {
                                                                                                     return;
                                                                                                 }

                                                                                                 this.m_menuTimeUnitsIgnoreChange = true;
                                                                                                 this.TimeUnits = eSequenceTimeUnits.Frames;
                                                                                                 this.m_menuTimeUnitsIgnoreChange = false;
                                                                                             });

            this.m_menuTimeUnitsTimeEntry = this.m_menuTimeUnits.AddLocalisedCheckBoxEntry("SequenceDopeSheet_Timeline_Time",
                                                                                           this.TimeUnits == eSequenceTimeUnits.Time,
                                                                                           _checked =>
                                                                                           {
                                                                                               if (this.m_menuTimeUnitsIgnoreChange)
                                                                                               {
                                                                                                   return;
                                                                                               }

                                                                                               this.m_menuTimeUnitsIgnoreChange = true;
                                                                                               this.TimeUnits = eSequenceTimeUnits.Time;
                                                                                               this.m_menuTimeUnitsIgnoreChange = false;
                                                                                           });
            // Keeps m_menuTimeUnitsShown and the dropdown's pressed look in step with the menu's
            // real state, including when the menu closes by other means. The mouse-up handler
            // below relies on this flag to choose between open and close.
            this.m_menuTimeUnits.OnActiveStateChange.DoEveryTime(_isActive =>
            {
                this.m_menuTimeUnitsShown = _isActive;
                if (this.m_btnTimeTypeDropdown != null)
                {
                    this.m_btnTimeTypeDropdown.Pressed = _isActive;
                }
            });

            if (this.m_btnTimeTypeDropdown is not null)
            {
                // A mouse-up on the dropdown toggles the menu. When it is closed, the menu opens
                // at the bottom-right corner of the button's content rect. The FPS text box is
                // passed to ActivateMenuAtDesktopPos, so the menu is not opened without it.
                this.m_btnTimeTypeDropdown.OnMouseUp.DoEveryTime((_x, _y, _button) =>
                {
                    if (this.m_menuTimeUnits == null)
                    {
                        return;
                    }

                    if (this.m_menuTimeUnitsShown)
                    {
                        this.m_menuTimeUnits.DeactivateMenu();
                    }
                    else
                    {
                        if (this.m_textSequenceFps == null || this.m_btnTimeTypeDropdown == null)
                        {
                            return;
                        }

                        this.m_menuTimeUnits.ActivateMenuAtDesktopPos
                        (
                            (int)this.m_btnTimeTypeDropdown.AbsoluteContentRect.right,
                            (int)this.m_btnTimeTypeDropdown.AbsoluteContentRect.bottom,
                            this.m_textSequenceFps, true
                        );
                    }
                });
            }

            // Pins that already exist are hooked here, and the OnPinAdded subscription covers pins
            // added later. Each pin's OnPinSelected is then forwarded through
            // TriggerOnPinSelected.
            foreach (var pin in this.Tracks.Pins)
            {
                this.PinAdded(pin);
            }

            this.Tracks.OnPinAdded.DoEveryTime(this.PinAdded);
            this.Tracks.OnPinRemoved.DoEveryTime(this.PinRemoved);

            // Only the "VisibleRange" property is acted on; see TracksPropertyChanged.
            this.Tracks.PropertyChanged += this.TracksPropertyChanged;
            this.Tracks.OnScrollWidthUpdated.DoEveryTime(this.TracksScrollWidthUpdated);

            // The head pin is created here and its changes go to Head_Changed. It is added to
            // Tracks only after the range pins are hooked.
            this.HeadPin = new HeadPin();
            this.HeadPin.PropertyChanged.DoEveryTime(this.Head_Changed);

            // Dragging a range pin is wrapped in one undo step: BeginUndo starts on the user's
            // drag start, and EndUndo is hooked to both the end-drag and the moved events of each
            // pin.
            this.Tracks.PinRangeStart.OnUserBeginDrag.DoEveryTime(() => this.BeginUndo("Set playback range start pin"));
            this.Tracks.PinRangeStart.OnUserEndDrag.DoEveryTime(this.EndUndo);
            this.Tracks.PinRangeStart.OnMoved.DoEveryTime(this.EndUndo);

            this.Tracks.PinRangeEnd.OnUserBeginDrag.DoEveryTime(() => this.BeginUndo("Set playback range end pin"));
            this.Tracks.PinRangeEnd.OnUserEndDrag.DoEveryTime(this.EndUndo);
            this.Tracks.PinRangeEnd.OnMoved.DoEveryTime(this.EndUndo);

            this.Tracks.AddPin(this.HeadPin);

            this.Tracks.StyleName = "sequence_dope_sheet_panel";

            // The zoom bar is optional; Tracks is set up with it only if the layout provides one.
            var zoomBar = this.FindGadget("dope_sheet_zoom_bar");
            if (zoomBar != null)
            {
                this.Tracks.SetupZoomBar(zoomBar);
            }

            // Styling only: the tab control, its container and its focus stroke get
            // sequence-specific styles when the control exists.
            var tabControl = this.FindGadget<TabControl>("sequence_tab_control");
            if (tabControl is not null)
            {
                tabControl.TabItemStyle = "sequence_dope_sheet_tab_item";
                tabControl.TabContainer.StyleName = "code_tab_container";
                tabControl.FocusStroke.StyleName = "code_tab_stroke_frame";
            }

            // Editing the tab label renames the sequence through OnSequenceTabNameChanged.
            this.m_sequenceNameTab = this.FindGadget<TabItem>("sequence_name_tab");
            if (this.m_sequenceNameTab is not null)
            {
                this.m_sequenceNameTab.LabelGadget.StyleName = "sequence_dope_sheet_tab_label";
                this.m_sequenceNameTab.LabelGadget.OnValueChanged.DoEveryTime(this.OnSequenceTabNameChanged);
            }

            // When present, both placeholder panels are collected into m_emptyPanels.
            GUIBase panel = this.FindGadget("dopesheet_empty_panel");
            if (panel != null)
            {
                this.m_emptyPanels.Add(panel);
            }

            panel = this.FindGadget("dopesheet_empty_track_panel");
            if (panel != null)
            {
                this.m_emptyPanels.Add(panel);
            }

            this.m_emptyBtnTrackPanel = this.FindGadget<Button>("track_hierarchy_empty_btn");
            if (this.m_emptyBtnTrackPanel is not null)
            {
                // With a null target track, ShowAddTracksWindow creates a new track at the current
                // head position rather than adding a key to an existing track.
                this.m_emptyBtnTrackPanel.OnButtonClick.DoEveryTime(() => this.ShowAddTracksWindow(null, this.Sequence.headPosition));
            }

            this.m_emptyBtnDopeSheet = this.FindGadget<Button>("dope_sheet_empty_btn");
            if (this.m_emptyBtnDopeSheet is not null)
            {
                this.m_emptyBtnDopeSheet.OnButtonClick.DoEveryTime(() => this.ShowAddTracksWindow(null, this.Sequence.headPosition));
            }

            // SetHeaderHeight is called after the tab and placeholder gadgets have been found and
            // styled.
            this.SetHeaderHeight();

            this.m_animCurveModeButton = this.FindGadget<ToggleButton>("anim_curve_button");
            if (this.m_animCurveModeButton is not null)
            {
                this.m_animCurveModeButton.OnButtonClick.DoEveryTime(this.AnimCurveModeToggle);
            }

            // The track panel buttons are looked up together. Each one is wired only if found, and
            // UpdateTrackPanelButtons runs once after all the wiring.
            this.m_btnAddTrack = this.FindGadget<Button>("btn_track_add");
            this.m_btnAddNewGroup = this.FindGadget<Button>("btn_track_new_group");
            this.m_btnAddNewClippingMask = this.FindGadget<Button>("btn_track_new_clipping_mask");
            this.m_btnCopyTrack = this.FindGadget<Button>("btn_track_copy");
            this.m_btnDeleteTrack = this.FindGadget<Button>("btn_track_delete");

            if (this.m_btnAddTrack is not null)
            {
                this.m_btnAddTrack.OnButtonClick.DoEveryTime(() => this.ShowAddTracksWindow(null, this.Sequence.headPosition));
            }

            if (this.m_btnAddNewGroup is not null)
            {
                this.m_btnAddNewGroup.OnButtonClick.DoEveryTime(this.CreateNewGroupTrack);
            }

            if (this.m_btnAddNewClippingMask is not null)
            {
                this.m_btnAddNewClippingMask.OnButtonClick.DoEveryTime(this.CreateNewClippingMaskTrack);
            }

            if (this.m_btnCopyTrack is not null)
            {
                this.m_btnCopyTrack.OnButtonClick.DoEveryTime(this.DuplicateSelectedTracks);
            }

            if (this.m_btnDeleteTrack is not null)
            {
                this.m_btnDeleteTrack.OnButtonClick.DoEveryTime(this.DeleteSelectedTracks);
            }

            this.UpdateTrackPanelButtons();

            // The collapse button is refreshed after every layout pass of the grid, so it reflects
            // the layout that was just computed.
            this.m_grid.OnPostLayoutUpdate.DoEveryTime((_, _1, _2) => this.UpdateCollapseButton());
        }

        /// <summary>
        /// Reads the numeric Value rather than the _value string. m_ignoreFPS stops a nested call
        /// from re-entering while the new speed is being assigned.
        /// </summary>
        private void OnFpsValueChanged(string _value)
        {
            if (this.m_ignoreFPS)
            {
                return;
            }

            this.m_ignoreFPS = true;
            this.Sequence.playbackSpeed = this.m_textSequenceFps.Value;
            this.m_ignoreFPS = false;
        }

        /// <summary>
        /// Clamps the typed length and stores it in Sequence.length as frames. In Time units with
        /// fps 30, typing 2 gives clamp(2, 1/30, 5400) = 2 and a length of 60 frames, while typing
        /// 0.01 clamps to 1/30, which is 1 frame. In Frames units with fps 30 the cap is 5400*30 =
        /// 162000, and typing 0 becomes 1. A playbackSpeed of 0 or less is treated as fps 1 in Time
        /// units and leaves the frame cap at 5400.
        /// </summary>
        private void OnLengthValueChanged(string _value)
        {
            if (this.m_ignoreEnd)
            {
                return;
            }

            // The guard is needed because writing a clamped value back into the box raises
            // OnValueChanged again.
            this.m_ignoreEnd = true;

            var modelValue = 0f;
            switch (this.TimeUnits)
            {
                case eSequenceTimeUnits.Time:
                    var fps = this.Sequence.playbackSpeed > 0 ? this.Sequence.playbackSpeed : 1f;
                    modelValue = MathHelper.Clamp(this.m_textSequenceLength.Value, 1 / fps, 5400);
                    this.Sequence.length = modelValue * fps;
                    break;
                case eSequenceTimeUnits.Frames:
                    var frameMax = this.Sequence.playbackSpeed > 0 ? 5400 * this.Sequence.playbackSpeed : 5400;
                    modelValue = MathHelper.Clamp(this.m_textSequenceLength.Value, 1, frameMax);
                    this.Sequence.length = modelValue;
                    break;
            }
            // The box is rewritten only when clamping changed the value, so the user sees the
            // value that was actually applied.
            if (this.m_textSequenceLength.Value != modelValue)
            {
                this.m_textSequenceLength.Value = modelValue;
            }
            // The head limit is set in the same display units as the length. For example, in Time
            // units a length of 2 lets the head go up to 2 seconds, not 2 frames.
            if (this.m_textSequenceHead != null && this.m_textSequenceHead.MaxValue != modelValue)
            {
                this.m_textSequenceHead.MaxValue = modelValue;
            }

            this.m_ignoreEnd = false;
        }

        /// <summary>
        /// Converts the head box value to a frame key. In Time units at 24 fps, 1.5 gives a key of
        /// 36; in Frames units the value is used as is. There is no re-entry guard; setting
        /// HeadPin.Key reaches Head_Changed through the pin's PropertyChanged.
        /// </summary>
        private void OnHeadValueChanged(string _value)
        {
            switch (this.TimeUnits)
            {
                case eSequenceTimeUnits.Time:
                    this.HeadPin.Key = this.m_textSequenceHead.Value * this.Sequence.playbackSpeed;
                    break;
                case eSequenceTimeUnits.Frames:
                    this.HeadPin.Key = this.m_textSequenceHead.Value;
                    break;
            }
        }

        /// <summary>
        /// The name is assigned first and then read back, because the model may not keep the value
        /// it was given.
        /// </summary>
        private void OnSequenceTabNameChanged(string _value)
        {
            if (this.m_ignoreCaptionChanges)
            {
                return;
            }

            this.Sequence.name = _value;
            // We didn't apply the new name, likely the name was invalid.
            if (this.Sequence.name != _value)
            {
                // The label is reset to the name the model actually holds. The flag stops that
                // reset from re-entering this handler.
                this.m_ignoreCaptionChanges = true;
                this.m_sequenceNameTab.LabelGadget.ValueFromString(this.Sequence.name);
                this.m_ignoreCaptionChanges = false;
            }
        }

        /// <summary>
        /// Returns true only while the user is linking tracks, after raising OnAbortTrackLink.
        /// Otherwise it returns false so the caller can handle the cancel another way.
        /// </summary>
        public bool CancelAction()
        {
            if (this.m_userLinkingTracks)
            {
                this.OnAbortTrackLink.Throw();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the tracks' visible range into the model as a Point, with x as the start and y as
        /// the end; a null range clears it. The head is then pulled inside the range: with a range
        /// of 10..50 and the head at 70, the head moves to 50. m_ignoreRange blocks re-entry while
        /// the model is being written.
        /// </summary>
        private void TracksPropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_e.PropertyName == "VisibleRange")
            {
                if (this.m_ignoreRange)
                {
                    return;
                }

                this.m_ignoreRange = true;

                var seq = this.Sequence;
                var rng = this.VisibleRange;
                seq.visibleRange = rng == null ? null : new Point(rng.x, rng.y);

                if (rng != null)
                {
                    var head = seq.headPosition;

                    if (head < rng.x || head > rng.y)
                    {
                        seq.headPosition = MathHelper.Clamp(head, rng.x, rng.y);
                    }
                }

                this.m_ignoreRange = false;
            }
        }

        /// <summary>
        /// Does nothing when there is no model map or the track has no model; otherwise it starts
        /// an inline rename on the track's row.
        /// </summary>
        public void Rename(GMBaseTrack _res)
        {
            if (this.m_modelMap == null)
            {
                return;
            }

            if (this.m_modelMap.TryGetValue(_res, out SequenceTrackModel model))
            {
                model.BeginRename();
            }
        }

        /// <summary>
        /// Returns null when the map is missing or the track has no model.
        /// </summary>
        public SequenceTrackModel GetSequenceTrackModel(GMBaseTrack _res)
        {
            SequenceTrackModel model = null;
            this.m_modelMap?.TryGetValue(_res, out model);
            return model;
        }

        /// <summary>
        /// Acts as one toggle for the whole selection. If any selected track is expanded, all of
        /// them collapse; otherwise all of them expand. For example, one expanded and two collapsed
        /// tracks all end up collapsed.
        /// </summary>
        public void ToggleExpandCollapseSelected()
        {
            if (this.SelectedTracks == null || this.SelectedTracks.Count == 0)
            {
                return;
            }

            //If any of my selected tracks are expanded, then we should collapse
            var shouldCollapse = false;
            foreach (var track in this.SelectedTracks)
            {
                if (this.Hierarchy.IsTrackExpanded(track))
                {
                    shouldCollapse = true;
                    break;
                }
            }

            foreach (var track in this.SelectedTracks)
            {
                this.Hierarchy.ExpandTrack(track, !shouldCollapse);
            }
        }

        /// <summary>
        /// Looks up the track's model, then the key by its Guid, and returns quietly if either is
        /// missing. Calls from interop also expand the key's direct parent and scroll the track
        /// into view.
        /// </summary>
        public void SelectKey(GMBaseTrack _trackId, Guid _keyId, bool _fromInterop)
        {
            if (!this.m_modelMap.TryGetValue(_trackId, out SequenceTrackModel model))
            {
                return;
            }

            if (!model.KeyframesById.TryGetValue(_keyId, out SequenceDopeSheetKey key))
            {
                return;
            }

            this.Tracks.SelectKey(key);

            if (_fromInterop && model.Parent != null)
            {
                // Make sure to expand parent always from the game when setting a keyframe.
                this.Hierarchy.ExpandTrack(model.Parent, true);
            }

            if (_fromInterop)
            {
                this.Hierarchy.ScrollToTrack(model);
            }
        }

        /// <summary>
        /// _expandParent opens only the direct parent (model.Parent), one level up. Scrolling
        /// happens only for interop calls. An unknown track is ignored.
        /// </summary>
        public void SelectTrack(GMBaseTrack _trackId, bool _forceAdditive, bool _expandParent = false, bool _fromInterop = false)
        {
            if (this.m_modelMap.TryGetValue(_trackId, out SequenceTrackModel model))
            {
                if (_expandParent)
                {
                    // Make sure to expand parents from both Game and IDE (e.g. Rooms/Sequences list in Dope Sheet)
                    if (model.Parent != null)
                    {
                        this.Hierarchy.ExpandTrack(model.Parent, true);
                    }
                }

                if (_fromInterop)
                {
                    this.Hierarchy.ScrollToTrack(model);
                }

                this.Tracks.SelectTrack(model, _forceAdditive, _fromInterop);
            }
        }

        /// <summary>
        /// Unknown tracks are ignored. _forceAdditive is passed on to Tracks.DeselectTrack
        /// unchanged.
        /// </summary>
        public void DeselectTrack(GMBaseTrack _trackId, bool _forceAdditive)
        {
            if (this.m_modelMap.TryGetValue(_trackId, out SequenceTrackModel model))
            {
                this.Tracks.DeselectTrack(model, _forceAdditive);
            }
        }

        /// <summary>
        /// Same lookup as SelectKey (track model, then key Guid), but it never expands or scrolls.
        /// </summary>
        public void DeselectKey(GMBaseTrack _trackId, Guid _keyId)
        {
            if (!this.m_modelMap.TryGetValue(_trackId, out SequenceTrackModel model))
            {
                return;
            }

            if (!model.KeyframesById.TryGetValue(_keyId, out SequenceDopeSheetKey key))
            {
                return;
            }

            this.Tracks.DeselectKey(key);
        }

        /// <summary>
        /// Steps from the edge of the selection in direction _dir. Going forward uses the highest
        /// hierarchy index among the selected tracks, and going back uses the lowest. With tracks
        /// at indices 2 and 5 selected, +1 selects 6 and -1 selects 1. _dir is added as is, so a
        /// step larger than 1 skips tracks. With nothing selected, the first track in
        /// Sequence.tracks is chosen.
        /// </summary>
        public void SelectAdjacentTrack(int _dir, bool _additive)
        {
            if (this.Sequence.tracks == null || this.Sequence.tracks.Count == 0)
            {
                return;
            }

            GMBaseTrack newIndex = null;
            if (this.SelectedTracks != null && this.SelectedTracks.Count != 0)
            {
                var hierarchyIndex = _dir > 0 ? int.MinValue : int.MaxValue;
                foreach (var selected in this.SelectedTracks)
                {
                    var trackIndex = selected.Resource.adapter<GMTrackAdapter>().indexInHierarchy();
                    if ((_dir > 0 && hierarchyIndex < trackIndex) || (_dir < 0 && hierarchyIndex > trackIndex))
                    {
                        hierarchyIndex = trackIndex;
                    }
                }

                var sequence = this.Sequence.adapter<GMSequenceAdapter>();
                newIndex = sequence.getTrackAtHierarchyIndex(hierarchyIndex + _dir);
            }
            else
            {
                newIndex = this.Sequence.tracks.First();
            }

            // A null result, for example stepping past either end of the hierarchy, leaves the
            // selection unchanged.
            if (newIndex == null)
            {
                return;
            }

            // Select the track
            this.SelectTrack(newIndex, _additive, true);
            // SelectTrack is called without the interop flag, so it does not scroll; scrolling is
            // done here instead.
            if (this.m_modelMap.TryGetValue(newIndex, out SequenceTrackModel model))
            {
                this.Hierarchy.ScrollToTrack(model);
            }
        }

        /// <summary>
        /// PinAdded and PinRemoved subscribe and unsubscribe the same method group, so a removed
        /// pin stops forwarding selections.
        /// </summary>
        private void PinAdded(DopeSheetPin _pin)
        {
            _pin.OnPinSelected.DoEveryTime(this.TriggerOnPinSelected);
        }

        private void PinRemoved(DopeSheetPin _pin)
        {
            _pin.OnPinSelected.Remove(this.TriggerOnPinSelected);
        }

        /// <summary>
        /// The event is raised only when something is listening.
        /// </summary>
        private void TriggerOnPinSelected()
        {
            if (this.OnPinSelected.HasListeners)
            {
                this.OnPinSelected.Throw();
            }
        }

        /// <summary>
        /// Returns null when Owner does not implement IProvideIDE; ShowAddTracksWindow checks for
        /// that.
        /// </summary>
        public Plugins.IProvideIDE GetModuleOwner()
        {
            return this.Owner as IProvideIDE;
        }

        /// <summary>
        /// Moves the head by _delta frames, clamped to 0..length. With the head at 95, a length of
        /// 100 and a delta of 10, the head lands on 100.
        /// </summary>
        public void MovePlayhead(float _delta)
        {
            var newPos = this.Sequence.headPosition + _delta;
            newPos = MathHelper.Clamp(newPos, 0, this.Sequence.length);
            this.Sequence.headPosition = newPos;
        }

        /// <summary>
        /// The move runs inside an undoable action over the tracks of the selected keys. If
        /// TryMoveKeys fails, the flag is set and the recorded action is discarded after
        /// DoUndoableAction returns, so a failed move leaves no undo entry. TryMoveKeys receives a
        /// new list built from the selection rather than SelectedKeys itself.
        /// </summary>
        public void MoveSelectedKeys(float _delta)
        {
            if (this.SelectedKeys == null || this.SelectedKeys.Count == 0)
            {
                return;
            }

            var cancelAction = false;
            var trackIds = this.GetSelectedKeyTracks();

            UndoManager.DoUndoableAction("Moved keyframe(s)", trackIds, () =>
            {
                if (this.TryMoveKeys(_delta, this.SelectedKeys.ToList()))
                {
                    this.UpdateSelectedKeyTracks();
                }
                else
                {
                    cancelAction = true;
                }
            });

            if (cancelAction)
            {
                UndoManager.DiscardLastAction();
            }
        }

        /// <summary>
        /// Opens an asset picker at the mouse. With a target track, the picked asset becomes a
        /// keyframe at _headPos on that track; with no target, it becomes a new track. It needs a
        /// bound GMSequence and an IProvideIDE owner, and it logs and returns if either is missing.
        /// </summary>
        public void ShowAddTracksWindow(GMBaseTrack _targetTrack, float _headPos)
        {
            if (this.BoundObject is not GMSequence sequence)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Default, "Cannot toggle Add Tracks, no bound sequence");
                return;
            }

            var owner = this.GetModuleOwner();
            if (owner == null)
            {
                Log.WriteLine(eLog.Default, "SequenceDopeSheet has no IModule owner");
                return;
            }

            var explorer = new AssetExplorer(owner, "SequenceDopeSheet_SelectResource");
            var resourceListViewParams = new ResourceListViewParams(owner, GMSequenceAdapter.SupportedResources, sequence)
            {
                AddNew  = false,
                AddNone = false
            };

            // Both filters exclude folders. With a target track, only resource types that track
            // accepts as keys are offered; otherwise only resources the sequence accepts are
            // offered.
            if (_targetTrack != null)
            {
                // When adding to an existing track, filter out folders as we can never add there.
                resourceListViewParams.FilterFunction = _res => _res != null && _res != null &&
                                                               !(_res is GMFolder) &&
                                                               _targetTrack.adapter<GMTrackAdapter>().canAddKeyOfType(_res.GetType());
            }
            else
            {
                resourceListViewParams.FilterFunction = _res => _res != null && _res != null &&
                                                               !(_res is GMFolder) &&
                                                               sequence.adapter<GMSequenceAdapter>().canAddResource(_res);
            }

            // The built list items are added as children of the explorer.
            var items = ResourcesHelper.BuildResourceListView(resourceListViewParams);
            foreach (var item in items)
            {
                explorer.AddChildGadget(item, true);
            }

            // Runs each time an item is picked.
            explorer.OnItemSelected.DoEveryTime(_item =>
            {
                var resource = _item.Tag as ResourceBase;

                if (_targetTrack != null)
                {
                    // Any keyframe already at _headPos is removed first, so the pick replaces it.
                    // The new key's length is at least 1, so an asset with a duration of 0 still
                    // gets a 1-frame key.
                    var duration = resource.adapter<IDEResourceAdapter>().getAssetDuration();

                    // Track keyframe already exists at _headPos? Remove before adding.
                    _targetTrack.adapter<GMTrackAdapter>().removeKeyframe(_headPos, false);

                    // Finally try to add keyframe of [new resource] into [target track] at head position (_headPos)
                    _targetTrack.adapter<GMTrackAdapter>().addKeyframe(_headPos, 0, resource, false, Math.Max(duration, 1));
                }
                else
                {
                    // A new track starts at the head position with a colour from
                    // m_trackColourRandomizer.
                    var track = sequence.adapter<GMSequenceAdapter>().createResourceTrack(resource, _headPos);
                    track.adapter<GMTrackAdapter>().setTrackColour(this.m_trackColourRandomizer.NextColour());

                    var group = this.SelectedTracks?.Select(i => i.Resource).Where(i => i != null).ToList();
                    // When exactly one track is selected and it is a group, the new track goes at
                    // the top of that group. Any other selection, including none, hands placement
                    // to SequenceHelper.AddTrackNearUppermostItem.
                    if (group != null && group.Count == 1 && group[0] is GMGroupTrack groupTrack)
                    {
                        // A group with no track list gets a new one, so the insert below has a
                        // list to go into.
                        var tracks = groupTrack.tracks ?? new ResourceList<GMBaseTrack>();

                        UndoManager.DoUndoableAction("Add track", groupTrack, () =>
                        {
                            tracks.Insert(0, track);
                            groupTrack.tracks = tracks; // Fire property changed

                            // Inside the same undo step, the "position" parameter is set to the
                            // head position for both index 0 and index 1.
                            track.adapter<GMTrackAdapter>().setParameter("position", _headPos, 0);
                            track.adapter<GMTrackAdapter>().setParameter("position", _headPos, 1);
                        });

                        // The group is expanded so the inserted track is visible.
                        this.Hierarchy.ExpandTrackHierarchyItem(groupTrack, true);
                    }
                    else
                    {
                        SequenceHelper.AddTrackNearUppermostItem(group, track, sequence);
                    }

                    // OnAssetTrackAdded is raised only when a new track is created, not when a key
                    // is added to an existing track.
                    this.OnAssetTrackAdded.Throw(track, resource);
                }
            });

            // The explorer opens at the mouse position with no horizontal offset.
            explorer.ActivateOffsetX = 0;
            explorer.ActivateAtMouse(null, true);
        }
    }
}
