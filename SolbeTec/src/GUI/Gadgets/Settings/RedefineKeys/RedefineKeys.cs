/*
 * Lists every listed hotkey in a settings page, grouped into one collapsible location per hotkey
 * collection, and lets the user filter, sort, remap, import and export those bindings. Initialise
 * builds the layout, wires the child gadgets and adds one location per collection; sorting and
 * expanding the locations wait for the next OnProcess tick. State is shared by the double-click,
 * key, focus and clear-button handlers, and exists only while a remap is in progress. On key up,
 * the typed combo is checked against other hotkeys: soft conflicts ask the user first, hard
 * conflicts open a ConflictWindow, and otherwise the remap is saved through
 * KeyboardShortcutManager. Import and export copy the remaps JSON file between the user's remaps
 * path and a chosen file.
 */
using Core.CoreOS.FileAPI;
using Core.CoreOS.Input;
using global::Graphics;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys;

[SettingsGadget(ePrefType.redefine_keys)]
public class RedefineKeys : StackPanel, ISettingsGadget
{
  /// <summary>
  /// Applied to the command and key header cells in SetupHeaders, which runs once during
  /// Initialise, so a later change is not pushed to the headers.
  /// </summary>
  [CSS("column_header_colour")]
  public Colour HeaderColour { get; set; } = new Colour(0xFF242424u);

  #region Hotkey Localisations
  /// <summary>
  /// ShowInitialEntries walks this list in reverse and inserts each hotkey at index 0 of the Global
  /// location, so the entries end up at the top in this exact order. Any name that is not found
  /// gives a null element, which ShowInitialEntries skips. GoToHotkey is a const, so it can be used
  /// here even though it is declared below.
  /// </summary>
  internal static IReadOnlyList<Hotkey> InitialGlobalHotkeyOrder
  {
    get;
  } = new List<Hotkey> {
    KeyboardShortcutManager.GetHotkeyByName("Copy")!,
    KeyboardShortcutManager.GetHotkeyByName("Paste")!,
    KeyboardShortcutManager.GetHotkeyByName("Cut")!,
    KeyboardShortcutManager.GetHotkeyByName("Undo")!,
    KeyboardShortcutManager.GetHotkeyByName("Redo")!,
    KeyboardShortcutManager.GetHotkeyByName("Save")!,
    KeyboardShortcutManager.GetHotkeyByName("Save As")!,
    KeyboardShortcutManager.GetHotkeyByName("Cancel")!,
    KeyboardShortcutManager.GetHotkeyByName("Delete")!,
    KeyboardShortcutManager.GetHotkeyByName("Zoom In")!,
    KeyboardShortcutManager.GetHotkeyByName("Zoom Out")!,
    KeyboardShortcutManager.GetHotkeyByName(GoToHotkey)!,
  };
  #endregion

  #region Member Variables
  private const string GoToHotkey = "Open GoTo Menu";
  /// <summary>
  /// Passed to SetHeaderLabelArrow as the header label's localisation argument: the up arrow marks
  /// a reversed sort, the down arrow a normal sort, and NoArrow a column that is not being sorted.
  /// </summary>
  private const string UpArrow = " ▴";
  private const string DownArrow = " ▾";
  private const string NoArrow = "";

  /// <summary>
  /// Returning by ref lets callers subscribe on the stored field itself. A by-value getter would
  /// give out a copy of the struct, and subscriptions made on a copy would be lost.
  /// </summary>
  public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
  public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

  private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new();
  private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new();

  /// <summary>
  /// Holds every location added so far, whether shown or hidden. A location counts as shown only
  /// while it is a child of EntriesPanel.
  /// </summary>
  private List<LocationEntry> LocationEntries { get; set; } = new();

  private TextBox SearchBox { get; set; } = null!;
  private StackPanel EntriesPanel { get; set; } = null!;
  private Button ClearButton { get; set; } = null!;
  private Button ImportButton { get; set; } = null!;
  private Button ExportButton { get; set; } = null!;
  private ToggleButton KeyRecordButton { get; set; } = null!;
  private FilterSettings FilterSettings { get; set; } = null!;

  /// <summary>
  /// Evaluated again on each use. It follows the order of LocationEntries, not the order on screen.
  /// </summary>
  private IEnumerable<LocationEntry> DisplayedLocationEntries =>
    LocationEntries.Where(entry => EntriesPanel.StackedGadgets.Contains(entry));

  /// <summary>
  /// Sorts the shown locations by their localised caption, or by the raw location name when there
  /// is no caption, then moves "Global" to the front. For example, Audio, Global and a Room Editor
  /// captioned "Rooms" sort to Audio, Global, Rooms, then become Global, Audio, Rooms.
  /// </summary>
  private IReadOnlyList<LocationEntry> SortedDisplayedLocationEntries
  {
    get
    {
      string SortTerm(LocationEntry entry)
      {
        return string.IsNullOrEmpty(entry.LocalisationCaption) ? entry.Location : Language.GetString(entry.LocalisationCaption);
      }

      List<LocationEntry> entries = DisplayedLocationEntries.OrderBy(SortTerm).ToList();
      LocationEntry? globalEntry = entries.FirstOrDefault(entry => entry.Location == "Global");
      if (globalEntry != null)
      {
        entries.Remove(globalEntry);
        entries.Insert(0, globalEntry);
      }
      return entries;
    }
  }

  /// <summary>
  /// Builds up while the record button is pressed. FilterEntries matches entries against it in
  /// place of the search text.
  /// </summary>
  private HotkeyCombo RecordKeyCombo { get; set; } = HotkeyCombo.Empty;
  /// <summary>
  /// Non-null only between a double-click on a combo cell and the key up that commits the remap, an
  /// Escape, a focus change or a clear.
  /// </summary>
  private RemapState? State { get; set; }
  /// <summary>
  /// A separate layout copy with its own clear button. It is appended to EntriesPanel while the
  /// multi-conflict view is showing.
  /// </summary>
  private StackPanel ClearFilterOverrideDisplay { get; set; } = null!;
  #endregion

  #region Implement ISettingsGadget
  /// <summary>
  /// Remaps are saved through KeyboardShortcutManager, not through the preference value, so this
  /// returns a constant.
  /// </summary>
  public object GetSettings() => false;

  public void UpdateValue(Preference _pref)
  {

  }

