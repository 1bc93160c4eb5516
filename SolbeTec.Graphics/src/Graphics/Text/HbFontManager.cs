/*
 * Discovers installed font files, indexes their faces by family and style, and hands out
 * HarfBuzz-backed faces by name, with fallback choices for missing glyphs. Initialize scans local,
 * system and platform font folders into the families table, where each family holds four slots
 * indexed by its bold and italic bits. GetFont reads that table, and FaceInfo opens the FreeType
 * and HarfBuzz faces lazily on first use. FindFontSupportingCodepoint walks the preference
 * fallback, the Windows font links and then every family, and caches the winner per face.
 * FontTexturePageManager packs glyph bitmaps into power-of-two size buckets of texture pages,
 * which grow by doubling and reuse slots released on dispose.
 */
#region using

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;

using Core.CoreOS.Graphics;
using Core.CoreOS.System;

using HarfBuzzSharp;

using Microsoft.Win32;

using SDL2;

using SharpFont;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.Resources;

using static SDL2.SDL;
using static SDL2.SDL.SDL_BlendMode;
using static SDL2.SDL.SDL_TextureAccess;

using HbBuffer = HarfBuzzSharp.Buffer;

using Face = SharpFont.Face;

using Matrix = System.Numerics.Matrix4x4;


#endregion
namespace Graphics.Text;

public static class HbFontManager
{
    #region Fields

    /// <summary>
    /// Shared FreeType library used to open every Face here, both during discovery and in
    /// FaceInfo.SfFace; faces opened from it need it to stay alive.
    /// </summary>
    public static Library Lib { get; } = new Library();
    public static FontTexturePageManager TexturePages { get; } = new FontTexturePageManager();

    /// <summary>
    /// Set by SetDefaultFont and null until then; it can stay null if neither the requested font
    /// nor Open Sans was found.
    /// </summary>
    public static HbFontFace? DefaultFace { get; private set; }

    private static readonly Dictionary<string, HbFontFace> loaded = [];

    /// <summary>
    /// Maps a family name to four FaceInfo slots indexed by (int)(style &amp; (Bold|Italic)), so 0
    /// is regular and 3 is bold italic. Any slot may be null when that style was not found. Only
    /// discovery fills this table, and a later face with the same family and style overwrites the
    /// earlier one.
    /// </summary>
    private static readonly Dictionary<string, FaceInfo[]> families = [];

    public static IReadOnlyDictionary<string, FaceInfo[]> Families => families;

    /// <summary>
    /// Per-face cache of the faces already chosen by FindFontSupportingCodepoint. It is checked
    /// before any new search and grows by one entry for each search that misses the cache.
    /// </summary>
    private static readonly Dictionary<HbFontFace, List<HbFontFace>> knownReplacements = [];

    /// <summary>
    /// Fallback chosen in preferences; it is tried first among the replacement candidates and is
    /// refreshed whenever that setting changes.
    /// </summary>
    private static HbFontFace? secondaryFallbackFace;

    /// <summary>
    /// Open Sans, the last-resort face used by SetDefaultFont, and by GetFont when a lookup throws;
    /// null if Open Sans was not discovered.
    /// </summary>
    private static HbFontFace? tertiaryFallbackFace;

    /// <summary>
    /// Optional FreeType allocation tracker; when it is null, TotalBytes reports 0.
    /// </summary>
    private static readonly FtMemoryManager? memoryMan;

    /// <summary>
    /// Set once any scanned directory contains a Mysql subdirectory. Because it is never reset,
    /// every directory scanned after that is read at its top level only.
    /// </summary>
    public static bool VirusFontFound { get; private set; } = false;

    public static int TabSize { get; set; } = 4;

    #endregion
    #region Methods

