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
		Depth = ZEnable,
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

		// The names other parts of the program use for the same values.
		SrcBlend = SrcColourBlend,
		SRCBLEND = SrcColourBlend,
		SourceBlend = SrcColourBlend,
		BlendSource = SrcColourBlend,
		BLENDMODESRC = SrcColourBlend,
		ColourBlendSrc = SrcColourBlend,
		DestBlend = DestColourBlend,
		DESTBLEND = DestColourBlend,
		BlendDest = DestColourBlend,
		BLENDMODEDEST = DestColourBlend,
		ColourBlendDest = DestColourBlend,
		SrcBlendAlpha = SrcAlphaBlend,
		SRCBLENDALPHA = SrcAlphaBlend,
		AlphaSrcBlend = SrcAlphaBlend,
		AlphaBlendSrc = SrcAlphaBlend,
		DestBlendAlpha = DestAlphaBlend,
		DESTBLENDALPHA = DestAlphaBlend,
		AlphaDestBlend = DestAlphaBlend,
		AlphaDstBlend = DestAlphaBlend,
		AlphaBlendDest = DestAlphaBlend,
		AlphaBlend = AlphaBlendEnable,
		BLENDMODE = AlphaBlendEnable,
		// The dope sheet's blur pass sets AlphaBlend, Blender, TextureFilter, TextureWrap where its
		// other copy sets AlphaBlend, SeparateAlpha, DestBlend, AlphaDestBlend, with the same values.
		Blender = SeparateAlphaBlendEnable,
		TextureFilter = DestColourBlend,
		TextureWrap = DestAlphaBlend,
		SeparateAlpha = SeparateAlphaBlendEnable,
		ColourWriteMask = ColourWriteEnable,
		BlendWriteMask = ColourWriteEnable,
		DORBETOR_D3DRS_COLORWRITEENABLE = ColourWriteEnable,
		ZBufferWrite = ZWriteEnable,
		DORBETOR_D3DRS_ZWRITEENABLE = ZWriteEnable,
		StencilTest = StencilEnable,
		DORBETOR_D3DRS_STENCILENABLE = StencilEnable,
		DORBETOR_D3DRS_STENCILFAIL = StencilFail,
		DORBETOR_D3DRS_STENCILZFAIL = StencilZFail,
		DORBETOR_D3DRS_STENCILPASS = StencilPass,
		DORBETOR_D3DRS_STENCILFUNC = StencilFunc,
		DORBETOR_D3DRS_STENCILREF = StencilRef,
		DORBETOR_D3DRS_STENCILMASK = StencilMask,
		DORBETOR_D3DRS_STENCILWRITEMASK = StencilWriteMask,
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

		// The names other parts of the program use for the same values.
		LINELIST = LineList,
		Quads = TriList,
		LINE_LIST = LineList,
		Lines = LineList,
		LINES = LineList,
		Line = LineList,
		PT_LINES = LineList,
		PT_LINE_SEGMENTS = LineList,
		PRIM_LINES = LineList,
		PRIMTYPE_LINELIST = LineList,
		ePrimType_LINE_LIST = LineList,
		eLine_L = LineList,
		kPT_Lines = LineList,
		LINESTRIP = LineStrip,
		LINE_STRIP = LineStrip,
		PT_LINESTRIPS = LineStrip,
		eLineStrip = LineStrip,
		TriangleList = TriList,
		TrianglesList = TriList,
		Triangles = TriList,
		TRIANGLES = TriList,
		_TRIANGLES = TriList,
		TRIANGLELIST = TriList,
		TRIANGLE_LIST = TriList,
		TRIANGLE_LIST_TYPE = TriList,
		TRILIST = TriList,
		// Quads are built as two triangles each (six vertices), so a quad list is a triangle list.
		QUAD_LIST = TriList,
		QuadList = TriList,
		eGNT_QUADLIST = TriList,
		Tri = TriList,
		Triangle = TriList,
		PT_TRIANGLES = TriList,
		PT_TRIANGLELIST = TriList,
		PT_TriangleList = TriList,
		PRIM_TYPE_TRIANGLELIST = TriList,
		PRIMTYPE_TRILIST = TriList,
		eTriList = TriList,
		eTriangle_DL = TriList,
		eT = TriList,
		Primlist = TriList,
		TRIFAN = TriFan,
		TRIANGLE_FAN = TriFan,
	}

	/// <summary>
	/// Text alignment flags. Left and Top are the zero defaults; one horizontal and one vertical
	/// flag combine.
	/// </summary>
	[Flags]
	public enum eFontAlign
	{
		Left = 0,
		Top = 0,
		Centre = 1 << 0,
		Right = 1 << 1,
		Middle = 1 << 2,
		Bottom = 1 << 3,
		LimitWidth = 1 << 4,
		/// <summary>Text placed by its top, as the renderer has no baseline placement.</summary>
		Baseline = Top,

		// The names other parts of the program use for the same values.
		LEFT = Left,
		ALIGN_LEFT = Left,
		fa_left = Left,
		kFontAlignLeft = Left,
		TOP = Top,
		fa_top = Top,
		CENTRE = Centre,
		Center = Centre,
		ALIGNHCENTRE = Centre,
		AX_Centre = Centre,
		kFontAlignCentre = Centre,
		RIGHT = Right,
		VCENTRE = Middle,
		ALIGNVMIDDLE = Middle,
		ALIGN_VCENTRE = Middle,
		AX_Middle = Middle,
		GUI_ALIGNVCENTRE = Middle,
		MiddleY = Middle,
		eFontAlignMiddle = Middle,
		fa_middle = Middle,
		kFontAlignVCentre = Middle,
		BOTTOM = Bottom,
		End = Bottom,
	}

	/// <summary>Font style bits; they share their values with FreeType's style flags.</summary>
	[Flags]
	public enum eFontStyleFlags
	{
		None = 0,
		Italic = 1 << 0,
		Bold = 1 << 1,

		// The names other parts of the program use for the same values.
		NONE = None,
		NORMAL = None,
		Normal = None,
		Regular = None,
		Default = None,
		FontStyleFlags_None = None,
		eFontStyleNormal = None,
		eFontStyle_None = None,
		eFontStyle_Regular = None,
		ITALIC = Italic,
		FontStyleItalic = Italic,
		FontStyleFlags_Italic = Italic,
		eFontStyleItalic = Italic,
		eFontStyleFlags_Italic = Italic,
		eFontStyle_Italic = Italic,
		BOLD = Bold,
		FS_BOLD = Bold,
		FontStyleBold = Bold,
		FontStyleFlags_Bold = Bold,
		eFontStyleBold = Bold,
		eFontStyleFlags_Bold = Bold,
		eFontStyle_Bold = Bold,
	}

	/// <summary>How glyphs are rasterised; Normal (the default) is anti-aliased greys.</summary>
	public enum eRenderMode
	{
		Normal = 0,
		Mono,
		Lcd,
		VerticalLcd,
		SDF,

		// The names other parts of the program use for the same values.
		Default = Normal,
		AntiAlias = Normal,
		Antialias = Normal,
		AntiAliased = Normal,
		antiAliased = Normal,
		AntiAliasSmooth = Normal,
		Standard = Normal,
		GREYSCALE = Normal,
		Grayscale = Normal,
		FT_Render_Mode_Normal = Normal,
		RENDERMODE_ANTIALIAS = Normal,
		eRenderMode_AA = Normal,
		eRenderMode_Smooth = Normal,
		ePtdRenderMode_Normal = Normal,
		AA_OnAlpha = Normal,
		noAA = Mono,
		Simple = Mono,
		NoAntiAlias = Mono,
		AntiAliasNone = Mono,
		AA_Off = Mono,
		FT_Render_Mode_Mono = Mono,
		RENDERMODE_MONO = Mono,
		ePtdRenderMode_Monochrome = Mono,
		eRenderMode_NONE = Mono,
		PixelAligned = Mono,
		PixelPerfect = Mono,
		LCD = Lcd,
		eRenderMode_ClearType = Lcd,
		SDFFont = SDF,
	}

	[Flags]
	public enum eTextureRenderFlags
	{
		None = 0,
		FlipHorizontal = 1 << 0,
		FlipVertical = 1 << 1,

		// The names other parts of the program use for the same values.
		noMirror = None,
		noFlipInvert = None,
		FlipHorizontally = FlipHorizontal,
		FlipVertically = FlipVertical,
		TEXTURE_FLIP_Y = FlipVertical,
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

		// The names other parts of the program use for the same values.
		OP_ZERO = Zero,
		OP_REPLACE = Replace,
		OP_INCR = Incr,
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

		// The names other parts of the program use for the same values.
		Rounding = Round,
		Ceiling = Ceil,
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
		Anticlockwise = Enabled,
	}

	/// <summary>StencilEnable values: Equal turns the stencil test on (its function is set by StencilFunc).</summary>
	public enum eStencilState
	{
		Disabled = 0,
		Equal = 1,
	}
}
