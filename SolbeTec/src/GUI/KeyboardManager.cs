/*
 * Tracks which keys and scancodes are held and routes desktop key events to the focused gadget,
 * the focus-flow hotkeys and the keyboard shortcut manager. Each frame, Tick either does nothing
 * or, while input is blocking, moves the desktop's pending events into a queue. DispatchEvents
 * then replays the queued events once blocking ends and handles the live events, both through
 * HandleKeyEvent. For Down and Up events, HandleKeyEvent updates the shared held-key arrays before
 * anyone else sees the event, so IsKeyDown, GetModifiers and the shortcut checks already include
 * it. Initialise must run before any event is handled, because the arrays start null. On macOS, a
 * NumLock toggle together with any held numpad keys decides whether typed characters are dropped.
 */
using Core.CoreOS.Input;
using System.Collections.Generic;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using Core.CoreOS.System;
using System.Runtime.CompilerServices;
using Platform = Core.CoreOS.System.Platform;

namespace SolbeTec.GUI
{
    public static class KeyboardManager
    {
        /// <summary>
        /// One key event held back while input was blocking. It keeps the focus target and drag
        /// state from when it arrived, so the replay can aim at the same gadget.
        /// </summary>
        internal class BlockedKeyEvent
        {
            public GUIBase gadget;
            public Desktop desktop;
            public bool dragging;
            public KeyEventPacket evnt;

            public BlockedKeyEvent(GUIBase _gadget, Desktop _desktop, bool _dragging, KeyEventPacket _evnt)
            {
                gadget = _gadget;
                desktop = _desktop;
                dragging = _dragging;
                evnt = _evnt;
            }
        }

        /// <summary>
        /// FIFO of events held while blocking. Tick fills it, and DispatchEvents drains it in
        /// arrival order.
        /// </summary>
        static private Queue<BlockedKeyEvent> m_blockedKeys = new Queue<BlockedKeyEvent>();

        // Keys currently down, this will be used to poll the keyboard state in Ticks
        static private bool[] keysDown;
        /// <summary>
        /// Held state per physical scancode, indexed by the raw scancode value. It has 512 slots
        /// and is set and cleared together with keysDown.
        /// </summary>
        static private bool[] scancodesDown;

        static private bool flowMoved = false;

        /// <summary>
        /// Puts the key names of a combo such as "Shift+CTRL+A" in one order (case-insensitive,
        /// duplicates dropped, joined by '+'), so combos written in any order compare equal.
        /// </summary>
        public static string OrderCombo(string _combo)
        {
            if (string.IsNullOrEmpty(_combo))
                return _combo;
            // Example: " ctrl+Shift+a" splits into "CTRL", "SHIFT" and "A". Ordinal sorting of
            // those upper-case names gives "A+CTRL+SHIFT", so "Shift+A+Ctrl" yields the same
            // string.
            var keys = new SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string key in _combo.Split('+'))
            {
                string k = key.Trim();
                // Empty pieces, such as those from "++" or a trailing '+', are skipped.
                if (k.Length > 0)
                    keys.Add(k.ToUpperInvariant());
            }
            return string.Join("+", keys);
        }

        public static void Initialise()
        {
            // The sizes match the index ranges: GetKeyIndex yields 0 to 1023, and scancodes are
            // used directly as 0 to 511.
            keysDown = new bool[1024];
            scancodesDown = new bool[512];
        }

        //--[ Tick ]-------------------------------------------------------------

        public static void Tick(Desktop desktop, GUIBase gadgetInFocus, bool dragging, bool blocking)
        {
            if (desktop == null) return;

            var keys = desktop.KeyEvents;
            // Outside blocking nothing happens here, because DispatchEvents reads
            // desktop.KeyEvents itself.
            if (blocking)
            {
                foreach (KeyEventPacket key in keys)
                {
                    m_blockedKeys.Enqueue(new BlockedKeyEvent(gadgetInFocus, desktop, dragging, key));
                }
                // The list is emptied so the events just queued are not handled a second time by
                // the live loop in DispatchEvents.
                desktop.KeyEvents.Clear();
            }
        }

