/*
 * Keeps a static map from family name to system font family, filled from
 * FontManager.AvailableFonts and emptied on demand. LoadFont opens every face of a named family,
 * from its file when a file name exists or otherwise from bytes the face supplies. For variable
 * fonts it selects the named instance that matches the system style name, and it keeps only faces
 * that pass FontManager.ValidateFont and have a charmap. LoadFace does the same work for the first
 * face matching both a face name and a style name. A family that yields no usable face in LoadFont
 * is dropped from the map, so later loads of that name return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SystemFonts;
using SharpFont;
using FT_MM_Var = SharpFont.MultipleMasters.VarNamedStyle;
using SF_NameEncoding = SharpFont.TrueType.PlatformId;
using static SDL2.SDL;

namespace SolbeTec.Graphics
{
    internal static class SystemFontCollection 
    {

        /// <summary>
        /// Does not clear the map first, so calling it again overwrites families that share a name
        /// and leaves the rest in place.
        /// </summary>
        public static void Initialise() 
        {
            
            RegisterAll();
        }
        public static void UnregisterAll() 
        {
            m_fontFamilyMap.Clear();
        }

        public static void RegisterAll()
        {
            if ( FontManager.DebugLogging )
                Log.WriteLine( eLog.Default, "Getting system fonts" );

            foreach (ISystemFontFamily f in FontManager.AvailableFonts )
            {
                // Assigning through the indexer lets a later family with the same name replace the
                // earlier one instead of throwing.
                m_fontFamilyMap[f.Family] = f;
            }

            if ( FontManager.DebugLogging )
                Log.WriteLine( eLog.Default, "Done getting system fonts" );
        }

        /// <summary>
        /// Dictionary.Keys is a live view, so it reflects later registrations and removals,
        /// including families dropped by LoadFont.
        /// </summary>
        public static IEnumerable<string> GetFontFamilyNames()
        {
            return m_fontFamilyMap.Keys;
        }


        /// <summary>
        /// Returns null when the family is unknown or none of its faces is usable; otherwise it
        /// returns one Face per usable system face.
        /// </summary>
        public static List<Face> LoadFont(Library _library, string _font )
        {
            ISystemFontFamily family;
            if ( m_fontFamilyMap.TryGetValue( _font, out family ) ) 
            {
                // The face count is used as the list capacity because it is the most faces that
                // can be kept.
                List<Face> facesToRtn = new List<Face>( family.Faces.Count );
                foreach ( ISystemFontFace face in family.Faces )
                {

                    try
                    {
                        Face toAdd;
                        // A file path is opened directly; only faces without one are read into
                        // memory.
                        if ( !string.IsNullOrEmpty( face.FileName ) )
                        {
                            toAdd = new Face( _library, face.FileName );
                        }
                        else 
                        {
                            byte[] typeFaceBytes = face.LoadTypeFace();
                            if ( typeFaceBytes == null||  typeFaceBytes.Length == 0) 
                            {
                                if ( FontManager.DebugLogging )
                                    Log.WriteLine( eLog.Default, "LoadFont(): Failed to load system font face " + face.FaceName + " in family " + family.Family
                                        + " (empty buffer)" );

                                // Skips only this face, and the loop goes on with the rest of the
                                // family.
                                continue;
                            }

                            toAdd = new Face( _library, typeFaceBytes, face.FaceName, face.StyleName );
                        }

                        // For a variable font, switches to the named instance whose name matches
                        // the system style; if there is no match (-1), the face stays at its
                        // default instance.
                        if ( toAdd.HasMultipleMasters ) 
                        {                            
                            int mmIndex = MM_GetStyleIndex( toAdd );
                            if ( mmIndex != -1 ) 
                            {          
                                toAdd.CachedStyleName = toAdd.StyleName;
                                toAdd.SetNamedInstance( (uint)mmIndex );
                                toAdd.NamedStyleIndex = mmIndex;
                            }
                        }

                        // The label passed to validation is the file name, or "face style" when
                        // FileName is null.
                        if ( FontManager.ValidateFont( toAdd, face.FileName ?? ( face.FaceName +  " " + face.StyleName ) ) )
                        {
                            // Faces without a charmap are dropped even when they validate, since
                            // characters cannot be mapped to glyphs through them.
                            if ( toAdd.CharMaps == null || toAdd.CharMaps.Length == 0 ) 
                            {
                                continue;
                            }

                            facesToRtn.Add( toAdd );
                        }
                    }
                    catch (Exception e) 
                    {
                        // An exception on one face is logged, and the loop continues with the next
                        // face.
                        YYDebug.PrintException( "Failed to load system font face " + face.FaceName + " in family " + family.Family
                            + " (file " + ( face.FileName ?? "NULL" )+")", e );
                    }   
                }

                if ( facesToRtn.Count > 0 )
                {                    
                    return facesToRtn;
                }
                else 
                {
                    // Dropping the family means later LoadFont or LoadFace calls for this name
                    // return null without trying to load again.
                    m_fontFamilyMap.Remove( _font );
                    Log.WriteLine( eLog.Default, "Removed font " + _font + " as we were unable to retrieve useful information from it" );
                }
            }

            return null;
        }
        /// <summary>
        /// Returns the first face whose names match exactly and which loads, validates and has a
        /// charmap, or null otherwise. Unlike LoadFont, it does not remove the family when nothing
        /// matches and does not select a named instance.
        /// </summary>
        public static Face LoadFace(Library _library, string _font, string _face, string _style )
        {
            ISystemFontFamily family;
            if ( m_fontFamilyMap.TryGetValue( _font, out family ) ) 
            {              
                foreach ( ISystemFontFace face in family.Faces )
                {
                    // String == is an ordinal, case-sensitive comparison, so both names must match
                    // exactly.
                    if ( face.FaceName != _face ||  face.StyleName != _style ) 
                    {                        
                        continue;
                    }

                    try
                    {
                        Face toAdd;
                        if ( !string.IsNullOrEmpty( face.FileName ) )
                        {
                            toAdd = new Face( _library, face.FileName );
                        }
                        else 
                        {
                            byte[] typeFaceBytes = face.LoadTypeFace();
                            if ( typeFaceBytes == null ||  typeFaceBytes.Length == 0) 
                            {
                                if ( FontManager.DebugLogging )
                                    Log.WriteLine( eLog.Default, "LoadFace(): Failed to load system font face " + face.FaceName + " in family " + family.Family
                                    + " (empty buffer)" );

                                continue;
                            }

                            toAdd = new Face( _library, typeFaceBytes, face.FaceName, face.StyleName );
                        }
                        if (FontManager.ValidateFont(toAdd, face.FaceName + " " + face.StyleName))
                        {
                            if (toAdd.CharMaps == null || toAdd.CharMaps.Length == 0)
                            {
                                continue;
                            }

                            return toAdd;
                        }
                    }
                    catch (Exception e) 
                    {
                        YYDebug.PrintException( "Failed to load system font face " + face.FaceName + " in family " + family.Family
                            + " (file " + ( face.FileName ?? "NULL" )+")", e);
                    }                    
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a one-based named-instance index for the face's system style name, or -1 when no
        /// style matches or the lookup throws.
        /// </summary>
        private static int MM_GetStyleIndex( Face _face ) 
        {
            try
            {                
                string fname = _face.FamilyName;                
                // The cache is created on first use and lives for the rest of the process, since
                // UnregisterAll does not clear it.
                if ( m_MMStyleMap == null )
                    m_MMStyleMap = new Dictionary<string, Dictionary<string, int>>();

                Dictionary<string, int> stylemap;
                int retidx;

                // The style map is built once per family name, from the first face of that family
                // that reaches here; later faces with that family name reuse it.
                if ( !m_MMStyleMap.TryGetValue( fname, out stylemap ) )
                {
                    stylemap = new Dictionary<string, int>();
                    m_MMStyleMap[fname] = stylemap;

                    Dictionary<uint, string> namecache = new Dictionary<uint, string>();
                    var namecount = _face.GetSfntNameCount();

                    for ( uint i = 0; i < namecount; ++i )
                    {
                        var sfnt = _face.GetSfntName( i );
                        // In the OpenType name table, Microsoft platform entries with encoding 1
                        // are UTF-16 big-endian, so they are read as such; all other entries are
                        // read as ANSI.
                        var name = sfnt.EncodingId == 1 && sfnt.PlatformId == SF_NameEncoding.Microsoft ? sfnt.StringUniBE : sfnt.StringAnsi;
                        // Entries that share a name ID overwrite each other, so the last one in
                        // the table is kept.
                        if ( !string.IsNullOrEmpty( name ) )
                            namecache[(uint)sfnt.NameId] = name;
                    }

                    var vsn = _face.GetMMVar().NamedStyles;
                    var sids = vsn.Select( (_vs) => _vs.StrId ).ToArray();
                    // Each named style's StrId is a name ID in the table; styles whose ID has no
                    // cached string are left out of the map.
                    for ( var i = 0; i < sids.Length; ++i )
                    {
                        var si = vsn[i].StrId;
                        string name;
                        if ( namecache.TryGetValue( si, out name ) )
                        {
                            // If two styles resolve to the same name, the later index wins.
                            stylemap[name] = i;
                        }
                    }
                }

                // FreeType's FT_Set_Named_Instance treats 0 as the default instance and 1..n as
                // the named styles, so the style at list position 2 returns 3.
                if ( stylemap.TryGetValue( _face.SystemFontStyleName, out retidx ) )
                    return retidx + 1;  // Note we add 1 here as GetStyleIndex and set will differ by 1
            }
            catch ( Exception e ) 
            {
                // Any failure is logged as critical, and the method falls through to -1, which
                // leaves the face at its default instance.
                Log.WriteLine( eLog.Critical, "MM_GetStyleIndex for face: {0} exception:{1}", _face.FamilyName, e.Message );
            }

            return -1;
        }

        /// <summary>
        /// Uses the default comparer, so family name lookups are case-sensitive; 128 is only the
        /// initial capacity.
        /// </summary>
        static IDictionary<string, ISystemFontFamily> m_fontFamilyMap = new Dictionary<string, ISystemFontFamily>( 128 );

        /// <summary>
        /// Keyed by family name and then by style name, and holds zero-based named-style positions.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> m_MMStyleMap;
    }
}
