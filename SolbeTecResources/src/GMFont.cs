/*
 * Holds the settings and generated data of one font resource: the face, style, size and render
 * options, its texture group, and the glyph, kerning and range collections. Every property reads
 * through GetValue and writes through a SetValue…ThrowChange call on the base class, so each edit
 * goes through the shared change mechanism. On disk a font has its .yy path plus a PNG named after
 * the font in fonts/<name>, and also its TTF when includeTTF is set; Rename moves the PNG once the
 * base rename succeeds. After loading or importing, a missing or foreign texture group is replaced
 * by the project's first one, and SetIChangeableOwners points the three collections back at this
 * font.
 */
using SolbeTec.Inspector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMFont : ResourceBase
    {
        /// <summary>
        /// Used to prevent things like folder naming intercepting font rename, which will break in the middle of an import.
        /// </summary>
        public bool isImporting;

        /// <summary>
        /// Backing fields hold the defaults a new font starts with, such as an empty face name, the
        /// "Regular" style and a spread of 8 for the distance field.
        /// </summary>
        private string mFontName = "";
        private string mStyleName = "Regular";
        private eFontHinting mHinting;
        private eGlyphOperations mGlyphOperations;
        private eFontInterpreter mInterpreter;
        private eFixedPointRounding mPointRounding;
        private eApplyKerning mApplyKerning;
        private float mSize;
        private bool mBold = false;
        private bool mItalic = false;
        private int mCharset = 0;
        private eAntiAliasMode mAntiAlias = eAntiAliasMode.Normal;
        private int mFirst = 0;
        private int mLast = 0;
        private string mSampleText = "abcdef ABCDEF\n0123456789 .,<>\"\'&!?\nthe quick brown fox jumps over the lazy dog\nTHE QUICK BROWN FOX JUMPS OVER THE LAZY DOG\nDefault character: ▯ (9647)";
        private bool mIncludeTTF = false;
        private string mTTFName = "";
        private GMTextureGroup mTextureGroup;
        private int mAscenderOffset;
        private int mAscender;
        /// <summary>
        /// The three collections start out empty rather than null, so a font that has never been
        /// generated still returns usable lists from its getters.
        /// </summary>
        private ResourceDictionary<int, Glyph> mGlyphs = new ResourceDictionary<int, Glyph>();
        private ResourceList<KerningPair> mKerningPairs = new ResourceList<KerningPair>();
        private ResourceList<FontRange> mRanges = new ResourceList<FontRange>();
        private bool mRegenerateBitmap;
        /// <summary>
        /// Starts true, and PostDeserialise writes this field directly to make it true again after
        /// every load, whatever value was stored.
        /// </summary>
        private bool mCanGenerateBitmap = true;
        private bool mMaintainGms1Font;
        private bool mUsesSDF;
        private int mSdfSpread = 8;

        /// <summary>
		/// The hinting method to use for fonts.
		/// </summary>
        [DataMember]
        [Inspectable("fonteditor_options_hintingalg",
            "fonteditor_options_hintingalg_tooltip", 62,
            Category = "Inspector_Category_FontOptions", Order = 400, AutoExpand = false)]
        public eFontHinting hinting
        {
            // Every property in this class keeps this shape: the getter passes its backing field
            // through GetValue, and the setter hands the new value and a ref to that field to the
            // base class, which stores it.
            get => GetValue(mHinting);
            set => SetValueAndThrowChange(value, ref mHinting);
        }

        /// <summary>
		/// The operations to apply to the source glyphs.
		/// </summary>
		[DataMember]
        [Inspectable("fonteditor_options_glyphop",
            "fonteditor_options_glyphop_tooltip", 73,
            Category = "Inspector_Category_FontOptions",Order = 410)]
        public eGlyphOperations glyphOperations
        {
            get => GetValue(mGlyphOperations);
            set => SetValueAndThrowChange(value, ref mGlyphOperations);
        }

        /// <summary>
		/// The interpreter to use for fonts.
		/// </summary>
        [DataMember]
        [Inspectable("fonteditor_options_intepreter"
            , "fonteditor_options_intepreter_tooltip", 84,
            Category = "Inspector_Category_FontOptions",Order = 420)]
        public eFontInterpreter interpreter
        {
            get => GetValue(mInterpreter);
            set => SetValueAndThrowChange(value, ref mInterpreter);
        }

        /// <summary>
		/// The point rounding to use when converting vector formats.
		/// </summary>
        [DataMember]
        [Inspectable("fonteditor_options_conversion",
            "fonteditor_options_conversion_tooltip", 95,
            Category = "Inspector_Category_FontOptions",Order = 430)]
        public eFixedPointRounding pointRounding
        {
            get => GetValue(mPointRounding);
            set => SetValueAndThrowChange(value, ref mPointRounding);
        }
		
		/// <summary>
		/// The kerning mode to apply.
		/// </summary>
        [DataMember]
        [Inspectable("fonteditor_options_apply_kerning",
            "fonteditor_options_apply_kerning_tooltip", 106,
            Category = "Inspector_Category_FontOptions",Order = 440)]
        public eApplyKerning applyKerning
        {
            get => GetValue(mApplyKerning);
            set => SetValueAndThrowChange(value, ref mApplyKerning);
        }

        [DataMember]
        [Inspectable("fonteditor_font", null, 118,
            Category = "Inspector_Category_Properties",
            Order = 100,CustomLayout = "Inspector_FontName")]
        public string fontName
        {
            get => GetValue(mFontName);
            set => SetValueAndThrowChange(value, ref mFontName);
        }

        [DataMember]
        [Inspectable("fonteditor_stylename", null, 129,
            Category = "Inspector_Category_Presets",
            Order = 200,CustomLayout = "Inspector_FontStyle")]
        public string styleName
        {
            get => GetValue(mStyleName);
            set
            {
                // Bold and italic are worked out from the style name only when an active font gets
                // a different name. While deserialising, the stored bold and italic flags are left
                // as they were read.
                if (State == ResourceState.Active && value != mStyleName)
                {
                    // The match ignores case and looks for a substring. For example, "Bold Italic"
                    // sets both flags, "SemiBold" sets only bold, and "Regular" or null clears
                    // both. The flags are set before the new style name is stored.
                    italic = (value is not null) && value.ToLower().Contains("italic");
                    bold = (value is not null) && value.ToLower().Contains("bold");
                }
                SetValueAndThrowChange(value, ref mStyleName);
            }
        }

        [DataMember]
        [Inspectable("fonteditor_size", null, 147,
            Category = "Inspector_Category_Presets",Order = 210)]
        public float size
        {
            get => GetValue(mSize);
            set => SetValueAndThrowChange(value, ref mSize);
        }

        [DataMember]
        [InspectableIgnore]
        [UndoDisable]
        public bool bold
        {
            get => GetValue(mBold);
            set => SetValueAndThrowChange(value, ref mBold);
        }

        [DataMember]
        [InspectableIgnore]
        [UndoDisable]
        public bool italic
        {
            get => GetValue(mItalic);
            set => SetValueAndThrowChange(value, ref mItalic);
        }

        [DataMember]
        [InspectableIgnore]
        public int charset
        {
            get => GetValue(mCharset);
            set => SetValueAndThrowChange(value, ref mCharset);
        }

        [DataMember]
        [Inspectable("fonteditor_render_mode", null, 193,
            Category = "Inspector_Category_Presets",Order = 220)]
        public eAntiAliasMode AntiAlias
        {
            get => GetValue(mAntiAlias);
            set => SetValueAndThrowChange(value, ref mAntiAlias);
        }

        [DataMember]
        [InspectableIgnore]
        public int first
        {
            get => GetValue(mFirst);
            set => SetValueAndThrowChange(value, ref mFirst);
        }

        [DataMember]
        [InspectableIgnore]
        public int last
        {
            get => GetValue(mLast);
            set => SetValueAndThrowChange(value, ref mLast);
        }

        [DataMember]
        public string sampleText
        {
            get => GetValue(mSampleText);
            set => SetValueAndThrowChange(value, ref mSampleText);
        }

        [DataMember]
        [Inspectable("fonteditor_includettf", "fonteditor_includettf_tooltip", 236, 
            CustomLayout = "Inspector_FontIncludeTTF",
            Category = "Inspector_Category_Properties", Order = 120)]
        public bool includeTTF
        {
            get => GetValue(mIncludeTTF);
            set => SetValueAndThrowChange(value, ref mIncludeTTF);
        }

        [DataMember]
        public string TTFName
        {
            get => GetValue(mTTFName);
            set => SetValueAndThrowChange(value, ref mTTFName);
        }

        [DataMember]
        [Inspectable("SpriteEditor_TextureGroup", null, 258,
                    CustomLayout = "Inspector_TexGroupGadget",
                    Category = "Inspector_Category_Properties",
                    Order = 110)]
        // Needed to remap ids from projects where the group has changed
        [JsonConverter(typeof(ResourceLinkConverter))]
        public GMTextureGroup textureGroupId
        {
            // Unlike the other properties, the texture group reads and writes through the config
            // variants GetConfigValue and SetConfigValueAndThrowChange.
            get => GetConfigValue(mTextureGroup);
            set => SetConfigValueAndThrowChange(value, ref mTextureGroup);
        }

        [DataMember]
        [InspectableIgnore]
        public int ascenderOffset
        {
            get => GetValue(mAscenderOffset);
            set => SetValueAndThrowChange(value, ref mAscenderOffset);
        }

        [DataMember]
        [InspectableIgnore]
        public int ascender
        {
            get => GetValue(mAscender);
            set => SetValueAndThrowChange(value, ref mAscender);
        }

        [DataMember]
        [UndoDisable]
        public ResourceDictionary<int, Glyph> glyphs
        {
            get => GetValue(mGlyphs);
            // The three collection properties use SetValueAndAlwaysThrowChange, while the scalar
            // properties use SetValueAndThrowChange.
            set => SetValueAndAlwaysThrowChange(value, ref mGlyphs);
        }

        [DataMember]
        [InspectableIgnore]
        [UndoDisable]
        public ResourceList<KerningPair> kerningPairs
        {
            get => GetValue(mKerningPairs);
            set => SetValueAndAlwaysThrowChange(value, ref mKerningPairs);
        }

        [DataMember]
        [Inspectable("", null, 316,
                    CustomLayout = "Inspector_FontGlyphRange",
                    Category = "Inspector_Category_Glyphs",
                    AutoExpand = false,
                    AllowCoalesce = false,
                    Order = 300)]
        public ResourceList<FontRange> ranges
        {
            get => GetValue(mRanges);
            set => SetValueAndAlwaysThrowChange(value, ref mRanges);
        }

        [DataMember]
        [InspectableIgnore]
        [UndoDisable]
        public bool regenerateBitmap
        {
            get => GetValue(mRegenerateBitmap);
            set => SetValueAndThrowChange(value, ref mRegenerateBitmap);
        }

        [DataMember]
        [InspectableIgnore]
        [UndoDisable]
        public bool canGenerateBitmap
        {
            get => GetValue(mCanGenerateBitmap);
            set => SetValueAndThrowChange(value, ref mCanGenerateBitmap);
        }

        [DataMember]
        [InspectableIgnore]
        [UndoDisable]
        public bool maintainGms1Font
        {
            get => GetValue(mMaintainGms1Font);
            set => SetValueAndThrowChange(value, ref mMaintainGms1Font);
        }

        /// <summary>Whether the font is rendered from a signed distance field rather than a bitmap.</summary>
        [DataMember]
        [InspectableIgnore]
        public bool usesSDF
        {
            get => GetValue(mUsesSDF);
            set => SetValueAndThrowChange(value, ref mUsesSDF);
        }

        /// <summary>How far, in pixels, the distance field spreads around each glyph.</summary>
        [DataMember]
        [InspectableIgnore]
        public int sdfSpread
        {
            get => GetValue(mSdfSpread);
            set => SetValueAndThrowChange(value, ref mSdfSpread);
        }

        /// <summary>
        /// Gets the directory for this Font.
        /// </summary>
        /// <param name="_name">Allow the controlled to check a custom name.</param>
        public override string GetDirectory(string _name = null) => FileIO.PathCombine("fonts", _name ?? name ?? string.Empty);

        /// <summary>
        /// Gets the font texture path. Ignoring GUI requirements
        /// </summary>
        /// <param name="_name"></param>
        public string GetFontTexturePath(string _name = null)
        {
            // Returns only a file name, for example "fnt_Main.png", with no directory.
            // GetAllFilePaths and Rename join it with GetDirectory themselves. A null name with no
            // argument gives ".png".
            return (_name ?? name) + ".png";
        }

        public override List<string> GetAllFilePaths()
        {
            // For a font named fnt_Main the list holds path and fonts/fnt_Main/fnt_Main.png, plus
            // fonts/fnt_Main/<TTFName> when the TTF is included. The list is built from the
            // current name.
            List<string> result = new()
            {
                path,
                FileIO.PathCombine(GetDirectory(), GetFontTexturePath())
            };
            if (includeTTF) { result.Add(FileIO.PathCombine(GetDirectory(), TTFName)); }
            return result;
        }

        protected override bool Rename(string _newName)
        {
            // Don't throw the rename here on LMS - we can interrupt bulk imports - 
            // the font .yy name will be updated by the importer itself
            if (IsActive && project?.isReadOnly == true){ return true; }
            
            // The name is read before base.Rename runs, so the old PNG name can still be built
            // afterwards.
            string oldname = name;

            if (base.Rename(_newName))
            {
                // Renaming fnt_A to fnt_B moves fnt_A.png to fnt_B.png. If that file move fails,
                // Rename returns false even though base.Rename returned true.
                string oldFontPath = GetFontTexturePath(oldname);
                string newFontPath = GetFontTexturePath(_newName);

                if (!RenameResourceFile(_newName, oldFontPath, newFontPath)) { return false; }
                return true;
            }

            return false;
        }

        public override void PostDeserialise(GMProject _project)
        {
            // A font loaded with no texture group is given the project's first group, and the user
            // is told about it. SetDirty marks the font so the new link gets written.
            if (textureGroupId == null)
            {
                MessageIO.ShowInfo("TextureGroup missing for Font - " + name + " - resetting to Default Texture Group");
                textureGroupId = _project.TextureGroups.FirstOrDefault();
                SetDirty();
            }
            else if (textureGroupId.project != _project) //We can load without textureGroupId because it's a configValue.
            {
                //The texture group this font points to has changed id so we need to remap it.
                textureGroupId = _project.TextureGroups.FirstOrDefault();
                // A group that belongs to another project is not mapped by name or id. It is
                // replaced by the first group of this project, just as in the missing case.
                SetDirty();
            }

            // The font then registers with whichever group it ended up with. If the project has no
            // texture groups, FirstOrDefault gives null and no reference is added. All of this
            // happens before base.PostDeserialise runs.
            textureGroupId?.AddReference(this);

            base.PostDeserialise(_project);

            // This writes the field and not the property, so no change is raised for it.
            mCanGenerateBitmap = true; //Force this true.

        }

        public override void PostImport(GMProject _project)
        {
            base.PostImport(_project);

            //When fonts are improted, the texturegroupid is uninitialised. We will
            // need to figure out how to record what group this was with like sounds?
            if (textureGroupId?.project != _project)
            {
                textureGroupId = _project.TextureGroups.FirstOrDefault();
                textureGroupId?.AddReference(this);
                SetDirty();
            }
        }

        protected override void SetIChangeableOwners()
        {
            // Each collection is checked for null because its setter accepts any value, including
            // null.
            if (glyphs != null) { glyphs.Owner = this; }
            if (kerningPairs != null) { kerningPairs.Owner = this; }
            if (ranges != null) { ranges.Owner = this; }
        }
    }
}
