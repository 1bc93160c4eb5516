/*
 * Extends the inspector for sprite resources. It gives Spine, SWF and vector sprites their own
 * type labels, supplies a preview gadget, and on each Update hides or disables categories and
 * properties to suit the current selection. It also acts as a proxy: the inspector sets Target to
 * one sprite, and the attributed properties below read and write that sprite or its adapter. Every
 * nine-slice setter first makes sure the sprite has nine-slice data. GetUndoObjects returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.SpriteEditor
{
    class SpriteInspectorExt : InspectorResourceExt, IInspectorProxy
    {
        /// <summary>
        /// Proxy target. It becomes null when Target is given anything that is not a GMSprite. The
        /// property accessors use it directly, so they rely on Target holding a sprite.
        /// </summary>
        private GMSprite m_sprite = null;

        public override System.Type SupportedType
        {
            get { return typeof(GMSprite); }
        }

        /// <summary>
        /// Spine, SWF and Vector sprites get their own localised labels. Every other sprite type,
        /// and every non-sprite item, falls back to the base label.
        /// </summary>
        public override string TypeName (object _item)
        {
            GMSprite spr = _item as GMSprite;
            if (spr != null)
            {
                if (spr.type == eGMSpriteType.Spine) return Language.GetString("SpriteEditor_SpineLabel");
                if (spr.type == eGMSpriteType.SWF) return Language.GetString("SpriteEditor_SWFLabel");
                if (spr.type == eGMSpriteType.Vector) return Language.GetString("SpriteEditor_SVGLabel");
            }
            return base.TypeName(_item);
        }

        public override bool HasPreviewGadget
        {
            get { return true; }
        }

        /// <summary>
        /// Builds a new gadget bound to the sprite on each call. Non-sprite items get no gadget
        /// (null).
        /// </summary>
        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMSprite sprite = _item as GMSprite;
            if (null != sprite)
            {
                SpritePreviewGadget gadget = new SpritePreviewGadget(_module);
                gadget.SetSource(sprite);
                return gadget;
            }
            return null;
        }

        public override void Update (IInspectorModule _module, IList<object> _targets)
        {
            // This is a lazy query. Each Any below enumerates _targets again and drops
            // non-sprites. With no sprites selected, every Any is false, so only the fixed values
            // decide the states.
            var sprites = _targets.Select(_o => _o as GMSprite).Where(_s => _s != null);
            // Check if we have at least one SWF/Spine/SVG item here
            bool hasSWFtype = sprites.Any(_s => _s.type == eGMSpriteType.Spine || _s.type == eGMSpriteType.SWF || _s.type == eGMSpriteType.Vector);

            // Texture settings are always re-enabled, whatever the selection.
            _module.DisableCategory("Inspector_Category_TextureSettings", false);

            _module.DisableCategory("Inspector_Category_Nineslice", hasSWFtype);

            // Bounding-box edges stay editable only when every selected sprite uses Manual mode. A
            // single sprite in any other mode disables them for the whole selection.
            bool shouldBeDisabled = sprites.Any(s => s.bboxMode != eBboxMode.Manual);
            // A sprite disables collision tolerance when its bbox mode is not Automatic and its
            // collision is not Disabled and it is either non-polygonal or FullImage. For example,
            // FullImage with PolygonalCollision disables it. Manual with PolygonalCollision does
            // not. Automatic never does.
            bool collisionToleranceShouldBeDisabled = sprites.Any(s => s.bboxMode != eBboxMode.Automatic && (s.collisionKind != eSpriteColKind.Disabled && (s.collisionKind != eSpriteColKind.PolygonalCollision || s.bboxMode == eBboxMode.FullImage)));
            bool textureGroupIdDisabled = false;

            bool DynamicTexturePageShouldBeDisabled = true;
            bool preMultiplyAlphaShouldBeDisabled = hasSWFtype;
            // A sprite with no sequence counts as unlocked. One locked sprite disables all three
            // origin fields below.
            bool originShouldBeDisabled = sprites.Any(s => s.sequence?.lockOrigin ?? false);

            // Preview generating, the swf quality is disabled
            if (sprites.Any(_s => _s.type == eGMSpriteType.SWF || _s.type == eGMSpriteType.Vector))
            {
                // Quality is shown for SWF and Vector sprites but not for Spine. It is disabled
                // while any selected sprite's adapter, of any type, is still generating a preview.
                _module.HideProperty("SwfQuality", false);

                bool previewGenerating = sprites.Select(_s => _s.adapter<GMSpriteAdapter>()).Any(_sad => _sad.GeneratingPreview);
                _module.DisableProperty("SwfQuality", previewGenerating, true);
            }
            else 
            {
                _module.HideProperty("SwfQuality", true);
            }

            // Preview generating, the vectorHiddenGeoClipped is disabled
            if (sprites.Any(_s => _s.type == eGMSpriteType.Vector))
            {
                // Same show-then-disable pattern as SwfQuality, but only Vector sprites reveal
                // this option.
                _module.HideProperty("VectorHiddenGeoClipped", false);

                bool previewGenerating = sprites.Select(_s => _s.adapter<GMSpriteAdapter>()).Any(_sad => _sad.GeneratingPreview);
                _module.DisableProperty("VectorHiddenGeoClipped", previewGenerating, true);
            }
            else
            {
                _module.HideProperty("VectorHiddenGeoClipped", true);
            }

            _module.DisableProperty("bbox_left", shouldBeDisabled, true);
            _module.DisableProperty("bbox_top", shouldBeDisabled, true);

            _module.DisableProperty("collisionTolerance", collisionToleranceShouldBeDisabled, true);

            _module.DisableProperty("textureGroupId", textureGroupIdDisabled, true);

            _module.DisableProperty("DynamicTexturePage", DynamicTexturePageShouldBeDisabled, true);

            _module.DisableProperty("preMultiplyAlpha", preMultiplyAlphaShouldBeDisabled, true);
            // Filtering, tiling and 3D options are disabled when any selected sprite is Spine, SWF
            // or Vector.
            _module.DisableProperty("edgeFiltering", hasSWFtype, true);
            _module.DisableProperty("HTile", hasSWFtype, true);
            _module.DisableProperty("VTile", hasSWFtype, true);
            _module.DisableProperty("For3D", hasSWFtype, true);

            _module.DisableProperty("xorigin", originShouldBeDisabled, true);
            _module.DisableProperty("yorigin", originShouldBeDisabled, true);
            _module.DisableProperty("origin", originShouldBeDisabled, true);
        }

        public object Target
        {
            get { return m_sprite; }
            // The as cast turns a non-sprite target into null rather than throwing.
            set { m_sprite = value as GMSprite; }
        }

        public IEnumerable<object> GetUndoObjects(object _target)
        {
            return null;
        }


        private GMSpriteAdapter SpriteAdapter
        {
            // The adapter is fetched again on each access rather than cached.
            get { return m_sprite.adapter<GMSpriteAdapter>(); }
        }

        /// <summary>
        /// Only fills in a missing nine-slice. Existing data is left untouched, so later setter
        /// calls keep earlier edits.
        /// </summary>
        private void CreateNinesliceData()
        {
            if ((m_sprite != null) && (m_sprite.nineSlice == null))
            {
                GMNineSliceData ns_data = SpriteAdapter.CreateDefaultNineslice();
                m_sprite.nineSlice = ns_data;
            }
        }

        [InspectableRange(LocalisedName = "Inspector_Precision", CustomLayout = "Inspector_Range_Int", DataType = eInspectorRangeType.Integer, Category = "Inspector_Category_Properties", MinRange = 1f, MaxRange = 100f, Order = 135)]
        public int SwfQuality
        {
            // Converts the stored precision to a quality value through the adapter and rounds it
            // to the nearest integer for the 1–100 range field.
            get => (int)Math.Round(GMSpriteAdapter.GetSWFQualityValueFromPrecision(m_sprite.swfPrecision));
            set
            {
                float newPrecision = GMSpriteAdapter.GetSWFPrecisionValueFromQuality(value);

                // Writes only on a real change, so entering a quality that maps to the current
                // precision leaves the sprite unchanged.
                if (newPrecision != m_sprite.swfPrecision)
                    m_sprite.swfPrecision = newPrecision;
            }
        }

        [Inspectable("Inspector_ClipHiddenGeometry", Category = "Inspector_Category_Properties", Order = 136, AutoExpand = false)]
        public bool VectorHiddenGeoClipped
        {
            get => m_sprite.vectorHiddenGeoClipped;
            set => m_sprite.vectorHiddenGeoClipped = value;
        }

        [Inspectable("NineSlice_Activate", Category = "Inspector_Category_Nineslice", Order = 400, AutoExpand = false)]
        public bool NinesliceEnabled
        {
            get { return SpriteAdapter.ninesliceEnabled; }
            set 
            {
                // The data must exist before the adapter flag is written, so the first edit on a
                // sprite without nine-slice creates the default data.
                CreateNinesliceData();
                SpriteAdapter.ninesliceEnabled = value; 
            }
        }

        [Inspectable("", FieldName = "Inspector_Field_Left", Category = "Inspector_Category_Nineslice", Order = 410)]
        public int NinesliceLeft
        {
            get { return SpriteAdapter.ninesliceLeft; }
            set
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceLeft = value;
            }
        }
        /// <summary>
        /// Colour inserts are placed inline after the matching edge field (Order 410 → 415). Like
        /// the edges, they create nine-slice data before writing.
        /// </summary>
        [Inspectable("", CustomLayout = "Inspector_Colour_Insert", FieldInsert = true, Order = 415)]
        public uint NinesliceColourLeft
        {
            get { return SpriteAdapter.ninesliceColourLeft; }
            set
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceColourLeft = value;
            }
        }

        [Inspectable("", FieldName = "Inspector_Field_Right", SameLine = true, Category = "Inspector_Category_Nineslice", Order = 420)]
        public int NinesliceRight
        {
            get { return SpriteAdapter.ninesliceRight; }
            set
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceRight = value;
            }
        }
        [Inspectable("", CustomLayout = "Inspector_Colour_Insert", FieldInsert = true, Order = 425)]
        public uint NinesliceColourRight
        {
            get { return SpriteAdapter.ninesliceColourRight; }
            set
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceColourRight = value;
            }
        }

        [Inspectable("", FieldName = "Inspector_Field_Top", Category = "Inspector_Category_Nineslice", Order = 430)]
        public int NinesliceTop
        {
            get { return SpriteAdapter.ninesliceTop; }
            set
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceTop = value;
            }
        }

        [Inspectable("", CustomLayout = "Inspector_Colour_Insert", FieldInsert = true, Order = 435)]
        public uint NinesliceColourTop
        {
            get { return SpriteAdapter.ninesliceColourTop; }
            set
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceColourTop = value;
            }
        }

        [Inspectable("", FieldName = "Inspector_Field_Bottom", SameLine = true, Category = "Inspector_Category_Nineslice", Order = 440)]
        public int NinesliceBottom
        {
            get { return SpriteAdapter.ninesliceBottom; }
            set
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceBottom = value;
            }
        }

        [Inspectable("", CustomLayout = "Inspector_Colour_Insert", FieldInsert = true, Order = 445)]
        public uint NinesliceColourBottom
        {
            get { return SpriteAdapter.ninesliceColourBottom; }
            set
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceColourBottom = value;
            }
        }

    }
}
