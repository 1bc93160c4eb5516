/*
 * Wraps a loaded face with a clamped requested size, a render mode, an SDF spread and
 * glyph-loading settings. It creates one FontTTFforDPI per DPI only when that DPI is first asked
 * for, and caches it in a list so later lookups reuse the same instance. Settings come from a
 * copied FaceOpDescriptor, or from defaults based on the render mode when none is passed.
 * Character requests go to the instance for the current desktop X DPI, while resets go to every
 * instance created so far. FaceOpDescriptor groups the glyph-loading options and compares them
 * field by field.
 */
using SharpFont;
using TT = SharpFont.TrueType;
using System;
using System.Collections.Generic;
using System.Drawing;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SystemFonts;
using static SDL2.SDL;

#nullable enable

namespace SolbeTec.Graphics
{
    public class FaceOpDescriptor : IEquatable<FaceOpDescriptor>
    {
        public LoadFlags GlyphOps;
        public LoadTarget Hinting;
        public ePointToIntRounding PointConversion;
        public eSupportedInterpreters Interpreter;
        public bool WarpHinting;
        public bool ApplyKerning;

        public FaceOpDescriptor() 
        {
            
        }
        /// <summary>
        /// Copies all six option fields; FontTTF builds its own copy this way, so later edits to
        /// the caller's descriptor do not reach the font.
        /// </summary>
        public FaceOpDescriptor(FaceOpDescriptor _copy ) 
        {
            GlyphOps = _copy.GlyphOps;
            Hinting = _copy.Hinting;
            PointConversion = _copy.PointConversion;
            Interpreter = _copy.Interpreter;
            WarpHinting = _copy.WarpHinting;
            ApplyKerning = _copy.ApplyKerning;
        }

        /// <summary>
        /// Two descriptors are equal only when all six fields match; a null argument is never
        /// equal.
        /// </summary>
        public bool Equals( FaceOpDescriptor? other )
        {
            return 
                other != null &&
                other.GlyphOps == GlyphOps &&
                other.Hinting == Hinting &&
                other.Interpreter == Interpreter &&
                other.WarpHinting == WarpHinting &&
                other.PointConversion == PointConversion &&
                other.ApplyKerning == ApplyKerning;
        }
    }

    public class FontTTF
    {
#nullable disable
        internal Face TypeFace;


        private const int MIN_SIZE = 1;
        private const int MAX_SIZE = 200;
        public readonly bool ShouldChangeInterpreter;
        public readonly bool ShouldChangeWarpHinting;        
        public readonly bool ApplyKerning;
        public readonly bool AllocateStandards;        
        public readonly FaceOpDescriptor FaceDescriptor;
        uint m_sdfSpread;
        List<FontTTFforDPI> m_generatedTTFForDPIs = new List<FontTTFforDPI>();
        eRenderMode m_renderMode = eRenderMode.Mono;      

#nullable enable
        /// <summary>
        /// With a null descriptor, FaceDescriptor stays null and ShouldChangeInterpreter,
        /// ShouldChangeWarpHinting and ApplyKerning stay false.
        /// </summary>
        public FontTTF( Face _typeface, 
            float _fontSize, FaceOpDescriptor? _descriptor, eRenderMode _renderMode, bool _allocateStandards, uint _sdfSpread )
        {   

            TypeFace = _typeface;
            AllocateStandards = _allocateStandards;
            RenderMode = _renderMode;
            sdfSpread = _sdfSpread;


            // Sizes are held within 1 to 200 points, so 0.5 becomes 1, 250 becomes 200 and 12 is
            // kept.
            RequestedSize = ClampFontSize( _fontSize );
            
            if ( _descriptor != null )
            {
                FaceDescriptor = new FaceOpDescriptor( _descriptor );

                LoadFlags = FaceDescriptor.GlyphOps;
                LoadTarget = FaceDescriptor.Hinting;
                // Any interpreter value other than none marks the interpreter as one to change.
                ShouldChangeInterpreter = _descriptor.Interpreter != eSupportedInterpreters.none;
                ShouldChangeWarpHinting = _descriptor.WarpHinting;
                ApplyKerning = _descriptor.ApplyKerning;  
            }
            else 
            {
                LoadFlags = 0;
                // Without a descriptor, a Mono render mode gives load target 0 and every other
                // mode gives LoadTarget.Mono.
                LoadTarget = _renderMode == eRenderMode.Mono? 0 : LoadTarget.Mono;
            }                
        }

        #region Accessors
        public FontTTFforDPI FontForCurrentDPI() 
        {
             Dpi curDPI = DesktopManager.CurrentDpiX;

            return FindByDPI( curDPI );
        }
        /// <summary>
        /// Does a linear search by DPI equality and, on a miss, creates and caches a new instance,
        /// so it never returns null and each DPI gets a single cached instance.
        /// </summary>
        public FontTTFforDPI FindByDPI( Dpi dpi ) 
        {   
            

            foreach ( FontTTFforDPI ttf in m_generatedTTFForDPIs )
                if ( ttf.DPI == dpi )                
                    return ttf;                
                   
            FontTTFforDPI rtn = new FontTTFforDPI( this, dpi );
            m_generatedTTFForDPIs.Add( rtn );
            return rtn;            
        }

        /// <summary>
        /// The cached instances are reset in place and the list is kept, so FindByDPI goes on
        /// returning the same objects.
        /// </summary>
        public void ResetFont() 
        {
            foreach ( FontTTFforDPI ttf in m_generatedTTFForDPIs )
                ttf.ResetFont();
        }





        #endregion


        #region Accessors

        public LoadFlags LoadFlags { get; private set; }
        public LoadTarget LoadTarget { get; private set; }
        public eRenderMode RenderMode { 
            get => m_renderMode; 
            private set { 
                // The field is written only when the new mode differs from the current one.
                if (m_renderMode != value ) {  m_renderMode = value; }
            } 
        }
        public uint sdfSpread 
        { 
            get => m_sdfSpread;
            private set { 
                m_sdfSpread = value;
            }
        }
        public float RequestedSize { get; private set; }

        #endregion

        #region Face Data Interface
        /// <summary>
        /// Gives an empty string rather than throwing when no face is set.
        /// </summary>
        public string FamilyName => TypeFace == null ? "" : TypeFace.FamilyName;

        /// <summary>
        /// FreeType returns glyph index 0 when the face has no mapping for the character code.
        /// </summary>
        public bool HasCharacterInTypeFace( uint _chr ) => TypeFace.GetCharIndex( _chr ) != 0;

        public void RequestCharacters(uint[] _requestedChars, bool _allowReplacements = true)
        {
            // A null or empty request returns before a per-DPI instance would be created for the
            // current DPI.
            if (_requestedChars == null || _requestedChars.Length == 0) return;
            FontTTFforDPI curDPI = FindByDPI( DesktopManager.CurrentDpiX );
            curDPI.RequestCharacters( _requestedChars, _allowReplacements );
        }
        #endregion
        private static float ClampFontSize(float _fontSize)
        {
            if ( _fontSize < MIN_SIZE ) 
            {
                return MIN_SIZE;
            }
            if (_fontSize > MAX_SIZE)
            {
                return MAX_SIZE;
            }

            return _fontSize;
        }

    }
}
