using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Core.CoreOS.Input;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using GMSCLibrary;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.KeyboardShortcuts;

[DataContract]
public sealed class HotkeyCombo : IEquatable<HotkeyCombo>
{
    #region Public statics

    public static readonly HotkeyCombo Empty 
        = new HotkeyCombo(Array.Empty<Key>(), KeyModifiers.None);

    #endregion

    #region Private statics

    // The v0 format stores keys as strings, but v1 switches it to proper Key/Scancode enums,
    // so we need to replace certain cases
    private static Dictionary<string, Scancode> KeyToScancodePairs = new()
    {
        { "LeftWindows",                Scancode.LeftGui                },
        { "RightWindows",               Scancode.RightGui               },
        { "LeftCommand",                Scancode.LeftGui                },
        { "RightCommand",               Scancode.RightGui               },
        { "Quote",                      Scancode.Apostrophe             },
        { "Backquote",                  Scancode.Grave                  },
        { "Plus",                       Scancode.Equals                 },
    };
    
    // As with KeyToScancodePairs, this is used as part of the v1 => v2 serialisation upgrade path
    private static Dictionary<string, Key> ScancodeToKeyPairs = new()
    {
        { nameof(Scancode.LeftGui),     Key.LeftWindows                        },
        { nameof(Scancode.RightGui),    Key.RightWindows                        },
        { nameof(Scancode.Apostrophe),  Key.Quote                  },
        { nameof(Scancode.Grave),       Key.Grave                       },
        { nameof(Scancode.Equals),      Key.Plus                        },
    };
    
    // Number keys are matched by their physical scancode, so shortcuts read back from a record
    // get one synthesised from this table
    private static Dictionary<Key, Scancode> NumberKeyToScancode = new()
    {
        { Key.Num0,     Scancode.Num0       },
        { Key.Num1,     Scancode.Num1       },
        { Key.Num2,     Scancode.Num2       },
        { Key.Num3,     Scancode.Num3       },
        { Key.Num4,     Scancode.Num4       },
        { Key.Num5,     Scancode.Num5       },
        { Key.Num6,     Scancode.Num6       },
        { Key.Num7,     Scancode.Num7       },
        { Key.Num8,     Scancode.Num8       },
        { Key.Num9,     Scancode.Num9       },
    };
    
    // Maximum number of keys in a chord, further keys are ignored
    private const int MaxChordKeys = 4;

    public const int GMSCVersion = 2;
    public const string DollarTag = "$" + nameof(HotkeyCombo);

    public const string ModifierPropertyValue = "Modifier";
    public const string KeysPropertyValue = nameof(Keys);

    #endregion

    public IReadOnlyList<Key> Keys { get; }
    public IReadOnlyList<Scancode> Scancodes { get; }
    public KeyModifiers Modifiers { get; }

    public bool IsChord => Keys.Count > 1;
    public bool IsEmpty => Keys.Count == 0;

    [GMSCTypeTag]
    private string resourceType { get; }

    public HotkeyCombo(IReadOnlyList<Key> keys, KeyModifiers modifiers, IReadOnlyList<Scancode>? scancodes = null)
    {
        Keys = keys;
        // Mask out non physical keys
        Modifiers = modifiers & KeyModifiers.Any;
        Scancodes = scancodes;
    }
    
    public HotkeyCombo(Key key, KeyModifiers modifiers) : this(new[] { key }, modifiers, null)
    {
        
    }
    
    // Single-key constructor that also records the physical scancode.
    public HotkeyCombo(Key key, KeyModifiers modifiers, Scancode scancode)
        : this(new[] { key }, modifiers, new[] { scancode })
    {

    }

