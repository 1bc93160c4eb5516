using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SystemFonts;

namespace SolbeTec.Graphics
{
    /// <summary>
    /// Handles the loading,and caching of fonts used by Game Maker Studio 2 using the FreeType library
    /// plus extensions to keep the consistency with the previous rendering engine - Although it isn't dependent on FreeType specifically
    /// </summary>
    public static class FontManager
    {
        static IList<ISystemFontFamily> SystemFontsList = null;

        /// <summary>
        /// Gets all the installed system fonts
        /// </summary>
        public static IEnumerable<ISystemFontFamily> AvailableFonts
        {
            get
            {
                // The list is built on first use and again after RebuildFontList is set, and the
                // flag is then cleared. Concurrent first access is not guarded.
                if (SystemFontsList == null || RebuildFontList)
                {
                    // We don't load font sizes unless requested, size isn't important at this stage
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    SystemFontsList = SystemFonts.GetSystemFonts();
                    RebuildFontList = false;
                    stopwatch.Stop();
                    Log.WriteLine(eLog.Developer, "Discovered system fonts via kernel in {0}ms", stopwatch.ElapsedMilliseconds);
                }

                return SystemFontsList;
            }
        }

        /// <summary>
        /// Set to True when GMS has been instructed to obtain a list of available fonts
        /// </summary>
        public static bool RebuildFontList { get; set; } = false;
        /// <summary>
        /// Whether a potential virus font has been found - used for notifying users
        /// </summary>
        public static bool VirusFontFound { get; private set; } = false;
        /// <summary>
        /// List of all discovered font directories containing system fonts
        /// </summary>
        static IList<string> m_fontDirectories = null;

        /// <summary>
        /// The current TrueType interpreter
        /// </summary>
        static eSupportedInterpreters m_currentInterpreter = FontManager.DefaultInterpreter;
        /// <summary>
        /// The default interpreter to use
        /// </summary>
        public const eSupportedInterpreters DefaultInterpreter = eSupportedInterpreters.TrueType40;
        /// <summary>
        /// Whether warp hinting is currently enabled
        /// </summary>
        static bool m_currentWarpHinting = FontManager.DefaultWarpHinting;
        /// <summary>
        /// The default setting for the warp hinting
        /// </summary>
        public const bool DefaultWarpHinting = false;

        /// <summary>
        /// Library for font access and rendering
        /// </summary>
        private static SharpFont.Library m_library;
        /// <summary>
        /// Most GMS projects will simply apply the font using a font name, not a path
        /// The sandbox will fail on looking up a file if fonts aren't installed in any local %fontdir%
        /// So we keep a dictionary of font families, and the resulting faces that are stored
        /// in the system registry, or from the Fonts directory in the sandbox and projects.
        /// This avoids the sandbox failing in the case of the sandboxed project being open on a different machine
        /// to the one that installed the original options
        /// </summary>
        private static Dictionary<string, List<SharpFont.Face>> m_fontfamilies;
        /// <summary>
        /// Internal table of loaded fonts, based off their file
        /// We can have multiple fonts in a single typeface file (ttc)
        /// </summary>
        private static Dictionary<SharpFont.Face, List<FontTTF>> m_fontinstances;
        /// <summary>
        /// Internal table of the loaded font families.
        /// </summary>
        private static Dictionary<string, SharpFont.Face> m_loadedFontFiles;
        /// <summary>
        /// Look-up table of lists of fonts that can match replacements for specified fonts
        /// </summary>
        private static Dictionary<SharpFont.Face, IList<SharpFont.Face>> m_replacementsByFace;
        /// <summary>
        /// Internal table of fonts keyed by a unicode -> type face which contains the requested unicode character(s)
        /// </summary>
        private static Dictionary<uint, SharpFont.Face> m_replacementfont;

        #region Members

        /// <summary>
        /// Internal table of all the resolved font files, including the main directory, fonts within the the fonts dir.
        /// They will only be loaded at creation time
        /// </summary>
        private static Dictionary<string, List<string>> m_fontFiles;

        /// <summary>
        /// Collection of fonts installed internally by the application and providing a means of distinguishing them
        /// from installed fonts for warning purposes
        /// </summary>
        private static HashSet<string> m_internalFonts;

        const string m_openSansFontFamily = "Open Sans";
        static string m_defaultFontFamily = FontManager.m_openSansFontFamily;

        #endregion

        /// <summary>
        /// The font family used when a requested font can't be loaded
        /// </summary>
        public static string DefaultFontFamily
        {
            get { return m_defaultFontFamily; }
            set { m_defaultFontFamily = value; }
        }

        public static bool DebugLogging = false;

        /// <summary>
        /// Default Directory name where the sandbox is searching for fonts in addition to any default ones
        /// (e.g. Fonts inside the project manager)
        /// </summary>
        public static string DefaultFontDirectory = "Fonts"; // A forced location since the Localised string gets updated which would miss this

