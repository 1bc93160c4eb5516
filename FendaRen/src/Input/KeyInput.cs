/*
 * Pairs a key code with modifier flags and turns them into lookup identifiers and a readable
 * shortcut label.
 */
using Core.CoreOS.Input;

namespace FendaRen.Input
{
    public class KeyInput
    {
        public Key KeyCode;
        public KeyModifiers Modifiers = 0;

        public string KeyInputIdentifier
        {
            get
            {
                // With no modifiers the identifier is just the key name, the same as
                // KeyInputIdentifierNoModifiers.
                if (Modifiers == 0)
                    return KeyCode.ToString();

                return KeyCode.ToString() + ", " + Modifiers.ToString();
            }
        }

        public string KeyInputIdentifierNoModifiers
        {
            get
            {
                return KeyCode.ToString();
            }
        }


        public string Description
        {
            get
            {
                string desc = string.Empty;
                if (Modifiers != 0)
                {
                    desc = Modifiers.ToString();
                    // The modifier text is rewritten into shortcut style: if it formats as
                    // "Control, Shift" and the key is A, the result is "CTRL+SHIFT+A".
                    desc = desc.Replace(", ", "+");
                    desc = desc.Replace("Control", "CTRL");
                    desc = desc.Replace("Shift", "SHIFT");
                    desc = desc.Replace("Command", "cmd");               

                    desc += "+";
                }

                desc += KeyCode.ToString();
                return desc;
            }
        }

    }
}