    public HotkeyCombo Append(Key key, KeyModifiers modifiers, Scancode scancode = 0)
    {
        var normalizedModifiers = NormalizeModifiers(modifiers);
        // The raw modifiers are passed here; ContinueChord normalises them itself, so the result
        // is the same as passing normalizedModifiers.
        if (!ContinueChord(key, modifiers))
        {
            return scancode != 0
                ? new HotkeyCombo(key, normalizedModifiers, scancode)
                : new HotkeyCombo(key, normalizedModifiers);
        }

        var oldCount = Keys.Count;
        // A full chord swallows further keys rather than restarting, so a fifth key press leaves
        // the combo unchanged.
        if (oldCount >= MaxChordKeys)
        {
            return this;
        }
        
        var newKeys = new Key[oldCount + 1];
        for (var i = 0; i < oldCount; i++)
        {
            newKeys[i] = Keys[i];
        }
        newKeys[oldCount] = key;
        IReadOnlyList<Scancode>? newScancodes = null;
        // Scancodes are only extended when every earlier key had one; once a key lacks a scancode
        // the chord drops them all, so ScancodeMatch can never pair a partial list with a full
        // one.
        if (scancode != 0 && Scancodes != null)
        {
            newScancodes = Scancodes.Append(scancode).ToArray();
        }
        // The chord keeps the modifiers of its first key; ContinueChord has already required the
        // new modifiers to equal them.
        return new HotkeyCombo(newKeys, Modifiers, newScancodes);
    }

    public bool ContinueChord(Key key, KeyModifiers modifiers)
    {
        var isSingleModifier = Keys.Count == 1 && KeyboardManager.IsModifierKey(Keys[0]);
        var normalizedModifier = NormalizeModifiers(modifiers);
        // True when at least one of Ctrl, Alt or Gui is held; Shift alone, or no modifier, never
        // continues a chord, so plain typing always starts a fresh single-key combo.
        var hasNonShiftModifier = ((normalizedModifier & KeyModifiers.Shift) != normalizedModifier);
        // Only keep building a chord while the same non-shift modifiers stay held, and not after a lone modifier key
        if (IsEmpty || !hasNonShiftModifier || isSingleModifier || normalizedModifier != Modifiers)
        {
            return false;
        }
        return true;
    }

    // Checks whether this single-key hotkey is currently held down, together with its modifiers
    public bool IsHeld()
    {
        bool ModifierIsHeld(KeyModifiers heldModifiers)
        {
            // Subset test: the held set may contain extra modifiers, so Ctrl+S still counts as
            // held while Ctrl+Shift are down.
            return (Modifiers & heldModifiers) == Modifiers;
        }
        
        if (IsEmpty)
        {
            return false;
        }

        if (Keys.Count > 1)
        {
            return false;
        }

        var key = Keys[0];
        var modifiers = NormalizeModifiers(KeyboardManager.GetScancodeModifiers());
        // This early out handles the case below, where a single key is held that is also a modifier.
        // Without this, the hotkey would not be considered as held
        var pairedKey = KeyboardManager.ResolvePairedModifierKey(key);
        // ResolvePairedModifierKey can return zero or the key itself for keys with no left/right
        // twin; both mean there is no second key to test.
        var hasPair = pairedKey != 0 && pairedKey != key;
        if (IsSingleModifier(key, modifiers) && KeyboardManager.IsKeyDown(key))
        {
            return true;
        }
        if (hasPair && IsSingleModifier(pairedKey, modifiers) && KeyboardManager.IsKeyDown(pairedKey))
        {
            return true;
        }

        // Both the key and its paired modifier key are tried so a shortcut stored as one side of a
        // modifier still fires from the other side.
        if (ModifierIsHeld(modifiers) && KeyboardManager.IsKeyDown(key))
        {
            return true;
        }
        if (hasPair && ModifierIsHeld(modifiers) && KeyboardManager.IsKeyDown(pairedKey))
        {
            return true;
        }

        return false;
    }

    public bool MatchesStartOf(HotkeyCombo other)
    {
        // Modifiers are compared before keys, so a prefix with different modifiers never matches
        // even if the keys do. An empty combo matches the start of every combo whose modifiers
        // agree.
        if (!CompareModifiers(Modifiers, other.Modifiers))
        {
            return false;
        }
        
        var otherKeys = other.Keys;
        var thisKeys = Keys;
        for (var i = 0; i < thisKeys.Count; i++)
        {
            if (i >= otherKeys.Count)
            {
                return false;
            }
            if (thisKeys[i] != otherKeys[i])
            {
                return false;
            }
        }

        return true;
    }

