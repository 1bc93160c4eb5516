/*
 * Models a named keyboard action with its default and current key combos, tests those combos
 * against live keyboard state, and converts the action to and from a GM JSON record. The
 * constructor stores the initial combos as the defaults, and Remap replaces only the current ones,
 * so IsRemapped can compare the two. The static IsPressed and IsHeld look a hotkey up by name
 * through KeyboardShortcutManager and return false for unknown names. TryFromGmRecord needs name,
 * description and combos, uses a single override for the current OS if one exists, and fills in
 * defaults for the optional fields.
 */
using System.Linq;
using Core.CoreOS.System;
using System;
using System.Collections.Generic;
namespace SolbeTec.KeyboardShortcuts;

using System.Runtime.Serialization;
using GMSCJsonTree;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCLibrary;
using Serialization;

[DataContract]
public sealed class Hotkey
{
	public const int GMSCVersion = 1;
	public const string DollarTag = "$Hotkey";
	public const string NameProperty = "Name";
	public const string DescriptionProperty = "Description";
	public const string ComboProperty = "Combo";
	public const string LocalisationProperty = "Localisation";
	public const string IsListedProperty = "IsListed";
	public const string PlatformOverridesProperty = "PlatformOverrides";
	public const string ConflictLevelProperty = "ConflictLevel";

	public string Name { get; }
	public string Description { get; }
	public IReadOnlyList<HotkeyCombo> DefaultChords { get; }
	public IReadOnlyList<HotkeyCombo> Chords { get; set; }

	/// <ignore/>
	public string Caption => IsBound ? Chords.First().ToString() : string.Empty;
	/// <ignore/>
	public bool IsBound => Chords.Any(chord => !chord.IsEmpty);
	/// <ignore/>
	public bool IsRemapped => Chords.Except(DefaultChords).Any() || DefaultChords.Except(Chords).Any();
	/// <ignore/>
	public bool IsChord => Chords.Any(combo => combo.IsChord);

	public Hotkey(string name, string description, IReadOnlyList<HotkeyCombo> chords)
	{
		Name = name;
		Description = description;
		Chords = chords;
		// DefaultChords keeps the list given at construction, and Remap assigns a new list to
		// Chords rather than editing it, so the defaults survive a remap.
		DefaultChords = Chords;
	}

	/// <summary>
	/// Overwrites the current chords to only consist of the new combo, meaning this action will no longer be triggered
	///  by any previously-set combos.
	/// </summary>
	/// <param name="_combo">The new combo to bind this hotkey to.</param>
	public void Remap(HotkeyCombo _combo) => Chords = _combo != null ? [_combo] : [];
	/// <summary>
	/// Overwrites the current chords to be the passed key presses, meaning this action will no longer be triggered
	///  by any previously-set combos.
	/// </summary>
	/// <param name="keyPresses">The new key presses to bind this hotkey to.</param>
	public void Remap(IReadOnlyList<HotkeyCombo> keyPresses) => Chords = keyPresses;

	/// <inheritdoc cref="KeyboardShortcutManager.IsHotkeyPressed(Hotkey)"/>
	public static bool IsPressed(string name)
	{
		// Matches against the combo KeyboardShortcutManager reports as current; an unregistered
		// name is reported as not pressed.
		var hotkey = KeyboardShortcutManager.GetHotkeyByName(name);
		if (hotkey is null)
			return false;
		return IsHotkeyPressed(hotkey, KeyboardShortcutManager.CurrentCombo);
	}

	/// <inheritdoc cref="KeyboardShortcutManager.IsHotkeyHeld(Hotkey)"/>
	public static bool IsHeld(string name)
	{
		var hotkey = KeyboardShortcutManager.GetHotkeyByName(name);
		if (hotkey is null)
			return false;
		// Only single, non-empty combos are tested, because a multi-step chord has no held state.
		for (int i = 0, n = hotkey.Chords.Count; i < n; i++)
		{
			var combo = hotkey.Chords[i];
			if (!combo.IsEmpty && !combo.IsChord && combo.IsHeld())
				return true;
		}
		return false;
	}