        static private void DoKeyDown(KeyEventPacket _key)
        {
            int index = GetKeyIndex(_key.Key);
            keysDown[index] = true;
            // The scancode is used as an index without a range check, so it must be below 512.
            scancodesDown[(int)_key.ScanCode] = true;

            // While the Mac NumLock flag is on, this recomputes whether any numpad digit or the
            // numpad period is held. It reads the scancode state set just above, so the key now
            // going down counts.
            if (numlockEnabledOnMac)
            {
                isMacNumpadKey = IsKeyDown(Scancode.Numpad1) ||
                                 IsKeyDown(Scancode.Numpad2) ||
                                 IsKeyDown(Scancode.Numpad3) ||
                                 IsKeyDown(Scancode.Numpad4) ||
                                 IsKeyDown(Scancode.Numpad5) ||
                                 IsKeyDown(Scancode.Numpad6) ||
                                 IsKeyDown(Scancode.Numpad7) ||
                                 IsKeyDown(Scancode.Numpad8) ||
                                 IsKeyDown(Scancode.Numpad9) ||
                                 IsKeyDown(Scancode.Numpad0) ||
                                 IsKeyDown(Scancode.NumpadPeriod);
            }
        }

        static private void DoKeyUp(KeyEventPacket _key)
        {
            int index = GetKeyIndex(_key.Key);
            keysDown[index] = false;
            scancodesDown[(int)_key.ScanCode] = false;

            // The value is recomputed only while it is true, so releasing the last held numpad key
            // clears it. It then stays false until a later key-down sets it again.
            if (isMacNumpadKey)
            {
                isMacNumpadKey = IsKeyDown(Scancode.Numpad1) ||
                                 IsKeyDown(Scancode.Numpad2) ||
                                 IsKeyDown(Scancode.Numpad3) ||
                                 IsKeyDown(Scancode.Numpad4) ||
                                 IsKeyDown(Scancode.Numpad5) ||
                                 IsKeyDown(Scancode.Numpad6) ||
                                 IsKeyDown(Scancode.Numpad7) ||
                                 IsKeyDown(Scancode.Numpad8) ||
                                 IsKeyDown(Scancode.Numpad9) ||
                                 IsKeyDown(Scancode.Numpad0) ||
                                 IsKeyDown(Scancode.NumpadPeriod);
            }
        }

        public static void Clear()
        {
            // Both arrays are replaced with all-false arrays of the same length, which drops every
            // held key at once. Initialise must have run first, since the old lengths are read.
            keysDown = new bool[keysDown.Length];
            scancodesDown = new bool[scancodesDown.Length];
        }

        public static bool IsKeyDown(Key _key)
        {
            int index = GetKeyIndex(_key);
            // GetKeyIndex always yields 0 to 1023, so in practice the only slot this check
            // excludes is 0.
            return index > 0 && index < 1024 /* Array Bounds */ && keysDown[index];
        }

        public static bool IsKeyDown(Scancode _scancode)
        {
            int index = (int)_scancode;
            // Scancode values outside 1 to 511 are reported as not held instead of indexing
            // outside the array.
            return index > 0 && index < 512 /* Array Bounds */ && scancodesDown[index];
        }

        public static bool IsOnlyKeyDown(Key _key)
        {
            if (!IsKeyDown(_key)) return false;

            // Scans all 512 plain values and their SDLK_MODIFIER-flagged twins, skipping both
            // forms of _key. Any other held plain value gives false. A held flagged value is
            // tolerated only when IsModifierKey accepts it. So Ctrl held alongside _key still
            // counts as "only", provided the Ctrl Key value carries the flag.
            for (int i = 0; i < 512; ++i)
            {
                var mod = (Key)(i | (int)Key.SDLK_MODIFIER);
                if (i == (int)_key || mod == _key)
                    continue;
                if (IsKeyDown((Key)i))
                    return false;
                if (IsModifierKey(mod) || !IsKeyDown(mod))
                    continue;

                return false;
            }

            return true;
        }

