// Stand-in for the SharpFont binding: the enums callers use, with FreeType's values.
using System;

namespace SharpFont
{
	/// <summary>
	/// Only two of FreeType's error codes are named here; other codes still cast to Error, unnamed.
	/// </summary>
	public enum Error
	{
		Ok = 0x00,
		ExecutionTooLong = 0x1d,
	}

	[Flags]
	public enum StyleFlags
	{
		None = 0,
		Italic = 1,
		Bold = 2,
	}

	[Flags]
	public enum FaceFlags : long
	{
		None = 0,
		Scalable = 1 << 0,
		FixedWidth = 1 << 2,
		Kerning = 1 << 6,
		MultipleMasters = 1 << 8,
		Tricky = 1 << 13,
	}

	[Flags]
	public enum LoadFlags
	{
		Default = 0,
		NoScale = 1 << 0,
		NoHinting = 1 << 1,
		ForceAutohint = 1 << 5,
		NoAutohint = 1 << 15,
	}

	public enum LoadTarget
	{
		Normal = 0,
		Light = 1 << 16,
		Mono = 2 << 16,
		Lcd = 3 << 16,
		VerticalLcd = 4 << 16,
	}

	public enum RenderMode
	{
		Normal = 0,
		Light,
		Mono,
		Lcd,
		VerticalLcd,
		Sdf,
	}

	public enum KerningMode
	{
		Default = 0,
		Unfitted,
		Unscaled,
	}
}

namespace SharpFont.TrueType
{
	public enum PlatformId : ushort
	{
		AppleUnicode = 0,
		Macintosh = 1,
		Iso = 2,
		Microsoft = 3,
		Custom = 4,
		Adobe = 7,
	}
}
