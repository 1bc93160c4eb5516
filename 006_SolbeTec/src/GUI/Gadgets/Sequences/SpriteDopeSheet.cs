/*
 * Drives a dope sheet for sprite frame sequences: it shows only the tracks, swaps the stock launch
 * bar for a sprite control panel and moves a playback head over the bound sequence. Keys in the
 * first track are handled as frames placed end to end, so resizing one shifts every later key by
 * the change, and any key edit grows the sequence length to cover the furthest key end. AddLayout
 * must run before InitialiseToolbar, which finds the toolbar controls in ControlBar, stores the
 * canvas and subscribes Tick to OnProcess. Only SetSequenceHead writes m_sequenceHead: it maps a
 * position through the playback mode, redraws the canvas, syncs the head pin and frame box, and
 * raises OnSequenceDisplayHeadChanged.
 */
using SolbeTec.Agate;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Controls;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class SpriteDopeSheet : SequenceDopeSheet
{
    /// <summary>
    /// Floor for a frame length set from the length textbox, which also uses it as MinValue, so
    /// typing 0.05 yields 0.1.
    /// </summary>
    private const float SPRITE_KEY_MIN_LENGTH = 0.1f;
    
    /// <summary>
    /// Set in InitialiseToolbar and removed in Destroy so Tick stops firing after teardown; it
    /// stays null if the toolbar was never initialised, hence the ?. in Destroy.
    /// </summary>
    private SystemWeakEventRegistration<ProcessEvent> m_registration_Tick;
    private Button m_play;
    private ToggleButton m_btnPlaybackType;
    private Button m_rewind;
    private Button m_fastforward;
    private Button m_btnNewLabel;
    private NumericTextBox m_frameNumTextbox;
    private NumericTextBox m_frameLenTextbox;
    private Label m_frameCountLabel;
    private SequenceCanvas m_canvas;
    /// <summary>
    /// Unmapped play position that Tick advances by elapsed time; SetSequenceHead maps it into the
    /// sequence, so it can run past the end while the displayed head loops or bounces.
    /// </summary>
    private float m_animHead;
    /// <summary>
    /// Mapped head that is shown on the canvas and the head pin.
    /// </summary>
    private float m_sequenceHead;
    public WeakEventStruct<Action> OnSequenceDisplayHeadChanged = new WeakEventStruct<Action>();
    /// <summary>
    /// Overwritten by Sequence.playback in InitialiseToolbar when a sequence is bound; the playback
    /// toggle changes only this field and never the sequence.
    /// </summary>
    private eSequencePlayback m_playbackMode = eSequencePlayback.LOOP;

    public SpriteDopeSheet(IProvideIDE _owner) : base(_owner)
    {
    }

    public override void Destroy()
    {
        base.Destroy();
        OnSequenceDisplayHeadChanged.ClearListeners();
        m_registration_Tick?.Remove();
    }

    protected override void Init()
    {
        base.Init();
        
        StyleName = "sprite_editor_dope_sheet";
        
        Tracks.StyleName = "sprite_editor_dope_sheet_tracks";
        Tracks.AllowMoveToExistingKey = true;
        Tracks.PushAdjacentKeys = true;

        BindPropertyName = "tracks";

        ShowOnlyTracks();

        // Every structural key change recomputes the length, so keys pushed past the end extend
        // the sequence.
        OnTracksUpdated.DoEveryTime(Handle_TracksUpdated);
        OnKeyResized.DoEveryTime(Handle_KeysResized);
        OnKeyMoved.DoEveryTime(Handle_KeysMoved);
        OnKeySelected.DoEveryTime(Handle_KeySelected);
        OnKeyDeselected.DoEveryTime(Handle_KeyDeselected);
    }

    private GUIBase ControlBar { get; set; }

    protected override void AddLayout()
    {
        LayoutTemplate rDopeSheetLayoutTemplate = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("SequenceDopeSheet"));
        AddLayout(rDopeSheetLayoutTemplate);

        // The parent is captured before the grid is removed so the sprite control panel can take
        // its place in the same container.
        GUIBase launch_bar_grid = FindGadget("control_bar_grid", true);
        GUIBase launch_bar_container = launch_bar_grid.parent;
        launch_bar_grid.RemoveFromParent();
        launch_bar_grid.Destroy();

        GUIBase dopesheet_empty_panel = FindGadget<GUIBase>("dopesheet_empty_panel", true);
        dopesheet_empty_panel?.Destroy();

        IList<IGadget> layout = WindowInterface.CreateLayout("SpriteDopeControlPanel");
        // The first gadget of the created layout is taken as the panel root and kept in ControlBar
        // for InitialiseToolbar.
        var rightPanel = layout[0] as GUIBase;
        launch_bar_container.AddChildGadget(rightPanel, -1);

        ControlBar = rightPanel;
    }
    
    private void Handle_KeysResized(DopeSheetKey _key, float _newLength, bool _snapped)
    {
        UpdateLength();
    }
    
    private void Handle_KeysMoved(DopeSheetKey _key, float _newKey, bool _snapped)
    {
        UpdateLength();
    }
    
    private void Handle_TracksUpdated(List<IDopeSheetModel> _items)
    {
        UpdateLength();
    }
    
    private void Handle_KeySelected(DopeSheetKey _key)
    {
        // Selecting a key jumps the head to the key's start and stops playback.
        SetSequenceHead(_key.Key, true);
        SetFrameLenText();
    }

    private void Handle_KeyDeselected(DopeSheetKey _key)
    {
        SetFrameLenText();
    }

    /// <summary>
    /// Left and Right move the selection to the neighbouring key in the first track, doing nothing
    /// at either end, and report true even when the selection cannot move; any other key returns
    /// false.
    /// </summary>
    public bool Handle_KeyPressed(DopeSheetKey _dskey, global::Core.CoreOS.Input.Key _key)
    {
        if (_key is global::Core.CoreOS.Input.Key.Left or global::Core.CoreOS.Input.Key.Right)
        {
            if (Items is { Count: > 0 })
            {
                IList<DopeSheetKey> keys = Items[0].Keyframes;
                if (keys != null)
                {
                    int currentIndex = keys.IndexOf(_dskey);
                    if (currentIndex != -1)
                    {
                        int moveToIndex = _key == global::Core.CoreOS.Input.Key.Left ? currentIndex - 1 : currentIndex + 1;
                        if (moveToIndex >= 0 && moveToIndex < keys.Count)
                        {
                            DopeSheetKey racingFlag = Items[0].Keyframes[moveToIndex];
                            Tracks.TrackPanel.DeselectAllKeys();
                            Tracks.TrackPanel.SelectKey(racingFlag);
                            WindowInterface.SetFocus(racingFlag, _useTabOrder: true);
                        }
                    }
                }
            }

            return true;
        }

        return false;
    }
    
    protected override void OnBoundObjectChanged(object _sender, string _propertyName)
    {
        base.OnBoundObjectChanged(_sender, _propertyName);

        // A "keyframes" change regrows the length and refreshes the frame-length box; a "length"
        // change refreshes the "/N" label and resets the head to 0, stopping playback.
        switch (_propertyName)
        {
            case "keyframes":
                UpdateLength();
                SetFrameLenText();
                break;
            case "length":
                SetFrameCountText();
                SetSequenceHead(0, true);
                break;
        }
    }
    
    /// <summary>
    /// Takes the furthest key end over all tracks but never lowers Length: keys at 0 (length 1) and
    /// 1 (length 2) end at 3, yet a Length of 5 stays 5.
    /// </summary>
    private void UpdateLength()
    {
        float maxLength = 0;
        foreach (IDopeSheetModel track in Items)
        {
            float trackLength = 0;
            foreach (DopeSheetKey key in track.Keyframes)
            {
                trackLength = Math.Max(trackLength, key.Key + key.Length);
            }
        
            maxLength = Math.Max(maxLength, trackLength);
        }
        
        Length = Math.Max(Length, maxLength);
    }
    /// <summary>
    /// Sets each listed key of the first track to _length, floored at SPRITE_KEY_MIN_LENGTH, and
    /// shifts all later keys so frames stay end to end; keys at 0, 1, 2 of length 1 with the first
    /// resized to 2 become 0, 2, 3. With several keys resized the shifts add up, and keys outside
    /// the first track are ignored.
    /// </summary>
    private void ResizeKeys(IEnumerable<DopeSheetKey> _dsKeys, float _length)
    {
        if (Items?.FirstOrDefault()?.Keyframes is { } keys)
        {
            for (var index = 0; index < keys.Count; index++)
            {
                DopeSheetKey dsKey = keys[index];
                if (_dsKeys.Contains(dsKey))
                {
                    float oldLength = dsKey.Length;
                    float newLength = Math.Max(_length, SPRITE_KEY_MIN_LENGTH);
                    float delta = newLength - oldLength;
                    // An unchanged length leaves later keys where they are.
                    if (delta != 0)
                    {
                        dsKey.Length = newLength;
                        
                        // update the position of all subsequent keys by applying the
                        // change in length
                        for (int i = index + 1; i < keys.Count; i++)
                        {
                            keys[i].Key += delta;
                        }
                    }
                }
            }
            
            // throw a resize event, using the first selected key
            _dsKeys.FirstOrDefault()?.ThrowResize();
        }
    }

    /// <summary>
    /// Same end-to-end shifting as ResizeKeys, but with a relative change on the selection, a floor
    /// of 1 and no resize event: length 3 with a delta of -5 becomes 1, moving later keys by -2.
    /// </summary>
    internal void ResizeSelectedKeys(float _lengthDelta)
    {
        if (Items?.FirstOrDefault()?.Keyframes is { } keys)
        {
            for (var index = 0; index < keys.Count; index++)
            {
                DopeSheetKey dsKey = keys[index];
                if (SelectedKeys.Contains(dsKey))
                {
                    float oldLength = dsKey.Length;
                    float newLength = Math.Max(dsKey.Length + _lengthDelta, 1);
                    float delta = newLength - oldLength;
                    if (delta != 0)
                    {
                        dsKey.Length = newLength;
                        
                        // update the position of all subsequent keys by applying the
                        // change in length
                        for (int i = index + 1; i < keys.Count; i++)
                        {
                            keys[i].Key += delta;
                        }
                    }
                }
            }
        }
    }

    public float SequenceDisplayHead => m_sequenceHead;
    public bool IsSequencePlaying { get; private set; }
    
    public void SetSequenceHead(float _headPosition, bool _bStopPlayback = false)
    {
        // Nothing happens before InitialiseToolbar has stored the canvas or while no sequence is
        // bound.
        if (m_canvas == null || Sequence == null)
            return;
        
        float head = SequencePlayback.GetHead(Sequence, _headPosition, m_playbackMode);

        // An unchanged head returns here, so neither the stop request nor the change event is
        // acted on.
        if (m_sequenceHead == head)
        {
            return;
        }

        m_sequenceHead = head;
        m_canvas.DisplaySequence(m_sequenceHead);
        
        // The pin is written only when it differs from the new head.
        if (HeadPin.Key != m_sequenceHead)
        {
            HeadPin.Key = m_sequenceHead;
        }

        SetFrameIndexText();

        if (_bStopPlayback)
        {
            StopSequence();
        }
        OnSequenceDisplayHeadChanged.Throw();
    }

    /// <summary>
    /// Dragging the head pin moves the display head without stopping playback.
    /// </summary>
    private void HeadPin_Changed(object _sender, System.ComponentModel.PropertyChangedEventArgs _e)
    {
        if (_e.PropertyName == "Key")
        {
            var item = (DopeSheetPin)_sender;
            SetSequenceHead(item.Key);
        }
    }
    
    /// <summary>
    /// Needs ControlBar from AddLayout; buttons are null-checked but the two text boxes and the
    /// count label are used directly.
    /// </summary>
    public void InitialiseToolbar(SequenceCanvas _canvas)
    {
        GUIBase ctlBar = ControlBar;
        m_play = ctlBar.FindGadget<Button>("btn_play", true);
        m_btnPlaybackType = ctlBar.FindGadget<ToggleButton>("btn_playbacktype", true);
        m_rewind = ctlBar.FindGadget<Button>("btn_rewind", true);
        m_fastforward = ctlBar.FindGadget<Button>("btn_fastforward", true);
        m_btnNewLabel = ctlBar.FindGadget<Button>("btn_new_label", true);
        m_canvas = _canvas;
        
        m_frameNumTextbox = ctlBar.FindGadget<NumericTextBox>("framenum_textbox", true);
        m_frameCountLabel = ctlBar.FindGadget<Label>("framecount_label", true);
        
        m_frameLenTextbox = ctlBar.FindGadget<NumericTextBox>("framelen_textbox", true);
        m_frameLenTextbox.MinValue = SPRITE_KEY_MIN_LENGTH;
        
        SetFrameCountText();
        SetFrameIndexText();
        SetFrameLenText();

        // Playback mode starts from the bound sequence.
        if (Sequence != null)
            m_playbackMode = Sequence.playback;

        m_frameNumTextbox.OnValueChanged.DoEveryTime((string _value) =>
        {
            if (Sequence != null)
            {
                // The textbox is 1-based and the head 0-based: typing 3.7 on a 10-frame sequence
                // floors to 3 and gives head 2, while 50 clamps to head 9.
                float v = Sequence.length - 1;
                v = MathHelper.Clamp((float)Math.Floor(m_frameNumTextbox.Value) - 1, 0, v);
                SetSequenceHead(v, true);
            }
        });

        m_frameLenTextbox.OnValueChanged.DoEveryTime((string _value) =>
        {
            // Resizing needs both a sequence and at least one selected key.
            if (Sequence != null && SelectedKeys?.Any() == true)
            {
                ResizeKeys(SelectedKeys, m_frameLenTextbox.Value);
            }
        });

        if (m_rewind != null)
        {
            m_rewind.OnButtonClick.DoEveryTime(RewindSequence);
        }

        if (m_fastforward != null)
        {
            m_fastforward.OnButtonClick.DoEveryTime(FastfowardSequence);
        }

        if (m_play != null)
        {
            m_play.OnButtonClick.DoEveryTime(TogglePlaySequence);
        }

        if (m_btnNewLabel != null)
        {
            m_btnNewLabel.OnButtonClick.DoEveryTime(AddNewBroadcastMessage);
        }

        if (m_btnPlaybackType != null)
        {
            m_btnPlaybackType.OnButtonClick.DoEveryTime(OnTogglePlaybackType);
            // On mouse up the toggle's pressed state is forced back to the mode, pressed for LOOP
            // and PINGPONG.
            m_btnPlaybackType.OnMouseUp.DoEveryTime((float px, float py, eMouseButtons button) => { m_btnPlaybackType.Pressed = m_playbackMode != eSequencePlayback.PLAY_ONCE; });
            UpdatePlaybackTypeIcon();
        }
        
        if (Sequence == null)
        {
            EnableSequenceButtons(false);
        }
        
        m_registration_Tick = WindowManager.OnProcess.DoEveryTime(Tick);

        // Replaces the inherited Head_Changed handler so pin moves go through SetSequenceHead.
        HeadPin.PropertyChanged.Remove(Head_Changed);
        HeadPin.PropertyChanged.DoEveryTime(HeadPin_Changed);
    }

    public void Tick(TimeSpan _deltaTime)
    {
        if (IsSequencePlaying == false || Sequence == null)
        {
            return;
        }

        // Speed 12 over a 0.05 s frame advances the head by 0.6.
        float speed = Sequence.actualSpeed;
        m_animHead += (float)(speed * _deltaTime.TotalSeconds);

        float v = m_sequenceHead;
        SetSequenceHead(m_animHead);
        
        // A head that did not move means the mapping held it at the end, which ends PLAY_ONCE
        // playback; LOOP and PINGPONG keep running.
        if (m_sequenceHead == v && m_playbackMode == eSequencePlayback.PLAY_ONCE)
        {
            StopSequence();
        }
    }

    /// <summary>
    /// Only the four playback controls are toggled; the label button and text boxes are left as
    /// they are.
    /// </summary>
    public void EnableSequenceButtons(bool _enable)
    {
        if (m_play != null)
        {
            m_play.Deactivated = !_enable;
        }

        if (m_rewind != null)
        {
            m_rewind.Deactivated = !_enable;
        }

        if (m_fastforward != null)
        {
            m_fastforward.Deactivated = !_enable;
        }

        if (m_btnPlaybackType != null)
        {
            m_btnPlaybackType.Deactivated = !_enable;
        }
        
    }

    public void SetFrameIndexText()
    {
        if (m_frameNumTextbox != null && Sequence != null)
        {
            // Truncated head plus one, capped at the length: head 4.6 shows 5, and on a 5-frame
            // sequence head 4.9999 shows 5.
            var frameNum = Math.Min((int)m_sequenceHead + 1, (int)Sequence.length);
            m_frameNumTextbox.Value = frameNum;
        }
    }

    public void SetFrameCountText()
    {
        if (m_frameCountLabel != null && Sequence != null)
        {
            string frameString = "/" + ((int)Sequence.length).ToString();
            m_frameCountLabel.Caption = frameString;
        }
    }

    public void SetFrameLenText()
    {
        if (m_frameLenTextbox != null && Sequence != null)
        {
            // Shows the length of the last selected key and disables the box when nothing is
            // selected.
            DopeSheetKey lastSelected = SelectedKeys?.LastOrDefault();
            m_frameLenTextbox.Deactivated = lastSelected == null;
            if (lastSelected != null)
            {
                float length = lastSelected.Length;
                m_frameLenTextbox.Value = length;
            }
        }
    }
    
    private void OnTogglePlaybackType()
    {
        // Cycle between play once, loop and ping-pong.
        switch (m_playbackMode)
        {
            case eSequencePlayback.PLAY_ONCE:
                m_playbackMode = eSequencePlayback.LOOP;
                break;
            
            case eSequencePlayback.LOOP:
                m_playbackMode = eSequencePlayback.PINGPONG;
                break;
            
            case eSequencePlayback.PINGPONG:
                m_playbackMode = eSequencePlayback.PLAY_ONCE;
                break;
        }
        
        UpdatePlaybackTypeIcon();
    }

    private void UpdatePlaybackTypeIcon()
    {
        // The ping-pong mode has its own style; pressed separates LOOP from PLAY_ONCE.
        switch (m_playbackMode)
        {
            case eSequencePlayback.PLAY_ONCE:
                m_btnPlaybackType.StyleName = "dopesheet_btn_playback";
                m_btnPlaybackType.Pressed = false;
                break;

            case eSequencePlayback.LOOP:
                m_btnPlaybackType.StyleName = "dopesheet_btn_playback";
                m_btnPlaybackType.Pressed = true;
                break;
            
            case eSequencePlayback.PINGPONG:
                m_btnPlaybackType.StyleName = "dopesheet_btn_playback_pingpong";
                m_btnPlaybackType.Pressed = true;
                break;
        }
    }
    
    private void TogglePlaySequence()
    {
        if (IsSequencePlaying == false)
        {
            PlaySequence();   
        }
        else
        {
            StopSequence();
        }
    }
    
    public void PlaySequence()
    {
        if (Sequence == null)
        {
            return;
        }

        if (m_playbackMode == eSequencePlayback.PLAY_ONCE)
        {
            // Uses the same end as FastfowardSequence, so a head parked there by fast forward
            // counts as finished and restarts from 0.
            float sequenceEnd = (Sequence.visibleRange?.y ?? Sequence.length) - 0.0001f;
            // Rewind if we're at the end and we're PLAY_ONCE. If we're LOOP we don't want to rewind, and if we're PINGPONG we should continue from here.
            if (m_sequenceHead >= sequenceEnd)
            {
                SetSequenceHead(0);
            }
        }

        if (m_play != null)
        {
            m_play.StyleName = "dopesheet_btn_stop";
        }
        
        IsSequencePlaying = true;
        
        // Playback time restarts from the displayed head, not from where the previous run's
        // unmapped time had reached.
        m_animHead = m_sequenceHead;
    }
    
    public void StopSequence()
    {
        if (m_play != null)
        {
            m_play.StyleName = "dopesheet_btn_play";
        }
        IsSequencePlaying = false;
        
        // reset head to current location
        m_animHead = m_sequenceHead;
    }

    public void RewindSequence()
    {
        if (Sequence == null)
        {
            return;
        }

        // Rewind goes to the start of the visible range, or 0 without one.
        float start = Sequence.visibleRange != null ? Sequence.visibleRange.x : 0;
        SetSequenceHead(start, true);
    }

    public void FastfowardSequence()
    {
        if (Sequence == null)
        {
            return;
        }

        // Kept just under the end of the visible range or sequence so the head lands on the final
        // frame.
        float end = (Sequence.visibleRange != null ? Sequence.visibleRange.y : Sequence.length) - 0.0001f;
        SetSequenceHead(end, true);
    }

    public void AddNewBroadcastMessage()
    {
        if (Sequence == null)
        {
            return;
        }

        // A cloned store, or a new one, is filled inside the undoable action and then assigned
        // whole to Sequence.events.
        var evStore = (KeyframeStore<MessageEventKeyframe>)Sequence.events?.CloneForUndoable(null) 
                      ?? new KeyframeStore<MessageEventKeyframe>();
        float head = m_sequenceHead;
        // An existing event at the head is not duplicated, but its editor still opens below.
        if (evStore.GetThisOrNull(head) == null)
        {
            UndoManager.DoUndoableAction("Add broadcast message", Sequence, () =>
            {
                evStore.Add(head, 0, new MessageEventKeyframe(), false);
                Sequence.events = evStore;
            });
        }

        BeginEditEvent(head);
    }
}