        public static bool IsAnyNonModifierKeyDown()
        {
            // Uses the same scan: a held plain value always counts, even one IsModifierKey would
            // accept, while a flagged value counts only when it is not a modifier.
            for (int i = 0; i < 512; ++i)
            {
                var mod = (Key)(i | (int)Key.SDLK_MODIFIER);
                if (IsKeyDown((Key)i))
                {
                    return true;
                }
                if (IsKeyDown(mod) && !IsModifierKey(mod))
                {
                    return true;
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        private static int GetKeyIndex(Key key)
        {
            // Keeps the low nine bits and moves values carrying the SDLK_MODIFIER bit into the
            // upper half. For example, a plain value of 97 maps to slot 97, and a flagged value
            // whose low bits are 224 maps to 736. All other high bits are discarded, so two keys
            // that differ only in those bits share one slot.
            int index = (int)(key) & 511;
            index += ((int)(key) & (int)Key.SDLK_MODIFIER) != 0 ? 512 : 0;
            return index;
        }

        public static KeyModifiers GetModifiers()
        {
            // This is built from logical key state. GetScancodeModifiers returns the same bits
            // from physical scancode state, and the two differ only when a key's logical and
            // physical codes disagree.
            KeyModifiers modifiers = 0;
            if (IsKeyDown(Key.LeftControl))
                modifiers |= KeyModifiers.LeftControl;
            if (IsKeyDown(Key.RightControl))
                modifiers |= KeyModifiers.RightControl;

            if (IsKeyDown(Key.LeftShift))
                modifiers |= KeyModifiers.LeftShift;
            if (IsKeyDown(Key.RightShift))
                modifiers |= KeyModifiers.RightShift;

            if (IsKeyDown(Key.LeftAlt))
                modifiers |= KeyModifiers.LeftAlt;
            if (IsKeyDown(Key.RightAlt))
                modifiers |= KeyModifiers.RightAlt;

            if (IsKeyDown(Key.LeftWindows))
                modifiers |= KeyModifiers.LeftMeta;
            if (IsKeyDown(Key.RightWindows))
                modifiers |= KeyModifiers.RightMeta;

            return modifiers;
        }

        public static KeyModifiers GetScancodeModifiers()
        {
            KeyModifiers modifiers = 0;
            if (IsKeyDown(Scancode.LeftControl))
                modifiers |= KeyModifiers.LeftControl;
            if (IsKeyDown(Scancode.RightControl))
                modifiers |= KeyModifiers.RightControl;

            if (IsKeyDown(Scancode.LeftShift))
                modifiers |= KeyModifiers.LeftShift;
            if (IsKeyDown(Scancode.RightShift))
                modifiers |= KeyModifiers.RightShift;

            if (IsKeyDown(Scancode.LeftAlt))
                modifiers |= KeyModifiers.LeftAlt;
            if (IsKeyDown(Scancode.RightAlt))
                modifiers |= KeyModifiers.RightAlt;

            if (IsKeyDown(Scancode.LeftGui))
                modifiers |= KeyModifiers.LeftMeta;
            if (IsKeyDown(Scancode.RightGui))
                modifiers |= KeyModifiers.RightMeta;

            return modifiers;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsModifierKey(Key key)
        {
            return
                key == Key.LeftControl ||
                key == Key.RightControl ||

                key == Key.LeftShift ||
                key == Key.RightShift ||

                key == Key.LeftAlt ||
                key == Key.RightAlt ||

                key == Key.LeftWindows ||
                key == Key.RightWindows;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsModifierKey(Scancode key)
        {
            return
                key == Scancode.LeftControl ||
                key == Scancode.RightControl ||

                key == Scancode.LeftShift ||
                key == Scancode.RightShift ||

                key == Scancode.LeftAlt ||
                key == Scancode.RightAlt ||

                key == Scancode.LeftGui ||
                key == Scancode.RightGui;
        }

        public static Key ResolvePairedModifierKey(Key key)
        {
            // Returns the modifier on the opposite side, for example LeftShift gives RightShift.
            // Any non-modifier gives Key.Unknown.
            switch (key)
            {
                case Key.LeftShift:  return Key.RightShift;
                case Key.RightShift:  return Key.LeftShift;
                case Key.LeftControl:   return Key.RightControl;
                case Key.RightControl:   return Key.LeftControl;
                case Key.LeftAlt:    return Key.RightAlt;
                case Key.RightAlt:    return Key.LeftAlt;
                case Key.LeftWindows:  return Key.RightWindows;
                case Key.RightWindows:  return Key.LeftWindows;
            }
            return Key.Unknown;
        }

        public static Scancode ResolvePairedModifierKey(Scancode key)
        {
            switch (key)
            {
                case Scancode.LeftShift:  return Scancode.RightShift;
                case Scancode.RightShift:  return Scancode.LeftShift;
                case Scancode.LeftControl:   return Scancode.RightControl;
                case Scancode.RightControl:   return Scancode.LeftControl;
                case Scancode.LeftAlt:    return Scancode.RightAlt;
                case Scancode.RightAlt:    return Scancode.LeftAlt;
                case Scancode.LeftGui:    return Scancode.RightGui;
                case Scancode.RightGui:    return Scancode.LeftGui;
            }
            return Scancode.Unknown;
        }

        /// <summary>
        /// Starts true and flips on each NumLock release on macOS. While it is true, held numpad
        /// keys make IsSuppressedNumpadKey drop typed characters.
        /// </summary>
        private static bool numlockEnabledOnMac = true;
        /// <summary>
        /// True while a numpad digit or the numpad period is held, as last computed by DoKeyDown or
        /// DoKeyUp.
        /// </summary>
        private static bool isMacNumpadKey = false;

        static public void DispatchEvents(Desktop desktop, GUIBase gadgetInFocus, bool dragging, bool blocking)
        {
            if (desktop == null) return;

            // Queued events go first, so they stay ahead of this frame's live events. While input
            // is still blocking, the queue is left untouched.
            while (0 < m_blockedKeys.Count && !blocking)
            {
                BlockedKeyEvent ev = m_blockedKeys.Dequeue();

                // A queued event with no gadget falls back to the current focus. An event that
                // arrived during a drag is replayed with no target, so only the held-key state and
                // the shortcuts see it.
                GUIBase replayTarget = ev.gadget ?? gadgetInFocus;

                if (ev.dragging)
                    replayTarget = null;

                HandleKeyEvent(ev.evnt, replayTarget);
            }

            // Live events during a drag likewise reach no gadget.
            if (dragging)
                gadgetInFocus = null;

            foreach (KeyEventPacket _evnt in desktop.KeyEvents)
                HandleKeyEvent(_evnt, gadgetInFocus);
        }

        private static bool HandleFlow(GUIBase _gadgetInFocus)
        {
            if (_gadgetInFocus == null) return false;

            bool handled = false;

            // Only the two focus hotkeys are checked. The result is whatever the gadget's flow
            // move reports, and it is false when neither hotkey is pressed.
            if (Hotkey.IsPressed("Move Focus Next"))
            {
                handled = _gadgetInFocus.MoveFlowForward();
            }
            else if (Hotkey.IsPressed("Move Focus Previous"))
            {
                handled = _gadgetInFocus.MoveFlowBackward();
            }

            return handled;
        }

        internal static bool HandleKeyEvent(KeyEventPacket _evnt, GUIBase _gadgetInFocus)
        {
            // Keep only the Shift, Ctrl, Alt and Super modifiers
            _evnt.Modifiers &= KeyModifiers.LeftShift | KeyModifiers.RightShift | KeyModifiers.LeftControl | KeyModifiers.RightControl | KeyModifiers.LeftAlt | KeyModifiers.RightAlt | KeyModifiers.LeftMeta | KeyModifiers.RightMeta;

            // A NumLock event of any type other than Down wipes all held-key state before this
            // event is recorded.
            if (_evnt.Key == Key.NumLock && _evnt.Type != KeyEventPacket.EventType.Down)
                Clear();

            // On Windows, Windows-key events never reach the key state, the shortcuts or any
            // gadget, and the meta bits are removed from every other event.
            if (Platform.OSType == OSType.Windows)
            {
                if (_evnt.Key == Key.LeftWindows || _evnt.Key == Key.RightWindows)
                {
                    return false;
                }

                // Strip away the Super modifiers on Windows
                _evnt.Modifiers &= ~(KeyModifiers.LeftMeta | KeyModifiers.RightMeta);
            }

            bool handled = false;
            switch (_evnt.Type)
            {
                case KeyEventPacket.EventType.Down:
                {
                    // Order for a key-down: the shortcut manager sees every key-down first, then
                    // focus flow, then the focused gadget. Once one of these consumes the key, the
                    // shortcut manager's pending state is cleared and no shortcut runs. Only when
                    // neither consumes it is ExecuteShortcut called, with the focused gadget,
                    // which may be null.
                    DoKeyDown(_evnt);

                    KeyboardShortcutManager.KeyDown(_evnt.Key, _evnt.Modifiers, _evnt.IsRepeat, _evnt.ScanCode);
                    if (_gadgetInFocus != null)
                    {
                        handled = HandleFlow(_gadgetInFocus);
                    }

                    if (handled)
                    {
                        KeyboardShortcutManager.ClearState();
                        break;
                    }


                    if (_gadgetInFocus != null)
                    {
                        handled = _gadgetInFocus.KeyDown(_evnt.Key, _evnt.ScanCode, _evnt.Modifiers, _evnt.IsRepeat);
                    }

                    if (handled)
                    {
                        KeyboardShortcutManager.ClearState();
                        break;
                    }

                    KeyboardShortcutManager.ExecuteShortcut(_gadgetInFocus, _evnt.Key, _evnt.Modifiers);

                    break;
                }

                case KeyEventPacket.EventType.Up:
                {
                    DoKeyUp(_evnt);

                    KeyboardShortcutManager.KeyUp(_evnt.Key, _evnt.Modifiers);


                    // For some reason, num lock on OS X causes the game to go in to a weird state
                    // To correct this, we need to toggle num lock again
                    if (_evnt.Key == Key.NumLock && OSType.MacOS == Platform.OSType)
                    {
                        numlockEnabledOnMac = !numlockEnabledOnMac;
                    }

                    // The release reaches the gadget even if it did not handle the matching
                    // key-down. Key-up never sets handled.
                    _gadgetInFocus?.KeyUp(_evnt.Key, _evnt.ScanCode);
                    break;
                }

                case KeyEventPacket.EventType.Press:
                {
                    // On macOS, characters are dropped while both the NumLock flag and the
                    // held-numpad flag are set. On other platforms, every Press goes to the
                    // focused gadget.
                    if (!IsSuppressedNumpadKey(_evnt))
                        _gadgetInFocus?.KeyPressed(_evnt.Character);
                    break;
                }

                case KeyEventPacket.EventType.ImeCandidate:
                {
                    // Candidate text is passed with its start position and a fixed 0 as the last
                    // argument.
                    _gadgetInFocus?.IMETextInput(_evnt.ImeText, _evnt.ImeStart, 0);
                    break;
                }
            }

            // True only for a Down event consumed by focus flow or by the gadget. Every other
            // event type returns false.
            return handled;
        }

        private static bool IsSuppressedNumpadKey(KeyEventPacket evnt)
        {
            // Suppression applies only on macOS and only while both Mac numpad flags are set.
            if (Platform.OSType != OSType.MacOS)
                return false;

            return numlockEnabledOnMac && isMacNumpadKey;
        }
    }
}
