using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.CoreOS.Input
{
    /// <summary>
    /// Represents a key press, including any combination of individual modifier keys
    /// Matches the modifiers ushort bitfield from SDL
    /// This will hopefully be cross compatible with other platforms, although you may need to do some translation for specific implementations
    /// </summary>
    public struct KeyPress : IEquatable<KeyPress>
    {
        /// <summary>
        /// Pressing a modifier key on its own reports that key's bit in modifiers too, so the bit
        /// is cleared. For example LeftShift with LeftSHIFT|LeftCTRL keeps only LeftCTRL.
        /// </summary>
        public KeyPress(Key key, KeyModifiers modifiers)
        {
            // If key is a modifier, remove it from modifiers, since it should already be included in the control
            if (KeyToModiferLookup.TryGetValue(key, out KeyModifiers removedModifier))
                modifiers = modifiers & ~removedModifier;

            // Because of that, two KeyPress values for the same chord compare equal whichever way
            // the modifier bit arrived.
            Key = key;
            Modifiers = modifiers;
        }

        public Key Key { get; init; }

        public KeyModifiers Modifiers { get; init; }

        public override bool Equals(object? obj) => obj is KeyPress key && Equals(key);

        public bool Equals(KeyPress p) => Key == p.Key && Modifiers == p.Modifiers;

        public override int GetHashCode() => (Key, Modifiers).GetHashCode();

        public static bool operator ==(KeyPress lhs, KeyPress rhs) => lhs.Equals(rhs);

        public static bool operator !=(KeyPress lhs, KeyPress rhs) => !(lhs == rhs);

        public override string ToString()
        {
            var keyString = Key.ToString();
            var modifierString = KeyModifierToString(Modifiers);

            // Null means some modifier bits did not match any single enum value, and the whole
            // text becomes empty rather than showing the key without them.
            if (modifierString == null)
                return string.Empty;

            // With no modifiers the text is just the key name, otherwise the modifiers come first
            // and then the key after a space.
            return modifierString != string.Empty ? $"{modifierString} {keyString}" : keyString;
        }

        private string? KeyModifierToString(KeyModifiers modifiers)
        {
            var modifierString = string.Empty;
            
            // K_NONE is handled first, because GetIndividualModifierFlags would hand it back as a
            // one-element list.
            if (modifiers == KeyModifiers.None)
                return string.Empty;

            // Use ordered descending by value to order these from modifiers then processing them, so we don't mess up the order because of flags
            foreach (var modifier in GetIndividualModifierFlags(modifiers))
            {
                // Each flag is cleared once it is printed, so whatever is left after the loop is
                // bits that no enum value covered.
                if ((modifier != KeyModifiers.None) && ((modifiers & modifier) == modifier))
                {
                    modifierString += $"{modifier}, ";
                    modifiers = modifiers ^ modifier;
                }
            }

            // If there are any remaining modifier flags that weren't accounted for something is wrong - return null so we can provide default output
            if (modifiers > KeyModifiers.None) 
                return null;

            // Trim only removes the trailing space, so the text still ends in a comma before the
            // key, as in "LeftCTRL, A".
            modifierString = modifierString.Trim();

            return modifierString;
        }

        /// <summary>
        /// Returns the set flags from the highest enum value down, and never an empty list: no
        /// matches gives { K_NONE }.
        /// </summary>
        public static IReadOnlyList<KeyModifiers> GetIndividualModifierFlags(KeyModifiers modifiers)
        {
            List<KeyModifiers> values = new();

            // Use ordered descending by value to order these from modifiers then processing them, so we don't mess up the order because of flags
            foreach (var modifier in Enum.GetValues<KeyModifiers>().OrderByDescending(mod => mod))
            {
                // Going from the highest value down, an enum value made of several bits is picked
                // before its single-bit parts. Clearing it keeps those bits from being listed a
                // second time.
                if ((modifier != KeyModifiers.None) && ((modifiers & modifier) == modifier))
                {
                    values.Add(modifier);
                    modifiers = modifiers ^ modifier;
                }
            }

            return values.Any() ? values : new List<KeyModifiers>{ KeyModifiers.None };
        }

        // Leftover modifiers that get passed as `Key` instead of being included with KeyModifiers
        private static Dictionary<Key, KeyModifiers> KeyToModiferLookup = new()
        {
            { Key.LeftShift,    KeyModifiers.LeftShift },
            { Key.RightShift,   KeyModifiers.RightShift },
            { Key.LeftControl,  KeyModifiers.LeftControl },
            { Key.RightControl, KeyModifiers.RightControl },
            { Key.LeftWindows,  KeyModifiers.LeftMeta },
            { Key.RightWindows, KeyModifiers.RightMeta },
            { Key.LeftAlt,      KeyModifiers.LeftAlt },
            { Key.RightAlt,     KeyModifiers.RightAlt },
        };
    }
}
