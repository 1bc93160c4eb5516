/*
 * Reads a JSON file holding an array of hotkey entries and turns it into Hotkey objects in two
 * passes. LoadHotkeyData parses each entry into HotkeyData with local helper functions. It
 * collects per-entry exceptions, so one bad entry is skipped and logged rather than ending the
 * load. CreateHotkeysFromHotkeyData then converts each combo's key and modifier strings into enum
 * values and drops combos that fail to convert. A missing, empty or unreadable file yields an
 * empty list, but malformed JSON or a non-array root is not caught here and reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SolbeTec.Core.Utils;
using OSPlatform = Core.CoreOS.System.Platform;
using SolbeTecInputKeyModifiers = Core.CoreOS.Input.KeyModifiers;

namespace SolbeTec.KeyboardShortcuts.Serialization
{
	public class HotkeyDeserializer
	{
		/// <summary>
		/// Used when parsing the file in LoadHotkeyData, so the file may carry comments and
		/// trailing commas.
		/// </summary>
		private JsonDocumentOptions _documentOptions = new()
		{
			AllowTrailingCommas = true,
			CommentHandling = JsonCommentHandling.Skip,
		};

		private JsonSerializerOptions _serializerOptions = new()
		{
			AllowTrailingCommas = true,
			ReadCommentHandling = JsonCommentHandling.Skip,
		};

		public JsonDocumentOptions DocumentOptions
		{
			get => _documentOptions;
			set => _documentOptions = value;
		}

		public JsonSerializerOptions SerializerOptions
		{
			get => _serializerOptions;
			set => _serializerOptions = value;
		}

		public List<Hotkey> LoadHotkeysFromFile(string path)
		{
			IReadOnlyList<HotkeyData> data = LoadHotkeyData(path);
			return CreateHotkeysFromHotkeyData(data, @path);
		}

		private IReadOnlyList<HotkeyData> LoadHotkeyData(string path)
		{
			// Shadows the static helper of the same name inside this method. A missing property
			// throws KeyNotFoundException from GetProperty, a non-string value throws
			// InvalidOperationException, and null or "" is reported as a JsonException; the entry
			// loop catches all three.
			string GetRequiredStringProperty(JsonElement element, string propertyName)
			{
				string value = element.GetProperty(propertyName).GetString();
				if (string.IsNullOrEmpty(value))
				{
					throw new JsonException($"Required property '{propertyName}' was not provided");
				}

				return value;
			}

			// Unlike GetOptionalStringArrayProperty, a null element here fails the whole property
			// instead of being dropped, and a non-array value makes EnumerateArray throw.
			IReadOnlyList<string> GetRequiredStringArrayProperty(JsonElement element, string propertyName)
			{
				List<string?> stringList;
				stringList = GetRequiredProperty(element, propertyName)
					.EnumerateArray()
					.Select(it => it.GetString())
					.ToList();
				if (stringList.Any(it => it == null))
				{
					throw new JsonException($"Value in required property '{propertyName}' was null");
				}

				return stringList.Where(it => it != null)
					.Select(it => it!)
					.ToList();
			}

			// Accepts "Keys": "X" as a one-item list or "Keys": ["X", "Y"] as a two-item list; a
			// number, object or bool throws.
			IReadOnlyList<string> GetRequiredStringOrStringArrayProperty(JsonElement element, string propertyName)
			{
				JsonElement value = GetRequiredProperty(element, propertyName);

				switch (value.ValueKind)
				{
					case JsonValueKind.String:
						return new List<string> { GetRequiredStringProperty(element, propertyName) };
					case JsonValueKind.Array:
						return GetRequiredStringArrayProperty(element, propertyName);
					default:
						throw new JsonException("nameof(property)");
				}
			}

			// A missing property, JSON null or an empty string all give an empty list. Arrays go
			// through GetOptionalStringArrayProperty, so ["X", null] yields ["X"].
			IReadOnlyList<string> GetOptionalStringOrStringArrayProperty(JsonElement element, string propertyName)
			{
				JsonElement? nullableValue = GetOptionalProperty(element, propertyName);
				if (!nullableValue.HasValue)
				{
					return new List<string>();
				}

				JsonElement value = nullableValue.Value;

				switch (value.ValueKind)
				{
					case JsonValueKind.String:
						return GetString();
					case JsonValueKind.Array:
						return GetStringArray();
					default:
						throw new JsonException("Property property was not of expected typeString or String Array");
				}

				IReadOnlyList<string> GetString()
				{
					string value = GetOptionalStringProperty(element, propertyName);
					if (string.IsNullOrEmpty(value))
					{
						return new List<string>();
					}

					return new List<string> { value };
				}

				IReadOnlyList<string> GetStringArray()
				{
					return GetOptionalStringArrayProperty(element, propertyName);
				}
			}

			// Throws KeyNotFoundException when the property is absent and JsonException when it is
			// JSON null, so callers always get a non-null element.
			JsonElement GetRequiredProperty(JsonElement element, string propertyName)
			{
				JsonElement property = element.GetProperty(propertyName);
				if (property.ValueKind == JsonValueKind.Null)
				{
					throw new JsonException($"Required property '{propertyName} was not provided'");
				}

				return property;
			}

			// An absent property means false; a present null or non-bool value makes GetBoolean
			// throw InvalidOperationException, which skips the entry.
			bool GetOptionalBoolProperty(JsonElement element, string propertyName)
			{
				if (!element.TryGetProperty(propertyName, out JsonElement property))
				{
					return false;
				}

				return property.GetBoolean();
			}

			// Accepts "Combo": [{...}, {...}]; any non-object element aborts the whole combo list
			// and so the entry.
			IReadOnlyList<HotkeyData.HotkeyCombo> GetKeyPressesFromArrayProperty(JsonElement arrayProperty)
			{
				var result = new List<HotkeyData.HotkeyCombo>();
				foreach (JsonElement property in arrayProperty.EnumerateArray())
				{
					if (property.ValueKind != JsonValueKind.Object)
						throw new JsonException("Invalid KeyCombo entry - expected a Json object");

					var combo = GetKeyPressFromObjectProperty(property);
					result.Add(combo);
				}
				return result;
			}

			// An absent or null Modifier stays null and later converts to no modifiers, while Keys
			// is required.
			HotkeyData.HotkeyCombo GetKeyPressFromObjectProperty(JsonElement property)
			{
				string modifier = GetOptionalStringProperty(property, "Modifier");
				return new HotkeyData.HotkeyCombo(GetRequiredStringOrStringArrayProperty(property, "Keys"))
				{
					Modifier = modifier
				};
			}

			// Filled by the entry loop and only logged after every entry has been tried.
			var exceptions = new List<Exception>();
			string json;
			// Read failures (null or empty path, missing file, empty content) are logged at
			// verbose level and produce no hotkeys instead of an exception.
			try
			{
				json = ReadJson(path);
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Verbose, $"Error loading hotkey data from file '{@path}' - {e.Message}");
				return Array.Empty<HotkeyData>();
			}

			var data = new List<HotkeyData>();
			using JsonDocument document = JsonDocument.Parse(json, DocumentOptions);
			JsonElement root = document.RootElement;

			// EnumerateArray needs an array root and throws InvalidOperationException otherwise.
			foreach (JsonElement value in root.EnumerateArray())
			{
				string name;
				// An entry without a non-empty Name is skipped.
				try
				{
					name = GetRequiredStringProperty(value, "Name");
				}
				catch (Exception ex)
				{
					exceptions.Add(ex);
					continue;
				}

				// Description, Location, IsUnlisted and Localisation are read inside a try, so a
				// wrongly typed value there skips the entry rather than failing the whole load.
				string description;
				IReadOnlyList<string> location;
				bool isUnlisted;
				string localisation;
				try
				{
					description = GetOptionalStringProperty(value, "Description");
					location = GetOptionalStringOrStringArrayProperty(value, "Location");

					isUnlisted = GetOptionalBoolProperty(value, "IsUnlisted");

					localisation = GetOptionalStringProperty(value, "Localisation");
				}
				catch (Exception ex)
				{
					exceptions.Add(ex);
					continue;
				}

				// Stays null when "Combo" is absent or JSON null, and becomes an empty list when
				// the entry is built.
				IReadOnlyList<HotkeyData.HotkeyCombo> combo = null;

				JsonElement? comboProperty = GetOptionalProperty(value, "Combo");
				if (comboProperty != null)
				{
					try
					{
						var comboPropertyValue = comboProperty.Value;
						
						// A single object is wrapped in a one-item list, so both shapes produce
						// the same data.
						switch (comboPropertyValue.ValueKind)
						{
							case JsonValueKind.Array:
								combo = GetKeyPressesFromArrayProperty(comboPropertyValue);
							break;
							case JsonValueKind.Object:
								combo = new List<HotkeyData.HotkeyCombo> { GetKeyPressFromObjectProperty(comboPropertyValue) };
							break;
							default:
								throw new JsonException($"Invalid KeyCombo entry - expected a Json array or object");
						}
					}
					catch (Exception ex)
					{
						exceptions.Add(ex);
						continue;
					}
				}

				data.Add(new HotkeyData(name)
				{
					Description = description,
					Location = location,
					Combo = combo ?? new List<HotkeyData.HotkeyCombo>(),
					IsUnlisted = isUnlisted,
					Localisation = localisation
				});
			}

			foreach (var ex in exceptions)
			{
				Log.WriteLine(eLog.Verbose, $"Error loading hotkey data from file '{@path}' - {ex.Message}");
			}

			return data;
		}

		private List<Hotkey> CreateHotkeysFromHotkeyData(IReadOnlyList<HotkeyData> data, string file)
		{
			var loadedHotkeys = new List<Hotkey>();
			// Each HotkeyData yields exactly one Hotkey, even when none of its combos convert; its
			// key-press list is then empty.
			foreach (var hotkey in data)
			{
				var keyPresses = new List<HotkeyKeyPress>();
				foreach (var combo in hotkey.Combo)
				{
					// Failed conversions return null and have already been logged, so they are
					// simply left out here.
					var keyPress = ConvertJsonStringToKeyPress(combo.Keys, combo.Modifier, file);
					if (keyPress.HasValue)
					{
						keyPresses.Add(keyPress.Value);
					}
				}

				loadedHotkeys.Add(new Hotkey(hotkey.Name, hotkey.Description, keyPresses)
				{
					IsUnlisted = hotkey.IsUnlisted,
					Locations = hotkey.Location,
					Localisation = hotkey.Localisation
				});
			}

			return loadedHotkeys;
		}

		private HotkeyKeyPress? ConvertJsonStringToKeyPress(IReadOnlyList<string> keyStrings, string modifierString, string file)
		{
			// Only the first key is used; extra keys in a "Keys" array are ignored. An empty array
			// fails to convert and drops the key press.
			var firstKey = keyStrings.FirstOrDefault();
			// Both conversions run before the check, so an invalid key and an invalid modifier are
			// each logged.
			var keyConversionResult = ConvertKeyJsonToKey(firstKey, file);
			var modifierConversionResult = ConvertModifierJsonToKeyModifier(modifierString, file);
			if (!keyConversionResult.HasValue || !modifierConversionResult.HasValue)
			{
				return null;
			}

			return new HotkeyKeyPress(keyConversionResult.Value, modifierConversionResult.Value);
		}

		private HotkeyKey? ConvertKeyJsonToKey(string keyString, string file)
		{
			// This Enum.TryParse overload is case-sensitive and also accepts numeric strings. A
			// null string, from an empty Keys array, fails and returns null.
			if (Enum.TryParse(keyString, out HotkeyKey key))
			{
				return key;
			}
			
			// Failures are logged only when a log file is open.
			if (Log.LogFile != null)
			{
				Log.WriteLine(eLog.Verbose, $"Error deserializing Hotkeys in file '{file}' - " +
				                        $"Key entry {keyString} is not a valid Key");
			}
			return null;
		}

		private HotkeyModifiers? ConvertModifierJsonToKeyModifier(string modifierString, string file)
		{
			// An absent, null or empty Modifier means no modifiers rather than a failure.
			if (string.IsNullOrEmpty(modifierString))
				return HotkeyModifiers.None;
			
			// "Alt, Windows" splits into "Alt" and " Windows". Enum.TryParse tolerates the
			// surrounding spaces, and the two flags are ORed into Alt | Windows.
			string[] allModifierPaths = modifierString.Split(",");
			
			var combinedFlag = HotkeyModifiers.None;
			
			foreach (var modifierPath in allModifierPaths)
			{
				// Blank segments, as in "Alt,", are skipped.
				if (!string.IsNullOrEmpty(modifierPath.Trim()))
				{
					if (Enum.TryParse(modifierPath, out HotkeyModifiers convertedModifier))
					{
						combinedFlag |= convertedModifier;
					}
					else
					{
						if (Log.LogFile != null)
						{
							Log.WriteLine(eLog.Verbose, $"Error deserializing Hotkeys in file '{file}' - " +
							                        $"KeyModifier entry {modifierString} is not a valid KeyModifier");
						}
						// One unknown segment rejects the whole modifier string, and with it the
						// key press.
						return null;
					}
				}
			}
			return combinedFlag;
		}

		private string? ReadJson(string? path)
		{
			// Each failure here throws and is caught in LoadHotkeyData, which logs it and returns
			// no data.
			if (string.IsNullOrEmpty(path))
			{ throw new ArgumentNullException(nameof(path)); }

			if (!File.Exists(path))
			{ throw new ArgumentException("Given file doesn't exist."); }

			var json = "";
			using (var reader = new StreamReader(path!))
			{ json = reader.ReadToEnd(); }

			if (string.IsNullOrEmpty(json))
			{ throw new Exception("Json read from " + path + " was empty"); }

			return json;
		}

		#region Util

		/// <summary>
		/// Does the same checks as the local version in LoadHotkeyData and can be called from other
		/// types in the assembly.
		/// </summary>
		internal static string? GetRequiredStringProperty(JsonElement element, string propertyName)
		{
			string? value = element.GetProperty(propertyName).GetString();
			if (string.IsNullOrEmpty(value))
			{
				throw new JsonException($"Required property '{propertyName}' was not provided");
			}

			return value;
		}

		/// <summary>
		/// Returns null both when the property is absent and when it is JSON null; a non-string
		/// value makes GetString throw InvalidOperationException.
		/// </summary>
		internal static string? GetOptionalStringProperty(JsonElement element, string propertyName)
		{
			if (!element.TryGetProperty(propertyName, out JsonElement property))
				return null;
			
			return property.GetString();
		}

		/// <summary>
		/// Null entries are dropped rather than reported, and a present non-array value makes
		/// EnumerateArray throw.
		/// </summary>
		internal static IReadOnlyList<string> GetOptionalStringArrayProperty(JsonElement element, string propertyName)
		{
			JsonElement? combo = GetOptionalProperty(element, propertyName);
			if (combo == null)
				return new List<string>();
			
			return combo
				.Value.EnumerateArray()
				.Select(it => it.GetString())
				.Where(it => it != null)
				.Select(it => it!)
				.ToList();
		}

		/// <summary>
		/// Treats an explicit JSON null like an absent property, so optional fields may be written
		/// either way.
		/// </summary>
		internal static JsonElement? GetOptionalProperty(JsonElement element, string propertyName)
		{
			if (!element.TryGetProperty(propertyName, out JsonElement property))
			{
				return null;
			}

			if (property.ValueKind == JsonValueKind.Null)
			{
				return null;
			}

			return property;
		}

		#endregion Util
	}
}
