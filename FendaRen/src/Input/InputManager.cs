/*
 * Turns one batch of input into editor commands for the active document view. The host fills an
 * InputState with key and mouse events plus the current pointer position and buttons, then calls
 * HandleInput once per batch. Commands passed earlier to QueueCommand run first, then key events,
 * then mouse events, then drag handling. Key presses go through the client's keymap, with code
 * completion getting first chance at mapped commands. The pointer position is kept between calls
 * so a held left button only drags when the pointer moves.
 */
using System.Collections.Generic;

namespace FendaRen.Input
{
    internal class InputManager
    {
        /// <summary>
        /// Pointer position from the end of the previous HandleInput call, compared against to
        /// detect a drag; it is not updated when HandleInput returns early for lack of a view or
        /// document.
        /// </summary>
        private int m_lastMouseX;
        private int m_lastMouseY;

        private Queue<Commands.Command> m_cmdQueue;     // group together a series of commands without flickering the screen
        private IEditorClient m_editorClient;

        public InputManager(IEditorClient _client)
        {
            m_editorClient = _client;
            m_cmdQueue = new Queue<Commands.Command>();
        }

        public void HandleInput(InputState _input, CodeEditor _editor)
        {
            DocumentView activeView = _editor.ActiveView;

            // Without an active view and document nothing runs: queued commands stay queued and
            // this batch's events are dropped.
            if (activeView == null)
            {
                return;
            }

            var doc = activeView.GetDocument();
            if (doc == null)
            {
                return;
            }

            while (m_cmdQueue.Count > 0)
            {
                Commands.Command cmd = m_cmdQueue.Dequeue();

                _editor.DoCommand(cmd);
            }

            // handle key events
            for (var i = 0; i < _input.KeyEvents.Count; ++i)
            {
                var evt = _input.KeyEvents[i];
                // Invalid means the key has no binding; it then falls through to the character
                // checks below.
                var commandId = m_editorClient.GetKeymapCommand(evt);
                if (commandId != Commands.eCommand.Invalid)
                {
                    var cmd = new Commands.Command(commandId);

                    var handled = false;
                    if (CodeEditor.CodeCompletion.IsActive())
                    {
                        handled = CodeEditor.CodeCompletion.HandleCommand(cmd);
                    }

                    // A command consumed by code completion, or one the editor reports as not
                    // done, moves on to the next key event without inserting a character. A
                    // command the editor performs ends key processing for this call, so later key
                    // events in the list are not handled.
                    if (handled || !_editor.DoCommand(cmd))
                    {
                        continue;
                    }
                    break;
                }

                // don't register non-visible chars
                if (evt.HasCharacter)
                {
                    var cmd = new Commands.Command(Commands.eCommand.InsertText, evt.Char.ToString());
                    _editor.DoCommand(cmd);
                }
                else if (evt.HasImeCharacter)
                {
                    var cmd = new Commands.Command(Commands.eCommand.InsertImeText, new Commands.ImeTextArgs{Segment = evt.ImeText, Start = evt.ImeStart, Length = evt.ImeLength});
                    _editor.DoCommand(cmd);
                }
            }

            // handle mouse events
            foreach (var _ev in _input.MouseEvents)
            {
                if (_ev.Type == MouseEvent.eType.ButtonDown)
                {
                    CodeEditor.CodeCompletion.Dismiss(false);
                }

                if (_ev.Type == MouseEvent.eType.ButtonDown && (_ev.Button & 
                    (SolbeTec.Core.Utils.eMouseButtons.Left | SolbeTec.Core.Utils.eMouseButtons.Middle | SolbeTec.Core.Utils.eMouseButtons.Right)) != 0)
                {
                    // Left extends the selection, right moves the cursor without extending, and
                    // middle moves it only when the click lands outside the current selection.
                    var setPosButton = (_ev.Button & SolbeTec.Core.Utils.eMouseButtons.Left) != 0;
                    var showMenu = (_ev.Button & SolbeTec.Core.Utils.eMouseButtons.Middle) != 0;
                    var rightButton = (_ev.Button & SolbeTec.Core.Utils.eMouseButtons.Right) != 0;

                    var cmdId = Commands.eCommand.SetCursorPos;
                    var selMode = Commands.eSelectionStyle.None;

                    if (setPosButton)
                    {
                        // Alt with left gives a column selection only when the document allows it;
                        // otherwise Alt is ignored and a normal selection is extended.
                        if ((_ev.Button & SolbeTec.Core.Utils.eMouseButtons.AltMod) != 0 && doc.Options.AllowColumnSelection)
                        {
                            cmdId |= Commands.eCommand.ExtendColumnSelection;
                        }
                        else
                        {
                            cmdId |= Commands.eCommand.ExtendSelection;

                            // XButton1 in the button mask picks the ExtendCurrentSelection style
                            // for the left-button command.
                            if ((_ev.Button & SolbeTec.Core.Utils.eMouseButtons.XButton1) != 0)
                            {
                                selMode = Commands.eSelectionStyle.ExtendCurrentSelection;
                            }
                        }
                    }

                    int col, line;
                    // With a wrap viewer the event's x and line are mapped to a document column
                    // and line; without one the line is used as-is and only x is converted.
                    if (activeView.WrapViewer != null)
                    {
                        var p = activeView.WrapViewer.DisplayPosToCharPos(_ev.X, _ev.Line);
                        col = p.Column;
                        line = p.Line;
                    }
                    else
                    {
                        col = doc.DisplayXToCharPos(_ev.X, _ev.Line);
                        line = _ev.Line;
                    }

                    // && binds tighter than ||, so this reads left || right || (middle && outside
                    // selection): a middle click inside the selection leaves the cursor where it
                    // is.
                    if (setPosButton || rightButton || showMenu && !activeView.CursorPosInSelection(col, line))
                    {
                        var cmd = new Commands.Command(cmdId, new Commands.SetCursorPosArgs(col,
                            line, selMode));

                        _editor.DoCommand(cmd);
                    }
                }
                else if (_ev.Type == MouseEvent.eType.DoubleClick)
                {
                    Commands.Command cmd;

                    // A double click with negative x, left of the first text column, selects the
                    // whole line; elsewhere it selects at the cursor position.
                    if (_ev.X < 0)
                    {
                        cmd = new Commands.Command(Commands.eCommand.SelectLine);
                    }
                    else
                    {
                        cmd = new Commands.Command(Commands.eCommand.SelectAtCursorPos);
                    }
                    _editor.DoCommand(cmd);
                }
            }

            // mouse drag
            if ((_input.MouseButtons & SolbeTec.Core.Utils.eMouseButtons.Left) != 0)
            {
                // A held left button with an unchanged pointer sends nothing, so the same cursor
                // position is not resent every batch.
                if (_input.MouseX != m_lastMouseX || _input.MouseY != m_lastMouseY)
                {
                    // mouse drag code
                    var cmdId = Commands.eCommand.SetCursorPos;

                    if ((_input.MouseButtons & SolbeTec.Core.Utils.eMouseButtons.AltMod) != 0)
                    {
                        cmdId |= Commands.eCommand.ExtendColumnSelection;
                    }
                    else
                    {
                        cmdId |= Commands.eCommand.ExtendSelection;
                    }

                    int col, line;
                    if (activeView.WrapViewer != null)
                    {
                        var p = activeView.WrapViewer.DisplayPosToCharPos(_input.MouseX, _input.MouseLine);
                        col = p.Column;
                        line = p.Line;
                    }
                    else
                    {
                        col = doc.DisplayXToCharPos(_input.MouseX, _input.MouseLine);
                        line = _input.MouseLine;
                    }

                    // Drag always passes ExtendCurrentSelection, whatever other buttons are held.
                    var cmd = new Commands.Command(cmdId, new Commands.SetCursorPosArgs(col,
                        line, Commands.eSelectionStyle.ExtendCurrentSelection));

                    _editor.DoCommand(cmd);
                }
            }

            m_lastMouseX = _input.MouseX;
            m_lastMouseY = _input.MouseY;
        }


