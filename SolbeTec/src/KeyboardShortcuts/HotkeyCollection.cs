/*
 * Holds a set of hotkeys tagged with a source name, keyed by hotkey name ignoring case, and loads
 * and saves that set as GM JSON files. LoadFromFile parses the file, wraps the old top-level array
 * format into a record, and runs the version upgrades. It then calls TryFromGmRecord, which builds
 * each Hotkey and applies a collection-wide conflict level to hotkeys that lack their own.
 * SaveToFile writes the output of ToGmRecord and logs failures instead of throwing them.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
namespace SolbeTec.KeyboardShortcuts;

using System.Runtime.Serialization;
using GMSCJsonTree;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCLibrary;
using Core.Utils;
using Serialization;

[DataContract]
public class HotkeyCollection
{
	public const string CoreSource = "Core";
	public const string UnknownSource = "Unknown";

	public const int GMSCVersion = 1;
	public const string DollarTag = "$HotkeyCollection";
	public const string HotkeysProperty = "Hotkeys";
	public const string SourceProperty = "Source";
	public const string LocalisedNameProperty = "LocalisedName";
	public const string ConflictLevelProperty = "ConflictLevel";

    /// <ignore/>
    public string Source { get; }
    /// <ignore/>
    public IReadOnlyList<Hotkey> Hotkeys => hotkeys.Values.ToList();
	/// <ignore/>
	public string LocalisedName { get; init; } = "";

    // Cannot use Dictionaries as DataContracts, so used the equivalent List output alternative
	private readonly Dictionary<string, Hotkey> hotkeys = new(StringComparer.OrdinalIgnoreCase);

	public HotkeyCollection(string source, IReadOnlyList<Hotkey> hotkeys)
	{
		Source = source;
		// ToDictionary throws on names that differ only in case, such as "Save" and "save". When
		// that happens during LoadFromFile, the exception is caught and logged, and the load
		// returns null.
		this.hotkeys = hotkeys.ToDictionary(hotkey => hotkey.Name, hotkey => hotkey, StringComparer.OrdinalIgnoreCase);
	}

	public HotkeyCollection(string source, params Hotkey[] hotkeys)
	{
		Source = source;
		this.hotkeys = hotkeys.ToDictionary(hotkey => hotkey.Name, hotkey => hotkey, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// A null name returns null instead of throwing from the dictionary.
	/// </summary>
	public Hotkey? GetHotkeyByName(string name)
	{
		if (name is not null && hotkeys.TryGetValue(name, out var hotkey))
			return hotkey;
		return null;
	}

	public bool AddHotkey(Hotkey hotkey)
	{
		if (hotkey is null)
			return false;
		// When the name already exists, ignoring case, the stored hotkey is kept and false is
		// returned.
		return hotkeys.TryAdd(hotkey.Name, hotkey);
	}

	public bool RemoveHotkey(Hotkey hotkey)
	{
		if (hotkey is null)
			return false;
		// Removal goes by name alone, so a different instance with the same name is also removed.
		return hotkeys.Remove(hotkey.Name);
	}
	
	[GMSCTypeTag]
	private string? resourceType { get; }

	/// <summary>
	/// v0 collections had no source, so the upgrade records it as Unknown.
	/// </summary>
	public static VersionChangeResult? Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
	{
		void AddSource(string source)
		{
			jsonTree.Add(SourceProperty, GMString.Of(source));
		}
		
		AddSource(UnknownSource);
		return jsonTree;
	}

	public static HotkeyCollection? LoadFromFile(string path, out bool conversionOccurred)
	{
		conversionOccurred = false;

		if (string.IsNullOrEmpty(path) || !Path.Exists(path))
		{
			Log.WriteLine(eLog.Developer, $"Error loading hotkeys from file '{path}' - path does not exist");
			return null;
		}

		try
		{
			var hotkeysRecord = GMSCJsonReader.ParseToDynamicTree(path);

			// The hash is taken before any conversion and compared after the upgrade to set
			// conversionOccurred.
			int existingHashCode = hotkeysRecord.GetHashCode();

			GMRecord? convertedRecord;
			// A top-level array is the old layout, a bare list of hotkeys.
			if (hotkeysRecord is GMArray oldHotkeyFormat)
				convertedRecord = ConvertV0HotkeysToRecord(oldHotkeyFormat);
			else
				convertedRecord = hotkeysRecord as GMRecord;

			HotkeyUpgrading.UpgradeRecord(convertedRecord!, DollarTag);
			conversionOccurred = existingHashCode != convertedRecord!.GetHashCode();

			// Parse failures here return null without a log entry, unlike the two failure paths
			// above.
			return TryFromGmRecord(convertedRecord!);
		}
		catch (Exception exception)
		{
			Log.WriteLine(eLog.Developer, $"Error loading hotkeys from file '{path}' - {exception.Message}");
		}
		return null;
	}

	public void SaveToFile(string path)
	{
		if (string.IsNullOrEmpty(path))
			return;

		try
		{
			var gmRecord = ToGmRecord();
			var writer = new GMSCJsonWriter("Hotkey writer");
			writer.WriteTree(gmRecord);

			var directory = Path.GetDirectoryName(path);
			// The target directory is created if missing so the write does not fail for a new
			// path.
			if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
				Directory.CreateDirectory(directory);

			File.WriteAllBytes(path, writer.FileImage);
		}
		catch (Exception exception)
		{
			Log.WriteLine(eLog.Developer, $"Error saving hotkeys to file '{path}' - {exception.Message}");
		}
	}

	public static HotkeyCollection? TryFromGmRecord(GMRecord record)
	{
		if (!record.TryFindValueOf(HotkeysProperty, out var hotkeys))
			return null;
		if (!record.TryFindValueOf(SourceProperty, out var source))
			return null;

		var hotkeysArray = hotkeys as GMArray;

		if (hotkeysArray == null)
			return null;

		var sourceString = source as GMString;
		if (sourceString == null)
			return null;

		// 'ConflictLevel' is optional, and may not exist
		ConflictLevel? collectionConflictLevel = null;
		if (record.TryFindValueOf(ConflictLevelProperty, out var collectionConflictLevelNode))
		{
			// Unrecognised text is treated as if the field were absent, whereas Hotkey maps
			// unknown text to Local.
			collectionConflictLevel = collectionConflictLevelNode is GMString conflictLevelString
				? conflictLevelString.Value.ToLowerInvariant() switch
					{
						"local" => ConflictLevel.Local,
						"global" => ConflictLevel.Global,
						_ => null,
					}
				: null;
		}

		var parsedHotkeys = new List<Hotkey>();
		foreach (var hotkey in hotkeysArray)
		{
			// Non-record entries and hotkeys that fail to parse are skipped rather than failing
			// the whole collection.
			if (hotkey is not GMRecord hotkeyRecord)
				continue;

			var parsedHotkey = Hotkey.TryFromGmRecord(hotkeyRecord);
			if (parsedHotkey == null)
				continue;

			// Hotkey.TryFromGmRecord already defaulted a missing field to Local. For example, with
			// a collection level of Global, a hotkey without its own ConflictLevel becomes Global,
			// while one saying "local" stays Local.
			if (collectionConflictLevel is not null && !hotkeyRecord.ContainsFieldName(ConflictLevelProperty))
				parsedHotkey.ConflictLevel = collectionConflictLevel.Value;

			parsedHotkeys.Add(parsedHotkey);
		}

		string localisedName = string.Empty;
		if (record.TryFindValueOf(LocalisedNameProperty, out var localisedNameNode))
		{
			if (localisedNameNode is GMString localisedNameString)
				localisedName = localisedNameString.Value;
		}

		return new HotkeyCollection(sourceString, parsedHotkeys)
		{
			LocalisedName = localisedName,
		};
	}

	/// <summary>
	/// LocalisedName and the collection ConflictLevel are not written, and each hotkey writes its
	/// own ConflictLevel.
	/// </summary>
	public GMRecord ToGmRecord()
	{
		var record =
			new GMRecord
			{
				{ DollarTag, GMString.Of($"v{GMSCVersion}") },
				{ SourceProperty, GMString.Of(Source) },
				{
					HotkeysProperty, GMArray.Of(Hotkeys.Select(hotkey => hotkey.ToGmRecord()).ToArray())
				},
			};
		return record;
	}

	/// <summary>
	/// Each hotkey record is converted in place, then the same array is wrapped under Hotkeys with
	/// an empty version tag for HotkeyUpgrading.UpgradeRecord to process.
	/// </summary>
	private static GMRecord ConvertV0HotkeysToRecord(GMArray array)
	{
		var hotkeyRecord = new GMRecord();

		foreach (var node in array)
		{
			if (node is not GMRecord record)
				continue;
			ConvertHotkey(record);
		}

		hotkeyRecord.Add(DollarTag, GMString.Of(string.Empty));
		hotkeyRecord.Add(HotkeysProperty, array);
		return hotkeyRecord;
	}

	/// <summary>
	/// Adds an empty Hotkey version tag, then converts each combo and platform override record in
	/// place.
	/// </summary>
	private static void ConvertHotkey(GMRecord record)
	{
		HotkeyUpgrading.AddEmptyDollarTagToRecord(record, Hotkey.DollarTag);

		if (record.TryFindValueOf(Hotkey.ComboProperty, out var combos))
			foreach (var combo in (combos as GMArray)!)
				if (combo is GMRecord comboRecord)
					HotkeyUpgrading.ConvertCombo(comboRecord);

		if (record.TryFindValueOf(Hotkey.PlatformOverridesProperty, out var platformOverrides))
			foreach (var platformOverride in (platformOverrides as GMArray)!)
				if (platformOverride is GMRecord platformOverrideRecord)
					HotkeyUpgrading.ConvertPlatformOverride(platformOverrideRecord);
	}
}
