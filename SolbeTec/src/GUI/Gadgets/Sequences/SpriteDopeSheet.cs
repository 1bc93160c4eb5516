/*
 * Specialises the sequence dope sheet for sprite editing. It shows tracks only, swaps the standard
 * control bar for the "SpriteDopeControlPanel" layout, and plays the sequence through a
 * SequenceCanvas. The current time lives in m_sequenceHead, which only SetSequenceHead assigns.
 * That method maps the requested time through SequencePlayback.GetHead for the active mode,
 * redraws the canvas, moves the head pin and frame textbox, and raises
 * OnSequenceDisplayHeadChanged. While playing, Tick advances a separate accumulator by the
 * sequence speed and feeds it to SetSequenceHead. InitialiseToolbar must run after AddLayout
 * because it searches ControlBar, and it registers Tick, which Destroy unregisters.
 */
using System;
using System.Collections.Generic;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Plugins;
using SolbeTec.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public class SpriteDopeSheet : SequenceDopeSheet
	{
		private Button m_play;
		private ToggleButton m_btnPlaybackType;
		private Button m_rewind;
		private Button m_fastforward;
		private Button m_btnNewLabel;

		private NumericTextBox m_frameNumTextbox;
		private Label m_frameCountLabel;

		private SequenceCanvas m_canvas;
		/// <summary>
		/// Drives head mapping and end-of-play behaviour. It defaults to Loop, is read from the
		/// sequence in InitialiseToolbar, and is afterwards changed only in this field by the
		/// toggle button.
		/// </summary>
		private eSequencePlayback m_playbackMode = eSequencePlayback.Loop;

		/// <summary>
		/// Unmapped, continuously accumulating playback time that SetSequenceHead turns into the
		/// displayed head. It is resynced to m_sequenceHead whenever playback starts or stops.
		/// </summary>
		private float m_animHead;
		private float m_sequenceHead;

		public WeakEventStruct<Action> OnSequenceDisplayHeadChanged = new WeakEventStruct<Action>();
		public float SequenceDisplayHead => m_sequenceHead;
		public bool IsSequencePlaying { get; private set; }

		public SpriteDopeSheet(IProvideIDE _owner) : base(_owner)
		{
		}

		public override void Destroy()
		{
			base.Destroy();
			OnSequenceDisplayHeadChanged.ClearListeners();
			// Pairs with the OnProcess registration in InitialiseToolbar.
			WindowManager.OnProcess.Remove(Tick);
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

			// Any key or track change recomputes Length through UpdateLength, and selecting a key
			// moves the head to that key.
			OnTracksUpdated.DoEveryTime(Handle_TracksUpdated);
			OnKeyResized.DoEveryTime(Handle_KeysResized);
			OnKeyMoved.DoEveryTime(Handle_KeysMoved);
			OnKeySelected.DoEveryTime(Handle_KeySelected);
		}

		private GUIBase ControlBar { get; set; }
		protected override void AddLayout()
		{
			LayoutID layout_id = LayoutManager.RetrieveLayoutID("SequenceDopeSheet");
			AddLayout(LayoutManager.RetrieveLayout(layout_id));

			// Replaces the base layout's control bar with the sprite control panel in the same
			// parent. The parent is captured before the old bar is removed from it.
			GUIBase controls = this.FindGadget<GUIBase>("control_bar_grid");
			GUIBase controls_parent = controls.parent;
			controls.RemoveFromParent();
			controls.Destroy();

			GUIBase empty_panel = this.FindGadget<GUIBase>("dopesheet_empty_panel");
			if (empty_panel != null)
				empty_panel.Destroy();

			// Only the first element of the created layout is used; it becomes ControlBar for
			// InitialiseToolbar.
			GUIBase dopesheet_controls = WindowInterface.CreateLayout("SpriteDopeControlPanel")[0] as GUIBase;
			controls_parent.AddChildGadget(dopesheet_controls);
			
			ControlBar = dopesheet_controls;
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
			// Jumps the head to the selected key's time and stops playback.
			SetSequenceHead(_key.Key, true);
		}

		/// <summary>
		/// Left and Right move the selection to the adjacent keyframe of the first track only. They
		/// report the key as handled even when no neighbour exists, while any other key returns
		/// false. E.g. with keyframes [a, b, c] and b focused, Left selects a and Right selects c,
		/// but Left on a does nothing.
		/// </summary>
		public bool Handle_KeyPressed(DopeSheetKey _dskey, Key _key)
		{
			if (_key == Key.Right || _key == Key.Left)
			{
				select_next_frame();
				return true;
			}
			return false;

			void select_next_frame()
			{
				if (Items == null || Items.Count <= 0)
					return;

				var keyframes = Items[0].Keyframes;
				if (keyframes == null)
					return;
					
				int i = keyframes.IndexOf(_dskey);
				if (i == -1)
					return;
							
				var i2 = _key == Key.Left ? i - 1 : i + 1;
				if (i2 < 0 || i2 >= keyframes.Count)
					return;

				var next_dskey = Items[0].Keyframes[i2];
					
				//This block is required to perform that prior to WindowManager redraw, a keyframe is selected.
				//Otherwise the old keyframe remains there for a little bit after the key is perforem (no visual issues anyway, it's just a bit odd).
				Tracks.TrackPanel.DeselectAllKeys();
				Tracks.TrackPanel.SelectKey(next_dskey);

				// Focus moves to the new key, so the next arrow press is handled from it.
				WindowInterface.SetFocus(next_dskey, true);
			}
		}
		
		protected override void OnBoundObjectChanged(object _sender, string _propertyName)
		{
			base.OnBoundObjectChanged(_sender, _propertyName);

			// A keyframes change can extend the length. A length change refreshes the frame-count
			// label and rewinds the head to 0, stopping playback.
			switch (_propertyName)
			{
				case "keyframes":
					UpdateLength();
					break;
				case "length":
					SetFrameCountText();
					SetSequenceHead(0f, true);
					break;
			}
		}

		/// <summary>
		/// Finds the latest end (Key + Length) of any keyframe across all tracks, and only ever
		/// grows Length. E.g. keys at 0 with length 1 and at 4 with length 2 give 6, but a Length
		/// of 10 stays 10. With no keyframes Length is unchanged.
		/// </summary>
		private void UpdateLength()
		{
			float length = 0f;
			foreach(IDopeSheetModel track in Items)
			{
				float maxKey = 0f;
				foreach(var key in track.Keyframes)
				{
					maxKey = Math.Max(maxKey, key.Key + key.Length);
				}
				length = Math.Max(length, maxKey);
			}

			Length = Math.Max(Length, length);
		}

		public void SetSequenceHead(float _headPosition, bool _bStopPlayback = false)
		{
			// Nothing happens before InitialiseToolbar has supplied a canvas, or without a
			// sequence.
			if (m_canvas == null || Sequence == null)
				return;

			float head = SequencePlayback.GetHead(Sequence, _headPosition, m_playbackMode);
			// An unchanged mapped head returns here, so listeners hear only real changes.
			if (m_sequenceHead == head)
				return;

			// Stored before the pin moves, because setting HeadPin.Key re-enters this method
			// through HeadPin_Changed. The equality check then ends the nested call whenever its
			// mapped value matches.
			m_sequenceHead = head;

			m_canvas.DisplaySequence(m_sequenceHead);

			if (HeadPin.Key != m_sequenceHead)
				HeadPin.Key = m_sequenceHead;

			SetFrameIndexText();

			if (_bStopPlayback)
				StopSequence();

			OnSequenceDisplayHeadChanged.Throw();
		}

		private void HeadPin_Changed(object _sender, System.ComponentModel.PropertyChangedEventArgs _e)
		{
			// Dragging the pin moves the display without stopping playback; only the Key property
			// is acted on.
			if (_e.PropertyName == "Key")
			{
				DopeSheetPin pin = (DopeSheetPin)_sender;
				SetSequenceHead(pin.Key, false);
			}
		}

		public void InitialiseToolbar(SequenceCanvas _canvas)
		{
			GUIBase control_container = ControlBar;

			m_play = control_container.FindGadget<Button>("btn_play", true);
			m_btnPlaybackType = control_container.FindGadget<ToggleButton>("btn_playbacktype", true);
			m_rewind = control_container.FindGadget<Button>("btn_rewind", true);
			m_fastforward = control_container.FindGadget<Button>("btn_fastforward", true);
			m_btnNewLabel = control_container.FindGadget<Button>("btn_new_label", true);

			m_canvas = _canvas;

			m_frameNumTextbox = control_container.FindGadget<NumericTextBox>("framenum_textbox", true);
			m_frameCountLabel = control_container.FindGadget<Label>("framecount_label", true);
			SetFrameCountText();
			SetFrameIndexText();

			if (Sequence != null)
				m_playbackMode = Sequence.playback;

			m_frameNumTextbox.OnValueChanged.DoEveryTime(delegate(string _value)
			{
				if (Sequence != null)
				{
					// The textbox is 1-based and the head 0-based, so input is floored, reduced by
					// one and clamped to [0, length - 1]. E.g. 3.7 gives head 2, and 15 on a
					// 10-frame sequence gives head 9.
					float value = MathHelper.Clamp((float)Math.Floor(m_frameNumTextbox.Value) - 1, 0, Sequence.length - 1);
					SetSequenceHead(value, true);
				}
			});

			if (m_rewind != null)
				m_rewind.OnButtonClick.DoEveryTime(RewindSequence);

			if (m_fastforward != null)
				m_fastforward.OnButtonClick.DoEveryTime(FastfowardSequence);

			if (m_play != null)
				m_play.OnButtonClick.DoEveryTime(TogglePlaySequence);
			
			if (m_btnNewLabel != null)
				m_btnNewLabel.OnButtonClick.DoEveryTime(AddNewBroadcastMessage);
			
			if (m_btnPlaybackType != null)
			{
				m_btnPlaybackType.OnButtonClick.DoEveryTime(OnTogglePlaybackType);
				
				m_btnPlaybackType.OnMouseUp.DoEveryTime((float a, float b, eMouseButtons c) =>
				{
					// After each mouse-up the pressed state is set back to match the mode: pressed
					// for Loop and PingPong, released for Normal.
					m_btnPlaybackType.Pressed = m_playbackMode != eSequencePlayback.Normal;
				});
				
				UpdatePlaybackTypeIcon();
			}

			if (Sequence == null)
				EnableSequenceButtons(false);

			WindowManager.OnProcess.DoEveryTime(Tick);
			
			// Swaps the Head_Changed listener for HeadPin_Changed so that pin moves go through
			// SetSequenceHead.
			HeadPin.PropertyChanged.Remove(Head_Changed);
			HeadPin.PropertyChanged.DoEveryTime(HeadPin_Changed);
		}
		
		/// <summary>
		/// Adds actualSpeed times the elapsed seconds to m_animHead, e.g. speed 30 over 0.05 s adds
		/// 1.5. In Normal mode, playback stops once a tick leaves the mapped head unmoved.
		/// </summary>
		public void Tick(TimeSpan _deltaTime)
		{
			if (!IsSequencePlaying || Sequence == null)
				return;

			float spd = Sequence.adapter<GMSequenceAdapter>().actualSpeed;
			m_animHead = m_animHead + (float)(spd * _deltaTime.TotalSeconds);
			float currentHead = m_sequenceHead;
			SetSequenceHead(m_animHead);
			if (m_sequenceHead == currentHead && m_playbackMode == eSequencePlayback.Normal)
				StopSequence();
		}

		public void EnableSequenceButtons(bool _enable)
		{
			if (m_play != null)
				m_play.Deactivated = !_enable;

			if (m_rewind != null)
				m_rewind.Deactivated = !_enable;

			if (m_fastforward != null)
				m_fastforward.Deactivated = !_enable;

			if (m_btnPlaybackType != null)
				m_btnPlaybackType.Deactivated = !_enable;
		}

		public void SetFrameIndexText()
		{
			if (m_frameNumTextbox != null && Sequence != null)
			{
				// Shows the 1-based frame under the head, capped at the sequence length. E.g. head
				// 2.5 shows frame 3, and head 9.9999 on length 10 shows 10.
				int frame = Math.Min((int)m_sequenceHead + 1, (int)Sequence.length);
				m_frameNumTextbox.Value = frame;
			}
		}

		public void SetFrameCountText()
		{
			if (m_frameCountLabel != null && Sequence != null)
			{
				// E.g. a length of 12 gives the caption "/12".
				string text = "/" + ((int)Sequence.length).ToString();
				m_frameCountLabel.Caption = text;
			}
		}

		private void OnTogglePlaybackType()
		{
			// Cycles Normal, then Loop, then PingPong, then back to Normal.
			switch (m_playbackMode)
			{
				case eSequencePlayback.Normal:
					m_playbackMode = eSequencePlayback.Loop;
				break;
				case eSequencePlayback.Loop:
					m_playbackMode = eSequencePlayback.PingPong;
				break;
				case eSequencePlayback.PingPong:
					m_playbackMode = eSequencePlayback.Normal;
				break;
			}
			UpdatePlaybackTypeIcon();
		}

		private void UpdatePlaybackTypeIcon()
		{
			// Loop and PingPong both show as pressed; PingPong also gets its own style.
			switch (m_playbackMode)
			{
				case eSequencePlayback.Normal:
					m_btnPlaybackType.StyleName = "dopesheet_btn_playback";
					m_btnPlaybackType.Pressed = false;
				break;
				case eSequencePlayback.Loop:
					m_btnPlaybackType.StyleName = "dopesheet_btn_playback";
					m_btnPlaybackType.Pressed = true;
				break;
				case eSequencePlayback.PingPong:
					m_btnPlaybackType.StyleName = "dopesheet_btn_playback_pingpong";
					m_btnPlaybackType.Pressed = true;
				break;
			}
		}

		private void TogglePlaySequence()
		{
			if (!IsSequencePlaying)
				PlaySequence();
			else
				StopSequence();
		}

		public void PlaySequence()
		{
			if (Sequence == null)
				return;

			// In Normal mode a head already at the end restarts from 0, so pressing Play after
			// reaching the end replays the sequence. The end is the visible range end, or the
			// length, minus 0.0001. E.g. length 10 gives an end of 9.9999, which is exactly where
			// FastfowardSequence leaves the head.
			if (m_playbackMode == eSequencePlayback.Normal)
			{
				float end = (Sequence.visibleRange?.y ?? Sequence.length) - 0.0001f;
				if (m_sequenceHead >= end)
					SetSequenceHead(0f);
			}

			if (m_play != null)
				m_play.StyleName = "dopesheet_btn_stop";

			IsSequencePlaying = true;
			// The accumulator starts from the displayed head so Tick continues from here.
			m_animHead = m_sequenceHead;
		}

		public void StopSequence()
		{
			if (m_play != null)
				m_play.StyleName = "dopesheet_btn_play";

			IsSequencePlaying = false;
			m_animHead = m_sequenceHead;
		}

		public void RewindSequence()
		{
			if (Sequence == null)
				return;

			// Rewinds to the start of the visible range, or to 0 when there is none.
			float position = Sequence.visibleRange == null ? 0f : Sequence.visibleRange.x;
			SetSequenceHead(position, true);
		}

		public void FastfowardSequence()
		{
			if (Sequence == null)
				return;

			// Subtracting 0.0001 keeps the head just inside the end, which matches PlaySequence's
			// end test.
			float position = (Sequence.visibleRange == null ? Sequence.length : Sequence.visibleRange.y) - 0.0001f;
			SetSequenceHead(position, true);
		}
		
		/// <summary>
		/// Adds an empty broadcast message keyframe at the head if none exists there, then opens
		/// the event at the head for editing either way. The store comes from CloneForUndoable on
		/// the current events, or is created new when that yields null. It is written to
		/// Sequence.events only inside the undoable action.
		/// </summary>
		public void AddNewBroadcastMessage()
		{
			if (Sequence == null)
				return;
			
			KeyframeStore<MessageEventKeyframe> evStore = Sequence.events?.CloneForUndoable(null) as KeyframeStore<MessageEventKeyframe>;
			if (evStore == null)
				evStore = new KeyframeStore<MessageEventKeyframe>();

			float head = m_sequenceHead;
			
			if (evStore.GetThisOrNull(head) == null)
			{
				UndoManager.DoUndoableAction("Add broadcast message", Sequence, () =>
				{
					evStore.Add(head, 0, new MessageEventKeyframe());
					Sequence.events = evStore;
				});
			}

			BeginEditEvent(head);
		}
	}
}
