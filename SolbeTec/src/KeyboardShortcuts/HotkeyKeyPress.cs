/*
 * Models a keyboard shortcut as one main key plus a set of modifier flags, and converts it to and
 * from the input layer's key events. FromKeyPress translates a raw KeyPress through the public
 * lookup tables. It collapses left and right variants into one key or flag, and returns null for
 * keys with no usable mapping. IsSubsetOf compares two presses after folding a main key that is
 * itself a modifier key into the modifier set. ToString builds display text by splitting the
 * modifiers into single flags and looking each one up in a table chosen from Platform.OSType. All
 * lookup tables are static and shared by every instance.
 */
using Core.CoreOS.Input;
using InputKey = Core.CoreOS.Input.Key;
using System.Collections.Generic;
using System.Linq;
using System;
using Core.CoreOS.System;

namespace SolbeTec.KeyboardShortcuts;

/// <summary>
/// Represent a set of keypresses that when pressed together will invoke a single action
/// </summary>
public readonly struct HotkeyKeyPress : IEquatable<HotkeyKeyPress>{
    public HotkeyKey Key {get;}
    public HotkeyModifiers Modifiers {get;}
    public HotkeyKeyPress(HotkeyKey key, HotkeyModifiers modifiers){
        Key = key;
        Modifiers = modifiers;
    }
    
    
    
    /// <summary>
    /// Returns null when the input key has no entry, or maps to null as Unknown and VK_FLOAT do.
    /// The raw modifiers are split into single flags, and each one found in
    /// ModifierToHotkeyModifierLookup is merged in; flags with no entry are dropped. If the split
    /// yields only LeftControl and the key is InputKey.P, the result is Key P with Modifiers Ctrl.
    /// </summary>
    public static HotkeyKeyPress? FromKeyPress(KeyPress keyPress){
        if(!KeyToHotkeyKeyLookup.TryGetValue(keyPress.Key, out var key) || !key.HasValue) return null;
        
        IReadOnlyList<KeyModifiers> individualModifiers = KeyPress.GetIndividualModifierFlags(keyPress.Modifiers);
        HotkeyModifiers modifiers = HotkeyModifiers.None;
        foreach(var modifier in individualModifiers){
            if(ModifierToHotkeyModifierLookup.TryGetValue(modifier, out var hotkeyModifier)){
                modifiers ^= hotkeyModifier;
            }
        }
        
        return new(key.Value, modifiers);
    }
    
    
    
    /// <summary>
    /// Given a HotkeyModifiers value with more than one flag, return a collection of keys each flag
    /// <para/>If the HotkeyModifiers has no flags, returns None
    /// </summary>
    public static IReadOnlyList<HotkeyModifiers> GetIndividualModifierFlags(HotkeyModifiers modifiers){
        List<HotkeyModifiers> modifierList = new();
        
        foreach(var modifier in Enum.GetValues<HotkeyModifiers>()){
            if(modifier == HotkeyModifiers.None) continue;
            
            bool hasFlag = (modifiers & modifier) == modifier;
            
            if(!hasFlag) continue;
            
            modifierList.Add(modifier);
            // Clearing the collected bits means a later enum value that overlaps one already
            // collected no longer matches, so each bit is reported at most once.
            modifiers ^= modifier;
        }
        
        if(!modifierList.Any()){
            return new List<HotkeyModifiers>(){HotkeyModifiers.None};
        }
        

        return modifierList;
    }
    
    
    
    /// <summary>
    /// Determines if this hotkey press is a subset of another
    /// <para/>For example, if this press is "P", and the other is "Ctrl + P", it is considered a subset of the other
    /// </summary>
    public bool IsSubsetOf(HotkeyKeyPress other){
        const HotkeyModifiers none = HotkeyModifiers.None;
        
        // A main key that is itself a modifier key (Ctrl, Alt, Shift or Windows) becomes its flag.
        // For any other key, TryGetValue leaves the enum's default value.
        KeyToModifierLookup.TryGetValue(Key, out var key1ModifierValue);
        KeyToModifierLookup.TryGetValue(other.Key, out var key2ModifierValue);
        
        HotkeyModifiers hotkeyModifiers = Modifiers | key1ModifierValue;
        
        // True when every flag in this press's combined set is also in the other's combined set.
        // For this = Ctrl+Shift+P and other = Ctrl+P the sets are Ctrl|Shift and Ctrl. Ctrl &
        // (Ctrl|Shift) is Ctrl, which differs from Ctrl|Shift, so the press is not a subset.
        bool isSubset = ((other.Modifiers | key2ModifierValue) & hotkeyModifiers) == hotkeyModifiers;
        
        
        
        //Check that if key1 is a modifier itself (such as ctrl), then this press is consumed by the other press
        if(key1ModifierValue != none) return isSubset;
        
        //If both are not modifiers, return true if they both have the same Key
        return Key == other.Key && isSubset;
        
    }
    
    
    
    /// <summary>
    /// Joins the modifier text and key text with the platform separator. On non-macOS platforms
    /// Ctrl+P becomes "Ctrl + P", while on macOS the symbols are joined with nothing between them.
    /// With no modifiers, only the key text is returned.
    /// </summary>
    public override string ToString(){
        string keyString = KeyToString(Key);
        string? modifierString = KeyModifierToString(Modifiers);
        
        if(modifierString == null) return string.Empty;
        
        string separator = Platform.OSType == OSType.MacOS ? string.Empty : " + ";
        
        
        if(modifierString != string.Empty){
            return $"{modifierString}{separator}{keyString}";
        }
        
        return $"{keyString}";
    }
    
    
    #region String Conversion

    /// <summary>
    /// Searches only the platform's table, and keys missing from it fall back to the enum name. On
    /// non-macOS, P renders as "P" and Shift as "Shift".
    /// </summary>
    public static string KeyToString(HotkeyKey key){
        List<Dictionary<HotkeyKey, string>> lookups = new(){ Platform.OSType == OSType.MacOS ? KeyToMacSymbolLookup : KeyToWindowsStringLookup};
        

        return KeyToString(key, lookups);
    }
    /// <summary>
    /// The caller's table is searched before the platform table, so its entries override the
    /// defaults. A key missing from both falls back to the enum name.
    /// </summary>
    public static string KeyToString(HotkeyKey key, Dictionary<HotkeyKey, string> lookup){
        List<Dictionary<HotkeyKey, string>> lookups = new(){ lookup, Platform.OSType == OSType.MacOS ? KeyToMacSymbolLookup : KeyToWindowsStringLookup};

        return KeyToString(key, lookups);
    }
    /// <summary>
    /// No modifiers gives an empty string, which ToString treats as a key-only press.
    /// </summary>
    public static string KeyModifierToString(HotkeyModifiers modifiers){
        if(modifiers == HotkeyModifiers.None) return string.Empty;
        
        List<Dictionary<HotkeyModifiers, string>> lookups = new(){ Platform.OSType == OSType.MacOS ? ModifierToMacSymbolLookup : ModifierToWindowsStringLookup};

        return KeyModifierToString(modifiers, lookups);
    }
    /// <summary>
    /// As with the key overload, the caller's table takes priority over the platform table for each
    /// single flag.
    /// </summary>
    public static string KeyModifierToString(HotkeyModifiers modifiers, Dictionary<HotkeyModifiers, string> lookup){
        if(modifiers == HotkeyModifiers.None) return string.Empty;
        
        List<Dictionary<HotkeyModifiers, string>> lookups = new(){ lookup, Platform.OSType == OSType.MacOS ? ModifierToMacSymbolLookup : ModifierToWindowsStringLookup};

        return KeyModifierToString(modifiers, lookups);
    }
    
    /// <summary>
    /// Returns the first match in list order; that order is what lets a caller's table take
    /// priority.
    /// </summary>
    private static string KeyToString(HotkeyKey key, List<Dictionary<HotkeyKey, string>> lookups){
        foreach(var lookup in lookups){
            if(lookup.TryGetValue(key, out var keyString)){
                return keyString;
            }
        }
        
        return key.ToString();
    }
    /// <summary>
    /// Appends the separator after each flag's text, then strips separator characters and
    /// whitespace from both ends. On non-macOS, with Ctrl listed before Shift, Ctrl|Shift builds
    /// "Ctrl + Shift + " and trims to "Ctrl + Shift". Shift has no Windows entry, so its enum name
    /// is used.
    /// </summary>
    private static string KeyModifierToString(HotkeyModifiers modifiers, List<Dictionary<HotkeyModifiers, string>> lookups){
        string separator = Platform.OSType == OSType.MacOS ? string.Empty : " + ";
        
        
        string outputString = string.Empty;
        
        IReadOnlyList<HotkeyModifiers> individualModifiers = GetIndividualModifierFlags(modifiers);
        foreach(var individualModifier in individualModifiers){
            string modifierString = SingleFlagKeyModifierToString(individualModifier, lookups);
            outputString += $"{modifierString}{separator}";
        }
        
        // Trim with the separator's characters removes any leading or trailing spaces and plus
        // signs one character at a time, not the separator as a whole. On macOS the array is
        // empty, and Trim with an empty array removes whitespace.
        outputString = outputString.Trim(separator.ToCharArray());
        outputString = outputString.Trim();
        
        return outputString;
    }
    /// <summary>
    /// Falls back to the flag's enum name when no table has an entry for it.
    /// </summary>
    private static string SingleFlagKeyModifierToString(HotkeyModifiers modifier, List<Dictionary<HotkeyModifiers, string>> lookups){
        foreach(var lookup in lookups){
            if(lookup.TryGetValue(modifier, out var modifierString)){
                return modifierString;
            }
        }
        
        return modifier.ToString();
    }
    #endregion

    
    #region Equality
    /// <summary>
    /// Anything that is not a boxed HotkeyKeyPress, null included, is unequal.
    /// </summary>
    public override bool Equals(object? obj){
        if(obj is HotkeyKeyPress p){
            return Equals(p);
        }
        return false;
    }
    /// <summary>
    /// Two presses are equal only when both the main key and the full modifier set match;
    /// IsSubsetOf is the looser comparison.
    /// </summary>
    public bool Equals(HotkeyKeyPress p){
        return Key == p.Key && Modifiers == p.Modifiers;
    }
    /// <summary>
    /// Hashes the same two fields that Equals compares, so equal presses hash alike and can serve
    /// as dictionary or set keys.
    /// </summary>
    public override int GetHashCode(){
        return (Key, Modifiers).GetHashCode();
    }
    public static bool operator==(HotkeyKeyPress lhs, HotkeyKeyPress rhs){
        return lhs.Equals(rhs);
    }
    public static bool operator!=(HotkeyKeyPress lhs, HotkeyKeyPress rhs){
        return !(lhs == rhs);
    }
    #endregion

    
    
    #region Lookups
    
    #region Key to String
    /// <summary>
    /// macOS display symbols for main keys; keys with no entry render as their enum name.
    /// </summary>
    private static Dictionary<HotkeyKey, string> KeyToMacSymbolLookup {get;} = new(){
        { HotkeyKey.Ctrl, "⌃" },
        { HotkeyKey.Shift, "⇧" },
        { HotkeyKey.Alt, "⌥" },
        { HotkeyKey.Windows, "⌘" },
        { HotkeyKey.UpArrow, "↑" },
        { HotkeyKey.DownArrow, "↓" },
        { HotkeyKey.LeftArrow, "←" },
        { HotkeyKey.RightArrow, "→" },
        { HotkeyKey.Enter, "↩" },
        { HotkeyKey.Escape, "⎋" },
        { HotkeyKey.Space, "␣" },
        { HotkeyKey.Tab, "⇥" },
        { HotkeyKey.Backspace, "⌫" },
        { HotkeyKey.Delete, "⌦" },
        { HotkeyKey.PageUp, "⇞" },
        { HotkeyKey.PageDown, "⇟" },
        { HotkeyKey.Home, "↖" },
        { HotkeyKey.End, "↘" },
        { HotkeyKey.CapsLock, "⇪" },
        { HotkeyKey.Clear, "⌧" },
        { HotkeyKey.Comma, "," },
    };
    
    
    
    /// <summary>
    /// macOS symbols for single modifier flags, with entries for the four flags listed.
    /// </summary>
    private static Dictionary<HotkeyModifiers, string> ModifierToMacSymbolLookup {get;} = new(){
        { HotkeyModifiers.Ctrl, "⌃" },
        { HotkeyModifiers.Shift, "⇧" },
        { HotkeyModifiers.Alt, "⌥" },
        { HotkeyModifiers.Windows, "⌘" },
    };
    
    
    
    /// <summary>
    /// Non-macOS names for the three keys listed; every other key, Shift included, renders as its
    /// enum name.
    /// </summary>
    private static Dictionary<HotkeyKey, string> KeyToWindowsStringLookup {get;} = new(){
        { HotkeyKey.Ctrl, "Ctrl" },
        { HotkeyKey.Alt, "Alt" },
        { HotkeyKey.Windows, "Windows" },
    };
    
    
    
    /// <summary>
    /// Shift has no entry here, so on non-macOS it renders through the enum-name fallback.
    /// </summary>
    private static Dictionary<HotkeyModifiers, string> ModifierToWindowsStringLookup {get;} = new(){
        { HotkeyModifiers.Ctrl, "Ctrl" },
        { HotkeyModifiers.Alt, "Alt" },
        { HotkeyModifiers.Windows, "Windows" },
    };
    
    
    
    #endregion
    
    #region Translate Keys
    /// <summary>
    /// Translates input-layer keys for FromKeyPress, and left and right variants of Shift, Control,
    /// Alt and Windows collapse to one HotkeyKey. Entries mapped to null make FromKeyPress return
    /// null, just as keys with no entry do. The dictionary is public and mutable, so entries
    /// changed at runtime affect every later translation.
    /// </summary>
    public static Dictionary<InputKey, HotkeyKey?> KeyToHotkeyKeyLookup {get;} = new(){
        { InputKey.Unknown,                 null},
        { InputKey.LeftShift,            HotkeyKey.Shift},
        { InputKey.RightShift,            HotkeyKey.Shift},
        { InputKey.LeftControl,             HotkeyKey.Ctrl},
        { InputKey.RightControl,             HotkeyKey.Ctrl},
        { InputKey.LeftAlt,              HotkeyKey.Alt},
        { InputKey.RightAlt,              HotkeyKey.Alt},
        { InputKey.LeftWindows,             HotkeyKey.Windows},
        { InputKey.RightWindows,             HotkeyKey.Windows},
        { InputKey.VK_MENU,              HotkeyKey.Menu},
        { InputKey.F1,                HotkeyKey.Function1},
        { InputKey.F2,                HotkeyKey.Function2},
        { InputKey.F3,                HotkeyKey.Function3},
        { InputKey.F4,                HotkeyKey.Function4},
        { InputKey.F5,                HotkeyKey.Function5},
        { InputKey.F6,                HotkeyKey.Function6},
        { InputKey.F7,                HotkeyKey.Function7},
        { InputKey.F8,                HotkeyKey.Function8},
        { InputKey.F9,                HotkeyKey.Function9},
        { InputKey.F10,               HotkeyKey.Function10},
        { InputKey.F11,               HotkeyKey.Function11},
        { InputKey.F12,               HotkeyKey.Function12},
        { InputKey.F13,               HotkeyKey.Function13},
        { InputKey.F14,               HotkeyKey.Function14},
        { InputKey.F15,               HotkeyKey.Function15},
        { InputKey.F16,               HotkeyKey.Function16},
        { InputKey.F17,               HotkeyKey.Function17},
        { InputKey.F18,               HotkeyKey.Function18},
        { InputKey.F19,               HotkeyKey.Function19},
        { InputKey.F20,               HotkeyKey.Function20},
        { InputKey.F21,               HotkeyKey.Function21},
        { InputKey.F22,               HotkeyKey.Function22},
        { InputKey.F23,               HotkeyKey.Function23},
        { InputKey.F24,               HotkeyKey.Function24},
        { InputKey.Up,                HotkeyKey.UpArrow},
        { InputKey.Down,              HotkeyKey.DownArrow},
        { InputKey.Left,              HotkeyKey.LeftArrow},
        { InputKey.Right,             HotkeyKey.RightArrow},
        { InputKey.Enter,             HotkeyKey.Enter},
        { InputKey.Escape,            HotkeyKey.Escape},
        { InputKey.Space,             HotkeyKey.Space},
        { InputKey.Tab,               HotkeyKey.Tab},
        { InputKey.BackSpace,         HotkeyKey.Backspace},
        { InputKey.Insert,            HotkeyKey.Insert},
        { InputKey.Delete,            HotkeyKey.Delete},
        { InputKey.PageUp,            HotkeyKey.PageUp},
        { InputKey.PageDown,          HotkeyKey.PageDown},
        { InputKey.Home,              HotkeyKey.Home},
        { InputKey.End,               HotkeyKey.End},
        { InputKey.CapsLock,          HotkeyKey.CapsLock},
        { InputKey.ScrollLock,        HotkeyKey.ScrollLock},
        { InputKey.PrintScreen,       HotkeyKey.PrintScreen},
        { InputKey.Pause,             HotkeyKey.Pause},
        { InputKey.NumLock,           HotkeyKey.Numlock},
        { InputKey.Menu,       HotkeyKey.Application},
        { InputKey.Clear,             HotkeyKey.Clear},
        { InputKey.VK_SLEEP,             HotkeyKey.Sleep},
        { InputKey.VK_MUTE,              HotkeyKey.Mute},
        { InputKey.VK_STOP,              HotkeyKey.Stop},
        { InputKey.VK_VOLUMEUP,          HotkeyKey.VolumeUp},
        { InputKey.VK_VOLUMEDOWN,        HotkeyKey.VolumeDown},
        { InputKey.NumPad0,              HotkeyKey.Numpad0},
        { InputKey.NumPad1,              HotkeyKey.Numpad1},
        { InputKey.NumPad2,              HotkeyKey.Numpad2},
        { InputKey.NumPad3,              HotkeyKey.Numpad3},
        { InputKey.NumPad4,              HotkeyKey.Numpad4},
        { InputKey.NumPad5,              HotkeyKey.Numpad5},
        { InputKey.NumPad6,              HotkeyKey.Numpad6},
        { InputKey.NumPad7,              HotkeyKey.Numpad7},
        { InputKey.NumPad8,              HotkeyKey.Numpad8},
        { InputKey.NumPad9,              HotkeyKey.Numpad9},
        { InputKey.NumPadDivide,         HotkeyKey.NumpadDivide},
        { InputKey.NumPadMultiply,       HotkeyKey.NumpadMultiply},
        { InputKey.NumPadSub,       HotkeyKey.NumpadSubtract},
        { InputKey.NumPadAdd,            HotkeyKey.NumpadAdd},
        { InputKey.KeypadDecimal,        HotkeyKey.NumpadDecimal},
        { InputKey.NumPadDecimal,         HotkeyKey.NumpadPeriod},
        { InputKey.NumPadEnter,          HotkeyKey.NumpadEnter},
        { InputKey.Equals,             HotkeyKey.Equal},
        { InputKey.A,                 HotkeyKey.A},
        { InputKey.B,                 HotkeyKey.B},
        { InputKey.C,                 HotkeyKey.C},
        { InputKey.D,                 HotkeyKey.D},
        { InputKey.E,                 HotkeyKey.E},
        { InputKey.F,                 HotkeyKey.F},
        { InputKey.G,                 HotkeyKey.G},
        { InputKey.H,                 HotkeyKey.H},
        { InputKey.I,                 HotkeyKey.I},
        { InputKey.J,                 HotkeyKey.J},
        { InputKey.K,                 HotkeyKey.K},
        { InputKey.L,                 HotkeyKey.L},
        { InputKey.M,                 HotkeyKey.M},
        { InputKey.N,                 HotkeyKey.N},
        { InputKey.O,                 HotkeyKey.O},
        { InputKey.P,                 HotkeyKey.P},
        { InputKey.Q,                 HotkeyKey.Q},
        { InputKey.R,                 HotkeyKey.R},
        { InputKey.S,                 HotkeyKey.S},
        { InputKey.T,                 HotkeyKey.T},
        { InputKey.U,                 HotkeyKey.U},
        { InputKey.V,                 HotkeyKey.V},
        { InputKey.W,                 HotkeyKey.W},
        { InputKey.X,                 HotkeyKey.X},
        { InputKey.Y,                 HotkeyKey.Y},
        { InputKey.Z,                 HotkeyKey.Z},
        { InputKey.Num0,                 HotkeyKey.Number0},
        { InputKey.Num1,                 HotkeyKey.Number1},
        { InputKey.Num2,                 HotkeyKey.Number2},
        { InputKey.Num3,                 HotkeyKey.Number3},
        { InputKey.Num4,                 HotkeyKey.Number4},
        { InputKey.Num5,                 HotkeyKey.Number5},
        { InputKey.Num6,                 HotkeyKey.Number6},
        { InputKey.Num7,                 HotkeyKey.Number7},
        { InputKey.Num8,                 HotkeyKey.Number8},
        { InputKey.Num9,                 HotkeyKey.Number9},
        { InputKey.VK_ASCIITILDE,        HotkeyKey.Tilde},
        { InputKey.Minus,             HotkeyKey.Minus},
        { InputKey.Plus,              HotkeyKey.Plus},
        { InputKey.LeftBracket,       HotkeyKey.LSquareBracket},
        { InputKey.RightBracket,      HotkeyKey.RSquareBracket},
        { InputKey.Semicolon,         HotkeyKey.Semicolon},
        { InputKey.Quote,        HotkeyKey.Apostrophe},
        { InputKey.Comma,             HotkeyKey.Comma},
        { InputKey.Period,            HotkeyKey.Period},
        { InputKey.Slash,             HotkeyKey.Slash},
        { InputKey.BackSlash,         HotkeyKey.Backslash},
        { InputKey.VK_FLOAT,             null},
    };
    
    
    
    /// <summary>
    /// Maps single raw modifier flags to hotkey flags for FromKeyPress, collapsing left and right
    /// variants and mapping Meta to Windows.
    /// </summary>
    public static Dictionary<KeyModifiers, HotkeyModifiers> ModifierToHotkeyModifierLookup {get;} = new(){
        { KeyModifiers.None,              HotkeyModifiers.None},
        { KeyModifiers.LeftShift,         HotkeyModifiers.Shift},
        { KeyModifiers.RightShift,        HotkeyModifiers.Shift},
        { KeyModifiers.LeftControl,          HotkeyModifiers.Ctrl},
        { KeyModifiers.RightControl,         HotkeyModifiers.Ctrl},
        { KeyModifiers.LeftAlt,           HotkeyModifiers.Alt},
        { KeyModifiers.RightAlt,          HotkeyModifiers.Alt},
        { KeyModifiers.LeftMeta,          HotkeyModifiers.Windows},
        { KeyModifiers.RightMeta,         HotkeyModifiers.Windows},
    };
    
    /// <summary>
    /// Lets IsSubsetOf treat a press whose main key is a modifier key as holding that modifier
    /// flag.
    /// </summary>
    private static Dictionary<HotkeyKey, HotkeyModifiers> KeyToModifierLookup {get;} = new(){
        { HotkeyKey.Ctrl,         HotkeyModifiers.Ctrl},
        { HotkeyKey.Alt,          HotkeyModifiers.Alt},
        { HotkeyKey.Shift,        HotkeyModifiers.Shift},
        { HotkeyKey.Windows,      HotkeyModifiers.Windows},
    };
    #endregion
    
    #endregion
}
