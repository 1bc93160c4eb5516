/*
 * Data holders for a glyph cache. CachedGlyph keeps a glyph's metrics, UVs, optional kerning and
 * the GlyphTextureSlot holding its pixels; that slot points back to the glyph and records its
 * rectangle within a texture page. PageParameters pairs a page size with a glyph count per page.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics;

public class CachedGlyph
{
    public int width   { get; set; }
    public int height  { get; set; }
    public int advance { get; set; }
    public ipoint bearing { get; set; }

    public point[] uv { get; set; }

    public uint character { get; set; } 
    public uint index { get; set; }
    
    public FontTTFforDPI font { get; set; }

    public Dictionary<uint, int> Kerning { get; set; } = null;

    public GlyphTextureSlot slot { get; set; }

    public CachedGlyph(FontTTFforDPI _font)
    {
        font = _font;
    }
}

public class GlyphTextureSlot
{
    public TextureRef TexturePage { get; set; }
    public ipoint loc { get; set; }
    public int regionWidth { get; set; }
    public int regionHeight { get; set; }
    public CachedGlyph glyph { get; set; }

    /// <summary>
    /// True only when the page has a texture and the rectangle lies inside it; on a 1024-wide page,
    /// loc.x 1000 with regionWidth 30 ends at 1030 and fails.
    /// </summary>
    public bool IsValid()
    {
        return TexturePage.ActualTexture != null &&
               loc.x >= 0 && loc.y >= 0 &&
               loc.x + regionWidth <= TexturePage.width &&
               loc.y + regionHeight <= TexturePage.height;
    }
}

public struct PageParameters {
    public int tpageSize { get; set; }
    public int glyphsPerPage { get; set; }
    public PageParameters(int tpageSize, int glyphsPerPage) {
        this.tpageSize = tpageSize;
        this.glyphsPerPage = glyphsPerPage;
    }
}
