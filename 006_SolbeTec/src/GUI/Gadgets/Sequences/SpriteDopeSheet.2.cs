/*
 * Specialises the sequence dope sheet for sprite frames. It swaps in its own control bar, keeps
 * the sequence length large enough for every keyframe, and drives a playback head shown on a
 * SequenceCanvas. Every change to the shown head goes through SetSequenceHead, which is called by
 * the frame text box, key selection, the head pin, the toolbar buttons and the per-frame Tick; it
 * updates the canvas, the pin and the frame text and raises OnSequenceDisplayHeadChanged.
 * InitialiseToolbar must run after AddLayout has created the control bar, and until it supplies
 * the canvas, SetSequenceHead does nothing. During playback, Tick advances an unmapped position in
 * m_animHead, and m_sequenceHead holds the value the playback mode maps it to.
 */
using System;
using System.Linq;
using System.ComponentModel;
using SolbeTec.Plugins;
using SolbeTec.Utils;
using Core.CoreOS.Input;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using System.Collections.Generic;

#pragma warning disable 612, 618

namespace SolbeTec.GUI.Gadgets.Sequences;

public class SpriteDopeSheet : SequenceDopeSheet
{
    //========================================================================================================================
    //Playback
    public WeakEventStruct<Action> OnSequenceDisplayHeadChanged = new WeakEventStruct<Action>();

    //========================================================================================================================
    public SpriteDopeSheet(IProvideIDE _owner) : base(_owner)
    {
    }

    //========================================================================================================================
    public override void Destroy()
    {
        // Clearing the listeners and removing the tick registration stops OnProcess from calling
        // Tick. The registration is null if InitialiseToolbar never ran, hence the
        // null-conditional.
        base.Destroy();

        OnSequenceDisplayHeadChanged.ClearListeners();
        m_registration_Tick?.Remove();
    }

    //========================================================================================================================
    protected override void Init()
    {
        base.Init();

        StyleName = "sprite_editor_dope_sheet";
        Tracks.StyleName = "sprite_editor_dope_sheet_tracks";
        Tracks.AllowMoveToExistingKey = true;
        Tracks.PushAdjacentKeys = true;

        BindPropertyName = "tracks";

        ShowOnlyTracks();

        // Track updates, key resizes and key moves all end in UpdateLength so Length covers the
        // furthest key. Selecting a key moves the playback head to it.
        OnTracksUpdated.DoEveryTime(Handle_TracksUpdated);
        OnKeyResized.DoEveryTime(Handle_KeysResized);
        OnKeyMoved.DoEveryTime(Handle_KeysMoved);
        OnKeySelected.DoEveryTime(Handle_KeySelected);
    }

    //========================================================================================================================
    private GUIBase ControlBar
    {
        get;
        set;
    }

    protected override void AddLayout()
    {
        // Reuses the base dope sheet's layout but replaces its control bar. The base bar is
        // detached and destroyed, and the first gadget of the "SpriteDopeControlPanel" layout is
        // added to the same parent.
        LayoutID lid = LayoutManager.RetrieveLayoutID("SequenceDopeSheet");
        AddLayout(LayoutManager.RetrieveLayout(lid), null);

        GUIBase base_control_bar = FindGadget("control_bar_grid", true);
        GUIBase base_parent = base_control_bar.parent;
        base_control_bar.RemoveFromParent();
        base_control_bar.Destroy();

        // The empty panel may be absent from the layout, so it is destroyed only when found.
        GUIBase empty_panel = FindGadget<GUIBase>("dopesheet_empty_panel", true);
        if (empty_panel != null)
        {
            empty_panel.Destroy();
        }
        
        GUIBase new_control_bar = WindowInterface.CreateLayout("SpriteDopeControlPanel")[0] as GUIBase;
        base_parent.AddChildGadget(new_control_bar, -1);
        // InitialiseToolbar looks up every playback control inside this bar.
        ControlBar = new_control_bar;
    }

    //========================================================================================================================
    void Handle_KeysResized(DopeSheetKey _key, float _newLength, bool _snapped)
    {
        UpdateLength();
    }

    //========================================================================================================================
    void Handle_KeysMoved(DopeSheetKey _key, float _newKey, bool _snapped)
    {
        UpdateLength();
    }

    //========================================================================================================================
    void Handle_TracksUpdated(List<IDopeSheetModel> _items)
    {
        UpdateLength();
    }

