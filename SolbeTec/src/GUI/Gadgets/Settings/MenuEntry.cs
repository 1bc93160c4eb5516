/*
 * Wraps a Hotkey for display in the keyboard settings list and derives its name, localised name,
 * shown key combo, search terms and sort priority from it. The static Compare methods order
 * entries by name, localised name, location, priority or combo. The nested comparer treats entries
 * whose names compare equal as equal.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets.Settings
{
  /// <summary>
  /// Represents an entry in the Keyboard Settings Menu
  /// </summary>
  public class MenuEntry : IComparable<MenuEntry>
  {
    public Hotkey Hotkey { get; init; }

    public string Name => Hotkey.Name;

    internal string LocalisedNameLookup => Hotkey.Localisation;
    /// <summary>
    /// Returns Name when the lookup key is null or empty or the language has no string for it;
    /// otherwise it returns the translated text.
    /// </summary>
    internal string LocalisedName
    {
      get
      {
        if (string.IsNullOrEmpty(LocalisedNameLookup)) 
          return Name;
        else 
        {
          if (!Language.HasString(LocalisedNameLookup))
            return Name;
          else
            return Language.GetString(LocalisedNameLookup);
        }
        
      }
    }

    /// <summary>
    /// While the override is non-null it is shown instead of the hotkey caption; setting it back to
    /// null restores the caption.
    /// </summary>
    public string DisplayCombo => DisplayComboCurrentlyRemappingOverride ?? Hotkey.Caption;
    public string DisplayComboCurrentlyRemappingOverride { get; set; }

    /// <summary>
    /// Yields lazily: name, localised name and location, then two strings for each key press, its
    /// ToString and the GetKeyPressSearchString form.
    /// </summary>
    public IEnumerable<string> SearchTerms 
    { 
      get
      {
        yield return Name;
        yield return LocalisedName;
        yield return Location;
        foreach (var keypress in Hotkey.KeyPresses)
        {
          yield return keypress.ToString();
          yield return GetKeyPressSearchString(keypress);
        }
      }    
    }

    /// <summary>
    /// With no modifiers only the key is returned; otherwise modifiers and key are joined by a
    /// space, as in "M K".
    /// </summary>
    private static string GetKeyPressSearchString(HotkeyKeyPress keyPress)
    {
      return keyPress.Modifiers == 0 ?
            keyPress.Key.ToString() :
            $"{keyPress.Modifiers} {keyPress.Key}";    
    }
    public string Location { get; set; }
    public int Priority { get; private set; }
    //Get the order for the rows
    private static Dictionary<string, int> displayMapOrder = new Dictionary<string, int>() {

      {"Copy",        1},
      {"Paste",       2},
      {"Cut",         3},
      {"Undo",        4},
      {"Redo",        5},
      {"Save",        6},
      {"Save As",     7},
      {"Cancel",      8},
      {"Delete",      9},
      {"Duplicate",   10},
      {"Zoom In",     11},
      {"Zoom Out",    12},
      {"Go To",       13},
      {"Run",         14},
      {"Debug",       15},
    };

    /// <summary>
    ///  Checks if this hotkey has no key binding
    /// </summary>
    public bool IsUnbound => !Hotkey.IsBound;
    
    /// <summary>
    ///  Checks if this hotkey has been remapped
    /// </summary>
    public bool IsRedefined => Hotkey.IsRemapped;
    
    /// <summary>
    ///  Sets an input as "hightlight worthy" so that it can be highlighted in the Keyboard
    /// </summary> 
    public bool IsHighlighted 
    {
      get => m_isHightlighted;
      set { m_isHightlighted = value;}
    }
    
    /// <summary>
    /// Two entries are equal when string.Compare on their names gives 0; the hash comes from Name.
    /// </summary>
    public class DisplayMapEqualityComparer : IEqualityComparer<MenuEntry>
    {
      public bool Equals(MenuEntry? x, MenuEntry? y)
      {
        return x.CompareTo(y) == 0;
      }

      public int GetHashCode(MenuEntry obj)
      {
        return obj.Name.GetHashCode();
      }
    }

    public int CompareTo(MenuEntry other)
    {
      return string.Compare(Name, other.Name);
    }

    public static int CompareName(MenuEntry a, MenuEntry b)
    {
			return string.Compare(a.Name, b.Name);
    }

    public static int CompareLocalisedName(MenuEntry a, MenuEntry b)
    {
			return string.Compare(a.LocalisedName, b.LocalisedName);
    }

    public static int CompareModule(MenuEntry a, MenuEntry b)
    {
      return string.Compare(a.Location, b.Location);;
    }

    /// <summary>
    /// Lower Priority comes first and ties fall back to name order. "Copy" (1) precedes "Paste"
    /// (2), and two unlisted commands, both 9999, are ordered by name.
    /// </summary>
    public static int ComparePriority(MenuEntry a, MenuEntry b) 
    {
        if (a.Priority < b.Priority) return -1;
        else if (a.Priority > b.Priority) return 1;
        else return CompareName(a,b);
    }

    public static int CompareCombo(MenuEntry a, MenuEntry b)
    {
      return string.Compare(a.DisplayCombo, b.DisplayCombo);
    }

    /// <summary>
    /// Priority is fixed here from the hotkey's Name and no shown code changes it later.
    /// </summary>
    public MenuEntry(Hotkey hotkey)
    {
      Hotkey = hotkey;
      if (!displayMapOrder.TryGetValue(Name, out var priority))
      {
        priority = 9999;
      }
      Priority = priority;
    }

    private bool m_isHightlighted;
  }
}
