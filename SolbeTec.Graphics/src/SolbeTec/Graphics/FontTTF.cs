/*
 * Represents a typeface at one requested size and builds one FontTTFforDPI per display DPI on
 * demand; that per-DPI font does the measuring, glyph caching and drawing. The constructor fixes
 * the load flags, hinting target, render mode and SDF spread, taking them from an optional
 * FaceOpDescriptor. FindByDPI reuses or creates the per-DPI font, and the forwarding members route
 * through FontForCurrentDPI, so callers can use this object as a font for the current screen.
 * ResetFont reaches every per-DPI font created so far.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SharpFont;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SystemFonts;

namespace SolbeTec.Graphics
{
	public class FontTTF
	{
		internal Face TypeFace;

		/// <summary>
		/// Set only from a descriptor: true when its Interpreter isn't the enum's default value,
		/// and false when no descriptor is given.
		/// </summary>
		public readonly bool ShouldChangeInterpreter;

		public readonly bool ShouldChangeWarpHinting;

		public readonly bool ApplyKerning;

		public readonly bool AllocateStandards;

		public readonly FaceOpDescriptor FaceDescriptor;

		/// <summary>
		/// Fonts per DPI, searched linearly by FindByDPI. Entries are only ever added, so ResetFont
		/// can reach each one.
		/// </summary>
		private List<FontTTFforDPI> m_generatedTTFForDPIs = new List<FontTTFforDPI>();

		private eRenderMode m_renderMode = eRenderMode.Mono;

		private uint m_sdfSpread;

		public FontTTF(Face _typeface, float _fontSize, FaceOpDescriptor _descriptor, eRenderMode _renderMode, bool _allocateStandards, uint _sdfSpread)
		{
			this.TypeFace = _typeface;
			this.AllocateStandards = _allocateStandards;
			this.RenderMode = _renderMode;
			this.sdfSpread = _sdfSpread;
			// Keeps the size within 1 to 200; for example, 0.5 becomes 1 and 250 becomes 200.
			this.RequestedSize = FontTTF.ClampFontSize(_fontSize);
			if (_descriptor != null)
			{
				this.FaceDescriptor = new FaceOpDescriptor(_descriptor);
				this.LoadFlags = this.FaceDescriptor.GlyphOps;
				this.LoadTarget = this.FaceDescriptor.Hinting;
				this.ShouldChangeInterpreter = (_descriptor.Interpreter != default(eSupportedInterpreters));
				this.ShouldChangeWarpHinting = _descriptor.WarpHinting;
				this.ApplyKerning = _descriptor.ApplyKerning;
				return;
			}
			// Without a descriptor, the interpreter, warp hinting and kerning flags stay false and
			// FaceDescriptor stays null.
			this.LoadFlags = LoadFlags.Default;
			// Uses Normal hinting only when the render mode is the enum's default value; any other
			// mode hints for monochrome output.
			this.LoadTarget = ((_renderMode == default(eRenderMode)) ? LoadTarget.Normal : LoadTarget.Mono);
		}

		public FontTTFforDPI FontForCurrentDPI()
		{
			// Only the horizontal DPI selects the cached font.
			return this.FindByDPI(DesktopManager.CurrentDpiX);
		}

		// Measuring and drawing at the current DPI, through the font made for it.
		public static implicit operator FontTTFforDPI(FontTTF _font) => _font?.FontForCurrentDPI();
		public int FontHeight => FontForCurrentDPI().FontHeight;
		public float GetWidth(string _text, float _charSpacing = 0) => FontForCurrentDPI().GetWidth(_text, _charSpacing);
		public void MeasureString(string _text, out float _width, out float _height) => FontForCurrentDPI().MeasureString(_text, out _width, out _height);
		public void MeasureStringLines(string _text, out float _w, out float _h) => FontForCurrentDPI().MeasureStringLines(_text, out _w, out _h);
		public float GetHeight() => FontForCurrentDPI().GetHeight();
		public bool HasCharacter(uint _charCode) => FontForCurrentDPI().HasCharacter(_charCode);
		public List<uint> GetAvailableChars() => FontForCurrentDPI().GetAvailableChars();
		public List<FontTTFforDPI.SGlyphWidth> GetGlyphWidths(string _text) => FontForCurrentDPI().GetGlyphWidths(_text);
		public CachedGlyph GetGlyph(uint _chr, bool _updateTextureSlotCache = false, bool _allowReplacements = true) => FontForCurrentDPI().GetGlyph(_chr, _updateTextureSlotCache, _allowReplacements);
		public static void DrawGlyph(PrimitiveBuilder<VertexFormatXYCUV> _builder, CachedGlyph _glyph, float _x, float _y, Colour _col, float _scaleX = 1f, float _scaleY = 1f) => FontTTFforDPI.DrawGlyph(_builder, _glyph, _x, _y, _col, _scaleX, _scaleY);
		public void DrawTextLtoR(string _text, float _currX, float _currY, float _lineHeight, Colour _col, float _charSpacing, float _wordSpacing, rect _clip) => FontForCurrentDPI().DrawTextLtoR(_text, _currX, _currY, _lineHeight, _col, _charSpacing, _wordSpacing, _clip);

		/// <summary>
		/// For the developer font viewer: the font's name and size, then a sample line, drawn at
		/// (_x, _y); gives the height used.
		/// </summary>
		public int DrawDebug(float _x, float _y)
		{
			int h = FontHeight;
			// The clip is effectively unbounded in width and two lines tall, which matches the
			// height returned.
			var clip = new rect(_x, _y, 1e6f, 2 * h);
			DrawTextLtoR($"{FamilyName} {RequestedSize}", _x, _y, h, Colour.White, 0, 0, clip);
			DrawTextLtoR("ABCDEFGHIJKLMNOPQRSTUVWXYZ abcdefghijklmnopqrstuvwxyz 0123456789", _x, _y + h, h, Colour.White, 0, 0, clip);
			return 2 * h;
		}
		public void DrawTextSDF(string _text, float _currX, float _currY, float _lineHeight, Colour _col, float _charSpacing, float _wordSpacing, rect _clip, FontTTFforDPI.SDFEffectParams _ef) => FontForCurrentDPI().DrawTextSDF(_text, _currX, _currY, _lineHeight, _col, _charSpacing, _wordSpacing, _clip, _ef);

		public FontTTFforDPI FindByDPI(Dpi dpi)
		{
			for (int i = 0; i < this.m_generatedTTFForDPIs.Count; i++)
			{
				FontTTFforDPI fontTTFforDPI = this.m_generatedTTFForDPIs[i];
				if (fontTTFforDPI.DPI == dpi)
				{
					return fontTTFforDPI;
				}
			}
			FontTTFforDPI result;
			try
			{
				FontTTFforDPI fontTTFforDPI2 = new FontTTFforDPI(this, dpi);
				this.m_generatedTTFForDPIs.Add(fontTTFforDPI2);
				result = fontTTFforDPI2;
			}
			catch (Exception ex)
			{
				// If building fails, the error is logged and a font built from the first Open Sans
				// face at this DPI is cached in this font's list instead, so later lookups at this
				// DPI return that fallback without retrying.
				Log.WriteLine(eLog.Critical, ex.Message, new object[0]);
				Log.WriteLine(eLog.Critical, ex.StackTrace, new object[0]);
				FontTTFforDPI fontTTFforDPI3 = new FontTTFforDPI(FontManager.GetFontsForFamily("Open Sans").First<FontTTF>(), dpi);
				this.m_generatedTTFForDPIs.Add(fontTTFforDPI3);
				result = fontTTFforDPI3;
			}
			return result;
		}

		public void ResetFont()
		{
			for (int i = 0; i < this.m_generatedTTFForDPIs.Count; i++)
			{
				// Forwards to each per-DPI font built so far.
				this.m_generatedTTFForDPIs[i].ResetFont();
			}
		}

		public LoadFlags LoadFlags { get; private set; }

		public LoadTarget LoadTarget { get; private set; }

		public eRenderMode RenderMode
		{
			get
			{
				return this.m_renderMode;
			}
			private set
			{
				if (this.m_renderMode != value)
				{
					this.m_renderMode = value;
				}
			}
		}

		public uint sdfSpread
		{
			get
			{
				return this.m_sdfSpread;
			}
			private set
			{
				this.m_sdfSpread = value;
			}
		}

		public float RequestedSize { get; private set; }

		public string FamilyName
		{
			get
			{
				if (this.TypeFace == null)
				{
					// Returns an empty name when no typeface is held, so DrawDebug can still label
					// the font.
					return "";
				}
				return this.TypeFace.FamilyName;
			}
		}

		public bool HasCharacterInTypeFace(uint _chr)
		{
			// FreeType returns glyph index 0 for a character the face lacks, so any positive index
			// means the face maps it. This checks the face itself, not a per-DPI glyph cache.
			return this.TypeFace.GetCharIndex(_chr) > 0U;
		}

		public void RequestCharacters(uint[] _requestedChars, bool _allowReplacements = true)
		{
			// Null or empty requests return before any per-DPI font is looked up or created.
			if (_requestedChars == null || _requestedChars.Length == 0)
			{
				return;
			}
			this.FindByDPI(DesktopManager.CurrentDpiX).RequestCharacters(_requestedChars, _allowReplacements);
		}

		private static float ClampFontSize(float _fontSize)
		{
			if (_fontSize < 1f)
			{
				return 1f;
			}
			if (!(_fontSize > 200f))
			{
				return _fontSize;
			}
			return 200f;
		}

		/// <summary>
		/// These match the 1 and 200 limits written as literals in ClampFontSize.
		/// </summary>
		private const int MIN_SIZE = 1;

		private const int MAX_SIZE = 200;
	}
}
