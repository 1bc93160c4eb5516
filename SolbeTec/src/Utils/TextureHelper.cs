using System;
using System.Collections.Generic;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Utils
{
    /// <summary>
    /// Texture limits the editors check against: the largest texture the renderer takes, and
    /// the message shown when an image is bigger than that.
    /// </summary>
    public static partial class TextureHelper
    {
        private static int ms_maxTextureSize = TelvoTia.MaxTextureSize;

        /// <summary>
        /// Reads the renderer's texture limit (no more than an image can hold).
        /// </summary>
        public static void Initialise()
        {
            ms_maxTextureSize = System.Math.Min(DesktopManager.CurrentMaxTextureSize, TelvoTia.MaxTextureSize);
        }

        public static int GetTextureMaxSize()
        {
            return ms_maxTextureSize;
        }

        /// <summary>
        /// Tells the user that the image _filename (_width x _height) is bigger than textures may be.
        /// </summary>
        public static void ShowMaxTextureSizeExceededError(int _width, int _height, string _filename)
        {
            Log.WriteLine(eLog.Default, "Image {0} ({1}x{2}) exceeds the maximum texture size {3}", _filename, _width, _height, ms_maxTextureSize);
            MessageDialog.ShowError("TextureHelper_MaxTextureSizeExceeded", null, new[] { _filename, _width.ToString(), _height.ToString(), ms_maxTextureSize.ToString() });
        }

        /// <summary>
        /// Tells the user, on desktop _desktopId, how a font texture regeneration went: how many
        /// fonts were regenerated, and how many were skipped as legacy fonts or fonts that can make
        /// no bitmap. Each outcome's message can be turned off through its own preference.
        /// </summary>
        public static void ShowRegeneratedFontTextureMessage(bool _success, int _desktopId, int _regenerated, int _legacy, int _unavailable, string _successPref, string _failurePref)
        {
            string[] args = { _regenerated.ToString(), _legacy.ToString(), _unavailable.ToString() };
            if (_success)
                MessageDialog.ShowSuccess("fonteditor_regenerated_title", "fonteditor_regenerated_message", args, true, _successPref, _desktopId);
            else
                MessageDialog.ShowWarning("fonteditor_regenerated_title", "fonteditor_regenerate_failed_message", args, true, _failurePref, _desktopId);
        }

        /// <summary>
        /// Renders the characters of _font's ranges into one texture page (the font at its size and
        /// style, unscaled, through the glyph cache) and writes where each sits into the font: every
        /// glyph cell is a line high with the glyph on the baseline (ascender: top to baseline);
        /// shift is the advance, offset the left bearing; kerning pairs between its characters.
        /// Null when the font can't be had or the page would be bigger than textures may be. Run on
        /// the main thread (it reads the glyph pages back).
        /// </summary>
        public static TextureRef GenerateFontTexture(GMFont _font)
        {
            eFontStyleFlags style = (_font.bold ? eFontStyleFlags.Bold : eFontStyleFlags.None) | (_font.italic ? eFontStyleFlags.Italic : eFontStyleFlags.None);
            eRenderMode renderMode = _font.usesSDF ? eRenderMode.SDF : (_font.AntiAlias == eAntiAliasMode.Mono ? eRenderMode.Mono : eRenderMode.Normal);
            FaceOpDescriptor descriptor = new FaceOpDescriptor();
            FontHelper.SetFaceDescriptorFromFont(descriptor, _font);
            FontTTF ttf = FontManager.GetFont(_font.fontName, _font.styleName, _font.size, style, renderMode, descriptor, (uint)_font.sdfSpread, false);
            FontTTFforDPI face = ttf?.FindByDPI(Dpi.UnitScale);
            if (face == null)
                return null;

            SortedSet<uint> chars = new SortedSet<uint>();
            if (_font.ranges != null)
                foreach (FontRange range in _font.ranges)
                    for (int c = Math.Max(range.lower, 0); c <= range.upper; c++)
                        if (ttf.HasCharacterInTypeFace((uint)c))
                            chars.Add((uint)c);
            face.RequestCharacters(new List<uint>(chars).ToArray(), false);

            List<CachedGlyph> glyphs = new List<CachedGlyph>();
            foreach (uint chr in chars)
            {
                CachedGlyph g = face.GetGlyph(chr, true, false);
                if (g != null && g.character == chr)
                    glyphs.Add(g);
            }

            // cells a line high, in rows, 1 pixel apart; the page is the smallest power of two they fit
            const int pad = 1;
            int lineHeight = face.FontHeight, baseline = face.FontHeight + face.m_cachedDescender;
            int size = 32, maxSize = GetTextureMaxSize();
            int[] xs = new int[glyphs.Count], ys = new int[glyphs.Count];
            for (;; size *= 2)
            {
                if (size > maxSize)
                {
                    ShowMaxTextureSizeExceededError(size, size, _font.name);
                    return null;
                }
                int x = pad, y = pad;
                bool fits = true;
                for (int i = 0; i < glyphs.Count && fits; i++)
                {
                    int w = Math.Max(glyphs[i].width, 1);
                    if (x + w + pad > size) { x = pad; y += lineHeight + pad; }
                    fits = x + w + pad <= size && y + lineHeight + pad <= size;
                    xs[i] = x; ys[i] = y;
                    x += w + pad;
                }
                if (fits) break;
            }

            uint[] pixels = new uint[size * size];
            Dictionary<TextureRef, uint[]> pages = new Dictionary<TextureRef, uint[]>();
            ResourceDictionary<int, Glyph> fontGlyphs = new ResourceDictionary<int, Glyph>();
            HashSet<uint> included = new HashSet<uint>();
            for (int i = 0; i < glyphs.Count; i++)
            {
                CachedGlyph g = glyphs[i];
                TextureRef page = g.slot?.TexturePage;
                uint[] src = null;
                if (page != null && !pages.TryGetValue(page, out src))
                    pages[page] = src = page.GetActualTexture().GetPixelsToArray();
                if (src != null && src.Length < page.width * page.height)
                    src = null; // the page could not be read back
                int top = ys[i] + baseline - g.bearing.y;
                for (int row = 0; src != null && row < g.height; row++)
                    for (int col = 0; col < g.width; col++)
                    {
                        int dy = top + row, sy = g.slot.loc.y + row, sx = g.slot.loc.x + col;
                        if (dy >= 0 && dy < size && sy < page.height && sx < page.width)
                            pixels[dy * size + xs[i] + col] = src[sy * page.width + sx];
                    }
                fontGlyphs.Add((int)g.character, new Glyph() { character = (int)g.character, x = xs[i], y = ys[i], w = g.width, h = lineHeight, shift = g.advance, offset = g.bearing.x });
                included.Add(g.character);
            }

            ResourceList<KerningPair> kerning = new ResourceList<KerningPair>();
            foreach (CachedGlyph g in glyphs)
                if (g.Kerning != null)
                    foreach (KeyValuePair<uint, int> pair in g.Kerning)
                        if (included.Contains(pair.Key))
                            kerning.Add(new KerningPair() { first = (int)g.character, second = (int)pair.Key, amount = pair.Value });

            _font.glyphs = fontGlyphs;
            _font.kerningPairs = kerning;
            _font.ascender = baseline;
            return TextureManager.CreateUncached(new ImageRef(size, size, pixels), RendererTextureFlags.Linear);
        }
    }
}
