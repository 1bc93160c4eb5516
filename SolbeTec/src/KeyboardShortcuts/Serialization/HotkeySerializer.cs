/*
 * Turns Hotkey objects into HotkeyData records and writes them to a file as indented JSON. Each
 * key press becomes a combo with a single key name and a comma-separated modifier string, the
 * shape HotkeyDeserializer reads back. Only the name, description and key presses are carried
 * over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolbeTec.Core.Utils;
using OSPlatform = Core.CoreOS.System.Platform;
using SolbeTecInputKeyModifiers = Core.CoreOS.Input.KeyModifiers;

namespace SolbeTec.KeyboardShortcuts.Serialization;

public class HotkeySerializer
{
	/// <summary>
	/// WhenWritingDefault leaves out null and default-valued properties, such as a Modifier that
	/// could not be converted to names.
	/// </summary>
	private JsonSerializerOptions _options = new()
	{
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
	};

	public JsonSerializerOptions Options
	{
		get => _options;
		set => _options = value;
	}
	
	/// <summary>
	/// Any exception from conversion, file creation or writing is logged at verbose level and
	/// reported as false.
	/// </summary>
	public bool SaveHotkeysToFile(string path, IReadOnlyList<Hotkey> hotkeys)
	{
		try
		{
			var data = CreateHotkeyDataFromHotkeys(hotkeys);

			SaveHotkeyData(path, data);
			return true;
		}
		catch (Exception e)
		{
			Log.WriteLine(eLog.Verbose, $"Error saving hotkeys to file '{path}' - {e.Message}");
			return false;
		}
	}

	private void SaveHotkeyData(string path, IReadOnlyList<HotkeyData> data)
	{
		if (string.IsNullOrEmpty(path))
		{ throw new ArgumentNullException(nameof(path)); }

		// The stream that File.Create returns is closed at once so the StreamWriter below can open
		// the file.
		if (!File.Exists(path))
		{ File.Create(path).Close(); }

		string serializedData = JsonSerializer.Serialize(data, Options);

		// A StreamWriter opened this way replaces any existing content.
		using (var writer = new StreamWriter(path))
		{ writer.Write(serializedData); }

	}
	private IReadOnlyList<HotkeyData> CreateHotkeyDataFromHotkeys(IReadOnlyList<Hotkey>hotkeys)
	{
		var dataList = new List<HotkeyData>();
		foreach (var hotkey in hotkeys)
		{
			string key = string.Empty;
			string modifier = string.Empty;
			var hotkeyCombo = new List<HotkeyData.HotkeyCombo>();
			foreach (var keyPress in hotkey.KeyPresses)
			{
				key = ConvertKeyToJSONString(keyPress.Key);
				modifier = ConvertKeyModifiersToJSONString(keyPress.Modifiers);
				// The key goes in a one-item list because the file format takes either a single
				// key or an array.
				hotkeyCombo.Add(new HotkeyData.HotkeyCombo(new List<string>{key}){Modifier = modifier});
			}

			dataList.Add(new HotkeyData(hotkey.Name)
			{
				Description = hotkey.Description,
				Combo = hotkeyCombo
			});
		}

		return dataList;
	}

	// WARN: Very tightly coupled to the IDE's expectations
	private string? ConvertKeyToJSONString(HotkeyKey key)
	{
		if (key == HotkeyKey.Alt)
		{
			return OSPlatform.OSType == global::Core.CoreOS.System.OSType.Windows ? HotkeyKey.Alt.ToString() : HotkeyKey.Alt.ToString();
		}

		if (key == HotkeyKey.Windows)
		{
			return OSPlatform.OSType == global::Core.CoreOS.System.OSType.Windows ? HotkeyKey.Windows.ToString() : HotkeyKey.Windows.ToString();
		}

		// Returns the enum member name, which Enum.TryParse in the deserializer maps back to the
		// same key.
		return key.ToString();
	}

	// WARN: Very tightly coupled to the IDE's expectations
	// Modifiers can be a combination of several values
	private string? ConvertKeyModifiersToJSONString(HotkeyModifiers modifiers)
	{
		string modifierList = string.Empty;

		// None is written using the None name of the Core input KeyModifiers enum rather than this
		// enum's own.
		if (modifiers == HotkeyModifiers.None)
		{
			return SolbeTecInputKeyModifiers.None.ToString();
		}

		// Enum.GetValues returns members in ascending value order, so set flags are listed in that
		// order. Each matched flag is XORed out of modifiers so that leftover bits can be detected
		// below.
		foreach (HotkeyModifiers flag in Enum.GetValues<HotkeyModifiers>())
		{
			if (flag != HotkeyModifiers.None && (modifiers & flag) == flag)
			{
				if (flag == HotkeyModifiers.Alt)
				{
					modifierList += OSPlatform.OSType == global::Core.CoreOS.System.OSType.Windows
						? HotkeyModifiers.Alt.ToString() + ", "
						: HotkeyModifiers.Alt.ToString() + ", ";
					modifiers ^= flag;
				}
				else if (flag == HotkeyModifiers.Windows)
				{
					modifierList += OSPlatform.OSType == global::Core.CoreOS.System.OSType.Windows
						? HotkeyModifiers.Windows.ToString() + ", "
						: HotkeyModifiers.Windows.ToString() + ", ";
					modifiers ^= flag;
				}
				else
				{
					modifierList += flag.ToString() + ", ";
					modifiers ^= flag;
				}
			}
		}

		// Bits left after every named flag has been removed cannot be written as names, so null is
		// returned.
		if (modifiers > HotkeyModifiers.None)
		{
			return null;
		}

		// Strips the trailing ", " left by the last appended flag.
		modifierList = modifierList.Trim(new[] { ',', ' ' });
		return modifierList;
	}
}
