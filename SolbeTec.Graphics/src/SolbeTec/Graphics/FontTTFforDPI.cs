/*
 * Builds and serves a glyph texture atlas for one font at one DPI, and uses it to measure and draw
 * text. Requested code points are loaded through FreeType, measured into CachedGlyph entries,
 * given fixed-size slots on square texture pages, and rendered into those slots on first use.
 * Every slot has the same size, the largest glyph seen so far. When a new glyph is larger than
 * that, all slots and pages are rebuilt and OnGlyphSlotsFlushed is raised. Width queries and the
 * draw methods go through GetGlyph, so they can add glyphs, new slots and new pages as a side
 * effect. FreeType calls are wrapped in reference-counted
 * PushFreetypeConfiguration/PopFreetypeConfiguration pairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Core.CoreOS.Graphics;
using SharpFont;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
  /// <summary>
  /// Holds the per-DPI state: the atlas pages, a linked list of glyph slots, a glyph cache keyed by
  /// code point, and the maximum glyph sizes that set the slot dimensions.
  /// </summary>
  public class FontTTFforDPI
  {
    /// <summary>
    /// Colour used to clear whole texture pages when they are created or rebuilt.
    /// </summary>
    private const string CLEAR_COLOR = "#00000000";
    private static readonly Colour DefaultColour = Colour.White;
    
    /// <summary>
    /// Default alphabet, as distinct code points. It is used to preload glyphs, to find the maximum
    /// glyph size and to size pages. UpdateLanguage replaces it, and only sizing done afterwards
    /// sees the new set.
    /// </summary>
    private static uint[] m_standardGlyphs = "!\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{}|~▯�™©".ToCharArray().Distinct().Select(_ch => (uint)_ch).ToArray();

    /// <summary>
    /// Subscribes UpdateLanguage to the language-updated event, so the standard alphabet follows
    /// the current localisation.
    /// </summary>
    static FontTTFforDPI()
    {
      SolbeTec.Core.Utils.Language.OnLanguageUpdated.DoEveryTime(() => UpdateLanguage());
    }

    /// <summary>
    /// Reads the alphabet from the "Font_TTF_BaseAlphabet" string. A null or empty value falls back
    /// to a built-in ASCII set, which lacks the extra symbols in the field's initial value.
    /// Distinct drops repeated characters.
    /// </summary>
    private static void UpdateLanguage()
    {
      var standards = SolbeTec.Core.Utils.Language.GetString("Font_TTF_BaseAlphabet");
      if (string.IsNullOrEmpty(standards))
      {
        standards = "!\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{}|~";
      }
      m_standardGlyphs = standards.ToCharArray().Distinct().Select(_ch => (uint)_ch).ToArray();
    }

    /// <summary>
    /// invoked when the glyph slots have been flushed, usually due to more characters being added to
    /// the internal character list. All persistent references to individual CachedGlyphs or TextureRefs
    /// must be updated
    /// </summary>
    public WeakEventStruct<Action> OnGlyphSlotsFlushed = new WeakEventStruct<Action>();

    /// <summary>
    /// The texture atlas pages
    /// </summary>
    private readonly List<TextureRef> m_texturePages;

    /// <summary>
    /// These are the requested characters which have been added to the texture atlas
    /// </summary>
    private readonly HashSet<uint> m_characters = new HashSet<uint>();

    /// <summary>
    /// Line metrics of the face at this DPI, converted by fixedToInt. A height of zero means "not
    /// yet set", and SetTypeFaceSize then re-applies the char size.
    /// </summary>
    private int m_cachedHeight;
    public int m_cachedDescender;
    private int m_cachedAscender;

    /// <summary>
    /// Number of slots allocated so far. It can run below m_characters.Count until UpdateGlyphs
    /// extends storage.
    /// </summary>
    private int m_glyphSlotCount;
    /// <summary>
    /// Pixel position where the next slot would be placed on the last page. ExtendStorage continues
    /// from here.
    /// </summary>
    private int m_nextSlotX;
    private int m_nextSlotY;
    /// <summary>
    /// Side length of every texture page. It only grows, through FindPageParameters.
    /// </summary>
    private int m_texturePageSize;

    private readonly ipoint m_borderSize;
    private float m_spaceWidth;

    public readonly FontTTF Parent;
    public readonly Dpi DPI;

    private List<FontTTFforDPI> m_generations;

    /// <summary>
    /// Pool of all slots. GetGlyph takes the last node and moves it to the front when it assigns a
    /// slot.
    /// </summary>
    private LinkedList<GlyphTextureSlot> m_textureSlotCache;
    /// <summary>
    /// Glyph per code point. Replacement glyphs from other fonts are stored here too, under the
    /// requested code point.
    /// </summary>
    private Dictionary<uint, CachedGlyph> m_glyphCache;

    internal Face TypeFace
    {
      get { return Parent.TypeFace; }
    }
    public bool UsesReplacementGlyphs { get; private set; }
    /// <summary>
    /// Layout height: the larger of the face's line height and the tallest slot. For SDF the
    /// tallest slot includes the spread padding on both sides.
    /// </summary>
    public int FontHeight { get { return Math.Max(m_cachedHeight, MaxGlyphHeight); } }
    /// <summary>
    /// Same as FontHeight but uses the unpadded glyph height, so SDF padding does not inflate line
    /// spacing.
    /// </summary>
    public int NonSDFFontHeight { get { return Math.Max(m_cachedHeight, MaxNonSDFGlyphHeight); } }

    /// <summary>
    /// True once a code point has been requested, even if the face had no glyph for it.
    /// </summary>
    public bool HasCharacter(uint _charCode)
    {
      return m_characters.Contains(_charCode);
    }

    // For generating textures:
    internal int MaxGlyphWidth { get; private set; }
    public int MaxGlyphHeight { get; private set; }

    // For the SDF shader:
    internal int MaxNonSDFGlyphWidth { get; private set; }
    public int MaxNonSDFGlyphHeight { get; private set; }

    /// <summary>
    /// Lazily measured width of " ". Zero counts as "not measured", so a font whose space advance
    /// is zero measures it again on every call.
    /// </summary>
    public float SpaceWidth
    {
      get
      {
        if (m_spaceWidth != 0f) return m_spaceWidth;
        m_spaceWidth = GetWidth(" ");
        return m_spaceWidth;
      }
    }

    /// <summary>
    /// With AllocateStandards, creates slots for the whole standard alphabet and loads it now.
    /// Otherwise it creates one slot and loads glyphs on demand. A FreeTypeException is logged with
    /// the family name, breaks into the debugger, and is rethrown.
    /// </summary>
    internal FontTTFforDPI(FontTTF parent, Dpi dpi)
    {
      Parent = parent;
      DPI = dpi;
      try
      {
        m_glyphCache = new Dictionary<uint, CachedGlyph>();
        m_texturePages = new List<TextureRef>(1);

        m_borderSize = new ipoint(1, 1);
        if (Parent.AllocateStandards)
        {
          uint[] charsToPreload = m_standardGlyphs;
          PreloadStorage(charsToPreload.Length);

          UpdateGlyphs(charsToPreload);
        }
        else
        {
          PreloadStorage(1);
        }
      }
      catch (FreeTypeException e)
      {
        Log.WriteLine(eLog.Critical, "Error in font \"{0}\": {1}", Parent.FamilyName ?? "<NULL>", e.Message);
        YYDebug.BreakDebugger();
        throw;
      }
    }

    /// <summary>
    /// Ignores null or empty arrays. Otherwise it loads any code points not yet known and renders
    /// the requested ones into slots.
    /// </summary>
    public void RequestCharacters(uint[] _requestedChars, bool _allowReplacements = true)
    {
      if (_requestedChars == null || (_requestedChars.Length == 0)) return;
      UpdateGlyphs(_requestedChars, _allowReplacements);
    }

    /// <summary>
    /// Converts a FreeType 26.6 fixed-point value to pixels using the face descriptor's rounding
    /// mode. For example, 10.25 gives 10 with Floor, 10 with Round, and 11 with Ceil. Without a
    /// descriptor, or with an unlisted mode, ToInt32 is used.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int fixedToInt(Fixed26Dot6 _value)
    {
      if (Parent.FaceDescriptor == null) return _value.ToInt32();
      switch (Parent.FaceDescriptor.PointConversion)
      {
        case ePointToIntRounding.Floor: return _value.Floor();
        case ePointToIntRounding.Round: return _value.Round();
        case ePointToIntRounding.Ceil: return _value.Ceiling();
        default: return _value.ToInt32();
      }
    }

    /// <summary>
    /// Disposes every page, drops all cached glyphs and builds fresh slot storage sized for the old
    /// character count. It then forgets all characters, so the next request loads them again.
    /// Zeroing m_cachedHeight forces the face size to be applied again.
    /// </summary>
    public void ResetFont()
    {
      m_cachedHeight = 0;

      for (int i = 0; i < m_texturePages.Count; i++)
      {
        TextureRef page = m_texturePages[i];
        TextureRef.DisposeTexture(ref page);
      }

      m_glyphCache = new Dictionary<uint, CachedGlyph>();
      m_texturePages.Clear();
      m_glyphCache.Clear();

      PreloadStorage(m_characters.Count);

      m_characters.Clear();
    }

    /// <summary>
    /// The face belongs to Parent, so its current size may have been set by other code. The char
    /// size for this DPI is applied again when no height is cached or the face's height differs
    /// from the cached one. Ascender, descender and height are refreshed only in that case. Each
    /// Size object obtained is disposed.
    /// </summary>
    private void SetTypeFaceSize()
    {
      PushFreetypeConfiguration();
      var metrics = TypeFace.Size;
      if (m_cachedHeight == 0 || fixedToInt(metrics.Metrics.Height) != m_cachedHeight)
      {
        TypeFace.SetCharSize(0, new Fixed26Dot6(Parent.RequestedSize), (uint)DPI.dpi, (uint)DPI.dpi);
        metrics.Dispose();
        metrics = TypeFace.Size;
        m_cachedHeight = fixedToInt(metrics.Metrics.Height);
        m_cachedDescender = fixedToInt(metrics.Metrics.Descender);
        m_cachedAscender = fixedToInt(metrics.Metrics.Ascender);
      }
      metrics.Dispose();
      PopFreetypeConfiguration();
    }

    /// <summary>
    /// Rebuilds the slot list from scratch, starting from a 256-pixel page. Maximum glyph sizes are
    /// measured first, because slot size and page size depend on them. The page grows until one
    /// page holds the whole standard alphabet. Slots are then laid out row by row with a one-pixel
    /// border and wrap to a new row when a glyph would cross the right edge.
    /// </summary>
    private void PreloadStorage(int _preloadGlyphCount)
    {
      int tpageSize = 256;

      SetTypeFaceSize();
      SetMaxGlyphSize();

      var pageSize = FindPageParameters(tpageSize, m_standardGlyphs.Length);
      tpageSize = pageSize.tpageSize;
      int glyphsPerPage = pageSize.glyphsPerPage;

      // Slot indices run from 0 to _preloadGlyphCount - 1. i starts at -1 because the inner loop
      // pre-increments it. p is the number of pages to create and grows when a page fills.
      m_glyphSlotCount = _preloadGlyphCount;
      int i = -1;
      int p = 1;
      int x = 0, y = 0;

      m_textureSlotCache = new LinkedList<GlyphTextureSlot>();
      for (int t = 0; t < p; t++)
      {
        TextureRef texturePage = TextureManager.CreateEmpty(new ImageRef(tpageSize, tpageSize), RendererTextureFlags.Nearest);
        if (Parent.RenderMode == eRenderMode.SDF)
        {
          // no interpolation for the main texture itself
          texturePage.ActualTexture.Filter = RendererTextureFlags.Nearest;
        }

        m_texturePages.Add(texturePage);
        texturePage.ActualTexture.ClearRegion(new irect(0, 0, texturePage.width, texturePage.height, true), new Colour(CLEAR_COLOR));

        x = m_borderSize.x;
        y = m_borderSize.y;
        // A page is left when the next row would pass the bottom edge or the index reaches a
        // multiple of glyphsPerPage. Incrementing p lets the outer loop create another page and
        // continue from the next index.
        while (++i < m_glyphSlotCount)
        {
          var slot = new GlyphTextureSlot
          {
            TexturePage = m_texturePages[t],
            regionWidth = MaxGlyphWidth,
            regionHeight = MaxGlyphHeight,
            loc = new ipoint(x, y)
          };

          m_textureSlotCache.AddLast(slot);

          x += MaxGlyphWidth + m_borderSize.x;

          if (x > (tpageSize - MaxGlyphWidth))
          {
            x = m_borderSize.x;
            y += MaxGlyphHeight + m_borderSize.y;
          }

          if ((y + MaxGlyphHeight > tpageSize) || (i != 0 && (i % glyphsPerPage == 0)))
          {
            p++;
            break;
          }
        }

        // Stops once every requested slot has been placed, so no empty extra page is created.
        if (i >= m_glyphSlotCount) break;
      }

      // Saves the cursor so ExtendStorage can keep filling the last page.
      m_nextSlotX = x;
      m_nextSlotY = y;
      m_texturePageSize = tpageSize;
    }

    /// <summary>
    /// Doubles the page side until one page holds at least requestedGlyphsSize slots. For example,
    /// with 20×30 slots, 96 fit on a 256 page. A request for 100 moves to 512, which holds 24×16 =
    /// 384. If no slot fits even once, the count stays zero and the loop does not end.
    /// </summary>
    private PageParameters FindPageParameters(int initialPageSize, int requestedGlyphsSize)
    {
      int tpageSize = initialPageSize;
      int glyphsPerPage = GetGlyphsPerPage(tpageSize);
      while (glyphsPerPage < requestedGlyphsSize)
      {
        tpageSize *= 2;
        glyphsPerPage = GetGlyphsPerPage(tpageSize);
      }
      return new PageParameters(tpageSize, glyphsPerPage);
    }

    // Been accused of bad names, so...
    // glyphSlot: a single slot for a character in the whole collection of font-textures; an index into one texture page
    // texturePage: one big collection of glyph textures; a bitmap with a lot of character images
    // glyphOnTexturePage: a single character image, indexable via glyphSlot
    private void ExtendStorage(int _size)
    {
      // Adds _size slots after the existing ones, continuing from the saved cursor on the last
      // page. Whenever a page fills, it starts a fresh cleared page of the same size. A zero
      // glyphs-per-page value would make the modulo checks below divide by zero, so the method
      // returns early.
      int glyphsPerPage = GetGlyphsPerPage(m_texturePageSize);
      if (glyphsPerPage == 0)
      {
        YYDebug.BreakDebugger("Font glyphs per page is 0");
        return;
      }

      // i is the index of the last existing slot. The loop pre-increments it, so new slots begin
      // at m_glyphSlotCount.
      int i = m_glyphSlotCount - 1;
      m_glyphSlotCount += _size;

      int p = m_texturePages.Count - 1 ;
      int t_end = p;

      int x = m_nextSlotX;
      int y = m_nextSlotY;

      // We will start a new page of glyphs if:
      bool startNewPage = (y + MaxGlyphHeight > m_texturePageSize)    // The new glyph is going to extend beyond the current page
                          || (i != 0 && (i % glyphsPerPage == 0));    // OR We're at the start of the page (haven't a glyph at 0), and the page is full

      // t_end grows each time a page fills, so the loop runs once more and starts a new page for
      // the remaining slots.
      for (int t = p; t <= t_end; t++)
      {
        if (startNewPage)
        {
          // Create new glyph cache page & initialize its slot pool
          TextureRef texturePage = TextureManager.CreateEmpty(new ImageRef(m_texturePageSize, m_texturePageSize), RendererTextureFlags.Nearest);

          m_texturePages.Add(texturePage);
          texturePage.ActualTexture.ClearRegion(new irect(0, 0, texturePage.width, texturePage.height, true), new Colour(CLEAR_COLOR));

          x = m_borderSize.x;
          y = m_borderSize.y;
        }

        while (++i < m_glyphSlotCount)
        {
          var slot = new GlyphTextureSlot()
          {
            TexturePage = m_texturePages[t],
            regionWidth = MaxGlyphWidth,
            regionHeight = MaxGlyphHeight,
            loc = new ipoint(x, y)
          };

          m_textureSlotCache.AddLast(slot);

          x += MaxGlyphWidth + m_borderSize.x;

          // Wraps to a new row when another slot plus its border would not fit before the right
          // edge.
          if (x > m_texturePageSize - (MaxGlyphWidth + m_borderSize.x))
          {
            x = m_borderSize.x;
            y += MaxGlyphHeight + m_borderSize.y;
          }

          if (y + MaxGlyphHeight > m_texturePageSize || (i != 0 && (i % glyphsPerPage == 0)))
          {
            t_end++;
            startNewPage = true;
            break;
          }
        }

        if (i >= m_glyphSlotCount) break;
      }

      m_nextSlotX = x;
      m_nextSlotY = y;
    }

    /// <summary>
    /// Walks the face's charmap from its first entry until FreeType reports glyph index 0, and
    /// collects every code point the face maps.
    /// </summary>
    public List<uint> GetAvailableChars()
    {
      var list = new List<uint>(1024);

      uint gindex;
      uint charcode = TypeFace.GetFirstChar(out gindex);
      while (gindex != 0)
      {
        list.Add(charcode);
        charcode = TypeFace.GetNextChar(charcode, out gindex);
      }
      return list;
    }

    // this calculates the MaxGlyphSize. This value cannot decrease.
    // If a new character requires more than the current max size, a new glyph cache is created with
    // new dimensions.
    private void SetMaxGlyphSize()
    {
      int i = -1;

      PushFreetypeConfiguration();

      TypeFace.DontThrowExecutionTooLong = true;
      SetTypeFaceSize();

      MaxGlyphWidth = 0;
      MaxGlyphHeight = 0;
      MaxNonSDFGlyphWidth = 0;
      MaxNonSDFGlyphHeight = 0;

      bool foundPoison = false;

      while (++i < m_standardGlyphs.Length)
      {
        var chr = m_standardGlyphs[i];

        var glyphIndex = TypeFace.GetCharIndex(chr);
        if (glyphIndex == 0) continue;

        var res = false;
        try
        {
          res = TypeFace.LoadGlyph(glyphIndex, Parent.LoadFlags, Parent.LoadTarget);
          // For SDF, the plain bitmap is rendered first so that the unpadded size is recorded for
          // MaxNonSDF*.
          if (Parent.RenderMode == eRenderMode.SDF)
          {
            TypeFace.Glyph.RenderGlyph(RenderMode.Normal);
            FTBitmap bitmap = TypeFace.Glyph.Bitmap;
            int w = bitmap?.Width ?? fixedToInt(TypeFace.Glyph.Metrics.Width);
            int h = bitmap?.Rows ?? fixedToInt(TypeFace.Glyph.Metrics.Height);
            MaxNonSDFGlyphWidth = w > MaxNonSDFGlyphWidth ? w : MaxNonSDFGlyphWidth;
            MaxNonSDFGlyphHeight = h > MaxNonSDFGlyphHeight ? h : MaxNonSDFGlyphHeight;
          }
          else
          {
            TypeFace.Glyph.RenderGlyph(TranslateRenderMode());
          }
        }
        catch (Exception)
        {
          Log.WriteLine(eLog.Critical, "FontFreeType failed to load glyph='" + glyphIndex + "', for face='" + TypeFace.FamilyName + "'");
        }

        var texture = TypeFace;
        if (!res)
        {
          if (!foundPoison)
          {
            OnLoadGlyphFailed("UpdateGlyps(): Execution context too long, potential poison font", this);
            foundPoison = true;
          }

          FontTTF replacementFont = FontManager.GetReplacementFont(this, chr);
          if (replacementFont == null) continue;
          texture = replacementFont.TypeFace;
          texture.LoadChar(chr, Parent.LoadFlags, Parent.LoadTarget);
        }

        // A missing bitmap falls back to the outline metrics.
        FTBitmap glyphBitmap = texture.Glyph.Bitmap;
        int width = (glyphBitmap?.Width ?? fixedToInt(texture.Glyph.Metrics.Width));
        int height = (glyphBitmap?.Rows ?? fixedToInt(texture.Glyph.Metrics.Height));

        eRenderMode renderMode= Parent.RenderMode;
        switch (renderMode)
        {
          // SDF bitmaps carry the spread on every side. For example, a 20×24 glyph with a spread
          // of 8 needs a 36×40 slot.
          case eRenderMode.SDF:
            {
              uint sdfSpread = Parent.sdfSpread;
              width += (int)sdfSpread * 2;
              height += (int)sdfSpread * 2;
            }
            break;

          default:
            break;
        }

        MaxGlyphWidth = width > MaxGlyphWidth ? width : MaxGlyphWidth;
        MaxGlyphHeight = height > MaxGlyphHeight ? height : MaxGlyphHeight;
        // Outside SDF mode, slot size and drawn size are the same.
        if (renderMode != eRenderMode.SDF)
        {
          MaxNonSDFGlyphWidth = MaxGlyphWidth;
          MaxNonSDFGlyphHeight = MaxGlyphHeight;
        }
      }

      TypeFace.DontThrowExecutionTooLong = false;

      PopFreetypeConfiguration();
    }

    /// <summary>
    /// Counts slots per page after a one-pixel margin, each slot taking its size plus a border. For
    /// example, a 256 page with 20×30 slots gives (254/21) × (254/31) = 12 × 8 = 96.
    /// </summary>
    private int GetGlyphsPerPage(int _texturePageSize)
    {
      int numPerX = (_texturePageSize - 2 * m_borderSize.x) / (MaxGlyphWidth  + m_borderSize.x);
      int numPerY = (_texturePageSize - 2 * m_borderSize.y) / (MaxGlyphHeight + m_borderSize.y);
      return numPerX * numPerY;
    }

    /// <summary>
    /// Adds the new, distinct code points to m_characters before loading them. Nested GetGlyph
    /// calls then do not request them again, and a code point the face lacks is never requested
    /// twice. Each new glyph is measured, cached with its kerning, and checked against the slot
    /// size. If any glyph is larger than the current slots, every slot and page is rebuilt and all
    /// known characters are drawn again. Otherwise storage is extended if needed and the requested
    /// glyphs are drawn into slots.
    /// </summary>
    private void UpdateGlyphs(uint[] _requestedChars, bool _allowReplacements = true)
    {
      SetTypeFaceSize();

      uint[] charsToUpdate;

      if (_requestedChars.Any())
      {
        // Get a list of chars that have been requested, but we don't already have added to the internal list
        var charsToAdd = _requestedChars.Where(_ch => !m_characters.Contains(_ch)).ToList();

        int charsToAddCount = charsToAdd.Count;
        if (charsToAddCount == 0) return;

        charsToUpdate = charsToAddCount > 1 ? charsToAdd.Distinct().ToArray() : charsToAdd.ToArray();
        foreach (var ch in charsToUpdate)
        {
          m_characters.Add(ch);
        }
      }
      else
      {
        return;
      }

      bool forceGregor = false;
      var count = charsToUpdate.Length;

      PushFreetypeConfiguration();
      TypeFace.DontThrowExecutionTooLong = true;

      bool foundPoison = false;
      for (int i = 0; i < count; i++)
      {
        var chr = charsToUpdate[i];
        // find the glyph index of the unicode character
        var glyphIndex = TypeFace.GetCharIndex(chr);
        // A missing glyph gets no cache entry. GetGlyph then falls back to a replacement font for
        // it.
        if (glyphIndex == 0) continue;

        // A load failure is reported once per call, and that character is left uncached.
        if (!TypeFace.LoadGlyph(glyphIndex, Parent.LoadFlags, Parent.LoadTarget))
        {
          if (!foundPoison)
          {
            OnLoadGlyphFailed("UpdateGlyps(): Execution context too long, potential poison font", this);
            foundPoison = true;
          }
          continue;
        }

        GlyphMetrics metrics = TypeFace.Glyph.Metrics;

        // Not a control character, and not one that's not rendered 
        // (this caused visual poisoning, as each FT version handles these some variously)
        if (Parent.RenderMode == eRenderMode.SDF
            && !IsAControlCharacter(chr)
            && metrics.Width != 0 && metrics.Height != 0)
        {
          TypeFace.Glyph.RenderGlyph(RenderMode.Normal);
          FTBitmap bitmap = TypeFace.Glyph.Bitmap;
          int w = bitmap?.Width ?? fixedToInt(metrics.Width);
          int h = bitmap?.Rows ?? fixedToInt(metrics.Height);
          if (w > MaxNonSDFGlyphWidth || h > MaxNonSDFGlyphHeight)
          {
            MaxNonSDFGlyphWidth = Math.Max(MaxNonSDFGlyphWidth, w);
            MaxNonSDFGlyphHeight = Math.Max(MaxNonSDFGlyphHeight, h);
          }
        }

        TypeFace.Glyph.RenderGlyph(TranslateRenderMode());

        FTBitmap b = TypeFace.Glyph.Bitmap;
        var width = (b?.Width ?? fixedToInt(metrics.Width));
        var height = (b?.Rows ?? fixedToInt(metrics.Height));

        // Sanity check, to deal with stuff that doesn't look like it should, but is outside of OUR control. Still need to implement alt fonts for that though!

        if (width < m_texturePageSize && height < m_texturePageSize)
        {
          // A larger glyph means the existing slots are too small. The flag triggers the full
          // rebuild after the loop.
          if (width > MaxGlyphWidth || height > MaxGlyphHeight)
          {
            forceGregor = true;
            MaxGlyphWidth = Math.Max(MaxGlyphWidth, width);
            MaxGlyphHeight = Math.Max(MaxGlyphHeight, height);
            if (Parent.RenderMode != eRenderMode.SDF)
            {
              MaxNonSDFGlyphWidth = MaxGlyphWidth;
              MaxNonSDFGlyphHeight = MaxGlyphHeight;
            }
          }      

          var glyph = new CachedGlyph(this) {
            character = chr,
            index = glyphIndex,
            width = width,
            advance = fixedToInt(metrics.HorizontalAdvance),
            bearing = new ipoint(fixedToInt(metrics.HorizontalBearingX), fixedToInt(metrics.HorizontalBearingY)),
            height = height,
            uv = new point[2]
          };

          // Records the horizontal kerning against every character in the face's charmap, keeping
          // only non-zero amounts and keying them by the following code point. This costs one
          // kerning query per charmap entry for each new glyph.
          if (TypeFace.HasKerning && Parent.ApplyKerning)
          {
            glyph.Kerning = new Dictionary<uint, int>();
            uint nextgi;
            uint kernchr = TypeFace.GetFirstChar(out nextgi);
            while (nextgi != 0)
            {
              int amount = fixedToInt(TypeFace.GetKerning(glyph.index, nextgi, KerningMode.Default).X);
              if (amount != 0)
              {
                glyph.Kerning.Add(kernchr, amount);
              }

              kernchr = TypeFace.GetNextChar(kernchr, out nextgi);
            }
          }

          // Add throws on a duplicate key. Only code points that were not yet in m_characters
          // reach this point, which keeps it from happening here.
          m_glyphCache.Add(chr, glyph);
        }
      }
      TypeFace.DontThrowExecutionTooLong = false;

      // Full rebuild. Every old slot is dropped and every glyph loses its slot, because slot sizes
      // and positions change.
      if (forceGregor)
      {
        m_glyphSlotCount = 0;
        m_textureSlotCache.Clear();

        m_nextSlotX = m_borderSize.x;
        m_nextSlotY = m_borderSize.y;

        foreach (var g in m_glyphCache.Values)
        {
          MaxGlyphHeight = Math.Max(MaxGlyphHeight, g.height);
          MaxGlyphWidth = Math.Max(MaxGlyphWidth, g.width);
          g.slot = null;
        }

        var currTexturePageSize = m_texturePageSize;
        // Page size is chosen for the number of characters in this call, and it never shrinks. If
        // it grows, all pages are replaced by one page of the new size.
        var pageSize = FindPageParameters(m_texturePageSize, count);
        var newSize = pageSize.tpageSize;
        m_texturePageSize = Math.Max(newSize, m_texturePageSize);

        // If we're out of glyph storage (i.e. the texture pages are full), create a new texture page
        if (m_texturePageSize != currTexturePageSize)
        {
          foreach (var t in m_texturePages)
          {
            t.Dispose();
          }
          m_texturePages.Clear();

          TextureRef texturePage = TextureManager.CreateEmpty(new ImageRef(m_texturePageSize, m_texturePageSize), RendererTextureFlags.Nearest);
          if (Parent.RenderMode == eRenderMode.SDF)
          {
            // no interpolation for the main texture itself
            texturePage.ActualTexture.Filter = RendererTextureFlags.Nearest;
          }

          m_texturePages.Add(texturePage);
        }

        // Every remaining page is cleared so that no stale glyph images are left in reused areas.
        foreach (var t in m_texturePages)
        {
          t.ActualTexture.ClearRegion(new irect(0, 0, t.width, t.height, true), new Colour(CLEAR_COLOR));
        }

        // m_glyphSlotCount is zero here, so this allocates one slot for every known character.
        // Each character is then drawn again. Listeners must refresh any glyph or texture
        // references they kept.
        ExtendStorage(m_characters.Count);

        foreach (uint chr in m_characters)
        {
          GetGlyph(chr, true, _allowReplacements);
        }

        OnGlyphSlotsFlushed.Throw();
      }
      else
      {
        // No size change: only new slots are added, and only when there are more characters than
        // slots.
        if (m_characters.Count > m_glyphSlotCount)
        {
          ExtendStorage(charsToUpdate.Length);
        }

        // All requested characters are drawn, including ones that were already known, so that each
        // has a slot.
        foreach (var chr in _requestedChars)
        {
          GetGlyph(chr, true, _allowReplacements);
        }
      }

      PopFreetypeConfiguration();
    }

    /// <summary>
    /// Maps the parent's render mode to FreeType's. Unlisted modes render as Normal.
    /// </summary>
    private RenderMode TranslateRenderMode()
    {
      switch (Parent.RenderMode)
      {
        case eRenderMode.Mono:
          return RenderMode.Mono;

        case eRenderMode.Lcd:
          return RenderMode.Lcd;

        case eRenderMode.VerticalLcd:
          return RenderMode.VerticalLcd;

        case eRenderMode.SDF:
          return RenderMode.Sdf;

        default:
          return RenderMode.Normal;
      }
    }

    /// <summary>
    /// Draws one glyph into a slot and sets its UVs. The slot area is cleared first so that a
    /// smaller glyph leaves no remains of the previous one. A replacement glyph is loaded from its
    /// own font's face. It returns false only when the glyph cannot be loaded. A render exception
    /// is logged, and the UVs are still set.
    /// </summary>
    private bool CacheGlyphImage(GlyphTextureSlot _slot, CachedGlyph _glyph)
    {
      SetTypeFaceSize();

      TextureRef t = _slot.TexturePage;
      t.ActualTexture.ClearRegion(new irect(_slot.loc.x, _slot.loc.y, _slot.regionWidth, _slot.regionHeight, true), new Colour(0x00000000u));

      // force atlas to use its own face size
      Face tf = TypeFace;
      if (_glyph.font != this)
      {
        tf = _glyph.font.TypeFace;
      }

      if (!tf.LoadGlyph(_glyph.index, Parent.LoadFlags, Parent.LoadTarget))
      {
        OnLoadGlyphFailed("CacheGlyphImage(): Execution context too long, potential poison font", this);
        return false;
      }

      // Non-standard characters cause stupid issues on PS4; FT2.8.1 renders an empty texture, FT2.9+ causes a crash creating the texture.
      // So we're gonna check for those and not render them
      if (!IsAControlCharacter(_glyph.character) && _glyph.width != 0 && _glyph.height != 0)
      {
        try
        {
          eRenderMode renderMode = Parent.RenderMode;
          switch (renderMode)
          {
            // For SDF, the bearing is taken from the plain render, so positions match the unpadded
            // glyph. DrawTextSDF then shifts the text by the spread to line up the padded image.
            case eRenderMode.SDF:
              tf.Glyph.RenderGlyph(RenderMode.Normal);
              _glyph.bearing.x = tf.Glyph.BitmapLeft;
              _glyph.bearing.y = tf.Glyph.BitmapTop;
              break;

            default:
              break;
          }

          tf.Glyph.RenderGlyph(TranslateRenderMode());
          var bitmap = tf.Glyph.Bitmap;
          if (renderMode != eRenderMode.SDF)
          {
            _glyph.bearing.x = tf.Glyph.BitmapLeft;
            _glyph.bearing.y = tf.Glyph.BitmapTop;
          }

          int w = bitmap.Width;
          int h = bitmap.Rows;
          // RGBA buffer sized to the whole slot. For example, a 36×40 slot takes 5760 bytes, and
          // the bitmap is copied into its top-left area.
          byte[] result = new byte[_slot.regionWidth * 4 * _slot.regionHeight];
          bitmap.ToARGBByteArray(255, 255, 255, 255, w, h, _slot.regionWidth, _slot.regionHeight, result);
          t.ActualTexture.UpdateRegion(new irect(_slot.loc.x, _slot.loc.y, _slot.regionWidth, _slot.regionHeight, true), result);
        }
        catch (Exception e)
        {
          YYDebug.PrintException($"Failed to render glyph \'{(char)_glyph.character}\' of face {TypeFace.FamilyName}({TypeFace.StyleName}, {TypeFace.StyleFlags}, {Parent.RequestedSize})", e);
        }
      }
      // Texture coordinates as fractions of the page. For example, a 20-pixel glyph at x = 22 on a
      // 256 page spans u from 22/256 ≈ 0.086 to 42/256 ≈ 0.164.
      _glyph.uv[0] = new point((float)_slot.loc.x / t.width, (float)_slot.loc.y / t.height);
      _glyph.uv[1] = new point((float)(_slot.loc.x + _glyph.width) / t.width, (float)(_slot.loc.y + _glyph.height) / t.height);
      return true;
    }

    /// <summary>
    /// Looks up a glyph and requests the code point first if it is unknown. With
    /// _updateTextureSlotCache, a glyph without a slot gets one and is drawn. A glyph that is
    /// missing, or that fails to draw, is taken from a replacement font. If none exists, the '?'
    /// glyph is used, and a missing '?' returns null. The result is stored under _chr, so later
    /// lookups skip the fallback.
    /// </summary>
    public CachedGlyph GetGlyph(uint _chr, bool _updateTextureSlotCache = false, bool _allowReplacements = true)
    {
      if (!m_characters.Contains(_chr))
      {
        RequestCharacters(new[] {_chr}, _allowReplacements);
      }

      PushFreetypeConfiguration();
      TypeFace.DontThrowExecutionTooLong = true;

      bool needsReplace = false;

      CachedGlyph g;
      if (m_glyphCache.TryGetValue(_chr, out g))
      {
        if (_updateTextureSlotCache && g.slot == null)
        {
          // Takes the tail slot and moves it to the head, so the next assignment takes a different
          // slot.
          GlyphTextureSlot slot = m_textureSlotCache.Last();
          m_textureSlotCache.Remove(slot);
          m_textureSlotCache.AddFirst(slot);
          if (CacheGlyphImage(slot, g))
          {
            g.slot = slot;
          }
          else
          {
            needsReplace = true;
          }
        }
      }
      else
      {
        // Control characters get no replacement and return null.
        needsReplace = _allowReplacements && !IsAControlCharacter(_chr);
      }

      TypeFace.DontThrowExecutionTooLong = false;

      if (needsReplace)
      {
        FontTTF replacement = FontManager.GetReplacementFont(this, _chr);
        if (replacement == null)
        {
          g = _chr == 63u ? null : GetGlyph(63u); // question mark
        }
        else
        {
          // The replacement font's instance for the same DPI supplies the glyph. Its slot lives on
          // that font's pages.
          g = replacement.FindByDPI(DPI).GetGlyph(_chr, _updateTextureSlotCache, _allowReplacements);
        }
        if (g != null)
        {
          m_glyphCache[_chr] = g;
        }
      }

      PopFreetypeConfiguration();

      return g;
    }

    /// <summary>
    /// Marks the font as using replacement glyphs and writes the family name with the error to the
    /// console.
    /// </summary>
    private static void OnLoadGlyphFailed(string _error, FontTTFforDPI _font)
    {
      _font.UsesReplacementGlyphs = true;
      Console.WriteLine("Failed to load font glyph in \"{0}\": {1}", _font.TypeFace.FamilyName, _error);
    }

    /// <summary>
    /// Values above 0xFFFF cannot be cast to char without losing bits, so they are never treated as
    /// control characters. For example, 0x0A is a control character and 0x41 is not.
    /// </summary>
    private static bool IsAControlCharacter(uint _chr)
    {
      if (_chr > 65535) return false;
      if (char.GetUnicodeCategory((char)_chr) == UnicodeCategory.Control) return true;
      return false;
    }

    /// <summary>
    /// Holds a code point taken from the text and the number of UTF-16 units it came from.
    /// </summary>
    private struct SGlyphIndex
    {
      public uint glyphIndex;
      public uint charCount;

      public SGlyphIndex(uint _glyphIndex, uint _charCount)
      {
        glyphIndex = _glyphIndex;
        charCount = _charCount;
      }
    }

    /// <summary>
    /// Turns text into code points, joining surrogate pairs in either order. The second half of a
    /// pair is skipped, so it is not added as its own code unit.
    /// </summary>
    private static List<uint> GetFinalGlyphList(string _text)
    {
      // Null or empty text gives an empty list. A valid pair becomes one code point above 0xFFFF,
      // and an unpaired surrogate is kept as its own value.
      int count = _text?.Length ?? 0;
      var glyphList = new List<uint>(count);

      if (string.IsNullOrEmpty(_text)) return glyphList;

      for (var i = 0; i < count; i++)
      {
        uint chr;
        if (i + 1 < count && char.IsLowSurrogate(_text[i]) && char.IsHighSurrogate(_text[i + 1]))
        {
          chr = (uint)char.ConvertToUtf32(_text[i + 1], _text[i]);
          i++;
        }
        else if (i + 1 < count && char.IsHighSurrogate(_text[i]) && char.IsLowSurrogate(_text[i + 1]))
        {
          chr = (uint)char.ConvertToUtf32(_text[i], _text[i + 1]);
          i++;
        }
        else
        {
          chr = _text[i];
        }
        glyphList.Add(chr);
      }

      return glyphList;
    }

    /// <summary>
    /// Splits text into text elements. A single unit gives one entry with count 1. A surrogate
    /// pair, in either order, gives one code point with count 2. Longer elements, such as a letter
    /// with combining marks, give one entry per UTF-16 unit.
    /// </summary>
    private static List<SGlyphIndex> GetFinalGlyphList_CharCount(string _text)
    {
      var glyphList = new List<SGlyphIndex>(_text?.Length ?? 0);

      if (string.IsNullOrEmpty(_text)) return glyphList;

      var iterator = StringInfo.GetTextElementEnumerator(_text);
      while (iterator.MoveNext())
      {
        string chr = iterator.GetTextElement();
        // single char
        if (chr.Length == 1)
        {
          glyphList.Add(new SGlyphIndex(chr[0], 1));
          continue;
        }

        // surrogate pair
        if (char.IsLowSurrogate(chr[0]))
        {
          glyphList.Add(new SGlyphIndex((uint)char.ConvertToUtf32(chr[1], chr[0]), 2));
          continue;
        }
        if (char.IsHighSurrogate(chr[0]))
        {
          glyphList.Add(new SGlyphIndex((uint)char.ConvertToUtf32(chr[0], chr[1]), 2));
          continue;
        }

        // bloody diacritics -- as if the tooltips ellipsis weren't enough of a headache
        foreach (char ch in chr)
        {
          glyphList.Add(new SGlyphIndex(ch, 1));
        }
      }

      return glyphList;
    }

    /// <summary>
    /// Advance of one drawn glyph and how many UTF-16 units of the source string it consumed, so
    /// callers can map widths back to string positions.
    /// </summary>
    public struct SGlyphWidth
    {
      public float glyphWidth;
      public uint charCount;

      public SGlyphWidth(float _width, uint _charCount)
      {
        glyphWidth = _width;
        charCount = _charCount;
      }
    }

    /// <summary>
    /// Gives one entry per glyph with its advance, including kerning against the following glyph.
    /// Zero code points are skipped and produce no entry. This may load glyphs as a side effect.
    /// </summary>
    public List<SGlyphWidth> GetGlyphWidths(string _text)
    {
      List<SGlyphIndex> glyphList = GetFinalGlyphList_CharCount(_text);

      int count = glyphList.Count;
      var result = new List<SGlyphWidth>();

      for (var i = 0; i < count; i++)
      {
        var thischar = glyphList[i].glyphIndex;
        if (thischar == 0) continue;

        var nextchar = (uint)((i < count-1) ? glyphList[i + 1].glyphIndex : 0);
        float glyphWidth = GetKerningAdjustedAdvance(thischar, nextchar);

        result.Add(new SGlyphWidth(glyphWidth, glyphList[i].charCount));
      }

      return result;
    }

    /// <summary>
    /// Sums each glyph's advance plus kerning against the next glyph. _charSpacing is added only
    /// between glyphs, never after the last one. For example, "AB" with spacing 2 gives adv(A) +
    /// kern(A,B) + 2 + adv(B).
    /// </summary>
    public float GetWidth(string _text, float _charSpacing = 0)
    {
      float result = 0;
      List<uint> glyphList = GetFinalGlyphList(_text);
      int count = glyphList.Count;

      for (var i = 0; i < count; i++)
      {
        var thischar = glyphList[i];
        if (thischar == 0) continue;

        // force cache to be filled with glyph
        var nextchar = (i + 1 < count) ? glyphList[i + 1] : 0;
        result += GetKerningAdjustedAdvance(thischar, nextchar);
        if (_charSpacing != 0 && nextchar != 0)
        {
          result += _charSpacing;
        }
      }

      return result;
    }

    /// <summary>
    /// Returns the glyph's bitmap width, not its advance, or 0 when no glyph or fallback exists.
    /// </summary>
    public float GetGlyphWidth(uint _chr)
    {
      CachedGlyph glyph = GetGlyph(_chr);
      return glyph?.width ?? 0;
    }

    /// <summary>
    /// Matches NonSDFFontHeight but as a float. DrawOrderedText uses it as line height.
    /// </summary>
    public float GetHeight()
    {
      return Math.Max(m_cachedHeight, MaxNonSDFGlyphHeight);
    }

    public float GetFontDefinedHeight()
    {
      return m_cachedHeight;
    }

    /// <summary>
    /// The height is FontHeight regardless of content, so an empty string still measures one line
    /// tall.
    /// </summary>
    public void MeasureString(string _text, out float _width, out float _height)
    {
      _width = GetWidth(_text);
      _height = FontHeight;
    }

    /// <summary>
    /// Splits on '\n'. The width is the widest line and the height is FontHeight per line, so
    /// "a\nb" is two lines tall. Null or empty text gives 0 × 0.
    /// </summary>
    public void MeasureStringLines(string _text, out float _w, out float _h)
    {
      _w = 0f;
      _h = 0f;
      if (string.IsNullOrEmpty(_text)) return;
      var lines = _text.Split('\n');
      foreach (string line in lines)
      {
        float lineWidth, lineHeight;
        MeasureString(line, out lineWidth, out lineHeight);
        _w = Math.Max(_w, lineWidth);
        _h += lineHeight;
      }
    }

    /// <summary>
    /// Returns 0 for a glyph that is missing with no fallback. When no next character follows, the
    /// plain advance is returned.
    /// </summary>
    private float GetKerningAdjustedAdvance(uint _thisChar, uint _nextChar)
    {
      CachedGlyph glyph = GetGlyph(_thisChar);
      if (glyph == null) return 0;
      var result = glyph.advance;
      if (glyph.Kerning == null || _nextChar == 0) return result;

      int kerning;
      if (glyph.Kerning.TryGetValue(_nextChar, out kerning))
      {
        result += kerning;
      }
      return result;
    }

    /// <summary>
    /// Moves the start x left by the full scaled width for Right and by half for Centre. Right
    /// takes precedence if both flags are set.
    /// </summary>
    private void HorizontalAlignment(string _line, eFontAlign _fontalign, float _scaleX, ref float _x)
    {
      if ((_fontalign & eFontAlign.Right) != 0)
      {
        _x -= GetWidth(_line) * _scaleX;
      }
      else if ((_fontalign & eFontAlign.Centre) != 0)
      {
        _x -= GetWidth(_line) * _scaleX * 0.5f;
      }
    }

    /// <summary>
    /// Moves y up by half the block height for Middle or the full height for Bottom. Middle takes
    /// precedence.
    /// </summary>
    private void VerticalAlignment(eFontAlign _fontalign, ref float _y, float _totalHeight)
    {
      if ((_fontalign & eFontAlign.Middle) != 0)
      {
        _y -= _totalHeight * 0.5f;
      }
      else if ((_fontalign & eFontAlign.Bottom) != 0)
      {
        _y -= _totalHeight;
      }
    }

    /// <summary>
    /// Emits two triangles, six vertices, covering the glyph's scaled rectangle, with the matching
    /// UV corners from its atlas slot.
    /// </summary>
    public static void DrawGlyph(PrimitiveBuilder<VertexFormatXYCUV> _builder, CachedGlyph _glyph, float _x, float _y, Colour _col, float _scaleX = 1f, float _scaleY = 1f)
    {
      _builder.AddXYCUV(_x,                           _y,                            _col,  _glyph.uv[0].x,  _glyph.uv[0].y);
      _builder.AddXYCUV(_x + (_glyph.width * _scaleX),  _y,                            _col,  _glyph.uv[1].x,  _glyph.uv[0].y);
      _builder.AddXYCUV(_x + (_glyph.width * _scaleX), (_y + (_glyph.height * _scaleY)), _col,  _glyph.uv[1].x,  _glyph.uv[1].y);

      _builder.AddXYCUV(_x + (_glyph.width * _scaleX), (_y + (_glyph.height * _scaleY)), _col,  _glyph.uv[1].x,  _glyph.uv[1].y);
      _builder.AddXYCUV(_x,                           (_y + (_glyph.height * _scaleY)), _col,  _glyph.uv[0].x,  _glyph.uv[1].y);
      _builder.AddXYCUV(_x,                           _y,                            _col,  _glyph.uv[0].x,  _glyph.uv[0].y);
    }

    /// <summary>
    /// Scaled drawing used by DrawOrderedText. A new batch starts whenever a glyph lives on a
    /// different page, including replacement glyphs on another font's pages. Spaces are advanced
    /// but not drawn. The advance and kerning are scaled by _sx, and the final pen x is returned
    /// through _currX.
    /// </summary>
    private void DrawTextLtoR(string _text, ref float _currX, float _currY, float _sx, float _sy, float _lineHeight, Colour _col)
    {
      if (string.IsNullOrEmpty(_text)) return;
      var glyphList = GetFinalGlyphList(_text);

      PrimitiveBuilder<VertexFormatXYCUV> builder = null;
      TextureRef texture = null;
      int count = glyphList.Count;
      for (var i = 0; i < count; i++)
      {
        uint chr = glyphList[i];
        if (chr == 0) continue;

        CachedGlyph g = GetGlyph(chr, true);
        if (g == null) continue;

        if (builder == null || texture != g.slot.TexturePage)
        {
          if (builder != null)
          {
            builder.End();
          }

          builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, count * 6, "fontDrawing").SetTexture1(g.slot.TexturePage);
          texture = g.slot.TexturePage;
        }

        var x = _currX + g.bearing.x;
        if (chr != ' ')
        {
          var y = _currY + (_lineHeight - g.bearing.y);
          DrawGlyph(builder, g, (int)Math.Floor(x), (int)Math.Floor(y), _col, _sx, _sy);
        }

        var advance = g.advance;
        if (g.Kerning != null && i < count - 1)
        {
          int kerning;
          uint nextchar = glyphList[i + 1];
          if (g.Kerning.TryGetValue(nextchar, out kerning))
          {
            advance += kerning;
          }
        }

        _currX += advance * _sx;
      }

      if (builder != null)
      {
        builder.End();
      }
    }

    /// <summary>
    /// Draws SDF text. Line height is the unpadded glyph height, and the start is moved back by the
    /// spread to undo the SDF padding. Thresholds map distances to the shader's 0..1 range with
    /// divide = 1/(2·spread) and offset 0.5. For example, spread 8 and thickness 4 give a core
    /// threshold of 1 − (4/16 + 0.5) = 0.25. The drop shadow is drawn first, at an offset with the
    /// blur shader, and the main text is drawn over it.
    /// </summary>
    public void DrawTextSDF(string _text, float _currX, float _currY, float _lineHeight, Colour _col, float _charSpacing, float _wordSpacing, rect _clip, SDFEffectParams _ef)
    {
      _lineHeight = NonSDFFontHeight;
      var spread = (float)Parent.sdfSpread;
      _currX -= spread;
      _currY -= spread;
      _clip = null;

      bool effectsOn = _ef != null && _ef.effectsActive;
      Shader shader;
      // Without effects, the plain SDF shader is set, the text is drawn, and the previous global
      // shader is restored.
      if (effectsOn == false)
      {
        shader = ShaderManager.Get("sdf_shader");
        Shader prevShader = ShaderManager.SetGlobalTextureShader(shader);
        DrawTextLtoR(_text, _currX, _currY, _lineHeight, _col, _charSpacing, _wordSpacing, _clip);
        ShaderManager.SetGlobalTextureShader(prevShader);
        return;
      }

      // Setting the draw colour here makes every *ColourFinal property return its colour
      // multiplied by it.
      _ef.ColourMultiply = _col;

      float divide = 1.0f / (((float)Parent.sdfSpread) * 2.0f);
      float offset = 0.5f;

      float thickness= MathHelper.Clamp(_ef.thickness, -32, 32);

      Shader prevSdf= null;
      if (_ef.dropShadowEnable)
      {
        shader = ShaderManager.Get("sdf_blur_shader");
        prevSdf = ShaderManager.SetGlobalTextureShader(shader);

        {
          // The softness widens the band around the edge. For example, softness 8 with spread 8
          // and thickness 0 gives soft = 4, lower = 1 − (4/16 + 0.5) = 0.25 and upper = 0.75.
          float soft = MathHelper.Clamp(_ef.dropShadowSoftness, 0, 64) / 2;
          float lower = 1.0f - (((thickness + soft) * divide) + offset);
          float upper = 1.0f - (((thickness - soft) * divide) + offset);
          // make sure we never go beyond the ends, because it breaks the shader
          lower = MathHelper.Clamp(lower, 0.001f, 0.9999f);

          shader.SetFloats("gm_SDF_Blur_MinMax", new[] { lower, upper });
          shader.SetColour("gm_SDF_Blur_Col", _ef.dropShadowColourFinal);
        }

        DrawTextLtoR(_text, _currX + _ef.dropShadowOffsetX, _currY + _ef.dropShadowOffsetY, _lineHeight, _col, _charSpacing, _wordSpacing, _clip);
      }

      shader = ShaderManager.Get("sdf_effect_shader");
      Shader sdfPrev = ShaderManager.SetGlobalTextureShader(shader);
      // prevSdf keeps the shader that was active before the first swap, so the restore at the end
      // returns to it whether or not a shadow was drawn.
      if (prevSdf == null)
      {
        prevSdf = sdfPrev;
      }

      {
        float threshold = 1.0f - ((thickness * divide) + offset);
        threshold = MathHelper.Clamp(threshold, 0.001f, 0.9999f);
        shader.SetFloats("gm_SDF_Core_Thresh", new[] { threshold });
        shader.SetColour("gm_SDF_Core_Col", _ef.coreColourFinal);
      }

      shader.SetBool("gm_SDF_DrawGlow", _ef.glowEnable);
      if (_ef.glowEnable)
      {
        // Both glow distances are clamped to 0..64. For example, start 0, end 8, spread 8 and
        // thickness 0 give the range 0 to 0.5.
        float start = MathHelper.Clamp(_ef.glowStart, 0, 64);
        float end = MathHelper.Clamp(_ef.glowEnd, 0, 64);
        float lower = 1.0f - (((end + thickness) * divide) + offset);
        float upper = 1.0f - (((start + thickness) * divide) + offset);
        shader.SetFloats("gm_SDF_Glow_MinMax", new[] { lower, upper });
        shader.SetColour("gm_SDF_Glow_Col", _ef.glowColourFinal);
      }

      shader.SetBool("gm_SDF_DrawOutline", _ef.outlineEnable);
      if (_ef.outlineEnable)
      {
          float outline = MathHelper.Clamp(_ef.outlineDistance, 0, 64);
          float lower = 1.0f - (((outline + thickness) * divide) + offset);
          lower = MathHelper.Clamp(lower, 0.001f, 0.9999f);

          shader.SetFloats("gm_SDF_Outline_Thresh", new[] { lower });
          shader.SetColour("gm_SDF_Outline_Col", _ef.outlineColourFinal);
      }

      DrawTextLtoR(_text, _currX, _currY, _lineHeight, _col, _charSpacing, _wordSpacing, _clip);

      ShaderManager.SetGlobalTextureShader(prevSdf);
    }

    /// <summary>
    /// Unscaled drawing with spacing and clipping. A glyph is drawn only if its span overlaps the
    /// clip's horizontal range, and the pen still advances either way. Spaces are not drawn, get no
    /// kerning, and also add _wordSpacing. Other glyphs add _charSpacing plus kerning against the
    /// next code point.
    /// </summary>
    public void DrawTextLtoR(string _text, float _currX, float _currY, float _lineHeight, Colour _col, float _charSpacing, float _wordSpacing, rect _clip)
    {
      if (string.IsNullOrEmpty(_text)) return;
      var glyphList = GetFinalGlyphList(_text);

      PrimitiveBuilder<VertexFormatXYCUV> builder = null;
      TextureRef texture = null;
      int count = glyphList.Count;
      for (var i = 0; i < count; i++)
      {
        uint chr = glyphList[i];
        if (chr == 0) continue;

        CachedGlyph g = GetGlyph(chr, true);
        if (g == null) continue;

        if (builder == null || texture != g.slot.TexturePage)
        {
          if (builder != null)
          {
            builder.End();
          }

          builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, count * 6, "fontDrawing").SetTexture1(g.slot.TexturePage);
          texture = g.slot.TexturePage;
        }

        float advance;
        var x = _currX + g.bearing.x;
        if (chr != ' ')
        {
          var y = _currY + (_lineHeight - g.bearing.y);
          if (_clip == null || (x + g.advance >= _clip.left && x < _clip.right))
          {
            DrawGlyph(builder, g, (int)Math.Floor(x), (int)Math.Floor(y), _col);
          }

          advance = g.advance + _charSpacing;
          if (g.Kerning != null && i < count - 1)
          {
            int kerning;
            uint nextchar = glyphList[i + 1];
            if (g.Kerning.TryGetValue(nextchar, out kerning))
            {
              advance += kerning;
            }
          }
        }
        else
        {
          advance = g.advance + _charSpacing + _wordSpacing;
        }
        _currX += advance;
      }

      if (builder != null)
      {
        builder.End();
      }
    }

    /// <summary>
    /// Draws multi-line text. It starts at _y plus the cached descender, aligns the whole block
    /// vertically, and aligns each line horizontally. Every line start is snapped to whole pixels,
    /// and lines are placed GetHeight() apart. It returns the pen x after the last line. Without a
    /// face it returns _x unchanged, and a null colour means white.
    /// </summary>
    public float DrawOrderedText(string _text, float _x, float _y, float _scalex, float _scaley, eFontAlign _halign, eFontAlign _valign, Colour _col = null)
    {
      if (TypeFace == null) return _x;
      if (_col == null)
      {
        _col = DefaultColour;
      }

      var splitted = _text.Split('\n');
      int numlines = splitted.Length;

      var ty = _y + m_cachedDescender;
      var tx = _x;

      var lineHeight = GetHeight();
      VerticalAlignment(_valign, ref ty, lineHeight * numlines);

      for (var i = 0; i < numlines; ++i)
      {
        tx = _x;
        string text = splitted[i];

        HorizontalAlignment(text, _halign, _scalex, ref tx);

        tx = (float)Math.Floor(tx);
        ty = (float)Math.Floor(ty);

        DrawTextLtoR(text, ref tx, ty, _scalex, _scaley, lineHeight, _col);

        ty += lineHeight;
      }

      return tx;
    }

    /// <summary>
    /// Nesting depth of PushFreetypeConfiguration. Only the outermost push applies the descriptor's
    /// settings, and only the matching last pop resets them. Each push must be paired with a pop
    /// while Parent's Should* flags stay the same, otherwise the count drifts.
    /// </summary>
    int m_configCount;
    void PushFreetypeConfiguration()
    {
      bool changeInterp= Parent.ShouldChangeInterpreter;
      bool changeWarp= Parent.ShouldChangeWarpHinting;
      if (changeInterp || changeWarp)
      {
        if (m_configCount++ == 0)
        {
          FaceOpDescriptor desc= Parent.FaceDescriptor;
          if (changeInterp)
          {
            FontManager.SetInterpreter(desc.Interpreter);
          }

          if (changeWarp)
          {
            FontManager.SetWarpHinting(desc.WarpHinting);
          }
        }
      }
    }

    void PopFreetypeConfiguration()
    {
      bool changeInterp = Parent.ShouldChangeInterpreter;
      bool changeWarp = Parent.ShouldChangeWarpHinting;
      if (changeInterp || changeWarp)
      {
        // The last pop restores TrueType40 and turns warp hinting off, not whatever settings were
        // active before the push.
        if (--m_configCount == 0)
        {
          if (changeInterp)
          {
            FontManager.SetInterpreter(eSupportedInterpreters.TrueType40);
          }

          if (changeWarp)
          {
            FontManager.SetWarpHinting(false);
          }
        }
      }
    }

    /// <summary>
    /// Draws every atlas page at full size, side by side from (x, y), and returns the sum of their
    /// heights.
    /// </summary>
    public int DrawDebug(int x, int y)
    {
      if (TypeFace == null) return 0;

      int total = 0;

      for (var i = 0; i < m_texturePages.Count; i++)
      {
        var t = m_texturePages[i];
        PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6, "Debug" + i).SetTexture1(t);
        var w = t.width;
        var h = t.height;

        builder.AddXYCUV(x, y, Colour.White, 0, 0);
        builder.AddXYCUV(x + w, y, Colour.White, 1, 0);
        builder.AddXYCUV(x + w, y + h, Colour.White, 1, 1);

        builder.AddXYCUV(x + w, y + h, Colour.White, 1, 1);
        builder.AddXYCUV(x, y + h, Colour.White, 0, 1);
        builder.AddXYCUV(x, y, Colour.White, 0, 0);
        builder.End();

        x += w;
        total += h;
      }

      return total;
    }


    /// <summary>
    /// Releases the texture pages. Glyph slots that still refer to them must not be drawn
    /// afterwards.
    /// </summary>
    internal void Dispose()
    {
      if (m_texturePages == null) return;
      foreach (TextureRef t in m_texturePages)
      {
        t.Dispose();
      }
    }

    /// <summary>
    /// Settings for the SDF effect shader. Each effect is switched on by its distance or offset
    /// values being non-zero, not by a separate flag. The *Final colours are multiplied by
    /// ColourMultiply when it is set.
    /// </summary>
    public class SDFEffectParams
    {
      public float thickness;

      public Colour coreColour;
      public Colour coreColourFinal { get{ return MultiplyColour(coreColour); } }

      public float glowEnd;
      public float glowStart;
      public Colour glowColour;

      public float outlineDistance;
      public Colour outlineColour;

      public float dropShadowSoftness;
      public float dropShadowOffsetX;
      public float dropShadowOffsetY;
      public Colour dropShadowColour;

      /// <summary>
      /// True when any effect is switched on, or when the core colour or thickness differs from the
      /// defaults. The defaults set by SetDefaults make it false.
      /// </summary>
      public bool effectsActive { get { return (coreColour != Colour.White) || (this.thickness != 0) || glowEnable || outlineEnable || dropShadowEnable; } }

      public bool glowEnable { get { return (glowEnd != 0) || (glowStart != 0); } }
      public Colour glowColourFinal { get { return MultiplyColour(glowColour); } }

      public bool outlineEnable { get { return (outlineDistance != 0); } }
      public Colour outlineColourFinal { get { return MultiplyColour(outlineColour); } }

      public bool dropShadowEnable { get { return (dropShadowSoftness != 0) || (dropShadowOffsetX != 0) || (dropShadowOffsetY != 0); } }
      public Colour dropShadowColourFinal { get { return MultiplyColour(dropShadowColour); } }

      public Colour ColourMultiply { get; set; }
      /// <summary>
      /// Multiplies the colour component by component. For example, red 1.0 times a colour
      /// multiplier of 0.5 gives 0.5. A null multiplier returns the input unchanged.
      /// </summary>
      Colour MultiplyColour(Colour _in)
      {
        if(ColourMultiply == null)
        {
          return _in;
        }
        Colour cm = ColourMultiply;
        float r = _in.redf * cm.redf;
        float g = _in.greenf * cm.greenf;
        float b = _in.bluef * cm.bluef;
        float a = _in.alphaf * cm.alphaf;
        return new Colour(r, g, b, a);
      }

      public SDFEffectParams()
      {
        SetDefaults();
      }

      public void SetDefaults()
      {
        thickness = 0;

        coreColour = Colour.White;

        glowStart = 0;
        glowEnd = 0;
        glowColour = Colour.White;

        outlineDistance = 0;
        outlineColour = Colour.Black;

        dropShadowSoftness = 0;
        dropShadowOffsetX = dropShadowOffsetY = 0;
        dropShadowColour = Colour.Black;
      }
    }
  }
}