    // This allows you to check the hotkeys against the current keyboard state
    public bool EqualsKeyboardState(Key key, KeyModifiers modifier)
    {
        if (Keys.Count != 1)
        {
            return false;
        }
        
        // Without this, certain shortcuts won't work properly
        if (Modifiers == KeyModifiers.None && KeyboardManager.IsModifierKey(key))
        {
            return Keys[0] == key || Keys[0] == KeyboardManager.ResolvePairedModifierKey(key);
        }
        
        var normalizedModifiers = NormalizeModifiers(modifier);
        if (!CompareModifiers(Modifiers, normalizedModifiers))
        {
            return false;
        }
        
        return Keys[0] == key;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as HotkeyCombo);
    }

    // Compares the physical keys via their Scancodes, along with the modifiers
    public bool ScancodeMatch(HotkeyCombo? other)
    {
        if (Scancodes == null || other?.Scancodes == null)
        {
            return false;
        }

        // At least 1 match, having no scancodes doesn't count
        if (!Scancodes.Any() || Scancodes.Count != other.Scancodes.Count)
        {
            return false;
        }

        if (!Scancodes.SequenceEqual(other.Scancodes))
        {
            return false;
        }

        // If the scancodes match but modifiers do not, that's tantamount to a miss
        if (!CompareModifiers(Modifiers, other.Modifiers))
        {
            return false;
        }

        return true;
    }
    
    public bool Equals(HotkeyCombo? other)
    {
        if (other == null || !CompareModifiers(Modifiers, other.Modifiers))
        {
            return false;
        }
        
        var thisKeys = Keys;
        var otherKeys = other.Keys;
        if (thisKeys.Count != otherKeys.Count)
        {
            return false;
        }
        
        for (var i = 0; i < otherKeys.Count; i++)
        {
            if (thisKeys[i] != otherKeys[i])
            {
                return false;
            }
        }
        return true;
    }

    public static bool operator ==(HotkeyCombo? lhs, HotkeyCombo? rhs)
    {
        if (lhs is null && rhs is null)
        {
            return true;
        }
        if (lhs is null || rhs is null)
        {
            return false;
        }
        return lhs.Equals(rhs);
    }

    public static bool operator !=(HotkeyCombo? lhs, HotkeyCombo? rhs)
    {
        return !(lhs == rhs);
    }

    /// <summary>
    /// The hash combines the keys in order; modifiers are left out because Equals compares them
    /// only through CompareModifiers, which can treat differing modifier values as equal.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = 397;
        for (var i = 0; i < Keys.Count; i++)
        {
            // Multiplication wraps silently on overflow in an unchecked context, which is fine for
            // a hash.
            hash = unchecked(hash * 31 + Keys[i].GetHashCode());
        }
        return hash;
    }
    
    public static KeyModifiers NormalizeModifiers(KeyModifiers modifiers)
    {
        if (modifiers == KeyModifiers.None)
        {
            return KeyModifiers.None;
        }
        
        // We don't care about lock key state, including any random other flags
        modifiers &= KeyModifiers.Any;

        // Special case - if you're taking input as LCtrl or LAlt it could actually be holding a right modifier key too,
        // and we want to prevent the user from needing to hold both
        if ((modifiers & KeyModifiers.Alt) != KeyModifiers.None)
        {
            // Each OR widens one side into both sides, e.g. LeftControl becomes
            // LeftControl|RightControl, so a combo recorded with the left key equals one pressed
            // with the right key.
            modifiers |= KeyModifiers.Alt;
        }
        
        if ((modifiers & KeyModifiers.Control) != KeyModifiers.None)
        {
            modifiers |= KeyModifiers.Control;
        }
        
        if ((modifiers & KeyModifiers.Meta) != KeyModifiers.None)
        {
            modifiers |= KeyModifiers.Meta;
        }
        
        if ((modifiers & KeyModifiers.Shift) != KeyModifiers.None)
        {
            modifiers |= KeyModifiers.Shift;
        }
            
        return modifiers;
    }
    
    public static bool CompareModifiers(KeyModifiers target, KeyModifiers current)
    {
        // A target without modifiers only matches when none are held
        if (target == KeyModifiers.None && current != KeyModifiers.None)
        {
            return false;
        }
        
        // Special case - if any of them are held, any combination is to be treated as a match
        if (target == KeyModifiers.Any)
        {
            return true;
        }
        
        #region Alt check
        
        if (((target & KeyModifiers.Alt) != KeyModifiers.None) || ((current & KeyModifiers.Alt) != KeyModifiers.None))
        {
            // A group counts as matching when both sides share at least one flag in it, so LeftAlt
            // and RightAlt match even without normalising first.
            if (((target & current) & KeyModifiers.Alt) == KeyModifiers.None)
            {
                return false;
            }
        }

        #endregion
        
        #region Ctrl check

        if (((target & KeyModifiers.Control) != KeyModifiers.None) || ((current & KeyModifiers.Control) != KeyModifiers.None))
        {
            if (((target & current) & KeyModifiers.Control) == KeyModifiers.None)
            {
                return false;
            }
        }
        
        #endregion
        
        #region Shift check

        if (((target & KeyModifiers.Shift) != KeyModifiers.None) || ((current & KeyModifiers.Shift) != KeyModifiers.None))
        {
            if (((target & current) & KeyModifiers.Shift) == KeyModifiers.None)
            {
                return false;
            }
        }
        
        #endregion
        
        #region Gui check

        if (((target & KeyModifiers.Meta) != KeyModifiers.None) || ((current & KeyModifiers.Meta) != KeyModifiers.None))
        {
            if (((target & current) & KeyModifiers.Meta) == KeyModifiers.None)
            {
                return false;
            }
        }

        #endregion

        return true;
    }
    
    // We need a way to convert which modifiers are held, but do a comparison including the key as well
    public static KeyModifiers KeyToModifier(Key key)
    {
        return key switch
        {
            Key.LeftAlt => KeyModifiers.LeftAlt,
            Key.RightAlt => KeyModifiers.RightAlt,
            Key.LeftControl => KeyModifiers.LeftControl,
            Key.RightControl => KeyModifiers.RightControl,
            Key.LeftWindows => KeyModifiers.LeftMeta,
            Key.RightWindows => KeyModifiers.RightMeta,
            Key.LeftShift => KeyModifiers.LeftShift,
            Key.RightShift => KeyModifiers.RightShift,
            _ => KeyModifiers.None
        };
    }

    private static bool IsSingleModifier(Key key, KeyModifiers modifiers)
    {
        // The modifier set is compared after normalisation because held modifiers arrive
        // normalised from IsHeld; LAlt therefore needs exactly the Alt pair and nothing else.
        if (key == Key.LeftAlt && modifiers == NormalizeModifiers(KeyModifiers.LeftAlt))
        {
            return true;
        }   
        if (key == Key.RightAlt && modifiers == NormalizeModifiers(KeyModifiers.RightAlt))
        {
            return true;
        }
        if (key == Key.LeftControl && modifiers == NormalizeModifiers(KeyModifiers.LeftControl))
        {
            return true;
        }
        if (key == Key.RightControl && modifiers == NormalizeModifiers(KeyModifiers.RightControl))
        {
            return true;
        }
        if (key == Key.LeftWindows && modifiers == NormalizeModifiers(KeyModifiers.LeftMeta))
        {
            return true;
        }
        if (key == Key.RightWindows && modifiers == NormalizeModifiers(KeyModifiers.RightMeta))
        {
            return true;
        }
        if (key == Key.LeftShift && modifiers == NormalizeModifiers(KeyModifiers.LeftShift))
        {
            return true;
        }
        if (key == Key.RightShift && modifiers == NormalizeModifiers(KeyModifiers.RightShift))
        {
            return true;
        }

        return false;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < Keys.Count; i++)
        {
            var key = Keys[i];
            var keyModifier = KeyToModifier(key);
            keyModifier = NormalizeModifiers(keyModifier);
            // The key's own modifier is removed from the displayed modifiers, so holding LShift
            // shows as "Shift" rather than "Shift+Shift".
            var combinedModifiers = Modifiers & ~keyModifier;
            var withoutMod = combinedModifiers.ToDisplayString();
            var keystring = key.ToDisplayString();
            // A modifier-only key whose text equals the remaining modifier text returns straight
            // away, discarding anything already built for earlier chord keys.
            if (keystring == withoutMod)
            {
                return keystring;
            }
            if (!string.IsNullOrEmpty(withoutMod))
            {
                sb.Append(withoutMod);
                sb.Append(KeyModifiersExtensions.DisplayJoinString);
            }
            sb.Append(keystring);
            if (i < Keys.Count - 1)
            {
                sb.Append(" => ");
            }
        }
        return sb.ToString();
    }

    public string ToSearchString()
    {
        if (IsEmpty)
        {
            return string.Empty;
        }
        
        // Each chord key repeats the full modifier prefix, e.g. Ctrl+K then Ctrl+C gives the
        // modifier text, the key text and the separator twice; the trailing separator is then
        // removed.
        var str = "";
        var mod = Modifiers.ToSearchString();
        var modStr = string.Empty;
        if (mod != string.Empty)
        {
            modStr = mod + KeyModifiersExtensions.SearchJoinString;
        }
        foreach (var key in Keys)
        {
            var keyStr = key.ToSearchString();
            str += modStr + keyStr + " => ";
        }

        return str.Remove(str.Length - " => ".Length);
    }

    #region Serialisation

    // As stated in GameMakerStudio.Core, file format:
    // {
    //     "root": {
    //         "$HotkeyCombo": "vX",
    //         "Modifier": <any number of KeyModifiers, comma delimited>,
    //         "Keys": <any number of Key, or Scancode going forward, comma delimited>
    //     }
    // }
    
    // v0-v1 - "Keys" is just an enumeration of Key or Scancode, or a GMArray containing Key's or Scancode's
    // v1-v2 - We track the Scancode physical key inside HotkeyCombo as well, so that layout insensitive actions still work
    public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
    {
        // This tree is just {"root": {"$HotkeyCombo": "v0", "Modifier": <any number of KeyModifiers, comma delimited>, "Keys": <any number of Key, or Scancode going forward, comma delimited>
        
        string[] keysArray;
        var keysQuery = jsonTree.ValueOf("Keys");
        if (keysQuery is GMString str)
        {
            keysArray = SplitStringOnComma(str.Value);
        }
        else if (keysQuery is GMArray arr)
        {
            // Array elements are joined back as text, so after this step Keys is always a
            // comma-separated string, which the v1 to v2 step relies on.
            keysArray = arr.Elements.Select(val => val.ToString()).ToArray();
        }
        else
        {
            // An unknown node type aborts the whole upgrade instead of dropping the shortcut.
            throw new Exception($"Could not upgrade {nameof(HotkeyCombo)} from v0 to v1 - node {nameof(Keys)} was of an unknown type");
        }

        // Stepping through our list, we want to check if the older key should be replaced wholly with a Scancode enum value instead
        for (var i = 0; i < keysArray.Length; i++)
        {
            var keyStr = keysArray[i];
            // If we can't find it, assume it's an OK key
            if (!KeyToScancodePairs.TryGetValue(keyStr, out var scancode))
            {
                continue;
            }
            keysArray[i] = scancode.ToString();
        }
        
        var updatedKeysStr = string.Join(", ", keysArray);
        jsonTree.Replace(KeysPropertyValue, GMString.Of(updatedKeysStr));

        // Modifiers don't change, since these are always the same as Left*|Right* keys
        return jsonTree;
    }
    
    public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord jsonTree)
    {
        // This time, it just permits a Scancode string as well as a Key, keep everything written in Key type so we know what we're dealing with
        var keysArray = SplitStringOnComma((jsonTree.ValueOf(KeysPropertyValue) as GMString).Value);
        
        // Stepping through our list, we want to check if the strict key should be replaced wholly with a Key enum value instead
        for (var i = 0; i < keysArray.Length; i++)
        {
            var keyStr = keysArray[i];
            // If we can't find it, assume it's an OK key
            if (!ScancodeToKeyPairs.TryGetValue(keyStr, out var key))
            {
                continue;
            }
            // Key names that are not in the table are left as written and must already parse as
            // Key values, or TryParseKeysFromString later rejects the whole record.
            keysArray[i] = key.ToString();
        }
        
        var updatedKeysStr = string.Join(", ", keysArray);
        jsonTree.Replace(KeysPropertyValue, GMString.Of(updatedKeysStr));

        return jsonTree;
    }

    public static HotkeyCombo? TryFromGmRecord(GMRecord record)
    {
        if (!record.TryFindValueOf(ModifierPropertyValue, out var modifiersNode))
        {
            return null;
        }
        
        if (!record.TryFindValueOf(KeysPropertyValue, out var keysNode))
        {
            return null;
        }
        
        // Parse the string equivalents of either the KeyModifiers enums, or Key / Scancode enums
        if (modifiersNode is not GMString modifiersStr)
        {
            return null;
        }
        
        if (keysNode is not GMString keysStr)
        {
            return null;
        }

        // If these are null, *somehow*, it's a bad parse and if they're not null, we can use them
        var keyModifiersParsed = TryParseModifiersFromString((string)modifiersStr);
        var keysArray = TryParseKeysFromString((string)keysStr);
        // A single unparsable modifier or key rejects the whole record rather than keeping the
        // parts that did parse.
        if (keyModifiersParsed == null || keysArray == null)
        {
            return null;
        }
        
        // For layout-insensitive single-key shortcuts (e.g. number keys), synthesise a
        // scancode from NumberKeyToScancode so the scancode-preferring resolver treats
        // deserialised shortcuts the same as live-captured ones. Chords stay Key-only.
        if (keysArray.Count == 1 && NumberKeyToScancode.TryGetValue(keysArray[0], out var syntheticScancode))
        {
            return new HotkeyCombo(keysArray, keyModifiersParsed.Value, new[] { syntheticScancode });
        }

        // Records never carry scancodes, so apart from number keys a loaded combo can only match
        // by Key, never by ScancodeMatch.
        return new HotkeyCombo(keysArray, keyModifiersParsed.Value, scancodes: null);
    }

    public GMRecord ToGmRecord()
    {
        var record = new GMRecord();
        // The version tag lets older records run through the upgrade steps before TryFromGmRecord
        // reads them; raise GMSCVersion together with adding a new upgrade step.
        record.Add(DollarTag, GMString.Of($"v{GMSCVersion}"));
        record.Add(ModifierPropertyValue, GMString.Of(ModifiersToString(Modifiers)));
        record.Add(KeysPropertyValue, GMString.Of(KeysToString(Keys)));
        return record;
    }

    // Returns null on a failed parse
    public static KeyModifiers? TryParseModifiersFromString(string value)
    {
        // If empty, it has no modifiers
        if (string.IsNullOrEmpty(value))
        {
            return KeyModifiers.None;
        }

        var strParts = value.Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        
        var ret = KeyModifiers.None;
        foreach (var part in strParts)
        {
            // Enum.TryParse also accepts numeric strings, so a number such as "3" parses even if
            // no flag name matches it.
            if (Enum.TryParse(part, out KeyModifiers keyMod))
            {
                ret |= keyMod;
                continue;
            }
            Log.WriteLine(eLog.Critical, $"Error parsing {nameof(KeyModifiers)} from string - {part} is not a valid modifier string");
            // One bad part fails the whole string, so a typo drops every modifier, not just the
            // unknown one.
            return null;
        }

        return ret;
    }
    
    // Returns null on a failed parse
    public static IReadOnlyList<Key> TryParseKeysFromString(string value)
    {
        // A blank string doesn't parse to anything, but it is a success...
        var ret = new List<Key>();
        if (string.IsNullOrEmpty(value))
        {
            // An empty keys string gives an empty list, which TryFromGmRecord turns into a combo
            // with IsEmpty true rather than a failure.
            return ret;
        }
        
        var strParts = value.Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        
        foreach (var part in strParts)
        {
            if (Enum.TryParse(part, out Key key))
            {
                ret.Add(key);
                continue;
            }
            Log.WriteLine(eLog.Critical, $"Error parsing {nameof(Key)} from string - {part} is not a valid key string");
            return null;
        }

        return ret;
    }

    public static string KeysToString(IReadOnlyList<Key> keys)
    {
        return string.Join(", ", keys);
    }
    
    public static string ModifiersToString(KeyModifiers modifier)
    {
        if (modifier == KeyModifiers.None)
        {
            // None and Any are written by name because splitting Any into its individual flags
            // would lose the wildcard meaning on reload; both names parse back through
            // Enum.TryParse.
            return "None";
        }
        if (modifier == KeyModifiers.Any)
        {
            return "Any";
        }

        var flags = modifier.GetIndividualModifierFlags();
        return string.Join(", ", flags);
    }

    private static string[] SplitStringOnComma(string input)
    {
        return input.Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
    
    #endregion
}
