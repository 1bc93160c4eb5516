/*
 * Sprite type, collision kind and associated-file enums. Some values are explicit and the rest
 * positional, so reordering members changes their integer values.
 */
using SolbeTec.Inspector;
using SolbeTec.Inspector.Attributes;

namespace SolbeTec.Resources;

public enum eGMSpriteType
{
	Bitmap,
	SWF,
	[Title("Spine (JSON)")]
	Spine,
	Vector,
	[Hidden]
	NineSlice,
	[Hidden]
	Invalid = -1,
	[Hidden]
	Flex = 5,
}

public enum eSpriteColKind: int
{
	Rectangle = 1,
	Ellipse = 2,
	Diamond = 3,
	/// <summary>
	/// Precise is 0 though it is listed after Diamond, so it is this enum's default value.
	/// </summary>
	Precise = 0,
	PrecisePerFrame = 4,
	[Hidden]
	RectangleRotation = 5,
	[Hidden]
	Disabled = 6,
	[Hidden]
	RecTrue = 7,
	[Hidden]
	SpineMesh = 8,
	[Hidden]
	PolygonalCollision = 9,
}

public enum eSpriteAssociatedFile: byte
{
	SWF,
	Json,
	Atlas,
	SpineTexture,
	Png,
	Renderer,
	RendererData,
	SpineAtlas,

}
