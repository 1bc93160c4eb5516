/*
 * Connects a GUI gadget's input callbacks to the text editor. Key presses, typed characters, IME
 * text and mouse clicks are queued into an InputState as they arrive. After each window input
 * pass, the queue is handed to TextEditorManager.ProcessInput together with the mouse position and
 * held buttons, and then cleared. SetInputSource moves every subscription from the old gadget to
 * the new one and registers undo/redo menu overrides that call the code editor and then refresh
 * the menu state. Focus is tracked, so mouse clicks and IME text are dropped, and nothing is sent,
 * while the gadget is unfocused; losing focus also empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;

namespace SolbeTec.TextEditor
{
    using Utils;
    using FendaRen;
    using FendaRen.Input;

    public class TextEditorInputHelper
    {
        /// <summary>
        /// Kept so the post-input subscription can be removed when the gadget changes.
        /// </summary>
        SystemWeakEventRegistration<PostInputEvent> m_eventRegistration_InputHelper_SendInput;
        /// <summary>
        /// Holds the events gathered between sends. It is cleared after each send, when the gadget
        /// changes and when focus is lost.
        /// </summary>
        InputState m_inputState;
        /// <summary>
        /// The last known mouse position in the gadget's child space, floored to whole pixels. It
        /// is sent with each flush, since mouse moves are not queued as events.
        /// </summary>
        ipoint m_mousePos = new ipoint();
        GUIBase m_gadget;
        IDocumentViewer m_viewer;
        DocumentView m_targetView;
        bool m_bHaveFocus;
        /// <summary>
        /// Keys claimed outright when no Ctrl, Alt or Meta is held, so the GUI does not act on
        /// them. The set is built once in the constructor.
        /// </summary>
        HashSet<global::Core.CoreOS.Input.Key> m_keyMap;

        public GUIBase InputGadget { get { return m_gadget; } }

        public TextEditorInputHelper()
        {
            m_inputState = new InputState();

            // Define a map of last resort keys
            m_keyMap = new HashSet<global::Core.CoreOS.Input.Key>();
            foreach (var key in System.Enum.GetValues<global::Core.CoreOS.Input.Key>()) // key codes are SDL's, far apart: walk the named ones
            {
                // Keys compare by their underlying value, so this takes NumPad0 and every named
                // key above it. The editing keys listed after it are added explicitly.
                if (key >= global::Core.CoreOS.Input.Key.NumPad0 || key == global::Core.CoreOS.Input.Key.Enter || key == global::Core.CoreOS.Input.Key.Space ||
                    key == global::Core.CoreOS.Input.Key.Tab || key == global::Core.CoreOS.Input.Key.BackSpace || key == global::Core.CoreOS.Input.Key.Delete ||
                    key == global::Core.CoreOS.Input.Key.NumPadEnter)
                {
                    m_keyMap.Add(key);
                }
            }
        }

        /// <summary>
        /// The viewer must also be a GUIBase. If it is not, the cast yields null, the old gadget is
        /// unhooked and no new gadget is hooked.
        /// </summary>
        public void SetInputSource(IDocumentViewer _gadget, DocumentView _targetView)
        {
            // Set _gadget rather than _viewer as we need it for the input calls
            SetInputSource(_gadget as GUIBase, _gadget, _targetView);
        }

        /// <summary>
        /// Undo/redo overrides are registered on every call, even for the same gadget. Event
        /// handlers are swapped only when the gadget differs.
        /// </summary>
        public void SetInputSource(GUIBase _gadget, IDocumentViewer _viewer, DocumentView _targetView)
        {
            // Deal with the numeric gadgets
            GUIBase numericGadget = _gadget;
            // For an internal numeric text box, undo is registered on its parent, which matches
            // the gadget the unregister step below picks. A numeric box without a parent gets no
            // registration.
            if (numericGadget is InternalNumericTextBox)
            {
                numericGadget = numericGadget.parent;
            }

            // Register the undo/redo callbacks if the gadget has UndoManager support
            if (numericGadget != null)
            {
                // After each undo or redo, the menu entries are refreshed from the target
                // document's buffer.
                UndoManager.RegisterMenuOverrides_Immediate(numericGadget,
                    delegate() { TextEditorManager.TheCodeEditor.PerformUndo(); SetMenuEntriesState(); return; },
                    delegate() { TextEditorManager.TheCodeEditor.PerformRedo(); SetMenuEntriesState(); return; }
                );
            }

            if (_gadget != m_gadget)
            {
                if (m_gadget != null)
                {
                    // Remove the undo/redo callback registration
                    UndoManager.UnregisterMenuOverrides(m_gadget is InternalNumericTextBox && m_gadget.parent != null ? m_gadget.parent : m_gadget);

                    // Each handler added below must be removed here, or the old gadget would keep
                    // feeding events into this helper.
                    m_gadget.OnKeyDown.Remove(InputHelper_KeyDownEvent);
                    m_gadget.OnKeyPressed.Remove(InputHelper_KeyPressedEvent);
                    m_gadget.OnMouseDown.Remove(InputHelper_MouseDownEvent);
                    m_gadget.OnMouseUp.Remove(InputHelper_MouseUpEvent);
                    m_gadget.OnMouseMove.Remove(InputHelper_MouseMoveEvent);
                    m_gadget.OnMouseLeftDoubleClick.Remove(InputHelper_MouseLeftDoubleClick);
                    m_gadget.OnFocus.Remove(InputHelper_OnFocusChange);
                    m_gadget.OnImeTextInput.Remove(InputHelper_SendIMECandidate);
                    if (m_eventRegistration_InputHelper_SendInput != null)
                    {
                        m_eventRegistration_InputHelper_SendInput.Remove();
                    }
                }

                m_gadget = _gadget;
                m_viewer = _viewer;

                if (m_gadget != null)
                {
                    m_gadget.OnKeyDown.DoEveryTime(InputHelper_KeyDownEvent);
                    m_gadget.OnKeyPressed.DoEveryTime(InputHelper_KeyPressedEvent);
                    m_gadget.OnMouseDown.DoEveryTime(InputHelper_MouseDownEvent);
                    m_gadget.OnMouseUp.DoEveryTime(InputHelper_MouseUpEvent);
                    m_gadget.OnMouseMove.DoEveryTime(InputHelper_MouseMoveEvent);
                    m_gadget.OnMouseLeftDoubleClick.DoEveryTime(InputHelper_MouseLeftDoubleClick);
                    m_gadget.OnFocus.DoEveryTime(InputHelper_OnFocusChange);
                    m_gadget.OnImeTextInput.DoEveryTime(InputHelper_SendIMECandidate);
                    // The post-input callback is what flushes the queue, so a gadget that receives
                    // events but has no such callback would never deliver them.
                    m_eventRegistration_InputHelper_SendInput = WindowManager.OnPostInput.DoEveryTime(InputHelper_SendInput);

                    // Initialise the mouse position to the relative position from the mouse
                    float mousePosX = IDE.WindowManager.MouseX;
                    float mousePosY = IDE.WindowManager.MouseY;
                    // Screen coordinates are converted to gadget-relative coordinates and then to
                    // child space, the same space the mouse-move handler stores. This makes the
                    // position valid before the first move event.
                    m_gadget.Layout.ConvertScreenPositionToRelative(mousePosX, mousePosY, out mousePosX, out mousePosY);
                    m_gadget.Layout.ConvertRelativePositionToChildSpace(mousePosX, mousePosY, out mousePosX, out mousePosY);
                    m_mousePos.x = (int)Math.Floor(mousePosX);
                    m_mousePos.y = (int)Math.Floor(mousePosY);
                }
                // Discards events queued for the previous gadget, so they are not sent to the new
                // view.
                m_inputState.Clear();
            }

            // Runs on every call, even when the gadget is unchanged, and assumes the caller has
            // just given this gadget focus.
            m_targetView = _targetView;
            m_bHaveFocus = true;
        }

        /// <summary>
        /// Enables or disables the undo and redo menu entries from the target document's buffer. It
        /// does nothing if there is no view or document.
        /// </summary>
        private void SetMenuEntriesState()
        {
            if (m_targetView != null)
            {
                Document doc = m_targetView.GetDocument();
                if (doc != null)
                {
                    UndoManager.UpdateMenuEntries(doc.TextBuffer.UndoAvailable, doc.TextBuffer.RedoAvailable);
                }
            }
        }

        // CALLBACKS
        protected bool InputHelper_KeyDownEvent(global::Core.CoreOS.Input.Key _key, global::Core.CoreOS.Input.Scancode _scanCode, global::Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat)
        {
            // Every key down is queued, whether or not it is reported as consumed below.
            KeyPressEvent keyEvent = new KeyPressEvent(_key, _scanCode, _modifiers);
            m_inputState.KeyEvents.Add(keyEvent);

            // Ignore assigned keys (including modifiers) but map RETURN & SPACE & TAB to prevent the GUI loosing focus
            if ((_modifiers & (global::Core.CoreOS.Input.KeyModifiers.Control | global::Core.CoreOS.Input.KeyModifiers.Alt | global::Core.CoreOS.Input.KeyModifiers.Meta)) == 0 && m_keyMap.Contains(_key))
            {
                return true;
            }
            // Mapped keys with no Ctrl, Alt or Meta held are claimed outright. In every other case
            // TextEditorManager decides whether the key is consumed.
            return TextEditorManager.IsKeyEventConsumed(keyEvent);
        }

        protected void InputHelper_KeyPressedEvent(char _utf16)
        {
            // Typed characters are queued as separate UTF-16 events alongside the key-down events.
            m_inputState.KeyEvents.Add(new KeyPressEvent(_utf16));
        }

        protected void InputHelper_MouseDownEvent(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // The low three bits of the gadget's SysFlags are read as button state. The queued
            // buttons are those the event reports, within BTN_ALL_BUTTONS, that these bits do not
            // already hold, plus any numbered buttons from the event.
            eMouseButtons buttons = (eMouseButtons)(int)((int)m_gadget.SysFlags & 0x7);
            eMouseButtons mouseUp = ((_buttons & eMouseButtons.BTN_ALL_BUTTONS) & ~buttons);
            mouseUp |= (_buttons & eMouseButtons.BTN_NUMBERED_BUTTONS);

            AddMouseEvent(MouseEvent.eType.ButtonDown, mouseUp, _mouseX, _mouseY);
        }

        protected void InputHelper_MouseUpEvent(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            eMouseButtons buttons = (eMouseButtons)(int)((int)m_gadget.SysFlags & 0x7);
            // Buttons held by the gadget but not reported by the event count as released, then the
            // numbered buttons are added back.
            eMouseButtons mouseUp = (eMouseButtons)(~(int)(_buttons & eMouseButtons.BTN_ALL_BUTTONS) & (int)buttons);
            mouseUp |= (_buttons & eMouseButtons.BTN_NUMBERED_BUTTONS);

            // Button-up and button-down both go through AddMouseEvent, so both are dropped while
            // the gadget is unfocused.
            AddMouseEvent(MouseEvent.eType.ButtonUp, mouseUp, _mouseX, _mouseY);
        }

        protected void InputHelper_MouseMoveEvent(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // Store the mouse position
            m_gadget.Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
            // Only the stored position changes here, and the next flush sends it.
            m_mousePos.x = (int)Math.Floor(_mouseX);
            m_mousePos.y = (int)Math.Floor(_mouseY);
        }

        protected void InputHelper_MouseLeftDoubleClick(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            // Double clicks are always reported as the left button, keeping any numbered buttons
            // from the event.
            eMouseButtons buttons = eMouseButtons.Left | (_buttons & eMouseButtons.BTN_NUMBERED_BUTTONS);
            AddMouseEvent(MouseEvent.eType.DoubleClick, buttons, _mouseX, _mouseY);
        }

        protected void InputHelper_OnFocusChange(bool _focus)
        {
            // The queue is cleared only on the change from focused to unfocused, not on repeated
            // unfocus notices.
            if (!_focus && m_bHaveFocus)
            {
                // Clear the input state - out input some reason (e.g. a string->num conversion failing message) might prevent us getting the events the correct way around
                m_inputState.Clear();
            }

            this.m_bHaveFocus = _focus;
        }

        /// <summary>
        /// Runs after each window input pass. It is skipped when the gadget is missing, destroyed
        /// or unfocused, which leaves any queued events waiting.
        /// </summary>
        protected void InputHelper_SendInput()
        {
            // Don't send input if we don't have a gadget
            if (m_gadget != null && !m_gadget.Destroyed && m_bHaveFocus)
            {
                // Convert the mouse position to clip space
                int x, y;
                // Converts the stored pixel position into x and y values used as the cursor column
                // and line.
                m_viewer.ClipPosToCursorPos(m_mousePos.x, m_mousePos.y, out x, out y);

                // Make up the full mouse buttons
                eMouseButtons buttons = (eMouseButtons)(int)((int)m_gadget.SysFlags & 0x7);
                // The held buttons combine the gadget's low SysFlags bits with the numbered
                // buttons from the window manager.
                buttons |= (IDE.WindowManager.MouseButtons & eMouseButtons.BTN_NUMBERED_BUTTONS);

                // Send the pending events
                m_inputState.MouseX = x;
                // MouseY keeps the raw child-space pixel y, while MouseLine takes the converted y
                // and MouseX the converted x.
                m_inputState.MouseY = m_mousePos.y;
                m_inputState.MouseLine = y;
                m_inputState.MouseButtons = buttons;
                TextEditorManager.ProcessInput(m_targetView, m_inputState);
                // Clearing after processing stops the same events from being sent again on the
                // next pass.
                m_inputState.Clear();

                // Set the menu entries
                SetMenuEntriesState();

                // Dismiss the IME window if the user has clicked somewhere
                if (((int)IDE.WindowManager.MouseButtons & 0x7) != 0)
                {
                    // Any of the low three window-wide mouse button bits being down counts as a
                    // click that dismisses an open IME candidate window.
                    if (global::Core.CoreOS.Graphics.Windowing.IsIMECandidateWindowOpen() == true)
                    {
                        global::Core.CoreOS.Graphics.Windowing.DismissIME();
                    }
                }
            }
        }

        /// <summary>
        /// Queues IME composition text with its start and length. It uses the same gadget and focus
        /// guard as the flush.
        /// </summary>
        private void InputHelper_SendIMECandidate(string _text, int _start, int _length)
        {
            // Don't send input if we don't have a gadget
            if (m_gadget != null && !m_gadget.Destroyed && m_bHaveFocus)
            {
                m_inputState.KeyEvents.Add(new KeyPressEvent(_text, _start, _length));
            }
        }

        // HELPERS
        protected void AddMouseEvent(MouseEvent.eType _event, eMouseButtons _buttons, float _mouseX, float _mouseY)
        {
            // Don't accept clicks while we don't have focus as this closes the gadget the user is interacting with and causes unnexpected behavior.
            if (!m_bHaveFocus) return;

            // Convert the mouse position to clip space
            m_gadget.Layout.ConvertRelativePositionToChildSpace(_mouseX, _mouseY, out _mouseX, out _mouseY);
            // Flooring matches the conversion used for mouse moves, so clicks and the stored
            // position use the same pixel grid.
            int mouseX = (int)Math.Floor(_mouseX);
            int mouseY = (int)Math.Floor(_mouseY);
            int x, y;
            // The queued event carries the converted x, the raw child-space y and the line y,
            // matching the fields set in InputHelper_SendInput.
            m_viewer.ClipPosToCursorPos(mouseX, mouseY, out x, out y);

            // Queue the event
            m_inputState.MouseEvents.Add(new MouseEvent(_event, _buttons, x, mouseY, y));
        }
    };
}
