using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;

namespace SolbeTec.KeyboardShortcuts.Serialization;

/// <summary>
/// Converts a remap file from the older editor into new Hotkey entries. Entries that cannot be
/// mapped are skipped and logged, and no exception leaves the public method.
/// </summary>
public class OldFormatHotkeyDeserializer
{
	/// <summary>
	/// Returns an empty list if anything throws: a missing or empty file, bad JSON, or JSON that
	/// reads as null. A missing "input" array also ends up in the catch, so nothing partial is ever
	/// returned.
	/// </summary>
	public IReadOnlyList<Hotkey> LoadOldHotkeysFromFile(string path)
	{
		try
		{
			// Load file data and turn it into individual entries
			var json = LoadOldHotkeyData(path);
			
			// Convert entries into new format
			var newHotkeys = CreateHotkeysFromOldHotkeyData(json.input, path);
			return newHotkeys;
		}
		catch (Exception ex)
		{
			// Only the message is logged, without the stack, so one broken file costs the user
			// their old remaps and nothing more.
			Log.WriteLine(eLog.Critical,
				$"Error loading hotkeys from file '{path}' - {ex.Message}");
		}
		
		// Return this if we failed or have no hotkeys available
		return new List<Hotkey>();
	}

	/// <summary>
	/// JsonSerializer can return null for the literal JSON "null", so that case is thrown here and
	/// logged by the caller like any other failure.
	/// </summary>
	private OldHotkeyData LoadOldHotkeyData(string path)
	{
		var data = JsonSerializer.Deserialize<OldHotkeyData>(ReadJson(path));
		if (data == null)
		{
			throw new Exception($"JSON read from {path} was null");
		}
		
		return data;
	}

	/// <summary>
	/// Output order follows the file. Duplicate commands are kept as separate hotkeys, and several
	/// old names can map to the same new name.
	/// </summary>
	private IReadOnlyList<Hotkey> CreateHotkeysFromOldHotkeyData(
		IReadOnlyList<OldHotkeyData.OldHotkeyDataEntry> data,
		string file)
	{
		var hotkeys = new List<Hotkey>();
		foreach (var entry in data)
		{
			var commandName = entry.Command;
			if (string.IsNullOrEmpty(commandName))
			{
				// Some hotkeys are empty, could be left over from previous iterations of the file?
				continue;
			}
			
			// Try to convert hotkey's name to new name
			var newCommandName = OldHotkeyData.ConvertOldNameToNewName(commandName);
			// A null result here means the old name has no entry in the lookup table.
			if (string.IsNullOrEmpty(newCommandName))
			{
				Log.WriteLine(eLog.Critical,
					$"Skipped hotkey '{commandName}' when converting old user remaps to new format - no matching new hotkey exists");
				continue;
			}

			var commandArgs = string.Empty;
			
			// Try to convert combo string (i.e. "CTRL+SHIFT+A") into key presses
			var comboString = entry.Combo;
			// A missing or unconvertible combo still adds the hotkey, just with no key combos, so
			// the command stays in the list even when its keys were lost.
			HotkeyCombo combo = null;
			if (!string.IsNullOrEmpty(comboString))
			{
				combo = ConvertOldComboStringToKeyPress(comboString, file);
			}

			hotkeys.Add(new Hotkey(newCommandName, commandArgs, combo != null ? new[] { combo } : Array.Empty<HotkeyCombo>()));
		}

		return hotkeys;
	}

