/*
 * Enums and delegates for projects, resource lifecycle, sound, collision, layers, animation
 * curves, gizmos, fonts, sequences, shaders, vector styles, text and tiles. No logic lives here,
 * so meaning rests on each member's integer value and on its aliases.
 */
using System;
using SolbeTec.Inspector;
using SolbeTec.Inspector.Attributes;

namespace SolbeTec.Resources;

#region Methods, Enums and delegates

/// <summary>
/// Each language is its own bit and Inherit is separate, so GameMakerLanguage | Inherit gives 9.
/// </summary>
[Flags]
public enum eNewProjectFlags
{
	GameMakerLanguage	= 1,
	DragAndDrop			= 2,
	JavaScript			= 4,

	Inherit = 8
}

public delegate void RestoreEventCallback(object _sender, object _userData);
public delegate bool ValidateResourceName(ResourceBase _resource, string _newName, bool _broadcast);
public delegate void TileMapSizeIncreased(int _addedLeftColumns, int _addedTopRows, int _newWidth, int _newHeight);
public delegate void TileMapSizeDecreased(int _oldWidth, int _oldHeight, int _newWidth, int _newHeight);
public delegate void TileMapGridAdjust(int _x, int _y);
public delegate bool SelectTile(int _x, int _y);
public delegate void TileAnimationChanged(TileAnimation _sender);

/// <summary>
/// No values are explicit, so Created is 0 and is what an unset field of this type holds.
/// </summary>
public enum ResourceState
{
	Created,
	Deserialising,
	Serialising,
	Destroyed,
	Active,
	Undoing,
	Redoing,
	Loading,
	/// <summary>Restored by an undo or redo that has finished.</summary>
	Undone
}

public enum eSoundMode
{
	Single,
	Loop
}
#endregion

#region GM Sound Format

public enum eGMSoundType
{
	Mono,
	Stereo,
	/// <summary>
	/// The name takes a leading underscore because a C# identifier cannot start with a digit; _8bit
	/// and _16bit follow the same rule.
	/// </summary>
	[Title("3D")]
	_3D
}

public enum eGMSoundBitDepth
{
	[Title("8 bit")]  _8bit,
	[Title("16 bit")] _16bit
}

public enum eGMSoundCompression
{
	[Title("Uncompressed")] Uncompressed,
	[Title("Compressed")] Compressed,
	[Title("Uncompressed On Load")] DecompressOnLoad,
	[Title("Compressed & Streamed")] CompressedAndStreamed
}

public enum eAnimSpeedType
{
	FramesPerSecond,
	FramesPerGameFrame
}

/// <summary>
/// These bits combine, so X | Y gives 3 for symmetry on both axes.
/// </summary>
[Flags]
public enum eSpriteColFlags
{
	[Title("X Symmetric (Left/Right)")]			X = 0x01,
	[Title("Y Symmetric (Up/Down)")]			Y = 0x02,
	[Title("Rotationally Symmetric")]			Rotation = 0x04,
	[Title("Rotational symmetry behaves as if it were restricted to right angles")]
	RestrictedRotation = 0x08,
}

public enum eLayerBlendType
{
	[Title("Normal")]		Normal,
	[Title("Add")]			Add,
	[Title("Subtract")]		Subtract,
	[Title("Multiply")]		Multiply
}

public enum eAnimCurveType
{
	[InspectorUnique]
	Linear,
	CentripetalCatmullRom,
	[BeginGroup("Bezier Graph Only")]
	[Title("Bezier (2D)"), VersionRestricted("1.2.0.1670", "Shows an error dialog if missing")]
	Bezier2D
}

public enum eAnimCurveGraphType
{
	Bezier,
	Graph
}

/// <summary>
/// Members alias one another: Primary, X and R are all 0, and Y and G are 1. A value is therefore a
/// channel index whatever name is used, and ToString cannot tell the aliases apart.
/// </summary>
public enum eAnimCurveChannels
{
	Primary = 0,
	X = 0,
	Y = 1,
	R = 0,
	G = 1,
	B = 2,
	A = 3
}
#endregion

#region Built-in Gizmo
public enum eBuiltinCanvasGizmo
{
	MissingResource,
	Group,
	AudioEmitter,
	Sound,
	Sequence,
	ClippingMask,
	DeltaGhosting,
	Origin,
	ZeroZero,
	AxisTransform,
	ShowAxes,
	TranslationPath,
	/// <summary>
	/// Count is 12, one past TranslationPath, so it equals the number of gizmos listed before it.
	/// Reserved has an explicit value outside that range.
	/// </summary>
	Count,
	
	Reserved = 0x2710
}
#endregion

#region Options Files
public enum eGMConversionMode
{
	Automatic,
	Required
}
#endregion

#region Font Files

public enum eBitmapFillType
{
	Repeat = 0,
	Clamp = 1,
	RepeatPoint = 2,
	ClampPoint = 3
}

[Flags]
public enum eTrackTraits
{
	None = 0x0,
	ChildrenShouldIgnoreOrigin = 0x1,
	/// <summary>The track keeps data of the user's own (a sequence track's nested sequence).</summary>
	HasUserData = 0x2
}

public enum eEffectPropType
{
	Real,
	Colour,
	Sampler
}
#endregion

#region Sequence Files

public enum eSequenceTimeUnits
{
	Time,
	Frames
}

public enum eSequencePlayback
{
	/// <summary>
	/// None is -1 so that Normal stays 0.
	/// </summary>
	None = -1,
	Normal,
	Loop,
	PingPong,
	[Hidden]
	Reverse
}

public enum eShaderType
{
	None,
	GLSLES,
	GLSL,
	HLSL11,
	PSSL,
	HLSL9,
	Gmsl11
}

public enum eFillStyleType
{
	[Hidden]
	Invalid,
	Solid,
	Gradient,
	Bitmap
}

public enum eGradientType
{
	Linear,
	Radial
}

public enum eInterpolationMode
{
	None,
	Linear
}

public enum eLineJoinStyle
{
	Round,
	Bevel,
	Miter
}

public enum eLineCapStyle
{
	Round,
	None,
	Square,
	Butt
}

public enum eDefaultScriptType
{
	None,
	GML,
	GMLVisual
}

public enum eTextAlignment
{
	Left,
	HCentre,
	Right,
	Justify,
	/// <summary>
	/// The vertical names reuse the horizontal values, so Top equals Left. Justify has no vertical
	/// twin.
	/// </summary>
	Top = Left,
	VCentre = HCentre,
	Bottom = Right
}

public enum eAutoTileType
{
	None = 0,
	Transition = 16,
	Full = 47
}

public enum eBboxMode
{
	Automatic,
	FullImage,
	Manual
}
#endregion
