using System;
using System.Collections.Generic;

using SharpFont;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

using static Graphics.Text.HbFontManager;

namespace Graphics.Text;

/// <summary>
/// A shaped run of text in one face and size, laid out from a pen position, with its colours.
/// Glyph images are rendered by FreeType into the shared font texture pages the first time they
/// are drawn.
/// </summary>
public sealed class Text
{
    #region Properties

    public IReadOnlyList<ShapedGlyph> Glyphs { get; }

    public float Width { get; }

    public Colour FgColor { get; set; }

    public Colour BgColor { get; set; }

    public bool StyleUnderline { get; set; }

    public bool IsWhitespace => string.IsNullOrWhiteSpace(source);

    #endregion
    #region Fields

    private readonly string source;
    private readonly HbFontFace face;
    private readonly int ptSize;
    private readonly Dpi dpi;

    private static readonly Dictionary<(HbFontFace, uint, int, int), CachedGlyph> glyphCache = [];

    #endregion
    #region Constructors

    public Text(string text, HbFontFace face, int ptSize, float x, bool useLigatures)
        : this(text, face, ptSize, DesktopManager.CurrentDpiX, useLigatures)
    {
    }

    private Text(string text, HbFontFace face, int ptSize, Dpi dpi, bool useLigatures)
    {
        source = text ?? "";
        this.face = face;
        this.ptSize = ptSize;
        this.dpi = dpi;
        Glyphs = face.Shape(source, ptSize, dpi, useLigatures);
        float width = 0;
        foreach (ShapedGlyph glyph in Glyphs)
        {
            width += glyph.XAdvance;
        }
        Width = width;
    }

    #endregion
    #region Methods

    public static float Draw(int x, int y, string text, HbFontFace face, int ptSize, Colour colour, Colour bgColour = null, bool underline = false, BatchState state = null)
    {
        return Draw(x, y, text, face, ptSize, DesktopManager.CurrentDpiX, colour, bgColour, underline, state);
    }

    /// <summary>Draws text with its top left at x, y and returns its width in pixels.</summary>
    public static float Draw(int x, int y, string text, HbFontFace face, int ptSize, Dpi dpi, Colour colour, Colour bgColour, bool underline, BatchState state)
    {
        if (face is null || string.IsNullOrEmpty(text))
        {
            return 0;
        }
        Text run = new Text(text, face, ptSize, dpi, true)
        {
            FgColor = colour,
            BgColor = bgColour,
            StyleUnderline = underline
        };
        return run.Draw(x, y, state);
    }

    /// <summary>
    /// Draws this run with its top left at x, y and returns its width. With no batch the quads are
    /// sent at once; with one they are added to it and sent when it ends or changes page.
    /// </summary>
    public float Draw(float x, float y, BatchState state)
    {
        BatchState batch = state ?? new BatchState();
        Colour colour = FgColor ?? Colour.White;
        if (BgColor is not null)
        {
            Scene.DrawQuad(x, y, Width, face.GetLineHeight(ptSize, dpi), BgColor, null);
        }
        float baseline = y + face.GetAscender(ptSize, dpi);
        foreach (ShapedGlyph glyph in Glyphs)
        {
            CachedGlyph image = GetGlyphImage(face, glyph.Index, ptSize, dpi);
            if (image.Slot is null)
            {
                continue;
            }
            FontTexturePageSlot slot = image.Slot;
            float gx = (float)Math.Floor(x + glyph.X + image.BearingX);
            float gy = (float)Math.Floor(baseline + glyph.Y - image.BearingY);
            PrimitiveBuilder<VertexFormatXYCUV> builder = batch.BuilderFor(slot.Page.Texture);
            builder.AddXYCUV(gx, gy, colour, slot.UX, slot.UY);
            builder.AddXYCUV(gx + slot.W, gy, colour, slot.VX, slot.UY);
            builder.AddXYCUV(gx + slot.W, gy + slot.H, colour, slot.VX, slot.VY);
            builder.AddXYCUV(gx + slot.W, gy + slot.H, colour, slot.VX, slot.VY);
            builder.AddXYCUV(gx, gy + slot.H, colour, slot.UX, slot.VY);
            builder.AddXYCUV(gx, gy, colour, slot.UX, slot.UY);
        }
        if (state is null)
        {
            batch.End();
        }
        if (StyleUnderline)
        {
            Scene.DrawQuad(x, baseline + 1, Width, 1, colour, null);
        }
        return Width;
    }

    /// <summary>
    /// Renders a glyph with FreeType at the size and DPI and stores it in a texture page slot, once
    /// for each face, glyph, size and DPI. Glyphs with no image (spaces) get no slot.
    /// </summary>
    internal static CachedGlyph GetGlyphImage(HbFontFace face, uint glyphIndex, int ptSize, Dpi dpi)
    {
        var key = (face, glyphIndex, ptSize, dpi.dpi);
        if (glyphCache.TryGetValue(key, out CachedGlyph cached))
        {
            return cached;
        }

        SharpFont.Face sf = face.FaceInfo.SfFace;
        sf.SetCharSize(0, new Fixed26Dot6(ptSize), (uint)dpi.dpi, (uint)dpi.dpi);
        cached = new CachedGlyph();
        if (sf.LoadGlyph(glyphIndex, LoadFlags.Default, LoadTarget.Normal))
        {
            sf.Glyph.RenderGlyph(face.FaceInfo.IsAntiAliased ? RenderMode.Normal : RenderMode.Mono);
            FTBitmap bitmap = sf.Glyph.Bitmap;
            if (bitmap is not null && bitmap.Width > 0 && bitmap.Rows > 0)
            {
                FontTexturePageSlot slot = TexturePages.AllocateSlot(bitmap.Width, bitmap.Rows, ptSize);
                if (slot is not null)
                {
                    byte[] data = new byte[bitmap.Width * bitmap.Rows * 4];
                    bitmap.ToARGBByteArray(255, 255, 255, 255, bitmap.Width, bitmap.Rows, bitmap.Width, bitmap.Rows, data);
                    slot.UpdateBitmap(data);
                    cached.Slot = slot;
                    cached.BearingX = sf.Glyph.BitmapLeft;
                    cached.BearingY = sf.Glyph.BitmapTop;
                }
            }
        }
        glyphCache[key] = cached;
        return cached;
    }

    #endregion
    #region Nested types

    internal sealed class CachedGlyph
    {
        public FontTexturePageSlot Slot;
        public int BearingX;
        public int BearingY;
    }

    /// <summary>
    /// Collects the quads of several draws into one primitive per texture page.
    /// </summary>
    public sealed class BatchState
    {
        private PrimitiveBuilder<VertexFormatXYCUV> builder;
        private TextureRef texture;

        internal PrimitiveBuilder<VertexFormatXYCUV> BuilderFor(TextureRef page)
        {
            if (builder is null || texture != page)
            {
                End();
                builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6 * 64, "Text").SetTexture1(page);
                texture = page;
            }
            return builder;
        }

        /// <summary>Sends what was collected.</summary>
        public void End()
        {
            builder?.End();
            builder = null;
            texture = null;
        }

        /// <summary>Drops what was collected without sending it.</summary>
        public void Reset()
        {
            builder?.Free();
            builder = null;
            texture = null;
        }
    }

    #endregion
}