	/// <summary>
	/// Returns null and logs when the text does not come down to exactly one main key. For example
	/// "CTRL+SHIFT+A" gives A with Control|Shift, while "CTRL+A+B" keeps two keys and fails.
	/// </summary>
	private HotkeyCombo ConvertOldComboStringToKeyPress(string comboString, string file)
	{
		// Get rid of any modifiers and pull them out into an actual list, if they exist. This also automatically gets rid of any duplicate keys
		var keysOld = OldStringFormatToKeys(comboString).ToList();
		// This is a fixed copy to iterate over, because keysOld is changed inside the loop.
		var keysOld2 = new List<Key>(keysOld).ToList();

		// Grab modifier keys out into a list
		var modifiers = KeyModifiers.None;
		foreach (var key in keysOld2)
		{
			var keyModifier = KeyModifiers.None;
			if (key is Key.LeftControl or Key.RightControl)
			{
				keyModifier |= KeyModifiers.Control;
			}
			if (key is Key.LeftShift or Key.RightShift)
			{
				keyModifier |= KeyModifiers.Shift;
			}
			if (key is Key.LeftAlt or Key.RightAlt)
			{
				keyModifier |= KeyModifiers.Alt;
			}
			if (key is Key.LeftWindows or Key.RightWindows)
			{
				// Both Meta keys become the Meta modifier, and the old "Command" token maps to
				// LeftWindows.
				keyModifier |= KeyModifiers.Meta;
			}

			if (keyModifier == KeyModifiers.None)
			{
				continue;
			}
			
			// Remove the key from the output if it was a modifier
			keysOld.Remove(key);

			// Add the modifier to the list of modifiers we found
			modifiers |= keyModifier;
		}

		// A combo made of a single modifier, such as "SHIFT", would end up with no main key. The
		// modifier is put back as the key, and it keeps its own flag too, giving LeftShift with
		// Shift. Two modifiers alone, such as "CTRL+SHIFT", still fail.
		if (keysOld.Count == 0 && keysOld2.Count == 1)
		{
			// If we only had a single key pressed in the combo, then it ended up being a
			// modifier, meaning the hotkey only requests a modifier key! Don't want empty lists
			// here so just put the modifier back in the output list
			keysOld.Add(keysOld2[0]);
		}

		if (keysOld.Count == 1)
		{
			return new HotkeyCombo(keysOld[0], modifiers);
		}

		Log.WriteLine(eLog.Critical, $"Failed converting old hotkey format to new format in file '{file}' - " +
		                          $"'{comboString}' cannot be converted");
		return null;
	}

	/// <summary>
	/// The set removes duplicates, so "ALT+Option" yields one LeftAlt. The output is sorted by enum
	/// value, not by position in the text.
	/// </summary>
	private IReadOnlyList<Key> OldStringFormatToKeys(string combo)
	{
		var keys = new SortedSet<Key>();

		// Work around weird old platform tag remover
		combo = "+" + combo + "+";
			
		// Grab all direct key presses, i.e. "A"
		var allKeyNames = Enum.GetNames(typeof(Key));
		// Matching is case-sensitive and uses enum member names exactly, so "a" will not match
		// Key.A. The upper-case aliases below cover the old spellings.
		foreach (var key in allKeyNames)
		{
			if (combo.Contains("+" + key + "+"))
			{
				// Enum.TryParse also accepts numeric text. Only names returned by GetNames reach
				// here, so the parse is expected to succeed.
				if (Enum.TryParse(key, false, out Key parsedKey))
				{
					keys.Add(parsedKey);
				}
			}
		}
			
		// Grab modifiers, i.e. "SHIFT"
		if (combo.Contains("+Command+"))
		{
			keys.Add(Key.LeftWindows);
		}
		if (combo.Contains("+CTRL+"))
		{
			keys.Add(Key.LeftControl);
		}
		if (combo.Contains("+ALT+"))
		{
			keys.Add(Key.LeftAlt);
		}
		if (combo.Contains("+Option+"))
		{
			keys.Add(Key.LeftAlt);
		}
		if (combo.Contains("+SHIFT+"))
		{
			keys.Add(Key.LeftShift);
		}
		// And non-modifier aliases, i.e. "Del"
		if (combo.Contains("+SPACE+"))
		{
			keys.Add(Key.Space);
		}
		if (combo.Contains("+Del+"))
		{
			keys.Add(Key.Delete);
		}
		if (combo.Contains("+Backspace+"))
		{
			keys.Add(Key.BackSpace);
		}

		return keys.ToList();
	}
		
	/// <summary>
	/// Throws on a null or empty path, a missing file or an empty file. The caller turns each of
	/// these into a logged empty result.
	/// </summary>
	private string ReadJson(string path)
	{
		// Check path validity
		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentNullException(nameof(path)); 
		}

		if (!System.IO.File.Exists(path))
		{
			throw new ArgumentException("Given file doesn't exist.");
		}

		// Load file data
		var json = "";
		using (var sr = new System.IO.StreamReader(path))
		{
			json = sr.ReadToEnd();
		}
		if (string.IsNullOrEmpty(json))
		{
			throw new Exception($"JSON read from {path} was empty");
		}

		return json;
	}
}