  /// <summary>
  /// The order matters. The parent layout must be added before PopulateGadgets, because FindGadget
  /// searches this gadget's descendants. Entries must exist before FilterSettings is built from
  /// LocationEntries. Any failure is logged, and the method returns early with only part of the
  /// setup done.
  /// </summary>
  public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
  {
    StyleManager.Set(this, "redefine_keys_style");

    List<IGadget>? layout = LayoutManager.CreateLayout("settings_layout_redefine_keys_2");

    if (layout == null || layout.Count == 0)
    {
      LayoutError("Could not create layout from layout string");
      return;
    }

    if (layout[0] is not StackPanel parent)
    {
      LayoutError("Parent gadget was not expected type");
      return;
    }

    AddChildGadget(parent);

    if (!PopulateGadgets())
    {
      LayoutError("Could not find required gadgets");
      return;
    }

    OnRender.DoEveryTime(RenderContent);

    // Add hotkeys
    foreach (HotkeyCollection collection in KeyboardShortcutManager.HotkeyCollections)
    {
      AddEntriesFromHotkeyCollection(collection);
    }

    // No collection had a listed hotkey, so the menu stays empty and LayoutCreated is never
    // called.
    if (LocationEntries.Count == 0)
    {
      LayoutError("Could not create hotkeys menu");
      return;
    }

    LayoutCreated();

    FilterSettings = new FilterSettings(LocationEntries);
    FilterSettings.OnSettingsUpdated.DoEveryTime(() => FilterEntries(SearchBox.Text));

    // Restoring the defaults destroys this gadget, and OnDestroy then removes the handlers on the
    // language and collection events.
    KeyboardShortcutManager.OnRestoreToDefault.DoEveryTime(Destroy);
    WindowManager.OnFocusChange.DoEveryTime((_, _) => OnFocusChange());
    // SortLocations runs before OpenInitialEntries, because the latter expands locations in sorted
    // display order until its entry limit is reached.
    WindowManager.OnProcess.DoOnce(_ =>
    {
      SortLocations();
      OpenInitialEntries();
      ShowInitialEntries();
    });

    Language.OnLanguageChanged.DoEveryTime(OnLanguageChanged);
    KeyboardShortcutManager.OnHotkeyCollectionAdded.DoEveryTime(OnHotkeyCollectionAdded);
    KeyboardShortcutManager.OnHotkeyCollectionRemoved.DoEveryTime(OnHotkeyCollectionRemoved);
    OnDestroyed.DoOnce(_ => OnDestroy());
  }

  /// <summary>
  /// Entries are matched on MenuEntry.Name. When nothing matches, the method returns, but the
  /// filter has already been reset.
  /// </summary>
  public void GoToHotkeyEntry(string localisedName)
  {
    // reset the filter in case GoTo is called when it has some values
    FilterEntries(string.Empty);

    // The localised name may not be the same as the hotkeys name, so actually look for the entry
    MenuEntry? entry = LocationEntries
      .SelectMany(location => location.Entries)
      .FirstOrDefault(a => a.Name == localisedName);

    if (entry == null)
    {
      return;
    }

    // go to the entry after the filtering has taken place
    WindowManager.OnPostLayout.DoOnce(() => ScrollToEntry(entry));
  }

  /// <summary>
  /// Returns false as soon as any required gadget is missing, and Initialise logs that as a layout
  /// error. The lookups are recursive, so each gadget can sit anywhere under the parent layout.
  /// </summary>
  private bool PopulateGadgets()
  {
    SearchBox = this.FindGadget<TextBox>("search_box", true)!;
    EntriesPanel = this.FindGadget<StackPanel>("entries_panel", true)!;
    ClearButton = this.FindGadget<Button>("clear_button", true)!;
    ImportButton = this.FindGadget<Button>("import_button", true)!;
    ExportButton = this.FindGadget<Button>("export_button", true)!;
    KeyRecordButton = this.FindGadget<ToggleButton>("record_keys_btn", true)!;

    if (SearchBox == null || EntriesPanel == null || ClearButton == null || KeyRecordButton == null || ImportButton == null || ExportButton == null)
    {
      return false;
    }

    Label? commandHeader = this.FindGadget<Label>("command_header_label", true);
    Label? keyHeader = this.FindGadget<Label>("key_header_label", true);
    if (commandHeader == null || keyHeader == null)
    {
      return false;
    }

    // Both headers start with an empty arrow argument until a header cell is clicked.
    SetHeaderLabelArrow(commandHeader, NoArrow);
    SetHeaderLabelArrow(keyHeader, NoArrow);

    if (!SetupFilterButton())
    {
      return false;
    }

    if (!SetupHeaders())
    {
      return false;
    }

    SearchBox.ContentColour = Colour.NOALPHA_Black;
    // The delayed text event passes the new text straight to FilterEntries.
    SearchBox.OnDelayedTextChanged.DoEveryTime(FilterEntries);

    IconTTF activeIcon = new IconTTF("general_icon_font", "icon_gen_record_keys_active");
    IconTTF inactiveIcon = new IconTTF("general_icon_font", "icon_gen_record_keys");
    KeyRecordButton.OnKeyDown.DoEveryTime(OnRecordKeyDown);
    KeyRecordButton.OnKeyUp.DoEveryTime(OnRecordKeyUp);
    KeyRecordButton.OnButtonStateChange.DoEveryTime(isKeyRecordButtonActive);
    // Sets the starting icon and placeholder before the first button state change.
    isKeyRecordButtonActive(false);

    // Acts only while a remap is in progress. OnFocusChange keeps State alive while the mouse is
    // over this button, so that the click can still reach it.
    ClearButton.OnButtonClick.DoEveryTime(() =>
    {
      // clear the remapping preferences and revert the current state of the key menu
      if (State == null)
      {
        return;
      }

      // Applies the empty combo to the hotkey being remapped and writes the remaps file before the
      // displays are refreshed.
      KeyboardShortcutManager.RemapHotkey(State.EntryBeingRemapped.Hotkey, HotkeyCombo.Empty);
      KeyboardShortcutManager.SaveRemappedHotkeysToFile();

      // Hotkeys can be conditional, where they don't apply or even function in certain scenarios,
      // so resetting the combo doesn't work reliably. As a result, every entry for this hotkey
      // is reset.
      foreach (MenuEntry entry in LocationEntries
        .SelectMany(location => location.Entries)
        .Where(entry => entry.Hotkey == State.EntryBeingRemapped.Hotkey))
      {
        entry.ResetCombo();
      }

      State = null;
      // Remapping changes the number of remaps, which decides whether export is allowed.
      SetExportButtonState();
    });

    SetExportButtonState();

    ExportButton.OnButtonClick.DoEveryTime(OpenRemapsSaveDialog);
    ImportButton.OnButtonClick.DoEveryTime(OpenRemapsLoadDialog);

    // get another copy of the conflict override display so we can show it multiple times at the same
    // time
    List<IGadget>? override_display_layout = LayoutManager.CreateLayout("settings_layout_redefine_keys_conflict_override_display");
    if (override_display_layout == null || override_display_layout.Count == 0)
    {
      return false;
    }

    // The cast with as gives null when the root gadget is not a StackPanel, and that is then
    // treated as a failure.
    ClearFilterOverrideDisplay = override_display_layout[0] as StackPanel;
    if (ClearFilterOverrideDisplay == null)
    {
      return false;
    }

    return true;

    // Swaps the record icon and the search placeholder's localisation key so that they match the
    // button state.
    void isKeyRecordButtonActive(bool active)
    {
      if (active)
      {
        KeyRecordButton.FontIcon = activeIcon;
        SearchBox.DefaultLocalisation = "RedefineKeys_Default_Key_Search";
      }
      else
      {
        KeyRecordButton.FontIcon = inactiveIcon;
        SearchBox.DefaultLocalisation = "RedefineKeys_Default_Search";
      }
    }
  }