    //========================================================================================================================
    void Handle_KeySelected(DopeSheetKey _key)
    {
        // Moves the head to the selected key's start position and stops any playback.
        SetSequenceHead(_key.Key, true);
    }

    //========================================================================================================================
    public bool Handle_KeyPressed(DopeSheetKey _dskey, Key _key)
    {
        // Left and right arrows move the selection to the previous or next keyframe of the first
        // track only, and give that key focus. Arrow keys return true, reporting the key as
        // handled, even when the key is not found or is already at the first or last position; any
        // other key returns false.
        if (_key == Key.ArrowLeft || _key == Key.ArrowRight)
        {
            if (Items != null && Items.Count > 0)
            {
                IList<DopeSheetKey> Keys = Items[0].Keyframes;
                if (Keys != null)
                {
                    int key_index = Keys.IndexOf(_dskey);

                    if (key_index != -1)
                    {
                        int new_keyframe_idx = (_key == Key.ArrowLeft) ? key_index - 1 : key_index + 1;
                        // Stepping past either end does nothing: from key 0, ArrowLeft gives -1
                        // and the selection stays.
                        if (new_keyframe_idx >= 0 && new_keyframe_idx < Keys.Count)
                        {
                            DopeSheetKey k = Items[0].Keyframes[new_keyframe_idx];
                            Tracks.TrackPanel.DeselectAllKeys();
                            Tracks.TrackPanel.SelectKey(k);
                            WindowInterface.SetFocus(k, true, false, false);
                        }
                    }
                }
            }

            return true;
        }

        return false;
    }

    //========================================================================================================================
    protected override void OnBoundObjectChanged(Object _sender, string _propertyName)
    {
        // A "keyframes" change recomputes the length. A "length" change refreshes the "/N" label
        // and moves the head to 0 with a stop, but the stop happens only if the head actually
        // moves, because SetSequenceHead returns early when the head is unchanged.
        base.OnBoundObjectChanged(_sender, _propertyName);

        switch(_propertyName)
        {
            case "keyframes": UpdateLength(); break;
            case "length": SetFrameCountText(); SetSequenceHead(0.0f, true); break;
        }
    }

    //========================================================================================================================
    void UpdateLength()
    {
        // Takes the furthest key end (Key + Length) over all tracks and raises Length to it, but
        // never lowers it here. With Length 20 and keys ending at 12, the length stays 20; a key
        // at 22 with length 3 makes it 25. A track with no keys contributes 0.
        float largestKey = 0;

        foreach(IDopeSheetModel track in Items)
        {
            float sum = 0;
            foreach(DopeSheetKey k in track.Keyframes)
            {
                sum = Math.Max(sum, k.Key + k.Length);
            }
            largestKey = Math.Max(largestKey, sum);
        }
        Length = Math.Max(Length, largestKey);
    }

    //========================================================================================================================
    internal void ResizeSelectedKeys(int _lengthDelta)
    {
        // Only the first track's keys are resized. Each selected key changes by _lengthDelta but
        // not below 1, and every later key shifts by the change actually applied. For keys at 0
        // (length 2), 2 (length 3) and 5 (length 1) with the first selected and a delta of +2, its
        // length becomes 4 and the others move to 4 and 7. A delta of -5 clamps that key to 1, so
        // the others move back by 1.
        IList<DopeSheetKey> Keys = Items?.FirstOrDefault().Keyframes;
        if (Keys != null)
        {
            for (int i = 0; i < Keys.Count; i++)
            {
                DopeSheetKey k = Keys[i];
                if (SelectedKeys.Contains(k))
                {
                    const float minLength = 1.0f;
                    float newLength = Math.Max(k.Length + _lengthDelta, minLength);
                    float delta = newLength - k.Length;
                    if (delta != 0.0f)
                    {
                        k.Length = newLength;
                        for (int j = i + 1; j < Keys.Count; j++)
                        {
                            Keys[j].Key += delta;
                        }
                    }
                }
            }
        }
    }

    //========================================================================================================================
    public float SequenceDisplayHead
    {
        // The head after the playback mode's mapping, as shown on the canvas.
        get { return m_sequenceHead; }
    }

    //========================================================================================================================
    public bool IsSequencePlaying
    {
        // Set only by PlaySequence and StopSequence; Tick advances the head only while this is
        // true.
        get; private set;
    }
    //Sets the Headpin

