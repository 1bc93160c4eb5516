/*
 * Defines bit-flag enums for font styles and regex options; each member is a single bit, so values
 * combine with OR. FontStyle.Unset is a bit of its own, separate from None.
 */
using System;

namespace SolbeTec.TextEditor2.TextMate;

[Flags]
public enum FontStyle
{
	None = 0,
	Bold = 1,
	Italic = 2,
	Underline = 4,
	Strikethrough = 8,
	Unset = 16,
}

[Flags]
public enum OnigRegexOptions
{
	None = 0,
	IgnoreCase = 1,
	Extend = 2,
	Multiline = 4,
	Singleline = 8,
	FindLongest = 16,
	FindNotEmpty = 32,
	NegateSingleline = 64,
	DontCaptureGroup = 128,
	CaptureGroup = 256,
	NotBOL = 512,
	NotEOL = 1024,
	PosixRegion = 2048,
	CheckValidity = 4096,
	/// <summary>
	/// The values jump from 4096 to 32768, leaving 8192 and 16384 unused.
	/// </summary>
	IgnorecaseIsAscii = 32768,
	WordIsAscii = 65536,
	DigitIsAscii = 131072,
	SpaceIsAscii = 262144,
	PosixIsAscii = 524288,
	TextSegmentExtendedGraphemeCluster = 1048576,
	TextSegmentWord = 2097152,
	NotBeginString = 4194304,
	NotEndString = 8388608,
	NotBeginPosition = 16777216,
}