  /// <summary>
  /// Collections from the "Text Editor 2" source are skipped unless that editor is enabled. Only
  /// hotkeys marked IsListed get rows. A collection with no listed hotkeys gets no location at all.
  /// </summary>
  private void AddEntriesFromHotkeyCollection(HotkeyCollection collection)
  {
    if (!IDE.IsCodeEditor2Enabled && collection.Source == "Text Editor 2")
    {
      return;
    }

    List<Hotkey> hotkeys = collection.Hotkeys.Where(hotkey => hotkey.IsListed).ToList();
    if (hotkeys.Count == 0)
    {
      return;
    }

    // The location is keyed by collection.Source. RemoveHotkeyCollectionFromMenu and the conflict
    // lookup in KeyUp both match on that key.
    LocationEntry entry = new LocationEntry(collection.Source)
    {
      LocalisationCaption = collection.LocalisedName,
    };

    AddLocationEntry(entry);

    foreach (Hotkey hotkey in hotkeys)
    {
      MenuEntry menuEntry = entry.AddHotkey(hotkey);

      // Every row gets both hooks: the double-click starts a remap, and the key handlers fill in
      // and commit it.
      HookMenuEntryBeginRemapEvent(entry, menuEntry);
      HookMenuEntryRemapEvent(entry, menuEntry);
    }

    // Sorting and colouring wait for the next processing tick rather than running right after the
    // rows are added.
    WindowManager.OnProcess.DoOnce(_ =>
    {
      entry.SortEntries();
      entry.RefreshEntryColours();
    });
  }

  /// <summary>
  /// Exact, case-sensitive matches. The result is used only to turn off chords for these two
  /// locations when the second code editor is disabled.
  /// </summary>
  private static bool IsGlobalLocation(string locationName)
  {
    return string.Equals(locationName, "Global") ||
      string.Equals(locationName, "Text Editor");
  }

  /// <summary>
  /// Removes the first location whose key matches the collection's source from the list, the panel
  /// and the gadget tree. It does nothing when no location matches.
  /// </summary>
  private void RemoveHotkeyCollectionFromMenu(HotkeyCollection collection)
  {
    LocationEntry? entry = LocationEntries.FirstOrDefault(entry => entry.Location == collection.Source);
    if (entry == null)
    {
      return;
    }

    LocationEntries.Remove(entry);
    entry.RemoveFromParent();
    entry.Destroy();
  }

  /// <summary>
  /// The menu is held in a variable captured by the closure. Pressing the button creates the menu
  /// once, and releasing it destroys the menu.
  /// </summary>
  private bool SetupFilterButton()
  {
    ToggleButton? filterButton = this.FindGadget<ToggleButton>("filter_btn", true);
    if (filterButton == null)
    {
      return false;
    }

    FilterMenu? menu = null;
    filterButton.OnButtonStateChange.DoEveryTime(_down =>
    {
      if (!_down)
      {
        menu?.Destroy();
        menu = null;
        return;
      }

      if (menu != null)
      {
        return;
      }

      // The menu is placed 200 pixels left of the button's right edge, at its bottom edge, after
      // DPI scaling. For example, right 500, bottom 40 and mod 1.5 give (550, 60).
      float mod = ScreenToDPIPixelConversion;
      menu = new FilterMenu(
        this,
        FilterSettings,
        new point((filterButton.AbsoluteContentRect.right * mod) - 200f, filterButton.AbsoluteContentRect.bottom * mod));

      // When the menu is destroyed some other way, the toggle is released and the reference
      // dropped, so the next press creates a fresh menu.
      menu.OnDestroyed.DoOnce(_ =>
      {
        filterButton.Pressed = false;
        menu = null;
      });
    });

    return true;
  }

  /// <summary>
  /// Clicking a header cell re-sorts every location by that column; see SortUpdated.
  /// </summary>
  private bool SetupHeaders()
  {
    GUIBase? commandCell = FindGadget("command_header_cell", true);
    GUIBase? keyCell = FindGadget("key_header_cell", true);
    if (commandCell == null || keyCell == null)
    {
      return false;
    }

    commandCell.ContentColour = HeaderColour;
    keyCell.ContentColour = HeaderColour;

    commandCell.HandleMouseEvents = true;
    commandCell.OnMouseDown.DoEveryTime((_, _, _) => SortUpdated(LocationEntry.eSortType.Name));

    keyCell.HandleMouseEvents = true;
    keyCell.OnMouseDown.DoEveryTime((_, _, _) => SortUpdated(LocationEntry.eSortType.Key));

    return true;
  }

  /// <summary>
  /// A new location is shown at once and appended at the end of the panel, so callers re-sort
  /// afterwards when the order matters.
  /// </summary>
  private void AddLocationEntry(LocationEntry locationEntry)
  {
    if (EntriesPanel == null)
    {
      return;
    }

    LocationEntries.Add(locationEntry);
    EntriesPanel.AddChildGadget(locationEntry);
  }

  /// <summary>
  /// Returns true only when the location was known and shown, and has now been taken off the panel.
  /// </summary>
  private bool HideLocationEntry(LocationEntry locationEntry)
  {
    if (!LocationEntries.Contains(locationEntry))
    {
      return false;
    }

    if (!DisplayedLocationEntries.Contains(locationEntry))
    {
      return false;
    }

    locationEntry.RemoveFromParent();
    return true;
  }