    //========================================================================================================================
    public void SetSequenceHead(float _headPosition, bool _bStopPlayback = false)
    {
        // The head does not move until InitialiseToolbar has supplied the canvas and a sequence is
        // set.
        if (m_canvas == null || Sequence == null)
            return;

        // SequencePlayback.GetHead maps the requested position for the current mode. If the result
        // equals the current head, the call ends here: no event is raised and playback is not
        // stopped, even when that was asked.
        float actualHead = SequencePlayback.GetHead(Sequence, _headPosition, m_playbackMode);
        if (m_sequenceHead == actualHead)
            return;

        //Update the sequence head 
        m_sequenceHead = actualHead;

        //Update the canvas
        m_canvas.DisplaySequence(m_sequenceHead);

        // The pin is written only when it differs, so a call that started from the pin's own key
        // may leave it as it is.
        if (HeadPin.Key != m_sequenceHead)
            HeadPin.Key = m_sequenceHead;

        //Update the text box
        SetFrameIndexText();

        //Some events (i.e. when a user takes control with the mouse) should force a sequence stop
        if (_bStopPlayback)
            StopSequence();

        OnSequenceDisplayHeadChanged.Throw();
    }

    //========================================================================================================================
    private void HeadPin_Changed(object _sender, PropertyChangedEventArgs _e)
    {
        // Only changes to the pin's Key move the head, and they do not stop playback because false
        // is passed.
        if (_e.PropertyName == "Key")
        {
            DopeSheetPin pin = (DopeSheetPin)_sender;
            SetSequenceHead(pin.Key, false);
        }
    }

    //========================================================================================================================
    public void InitialiseToolbar(SequenceCanvas _canvas)
    {
        GUIBase controlBar = ControlBar;
        m_play = controlBar.FindGadget<Button>("btn_play", true);
        m_btnPlaybackType = controlBar.FindGadget<ToggleButton>("btn_playbacktype", true);
        m_rewind = controlBar.FindGadget<Button>("btn_rewind", true);
        m_fastforward = controlBar.FindGadget<Button>("btn_fastforward", true);
        m_btnNewLabel = controlBar.FindGadget<Button>("btn_new_label", true);

        // Once the canvas is set, SetSequenceHead starts updating the display.
        m_canvas = _canvas;

        //Init the framecount
        m_frameNumTextbox = controlBar.FindGadget<NumericTextBox>("framenum_textbox", true);
        m_frameCountLabel = controlBar.FindGadget<Label>("framecount_label", true);
        SetFrameCountText();
        SetFrameIndexText();
        // The mode starts from the sequence's own playback setting; with no sequence, the field
        // keeps its initial value.
        if (Sequence != null)
            m_playbackMode = Sequence.playback;

        // The text box is 1-based and the head is 0-based. With a length of 10, entering 5.7
        // floors to 5 and gives frame 4, and entering 15 gives 14, which clamps to 9.
        m_frameNumTextbox.OnValueChanged.DoEveryTime(delegate(string _value)
        {
            if (Sequence != null)
            {
                //Framenum textbox counts from 1, so we need to offset it by -1 
                float displayFrame = MathHelper.Clamp(
                    (float)Math.Floor(m_frameNumTextbox.Value) - 1,
                    0.0f,
                    Sequence.length - 1);

                SetSequenceHead(displayFrame, true);
            }
        });

        //Rewind & Fast forwawrd
        if (m_rewind != null)
            m_rewind.OnButtonClick.DoEveryTime(RewindSequence);

        if (m_fastforward != null)
            m_fastforward.OnButtonClick.DoEveryTime(FastfowardSequence);

        //Play & Pause
        if (m_play != null)
            m_play.OnButtonClick.DoEveryTime(TogglePlaySequence);

        //Add new label
        if (m_btnNewLabel != null)
            m_btnNewLabel.OnButtonClick.DoEveryTime(AddNewBroadcastMessage);

        //Playback mode
        if (m_btnPlaybackType != null)
        {
            m_btnPlaybackType.OnButtonClick.DoEveryTime(OnTogglePlaybackType);
            // After a mouse-up, the toggle's pressed state is reset to whether the mode's numeric
            // value is non-zero, overriding the state the button's own click gave it.
            m_btnPlaybackType.OnMouseUp.DoEveryTime(delegate(float a, float b, eMouseButtons c)
            {
                m_btnPlaybackType.Pressed = (uint)m_playbackMode != 0u;
            });
            UpdatePlaybackTypeIcon();
        }

        if (Sequence == null)
            EnableSequenceButtons(false);

        // The registration is kept so Destroy can remove Tick from the window manager's process
        // event.
        m_registration_Tick = WindowManager.OnProcess.DoEveryTime(Tick);
        // Replaces the base Head_Changed listener with HeadPin_Changed, so pin changes go through
        // SetSequenceHead.
        HeadPin.PropertyChanged.Remove(Head_Changed);
        HeadPin.PropertyChanged.DoEveryTime(HeadPin_Changed);
    }