        /// <summary>
        /// Debug logging for font processing within the sandbox
        /// </summary>
        /// <param name="_face"></param>
        static void DebugLogFace(SharpFont.Face _face)
        {
            Log.WriteLine(eLog.Verbose, $"{_face.FaceIndex} = {_face.FamilyName ?? "null"}, {_face.StyleName ?? "null"}, Tricky: {_face.IsTricky}, Flags: \"{_face.FaceFlags}\", Glyphs: {_face.GlyphCount}");
        }
        /// <summary>
        /// Get the font names that are currently being used by the editor, including any supporting icon or legacy fonts
        /// </summary>
        public static IEnumerable<string> GetLoadedFontNames()
        {
            // Returns null before Initialise has run. A family name appears once for each loaded
            // face.
            return m_fontinstances?.Keys.Select(f => f.FamilyName);
        }
        /// <summary>
        /// Get all the font instances matching a particular family name, regardles of size/style etc
        /// </summary>
        /// <param name="family"></param>
        public static IEnumerable<FontTTF> GetFontsForFamily(string family)
        {
            // Returns null when nothing of this family is loaded, or before Initialise has run.
            return m_fontinstances?.FirstOrDefault(f => f.Key.FamilyName == family).Value;
        }

        /// <summary>
        /// Initialises the font manager ready for use
        /// </summary>
        internal static void Initialise()
        {
            if (DebugLogging)
            {
                Log.WriteLine(eLog.Verbose, "FT Library Init");
            }
            m_library = new SharpFont.Library();
            if (DebugLogging)
            {
                Log.WriteLine(eLog.Verbose, ("FT Version " + m_library.Version));
            }

            // Initialise the font collection in the kernel layer so we can store system fonts
            SystemFontCollection.Initialise();

            m_fontfamilies = new Dictionary<string, List<SharpFont.Face>>();
            m_fontinstances = new Dictionary<SharpFont.Face, List<FontTTF>>();
            m_loadedFontFiles = new Dictionary<string, SharpFont.Face>();
            m_replacementfont = new Dictionary<uint, SharpFont.Face>();
            m_fontFiles = new Dictionary<string, List<string>>();
            m_internalFonts = new HashSet<string>();

            // This runs on every language change, so DefaultFontFamily follows the
            // platform-specific override. When the current language has no override, the macro
            // value is used.
            Language.OnLanguageUpdated.DoEveryTime(() =>
            {
                string default_font = MacroExpansion.Expand("${default_font}");
                // Are there custom fonts provided for specific platform
                switch (global::Core.CoreOS.System.Platform.OSType)
                {
                    case global::Core.CoreOS.System.OSType.Windows:
                        if (Language.HasString("_DEFAULT_FONT_WINDOWS"))
                            default_font = Language.GetString("_DEFAULT_FONT_WINDOWS");
                        break;
                    case global::Core.CoreOS.System.OSType.MacOS:
                        if (Language.HasString("_DEFAULT_FONT_MACOS"))
                            default_font = Language.GetString("_DEFAULT_FONT_MACOS");
                        break;
                    case global::Core.CoreOS.System.OSType.Linux:
                        if (Language.HasString("_DEFAULT_FONT_LINUX"))
                            default_font = Language.GetString("_DEFAULT_FONT_LINUX");
                        break;
                }

                DefaultFontFamily = default_font;
            });

            // The interpreter field starts at the default, so this call only happens if the field
            // was changed before Initialise ran.
            if (FontManager.m_currentInterpreter != FontManager.DefaultInterpreter)
            {
                FontManager.SetInterpreter(FontManager.DefaultInterpreter);
            }
            if (FontManager.m_currentWarpHinting)
            {
                FontManager.SetWarpHinting(FontManager.DefaultWarpHinting);
            }
        }
        /// <summary>
        /// Scans through again the current list of folders and fonts within them to reload the font list
        /// </summary>
        public static void ReloadFontList()
        {
            RebuildFontList = true;
            SystemFontCollection.UnregisterAll();
            SystemFontCollection.RegisterAll();
            // This throws if no folder has been validated yet, because m_fontDirectories is only
            // created by ValidateFontFolder.
            string[] folders = m_fontDirectories.ToArray();

            // The folder list is rebuilt by the validation calls below. Folders that have since
            // disappeared, or that hold a Mysql folder, are dropped.
            m_fontDirectories = null;
            // Only the family-to-file table is reset. Faces and instances that are already loaded
            // stay cached.
            m_fontFiles = new Dictionary<string, List<string>>();
            foreach (string path in folders)
            {
                ValidateFontFolder(path);
            }
        }
        /// <summary>
        /// Resets the font DPI connected to the renderer
        /// </summary>
        public static void ResetFontDPI()
        {
            // This runs on every cached instance of every face, including the replacement faces.
            foreach (var k in FontManager.m_fontinstances)
            {
                foreach (var v in k.Value)
                {
                    v.ResetFont();
                }
            }
        }
        /// <summary>
        /// Called to validate a specific font that may or may not be installed on the system
        /// </summary>
        public static bool ValidateFontByName(string _font)
        {
            // A family that is unknown to both the folders and the OS gives null here, so the
            // fallbacks in TryGetTypeFace are not used.
            return GetTypeFace(_font, eFontStyleFlags.None) != null;
        }
        /// <summary>
        /// Checks the specified face is valid and can be loaded into GMS/Sandbox
        /// </summary>
        /// <param name="_fontFace">Face that might be loadable</param>
        /// <param name="_file">File that the face was loaded from, if any</param>
        /// <returns>Whether the face is valid for GMS</returns>
        public static bool ValidateFont(SharpFont.Face _fontFace, string _file)
        {
            // Faces without a family name can't be keyed in the family table.
            if (string.IsNullOrEmpty(_fontFace.FamilyName))
            {
                Log.WriteLine(eLog.Developer, "Face with NULL family name is invalid: " + _file);
                return false;
            }
            // Bitmap-only fonts are rejected because sizes are chosen freely and need outline
            // scaling.
            if ((_fontFace.FaceFlags & SharpFont.FaceFlags.Scalable) == 0)
            {
                Log.WriteLine(eLog.Developer, "Font that isn't scalable is invalid: " + _file);
                return false;
            }
            return true;
        }

