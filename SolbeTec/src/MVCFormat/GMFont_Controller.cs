/*
 * Gives editing access to a font resource's model. Each property reads straight from the
 * GMFont_Model and writes to it only while the model is not locked, so a write to a locked font is
 * dropped without an error. Scalar settings pass through unchanged. The glyph and kerning
 * collections are translated between model objects and their controllers on every read and write,
 * and writes resolve each controller back to its model through the ModelManager by id. The ranges
 * list is copied in both directions, and PatchProperty and getRegeneratedTimestamp simply forward
 * to the model.
 */
using System;
using System.Collections.Generic;

using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Every property below reads and writes through objectModel, so this controller keeps no font
    /// state of its own.
    /// </summary>
    [Inspectable(Name = "GMFont", Order = 1384, IsLocalised = false)]
    public class GMFont_Controller : GMResource_Controller
    {
        /// <summary>
        /// Casts the base m_pObject on every access; the as-cast gives null when the object is not
        /// a GMFont_Model, and every property below would then throw a NullReferenceException.
        /// </summary>
        private GMFont_Model objectModel => m_pObject as GMFont_Model;
        internal override Type ModelType => typeof(GMFont_Model);
        /// <summary>
        /// Hides the base view with the font-specific type; the as-cast returns null if the model's
        /// view is of some other type.
        /// </summary>
        public new GMFont_View view => m_pObject.view as GMFont_View;

        #region MVC Config
        /// <summary>
        /// parentType and parent name the base controller type and return this instance typed as
        /// it, giving callers the inherited GMResource_Controller surface without a cast.
        /// </summary>
        public Type parentType => typeof(GMResource_Controller);
        public new GMResource_Controller parent => this;

        #region Accessibles
        /// <summary>
        /// Every settable property follows this pattern: the getter returns the model value, and
        /// the setter checks objectModel.locked first, so writing to a locked model leaves the old
        /// value in place.
        /// </summary>
        [Inspectable(
              Name = "isImporting",
              DisplayName = "Inspector_Tooltip_isImporting",
              Order = 1413,
              IsLocalised = false)]
        public bool isImporting
        {
            get { return objectModel.isImporting; }
            set
            {
                // A locked model ignores the assignment, so a caller reading back right after a
                // write still sees the old value.
                if (!objectModel.locked)
                {
                    objectModel.isImporting = value;
                }
            }
        }

        [Inspectable(
              Name = "hinting",
              DisplayName = "Inspector_Tooltip_hinting",
              Order = 1423,
              IsLocalised = false)]
        public eFontHinting hinting
        {
            get { return objectModel.hinting; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.hinting = value;
                }
            }
        }

        [Inspectable(
              Name = "glyphOperations",
              DisplayName = "Inspector_Tooltip_glyphOperations",
              Order = 1433,
              IsLocalised = false)]
        public eGlyphOperations glyphOperations
        {
            get { return objectModel.glyphOperations; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.glyphOperations = value;
                }
            }
        }

        [Inspectable(
              Name = "interpreter",
              DisplayName = "Inspector_Tooltip_interpreter",
              Order = 1443,
              IsLocalised = false)]
        public eFontInterpreter interpreter
        {
            get { return objectModel.interpreter; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.interpreter = value;
                }
            }
        }

        [Inspectable(
              Name = "pointRounding",
              DisplayName = "Inspector_Tooltip_pointRounding",
              Order = 1453,
              IsLocalised = false)]
        public eFixedPointRounding pointRounding
        {
            get { return objectModel.pointRounding; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.pointRounding = value;
                }
            }
        }

        [Inspectable(
              Name = "fontName",
              DisplayName = "Inspector_Tooltip_fontName",
              Order = 1463,
              IsLocalised = false)]
        public string fontName
        {
            get { return objectModel.fontName; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.fontName = value;
                }
            }
        }

        [Inspectable(
              Name = "styleName",
              DisplayName = "Inspector_Tooltip_styleName",
              Order = 1473,
              IsLocalised = false)]
        public string styleName
        {
            get { return objectModel.styleName; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.styleName = value;
                }
            }
        }

        [Inspectable(
              Name = "size",
              DisplayName = "Inspector_Tooltip_size",
              Order = 1483,
              IsLocalised = false)]
        public float size
        {
            // No range check is done here, so zero or negative sizes reach the model as given.
            get { return objectModel.size; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.size = value;
                }
            }
        }

        [Inspectable(
              Name = "bold",
              DisplayName = "Inspector_Tooltip_bold",
              Order = 1493,
              IsLocalised = false)]
        public bool bold
        {
            get { return objectModel.bold; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.bold = value;
                }
            }
        }

        [Inspectable(
              Name = "italic",
              DisplayName = "Inspector_Tooltip_italic",
              Order = 1503,
              IsLocalised = false)]
        public bool italic
        {
            get { return objectModel.italic; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.italic = value;
                }
            }
        }

        [Inspectable(
              Name = "charset",
              DisplayName = "Inspector_Tooltip_charset",
              Order = 1513,
              IsLocalised = false)]
        public int charset
        {
            get { return objectModel.charset; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.charset = value;
                }
            }
        }

        [Inspectable(
              Name = "AntiAlias",
              DisplayName = "Inspector_Tooltip_AntiAlias",
              Order = 1523,
              IsLocalised = false)]
        public eAntiAliasMode AntiAlias
        {
            get { return objectModel.AntiAlias; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.AntiAlias = value;
                }
            }
        }

        [Inspectable(
              Name = "first",
              DisplayName = "Inspector_Tooltip_first",
              Order = 1533,
              IsLocalised = false)]
        public int first
        {
            // first and last are stored independently; nothing here keeps first at or below last.
            get { return objectModel.first; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.first = value;
                }
            }
        }

        [Inspectable(
              Name = "last",
              DisplayName = "Inspector_Tooltip_last",
              Order = 1543,
              IsLocalised = false)]
        public int last
        {
            get { return objectModel.last; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.last = value;
                }
            }
        }

        [Inspectable(
              Name = "sampleText",
              DisplayName = "Inspector_Tooltip_sampleText",
              Order = 1553,
              IsLocalised = false)]
        public string sampleText
        {
            get { return objectModel.sampleText; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.sampleText = value;
                }
            }
        }

        [Inspectable(
              Name = "includeTTF",
              DisplayName = "Inspector_Tooltip_includeTTF",
              Order = 1563,
              IsLocalised = false)]
        public bool includeTTF
        {
            get { return objectModel.includeTTF; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.includeTTF = value;
                }
            }
        }

        [Inspectable(
              Name = "TTFName",
              DisplayName = "Inspector_Tooltip_TTFName",
              Order = 1573,
              IsLocalised = false)]
        public string TTFName
        {
            get { return objectModel.TTFName; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.TTFName = value;
                }
            }
        }

        [Inspectable(
              Name = "textureGroupId",
              DisplayName = "Inspector_Tooltip_textureGroupId",
              Order = 1583,
              IsLocalised = false)]
        public Guid textureGroupId
        {
            get { return objectModel.textureGroupId; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.textureGroupId = value;
                }
            }
        }

        [Inspectable(
              Name = "ascenderOffset",
              DisplayName = "Inspector_Tooltip_ascenderOffset",
              Order = 1593,
              IsLocalised = false)]
        public int ascenderOffset
        {
            get { return objectModel.ascenderOffset; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.ascenderOffset = value;
                }
            }
        }

        /// <summary>
        /// Keys are kept exactly as the model has them; only the values change type, between model
        /// and controller.
        /// </summary>
        [Inspectable(
              Name = "glyphs",
              DisplayName = "Inspector_Tooltip_glyphs",
              Order = 1603,
              IsLocalised = false)]
        public Dictionary<int, GMGlyph_Controller> glyphs
        {
            get
            {
                if (objectModel.glyphs == null)
                {
                    return null;
                }
                else
                {
                    // A new dictionary is built on each read, so adding or removing entries in the
                    // result does not change the font, while edits to a glyph's properties reach
                    // its model through the controller. Example: a model with glyphs keyed 65 and
                    // 66 yields a two-entry dictionary mapping 65 and 66 to those glyphs'
                    // controllers.
                    Dictionary<int, GMGlyph_Controller> returnGlyphs = new Dictionary<int, GMGlyph_Controller>();
                    foreach (KeyValuePair<int, GMGlyph_Model> glyph in objectModel.glyphs)
                    {
                        // The controller property on GMGlyph_Model creates the controller on first
                        // use and reuses it afterwards; a null model value in the map would throw
                        // here.
                        returnGlyphs.Add(glyph.Key, glyph.Value.controller);
                    }
                    return returnGlyphs;
                }
            }
            set
            {
                if (!objectModel.locked)
                {
                    // Assigning null clears the whole glyph map rather than emptying it, and the
                    // getter then returns null too.
                    if (value == null)
                    {
                        objectModel.glyphs = null;
                    }
                    else
                    {
                        // The map is rebuilt from ids, so each value is whatever ModelManager
                        // holds under that id; because objectModel.glyphs is assigned only after
                        // the loop, an exception midway leaves the old glyphs in place.
                        Dictionary<int, GMGlyph_Model> modelArray = new Dictionary<int, GMGlyph_Model>();
                        foreach (KeyValuePair<int, GMGlyph_Controller> glyph in value)
                        {
                            modelArray.Add(glyph.Key, m_pObject.ModelManager.FindObject<GMGlyph_Model>(glyph.Value.id));
                        }
                        objectModel.glyphs = modelArray;
                    }
                }
            }
        }

        [Inspectable(
              Name = "kerningPairs",
              DisplayName = "Inspector_Tooltip_kerningPairs",
              Order = 1613,
              IsLocalised = false)]
        public List<GMKerningPair_Controller> kerningPairs
        {
            get
            {
                if (objectModel.kerningPairs == null)
                {
                    return null;
                }
                else
                {
                    // Null entries in the model list are skipped, so the result can be shorter
                    // than the model's list: for [A, null, B] a read returns two controllers, and
                    // writing that list back stores only the models of A and B.
                    List<GMKerningPair_Controller> returnKerningPairs = new List<GMKerningPair_Controller>();
                    foreach (GMKerningPair_Model kerningPair in objectModel.kerningPairs)
                    {
                        if (kerningPair != null)
                        {
                            returnKerningPairs.Add(kerningPair.controller);
                        }
                    }
                    return returnKerningPairs;
                }
            }
            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.kerningPairs = null;
                    }
                    else
                    {
                        // This loop does not skip nulls as the getter does, so a null controller
                        // in value throws a NullReferenceException before objectModel.kerningPairs
                        // is assigned.
                        List<GMKerningPair_Model> modelArray = new List<GMKerningPair_Model>();
                        foreach (GMKerningPair_Controller kerningPair in value)
                        {
                            // The order of value is kept, and a pair listed twice is looked up
                            // twice and stored twice.
                            modelArray.Add(m_pObject.ModelManager.FindObject<GMKerningPair_Model>(kerningPair.id));
                        }
                        objectModel.kerningPairs = modelArray;
                    }
                }
            }
        }

        [Inspectable(
              Name = "ranges",
              DisplayName = "Inspector_Tooltip_ranges",
              Order = 1623,
              IsLocalised = false)]
        public List<ipoint> ranges
        {
            get
            {
                if (objectModel.ranges == null)
                {
                    return null;
                }
                else
                {
                    // Both directions copy the list, so the model never shares a List instance
                    // with a caller; adding to a list obtained here changes nothing until it is
                    // assigned back.
                    return new List<ipoint>(objectModel.ranges);
                }
            }
            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.ranges = null;
                    }
                    else
                    {
                        objectModel.ranges = new List<ipoint>(value);
                    }
                }
            }
        }

        [Inspectable(
              Name = "regenerateBitmap",
              DisplayName = "Inspector_Tooltip_regenerateBitmap",
              Order = 1633,
              IsLocalised = false)]
        public bool regenerateBitmap
        {
            get { return objectModel.regenerateBitmap; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.regenerateBitmap = value;
                }
            }
        }

        /// <summary>
        /// Read-only: the controller offers no setter, so this value comes only from the model.
        /// </summary>
        [Inspectable(
              Name = "canGenerateBitmap",
              DisplayName = "Inspector_Tooltip_canGenerateBitmap",
              Order = 1643,
              IsLocalised = false)]
        public bool canGenerateBitmap => objectModel.canGenerateBitmap;

        [Inspectable(
              Name = "maintainGms1Font",
              DisplayName = "Inspector_Tooltip_maintainGms1Font",
              Order = 1652,
              IsLocalised = false)]
        public bool maintainGms1Font
        {
            get { return objectModel.maintainGms1Font; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.maintainGms1Font = value;
                }
            }
        }
        #endregion
        #endregion

        #region Constructors/Factory
        //Default Constructor
        public GMFont_Controller(GMFont_Model _model) : base(_model)
        {
        }
        #endregion

        #region Destructors/Clone/Dispose
        /// <summary>
        /// Relies on the base Clone returning a GMFont_Controller; the cast throws
        /// InvalidCastException otherwise.
        /// </summary>
        public new GMFont_Controller Clone()
        {
            return (GMFont_Controller)base.Clone();
        }
        #endregion

        #region MVCAccessors
        /// <summary>
        /// Forwards straight to the model without the locked check that the property setters make.
        /// </summary>
        internal void PatchProperty(string _property, params object[] _args)
        {
            objectModel.PatchProperty(_property, _args);
        }
        /// <summary>
        /// Passes both callbacks to the model unchanged; which one runs, and when, is decided
        /// there.
        /// </summary>
        public void getRegeneratedTimestamp(Action<DateTime> _oncomplete, Action _doesntexist)
        {
            objectModel.getRegeneratedTimestamp(_oncomplete, _doesntexist);
        }
        #endregion
    }
}
