using System;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// A render state. The value indexes the StateManager arrays and its ChangeFlags bit, so every
	/// state stays below 64, with MAX last.
	/// </summary>
	public enum eRenderState
	{
		ZEnable,
		FillMode,
		ShadeMode,
		ZWriteEnable,
		AlphaTestEnable,
		SrcColourBlend,
		DestColourBlend,
		CullMode,
		ZFunc,
		AlphaRef,
		AlphaFunc,
		DitherEnable,
		AlphaBlendEnable,
		FogEnable,
		SpecularEnable,
		FogColour,
		ZVisible,
		GSInstanceCount,
		SrcAlphaBlend,
		DestAlphaBlend,
		SeparateAlphaBlendEnable,
		ColourWriteEnable,
		StencilEnable,
		StencilFail,
		StencilZFail,
		StencilPass,
		StencilFunc,
		StencilRef,
		StencilMask,
		StencilWriteMask,
		/// <summary>Whether drawing is clipped to the scissor rectangle (0 or 1).</summary>
		ScissorTest,
		/// <summary>The write mask of the alpha blend, kept beside the colour one.</summary>
		AlphaBlendWriteMask,
		MAX,

	}

	/// <summary>Primitive types, numbered as the renderer's.</summary>
	public enum ePrimType
	{
		PointList = 1,
		LineList = 2,
		LineStrip = 3,
		TriList = 4,
		TriStrip = 5,
		TriFan = 6,

	}

	/// <summary>
	/// Text alignment flags. Left and Top are the zero defaults; one horizontal and one vertical
	/// flag combine.
	/// </summary>
	[Flags]
	public enum eFontAlign
	{
		Left = 0,
		Centre = 1 << 0,
		Right = 1 << 1,
		Middle = 1 << 2,
		Bottom = 1 << 3,
		LimitWidth = 1 << 4,

	}

	/// <summary>Font style bits; they share their values with FreeType's style flags.</summary>
	[Flags]
	public enum eFontStyleFlags
	{
		None = 0,
		Italic = 1 << 0,
		Bold = 1 << 1,

	}

	/// <summary>How glyphs are rasterised; Normal (the default) is anti-aliased greys.</summary>
	public enum eRenderMode
	{
		Normal = 0,
		Mono,
		Lcd,
		VerticalLcd,
		SDF,

	}

	[Flags]
	public enum eTextureRenderFlags
	{
		None = 0,
		FlipHorizontal = 1 << 0,
		FlipVertical = 1 << 1,

	}

	/// <summary>The matrix slots of the scene, indexing its matrix array.</summary>
	public enum eMatrix
	{
		world,
		view,
		projection,
		worldView,
	}

	public enum eStencilOp
	{
		Keep = 1,
		Zero,
		Replace,
		Incrsat,
		Decrsat,
		Invert,
		Incr,
		Decr,

	}

	/// <summary>The TrueType hinting interpreter to select; none keeps the library's current one.</summary>
	public enum eSupportedInterpreters
	{
		none,
		TrueType40,
		GM80,
		GM23,
	}

	/// <summary>How 26.6 fixed point font metrics become whole pixels.</summary>
	public enum ePointToIntRounding
	{
		Default,
		Floor,
		Round,
		Ceil,

	}
}

namespace SolbeTec.Core.Debug
{
	public enum eCmpFunc
	{
		Never = 1,
		Less,
		Equal,
		LessEqual,
		Greater,
		NotEqual,
		GreaterEqual,
		Always,
	}

	public enum eCull
	{
		NoCulling = 1,
		Clockwise,
		CounterClockwise,
	}

	public enum eFillMode
	{
		Point = 1,
		Wireframe,
		Solid,
	}

	[Flags]
	public enum eColourWriteEnableFlags
	{
		Red = 1 << 0,
		Green = 1 << 1,
		Blue = 1 << 2,
		Alpha = 1 << 3,
	}
}

namespace SolbeTec.Graphics
{
	/// <summary>What a texture's GPU side is: nothing yet, a plain texture or a render target.</summary>
	[Flags]
	public enum eTextureFlags
	{
		None = 0,
		RenderTarget = 1 << 0,
		StencilBuffer = 1 << 1,
		Empty = 1 << 2,
	}

	/// <summary>CullMode values under the names the GUI uses.</summary>
	public enum eCullMode
	{
		Disabled = SolbeTec.Core.Debug.eCull.NoCulling,
		Clockwise = SolbeTec.Core.Debug.eCull.Clockwise,
		Anticlockwise = SolbeTec.Core.Debug.eCull.CounterClockwise,
	}

	/// <summary>ZWriteEnable values.</summary>
	public enum eZBufferWrite
	{
		Disabled = 0,
		Enabled = 1,
	}

	/// <summary>ScissorTest values; any value but Disabled clips.</summary>
	public enum eScissorTest
	{
		Disabled = 0,
		Enabled = 1,
	}

	/// <summary>StencilEnable values: Equal turns the stencil test on (its function is set by StencilFunc).</summary>
	public enum eStencilState
	{
		Disabled = 0,
		Equal = 1,
	}
}