    //========================================================================================================================
    public void Tick(TimeSpan _deltaTime)
    {
        if (IsSequencePlaying == false || Sequence == null)
            return;

        float actualSpeed = Sequence.actualSpeed;

        // Adds speed times elapsed seconds to the unmapped position; at a speed of 30 and 0.1 s it
        // moves 3 units. SetSequenceHead then maps it through GetHead.
        m_animHead += (float)(actualSpeed * _deltaTime.TotalSeconds);

        //Stop the playback if the end of the sequence is reached
        float oldHead = m_sequenceHead;
        SetSequenceHead(m_animHead);
        // Playback stops here only in Forward mode, and only when the head did not move this tick;
        // Reverse and PingPong keep ticking.
        if (m_sequenceHead == oldHead && m_playbackMode == eSequencePlayback.Forward)
            StopSequence();
    }

    //========================================================================================================================
    //Called after setting the sequence
    public void EnableSequenceButtons(bool _enable)
    {
        // Covers play, rewind, fast forward and the playback type toggle; the new label button is
        // left as it is.
        if (m_play != null)
            m_play.Deactivated = !_enable;

        if (m_rewind != null)
            m_rewind.Deactivated = !_enable;

        if (m_fastforward != null)
            m_fastforward.Deactivated = !_enable;

        if (m_btnPlaybackType != null)
            m_btnPlaybackType.Deactivated = !_enable;
    }

    //========================================================================================================================
    //This is queries outside of the control, so also allow it to be manually called
    public void SetFrameIndexText()
    {
        // A head of 4.7 shows 5. A head of 9.9999 in a sequence of length 10 gives 10, and the cap
        // keeps the display at 10 even for a head of 10.
        if (m_frameNumTextbox != null && Sequence != null)
        {
            //Numerotextbox counts from 1, so we need to offset it by +1
            int adjustedFrame = (int)m_sequenceHead + 1;
            adjustedFrame = Math.Min(adjustedFrame, (int)Sequence.length); //Don't allow the next frame > Length for display

            m_frameNumTextbox.Value = adjustedFrame;
        }
    }

    //========================================================================================================================
    public void SetFrameCountText()
    {
        if (m_frameCountLabel != null && Sequence != null)
        {
            // Shows the length truncated to an integer after a slash, so 12.0 gives "/12".
            string framecount = "/" + ((int)Sequence.length).ToString();
            m_frameCountLabel.Caption = framecount;
        }
    }

    //========================================================================================================================
    void OnTogglePlaybackType()
    {
        // Cycles Forward, Reverse, PingPong and back to Forward; any other mode is left unchanged.
        switch(m_playbackMode)
        {
            case eSequencePlayback.Forward: m_playbackMode = eSequencePlayback.Reverse; break;
            case eSequencePlayback.Reverse: m_playbackMode = eSequencePlayback.PingPong; break;
            case eSequencePlayback.PingPong: m_playbackMode = eSequencePlayback.Forward; break;
        }

        UpdatePlaybackTypeIcon();
    }

    //========================================================================================================================
    private void UpdatePlaybackTypeIcon()
    {
        // Forward and Reverse share one style and differ only in the pressed state; PingPong has
        // its own style and is shown pressed.
        switch(m_playbackMode)
        {
            case eSequencePlayback.Forward:
            {
                m_btnPlaybackType.StyleName = "dopesheet_btn_playback";
                m_btnPlaybackType.Pressed = false;
            }
            break;

            case eSequencePlayback.Reverse:
            {
                m_btnPlaybackType.StyleName = "dopesheet_btn_playback";
                m_btnPlaybackType.Pressed = true;
            }
            break;

            case eSequencePlayback.PingPong:
            {
                m_btnPlaybackType.StyleName = "dopesheet_btn_playback_pingpong";
                m_btnPlaybackType.Pressed = true;
            }
            break;
        }
    }

