using System;
using System.Collections.Generic;

using HarfBuzzSharp;

using SolbeTec.Graphics;

using static Graphics.Text.HbFontManager;

using HbBuffer = HarfBuzzSharp.Buffer;
using HbFace = HarfBuzzSharp.Face;

namespace Graphics.Text;

/// <summary>
/// One face of a font family as HarfBuzz shapes it. Sizes are in points; a size becomes pixels
/// at a DPI as points * dpi / 72.
/// </summary>
public sealed class HbFontFace
{
    #region Properties

    public FaceInfo FaceInfo { get; }

    #endregion
    #region Fields

    private readonly Lazy<Font> font;

    private int unitsPerEm;

    #endregion
    #region Constructors

    public HbFontFace(FaceInfo faceInfo)
    {
        FaceInfo = faceInfo;
        // The file is read and HarfBuzz's font built on first use only.
        font = new(() =>
        {
            using Blob blob = Blob.FromFile(faceInfo.Path);
            HbFace face = new HbFace(blob, faceInfo.FaceIndex);
            unitsPerEm = face.UnitsPerEm;
            Font f = new Font(face);
            f.SetScale(unitsPerEm, unitsPerEm);
            return f;
        });
    }

    #endregion
    #region Methods

    public uint GetGlyphIndex(uint codepoint)
    {
        return font.Value.TryGetGlyph(codepoint, out uint glyph) ? glyph : 0;
    }

    /// <summary>Pixels per font unit at a size.</summary>
    private float Scale(int ptSize, Dpi dpi)
    {
        // Reading the font first builds it, which sets unitsPerEm.
        _ = font.Value;
        return ptSize * dpi.dpi / 72f / unitsPerEm;
    }

    public int GetLineHeight(int ptSize)
    {
        return GetLineHeight(ptSize, DesktopManager.CurrentDpiX);
    }

    /// <summary>Ascender to descender plus the line gap, rounded up to whole pixels.</summary>
    public int GetLineHeight(int ptSize, Dpi dpi)
    {
        float scale = Scale(ptSize, dpi);
        font.Value.TryGetHorizontalFontExtents(out FontExtents extents);
        return (int)Math.Ceiling((extents.Ascender - extents.Descender + extents.LineGap) * scale);
    }

    /// <summary>The pixels from the top of a line to its baseline.</summary>
    public float GetAscender(int ptSize, Dpi dpi)
    {
        float scale = Scale(ptSize, dpi);
        font.Value.TryGetHorizontalFontExtents(out FontExtents extents);
        return extents.Ascender * scale;
    }

    public float GetGlyphWidth(char c, int ptSize)
    {
        float scale = Scale(ptSize, DesktopManager.CurrentDpiX);
        return font.Value.GetHorizontalGlyphAdvance(GetGlyphIndex(c)) * scale;
    }

    public void MeasureString(string text, int ptSize, Dpi dpi, out float width, out float height)
    {
        width = 0;
        foreach (ShapedGlyph glyph in Shape(text, ptSize, dpi, true))
        {
            width += glyph.XAdvance;
        }
        height = GetLineHeight(ptSize, dpi);
    }

    /// <summary>
    /// Shapes a run of text: the glyphs in display order, each with the index of the character it
    /// came from (its cluster), its pen position and its advance in pixels. Right-to-left scripts
    /// come out reversed, as HarfBuzz lays them out. Without ligatures the standard and contextual
    /// ligature features are turned off.
    /// </summary>
    public IReadOnlyList<ShapedGlyph> Shape(string text, int ptSize, Dpi dpi, bool useLigatures)
    {
        List<ShapedGlyph> glyphs = new List<ShapedGlyph>(text.Length);
        if (string.IsNullOrEmpty(text))
        {
            return glyphs;
        }

        float scale = Scale(ptSize, dpi);
        using HbBuffer buffer = new HbBuffer();
        buffer.AddUtf16(text);
        buffer.GuessSegmentProperties();
        Feature[] features = useLigatures ? Array.Empty<Feature>() : new[] { Feature.Parse("-liga"), Feature.Parse("-clig"), Feature.Parse("-calt") };
        font.Value.Shape(buffer, features);

        GlyphInfo[] infos = buffer.GlyphInfos;
        GlyphPosition[] positions = buffer.GlyphPositions;
        float x = 0;
        for (int i = 0; i < infos.Length; i++)
        {
            float advance = positions[i].XAdvance * scale;
            // A tab advances by TabSize spaces.
            if (text[(int)infos[i].Cluster] == '\t')
            {
                advance = font.Value.GetHorizontalGlyphAdvance(GetGlyphIndex(' ')) * scale * TabSize;
            }
            glyphs.Add(new ShapedGlyph(infos[i].Codepoint, (int)infos[i].Cluster, x + positions[i].XOffset * scale, -positions[i].YOffset * scale, advance));
            x += advance;
        }
        return glyphs;
    }

    #endregion
}

/// <summary>A shaped glyph: its index in the face, the character it came from and where it goes.</summary>
public readonly record struct ShapedGlyph(uint Index, int Cluster, float X, float Y, float XAdvance);