  /// <summary>
  /// Returns true only when a known, hidden location was appended to the panel. FilterEntries uses
  /// this result to decide whether the locations need re-sorting.
  /// </summary>
  private bool ShowLocationEntry(LocationEntry locationEntry)
  {
    if (!LocationEntries.Contains(locationEntry))
    {
      return false;
    }

    if (DisplayedLocationEntries.Contains(locationEntry))
    {
      return false;
    }

    EntriesPanel.AddChildGadget(locationEntry);
    return true;
  }

  /// <summary>
  /// Makes sure the location and the entry are shown, in sorted order and expanded, then scrolls so
  /// that the entry is centred in the view where possible.
  /// </summary>
  private void ScrollToEntry(MenuEntry entry)
  {
    LocationEntry? location = LocationEntries.FirstOrDefault(loc => loc.Entries.Contains(entry));
    if (location == null)
    {
      return;
    }

    ShowLocationEntry(location);
    location.ShowEntry(entry);
    location.SortEntries();
    SortLocations();

    if (location.IsCollapsed)
    {
      location.ToggleCollapseCategory(false);
    }

    GUIBase? parent = EntriesPanel.parent;
    if (parent is not ScrollPanel scrollPanel)
    {
      return;
    }

    // Rects reflect the show, sort and expand steps above only after layout, so the measuring
    // waits for it.
    WindowManager.OnPostLayout.DoOnce(() =>
    {
      // The scrollpanel doesn't scroll past the content, so clamp it to prevent that
      float viewHeight = scrollPanel.RelativeClipRect.h;
      // Example: an entry centred 30 pixels into a location at y 400 gives 430. With a 300 pixel
      // view, the target is 430 - 150 = 280. With 1000 pixels of content, the maximum is 700, so
      // the scroll is 280. With 350 pixels of content, it is clamped to 50.
      float locationY = entry.RelativeContentRect.CentreV + location.RelativeContentRect.y;
      float maxScroll = Math.Max(0, EntriesPanel.RelativeContentRect.h - viewHeight);
      float scrollY = Math.Clamp(locationY - (viewHeight / 2f), 0, maxScroll);

      scrollPanel.Scroll(eGUIDirection.Vertical, scrollY);
    });
  }

  /// <summary>
  /// Only the first key down is used, not repeats. Each press extends RecordKeyCombo, and its
  /// string form is shown in the search box. While recording, FilterEntries matches on the combo,
  /// not on that text.
  /// </summary>
  private bool OnRecordKeyDown(Key _key, Scancode _scancode, KeyModifiers _modifiers, bool _repeat)
  {
    if (!KeyRecordButton.Pressed)
    {
      return false;
    }

    if (_repeat)
    {
      // no point in doing this for repeats - only on the initial key down event
      return false;
    }

    KeyModifiers modifiers = HotkeyCombo.NormalizeModifiers(_modifiers);
    RecordKeyCombo = RecordKeyCombo.Append(_key, modifiers);
    SearchBox.Text = RecordKeyCombo.ToString();
    return true;
  }

  /// <summary>
  /// If the released key ends the combo, the next press starts a new one. The search box keeps the
  /// last combo that was shown.
  /// </summary>
  private void OnRecordKeyUp(Key _key, Scancode _scancode)
  {
    if (!KeyRecordButton.Pressed)
    {
      return;
    }

    if (RecordKeyCombo.ContinueChord(_key, KeyboardManager.GetScancodeModifiers()))
    {
      return;
    }

    RecordKeyCombo = HotkeyCombo.Empty;
  }

  /// <summary>
  /// menuEntry[1, 0] is taken as the cell showing the combo. The handler is removed when that cell
  /// is destroyed.
  /// </summary>
  private void HookMenuEntryBeginRemapEvent(LocationEntry location, MenuEntry menuEntry)
  {
    GUIBase comboCell = menuEntry[1, 0]!;

    comboCell.OnMouseLeftDoubleClick.DoEveryTime(MouseLeftDoubleClick);
    comboCell.OnDestroyed.DoOnce(_ => comboCell.OnMouseLeftDoubleClick.Remove(MouseLeftDoubleClick));

    return;
    // Starting a remap restores the display of any entry already being remapped. Chords are
    // allowed unless the second code editor is off and the location is Global or Text Editor.
    void MouseLeftDoubleClick(float _mouseX, float _mouseY, eMouseButtons _buttons)
    {
      // If another entry is currently being remapped, reset it.
      State?.EntryBeingRemapped.ResetCombo();

      // Chords are not yet supported in the code editor, so disable them.
      // If this feature is implemented, remove this logic.
      bool isNewTextEditorEnabled = IDE.IsCodeEditor2Enabled;
      State = new RemapState(menuEntry)
      {
        AllowChords = isNewTextEditorEnabled || !IsGlobalLocation(location.Location),
      };
      menuEntry.Combo = ComboDisplay.BeginRemapDisplay;
    }
  }

