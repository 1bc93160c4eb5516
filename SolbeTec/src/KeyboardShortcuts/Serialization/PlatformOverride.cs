/*
 * Turns a platform name and a list of hotkey combos into a PlatformOverride, either from a parsed
 * GM record or from a plain string. TryFromGmRecord returns null if either property is missing,
 * has the wrong node type, any combo fails to parse, or the platform name is unknown. Both
 * factories map the name through TryGetPlatformTypeFromString.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GMSCJsonTree;
using GMSCLibrary;

namespace SolbeTec.KeyboardShortcuts.Serialization;

[DataContract]
public class PlatformOverride
{
	// This is for the kind of resource this .gmsc file is
	public const int GMSCVersion = 0;
	[GMSCTypeTag]
	string resourceType { get; }
	public const string DollarTag = "$PlatformOverride";

	public enum PlatformType
	{
		Windows,
		MacOs,
		Linux
	}

	public PlatformType Platform { get; init; }
	public IReadOnlyList<HotkeyCombo> Combos { get; init; }

	public const string ComboProperty = "Combo";
	/// <summary>
	/// The record key for the platform is "Platform", the property's own name, while combos are
	/// read under "Combo".
	/// </summary>
	private const string PlatformProperty = nameof(Platform);

	private const string Windows = "windows";
	private const string MacOs = "macos";
	private const string Linux = "linux";

	public static PlatformOverride TryFromGmRecord(GMRecord record)
	{
		if (!record.TryFindValueOf(PlatformProperty, out var platformNode)) { return null; }
		if (!record.TryFindValueOf(ComboProperty, out var combosArrayNode)) { return null; }

		if (platformNode is not GMString platformGmString
		    || combosArrayNode is not GMArray combosArray)
		{
			return null;
		}

		var combos = combosArray.Select(node =>
		{
			if (node is not GMRecord gmRecord)
			{
				return null;
			}

			return HotkeyCombo.TryFromGmRecord(gmRecord);
		}).ToList();

		// One bad element rejects the whole override rather than keeping the good combos; a
		// non-record element counts as bad because it maps to null.
		if (combos.Any(chord => chord == null))
		{
			return null;
		}

		if (!TryGetPlatformTypeFromString((string)platformGmString, out var platformType))
		{
			return null;
		}
		
		return new PlatformOverride(platformType, combos);
	}

	public static bool TryFromPlatformStringAndCombos(string platform,
		IReadOnlyList<HotkeyCombo> combos, out PlatformOverride platformOverride)
	{
		platformOverride = null;
		if (!TryGetPlatformTypeFromString(platform, out var platformType))
		{
			return false;
		}
		platformOverride = new PlatformOverride(platformType, combos);
		return true;
	}

	public PlatformOverride(PlatformType platform, IReadOnlyList<HotkeyCombo> combos)
	{
		Platform = platform;
		Combos = combos;
	}

	private static bool TryGetPlatformTypeFromString(string platform, out PlatformType platformType)
	{
		platformType = PlatformType.Windows;
		// Matching ignores case, so "MacOS" and "macos" both give MacOs; the Windows value set
		// first is what platformType holds when false is returned.
		switch (platform.ToLower())
		{
			case Windows:
				platformType = PlatformType.Windows;
				return true;
			case MacOs:
				platformType = PlatformType.MacOs;
				return true;
			case Linux:
				platformType = PlatformType.Linux;
				return true;
			default:
				return false;
		}
	}
}
