/*
 * Shows a message-event keyframe on the dope sheet as a pin labelled with its event names, and
 * lets the user edit it in a popup dialog opened by double-click. BeginEdit builds the dialog from
 * the "EventPinDialog" layout, fills it from Event and Key, and wires its buttons. The OK button
 * turns the text back into a new keyframe assigned through Event. The frame box writes Key through
 * ApplyFrameValue. m_dialog is the shared state: while it is set, BeginEdit only refocuses it, and
 * its destroy handler clears it so the next edit builds a fresh dialog.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    public class EventPin : DopeSheetTimelinePin
    {
        /// <summary>
        /// Raised by DeleteEvent with this pin as argument, and only when something is listening.
        /// </summary>
        public WeakEventStruct<DeleteEventPin> OnDeleted = new WeakEventStruct<DeleteEventPin>();
        /// <summary>
        /// Raised from the dialog's OnCloseBegin handler, so it fires on every close, including
        /// focus loss and OK with unchanged text.
        /// </summary>
        public WeakEventStruct<DeleteEventPin> OnUpdated = new WeakEventStruct<DeleteEventPin>();

        private readonly IWindowInterface m_win;

        /// <summary>
        /// The open edit dialog, or null when none is open; it is cleared in the dialog's
        /// OnDestroyed handler.
        /// </summary>
        private Window m_dialog;

        private TextBox m_eventTextbox;
        private NumericTextBox m_frameLabel;

        private MessageEventKeyframe m_event;

        readonly private GMSequence Sequence;

        /// <summary>
        /// The setter does nothing when given the same reference; otherwise it rebuilds LabelText
        /// by joining the names with ", ", e.g. ["start","hit"] gives "start, hit", and a null
        /// Events list gives an empty label.
        /// </summary>
        public MessageEventKeyframe Event
        {
            get
            {
                return m_event;
            }
            set
            {
                if (m_event == value)
                {
                    return;
                }

                m_event = value;

                ToolTipLocalisationCaption = null;

                string newLabel = string.Empty;

                if (m_event.Events != null)
                {
                    for (int i = 0; i < m_event.Events.Count; i++)
                    {
                        if (i > 0)
                        {
                            newLabel += ", ";
                        }
                        newLabel += m_event.Events[i];
                    }
                }

                OnPropertyChanged("Event");

                LabelText = newLabel;
            }
        }

        public EventPin(IWindowInterface _win, GMSequence _sequenceRef)
        {
            m_win = _win;

            ClampToRangeMin = false;
            ClampToRangeMax = false;
            ClampToEnd = true;

            StyleName = "dope_sheet_message_pin";

            OnMouseLeftDoubleClick.DoEveryTime(LeftDoubleClick);

            LabelText = string.Empty;
            MaxWidth = new GUIAlignmentInput(70f, eGUIAlignmentMode.Pixel, true);
            PinGraphicWidth = 26f;

            Sequence = _sequenceRef;
        }

        private void DeleteEvent()
        {
            if (OnDeleted.HasListeners)
            {
                OnDeleted.Throw(this);
            }
        }

        private void LeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            BeginEdit();
        }

        /// <summary>
        /// Opens the editor, or focuses it if already open. It gives up with a missing-layout
        /// report unless the layout yields exactly one gadget, that gadget is a Window, and it
        /// contains "btn_ok" and "textbox_events".
        /// </summary>
        public void BeginEdit()
        {
            if (m_dialog != null)
            {
                m_win.SetFocus(m_dialog, true);
                return;
            }

            IList<IGadget> popupLayout = m_win.CreateLayout("EventPinDialog");
            if (popupLayout == null || popupLayout.Count != 1)
            {
                YYDebug.MissingLayout("EventPinDialog");
                return;
            }

            m_dialog = popupLayout[0] as Window;
            if (m_dialog == null)
            {
                YYDebug.MissingLayout("EventPinDialog");
                return;
            }

            GUIBase headerIcon = m_dialog.FindGadget("icon_cell");
            if (headerIcon != null)
            {
                Image i = new Image();
                i.StyleName = "dopesheet_broadcast_messages_icon";
                headerIcon.AddChildGadget(i);
            }

            Button okButton = m_dialog.FindGadget<Button>("btn_ok");

            TextBox events = m_dialog.FindGadget<TextBox>("textbox_events");
            m_eventTextbox = events;

            if (okButton == null || events == null)
            {
                m_dialog = null;
                YYDebug.MissingLayout("EventPinDialog");
                return;
            }

            m_frameLabel = m_dialog.FindGadget<NumericTextBox>("frame_label");

            // Committing a value in the frame box moves the pin at once, independently of the OK
            // button.
            m_frameLabel.OnInputComplete.DoEveryTime(new InputValueChanged((string _value) =>
            {
                ApplyFrameValue(m_frameLabel);
            }));

            string previousEvents = string.Empty;

            // With a null Events list the textbox keeps its layout text and previousEvents stays
            // empty.
            if (Event.Events != null)
            {
                for (int i = 0; i < Event.Events.Count; i++)
                {
                    if (i > 0)
                    {
                        previousEvents += ", ";
                    }
                    previousEvents += Event.Events[i];
                }

                events.Text = previousEvents;
            }

            // Snapshot of the text as first shown; OK compares against it so an untouched dialog
            // leaves Event as it is.
            string first = previousEvents;

            m_dialog.OnFocus.DoEveryTime(OnDialogFocusChanged);
            // Unhooking the focus handler and clearing m_dialog here is what allows a later
            // BeginEdit to build a new dialog.
            m_dialog.OnDestroyed.DoEveryTime((GUIBase _base) =>
            {
                m_dialog.OnFocus.Remove(OnDialogFocusChanged);
                m_dialog = null;
            });

            m_dialog.OnCloseBegin.DoEveryTime(() =>
            {
                OnUpdated.Throw(this);
            });

            okButton.OnButtonClick.DoEveryTime(() =>
            {
                string second = events.Text;

                // Example: the text " a, ,b " splits into " a", " ", "b " and, after trimming and
                // skipping empties, gives ["a","b"].
                if (second != first)
                {
                    MessageEventKeyframe updatedEvent = new MessageEventKeyframe();
                    updatedEvent.Events = new List<string>();
                    if (!string.IsNullOrEmpty(events.Text))
                    {
                        // Names are split on commas and trimmed; empty names are skipped.
                        string[] individualTemp = events.Text.Split(',');

                        foreach (var event1 in individualTemp)
                        {
                            var trimmed = event1.Trim();
                            if (trimmed.Length > 0)
                                updatedEvent.Events.Add(trimmed);
                        }
                    }

                    // Empty text replaces the keyframe only if the old one had a non-null list;
                    // clearing a keyframe whose Events was null leaves it untouched. A new object
                    // is assigned, so the setter always sees a different reference and relabels.
                    if (updatedEvent.Events.Count > 0 || Event.Events != null)
                    {
                        Event = updatedEvent;
                    }
                }

                // The edit has already been applied through Event, so closing with the Cancel
                // reason does not undo it.
                m_dialog.Close(eWindowCloseReason.Cancel);
            });

            Button deleteButton = m_dialog.FindGadget<Button>("delete_button");
            if (deleteButton != null)
            {
                // The delete button is optional in the layout; without it the dialog has no way to
                // remove the pin.
                deleteButton.OnButtonClick.DoEveryTime(() =>
                {
                    DeleteEvent();
                });
            }

            SetKeyLabels();

            // Set the window position and size...
            m_dialog.Top = new GUIAlignmentInput(AbsoluteContentRect.y - (float)m_dialog.Height.value * 1.25f, eGUIAlignmentMode.Pixel, false);
            // The dialog is centred horizontally on the pin and placed above it by 1.25 of its own
            // height; e.g. a 200-wide, 80-high dialog for a pin at (300, 400) gets Left 200 and
            // Top 300.
            m_dialog.Left = new GUIAlignmentInput(AbsoluteContentRect.x - (float)m_dialog.Width.value / 2f, eGUIAlignmentMode.Pixel, false);

            // Activate the window...
            m_win.AddWindow(m_dialog);
            // Focus goes to the events textbox so the user can type straight away.
            m_win.SetFocus(events, true);
        }

        /// <summary>
        /// Clamps the entered value to the sequence range, writes any clamped value back into the
        /// box, and stores the result in Key as a frame. In Frames mode the range is 0 to length.
        /// In Time mode the range is length / playbackSpeed and the value is multiplied back, e.g.
        /// length 60, speed 30: input 3 clamps to 2 and Key becomes 60. Other unit modes change
        /// nothing.
        /// </summary>
        private void ApplyFrameValue(NumericTextBox _textbox)
        {
            float timeValue = _textbox.Value;

            if (Sequence.timeUnits == eSequenceTimeUnits.Frames)
            {
                float time = MathHelper.Clamp(timeValue, 0, Sequence.length);

                if (timeValue != time)
                {
                    _textbox.Value = time;
                }

                Key = time;
            }
            else if (Sequence.timeUnits == eSequenceTimeUnits.Time)
            {
                float length = Sequence.length / Sequence.playbackSpeed;

                float time = MathHelper.Clamp(timeValue, 0, length);

                if (time != timeValue)
                {
                    _textbox.Value = time;
                }

                Key = time * Sequence.playbackSpeed;
            }
        }

        /// <summary>
        /// Inverse of ApplyFrameValue: in Time mode Key 45 at speed 30 shows as 1.5 and desc_label
        /// is hidden; in Frames mode Key is shown as an integer and desc_label is shown.
        /// </summary>
        private void SetKeyLabels()
        {
            Label descLabel = m_dialog.FindGadget<Label>("desc_label");

            if (m_frameLabel == null ||
                descLabel == null)
            {
                return;
            }

            switch (Sequence.timeUnits)
            {
                case eSequenceTimeUnits.Time:
                    {
                        m_frameLabel.InputType = eNumericInputType.Timestamp;
                        m_frameLabel.Value = Key / Sequence.playbackSpeed;

                        descLabel.AllowRender = false;
                    }
                    break;

                case eSequenceTimeUnits.Frames:
                    {
                        m_frameLabel.InputType = eNumericInputType.Integer;
                        m_frameLabel.Value = Key;

                        descLabel.AllowRender = true;
                    }
                    break;
            }
        }


        /// <summary>
        /// Losing focus closes the dialog unless the newly active window is the textbox's context
        /// menu, so right-click editing does not dismiss it.
        /// </summary>
        public void OnDialogFocusChanged(bool _focus)
        {
            if (!_focus)
            {
                GUIBase win = m_win.ActiveWindow;

                if (win == null || win != m_eventTextbox.ContextMenu)
                {
                    m_dialog?.Close(eWindowCloseReason.Cancel);
                }
            }
        }

        /// <summary>
        /// Closes any open dialog before the pin itself is torn down.
        /// </summary>
        public override void Destroy()
        {
            if (m_dialog != null)
            {
                m_dialog.Close(eWindowCloseReason.Cancel);
            }
            base.Destroy();
        }
    }
}
