using System;

namespace SolbeTec.TextEditor2.TextMate;

/// <summary>
/// Unset (16) marks a style that is not specified, which is different from None.
/// </summary>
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

/// <summary>
/// Bit values must match the native Oniguruma option bits they are passed as.
/// </summary>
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
	IgnorecaseIsAscii = 8192,
	WordIsAscii = 16384,
	DigitIsAscii = 32768,
	SpaceIsAscii = 65536,
	PosixIsAscii = 131072,
	TextSegmentExtendedGraphemeCluster = 262144,
	TextSegmentWord = 524288,
	NotBeginString = 1048576,
	NotEndString = 2097152,
	NotBeginPosition = 4194304,
}
