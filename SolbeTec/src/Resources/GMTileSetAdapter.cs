// Represents a TileSet in the IDE.
// Tileset

using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Adapter for GMTileSet that keeps the generated tile map image, works out the output texture
    /// layout and reacts when the source sprite changes.
    /// </summary>
    public class GMTileSetAdapter : IDEResourceAdapter
    {
        #region Vars
        /// <summary>
        /// Image for the generated tile map. While this property is set, this adapter holds a
        /// reference count on it.
        /// </summary>
        public ImageRef ImageRef { get; private set; }

        /// <summary>
        /// Sprite last seen by Self_OnChanged or PostDeserialise, so a change can tell which sprite
        /// was replaced.
        /// </summary>
        private GMSprite m_spriteId;
        #endregion

        #region Icon Stuff
        public override string iconPath
        {
            get
            {
                GMTileSet tileset = (GMTileSet) this.Resource;
                // The tileset shows its sprite's icon when the sprite's adapter has an icon file;
                // otherwise it falls back to the base icon.
                GMSpriteAdapter adapter = tileset.spriteId?.adapter<GMSpriteAdapter> ();
                if (adapter != null)
                {
                    if (adapter.iconFile != null)
                    {
                        return adapter.iconFile;
                    }
                }
                return base.iconPath;
            }
        }
        #endregion

        #region Tileset methods
        // Updates the tilemap with the new data.
        public void UpdateGeneratedTileMap(Int32 _width, Int32 _height, UInt32[] _data, Int32 _tileCount)
        {
            // The expanded path is compared with the held image's filename to detect that the tile
            // map's location has changed.
            string imgFile = MacroExpansion.Expand(this.GeneratedTileMap());

            // If our current image ref doesn't match the path of our export, change it
            if (this.ImageRef != null && this.ImageRef.filename != imgFile)
            {
                // A held image for another path is released, its count dropped before the
                // reference is cleared, so a fresh one is loaded below.
                this.ImageRef.DecRefCount();
                this.ImageRef = null;
            }

            // Reuses the held image or loads one. If loading returns null, the tileset values are
            // left untouched, but the change is still reported.
            ImageRef imageRef = this.ImageRef ?? ImageManager.Load(this.GeneratedTileMap(), false);
            GMTileSet tileset = (GMTileSet) Resource;
            if (imageRef != null)
            {
                // Update the new image ref
                imageRef.UpdateData(_width, _height, _data);

                // A count is taken only when an image is newly adopted, which matches the single
                // DecRefCount used when it is dropped.
                if (this.ImageRef == null)
                {
                    this.ImageRef = imageRef;

                    this.ImageRef.IncRefCount();
                }

                // Set the new values
                tileset.out_columns = _width / (tileset.out_tilehborder * 2 + tileset.tileWidth);
                tileset.tile_count = _tileCount;

                // Update the tile animations now we might have new images
                tileset.tileAnimation.RegenerateFrameData(tileset);
            }

            // For the tileset animation data to be correct the image must be updated, this ensures the correct save order if
            // we're currently in a save operation.
            if (tileset?.project?.isSaving == true)
            {
                SolbeTec.IDE.OnProjectSaved.DoOnce((bool _success, System.Exception _serialiseException) =>
                {
                    Throw_Change("generated_map");
                });
            }

            Throw_Change("generated_map");
        }

        public Boolean UseGeneratedTileMap()
        {
            GMTileSet tileset = (GMTileSet) Resource;
            GMSprite sprite = tileset.spriteId;
            // A generated map is used only when the tileset has a sprite with at least one frame.
            return sprite != null && sprite.frames.Count > 0;
        }

        public String GeneratedTileMap()
        {
            GMTileSet tileset = (GMTileSet) Resource;
            return RalvoVel.Combine(RalvoVel.GetDirectoryName(tileset.project.pathToYYP), tileset.GetDirectory(), tileset.GetTilesetPath());
        }

        /// <summary>
        /// Counts the tiles in an _sw by _sh source image, then picks a near-square grid for the
        /// bordered output tiles.
        /// </summary>
        public void RetrieveOutputTextureLayout(Int32 _sw, Int32 _sh, out Int32 _columns, out Int32 _rows, out Int32 _tiles)
        {
            GMTileSet tileset = (GMTileSet) Resource;
            int w = tileset.tileWidth;
            int h = tileset.tileHeight;

            // n tiles fit when xoff + n*w + (n-1)*hsep <= _sw, which gives this formula, with a
            // minimum of 1. For example, _sw 128, w 16 and no offset or gap give 8 columns; _sh 64
            // and h 16 give 4 rows, so 32 tiles.
            _columns = Math.Max(1, (_sw - tileset.tilexoff + tileset.tilehsep) / (w + tileset.tilehsep));
            _rows = Math.Max(1, (_sh - tileset.tileyoff + tileset.tilevsep) / (h + tileset.tilevsep));

            int ow = w + tileset.out_tilehborder * 2;
            int oh = h + tileset.out_tilevborder * 2;
            _tiles = _columns * _rows;

            bool landscape = ow > oh;
            int length = landscape ? ow : oh;
            // The side of a square with the total output area, divided by the longer tile side.
            // With 32 tiles of 20x20 (border 2): ceil(sqrt(32*400)/20) = ceil(5.66) = 6 columns,
            // then rows = ceil(32/6) = 6. When the tiles are not wider than tall, the two counts
            // are swapped.
            int columns = (int) Math.Ceiling(Math.Sqrt((double) _tiles * (ow * oh)) / length);
            int rows = (int) Math.Ceiling((double) _tiles / columns);

            _columns = landscape ? columns : rows;
            _rows = landscape ? rows : columns;
        }
        #endregion

        #region Sprite updates
        /// <summary>
        /// Subscribes to the tileset's own property changes so sprite changes are handled here.
        /// </summary>
        public GMTileSetAdapter(ResourceBase _res)
            : base(_res)
        {
            ((GMTileSet) Resource).StartWatchingForChange(Self_OnChanged);
        }

        private void Self_OnChanged(Object _sender, String _propertyName)
        {
            // If the source sprite changes, we need to flag reload
            if (_propertyName == "spriteId")
            {
                GMTileSet tileSet = (GMTileSet) Resource;

                GMSprite oldSpriteId = m_spriteId;
                m_spriteId = tileSet.spriteId;

                GMSprite newSpriteId = m_spriteId;
                // When the sprite is replaced, both the old and the new sprite refresh their
                // export state, since each depends on whether a tileset uses it.
                if (newSpriteId != oldSpriteId)
                {
                    // Update new and old sprites if needed
                    if (oldSpriteId != null)
                    {
                        oldSpriteId.adapter<GMSpriteAdapter>().ExportStateUpdated();
                    }
                    if (newSpriteId != null)
                    {
                        newSpriteId.adapter<GMSpriteAdapter>().ExportStateUpdated();
                        // A non-bitmap sprite can still be assigned, but the user is shown a
                        // warning.
                        if (newSpriteId.type != eGMSpriteType.Bitmap)
                        {
                            MessageDialog.ShowWarning ("SpriteTilesetVectorWarningTitle", "SpriteTilesetVectorWarning", null, true);
                        }
                    }

                    // The icon comes from the sprite, so iconPath is reported as changed.
                    Throw_Change("iconPath");
                }
            }

            // Check this for the new image recalculation to occur
            if (_propertyName == "spriteNoExport")
            {
                GMTileSet tileSet = (GMTileSet) Resource;

                // If our current sprite changes export, update it
                GMSprite sprite = tileSet.spriteId;
                // A change to spriteNoExport refreshes the export state of the current sprite, if
                // there is one.
                if (sprite != null)
                {
                    // Update new and old sprites if needed
                    sprite.adapter<GMSpriteAdapter>().ExportStateUpdated();
                }
            }
        }
        #endregion

        #region Save
        public override void PostDeserialise(GMProject _project)
        {
            GMTileSet tileset = (GMTileSet) Resource;
            // Seeds the tracked sprite from the loaded data, so the first spriteId change compares
            // against it and not against null.
            m_spriteId = tileset.spriteId;

            base.PostDeserialise(_project);
        }

        public override bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null)
        {
            String tilePath = MacroExpansion.Expand(this.GeneratedTileMap());

            // The PNG is written only when a generated map applies and an image is held. With no
            // usable sprite, any existing file is deleted instead.
            if (this.UseGeneratedTileMap())
            {
                if (ImageRef != null)
                {
                    // Save PNG
                    SaveHelper.SaveImageRef(tilePath, ImageRef);
                }
            }
            else
            {
                // No sprite exists therefore delete the tileset PNG file if it exists, ignore errors.
                FileIO.DeleteFile(tilePath);
            }

            return true;
        }
        #endregion
    }
}
