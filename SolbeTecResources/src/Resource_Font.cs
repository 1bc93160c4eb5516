/*
 * Enums for font interpreter, hinting, glyph operation flags, fixed-point rounding, kerning and
 * anti-aliasing, plus two tile map event delegates; none of these types holds logic.
 */
using System;
using SolbeTec.Inspector;
using SolbeTec.Inspector.Attributes;

namespace SolbeTec.Resources;

public enum eFontInterpreter
{
	TrueType40,
	TrueType35
}

public enum eFontHinting
{
	Normal,
	Mono,
	[Inspector.Title("Normal + BuiltIn Hinting")]
	Light
}

/// <summary>
/// Bit flags that may be OR'd together. Default is zero, so it sets no bit, and HasFlag(Default) is
/// true for every value.
/// </summary>
[Flags]
[InspectorFlagDefault]
public enum eGlyphOperations
{
	[InspectorUnique]
	Default = 0b0,
	DisableHinting = 0b1,
	[Title("Disable Normal Hinting")]
	DisableAutoHinting = 0b10,
	[Title("Prefer Normal Hinting")]
	PreferAutoHinting = 0b100,
	[Title("Warping")]
	Warping = 0b1000,
	NoScale = 0b10000
}

public delegate void TileMapChanged(TileMap _sender);
public delegate void TileMapRestored(TileMap _sender, object _userData);

public enum eFixedPointRounding
{
	Floor,
	Round,
	Ceil
}

public enum eApplyKerning
{
	On, Off
}

public enum eAntiAliasMode
{
	Mono, Normal
}
