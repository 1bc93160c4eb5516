/*
 * Keeps the hotkey registry and routes key presses to registered shortcut handlers. Hotkey
 * collections are added under a unique Source and indexed by hotkey name. User remaps are read
 * from a JSON file in the user directory, where an older format is migrated, then applied to the
 * hotkeys and saved back. KeyDown and KeyUp build CurrentCombo. ExecuteShortcut matches it against
 * shortcuts grouped by context type, trying pre-execution listeners, a walk of the gadget tree
 * from the focus, post-execution listeners and then the global context, and clears the combo once
 * one runs. All state is static and shared by these calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts.Serialization;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using FendaRen;

namespace SolbeTec.KeyboardShortcuts;

public static class KeyboardShortcutManager
{
    /// <summary>
    /// The remaps in force. LoadRemaps, ImportRemaps and ApplyRemapsFile replace it whole, while
    /// RemapHotkey and RestoreToDefaults edit it in place.
    /// </summary>
    public static RemapCollection RemapCollection { get; set; } = new RemapCollection(Array.Empty<Remap>());

    /// <summary>
    /// hotkeyCollections holds one entry per Source, and hotkeyLookup indexes every hotkey in them
    /// by Name. AddHotkeyCollection and RemoveHotkeyCollection keep the two in step, so a name
    /// belongs to at most one stored collection.
    /// </summary>
    private static List<HotkeyCollection> hotkeyCollections = new();
    private static Dictionary<string, Hotkey> hotkeyLookup = new();

    private const string DefaultHotkeysPath = "./default_hotkeys.json";

    /// <summary>
    /// Set by LoadRemaps to the current user directory; ImportRemaps, ApplyRemapsFile and
    /// SaveRemappedHotkeysToFile all write through it.
    /// </summary>
    public static string RemapsPath { get; set; }
    private const string RemappedHotkeysFileName = "remapped_hotkeys.json";

    /// <summary>
    /// Old format, which was maps string name -> list of combos
    /// </summary>
    private const string OldRemappedHotkeysFileName = "remaps.json";

    /// <summary>
    /// Path of the old-format remaps file, recomputed with RemapsPath in LoadRemaps;
    /// RestoreToDefaults deletes it.
    /// </summary>
    private static string oldRemapsPath;
    /// <summary>
    /// Contexts that ExecuteShortcut skips. Membership follows the HashSet's equality, so
    /// EnableShortcutsInContext needs an equal context to undo a disable.
    /// </summary>
    private static HashSet<IShortcutContext> disabledContexts = new();

    /// <summary>
    /// Fires whenever the input state is updated.
    /// </summary>
    public static SolbeTec.Core.Utils.WeakEventStruct<InputStateUpdated> OnInputStateUpdated = new();

    /// <summary>
    /// Fires whenever we are beginning to look for a shortcut handler.
    /// </summary>
    public static SolbeTec.Core.Utils.WeakEventStruct<ShortcutExecutionDelegate> OnPreShortcutExecution = new();

    /// <summary>
    /// Fires whenever the end or a walk of the gadget tree has been reached. Subscribe to this if
    /// there are global input handlers
    /// </summary>
    public static SolbeTec.Core.Utils.WeakEventStruct<ShortcutExecutionDelegate> OnPostShortcutExecution = new();

    public static SolbeTec.Core.Utils.WeakEventStruct<RestoreToDefaultEvent> OnRestoreToDefault = new();
    public static SolbeTec.Core.Utils.WeakEventStruct<HotkeyCollectionEvent> OnHotkeyCollectionAdded = new();
    public static SolbeTec.Core.Utils.WeakEventStruct<HotkeyCollectionEvent> OnHotkeyCollectionRemoved = new();
    public static SolbeTec.Core.Utils.WeakEventStruct<HotkeyRemappedEvent> OnHotkeyRemapped = new();

    /// <summary>
    /// Shortcuts grouped by the runtime type of their context. GetShortcutFromChord then filters
    /// the list by context instance, so one list serves every gadget of that type.
    /// </summary>
    private static readonly Dictionary<Type, List<Shortcut>> contextLookup = new();
    /// <summary>
    /// The key most recently pressed and not yet released; KeyDown uses it to choose between
    /// extending and restarting CurrentCombo.
    /// </summary>
    private static Key? lastKeyDown = null;

    public static HotkeyCombo CurrentCombo { get; private set; }

    public static IReadOnlyList<HotkeyCollection> HotkeyCollections => hotkeyCollections;

    /// <summary>
    /// Builds a new flattened list on each read, so a loop over it is unaffected by collections
    /// added or removed during the loop.
    /// </summary>
    public static IReadOnlyList<Hotkey> Hotkeys =>
        HotkeyCollections.SelectMany(h => h.Hotkeys).ToList();

    public static bool DisableShortcuts { get; set; }

    public delegate void InputStateUpdated(HotkeyCombo _combo, bool isFinal);

    /// <summary>
    /// Listeners return true to claim the key press, and ExecuteShortcut stops at the first
    /// listener that does.
    /// </summary>
    public delegate bool ShortcutExecutionDelegate();
    public delegate void RestoreToDefaultEvent();
    public delegate void HotkeyCollectionEvent(HotkeyCollection collection);
    public delegate void HotkeyRemappedEvent(string hotkeyName);

    public static void Initialize()
    {
        CurrentCombo = HotkeyCombo.Empty;

        DisableShortcuts = false;

        // LoadRemaps runs every time IDE.UserManager.bnd fires, so remaps are reloaded for each
        // user rather than once at startup.
        IDE.UserManager.bnd.DoEveryTime(LoadRemaps);

        // The handler returns early unless the code editor preference key is among the changes and
        // that editor is now disabled. Only then are remapped chord hotkeys in the Global and Text
        // Editor collections put back to their default chords.
        PreferencesManager.OnLoaded.DoOnce(() =>
        {
            PreferencesManager.OnChange.DoEveryTime((List<string> changes) =>
            {
                // FirstOrDefault yields null when the key is not among the changes, so
                // IsNullOrEmpty triggers the early return.
                if (string.IsNullOrEmpty(changes.FirstOrDefault(change => change == "cloud.Code Editor 2.Enabled")))
                {
                    return;
                }

                if (IDE.IsCodeEditor2Enabled)
                {
                    return;
                }

                // Unset any shortcuts that we had added with the flag active
                HotkeyCollections.Where(c => string.Equals(c.Source, "Global") || string.Equals(c.Source, "Text Editor"))
                    .SelectMany(collection => collection.Hotkeys).Where(hk => hk.IsRemapped).Where(hk => hk.IsChord)
                    .ForEach(hk =>
                    {
                        // Calls hk.Remap directly rather than RemapHotkey, so RemapCollection and
                        // the remaps file keep these entries and OnHotkeyRemapped does not fire.
                        hk.Remap(hk.DefaultChords);
                    });
            });
        });
    }

    public static bool AddHotkeyCollection(HotkeyCollection hotkeyCollection)
    {
        if (hotkeyCollection == null)
        {
            return false;
        }

        // A Source that is already registered rejects the whole collection, even when its hotkeys
        // are new.
        if (hotkeyCollections.Any(collection => collection.Source == hotkeyCollection.Source))
        {
            Log.WriteLine(eLog.Critical, $"Could not add hotkey collection {hotkeyCollection.Source}. A hotkey collection with that name already exists in the lookup.");
            return false;
        }

        var newHotkeys = new List<Hotkey>();
        var duplicateHotkeys = new List<Hotkey>();

        // Hotkeys whose names an earlier collection already holds are skipped, not replaced. For
        // example, adding A and B when A exists stores only B and logs A.
        foreach (Hotkey hotkey in hotkeyCollection.Hotkeys)
        {
            if (hotkeyLookup.ContainsKey(hotkey.Name))
            {
                duplicateHotkeys.Add(hotkey);
            }
            else
            {
                newHotkeys.Add(hotkey);
            }
        }

        if (duplicateHotkeys.Count > 0)
        {
            eLog level = eLog.Critical;

            Log.WriteLine(level, $"Warning adding hotkey collection {hotkeyCollection.Source} - " +
                                 $"the following hotkeys are already present and will be skipped: {String.Join(", ", duplicateHotkeys.Select(h => h.Name))}");
            
        }

        // When every hotkey was a duplicate, nothing is stored and no event fires.
        if (newHotkeys.Count == 0)
        {
            return false;
        }
        
        // The stored collection is a new instance holding only the new hotkeys, so callers must
        // not expect their own instance in HotkeyCollections; RemoveHotkeyCollection matches by
        // Source for this reason.
        var adjustedCollection = new HotkeyCollection(hotkeyCollection.Source, newHotkeys);
        foreach (Hotkey hotkey in adjustedCollection.Hotkeys)
        {
            hotkeyLookup.Add(hotkey.Name, hotkey);
        }

        hotkeyCollections.Add(adjustedCollection);

        // Saved remaps are applied here so that hotkeys added after LoadRemaps still get the
        // user's bindings.
        RemapCollection.ApplyToHotkeys(adjustedCollection.Hotkeys);

        if (OnHotkeyCollectionAdded.HasListeners)
        {
            OnHotkeyCollectionAdded.Throw(adjustedCollection);
        }

        return true;
    }

    public static bool RemoveHotkeyCollection(HotkeyCollection hotkeyCollection)
    {
        // Matches on Source rather than reference, so any collection with the same Source removes
        // the stored one.
        HotkeyCollection collection = HotkeyCollections.FirstOrDefault(hkc => hkc.Source == hotkeyCollection.Source);

        if (collection == null)
        {
            return false;
        }

        foreach (Hotkey hotkey in collection.Hotkeys)
        {
            // Only the lookup entries go. Remaps for these names stay in RemapCollection, so
            // re-adding the collection reapplies them.
            hotkeyLookup.Remove(hotkey.Name);
        }

        hotkeyCollections.Remove(collection);

        if (OnHotkeyCollectionRemoved.HasListeners)
        {
            OnHotkeyCollectionRemoved.Throw(hotkeyCollection);
        }

        return true;
    }

    public static void KeyDown(Key key, KeyModifiers modifiers, bool repeat, Scancode scancode = Scancode.Unknown)
    {
        // Normalize modifiers
        modifiers = HotkeyCombo.NormalizeModifiers(modifiers);

        // Ignore repeats
        if (!lastKeyDown.HasValue)
        {
            // With no key held, the press is appended, which builds a chord: press and release K,
            // then press C, and the combo holds K then C. While lastKeyDown still holds a key, a
            // held key repeating or a second key pressed before the first is released, the combo
            // restarts with just this key.
            CurrentCombo = CurrentCombo.Append(key, modifiers, scancode);
        }
        else
        {
            CurrentCombo = new HotkeyCombo(key, modifiers, scancode);
        }

        // Listeners get every intermediate combo with isFinal false; the final notice comes from
        // KeyUp.
        OnInputStateUpdated.Throw(CurrentCombo, false);

        lastKeyDown = key;
    }

    public static void KeyUp(Key key, KeyModifiers modifiers)
    {
        // Only releasing the last pressed key clears it. Releasing an earlier key keeps the next
        // press in restart mode.
        if (lastKeyDown == key)
        {
            lastKeyDown = null;
        }

        // The combo ends, with a final notice and then a reset, when nothing is pending, when no
        // modifiers are reported, or when the normalized modifiers differ from the combo's.
        // Releasing K while the combo's modifiers are still reported keeps the combo open so a
        // further key can extend the chord.
        if (CurrentCombo.IsEmpty || modifiers == KeyModifiers.None ||
            HotkeyCombo.NormalizeModifiers(modifiers) != CurrentCombo.Modifiers)
        {
            OnInputStateUpdated.Throw(CurrentCombo, true);
            CurrentCombo = HotkeyCombo.Empty;
        }
    }

    public static void LoadRemaps()
    {
        RemapsPath = Path.Combine(MacroExpansion.Expand("${user_directory}"), RemappedHotkeysFileName);
        oldRemapsPath = Path.Combine(MacroExpansion.Expand("${user_directory}"), OldRemappedHotkeysFileName);

        // Every hotkey except converted user snippet hotkeys goes back to its defaults first, so
        // the previous user's bindings do not linger. If loading fails below, the hotkeys stay at
        // their defaults.
        Hotkeys.ForEach(hotkey =>
        {
            if (!TextEditorManager.ConvertedUserSnippetHotkeys.Contains(hotkey))
            {
                hotkey.Chords = hotkey.DefaultChords;
            }
        });

        // The new-format file wins; the old file is read only when no new one exists.
        if (File.Exists(RemapsPath))
        {
            RemapCollection loadedRemapCollection = RemapCollection.LoadFromFile(RemapsPath, out var wasOldFormat);
            
            if (loadedRemapCollection != null)
            {
                RemapCollection = loadedRemapCollection;

                RemapCollection.ApplyToHotkeys(Hotkeys);
            }

            // If converted snippet hotkeys exist, the file is rewritten at once. Otherwise an
            // old-format load is written back in the new format only after the user answers yes to
            // the prompt.
            if (TextEditorManager.ConvertedUserSnippetHotkeys.Any())
            {
                SaveRemappedHotkeysToFile();
            }
            else if (wasOldFormat && loadedRemapCollection != null)
            {
                GUI.Gadgets.MessageDialog.ShowYesNoDialog("ConvertedRemapsSavePrompt", () =>
                {
                    loadedRemapCollection.SaveToFile(RemapsPath);
                });
            }
        }
        else if (File.Exists(oldRemapsPath))
        {
            // Migrate raw old hotkeys to the new format and discard the old file
            var oldFormatHotkeyDeserializer = new OldFormatHotkeyDeserializer();
            
            // Each old hotkey becomes a Remap and replaces RemapCollection; saving then writes it
            // under RemapsPath, so the next load takes the first branch.
            RemapCollection = new RemapCollection(oldFormatHotkeyDeserializer.LoadOldHotkeysFromFile(oldRemapsPath).Select(Remap.FromHotkey).ToList());

            SaveRemappedHotkeysToFile();
        }
        else
        {
            // No remaps file for this user, so the previous user's remaps must not carry over.
            RemapCollection = new RemapCollection(Array.Empty<Remap>());

            if (TextEditorManager.ConvertedUserSnippetHotkeys.Any())
            {
                SaveRemappedHotkeysToFile();
            }
        }
    }

    public static string ImportRemaps(string _srcUserDir)
    {
        // Looks in the source directory with the same priority as LoadRemaps: new format first,
        // then old.
        string srcPath = RalvoVel.Combine(_srcUserDir, RemappedHotkeysFileName);
        string srcOldPath = RalvoVel.Combine(_srcUserDir, OldRemappedHotkeysFileName);
        string backupFilename = RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "remapped_hotkeys.original.json");

        // The current file is copied aside before being overwritten, and its path is returned so
        // the caller can restore it.
        FileIO.CopyFile(RemapsPath, backupFilename);

        RemapCollection importedRemaps = null;

        if (File.Exists(srcPath))
        {
            importedRemaps = RemapCollection.LoadFromFile(srcPath, out _);
        }
        else if (File.Exists(srcOldPath))
        {
            var oldFormatHotkeyDeserializer = new OldFormatHotkeyDeserializer();

            importedRemaps = new RemapCollection(oldFormatHotkeyDeserializer.LoadOldHotkeysFromFile(srcOldPath).Select(Remap.FromHotkey).ToList());
        }

        // A missing or unreadable source gives an empty collection, so the import replaces the
        // current remaps with none.
        importedRemaps ??= new RemapCollection(Array.Empty<Remap>());
     
        RemapCollection = importedRemaps;

        importedRemaps.ApplyToHotkeys(Hotkeys);

        // Written even when empty. SaveRemappedHotkeysToFile would delete the file in that case.
        importedRemaps.SaveToFile(RemapsPath);

        return backupFilename;
    }

    /// <summary>
    /// Works like ImportRemaps but reads the given file path directly and makes no backup copy.
    /// </summary>
    public static void ApplyRemapsFile(string _remapsFile)
    {
        RemapCollection loadedRemaps = RemapCollection.LoadFromFile(_remapsFile, out _);

        loadedRemaps ??= new RemapCollection(Array.Empty<Remap>());

        RemapCollection = loadedRemaps;

        loadedRemaps.ApplyToHotkeys(Hotkeys);
        loadedRemaps.SaveToFile(RemapsPath);
    }

    public static void RemapHotkey(Hotkey hotkey, HotkeyCombo combo)
    {
        // The hotkey is changed first, so IsRemapped then tells whether the new combo differs from
        // its default. Setting a hotkey back to its default removes the entry instead of storing
        // it.
        hotkey.Remap(combo);

        // The entry holds only this single combo. Nothing is written to disk here, so callers
        // persist it with SaveRemappedHotkeysToFile.
        var remap = new Remap(hotkey.Name, new[] { combo });

        if (hotkey.IsRemapped)
        {
            RemapCollection.AddOrReplace(remap);
        }
        else
        {
            RemapCollection.Remove(remap);
        }

        if (OnHotkeyRemapped.HasListeners)
        {
            OnHotkeyRemapped.Throw(hotkey.Name);
        }
    }

    public static void RestoreToDefaults()
    {
        RemapCollection.Clear();

        RemapCollection.ApplyToHotkeys(Hotkeys);

        // With the collection now empty, this deletes the remaps file rather than writing an empty
        // one.
        SaveRemappedHotkeysToFile();

        File.Delete(oldRemapsPath);

        OnRestoreToDefault.Throw();
    }

    public static void SaveRemappedHotkeysToFile()
    {
        // An empty collection deletes the file, so a missing file is how "no remaps" is stored on
        // disk.
        if (RemapCollection.Remaps.Count == 0)
        {
            File.Delete(RemapsPath);
            return;
        }

        RemapCollection.SaveToFile(RemapsPath);
    }

    /// <summary>
    /// Binds a key combination written "CTRL+PageUp" (modifier names, then the key) to the named
    /// plugin command: a global hotkey of that name in a collection of its own.
    /// </summary>
    public static void AddGlobalCommand(string combo, string command)
    {
        // The collection's Source is the command name, so adding the same command again is refused
        // by AddHotkeyCollection.
        AddHotkeyCollection(new HotkeyCollection(command, new Hotkey(command, command, new[] { ParseCombo(combo) })));
        // Registered after the collection is added, because RegisterShortcut refuses shortcuts
        // whose hotkey name is not in hotkeyLookup.
        RegisterShortcut(new GlobalShortcut(command, () => Command.execute(command)));
    }

    /// <summary>
    /// The first code editor's form: the named hotkey, bound to a combination written as for
    /// AddGlobalCommand, joins the collection of the gadget type that asks for it (each panel asks
    /// again; the first one adds it). The command, if given, is the hotkey it stands in for.
    /// </summary>
    public static void AddCommand(string name, string combo, string gadgetType, string command = null)
    {
        if (GetHotkeyByName(name) != null)
        {
            return;
        }
        // The hotkey's second argument is the command when one is given, otherwise the name
        // itself.
        AddHotkeyCollection(new HotkeyCollection(gadgetType, new Hotkey(name, command ?? name, new[] { ParseCombo(combo) })));
    }

    /// <summary>
    /// Whether a combination written "CTRL+G" (or a modifier alone, "CTRL") is pressed: exactly the
    /// current combo, or its start; held asks the keyboard state instead (a modifier alone counts).
    /// </summary>
    public static bool IsComboPressed(string combo, bool exact = false, bool held = false)
    {
        // ParseCombo throws for a part that is neither a modifier name nor a Key name.
        HotkeyCombo wanted = ParseCombo(combo);
        if (held)
        {
            KeyModifiers down = HotkeyCombo.NormalizeModifiers(KeyboardManager.GetScancodeModifiers());
            // For a modifiers-only combo, every listed modifier must be down, and extra ones are
            // allowed: "CTRL+Shift" holds while Ctrl, Shift and Alt are all down. An empty string
            // has no modifiers and gives false. Combos with keys defer to IsHeld.
            return wanted.IsEmpty ? wanted.Modifiers != KeyModifiers.None && (down & wanted.Modifiers) == wanted.Modifiers : wanted.IsHeld();
        }
        // Exact compares the whole current combo. Otherwise the wanted combo must match the start
        // of a non-empty current combo, so "CTRL+K" counts while a longer chord beginning with it
        // is pending.
        return exact ? CurrentCombo.Equals(wanted) : !CurrentCombo.IsEmpty && wanted.MatchesStartOf(CurrentCombo);
    }

    /// <summary>
    /// Whether one of the hotkey's combos matches the current combo (a missing hotkey never does).
    /// </summary>
    public static bool IsHotkeyPressed(Hotkey hotkey)
    {
        return hotkey is not null && Hotkey.IsHotkeyPressed(hotkey, CurrentCombo);
    }

    /// <summary>
    /// "CTRL+Shift+G": modifier names (CTRL and Command besides KeyModifiers' own), then the key;
    /// a string of modifiers only gives a combo with no key.
    /// </summary>
    private static HotkeyCombo ParseCombo(string combo)
    {
        KeyModifiers modifiers = KeyModifiers.None;
        List<Key> keys = new List<Key>();
        // Parts are split on '+', trimmed, and empty ones dropped, so "ctrl + + g" reads as CTRL
        // and G. All names compare ignoring case.
        foreach (string part in combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (string.Equals(part, "CTRL", StringComparison.OrdinalIgnoreCase))
                modifiers |= KeyModifiers.Control;
            else if (string.Equals(part, "Command", StringComparison.OrdinalIgnoreCase))
                modifiers |= KeyModifiers.Meta;
            else if (Enum.TryParse(part, true, out KeyModifiers modifier))
                modifiers |= modifier;
            else
                keys.Add(Enum.Parse<Key>(part, true));
        }
        // Several key parts give a combo with several keys in their written order.
        return new HotkeyCombo(keys, modifiers);
    }

    public static void RegisterShortcut(Shortcut shortcut)
    {
        if (shortcut == null)
        {
            Log.WriteLine(eLog.Critical, "Failed registering shortcut - shortcut was null");
            return;
        }

        // The hotkey must be added before its shortcut, or the shortcut is logged and dropped.
        if (GetHotkeyByName(shortcut.HotkeyName) == null)
        {
            Log.WriteLine(eLog.Critical, $"Failed registering shortcut - hotkey '{shortcut.HotkeyName}' could not be found");
            return;
        }

        IShortcutContext context = shortcut.Context;

        // A shortcut without a context, or a developer-only one for a user who is not an internal
        // developer, is skipped without a log entry.
        if (context == null)
        {
            return;
        }

        if (shortcut.IsDeveloperOnly)
        {
            if (!IDE.CurrentUser.InternalDeveloper)
            {
                return;
            }
        }

        Type derivedContextType = context.GetType();

        if (!contextLookup.TryGetValue(derivedContextType, out List<Shortcut> shortcuts))
        {
            shortcuts = new List<Shortcut>();
            contextLookup.Add(derivedContextType, shortcuts);
        }

        // Duplicates are not checked, and the lookup tries entries in registration order, so the
        // earliest matching one wins.
        shortcuts.Add(shortcut);
    }

    public static bool UnregisterShortcut(Shortcut shortcut)
    {
        if (shortcut == null || shortcut.Context == null)
        {
            return false;
        }

        Type derivedContextType = shortcut.Context.GetType();

        if (!contextLookup.TryGetValue(derivedContextType, out List<Shortcut> shortcuts))
        {
            Log.WriteLine(eLog.Critical, $"Failed removing Shortcut {shortcut.HotkeyName} from KeyboardShortcutManager - {derivedContextType} was not found in context lookup");
            return false;
        }

        // Removal uses the shortcut's equality. An emptied list stays in the lookup, and
        // GetShortcutFromChord treats it as having no shortcuts.
        bool didRemove = shortcuts.Remove(shortcut);

        if (!didRemove)
        {
            Log.WriteLine(eLog.Critical, $"Failed removing Shortcut {shortcut.HotkeyName} from KeyboardShortcutManager - {shortcut} could not be removed from the list of contexts");
            return false;
        }

        return true;
    }

    public static Hotkey GetHotkeyByName(string name)
    {
        // Guards the dictionary lookup, which would throw on a null key.
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        return hotkeyLookup.GetValueOrDefault(name);
    }

    public static void DisableShortcutsInContext(IShortcutContext context)
    {
        disabledContexts.Add(context);
    }

    public static void EnableShortcutsInContext(IShortcutContext context)
    {
        disabledContexts.Remove(context);
    }

    public static void ClearState()
    {
        // Drops any partial chord; ExecuteShortcut calls this after a shortcut runs.
        CurrentCombo = HotkeyCombo.Empty;
    }

    /// <summary>
    /// Walks through the current gadget hierarchy, attempting to find a control to whom to send shortcuts
    /// </summary>
    /// <param name="focusTarget">What gadget is currently in focus</param>
    /// <param name="key">The key being pressed</param>
    public static void ExecuteShortcut(GUIBase focusTarget, Key key, KeyModifiers modifiers)
    {
        if (DisableShortcuts)
        {
            return;
        }

        if (CurrentCombo.IsEmpty)
        {
            return;
        }
        
        if (key == Key.Unknown)
        {
            return;
        }

        // Treats F1 to F24 as one contiguous numeric range of Key values. Function keys are never
        // taken for typing.
        bool KeyIsFunctionKey(Key _key) => ((int)_key >= (int)Key.F1 && (int)_key <= (int)Key.F24);
        
        if (!KeyIsFunctionKey(key))
        {
            // Input without modifiers, or with only shift or only alt, may be typing
            const KeyModifiers allButShiftModifiers = (KeyModifiers)65532;
            const KeyModifiers allButAltModifiers = (KeyModifiers)64767;

            // For input that may be typing, focus on an input gadget that blocks shift shortcuts,
            // on a document viewer, or on a gadget inside a MultiLineTextBox leaves the key for
            // the text instead of a shortcut.
            if (modifiers == KeyModifiers.None || (modifiers & allButShiftModifiers) == 0 || (modifiers & allButAltModifiers) == 0)
            {
                if (focusTarget is IInputGadget inputGadget && inputGadget.BlockShiftShortcuts || focusTarget is IDocumentViewer || focusTarget?.parent is MultiLineTextBox)
                {
                    return;
                }
            }
        }

        // Shared by the gadget walk and the global fallback. It returns true only when a shortcut
        // ran, and it closes a focused context menu before running the shortcut.
        ExecuteDelegate _ExecuteShortcut = context =>
        {
            if (disabledContexts.Contains(context))
            {
                return false;
            }

            // Matches CurrentCombo, the whole chord so far, not just the key passed in.
            Shortcut shortcut = GetShortcutFromChord(CurrentCombo, context);

            if (shortcut == null)
            {
                return false;
            }

            if (focusTarget is ContextMenu contextMenu)
            {
                contextMenu.DeactivateMenu();
            }

            shortcut.Execute();
            return true;
        };

        bool hasExecutedShortcut = false;

        if (OnPreShortcutExecution.HasListeners)
        {
            // Stops at the first listener that returns true and uses that as the result.
            hasExecutedShortcut = (bool)OnPreShortcutExecution.ThrowInterrupt(ret => ret is bool b && b);
        }

        if (!hasExecutedShortcut)
        {
            hasExecutedShortcut = WalkGadgetStack(focusTarget, _ExecuteShortcut);
        }

        if (!hasExecutedShortcut && OnPostShortcutExecution.HasListeners)
        {
            hasExecutedShortcut = (bool)OnPostShortcutExecution.ThrowInterrupt(ret => ret is bool b && b);
        }

        // The global context is tried last, so any gadget, module or listener that handles the
        // same combo takes precedence.
        if (!hasExecutedShortcut && GlobalContextSingleton.Instance != null)
        {
            hasExecutedShortcut = _ExecuteShortcut(GlobalContextSingleton.Instance);
        }
        
        if (hasExecutedShortcut)
        {
            // Clearing keeps the handled chord from prefixing the next key press.
            ClearState();
        }
    }

    delegate bool ExecuteDelegate(IShortcutContext context);

    /// <summary>
    /// For the debug info window: the first gadget and the first module, on the walk a shortcut
    /// pressed in _focus takes, that have shortcuts registered.
    /// </summary>
    public static (GUIBase, IProvideIDE) Debug_GetFirstGadgetsWithShortcuts(GUIBase _focus)
    {
        GUIBase gadget = null;
        IProvideIDE module = null;
        // The walk stops as soon as both a gadget and a module with registered shortcuts are
        // found; otherwise it runs to the end, and either result may be null.
        WalkGadgetStack(_focus, context =>
        {
            if (context == null || !contextLookup.ContainsKey(context.GetType()))
                return false;
            if (context is GUIBase g)
                gadget ??= g;
            else if (context is IProvideIDE m)
                module ??= m;
            return gadget != null && module != null;
        });
        return (gadget, module);
    }

    private static bool WalkGadgetStack(GUIBase gadgetInFocus, ExecuteDelegate executeAction)
    {
        // Shared by both walks, so a gadget tried on the way down is not tried again on the way
        // up, and cycles in parent links end the walk.
        HashSet<GUIBase> seenGadgets = new();
        GUIBase currentContext = gadgetInFocus;

        bool WalkUpGadgetStack()
        {
            while (currentContext != null)
            {
                if (seenGadgets.Contains(currentContext))
                {
                    break;
                }
                seenGadgets.Add(currentContext);

                // Each gadget is tried before its owner module. Modules are not recorded as seen,
                // so one owner can be tried once for each of its gadgets.
                if (executeAction(currentContext))
                {
                    return true;
                }

                if (currentContext.Owner is IProvideIDE ide && executeAction(ide))
                {
                    return true;
                }

                currentContext = currentContext.FocusParent;
            }

            return false;
        }

        // Breadth is unbounded, but depth is capped. Focus at depth 0 becomes 1, its children
        // become 2 and their children 3, and great-grandchildren are tried but not descended into,
        // so the focus plus three levels below are covered.
        bool WalkDownGadgetTree(GUIBase focus, int depth)
        {
            if (focus == null || seenGadgets.Contains(focus))
            {
                return false;
            }

            seenGadgets.Add(focus);

            if (executeAction(focus))
            {
                return true;
            }

            depth++;
            if (depth > 3)
            {
                return false;
            }

            // Gadgets are searched before ChildGadgets, and within each list the order of the list
            // decides which match wins.
            if (focus.Gadgets != null)
            {
                foreach (var child in focus.Gadgets)
                {
                    if (WalkDownGadgetTree(child, depth))
                    {
                        return true;
                    }
                }
            }

            if (focus.ChildGadgets != null)
            {
                foreach (var child in focus.ChildGadgets)
                {
                    if (WalkDownGadgetTree(child, depth))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Walk down the gadget tree first, then back up the gadget hierarchy
        if (WalkDownGadgetTree(currentContext, 0))
        {
            return true;
        }

        // Unmarking the focus lets the upward walk start there, which also tries the focus's owner
        // module. The down walk never tries owners, and the focus itself is tried a second time.
        seenGadgets.Remove(currentContext);
        return WalkUpGadgetStack();
    }
    
    /// <summary>
    /// Search for and return a Shortcut object if available. Given a hotkey combination
    /// </summary>
    /// <param name="_combo">The combination</param>
    /// <param name="context">The context in which to search</param>
    /// <returns>The matching hotkey</returns>
    private static Shortcut GetShortcutFromChord(HotkeyCombo _combo, IShortcutContext context)
    {
        // Bail if the combo is empty, or the API has no shortcuts
        if (_combo.IsEmpty || context == null)
        {
            return null;
        }

        // The list holds every shortcut registered for this context's type, so the queries below
        // also filter by instance.
        if (!contextLookup.TryGetValue(context.GetType(), out List<Shortcut> registeredShortcuts))
        {
            return null;
        }

        if (registeredShortcuts.Count == 0)
        {
            return null;
        }

        // Common case -- query the context directly, checking the hotkey's chord against what was requested
        Shortcut executableShortcut = registeredShortcuts
            .Where(shortcut => shortcut.Context == context)
            .Where(shortcut =>
            {
                Hotkey hotkey = GetHotkeyByName(shortcut.HotkeyName);

                if (hotkey == null)
                {
                    // Hotkey was unregistered for some reason
                    return false;
                }

                return hotkey.Chords.Any(combo => combo == _combo);
            })
            .ToList()
            .FirstOrDefault();

        // Exact chord equality wins over the scancode fallback. When several shortcuts match, the
        // first registered one is returned.
        if (executableShortcut != null)
        {
            return executableShortcut;
        }

        // Conditional case - matches on the scancode, may not match on the keycode
        return registeredShortcuts
            .Where(shortcut => shortcut.Context == context)
            .Where(shortcut =>
            {
                Hotkey hotkey = GetHotkeyByName(shortcut.HotkeyName);

                if (hotkey == null)
                {
                    // Hotkey was unregistered for some reason
                    return false;
                }

                // Used only when no chord matched exactly, so a chord can still be found by its
                // scancodes when the key codes differ.
                return hotkey.Chords.Any(combo =>
                    combo.ScancodeMatch(_combo));
            })
            .ToList()
            .FirstOrDefault();
    }
}