  private void HookMenuEntryRemapEvent(LocationEntry location, MenuEntry menuEntry)
  {
    GUIBase comboCell = menuEntry[1, 0]!;

    comboCell.OnKeyDown.DoEveryTime(KeyDown);
    comboCell.OnKeyUp.DoEveryTime(KeyUp);
    comboCell.OnDestroyed.DoOnce(_ =>
    {
      comboCell.OnKeyDown.Remove(KeyDown);
      comboCell.OnKeyUp.Remove(KeyUp);
    });

    return;
    // Escape is handled on every combo cell. It cancels any remap in progress, but only this
    // cell's display is restored when it was the entry being remapped.
    bool KeyDown(Key _key, Scancode _scancode, KeyModifiers _modifiers, bool _repeat)
    {
      if (_scancode == Scancode.Escape)
      {
        if (State?.EntryBeingRemapped == menuEntry)
        {
          menuEntry.ResetCombo();
        }

        State = null;
        return true;
      }

      // Other keys count only on the cell whose entry is being remapped.
      if (State?.EntryBeingRemapped != menuEntry)
      {
        return false;
      }

      if (_repeat)
      {
        // no point in doing this for repeats - only on the initial key down event
        return false;
      }

      // Depending on AllowChords, this either extends the combo or replaces it with a single key.
      State.AppendCombo(_key, _modifiers);

      // Show the combo being entered on every entry of the hotkey being remapped
      foreach (MenuEntry entry in LocationEntries
        .SelectMany(location => location.Entries)
        .Where(entry => entry.Hotkey == State.EntryBeingRemapped.Hotkey))
      {
        ComboDisplay display = ComboDisplay.FromHotkeyCombo(State.CurrentCombo);
        entry.Combo = display;
      }

      return true;
    }

    // Commits on the key up that ends the combo. A key up that continues a chord keeps the remap
    // open.
    void KeyUp(Key _key, Scancode _scancode)
    {
      if (State?.EntryBeingRemapped != menuEntry)
      {
        return;
      }

      if (State.CurrentCombo.ContinueChord(_key, KeyboardManager.GetScancodeModifiers()))
      {
        return;
      }

      Hotkey hotkey = State.EntryBeingRemapped.Hotkey;
      List<Hotkey> potentialLocalIssues = new();
      List<Hotkey> remappedHotkeys = new();

      // Found by the same Source key the location was built from. It is null when the collection
      // is no longer registered.
      HotkeyCollection? currentCollection = KeyboardShortcutManager.HotkeyCollections
        .FirstOrDefault(col => col.Source == location.Location);

      // A hotkey without global conflict can only clash with global hotkeys or those in its own location.
      if (hotkey.ConflictLevel == ConflictLevel.Local)
      {
        foreach (Hotkey other in KeyboardShortcutManager.Hotkeys)
        {
          if (other == hotkey)
          {
            continue;
          }

          if (other.ConflictLevel == ConflictLevel.Global)
          {
            potentialLocalIssues.Add(other);
          }
          else if (currentCollection != null && currentCollection.Hotkeys.Contains(other))
          {
            potentialLocalIssues.Add(other);
          }
        }
      }
      // Due to the conditional nature of hotkeys (eg. Open GoTo can occur even when Text Editor / Room Editor
      // isn't (eg. when in the scripts list)), performing a search only in the current location is insufficient
      // to detect existing conflicts. As a result, conflict checking must occur from a global scope when remapping
      // a global hotkey to prevent conflicts like that.
      else if (hotkey.ConflictLevel == ConflictLevel.Global)
      {
        foreach (Hotkey other in KeyboardShortcutManager.Hotkeys)
        {
          if (other == hotkey)
          {
            continue;
          }

          if (other.ConflictLevel == ConflictLevel.Local)
          {
            remappedHotkeys.Add(other);
          }
          else if (other.ConflictLevel == ConflictLevel.Global)
          {
            potentialLocalIssues.Add(other);
          }
        }
      }

      // Soft conflicts occur when a global hotkey is remapped to a combo already used by a hotkey
      // without global conflict. In this case, no reason for a hard block applies, so the user is
      // asked whether to go ahead with the remap.
      HotkeyCombo combo = State.CurrentCombo;
      IReadOnlyList<Hotkey> softConflicts = ConflictHandler.DetermineConflicts(hotkey, remappedHotkeys, State.CurrentCombo);
      IReadOnlyList<Hotkey> hardConflicts = ConflictHandler.DetermineConflicts(hotkey, potentialLocalIssues, State.CurrentCombo);
      // Soft conflicts are asked about first. Any hard conflicts are only dealt with after the
      // user says yes.
      if (softConflicts.Count > 0)
      {
        // Conflicting names are localised and duplicates removed before they are joined into the
        // message.
        HashSet<string> softConflictStrings = softConflicts.Select(RedefineKeys.GetLocalisedHotkeyName).ToHashSet();
        // While the dialog is open, the row shows the hotkey's first existing chord, or an empty
        // default when it has none.
        menuEntry.Combo = ComboDisplay.FromHotkeyCombo(hotkey.Chords.FirstOrDefault());

        MessageDialog.ShowYesNoDialog(
          "RedefineKeys_SoftConflictWarning",
          () =>
          {
            // Set the data in the manager and saved file (which sets the games, hence the soft conflict override)
            if (hardConflicts.Count > 0)
            {
              HandleSoftConflictOverride(menuEntry, hotkey, combo, hardConflicts);
            }
            else
            {
              KeyboardShortcutManager.RemapHotkey(hotkey, combo);
              KeyboardShortcutManager.SaveRemappedHotkeysToFile();
              menuEntry.Combo = ComboDisplay.FromHotkeyCombo(combo);
              SetExportButtonState();
            }
          },
          () =>
          {
            menuEntry.Combo = ComboDisplay.FromHotkeyCombo(hotkey.Chords.FirstOrDefault());
          },
          "",
          null,
          $"{string.Join(", ", softConflictStrings)}",
          $"{combo}",
          $"{hotkey.Name}");
      }
      // Hard conflicts occur on collisions with Global-scope hotkeys, which are always in use.
      // The user is given the option to remap and clear the currently bound hotkey.
      else if (hardConflicts.Count > 0)
      {
        // The typed combo goes to the ConflictWindow flow, which lists the conflicting hotkeys.
        HandleSoftConflictOverride(menuEntry, hotkey, State.CurrentCombo, hardConflicts);
      }
      // no conflicts - just update the remap data
      else
      {
        // With no conflicts, the remap is applied, written to the remaps file and shown on this
        // row.
        KeyboardShortcutManager.RemapHotkey(menuEntry.Hotkey, State.CurrentCombo);
        KeyboardShortcutManager.SaveRemappedHotkeysToFile();
        menuEntry.Combo = ComboDisplay.FromHotkeyCombo(State.CurrentCombo);
        SetExportButtonState();
      }

      // State is cleared in every branch, so any dialog or window callback must work from captured
      // values.
      State = null;
    }
  }

  /// <summary>
  /// A focus change cancels a remap unless the mouse is over the entry being remapped or over the
  /// clear button. It also releases the record button when the mouse is elsewhere.
  /// </summary>
  private void OnFocusChange()
  {
    bool MouseIsOver(GUIBase gadget)
    {
      return WindowManager.MouseIsOverGadget(gadget, WindowManager.MouseX, WindowManager.MouseY);
    }

    if (State != null && !MouseIsOver(State.EntryBeingRemapped) && !ClearButton.IsMouseOver)
    {
      State.EntryBeingRemapped.ResetCombo();
      State = null;
    }

    if (KeyRecordButton.Pressed && !MouseIsOver(KeyRecordButton))
    {
      KeyRecordButton.ClickButton(false);
    }
  }

  /// <summary>
  /// ShowLocationEntry always appends, so every shown location is hidden and then shown again in
  /// sorted order to rebuild the panel order. Hidden locations stay hidden.
  /// </summary>
  private void SortLocations()
  {
    List<LocationEntry> sortedLocations = SortedDisplayedLocationEntries.ToList();

    // Perform a hide on all currently displayed location entries, then add them into EntriesPanel
    // in sort order. Necessary because elements can displaced by name changes or newly-added
    // locations coming in.
    foreach (LocationEntry entry in SortedDisplayedLocationEntries.ToList())
    {
      HideLocationEntry(entry);
    }

    foreach (LocationEntry entry in sortedLocations)
    {
      ShowLocationEntry(entry);
    }
  }

