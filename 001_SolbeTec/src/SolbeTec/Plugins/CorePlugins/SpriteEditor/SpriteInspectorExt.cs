/*
 * Supplies the inspector's behaviour for GMSprite resources: Spine and SWF sprites get their own
 * type label, each sprite gets a preview gadget, and Update enables or disables categories and
 * fields from the current selection. The nine-slice values are exposed as inspectable properties
 * that read and write through the sprite's GMSpriteAdapter. Every setter calls CreateNinesliceData
 * first, so the sprite has a nine-slice object before the adapter is written. Target must hold a
 * GMSprite before any of these properties are used, because SpriteAdapter goes through m_sprite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SmartAssembly.Attributes;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.SpriteEditor.Addons;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.SpriteEditor
{
    [DoNotObfuscate]
    class SpriteInspectorExt : Inspector.InspectorResourceExt, Inspector.IInspectorProxy
    {
        

        #region IInspectorProxy

        /// <summary>
        /// Filled only through Target; a value that is not a GMSprite leaves this null.
        /// </summary>
        private GMSprite m_sprite;

        public override Type SupportedType
        {
            get{ return typeof(GMSprite); }
        }

        /// <summary>
        /// Spine and SWF sprites get their own label; any other sprite, and any non-sprite item,
        /// falls back to the base label.
        /// </summary>
        public override string TypeName(object _item)
        {
            var sprite = _item as GMSprite;

            if (sprite != null)
            {
                if (sprite.type == eGMSpriteType.SPRT_SPINE)
                    return Core.Utils.Language.GetString("SpriteEditor_SpineLabel");

                if (sprite.type == eGMSpriteType.SPRT_SWF)
                    return Core.Utils.Language.GetString("SpriteEditor_SWFLabel");

            }

            return base.TypeName(_item);
        }

        public override bool     HasPreviewGadget
        {
            get{ return true; }
        }

        /// <summary>
        /// A new gadget is built and bound to the sprite on each call; items that are not sprites
        /// get null.
        /// </summary>
        public override IInspectorPreviewGadget  GetPreviewGadget(object _item, IInspectorModule _module)
        {
            var sprite = _item as GMSprite;
            if (sprite != null)
            {
                var gadget = new SpritePreviewGadget(_module);
                gadget.SetSource(sprite);

                return gadget;
            }

            return null;
        }

        /// <summary>
        /// Items that are not sprites are filtered out. Each flag is true if any selected sprite
        /// matches, so one Spine sprite in a mixed selection disables the texture settings for the
        /// whole selection. The sprites query is lazy and runs again in each Any call.
        /// </summary>
        public override void Update(IInspectorModule _module, IList<object> _targets)
        {
            var sprites = _targets.Select(_o => _o as GMSprite).Where(_s => _s != null);

            // True for SWF sprites as well as Spine.
            bool isPureSpine = sprites.Any(_s => _s.type == eGMSpriteType.SPRT_SPINE || _s.type == eGMSpriteType.SPRT_SWF);

            _module.DisableCategory("Inspector_Category_TextureSettings", isPureSpine);
            _module.DisableCategory("Inspector_Category_Nineslice", isPureSpine);

            // The bbox fields stay editable only while every selected sprite uses Partial mode.
            bool disableBoundingBox = sprites.Any(s => s.bboxMode != eBboxMode.Partial);
            // Traced cases: Manual mode or a None collision kind leaves tolerance enabled; Partial
            // with Mask leaves it enabled; Auto with Mask, or Partial with any kind other than
            // Mask or None, disables it.
            bool disableCollisionTolerance = sprites.Any(s => s.bboxMode != eBboxMode.Manual && s.collisionKind != eSpriteColKind.None && (s.collisionKind != eSpriteColKind.Mask || s.bboxMode == eBboxMode.Auto));

            _module.DisableProperty("bbox_left", disableBoundingBox);
            _module.DisableProperty("bbox_top", disableBoundingBox);
            _module.DisableProperty("bbox_right", disableBoundingBox);
            _module.DisableProperty("bbox_bottom", disableBoundingBox);
            
            _module.DisableProperty("collisionTolerance", disableCollisionTolerance);

            // Any sprite flagged For3D greys out the texture group.
            bool disableTexGroup = sprites.Any(s => s.For3D);
            _module.DisableProperty("textureGroupId", disableTexGroup);
        }

        #endregion

        #region Resource

        /// <summary>
        /// Assigning anything that is not a GMSprite stores null.
        /// </summary>
        public object Target
        {
            get { return m_sprite; }
            set { m_sprite = value as GMSprite; }
        }
        #endregion

        #region Properties

        /// <summary>
        /// The adapter is fetched again on every access, and m_sprite must already be set.
        /// </summary>
        private GMSpriteAdapter SpriteAdapter
        {
            get { return m_sprite.adapter<GMSpriteAdapter>(); }
        }

        /// <summary>
        /// Builds the default data only when a sprite is set and has none yet, so existing values
        /// are kept and repeated calls change nothing.
        /// </summary>
        private void CreateNinesliceData()
        {
            if (m_sprite != null && m_sprite.nineSlice == null)
            {
                GMNineSliceData nineSlice = SpriteAdapter.CreateDefaultNineslice();
                m_sprite.nineSlice = nineSlice;
            }

        }
        /// <summary>
        /// Order 400 puts the toggle first in the category. The value fields (410 to 440) and
        /// colour inserts (415 to 445) interleave, so each side's colour follows its value.
        /// </summary>
        [Inspectable("NineSlice_Activate", Category = "Inspector_Category_Nineslice", Order = 400, AutoExpand = false)]
        public bool NinesliceEnabled
        {
			get { return SpriteAdapter.ninesliceEnabled; }
            set 
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceEnabled = value;
            }
        }

        // left
        [Inspectable("Category_Value", Category = "Inspector_Category_Nineslice", FieldName = "Inspector_Field_Left", Order = 410)]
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
        /// This colour insert has no Category of its own and is ordered at 415, straight after the
        /// left value at 410.
        /// </summary>
        [Inspectable("Category_Colour", CustomLayout="Inspector_Colour_Insert", FieldInsert=true, Order=415)]
        public uint NinesliceColourLeft
        {
            get { return SpriteAdapter.ninesliceColourLeft; }
            set 
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceColourLeft = value;
            }
        }

        // right
        [Inspectable("Category_Value", Category = "Inspector_Category_Nineslice", FieldName = "Inspector_Field_Right", Order = 420, SameLine=true)]
        public int NinesliceRight
        {
			get { return SpriteAdapter.ninesliceRight; }
            set 
            {  
                CreateNinesliceData();
                SpriteAdapter.ninesliceRight = value;
            }
        }
        [Inspectable("Category_Colour", CustomLayout = "Inspector_Colour_Insert", FieldInsert=true, Order = 425)]
        public uint NinesliceColourRight
        {
            get { return SpriteAdapter.ninesliceColourRight; }
            set 
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceColourRight = value; 
            }
        }


        // top
        [Inspectable("Category_Value", Category = "Inspector_Category_Nineslice", FieldName = "Inspector_Field_Top", Order = 430)]
        public int NinesliceTop
        {
			get { return SpriteAdapter.ninesliceTop; }
            set 
            {  
                CreateNinesliceData(); 
                SpriteAdapter.ninesliceTop = value;
            }
        }
        [Inspectable("Category_Colour", CustomLayout = "Inspector_Colour_Insert", FieldInsert=true, Order = 435)]
        public uint NinesliceColourTop
        {
            get { return SpriteAdapter.ninesliceColourTop; }
            set 
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceColourTop = value;
            }
        }

        // bottom
        [Inspectable("Category_Value", Category = "Inspector_Category_Nineslice", FieldName = "Inspector_Field_Bottom", Order = 440, SameLine=true)]
        public int NinesliceBottom
        {
			get { return SpriteAdapter.ninesliceBottom; }
            set 
            {  
                CreateNinesliceData();
                SpriteAdapter.ninesliceBottom = value;
            }
        }

        [Inspectable("Category_Colour", CustomLayout = "Inspector_Colour_Insert", FieldInsert=true, Order = 445)]
        public uint NinesliceColourBottom
        {
            get { return SpriteAdapter.ninesliceColourBottom; }
            set 
            {
                CreateNinesliceData();
                SpriteAdapter.ninesliceColourBottom = value;
            }
        }

        #endregion
    }


}