        /// <summary>
        /// Commands queued here run at the start of the next HandleInput call, in queue order,
        /// before that call's key events.
        /// </summary>
        internal void QueueCommand(Commands.Command _cmd)
        {
            m_cmdQueue.Enqueue(_cmd);
        }
    }

    /// <summary>
    /// One key or text input, built by one of three constructors: a key with scancode and
    /// modifiers, a single typed character, or an IME text segment with start and length. Values a
    /// constructor does not supply hold '\0', null or -1, which HasCharacter and HasImeCharacter
    /// rely on.
    /// </summary>
    public sealed class KeyPressEvent
    {
        public Core.CoreOS.Input.Key KeyCode { get; }
        public Core.CoreOS.Input.Scancode Scancode { get; }
        public Core.CoreOS.Input.KeyModifiers Modifiers { get; }
        public char Char { get; }
        public string ImeText { get; }
        public int ImeStart { get; }
        public int ImeLength { get; }

        /// <summary>
        /// '\0' is a control character, so key-code and IME events report false here.
        /// </summary>
        public bool HasCharacter { get { return !char.IsControl(Char); } }
        public bool HasImeCharacter { get { return ImeText != null; } }

        public KeyPressEvent(Core.CoreOS.Input.Key key, Core.CoreOS.Input.Scancode scancode, Core.CoreOS.Input.KeyModifiers modifiers)
        {
            KeyCode = key;
            Scancode = scancode;
            Modifiers = modifiers;
            Char = '\0';
            ImeText = null;
            ImeStart = -1;
            ImeLength = -1;
        }

        public KeyPressEvent(char ch)
            : this(0, 0, 0)
        {
            KeyCode = 0;
            Scancode = 0;
            Modifiers = 0;
            Char = ch;
            ImeText = null;
            ImeStart = -1;
            ImeLength = -1;
        }

        public KeyPressEvent(string text, int start, int length)
        {
            KeyCode = 0;
            Scancode = 0;
            Modifiers = 0;
            Char = '\0';
            ImeText = text;
            ImeStart = start;
            ImeLength = length;
        }
    }


    /// <summary>
    /// X is a display x position; Line is used as a display row when a wrap viewer exists and as a
    /// document line otherwise.
    /// </summary>
    public class MouseEvent
    {
        public enum eType
        {
            ButtonUp = 0,
            ButtonDown = 1,
            Click = 2,
            DoubleClick = 3
        }

        public eType Type;
        public SolbeTec.Core.Utils.eMouseButtons Button;
        public int X;
        public int Y;
        public int Line;

        public MouseEvent(eType _type, SolbeTec.Core.Utils.eMouseButtons _button, int _x, int _y, int _line)
        {
            Type = _type;
            Button = _button;
            X = _x;
            Y = _y;
            Line = _line;
        }
    }

    /// <summary>
    /// Clear empties both event lists but leaves the pointer position and button fields as they
    /// are.
    /// </summary>
    public class InputState
    {
        public List<KeyPressEvent> KeyEvents;
        public List<MouseEvent> MouseEvents;
        public int MouseX;
        public int MouseY;
        public int MouseLine;
        public SolbeTec.Core.Utils.eMouseButtons MouseButtons;

        public InputState()
        {
            KeyEvents = new List<KeyPressEvent>();
            MouseEvents = new List<MouseEvent>();
        }

        public void Clear()
        {
            KeyEvents.Clear();
            MouseEvents.Clear();
        }
    }
}
