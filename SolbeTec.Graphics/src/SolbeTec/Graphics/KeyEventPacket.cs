/*
 * Carries one keyboard event in one of three shapes: a key down or up, a typed character, or an
 * IME candidate text with its start position. Only the key constructor sets Key, Modifiers,
 * ScanCode and IsRepeat, and it remaps keypad keys through TranslateKey. Modifiers is the only
 * property that can be changed after construction.
 */
using System;
using System.Runtime.CompilerServices;
using Core.CoreOS.Input;
using Core.CoreOS.System;

namespace SolbeTec.Graphics
{
    public sealed class KeyEventPacket
    {
        public KeyEventPacket.EventType Type { get; }

        public KeyModifiers Modifiers { get; set; }

        public Key Key { get; }

        public Scancode ScanCode { get; }

        public char Character { get; }

        public bool IsRepeat { get; }

        public string ImeText { get; }

        public int ImeStart { get; }

        public enum EventType { Down = 0, Up, Press, ImeCandidate }

        /// <summary>
        /// Character, ImeText and ImeStart stay at their defaults for key events.
        /// </summary>
        public KeyEventPacket(EventType type, Key key, KeyModifiers modifiers, Scancode scancode, bool isRepeat)
        {
            Type       = type;
            Key        = TranslateKey(key, modifiers);
            Modifiers  = modifiers;
            ScanCode   = scancode;
            IsRepeat   = isRepeat;
        }

        /// <summary>
        /// A character event leaves Key, Modifiers and ScanCode at their default values.
        /// </summary>
        public KeyEventPacket(char _char)
        {
            Type = EventType.Press;
            Character = _char;
        }
        /// <summary>
        /// An IME candidate event carries only the text and start position.
        /// </summary>
        public KeyEventPacket(string text, int start)
        {
            Type = EventType.ImeCandidate;
            ImeText = text;
            ImeStart = start;
        }

        /// <summary>
        /// Translates unwanted keys.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        private static Key TranslateKey(Key key, KeyModifiers modifiers)
        {
            // The digit mapping applies only when NumLock is set and neither Shift key is held.
            // For example, NumPad7 becomes Num7 here, but it becomes Home if Shift is down or
            // NumLock is off.
            if (modifiers.HasFlag(KeyModifiers.Numlock) && !(modifiers.HasFlag(KeyModifiers.LeftShift) || modifiers.HasFlag(KeyModifiers.RightShift)))
            {
                switch (key)
                {
                    case Key.NumPad0:       return Key.Num0;
                    case Key.NumPad1:       return Key.Num1;
                    case Key.NumPad2:       return Key.Num2;
                    case Key.NumPad3:       return Key.Num3;
                    case Key.NumPad4:       return Key.Num4;
                    case Key.NumPad5:       return Key.Num5;
                    case Key.NumPad6:       return Key.Num6;
                    case Key.NumPad7:       return Key.Num7;
                    case Key.NumPad8:       return Key.Num8;
                    case Key.NumPad9:       return Key.Num9;
                    // Keypad minus and plus become the main-row Minus and Equals keys in both
                    // branches. The unnamed value 0xA7 becomes Grave in both branches as well.
                    case Key.NumPadSub:     return Key.Minus;
                    case Key.NumPadAdd:     return Key.Equals;
                    case Key.NumPadEnter:   return Key.Enter;
                    case (Key)0xA7:         return Key.Grave;
                    default:                return key;
                }
            }

            // Navigation mapping: NumPad5 has no case here and passes through unchanged, while
            // NumPadDecimal is mapped to Delete only in this branch.
            switch (key)
            {
                case Key.NumPad0:       return Key.Insert;
                case Key.NumPad1:       return Key.End;
                case Key.NumPad2:       return Key.Down;
                case Key.NumPad3:       return Key.PageDown;
                case Key.NumPad4:       return Key.Left;
                case Key.NumPad6:       return Key.Right;
                case Key.NumPad7:       return Key.Home;
                case Key.NumPad8:       return Key.Up;
                case Key.NumPad9:       return Key.PageUp;
                case Key.NumPadDecimal: return Key.Delete;
                case Key.NumPadSub:     return Key.Minus;
                case Key.NumPadAdd:     return Key.Equals;
                case Key.NumPadEnter:   return Key.Enter;
                case (Key)0xA7:         return Key.Grave;
                default:                return key;
            }
        }
    }

}