    /// <summary>
    /// Must run before GetFont or SetDefaultFont, since both only read the families table filled
    /// here. Directories are scanned in order: the Fonts folder next to the entry assembly, the
    /// system font folder, then the platform folders. A face found later therefore replaces an
    /// earlier one with the same family and style.
    /// </summary>
    public static void Initialize()
    {
        Stopwatch timer = Stopwatch.StartNew();

        string local_fonts = RalvoVel.Combine(RalvoVel.GetDirectoryName(Assembly.GetEntryAssembly()!.Location), "Fonts");
        DiscoverFontsFromDirectory(local_fonts);

        string system_fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        DiscoverFontsFromDirectory(system_fonts);

        // Other OS types scan only the two folders above.
        switch (Core.CoreOS.System.Platform.OSType)
        {
            case OSType.Windows:
                string app_data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                DiscoverFontsFromDirectory(Path.Combine(app_data, "Microsoft", "Windows", "Fonts"));
                break;

            case OSType.Linux:
                DiscoverFontsFromDirectory("/usr/share/fonts");
                break;

            case OSType.MacOS:
                DiscoverFontsFromDirectory("/System/Library/Fonts");
                DiscoverFontsFromDirectory("/Library/Fonts");
                break;
        }

        timer.Stop();

        Log.WriteLine(eLog.Default, "Discovered {0} fonts in {1}ms.", families.Count, timer.ElapsedMilliseconds);
        Log.WriteLine(eLog.Default, "Using {0}mb in font ram cache", TotalBytes / 1024f / 1024f);

        // The fallback setting can only be read after preferences load, so it is resolved once at
        // that point and again on each change. GetFont returns null for an unknown name, which
        // leaves no secondary fallback.
        PreferencesManager.OnLoaded.DoOnce(() =>
        {
            secondaryFallbackFace = GetFont(PreferencesManager.GetSetting<string>("machine.General Settings.FallbackFont"), StyleFlags.None);
        });
        PreferencesManager.OnChange.DoEveryTime((List<string> _changes) =>
        {
            foreach (string item in _changes)
            {
                if (item == "machine.General Settings.FallbackFont")
                {
                    secondaryFallbackFace = GetFont(PreferencesManager.GetSetting<string>("machine.General Settings.FallbackFont"), StyleFlags.None);
                }
            }
        });

        // Resolved after all scanning so the lookup can see every directory; a missing Open Sans
        // leaves this null and is logged below.
        tertiaryFallbackFace = GetFont("Open Sans", StyleFlags.None)!;

        if (tertiaryFallbackFace is null)
        {
            Log.WriteLine(eLog.Critical, "Unable to find 'Open Sans' fallback font");
        }
    }

    /// <summary>
    /// Returns early when the current default's FullName equals fontName. Otherwise it looks up the
    /// regular style and falls back to Open Sans, which can still leave DefaultFace null.
    /// </summary>
    public static void SetDefaultFont(string fontName)
    {
        if (DefaultFace is not null && DefaultFace.FaceInfo.FullName == fontName)
        {
            return;
        }

        DefaultFace = GetFont(fontName, StyleFlags.None);
        if (DefaultFace is null)
        {
            DefaultFace = tertiaryFallbackFace;
        }
    }

    /// <summary>
    /// Returns a new dictionary sorted by family name with the default string comparer; the
    /// FaceInfo arrays are the same instances as in the internal table.
    /// </summary>
    public static Dictionary<string, FaceInfo[]> GetOrderedFontFamilies()
    {
        return families
            .OrderBy(_font => _font.Key)
            .ToDictionary(_pair => _pair.Key, _pair => _pair.Value);
    }

    /// <summary>
    /// Maps the current OS to a monospace family and point size, and unknown OS types get the
    /// Windows choice. GetFont uses this for the 'system-monospace' alias and ignores the size.
    /// </summary>
    public static void ResolvePlatformSpecificMonospaceFont(out string fontName, out int fontSize)
    {
        switch (Core.CoreOS.System.Platform.OSType)
        {
            case OSType.Linux:
                fontName = "Noto Sans Mono";
                fontSize = 10;
                break;

            case OSType.MacOS:
                fontName = "Menlo";
                fontSize = 9;
                break;

            default:
            case OSType.Windows:
                fontName = "Consolas";
                fontSize = 10;
                break;
        }
    }