  /// <summary>
  /// Expands locations in sorted order until the total of shown entries passes 50. The location
  /// that crosses the limit is expanded too. For example, counts of 30, 15 and 20 expand all three,
  /// since 65 &gt; 50 is only reached at the third. Later locations keep their current state.
  /// </summary>
  private void OpenInitialEntries()
  {
    int entryCount = 0;
    const int maxEntries = 50;
    foreach (LocationEntry entry in SortedDisplayedLocationEntries)
    {
      entry.IsCollapsed = false;
      entryCount += entry.DisplayedEntries.Count();

      if (entryCount > maxEntries)
      {
        return;
      }
    }
  }

  /// <summary>
  /// This lookup ignores case, while SortedDisplayedLocationEntries matches "Global" exactly.
  /// </summary>
  private void ShowInitialEntries()
  {
    // show global hotkeys at top
    LocationEntry? globalsEntry = LocationEntries.FirstOrDefault(entry => entry.Location.ToLowerInvariant() == "global");
    if (globalsEntry == null)
    {
      return;
    }

    // apply order of shown entries
    foreach (Hotkey? hotkey in InitialGlobalHotkeyOrder.Reverse())
    {
      if (hotkey == null)
      {
        continue;
      }

      MenuEntry? entry = globalsEntry.Entries.FirstOrDefault(entry => entry.Hotkey == hotkey);
      if (entry == null)
      {
        continue;
      }

      globalsEntry.HideEntry(entry);
      globalsEntry.ShowEntry(entry, 0);
    }

    globalsEntry.RefreshEntryColours();
  }

  /// <summary>
  /// Each entry must pass the filter settings and then either the recorded combo or the search
  /// text. A location left with no shown entries is hidden. Hiding never disturbs the order of the
  /// remaining locations, so only a newly shown location triggers SortLocations.
  /// </summary>
  private void FilterEntries(string text)
  {
    static bool FilterBySettings(MenuEntry entry, LocationEntry location, FilterSettings settings)
    {
      if (!settings.ShowUnboundCommands && !entry.Hotkey.IsBound)
      {
        return false;
      }

      if (settings.ShowOnlyRedefinedCommands && !entry.Hotkey.IsRemapped)
      {
        return false;
      }

      if (settings.LocationsToHide.Contains(location))
      {
        return false;
      }

      return true;
    }

    // A match on the location's search terms shows every entry in it. Empty text matches any
    // non-empty list of terms, because Contains of "" is always true.
    static bool FilterBySearch(MenuEntry entry, LocationEntry location, string text)
    {
      if (SearchTermsContainsText(location.SearchTerms, text))
      {
        return true;
      }

      return SearchTermsContainsText(entry.SearchTerms, text);
    }

    static bool SearchTermsContainsText(IEnumerable<string> terms, string text)
    {
      return terms.Any(term => term.Contains(text, StringComparison.InvariantCultureIgnoreCase));
    }

    // An empty combo matches everything, so record mode shows every entry that passes the settings
    // until a key is pressed.
    static bool FilterByCombo(MenuEntry entry, HotkeyCombo combo)
    {
      if (combo.IsEmpty)
      {
        return true;
      }

      // Exact match, or when the combo is partial, startwith (eg. picking up Ctrl+Shift when only Ctrl has been pressed)
      if (entry.Hotkey.Chords.Any(combo.MatchesStartOf))
      {
        return true;
      }

      // Check it contains a subset of modifiers if the hotkey is exactly one modifier key.
      // This allows modifiers to be picked up when the hotkey only contains.
      if (combo.Keys.Count == 1 &&
          KeyboardManager.IsModifierKey(combo.Keys[0]) &&
          entry.Hotkey.Chords.Any(hotkey => (hotkey.Modifiers & combo.Modifiers) == combo.Modifiers))
      {
        return true;
      }

      return false;
    }

    // Any filter pass ends the multi-conflict view.
    RemoveConflictOverrideDisplay();

    bool anyDisplayListChanged = false;
    // While the record button is pressed, the text argument is ignored and RecordKeyCombo decides
    // what is shown.
    bool isSearching = KeyRecordButton.Pressed;
    foreach (LocationEntry location in LocationEntries)
    {
      bool anyEntriesAdded = false;
      bool anyEntriesRemoved = false;
      foreach (MenuEntry entry in location.Entries)
      {
        bool shouldShowEntry = FilterBySettings(entry, location, FilterSettings);

        // conditionals can short circuit calling these functions, preventing unnecessary computation
        if (shouldShowEntry)
        {
          shouldShowEntry = isSearching ? FilterByCombo(entry, RecordKeyCombo) : FilterBySearch(entry, location, text);
        }

        if (shouldShowEntry)
        {
          if (location.ShowEntry(entry))
          {
            anyEntriesAdded = true;
          }
        }
        else
        {
          if (location.HideEntry(entry))
          {
            anyEntriesRemoved = true;
          }
        }
      }

      // If no entries are showing, hide the entire location.
      if (!location.DisplayedEntries.Any())
      {
        HideLocationEntry(location);
        continue;
      }

      if (ShowLocationEntry(location))
      {
        anyDisplayListChanged = true;
      }

      // Only perform expensive sorts when entries are actually added or removed
      if (anyEntriesAdded)
      {
        location.SortEntries();
      }

      if (anyEntriesAdded || anyEntriesRemoved)
      {
        location.RefreshEntryColours();
      }
    }

    // Only perform an update of the location order if the amount of locations
    // are changed, not just their sort order.
    if (anyDisplayListChanged)
    {
      SortLocations();
    }
  }

