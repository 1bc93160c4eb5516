/*
 * Gives a read-only look at a font model: each property returns the current GMFont_Model value,
 * and the glyph and kerning collections are mapped to their view objects on every read. Nothing
 * here writes to the model, so it has no lock checks.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    public class GMFont_View : GMResource_View
    {
        /// <summary>
        /// A null from this as-cast, for a model that is not a font, makes every accessor below
        /// throw.
        /// </summary>
        private GMFont_Model objectModel => m_pObject as GMFont_Model;
        internal override Type ModelType => typeof(GMFont_Model);

        #region MVC Config
        public Type parentType => typeof(GMResource_View);
        public new GMResource_View parent => this;

        #region Accessibles
        public bool isImporting => objectModel.isImporting;
        public eFontHinting hinting => objectModel.hinting;
        public eGlyphOperations glyphOperations => objectModel.glyphOperations;
        public eFontInterpreter interpreter => objectModel.interpreter;
        public eFixedPointRounding pointRounding => objectModel.pointRounding;
        public string fontName => objectModel.fontName;
        public string styleName => objectModel.styleName;
        public float size => objectModel.size;
        public bool bold => objectModel.bold;
        public bool italic => objectModel.italic;
        public int charset => objectModel.charset;
        public eAntiAliasMode AntiAlias => objectModel.AntiAlias;
        public int first => objectModel.first;
        public int last => objectModel.last;
        public string sampleText => objectModel.sampleText;
        public bool includeTTF => objectModel.includeTTF;
        public string TTFName => objectModel.TTFName;
        public Guid textureGroupId => objectModel.textureGroupId;
        public int ascenderOffset => objectModel.ascenderOffset;
        /// <summary>
        /// Builds a new dictionary on each read with the same integer keys and each glyph's view,
        /// created on first use by GMGlyph_Model.view; a null map stays null.
        /// </summary>
        public Dictionary<int, GMGlyph_View> glyphs
        {
            get
            {
                if (objectModel.glyphs == null)
                {
                    return null;
                }
                else
                {
                    Dictionary<int, GMGlyph_View> returnGlyphs = new Dictionary<int, GMGlyph_View>();
                    foreach (KeyValuePair<int, GMGlyph_Model> glyph in objectModel.glyphs)
                    {
                        returnGlyphs.Add(glyph.Key, glyph.Value.view);
                    }
                    return returnGlyphs;
                }
            }
        }
        public List<GMKerningPair_View> kerningPairs
        {
            get
            {
                if (objectModel.kerningPairs == null)
                {
                    return null;
                }
                else
                {
                    List<GMKerningPair_View> returnKerningPairs = new List<GMKerningPair_View>();
                    foreach (GMKerningPair_Model kerningPair in objectModel.kerningPairs)
                    {
                        // Null model entries are dropped, so this list can be shorter than the
                        // model's, and its indexes need not match the model's indexes.
                        if (kerningPair != null)
                        {
                            returnKerningPairs.Add(kerningPair.view);
                        }
                    }
                    return returnKerningPairs;
                }
            }
        }
        /// <summary>
        /// Copies the list, so callers cannot add or remove the model's ranges through this view.
        /// </summary>
        public List<ipoint> ranges => objectModel.ranges == null ? null : new List<ipoint>(objectModel.ranges);
        public bool regenerateBitmap => objectModel.regenerateBitmap;
        public bool canGenerateBitmap => objectModel.canGenerateBitmap;
        public bool maintainGms1Font => objectModel.maintainGms1Font;
        #endregion
        #endregion

        #region Constructors/Factory
        //Default Constructor
        public GMFont_View(GMFont_Model _model) : base(_model)
        {
        }
        #endregion

        #region Destructors/Clone/Dispose
        /// <summary>
        /// The cast throws InvalidCastException if the base Clone returns another view type.
        /// </summary>
        public new GMFont_View Clone()
        {
            return (GMFont_View)base.Clone();
        }
        #endregion
    }
}