    /// <summary>
    /// Adds every scalable, named face found in fontDirectory to families. Files matching *.tt* and
    /// *.ot* at the top level are listed first. Unless VirusFontFound is set, subdirectories are
    /// searched as well, and paths already listed are skipped so each file is opened once.
    /// </summary>
    private static void DiscoverFontsFromDirectory(string fontDirectory)
    {
        // Opens one face of a file and records it. For face index 0 it also walks the other faces
        // of a collection file. Load failures are logged and the face is skipped.
        void AddFontIfValid(string path, int faceIndex)
        {
            Face face;
            try
            {
                face = new(Lib, path, faceIndex);
            }
            catch (Exception er)
            {
                Log.WriteLine(eLog.Default, "Failed to load font face '{0}': {1}", path, er.Message);
                return;
            }

            // Unnamed and bitmap-only faces are ignored, so families holds scalable faces only.
            if (string.IsNullOrEmpty(face.FamilyName) || (face.FaceFlags & FaceFlags.Scalable) == 0)
            {
                return;
            }

            // Only the bold and italic bits are kept, which gives values 0 through 3 that index
            // the four-slot style array below.
            StyleFlags styleFlags = face.StyleFlags & (StyleFlags.Bold | StyleFlags.Italic);
            string style = (styleFlags & (StyleFlags.Bold | StyleFlags.Italic)) switch
            {
                StyleFlags.Bold | StyleFlags.Italic => " Bold Italic",
                StyleFlags.Bold => " Bold",
                StyleFlags.Italic => " Italic",
                _ => " Regular",
            };

            // The family key is the face's string form with the style suffix stripped; for
            // example, with Bold set, 'Foo Bold' becomes 'Foo'. A name that does not end with the
            // suffix is kept whole and so forms its own family entry.
            string familyName = face.ToString()!;
            if (familyName.EndsWith(style))
            {
                familyName = familyName.Remove(familyName.Length - style.Length);
            }

            if (!families.TryGetValue(familyName, out FaceInfo[]? styles))
            {
                styles = new FaceInfo[4];
                families.Add(familyName, styles);
            }

            // IsAntiAliased is always true here, and IsIconFont is decided from the file name
            // alone.
            FaceInfo info = new()
            {
                Path = path,
                FaceIndex = faceIndex,
                Style = styleFlags,
                IsMonospaced = (face.FaceFlags & FaceFlags.FixedWidth) != 0,
                IsAntiAliased = true,
                IsIconFont = IsFontIcon(path),
                FullName = face.ToString()!,
            };

            // Overwrites any face already stored for this family and style, so the last one
            // scanned wins.
            styles[(int)styleFlags] = info;

            // Only face 0 runs this loop, so the calls for indexes 1 and up do not recurse again.
            if (faceIndex == 0)
            {
                for (int i = 1; i < face.FaceCount; i++)
                {
                    AddFontIfValid(path, i);
                }
            }

            // The FreeType face is closed here; FaceInfo reopens it lazily through SfFace when it
            // is needed.
            face.Dispose();
        }
        // Matches file names ending in icon_font, icon-font or icons, ignoring case; such faces
        // are left out of the replacement candidates.
        bool IsFontIcon(string path)
        {
            string filename = RalvoVel.GetFileNameWithoutExtension(path);
            return filename.EndsWith("icon_font", StringComparison.OrdinalIgnoreCase)
                || filename.EndsWith("icon-font", StringComparison.OrdinalIgnoreCase)
                || filename.EndsWith("icons", StringComparison.OrdinalIgnoreCase);
        }

        if (!Directory.Exists(fontDirectory))
        {
            return;
        }

        List<string> fonts = [];

        // Scan root directory at a much faster rate.
        fonts.AddRange(Directory.GetFiles(fontDirectory, "*.tt*", SearchOption.TopDirectoryOnly));
        fonts.AddRange(Directory.GetFiles(fontDirectory, "*.ot*", SearchOption.TopDirectoryOnly));

        if (Directory.Exists(RalvoVel.Combine(fontDirectory, "Mysql")))
        {
            VirusFontFound = true;
        }

        // The recursive listing also returns the top-level files, hence the Contains checks, each
        // of which is a linear scan of the list.
        if (!VirusFontFound)
        {
            foreach (string j in Directory.GetFiles(fontDirectory, "*.tt*", SearchOption.AllDirectories))
            {
                if (!fonts.Contains(j))
                {
                    fonts.Add(j);
                }
            }
            foreach (string j in Directory.GetFiles(fontDirectory, "*.ot*", SearchOption.AllDirectories))
            {
                if (!fonts.Contains(j))
                {
                    fonts.Add(j);
                }
            }
        }

        for (int i = 0; i < fonts.Count; i++)
        {
            AddFontIfValid(fonts[i], 0);
        }
    }

    /// <summary>
    /// Looks up an exact family name, compared case-sensitively by the default dictionary comparer,
    /// and returns the face for the requested style, creating its HarfBuzz face on first access. It
    /// returns null for an unknown family or a missing style. If anything throws, such as a style
    /// value above 3 indexing past the array or a failure while building the face, Open Sans is
    /// returned instead.
    /// </summary>
    public static HbFontFace? GetFont(string fontName, StyleFlags style = StyleFlags.None)
    {
        if (string.Equals(fontName, "system-monospace", StringComparison.OrdinalIgnoreCase))
        {
            ResolvePlatformSpecificMonospaceFont(out fontName, out int _);
        }

        try
        {
            if (!families.TryGetValue(fontName, out FaceInfo[]? data))
            {
                return null;
            }

            return data[(int)style]?.HbFace;
        }
        catch
        {
        }
        return tertiaryFallbackFace;
    }