    //========================================================================================================================
    private void TogglePlaySequence()
    {
        if (IsSequencePlaying == false)
            PlaySequence();
        else
            StopSequence();
    }

    //========================================================================================================================
    public void PlaySequence()
    {
        // In Forward mode, a head already at the end first restarts at 0. The end is the visible
        // range's end, or the length, less 0.0001. With a length of 10 the end is 9.9999, so
        // pressing play after fast forward starts from the beginning.
        if (Sequence == null)
            return;

        //Reset the sequence if it has reached the end
        if (m_playbackMode == eSequencePlayback.Forward)
            {
                float final = (Sequence.visibleRange?.y ?? Sequence.length) - 0.0001f;
                if (m_sequenceHead >= final)
                    SetSequenceHead(0.0f);
            }

        if (m_play != null)
            m_play.StyleName = "dopesheet_btn_stop";
        IsSequencePlaying = true;
        // Playback continues from the shown head, so Tick adds time to the current position.
        m_animHead = m_sequenceHead;
    }

    //========================================================================================================================
    public void StopSequence()
    {
        if (m_play != null)
            m_play.StyleName = "dopesheet_btn_play";
        IsSequencePlaying = false;
        // Syncing m_animHead means the next play resumes from where the head stopped.
        m_animHead = m_sequenceHead;
    }

    //========================================================================================================================
    public void RewindSequence()
    {
        if (Sequence == null)
            return;

        // Goes to the start of the visible range, or to 0 when there is none.
        float displayFrame = Sequence.visibleRange == null ? 0.0f : Sequence.visibleRange.x;
        SetSequenceHead(displayFrame, true);
    }

    //========================================================================================================================
    public void FastfowardSequence()
    {
        if (Sequence == null)
            return;

        // Lands 0.0001 before the end so the head stays below the length: with a length of 10 it
        // is 9.9999, shown as frame 10.
        float final = (Sequence.visibleRange == null ? Sequence.length : Sequence.visibleRange.y) - 0.0001f;      
        SetSequenceHead(final, true);
    }

    //========================================================================================================================
    public void AddNewBroadcastMessage()
    {
        if (Sequence == null)
            return;

        // Works on the store from CloneForUndoable, or on a new empty store when there are no
        // events, and assigns it to Sequence.events inside the undoable action rather than editing
        // the sequence's store directly.
        KeyframeStore<MessageEventKeyframe> evStore = Sequence.events?.CloneForUndoable() ?? new KeyframeStore<MessageEventKeyframe>();
        float head = m_sequenceHead;

        //If there is an existing message already at this keyframe, just edit it
        if (evStore.GetThisOrNull(head) == null)
        {
            // A message is added only when none sits exactly at the head; either way the event at
            // the head is then opened for editing.
            UndoManager.DoUndoableAction("Add broadcast message", Sequence, delegate()
            {
                evStore.Add(head, 0, new MessageEventKeyframe());
                Sequence.events = evStore;
            });
        }

        //Then begin the editing process
        BeginEditEvent(head);
    }

    //========================================================================================================================
    private Button m_play;
    private ToggleButton m_btnPlaybackType;
    private Button m_rewind;
    private Button m_fastforward;
    private Button m_btnNewLabel;
    private NumericTextBox m_frameNumTextbox;
    private Label m_frameCountLabel;
    /// <summary>
    /// Unmapped playback position that Tick advances; synced to the head whenever playback starts
    /// or stops.
    /// </summary>
    private float m_animHead = 0.0f;
    /// <summary>
    /// Mapped head shown on the canvas, written only by SetSequenceHead.
    /// </summary>
    private float m_sequenceHead = 0.0f;
    private SequenceCanvas m_canvas;
    /// <summary>
    /// Current playback mode; InitialiseToolbar replaces this initial value with the sequence's
    /// setting when a sequence is set.
    /// </summary>
    eSequencePlayback m_playbackMode = eSequencePlayback.Reverse;
    /// <summary>
    /// Tick's registration on the window manager's process event, removed in Destroy.
    /// </summary>
    SystemWeakEventRegistration<ProcessEvent> m_registration_Tick;
}
