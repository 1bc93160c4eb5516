/*
 * A dope sheet timeline pin for a message-event keyframe, labelled with the keyframe's event names
 * joined by commas. Double-clicking opens an edit dialog built from the EventPinDialog layout,
 * where the names can be retyped as a comma list and the pin's Key changed in frames or time
 * units. Saving replaces Event with a freshly parsed keyframe. The dialog also closes when it
 * loses focus, and closing raises OnUpdated. The delete button raises OnDeleted so listeners can
 * remove the pin.
 */
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public class EventPin : DopeSheetTimelinePin
	{
		public WeakEventStruct<DeleteEventPin> OnDeleted = new WeakEventStruct<DeleteEventPin>();
		public WeakEventStruct<DeleteEventPin> OnUpdated = new WeakEventStruct<DeleteEventPin>();
		
		readonly IWindowInterface m_win;

		private Window m_dialog;
		private TextBox m_eventTextbox;
		private NumericTextBox m_frameLabel;

		
		private MessageEventKeyframe m_event;
		public MessageEventKeyframe Event
		{
			get => m_event;

			set
			{
				// Assigning the current value does nothing. Otherwise the label is rebuilt: events
				// ["a", "b"] give "a, b", and a null list gives an empty label.
				if (m_event == value)
					return;
				m_event = value;

				ToolTipLocalisationCaption = null;

				var text = string.Empty;

				if(m_event.Events != null)
				{
					for (int i = 0; i < m_event.Events.Count; ++i)
					{
						if (i > 0)
							text += ", ";
						text += m_event.Events[i];
					}
				}

				OnPropertyChanged("Event");
				LabelText = text;
			}
		}

		
		
		readonly GMSequence Sequence;

		public EventPin(IWindowInterface _win, GMSequence _sequenceRef)
		{
			m_win = _win;
			ClampToRangeMin = false;
			ClampToRangeMax = false;
			ClampToEnd = true;

			StyleName = "dope_sheet_message_pin";
			OnMouseLeftDoubleClick.DoEveryTime(LeftDoubleClick);

			LabelText = string.Empty;
			MaxWidth = GUIMeasurement.DpiPixels(70f);
			PinGraphicWidth = 26f;

			Sequence = _sequenceRef;
		}

		private void DeleteEvent()
		{
			if (OnDeleted.HasListeners)
				OnDeleted.Throw(this);
		}
		
		
		private void LeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			BeginEdit();
		}

		public void BeginEdit()
		{
			// Only one dialog is kept per pin, so a second call just refocuses the open one.
			if (m_dialog != null)
			{
				m_win.SetFocus(m_dialog, true);
				return;
			}
			
			var _gList  = m_win.CreateLayout("EventPinDialog");
			// The layout must produce exactly one gadget, and that gadget must be a Window.
			// Otherwise nothing opens.
			if (_gList == null || _gList.Count != 1) {
				YYDebug.MissingLayout("EventPinDialog", "BeginEdit");
				return;
			}

			m_dialog = _gList[0] as Window;
			if (m_dialog == null) {
				YYDebug.MissingLayout("EventPinDialog", "BeginEdit");
				return;
			}

			var iconBoxGadget = m_dialog.FindGadget<GUIBase>("icon_cell", true);
			if (iconBoxGadget != null) {
				var icongadget = new Image();
				icongadget.StyleName = "dopesheet_broadcast_messages_icon";
				iconBoxGadget.AddChildGadget(icongadget);
			}
			Button btnSave = m_dialog.FindGadget<Button>("btn_ok", true);
			TextBox tbEvents = m_dialog.FindGadget<TextBox>("textbox_events", true);
			m_eventTextbox = tbEvents; 

			if (btnSave == null || tbEvents == null) {
				// Clearing m_dialog lets a later call try to build the dialog again instead of
				// focusing a half-wired one.
				m_dialog = null;
				YYDebug.MissingLayout("EventPinDialog", "BeginEdit");
				return;
			}

			m_frameLabel = m_dialog.FindGadget<NumericTextBox>("frame_label", true);
			m_frameLabel.OnInputComplete.DoEveryTime((string _value) => {
				ApplyFrameValue(m_frameLabel);
			});

			// first keeps the text shown when the dialog opens, so Save rebuilds the keyframe only
			// if the user changed it. With a null Events list the textbox keeps its layout text.
			string first = string.Empty;
			if (Event.Events != null)
			{
				for (int i = 0; i < Event.Events.Count; ++i)
				{
					if (i > 0)
						first += ", ";
					first += Event.Events[i];
				}
				tbEvents.Text = first;
			}

			m_dialog.OnFocus.DoEveryTime(OnDialogFocusChanged);

			// Unhooks the focus handler and clears m_dialog, so the next BeginEdit builds a fresh
			// dialog.
			m_dialog.OnDestroyed.DoEveryTime(delegate
			{
				m_dialog.OnFocus.Remove(OnDialogFocusChanged);
				m_dialog = null;
			});
			
			// Raises OnUpdated as the dialog begins closing, however the close was triggered.
			m_dialog.OnCloseBegin.DoEveryTime(
				delegate()
				{
					OnUpdated.Throw(this);
				}
			);

			btnSave.OnButtonClick.DoEveryTime(
				() =>
				{
					if (tbEvents.Text != first)
					{
						// Update events
						MessageEventKeyframe keyframe = new MessageEventKeyframe();
						keyframe.Events = new List<string>();

						if (!string.IsNullOrEmpty(tbEvents.Text))
						{
							// Splits on commas and trims each name, skipping empty ones.
							string[] events = tbEvents.Text.Split(',');
							foreach (var name in events)
							{
								var trimmed = name.Trim();
								if (trimmed.Length > 0)
									keyframe.Events.Add(trimmed);
							}
						}

						// A blank entry replaces the event only when it had a list before, which
						// turns it into an empty list. For example, " a, ,b " yields ["a", "b"].
						if (keyframe.Events.Count > 0 || Event.Events != null)
							Event = keyframe;
					}

					m_dialog.Close(eWindowCloseReason.ButtonPressed);
				}
			);

			var deleteButton = m_dialog.FindGadget<Button>("delete_button", true);
			if (deleteButton != null) {
				deleteButton.OnButtonClick.DoEveryTime(
					() => {
						DeleteEvent();
					}
				);
			}

			// After the frame field is filled, the dialog is placed with its top 1.25 dialog
			// heights above the pin and its horizontal centre on the pin's left edge.
			SetKeyLabels();
			((GUIStyle)m_dialog).Top = new GUIMeasurement(AbsoluteContentRect.y - ((GUIStyle)m_dialog).Height.ToPixels(this) * 1.25f, eGUIMeasurementMode.Pixel);
			((GUIStyle)m_dialog).Left = new GUIMeasurement(AbsoluteContentRect.x - ((GUIStyle)m_dialog).Width.ToPixels(this ) * 0.5f, eGUIMeasurementMode.Pixel);
			
			m_win.AddWindow(m_dialog, false);
			m_win.SetFocus(tbEvents, true);
		}

		private void ApplyFrameValue(NumericTextBox _textbox) {
			float v = _textbox.Value;

			// In Frames mode the typed value is clamped to 0..length and stored as Key directly.
			if (Sequence.timeUnits == eSequenceTimeUnits.Frames) {
				float clamp = MathHelper.Clamp(v, 0f, Sequence.length);
				if (v != clamp)
					_textbox.Value = clamp;
				Key = clamp;

			}
			else if (Sequence.timeUnits == eSequenceTimeUnits.Time) {
				// In Time mode the field holds Key divided by playbackSpeed. With length 60 and
				// speed 30 the limit is 2, so typing 3 snaps back to 2 and Key becomes 60.
				float d = Sequence.length / (float)Sequence.playbackSpeed;
				float clamp = MathHelper.Clamp(v, 0f, d);
				if (clamp != v)
					_textbox.Value = clamp;
				Key = clamp * (float)Sequence.playbackSpeed;
			}
		}

		private void SetKeyLabels()
		{
			Label label = m_dialog.FindGadget<Label>("desc_label", true);
			if (m_frameLabel != null && label != null) {
				// Shows Key in the sequence's unit, the inverse of ApplyFrameValue. desc_label is
				// rendered only in Frames mode.
				switch (Sequence.timeUnits) {
					case eSequenceTimeUnits.Time:
						m_frameLabel.InputType = eNumericInputType.Real;
						m_frameLabel.Value = Key / (float)Sequence.playbackSpeed;
						label.AllowRender = false;
						break;
					case eSequenceTimeUnits.Frames:
						m_frameLabel.InputType = eNumericInputType.Integer;
						m_frameLabel.Value = Key;
						label.AllowRender = true;
						break;
				}
			}


		}
		
		public void OnDialogFocusChanged(bool _focus)
		{
			if (!_focus)
			{
				GUIBase activewindow = m_win.ActiveWindow;

				

				// Losing focus closes the dialog unless the newly active window is the events
				// textbox's context menu, so opening that menu keeps the dialog up.
				if (activewindow == null || activewindow != m_eventTextbox.ContextMenu)
				{
					m_dialog?.Close(eWindowCloseReason.ButtonPressed);
				}

			}
		}


		public override void Destroy()
		{
			// Closes any open dialog before the pin itself is destroyed.
			if(m_dialog != null)
			{
				m_dialog.Close(eWindowCloseReason.ButtonPressed);
			}

			base.Destroy();
		}
	}
}