        public static void ValidateFontFolder(string _folderpath, bool _excludeIconFonts = false)
        {
            if (!Directory.Exists(_folderpath))
            {
                return;
            }

            if (m_fontDirectories == null)
            {
                m_fontDirectories = new List<string>(2);
            }

            try
            {
                if (DebugLogging)
                {
                    Log.WriteLine(eLog.Verbose, "FT Folder: " + _folderpath);
                }
                List<string> validated = new List<string>();
                try
                {
                    // Do top level directory in the fonts dir first so we can prioritise fallback fonts that are 'properly' installed into the project directory
                    validated.AddRange(Directory.GetFiles(_folderpath, "*.tt*", SearchOption.TopDirectoryOnly));
                    validated.AddRange(Directory.GetFiles(_folderpath, "*.otf", SearchOption.TopDirectoryOnly));
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Developer, "ValidateFont : Top Level Directory : Exception details - {0}", e);
                }

                // Check for a Mysql directory, a tell tale sign of the virus
                if (Directory.Exists(RalvoVel.Combine(_folderpath, "Mysql")))
                {
                    VirusFontFound = true;
                    return;
                }

                try
                {
                    // The recursive scan finds the top-level files again. The Contains check keeps
                    // each path only once. This check is linear, so the total cost grows with the
                    // square of the file count.
                    foreach (string path in Directory.GetFiles(_folderpath, "*.tt*", SearchOption.AllDirectories))
                    {
                        if (!validated.Contains(path))
                            validated.Add(path);
                    }

                    // This pattern is broader than the top-level "*.otf" pattern, so other "*.ot*"
                    // files are also picked up from the top level.
                    foreach (string path in Directory.GetFiles(_folderpath, "*.ot*", SearchOption.AllDirectories))
                    {
                        if (!validated.Contains(path))
                            validated.Add(path);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Developer, "ValidateFont : Sub Directory : Exception details - {0}", e);
                }

                m_fontDirectories.Add(_folderpath);

                foreach (string path in validated)
                {
                    try
                    {
                        bool internalFont = false;
                        // Files whose path contains "icon" in any case are only marked when
                        // _excludeIconFonts is set. The family is then hidden from the name lists
                        // and the availability check, but it can still be loaded.
                        if (_excludeIconFonts && path.Contains("icon", StringComparison.OrdinalIgnoreCase))
                        {
                            internalFont = true;
                        }
                        if (DebugLogging)
                        {
                            Log.WriteLine(eLog.Verbose, "Font: " + path + ", Face 0");
                        }
                        // Faces opened during the scan are disposed right away. Only the family
                        // name and the path are kept, and the faces are loaded again when they are
                        // needed.
                        using (var face = new SharpFont.Face(m_library, path, 0))
                        {
                            if (DebugLogging)
                            {
                                DebugLogFace(face);
                            }
                            if (!ValidateFont(face, path))
                            {
                                continue;
                            }

                            AddValidFontPath(face.FamilyName, path, internalFont);

                            // Check multi-face variety of fonts
                            for (int i = 1; i < face.FaceCount; ++i)
                            {
                                if (DebugLogging)
                                {
                                    Log.WriteLine(eLog.Verbose, "Face " + i);
                                }
                                using (var multiFace = new SharpFont.Face(m_library, path, i))
                                {
                                    if (DebugLogging)
                                    {
                                        DebugLogFace(multiFace);
                                    }
                                    if (!ValidateFont(multiFace, path))
                                    {
                                        continue;
                                    }

                                    AddValidFontPath(multiFace.FamilyName, path, internalFont);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(eLog.Developer, "Failed to load font folder, file: " + path + " -> " + e);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                Log.WriteLine(eLog.Developer, "Path is not available '{0}'", _folderpath);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Developer, "Unable to enumerate font path '{0}'", _folderpath);
                Log.WriteLine(eLog.Developer, "Exception details - {0}", e);
            }
        }
        /// <summary>
        /// Appends the file to the table of font files associated with the specified family name
        /// </summary>
        private static void AddValidFontPath(string _familyName, string _filepath, bool _internalFont = false)
        {
            if (!m_fontFiles.TryGetValue(_familyName, out List<string> filepaths))
            {
                filepaths = new List<string>();
                m_fontFiles.Add(_familyName, filepaths);
                // A family is marked internal only when it is first seen. Later files from
                // ordinary folders do not clear the mark, and a family first added from an
                // ordinary folder never gets it.
                if (_internalFont)
                {
                    m_internalFonts.Add(_familyName);
                }
            }

            // The same path can be added more than once for a family when several faces in one
            // file share its name.
            filepaths.Add(_filepath);
        }

        /// <summary>
        /// Preloads a TypeFace into the font manager
        /// </summary>
        /// <param name="_filepath">The file path for the TypeFace being preloaded</param>
        private static void LoadFont(string _filepath)
        {
            // Loading is keyed by path, so every file is opened at most once. A file that fails to
            // open is silently skipped, is not recorded, and will be tried again on the next call.
            if (!m_loadedFontFiles.ContainsKey(_filepath))
            {
                try
                {
                    // Don't load all faces at once... just do the first face so we can discover the basic font family name
                    var face = new SharpFont.Face(m_library, _filepath, 0);
                    AddFace(face, _filepath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the typeface for the specified size, style and antialiasing level, on platforms
        /// that support it, fallback to the first font only if this not present i.e. if only Bold or BoldItalic etc are present
        /// </summary>
        /// <param name="_descriptor">A semi-unique identifier that can be passed around to further avoid ambiguity should the renderer only be attached to a font name and size</param>
        /// <returns>The fontTTF representing the loaded font</returns>
        public static FontTTF GetFont(string _font, string _styleName, float _size, eFontStyleFlags _style, eRenderMode _aa, FaceOpDescriptor _descriptor, uint _sdfSpread = 8u, bool _allocateStandards = true)
        {
            return GetFont(TryGetTypeFace(_font, _style, _styleName), _aa, _size, _descriptor, _allocateStandards, _sdfSpread);
        }
        public static FontTTF GetFont(string _font, float _size, eFontStyleFlags _style = eFontStyleFlags.None, eRenderMode _rendermode = eRenderMode.Normal, string _styleName = null, bool _allocateStandardCharacters = true)
        {
            return GetFont(TryGetTypeFace(_font, _style, _styleName), _rendermode, _size, null, _allocateStandardCharacters);
        }
        public static FontTTF GetFont(string _font, float _size, eFontStyleFlags _style, eRenderMode _rendermode, string _styleName, uint _sdfSpread, bool _allocateStandardCharacters)
        {
            return GetFont(TryGetTypeFace(_font, _style, _styleName), _rendermode, _size, null, _allocateStandardCharacters, _sdfSpread);
        }
        public static FontTTF GetReplacementFont(FontTTFforDPI _font, uint _unicode)
        {
            SharpFont.Face typeFace = GetReplacementTypeFace(_font.TypeFace, _unicode);
            try
            {
                // The missing code point is passed so the cached or new instance gets that glyph
                // requested. If this throws, the same instance is fetched again without the
                // request.
                return GetFont(typeFace, _font.Parent.RenderMode, _font.Parent.RequestedSize, _font.Parent.FaceDescriptor, false, _font.Parent.sdfSpread, _unicode);
            }
            catch
            {
                return GetFont(typeFace, _font.Parent.RenderMode, _font.Parent.RequestedSize, _font.Parent.FaceDescriptor, false, _font.Parent.sdfSpread);
            }
        }
        /// <summary>
        /// This ignores weight/italic/bold etc and just checks the family names...  Keeping this separate from the actual font loading system
        /// </summary>
        /// <param name="_fontFamily">Family name of the font to check</param>
        public static bool IsFontAvailable(string _fontFamily)
        {
            // Internal families are excluded, and names are compared ignoring case with the
            // current culture, so names that differ only in case count as the same font.
            return m_fontFiles.Keys.Except(m_internalFonts).Concat(SystemFontCollection.GetFontFamilyNames()).Any(
              _f => string.Equals(_f, _fontFamily, StringComparison.CurrentCultureIgnoreCase));
        }
        /// <summary>
        /// List of unique font family names that can be applied
        /// </summary>
        public static IEnumerable<string> GetFontFamilyNames()
        {
            // Names are joined with the OS families and de-duplicated by exact string only, so
            // names that differ only in case both appear.
            return m_fontFiles.Keys.Except(m_internalFonts).Concat(SystemFontCollection.GetFontFamilyNames()).Distinct().OrderBy(_s => _s);
        }

        private static FontTTF GetFont(SharpFont.Face _typeface, eRenderMode _aa, float _size, FaceOpDescriptor _descriptor = null, bool _allocateStandardArray = true, uint _sdfSpread = 8u, params uint[] _requestedChars)
        {
            if (_typeface != null)
            {
                if (m_fontinstances.TryGetValue(_typeface, out List<FontTTF> fonttexs))
                {
                    foreach (var font in fonttexs)
                    {
                        if (font.RequestedSize == _size && font.RenderMode == _aa && font.sdfSpread == _sdfSpread)
                        {
                            // A cached instance is skipped when exactly one of the two descriptors
                            // is null, or when both are set and not equal. Two null descriptors
                            // count as a match.
                            if ((_descriptor == null || font.FaceDescriptor == null) && font.FaceDescriptor != _descriptor
                            || (font.FaceDescriptor?.Equals(_descriptor) == false)
                            )
                            {
                                continue;
                            }
                            if (_requestedChars != null && _requestedChars.Any())
                            {
                                font.RequestCharacters(_requestedChars, true);
                            }
                            return font;
                        }
                    }
                }

                // Some faces have no active charmap. The first available charmap is selected. If
                // there is none, or it can't be set, the default family at size 9 is returned
                // instead.
                if (_typeface.CharMap == null)
                {
                    if (_typeface.CharMaps != null && _typeface.CharMaps.Any())
                    {
                        try
                        {
                            // No default charmap found: attempt to set the first one
                            _typeface.SetCharmap(_typeface.CharMaps[0]);
                        }
                        catch
                        {
                            string fmt = Language.GetString("InvalidTTFCharMap", _typeface.FamilyName + " " + _typeface.StyleName);
                            StudioConsole.WriteLine(fmt);
                            Log.WriteLine(eLog.Verbose, fmt);
                            // If the default family also has no usable charmap, this call recurses
                            // without limit.
                            return GetFont(DefaultFontFamily, 9);
                        }
                    }
                    else
                    {
                        // No underlying cmap: this TTF is void
                        string fmt = Language.GetString("InvalidTTFCharMap", _typeface.FamilyName + " " + _typeface.StyleName);
                        StudioConsole.WriteLine(fmt);
                        Log.WriteLine(eLog.Verbose, fmt);
                        return GetFont(DefaultFontFamily, 9);
                    }
                }

                // A new instance is created and cached whenever size, render mode, SDF spread or
                // descriptor differ. For example, 12pt and 12.5pt of one face are two separate
                // entries.
                var fonttex = new FontTTF(_typeface, _size, _descriptor, _aa, _allocateStandardArray, _sdfSpread);    // Allocate the numbers and alphabet eagerly, extra allocation will be requested later as-needed
                if (fonttexs == null)
                {
                    fonttexs = new List<FontTTF>();
                    m_fontinstances.Add(_typeface, fonttexs);
                }
                fonttexs.Add(fonttex);
                return fonttex;
            }
            return null;
        }
        private static void AddFace(SharpFont.Face _typeface, string _filepath)
        {
            if (!m_fontfamilies.TryGetValue(_typeface.FamilyName, out List<SharpFont.Face> typefaces))
            {
                typefaces = new List<SharpFont.Face>();
                m_fontfamilies.Add(_typeface.FamilyName, typefaces);
            }
            typefaces.Add(_typeface);
            // Every other face of a collection file is opened and filed under its own family name,
            // or under the family name of face 0 when it has none.
            if (_typeface.FaceCount > 1)
            {
                // Check multi-face variety of fonts
                for (int i = 1; i < _typeface.FaceCount; ++i)
                {
                    var multiFace = new SharpFont.Face(m_library, _filepath, i);
                    string multiFamily = multiFace.FamilyName ?? _typeface.FamilyName;
                    if (!m_fontfamilies.TryGetValue(multiFamily, out List<SharpFont.Face> multiFaces))
                    {
                        multiFaces = new List<SharpFont.Face>();
                        m_fontfamilies.Add(multiFamily, multiFaces);
                    }
                    multiFaces.Add(multiFace);
                }
            }
            // Add throws if the path is already present, so callers must check m_loadedFontFiles
            // first.
            m_loadedFontFiles.Add(_filepath, _typeface);
        }

        /// <summary>
        /// Preloads a typeface into the font manager on demand
        /// </summary>
        /// <returns>Whether the font family is ready and loaded</returns>
        private static bool EnsureFontLoaded(string _font, out List<SharpFont.Face> _fontfamily)
        {
            if (!m_fontfamilies.TryGetValue(_font, out _fontfamily))
            {
                if (!m_fontFiles.TryGetValue(_font, out List<string> filepaths))
                {
                    // Might be a system font registered with the OS for system wide support via consumer applications
                    // but not this particular application, or a font loaded into a separate font collection
                    try
                    {
                        // Any exception from the OS collection is logged and treated as the font
                        // not being found.
                        _fontfamily = SystemFontCollection.LoadFont(m_library, _font);
                        if (_fontfamily != null)
                        {
                            // System fonts are cached under the requested name, so the next lookup
                            // skips the OS collection.
                            m_fontfamilies[_font] = _fontfamily;
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        YYDebug.PrintException("Failed to load system font " + _font, e);
                    }
                    return false;
                }
                foreach (string path in filepaths)
                {
                    LoadFont(path);
                }
                // although there may be 0 fonts associated with the family we'll just leave it there
                // since we could decide to swap the default interpreter for low pixel sizes and need
                // to recalculate the size for the table
                if (m_fontfamilies.TryGetValue(_font, out _fontfamily))
                {
                    return true;
                }

                // The family may only be held by a later face in one of the loaded files,
                // try to get a proper fall back

                SharpFont.Face firstFace = null;
                string firstPath = string.Empty;
                // The first file of the family that loaded successfully is used as the source for
                // the search below. A file that failed to open is never in m_loadedFontFiles.
                foreach (string fallback in filepaths)
                {
                    if (m_loadedFontFiles.TryGetValue(fallback, out firstFace))
                    {
                        firstPath = fallback;
                        break;
                    }
                }
                if (firstFace == null)
                {
                    // Nothing loaded for this family
                    return false;
                }
                _fontfamily = new List<SharpFont.Face>();
                // The file is registered under a different family name. A face 0 with this exact
                // name would already have been found by the lookup above.
                if (firstFace.FamilyName == _font)
                {
                    _fontfamily.Add(firstFace);
                    return true;
                }
                // If the first font isn't a hard match for the family then it may be a later face in the collection
                // so add an entry if it matches the family name
                for (int i = 1; i < firstFace.FaceCount; ++i)
                {
                    // We might not need these, but we haven't loaded them into the manager, so can't recycle the references any more after this point
                    var trialFace = new SharpFont.Face(m_library, firstPath, i);
                    if (trialFace.FamilyName == _font)
                    {
                        _fontfamily.Add(trialFace);
                    }
                }
                // Whether any additional faces were loaded during the above step
                return _fontfamily.Count > 0;
            }
            return true;
        }

        static SharpFont.Face TryGetTypeFace(string _font, eFontStyleFlags _style, string _styleName = null)
        {
            // Tries the requested family, then DefaultFontFamily, then Open Sans. It throws only
            // when every step yields no face, and names the last family tried in the message.
            string _requestFont = _font;
            SharpFont.Face typeFace = GetTypeFace(_font, _style, _styleName);
            if (typeFace != null)
            {
                return typeFace;
            }

            typeFace = GetTypeFace(DefaultFontFamily, _style);
            if (typeFace != null)
            {
                return typeFace;
            }

            _requestFont = DefaultFontFamily;
            // When the default already is Open Sans, there is no third attempt.
            if (DefaultFontFamily != FontManager.m_openSansFontFamily) // A fall back to the sandbox configured font wasn't loaded..
            {
                typeFace = GetTypeFace(m_openSansFontFamily, _style);
                if (typeFace != null)
                {
                    return typeFace; // A fall back to the engine configured font was loaded..
                }
                _requestFont = m_openSansFontFamily;
            }

            throw new Exception(string.Format("Font Manager: Backup font '{0}' could not be loaded, text rendering will fail", _requestFont));
        }

        /// <summary>
        /// Returns the particular TypeFace for the specified font family at a given style
        /// </summary>
        /// <returns>The typeface that matches the family and style, or null if it couldn't be loaded</returns>
        static SharpFont.Face GetTypeFace(string _font, eFontStyleFlags _style, string _styleName = null)
        {
            if (EnsureFontLoaded(_font, out List<SharpFont.Face> typefaces))
            {
                // A call with neither a style name nor style flags is treated as a request for the
                // face named "Regular".
                if(_styleName == null && _style == eFontStyleFlags.None)
                {
                    _styleName = "Regular";
                }
                // This cast relies on eFontStyleFlags sharing bit values with
                // SharpFont.StyleFlags.
                SharpFont.StyleFlags styleFlags = (SharpFont.StyleFlags)_style;
                SharpFont.Face boldFace = null, italicFace = null, regularFace = null;

                foreach (var face in typefaces) // Requesting a particular variation, return this without testing the others, otherwise test one at a time
                {
                    if (  // Accept directly from _styleName if match is found
                          _styleName != null && face.StyleName == _styleName)
                    {
                        return face;
                    }

                    // Only accept regular if it has been requested
                    bool bold = (styleFlags & SharpFont.StyleFlags.Bold) != 0 == ((face.StyleFlags & SharpFont.StyleFlags.Bold) != 0);
                    bool italic = (styleFlags & SharpFont.StyleFlags.Italic) != 0 == ((face.StyleFlags & SharpFont.StyleFlags.Italic) != 0);
                    // StyleFlags.None is zero, so both sides of this test are always false and
                    // regular is always true.
                    bool regular = (styleFlags & SharpFont.StyleFlags.None) != 0 == ((face.StyleFlags & SharpFont.StyleFlags.None) != 0);
                    bool accptStyleName = _styleName == null || face.StyleName == _styleName;
                    if (accptStyleName && bold && italic && regular)
                    {
                        return face;
                    }
                    // Bold and italic-only faces are kept as fallbacks. When there is no exact
                    // match, bold is preferred, then italic, then regular, then the first face of
                    // the family.
                    if (bold && face.StyleFlags == SharpFont.StyleFlags.Bold)
                    {
                        boldFace = face;
                    }
                    if (italic && face.StyleFlags == SharpFont.StyleFlags.Italic)
                    {
                        italicFace = face;
                    }
                    if (accptStyleName && face.StyleFlags == SharpFont.StyleFlags.None)
                    {
                        regularFace = face;
                    }
                }
                if (boldFace != null)
                {
                    return boldFace;
                }
                if (italicFace != null)
                {
                    return italicFace;
                }
                // This indexes the first element, so it throws if the family list is empty.
                // EnsureFontLoaded can return true with an empty list for a system family.
                return regularFace ?? typefaces[0];
            }
            return null;
        }

        public static IEnumerable<string> GetFontStyles(string _font)
        {
            IList<string> styleNames = new List<string>(3);
            if (!EnsureFontLoaded(_font, out List<SharpFont.Face> typefaces))
            {
                return styleNames;
            }
            foreach (var typeface in typefaces)
            {
                styleNames.Add(typeface.StyleName);
            }
            // Style names are listed in family order. Duplicates from repeated files are removed.
            return styleNames.Distinct();
        }
        /// <summary>
        /// Given a particular font family and weight, determine the particular style applied to that font weight
        /// When Lookup fails, _styleName is set to string.Empty
        /// </summary>
        public static bool TryGetFontStyleName(string _fontFamily, bool _bold, bool _italic, out string _styleName)
        {
            _styleName = string.Empty;
            if (!EnsureFontLoaded(_fontFamily, out List<SharpFont.Face> typeFaces))
            {
                return false;
            }

            SharpFont.StyleFlags styleFlags = 0;
            if (_bold)
            {
                styleFlags |= SharpFont.StyleFlags.Bold;
            }

            if (_italic)
            {
                styleFlags |= SharpFont.StyleFlags.Italic;
            }

            // The first face whose bold and italic bits both match is taken. With neither
            // requested, that is the first face that is neither bold nor italic.
            foreach (var face in typeFaces)
            {
                // Will return into a really inaccurate value, so do in two steps since flags aren't mandated to specific
                // bit positions by the TrueType* Specs
                bool bold = (styleFlags & SharpFont.StyleFlags.Bold) != 0 == ((face.StyleFlags & SharpFont.StyleFlags.Bold) != 0);
                bool italic = (styleFlags & SharpFont.StyleFlags.Italic) != 0 == ((face.StyleFlags & SharpFont.StyleFlags.Italic) != 0);

                if (bold && italic)
                {
                    _styleName = face.StyleName;
                    return true;
                }
            }
            return false;
        }

        static SharpFont.Face GetReplacementTypeFace(SharpFont.Face _replacing, uint _unicode)
        {
            // The cache is keyed by code point alone, not by the face being replaced, so the first
            // face found for a character serves every font that lacks it.
            if (m_replacementfont.TryGetValue(_unicode, out SharpFont.Face found))
            {
                return found;
            }

            IList<SharpFont.Face> potentialReplacements = null;

            // Faces that already supplied a character for this font are checked first, which
            // avoids the full scan over every font file.
            if (m_replacementsByFace != null && m_replacementsByFace.TryGetValue(_replacing, out potentialReplacements))
            {
                // Search the old list of replacement faces first
                foreach (var face in potentialReplacements)
                {
                    if (face.GetCharIndex(_unicode) != 0)
                    {
                        m_replacementfont[_unicode] = face;
                        return face;
                    }
                }
            }

            // We don't know yet which face can handle the requested character so we need to do a very deep search on all
            // loaded fonts
            SharpFont.Face result = null;

            bool disposeOnFailure = true;

            // Helper function to load a font face for the specified path
            Func<string, int, SharpFont.Face> tryLoadFace = (_path, _index) =>
            {
                SharpFont.Face face = null;
                if (_index == 0 && m_loadedFontFiles.TryGetValue(_path, out face))
                {
                    disposeOnFailure = false;
                }
                else
                {
                    disposeOnFailure = true;
                    try
                    {
                        face = new SharpFont.Face(m_library, _path, _index);
                    }
                    catch (SharpFont.FreeTypeException e)
                    {
                        YYDebug.PrintException("Unable t initialise type face", e);
                    }
                }

                return face;
            };

            foreach (var files in m_fontFiles.Values)
            {
                foreach (var path in files)
                {
                    // This loop body runs once per file: every path through it reaches a return or
                    // the break below, so faceIndex is only ever 0 here.
                    for (int faceIndex = 0; ;)
                    {
                        var face = tryLoadFace(path, faceIndex);

                        if (face != null) // Failed?
                        {
                            if (face.GetCharIndex(_unicode) == 0) // Not found in this face?
                            {
                                int lastFace = face.FaceCount;
                                if (disposeOnFailure)
                                {
                                    face.Dispose();
                                }
                                face = null;

                                // Later faces in the same file are tried in index order, and the
                                // first one that has the character wins. The face count is read
                                // before the first face may be disposed.
                                for (int index = 1; index < lastFace; ++index) // Can we find it in the next fonts? (Honours the first only rule)
                                {
                                    face = tryLoadFace(path, index);
                                    if (face != null)
                                    {
                                        if (face.GetCharIndex(_unicode) != 0) // Found a replacement
                                        {
                                            break;
                                        }
                                        if (disposeOnFailure)
                                        {
                                            face.Dispose();
                                        }

                                        face = null;
                                    }
                                }
                            } // Found

                            if (face != null)
                            {
                                // A face opened here is not yet owned by the manager. When its
                                // file is not loaded yet, AddFace registers it in the family table
                                // and the loaded-file table so it stays alive; otherwise the
                                // replacement tables below hold it. A face that was already in
                                // m_loadedFontFiles is used as it is.
                                if (disposeOnFailure && !m_loadedFontFiles.ContainsKey(path))
                                {
                                    // AddFace also opens and adds every further face of the file,
                                    // and it throws if this path is already a key in
                                    // m_loadedFontFiles.
                                    AddFace(face, path);  // This will reference the face since we were the owner of the Face object
                                }

                                // Add throws on a duplicate key. The early lookup at the top of
                                // the method makes sure the code point is not cached yet.
                                m_replacementfont.Add(_unicode, face);

                                if (m_replacementsByFace == null)
                                {
                                    m_replacementsByFace = new Dictionary<SharpFont.Face, IList<SharpFont.Face>>();
                                }

                                if (potentialReplacements == null)
                                {
                                    potentialReplacements = new List<SharpFont.Face>();
                                }

                                potentialReplacements.Add(face);
                                m_replacementsByFace[_replacing] = potentialReplacements;

                                return face;
                            }
                        }

                        break; // Move onto next file
                    }
                }
            }

            return result;
        }

        public static unsafe uint GetSDFSpread()
        {
            // 8 is returned when the property read fails, because FreeType leaves the value
            // untouched in that case.
            uint value = 8u;

            // The spread applies to the whole library, so it affects every SDF rendering, not a
            // single font.
            SharpFont.FT.FT_Property_Get(m_library.Reference, "bsdf", "spread", (IntPtr)(&value));

            return value;
        }

        public static unsafe int SetSDFSpread(uint _spread)
        {
            uint value = _spread;

            // Returns 1 on success and 0 on any FreeType error.
            var error = SharpFont.FT.FT_Property_Set(m_library.Reference, "bsdf", "spread", (IntPtr)(&value));

            if (error != SharpFont.Error.Ok)
            {
                return 0;
            }

            return 1;
        }

        internal static unsafe void SetInterpreter(eSupportedInterpreters _interpreter)
        {
            if (m_currentInterpreter == _interpreter)
            {
                return;
            }

            // The field is updated before FreeType confirms the change, so it keeps the requested
            // value even when the call fails.
            m_currentInterpreter = _interpreter;

            // Any value other than TrueType40 selects interpreter version 35.
            uint value = _interpreter == eSupportedInterpreters.TrueType40 ? 40U : 35U;

            var error = SharpFont.FT.FT_Property_Set(m_library.Reference, "truetype", "interpreter-version", (IntPtr)(&value));

            if (error != SharpFont.Error.Ok)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Failed to set interpreter version " + value);

                // A failure while setting a non-default version retries with TrueType40. A failure
                // while setting the default does not recurse again.
                if (_interpreter != FontManager.DefaultInterpreter) // Don't outright assert? (Could be a nobrainer setting, but try to allow the user to continue?)
                {
                    Log.WriteLine(eLog.Critical, ("Attempting to fall back to default interpreter " + eSupportedInterpreters.TrueType40));
                    FontManager.SetInterpreter(eSupportedInterpreters.TrueType40);
                }
            }
        }

        internal static void SetWarpHinting(bool _enable)
        {
        }
    }
}
