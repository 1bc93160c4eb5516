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
    /// Converts a raw key press into a hotkey press, or returns null when its key is not supported.
    /// </summary>
    public static HotkeyKeyPress? FromKeyPress(KeyPress keyPress){
        // A null result means the key cannot be part of a hotkey: either it has no entry in the
        // lookup, or it is mapped to null on purpose, as NONE and VK_FLOAT are.
        if(!KeyToHotkeyKeyLookup.TryGetValue(keyPress.Key, out var key) || !key.HasValue) return null;
        
        IReadOnlyList<KeyModifiers> individualModifiers = KeyPress.GetIndividualModifierFlags(keyPress.Modifiers);
        HotkeyModifiers modifiers = HotkeyModifiers.None;
        foreach(var modifier in individualModifiers){
            if(ModifierToHotkeyModifierLookup.TryGetValue(modifier, out var hotkeyModifier)){
                // XOR is used, so when the left and right versions both map to the same flag (both
                // Shift keys held, for example), the flag cancels out and comes back as None.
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
            // The matched bits are taken off, so a later enum value that combines several flags
            // will not match bits that were already listed.
            modifiers ^= modifier;
        }
        
        if(!modifierList.Any()){
            // If no flag is set, the list holds a single None entry instead of being empty, so
            // callers always get at least one element.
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
        
        KeyToModifierLookup.TryGetValue(Key, out var key1ModifierValue);
        KeyToModifierLookup.TryGetValue(other.Key, out var key2ModifierValue);
        
        HotkeyModifiers hotkeyModifiers = Modifiers | key1ModifierValue;
        
        // Holding a modifier key counts as holding its modifier, so "Ctrl" pressed alone is
        // treated like the Ctrl flag and fits inside "Ctrl + P". Each side's modifiers are joined
        // with its key's own flag before the check.
        bool isSubset = ((other.Modifiers | key2ModifierValue) & hotkeyModifiers) == hotkeyModifiers;
        
        
        
        //Check that if key1 is a modifier itself (such as ctrl), then this press is consumed by the other press
        if(key1ModifierValue != none) return isSubset;
        
        //If both are not modifiers, return true if they both have the same Key
        return Key == other.Key && isSubset;
        
    }
    
    
    
    public override string ToString(){
        string keyString = KeyToString(Key);
        string? modifierString = KeyModifierToString(Modifiers);
        
        // KeyModifierToString never returns null, so this branch is never taken with the present
        // code.
        if(modifierString == null) return string.Empty;
        
        // Mac symbols are written next to each other, as in "⌃P", and other platforms use "Ctrl +
        // P".
        string separator = Platform.OSType == OSType.MacOS ? string.Empty : " + ";
        
        
        if(modifierString != string.Empty){
            return $"{modifierString}{separator}{keyString}";
        }
        
        return $"{keyString}";
    }
    
    
    #region String Conversion

    public static string KeyToString(HotkeyKey key){
        // Keys missing from the table, such as letters or Shift on Windows, fall back to the enum
        // name, so Shift is shown as "Shift".
        List<Dictionary<HotkeyKey, string>> lookups = new(){ Platform.OSType == OSType.MacOS ? KeyToMacSymbolLookup : KeyToWindowsStringLookup};
        

        return KeyToString(key, lookups);
    }
    public static string KeyToString(HotkeyKey key, Dictionary<HotkeyKey, string> lookup){
        // The caller's lookup is checked first and the platform table is the fallback. If neither
        // has the key, the enum name is used.
        List<Dictionary<HotkeyKey, string>> lookups = new(){ lookup, Platform.OSType == OSType.MacOS ? KeyToMacSymbolLookup : KeyToWindowsStringLookup};

        return KeyToString(key, lookups);
    }
    public static string KeyModifierToString(HotkeyModifiers modifiers){
        // With no modifiers the result is an empty string, and ToString then prints only the key.
        if(modifiers == HotkeyModifiers.None) return string.Empty;
        
        List<Dictionary<HotkeyModifiers, string>> lookups = new(){ Platform.OSType == OSType.MacOS ? ModifierToMacSymbolLookup : ModifierToWindowsStringLookup};

        return KeyModifierToString(modifiers, lookups);
    }
    public static string KeyModifierToString(HotkeyModifiers modifiers, Dictionary<HotkeyModifiers, string> lookup){
        if(modifiers == HotkeyModifiers.None) return string.Empty;
        
        List<Dictionary<HotkeyModifiers, string>> lookups = new(){ lookup, Platform.OSType == OSType.MacOS ? ModifierToMacSymbolLookup : ModifierToWindowsStringLookup};

        return KeyModifierToString(modifiers, lookups);
    }
    
    private static string KeyToString(HotkeyKey key, List<Dictionary<HotkeyKey, string>> lookups){
        foreach(var lookup in lookups){
            if(lookup.TryGetValue(key, out var keyString)){
                return keyString;
            }
        }
        
        return key.ToString();
    }
    private static string KeyModifierToString(HotkeyModifiers modifiers, List<Dictionary<HotkeyModifiers, string>> lookups){
        string separator = Platform.OSType == OSType.MacOS ? string.Empty : " + ";
        
        
        string outputString = string.Empty;
        
        IReadOnlyList<HotkeyModifiers> individualModifiers = GetIndividualModifierFlags(modifiers);
        foreach(var individualModifier in individualModifiers){
            string modifierString = SingleFlagKeyModifierToString(individualModifier, lookups);
            outputString += $"{modifierString}{separator}";
        }
        
        // Trim takes the separator as a set of characters, so it strips any trailing ' ' or '+'
        // characters, not the whole " + " string. A modifier name that ends in '+' would lose that
        // character too.
        outputString = outputString.Trim(separator.ToCharArray());
        // On Mac the separator is empty, so nothing is removed by the first trim; this call still
        // removes outer whitespace.
        outputString = outputString.Trim();
        
        return outputString;
    }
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
    public override bool Equals(object? obj){
        if(obj is HotkeyKeyPress p){
            return Equals(p);
        }
        return false;
    }
    public bool Equals(HotkeyKeyPress p){
        return Key == p.Key && Modifiers == p.Modifiers;
    }
    public override int GetHashCode(){
        // This hashes the same two fields that Equals compares, so equal presses always give equal
        // hashes.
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
    /// Used only when the platform is Darwin. Any key not listed here is shown by its enum name.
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
    
    
    
    private static Dictionary<HotkeyModifiers, string> ModifierToMacSymbolLookup {get;} = new(){
        { HotkeyModifiers.Ctrl, "⌃" },
        { HotkeyModifiers.Shift, "⇧" },
        { HotkeyModifiers.Alt, "⌥" },
        { HotkeyModifiers.Windows, "⌘" },
    };
    
    
    
    private static Dictionary<HotkeyKey, string> KeyToWindowsStringLookup {get;} = new(){
        { HotkeyKey.Ctrl, "Ctrl" },
        { HotkeyKey.Alt, "Alt" },
        { HotkeyKey.Windows, "Windows" },
    };
    
    
    
    private static Dictionary<HotkeyModifiers, string> ModifierToWindowsStringLookup {get;} = new(){
        { HotkeyModifiers.Ctrl, "Ctrl" },
        { HotkeyModifiers.Alt, "Alt" },
        { HotkeyModifiers.Windows, "Windows" },
    };
    
    
    
    #endregion
    
    #region Translate Keys
    /// <summary>
    /// Left and right versions of a modifier map to the same hotkey key, so either side triggers
    /// the same shortcut.
    /// </summary>
    public static Dictionary<InputKey, HotkeyKey?> KeyToHotkeyKeyLookup {get;} = new(){
        { InputKey.NONE,                 null},
        { InputKey.VK_LSHIFT,            HotkeyKey.Shift},
        { InputKey.VK_RSHIFT,            HotkeyKey.Shift},
        { InputKey.VK_LCTRL,             HotkeyKey.Ctrl},
        { InputKey.VK_RCTRL,             HotkeyKey.Ctrl},
        { InputKey.VK_LALT,              HotkeyKey.Alt},
        { InputKey.VK_RALT,              HotkeyKey.Alt},
        { InputKey.VK_LMETA,             HotkeyKey.Windows},
        { InputKey.VK_RMETA,             HotkeyKey.Windows},
        { InputKey.VK_MENU,              HotkeyKey.Menu},
        { InputKey.VK_F1,                HotkeyKey.Function1},
        { InputKey.VK_F2,                HotkeyKey.Function2},
        { InputKey.VK_F3,                HotkeyKey.Function3},
        { InputKey.VK_F4,                HotkeyKey.Function4},
        { InputKey.VK_F5,                HotkeyKey.Function5},
        { InputKey.VK_F6,                HotkeyKey.Function6},
        { InputKey.VK_F7,                HotkeyKey.Function7},
        { InputKey.VK_F8,                HotkeyKey.Function8},
        { InputKey.VK_F9,                HotkeyKey.Function9},
        { InputKey.VK_F10,               HotkeyKey.Function10},
        { InputKey.VK_F11,               HotkeyKey.Function11},
        { InputKey.VK_F12,               HotkeyKey.Function12},
        { InputKey.VK_F13,               HotkeyKey.Function13},
        { InputKey.VK_F14,               HotkeyKey.Function14},
        { InputKey.VK_F15,               HotkeyKey.Function15},
        { InputKey.VK_F16,               HotkeyKey.Function16},
        { InputKey.VK_F17,               HotkeyKey.Function17},
        { InputKey.VK_F18,               HotkeyKey.Function18},
        { InputKey.VK_F19,               HotkeyKey.Function19},
        { InputKey.VK_F20,               HotkeyKey.Function20},
        { InputKey.VK_F21,               HotkeyKey.Function21},
        { InputKey.VK_F22,               HotkeyKey.Function22},
        { InputKey.VK_F23,               HotkeyKey.Function23},
        { InputKey.VK_F24,               HotkeyKey.Function24},
        { InputKey.VK_UP,                HotkeyKey.UpArrow},
        { InputKey.VK_DOWN,              HotkeyKey.DownArrow},
        { InputKey.VK_LEFT,              HotkeyKey.LeftArrow},
        { InputKey.VK_RIGHT,             HotkeyKey.RightArrow},
        { InputKey.VK_ENTER,             HotkeyKey.Enter},
        { InputKey.VK_ESCAPE,            HotkeyKey.Escape},
        { InputKey.VK_SPACE,             HotkeyKey.Space},
        { InputKey.VK_TAB,               HotkeyKey.Tab},
        { InputKey.VK_BACKSPACE,         HotkeyKey.Backspace},
        { InputKey.VK_INSERT,            HotkeyKey.Insert},
        { InputKey.VK_DELETE,            HotkeyKey.Delete},
        { InputKey.VK_PAGEUP,            HotkeyKey.PageUp},
        { InputKey.VK_PAGEDOWN,          HotkeyKey.PageDown},
        { InputKey.VK_HOME,              HotkeyKey.Home},
        { InputKey.VK_END,               HotkeyKey.End},
        { InputKey.VK_CAPSLOCK,          HotkeyKey.CapsLock},
        { InputKey.VK_SCROLLLOCK,        HotkeyKey.ScrollLock},
        { InputKey.VK_PRINTSCREEN,       HotkeyKey.PrintScreen},
        { InputKey.VK_PAUSE,             HotkeyKey.Pause},
        { InputKey.VK_NUMLOCK,           HotkeyKey.Numlock},
        { InputKey.VK_APPLICATION,       HotkeyKey.Application},
        { InputKey.VK_CLEAR,             HotkeyKey.Clear},
        { InputKey.VK_SLEEP,             HotkeyKey.Sleep},
        { InputKey.VK_MUTE,              HotkeyKey.Mute},
        { InputKey.VK_STOP,              HotkeyKey.Stop},
        { InputKey.VK_VOLUMEUP,          HotkeyKey.VolumeUp},
        { InputKey.VK_VOLUMEDOWN,        HotkeyKey.VolumeDown},
        { InputKey.VK_KP_0,              HotkeyKey.Numpad0},
        { InputKey.VK_KP_1,              HotkeyKey.Numpad1},
        { InputKey.VK_KP_2,              HotkeyKey.Numpad2},
        { InputKey.VK_KP_3,              HotkeyKey.Numpad3},
        { InputKey.VK_KP_4,              HotkeyKey.Numpad4},
        { InputKey.VK_KP_5,              HotkeyKey.Numpad5},
        { InputKey.VK_KP_6,              HotkeyKey.Numpad6},
        { InputKey.VK_KP_7,              HotkeyKey.Numpad7},
        { InputKey.VK_KP_8,              HotkeyKey.Numpad8},
        { InputKey.VK_KP_9,              HotkeyKey.Numpad9},
        { InputKey.VK_KP_DIVIDE,         HotkeyKey.NumpadDivide},
        { InputKey.VK_KP_MULTIPLY,       HotkeyKey.NumpadMultiply},
        { InputKey.VK_KP_SUBTRACT,       HotkeyKey.NumpadSubtract},
        { InputKey.VK_KP_ADD,            HotkeyKey.NumpadAdd},
        { InputKey.VK_KP_DECIMAL,        HotkeyKey.NumpadDecimal},
        { InputKey.VK_KP_PERIOD,         HotkeyKey.NumpadPeriod},
        { InputKey.VK_KP_ENTER,          HotkeyKey.NumpadEnter},
        { InputKey.VK_EQUAL,             HotkeyKey.Equal},
        { InputKey.VK_A,                 HotkeyKey.A},
        { InputKey.VK_B,                 HotkeyKey.B},
        { InputKey.VK_C,                 HotkeyKey.C},
        { InputKey.VK_D,                 HotkeyKey.D},
        { InputKey.VK_E,                 HotkeyKey.E},
        { InputKey.VK_F,                 HotkeyKey.F},
        { InputKey.VK_G,                 HotkeyKey.G},
        { InputKey.VK_H,                 HotkeyKey.H},
        { InputKey.VK_I,                 HotkeyKey.I},
        { InputKey.VK_J,                 HotkeyKey.J},
        { InputKey.VK_K,                 HotkeyKey.K},
        { InputKey.VK_L,                 HotkeyKey.L},
        { InputKey.VK_M,                 HotkeyKey.M},
        { InputKey.VK_N,                 HotkeyKey.N},
        { InputKey.VK_O,                 HotkeyKey.O},
        { InputKey.VK_P,                 HotkeyKey.P},
        { InputKey.VK_Q,                 HotkeyKey.Q},
        { InputKey.VK_R,                 HotkeyKey.R},
        { InputKey.VK_S,                 HotkeyKey.S},
        { InputKey.VK_T,                 HotkeyKey.T},
        { InputKey.VK_U,                 HotkeyKey.U},
        { InputKey.VK_V,                 HotkeyKey.V},
        { InputKey.VK_W,                 HotkeyKey.W},
        { InputKey.VK_X,                 HotkeyKey.X},
        { InputKey.VK_Y,                 HotkeyKey.Y},
        { InputKey.VK_Z,                 HotkeyKey.Z},
        { InputKey.VK_0,                 HotkeyKey.Number0},
        { InputKey.VK_1,                 HotkeyKey.Number1},
        { InputKey.VK_2,                 HotkeyKey.Number2},
        { InputKey.VK_3,                 HotkeyKey.Number3},
        { InputKey.VK_4,                 HotkeyKey.Number4},
        { InputKey.VK_5,                 HotkeyKey.Number5},
        { InputKey.VK_6,                 HotkeyKey.Number6},
        { InputKey.VK_7,                 HotkeyKey.Number7},
        { InputKey.VK_8,                 HotkeyKey.Number8},
        { InputKey.VK_9,                 HotkeyKey.Number9},
        { InputKey.VK_ASCIITILDE,        HotkeyKey.Tilde},
        { InputKey.VK_MINUS,             HotkeyKey.Minus},
        { InputKey.VK_PLUS,              HotkeyKey.Plus},
        { InputKey.VK_BRACKETLEFT,       HotkeyKey.LSquareBracket},
        { InputKey.VK_BRACKETRIGHT,      HotkeyKey.RSquareBracket},
        { InputKey.VK_SEMICOLON,         HotkeyKey.Semicolon},
        { InputKey.VK_APOSTROPHE,        HotkeyKey.Apostrophe},
        { InputKey.VK_COMMA,             HotkeyKey.Comma},
        { InputKey.VK_PERIOD,            HotkeyKey.Period},
        { InputKey.VK_SLASH,             HotkeyKey.Slash},
        { InputKey.VK_BACKSLASH,         HotkeyKey.Backslash},
        { InputKey.VK_FLOAT,             null},
    };
    
    
    
    /// <summary>
    /// None maps to None, so a press with no modifiers leaves the XOR fold in FromKeyPress
    /// unchanged.
    /// </summary>
    public static Dictionary<KeyModifiers, HotkeyModifiers> ModifierToHotkeyModifierLookup {get;} = new(){
        { KeyModifiers.None,              HotkeyModifiers.None},
        { KeyModifiers.ShiftLeft,         HotkeyModifiers.Shift},
        { KeyModifiers.ShiftRight,        HotkeyModifiers.Shift},
        { KeyModifiers.CtrlLeft,          HotkeyModifiers.Ctrl},
        { KeyModifiers.CtrlRight,         HotkeyModifiers.Ctrl},
        { KeyModifiers.AltLeft,           HotkeyModifiers.Alt},
        { KeyModifiers.AltRight,          HotkeyModifiers.Alt},
        { KeyModifiers.MetaLeft,          HotkeyModifiers.Windows},
        { KeyModifiers.MetaRight,         HotkeyModifiers.Windows},
    };
    
    /// <summary>
    /// Only these four keys are treated as modifiers by IsSubsetOf. Every other key has to match
    /// exactly.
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