  /// <summary>
  /// Clicking the column a location already sorts by flips its direction. Clicking another column
  /// switches to it and resets the direction. reversedSort takes its value from the last location
  /// that flipped; if none did, it stays false and a down arrow is shown.
  /// </summary>
  private void SortUpdated(LocationEntry.eSortType sortType)
  {
    bool reversedSort = false;
    foreach (LocationEntry entry in LocationEntries)
    {
      if (entry.SortType == sortType)
      {
        entry.SortReverse = !entry.SortReverse;
        reversedSort = entry.SortReverse;
      }
      else
      {
        entry.SortType = sortType;
        entry.SortReverse = false;
      }

      entry.SortEntries();
    }

    Label? commandLabel = this.FindGadget<Label>("command_header_label", true);
    Label? keyLabel = this.FindGadget<Label>("key_header_label", true);
    if (commandLabel == null || keyLabel == null)
    {
      return;
    }

    // Only the column now used for sorting gets an arrow. The other column is cleared.
    switch (sortType)
    {
      case LocationEntry.eSortType.Name:
        SetHeaderLabelArrow(commandLabel, reversedSort ? UpArrow : DownArrow);
        SetHeaderLabelArrow(keyLabel, NoArrow);
        break;
      case LocationEntry.eSortType.Key:
        SetHeaderLabelArrow(commandLabel, NoArrow);
        SetHeaderLabelArrow(keyLabel, reversedSort ? UpArrow : DownArrow);
        break;
    }
  }

  /// <summary>
  /// The arrow is the label's only localisation argument.
  /// </summary>
  private static void SetHeaderLabelArrow(Label label, string arrow)
  {
    label.LocalisationArguments = new[] { arrow };
  }

  /// <summary>
  /// Restores the conflicting row's display, clears the search and filter, then scrolls to the row.
  /// </summary>
  private void HandleSingleConflictOverride(MenuEntry conflictingEntry)
  {
    conflictingEntry.ResetCombo();
    SearchBox.Text = string.Empty;

    // if the conflict override display was showing, wait for the layout to update before scrolling
    bool wasShowingOverrideDisplay = EntriesPanel.StackedGadgets.Contains(ClearFilterOverrideDisplay);
    FilterEntries(string.Empty);
    if (wasShowingOverrideDisplay)
    {
      WindowManager.OnPostLayout.DoOnce(() => ScrollToEntry(conflictingEntry));
      return;
    }

    ScrollToEntry(conflictingEntry);
  }

  /// <summary>
  /// Shows only the conflicting rows across all locations, hiding every other row and any location
  /// left empty. The override display's clear button then restores the full list.
  /// </summary>
  private void HandleMultipleConflictsOverride(IReadOnlyList<MenuEntry> conflictingMenuEntries)
  {
    foreach (LocationEntry location in LocationEntries)
    {
      foreach (MenuEntry entry in location.Entries)
      {
        if (conflictingMenuEntries.Contains(entry))
        {
          entry.ResetCombo();
          location.ShowEntry(entry);
        }
        else
        {
          location.HideEntry(entry);
        }
      }

      // If no entries are showing, hide the entire location.
      if (!location.DisplayedEntries.Any())
      {
        HideLocationEntry(location);
        continue;
      }

      ShowLocationEntry(location);
      location.SortEntries();
    }

    OpenInitialEntries();

    // Adding the display only when it is missing keeps it from appearing twice.
    if (!EntriesPanel.StackedGadgets.Contains(ClearFilterOverrideDisplay))
    {
      EntriesPanel.AddChildGadget(ClearFilterOverrideDisplay);
    }

    ClearFilterOverrideDisplay.FindGadget<Button>("clear_button", true)!.OnButtonClick.DoEveryTime(() =>
    {
      RemoveConflictOverrideDisplay();
      SearchBox.Text = string.Empty;
      FilterEntries(SearchBox.Text);
    });
  }

  private void RemoveConflictOverrideDisplay()
  {
    ClearFilterOverrideDisplay.RemoveFromParent();
  }