    /// <summary>
    /// Only Windows supplies linked fonts. Every other OS gets null, which leaves the replacement
    /// search to the preference fallback and the full family scan.
    /// </summary>
    private static IReadOnlyList<string>? FindLinkedFont(string fontName)
    {
        switch (Core.CoreOS.System.Platform.OSType)
        {
            case OSType.Windows:
                return FindLinkedFont_Windows(fontName);

            case OSType.Linux:
                return null;

            case OSType.MacOS:
                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Reads the system font-link list for fontName, which may be a single string or a
    /// multi-string. A missing value or a registry error yields null.
    /// </summary>
    private static IReadOnlyList<string>? FindLinkedFont_Windows(string fontName)
    {
        object? obj;
        try
        {
            obj = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\FontLink\\SystemLink", fontName, null);
        }
        catch
        {
            return null;
        }

        IList<string> strings;

        if (obj is string s)
        {
            strings = [s];
        }
        else if (obj is IList<string> stringsObj)
        {
            strings = stringsObj;
        }
        else
        {
            return null;
        }

        // Each entry is split on commas, and its second field, when present and non-blank,
        // replaces the entry in place; for example, 'a.ttc,Some Face' becomes 'Some Face', while
        // 'b.ttf' stays as it is.
        for (int i = 0; i < strings.Count; i++)
        {
            string? face_name = strings[i].Split(',').ElementAtOrDefault(1);

            if (!string.IsNullOrWhiteSpace(face_name))
            {
                strings[i] = face_name;
            }
        }

        // Both shapes that reach here, a List<string> built from a single value and a string[]
        // from a multi-string, implement IReadOnlyList<string>, so the cast holds.
        return (IReadOnlyList<string>)strings;
    }

    /// <summary>
    /// Returns a face with a glyph for codepoint, trying first the replacements already found for
    /// this face, in the order they were found. On a miss, the candidates are scanned until three
    /// matches are seen. The chosen face, or the original face when nothing matches, is appended to
    /// the cache, so a later request is answered from the cache only if a cached face has the
    /// glyph.
    /// </summary>
    public static HbFontFace FindFontSupportingCodepoint(HbFontFace face, uint codepoint)
    {
        if (!knownReplacements.TryGetValue(face, out List<HbFontFace>? known))
        {
            known = [];
            knownReplacements.Add(face, known);
        }

        foreach (HbFontFace item in known)
        {
            if (item.GetGlyphIndex(codepoint) != 0)
            {
                return item;
            }
        }

        HbFontFace? perfect_match = null,
            monospace_mismatch = null,
            style_mismatch = null;

        foreach (HbFontFace candidate in YieldReplacementCandidates(face))
        {
            // Stops once all three slots are filled; until then, candidates keep being opened and
            // queried.
            if (perfect_match is not null && monospace_mismatch is not null && style_mismatch is not null)
            {
                break;
            }

            FaceInfo info = candidate.FaceInfo;

            if (info == null)
            {
                continue;
            }

            // Queries the FreeType face, which opens the candidate's file on first use.
            if (info.SfFace.GetCharIndex(codepoint) == 0)
            {
                continue;
            }

            // The first candidate with the glyph always becomes perfect_match, and the result
            // prefers it, so the two later slots only decide when the loop stops; for example,
            // candidates A, B and C that all have the glyph give A.
            if (perfect_match is null)
            {
                perfect_match = candidate;
            }
            else if (monospace_mismatch is null && (info.IsMonospaced != face.FaceInfo.IsMonospaced || info.SfFace.IsFixedWidth != face.FaceInfo.SfFace.IsFixedWidth))
            {
                monospace_mismatch = candidate;
            }
            else if (style_mismatch is null)
            {
                style_mismatch = candidate;
            }
        }

        // With no candidate carrying the glyph, the original face is returned, so callers always
        // get a non-null face.
        HbFontFace result = perfect_match ?? monospace_mismatch ?? style_mismatch ?? face;

        known.Add(result);

        return result;
    }

    /// <summary>
    /// Produces candidates lazily in priority order: the preference fallback, then the Windows
    /// linked fonts for this face's full name in its style, then the same-style face of every
    /// discovered family except icon fonts, in dictionary order. A face can appear more than once,
    /// for example the fallback again during the family scan.
    /// </summary>
    private static IEnumerable<HbFontFace> YieldReplacementCandidates(HbFontFace face)
    {
        if (secondaryFallbackFace is not null)
        {
            yield return secondaryFallbackFace;
        }

        IReadOnlyList<string>? linkedFonts = FindLinkedFont(face.FaceInfo.FullName);
        if (linkedFonts is not null)
        {
            foreach (string fontName in linkedFonts)
            {
                HbFontFace? font = GetFont(fontName, face.FaceInfo.Style);
                if (font is not null)
                {
                    yield return font;
                }
            }
        }

        // Pull a list of fonts from the database.
        foreach (FaceInfo[] info in families.Values)
        {
            // Indexed by the original face's style, so only families that have that exact style
            // are considered.
            FaceInfo subface = info[(int)face.FaceInfo.Style];
            if (subface is not null && !subface.IsIconFont)
            {
                yield return subface.HbFace;
            }
        }
    }

    private static void SetWarpHinting(bool _enable)
    {
    }

    public static int TotalBytes => memoryMan?.TotalBytes ?? 0;

    #endregion
    #region FontTexturePageManager class

    /// <summary>
    /// Groups pages by slot size: bucket n holds pages whose slots are at most 2^n pixels square,
    /// so a glyph only shares a page with glyphs of the same size class.
    /// </summary>
    public sealed class FontTexturePageManager
    {
        #region Fields

        /// <summary>
        /// Bucket indexes run from 1 to 11; index 0 stays null because ResolveSlotIndex uses 0 to
        /// mean the size could not be classified.
        /// </summary>
        private const int MaxBuckets = 12;

        private readonly List<FontTexturePage>[] buckets;

        #endregion
        #region Constructors

        public FontTexturePageManager()
        {
            buckets = new List<FontTexturePage>[MaxBuckets];

            for (int i = 1; i < MaxBuckets; i++)
            {
                buckets[i] = [];
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Rounds the request up to a power-of-two class, then tries that bucket's pages from
        /// newest to oldest, and opens a new page when none has room. It returns null when the
        /// class is 0 or when even a fresh page cannot place the glyph. For example, 20×30 at 24 pt
        /// gives slot size 64 and bucket 6.
        /// </summary>
        public FontTexturePageSlot? AllocateSlot(int width, int height, int ptSize)
        {
            int slotSize = ResolveSlotSize(width, height, ptSize);
            int slotIndex = ResolveSlotIndex(slotSize);

            if (slotIndex == 0)
            {
                // Could not be allocated.
                return null;
            }

            FontTexturePageSlot? slot = null;

            List<FontTexturePage> bucket = buckets[slotIndex];
            int i = bucket.Count;

            while (slot == null && --i >= 0)
            {
                slot = bucket[i].AllocateSlot(width, height);
            }

            if (slot == null)
            {
                FontTexturePage newSheet = new FontTexturePage(slotSize);
                bucket.Add(newSheet);
                slot = newSheet.AllocateSlot(width, height);
            }

            return slot;
        }

        /// <summary>
        /// Writes every page as a PNG named by its slot size and its index in the bucket, such as
        /// sheet_64_0.png. The target folder must already exist, because File.WriteAllBytes does
        /// not create it.
        /// </summary>
        public void ExportSheets()
        {
            for (int i = 0; i < buckets.Length; i++)
            {
                List<FontTexturePage>? lst = buckets[i];

                if (lst is null)
                {
                    continue;
                }

                for (int j = 0; j < lst.Count; j++)
                {
                    FontTexturePage page =lst[j];
                    string path = Path.Combine("C:\\Temp\\FontTPages", $"sheet_{1 << i}_{j}.png");

                    page.ExportSheet(path);
                }
            }
        }

        /// <summary>
        /// Takes the largest of width, height and point size, adds a quarter for padding, then
        /// rounds up to a power of two. For example, 20, 30 and 24 give 30, then 37, then 64, and a
        /// largest value of 16 pads to 20 and rounds to 32. All zeros give Log(0) = -Infinity, so
        /// the result is 0 and allocation is refused.
        /// </summary>
        private static int ResolveSlotSize(int width, int height, int ptSize)
        {
            int ret = Math.Max(Math.Max(width, height), ptSize);

            ret = ret + ret / 4; // Add padding between x lseast and y least.

            // Round up to the nearest power of 2

            ret = (int)Math.Pow(2, Math.Ceiling(Math.Log(ret) / Math.Log(2.0)));

            return ret;
        }

        /// <summary>
        /// Returns the position of the highest set bit, searching down from bit 12; for the power
        /// of two from ResolveSlotSize this is its exponent, so 64 gives 6. Zero gives 0, which
        /// AllocateSlot treats as not allocatable.
        /// </summary>
        private static int ResolveSlotIndex(int value)
        {
            for (int i = MaxBuckets; i >= 0; i--)
            {
                if ((value & (1 << i)) != 0)
                {
                    return i;
                }
            }

            return 0;
        }

        #endregion
    }

    /// <summary>
    /// One square texture that hands out glyph rectangles row by row; it starts at 256 pixels and
    /// doubles up to 4096. A CPU-side image mirrors the texture so it can be copied when the page
    /// grows and written out on export.
    /// </summary>
    public sealed class FontTexturePage : IDisposable
    {
        #region Properties

        #region Texture property
        public TextureRef Texture { get; private set; }
        #endregion

        #region Size property
        /// <summary>
        /// Current edge length in pixels. Slot texture coordinates divide by it, so they stay
        /// correct after the page doubles.
        /// </summary>
        public int Size { get; set; }
        #endregion

        #region MaxSlotSize property
        /// <summary>
        /// Row height used for every row: rows advance by this amount plus slot padding, whatever
        /// the glyph's actual height.
        /// </summary>
        public int MaxSlotSize { get; set; }
        #endregion

        #endregion
        #region Fields

        private const int MinSize = 256;
        private const int MaxSize = 4096;

        /// <summary>
        /// Margin kept from the page edges at the start of each row and column.
        /// </summary>
        private const int PagePadding = 4;
        /// <summary>
        /// Gap added on each side of a slot, so neighbouring glyphs in a row are at least 2 pixels
        /// apart.
        /// </summary>
        private const int SlotPadding = 1;

        /// <summary>
        /// Released slots, reused by AllocateSlot from the most recently released fitting one.
        /// </summary>
        private readonly List<FontTexturePageSlot> free;

        /// <summary>
        /// The next position within a row.
        /// </summary>
        private int ox;

        /// <summary>
        /// The next row.
        /// </summary>
        private int oy;

        /// <summary>
        /// Edge length before the last growth, and 0 until the page first expands. Rows above it
        /// continue in the strip to the right of the old square, while rows at or below it span the
        /// full width.
        /// </summary>
        private int threshold;

        #endregion
        #region Constructors

        /// <summary>
        /// slotSize becomes MaxSlotSize; the page always starts at the minimum size and grows on
        /// demand.
        /// </summary>
        public FontTexturePage(int slotSize)
        {
            Size = MinSize;
            MaxSlotSize = slotSize;

            ImageRef image = new ImageRef(Size, Size);
            Texture = TextureManager.CreateEmpty(image, RendererTextureFlags.Linear);

            free = [];

            ox = PagePadding;
            oy = PagePadding;
            threshold = 0;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Rejects requests larger than the page's slot class, then reuses the newest released slot
        /// that fits; otherwise it places the glyph at the cursor. It returns null when placing the
        /// glyph would need the page to grow past 4096 pixels.
        /// </summary>
        public FontTexturePageSlot? AllocateSlot(int width, int height)
        {
            if (width > MaxSlotSize || height > MaxSlotSize)
            {
                // This page cannot store this textures, it's too big.
                return null;
            }

            FontTexturePageSlot slot;

            // A free slot is reused only when its area can hold the requested size; the reused
            // slot takes the requested width and height.
            int idx = free.FindLastIndex(s => s.W >= width && s.H >= height);
            if (idx >= 0)
            {
                // Use free slot instead.
                FontTexturePageSlot old = free[idx];
                free.RemoveAt(idx);
                slot = new FontTexturePageSlot()
                {
                    Page = this,
                    X = old.X,
                    Y = old.Y,
                    W = width,
                    H = height
                };
            }
            else
            {
                int px, py;

                // Retries while the position taken from the cursor does not fit inside the page;
                // each pass advances the cursor, wrapping rows and growing the page as needed. For
                // example, on a fresh 256 page with MaxSlotSize 32 and width 20, the first pass
                // takes (4,4), moves the cursor to 26, and returns X=5, Y=5.
                do
                {
                    px = ox;
                    py = oy;

                    ox += width + SlotPadding * 2;

                    // Wraps when another slot of the same width would not fit; the next row starts
                    // MaxSlotSize plus 2 pixels lower.
                    if (ox + width >= Size)
                    {
                        oy += MaxSlotSize + SlotPadding * 2;

                        // After a growth the old square occupies the top-left corner, so rows that
                        // still overlap it start to its right.
                        if (oy >= threshold)
                        {
                            ox = PagePadding;
                        }
                        else
                        {
                            ox = threshold + PagePadding;
                        }

                        if (oy + height >= Size)
                        {
                            // Attempt page resize.
                            if (ExpandTexturePage())
                            {
                                // Growth copies the old image into the top-left of the doubled
                                // texture, so existing slots keep their pixel positions, and the
                                // cursor moves to the top of the new right-hand strip.
                                ox = threshold;
                                oy = PagePadding;
                            }
                            else
                            {
                                // Cannot grow, we need a new page
                                return null;
                            }
                        }
                    }
                }
                while (px + width >= Size || py + height >= Size);

                slot = new FontTexturePageSlot()
                {
                    Page = this,
                    X = px + SlotPadding,
                    Y = py + SlotPadding,
                    W = width,
                    H = height
                };
            }

            return slot;
        }

        /// <summary>
        /// Only records the slot for reuse; its pixels are left in the texture.
        /// </summary>
        public void ReleaseSlot(FontTexturePageSlot slot)
        {
            free.Add(slot);
        }

        /// <summary>
        /// Encodes the CPU-side image, which UpdateBitmap keeps in step with the texture, as PNG
        /// and writes it to filename.
        /// </summary>
        public void ExportSheet(string filename)
        {
            ImageRef image = Texture.ActualTexture.ImageRef;

            TelvoTia img = new TelvoTia(image.width, image.height, image.Raw);

            byte[] imgData = img.GetBinaryFile(ImageFormat.PNG);

            File.WriteAllBytes(filename, imgData);
        }

        /// <summary>
        /// Doubles Size and copies the current image into the top-left of a new image that backs a
        /// new texture. It returns false once doubling would pass 4096: 2048 can grow to 4096, but
        /// 4096 cannot grow. threshold records the old size so AllocateSlot can place rows beside
        /// the copied area.
        /// </summary>
        private bool ExpandTexturePage()
        {
            int newSize = Size << 1;
            if (newSize > MaxSize)
            {
                return false;
            }

            ImageRef src = Texture.ActualTexture.ImageRef;

            ImageRef dst = new ImageRef(newSize, newSize);

            dst.UpdateRegion(src.Raw, new irect(0, 0, src.width, src.height), 0);

            Texture = TextureManager.Create(dst);


            threshold = Size;
            Size = newSize;

            return true;
        }

        private void ReleaseUnmanagedResources()
        {
            Texture.Dispose();
        }

        /// <summary>
        /// Releases the texture; the finalizer does the same if Dispose was never called.
        /// </summary>
        public void Dispose()
        {
            ReleaseUnmanagedResources();

            GC.SuppressFinalize(this);
        }

        ~FontTexturePage()
        {
            ReleaseUnmanagedResources();
        }

        #endregion
    }

    /// <summary>
    /// A pixel rectangle on a page, with texture coordinates derived from the page's current size.
    /// Disposing it returns it to the page's free list. As a record, two slots with the same page
    /// and rectangle compare equal.
    /// </summary>
    public sealed record FontTexturePageSlot : IDisposable
    {
        #region Properties

        #region Page property

        public FontTexturePage Page { get; init; }

        #endregion
        #region X property
        public float X { get; init; }
        #endregion
        #region Y property
        public float Y { get; init; }
        #endregion
        #region W property
        public float W { get; init; }
        #endregion
        #region H property
        public float H { get; init; }
        #endregion
        #region UX property
        /// <summary>
        /// Normalized coordinates for drawing: UX and UY give the top-left corner, VX and VY the
        /// bottom-right. For example, X=5 and W=20 on a 256 page give about 0.0195 and 0.0977.
        /// </summary>
        public float UX => X / Page.Size;
        #endregion
        #region UY property
        public float UY => Y / Page.Size;
        #endregion
        #region VX property
        public float VX => (X + W) / Page.Size;
        #endregion
        #region VY property
        public float VY => (Y + H) / Page.Size;

        #endregion

        #endregion
        #region Fields

        /// <summary>
        /// Prevents the slot from being added to the free list twice, once from Dispose and again
        /// from the finalizer.
        /// </summary>
        private bool isDisposed;

        #endregion
        #region Methods

        /// <summary>
        /// Writes data to both the GPU texture and its CPU-side image. Growth and export read the
        /// CPU copy, so without the second write the glyph would be lost when the page doubles.
        /// </summary>
        public void UpdateBitmap(byte[] data)
        {
            irect r = new irect((int)X, (int)Y, (int)W, (int)H, true);
            Page.Texture.ActualTexture.UpdateRegion(r, data);
            Page.Texture.ActualTexture.ImageRef.UpdateRegion(data, r);
        }

        private void ReleaseUnmanagedResources()
        {
            if (isDisposed)
            {
                return;
            }

            Page.ReleaseSlot(this);
            isDisposed = true;
        }

        public void Dispose()
        {
            ReleaseUnmanagedResources();
            GC.SuppressFinalize(this);
        }

        ~FontTexturePageSlot()
        {
            ReleaseUnmanagedResources();
        }

        #endregion
    }

    /// <summary>
    /// Describes one discovered face and opens its FreeType and HarfBuzz faces on first access,
    /// keeping them for the record's lifetime.
    /// </summary>
    public sealed record FaceInfo
    {
        #region Properties

        #region Path property
        public string Path { get; init; }
        #endregion
        #region FaceIndex property
        public int FaceIndex { get; init; }
        #endregion
        #region Style property
        public StyleFlags Style { get; init; }
        #endregion
        #region FullName property
        public string FullName { get; init; }
        #endregion
        #region IsMonospaced property
        public bool IsMonospaced { get; init; }
        #endregion
        #region IsAntiAliased property

        public bool IsAntiAliased { get; init; }

        #endregion
        #region IsIconFont property
        public bool IsIconFont { get; init; }
        #endregion
        #region SfFace property

        /// <summary>
        /// Opened from Path and FaceIndex with the shared library on first read, then cached;
        /// DontThrowExecutionTooLong is set before any other use.
        /// </summary>
        internal Face SfFace
        {
            get
            {
                if (sfFace == null)
                {
                    sfFace = new Face(Lib, Path, FaceIndex);
                    sfFace.DontThrowExecutionTooLong = true;
                    CharMap[] charMaps = sfFace.CharMaps;
                    if (charMaps == null)
                    {
                        if (charMaps == null || charMaps.Length == 0)
                        {
                            throw new Exception("Missing charmap");
                        }

                        sfFace.SetCharmap(sfFace.CharMaps[0]);
                    }
                }
                return sfFace;
            }
        }
        #endregion
        #region HbFace property
        /// <summary>
        /// Built by the Lazy on first read from this record; later reads return the same face.
        /// </summary>
        public HbFontFace HbFace => hbFace.Value;
        #endregion

        #endregion
        #region Fields

        private Face? sfFace;

        private readonly Lazy<HbFontFace> hbFace;
        #endregion
        #region Constructors

        public FaceInfo()
        {
            // The Lazy uses its default thread-safe mode, so concurrent first reads still build a
            // single HbFontFace.
            hbFace = new(() => new HbFontFace(this));
        }

        #endregion
    }

    /// <summary>
    /// FreeType allocation callbacks that allocate through Marshal and record the size of each live
    /// block, so TotalBytes can report current usage.
    /// </summary>
    private sealed class FtMemoryManager
    {
        #region Properties

        #region TotalBytes property
        public int TotalBytes => allocations.Sum(x => x.Value);
        #endregion

        internal Memory Memory { get; }

        #endregion
        #region Fields

        /// <summary>
        /// Maps a block address to its last requested size in bytes; alloc and realloc add or
        /// update entries, and free removes them.
        /// </summary>
        private readonly Dictionary<nint, int> allocations;

        /// <summary>
        /// Keeps the callback delegates alive for as long as this manager lives, so the function
        /// pointers handed to native code stay valid.
        /// </summary>
        private readonly SharpFont.Internal.MemoryRec rec;
        private readonly nint handle;
        #endregion
        #region Constructors

        public FtMemoryManager()
        {
            allocations = [];

            rec = new()
            {
                alloc = Alloc,
                free = Free,
                realloc = ReAlloc,
                user = IntPtr.Zero
            };
            // The record is copied into unmanaged memory because native code receives a pointer to
            // it.
            handle = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SharpFont.Internal.MemoryRec)));
            Marshal.StructureToPtr(rec, handle, false);
            Memory = new Memory(handle);
        }

        #endregion
        #region Methods

        private nint ReAlloc(nint memory, long currentsize, long newsize, nint block)
        {
            allocations[block] = (int)newsize;
            return Marshal.ReAllocHGlobal(block, (nint)newsize);
        }

        /// <summary>
        /// The entry is removed before the block is freed; for an untracked block, Remove finds
        /// nothing and does nothing.
        /// </summary>
        private void Free(nint memory, nint block)
        {
            allocations.Remove(block);
            Marshal.FreeHGlobal(block);
        }

        private nint Alloc(nint memory, long size)
        {
            nint block = Marshal.AllocHGlobal((int)size);
            allocations[block] = (int)size;
            return block;
        }

        #endregion
    }

    #endregion
}
