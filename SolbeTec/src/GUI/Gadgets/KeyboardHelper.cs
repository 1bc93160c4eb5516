/*
 * Maps a desktop key to a Windows virtual-key code in one pass: four range checks first turn
 * letters, digits, F-keys and numpad digits into codes by offset, then a switch covers single
 * keys, and anything unlisted yields 0. The range arithmetic relies on each range being laid out
 * in order in Key, so that, for example, Key.C - Key.A is 2.
 */
using Core.CoreOS.Input;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// Turns the desktop's key codes into the Windows virtual-key codes the embedded browser takes.
    /// </summary>
    public static class KeyboardHelper
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// The Windows virtual-key code of _key, or 0 for a key without one.
        /// </summary>
        public static int GetNativeKeyCode(Key _key)
        {
            // Letters become their upper-case character code: Key.C gives 'A' + 2, which is 67.
            if (_key >= Key.A && _key <= Key.Z)
                return 'A' + (_key - Key.A);
            // Top-row digits become their character code: Key.Num7 gives '0' + 7, which is 55.
            if (_key >= Key.Num0 && _key <= Key.Num9)
                return '0' + (_key - Key.Num0);
            // F-keys count up from 0x70: Key.F3 gives 0x70 + 2 = 0x72.
            if (_key >= Key.F1 && _key <= Key.F12)
                return 0x70 + (_key - Key.F1);
            // Numpad 1 to 9 count up from 0x61; NumPad0 is matched in the switch as 0x60, which
            // keeps the run from 0x60 to 0x69 unbroken.
            if (_key >= Key.NumPad1 && _key <= Key.NumPad9)
                return 0x61 + (_key - Key.NumPad1);
            switch (_key)
            {
                case Key.BackSpace: return 0x08;
                case Key.Tab: return 0x09;
                // Both Enter keys share one code, so the browser cannot tell them apart.
                case Key.Enter: case Key.NumPadEnter: return 0x0D;
                case Key.Escape: return 0x1B;
                case Key.Space: return 0x20;
                case Key.PageUp: return 0x21;
                case Key.PageDown: return 0x22;
                case Key.End: return 0x23;
                case Key.Home: return 0x24;
                case Key.Left: return 0x25;
                case Key.Up: return 0x26;
                case Key.Right: return 0x27;
                case Key.Down: return 0x28;
                case Key.Insert: return 0x2D;
                case Key.Delete: return 0x2E;
                // Left and right modifier keys collapse to one code each; the Windows keys below
                // are the only pair kept apart.
                case Key.LeftShift: case Key.RightShift: return 0x10;
                case Key.LeftControl: case Key.RightControl: return 0x11;
                case Key.LeftAlt: case Key.RightAlt: return 0x12;
                case Key.Pause: return 0x13;
                case Key.CapsLock: return 0x14;
                case Key.LeftWindows: return 0x5B;
                case Key.RightWindows: return 0x5C;
                case Key.Menu: return 0x5D;
                case Key.NumPad0: return 0x60;
                case Key.NumPadMultiply: return 0x6A;
                case Key.NumPadAdd: return 0x6B;
                case Key.NumPadSub: return 0x6D;
                case Key.NumPadDecimal: return 0x6E;
                case Key.NumPadDivide: return 0x6F;
                case Key.NumLock: return 0x90;
                case Key.ScrollLock: return 0x91;
                case Key.Semicolon: return 0xBA;
                // Equals and Plus share a code, as they sit on the same physical key.
                case Key.Equals: case Key.Plus: return 0xBB;
                case Key.Comma: return 0xBC;
                case Key.Minus: return 0xBD;
                case Key.Period: return 0xBE;
                case Key.Slash: return 0xBF;
                case Key.Grave: return 0xC0;
                case Key.LeftBracket: return 0xDB;
                case Key.BackSlash: return 0xDC;
                case Key.RightBracket: return 0xDD;
                case Key.Quote: return 0xDE;
                // 0 is the answer for every key not listed above, and callers must treat it as "no
                // code".
                default: return 0;
            }
        }
    }
}