  /// <summary>
  /// A result that is not a non-empty string is logged and nothing is written. Cancelling is
  /// silent.
  /// </summary>
  private static void OpenRemapsSaveDialog()
  {
    ISaveFileDialog _saveFileDialog = FileSystem.SaveFileDialog();

    _saveFileDialog.FileName = "exported_remaps";
    _saveFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "JSON files"), "*.json"));

    _saveFileDialog.ShowDialog(OnComplete, OnError);

    return;
    void OnComplete(object? _result, object? _userData)
    {
      if (_result is not string path || string.IsNullOrEmpty(path))
      {
        Log.WriteLine(eLog.Critical, "Error saving remaps to file - path was empty");
        return;
      }

      SaveRemapsToFile(path);
    }

    void OnError(FileError _result, string _message, object _userData)
    {
      if (_result == FileError.Cancelled)
      {
        return;
      }

      Log.WriteLine(eLog.Critical, "Error opening remap save dialog - " + _message);
    }
  }

  /// <summary>
  /// With no user remaps file, the in-memory collection is written out. Otherwise the existing file
  /// is copied to the chosen path.
  /// </summary>
  private static void SaveRemapsToFile(string path)
  {
    // If there are no user remaps set, the default Remaps.json doesn't exist in the user folder.
    // Save the existing one there, instead of crashing.
    if (!File.Exists(KeyboardShortcutManager.RemapsPath))
    {
      KeyboardShortcutManager.RemapCollection.SaveToFile(path);
    }
    //If there are user remaps, export the Remaps.json.
    else
    {
      FileSystem.CopyFile(KeyboardShortcutManager.RemapsPath, path, null, OnError);
    }

    return;
    void OnError(FileError _result, string _message, object _userData)
    {
      Log.WriteLine(eLog.Critical, "Error loading remaps from '" + path + "' - " + _message);
    }
  }
  
  /// <summary>
  /// Like the save dialog, cancelling is silent, and an empty result is logged.
  /// </summary>
  private void OpenRemapsLoadDialog()
  {
    IOpenFileDialog _openFileDialog = FileSystem.OpenFileDialog();

    _openFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "JSON files"), "*.json"));

    _openFileDialog.ShowDialog(OnComplete, OnError);

    return;
    void OnComplete(object? _result, object? _userData)
    {
      if (_result is not string path || string.IsNullOrEmpty(path))
      {
        Log.WriteLine(eLog.Critical, "Error loading remaps from file - path was empty");
        return;
      }

      LoadRemapsFromFile(path);
    }

    void OnError(FileError _result, string _message, object _userData)
    {
      if (_result == FileError.Cancelled)
      {
        return;
      }

      Log.WriteLine(eLog.Critical, "Error opening remap load dialog - " + _message);
    }
  }

  /// <summary>
  /// The file is parsed first to check it. Only when that works is it copied over the user remaps
  /// file. After the copy completes, the manager's collection is replaced, applied to the hotkeys,
  /// and every row is refreshed.
  /// </summary>
  private void LoadRemapsFromFile(string path)
  {
    RemapCollection newRemaps = RemapCollection.LoadFromFile(path, out bool updatedLegacyFormat);
    if (newRemaps == null)
    {
      Log.WriteLine(eLog.Critical, "Could not load remaps from '" + path + "'");
      MessageDialog.ShowError("RedefineKeys_LoadRemapsError");
      return;
    }

    FileSystem.CopyFile(path, KeyboardShortcutManager.RemapsPath, OnComplete, OnError);

    // Saying yes writes the converted format both to the user remaps path and back to the chosen
    // file.
    if (updatedLegacyFormat)
    {
      // Let the user know that this file is an older format
      MessageDialog.ShowYesNoDialog(
      "ConvertedRemapsSavePrompt",
      () =>
      {
        // keep it in the users' local files up to date
        newRemaps.SaveToFile(KeyboardShortcutManager.RemapsPath);

        // Save the new revised format back to the original file, so it won't appear as legacy again
        newRemaps.SaveToFile(path);
      },
      null);
    }

    return;
    void OnComplete(object? _result, object? _userData)
    {
      KeyboardShortcutManager.RemapCollection = newRemaps;
      newRemaps.ApplyToHotkeys(KeyboardShortcutManager.Hotkeys);
      foreach (MenuEntry entry in LocationEntries.SelectMany(location => location.Entries))
      {
        entry.ResetCombo();
      }

      SetExportButtonState();
    }

    void OnError(FileError _result, string _message, object _userData)
    {
      Log.WriteLine(eLog.Critical, "Error loading remaps from '" + path + "' - " + _message);
    }
  }

  private static void LayoutError(string errorMessage)
  {
    Log.WriteLine(eLog.Critical, $"Error creating layout for RedefineKeys - {errorMessage}");
  }

  /// <summary>
  /// Captions are localised, and SortedDisplayedLocationEntries sorts by them, so a language change
  /// can change the order of the locations.
  /// </summary>
  private void OnLanguageChanged(string _language)
  {
    SortLocations();
  }

  /// <summary>
  /// Export is turned off when the current collection holds no remaps.
  /// </summary>
  private void SetExportButtonState()
  {
    if (ExportButton == null)
    {
      return;
    }

    // No user remaps means there's nothing to export (until some have been made)
    ExportButton.Deactivated = KeyboardShortcutManager.RemapCollection.Remaps.Count == 0;
  }

  /// <summary>
  /// The new location is appended at the end of the panel, so the locations are re-sorted.
  /// </summary>
  private void OnHotkeyCollectionAdded(HotkeyCollection collection)
  {
    AddEntriesFromHotkeyCollection(collection);
    SortLocations();
  }

  private void OnHotkeyCollectionRemoved(HotkeyCollection collection)
  {
    RemoveHotkeyCollectionFromMenu(collection);
  }

  /// <summary>
  /// Removes the handlers on the language and collection events so that they stop calling into this
  /// gadget.
  /// </summary>
  private void OnDestroy()
  {
    Language.OnLanguageChanged.Remove(OnLanguageChanged);
    KeyboardShortcutManager.OnHotkeyCollectionAdded.Remove(OnHotkeyCollectionAdded);
    KeyboardShortcutManager.OnHotkeyCollectionRemoved.Remove(OnHotkeyCollectionRemoved);
  }
  #endregion

  #region Member Classes

  /// <summary>
  /// Holds the row being remapped and the combo typed so far.
  /// </summary>
  private class RemapState
  {
    public MenuEntry EntryBeingRemapped { get; }

    public HotkeyCombo CurrentCombo { get; private set; } = HotkeyCombo.Empty;
    public bool AllowChords { get; set; } = true;

    public RemapState(MenuEntry entryBeingRemapped)
    {
      EntryBeingRemapped = entryBeingRemapped;
    }

    /// <summary>
    /// With chords allowed, each press extends the combo, so Ctrl+K then Ctrl+C gives a two-step
    /// combo. Without chords, each press replaces it, so only Ctrl+C is kept.
    /// </summary>
    public void AppendCombo(Key key, KeyModifiers modifiers)
    {
      if (AllowChords)
      {
        CurrentCombo = CurrentCombo.Append(key, modifiers);
      }
      else
      {
        CurrentCombo = new HotkeyCombo(key, HotkeyCombo.NormalizeModifiers(modifiers));
      }
    }
  }

  #endregion

  #region Event Handlers

  /// <summary>
  /// Uses the localised string when a localisation key is set, and otherwise falls back to the raw
  /// hotkey name.
  /// </summary>
  private static string GetLocalisedHotkeyName(Hotkey hotkey)
  {
    if (!string.IsNullOrEmpty(hotkey.Localisation))
    {
      return Language.GetString(hotkey.Localisation);
    }
    return hotkey.Name;
  }

  /// <summary>
  /// Opens a ConflictWindow for the typed combo and then resets every row of the hotkey at once.
  /// Remap resets those rows again, then either scrolls to the single conflicting row or switches
  /// to the multi-conflict view. Cancel resets only this row. Both update the export button.
  /// </summary>
  private void HandleSoftConflictOverride(MenuEntry menuEntry, Hotkey hotkey, HotkeyCombo combo, IReadOnlyList<Hotkey> conflicts)
  {
    IReadOnlyList<MenuEntry> entriesThatConflicted = LocationEntries
      .SelectMany(location => location.Entries)
      .Where(entry => conflicts.Contains(entry.Hotkey)).ToList();

    // find the currently remapped shortcuts so we can reset them
    List<MenuEntry> remappedMenuEntries = LocationEntries
      .SelectMany(loc => loc.Entries)
      .Where(entry => entry.Hotkey == menuEntry.Hotkey)
      .ToList();

    void Remap()
    {
      // clear the combo of the remapped entries first
      remappedMenuEntries.ForEach(entry => entry.ResetCombo());

      if (entriesThatConflicted.Count == 1)
      {
        HandleSingleConflictOverride(entriesThatConflicted.First());
      }
      else if (entriesThatConflicted.Count > 1)
      {
        HandleMultipleConflictsOverride(entriesThatConflicted);
      }
      SetExportButtonState();
    }

    void Cancel()
    {
      menuEntry.ResetCombo();
      SetExportButtonState();
    }

    // The window is assigned to a discard, so nothing here keeps a reference to it. Only its Remap
    // and Cancel callbacks reach back into this menu.
    ConflictWindow _ = new ConflictWindow(hotkey, combo, conflicts, Remap, Cancel);

    IEnumerable<MenuEntry> entries = LocationEntries
      .SelectMany(location => location.Entries)
      .Where(entry => entry.Hotkey == hotkey);
    foreach (MenuEntry entry in entries)
    {
      entry.ResetCombo();
    }
  }
  #endregion
}