	[Obsolete("Required for Code Editor 1 support. All other uses should be through Hotkey.IsPressed(string name).")]
	public static bool IsPressedAgainstCombo(string name, HotkeyCombo combo)
	{
		var hotkey = KeyboardShortcutManager.GetHotkeyByName(name);
		if (hotkey is null)
			return false;
		return IsHotkeyPressed(hotkey, combo);
	}

	/// <summary>
	/// A chord binding must equal comboToMatch exactly, while a single binding is compared with the
	/// first key and the modifiers of comboToMatch. For example, a binding of Ctrl+S matches when
	/// comboToMatch is a single Ctrl+S press, but never when comboToMatch is itself a chord.
	/// </summary>
	internal static bool IsHotkeyPressed(Hotkey hotkey, HotkeyCombo comboToMatch)
	{
		// An empty combo never counts as a press, whatever the hotkey is bound to.
		if (comboToMatch.IsEmpty)
			return false;
		for (int i = 0, n = hotkey.Chords.Count; i < n; i++)
		{
			var combo = hotkey.Chords[i];
			if (combo.IsChord)
			{
				if (combo == comboToMatch)
					return true;
			}
			else if (!combo.IsEmpty && !comboToMatch.IsChord && combo.EqualsKeyboardState(comboToMatch.Keys[0], comboToMatch.Modifiers))
				return true;
		}
		return false;
	}
	/// <ignore/>
	public bool IsListed { get; init; } = true;
	/// <ignore/>
	public string Localisation { get; init; } = string.Empty;

	/// <summary>
	/// Groups the three fields a hotkey cannot be built without; any missing or mistyped field
	/// makes the whole parse return null.
	/// </summary>
	private record RequiredProperties
	{
		public string Name { get; }
		public string Description { get; }
		public IReadOnlyList<HotkeyCombo> Chords { get; }

		private RequiredProperties(string name, string description, IReadOnlyList<HotkeyCombo> chords)
		{
			Name = name;
			Description = description;
			Chords = chords;
		}

		public static RequiredProperties? TryFromGmRecord(GMRecord record)
		{
			if (!record.TryFindValueOf(NameProperty, out var name))
				return null;
			if (!record.TryFindValueOf(DescriptionProperty, out var description))
				return null;
			if (!record.TryFindValueOf(ComboProperty, out var combos))
				return null;

			var nameString = name as GMString;
			var descriptionString = description as GMString;
			var combosArray = combos as GMArray;

			if (nameString == null || descriptionString == null || combosArray == null)
				return null;

			// Non-record entries and combos that fail to parse become null, and one null rejects
			// the whole hotkey.
			var hotkeyChords = combosArray.Select(node => node is GMRecord record ? HotkeyCombo.TryFromGmRecord(record) : null).ToList();

			if (hotkeyChords.Any(chord => chord == null))
				return null;
			return new RequiredProperties(nameString, descriptionString, hotkeyChords!);
		}
	}

	public static Hotkey? TryFromGmRecord(GMRecord record)
	{
		var requiredProperties = RequiredProperties.TryFromGmRecord(record);
		if (requiredProperties == null)
			return null;

		var platformOverride = TryGetPlatformOverridesForCurrentPlatform(record);
		// An override replaces the base combos outright, and because the constructor copies them,
		// it also replaces the defaults.
		var chords = platformOverride == null ? requiredProperties.Chords : platformOverride.Combos;
		
		var localisation = TryGetLocalisation(record);
		var isListed = TryGetIsListed(record);
		var conflictLevel = TryGetConflictLevel(record);
		
		return new Hotkey(requiredProperties.Name,
			requiredProperties.Description,
			chords)
		{
			Localisation = localisation,
			IsListed = isListed,
			ConflictLevel = conflictLevel,
		};
	}

