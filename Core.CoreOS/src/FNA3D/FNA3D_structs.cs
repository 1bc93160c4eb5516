/*
 * Declares graphics-state enums for primitive topology, blending, culling, fill, texture
 * addressing, depth and index formats, buffer and render-target usage, clearing, presentation,
 * orientation and cube faces. Members without an explicit value take 0, 1, 2 and so on in
 * declaration order, so reordering them changes their integer values. The three [Flags] enums are
 * bit sets meant to be combined with bitwise OR.
 */
#region Using Statements
using System;
#endregion

namespace FNA3D
{
	#region FNA3D_Structs

	public enum PrimitiveType
	{
		TriangleList,
		TriangleStrip,
		LineList,
		LineStrip,
		PointListEXT
	}

	public enum BlendFunction
	{
		Add,
		Subtract,
		ReverseSubtract,
		Max,
		Min
	}

	[Flags]
	public enum ColorWriteChannels
	{
		None = 0,
		Red = 1 << 0,
		Green = 1 << 1,
		Blue = 1 << 2,
		Alpha = 1 << 3,
		/// <summary>
		/// All is 1 + 2 + 4 + 8, so it equals Red | Green | Blue | Alpha.
		/// </summary>
		All = 15
	}

	public enum CullMode
	{
		None,
		CullClockwiseFace,
		CullCounterClockwiseFace
	}

	public enum FillMode
	{
		Solid,
		WireFrame
	}

	public enum TextureAddressMode
	{
		Wrap,
		Clamp,
		Mirror
	}

	public enum DepthFormat
	{
		None,
		Depth16,
		Depth24,
		Depth24Stencil8
	}

	public enum IndexElementSize
	{
		SixteenBits,
		ThirtyTwoBits
	}

	public enum SetDataOptions
	{
		None,
		Discard,
		NoOverwrite
	}

	public enum BufferUsage
	{
		None,
		WriteOnly
	}

	public enum RenderTargetUsage
	{
		DiscardContents,
		PreserveContents,
		PlatformContents
	}

	[Flags]
	public enum ClearOptions
	{
		/// <summary>
		/// ClearOptions has no zero member; clearing both the target and the depth buffer is Target
		/// | DepthBuffer, which is 3.
		/// </summary>
		Target = 1 << 0,
		DepthBuffer = 1 << 1,
		Stencil = 1 << 2
	}

	public enum PresentInterval
	{
		Default,
		One,
		Two,
		Immediate
	}

	[Flags]
	public enum DisplayOrientation
	{
		Default = 0,
		LandscapeLeft = 1 << 0,
		LandscapeRight = 1 << 1,
		Portrait = 1 << 2
	}

	public enum CubeMapFace
	{
		PositiveX,
		NegativeX,
		PositiveY,
		NegativeY,
		PositiveZ,
		NegativeZ
	}

	#endregion
}
