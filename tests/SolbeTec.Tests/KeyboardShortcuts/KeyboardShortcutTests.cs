/*
 * Registers a hotkey collection and a global shortcut with KeyboardShortcutManager, remaps a key,
 * and checks two things: remaps round-trip through remapped_hotkeys.json in the user_directory
 * folder, and the remap changes which key fires the command. The manager is static, so each test
 * removes its registrations, resets RemapCollection and clears key state in finally. Every user
 * folder is a fresh temp directory.
 */
using System;
using System.IO;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using Xunit;

namespace SolbeTec.Tests.KeyboardShortcuts
{
	public class KeyboardShortcutTests
	{
		private const KeyModifiers Ctrl = KeyModifiers.LeftControl;

		/// <summary>A key going down and up as the keyboard manager passes it on when no gadget takes it.</summary>
		private static void Press(Key _key, KeyModifiers _mods)
		{
			// KeyDown marks the key as held before ExecuteShortcut looks it up, and KeyUp releases
			// it so a later press starts clean.
			KeyboardShortcutManager.KeyDown(_key, _mods, false);
			KeyboardShortcutManager.ExecuteShortcut(null, _key, _mods);
			KeyboardShortcutManager.KeyUp(_key, KeyModifiers.None);
		}

		[Fact]
		public void A_remapped_and_saved_shortcut_loads_back_and_fires_its_command()
		{
			string dir = Path.Combine(Path.GetTempPath(), "shortcuts-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// MacroExpansion is shared, so it is set up only when no earlier test did.
			if (!MacroExpansion.IsReady())
				MacroExpansion.Initialise();
			MacroExpansion.Add("user_directory", dir);

			var hotkey = new Hotkey("Tests.OpenThing", "Tests.OpenThing", new[] { new HotkeyCombo(Key.J, Ctrl) });
			var collection = new HotkeyCollection("Shortcut tests", hotkey);
			int fired = 0;
			var shortcut = new GlobalShortcut(hotkey.Name, () => fired++);
			Assert.True(KeyboardShortcutManager.AddHotkeyCollection(collection));
			KeyboardShortcutManager.RegisterShortcut(shortcut);
			// ClearState runs after registration so the presses below start with no held keys.
			KeyboardShortcutManager.ClearState();
			try
			{
				// the user's remaps (none yet), then the key remapped in the keys dialog
				KeyboardShortcutManager.LoadRemaps();
				KeyboardShortcutManager.RemapHotkey(hotkey, new HotkeyCombo(Key.Left, Ctrl));
				// The caption spells out the remapped chord, with Ctrl for LeftControl.
				Assert.Equal("Ctrl+Left", hotkey.Caption);
				KeyboardShortcutManager.SaveRemappedHotkeysToFile();
				// the key and modifier are written under their own names
				string remaps = File.ReadAllText(Path.Combine(dir, "remapped_hotkeys.json"));
				Assert.Contains("\"Modifier\": \"LeftControl\"", remaps);
				Assert.Contains("\"Keys\": \"Left\"", remaps);

				// the next start: nothing remapped in memory, the file gives the remap back
				KeyboardShortcutManager.RemapCollection = new RemapCollection();
				// Restoring DefaultChords and an empty RemapCollection puts the hotkey back as at
				// a fresh start, so only the file can bring Ctrl+Left back.
				hotkey.Chords = hotkey.DefaultChords;
				KeyboardShortcutManager.LoadRemaps();
				Assert.Equal(new HotkeyCombo(Key.Left, Ctrl), Assert.Single(hotkey.Chords));

				// Ctrl+J no longer maps to the command, so fired stays 0.
				Press(Key.J, Ctrl);
				Assert.Equal(0, fired);
				KeyboardShortcutManager.KeyDown(Key.Left, Ctrl, false);
				// Left held with Ctrl matches the text "CTRL+Left", while the default "CTRL+J" no
				// longer does.
				Assert.True(KeyboardShortcutManager.IsComboPressed("CTRL+Left", true));
				Assert.False(KeyboardShortcutManager.IsComboPressed("CTRL+J"));
				KeyboardShortcutManager.ExecuteShortcut(null, Key.Left, Ctrl);
				KeyboardShortcutManager.KeyUp(Key.Left, KeyModifiers.None);
				Assert.Equal(1, fired);

				// mapped back to its default, the hotkey is no remap: with none left the file goes
				KeyboardShortcutManager.RemapHotkey(hotkey, new HotkeyCombo(Key.J, Ctrl));
				// Mapping back to the default chord clears IsRemapped and leaves no remaps, so
				// saving removes the file.
				Assert.False(hotkey.IsRemapped);
				KeyboardShortcutManager.SaveRemappedHotkeysToFile();
				Assert.False(File.Exists(Path.Combine(dir, "remapped_hotkeys.json")));
			}
			finally
			{
				// Undoes the static registrations so later tests see none of these hotkeys or
				// remaps.
				KeyboardShortcutManager.UnregisterShortcut(shortcut);
				KeyboardShortcutManager.RemoveHotkeyCollection(collection);
				KeyboardShortcutManager.RemapCollection = new RemapCollection();
				KeyboardShortcutManager.ClearState();
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void A_user_without_remaps_does_not_get_the_previous_users_remaps()
		{
			// Two separate user folders stand for two users on one machine.
			string first = Path.Combine(Path.GetTempPath(), "shortcuts-" + Guid.NewGuid().ToString("N"));
			string second = Path.Combine(Path.GetTempPath(), "shortcuts-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(first);
			Directory.CreateDirectory(second);
			if (!MacroExpansion.IsReady())
				MacroExpansion.Initialise();

			var open = new Hotkey("Tests.OpenOther", "Tests.OpenOther", new[] { new HotkeyCombo(Key.J, Ctrl) });
			var close = new Hotkey("Tests.CloseOther", "Tests.CloseOther", new[] { new HotkeyCombo(Key.K, Ctrl) });
			var collection = new HotkeyCollection("Shortcut user tests", open, close);
			Assert.True(KeyboardShortcutManager.AddHotkeyCollection(collection));
			try
			{
				// the first user remaps one key and saves
				MacroExpansion.Add("user_directory", first);
				KeyboardShortcutManager.LoadRemaps();
				KeyboardShortcutManager.RemapHotkey(open, new HotkeyCombo(Key.Left, Ctrl));
				KeyboardShortcutManager.SaveRemappedHotkeysToFile();
				Assert.Contains("Tests.OpenOther", File.ReadAllText(Path.Combine(first, "remapped_hotkeys.json")));

				// the second user, who has no remaps file, remaps another key and saves
				MacroExpansion.Add("user_directory", second);
				KeyboardShortcutManager.LoadRemaps();
				// Loading from a folder with no file must put open back to its default Ctrl+J
				// rather than keep the first user's remap.
				Assert.Equal(new HotkeyCombo(Key.J, Ctrl), Assert.Single(open.Chords));
				KeyboardShortcutManager.RemapHotkey(close, new HotkeyCombo(Key.Right, Ctrl));
				KeyboardShortcutManager.SaveRemappedHotkeysToFile();

				string remaps = File.ReadAllText(Path.Combine(second, "remapped_hotkeys.json"));
				Assert.Contains("\"Keys\": \"Right\"", remaps);
				// The second user's file holds only their own remap.
				Assert.DoesNotContain("Tests.OpenOther", remaps);
			}
			finally
			{
				KeyboardShortcutManager.RemoveHotkeyCollection(collection);
				KeyboardShortcutManager.RemapCollection = new RemapCollection();
				KeyboardShortcutManager.ClearState();
				Directory.Delete(first, true);
				Directory.Delete(second, true);
			}
		}
	}
}