	/// <summary>
	/// Writes the current Chords rather than the defaults, and no PlatformOverrides, so a saved
	/// record holds the chords in effect on this platform.
	/// </summary>
	public GMRecord ToGmRecord()
	{
		var record =
			new GMRecord
			{
				{ DollarTag, GMString.Of($"v{GMSCVersion}") },
				{ NameProperty, GMString.Of(Name) },
				{ DescriptionProperty, GMString.Of(Description) },
				{
					ComboProperty, GMArray.Of(Chords.Select(combo => combo.ToGmRecord()).ToArray())
				},
				{
					LocalisationProperty, GMString.Of(Localisation)
				},
				{ IsListedProperty, GMBool.Of(IsListed)},
				{ ConflictLevelProperty, GMString.Of(ConflictLevel.ToString())},
			};
		return record;
	}

	private static PlatformOverride? TryGetPlatformOverridesForCurrentPlatform(GMRecord record)
	{
		if (!record.TryFindValueOf(PlatformOverridesProperty, out var platformOverridesChunk))
			return null;
		if (platformOverridesChunk is not GMArray gmOverridesArray)
			return null;

		var gmParsedOverrides = gmOverridesArray
			.Select(node =>
			{
				if (node is not GMRecord record)
					return null;
				return PlatformOverride.TryFromGmRecord(record);
			})
			.ToList();

		// Any OS type not listed falls back to the Windows overrides.
		var currentPlatformValue = (OSType)global::Core.CoreOS.System.Platform.PlatformProvider.OSType switch
		{
			OSType.Windows => PlatformOverride.PlatformType.Windows,
			OSType.MacOS => PlatformOverride.PlatformType.MacOs,
			OSType.Linux => PlatformOverride.PlatformType.Linux,
			_ => PlatformOverride.PlatformType.Windows,
		};

		// Overrides that failed to parse are null, so ovr?.Platform is null and they never match.
		var overridesForCurrentPlatform = gmParsedOverrides
			.Where(ovr => ovr?.Platform == currentPlatformValue)
			.ToList();
		
		// To avoid "first come, first served", if we have multiple for the same platform, we exit before trying to use
		//  any of them. It is better to just have no override than a random one.
		if (overridesForCurrentPlatform.Count == 0)
			return null;
		if (overridesForCurrentPlatform.Count > 1)
			return null;
		
		return overridesForCurrentPlatform.First();
	}

	/// <summary>
	/// A missing or non-string value gives an empty string.
	/// </summary>
	private static string TryGetLocalisation(GMRecord record)
	{
		if (!record.TryFindValueOf(LocalisationProperty, out var localisation))
			return string.Empty;

		if (localisation is not GMString gmLocalisation)
			return string.Empty;
		return gmLocalisation.Value;
	}

	/// <summary>
	/// A missing or non-boolean value leaves the hotkey listed.
	/// </summary>
	private static bool TryGetIsListed(GMRecord record)
	{
		if (!record.TryFindValueOf(IsListedProperty, out var isListed))
			return true;

		if (isListed is not GMBool gmIsListed)
			return true;
		return gmIsListed;
	}
	
	/// <summary>
	/// Comparison ignores case, so "GLOBAL" gives Global; a missing field, a non-string value or
	/// unknown text gives Local.
	/// </summary>
	private static ConflictLevel TryGetConflictLevel(GMRecord record)
	{
		if (!record.TryFindValueOf(ConflictLevelProperty, out var conflictLevel))
			return ConflictLevel.Local;
		
		if (conflictLevel is not GMString gmConflictLevel)
			return ConflictLevel.Local;
		
		return gmConflictLevel.Value.ToLowerInvariant() switch
		{
			"local" => ConflictLevel.Local,
			"global" => ConflictLevel.Global,
			_ => ConflictLevel.Local,
		};
	}
	
    /// <ignore/>
    public ConflictLevel ConflictLevel { get; set; }
	
	[GMSCTypeTag]
	private string? resourceType { get; }

	/// <summary>
	/// Only the Location field differs between v0 and v1, so removing it is the whole upgrade.
	/// </summary>
	public static VersionChangeResult? Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
	{
		// In v0, all hotkeys were stored against an explicit file.
		// In v1, we store hotkeys against a name and prioritise what path they came from.
		// So, we don't need to specify a path anymore.
		jsonTree = jsonTree.Remove("Location");
		return jsonTree;
	}
}
